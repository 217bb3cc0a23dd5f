/*
 * Tests RtRedirector's instance API: a command list run by ExeCommands, the shared and per-command
 * events, and Stop and Reset. Results arrive through events, so each test hooks Recorder handlers
 * and starts the run. It then waits on a Recorder's finished event before asserting.
 */
using System.Diagnostics;
using System.Threading;
using RedirectDll;
using Xunit;

namespace RedirectDll.Tests
{
    public class RtRedirectorTests
    {
        [Fact]
        public void ExeCommandsRunsTheListInOrder()
        {
            Recorder output = new Recorder();
            Recorder error = new Recorder();
            RtRedirector redirector = new RtRedirector();
            redirector.OnStdOutputData += output.OnLine;
            redirector.OnStdErrorData += error.OnLine;
            redirector.OnFinishedAll += output.OnFinished;
            // The expected lines trace the list. The empty program adds nothing. sh fails with 2,
            // but the next command has IgnoreErr and still runs. false then fails with 1, so
            // "never" does not run and OnFinishedAll reports 1.
            redirector.cmdList.Add(new Command("echo", "one"));
            redirector.cmdList.Add(new Command("", "skipped"));
            redirector.cmdList.Add(new Command("sh", "-c \"echo two; echo err >&2; exit 2\""));
            redirector.cmdList.Add(new Command("echo", "three") { IgnoreErr = true });
            redirector.cmdList.Add(new Command("false", ""));
            redirector.cmdList.Add(new Command("echo", "never"));

            redirector.ExeCommands();

            output.WaitFinished();
            Assert.Equal(1, output.ExitCode);
            Assert.Equal(new[] { "one\r\n", "two\r\n", "three\r\n" }, output.Lines());
            Assert.Equal(new[] { "err\r\n" }, error.Lines());

            // A program that cannot start must still raise OnFinishedAll, with a nonzero code, or
            // WaitFinished would time out.
            Recorder missing = new Recorder();
            RtRedirector notFound = new RtRedirector();
            notFound.OnFinishedAll += missing.OnFinished;
            notFound.cmdList.Add(new Command("no-such-program", ""));
            notFound.ExeCommands();
            missing.WaitFinished();
            Assert.NotEqual(0, missing.ExitCode);
        }

        [Fact]
        public void CommandEventsFireForItsOwnRun()
        {
            Recorder output = new Recorder();
            Recorder error = new Recorder();
            Process started = null;
            ManualResetEventSlim exited = new ManualResetEventSlim();
            // The handlers passed here belong to this command alone: standard output, standard
            // error, start (which captures the Process) and finished. They must see only this
            // command's lines and its exit code of 4.
            Command cmd = new Command("sh", "-c \"echo out; echo err >&2; exit 4\"", output.OnLine, error.OnLine, (sender, e) => started = e.CurProcess, output.OnFinished);
            cmd.OnExited += (sender, e) => exited.Set();
            RtRedirector redirector = new RtRedirector();
            Recorder all = new Recorder();
            redirector.OnFinishedAll += all.OnFinished;
            redirector.cmdList.Add(cmd);

            redirector.ExeCommands();

            output.WaitFinished();
            Assert.True(exited.Wait(10000), "OnExited did not fire");
            Assert.NotNull(started);
            Assert.Equal(4, output.ExitCode);
            Assert.Equal(new[] { "out\r\n" }, output.Lines());
            Assert.Equal(new[] { "err\r\n" }, error.Lines());

            // the same list once more, without Reset
            all.WaitFinished();
            // Waiting for OnFinishedAll first keeps the second run from overlapping the first.
            Recorder again = new Recorder();
            cmd.OnFinished += again.OnFinished;
            redirector.ExeCommands();
            again.WaitFinished();
            // Handlers stay attached to the reused command, so the output recorder now holds the
            // line from both runs.
            Assert.Equal(new[] { "out\r\n", "out\r\n" }, output.Lines());
        }

        [Fact]
        public void StopKillsTheRunAndResetAllowsANewList()
        {
            Recorder first = new Recorder();
            RtRedirector redirector = new RtRedirector();
            redirector.OnStdOutputData += first.OnLine;
            redirector.OnFinishedAll += first.OnFinished;
            // exec makes sleep replace the shell, so the started process is the one still running
            // when Stop kills it.
            redirector.cmdList.Add(new Command("sh", "-c \"echo started; exec sleep 5\""));
            Command next = new Command("echo", "next") { IgnoreErr = true };
            bool nextStarted = false;
            next.OnStart += (sender, e) => nextStarted = true;
            redirector.cmdList.Add(next);

            redirector.ExeCommands();
            // Stop is called only after a line has arrived, so the run has surely started.
            Assert.True(first.FirstLine.Wait(10000), "no line arrived");
            redirector.Stop();

            first.WaitFinished();
            Assert.NotEqual(0, first.ExitCode);
            // The killed command reports a nonzero code. next never starts even with IgnoreErr, so
            // Stop ends the whole list and not just the current command.
            Assert.False(nextStarted);

            redirector.Reset();
            Assert.Empty(redirector.cmdList);
            Recorder second = new Recorder();
            redirector.OnStdOutputData += second.OnLine;
            redirector.OnFinishedAll += second.OnFinished;
            redirector.cmdList.Add(new Command("echo", "again"));

            redirector.ExeCommands();

            second.WaitFinished();
            Assert.Equal(0, second.ExitCode);
            Assert.Equal(new[] { "again\r\n" }, second.Lines());
            // first is still subscribed, yet it must hold no "again" line, so Reset is expected to
            // drop earlier event handlers as well as empty cmdList.
            Assert.Equal(new[] { "started\r\n" }, first.Lines());
        }
    }
}
