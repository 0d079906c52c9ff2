/*
 * Runs one HSMS link over a TCP connection. Connect starts a writer thread, a reader thread and a
 * link-test thread, plus one event thread that lives until Dispose. Send stamps device IDs and
 * system bytes and queues each message for the writer. The reader frames incoming bytes, answers
 * select and link-test requests, matches replies to T3 timers and ReqReply waiters, and sorts data
 * messages as known or unknown. Every public event is raised from _ThPullQueue, fed through qQ by
 * the other threads. A lost link resets the system-byte counters, timers and waiters before the
 * reader reconnects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zaldalor.Collections;
using Zaldalor.Concurrent;
using Zaldalor.Dongle;
using Zaldalor.Logging;
using Zaldalor.QO;
using Zaldalor.Quartz;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.SECSFlow.Core.Utils;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.HSMS {

    public class HsmsManager {

        /// <summary>
        /// Control system bytes start at 1073741824 and count up, so the first select or link
        /// request gets 1073741825, while data messages count from 0.
        /// </summary>
        const long INIT_CTRL_SYSBYTE = 1L << 30;
        /// <summary>
        /// The largest length prefix ReadSocket accepts (20971520). A length outside 10..MAX_SIZE
        /// is treated as a broken stream and drops the link.
        /// </summary>
        const int MAX_SIZE = 20 * 1024 * 1024;
        /// <summary>
        /// Receiving either name switches the socket to an infinite receive timeout; _OnRecd
        /// restores the configured one on the next message.
        /// </summary>
        const string MSG_TIME_CHG_S2F31 = "S2F31";
        const string MSG_TIME_CHG_S2F18 = "S2F18";

        static Logger logger = Logger.GetLogger();
        /// <summary>
        /// Event objects from the reader, writer, timer and logging paths, drained in order by
        /// _ThPullQueue.
        /// </summary>
        TsQueue<QueueObject> qQ = new TsQueue<QueueObject>();

        /// <summary>
        /// Data-message system byte counter, incremented atomically by Send and ReqReply and set
        /// back to 0 by _OnDiscontd.
        /// </summary>
        long sysbyte;
        long ctrl_sysbyte = INIT_CTRL_SYSBYTE;

        TcpConnector tcp = new TcpConnector();
        /// <summary>
        /// Keyed by system byte. It holds each sent primary with the W-bit until its reply stops
        /// the timer or T3 fires _OnTimeout.
        /// </summary>
        TimerTemplate<long, SFMessage> t3Timer = new TimerTemplate<long, SFMessage>();

        public event TAction<String> OnHsmsContd;
        public event TAction<String, Exception> OnHsmsDiscontd;
        public event TAction<String, String> OnHsmsLog;
        public event TAction<SFMessage> OnHsmsT3Timeout;
        public event TAction<SFMessage> OnHsmsSent;
        public event TAction<SFMessage> OnHsmsRecd;
        public event TAction<SFMessage, IList<SFMessage>> OnHsmsRecdUnk;

        public HsmsMsgLib HML { get; set; }
        /// <summary>
        /// When true, unknown messages are answered with their S9Fy and T3 timeouts with an S9F9
        /// built by MakeS9FX.
        /// </summary>
        public bool AutoS9Fy { get; set; }

        /// <summary>
        /// Passed to TcpComm.Active. In active mode TcpConnect also logs T5 timeouts and sends the
        /// select request.
        /// </summary>
        private bool ModeActive { get; set; }

        public HsmsConfig Config { get; set; }
        /// <summary>
        /// ReqReply waiters keyed by the request's system byte; _OnRecd stores the reply in Expect
        /// and signals.
        /// </summary>
        HashMap<long, SyncObject> mapSyncObj = new HashMap<long, SyncObject>(32);

        public HsmsManager() {
            ModeActive = true; HML = new HsmsMsgLib(); Config = new HsmsConfig();
            // T3 expiries and TCP state changes both end up as queue entries, so they surface on
            // the event thread.
            t3Timer.OnTimeout += _OnTimeout; tcp.OnTcpStateChanged += _OnLog;
        }

        public void ReadMsgLibrary(string path) {
            HML.ReadMsgLib(path);
        }

        /// <summary>
        /// Runs on the timer's thread and only queues, leaving the event and any S9F9 to
        /// _ThPullQueue.
        /// </summary>
        private void _OnTimeout(long id, SFMessage msg) {
            if (msg == null) { logger.W("T3 [{0}] attachment is null", id); return; }
            qQ.Enqueue(new QoTimeout() { Arg1 = msg }); _OnLog(String.Format("T3 TIMEOUT {0}", msg.LogHeader));
        }

        private readonly object lockLink = new object();

        /// <summary>
        /// Link-test loop; it lives from Connect until Disconnect kills it.
        /// </summary>
        private void _ThLinkTest() {
            while (true) {
                try {
                    // ReadSocket notifies lockLink on every received message, so a linktest goes
                    // out only after TLink seconds with no traffic (TLink 30 gives 30000 ms). TLink
                    // below 1 turns link tests off, as in TcpRecdTimeout.
                    bool isNotify = LockUtils.Wait(Config.TLink < 1 ? Timeout.Infinite : Config.TLink * 1000, lockLink); if (isNotify) continue;
                    // While disconnected no linktest is sent; the reader thread handles
                    // reconnecting.
                    if (!Connected) continue;
                    SendCtrlMsg(SFMessage.LINK_TEST_REQ);
                } catch (ThreadAbortException) { break; } catch (Exception e) { logger.E(e); }
            }
        }

        /// <summary>
        /// Event loop. It is started once by the first Connect and ended only by Dispose. An
        /// exception from a handler is logged and the loop continues with the next entry.
        /// </summary>
        private void _ThPullQueue() {
            while (true) {
                try {
                    var qo = qQ.Dequeue();
                    if (qo is QoRecdUnk) {
                        DlgUtils.Invoke(OnHsmsRecdUnk, qo.Arg1, qo.Arg2);
                        if (AutoS9Fy) { var arg = qo.Arg1 as SFMessage; Send(arg.S9Fy); }
                    } else if (qo is QoComm) {
                        DlgUtils.Invoke(OnHsmsContd, Config.ID);
                    } else if (qo is QoNotComm) {
                        DlgUtils.Invoke(OnHsmsDiscontd, Config.ID, qo.Arg1);
                    } else if (qo is QoLog) {
                        DlgUtils.Invoke(OnHsmsLog, Config.ID, qo.Arg1);
                    } else if (qo is QoRecd) {
                        DlgUtils.Invoke(OnHsmsRecd, qo.Arg1);
                    } else if (qo is QoTimeout) {
                        DlgUtils.Invoke(OnHsmsT3Timeout, qo.Arg1);
                        if (AutoS9Fy) { var arg = qo.Arg1 as SFMessage; Send(MessageSupport.MakeS9FX(9, arg)); }
                    } else if (qo is QoWrote) {
                        DlgUtils.Invoke(OnHsmsSent, qo.Arg1);
                    } else {
                        Assert.Fail("Unk Object {0}", qo);
                    }
                } catch (ThreadAbortException) { break; } catch (Exception e) { logger.E(e); }
            }
        }
        /// <summary>
        /// Outbound queue. Only _ThWriteTcp dequeues it, so socket writes happen one at a time in
        /// the order Send queued them.
        /// </summary>
        TsQueue<SFMessage> qqW = new TsQueue<SFMessage>();

        public void Send(SFMessage msg, int after) {
            // A positive delay reschedules this same call through TimerUtils.Once; zero or less
            // sends at once.
            if (after > 0) { TimerUtils.Once(after, Send, msg); return; }
            Send(msg);
        }

        /// <summary>
        /// A message sent while disconnected is logged and dropped, not held for later.
        /// </summary>
        public void Send(SFMessage msg) {
            msg.Id = Config.ID;
            if (!Connected) {
                _OnLog("Send fail not connected" + msg.LogFormat());
                return;
            }
            // Only select and link requests get a fresh control system byte. Responses keep the
            // header RepCtrlMsg copied from the request.
            if (msg.IsControlMessage) {
                if (msg.IsSelectReq || msg.IsLinkReq)
                    msg.Systembyte = Interlocked.Increment(ref ctrl_sysbyte);
            } else {
                // SessID lets a reply carry another device ID; AutoRepMsg sets it to the sender's.
                msg.DeviceId = msg.SessID.HasValue ? msg.SessID.Value : Config.DeviceID;
                // Secondaries, and primaries with NeedSetSysbyte false, keep the system byte the
                // caller set.
                if (msg.IsPrimary && msg.NeedSetSysbyte)
                    msg.Systembyte = Interlocked.Increment(ref sysbyte);
            }
            qqW.Enqueue(msg);
        }

        private void ChgTcpTimeout(bool infinite) {
            // -1 gives an infinite receive timeout.
            if (infinite) { tcp.ChangeRecvTimeout(-1); }
            else { tcp.ChangeRecvTimeout(Config.TcpRecdTimeout); }
        }

        /// <summary>
        /// Blocks the calling thread until the reply arrives or the timeout passes. The timeout is
        /// ReqTimeout if positive, else T3 seconds times 1000 (T3 45 waits 45000 ms).
        /// </summary>
        public SFMessage ReqReply(SFMessage req) {
            Assert.IsTrue(req.IsPrimary, "ReqReply support primary only");
            Assert.IsTrue(req.IsWbit, "ReqReply must have wbit");
            if (Connected == false) return null;
            var k = req.NeedSetSysbyte ? Interlocked.Increment(ref sysbyte) : req.Systembyte;
            req.Systembyte = k;
            var ls = new SyncObject();
            // The waiter is registered and locked before Send, so a reply read right after the
            // write still finds it.
            mapSyncObj.Add(k, ls);
            ls.Lock();
            Send(req);
            var timeout = req.ReqTimeout > 0 ? req.ReqTimeout : Config.T3 * 1000;
            var ok = ls.Await(timeout);
            if (!ok) logger.W("{0} ReqReply Timeout ({1}ms)", req.LogHeader, timeout);
            // _OnDiscontd clears the map and nothing signals the waiter, so after a disconnect the
            // caller waits out the timeout and gets null. On a plain timeout the entry remains
            // with a null Expect, and is removed here.
            if (!mapSyncObj.ContainsKey(k)) return null;
            // On success Expect holds the reply _OnRecd stored.
            var rsp = mapSyncObj[k].Expect as SFMessage;
            mapSyncObj.Remove(k);
            return rsp;
        }

        public SFMessage this[string msgName] {
            // Returns the message definition HML holds under that name.
            get { return GetDefinedMessage(msgName); }
        }

        SFMessage GetDefinedMessage(string msgName) {
            return HML[msgName];
        }

        public bool Connected {
            // Reflects the TCP socket only; an HSMS select may still be pending.
            get { return tcp.Connected; }
        }

        private void _OnLog(string log) {
            qQ.Enqueue(new QoLog() { Arg1 = log });
        }

        public void Connect() {
            Connect(true);
        }

        public void Connect(bool active, int after) {
            TimerUtils.Once(after, Connect, active);
        }

        /// <summary>
        /// A second Connect without a Disconnect in between fails the assert. The event thread is
        /// created only on the first call after construction or Dispose.
        /// </summary>
        public void Connect(bool active) {
            Defender.IsLicensed(Disconnect);
            ModeActive = active;
            if (inited == null) {
                _TQ = ThreadUtils.Invoke(_ThPullQueue);
                inited = false;
            }

            Assert.IsFalse(inited.Value, "Already connecting");
            inited = true;

            _TW = ThreadUtils.Invoke(_ThWriteTcp);
            _TR = ThreadUtils.Invoke(_ThReadTcp);
            _TLINK = ThreadUtils.Invoke(_ThLinkTest);
            _OnLog("HSMS CONNECT REQ " + Config);
        }

        public void Disconnect() {
            // Acts only while connecting or connected. The event thread keeps running, so queued
            // events still reach handlers and Connect may be called again.
            if (inited != null && (bool)inited) {
                _OnLog("HSMS DISPOSE REQ " + Config);
                inited = false;
                t3Timer.StopAll();
                ThreadUtils.Kill(_TLINK);
                ThreadUtils.Kill(_TW);
                ThreadUtils.Kill(_TR);
                tcp.CloseSocket();
                tcp.StopListen();
            }
        }

        /// <summary>
        /// null means no event thread yet, false means the event thread runs but I/O threads do
        /// not, true means I/O threads run.
        /// </summary>
        bool? inited = null;
        Thread _TQ;
        Thread _TW;
        Thread _TR;
        Thread _TLINK;

        public void Dispose() {
            Disconnect();
            ThreadUtils.Kill(_TQ);
            // Setting null lets a later Connect start a new event thread.
            inited = null;
        }

        private void _ThWriteTcp() {
            while (true) {
                try {
                    SFMessage nm = qqW.Dequeue();
                    // Marks the message as outbound for anything reading it later.
                    nm.IsRecd = false;
                    if (nm.IsControlMessage) { TcpWriteControlMsg(nm); }
                    else { TcpWriteNormalMsg(nm); }
                } catch (ThreadAbortException) { break; } catch (Exception e) { logger.E(e); }
            }
        }

        /// <summary>
        /// Encodes, then starts T3 before writing, so a fast reply always finds its timer. The
        /// frame is a 4-byte big-endian length, the 10-byte header, then the body.
        /// </summary>
        private void TcpWriteNormalMsg(SFMessage nm) {
            nm.Encoding();
            if (nm.IsPrimary && nm.IsWbit) {
                t3Timer.StartOnce(Config.T3 * 1000, nm.Systembyte, nm);
            }
            var cap = nm.Header.Length + nm.Body.Length + 10;
            var buff = new MemoryBuffer(cap);
            buff.AppendBeInt(nm.Length);
            buff.Append(nm.Header);
            buff.Append(nm.Body);
            // The sent event is queued before the bytes are written.
            qQ.Enqueue(new QoWrote { Arg1 = nm });
            tcp.WriteFlush(buff.ToBytes);
        }

        private void TcpWriteControlMsg(SFMessage cm) {
            // Control messages have no body: length 10, then the 10-byte header, 14 bytes in all.
            var buff = new MemoryBuffer(16);
            buff.AppendBeInt(10);
            buff.Append(cm.Header);
            bool bHideLogLink = cm.IsLinkMessage && Config.HideLogLink;
            if (!bHideLogLink)
                _OnLog(cm.LogFormat());
            tcp.WriteFlush(buff.ToBytes);
        }

        private void SendCtrlMsg(int stype) {
            // Only SType is set; Send assigns the system byte for select and link requests.
            var cm = new SFMessage { SType = stype };
            Send(cm);
        }

        /// <summary>
        /// Reconnect loop. Disconnected, it makes one connect attempt per pass. Socket errors go
        /// through TcpError and the next pass reconnects. An abort from Disconnect reports the link
        /// as down and leaves the loop.
        /// </summary>
        private void _ThReadTcp() {
            while (true) {
                try {
                    if (!tcp.Connected) { TcpConnect(); continue; }
                    ReadSocket();
                } catch (ObjectDisposedException e) {
                    TcpError(e);
                } catch (System.IO.IOException e) {
                    TcpError(e);
                } catch (ThreadAbortException) {
                    _OnLog("DISCONNECT REQUEST APPLIED " + Config);
                    TcpError(new System.IO.IOException("DISCONNECT REQUEST"));
                    break;
                } catch (Exception e) {
                    logger.E(e);
                }
            }
        }

        private void TcpError(Exception e) {
            _OnLog(TcpUtils.GetTcpErrMsg(tcp.IPClient, e));
            tcp.CloseSocket();
            _OnDiscontd(e);
            // Pauses 1 s so a failing peer is retried at most about once a second.
            LockUtils.Wait(1000);
        }

        private void TcpConnect() {
            tcp.Connect(new TcpComm {
                Active = ModeActive,
                RetryCnt = 1,
                Ip = Config.IpAddress,
                PortNo = Config.Port,
                T5 = Config.T5,
                T6 = Config.TcpRecdTimeout,
            });
            // The link counts as up only after a select exchange (_OnContd), not on TCP connect
            // alone.
            if (!tcp.Connected) { if (ModeActive) { _OnLog("T5 TIMEOUT " + Config.ID); } return; }
            if (ModeActive) SendCtrlMsg(SFMessage.SELECT_REQ);
        }

        private void ReadSocket() {
            // Length covers header plus body. For example, len 30 reads the 10-byte header and a
            // 20-byte body, and len 10 reads a header with an empty body.
            int len = tcp.ReadBeInt();
            if (!NumUtils.RangeCheck(len, 10, MAX_SIZE)) throw new System.IO.IOException("HSMS ABNORMAL LENGTH:" + len);
            byte[] header = tcp.ReadBytes(10);
            byte[] body = tcp.ReadBytes(len - 10);
            // Signalled after a full frame, restarting the link-test idle wait.
            LockUtils.NotifyAll(lockLink);
            SFMessage nm = new SFMessage() { Header = header, Body = body, IsRecd = true };
            nm.Decoding();
            _OnRecd(nm);
        }

        private void _OnRecd(SFMessage recd) {
            // Restores the configured receive timeout after an infinite one was set for a
            // time-change message.
            if (tcp.Socket.ReceiveTimeout < 1)
                ChgTcpTimeout(false);
            recd.Id = Config.ID;
            if (recd.IsControlMessage) {
                bool bHideLogLink = recd.IsLinkMessage && Config.HideLogLink;
                if (!bHideLogLink) _OnLog(recd.LogFormat());
                // The IOException reaches _ThReadTcp, whose TcpError closes the socket and reports
                // the link down.
                if (recd.IsSeparateReq) { throw new System.IO.IOException("HSMS SEPARATE MESSAGE"); }
                if (recd.IsSelectReq) { RepCtrlMsg(recd); _OnContd(); return; }
                if (recd.IsLinkReq) { RepCtrlMsg(recd); return; }
                if (recd.IsLinkRsp) { return; }
                if (recd.IsSelectRsp) { _OnContd(); return; }
                logger.W(recd.LogFormatAll()); return;
            }
            // A reply after T3 fired has no timer left, so it gets no Correlation.
            if (recd.IsSecondary && t3Timer.HasId(recd.Systembyte)) {
                var req = t3Timer.Stop(recd.Systembyte);
                recd.Correlation = req.Correlation;
            }
            List<SFMessage> taken;
            HML.FindWellKnownMsg(recd, out taken);
            // Read before the device ID check below, which overwrites UnkCode with 1 on a
            // mismatch.
            bool bKnown = recd.UnkCode == 0;
            // Taken before the device ID check, so a ReqReply waiter gets its reply even from
            // another device ID. Such replies go only to the waiter, never to OnHsmsRecd.
            bool bWaitForReply = recd.IsSecondary && mapSyncObj.ContainsKey(recd.Systembyte);
            if (recd.DeviceId != Config.DeviceID) {
                recd.UnkCode = 1;
            }
            if (bWaitForReply) {
                var lo = mapSyncObj[recd.Systembyte];
                lo.Expect = recd;
                lo.Signal();
                _OnLog(recd.LogFormat());
            } else if (1 == recd.UnkCode) {
                string log = string.Format("DeviceID mismatch Config:{0} {1}", Config.DeviceID, recd.LogHeader);
                _OnLog(log);
                logger.W(log);
                qQ.Enqueue(new QoRecdUnk { Arg1 = recd, Arg2 = taken });
            } else if (bKnown || recd.IsAbortMessage) {
                // The infinite timeout lasts until the next received message.
                if (recd.SxFx.Equals(MSG_TIME_CHG_S2F31) || recd.SxFx.Equals(MSG_TIME_CHG_S2F18)) {
                    ChgTcpTimeout(true);
                }
                qQ.Enqueue(new QoRecd { Arg1 = recd });
            } else {
                // Both cases are logged apart, yet both go on to OnHsmsRecdUnk.
                if (!HML.HasStream(recd.Stream)) {
                    _OnLog(string.Format("UNK STREAM {0}", recd.LogHeader));
                } else if (!HML.HasSxFy(recd.SxFx)) {
                    _OnLog(string.Format("UNK FUNCTION {0}", recd.LogHeader));
                }
                qQ.Enqueue(new QoRecdUnk { Arg1 = recd, Arg2 = taken });
            }
            // Runs for every data message, whichever branch took it above.
            AutoRepMsg(recd);
        }

        private void RepCtrlMsg(SFMessage recd) {
            // Copies the request header, system byte included, and relies on each response type
            // being the request type plus one.
            var cm = new SFMessage { Header = recd.CopyHeader(), SType = recd.SType + 1 };
            Send(cm);
        }

        private void AutoRepMsg(SFMessage recd) {
            // Only primaries with the W-bit and a configured auto reply are answered. The reply
            // takes the sender's device ID and system byte.
            if (!recd.IsWbit || recd.IsSecondary || !HML.HasAutoRep(recd.SxFyAutoRsp)) return;
            var rep = HML.GetAutoRep(recd.SxFyAutoRsp);
            rep.SessID = recd.DeviceId;
            rep.Systembyte = recd.Systembyte;
            Send(rep);
        }

        private void _OnDiscontd(Exception e) {
            _OnLog("HSMS DISCONNECTED");

            sysbyte = 0;
            ctrl_sysbyte = INIT_CTRL_SYSBYTE;
            t3Timer.StopAll();
            // Pending ReqReply calls are not signalled; see the note in ReqReply.
            mapSyncObj.Clear();

            qQ.Enqueue(new QoNotComm { Arg1 = e });
        }

        private void _OnContd() {
            _OnLog("HSMS CONNECTED");
            qQ.Enqueue(new QoComm());
        }

    }
}
