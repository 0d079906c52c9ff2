/*
 * Checks the SQL layer on SQLite and, for rows that name it, on a MariaDB server. Attributed model
 * classes describe tables; NativeSqlSupport does CRUD, transactions, schema creation, alteration
 * and checks, and row mapping. DbCtxV2 and SpringUtils wire it into Spring contexts whose DAOs
 * DbBackupUtils exports and imports. Every database comes fresh: SQLite files are numbered inside
 * a per-process temp directory, and MariaDB databases are dropped and created anew. Dispose
 * deletes that directory once a test instance is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.Hibernate;
using Zaldalor.Spring;
using Zaldalor.Spring.Context;
using Zaldalor.SQL;
using Spring.Context.Support;

namespace Zaldalor.Tests
{
    /// <summary>
    /// Enum columns are mapped back by name, and the lower-case 'wait' in
    /// RowMapper_NullEnumAndNullableColumns still reads as Wait.
    /// </summary>
    public enum LotState { Wait, Run, Done }

    /// <summary>
    /// Maps to TB_LOT, keyed by LotId. NssIndex makes the index IDX_TB_LOT_Grade, and NssNull lets
    /// Memo hold NULL; Grade has no NssNull, and setting it to NULL fails.
    /// </summary>
    [NssModel(Table = "TB_LOT", Key = "LotId")]
    public class Lot
    {
        public string LotId { get; set; }
        [NssIndex] public string Grade { get; set; }
        public int Qty { get; set; }
        public LotState State { get; set; }
        public DateTime Created { get; set; }
        [NssNull] public string Memo { get; set; }
    }

    /// <summary>Alter target: its table is first made with the key column alone.</summary>
    [NssModel(Table = "TB_LOT2", Key = "Id")]
    public class Lot2
    {
        public string Id { get; set; }
        /// <summary>
        /// Gives TableAlter an index to add, named IDX_TB_LOT2_Line.
        /// </summary>
        [NssIndex] public int Line { get; set; }
        [NssNull] public string Note { get; set; }
        public double Rate { get; set; }
    }

    [NssModel(Table = "TB_HIST")]
    public class Hist
    {
        /// <summary>
        /// On MariaDB this column splits TB_HIST into 12 partitions, so Month 3 goes to p3 and
        /// Month 13 is rejected.
        /// </summary>
        [NssPartition] public int Month { get; set; }
        public string Text { get; set; }
    }

    public class LotView : INssObject
    {
        /// <summary>
        /// Set by AfterMapping, which the row mapper is expected to call once for each row it maps.
        /// </summary>
        public bool Mapped;
        public void AfterMapping() { Mapped = true; }

        public LotState State { get; set; }
        /// <summary>
        /// The nullable properties take a NULL column as null, while State itself has no null form.
        /// </summary>
        public int? MaybeQty { get; set; }
        public LotState? MaybeState { get; set; }
    }

    /// <summary>The caller's DAO: NssTemplate access plus backup to one XML file per table.</summary>
    public class LotDao : NssTemplate<Lot>, IHibernateDao
    {
        private static readonly XmlSerializer xs = new XmlSerializer(typeof(List<Lot>));

        /// <summary>
        /// Unlike nss.GetK, this returns null for a missing key (see
        /// EmptyResult_DocumentedAnswers).
        /// </summary>
        public Lot Get(string id) { return GetN(id); }
        public void Add(IEnumerable<Lot> lots) { AddN(lots); }
        /// <summary>
        /// Changes the whole list or nothing, and returns 0 when any lot fails.
        /// </summary>
        public int Chg(IEnumerable<Lot> lots) { return ChgN(lots); }

        /// <summary>
        /// Writes every row to TB_LOT.xml, and _import adds them back from that file.
        /// DbBackup_ExportImportThroughContextDaos round-trips through these two methods.
        /// </summary>
        public void _export(string dir)
        {
            using (var f = File.Create(Path.Combine(dir, "TB_LOT.xml"))) xs.Serialize(f, All);
        }

        public void _import(string dir)
        {
            using (var f = File.OpenRead(Path.Combine(dir, "TB_LOT.xml"))) AddN((List<Lot>)xs.Deserialize(f));
        }
    }

    public class SqlTests : IDisposable
    {
        /// <summary>
        /// The process id in the name keeps separate test runs from sharing files.
        /// </summary>
        private static readonly string tempDir = Path.Combine(Path.GetTempPath(), "zal-sql-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        /// <summary>
        /// Incremented for each new database, so SQLite file prefixes and MariaDB database names
        /// never repeat within a run.
        /// </summary>
        private static int dbNo;

        private static string TempPath(string name)
        {
            Directory.CreateDirectory(tempDir);
            return Path.Combine(tempDir, (++dbNo) + "-" + name);
        }

        public void Dispose()
        {
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        }

        private static SQLiteComm NewSQLite()
        {
            var path = TempPath("t.db");
            // Creates the database file empty first, because DbCtxV2 rejects a path with no file
            // (checked in DbCtxV2_BootstrapGivesContextWithNss).
            File.WriteAllBytes(path, new byte[0]);
            return new SQLiteComm { Path = path };
        }

        /// <summary>A fresh database on the test server, whose port test.sh hands over in ZALDALOR_MYSQL_PORT.</summary>
        private static MySqlComm NewMariaDb()
        {
            var port = Environment.GetEnvironmentVariable("ZALDALOR_MYSQL_PORT");
            Assert.False(string.IsNullOrEmpty(port), "ZALDALOR_MYSQL_PORT not set: run ./test.sh, which starts MariaDB");
            // Connects to the mysql database first, only to drop and create zt<n>. The returned
            // settings point at the new database.
            var comm = new MySqlComm { PortNo = int.Parse(port), DbName = "mysql" };
            var admin = new StandAloneNss();
            admin.InitMySql(comm);
            comm.DbName = "zt" + (++dbNo);
            admin.Nss.BulkUpdate(string.Format("DROP DATABASE IF EXISTS {0}", comm.DbName));
            admin.Nss.BulkUpdate(string.Format("CREATE DATABASE {0}", comm.DbName));
            return comm;
        }

        private static NativeSqlSupport Nss(string db)
        {
            var s = new StandAloneNss();
            // Any value other than "SQLite" selects MariaDB.
            if (db == "SQLite") s.InitSQLite(NewSQLite());
            else s.InitMySql(NewMariaDb());
            return s.Nss;
        }

        private static Lot NewLot(string id, int qty)
        {
            return new Lot { LotId = id, Grade = "A", Qty = qty, State = LotState.Run, Created = new DateTime(2026, 3, 4, 5, 6, 7) };
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("MariaDB")]
        public void Crud_RoundTripOfModelClass(string db)
        {
            var nss = Nss(db);
            nss.TableAdd(typeof(Lot));
            nss.AddT(NewLot("L1", 5));
            nss.AddT(NewLot("L2", 7));
            Assert.True(nss.HasK(typeof(Lot), "L1"));
            var got = nss.GetK<Lot>("L1");
            Assert.Equal(5, got.Qty);
            Assert.Equal(LotState.Run, got.State);
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), got.Created);
            got.Qty = 9;
            got.State = LotState.Done;
            // ChgT writes every column of the changed object and returns the number of rows
            // changed.
            Assert.Equal(1, nss.ChgT(got));
            // Sets Grade to "B" for key L2 alone.
            Assert.Equal(1, nss.ChgK(typeof(Lot), "L2", "B", "Grade"));
            var all = nss.ListT<Lot>().OrderBy(x => x.LotId).ToList();
            Assert.Equal(new[] { 9, 7 }, all.Select(x => x.Qty));
            Assert.Equal(LotState.Done, all[0].State);
            Assert.Equal("B", all[1].Grade);
            // Dialect supplies the parameter prefix, and 8 is bound to p0. Only L1, now at 9, is
            // over 8.
            Assert.Equal(1, nss.QueryForInt("SELECT COUNT(*) FROM TB_LOT WHERE Qty > " + nss.Dialect + "p0", 8));
            // A single-column query maps straight to a list of strings.
            Assert.Equal(new List<string> { "L1", "L2" }, nss.ListT<string>("SELECT LotId FROM TB_LOT ORDER BY LotId"));
            Assert.Equal(1, nss.DelK(typeof(Lot), "L1"));
            Assert.False(nss.HasK(typeof(Lot), "L1"));
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("MariaDB")]
        public void DoTrx_RollbackLeavesNoRow_NestedJoinsOuter(string db)
        {
            var nss = Nss(db);
            nss.TableAdd(typeof(Lot));
            // An exception thrown in the body rolls back and makes DoTrx return false instead of
            // rethrowing.
            Assert.False(nss.DoTrx(() => { nss.AddT(NewLot("L1", 1)); throw new InvalidOperationException("fail"); }));
            Assert.False(nss.HasK(typeof(Lot), "L1"));
            // The inner DoTrx commits into the outer transaction, which then rolls back both rows.
            bool inner = false;
            Assert.False(nss.DoTrx(() =>
            {
                nss.AddT(NewLot("L2", 1));
                // The inner DoTrx reports true even though its row is later lost with the outer
                // rollback.
                inner = nss.DoTrx(() => nss.AddT(NewLot("L3", 1)));
                throw new InvalidOperationException("fail");
            }));
            Assert.True(inner);
            Assert.Equal(0, nss.QueryForInt("SELECT COUNT(*) FROM TB_LOT"));
            // This overload passes the lot to the body as its argument.
            Assert.True(nss.DoTrx(lot => nss.AddT(lot), NewLot("L4", 1)));
            Assert.True(nss.HasK(typeof(Lot), "L4"));
            // NssTemplate's list change is all-or-nothing: the failing (null) second lot undoes the first change.
            var dao = new LotDao { Nss = nss };
            // Changes nothing and returns 0, so L4 keeps Qty 1.
            Assert.Equal(0, dao.Chg(new[] { NewLot("L4", 8), null }));
            Assert.Equal(1, dao.Get("L4").Qty);
            Assert.Equal(1, dao.Chg(new[] { NewLot("L4", 8) }));
            Assert.Equal(8, dao.Get("L4").Qty);
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("MariaDB")]
        public void Schema_CreateAlterCheckIndex(string db)
        {
            var nss = Nss(db);
            // Each engine lists its indexes in its own catalog, so the index check needs a query
            // per database.
            var indexSql = db == "SQLite"
                ? "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name=@p0"
                : "SELECT COUNT(*) FROM information_schema.statistics WHERE table_schema=DATABASE() AND index_name=@p0";
            nss.TableAdd(typeof(Lot));
            // Calling TableAdd twice still leaves exactly one index.
            nss.TableAdd(typeof(Lot));
            Assert.Equal(1, nss.QueryForInt(indexSql, "IDX_TB_LOT_Grade"));

            // The table starts with the key column only and one existing row. TableAlter, run
            // twice, then adds the missing columns and the index just once.
            nss.BulkUpdate("CREATE TABLE TB_LOT2 (Id varchar(64) NOT NULL, PRIMARY KEY (Id))");
            nss.BulkUpdate("INSERT INTO TB_LOT2 (Id) VALUES ('old')");
            nss.TableAlter(typeof(Lot2));
            nss.TableAlter(typeof(Lot2));
            Assert.Equal(1, nss.QueryForInt(indexSql, "IDX_TB_LOT2_Line"));
            var old = nss.GetK<Lot2>("old");
            // The existing row gets 0 for the new int column and null for the nullable Note.
            Assert.Equal(0, old.Line);
            Assert.Null(old.Note);
            nss.TableChk(typeof(Lot));

            nss.BulkUpdate("ALTER TABLE TB_LOT2 ADD Stray int");
            Assert.Throws<Zaldalor.Utils.AssertException>(() => nss.TableChk(typeof(Lot)));

            // Partitions are only checked on MariaDB.
            if (db != "MariaDB") return;
            nss.TableAdd(typeof(Hist));
            Assert.Equal(12, nss.QueryForInt("SELECT COUNT(*) FROM information_schema.partitions WHERE table_schema=DATABASE() AND table_name=@p0", "TB_HIST"));
            nss.AddT(new Hist { Month = 3, Text = "march" });
            nss.AddT(new Hist { Month = 12, Text = "december" });
            Assert.ThrowsAny<Exception>(() => nss.AddT(new Hist { Month = 13, Text = "none" }));
            Assert.Equal(1, nss.QueryForInt("SELECT COUNT(*) FROM TB_HIST PARTITION (p3)"));
            // For a range that crosses a year end, the month numbers come out in ascending order.
            var months = NssUtils.InMonth(new DateTime(2025, 11, 15), new DateTime(2026, 2, 10));
            Assert.Equal("'1','2','11','12'", months);
        }

        [Fact]
        public void RowMapper_NullEnumAndNullableColumns()
        {
            var nss = Nss("SQLite");
            nss.TableAdd(typeof(Lot));
            var lot = NewLot("L1", 5);
            nss.AddT(lot);
            // A null string is written as DefValue; NssNull lets SQL write a real NULL, which reads back as null.
            Assert.Equal("", nss.GetK<Lot>("L1").Memo);
            nss.BulkUpdate("UPDATE TB_LOT SET Memo = NULL");
            Assert.Null(nss.GetK<Lot>("L1").Memo);
            Assert.ThrowsAny<Exception>(() => nss.BulkUpdate("UPDATE TB_LOT SET Grade = NULL"));

            // The second row of the UNION has the lower-case name 'wait' and two NULLs, which map
            // to Wait and to nulls.
            var rows = nss.ListT<LotView>("SELECT State, Qty AS MaybeQty, State AS MaybeState FROM TB_LOT UNION ALL SELECT 'wait', NULL, NULL");
            Assert.Equal(LotState.Run, rows[0].State);
            Assert.Equal(5, rows[0].MaybeQty);
            Assert.Equal(LotState.Run, rows[0].MaybeState);
            Assert.Equal(LotState.Wait, rows[1].State);
            Assert.Null(rows[1].MaybeQty);
            Assert.Null(rows[1].MaybeState);
            Assert.True(rows.All(x => x.Mapped));
            // ListT can also map a single enum column.
            Assert.Equal(new List<LotState> { LotState.Run }, nss.ListT<LotState>("SELECT State FROM TB_LOT"));

            // Duplicate column names get "_" + index; a NULL reads as default(T).
            var kv = nss.QueryForNestedKvList<object>("SELECT LotId, Memo, LotId FROM TB_LOT");
            Assert.Equal(new[] { "LotId", "Memo", "LotId_2" }, kv[0].Keys);
            Assert.Null(kv[0]["Memo"]);
            // The NULL in the second column reads as 0 for int.
            Assert.Equal(new List<int> { 5, 0 }, nss.QueryForNestedList<int>("SELECT Qty, NULL FROM TB_LOT")[0]);
            // Null can't be bound as a value.
            Assert.Throws<Zaldalor.Utils.AssertException>(() => nss.BulkUpdate("UPDATE TB_LOT SET Memo = @p0", new object[] { null }));
        }

        [Fact]
        public void EmptyResult_DocumentedAnswers()
        {
            var nss = Nss("SQLite");
            nss.TableAdd(typeof(Lot));
            // GetK throws on a missing key, while the other calls below answer null, empty or 0.
            Assert.Throws<global::Spring.Dao.EmptyResultDataAccessException>(() => nss.GetK<Lot>("none"));
            Assert.Null(new LotDao { Nss = nss }.Get("none"));
            Assert.Empty(nss.ListT<Lot>());
            Assert.Equal(0, nss.QueryForInt("SELECT Qty FROM TB_LOT WHERE LotId='none'"));
            Assert.Equal(0, nss.ChgK(typeof(Lot), "none", 1, "Qty"));
        }

        /// <summary>
        /// Spring object definitions for the DAO. Nss refers to an object named "Nss" that the
        /// context has to provide.
        /// </summary>
        private const string DAO_CFG = @"<objects xmlns='http://www.springframework.net'>
  <object id='lotDao' type='Zaldalor.Tests.LotDao, Zaldalor.Tests'>
    <property name='Nss' ref='Nss'/>
  </object>
</objects>";

        private static string DaoCfg()
        {
            var cfg = TempPath("dao.xml");
            File.WriteAllText(cfg, DAO_CFG);
            return cfg;
        }

        /// <summary>
        /// Each call writes a new config file and a new database, and the context it builds becomes
        /// the current one in ContextRegistry.
        /// </summary>
        private static LotDao Bootstrap(string db)
        {
            var ctx = new DbCtxV2();
            if (db == "SQLite") ctx.SQLite(DaoCfg(), NewSQLite());
            else ctx.MySql(DaoCfg(), NewMariaDb());
            return (LotDao)ctx["lotDao"];
        }

        [Theory]
        [InlineData("SQLite")]
        [InlineData("MariaDB")]
        public void DbCtxV2_BootstrapGivesContextWithNss(string db)
        {
            var dao = Bootstrap(db);
            // The test gets the context's Nss by name, because the DAO alone does not create the
            // table.
            var nss = (NativeSqlSupport)ContextRegistry.GetContext().GetObject("Nss");
            nss.TableAdd(typeof(Lot));
            dao.Add(new[] { NewLot("L1", 1), NewLot("L2", 2) });
            Assert.Equal(2, dao.All.Count);
            Assert.Equal(2, dao.Get("L2").Qty);
            // A path with no file behind it fails at bootstrap.
            Assert.Throws<Zaldalor.Utils.AssertException>(() => new DbCtxV2().SQLite(DaoCfg(), new SQLiteComm { Path = TempPath("missing.db") }));
        }

        private class IdMapper : global::Spring.Data.Generic.IRowMapper<Tuple<string, int>>
        {
            /// <summary>
            /// Returns the first column together with its zero-based row number.
            /// </summary>
            public Tuple<string, int> MapRow(System.Data.IDataReader reader, int rowNum) { return Tuple.Create(reader.GetString(0), rowNum); }
        }

        [Fact]
        public void SpringUtils_HibContextWithProviderAndTransactionManager()
        {
            var dir = TempPath("hib");
            Directory.CreateDirectory(dir);
            // The working directory is restored in the finally, so later tests see the directory
            // they started with.
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                var path = Path.Combine(dir, "h.db");
                File.WriteAllBytes(path, new byte[0]);
                var ctx = new AppContextXmlFile();
                SpringUtils.HibSQLite(ctx, SqlUtils.GetConnectionStringSQLite(path), "Zaldalor.Tests");
                var nss = ctx.GetObject<Zaldalor.Hibernate.Support.NativeSqlSupport>("nss0");
                // The provider and Nss are registered as dp0 and nss0, and the same Nss can also
                // be reached through SpringUtils.GetObject.
                Assert.Same(ctx["dp0"], nss.DbProvider);
                Assert.Same(nss, SpringUtils.GetObject<object>("nss0"));
                nss.TableAdd(typeof(Lot));
                Assert.True(nss.DoTrx(() => nss.AddT(NewLot("a1", 1))));
                Assert.False(nss.DoTrx(() => { nss.AddT(NewLot("b1", 1)); throw new InvalidOperationException(); }));
                // Only a1 remains because b1 was rolled back, so it is the single row, with row
                // number 0.
                Assert.Equal(new[] { Tuple.Create("a1", 0) }, nss.BulkReadList("SELECT LotId FROM TB_LOT", new IdMapper()));
                Assert.Equal(Tuple.Create("a1", 0), nss.BulkReadOne("SELECT LotId FROM TB_LOT", new IdMapper()));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void DbBackup_ExportImportThroughContextDaos()
        {
            var dao = Bootstrap("SQLite");
            var nss = (NativeSqlSupport)ContextRegistry.GetContext().GetObject("Nss");
            nss.TableAdd(typeof(Lot));
            dao.Add(new[] { NewLot("L1", 1), NewLot("L2", 2) });
            var dir = TempPath("backup");
            DbBackupUtils.Export(ContextRegistry.GetContext(), dir);

            // The second Bootstrap replaces the registry's context, so the import goes into the
            // copy's empty database.
            var copy = Bootstrap("SQLite");
            ((NativeSqlSupport)ContextRegistry.GetContext().GetObject("Nss")).TableAdd(typeof(Lot));
            DbBackupUtils.Import(ContextRegistry.GetContext(), dir);
            Assert.Equal(new[] { 1, 2 }, copy.All.OrderBy(x => x.LotId).Select(x => x.Qty));
            Assert.Equal(LotState.Run, copy.Get("L2").State);
        }
    }
}
