using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zaldalor.Logging;
using Zaldalor.Utils;
using Zaldalor.LINQ;
using Zaldalor.Collections;
using Spring.Data.Common;
using Spring.Data.Core;
using Spring.Data.Generic;
using Spring.Transaction.Support;
using System.Text;
using System.Reflection;
using Spring.Transaction;

namespace Zaldalor.SQL
{
    /// <summary>
    /// Native Sql Support With Spring.net
    /// </summary>
    public class NativeSqlSupport : AdoDaoSupport
    {
        /// <summary>
        /// Shared by every instance; records failed transactions and slow updates.
        /// </summary>
        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// .NET type defValue for String type 'null'
        /// </summary>
        public string DefValue { get; set; }

        /// <summary>
        /// Required propagation: BeginTrx joins a transaction already running on the thread,
        /// otherwise it starts a new one.
        /// </summary>
        private static DefaultTransactionDefinition trxDef = new DefaultTransactionDefinition(TransactionPropagation.Required);

        /// <summary>
        /// Ref spring.xml "2-2. PlatformTransactionManager"
        /// </summary>
        public IPlatformTransactionManager TM { get; set; }

        internal IDbConnection DCN
        {
            get
            {
                return base.Connection;
            }
        }

        private static readonly Type T_STRING = typeof(string);
        private static readonly Type T_INT = typeof(int);

        /// <summary>
        /// An empty value means "use the provider's parameter prefix"; a non-empty value overrides
        /// it.
        /// </summary>
        string customDialect = string.Empty;
        /// <summary>
        /// DB's dialect const var 
        /// </summary>
        public string Dialect
        {
            // Every generated placeholder is Dialect + "p" + index. With a prefix of "@", the
            // third argument is bound as "@p2".
            get
            {
                if (!string.IsNullOrEmpty(this.customDialect))
                    return this.customDialect;
                return base.AdoTemplate.DbProvider.DbMetadata.ParameterNamePrefix;
            }
            set
            {
                this.customDialect = value;
            }
        }

        /// <summary>
        /// Database queries in the implementation of the execution of the time-out, specified in seconds.
        /// </summary>
        public int Timeout
        {
            // Seconds. This is passed straight to the template's CommandTimeout, so it applies to
            // every command this instance runs.
            set
            {
                base.AdoTemplate.CommandTimeout = value;
            }
            get
            {
                return base.AdoTemplate.CommandTimeout;
            }
        }

        /// <summary>
        /// Null string properties are written as this value in ChgT and BulkSave, because
        /// MakeDbParams rejects null.
        /// </summary>
        public NativeSqlSupport()
        {
            DefValue = string.Empty;
        }

        /// <returns>make a new transaction or join the exist transaction</returns>
        public NssTrx BeginTrx()
        {
            Assert.NotNull(this.TM, "TransactionManager is null");
            return new NssTrx() { ITS = TM.GetTransaction(trxDef) };
        }

        /// <summary>Commit</summary>
        /// <param name="nt">NssTrx</param>
        public void Commit(NssTrx nt)
        {
            ChkTrxState(nt);
            TM.Commit(nt.ITS);
        }

        /// <summary>Rollback</summary>
        /// <param name="nt">NssTrx</param>
        public void Rollback(NssTrx nt)
        {
            // A null transaction is ignored, so a caller can roll back without checking whether
            // BeginTrx returned.
            if (object.Equals(null, nt)) return;
            ChkTrxState(nt);
            TM.Rollback(nt.ITS);
        }

        private void ChkTrxState(NssTrx nt)
        {
            Assert.NotNull(this.TM, "TransactionManager is null");
            Assert.NotNull(nt, "NssTrx is null");
            Assert.NotNull(nt.ITS, "NssTrx.ITS is null");
            // Committing or rolling back a finished transaction is rejected here, before it
            // reaches the manager.
            Assert.IsFalse(nt.ITS.Completed, "Transaction already completed");
        }

        /// <summary>
        /// Names run p0, p1, … in argument order and must match the placeholders built from
        /// Dialect. Enums are sent as their member name.
        /// </summary>
        private IDbParameters MakeDbParams(params object[] args)
        {
            var builder = base.CreateDbParametersBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                var val = args[i];
                // Null can never be bound. A SQL NULL cannot be passed through these helpers.
                Assert.NotNull(val, "{0}th value is NULL", i);
                if (val.GetType().IsEnum)
                {
                    val = val.ToString();
                }
                builder.Create()
                    .Name(string.Concat("p", i))
                    .Value(val);
            }
            return builder.GetParameters();
        }

        /// <summary>
        /// Do Normal TRX(Begin->Do->Commit)
        /// ex)
        ///     nss.TRX(()=>{
        ///         nss.INFO.add(n);
        ///         nss.BIZ.createLsk(n.CODE);
        ///     });
        /// </summary>
        /// <param name="method">How wants to do on TRX</param>
        /// <returns>True if Commit, False if Exception </returns>
        public bool DoTrx(TAction method)
        {
            // All overloads pack their arguments into an object array and share the private DoTrx.
            return this.DoTrx(method, new object[0]);
        }

        /// <summary>
        /// Do Normal TRX(Begin->Do->Commit)
        /// ex)
        ///     nss.TRX(()=>{
        ///         nss.INFO.add(n);
        ///         nss.BIZ.createLsk(n.CODE);
        ///     });
        /// </summary>
        /// <param name="method">How wants to do on TRX</param>
        /// <param name="arg">args in the method</param>
        /// <typeparam name="T">arg's type</typeparam>
        /// <returns>True if Commit, False if Exception </returns>
        public bool DoTrx<T>(TAction<T> method, T arg)
        {
            return this.DoTrx(method, new object[]{arg});
        }

        /// <summary>
        /// Do Normal TRX(Begin->Do->Commit)
        /// ex)
        ///     nss.TRX(()=>{
        ///         nss.INFO.add(n);
        ///         nss.BIZ.createLsk(n.CODE);
        ///     });
        /// </summary>
        /// <param name="method">How wants to do on TRX</param>
        /// <param name="arg1">args in the method</param>
        /// <param name="arg2">args in the method</param>
        /// <typeparam name="T1">arg1's type</typeparam>
        /// <typeparam name="T2">arg2's type</typeparam>
        /// <returns>True if Commit, False if Exception </returns>
        public bool DoTrx<T1, T2>(TAction<T1, T2> method, T1 arg1, T2 arg2)
        {
            return this.DoTrx(method, new object[] { arg1, arg2 });
        }

        /// <summary>
        /// Do Normal TRX(Begin->Do->Commit)
        /// ex)
        ///     nss.TRX(()=>{
        ///         nss.INFO.add(n);
        ///         nss.BIZ.createLsk(n.CODE);
        ///     });
        /// </summary>
        /// <param name="method">How wants to do on TRX</param>
        /// <param name="arg1">args in the method</param>
        /// <param name="arg2">args in the method</param>
        /// <param name="arg3">args in the method</param>
        /// <typeparam name="T1">arg1's type</typeparam>
        /// <typeparam name="T2">arg2's type</typeparam>
        /// <typeparam name="T3">arg3's type</typeparam>
        /// <returns>True if Commit, False if Exception </returns>
        public bool DoTrx<T1, T2, T3>(TAction<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            return this.DoTrx(method, new object[] { arg1, arg2, arg3 });
        }

        /// <summary>
        /// Do Normal TRX(Begin->Do->Commit)
        /// ex)
        ///     nss.TRX(()=>{
        ///         nss.INFO.add(n);
        ///         nss.BIZ.createLsk(n.CODE);
        ///     });
        /// </summary>
        /// <param name="method">How wants to do on TRX</param>
        /// <param name="arg1">args in the method</param>
        /// <param name="arg2">args in the method</param>
        /// <param name="arg3">args in the method</param>
        /// <param name="arg4">args in the method</param>
        /// <typeparam name="T1">arg1's type</typeparam>
        /// <typeparam name="T2">arg2's type</typeparam>
        /// <typeparam name="T3">arg3's type</typeparam>
        /// <typeparam name="T4">arg4's type</typeparam>
        /// <returns>True if Commit, False if Exception </returns>
        public bool DoTrx<T1, T2, T3, T4>(TAction<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            return this.DoTrx(method, new object[] { arg1, arg2, arg3, arg4 });
        }

        /// <summary>
        /// Any exception from the delegate is logged and rolled back, then reported as false
        /// instead of rethrown.
        /// </summary>
        private bool DoTrx(Delegate dlg, params object[] args)
        {
            // This call is outside the try, so a failure to begin a transaction propagates to the
            // caller rather than returning false.
            NssTrx nt = this.BeginTrx();
            try
            {
                dlg.DynamicInvoke(args);
                this.Commit(nt);
                return true;
            }
            catch (Exception e)
            {
                logger.E(e);
                // A failed commit has already completed the transaction.
                if (!nt.ITS.Completed) this.Rollback(nt);
                return false;
            }
        }

        #region TableCreate

        /// <summary>
        /// Supported by TableProvider Modules
        /// </summary>
        /// <param name="type">type decorated by NssModel Attribute</param>
        public void TableChk(Type type)
        {
            NssUtils.TableChk(this, type);
        }

        /// <summary>
        /// Supported by TableProvider Modules
        /// </summary>
        /// <param name="type">type decorated by NssModel Attribute</param>
        public void TableAdd(Type type)
        {
            NssUtils.TableAdd(this, type);

            // The table is created first; each property marked NssIndex then gets its own index.
            type.GetProperties().Where(x => 0 < x.GetCustomAttributes(typeof(NssIndex), false).Count()).FwEach(
                x => this.TableIndex(type, x.Name));
        }

        /// <summary>
        /// Supported by TableProvider Modules
        /// </summary>
        /// <param name="assembly">assembly has table-definitions</param>
        public void TableAdd(string assembly)
        {
            // Loads the assembly by name. Only types carrying NssModel directly are processed.
            Assembly.Load(assembly).GetTypes().Where(x => 0 < x.GetCustomAttributes(typeof(NssModel), false).Count()).FwEach(
                x => this.TableAdd(x));
        }

        /// <summary>
        /// Supported by TableProvider Modules
        /// </summary>
        /// <param name="type">type decorated by NssModel Attribute</param>
        public void TableAlter(Type type)
        {
            NssUtils.TableAlter(this, type);
            // Indexes are applied again after the alter for every NssIndex property.
            type.GetProperties().Where(x => 0 < x.GetCustomAttributes(typeof(NssIndex), false).Count()).FwEach(
                x => this.TableIndex(type, x.Name));
        }

        /// <summary>
        /// Supported by TableProvider Modules
        /// </summary>
        /// <param name="assembly">assembly has table-definitions</param>
        public void TableAlter(string assembly)
        {
            Assembly.Load(assembly).GetTypes().Where(x => 0 < x.GetCustomAttributes(typeof(NssModel), false).Count()).FwEach(
                x => this.TableAlter(x));
        }

        private void TableIndex(Type type, string column)
        {
            NssUtils.TableIndex(this, type, column);
        }
        #endregion

        /// <summary>
        /// Insert/Update/Delete
        /// </summary>
        /// <param name="cmd">SQL</param>
        /// <param name="args">Parameters</param>
        /// <returns>result of the changed rows</returns>
        public int BulkUpdate(string cmd, params object[] args)
        {
            try
            {
                this.ChkConnection();
                // Execution time is measured here; beyond 1000 per SwUtils the statement is logged
                // as slow.
                long t1 = SwUtils.T;
                var cnt = base.AdoTemplate.ExecuteNonQuery(CommandType.Text, cmd, MakeDbParams(args));
                if (SwUtils.Gt(t1, 1000)) logger.W("{0} BulkUpdate takes long time '{1}'", SwUtils.F(t1), cmd);
                return cnt;
            }
            catch (Exception exc)
            {
                // The failure is reported with the SQL, each argument and the original exception.
                Assert.Fail("{0} args:{1}{2}{3}", cmd, this.ArgsLog(args), Environment.NewLine, exc);
            }
            return 0;
        }

        /// <summary>
        /// For args {5, "A"} this produces "0th:'5',1th:'A',".
        /// </summary>
        private string ArgsLog(object[] args)
        {
            string str = string.Empty;
            for (int i = 0; i < args.Length; i++)
			    str += string.Format("{0}th:'{1}',", i, args[i]);
            return str;
        }

        /// <summary>
        /// GetT...
        /// </summary>
        /// <typeparam name="T">ModelObj with NSSMODEL Attribute</typeparam>
        public T GetT<T>(string cmd, params object[] args)
        {
            return this.QueryForObject<T>(cmd, args);
        }

        /// <summary>
        /// Used Many time on sql
        /// </summary>
        /// <typeparam name="T">Type of Return</typeparam>
        /// <param name="cmd">sql</param>
        /// <param name="args">params</param>
        /// <returns>T</returns>
        public T QueryForObject<T>(string cmd, params object[] args)
        {
            return this.QueryForObject<T>(cmd, new ObjPropRowMapper<T>(), args);
        }

        /// <summary>Template to get one T</summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="cmd">SQL</param>
        /// <param name="rowMapper">Row Mapping tool</param>
        /// <param name="args">Parameters</param>
        /// <returns>T</returns>
        protected T QueryForObject<T>(string cmd, IRowMapper<T> rowMapper, params object[] args)
        {
            this.ChkConnection();
            var dbParams = MakeDbParams(args);
            // Strings and all value types are read from the first column only, and AfterMapping is
            // not invoked for them.
            if (this.Is1Column<T>())
                return base.AdoTemplate.QueryForObjectDelegate<T>(CommandType.Text, cmd, new RowMapperDelegate<T>(this.Mapping1Field<T>), dbParams);
            var obj = base.AdoTemplate.QueryForObject<T>(CommandType.Text, cmd, rowMapper, dbParams);
            // Lets mapped model objects finish their own initialisation.
            InvokeAfterMapping(obj);
            return obj;
        }

        public IList<T> QueryForList<T>(string cmd, params object[] args)
        {
            return this.QueryForList<T>(cmd, new ObjPropRowMapper<T>(), args);
        }

        /// <summary>
        /// Used Many time on sql
        /// </summary>
        /// <typeparam name="T">Type of Return</typeparam>
        /// <param name="cmd">sql</param>
        /// <param name="args">params</param>
        /// <returns>List(T)</returns>
        public List<T> ListT<T>(string cmd, params object[] args)
        {
            return this.QueryForList<T>(cmd, args) as List<T>;
        }

        /// <summary>
        /// SELECT * FROM TBNAME
        /// </summary>
        /// <typeparam name="T">ModelObj with NSSMODEL</typeparam>
        /// <returns>List(T)</returns>
        public List<T> ListT<T>()
        {
            // Only Table is required here; the key is not needed for a full-table select.
            var nm = this.ChkNssModel(typeof(T), false);
            var sql = string.Format("SELECT * FROM {0}", nm.Table);
            return this.ListT<T>(sql);
        }

        /// <summary>
        /// Any value type counts, including enums, DateTime and user structs, not just primitives.
        /// </summary>
        private bool Is1Column<T>()
        {
            return typeof(T).Equals(T_STRING) || typeof(T).IsPrimitive || typeof(T).IsValueType;
        }

        /// <summary>Template to get list of T</summary>
        /// <typeparam name="T">Type</typeparam>
        /// <param name="cmd">SQL</param>
        /// <param name="rowMapper">Row Mapping tool</param>
        /// <param name="args">Parameters</param>
        /// <returns>A List of T if exist or an empty list.</returns>
        protected IList<T> QueryForList<T>(string cmd, IRowMapper<T> rowMapper, params object[] args)
        {
            // Single-column results skip ObjPropRowMapper and the AfterMapping hook.
            if (this.Is1Column<T>()) return this.QueryFor1Column<T>(cmd, args);

            ///ADO.NET
            this.ChkConnection();
            var rs = base.AdoTemplate.QueryWithRowMapper(CommandType.Text, cmd, rowMapper, MakeDbParams(args));
            foreach (var item in rs)
            {
                InvokeAfterMapping(item);
            }
            return rs;
        }

        /// <summary>
        /// Runs for every mapped row that implements INssObject; other types pass through
        /// unchanged.
        /// </summary>
        private void InvokeAfterMapping(object item)
        {
            if (item is INssObject)
            {
                (item as INssObject).AfterMapping();
            }
        }

        /// <summary>
        /// Done by SELECT COUNT(*)
        /// </summary>
        /// <param name="cmd">SQL</param>
        /// <param name="args">Parameters</param>
        /// <returns>Result</returns>
        public int QueryForInt(string cmd, params object[] args)
        {
            this.ChkConnection();
            var obj = base.AdoTemplate.ExecuteScalar(CommandType.Text, cmd, MakeDbParams(args));
            // A null scalar converts to 0.
            return Convert.ToInt32(obj);
        }

        /// <summary>
        /// Use this as technic.
        /// </summary>
        /// <typeparam name="T">Dynamic?</typeparam>
        /// <param name="cmd">SQL</param>
        /// <param name="args">Parameters</param>
        /// <returns>Rows only Columns</returns>
        public IList<IDictionary<string, T>> QueryForNestedKvList<T>(string cmd, params object[] args)
        {
            this.ChkConnection();
            // One dictionary per row, keyed by column name; see MappingMap for duplicate names.
            return base.AdoTemplate.QueryWithRowMapperDelegate(CommandType.Text, cmd,
                                                                    new RowMapperDelegate<IDictionary<string, T>>(MappingMap<T>),
                                                                    MakeDbParams(args)
                                                                    );
        }

        /// <summary>
        /// Used)
        /// IList<IList<T>> lst = GetList<IList<T>>("...");
        /// foreach(IList<T> dr : lst ) {
        /// </summary>
        /// <typeparam name="T">T</typeparam>
        /// <param name="cmd">SQL</param>
        /// <param name="args">Parameters</param>
        /// <returns>IList<T></returns>
        public IList<IList<T>> QueryForNestedList<T>(string cmd, params object[] args)
        {
            this.ChkConnection();
            return base.AdoTemplate.QueryWithRowMapperDelegate(CommandType.Text, cmd,
                                                                    new RowMapperDelegate<IList<T>>(MappingList<T>),
                                                                    MakeDbParams(args)
                                                                    );
        }

        private void ChkConnection()
        {
            Assert.NotNull(base.AdoTemplate, "AdoTemplate is null");
            Assert.NotNull(base.AdoTemplate.DbProvider, "DbProvider is null");
        }

        private IList<T> QueryFor1Column<T>(string cmd, params object[] args)
        {
            this.ChkConnection();
            return base.AdoTemplate.QueryWithRowMapperDelegate(CommandType.Text, cmd, new RowMapperDelegate<T>(this.Mapping1Field<T>), MakeDbParams(args));
        }

        /// <summary>
        /// Based By NSS_PRIMARY_KEY Attribute. key value should be not null
        /// Spec.NssModel.Key
        /// </summary>
        /// <param name="obj">Object with NssModel</param>
        /// <returns>result of the changed rows</returns>
        public int ChgT(object obj)
        {
            // Builds "UPDATE table SET col=…p0,… WHERE key=…pN". With properties Id (key), Name
            // and Qty this becomes "SET Name=@p0,Qty=@p1 WHERE Id=@p2".
            var type = obj.GetType();
            var nm = this.ChkNssModel(type, true);
            var props = AssemblyUtils.GetPropsPublic(type);
            var args = new List<object>(props.Length);
            StringBuilder cmd = new StringBuilder(256);
            cmd.AppendFormat("UPDATE {0} SET ", nm.Table);
            object keyVal = null;
            int i = 0;
            foreach (var prop in props)
            {
                // Properties with virtual getters are never treated as columns.
                if (prop.GetGetMethod().IsVirtual) continue;
                object val = prop.GetValue(obj, null);
                // Null strings become DefValue because MakeDbParams rejects null. A null of any
                // other type still fails there.
                if (val == null && prop.PropertyType.Equals(T_STRING))
                    val = this.DefValue;
                if (prop.PropertyType.IsEnum)
                    val = val.ToString();

                // The key is kept out of the SET list. It is bound last, using the index that
                // follows the final SET column.
                if (prop.Name.Equals(nm.Key))
                {
                    keyVal = val;
                }
                else
                {
                    args.Add(val);
                    cmd.AppendFormat("{0}={1}p{2},", prop.Name, this.Dialect, i++);
                }
            }
            Assert.NotNull(keyVal, "NssKey value is null {0}", obj.GetType());
            // Drops the trailing comma left by the loop.
            cmd.Remove(cmd.Length - 1, 1);
            cmd.AppendFormat(" WHERE {0}={1}p{2}", nm.Key, this.Dialect, i);
            args.Add(keyVal);
            return this.BulkUpdate(cmd.ToString(), args.ToArray());
        }

        /// <summary>
        /// Change with key
        /// </summary>
        /// <param name="TT">Table infos</param>
        /// <param name="key">search</param>
        /// <param name="v">to be changed</param>
        /// <param name="column">column</param>
        /// <returns>result of the changed rows</returns>
        public int ChgK(Type TT, object key, object v, string column)
        {
            var nm = this.ChkNssModel(TT, true);
            // p0 is the new value and p1 is the key. The column name is inserted into the SQL text
            // as given.
            var cmd = string.Format("UPDATE {1} SET {2}={0}p0 WHERE {3}={0}p1", this.Dialect, nm.Table, column, nm.Key);
            return this.BulkUpdate(cmd, new object[] { v, key });
        }

        /// <summary>
        /// GetByNssKey<T>
        /// </summary>
        /// <typeparam name="T">Column Structure</typeparam>
        /// <param name="key">Key Value</param>
        /// <returns>row of the key</returns>
        public T GetK<T>(object key)
        {
            Type TT = typeof(T);
            var nm = ChkNssModel(TT, true);
            string cmd = string.Format("SELECT * FROM {0} WHERE {1}={2}p0", nm.Table, nm.Key, this.Dialect);
            // Uses the object row mapper unless T is a single-column type.
            return this.QueryForObject<T>(cmd, new object[] { key });
        }

        /// <summary>
        /// SQLUpdateByNssKey
        /// </summary>
        /// <param name="TT">Column Structure</param>
        /// <param name="key">Key Value</param>
        /// <returns>result of the deleted rows</returns>
        public int DelK(Type TT, object key)
        {
            var nm = this.ChkNssModel(TT, true);
            string cmd = string.Format("DELETE FROM {0} WHERE {1}={2}p0", nm.Table, nm.Key, this.Dialect);
            return this.BulkUpdate(cmd, new object[] { key });
        }

        /// <summary>
        /// Count by NssKey
        /// </summary>
        /// <param name="TT">Column Structure</param>
        /// <param name="key">Key Value</param>
        /// <returns>True if exist</returns>
        public bool HasK(Type TT, object key)
        {
            var nm = this.ChkNssModel(TT, true);
            // Counts the matching key values; any count above zero means the row exists.
            string cmd = string.Format("SELECT COUNT({1}) FROM {0} WHERE {1}={2}p0", nm.Table, nm.Key, this.Dialect);
            return this.QueryForInt(cmd, new object[] { key }) > 0;
        }

        /// <summary>
        /// Add an obj to table
        /// </summary>
        /// <param name="obj">A structure with NssModel have Table</param>
        public int AddT(object obj)
        {
            var type = obj.GetType();
            // Inserts only need Table; a key attribute is not required.
            var nm = this.ChkNssModel(type, false);
            return this.BulkSave(obj, nm.Table);
        }

        /// <summary>
        /// Save obj
        /// </summary>
        /// <param name="obj">DTO</param>
        /// <returns>결과행수</returns>
        public int BulkSave(object obj)
        {
            // The table name is taken from the object's class name rather than from NssModel.
            return BulkSave(obj, AssemblyUtils.GetClsName(obj));
        }

        /// <summary>
        /// Save obj
        /// </summary>
        /// <param name="obj">DTO</param>
        /// <returns>결과행수</returns>
        public int BulkSave(object obj, string table) {
            // With properties Name and Qty this produces "insert into T (Name,Qty) values
            // (@p0,@p1) ".
            var props = AssemblyUtils.GetPropsPublic(obj.GetType());
            var args = new List<object>(props.Length);
            StringBuilder sql = new StringBuilder(512);
            sql.AppendFormat("insert into {0} (", table);
            object val;
            foreach (var prop in props)
            {
                if (!prop.GetGetMethod().IsVirtual)
                {
                    val = prop.GetValue(obj, null);
                    if (val == null && prop.PropertyType.Equals(T_STRING)) val = this.DefValue;
                    if (prop.PropertyType.IsEnum) val = val.ToString();
                    args.Add(val);
                    sql.AppendFormat("{0},", prop.Name);
                }
            }
            sql.Remove(sql.Length - 1, 1);
            sql.Append(") values (");
            /// values '...'
            for (int i = 0; i < args.Count; i++)
            {
                
                sql.AppendFormat("{0}p{1},", Dialect, i);
            }
            sql.Remove(sql.Length - 1, 1);
            sql.Append(") ");
            return this.BulkUpdate(sql.ToString(), args.ToArray());
        }

        /// <summary>
        /// All-or-nothing. Any failure rolls back every insert, returns 0 and does not rethrow.
        /// </summary>
        private int BulkSave(object[] obj, string table)
        {
            int rows = 0;
            var nt = this.BeginTrx();
            try
            {
                foreach (var item in obj)
                {
                    rows += this.BulkSave(item, table);
                }
                this.Commit(nt);
            }
            catch (Exception)
            {
                if (!nt.ITS.Completed) this.Rollback(nt);
                rows = 0;
            }
            return rows;
        }

        /// <summary>Change DBNull to default value</summary>
        /// <typeparam name="T">Value's Type</typeparam>
        /// <param name="fieldIdx">field index0></param>
        /// <returns>if DBNull, default of T.</returns>
        private T ChgDefValueInDBNull<T>(IDataReader dr, int fieldIdx)
        {
            // DBNull yields default(T), so 0 for int and null for reference types.
            object o = null;
            try
            {
                if (dr.IsDBNull(fieldIdx))
                {
                    return default(T);
                }
                o = dr.GetValue(fieldIdx);
            }
            catch (Exception) { return (T)o; }

            try
            {
                Type CT = typeof(T);
                // Int targets go through Convert.ChangeType, so a long or decimal column value of
                // 3 reads as int 3.
                if (CT.Equals(NativeSqlSupport.T_INT))
                {
                    return (T)Convert.ChangeType(o, NativeSqlSupport.T_INT);
                }
                // Enums are stored as their member name.
                if (CT.IsEnum) return (T)EnumUtils.ObjV(CT, o.ToString());
                // Other types are cast directly; if the cast throws, Convert.ChangeType is tried
                // instead.
                return (T)o;
            }
            catch (Exception) { return (T)Convert.ChangeType(o, typeof(T)); }
        }

        private T Mapping1Field<T>(IDataReader dr, int rowNum)
        {
            // Only column 0 is read; extra columns are ignored.
            return this.ChgDefValueInDBNull<T>(dr, 0);
        }

        private IList<T> MappingList<T>(IDataReader dr, int rowNum)
        {
            var len = dr.FieldCount;
            List<T> lst = new List<T>(len);
            for (int i = 0; i < len; i++)
            {
                lst.Add(this.ChgDefValueInDBNull<T>(dr, i));
            }
            return lst;
        }

        /// <summary>
        /// Duplicate column names get "_" plus their index. Two "ID" columns at positions 0 and 3
        /// become "ID" and "ID_3".
        /// </summary>
        private IDictionary<string, T> MappingMap<T>(IDataReader dr, int rowNum)
        {
            var len = dr.FieldCount;
            IDictionary<string, T> map = new Dictionary<string, T>(len);
            for (int i = 0; i < len; i++)
            {
                var key = dr.GetName(i);
                var dup = map.ContainsKey(key);
                if (dup) key += ("_" + i);
                map.Add(key, this.ChgDefValueInDBNull<T>(dr, i));
            }
            return map;
        }

        internal NssModel ChkNssModel(Type TT, bool chkKey)
        {
            // The attribute must sit on the type itself, because inherited attributes are not
            // searched, and it must appear exactly once.
            var attrs = TT.GetCustomAttributes(Foco.T_NSS_MODEL, false);
            Assert.AreEqual(1, attrs.Length, "NssModel not set {0}", TT);
            var nm = attrs[0] as NssModel;
            Assert.IsFalse(string.IsNullOrEmpty(nm.Table), "NssModel Table not set {0}", TT);
            // A key is enforced only for operations that filter by key.
            if (chkKey) Assert.IsFalse(string.IsNullOrEmpty(nm.Key), "NssModel Key not set {0}", TT);
            return nm;
        }
    }
}
