/*
 * MQBroker runs an MQServer on a free loopback port and creates named clients. After each Init it
 * waits until the server's node count grows, so a test only sends once the node is known. The
 * tests cover queue, field, round and broadcast delivery, and request/reply with its timeout and
 * cleanup. They also cover lost messages and the connect, active and heartbeat notices, the last
 * driven over a raw socket. A final test encodes and decodes a message header.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.MQ;
using Zaldalor.MQ.IP;
using Zaldalor.Tests.Support;
using Zaldalor.Utils;

namespace Zaldalor.Tests
{
    /// <summary>MQServer on a free port of this machine; its nodes connect through Client or Started.</summary>
    class MQBroker
    {
        /// <summary>The setting every client here connects to: this machine.</summary>
        internal static readonly string Host = "127.0.0.1";
        internal readonly MQServer Server = new MQServer();
        internal readonly int Port;

        /// <summary>
        /// Binds port 0 to learn a free port, releases it, then starts the server on it.
        /// </summary>
        internal MQBroker()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Server.Init(Port);
        }

        internal MQConfig Config(string name)
        {
            var c = new MQConfig { FromName = name, Port = Port };
            c.IpList.Add(Host);
            return c;
        }

        /// <summary>Runs init and waits until the server has learnt the new node.</summary>
        internal void Started(Action init)
        {
            // Counts nodes before init, so a second client with an existing name still has to
            // raise the count.
            int nodes = Nodes();
            init();
            WaitUntil(() => Nodes() > nodes);
        }

        int Nodes()
        {
            return Server.NodeCount;
        }

        internal MQClient Client(string name, Action<MQClient> beforeInit = null)
        {
            var c = new MQClient { Config = Config(name) };
            // Handlers attached here are in place before Init, so notices raised while connecting
            // are not missed.
            beforeInit?.Invoke(c);
            Started(() => c.Init(5));
            return c;
        }

        internal static void WaitUntil(Func<bool> done)
        {
            PlcEvents.Until(done, "MQ condition");
        }
    }

    public class MQTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own server and port.
        /// </summary>
        readonly MQBroker mq = new MQBroker();

        static BlockingCollection<MQMessage> Inbox(MQClient c)
        {
            var q = new BlockingCollection<MQMessage>();
            // Every received message is queued for Take, whatever thread raises the event.
            c.OnMQRecd += q.Add;
            return q;
        }

        static T Take<T>(BlockingCollection<T> q)
        {
            T v;
            // Waits up to 5 seconds and fails with this message if nothing arrives.
            Assert.True(q.TryTake(out v, 5000), "nothing received");
            return v;
        }

        [Fact]
        public void TwoClients_ExchangeObjectAndFields()
        {
            var a = mq.Client("A");
            var inbox = Inbox(mq.Client("B"));
            FmqUtils.SendQueue(a, "hello", "B");
            var m = Take(inbox);
            Assert.Equal("A", m.FromName);
            Assert.Equal("B", m.ToName);
            Assert.Equal("hello", m.Deserialize());

            var f = new MQMessage { ToName = "B" };
            f.Fields.Add(7);
            f.Fields.Add("x");
            a.SendQueue(new MQMessage());           // no recipient: refused, the next still goes
            a.SendQueue(f);
            m = Take(inbox);
            Assert.True(m.CanAccessField);
            // The fields arrive in order with their types kept: int 7, then string "x".
            Assert.Equal(new object[] { 7, "x" }, m.Fields);
        }

        [Fact]
        public void Request_ReplyRoutedBack_OrTimesOut()
        {
            var a = mq.Client("A");
            var b = mq.Client("B");
            mq.Client("Mute");
            // Answers to the message's ReqName, which routes the reply back to A.
            b.OnMQRecd += m => FmqUtils.Reply(b, "re:" + m.Deserialize(), m.ReqName);
            Assert.Equal("re:ping", FmqUtils.ReqReply<string>(a, "ping", "B", 5000));
            // The server drops its record of the request once the reply has passed.
            MQBroker.WaitUntil(() => mq.Server.CurrReqMsgCount == 0);

            MQMessage timedOut = null;
            a.OnMQTimeout += m => timedOut = m;
            // Mute never answers, so ReqReply gives null after 300 ms.
            Assert.Null(FmqUtils.ReqReply<string>(a, "ping", "Mute", 300));
            // The client's notice drops the request the server still held for the reply.
            MQBroker.WaitUntil(() => timedOut != null && mq.Server.CurrReqMsgCount == 0);
            Assert.Equal("Mute", timedOut.ToName);
        }

        [Fact]
        public void Round_TakesTheNodesOfANameInTurn()
        {
            var a = mq.Client("A");
            var r1 = Inbox(mq.Client("R"));
            var r2 = Inbox(mq.Client("R"));
            // Four messages to two nodes named R are split two and two.
            for (int i = 0; i < 4; i++) FmqUtils.SendRound(a, i, "R");
            MQBroker.WaitUntil(() => r1.Count + r2.Count == 4);
            Assert.Equal(2, r1.Count);
            Assert.Equal(2, r2.Count);
        }

        [Fact]
        public void Broadcast_ReachesEveryNode_QueueOnlyOne()
        {
            var a = mq.Client("A");
            var n1 = Inbox(mq.Client("N"));
            var n2 = Inbox(mq.Client("N"));
            FmqUtils.Send(a, "all", "N");
            Assert.Equal("all", Take(n1).Deserialize());
            Assert.Equal("all", Take(n2).Deserialize());

            FmqUtils.SendQueue(a, "one", "N");
            MQBroker.WaitUntil(() => n1.Count + n2.Count == 1);
            // Gives a second copy time to arrive before asserting that only one was delivered.
            Thread.Sleep(200);
            Assert.Equal(1, n1.Count + n2.Count);
        }

        [Fact]
        public void UnknownName_MessageIsLost()
        {
            var a = mq.Client("A");
            FmqUtils.Send(a, "x", "nobody");
            // A name with no node is counted as lost, not delivered.
            MQBroker.WaitUntil(() => mq.Server.LostMsgCount == 1);
        }

        [Fact]
        public void Notices_ConnectActiveDisconnect_AndHeartbeat()
        {
            var comm = new BlockingCollection<string>();
            mq.Client("W", c => c.OnMQCommChgd += (name, on) => comm.Add(name + ":" + on));
            Assert.Equal("W:True", Take(comm));

            var active = new BlockingCollection<string>();
            mq.Client("N", c => c.OnMQActiveChgd += (name, on) => active.Add("first:" + on));
            // W's handler also reports other nodes, so N's connect arrives in W's collection.
            Assert.Equal("N:True", Take(comm));
            Assert.Equal("first:True", Take(active));
            // The newest node of a name is the active one.
            mq.Client("N", c => c.OnMQActiveChgd += (name, on) => active.Add("second:" + on));
            Assert.Equal("N:True", Take(comm));
            // The two notices go to different clients in no fixed order, so they are sorted before
            // comparing.
            Assert.Equal(new[] { "first:False", "second:True" }, new[] { Take(active), Take(active) }.OrderBy(x => x));

            // Speaks the wire format directly: a 4-byte big-endian length, then the message bytes.
            using (var raw = new TcpClient(MQBroker.Host, mq.Port))
            {
                raw.ReceiveTimeout = 5000;
                var s = raw.GetStream();
                RawWrite(s, "X", 20);                       // LearnMe
                Assert.Equal("X:True", Take(comm));
                var head = RawRead(s);
                Assert.Equal(31, head[4]);                  // the active notice, Code 1
                // Code is stored big-endian in bytes 0 to 3, so byte 3 holds the low byte 1.
                Assert.Equal(1, head[3]);
                RawWrite(s, "X", 21);                       // heartbeat
                // The server answers the heartbeat with kind 22.
                Assert.Equal(22, RawRead(s)[4]);
                s.Write(new byte[] { 0, 0, 0, 4 }, 0, 4);   // a length shorter than a header drops the node
                Assert.Equal("X:False", Take(comm));
            }
        }

        /// <summary>
        /// Sends a header with no fields, prefixed by the message's Length in big-endian.
        /// </summary>
        static void RawWrite(NetworkStream s, string name, byte kind)
        {
            var m = new MQMessage { FromName = name };
            m.ChgKind(kind);
            m.HeaderEncoding();
            var mb = new MemoryBuffer();
            mb.AppendBeInt(m.Length);
            mb.Append(m.Head);
            s.Write(mb.ToBytes, 0, mb.Length);
        }

        static byte[] RawRead(NetworkStream s)
        {
            var r = new System.IO.BinaryReader(s);
            // BinaryReader.ReadBytes returns fewer bytes if the stream ends early.
            int n = new MemoryBuffer(r.ReadBytes(4)).ReadBeInt();
            return r.ReadBytes(n);
        }

        [Fact]
        public void Header_EncodeDecode_NamesPaddedAndCut_Kinds()
        {
            var m = new MQMessage { Code = 0x01020304, FromName = "from", ToName = new string('t', 130), ReqName = "요청" };
            m.ChgKind(12);
            m.HeaderEncoding();
            // The header has a fixed size whatever the names hold.
            Assert.Equal(392, m.Head.Length);
            // Code 0x01020304 is written big-endian into bytes 0 to 3, and the kind follows at
            // byte 4.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 12 }, m.Head.Take(5));
            // With FromName starting at byte 8, "from" fills bytes 8 to 11 and byte 12 is the
            // first padding space.
            Assert.Equal((byte)' ', m.Head[8 + 4]);

            var d = new MQMessage { Head = m.Head };
            d.HeaderDecoding();
            Assert.Equal(0x01020304, d.Code);
            Assert.Equal("from", d.FromName);
            // The 130-character ToName is cut to 128 characters.
            Assert.Equal(new string('t', 128), d.ToName);
            // A non-ASCII name survives the round trip.
            Assert.Equal("요청", d.ReqName);

            // Replies and system kinds need no ToName; messages to a name do.
            Assert.True(d.EqKind(12));
            Assert.True(d.IgnoreToName());
            d.ChgKind(11);
            Assert.Equal(11, d.Head[4]);
            Assert.False(d.IgnoreToName());
            Assert.False(d.CanAccessField);
        }
    }
}
