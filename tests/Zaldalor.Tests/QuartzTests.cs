/*
 * Exercises QuartzUtils in two ways: one-time scheduler setup with named cron jobs that can be
 * replaced and stopped, and the cron strings it builds for second, minute, hour and daily
 * schedules.
 */
using System.Threading;
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.Quartz;
using Zaldalor.Utils;

namespace Zaldalor.Tests
{
    public class QuartzTests
    {
        [Fact]
        public void CronJob_FiresUntilStopped()
        {
            QuartzUtils.Init(2);
            Assert.Throws<AssertException>(() => QuartzUtils.Init(2));
            // The job runs on a scheduler thread, so the counter is raised with Interlocked, and
            // the event lets the test wait until two firings have happened.
            int fired = 0;
            var twice = new ManualResetEventSlim();
            // A second Invoke under the same name replaces the first job.
            QuartzUtils.Invoke("tick", QuartzUtils.GetExpnHour(23), () => { });
            QuartzUtils.Invoke("tick", QuartzUtils.GetExpnSecond(1), () => { if (Interlocked.Increment(ref fired) == 2) twice.Set(); });
            Assert.True(twice.Wait(5000), "the every-second cron job did not fire twice");
            Assert.True(QuartzUtils.StopSchedule("tick"));
            Assert.False(QuartzUtils.StopSchedule("tick"));
            // After the stop, 1.5 seconds covers at least one more one-second period, so an
            // unchanged count shows the job no longer fires.
            int after = fired;
            Thread.Sleep(1500);
            Assert.Equal(after, fired);
            // The scheduler would outlive the test run: shut it down (QuartzUtils has no call for it).
            foreach (var s in new global::Quartz.Impl.StdSchedulerFactory().GetAllSchedulers().Result) s.Shutdown(false).Wait();
        }

        [Fact]
        public void Expressions()
        {
            Assert.Equal("0/7 * * * * ?", QuartzUtils.GetExpnSecond(7));
            Assert.Equal("0 0/5 * * * ?", QuartzUtils.GetExpnMinute(5));
            Assert.Equal("0 0 0/2 * * ?", QuartzUtils.GetExpnHour(2));
            // The arguments are hour 13, minute 5 and second 0, and they come out in cron order:
            // second, minute, hour.
            Assert.Equal("0 5 13 * * ?", QuartzUtils.GetExpnDay(13, 5, 0));
            Assert.Throws<AssertException>(() => QuartzUtils.GetExpnSecond(60));
            Assert.Throws<AssertException>(() => QuartzUtils.GetExpnHour(24));
        }
    }
}
