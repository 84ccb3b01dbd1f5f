using System;
using System.Configuration;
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
            using (FbConnection conn = new FbConnection(ConfigurationManager.ConnectionStrings["company"].ConnectionString))
            {
                conn.Open();
                using (FbCommand cmd = new FbCommand(sql, conn))
                {
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@P" + i, args[i] ?? DBNull.Value);
                    return cmd.ExecuteScalar();
                }
            }
        }

        public static void Exec(string sql, params object[] args)
        {
            Scalar(sql, args);
        }

        /// <summary>Nowy identyfikator, niepowtarzalny w calej bazie</summary>
        public static int NextId()
        {
            return Convert.ToInt32(Scalar("SELECT GEN_ID(R3_CONTACTS_ID_GEN, 1) FROM RDB$DATABASE"));
        }

        /// <summary>Kontrahent tak, jak zapisuje go ERP (R3_CONTACTS z GM_KONTRAHENCI)</summary>
        public static int Customer(string shortName, string extraColumns = "", string extraValues = "")
        {
            int id = NextId();
            Exec("INSERT INTO R3_CONTACTS (ID, SHORT_NAME, FULL_NAME, PURCHASER" + extraColumns + ") VALUES (@P0, @P1, @P2, 1" + extraValues + ")",
                id, shortName, shortName + " Sp. z o.o.");
            Exec("INSERT INTO GM_KONTRAHENCI (IDK) VALUES (@P0)", id);
            return id;
        }

        /// <summary>Niepowtarzalna nazwa do filtrow po slowie kluczowym</summary>
        public static string Name(string prefix)
        {
            return prefix + "-" + NextId();
        }
    }
}
