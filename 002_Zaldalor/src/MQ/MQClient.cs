/*
 * Runs a client for a length-prefixed TCP message protocol on four background loops that Init
 * starts after it connects. Send, SendQueue, SendRound and Reply put messages on writeQueue, and
 * _ThWriteQueue turns each into a frame under lock1. Request writes its frame on the caller's own
 * thread and blocks until _ThTcpRead finds the matching response in mapReqer or the wait runs out.
 * _ThTcpRead also reconnects and passes received messages and Qo markers to pumpQueue.
 * _ThPumpQueue is the only place events are raised, so handlers run one at a time and in order.
 * Init must run before any send or request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zaldalor.Collections;
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.QO;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.MQ
{
    public class MQClient
    {
        /// <summary>
        /// Kind codes are written into a message by ChgKind and tested by EqKind; the reader, the
        /// writer and the pump all branch on them.
        /// </summary>
        private const byte KIND_REQUEST = 10;
        private const byte KIND_NO_ACK = 11;
        private const byte KIND_RESPONSE = 12;
        private const byte KIND_UNREPLY = 13;
        private const byte KIND_ROUND = 14;
        private const byte KIND_ACK_START = 20;
        private const byte KIND_HEARTBIT = 21;
        private const byte KIND_HEARTBIT_RECD = 22;
        private const byte KIND_COMM_CHGD = 23;
        private const byte KIND_ACTIVE_CHGD = 31;
        /// <summary>
        /// A length prefix smaller than the fixed head size is rejected by BlockingRead.
        /// </summary>
        private const int HEAD_SIZE = MQMessage.HEAD_SIZE;

        public MQConfig Config { get; set; }
        /// <summary>
        /// Serializes MakeMbAndWrite between the write thread and Request callers, so that two
        /// frames never interleave on the socket.
        /// </summary>
        private readonly object lock1 = new object();
        /// <summary>
        /// Holds both Qo markers and received MQMessage objects; the pump thread casts anything
        /// that is not a known marker to MQMessage.
        /// </summary>
        private TsQueue<object> pumpQueue = new TsQueue<object>();
        private TsQueue<MQMessage> writeQueue = new TsQueue<MQMessage>(512);
        /// <summary>
        /// Maps each pending request's GUID ReqName to the SyncObject its caller waits on; Request
        /// adds the entry and removes it again.
        /// </summary>
        private HashMap<string, SyncObject> mapReqer = new HashMap<string, SyncObject>(128);
        private TcpConnector tcp = new TcpConnector();
        /// <summary>
        /// Set before the connect loop so that the ack-start sent by TryTcpOnce passes Send's
        /// check, then reset to the real connection state.
        /// </summary>
        private bool inited;

        //QUEUE RECD
        public event TAction<MQMessage> OnMQRecd;
        //TIMEOUT
        public event TAction<MQMessage> OnMQTimeout;
        //MQ WROTE
        public event TAction<MQMessage> OnMQSent;
        //MQ COMM ON
        public event TAction<MQConfig> OnMQContd;
        //MQ COMM OFF
        public event TAction<MQConfig> OnMQDiscontd;
        //PEER COMM CHANGED
        public event TAction<string, bool> OnMQCommChgd;
        //PEER ACTIVE CHANGED
        public event TAction<string, bool> OnMQActiveChgd;
        //SOCKET DISCONNECT
        private void _InvokeDiscontd(Exception e)
        {
            // Closing the socket makes tcp.Connected false, so the read loop reconnects on its
            // next pass; the event is queued so that it fires on the pump thread.
            logger.W(e.Message);
            tcp.CloseSocket();
            pumpQueue.Enqueue(new QoNotComm());
        }
        private void _InvokeTimeout(MQMessage reqd)
        {
            try
            {
                // ChgKind changes the message it is given, so the UNREPLY kind goes on a clone and
                // reqd keeps its request kind for OnMQTimeout handlers.
                var r = reqd.Clone() as MQMessage;
                SendSysMessage(KIND_UNREPLY, r);

                //PUMPING
                pumpQueue.Enqueue(new QoTimeout { Arg1 = reqd });

            }
            catch (Exception e) { logger.E(e); }
        }
        private void _InvokeSent(MQMessage sent)
        {
            // Ack-start, heartbeat and unreply frames are internal and raise no OnMQSent; every
            // other kind that is written does.
            if (sent.EqKind(KIND_ACK_START))
            {
                return;
            }
            if (sent.EqKind(KIND_HEARTBIT))
            {
                return;
            }
            if (sent.EqKind(KIND_UNREPLY))
            {
                return;
            }
            pumpQueue.Enqueue(new QoWrote { Arg1 = sent });
        }
        ///<summary>SOCKET TRY TIMEOUT 1.5 SECOND</summary>
        private bool TryTcpOnce()
        {
            // Each attempt takes the next address from the config; ResetNextIp is called only
            // after a connect succeeds.
            tcp.IpAddress = Config.GetNextIp();
            tcp.Port = Config.Port;
            tcp.TryOnceConnectUntilTimeout(1500);

            if (!tcp.Connected) return false;

            //FOR NEXT ATTEMP
            Config.ResetNextIp();
            tcp.ChangeRecvTimeout(Config.TimeoutSocket);

            var r = new MQMessage();
            // Code 1 is set only when OnMQCommChgd already has a subscriber, so a handler attached
            // after connecting is not announced until the next reconnect.
            if (OnMQCommChgd != null) r.Code = 1;
            // The ack-start goes through writeQueue; during Init it waits there until
            // _ThWriteQueue starts.
            SendSysMessage(KIND_ACK_START, r);
            //
            pumpQueue.Enqueue(new QoComm());
            return true;
        }
        private void BlockingRead()
        {
            //SOCKET READ
            int rsize = tcp.ReadBeInt();
            // The prefix counts head plus body: a prefix of HEAD_SIZE + 5 gives a 5-byte body. A
            // smaller value throws IOException, which the read loop handles as a disconnect.
            if (rsize < HEAD_SIZE)
            {
                throw new System.IO.IOException(string.Format("Invalid MQ message length {0}", rsize));
            }
            var recd = new MQMessage();
            recd.Head = tcp.ReadBytes(HEAD_SIZE);
            recd.Body = tcp.ReadBytes(rsize - HEAD_SIZE);
            // Heartbeat replies are dropped before the header is decoded.
            if (recd.EqKind(KIND_HEARTBIT_RECD))
            {
                return;
            }
            recd.HeaderDecoding();

            // Peer state changes skip field conversion and response matching, going straight to
            // the pump.
            if (recd.EqKind(KIND_COMM_CHGD) || recd.EqKind(KIND_ACTIVE_CHGD))
            {
                pumpQueue.Enqueue(recd);
                return;
            }

            if (recd.CanAccessField) recd.ChgValueToField();
            RecdOrReply(recd);
        }
        private void RecdOrReply(MQMessage recd)
        {
            //RESPONSE AREA
            if (recd.EqKind(KIND_RESPONSE))
            {
                // A response wakes the Request call that is waiting on its ReqName, and Expect
                // carries the response back to that call; responses never reach OnMQRecd.
                bool exist = mapReqer.ContainsKey(recd.ReqName);
                Assert.IsTrue(exist, "Not exist requested '{0}' {1}", recd.ReqName, recd);

                SyncObject so = mapReqer[recd.ReqName];
                so.Expect = recd;
                so.Signal();
                return;
            }
            //INSERT RECD QUEUE
            pumpQueue.Enqueue(recd);
        }

        public MQClient()
        {
            Config = new MQConfig();
        }
        public void Init(int retry)
        {
            // FromName must be set, and Init may run only once.
            Assert.IsTrue(Config.FromName.Length > 0, "MQConfig's FromName Not Set");
            Assert.IsFalse(inited, "Already Initialized");

            inited = true;
            // Init() passes int.MaxValue, which in effect retries until it connects, 1.5 s per
            // failed attempt at most.
            for (int j = 0; j < retry; j++)
            {
                //SOCKET CONNECT
                //RE-TRY MANY TIMES
                if (TryTcpOnce())
                {
                    break;
                }
            }

            // If every attempt failed, inited goes back to false, the assertion that follows
            // reports the address and port, and no threads have been started yet.
            inited = tcp.Connected;
            Assert.IsTrue(tcp.Connected, "MQClient Connect Fail [{0}/{1}]", tcp.IpAddress, tcp.Port);

            //PUMP THREAD
            ThreadUtils.Invoke(_ThPumpQueue);
            ThreadUtils.Invoke(_ThWriteQueue);

            //SOCKET MQ READ THREAD
            ThreadUtils.Invoke(_ThTcpRead);

            //SOCKET HEART BIT
            ThreadUtils.Invoke(_ThHeartBit);

            logger.I("MQ {0} Init", Config);
        }
        void _ThWriteQueue()
        {
            while (true)
            {
                // An error on one message is logged and the loop moves on to the next.
                var mq = writeQueue.Dequeue();
                try
                {
                    MakeMbAndWrite(mq);
                }
                catch (Exception e) { logger.E(e); }
            }
        }
        void MakeMbAndWrite(MQMessage mqmsg)
        {
            lock (lock1)
            {
                // Default names, header encoding and field flattening run under the same lock as
                // the write, so a Request never writes a half-prepared message.
                DefNameSetting(mqmsg);
                mqmsg.HeaderEncoding();
                if (mqmsg.Fields.Count > 0) mqmsg.ChgFieldToValue();

                // Frame layout: a 4-byte big-endian length, then the head, then the body, which
                // matches how BlockingRead splits a frame.
                var mb = new MemoryBuffer(mqmsg.Length + 4);
                mb.AppendBeInt(mqmsg.Length);
                mb.Append(mqmsg.Head);
                mb.Append(mqmsg.Body);
                // When not connected, the message is dropped with a warning; it is not queued
                // again and no OnMQSent fires.
                if (!tcp.Connected)
                {
                    logger.W("Not connected server in tcp write, {0}", mqmsg);
                    return;
                }
                try
                {
                    tcp.WriteFlush(mb.ToBytes);
                    _InvokeSent(mqmsg);
                }
                catch (Exception e)
                {
                    // A write failure is only logged; the read loop is the part that detects the
                    // disconnect and reconnects.
                    logger.W(e.Message);
                }
            }
        }
        void _ThHeartBit()
        {
            while (true)
            {
                // TimeoutHeartbeat is in seconds; a heartbeat goes out only while connected.
                LockUtils.Wait(Config.TimeoutHeartbeat * 1000);
                if (tcp.Connected)
                    SendSysMessage(KIND_HEARTBIT);
            }
        }
        public virtual void Init() { Init(int.MaxValue); }
        private static Logger logger = Logger.GetLogger();
        /// <summary>
        /// The number of events and messages still waiting for the pump thread.
        /// </summary>
        public int AccumulatedSize { get { return pumpQueue.Size; } }

        #region SEND, RECD AND REPLY
        private void SendSysMessage(byte system, MQMessage mqmsg)
        {
            // Changes the kind on the caller's message object itself.
            mqmsg.ChgKind(system);
            Send(mqmsg);
        }
        private void SendSysMessage(byte system)
        {
            var mqmsg = new MQMessage();
            SendSysMessage(system, mqmsg);
        }
        ///<summary>SEND BUT NO-ACK</summary>
        public virtual void SendQueue(MQMessage mqmsg)
        {
            mqmsg.ChgKind(KIND_NO_ACK);
            Send(mqmsg);
        }
        ///<summary>SEND BUT NO-ACK, ROUND ROBIN RECIEVER</summary>
        public void SendRound(MQMessage mqmsg)
        {
            mqmsg.ChgKind(KIND_ROUND);
            Send(mqmsg);
        }
        public void Send(MQMessage mqmsg)
        {
            Assert.IsTrue(inited, "Not Initialized");
            // A message sent while disconnected is still queued; MakeMbAndWrite drops it later if
            // the link is still down at write time.
            if (!IsServerConnected)
            {
                logger.W("Not connected server {0}", mqmsg);
            }
            writeQueue.Enqueue(mqmsg);
        }
        public MQMessage Request(MQMessage mqreq, int millis)
        {
            Assert.IsTrue(inited, "Not Initialized");
            Assert.IsTrue(millis > 0, "Invalid Timeout '{0}'", millis);

            if (!IsServerConnected)
            {
                logger.W("FMQ Request Fail, Server Not Connected {0}", mqreq);
                // When not connected, the call returns a new message marked IsTimeout at once,
                // with no UNREPLY frame and no OnMQTimeout.
                return new MQMessage() { IsTimeout = true };
            }
            //Key=UUID
            string key = Guid.NewGuid().ToString();
            mqreq.ChgKind(KIND_REQUEST);
            mqreq.ReqName = key;

            // The clone, taken after the kind and key are set, is the placeholder Expect and is
            // the message passed to the timeout path.
            var rn = mqreq.Clone() as MQMessage;

            var so = new SyncObject();
            so.Expect = rn;

            // Registered before the write, so a quick response already finds its entry.
            mapReqer.Add(key, so);

            so.Lock();

            // Written directly on the caller's thread under lock1, not through writeQueue; Lock
            // comes before the write and Await after it.
            MakeMbAndWrite(mqreq);
            bool issig = so.Await(millis);
            //NOT SIGNALED
            if (!issig)
            {
                // On timeout, an UNREPLY copy is sent, OnMQTimeout is queued and the caller gets a
                // message marked IsTimeout.
                _InvokeTimeout(rn);
                //STORE TIMEOUT ON MAP
                var tm = new MQMessage { IsTimeout = true };
                mapReqer[key].Expect = tm;
            }
            // The entry is removed whether or not the wait succeeded; on success, Expect holds the
            // response that RecdOrReply stored.
            var res = mapReqer[key].Expect as MQMessage;
            mapReqer.Remove(key);
            return res;
        }
        public void Reply(MQMessage recd, MQMessage reply)
        {
            // Without an explicit ToName, the reply goes back to the requester; the copied ReqName
            // lets the requester's map find it.
            if (string.IsNullOrEmpty(reply.ToName))
            {
                reply.ToName = recd.FromName;
            }
            Reply(recd.ReqName, reply);
        }
        public void Reply(string reqName, MQMessage reply)
        {
            reply.ReqName = reqName;
            reply.ChgKind(KIND_RESPONSE);
            Send(reply);
        }
        #endregion
        #region SOCKET RECONNECT AND PUMPING

        public bool IsServerConnected { get { return tcp.Connected; } }

        /// <summary>
        /// Empty names fall back to the config; a ToName that is still empty fails the assertion
        /// unless the message ignores ToName.
        /// </summary>
        void DefNameSetting(MQMessage mm)
        {
            if (string.IsNullOrEmpty(mm.FromName))
            {
                mm.FromName = Config.FromName;
            }
            if (string.IsNullOrEmpty(mm.ToName))
            {
                mm.ToName = Config.ToName;
            }
            if (!mm.IgnoreToName())
            {
                Assert.IsFalse(string.IsNullOrEmpty(mm.ToName), "Invalid ToName Set MQConfig or MQMessage");
            }
        }
        void _ThPumpQueue()
        {
            try
            {
                while (true)
                {
                    // Markers are checked first; whatever remains is a received message, and peer
                    // changes are split out from ordinary traffic. Only ThreadInterruptedException
                    // ends the loop.
                    var qo = pumpQueue.Dequeue();
                    if (qo is QoComm)
                    {
                        DlgUtils.Invoke(OnMQContd, Config);
                        continue;
                    }
                    if (qo is QoNotComm)
                    {
                        DlgUtils.Invoke(OnMQDiscontd, Config);
                        continue;
                    }
                    if (qo is QoWrote)
                    {
                        var qow = qo as QoWrote;
                        DlgUtils.Invoke(OnMQSent, qow.Arg1);
                        continue;
                    }
                    if (qo is QoTimeout)
                    {
                        var qot = qo as QoTimeout;
                        DlgUtils.Invoke(OnMQTimeout, qot.Arg1);
                        continue;
                    }
                    var recd = qo as MQMessage;
                    if (recd.EqKind(KIND_COMM_CHGD))
                    {
                        // Code 1 means on or active; any other code reports false.
                        DlgUtils.Invoke(OnMQCommChgd, recd.FromName, recd.Code.Equals(1));
                        continue;
                    }
                    if (recd.EqKind(KIND_ACTIVE_CHGD))
                    {
                        DlgUtils.Invoke(OnMQActiveChgd, recd.FromName, recd.Code == 1);
                        continue;
                    }
                    DlgUtils.Invoke(OnMQRecd, recd);
                }
            }
            catch (ThreadInterruptedException e) { logger.I("MQClient recd queue {0}", e.Message); }
        }
        void _ThTcpRead()
        {
            while (true)
            {
                try
                {
                    // Each pass makes one connect attempt, bounded by the 1.5 s timeout, then
                    // checks again.
                    if (!tcp.Connected)
                    {
                        TryTcpOnce();
                        continue;
                    }
                    BlockingRead();
                }
                catch (ObjectDisposedException e) { _InvokeDiscontd(e); }
                catch (System.IO.IOException e) { _InvokeDiscontd(e); }
                catch (Exception e) { logger.E(e); }
            }
        }
        #endregion

        /// <summary>DisplayName</summary>
        public override string ToString()
        {
            return string.Format("MQClient {0}", Config);
        }
    }
}
