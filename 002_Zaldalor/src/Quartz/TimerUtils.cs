/*
 * Schedules delegates on System.Threading.Timer, once or repeating, with zero, one or two
 * arguments. Each call packs the delegate, its arguments and the Timer into a small state object
 * that the timer hands back to OnTime0, OnTime1 or OnTime2. Every callback of every timer runs
 * under the one static lock1, so callbacks never overlap and a slow one delays the others.
 * One-shot timers dispose themselves after running.
 */
using System.Threading;

using Zaldalor.Logging;
using Zaldalor.Utils;

namespace Zaldalor.Quartz
{
    public class TimerUtils
    {
        static Logger logger = Logger.GetLogger();
        /// <summary>
        /// One lock for all timers of every kind, shared across the process because it is static.
        /// </summary>
        static object lock1 = new object();

        private class State0
        {
            public TAction Method { get; set; }
            public Timer Timer { get; set; }
            /// <summary>
            /// Only Repeat sets this; OnTime0 disposes the timer when it is false.
            /// </summary>
            public bool Repeat { get; set; } // default false
        }
        private class State1<T>
        {
            public TAction<T> Method { get; set; }
            public T Arg { get; set; }
            public Timer Timer { get; set; }
        }
        private class State2<T1, T2>
        {
            public TAction<T1, T2> Method { get; set; }
            public T1 Arg1 { get; set; }
            public T2 Arg2 { get; set; }
            public Timer Timer { get; set; }
        }

        public static void Repeat(int ms, TAction method)
        {
            TimerCallback timerCallback = new TimerCallback(OnTime0);
            State0 state0 = new State0();
            state0.Method = method;
            state0.Repeat = true;

            // The timer is created disabled and only started once Timer is set. A callback that fires
            // at once can then always dispose it.
            Timer timer = new Timer(timerCallback, state0, Timeout.Infinite, Timeout.Infinite);
            state0.Timer = timer;
            // First call after ms, then every ms; nothing in this class disposes a repeating
            // timer.
            timer.Change(ms, ms);
        }
        public static void Once(int ms, TAction method)
        {
            TimerCallback timerCallback = new TimerCallback(OnTime0);
            State0 state0 = new State0();
            state0.Method = method;

            Timer timer = new Timer(timerCallback, state0, Timeout.Infinite, Timeout.Infinite);
            state0.Timer = timer;
            // Period Infinite makes the timer fire only once, after ms.
            timer.Change(ms, Timeout.Infinite);
        }
        public static void Once<T>(int ms, TAction<T> method, T arg)
        {
            TimerCallback timerCallback = new TimerCallback(OnTime1<T>);
            State1<T> state1 = new State1<T>();
            state1.Method = method;
            state1.Arg = arg;

            Timer timer = new Timer(timerCallback, state1, Timeout.Infinite, Timeout.Infinite);
            state1.Timer = timer;
            timer.Change(ms, Timeout.Infinite);
        }
        public static void Once<T1, T2>(int ms, TAction<T1, T2> method, T1 arg1, T2 arg2)
        {
            TimerCallback timerCallback = new TimerCallback(OnTime2<T1, T2>);
            State2<T1, T2> state2 = new State2<T1, T2>();
            state2.Method = method;
            state2.Arg1 = arg1;
            state2.Arg2 = arg2;

            Timer timer = new Timer(timerCallback, state2, Timeout.Infinite, Timeout.Infinite);
            state2.Timer = timer;
            timer.Change(ms, Timeout.Infinite);
        }

        private static void OnTime0(object obj)
        {
            lock (lock1)
            {
                State0 state = obj as State0;
                // The delegate runs inside the lock, so the Dispose below happens only after it
                // returns.
                DlgUtils.Invoke(state.Method);

                if (!state.Repeat)
                    state.Timer.Dispose();
            }
        }

        private static void OnTime1<T>(object obj)
        {
            lock (lock1)
            {
                State1<T> state = obj as State1<T>;
                DlgUtils.Invoke<T>(state.Method, state.Arg);
                // Disposed right after the single call, so the timer is not reused.
                state.Timer.Dispose();
            }
        }

        private static void OnTime2<T1, T2>(object obj)
        {
            lock (lock1)
            {
                State2<T1, T2> state = obj as State2<T1, T2>;
                DlgUtils.Invoke<T1, T2>(state.Method, state.Arg1, state.Arg2);
                state.Timer.Dispose();
            }
        }
    }
}
