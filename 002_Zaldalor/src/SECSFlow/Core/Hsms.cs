using System;
using System.IO;
using System.Threading;
using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.SECSFlow.Core.Object;
using Zaldalor.TCP;
using Zaldalor.Utils;

namespace Zaldalor.SECSFlow.Core {
  /// <summary>
  /// HSMS link over one TCP connection, run by three threads started in Connect: socket reader,
  /// queue writer and link test.
  /// </summary>
  class Hsms : SECS {

          const int MAX_SIZE = 20 * 1024 *1024; // max total length 20 MByte

          /// <summary>
          /// Control-message system bytes count up from 2^30 (1,073,741,824), and every disconnect
          /// resets the counter to this value.
          /// </summary>
          const long INIT_CTRL_SYSBYTE = 1L << 30; // must effective ID

          const int HEAD_SIZE = 10;

          TcpConnector tcp = new TcpConnector();
          long ctrl_sysbyte = INIT_CTRL_SYSBYTE;
          readonly object lockLink = new object();

          TsQueue<SFMessage> qqW = new TsQueue<SFMessage>(128);

          Thread _TRT, _TWT, _TLINK;

          /* data structure with tcp
             byte size, byte content
             4, xxxx      : message length (except itself) 
             10, xxxxxxx; : none-control message header (header : 10 bytes, message body : 0 ~ 171,470,256 bytes)
      																			[0] MSB				            0x80						=> bit 1 - messege type
                                                    [1] SSS(stream)	      0x00~0x7F				=> bit 7 - wbit
                                                    [2] SSS(stream)			   0x00~0x7F    		=> bit 6 ~ 0 - stream
                                                    [3] FFF(Func)			   0x00~0xFF		  	=> bit 7 ~ 0 - funcion
                                                    [4] PType				   0x00		  				=> bit 7 ~ 0 - PType
                                                    [5] SType				   0x00		  				=> bit 7 ~ 0 - SType
                                                    [6] System Bytes high   0x00		  				=> bit 7 ~ 0 - System Byte allocated by Equipment
                                                    [7] System Bytes  		0x00		  				=> bit 7 ~ 0
                                                    [8] System Bytes			0x00						=> bit 7 ~ 0
                                                    [9] System Bytes Low    0x00						=> bit 7 ~ 0
             

             */
          public Hsms() {
            tcp.OnTcpStateChanged += _OnLog;
          }

          /// <summary>
          /// Reader loop. It connects while unconnected and otherwise reads one whole message per
          /// pass. IO and disposed-socket errors go to TcpError; other exceptions are logged and
          /// the loop goes on.
          /// </summary>
          void _ThReadTcp() {
            while (mgr.Alive) {
              try {
                if (!tcp.Connected) {
                  HsmsTryConnect();
                } else {
                  _readSocket();
                }
              }
              catch (ObjectDisposedException e) {
                TcpError(e);
              }
              catch (IOException e) {
                TcpError(e);
              }
              catch (ThreadAbortException) {
                break;
              }
              catch (Exception e) {
                logger.E(e);
              }
            }
          }
          /// <summary>
          /// The socket is closed first so the next reader pass takes the connect branch. The T5
          /// wait is skipped once the manager is shutting down.
          /// </summary>
          void TcpError(Exception e) {
            tcp.CloseSocket();
            _OnDiscontd(e);
            if (mgr.Alive) {
              T5WaitIgnoreInterrupt();
            }
          }
          /// <summary>
          /// An interrupt during the T5 wait is swallowed, so the reader loop goes back to checking
          /// mgr.Alive.
          /// </summary>
          void T5WaitIgnoreInterrupt() {
            try {
              LockUtils.Wait(config.Timeout5 * 1000);
            } catch (ThreadInterruptedException) {
            }
          }
          void _readSocket() {
            // byte +0
            int length = tcp.ReadBeInt();
            // The length word counts header plus body, not itself. It must lie within
            // HEAD_SIZE..MAX_SIZE (20,971,520); otherwise the IOException makes the reader loop
            // drop the link. For example, 110 gives a 10-byte header and a 100-byte body, and 10
            // gives an empty body.
            bool isRange = NumUtils.RangeCheck(length, HEAD_SIZE, MAX_SIZE);
            if (!isRange) {
              string s = String.Format("HSMS ABNORMAL LENGTH [{0}]", length);
              throw new IOException(s);
            }

            // byte +4
            byte[] header = tcp.ReadBytes(HEAD_SIZE);

            // byte +14
            byte[] body = tcp.ReadBytes(length-HEAD_SIZE);

            // Every received frame wakes the link-test thread waiting on lockLink, so it starts a
            // new wait instead of sending a link test.
            LockUtils.NotifyAll(lockLink);
            SFMessage recd = new SFMessage();
            recd.Header = header;
            recd.Body = body;
            recd.IsRecd = true;

            // A separate request is thrown as IOException so the reader loop closes the socket and
            // reports the disconnect.
            if (recd.IsSeparateReq) {
              _OnLog(recd.LogFormat());
              throw new IOException("HSMS SEPARATE MESSAGE");
            }

            if (recd.IsControlMessage) {
              // Hide select to avoid numerous log due to 30 seconds interval
              bool isHide = config.IsHideLogLink && recd.IsLinkMessage;
              if (!isHide) { _OnLog(recd.LogFormat()); }

              // Select and link-test requests are answered here, without passing through the
              // manager.
              if (recd.IsSelectReq || recd.IsLinkReq) {
                /* link message, enqueue ControlMessage reply message for auto send */
                AutoReplyControlMsg(recd);
              }
              /* 연결 상태가 Not SELECTED 에서 Selected 상태로 바꾼다 */
              if (recd.IsSelectRsp) {
                // A select response only marks the link selected; it is not handed to the manager.
                _OnHsmsSelected();
                return;
              }
              /* ignore non-handled message if happened */
            } else {
              /* normal sece message, enqueue Received Message Queue */
              mgr._OnReadComplete(recd);
            }
          }
          /// <summary>
          /// Active mode connects out and passive mode listens. Only the active side opens with a
          /// select request. If no connection is made, the thread waits T5 before the next try.
          /// </summary>
          void HsmsTryConnect() {
            bool isActive = config.IsActive;
            if (isActive) {
              tcp.TryOneConnect();
            } else {
              tcp.TryToListen();
            }
            if (tcp.Connected) {
              tcp.ChangeRecvTimeout(config.MaxTimeOutMillis);
              if (isActive) { SendControlMsg(SFMessage.SELECT_REQ); }
            } else {
              LockUtils.Wait(config.Timeout5 * 1000);

              if (isActive) { _OnLog("T5 TIMEOUT"); }
            }
          }
          /// <summary>
          /// Copying the header keeps the request's system bytes, which the peer uses to pair the
          /// reply with its request.
          /// </summary>
          void AutoReplyControlMsg(SFMessage recd) {
            SFMessage rsp = new SFMessage();
            rsp.Header = recd.CopyHeader();

            /* req's sType + 1 is response */
            rsp.SType = recd.SType + 1; // select-req + 1 = select-rsp
            // The reply is not a select or link request, so Send keeps the copied system bytes.
            Send(rsp);
          }

          void _ThLinkTest() {
            /* link test thread, waits on the link lock for the link interval,
             to send Controll-Link message both H-to-H or H-to-S */
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            while (mgr.Alive) {
              try {
                // A true result means a frame arrived during the wait, so no link test is needed
                // this round. TimeoutLink below 1 turns link tests off, as in MaxTimeOutMillis.
                bool isInterupt = LockUtils.Wait(config.TimeoutLink < 1 ? Timeout.Infinite : config.TimeoutLink * 1000, lockLink);
                if (isInterupt) { continue; }
                if (!Connected) { continue; }
                SendControlMsg(SFMessage.LINK_TEST_REQ);
              }
              catch (ThreadAbortException) {
                break;
              }
              catch (Exception e) {
                logger.E(e);
              }
            }
          }
          /// <summary>
          /// Only queues the message; the writer thread does the socket write. New system bytes go
          /// only to select and link requests, and Interlocked keeps them unique because both the
          /// reader and the link-test thread call Send.
          /// </summary>
          public override void Send(SFMessage msg) {
            if (msg.IsControlMessage) {
              /* logical id assigned by this Handler */
              if (msg.IsSelectReq || msg.IsLinkReq) {
                // Increment happens before use, so the first request after a reset gets 2^30 + 1.
                msg.Systembyte = Interlocked.Increment(ref ctrl_sysbyte);
              }
            }
            qqW.Enqueue(msg);
          }
          /// <summary>
          /// Only passive mode has a listener to stop.
          /// </summary>
          public override void Disconnect() {
            if (!config.IsActive) {
              tcp.StopListen();
            }
            tcp.CloseSocket();
            ThreadUtils.Kill(_TLINK);
            ThreadUtils.Kill(_TWT);
            ThreadUtils.Kill(_TRT);
          }
          public override bool Connected {
            get { return tcp.Connected; }
          }
          public override void Connect() {
            tcp.IpAddress = config.IpAddress;
            tcp.Port = config.Port;
            _TRT = ThreadUtils.Invoke(_ThReadTcp);
            _TWT = ThreadUtils.Invoke(_ThWriteTcp);
            _TLINK = ThreadUtils.Invoke(_ThLinkTest);
          }
          void SendControlMsg(int type) {
            SFMessage msg = new SFMessage();
            msg.SType = type;
            Send(msg);
          }

          static Logger logger = Logger.GetLogger();

          void _OnLog(string log) {
            mgr._OnLogEnqueue(log);
          }
          void _OnDiscontd(Exception e) {
            // Numbering restarts from the initial value after every disconnect.
            ctrl_sysbyte = INIT_CTRL_SYSBYTE;
            mgr._OnLogEnqueue(TcpUtils.GetTcpErrMsg(tcp.IPClient, e));
            mgr._OnLogEnqueue("HSMS DISCONNECTED");
            mgr._OnDiscontd(e);
          }
          void _OnHsmsSelected() {
            mgr._OnContd();
            _OnLog("HSMS SELECTED");
          }


          /// <summary>
          /// A single writer thread, so frames never interleave on the socket.
          /// </summary>
          void _ThWriteTcp() {
            while (mgr.Alive) {
              try {

                SFMessage req = qqW.Dequeue();
                _write(req);

              }
              catch (ThreadInterruptedException) {
                break;
              }
              catch (Exception e) {
                _OnLog(e.Message);
                logger.E(e);
              }
            }
          }
          void _write(SFMessage req) {
            // for not to resolve SxFy later. control message does not need encoding as BodyMsg is empty, just Header exists
            req.IsRecd = false;
            if (req.IsControlMessage) { _writeControlMsg(req); return; }

            _writeNormalMsg(req);
          }
          void _writeNormalMsg(SFMessage req) {
            req.Encoding();
            // The length word excludes its own 4 bytes. For example, a 100-byte body gives length
            // 110 in a 114-byte frame.
            int length = HEAD_SIZE + req.Body.Length;
            MemoryBuffer mb = new MemoryBuffer(length+4);
            mb.AppendBeInt(length);
            mb.Append(req.Header);
            mb.Append(req.Body);

            // The T3 timer is started before the bytes go out, so a fast reply cannot arrive ahead
            // of its timer.
            T3On(mgr, req);
            tcp.WriteFlush(mb.ToBytes);
            mgr._OnSentEnqueue(req);
          }

          void _writeControlMsg(SFMessage msg) {
            // A control frame is always 4 + 10 = 14 bytes, within the 16 reserved.
            MemoryBuffer mb = new MemoryBuffer(16);
            /* control message only head */
            mb.AppendBeInt(HEAD_SIZE);
            mb.Append(msg.Header);

            // Hideling
            bool isHide = config.IsHideLogLink && msg.IsLinkMessage;
            if (!isHide) { _OnLog(msg.LogFormat()); }

            tcp.WriteFlush(mb.ToBytes);

            /* avoid sending select-rsp before selected event occurs at write-socket complete */
            if (msg.IsSelectRsp) {
              _OnHsmsSelected();
            }
          }
  }
}
