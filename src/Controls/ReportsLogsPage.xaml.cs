/*
 * Fills the reports and logs page with scan-history and quarantine figures, and opens the scan
 * history and log viewer dialogs. RefreshReportsAsync reads both sources on a worker thread and
 * writes the four text blocks back on the UI thread. It runs on each Loaded and again after the
 * history dialog closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolleTec.Localization;
using SolleTec.Services;
using SolleTec.Views;

namespace SolleTec.Controls
{
    /// <summary>
    /// Raporlar & Günlükler sayfası.
    /// </summary>
    public partial class ReportsLogsPage : UserControl
    {
        public ReportsLogsPage()
        {
            InitializeComponent();
            Loaded += ReportsLogsPage_Loaded;
        }

        private void ReportsLogsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Discarding the task is harmless because RefreshReportsAsync catches its own
            // exceptions.
            _ = RefreshReportsAsync();
        }

        private async System.Threading.Tasks.Task RefreshReportsAsync()
        {
            try
            {
                // Geçmişi ve karantina sayısını arka planda oku.
                var (scans, quarantineCount) = await System.Threading.Tasks.Task.Run(() =>
                {
                    var s = ScanHistoryService.GetAllScans();
                    // A null quarantine list counts as 0.
                    int q = QuarantineService.GetAllQuarantinedFiles()?.Count ?? 0;
                    return (s, q);
                }).ConfigureAwait(true);

                // ConfigureAwait(true) above resumes on the UI thread, which the control writes
                // need. The latest scan is the one with the greatest ScanDate, and an empty
                // history gives null.
                var lastScan = scans.OrderByDescending(s => s.ScanDate).FirstOrDefault();

                if (txtLastScan != null)
                    txtLastScan.Text = lastScan == null
                        ? Localizer.Get("DashboardNoScanHistory")
                        : Localizer.Format("ReportsLastScanFormat",
                            lastScan.ScanDate.ToString("g"), lastScan.ScanTypeDisplay);

                // Shows threats from the latest scan only, not the total over history, and 0 when
                // there is no history.
                if (txtThreatCount != null)
                    txtThreatCount.Text = (lastScan?.ThreatsFound ?? 0).ToString("N0");

                // Counts every scan entry returned, of any type.
                if (txtTotalScans != null)
                    txtTotalScans.Text = scans.Count.ToString("N0");

                if (txtQuarantineCount != null)
                    txtQuarantineCount.Text = quarantineCount.ToString("N0");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to refresh reports", "Reports", ex);
            }
        }

        private void OpenHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var historyWindow = new ScanHistoryWindow
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                LoggingService.LogUserAction("Opened Scan History from Reports", "Reports", "UserAction");
                historyWindow.ShowDialog();
                // ShowDialog blocks until the history window closes, so this refresh reads the
                // figures again afterwards.
                _ = RefreshReportsAsync();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open Scan History", "Reports", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ScanHistoryOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private void OpenLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var logWindow = new LogViewerWindow
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                LoggingService.LogUserAction("Opened Log Viewer from Reports", "Reports", "UserAction");
                // No refresh follows the log viewer, since it does not feed any figure on this
                // page.
                logWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open Log Viewer", "Reports", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("LogViewerOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }
    }
}
