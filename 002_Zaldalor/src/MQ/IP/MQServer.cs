/*
 * Runs a TCP message server. Init hands the shared Mediator's ContDeque loop and an accept loop to
 * ThreadUtils.Invoke, and each accepted client is wrapped in a new Node bound to that same
 * Mediator. The public counters read, and for two of them set, values kept by the Mediator.
 */
using System;
using System.Net.Sockets;

using Zaldalor.Concurrent;
using Zaldalor.Logging;
using Zaldalor.Utils;
using System.Net;

namespace Zaldalor.MQ.IP
{
    public class MQServer
    {
        static Logger logger = Logger.GetLogger();

        Mediator med = new Mediator();
        public long TotalMsgCount { get { return med.TotMsgCnt; } set { med.TotMsgCnt = value; } }
        public int TotalQueueSize { get { return med.TotalQueueSize; } }
        public long LostMsgCount { get { return med.LostMsgCnt; } set { med.LostMsgCnt = value; } }
        public long CurrReqMsgCount { get { return med.CurrReqMsgCnt; } }
        public int NodeCount { get { return med.NodeCount; } }        

        public void Init(int portNo)
        {
            ThreadUtils.Invoke(med.ContDeque);
            ThreadUtils.Invoke<int>(ListenAccept, portNo);
        }

        void ListenAccept(int portNo)
        {
            try
            {
                TcpListener server = new TcpListener(IPAddress.Any, portNo);

                server.Start();
                logger.I("FMQS LISTENING {0}", portNo);

                // Accepts forever. A SocketException is logged and followed by a wait of 1000
                // before the next accept; other errors are logged and accepting goes on at once.
                while (true)
                {
                    try
                    {
                        TcpClient client = server.AcceptTcpClient();
                        logger.I("FMQS CONNECTED *.{0}<{1}", portNo, client.Client.RemoteEndPoint);
                        new Node().Init(med, client);
                    }
                    catch (SocketException e)
                    {
                        logger.E(e.Message);
                        LockUtils.Wait(1000);
                    }
                    catch (Exception e)
                    {
                        logger.E(e);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when the listener cannot be created or started, which ends accepting for
                // this server.
                logger.E(e.Message);
            }
        }
    }
}
