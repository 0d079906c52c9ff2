using System;
using Zaldalor.OPC.Data;

namespace Zaldalor.OPC.Event.Data
{
    /// <summary>
    /// Result of a write: masterError 0 means OK, and res holds one result per item.
    /// </summary>
    public class WriteCompleteEventArgs : EventArgs
    {
        #region Props
        /**
         * 返回的交迭ID
         */

        public int transactionId;

        /**
         * 返回的组客户端句柄
         */

        public int groupHandleClient;

        /**
         * 返回的错误码 0 ok
         */

        public int masterError;

        /**
         * Error values of each item in a group
         */

        public OPCWriteResult[] res;
        #endregion Props
    } //WriteCompleteEventArgs
}
