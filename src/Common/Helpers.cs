using System.Collections;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace eWindykator.Dao.Common
{
    /// <summary>
    /// Wykonywanie zapytan SQL na polaczeniu i w transakcji obiektu Connection
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Zwraca wynik zapytania jako tabele
        /// </summary>
        public static DataTable ExecuteSqlDT(Connection conn, string sql)
        {
            using (FbCommand cmd = new FbCommand(sql, conn.SqlConn, conn.SqlTran))
            using (FbDataAdapter da = new FbDataAdapter(cmd))
            {
                DataTable dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Zwraca pierwszy wiersz wyniku zapytania lub null
        /// </summary>
        public static DataRow ExecuteSqlDr(Connection conn, string sql)
        {
            DataTable dt = ExecuteSqlDT(conn, sql);
            if (dt.Rows.Count > 0) return dt.Rows[0];
            else return null;
        }

        /// <summary>
        /// Wykonuje polecenie z parametrami ("@NAZWA" - wartosc); parameters moze byc null
        /// </summary>
        public static void ExecuteSql(Connection conn, string sql, SortedList parameters)
        {
            using (FbCommand cmd = new FbCommand(sql, conn.SqlConn, conn.SqlTran))
            {
                if (parameters != null)
                {
                    foreach (DictionaryEntry p in parameters)
                        cmd.Parameters.AddWithValue((string)p.Key, p.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
