/*
 * Reads and writes the EW_ tables for dispatch procedures, procedure steps, prompt templates,
 * customer exclusions, the EW_KOLEJKA_MONITOW queue and its EW_BLEDY_WYSYLKI error log, and
 * computes outstanding settlement balances from the R3_ and GM_ tables of a Firebird database.
 * Every public method uses the same transaction pattern. With a null transaction it opens its own
 * "company" connection, runs in a read-only or no-wait write transaction, and commits and closes
 * in a finally block. Otherwise it borrows the caller's connection and transaction and leaves the
 * commit to the caller. SQL is built with string.Format and run through Helpers with this
 * instance, using either inline values or a SortedList of named parameters. Queue rows are created
 * by InsertMonit, change status through SetDispatchStatus, and are read back by the listing
 * methods.
 */
using System;
using System.Data;
using System.Collections;
using System.Text.RegularExpressions;
using eWindykator.Dao.Common;
using FirebirdSql.Data.FirebirdClient;

namespace eWindykator.Dao
{
    /// <summary>
    /// Data access class built on Connection, whose Open, BeginTransaction, CommitTransaction,
    /// RollbackTransaction, Close and the SqlConn/SqlTran fields carry the connection state that
    /// the Helpers calls receive through this.
    /// </summary>
    public class DaoVindication : Connection
    {
        /// <summary>
        /// Guards the column name that the search methods paste directly into their SQL. It accepts
        /// a bare identifier such as "NAZWA" or one alias-qualified identifier such as "P.NAZWA".
        /// It rejects null, spaces, quotes, parentheses, a leading digit and a second dot by
        /// throwing ArgumentException. The \z anchor matches only the true end of the string, so a
        /// trailing newline is rejected; $ would have let it through. The value is returned
        /// unchanged so the call can sit inline inside string.Format.
        /// </summary>
        private static string CheckColumnName(string field)
        {
            if (field == null || !Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_$]*(\.[A-Za-z_][A-Za-z0-9_$]*)?\z"))
                throw new ArgumentException("Nieprawidłowa nazwa kolumny", "field");
            return field;
        }

        #region Procedury Wysyłkowe

        /// <summary>
        /// Lists EW_PROCEDURY_WYSYLKI rows ordered by NAZWA. An optional case-insensitive substring
        /// filter applies to the column named by field, and archived rows are hidden unless
        /// showArchival is true. The rows come back as a DataTable from Helpers.ExecuteSqlDT.
        /// </summary>
        public DataTable GetProcedures(FbTransaction trans, string field, string keyword, bool showArchival)
        {
            // A null trans means this call owns the whole unit of work: it opens a connection,
            // starts a transaction, and ends both in the finally block below. A non-null trans
            // lets several calls share one transaction, which the caller then commits or rolls
            // back.
            if (trans == null)
            {
                // "company" is passed to the base Open to select the connection. Every method in
                // this class opens the same target.
                this.Open("company");
                // A Read transaction is read-only, which is enough here because this method only
                // runs a SELECT.
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                // The borrowed connection and transaction are stored in instance fields that
                // Helpers reads through this. They stay assigned after the method returns, because
                // Close is not called on this path.
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                // Only the exact empty string skips the filter. field is validated only when a
                // keyword is present, so an invalid field name is harmless while the keyword is
                // empty.
                string sqlWhere = "";
                if (keyword != string.Empty)
                {
                    // Example: field "P.NAZWA" with keyword "o'neil" gives AND UPPER(P.NAZWA) LIKE
                    // '%O''NEIL%'. Doubling the quote keeps the keyword inside the literal. Any %
                    // or _ typed by the user still acts as a LIKE wildcard.
                    sqlWhere = string.Format("AND UPPER({0}) LIKE '%{1}%'", CheckColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }

                string sqlOR = "";
                // Archived rows carry ARCHIWALNY = 1; the insert and update methods store the flag
                // as 1 or 0.
                if (!showArchival)
                    sqlOR = "AND P.ARCHIWALNY = 0";

                // WHERE 1=1 lets each optional fragment start with AND, so an empty fragment still
                // leaves valid SQL.
                string sqlQuery = string.Format("SELECT " +
                    "P.ID, " +
                    "P.DOMYSLNIE_WLACZONA, " +
                    "P.NAZWA, " +
                    "P.UTWORZYL, " +
                    "P.DATA_UTWORZENIA, " +
                    "P.ZMIENIL, " +
                    "P.DATA_ZMIANY, " +
                    "P.ARCHIWALNY " +
                    "FROM EW_PROCEDURY_WYSYLKI P " +
                    "WHERE 1=1 {0} {1} ORDER BY P.NAZWA ", sqlWhere, sqlOR);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                // The finally block runs both after a normal return and after an exception. It
                // commits and closes only when this call opened the transaction, leaving a
                // borrowed one untouched.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Loads one EW_PROCEDURY_WYSYLKI row by ID through Helpers.ExecuteSqlDr. The id is an int
        /// and is formatted inline. The existence checks elsewhere in this class treat a null row
        /// from that helper as "no match".
        /// </summary>
        public DataRow GetProcedure(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "P.ID, " +
                    "P.DOMYSLNIE_WLACZONA, " +
                    "P.NAZWA, " +
                    "P.UTWORZYL, " +
                    "P.DATA_UTWORZENIA, " +
                    "P.ZMIENIL, " +
                    "P.DATA_ZMIANY, " +
                    "P.ARCHIWALNY " +
                    "FROM EW_PROCEDURY_WYSYLKI P WHERE P.ID = {0} ", id);

                return Helpers.ExecuteSqlDr(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Adds a procedure row. The creator and the server's CURRENT_TIMESTAMP fill the creation
        /// columns. ID is not in the column list, so its value comes from the database side.
        /// </summary>
        public void InsertProcedure(FbTransaction trans, string name, bool defaultEnabled, bool archival, string creator)
        {
            if (trans == null)
            {
                this.Open("company");
                // NoWait makes a lock conflict fail at once instead of blocking until the other
                // transaction ends. Write allows the INSERT.
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // The statement has no format placeholders, so string.Format returns the text as
                // is. Values travel as named parameters.
                string sqlQuery = string.Format("INSERT INTO EW_PROCEDURY_WYSYLKI " +
                    "(NAZWA, DOMYSLNIE_WLACZONA, ARCHIWALNY, UTWORZYL, DATA_UTWORZENIA )" +
                    "VALUES( @NAZWA, @DOMYSLNIE_WLACZONA, @ARCHIWALNY, @UTWORZYL, CURRENT_TIMESTAMP)");

                // Each key must match an @name in the statement. SortedList.Add throws on a
                // duplicate key, so each parameter may be added only once.
                SortedList parms = new SortedList();
                parms.Add("@NAZWA", name);
                // Booleans are stored as 1 or 0, matching the "= 0" and "WHEN 1" tests used by the
                // list queries.
                parms.Add("@DOMYSLNIE_WLACZONA", defaultEnabled ? 1 : 0);
                parms.Add("@ARCHIWALNY", archival ? 1 : 0);
                parms.Add("@UTWORZYL", creator);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Overwrites the name and both flags of the procedure whose ID matches, and records the
        /// modifier with a server timestamp in ZMIENIL and DATA_ZMIANY. The creation columns are
        /// not touched.
        /// </summary>
        public void UpdateProcedure(FbTransaction trans, int id, string name, bool defaultEnabled, bool archival, string modifier)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            
            try
            {
                string sqlQuery = string.Format("UPDATE EW_PROCEDURY_WYSYLKI SET " +
                    "NAZWA = @NAZWA, " +
                    "DOMYSLNIE_WLACZONA = @DOMYSLNIE_WLACZONA, " +
                    "ARCHIWALNY = @ARCHIWALNY, " +
                    "ZMIENIL = @ZMIENIL, " +
                    "DATA_ZMIANY = CURRENT_TIMESTAMP " +
                    "WHERE ID = @ID");

                // Every placeholder in the UPDATE, including @ID for the WHERE clause, needs a
                // matching entry here.
                SortedList parms = new SortedList();
                parms.Add("@ID", id);
                parms.Add("@NAZWA", name);
                parms.Add("@DOMYSLNIE_WLACZONA", defaultEnabled ? 1 : 0);
                parms.Add("@ARCHIWALNY", archival ? 1 : 0);
                parms.Add("@ZMIENIL", modifier);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Sets STATUS_WYSYLKI on one EW_KOLEJKA_MONITOW row. The status labels used by
        /// GetPromptsArchive are 0 'Wygenerowane', 1 'Oczekuje na wysyłkę', 2 'Wysłane' and 3 'Błąd
        /// wysyłki'. Status 1 also records sender in WYSLAL, 2 records the dispatch time, and 3
        /// logs errorMessage and errorStackTrace in EW_BLEDY_WYSYLKI. Any other value changes only
        /// the status.
        /// </summary>
        public void SetDispatchStatus(FbTransaction trans, int id, int status, string errorMessage, string errorStackTrace, string sender)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = "";
                // The statement and the parameter set below are chosen by the same status tests,
                // so every placeholder in the chosen UPDATE has a value and no parameter is left
                // without a placeholder.
                if ( status == 1 )
                    sqlQuery = string.Format("UPDATE EW_KOLEJKA_MONITOW SET STATUS_WYSYLKI = @STATUS_WYSYLKI, WYSLAL = @WYSLAL WHERE ID = @ID ");
                else if (status == 2)
                    sqlQuery = string.Format("UPDATE EW_KOLEJKA_MONITOW SET STATUS_WYSYLKI = @STATUS_WYSYLKI, DATA_WYSLANIA = @DATA_WYSLANIA WHERE ID = @ID ");
                else
                    sqlQuery = string.Format("UPDATE EW_KOLEJKA_MONITOW SET STATUS_WYSYLKI = @STATUS_WYSYLKI WHERE ID = @ID ");

                SortedList parms = new SortedList();
                parms.Add("@ID", id);
                parms.Add("@STATUS_WYSYLKI", status);
                if (status == 1)
                {
                    parms.Add("@WYSLAL", sender);
                }
                else if (status == 2)
                    parms.Add("@DATA_WYSLANIA", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                Helpers.ExecuteSql(this, sqlQuery, parms);

                // For status 3 the error row is written after the status update, in the same
                // transaction. Both changes therefore commit together when this method owns the
                // transaction.
                if (status == 3)
                {
                    sqlQuery = string.Format("INSERT INTO EW_BLEDY_WYSYLKI " +
                        "(ID_KOLEJKI_MONITOW, BLAD, STOS_BLEDU, DATA_UTWORZENIA )" +
                        "VALUES( @ID_KOLEJKI_MONITOW, @BLAD, @STOS_BLEDU, CURRENT_TIMESTAMP)");

                    // A fresh SortedList is used because the error INSERT has its own placeholder
                    // names. Reusing the previous list would also send @ID and @STATUS_WYSYLKI.
                    parms = new SortedList();
                    parms.Add("@ID_KOLEJKI_MONITOW", id);
                    parms.Add("@BLAD", errorMessage);
                    parms.Add("@STOS_BLEDU", errorStackTrace);

                    Helpers.ExecuteSql(this, sqlQuery, parms);
                }
            }
            catch
            {
                // Only a transaction opened by this call is rolled back here. The exception is
                // rethrown so the caller still sees the failure, and a borrowed transaction is
                // left for the caller to handle.
                if (trans == null) this.RollbackTransaction();
                throw;
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        #endregion

        #region Kroki Procedur Wysyłkowych

        /// <summary>
        /// Lists procedure steps with display-ready columns. The day-window and channel codes
        /// become text, and the owning procedure's name and default flag are added. Results are
        /// ordered by step name.
        /// </summary>
        public DataTable GetProcedureSteps(FbTransaction trans, string field, string keyword, bool showArchival)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                if (keyword != string.Empty)
                {
                    // field may name a column of either alias, PS or P, because CheckColumnName
                    // allows one qualifier.
                    sqlWhere = string.Format("AND UPPER({0}) LIKE '%{1}%'", CheckColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }

                string sqlOR = "";
                if (!showArchival)
                    sqlOR = "AND PS.ARCHIWALNY = 0";

                // For a mode 1 or 2 step the window becomes text. For example, WYSYLAJ_MONIT_OD =
                // 5 with mode 2 becomes '5 dni po terminie płatności'. Any other mode yields NULL.
                // The inner JOIN drops steps whose procedure row does not exist. GENERUJ_MONITY is
                // the procedure's DOMYSLNIE_WLACZONA reduced to a SMALLINT 1 or 0.
                string sqlQuery = string.Format("SELECT " +
                    "PS.ID, " +
                    "PS.NAZWA, " +
                    "P.NAZWA NAZWA_PROCEDURY, " +
                    "CASE PS.WYSYLAJ_MONIT_OD_TRYB WHEN 1 THEN " +
                    " PS.WYSYLAJ_MONIT_OD || ' dni przed terminem płatności' WHEN 2 THEN " +
                    " PS.WYSYLAJ_MONIT_OD || ' dni po terminie płatności' END WYSYLAJ_MONIT_OD, " +
                    "CASE PS.WYSYLAJ_MONIT_DO_TRYB WHEN 1 THEN " +
                    " PS.WYSYLAJ_MONIT_DO || ' dni przed terminem płatności' WHEN 2 THEN " +
                    " PS.WYSYLAJ_MONIT_DO || ' dni po terminie płatności' END WYSYLAJ_MONIT_DO, " +
                    "CASE PS.KANAL_WYSYLKI WHEN 1 THEN 'E-mail' WHEN 2 THEN 'SMS' END KANAL_WYSYLKI, " +
                    "PS.UTWORZYL, " +
                    "PS.DATA_UTWORZENIA, " +
                    "PS.ZMIENIL, " +
                    "PS.DATA_ZMIANY, " +
                    "PS.ARCHIWALNY, " +
                    "CASE P.DOMYSLNIE_WLACZONA WHEN 1 THEN CAST(1 AS SMALLINT) ELSE CAST(0 AS SMALLINT) END GENERUJ_MONITY " +
                    "FROM EW_KROKI_PROCEDURY_WYS PS " +
                    " JOIN EW_PROCEDURY_WYSYLKI P ON P.ID = PS.ID_PROCEDURY_WYSYLKI " +
                    "WHERE 1=1 {0} {1} ORDER BY PS.NAZWA ", sqlWhere, sqlOR);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Loads one step with its raw codes and IDs for editing, plus the procedure and template
        /// names. Both joins are inner, so a step whose procedure or template row is missing
        /// returns no row.
        /// </summary>
        public DataRow GetProcedureStep(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            
            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "PS.ID, " +
                    "PS.NAZWA, " +
                    "PS.ID_PROCEDURY_WYSYLKI, " +
                    "P.NAZWA NAZWA_PROCEDURY, " +
                    "PS.WYSYLAJ_MONIT_OD_TRYB, " +
                    "PS.WYSYLAJ_MONIT_OD, " +
                    "PS.WYSYLAJ_MONIT_DO_TRYB, " +
                    "PS.WYSYLAJ_MONIT_DO, " +
                    "PS.MINIMALNA_KWOTA, " +
                    "PS.KANAL_WYSYLKI," +
                    "PS.ID_SZABLONU, " +
                    "SM.NAZWA NAZWA_SZABLONU, " +
                    "PS.UTWORZYL, " +
                    "PS.DATA_UTWORZENIA, " +
                    "PS.ZMIENIL, " +
                    "PS.DATA_ZMIANY, " +
                    "PS.ARCHIWALNY " +
                    "FROM EW_KROKI_PROCEDURY_WYS PS " +
                    " JOIN EW_PROCEDURY_WYSYLKI P ON P.ID = PS.ID_PROCEDURY_WYSYLKI " +
                    " JOIN EW_SZABLONY_MONITOW SM ON SM.ID = PS.ID_SZABLONU " +
                    "WHERE PS.ID = {0} ", id);

                return Helpers.ExecuteSqlDr(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Adds a step to procedure procedureId. The from/to values are day counts, and their mode
        /// codes are read by GetUnpaidInvoices: 1 counts days before the payment date and 2 counts
        /// days after it. dispatchChannel is 1 for E-mail or 2 for SMS in the display queries, and
        /// promptTemplateId points at EW_SZABLONY_MONITOW.
        /// </summary>
        public void InsertProcedureStep(FbTransaction trans, string name, int procedureId, int dispatchPromptFrom, int dispatchPromptFromMode, int dispatchPromptTo,
                                                             int dispatchPromptToMode, decimal minimalAmount, int dispatchChannel, int promptTemplateId, bool archival, string creator)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            
            try {
                // The column list and the VALUES list must stay in the same order. The parameter
                // names only need to match the placeholders.
                string sqlQuery = string.Format("INSERT INTO EW_KROKI_PROCEDURY_WYS (" +
                    "ID_PROCEDURY_WYSYLKI, NAZWA, WYSYLAJ_MONIT_OD, WYSYLAJ_MONIT_OD_TRYB, WYSYLAJ_MONIT_DO, " +
                    "WYSYLAJ_MONIT_DO_TRYB, MINIMALNA_KWOTA, KANAL_WYSYLKI, ID_SZABLONU, ARCHIWALNY, UTWORZYL, DATA_UTWORZENIA )" +
                    "VALUES( @ID_PROCEDURY_WYSYLKI, @NAZWA, @WYSYLAJ_MONIT_OD, @WYSYLAJ_MONIT_OD_TRYB, @WYSYLAJ_MONIT_DO, " +
                    "@WYSYLAJ_MONIT_DO_TRYB, @MINIMALNA_KWOTA, @KANAL_WYSYLKI, @ID_SZABLONU, @ARCHIWALNY, @UTWORZYL, CURRENT_TIMESTAMP)");

                SortedList parms = new SortedList();
                parms.Add("@ID_PROCEDURY_WYSYLKI", procedureId);
                parms.Add("@NAZWA", name);
                parms.Add("@WYSYLAJ_MONIT_OD", dispatchPromptFrom);
                parms.Add("@WYSYLAJ_MONIT_OD_TRYB", dispatchPromptFromMode);
                parms.Add("@WYSYLAJ_MONIT_DO", dispatchPromptTo);
                parms.Add("@WYSYLAJ_MONIT_DO_TRYB", dispatchPromptToMode);
                // minimalAmount is passed as a decimal parameter, so no culture-dependent text
                // conversion happens here. The unpaid-invoice queries format their amount by hand
                // instead.
                parms.Add("@MINIMALNA_KWOTA", minimalAmount);
                parms.Add("@KANAL_WYSYLKI", dispatchChannel);
                parms.Add("@ID_SZABLONU", promptTemplateId);
                parms.Add("@ARCHIWALNY", archival ? 1 : 0);
                parms.Add("@UTWORZYL", creator);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites every editable column of the step with the given ID, including
        /// ID_PROCEDURY_WYSYLKI, so a step can be moved to another procedure. The modifier and
        /// server time go into ZMIENIL and DATA_ZMIANY.
        /// </summary>
        public void UpdateProcedureStep(FbTransaction trans, int id, string name, int procedureId, int dispatchPromptFrom, int dispatchPromptFromMode, int dispatchPromptTo,
                                                             int dispatchPromptToMode, decimal minimalAmount, int dispatchChannel, int promptTemplateId, bool archival, string modifier)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("UPDATE EW_KROKI_PROCEDURY_WYS SET " +
                    "ID_PROCEDURY_WYSYLKI = @ID_PROCEDURY_WYSYLKI, " +
                    "NAZWA = @NAZWA, " +
                    "WYSYLAJ_MONIT_OD = @WYSYLAJ_MONIT_OD, " +
                    "WYSYLAJ_MONIT_OD_TRYB = @WYSYLAJ_MONIT_OD_TRYB, " +
                    "WYSYLAJ_MONIT_DO = @WYSYLAJ_MONIT_DO, " +
                    "WYSYLAJ_MONIT_DO_TRYB = @WYSYLAJ_MONIT_DO_TRYB, " +
                    "MINIMALNA_KWOTA = @MINIMALNA_KWOTA, " +
                    "KANAL_WYSYLKI = @KANAL_WYSYLKI, " +
                    "ID_SZABLONU = @ID_SZABLONU, " +
                    "ARCHIWALNY = @ARCHIWALNY, " +
                    "ZMIENIL = @ZMIENIL, " +
                    "DATA_ZMIANY = CURRENT_TIMESTAMP " +
                    "WHERE ID = @ID");

                SortedList parms = new SortedList();
                parms.Add("@ID", id);
                parms.Add("@ID_PROCEDURY_WYSYLKI", procedureId);
                parms.Add("@NAZWA", name);
                parms.Add("@WYSYLAJ_MONIT_OD", dispatchPromptFrom);
                parms.Add("@WYSYLAJ_MONIT_OD_TRYB", dispatchPromptFromMode);
                parms.Add("@WYSYLAJ_MONIT_DO", dispatchPromptTo);
                parms.Add("@WYSYLAJ_MONIT_DO_TRYB", dispatchPromptToMode);
                parms.Add("@MINIMALNA_KWOTA", minimalAmount);
                parms.Add("@KANAL_WYSYLKI", dispatchChannel);
                parms.Add("@ID_SZABLONU", promptTemplateId);
                parms.Add("@ARCHIWALNY", archival ? 1 : 0);
                parms.Add("@ZMIENIL", modifier);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        #endregion

        #region Szablony Monitów

        /// <summary>
        /// Lists prompt templates ordered by name. It supports the same keyword and archival
        /// filters as the other lists, plus a channel filter. KANAL_WYSYLKI comes back as text and
        /// KANAL_WYSYLKI_INT as the raw code, so a grid can show one and filter on the other.
        /// </summary>
        public DataTable GetPromptTemplates(FbTransaction trans, string field, string keyword, bool showArchival, int dispatchChannel)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                if (keyword != string.Empty)
                {
                    sqlWhere = string.Format("AND UPPER({0}) LIKE '%{1}%'", CheckColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }

                string sqlOR = "";
                if (!showArchival)
                    sqlOR = "AND S.ARCHIWALNY = 0";

                string sqlKCWysl = "";
                // -1 means "all channels". Any other value, including codes with no label, is
                // matched exactly against S.KANAL_WYSYLKI.
                if (dispatchChannel != -1)
                    sqlKCWysl = string.Format("AND S.KANAL_WYSYLKI = {0}", dispatchChannel);

                string sqlQuery = string.Format("SELECT " +
                    "S.ID, " +
                    "CASE S.KANAL_WYSYLKI WHEN 1 THEN 'E-mail' WHEN 2 THEN 'SMS' END KANAL_WYSYLKI, " +
                    "S.KANAL_WYSYLKI KANAL_WYSYLKI_INT, " +
                    "S.NAZWA, " +
                    "S.TRESC, " +
                    "S.UTWORZYL, " +
                    "S.DATA_UTWORZENIA, " +
                    "S.ZMIENIL, " +
                    "S.DATA_ZMIANY, " +
                    "S.ARCHIWALNY " +
                    "FROM EW_SZABLONY_MONITOW S " +
                    "WHERE 1=1 {0} {1} {2} ORDER BY S.NAZWA ", sqlWhere, sqlOR, sqlKCWysl);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Loads one template with its title, body and WORD_DOK content, which the list query
        /// leaves out.
        /// </summary>
        public DataRow GetPromptTemplate(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "S.ID, " +
                    "S.KANAL_WYSYLKI, " +
                    "S.NAZWA, " +
                    "S.TYTUL, " +
                    "S.TRESC, " +
                    "S.WORD_DOK, " +
                    "S.UTWORZYL, " +
                    "S.DATA_UTWORZENIA, " +
                    "S.ZMIENIL, " +
                    "S.DATA_ZMIANY, " +
                    "S.ARCHIWALNY " +
                    "FROM EW_SZABLONY_MONITOW S " +
                    "WHERE S.ID = {0} ", id);

                return Helpers.ExecuteSqlDr(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Adds a template. title, content and wordMLText go to TYTUL, TRESC and WORD_DOK.
        /// </summary>
        public void InsertPromptTemplate(FbTransaction trans, string name, int dispatchChannel, string title, string content, string wordMLText ,bool archival, string creator)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("INSERT INTO EW_SZABLONY_MONITOW " +
                    " (KANAL_WYSYLKI,NAZWA,TYTUL, TRESC,WORD_DOK,ARCHIWALNY, UTWORZYL, DATA_UTWORZENIA )" +
                    "VALUES( @KANAL_WYSYLKI,@NAZWA,@TYTUL, @TRESC,@WORD_DOK,@ARCHIWALNY, @UTWORZYL, CURRENT_TIMESTAMP)");

                // Parameters are added in a different order from the column list. Only the names
                // tie them to the placeholders.
                SortedList parms = new SortedList();
                parms.Add("@NAZWA", name);
                parms.Add("@TYTUL", title);
                parms.Add("@KANAL_WYSYLKI", dispatchChannel);
                parms.Add("@TRESC", content);
                parms.Add("@WORD_DOK", wordMLText);
                parms.Add("@ARCHIWALNY", archival ? 1 : 0);
                parms.Add("@UTWORZYL", creator);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }
        
        /// <summary>
        /// Replaces every editable column of the template with the given ID and stamps ZMIENIL and
        /// DATA_ZMIANY.
        /// </summary>
        public void UpdatePromptTemplate(FbTransaction trans, int id, string name, int dispatchChannel, string title, string content, string wordMLText, bool archival, string modifier)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("UPDATE EW_SZABLONY_MONITOW " +
                    " SET KANAL_WYSYLKI = @KANAL_WYSYLKI," +
                    "NAZWA = @NAZWA," +
                    "TYTUL = @TYTUL, " +
                    "TRESC = @TRESC," +
                    "WORD_DOK = @WORD_DOK," +
                    "ARCHIWALNY = @ARCHIWALNY, " +
                    "ZMIENIL = @ZMIENIL, " +
                    "DATA_ZMIANY = CURRENT_TIMESTAMP " +
                    "WHERE ID = @ID");

                SortedList parms = new SortedList();
                parms.Add("@ID", id);
                parms.Add("@NAZWA", name);
                parms.Add("@TYTUL", title);
                parms.Add("@KANAL_WYSYLKI", dispatchChannel);
                parms.Add("@TRESC", content);
                parms.Add("@WORD_DOK", wordMLText);
                parms.Add("@ARCHIWALNY", archival ? 1 : 0);
                parms.Add("@ZMIENIL", modifier);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }
        #endregion

        #region Wyjątki
        /// <summary>
        /// Lists excluded customers with their contact names and place, ordered by full name. The
        /// inner join to R3_CONTACTS hides an exclusion whose contact row no longer exists.
        /// </summary>
        public DataTable GetCustomerExclusions(FbTransaction trans, string field, string keyword)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                if (keyword != string.Empty)
                {
                    sqlWhere = string.Format("AND UPPER({0}) LIKE '%{1}%'", CheckColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }

                // The customer ID is returned under the alias ID, so a grid keyed on ID gets the
                // customer's ID rather than a row ID of the exclusion table.
                string sqlQuery = string.Format("SELECT " +
                    "W.ID_KONTRAHENTA ID, " +
                    "C.FULL_NAME NAZWA_PELNA_KONTRAHENTA, " +
                    "C.SHORT_NAME NAZWA_SKROCONA_KONTRAHENTA, " +
                    "C.PLACE MIEJSCOWOSC, " +
                    "W.UTWORZYL, " +
                    "W.DATA_UTWORZENIA " +
                    "FROM EW_WYKLUCZENI_KONT_WIND W " +
                    "JOIN R3_CONTACTS C ON C.ID = W.ID_KONTRAHENTA " +
                    "WHERE 1=1 {0} ORDER BY C.FULL_NAME ", sqlWhere);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Returns true when at least one EW_WYKLUCZENI_KONT_WIND row holds the customer's ID.
        /// FIRST 1 stops the read at the first match, since only existence matters.
        /// </summary>
        public bool IsCustomerExcluded(FbTransaction trans, int customerId)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            
            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "FIRST 1 W.ID_KONTRAHENTA " +
                    "FROM EW_WYKLUCZENI_KONT_WIND W " +
                    "WHERE W.ID_KONTRAHENTA = {0} ", customerId);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);

                if (dr != null)
                    return true;

                return false;
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Adds the customer to the exclusion table unless a row for that customer already exists.
        /// This lets repeated calls in sequence leave a single row.
        /// </summary>
        public void InsertCustomerExclusion(FbTransaction trans, int customerId, string creator)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("SELECT FIRST 1 ID_KONTRAHENTA FROM EW_WYKLUCZENI_KONT_WIND WHERE ID_KONTRAHENTA = {0}", customerId);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);
                // The existence check and the INSERT run in the same transaction. A customer
                // already listed is skipped silently, with no error and no update of UTWORZYL.
                if (dr == null)
                {
                    sqlQuery = string.Format("INSERT INTO EW_WYKLUCZENI_KONT_WIND " +
                        "(ID_KONTRAHENTA, UTWORZYL, DATA_UTWORZENIA )" +
                        "VALUES( @ID_KONTRAHENTA, @UTWORZYL, CURRENT_TIMESTAMP)");

                    SortedList parms = new SortedList();
                    parms.Add("@ID_KONTRAHENTA", customerId);
                    parms.Add("@UTWORZYL", creator);

                    Helpers.ExecuteSql(this, sqlQuery, parms);
                }
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Removes every exclusion row for the customer. A customer with no row is simply not
        /// matched by the DELETE.
        /// </summary>
        public void DeleteCustomerExclusion(FbTransaction trans, int customerId)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("DELETE FROM EW_WYKLUCZENI_KONT_WIND WHERE ID_KONTRAHENTA = @ID_KONTRAHENTA");

                SortedList parms = new SortedList();
                parms.Add("@ID_KONTRAHENTA", customerId);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        #endregion

        #region Nierozliczone Faktury

        /// <summary>
        /// Returns outstanding receivable settlements ('N' type) on GM_FS invoices whose payment
        /// date falls in a step's day window. Payers in the exclusion table are left out, and so
        /// are rows whose PLN remainder is below minAmount. Optional filters on document code and
        /// payment method apply, and checkFzl adds matching GM_FZL documents through a UNION.
        /// Results are ordered by payer ID, then issue date newest first.
        /// </summary>
        public DataTable GetUnpaidInvoices(FbTransaction trans, string[] docCodes, int[] paymentKinds, decimal minAmount, int from, int fromMode, int to, int toMode, bool ignoreArchivalSettlements, bool checkFzl)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                string sqlWhere2 = "";
                string sqlDocCode = "";
                string sqlOR = "";
                string sqlPaymentKind = "";

                // The archival condition is placed inside the settlement JOIN's ON clause through
                // placeholder {3}, not in the WHERE clause.
                if (ignoreArchivalSettlements)
                    sqlOR = "AND S.ARCHIWALNY = 0";
                 
                // Both mode 1: days left until payment must lie in [from, to]; for example, from 3
                // and to 7 selects invoices due in 3 to 7 days. Both mode 2: days overdue must lie
                // in [from, to]. Mode 1 then mode 2: days overdue must lie in [-from, to]; for
                // example, from 5 and to 10 spans five days before the due date to ten days after.
                // In every case from must not exceed the upper bound, or nothing matches.
                if (fromMode == 1 && toMode == 1)
                    sqlWhere = string.Format("AND (S.PAYMENT_DATE - CURRENT_DATE) >= {0} AND (S.PAYMENT_DATE - CURRENT_DATE) <= {1}", from, to);
                else if (fromMode == 2 && toMode == 2)
                    sqlWhere = string.Format("AND (CURRENT_DATE - S.PAYMENT_DATE) >= {0} AND (CURRENT_DATE - S.PAYMENT_DATE) <= {1}", from, to);
                else if (fromMode == 1 && toMode == 2)
                    sqlWhere = string.Format("AND (CURRENT_DATE - S.PAYMENT_DATE) >= (-1 * {0}) AND (CURRENT_DATE - S.PAYMENT_DATE) <= {1}", from, to);
                else
                    throw new Exception("Błędna konfiguracja kroku procedury");

                // paymentKinds must not be null; an empty array adds no filter. For example, {3,
                // 5} gives AND F.ID_SPOSOBU_PLATNOSCI IN (3,5), and TrimEnd removes the comma
                // after the last ID.
                if (paymentKinds.Length > 0)
                {
                    sqlPaymentKind = "AND F.ID_SPOSOBU_PLATNOSCI IN (";
                    foreach (int pkId in paymentKinds)
                    {
                        sqlPaymentKind = sqlPaymentKind + pkId + ",";
                    }
                    sqlPaymentKind = sqlPaymentKind.TrimEnd(',') + ")";
                }

                sqlDocCode = "";
                // For example, {"FS", "FK"} gives AND F.KOD IN ('FS','FK'). A null entry becomes
                // '', and quotes inside a code are doubled.
                if (docCodes != null && docCodes.Length > 0)
                {
                    sqlDocCode = "AND F.KOD IN (";
                    foreach (string docCode in docCodes)
                    {
                        sqlDocCode = sqlDocCode + "'" + (docCode ?? string.Empty).Replace("'", "''") + "',";
                    }
                    sqlDocCode = sqlDocCode.TrimEnd(',') + ")";
                }

                sqlWhere2 = "";
                if (checkFzl)
                {
                    // The second branch reads GM_FZL, restricted to DOC_KIND_ID 17 and KOREKTA =
                    // 0. Its *_ZALICZKI columns are aliased to the main query's names so that the
                    // UNION columns line up by position. It reuses placeholders {0} to {4}, so the
                    // same window, code, amount, archival and payment-method fragments apply to
                    // both branches.
                    sqlWhere2 = string.Format("UNION " +
                        "SELECT " +
                        "F.ID, " +
                        "F.ID_PLATNIKA, " +
                        "F.DATA_WYSTAWIENIA, " +
                        "F.KOD, " +
                        "F.NUMER, " +
                        "F.NAZWA_SKROCONA_PLATNIKA, " +
                        "F.NAZWA_PELNA_PLATNIKA, " +
                        "F.NAZWA_SKROCONA_ODBIORCY, " +
                        "F.NAZWA_PELNA_ODBIORCY, " +
                        "F.PLN_WARTOSC_NETTO_ZALICZKI PLN_WARTOSC_NETTO, " +
                        "F.PLN_KWOTA_VAT_ZALICZKI PLN_KWOTA_VAT, " +
                        "F.PLN_WARTOSC_BRUTTO_ZALICZKI PLN_WARTOSC_BRUTTO, " +
                        "F.WAL_WARTOSC_NETTO_ZALICZKI WAL_WARTOSC_NETTO, " +
                        "F.WAL_KWOTA_VAT_ZALICZKI WAL_KWOTA_VAT, " +
                        "F.WAL_WARTOSC_BRUTTO_ZALICZKI WAL_WARTOSC_BRUTTO, " +
                        "CASE WHEN F.ID_WALUTY = 0 THEN " +
                        " S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) " +
                        " ELSE S.AMOUNT_CURR - SUM (COALESCE(SPN.AMOUNT_CURR, 0.0) - COALESCE(SPZ.AMOUNT_CURR, 0.0)) END WARTOSC_ROZRACHUNKU , " +
                        "S.PAYMENT_DATE DATA_PLATNOSCI, " +
                        "F.NAZWA_SPOSOBU_PLATNOSCI, " +
                        "CASE F.ID_WALUTY WHEN 0 THEN 'PLN' WHEN 1 THEN 'CHF' WHEN 2 THEN 'EUR' WHEN 3 THEN 'USD' ELSE 'N/A' END WALUTA, " +
                        "CURRENT_DATE - S.PAYMENT_DATE PO_TERMINIE " +
                        "FROM GM_FZL F " +
                        "LEFT JOIN R3_ACCOUNT_DOCUMENTS A ON (A.DOC_ID = F.ID AND A.DOC_KIND_ID = 17) " +
                        "LEFT JOIN R3_SETTLEMENT S ON (S.ACCOUNT_DOC_ID = A.ID AND S.SETTLE_TYPE = 'N' {3}) " +
                        "LEFT JOIN R3_SETTLE_PAYMENT SPN ON SPN.SETTLE_NAL_ID = S.ID " +
                        "LEFT JOIN R3_SETTLEMENT SN ON SN.ID = SPN.SETTLE_ZOB_ID " +
                        "LEFT JOIN R3_SETTLE_PAYMENT SPZ ON SPZ.SETTLE_ZOB_ID = S.ID " +
                        "LEFT JOIN R3_SETTLEMENT SZ ON SZ.ID = SPZ.SETTLE_NAL_ID " +
                        "JOIN GM_KONTRAHENCI K ON K.IDK = F.ID_PLATNIKA " +
                        "WHERE F.KOREKTA = 0 {0} {1} {4} AND F.ID_PLATNIKA NOT IN (SELECT W.ID_KONTRAHENTA FROM EW_WYKLUCZENI_KONT_WIND W WHERE 1=1) " +
                        "GROUP BY " +
                        "F.ID, " +
                        "F.DATA_WYSTAWIENIA, " +
                        "F.KOD, " +
                        "F.NUMER, " +
                        "F.NAZWA_SKROCONA_PLATNIKA, " +
                        "F.NAZWA_PELNA_PLATNIKA, " +
                        "F.NAZWA_SKROCONA_ODBIORCY, " +
                        "F.NAZWA_PELNA_ODBIORCY, " +
                        "F.ID_PLATNIKA, " +
                        "F.PLN_WARTOSC_NETTO_ZALICZKI, " +
                        "F.PLN_KWOTA_VAT_ZALICZKI, " +
                        "F.PLN_WARTOSC_BRUTTO_ZALICZKI, " +
                        "F.WAL_WARTOSC_NETTO_ZALICZKI, " +
                        "F.WAL_KWOTA_VAT_ZALICZKI, " +
                        "F.WAL_WARTOSC_BRUTTO_ZALICZKI, " +
                        "F.DATA_PLATNOSCI, " +
                        "F.NAZWA_SPOSOBU_PLATNOSCI, " +
                        "F.ID_WALUTY, " +
                        "S.ID, " +
                        "S.PAYMENT_DATE, " +
                        "S.AMOUNT_PLN, " +
                        "S.AMOUNT_CURR " +
                        "HAVING " +
                        "S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) >= {2} ",
                        sqlWhere, sqlDocCode, minAmount.ToString().Replace(",", "."), sqlOR, sqlPaymentKind);

                }

                // WARTOSC_ROZRACHUNKU is the settlement amount minus the net of linked payments.
                // For example, 1000 with SPN payments of 300 and 200 and no SPZ rows gives 500.
                // The currency branch is chosen by F.ID_WALUTY, but HAVING always compares the PLN
                // remainder with minAmount. PO_TERMINIE is the number of days past the due date
                // and is negative before it.
                string sqlQuery = string.Format("SELECT " +
                    "F.ID, " +
                    "F.ID_PLATNIKA, " +
                    "F.DATA_WYSTAWIENIA, " +
                    "F.KOD, " +
                    "F.NUMER, " +
                    "F.NAZWA_SKROCONA_PLATNIKA, " +
                    "F.NAZWA_PELNA_PLATNIKA, " +
                    "F.NAZWA_SKROCONA_ODBIORCY, " +
                    "F.NAZWA_PELNA_ODBIORCY, " +
                    "F.PLN_WARTOSC_NETTO, " +
                    "F.PLN_KWOTA_VAT, " +
                    "F.PLN_WARTOSC_BRUTTO, " +
                    "F.WAL_WARTOSC_NETTO, " +
                    "F.WAL_KWOTA_VAT, " +
                    "F.WAL_WARTOSC_BRUTTO, " +
                    "CASE WHEN F.ID_WALUTY = 0 THEN " +
                    " S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) " +
                    " ELSE S.AMOUNT_CURR - SUM (COALESCE(SPN.AMOUNT_CURR, 0.0) - COALESCE(SPZ.AMOUNT_CURR, 0.0)) END WARTOSC_ROZRACHUNKU, " +
                    "S.PAYMENT_DATE DATA_PLATNOSCI, " +
                    "F.NAZWA_SPOSOBU_PLATNOSCI, " +
                    "CASE F.ID_WALUTY WHEN 0 THEN 'PLN' WHEN 1 THEN 'CHF' WHEN 2 THEN 'EUR' WHEN 3 THEN 'USD' ELSE 'N/A' END WALUTA, " +
                    "CURRENT_DATE - S.PAYMENT_DATE PO_TERMINIE " +
                    "FROM GM_FS F " +
                    "LEFT JOIN R3_ACCOUNT_DOCUMENTS A ON (A.DOC_ID = F.ID AND A.DOC_KIND_ID  IN (4, 51)) " +
                    "LEFT JOIN R3_SETTLEMENT S ON (S.ACCOUNT_DOC_ID = A.ID AND S.SETTLE_TYPE = 'N' {3}) " +
                    "LEFT JOIN R3_SETTLE_PAYMENT SPN ON SPN.SETTLE_NAL_ID = S.ID " +
                    "LEFT JOIN R3_SETTLEMENT SN ON SN.ID = SPN.SETTLE_ZOB_ID " +
                    "LEFT JOIN R3_SETTLE_PAYMENT SPZ ON SPZ.SETTLE_ZOB_ID = S.ID " +
                    "LEFT JOIN R3_SETTLEMENT SZ ON SZ.ID = SPZ.SETTLE_NAL_ID " +
                    "JOIN GM_KONTRAHENCI K ON K.IDK = F.ID_PLATNIKA " +
                    "WHERE 1=1 {0} {1} {4} AND F.ID_PLATNIKA NOT IN (SELECT W.ID_KONTRAHENTA FROM EW_WYKLUCZENI_KONT_WIND W WHERE 1=1) " +
                    "GROUP BY " +
                    "F.ID, " +
                    "F.DATA_WYSTAWIENIA, " +
                    "F.KOD, " +
                    "F.NUMER, " +
                    "F.NAZWA_SKROCONA_PLATNIKA, " +
                    "F.NAZWA_PELNA_PLATNIKA, " +
                    "F.NAZWA_SKROCONA_ODBIORCY, " +
                    "F.NAZWA_PELNA_ODBIORCY, " +
                    "F.ID_PLATNIKA, " +
                    "F.PLN_WARTOSC_NETTO, " +
                    "F.PLN_KWOTA_VAT, " +
                    "F.PLN_WARTOSC_BRUTTO, " +
                    "F.WAL_WARTOSC_NETTO, " +
                    "F.WAL_KWOTA_VAT, " +
                    "F.WAL_WARTOSC_BRUTTO, " +
                    "F.DATA_PLATNOSCI, " +
                    "F.NAZWA_SPOSOBU_PLATNOSCI, " +
                    "F.ID_WALUTY, " +
                    "S.ID, " +
                    "S.PAYMENT_DATE, " +
                    "S.AMOUNT_PLN, " +
                    "S.AMOUNT_CURR " +
                    "HAVING " +
                    "S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) >= {2} " +
                    " {5} " +
                    "ORDER BY 2, 3 DESC ",
                    sqlWhere, sqlDocCode, minAmount.ToString().Replace(",", "."), sqlOR, sqlPaymentKind, sqlWhere2);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Builds the unpaid-settlement list from R3_ACCOUNT_DOCUMENTS of kinds 4 and 51 rather
        /// than from GM_FS. It uses the same day-window rules and exclusion filter as the other
        /// overload, plus an optional filter on ACCOUNT_DOC_STATE. Payer and recipient names both
        /// come from the settlement's contact. The remainder must be strictly greater than
        /// minAmount here, whereas the other overload uses &gt;=.
        /// </summary>
        public DataTable GetUnpaidInvoices(FbTransaction trans, decimal minAmount, int from, int fromMode, int to, int toMode, string[] accountancyStatuses, bool ignoreArchivalSettlements)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                string sqlOR = "";
                string sqlAccountancyStatus = "";

                if (ignoreArchivalSettlements)
                    sqlOR = "AND S.ARCHIWALNY = 0";
                 
                // The mode pairs and the exception for other pairs match the first overload, so a
                // step configuration accepted there is accepted here too.
                if (fromMode == 1 && toMode == 1)
                    sqlWhere = string.Format("AND (S.PAYMENT_DATE - CURRENT_DATE) >= {0} AND (S.PAYMENT_DATE - CURRENT_DATE) <= {1}", from, to);
                else if (fromMode == 2 && toMode == 2)
                    sqlWhere = string.Format("AND (CURRENT_DATE - S.PAYMENT_DATE) >= {0} AND (CURRENT_DATE - S.PAYMENT_DATE) <= {1}", from, to);
                else if (fromMode == 1 && toMode == 2)
                    sqlWhere = string.Format("AND (CURRENT_DATE - S.PAYMENT_DATE) >= (-1 * {0}) AND (CURRENT_DATE - S.PAYMENT_DATE) <= {1}", from, to);
                else
                    throw new Exception("Błędna konfiguracja kroku procedury");

                sqlAccountancyStatus = "";
                // A null or empty array adds no status filter. Entries are quoted and escaped the
                // same way as the document codes in the other overload.
                if (accountancyStatuses != null && accountancyStatuses.Length > 0)
                {
                    sqlAccountancyStatus = "AND A.ACCOUNT_DOC_STATE IN (";
                    foreach (string accountancyStatus in accountancyStatuses)
                    {
                        sqlAccountancyStatus = sqlAccountancyStatus + "'" + (accountancyStatus ?? string.Empty).Replace("'", "''") + "',";
                    }
                    sqlAccountancyStatus = sqlAccountancyStatus.TrimEnd(',') + ")";
                }

                // The placeholder numbering differs from the other overload: {1} is the amount,
                // {2} the archival fragment placed in the JOIN, and {3} the status list. The
                // currency branch is chosen by CURRENCY_CODE = 'PLN' instead of a numeric currency
                // ID.
                string sqlQuery = string.Format("SELECT " +
                    "    A.ID, " +
                    "    A.ACCOUNT_CODE, " +
                    "    A.ACCOUNT_NUM_FULL, " +
                    "    A.ACCOUNT_DATE, " +
                    "    S.CONTACT_ID ID_PLATNIKA, " +
                    "    A.DOCUMENT_DATE DATA_WYSTAWIENIA, " +
                    "    A.DOCUMENT_NUMBER NUMER, " +
                    "    C.SHORT_NAME NAZWA_SKROCONA_PLATNIKA, " +
                    "    C.SHORT_NAME NAZWA_SKROCONA_ODBIORCY, " +
                    "    C.FULL_NAME NAZWA_PELNA_ODBIORCY, " +
                    "    C.FULL_NAME NAZWA_PELNA_PLATNIKA, " +
                    "    CASE WHEN S.CURRENCY_CODE = 'PLN' THEN " +
                    "        S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) " +
                    "    ELSE " +
                    "        S.AMOUNT_CURR - SUM (COALESCE(SPN.AMOUNT_CURR, 0.0) - COALESCE(SPZ.AMOUNT_CURR, 0.0)) " +
                    "    END WARTOSC_ROZRACHUNKU , " +
                    "    S.PAYMENT_DATE DATA_PLATNOSCI, " +
                    "    S.CURRENCY_CODE WALUTA, " +
                    "    CURRENT_DATE - S.PAYMENT_DATE PO_TERMINIE " +
                    "FROM " +
                    "    R3_ACCOUNT_DOCUMENTS A " +
                    "    JOIN R3_SETTLEMENT S ON (S.ACCOUNT_DOC_ID = A.ID AND S.SETTLE_TYPE = 'N' {2} ) " +
                    "        LEFT JOIN R3_SETTLE_PAYMENT SPN ON SPN.SETTLE_NAL_ID = S.ID " +
                    "            LEFT JOIN R3_SETTLEMENT SN ON SN.ID = SPN.SETTLE_ZOB_ID " +
                    "        LEFT JOIN R3_SETTLE_PAYMENT SPZ ON SPZ.SETTLE_ZOB_ID = S.ID " +
                    "            LEFT JOIN R3_SETTLEMENT SZ ON SZ.ID = SPZ.SETTLE_NAL_ID " +
                    "   JOIN GM_KONTRAHENCI K ON K.IDK = S.CONTACT_ID " +
                    "   JOIN R3_CONTACTS C ON C.ID = S.CONTACT_ID " +
                    "WHERE " +
                    "  A.DOC_KIND_ID IN (4, 51) AND S.IS_PAYMENT = 0 {0} {3} AND S.CONTACT_ID NOT IN (SELECT W.ID_KONTRAHENTA FROM EW_WYKLUCZENI_KONT_WIND W WHERE 1=1) " +
                    "GROUP BY " +
                    "    A.ID, " +
                    "    A.ACCOUNT_CODE, " +
                    "    A.ACCOUNT_NUM_FULL, " +
                    "    A.ACCOUNT_DATE, " +
                    "    A.DOCUMENT_DATE, " +
                    "    A.DOCUMENT_NUMBER, " +
                    "    C.SHORT_NAME, " +
                    "    C.FULL_NAME, " +
                    "    S.CONTACT_ID, " +
                    "    S.CURRENCY_CODE, " +
                    "    S.ID, " +
                    "    S.PAYMENT_DATE, " +
                    "    S.AMOUNT_PLN, " +
                    "    S.AMOUNT_CURR " +
                    "HAVING " +
                    "    S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) > {1}  " +
                    "ORDER BY S.CONTACT_ID, A.DOCUMENT_DATE DESC ",
                    sqlWhere, minAmount.ToString().Replace(",", "."), sqlOR, sqlAccountancyStatus);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        #endregion

        #region Wysyłki

        /// <summary>
        /// Returns the first phone NUMBER of the given TYPE_ID for the contact, or null when there
        /// is none. A NULL number in a found row converts to an empty string.
        /// </summary>
        public string GetCustomerPhone(FbTransaction trans, int customerId, int type)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "FIRST 1 NUMBER " +
                    "FROM R3_CONTACT_PHONES  WHERE CONTACT_ID = {0} " +
                    "AND TYPE_ID = {1} ", customerId, type);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);
                if ( dr != null)
                    return Convert.ToString(dr["NUMBER"]);

                return null;
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Returns every address of the given TYPE_ID joined by Firebird's LIST aggregate,
        /// comma-separated by default. An aggregate without GROUP BY yields one row even when
        /// nothing matches, so a contact without addresses gets the converted NULL, an empty
        /// string, rather than the null branch.
        /// </summary>
        public string GetCustomerEmail(FbTransaction trans, int customerId, int type)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "LIST(ADDRESS) ADDRESS " +
                    "FROM R3_CONTACT_WEB_ADDRESSES  WHERE CONTACT_ID = {0} " +
                    "AND TYPE_ID = {1} ", customerId, type);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);
                if (dr != null)
                    return Convert.ToString(dr["ADDRESS"]);

                return null;
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }
        
        /// <summary>
        /// Queues one message with status 0 unless the same customer already has a row for this
        /// step created today. When invoiceId is not -1, only a row for the same invoice counts as
        /// a match. Returns true when a row was inserted and false when the duplicate check found
        /// one.
        /// </summary>
        public bool InsertMonit(FbTransaction trans, int customerId, int stepId, int invoiceId, string phoneAddress, string content, string creator)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                // With invoiceId -1 there is no invoice condition, so any row for this customer
                // and step from today blocks the insert.
                if (invoiceId != -1)
                    sqlWhere = string.Format("AND ID_FAKTURY = {0}", invoiceId);

                // Casting DATA_UTWORZENIA to DATE and requiring a zero-day difference from
                // CURRENT_DATE limits the check to the server's current calendar day.
                string sqlQuery = string.Format("SELECT FIRST 1 ID_KONTRAHENTA FROM EW_KOLEJKA_MONITOW WHERE ID_KONTRAHENTA = {0} AND ID_KROKU_PROCEDURY = {1} AND (CURRENT_DATE - CAST(DATA_UTWORZENIA AS DATE)) = 0 {2} ", customerId, stepId, sqlWhere);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);
                if (dr == null)
                {
                    sqlQuery = string.Format("INSERT INTO EW_KOLEJKA_MONITOW " +
                        "(ID_KONTRAHENTA, ID_FAKTURY, ADRES_TELEFON, TRESC, STATUS_WYSYLKI, BLAD, UTWORZYL, DATA_UTWORZENIA, ID_KROKU_PROCEDURY )" +
                        "VALUES( @ID_KONTRAHENTA, @ID_FAKTURY, @ADRES_TELEFON, @TRESC, @STATUS_WYSYLKI, @BLAD, @UTWORZYL, CURRENT_TIMESTAMP, @ID_KROKU_PROCEDURY)");

                    SortedList parms = new SortedList();
                    parms.Add("@ID_KONTRAHENTA", customerId);
                    // -1 is stored as NULL here, whereas the void overload stores -1 itself.
                    if (invoiceId != -1)
                        parms.Add("@ID_FAKTURY", invoiceId);
                    else
                        parms.Add("@ID_FAKTURY", DBNull.Value);
                    // A null address is stored as an empty string. The listing queries then report
                    // WYSLIJ = 0 for it.
                    parms.Add("@ADRES_TELEFON", phoneAddress == null ? "" : phoneAddress);
                    parms.Add("@TRESC", content);
                    parms.Add("@STATUS_WYSYLKI", 0);
                    parms.Add("@BLAD", 0);
                    parms.Add("@UTWORZYL", creator);
                    parms.Add("@ID_KROKU_PROCEDURY", stepId);

                    Helpers.ExecuteSql(this, sqlQuery, parms);
                    return true;
                }
                return false;
                
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Queues a message directly at status 1, skipping status 0 and with no duplicate check.
        /// ID_FAKTURY is stored as -1. GetGeneratedPrompts does not list these rows because it
        /// reads only status 0, but GetPromptsToDispatch picks them up.
        /// </summary>
        public void InsertMonit(FbTransaction trans, int customerId, int stepId, string phoneAddress, string content, string creator)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("INSERT INTO EW_KOLEJKA_MONITOW " +
                    "(ID_KONTRAHENTA, ID_FAKTURY, ADRES_TELEFON, TRESC, STATUS_WYSYLKI, BLAD, UTWORZYL, DATA_UTWORZENIA, ID_KROKU_PROCEDURY )" +
                    "VALUES( @ID_KONTRAHENTA, @ID_FAKTURY, @ADRES_TELEFON, @TRESC, @STATUS_WYSYLKI, @BLAD, @UTWORZYL, CURRENT_TIMESTAMP, @ID_KROKU_PROCEDURY)");

                SortedList parms = new SortedList();
                parms.Add("@ID_KONTRAHENTA", customerId);
                parms.Add("@ID_FAKTURY", -1);
                parms.Add("@ADRES_TELEFON", phoneAddress == null ? "" : phoneAddress);
                parms.Add("@TRESC", content);
                parms.Add("@STATUS_WYSYLKI", 1);
                parms.Add("@BLAD", 0);
                parms.Add("@UTWORZYL", creator);
                parms.Add("@ID_KROKU_PROCEDURY", stepId);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Deletes one queue row by its ID. Rows in EW_BLEDY_WYSYLKI that point at it are not
        /// deleted by this statement.
        /// </summary>
        public void DeleteMonit(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("DELETE FROM EW_KOLEJKA_MONITOW WHERE ID = @ID ");

                SortedList parms = new SortedList();
                parms.Add("@ID", id);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Lists queued messages still at status 0 with payer, channel, step and procedure names,
        /// ordered by payer short name. All joins are inner, so rows whose step, procedure or
        /// contact is missing do not appear. WYSLIJ is 1 only when ADRES_TELEFON is neither NULL
        /// nor empty.
        /// </summary>
        public DataTable GetGeneratedPrompts(FbTransaction trans, string field, string keyword, bool showArchival)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                if (keyword != string.Empty)
                {
                    sqlWhere = string.Format("AND UPPER({0}) LIKE '%{1}%'", CheckColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }

                string sqlOR = ""; 

                string sqlQuery = string.Format("SELECT " +
                    "M.ID, " +
                    "C.SHORT_NAME NAZWA_PLATNIKA, " +
                    "CASE KP.KANAL_WYSYLKI WHEN 1 THEN 'E-mail' WHEN 2 THEN 'SMS' END KANAL_WYSYLKI, " +
                    "M.ADRES_TELEFON ADRES_POWIADOMIENIA, " +
                    "M.TRESC, " +
                    "KP.NAZWA NAZWA_KROKU_PROCEDURY, " +
                    "PW.NAZWA NAZWA_PROCEDURY, " +
                    "M.UTWORZYL, " +
                    "M.DATA_UTWORZENIA, " +
                    "CASE WHEN M.ADRES_TELEFON IS NULL OR M.ADRES_TELEFON = '' THEN CAST(0 AS SMALLINT) ELSE CAST(1 AS SMALLINT) END WYSLIJ " +
                    "FROM EW_KOLEJKA_MONITOW M " +
                    " JOIN EW_KROKI_PROCEDURY_WYS KP ON KP.ID = M.ID_KROKU_PROCEDURY " +
                    " JOIN EW_PROCEDURY_WYSYLKI PW ON KP.ID_PROCEDURY_WYSYLKI = PW.ID " +
                    " JOIN R3_CONTACTS C ON C.ID = M.ID_KONTRAHENTA " +
                    "WHERE M.STATUS_WYSYLKI = 0 {0} {1} ORDER BY C.SHORT_NAME ", sqlWhere, sqlOR);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }


        /// <summary>
        /// Lists queue rows of every status created between fromDate and toDate, inclusive of both
        /// days, with status and channel text. The values in dispatchChannels are matched against
        /// M.STATUS_WYSYLKI, not against the channel. Left joins keep rows whose step ID has no
        /// step row.
        /// </summary>
        public DataTable GetPromptsArchive(FbTransaction trans, string field, string keyword, DateTime fromDate, DateTime toDate, int[] dispatchChannels)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                if (keyword != string.Empty)
                {
                    sqlWhere = string.Format("AND UPPER({0}) LIKE '%{1}%'", CheckColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }

                string sqlStatuses = "";
                // For example, {2, 3} gives AND M.STATUS_WYSYLKI IN (2,3). A null or empty array
                // shows every status.
                if (dispatchChannels != null && dispatchChannels.Length > 0)
                {
                    sqlStatuses = "AND M.STATUS_WYSYLKI IN (";
                    foreach (int ds in dispatchChannels)
                    {
                        sqlStatuses = sqlStatuses + ds + ",";
                    }
                    sqlStatuses = sqlStatuses.TrimEnd(',') + ")";
                }

                // A negative step ID with no matching step is shown as channel 'SMS' and step
                // '[Nie dotyczy]'. Its procedure name is '[Automatyczne przekierowanie]' for -1
                // and '[Powiadomienie]' for -2. The date range runs from midnight of fromDate to
                // 23:59:59 of toDate, and the time parts of both arguments are ignored.
                string sqlQuery = string.Format("SELECT " +
                    "M.ID, " +
                    "C.SHORT_NAME NAZWA_PLATNIKA, " +
                    "CASE WHEN KP.KANAL_WYSYLKI = 1 THEN 'E-mail' WHEN KP.KANAL_WYSYLKI = 2 THEN 'SMS' WHEN KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY < 0 THEN 'SMS' END KANAL_WYSYLKI, " +
                    "CASE M.STATUS_WYSYLKI WHEN 0 THEN 'Wygenerowane' WHEN 1 THEN 'Oczekuje na wysyłkę' WHEN 2 THEN 'Wysłane' WHEN 3 THEN 'Błąd wysyłki' END STATUS_WYSYLKI, " +
                    "M.ADRES_TELEFON ADRES_POWIADOMIENIA, " +
                    "CASE WHEN KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY < 0 THEN '[Nie dotyczy]' ELSE KP.NAZWA END NAZWA_KROKU_PROCEDURY, " +
                    "CASE WHEN KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY = -1 THEN '[Automatyczne przekierowanie]' WHEN KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY = -2 THEN '[Powiadomienie]' ELSE PW.NAZWA END NAZWA_PROCEDURY, " +
                    "M.UTWORZYL, " +
                    "M.DATA_UTWORZENIA, " +
                    "M.WYSLAL, " +
                    "M.DATA_WYSLANIA, " +
                    "CASE WHEN M.ADRES_TELEFON IS NULL OR M.ADRES_TELEFON = '' THEN CAST(0 AS SMALLINT) ELSE CAST(1 AS SMALLINT) END WYSLIJ " +
                    "FROM EW_KOLEJKA_MONITOW M " +
                    " LEFT JOIN EW_KROKI_PROCEDURY_WYS KP ON KP.ID = M.ID_KROKU_PROCEDURY " +
                    " LEFT JOIN EW_PROCEDURY_WYSYLKI PW ON KP.ID_PROCEDURY_WYSYLKI = PW.ID " +
                    " LEFT JOIN R3_CONTACTS C ON C.ID = M.ID_KONTRAHENTA " +
                    "WHERE 1=1 AND (M.DATA_UTWORZENIA BETWEEN '{0}' AND '{1} 23:59:59') {2} {3} ORDER BY C.SHORT_NAME ", fromDate.ToString("yyyy-MM-dd"), toDate.ToString("yyyy-MM-dd"), sqlWhere, sqlStatuses);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Lists error-log entries for queue rows currently at status 3, ordered by error time
        /// newest first. The date range filters on the queue row's creation date, not on the
        /// error's own timestamp.
        /// </summary>
        public DataTable GetDispatchErrors(FbTransaction trans, string field, string keyword, DateTime fromDate, DateTime toDate, bool showArchival)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                if (keyword != string.Empty)
                {
                    sqlWhere = string.Format("AND UPPER({0}) LIKE '%{1}%'", CheckColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }
                // sqlOR stays empty, so the {1} slot adds nothing and showArchival has no effect
                // on this query.
                string sqlOR = "";

                string sqlQuery = string.Format("SELECT " +
                    "B.ID, " +
                    "B.BLAD, " +
                    "C.SHORT_NAME NAZWA_PLATNIKA, " +
                    "CASE " +
                    " WHEN KP.KANAL_WYSYLKI = 1 THEN 'E-mail' WHEN KP.KANAL_WYSYLKI = 2 THEN 'SMS' WHEN KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY < 0 THEN 'SMS' END KANAL_WYSYLKI, " +
                    "M.ADRES_TELEFON ADRES_POWIADOMIENIA, " +
                    "B.DATA_UTWORZENIA " +
                    "FROM EW_BLEDY_WYSYLKI B " +
                    " JOIN EW_KOLEJKA_MONITOW M ON M.ID = B.ID_KOLEJKI_MONITOW " +
                    " LEFT JOIN EW_KROKI_PROCEDURY_WYS KP ON KP.ID = M.ID_KROKU_PROCEDURY " +
                    " LEFT JOIN R3_CONTACTS C ON C.ID = M.ID_KONTRAHENTA " +
                    "WHERE M.STATUS_WYSYLKI = 3 {0} {1} " +
                    "AND (M.DATA_UTWORZENIA BETWEEN '{2}' AND '{3} 23:59:59') ORDER BY B.DATA_UTWORZENIA DESC ",
                    sqlWhere, sqlOR, fromDate.ToString("yyyy-MM-dd"), toDate.ToString("yyyy-MM-dd"));

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Loads one error entry by the error row's ID. It returns both the raw KANAL_WYSYLKI code
        /// and its text under KANAL_WYSYLKI_NAZW, along with the queued message body and the queue
        /// row ID.
        /// </summary>
        public DataRow GetDispatchError(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "B.ID, " +
                    "B.BLAD, " +
                    "C.SHORT_NAME NAZWA_PLATNIKA, " +
                    "KP.KANAL_WYSYLKI, " +
                    "CASE " +
                    " WHEN KP.KANAL_WYSYLKI = 1 THEN 'E-mail' WHEN KP.KANAL_WYSYLKI = 2 THEN 'SMS' WHEN KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY < 0 THEN 'SMS' END KANAL_WYSYLKI_NAZW, " +
                    "B.ID_KOLEJKI_MONITOW, " +
                    "M.TRESC, " +
                    "M.ADRES_TELEFON ADRES_POWIADOMIENIA, " +
                    "B.DATA_UTWORZENIA " +
                    "FROM EW_BLEDY_WYSYLKI B " +
                    " JOIN EW_KOLEJKA_MONITOW M ON M.ID = B.ID_KOLEJKI_MONITOW " +
                    " LEFT JOIN EW_KROKI_PROCEDURY_WYS KP ON KP.ID = M.ID_KROKU_PROCEDURY " +
                    " LEFT JOIN R3_CONTACTS C ON C.ID = M.ID_KONTRAHENTA " +
                    "WHERE B.ID = {0} ", id);

                return Helpers.ExecuteSqlDr(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Loads one queue row by its ID, with status text and code, channel and any linked error.
        /// Because the error join is a LEFT JOIN, B.ID and B.BLAD are NULL for a message without
        /// errors. A message with several error rows produces several result rows, of which only
        /// one DataRow is returned.
        /// </summary>
        public DataRow GetDispatchPrompt(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            
            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "B.ID, " +
                    "B.BLAD, " +
                    "C.SHORT_NAME NAZWA_PLATNIKA, " +
                    "KP.KANAL_WYSYLKI, " +
                    "CASE " +
                    " WHEN KP.KANAL_WYSYLKI = 1 THEN 'E-mail' WHEN KP.KANAL_WYSYLKI = 2 THEN 'SMS' WHEN KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY < 0 THEN 'SMS' END KANAL_WYSYLKI_NAZW, " +
                    "M.TRESC, " +
                    "CASE M.STATUS_WYSYLKI WHEN 0 THEN 'Wygenerowane' WHEN 1 THEN 'Oczekuje na wysyłkę' WHEN 2 THEN 'Wysłane' WHEN 3 THEN 'Błąd wysyłki' END STATUS_WYSYLKI, " +
                    "M.STATUS_WYSYLKI ID_STATUS_WYSYLKI, " +
                    "M.ADRES_TELEFON ADRES_POWIADOMIENIA, " +
                    "M.UTWORZYL, " +
                    "M.DATA_UTWORZENIA, " +
                    "M.WYSLAL, " +
                    "M.DATA_WYSLANIA " +
                    "FROM EW_KOLEJKA_MONITOW M " +
                    " LEFT JOIN EW_KROKI_PROCEDURY_WYS KP ON KP.ID = M.ID_KROKU_PROCEDURY " +
                    " LEFT JOIN R3_CONTACTS C ON C.ID = M.ID_KONTRAHENTA " +
                    " LEFT JOIN EW_BLEDY_WYSYLKI B ON M.ID = B.ID_KOLEJKI_MONITOW " +
                    "WHERE M.ID = {0} ", id);

                return Helpers.ExecuteSqlDr(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Returns queue rows at status 1 for one channel, oldest ID first, each with the template
        /// title found through its step. Rows with a negative step ID have no step, so their title
        /// comes back NULL.
        /// </summary>
        public DataTable GetPromptsToDispatch(FbTransaction trans, int dispatchChannel)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlWhere = "";
                // Channel 1 matches only steps with that channel. Any other value also takes rows
                // with no step and a negative step ID, the same rows the archive views label as
                // SMS.
                if (dispatchChannel == 1)
                    sqlWhere = string.Format("AND KP.KANAL_WYSYLKI = {0}", dispatchChannel);
                else
                    sqlWhere = string.Format("AND (KP.KANAL_WYSYLKI = {0} OR (KP.KANAL_WYSYLKI IS NULL AND M.ID_KROKU_PROCEDURY < 0))", dispatchChannel);

                string sqlQuery = string.Format("SELECT " +
                    "M.ID, " +
                    "C.SHORT_NAME NAZWA_PLATNIKA, " +
                    "M.ADRES_TELEFON ADRES_POWIADOMIENIA, " +
                    "S.TYTUL, " +
                    "M.TRESC " +
                    "FROM EW_KOLEJKA_MONITOW M " +
                    " LEFT JOIN EW_KROKI_PROCEDURY_WYS KP ON KP.ID = M.ID_KROKU_PROCEDURY " +
                    " LEFT JOIN EW_SZABLONY_MONITOW S ON S.ID = KP.ID_SZABLONU " +
                    " LEFT JOIN R3_CONTACTS C ON C.ID = M.ID_KONTRAHENTA " +
                    "WHERE M.STATUS_WYSYLKI = 1 {0} ORDER BY M.ID ", sqlWhere);

                return Helpers.ExecuteSqlDT(this, sqlQuery);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        #endregion

        #region Usuwanie

        /// <summary>
        /// Returns false while any step still references the procedure. DeleteProcedure does not
        /// call this check itself, so callers run it first.
        /// </summary>
        public bool CanDeleteProcedure(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            
            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "FIRST 1 ID " +
                    "FROM EW_KROKI_PROCEDURY_WYS " +
                    "WHERE ID_PROCEDURY_WYSYLKI = {0} ", id);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);

                if (dr != null)
                    return false;

                return true;
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the procedure row by ID. Its steps are not removed by this statement.
        /// </summary>
        public void DeleteProcedure(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            
            try
            {
                string sqlQuery = string.Format("DELETE FROM EW_PROCEDURY_WYSYLKI WHERE ID = @ID ");

                SortedList parms = new SortedList();
                parms.Add("@ID", id);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Returns false while any queue row references the step, so a step with message history is
        /// reported as not deletable.
        /// </summary>
        public bool CanDeleteProcedureStep(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }

            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "FIRST 1 ID " +
                    "FROM EW_KOLEJKA_MONITOW  WHERE ID_KROKU_PROCEDURY = {0} ", id);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);

                if (dr != null)
                    return false;

                return true;
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Deletes one step row by ID. Callers are expected to consult CanDeleteProcedureStep
        /// first, since this method does not.
        /// </summary>
        public void DeleteProcedureStep(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
                
            try
            {
                string sqlQuery = string.Format("DELETE FROM EW_KROKI_PROCEDURY_WYS WHERE ID = @ID ");

                SortedList parms = new SortedList();
                parms.Add("@ID", id);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Returns false while any step uses the template through ID_SZABLONU, including archived
        /// steps, since no archival filter is applied.
        /// </summary>
        public bool CanDeletePromptTemplate(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Read
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
                
            try
            {
                string sqlQuery = string.Format("SELECT " +
                    "FIRST 1 ID " +
                    "FROM EW_KROKI_PROCEDURY_WYS " +
                    "  WHERE ID_SZABLONU = {0} ", id);

                DataRow dr = Helpers.ExecuteSqlDr(this, sqlQuery);

                if (dr != null)
                    return false;

                return true;
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Deletes one template row by ID. The step check in CanDeletePromptTemplate is separate
        /// and is not repeated here.
        /// </summary>
        public void DeletePromptTemplate(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
                });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
                
            try
            {
                string sqlQuery = string.Format("DELETE FROM EW_SZABLONY_MONITOW WHERE ID = @ID ");

                SortedList parms = new SortedList();
                parms.Add("@ID", id);

                Helpers.ExecuteSql(this, sqlQuery, parms);
            }
            finally
            {
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        #endregion
    }
}
