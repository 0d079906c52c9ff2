/*
 * Event data for a finished OPC read: transaction id, client group handle, master quality and
 * error, and per-item states.
 */
using System;
using Zaldalor.OPC.Data;

namespace Zaldalor.OPC.Event.Data
{
    public class ReadCompleteEventArgs: EventArgs
    {
        public int transactionId;
        public int groupHandleClient;
        public int masterQuality;
        public int masterError;     
        public OPCItemState[] itemState;
    }
}
