using System;

namespace Zaldalor.Concurrent
{
	/// <summary>
	/// Lock, Await and Signal all act on the one private object monitor.
	/// </summary>
	class SyncObject
	{
		public object Expect { get;set;}

		private readonly object monitor = new object();
		public void Lock()
		{
			LockUtils.Lock(monitor);
		}
		public Boolean Await(int ms)
		{
			return LockUtils.Wait(ms, monitor);
		}
		public void Signal()
		{
			LockUtils.NotifyAll(monitor);
		}
	}
}
