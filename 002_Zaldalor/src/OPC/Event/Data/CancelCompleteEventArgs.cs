/*
 * Event arguments for a finished cancel, carrying its transaction id and the client-side group
 * handle as public fields.
 */
using System;

namespace Zaldalor.OPC.Event.Data
{
	public class CancelCompleteEventArgs : EventArgs
	{
		public int transactionId;
		public int groupHandleClient;

		public CancelCompleteEventArgs(int transactionIdp, int groupHandleClientp)
		{
			this.transactionId = transactionIdp;
			this.groupHandleClient = groupHandleClientp;
		}
	}
}
