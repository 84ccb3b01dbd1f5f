/*
 * Writes the rows that an invoice printout and a correction printout need straight into the
 * Firebird tables, then checks that DaoReports joins them into header, item, payment and VAT data.
 * Dictionaries runs first in each test, because the documents refer to its payment method, bank
 * account, unit and goods by id. The invoice gets one VAT row of type 6. The correction gets type
 * 4 for its state before and type 6 for its state after, and the flag of
 * GetInvoiceCorrectTaxesData chooses between them.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class ReportsTests
    {
        private readonly DaoReports dao = new DaoReports();

        /// <summary>Sposob zaplaty z rachunkiem bankowym i towar z jednostka miary</summary>
        private void Dictionaries(out int paymentKind, out int goods)
        {
            // The links matter: the payment method points at the bank account through KONTO, and
            // the goods point at the unit through JEDNOSTKA. That is how the reports reach the
            // account number, its description and the unit's short name.
            int account = Db.NextId(), unit = Db.NextId();
            paymentKind = Db.NextId();
            goods = Db.NextId();
            Db.Exec("INSERT INTO R3_BANK_ACCOUNTS (ID, ACCOUNT_NUMBER, DESCRIPTION) VALUES (@P0, '12 1020 3040 0000 0000 0000 0001', 'PKO')", account);
            Db.Exec("INSERT INTO GM_SPOSOBY_ZAP (ID, NAZWA, KONTO) VALUES (@P0, 'Przelew', @P1)", paymentKind, account);
            Db.Exec("INSERT INTO GM_MIARY (ID, SKROT) VALUES (@P0, 'szt')", unit);
            Db.Exec("INSERT INTO GM_TOWARY (ID, PKWIU, GRUPA, JEDNOSTKA) VALUES (@P0, '26.20', 'Sprzęt', @P1)", goods, unit);
        }

        [Fact]
        public void R1_InvoicePrintoutData()
        {
            int paymentKind, goods;
            Dictionaries(out paymentKind, out goods);
            int store = Db.NextId();
            Db.Exec("INSERT INTO GM_MAGAZYNY (ID, NUMER, NAZWA) VALUES (@P0, 'M1', 'Główny')", store);
            int customer = Db.Customer(Db.Name("R1"), ", POCZTA", ", 'Warszawa'");
            // A gross of 246 matches the item inserted below: 2 × 100 net = 200, plus 23% VAT of
            // 46.
            int id = Db.Invoice(customer, Db.Name("R1"), new DateTime(2026, 4, 1), new DateTime(2026, 4, 15), 246m);
            Db.Exec("UPDATE GM_FS SET MAGNUM = @P0, ID_SPOSOBU_PLATNOSCI = @P1 WHERE ID = @P2", store, paymentKind, id);
            // This delivery note row is expected back in the header's WZ field as code, number and
            // date joined by '^'.
            Db.Exec("INSERT INTO GM_WZ (ID_FS, KOD, NUMER, DATA_WYSTAWIENIA) VALUES (@P0, 'WZ', 'WZ/1', '2026-03-31')", id);
            Db.Exec("INSERT INTO GM_FSPOZ (ID_GLOWKI, LP, ID_TOWARU, SKROT_ORYGINALNY, ILOSC, CENA_SP_WAL_NETTO, STAWKA, ID_STAWKI) VALUES (@P0, 1, @P1, 'LAPTOP', 2, 100, '23', 1)", id, goods);
            Db.Exec("INSERT INTO R3_SP_PLATNOSCI (ID_DOKUMENTU, TYP_DOKUMENTU, ID_KONTRAHENTA, NAZWA_SPOSOBU_ZAPLATY, ID_WALUTY, KWOTA_PLN, DATA_PLATNOSCI, NUMER_KONTA) " +
                "VALUES (@P0, 4, @P1, 'Przelew', 0, 246, '2026-04-15', '12 1020 3040 0000 0000 0000 0001')", id, customer);
            Db.Exec("INSERT INTO GM_SPRZEDAZ_VAT (ID_FS, TYP, ID_STAWKI, NETTO, VAT, BRUTTO) VALUES (@P0, 6, 1, 200, 46, 246)", id);

            DataRow head = dao.GetInvoiceData(null, id);
            Assert.Equal("Główny", head["NAZWA_MAGAZYNU"]);
            Assert.Equal("Warszawa", head["POCZTA_PLATNIKA"]);
            Assert.Equal("12 1020 3040 0000 0000 0000 0001", head["NR_RACHUNKU"]);
            // No SPOSOB_LICZENIA is set on this invoice, and the header is expected to label it
            // "Od netto". R2 sets 1 and expects "Od brutto".
            Assert.Equal("Od netto", head["SPOSOB_LICZENIA_STR"]);
            Assert.StartsWith("WZ^WZ/1^2026-03-31", (string)head["WZ"]);

            DataRow item = dao.GetInvoiceItemsData(null, id).Rows.Cast<DataRow>().Single();
            Assert.Equal("szt", item["SKROT"]);
            Assert.Equal("26.20", item["PKWIU"]);

            DataRow payment = dao.GetInvoicePayments(null, id).Rows.Cast<DataRow>().Single();
            Assert.Equal(246m, Convert.ToDecimal(payment["KWOTA"]));
            // The expected bank number is the second and third groups of the account number, 1020
            // and 3040, run together.
            Assert.Equal("10203040", payment["NUMER_BANKU"]);
            // TrimEnd allows for trailing padding on the currency code.
            Assert.Equal("PLN", payment["WALUTA"].ToString().TrimEnd());

            Assert.Equal(46m, Convert.ToDecimal(dao.GetInvoiceTaxesData(null, id).Rows.Cast<DataRow>().Single()["VAT"]));
        }

        [Fact]
        public void R2_CorrectionPrintoutDataWithTaxesBeforeAndAfter()
        {
            int paymentKind, goods;
            Dictionaries(out paymentKind, out goods);
            int id = Db.NextId();
            // The gross of 246 before and 123 after follows from the quantity dropping from 2 to
            // 1, at 100 net plus 23% VAT.
            Db.Exec("INSERT INTO GM_KS (ID, NUMER, NUMER_FAKTURY, ID_SPOSOBU_PLATNOSCI, SPOSOB_LICZENIA, WAL_WARTOSC_BRUTTO_PRZED, WAL_WARTOSC_BRUTTO_PO) VALUES (@P0, 'KS/1', 'FV/1', @P1, 1, 246, 123)",
                id, paymentKind);
            Db.Exec("INSERT INTO GM_KSPOZ (ID_GLOWKI, LP, ID_TOWARU, ILOSC_PRZED, ILOSC_PO) VALUES (@P0, 1, @P1, 2, 1)", id, goods);
            Db.Exec("INSERT INTO GM_SPRZEDAZ_VAT (ID_KS, TYP, ID_STAWKI, NETTO, VAT, BRUTTO) VALUES (@P0, 4, 1, 200, 46, 246)", id);
            Db.Exec("INSERT INTO GM_SPRZEDAZ_VAT (ID_KS, TYP, ID_STAWKI, NETTO, VAT, BRUTTO) VALUES (@P0, 6, 1, 100, 23, 123)", id);

            DataRow head = dao.GetInvoiceCorrectData(null, id);
            Assert.Equal("FV/1", head["NUMER_FAKTURY"]);
            Assert.Equal("Od brutto", head["SPOSOB_LICZENIA_STR"]);
            // The account description is reached through the KONTO link of the payment method that
            // Dictionaries set up.
            Assert.Equal("PKO", head["OPIS_RACHUNKU"]);

            DataRow item = dao.GetInvoiceCorrectItemsData(null, id).Rows.Cast<DataRow>().Single();
            Assert.Equal(1m, Convert.ToDecimal(item["ILOSC_PO"]));
            Assert.Equal("szt", item["SKROT"]);

            // true asks for the taxes before correction (the type 4 row, 246 gross) and false asks
            // for those after it (the type 6 row, 123 gross).
            Assert.Equal(246m, Convert.ToDecimal(dao.GetInvoiceCorrectTaxesData(null, id, true).Rows.Cast<DataRow>().Single()["BRUTTO"]));
            Assert.Equal(123m, Convert.ToDecimal(dao.GetInvoiceCorrectTaxesData(null, id, false).Rows.Cast<DataRow>().Single()["BRUTTO"]));
        }
    }
}
