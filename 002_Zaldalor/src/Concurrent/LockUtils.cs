using System;
using System.Threading;

using Zaldalor.Utils;
using Zaldalor.Logging;

namespace Zaldalor.Concurrent
{
	/// <summary>
	/// LockUtils는 Monitor class를 wrapping한 lock class<br/>
	/// Monitor class에서 sealed부분 wrapping해서 확장가능한 abstract class로 정의<br/>
	/// 사용법 ① Inherit class ② lock() method 호출 ③ unlock() method 호출
	/// </summary>   
	[System.Serializable]
	public static class LockUtils
	{
		/// <summary>
		/// Initiates an attempt to acquire an exclusive lock on the specified object.
		/// The lock is <see cref="Lock"/> if the lock is not already locked by another thread.
		/// </summary>
		/// 
		/// <param name="obj">The object on which to unlock.</param>
		/// 
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is null.</exception>
		/// 
		/// <returns>True if lock gain, otherwise false.</returns>
		/// 
		public static bool TryLock (object obj)
		{
			// Returns at once instead of blocking. Every true result must be matched by Unlock on
			// the same thread, or the object stays locked.
			return Monitor.TryEnter(obj);
		}

		/// <summary>
		/// Acquires an exclusive lock on the specified object.
		/// </summary>
		/// 
		/// <param name="obj">The object on which to lock.</param>
		/// 
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is null.</exception>
		/// 
		public static void Lock (object obj)
		{
			// Reentrant: a thread that already holds obj enters again, and it needs one Unlock for
			// each Lock.
			Monitor.Enter(obj);
		}

		/// <summary>
		/// Exit exclusion on the specified object.
		/// </summary>
		/// 
		/// <param name="obj">The object on which to unlock.</param>
		/// 
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is null.</exception>
		/// 
		/// <exception cref="System.Threading.SynchronizationLockException">The current thread does not 
		/// own the lock for the specified object.</exception>
		public static void Unlock (object obj)
		{
			// Must run on the thread that entered obj; one call undoes one Lock or successful
			// TryLock.
			Monitor.Exit(obj);
		}

		/// <summary>
		/// Releases the lock on an object and blocks the current thread until it reacquires 
		/// the lock. If the timeout interval elapses, the thread enters the ready queue.
		/// </summary>
		/// 
		/// <returns>
		/// true if the call returned because the caller reacquired the lock for the specified
		/// object. This method does not return until the lock is reacquired.
		/// </returns>
		/// 
		/// <exception cref="ArgumentException">The parameter is invalid.</exception>
		/// <exception cref="System.Threading.SynchronizationLockException">The calling thread does not own
		/// the lock for the specified object.</exception>
		/// <exception cref="System.Threading.ThreadInterruptedException">The waiting thread is interrupted.</exception>
		/// 
		/// <seealso cref="Wait(int, object)">timeout parameter comment</seealso>
		/// 
		public static bool Wait ()
		{
			// Timeout.Infinite is -1, so this waits with no time limit.
			return Wait(Timeout.Infinite);
		}

		/// <summary>
		/// Releases the lock on an object and blocks the current thread until it reacquires 
		/// the lock. If the timeout interval elapses, the thread enters the ready queue.  
		/// <br/>wrapping pattern Monitor.Wait(int)
		///	</summary>
		/// 
		/// <param name="ms">The number of milliseconds to wait before the thread enters 
		/// the ready queue.
		/// <br/>
		/// -1     : infinite(msec)<br/>
		/// 0      : 0 msec<br/>
		/// m(>0)  : m msec<br/>
		/// -1만허용 : (m >= -1)<br/>
		/// default: Timeout.Infinite
		/// </param>
		/// 
		/// <returns>
		/// true if the call returned because the caller reacquired the lock for the specified
		/// object. This method does not return until the lock is reacquired.
		/// </returns>
		/// 
		/// <exception cref="ArgumentException">The parameter is invalid.</exception>
		/// 
		/// <exception cref="System.Threading.SynchronizationLockException">The calling thread does not own the lock 
		/// for the specified object.</exception>
		///
		/// <exception cref="System.Threading.ThreadInterruptedException">The waiting thread is interrupted.</exception>
		/// 
		public static bool Wait (int ms)
		{
			// No other thread holds a reference to this object, so nothing can pulse it. The call
			// returns only after ms elapses or the thread is interrupted; with -1 it waits without
			// end.
			Object obj = new Object();

			return Wait(ms, obj);
		}

		/// <summary>
		/// Releases the lock on an object and blocks the current thread until it reacquires 
		/// the lock. 
		/// <br/>wrapping pattern Monitor.Wait(object)
		/// </summary>
		///
		/// <param name="obj">The object on which to wait.</param>
		/// 
		/// <returns>
		/// true if the call returned because the caller reacquired the lock for the specified
		/// object. This method does not return until the lock is reacquired.
		/// </returns>
		/// 
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is null.</exception>
		/// <exception cref="System.Threading.SynchronizationLockException">The calling thread does not own the lock 
		/// for the specified object.</exception>
		/// <exception cref="System.Threading.ThreadInterruptedException">The waiting thread is interrupted.</exception>
		/// 
		public static bool Wait (object obj)
		{
			return Wait(Timeout.Infinite, obj);
		}

		/// <summary>
		/// Releases the lock on an object and blocks the current thread until it reacquires 
		/// the lock. If the timeout interval elapses, the thread enters the ready queue.
		/// <br/>wrapping pattern Monitor.Wait(object, int)
		///	</summary>
		/// 
		/// <param name="ms">The number of milliseconds to wait before the thread enters 
		/// the ready queue.
		/// <br/>
		/// -1     : infinite(msec)<br/>
		/// m(>=0) : m msec(0:no delay)<br/>
		/// -1만허용 : (m >= -1)<br/>
		/// default: Timeout.Infinite
		/// </param>
		///
		/// <param name="obj">The object on which to wait.</param>
		/// 
		/// <returns>
		/// true if the call returned because the caller reacquired the lock for the specified
		/// object. This method does not return until the lock is reacquired.
		/// </returns>
		/// 
		/// <exception cref="ArgumentException">The parameter is invalid.</exception>
		/// 
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is null.</exception>
		/// 
		/// <exception cref="System.Threading.SynchronizationLockException">The calling thread does not own
		/// the lock for the specified object.</exception>
		///
		/// <exception cref="System.Threading.ThreadInterruptedException">The waiting thread is interrupted.</exception>
		///
		/// <seealso cref="Wait(int)">timeout parameter comment</seealso>
		///
		public static bool Wait (int ms, object obj)
		{
			// Zero returns false without entering or waiting on obj, so nothing is thrown even
			// when obj is null.
			if (ms==0)
				return false;

			// Accepts only -1 (infinite) and values of 0 or more; for example -5 fails here.
			Assert.IsTrue((ms>=Timeout.Infinite),
				"Invalid wait ms:{0}", ms);

			bool lockTaken = false;
			bool signaled = false;
			
			try {
				// lockTaken becomes true only once the lock is actually held, so the finally block
				// knows whether it must exit.
				Monitor.Enter(obj, ref lockTaken);
				// Wait releases obj, including any outer holds by this thread, so a NotifyAll on
				// obj can run. It returns false when ms elapses before a pulse, and it always
				// reacquires obj before returning.
				signaled = Monitor.Wait(obj, ms);
			} finally {
				// Exiting an unowned lock throws SynchronizationLockException, which would hide
				// the exception that reached this finally block.
				if (lockTaken) Monitor.Exit(obj);
			}

			return signaled;
		}

		/// <summary>
		/// Notify, As a result, the thread in the waitingqueue moves to the readyqueue.
		/// <br/>wrapping pattern Monitor.PulseAll(object)
		///	</summary>
		/// 
		/// <param name="obj">The object on which to wait.</param>
		/// 
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is null.</exception>
		/// 
		/// <exception cref="System.Threading.SynchronizationLockException">The calling thread does not own the lock 
		/// for the specified object.</exception>
		/// 
		public static void NotifyAll (object obj)
		{
			bool lockTaken = false;
			
			try {
				// PulseAll needs the lock, so it is taken here; callers do not have to hold obj.
				Monitor.Enter(obj, ref lockTaken);
				Monitor.PulseAll(obj);
			} finally {
				// Woken waiters can only reacquire obj after this exit.
				if (lockTaken) Monitor.Exit(obj);
			}
		}
	}
}
