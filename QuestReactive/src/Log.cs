/*
 * Appends log lines to a single file shared by every process, with each write serialized by a file
 * lock through SingleGlobalInstance. Before each write the file is rolled once it reaches 10 MB,
 * and at most two older copies are kept. Error entries are always written. Debug entries are
 * written only when an indicator file exists, and that check is repeated on every call to Get.
 */
using Quest.Reactive.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Quest.Reactive
{
    public class Log
    {
        public bool DebugEnabled { get; private set; }

        private static Log thisInstance = null;
        private static readonly string debugEnabledIndicatorFileName = PathUtils.GetEnableLogFullPath();
        private static readonly string logFileName = PathUtils.GetLogFileFullPath();

        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes; the file rolls at the first write that finds it at
        /// or above this size.
        /// </summary>
        private static readonly long logFileSizeInBytesThreashold = 10 * 1024 * 1024; // 10M

        private Log() { }

        /// <summary>
        /// Shifts .1 to .2, then the current file to .1, and deletes the current file so the next
        /// append starts a new one. An existing .2 is deleted first, so its content is lost.
        /// </summary>
        private void RollLogFiles()
        {
            if (File.Exists(logFileName) && new FileInfo(logFileName).Length >= logFileSizeInBytesThreashold)
            {
                if (File.Exists($"{logFileName}.2"))
                    File.Delete($"{logFileName}.2");

                if (File.Exists($"{logFileName}.1"))
                    File.Copy($"{logFileName}.1", $"{logFileName}.2", true);

                File.Copy(logFileName, $"{logFileName}.1", true);
                File.Delete(logFileName);
            }
        }

        /// <summary>
        /// Each call refreshes DebugEnabled from the indicator file and, when debug is on, writes a
        /// line describing how to enable it.
        /// </summary>
        public static Log Get()
        {
            if (thisInstance == null)
                thisInstance = new Log();

            thisInstance.DebugEnabled = File.Exists(debugEnabledIndicatorFileName);
            thisInstance.Debug($"Debug is {thisInstance.DebugEnabled}, to Enable Debug feature, please put {debugEnabledIndicatorFileName} file.");

            return thisInstance;
        }

        private void LogLog(LogLevel level, string message)
        {
            LogLog(level, message, null);
        }

        private void LogLog(LogLevel level, string message, Exception e)
        {
            // The lock constructor throws TimeoutException if the lock file cannot be opened even
            // after one wait, and that exception reaches the caller because it is raised outside
            // the try block.
            using (new SingleGlobalInstance(10000)) //acquire the file lock with a 10 second timeout for creation
            {
                try
                {
                    RollLogFiles();

                    // Uses the managed thread id whenever the thread has no name, so every line
                    // still names its thread.
                    String threadName = Thread.CurrentThread.Name;
                    if (String.IsNullOrEmpty(threadName))
                    {
                        threadName = Thread.CurrentThread.ManagedThreadId.ToString();
                    }

                    // Line format: "PID <id> THD <thread> <round-trip timestamp> <LEVEL>
                    // <message>". An exception's message and stack trace follow on separate lines.
                    File.AppendAllText(logFileName, "PID " + Process.GetCurrentProcess().Id.ToString() + " THD " + threadName + " " + DateTime.Now.ToString("o") + " " + level.ToString() + " " + message + Environment.NewLine);

                    if (e != null)
                    {
                        File.AppendAllText(logFileName, e.Message + Environment.NewLine);
                        File.AppendAllText(logFileName, e.StackTrace + Environment.NewLine);
                    }
                }
                catch
                {
                    // Log failed, ignore
                }
            }
        }

        public void Error(string errorMessage)
        {
            LogLog(LogLevel.ERROR, errorMessage);
        }

        public void Error(string errorMessage, Exception e)
        {
            LogLog(LogLevel.ERROR, errorMessage, e);
        }

        public void Debug(string debugMessage)
        {
            if (DebugEnabled)
            {
                LogLog(LogLevel.DEBUG, debugMessage);
            }
        }

        public void Debug(string debugMessage, Exception e)
        {
            if (DebugEnabled)
            {
                LogLog(LogLevel.DEBUG, debugMessage, e);
            }
        }
    }
}
