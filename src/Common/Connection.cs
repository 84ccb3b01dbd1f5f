using System.Configuration;
using FirebirdSql.Data.FirebirdClient;

namespace eWindykator.Dao.Common
{
    /// <summary>
    /// Polaczenie z baza firmy i jego transakcja, wspolne dla wszystkich klas Dao
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Otwarte polaczenie (lub polaczenie transakcji przekazanej z zewnatrz)
        /// </summary>
        public FbConnection SqlConn { get; set; }

        /// <summary>
        /// Biezaca transakcja; mozna ja przekazac innym klasom Dao jako trans
        /// </summary>
        public FbTransaction SqlTran { get; set; }

        /// <summary>
        /// Otwiera nowe polaczenie wg connection stringa o podanej nazwie z pliku konfiguracyjnego aplikacji
        /// </summary>
        /// <param name="name">Nazwa connection stringa ("company" - baza firmy)</param>
        public void Open(string name)
        {
            // The indexer returns null for a name missing from the configuration file, so an
            // unknown name fails here with a NullReferenceException.
            SqlConn = new FbConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);
            SqlConn.Open();
        }

        public void BeginTransaction(FbTransactionOptions options)
        {
            // Open must have run first, because the transaction is started on SqlConn.
            SqlTran = SqlConn.BeginTransaction(options);
        }

        /// <summary>
        /// Zatwierdza biezaca transakcje; po RollbackTransaction nie ma juz czego zatwierdzac
        /// </summary>
        public void CommitTransaction()
        {
            if (SqlTran != null) SqlTran.Commit();
        }

        public void RollbackTransaction()
        {
            // This throws when no transaction is pending. Afterwards CommitTransaction finds null
            // and does nothing.
            SqlTran.Rollback();
            SqlTran = null;
        }

        public void Close()
        {
            SqlConn.Close();
        }
    }
}
