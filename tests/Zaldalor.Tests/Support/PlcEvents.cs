using System;
using System.Collections.Concurrent;
using System.Threading;
using Zaldalor.PLC;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests.Support
{
    /// <summary>A manager's change events as "name=value" lines, awaited in order with a timeout.</summary>
    public sealed class PlcEvents
    {
        private readonly BlockingCollection<string> q = new BlockingCollection<string>();

        public PlcEvents(PFManager m)
        {
            m.OnBitChanged += b => q.Add(b.Name + "=" + (b.IsBitOn ? "ON" : "OFF"));
            m.OnWordChanged += w => q.Add(w.Name + "=" + w.Value);
        }

        /// <summary>Skips other events until line comes, or fails after ms.</summary>
        public void Expect(string line, int ms = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            string got;
            while (q.TryTake(out got, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if (got == line) return;
            Assert.True(false, "no event " + line);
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
