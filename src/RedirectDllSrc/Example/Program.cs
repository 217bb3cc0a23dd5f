/*
 * Runs the program named by the first command-line argument through an RtRedirector and copies its
 * standard output to the console, with its standard error prefixed by "error: ". It then prints
 * the exit code. Main blocks on an event that the OnFinishedAll handler sets.
 */
using System;
using System.Threading;
using RedirectDll;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example <program> [arguments...]");
                return 1;
            }

            // The remaining arguments are joined with spaces, and any argument that holds a space
            // is wrapped in double quotes: args {"ls", "my dir", "-l"} gives "\"my dir\" -l".
            string[] arguments = new string[args.Length - 1];
            for (int i = 1; i < args.Length; i++)
                arguments[i - 1] = args[i].Contains(" ") ? "\"" + args[i] + "\"" : args[i];

            ManualResetEventSlim finished = new ManualResetEventSlim();
            RtRedirector redirector = new RtRedirector();
            redirector.cmdList.Add(new Command(args[0], string.Join(" ", arguments)));
            redirector.OnStdOutputData += (sender, e) => Console.Write(e.Input);
            redirector.OnStdErrorData += (sender, e) => Console.Write("error: " + e.Input);
            redirector.OnFinishedAll += (sender, e) =>
            {
                Console.WriteLine("exit code: {0}", e.ExitCode);
                finished.Set();
            };

            redirector.ExeCommands();
            // Main returns 0 whatever the child's exit code, which is only printed.
            finished.Wait();
            return 0;
        }
    }
}
