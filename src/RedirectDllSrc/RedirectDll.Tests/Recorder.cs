using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RedirectDll;
using Xunit;

namespace RedirectDll.Tests
{
    // Collects the lines and the exit code that a run hands back.
    class Recorder
    {
        readonly List<string> lines = new List<string>();
        public readonly ManualResetEventSlim FirstLine = new ManualResetEventSlim();
        readonly ManualResetEventSlim finished = new ManualResetEventSlim();
        public int ExitCode;

        /// <summary>
        /// Lines can arrive on other threads while a test calls Lines(), hence the lock.
        /// </summary>
        public void OnLine(object sender, ConsoleInputReadEventArgs e)
        {
            lock (lines)
                lines.Add(e.Input);
            // Set on every line, so a test can wait until the process has surely started writing.
            FirstLine.Set();
        }

        public void OnFinished(object sender, ConsoleFinishedEventArgs e)
        {
            ExitCode = e.ExitCode;
            finished.Set();
        }

        public void WaitFinished()
        {
            // A ten-second bound turns a hang into a failed test.
            Assert.True(finished.Wait(10000), "timed out");
        }

        // the lines, without the empty item that ends each stream
        public string[] Lines()
        {
            lock (lines)
                return lines.Where(l => l != "\r\n").ToArray();
        }
    }
}
