/*
 * Covers DaoVindication's setup and flow: dispatch procedures, their steps and prompt templates,
 * customer exclusions, and the choice of unpaid invoices a step applies to. It also covers
 * generated prompts, their dispatch, and the archive and error listings. Template, Procedure and
 * Step insert a row and look it up again by name, expecting exactly one match, to get its id. Step
 * builds its own procedure, plus a template on the same channel, for every step it makes. The
 * lookups include archival rows, so the helpers also find archival items.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class VindicationTests
    {
        private readonly DaoVindication dao = new DaoVindication();

        private static int Id(DataTable dt)
        {
            // Single throws unless the lookup matched exactly one row, so a name shared by two
            // items makes the helper fail.
            return Convert.ToInt32(dt.Rows.Cast<DataRow>().Single()["ID"]);
        }

        private static int[] Ids(DataTable dt)
        {
            // Sorted so that comparisons don't depend on the order in which rows come back.
            return Db.Ids(dt).OrderBy(i => i).ToArray();
        }

        private int Template(string name, int channel = 1, bool archival = false)
        {
            dao.InsertPromptTemplate(null, name, channel, "Wezwanie", "Zapłać {KWOTA}", "<w:document/>", archival, "jan");
            // true takes archival templates in, and channel -1 applies no channel filter, so an
            // archival or channel-2 template is still found.
            return Id(dao.GetPromptTemplates(null, "S.NAZWA", name, true, -1));
        }

        private int Procedure(string name, bool archival = false)
        {
            dao.InsertProcedure(null, name, true, archival, "jan");
            return Id(dao.GetProcedures(null, "P.NAZWA", name, true));
        }

        private int Step(string name, int channel = 1, bool archival = false)
        {
            int procedure = Procedure(name + "-proc");
            // The arguments 3, 1, 7, 2 and 10m are the start day and its mode, the end day and its
            // mode, and the minimum amount. V2 reads 3 with mode 1 as "3 dni przed terminem
            // płatności".
            dao.InsertProcedureStep(null, name, procedure, 3, 1, 7, 2, 10m, channel, Template(name + "-szab", channel), archival, "jan");
            return Id(dao.GetProcedureSteps(null, "PS.NAZWA", name, true));
        }

        [Fact]
        public void V1_DispatchProcedures()
        {
            string name = Db.Name("V1");
            int id = Procedure(name);
            // A procedure inserted with the default-on flag true reads back with
            // DOMYSLNIE_WLACZONA 1.
            Assert.Equal(1, Convert.ToInt32(dao.GetProcedure(null, id)["DOMYSLNIE_WLACZONA"]));

            dao.UpdateProcedure(null, id, name + "-zm", false, false, "ewa");
            DataRow r = dao.GetProcedure(null, id);
            Assert.Equal(name + "-zm", r["NAZWA"]);
            // ZMIENIL records the user passed to the update.
            Assert.Equal("ewa", r["ZMIENIL"]);

            // Nothing refers to this procedure, so it may be deleted, and afterwards GetProcedure
            // returns null.
            Assert.True(dao.CanDeleteProcedure(null, id));
            dao.DeleteProcedure(null, id);
            Assert.Null(dao.GetProcedure(null, id));
        }

        [Fact]
        public void V1_V2_V3_ArchivalRowsKeywordFieldAndCanDelete()
        {
            string name = Db.Name("V13");
            int procedure = Procedure(name, true);
            int template = Template(name, 2, true);
            dao.InsertProcedureStep(null, name, procedure, 1, 2, 5, 2, 0m, 2, template, true, "jan");

            // With the archival flag false, the archival procedure, step and template are left
            // out. Channel 1 also leaves out this channel-2 template.
            Assert.Empty(dao.GetProcedures(null, "P.NAZWA", name, false).Rows);
            Assert.Empty(dao.GetProcedureSteps(null, "PS.NAZWA", name, false).Rows);
            Assert.Empty(dao.GetPromptTemplates(null, "S.NAZWA", name, false, -1).Rows);
            Assert.Empty(dao.GetPromptTemplates(null, "S.NAZWA", name, true, 1).Rows);
            int step = Id(dao.GetProcedureSteps(null, "PS.NAZWA", name, true));

            // An expression in place of a plain column name is expected to be rejected with
            // ArgumentException by all three listings.
            const string field = "P.NAZWA || ''";
            Assert.Throws<ArgumentException>(() => dao.GetProcedures(null, field, "x", true));
            Assert.Throws<ArgumentException>(() => dao.GetProcedureSteps(null, field, "x", true));
            Assert.Throws<ArgumentException>(() => dao.GetPromptTemplates(null, field, "x", true, -1));

            // The step uses both the procedure and the template, so neither may be deleted. The
            // step itself becomes undeletable once a prompt refers to it.
            Assert.False(dao.CanDeleteProcedure(null, procedure));
            Assert.False(dao.CanDeletePromptTemplate(null, template));
            int customer = Db.Customer(name);
            dao.InsertMonit(null, customer, step, -1, "600100200", "Monit", "jan");
            Assert.False(dao.CanDeleteProcedureStep(null, step));
        }

        [Fact]
        public void V2_ProcedureSteps()
        {
            string name = Db.Name("V2");
            int id = Step(name);
            DataRow r = dao.GetProcedureStep(null, id);
            Assert.Equal(name + "-szab", r["NAZWA_SZABLONU"]);
            // TrimEnd allows for trailing padding of the composed text.
            Assert.Equal("3 dni przed terminem płatności", dao.GetProcedureSteps(null, "PS.NAZWA", name, false).Rows[0]["WYSYLAJ_MONIT_OD"].ToString().TrimEnd());

            // The step keeps its procedure and template. Its window becomes day 1 to day 9, both
            // in mode 2, with a minimum of 55.5 on channel 2.
            dao.UpdateProcedureStep(null, id, name, Convert.ToInt32(r["ID_PROCEDURY_WYSYLKI"]), 1, 2, 9, 2, 55.5m, 2, Convert.ToInt32(r["ID_SZABLONU"]), false, "ewa");
            r = dao.GetProcedureStep(null, id);
            Assert.Equal(55.5m, Convert.ToDecimal(r["MINIMALNA_KWOTA"]));
            Assert.Equal(9, Convert.ToInt32(r["WYSYLAJ_MONIT_DO"]));

            Assert.True(dao.CanDeleteProcedureStep(null, id));
            dao.DeleteProcedureStep(null, id);
            Assert.Null(dao.GetProcedureStep(null, id));
        }

        [Fact]
        public void V3_PromptTemplates()
        {
            string name = Db.Name("V3");
            int id = Template(name);
            // An empty document body is accepted on update, and channel 2 is listed below as
            // "SMS".
            dao.UpdatePromptTemplate(null, id, name, 2, "SMS", "Krótko", "", false, "ewa");
            DataRow r = dao.GetPromptTemplate(null, id);
            Assert.Equal("Krótko", r["TRESC"]);
            Assert.Equal(2, Convert.ToInt32(r["KANAL_WYSYLKI"]));
            Assert.Equal("SMS", dao.GetPromptTemplates(null, "S.NAZWA", name, false, 2).Rows[0]["KANAL_WYSYLKI"].ToString().TrimEnd());

            Assert.True(dao.CanDeletePromptTemplate(null, id));
            dao.DeletePromptTemplate(null, id);
            Assert.Null(dao.GetPromptTemplate(null, id));
        }

        [Fact]
        public void V4_CustomerExclusions()
        {
            string name = Db.Name("V4");
            int customer = Db.Customer(name);
            Assert.False(dao.IsCustomerExcluded(null, customer));
            dao.InsertCustomerExclusion(null, customer, "jan");
            // The second exclusion of the same customer adds no row and keeps "jan" as creator, as
            // the Single lookup below shows.
            dao.InsertCustomerExclusion(null, customer, "ewa");

            DataRow r = dao.GetCustomerExclusions(null, "C.SHORT_NAME", name).Rows.Cast<DataRow>().Single();
            Assert.Equal("jan", r["UTWORZYL"]);
            Assert.True(dao.IsCustomerExcluded(null, customer));

            // Deleting by customer id lifts the exclusion.
            dao.DeleteCustomerExclusion(null, customer);
            Assert.False(dao.IsCustomerExcluded(null, customer));
        }

        /// <summary>Faktury jednego kontrahenta z terminami za 5 dni, 5 i 30 dni temu oraz mala po terminie</summary>
        private int[] DueInvoices(string code, out int customer)
        {
            customer = Db.Customer(code);
            // c copies the out parameter because a lambda cannot capture an out parameter.
            int c = customer;
            // Due dates relative to today are +5 (not yet due), -5, -30 and -6 days, and each
            // invoice is issued 14 days before its due date. The -6 invoice gets a settlement of
            // 50 instead of 100.
            return new[] { 5, -5, -30, -6 }.Select(days =>
            {
                DateTime due = DateTime.Today.AddDays(days);
                int id = Db.Invoice(c, code + "/" + days, due.AddDays(-14), due, 100m, code);
                Db.Settlement(id, c, due, days == -6 ? 50m : 100m);
                return id;
            }).ToArray();
        }

        private int[] Unpaid(string code, decimal min, int from, int fromMode, int to, int toMode)
        {
            return Ids(dao.GetUnpaidInvoices(null, new[] { code }, new int[0], min, from, fromMode, to, toMode, false, false));
        }

        private int[] Accounting(int customer, decimal min, int from, int fromMode, int to, int toMode)
        {
            // This overload has no customer filter. The rows are therefore narrowed to the test's
            // customer, and their account-document ids are mapped to invoice ids through
            // R3_ACCOUNT_DOCUMENTS.DOC_ID.
            DataTable dt = dao.GetUnpaidInvoices(null, min, from, fromMode, to, toMode, null, false);
            return dt.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["ID_PLATNIKA"]) == customer)
                .Select(r => Convert.ToInt32(Db.Scalar("SELECT DOC_ID FROM R3_ACCOUNT_DOCUMENTS WHERE ID = @P0", r["ID"]))).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void V5_InvoicesDueForAStep()
        {
            string code = "V" + Db.NextId();
            int customer;
            int[] inv = DueInvoices(code, out customer);

            // Mode 1 counts days before the due date, so the window from 3 to 7 days before due
            // holds only the invoice due in 5 days.
            Assert.Equal(new[] { inv[0] }, Unpaid(code, 0m, 3, 1, 7, 1));
            Assert.Equal(new[] { inv[0] }, Accounting(customer, 0m, 3, 1, 7, 1));
        }

        [Fact]
        public void V5_DayModesMinimumAmountExclusionsAndWrongConfiguration()
        {
            string code = "V" + Db.NextId();
            int customer;
            int[] inv = DueInvoices(code, out customer);

            // Mode 2 counts days after the due date, so 3 to 7 days overdue keeps the invoices 5
            // and 6 days overdue and drops the one 30 days overdue.
            Assert.Equal(new[] { inv[1], inv[3] }.OrderBy(i => i), Unpaid(code, 0m, 3, 2, 7, 2));
            // A minimum of 60 drops the -6 invoice with its 50 settlement. The accounting query
            // already drops it at a minimum of 50.
            Assert.Equal(new[] { inv[1] }, Unpaid(code, 60m, 3, 2, 7, 2));
            Assert.Equal(new[] { inv[1], inv[3] }.OrderBy(i => i), Accounting(customer, 0m, 3, 2, 7, 2));
            Assert.Equal(new[] { inv[1] }, Accounting(customer, 50m, 3, 2, 7, 2));
            // A window from 7 days before due to 10 days after spans both sides of the due date:
            // +5, -5 and -6 fit, while -30 falls outside.
            Assert.Equal(new[] { inv[0], inv[1], inv[3] }.OrderBy(i => i), Unpaid(code, 0m, 7, 1, 10, 2));
            Assert.Equal(new[] { inv[0], inv[1], inv[3] }.OrderBy(i => i), Accounting(customer, 0m, 7, 1, 10, 2));

            // An excluded customer gets no invoices from either query.
            dao.InsertCustomerExclusion(null, customer, "jan");
            Assert.Empty(Unpaid(code, 0m, 7, 1, 10, 2));
            Assert.Empty(Accounting(customer, 0m, 7, 1, 10, 2));

            // A window from 3 days after due to 7 days before ends before it starts, and both
            // queries are expected to throw with this message.
            Assert.Equal("Błędna konfiguracja kroku procedury", Assert.Throws<Exception>(() => Unpaid(code, 0m, 3, 2, 7, 1)).Message);
            Assert.Equal("Błędna konfiguracja kroku procedury", Assert.Throws<Exception>(() => Accounting(customer, 0m, 3, 2, 7, 1)).Message);
        }

        [Fact]
        public void V6_GeneratePrompts()
        {
            string name = Db.Name("V6");
            int step = Step(name);
            int customer = Db.Customer(name);
            // Adds one phone of type 1 and two addresses of type 4 for the customer.
            Db.Exec("INSERT INTO R3_CONTACT_PHONES (ID, CONTACT_ID, TYPE_ID, NUMBER) VALUES (GEN_ID(R3_CONTACT_PHONES_ID_GEN, 1), @P0, 1, '600100200')", customer);
            foreach (string email in new[] { "a@firma.pl", "b@firma.pl" })
                Db.Exec("INSERT INTO R3_CONTACT_WEB_ADDRESSES (ID, CONTACT_ID, TYPE_ID, ADDRESS) VALUES (GEN_ID(R3_CONTACT_WEB_ADDRESSES_ID_GEN, 1), @P0, 4, @P1)", customer, email);

            Assert.Equal("600100200", dao.GetCustomerPhone(null, customer, 1));
            Assert.Null(dao.GetCustomerPhone(null, customer, 2));
            // Several addresses of one type come back comma-joined in no fixed order, hence the
            // sort.
            Assert.Equal(new[] { "a@firma.pl", "b@firma.pl" }, dao.GetCustomerEmail(null, customer, 4).Split(',').OrderBy(s => s));

            // A second prompt for the same customer, step and 11 is refused with false, while 12
            // with no address is accepted.
            Assert.True(dao.InsertMonit(null, customer, step, 11, "a@firma.pl", "Monit 11", "jan"));
            Assert.False(dao.InsertMonit(null, customer, step, 11, "a@firma.pl", "Monit 11", "jan"));
            Assert.True(dao.InsertMonit(null, customer, step, 12, null, "Monit 12", "jan"));

            DataTable generated = dao.GetGeneratedPrompts(null, "C.SHORT_NAME", name, false);
            Assert.Equal(2, generated.Rows.Count);
            DataRow noAddress = generated.Rows.Cast<DataRow>().Single(r => (string)r["TRESC"] == "Monit 12");
            // A prompt saved with no address is expected to have WYSLIJ 0.
            Assert.Equal(0, Convert.ToInt32(noAddress["WYSLIJ"]));
            Assert.Equal(name + "-proc", noAddress["NAZWA_PROCEDURY"]);

            dao.DeleteMonit(null, Convert.ToInt32(noAddress["ID"]));
            Assert.Single(dao.GetGeneratedPrompts(null, "C.SHORT_NAME", name, false).Rows);
        }

        [Fact]
        public void V7_DispatchPrompts()
        {
            string name = Db.Name("V7");
            int email = Step(name + "-e", 1), sms = Step(name + "-s", 2);
            int customer = Db.Customer(name);
            // This overload takes no number between the step and the address. Step -2 is not a
            // step made here, yet its prompt is expected on channel 2 next to the SMS one.
            dao.InsertMonit(null, customer, email, "a@firma.pl", "Mail", "jan");
            dao.InsertMonit(null, customer, sms, "600100200", "SMS", "jan");
            dao.InsertMonit(null, customer, -2, "600100200", "Powiadomienie", "jan");

            // The dispatch lists hold prompts of every customer, so only rows for this test's
            // payer name are kept.
            Func<int, DataRow[]> mine = channel => dao.GetPromptsToDispatch(null, channel).Rows.Cast<DataRow>().Where(r => (string)r["NAZWA_PLATNIKA"] == name).ToArray();
            DataRow mail = mine(1).Single();
            Assert.Equal("Wezwanie", mail["TYTUL"]);
            Assert.Equal(new[] { "Powiadomienie", "SMS" }, mine(2).Select(r => (string)r["TRESC"]).OrderBy(s => s));

            int id = Convert.ToInt32(mail["ID"]);
            // Status 1 records the sender.
            dao.SetDispatchStatus(null, id, 1, null, null, "serwer-1");
            Assert.Equal("serwer-1", dao.GetDispatchPrompt(null, id)["WYSLAL"]);

            // Moving to status 2 keeps the first sender (serwer-1, not serwer-2) and stamps
            // DATA_WYSLANIA with the current time. It also takes the prompt off the dispatch list.
            dao.SetDispatchStatus(null, id, 2, null, null, "serwer-2");
            DataRow sent = dao.GetDispatchPrompt(null, id);
            Assert.Equal(2, Convert.ToInt32(sent["ID_STATUS_WYSYLKI"]));
            Assert.Equal("serwer-1", sent["WYSLAL"]);
            Assert.InRange((DateTime)sent["DATA_WYSLANIA"], DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
            Assert.Empty(mine(1));

            int failed = Convert.ToInt32(mine(2)[0]["ID"]);
            // Status 3 stores the error text, and the prompt is then shown with status "Błąd
            // wysyłki".
            dao.SetDispatchStatus(null, failed, 3, "Brak zasięgu", "at Bramka.Wyslij()", null);
            DataRow error = dao.GetDispatchPrompt(null, failed);
            Assert.Equal("Błąd wysyłki", error["STATUS_WYSYLKI"].ToString().TrimEnd());
            Assert.Equal("Brak zasięgu", error["BLAD"]);
            Assert.Equal("SMS", error["KANAL_WYSYLKI_NAZW"].ToString().TrimEnd());
        }

        [Fact]
        public void V8_PromptArchiveAndDispatchErrors()
        {
            string name = Db.Name("V8");
            int step = Step(name);
            int customer = Db.Customer(name);
            dao.InsertMonit(null, customer, step, "a@firma.pl", "Wysłany", "jan");
            dao.InsertMonit(null, customer, step, "b@firma.pl", "Błędny", "jan");
            // Step -1 gives a prompt whose procedure name reads "[Automatyczne przekierowanie]".
            dao.InsertMonit(null, customer, -1, "600100200", "Przekierowanie", "jan");
            // All three prompts are from today. After sorting, ids[0] and ids[1] are expected to
            // be the two step prompts and the -1 prompt the third.
            int[] ids = Ids(dao.GetPromptsArchive(null, "C.SHORT_NAME", name, DateTime.Today, DateTime.Today, null));
            Assert.Equal(3, ids.Length);
            dao.SetDispatchStatus(null, ids[0], 2, null, null, null);
            dao.SetDispatchStatus(null, ids[1], 3, "Odrzucony", "stos", null);

            // A date range wholly before today finds nothing.
            Assert.Empty(dao.GetPromptsArchive(null, "C.SHORT_NAME", name, DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1), null).Rows);
            // The status list filters the archive: 2 and 3 give the sent and failed prompts, and 1
            // gives the one never dispatched.
            Assert.Equal(new[] { ids[0], ids[1] }, Ids(dao.GetPromptsArchive(null, "C.SHORT_NAME", name, DateTime.Today, DateTime.Today, new[] { 2, 3 })));
            DataRow redirect = dao.GetPromptsArchive(null, "C.SHORT_NAME", name, DateTime.Today, DateTime.Today, new[] { 1 }).Rows.Cast<DataRow>().Single();
            Assert.Equal("[Automatyczne przekierowanie]", redirect["NAZWA_PROCEDURY"].ToString().TrimEnd());

            // Only the failed prompt appears among dispatch errors. GetDispatchError takes the
            // listed row's ID and links back to the prompt through ID_KOLEJKI_MONITOW.
            DataRow listed = dao.GetDispatchErrors(null, "C.SHORT_NAME", name, DateTime.Today, DateTime.Today, false).Rows.Cast<DataRow>().Single();
            Assert.Equal("Odrzucony", listed["BLAD"]);
            Assert.Empty(dao.GetDispatchErrors(null, "C.SHORT_NAME", name, DateTime.Today.AddDays(1), DateTime.Today.AddDays(2), false).Rows);
            DataRow error = dao.GetDispatchError(null, Convert.ToInt32(listed["ID"]));
            Assert.Equal(ids[1], Convert.ToInt32(error["ID_KOLEJKI_MONITOW"]));
            Assert.Equal("Błędny", error["TRESC"]);
        }
    }
}
