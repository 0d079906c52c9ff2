using System.Collections.Generic;

namespace Zaldalor.MQ.IP
{
    /// <summary>
    /// The nodes that share one name, in the order they connected. Used only from the Mediator's
    /// thread.
    /// </summary>
    class NodeList
    {
        int round;

        public List<Node> AllNodeList { get; private set; }

        public int NodeCnt { get { return AllNodeList.Count; } }

        public NodeList()
        {
            AllNodeList = new List<Node>();
        }

        public void AddNode(Node node)
        {
            AllNodeList.Add(node);
        }

        public bool RemoveNode(Node node)
        {
            return AllNodeList.Remove(node);
        }

        /// <summary>
        /// The node with the fewest messages waiting to be written; on a tie the newest, which
        /// the active notice names as active.
        /// </summary>
        public Node GetQueueNode()
        {
            Node best = null;
            foreach (var node in AllNodeList)
            {
                if (best == null || node.QueueSize <= best.QueueSize)
                {
                    best = node;
                }
            }
            return best;
        }

        /// <summary>Each node in turn.</summary>
        public Node GetRoundNode()
        {
            round = (round + 1) % AllNodeList.Count;
            return AllNodeList[round];
        }
    }
}
