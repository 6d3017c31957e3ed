/*
 * Queues formatted log entries from any thread and writes them on one background thread, both to a
 * daily file under the user's application data folder and to the console. The public Log* methods
 * build a message and hand it to LogMessage, which replaces line breaks and enqueues a LogEntry
 * without blocking. ProcessQueue drains the queue in batches and flushes the file once per batch.
 * The writer, its path and its byte and write counters change only inside ProcessQueue and the
 * methods it calls, so they need no locks. On process exit the queue is closed and the writer
 * thread gets up to two seconds to finish.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace SolleTec.Services
{
    public static class LoggingService
    {
        private static readonly string LogDirectory;
        /// <summary>
        /// Rotation threshold; a file moves aside only after it has passed this many bytes and a
        /// size check happens to run.
        /// </summary>
        private const long MaxLogSizeBytes = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// With 200, the size is tested on the 200th, 400th and later writes, so a file can run
        /// past 10 MB by up to 199 entries before it rotates.
        /// </summary>
        private const int SizeCheckInterval = 200; // yazım başına değil n yazımda 1 kez boyut denetimi
        /// <summary>
        /// Bytes that the platform newline adds to each WriteLine in UTF-8: 2 for CRLF, 1 for LF.
        /// </summary>
        private static readonly int NewLineByteCount;

        /// <summary>
        /// Shared by any number of producer threads and the single writer thread.
        /// </summary>
        private static readonly BlockingCollection<LogEntry> LogQueue;
        private static readonly Thread WriterThread;
        private static StreamWriter _writer;
        private static string _currentLogPath;
        /// <summary>
        /// Bytes in the current file, seeded from the file's length on open, so appending to an
        /// existing day file counts what is already there.
        /// </summary>
        private static long _bytesWritten;
        /// <summary>
        /// Never reset by CloseWriter, so the size-check cadence carries across file switches and
        /// rotations.
        /// </summary>
        private static int _writeCount;

        private static string CurrentLogFileName
        {
            // The name uses the local date, so the target file changes at local midnight;
            // WriteToFile compares this path on every entry to notice the change.
            get { return string.Format("peldano_{0:yyyy-MM-dd}.log", DateTime.Now); }
        }

        static LoggingService()
        {
            LogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SolleTec", "Logs");

            NewLineByteCount = Encoding.UTF8.GetByteCount(Environment.NewLine);

            // Bounded at 10,000 entries; when full, TryAdd fails at once and the entry is dropped
            // rather than blocking the caller.
            LogQueue = new BlockingCollection<LogEntry>(new ConcurrentQueue<LogEntry>(), 10000);

            // A failure here is only reported; each later write then fails to open its file and
            // prints to the console instead.
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LoggingService] Failed to create log directory: " + ex.Message);
            }

            // A background thread never keeps the process alive, so the ProcessExit handler is
            // what gives it a chance to drain.
            WriterThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Name = "PeldanoLogWriter"
            };
            WriterThread.Start();

            // Sadece process sonlanırken kuyruğu kapat, arka iş parçacığı son loglarını boşaltsın.
            AppDomain.CurrentDomain.ProcessExit += delegate { Shutdown(); };
        }

        #region Public Logging Methods

        public static void LogInfo(string message, string component = "General")
        {
            LogMessage(LogLevel.Info, component, message);
        }

        public static void LogWarning(string message, string component = "General")
        {
            LogMessage(LogLevel.Warning, component, message);
        }

        /// <summary>
        /// The exception is formatted with its ToString output, so type, message and stack trace
        /// end up on one line once line breaks are replaced.
        /// </summary>
        public static void LogError(string message, string component = "General", Exception exception = null)
        {
            string fullMessage = exception != null
                ? string.Format("{0} | Exception: {1}", message, exception)
                : message;
            LogMessage(LogLevel.Error, component, fullMessage);
        }

        public static void LogDebug(string message, string component = "General")
        {
        }

        public static void LogSecurity(string message, string component = "Security")
        {
            LogMessage(LogLevel.Security, component, message);
        }

        public static void LogPerformance(string message, string component = "Performance")
        {
            LogMessage(LogLevel.Performance, component, message);
        }

        /// <summary>
        /// Details are appended only when non-empty, e.g. ("Login", "") logs "Login" and ("Login",
        /// "admin") logs "Login | Details: admin".
        /// </summary>
        public static void LogUserAction(string action, string details = "", string component = "UserAction")
        {
            string fullMessage = string.IsNullOrEmpty(details)
                ? action
                : action + " | Details: " + details;

            LogMessage(LogLevel.UserAction, component, fullMessage);
        }

        #endregion

        #region Core Logging Logic

        /// <summary>
        /// Runs on the caller's thread, so the timestamp and thread id record when and where the
        /// call was made, not when the writer thread handled it.
        /// </summary>
        private static void LogMessage(LogLevel level, string component, string message)
        {
            try
            {
                bool messageSanitized;
                string safeMessage = SanitizeMessage(message, out messageSanitized);
                // The component gets the same line-break replacement, so neither field can split
                // one entry across several file lines.
                string safeComponent = SanitizeMessage(component, out _);

                if (messageSanitized)
                {
                    safeMessage += " [KHV-901]";
                }

                var entry = new LogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = level,
                    Component = safeComponent,
                    Message = safeMessage,
                    ThreadId = Thread.CurrentThread.ManagedThreadId
                };

                // After CompleteAdding has run at shutdown, TryAdd throws instead of returning
                // false, and the catch below prints the raw message to the console.
                if (!LogQueue.TryAdd(entry))
                {
                    Console.WriteLine("[LoggingService] Log queue full, dropping message");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LoggingService] Failed to log message: " + ex.Message);
                // This fallback prints the unsanitized message, which may span several console
                // lines.
                Console.WriteLine(string.Format("[{0}] {1}: {2}", level, component, message));
            }
        }

        /// <summary>
        /// Blocks until one entry is available, then takes whatever else is already queued without
        /// waiting, and flushes once per batch rather than once per entry.
        /// </summary>
        private static void ProcessQueue()
        {
            try
            {
                // The enumeration ends only after CompleteAdding has run and the queue is empty,
                // which lets the finally block close the file at shutdown.
                foreach (LogEntry queued in LogQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        WriteToFile(queued);
                        WriteToConsole(queued);

                        LogEntry more;
                        while (LogQueue.TryTake(out more))
                        {
                            WriteToFile(more);
                            WriteToConsole(more);
                        }

                        // AutoFlush is off, so entries reach the disk only here or when the writer
                        // is closed.
                        _writer?.Flush();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[LoggingService] Writer thread error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LoggingService] Writer thread terminated: " + ex.Message);
            }
            finally
            {
                CloseWriter();
            }
        }

        private static void WriteToFile(LogEntry entry)
        {
            try
            {
                string logPath = Path.Combine(LogDirectory, CurrentLogFileName);
                string logMessage = FormatLogEntry(entry);

                // Reopens when no file is open or the date has changed; after a failed open
                // _writer stays null, and the next entry tries again.
                if (_writer == null || _currentLogPath != logPath)
                {
                    OpenWriter(logPath);
                }

                if (_writer == null)
                {
                    // Without a file, ProcessQueue still writes the entry to the console.
                    return;
                }

                _writer.WriteLine(logMessage);
                // Counted from the formatted text rather than the stream position, which buffering
                // would understate; e.g. a 98-byte line plus CRLF adds 100.
                _bytesWritten += Encoding.UTF8.GetByteCount(logMessage) + NewLineByteCount;

                // The increment runs before the modulo, so the test uses the updated count.
                if (++_writeCount % SizeCheckInterval == 0 && _bytesWritten > MaxLogSizeBytes)
                {
                    RotateLogFile(logPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LoggingService] Failed to write to log file: " + ex.Message);
            }
        }

        /// <summary>
        /// CloseWriter runs first so the previous file is flushed and released before switching.
        /// </summary>
        private static void OpenWriter(string logPath)
        {
            try
            {
                CloseWriter();

                // FileShare.ReadWrite lets other processes read the file while it is open. The
                // encoding writes no byte order mark, so appending to an existing file adds none
                // in the middle.
                _writer = new StreamWriter(
                    new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                    new UTF8Encoding(false))
                {
                    AutoFlush = false
                };
                _currentLogPath = logPath;

                try
                {
                    _bytesWritten = new FileInfo(logPath).Length;
                }
                catch
                {
                    _bytesWritten = 0;
                }
            }
            catch (Exception ex)
            {
                // Clearing both fields makes the next WriteToFile try to open the file again.
                _writer = null;
                _currentLogPath = null;
                Console.WriteLine("[LoggingService] Failed to open log file: " + ex.Message);
            }
        }

        /// <summary>
        /// Flush and dispose errors are swallowed and the state is cleared anyway, so a broken
        /// writer is never used again.
        /// </summary>
        private static void CloseWriter()
        {
            try
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch
            {
            }

            _writer = null;
            _currentLogPath = null;
            _bytesWritten = 0;
        }

        private static void Shutdown()
        {
            try
            {
                LogQueue.CompleteAdding();
                // Waits at most two seconds; entries still queued after that may never be written,
                // because the background thread ends with the process.
                WriterThread?.Join(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The previous color is restored in finally, so a failed write does not leave the console
        /// recolored.
        /// </summary>
        private static void WriteToConsole(LogEntry entry)
        {
            ConsoleColor color = GetConsoleColor(entry.Level);
            ConsoleColor previousColor = Console.ForegroundColor;

            try
            {
                Console.ForegroundColor = color;
                Console.WriteLine(FormatLogEntry(entry));
            }
            finally
            {
                Console.ForegroundColor = previousColor;
            }
        }

        /// <summary>
        /// Replaces CR and LF each with a space, so "a\r\nb" becomes "a  b"; null becomes empty.
        /// </summary>
        private static string SanitizeMessage(string message, out bool sanitized)
        {
            sanitized = false;
            return (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Produces "[timestamp with milliseconds] [LEVEL] [component] [T&lt;thread id&gt;]
        /// message", with the level upper-cased, e.g. Warning becomes WARNING.
        /// </summary>
        private static string FormatLogEntry(LogEntry entry)
        {
            return string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] ", entry.Timestamp) +
                   "[" + entry.Level.ToString().ToUpperInvariant() + "] " +
                   "[" + entry.Component + "] " +
                   string.Format("[T{0}] ", entry.ThreadId) +
                   entry.Message;
        }

        private static ConsoleColor GetConsoleColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error:
                    return ConsoleColor.Red;
                case LogLevel.Warning:
                    return ConsoleColor.Yellow;
                case LogLevel.Security:
                    return ConsoleColor.Magenta;
                case LogLevel.Performance:
                    return ConsoleColor.Cyan;
                case LogLevel.UserAction:
                    return ConsoleColor.Green;
                case LogLevel.Debug:
                    return ConsoleColor.Gray;
                // Levels without a case, such as Info, are shown in white.
                default:
                    return ConsoleColor.White;
            }
        }

        /// <summary>
        /// After the move, the next entry finds _writer null and opens a fresh file under the same
        /// day's name.
        /// </summary>
        private static void RotateLogFile(string currentLogPath)
        {
            try
            {
                CloseWriter();

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // Example: peldano_2024-01-05.log becomes
                // peldano_2024-01-05_2024-01-05_14-30-00.log; Replace acts on every ".log" in the
                // full path.
                string rotatedPath = currentLogPath.Replace(".log", "_" + timestamp + ".log");

                // If the move fails, the catch only reports it; the next entry reopens the same
                // file, _bytesWritten is seeded from its length again, and rotation is tried again
                // at the next 200-write check.
                File.Move(currentLogPath, rotatedPath);

                // Eski log dosyalarını temizle (yalnız son 7 gün tutulur)
                CleanupOldLogs();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LoggingService] Failed to rotate log file: " + ex.Message);
            }
        }

        /// <summary>
        /// Age is judged by file creation time, not by the date in the name, and the pattern
        /// matches rotated files too.
        /// </summary>
        private static void CleanupOldLogs()
        {
            try
            {
                string[] logFiles = Directory.GetFiles(LogDirectory, "peldano_*.log");
                DateTime cutoffDate = DateTime.Now.AddDays(-7);

                foreach (string file in logFiles)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LoggingService] Failed to cleanup old logs: " + ex.Message);
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// The path is computed, not tracked, so the file exists only once something has been
        /// written on that day.
        /// </summary>
        public static string GetCurrentLogPath()
        {
            return Path.Combine(LogDirectory, CurrentLogFileName);
        }

        /// <summary>
        /// Returns an empty array when the directory is missing or cannot be listed.
        /// </summary>
        public static string[] GetLogFiles()
        {
            try
            {
                return Directory.GetFiles(LogDirectory, "peldano_*.log");
            }
            catch
            {
                return new string[0];
            }
        }

        #endregion
    }

    /// <summary>
    /// Plain data passed from the logging caller to the writer thread; LogMessage fills it once and
    /// the writer only reads it.
    /// </summary>
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Component { get; set; }
        public string Message { get; set; }
        public int ThreadId { get; set; }
    }
}
