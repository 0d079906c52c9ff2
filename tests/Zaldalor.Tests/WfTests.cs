/*
 * Tests load workflow files through WFManager and run processes against a Spring context that
 * holds one Mes object under the name 'mes', which workflow invoke steps call by partnerLink and
 * operation. xUnit builds a fresh WfTests for each test, so each test gets its own context. The
 * root folder and the context are set before Init, and NewProcess draws on what Init loaded.
 * Listener collects activity start names and error messages, so tests can check which steps ran
 * and whether any failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Spring.Context.Support;
using Spring.Objects.Factory.Config;
using Xunit;
using Zaldalor.WF;
using Zaldalor.WF.Core;
using Assert = Xunit.Assert;

namespace Zaldalor.Tests
{
    public class WfTests
    {
        /// <summary>
        /// These are the operations workflows reach: Count gives the lot's length, Route gives
        /// SINGLE for a positive qty and HOLD otherwise, and Double converts its argument to int
        /// and doubles it.
        /// </summary>
        public class Mes
        {
            public int Count(string lot) { return lot.Length; }
            public string Route(int qty) { return qty > 0 ? "SINGLE" : "HOLD"; }
            public int Double(object qty) { return 2 * Convert.ToInt32(qty); }
        }

        /// <summary>
        /// OnError adds entries prefixed 'error ' to the same list, so one list shows both progress
        /// and failures.
        /// </summary>
        private class Listener : IActivityListener
        {
            public readonly List<string> Started = new List<string>();
            public void OnStart(Activity a) { Started.Add(a.Name); }
            public void OnEnd(Activity a) { }
            public void OnError(Activity a, Exception e) { Started.Add("error " + e.Message); }
        }

        private static string SampleFolder()
        {
            // Walks up from the test assembly's folder until a parent holds 002_Zaldalor, so the
            // samples are found wherever the build output sits.
            string dir = Path.GetDirectoryName(typeof(WfTests).Assembly.Location);
            while (!Directory.Exists(Path.Combine(dir, "002_Zaldalor"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "002_Zaldalor", "samples", "wf");
        }

        private readonly StaticApplicationContext ctx = new StaticApplicationContext();

        public WfTests()
        {
            ((ISingletonObjectRegistry)ctx.ObjectFactory).RegisterSingleton("mes", new Mes());
        }

        private WFManager Manager()
        {
            var mgr = new WFManager { WFRootFolder = SampleFolder(), ApplicationContext = ctx };
            mgr.Init();
            return mgr;
        }

        /// <summary>
        /// qty follows the lot length and total is twice qty: 11 gives 22, 2 gives 4 and 0 gives 0.
        /// Route never returns BULK, so the first row checks that route gets BULK by some other
        /// step.
        /// </summary>
        [Theory]
        [InlineData("LOT-0000001", 11, "BULK", 22)]
        [InlineData("L1", 2, "SINGLE", 4)]
        [InlineData("", 0, "HOLD", 0)]
        public void Sample_InvokesSwitchesAndSubWorkflow(string lot, int qty, string route, int total)
        {
            var p = Manager().NewProcess("Main.WF");
            var listener = new Listener();
            p.ActivityListner = listener;
            p.Execute(ctx, lot);
            Assert.Equal(qty, p.Variables["qty"].Value);
            Assert.Equal(route, p.Variables["route"].Value);
            Assert.Equal(total, p.Variables["total"].Value);
            Assert.DoesNotContain(listener.Started, s => s.StartsWith("error"));
            // An activity named double must have started in every case.
            Assert.Contains("double", listener.Started);
        }

        [Fact]
        public void ProcessWithoutListener_Runs()
        {
            // ActivityListner is never set here, and input 5 must still run through to total 10.
            var p = Manager().NewProcess("sub.wf");
            p.Execute(ctx, 5);
            Assert.Equal(10, p.Variables["total"].Value);
        }

        [Fact]
        public void FailedSubWorkflow_LeavesConditionsOnParent()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wf" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The invoke elements hold XML comment nodes beside their input. The parent calls
            // Sub.WF, whose only step asks mes for an operation that Mes lacks.
            File.WriteAllText(Path.Combine(dir, "Main.WF"), "<process><variables><variable name='lot'/><variable name='route'/></variables>"
                + "<sequence name='s'><invoke name='count' partnerLink='mes' operation='Count'><!-- lot --><input variable='lot'/></invoke>"
                + "<invokeWF name='w' partnerLink='Sub.WF'><!-- fails --><input variable='lot'/></invokeWF>"
                + "<switch name='sw'><case name='c' condition=\"setVariable('route', 'DONE')\"/></switch></sequence></process>");
            File.WriteAllText(Path.Combine(dir, "Sub.WF"), "<process><variables><variable name='lot'/></variables>"
                + "<sequence name='s'><invoke name='bad' partnerLink='mes' operation='Missing'/></sequence></process>");
            var mgr = new WFManager { WFRootFolder = dir, ApplicationContext = ctx };
            mgr.Init();
            var p = mgr.NewProcess("Main.WF");
            var listener = new Listener();
            p.ActivityListner = listener;
            p.Execute(ctx, "L1");
            // The missing operation shows up as an error entry naming Missing, yet the parent's
            // switch still ran and set route to DONE in the parent's variables.
            Assert.Contains(listener.Started, s => s.Contains("Missing"));
            Assert.Equal("DONE", p.Variables["route"].Value);
        }

        [Fact]
        public void BadWorkflowFile_GivesLoaderError()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wf" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The sequence element is never closed, so the XML is malformed.
            File.WriteAllText(Path.Combine(dir, "Bad.WF"), "<process><sequence name='s'></process>");
            var mgr = new WFManager { WFRootFolder = dir };
            // No ApplicationContext is set, and Init fails with the parse error. After that,
            // asking for an unknown name gives an AssertException containing 'Not exist WFName'.
            Assert.Throws<XmlException>(() => mgr.Init());
            var e = Assert.Throws<Zaldalor.Utils.AssertException>(() => mgr.NewProcess("none"));
            Assert.Contains("Not exist WFName", e.Message);
        }
    }
}
