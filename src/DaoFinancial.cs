/*
 * Runs read-only Firebird reports over settlement data: lists of unpaid invoice settlements, a
 * credit check for one customer, and net sales totals per customer. Each public method either
 * opens its own "company" connection with a read transaction, or takes over the caller's
 * connection and transaction by writing them into SqlConn and SqlTran; only in the first case does
 * its finally block commit and close. Optional filters are built as SQL fragments that stay empty
 * when unused and are put into a query template through string.Format placeholders. Text values
 * have their single quotes doubled, and column names must pass ColumnName first. Rows come back
 * through Helpers.ExecuteSqlDT or ExecuteSqlDr, which run on the connection and transaction set on
 * this instance.
 */
using System;
using FirebirdSql.Data.FirebirdClient;
using eWindykator.Dao.Common;
using System.Data;
using System.Text.RegularExpressions;

namespace eWindykator.Dao
{
    /// <summary>
    /// Obsluga finansow - WF-Mag Rachunkowosc
    /// </summary>
    public class DaoFinancial : Connection
    {
        /// <summary>
        /// Matches either a bare identifier (a letter or underscore, then letters, digits,
        /// underscores or dollar signs) or a double-quoted name with no quote inside, optionally
        /// joined into dotted parts. So F.NUMER and K."Any Name" match, while an empty string, a
        /// space outside quotes, an operator or a semicolon does not.
        /// </summary>
        private static readonly Regex ColumnNamePattern = new Regex(
            @"^(""[^""]+""|[A-Za-z_][A-Za-z0-9_$]*)(\.(""[^""]+""|[A-Za-z_][A-Za-z0-9_$]*))*$");

        /// <summary>
        /// Returns the field unchanged so it can be placed inside UPPER(...) in the keyword
        /// filters. Null, or any text the pattern rejects, throws ArgumentException before the
        /// query is built, and the caller's finally block still runs.
        /// </summary>
        private static string ColumnName(string field)
        {
            if (field == null || !ColumnNamePattern.IsMatch(field))
                throw new ArgumentException("Niepoprawna nazwa kolumny", "field");
            return field;
        }
        /// <summary>
        /// Pobiera faktury o nierozlicoznej wartosci
        /// </summary>
        /// <param name="fromDate">Od Daty</param>
        /// <param name="toDate">Do Daty</param>
        /// <param name="customerId">Id kontrahenta</param>
        /// <param name="docCodes">Typy dokumentow (tabela GM_FS, kolumna KOD) do sprawdzenia</param>
        /// <returns></returns>
        public DataTable GetUnpaidInvoices(FbTransaction trans, string field, string keyword, DateTime fromDate, DateTime toDate, int customerId, string[] docCodes, int canvasserId, bool ignoreArchivalSettlements, bool checkFzl)
        {
            // A null trans means this call owns the whole connection life: open, read transaction,
            // then commit and close in finally. Otherwise it reuses the caller's connection and
            // transaction, and the caller must end them.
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
                // Each fragment starts empty, so an unused filter leaves its placeholder blank.
                // Every used fragment starts with AND, which fits after WHERE 1=1 or after the
                // join condition.
                string fdf = "";
                string fdt = "";
                string fc = "";
                string fkw = "";
                string dtypes = "";
                string fca = "";
                string iga = "";

                //data od
                if (fromDate != DateTime.MinValue)
                {
                    // DateTime.MinValue means no lower bound. Any other date becomes a quoted
                    // yyyy-MM-dd literal that is compared with the settlement's payment date.
                    fdf = string.Format(" AND S.PAYMENT_DATE >= '{0}' ", fromDate.ToString("yyyy-MM-dd"));
                }
                //data do
                if (toDate != DateTime.MinValue)
                {
                    fdt = string.Format(" AND S.PAYMENT_DATE <= '{0}' ", toDate.ToString("yyyy-MM-dd"));
                }
                //filtr po kontrahencie
                if (customerId != -1)
                {
                    // -1 means all customers. Because the value is an int, it is appended as
                    // digits; for example, 42 gives " AND F.ID_PLATNIKA = 42".
                    fc = " AND F.ID_PLATNIKA = " + customerId.ToString();
                }
                //keyword
                if (keyword != string.Empty)
                {
                    // Only string.Empty skips this filter. The keyword is upper-cased and its
                    // quotes are doubled, so d'art gives LIKE '%D''ART%'. A % or _ typed in the
                    // keyword still acts as a LIKE wildcard. The field must be a column that the
                    // FROM clause below can resolve.
                    fkw = string.Format("AND UPPER({0}) LIKE '%{1}%'", ColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }
                //rodzaje obslugiwanych dokumentow
                if (docCodes != null && docCodes.Length > 0)
                {
                    // Builds an IN list from the codes: {"FS","FV"} gives AND F.KOD IN
                    // ('FS','FV'). A null entry becomes ''. The trailing comma is trimmed before
                    // the bracket is closed. A null or empty array adds no filter.
                    dtypes = "AND F.KOD IN (";
                    foreach (string s in docCodes)
                    {
                        dtypes += "'" + (s ?? "").Replace("'", "''") + "',";
                    }
                    dtypes = dtypes.TrimEnd(new char[] { ',' }) + ")";
                }
                // -1 means every canvasser. Any other value filters on the customer's AKWIZYTORD.
                if (canvasserId != -1)
                    fca = string.Format("AND K.AKWIZYTORD = {0} ", canvasserId);

                // This fragment goes into placeholder {6}, which sits inside the settlement LEFT
                // JOIN condition rather than in WHERE. An invoice whose only settlements are
                // archival therefore keeps a row with NULL S columns. The HAVING test on
                // S.AMOUNT_PLN then gives NULL, so that row drops out.
                if (ignoreArchivalSettlements)
                    iga = "AND S.ARCHIWALNY = 0";

                string fzl = "";

                // When requested, a second SELECT over GM_FZL (document kind 17, KOREKTA = 0) is
                // built for placeholder {7} of the main query. It uses the same fragments in the
                // same order. Its _ZALICZKI columns are aliased to the main query's names so the
                // UNION lines up column by column. UNION also removes rows that are identical in
                // both parts.
                if (checkFzl)
                {
                    fzl = string.Format(
                            @"UNION SELECT 
                                    0 LP
                                    ,
                                    F.ID,
                                    F.ID_PLATNIKA,
                                    F.DATA_WYSTAWIENIA,
                                    F.KOD,
		                            F.NUMER,
		                            F.NAZWA_SKROCONA_PLATNIKA,
		                            F.PLN_WARTOSC_NETTO_ZALICZKI PLN_WARTOSC_NETTO,
		                            F.PLN_KWOTA_VAT_ZALICZKI PLN_KWOTA_VAT,
		                            F.PLN_WARTOSC_BRUTTO_ZALICZKI PLN_WARTOSC_BRUTTO,
		                            F.WAL_WARTOSC_NETTO_ZALICZKI WAL_WARTOSC_NETTO,
		                            F.WAL_KWOTA_VAT_ZALICZKI WAL_KWOTA_VAT,
		                            F.WAL_WARTOSC_BRUTTO_ZALICZKI WAL_WARTOSC_BRUTTO,
		                            S.AMOUNT_PLN - 
			                            SUM (
				                            COALESCE(SPN.AMOUNT_PLN, 0.0) -
				                            COALESCE(SPZ.AMOUNT_PLN, 0.0)
			                            ) 
			                            WARTOSC_ROZRACHUNKU,
		                            S.PAYMENT_DATE DATA_PLATNOSCI,
		                            F.NAZWA_SPOSOBU_PLATNOSCI,
		                            CASE F.ID_WALUTY 
			                            WHEN 0 THEN 'PLN'
			                            WHEN 1 THEN 'CHF'
			                            WHEN 2 THEN 'EUR'
			                            WHEN 3 THEN 'USD'
			                            ELSE 'N/A'
		                            END WALUTA,
		                            CASE 
			                            WHEN (CURRENT_DATE - S.PAYMENT_DATE) > 0 AND (S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) -
				                            COALESCE(SPZ.AMOUNT_PLN, 0.0))) > 0.0
			                            THEN
				                            CURRENT_DATE - S.PAYMENT_DATE
			                            ELSE NULL
		                            END PO_TERMINIE
	                            FROM 
		                            GM_FZL F
	                            LEFT JOIN 
		                            R3_ACCOUNT_DOCUMENTS A ON (A.DOC_ID = F.ID AND A.DOC_KIND_ID = 17)
	                            LEFT JOIN 
		                            R3_SETTLEMENT S ON (S.ACCOUNT_DOC_ID = A.ID AND S.SETTLE_TYPE = 'N' {6})
	                            LEFT JOIN 
		                            R3_SETTLE_PAYMENT SPN ON SPN.SETTLE_NAL_ID = S.ID
	                            LEFT JOIN 
		                            R3_SETTLEMENT SN ON SN.ID = SPN.SETTLE_ZOB_ID
	                            LEFT JOIN 
		                            R3_SETTLE_PAYMENT SPZ ON SPZ.SETTLE_ZOB_ID = S.ID
	                            LEFT JOIN 
		                            R3_SETTLEMENT SZ ON SZ.ID = SPZ.SETTLE_NAL_ID
                                JOIN
                                    GM_KONTRAHENCI K ON K.IDK = F.ID_PLATNIKA
                                    
	                            WHERE 
		                            F.KOREKTA = 0
		                            {0}
		                            {1}
		                            {2}
		                            {3}
		                            {4}
		                            {5}
	                            GROUP BY 
		                            F.ID,
		                            F.DATA_WYSTAWIENIA,
		                            F.KOD,
		                            F.NUMER,
		                            F.NAZWA_SKROCONA_PLATNIKA,
		                            F.ID_PLATNIKA,
		                            F.PLN_WARTOSC_NETTO_ZALICZKI,
		                            F.PLN_KWOTA_VAT_ZALICZKI,
		                            F.PLN_WARTOSC_BRUTTO_ZALICZKI,
		                            F.WAL_WARTOSC_NETTO_ZALICZKI,
		                            F.WAL_KWOTA_VAT_ZALICZKI,
		                            F.WAL_WARTOSC_BRUTTO_ZALICZKI,
		                            F.DATA_PLATNOSCI,
		                            F.NAZWA_SPOSOBU_PLATNOSCI,
		                            F.ID_WALUTY,
		                            S.ID,
		                            S.PAYMENT_DATE,
		                            S.AMOUNT_PLN
	                            HAVING 
		                            S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) -
				                            COALESCE(SPZ.AMOUNT_PLN, 0.0)) > 0
                                ",
                                          fkw
                                        , fdf
                                        , fdt
                                        , fc
                                        , dtypes
                                        , fca
                                        , iga
                    );
                }

                // Returns one row per invoice settlement of type 'N', grouped by S.ID.
                // WARTOSC_ROZRACHUNKU is the settlement amount minus the sum of (SPN amount − SPZ
                // amount); for example, 1000 with SPN payments of 300 and 200 gives 500.
                // PO_TERMINIE is the number of days since PAYMENT_DATE, but only while that number
                // is positive and a balance remains; otherwise it is NULL. HAVING keeps only
                // balances above zero. ID_WALUTY values other than 0 to 3 show as N/A.
                string sql = string.Format(
                    @"SELECT 
                        0 LP
                        ,
                        F.ID,
                        F.ID_PLATNIKA,
                        F.DATA_WYSTAWIENIA,
                        F.KOD,
		                F.NUMER,
		                F.NAZWA_SKROCONA_PLATNIKA,
		                F.PLN_WARTOSC_NETTO,
		                F.PLN_KWOTA_VAT,
		                F.PLN_WARTOSC_BRUTTO,
		                F.WAL_WARTOSC_NETTO,
		                F.WAL_KWOTA_VAT,
		                F.WAL_WARTOSC_BRUTTO,
		                S.AMOUNT_PLN - 
			                SUM (
				                COALESCE(SPN.AMOUNT_PLN, 0.0) -
				                COALESCE(SPZ.AMOUNT_PLN, 0.0)
			                ) 
			                WARTOSC_ROZRACHUNKU,
		                S.PAYMENT_DATE DATA_PLATNOSCI,
		                F.NAZWA_SPOSOBU_PLATNOSCI,
		                CASE F.ID_WALUTY 
			                WHEN 0 THEN 'PLN'
			                WHEN 1 THEN 'CHF'
			                WHEN 2 THEN 'EUR'
			                WHEN 3 THEN 'USD'
			                ELSE 'N/A'
		                END WALUTA,
		                CASE 
			                WHEN (CURRENT_DATE - S.PAYMENT_DATE) > 0 AND (S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) -
				                COALESCE(SPZ.AMOUNT_PLN, 0.0))) > 0.0
			                THEN
				                CURRENT_DATE - S.PAYMENT_DATE
			                ELSE NULL
		                END PO_TERMINIE
	                FROM 
		                GM_FS F
	                LEFT JOIN 
		                R3_ACCOUNT_DOCUMENTS A ON (A.DOC_ID = F.ID AND A.DOC_KIND_ID IN (4,51))
	                LEFT JOIN 
		                R3_SETTLEMENT S ON (S.ACCOUNT_DOC_ID = A.ID AND S.SETTLE_TYPE = 'N' {6})
	                LEFT JOIN 
		                R3_SETTLE_PAYMENT SPN ON SPN.SETTLE_NAL_ID = S.ID
	                LEFT JOIN 
		                R3_SETTLEMENT SN ON SN.ID = SPN.SETTLE_ZOB_ID
	                LEFT JOIN 
		                R3_SETTLE_PAYMENT SPZ ON SPZ.SETTLE_ZOB_ID = S.ID
	                LEFT JOIN 
		                R3_SETTLEMENT SZ ON SZ.ID = SPZ.SETTLE_NAL_ID
                    JOIN
                        GM_KONTRAHENCI K ON K.IDK = F.ID_PLATNIKA
	                WHERE 1=1
		                {0}
		                {1}
		                {2}
		                {3}
		                {4}
                        {5}
	                GROUP BY 
		                F.ID,
		                F.DATA_WYSTAWIENIA,
		                F.KOD,
		                F.NUMER,
		                F.NAZWA_SKROCONA_PLATNIKA,
		                F.ID_PLATNIKA,
		                F.PLN_WARTOSC_NETTO,
		                F.PLN_KWOTA_VAT,
		                F.PLN_WARTOSC_BRUTTO,
		                F.WAL_WARTOSC_NETTO,
		                F.WAL_KWOTA_VAT,
		                F.WAL_WARTOSC_BRUTTO,
		                F.DATA_PLATNOSCI,
		                F.NAZWA_SPOSOBU_PLATNOSCI,
		                F.ID_WALUTY,
		                S.ID,
		                S.PAYMENT_DATE,
		                S.AMOUNT_PLN
	                HAVING 
		                S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) -
				                COALESCE(SPZ.AMOUNT_PLN, 0.0)) > 0
                    {7}
                    ORDER BY 1 DESC ",
                    fkw,
                    fdf,
                    fdt,
                    fc,
                    dtypes,
                    fca,
                    iga,
                    fzl);

                // Runs on the connection and transaction stored on this instance by the branch at
                // the top of the method.
                return Helpers.ExecuteSqlDT(this, sql);
            }
            finally
            {
                // The finally block commits even when the query threw. For a read transaction this
                // only ends it. A borrowed transaction is left open for its owner.
                if (trans == null)
                {
                    CommitTransaction();
                    Close();
                }
            }
        }

        /// <summary>
        /// Pobiera faktury i zeknoncepty o nierozlicoznej wartosci
        /// </summary>
        /// <param name="fromDate">Od Daty</param>
        /// <param name="toDate">Do Daty</param>
        /// <param name="customerId">Id kontrahenta</param>        
        /// <returns></returns>
        public DataTable GetUnpaidInvoices(FbTransaction trans, string field, string keyword, DateTime fromDate, DateTime toDate, string[] accountancyStatuses, int customerId, bool ignoreArchivalSettlements)
        {
            // Same ownership rule as the overload above: a null trans opens and later closes its
            // own read transaction, and anything else is only borrowed.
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
                // Fragments left empty add nothing to the query. Document codes and canvasser have
                // no place in this query's template.
                string fdf = "";
                string fdt = "";
                string fc = "";
                string fkw = "";
                string as_ = "";
                string fca = "";
                string iga = "";

                //data od
                if (fromDate != DateTime.MinValue)
                {
                    // Unlike the other overload, this date range applies to the accounting
                    // document date, not to the payment date.
                    fdf = string.Format(" AND A.DOCUMENT_DATE >= '{0}' ", fromDate.ToString("yyyy-MM-dd"));
                }
                //data do
                if (toDate != DateTime.MinValue)
                {
                    fdt = string.Format(" AND A.DOCUMENT_DATE <= '{0}' ", toDate.ToString("yyyy-MM-dd"));
                }
                //filtr po kontrahencie
                if (customerId != -1)
                {
                    // The customer filter uses the settlement's contact ID, because this query
                    // does not read the invoice table.
                    fc = " AND S.CONTACT_ID = " + customerId.ToString();
                }
                //keyword
                if (keyword != string.Empty)
                {
                    // Same keyword rule as in the other overload. Here the column must be
                    // reachable through the aliases A, S, K or C.
                    fkw = string.Format("AND UPPER({0}) LIKE '%{1}%'", ColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }
                // Goes into placeholder {4}, inside the inner JOIN condition. Archival settlements
                // are therefore not joined at all, and a document with only such settlements
                // produces no row.
                if (ignoreArchivalSettlements)
                    iga = "AND S.ARCHIWALNY = 0";
                // Builds an IN list on ACCOUNT_DOC_STATE in the same way as the document-code
                // list: entries are quoted, quotes doubled, null becomes '', and the trailing
                // comma is trimmed.
                if (accountancyStatuses != null && accountancyStatuses.Length > 0)
                {
                    as_ = "AND A.ACCOUNT_DOC_STATE IN (";
                    foreach (string s in accountancyStatuses)
                    {
                        as_ += "'" + (s ?? "").Replace("'", "''") + "',";
                    }
                    as_ = as_.TrimEnd(new char[] { ',' }) + ")";
                }

                // Starts from accounting documents of kinds 4 and 51 with a non-payment settlement
                // of type 'N'. WARTOSC_ROZRACHUNKU is in PLN for PLN settlements and in the
                // settlement currency otherwise; for example, a EUR settlement of 200 with 50 paid
                // shows 150. HAVING and PO_TERMINIE still use the PLN amounts. Rows are sorted by
                // document date, newest first.
                string sql = string.Format(
                    @"SELECT 
	0 LP,
	A.ID,
	A.ACCOUNT_CODE,
	A.ACCOUNT_NUM_FULL,
	A.ACCOUNT_DATE,
	S.CONTACT_ID ID_PLATNIKA,
	A.DOCUMENT_DATE DATA_WYSTAWIENIA,
	A.DOCUMENT_NUMBER NUMER,
	C.SHORT_NAME NAZWA_SKROCONA_PLATNIKA,
	C.FULL_NAME NAZWA_PELNA_PLATNIKA,
	CASE WHEN S.CURRENCY_CODE = 'PLN' THEN 
	    S.AMOUNT_PLN - 
		    SUM (
			    COALESCE(SPN.AMOUNT_PLN, 0.0) -
			    COALESCE(SPZ.AMOUNT_PLN, 0.0)
		    )
	ELSE 
	    S.AMOUNT_CURR - 
		    SUM (
			    COALESCE(SPN.AMOUNT_CURR, 0.0) -
			    COALESCE(SPZ.AMOUNT_CURR, 0.0)
		    )
	END WARTOSC_ROZRACHUNKU,
	S.PAYMENT_DATE DATA_PLATNOSCI,
	S.CURRENCY_CODE WALUTA,
	CASE 
	    WHEN (CURRENT_DATE - S.PAYMENT_DATE) > 0 AND (S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) -
		    COALESCE(SPZ.AMOUNT_PLN, 0.0))) > 0.0
	    THEN
		    CURRENT_DATE - S.PAYMENT_DATE
	    ELSE NULL
	END PO_TERMINIE
FROM 
	R3_ACCOUNT_DOCUMENTS A
	JOIN R3_SETTLEMENT S ON (S.ACCOUNT_DOC_ID = A.ID AND S.SETTLE_TYPE = 'N' {4} )
		LEFT JOIN R3_SETTLE_PAYMENT SPN ON SPN.SETTLE_NAL_ID = S.ID
			LEFT JOIN R3_SETTLEMENT SN ON SN.ID = SPN.SETTLE_ZOB_ID
		LEFT JOIN R3_SETTLE_PAYMENT SPZ ON SPZ.SETTLE_ZOB_ID = S.ID
			LEFT JOIN R3_SETTLEMENT SZ ON SZ.ID = SPZ.SETTLE_NAL_ID
   JOIN GM_KONTRAHENCI K ON K.IDK = S.CONTACT_ID
   JOIN R3_CONTACTS C ON C.ID = S.CONTACT_ID
WHERE 
	A.DOC_KIND_ID IN (4 ,51)
	AND S.IS_PAYMENT = 0 
	{0}
	{1}
	{2}
	{3}
	{5}
GROUP BY 
	A.ID,
	A.ACCOUNT_CODE,
	A.ACCOUNT_NUM_FULL,
	A.ACCOUNT_DATE,
	A.DOCUMENT_DATE,
	A.DOCUMENT_NUMBER,
	C.SHORT_NAME,
	C.FULL_NAME,
	S.CONTACT_ID,
	S.CURRENCY_CODE,
	S.ID,
	S.PAYMENT_DATE,
	S.AMOUNT_PLN,
	S.AMOUNT_CURR
HAVING 
	S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) > 0
ORDER BY A.DOCUMENT_DATE DESC ",
                    fkw,
                    fdf,
                    fdt,
                    fc,
                    iga,
                    as_);

                // Uses the connection and transaction chosen at the start of the method.
                return Helpers.ExecuteSqlDT(this, sql);

            }
            finally
            {
                // Commits and closes only a transaction this call opened itself.
                if (trans == null)
                {
                    CommitTransaction();
                    Close();
                }
            }
        }
        /// <summary>
        /// Sprawdzanie stanu finansowego kontrahenta
        /// </summary>
        /// <param name="customerId">Id kontrahenta</param>
        public bool CustormerFinancialVerify(FbTransaction trans, int customerId, out string msg)
        {
            // Returns true only when msg ends up empty. Each failed check adds one line to msg:
            // customer blocked, credit limit exceeded, or too much overdue value. The caller
            // receives all the reasons at once.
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
                // -1 means no overdue-days threshold. In that case overdue stays 0, and the
                // overdue check can only fail if MAXKRED_PRZETERM is negative.
                int maxDaysOverDue = -1;
                msg = "";

                //czy kontrahent jest blokowany
                string sql = string.Format("SELECT BLOKADA, BLOKADA_POWOD FROM GM_KONTRAHENCI WHERE IDK = {0}", customerId);
                // If no customer row is found, the block check is skipped. When a reason is
                // present and not empty, it is appended after the block message.
                DataRow dr = Helpers.ExecuteSqlDr(this, sql);
                if (dr != null && Convert.ToBoolean(dr["BLOKADA"]) == true)
                {
                    msg += "Blokada kontrahenta";
                    if (dr["BLOKADA_POWOD"] != DBNull.Value && Convert.ToString(dr["BLOKADA_POWOD"]) != "")
                        msg += ", powód: " + Convert.ToString(dr["BLOKADA_POWOD"]);
                    msg += Environment.NewLine;
                }
                // The threshold stays -1 when the TL_KONTRAHENCI row is missing or its value is
                // NULL.
                sql = string.Format("SELECT FK_MAKS_ILOSC_DNI_PO_TERMINE FROM TL_KONTRAHENCI WHERE ID = {0}", customerId);
                dr = Helpers.ExecuteSqlDr(this, sql);
                if (dr != null && dr["FK_MAKS_ILOSC_DNI_PO_TERMINE"] != DBNull.Value)
                {
                    maxDaysOverDue = Convert.ToInt32(dr["FK_MAKS_ILOSC_DNI_PO_TERMINE"]);
                }
                // Gives one row per unpaid invoice of this customer (document kind 4), with the
                // same balance formula used in GetUnpaidInvoices. No settlement type is filtered
                // here. PO_TERMINIE counts days from the invoice's own DATA_PLATNOSCI. Every row
                // repeats the customer's two limits from GM_KONTRAHENCI.
                sql = string.Format(
                    @"SELECT 
	F.ID,
	K.MAXKRED,
	K.MAXKRED_PRZETERM,
	S.AMOUNT_PLN - 
		SUM (
			COALESCE(SPN.AMOUNT_PLN, 0.0) -
			COALESCE(SPZ.AMOUNT_PLN, 0.0)
		) 
		WARTOSC_ROZRACHUNKU,
	CASE 
		WHEN (CURRENT_DATE - F.DATA_PLATNOSCI) > 0 AND (S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) -
				COALESCE(SPZ.AMOUNT_PLN, 0.0))) > 0.0
		THEN
			CURRENT_DATE - F.DATA_PLATNOSCI
		ELSE NULL
	END PO_TERMINIE
FROM 
	GM_FS F
LEFT JOIN R3_ACCOUNT_DOCUMENTS A ON (A.DOC_ID = F.ID AND A.DOC_KIND_ID = 4)
LEFT JOIN R3_SETTLEMENT S ON S.ACCOUNT_DOC_ID = A.ID
LEFT JOIN R3_SETTLE_PAYMENT SPN ON SPN.SETTLE_NAL_ID = S.ID
LEFT JOIN R3_SETTLEMENT SN ON SN.ID = SPN.SETTLE_ZOB_ID
LEFT JOIN R3_SETTLE_PAYMENT SPZ ON SPZ.SETTLE_ZOB_ID = S.ID
LEFT JOIN R3_SETTLEMENT SZ ON SZ.ID = SPZ.SETTLE_NAL_ID
JOIN GM_KONTRAHENCI K ON K.IDK = F.ID_PLATNIKA
WHERE
	F.ID_PLATNIKA  = {0}
GROUP BY 
	F.ID,
	K.MAXKRED,
	K.MAXKRED_PRZETERM,
	F.DATA_PLATNOSCI,
	S.AMOUNT_PLN
HAVING 
	S.AMOUNT_PLN - SUM (COALESCE(SPN.AMOUNT_PLN, 0.0) - COALESCE(SPZ.AMOUNT_PLN, 0.0)) > 0 ",
                    customerId);

                DataTable dt = Helpers.ExecuteSqlDT(this, sql);

                decimal maxkred = 0.0m;
                decimal maxkred_przeterm = 0.0m;

                // With no unpaid rows, neither limit can be exceeded. The limits are read from the
                // first row because every row belongs to the same customer.
                if (dt.Rows.Count > 0)
                {
                    //przekroczenie limitu kredytu
                    maxkred = Convert.ToDecimal(dt.Rows[0]["MAXKRED"]);
                    maxkred_przeterm = Convert.ToDecimal(dt.Rows[0]["MAXKRED_PRZETERM"]);

                    decimal total = 0.0m;
                    decimal overdue = 0.0m;

                    foreach (DataRow r in dt.Rows)
                    {
                        // Worked example: with limit 1000 and balances of 600 and 700, the total
                        // is 1300, so the message reports the limit exceeded by 300.
                        total += Convert.ToDecimal(r["WARTOSC_ROZRACHUNKU"]);
                        if (maxDaysOverDue != -1)
                        {
                            // The test is strictly greater than. With a threshold of 30, a row 30
                            // days late is not counted, while a row 45 days late with a balance of
                            // 700 adds 700 to overdue.
                            if (r["PO_TERMINIE"] != DBNull.Value && Convert.ToInt32(r["PO_TERMINIE"]) > maxDaysOverDue)
                                overdue += Convert.ToDecimal(r["WARTOSC_ROZRACHUNKU"]);
                        }
                    }

                    // The message is added only when the total strictly exceeds the limit, so a
                    // total exactly equal to MAXKRED passes. Both amounts are formatted in the
                    // current culture.
                    if (total > maxkred)
                        msg += string.Format("Przekroczono limit kredytu o {0} PLN (limit: {1} PLN){2}", (total - maxkred), maxkred, Environment.NewLine);
                    if (overdue > maxkred_przeterm)
                        msg += string.Format("Przeterminowane faktury o wartości {0} PLN{1}", overdue, Environment.NewLine);

                }

                // An empty msg means every check passed.
                return msg == "";
            }
            finally
            {
                // Commits and closes only when this call opened the connection itself.
                if (trans == null)
                {
                    CommitTransaction();
                    Close();
                }
            }


        }


        /// <summary>
        /// Pobiera kontrahentow posortowanych wedlug wielkosci sprzedazy
        /// </summary>
        /// <param name="field">Nazwa kolumny po ktorej jest filtrowanie. Puste jak nie</param>
        /// <param name="keyword">Slowo kluczowe. Puste jak nie</param>
        /// <param name="fromDate">Od</param>
        /// <param name="toDate">Do</param>
        /// <param name="minAmount">Pomijaj kontrahentów ktorych sprzedaz jest ponizej</param>
        /// <returns>tabela sprzedazy</returns>
        public DataTable GetCustomersSales(FbTransaction trans, string field, string keyword, DateTime fromDate, DateTime toDate, decimal minAmount)
        {
            // Same ownership rule as the methods above.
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
                string fdf = "";
                string fdt = "";
                string fkw = "";

                //data od
                if (fromDate != DateTime.MinValue)
                {
                    // Both bounds are inclusive and compare the invoice issue date.
                    // DateTime.MinValue leaves a bound open.
                    fdf = string.Format(" AND F.DATA_WYSTAWIENIA >= '{0}' ", fromDate.ToString("yyyy-MM-dd"));
                }
                //data do
                if (toDate != DateTime.MinValue)
                {
                    fdt = string.Format(" AND F.DATA_WYSTAWIENIA <= '{0}' ", toDate.ToString("yyyy-MM-dd"));
                }
                //keyword
                if (keyword != string.Empty)
                {
                    // Same keyword rule as above. The column must be reachable through the aliases
                    // F or C.
                    fkw = string.Format("AND UPPER({0}) LIKE '%{1}%'", ColumnName(field), keyword.ToUpper().Replace("'", "''"));
                }


                // Adds up net PLN invoice values per payer, joined to the contact with the same
                // ID. Payers whose total falls below minAmount are dropped, and the rest are
                // ordered by short name. PRINT is a constant SMALLINT 0 on every row. minAmount is
                // written with the current culture and then has its comma replaced by a dot, so
                // 1500,50 becomes the SQL literal 1500.50.
                string sql = string.Format(
                    @"SELECT 
	F.ID_PLATNIKA ID,
	C.SHORT_NAME NAZWA_SKROCONA_KONTRAHENTA,
	C.FULL_NAME NAZWA_PELNA_KONTRAHENTA,
	C.APARTMENT_NUMBER,
	C.STREET,
	C.PLACE,
	C.COUNTRY,
	C.BUILDING_NUMBER,
	C.ZIPCODE,
	C.POCZTA,
	SUM(F.PLN_WARTOSC_NETTO) SALE_AMOUNT_NETTO,
        CAST(0 AS SMALLINT) PRINT        
FROM 
	GM_FS F
JOIN R3_CONTACTS C ON C.ID = F.ID_PLATNIKA
WHERE 1=1
	{0}
	{1}
	{2}
GROUP BY 
	F.ID_PLATNIKA, 
	C.SHORT_NAME,
	C.FULL_NAME, 
	C.APARTMENT_NUMBER,
	C.STREET,
	C.PLACE,
	C.COUNTRY,
	C.BUILDING_NUMBER,
	C.ZIPCODE,
	C.POCZTA
HAVING 
	SUM (F.PLN_WARTOSC_NETTO) >= {3}
ORDER BY 
	C.SHORT_NAME ",
                    fkw,
                    fdf,
                    fdt,
                    minAmount.ToString().Replace(",", "."));

                // Uses the connection and transaction set at the start of the method.
                return Helpers.ExecuteSqlDT(this, sql);
            }
            finally
            {
                // Commits and closes only a connection this call opened itself.
                if (trans == null)
                {
                    CommitTransaction();
                    Close();
                }
            }
        }
    }
}
