/*
 * Runs SQL over the message broker: an FqlPeer registered as "DB" executes, on a temporary SQLite
 * file, the saves, updates and queries that client "A" sends through FmqUtils, and a failing
 * statement comes back to the caller as an AssertException.
 */
using System;
using System.IO;
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.MQ;
using Zaldalor.Spring;
using Zaldalor.SQL;
using Zaldalor.Stubs;

namespace Zaldalor.Tests
{
    [Serializable]
    public class FqlLot
    {
        public string LotId { get; set; }
        public int Qty { get; set; }
    }

    /// <summary>SQL over MQ: FmqUtils to the stand-in peer "DB", which runs it on SQLite.</summary>
    public class FqlTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp file, which
        /// Dispose deletes.
        /// </summary>
        readonly string dbPath = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(dbPath);
        }

        [Fact]
        public void Fql_SaveUpdateGet_ThroughPeer_ErrorsComeBack()
        {
            var mq = new MQBroker();
            var db = new StandAloneNss();
            db.InitSQLite(new SQLiteComm { Path = dbPath });
            db.Nss.BulkUpdate("CREATE TABLE FQL_LOT (LotId varchar(20), Qty int)");
            var peer = new FqlPeer(mq.Config("DB"), db.Nss);
            // Started returns only once the server's node count has grown, so the peer is
            // reachable before A sends.
            mq.Started(() => peer.Init(5));
            var a = mq.Client("A");

            FmqUtils.SaveWait(a, "DB", 5000, new FqlLot { LotId = "L1", Qty = 3 }, "FQL_LOT");
            // This Save is not waited on; the ordered list below still expects L2 to be present by
            // then.
            FmqUtils.Save(a, "DB", new FqlLot { LotId = "L2", Qty = 4 }, "FQL_LOT");
            // @p0 and @p1 take the arguments in order; the result is the number of affected rows,
            // 1 for the single L1 row.
            Assert.Equal(1, FmqUtils.UpdateWait(a, "DB", 5000, "UPDATE FQL_LOT SET Qty = @p0 WHERE LotId = @p1", 5, "L1"));
            Assert.Equal(5, FmqUtils.Get<FqlLot>(a, "DB", 5000, "SELECT * FROM FQL_LOT WHERE LotId = @p0", "L1").Qty);
            Assert.Equal(new[] { "L1", "L2" }, FmqUtils.GetList<string>(a, "DB", 5000, "SELECT LotId FROM FQL_LOT ORDER BY LotId"));

            // NO_TABLE fails on the peer's side and surfaces here as the exception.
            Assert.Throws<Zaldalor.Utils.AssertException>(() => FmqUtils.Get<int>(a, "DB", 5000, "SELECT COUNT(*) FROM NO_TABLE"));
        }
    }
}
