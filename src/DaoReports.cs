/*
 * Reads sales-invoice and correction documents from a Firebird database and returns them as
 * ADO.NET data, one method per part: a header row, line items, payments and per-rate VAT
 * summaries, each keyed by a document id. Every method uses the same connection pattern. With a
 * null transaction it opens its own "company" connection and a read transaction, runs one query
 * through Helpers, then commits and closes in a finally block. With a caller's transaction it
 * borrows that transaction's connection and leaves both open, so several calls can read inside one
 * transaction the caller controls.
 */
using System;
using System.Data;


using FirebirdSql.Data.FirebirdClient;

using eWindykator.Dao.Common;

namespace eWindykator.Dao
{
    /// <summary>
    /// The methods set and use the SqlConn and SqlTran members inherited from Connection, so one
    /// instance should not run two of these calls at the same time.
    /// </summary>
    public class DaoReports : Connection
    {
        /// <summary>
        /// Zwraca dane Faktury VAT
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="id">ID faktury</param>
        /// <returns></returns>
        public DataRow GetInvoiceData(FbTransaction trans, int id)
        {
            // A null transaction means this call owns its connection; otherwise the caller owns
            // it, and the finally block must not commit or close it.
            if (trans == null)
            {
                this.Open("company");
                // The transaction is opened with the Read behavior, since the method only runs a
                // SELECT.
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                // The caller's connection and transaction are copied into the inherited fields so
                // the helper runs on them, and they stay assigned after the method returns.
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // The id is an int formatted into the text, so the WHERE clause always holds a
                // plain number. Every inner JOIN must match: if the warehouse, payment method,
                // payer or recipient contact, or the payer's GM_KONTRAHENCI row is missing, the
                // query returns no row. The address, bank account and description joins are LEFT
                // JOINs, so their columns come back as NULL when nothing matches. The CASE gives
                // 'Od netto' only for SPOSOB_LICZENIA = 0; any other value, including NULL, gives
                // 'Od brutto'.
                string SQL = String.Format(
                        @"SELECT
                            F.NUMER,
                            M.NUMER NR_MAGAZYNU,
                            M.NAZWA NAZWA_MAGAZYNU,
                            F.DATA_WYSTAWIENIA,
                            F.DATA_PLATNOSCI,
                            F.DATA_SPRZEDAZY,
                            F.NAZWA_DOKUMENTU,
                            F.NAZWA_PELNA_PLATNIKA,
                            F.ULICA_PLATNIKA,
                            F.NRDOMU_PLATNIKA,
                            F.NRLOKALU_PLATNIKA,
                            F.KOD_PLATNIKA,
                            F.MIEJSCOWOSC_PLATNIKA,
                            C.POCZTA POCZTA_PLATNIKA,
                            CD.CONTENT UWAGIN_PLATNIKA,
                            F.NIP_PLATNIKA,
                            F.NAZWA_PELNA_ODBIORCY,
                            F.ULICA_ODBIORCY,
                            F.NRDOMU_ODBIORCY,
                            F.NRLOKALU_ODBIORCY,
                            F.KOD_ODBIORCY,
                            F.MIEJSCOWOSC_ODBIORCY,
                            C2.POCZTA POCZTA_ODBIORCY,
                            F.NIP_ODBIORCY,
                            F.NAZWA_SPOSOBU_PLATNOSCI,
                            B.ACCOUNT_NUMBER NR_RACHUNKU,
                            B.DESCRIPTION OPIS_RACHUNKU,
                            F.UWAGI,
                            F.SYGNATURA,
                            F.SPOSOB_LICZENIA,
                            CAST(CASE F.SPOSOB_LICZENIA WHEN 0 THEN 'Od netto' ELSE 'Od brutto' END AS VARCHAR(20)) SPOSOB_LICZENIA_STR,
                            F.ID_WALUTY,
                            F.PLN_WARTOSC_NETTO,
                            F.PLN_KWOTA_VAT,
                            F.PLN_WARTOSC_BRUTTO,
                            F.WAL_WARTOSC_NETTO,
                            F.WAL_KWOTA_VAT,
                            F.WAL_WARTOSC_BRUTTO,
                            AK.ID                AK_ID,
                            AK.STREET            AK_STREET,
                            AK.APARTMENT_NUMBER  AK_APARTMENT_NUMBER,
                            AK.PROVINCE          AK_PROVINCE,
                            AK.ZIPCODE           AK_ZIPCODE,
                            AK.PLACE             AK_PLACE,
                            AK.COUNTRY           AK_COUNTRY,
                            AK.BUILDING_NUMBER   AK_BUILDING_NUMBER,
                            AK.POCZTA            AK_POCZTA,
                            K.ROLNIKR,
                            K.PESEL,
                            (SELECT LIST(W.KOD || '^' || W.NUMER || '^' || W.DATA_WYSTAWIENIA, '|') FROM GM_WZ W WHERE W.ID_FS = F.ID) WZ
                        FROM
                            GM_FS F
                            JOIN GM_MAGAZYNY M ON M.ID = F.MAGNUM
                            JOIN GM_SPOSOBY_ZAP Z ON Z.ID = F.ID_SPOSOBU_PLATNOSCI
                            JOIN R3_CONTACTS C ON C.ID = F.ID_PLATNIKA
                            JOIN R3_CONTACTS C2 ON C2.ID = F.ID_ODBIORCY
                            JOIN GM_KONTRAHENCI K ON K.IDK  = C.ID
                            LEFT JOIN R3_CONTACT_ADDRESSES AK ON AK.CONTACT_ID=F.ID_PLATNIKA AND AK.TYPE_ID=34
                            LEFT JOIN R3_BANK_ACCOUNTS B ON B.ID = Z.KONTO
                            LEFT JOIN GM_WZ W ON W.ID_FS = F.ID
                            LEFT JOIN R3_DESCRIPTIONS CD ON CD.ID = C.DESCRIPTION_ID
                        WHERE
                            F.ID = {0}; ", id);

                // The query is expected to match at most one invoice by its id, and the helper's
                // DataRow is returned as it comes. Because the return sits inside try, the finally
                // block runs before control leaves the method.
                return Helpers.ExecuteSqlDr(this, SQL);
            }
            finally
            {
                // The finally block runs whether the query succeeds or throws. An owned
                // transaction is therefore committed and its connection closed even after an
                // error, while a borrowed one is left untouched.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Zwraca dane Korekty
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="id">ID korekty</param>
        /// <returns></returns>
        public DataRow GetInvoiceCorrectData(FbTransaction trans, int id)
        {
            // Follows the same ownership rules as GetInvoiceData, but reads from the correction
            // header table.
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // The header carries the before and after currency totals side by side (the _PRZED
                // and _PO columns), along with the number and date of the corrected invoice. The
                // payment-method JOIN is inner, so a correction whose payment method row is
                // missing returns no row. The bank account is optional and comes back as NULL when
                // there is none.
                string SQL = String.Format(
                        @"SELECT
                            K.NUMER,
                            K.DATA_WYSTAWIENIA,
                            K.DATA_PLATNOSCI,
                            K.DATA_KOREKTY,
                            K.NUMER_FAKTURY,
                            K.DATA_FAKTURY,
                            K.NAZWA_PELNA_PLATNIKA,
                            K.ULICA_PLATNIKA,
                            K.NRDOMU_PLATNIKA,
                            K.NRLOKALU_PLATNIKA,
                            K.KOD_PLATNIKA,
                            K.MIEJSCOWOSC_PLATNIKA,
                            K.NIP_PLATNIKA,
                            K.NAZWA_PELNA_ODBIORCY,
                            K.ULICA_ODBIORCY,
                            K.NRDOMU_ODBIORCY,
                            K.NRLOKALU_ODBIORCY,
                            K.KOD_ODBIORCY,
                            K.MIEJSCOWOSC_ODBIORCY,
                            K.NIP_ODBIORCY,
                            K.NAZWA_SPOSOBU_PLATNOSCI,
                            B.ACCOUNT_NUMBER NR_RACHUNKU,
                            B.DESCRIPTION OPIS_RACHUNKU,
                            K.SYGNATURA,
                            K.SPOSOB_LICZENIA,
                            CAST(CASE K.SPOSOB_LICZENIA WHEN 0 THEN 'Od netto' ELSE 'Od brutto' END AS VARCHAR(20)) SPOSOB_LICZENIA_STR,
                            K.ID_WALUTY,
                            K.WAL_WARTOSC_NETTO_PRZED,
                            K.WAL_KWOTA_VAT_PRZED,
                            K.WAL_WARTOSC_BRUTTO_PRZED,
                            K.WAL_WARTOSC_NETTO_PO,
                            K.WAL_KWOTA_VAT_PO,
                            K.WAL_WARTOSC_BRUTTO_PO
                        FROM
                            GM_KS K
                            JOIN GM_SPOSOBY_ZAP Z ON Z.ID = K.ID_SPOSOBU_PLATNOSCI
                            LEFT JOIN R3_BANK_ACCOUNTS B ON B.ID = Z.KONTO
                        WHERE
                            K.ID = {0}; ", id);

                // Returns the helper's single-row result. The owned transaction is closed in the
                // finally block after this statement has been evaluated.
                return Helpers.ExecuteSqlDr(this, SQL);
            }
            finally
            {
                // Only a connection this call opened is committed and closed here.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Zwraca pozycje Faktury VAT
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="invoiceId">ID Faktury VAT</param>
        /// <returns></returns>
        public DataTable GetInvoiceItemsData(FbTransaction trans, int invoiceId)
        {
            // Same connection pattern as above. invoiceId is the invoice header id, matched
            // against FP.ID_GLOWKI.
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // Each item row is joined to its product and that product's unit through inner
                // JOINs, so an item whose product or unit row is missing is left out of the
                // result. No ORDER BY is given, so the row order is whatever the database returns,
                // not necessarily by LP.
                string SQL = String.Format(
                        @"SELECT
                            FP.LP,
                            FP.SKROT_ORYGINALNY,
                            FP.NAZWA_ORYGINALNA,
                            FP.DATA_WYDANIA,
                            T.PKWIU,
                            T.GRUPA,
                            FP.ILOSC,
                            M.SKROT,
                            FP.RABAT,
                            FP.CENA_SP_WAL_NETTO,
                            FP.CENA_SP_WAL_BRUTTO,
                            FP.STAWKA,
                            FP.ID_STAWKI,
                            FP.UWAGI
                        FROM
                            GM_FSPOZ FP
                            JOIN GM_TOWARY T ON T.ID = FP.ID_TOWARU
                            JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
                        WHERE
                            FP.ID_GLOWKI = {0}; ", invoiceId);

                // Unlike the header methods, this uses the DataTable helper because an invoice can
                // have any number of items, including none.
                return Helpers.ExecuteSqlDT(this, SQL);
            }
            finally
            {
                // An owned connection is released here even when the item query fails.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Zwraca płatności dla faktury
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="invoiceId">ID Faktury VAT</param>
        /// <returns></returns>
        public DataTable GetInvoicePayments(FbTransaction trans, int invoiceId)
        {
            // Returns the payments recorded against one invoice, using the same transaction
            // ownership rules.
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // KWOTA is the PLN amount when ID_WALUTY is 0 and the currency amount otherwise.
                // WALUTA maps ids 0 to 4 to PLN, CHF, EUR, USD and GBP, and any other id gives
                // '???'. NUMER_BANKU strips spaces from the account number and then takes 8
                // characters starting at position 3. For example, "12 3456 7890 1234" becomes
                // "12345678901234", which yields "34567890". The contact join is LEFT, so a
                // payment without a matching contact still appears with a NULL KONTRAHENT. Only
                // rows with TYP_DOKUMENTU = 4 are read, and they are sorted by payment date.
                string SQL = String.Format(
                        @"SELECT
                        P.NAZWA_SPOSOBU_ZAPLATY,
                        CASE P.ID_WALUTY WHEN 0 THEN P.KWOTA_PLN ELSE P.KWOTA_WAL END KWOTA,
                        CASE P.ID_WALUTY 
                            WHEN 0 THEN 'PLN'
                            WHEN 1 THEN 'CHF'
                            WHEN 2 THEN 'EUR'
                            WHEN 3 THEN 'USD'
                            WHEN 4 THEN 'GBP'
                            ELSE '???'
                        END WALUTA,
                        P.DATA_PLATNOSCI,
                        C.FULL_NAME KONTRAHENT,
                        SUBSTRING(REPLACE(P.NUMER_KONTA, ' ', '') FROM 3 FOR 8) NUMER_BANKU,
                        P.NUMER_KONTA RACHUNEK_BANKOWY                        
                    FROM
                        R3_SP_PLATNOSCI P
                        LEFT JOIN R3_CONTACTS C ON C.ID = P.ID_KONTRAHENTA
                    WHERE
                        P.ID_DOKUMENTU = {0} AND P.TYP_DOKUMENTU = 4 
                    ORDER BY
                        P.DATA_PLATNOSCI", invoiceId);

                // An invoice with no payments gives an empty table rather than null, provided the
                // helper returns the table as it is.
                return Helpers.ExecuteSqlDT(this, SQL);
            }
            finally
            {
                // A caller-supplied transaction stays open after this call, so the caller must
                // commit it.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Zwraca pozycje Korekty
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="invoiceId">ID Korekty</param>
        /// <returns></returns>
        public DataTable GetInvoiceCorrectItemsData(FbTransaction trans, int invoiceId)
        {
            // invoiceId here is a correction header id, matched against KP.ID_GLOWKI, not an
            // invoice id.
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // Each correction item carries before and after values (_PRZED and _PO) for
                // quantity, discount, prices, rate and issue date, plus the NOWA column. Product
                // and unit are inner-joined, so items without them are left out, and there is no
                // ORDER BY.
                string SQL = String.Format(
                        @"SELECT
                            KP.LP,
                            KP.SKROT_ORYGINALNY,
                            KP.NAZWA_ORYGINALNA,
                            KP.DATA_WYDANIA_PRZED,
                            KP.DATA_WYDANIA_PO,
                            T.PKWIU,
                            KP.NOWA,
                            KP.ILOSC_PRZED,
                            KP.ILOSC_PO,
                            M.SKROT,
                            KP.RABAT_PRZED,
                            KP.RABAT_PO,
                            KP.CENA_SP_WAL_NETTO_PRZED,
                            KP.CENA_SP_WAL_BRUTTO_PRZED,
                            KP.CENA_SP_WAL_NETTO_PO,
                            KP.CENA_SP_WAL_BRUTTO_PO,
                            KP.STAWKA_PRZED,
                            KP.STAWKA_PO,
                            KP.ID_STAWKI_PRZED,
                            KP.ID_STAWKI_PO
                        FROM
                            GM_KSPOZ KP
                            JOIN GM_TOWARY T ON T.ID = KP.ID_TOWARU
                            JOIN GM_MIARY M ON M.ID = T.JEDNOSTKA
                        WHERE
                            KP.ID_GLOWKI = {0}; ", invoiceId);

                // Returns every matching item row as a DataTable.
                return Helpers.ExecuteSqlDT(this, SQL);
            }
            finally
            {
                // An owned connection is closed here on both the success path and the error path.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Zwraca podsumowanie Faktury VAT w bazie firmy
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="invoiceId">ID Faktury VAT</param>
        /// <returns></returns>
        public DataTable GetInvoiceTaxesData(FbTransaction trans, int invoiceId)
        {
            // Returns the VAT breakdown of one invoice, read directly from GM_SPRZEDAZ_VAT rather
            // than computed from its items.
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // Only rows with TYP = 6 are taken, with one set of NETTO, VAT and BRUTTO per
                // ID_STAWKI row stored for the invoice.
                string SQL = String.Format(
                        @"SELECT
                            ID_STAWKI,
                            NETTO,
                            VAT,
                            BRUTTO
                        FROM
                            GM_SPRZEDAZ_VAT
                        WHERE
                            ID_FS = {0} AND TYP = 6 ", invoiceId);

                // A table with no rows comes back if nothing is stored for this invoice and type.
                return Helpers.ExecuteSqlDT(this, SQL);
            }
            finally
            {
                // As in the other methods, only a connection this call opened is committed and
                // closed.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Zwraca podsumowanie Korekty w bazie firmy
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="invoiceId">ID Korekty</param>
        /// <param name="before">TRUE - przed zmianami, FALSE - po zmianach</param>
        /// <returns></returns>
        public DataTable GetInvoiceCorrectTaxesData(FbTransaction trans, int invoiceId, bool before)
        {
            // Filters by ID_KS rather than ID_FS, so invoiceId must be a correction id.
            if (trans == null)
            {
                this.Open("company");
                this.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                this.SqlConn = trans.Connection;
                this.SqlTran = trans;
            }
            try
            {
                // The flag chooses which stored rows to read: TYP = 4 when before is true and TYP
                // = 6 when it is false. Two calls, one with each value, give the before and after
                // summaries.
                string EXTRA = before ? "AND TYP = 4" : "AND TYP = 6";
                // EXTRA is always one of the two literals above, so {1} only ever inserts a fixed
                // TYP filter after the id.
                string SQL = String.Format(
                        @"SELECT
                            ID_STAWKI,
                            NETTO,
                            VAT,
                            BRUTTO
                        FROM
                            GM_SPRZEDAZ_VAT
                        WHERE
                            ID_KS = {0} {1} ", invoiceId, EXTRA);

                // Returns the chosen set of rows. Their ID_STAWKI values can be compared between
                // the before and after calls.
                return Helpers.ExecuteSqlDT(this, SQL);
            }
            finally
            {
                // When the method owns its connection, it commits and closes it here regardless of
                // which TYP set was read.
                if (trans == null)
                {
                    this.CommitTransaction();
                    this.Close();
                }
            }
        }
    }
}
