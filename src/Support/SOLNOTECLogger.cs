using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// File- and SIMPL-display logger backed by a queue. Messages are enqueued and
    /// written by a worker (Lowest priority), so enqueue never blocks the caller.
    ///
    /// The queue is created on <see cref="Start()"/> and released on <see cref="Stop()"/>.
    /// While stopped, messages are dropped rather than queued without a consumer.
    /// </summary>
    public class SOLNOTECLogger
    {
        /// <summary>
        /// Root-directory flag file that gates file logging. While it exists, file logging
        /// writes to a timestamped log file; while it is absent, it does not. The flag is
        /// watched, so a change is picked up without a module restart.
        /// </summary>
        public const string cEnableFlag = @"EnableLogging.flag";

        /// <summary>
        /// Maximum bytes a single log file may reach before logging continues in a new
        /// timestamped file. Defaults to 10 MiB.
        /// </summary>
        public static long maxFileBytes = 10 * 1024 * 1024; // 10 MiB default

        /// <summary>
        /// Retained-file roll-off count. Up to keepFiles-1 previous files are kept per module
        /// when a new file is opened.
        /// </summary>
        public static int keepFiles = 3;

        /// <summary>Route each message to the SIMPL Text display.</summary>
        public Action<string> displayMessage;

        private readonly object initLock = new object();
        private PCQueue<string> _log;      // created on Start(), released on Stop()
        private SOLNOTECFileFlag _fileFlag;   // watches the enable flag
        private volatile FileInfo _file;   // current timestamped file; null while disabled or between files
        private long _fileBytes;           // characters written to _file

        /// <summary>
        /// Calls <see cref="Reset"/>, which honors <see cref="isFileLogging"/>.
        /// </summary>
        public SOLNOTECLogger()
        {
            Reset();
        }

        /// <summary>
        /// Asynchronously appends <paramref name="message"/> to the log file and routes it to
        /// the SIMPL display. Never blocks the caller; a no-op while stopped.
        /// </summary>
        public void Log(string message)
        {
            // Reads _log once; while stopped it is null and the message is dropped.
            _log?.TryEnqueue(message);
        }

        /// <summary>
        /// Starts logging: creates the queue and starts watching the enable flag. Idempotent.
        /// </summary>
        public void Start()
        {
            lock (initLock)
            {
                if (_log != null) return;

                PCQueue<string> newLog = new PCQueue<string>("solnotec-logger", ThreadPriority.Lowest, 100);
                newLog.onDequeued += (value) =>
                {
                    FileInfo f = _file;
                    if (f != null)
                    {
                        try
                        {
                            // The + 2 counts the CR LF that WriteLine appends. Example: with
                            // maxFileBytes at 10485760 and 10485700 already counted, a
                            // 60-character message gives 10485762, so the line is tagged and the
                            // next line goes to a new file.
                            bool startNew = (_fileBytes + value.Length + 2) >= maxFileBytes;
                            using (StreamWriter sw = f.AppendText())
                            {
                                sw.WriteLine(startNew
                                    ? value + " [continued in new file at " + maxFileBytes + " bytes]"
                                    : value);
                            }
                            _fileBytes += value.Length + 2;
                            // The line that crosses the limit is still written in full and marked;
                            // only after that does Reset open a new file.
                            if (startNew) Reset();
                        }
                        catch (Exception) { }
                    }

                    // The display gets every message, also when file output is off or the write
                    // failed.
                    displayMessage?.Invoke(value);
                };
                _log = newLog;

                _fileFlag = new SOLNOTECFileFlag("/", cEnableFlag);
                // Reset is called on every change of the flag, whether it appeared or vanished,
                // because Reset itself re-reads isFileLogging.
                _fileFlag.onChanged = (exists) => Reset();
                _fileFlag.Start();
            }
        }

        /// <summary>
        /// Stops logging: disposes the queue and the flag watcher and closes file output.
        /// A no-op while stopped.
        /// </summary>
        public void Stop()
        {
            lock (initLock)
            {
                PCQueue<string> dying = _log;
                // _log is cleared before Dispose so new Log calls stop reaching the queue being
                // disposed.
                _log = null;
                dying?.Dispose();

                _fileFlag?.Dispose();
                _fileFlag = null;
                _file = null;
            }
        }

        /// <summary>
        /// Opens a fresh timestamped file when file logging is enabled
        /// (<see cref="isFileLogging"/> true), retaining the newest <see cref="keepFiles"/>
        /// files for the module; otherwise stops file output. It is also the handler the
        /// enable flag watcher invokes on a change.
        /// </summary>
        public void Reset()
        {
            try
            {
                // The flag is re-read on every call. Turning it off only stops file output;
                // existing files stay in place.
                if (!isFileLogging)
                {
                    _file = null;
                    return;
                }

                Directory.CreateDirectory("/logs");
                string module = Assembly.GetExecutingAssembly().GetName().Name;

                // Pruning runs before the new file exists, so keepFiles - 1 old files remain plus
                // the new one, keepFiles in all.
                PruneOldLogs(module);

                _fileBytes = 0;
                // The name has the form <module>-yyyyMMdd-HHmmss.txt. The fixed-width stamp makes
                // name order match time order, which PruneOldLogs relies on. Two Resets within the
                // same second get the same name and append to the same file.
                _file = new FileInfo(string.Format(@"{0}/{1}-{2:yyyyMMdd-HHmmss}.txt", "/logs", module, DateTime.Now));
            }
            catch (Exception)
            {
                _file = null;
            }
        }

        /// <summary>
        /// <c>true</c> while the root flag file <c>/EnableLogging.flag</c> exists,
        /// <c>false</c> while it is absent.
        /// </summary>
        public static bool isFileLogging
        {
            get
            {
                try
                {
                    return File.Exists(@"/" + cEnableFlag);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Switches file logging on (<c>true</c>) or off (<c>false</c>) by creating or removing
        /// the root flag file <c>/EnableLogging.flag</c>.
        /// </summary>
        /// <returns><c>true</c> when the flag was set; <c>false</c> when writing failed.</returns>
        public static bool setFileLogging(bool on)
        {
            try
            {
                SOLNOTECFile.SetFlag("/", cEnableFlag, on);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes all but the newest keepFiles - 1 log files for <paramref name="module"/>,
        /// before a new file is opened. File-name order is chronological. Failures are
        /// swallowed.
        /// </summary>
        private static void PruneOldLogs(string module)
        {
            try
            {
                FileInfo[] logs = new DirectoryInfo("/logs").GetFiles(module + "-*.txt");
                // Example: with keepFiles 3 and five files present, the two newest names are kept
                // and three are deleted. With keepFiles 1 or less, all of them are deleted.
                FileInfo[] stale = logs.OrderByDescending(f => f.Name).Skip(Math.Max(keepFiles - 1, 0)).ToArray();

                for (int i = 0; i < stale.Length; i++)
                    stale[i].Delete();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The last-write time of the root <c>/EnableLogging.flag</c> file. <c>null</c> when
        /// the file is absent.
        /// </summary>
        public static DateTime? fileLoggingSince
        {
            get
            {
                try
                {
                    FileInfo flag = new FileInfo(@"/" + cEnableFlag);
                    return flag.Exists ? (DateTime?)flag.LastWriteTime : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
