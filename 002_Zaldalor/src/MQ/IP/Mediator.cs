/*
 * Routes messages between named groups of connected nodes on one consumer thread. Producers
 * enqueue either a Message (TossMsg stamps the sending node on it) or a failed Node (TcpErrCaught)
 * into the shared queue, and ContDeque drains it. Registration and removal update the
 * name-to-NodeList map, requests record which node awaits each ReqName so the reply can be routed
 * back, and other kinds are dispatched to one or all nodes of the target name. Node joins and
 * departures are broadcast as state messages built by SendCommState and SendActiveState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Zaldalor.Concurrent;
using Zaldalor.LINQ;
using Zaldalor.Utils;
using Zaldalor.Logging;

namespace Zaldalor.MQ.IP
{
    /// <summary>
    /// Single consumer of qq: ContDeque drains it in a loop. Other threads only enqueue, through
    /// TossMsg and TcpErrCaught, and count the nodes under a lock on ddNL.
    /// </summary>
    class Mediator
    {
        /// <summary>
        /// Holds two kinds of item: a Node marks a connection failure to be removed, and anything
        /// else is treated as a Message.
        /// </summary>
        TsQueue<object> qq = new TsQueue<object>(2048);
        Dictionary<string, NodeList> ddNL = new Dictionary<string, NodeList>(128);
        /// <summary>
        /// Maps each outstanding ReqName to the node that sent the Request, so the matching reply
        /// can be routed back; ContDeque and DisposeMe write it on the consumer thread.
        /// </summary>
        Dictionary<string, Node> ddReqNode = new Dictionary<string, Node>(256);

        public long TotMsgCnt { get; set; }

        long lostMsgCnt;
        public long LostMsgCnt
        {
            get
            {
                return lostMsgCnt;

            }
            // Every assignment also bumps TotMsgCnt, so each ++LostMsgCnt counts the message in
            // both totals.
            set
            {
                lostMsgCnt = value;
                ++TotMsgCnt;
            }
        }

        public int TotalQueueSize
        {
            get
            {
                lock (ddNL)
                {
                    return ddNL.Values.SelectMany(x => x.AllNodeList).Sum(x => x.QueueSize);
                }
            }
        }

        public long CurrReqMsgCnt
        {
            get
            {
                return ddReqNode.Count;
            }
        }

        public int NodeCount
        {
            get
            {
                lock (ddNL)
                {
                    return ddNL.Values.Sum(x => x.NodeCnt);
                }
            }
        }

        public Mediator()
        {
        }

        public void TossMsg(Message m, Node node)
        {
            m.Node = node;
            qq.Enqueue(m);
        }

        public void TcpErrCaught(Node node)
        {
            qq.Enqueue(node);
        }

        static Logger logger = Logger.GetLogger();

        /// <summary>
        /// Runs on the consumer thread when a failed node is dequeued; a node that never sent
        /// LearnMe has no FromName and is only logged.
        /// </summary>
        void DisposeMe(Node node)
        {
            if (string.IsNullOrEmpty(node.FromName))
            {
                logger.W("FMQS NOT LEARNING OR NOT FMQ NODE CAUGHT");
                return;
            }
            try
            {
                if (!ddNL.ContainsKey(node.FromName))
                {
                    logger.W("FMQS UNKNOWN NODE [{0}]", node.FromName);
                    return;
                }

                var nodeList = ddNL[node.FromName];
                bool removed;
                lock (ddNL)
                {
                    removed = nodeList.RemoveNode(node);
                }
                if (removed)
                {
                    logger.I("FMQS REMOVED [{0}] ALIVE({1})", node.FromName, nodeList.NodeCnt);
                }
                else
                {
                    logger.W("FMQS REMOVE FAIL [{0}]", node.FromName);
                }

                // ToList snapshots the matching entries first, since removing keys while
                // enumerating the dictionary itself would throw; replies later arriving for these
                // requests are then counted lost.
                ddReqNode.Where(x => x.Value.Equals(node)).ToList().ForEach(x => ddReqNode.Remove(x.Key));
                // If this was the last node under its name, SendActiveState finds an empty list
                // and sends nothing.
                SendCommState(node, false);
            }
            catch (Exception x)
            {
                logger.E(x);
            }
        }

        public void ContDeque()
        {
            while (true)
            {
                try
                {
                    var v = qq.Dequeue();
                    if (v is Node)
                    {
                        DisposeMe(v as Node);
                        continue;
                    }
                    var msg = v as Message;

                    var node = msg.Node;

                    switch (msg.KindV)
                    {
                        case Message.LearnMe:
                            node.FromName = msg.FromName;
                            // A LearnMe with Code 1 subscribes this node to CommState broadcasts
                            // about every node's joins and departures.
                            node.WatchCommState = msg.Code.Equals(1);

                            lock (ddNL)
                            {
                                var hascont = ddNL.ContainsKey(msg.FromName);
                                if (!hascont)
                                {
                                    ddNL.Add(msg.FromName, new NodeList());
                                }

                                ddNL[msg.FromName].AddNode(node);
                            }

                            logger.I("FMQS ADDED [{0}] ALIVE({1})", node.FromName, ddNL[msg.FromName].NodeCnt);

                            SendCommState(node, true);
                            continue;

                        case Message.ReplyAsR:
                            // Forwards the reply to the node that issued the Request, or counts it
                            // lost if that node was disposed or the name is unknown; the entry is
                            // removed either way.
                            if (ddReqNode.ContainsKey(msg.ReqName))
                            {
                                var toNode = ddReqNode[msg.ReqName];
                                toNode.EnQForSend(msg);
                                ++TotMsgCnt;
                            }
                            else
                            {
                                ++LostMsgCnt;
                                logger.W("Reply Fail {0}", msg.ReqName);
                            }

                            ddReqNode.Remove(msg.ReqName);
                            continue;

                        case Message.ReplyAForSvr:
                            // Clears the pending entry without forwarding anything.
                            ddReqNode.Remove(msg.ReqName);
                            continue;
                    }

                    // After the last node of a name disconnects, its NodeList stays in ddNL with
                    // NodeCnt 0, so messages to that name are counted lost here.
                    if (!ddNL.ContainsKey(msg.ToName) ||
                        ddNL[msg.ToName].NodeCnt ==  0)
                    {
                        ++LostMsgCnt;
                        logger.I("Lost msg {0}", msg);
                        continue;
                    }                    
                    
                    var nodeList = ddNL[msg.ToName];
                    ++TotMsgCnt;

                    if (msg.KindV == Message.Request)
                    {
                        // Dictionary.Add throws on a ReqName still pending; the outer catch logs
                        // it and the request is not dispatched, though TotMsgCnt was already
                        // incremented.
                        ddReqNode.Add(msg.ReqName, node);
                    }

                    // SendMsg and Request go to the node picked by GetQueueNode, QBySerial to
                    // GetRoundNode, and every other kind to all nodes of the target name.
                    switch (msg.KindV)
                    {
                        case Message.SendMsg:
                        case Message.Request:

                            var tnode = nodeList.GetQueueNode();
                            tnode.EnQForSend(msg);
                            break;

                        case Message.QBySerial:
                            var sn = nodeList.GetRoundNode();
                            sn.EnQForSend(msg);
                            break;

                        case Message.SendAsAll:                            
                        case Message.GroupCall:
                        default :
                            // 보냄 * 대기중인 * 모두.
                            nodeList.AllNodeList.ForEach(x => x.EnQForSend(msg));
                            break;
                    }
                }
                catch (Exception x)
                {
                    // Catching here keeps the single consumer loop running for the remaining queue
                    // items.
                    logger.E(x);
                }
            }
        }
        void SendCommState(Node node, bool comm)
        {
            // Layout: a big-endian int holding 1 for up or 0 for down, the CommState kind, three
            // zero bytes, then three 128-byte text fields with the node name twice and its remote
            // endpoint.
            var bb = new MemoryBuffer(MQMessage.HEAD_SIZE);
            bb.AppendBeInt(comm ? 1 : 0);
            bb.Append(Message.CommState);
            bb.Append(new byte[3]); // code,sessID, re
            bb.AppendAscii(128, node.FromName, Encoding.UTF8);
            bb.AppendAscii(128, node.FromName, Encoding.UTF8);
            bb.AppendAscii(128, node.RemoteEp, Encoding.UTF8);

            var reqMsg = new Message { BB = bb.ToBytes};

            // Includes a node just added by LearnMe if it watches, since it is registered before
            // this call.
            ddNL.Values.SelectMany(x=>x.AllNodeList).Where(x => x.WatchCommState).FwEach(x=> x.EnQForSend(reqMsg));

            SendActiveState(node.FromName);
        }

        void SendActiveState(string fromName)
        {
            var bb = new MemoryBuffer(MQMessage.HEAD_SIZE);
            bb.AppendBeInt(0);
            bb.Append(Message.ActiveBroadcast);
            bb.Append(new byte[3]); // code,sessID, re
            bb.AppendAscii(128, fromName, Encoding.UTF8);
            bb.AppendAscii(128, fromName, Encoding.UTF8);
            bb.AppendAscii(128, string.Empty, Encoding.UTF8);

            var reqMsg = new Message { BB = bb.ToBytes };

            // The name is present here because LearnMe adds it before calling and DisposeMe has
            // already checked it.
            List<Node> nextNodes = this.ddNL[fromName].AllNodeList;
            if (nextNodes.Count < 1)
            {
                return;
            }
            // All nodes but the last get the message whose leading int is 0.
            for (int i = 0; i < nextNodes.Count - 1; i++)
            {
                nextNodes[i].EnQForSend(reqMsg);
            }

            var lastMsg = new Message { BB = bb.ToBytes };
            // Byte 3 is the low byte of the big-endian int written first, so only the last node
            // receives the value 1 there.
            lastMsg.BB[3] = 1;
            nextNodes.Last().EnQForSend(lastMsg);
        }
    }
}
