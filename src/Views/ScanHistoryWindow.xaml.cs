/*
 * Shows past scans read from a JSON history file, lets the user narrow them by type, status and
 * date range, and opens, exports or clears entries. On load the window sets a 30-day default range
 * and starts LoadScanHistoryAsync, which reads and parses the file on a worker thread, fills
 * allScans newest first and then calls ApplyFilters. ApplyFilters rebuilds filteredScans from
 * allScans and the current control values and binds it to the grid. The filter controls, the
 * clear-filters button and refresh all end up in ApplyFilters. The grid, the details button and
 * the CSV export all read filteredScans.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using SolleTec.Localization;
using SolleTec.Services;
using Microsoft.Win32;
using System.Text;
using System.Windows.Controls;
namespace SolleTec.Views
{
    public partial class ScanHistoryWindow : Window
    {
        /// <summary>
        /// Built under the machine-wide application data folder, so the same file is seen by every
        /// user account on the machine. This window only reads it; deleting it goes through
        /// ScanHistoryService.
        /// </summary>
        private readonly string historyDbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peldano",
            "scan_history.json");

        /// <summary>
        /// Every loaded entry, newest first and without nulls. LoadScanHistoryAsync fills it,
        /// ClearHistory_Click empties it, and ApplyFilters reads it.
        /// </summary>
        private ObservableCollection<ScanHistoryEntry> allScans = new ObservableCollection<ScanHistoryEntry>();
        /// <summary>
        /// The subset shown in the grid and written by the export. ApplyFilters empties and refills
        /// this same instance, so anything bound to it sees the changes.
        /// </summary>
        private ObservableCollection<ScanHistoryEntry> filteredScans = new ObservableCollection<ScanHistoryEntry>();
        public ScanHistoryWindow()
        {
            InitializeComponent();
            // Date defaults and the first load wait for Loaded, which is raised after construction
            // and InitializeComponent.
            this.Loaded += ScanHistoryWindow_Loaded;
            this.StateChanged += ScanHistoryWindow_StateChanged;
        }

        private void ScanHistoryWindow_StateChanged(object sender, EventArgs e)
        {
        }

        private void ScanHistoryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // تنظیم مقادیر اولیه پس از اینکه UI آماده شد
                if (dpFromDate != null)
                    dpFromDate.SelectedDate = DateTime.Today.AddDays(-30);
                if (dpToDate != null)
                    dpToDate.SelectedDate = DateTime.Today;
                
                // The returned task is not awaited, so the log entry below is written before
                // loading finishes. Load errors are handled inside LoadScanHistoryAsync, not by
                // this catch.
                LoadScanHistoryAsync();
                LoggingService.LogUserAction("Opened scan history viewer", "ScanHistoryWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in ScanHistoryWindow_Loaded", "ScanHistoryWindow", ex);
                MessageBoxService.ShowError(Localizer.Format("ScanHistoryInitErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }
        private async System.Threading.Tasks.Task LoadScanHistoryAsync()
        {
            try
            {
                // Show loading state
                if (lblScanCount != null)
                    lblScanCount.Text = Localizer.Get("ScanHistoryLoading");

                // Ensure collections exist (should be initialized at field level)
                if (allScans == null)
                    allScans = new ObservableCollection<ScanHistoryEntry>();
                // Emptied before the read starts. The grid is bound to filteredScans, so it keeps
                // showing its old rows until ApplyFilters runs.
                allScans.Clear();

                // Heavy IO on background thread
                var history = await System.Threading.Tasks.Task.Run<ScanHistory>(() =>
                {
                    // Runs on a thread-pool thread, and a missing file returns null and leads to
                    // the empty state rather than an exception. ConfigureAwait(true) brings
                    // execution back to the UI thread, which the collection and label updates
                    // after the await need.
                    if (!File.Exists(historyDbPath))
                        return null;
                    var json = File.ReadAllText(historyDbPath);
                    // Malformed JSON throws a Newtonsoft JsonException, which has its own catch
                    // below. Content that parses to null takes the same path as a missing file.
                    return JsonConvert.DeserializeObject<ScanHistory>(json);
                }).ConfigureAwait(true);

                // Cleared again on the UI thread after the read, so entries added by another load
                // that finished while this one was reading are not kept alongside these.
                allScans.Clear();

                // Reached for a missing file or null content. Both labels are set to the
                // empty-state texts.
                if (history == null)
                {
                    if (lblScanCount != null)
                        lblScanCount.Text = Localizer.Get("ScanHistoryNoHistory");
                    if (lblFiltered != null)
                        lblFiltered.Text = Localizer.Get("ScanHistoryShowingDefault");
                    return;
                }

                if (history.Scans != null)
                {
                    // Sorting by ScanDate descending makes allScans newest first. Skipping null
                    // entries means the filter predicates can read s.ScanType and s.StatusKey
                    // without a null check on s.
                    foreach (var scan in history.Scans.OrderByDescending(s => s.ScanDate))
                    {
                        if (scan != null)
                        {
                            allScans.Add(scan);
                        }
                    }
                }

                // اعمال فیلترهای پیش‌فرض
                ApplyFilters();

                // This is the total number of loaded entries, while lblFiltered shows the filtered
                // count. For example, 40 entries with 12 in range shows 40 here and 12 there.
                if (lblScanCount != null)
                    lblScanCount.Text = Localizer.Format("ScanHistoryTotalCountFormat", allScans.Count);
            }
            catch (FileNotFoundException)
            {
                // This can still occur if the file is removed between the File.Exists check and
                // ReadAllText.
                if (lblScanCount != null)
                    lblScanCount.Text = Localizer.Get("ScanHistoryNoHistory");
                if (lblFiltered != null)
                    lblFiltered.Text = Localizer.Get("ScanHistoryShowingDefault");
                
                LoggingService.LogInfo("Scan history file not found - showing empty state", "ScanHistoryWindow");
            }
            catch (JsonException ex)
            {
                // The file is left on disk unchanged, so this warning appears again on every load
                // or refresh until the history is cleared.
                LoggingService.LogError("Invalid JSON in scan history file", "ScanHistoryWindow", ex);
                if (lblScanCount != null)
                    lblScanCount.Text = Localizer.Get("ScanHistoryInvalidFile");
                if (lblFiltered != null)
                    lblFiltered.Text = Localizer.Get("ScanHistoryShowingDefault");
                
                MessageBoxService.ShowWarning(
                    Localizer.Get("ScanHistoryCorruptMessage"),
                    Localizer.Get("ScanHistoryCorruptTitle"));
            }
            catch (Exception ex)
            {
                // Catches every other failure, such as an access error on the shared folder. The
                // count label gets an error text and the user sees the message.
                LoggingService.LogError("Failed to load scan history: " + ex.Message, "ScanHistoryWindow", ex);
                if (lblScanCount != null)
                    lblScanCount.Text = Localizer.Get("ScanHistoryLoadErrorLabel");
                if (lblFiltered != null)
                    lblFiltered.Text = Localizer.Get("ScanHistoryShowingDefault");
                MessageBoxService.ShowError(Localizer.Format("ScanHistoryLoadErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }
        
        /// <summary>
        /// Builds a lazy LINQ chain over allScans, one Where per active filter, each added inside
        /// its own try. The predicates only run when the chain is enumerated in the refill loop. An
        /// exception thrown by a predicate therefore reaches the outer catches, not the per-filter
        /// ones.
        /// </summary>
        private void ApplyFilters()
        {
            try
            {
                // بررسی اینکه UI آماده است یا خیر
                if (cmbScanType == null || cmbStatus == null || dpFromDate == null || dpToDate == null)
                {
                    // Returns before filteredScans is touched, so the grid keeps whatever it
                    // showed before.
                    LoggingService.LogWarning("ApplyFilters called before UI controls are initialized", "ScanHistoryWindow");
                    return;
                }
                
                // بررسی اینکه allScans null نباشد
                if (allScans == null)
                {
                    allScans = new ObservableCollection<ScanHistoryEntry>();
                }
                
                var filtered = allScans.AsEnumerable();
                
                // فیلتر نوع اسکن
                try
                {
                    // A selection that is not a ComboBoxItem, or a Tag that is missing, empty or
                    // "All", adds no type filter.
                    if (cmbScanType.SelectedItem is ComboBoxItem typeItem)
                    {
                        var typeTag = typeItem.Tag?.ToString();

                        if (!string.IsNullOrEmpty(typeTag) && typeTag != "All")
                        {
                            // Type is a case-insensitive substring match, so tag "Full" also keeps
                            // a ScanType of "FullScan". Entries with a null ScanType are dropped
                            // whenever a type filter is active.
                            filtered = filtered.Where(s => s.ScanType != null && s.ScanType.IndexOf(typeTag, StringComparison.OrdinalIgnoreCase) >= 0);
                        }
                    }
                }
                catch (Exception filterEx)
                {
                    LoggingService.LogError("Error filtering by scan type", "ScanHistoryWindow", filterEx);
                }
                
                // فیلتر وضعیت
                try
                {
                    if (cmbStatus.SelectedItem is ComboBoxItem statusItem)
                    {
                        var statusTag = statusItem.Tag?.ToString();
                        // "Completed" is compared ordinally, and its two StatusKey checks are
                        // exact and case-sensitive. Any other tag uses the OrdinalIgnoreCase
                        // match.
                        if (!string.IsNullOrEmpty(statusTag) && statusTag != "All")
                        {
                            // Status, unlike type, needs an exact case-insensitive match against
                            // StatusKey; Completed keeps every scan that ran to its end, with or
                            // without threats.
                            filtered = statusTag == "Completed"
                                ? filtered.Where(s => s.StatusKey == "Clean" || s.StatusKey == "ThreatsFound")
                                : filtered.Where(s => s.StatusKey != null && s.StatusKey.Equals(statusTag, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }
                catch (Exception filterEx)
                {
                    LoggingService.LogError("Error filtering by status", "ScanHistoryWindow", filterEx);
                }
                
                // فیلتر تاریخ از
                try
                {
                    if (dpFromDate.SelectedDate.HasValue)
                    {
                        // Inclusive lower bound. The predicate reads dpFromDate.SelectedDate when
                        // the chain is enumerated, which happens later in this same call.
                        filtered = filtered.Where(s => s.ScanDate >= dpFromDate.SelectedDate.Value);
                    }
                }
                catch (Exception filterEx)
                {
                    LoggingService.LogError("Error filtering by from date", "ScanHistoryWindow", filterEx);
                }
                
                // فیلتر تاریخ تا
                try
                {
                    if (dpToDate.SelectedDate.HasValue)
                    {
                        // Exclusive bound at the start of the day after the chosen date, so the
                        // whole chosen day is kept. A scan at 23:59 on that day passes, and one at
                        // 00:00 the next day does not.
                        var endDate = dpToDate.SelectedDate.Value.AddDays(1);
                        filtered = filtered.Where(s => s.ScanDate < endDate);
                    }
                }
                catch (Exception filterEx)
                {
                    LoggingService.LogError("Error filtering by to date", "ScanHistoryWindow", filterEx);
                }
                
                // بررسی اینکه filteredScans null نیست
                if (filteredScans == null)
                {
                    filteredScans = new ObservableCollection<ScanHistoryEntry>();
                }
                
                // Refilled in place rather than replaced, so the grid and the export keep using
                // the same instance.
                filteredScans.Clear();
                // This is where the Where predicates actually run. The result is sorted again by
                // date, newest first.
                foreach (var scan in filtered.OrderByDescending(s => s.ScanDate))
                {
                    filteredScans.Add(scan);
                }
                
                // بروزرسانی DataGrid
                if (ScanHistoryGrid != null)
                {
                    ScanHistoryGrid.ItemsSource = filteredScans;
                }
                
                // بروزرسانی UI
                if (lblFiltered != null)
                    lblFiltered.Text = Localizer.Format("ScanHistoryShowingFormat", filteredScans.Count);
                
                // فعال کردن دکمه مشاهده جزئیات
                if (btnViewDetails != null)
                    btnViewDetails.IsEnabled = filteredScans.Count > 0;
            }
            catch (NullReferenceException nullEx)
            {
                LoggingService.LogError("NullReferenceException in ApplyFilters: " + nullEx.Message, "ScanHistoryWindow", nullEx);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("ApplyFilters error: " + ex.Message, "ScanHistoryWindow", ex);
            }
        }
        /// <summary>
        /// Uses EventArgs so it can serve both selection and date-change events. The null checks
        /// cover events raised while InitializeComponent is still assigning the named controls.
        /// </summary>
        private void Filter_Changed(object sender, EventArgs e)
        {
            try
            {
                // بررسی اینکه UI آماده است
                if (cmbScanType != null && cmbStatus != null && dpFromDate != null && dpToDate != null)
                {
                    ApplyFilters();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in Filter_Changed", "ScanHistoryWindow", ex);
            }
        }
        
        /// <summary>
        /// Puts the combo boxes at their first item and the dates back to the last 30 days. The
        /// explicit ApplyFilters call rebuilds the list even when none of those values changed.
        /// </summary>
        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // بررسی اینکه UI آماده است
                if (cmbScanType != null && cmbScanType.Items.Count > 0)
                    cmbScanType.SelectedIndex = 0;
                if (cmbStatus != null && cmbStatus.Items.Count > 0)
                    cmbStatus.SelectedIndex = 0;
                if (dpFromDate != null)
                    dpFromDate.SelectedDate = DateTime.Today.AddDays(-30);
                if (dpToDate != null)
                    dpToDate.SelectedDate = DateTime.Today;
                
                ApplyFilters();
                LoggingService.LogUserAction("Cleared scan history filters", "ScanHistoryWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error clearing filters", "ScanHistoryWindow", ex);
                MessageBoxService.ShowWarning(Localizer.Format("ScanHistoryClearFiltersErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }
        private void ScanHistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (btnViewDetails != null && ScanHistoryGrid != null)
                {
                    // Here the button follows the selection, while ApplyFilters sets it from the
                    // row count. Whichever ran last decides its state.
                    btnViewDetails.IsEnabled = ScanHistoryGrid.SelectedItem != null;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in ScanHistoryGrid_SelectionChanged", "ScanHistoryWindow", ex);
            }
        }
        
        private void ScanHistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // MouseButtonEventArgs derives from RoutedEventArgs, so it can be forwarded. The
            // sender is the grid, not a Button, so the Tag fallback in ViewDetails_Click does not
            // apply.
            if (ScanHistoryGrid.SelectedItem != null)
            {
                ViewDetails_Click(sender, e);
            }
        }
        
        private void ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Try to get selected item from DataGrid first
                var item = ScanHistoryGrid.SelectedItem as ScanHistoryEntry;
                
                // Fallback: get from button tag if DataGrid selection is null
                if (item == null && sender is Button btn)
                {
                    // Used when the click comes from a Button whose Tag holds a ScanHistoryEntry
                    // and the grid has no selection.
                    item = btn.Tag as ScanHistoryEntry;
                }
                
                if (item == null)
                {
                    MessageBoxService.ShowInfo(Localizer.Get("ScanHistorySelectScanMessage"), Localizer.Get("CommonNoSelectionTitle"));
                    return;
                }

                var detailsWindow = new ScanDetailsWindow(item);
                detailsWindow.Owner = this;
                // ShowDialog blocks until the details window closes, so the log entry below is
                // written after that. Setting Owner keeps the details window tied to this one.
                detailsWindow.ShowDialog();

                LoggingService.LogUserAction(string.Format("Viewed details for scan: {0:yyyy-MM-dd HH:mm}", item.ScanDate), "ScanHistoryWindow");
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(Localizer.Format("ScanHistoryOpenDetailsErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
                LoggingService.LogError("Failed to open scan details: " + ex.Message, "ScanHistoryWindow");
            }
        }
        
        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested name uses local time to the second, so two exports in the same
                // second propose the same name.
                var dialog = new SaveFileDialog
                {
                    Title = Localizer.Get("ScanHistoryExportDialogTitle"),
                    Filter = Localizer.Get("ScanHistoryExportDialogFilter"),
                    DefaultExt = "csv",
                    FileName = $"PeldanoScanHistory_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv"
                };

                if (dialog.ShowDialog() == true)
                {
                    // Exports a snapshot of the rows the current filters show, not the whole
                    // history. The empty check comes after the dialog, so nothing is written when
                    // there are no rows.
                    var toExport = filteredScans.ToList();
                    if (!toExport.Any())
                    {
                        MessageBoxService.ShowInfo(Localizer.Get("ScanHistoryNoDataToExportMessage"), Localizer.Get("CommonExportTitle"));
                        return;
                    }

                    var sb = new StringBuilder();
                    // The localized header must list the seven columns in the order appended
                    // below: date, type, status, files, threats, duration, path.
                    sb.AppendLine(Localizer.Get("ScanHistoryExportHeader"));
                    foreach (var item in toExport)
                    {
                        // Date, file count and threat count are written unquoted. The text fields
                        // go through CsvEscape, so commas or quotes inside them do not split the
                        // row.
                        sb.AppendLine($"{item.ScanDate:yyyy-MM-dd HH:mm:ss}," +
                                      CsvEscape(item.ScanTypeDisplay) + "," +
                                      CsvEscape(item.StatusText) + "," +
                                      $"{item.FilesScanned}," +
                                      $"{item.ThreatsFound}," +
                                      CsvEscape(item.Duration) + "," +
                                      CsvEscape(item.ScanPath));
                    }

                    // Encoding.UTF8 writes a byte-order mark, which lets readers detect UTF-8 in
                    // the localized text. An existing file at the chosen path is overwritten.
                    File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBoxService.ShowInfo(Localizer.Format("ScanHistoryExportSuccessMessage", Path.GetFileName(dialog.FileName)), Localizer.Get("ScanHistoryExportCompleteTitle"));
                    LoggingService.LogUserAction("Exported scan history report: " + Path.GetFileName(dialog.FileName), "ScanHistoryWindow");
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(Localizer.Format("ScanHistoryExportErrorMessage", ex.Message), Localizer.Get("ScanHistoryExportErrorTitle"));
                LoggingService.LogError("Failed to export scan history: " + ex.Message, "ScanHistoryWindow");
            }
        }

        /// <summary>
        /// Always wraps the value in double quotes and doubles any quote inside it, following the
        /// common CSV convention. For example, He said "hi" becomes "He said ""hi""", and null
        /// becomes "".
        /// </summary>
        internal static string CsvEscape(object value)
        {
            var str = value?.ToString() ?? string.Empty;
            return "\"" + str.Replace("\"", "\"\"") + "\"";
        }
        
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Not awaited, so the refresh is logged immediately. Load errors are reported by
            // LoadScanHistoryAsync itself.
            LoadScanHistoryAsync();
            LoggingService.LogUserAction("Refreshed scan history", "ScanHistoryWindow");
        }
        
        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBoxService.ShowConfirmation(
                    Localizer.Get("ScanHistoryClearConfirmMessage"),
                    Localizer.Get("ScanHistoryClearConfirmTitle")))
                {
                    // The service deletes the history file and its .bak, so the next load
                    // cannot bring the cleared history back.
                    ScanHistoryService.ClearHistory();

                    // ClearHistory runs first, so if it throws, the catch reports the error and
                    // the lists and labels stay as they were. On success the window is emptied
                    // directly instead of reloading the deleted file.
                    allScans.Clear();
                    filteredScans.Clear();
                    // Rebinds the grid to the now empty filteredScans.
                    ScanHistoryGrid.ItemsSource = filteredScans;
                    lblScanCount.Text = Localizer.Get("ScanHistoryNoHistory");
                    lblFiltered.Text = Localizer.Get("ScanHistoryShowingDefault");
                    btnViewDetails.IsEnabled = false;

                    MessageBoxService.ShowInfo(Localizer.Get("ScanHistoryClearedMessage"), Localizer.Get("ScanHistoryClearedTitle"));
                    LoggingService.LogUserAction("Cleared all scan history", "ScanHistoryWindow");
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(Localizer.Format("ScanHistoryClearErrorMessage", ex.Message), Localizer.Get("ScanHistoryClearErrorTitle"));
                LoggingService.LogError("Failed to clear scan history: " + ex.Message, "ScanHistoryWindow");
            }
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove moves the window while the left button is held. It throws
                // InvalidOperationException if the button is no longer down, which the check
                // narrows but cannot fully rule out.
                if (e.LeftButton == MouseButtonState.Pressed)
                    this.DragMove();
            }
            catch (InvalidOperationException)
            {
                // این خطا رایج است و نادیده گرفته می‌شود
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in window drag operation", "ScanHistoryWindow", ex);
            }
        }
    }
}
