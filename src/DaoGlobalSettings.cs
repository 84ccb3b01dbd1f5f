/*
 * Reads and writes name/value rows in EW_GLOBAL_SETTINGS. The read methods use the same rule as
 * the other data classes: open a read transaction when trans is null, otherwise borrow the
 * caller's. The write methods always open their own connection with a NoWait write transaction.
 * They commit on success, roll back and rethrow on failure, and close in finally. GetSettings
 * loads the whole table for GetSettingItem to search in memory, while GetSettingItemDb queries one
 * value. The three write methods differ only in how they treat an existing name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using eWindykator.Dao.Common;
using System.Data;

namespace eWindykator.Dao
{
    /// <summary>
    /// Ustawienia globalne aplikacji dodatkowe
    /// </summary>
    public class DaoGlobalSettings : Connection
    {
        /// <summary>
        /// Zwraca pozycje ustawien globalnych
        /// </summary>        
        /// <returns>Tabela w ktorej wiersze to ustawienia globalne</returns>
        public DataTable GetSettings(FbTransaction trans)
        {
            // A null trans means this call opens, commits and closes its own read transaction.
            if (trans == null)
            {
                Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                
                // Returns the PARAM_NAME and PARAM_VALUE columns that the static GetSettingItem
                // searches.
                string sql = string.Format(
                    @"SELECT ID, PARAM_NAME, PARAM_VALUE FROM EW_GLOBAL_SETTINGS ORDER BY PARAM_NAME ");
                return Helpers.ExecuteSqlDT(this, sql);
            }
            finally
            {
                if (trans == null)
                {
                    CommitTransaction();
                    Close();
                }
            }
        }

        /// <summary>
        /// Returns true when at least one row has exactly this name, so duplicate names also return
        /// true. Quotes in the name are doubled before it is put into the SQL.
        /// </summary>
        public bool SettingExists(FbTransaction trans, string paramName)
        {
            if (trans == null)
            {
                Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {

                string sql = string.Format(
                    "SELECT ID FROM EW_GLOBAL_SETTINGS WHERE PARAM_NAME = '{0}' "
                    , paramName.Replace("'", "''"));
                
                DataTable dt = Helpers.ExecuteSqlDT(this, sql);
                // Any number of matching rows above zero counts as existing.
                if (dt.Rows.Count > 0)
                    return true;
                else
                    return false;
                
                
            }
            finally
            {
                if (trans == null)
                {
                    CommitTransaction();
                    Close();
                }
            }
        }

        /// <summary>
        /// Zwraca pozycje ustawien globalnych
        /// </summary>        
        /// <returns>Wartosc zapisana w bazie (null jak NULL lub brak)</returns>
        public string GetSettingItemDb(FbTransaction trans, string paramName)
        {
            // Returns null both when no row matches and when the stored value is NULL. This
            // differs from GetSettingItem, which returns "" in those cases.
            if (trans == null)
            {
                Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {

                string sql = string.Format(
                    "SELECT PARAM_VALUE FROM EW_GLOBAL_SETTINGS WHERE PARAM_NAME = '{0}' "
                    , paramName.Replace("'", "''"));
                // If several rows share the name, the value comes from whichever row ExecuteSqlDr
                // returns.
                DataRow dr = Helpers.ExecuteSqlDr(this, sql);
                if (dr != null && dr["PARAM_VALUE"] != DBNull.Value)
                    return Convert.ToString(dr["PARAM_VALUE"]);
                return null;
            }
            finally
            {
                if (trans == null)
                {
                    CommitTransaction();
                    Close();
                }
            }
        }


        /// <summary>
        /// Zwraca pozycje ustawien globalnych
        /// </summary>
        /// <param name="dt">Tabela ustawien globalnych</param>
        /// <param name="paramName">Nazwa parametru</param>
        /// <returns>Option</returns>
        public static string GetSettingItem(DataTable dt, string paramName)
        {
            // Scans the table row by row and stops at the first exact, case-sensitive name match.
            // A missing name and a NULL value both give "", so the caller cannot tell them apart.
            // No database is touched.
            foreach (DataRow r in dt.Rows)
            {
                if (Convert.ToString(r["PARAM_NAME"]) == paramName)
                {
                    return r["PARAM_VALUE"] != DBNull.Value ? Convert.ToString(r["PARAM_VALUE"]) : "";
                }
            }
            return "";
        }


        /// <summary>
        /// Update ustawienia globalnego
        /// </summary>
        public void UpdateSettingItem(string paramName,string paramValue)
        {                  
            // Always uses its own connection. NoWait makes a lock conflict fail at once instead of
            // waiting. The UPDATE changes every row with this name, and none if the name is
            // absent.
            Open("company");
            this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait});
            try
            {
                //update
                string sql = string.Format(
                    "UPDATE EW_GLOBAL_SETTINGS SET PARAM_VALUE = @PARAM_VALUE WHERE PARAM_NAME = @PARAM_NAME");
                // Both values are passed as named parameters rather than placed into the SQL text,
                // so quotes in them need no escaping.
                SortedList prms = new SortedList();
                prms.Add("@PARAM_VALUE", paramValue);
                prms.Add("@PARAM_NAME", paramName);
                Helpers.ExecuteSql(this, sql, prms);
                CommitTransaction();
            }
            catch
            {
                // Rolls back, then rethrows with throw so the caller sees the original exception.
                RollbackTransaction();
                throw;
            }
            finally
            {
                Close();
            }
        }


        /// <summary>
        /// Zapisuje ustawienie globalne
        /// </summary>        
        public void InsertSettingItem(string paramName, string paramValue)
        {
            // Inserts without first checking whether the name exists. Callers can use
            // SettingExists beforehand, or use InsertOrUpdateSettingItem instead.
            Open("company");
            this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            try
            {
                //insert
                string sql = string.Format(
                    "INSERT INTO EW_GLOBAL_SETTINGS (PARAM_NAME, PARAM_VALUE )" +
                    "VALUES(@PARAM_NAME, @PARAM_VALUE)");
                SortedList prms = new SortedList();
                prms.Add("@PARAM_VALUE", paramValue);
                prms.Add("@PARAM_NAME", paramName);                
                Helpers.ExecuteSql(this, sql,prms);
                CommitTransaction();
            }
            catch
            {
                RollbackTransaction();                
                throw;
            }
            finally 
            {
                Close();
            }
        }


        /// <summary>
        /// Update ustawienia globalnego
        /// </summary>
        public void InsertOrUpdateSettingItem(string paramName, string paramValue)
        {
            // Firebird's UPDATE OR INSERT with MATCHING(PARAM_NAME) updates the row with this
            // name, or inserts one if none exists, in a single statement.
            Open("company");
            this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            try
            {
                //update
                string sql = string.Format(
                    "UPDATE OR INSERT INTO EW_GLOBAL_SETTINGS (PARAM_NAME, PARAM_VALUE )" +
                    "VALUES(@PARAM_NAME, @PARAM_VALUE)" +
                    "MATCHING(PARAM_NAME)");
                SortedList prms = new SortedList();
                prms.Add("@PARAM_VALUE", paramValue);
                prms.Add("@PARAM_NAME", paramName);
                Helpers.ExecuteSql(this, sql, prms);                
                CommitTransaction();
            }
            catch
            {
                // Any failure undoes the statement before the exception reaches the caller. The
                // finally block still closes the connection.
                RollbackTransaction();
                throw;
            }
            finally
            {
                Close();
            }

        }


    }
}
