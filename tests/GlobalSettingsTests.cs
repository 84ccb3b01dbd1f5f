/*
 * Checks the global settings store against a Firebird database: a value is inserted, updated and
 * upserted, then read both by a direct lookup and from the table of all settings that GetSettings
 * loads. A missing name reads as null from the lookup but as an empty string from that table.
 * Failing writes are expected to throw FbException and leave the stored value as it was.
 */
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace eWindykator.Dao.Tests
{
    public class GlobalSettingsTests
    {
        private readonly DaoGlobalSettings dao = new DaoGlobalSettings();

        [Fact]
        public void S1_SettingIsStoredUpdatedAndReadBack()
        {
            string name = Db.Name("S1");
            dao.InsertSettingItem(name, "pierwsza");
            Assert.True(dao.SettingExists(null, name));
            Assert.Equal("pierwsza", dao.GetSettingItemDb(null, name));

            dao.UpdateSettingItem(name, "druga");
            DataTable settings = dao.GetSettings(null);
            Assert.Equal("druga", DaoGlobalSettings.GetSettingItem(settings, name));

            // InsertOrUpdateSettingItem is expected to overwrite an existing name and create a
            // missing one. The two asserts below can tell those cases apart only because other is
            // a different name from name.
            dao.InsertOrUpdateSettingItem(name, "trzecia");
            string other = Db.Name("S1");
            dao.InsertOrUpdateSettingItem(other, "nowa");
            Assert.Equal("trzecia", dao.GetSettingItemDb(null, name));
            Assert.Equal("nowa", dao.GetSettingItemDb(null, other));
        }

        [Fact]
        public void S1_MissingSettingIsEmptyInTableAndNullInDatabase()
        {
            string name = Db.Name("S1-brak");
            Assert.False(dao.SettingExists(null, name));
            Assert.Null(dao.GetSettingItemDb(null, name));
            Assert.Equal("", DaoGlobalSettings.GetSettingItem(dao.GetSettings(null), name));
        }

        [Fact]
        public void S1_FailedSaveThrowsAndChangesNothing()
        {
            string name = Db.Name("S1-dup");
            dao.InsertSettingItem(name, "pierwsza");
            Assert.ThrowsAny<FbException>(() => dao.InsertSettingItem(name, "druga"));
            // A 4001-character value is expected to be refused by the database, both by the plain
            // update and by the upsert.
            Assert.ThrowsAny<FbException>(() => dao.UpdateSettingItem(name, new string('x', 4001)));
            Assert.ThrowsAny<FbException>(() => dao.InsertOrUpdateSettingItem(name, new string('x', 4001)));
            Assert.Equal("pierwsza", dao.GetSettingItemDb(null, name));
            // Exactly one row left for the name shows that the rejected duplicate insert added
            // nothing.
            Assert.Single(dao.GetSettings(null).Select("PARAM_NAME = '" + name + "'"));
        }
    }
}
