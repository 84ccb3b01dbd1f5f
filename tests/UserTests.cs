/*
 * Drives DaoUser's handling of users, roles, permissions and record locks against the database.
 * Permissions adds a context holding three permissions. Grid and Unset fill in the permission
 * table returned by GetUserPermissions or GetRolePermissions, as a screen would, and Value reads
 * one saved cell back per permission. Several tests pass a grid with one empty cell so that an
 * insert or update throws InvalidCastException. They then check that nothing of that write was
 * kept.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class UserTests
    {
        private readonly DaoUser dao = new DaoUser();

        /// <summary>Kontekst z trzema uprawnieniami, wstawiony tak jak przez instalator dodatku</summary>
        private int[] Permissions()
        {
            // Each context and permission gets its own id and a name built from that id, so
            // several tests can add their own sets side by side.
            int context = Db.NextId();
            Db.Exec("INSERT INTO EW_UPR_KONTEKSTY (ID, NAZWA) VALUES (@P0, @P1)", context, "Kontekst " + context);
            int[] ids = { Db.NextId(), Db.NextId(), Db.NextId() };
            foreach (int id in ids)
                Db.Exec("INSERT INTO EW_UPR (ID, ID_KONTEKSTU, NAZWA) VALUES (@P0, @P1, @P2)", id, context, "Uprawnienie " + id);
            return ids;
        }

        /// <summary>Tabela uprawnien z ekranu: wartosc kolumny column dla kazdego z perms</summary>
        private static DataTable Grid(DataTable all, string column, int[] perms, params int[] values)
        {
            // Every row of the table is set, not only the three in perms: rows for any other
            // permission get 0. Example: perms {a, b, c} with values 1, 2, 0 sets a = 1, b = 2, c
            // = 0 and all other rows to 0. The same table instance is changed and returned.
            foreach (DataRow r in all.Rows)
            {
                // IndexOf gives -1 when the row's ID is not in perms, which selects the 0 branch.
                int i = Array.IndexOf(perms, Convert.ToInt32(r["ID"]));
                r[column] = i < 0 ? 0 : values[i];
            }
            return all;
        }

        private static int Value(DataTable dt, int perm, string column)
        {
            // Single throws unless the table holds exactly one row for perm.
            return Convert.ToInt32(dt.Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["ID"]) == perm)[column]);
        }

        /// <summary>Tabela z ekranu, w ktorej uprawnienie perm zostalo bez wartosci</summary>
        private static DataTable Unset(DataTable dt, string column, int perm)
        {
            // The failure tests expect the DAO to throw InvalidCastException on this DBNull cell.
            dt.Rows.Cast<DataRow>().Single(r => Convert.ToInt32(r["ID"]) == perm)[column] = DBNull.Value;
            return dt;
        }

        private int InsertUser(string login, int status, int[] roles)
        {
            // Passes -1 for the contact and the ID_POJAZDU value, the upper-cased login as display
            // name and password "tajne". The permission grid is the unchanged default from
            // GetUserPermissions for id -1 with no roles, and the creator is "admin".
            return dao.InsertUser(null, -1, -1, login, login.ToUpper(), status, "tajne", roles, dao.GetUserPermissions(null, -1, new int[0]), "admin");
        }

        [Fact]
        public void U1_RecordLocks()
        {
            string context = Db.Name("U1");
            // Session s1 may lock several rows of the same context. s2 is refused row 1 while s1
            // holds it, but it may take row 3.
            Assert.True(dao.LockRecord("s1", "host1", "127.0.0.1", "jan", context, 1));
            Assert.True(dao.LockRecord("s1", "host1", "127.0.0.1", "jan", context, 2));
            Assert.False(dao.LockRecord("s2", "host2", "127.0.0.2", "ewa", context, 1));
            // GetLockInfo reports the session that holds the lock.
            Assert.Equal("s1", dao.GetLockInfo(context, 1)["SESJA"]);
            Assert.True(dao.LockRecord("s2", "host2", "127.0.0.2", "ewa", context, 3));

            // Filtering by the context list gives all three locks, and adding user "ewa" leaves
            // only her row 3. A KONTEKST field filter given the lowercased context still finds
            // that row, so the match is expected to ignore case.
            Assert.Equal(3, dao.GetLocks(null, "", "", new[] { context }, "").Rows.Count);
            Assert.Single(dao.GetLocks(null, "", "", new[] { context }, "ewa").Rows);
            Assert.Single(dao.GetLocks(null, "KONTEKST", context.ToLower(), null, "ewa").Rows);

            // Once s1 frees row 1, it has no lock info and s2 can lock it.
            Assert.True(dao.UnlockRecord("s1", context, 1));
            Assert.Null(dao.GetLockInfo(context, 1));
            Assert.True(dao.LockRecord("s2", "host2", "127.0.0.2", "ewa", context, 1));

            // UnlockRecords drops every lock of s2 (rows 1 and 3), leaving only s1's row 2.
            Assert.True(dao.UnlockRecords("s2"));
            Assert.Equal(new[] { 2 }, dao.GetLocks(null, "", "", new[] { context }, "").Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ID_WIERSZA"])));
        }

        [Fact]
        public void U2_LoginGivesUserIdZeroOrMinusOne()
        {
            string login = Db.Name("u2");
            int id = InsertUser(login, 1, new int[0]);
            InsertUser(login + "-n", 0, new int[0]);

            // Login returns the user id for a right login and password. It returns 0 for a wrong
            // password (the check is case-sensitive) or an unknown login, and -1 when the password
            // is right but the user was saved with status 0.
            Assert.Equal(id, dao.Login(null, login, "tajne"));
            Assert.Equal(0, dao.Login(null, login, "TAJNE"));
            Assert.Equal(0, dao.Login(null, login + "-x", "tajne"));
            Assert.Equal(-1, dao.Login(null, login + "-n", "tajne"));
            // HASLO is compared with a fixed encoded value, so the password is not stored as
            // typed.
            Assert.Equal("d/hpQB3mgvYODnSUk6t5PQ==", Db.Scalar("SELECT HASLO FROM EW_UZYTKOWNICY WHERE ID = @P0", id)); // MD5 w Base64
        }

        [Fact]
        public void U3_ManageUsers()
        {
            string login = Db.Name("u3");
            int role = dao.InsertRole(null, Db.Name("Rola"), dao.GetRolePermissions(null, -1));
            int contact = Db.NextId();
            // contact and 7 come back as the user's contact link and as ID_POJAZDU.
            int id = dao.InsertUser(null, contact, 7, login, "Jan Kowalski", 1, "tajne", new[] { role }, dao.GetUserPermissions(null, -1, new int[0]), "admin");

            Assert.True(dao.UserExists(null, login));
            Assert.False(dao.UserExists(null, login + "-x"));
            Assert.Equal(7, Convert.ToInt32(dao.GetUserDetails(null, id)["ID_POJAZDU"]));
            Assert.Equal(id, Convert.ToInt32(dao.GetUserDetailsByContactId(null, contact)["ID"]));
            Assert.Equal("Jan Kowalski", dao.GetUserDetailsByLogin(null, login)["NAZWA_WYSWIETLANA"]);
            DataRow shortDetails = dao.GetUserShortDetails(null, id);
            Assert.Equal("admin", shortDetails["UTWORZYL"]);
            Assert.NotEqual(DBNull.Value, shortDetails["DATA_UTWORZENIA"]);

            // Filtering by a role list finds the user through its role, while an empty role list
            // finds no one.
            DataRow listed = dao.GetUsers(null, "U.NAZWA", login, new[] { role }).Rows.Cast<DataRow>().Single();
            // The filtered listing shows status as "TAK", whereas the plain GetUsers listing below
            // shows "A" for the same user.
            Assert.Equal("TAK", listed["STATUS"].ToString().TrimEnd());
            Assert.Empty(dao.GetUsers(null, "U.NAZWA", login, new int[0]).Rows);
            Assert.Contains(dao.GetUsers(null).Rows.Cast<DataRow>(), r => Convert.ToInt32(r["ID"]) == id && (string)r["STATUS"] == "A");
        }

        [Fact]
        public void U3_UpdateUserKeepsEmptyPasswordAndReplacesRolesAndPermissions()
        {
            string login = Db.Name("u3u");
            int[] perms = Permissions();
            int first = dao.InsertRole(null, Db.Name("Rola"), dao.GetRolePermissions(null, -1));
            int second = dao.InsertRole(null, Db.Name("Rola"), dao.GetRolePermissions(null, -1));
            int id = dao.InsertUser(null, -1, -1, login, "Ewa", 1, "tajne", new[] { first },
                Grid(dao.GetUserPermissions(null, -1, new int[0]), "UPR_UZYTKOWNIKA", perms, 1, 1, 1), "admin");

            // An empty password keeps the old one. The role list replaces the first role with the
            // second, and the permission values become 1, 2, 0.
            dao.UpdateUser(null, id, -1, -1, "Ewa Nowak", 1, "", new[] { second },
                Grid(dao.GetUserPermissions(null, id, null), "UPR_UZYTKOWNIKA", perms, 1, 2, 0), "kierownik");

            Assert.Equal(id, dao.Login(null, login, "tajne"));
            Assert.Equal(new[] { second }, dao.GetUserRoles(null, id).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ID"])));
            DataTable granted = dao.GetUserPermissions(null, id, null);
            Assert.Equal(new[] { 1, 2, 0 }, perms.Select(p => Value(granted, p, "UPR_UZYTKOWNIKA")));
            // Two rows, not three: the permission set to 0, like every other permission Grid left
            // at 0, is expected to get no row.
            Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM EW_UPR_UZYTKOWNIKA WHERE ID_UZYTKOWNIKA = @P0", id)));

            // Passing the table read back unchanged, together with a non-empty password, changes
            // only the password.
            dao.UpdateUser(null, id, -1, -1, "Ewa Nowak", 1, "nowe", new[] { second }, granted, "kierownik");
            Assert.Equal(0, dao.Login(null, login, "tajne"));
            Assert.Equal(id, dao.Login(null, login, "nowe"));
        }

        [Fact]
        public void U3_FailedInsertOrUpdateOfUserChangesNothing()
        {
            string login = Db.Name("u3b");
            int[] perms = Permissions();
            int role = dao.InsertRole(null, Db.Name("Rola"), dao.GetRolePermissions(null, -1));
            // perms[2] is left empty, so saving this grid is expected to fail.
            DataTable grid = Unset(Grid(dao.GetUserPermissions(null, -1, new int[0]), "UPR_UZYTKOWNIKA", perms, 1, 1, 1), "UPR_UZYTKOWNIKA", perms[2]);
            Assert.Throws<InvalidCastException>(() => dao.InsertUser(null, -1, -1, login, "Ewa", 1, "tajne", new[] { role }, grid, "admin"));
            // The failed insert must not leave the user behind.
            Assert.False(dao.UserExists(null, login));

            int id = InsertUser(login, 1, new[] { role });
            // This update also tries to change the password and the roles. After it fails, the old
            // password and the single role must still hold.
            Assert.Throws<InvalidCastException>(() => dao.UpdateUser(null, id, -1, -1, "Ewa Nowak", 1, "nowe", new int[0], grid, "kierownik"));
            Assert.Equal(id, dao.Login(null, login, "tajne"));
            Assert.Single(dao.GetUserRoles(null, id).Rows);
        }

        [Fact]
        public void U4_ManageRolesAndPermissions()
        {
            int[] perms = Permissions();
            string name = Db.Name("Rola");
            int role = dao.InsertRole(null, name, Grid(dao.GetRolePermissions(null, -1), "UPR_ROLI", perms, 1, 0, 0));
            Assert.Equal(name, dao.GetRoleDetails(null, role)["NAZWA"]);
            Assert.Contains(dao.GetRoles(null).Rows.Cast<DataRow>(), r => Convert.ToInt32(r["ID"]) == role);

            dao.UpdateRole(null, role, Grid(dao.GetRolePermissions(null, role), "UPR_ROLI", perms, 0, 1, 0));
            DataTable rolePerms = dao.GetRolePermissions(null, role);
            Assert.Equal(new[] { 0, 1, 0 }, perms.Select(p => Value(rolePerms, p, "UPR_ROLI")));

            // RoleExists skips the role whose id is given, so a role does not clash with its own
            // name. With -1 no role is skipped, and the name match ignores case.
            Assert.False(dao.RoleExists(null, role, name));
            Assert.True(dao.RoleExists(null, -1, name.ToLower()));
            Assert.False(dao.RoleExists(null, -1, name + "x"));
        }

        [Fact]
        public void U4_FailedInsertOrUpdateOfRoleChangesNothing()
        {
            int[] perms = Permissions();
            string name = Db.Name("Rola");
            DataTable grid = Unset(Grid(dao.GetRolePermissions(null, -1), "UPR_ROLI", perms, 1, 1, 1), "UPR_ROLI", perms[2]);
            Assert.Throws<InvalidCastException>(() => dao.InsertRole(null, name, grid));
            Assert.False(dao.RoleExists(null, -1, name));

            int role = dao.InsertRole(null, name, Grid(dao.GetRolePermissions(null, -1), "UPR_ROLI", perms, 1, 0, 0));
            // The failed update must leave the role's earlier permissions 1, 0, 0 in place.
            Assert.Throws<InvalidCastException>(() => dao.UpdateRole(null, role, grid));
            DataTable rolePerms = dao.GetRolePermissions(null, role);
            Assert.Equal(new[] { 1, 0, 0 }, perms.Select(p => Value(rolePerms, p, "UPR_ROLI")));
        }

        [Fact]
        public void U4_UserPermissionsFromGivenRolesOrTheUsersOwnRoles()
        {
            int[] perms = Permissions();
            int first = dao.InsertRole(null, Db.Name("Rola"), Grid(dao.GetRolePermissions(null, -1), "UPR_ROLI", perms, 1, 0, 0));
            int second = dao.InsertRole(null, Db.Name("Rola"), Grid(dao.GetRolePermissions(null, -1), "UPR_ROLI", perms, 0, 0, 1));
            int id = InsertUser(Db.Name("u4"), 1, new[] { first });

            // With null roles, UPR_ROLI is read from the user's own roles (first only). An
            // explicit list uses only those roles (second), and an empty list grants nothing.
            DataTable own = dao.GetUserPermissions(null, id, null);
            Assert.Equal(new[] { 1, 0, 0 }, perms.Select(p => Value(own, p, "UPR_ROLI")));
            DataTable given = dao.GetUserPermissions(null, id, new[] { second });
            Assert.Equal(new[] { 0, 0, 1 }, perms.Select(p => Value(given, p, "UPR_ROLI")));
            DataTable none = dao.GetUserPermissions(null, id, new int[0]);
            Assert.Equal(new[] { 0, 0, 0 }, perms.Select(p => Value(none, p, "UPR_ROLI")));
        }
    }
}
