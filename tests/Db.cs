/*
 * Writes test fixtures straight into the company database with parameterised SQL, bypassing the
 * Dao classes. It creates customers, sales invoices, accounting settlements and payments linked to
 * them. Every statement goes through Scalar, which opens a new connection for each call and binds
 * the arguments by position. All ids come from one generator through NextId. Name turns such an id
 * into a unique keyword, so tests that share the database stay apart.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

// wszystkie testy dziela jedna baze firmy
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eWindykator.Dao.Tests
{
    /// <summary>
    /// Wiersze, ktore w bazie firmy zapisaloby samo ERP, wstawiane przez testy wprost w SQL
    /// </summary>
    static class Db
    {
        public static object Scalar(string sql, params object[] args)
        {
            // Each call opens its own connection, so fixture rows never join the Connection
            // transaction a Dao call runs in.
            using (FbConnection conn = new FbConnection(ConfigurationManager.ConnectionStrings["company"].ConnectionString))
            {
                conn.Open();
                using (FbCommand cmd = new FbCommand(sql, conn))
                {
                    // Parameter names follow argument positions, so the SQL must use @P0 for the
                    // first argument, @P1 for the second and so on. A null argument is bound as
                    // DBNull.Value.
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@P" + i, args[i] ?? DBNull.Value);
                    return cmd.ExecuteScalar();
                }
            }
        }

        public static void Exec(string sql, params object[] args)
        {
            // Runs the statement through Scalar and ignores the result.
            Scalar(sql, args);
        }

        /// <summary>Nowy identyfikator, niepowtarzalny w calej bazie</summary>
        public static int NextId()
        {
            // RDB$DATABASE has exactly one row, so this returns a single increased value of the
            // generator.
            return Convert.ToInt32(Scalar("SELECT GEN_ID(R3_CONTACTS_ID_GEN, 1) FROM RDB$DATABASE"));
        }

        /// <summary>Kontrahent tak, jak zapisuje go ERP (R3_CONTACTS z GM_KONTRAHENCI)</summary>
        public static int Customer(string shortName, string extraColumns = "", string extraValues = "")
        {
            int id = NextId();
            // extraColumns and extraValues are pasted into the SQL text, so both must start with a
            // comma and match in count, for example ", CANVASSER" with ", 1". PURCHASER is always
            // 1.
            Exec("INSERT INTO R3_CONTACTS (ID, SHORT_NAME, FULL_NAME, PURCHASER" + extraColumns + ") VALUES (@P0, @P1, @P2, 1" + extraValues + ")",
                id, shortName, shortName + " Sp. z o.o.");
            // The GM_KONTRAHENCI row uses the contact id as IDK.
            Exec("INSERT INTO GM_KONTRAHENCI (IDK) VALUES (@P0)", id);
            return id;
        }

        /// <summary>Faktura sprzedazy (GM_FS) wystawiona przez ERP</summary>
        public static int Invoice(int customerId, string number, DateTime issued, DateTime due, decimal gross, string code = "FV")
        {
            int id = NextId();
            // Net is gross / 1.23 rounded to two places, and VAT is the remainder, so 1230 gives
            // 1000 net and 230 VAT. The customer is both payer and recipient, and the payer's
            // short name column holds the invoice number.
            Exec("INSERT INTO GM_FS (ID, KOD, NUMER, DATA_WYSTAWIENIA, DATA_PLATNOSCI, ID_PLATNIKA, ID_ODBIORCY, NAZWA_SKROCONA_PLATNIKA, " +
                "ID_SPOSOBU_PLATNOSCI, NAZWA_SPOSOBU_PLATNOSCI, PLN_WARTOSC_NETTO, PLN_KWOTA_VAT, PLN_WARTOSC_BRUTTO) " +
                "VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P5, @P6, 1, 'Przelew', @P7, @P8, @P9)",
                id, code, number, issued, due, customerId, number, Math.Round(gross / 1.23m, 2), gross - Math.Round(gross / 1.23m, 2), gross);
            return id;
        }

        /// <summary>Dokument ksiegowy faktury (rodzaj 4) i jej naleznosc; zwraca ID rozrachunku</summary>
        public static int Settlement(int invoiceId, int customerId, DateTime due, decimal amount, int docKind = 4, string state = "Z")
        {
            // Two ids are taken: one for the account document and one for the receivable.
            int docId = NextId();
            int id = NextId();
            // The account document points at the invoice through DOC_ID. It is dated 14 days
            // before the due date and numbered "DK/" plus the invoice id.
            Exec("INSERT INTO R3_ACCOUNT_DOCUMENTS (ID, DOC_ID, DOC_KIND_ID, ACCOUNT_CODE, ACCOUNT_DOC_STATE, DOCUMENT_DATE, DOCUMENT_NUMBER) " +
                "VALUES (@P0, @P1, @P2, 'FS', @P3, @P4, @P5)", docId, invoiceId, docKind, state, due.AddDays(-14), "DK/" + invoiceId);
            // The receivable has settle type 'N' and the same amount in PLN and in the currency
            // column.
            Exec("INSERT INTO R3_SETTLEMENT (ID, ACCOUNT_DOC_ID, CONTACT_ID, SETTLE_TYPE, PAYMENT_DATE, CURRENCY_CODE, AMOUNT_PLN, AMOUNT_CURR) " +
                "VALUES (@P0, @P1, @P2, 'N', @P3, 'PLN', @P4, @P4)", id, docId, customerId, due, amount);
            return id;
        }

        /// <summary>Wplata (zobowiazanie) rozliczona z naleznoscia</summary>
        public static void Payment(int settlementId, int customerId, decimal amount)
        {
            int id = NextId();
            // The payment row has no account document. The R3_SETTLE_PAYMENT row below links it to
            // the receivable for the whole amount.
            Exec("INSERT INTO R3_SETTLEMENT (ID, CONTACT_ID, SETTLE_TYPE, IS_PAYMENT, CURRENCY_CODE, AMOUNT_PLN, AMOUNT_CURR) " +
                "VALUES (@P0, @P1, 'Z', 1, 'PLN', @P2, @P2)", id, customerId, amount);
            Exec("INSERT INTO R3_SETTLE_PAYMENT (SETTLE_NAL_ID, SETTLE_ZOB_ID, AMOUNT_PLN, AMOUNT_CURR) VALUES (@P0, @P1, @P2, @P2)",
                settlementId, id, amount);
        }

        /// <summary>Kolumna ID wierszy wyniku, w ich kolejnosci</summary>
        public static int[] Ids(DataTable dt)
        {
            // Row order is kept, so tests that compare arrays also check the order the Dao
            // returns.
            return dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ID"])).ToArray();
        }

        /// <summary>Niepowtarzalna nazwa do filtrow po slowie kluczowym</summary>
        public static string Name(string prefix)
        {
            return prefix + "-" + NextId();
        }
    }
}
