/*
 * Serves one accepted TCP connection with two threads. A writer drains a bounded queue of outgoing
 * messages onto the socket. A reader parses length-prefixed frames, answers heartbeat requests
 * itself by queueing a reply, and hands every other message to the Mediator. Both directions frame
 * a message as a big-endian int length followed by that many bytes. When the reader hits a socket
 * or I/O error, it notifies the Mediator, kills the writer thread and closes the socket.
 */
using System;
using System.Threading;
using Zaldalor.Logging;
using Zaldalor.TCP;
using Zaldalor.Utils;
using System.Net.Sockets;
using System.IO;
using Zaldalor.Concurrent;

namespace Zaldalor.MQ.IP
{
    class Node
    {
        /// <summary>
        /// Largest frame accepted: 10 MiB, i.e. 10 × 1024 × 1024 bytes.
        /// </summary>
        const int MAX_SIZE = 10485760;
        static Logger logger = Logger.GetLogger();

        public bool WatchCommState { get; set; }
        public string FromName { get; set; }
        public string RemoteEp { get; set; }
        TcpConnector tcp = new TcpConnector();
        /// <summary>
        /// Outgoing queue with a capacity of 256 messages.
        /// </summary>
        TsQueue<Message> qW = new TsQueue<Message>(256);

        public Node()
        {
            RemoteEp = string.Empty;
        }

        public int QueueSize { get { return qW.Size; } }

        /// <summary>
        /// Starts the writer thread first so that its handle can be passed to the reader, which
        /// kills it when the connection ends.
        /// </summary>
        public void Init(Mediator med, TcpClient c)
        {
            tcp.SetTcpClient(c);
            // Receive timeout of 60000 ms (1000 × 60 × 1).
            tcp.ChangeRecvTimeout(1000 * 60 * 1);

            RemoteEp = string.Format("/{0}", tcp.Socket.RemoteEndPoint);

            Thread thW = ThreadUtils.Invoke(DeQForWrite);
            ThreadUtils.Invoke(TcpReadLoop, thW, med);
        }

        void DeQForWrite()
        {
            // A ThreadAbortException from the reader's Kill breaks the loop. Any other error is
            // logged and the loop goes on to the next message.
            while (tcp.Connected)
            {
                try
                {
                    Message msg = qW.Dequeue();
                    TcpWrite(msg);
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }
        void TcpReadLoop(Thread thW, Mediator med)
        {
            while (true)
            {
                try
                {
                    int RCV_LENGTH = tcp.ReadBeInt();
                    // A length out of range loses the framing, so the connection is dropped.
                    if (RCV_LENGTH < MQMessage.HEAD_SIZE || RCV_LENGTH > MAX_SIZE)
                    {
                        throw new IOException(string.Format("Invalid socket length '{0}' {1}", RCV_LENGTH, this));
                    }

                    byte[] bs = tcp.ReadBytes(RCV_LENGTH);

                    Message msg = new Message();
                    msg.DecodeNames(bs);
                    // Heartbeat requests are answered on this connection by changing the kind and
                    // queueing the same message back, so they never reach the Mediator.
                    if (msg.KindV == Message.Kind.HbReq)
                    {
                        msg.ChgKind(Message.Kind.HbRep);
                        EnQForSend(msg);
                    }
                    else
                    {
                        med.TossMsg(msg, this);
                    }
                }
                catch (SocketException e)
                {
                    med.TcpErrCaught(this);
                    logger.I(LogCatch(e));
                    break;
                }
                catch (IOException e)
                {
                    med.TcpErrCaught(this);
                    logger.I(LogCatch(e));
                    break;
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }

            // Reached only after the loop breaks: the writer is stopped before the socket is
            // closed.
            ThreadUtils.Kill(thW);
            tcp.CloseSocket();
        }

        string LogCatch(Exception e)
        {
            return string.Format("FMQS [{0}] {1}", FromName, TcpUtils.GetTcpErrMsg(tcp.EpRemote, e));
        }

        public void EnQForSend(Message msg)
        {
            qW.Enqueue(msg);
        }

        void TcpWrite(Message msg)
        {
            try
            {
                int LEN = msg.BB.Length;
                // Same lower bound the reader enforces on incoming frames.
                Utils.Assert.IsTrue(LEN >= MQMessage.HEAD_SIZE, "Invalid Send Length ({0})", LEN);
                tcp.WriteBeInt(LEN);
                tcp.WriteFlush(msg.BB);
            }
            catch (SocketException e)
            {
                logger.W("Node write fail {0}/{1}", msg, e.Message);
                tcp.CloseSocket();
            }
            catch (IOException e)
            {
                logger.W("Node write fail {0}/{1}", msg, e.Message);
                tcp.CloseSocket();
            }
        }
    }
}
