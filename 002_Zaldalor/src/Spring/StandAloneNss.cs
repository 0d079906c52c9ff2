/*
 * Builds a NativeSqlSupport without a context file. Each public Init method turns its connection
 * settings into a provider name and a connection string. The private Init makes a data provider
 * from them and a transaction manager over that same provider. Nss stays null until one Init
 * method has run.
 */
using Zaldalor.SQL;

namespace Zaldalor.Spring
{
    /// <summary>
    /// A NativeSqlSupport made without a context file: its own data provider and transaction
    /// manager.
    /// </summary>
    public class StandAloneNss
    {
        public NativeSqlSupport Nss { get; private set; }

        public void InitSQLite(SQLiteComm comm)
        {
            Init("Zaldalor.SQLite", SqlUtils.GetConnectionStringSQLite(comm.Path) + ";Pooling=" + comm.Pooling);
        }

        public void InitMySql(MySqlComm comm)
        {
            Init("Zaldalor.MySql", SqlUtils.GetConnectionStringMySQL(comm.Ip, comm.DbName, comm.User, comm.Pwd)
                + string.Format("port={0};charset={1};", comm.PortNo, comm.Charset));
        }

        private void Init(string provider, string connstring)
        {
            var dp = SpringUtils.MakeDp(provider, connstring);
            Nss = new NativeSqlSupport() { DbProvider = dp, TM = SpringUtils.MakeTM(dp) };
        }
    }
}
