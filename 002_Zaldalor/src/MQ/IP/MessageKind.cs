namespace Zaldalor.MQ.IP
{
    /// <summary>
    /// Message kinds, header byte 4. Message and Message.Kind both derive from this class, so
    /// Message.LearnMe and Message.Kind.HbReq name the one set. The values match MQClient's
    /// KIND_* constants.
    /// </summary>
    class MessageKind
    {
        /// <summary>To one node of ToName; its reply is routed back by ReqName.</summary>
        public const byte Request = 10;
        /// <summary>To one node of ToName, no reply.</summary>
        public const byte SendMsg = 11;
        /// <summary>Reply to a Request, routed to the node that sent it.</summary>
        public const byte ReplyAsR = 12;
        /// <summary>The requester timed out: the pending request is dropped.</summary>
        public const byte ReplyAForSvr = 13;
        /// <summary>To the nodes of ToName in turn.</summary>
        public const byte QBySerial = 14;
        /// <summary>To every node of ToName, as any kind not listed here.</summary>
        public const byte SendAsAll = 15;
        public const byte GroupCall = 16;
        /// <summary>A client names itself; Code 1 asks for connect notices.</summary>
        public const byte LearnMe = 20;
        public const byte HbReq = 21;
        public const byte HbRep = 22;
        /// <summary>Notice that a node connected (Code 1) or disconnected (Code 0).</summary>
        public const byte CommState = 23;
        /// <summary>Notice of which node of a name is active (Code 1).</summary>
        public const byte ActiveBroadcast = 31;
    }
}
