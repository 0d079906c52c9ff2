namespace Zaldalor.Concurrent
{
	using System.Collections.Generic;
	using System.Threading;
	using Zaldalor.Logging;

	/// <summary>
	/// Blocking FIFO. The semaphore count follows the item count, so Dequeue waits until an Enqueue
	/// has released once for each item it takes.
	/// </summary>
	public class TsQueue<T>
	{
		private static Logger logger = Logger.GetLogger();

		private Queue<T> queue;
		private Semaphore sem = new Semaphore(0, int.MaxValue);
		private readonly object lock1 = new object();

		public TsQueue() : this(256)
		{
		}

		public TsQueue(int size)
		{
			queue = new Queue<T>(size);
		}

		public void Enqueue(T o)
		{
			lock(lock1)
			{
				queue.Enqueue(o);
			}
			// Released only after the lock is left, so a woken consumer always finds its item
			// already in the queue.
			sem.Release();
		}

		public T Dequeue()
		{
			try
			{
				sem.WaitOne();
				lock(lock1)
				{
					return queue.Dequeue();
				}
			}
			catch(ThreadInterruptedException)
			{
				// On interrupt or abort, all queued items are dropped before the exception is
				// rethrown.
				Clear();
				throw;
			}
			catch(ThreadAbortException)
			{
				Clear();
				throw;
			}
		}

		public void Clear()
		{
			lock(lock1)
			{
				if(Size > 0)
				{
					logger.I("TsQueue ready to clear, count ({0})", Size);
				}
				// Takes the items without waiting on the semaphore: a Dequeue aborted after its
				// wait leaves one count fewer than items, and a blocking wait here would hang.
				while(Size > 0)
				{
					sem.WaitOne(0);
					queue.Dequeue();
				}
			}
		}

		public int Size
		{
			get { return queue.Count; }
		}
	}
}
