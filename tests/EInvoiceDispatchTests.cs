/*
 * Runs DaoEInvoiceDispatch against the shared database: queuing invoices for e-mail dispatch,
 * changing their status, logging those changes and listing invoices still waiting. Invoices are
 * seeded through Db, each with its own customer that has e-invoice consent and a type 4 web
 * address. The tests queue invoices with InsertDispatchItem and move them through statuses with
 * SetDispatchItemStatus. They then read the item, its log or the queue lists to check the result.
 */
using System;
using System.Data;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class EInvoiceDispatchTests
    {
        private readonly DaoEInvoiceDispatch dao = new DaoEInvoiceDispatch();

        /// <summary>Kontrahent ze zgoda na e-fakture od 1 marca 2026 i jego faktura</summary>
        private int Invoice(string number, DateTime issued)
        {
            // The consent start date is fixed, so an invoice issued before it is not eligible.
            int customer = Db.Customer(number + "-kontrahent", ", HO_EFAKTURA, HO_OD_DATY", ", 1, '2026-03-01'");
            Db.Exec("INSERT INTO R3_CONTACT_WEB_ADDRESSES (ID, CONTACT_ID, TYPE_ID, ADDRESS) VALUES (GEN_ID(R3_CONTACT_WEB_ADDRESSES_ID_GEN, 1), @P0, 4, 'faktury@firma.pl')", customer);
            return Db.Invoice(customer, number, issued, issued.AddDays(14), 123m);
        }

        private DataTable Items(string number, DateTime from, DateTime to, params int[] statuses)
        {
            // The statuses array filters by item status. Passing DateTime.MinValue for from or to
            // leaves that bound open, as E2 shows.
            return dao.GetDispatchItems(null, "F.NUMER", number, from, to, statuses);
        }

        [Fact]
        public void E1_InvoicesWaitingForDispatch()
        {
            string number = Db.Name("E1");
            int after = Invoice(number + "/a", new DateTime(2026, 3, 10));
            // Invoice b is issued before the consent date and c is queued below. The customer of d
            // has an e-mail but no consent. That leaves only a as waiting.
            Invoice(number + "/b", new DateTime(2026, 2, 27));
            int queued = Invoice(number + "/c", new DateTime(2026, 3, 12));
            int noConsent = Db.Invoice(Db.Customer(number + "-bez"), number + "/d", new DateTime(2026, 3, 10), new DateTime(2026, 3, 24), 10m);
            Db.Exec("INSERT INTO R3_CONTACT_WEB_ADDRESSES (ID, CONTACT_ID, TYPE_ID, ADDRESS) SELECT GEN_ID(R3_CONTACT_WEB_ADDRESSES_ID_GEN, 1), ID_PLATNIKA, 4, 'x@firma.pl' FROM GM_FS WHERE ID = @P0", noConsent);
            dao.InsertDispatchItem(null, queued, "faktury@firma.pl", "operator");

            // Searches F.NUMER by the shared prefix, so only the four invoices above can match.
            DataTable dt = dao.GetNotDispatchedInvoices(null, "F.NUMER", number, 4);
            DataRow r = dt.Rows.Cast<DataRow>().Single();
            Assert.Equal(after, Convert.ToInt32(r["ID"]));
            Assert.Equal("faktury@firma.pl", r["EMAIL"]);
            Assert.Equal("PLN", r["WALUTA"]);
        }

        [Fact]
        public void E2_QueueBrowseAndWithdrawDispatch()
        {
            string number = Db.Name("E2");
            int id = Invoice(number, new DateTime(2026, 3, 10));
            dao.InsertDispatchItem(null, id, "faktury@firma.pl", "operator");

            DataRow item = dao.GetDispatchItem(null, id);
            // TrimEnd removes trailing padding from the status text before comparing.
            Assert.Equal("W kolejce do wysłania", item["STATUS"].ToString().TrimEnd());
            Assert.Equal("operator", item["OPERATOR"]);
            // The item was queued today, so a range from today to today finds it when status 1 is
            // requested.
            Assert.Single(Items(number, DateTime.Today, DateTime.Today, 1).Rows);
            // A from bound of tomorrow or a to bound of yesterday excludes the item.
            Assert.Empty(Items(number, DateTime.Today.AddDays(1), DateTime.MinValue).Rows);
            Assert.Empty(Items(number, DateTime.MinValue, DateTime.Today.AddDays(-1)).Rows);
            // Statuses 2 and 3 match no freshly queued item.
            Assert.Empty(Items(number, DateTime.MinValue, DateTime.MinValue, 2, 3).Rows);

            Assert.True(dao.DeleteDispatchItem(null, id));
            Assert.Null(dao.GetDispatchItem(null, id));
        }

        [Fact]
        public void E2_WithdrawRefusedOnceTheInvoiceHasLogEntries()
        {
            int id = Invoice(Db.Name("E2-log"), new DateTime(2026, 3, 10));
            dao.InsertDispatchItem(null, id, "faktury@firma.pl", "operator");
            // Status 3 with an error writes a log entry. After that, DeleteDispatchItem returns
            // false and the item stays.
            dao.SetDispatchItemStatus(null, id, 3, false, null, "Brak połączenia");

            Assert.False(dao.DeleteDispatchItem(null, id));
            Assert.NotNull(dao.GetDispatchItem(null, id));
        }

        [Fact]
        public void E3_DispatchResultsAreLoggedAboveStatusOneAndKeepTheFile()
        {
            int id = Invoice(Db.Name("E3"), new DateTime(2026, 3, 10));
            dao.InsertDispatchItem(null, id, "faktury@firma.pl", "operator");

            // Status 1 writes no log entry but stores the file path.
            dao.SetDispatchItemStatus(null, id, 1, false, "/faktury/e3.pdf", null);
            Assert.Empty(dao.GetDispatchLogItems(null, id).Rows);

            // Statuses 3 and 2 are logged with their error, or NULL. An empty or null path keeps
            // the one stored before, and the duplicate flag is saved as 1.
            dao.SetDispatchItemStatus(null, id, 3, false, "", "Skrzynka pełna");
            dao.SetDispatchItemStatus(null, id, 2, true, null, null);
            DataRow item = dao.GetDispatchItem(null, id);
            Assert.Equal("Wysłane", item["STATUS"].ToString().TrimEnd());
            Assert.Equal("/faktury/e3.pdf", item["PLIK"]);
            Assert.Equal(1, Convert.ToInt32(item["DUPLIKAT"]));

            DataRow[] log = dao.GetDispatchLogItems(null, id).Rows.Cast<DataRow>().ToArray();
            Assert.Equal(2, log.Length);
            Assert.Contains(log, r => r["STATUS"].ToString().TrimEnd() == "Błąd wysyłki" && (string)r["BLAD"] == "Skrzynka pełna");
            Assert.Contains(log, r => r["STATUS"].ToString().TrimEnd() == "Wysłane" && r["BLAD"] == DBNull.Value);

            // blad dluzszy niz kolumna dziennika: status zostaje, jak byl
            Assert.ThrowsAny<FbException>(() => dao.SetDispatchItemStatus(null, id, 3, false, null, new string('x', 4001)));
            // The status read back is still the one set before the failing call.
            Assert.Equal("Wysłane", dao.GetDispatchItem(null, id)["STATUS"].ToString().TrimEnd());
        }
    }
}
