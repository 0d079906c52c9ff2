/*
 * Wraps an MQClient with typed request/reply and fire-and-forget helpers for a query protocol.
 * Each call puts its SQL text and arguments, or an object, into an Fql carrier. MakeSzMsg
 * serializes the carrier into an MQMessage, which is then either sent or used to wait up to a
 * timeout for a reply deserialized into the same carrier type. Waiting calls turn a timeout into a
 * null reply, raise it through Assert, then assert the reply's NoError flag with its error text.
 * Fire-and-forget calls return with no result or error check.
 */
using System;
using System.Collections.Generic;
using Zaldalor.MQ.SQL;
using Zaldalor.Utils;

namespace Zaldalor.MQ
{
    [Serializable]
    public static class FmqUtils
    {
        /// <summary>
        /// The reply is expected to be an FqlResultList&lt;T&gt; filled in by the receiver, and
        /// QueryList is read from that reply, not from the request.
        /// </summary>
        public static IList<T> GetList<T>(MQClient mq, string toName, int timeout, string sql, params object[] args)
        {
            var sz = new FqlResultList<T>();
            sz.SqlStmt = sql;
            sz.Args.AddRange(args);
            // On timeout ReqReply returns default, null for this class type, which the next Assert
            // reports along with the SQL text.
            FqlResultList<T> res = ReqReply<FqlResultList<T>>(mq, sz, toName, timeout);
            Assert.NotNull(res, "Fql GetList Timeout {0}", sql);
            Assert.IsTrue(res.NoError, res.ErrText);
            return res.QueryList;
        }

        public static T Get<T>(MQClient mq, string toName, int timeout, string sql, params object[] args)
        {
            var sz = new FqlResultObj<T>();
            sz.SqlStmt = sql;
            sz.Args.AddRange(args);
            FqlResultObj<T> res = ReqReply<FqlResultObj<T>>(mq, sz, toName, timeout);
            Assert.NotNull(res, "Fql Get Timeout {0}", sql);
            Assert.IsTrue(res.NoError, res.ErrText);
            return res.QueryObj;
        }

        public static void SaveWait(MQClient mq, string toName, int timeout, object sz, string table)
        {
            // The object is serialized inside an FqlSave carrier, so an MQMessage or another
            // FqlSave is rejected up front.
            Assert.IsFalse(sz is MQMessage, "SaveWait sz Argument Can't support MQMessage -> Only Serializable Support");
            Assert.IsFalse(sz is FqlSave, "SaveWait sz Argument Can't support FqlSave -> Only Serializable Support");

            var fql = new FqlSave();
            fql.Obj = sz;
            fql.TableName = table;
            FqlSave res = ReqReply<FqlSave>(mq, fql, toName, timeout);
            Assert.NotNull(res, "Fql SaveWait Timeout {0}", sz);
            Assert.IsTrue(res.NoError, res.ErrText);
        }

        /// <summary>
        /// Unlike SaveWait, this sends without waiting, so a failed save is not reported to the
        /// caller.
        /// </summary>
        public static void Save(MQClient mq, string toName, object sz, string table)
        {
            Assert.IsFalse(sz is MQMessage, "Save sz Argument Can't support MQMessage -> Only Serializable Support");
            Assert.IsFalse(sz is FqlSave, "Save sz Argument Can't support FqlSave -> Only Serializable Support");

            var fql = new FqlSave();
            fql.Obj = sz;
            fql.TableName = table;
            Send(mq, fql, toName);
        }

        public static int UpdateWait(MQClient mq, string toName, int timeout, string sql, params object[] args)
        {
            var sz = new FqlUpdate();
            sz.SqlStmt = sql;
            sz.Args.AddRange(args);
            FqlUpdate res = ReqReply<FqlUpdate>(mq, sz, toName, timeout);
            Assert.NotNull(res, "Fql UpdateWait Timeout {0}", sql);
            Assert.IsTrue(res.NoError, res.ErrText);
            // Returns the row count the receiver put in its reply.
            return res.AffectedRowCount;
        }
        public static void Update(MQClient mq, string toName, string sql, params object[] args)
        {
            var sz = new FqlUpdate();
            sz.SqlStmt = sql;
            sz.Args.AddRange(args);
            Send(mq, sz, toName);
        }

        public static MQMessage MakeSzMsg(object sz) { return MakeSzMsg(sz, string.Empty); }

        public static MQMessage MakeSzMsg(object sz, string toName)
        {
            Assert.IsFalse(sz is MQMessage, "MakeSzMsg sz Argument Can't support MQMessage -> Only Serializable Support");

            var msg = new MQMessage();
            msg.Serialize(sz);
            msg.ToName = toName;
            return msg;
        }

        /// <summary>
        /// Already-built messages must use the other overload; MakeSzMsg would otherwise serialize
        /// a message inside a message.
        /// </summary>
        public static T ReqReply<T>(MQClient mq, object sz, string toName, int ms)
        {
            Assert.IsFalse(sz is MQMessage, "ReqReply sz Argument Can't support MQMessage -> Use ReqReply<T>(MQClient, MQMessage, timeout");
            var msg = MakeSzMsg(sz, toName);
            return ReqReply<T>(mq, msg, ms);
        }

        public static T ReqReply<T>(MQClient mq, MQMessage mm, int ms)
        {
            MQMessage msg = mq.Request(mm, ms);
            // A timeout yields default(T) rather than an exception, so callers of this overload
            // must check the result.
            if (msg.IsTimeout) return default(T);

            // The cast throws InvalidCastException if the reply holds a type other than T.
            return (T)msg.Deserialize();
        }


        public static void Send(MQClient mq, object sz, string toName)
        {
            var msg = MakeSzMsg(sz, toName);
            mq.Send(msg);
        }
        public static void Send(MQClient mq, object sz)
        {
            Send(mq, sz, string.Empty);
        }

        public static void SendV(MQClient mq, string v, string toName)
        {
            var msg = new MQMessage();
            msg.ToName = toName;
            // Carries a raw string through SetValue instead of a serialized object.
            msg.SetValue(v);
            mq.Send(msg);
        }


        /// <summary>
        /// Send, SendQueue and SendRound differ only in which MQClient method carries the message.
        /// </summary>
        public static void SendQueue(MQClient mq, object sz, string toName)
        {
            var msg = MakeSzMsg(sz, toName);
            mq.SendQueue(msg);
        }
        public static void SendQueue(MQClient mq, object sz)
        {
            SendQueue(mq, sz, string.Empty);
        }
        public static void SendRound(MQClient mq, object sz, string toName)
        {
            var msg = MakeSzMsg(sz, toName);
            mq.SendRound(msg);
        }
        public static void SendRound(MQClient mq, object sz)
        {
            SendRound(mq, sz, string.Empty);
        }

        /// <summary>
        /// The reply is routed by reqName through mq.Reply, not by the message's ToName.
        /// </summary>
        public static void Reply(MQClient mq, object sz, string reqName)
        {
            var msg = MakeSzMsg(sz, string.Empty);
            mq.Reply(reqName, msg);
        }
    }
}
