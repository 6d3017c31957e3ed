/*
 * Shows one scan history entry in a window. On load it fills summary labels and a results grid
 * from that entry, turning raw status and threat-level strings into localized labels and style
 * keys. An export button writes a summary block plus one CSV row per result to a file the user
 * chooses. The entry is given at construction, never replaced, and read by every handler. Load and
 * export failures are caught, shown in an error box and logged, so the window stays open.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// Scan details window - Displays detailed scan history
    /// Detailed information and results about selected scan
    /// Export of the scan summary and results
    /// </summary>
    public partial class ScanDetailsWindow : Window
    {
        /// <summary>
        /// The scan being shown, never null after construction; the load and export handlers both
        /// read from it.
        /// </summary>
        private readonly ScanHistoryEntry scanEntry;
        
        public ScanDetailsWindow(ScanHistoryEntry scanEntry)
        {
            InitializeComponent();
            // The null check runs before any handler is attached, so the Loaded and export
            // handlers can use the entry without checking it again.
            this.scanEntry = scanEntry ?? throw new ArgumentNullException(nameof(scanEntry));
            
            // Load event handler
            this.Loaded += ScanDetailsWindow_Loaded;
            
            StateChanged += ScanDetailsWindow_StateChanged;
        }

        private void ScanDetailsWindow_StateChanged(object sender, EventArgs e)
        {

        }

        private void ScanDetailsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Form title with scan date
                Title = Localizer.Format("ScanDetailsWindowTitleWithDate", scanEntry.ScanDate.ToString("yyyy-MM-dd HH:mm"));
                
                // Update summary information
                lblScanType.Text = scanEntry.ScanTypeDisplay;
                // "N0" groups digits with no decimals in the current culture, e.g. 12345 becomes
                // "12,345" under en-US.
                lblFilesScanned.Text = scanEntry.FilesScanned.ToString("N0");
                lblThreatsFound.Text = scanEntry.ThreatsFound.ToString("N0");
                lblDuration.Text = scanEntry.DurationString;
                // The results count falls back to 0 when Results is null, while the threats count
                // is the stored ThreatsFound value rather than a recount of the results.
                lblResultsCount.Text = Localizer.Format(
                    "ScanDetailsResultsAndThreatsCount",
                    scanEntry.Results?.Count ?? 0,
                    scanEntry.ThreatsFound);
                
                // Update results grid
                if (scanEntry.Results != null && scanEntry.Results.Any())
                {
                    // Each result becomes an anonymous row object whose property names are what
                    // the grid columns bind to. The raw Status is kept next to the localized
                    // StatusDisplay, and the entry's ScanDate is copied onto every row.
                    var displayResults = scanEntry.Results.Select(r => new
                    {
                        FileName = r.FileName,
                        Size = r.Size,
                        Path = r.Path,
                        // Keep raw status for styling, display localized label
                        Status = r.Status,
                        StatusDisplay = GetStatusDisplay(r.Status),
                        // Threat columns
                        ThreatName = string.IsNullOrWhiteSpace(r.TehditAdi) ? "-" : r.TehditAdi,
                        ThreatLevel = GetThreatLevelDisplay(r.VirusLevel),
                        ScanDate = scanEntry.ScanDate,
                        StatusStyle = GetStatusStyle(r.Status)
                    }).ToList();

                    ResultsGrid.ItemsSource = displayResults;
                }
                else
                {
                    // A null or empty result list clears the grid instead of binding an empty
                    // collection.
                    ResultsGrid.ItemsSource = null;
                }
                
                // Log view event
                LoggingService.LogUserAction($"Viewed scan details: {scanEntry.ScanDate:yyyy-MM-dd HH:mm}", "ScanDetailsWindow");
            }
            catch (Exception ex)
            {
                // The message shows the exception text, and the failure is also logged; labels set
                // before the exception keep their values.
                MessageBoxService.ShowError(
                    Localizer.Format("ScanDetailsLoadErrorMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
                LoggingService.LogError($"Failed to load scan details: {ex.Message}", "ScanDetailsWindow");
            }
        }
        
        /// <summary>
        /// Trims and lowercases the status with invariant rules and then maps the known values onto
        /// four localized labels. For example, " Block " becomes "block" and gives
        /// ScanStatusInfected, and "izle" gives ScanStatusClean. A blank status gives
        /// CommonUnknown, and an unknown one is returned as it came in, untrimmed.
        /// </summary>
        private string GetStatusDisplay(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return Localizer.Get("CommonUnknown");

            switch (status.Trim().ToLowerInvariant())
            {
                case "karantina":
                case "block":
                    return Localizer.Get("ScanStatusInfected");
                case "allow":
                case "izle":
                    return Localizer.Get("ScanStatusClean");
                case "sandbox_gerekli":
                    return Localizer.Get("ScanStatusSkipped");
                // Legacy / internal status strings
                case "infected":
                    return Localizer.Get("ScanStatusInfected");
                case "clean":
                    return Localizer.Get("ScanStatusClean");
                case "skipped":
                    return Localizer.Get("ScanStatusSkipped");
                case "error":
                    return Localizer.Get("ScanStatusError");
                default:
                    return status;
            }
        }

        /// <summary>
        /// Uses the same pattern as the status mapping, with two spellings per level. For example,
        /// "YUKSEK" becomes "yuksek" and gives ThreatLevelHigh; blank gives CommonUnknown, and
        /// other values come back unchanged.
        /// </summary>
        private string GetThreatLevelDisplay(string threatLevel)
        {
            if (string.IsNullOrWhiteSpace(threatLevel))
                return Localizer.Get("CommonUnknown");

            switch (threatLevel.Trim().ToLowerInvariant())
            {
                case "kritik":
                case "critical":
                    return Localizer.Get("ThreatLevelCritical");
                case "yuksek":
                case "high":
                    return Localizer.Get("ThreatLevelHigh");
                case "medium":
                case "orta":
                    return Localizer.Get("ThreatLevelMedium");
                case "dusuk":
                case "low":
                    return Localizer.Get("ThreatLevelLow");
                default:
                    return threatLevel;
            }
        }

        /// <summary>
        /// Returns a style key name per row. It uses culture-sensitive ToLower and no Trim, so "
        /// block", "error", "allow", "izle" and a null status all fall to the default StatusClean.
        /// </summary>
        private string GetStatusStyle(string status)
        {
            return status?.ToLower() switch
            {
                "karantina" => "StatusInfected",
                "block"    => "StatusInfected",
                "sandbox_gerekli" => "StatusSkipped",
                "infected" => "StatusInfected",
                "clean" => "StatusClean",
                "skipped" => "StatusSkipped",
                _ => "StatusClean"
            };
        }
        
        private void ExportDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested file name embeds the scan date with hyphens in place of colons,
                // which Windows file names cannot contain.
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Localizer.Get("ScanDetailsExportDialogTitle"),
                    Filter = Localizer.Get("ScanDetailsExportDialogFilter"),
                    DefaultExt = "csv",
                    FileName = $"ScanDetails_{scanEntry.ScanDate:yyyy-MM-dd_HH-mm-ss}.csv"
                };
                
                // ShowDialog returns a nullable bool; only true (the user confirmed) leads to a
                // write, so cancelling does nothing.
                if (saveFileDialog.ShowDialog() == true)
                {
                    var sb = new StringBuilder();
                    
                    // Scan summary
                    sb.AppendLine(Localizer.Format("ScanDetailsExportHeader", scanEntry.ScanDate.ToString("yyyy-MM-dd HH:mm:ss")));
                    sb.AppendLine(Localizer.Format("ScanDetailsExportScanType", scanEntry.ScanTypeDisplay));
                    sb.AppendLine(Localizer.Format("ScanDetailsExportFilesScanned", scanEntry.FilesScanned.ToString("N0")));
                    sb.AppendLine(Localizer.Format("ScanDetailsExportThreatsFound", scanEntry.ThreatsFound.ToString("N0")));
                    // Writes the raw Duration value, not the DurationString shown in the window.
                    sb.AppendLine(Localizer.Format("ScanDetailsExportDuration", scanEntry.Duration.ToString()));
                    sb.AppendLine(Localizer.Format("ScanDetailsExportScanPath", scanEntry.ScanPath));
                    // The blank line separates the summary block from the CSV section that
                    // follows.
                    sb.AppendLine();
                    
                    // CSV Headers
                    sb.AppendLine(Localizer.Get("ScanDetailsExportResultsHeader"));
                    
                    // Scan results
                    if (scanEntry.Results != null)
                    {

                        foreach (var result in scanEntry.Results)
                        {
                            // Each result becomes one row in fixed column order: Status, FileName,
                            // Size, Path, VirusLevel, TehditAdi, TehditTuru. Every value passes
                            // through ScanHistoryWindow.CsvEscape before the commas are joined.
                            // Values are written raw, not localized as in the grid.
                            sb.AppendLine(string.Join(",", new object[] { result.Status, result.FileName, result.Size, result.Path, result.VirusLevel, result.TehditAdi, result.TehditTuru }.Select(ScanHistoryWindow.CsvEscape)));
                        }
                    }
                    
                    // This overwrites any existing file. Encoding.UTF8 makes File.WriteAllText
                    // write a byte order mark first.
                    File.WriteAllText(saveFileDialog.FileName, sb.ToString(), Encoding.UTF8);
                    
                    // Only the file name is shown, not the full chosen path.
                    MessageBoxService.ShowInfo(
                        Localizer.Format("ScanDetailsExportSuccessMessage", Path.GetFileName(saveFileDialog.FileName)),
                        Localizer.Get("ScanDetailsExportCompleteTitle"));
                    
                    LoggingService.LogUserAction($"Exported scan details: {Path.GetFileName(saveFileDialog.FileName)}", "ScanDetailsWindow");
                }
            }
            catch (Exception ex)
            {
                // This catches failures from the dialog, from building the text and from writing
                // the file.
                MessageBoxService.ShowError(
                    Localizer.Format("ScanDetailsExportErrorMessage", ex.Message),
                    Localizer.Get("ScanDetailsExportErrorTitle"));
                LoggingService.LogError($"Failed to export scan details: {ex.Message}", "ScanDetailsWindow");
            }
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Window move (title bar drag)
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is not down, which the check above
                // prevents.
                DragMove();
            }
        }
    }
}
