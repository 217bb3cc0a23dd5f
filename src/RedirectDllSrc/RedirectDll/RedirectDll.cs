/*
 * Runs external programs and passes each line they write to caller callbacks. RtRedirector runs
 * its Command list one after another on a worker thread. Each process's output and error lines are
 * queued by the process event handlers and also handed to the current Command, which keeps its own
 * queues. Dedicated printer threads drain these queues, woken by ManualResetEventSlim and ended by
 * a stop flag plus Set; finishing joins them before any finished event is raised. Static methods
 * add a one-command background path that shares a single set of static state, and blocking
 * variants that return the exit code.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.Collections.Generic;

namespace RedirectDll
{
    /// <summary>
    /// Carries one line of process output, or the text of an exception caught while relaying lines;
    /// relayed lines already end with "\r\n".
    /// </summary>
    public class ConsoleInputReadEventArgs : System.EventArgs
    {
		public ConsoleInputReadEventArgs(string input) 
		{
            Input = input; 
		}
             
		public string Input { get; private set; }
    }

    /// <summary>
    /// Carries a process exit code; the runners here pass -1 when Process.Start throws.
    /// </summary>
    public class ConsoleFinishedEventArgs : System.EventArgs
    {
		public ConsoleFinishedEventArgs(int exitCode) 
		{
            ExitCode = exitCode; 
		}
             
		public int ExitCode { get; private set; }
    }

    /// <summary>
    /// Raised from RunCmd before Process.Start, so the Process holds its StartInfo but has not been
    /// started yet.
    /// </summary>
    public class ProcessStartEventArgs : System.EventArgs
    {
		public ProcessStartEventArgs(Process p) 
		{
            CurProcess = p; 
		}
             
		public Process CurProcess { get; private set; }
    }
    /// <summary>
    /// A program and argument string plus per-command callbacks. When run through RtRedirector it
    /// keeps its own output and error queues, each drained on a thread that is created only when
    /// the matching handler is set.
    /// </summary>
    public class Command
    {
        public string Cmd { get; set; }
        public string Arguments { get; set; }

        /// <summary>
        /// When false, RunCmds and ExeCommandsSync stop the list at this command if the previous
        /// command returned a nonzero exit code.
        /// </summary>
        public bool IgnoreErr { get; set; }

        public event EventHandler<ConsoleInputReadEventArgs> OnStdOutputData;
        public event EventHandler<ConsoleInputReadEventArgs> OnStdErrorData;
        public event EventHandler<ConsoleFinishedEventArgs> OnFinished;
        public event EventHandler<ProcessStartEventArgs> OnStart;
        /// <summary>
        /// Raised from the process Exited event with a null sender; Reset leaves this handler
        /// attached while it clears the others.
        /// </summary>
        public event EventHandler OnExited;

        /// <summary>
        /// Filled by OnOutputDataReceived/OnErrorDataReceived on the process reader threads and
        /// emptied by the printer threads under the matching lock.
        /// </summary>
        Queue<string> stdOutputMsgQueue = new Queue<string>();
        Queue<string> stdErrorMsgQueue = new Queue<string>();

        /// <summary>
        /// Set when a line is queued or a stop is requested; the printer waits on it and resets it
        /// after each drain.
        /// </summary>
        ManualResetEventSlim stdOutputPrtEvent = new ManualResetEventSlim();
        ManualResetEventSlim stdErrorPrtEvent = new ManualResetEventSlim();

        Thread stdOutputPrtThread;
        Thread stdErrorPrtThread;
        /// <summary>
        /// Printer loops exit once their StopPrtThread flag is true and the event is set; a true
        /// Stop flag would cut the current drain short.
        /// </summary>
        volatile bool stdOutputStopPrtThread;
        volatile bool stdErrorStopPrtThread;
        volatile bool stdOutputStop;
        volatile bool stdErrorStop;

        /// <summary>
        /// Static, so every Command instance shares these two locks.
        /// </summary>
        static readonly object stdOutputSyncObj = new object();
        static readonly object stdErrorSyncObj = new object();

        public Command()
        {
            stdOutputPrtEvent.Reset();
            stdErrorPrtEvent.Reset();
            IgnoreErr = false;

        }
        public Command(string cmd, string argument)
        {
            Cmd = cmd;
            Arguments = argument;

            stdOutputPrtEvent.Reset();
            stdErrorPrtEvent.Reset();
        }
        /// <summary>
        /// Handlers passed here replace any already attached, because the events are assigned
        /// rather than added to.
        /// </summary>
        public Command(string cmd, string argument, EventHandler<ConsoleInputReadEventArgs> callBackOutput, EventHandler<ConsoleInputReadEventArgs> callBackError, EventHandler<ProcessStartEventArgs> callBackStart, EventHandler<ConsoleFinishedEventArgs> callBackFinished)
        {
            Cmd = cmd;
            Arguments = argument;
            OnStdOutputData = callBackOutput;
            OnStdErrorData = callBackError;
            OnStart = callBackStart;
            OnFinished = callBackFinished;

            stdOutputPrtEvent.Reset();
            stdErrorPrtEvent.Reset();
        }
        /// <summary>
        /// Printer thread body. Each wake drains the queue into OnStdOutputData and appends "\r\n",
        /// because DataReceivedEventArgs lines carry no line ending; a null end-of-stream line
        /// becomes just "\r\n". After a stop request one last drain runs before the loop ends.
        /// </summary>
        void stdOutputPrintMsgs()
        {

            while (!stdOutputStopPrtThread)
            {
                stdOutputPrtEvent.Wait();
                try
                {
                    while (stdOutputMsgQueue.Count > 0 && !stdOutputStop)
                    {
                        string msg;
                        lock (stdOutputSyncObj)
                            msg = stdOutputMsgQueue.Dequeue();
                        
                        if (OnStdOutputData != null)
                            OnStdOutputData(this, new ConsoleInputReadEventArgs(msg + "\r\n"));
                    }
                }
                catch (Exception e)
                {
                    if (OnStdOutputData != null)
                        OnStdOutputData(this, new ConsoleInputReadEventArgs(e.Message + e.StackTrace));
                }
               

                stdOutputPrtEvent.Reset();
            }
        }
        /// <summary>
        /// Same loop as stdOutputPrintMsgs, but for the error queue and OnStdErrorData.
        /// </summary>
        void stdErrorPrintMsgs()
        {
            while (!stdErrorStopPrtThread)
            {
                stdErrorPrtEvent.Wait();
                try
                {
                    while (stdErrorMsgQueue.Count > 0 && !stdErrorStop)
                    {
                        string msg;
                        lock (stdErrorSyncObj)
                            msg = stdErrorMsgQueue.Dequeue();

                        if (OnStdErrorData != null)
                            OnStdErrorData(this, new ConsoleInputReadEventArgs(msg + "\r\n"));
                    }
                }
                catch (Exception e)
                {
                    if (OnStdErrorData != null)
                        OnStdErrorData(this, new ConsoleInputReadEventArgs(e.Message + e.StackTrace));
                }
               
                stdErrorPrtEvent.Reset();
            }
        }
        /// <summary>
        /// Called by RtRedirector.RunCmd before the process starts. It raises OnStart, clears the
        /// exit flags, then starts a printer per stream that has a handler. Lines queued for a
        /// stream with no handler are never relayed.
        /// </summary>
        internal void OnCmdStart(Object sender, ProcessStartEventArgs e)
        {
            if (OnStart != null)
                OnStart(sender, e);
            stdOutputStopPrtThread = false;
            stdErrorStopPrtThread = false;
            if (OnStdOutputData != null)
            {
                stdOutputPrtThread = new Thread(stdOutputPrintMsgs);
                stdOutputPrtThread.Start();
            }
            if (OnStdErrorData != null)
            {
                stdErrorPrtThread = new Thread(stdErrorPrintMsgs);
                stdErrorPrtThread.Start();
            }

        }

        /// <summary>
        /// Wakes both printers with the exit flags set and joins them, so lines queued before this
        /// call are delivered before OnFinished runs.
        /// </summary>
        internal void OnCmdFinished(System.Object sender, ConsoleFinishedEventArgs e)
        {
            stdOutputStopPrtThread = true;
            stdErrorStopPrtThread = true;
            stdOutputPrtEvent.Set();
            stdErrorPrtEvent.Set();

            if (stdOutputPrtThread != null)
                stdOutputPrtThread.Join();

            if (stdErrorPrtThread != null)
                stdErrorPrtThread.Join();

            if (OnFinished != null)
                OnFinished(sender, e);
        }
        /// <summary>
        /// Runs on the process reader thread through RtRedirector; queues the line and wakes the
        /// error printer.
        /// </summary>
        internal void OnErrorDataReceived(System.Object sender, DataReceivedEventArgs e)
        {
            lock (stdErrorSyncObj)
                stdErrorMsgQueue.Enqueue(e.Data);
            stdErrorPrtEvent.Set();
        }
        internal void OnOutputDataReceived(Object sender, DataReceivedEventArgs e)
        {
            lock (stdOutputSyncObj)
                stdOutputMsgQueue.Enqueue(e.Data);
            stdOutputPrtEvent.Set();
        }
        internal void OnProcessExited(object sender, EventArgs e)
        {
            if (OnExited != null)
                OnExited(null, e);
        }
        /// <summary>
        /// Stops the printers and waits RESET_TM milliseconds. It then drops the handlers and
        /// clears flags, events and queues so the command can run again.
        /// </summary>
        internal void Reset()
        {
            Stop();
            Thread.Sleep(Constants.RESET_TM);
            
            OnStdOutputData = null;
            OnStdErrorData = null;
            OnFinished = null;
            OnStart = null;
            

            stdOutputStopPrtThread = false;
            stdOutputPrtEvent.Reset();
            stdOutputMsgQueue.Clear();

            stdErrorStopPrtThread = false;
            stdErrorPrtEvent.Reset();
            stdErrorMsgQueue.Clear();

            stdOutputStop = false;
            stdErrorStop = false;
        }

        /// <summary>
        /// Signals both printers to exit and clears the queues before and after a STOP_TM
        /// millisecond pause, so lines still queued are dropped instead of relayed.
        /// </summary>
        internal void Stop()
        {
            stdOutputMsgQueue.Clear();
            stdErrorMsgQueue.Clear();

            stdOutputStopPrtThread = true;
            stdErrorStopPrtThread = true;
            stdOutputPrtEvent.Set();
            stdErrorPrtEvent.Set();
            stdOutputStop = false;
            stdErrorStop = false;

            Thread.Sleep(Constants.STOP_TM);

            stdOutputMsgQueue.Clear();
            stdErrorMsgQueue.Clear();
            
        }
       
    }
    /// <summary>
    /// Runs cmdList in order on a background thread. Every line of each process goes to this
    /// object's own events through its own queues and printer threads, and also to the current
    /// Command.
    /// </summary>
    public class RtRedirector
    {

        /// <summary>
        /// The command currently or last run; process event handlers forward to it, and Stop and
        /// Reset pass on to it.
        /// </summary>
        public Command curCmd = null;

        /// <summary>
        /// Set by Stop; RunCmds checks it before each command and ends the list.
        /// </summary>
        volatile bool Canceled = false;
        Thread exeThread;

        Thread stdOutputPrtThread;
        Thread stdErrorPrtThread;
        volatile bool stdOutputStopPrtThread;
        volatile bool stdErrorStopPrtThread;
        volatile bool stdOutputStop;
        volatile bool stdErrorStop;

        /// <summary>
        /// Static callbacks used only by the static ExeCommand path and shared by all its callers.
        /// </summary>
        private static EventHandler<ConsoleInputReadEventArgs> userCallBackOutput;
        private static EventHandler<ConsoleInputReadEventArgs> userCallBackError;
        private static EventHandler<ConsoleFinishedEventArgs> userCallBackFinished;

        public event EventHandler<ConsoleInputReadEventArgs> OnStdOutputData;
        public event EventHandler<ConsoleInputReadEventArgs> OnStdErrorData;
        public event EventHandler<ConsoleFinishedEventArgs> OnFinishedAll;

        public List<Command> cmdList = new List<Command>();

        Queue<string> stdOutputMsgQueue = new Queue<string>();
        Queue<string> stdErrorMsgQueue = new Queue<string>();

        ManualResetEventSlim stdOutputPrtEvent = new ManualResetEventSlim();
        ManualResetEventSlim stdErrorPrtEvent = new ManualResetEventSlim();

        public RtRedirector()
        {
            Running = false;
            stdOutputPrtEvent.Reset();
            stdErrorPrtEvent.Reset();
        }

        /// <summary>
        /// Same drain loop as Command's, feeding OnStdOutputData with this redirector as sender.
        /// </summary>
        void stdOutputPrintMsgs()
        {
            
            while (!stdOutputStopPrtThread)
            {
                stdOutputPrtEvent.Wait();
                try
                {
                    while (stdOutputMsgQueue.Count > 0 && !stdOutputStop)
                    {
                        string msg;
                        lock (stdOutputSyncObj)
                            msg = stdOutputMsgQueue.Dequeue();
                     
                        if (OnStdOutputData != null)
                        {
                            OnStdOutputData(this, new ConsoleInputReadEventArgs(msg + "\r\n"));
                        }
                    }
                }
                catch (Exception e)
                {
                    if (OnStdOutputData != null)
                        OnStdOutputData(this, new ConsoleInputReadEventArgs(e.Message + e.StackTrace));
                }


                stdOutputPrtEvent.Reset();
            }
        }
        /// <summary>
        /// Error-queue counterpart of stdOutputPrintMsgs, feeding OnStdErrorData.
        /// </summary>
        void stdErrorPrintMsgs()
        {
            while (!stdErrorStopPrtThread)
            {
                stdErrorPrtEvent.Wait();
                try
                {
                    while (stdErrorMsgQueue.Count > 0 && !stdErrorStop)
                    {
                        string msg;
                        lock (stdErrorSyncObj)
                            msg = stdErrorMsgQueue.Dequeue();

                        if (OnStdErrorData != null)
                        {
                            OnStdErrorData(this, new ConsoleInputReadEventArgs(msg + "\r\n"));
                        }
                    }
                }
                catch (Exception e)
                {
                    if (OnStdErrorData != null)
                        OnStdErrorData(this, new ConsoleInputReadEventArgs(e.Message + e.StackTrace));
                }
                stdErrorPrtEvent.Reset();
            }
        }

        /// <summary>
        /// Set by RunCmd around the process lifetime so that Stop calls Kill only while a started
        /// process is running.
        /// </summary>
        Process CurRunningProcess { get; set; }
        bool Running { get; set; }
       
        /// <summary>
        /// Clears flags, events and queues, then starts both printers before the worker so they are
        /// already waiting when lines arrive. Returns at once; completion is reported through
        /// OnFinishedAll.
        /// </summary>
        public void ExeCommands( )
        {
            Canceled = false;


            stdOutputStopPrtThread = false;
            stdOutputPrtEvent.Reset();
            stdOutputMsgQueue.Clear();

            stdErrorStopPrtThread = false;
            stdErrorPrtEvent.Reset();
            stdErrorMsgQueue.Clear();

            stdOutputStop = false;
            stdErrorStop = false;

            stdOutputPrtThread = new Thread(stdOutputPrintMsgs);
            stdErrorPrtThread = new Thread(stdErrorPrintMsgs);

          
            exeThread = new Thread(RunCmds);

            stdOutputPrtThread.Start();
            stdErrorPrtThread.Start();

            exeThread.Start();
        }
        /// <summary>
        /// Worker body. Example: exit codes 0 then 2 stop the list at the third command unless its
        /// IgnoreErr is true, in which case its code replaces eCode. A null Cmd is skipped and
        /// leaves eCode as is, while an empty Cmd returns 0 and clears it. The printers are joined
        /// before OnFinishedAll, which gets a null sender and the last eCode.
        /// </summary>
        void RunCmds( )
        {
            int eCode = 0;
            for (int i = 0; i < cmdList.Count; i++ )
            {
                Command cmd = cmdList[i];
                if (Canceled || ((eCode != 0) && !cmd.IgnoreErr))
                    break;
                if (cmd.Cmd != null)
                {
                    eCode = RunCmd(cmd);
                }
            }
            stdOutputStopPrtThread = true;
            stdErrorStopPrtThread = true;
            stdOutputPrtEvent.Set();
            stdErrorPrtEvent.Set();

            stdOutputPrtThread.Join();
            stdErrorPrtThread.Join();

            if (OnFinishedAll != null)
                OnFinishedAll(null, new ConsoleFinishedEventArgs(eCode));
        }

        /// <summary>
        /// Starts one process with all three streams redirected and no window, and blocks the
        /// worker until it exits.
        /// </summary>
        int RunCmd(Command cmd )
        {
            int exitCode = 0;
            curCmd = cmd;
            if (curCmd.Cmd == null || curCmd.Cmd == "")      
                return 0;

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = cmd.Cmd;
            startInfo.Arguments = cmd.Arguments; 
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            Process p = new Process();
            p.StartInfo = startInfo;
            
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += Process_OutputDataReceived;
            p.ErrorDataReceived += Process_ErrorDataReceived;
            p.Exited += Process_Exited;

            // The Command's printers must be running before Start so that its first lines are
            // relayed.
            cmd.OnCmdStart(this, new ProcessStartEventArgs(p));
            CurRunningProcess = p;
            Running = true;
            try
            {
                p.Start();
            }
            catch (Exception)
            {
                Running = false;
                cmd.OnCmdFinished(this, new ConsoleFinishedEventArgs(-1));
                return -1;
            }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // WaitForExit with no timeout also waits for the asynchronous output events, so all
            // lines have been queued once it returns.
            p.WaitForExit();
            Running = false;

            // ExitCode must be read before Close, which releases the process handle.
            exitCode = p.ExitCode;
            p.OutputDataReceived -= Process_OutputDataReceived;
            p.ErrorDataReceived -= Process_ErrorDataReceived;
            
            p.Close();

            cmd.OnCmdFinished(this, new ConsoleFinishedEventArgs(exitCode));
            
            
            return exitCode;
        }

        /// <summary>
        /// Raised because EnableRaisingEvents is true; forwards to whichever command curCmd names.
        /// </summary>
        void Process_Exited(object sender, EventArgs e)
        {
            curCmd.OnProcessExited(sender, e);
        }
        /// <summary>
        /// Each line goes both to this redirector's error queue and to the current Command's own
        /// queue.
        /// </summary>
        void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            lock (stdErrorSyncObj)
                stdErrorMsgQueue.Enqueue(e.Data);
            stdErrorPrtEvent.Set();
            
            curCmd.OnErrorDataReceived(this, e);
        }
        void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            lock (stdOutputSyncObj)
                stdOutputMsgQueue.Enqueue(e.Data);
            stdOutputPrtEvent.Set();
            
            curCmd.OnOutputDataReceived(this, e);
        }
        
        
        /// <summary>
        /// Stops everything and waits RESET_TM milliseconds. It then empties cmdList, drops the
        /// handlers and clears state so the object can be reused; the current Command is reset too.
        /// </summary>
        public void Reset()
        {
            Stop();
            Thread.Sleep(Constants.RESET_TM);
            cmdList.Clear();
            OnStdOutputData = null;
            OnStdErrorData = null;
            OnFinishedAll = null;
            
            stdOutputStopPrtThread = false;
            stdOutputPrtEvent.Reset();
            stdOutputMsgQueue.Clear();

            stdErrorStopPrtThread = false;
            stdErrorPrtEvent.Reset();
            stdErrorMsgQueue.Clear();

            stdOutputStop = false;
            stdErrorStop = false;
            if (curCmd != null)
                curCmd.Reset();
        }

        /// <summary>
        /// Cancels the list, kills a running process and signals both printers. After STOP_TM
        /// milliseconds it discards queued lines, then stops the current Command.
        /// </summary>
        public void Stop( )
        {
            Canceled = true;
            if (Running)
                CurRunningProcess.Kill();

            stdOutputStopPrtThread = true;
            stdErrorStopPrtThread = true;
            stdOutputPrtEvent.Set();
            stdErrorPrtEvent.Set();
            stdOutputStop = false;
            stdErrorStop = false;

            Thread.Sleep(Constants.STOP_TM);

            stdOutputMsgQueue.Clear();
            stdErrorMsgQueue.Clear();

            if (curCmd != null)
                curCmd.Stop();

          

        }
        
        /// <summary>
        /// Static locks guarding the instance queues, shared by all RtRedirector instances.
        /// </summary>
        static readonly object stdOutputSyncObj = new object();
        static readonly object stdErrorSyncObj = new object();

        /// <summary>
        /// State for the static ExeCommand path. There is one set per process, so a second
        /// ExeCommand call replaces the fields the first one uses.
        /// </summary>
        static Process _sprocess = null;
        static volatile bool    s_stdOutputStopPrtThread = false;
        static volatile bool    s_stdOutputStop = false;
        
        static readonly object s_stdOutputSyncObj = new object();
        static Queue<string> s_stdOutputMsgQueue = new Queue<string>();
        static ManualResetEventSlim s_stdOutputPrtEvent = new ManualResetEventSlim();
        
        static Thread s_stdOutputPrtThread = null;
        static Thread s_exeThread = null;
        static string s_exeName = null;
        static string s_arguments = null;
        
        /// <summary>
        /// Does nothing for a null or empty exeName. Otherwise it stores the callbacks and
        /// arguments in static fields, starts the printer thread and s_runCmd, and returns at once.
        /// </summary>
        public static void  ExeCommand(string exeName, string arguments, EventHandler<ConsoleInputReadEventArgs> callBackOutput, EventHandler<ConsoleInputReadEventArgs> callBackError,EventHandler<ConsoleFinishedEventArgs> callBackFinished)
        {
            if (exeName == null || exeName == "")
                return;

            s_exeName = exeName;
            s_arguments = arguments;
            userCallBackOutput = callBackOutput;
            userCallBackError = callBackError;
            userCallBackFinished = callBackFinished;
                          

             s_stdOutputMsgQueue.Clear();

            s_stdOutputStopPrtThread = false;
            s_stdOutputPrtEvent.Reset();
            s_stdOutputStop = false;
            
            s_stdOutputPrtThread = new Thread(s_stdOutputPrintMsgs);           
            s_exeThread = new Thread(s_runCmd); 
            
            s_stdOutputPrtThread.Start();
            s_exeThread.Start();
        }
        /// <summary>
        /// Kills the running process if there is one. Setting s_stdOutputStop also cuts the
        /// printer's current drain short, and after STOP_TM milliseconds the remaining lines are
        /// discarded.
        /// </summary>
        public static void CancelCommand()
        {
            if (_sprocess != null)
                _sprocess.Kill();

            s_stdOutputStopPrtThread = true;
            s_stdOutputPrtEvent.Set();
            s_stdOutputStop = true;

            Thread.Sleep(Constants.STOP_TM);

            s_stdOutputMsgQueue.Clear();
        }
        /// <summary>
        /// Handles both output and error lines of the static path, so both streams reach
        /// callBackOutput in arrival order.
        /// </summary>
        static void s_Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            lock (s_stdOutputSyncObj)
                s_stdOutputMsgQueue.Enqueue(e.Data);
            s_stdOutputPrtEvent.Set();
        }

        /// <summary>
        /// Runs on s_exeThread. On a start failure it lets the printer exit and reports -1 without
        /// joining it.
        /// </summary>
        static void s_runCmd()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = s_exeName;
            startInfo.Arguments = s_arguments;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            Process p = new Process();
            p.StartInfo = startInfo;
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += s_Process_OutputDataReceived;
            p.ErrorDataReceived += s_Process_OutputDataReceived;


            _sprocess = p;
            

            try
            {
                p.Start();
            }
            catch (Exception)
            {
                _sprocess = null;
                s_stdOutputStopPrtThread = true;
                s_stdOutputPrtEvent.Set();
                if (userCallBackFinished != null)
                    userCallBackFinished(null, new ConsoleFinishedEventArgs(-1));
                return;
            }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // The printer is signalled only after exit and joined before the finished callback, so
            // every queued line is delivered first.
            p.WaitForExit();

            _sprocess = null;

            

            s_stdOutputStopPrtThread = true;
            s_stdOutputPrtEvent.Set();

            s_stdOutputPrtThread.Join();

            if (userCallBackFinished != null)
                userCallBackFinished(null, new ConsoleFinishedEventArgs(p.ExitCode));

            p.Close();

            
        }



        /// <summary>
        /// Static drain loop; the callback receives a null sender.
        /// </summary>
        static void s_stdOutputPrintMsgs()
        {

            while (!s_stdOutputStopPrtThread)
            {
                s_stdOutputPrtEvent.Wait();
                try
                {
                    while (s_stdOutputMsgQueue.Count > 0 && !s_stdOutputStop)
                    {
                        string msg;
                        lock (s_stdOutputSyncObj)
                            msg = s_stdOutputMsgQueue.Dequeue();

                        if (userCallBackOutput != null)
                            userCallBackOutput(null, new ConsoleInputReadEventArgs(msg + "\r\n"));
                    }
                }
                catch (Exception e)
                {
                    if (userCallBackOutput != null)
                        userCallBackOutput(null, new ConsoleInputReadEventArgs(e.Message + e.StackTrace));
                }
                
                s_stdOutputPrtEvent.Reset();
            }
        }



        /// <summary>
        /// Runs without redirection, so the child writes to the inherited console. Blocks until
        /// exit and returns the exit code, or -1 for a null or empty name; start failures are
        /// thrown to the caller.
        /// </summary>
        public static int ExeCommandSync(string cmdName, string arguments)
        {
            if (cmdName == null || cmdName == "")
                return -1;

            Console.WriteLine("RedirectDll: ExeCommandSync start : CMD:{0} argument:{1}", cmdName,arguments);
            Process p = new Process();
            p.StartInfo.FileName = cmdName;        	
            p.StartInfo.Arguments = arguments;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            
            p.Start();
            p.WaitForExit();

            int exitCode = p.ExitCode;

            p.Close();
            Console.WriteLine("RedirectDll: ExeCommandSync Finished : CMD:{0}", cmdName);
		    return exitCode;
        }
        /// <summary>
        /// Blocking variant that passes each output and error line, with "\r\n" appended, to the
        /// callbacks. It then calls callBackFinished and returns the exit code.
        /// </summary>
        public static int ExeCommandSync(string cmdName, string arguments, EventHandler<ConsoleInputReadEventArgs> callBackOutput, EventHandler<ConsoleInputReadEventArgs> callBackError, EventHandler<ConsoleFinishedEventArgs> callBackFinished)
        {
            if (cmdName == null || cmdName == "")
                return -1;

            Console.WriteLine("RedirectDll: ExeCommandSync start : CMD:{0} argument:{1}", cmdName, arguments);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = cmdName;
            startInfo.Arguments = arguments;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            Process p = new Process();
            p.StartInfo = startInfo;
            p.EnableRaisingEvents = false;

            p.Start();

            StreamReader stdOutput = p.StandardOutput;
            StreamReader stdError = p.StandardError;
            string curOutput = "";
            // Callbacks from both readers take this lock, so output and error handlers never run
            // at the same time.
            object callBackSyncObj = new object();
            // standard error is read on its own thread, so that neither pipe fills while the other is waited on
            Thread stdErrorThread = new Thread(() =>
            {
                while (!stdError.EndOfStream)
                {
                    string curError = stdError.ReadLine();
                    Console.WriteLine("RedirectDll : ExeCommandSync  ErrOutput: {0}", curError);

                    lock (callBackSyncObj)
                        if (callBackError != null)
                            callBackError(null, new ConsoleInputReadEventArgs(curError + "\r\n"));
                }
            });
            stdErrorThread.Start();
            // Reads standard output on the calling thread until it ends; the inner check avoids a
            // ReadLine after the stream has already ended.
            do
            {
               
                if (!stdOutput.EndOfStream)
                {
                    curOutput = stdOutput.ReadLine();
                    Console.WriteLine("RedirectDll : ExeCommandSync Output: {0}", curOutput);

                    lock (callBackSyncObj)
                        if (callBackOutput != null)
                            callBackOutput(null, new ConsoleInputReadEventArgs(curOutput + "\r\n"));
                }
            }
            while (!stdOutput.EndOfStream);
            // Both pipes are read to their end before WaitForExit, so the child cannot block on a
            // full pipe.
            stdErrorThread.Join();
           

            p.WaitForExit();

            Console.WriteLine("RedirectDll: ExeCommandSync Finished : CMD:{0}", cmdName);

            if (callBackFinished != null)
                callBackFinished(null, new ConsoleFinishedEventArgs(p.ExitCode));

            int exitCode = p.ExitCode;
            p.Close();

            return exitCode;
        }
        /// <summary>
        /// Runs the command's program without redirection; its callbacks and IgnoreErr are not
        /// used.
        /// </summary>
        public static int ExeCommandSync(Command cmd)
        {
            return ExeCommandSync(cmd.Cmd, cmd.Arguments);
        }
        /// <summary>
        /// Output and error lines both go to callBackOutput, and no finished callback is passed.
        /// </summary>
        public static int ExeCommandSync( Command cmd, EventHandler<ConsoleInputReadEventArgs> callBackOutput)
        {
            return ExeCommandSync(cmd.Cmd, cmd.Arguments,callBackOutput, callBackOutput,null);
        }
        /// <summary>
        /// Runs the list one after another on the calling thread. A nonzero exit code ends the list
        /// at the next command whose IgnoreErr is false; nothing is returned.
        /// </summary>
        public static void  ExeCommandsSync(List<Command> cmds, EventHandler<ConsoleInputReadEventArgs> callBackOutput)
        {
            int eCode = 0;
            for (int i = 0; i < cmds.Count; i++)
            {
 
                if ((eCode != 0) && !cmds[i].IgnoreErr)
                    break;
                Command cmd = cmds[i];
                if (cmd.Cmd != null)
                {
                    eCode = ExeCommandSync(cmd, callBackOutput);
                }
            }
        }
    }

}
