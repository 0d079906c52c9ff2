/*
 * Runs /bin/sh through ProcessUtils to check captured output and the working folder of a started
 * process, then the calls that count, kill or find processes by name or id.
 */
using System.IO;
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.Utils;

namespace Zaldalor.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void ChildProcess_OutputRead()
        {
            Assert.Equal("hello world\n", ProcessUtils.StartConsoleRedirect("/bin/sh", null, "-c \"echo hello world\""));
        }

        [Fact]
        public void ChildProcess_RunsInItsFolderAndIsCounted()
        {
            // A fresh folder named by a GUID, so the where.txt written into it cannot clash with
            // another run.
            string wd = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(wd);
            ProcessUtils.StartWaitForExit("/bin/sh", wd, "-c \"pwd > where.txt\"");
            Assert.Equal(new DirectoryInfo(wd).FullName, File.ReadAllText(Path.Combine(wd, "where.txt")).Trim());
            Directory.Delete(wd, true);
            Assert.True(ProcessUtils.GetProcessCount(ProcessUtils.CurrentProcessName + ".EXE") >= 1);
            // No process has the id int.MaxValue, so Kill reports false.
            Assert.False(ProcessUtils.Kill(int.MaxValue));
            Assert.Throws<AssertException>(() => ProcessUtils.GetProcess("no-such-process-zal"));
        }
    }
}
