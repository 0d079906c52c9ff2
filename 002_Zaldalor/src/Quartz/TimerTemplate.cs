using System;
using System.Collections.Generic;
using System.Threading;
using Zaldalor.Logging;

namespace Zaldalor.Quartz
{
    /// <summary>
    /// One-shot timers by id, each carrying a value. A timer that runs out is removed and raises
    /// OnTimeout with its id and value; Stop cancels it and hands the value back.
    /// </summary>
    public class TimerTemplate<K, V>
    {
        private static Logger logger = Logger.GetLogger();
        private readonly Dictionary<K, KeyValuePair<Timer, V>> timers = new Dictionary<K, KeyValuePair<Timer, V>>();

        public event TAction<K, V> OnTimeout;

        /// <summary>Starts a timer of ms for id; one already running for id is replaced.</summary>
        public void StartOnce(int ms, K id, V value)
        {
            lock (timers)
            {
                Stop(id);
                var timer = new Timer(OnTime, id, Timeout.Infinite, Timeout.Infinite);
                timers.Add(id, new KeyValuePair<Timer, V>(timer, value));
                timer.Change(ms, Timeout.Infinite);
            }
        }

        public bool HasId(K id)
        {
            lock (timers) return timers.ContainsKey(id);
        }

        /// <summary>Cancels the timer of id and returns its value; default(V) when there is none.</summary>
        public V Stop(K id)
        {
            lock (timers)
            {
                KeyValuePair<Timer, V> entry;
                if (!timers.TryGetValue(id, out entry)) return default(V);
                timers.Remove(id);
                entry.Key.Dispose();
                return entry.Value;
            }
        }

        public void StopAll()
        {
            lock (timers)
            {
                foreach (var entry in timers.Values) entry.Key.Dispose();
                timers.Clear();
            }
        }

        private void OnTime(object state)
        {
            K id = (K)state;
            KeyValuePair<Timer, V> entry;
            lock (timers)
            {
                if (!timers.TryGetValue(id, out entry)) return;
                timers.Remove(id);
                entry.Key.Dispose();
            }
            try
            {
                OnTimeout?.Invoke(id, entry.Value);
            }
            catch (Exception e)
            {
                logger.E(e);
            }
        }
    }
}
