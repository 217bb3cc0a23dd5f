/*
 * Tests the static ExeCommand, which runs one program and reports its lines and exit code through
 * callbacks, and CancelCommand, which kills that run. The two share static state, so the runs here
 * follow one another. The second test also runs a list and a static command at the same time, with
 * heavy output on both streams.
 */
using System;
using System.Linq;
using System.Threading;
using RedirectDll;
using Xunit;

namespace RedirectDll.Tests
{
    // ExeCommand and CancelCommand share static state: their tests stay in this one class.
    public class StaticCommandTests
    {
        [Fact]
        public void ExeCommandHandsBackBothStreamsAndCanBeCanceled()
        {
            Recorder nothing = new Recorder();
            // An empty program name is expected to raise nothing. This is checked only later, so
            // any stray callback has had time to arrive.
            RtRedirector.ExeCommand("", "-c \"echo out\"", nothing.OnLine, nothing.OnLine, nothing.OnFinished);

            Recorder run = new Recorder();
            // With null for the error handler, the expected lines still include "err", so standard
            // error goes to the output handler. The order across the two streams is not fixed,
            // hence the ordinal sort.
            RtRedirector.ExeCommand("sh", "-c \"echo out; echo err >&2; exit 5\"", run.OnLine, null, run.OnFinished);
            run.WaitFinished();
            Assert.Equal(5, run.ExitCode);
            Assert.Equal(new[] { "err\r\n", "out\r\n" }, run.Lines().OrderBy(l => l, StringComparer.Ordinal));

            Recorder canceled = new Recorder();
            RtRedirector.ExeCommand("sh", "-c \"echo started; exec sleep 5\"", canceled.OnLine, null, canceled.OnFinished);
            Assert.True(canceled.FirstLine.Wait(10000), "no line arrived");
            // The cancel comes after the first line, so it hits a running process, which then
            // reports a nonzero code.
            RtRedirector.CancelCommand();
            canceled.WaitFinished();
            Assert.NotEqual(0, canceled.ExitCode);

            Assert.False(nothing.FirstLine.IsSet);

            Recorder missing = new Recorder();
            RtRedirector.ExeCommand("no-such-program", "", missing.OnLine, null, missing.OnFinished);
            missing.WaitFinished();
            Assert.NotEqual(0, missing.ExitCode);
        }

        [Fact]
        public void EveryLineArrivesOnceWhenManyAreWritten()
        {
            // Each stream gets 2000 interleaved lines. Every line must arrive once, with order
            // kept within a stream.
            const string script = "-c \"i=0; while [ $i -lt 2000 ]; do echo o$i; echo e$i 1>&2; i=$((i+1)); done\"";
            string[] outLines = Enumerable.Range(0, 2000).Select(i => "o" + i + "\r\n").ToArray();
            string[] errLines = Enumerable.Range(0, 2000).Select(i => "e" + i + "\r\n").ToArray();
            Recorder output = new Recorder();
            Recorder error = new Recorder();
            Recorder cmdOutput = new Recorder();
            Recorder cmdError = new Recorder();
            RtRedirector redirector = new RtRedirector();
            redirector.OnStdOutputData += output.OnLine;
            redirector.OnStdErrorData += error.OnLine;
            redirector.OnFinishedAll += output.OnFinished;
            // null start and finished handlers must be accepted, while the per-command line
            // handlers still receive every line.
            redirector.cmdList.Add(new Command("sh", script, cmdOutput.OnLine, cmdError.OnLine, null, null));
            redirector.ExeCommands();

            Recorder both = new Recorder();
            RtRedirector.ExeCommand("sh", script, both.OnLine, null, both.OnFinished);

            output.WaitFinished();
            both.WaitFinished();
            Assert.Equal(outLines, output.Lines());
            Assert.Equal(errLines, error.Lines());
            Assert.Equal(outLines, cmdOutput.Lines());
            Assert.Equal(errLines, cmdError.Lines());
            // Both streams feed one handler in the static run, so only the sorted union of the
            // lines is compared.
            Assert.Equal(errLines.Concat(outLines).OrderBy(l => l, StringComparer.Ordinal), both.Lines().OrderBy(l => l, StringComparer.Ordinal));
        }
    }
}
