/*
 * Reads and writes the user, role, permission and record-lock tables of a Firebird database. It
 * uses the connection and transaction members inherited from Connection, and each method builds
 * SQL text and hands it to Helpers.ExecuteSql or Helpers.ExecuteSqlDT. LockRecord, UnlockRecord
 * and UnlockRecords always open their own "company" connection, run one statement in a write
 * transaction and report success as a bool. Most other methods take an optional FbTransaction.
 * With null they open the connection, begin their own transaction, and commit and close it in
 * finally; with a transaction they adopt its connection and leave commit, rollback and closing to
 * the caller, so several calls can share one unit of work. Passwords are stored and compared as
 * the Base64 MD5 digest from HashMd5. Permission grids pass between
 * GetUserPermissions/GetRolePermissions and the insert and update methods as DataTables with ID,
 * UPR_ROLI and UPR_UZYTKOWNIKA columns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using System.Collections;
using System.Data;
using eWindykator.Dao.Common;

namespace eWindykator.Dao
{
    /// <summary>
    /// Inherits Open, Close, the transaction calls and the SqlConn/SqlTran members from Connection.
    /// Each method passes this to Helpers, so the query runs on whatever connection and transaction
    /// the method has just set up.
    /// </summary>
    public class DaoUser : Connection
    {
        /// <summary>
        /// Records a lock row for rowId in context, owned by session, and returns true once it is
        /// committed. Any exception during the insert or commit rolls back and returns false
        /// instead of propagating, so callers see a failed lock only as false.
        /// </summary>
        public bool LockRecord(string session, string host, string ip, string user, string context, int rowId)
        {
            Open("company");
            // NoWait makes Firebird raise an error at once on a conflicting update instead of
            // blocking, which here ends in the catch and a false result.
            BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });

            try
            {
                // DATA_WYG is set to the creation time plus 0.01. In Firebird, adding a number to
                // a timestamp adds that many days, so 0.01 is 864 seconds, or 14.4 minutes, after
                // DATA_ZAL.
                string tsql = String.Format(@"INSERT INTO EW_BLOKADY (SESJA, DATA_ZAL, DATA_WYG, UZYTKOWNIK, KONTEKST, ID_WIERSZA, HOST, IP)VALUES(@SESJA, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP + 0.01, @UZYTKOWNIK, @KONTEKST, @ID_WIERSZA, @HOST, @IP)");
                SortedList par = new SortedList();
                par.Add("@SESJA", session);
                par.Add("@UZYTKOWNIK", user);
                par.Add("@KONTEKST", context);
                par.Add("@ID_WIERSZA", rowId);
                par.Add("@HOST", host);
                par.Add("@IP", ip);
                Helpers.ExecuteSql(this, tsql, par);
                CommitTransaction();

                return true;
            }
            catch (Exception)
            {
                // Undoes the partial insert; Close in finally still runs after this return.
                RollbackTransaction();
                
                return false;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Removes only the lock held by this session on this context and row, so a row locked by
        /// another session stays locked. True means the delete ran and committed; it does not
        /// report whether any row matched.
        /// </summary>
        public bool UnlockRecord(string session, string context, int rowId)
        {
            Open("company");
            BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });

            try
            {
                string tsql = String.Format(@"DELETE FROM EW_BLOKADY WHERE SESJA = @SESJA AND KONTEKST = @KONTEKST AND ID_WIERSZA = @ID_WIERSZA");
                SortedList par = new SortedList();
                par.Add("@SESJA", session);
                par.Add("@KONTEKST", context);
                par.Add("@ID_WIERSZA", rowId);
                Helpers.ExecuteSql(this, tsql, par);
                CommitTransaction();

                return true;
            }
            catch
            {
                RollbackTransaction();

                return false;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Clears every lock owned by the session in one statement, whatever the context or row,
        /// with the same true/false convention as UnlockRecord.
        /// </summary>
        public bool UnlockRecords(string session)
        {
            Open("company");
            BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });

            try
            {
                string tsql = String.Format(@"DELETE FROM EW_BLOKADY WHERE SESJA = @SESJA");
                SortedList par = new SortedList();
                par.Add("@SESJA", session);
                Helpers.ExecuteSql(this, tsql, par);
                CommitTransaction();

                return true;
            }
            catch
            {
                RollbackTransaction();

                return false;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Returns the oldest lock (earliest DATA_ZAL) for the context and row, or null when none
        /// exists. There is no catch, so a query error propagates, but finally still commits the
        /// read transaction and closes.
        /// </summary>
        public DataRow GetLockInfo(string context, int rowId)
        {
            Open("company");
            BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });

            try
            {
                // Values are formatted into the SQL text. Single quotes in context are doubled, so
                // a'b becomes 'a''b', and a null context is compared against an empty string
                // literal.
                string tsql = String.Format(@"SELECT SESJA, DATA_ZAL, DATA_WYG, KONTEKST, ID_WIERSZA, UZYTKOWNIK, HOST, IP FROM EW_BLOKADY WHERE KONTEKST='{0}' AND ID_WIERSZA = {1} ORDER BY DATA_ZAL ", (context ?? String.Empty).Replace("'", "''"), rowId);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                CommitTransaction();
                Close();
            }
        }

        /// <summary>
        /// Lists locks newest first, narrowed by an optional context list, a keyword on a chosen
        /// column and a user pattern. Each filter stays an empty string when unused, and WHERE 1=1
        /// lets the optional " AND ..." fragments be appended in any combination.
        /// </summary>
        public DataTable GetLocks(FbTransaction trans, string field, string keyword, string[] contexts, string user)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                // A supplied transaction is reused together with its connection, and finally skips
                // commit and close for it, so the caller keeps ownership.
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string wcontexts = "";
                string wkeyword = "";
                string wuser = "";

                // Null or empty contexts add no filter, so locks of all contexts are returned.
                if (contexts != null)
                {
                    if (contexts.Length > 0)
                    {
                        string idWith = String.Empty;
                        // Each context is quoted with its quotes doubled, and a null entry becomes
                        // ''. For example, {"A", "b'c"} builds 'A','b''c' once the trailing comma
                        // is trimmed.
                        foreach (string i in contexts) idWith += "'" + (i ?? String.Empty).Replace("'", "''") + "',";
                        idWith = idWith.TrimEnd(new char[] { ',' });
                        wcontexts = String.Format(" AND KONTEKST IN ({0})", idWith);
                    }
                }

                // field is placed unquoted inside UPPER(), so it must be a column expression of
                // EW_BLOKADY. keyword is upper-cased and wrapped in % to match anywhere, so "ab"
                // gives LIKE '%AB%'. The test is only against String.Empty, so a null keyword
                // reaches ToUpper and throws.
                if (keyword != String.Empty) { wkeyword = String.Format(" AND UPPER({0}) LIKE '%{1}%'", field, keyword.ToUpper().Replace("'", "''")); }
                // No wildcards are added to user, so it matches exactly unless the caller includes
                // % or _ itself.
                if (user != String.Empty) { wuser = String.Format(" AND UZYTKOWNIK LIKE '{0}'", user.Replace("'", "''")); }

                // LP is the constant 0 in every row.
                string tsql = String.Format(@"SELECT 0 LP, ID, DATA_ZAL, UZYTKOWNIK, KONTEKST, ID_WIERSZA, SESJA FROM EW_BLOKADY WHERE 1=1 {0} {1} {2} ORDER BY DATA_ZAL DESC ", wcontexts, wkeyword, wuser);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                return dt;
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
        /// Lists users ordered by NAZWA, optionally filtered by role and keyword. STATUS is shown
        /// as TAK when it is 1 and NIE otherwise, and the raw value is kept in STATUS_INT.
        /// </summary>
        public DataTable GetUsers(FbTransaction trans, string field, string keyword, int[] roleIds)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string wroles = "";
                string wkeyword = "";

                // A null roleIds means no role filter; a non-empty array keeps users holding at
                // least one of the listed roles.
                if (roleIds != null)
                {
                    if (roleIds.Length > 0)
                    {
                        string idWith = String.Empty;
                        // The ids are integers, so they are formatted without quoting; {2, 5}
                        // becomes 2,5.
                        foreach (int i in roleIds) idWith += i.ToString() + ",";
                        idWith = idWith.TrimEnd(new char[] { ',' });
                        wroles = String.Format(" AND U.ID IN (SELECT UR.ID_UZYTKOWNIKA FROM EW_UZYTKOWNICY_ROLE UR WHERE UR.ID_ROLI IN ({0})) ", idWith);
                    }
                    else
                    {
                        // An empty but non-null array does not drop the filter. It becomes IN
                        // (-1), keeping only users with a role row whose ID_ROLI is -1.
                        wroles = String.Format(" AND U.ID IN (SELECT UR.ID_UZYTKOWNIKA FROM EW_UZYTKOWNICY_ROLE UR WHERE UR.ID_ROLI IN ({0})) ", -1);
                    }
                }

                // This follows the keyword rule in GetLocks. field is a raw column expression over
                // the query aliased U, and keyword is upper-cased and matched anywhere.
                if (keyword != String.Empty) { wkeyword = String.Format("AND UPPER({0}) LIKE '%{1}%'", field, keyword.ToUpper().Replace("'", "''")); }

                // LIST() joins the user's role names with commas into ROLA, which is NULL for a
                // user with no roles.
                string tsql = String.Format(@"SELECT 0 LP, U.ID, U.NAZWA, U.NAZWA_WYSWIETLANA, (SELECT LIST(NAZWA) FROM EW_ROLE R JOIN EW_UZYTKOWNICY_ROLE UR ON R.ID = UR.ID_ROLI WHERE U.ID = UR.ID_UZYTKOWNIKA) ROLA, CASE U.STATUS WHEN 1 THEN 'TAK' ELSE 'NIE' END STATUS, U.STATUS STATUS_INT, U.HASLO, U.ID_KONTAKTU, UTWORZYL, DATA_UTWORZENIA, ZMIENIL, DATA_ZMIANY FROM EW_UZYTKOWNICY U WHERE 1=1 {0} {1} ORDER BY U.NAZWA ", wroles, wkeyword);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                return dt;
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
        /// Lists every user with only id, login, display name and a one-letter status (A when
        /// STATUS is 1, N otherwise), ordered by NAZWA and without filters.
        /// </summary>
        public DataTable GetUsers(FbTransaction trans)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT U.ID, U.NAZWA, U.NAZWA_WYSWIETLANA, CASE U.STATUS WHEN 1 THEN 'A' ELSE 'N' END STATUS FROM EW_UZYTKOWNICY U ORDER BY U.NAZWA ");
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                return dt;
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
        /// Returns all roles ordered by name, with the constant LP column set to 0.
        /// </summary>
        public DataTable GetRoles(FbTransaction trans)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT 0 LP, ID, NAZWA FROM EW_ROLE ORDER BY NAZWA ");
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                return dt;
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
        /// Returns the roles assigned to one user, joined to EW_ROLE for their names. userId is an
        /// int, so formatting it into the SQL needs no escaping.
        /// </summary>
        public DataTable GetUserRoles(FbTransaction trans, int userId)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT R.ID, R.NAZWA FROM EW_UZYTKOWNICY_ROLE UR INNER JOIN EW_ROLE R ON R.ID = UR.ID_ROLI WHERE UR.ID_UZYTKOWNIKA = {0} ORDER BY R.NAZWA ", userId);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                return dt;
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
        /// Checks a login and password against EW_UZYTKOWNICY. It returns the user's ID when the
        /// account has STATUS 1, -1 when a matching account has another status, and 0 when no row
        /// matches.
        /// </summary>
        public int Login(FbTransaction trans, string login, string password)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {

                // The password is hashed with HashMd5 and the Base64 digest is compared with
                // HASLO, so stored values must come from the same function, as InsertUser and
                // UpdateUser do. The login is matched with its quotes doubled.
                string tsql = String.Format(@"SELECT U.ID, U.STATUS FROM EW_UZYTKOWNICY U WHERE NAZWA = '{0}' AND HASLO = '{1}' ", login.Replace("'", "''"), DaoUser.HashMd5(password).Replace("'", "''"));
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);

                if (dt.Rows.Count > 0)
                {
                    // If several rows share the name and hash, only the first returned is looked
                    // at.
                    if (Convert.ToInt32(dt.Rows[0]["STATUS"]) == 1)
                        return Convert.ToInt32(dt.Rows[0]["ID"]);
                    else return -1; //użytkownik nieaktywny
                }
                else return 0; //nieprawidłowe dane logowania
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
        /// Returns the detail row for one user, including ID_POJAZDU and ID_KONTAKTU, or null when
        /// the id is unknown.
        /// </summary>
        public DataRow GetUserDetails(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT U.ID, U.NAZWA, U.NAZWA_WYSWIETLANA, U.STATUS, U.ID_POJAZDU, U.ID_KONTAKTU FROM EW_UZYTKOWNICY U WHERE ID = {0}", id);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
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
        /// Looks up the user linked to a contact. When several users share the contact, only the
        /// first row returned is used, and no ORDER BY fixes which one that is.
        /// </summary>
        public DataRow GetUserDetailsByContactId(FbTransaction trans, int contactId)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT U.ID, U.NAZWA, U.NAZWA_WYSWIETLANA, U.STATUS FROM EW_UZYTKOWNICY U WHERE ID_KONTAKTU = {0}", contactId);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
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
        /// Looks up a user by login, with quotes doubled, and returns null when none matches.
        /// </summary>
        public DataRow GetUserDetailsByLogin(FbTransaction trans, string login)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT U.ID, U.NAZWA, U.NAZWA_WYSWIETLANA, U.STATUS FROM EW_UZYTKOWNICY U WHERE NAZWA = '{0}'", login.Replace("'", "''"));
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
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
        /// Returns the role's id and name, or null for an unknown id.
        /// </summary>
        public DataRow GetRoleDetails(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT R.ID, R.NAZWA FROM EW_ROLE R WHERE ID = {0}", id);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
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
        /// Returns the creator, creation date, display name and status of one user, or null if the
        /// id is not found.
        /// </summary>
        public DataRow GetUserShortDetails(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT U.UTWORZYL, U.DATA_UTWORZENIA, U.NAZWA_WYSWIETLANA, U.STATUS FROM EW_UZYTKOWNICY U WHERE U.ID = {0}", id);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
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
        /// Builds the full permission grid: one row per permission in EW_UPR, joined to its
        /// context, with two flags for this user. UPR_ROLI is 1 when any of the roles grants the
        /// permission. UPR_UZYTKOWNIKA is 1 for a TYP 0 user entry, 2 for TYP 1, and 0 when the
        /// user has no entry or another TYP.
        /// </summary>
        public DataTable GetUserPermissions(FbTransaction trans, int id, int[] roles)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                // The list starts with -1 so the IN list is never empty. Roles {3, 4} give -1,3,4,
                // and an empty array gives just -1 once the trailing comma is trimmed.
                string idWith = "-1,";
                // With roles null, the IN list becomes a subquery of the roles stored for this
                // user. Passing an array instead lets the caller supply role ids not read from
                // EW_UZYTKOWNICY_ROLE.
                if (roles == null) idWith = String.Format(@"SELECT UZR.ID_ROLI FROM EW_UZYTKOWNICY_ROLE UZR WHERE UZR.ID_UZYTKOWNIKA = {0}", id);
                else
                {
                    foreach (int i in roles) idWith += i.ToString() + ",";
                    idWith = idWith.TrimEnd(new char[] { ',' });
                }

                // COUNT inside CASE turns any number of granting roles into 0 or 1, and COALESCE
                // supplies 0 when the user has no EW_UPR_UZYTKOWNIKA row for the permission. Here
                // {0} is the user id and {1} the role list built above.
                string tsql = String.Format(@"SELECT U.ID, UK.NAZWA KONTEKST, UK.ID ID_KONTEKSTU, U.NAZWA UPRAWNIENIE, CASE (SELECT COUNT(UR1.ID_ROLI) FROM EW_UPR_ROLI UR1 WHERE UR1.ID_ROLI IN ({1}) AND UR1.ID_UPR = U.ID) WHEN 0 THEN 0 ELSE 1 END UPR_ROLI, COALESCE((SELECT CASE UUR1.TYP WHEN 0 THEN 1 WHEN 1 THEN 2 ELSE 0 END FROM EW_UPR_UZYTKOWNIKA UUR1 WHERE UUR1.ID_UZYTKOWNIKA = {0} AND UUR1.ID_UPR = U.ID), 0) UPR_UZYTKOWNIKA FROM EW_UPR U INNER JOIN EW_UPR_KONTEKSTY UK ON UK.ID = U.ID_KONTEKSTU ORDER BY UK.NAZWA, U.NAZWA ", id, idWith);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                return dt;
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
        /// Builds the same grid for a single role. The role id alone fills the IN list, so UPR_ROLI
        /// is 1 exactly for the permissions linked to that role in EW_UPR_ROLI, and there is no
        /// UPR_UZYTKOWNIKA column.
        /// </summary>
        public DataTable GetRolePermissions(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT U.ID, UK.NAZWA KONTEKST, UK.ID ID_KONTEKSTU, U.NAZWA UPRAWNIENIE, CASE (SELECT COUNT(UR1.ID_ROLI) FROM EW_UPR_ROLI UR1 WHERE UR1.ID_ROLI IN ({0}) AND UR1.ID_UPR = U.ID) WHEN 0 THEN 0 ELSE 1 END UPR_ROLI FROM EW_UPR U INNER JOIN EW_UPR_KONTEKSTY UK ON UK.ID = U.ID_KONTEKSTU ORDER BY UK.NAZWA, U.NAZWA ", id);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                return dt;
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
        /// Returns true when any user already has this exact login.
        /// </summary>
        public bool UserExists(FbTransaction trans, string login)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT U.ID FROM EW_UZYTKOWNICY U WHERE NAZWA = '{0}'", login.Replace("'", "''"));
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return true;
                else return false;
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
        /// Returns true when a role other than the one with this id already has the same name,
        /// ignoring case. The name is upper-cased in C# and NAZWA with UPPER in SQL, so renaming
        /// role 7 does not count role 7 itself as a clash.
        /// </summary>
        public bool RoleExists(FbTransaction trans, int id, string name)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Format(@"SELECT R.ID FROM EW_ROLE R WHERE UPPER(NAZWA) = '{0}' AND ID <> {1}", name.Replace("'", "''").ToUpper(), id);
                DataTable dt = Helpers.ExecuteSqlDT(this, tsql);
                if (dt.Rows.Count > 0) return true;
                else return false;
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
        /// Creates a user with a new generator id, its role links and its explicit permission
        /// entries in one transaction, and returns the new id. A workerId or vehicleId of -1 is
        /// stored as NULL. roles and dtPermissions are enumerated directly, so both must be
        /// non-null, and dtPermissions needs the ID and UPR_UZYTKOWNIKA columns produced by
        /// GetUserPermissions.
        /// </summary>
        public int InsertUser(FbTransaction trans, int workerId, int vehicleId, string login, string name, int status, string password, int[] roles, DataTable dtPermissions, string userName)
        {
            int id = -1;
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;

            }

            try
            {
                // GEN_ID with step 1 advances EW_UZYTKOWNICY_ID_GEN and returns its new value;
                // rdb$database has a single row, so one value comes back. The id is fetched first
                // because the role and permission rows need it. Generator increments are outside
                // transaction control, so a rolled-back insert still uses up the value.
                DataTable dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(EW_UZYTKOWNICY_ID_GEN, 1) FROM rdb$database;");
                if (dt.Rows.Count > 0)
                {
                    // id stays -1 only if no row came back.
                    id = Convert.ToInt32(dt.Rows[0][0]);
                }

                string tsql = String.Format(@"INSERT INTO EW_UZYTKOWNICY (ID,ID_KONTAKTU, ID_POJAZDU, NAZWA,NAZWA_WYSWIETLANA,HASLO,UTWORZYL,STATUS )VALUES(@ID,@ID_KONTAKTU, @ID_POJAZDU, @NAZWA,@NAZWA_WYSWIETLANA,@HASLO,@UTWORZYL,@STATUS)");

                SortedList par = new SortedList();
                par.Add("@ID", id);
                if (workerId != -1) par.Add("@ID_KONTAKTU", workerId); else par.Add("@ID_KONTAKTU", DBNull.Value);
                if (vehicleId != -1) par.Add("@ID_POJAZDU", vehicleId); else par.Add("@ID_POJAZDU", DBNull.Value);
                par.Add("@NAZWA", login);
                par.Add("@NAZWA_WYSWIETLANA", name);
                // Stores the Base64 MD5 digest from HashMd5, the same form Login compares.
                par.Add("@HASLO", DaoUser.HashMd5(password));
                par.Add("@UTWORZYL", userName);
                par.Add("@STATUS", status);
                Helpers.ExecuteSql(this, tsql, par);

                string tsql1 = String.Empty;
                // Writes one EW_UZYTKOWNICY_ROLE row per role id; an empty array leaves the user
                // with no roles.
                foreach (int roleId in roles)
                {
                    tsql1 = String.Format(@"INSERT INTO EW_UZYTKOWNICY_ROLE (ID_ROLI, ID_UZYTKOWNIKA) VALUES ({0},{1})", roleId, id);

                    Helpers.ExecuteSql(this, tsql1, null);
                }

                tsql = String.Format(@"DELETE FROM EW_UPR_UZYTKOWNIKA WHERE ID_UZYTKOWNIKA = {0}", id);
                Helpers.ExecuteSql(this, tsql, null);

                foreach (DataRow r in dtPermissions.Rows)
                {
                    int permId = Convert.ToInt32(r["ID"]);
                    int userPerm = Convert.ToInt32(r["UPR_UZYTKOWNIKA"]);

                    // A value of 0 means no user-specific entry, so nothing is written for that
                    // permission.
                    if (userPerm == 0) continue;

                    tsql = String.Format(@"INSERT INTO EW_UPR_UZYTKOWNIKA (ID_UPR, ID_UZYTKOWNIKA, TYP )VALUES(@ID_UPR, @ID_UZYTKOWNIKA, @TYP)");

                    par = new SortedList();
                    par.Add("@ID_UPR", permId);
                    par.Add("@ID_UZYTKOWNIKA", id);
                    // Reverses the mapping read by GetUserPermissions: a grid value of 1 is stored
                    // as TYP 0, and any other non-zero value, such as 2, as TYP 1. Reading the
                    // user back therefore shows the same 1 or 2.
                    par.Add("@TYP", userPerm == 1 ? 0 : 1);
                    Helpers.ExecuteSql(this, tsql, par);
                }

                return id;
            }
            catch
            {
                // Only a transaction this method began is rolled back here. With a caller's
                // transaction the exception is rethrown and rolling back is left to the caller.
                if (trans == null) RollbackTransaction();
                throw;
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
        /// Creates a role with an id from EW_ROLE_ID_GEN, links every permission whose UPR_ROLI is
        /// non-zero, and returns the new id. dtPermissions must be non-null and carry ID and
        /// UPR_ROLI, as GetRolePermissions returns. The name is not checked for duplicates here;
        /// RoleExists does that separately.
        /// </summary>
        public int InsertRole(FbTransaction trans, string name, DataTable dtPermissions)
        {
            int id = -1;
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;

            }

            try
            {
                DataTable dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID( EW_ROLE_ID_GEN, 1) FROM rdb$database;");
                if (dt.Rows.Count > 0)
                {
                    id = Convert.ToInt32(dt.Rows[0][0]);
                }

                string tsql = String.Format(@"INSERT INTO EW_ROLE (ID,NAZWA)VALUES(@ID,@NAZWA)");

                SortedList par = new SortedList();
                par.Add("@ID", id);
                par.Add("@NAZWA", name);
                Helpers.ExecuteSql(this, tsql, par);

                string tsql1 = String.Empty;
                foreach (DataRow r in dtPermissions.Rows)
                {
                    int permId = Convert.ToInt32(r["ID"]);
                    int rolePerm = Convert.ToInt32(r["UPR_ROLI"]);

                    // Any non-zero UPR_ROLI counts as granted.
                    if (rolePerm == 0) continue;

                    tsql1 = String.Format(@"INSERT INTO EW_UPR_ROLI (ID_UPR, ID_ROLI )VALUES(@ID_UPR, @ID_ROLI)");

                    par = new SortedList();
                    par.Add("@ID_UPR", permId);
                    par.Add("@ID_ROLI", id);
                    Helpers.ExecuteSql(this, tsql1, par);
                }

                return id;
            }
            catch
            {
                if (trans == null) RollbackTransaction();
                throw;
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
        /// Rewrites a user's row, then replaces its roles and explicit permissions wholesale, and
        /// returns the id it was given. The login NAZWA is not in either UPDATE, so it cannot be
        /// changed through this method.
        /// </summary>
        public int UpdateUser(FbTransaction trans, int id, int workerId, int vehicleId, string name, int status, string password, int[] roles, DataTable dtPermissions, string userName)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Empty;

                // An empty password keeps the stored hash: this branch's statement omits HASLO,
                // and no @HASLO value is added below. Any other string is hashed and written.
                if (password != "")
                {
                    tsql = String.Format(@"UPDATE EW_UZYTKOWNICY SET ID_KONTAKTU = @ID_KONTAKTU, ID_POJAZDU = @ID_POJAZDU, NAZWA_WYSWIETLANA = @NAZWA_WYSWIETLANA,HASLO = @HASLO,ZMIENIL = @ZMIENIL,DATA_ZMIANY = CURRENT_TIMESTAMP,STATUS = @STATUS WHERE ID = @ID");
                }
                else
                {
                    tsql = String.Format(@"UPDATE EW_UZYTKOWNICY SET ID_KONTAKTU = @ID_KONTAKTU, ID_POJAZDU = @ID_POJAZDU, NAZWA_WYSWIETLANA = @NAZWA_WYSWIETLANA,ZMIENIL = @ZMIENIL,DATA_ZMIANY = CURRENT_TIMESTAMP,STATUS = @STATUS WHERE ID = @ID");
                }

                SortedList par = new SortedList();
                par.Add("@ID", id);
                if (workerId != -1) par.Add("@ID_KONTAKTU", workerId); else par.Add("@ID_KONTAKTU", DBNull.Value);
                // This line also adds @NAZWA_WYSWIETLANA after the vehicle branch, and that call
                // runs unconditionally.
                if (vehicleId != -1) par.Add("@ID_POJAZDU", vehicleId); else par.Add("@ID_POJAZDU", DBNull.Value); par.Add("@NAZWA_WYSWIETLANA", name);
                if (password != "") par.Add("@HASLO", DaoUser.HashMd5(password));
                par.Add("@ZMIENIL", userName);
                par.Add("@STATUS", status);
                Helpers.ExecuteSql(this, tsql, par);

                // Deleting and then inserting replaces the role links, so the final set equals the
                // roles array exactly. For example, stored {1, 2} with roles {2, 3} ends as {2,
                // 3}.
                tsql = String.Format(@"DELETE FROM EW_UZYTKOWNICY_ROLE WHERE ID_UZYTKOWNIKA = {0}", id);
                Helpers.ExecuteSql(this, tsql, null);

                foreach (int roleId in roles)
                {
                    tsql = String.Format(@"INSERT INTO EW_UZYTKOWNICY_ROLE (ID_ROLI, ID_UZYTKOWNIKA) VALUES ({0},{1})", roleId, id);
                    Helpers.ExecuteSql(this, tsql, null);
                }

                // Explicit permission entries are replaced the same way, with the same mapping as
                // InsertUser: 1 becomes TYP 0 and other non-zero values become TYP 1.
                tsql = String.Format(@"DELETE FROM EW_UPR_UZYTKOWNIKA WHERE ID_UZYTKOWNIKA = {0}", id);
                Helpers.ExecuteSql(this, tsql, null);

                foreach (DataRow r in dtPermissions.Rows)
                {
                    int permId = Convert.ToInt32(r["ID"]);
                    int userPerm = Convert.ToInt32(r["UPR_UZYTKOWNIKA"]);

                    if (userPerm == 0) continue;

                    tsql = String.Format(@"INSERT INTO EW_UPR_UZYTKOWNIKA (ID_UPR, ID_UZYTKOWNIKA, TYP )VALUES(@ID_UPR, @ID_UZYTKOWNIKA, @TYP)");

                    par = new SortedList();
                    par.Add("@ID_UPR", permId);
                    par.Add("@ID_UZYTKOWNIKA", id);
                    par.Add("@TYP", userPerm == 1 ? 0 : 1);
                    Helpers.ExecuteSql(this, tsql, par);
                }

                return id;
            }
            catch
            {
                if (trans == null) RollbackTransaction();
                throw;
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
        /// Replaces a role's permission links from dtPermissions and returns the given id; the role
        /// name is left unchanged.
        /// </summary>
        public int UpdateRole(FbTransaction trans, int id, DataTable dtPermissions)
        {
            if (trans == null)
            {
                Open("company");
                BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string tsql = String.Empty;

                // Clearing first means permissions unticked in the grid are removed, not just new
                // ones added.
                tsql = String.Format(@"DELETE FROM EW_UPR_ROLI WHERE ID_ROLI = {0}", id);
                Helpers.ExecuteSql(this, tsql, null);

                foreach (DataRow r in dtPermissions.Rows)
                {
                    int permId = Convert.ToInt32(r["ID"]);
                    int rolePerm = Convert.ToInt32(r["UPR_ROLI"]);

                    if (rolePerm == 0) continue;

                    tsql = String.Format(@"INSERT INTO EW_UPR_ROLI (ID_UPR, ID_ROLI )VALUES(@ID_UPR, @ID_ROLI)");

                    SortedList par = new SortedList();
                    par.Add("@ID_UPR", permId);
                    par.Add("@ID_ROLI", id);
                    Helpers.ExecuteSql(this, tsql, par);
                }

                return id;
            }
            catch
            {
                if (trans == null) RollbackTransaction();
                throw;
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
        /// Hashes the UTF-8 bytes of input with MD5 and returns the 16-byte digest as Base64,
        /// always 24 characters ending in ==. The same input always gives the same string, which is
        /// what lets Login compare against HASLO. A null input makes GetBytes throw
        /// ArgumentNullException.
        /// </summary>
        public static string HashMd5(string input)
        {
            System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create();
            System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
            byte[] data = enc.GetBytes(input);
            byte[] hash = md5Hasher.ComputeHash(data);
            string s = Convert.ToBase64String(hash);

            return s;
        }
    }
}
