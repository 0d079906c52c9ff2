using System;

namespace Zaldalor.Concurrent
{
	/// <summary>
	/// Lock, Await and Signal all act on the one private object WN.
	/// </summary>
	class SyncObject
	{
		public object Expect { get;set;}

		private readonly object WN = new object();
		public void Lock()
		{
			LockUtils.Lock(WN);
		}
		public Boolean Await(int ms)
		{
			return LockUtils.Wait(ms, WN);
		}
		public void Signal()
		{
			LockUtils.NotifyAll(WN);
		}
	}
}
