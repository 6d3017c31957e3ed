/*
 * Shows the rows of the last scan log and lets the user quarantine or remediate selected files. On
 * load, if the list is empty, the CSV log is created with a header when absent, parsed on the
 * thread pool into anonymous row objects and added to the list. The three action buttons are shown
 * only when some row is infected. Quarantine and FixNow share one path: selected rows are copied
 * into snapshots, filtered and quarantined off the UI thread, then a summary is shown.
 * CleanArtifacts sends the selected paths to the remediation engine, and SetStats fills the header
 * labels independently of the log.
 */
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace SolleTec.Views
{
    public partial class ScanResultsWindow : Window
    {
        /// <summary>
        /// Resolved once per window instance; both the existence check and the parser read this
        /// same path.
        /// </summary>
        private readonly string scanLogPath = AppPaths.ResolveDataFilePath("last_scan_log.csv");

        public ScanResultsWindow()
        {
            InitializeComponent();
            StateChanged += Window_StateChanged;
            Loaded += ScanResultsWindow_Loaded;
        }

        /// <summary>
        /// Exceptions from reading or parsing the log are logged and swallowed, so the window still
        /// opens with whatever rows it has.
        /// </summary>
        private async void ScanResultsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // If rows are already in the list, the log is not read and the infected check runs
                // over those rows instead.
                if (ResultsListView.Items.Count == 0)
                {
                    EnsureScanLogExists();
                    await LoadScanResultsAsync();
                }

                bool hasInfectedItems = false;
                foreach (var item in ResultsListView.Items)
                {
                    if (TryGetIsInfected(item))
                    {
                        hasInfectedItems = true;
                        break;
                    }
                }

                // The chained assignment gives all three action buttons the same visibility; Skip
                // is not affected.
                Quarantine.Visibility = CleanArtifacts.Visibility = FixNow.Visibility =
                    hasInfectedItems ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("ScanResultsWindow yuklenirken hata", "ScanResultsWindow", ex);
            }
        }

        /// <summary>
        /// Rows are read through dynamic binding, so a row without an IsInfected member, or with a
        /// non-bool value, counts as not infected instead of throwing.
        /// </summary>
        private static bool TryGetIsInfected(object item)
        {
            try
            {
                return (bool)((dynamic)item).IsInfected;
            }
            catch
            {
                return false;
            }
        }

        private void EnsureScanLogExists()
        {
            if (!File.Exists(scanLogPath))
            {
                // A newly created log holds only this header, and the parser always skips the
                // first line, so it yields no rows.
                File.WriteAllText(scanLogPath, "FileName,Size,Path,Status,VirusLevel,ScannedAt,IsInfected\n");
            }
        }

        private async Task LoadScanResultsAsync()
        {
            // Parsing runs on the thread pool, but the rows are added after the await, back on the
            // calling UI context, because the list may only be changed there.
            var results = await Task.Run(() => ParseScanLog());

            foreach (var result in results)
            {
                ResultsListView.Items.Add(result);
            }
        }

        private List<object> ParseScanLog()
        {
            var results = new List<object>();
            // The whole file is read at once, and its first line is dropped without checking that
            // it is really a header.
            var lines = File.ReadAllLines(scanLogPath);

            foreach (var line in lines.Skip(1))
            {
                var values = TaramaKayitCsv.SatirCoz(line);
                // Rows with fewer than six fields are dropped silently.
                if (values.Count >= 6)
                {
                    string status = TaramaKayitCsv.DurumDuzelt(values[3]);
                    string threatLevel = TaramaKayitCsv.TehditSeviyesiDuzelt(values[4]);
                    // True only when a seventh field exists and parses as "true" in any case. A
                    // missing or unparsable value gives false. The threat name, engine and detail
                    // in columns 8 to 10 are optional.
                    bool isInfected = values.Count >= 7 && bool.TryParse(values[6], out bool infected) && infected;
                    // For example, the eight-field row "a.exe,10,C:\a.exe,block,high,t,True,X"
                    // gives isInfected true and ThreatName "X", while Engine and Detail get the
                    // not-available text.
                    string threatName = values.Count >= 8 ? values[7] : string.Empty;
                    string engine = values.Count >= 9 ? values[8] : string.Empty;
                    string detail = values.Count >= 10 ? values[9] : string.Empty;

                    // These property names are what the dynamic lookups in this window read; if
                    // one is renamed, those lookups fail silently and rows are treated as clean or
                    // skipped.
                    results.Add(new
                    {
                        FileName = values[0],
                        Size = values[1],
                        Path = values[2],
                        Status = status,
                        StatusDisplay = GetStatusDisplay(status),
                        VirusLevel = threatLevel,
                        ThreatLevelDisplay = GetThreatLevelDisplay(threatLevel),
                        ScannedAt = values[5],
                        IsInfected = isInfected,
                        ThreatName = DisplayOrNotAvailable(threatName),
                        Engine = DisplayOrNotAvailable(engine),
                        Detail = DisplayOrNotAvailable(detail)
                    });
                }
            }

            return results;
        }

        private static string DisplayOrNotAvailable(string value)
        {
            // A blank or whitespace-only value is shown as the localized not-available text.
            return string.IsNullOrWhiteSpace(value) ? Localizer.Get("CommonNotAvailable") : value;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held; otherwise it throws.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Quarantine and FixNow both run the same selection and quarantine path.
        /// </summary>
        private async void Quarantine_Click(object sender, RoutedEventArgs e)
        {
            await ProcessSelectedThreatsAsync();
        }

        private async void FixNow_Click(object sender, RoutedEventArgs e)
        {
            await ProcessSelectedThreatsAsync();
        }

        private async void CleanArtifacts_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = ResultsListView.SelectedItems;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                MessageBoxService.ShowInfo(
                    Localizer.Get("ScanResultsSelectItemsMessage"),
                    Localizer.Get("CommonNoSelectionTitle"));
                return;
            }

            // Nothing is sent to the remediation engine unless the user confirms.
            if (!MessageBoxService.ShowConfirmation(
                    Localizer.Get("RemediationConfirmMessage"),
                    Localizer.Get("RemediationConfirmTitle")))
            {
                return;
            }

            // Rows whose Path is missing, blank or not readable are left out, yet the engine is
            // still called even when no path was collected.
            var istek = new RemediationIstek();
            foreach (var item in selectedItems)
            {
                try
                {
                    string path = (string)((dynamic)item).Path;
                    if (!string.IsNullOrWhiteSpace(path))
                        istek.TehditYollari.Add(path);
                }
                catch
                {
                }
            }

            try
            {
                // The engine runs on the thread pool; its summary text is both logged and shown,
                // and any exception is logged and shown as an error box.
                var sonuc = await Task.Run(() => RemediationEngine.Calistir(istek));
                LoggingService.LogUserAction("Remediation: " + sonuc.Ozet(), "ScanResults", "UserAction");
                MessageBoxService.ShowInfo(sonuc.Ozet(), Localizer.Get("RemediationCleanArtifacts"));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Remediation calistirilamadi", "ScanResults", ex);
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
        }

        private async Task ProcessSelectedThreatsAsync()
        {
            var selectedItems = ResultsListView.SelectedItems;
            if (selectedItems.Count == 0)
            {
                MessageBoxService.ShowInfo(
                    Localizer.Get("ScanResultsSelectItemsMessage"),
                    Localizer.Get("CommonNoSelectionTitle"));
                return;
            }

            // Values are copied into snapshots on the UI thread, so the background work never
            // touches list items; a row that fails the dynamic lookup is dropped and appears in no
            // count.
            var items = new List<ThreatItemSnapshot>();
            foreach (var item in selectedItems)
            {
                try
                {
                    items.Add(new ThreatItemSnapshot
                    {
                        Path = ((dynamic)item).Path,
                        VirusLevel = ((dynamic)item).VirusLevel ?? string.Empty,
                        FileName = ((dynamic)item).FileName
                    });
                }
                catch
                {
                }
            }

            // Disabling the buttons keeps a second pass from starting while one runs, and the
            // finally block re-enables them even if the work throws.
            FixNow.IsEnabled = false;
            Quarantine.IsEnabled = false;

            try
            {
                var summary = await Task.Run(() => ProcessSelectedThreatsCore(items));

                // At most five error boxes are shown, one after another, before the summary; the
                // skipped count appears only in the log.
                foreach (var error in summary.Errors.Take(5))
                {
                    MessageBoxService.ShowError(error, Localizer.Get("ScanResultsQuarantineErrorTitle"));
                }

                MessageBoxService.ShowInfo(
                    Localizer.Format("ScanResultsQuarantineSummaryMessage", summary.SuccessCount, summary.FailCount),
                    Localizer.Get("ScanResultsQuarantineSummaryTitle"));
            }
            finally
            {
                FixNow.IsEnabled = true;
                Quarantine.IsEnabled = true;
            }
        }

        /// <summary>
        /// Each item passes three checks in order: library-like name, refusal by the quarantine
        /// service, then low confidence. The first check that matches decides the skip and its log
        /// line. An exception counts as a failure and the loop goes on with the next item.
        /// </summary>
        private static ThreatProcessSummary ProcessSelectedThreatsCore(List<ThreatItemSnapshot> items)
        {
            var summary = new ThreatProcessSummary();

            foreach (var item in items)
            {
                try
                {
                    string filePath = item.Path;
                    string virusLevel = item.VirusLevel ?? string.Empty;

                    if (IsRuntimeLibraryPath(filePath))
                    {
                        summary.SkippedCount++;
                        LoggingService.LogInfo($"Quarantine skipped for runtime library item: {filePath}", "ScanResultsWindow");
                        continue;
                    }

                        if (QuarantineService.ShouldRefuseQuarantine(filePath, out string refuseReason))
                        {
                            summary.SkippedCount++;
                            LoggingService.LogInfo($"Quarantine refused ({refuseReason}): {filePath}", "ScanResultsWindow");
                            continue;
                        }

                        if (!ThreatHashStore.IsHighConfidenceThreat(virusLevel))
                        {
                        summary.SkippedCount++;
                        LoggingService.LogInfo($"Quarantine skipped for non-high-confidence item: {filePath}", "ScanResultsWindow");
                        continue;
                    }

                    var quarantineResult = QuarantineService.QuarantineFile(filePath, filePath, virusLevel);
                    if (quarantineResult.Success)
                    {
                        summary.SuccessCount++;
                    }
                    else
                    {
                        summary.FailCount++;
                        summary.Errors.Add(Localizer.Format(
                            "ScanResultsQuarantineItemErrorMessage",
                            item.FileName,
                            quarantineResult.ErrorMessage));
                    }
                }
                catch (Exception ex)
                {
                    summary.FailCount++;
                    summary.Errors.Add(Localizer.Format(
                        "ScanResultsQuarantineItemErrorMessage",
                        item.Path,
                        ex.Message));
                }
            }

            // One total is logged after the loop, in addition to the per-item skip lines.
            if (summary.SkippedCount > 0)
            {
                LoggingService.LogInfo(
                    $"Quarantine skipped {summary.SkippedCount} non-high-confidence selected item(s)",
                    "ScanResultsWindow");
            }

            return summary;
        }

        /// <summary>
        /// The name is matched by text only. For example, "data.source.exe" returns true because it
        /// contains ".so", and "library.txt" returns true because of its "lib" prefix. A blank path
        /// returns false and goes on to the next check.
        /// </summary>
        private static bool IsRuntimeLibraryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string fileName = Path.GetFileName(path) ?? string.Empty;
            return fileName.IndexOf(".so", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                   fileName.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("lib", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plain data copied from a list row so the quarantine loop can run off the UI thread.
        /// </summary>
        private sealed class ThreatItemSnapshot
        {
            public string Path { get; set; }
            public string VirusLevel { get; set; }
            public string FileName { get; set; }
        }

        /// <summary>
        /// Tallies per-item outcomes; Errors holds the localized message for each failure.
        /// </summary>
        private sealed class ThreatProcessSummary
        {
            public int SuccessCount { get; set; }
            public int FailCount { get; set; }
            public int SkippedCount { get; set; }
            public List<string> Errors { get; set; } = new List<string>();
        }

        /// <summary>
        /// The time shown is the moment this method is called, formatted with the current culture's
        /// general date and short time pattern, not the time stored in the log.
        /// </summary>
        public void SetStats(int scannedItems, int threatsFound, string scanType)
        {
            lblScannedItems.Text = scannedItems.ToString();
            lblTreatsFound.Text = threatsFound.ToString();
            lblLastScanned.Text = DateTime.Now.ToString("g");
            lblScanType.Text = TaramaTuru.Goster(scanType);
        }

        /// <summary>
        /// The status is trimmed and lowercased, so " BLOCK " maps to the infected text. Turkish
        /// and English codes share the same labels, blank gives the unknown text, and any other
        /// value is shown unchanged.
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
                case "sandbox":
                case "sandbox_gerekli":
                    return Localizer.Get("ScanStatusSkipped");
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
        /// Matched like the status after trimming and lowercasing, so "Yuksek" and "HIGH" both give
        /// the high label; unknown values pass through unchanged and blank gives the unknown text.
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
    }
}
