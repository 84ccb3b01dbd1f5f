/*
 * Runs DaoCustomer against the shared company database. Each test seeds rows directly through Db,
 * the way the ERP would store them. It then calls the Dao with a null transaction and checks the
 * columns of the returned DataTable or DataRow. Names from Db.Name are unique, so keyword filters
 * find only the rows the test created, even though these tests never remove any rows. The Insert,
 * Find and Update helpers fill the long Dao parameter lists with fixed values. That way each test
 * changes only the arguments it is checking.
 */
using System;
using System.Data;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class CustomerTests
    {
        private readonly DaoCustomer dao = new DaoCustomer();

        /// <summary>
        /// Creates the customer through the Dao rather than through Db. The full name is the short
        /// name plus " S.A." and the address is always Prosta, Warszawa. A value of -1 for
        /// canvasser or payment kind is what C5 shows being stored as NULL.
        /// </summary>
        private int Insert(string name, string phone = "", string fax = "", string email = "", int canvasser = -1, int paymentKind = -1)
        {
            return dao.InsertCustomer(null, name, name + " S.A.", "5250000000", "010000000", "PLN", "PL", 0, canvasser, paymentKind,
                "Prosta", "2", "10", "00-001", "Warszawa", "Polska", phone, fax, email, "test");
        }

        /// <summary>
        /// Keeps C.SHORT_NAME as the search field and passes true for the last two arguments. C1
        /// and C10 read the NUMER_TELEFONU, EMAIL and HO_ columns from these rows.
        /// </summary>
        private DataTable Find(string keyword, int groupId = -1, bool archival = false, int canvasser = -1, bool purchaser = false, bool deliverer = false)
        {
            return dao.GetCustomers(null, "C.SHORT_NAME", keyword, groupId, archival, canvasser, purchaser, deliverer, true, true);
        }

        [Fact]
        public void C1_FindCustomersByKeywordWithPhonesAndEmails()
        {
            string name = Db.Name("C1");
            int id = Db.Customer(name);
            // A type 1 phone and a type 4 web address are the rows the search is expected to
            // return as NUMER_TELEFONU and EMAIL.
            Db.Exec("INSERT INTO R3_CONTACT_PHONES (ID, CONTACT_ID, TYPE_ID, NUMBER) VALUES (GEN_ID(R3_CONTACT_PHONES_ID_GEN, 1), @P0, 1, '601')", id);
            Db.Exec("INSERT INTO R3_CONTACT_WEB_ADDRESSES (ID, CONTACT_ID, TYPE_ID, ADDRESS) VALUES (GEN_ID(R3_CONTACT_WEB_ADDRESSES_ID_GEN, 1), @P0, 4, 'c1@firma.pl')", id);

            // The keyword is lower-cased, so this call also checks that the name match ignores
            // case.
            DataRow r = Find(name.ToLower()).Rows.Cast<DataRow>().Single();
            Assert.Equal(id, Convert.ToInt32(r["ID"]));
            Assert.Equal("601", r["NUMER_TELEFONU"]);
            Assert.Equal("c1@firma.pl", r["EMAIL"]);
            // The name with an extra suffix occurs in no stored name, so this search must return
            // nothing.
            Assert.Empty(Find(name + "-inny").Rows);
        }

        [Fact]
        public void C1_GroupArchivalCanvasserAndTypeFilters()
        {
            string name = Db.Name("C1f");
            int group = Db.NextId();
            // Four customers share the prefix and each differs in one attribute: a canvasser, a
            // group member, an archival one and a deliverer. Db.Customer always sets PURCHASER to
            // 1, so the deliverer has it cleared below. The group member is assigned to the
            // canvasser through AKWIZYTORD.
            int canvasser = Db.Customer(name + "-akw", ", CANVASSER", ", 1");
            int inGroup = Db.Customer(name + "-grupa", ", GROUP_ID", ", " + group);
            int archival = Db.Customer(name + "-arch", ", ARCHIWALNY", ", 1");
            int deliverer = Db.Customer(name + "-dost", ", DELIVERER", ", 1");
            Db.Exec("UPDATE R3_CONTACTS SET PURCHASER = 0 WHERE ID = @P0", deliverer);
            Db.Exec("UPDATE GM_KONTRAHENCI SET AKWIZYTORD = @P0 WHERE IDK = @P1", canvasser, inGroup);

            // The group filter returns only the member. Archival rows appear only when archival is
            // true.
            Assert.Equal(new[] { inGroup }, Db.Ids(Find(name, groupId: group)));
            Assert.DoesNotContain(archival, Db.Ids(Find(name)));
            Assert.Contains(archival, Db.Ids(Find(name, archival: true)));
            // The canvasser filter matches customers assigned to that canvasser, not the
            // canvasser's own row.
            Assert.Equal(new[] { inGroup }, Db.Ids(Find(name, canvasser: canvasser)));
            Assert.Equal(new[] { deliverer }, Db.Ids(Find(name, deliverer: true)));
            Assert.DoesNotContain(deliverer, Db.Ids(Find(name, purchaser: true)));
            // Both flags together return three rows: the canvasser, the group member and the
            // deliverer. The archival customer is still excluded because archival is false.
            Assert.Equal(3, Find(name, purchaser: true, deliverer: true).Rows.Count);
        }

        [Fact]
        public void C1_SmTradeGroupAndExtGroupLists()
        {
            string name = Db.Name("C1g");
            // extGroup is only a fresh id used in R3_CONTACTS_GROUPS_RELATIONS; no group row is
            // created for it.
            int extGroup = Db.NextId();
            int member = Db.Customer(name + "-czlonek");
            Db.Customer(name + "-poza");
            Db.Exec("INSERT INTO R3_CONTACTS_GROUPS_RELATIONS (CONTACT_ID, GROUP_ID) VALUES (@P0, @P1)", member, extGroup);
            Db.Exec("INSERT INTO R3_CONTACT_PHONES (ID, CONTACT_ID, TYPE_ID, NUMBER) VALUES (GEN_ID(R3_CONTACT_PHONES_ID_GEN, 1), @P0, 1, '602')", member);

            // The twelve-argument overload gets extGroup as its group id. It must return only the
            // customer related to that id, not the one outside it.
            DataTable sm = dao.GetCustomers(null, "C.SHORT_NAME", name, extGroup, false, -1, false, false, false, false, true, false);
            Assert.Equal(new[] { member }, Db.Ids(sm));

            // Both list methods take an array of external group ids and a third argument of 1.
            // Each must return exactly one row, the member, with the phone inserted above as
            // NUMBER.
            foreach (DataTable dt in new[] { dao.GetCustomers(null, new[] { extGroup }, 1), dao.GetCustomerPhones(null, new[] { extGroup }, 1) })
            {
                DataRow r = dt.Rows.Cast<DataRow>().Single();
                Assert.Equal(member, Convert.ToInt32(r["ID"]));
                Assert.Equal("602", r["NUMBER"]);
            }
        }

        [Fact]
        public void C2_GroupsAndExtGroupsOfAParent()
        {
            // parent is a fresh id, so only the two rows inserted here have it as ID_PARENT.
            // Groups and external groups are read from separate tables.
            int parent = Db.NextId();
            Db.Exec("INSERT INTO R3_CONTACT_GROUPS (ID, ID_PARENT, NAME) VALUES (@P0, @P1, 'Hurt')", Db.NextId(), parent);
            Db.Exec("INSERT INTO R3_CONTACT_EXT_GROUPS (ID, ID_PARENT, NAME) VALUES (@P0, @P1, 'SMS')", Db.NextId(), parent);

            Assert.Equal("Hurt", dao.GetGroups(null, parent).Rows.Cast<DataRow>().Single()["NAME"]);
            Assert.Equal("SMS", dao.GetExtGroups(null, parent).Rows.Cast<DataRow>().Single()["NAME"]);
            // With -1 the call must still return at least one group row.
            Assert.True(dao.GetGroups(null, -1).Rows.Count >= 1);
        }

        [Fact]
        public void C3_CustomerCardWithGroupCanvasserAndNotes()
        {
            string name = Db.Name("C3");
            int group = Db.NextId();
            int note = Db.NextId();
            Db.Exec("INSERT INTO R3_CONTACT_GROUPS (ID, ID_PARENT, NAME) VALUES (@P0, 0, 'Detal')", group);
            Db.Exec("INSERT INTO R3_DESCRIPTIONS (ID, CONTENT) VALUES (@P0, 'Płaci w terminie')", note);
            int canvasser = Db.Customer(name + "-akw", ", CANVASSER", ", 1");
            // The card joins the customer with its group name, its description text (as UWAGI)
            // and, through AKWIZYTORD, its canvasser. The block reason comes from GM_KONTRAHENCI.
            int id = Db.Customer(name, ", GROUP_ID, DESCRIPTION_ID", ", " + group + ", " + note);
            Db.Exec("UPDATE GM_KONTRAHENCI SET AKWIZYTORD = @P0, BLOKADA = 1, BLOKADA_POWOD = 'Windykacja' WHERE IDK = @P1", canvasser, id);

            DataRow card = dao.GetCustomerDetails(null, id);
            DataRow row = dao.GetCustomerDetailsDataTable(null, id).Rows.Cast<DataRow>().Single();
            // GetCustomerDetails and GetCustomerDetailsDataTable must return the same values for
            // every checked column.
            foreach (DataRow r in new[] { card, row })
            {
                Assert.Equal(name, r["SHORT_NAME"]);
                Assert.Equal("Detal", r["GROUP_NAME"]);
                // AKWIZYTOR is the canvasser's FULL_NAME, which Db.Customer builds as the short
                // name plus " Sp. z o.o.".
                Assert.Equal(name + "-akw Sp. z o.o.", r["AKWIZYTOR"]);
                Assert.Equal("Windykacja", r["BLOKADA_POWOD"]);
                Assert.Equal("Płaci w terminie", r["UWAGI"]);
            }
            // An id that no customer has gives null rather than an empty row.
            Assert.Null(dao.GetCustomerDetails(null, -12345));
        }

        [Fact]
        public void C4_AddressesPhonesAndEmails()
        {
            // Insert stores 601 as the phone, 602 as the fax and a main e-mail. A second e-mail
            // with DEFAULT_ADDRESS 0 is then added directly.
            int id = Insert(Db.Name("C4"), "601", "602", "glowny@firma.pl");
            Db.Exec("INSERT INTO R3_CONTACT_WEB_ADDRESSES (ID, CONTACT_ID, TYPE_ID, ADDRESS, DEFAULT_ADDRESS) VALUES (GEN_ID(R3_CONTACT_WEB_ADDRESSES_ID_GEN, 1), @P0, 4, 'a@firma.pl', 0)", id);

            DataRow first = dao.GetFirstCustomerAddress(null, id);
            Assert.Equal("Prosta", first["STREET"]);
            Assert.Equal("Warszawa", dao.GetCustomerAddress(null, Convert.ToInt32(first["ID"]))["PLACE"]);
            // The one address created by Insert is listed with TYP "Adres".
            Assert.Equal("Adres", dao.GetCustomerAddresses(null, id).Rows.Cast<DataRow>().Single()["TYP"]);

            // Type 2 holds the number that was passed to Insert as the fax.
            Assert.Equal("602", dao.GetFirstCustomerPhone(null, id, 2)["NUMBER"]);
            // Without a type, both the phone and the fax come back, in this order; with type 1
            // only the phone does.
            Assert.Equal(new[] { "601", "602" }, dao.GetCustomerPhones(null, id).Rows.Cast<DataRow>().Select(r => (string)r["PHONE_NUMBER"]));
            Assert.Equal("601", dao.GetCustomerPhones(null, id, 1).Rows.Cast<DataRow>().Single()["PHONE_NUMBER"]);

            // Type -1 lists both e-mails, the directly added one first; type 1 matches neither of
            // them.
            Assert.Equal(new[] { "a@firma.pl", "glowny@firma.pl" }, dao.GetCustomerEmails(null, id, -1).Rows.Cast<DataRow>().Select(r => (string)r["ADDRESS"]));
            Assert.Empty(dao.GetCustomerEmails(null, id, 1).Rows);
            // The first e-mail is the address stored by Insert.
            Assert.Equal("glowny@firma.pl", dao.GetFirstCustomerEmail(null, id)["ADDRESS"]);
            // 1 - DEFAULT_ADDRESS swaps the flags of the two rows. This makes the directly added
            // address the default.
            Db.Exec("UPDATE R3_CONTACT_WEB_ADDRESSES SET DEFAULT_ADDRESS = 1 - DEFAULT_ADDRESS WHERE CONTACT_ID = @P0", id);
            Assert.Equal("a@firma.pl", dao.GetDefaultCustomerEmail(null, id)["ADDRESS"]);
        }

        [Fact]
        public void C5_InsertCustomer()
        {
            string name = Db.Name("C5");
            int canvasser = Db.Customer(name + "-akw", ", CANVASSER", ", 1"), paymentKind = Db.NextId();
            Db.Exec("INSERT INTO GM_SPOSOBY_ZAP (ID, NAZWA) VALUES (@P0, 'Przelew')", paymentKind);
            // The canvasser and payment kind ids passed here must come back unchanged as
            // AKWIZYTORD and SPOSOB_ZAP on the card.
            int id = Insert(name, "601", "", "c5@firma.pl", canvasser, paymentKind);

            Assert.Equal(new[] { id }, Db.Ids(Find(name, canvasser: canvasser)));
            DataRow card = dao.GetCustomerDetails(null, id);
            Assert.Equal(name, card["SHORT_NAME"]);
            Assert.Equal(canvasser, card["AKWIZYTORD"]);
            Assert.Equal(paymentKind, card["SPOSOB_ZAP"]);
            Assert.Equal("010000000", card["REGON"]);
            Assert.Equal("Prosta", card["STREET"]);
            // The card's ADDRESS_ID must equal the id of the customer's first address.
            Assert.Equal(dao.GetFirstCustomerAddress(null, id)["ID"], card["ADDRESS_ID"]);
            Assert.Single(dao.GetCustomerPhones(null, id).Rows);
            Assert.Equal("c5@firma.pl", dao.GetDefaultCustomerEmail(null, id)["ADDRESS"]);

            // When canvasser and payment kind are both -1, the columns are NULL rather than -1.
            card = dao.GetCustomerDetails(null, Insert(name + "-bez"));
            Assert.Equal(DBNull.Value, card["AKWIZYTORD"]);
            Assert.Equal(DBNull.Value, card["SPOSOB_ZAP"]);

            // e-mail dluzszy niz kolumna: nie zostaje nic z kontrahenta
            Assert.ThrowsAny<FbException>(() => Insert(name + "-blad", "601", "", new string('a', 250) + "@firma.pl"));
            // The keyword search would show any leftover row with this name.
            Assert.Empty(Find(name + "-blad").Rows);
        }

        /// <summary>
        /// Looks up the current phone (type 1), fax (type 2) and first e-mail, passing -1 for any
        /// that is missing. All other fields get fixed new values, so every call rewrites the same
        /// card.
        /// </summary>
        private void Update(int id, string phone, string fax, string email)
        {
            DataRow p = dao.GetFirstCustomerPhone(null, id, 1), f = dao.GetFirstCustomerPhone(null, id, 2), e = dao.GetFirstCustomerEmail(null, id);
            dao.UpdateCustomer(null, id, Convert.ToInt32(dao.GetFirstCustomerAddress(null, id)["ID"]),
                p == null ? -1 : Convert.ToInt32(p["ID"]), f == null ? -1 : Convert.ToInt32(f["ID"]), e == null ? -1 : Convert.ToInt32(e["ID"]),
                "C6 nowa", "C6 nowa S.A.", "1", "2", "PL001", "EUR", "DE", 0, "Krzywa", "5", "7", "30-001", "Kraków", "Polska", phone, fax, email, "edytor");
        }

        /// <summary>
        /// Returns the first number of the given type, or null when there is none.
        /// </summary>
        private string Number(int id, int type)
        {
            DataRow r = dao.GetFirstCustomerPhone(null, id, type);
            return r == null ? null : (string)r["NUMBER"];
        }

        [Fact]
        public void C6_UpdateCustomerAddsChangesAndRemovesPhoneFaxAndEmail()
        {
            // The customer starts with a phone and an e-mail but no fax.
            int id = Insert(Db.Name("C6"), "601", "", "stary@firma.pl");

            // A changed phone replaces the old one, a new fax is added, and an empty e-mail
            // removes the existing one.
            Update(id, "611", "622", "");
            DataRow card = dao.GetCustomerDetails(null, id);
            Assert.Equal("C6 nowa", card["SHORT_NAME"]);
            Assert.Equal("PL001", card["PURCHASER_ACCOUNT"]);
            Assert.Equal("Kraków", dao.GetFirstCustomerAddress(null, id)["PLACE"]);
            Assert.Equal("611", Number(id, 1));
            Assert.Equal("622", Number(id, 2));
            Assert.Null(dao.GetFirstCustomerEmail(null, id));

            // An empty phone deletes the phone row, the fax is changed, and the e-mail added again
            // becomes the default.
            Update(id, "", "633", "nowy@firma.pl");
            Assert.Null(Number(id, 1));
            Assert.Equal("633", Number(id, 2));
            Assert.Equal("nowy@firma.pl", dao.GetDefaultCustomerEmail(null, id)["ADDRESS"]);

            // An empty fax removes the fax. The e-mail is changed in place, so exactly one type 4
            // address remains.
            Update(id, "", "", "inny@firma.pl");
            Assert.Null(Number(id, 2));
            Assert.Equal("inny@firma.pl", dao.GetCustomerEmails(null, id, 4).Rows.Cast<DataRow>().Single()["ADDRESS"]);

            // e-mail dluzszy niz kolumna: telefon zapisany przed nim tez sie wycofuje
            Assert.ThrowsAny<FbException>(() => Update(id, "644", "", new string('a', 250) + "@firma.pl"));
            Assert.Null(Number(id, 1));
            Assert.Equal("inny@firma.pl", dao.GetDefaultCustomerEmail(null, id)["ADDRESS"]);
        }

        [Fact]
        public void C7_CanvassersAreActiveContactsMarkedAsCanvassers()
        {
            string name = Db.Name("C7");
            // Only the active, non-archival contact marked CANVASSER may be listed. Contains is
            // used because canvassers from other tests share the database.
            int active = Db.Customer(name, ", CANVASSER", ", 1");
            int archival = Db.Customer(name + "-arch", ", CANVASSER, ARCHIWALNY", ", 1, 1");
            int plain = Db.Customer(name + "-zwykly");

            int[] ids = Db.Ids(dao.GetCanvassers(null));
            Assert.Contains(active, ids);
            Assert.DoesNotContain(archival, ids);
            Assert.DoesNotContain(plain, ids);
        }

        [Fact]
        public void C8_ExtraTermsAreInsertedThenUpdated()
        {
            int id = Db.Customer(Db.Name("C8"));
            // The first call inserts the TL_KONTRAHENCI row and the second updates it; -1 days is
            // stored as NULL.
            dao.InsertOrUpdateExtraData(null, id, 30, "U/1", "Rampa");
            Assert.Equal(30, Db.Scalar("SELECT FK_MAKS_ILOSC_DNI_PO_TERMINE FROM TL_KONTRAHENCI WHERE ID = @P0", id));

            dao.InsertOrUpdateExtraData(null, id, -1, "U/2", "Brama");
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT FK_MAKS_ILOSC_DNI_PO_TERMINE FROM TL_KONTRAHENCI WHERE ID = @P0", id));
            // Joining the two text columns lets one query check both of them.
            Assert.Equal("U/2|Brama", Db.Scalar("SELECT NUMER_UMOWY || '|' || UWAGI FROM TL_KONTRAHENCI WHERE ID = @P0", id));
        }

        [Fact]
        public void C9_GpsLocationOfAnAddress()
        {
            // A fresh id has no location yet, so the first lookup is null. After two writes, the
            // values of the second write are the ones read back.
            int address = Db.NextId();
            Assert.Null(dao.GetGpsLocation(null, address));
            dao.InsertOrUpdateGpsLocation(null, address, 21.01, 52.23);
            dao.InsertOrUpdateGpsLocation(null, address, 19.94, 50.06);

            DataRow r = dao.GetGpsLocation(null, address);
            Assert.Equal(19.94, (double)r["GPS_LON"]);
            Assert.Equal(50.06, (double)r["GPS_LAT"]);
        }

        [Fact]
        public void C10_EInvoiceConsentSetAndWithdrawn()
        {
            string name = Db.Name("C10");
            int id = Db.Customer(name);
            // Setting consent stores flag 1 and the given start date.
            dao.SetEInvoice(null, id, true, new DateTime(2026, 3, 1));
            DataRow r = Find(name).Rows[0];
            Assert.Equal(1, Convert.ToInt32(r["HO_EFAKTURA"]));
            Assert.Equal(new DateTime(2026, 3, 1), r["HO_OD_DATY"]);

            // Withdrawing stores 0 and clears the date to NULL, even though a date is passed.
            dao.SetEInvoice(null, id, false, new DateTime(2026, 3, 1));
            r = Find(name).Rows[0];
            Assert.Equal(0, Convert.ToInt32(r["HO_EFAKTURA"]));
            Assert.Equal(DBNull.Value, r["HO_OD_DATY"]);
        }
    }
}
