/*
 * Tests the blocking ExeCommandSync overloads, which return the child's exit code, and
 * ExeCommandsSync, which runs a list under the same rule as ExeCommands: stop after a failure
 * unless the next command has IgnoreErr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RedirectDll;
using Xunit;

namespace RedirectDll.Tests
{
    public class SyncCommandTests
    {
        [Fact]
        public void ExeCommandSyncReturnsTheExitCode()
        {
            Assert.Equal(3, RtRedirector.ExeCommandSync("sh", "-c \"exit 3\""));
            // An empty program name gives -1 and does not throw.
            Assert.Equal(-1, RtRedirector.ExeCommandSync("", "-c \"exit 3\""));
        }

        [Fact]
        public void ExeCommandSyncHandsBackLinesAndExitCode()
        {
            Recorder output = new Recorder();
            Recorder error = new Recorder();
            Assert.Equal(6, RtRedirector.ExeCommandSync("sh", "-c \"echo out; echo err >&2; exit 6\"", output.OnLine, error.OnLine, output.OnFinished));
            // The test still waits on the finished event rather than assume it fired before the
            // call returned.
            output.WaitFinished();
            Assert.Equal(6, output.ExitCode);
            Assert.Equal(new[] { "out\r\n" }, output.Lines());
            Assert.Equal(new[] { "err\r\n" }, error.Lines());

            Command cmd = new Command("sh", "-c \"echo out; echo err >&2; exit 7\"");
            Assert.Equal(7, RtRedirector.ExeCommandSync(cmd));
            Recorder both = new Recorder();
            // With a single handler, both streams are delivered to it.
            Assert.Equal(7, RtRedirector.ExeCommandSync(cmd, both.OnLine));
            Assert.Equal(new[] { "err\r\n", "out\r\n" }, both.Lines().OrderBy(l => l, StringComparer.Ordinal));

            // more standard error than its pipe holds, and nothing on standard output
            Recorder flood = new Recorder();
            // 20000 error lines exceed the pipe's capacity, so standard error must be drained
            // during the wait or the child blocks and the call never returns. A background thread
            // lets Join time out instead of hanging the test run.
            Thread run = new Thread(() => RtRedirector.ExeCommandSync("sh", "-c \"i=0; while [ $i -lt 20000 ]; do echo e$i 1>&2; i=$((i+1)); done\"", null, flood.OnLine, null));
            run.IsBackground = true;
            run.Start();
            Assert.True(run.Join(10000), "timed out");
            Assert.Equal(20000, flood.Lines().Length);
        }

        [Fact]
        public void ExeCommandsSyncStopsAfterAFailureUnlessIgnored()
        {
            Recorder output = new Recorder();
            List<Command> cmds = new List<Command>();
            cmds.Add(new Command("echo", "one"));
            cmds.Add(new Command("false", ""));
            cmds.Add(new Command("echo", "two") { IgnoreErr = true });
            cmds.Add(new Command("false", ""));
            cmds.Add(new Command("echo", "never"));

            RtRedirector.ExeCommandsSync(cmds, output.OnLine);

            // "two" runs after a failure because of IgnoreErr. The second false then stops the
            // list before "never".
            Assert.Equal(new[] { "one\r\n", "two\r\n" }, output.Lines());
        }
    }
}
