/*
 * A WPF user control that runs the application's on-demand scans and shows their progress. There
 * are quick, deep (every ready fixed drive), single-folder and multi-folder scans, and each one is
 * guarded by the shared _isScanning flag and one _scanCts token source. Each scan follows the same
 * order: BeginScanUiFlip resets counters and starts timing, the scanner reports through a
 * Progress<T> callback and the ScanProgressHub event, and completed results may be
 * auto-quarantined. The results are then written to scan history, most scan paths also write a CSV
 * log, and a modal results window opens. EndScanUiFlip and token disposal in each finally block
 * return the control to idle.
 */
using SolleTec.Base;
using SolleTec.Engine;
using SolleTec.Services;
using SolleTec.Localization;
using SolleTec.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SolleTec.Controls
{
    public partial class Protection : UserControl
    {
        /// <summary>
        /// Holds the path, or comma-joined list of paths, last chosen for scanning;
        /// OnLanguageChanged shows it again in lblSelectedFolder after a language switch.
        /// </summary>
        private string _selectedFolder;
        /// <summary>
        /// Created fresh at the start of every scan and cancelled by btnCancelScan_Click or
        /// Application_Exit; each scan's finally block cancels, disposes and nulls it, so null
        /// means no cancellable scan is running.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// Re-entry guard: every scan entry point returns early while this is true. It also decides
        /// whether hub snapshots are applied, whether a language change may reset labels and
        /// whether Unloaded detaches the exit handler.
        /// </summary>
        private bool _isScanning = false;
        /// <summary>
        /// Stamped by BeginScanUiFlip and written into the history entry as ScanDate, so history
        /// records when a scan started, not when it finished.
        /// </summary>
        private DateTime _scanStartTime;
        /// <summary>
        /// Tracks whether OnScanProgressUpdated is attached to ScanProgressHub, so
        /// Begin/EndScanUiFlip add and remove it exactly once per scan.
        /// </summary>
        private bool _scanProgressSubscribed;
        /// <summary>
        /// Counts carried over from targets already finished in a multi-target scan (drives or
        /// folders). Each new progress report is added on top, so the counters keep rising instead
        /// of dropping to zero when the next target starts. Example: drive C ends at 1,000 scanned
        /// and drive D reports 50, so the UI shows 1,050.
        /// </summary>
        private long _cumulativeBaseScanned;
        private long _cumulativeBaseEnumerated;
        private long _cumulativeBaseThreats;
        /// <summary>
        /// CSV file that is overwritten with the full result list after each completed streaming
        /// scan; cancelled scans return before the write.
        /// </summary>
        private readonly string _scanLogPath = AppPaths.ResolveDataFilePath("last_scan_log.csv");
        /// <summary>
        /// Backs lstLiveScanFiles; AddOrUpdateLiveScanItem keeps it newest-first, one row per path
        /// and at most 200 rows.
        /// </summary>
        private readonly ObservableCollection<LiveScanFileItem> _liveScanItems = new ObservableCollection<LiveScanFileItem>();
        /// <summary>
        /// Only refreshes lblCounter once a second from _stopwatch; the stopwatch, not this timer,
        /// measures the time.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Upper bound on infected entries copied into one history record by LogScanToHistory;
        /// clean results are never persisted there.
        /// </summary>
        private const int MaxPersistedResultsPerScan = 500;
        private readonly Stopwatch _stopwatch = new Stopwatch();

        public Protection()
        {
            // Named elements such as lstLiveScanFiles exist only after InitializeComponent, so the
            // binding must come after it.
            InitializeComponent();

            if (lstLiveScanFiles is not null)
                lstLiveScanFiles.ItemsSource = _liveScanItems;

            // Created once for the control's lifetime and started and stopped per scan rather than
            // recreated.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;

            // Loaded and Unloaded fire each time the control enters or leaves the visual tree, so
            // the language and app-exit subscriptions follow the control's visibility rather than
            // its construction.
            this.Unloaded += Protection_Unloaded;
            this.Loaded += Protection_Loaded;
        }

        /// <summary>
        /// Runs when the application exits while this control's handler is attached, and requests
        /// cancellation of a running scan. Any exception is logged and swallowed so that exit
        /// processing continues.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                if (_scanCts != null && _isScanning)
                {
                    LoggingService.LogInfo("Cancelling scan due to application exit", nameof(Protection));
                    _scanCts.Cancel();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error cancelling scan on application exit", nameof(Protection), ex);
            }
        }

        /// <summary>
        /// Scans every ready fixed drive one after another with a single StreamingFolderScanner and
        /// merges the results into one list. Progress counters are carried across drives through
        /// the cumulative bases. A completed scan is then auto-quarantined, logged to history,
        /// written to the CSV log and shown in a modal results window. Cancellation and errors are
        /// recorded in history too, and the finally block always restores the idle UI and drops the
        /// token source.
        /// </summary>
        private async Task StartDeepSystemScanAsync()
        {
            if (_isScanning) return;

            // Keeps only drives that are ready and of type Fixed, so removable, network and
            // optical drives are skipped; each entry is a root path such as "C:\".
            var drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .Select(d => d.RootDirectory.FullName)
                .ToList();

            // Returns before BeginScanUiFlip, so when no drive qualifies nothing about the
            // scanning state or UI has changed yet.
            if (drives.Count == 0)
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("ProtectionNoDrivesMessage"),
                    Localizer.Get("ProtectionNoDrivesTitle"));
                return;
            }

            string scanTypeDisplay = Localizer.Get("ScanHistoryTypeDeep");
            string drivesText = String.Join(", ", drives);
            // Must run before the token source and progress callback are created: it sets
            // _isScanning, zeroes the cumulative bases that the callback reads, subscribes to the
            // hub and restarts the stopwatch.
            BeginScanUiFlip();

            ButtonStackPanel.Visibility = Visibility.Hidden;
            scanSpinner.Visibility = Visibility.Visible;
            lblSelectedFolder.Text = Localizer.Format("ProtectionScanningDrivesFormat", drives.Count, drivesText);
            lblFileScan.Text = Localizer.Get("ProtectionDeepScanStarting");
            // Starts the bar at 0 of 1 until the first progress report supplies the real maximum.
            ScanProgressBar.Value = 0;
            ScanProgressBar.Maximum = 1;

            _scanCts = new CancellationTokenSource();
            _selectedFolder = Localizer.Format("ProtectionSystemDrivesFormat", drivesText);
            // Concurrency 8 and batch size 200 go in as the scanner's first two constructor
            // arguments; the same scanner instance is reused for every drive.
            int streamingConcurrency = 8;
            const int batchSize = 200;

            var streamingScanner = new StreamingFolderScanner(
                batchSize,
                streamingConcurrency,
                true,
                false,
                true,
                null
            );

            // Collects the results of all drives; the three locals below hold the most recent
            // counts reported for the drive currently being scanned.
            var allResults = new List<ScanResult>();
            var wasCancelled = false;
            var sonSurucuTaranan = 0;
            var sonSurucuBulunan = 0;
            var sonSurucuTehdit = 0;

            // Progress<T> captures the synchronization context of the thread that creates it, here
            // the UI thread, so this callback runs on the dispatcher and may touch controls
            // directly.
            var progress = new Progress<ScanProgress>(report =>
            {
                // The control can be torn down while the scan keeps running; with its named
                // elements gone the report is dropped.
                if (ScanProgressBar is null || lblFileScan is null)
                    return;

                try
                {
                    // Remembered so that, once this drive finishes, its final counts can be folded
                    // into the cumulative bases.
                    sonSurucuTaranan = report.FilesScanned;
                    sonSurucuBulunan = report.FilesEnumerated;
                    sonSurucuTehdit = report.ThreatsFound;

                    // Adds this drive's count to the totals from earlier drives and clamps the sum
                    // into int range. Example: base 2,000 plus report 300 gives 2,300, and a sum
                    // above int.MaxValue shows as int.MaxValue.
                    int combinedScanned = ClampLongToInt(_cumulativeBaseScanned + report.FilesScanned);
                    int combinedEnumerated = ClampLongToInt(_cumulativeBaseEnumerated + report.FilesEnumerated);
                    int combinedThreats = ClampLongToInt(_cumulativeBaseThreats + report.ThreatsFound);

                    // Uses the larger of enumerated and scanned so Value can never exceed Maximum
                    // even when scanning outpaces enumeration; the floor of 1 keeps the bar's
                    // range non-empty before any file is seen.
                    int progressMax = Math.Max(combinedEnumerated, combinedScanned);
                    if (progressMax <= 0)
                        progressMax = 1;

                    // While files are still being enumerated the total is unknown, so the bar
                    // animates indeterminately, and it switches back to determinate in the other
                    // phases.
                    bool enumeratingPhase = report.Phase == ScanPhase.Enumerating;
                    if (ScanProgressBar.IsIndeterminate != enumeratingPhase)
                        ScanProgressBar.IsIndeterminate = enumeratingPhase;

                    // Assigned only on change to avoid raising a property update on every report.
                    if (ScanProgressBar.Maximum != progressMax)
                        ScanProgressBar.Maximum = progressMax;

                    ScanProgressBar.Value = Math.Min(combinedScanned, progressMax);

                    // Sets a phase-specific status text. ApplyScanProgressUi, called next,
                    // replaces lblFileScan with the plain counts format as soon as any scanned or
                    // enumerated count is above zero.
                    switch (report.Phase)
                    {
                        case ScanPhase.Enumerating:
                            lblFileScan.Text = Localizer.Format("ProtectionScanEnumeratingFormat", combinedEnumerated);
                            break;
                        case ScanPhase.Scanning:
                            lblFileScan.Text = Localizer.Format(
                                "ProtectionDeepScanProgressFormat",
                                combinedScanned,
                                combinedEnumerated,
                                combinedThreats);
                            break;
                        case ScanPhase.Completed:
                            lblFileScan.Text = Localizer.Format(
                                "ProtectionDeepScanCompleteFormat",
                                combinedScanned,
                                combinedThreats);
                            break;
                    }

                    ApplyScanProgressUi(
                        combinedScanned,
                        combinedEnumerated,
                        combinedThreats,
                        report.CurrentDirectory,
                        report.CurrentFile);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug($"UI update failed (control may be unloaded): {ex.Message}", nameof(Protection));
                }
            });

            try
            {
                // Drives are scanned sequentially; cancellation is checked before each one so a
                // cancel between drives stops the loop without starting the next.
                foreach (var drivePath in drives)
                {
                    if (_scanCts == null || _scanCts.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        break;
                    }

                    if (lblSelectedFolder is not null)
                    {
                        // Shows the drive's 1-based position, e.g. the second of three drives
                        // gives 2 and 3 as the format arguments.
                        lblSelectedFolder.Text = Localizer.Format(
                            "ProtectionScanningDriveFormat",
                            drivePath,
                            drives.IndexOf(drivePath) + 1,
                            drives.Count);
                    }

                    LoggingService.LogInfo($"Starting deep scan of drive: {drivePath}", nameof(Protection));

                    // Awaits the whole drive, with progress flowing through the callback above
                    // meanwhile. Each returned item is projected into a new ScanResult with the
                    // same field values, so the list holds ScanResult objects regardless of the
                    // scanner's element type.
                    var driveResults = (await streamingScanner.ScanStreamingAsync(
                        drivePath,
                        progress,
                        _scanCts?.Token ?? CancellationToken.None,
                        scanType: "Deep Scan"))
                        .Select(r => new ScanResult
                        {
                            FileName = r.FileName,
                            Size = r.Size,
                            Path = r.Path,
                            Status = r.Status,
                            IsInfected = r.IsInfected,
                            VirusLevel = r.VirusLevel,
                            TehditAdi = r.TehditAdi,
                            TehditTuru = r.TehditTuru,
                            TaramaMotoru = r.TaramaMotoru,
                            Veritabani = r.Veritabani,
                            TaramaDetayi = r.TaramaDetayi
                        })
                        .ToList();

                    allResults.AddRange(driveResults);

                    // Folds this drive's final counts into the bases and then zeroes the locals.
                    // Without the reset, a following drive that never reports would add the
                    // previous drive's counts a second time.
                    _cumulativeBaseScanned += sonSurucuTaranan;
                    _cumulativeBaseEnumerated += sonSurucuBulunan;
                    _cumulativeBaseThreats += sonSurucuTehdit;
                    sonSurucuTaranan = sonSurucuBulunan = sonSurucuTehdit = 0;
                }

                // Re-evaluated after the loop because cancellation can also land mid-drive; a
                // scanner that honours the token throws instead and ends up in the
                // OperationCanceledException handler.
                wasCancelled = _scanCts == null || _scanCts.IsCancellationRequested;
                // Auto-quarantine only runs on a completed scan, and its count is written into the
                // history entry as the quarantined total.
                int autoQuarantinedCount = wasCancelled ? 0 : AutoQuarantineCertainRansomware(allResults);

                // History is written before the cancellation branch so partial, cancelled runs are
                // recorded with whatever results they gathered.
                LogScanToHistory("Deep Scan", allResults, _selectedFolder, wasCancelled,
                    quarantinedOverride: autoQuarantinedCount);

                if (wasCancelled)
                {
                    // A cancelled run shows how many results were collected and leaves; the
                    // finally block still restores the UI and disposes the token source.
                    lblFileScan.Text = Localizer.Format("ProtectionScanCancelledAfterFormat", scanTypeDisplay, allResults.Count);
                    return;
                }

                var infectedCount = allResults.Count(r => r.IsInfected);
                lblFileScan.Text = Localizer.Format("ProtectionScanSummaryFormat", scanTypeDisplay, allResults.Count, infectedCount);

                // Copied into locals that the background lambda captures, so the write does not
                // read instance fields from the worker thread.
                var csvLogPath = _scanLogPath;
                var csvResults = allResults;
                // The CSV is written on the thread pool; ConfigureAwait(true) resumes on the UI
                // thread, which the results window created next requires.
                await Task.Run(() =>
                {
                    // Opens with append false, so the file always contains only the most recent
                    // completed scan.
                    using var writer = new StreamWriter(csvLogPath, false);
                    // Header for ten columns; each data row below writes its values in this same
                    // order.
                    writer.WriteLine("FileName,Size,Path,Status,VirusLevel,ScannedAt,IsInfected,ThreatName,Engine,Detail");
                    foreach (var r in csvResults)
                    {
                        string filePath = r.Path ?? string.Empty;
                        // Falls back to formatting the file size from the path when the scanner
                        // supplied none.
                        string fileSize = r.Size ?? GetFormattedFileSize(filePath);
                        // Status and level are normalised through TaramaKayitCsv, the same helpers
                        // used for the results window and history, so all three show the same
                        // codes.
                        string durum = TaramaKayitCsv.DurumDuzelt(r.Status);
                        string tehditSeviyesi = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel);
                        // ScannedAt is the moment the CSV row is written, in the current culture's
                        // short date and time ("g") format.
                        string scannedAt = DateTime.Now.ToString("g");
                        string isInfected = r.IsInfected ? "true" : "false";
                        string threatName = r.TehditAdi ?? string.Empty;
                        string engine = r.TaramaMotoru ?? string.Empty;
                        string detail = r.TaramaDetayi ?? string.Empty;
                        // Every field goes through Kacis before the comma join, so values
                        // containing separators do not shift columns.
                        string line =
                            TaramaKayitCsv.Kacis(r.FileName ?? string.Empty) + "," +
                            TaramaKayitCsv.Kacis(fileSize) + "," +
                            TaramaKayitCsv.Kacis(filePath) + "," +
                            TaramaKayitCsv.Kacis(durum) + "," +
                            TaramaKayitCsv.Kacis(tehditSeviyesi) + "," +
                            TaramaKayitCsv.Kacis(scannedAt) + "," +
                            TaramaKayitCsv.Kacis(isInfected) + "," +
                            TaramaKayitCsv.Kacis(threatName) + "," +
                            TaramaKayitCsv.Kacis(engine) + "," +
                            TaramaKayitCsv.Kacis(detail);
                        writer.WriteLine(line);
                    }
                }).ConfigureAwait(true);

                // Owned by the window that hosts this control, so the modal dialog stays in front
                // of it.
                var resultsWindow = new ScanResultsWindow
                {
                    Owner = Window.GetWindow(this)
                };
                foreach (var r in allResults)
                {
                    string durum = TaramaKayitCsv.DurumDuzelt(r.Status);
                    string tehditSeviyesi = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel);
                    // Each row is an anonymous object that carries both the normalised code
                    // (Status, VirusLevel) and its localized display text, and shows the
                    // not-available text for blank threat, engine and detail fields.
                    resultsWindow.ResultsListView.Items.Add(new
                    {
                        FileName = r.FileName,
                        Size = r.Size ?? GetFormattedFileSize(r.Path),
                        Path = r.Path,
                        Status = durum,
                        StatusDisplay = DurumGosterimi(durum),
                        VirusLevel = tehditSeviyesi,
                        VirusLevelDisplay = TehditSeviyesiGosterimi(tehditSeviyesi),
                        IsInfected = r.IsInfected,
                        ThreatName = DisplayOrNotAvailable(r.TehditAdi),
                        Engine = DisplayOrNotAvailable(r.TaramaMotoru),
                        Detail = DisplayOrNotAvailable(r.TaramaDetayi)
                    });
                }

                resultsWindow.SetStats(allResults.Count, infectedCount, scanTypeDisplay);
                // Stops the clock before the modal dialog opens so the elapsed time shown excludes
                // time spent reading results. ShowDialog blocks until the window closes, so the
                // finally block, and with it the reset of _isScanning, runs only afterwards.
                FreezeElapsedTimer();
                resultsWindow.ShowDialog();
            }
            catch (OperationCanceledException)
            {
                if (lblFileScan is not null)
                    lblFileScan.Text = Localizer.Format("ProtectionScanCancelledFormat", scanTypeDisplay);
                wasCancelled = true;
                LogScanToHistory("Deep Scan", allResults, _selectedFolder, true);
            }
            catch (Exception ex)
            {
                if (lblFileScan is not null)
                    lblFileScan.Text = Localizer.Format("ProtectionScanFailedStatusFormat", scanTypeDisplay, ex.Message);

                LoggingService.LogError("Deep system scan failed", nameof(Protection), ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ProtectionScanFailedMessageFormat", scanTypeDisplay, ex.Message),
                    Localizer.Get("ProtectionScanErrorTitle"));

                LogScanToHistory("Deep Scan", allResults, _selectedFolder, false, ex);
            }
            finally
            {
                // Cleanup touches controls, so it runs only if they still exist; a failure is
                // logged at debug level so token disposal below still happens.
                if (scanSpinner is not null && ButtonStackPanel is not null)
                {
                    try
                    {
                        EndScanUiFlip();
                        scanSpinner.Visibility = Visibility.Hidden;
                        ButtonStackPanel.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogDebug($"UI cleanup failed (control may be unloaded): {ex.Message}", nameof(Protection));
                    }
                }
                // Cancel before Dispose stops any work still observing the token; nulling in the
                // inner finally lets the next scan and the cancel button see that no scan is
                // active even if Dispose throws.
                if (_scanCts != null)
                {
                    try
                    {
                        _scanCts.Cancel();
                        _scanCts.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogDebug($"Error disposing cancellation token: {ex.Message}", nameof(Protection));
                    }
                    finally
                    {
                        _scanCts = null;
                    }
                }
            }
        }


        /// <summary>
        /// Scans one folder with a streaming scanner and is entered from the folder-picker button.
        /// isDeepScan switches the history type, labels and concurrency (8 instead of 6). As there
        /// is a single target, progress counts come straight from each report with no cumulative
        /// base. After a scan that was not cancelled it may shut the PC down when the checkbox is
        /// ticked.
        /// </summary>
        private async Task StartStreamingScanAsync(string folderToScan, bool isDeepScan = false)
        {
            if (_isScanning)
            {
                return;
            }

            // Validation happens before BeginScanUiFlip, so a missing or blank folder only shows a
            // warning and leaves the control idle.
            if (string.IsNullOrWhiteSpace(folderToScan) || !System.IO.Directory.Exists(folderToScan))
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("ProtectionFolderNotFoundMessage"),
                    Localizer.Get("ProtectionFolderNotFoundTitle"));
                return;
            }

            // scanType is the fixed English value stored in history and passed to the scanner;
            // scanTypeDisplay is the localized text for labels and the results window.
            string scanType = isDeepScan ? "Deep Scan" : "Custom Scan";
            string scanTypeDisplay = isDeepScan ? Localizer.Get("ScanHistoryTypeDeep") : Localizer.Get("ScanHistoryTypeCustom");
            _selectedFolder = folderToScan;

            BeginScanUiFlip();

            ButtonStackPanel.Visibility = Visibility.Hidden;
            scanSpinner.Visibility = Visibility.Visible;

            lblSelectedFolder.Text = isDeepScan
                ? Localizer.Format("ProtectionSelectedFolderDeepModeFormat", folderToScan)
                : folderToScan;

            lblFileScan.Text = Localizer.Format("ProtectionScanPreparingFormat", folderToScan);
            ScanProgressBar.Value = 0;
            ScanProgressBar.Maximum = 1;

            _scanCts = new CancellationTokenSource();

            int streamingConcurrency = isDeepScan ? 8 : 6;
            int streamingBatchSize = 200;

            var streamingScanner = new StreamingFolderScanner(
                streamingBatchSize,
                streamingConcurrency,
                true,
                true,
                true,
                null
            );

            // Starts as an empty list so both catch blocks can pass it to history even when the
            // scanner throws before returning.
            IList<ScanResult> results = new List<ScanResult>();
            var wasCancelled = false;
            // Single-target progress: unlike the multi-target scans there is no base to add, so
            // counts go to the UI as reported.
            var progress = new Progress<ScanProgress>(report =>
            {
                if (ScanProgressBar is null || lblFileScan is null)
                {
                    return;
                }

                try
                {
                    // Same range rule as the multi-target callbacks: the maximum is the larger of
                    // enumerated and scanned, never below 1.
                    int progressMax = Math.Max(report.FilesEnumerated, report.FilesScanned);
                    if (progressMax <= 0)
                    {
                        progressMax = 1;
                    }

                    bool enumeratingPhase = report.Phase == ScanPhase.Enumerating;
                    if (ScanProgressBar.IsIndeterminate != enumeratingPhase)
                    {
                        ScanProgressBar.IsIndeterminate = enumeratingPhase;
                    }

                    if (ScanProgressBar.Maximum != progressMax)
                    {
                        ScanProgressBar.Maximum = progressMax;
                    }

                    ScanProgressBar.Value = Math.Min(report.FilesScanned, progressMax);

                    switch (report.Phase)
                    {
                        case ScanPhase.Enumerating:
                            lblFileScan.Text = Localizer.Format("ProtectionScanEnumeratingFormat", report.FilesEnumerated);
                            break;
                        case ScanPhase.Scanning:
                            lblFileScan.Text = Localizer.Format(
                                "ProtectionScanProgressFormat",
                                report.FilesScanned,
                                report.FilesEnumerated,
                                report.ThreatsFound);
                            break;
                        case ScanPhase.Completed:
                            lblFileScan.Text = Localizer.Format(
                                "ProtectionScanCompleteFormat",
                                report.FilesScanned,
                                report.ThreatsFound);
                            break;
                    }

                    ApplyScanProgressUi(
                        report.FilesScanned,
                        report.FilesEnumerated,
                        report.ThreatsFound,
                        report.CurrentDirectory,
                        report.CurrentFile);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug($"UI update failed (control may be unloaded): {ex.Message}", nameof(Protection));
                }
            });

            try
            {
                // The single folder is scanned in one await; the projection copies each returned
                // field into a new ScanResult.
                results = (await streamingScanner.ScanStreamingAsync(folderToScan, progress, _scanCts?.Token ?? CancellationToken.None, scanType))
                    .Select(r => new ScanResult
                    {
                        FileName = r.FileName,
                        Size = r.Size,
                        Path = r.Path,
                        Status = r.Status,
                        IsInfected = r.IsInfected,
                        VirusLevel = r.VirusLevel,
                        TehditAdi = r.TehditAdi,
                        TehditTuru = r.TehditTuru,
                        TaramaMotoru = r.TaramaMotoru,
                        Veritabani = r.Veritabani,
                        TaramaDetayi = r.TaramaDetayi
                    })
                    .ToList();
                // Cancellation that the scanner reports by returning early rather than throwing is
                // caught here and handled like a cancelled run.
                wasCancelled = _scanCts == null || _scanCts.IsCancellationRequested;
                int autoQuarantinedCount = wasCancelled ? 0 : AutoQuarantineCertainRansomware(results);

                // Logged before the cancellation branch so a cancelled run still leaves a history
                // entry with its partial results.
                LogScanToHistory(scanType, results, folderToScan, wasCancelled,
                    quarantinedOverride: autoQuarantinedCount);

                if (wasCancelled)
                {
                    if (lblFileScan is not null)
                    {
                        lblFileScan.Text = Localizer.Format("ProtectionScanCancelledAfterFormat", scanTypeDisplay, results.Count);
                    }
                    return;
                }

                var infectedCount = results.Count(r => r.IsInfected);
                if (lblFileScan is not null)
                {
                    lblFileScan.Text = Localizer.Format("ProtectionScanSummaryFormat", scanTypeDisplay, results.Count, infectedCount);
                }

                // Writes the same ten-column CSV as the other streaming scans, on the thread pool,
                // then resumes on the UI thread.
                var csvLogPath = _scanLogPath;
                var csvResults = results;
                await Task.Run(() =>
                {
                    using var writer = new StreamWriter(csvLogPath, false);
                    writer.WriteLine("FileName,Size,Path,Status,VirusLevel,ScannedAt,IsInfected,ThreatName,Engine,Detail");
                    foreach (var r in csvResults)
                    {
                        string filePath = r.Path ?? string.Empty;
                        string fileSize = r.Size ?? GetFormattedFileSize(filePath);
                        string durum = TaramaKayitCsv.DurumDuzelt(r.Status);
                        string tehditSeviyesi = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel);
                        string scannedAt = DateTime.Now.ToString("g");
                        string isInfected = r.IsInfected ? "true" : "false";
                        string threatName = r.TehditAdi ?? string.Empty;
                        string engine = r.TaramaMotoru ?? string.Empty;
                        string detail = r.TaramaDetayi ?? string.Empty;
                        string line =
                            TaramaKayitCsv.Kacis(r.FileName ?? string.Empty) + "," +
                            TaramaKayitCsv.Kacis(fileSize) + "," +
                            TaramaKayitCsv.Kacis(filePath) + "," +
                            TaramaKayitCsv.Kacis(durum) + "," +
                            TaramaKayitCsv.Kacis(tehditSeviyesi) + "," +
                            TaramaKayitCsv.Kacis(scannedAt) + "," +
                            TaramaKayitCsv.Kacis(isInfected) + "," +
                            TaramaKayitCsv.Kacis(threatName) + "," +
                            TaramaKayitCsv.Kacis(engine) + "," +
                            TaramaKayitCsv.Kacis(detail);
                        writer.WriteLine(line);
                    }
                }).ConfigureAwait(true);

                // Builds and shows the same results window as the deep scan, with one anonymous
                // row per result.
                var resultsWindow = new ScanResultsWindow
                {
                    Owner = Window.GetWindow(this)
                };
                foreach (var r in results)
                {
                    string durum = TaramaKayitCsv.DurumDuzelt(r.Status);
                    string tehditSeviyesi = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel);
                    resultsWindow.ResultsListView.Items.Add(new
                    {
                        FileName = r.FileName,
                        Size = r.Size ?? GetFormattedFileSize(r.Path),
                        Path = r.Path,
                        Status = durum,
                        StatusDisplay = DurumGosterimi(durum),
                        VirusLevel = tehditSeviyesi,
                        VirusLevelDisplay = TehditSeviyesiGosterimi(tehditSeviyesi),
                        IsInfected = r.IsInfected,
                        ThreatName = DisplayOrNotAvailable(r.TehditAdi),
                        Engine = DisplayOrNotAvailable(r.TaramaMotoru),
                        Detail = DisplayOrNotAvailable(r.TaramaDetayi)
                    });
                }

                resultsWindow.SetStats(results.Count, infectedCount, scanTypeDisplay);
                // Frozen before the modal window so the counter shows scan time only; cleanup in
                // finally waits until the window is closed.
                FreezeElapsedTimer();
                resultsWindow.ShowDialog();
            }
            catch (OperationCanceledException)
            {
                lblFileScan.Text = Localizer.Format("ProtectionScanCancelledFormat", scanTypeDisplay);
                wasCancelled = true;
                LogScanToHistory(scanType, results, folderToScan, true);
            }
            catch (Exception ex)
            {
                if (lblFileScan is not null)
                {
                    lblFileScan.Text = Localizer.Format("ProtectionScanFailedStatusFormat", scanTypeDisplay, ex.Message);
                }

                LoggingService.LogError("Streaming scan failed", nameof(Protection), ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ProtectionScanFailedMessageFormat", scanTypeDisplay, ex.Message),
                    Localizer.Get("ProtectionScanErrorTitle"));

                LogScanToHistory(scanType, results, folderToScan, false, ex);
            }
            finally
            {
                // Same teardown order as the other scans: UI reset through EndScanUiFlip, then
                // cancel, dispose and null the token source.
                if (scanSpinner is not null && ButtonStackPanel is not null)
                {
                    try
                    {
                        EndScanUiFlip();
                        scanSpinner.Visibility = Visibility.Hidden;
                        ButtonStackPanel.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogDebug($"UI cleanup failed (control may be unloaded): {ex.Message}", nameof(Protection));
                    }
                }
                if (_scanCts != null)
                {
                    try
                    {
                        _scanCts.Cancel();
                        _scanCts.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogDebug($"Error disposing cancellation token: {ex.Message}", nameof(Protection));
                    }
                    finally
                    {
                        _scanCts = null;
                    }
                }

                // Only cancellation suppresses the shutdown, so both a completed scan and one that
                // ended in the error handler reach it. The command is launched without a window
                // using the path returned by SistemAraci.Yol; "/s /t 0" asks Windows to shut down
                // with a zero-second delay.
                if (chkTurnOffPCAfterScanning is not null)
                {
                    if (chkTurnOffPCAfterScanning.IsChecked == true && !wasCancelled)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo($"{SistemAraci.Yol("shutdown")}", "/s /t 0")
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false
                            });
                        }
                        catch (Exception ex)
                        {
                            // If the process cannot be started the user sees an error and the PC
                            // stays on.
                            MessageBoxService.ShowError(
                                Localizer.Format("ProtectionShutdownFailedMessageFormat", ex.Message),
                                Localizer.Get("ProtectionShutdownErrorTitle"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the stopwatch's elapsed time into lblCounter once a second. The "hh" specifier
        /// shows hours 00–23 only, so whole days are not displayed; any failure is ignored.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (lblCounter is not null && _stopwatch is not null)
            {
                try
                {
                    lblCounter.Text = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Detaches the language handler and stops the display timer. The stopwatch keeps running,
        /// and the scan task is not cancelled here, so Protection_Loaded can restore the display if
        /// the control returns.
        /// </summary>
        private void Protection_Unloaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                LanguageManager.LanguageChanged -= OnLanguageChanged;

                // The exit handler stays attached while a scan runs, so closing the app can still
                // cancel that scan after the control has left the visual tree.
                if (!_isScanning && Application.Current != null)
                {
                    Application.Current.Exit -= Application_Exit;
                }
                if (_timer != null && _timer.IsEnabled)
                {
                    _timer.Stop();
                }
                LoggingService.LogDebug("Protection control unloaded, but scan continues in background", nameof(Protection));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error during Protection control unload cleanup", nameof(Protection), ex);
            }
        }

        /// <summary>
        /// Reattaches handlers each time the control is shown and, if a scan kept running while it
        /// was unloaded, puts the scanning UI back: counter, timer, cancel button, hidden buttons
        /// and visible spinner.
        /// </summary>
        private void Protection_Loaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                LanguageManager.LanguageChanged += OnLanguageChanged;

                if (Application.Current != null)
                {
                    // Removing before adding keeps exactly one subscription, because Unloaded may
                    // have left the handler attached while a scan ran.
                    Application.Current.Exit -= Application_Exit;
                    Application.Current.Exit += Application_Exit;
                }

                // _isScanning plus a running stopwatch identifies a scan that continued in the
                // background while the control was away.
                if (_isScanning && _stopwatch != null && _stopwatch.IsRunning)
                {
                    if (lblCounter != null)
                    {
                        lblCounter.Text = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
                    }
                    if (_timer != null && !_timer.IsEnabled)
                    {
                        _timer.Start();
                        LoggingService.LogDebug("Restarted timer for ongoing scan", nameof(Protection));
                    }

                    if (btnCancelScan != null)
                    {
                        btnCancelScan.Visibility = Visibility.Visible;
                    }
                    if (ButtonStackPanel != null)
                    {
                        ButtonStackPanel.Visibility = Visibility.Hidden;
                    }
                    if (scanSpinner != null)
                    {
                        scanSpinner.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error during Protection control load", nameof(Protection), ex);
            }
        }

        /// <summary>
        /// During a scan the live status text is left alone; otherwise the ready text is shown in
        /// the new language together with the last selected folder, or the not-available text.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            if (_isScanning)
                return;

            if (lblFileScan is not null)
                lblFileScan.Text = Localizer.Get("ScanReadyStatus");

            if (lblSelectedFolder is not null)
            {
                lblSelectedFolder.Text = string.IsNullOrWhiteSpace(_selectedFolder)
                    ? Localizer.Get("CommonNotAvailable")
                    : _selectedFolder;
            }
        }
        /// <summary>
        /// async void event handler: picks a folder and starts a non-deep single-folder scan on it.
        /// Choosing nothing leaves the current state unchanged.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);

            var fileDialog = new FolderBrowseDialog
            {
                Owner = parentWindow
            };

            if (fileDialog.ShowDialog() == true)
            {
                _selectedFolder = fileDialog.SelectedPath;
                lblSelectedFolder.Text = _selectedFolder;

                await StartStreamingScanAsync(_selectedFolder, isDeepScan: false);
            }
        }


        /// <summary>
        /// Only requests cancellation; the scan notices it at its next check or through the token.
        /// Disabling the button prevents repeated requests, and EndScanUiFlip re-enables and hides
        /// it when the scan ends.
        /// </summary>
        private void btnCancelScan_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning && _scanCts != null)
            {
                _scanCts.Cancel();
                lblFileScan.Text = Localizer.Get("ProtectionScanCancelling");
                btnCancelScan.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns the control to idle: stops timing, clears _isScanning, unsubscribes from the hub
        /// so no further snapshots are applied, and hides the cancel button. It clears an
        /// indeterminate bar because the quick scan never does so itself.
        /// </summary>
        private void EndScanUiFlip()
        {
            _timer.Stop();
            _stopwatch.Stop();
            _isScanning = false;
            if (_scanProgressSubscribed)
            {
                ScanProgressHub.ProgressUpdated -= OnScanProgressUpdated;
                _scanProgressSubscribed = false;
            }
            btnCancelScan.Visibility = Visibility.Hidden;
            btnCancelScan.IsEnabled = true;

            if (ScanProgressBar is not null && ScanProgressBar.IsIndeterminate)
                ScanProgressBar.IsIndeterminate = false;
        }

        /// <summary>
        /// Enters the scanning state that every scan needs before creating its scanner. It sets the
        /// flag, zeroes the cumulative bases, clears the live list, subscribes to the hub once,
        /// shows the cancel button, and restarts the clock at 00:00:00.
        /// </summary>
        private void BeginScanUiFlip()
        {
            _isScanning = true;
            _cumulativeBaseScanned = 0;
            _cumulativeBaseEnumerated = 0;
            _cumulativeBaseThreats = 0;
            ResetLiveScanUi();
            if (!_scanProgressSubscribed)
            {
                ScanProgressHub.ProgressUpdated += OnScanProgressUpdated;
                _scanProgressSubscribed = true;
            }
            if (btnCancelScan is not null)
            {
                btnCancelScan.Visibility = Visibility.Visible;
                btnCancelScan.IsEnabled = true;
            }
            _scanStartTime = DateTime.Now;
            // Restart zeroes and starts the stopwatch in one step, so the elapsed time from a
            // previous scan never carries over.
            _stopwatch?.Restart();
            if (lblCounter is not null)
                lblCounter.Text = "00:00:00";
            if (_timer is not null && !_timer.IsEnabled)
                _timer.Start();
        }

        /// <summary>
        /// Gets formatted file size using FileSizeFormatter.
        /// </summary>
        private string GetFormattedFileSize(string filePath)
        {
            return FileSizeFormatter.FormatFileSize(filePath);
        }

        /// <summary>
        /// Stops the display timer and stopwatch and writes the final value, so the counter stays
        /// at the scan's duration while the results window is open.
        /// </summary>
        private void FreezeElapsedTimer()
        {
            if (_timer is not null)
                _timer.Stop();

            if (_stopwatch is not null)
            {
                _stopwatch.Stop();
                if (lblCounter is not null)
                    lblCounter.Text = _stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
            }
        }

        /// <summary>
        /// Blank, whitespace or null values become the localized not-available text; anything else
        /// is returned unchanged.
        /// </summary>
        private string DisplayOrNotAvailable(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? Localizer.Get("CommonNotAvailable") : value;
        }

        /// <summary>
        /// Maps a normalised status code to a localized label, ignoring case and surrounding
        /// spaces. Several codes share a label: for example " Block " and "karantina" both give
        /// ScanStatusInfected. An unknown code is returned as given and blank input gives the
        /// unknown text.
        /// </summary>
        private string DurumGosterimi(string durum)
        {
            if (string.IsNullOrWhiteSpace(durum))
                return Localizer.Get("CommonUnknown");

            return durum.Trim().ToLowerInvariant() switch
            {
                "karantina" or "block" => Localizer.Get("ScanStatusInfected"),
                "allow" or "izle" => Localizer.Get("ScanStatusClean"),
                "sandbox_gerekli" => Localizer.Get("ScanStatusSkipped"),
                "infected" => Localizer.Get("ScanStatusInfected"),
                "clean" => Localizer.Get("ScanStatusClean"),
                "skipped" => Localizer.Get("ScanStatusSkipped"),
                "error" => Localizer.Get("ScanStatusError"),
                _ => durum
            };
        }

        /// <summary>
        /// Same approach for threat levels: both spellings in each pair map to one localized level,
        /// e.g. "HIGH" and "yuksek" both give ThreatLevelHigh, and unrecognised levels pass through
        /// unchanged.
        /// </summary>
        private string TehditSeviyesiGosterimi(string tehditSeviyesi)
        {
            if (string.IsNullOrWhiteSpace(tehditSeviyesi))
                return Localizer.Get("CommonUnknown");

            return tehditSeviyesi.Trim().ToLowerInvariant() switch
            {
                "kritik" or "critical" => Localizer.Get("ThreatLevelCritical"),
                "yuksek" or "high" => Localizer.Get("ThreatLevelHigh"),
                "medium" or "orta" => Localizer.Get("ThreatLevelMedium"),
                "dusuk" or "low" => Localizer.Get("ThreatLevelLow"),
                _ => tehditSeviyesi
            };
        }

        /// <summary>
        /// Builds a history entry on the calling thread and saves it on the thread pool without
        /// awaiting. Counts default to the result list's size and infected count unless overrides
        /// are given, as the quick scan does with the scanner's own file count. The status is
        /// chosen in the order Cancelled, Error, Threats Found, Clean: a cancelled run that also
        /// had an error is still "Cancelled".
        /// </summary>
        private void LogScanToHistory(string scanType, IList<ScanResult>? scanResults, string? scanPath,
            bool wasCancelled, Exception? error = null, int? filesScannedOverride = null, int? threatsFoundOverride = null, int? quarantinedOverride = null)
        {
            try
            {
                // Read at call time; the streaming scans call this before the results window
                // opens, so the duration does not include time the user spends viewing results.
                var duration = _stopwatch.Elapsed;
                var scanDate = _scanStartTime;
                int filesScanned = filesScannedOverride ?? (scanResults?.Count ?? 0);
                int threatsFound = threatsFoundOverride ?? (scanResults?.Count(r => r.IsInfected) ?? 0);

                var resultEntries = new List<ScanResult>();
                if (scanResults is not null)
                {
                    foreach (var r in scanResults)
                    {
                        // Only infected results are persisted; the cap is checked before each add,
                        // so 600 infected results keep the first 500 in list order.
                        if (!r.IsInfected)
                            continue;
                        if (resultEntries.Count >= MaxPersistedResultsPerScan)
                            break;

                        // Nulls are replaced with empty strings or derived values (file name from
                        // the path, formatted size) so the stored entry has no null text fields.
                        resultEntries.Add(new ScanResult
                        {
                            FileName = r.FileName ?? Path.GetFileName(r.Path ?? ""),
                            Size = r.Size ?? GetFormattedFileSize(r.Path ?? ""),
                            Path = r.Path ?? "",
                            Status = TaramaKayitCsv.DurumDuzelt(r.Status),
                            IsInfected = r.IsInfected,
                            VirusLevel = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel),
                            TehditAdi = r.TehditAdi ?? string.Empty,
                            TehditTuru = r.TehditTuru ?? string.Empty,
                            TaramaMotoru = r.TaramaMotoru ?? string.Empty,
                            Veritabani = r.Veritabani ?? string.Empty,
                            TaramaDetayi = r.TaramaDetayi ?? string.Empty
                        });
                    }
                }

                var historyEntry = new ScanHistoryEntry
                {
                    ScanDate = scanDate,
                    ScanType = scanType,
                    FilesScanned = filesScanned,
                    ThreatsFound = threatsFound,
                    Quarantined = quarantinedOverride ?? 0,
                    Deleted = 0,
                    Duration = duration,
                    ScanPath = scanPath ?? Localizer.Get("CommonNotAvailable"),
                    Status = wasCancelled ? "Cancelled" : (error != null ? "Error" : (threatsFound > 0 ? "Threats Found" : "Clean")),
                    ErrorMessage = error?.Message,
                    Results = resultEntries
                };

                // Fire-and-forget: the scan flow does not wait for the save, and a failure there
                // is only logged, never shown to the user.
                _ = Task.Run(() =>
                {
                    try
                    {
                        Services.ScanHistoryService.LogScanSession(historyEntry);
                        LoggingService.LogInfo($"Logged {scanType} to history: {filesScanned} files, {threatsFound} threats, duration: {duration.TotalSeconds:F1}s", nameof(Protection));
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("Failed to log scan to history (background)", nameof(Protection), ex);
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to log scan to history", nameof(Protection), ex);
            }
        }

        /// <summary>
        /// Handles progress snapshots published through ScanProgressHub. It ignores them when idle
        /// or when ScanType is "GercekZamanli", and marshals the update onto the dispatcher because
        /// the event may be raised off the UI thread. The cumulative bases are read when the queued
        /// action runs, so a multi-target scan shows totals consistent with the Progress callbacks.
        /// </summary>
        private void OnScanProgressUpdated(object? sender, ScanProgressSnapshot snapshot)
        {
            if (snapshot is null || !_isScanning)
                return;

            if (string.Equals(snapshot.ScanType, "GercekZamanli", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplyScanProgressUi(
                        ClampLongToInt(_cumulativeBaseScanned + snapshot.FilesScanned),
                        ClampLongToInt(_cumulativeBaseEnumerated + snapshot.FilesEnumerated),
                        ClampLongToInt(_cumulativeBaseThreats + snapshot.ThreatsFound),
                        snapshot.CurrentDirectory,
                        snapshot.CurrentFile);

                    if (snapshot.ScannedFiles is not null)
                    {
                        foreach (var detail in snapshot.ScannedFiles)
                        {
                            // The live list only receives threats or entries whose status contains
                            // one of these markers; ordinary clean files never reach it.
                            if (detail.IsThreat ||
                                (!string.IsNullOrEmpty(detail.Status) &&
                                 (detail.Status.IndexOf("KARANTINA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  detail.Status.IndexOf("ENGELLE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  detail.Status.IndexOf("Supheli", StringComparison.OrdinalIgnoreCase) >= 0)))
                            {
                                AddOrUpdateLiveScanItem(detail);
                            }
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug($"Scan progress hub UI update failed: {ex.Message}", nameof(Protection));
            }
        }

        /// <summary>
        /// Shared by all Progress callbacks and the hub handler so the bar, both counters and the
        /// current directory and file labels are always updated the same way. Counters are written
        /// only once some file has been seen, leaving the preparing text in place at zero.
        /// </summary>
        private void ApplyScanProgressUi(int filesScanned, int filesEnumerated, int threatsFound, string? currentDirectory, string? currentFile)
        {
            int progressMax = Math.Max(filesEnumerated, filesScanned);
            if (progressMax <= 0)
                progressMax = 1;

            if (ScanProgressBar is not null)
            {
                if (ScanProgressBar.Maximum != progressMax)
                    ScanProgressBar.Maximum = progressMax;
                ScanProgressBar.Value = Math.Min(filesScanned, progressMax);
            }

            if (filesEnumerated > 0 || filesScanned > 0)
            {
                if (lblFileScan is not null)
                    lblFileScan.Text = Localizer.Format("ProtectionScanStatusCountsFormat", filesScanned, filesEnumerated, threatsFound);
                if (lblScanCounters is not null)
                    lblScanCounters.Text = Localizer.Format("ProtectionScanStatusCountsFormat", filesScanned, filesEnumerated, threatsFound);
            }

            if (lblCurrentScanDirectory is not null)
            {
                lblCurrentScanDirectory.Text = string.IsNullOrWhiteSpace(currentDirectory)
                    ? Localizer.Get("CommonNotAvailable")
                    : Localizer.Format("ProtectionCurrentDirectoryFormat", currentDirectory);
            }

            if (lblCurrentScanFile is not null)
            {
                lblCurrentScanFile.Text = string.IsNullOrWhiteSpace(currentFile)
                    ? Localizer.Get("CommonNotAvailable")
                    : currentFile;
            }
        }

        /// <summary>
        /// Turns a scanned-file detail into a live-list row. A detail with a blank path is ignored.
        /// The engine text gets the database info appended after " | " when present. A threat's
        /// detail is its name, type and level joined with spaces, while other entries use their own
        /// detail or fall back to the status label.
        /// </summary>
        private void AddOrUpdateLiveScanItem(ScannedFileDetail detail)
        {
            if (detail is null || string.IsNullOrWhiteSpace(detail.FilePath))
                return;

            bool isSkipped = IsSkippedScanStatus(detail.Status);
            string statusDisplay = detail.IsThreat
                ? Localizer.Get("ScanProgressLiveStatusThreat")
                : (isSkipped ? Localizer.Get("ScanStatusSkipped") : Localizer.Get("ScanProgressLiveStatusClean"));
            string engine = string.IsNullOrWhiteSpace(detail.EngineName)
                ? Localizer.Get("ScanProgressLiveEngineNative")
                : detail.EngineName;
            if (!string.IsNullOrWhiteSpace(detail.DatabaseInfo))
                engine = $"{engine} | {detail.DatabaseInfo}";

            string detailText;
            if (detail.IsThreat)
            {
                detailText = $"{detail.ThreatName} {detail.ThreatType} {detail.ThreatLevel}".Trim();
            }
            else
            {
                detailText = !string.IsNullOrWhiteSpace(detail.Detail) ? detail.Detail : statusDisplay;
            }
            // A threat whose name, type and level are all blank trims to empty, so its row falls
            // back to the raw detail or the unknown text.
            if (string.IsNullOrWhiteSpace(detailText))
                detailText = !string.IsNullOrWhiteSpace(detail.Detail) ? detail.Detail : Localizer.Get("CommonUnknown");

            var entry = new LiveScanFileItem
            {
                FilePath = detail.FilePath,
                StatusDisplay = statusDisplay,
                EngineDisplay = engine,
                DetailDisplay = detailText,
                IsThreat = detail.IsThreat
            };

            // Paths are compared case-insensitively; an existing row for the same file is removed
            // so the new state appears once, at the top.
            for (int i = 0; i < _liveScanItems.Count; i++)
            {
                if (string.Equals(_liveScanItems[i].FilePath, entry.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    _liveScanItems.RemoveAt(i);
                    break;
                }
            }

            _liveScanItems.Insert(0, entry);

            // After inserting at the front, trimming from the end drops the oldest rows: the 201st
            // entry removes the one that was at the bottom.
            const int maxLiveRows = 200;
            while (_liveScanItems.Count > maxLiveRows)
                _liveScanItems.RemoveAt(_liveScanItems.Count - 1);

            // Every threat shown in the live list also goes to the security log with its engine
            // and detail text.
            if (detail.IsThreat)
            {
                LoggingService.LogSecurity(
                    $"Scan threat: file={detail.FilePath}; threat={detail.ThreatName}; type={detail.ThreatType}; " +
                    $"level={detail.ThreatLevel}; engine={engine}; detail={detail.Detail}",
                    nameof(Protection));
            }
        }

        /// <summary>
        /// Recognises skipped statuses after trimming and lower-casing, including both spellings of
        /// "atlandi"; a blank status is never treated as skipped.
        /// </summary>
        private static bool IsSkippedScanStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return false;

            string normalized = status.Trim().ToLowerInvariant();
            return normalized is "skipped" or "atlandi" or "atlandı" or "sandbox_gerekli";
        }

        /// <summary>
        /// Clears the live list and labels for a new scan; called from BeginScanUiFlip before any
        /// progress can arrive.
        /// </summary>
        private void ResetLiveScanUi()
        {
            _liveScanItems.Clear();
            if (lblCurrentScanFile is not null)
                lblCurrentScanFile.Text = Localizer.Get("CommonNotAvailable");
            if (lblCurrentScanDirectory is not null)
                lblCurrentScanDirectory.Text = Localizer.Get("CommonNotAvailable");
            if (lblScanCounters is not null)
                lblScanCounters.Text = Localizer.Get("ProtectionScanStatusCountsEmpty");
        }

        /// <summary>
        /// Quarantines results that pass a chain of gates in order: the strict eligibility test,
        /// the user's allowed list, QuarantineService's refusal check, and TrustedSoftwareGuard.
        /// Any result that fails a gate is skipped with a log line. An exception is caught per file
        /// so one failure does not stop the rest. Returns the number actually quarantined, which
        /// callers store in history.
        /// </summary>
        private static int AutoQuarantineCertainRansomware(IEnumerable<ScanResult>? scanResults)
        {
            if (scanResults == null)
                return 0;

            int quarantined = 0;
            foreach (var result in scanResults)
            {
                if (!ShouldAutoQuarantineCertainRansomware(result))
                    continue;

                if (AllowedThreatsStore.IsAllowed(result.Path))
                {
                    LoggingService.LogInfo($"Kullanici istisnasi nedeniyle atlandi: {result.Path}", nameof(Protection));
                    continue;
                }

                if (QuarantineService.ShouldRefuseQuarantine(result.Path, out string refuseReason))
                {
                    LoggingService.LogInfo($"Auto quarantine refused ({refuseReason}): {result.Path}", nameof(Protection));
                    continue;
                }

                if (TrustedSoftwareGuard.ShouldSkipAutoQuarantine(result!.Path!, out string trustReason))
                {
                    LoggingService.LogSecurity($"Otomatik karantina atlandi ({trustReason}): {result.Path} | tehdit={result.TehditAdi}", nameof(Protection));
                    continue;
                }

                try
                {
                    // Success sets the result's status to "KARANTINA" in place, which the CSV,
                    // results window and history written afterwards all reflect.
                    var quarantineResult = QuarantineService.QuarantineFile(result.Path, result.Path, result.VirusLevel);
                    if (!quarantineResult.Success)
                    {
                        LoggingService.LogInfo($"Auto quarantine skipped/failed for ransomware candidate: {result.Path}; {quarantineResult.ErrorMessage}", nameof(Protection));
                        continue;
                    }

                    result.Status = "KARANTINA";
                    quarantined++;
                    LoggingService.LogSecurity($"Auto quarantined confirmed ransomware: {result.Path}; threat={result.TehditAdi}", nameof(Protection));
                }
                catch (Exception ex)
                {
                    LoggingService.LogError($"Auto quarantine failed for ransomware candidate: {result?.Path}", nameof(Protection), ex);
                }
            }

            return quarantined;
        }

        /// <summary>
        /// Auto-quarantine needs every one of these to hold: the result is infected, its path is
        /// non-blank and the file still exists on disk. The status must be "KARANTINA", the threat
        /// type "Ransom", and the threat name must start with "Peldano.Ransom." and not end with
        /// one of the excluded suffixes. The normalised level must be "Kritik" or "Yuksek", and the
        /// file must pass IsExecutableOrScript. Any single failure returns false.
        /// </summary>
        private static bool ShouldAutoQuarantineCertainRansomware(ScanResult? result)
        {
            if (result == null || !result.IsInfected || string.IsNullOrWhiteSpace(result.Path) || !File.Exists(result.Path))
                return false;

            if (!string.Equals(result.Status, "KARANTINA", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(result.TehditTuru, "Ransom", StringComparison.OrdinalIgnoreCase))
                return false;

            var threatName = result.TehditAdi ?? string.Empty;
            if (!threatName.StartsWith("Peldano.Ransom.", StringComparison.OrdinalIgnoreCase))
                return false;

            if (threatName.EndsWith(".Generic", StringComparison.OrdinalIgnoreCase)
                || threatName.EndsWith(".LinuxElf", StringComparison.OrdinalIgnoreCase)
                || threatName.EndsWith(".RansomNoteArtifact", StringComparison.OrdinalIgnoreCase)
                || threatName.EndsWith(".EncryptedFileArtifact", StringComparison.OrdinalIgnoreCase))
                return false;

            var level = TaramaKayitCsv.TehditSeviyesiDuzelt(result.VirusLevel);
            if (!string.Equals(level, "Kritik", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(level, "Yuksek", StringComparison.OrdinalIgnoreCase))
                return false;

            // The extension test runs last, after the threat checks, and itself rejects
            // library-like file names before looking at the extension.
            return IsExecutableOrScript(result.Path);
        }

        /// <summary>
        /// True only for names with one of the listed executable or script extensions that are not
        /// rejected as library files first. Examples: "setup.exe" gives true, "report.pdf" and a
        /// name with no extension give false, and "libtool.sh" gives false because of the "lib"
        /// prefix.
        /// </summary>
        private static bool IsExecutableOrScript(string path)
        {
            if (IsRuntimeLibraryPath(path))
                return false;

            var extension = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            return extension.ToLowerInvariant() is ".exe"
                or ".vbe"
                or ".jse"
                or ".scr"
                or ".jar"
                or ".com"
                or ".pif"
                or ".wsf"
                or ".elf"
                or ".cpl"
                or ".msi"
                or ".msp"
                or ".bat"
                or ".cmd"
                or ".ps1"
                or ".vbs"
                or ".wsh"
                or ".hta"
                or ".apk"
                or ".run"
                or ".js"
                or ".sh";
        }

        /// <summary>
        /// Checks the file name only, not the directory. ".so" counts if it appears anywhere in the
        /// name, so versioned names like "app.so.1" match, while ".dll" and ".sys" must be the
        /// ending and "lib" the start.
        /// </summary>
        private static bool IsRuntimeLibraryPath(string path)
        {
            var fileName = Path.GetFileName(path) ?? string.Empty;
            return fileName.IndexOf(".so", StringComparison.OrdinalIgnoreCase) >= 0
                || fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)
                || fileName.StartsWith("lib", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a long count into int range for display: zero and negatives become 0 and anything
        /// above int.MaxValue becomes int.MaxValue; e.g. -5 gives 0 and 3,000,000,000 gives
        /// 2,147,483,647.
        /// </summary>
        private static int ClampLongToInt(long value)
        {
            if (value <= 0)
                return 0;
            if (value > int.MaxValue)
                return int.MaxValue;
            return (int)value;
        }

        private void QuickScanButton_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void CustomScanButton_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Public entry points for callers outside this control; each forwards to a scan method
        /// that checks _isScanning itself, so a trigger during a running scan does nothing.
        /// </summary>
        public Task TriggerQuickScanFromTrayAsync()
        {
            return StartQuickScanAsync();
        }

        public Task TriggerDeepScanAsync()
        {
            return StartDeepSystemScanAsync();
        }

        public Task TriggerCustomScanFromTrayAsync()
        {
            return RunCustomScanAsync();
        }

        /// <summary>
        /// Runs the quick scan with a QuickScanner, keeps the bar indeterminate because only a
        /// scanned count is reported, and auto-quarantines the results. It offers to neutralise the
        /// scanner's persistent-threat records after user confirmation and logs history with the
        /// scanner's own file count. Unlike the streaming scans it writes no CSV, and its cleanup
        /// runs without null checks.
        /// </summary>
        private async Task StartQuickScanAsync()
        {
            if (_isScanning) return;

            string scanTypeDisplay = Localizer.Get("ScanHistoryTypeQuick");
            string scanPath = Localizer.Get("ProtectionQuickScanLocations");

            BeginScanUiFlip();
            ButtonStackPanel.Visibility = Visibility.Hidden;
            scanSpinner.Visibility = Visibility.Visible;
            lblFileScan.Text = Localizer.Get("ProtectionQuickScanStarting");
            ScanProgressBar.Value = 0;
            ScanProgressBar.Maximum = 1;
            _scanCts = new CancellationTokenSource();

            var quickScanner = new QuickScanner(4, 200);

            try
            {
                // Stays indeterminate for the whole quick scan; nothing here clears it, and
                // EndScanUiFlip resets it in the finally block.
                if (!ScanProgressBar.IsIndeterminate)
                    ScanProgressBar.IsIndeterminate = true;

                // totalFiles is ignored, so the status shows only the running count of scanned
                // files.
                var progress = new Progress<(int filesScanned, int totalFiles)>(report =>
                {
                    lblFileScan.Text = Localizer.Format("ProtectionQuickScanProgressNoTotalFormat", report.filesScanned);
                });

                // Cancellation surfaces only as an exception here, so every line after this await
                // belongs to a completed scan and quarantine is not gated on a cancelled flag.
                var results = await quickScanner.ScanAsync(progress, _scanCts.Token, "Quick Scan");

                int quarantinedCount = AutoQuarantineCertainRansomware(results);
                int infectedCount = results.Count(r => r.IsInfected);
                // The scanned count comes from the scanner's LastFilesScanned rather than
                // results.Count and is passed to history and the results window as the
                // files-scanned figure.
                int scannedCount = ClampLongToInt(quickScanner.LastFilesScanned);

                lblFileScan.Text = Localizer.Format("ProtectionScanSummaryFormat", scanTypeDisplay, scannedCount, infectedCount);
                LoggingService.LogInfo($"Quick scan completed: {scannedCount} files scanned, {infectedCount} threats found", nameof(Protection));

                // Records are grouped by their Kayit.Ozet text and only the first of each group is
                // kept, so the same record found at several paths is listed and handled once.
                var kalicilar = quickScanner.LastKaliciTehditler
                    .GroupBy(k => k.Kayit.Ozet)
                    .Select(g => g.First())
                    .ToList();

                if (kalicilar.Count > 0)
                {
                    // Each record becomes a bullet with its summary and, on an indented second
                    // line, the file path; the whole list goes into the confirmation message with
                    // its count.
                    string list = string.Join("\n", kalicilar.Select(k => "• " + k.Kayit.Ozet + "\n   → " + k.FilePath));
                    if (MessageBoxService.ShowConfirmation(Localizer.Format("KaliciTehditOnayFormat", kalicilar.Count, list),
                        Localizer.Get("KaliciTehditBaslik")))
                    {
                        // Each record is handled one after another on the thread pool; tamam
                        // counts those whose result reports Basarili, and the notification shows
                        // that count against the total along with
                        // KalicilikTemizleyici.YedekDizini.
                        int tamam = 0;
                        foreach (var k in kalicilar)
                        {
                            var sonuc = await Task.Run(() => KalicilikTemizleyici.Etkisizlestir(k.Kayit));
                            if (sonuc.Basarili) tamam++;
                        }
                        NotificationService.Instance.AddNotification(Localizer.Get("KaliciTehditBaslik"),
                            Localizer.Format("KaliciTehditSonucFormat", tamam, kalicilar.Count, KalicilikTemizleyici.YedekDizini), SolleTec.Models.NotificationType.Info);
                    }
                }

                // Passes the scanner's scanned and infected counts as overrides, so history
                // reflects the files actually examined rather than the size of the result list.
                LogScanToHistory("Quick Scan", results, scanPath, false, null, scannedCount, infectedCount, quarantinedOverride: quarantinedCount);

                var resultsWindow = new ScanResultsWindow
                {
                    Owner = Window.GetWindow(this)
                };
                foreach (var r in results)
                {
                    string durum = TaramaKayitCsv.DurumDuzelt(r.Status);
                    string tehditSeviyesi = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel);
                    // Quick-scan rows use the scanner's Size as is, with no fallback formatting
                    // from the path.
                    resultsWindow.ResultsListView.Items.Add(new
                    {
                        FileName = r.FileName,
                        Size = r.Size,
                        Path = r.Path,
                        Status = durum,
                        StatusDisplay = DurumGosterimi(durum),
                        VirusLevel = tehditSeviyesi,
                        VirusLevelDisplay = TehditSeviyesiGosterimi(tehditSeviyesi),
                        IsInfected = r.IsInfected,
                        ThreatName = DisplayOrNotAvailable(r.TehditAdi),
                        Engine = DisplayOrNotAvailable(r.TaramaMotoru),
                        Detail = DisplayOrNotAvailable(r.TaramaDetayi)
                    });
                }
                resultsWindow.SetStats(scannedCount, infectedCount, scanTypeDisplay);
                FreezeElapsedTimer();
                resultsWindow.ShowDialog();
            }
            catch (OperationCanceledException)
            {
                // A cancelled quick scan keeps no partial results; history receives an empty list,
                // so the entry shows zero files and zero threats.
                lblFileScan.Text = Localizer.Format("ProtectionScanCancelledFormat", scanTypeDisplay);
                LoggingService.LogInfo("Quick scan cancelled by user", nameof(Protection));
                LogScanToHistory("Quick Scan", new List<ScanResult>(), scanPath, true);
            }
            catch (Exception ex)
            {
                // The failure is recorded with an empty result list and the exception, giving an
                // "Error" history entry.
                lblFileScan.Text = Localizer.Format("ProtectionScanFailedStatusFormat", scanTypeDisplay, ex.Message);
                LoggingService.LogError("Quick scan failed", nameof(Protection), ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ProtectionScanFailedMessageFormat", scanTypeDisplay, ex.Message),
                    Localizer.Get("ProtectionScanErrorTitle"));
                LogScanToHistory("Quick Scan", new List<ScanResult>(), scanPath, false, ex);
            }
            finally
            {
                // Unlike the streaming scans these calls are not null-guarded or wrapped, and the
                // token source is disposed without a final Cancel.
                EndScanUiFlip();
                scanSpinner.Visibility = Visibility.Hidden;
                ButtonStackPanel.Visibility = Visibility.Visible;
                _scanCts?.Dispose();
                _scanCts = null;
            }
        }


        private async void QuickScanButton_Click(object sender, MouseButtonEventArgs e)
        {
            await StartQuickScanAsync();
        }

        /// <summary>
        /// The guard here matches the one in StartDeepSystemScanAsync; a click during any scan is
        /// ignored.
        /// </summary>
        private async void DeepScanButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isScanning)
                return;

            await StartDeepSystemScanAsync();
        }

        private async void CustomScanButton_Click(object sender, MouseButtonEventArgs e)
        {
            await RunCustomScanAsync();
        }

        /// <summary>
        /// Opens the custom-scan options dialog and starts a multi-folder scan with its folders,
        /// recursion flag and type filter. Closing the dialog without confirming, or selecting no
        /// folders, returns without touching any scan state.
        /// </summary>
        private async Task RunCustomScanAsync()
        {
            if (_isScanning)
                return;

            var parentWindow = Window.GetWindow(this);
            var dialog = new CustomScanOptionsWindow
            {
                Owner = parentWindow
            };

            if (dialog.ShowDialog() != true)
                return;

            var folders = dialog.SelectedFolders;
            if (folders is null || folders.Count == 0)
                return;

            await StartCustomFolderScanAsync(folders, dialog.Recursive, dialog.ScanTypeFilter);
        }

        /// <summary>
        /// Scans the chosen folders one after another with a single streaming scanner configured
        /// from the dialog's recursion flag and type filter. Progress is combined across folders
        /// through the cumulative bases as in the deep scan. Completed scans are auto-quarantined,
        /// logged, written to CSV and shown, and a finished scan can trigger shutdown when the
        /// checkbox is ticked.
        /// </summary>
        private async Task StartCustomFolderScanAsync(IList<string> folders, bool recursive, int scanTypeFilter)
        {
            if (_isScanning || folders is null || folders.Count == 0)
                return;

            string scanTypeDisplay = Localizer.Get("ScanHistoryTypeCustom");
            string folderList = String.Join(", ", folders);
            _selectedFolder = folderList;

            BeginScanUiFlip();

            ButtonStackPanel.Visibility = Visibility.Hidden;
            scanSpinner.Visibility = Visibility.Visible;
            // One folder shows its path; several reuse the drives format with the folder count and
            // comma-joined list.
            lblSelectedFolder.Text = folders.Count == 1
                ? folders[0]
                : Localizer.Format("ProtectionScanningDrivesFormat", folders.Count, folderList);
            lblFileScan.Text = Localizer.Format("ProtectionScanPreparingFormat", folderList);
            ScanProgressBar.Value = 0;
            ScanProgressBar.Maximum = 1;

            _scanCts = new CancellationTokenSource();

            var streamingScanner = new StreamingFolderScanner(
                200,
                6,
                true,
                true,
                recursive,
                scanTypeFilter
            );

            // The three locals below hold the latest counts of the folder being scanned and are
            // folded into the bases after each folder.
            var allResults = new List<ScanResult>();
            var wasCancelled = false;
            var sonKlasorTaranan = 0;
            var sonKlasorBulunan = 0;
            var sonKlasorTehdit = 0;

            // Same combined-count callback as the deep scan: per-folder counts are added to the
            // bases, clamped and shown.
            var progress = new Progress<ScanProgress>(report =>
            {
                if (ScanProgressBar is null || lblFileScan is null)
                    return;

                try
                {
                    sonKlasorTaranan = report.FilesScanned;
                    sonKlasorBulunan = report.FilesEnumerated;
                    sonKlasorTehdit = report.ThreatsFound;

                    int combinedScanned = ClampLongToInt(_cumulativeBaseScanned + report.FilesScanned);
                    int combinedEnumerated = ClampLongToInt(_cumulativeBaseEnumerated + report.FilesEnumerated);
                    int combinedThreats = ClampLongToInt(_cumulativeBaseThreats + report.ThreatsFound);

                    int progressMax = Math.Max(combinedEnumerated, combinedScanned);
                    if (progressMax <= 0)
                        progressMax = 1;

                    bool enumeratingPhase = report.Phase == ScanPhase.Enumerating;
                    if (ScanProgressBar.IsIndeterminate != enumeratingPhase)
                        ScanProgressBar.IsIndeterminate = enumeratingPhase;

                    if (ScanProgressBar.Maximum != progressMax)
                        ScanProgressBar.Maximum = progressMax;

                    ScanProgressBar.Value = Math.Min(combinedScanned, progressMax);

                    switch (report.Phase)
                    {
                        case ScanPhase.Enumerating:
                            lblFileScan.Text = Localizer.Format("ProtectionScanEnumeratingFormat", combinedEnumerated);
                            break;
                        case ScanPhase.Scanning:
                            lblFileScan.Text = Localizer.Format(
                                "ProtectionScanProgressFormat",
                                combinedScanned,
                                combinedEnumerated,
                                combinedThreats);
                            break;
                        case ScanPhase.Completed:
                            lblFileScan.Text = Localizer.Format(
                                "ProtectionScanCompleteFormat",
                                combinedScanned,
                                combinedThreats);
                            break;
                    }

                    ApplyScanProgressUi(
                        combinedScanned,
                        combinedEnumerated,
                        combinedThreats,
                        report.CurrentDirectory,
                        report.CurrentFile);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug($"UI update failed (control may be unloaded): {ex.Message}", nameof(Protection));
                }
            });

            try
            {
                foreach (var folderPath in folders)
                {
                    if (_scanCts == null || _scanCts.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        break;
                    }

                    // A folder removed after it was selected is logged and skipped; the remaining
                    // folders are still scanned.
                    if (!Directory.Exists(folderPath))
                    {
                        LoggingService.LogWarning($"Ozel tarama: klasor artik mevcut degil, atlaniyor: {folderPath}", nameof(Protection));
                        continue;
                    }

                    // The position label only appears for multi-folder scans; a single folder
                    // keeps showing its plain path.
                    if (lblSelectedFolder is not null && folders.Count > 1)
                    {
                        lblSelectedFolder.Text = Localizer.Format(
                            "ProtectionScanningDriveFormat",
                            folderPath,
                            folders.IndexOf(folderPath) + 1,
                            folders.Count);
                    }

                    var folderResults = (await streamingScanner.ScanStreamingAsync(
                        folderPath,
                        progress,
                        _scanCts?.Token ?? CancellationToken.None,
                        scanType: "Custom Scan"))
                        .Select(r => new ScanResult
                        {
                            FileName = r.FileName,
                            Size = r.Size,
                            Path = r.Path,
                            Status = r.Status,
                            IsInfected = r.IsInfected,
                            VirusLevel = r.VirusLevel,
                            TehditAdi = r.TehditAdi,
                            TehditTuru = r.TehditTuru,
                            TaramaMotoru = r.TaramaMotoru,
                            Veritabani = r.Veritabani,
                            TaramaDetayi = r.TaramaDetayi
                        })
                        .ToList();

                    allResults.AddRange(folderResults);

                    // Folded and then zeroed for the same reason as in the deep scan, so a folder
                    // that reports nothing cannot re-add the previous folder's counts.
                    _cumulativeBaseScanned += sonKlasorTaranan;
                    _cumulativeBaseEnumerated += sonKlasorBulunan;
                    _cumulativeBaseThreats += sonKlasorTehdit;
                    sonKlasorTaranan = sonKlasorBulunan = sonKlasorTehdit = 0;
                }

                // Keeps the true set by a break in the loop and also picks up a cancellation
                // requested during the last folder.
                wasCancelled = wasCancelled || _scanCts == null || _scanCts.IsCancellationRequested;
                int autoQuarantinedCount = wasCancelled ? 0 : AutoQuarantineCertainRansomware(allResults);

                // Recorded before the cancellation branch, with the comma-joined folder list as
                // the scan path.
                LogScanToHistory("Custom Scan", allResults, folderList, wasCancelled,
                    quarantinedOverride: autoQuarantinedCount);

                if (wasCancelled)
                {
                    if (lblFileScan is not null)
                        lblFileScan.Text = Localizer.Format("ProtectionScanCancelledAfterFormat", scanTypeDisplay, allResults.Count);
                    return;
                }

                var infectedCount = allResults.Count(r => r.IsInfected);
                if (lblFileScan is not null)
                    lblFileScan.Text = Localizer.Format("ProtectionScanSummaryFormat", scanTypeDisplay, allResults.Count, infectedCount);

                var csvLogPath = _scanLogPath;
                var csvResults = allResults;
                // Same CSV format and overwrite behaviour as the other streaming scans, written
                // off the UI thread.
                await Task.Run(() =>
                {
                    using var writer = new StreamWriter(csvLogPath, false);
                    writer.WriteLine("FileName,Size,Path,Status,VirusLevel,ScannedAt,IsInfected,ThreatName,Engine,Detail");
                    foreach (var r in csvResults)
                    {
                        string filePath = r.Path ?? string.Empty;
                        string fileSize = r.Size ?? GetFormattedFileSize(filePath);
                        string durum = TaramaKayitCsv.DurumDuzelt(r.Status);
                        string tehditSeviyesi = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel);
                        string scannedAt = DateTime.Now.ToString("g");
                        string isInfected = r.IsInfected ? "true" : "false";
                        string threatName = r.TehditAdi ?? string.Empty;
                        string engine = r.TaramaMotoru ?? string.Empty;
                        string detail = r.TaramaDetayi ?? string.Empty;
                        string line =
                            TaramaKayitCsv.Kacis(r.FileName ?? string.Empty) + "," +
                            TaramaKayitCsv.Kacis(fileSize) + "," +
                            TaramaKayitCsv.Kacis(filePath) + "," +
                            TaramaKayitCsv.Kacis(durum) + "," +
                            TaramaKayitCsv.Kacis(tehditSeviyesi) + "," +
                            TaramaKayitCsv.Kacis(scannedAt) + "," +
                            TaramaKayitCsv.Kacis(isInfected) + "," +
                            TaramaKayitCsv.Kacis(threatName) + "," +
                            TaramaKayitCsv.Kacis(engine) + "," +
                            TaramaKayitCsv.Kacis(detail);
                        writer.WriteLine(line);
                    }
                }).ConfigureAwait(true);

                var resultsWindow = new ScanResultsWindow
                {
                    Owner = Window.GetWindow(this)
                };
                foreach (var r in allResults)
                {
                    string durum = TaramaKayitCsv.DurumDuzelt(r.Status);
                    string tehditSeviyesi = TaramaKayitCsv.TehditSeviyesiDuzelt(r.VirusLevel);
                    resultsWindow.ResultsListView.Items.Add(new
                    {
                        FileName = r.FileName,
                        Size = r.Size ?? GetFormattedFileSize(r.Path),
                        Path = r.Path,
                        Status = durum,
                        StatusDisplay = DurumGosterimi(durum),
                        VirusLevel = tehditSeviyesi,
                        VirusLevelDisplay = TehditSeviyesiGosterimi(tehditSeviyesi),
                        IsInfected = r.IsInfected,
                        ThreatName = DisplayOrNotAvailable(r.TehditAdi),
                        Engine = DisplayOrNotAvailable(r.TaramaMotoru),
                        Detail = DisplayOrNotAvailable(r.TaramaDetayi)
                    });
                }

                resultsWindow.SetStats(allResults.Count, infectedCount, scanTypeDisplay);
                // Frozen before the modal results window; the finally block runs only after that
                // window closes.
                FreezeElapsedTimer();
                resultsWindow.ShowDialog();
            }
            catch (OperationCanceledException)
            {
                if (lblFileScan is not null)
                    lblFileScan.Text = Localizer.Format("ProtectionScanCancelledFormat", scanTypeDisplay);
                wasCancelled = true;
                LogScanToHistory("Custom Scan", allResults, folderList, true);
            }
            catch (Exception ex)
            {
                if (lblFileScan is not null)
                    lblFileScan.Text = Localizer.Format("ProtectionScanFailedStatusFormat", scanTypeDisplay, ex.Message);

                LoggingService.LogError("Custom folder scan failed", nameof(Protection), ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ProtectionScanFailedMessageFormat", scanTypeDisplay, ex.Message),
                    Localizer.Get("ProtectionScanErrorTitle"));

                LogScanToHistory("Custom Scan", allResults, folderList, false, ex);
            }
            finally
            {
                // Teardown follows the same order as the single-folder scan: UI reset, then
                // cancel, dispose and null the token source.
                if (scanSpinner is not null && ButtonStackPanel is not null)
                {
                    try
                    {
                        EndScanUiFlip();
                        scanSpinner.Visibility = Visibility.Hidden;
                        ButtonStackPanel.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogDebug($"UI cleanup failed (control may be unloaded): {ex.Message}", nameof(Protection));
                    }
                }
                if (_scanCts != null)
                {
                    try
                    {
                        _scanCts.Cancel();
                        _scanCts.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogDebug($"Error disposing cancellation token: {ex.Message}", nameof(Protection));
                    }
                    finally
                    {
                        _scanCts = null;
                    }
                }

                // The same shutdown rule as the single-folder scan: any run that was not
                // cancelled, including one that failed, reaches the shutdown command when the box
                // is ticked.
                if (chkTurnOffPCAfterScanning is not null)
                {
                    if (chkTurnOffPCAfterScanning.IsChecked == true && !wasCancelled)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo($"{SistemAraci.Yol("shutdown")}", "/s /t 0")
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false
                            });
                        }
                        catch (Exception ex)
                        {
                            MessageBoxService.ShowError(
                                Localizer.Format("ProtectionShutdownFailedMessageFormat", ex.Message),
                                Localizer.Get("ProtectionShutdownErrorTitle"));
                        }
                    }
                }
            }
        }   
        
        private void chkTurnOffPCAfterScanning_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the scan history viewer window.
        /// </summary>
        private void ViewScanHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var historyWindow = new ScanHistoryWindow();
                historyWindow.Owner = Window.GetWindow(this);
                // Centred on the window hosting this control; opening it is logged as a user
                // action, and a failure to open is shown as an error instead of propagating.
                historyWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                LoggingService.LogUserAction("Opened Scan History Viewer", nameof(Protection));
                historyWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open Scan History Viewer", nameof(Protection), ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ProtectionOpenScanHistoryErrorMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }
    }
}
