/*
 * Buffers log lines from any thread and prints them with Godot's GD.Print on one background
 * thread. The static Logger filters each call by level and hands it to a single LoggerClass
 * instance, which formats the text on the calling thread and adds it to a blocking collection. The
 * static constructor starts the thread that takes and prints entries. FlushAndStop sets a stop
 * flag and cancels the pending take, and the thread then drains whatever is still queued and
 * exits.
 */
namespace RalraDor.Network.CommonLibrary
{
using System;

using Godot;
using System.Threading;
using System.Collections.Concurrent;



public class Logger
{
    public enum LoggerLevels {
        DebugLow =0,
        Debug =1,
        Info =2,
        Warning =3,
        Error =4
    }


    static Logger()
    {
        _instance.StartFlushThread();
    }


    private static LoggerClass _instance = new LoggerClass();

    public static void EnsureBackgroundThreadIsRunning()
    {
        if (!_instance.IsRunning)
            _instance.StartFlushThread();
    }
    

    public  static void SetLevel(LoggerLevels level)
    {
        _instance.LogLevel = level;
    }

    /// <summary>
    /// The action runs inside Store on the caller's thread and gets only the formatted text, apart
    /// from the background printing.
    /// </summary>
    public static void SetSecondaryWriteLogAction(Action<string> writeLogAction)
    {
        _instance.SecondaryWriteLogAction = writeLogAction;
    }

    /// <summary>
    /// Called on the background thread for each printed entry, with timestamp, thread id, level and
    /// text; its exceptions are caught and written to the console.
    /// </summary>
    public static void SetCustomLoggingAction(Action<DateTime, int, LoggerLevels, string> customLoggingAction)
    {
        _instance.CustomLoggingAction = customLoggingAction;
    }

    public static void DebugLow(string str, params object[] paramsList)
    {
        // A message is kept when the configured level is at or below its own, e.g. after
        // SetLevel(Warning), Info fails 3 <= 2 and is dropped, while Error passes 3 <= 4.
        if (_instance.LogLevel <= LoggerLevels.DebugLow)
            _instance.Store(Thread.CurrentThread.ManagedThreadId, LoggerLevels.DebugLow, str, paramsList);
    }

    public static void Debug(string str, params object[] paramsList)
    {
        if (_instance.LogLevel <= LoggerLevels.Debug)
            _instance.Store(Thread.CurrentThread.ManagedThreadId, LoggerLevels.Debug, str, paramsList);
    }

    public static void Info(string str, params object[] paramsList)
    {
        if (_instance.LogLevel <= LoggerLevels.Info)
            _instance.Store(Thread.CurrentThread.ManagedThreadId, LoggerLevels.Info, str, paramsList);

    }

    public static void Warning(string str, params object[] paramsList)
    {
        if (_instance.LogLevel <= LoggerLevels.Warning)
            _instance.Store(Thread.CurrentThread.ManagedThreadId, LoggerLevels.Warning, str, paramsList);

    }

    public static void Error(string str, params object[] paramsList)
    {
        if (_instance.LogLevel <= LoggerLevels.Error)
            _instance.Store(Thread.CurrentThread.ManagedThreadId, LoggerLevels.Error, str, paramsList);
    }

    public static void FlushAndStop()
    {
         // Stored with no level check, so this line is queued and drained even while DebugLow is
         // filtered out.
         _instance.Store(Thread.CurrentThread.ManagedThreadId, LoggerLevels.DebugLow, "Logger Thread Stopped, flushing lastly queued messages...");
        _instance.StopAndFlush();
    }


    private class LoggerClass
    {
        private readonly BlockingCollection<Tuple<DateTime, int, LoggerLevels, string>> _blockingCollection = new BlockingCollection<Tuple<DateTime, int, LoggerLevels, string>>();
        private Thread _thread;
        public bool ShouldStopAndFlush = false;

        /// <summary>
        /// Defaults to Debug, so DebugLow messages are dropped until SetLevel lowers it.
        /// </summary>
        public LoggerLevels LogLevel = LoggerLevels.Debug;
        public bool IsRunning = false;

        protected CancellationTokenSource StopReadIncommingLogsCancellationTokenSource;

        
        public Action<DateTime, int, LoggerLevels, string> CustomLoggingAction;
        public Action<string> SecondaryWriteLogAction;

        public void Store(int threadId, LoggerLevels level, string str, params object[] paramsList)
        {
            

            // Formatting happens before queueing, so str must follow string.Format brace rules or
            // a FormatException reaches the caller.
            string logMessage = string.Format(str, paramsList);

            _blockingCollection.Add(new Tuple<DateTime, int, LoggerLevels, string>(DateTime.UtcNow, threadId, level, logMessage));

            if (this.SecondaryWriteLogAction != null)
                this.SecondaryWriteLogAction(logMessage);

        }

        public void StartFlushThread()
        {
            // Clearing the flag lets a restarted thread run its main loop again, and a fresh token
            // source is needed because the previous one stays cancelled.
            Logger._instance.ShouldStopAndFlush = false;

            StopReadIncommingLogsCancellationTokenSource = new CancellationTokenSource();

            _thread = new Thread(ThreadLoop);
            _thread.Start();
        }

        private void ThreadLoop()
        {

            IsRunning = true;

            Thread.CurrentThread.Name = "LoggerThread";
            while (!ShouldStopAndFlush)
            {
                ProcessOneMessageBlocking(true);
            }

            // Entries left after the stop are taken without a token, since the cancelled token
            // would make every cancellable Take throw at once.
            while (_blockingCollection.Count > 0)
                ProcessOneMessageBlocking(false);


            IsRunning = false;


        }

        public void StopAndFlush()
        {
            Logger._instance.ShouldStopAndFlush = true;
            // Cancelling wakes a Take blocked on an empty collection so the main loop can see the
            // flag.
            StopReadIncommingLogsCancellationTokenSource.Cancel();
        }

        private void ProcessOneMessageBlocking(bool cancellable)
        {
            Tuple<DateTime, int, LoggerLevels, string> msg = new Tuple<DateTime, int, LoggerLevels, string>(DateTime.MinValue, 0, LoggerLevels.DebugLow,
                string.Empty);
            bool elementPresent = false;
            if (!cancellable)
            {
                msg = _blockingCollection.Take();
                elementPresent = true;

            }
            else
            {
                // On cancellation Take throws OperationCanceledException, which is swallowed and
                // leaves elementPresent false, so nothing is printed.
                try
                {
                    msg = _blockingCollection.Take(StopReadIncommingLogsCancellationTokenSource.Token);
                    elementPresent = true;


                }
                catch (OperationCanceledException) { 

                    
                    /* Nothing to do */ }
                catch
                {
                    throw;
                }
            }

            if (elementPresent)
            {
                // Prints the timestamp, then "T:" with the thread id padded to three characters,
                // then the level padded to eight inside brackets, then the text.
                GD.Print($"{msg.Item1} T:{msg.Item2.ToString().PadRight(3)} [{msg.Item3.ToString().PadRight(8)}]: {msg.Item4}");
                try
                {
                    CustomLoggingAction?.Invoke(msg.Item1, msg.Item2, msg.Item3, msg.Item4);
                }
                catch (Exception ex)
                {
                    // Written with Console.WriteLine, not through the queue, so a failing action
                    // adds no new entries and the thread keeps running.
                    var errMsg = $"Error sending log in Logger.CustomLoggingAction: {ex.Message}\n{ex.StackTrace}";
                    Console.WriteLine($"{DateTime.UtcNow} T:{Thread.CurrentThread.ManagedThreadId.ToString().PadRight(3)} [{LoggerLevels.Error.ToString().PadRight(8)}]: {errMsg}");
                }


            }
        }
        
    }

}

}
