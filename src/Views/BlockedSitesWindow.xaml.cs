/*
 * Shows the blocked-sites list in a WPF window and lets the user refresh it, remove one entry,
 * clear everything or export a text report. The list combines the JSON list from
 * PhishingProtectionService with domains read from blocked-domains.txt under the common
 * application data folder. Removing and clearing first send SGB_UNBLOCK_DOMAIN commands through
 * KorumaServisiIstemci.GonderSgbJson on a background task, and only then change the JSON data.
 * AddHostCandidate turns URLs, bare domains and hosts-style lines into lowercase host names for
 * both the merge path and the unblock paths. Refresh, remove and clear all end by reloading
 * through LoadBlockedSites, which also resets the Remove button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// Interaction logic for BlockedSitesWindow.xaml
    /// </summary>
    public partial class BlockedSitesWindow : Window
    {
        public BlockedSitesWindow()
        {
            InitializeComponent();
            // Loading waits for Loaded so the named controls are ready when LoadBlockedSites fills
            // them.
            this.Loaded += BlockedSitesWindow_Loaded;
            StateChanged += BlockedSitesWindow_StateChanged;
        }

        private void BlockedSitesWindow_StateChanged(object sender, EventArgs e)
        {
        }

        private void BlockedSitesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadBlockedSites();
        }

        private void LoadBlockedSites()
        {
            try
            {
                var blockedSitesList = PhishingProtectionService.Instance.LoadBlockedSites();
                var stats = PhishingProtectionService.Instance.GetStatistics();

                // A null Sites collection is treated as an empty list, so the merge, counts and
                // empty-state branch still work.
                var siteList = blockedSitesList.Sites != null
                    ? blockedSitesList.Sites.ToList()
                    : new List<BlockedSite>();

                // Appends domains from the text file that the JSON list does not already hold, so
                // the total, the footer and the grid count both sources.
                MergeAuthoritativeBlockedDomains(siteList);

                // Update statistics
                lblTotalBlocked.Text = siteList.Count.ToString();
                lblBlockedToday.Text = stats.BlockedToday.ToString();
                lblDatabaseDomains.Text = stats.KnownPhishingDomains.ToString();
                lblFooterTotal.Text = siteList.Count.ToString();

                // Populate DataGrid
                if (siteList.Count > 0)
                {
                    // Sorted newest first by BlockedAt; merged file entries all share the file's
                    // last-write time, so they sort together.
                    dgBlockedSites.ItemsSource = siteList.OrderByDescending(s => s.BlockedAt).ToList();
                    dgBlockedSites.Visibility = Visibility.Visible;
                    emptyStatePanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Clearing ItemsSource also drops any selection, which the button update below
                    // then sees as nothing selected.
                    dgBlockedSites.ItemsSource = null;
                    dgBlockedSites.Visibility = Visibility.Collapsed;
                    emptyStatePanel.Visibility = Visibility.Visible;
                }

                // Re-evaluated after every reload because replacing ItemsSource can drop the
                // previous selection.
                UpdateRemoveButtonState();

                LoggingService.LogInfo($"Loaded {siteList.Count} blocked sites (JSON + SGB otoriter)", "BlockedSitesWindow");
            }
            catch (Exception ex)
            {
                // Load errors are logged and shown but not rethrown, so a caller that reloads
                // afterwards, such as a successful remove or clear, still goes on to show its
                // success message.
                LoggingService.LogError("Failed to load blocked sites", "BlockedSitesWindow", ex);
                MessageBoxService.ShowError(
                    Localization.Localizer.Format("BlockedSitesLoadFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private void DgBlockedSites_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateRemoveButtonState();
        }

        private void DgBlockedSites_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only on a real BlockedSite row and reuses the button handler, so the same
            // confirmation applies; MouseButtonEventArgs is a RoutedEventArgs and can be passed
            // straight through.
            if (dgBlockedSites.SelectedItem is BlockedSite)
                RemoveSelected_Click(sender, e);
        }

        private void UpdateRemoveButtonState()
        {
            // The null checks let this run even when a control field has not been assigned yet;
            // the button is enabled only while a BlockedSite row is selected.
            if (btnRemove != null)
                btnRemove.IsEnabled = dgBlockedSites?.SelectedItem is BlockedSite;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadBlockedSites();
            LoggingService.LogUserAction("Refreshed blocked sites list", "BlockedSitesWindow");
        }

        /// <summary>
        /// Event handler, hence async void; exceptions before and after the await are both caught
        /// by the try below.
        /// </summary>
        private async void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                object selectedItem = dgBlockedSites.SelectedItem;
                if (!(selectedItem is BlockedSite selected))
                {
                    MessageBoxService.ShowInfo(
                        Localization.Localizer.Get("BlockedSitesRemoveNoneSelectedMessage"),
                        Localization.Localizer.Get("BlockedSitesRemoveNoneSelectedTitle"));
                    return;
                }

                // Falls back to the Url when Domain is blank, so the confirmation, success message
                // and log always name the entry.
                var label = string.IsNullOrWhiteSpace(selected.Domain) ? selected.Url : selected.Domain;
                bool confirmed = MessageBoxService.ShowConfirmation(
                    Localization.Localizer.Format("BlockedSitesRemoveConfirmMessageFormat", label),
                    Localization.Localizer.Get("BlockedSitesRemoveConfirmTitle"));

                if (!confirmed)
                    return;

                // The unblock commands run on a thread-pool thread; the continuation comes back to
                // the UI thread, so the service call, reload and message boxes below run there.
                var unblocked = await System.Threading.Tasks.Task.Run(() => UnblockSingleSite(selected));
                // If any unblock for this entry is not confirmed, the JSON entry is left untouched
                // and the method stops.
                if (!unblocked)
                {
                    MessageBoxService.ShowWarning(
                        Localization.Localizer.Get("BlockedSitesUnblockFailedMessage"),
                        Localization.Localizer.Get("CommonWarningTitle"));
                    return;
                }

                // The entry is removed from the JSON list only after the unblock step reported
                // success.
                var removed = PhishingProtectionService.Instance.RemoveBlockedSite(selected);
                if (!removed)
                {
                    MessageBoxService.ShowError(
                        Localization.Localizer.Get("BlockedSitesRemoveFailedGenericMessage"),
                        Localization.Localizer.Get("CommonErrorTitle"));
                    return;
                }

                LoadBlockedSites();
                MessageBoxService.ShowInfo(
                    Localization.Localizer.Format("BlockedSitesRemoveSuccessMessageFormat", label),
                    Localization.Localizer.Get("BlockedSitesRemoveSuccessTitle"));
                LoggingService.LogUserAction($"Removed blocked site: {label}", "BlockedSitesWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to remove blocked site", "BlockedSitesWindow", ex);
                MessageBoxService.ShowError(
                    Localization.Localizer.Format("BlockedSitesRemoveFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private static bool UnblockSingleSite(BlockedSite site)
        {
            if (site == null)
                return false;

            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddHostCandidate(hosts, site.Domain);
            AddHostCandidate(hosts, site.Url);

            if (hosts.Count == 0)
                return false;

            // Every host is tried even after a failure; the flag only records whether any attempt
            // failed.
            bool all = true;
            foreach (var host in hosts)
            {
                try
                {
                    // Backslashes are escaped before quotes so the backslashes added for quotes
                    // are not doubled again; this keeps the host a valid JSON string inside the
                    // hand-built command.
                    var escaped = host.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    var resp = KorumaServisiIstemci.GonderSgbJson(
                        "{\"komut\":\"SGB_UNBLOCK_DOMAIN\",\"domain\":\"" + escaped + "\",\"reason\":\"BlockedSitesWindow remove\"}");
                    // Success is a case-insensitive substring check, not a JSON parse; an empty or
                    // whitespace response counts as failure.
                    if (string.IsNullOrWhiteSpace(resp) ||
                        resp.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        all = false;
                        LoggingService.LogWarning("SGB_UNBLOCK_DOMAIN dogrulanamadi (" + host + ")", "BlockedSitesWindow");
                    }
                }
                catch (Exception ex)
                {
                    all = false;
                    LoggingService.LogWarning("SGB_UNBLOCK_DOMAIN basarisiz (" + host + "): " + ex.Message, "BlockedSitesWindow");
                }
            }

            return all;
        }

        /// <summary>
        /// Gathers hosts from both the JSON list and the text file, then sends an unblock command
        /// for each one. Responses are not inspected, and each read and each send sits in its own
        /// try, so one failure only logs a warning and the rest still run.
        /// </summary>
        private static void UnblockAllKnownDomains()
        {
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var blockedSitesList = PhishingProtectionService.Instance.LoadBlockedSites();
                if (blockedSitesList?.Sites != null)
                {
                    foreach (var site in blockedSitesList.Sites)
                    {
                        AddHostCandidate(hosts, site.Domain);
                        AddHostCandidate(hosts, site.Url);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Engel listesi JSON okunamadi: " + ex.Message, "BlockedSitesWindow");
            }

            try
            {
                // The same path that MergeAuthoritativeBlockedDomains reads, so clearing covers
                // the domains the grid shows from the file.
                var path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Peldano",
                    "SGB",
                    "blocked-domains.txt");
                if (System.IO.File.Exists(path))
                {
                    foreach (var line in System.IO.File.ReadAllLines(path))
                        AddHostCandidate(hosts, line);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("blocked-domains.txt okunamadi: " + ex.Message, "BlockedSitesWindow");
            }

            foreach (var host in hosts)
            {
                try
                {
                    var escaped = host.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    KorumaServisiIstemci.GonderSgbJson(
                        "{\"komut\":\"SGB_UNBLOCK_DOMAIN\",\"domain\":\"" + escaped + "\",\"reason\":\"BlockedSitesWindow clear\"}");
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning("SGB_UNBLOCK_DOMAIN basarisiz (" + host + "): " + ex.Message, "BlockedSitesWindow");
                }
            }

            // The count is the number of hosts sent, not the number confirmed.
            LoggingService.LogInfo($"Engel listesi temizlendi: {hosts.Count} domain UNBLOCK", "BlockedSitesWindow");
        }

        /// <summary>
        /// Adds at most one normalised lowercase host per line; null sets, blank input and comment
        /// lines add nothing, and the set removes duplicates.
        /// </summary>
        private static void AddHostCandidate(HashSet<string> hosts, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || hosts == null)
                return;

            var trimmed = raw.Trim();
            // Lines starting with '#' in the text file are comments.
            if (trimmed.StartsWith("#", StringComparison.Ordinal))
                return;

            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
                !string.IsNullOrWhiteSpace(uri.Host))
            {
                hosts.Add(uri.Host.ToLowerInvariant());
                return;
            }

            var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var hostCandidate = parts.Length > 1 ? parts[parts.Length - 1] : parts[0];
            // Outer dots are trimmed, so "example.com." becomes "example.com".
            hostCandidate = hostCandidate.Trim().Trim('.').ToLowerInvariant();

            // The candidate needs a dot and no slash: "localhost" and "example.com/path" without a
            // scheme are both dropped.
            if (hostCandidate.IndexOf('.') >= 0 && hostCandidate.IndexOf('/') < 0)
                hosts.Add(hostCandidate);
        }

        /// <summary>
        /// Adds to the caller's list, in place, one entry per host in the text file that no
        /// existing entry has as its Domain.
        /// </summary>
        private static void MergeAuthoritativeBlockedDomains(List<BlockedSite> siteList)
        {
            if (siteList == null)
                return;

            // Keys are normalised the same way AddHostCandidate normalises hosts (trimmed, outer
            // dots removed, lowercased), so a JSON domain matches the same file host; only Domain
            // is compared, not Url.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var site in siteList)
            {
                if (!string.IsNullOrWhiteSpace(site.Domain))
                    existing.Add(site.Domain.Trim().Trim('.').ToLowerInvariant());
            }

            try
            {
                var sgbPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Peldano",
                    "SGB",
                    "blocked-domains.txt");
                // Without the file the list is left as loaded from JSON.
                if (!System.IO.File.Exists(sgbPath))
                    return;

                // The file has no per-entry time, so every entry added from it takes the file's
                // last write time.
                var lastWrite = System.IO.File.GetLastWriteTime(sgbPath);
                var fromFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in System.IO.File.ReadAllLines(sgbPath))
                    AddHostCandidate(fromFile, line);

                foreach (var host in fromFile)
                {
                    if (existing.Contains(host))
                        continue;

                    // These entries exist only in this in-memory list; nothing is written back to
                    // the JSON file.
                    siteList.Add(new BlockedSite
                    {
                        // JSON katmaninda domain-only satirlar (https:// URL dogrulamasina takilmamak icin).
                        Url = host,
                        Domain = host,
                        Reason = "Ağ katmanı engeli (SGB)",
                        BlockedAt = lastWrite,
                        BlockedBy = "SGB"
                    });
                    existing.Add(host);
                }
            }
            catch (Exception ex)
            {
                // Read errors are logged, and any entries appended before the failure stay in the
                // list.
                LoggingService.LogWarning(
                    "Otoriter engel listesi (blocked-domains.txt) okunamadi: " + ex.Message,
                    "BlockedSitesWindow");
            }
        }

        private async void ClearList_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool confirmed = MessageBoxService.ShowConfirmation(
                    Localization.Localizer.Get("BlockedSitesClearConfirmMessage"),
                    Localization.Localizer.Get("BlockedSitesClearConfirmTitle"));

                if (confirmed)
                {
                    // Disabling the whole window blocks a second clear or a remove while the
                    // background work runs; the finally re-enables it even if the task throws, and
                    // that exception then reaches the outer catch.
                    IsEnabled = false;
                    try
                    {
                        // Unblocking runs before the delete because UnblockAllKnownDomains reads
                        // the JSON list to find hosts to send; deleting first would leave those
                        // hosts out.
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            // 1) Once sistemdeki engeli kaldir
                            UnblockAllKnownDomains();

                            // 2) Sonra yerel JSON listesini temizle
                            var filePath = Base.AppPaths.ResolveDataFilePath("blocked_sites.json");
                            if (System.IO.File.Exists(filePath))
                                System.IO.File.Delete(filePath);
                        });
                    }
                    finally
                    {
                        IsEnabled = true;
                    }

                    // The text file is not changed here, so this reload merges its domains back
                    // into the grid.
                    LoadBlockedSites();
                    MessageBoxService.ShowInfo(
                        Localization.Localizer.Get("BlockedSitesClearSuccessMessage"),
                        Localization.Localizer.Get("BlockedSitesClearSuccessTitle"));
                    LoggingService.LogUserAction("Cleared blocked sites list", "BlockedSitesWindow");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to clear blocked sites list", "BlockedSitesWindow", ex);
                MessageBoxService.ShowError(
                    Localization.Localizer.Format("BlockedSitesClearFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var blockedSitesList = PhishingProtectionService.Instance.LoadBlockedSites();

                // Only the JSON list is exported; domains known only from the text file are not
                // part of the report.
                if (blockedSitesList.Sites == null || !blockedSitesList.Sites.Any())
                {
                    MessageBoxService.ShowInfo(
                        Localization.Localizer.Get("BlockedSitesNoDataToExportMessage"),
                        Localization.Localizer.Get("BlockedSitesNoDataToExportTitle"));
                    return;
                }

                // Create export file on desktop
                string fileName = $"Blocked_Sites_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                // The name carries the time to the second, so exports made in different seconds do
                // not overwrite each other.
                string exportPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    fileName);

                // Build report
                var report = Localization.Localizer.Get("BlockedSitesReportTitle") + Environment.NewLine;
                report += Localization.Localizer.Format("BlockedSitesReportGeneratedFormat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + Environment.NewLine;
                // The header total is the list's TotalBlocked value, not a count of the entries
                // written below.
                report += Localization.Localizer.Format("BlockedSitesReportTotalFormat", blockedSitesList.TotalBlocked) + Environment.NewLine + Environment.NewLine;
                report += new string('=', 80) + Environment.NewLine + Environment.NewLine;

                // Entries are written newest first, each followed by an 80-character divider.
                foreach (var site in blockedSitesList.Sites.OrderByDescending(s => s.BlockedAt))
                {
                    report += Localization.Localizer.Format("BlockedSitesReportUrlFormat", site.Url) + $"{Environment.NewLine}";
                    report += Localization.Localizer.Format("BlockedSitesReportDomainFormat", site.Domain) + $"{Environment.NewLine}";
                    report += Localization.Localizer.Format("BlockedSitesReportReasonFormat", site.Reason) + $"{Environment.NewLine}";
                    report += Localization.Localizer.Format("BlockedSitesReportBlockedAtFormat", site.BlockedAt.ToString("yyyy-MM-dd HH:mm:ss")) + $"{Environment.NewLine}";
                    report += Localization.Localizer.Format("BlockedSitesReportBlockedByFormat", site.BlockedBy) + $"{Environment.NewLine}";
                    report += new string('-', 80) + Environment.NewLine + Environment.NewLine;
                }

                // WriteAllText replaces any file with the same name; write errors fall to the
                // catch and are reported to the user.
                System.IO.File.WriteAllText(exportPath, report);

                MessageBoxService.ShowInfo(
                    Localization.Localizer.Format("BlockedSitesExportSuccessMessageFormat", exportPath),
                    Localization.Localizer.Get("BlockedSitesExportSuccessTitle"));
                LoggingService.LogUserAction("Exported blocked sites list", "BlockedSitesWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to export blocked sites", "BlockedSitesWindow", ex);
                MessageBoxService.ShowError(
                    Localization.Localizer.Format("BlockedSitesExportFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Lets the user move the window by pressing the left button on an element
                    // wired to this handler.
                    DragMove();
                }
            }
            catch (InvalidOperationException)
            {
                // Window is not in a valid state for dragging (e.g., already closing)
                // This is expected in some scenarios, so we silently ignore it
            }
            catch (Exception ex)
            {
                // Log unexpected errors during drag operation
                LoggingService.LogError("Error in window drag operation", "BlockedSitesWindow", ex);
            }
        }
    }
}
