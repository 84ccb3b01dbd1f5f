/*
 * Reads and writes invoice e-mail dispatch records in a Firebird database, from finding invoices
 * still to be sent through queueing them, listing and reading queue rows, recording send outcomes,
 * and deleting unsent queue rows. Every public method either opens the "company" connection with
 * its own transaction or adopts the caller's FbTransaction by copying its connection and
 * transaction onto the instance's SqlConn and SqlTran. When it opened its own, it commits and
 * closes in finally, so several calls can share one caller transaction. Queue rows in
 * EW_WYSYLKA_FAKTUR use the invoice ID as their ID, and send attempts are appended to
 * EW_WYSYLKA_FAKTUR_LOG.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using eWindykator.Dao.Common;
using System.Data;
using System.Collections;


namespace eWindykator.Dao
{
  /// <summary>
  /// Dao on e-invoice dispatch
  /// </summary>
  public class DaoEInvoiceDispatch : Connection
  {
    #region GetEInvoiceDispatchInformation

    /// <summary>
    /// Checks that a field name is a plain (optionally qualified) column identifier
    /// </summary>
    /// <param name="field"></param>
    /// <returns></returns>
    private static bool IsValidFieldName(string field)
    {
      // Accepts a column name, optionally with one table qualifier, because the value is spliced
      // straight into SQL text: "F.NUMER" and "NUMER" pass, while "A.B.C", "UPPER(X)", an empty
      // string and null fail. A leading digit or dollar sign is rejected; a dollar sign is
      // accepted only after the first character.
      return field != null && Regex.IsMatch(field, @"^[A-Za-z_][A-Za-z0-9_$]*(\.[A-Za-z_][A-Za-z0-9_$]*)?$");
    }

    /// <summary>
    /// GetNotDispatchedInvoices
    /// </summary>
    /// <param name="trans"></param>
    /// <param name="field"></param>
    /// <param name="keyword"></param>
    /// <param name="emailTypeId"></param>
    /// <returns></returns>
    public DataTable GetNotDispatchedInvoices(FbTransaction trans, string field, string keyword, int emailTypeId)
    {

      // With no caller transaction, a read-only transaction of its own is started; otherwise the
      // caller's connection and transaction are reused and left open afterwards.
      if (trans == null)
      {
        Open("company");

        //begin the instance transaction
        this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
      }
      else
      {
        this.SqlConn = trans.Connection;
        this.SqlTran = trans;
      }
      try
      {
        string keywordCondition = "";
        // The keyword filter is added only when the keyword is not the empty string and the field
        // name passes the identifier check; otherwise every matching invoice is returned. Single
        // quotes in the keyword are doubled so that it stays inside the LIKE literal, and both
        // sides are upper-cased to make the match case-insensitive.
        if (keyword != string.Empty && IsValidFieldName(field))
        {
          keywordCondition = string.Format("AND UPPER({0}) LIKE '%{1}%'", field, keyword.ToUpper().Replace("'","''"));
        }

        // The inner join on web addresses of the given type keeps only payers with at least one
        // such address, but it yields one row per address, so GROUP BY collapses them back to one
        // row per invoice. The EMAIL column comes from a separate subquery that joins all of that
        // payer's addresses of the type with Firebird's LIST aggregate. An invoice is included
        // only if its payer has HO_EFAKTURA = 1, it was issued on or after HO_OD_DATY, and its ID
        // is not already a row in EW_WYSYLKA_FAKTUR. Currency IDs 0 to 3 map to currency codes and
        // any other value to 'N/A'.
        string sql = string.Format(
          "SELECT" +
          "  F.ID," +
          "  F.ID_PLATNIKA," +
          "  F.DATA_WYSTAWIENIA," +
          "  F.KOD," +
          "  F.NUMER," +
          "  F.NAZWA_SKROCONA_PLATNIKA," +
          "  F.NAZWA_PELNA_PLATNIKA," +
          "  F.PLN_WARTOSC_NETTO," +
          "  F.PLN_KWOTA_VAT," +
          "  F.PLN_WARTOSC_BRUTTO," +
          "  F.WAL_WARTOSC_NETTO," +
          "  F.WAL_KWOTA_VAT," +
          "  F.WAL_WARTOSC_BRUTTO," +
          "  F.DATA_PLATNOSCI," +
          "  F.NAZWA_SPOSOBU_PLATNOSCI," +
          "  CASE F.ID_WALUTY WHEN 0 THEN 'PLN' WHEN 1 THEN 'CHF' WHEN 2 THEN 'EUR' WHEN 3 THEN 'USD' ELSE 'N/A' END WALUTA," +
          "  (SELECT LIST(WAT.ADDRESS) FROM R3_CONTACT_WEB_ADDRESSES WAT WHERE WAT.TYPE_ID = {1} AND WAT.CONTACT_ID = C.ID) EMAIL " +
          "FROM" +
          "  GM_FS F" +
          "  JOIN R3_CONTACTS C ON C.ID = F.ID_PLATNIKA" +
          "  JOIN R3_CONTACT_WEB_ADDRESSES WA ON (WA.CONTACT_ID = C.ID AND WA.TYPE_ID = {1}) " +
          "WHERE " +
          " C.HO_EFAKTURA = 1 AND" +
          " F.DATA_WYSTAWIENIA >= C.HO_OD_DATY AND " +
          " F.ID NOT IN (SELECT W.ID FROM EW_WYSYLKA_FAKTUR W WHERE 1=1) " +
          " {0}" +
          "GROUP BY " +
          "  F.ID," +
          "  F.ID_PLATNIKA," +
          "  F.DATA_WYSTAWIENIA," +
          "  F.KOD," +
          "  F.NUMER," +
          "  F.NAZWA_SKROCONA_PLATNIKA," +
          "  F.NAZWA_PELNA_PLATNIKA," +
          "  F.PLN_WARTOSC_NETTO," +
          "  F.PLN_KWOTA_VAT," +
          "  F.PLN_WARTOSC_BRUTTO," +
          "  F.WAL_WARTOSC_NETTO," +
          "  F.WAL_KWOTA_VAT," +
          "  F.WAL_WARTOSC_BRUTTO," +
          "  F.DATA_PLATNOSCI," +
          "  F.NAZWA_SPOSOBU_PLATNOSCI," +
          "  F.ID_WALUTY," +
          "  C.ID " +
          "ORDER BY " +
          "  DATA_WYSTAWIENIA,  F.NUMER ",
          keywordCondition,
          emailTypeId
          );

        return Helpers.ExecuteSqlDT(this, sql);
      }
      finally
      {
        // Commit and close happen only for the transaction this method opened; a caller-supplied
        // transaction is left for the caller to finish.
        if (trans == null) //if instance transaction
        {
          this.CommitTransaction();
          this.Close();
        }
      }
    }

    /// <summary>
    /// GetDispatchItems
    /// </summary>
    /// <param name="trans"></param>
    /// <param name="field"></param>
    /// <param name="keyword"></param>
    /// <returns></returns>
    public DataTable GetDispatchItems(FbTransaction trans, string field, string keyword, DateTime fromDate, DateTime toDate, int[] statuses)
    {
      // The transaction setup matches the other readers: a read-only transaction of its own, or
      // adoption of the caller's.
      if (trans == null)
      {
        Open("company");

        //begin the instance transaction
        this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
      }
      else
      {
        this.SqlConn = trans.Connection;
        this.SqlTran = trans;
      }
      try
      {
        string keywordCondition = "";
        // This uses the same keyword rule as GetNotDispatchedInvoices. Here the field refers to
        // aliases F (invoice) or WF (queue row).
        if (keyword != string.Empty && IsValidFieldName(field))
        {
          keywordCondition = string.Format("AND UPPER({0}) LIKE '%{1}%'", field, keyword.ToUpper().Replace("'", "''"));
        }

        string fromDateCondition = "";
        // DateTime.MinValue means no lower bound. The time of day is dropped, so the bound starts
        // at midnight of fromDate.
        if (fromDate != DateTime.MinValue)
          fromDateCondition = string.Format("AND WF.DATA_UTWORZENIA >= '{0} 00:00:00'", fromDate.Date.ToString("yyyy-MM-dd"));

        string toDateCondition = "";
        // An upper bound extends to 23:59:59 of toDate, so a range whose fromDate and toDate fall
        // on the same day returns all rows created on that day.
        if (toDate != DateTime.MinValue)
          toDateCondition = string.Format("AND WF.DATA_UTWORZENIA <= '{0} 23:59:59'", toDate.Date.ToString("yyyy-MM-dd"));

        string statusesCondition = "";
        // A null or empty array applies no status filter. For example, {0, 2} builds "AND
        // WF.STATUS_WYSYLKI IN (0,2" and TrimEnd drops the trailing comma before ")" is appended.
        if (statuses != null && statuses.Length > 0)
        {
          statusesCondition = "AND WF.STATUS_WYSYLKI IN (";
          foreach (int status in statuses)
            statusesCondition += status + ",";
          
          statusesCondition = statusesCondition.TrimEnd(',') + ")";
        }

        // Status codes 0, 1 and 2 get their own display labels, and any other code falls to the
        // last label. The raw STATUS_WYSYLKI is returned as well for logic. DATA_BIEZACA carries
        // the server's current time so callers can compare it against creation or dispatch times.
        string sql = string.Format(
          "SELECT " +
          "  F.ID," +
          "  F.DATA_WYSTAWIENIA," +
          "  F.NUMER," +
          "  F.NAZWA_SKROCONA_PLATNIKA," +
          "  WF.EMAIL," +
          "  CASE WF.STATUS_WYSYLKI WHEN 0 THEN 'Gotowe do wysłania' WHEN 1 THEN 'W kolejce do wysłania' WHEN 2 THEN 'Wysłane' ELSE 'Błąd wysyłki' END STATUS," +
          "  WF.STATUS_WYSYLKI," +
          "  WF.DUPLIKAT," +
          "  WF.OPERATOR," +
          "  WF.DATA_UTWORZENIA," +
          "  WF.DATA_WYSYLKI," +
          "  CURRENT_TIMESTAMP DATA_BIEZACA " +
          "FROM " +
          "  EW_WYSYLKA_FAKTUR WF " +
          "  JOIN GM_FS F ON F.ID = WF.ID " +
          "WHERE 1=1 " +
          " {0} {1} {2} {3} " +
          "ORDER BY " +
          "  F.DATA_WYSTAWIENIA, F.NUMER ",
          keywordCondition,
          fromDateCondition,
          toDateCondition,
          statusesCondition
          );

        return Helpers.ExecuteSqlDT(this, sql);
      }
      finally
      {
        if (trans == null) //if instance transaction
        {
          this.CommitTransaction();
          this.Close();
        }
      }
    }

    /// <summary>
    /// GetDispatchItem
    /// </summary>
    /// <param name="trans"></param>
    /// <param name="invoiceId"></param>
    /// <returns></returns>
    public DataRow GetDispatchItem(FbTransaction trans, int invoiceId)
    {
      if (trans == null)
      {
        Open("company");

        //begin the instance transaction
        this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
      }
      else
      {
        this.SqlConn = trans.Connection;
        this.SqlTran = trans;
      }
      try
      {
        // Reads one queue row by invoice ID. Unlike the list query, it includes the PLIK column
        // that SetDispatchItemStatus fills in.
        string sql = string.Format(
          "SELECT " +
          "  F.ID," +
          "  F.DATA_WYSTAWIENIA," +
          "  F.NUMER," +
          "  F.NAZWA_SKROCONA_PLATNIKA," +
          "  WF.EMAIL," +
          "  CASE WF.STATUS_WYSYLKI WHEN 0 THEN 'Gotowe do wysłania' WHEN 1 THEN 'W kolejce do wysłania' WHEN 2 THEN 'Wysłane' ELSE 'Błąd wysyłki' END STATUS," +
          "  WF.STATUS_WYSYLKI," +
          "  WF.DUPLIKAT," +
          "  WF.PLIK," +
          "  WF.OPERATOR," +
          "  WF.DATA_UTWORZENIA," +
          "  WF.DATA_WYSYLKI " +
          "FROM " +
          "  EW_WYSYLKA_FAKTUR WF " +
          "  JOIN GM_FS F ON F.ID = WF.ID " +
          "WHERE " +
          " WF.ID = {0} ",
          invoiceId
          );

        // ExecuteSqlDr returns a single row. DeleteDispatchItem relies on it being null when
        // nothing matches.
        return Helpers.ExecuteSqlDr(this, sql);
      }
      finally
      {
        if (trans == null) //if instance transaction
        {
          this.CommitTransaction();
          this.Close();
        }
      }
    }

    /// <summary>
    /// GetDispatchLogItems
    /// </summary>
    /// <param name="trans"></param>
    /// <param name="invoiceId"></param>
    /// <returns></returns>
    public DataTable GetDispatchLogItems(FbTransaction trans, int invoiceId)
    {
      if (trans == null)
      {
        Open("company");

        //begin the instance transaction
        this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
      }
      else
      {
        this.SqlConn = trans.Connection;
        this.SqlTran = trans;
      }
      try
      {
        // Lists every recorded send attempt for one invoice, oldest first. Rows are written only
        // by SetDispatchItemStatus, for statuses above 1.
        string sql = string.Format(
          "SELECT " +
          "  CASE STATUS_WYSYLKI WHEN 0 THEN 'Gotowe do wysłania' WHEN 1 THEN 'W kolejce do wysłania' WHEN 2 THEN 'Wysłane' ELSE 'Błąd wysyłki' END STATUS, " +
          "  DATA_WYSYLKI," +
          "  DUPLIKAT," +
          "  BLAD " +
          "FROM " +
          "  EW_WYSYLKA_FAKTUR_LOG " +
          "WHERE " +
          "  ID_FS = {0} " +
          "ORDER BY " +
          "  DATA_WYSYLKI ",
          invoiceId
          );

        return Helpers.ExecuteSqlDT(this, sql);
      }
      finally
      {
        if (trans == null) //if instance transaction
        {
          this.CommitTransaction();
          this.Close();
        }
      }
    }

    /// <summary>
    /// InsertDispatchItem
    /// </summary>
    /// <param name="trans"></param>
    /// <param name="invoiceId"></param>
    /// <param name="email"></param>
    /// <param name="creator"></param>
    public void InsertDispatchItem(FbTransaction trans, int invoiceId, string email, string creator)
    {
      // Writes use a Write | NoWait transaction, so a lock conflict raises an error immediately
      // instead of waiting for the other transaction.
      if (trans == null)
      {
        Open("company");

        //begin the instance transaction
        this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
      }
      else
      {
        this.SqlConn = trans.Connection;
        this.SqlTran = trans;
      }
      try
      {
        //insert dispatch item
        string sql = string.Format(
          "INSERT INTO EW_WYSYLKA_FAKTUR ( " +
          "    ID, " +
          "    EMAIL, " +
          "    STATUS_WYSYLKI, " +
          "    DUPLIKAT, " +
          "    DATA_WYSYLKI, " +
          "    OPERATOR, " +
          "    DATA_UTWORZENIA " +
          ") VALUES ( " +
          "    @ID, " +
          "    @EMAIL, " +
          "    @STATUS_WYSYLKI, " +
          "    @DUPLIKAT, " +
          "    @DATA_WYSYLKI, " +
          "    @OPERATOR, " +
          "    CURRENT_TIMESTAMP " +
          "); ");

        SortedList slParams = new SortedList();
        slParams.Add("@ID", invoiceId);
        slParams.Add("@EMAIL", email);
        // A new item starts in status 1 with DUPLIKAT 0 and no dispatch date; these fields are
        // later overwritten by SetDispatchItemStatus.
        slParams.Add("@STATUS_WYSYLKI", 1);
        slParams.Add("@DUPLIKAT", 0);
        slParams.Add("@DATA_WYSYLKI", DBNull.Value);
        slParams.Add("@OPERATOR", creator);

        Helpers.ExecuteSql(this, sql, slParams);
      }
      finally
      {
        if (trans == null) //if instance transaction
        {
          this.CommitTransaction();
          this.Close();
        }
      }
    }

    /// <summary>
    /// DeleteDispatchItem
    /// </summary>
    /// <param name="trans"></param>
    /// <param name="invoiceId"></param>
    /// <returns></returns>
    public bool DeleteDispatchItem(FbTransaction trans, int invoiceId)
    {
      if (trans == null)
      {
        Open("company");

        //begin the instance transaction
        this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
      }
      else
      {
        this.SqlConn = trans.Connection;
        this.SqlTran = trans;
      }
      try
      {
        //check if log items exists
        string sql = string.Format(
          "SELECT FIRST 1 ID FROM EW_WYSYLKA_FAKTUR_LOG WHERE ID_FS = {0}",
          invoiceId);

        // FIRST 1 stops at the first log row found, since only existence matters here.
        DataRow drLogItem = Helpers.ExecuteSqlDr(this,sql);
        // An item that already has any logged send attempt is kept, and false tells the caller
        // that nothing was deleted.
        if (drLogItem != null)
          return false;

        //delete dispatch item
        sql = string.Format(
          "DELETE FROM EW_WYSYLKA_FAKTUR WHERE ID = @ID");

        SortedList slParams = new SortedList();
        slParams.Add("@ID", invoiceId);
        Helpers.ExecuteSql(this, sql, slParams);

        // True is returned once the DELETE runs, whether or not a queue row with that ID existed.
        return true;
      }
      finally
      {
        if (trans == null) //if instance transaction
        {
          this.CommitTransaction();
          this.Close();
        }
      }
    }

    /// <summary>
    /// SetDispatchItemStatus
    /// </summary>
    /// <param name="trans"></param>
    /// <param name="invoiceId"></param>
    /// <param name="status"></param>
    /// <param name="duplicate"></param>
    /// <param name="error"></param>
    public void SetDispatchItemStatus(FbTransaction trans, int invoiceId, int status, bool duplicate, string filePath, string error)
    {
      if (trans == null)
      {
        Open("company");

        //begin the instance transaction
        this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
      }
      else
      {
        this.SqlConn = trans.Connection;
        this.SqlTran = trans;
      }
      try
      {
        // The local clock is only a fallback. The server's CURRENT_TIMESTAMP, read from the
        // single-row rdb$database table, is preferred so that dispatch times match the server-set
        // DATA_UTWORZENIA.
        DateTime dispatchDate = DateTime.Now;

        string sql = "SELECT CURRENT_TIMESTAMP FROM rdb$database";
        DataRow drDbTime = Helpers.ExecuteSqlDr(this, sql);
        if (drDbTime != null)
          dispatchDate = Convert.ToDateTime(drDbTime[0]);

        //write to main log
        sql = string.Format(
          "UPDATE EW_WYSYLKA_FAKTUR SET " +
          "  STATUS_WYSYLKI = @STATUS_WYSYLKI," +
          "  DUPLIKAT = @DUPLIKAT, " +
          "  PLIK = (CASE WHEN @PLIK IS NULL THEN PLIK ELSE @PLIK END), " +
          "  DATA_WYSYLKI = @DATA_WYSYLKI " +
          "WHERE ID = @ID");

        SortedList slParams = new SortedList();
        slParams.Add("@ID", invoiceId);
        slParams.Add("@STATUS_WYSYLKI", status);
        slParams.Add("@DUPLIKAT", duplicate ? 1 : 0);
        // Null and empty paths are both sent as NULL, which keeps the current PLIK value.
        if (filePath != null && filePath != "")
          slParams.Add("@PLIK", filePath);
        else
          slParams.Add("@PLIK", DBNull.Value);

        // The same timestamp is written to the queue row and to the log row below, so the two line
        // up exactly.
        slParams.Add("@DATA_WYSYLKI", dispatchDate);

        Helpers.ExecuteSql(this, sql, slParams);

        //write to log
        if (status > 1)
        {
          sql = string.Format(
            "INSERT INTO EW_WYSYLKA_FAKTUR_LOG ( " +
            "    ID_FS, " +
            "    STATUS_WYSYLKI, " +
            "    DATA_WYSYLKI, " +
            "    DUPLIKAT, " +
            "    BLAD " +
            ") VALUES ( " +
            "    @ID_FS, " +
            "    @STATUS_WYSYLKI, " +
            "    @DATA_WYSYLKI, " +
            "    @DUPLIKAT, " +
            "    @BLAD " +
            "); ");

          slParams = new SortedList();
          slParams.Add("@ID_FS", invoiceId);
          slParams.Add("@STATUS_WYSYLKI", status);
          slParams.Add("@DUPLIKAT", duplicate ? 1 : 0);
          // An empty error string is stored as NULL, just like a null error.
          if (error != null && error != "")
            slParams.Add("@BLAD", error);
          else
            slParams.Add("@BLAD", DBNull.Value);

          slParams.Add("@DATA_WYSYLKI", dispatchDate);

          Helpers.ExecuteSql(this, sql, slParams);
        }

      }
      catch
      {
        // On failure, a transaction this method opened is rolled back before the exception is
        // rethrown; a caller's transaction is left for the caller to handle.
        if (trans == null) this.RollbackTransaction();
        throw;
      }
      finally
      {
        if (trans == null) //if instance transaction
        {
          this.CommitTransaction();
          this.Close();
        }
      }
    }
    #endregion GetEInvoiceDispatchInformation
  }
}
