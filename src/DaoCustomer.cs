/*
 * Reads and writes customer contacts in a Firebird database: filtered customer lists, contact
 * groups, addresses, phones, e-mail addresses and details, plus creating and updating a customer
 * with its side rows, upserting extra data and GPS points, and setting e-invoice flags. Every
 * method except the short GetCustomers overload uses the same frame. With a null transaction it
 * opens the "company" connection and starts its own transaction, read-only for queries and write
 * with NoWait for changes, then commits and closes it in finally. With a caller's transaction it
 * adopts that transaction's connection and leaves commit and close to the caller. Queries run
 * through Helpers.ExecuteSqlDT and come back as DataTables; writes go through Helpers.ExecuteSql
 * with named parameters held in a SortedList.
 */
namespace eWindykator.Dao
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using FirebirdSql.Data.FirebirdClient;
    using eWindykator.Dao.Common;
    using System.Collections;

    /// <summary>
    /// Open, BeginTransaction, CommitTransaction, RollbackTransaction, Close and the SqlConn and
    /// SqlTran members come from Connection. Each method below sets SqlConn and SqlTran before its
    /// first Helpers call and passes this, so the helpers receive the object that holds them.
    /// </summary>
    public class DaoCustomer : Connection
    {

        /// <summary>
        /// Shortcut for the full overload with showSmTradeDeliverers and showSmTradeSubcontractors
        /// both false, so the purchaser, deliverer and groupId arguments apply as direct conditions
        /// on R3_CONTACTS.
        /// </summary>
        public DataTable GetCustomers(FbTransaction trans, string field, string keyword, int groupId, bool showArchival, int canvasserId, bool purchaser, bool deliverer, bool showPhones, bool showEmails)
        {
            return GetCustomers(trans, field, keyword, groupId, showArchival, canvasserId, purchaser, deliverer, showPhones, showEmails, false, false);
        }
        /// <summary>
        /// Builds one SELECT over R3_CONTACTS joined to GM_KONTRAHENCI and returns it sorted by
        /// SHORT_NAME. Each filter is a string that stays empty unless its condition holds, and is
        /// then dropped into the WHERE clause, so an unused filter leaves only extra spaces.
        /// Because the join to GM_KONTRAHENCI is inner, a contact with no GM_KONTRAHENCI row never
        /// appears. Only rows with C.ID &gt; 0 and CONTACT_TYPE 0 are listed.
        /// </summary>
        public DataTable GetCustomers(FbTransaction trans, string field, string keyword, int groupId, bool showArchival, int canvasserId, bool purchaser, bool deliverer, bool showPhones, bool showEmails, bool showSmTradeDeliverers, bool showSmTradeSubcontractors)
        {
            // A null trans means this call owns its work: it opens the "company" connection and a
            // read-only transaction, and the finally block commits and closes them.
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                // With a caller's transaction the query runs on that transaction's connection;
                // SqlConn and SqlTran now point at the caller's objects, and the finally block
                // leaves them open.
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGroup = "";
                string sqlKeyword = "";
                string sqlActive = "";
                string sqlCanvasser = "";
                // These defaults keep the column list the same shape when phones or e-mails are
                // not wanted, so the result always has NUMER_TELEFONU and EMAIL columns, filled
                // with empty strings here. Each fragment ends with its own comma and space because
                // it is spliced in just before C.C_IDENT.
                string sqlPhone = "'' NUMER_TELEFONU, ";
                string sqlEmail = "'' EMAIL, ";
                // With showPhones, a correlated subquery uses Firebird's LIST to join all of the
                // contact's numbers of TYPE_ID 1 into one comma-separated string. This is the type
                // InsertCustomer writes for its phone argument. A contact with no such number gets
                // NULL.
                if (showPhones) sqlPhone = "(SELECT LIST(P.NUMBER, ', ') FROM R3_CONTACT_PHONES P WHERE P.CONTACT_ID = C.ID AND P.TYPE_ID = 1) NUMER_TELEFONU, ";
                // Same pattern for web addresses, taking TYPE_ID 4, which is the type
                // InsertCustomer writes for e-mail and GetFirstCustomerEmail reads.
                if (showEmails) sqlEmail = "(SELECT LIST(W.ADDRESS, ', ') FROM R3_CONTACT_WEB_ADDRESSES W WHERE W.CONTACT_ID = C.ID AND W.TYPE_ID = 4) EMAIL, ";
                string sqlType = "";
                // There are two filtering modes. Without either SmTrade flag, purchaser and
                // deliverer pick the role columns and groupId > 0 adds a C.GROUP_ID condition.
                // With either flag set, membership in groupId through R3_CONTACTS_GROUPS_RELATIONS
                // replaces all of those, and purchaser, deliverer and the GROUP_ID column are
                // ignored.
                if (!showSmTradeDeliverers && !showSmTradeSubcontractors)
                {
                    // purchaser true with deliverer false gives only purchasers; both true gives
                    // contacts with either role; only deliverer gives deliverers. When both are
                    // false no role filter is added, so every role is listed.
                    if (purchaser && !deliverer) sqlType = "AND C.PURCHASER = 1";
                    else if (purchaser && deliverer) sqlType = "AND (C.PURCHASER = 1 OR C.DELIVERER = 1)";
                    else if (!purchaser && deliverer) sqlType = "AND C.DELIVERER = 1";
                    // A groupId of 0 or below means no group filter. For example, 12 appends " AND
                    // C.GROUP_ID = 12".
                    if (groupId > 0)
                    {
                        sqlGroup = " AND C.GROUP_ID = " + groupId;
                    }
                }
                else
                {
                    // In this branch groupId is used even when it is 0 or negative, and it then
                    // matches only relation rows holding exactly that GROUP_ID.
                    sqlType = string.Format("AND C.ID IN (SELECT GR.CONTACT_ID FROM R3_CONTACTS_GROUPS_RELATIONS GR WHERE GR.GROUP_ID = {0} )", groupId);
                }
                // An empty keyword adds no search filter. A null keyword is not equal to
                // string.Empty, so it reaches ToUpper and throws NullReferenceException; callers
                // must pass an empty string, not null.
                if (keyword != string.Empty)
                {
                    // field is inserted as given, as an SQL expression. keyword is upper-cased and
                    // its single quotes are doubled, which is how a quote is written inside an SQL
                    // string literal. For example, field "C.SHORT_NAME" with keyword "ab'c" gives
                    // "AND UPPER(C.SHORT_NAME) LIKE '%AB''C%'", a case-insensitive contains match.
                    sqlKeyword = string.Format("AND UPPER({0}) LIKE '%{1}%'", field, keyword.ToUpper().Replace("'", "''")); ;
                }
                // Rows whose ARCHIWALNY is other than 0 are left out unless showArchival is true.
                if (!showArchival) sqlActive = "AND C.ARCHIWALNY = 0";
                // canvasserId -1 means any. Any other value keeps only customers whose
                // K.AKWIZYTORD equals it, for example an ID returned by GetCanvassers.
                if (canvasserId != -1) sqlCanvasser = string.Format("AND K.AKWIZYTORD = {0}", canvasserId);
                // The placeholders map as follows: {0} keyword, {1} group, {2} ARCHIWALNY, {3}
                // AKWIZYTORD, {4} the role or relation filter, and {5} and {6} the phone and
                // e-mail columns. The LEFT JOINs keep customers with no matching AKWIZYTORD
                // contact or SPOSOB_ZAP row, giving NULL in AKWIZYTOR and SPOSOB_ZAPLATY.
                string sqlSelect = String.Format(
                   "SELECT " +
                   "C.ARCHIWALNY, " +
                   "C.HO_EFAKTURA, " +
                   "C.HO_OD_DATY, " +
                   "C.ID, " +
                   "C.SHORT_NAME, " +
                   "C.FULL_NAME, " +
                   "C.PLACE, " +
                   "C.TAXID, " +
                   "C.ZIPCODE, " +
                   "{5}{6}" +
                   "C.C_IDENT, " +
                   "C.C_DATE, " +
                   "C.M_IDENT, " +
                   "C.M_DATE, " +
                   "CA.FULL_NAME AKWIZYTOR, " +
                   "SZ.NAZWA SPOSOB_ZAPLATY, " +
                   "K.SPOSOB_ZAP, " +
                   "K.BLOKADA, K.BLOKADA_POWOD, " +
                   "K.PVAT " +
                   "FROM " +
                   "R3_CONTACTS C " +
                   "JOIN GM_KONTRAHENCI K ON K.IDK = C.ID " +
                   "LEFT JOIN R3_CONTACTS CA ON " +
                   " K.AKWIZYTORD = CA.ID " +
                   "LEFT JOIN GM_SPOSOBY_ZAP SZ ON " +
                   "SZ.ID = K.SPOSOB_ZAP " +
                   "WHERE C.ID > 0 AND C.CONTACT_TYPE=0 {4} {0} " +
                   "{1} {2} {3} " +
                   "ORDER BY C.SHORT_NAME ", sqlKeyword, sqlGroup, sqlActive, sqlCanvasser, sqlType, sqlPhone, sqlEmail);
                // The finally block still runs after this return, so an owned transaction is
                // committed and closed only after the helper has produced the DataTable.
                return Helpers.ExecuteSqlDT(this, sqlSelect);

            }
            finally
            {
                // Only a transaction opened by this call is ended here; a caller's trans is left
                // open for the caller to finish.
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Lists contacts that belong to any of the given groups and have a phone of phoneTypeId,
        /// one row per contact and number. It produces the same statement as
        /// GetCustomerPhones(trans, int[], typeId).
        /// </summary>
        public DataTable GetCustomers(FbTransaction trans, int[] extGroupIds, int phoneTypeId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }
            
            try
            {
                // The list is seeded with -1 so the IN clause is never empty. For example, {5, 7}
                // gives "-1,5,7," and then "-1,5,7" after TrimEnd; an empty array gives "-1". A
                // null array makes the foreach throw.
                string inGroup = "-1,";
                foreach (int i in extGroupIds)
                    inGroup += i.ToString() + ",";
                inGroup = inGroup.TrimEnd(',');
                // GROUP BY on every selected column collapses the duplicates that arise when a
                // contact sits in several of the listed groups. Without it, a contact in groups 5
                // and 7 would come back twice for each number.
                string sqlSelect = string.Format("SELECT " +
                    "    C.ID, " +
                    "    C.SHORT_NAME, " +
                    "    P.NUMBER " +
                    "FROM " +
                    "    R3_CONTACTS C " +
                    "    JOIN R3_CONTACTS_GROUPS_RELATIONS GR ON GR.CONTACT_ID = C.ID " +
                    "    JOIN R3_CONTACT_PHONES P ON P.CONTACT_ID = C.ID " +
                    "WHERE " +
                    "    GR.GROUP_ID IN ({0}) AND P.TYPE_ID = {1} " +
                    "GROUP BY " +
                    "    C.ID, " +
                    "    C.SHORT_NAME, " +
                    "    P.NUMBER ", inGroup, phoneTypeId);
                return Helpers.ExecuteSqlDT(this, sqlSelect);

            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Returns rows of R3_CONTACT_GROUPS sorted by NAME. parentId -1 returns all groups; any
        /// other value returns only the direct children of that parent.
        /// </summary>
        public DataTable GetGroups(FbTransaction trans, int parentId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlParentId = "";
                // For example, parentId 3 appends "AND ID_PARENT = 3". A parentId of 0 is also a
                // real filter; only -1 disables it.
                if (parentId != -1) sqlParentId = String.Format("AND ID_PARENT = {0}", parentId);
                // WHERE 1=1 lets the optional clause start with AND whether or not it is present.
                string sqlSelect = String.Format(
                    "SELECT " +
                    "ID, " +
                    "ID_PARENT, " +
                    "NAME " +
                    "FROM " +
                    "R3_CONTACT_GROUPS " +
                    "WHERE 1=1 {0} " +
                    "ORDER BY NAME ", sqlParentId);
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Same shape as GetGroups, but reads R3_CONTACT_EXT_GROUPS. As there, parentId -1 means no
        /// parent filter and the result is ordered by NAME.
        /// </summary>
        public DataTable GetExtGroups(FbTransaction trans, int parentId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlParentId = "";
                if (parentId != -1) sqlParentId = String.Format("AND ID_PARENT = {0}", parentId);
                string sqlSelect = String.Format(
                    "SELECT " +
                    "ID, " +
                    "ID_PARENT, " +
                    "NAME " +
                    "FROM " +
                    "R3_CONTACT_EXT_GROUPS " +
                    "WHERE 1=1 {0} " +
                    "ORDER BY NAME ", sqlParentId);
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Returns one detail row for contact id, or null when no contact has that id. Every join
        /// is LEFT, so a contact with no firms row, group, GM_KONTRAHENCI row, AKWIZYTORD contact
        /// or description still comes back, with NULL in those columns.
        /// </summary>
        public DataRow GetCustomerDetails(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                // The address columns here are the copies held on R3_CONTACTS. ADDRESS_ID is
                // returned so the separate R3_CONTACT_ADDRESSES row can be fetched with
                // GetCustomerAddress. UWAGI is the CONTENT of the R3_DESCRIPTIONS row that
                // DESCRIPTION_ID points to.
                string sqlGet = String.Format(
                    "SELECT " +
                    "C.C_DATE, " +
                    "C.SHORT_NAME, " +
                    "C.FULL_NAME, " +
                    "C.TAXID, " +
                    "CF.REGON, " +
                    "CF.PURCHASER_ACCOUNT, " +
                    "C.CURRENCY_CODE, " +
                    "C.EU_CODE, " +
                    "C.GROUP_ID, " +
                    "CG.ID_PARENT, " +
                    "CG.NAME GROUP_NAME, " +
                    "C.ADDRESS_ID, " +
                    "C.STREET, " +
                    "C.BUILDING_NUMBER, " +
                    "C.APARTMENT_NUMBER, " +
                    "C.PLACE, " +
                    "C.ZIPCODE, " +
                    "C.COUNTRY, C.POCZTA, " +
                    "C.GUID, " +
                    "K.RCENY, " +
                    "K.RRABAT, " +
                    "K.AKWIZYTORD, " +
                    "CA.FULL_NAME AKWIZYTOR, " +
                    "K.SPOSOB_ZAP, " +
                    "K.PVAT, " +
                    "K.BLOKADA, K.BLOKADA_POWOD, " +
                    "DS.CONTENT UWAGI " +
                    "FROM " +
                    " R3_CONTACTS C " +
                    "LEFT JOIN R3_CONTACTS_FIRMS CF ON " +
                    "C.ID = CF.CONTACT_ID " +
                    "LEFT JOIN R3_CONTACT_GROUPS CG ON C.GROUP_ID = CG.ID " +
                    "LEFT JOIN GM_KONTRAHENCI K ON " +
                    "C.ID = K.IDK " +
                    "LEFT JOIN R3_CONTACTS CA ON " +
                    "CA.ID = K.AKWIZYTORD " +
                    "LEFT JOIN R3_DESCRIPTIONS DS ON " +
                    "DS.ID = C.DESCRIPTION_ID " +
                    "WHERE " +
                    " C.ID = {0}", id);

                DataTable dt = Helpers.ExecuteSqlDT(this, sqlGet);
                // If the joins ever produced several rows for one id, only the first is returned.
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Runs nearly the same query as GetCustomerDetails but returns the whole DataTable, which
        /// is empty when id is unknown. Its column list lacks C.EU_CODE and C.POCZTA, so code that
        /// switches between the two methods must not read those columns from this one.
        /// </summary>
        public DataTable GetCustomerDetailsDataTable(FbTransaction trans, int id)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGet = String.Format(
                    "SELECT " +
                    "C.C_DATE, " +
                    "C.SHORT_NAME, " +
                    "C.FULL_NAME, " +
                    "C.TAXID, " +
                    "CF.REGON, " +
                    "CF.PURCHASER_ACCOUNT, " +
                    "C.CURRENCY_CODE, " +
                    "C.GROUP_ID, " +
                    "CG.ID_PARENT, " +
                    "CG.NAME GROUP_NAME, " +
                    "C.ADDRESS_ID, " +
                    "C.STREET, " +
                    "C.BUILDING_NUMBER, " +
                    "C.APARTMENT_NUMBER, " +
                    "C.PLACE, " +
                    "C.ZIPCODE, " +
                    "C.COUNTRY, " +
                    "C.GUID, " +
                    "K.RCENY, " +
                    "K.RRABAT, " +
                    "K.AKWIZYTORD, " +
                    "CA.FULL_NAME AKWIZYTOR, " +
                    "K.SPOSOB_ZAP, " +
                    "K.PVAT, " +
                    "K.BLOKADA, K.BLOKADA_POWOD, " +
                    "DS.CONTENT UWAGI " +
                    "FROM " +
                    " R3_CONTACTS C " +
                    "LEFT JOIN R3_CONTACTS_FIRMS CF ON " +
                    "C.ID = CF.CONTACT_ID " +
                    "LEFT JOIN R3_CONTACT_GROUPS CG ON C.GROUP_ID = CG.ID " +
                    "LEFT JOIN GM_KONTRAHENCI K ON " +
                    "C.ID = K.IDK " +
                    "LEFT JOIN R3_CONTACTS CA ON " +
                    "CA.ID = K.AKWIZYTORD " +
                    "LEFT JOIN R3_DESCRIPTIONS DS ON " +
                    "DS.ID = C.DESCRIPTION_ID " +
                    "WHERE " +
                    " C.ID = {0}", id);
                return Helpers.ExecuteSqlDT(this, sqlGet);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Reads one address by its own ID rather than by contact, and returns null when none
        /// matches.
        /// </summary>
        public DataRow GetCustomerAddress(FbTransaction trans, int addressId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGet = String.Format("SELECT ID, STREET, BUILDING_NUMBER, APARTMENT_NUMBER, PLACE, ZIPCODE, COUNTRY FROM R3_CONTACT_ADDRESSES WHERE ID = {0} ", addressId);

                DataTable dt = Helpers.ExecuteSqlDT(this, sqlGet);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }
        /// <summary>
        /// Returns every address of the contact, each with the NAME of its R3_EXT_TYPES type as
        /// TYP. The join is inner, so an address whose TYPE_ID has no R3_EXT_TYPES row is left out.
        /// No ORDER BY is given, so row order is not fixed.
        /// </summary>
        public DataTable GetCustomerAddresses(FbTransaction trans, int customerId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlSelect = String.Format(
                    "SELECT " +
                    "A.ID, A.STREET, A.BUILDING_NUMBER, A.APARTMENT_NUMBER, " +
                    "A.PLACE, A.ZIPCODE, A.POCZTA, A.COUNTRY, T.NAME TYP, A.GLN " +
                    "FROM " +
                    "R3_CONTACT_ADDRESSES A " +
                    "JOIN R3_EXT_TYPES T ON " +
                    "T.ID = A.TYPE_ID " +
                    "WHERE " +
                    "A.CONTACT_ID = {0} ", customerId);
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Returns the contact's address with the lowest ID, or null if it has none. FIRST 1
        /// together with ORDER BY ID makes the choice repeatable from call to call.
        /// </summary>
        public DataRow GetFirstCustomerAddress(FbTransaction trans, int customerId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGet = String.Format("SELECT FIRST 1 ID, STREET, BUILDING_NUMBER, APARTMENT_NUMBER, PLACE, ZIPCODE, COUNTRY FROM R3_CONTACT_ADDRESSES WHERE CONTACT_ID = {0} ORDER BY ID", customerId);

                DataTable dt = Helpers.ExecuteSqlDT(this, sqlGet);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Returns the lowest-ID phone of the given type for the contact, or null. FIRST 1 is
        /// Firebird's row limit, so at most one row is read.
        /// </summary>
        public DataRow GetFirstCustomerPhone(FbTransaction trans, int customerId, int phoneType)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGet = String.Format("SELECT FIRST 1 ID, NUMBER FROM R3_CONTACT_PHONES WHERE CONTACT_ID = {0} AND TYPE_ID = {1}ORDER BY ID", customerId, phoneType);

                DataTable dt = Helpers.ExecuteSqlDT(this, sqlGet);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }
        /// <summary>
        /// Returns all of the contact's phones of every type, ordered by ID, with the R3_EXT_TYPES
        /// NAME as PHONE_TYPE. Phones whose type is missing from R3_EXT_TYPES drop out through the
        /// inner join.
        /// </summary>
        public DataTable GetCustomerPhones(FbTransaction trans, int customerId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlSelect = String.Format(
                    "SELECT " +
                    "CP.ID, CP.NUMBER PHONE_NUMBER, T.NAME PHONE_TYPE " +
                    "FROM " +
                    "R3_CONTACT_PHONES CP " +
                    "INNER JOIN R3_EXT_TYPES T ON " +
                    "T.ID = CP.TYPE_ID " +
                    "WHERE " +
                    "CP.CONTACT_ID = {0} ORDER BY CP.ID", customerId);
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }
        /// <summary>
        /// Returns only the distinct numbers of one type: GROUP BY NUMBER merges two rows that hold
        /// the same number into one, and the single PHONE_NUMBER column carries no row ID.
        /// </summary>
        public DataTable GetCustomerPhones(FbTransaction trans, int customerId, int typeId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlSelect = String.Format(
                    "SELECT " +
                    "CP.NUMBER PHONE_NUMBER " +
                    "FROM " +
                    "R3_CONTACT_PHONES CP " +
                    "INNER JOIN R3_EXT_TYPES T ON " +
                    "T.ID = CP.TYPE_ID " +
                    "WHERE " +
                    "CP.CONTACT_ID = {0} AND  CP.TYPE_ID = {1} " +
                    "GROUP BY CP.NUMBER", customerId, typeId);
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Lists the contact's web addresses sorted by ADDRESS. typeId -1 returns every type; any
        /// other value returns only that TYPE_ID. DEFAULT_ADDRESS is included so callers can see
        /// which row GetDefaultCustomerEmail would pick.
        /// </summary>
        public DataTable GetCustomerEmails(FbTransaction trans, int customerId, int typeId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlType = "";
                if (typeId != -1) sqlType = String.Format("AND CP.TYPE_ID = {0}", typeId);
                string sqlSelect = String.Format(
                    "SELECT " +
                    "CP.ID, CP.ADDRESS, CP.DEFAULT_ADDRESS " +
                    "FROM " +
                    "R3_CONTACT_WEB_ADDRESSES CP " +
                    "INNER JOIN R3_EXT_TYPES T ON " +
                    "T.ID = CP.TYPE_ID " +
                    "WHERE " +
                    "CP.CONTACT_ID = {0} {1} ORDER BY CP.ADDRESS", customerId, sqlType);
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Same statement as the int[] overload of GetCustomers, with customerExtGroupIds seeded by
        /// -1 in the same way. An empty array therefore becomes IN (-1) and matches only relations
        /// with GROUP_ID -1.
        /// </summary>
        public DataTable GetCustomerPhones(FbTransaction trans, int[] customerExtGroupIds, int typeId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string inGroup="-1,";
                foreach (int i in customerExtGroupIds)
                    inGroup += i.ToString() + ",";
                inGroup = inGroup.TrimEnd(',');
                string sqlSelect = string.Format("SELECT " +
                    "    C.ID, " +
                    "    C.SHORT_NAME, " +
                    "    P.NUMBER " +
                    "FROM " +
                    "    R3_CONTACTS C " +
                    "    JOIN R3_CONTACTS_GROUPS_RELATIONS GR ON GR.CONTACT_ID = C.ID " +
                    "    JOIN R3_CONTACT_PHONES P ON P.CONTACT_ID = C.ID " +
                    "WHERE " +
                    "    GR.GROUP_ID IN ({0}) AND P.TYPE_ID = {1} " +
                    "GROUP BY " +
                    "    C.ID, " +
                    "    C.SHORT_NAME, " +
                    "    P.NUMBER ", inGroup, typeId);
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }
        /// <summary>
        /// Returns the lowest-ID web address of TYPE_ID 4 for the contact, or null. DEFAULT_ADDRESS
        /// is ignored here.
        /// </summary>
        public DataRow GetFirstCustomerEmail(FbTransaction trans, int customerId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGet = String.Format("SELECT FIRST 1 ID, ADDRESS FROM R3_CONTACT_WEB_ADDRESSES WHERE CONTACT_ID = {0} AND TYPE_ID = 4 ORDER BY ID", customerId);

                DataTable dt = Helpers.ExecuteSqlDT(this, sqlGet);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }
        /// <summary>
        /// Like GetFirstCustomerEmail, but only among rows with DEFAULT_ADDRESS = 1. When no row is
        /// flagged it returns null rather than falling back to another address. When several rows
        /// are flagged, the lowest ID wins.
        /// </summary>
        public DataRow GetDefaultCustomerEmail(FbTransaction trans, int customerId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGet = String.Format("SELECT FIRST 1 ID, ADDRESS FROM R3_CONTACT_WEB_ADDRESSES WHERE CONTACT_ID = {0} AND TYPE_ID = 4 AND DEFAULT_ADDRESS = 1 ORDER BY ID", customerId);

                DataTable dt = Helpers.ExecuteSqlDT(this, sqlGet);
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Creates a customer and its side rows in one transaction and returns the new contact ID.
        /// First it reserves the ID, then inserts into R3_CONTACTS, GM_KONTRAHENCI and
        /// R3_CONTACTS_FIRMS. Next it inserts the address and points ADDRESS_ID at it, then adds
        /// phone, fax and e-mail rows only when those strings are non-empty. The address fields are
        /// written both to R3_CONTACTS and to the new R3_CONTACT_ADDRESSES row.
        /// </summary>
        public int InsertCustomer(FbTransaction trans, string shortName, string fullName, string taxid, string regon, string defaultCurrencyCode, string euCode, int groupId, int canvasserId, int paymentKindId, string street, string apartmentNo, string buildingNo, string zipcode, string place, string country, string phone, string fax, string email, string userName)
        {
            // -1 marks an ID not yet taken from its generator. custId stays -1 if the generator
            // query returns no row.
            int custId = -1;
            int addressId = -1;
            int phoneId = -1;
            int webAddressId = -1;
            int firmId = -1;
            // No account number is taken as an argument, so PURCHASER_ACCOUNT starts as an empty
            // string. UpdateCustomer can set it later.
            string accountNo = "";

            if (trans == null)
            {
                base.Open("company");
                // Write with NoWait: a lock conflict with another transaction raises an error at
                // once instead of waiting.
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }
            try
            {
                // GEN_ID(..., 1) advances the generator and returns the new value. rdb$database
                // has exactly one row, so this select yields that single value. Taking the ID
                // first lets every later row refer to custId.
                DataTable dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACTS_ID_GEN, 1) FROM rdb$database;");
                if (dt.Rows.Count > 0)
                {
                    custId = Convert.ToInt32(dt.Rows[0][0]);
                }
                // string.Format is given no arguments, so the text passes through unchanged. A
                // literal brace added to the text would make Format throw FormatException.
                string sqlStatement = string.Format(
                        "INSERT INTO R3_CONTACTS " +
                        "(ID," +
                        "SHORT_NAME," +
                        "FULL_NAME," +
                        "CONTACT_TYPE," +
                        "TAXID," +
                        "PURCHASER," +
                        "STREET," +
                        "PLACE," +
                        "COUNTRY," +
                        "BUILDING_NUMBER," +
                        "APARTMENT_NUMBER," +
                        "ZIPCODE," +
                        "GROUP_ID," +
                        "CURRENCY_CODE," +
                        "EU_CODE," +
                        " C_DATE," +
                        "C_IDENT)" +
                        "VALUES(" +
                        "@ID," +
                        "@SHORT_NAME," +
                        "@FULL_NAME," +
                        "@CONTACT_TYPE," +
                        "@TAXID," +
                        "@PURCHASER," +
                        "@STREET," +
                        "@PLACE," +
                        "@COUNTRY," +
                        "@BUILDING_NUMBER," +
                        "@APARTMENT_NUMBER," +
                        "@ZIPCODE," +
                        "@GROUP_ID," +
                        "@CURRENCY_CODE," +
                        "@EU_CODE," +
                        " @C_DATE," +
                        "@C_IDENT" +
                        ")"
                    );
                // Values are bound by parameter name. A SortedList rejects a duplicate key with
                // ArgumentException, which is why each later statement starts a new list even
                // though names such as @ID repeat.
                SortedList sqlParametersCustomer = new SortedList();
                sqlParametersCustomer.Add("@ID", custId);
                sqlParametersCustomer.Add("@SHORT_NAME", shortName);
                sqlParametersCustomer.Add("@FULL_NAME", fullName);
                // CONTACT_TYPE 0 and PURCHASER 1 are the values GetCustomers filters on. Together
                // with the GM_KONTRAHENCI row inserted next, this lets the new customer appear in
                // that list when purchasers are requested.
                sqlParametersCustomer.Add("@CONTACT_TYPE", 0);
                sqlParametersCustomer.Add("@TAXID", taxid);
                sqlParametersCustomer.Add("@PURCHASER", 1);
                sqlParametersCustomer.Add("@STREET", street);
                sqlParametersCustomer.Add("@PLACE", place);
                sqlParametersCustomer.Add("@COUNTRY", country);
                sqlParametersCustomer.Add("@BUILDING_NUMBER", buildingNo);
                sqlParametersCustomer.Add("@APARTMENT_NUMBER", apartmentNo);
                sqlParametersCustomer.Add("@ZIPCODE", zipcode);
                sqlParametersCustomer.Add("@GROUP_ID", groupId);
                sqlParametersCustomer.Add("@CURRENCY_CODE", defaultCurrencyCode);
                sqlParametersCustomer.Add("@EU_CODE", euCode);
                // C_DATE takes this machine's local clock at the moment the parameters are built.
                sqlParametersCustomer.Add("@C_DATE", DateTime.Now);
                sqlParametersCustomer.Add("@C_IDENT", userName);
                Helpers.ExecuteSql(this, sqlStatement, sqlParametersCustomer);

                // tworze wpis na GM_KONTRAHENCI (akwizytor i sposob zaplaty)
                sqlParametersCustomer = new SortedList();
                sqlParametersCustomer.Add("@IDK", custId);
                // A canvasserId or paymentKindId of -1 is written as NULL. The cast to object lets
                // the int branch and the DBNull.Value branch share one type.
                sqlParametersCustomer.Add("@AKWIZYTORD", canvasserId != -1 ? (object)canvasserId : DBNull.Value);
                sqlParametersCustomer.Add("@SPOSOB_ZAP", paymentKindId != -1 ? (object)paymentKindId : DBNull.Value);
                Helpers.ExecuteSql(this, "INSERT INTO GM_KONTRAHENCI (IDK, AKWIZYTORD, SPOSOB_ZAP) VALUES (@IDK, @AKWIZYTORD, @SPOSOB_ZAP)", sqlParametersCustomer);

                // tworze wpis na R3_CONTACTS_FIRMS
                dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACTS_FIRMS_ID_GEN, 1) FROM rdb$database;");
                // firmId comes from its own generator. The R3_CONTACTS_FIRMS row is tied to the
                // contact by CONTACT_ID, which is the key UpdateCustomer uses to update it.
                if (dt.Rows.Count > 0)
                {
                    firmId = Convert.ToInt32(dt.Rows[0][0]);
                }
                //insert contact firms
                string sqlFirms = "INSERT INTO R3_CONTACTS_FIRMS (ID, CONTACT_ID, PURCHASER_ACCOUNT, REGON)" +
                    "VALUES(@ID, @CONTACT_ID," +
                    "@PURCHASER_ACCOUNT, @REGON)";
                sqlParametersCustomer = new SortedList();
                sqlParametersCustomer.Add("@ID", firmId);
                sqlParametersCustomer.Add("@CONTACT_ID", custId);
                sqlParametersCustomer.Add("@PURCHASER_ACCOUNT", accountNo);
                sqlParametersCustomer.Add("@REGON", regon);
                Helpers.ExecuteSql(this, sqlFirms, sqlParametersCustomer);

                //insert adress
                dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACT_ADDRESSES_ID_GEN, 1) FROM rdb$database");
                if (dt.Rows.Count > 0)
                {
                    addressId = Convert.ToInt32(dt.Rows[0][0]);
                }
                string sqlDelivery = string.Format(
                        "INSERT INTO R3_CONTACT_ADDRESSES " +
                        "(ID," +
                        "STREET," +
                        "BUILDING_NUMBER," +
                        "APARTMENT_NUMBER," +
                        "ZIPCODE," +
                        "TYPE_ID," +
                        "CONTACT_ID," +
                        "PLACE," +
                        "COUNTRY)" +
                        "VALUES(" +
                        "@ID," +
                        "@STREET," +
                        "@BUILDING_NUMBER," +
                        "@APARTMENT_NUMBER," +
                        "@ZIPCODE," +
                        "@TYPE_ID," +
                        "@CONTACT_ID," +
                        "@PLACE," +
                        "@COUNTRY" +
                        ")"
                    );
                sqlParametersCustomer = new SortedList();
                sqlParametersCustomer.Add("@ID", addressId);
                sqlParametersCustomer.Add("@STREET", street);
                sqlParametersCustomer.Add("@BUILDING_NUMBER", buildingNo);
                sqlParametersCustomer.Add("@APARTMENT_NUMBER", apartmentNo);
                sqlParametersCustomer.Add("@ZIPCODE", zipcode);
                // The new address is stored with TYPE_ID 3; GetCustomerAddresses shows the
                // R3_EXT_TYPES NAME for that type as TYP.
                sqlParametersCustomer.Add("@TYPE_ID", 3);
                sqlParametersCustomer.Add("@CONTACT_ID", custId);
                sqlParametersCustomer.Add("@PLACE", place);
                sqlParametersCustomer.Add("@COUNTRY", country);
                Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);


                // The contact row was written before the address ID existed, so ADDRESS_ID is set
                // by this second statement. The values are already in the text, so the parameter
                // list is null. For example, addressId 40 and custId 17 give "UPDATE R3_CONTACTS
                // SET ADDRESS_ID = 40 WHERE ID = 17".
                sqlDelivery = string.Format("UPDATE R3_CONTACTS SET ADDRESS_ID = {0} WHERE ID = {1}", addressId, custId);
                Helpers.ExecuteSql(this, sqlDelivery, null);

                //insert phone
                if (phone != string.Empty)
                {
                    // Only an exact empty string skips the phone. null is not equal to
                    // string.Empty, so it goes on to the insert.
                    dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACT_PHONES_ID_GEN, 1) FROM RDB$DATABASE");
                    if (dt.Rows.Count > 0)
                    {
                        phoneId = Convert.ToInt32(dt.Rows[0][0]);
                    }
                    sqlDelivery = string.Format(
                        "INSERT INTO R3_CONTACT_PHONES " +
                        "(ID," +
                        "NUMBER," +
                        "TYPE_ID," +
                        "CONTACT_ID)" +
                        "VALUES(" +
                        "@ID," +
                        "@NUMBER," +
                        "@TYPE_ID," +
                        "@CONTACT_ID" +
                        ")"
                    );
                    sqlParametersCustomer = new SortedList();
                    sqlParametersCustomer.Add("@ID", phoneId);
                    sqlParametersCustomer.Add("@NUMBER", phone);
                    // Phone numbers get TYPE_ID 1 and fax numbers TYPE_ID 2 in the same table.
                    // GetCustomers and GetFirstCustomerPhone tell them apart by this value.
                    sqlParametersCustomer.Add("@TYPE_ID", 1);
                    sqlParametersCustomer.Add("@CONTACT_ID", custId);
                    Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                }

                //insert fax
                if (fax != string.Empty)
                {
                    // The fax draws a fresh value from the same R3_CONTACT_PHONES generator. Phone
                    // and fax rows therefore get different IDs even though the phoneId variable is
                    // reused for both.
                    dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACT_PHONES_ID_GEN, 1) FROM RDB$DATABASE");
                    if (dt.Rows.Count > 0)
                    {
                        phoneId = Convert.ToInt32(dt.Rows[0][0]);
                    }
                    sqlDelivery = string.Format(
                        "INSERT INTO R3_CONTACT_PHONES " +
                        "(ID," +
                        "NUMBER," +
                        "TYPE_ID," +
                        "CONTACT_ID)" +
                        "VALUES(" +
                        "@ID," +
                        "@NUMBER," +
                        "@TYPE_ID," +
                        "@CONTACT_ID" +
                        ")"
                    );
                    sqlParametersCustomer = new SortedList();
                    sqlParametersCustomer.Add("@ID", phoneId);
                    sqlParametersCustomer.Add("@NUMBER", fax);
                    sqlParametersCustomer.Add("@TYPE_ID", 2);
                    sqlParametersCustomer.Add("@CONTACT_ID", custId);
                    Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                }

                //insert email
                if (email != string.Empty)
                {
                    // The e-mail is stored as TYPE_ID 4 with DEFAULT_ADDRESS 1, so both
                    // GetFirstCustomerEmail and GetDefaultCustomerEmail can find it.
                    dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACT_WEB_ADDRESSES_ID_GEN, 1) FROM rdb$database");
                    if (dt.Rows.Count > 0)
                    {
                        webAddressId = Convert.ToInt32(dt.Rows[0][0]);
                    }
                    sqlDelivery = string.Format(
                        "INSERT INTO R3_CONTACT_WEB_ADDRESSES " +
                        "(ID," +
                        "ADDRESS," +
                        "DEFAULT_ADDRESS," +
                        "TYPE_ID," +
                        "CONTACT_ID)" +
                        "VALUES(" +
                        "@ID," +
                        "@ADDRESS," +
                        "@DEFAULT_ADDRESS," +
                        "@TYPE_ID," +
                        "@CONTACT_ID" +
                        ")"
                    );
                    sqlParametersCustomer = new SortedList();
                    sqlParametersCustomer.Add("@ID", webAddressId);
                    sqlParametersCustomer.Add("@ADDRESS", email);
                    sqlParametersCustomer.Add("@DEFAULT_ADDRESS", 1);
                    sqlParametersCustomer.Add("@TYPE_ID", 4);
                    sqlParametersCustomer.Add("@CONTACT_ID", custId);
                    Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                }

            }
            catch
            {
                // Only a transaction owned by this call is rolled back. The bare throw then passes
                // the original exception, with its stack trace, to the caller.
                if (trans == null) base.RollbackTransaction();
                throw;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
            // Reached only when no exception escaped; the caller receives the contact ID taken
            // from the generator.
            return custId;
        }


        /// <summary>
        /// Rewrites a customer's main data under one transaction. phoneId, faxId and emailId are
        /// the IDs of existing rows, or -1 when there is none. Together with the new strings they
        /// choose, for each item, whether to insert, update, delete or do nothing. addressId names
        /// the R3_CONTACT_ADDRESSES row to overwrite. GM_KONTRAHENCI is not touched, so AKWIZYTORD
        /// and SPOSOB_ZAP keep their values.
        /// </summary>
        public void UpdateCustomer(FbTransaction trans, int id, int addressId, int phoneId, int faxId, int emailId, string shortName, string fullName, string taxid, string regon, string accountNo, string defaultCurrencyCode, string euCode, int groupId, string street, string apartmentNo, string buildingNo, string zipcode, string place, string country, string phone, string fax, string email, string userName)
        {
            // Holds the generator results for the inserts below.
            DataTable dt;
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }
            try
            {
                // C_DATE and C_IDENT keep what InsertCustomer wrote; this statement stamps M_DATE
                // and M_IDENT instead.
                string sqlStatement = string.Format(
                        "UPDATE R3_CONTACTS SET " +
                        "SHORT_NAME = @SHORT_NAME, " +
                        "FULL_NAME = @FULL_NAME, " +
                        "TAXID = @TAXID, " +
                        "STREET = @STREET, " +
                        "PLACE = @PLACE, " +
                        "COUNTRY = @COUNTRY, " +
                        "BUILDING_NUMBER = @BUILDING_NUMBER, " +
                        "APARTMENT_NUMBER = @APARTMENT_NUMBER, " +
                        "ZIPCODE = @ZIPCODE, " +
                        "GROUP_ID = @GROUP_ID, " +
                        "CURRENCY_CODE = @CURRENCY_CODE, " +
                        "EU_CODE = @EU_CODE, " +
                        "M_DATE = @M_DATE, " +
                        "M_IDENT = @M_IDENT " +
                        "WHERE " +
                        "ID = @ID"
                    );
                SortedList sqlParametersCustomer = new SortedList();
                sqlParametersCustomer.Add("@ID", id);
                sqlParametersCustomer.Add("@SHORT_NAME", shortName);
                sqlParametersCustomer.Add("@FULL_NAME", fullName);
                sqlParametersCustomer.Add("@TAXID", taxid);
                sqlParametersCustomer.Add("@STREET", street);
                sqlParametersCustomer.Add("@PLACE", place);
                sqlParametersCustomer.Add("@COUNTRY", country);
                sqlParametersCustomer.Add("@BUILDING_NUMBER", buildingNo);
                sqlParametersCustomer.Add("@APARTMENT_NUMBER", apartmentNo);
                sqlParametersCustomer.Add("@ZIPCODE", zipcode);
                sqlParametersCustomer.Add("@GROUP_ID", groupId);
                sqlParametersCustomer.Add("@CURRENCY_CODE", defaultCurrencyCode);
                sqlParametersCustomer.Add("@EU_CODE", euCode);
                sqlParametersCustomer.Add("@M_DATE", DateTime.Now);
                sqlParametersCustomer.Add("@M_IDENT", userName);
                Helpers.ExecuteSql(this, sqlStatement, sqlParametersCustomer);

                //update contact firms
                string sqlFirms = "UPDATE R3_CONTACTS_FIRMS SET PURCHASER_ACCOUNT = @PURCHASER_ACCOUNT, " +
                    "REGON = @REGON WHERE CONTACT_ID = @CONTACT_ID";
                // The R3_CONTACTS_FIRMS row is found by CONTACT_ID. If none exists, nothing is
                // updated and no row is created here.
                sqlParametersCustomer = new SortedList();
                sqlParametersCustomer.Add("@CONTACT_ID", id);
                sqlParametersCustomer.Add("@PURCHASER_ACCOUNT", accountNo);
                sqlParametersCustomer.Add("@REGON", regon);
                Helpers.ExecuteSql(this, sqlFirms, sqlParametersCustomer);

                //update the address
                string sqlDelivery = string.Format(
                        "UPDATE R3_CONTACT_ADDRESSES SET " +
                        "STREET = @STREET," +
                        "BUILDING_NUMBER = @BUILDING_NUMBER," +
                        "APARTMENT_NUMBER = @APARTMENT_NUMBER," +
                        "ZIPCODE = @ZIPCODE," +
                        "PLACE = @PLACE," +
                        "COUNTRY = @COUNTRY " +
                        "WHERE ID = @ID"
                    );
                // The address row is selected by addressId alone, not by contact. The caller must
                // therefore pass this customer's address for the R3_CONTACTS copy and the address
                // row to stay in step.
                sqlParametersCustomer = new SortedList();
                sqlParametersCustomer.Add("@ID", addressId);
                sqlParametersCustomer.Add("@STREET", street);
                sqlParametersCustomer.Add("@BUILDING_NUMBER", buildingNo);
                sqlParametersCustomer.Add("@APARTMENT_NUMBER", apartmentNo);
                sqlParametersCustomer.Add("@ZIPCODE", zipcode);
                sqlParametersCustomer.Add("@PLACE", place);
                sqlParametersCustomer.Add("@COUNTRY", country);
                Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);


                // Points the contact at the address row just overwritten, formatting both int IDs
                // into the text as InsertCustomer does.
                sqlDelivery = string.Format("UPDATE R3_CONTACTS SET ADDRESS_ID = {0} WHERE ID = {1}", addressId, id);
                Helpers.ExecuteSql(this, sqlDelivery, null);

                //insert/update/delete phone
                if (phone != string.Empty)
                {
                    // A non-empty phone with phoneId -1 takes a new generator value and is
                    // inserted as TYPE_ID 1. With a real phoneId, NUMBER is changed in place and
                    // TYPE_ID and CONTACT_ID stay as they were.
                    if (phoneId == -1)
                    {
                        dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACT_PHONES_ID_GEN, 1) FROM RDB$DATABASE");
                        if (dt.Rows.Count > 0)
                        {
                            phoneId = Convert.ToInt32(dt.Rows[0][0]);
                        }
                        sqlDelivery = string.Format(
                            "INSERT INTO R3_CONTACT_PHONES " +
                            "(ID," +
                            "NUMBER," +
                            "TYPE_ID," +
                            "CONTACT_ID)" +
                            "VALUES(" +
                            "@ID," +
                            "@NUMBER," +
                            "@TYPE_ID," +
                            "@CONTACT_ID" +
                            ")"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", phoneId);
                        sqlParametersCustomer.Add("@NUMBER", phone);
                        sqlParametersCustomer.Add("@TYPE_ID", 1);
                        sqlParametersCustomer.Add("@CONTACT_ID", id);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                    else
                    {
                        sqlDelivery = string.Format(
                            "UPDATE R3_CONTACT_PHONES SET " +
                            "NUMBER = @NUMBER " +
                            "WHERE ID = @ID"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", phoneId);
                        sqlParametersCustomer.Add("@NUMBER", phone);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                }
                else
                {
                    // An empty phone with an existing phoneId deletes that row; an empty phone
                    // with -1 does nothing.
                    if (phoneId != -1)
                    {
                        sqlDelivery = string.Format(
                            "DELETE FROM R3_CONTACT_PHONES WHERE ID = @ID"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", phoneId);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                }

                if (fax != string.Empty)
                {
                    // Same three-way handling as the phone, using faxId and TYPE_ID 2 for new
                    // rows.
                    if (faxId == -1)
                    {
                        dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACT_PHONES_ID_GEN, 1) FROM RDB$DATABASE");
                        if (dt.Rows.Count > 0)
                        {
                            faxId = Convert.ToInt32(dt.Rows[0][0]);
                        }
                        sqlDelivery = string.Format(
                            "INSERT INTO R3_CONTACT_PHONES " +
                            "(ID," +
                            "NUMBER," +
                            "TYPE_ID," +
                            "CONTACT_ID)" +
                            "VALUES(" +
                            "@ID," +
                            "@NUMBER," +
                            "@TYPE_ID," +
                            "@CONTACT_ID" +
                            ")"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", faxId);
                        sqlParametersCustomer.Add("@NUMBER", fax);
                        sqlParametersCustomer.Add("@TYPE_ID", 2);
                        sqlParametersCustomer.Add("@CONTACT_ID", id);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                    else
                    {
                        sqlDelivery = string.Format(
                            "UPDATE R3_CONTACT_PHONES SET " +
                            "NUMBER = @NUMBER " +
                            "WHERE ID = @ID"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", faxId);
                        sqlParametersCustomer.Add("@NUMBER", fax);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                }
                else
                {
                    // Clearing the fax removes its row, found by faxId alone.
                    if (faxId != -1)
                    {
                        sqlDelivery = string.Format(
                            "DELETE FROM R3_CONTACT_PHONES WHERE ID = @ID"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", faxId);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                }

                //insert/update/delete email
                if (email != string.Empty)
                {
                    // New rows are inserted with TYPE_ID 4 and DEFAULT_ADDRESS 1, as
                    // InsertCustomer does.
                    if (emailId == -1)
                    {
                        dt = Helpers.ExecuteSqlDT(this, "SELECT GEN_ID(R3_CONTACT_WEB_ADDRESSES_ID_GEN, 1) FROM rdb$database");
                        if (dt.Rows.Count > 0)
                        {
                            emailId = Convert.ToInt32(dt.Rows[0][0]);
                        }
                        sqlDelivery = string.Format(
                            "INSERT INTO R3_CONTACT_WEB_ADDRESSES " +
                            "(ID," +
                            "ADDRESS," +
                            "DEFAULT_ADDRESS," +
                            "TYPE_ID," +
                            "CONTACT_ID)" +
                            "VALUES(" +
                            "@ID," +
                            "@ADDRESS," +
                            "@DEFAULT_ADDRESS," +
                            "@TYPE_ID," +
                            "@CONTACT_ID" +
                            ")"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", emailId);
                        sqlParametersCustomer.Add("@ADDRESS", email);
                        sqlParametersCustomer.Add("@DEFAULT_ADDRESS", 1);
                        sqlParametersCustomer.Add("@TYPE_ID", 4);
                        sqlParametersCustomer.Add("@CONTACT_ID", id);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                    else
                    {
                        // The update also sets DEFAULT_ADDRESS to 1, so the edited address becomes
                        // flagged even if it was not flagged before.
                        sqlDelivery = string.Format(
                            "UPDATE R3_CONTACT_WEB_ADDRESSES SET " +
                            "ADDRESS = @ADDRESS," +
                            "DEFAULT_ADDRESS = @DEFAULT_ADDRESS " +
                            "WHERE ID = @ID"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", emailId);
                        sqlParametersCustomer.Add("@ADDRESS", email);
                        sqlParametersCustomer.Add("@DEFAULT_ADDRESS", 1);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                }
                else
                {
                    // Clearing the e-mail deletes only the row with emailId; the contact's other
                    // web addresses are untouched.
                    if (emailId != -1)
                    {
                        sqlDelivery = string.Format(
                            "DELETE FROM R3_CONTACT_WEB_ADDRESSES WHERE ID = @ID"
                        );
                        sqlParametersCustomer = new SortedList();
                        sqlParametersCustomer.Add("@ID", emailId);
                        Helpers.ExecuteSql(this, sqlDelivery, sqlParametersCustomer);
                    }
                }

            }
            catch
            {
                if (trans == null) base.RollbackTransaction();
                throw;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Returns ID and SHORT_NAME of contacts with CANVASSER = 1 and ARCHIWALNY = 0, sorted by
        /// name. GetCustomers joins K.AKWIZYTORD to R3_CONTACTS.ID, so these are the same kind of
        /// ID that its canvasserId filter and InsertCustomer's canvasserId expect.
        /// </summary>
        public DataTable GetCanvassers(FbTransaction trans)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {

                string sqlSelect = string.Format(
                    "SELECT " +
                    "ID, SHORT_NAME " +
                    "FROM " +
                    "R3_CONTACTS " +
                    "WHERE " +
                    "ARCHIWALNY = 0 " +
                    "AND CANVASSER = 1 " +
                    "ORDER BY SHORT_NAME "
                    );
                return Helpers.ExecuteSqlDT(this, sqlSelect);
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Keeps one TL_KONTRAHENCI row per customer, keyed by ID = customerId. UPDATE OR INSERT
        /// ... MATCHING (ID) updates the row with that ID if it exists and inserts it otherwise, so
        /// repeated calls overwrite rather than duplicate.
        /// </summary>
        public void InsertOrUpdateExtraData(FbTransaction trans, int customerId, int paymentMaxDays, string contractNo, string infoForLogistics)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {

                string updateSql = string.Format(
                    "UPDATE OR INSERT INTO TL_KONTRAHENCI (ID, FK_MAKS_ILOSC_DNI_PO_TERMINE, NUMER_UMOWY, UWAGI )" +
                    "VALUES(@ID, @FK_MAKS_ILOSC_DNI_PO_TERMINE, @NUMER_UMOWY, @UWAGI)" +
                    "MATCHING (ID)"
                 );

                SortedList pars = new SortedList();
                pars.Add("@ID", customerId);
                pars.Add("@UWAGI", infoForLogistics);
                pars.Add("@NUMER_UMOWY", contractNo);
                // paymentMaxDays -1 stores NULL. Any other value is stored as given, including 0;
                // for example, 30 stores 30.
                if (paymentMaxDays != -1)
                    pars.Add("@FK_MAKS_ILOSC_DNI_PO_TERMINE", paymentMaxDays);
                else
                    pars.Add("@FK_MAKS_ILOSC_DNI_PO_TERMINE", DBNull.Value);

                Helpers.ExecuteSql(this, updateSql, pars);

            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Returns GPS_LON and GPS_LAT for the given ID_ADRESU, or null when none is stored.
        /// </summary>
        public DataRow GetGpsLocation(FbTransaction trans, int addressId)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {
                string sqlGet = String.Format("SELECT GPS_LON, GPS_LAT FROM TL_LOKALIZACJE_GPS WHERE ID_ADRESU = {0} ", addressId);

                DataTable dt = Helpers.ExecuteSqlDT(this, sqlGet);
                // InsertOrUpdateGpsLocation keeps one row per ID_ADRESU; if several rows did
                // exist, the first one the database returns is used.
                if (dt.Rows.Count > 0) return dt.Rows[0];
                else return null;
            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }

        /// <summary>
        /// Upserts the point for addressId. MATCHING (ID_ADRESU) keeps one row per address, so a
        /// later call replaces the earlier coordinates. lon goes to GPS_LON and lat to GPS_LAT.
        /// </summary>
        public void InsertOrUpdateGpsLocation(FbTransaction trans, int addressId, double lon, double lat)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {

                string updateSql = string.Format(
                    "UPDATE OR INSERT INTO TL_LOKALIZACJE_GPS (ID_ADRESU, GPS_LON, GPS_LAT )" +
                    "VALUES(@ID_ADRESU, @GPS_LON, @GPS_LAT)" +
                    "MATCHING (ID_ADRESU)"
                 );

                SortedList pars = new SortedList();
                pars.Add("@ID_ADRESU", addressId);
                pars.Add("@GPS_LON", lon);
                pars.Add("@GPS_LAT", lat);

                Helpers.ExecuteSql(this, updateSql, pars);

            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }
        /// <summary>
        /// Sets the HO_EFAKTURA flag and its start date HO_OD_DATY, both of which GetCustomers
        /// returns in the customer list.
        /// </summary>
        public void SetEInvoice(FbTransaction trans, int customerId, bool eInvoice, DateTime fromDate)
        {
            if (trans == null)
            {
                base.Open("company");
                base.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait });
            }
            else
            {
                SqlConn = trans.Connection;
                SqlTran = trans;
            }

            try
            {

                
                // The verbatim string spans several lines; its newlines and indentation are only
                // whitespace to SQL. Format is given no arguments, so the text is returned
                // unchanged.
                string updateSql =
                    string.Format(@"UPDATE 
                        R3_CONTACTS 
                    SET 
                        HO_EFAKTURA = @HO_EFAKTURA, 
                        HO_OD_DATY = @HO_OD_DATY
                    WHERE
                        ID=@ID");
                SortedList pars = new SortedList();
                pars.Add("@ID", customerId);
                // true stores 1 and puts fromDate in HO_OD_DATY. false stores 0 and sets
                // HO_OD_DATY to NULL, so fromDate is ignored when the flag is turned off.
                pars.Add("@HO_EFAKTURA", eInvoice ? 1 : 0);
                if (eInvoice) pars.Add("@HO_OD_DATY", fromDate);
                else pars.Add("@HO_OD_DATY", DBNull.Value);
                

                Helpers.ExecuteSql(this, updateSql, pars);

            }
            finally
            {
                if (trans == null)
                {
                    base.CommitTransaction();
                    base.Close();
                }
            }
        }
    }
}
