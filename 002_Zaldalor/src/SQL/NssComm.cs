/*
 * Connection settings for database back ends. The shared base adds Charset and an object name.
 * Each subclass constructor calls ChgNullValue first and then sets its own defaults, so those
 * defaults are the values left in place.
 */
namespace Zaldalor.SQL
{
    public class NssComm : Foco
    {
        public string Charset { get; set; }
        public string ObjName { get; set; }
        public NssComm()
        {
            ObjName = "Nss";
        }
    }

    public class SQLiteComm : NssComm
    {
        public string Path { get; set; }
        public bool JournalMode { get; set; }
        public bool Pooling { get; set; }
        public bool Synchronous { get; set; }

        public SQLiteComm()
        {
            ChgNullValue();
            // Defaults: UTF-8, pooling on. Journal mode and synchronous stay false.
            Charset = "UTF-8";
            Pooling = true;
        }
    }

    public class MySqlComm : NssComm
    {
        public string Ip { get; set; }
        public int PortNo { get; set; }
        public string DbName { get; set; }
        public string User { get; set; }
        public string Pwd { get; set; }

        public MySqlComm()
        {
            // Host, port 3306, user, password and "utf8" charset are set after this call.
            ChgNullValue();
            Ip = "127.0.0.1";
            PortNo = 3306;
            User = "root";
            Pwd = "admin";
            Charset = "utf8";
        }
    }
}
