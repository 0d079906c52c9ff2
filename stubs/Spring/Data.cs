// Stand-in for Spring.NET's ADO support (not served by any registry here): only the types and members
// the project calls, doing the work on plain ADO.NET through served providers (MySqlConnector for
// MySQL/MariaDB, Microsoft.Data.Sqlite for SQLite; SqlClient from the framework). A transaction is
// bound to the thread and provider: a nested GetTransaction joins the outer one, only the outermost
// Commit commits, and a rollback inside marks the whole transaction rollback-only.
using System;
using System.Collections.Generic;
using System.Data;
using Spring.Dao;
using Spring.Data.Common;
using Spring.Data.Core;
using Spring.Transaction;

namespace Spring.Dao
{
    /// <summary>
    /// Derives straight from Exception in this stub, whereas in Spring.NET it is a
    /// DataAccessException, so code that catches DataAccessException does not see it or
    /// EmptyResultDataAccessException here.
    /// </summary>
    public class IncorrectResultSizeDataAccessException : Exception
    {
        public IncorrectResultSizeDataAccessException(string message) : base(message) { }
    }

    public class EmptyResultDataAccessException : IncorrectResultSizeDataAccessException
    {
        public EmptyResultDataAccessException(string message) : base(message) { }
    }
}

namespace Spring.Data.Common
{
    public interface IDbMetadata
    {
        string ParameterNamePrefix { get; }
        string ProductName { get; }
    }

    public interface IDbProvider
    {
        string ConnectionString { get; set; }
        IDbMetadata DbMetadata { get; }
        IDbConnection CreateConnection();
    }

    internal class DbMetadata : IDbMetadata
    {
        public string ParameterNamePrefix { get; set; }
        public string ProductName { get; set; }
    }

    internal class DbProvider : IDbProvider
    {
        private readonly System.Data.Common.DbProviderFactory factory;

        public DbProvider(System.Data.Common.DbProviderFactory factory, string productName)
        {
            this.factory = factory;
            DbMetadata = new DbMetadata { ParameterNamePrefix = "@", ProductName = productName };
        }

        public string ConnectionString { get; set; }
        public IDbMetadata DbMetadata { get; private set; }

        public IDbConnection CreateConnection()
        {
            var c = factory.CreateConnection();
            c.ConnectionString = ConnectionString;
            return c;
        }
    }

    public static class DbProviderFactory
    {
        /// <summary>Where the real library reads extra provider definitions; the providers are built in here.</summary>
        public static string DBPROVIDER_ADDITIONAL_RESOURCE_NAME { get; set; }

        public static IDbProvider GetDbProvider(string name)
        {
            switch (name)
            {
                case "Zaldalor.MySql": return new DbProvider(MySqlConnector.MySqlConnectorFactory.Instance, "MySQL5");
                case "Zaldalor.SQLite": return new DbProvider(Microsoft.Data.Sqlite.SqliteFactory.Instance, "SQLite");
                case "System.Data.SqlClient": return new DbProvider(System.Data.SqlClient.SqlClientFactory.Instance, "Microsoft SQL Server");
            }
            throw new ArgumentException("No database provider named " + name);
        }
    }

    /// <summary>Named values, bound to a command as prefix + name.</summary>
    public interface IDbParameters
    {
        IList<KeyValuePair<string, object>> Values { get; }
    }

    public interface IDbParameterConfigurer
    {
        IDbParameterConfigurer Name(string name);
        IDbParameterConfigurer Value(object value);
    }

    public interface IDbParametersBuilder
    {
        IDbParameterConfigurer Create();
        IDbParameters GetParameters();
    }

    internal class DbParametersBuilder : IDbParametersBuilder, IDbParameters
    {
        private class Configurer : IDbParameterConfigurer
        {
            internal DbParametersBuilder Owner;
            internal int Index;

            public IDbParameterConfigurer Name(string name)
            {
                Owner.Values[Index] = new KeyValuePair<string, object>(name, Owner.Values[Index].Value);
                return this;
            }

            public IDbParameterConfigurer Value(object value)
            {
                Owner.Values[Index] = new KeyValuePair<string, object>(Owner.Values[Index].Key, value);
                return this;
            }
        }

        public IList<KeyValuePair<string, object>> Values { get; private set; }

        public DbParametersBuilder()
        {
            Values = new List<KeyValuePair<string, object>>();
        }

        public IDbParameterConfigurer Create()
        {
            Values.Add(new KeyValuePair<string, object>("p" + Values.Count, null));
            return new Configurer { Owner = this, Index = Values.Count - 1 };
        }

        public IDbParameters GetParameters()
        {
            return this;
        }
    }
}

namespace Spring.Transaction
{
    public enum TransactionPropagation
    {
        Required
    }

    public interface ITransactionDefinition
    {
        TransactionPropagation PropagationBehavior { get; }
    }

    public interface ITransactionStatus
    {
        bool Completed { get; }
    }

    public interface IPlatformTransactionManager
    {
        ITransactionStatus GetTransaction(ITransactionDefinition definition);
        void Commit(ITransactionStatus status);
        void Rollback(ITransactionStatus status);
    }

    public class UnexpectedRollbackException : Exception
    {
        public UnexpectedRollbackException(string message) : base(message) { }
    }
}

namespace Spring.Transaction.Support
{
    public class DefaultTransactionDefinition : ITransactionDefinition
    {
        public DefaultTransactionDefinition(TransactionPropagation propagation)
        {
            PropagationBehavior = propagation;
        }

        public TransactionPropagation PropagationBehavior { get; private set; }
    }
}

namespace Spring.Data.Core
{
    /// <summary>The connection and transaction a thread holds for one provider.</summary>
    internal class ConnectionHolder
    {
        [ThreadStatic] private static Dictionary<IDbProvider, ConnectionHolder> bound;

        public IDbConnection Connection;
        public IDbTransaction Transaction;
        public bool RollbackOnly;

        public static ConnectionHolder Get(IDbProvider dp)
        {
            ConnectionHolder h = null;
            if (bound != null) bound.TryGetValue(dp, out h);
            return h;
        }

        public static void Bind(IDbProvider dp, ConnectionHolder h)
        {
            if (bound == null) bound = new Dictionary<IDbProvider, ConnectionHolder>();
            if (h == null) bound.Remove(dp);
            else bound[dp] = h;
        }
    }

    internal class AdoTransactionStatus : ITransactionStatus
    {
        public ConnectionHolder Holder;
        public bool IsNew;
        public bool Completed { get; set; }
    }

    public class AdoPlatformTransactionManager : IPlatformTransactionManager
    {
        public AdoPlatformTransactionManager() { }

        public AdoPlatformTransactionManager(IDbProvider dbProvider)
        {
            DbProvider = dbProvider;
        }

        public IDbProvider DbProvider { get; set; }

        public ITransactionStatus GetTransaction(ITransactionDefinition definition)
        {
            var h = ConnectionHolder.Get(DbProvider);
            if (h != null) return new AdoTransactionStatus { Holder = h };
            h = new ConnectionHolder { Connection = DbProvider.CreateConnection() };
            h.Connection.Open();
            h.Transaction = h.Connection.BeginTransaction();
            ConnectionHolder.Bind(DbProvider, h);
            return new AdoTransactionStatus { Holder = h, IsNew = true };
        }

        public void Commit(ITransactionStatus status)
        {
            var s = Complete(status);
            if (!s.IsNew) return;
            if (s.Holder.RollbackOnly)
            {
                End(s, false);
                throw new UnexpectedRollbackException("Transaction rolled back because it was marked rollback-only");
            }
            End(s, true);
        }

        public void Rollback(ITransactionStatus status)
        {
            var s = Complete(status);
            if (s.IsNew) End(s, false);
            else s.Holder.RollbackOnly = true;
        }

        private static AdoTransactionStatus Complete(ITransactionStatus status)
        {
            var s = (AdoTransactionStatus)status;
            if (s.Completed) throw new InvalidOperationException("Transaction is already completed");
            s.Completed = true;
            return s;
        }

        private void End(AdoTransactionStatus s, bool commit)
        {
            try
            {
                if (commit) s.Holder.Transaction.Commit();
                else s.Holder.Transaction.Rollback();
            }
            finally
            {
                ConnectionHolder.Bind(DbProvider, null);
                s.Holder.Connection.Dispose();
            }
        }
    }
}

namespace Spring.Data.Generic
{
    public interface IRowMapper<T>
    {
        T MapRow(IDataReader reader, int rowNum);
    }

    public delegate T RowMapperDelegate<T>(IDataReader reader, int rowNum);

    /// <summary>Runs each command on the thread's transaction for the provider, or on a connection of its own.</summary>
    public class AdoTemplate
    {
        public AdoTemplate(IDbProvider dbProvider)
        {
            DbProvider = dbProvider;
        }

        public IDbProvider DbProvider { get; private set; }

        /// <summary>Seconds; 0 leaves the provider's default.</summary>
        public int CommandTimeout { get; set; }

        private TResult Execute<TResult>(string sql, IDbParameters parameters, Func<IDbCommand, TResult> work)
        {
            var h = ConnectionHolder.Get(DbProvider);
            var conn = h != null ? h.Connection : DbProvider.CreateConnection();
            try
            {
                if (h == null) conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (h != null) cmd.Transaction = h.Transaction;
                    if (CommandTimeout > 0) cmd.CommandTimeout = CommandTimeout;
                    foreach (var v in parameters.Values)
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = DbProvider.DbMetadata.ParameterNamePrefix + v.Key;
                        p.Value = v.Value ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }
                    return work(cmd);
                }
            }
            finally
            {
                if (h == null) conn.Dispose();
            }
        }

        /// <summary>
        /// In every query and execute method of this stub, commandType is ignored and the command
        /// keeps ADO.NET's default CommandType.Text. Spring.NET's AdoTemplate sets the given type
        /// on the command, so a stored-procedure call that works there would be sent here as plain
        /// text.
        /// </summary>
        public int ExecuteNonQuery(CommandType commandType, string sql, IDbParameters parameters)
        {
            return Execute(sql, parameters, cmd => cmd.ExecuteNonQuery());
        }

        public object ExecuteScalar(CommandType commandType, string sql, IDbParameters parameters)
        {
            return Execute(sql, parameters, cmd => cmd.ExecuteScalar());
        }

        public IList<T> QueryWithRowMapperDelegate<T>(CommandType commandType, string sql, RowMapperDelegate<T> rowMapper, IDbParameters parameters)
        {
            return Execute(sql, parameters, cmd =>
            {
                var rows = new List<T>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) rows.Add(rowMapper(reader, rows.Count));
                }
                return rows;
            });
        }

        public IList<T> QueryWithRowMapper<T>(CommandType commandType, string sql, IRowMapper<T> rowMapper, IDbParameters parameters)
        {
            return QueryWithRowMapperDelegate<T>(commandType, sql, rowMapper.MapRow, parameters);
        }

        /// <summary>Exactly one row, else EmptyResult (none) or IncorrectResultSize (several).</summary>
        public T QueryForObjectDelegate<T>(CommandType commandType, string sql, RowMapperDelegate<T> rowMapper, IDbParameters parameters)
        {
            var rows = QueryWithRowMapperDelegate(commandType, sql, rowMapper, parameters);
            if (rows.Count == 0) throw new EmptyResultDataAccessException("No row for: " + sql);
            if (rows.Count > 1) throw new IncorrectResultSizeDataAccessException(rows.Count + " rows for: " + sql);
            return rows[0];
        }

        public T QueryForObject<T>(CommandType commandType, string sql, IRowMapper<T> rowMapper, IDbParameters parameters)
        {
            return QueryForObjectDelegate<T>(commandType, sql, rowMapper.MapRow, parameters);
        }
    }

    public abstract class AdoDaoSupport
    {
        private IDbProvider dbProvider;

        public AdoTemplate AdoTemplate { get; private set; }

        /// <summary>Setting the provider makes the template.</summary>
        public IDbProvider DbProvider
        {
            get { return dbProvider; }
            set
            {
                dbProvider = value;
                AdoTemplate = new AdoTemplate(value);
            }
        }

        /// <summary>The thread's transactional connection, or a new open one that the caller closes.</summary>
        protected IDbConnection Connection
        {
            get
            {
                var h = ConnectionHolder.Get(DbProvider);
                if (h != null) return h.Connection;
                var c = DbProvider.CreateConnection();
                c.Open();
                return c;
            }
        }

        protected IDbParametersBuilder CreateDbParametersBuilder()
        {
            return new DbParametersBuilder();
        }
    }
}
