// Stand-in for the SQL peer of Fql: the server, named on the MQ, that runs the SQL which FmqUtils
// sends and replies with the result. The project does not hold it. This one is an MQClient that
// runs each Fql with NativeSqlSupport on the given database and, for a request, replies with the
// same Fql, its result or ErrText filled in.
using System;
using Zaldalor.MQ;
using Zaldalor.MQ.SQL;
using Zaldalor.SQL;

namespace Zaldalor.Stubs
{
    public class FqlPeer
    {
        readonly NativeSqlSupport nss;

        public MQClient MQ { get; private set; }

        public FqlPeer(MQConfig config, NativeSqlSupport nss)
        {
            this.nss = nss;
            MQ = new MQClient { Config = config };
            MQ.OnMQRecd += Run;
        }

        public void Init(int retry)
        {
            MQ.Init(retry);
        }

        void Run(MQMessage recd)
        {
            var fql = recd.Deserialize() as Fql;
            if (fql == null) return;
            try
            {
                Execute(fql);
            }
            catch (Exception e)
            {
                fql.ErrText = (e.InnerException ?? e).Message;
            }
            if (!string.IsNullOrEmpty(recd.ReqName)) FmqUtils.Reply(MQ, fql, recd.ReqName);
        }

        void Execute(Fql fql)
        {
            var args = fql.Args.ToArray();
            var save = fql as FqlSave;
            if (save != null)
            {
                if (string.IsNullOrEmpty(save.TableName)) nss.BulkSave(save.Obj);
                else nss.BulkSave(save.Obj, save.TableName);
                return;
            }
            var update = fql as FqlUpdate;
            if (update != null)
            {
                update.AffectedRowCount = nss.BulkUpdate(fql.SqlStmt, args);
                return;
            }
            // FqlResultObj<T> and FqlResultList<T>: the query runs for their T.
            var type = fql.GetType();
            bool one = type.GetGenericTypeDefinition() == typeof(FqlResultObj<>);
            var query = typeof(NativeSqlSupport)
                .GetMethod(one ? "QueryForObject" : "QueryForList", new[] { typeof(string), typeof(object[]) })
                .MakeGenericMethod(type.GetGenericArguments());
            type.GetProperty(one ? "QueryObj" : "QueryList").SetValue(fql, query.Invoke(nss, new object[] { fql.SqlStmt, args }), null);
        }
    }
}
