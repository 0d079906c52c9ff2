/*
 * Generic data access for entity type T over NativeSqlSupport, which must be set through Nss
 * before any call. The table name comes from T's NssModel and feeds SELECT, COUNT, UPDATE and
 * DELETE prefixes; parameters are written as Dialect followed by p0, p1. Single reads turn
 * failures into default(T), and batch changes run in one transaction that rolls back on any error.
 */
using System;
using System.Collections.Generic;
using Zaldalor;
using Zaldalor.Utils;
using System.Collections;
using System.Diagnostics;

namespace Zaldalor.SQL
{
    public class NssTemplate<T>
    {
        protected static Zaldalor.Logging.Logger logger = Zaldalor.Logging.Logger.GetLogger();

        public NativeSqlSupport Nss
        {
            protected get;
            set;
        }

        protected NssModel ModelN
        {
            get
            {
                return Nss.ChkNssModel(typeof(T), false);
            }
        }

        protected string SQL_SELECT
        {
            get
            {
                return string.Format("SELECT * FROM {0} ",
                    ModelN.Table);
            }
        }

        protected string SQL_COUNT
        {
            get
            {
                return string.Format("SELECT COUNT(*) FROM {0} ",
                    ModelN.Table);
            }
        }

        protected string SQL_UPDATE
        {
            get
            {
                return string.Format("UPDATE {0} SET ",
                    ModelN.Table);
            }
        }

        protected string SQL_DELETE
        {
            get
            {
                return string.Format("DELETE FROM {0} ",
                    ModelN.Table);
            }
        }

        protected virtual bool HasN(Object key)
        {
            return Nss.HasK(typeof(T), key);
        }

        /// <summary>
        /// An empty result returns default(T) silently, and any other failure is logged as a
        /// warning and also returns default(T), so callers cannot tell a missing row from an error.
        /// </summary>
        protected virtual T GetN(Object key)
        {
            try
            {
                return Nss.GetK<T>(key);
            }
            catch (global::Spring.Dao.EmptyResultDataAccessException)
            {
                return default(T);
            }
            catch(Exception e)
            {
                logger.W("NssTemplate GetN Fail:{0}, Key:'{1}' {2}", typeof(T), key, e.Message);
                return default(T);
            }
        }

        protected virtual T GetSqlN(string cmd, params Object[] args)
        {
            try
            {
                return Nss.GetT<T>(cmd, args);
            }
            catch (Exception e)
            {
                // Logs the command, the arguments and the exception with a stack trace of the
                // current call.
                logger.E("NssTemplate GetSqlN Fail{2}{0}{2}Args {1}{2}{3}{2}{4}",
                    cmd, ArgsLog(args), Environment.NewLine, e,
                    new StackTrace(true));
                return default(T);
            }
        }

        private string ArgsLog(object[] args)
        {
            // Example: args ("a", 5) give "0th:'a',1th:'5',".
            var ret = string.Empty;
            for (int i = 0; i < args.Length; i++)
            {
                ret += string.Format("{0}th:'{1}'," + "", i, args[i]);
            }
            return ret;
        }

        public T this[Object key]
        {
            get
            {
                return GetN(key);
            }
        }

        protected virtual int ChgN(T v)
        {
            return Nss.ChgT(v);
        }

        /// <summary>
        /// Sums rows changed; on any exception the whole batch is rolled back and 0 is returned, so
        /// 0 means failure or no change.
        /// </summary>
        protected virtual int ChgN(IEnumerable<T> ll)
        {
            int rs = 0;
            NssTrx trx = Nss.BeginTrx();
            try
            {
                foreach (T v in ll)
                {
                    rs += ChgN(v);
                }
                Nss.Commit(trx);
            }
            catch (Exception e)
            {
                logger.E(e);
                Nss.Rollback(trx);
                rs = 0;
            }
            return rs;
        }

        protected virtual int ChgN(Object key, Object v, String column)
        {
            Assert.NotNull(key, "ChgN key is null");
            NssModel m = Nss.ChkNssModel(typeof(T), true);
            // Example with table Foo, column Name and key Id: "UPDATE Foo SET Name=" + Dialect +
            // "p0 WHERE Id=" + Dialect + "p1", with v bound as p0 and key as p1.
            var cmd = string.Format("{1}{2}={0}p0 WHERE {3}={0}p1",
                Nss.Dialect, SQL_UPDATE, column, m.Key);
            return SqlN(cmd, v, key);
        }

        protected virtual int ChgN(Object v, String column)
        {
            NssModel m = ModelN;
            // No WHERE clause, so the value is set in every row of the table.
            var cmd = string.Format("{1}{2}={0}p0",
                Nss.Dialect, SQL_UPDATE, column);
            return SqlN(cmd, v);
        }

        protected virtual int DelN(Object key)
        {
            return Nss.DelK(typeof(T), key);
        }

        protected virtual int DelN(Object v, String column)
        {
            // Deletes every row whose column equals v.
            var cmd = string.Format("{1}WHERE {2}={0}p0"
                , Nss.Dialect, SQL_DELETE, column);
            return SqlN(cmd, v);
        }

        public virtual void AddN(T v)
        {
            Nss.AddT(v);
        }

        protected virtual void AddN(IEnumerable<T> ll)
        {
            // All rows are saved in one transaction; on failure it logs and rolls back without
            // rethrowing or returning a count.
            NssTrx trx = Nss.BeginTrx();
            try
            {
                var t = ModelN.Table;
                foreach (var v in ll)
                {
                    Nss.BulkSave(v, t);
                }
                Nss.Commit(trx);
            }
            catch (Exception e)
            {
                logger.E(e);
                Nss.Rollback(trx);
            }
        }

        public virtual List<T> All
        {
            get
            {
                return Nss.ListT<T>();
            }
        }

        protected virtual List<T> ListN(string cmd, params Object[] args)
        {
            return Nss.ListT<T>(cmd, args);
        }

        protected int SqlN(string cmd, params Object[] args)
        {
            // Only a command longer than six characters whose first six read SELECT in any case
            // goes to QueryForInt; others, including one with a leading space, run as BulkUpdate.
            // Example: "select count(*) from Foo" returns an int from QueryForInt.
            if (cmd.Length > 6)
            {
                String t = cmd.Substring(0, 6);
                if (t.ToUpper().Equals("SELECT"))
                {
                    return Nss.QueryForInt(cmd, args);
                }
            }
            return Nss.BulkUpdate(cmd, args);
        }
    }
}
