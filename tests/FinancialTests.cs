/*
 * Runs DaoFinancial against invoices, settlements and payments written through Db. Every invoice
 * falls due on Due, twenty days before today, so the overdue-day and date-range checks have fixed
 * numbers. The tests cover unpaid invoices with several filters, the settlement overload of
 * GetUnpaidInvoices, the customer credit check and the sales ranking. Amounts are chosen so the
 * expected remainder is simple arithmetic, such as 1000 minus a 400 payment.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class FinancialTests
    {
        private readonly DaoFinancial dao = new DaoFinancial();
        /// <summary>
        /// Read once per test class, so PO_TERMINIE is 20. The F3 overdue checks use an allowed
        /// limit of 19 and of 20 days on either side of it.
        /// </summary>
        private static readonly DateTime Due = DateTime.Today.AddDays(-20);

        /// <summary>Faktura z dokumentem ksiegowym, naleznoscia i wplata czesciowa</summary>
        private int Invoice(int customer, string number, decimal gross, decimal paid, string code = "FV")
        {
            // Issued 14 days before Due. The settlement covers the whole gross amount, and a
            // payment is written only when paid is above zero.
            int id = Db.Invoice(customer, number, Due.AddDays(-14), Due, gross, code);
            int settlement = Db.Settlement(id, customer, Due, gross);
            if (paid > 0) Db.Payment(settlement, customer, paid);
            return id;
        }

        private DataTable Unpaid(int customer, string[] codes = null, int canvasser = -1, DateTime from = default(DateTime), DateTime to = default(DateTime), bool ignoreArchival = false, bool fzl = false)
        {
            // default(DateTime) equals DateTime.MinValue, which leaves a date bound open.
            return dao.GetUnpaidInvoices(null, "F.NUMER", "", from, to, customer, codes, canvasser, ignoreArchival, fzl);
        }

        [Fact]
        public void F1_UnpaidSalesInvoicesWithTheAmountLeft()
        {
            string name = Db.Name("F1");
            int customer = Db.Customer(name);
            int partly = Invoice(customer, name + "/1", 1000m, 400m);
            // The first invoice still has 600 unpaid (1000 - 400). The second is fully paid and
            // must not appear.
            Invoice(customer, name + "/2", 500m, 500m);

            // The lower-cased keyword still matches the name, so the search ignores case.
            DataRow r = dao.GetUnpaidInvoices(null, "F.NUMER", name.ToLower(), DateTime.MinValue, DateTime.MinValue, -1, null, -1, false, false).Rows.Cast<DataRow>().Single();
            Assert.Equal(partly, Convert.ToInt32(r["ID"]));
            Assert.Equal(600m, Convert.ToDecimal(r["WARTOSC_ROZRACHUNKU"]));
            Assert.Equal(20, Convert.ToInt32(r["PO_TERMINIE"]));
            Assert.Equal("PLN", r["WALUTA"]);
        }

        [Fact]
        public void F1_DateCustomerCodeAndCanvasserFilters()
        {
            string name = Db.Name("F1f");
            int canvasser = Db.Customer(name + "-akw", ", CANVASSER", ", 1");
            int customer = Db.Customer(name);
            Db.Exec("UPDATE GM_KONTRAHENCI SET AKWIZYTORD = @P0 WHERE IDK = @P1", canvasser, customer);
            int fv = Invoice(customer, name + "/1", 100m, 0m);
            int fvk = Invoice(customer, name + "/2", 100m, 0m, "FVK");

            // Both lists are sorted before comparing because the method's order is not checked
            // here.
            Assert.Equal(new[] { fv, fvk }.OrderBy(i => i), Db.Ids(Unpaid(customer)).OrderBy(i => i));
            Assert.Equal(new[] { fvk }, Db.Ids(Unpaid(customer, new[] { "FVK" })));
            Assert.Equal(2, Unpaid(customer, canvasser: canvasser).Rows.Count);
            // The customer's own id used as a canvasser matches nothing.
            Assert.Empty(Unpaid(customer, canvasser: customer).Rows);
            // Both invoices fall due on Due, so a range from Due to Due includes them both; moving
            // either bound one day past Due excludes them.
            Assert.Equal(2, Unpaid(customer, from: Due, to: Due).Rows.Count);
            Assert.Empty(Unpaid(customer, from: Due.AddDays(1)).Rows);
            Assert.Empty(Unpaid(customer, to: Due.AddDays(-1)).Rows);
        }

        [Fact]
        public void F1_ArchivalSettlementsAndAdvanceInvoices()
        {
            string name = Db.Name("F1a");
            int customer = Db.Customer(name);
            int archival = Invoice(customer, name + "/1", 100m, 0m);
            // The settlement of the first invoice is marked archival. The advance invoice gets a
            // settlement of document kind 17.
            Db.Exec("UPDATE R3_SETTLEMENT SET ARCHIWALNY = 1 WHERE CONTACT_ID = @P0", customer);
            int advance = Db.NextId();
            Db.Exec("INSERT INTO GM_FZL (ID, KOD, NUMER, DATA_WYSTAWIENIA, DATA_PLATNOSCI, ID_PLATNIKA, PLN_WARTOSC_BRUTTO_ZALICZKI) VALUES (@P0, 'FZL', @P1, @P2, @P2, @P3, 300)",
                advance, name + "/Z", Due, customer);
            Db.Settlement(advance, customer, Due, 300m, 17);

            // Without extra flags, the archival settlement is still listed and the advance invoice
            // is not.
            Assert.Equal(new[] { archival }, Db.Ids(Unpaid(customer)));
            Assert.Empty(Unpaid(customer, ignoreArchival: true).Rows);
            // With the fzl flag the advance invoice is listed too. Its gross value comes from
            // PLN_WARTOSC_BRUTTO_ZALICZKI.
            DataRow fzl = Unpaid(customer, ignoreArchival: true, fzl: true).Rows.Cast<DataRow>().Single();
            Assert.Equal(advance, Convert.ToInt32(fzl["ID"]));
            Assert.Equal(300m, Convert.ToDecimal(fzl["PLN_WARTOSC_BRUTTO"]));
        }

        [Fact]
        public void F1_F2_RefuseAFieldThatIsNotAColumnName()
        {
            // The closing parenthesis and OR make this string something other than a column name.
            // Both overloads must throw ArgumentException for it.
            const string field = "F.NUMER) OR (1=1";
            Assert.Throws<ArgumentException>(() => dao.GetUnpaidInvoices(null, field, "x", DateTime.MinValue, DateTime.MinValue, -1, null, -1, false, false));
            Assert.Throws<ArgumentException>(() => dao.GetUnpaidInvoices(null, field, "x", DateTime.MinValue, DateTime.MinValue, null, -1, false));
        }

        [Fact]
        public void F2_UnpaidAccountingSettlementsByStatusDateAndArchival()
        {
            string name = Db.Name("F2");
            int customer = Db.Customer(name);
            Invoice(customer, name + "/1", 800m, 300m);
            // A second receivable of 50 with document kind 51 and state "B" has no invoice behind
            // it.
            int settlement = Db.Settlement(Db.NextId(), customer, Due, 50m, 51, "B");

            DataTable all = dao.GetUnpaidInvoices(null, "C.SHORT_NAME", name, DateTime.MinValue, DateTime.MinValue, null, customer, false);
            // The invoice leaves 500 (800 - 300) and the extra settlement 50. Values are sorted
            // because the order is not checked.
            Assert.Equal(new[] { 500m, 50m }, all.Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["WARTOSC_ROZRACHUNKU"])).OrderByDescending(v => v));

            // The state filter "Z" matches only the invoice's settlement.
            DataRow z = dao.GetUnpaidInvoices(null, "", "", DateTime.MinValue, DateTime.MinValue, new[] { "Z" }, customer, false).Rows.Cast<DataRow>().Single();
            Assert.Equal(500m, Convert.ToDecimal(z["WARTOSC_ROZRACHUNKU"]));
            Assert.Equal(name + " Sp. z o.o.", z["NAZWA_PELNA_PLATNIKA"]);
            // This overload filters on the document date, which is Due minus 14 days. A from bound
            // of Due minus 13 excludes both rows, and Due minus 14 on both ends includes them.
            Assert.Empty(dao.GetUnpaidInvoices(null, "", "", Due.AddDays(-13), DateTime.MinValue, null, customer, false).Rows);
            Assert.Equal(2, dao.GetUnpaidInvoices(null, "", "", Due.AddDays(-14), Due.AddDays(-14), null, customer, false).Rows.Count);

            Db.Exec("UPDATE R3_SETTLEMENT SET ARCHIWALNY = 1 WHERE ID = @P0", settlement);
            // With the last argument true, the archival settlement is excluded, leaving one row.
            Assert.Single(dao.GetUnpaidInvoices(null, "", "", DateTime.MinValue, DateTime.MinValue, null, customer, true).Rows);
        }

        [Fact]
        public void F3_CustomerCreditCheck()
        {
            string msg;
            int good = Db.Customer(Db.Name("F3-ok"));
            // 900 unpaid is within a limit of 1000, so the check passes with an empty message.
            Db.Exec("UPDATE GM_KONTRAHENCI SET MAXKRED = 1000 WHERE IDK = @P0", good);
            Invoice(good, Db.Name("F3-ok"), 900m, 0m);
            Assert.True(dao.CustormerFinancialVerify(null, good, out msg));
            Assert.Equal("", msg);

            int blocked = Db.Customer(Db.Name("F3-blok"));
            // A block adds the reason followed by a new line.
            Db.Exec("UPDATE GM_KONTRAHENCI SET BLOKADA = 1, BLOKADA_POWOD = 'Sąd' WHERE IDK = @P0", blocked);
            Assert.False(dao.CustormerFinancialVerify(null, blocked, out msg));
            Assert.Equal("Blokada kontrahenta, powód: Sąd" + Environment.NewLine, msg);

            int overLimit = Db.Customer(Db.Name("F3-limit"));
            Db.Exec("UPDATE GM_KONTRAHENCI SET MAXKRED = 500 WHERE IDK = @P0", overLimit);
            // 1000 - 400 = 600 owed against a limit of 500, so the message reports 100 over. The
            // pattern allows for different decimal formatting and either line ending.
            Invoice(overLimit, Db.Name("F3-limit"), 1000m, 400m);
            Assert.False(dao.CustormerFinancialVerify(null, overLimit, out msg));
            Assert.Matches(@"^Przekroczono limit kredytu o 100[.,]?0* PLN \(limit: 500[.,]?0* PLN\)\r?\n$", msg);

            int overdue = Db.Customer(Db.Name("F3-term"));
            Db.Exec("UPDATE GM_KONTRAHENCI SET MAXKRED = 10000 WHERE IDK = @P0", overdue);
            // The invoice is 20 days past due. With 19 allowed days, its 700 counts as overdue;
            // with 20 allowed days, the check passes.
            new DaoCustomer().InsertOrUpdateExtraData(null, overdue, 19, "", "");
            Invoice(overdue, Db.Name("F3-term"), 700m, 0m);
            Assert.False(dao.CustormerFinancialVerify(null, overdue, out msg));
            Assert.Matches(@"^Przeterminowane faktury o wartości 700[.,]?0* PLN\r?\n$", msg);
            new DaoCustomer().InsertOrUpdateExtraData(null, overdue, 20, "", "");
            Assert.True(dao.CustormerFinancialVerify(null, overdue, out msg));

            // przeterminowane w granicach limitu kredytu przeterminowanego
            new DaoCustomer().InsertOrUpdateExtraData(null, overdue, 19, "", "");
            // 700 overdue does not go beyond an overdue credit limit of 700, so the check passes
            // again.
            Db.Exec("UPDATE GM_KONTRAHENCI SET MAXKRED_PRZETERM = 700 WHERE IDK = @P0", overdue);
            Assert.True(dao.CustormerFinancialVerify(null, overdue, out msg));
        }

        [Fact]
        public void F4_CustomerSalesRankingWithMinimumAmount()
        {
            string name = Db.Name("F4");
            int big = Db.Customer(name + "-a");
            int small = Db.Customer(name + "-b");
            // The third invoice of big is issued after the range and is left out. The two inside
            // the range give 2 × 1000 net = 2000.
            Db.Invoice(big, name + "/1", new DateTime(2026, 5, 10), new DateTime(2026, 5, 24), 1230m);
            Db.Invoice(big, name + "/2", new DateTime(2026, 5, 20), new DateTime(2026, 6, 3), 1230m);
            Db.Invoice(big, name + "/3", new DateTime(2026, 6, 1), new DateTime(2026, 6, 15), 1230m);
            Db.Invoice(small, name + "/4", new DateTime(2026, 5, 15), new DateTime(2026, 5, 29), 123m);

            DataTable dt = dao.GetCustomersSales(null, "C.SHORT_NAME", name, new DateTime(2026, 5, 1), new DateTime(2026, 5, 31), 0m);
            Assert.Equal(new[] { big, small }, Db.Ids(dt));
            Assert.Equal(2000m, Convert.ToDecimal(dt.Rows[0]["SALE_AMOUNT_NETTO"]));

            // small has 100 net from 123 gross, which is below the 100.5 minimum, so only big
            // remains.
            Assert.Equal(new[] { big }, Db.Ids(dao.GetCustomersSales(null, "C.SHORT_NAME", name, new DateTime(2026, 5, 1), new DateTime(2026, 5, 31), 100.5m)));
        }
    }
}
