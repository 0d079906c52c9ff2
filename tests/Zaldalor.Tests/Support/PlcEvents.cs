using System;
using System.Collections.Generic;
using System.Threading;
using Zaldalor.PLC;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests.Support
{
    /// <summary>A manager's change events as "name=value" lines, awaited with a timeout.</summary>
    public sealed class PlcEvents
    {
        private readonly List<string> seen = new List<string>();

        public PlcEvents(PFManager m)
        {
            m.OnBitChanged += b => Add(b.Name + "=" + (b.IsBitOn ? "ON" : "OFF"));
            m.OnWordChanged += w => Add(w.Name + "=" + w.Value);
        }

        private void Add(string line)
        {
            lock (seen) seen.Add(line);
        }

        /// <summary>Waits until line has come (in any order with other lines), and takes it.</summary>
        public void Expect(string line, int ms = 10000)
        {
            Until(() => { lock (seen) return seen.Remove(line); }, "event " + line, ms);
        }

        /// <summary>Waits until cond holds, or fails after ms.</summary>
        public static void Until(Func<bool> cond, string what, int ms = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                Assert.True(DateTime.Now < until, "timed out: " + what);
                Thread.Sleep(50);
            }
        }
    }
}
