/*
 * Shows the files held in quarantine and lets the user restore them, delete some of them, or
 * delete all of them. LoadQuarantineEntriesAsync fetches the records from QuarantineService on a
 * worker thread and turns each one into a QuarantineEntry for display. It fills allEntries and
 * binds a copy sorted newest first to the list view. Restore, delete and empty each confirm with
 * the user, then do the file work inside Task.Run, resume on the UI thread to report counts, and
 * end by reloading the list. A reload also runs on window load, on Refresh and on every language
 * change, so the labels are rebuilt in the new language.
 */
using SolleTec.Localization;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using SolleTec.Controls;
using SolleTec.Services;

namespace SolleTec.Views
{
    public partial class QuarantineManagerWindow : Window
    {
        /// <summary>
        /// Holds the entries from the latest load, in service order. The list view is bound to a
        /// sorted copy of this list, except in the empty case. Emptying the quarantine iterates
        /// this list, and the load clears it before it awaits.
        /// </summary>
        private List<QuarantineEntry> allEntries = new List<QuarantineEntry>();
        /// <summary>
        /// Generation counter for loads. Each load takes the incremented value, and after its await
        /// it gives up if a newer load has started since. This way only the last of several
        /// overlapping reloads writes to the UI.
        /// </summary>
        private int loadVersion;

        public QuarantineManagerWindow()
        {
            InitializeComponent();
            // The language subscription is made in Loaded, not here, so that it pairs with the
            // removal in Unloaded.
            Loaded += QuarantineManagerWindow_Loaded;
            StateChanged += QuarantineManagerWindow_StateChanged;
            Unloaded += QuarantineManagerWindow_Unloaded;
        }

        private void QuarantineManagerWindow_StateChanged(object sender, EventArgs e)
        {
        }

        private void QuarantineManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged += OnLanguageChanged;
            _ = LoadQuarantineEntriesAsync();
        }

        private void QuarantineManagerWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler stops language changes from reloading a window that has left
            // the visual tree.
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Marshals the reload onto this window's dispatcher, because the load writes to
            // controls whatever thread raised the event. The task is discarded, and the load
            // handles its own errors.
            Dispatcher.Invoke(() => _ = LoadQuarantineEntriesAsync());
        }

        /// <summary>
        /// Runs on the UI thread apart from the service call. Any exception, including one from the
        /// service, is shown in the status bar and in an error box instead of being thrown.
        /// </summary>
        private async Task LoadQuarantineEntriesAsync()
        {
            try
            {
                // Taken before the first await. If a later load starts during the await below, it
                // bumps the counter, and this one returns at the version check without touching
                // the labels.
                var version = ++loadVersion;
                lblStatus.Text = Localizer.Get("QuarantineStatusLoading");
                allEntries.Clear();

                // ConfigureAwait(true) resumes on the UI thread, which the control updates after
                // this point require.
                var quarantineFiles = await Task.Run(() => QuarantineService.GetAllQuarantinedFiles()).ConfigureAwait(true);
                if (version != loadVersion)
                    return;

                if (!quarantineFiles.Any())
                {
                    lblStatus.Text = Localizer.Get("QuarantineStatusEmpty");
                    lblTotalFiles.Text = "0";
                    lblFooterTotal.Text = "0";
                    lblTotalSize.Text = Localizer.Get("CommonSizeZero");
                    // Binds the list that was just cleared, so any rows from a previous load
                    // disappear.
                    QuarantineListView.ItemsSource = allEntries;
                    emptyStatePanel.Visibility = Visibility.Visible;
                    return;
                }

                long totalSize = 0;

                foreach (var file in quarantineFiles)
                {
                    totalSize += file.FileSize;
                    // Unparseable dates come back as DateTime.MinValue. Such rows sort to the
                    // bottom of the newest-first list and show the raw stored text instead of a
                    // formatted date.
                    var quarantinedUtc = ParseQuarantineDateUtc(file.QuarantinedDate);
                    // A blank path or the literal Unknown (any case) is stored as null. The
                    // restore handler relies on that null to ask the user for a destination
                    // instead of writing to a path that does not exist.
                    var originalPath = string.IsNullOrWhiteSpace(file.OriginalPath)
                        || file.OriginalPath.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                            ? null
                            : file.OriginalPath;
                    allEntries.Add(new QuarantineEntry
                    {
                        FileName = file.OriginalFileName,
                        QuarantinedPath = file.EncryptedFileName,
                        OriginalPath = originalPath,
                        OriginalPathDisplay = originalPath ?? Localizer.Get("CommonUnknown"),
                        QuarantinedDate = FormatQuarantineDate(quarantinedUtc, file.QuarantinedDate),
                        QuarantinedDateUtc = quarantinedUtc,
                        ThreatLevel = file.ThreatLevel,
                        ThreatLevelDisplay = GetThreatLevelDisplay(file.ThreatLevel),
                        Size = GetFormattedSize(file.FileSize),
                        SizeBytes = file.FileSize
                    });
                }

                // A separate sorted list is bound, so allEntries keeps the order returned by the
                // service.
                QuarantineListView.ItemsSource = allEntries
                    .OrderByDescending(e => e.QuarantinedDateUtc)
                    .ToList();

                lblTotalFiles.Text = allEntries.Count.ToString();
                lblFooterTotal.Text = allEntries.Count.ToString();
                lblTotalSize.Text = GetFormattedSize(totalSize);
                lblStatus.Text = Localizer.Get("QuarantineStatusReady");

                emptyStatePanel.Visibility = allEntries.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                LoggingService.LogInfo($"Loaded {allEntries.Count} quarantined files", "QuarantineManager");
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("QuarantineStatusLoadError", ex.Message);
                LoggingService.LogError("Failed to load quarantine", "QuarantineManager", ex);
                Services.MessageBoxService.ShowError(
                    Localizer.Format("QuarantineLoadErrorMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Enables Restore and Delete only while at least one row is selected, and shows the
        /// selection count in the status bar.
        /// </summary>
        private void QuarantineListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var hasSelection = QuarantineListView.SelectedItems.Count > 0;
            btnRestore.IsEnabled = hasSelection;
            btnDelete.IsEnabled = hasSelection;

            if (hasSelection)
            {
                lblStatus.Text = Localizer.Format("QuarantineSelectedCount", QuarantineListView.SelectedItems.Count);
            }
            else
            {
                lblStatus.Text = Localizer.Get("QuarantineStatusReady");
            }
        }

        /// <summary>
        /// Runs in two phases. First, on the UI thread, it works out a target path for each
        /// selected item, asking the user with a save dialog when the original path is unknown.
        /// Then it restores the planned items on a worker thread. Failures from both phases are
        /// added together in one count.
        /// </summary>
        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the selection into a list before any dialog or await, so later selection
                // changes do not affect this operation.
                var selectedItems = QuarantineListView.SelectedItems.Cast<QuarantineEntry>().ToList();

                if (!selectedItems.Any())
                {
                    Services.MessageBoxService.ShowInfo(
                        Localizer.Get("QuarantineRestoreSelectMessage"),
                        Localizer.Get("CommonNoSelectionTitle"));
                    return;
                }

                var result = Services.MessageBoxService.ShowConfirmation(
                    Localizer.Format("QuarantineRestoreConfirmMessage", selectedItems.Count),
                    Localizer.Get("QuarantineRestoreConfirmTitle"));

                if (result)
                {
                    var planned = new List<KeyValuePair<QuarantineEntry, string>>();
                    var failedCount = 0;
                    foreach (var item in selectedItems)
                    {
                        try
                        {
                            string targetPath;
                            // Restores to the original location, creating the parent folder first
                            // if it was removed after quarantining.
                            if (!string.IsNullOrWhiteSpace(item.OriginalPath))
                            {
                                targetPath = item.OriginalPath;
                                string dir = Path.GetDirectoryName(targetPath);
                                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                                    Directory.CreateDirectory(dir);
                            }
                            else
                            {
                                var saveDialog = new SaveFileDialog
                                {
                                    FileName = item.FileName,
                                    Title = Localizer.Get("QuarantineRestoreSelectLocationTitle")
                                };
                                if (saveDialog.ShowDialog() == true)
                                    targetPath = saveDialog.FileName;
                                else
                                {
                                    // A cancelled save dialog counts that item as failed and skips
                                    // it, without stopping the other items.
                                    failedCount++;
                                    continue;
                                }
                            }

                            planned.Add(new KeyValuePair<QuarantineEntry, string>(item, targetPath));
                        }
                        catch (Exception ex)
                        {
                            failedCount++;
                            LoggingService.LogError($"Failed to prepare restore for {item.FileName}", "QuarantineManager", ex);
                        }
                    }

                    btnRestore.IsEnabled = false;
                    btnDelete.IsEnabled = false;
                    lblStatus.Text = Localizer.Get("QuarantineStatusProcessing");
                    try
                    {
                        var (restoredCount, failed) = await Task.Run(() =>
                        {
                            var restored = 0;
                            // Starts from the failures in the planning phase. For example, 3 items
                            // with 1 dialog cancelled and 1 failed RestoreFile call give
                            // restoredCount 1 and failed 2.
                            var f = failedCount;
                            foreach (var p in planned)
                            {
                                try
                                {
                                    // Passes the stored quarantine file name and the chosen
                                    // destination. A result that is not successful, or an
                                    // exception, counts against this item only.
                                    var restoreResult = QuarantineService.RestoreFile(p.Key.QuarantinedPath, p.Value);
                                    if (restoreResult.Success)
                                    {
                                        restored++;
                                        LoggingService.LogSecurity($"Restored and decrypted file: {p.Key.FileName} to {p.Value}", "QuarantineManager");
                                    }
                                    else
                                    {
                                        f++;
                                        LoggingService.LogError($"Failed to restore {p.Key.FileName}: {restoreResult.ErrorMessage}", "QuarantineManager", null);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    f++;
                                    LoggingService.LogError($"Failed to restore {p.Key.FileName}", "QuarantineManager", ex);
                                }
                            }

                            return (restored, f);
                        }).ConfigureAwait(true);

                        lblStatus.Text = Localizer.Format("QuarantineRestoreStatusFormat", restoredCount, failed);
                        Services.MessageBoxService.ShowInfo(
                            Localizer.Format("QuarantineRestoreSummaryMessage", restoredCount, failed),
                            Localizer.Get("QuarantineRestoreCompleteTitle"));
                    }
                    finally
                    {
                        // Re-enabled in finally so that an exception from the worker does not
                        // leave both buttons disabled. The outer catch still reports the
                        // exception.
                        btnRestore.IsEnabled = true;
                        btnDelete.IsEnabled = true;
                    }

                    // Reloads afterwards so restored items drop out of the list if the service no
                    // longer lists them.
                    _ = LoadQuarantineEntriesAsync();
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("QuarantineRestoreStatusError", ex.Message);
                LoggingService.LogError("Restore operation failed", "QuarantineManager", ex);
                Services.MessageBoxService.ShowError(
                    Localizer.Format("QuarantineRestoreErrorMessage", ex.Message),
                    Localizer.Get("QuarantineRestoreErrorTitle"));
            }
        }

        /// <summary>
        /// Permanently deletes the selected quarantined files on a worker thread. It reports the
        /// deleted count in the status bar, and also in an error box when any deletion failed,
        /// otherwise in an info box.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Snapshot of the selection. The worker thread reads only this list, never the
                // live SelectedItems collection.
                var selectedItems = QuarantineListView.SelectedItems.Cast<QuarantineEntry>().ToList();

                if (!selectedItems.Any())
                {
                    Services.MessageBoxService.ShowInfo(
                        Localizer.Get("QuarantineDeleteSelectMessage"),
                        Localizer.Get("CommonNoSelectionTitle"));
                    return;
                }

                var result = Services.MessageBoxService.ShowConfirmation(
                    Localizer.Format("QuarantineDeleteConfirmMessage", selectedItems.Count),
                    Localizer.Get("QuarantineDeleteConfirmTitle"));

                if (result)
                {
                    btnRestore.IsEnabled = false;
                    btnDelete.IsEnabled = false;
                    lblStatus.Text = Localizer.Get("QuarantineStatusProcessing");
                    int deletedCount, failedCount;
                    try
                    {
                        (deletedCount, failedCount) = await Task.Run(() =>
                        {
                            var deleted = 0;
                            var failed = 0;
                            foreach (var item in selectedItems)
                            {
                                try
                                {
                                    // A false return and an exception both count as a failure for
                                    // this item. The loop then moves on to the next item.
                                    if (QuarantineService.DeleteQuarantinedFile(item.QuarantinedPath))
                                    {
                                        deleted++;
                                        LoggingService.LogSecurity($"Permanently deleted quarantined file: {item.FileName}", "QuarantineManager");
                                    }
                                    else
                                    {
                                        failed++;
                                        LoggingService.LogWarning($"Karantinadan silme basarisiz: {item.FileName}", "QuarantineManager");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    failed++;
                                    LoggingService.LogError($"Failed to delete {item.FileName}", "QuarantineManager", ex);
                                }
                            }

                            return (deleted, failed);
                        }).ConfigureAwait(true);
                    }
                    finally
                    {
                        // Re-enabled before the result dialog is shown, even if the worker threw.
                        // In that case deletedCount is never assigned, and control jumps to the
                        // outer catch.
                        btnRestore.IsEnabled = true;
                        btnDelete.IsEnabled = true;
                    }

                    lblStatus.Text = Localizer.Format("QuarantineDeleteStatusFormat", deletedCount);
                    if (failedCount > 0)
                    {
                        Services.MessageBoxService.ShowError(
                            Localizer.Format("QuarantineDeleteFailedFormat", failedCount, deletedCount),
                            Localizer.Get("CommonErrorTitle"));
                    }
                    else
                    {
                        Services.MessageBoxService.ShowInfo(
                            Localizer.Format("QuarantineDeleteCompleteMessage", deletedCount),
                            Localizer.Get("QuarantineDeleteCompleteTitle"));
                    }

                    _ = LoadQuarantineEntriesAsync();
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("QuarantineDeleteStatusError", ex.Message);
                LoggingService.LogError("Delete operation failed", "QuarantineManager", ex);
                Services.MessageBoxService.ShowError(
                    Localizer.Format("QuarantineDeleteErrorMessage", ex.Message),
                    Localizer.Get("QuarantineDeleteErrorTitle"));
            }
        }

        /// <summary>
        /// Deletes every entry from the last load, whatever is selected, after one confirmation. It
        /// follows the same disable, worker, re-enable and reload sequence as Delete_Click.
        /// </summary>
        private async void EmptyQuarantine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks the entries from the last load, not the disk. If no load has completed
                // yet, this reports an empty quarantine.
                if (!allEntries.Any())
                {
                    Services.MessageBoxService.ShowInfo(
                        Localizer.Get("QuarantineAlreadyEmptyMessage"),
                        Localizer.Get("QuarantineAlreadyEmptyTitle"));
                    return;
                }

                var result = Services.MessageBoxService.ShowConfirmation(
                    Localizer.Format("QuarantineEmptyConfirmMessage", allEntries.Count),
                    Localizer.Get("QuarantineEmptyConfirmTitle"));

                if (result)
                {
                    btnRestore.IsEnabled = false;
                    btnDelete.IsEnabled = false;
                    lblStatus.Text = Localizer.Get("QuarantineStatusProcessing");
                    int deletedCount, failedCount;
                    try
                    {
                        // Copies the entries for the worker. A reload started meanwhile on the UI
                        // thread, for example by a language change, clears allEntries and must not
                        // change the collection being enumerated.
                        var snapshot = allEntries.ToList();
                        (deletedCount, failedCount) = await Task.Run(() =>
                        {
                            var deleted = 0;
                            var failed = 0;
                            foreach (var item in snapshot)
                            {
                                try
                                {
                                    if (QuarantineService.DeleteQuarantinedFile(item.QuarantinedPath))
                                        deleted++;
                                    else
                                        failed++;
                                }
                                catch (Exception ex)
                                {
                                    failed++;
                                    LoggingService.LogError($"Failed to delete {item.FileName}", "QuarantineManager", ex);
                                }
                            }

                            return (deleted, failed);
                        }).ConfigureAwait(true);
                    }
                    finally
                    {
                        btnRestore.IsEnabled = true;
                        btnDelete.IsEnabled = true;
                    }

                    lblStatus.Text = Localizer.Format("QuarantineEmptyStatusFormat", deletedCount);
                    // One summary security log for the whole batch. Per-file logging here happens
                    // only for exceptions.
                    LoggingService.LogSecurity($"Emptied quarantine - deleted {deletedCount} files", "QuarantineManager");

                    // A partial failure shows both counts. For example, 5 entries with 1 failing
                    // report 1 failed and 4 deleted.
                    if (failedCount > 0)
                    {
                        Services.MessageBoxService.ShowError(
                            Localizer.Format("QuarantineDeleteFailedFormat", failedCount, deletedCount),
                            Localizer.Get("CommonErrorTitle"));
                    }
                    else
                    {
                        Services.MessageBoxService.ShowInfo(
                            Localizer.Format("QuarantineEmptyCompleteMessage", deletedCount),
                            Localizer.Get("QuarantineEmptyCompleteTitle"));
                    }

                    _ = LoadQuarantineEntriesAsync();
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = Localizer.Format("QuarantineEmptyStatusError", ex.Message);
                LoggingService.LogError("Empty quarantine operation failed", "QuarantineManager", ex);
                Services.MessageBoxService.ShowError(
                    Localizer.Format("QuarantineEmptyErrorMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Starts the reload without awaiting it, so the log line is written before the reload's
        /// own result.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            _ = LoadQuarantineEntriesAsync();
            LoggingService.LogUserAction("Refreshed quarantine list", "QuarantineManager", "UserAction");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is held, so the check guards that call.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Maps the stored level to a localized label, ignoring case and surrounding spaces and
        /// accepting two spellings for each level. A value it does not recognize is shown as
        /// stored, and a blank one as unknown.
        /// </summary>
        private string GetThreatLevelDisplay(string threatLevel)
        {
            if (string.IsNullOrWhiteSpace(threatLevel))
                return Localizer.Get("CommonUnknown");

            return threatLevel.Trim().ToLowerInvariant() switch
            {
                "kritik" or "critical" => Localizer.Get("ThreatLevelCritical"),
                "yuksek" or "high" => Localizer.Get("ThreatLevelHigh"),
                "medium" or "orta" => Localizer.Get("ThreatLevelMedium"),
                "dusuk" or "low" => Localizer.Get("ThreatLevelLow"),
                _ => threatLevel
            };
        }

        private string GetFormattedSize(long bytes)
        {
            return FileSizeFormatter.FormatBytes(bytes);
        }

        /// <summary>
        /// First tries the exact invariant format yyyy-MM-dd HH:mm:ss, then a current-culture
        /// parse. Both treat the text as UTC. DateTime.MinValue is the sentinel for a null or
        /// unparseable value, and the caller and FormatQuarantineDate check for it.
        /// </summary>
        private static DateTime ParseQuarantineDateUtc(string value)
        {
            if (DateTime.TryParseExact(
                    value,
                    "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var parsed))
            {
                return parsed;
            }

            if (DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
            {
                return parsed;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Shows a parsed time in local time with the current culture's short date and time
        /// pattern. For the MinValue sentinel it returns the stored text unchanged, or an empty
        /// string if that is null.
        /// </summary>
        private static string FormatQuarantineDate(DateTime utc, string fallback)
        {
            if (utc == DateTime.MinValue)
                return fallback ?? string.Empty;

            return utc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Display row bound to the list view. It pairs raw values, used for sorting and for the
    /// service calls, with preformatted text for the columns.
    /// </summary>
    public class QuarantineEntry
    {
        public string FileName { get; set; }
        /// <summary>
        /// The encrypted file name from the quarantine record. It is the key passed back to
        /// RestoreFile and DeleteQuarantinedFile.
        /// </summary>
        public string QuarantinedPath { get; set; }
        /// <summary>
        /// Null when the original location is unknown, which makes restore ask for a destination.
        /// OriginalPathDisplay holds the text shown instead.
        /// </summary>
        public string OriginalPath { get; set; }
        public string OriginalPathDisplay { get; set; }
        public string QuarantinedDate { get; set; }
        /// <summary>
        /// UTC sort key for the list, and DateTime.MinValue when the stored date could not be
        /// parsed.
        /// </summary>
        public DateTime QuarantinedDateUtc { get; set; }
        public string ThreatLevel { get; set; }
        public string ThreatLevelDisplay { get; set; }
        public string Size { get; set; }
        public long SizeBytes { get; set; }
    }
}
