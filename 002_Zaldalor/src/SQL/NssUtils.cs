/*
 * Creates, checks and extends database tables from model classes for SQLite, MySQL and SQL Server,
 * and also offers two small helpers, one listing the tables an OLE DB connection reports and one
 * building a quoted month list. Every schema method first calls DbKind to pick the database kind.
 * It then reads the live catalog through NamesTable, NamesColumn or NamesIndex, and compares names
 * in lower case. TableChk only asserts that each model matches its table. TableAdd writes a whole
 * CREATE TABLE, TableAlter issues one ALTER per missing column, and TableIndex creates a named
 * index only when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Reflection;
using System.Text;
using Zaldalor.Logging;
using Zaldalor.LINQ;
using Zaldalor.Utils;


namespace Zaldalor.SQL
{
    public static class NssUtils
    {
        private static Logger logger = Logger.GetLogger();

        /// <summary>
        /// Property types are matched with exact Equals against these, so a type not listed here,
        /// such as long, decimal or a Nullable&lt;int&gt;, matches no branch in the Create or
        /// AlterAdd helpers.
        /// </summary>
        private static readonly Type T_STRING = typeof(System.String);
        private static readonly Type T_INT = typeof(System.Int32);
        private static readonly Type T_BOOL = typeof(System.Boolean);
        private static readonly Type T_FLOAT = typeof(System.Single);
        private static readonly Type T_DOUBLE = typeof(System.Double);
        private static readonly Type T_DATE = typeof(System.DateTime);
        private static readonly Type T_BYTEARR = typeof(System.Byte[]);

        /// <summary>
        /// The {0} slot takes the partition column name. Its twelve LIST partitions accept only the
        /// values 1 to 12, so a row whose column holds any other value fits no partition.
        /// </summary>
        private const string MONTH_PARTITION =
            @"
PARTITION BY LIST ({0})
(
    PARTITION p1 VALUES IN (1) ENGINE = InnoDB,
    PARTITION p2 VALUES IN (2) ENGINE = InnoDB,
    PARTITION p3 VALUES IN (3) ENGINE = InnoDB,
    PARTITION p4 VALUES IN (4) ENGINE = InnoDB,
    PARTITION p5 VALUES IN (5) ENGINE = InnoDB,
    PARTITION p6 VALUES IN (6) ENGINE = InnoDB,
    PARTITION p7 VALUES IN (7) ENGINE = InnoDB,
    PARTITION p8 VALUES IN (8) ENGINE = InnoDB,
    PARTITION p9 VALUES IN (9) ENGINE = InnoDB,
    PARTITION p10 VALUES IN (10) ENGINE = InnoDB,
    PARTITION p11 VALUES IN (11) ENGINE = InnoDB,
    PARTITION p12 VALUES IN (12) ENGINE = InnoDB
)";

        /// <summary>
        /// Casts N.DCN to OleDbConnection, so any other connection type throws here. Null
        /// restrictions return every entry of the Tables schema, and each row's TABLE_NAME is
        /// returned in the order the provider gives.
        /// </summary>
        public static List<string> XlsSheetNames(NativeSqlSupport N)
        {
            var ll = new List<string>();
            var conn = (OleDbConnection)N.DCN;
            DataTable sheets = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            foreach (DataRow drow in sheets.Rows) ll.Add(drow["TABLE_NAME"].ToString());
            return ll;
        }
        /// <summary>
        /// Returns the months touched by the range as quoted, comma-separated text. For example, 15
        /// Nov to 10 Feb steps through Nov 15, Dec 15 and Jan 15, then stops at Feb 15, which is
        /// past the end. The explicit Add of to.Month puts February back, and the result is
        /// '1','2','11','12'. A span of a year or more yields all twelve.
        /// </summary>
        public static string InMonth(DateTime from, DateTime to)
        {
            Assert.IsTrue(from <= to, "From:{0} > To:{1}", from, to);

            var ll = new List<int>(16);
            ll.Add(from.Month);
            ll.Add(to.Month);
            for (var x = from; x <= to; x = x.AddMonths(1)) ll.Add(x.Month);
            // Sorting and then grouping by the value itself leaves each month number once. This is
            // needed because from.Month is always added twice.
            ll = ll.FwSort().FwGroupKey(x => x);
            var sb = new StringBuilder(128);
            ll.FwEach(x => sb.AppendFormat("'{0}',", x));
            // The list is never empty, since from.Month is always added, so there is always a
            // trailing comma to remove.
            return sb.Remove(sb.Length - 1, 1).ToString();
        }

        #region 表格
        //====================================================
        // 检验整个表
        //====================================================
        internal static void TableChk(NativeSqlSupport N, Type type)
        {
            // Loads the assembly that holds the given type and checks every type in it that
            // carries the model attribute, not just the one passed in.
            var K = DbKind(N);
            var llTable = NamesTable(N, K).Select(x => x.ToLower());

            var assy = Assembly.Load(type.Assembly.FullName);
            logger.I("Chk Assembly {0}", assy.FullName);
            var types = from x in assy.GetTypes()
                        where x.GetCustomAttributes(Foco.T_NSS_MODEL, false).Count() > 0
                        select x;
            foreach (var T in types)
            {
                var M = N.ChkNssModel(T, false); // 检查原数据有效性
                logger.I("    {0,-20}{1}", M.Table, T.FullName);
                // A model whose table does not exist is only logged with "skip". It is neither
                // created nor counted as a failure.
                if (!llTable.Contains(M.Table.ToLower()))
                {
                    logger.W("****{0,-20}{1} skip", M.Table, T.FullName);
                    continue;
                }

                //====================================================
                var llCol = NamesColumn(N, K, M.Table).Select(x => x.ToLower());
                // Virtual properties are left out here, as in TableAdd and TableAlter, so they are
                // never expected as columns.
                var llP = from x in Utils.AssemblyUtils.GetPropsPublic(T)
                          where !x.GetGetMethod().IsVirtual
                          select x.Name.ToLower();
                // The check runs both ways: every property must have a column, and every column
                // must have a property. The first mismatch fails an assertion whose message says
                // which side is missing.
                llP.FwEach(x => Assert.IsTrue(llCol.Contains(x), "Table(N), Property(Y) {0} '{1}' {2}", M.Table, x, T.FullName));
                llCol.FwEach(x => Assert.IsTrue(llP.Contains(x), "Table(Y), Property(N):{0} '{1}' {2}", M.Table, x, T.FullName));
            }
        }

        //====================================================
        // 调整表
        //====================================================
        internal static void TableAdd(NativeSqlSupport N, Type T)
        {
            // Does nothing when the table already exists in any letter case, so an existing table
            // is never changed here.
            var K = DbKind(N);
            var llTable = NamesTable(N, K).Select(x => x.ToLower());
            var M = N.ChkNssModel(T, false);
            if (llTable.Contains(M.Table.ToLower())) return; // 表存在直接跳过
            var pis = Utils.AssemblyUtils.GetPropsPublic(T);

            var sb = new StringBuilder(512);
            sb.AppendFormat("Create Table {0} (", M.Table);
            // Each mapped property adds "Name TYPE NOTNULL," to the statement. For a MySQL model
            // with string Code, int Qty and key Code, the result is Create Table T (Code
            // varchar(64) NOT NULL,Qty int(11) NOT NULL,PRIMARY KEY (Code)).
            foreach (var pi in pis)
            {
                if (pi.GetGetMethod().IsVirtual) continue;
                switch (K)
                {
                    case DbType.SQLite: CreateSqlite(sb, pi); break;
                    case DbType.MySQL: CreateMysql(sb, pi); break;
                    case DbType.SqlServer: CreateSqlServer(sb, pi); break;
                }
            }
            //
            if (!string.IsNullOrEmpty(M.Key)) sb.AppendFormat("PRIMARY KEY ({0})", M.Key);
            else sb.Remove(sb.Length - 1, 1); // 没有主键时的逗号处理

            sb.Append(")");

            // Create MY Partition
            if (K == DbType.MySQL)
            {
                // This reads T.GetProperties() rather than GetPropsPublic. At most one property
                // may carry NssPartition, and its name fills the month partition clause after the
                // closing parenthesis.
                var llPt = T.GetProperties().Where(x => x.GetCustomAttributes(typeof(NssPartition), false).Count() > 0);
                Assert.IsTrue(llPt.Count() < 2, "NssPartition only 1");
                if (llPt.Count() > 0) sb.AppendFormat(MONTH_PARTITION, llPt.First().Name);
            }

            sb.Append(";");
            // If the database rejects the statement, the error is only logged as a warning and the
            // caller is not told. The success log is written only after BulkUpdate returns.
            try
            {
                N.BulkUpdate(sb.ToString());
                logger.I("NssUtils {0}", sb);
            }
            catch (Exception ex) { logger.W(ex.Message); }
        }
        /// <summary>
        /// A property marked NssNull gets no null clause, which leaves the column nullable. Every
        /// other property gets NOT NULL.
        /// </summary>
        private static string NullOrNot(PropertyInfo pi)
        {
            bool b = pi.GetCustomAttributes(typeof(NssNull), false).Count() > 0;
            return b ? string.Empty : "NOT NULL";
        }
        /// <summary>
        /// In SQLite, enums are stored as TEXT and bools as INTEGER. This is the only dialect that
        /// maps byte[], which becomes BLOB.
        /// </summary>
        private static void CreateSqlite(StringBuilder sb, PropertyInfo pi)
        {
            if (pi.PropertyType.Equals(T_STRING) || pi.PropertyType.IsEnum) sb.AppendFormat("{0} TEXT {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_INT) || pi.PropertyType.Equals(T_BOOL)) sb.AppendFormat("{0} INTEGER {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_DATE)) sb.AppendFormat("{0} DATETIME {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_FLOAT) || pi.PropertyType.Equals(T_DOUBLE)) sb.AppendFormat("{0} REAL {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_BYTEARR)) sb.AppendFormat("{0} BLOB {1},", pi.Name, NullOrNot(pi));
        }
        /// <summary>
        /// Strings are capped at 64 characters and enums at 32. MySQL has no byte[] branch, so such
        /// a property gets no column.
        /// </summary>
        private static void CreateMysql(StringBuilder sb, PropertyInfo pi)
        {
            if (pi.PropertyType.Equals(T_STRING)) sb.AppendFormat("{0} varchar(64) {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.IsEnum) sb.AppendFormat("{0} varchar(32) {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_INT)) sb.AppendFormat("{0} int(11) {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_BOOL)) sb.AppendFormat("{0} tinyint(1) {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_DATE)) sb.AppendFormat("{0} datetime {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_FLOAT)) sb.AppendFormat("{0} float {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_DOUBLE)) sb.AppendFormat("{0} double {1},", pi.Name, NullOrNot(pi));
        }
        /// <summary>
        /// SQL Server maps both float and double to its float type, and has no byte[] branch.
        /// </summary>
        private static void CreateSqlServer(StringBuilder sb, PropertyInfo pi)
        {
            if (pi.PropertyType.Equals(T_STRING)) sb.AppendFormat("{0} varchar(64) {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.IsEnum) sb.AppendFormat("{0} varchar(32) {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_INT)) sb.AppendFormat("{0} int {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_BOOL)) sb.AppendFormat("{0} bit {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_DATE)) sb.AppendFormat("{0} datetime {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_FLOAT)) sb.AppendFormat("{0} float {1},", pi.Name, NullOrNot(pi));
            else if (pi.PropertyType.Equals(T_DOUBLE)) sb.AppendFormat("{0} float {1},", pi.Name, NullOrNot(pi));
        }

        //====================================================
        // 调整表
        //====================================================
        internal static void TableAlter(NativeSqlSupport N, Type type)
        {
            // Only adds columns that are missing. Existing columns are never dropped, retyped or
            // renamed, and each new column is a separate ALTER statement.
            var K = DbKind(N);
            var M = N.ChkNssModel(type, false);
            var llCol = NamesColumn(N, K, M.Table).Select(x => x.ToLower());

            var pis = Utils.AssemblyUtils.GetPropsPublic(type);
            foreach (var pi in pis)
            {
                if (pi.GetGetMethod().IsVirtual) continue; // 虚拟属性
                if (llCol.Contains(pi.Name.ToLower())) continue; // 存在该字段
                switch (K)
                {
                    case DbType.SQLite: AlterAddSqlite(N, M, pi); break;
                    case DbType.MySQL: AlterAddMysql(N, M, pi); break;
                    case DbType.SqlServer: AlterAddSqlServer(N, M, pi); break;
                }
            }
        }
        /// <summary>
        /// Unlike the create form, a NOT NULL column also gets a default here, because rows already
        /// in the table need a value for it. An NssNull property gets neither the constraint nor a
        /// default.
        /// </summary>
        private static string NullOrNot(PropertyInfo pi, string def)
        {
            bool b = pi.GetCustomAttributes(typeof(NssNull), false).Count() > 0;
            return b ? string.Empty : string.Format("{0} {1}", NullOrNot(pi), def);
        }
        /// <summary>
        /// Dates default to today's date in yyyy-MM-dd form, taken when this runs. Enums get
        /// DEFAULT 0 even though their column is TEXT.
        /// </summary>
        private static void AlterAddSqlite(NativeSqlSupport N, NssModel M, PropertyInfo pi)
        {
            var sb = new StringBuilder(128);
            sb.AppendFormat("Alter Table {0} ADD ", M.Table);

            if (pi.PropertyType.Equals(T_STRING)) sb.AppendFormat("{0} TEXT {1},", pi.Name, NullOrNot(pi, "DEFAULT ''"));
            else if (pi.PropertyType.IsEnum) sb.AppendFormat("{0} TEXT {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_INT) || pi.PropertyType.Equals(T_BOOL)) sb.AppendFormat("{0} INTEGER {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_FLOAT) || pi.PropertyType.Equals(T_DOUBLE)) sb.AppendFormat("{0} REAL {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_DATE)) sb.AppendFormat("{0} DATETIME {1},", pi.Name, NullOrNot(pi, string.Format("DEFAULT '{0}'", DateTime.Now.ToString("yyyy-MM-dd"))));
            else if (pi.PropertyType.Equals(T_BYTEARR)) sb.AppendFormat("{0} BLOB {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));

            // A type with no mapping gets no column, as on create.
            if (sb[sb.Length - 1] != ',') return;
            try
            {
                // Removes the trailing comma left by the type branch before the single ALTER
                // statement runs. A failure is logged as a warning, as in TableAdd.
                sb.Remove(sb.Length - 1, 1);
                N.BulkUpdate(sb.ToString());
                logger.I("NssUtils {0}", sb);
            }
            catch (Exception ex) { logger.W(ex.Message); }
        }
        /// <summary>
        /// The date default here is written as eight digits with no separators (yyyyMMdd), unlike
        /// the SQLite form.
        /// </summary>
        private static void AlterAddMysql(NativeSqlSupport N, NssModel M, PropertyInfo pi)
        {
            var sb = new StringBuilder(128);
            sb.AppendFormat("Alter Table {0} ADD ", M.Table);
            if (pi.PropertyType.Equals(T_STRING)) sb.AppendFormat("{0} varchar(64) {1},", pi.Name, NullOrNot(pi, "DEFAULT ''"));
            else if (pi.PropertyType.IsEnum) sb.AppendFormat("{0} varchar(32) {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_INT)) sb.AppendFormat("{0} int(11) {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_BOOL)) sb.AppendFormat("{0} tinyint(1) {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_DATE)) sb.AppendFormat("{0} datetime {1},", pi.Name, NullOrNot(pi, string.Format("DEFAULT '{0}'", DateTime.Now.ToString("yyyyMMdd"))));
            else if (pi.PropertyType.Equals(T_FLOAT)) sb.AppendFormat("{0} float {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_DOUBLE)) sb.AppendFormat("{0} double {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));

            // If no branch matched, the text still ends with the space after ADD, so no statement
            // is sent.
            if (sb[sb.Length - 1] != ',') return;
            try
            {
                sb.Remove(sb.Length - 1, 1);
                N.BulkUpdate(sb.ToString());
                logger.I("NssUtils {0}", sb);
            }
            catch (Exception ex) { logger.W(ex.Message); }
        }
        /// <summary>
        /// Same steps as the MySQL form. Float and double share one float branch, and there is no
        /// byte[] mapping.
        /// </summary>
        private static void AlterAddSqlServer(NativeSqlSupport N, NssModel M, PropertyInfo pi)
        {
            var sb = new StringBuilder(128);
            sb.AppendFormat("Alter Table {0} ADD ", M.Table);

            if (pi.PropertyType.Equals(T_STRING)) sb.AppendFormat("{0} varchar(64) {1},", pi.Name, NullOrNot(pi, "DEFAULT ''"));
            else if (pi.PropertyType.IsEnum) sb.AppendFormat("{0} varchar(32) {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_INT)) sb.AppendFormat("{0} int {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_BOOL)) sb.AppendFormat("{0} bit {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));
            else if (pi.PropertyType.Equals(T_DATE)) sb.AppendFormat("{0} datetime {1},", pi.Name, NullOrNot(pi, string.Format("DEFAULT '{0}'", DateTime.Now.ToString("yyyyMMdd"))));
            else if (pi.PropertyType.Equals(T_FLOAT) || pi.PropertyType.Equals(T_DOUBLE)) sb.AppendFormat("{0} float {1},", pi.Name, NullOrNot(pi, "DEFAULT 0"));

            if (sb[sb.Length - 1] != ',') return;
            try
            {
                sb.Remove(sb.Length - 1, 1);
                N.BulkUpdate(sb.ToString());
                logger.I("NssUtils {0}", sb);
            }
            catch (Exception ex) { logger.W(ex.Message); }
        }
        #endregion

        #region 索引
        //====================================================
        // 索引
        //====================================================
        internal static void TableIndex(NativeSqlSupport N, Type T, string column)
        {
            // The index name is IDX_table_column. For table Orders and column Code, it looks for
            // idx_orders_code and otherwise runs CREATE INDEX IDX_Orders_Code ON Orders (Code).
            // Errors from BulkUpdate are not caught here.
            var K = DbKind(N);
            var M = N.ChkNssModel(T, false);
            var llIdx = NamesIndex(N, K, M).Select(x => x.ToLower());

            if (llIdx.Contains(string.Format("idx_{0}_{1}", M.Table, column).ToLower())) return;
            string s = string.Format("CREATE INDEX IDX_{0}_{1} ON {0} ({1})", M.Table, column);
            N.BulkUpdate(s);
            logger.I(s);
        }
        #endregion

        private class MappingObj
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Field { get; set; }
            public string Key_Name { get; set; }
            public string Index_Name { get; set; }
        }

        /// <summary>
        /// Any product name that starts with "Microsoft SQL Server" becomes "sqlserver". The rest
        /// must equal "mysql5" or "sqlite" ignoring case, and any other name fails the assertion.
        /// </summary>
        private static DbType DbKind(NativeSqlSupport N)
        {
            string d = N.DbProvider.DbMetadata.ProductName;
            if (d.StartsWith("Microsoft SQL Server")) d = "sqlserver";
            var t = d.ToLower();

            switch (t)
            {
                case "mysql5": return DbType.MySQL;
                case "sqlite": return DbType.SQLite;
                case "sqlserver": return DbType.SqlServer;
            }
            Assert.Fail("Not yet support {0}", d);
            return DbType.SQLite;
        }
        private static List<string> NamesColumn(NativeSqlSupport N, DbType T, string table)
        {
            switch (T)
            {
                case DbType.SQLite:
                    // SQLite and MySQL put the table name straight into the statement, while SQL
                    // Server passes it as the @p0 parameter. An unmatched kind gives an empty
                    // list.
                    return N.ListT<MappingObj>(string.Format("PRAGMA table_info ({0})", table)).Select(x => x.Name).ToList();
                case DbType.MySQL:
                    return N.ListT<MappingObj>("show fields from " + table).Select(x => x.Field).ToList();
                case DbType.SqlServer:
                    var ll = N.ListT<MappingObj>("SELECT COLUMN_NAME as Name FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@p0", table);
                    return ll.Select(x => x.Name).ToList();
            }
            return new List<string>();
        }
        private static List<string> NamesTable(NativeSqlSupport N, DbType T)
        {
            switch (T)
            {
                case DbType.SQLite:
                    // Only the SQLite query sorts the names. Callers lower-case them and test with
                    // Contains, so order does not matter to them.
                    return N.ListT<string>("SELECT Name FROM sqlite_master WHERE TYPE='table' ORDER BY Name");
                case DbType.MySQL:
                    return N.ListT<string>("show tables");
                case DbType.SqlServer:
                    return N.ListT<string>("SELECT name FROM sys.tables");
            }
            return new List<string>();
        }
        private static List<string> NamesIndex(NativeSqlSupport N, DbType T, NssModel M)
        {
            switch (T)
            {
                case DbType.SQLite:
                    // The parameter marker is built from N.Dialect followed by p0, with the table
                    // name bound to it.
                    var sqlite = N.ListT<MappingObj>("SELECT Name, tbl_name FROM sqlite_master WHERE type = 'index' AND tbl_name=" + N.Dialect + "p0", M.Table);
                    return sqlite.Select(x => x.Name).ToList();
                case DbType.MySQL:
                    var mysql = N.ListT<MappingObj>("SHOW INDEX from " + M.Table);
                    return mysql.Select(x => x.Key_Name).ToList();
                case DbType.SqlServer:
                    var sqlserver = N.ListT<MappingObj>("SP_HELPINDEX " + M.Table);
                    return sqlserver.Select(x => x.Index_Name).ToList();
            }
            // Unlike NamesColumn and NamesTable, an unmatched kind here returns null rather than
            // an empty list.
            return null;
        }
    }
}
