/*
 * Queues delegates of zero to four arguments on the .NET thread pool or runs them on new dedicated
 * threads, and also sizes the pool and aborts, interrupts or checks threads. The Ex variants wrap
 * the delegate in a catch-all that logs through the shared logger. The plain variants let an
 * exception escape unhandled on the worker thread. Each pool variant first calls ChkPoolsize,
 * which only warns and then queues the work anyway. Each dedicated-thread variant goes through
 * Start, which applies the static ThBgMode flag at start time, so changing the flag affects only
 * threads started afterwards.
 */
using System;
using System.Threading;
using Zaldalor.Logging;
using Zaldalor.Utils;

namespace Zaldalor.Concurrent
{
    public static class ThreadUtils
    {
        /// <summary>
        /// Shared by every method here for pool-size, starvation and delegate-failure messages.
        /// </summary>
        private static Logger logger = Logger.GetLogger();

        /// <summary>
        /// Read by Start for each new dedicated thread; background threads do not keep the process
        /// alive once foreground threads end.
        /// </summary>
        public static bool ThBgMode { get; set; }

        static ThreadUtils()
        {
            // Dedicated threads are background by default unless a caller clears this before
            // starting them.
            ThBgMode = true;
        }

        public static int GetCurrThreadID()
        {
            return Interop32.GetCurrentThreadId();
        }

        /// <summary>
        /// Raises or lowers only the worker-thread minimum; the current IO-completion minimum is
        /// read first so it can be passed back unchanged.
        /// </summary>
        public static bool InitPoolSize(int min)
        {
            int mt, it;
            ThreadPool.GetMinThreads(out mt, out it);

            // The runtime returns false for a negative value or one above the current worker
            // maximum, and the pool is then left as it was.
            bool ret = ThreadPool.SetMinThreads(min, it);
            Assert.IsTrue(ret, "ThreadUtils InitPoolSize[{0}] Error", min);

            // Logs old and new minimum, e.g. "4->16"; this line runs even when the set failed.
            logger.I("Init pool size [{0}->{1}] changed", mt, min);
            return ret;
        }

        /// <summary>
        /// Sets the minimum before the maximum, and both sets are attempted even if the first
        /// fails; the IO maximum is kept as read.
        /// </summary>
        public static bool InitPoolSize(int min, int max)
        {
            bool ret = InitPoolSize(min);

            int mt, it;
            ThreadPool.GetMaxThreads(out mt, out it);
            // SetMaxThreads refuses a value below the minimum, so with a current minimum of 8,
            // InitPoolSize(8, 4) gets true then false and returns false.
            bool ret2 = ThreadPool.SetMaxThreads(max, it);

            ret = ret && ret2;
            Assert.IsTrue(ret, "Thread pool size min({0}), max({1}) error", min, max);

            logger.I("Thread pool size min({0}), max({1}) changed", min, max);
            return ret;
        }

        /// <summary>
        /// GetAvailableThreads reports the pool maximum minus busy threads; zero for either kind
        /// means new items wait until a thread frees up.
        /// </summary>
        private static void ChkPoolsize()
        {
            int mt, it;
            ThreadPool.GetAvailableThreads(out mt, out it);

            if (mt == 0 || it == 0)
            {
                logger.W("Threadpool starvation, avail w({0})/io({1})", mt, it);
            }
        }

        /// <summary>
        /// Arguments are captured by the closure when this is called; the pool state argument is
        /// null and unused. A thrown exception is logged, so the worker thread carries on.
        /// </summary>
        public static void InvokePoolEx(TAction method)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                try
                {
                    method();
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            });
        }

        public static void InvokePoolEx<T>(TAction<T> method, T arg)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                try
                {
                    method(arg);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            });
        }

        public static void InvokePoolEx<T1, T2>(TAction<T1, T2> method, T1 arg1, T2 arg2)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                try
                {
                    method(arg1, arg2);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            });
        }

        public static void InvokePoolEx<T1, T2, T3>(TAction<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                try
                {
                    method(arg1, arg2, arg3);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            });
        }

        public static void InvokePoolEx<T1, T2, T3, T4>(TAction<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                try
                {
                    method(arg1, arg2, arg3, arg4);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            });
        }

        /// <summary>
        /// No catch here: an exception thrown by method escapes on the pool thread.
        /// </summary>
        public static void InvokePool(TAction method)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                method();
            });
        }

        public static void InvokePool<T>(TAction<T> method, T arg)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                method(arg);
            });
        }

        public static void InvokePool<T1, T2>(TAction<T1, T2> method, T1 arg1, T2 arg2)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                method(arg1, arg2);
            });
        }

        public static void InvokePool<T1, T2, T3>(TAction<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                method(arg1, arg2, arg3);
            });
        }

        public static void InvokePool<T1, T2, T3, T4>(TAction<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            ChkPoolsize();
            ThreadPool.QueueUserWorkItem(a =>
            {
                method(arg1, arg2, arg3, arg4);
            });
        }

        /// <summary>
        /// Returns the same thread so callers can keep it for Kill, Interrupt or IsAlive.
        /// </summary>
        private static Thread Start(Thread th)
        {
            th.IsBackground = ThBgMode;
            th.Start();
            return th;
        }

        /// <summary>
        /// Runs method once on a new dedicated thread; the returned Thread lets the caller stop or
        /// watch it later.
        /// </summary>
        public static Thread InvokeEx(TAction method)
        {
            return Start(new Thread(() =>
            {
                try
                {
                    method();
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }));
        }

        public static Thread InvokeEx<T>(TAction<T> method, T arg)
        {
            return Start(new Thread(() =>
            {
                try
                {
                    method(arg);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }));
        }

        public static Thread InvokeEx<T1, T2>(TAction<T1, T2> method, T1 arg1, T2 arg2)
        {
            return Start(new Thread(() =>
            {
                try
                {
                    method(arg1, arg2);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }));
        }

        public static Thread InvokeEx<T1, T2, T3>(TAction<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            return Start(new Thread(() =>
            {
                try
                {
                    method(arg1, arg2, arg3);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }));
        }

        public static Thread InvokeEx<T1, T2, T3, T4>(TAction<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            return Start(new Thread(() =>
            {
                try
                {
                    method(arg1, arg2, arg3, arg4);
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }));
        }

        /// <summary>
        /// Same as InvokeEx but without the catch, so a failure in method is unhandled on its
        /// thread.
        /// </summary>
        public static Thread Invoke(TAction method)
        {
            return Start(new Thread(() =>
            {
                method();
            }));
        }

        public static Thread Invoke<T>(TAction<T> method, T arg)
        {
            return Start(new Thread(() =>
            {
                method(arg);
            }));
        }

        public static Thread Invoke<T1, T2>(TAction<T1, T2> method, T1 arg1, T2 arg2)
        {
            return Start(new Thread(() =>
            {
                method(arg1, arg2);
            }));
        }

        public static Thread Invoke<T1, T2, T3>(TAction<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            return Start(new Thread(() =>
            {
                method(arg1, arg2, arg3);
            }));
        }

        public static Thread Invoke<T1, T2, T3, T4>(TAction<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            return Start(new Thread(() =>
            {
                method(arg1, arg2, arg3, arg4);
            }));
        }


        /// <summary>
        /// Null gives false. Otherwise true only means Abort was requested without throwing, not
        /// that the thread has ended; any exception is logged as a warning.
        /// </summary>
        public static bool Kill(Thread th)
        {
            if (th == null) return false;
            try
            {
                th.Abort();
                return true;
            }
            catch (Exception ex)
            {
                logger.W(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Interrupts, waits at most 50 ms for the thread to exit, logs the join result, and
        /// returns true only if the thread is no longer alive.
        /// </summary>
        [Obsolete("Use Interrupt")]
        public static bool Stop(Thread th)
        {
            if (th == null) return false;
            try
            {
                th.Interrupt();
                bool joinR = th.Join(50);
                logger.D("{0}'s join result:{1}", th.Name, joinR);
                return !th.IsAlive;
            }
            catch (Exception ex)
            {
                logger.W(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only requests the interrupt: the target sees ThreadInterruptedException when it is, or
        /// next becomes, blocked in Sleep, Wait or Join.
        /// </summary>
        public static bool Interrupt(Thread th)
        {
            if (th == null) return false;
            try
            {
                th.Interrupt();
                return true;
            }
            catch (Exception ex)
            {
                logger.W(ex.Message);
                return false;
            }
        }

        public static bool IsAlive(Thread th)
        {
            // Null-tolerant, so an unset thread field reads as not alive.
            return th != null && th.IsAlive;
        }
    }
}
