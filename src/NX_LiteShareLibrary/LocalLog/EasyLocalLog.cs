/*
 * Gives the program static logging calls built on LocalLog. Unnamed messages go straight to a
 * lazily created "default" log. Named messages are queued as (name, text) tuples into Buffer,
 * whose callback creates one LocalLog per name on first use and writes to it. All logs live in a
 * Log folder beside the executing assembly and keep five days of files. Dispose sets a flag that
 * makes every Log call return early, then drains the named queue and disposes the logs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using JalsaZo.Extension;

namespace NX_LiteShareLibrary.LocalLog
{
    public static class EasyLocalLog
    {
        /// <summary>
        /// The folder sits next to the executing assembly's file and is shared by the default log
        /// and every named log.
        /// </summary>
        private static readonly string DefaultPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Log");

        private static LocalLog _DefaultLog = null;
        private static readonly object Lock = new object();
        private static LocalLog DefaultLog
        {
            get
            {
                // The lock makes the null check and the assignment one step, so concurrent first
                // calls create only one default log.
                lock (Lock)
                {
                    if (_DefaultLog == null)
                    {
                        _DefaultLog = new LocalLog("default", 5, DefaultPath);
                    }
                }
                return _DefaultLog;

            }
        }

        private static readonly Dictionary<string, LocalLog> LogCol = new Dictionary<string, LocalLog>();
        private static readonly System.Threading.ManualResetEventSlim Drained = new System.Threading.ManualResetEventSlim();

        /// <summary>
        /// The callback maps each name to its LocalLog through LogCol. A null name is the end
        /// marker queued by Dispose, so a caller passing a null logName has its message dropped and
        /// Drained set.
        /// </summary>
        private static readonly EasyBlockingCollection<(string logName, string log)> Buffer = new EasyBlockingCollection<(string logName, string log)>(tuple =>
        {
            if (tuple.logName == null)
            {
                Drained.Set();
                return;
            }
            if (!LogCol.TryGetValue(tuple.logName, out var writeLog))
            {
                writeLog = new LocalLog(tuple.logName, 5, DefaultPath);
                LogCol.Add(tuple.logName, writeLog);
            }

            writeLog.Write(tuple.log);
        });

        private static bool IsDisposeing = false;

        public static void Dispose()
        {
            if (IsDisposeing)
            {
                return;
            }

            IsDisposeing = true;
            // Reading DefaultLog here creates the default log if no unnamed message was ever
            // logged, then disposes it.
            DefaultLog.SafeDispose();
            // The marker is queued behind all earlier messages, and Dispose waits on Drained until
            // the callback reaches it before disposing the named logs, so they are not closed
            // while queued messages still target them.
            Buffer.Add((null, null));
            Buffer.SafeDispose();
            Drained.Wait();
            foreach(var log in LogCol.Values)
            {
                log.SafeDispose();
            }
        }

        public static void Log(string log)
        {
            if (IsDisposeing)
            {
                return;
            }

            // Unnamed messages skip Buffer; LocalLog.Write only queues them in the default log's
            // own buffer.
            Log(DefaultLog, log);
        }

        public static void LogWithTime(string log)
        {
            Log($"[{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff}] {log}");
        }

        public static void LogWithTime(string logName, string log)
        {
            Log(logName,$"[{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff}] {log}");
        }

        public static void Log(string logName, string log)
        {
            try
            {
                if (IsDisposeing)
                {
                    return;
                }

                Buffer.Add((logName, log));
            }
            catch (Exception ex)
            {
                // A failure to enqueue is handed to LogEx along with the name and the text.
                LogEx.LogException(ex, $"[{logName}] [{log}]");
            }
        }

        private static void Log(LocalLog logger, string log)
        {
            if (IsDisposeing)
            {
                return;
            }

            try
            {
                logger.Write(log);

            }
            catch (Exception ex)
            {
                LogEx.LogException(ex, log);
            }
        }



    }
}
