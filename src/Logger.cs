/*
 * Writes timestamped lines to one shared log file, under a lock so that threads can log at the
 * same time. Each write first reads the LogLevel debug property and drops lines above it. It then
 * lazily opens an append writer, in the working folder or, after SwitchToLocalUserLogFile, in the
 * temp folder. FlushPendingWrites closes that writer, so another process can read the whole file
 * and a folder switch takes effect on the next line; exception lines also raise LogException.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;

namespace IBuEngHost
{
    /// <summary>
    /// The host's log. Lines go to the host's log file in the working folder, or to a file in the
    /// temp folder while a user is impersonated. Writing never throws.
    /// </summary>
    internal static class Logger
    {
        public enum OLBULogLevel
        {
            INFO = 0,
            TRACE = 1    // the most detailed
        }

        public delegate void LogExceptionHandler(string msg, Exception ex);

        // Raised for each exception logged, two frames below the caller of WriteToLog.
        public static event LogExceptionHandler LogException;

        private const string kLogFileName = "IBuEngHost.log";
        private static Object s_lock = new Object();
        private static StreamWriter s_writer = null;
        private static bool s_useLocalUserLogFile = false;

        /// <summary>
        /// Lines with a level above this are not written. Read from the debug property LogLevel
        /// (INFO or TRACE); INFO when unset or unreadable.
        /// </summary>
        public static OLBULogLevel LogLevel
        {
            get
            {
                OLBULogLevel level;
                // TryParse ignores case, so "trace" works too; a null value from a missing file or
                // name fails the parse. The file is read again for every line written, so a change
                // applies to the next line.
                if (!Enum.TryParse(OLBUDebugProperties.GetOLBUProperty("LogLevel"), true, out level))
                {
                    level = OLBULogLevel.INFO;
                }
                return level;
            }
        }

        public static void WriteToLog(string msg)
        {
            Write(msg, OLBULogLevel.INFO);
        }

        public static void WriteToLog(string msg, OLBULogLevel level)
        {
            Write(msg, level);
        }

        /// <summary>
        /// NoInlining keeps this frame and WriteException's on the stack, so a LogException handler
        /// finds the logging caller at a fixed depth.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteToLog(string msg, Exception ex)
        {
            WriteException(msg, ex);
        }

        public static void WriteToLog(string format, object arg0, OLBULogLevel level)
        {
            WriteToLog(format, level, arg0);
        }

        public static void WriteToLog(string format, object arg0, object arg1, OLBULogLevel level)
        {
            WriteToLog(format, level, arg0, arg1);
        }

        public static void WriteToLog(string format, object arg0, object arg1, object arg2, OLBULogLevel level)
        {
            WriteToLog(format, level, arg0, arg1, arg2);
        }

        public static void WriteToLog(string format, OLBULogLevel level, params object[] args)
        {
            string msg = format;
            try
            {
                // A placeholder index beyond args, or unbalanced braces, throws FormatException;
                // the unformatted text is then logged instead.
                msg = string.Format(format, args);
            }
            catch (FormatException)
            {
            }
            Write(msg, level);
        }

        /// <summary>
        /// Writes out and closes the open log file; the next line opens it again.
        /// </summary>
        public static void FlushPendingWrites()
        {
            lock (s_lock)
            {
                try
                {
                    if (s_writer != null)
                    {
                        s_writer.Flush();
                        s_writer.Close();
                    }
                }
                catch (Exception)
                {
                }
                // Cleared even when Close throws, so the next Write opens a fresh writer.
                s_writer = null;
            }
        }

        public static void SwitchToLocalUserLogFile()
        {
            // Without closing first, the open writer would keep writing to the old folder's file.
            FlushPendingWrites();
            s_useLocalUserLogFile = true;
        }

        public static void SwitchToSystemUserLogFile()
        {
            FlushPendingWrites();
            s_useLocalUserLogFile = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteException(string msg, Exception ex)
        {
            Write(msg + " " + ex, OLBULogLevel.INFO);
            LogExceptionHandler handler = LogException;
            if (handler != null)
            {
                handler(msg, ex);
            }
        }

        private static void Write(string msg, OLBULogLevel level)
        {
            // INFO is 0 and TRACE is 1: with LogLevel INFO, a TRACE line has 1 > 0 and returns
            // here.
            if (level > LogLevel)
            {
                return;
            }
            lock (s_lock)
            {
                try
                {
                    if (s_writer == null)
                    {
                        string folder = s_useLocalUserLogFile ? Path.GetTempPath() : OnlineBackupConstants.WorkingPath;
                        // true appends to an existing file; AutoFlush puts each line on disk at
                        // once, so other processes reading the log see it straight away.
                        s_writer = new StreamWriter(Path.Combine(folder, kLogFileName), true);
                        s_writer.AutoFlush = true;
                    }
                    // Each line holds the local time to milliseconds, the managed thread id in
                    // brackets, the level name and then the message.
                    s_writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, msg);
                }
                catch (Exception)
                {
                    // Any failure to open or write drops the writer, so this line is lost and the
                    // next line tries to open the file again.
                    s_writer = null;
                }
            }
        }
    }
}
