/*
 * Fills the quarantine page's summary fields with the number of quarantined files, their total
 * size, the latest quarantine date and how many entries look high-risk. The quarantine service is
 * queried on a background thread, and the results are written back on the UI thread. A refresh
 * runs when the page loads, after the manager window closes and when the refresh button is
 * pressed. Each refresh is started without awaiting, and any exception is caught inside it and
 * logged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleTec;

namespace SolleTec.Controls
{
    /// <summary>
    /// Interaction logic for QuarantinePage.xaml
    /// </summary>
    public partial class QuarantinePage : UserControl
    {
        public QuarantinePage()
        {
            InitializeComponent();
            this.Loaded += QuarantinePage_Loaded;
        }

        private void QuarantinePage_Loaded(object sender, RoutedEventArgs e)
        {
            // The task is discarded, but RefreshQuarantineSummaryAsync catches its own exceptions,
            // so none go unobserved.
            _ = RefreshQuarantineSummaryAsync();
        }

        private async Task RefreshQuarantineSummaryAsync()
        {
            try
            {
                // Each field is checked for null before use, so a missing element is skipped while
                // the others still update. The ellipsis stays visible while the query runs.
                if (txtQuarantineCount != null) txtQuarantineCount.Text = "…";

                // ConfigureAwait(true) resumes on the UI thread, which the following Text
                // assignments require.
                var entries = await Task.Run(() => Services.QuarantineService.GetAllQuarantinedFiles()).ConfigureAwait(true);
                // A null result counts as zero entries and leaves the other totals at zero or at
                // the never text.
                int count = entries?.Count ?? 0;

                if (txtQuarantineCount != null) txtQuarantineCount.Text = count.ToString("N0");

                if (txtQuarantineTotalSize != null)
                {
                    // For example, entries of 1024, 2048 and 0 bytes sum to 3072, which displays
                    // as "3 KB".
                    long totalBytes = entries?.Sum(en => en.FileSize) ?? 0;
                    txtQuarantineTotalSize.Text = FormatBytes(totalBytes);
                }

                if (txtQuarantineLastAction != null)
                {
                    // The dates are compared as strings, so the greatest one is the latest only if
                    // the stored format sorts as text, with the year first. Blank dates are
                    // dropped, so an empty list gives the never text.
                    var last = entries?
                        .Select(en => en.QuarantinedDate)
                        .Where(d => !string.IsNullOrWhiteSpace(d))
                        .OrderByDescending(d => d)
                        .FirstOrDefault();
                    txtQuarantineLastAction.Text = string.IsNullOrWhiteSpace(last)
                        ? Localization.Localizer.Get("QuarantineLastActionNever")
                        : last;
                }

                if (txtQuarantineHighRisk != null)
                {
                    int highRisk = entries?.Count(en =>
                    {
                        // Level and family are joined so that a keyword in either one counts. The
                        // match is a case-insensitive substring test, and an entry is counted once
                        // even if it matches several keywords.
                        string risk = (en.ThreatLevel ?? string.Empty) + " " + (en.ThreatFamily ?? string.Empty);
                        return risk.IndexOf("kritik", StringComparison.OrdinalIgnoreCase) >= 0
                            || risk.IndexOf("critical", StringComparison.OrdinalIgnoreCase) >= 0
                            || risk.IndexOf("high", StringComparison.OrdinalIgnoreCase) >= 0
                            || risk.IndexOf("yuksek", StringComparison.OrdinalIgnoreCase) >= 0
                            || risk.IndexOf("yüksek", StringComparison.OrdinalIgnoreCase) >= 0;
                    }) ?? 0;
                    txtQuarantineHighRisk.Text = highRisk.ToString("N0");
                }
            }
            catch (Exception ex)
            {
                // After a failure, fields set before the exception keep their new values. Others
                // may still show the ellipsis.
                Services.LoggingService.LogError("Failed to load quarantine summary", "Quarantine", ex);
            }
        }

        /// <summary>
        /// The value is divided by 1024 until it is below 1024 or reaches TB, then shown with up to
        /// two decimals. For example, 1536 becomes 1.5 KB. Zero and negative values give "0 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        private void OpenQuarantine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var quarantineWindow = new SolleTec.Views.QuarantineManagerWindow();
                quarantineWindow.Owner = Window.GetWindow(this);
                quarantineWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Services.LoggingService.LogUserAction("Opened Quarantine Manager from Quarantine page", "Quarantine", "UserAction");
                quarantineWindow.ShowDialog();
                // ShowDialog blocks, so this refresh runs only after the manager window closes and
                // picks up any changes made in it.
                _ = RefreshQuarantineSummaryAsync();
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to open Quarantine Manager", "Quarantine", ex);
                Services.MessageBoxService.ShowError(
                    Localization.Localizer.Format("QuarantineOpenFailedMessage", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private void RefreshQuarantine_Click(object sender, RoutedEventArgs e)
        {
            _ = RefreshQuarantineSummaryAsync();
        }
    }
}
