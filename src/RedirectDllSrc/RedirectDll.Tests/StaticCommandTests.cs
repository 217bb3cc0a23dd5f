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
            RtRedirector.ExeCommand("", "-c \"echo out\"", nothing.OnLine, nothing.OnLine, nothing.OnFinished);

            Recorder run = new Recorder();
            RtRedirector.ExeCommand("sh", "-c \"echo out; echo err >&2; exit 5\"", run.OnLine, null, run.OnFinished);
            run.WaitFinished();
            Assert.Equal(5, run.ExitCode);
            Assert.Equal(new[] { "err\r\n", "out\r\n" }, run.Lines().OrderBy(l => l, StringComparer.Ordinal));

            Recorder canceled = new Recorder();
            RtRedirector.ExeCommand("sh", "-c \"echo started; exec sleep 5\"", canceled.OnLine, null, canceled.OnFinished);
            Assert.True(canceled.FirstLine.Wait(10000), "no line arrived");
            RtRedirector.CancelCommand();
            canceled.WaitFinished();
            Assert.NotEqual(0, canceled.ExitCode);

            Assert.False(nothing.FirstLine.IsSet);
        }
    }
}
