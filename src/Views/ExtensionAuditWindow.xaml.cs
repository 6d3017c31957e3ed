/*
 * Runs the browser extension audit off the UI thread when the window loads or when a rescan is
 * requested. Each audited item becomes a private Row for the grid, and a summary line counts how
 * many rows are flagged for warning. Selecting a row fills a detail panel with its name, id and
 * reasons and enables the removal-help button, while clearing the selection hides them again.
 * Every user-visible string goes through Loc, which falls back to built-in text when the localizer
 * has no usable entry or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolleTec.Services;
using SolleTec.Localization;

namespace SolleTec.Views
{
    /// <summary>
    /// Browser Extension Audit window.
    /// Enumerates installed Chromium/Firefox extensions, scores their
    /// permissions, and lets the user click any of them to see what
    /// Peldano flagged and how to uninstall.
    /// </summary>
    public partial class ExtensionAuditWindow : Window
    {
        /// <summary>
        /// Replaced as a whole by each successful audit and left untouched when an audit fails, so
        /// the grid keeps showing the previous results.
        /// </summary>
        private List<Row> _rows = new List<Row>();

        public ExtensionAuditWindow()
        {
            InitializeComponent();
            // Starting the audit on Loaded rather than in the constructor means txtSummary and
            // grid exist by the time the audit writes to them.
            Loaded += async (s, e) => await RunAuditAsync();
        }

        private async System.Threading.Tasks.Task RunAuditAsync()
        {
            try
            {
                txtSummary.Text = Loc("ExtAuditSummaryRunning", "Denetim çalışıyor...");
                // The scan runs on a thread-pool thread so it does not block the UI, and the await
                // resumes on the UI thread, where the controls below may be updated.
                var items = await System.Threading.Tasks.Task.Run(
                    () => BrowserExtensionAuditService.Audit());
                // Each audited item maps to one Row. Risk level, source and enabled state are
                // turned into localized text here, so the grid binds to ready strings plus the
                // numeric score.
                _rows = items.Select(it => new Row
                {
                    RiskText = LocalizeLevel(it.Risk.Level),
                    Browser = it.Info.Browser,
                    Name = it.Info.Name,
                    Version = it.Info.Version,
                    SourceText = LocalizeSource(it.Info.Source),
                    StateText = it.Info.Enabled
                        ? Loc("ExtAuditStateEnabled", "Etkin")
                        : Loc("ExtAuditStateDisabled", "Devre dışı"),
                    Score = it.Risk.Total,
                    Id = it.Info.Id,
                    InstallPath = it.Info.InstallPath,
                    Reasons = it.Risk.Reasons,
                    ShouldWarn = it.Risk.ShouldWarn,
                }).ToList();
                grid.ItemsSource = _rows;
                var warnCount = _rows.Count(r => r.ShouldWarn);
                // For example, 12 rows of which 3 have ShouldWarn fill the warning message with
                // {0}=12 and {1}=3. With zero warnings the clean message is used, and it takes
                // only the total.
                txtSummary.Text = warnCount > 0
                    ? string.Format(
                        Loc("ExtAuditSummaryWarn", "{0} eklenti bulundu. {1} tanesi dikkat gerektiriyor."),
                        _rows.Count, warnCount)
                    : string.Format(
                        Loc("ExtAuditSummaryClean", "{0} eklenti bulundu. Dikkat gerektiren eklenti yok."),
                        _rows.Count);
                LoggingService.LogInfo(
                    $"Tarayici eklenti denetimi: {_rows.Count} eklenti, {warnCount} dikkat",
                    "ExtensionAudit");
            }
            catch (Exception ex)
            {
                // Any failure in the scan or the mapping ends up here. The grid and _rows keep
                // their earlier contents, and only the summary shows the failure text.
                LoggingService.LogError("Eklenti denetimi basarisiz", "ExtensionAudit", ex);
                txtSummary.Text = Loc("ExtAuditFailed", "Eklenti denetimi tamamlanamadı.");
            }
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (grid.SelectedItem is Row r)
            {
                txtDetailName.Text = r.Name;
                txtDetailId.Text = r.Id;
                // Reasons become a bulleted list with one reason per line, so reasons a and b give
                // "• a", a newline, then "• b". A null or empty list shows a fallback sentence
                // instead.
                txtDetailReasons.Text = r.Reasons != null && r.Reasons.Count > 0
                    ? "• " + string.Join("\n• ", r.Reasons)
                    : Loc("ExtAuditNoReasons", "Dikkat çeken bir özellik bulunamadı.");
                detailBox.Visibility = Visibility.Visible;
                btnHowToRemove.IsEnabled = true;
            }
            else
            {
                // With no row selected, the panel is hidden and the button disabled, so
                // HowToRemove_Click is not reached without a row.
                detailBox.Visibility = Visibility.Collapsed;
                btnHowToRemove.IsEnabled = false;
            }
        }

        private void HowToRemove_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when nothing is selected.
            if (!(grid.SelectedItem is Row r)) return;
            // Only shows instructions, with the row's name and browser filled into {0} and {1}.
            // Nothing is removed by this code.
            MessageBoxService.Show(
                string.Format(
                    Loc("ExtAuditRemoveSteps",
                        "\"{0}\" eklentisini kaldırmak için:\n\n" +
                        "1. {1} tarayıcısında adres çubuğuna eklenti sayfasını yazın\n" +
                        "   • Chrome/Brave/Edge: chrome://extensions veya edge://extensions\n" +
                        "   • Firefox: about:addons\n" +
                        "2. Listeden eklentiyi bulun\n" +
                        "3. \"Kaldır\" düğmesine tıklayın\n\n" +
                        "Peldano eklentilerinizi kendisi silmez; karar sizindir."),
                    r.Name, r.Browser),
                Loc("ExtAuditHowToRemove", "Nasıl kaldırılır?"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void Rescan_Click(object sender, RoutedEventArgs e)
        {
            await RunAuditAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws when the primary button is not actually down, and the empty
                // catch swallows that or any other failure, so a stray click does nothing.
                try { DragMove(); } catch { }
            }
        }

        private static string LocalizeLevel(BrowserExtensionAuditService.RiskLevel lvl)
        {
            // High and Medium have their own text, and every other level, including Low and any
            // unlisted value, falls to the low-risk text.
            switch (lvl)
            {
                case BrowserExtensionAuditService.RiskLevel.High:
                    return Loc("ExtAuditRiskHigh", "Yüksek");
                case BrowserExtensionAuditService.RiskLevel.Medium:
                    return Loc("ExtAuditRiskMedium", "Orta");
                default:
                    return Loc("ExtAuditRiskLow", "Düşük");
            }
        }

        private static string LocalizeSource(BrowserExtensionAuditService.ExtensionSource src)
        {
            // Store, SideLoaded and Policy map to their own text, and any other value shows the
            // unknown-source text.
            switch (src)
            {
                case BrowserExtensionAuditService.ExtensionSource.Store:
                    return Loc("ExtAuditSourceStore", "Mağaza");
                case BrowserExtensionAuditService.ExtensionSource.SideLoaded:
                    return Loc("ExtAuditSourceSideloaded", "Yan-yükleme");
                case BrowserExtensionAuditService.ExtensionSource.Policy:
                    return Loc("ExtAuditSourcePolicy", "Politika");
                default:
                    return Loc("ExtAuditSourceUnknown", "Bilinmiyor");
            }
        }

        private static string Loc(string key, string fallback)
        {
            try
            {
                var v = Localizer.Get(key);
                // A null or blank result, or one equal to the key itself, counts as a missing
                // entry. Lookup exceptions are swallowed, so all of these cases return the
                // fallback.
                if (!string.IsNullOrWhiteSpace(v) && v != key) return v;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Flat view model for one grid line, built in RunAuditAsync. Reasons and ShouldWarn feed
        /// the detail panel and the summary count rather than the grid's text columns.
        /// </summary>
        private sealed class Row
        {
            public string RiskText { get; set; }
            public string Browser { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
            public string SourceText { get; set; }
            public string StateText { get; set; }
            public int Score { get; set; }
            public string Id { get; set; }
            public string InstallPath { get; set; }
            public List<string> Reasons { get; set; }
            public bool ShouldWarn { get; set; }
        }
    }
}
