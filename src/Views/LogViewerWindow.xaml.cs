/*
 * Shows the application's log in a window: it picks the most recently written file from
 * LoggingService, parses its lines on a worker thread into LogDisplayEntry objects, and keeps them
 * all in allLogEntries. ApplyFilters builds the list the user sees from allLogEntries and the
 * level check boxes, and binds it to LogListView. Filter_Changed keeps the "all" box and the five
 * level boxes from being checked together before refiltering. Export writes whatever list is
 * currently bound, and cleanup deletes week-old files and then reloads. Loading starts on Loaded
 * and runs again on refresh and after cleanup.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SolleTec.Controls;
using SolleTec.Localization;
using SolleTec.Services;

#pragma warning disable 1591

namespace SolleTec.Views
{
    /// <summary>
    /// Log Viewer Window
    /// </summary>
    public partial class LogViewerWindow : Window
    {
        /// <summary>
        /// Path of the file chosen by the last load that found one; stays null until a load gets
        /// past the empty-folder check.
        /// </summary>
        private string currentLogFile = null;
        /// <summary>
        /// Every parsed entry of the current file, in file order; the bound list is always a
        /// filtered copy built from this, never this list itself.
        /// </summary>
        private System.Collections.Generic.List<LogDisplayEntry> allLogEntries = new System.Collections.Generic.List<LogDisplayEntry>();
        /// <summary>
        /// Loading is deferred to the Loaded event so the named controls exist and the window is on
        /// screen before the file is read.
        /// </summary>
        public LogViewerWindow()
        {
            this.InitializeComponent();
            this.Loaded += LogViewerWindow_Loaded;
            
            this.StateChanged += LogViewerWindow_StateChanged;
        }

        private void LogViewerWindow_StateChanged(object sender, EventArgs e)
        {
        }

        private void LogViewerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The task is discarded because LoadLogsAsync catches and reports its own exceptions.
            _ = LoadLogsAsync();
        }

        /// <summary>
        /// Runs on the UI thread except for the file read and parse, which goes to the thread pool;
        /// labels are set only before and after that await.
        /// </summary>
        private async System.Threading.Tasks.Task LoadLogsAsync()
        {
            try
            {
                // Controls will be visible after InitializeComponent
                if (lblStatus == null || lblLogCount == null || LogListView == null)
                {
                    // Controls not loaded yet, skip
                    return;
                }

                lblStatus.Text = Localizer.Get("LogViewerStatusLoading");
                // Emptied before the early returns below, so when no file is found a later filter
                // change binds an empty list rather than the previous file's entries.
                allLogEntries.Clear();
                
                // Get all log files
                var logFiles = LoggingService.GetLogFiles();
                
                // No log files: the status and count labels say so and the list view is left as it
                // was.
                if (logFiles == null || logFiles.Length == 0)
                {
                    lblStatus.Text = Localizer.Get("LogViewerStatusNoLogFiles");
                    lblLogCount.Text = Localizer.Get("LogViewerNoLogsLabel");
                    return;
                }
                
                // Get the most recent log file
                currentLogFile = logFiles.OrderByDescending(f => System.IO.File.GetLastWriteTime(f)).FirstOrDefault();
                
                // Guards against the chosen file vanishing between the listing and this check; the
                // read below can still fail and ends in the catch block.
                if (string.IsNullOrEmpty(currentLogFile) || !System.IO.File.Exists(currentLogFile))
                {
                    lblStatus.Text = Localizer.Get("LogViewerStatusLogFileNotFound");
                    return;
                }
                
                // Load log entries asynchronously
                var logFileToParse = currentLogFile;
                var parsedEntries = await System.Threading.Tasks.Task.Run(() => {
                    var list = new System.Collections.Generic.List<LogDisplayEntry>();
                    var lines = System.IO.File.ReadAllLines(logFileToParse);

                    // Five groups: three bracketed fields, a bracketed thread id after a literal
                    // T, then the rest of the line. For "[a] [INFO] [Startup] [T7] Ready" the
                    // groups are a, INFO, Startup, 7 and Ready. Lines lacking this shape are
                    // dropped, not appended to the previous entry.
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(
                        @"\[([^\]]+)\]\s*\[([^\]]+)\]\s*\[([^\]]+)\]\s*\[T(\d+)\]\s*(.*)");
                    
                    foreach (var line in lines)
                    {
                        var match = regex.Match(line);
                        if (match.Success)
                        {
                            list.Add(new LogDisplayEntry
                            {
                                Timestamp = match.Groups[1].Value,
                                Level = match.Groups[2].Value,
                                Component = match.Groups[3].Value,
                                ThreadId = match.Groups[4].Value,
                                Message = match.Groups[5].Value
                            });
                        }
                    }
                    return list;
                }).ConfigureAwait(true);

                // Cleared again on the UI thread after the read, so entries added by another load
                // that finished while this one was parsing are not kept alongside these.
                allLogEntries.Clear();
                allLogEntries.AddRange(parsedEntries);

                // Count and total show the same number here; the filtered count goes to
                // lblFiltered in ApplyFilters.
                lblLogCount.Text = Localizer.Format("LogViewerLogCountFormat", allLogEntries.Count);
                lblLogFile.Text = Localizer.Format("LogViewerLogFileFormat", System.IO.Path.GetFileName(currentLogFile));
                lblTotalLogs.Text = Localizer.Format("LogViewerTotalFormat", allLogEntries.Count);
                
                // Apply filters
                ApplyFilters();
                
                lblStatus.Text = Localizer.Get("LogViewerStatusReady");
            }
            catch (Exception ex)
            {
                if (lblStatus != null)
                    lblStatus.Text = Localizer.Format("LogViewerStatusErrorLoadingFormat", ex.Message);
                LoggingService.LogError("Failed to load logs in viewer", "LogViewerWindow", ex);
                MessageBoxService.ShowError(Localizer.Format("LogViewerErrorLoadingMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        private void ApplyFilters()
        {
            try
            {
                if (chkShowAll == null || chkShowInfo == null || chkShowWarning == null || 
                    chkShowError == null || chkShowSecurity == null || chkShowPerformance == null ||
                    LogListView == null || lblFiltered == null)
                    return; // Controls not ready
                
                // With "all" checked, the filter below is skipped and every entry passes.
                var filteredEntries = allLogEntries.AsEnumerable();
                
                // Apply filter
                if (!chkShowAll.IsChecked.GetValueOrDefault())
                {
                    // Level matching is a case-sensitive substring test, so a level such as
                    // "SECURITY_AUDIT" counts as SECURITY. If "all" is off and no level box is
                    // checked, nothing passes and the view is empty.
                    filteredEntries = filteredEntries.Where(entry => 
                        (chkShowInfo.IsChecked.GetValueOrDefault() && entry.Level.Contains("INFO")) ||
                        (chkShowWarning.IsChecked.GetValueOrDefault() && entry.Level.Contains("WARNING")) ||
                        (chkShowError.IsChecked.GetValueOrDefault() && entry.Level.Contains("ERROR")) ||
                        (chkShowSecurity.IsChecked.GetValueOrDefault() && entry.Level.Contains("SECURITY")) ||
                        (chkShowPerformance.IsChecked.GetValueOrDefault() && entry.Level.Contains("PERFORMANCE")));
                }
                
                // Materialised into a List because Export_Click reads ItemsSource back and only
                // accepts a List of LogDisplayEntry.
                var filteredList = filteredEntries.ToList();
                
                // Update UI
                LogListView.ItemsSource = filteredList;
                lblFiltered.Text = Localizer.Format("LogViewerShowingFormat", filteredList.Count);
                
                // Scroll to bottom
                if (LogListView.Items.Count > 0)
                {
                    // Entries keep file order, so the last item is the newest line of the file.
                    LogListView.ScrollIntoView(LogListView.Items[LogListView.Items.Count - 1]);
                }
            }
            catch (Exception ex)
            {
                if (lblStatus != null)
                    lblStatus.Text = Localizer.Format("LogViewerFilterErrorFormat", ex.Message);
                LoggingService.LogError($"ApplyFilters error: {ex.Message}", "LogViewerWindow");
            }
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                // Controls will be available after InitializeComponent
                if (chkShowAll == null || chkShowInfo == null || chkShowWarning == null || 
                    chkShowError == null || chkShowSecurity == null || chkShowPerformance == null)
                    return;
                
                // Checking "all" clears the five level boxes. Unchecking "all" falls through to
                // ApplyFilters unchanged, which then shows whatever level boxes are set, possibly
                // none.
                if (sender == chkShowAll && chkShowAll.IsChecked.GetValueOrDefault())
                {
                    chkShowInfo.IsChecked = false;
                    chkShowWarning.IsChecked = false;
                    chkShowError.IsChecked = false;
                    chkShowSecurity.IsChecked = false;
                    chkShowPerformance.IsChecked = false;
                }
                else if (sender != chkShowAll)
                {
                    // A level box changed. If at least one is checked, "all" is turned off. If the
                    // user just cleared the last one, "all" is turned back on so the view is not
                    // left empty.
                    bool anyChecked = chkShowInfo.IsChecked.GetValueOrDefault() || 
                                     chkShowWarning.IsChecked.GetValueOrDefault() || 
                                     chkShowError.IsChecked.GetValueOrDefault() ||
                                     chkShowSecurity.IsChecked.GetValueOrDefault() || 
                                     chkShowPerformance.IsChecked.GetValueOrDefault();
                    
                    if (anyChecked)
                    {
                        chkShowAll.IsChecked = false;
                    }
                    else if (!anyChecked && !chkShowAll.IsChecked.GetValueOrDefault())
                    {
                        // If no filters are checked, default to showing All.
                        chkShowAll.IsChecked = true;
                    }
                }
                
                ApplyFilters();
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("LogViewerFilterErrorFormat", ex.Message);
                LoggingService.LogError($"Filter_Changed error: {ex.Message}", "LogViewerWindow");
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadLogsAsync();
            LoggingService.LogUserAction("Refreshed log viewer", "LogViewerWindow");
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested file name uses hyphens in the time because colons are not allowed
                // in Windows file names.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Localizer.Get("LogViewerExportDialogTitle"),
                    Filter = Localizer.Get("LogViewerExportDialogFilter"),
                    DefaultExt = "txt",
                    FileName = $"PeldanoLogs_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt"
                };

                if (dialog.ShowDialog() == true)
                {
                    // Exports exactly what the view shows after filtering. If no filter has been
                    // applied since the window opened, ItemsSource is null and the info message is
                    // shown instead.
                    var logsToExport = LogListView.ItemsSource as System.Collections.Generic.List<LogDisplayEntry>;
                    if (logsToExport == null || !logsToExport.Any())
                    {
                        MessageBoxService.ShowInfo(Localizer.Get("LogViewerNoLogsToExportMessage"), Localizer.Get("CommonExportTitle"));
                        return;
                    }

                    using (var writer = new System.IO.StreamWriter(dialog.FileName))
                    {
                        // Header block of title, export time, entry count and an 80-character '='
                        // rule, followed by one entry per group: the bracketed fields, the message
                        // indented two spaces, then a blank line.
                        writer.WriteLine(Localizer.Get("LogViewerExportHeader"));
                        writer.WriteLine(Localizer.Format("LogViewerExportedAtFormat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                        writer.WriteLine(Localizer.Format("LogViewerExportTotalFormat", logsToExport.Count));
                        writer.WriteLine("".PadRight(80, '='));
                        writer.WriteLine();

                        foreach (var log in logsToExport)
                        {
                            // The T prefix is added back because ThreadId holds only the digits
                            // captured by the regex.
                            writer.WriteLine($"[{log.Timestamp}] [{log.Level}] [{log.Component}] [T{log.ThreadId}]");
                            writer.WriteLine($"  {log.Message}");
                            writer.WriteLine();
                        }
                    }

                    lblStatus.Text = Localizer.Format("LogViewerExportStatusFormat", logsToExport.Count, System.IO.Path.GetFileName(dialog.FileName));
                    LoggingService.LogUserAction($"Exported logs to {dialog.FileName}", "LogViewerWindow");
                    MessageBoxService.ShowInfo(Localizer.Format("LogViewerExportSuccessMessage", logsToExport.Count), Localizer.Get("LogViewerExportCompleteTitle"));
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("LogViewerExportFailedStatusFormat", ex.Message);
                LoggingService.LogError("Failed to export logs", "LogViewerWindow", ex);
                MessageBoxService.ShowError(Localizer.Format("LogViewerExportFailedMessage", ex.Message), Localizer.Get("LogViewerExportErrorTitle"));
            }
        }

        private void ClearOldLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBoxService.ShowConfirmation(Localizer.Get("LogViewerCleanupConfirmMessage"), Localizer.Get("LogViewerCleanupConfirmTitle")))
                {
                    var logFiles = LoggingService.GetLogFiles();
                    // Age is measured from each file's creation time, not its last write. A file
                    // created eight days ago is deleted even if it was written to today.
                    var cutoffDate = DateTime.Now.AddDays(-7);
                    int deleted = 0;
                    
                    foreach (var logFile in logFiles)
                    {
                        var fileInfo = new System.IO.FileInfo(logFile);
                        if (fileInfo.CreationTime < cutoffDate)
                        {
                            // If a delete throws, files already deleted stay deleted, the count is
                            // not reported, and the catch block shows the error instead.
                            System.IO.File.Delete(logFile);
                            deleted++;
                        }
                    }

                    lblStatus.Text = Localizer.Format("LogViewerCleanupStatusFormat", deleted);
                    LoggingService.LogUserAction($"Cleared {deleted} old log files", "LogViewerWindow");
                    MessageBoxService.ShowInfo(Localizer.Format("LogViewerCleanupCompleteMessage", deleted), Localizer.Get("LogViewerCleanupCompleteTitle"));
                    
                    // Reloads afterwards because the file shown may have been among those deleted.
                    _ = LoadLogsAsync();
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("LogViewerCleanupFailedStatusFormat", ex.Message);
                LoggingService.LogError("Failed to clear old logs", "LogViewerWindow", ex);
                MessageBoxService.ShowError(Localizer.Format("LogViewerCleanupFailedMessage", ex.Message), Localizer.Get("LogViewerCleanupErrorTitle"));
            }
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the current log path is null, GetDirectoryName returns null and
                // Directory.Exists(null) is false, so the warning branch handles it.
                var folderPath = System.IO.Path.GetDirectoryName(LoggingService.GetCurrentLogPath());
                if (System.IO.Directory.Exists(folderPath))
                {
                    System.Diagnostics.Process.Start("explorer.exe", folderPath);
                    LoggingService.LogUserAction("Opened log folder in explorer", "LogViewerWindow");
                }
                else
                {
                    MessageBoxService.ShowWarning(Localizer.Get("LogViewerLogDirectoryNotFound"), Localizer.Get("CommonErrorTitle"));
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("LogViewerOpenFolderFailedStatusFormat", ex.Message);
                LoggingService.LogError("Failed to open log folder", "LogViewerWindow", ex);
                MessageBoxService.ShowError(Localizer.Format("LogViewerOpenFolderFailedMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the check guards the call for any
            // other button state.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }

    /// <summary>
    /// Log display entry
    /// </summary>
    public class LogDisplayEntry
    {
        /// <summary>
        /// Kept as raw text from the log line, so nothing here parses or sorts by time.
        /// </summary>
        public string Timestamp { get; set; }
        public string Level { get; set; }
        public string Component { get; set; }
        /// <summary>
        /// Digits only; the literal T from the log line is not part of the captured group.
        /// </summary>
        public string ThreadId { get; set; }
        public string Message { get; set; }
    }
}
