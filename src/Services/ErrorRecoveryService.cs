/*
 * Keeps a process-wide crash and error record, and turns caught exceptions into logging, small
 * recovery steps and persisted counters. A fatal failure goes through HandleCrash, which writes a
 * timestamped JSON crash report, bumps the crash counters and saves them. Ordinary failures go
 * through HandleError, directly or via the ExecuteWithRecovery wrappers, which pick a handler by
 * exception type. The RecoveryState object is loaded once when the singleton is built, and every
 * later change is written back to the same JSON file. IsRecoverableState reads those counters to
 * decide whether crashes are too frequent, and the report folder is counted and pruned by
 * file-name pattern.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SolleTec.Base;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    public class ErrorRecoveryService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode runs the private constructor once, on
        /// the first access to Instance, so directory creation and state loading happen then and
        /// not when the type loads.
        /// </summary>
        private static readonly Lazy<ErrorRecoveryService> LazyInstance = 
            new Lazy<ErrorRecoveryService>(() => new ErrorRecoveryService());

        public static ErrorRecoveryService Instance => LazyInstance.Value;

        private readonly string _recoveryStatePath;
        private readonly string _crashReportPath;
        /// <summary>
        /// Shared in-memory copy of the persisted counters; it is never null after construction,
        /// because every branch of LoadRecoveryState assigns it.
        /// </summary>
        private RecoveryState _currentState;

        private ErrorRecoveryService()
        {
            _recoveryStatePath = AppPaths.ResolveDataFilePath("recovery_state.json");
            _crashReportPath = AppPaths.ResolveDataDirectoryPath("crash_reports");

            // The directory is created before any report is written; a failure here is only
            // logged, and each later report write then fails inside SaveCrashReport's own catch.
            EnsureDirectoriesExist();
            LoadRecoveryState();
        }

        private void EnsureDirectoriesExist()
        {
            try
            {
                if (!Directory.Exists(_crashReportPath))
                {
                    Directory.CreateDirectory(_crashReportPath);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to create crash report directory", "ErrorRecovery", ex);
            }
        }

        private void LoadRecoveryState()
        {
            try
            {
                if (File.Exists(_recoveryStatePath))
                {
                    var json = File.ReadAllText(_recoveryStatePath);
                    // JSON that is the literal null deserializes to null, so the ?? keeps
                    // _currentState non-null; read or parse exceptions reach the catch, which also
                    // starts from zeroed counters.
                    _currentState = JsonConvert.DeserializeObject<RecoveryState>(json) ?? new RecoveryState();
                }
                else
                {
                    _currentState = new RecoveryState();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load recovery state", "ErrorRecovery", ex);
                _currentState = new RecoveryState();
            }
        }

        /// <summary>
        /// Replaces the whole file with indented JSON; errors are logged and swallowed, so the
        /// in-memory counters stay updated even when the disk copy does not.
        /// </summary>
        private void SaveRecoveryState()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_currentState, Formatting.Indented);
                File.WriteAllText(_recoveryStatePath, json);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save recovery state", "ErrorRecovery", ex);
            }
        }

        /// <summary>
        /// Runs in a fixed order: log, crash report file, counters saved, then AttemptRecovery. The
        /// file steps catch their own errors, so a failed report write still lets the counters
        /// update; anything else thrown lands in the outer catch and never reaches the caller.
        /// </summary>
        public void HandleCrash(Exception exception, string context)
        {
            try
            {
                LoggingService.LogError($"Application crash in {context}", "ErrorRecovery", exception);

                var crashReport = new CrashReport
                {
                    Timestamp = DateTime.Now,
                    Context = context,
                    ExceptionType = exception.GetType().Name,
                    Message = exception.Message,
                    StackTrace = exception.StackTrace,
                    InnerException = exception.InnerException?.ToString()
                };

                SaveCrashReport(crashReport);

                _currentState.CrashCount++;
                _currentState.LastCrashTime = DateTime.Now;
                _currentState.LastCrashContext = context;
                SaveRecoveryState();

                AttemptRecovery(context);
            }
            catch (Exception recoveryEx)
            {
                LoggingService.LogError("Critical failure in error recovery", "ErrorRecovery", recoveryEx);
            }
        }

        /// <summary>
        /// Exceptions from action never reach the caller: they are logged, passed to HandleError,
        /// and defaultValue is returned, so a genuine default result looks the same as a failure.
        /// </summary>
        public T ExecuteWithRecovery<T>(Func<T> action, string context, T defaultValue = default)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error in {context}, attempting recovery", "ErrorRecovery", ex);
                HandleError(ex, context);
                return defaultValue;
            }
        }

        /// <summary>
        /// The await sits inside the try, so faults of the awaited task are caught as well as
        /// exceptions thrown before action returns a task.
        /// </summary>
        public async Task<T> ExecuteWithRecoveryAsync<T>(Func<Task<T>> action, string context, T defaultValue = default)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error in {context}, attempting recovery", "ErrorRecovery", ex);
                HandleError(ex, context);
                return defaultValue;
            }
        }

        /// <summary>
        /// Dispatches on the runtime type with is, so subclasses match too, for example
        /// InsufficientMemoryException takes the memory branch. Only the first matching branch
        /// runs; any other type gets a warning and nothing more.
        /// </summary>
        public void HandleError(Exception exception, string context)
        {
            try
            {
                LoggingService.LogError($"Error in {context}", "ErrorRecovery", exception);

                if (exception is FileNotFoundException || exception is DirectoryNotFoundException)
                {
                    RecoverMissingFile(exception, context);
                }
                else if (exception is UnauthorizedAccessException)
                {
                    RecoverPermissionError(exception, context);
                }
                else if (exception is OutOfMemoryException)
                {
                    RecoverMemoryError(exception, context);
                }
                else if (exception is System.Net.WebException || exception is System.Net.Http.HttpRequestException)
                {
                    RecoverNetworkError(exception, context);
                }
                else
                {
                    LoggingService.LogWarning($"No specific recovery for {exception.GetType().Name}", "ErrorRecovery");
                }
            }
            catch (Exception recoveryEx)
            {
                LoggingService.LogError("Error in error handler", "ErrorRecovery", recoveryEx);
            }
        }

        private void RecoverMissingFile(Exception exception, string context)
        {
            LoggingService.LogWarning($"Attempting to recover from missing file: {context}", "ErrorRecovery");

            try
            {
                // The exception message is used as the path text, so matching depends on message
                // wording and display language. Settings are reset only when the missing file is
                // the settings file itself.
                var missingPath = exception.Message;

                if (missingPath.Contains("rules") || missingPath.Contains("malware"))
                {
                    LoggingService.LogWarning("Kural dizini eksik - tarama sinirli olabilir", "ErrorRecovery");
                }
                else if (string.Equals((exception as FileNotFoundException)?.FileName, SettingsService.SettingsFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    LoggingService.LogWarning("Settings file missing - using defaults", "ErrorRecovery");
                    SettingsManager.ResetToDefaults();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to recover from missing file", "ErrorRecovery", ex);
            }
        }

        private void RecoverPermissionError(Exception exception, string context)
        {
            // No corrective step is taken for access errors; only a warning and a user-action log
            // entry are written.
            LoggingService.LogWarning($"Permission error in {context} - may need admin rights", "ErrorRecovery");

            LoggingService.LogUserAction("Permission denied - consider running as administrator", 
                "ErrorRecovery", "UserAction");
        }

        private void RecoverMemoryError(Exception exception, string context)
        {
            LoggingService.LogError($"Out of memory in {context}", "ErrorRecovery", exception);

            try
            {
                // Collect, wait for finalizers, then collect again, so objects freed by finalizers
                // during the first pass can be reclaimed by the second.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                LoggingService.LogInfo("Forced garbage collection to free memory", "ErrorRecovery");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to force GC", "ErrorRecovery", ex);
            }
        }

        private void RecoverNetworkError(Exception exception, string context)
        {
            LoggingService.LogWarning($"Network error in {context} - will retry later", "ErrorRecovery");

            // Only the counter changes and nothing is retried here; the new value is saved at once
            // and later reported by GetStatistics.
            _currentState.NetworkErrorCount++;
            SaveRecoveryState();
        }

        /// <summary>
        /// Matches by ordinal, case-sensitive substring and only logs. The first match wins, so a
        /// context such as RealTimeScan takes the Scan branch.
        /// </summary>
        private void AttemptRecovery(string context)
        {
            LoggingService.LogInfo($"Attempting recovery for context: {context}", "ErrorRecovery");

            if (context.Contains("Scan"))
            {
                LoggingService.LogInfo("Resetting scan subsystem", "ErrorRecovery");
            }
            else if (context.Contains("RealTime"))
            {
                LoggingService.LogInfo("Restarting real-time protection", "ErrorRecovery");
            }
            else if (context.Contains("Update"))
            {
                LoggingService.LogInfo("Update process failed - will retry later", "ErrorRecovery");
            }
        }

        private void SaveCrashReport(CrashReport report)
        {
            try
            {
                // The crash_ prefix and .json extension match the crash_*.json pattern that
                // GetCrashReportCount and ClearOldCrashReports search for; the yyyyMMdd_HHmmss
                // local-time stamp makes names sort in time order.
                var filename = $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                var filepath = Path.Combine(_crashReportPath, filename);

                var json = JsonConvert.SerializeObject(report, Formatting.Indented);
                File.WriteAllText(filepath, json);

                LoggingService.LogInfo($"Crash report saved: {filename}", "ErrorRecovery");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save crash report", "ErrorRecovery", ex);
            }
        }

        /// <summary>
        /// Combines in-memory counters with a live count of files on disk, so CrashReportsAvailable
        /// can differ from TotalCrashes after pruning or a failed report write.
        /// </summary>
        public RecoveryStatistics GetStatistics()
        {
            return new RecoveryStatistics
            {
                TotalCrashes = _currentState.CrashCount,
                LastCrashTime = _currentState.LastCrashTime,
                LastCrashContext = _currentState.LastCrashContext,
                NetworkErrorCount = _currentState.NetworkErrorCount,
                CrashReportsAvailable = GetCrashReportCount()
            };
        }

        /// <summary>
        /// Gives 0 when the folder is missing or enumeration throws; the empty catch means this
        /// method never throws.
        /// </summary>
        private int GetCrashReportCount()
        {
            try
            {
                if (Directory.Exists(_crashReportPath))
                {
                    return Directory.GetFiles(_crashReportPath, "crash_*.json").Length;
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Deletes reports whose file creation time is before now minus daysToKeep; with the
        /// default of 30, a report created 31 days ago is removed and one from 29 days ago stays.
        /// The first error stops the loop, so the remaining files are left, and it is logged.
        /// </summary>
        public void ClearOldCrashReports(int daysToKeep = 30)
        {
            try
            {
                if (!Directory.Exists(_crashReportPath))
                    return;

                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                var files = Directory.GetFiles(_crashReportPath, "crash_*.json");

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        File.Delete(file);
                        LoggingService.LogInfo($"Deleted old crash report: {fileInfo.Name}", "ErrorRecovery");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to clear old crash reports", "ErrorRecovery", ex);
            }
        }

        /// <summary>
        /// Can write the state file even though it is a check. A last crash more than 30 minutes
        /// old first resets the counter to 0 and saves it. After that, more than 5 crashes with the
        /// last one under 5 minutes ago gives false. Example: 6 crashes with the last 3 minutes ago
        /// gives false; 10 minutes ago gives true; 40 minutes ago resets to 0 and gives true.
        /// </summary>
        public bool IsRecoverableState()
        {
            if (_currentState.CrashCount > 0)
            {
                var timeSinceCrash = DateTime.Now - _currentState.LastCrashTime;
                if (timeSinceCrash.TotalMinutes > 30)
                {
                    _currentState.CrashCount = 0;
                    SaveRecoveryState();
                }
            }

            if (_currentState.CrashCount > 5)
            {
                var timeSinceLastCrash = DateTime.Now - _currentState.LastCrashTime;
                if (timeSinceLastCrash.TotalMinutes < 5)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Shape of recovery_state.json. LastCrashTime stays DateTime.MinValue until the first crash,
    /// and IsRecoverableState reads it only when CrashCount is above 0.
    /// </summary>
    public class RecoveryState
    {
        public int CrashCount { get; set; }
        public DateTime LastCrashTime { get; set; }
        public string LastCrashContext { get; set; }
        public int NetworkErrorCount { get; set; }
    }

    /// <summary>
    /// Content of one crash_*.json file; InnerException holds the inner exception's full ToString
    /// text, including its own stack, or null when there is none.
    /// </summary>
    public class CrashReport
    {
        public DateTime Timestamp { get; set; }
        public string Context { get; set; }
        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string InnerException { get; set; }
    }

    public class RecoveryStatistics
    {
        public int TotalCrashes { get; set; }
        public DateTime LastCrashTime { get; set; }
        public string LastCrashContext { get; set; }
        public int NetworkErrorCount { get; set; }
        public int CrashReportsAvailable { get; set; }
    }
}
