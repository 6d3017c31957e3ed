/*
 * Shows scan counters read from a JSON stats file and phishing-block counters from
 * PhishingProtectionService. Lets the user toggle real-time protection and phishing protection,
 * check a URL, update the phishing database and open related dialogs. On Loaded it subscribes to
 * language changes, aligns the stats file's protection flag with saved settings, fills the labels
 * and starts a five-second DispatcherTimer that refreshes both sets of counters; Unloaded
 * unsubscribes and stops the timer. The _isUpdating flag lets code set the real-time toggle
 * without its Checked/Unchecked handlers saving settings or starting the monitor. The URL box uses
 * its own text as a gray hint, remembered in _currentUrlPlaceholder so focus, click and
 * language-change code can tell the hint from real input.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace SolleTec.Controls
{
    public partial class Privacy : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Resolved once per instance and shared by the load, timer refresh and toggle paths; each
        /// of them reads and rewrites the whole JSON document rather than patching it.
        /// </summary>
        private readonly string statsFilePath = AppPaths.ResolveDataFilePath("scan_stats.json");
        /// <summary>
        /// Created lazily by StartStatsUpdateTimer and set to null on unload, so the next load
        /// builds a fresh timer with a single Tick handler.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer statsUpdateTimer;
        /// <summary>
        /// Mirrors the phishing checkbox; the initial true is overwritten from settings in
        /// Privacy_Loaded, and CheckUrl_Click refuses to check a URL while it is false.
        /// </summary>
        private bool phishingProtectionEnabled = true;
        /// <summary>
        /// The hint text currently shown in the URL box, kept so that after a language switch the
        /// previous-language hint can still be recognised and replaced.
        /// </summary>
        private string _currentUrlPlaceholder;
        /// <summary>
        /// Set while code changes rbtnRealTimeProtection.IsChecked; both toggle handlers return
        /// early while it is true, so programmatic changes cause no save and no monitor start or
        /// stop.
        /// </summary>
        private bool _isUpdating;

        public Privacy()
        {
            InitializeComponent();
            // Language subscription and the timer are started in Loaded and undone in Unloaded, so
            // a control taken out of the visual tree stops refreshing and drops its static event
            // handler, and one added back starts again.
            Loaded += Privacy_Loaded;
            Unloaded += Privacy_Unloaded;

            // Attach events
            if (rbtnRealTimeProtection != null)
            {
                // Attached after InitializeComponent so the named element exists; the null check
                // covers a layout that has no toggle.
                rbtnRealTimeProtection.Checked += Toggle_Checked;
                rbtnRealTimeProtection.Unchecked += Toggle_Unchecked;
            }
        }

        private void Privacy_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // LanguageChanged is static, so without this removal the event would keep this
                // control alive and keep calling its handlers after it leaves the view.
                LanguageManager.LanguageChanged -= OnLanguageChanged;

                // Stop stats update timer
                if (statsUpdateTimer != null)
                {
                    statsUpdateTimer.Stop();
                    // Dropping the reference makes StartStatsUpdateTimer build a new timer on the
                    // next load instead of restarting this one.
                    statsUpdateTimer = null;
                }
            }
            catch (Exception ex)
            {
                // Unload errors are logged only; no message box is shown.
                LoggingService.LogError("Error during Privacy control unload", "Privacy", ex);
            }
        }

        /// <summary>
        /// İstatistik güncelleme zamanlayıcısını başlatır
        /// </summary>
        private void StartStatsUpdateTimer()
        {
            try
            {
                // Only the first call creates the timer and attaches Tick; later calls just
                // restart it, so repeated loads without an unload in between don't stack handlers.
                if (statsUpdateTimer == null)
                {
                    statsUpdateTimer = new System.Windows.Threading.DispatcherTimer();
                    // Each tick rereads the stats file and queries the phishing service, so label
                    // values can trail the real counts by up to five seconds.
                    statsUpdateTimer.Interval = TimeSpan.FromSeconds(5);
                    statsUpdateTimer.Tick += StatsUpdateTimer_Tick;
                }
                statsUpdateTimer.Start();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to start stats update timer", "Privacy", ex);
            }
        }

        private void StatsUpdateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Both methods catch their own exceptions, so a failure in the first does not stop
                // the second from running.
                UpdateRealTimeStats();
                LoadPhishingStatistics();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error updating stats", "Privacy", ex);
            }
        }

        private void UpdateRealTimeStats()
        {
            try
            {
                // A missing file leaves the labels at their last values; Privacy_Loaded normally
                // creates it.
                if (!File.Exists(statsFilePath))
                    return;

                // The whole file is reread on every tick; a read or parse error is caught below
                // and logged, leaving the labels as they were.
                var json = File.ReadAllText(statsFilePath);
                var stats = JsonConvert.DeserializeObject<ScanStats>(json);

                // Empty content or a JSON null deserialises to null and leaves the labels
                // unchanged.
                if (stats == null)
                    return;

                // The tick already runs on the UI thread, so this only queues the writes. "N0"
                // adds group separators and no decimals, e.g. 12345 shows as 12,345 under an en-US
                // culture.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (lblScannedObjects != null)
                        lblScannedObjects.Text = stats.ScannedObjects.ToString("N0");

                    if (lblDetectedTreats != null)
                        lblDetectedTreats.Text = stats.DetectedThreats.ToString("N0");

                    if (lblMovedToQuarantine != null)
                        lblMovedToQuarantine.Text = stats.MovedToQuarantine.ToString("N0");

                    if (lblDeletedTreats != null)
                        lblDeletedTreats.Text = stats.DeletedThreats.ToString("N0");
                }));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update real-time stats", "Privacy", ex);
            }
        }

        /// <summary>
        /// UserControl yüklendiğinde ayarları yükler.
        /// </summary>
        private void Privacy_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LanguageManager.LanguageChanged += OnLanguageChanged;
                // Captured before UpdateUrlPlaceholder so that a blank box, or one already holding
                // this text, is treated as showing the hint and gets the gray localized text.
                _currentUrlPlaceholder = Localizer.Get("PrivacyEnterUrlPlaceholder");
                UpdateUrlPlaceholder();
                UpdateButtonLabels();

                // Settings are the source of truth for the real-time flag; the copy in the stats
                // file is brought in line with them below.
                var settings = SettingsManager.Load();

                // Var olan istatistikleri koru, dosya yoksa yeni oluştur
                if (!File.Exists(statsFilePath))
                {
                    // Only the protection flag is set; the counters start at the ScanStats
                    // defaults.
                    var initialStats = new ScanStats
                    {
                        RealTimeProtectionEnabled = settings.RealTimeProtection
                    };
                    File.WriteAllText(statsFilePath, JsonConvert.SerializeObject(initialStats));
                }

                // Mevcut istatistikleri yükle
                var existingStats = JsonConvert.DeserializeObject<ScanStats>(File.ReadAllText(statsFilePath));

                // Eğer okuma başarısız olursa yeni stats oluştur
                if (existingStats == null)
                {
                    // Reached when the file holds empty content or JSON null. This fallback
                    // already carries the settings' flag, so the comparison below finds no
                    // difference and nothing is written back.
                    existingStats = new ScanStats();
                    existingStats.RealTimeProtectionEnabled = settings.RealTimeProtection;
                }

                // Gerçek zamanlı koruma durumunu güncelle
                if (existingStats.RealTimeProtectionEnabled != settings.RealTimeProtection)
                {
                    // The file is rewritten only when the flags differ, and the counters just read
                    // are kept.
                    existingStats.RealTimeProtectionEnabled = settings.RealTimeProtection;
                    File.WriteAllText(statsFilePath, JsonConvert.SerializeObject(existingStats));
                }

                // UI'yi güncelle
                if (lblScannedObjects != null)
                    lblScannedObjects.Text = existingStats.ScannedObjects.ToString("N0");
                if (lblDetectedTreats != null)
                    lblDetectedTreats.Text = existingStats.DetectedThreats.ToString("N0");
                if (lblMovedToQuarantine != null)
                    lblMovedToQuarantine.Text = existingStats.MovedToQuarantine.ToString("N0");
                if (lblDeletedTreats != null)
                    lblDeletedTreats.Text = existingStats.DeletedThreats.ToString("N0");

                // Koruma toggle'ının durumunu ayarla
                _isUpdating = true;
                // With _isUpdating true, setting IsChecked still raises Checked or Unchecked but
                // both handlers return at once, so loading never saves settings or starts or stops
                // the monitor.
                if (rbtnRealTimeProtection != null)
                {
                    rbtnRealTimeProtection.IsChecked = existingStats.RealTimeProtectionEnabled;
                }
                // Cleared right after the assignment because the handlers run synchronously during
                // it; later user clicks reach them again.
                _isUpdating = false;

                // Phishing koruma durumunu ayarla
                if (chkPhishingProtection != null)
                {
                    chkPhishingProtection.IsChecked = settings.PhishingProtection;
                }
                // The field is set directly from settings as well, so it holds the saved value
                // even when the checkbox is absent.
                phishingProtectionEnabled = settings.PhishingProtection;

                // Phishing istatistiklerini yükle
                LoadPhishingStatistics();

                // Otomatik güncelleme timer'ını başlat
                StartStatsUpdateTimer();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load privacy settings", "Privacy", ex);
                // Any failure here, such as a file read, JSON parse or settings load, skips the
                // remaining steps, including the timer start, and shows the exception text.
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyLoadFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Only the texts set from code need refreshing; the button labels depend on each
            // button's current enabled state.
            UpdateUrlPlaceholder();
            UpdateButtonLabels();
        }

        private void UpdateUrlPlaceholder()
        {
            var placeholder = Localizer.Get("PrivacyEnterUrlPlaceholder");
            if (txtUrlToCheck != null)
            {
                // Replaced only when blank or still showing the previous hint, so typed text
                // survives a language switch. Example: the old-language hint is showing and the
                // language changes; the text equals _currentUrlPlaceholder, so the new hint
                // replaces it.
                if (string.IsNullOrWhiteSpace(txtUrlToCheck.Text) || txtUrlToCheck.Text == _currentUrlPlaceholder)
                {
                    txtUrlToCheck.Text = placeholder;
                    txtUrlToCheck.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
                }
            }
            // Updated even when the box is missing or holds user text, so later focus and click
            // checks compare against the current-language hint.
            _currentUrlPlaceholder = placeholder;
        }

        private void UpdateButtonLabels()
        {
            if (btnCheckUrl != null)
            {
                // A disabled button means its operation is running, so it gets the in-progress
                // label; this keeps the label right when the language changes mid-operation.
                btnCheckUrl.Content = btnCheckUrl.IsEnabled
                    ? Localizer.Get("PrivacyCheckUrlButton")
                    : Localizer.Get("PrivacyCheckUrlChecking");
            }

            if (btnUpdateDatabase != null)
            {
                btnUpdateDatabase.Content = btnUpdateDatabase.IsEnabled
                    ? Localizer.Get("PrivacyUpdateDatabaseButton")
                    : Localizer.Get("PrivacyUpdateDatabaseUpdating");
            }
        }

        /// <summary>
        /// Phishing koruma istatistiklerini yükler
        /// </summary>
        private void LoadPhishingStatistics()
        {
            try
            {
                // GetStatistics runs on the calling thread; only the label writes are queued
                // through the dispatcher.
                var stats = PhishingProtectionService.Instance.GetStatistics();

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (lblBlockedToday != null)
                        lblBlockedToday.Text = stats.BlockedToday.ToString("N0");

                    if (lblBlockedWeek != null)
                        lblBlockedWeek.Text = stats.BlockedThisWeek.ToString("N0");

                    if (lblBlockedMonth != null)
                        lblBlockedMonth.Text = stats.BlockedThisMonth.ToString("N0");

                    if (lblBlockedTotal != null)
                        lblBlockedTotal.Text = stats.TotalBlockedSites.ToString("N0");
                }));

                // Logged on every call, including each five-second timer tick.
                LoggingService.LogInfo("Phishing statistics loaded", "Privacy");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load phishing statistics", "Privacy", ex);
            }
        }

        /// <summary>
        /// Koruma durumu değiştiğinde ayarı kaydeder.
        /// </summary>
        private async void Toggle_Checked(object sender, RoutedEventArgs e)
        {
            // Skips changes made by code under _isUpdating, including the rollback in
            // UpdateRealTimeProtectionAsync.
            if (_isUpdating)
                return;

            // async void matches the event handler signature; UpdateRealTimeProtectionAsync
            // catches its own exceptions, so none reach the dispatcher from here.
            await UpdateRealTimeProtectionAsync(true);
        }

        private async void Toggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
                return;

            await UpdateRealTimeProtectionAsync(false);
        }

        /// <summary>
        /// Saves the choice first, then starts or stops the monitor, and if enabling fails it
        /// reverts the toggle and the setting. Both steps run on the thread pool so file I/O and
        /// monitor start-up don't block the UI; code after each await resumes on the UI thread
        /// through the captured WPF synchronization context.
        /// </summary>
        private async Task UpdateRealTimeProtectionAsync(bool enabled)
        {
            try
            {
                // Ayarları arka planda kaydet
                await Task.Run(() =>
                {
                    // Stats dosyasını güncelle
                    ScanStats currentStats;
                    // Read-modify-write keeps the counters in the file and changes only the flag;
                    // a missing file or null content starts from default counters.
                    if (!File.Exists(statsFilePath))
                    {
                        currentStats = new ScanStats();
                    }
                    else
                    {
                        var json = File.ReadAllText(statsFilePath);
                        currentStats = JsonConvert.DeserializeObject<ScanStats>(json) ?? new ScanStats();
                    }

                    currentStats.RealTimeProtectionEnabled = enabled;
                    // The file copy is written before the settings copy; Privacy_Loaded realigns
                    // the file with settings whenever the two differ.
                    File.WriteAllText(statsFilePath, JsonConvert.SerializeObject(currentStats));

                    // Settings'i güncelle
                    SettingsManager.Update(s => s.RealTimeProtection = enabled);
                });

                // Real-time monitor'ı arka planda başlat veya durdur
                var monitorResult = await Task.Run(() =>
                {
                    if (enabled)
                    {
                        RealTimeMonitor.Instance.Start();
                        // Enabling counts as successful only if IsEnabled reports true after
                        // Start; stopping is always reported as success.
                        return RealTimeMonitor.Instance.IsEnabled();
                    }
                    else
                    {
                        RealTimeMonitor.Instance.Stop();
                        return true;
                    }
                });

                // Korumayı etkinleştirme başarısız olursa switch'i geri al
                if (enabled && !monitorResult)
                {
                    // The rollback unchecks the toggle under _isUpdating, so the Unchecked handler
                    // does not run a second save-and-stop pass.
                    _isUpdating = true;
                    if (rbtnRealTimeProtection != null)
                    {
                        rbtnRealTimeProtection.IsChecked = false;
                    }
                    // Only the settings are reverted here; the stats file keeps true until the
                    // next Privacy_Loaded aligns it with settings.
                    await Task.Run(() =>
                    {
                        SettingsManager.Update(s => s.RealTimeProtection = false);
                    });
                    // Cleared only after the awaited revert, so toggle changes made while it is
                    // pending are ignored by both handlers.
                    _isUpdating = false;

                    // The generic update-failed format receives the service-start text as its
                    // argument.
                    MessageBoxService.ShowError(
                        Localizer.Format(
                            "PrivacyRealtimeProtectionUpdateFailedMessage",
                            Localizer.Get("ProtectionServiceStartFailedMessage")),
                        Localizer.Get("CommonErrorTitle"));
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either background step are rethrown at their await and shown
                // with their message; the toggle keeps the position the user chose.
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyRealtimeProtectionUpdateFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Gizlilik politikası bağlantısı için kullanılamıyor uyarısı gösterir.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shows a not-available warning and opens no link.
                MessageBoxService.ShowWarning(
                    Localizer.Get("CommonNotAvailable"),
                    Localizer.Get("CommonWarningTitle"));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open link", "Privacy", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyOpenLinkFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Phishing koruma durumunu değiştir
        /// </summary>
        private void PhishingProtection_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (chkPhishingProtection == null)
                    return;

                // An indeterminate (null) IsChecked counts as disabled.
                phishingProtectionEnabled = chkPhishingProtection.IsChecked ?? false;

                LoggingService.LogUserAction(
                    phishingProtectionEnabled
                        ? Localizer.Get("PrivacyPhishingEnabledLog")
                        : Localizer.Get("PrivacyPhishingDisabledLog"),
                    "Privacy");

                // Ayarları kaydet
                try
                {
                    // Saved synchronously on the UI thread. If the save fails, the field keeps the
                    // new value, so URL checks follow the checkbox while the stored setting keeps
                    // the old value.
                    SettingsManager.Update(s => s.PhishingProtection = phishingProtectionEnabled);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to save phishing protection setting", "Privacy", ex);
                    MessageBoxService.ShowWarning(
                        Localizer.Format("PrivacyPhishingSaveFailedMessage", ex.Message),
                        Localizer.Get("CommonErrorTitle"));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in PhishingProtection_Changed", "Privacy", ex);
            }
        }

        /// <summary>
        /// URL TextBox'a odaklandığında
        /// </summary>
        private void UrlTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Falls back to the localized text if focus arrives before Privacy_Loaded has stored a
            // hint.
            var placeholder = _currentUrlPlaceholder ?? Localizer.Get("PrivacyEnterUrlPlaceholder");
            // Clears only the exact hint text, so real input is never wiped on focus, and switches
            // the brush from gray to black for typing.
            if (sender is System.Windows.Controls.TextBox textBox && textBox.Text == placeholder)
            {
                textBox.Text = "";
                textBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            }
        }

        /// <summary>
        /// URL TextBox'tan ayrıldığında
        /// </summary>
        private void UrlTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var placeholder = _currentUrlPlaceholder ?? Localizer.Get("PrivacyEnterUrlPlaceholder");
            // Whitespace-only text counts as empty and is replaced by the gray hint.
            if (sender is System.Windows.Controls.TextBox textBox && string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = placeholder;
                textBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }
        }

        /// <summary>
        /// URL kontrolü butonu tıklandığında
        /// </summary>
        private async void CheckUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (txtUrlToCheck == null || btnCheckUrl == null)
                    return;

                // Trimmed before the checks below and passed trimmed to the service.
                var url = txtUrlToCheck.Text.Trim();
                var placeholder = _currentUrlPlaceholder ?? Localizer.Get("PrivacyEnterUrlPlaceholder");
                // Both the visible hint and blank input count as no URL.
                if (url == placeholder || string.IsNullOrWhiteSpace(url))
                {
                    MessageBoxService.ShowInfo(
                        Localizer.Get("PrivacyCheckUrlNoUrlMessage"),
                        Localizer.Get("PrivacyCheckUrlNoUrlTitle"));
                    txtUrlToCheck.Focus();
                    return;
                }

                // Tested after the URL check, so an empty box gets the no-URL message even when
                // protection is off.
                if (!phishingProtectionEnabled)
                {
                    MessageBoxService.ShowWarning(
                        Localizer.Get("PrivacyProtectionDisabledMessage"),
                        Localizer.Get("PrivacyProtectionDisabledTitle"));
                    return;
                }

                // Butonu devre dışı bırak
                btnCheckUrl.IsEnabled = false;
                // Disabled while the check runs so repeat clicks can't start a second one; the
                // finally block re-enables it on every exit, including the early returns above.
                btnCheckUrl.Content = Localizer.Get("PrivacyCheckUrlChecking");

                // URL'yi kontrol et
                var result = await PhishingProtectionService.Instance.CheckUrlAsync(url);

                // Sonucu göster
                if (urlCheckResult != null)
                {
                    urlCheckResult.Visibility = Visibility.Visible;

                    // Safe results get a light green panel with green text, others a light red
                    // panel with red text; both pass result.Confidence through a localized format.
                    if (result.IsSafe)
                    {
                        urlCheckResult.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xE8, 0xF5, 0xE9)); // Yeşil
                        if (txtCheckResult != null)
                        {
                            txtCheckResult.Text = Localizer.Format("PrivacyUrlSafeMessageFormat", result.Confidence);
                            txtCheckResult.Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50));
                        }
                    }
                    else
                    {
                        urlCheckResult.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xFF, 0xEB, 0xEE)); // Kırmızı
                        if (txtCheckResult != null)
                        {
                            txtCheckResult.Text = Localizer.Format("PrivacyUrlUnsafeMessageFormat", result.Confidence);
                            txtCheckResult.Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36));
                        }

                        // Ayar açıksa otomatik olarak engelle
                        var settings = SettingsManager.Load();
                        // Settings are loaded fresh on each check, so a change made in the
                        // phishing settings dialog applies at once. Only unsafe URLs are blocked,
                        // and only while PhishingBlockSuspicious is on.
                        if (settings.PhishingBlockSuspicious)
                        {
                            await PhishingProtectionService.Instance.BlockUrlAsync(url, result.Reason);
                            LoggingService.LogSecurity("Baglanti otomatik olarak engellendi", "Privacy");
                        }
                    }

                    // The reason line is filled in for both safe and unsafe results.
                    if (txtCheckDetails != null)
                    {
                        txtCheckDetails.Text = Localizer.Format("PrivacyUrlReasonFormat", result.Reason);
                    }
                }

                // Runs even when the result panel is missing, so every completed check is logged.
                LoggingService.LogUserAction(
                    "Baglanti denetimi tamamlandi - Durum: " + (result.IsSafe ? "Guvenli" : "Riskli"),
                    "Privacy");

                // İstatistikleri güncelle
                LoadPhishingStatistics();
            }
            catch (Exception ex)
            {
                // Errors from the check or the automatic block are logged and shown; the
                // statistics refresh is skipped on this path.
                LoggingService.LogError("Failed to check URL", "Privacy", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyCheckUrlFailedMessageFormat", ex.Message),
                    Localizer.Get("PrivacyCheckUrlFailedTitle"));
            }
            finally
            {
                // Butonu tekrar etkinleştir
                if (btnCheckUrl != null)
                {
                    // Restores the idle label as well as the enabled state, since
                    // UpdateButtonLabels picks the label from IsEnabled.
                    btnCheckUrl.IsEnabled = true;
                    btnCheckUrl.Content = Localizer.Get("PrivacyCheckUrlButton");
                }
            }
        }

        /// <summary>
        /// Tarayıcı eklenti denetimi butonu
        /// </summary>
        private void AuditExtensions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ShowDialog blocks until the window closes; setting Owner lets CenterOwner place
                // it over the window that hosts this control.
                var window = new Views.ExtensionAuditWindow();
                window.Owner = Window.GetWindow(this);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                LoggingService.LogUserAction("Opened browser extension audit", "Privacy");
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open extension audit window", "Privacy", ex);
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Engellenen siteleri görüntüle butonu
        /// </summary>
        private void ViewBlockedSites_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new Views.BlockedSitesWindow();
                window.Owner = Window.GetWindow(this);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                LoggingService.LogUserAction("Opened blocked sites window", "Privacy");
                // ShowDialog returns only after the window closes, so the refresh that follows
                // picks up sites added or removed in it.
                window.ShowDialog();

                // Pencere kapandığında istatistikleri güncelle
                LoadPhishingStatistics();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open blocked sites window", "Privacy", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyBlockedSitesOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Veritabanı güncelleme butonu
        /// </summary>
        private async void UpdateDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (btnUpdateDatabase == null)
                    return;

                // Uses the same disable-and-restore pattern as CheckUrl_Click; the finally block
                // restores both the label and the enabled state.
                btnUpdateDatabase.IsEnabled = false;
                btnUpdateDatabase.Content = Localizer.Get("PrivacyUpdateDatabaseUpdating");

                var success = await PhishingProtectionService.Instance.UpdatePhishingDatabaseAsync();

                // A false result without an exception gets a warning and leaves the statistics
                // untouched; exceptions take the error path below.
                if (success)
                {
                    MessageBoxService.ShowInfo(
                        Localizer.Get("PrivacyUpdateDatabaseSuccessMessage"),
                        Localizer.Get("PrivacyUpdateDatabaseSuccessTitle"));

                    LoggingService.LogInfo("Phishing database updated", "Privacy");

                    // İstatistikleri güncelle
                    LoadPhishingStatistics();
                }
                else
                {
                    MessageBoxService.ShowWarning(
                        Localizer.Get("PrivacyUpdateDatabaseFailedMessage"),
                        Localizer.Get("PrivacyUpdateDatabaseFailedTitle"));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update phishing database", "Privacy", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyUpdateDatabaseErrorMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                if (btnUpdateDatabase != null)
                {
                    btnUpdateDatabase.IsEnabled = true;
                    btnUpdateDatabase.Content = Localizer.Get("PrivacyUpdateDatabaseButton");
                }
            }
        }

        /// <summary>
        /// Phishing ayarları butonu
        /// </summary>
        private void PhishingSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Modal dialog; CheckUrl_Click reloads settings on every check, so blocking
                // changes made here apply to the next check.
                var window = new Views.PhishingSettingsWindow();
                window.Owner = Window.GetWindow(this);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                LoggingService.LogUserAction("Opened phishing settings", "Privacy");
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open phishing settings", "Privacy", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyPhishingSettingsOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }
    }
}
