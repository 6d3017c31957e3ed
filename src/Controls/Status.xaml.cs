/*
 * Code-behind for a WPF dashboard user control that shows security toggles, CPU and RAM load,
 * real-time scan progress, summary counts, containment events, shelter state, the Bulut and SIEM
 * status lines, and a network isolation banner. Loading the control subscribes to language and
 * scan-progress events and starts four DispatcherTimers, each paired with its own
 * CancellationTokenSource and each also run once right away. Unloading unsubscribes, stops the
 * timers, and cancels and disposes the sources; visibility changes pause or resume the timers in
 * between. Background work runs through service calls or Task.Run, and the results are written to
 * controls on the UI thread. A toggle change saves the setting, applies it through a service, then
 * reloads the security status so the checkboxes match what was stored, and two flags stop those
 * programmatic IsChecked writes from re-entering the toggle handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolleTec.Controls
{
    /// <summary>
    /// Status Page Usercontrol
    /// </summary>
    public partial class StatusPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Polls system info every 3 seconds. It is set in the Loaded handler and stopped and
        /// cleared on Unloaded, like the other three timer and token source pairs below.
        /// </summary>
        private DispatcherTimer? _systemInfoTimer;
        private System.Threading.CancellationTokenSource? _systemInfoCts;
        /// <summary>
        /// True while LoadSystemSecurityStatusAsync runs, including while it writes IsChecked on
        /// the toggles, so ToggleButton_Checked ignores those programmatic changes instead of
        /// treating them as user input.
        /// </summary>
        private bool _isLoadingStatus = false;
        private System.Threading.CancellationTokenSource? _loadStatusCts;
        /// <summary>
        /// Localization key of the text shown in the CPU label in place of a percentage;
        /// OnLanguageChanged re-reads it so the fallback text follows the language. Null or empty
        /// means no fallback is showing.
        /// </summary>
        private string? _cpuFallbackKey;
        private string? _ramFallbackKey;
        /// <summary>
        /// Set for the duration of a toggle change. It blocks ToggleButton_Checked from running
        /// again when the handler itself reverts a checkbox after a failed start or stop.
        /// </summary>
        private bool _isApplyingSecurityToggle;
        /// <summary>
        /// Backs lstRealtimeDirs. The newest directory sits at index 0 and the count stays at most
        /// RealtimeDirLimit.
        /// </summary>
        private readonly ObservableCollection<string> _realtimeDirs = new ObservableCollection<string>();
        private const int RealtimeDirLimit = 16;
        /// <summary>
        /// Last real-time snapshot seen, kept so OnLanguageChanged can redraw the card in the new
        /// language.
        /// </summary>
        private Services.ScanProgressSnapshot? _lastRealtimeSnapshot;
        /// <summary>
        /// Directory last placed at the top of the list, compared case-insensitively so a repeated
        /// CurrentDirectory is not inserted twice in a row.
        /// </summary>
        private string? _lastRealtimeDir;
        private DispatcherTimer? _korumaOlayTimer;
        private System.Threading.CancellationTokenSource? _korumaOlayCts;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked.Exchange as a re-entry guard: a timer tick
        /// that fires while a previous fetch is still awaiting returns at once.
        /// </summary>
        private int _korumaOlayYukleniyor;
        /// <summary>
        /// Signature of the last rendered event list; an equal signature skips rebuilding the
        /// ItemsSource. An empty string forces the next response to be rendered.
        /// </summary>
        private string _korumaOlayFingerprint = "";
        private DispatcherTimer? _shelterTimer;
        private System.Threading.CancellationTokenSource? _shelterCts;
        private DispatcherTimer? _isolationTimer;
        private System.Threading.CancellationTokenSource? _isolationCts;
        /// <summary>
        /// Re-entry guard for RefreshShelterDurumAsync, used the same way as _korumaOlayYukleniyor.
        /// </summary>
        private int _shelterYukleniyor;

        /// <summary>
        /// Setup is deferred to Loaded and teardown to Unloaded, so timers and event subscriptions
        /// exist only while the control is in the visual tree.
        /// </summary>
        public StatusPage()
        {
            InitializeComponent();
            Loaded += StatusPage_Loaded;
            Unloaded += StatusPage_Unloaded;
        }
        
        /// <summary>
        /// Each polling timer ticks on the UI thread and reads its token source field at tick time.
        /// Each refresh is also started once directly, so the first values appear without waiting a
        /// full interval of 3, 10, 10 or 8 seconds.
        /// </summary>
        private void StatusPage_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged += OnLanguageChanged;
            Services.ScanProgressHub.ProgressUpdated += ScanProgressHub_ProgressUpdated;
            // Binding the collection here means later Clear, Add and Insert calls on _realtimeDirs
            // update the list without resetting ItemsSource.
            if (lstRealtimeDirs != null)
                lstRealtimeDirs.ItemsSource = _realtimeDirs;

            // Each token source is created before its timer, so both the tick lambda and the first
            // direct call read a live token.
            _systemInfoCts = new System.Threading.CancellationTokenSource();
            _systemInfoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _systemInfoTimer.Tick += async (_, __) => await LoadSystemInfoAsync(_systemInfoCts.Token);
            _systemInfoTimer.Start();
            // The returned task is discarded; LoadSystemInfoAsync catches its own exceptions.
            _ = LoadSystemInfoAsync(_systemInfoCts.Token);
            Services.LoggingService.LogInfo("SystemInfo polling started (via C++ service IPC)", "StatusPage");

            // Kept in a field so ToggleButton_Checked can cancel a load in flight and start a new
            // one.
            _loadStatusCts = new System.Threading.CancellationTokenSource();
            _ = LoadSystemSecurityStatusAsync(_loadStatusCts.Token);
            _ = RefreshDashboardStatsAsync();
            // Shows the idle text with zero counts until a real-time snapshot arrives through
            // ScanProgressHub.
            SetRealtimeIdle();

            _korumaOlayCts = new System.Threading.CancellationTokenSource();
            _korumaOlayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _korumaOlayTimer.Tick += async (_, __) => await RefreshKorumaOlaylariAsync(_korumaOlayCts.Token);
            _korumaOlayTimer.Start();
            _ = RefreshKorumaOlaylariAsync(_korumaOlayCts.Token);

            _shelterCts = new System.Threading.CancellationTokenSource();
            _shelterTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _shelterTimer.Tick += async (_, __) => await RefreshShelterDurumAsync(_shelterCts.Token);
            _shelterTimer.Start();
            _ = RefreshShelterDurumAsync(_shelterCts.Token);

            _isolationCts = new System.Threading.CancellationTokenSource();
            _isolationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _isolationTimer.Tick += async (_, __) => await RefreshIsolationBannerAsync(_isolationCts.Token);
            _isolationTimer.Start();
            _ = RefreshIsolationBannerAsync(_isolationCts.Token);

            // Timer'lar yalnizca bu sayfa gorunurken calisir; sekme degisince durdurulur.
            IsVisibleChanged -= StatusPage_IsVisibleChanged;
            // Removing the handler before adding it keeps a single subscription if Loaded is
            // raised again for the same instance.
            IsVisibleChanged += StatusPage_IsVisibleChanged;
        }

        /// <summary>
        /// Stops every timer when the control becomes hidden and restarts them when it becomes
        /// visible again. Token sources are untouched, so a fetch already running still finishes.
        /// Events raised while the control is not loaded are ignored, and timers cleared by
        /// Unloaded are skipped.
        /// </summary>
        private void StatusPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsLoaded)
                return;
            // NewValue arrives as a boxed bool; the pattern test treats anything other than true
            // as hidden.
            var gorunur = e.NewValue is true;
            foreach (var timer in new[] { _systemInfoTimer, _korumaOlayTimer, _shelterTimer, _isolationTimer })
            {
                if (timer == null)
                    continue;
                if (gorunur)
                    timer.Start();
                else
                    timer.Stop();
            }
        }

        /// <summary>
        /// Reads the security status on a worker thread, overlays the saved shield settings on it,
        /// then writes the toggles and the status pill on the UI thread. A null result from the
        /// worker, which means the service threw, or StatusAvailable being false ends in
        /// ApplySecurityUnavailable.
        /// </summary>
        private async Task LoadSystemSecurityStatusAsync(System.Threading.CancellationToken cancellationToken)
        {
            _isLoadingStatus = true;
            try
            {
                // Exceptions from GetSecurityStatus become null here, so they reach the
                // unavailable path instead of the outer catch. The token only stops the work if it
                // is cancelled before the work starts; that case throws
                // OperationCanceledException.
                var securityStatus = await Task.Run(() =>
                {
                    try
                    {
                        return Services.WindowsSecurityService.GetSecurityStatus();
                    }
                    catch (Exception ex)
                    {
                        Services.LoggingService.LogError("Error in background security status check", "StatusPage", ex);
                        return null;
                    }
                }, cancellationToken);

                // A newer load, started by a toggle change, replaces this one; returning here
                // stops the older result from overwriting the toggles.
                if (cancellationToken.IsCancellationRequested)
                    return;

                var firewallPortControlEnabled = false;
                var protectionPaused = false;
                if (securityStatus != null)
                {
                    // Settings are loaded only when a status was returned. Otherwise both flags
                    // stay false and the unavailable path reads the settings itself.
                    var settings = Base.SettingsManager.Load();
                    firewallPortControlEnabled = settings.FirewallPortControlEnabled;
                    // Paused means a stored pause end time lies in the future. For example, a
                    // pause ending ten minutes from now counts as paused, and one that ended a
                    // minute ago does not.
                    protectionPaused = settings.ProtectionPausedUntil.HasValue &&
                        settings.ProtectionPausedUntil.Value > DateTime.Now;

                    // UI toggles must reflect saved settings; shields off in settings must not show as on
                    // just because Windows Defender enforces realtime/cloud/sample submission.
                    securityStatus.RealTimeProtectionEnabled = settings.RealTimeProtection;
                    securityStatus.CloudProtectionEnabled = settings.CloudProtection;
                    securityStatus.SampleSubmissionEnabled = settings.AutomaticSampleSubmission;
                }

                // Awaiting the BeginInvoke operation waits until this UI callback has run, which
                // keeps _isLoadingStatus set during the IsChecked writes.
                await this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (securityStatus != null && securityStatus.StatusAvailable)
                        {
                            if (chkWindowsFirewall != null)
                                chkWindowsFirewall.IsChecked = firewallPortControlEnabled;
                            if (chkRealTimeProtection != null)
                                chkRealTimeProtection.IsChecked = !protectionPaused &&
                                    securityStatus.RealTimeProtectionEnabled;
                            if (chkCloudDeliveredProtection != null)
                                chkCloudDeliveredProtection.IsChecked = securityStatus.CloudProtectionEnabled;
                            if (chkAutomaticSampleSubmission != null)
                                chkAutomaticSampleSubmission.IsChecked = securityStatus.SampleSubmissionEnabled;

                            // A pause overrides IsSystemSecure: the pill shows the at-risk style
                            // and its text is replaced by the paused message.
                            if (protectionPaused)
                            {
                                UpdateProtectionStatusUi(false);
                                if (txtProtectionStatus != null)
                                    txtProtectionStatus.Text = Localization.Localizer.Get("WindowsVulnerabilityServicePaused");
                            }
                            else
                            {
                                UpdateSecurityStatusText(securityStatus);
                            }

                            Services.LoggingService.LogInfo($"Guvenlik durumu yuklendi - PeldanoGuvenlikDuvari: {firewallPortControlEnabled}, " +
                                $"AnaKoruma: {securityStatus.AvEnabled}, GercekZamanli: {securityStatus.RealTimeProtectionEnabled}, " +
                                $"Duraklatildi: {protectionPaused}", "StatusPage");
                        }
                        else
                        {
                            ApplySecurityUnavailable();
                        }
                    }
                    catch (Exception ex)
                    {
                        Services.LoggingService.LogError("Error updating UI with security status", "StatusPage", ex);
                        ApplySecurityUnavailable();
                    }
                }), DispatcherPriority.Normal);
            }
            catch (OperationCanceledException)
            {
                Services.LoggingService.LogInfo("Security status loading cancelled", "StatusPage");
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to load protection status", "StatusPage", ex);
                ApplySecurityUnavailable();
            }
            finally
            {
                _isLoadingStatus = false;
            }
        }

        /// <summary>
        /// Fallback when no usable status exists. The toggles mirror the saved settings, and the
        /// pill is forced to the at-risk style with the not-available text.
        /// </summary>
        private void ApplySecurityUnavailable()
        {
            var settings = Base.SettingsManager.Load();
            if (chkWindowsFirewall != null)
                chkWindowsFirewall.IsChecked = settings.FirewallPortControlEnabled;
            if (chkRealTimeProtection != null)
                chkRealTimeProtection.IsChecked = settings.RealTimeProtection;
            if (chkCloudDeliveredProtection != null)
                chkCloudDeliveredProtection.IsChecked = settings.CloudProtection;
            if (chkAutomaticSampleSubmission != null)
                chkAutomaticSampleSubmission.IsChecked = settings.AutomaticSampleSubmission;

            // Called before the text is set because UpdateProtectionStatusUi writes the at-risk
            // text, which the following assignment replaces.
            UpdateProtectionStatusUi(false);
            if (txtProtectionStatus != null)
                txtProtectionStatus.Text = Localization.Localizer.Get("CommonNotAvailable");
            Services.LoggingService.LogWarning("Guvenlik durumu alinmadi", "StatusPage");
        }

        /// <summary>
        /// Maps IsSystemSecure to the pill style and logs the result; the text itself comes from
        /// UpdateProtectionStatusUi.
        /// </summary>
        private void UpdateSecurityStatusText(Services.WindowsSecurityStatus status)
        {
            if (status.IsSystemSecure)
            {
                UpdateProtectionStatusUi(true);
                Services.LoggingService.LogInfo("System security status: SECURE", "StatusPage");
            }
            else
            {
                UpdateProtectionStatusUi(false);
                Services.LoggingService.LogWarning("System security status: NEEDS ATTENTION", "StatusPage");
            }
        }

        /// <summary>
        /// Sets the status text and the pill and dot brushes for the protected or at-risk state.
        /// TryFindResource returns null for a missing key, and the ?? keeps the current brush in
        /// that case.
        /// </summary>
        private void UpdateProtectionStatusUi(bool isSecure)
        {
            if (txtProtectionStatus != null)
            {
                txtProtectionStatus.Text = isSecure
                    ? Localization.Localizer.Get("ProtectionStatusProtected")
                    : Localization.Localizer.Get("ProtectionStatusAtRisk");
            }

            if (ProtectionStatusPill != null)
            {
                var surfaceKey = isSecure ? "AppStatusOkSurfaceBrush" : "AppStatusRiskSurfaceBrush";
                var borderKey = isSecure ? "AppStatusOkBorderBrush" : "AppStatusRiskBorderBrush";
                ProtectionStatusPill.Background = TryFindResource(surfaceKey) as System.Windows.Media.Brush
                    ?? ProtectionStatusPill.Background;
                ProtectionStatusPill.BorderBrush = TryFindResource(borderKey) as System.Windows.Media.Brush
                    ?? ProtectionStatusPill.BorderBrush;
            }

            if (StatusDot != null)
            {
                var dotKey = isSecure ? "AppStatusOkDotBrush" : "AppStatusRiskDotBrush";
                StatusDot.Fill = TryFindResource(dotKey) as System.Windows.Media.Brush ?? StatusDot.Fill;
            }
        }

        /// <summary>
        /// Handles every security toggle. It reads the new IsChecked value, so one handler serves
        /// both directions. The matching setting is saved and applied, and a failed real-time start
        /// or stop is reverted both in settings and on the checkbox. Finally the status is reloaded
        /// so all toggles match what was stored.
        /// </summary>
        private async void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Skips changes made by code: either a status load writing IsChecked or this handler
            // reverting a toggle.
            if (_isLoadingStatus || _isApplyingSecurityToggle)
                return;

            if (sender is not System.Windows.Controls.Primitives.ToggleButton toggle)
                return;

            // A null IsChecked, the indeterminate state, counts as off.
            var enabled = toggle.IsChecked == true;
            _isApplyingSecurityToggle = true;

            try
            {
                var settings = Base.SettingsManager.Load();

                // The sender is compared by reference with each named control. A toggle that
                // matches none saves nothing but still triggers the status reload.
                if (sender == chkWindowsFirewall)
                {
                    settings.FirewallPortControlEnabled = enabled;
                    Base.SettingsManager.Save(settings);
                    await Task.Run(() => Services.WindowsFirewallRuleService.ApplyRules(settings));
                    Services.LoggingService.LogUserAction(
                        $"Peldano firewall rule control {(enabled ? "enabled" : "disabled")}",
                        "Status",
                        "UserAction");
                }
                else if (sender == chkRealTimeProtection)
                {
                    settings.RealTimeProtection = enabled;
                    // Any explicit change clears a pending pause, so an old pause end time does
                    // not show the toggle as off on the next load.
                    settings.ProtectionPausedUntil = null;
                    Base.SettingsManager.Save(settings);
                    // Applied before the monitor is started or stopped, using the settings just
                    // saved.
                    Services.ProtectionConfigService.ApplyRealtimeWatchPaths(settings);
                    // Start or Stop runs off the UI thread. The result is true when IsEnabled
                    // afterwards agrees with the requested state; for example, asking to disable
                    // and then reading IsEnabled as false gives true.
                    var started = await Task.Run(() =>
                    {
                        if (enabled)
                            Services.RealTimeMonitor.Instance.Start();
                        else
                            Services.RealTimeMonitor.Instance.Stop();

                        var actualEnabled = Services.RealTimeMonitor.Instance.IsEnabled();
                        return enabled
                            ? actualEnabled
                            : !actualEnabled;
                    });

                    // On a mismatch, the saved setting and the checkbox are set back to the
                    // opposite of the request. _isApplyingSecurityToggle is still set, so that
                    // IsChecked write does not re-enter this handler.
                    if (enabled && !started)
                    {
                        settings.RealTimeProtection = false;
                        Base.SettingsManager.Save(settings);
                        toggle.IsChecked = false;
                        Services.MessageBoxService.ShowWarning(
                            Localization.Localizer.Format(
                                "RealtimeProtectionUpdateFailedMessage",
                                Localization.Localizer.Get("ProtectionServiceStartFailedMessage")),
                            Localization.Localizer.Get("ProtectionErrorTitle"));
                    }
                    else if (!enabled && !started)
                    {
                        settings.RealTimeProtection = true;
                        Base.SettingsManager.Save(settings);
                        toggle.IsChecked = true;
                        Services.MessageBoxService.ShowWarning(
                            Localization.Localizer.Format(
                                "RealtimeProtectionUpdateFailedMessage",
                                Localization.Localizer.Get("ProtectionServiceStartFailedMessage")),
                            Localization.Localizer.Get("ProtectionErrorTitle"));
                    }

                    Services.LoggingService.LogUserAction(
                        $"Realtime protection {(enabled ? "enabled" : "disabled")}",
                        "Status",
                        "UserAction");
                }
                else if (sender == chkCloudDeliveredProtection)
                {
                    settings.CloudProtection = enabled;
                    Base.SettingsManager.Save(settings);
                    // Turning cloud protection on runs RunUpdateAsync before the status reload;
                    // turning it off only saves.
                    if (enabled)
                        await Services.BackgroundThreatUpdateService.RunUpdateAsync();
                    Services.LoggingService.LogUserAction(
                        $"Cloud protection {(enabled ? "enabled" : "disabled")}",
                        "Status",
                        "UserAction");
                }
                else if (sender == chkAutomaticSampleSubmission)
                {
                    settings.AutomaticSampleSubmission = enabled;
                    Base.SettingsManager.Save(settings);
                    // Turning automatic submission on flushes pending items with
                    // FlushPendingToServerAsync; turning it off only saves.
                    if (enabled)
                        await Services.ThreatHashStore.FlushPendingToServerAsync();
                    Services.LoggingService.LogUserAction(
                        $"Automatic sample submission {(enabled ? "enabled" : "disabled")}",
                        "Status",
                        "UserAction");
                }
            }
            catch (Exception ex)
            {
                // Any failure while saving or applying is logged and shown. The flag is still
                // cleared in finally, and the status reload below still runs.
                Services.LoggingService.LogError("Failed to update protection setting", "Status", ex);
                Services.MessageBoxService.ShowWarning(
                    Localization.Localizer.Get("ProtectionServiceStartFailedMessage"),
                    Localization.Localizer.Get("ProtectionErrorTitle"));
            }
            finally
            {
                _isApplyingSecurityToggle = false;
            }

            // Cancels an older load so its result cannot land after this one, then starts a fresh
            // load that resets the toggles from settings.
            _loadStatusCts?.Cancel();
            _loadStatusCts = new System.Threading.CancellationTokenSource();
            _ = LoadSystemSecurityStatusAsync(_loadStatusCts.Token);
        }

        /// <summary>
        /// Asks the background service for system info as JSON and updates the CPU and RAM bars and
        /// labels. An empty reply, a missing veri object or any error leaves the previous values on
        /// screen; errors are logged at debug level only.
        /// </summary>
        private async Task LoadSystemInfoAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                var raw = await Services.ServiceIstemci.SystemInfoAsync(ct);
                if (string.IsNullOrWhiteSpace(raw)) return;
                // Parsed as dynamic, so a null value read from veri falls back to 0 through the
                // ??.
                dynamic d = Newtonsoft.Json.JsonConvert.DeserializeObject(raw);
                if (d?.veri == null) return;

                int ramUsedPct = (int)(d.veri.ram_used_pct ?? 0);
                double cpuUsedPct = (double)(d.veri.cpu_used_pct ?? 0.0);

                await this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ramUsageProgressBar != null)
                        ramUsageProgressBar.Value = Math.Min(Math.Max(ramUsedPct, 0), 100);
                    if (lblRamUsage != null)
                        lblRamUsage.Text = $"{ramUsedPct}%";
                    if (cpuProgressBar != null)
                        cpuProgressBar.Value = Math.Min(Math.Max(cpuUsedPct, 0.0), 100.0);
                    if (lblCPUusage != null)
                        lblCPUusage.Text = $"{cpuUsedPct:0.0}%";
                }));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Services.LoggingService.LogDebug($"SystemInfo IPC hatasi: {ex.Message}", "StatusPage");
            }
        }

        /// <summary>
        /// Reverses Loaded. It removes the handlers from the events reached through LanguageManager
        /// and ScanProgressHub so they stop calling this control. It then stops the timers and
        /// cancels and disposes each token source, so awaiting refreshes see cancellation. The
        /// fields are nulled, so later visibility or language handlers skip them.
        /// </summary>
        private void StatusPage_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged -= OnLanguageChanged;
            Services.ScanProgressHub.ProgressUpdated -= ScanProgressHub_ProgressUpdated;
            _loadStatusCts?.Cancel();
            _loadStatusCts?.Dispose();
            _loadStatusCts = null;
            if (_systemInfoTimer != null)
            {
                _systemInfoTimer.Stop();
                _systemInfoTimer = null;
            }
            _systemInfoCts?.Cancel();
            _systemInfoCts?.Dispose();
            _systemInfoCts = null;

            if (_korumaOlayTimer != null)
            {
                _korumaOlayTimer.Stop();
                _korumaOlayTimer = null;
            }
            _korumaOlayCts?.Cancel();
            _korumaOlayCts?.Dispose();
            _korumaOlayCts = null;

            if (_shelterTimer != null)
            {
                _shelterTimer.Stop();
                _shelterTimer = null;
            }
            _shelterCts?.Cancel();
            _shelterCts?.Dispose();
            _shelterCts = null;

            if (_isolationTimer != null)
            {
                _isolationTimer.Stop();
                _isolationTimer = null;
            }
            _isolationCts?.Cancel();
            _isolationCts?.Dispose();
            _isolationCts = null;
        }

        /// <summary>
        /// Shows the banner only when the service reports isolation as exactly true; false or null
        /// hides it. ConfigureAwait(true) resumes on the UI thread, so the controls are set
        /// directly. Errors are logged at debug level and leave the banner as it was.
        /// </summary>
        private async Task RefreshIsolationBannerAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                var izole = await Services.ServiceIstemci.IsolationGetAsync(ct).ConfigureAwait(true);
                if (IsolationBanner != null)
                    IsolationBanner.Visibility = izole == true ? Visibility.Visible : Visibility.Collapsed;
                if (izole == true && txtIsolationBanner != null)
                    txtIsolationBanner.Text = Localization.Localizer.Get("IsolationBannerText");
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogDebug("ISOLATION_STATUS: " + ex.Message, "StatusPage");
            }
        }

        /// <summary>
        /// Asks the service to lift network isolation without a cancellation token, so unloading
        /// does not abort the request. On success the banner is refreshed at once rather than on
        /// the next 8-second tick.
        /// </summary>
        private async void IsolationLift_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ok = await Services.ServiceIstemci.UnisolateNetworkAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
                if (!ok)
                {
                    Services.MessageBoxService.ShowWarning(
                        Localization.Localizer.Get("AppControlIpcApplyFailed"),
                        Localization.Localizer.Get("SettingsErrorTitle"));
                    return;
                }
                await RefreshIsolationBannerAsync(System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("UNISOLATE_NETWORK", "StatusPage", ex);
                Services.MessageBoxService.ShowError(ex.Message, Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Shows the same localized text in both the CPU and RAM labels and remembers the key so a
        /// language change can translate it again.
        /// </summary>
        private void SetFallbackLabels(string key)
        {
            _cpuFallbackKey = key;
            _ramFallbackKey = key;
            if (lblCPUusage != null) lblCPUusage.Text = Localization.Localizer.Get(key);
            if (lblRamUsage != null) lblRamUsage.Text = Localization.Localizer.Get(key);
        }
        
        /// <summary>
        /// Re-translates texts that were formatted at display time: the fallback labels, dashboard
        /// stats, the last real-time snapshot, the events list and the shelter card. Clearing the
        /// fingerprint forces the events list to be rebuilt even if the same events come back.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_cpuFallbackKey) && lblCPUusage != null)
                lblCPUusage.Text = Localization.Localizer.Get(_cpuFallbackKey);
            if (!string.IsNullOrEmpty(_ramFallbackKey) && lblRamUsage != null)
                lblRamUsage.Text = Localization.Localizer.Get(_ramFallbackKey);
            _ = RefreshDashboardStatsAsync();
            if (_lastRealtimeSnapshot != null)
                ApplyRealtimeSnapshot(_lastRealtimeSnapshot);
            _korumaOlayFingerprint = "";
            if (_korumaOlayCts != null)
                _ = RefreshKorumaOlaylariAsync(_korumaOlayCts.Token);
            if (_shelterCts != null)
                _ = RefreshShelterDurumAsync(_shelterCts.Token);
        }

        /// <summary>
        /// Only snapshots whose ScanType equals GercekZamanli, ignoring case, are shown. When this
        /// is called off the UI thread, the update is queued on the dispatcher instead of touching
        /// controls directly.
        /// </summary>
        private void ScanProgressHub_ProgressUpdated(object? sender, Services.ScanProgressSnapshot snapshot)
        {
            if (snapshot == null)
                return;

            if (!string.Equals(snapshot.ScanType, "GercekZamanli", StringComparison.OrdinalIgnoreCase))
                return;

            _lastRealtimeSnapshot = snapshot;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ApplyRealtimeSnapshot(snapshot)));
                return;
            }

            ApplyRealtimeSnapshot(snapshot);
        }

        /// <summary>
        /// A completed snapshot turns the card idle with its final counts. Otherwise counts use N0
        /// in the current culture, for example 12345 as "12,345" in an English culture, and elapsed
        /// time is shown as hours, minutes and seconds.
        /// </summary>
        private void ApplyRealtimeSnapshot(Services.ScanProgressSnapshot snapshot)
        {
            if (lblRealtimeStatus == null || lblRealtimeFiles == null || lblRealtimeThreats == null || lblRealtimeElapsed == null)
                return;

            if (snapshot.IsCompleted)
            {
                SetRealtimeIdle(snapshot);
                return;
            }

            var scanLabel = NormalizeRealtimeScanType(snapshot.ScanType);
            var statusText = string.IsNullOrWhiteSpace(scanLabel)
                ? Localization.Localizer.Get("DashboardRealtimeRunning")
                : Localization.Localizer.Format("DashboardRealtimeRunningFormat", scanLabel);

            lblRealtimeStatus.Text = statusText;
            lblRealtimeFiles.Text = snapshot.FilesScanned.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            lblRealtimeThreats.Text = snapshot.ThreatsFound.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            lblRealtimeElapsed.Text = snapshot.Elapsed.ToString("hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);

            // A non-empty ActiveDirectories list replaces the shown list outright. It takes at
            // most the first 16 entries and then drops blank ones, so fewer than 16 may remain.
            IList<string>? activeDirs = snapshot.ActiveDirectories;
            if (activeDirs != null && activeDirs.Count > 0)
            {
                _realtimeDirs.Clear();
                foreach (var directory in activeDirs.Take(RealtimeDirLimit))
                {
                    if (!string.IsNullOrWhiteSpace(directory))
                        _realtimeDirs.Add(directory);
                }

                // The first kept entry becomes the reference for the CurrentDirectory comparison
                // below.
                _lastRealtimeDir = _realtimeDirs.Count > 0 ? _realtimeDirs[0] : null;
            }
            else if (!string.IsNullOrWhiteSpace(snapshot.CurrentDirectory) &&
                     !string.Equals(_lastRealtimeDir, snapshot.CurrentDirectory, StringComparison.OrdinalIgnoreCase))
            {
                    // Without an active list, a new CurrentDirectory is pushed to the top and the
                    // oldest entries are trimmed. For example, with 16 shown, a push makes 17 and
                    // the last entry is removed, leaving 16 again.
                    _realtimeDirs.Insert(0, snapshot.CurrentDirectory);
                    _lastRealtimeDir = snapshot.CurrentDirectory;
                    while (_realtimeDirs.Count > RealtimeDirLimit)
                        _realtimeDirs.RemoveAt(_realtimeDirs.Count - 1);
            }
        }

        /// <summary>
        /// Returns an empty label for blank input and for GercekZamanli itself, so the caller uses
        /// the plain running text. Any other type is turned into text by TaramaTuru.Goster.
        /// </summary>
        private static string NormalizeRealtimeScanType(string? scanType)
        {
            if (string.IsNullOrWhiteSpace(scanType))
                return string.Empty;

            if (string.Equals(scanType, "GercekZamanli", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            return Services.TaramaTuru.Goster(scanType);
        }

        /// <summary>
        /// Resets the card to the idle text. With a snapshot it keeps that run's final counts, and
        /// without one it shows zeros. The directory list is emptied either way.
        /// </summary>
        private void SetRealtimeIdle(Services.ScanProgressSnapshot? snapshot = null)
        {
            if (lblRealtimeStatus == null || lblRealtimeFiles == null || lblRealtimeThreats == null || lblRealtimeElapsed == null)
                return;

            lblRealtimeStatus.Text = Localization.Localizer.Get("DashboardRealtimeIdle");
            if (snapshot != null)
            {
                lblRealtimeFiles.Text = snapshot.FilesScanned.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
                lblRealtimeThreats.Text = snapshot.ThreatsFound.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
                lblRealtimeElapsed.Text = snapshot.Elapsed.ToString("hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                lblRealtimeFiles.Text = "0";
                lblRealtimeThreats.Text = "0";
                lblRealtimeElapsed.Text = "00:00:00";
            }

            _realtimeDirs.Clear();
            _lastRealtimeDir = null;
        }

        /// <summary>
        /// Collects the last scan, quarantine count, security score and today's network event total
        /// on a worker thread, then writes them on the UI thread. Any failure is logged and leaves
        /// the previous values.
        /// </summary>
        private async Task RefreshDashboardStatsAsync()
        {
            try
            {
                var stats = await Task.Run(() =>
                {
                    // FirstOrDefault picks the first entry returned by GetAllScans. Null means
                    // there is no history, and the no-history text is shown.
                    var lastScan = Services.ScanHistoryService.GetAllScans().FirstOrDefault();
                    var quarantineCount = Services.QuarantineService.GetAllQuarantinedFiles()?.Count ?? 0;
                    var score = Services.SecurityScoreService.Compute();
                    // Asks for one page of size 1, filtered to network events since midnight UTC
                    // of the current day, and keeps only Toplam.
                    var networkToday = EdrEdx.Altyapi.OlayDeposu.Ornek.OlaylariGetir(new EdrEdx.Altyapi.OlayFiltre
                    {
                        Baslangic = DateTime.UtcNow.Date,
                        Taxonomy = "network",
                        Sayfa = 1,
                        SayfaBoyutu = 1
                    }).Toplam;
                    return (lastScan, quarantineCount, score, networkToday);
                });

                // After the await, the continuation normally runs on the UI context. This check
                // covers the case where it does not by queuing the update at Background priority.
                if (!Dispatcher.CheckAccess())
                {
                    await Dispatcher.BeginInvoke(() => ApplyDashboardStats(
                        stats.lastScan, stats.quarantineCount, stats.score, stats.networkToday), DispatcherPriority.Background);
                    return;
                }

                ApplyDashboardStats(stats.lastScan, stats.quarantineCount, stats.score, stats.networkToday);
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to refresh dashboard stats", "StatusPage", ex);
            }
        }

        /// <summary>
        /// Writes each dashboard label only if its control exists. Null values leave their label
        /// unchanged, with two exceptions: the last scan line shows the no-history text, and the
        /// threat count falls back to zero.
        /// </summary>
        private void ApplyDashboardStats(Services.ScanHistoryEntry? lastScan, int quarantineCount,
            Services.SecurityScoreService.ScoreResult? score, int networkToday)
        {
            if (lblLastScanSummary != null)
            {
                if (lastScan == null)
                {
                    lblLastScanSummary.Text = Localization.Localizer.Get("DashboardNoScanHistory");
                }
                else
                {
                    lblLastScanSummary.Text = Localization.Localizer.Format(
                        "DashboardLastScanFormat",
                        lastScan.ScanDate.ToString("d", System.Globalization.CultureInfo.CurrentUICulture),
                        lastScan.FilesScanned,
                        lastScan.ThreatsFound);
                }
            }

            if (lblThreatSummary != null)
            {
                // Today's critical count from the score takes priority; without it the last scan's
                // threat count is used, then 0. For example, a null score and a last scan with 3
                // threats shows 3.
                var bugunKritik = score?.Today?.BugunKritik ?? lastScan?.ThreatsFound ?? 0;
                lblThreatSummary.Text = bugunKritik.ToString("N0");
            }

            if (lblQuarantineSummary != null)
                lblQuarantineSummary.Text = quarantineCount.ToString("N0");

            if (lblSecurityScore != null && score != null)
                lblSecurityScore.Text = score.Score.ToString("N0");

            if (lblSecurityScoreFactors != null)
            {
                if (score?.Factors != null)
                    lblSecurityScoreFactors.Text = string.Join(" · ", score.Factors.Take(4));
            }

            if (lblTodayEventsSummary != null)
            {
                if (score?.Today != null)
                {
                    lblTodayEventsSummary.Text = Localization.Localizer.Format(
                        "SecurityScore_TodaySummary",
                        score.Today.BugunToplam,
                        score.Today.BugunEngellenen);
                }
            }

            if (lblNetworkSummary != null)
                lblNetworkSummary.Text = networkToday.ToString("N0");
        }

        /// <summary>
        /// Fetches up to 8 containment events from RansomIpcIstemci and renders them. The
        /// Interlocked guard lets only one fetch run at a time, and a tick during a pending fetch
        /// is dropped. All errors are swallowed, so the list keeps its previous content. The call
        /// that set the flag resets it in finally.
        /// </summary>
        private async Task RefreshKorumaOlaylariAsync(System.Threading.CancellationToken ct)
        {
            if (Interlocked.Exchange(ref _korumaOlayYukleniyor, 1) == 1)
                return;
            try
            {
                var yanit = await Services.RansomIpcIstemci.ContainmentEventsAsync(8, ct).ConfigureAwait(true);
                // Unload cancels the token; returning here avoids touching controls of a page that
                // has gone.
                if (ct.IsCancellationRequested)
                    return;
                // A null reply or null Olaylar is treated as an empty list by ApplyKorumaOlaylari.
                ApplyKorumaOlaylari(yanit?.Olaylar);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _korumaOlayYukleniyor, 0);
            }
        }

        /// <summary>
        /// Rebuilds the list only when the fingerprint changes. The fingerprint is the count plus
        /// the first event's Ts, Tip and Detay joined by "|", or "0|" when there are no events.
        /// Changes that leave both the count and the first event the same do not trigger a redraw.
        /// </summary>
        private void ApplyKorumaOlaylari(List<Services.IpcContainmentEvent>? olaylar)
        {
            if (lstKorumaOlaylari == null || txtKorumaOlayBos == null)
                return;

            var liste = olaylar ?? new List<Services.IpcContainmentEvent>();
            var fp = liste.Count + "|" + (liste.Count > 0 ? liste[0].Ts + "|" + liste[0].Tip + "|" + liste[0].Detay : "");
            if (string.Equals(fp, _korumaOlayFingerprint, StringComparison.Ordinal))
                return;
            _korumaOlayFingerprint = fp;

            // An empty list hides the list and shows the empty message instead. The initial
            // fingerprint "" differs from "0|", so the first empty result is still rendered.
            if (liste.Count == 0)
            {
                lstKorumaOlaylari.ItemsSource = null;
                lstKorumaOlaylari.Visibility = Visibility.Collapsed;
                txtKorumaOlayBos.Visibility = Visibility.Visible;
                return;
            }

            txtKorumaOlayBos.Visibility = Visibility.Collapsed;
            lstKorumaOlaylari.Visibility = Visibility.Visible;
            // Null events are dropped, and each remaining event becomes a KorumaOlaySatiri holding
            // display strings. ToList materializes the rows so the binding gets a fixed list.
            lstKorumaOlaylari.ItemsSource = liste
                .Where(e => e != null)
                .Select(e => new KorumaOlaySatiri
                {
                    Zaman = e.Ts ?? "",
                    Tip = KorumaOlayTipMetni(e.Tip),
                    Detay = KorumaOlayDetay(e),
                })
                .ToList();
        }

        /// <summary>
        /// Maps an event type to display text, ignoring case and surrounding spaces. For example, "
        /// Periodic_MFT_Threat " gets the periodic threat text it shares with periodic_usn_threat.
        /// Blank and unknown types are passed unchanged to ContainmentUiLocalizer.GetTipText.
        /// </summary>
        private static string KorumaOlayTipMetni(string? tip)
        {
            if (string.IsNullOrWhiteSpace(tip))
                return Localization.ContainmentUiLocalizer.GetTipText(tip);
            switch ((tip ?? "").Trim().ToLowerInvariant())
            {
                case "startup_threat":
                    return Localization.Localizer.Get("ProtectionEventStartupThreat");
                case "periodic_usn_threat":
                case "periodic_mft_threat":
                    return Localization.Localizer.Get("ProtectionEventPeriodicThreat");
                case "threat_prompt":
                    return Localization.Localizer.Get("ProtectionEventThreatPrompt");
                case "threat_prompt_answered":
                    return Localization.Localizer.Get("ProtectionEventThreatPromptAnswered");
                case "vss_shadow_drop":
                    return Localization.Localizer.Get("ProtectionEventVssShadowDrop");
                case "fidye_usn_burst":
                    return Localization.Localizer.Get("ProtectionEventFidyeBurst");
                case "suspicious_process":
                    return Localization.Localizer.Get("ProtectionEventSuspiciousProcess");
                default:
                    return Localization.ContainmentUiLocalizer.GetTipText(tip);
            }
        }

        /// <summary>
        /// Picks the first non-blank of Detay and Dizin, else Surec, else an empty string.
        /// </summary>
        private static string KorumaOlayDetay(Services.IpcContainmentEvent e)
        {
            if (!string.IsNullOrWhiteSpace(e.Detay))
                return e.Detay;
            if (!string.IsNullOrWhiteSpace(e.Dizin))
                return e.Dizin;
            return e.Surec ?? "";
        }

        /// <summary>
        /// Loads the shelter summary, applies it, then refreshes the Bulut and SIEM lines in the
        /// same guarded call, so those lines follow the 10-second shelter timer. A null summary
        /// returns without touching either. Errors are swallowed, and the guard flag is reset in
        /// finally.
        /// </summary>
        private async Task RefreshShelterDurumAsync(System.Threading.CancellationToken ct)
        {
            if (Interlocked.Exchange(ref _shelterYukleniyor, 1) == 1)
                return;
            try
            {
                var ozet = await Services.ShelterOzetYardimcisi.OzetGetirAsync(ct).ConfigureAwait(true);
                if (ct.IsCancellationRequested || ozet == null)
                    return;
                ApplyShelterDurum(ozet);
                await RefreshBulutSiemDurumAsync(ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _shelterYukleniyor, 0);
            }
        }

        /// <summary>
        /// Sends the DURUM and SIEM_STATUS commands one after the other on a worker thread. A
        /// failing send leaves its reply null, which is still passed to BulutCoz or SiemCoz.
        /// Cancellation before the work starts, or noticed after it ends, returns without updating
        /// the labels.
        /// </summary>
        private async Task RefreshBulutSiemDurumAsync(System.Threading.CancellationToken ct)
        {
            if (lblBulutDurum == null || lblSiemDurum == null)
                return;

            string? bulutYanit = null;
            string? siemYanit = null;
            try
            {
                await Task.Run(() =>
                {
                    try { bulutYanit = Services.KorumaServisiIstemci.GonderJson("{\"komut\":\"DURUM\"}"); } catch { }
                    try { siemYanit = Services.KorumaServisiIstemci.GonderJson("{\"komut\":\"SIEM_STATUS\"}"); } catch { }
                }, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (ct.IsCancellationRequested)
                return;

            UygulaDurumSatiri(lblBulutDurum, Services.BulutDurumGosterimi.BulutCoz(bulutYanit));
            UygulaDurumSatiri(lblSiemDurum, Services.BulutDurumGosterimi.SiemCoz(siemYanit));
        }

        /// <summary>
        /// Sets the text and tooltip from the keys in g and picks the foreground by level: Iyi uses
        /// the ok dot brush, Uyari the risk dot brush, and anything else the primary text brush.
        /// SetResourceReference keeps the foreground bound to the key, so a later change of that
        /// resource is picked up, unlike the TryFindResource copies used for the pills.
        /// </summary>
        private static void UygulaDurumSatiri(System.Windows.Controls.TextBlock hedef, Services.BulutDurumGosterimi.Gosterim g)
        {
            hedef.Text = Localization.Localizer.Get(g.MetinAnahtari);
            hedef.ToolTip = Localization.Localizer.Get(g.AciklamaAnahtari);
            var anahtar = g.Seviye switch
            {
                Services.BulutDurumGosterimi.Seviye.Iyi => "AppStatusOkDotBrush",
                Services.BulutDurumGosterimi.Seviye.Uyari => "AppStatusRiskDotBrush",
                _ => "AppTextPrimaryBrush"
            };
            hedef.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, anahtar);
        }

        /// <summary>
        /// A missing summary or an inactive service shows the service-down pill and dashes in all
        /// four fields. With the service up, a file count above zero is the active state and zero
        /// is the no-data state; sizes and the snapshot time are formatted by
        /// ShelterOzetYardimcisi.
        /// </summary>
        private void ApplyShelterDurum(Services.ShelterOzetYardimcisi.ShelterOzet ozet)
        {
            if (lblShelterDosya == null || lblShelterBoyut == null || lblShelterKok == null || lblShelterSnapshot == null)
                return;

            if (ozet == null || !ozet.ServisAktif)
            {
                SetShelterPill(Localization.Localizer.Get("ShelterStateServiceDown"), ShelterPillDurum.ServisKapali);
                lblShelterDosya.Text = "—";
                lblShelterBoyut.Text = "—";
                lblShelterKok.Text = "—";
                lblShelterSnapshot.Text = "—";
                return;
            }

            var aktif = ozet.DosyaSayisi > 0;
            SetShelterPill(
                Localization.Localizer.Get(aktif ? "ShelterStateActive" : "ShelterStateNoData"),
                aktif ? ShelterPillDurum.Aktif : ShelterPillDurum.VeriYok);

            lblShelterDosya.Text = ozet.DosyaSayisi.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            lblShelterBoyut.Text = Services.ShelterOzetYardimcisi.BoyutMetni(ozet.ToplamBayut);
            lblShelterKok.Text = ozet.KokSayisi.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            lblShelterSnapshot.Text = Services.ShelterOzetYardimcisi.SonSnapshotMetni(ozet.SonSnapshotIso);
        }

        /// <summary>
        /// The three visual states of the shelter pill; SetShelterPill maps each one to brush keys.
        /// </summary>
        private enum ShelterPillDurum
        {
            Aktif,
            VeriYok,
            ServisKapali
        }

        /// <summary>
        /// ServisKapali uses the risk brushes, Aktif the ok brushes, and VeriYok the muted surface
        /// with the plain border. For VeriYok the dot gets a fixed solid brush built from literal
        /// RGB values instead of a theme resource. The other two states keep the current fill when
        /// their key is missing.
        /// </summary>
        private void SetShelterPill(string text, ShelterPillDurum durum)
        {
            if (txtShelterStatus != null)
                txtShelterStatus.Text = text;

            if (ShelterStatusPill != null)
            {
                var surfaceKey = durum switch
                {
                    ShelterPillDurum.ServisKapali => "AppStatusRiskSurfaceBrush",
                    ShelterPillDurum.Aktif => "AppStatusOkSurfaceBrush",
                    _ => "AppSurfaceMutedBrush"
                };
                var borderKey = durum switch
                {
                    ShelterPillDurum.ServisKapali => "AppStatusRiskBorderBrush",
                    ShelterPillDurum.Aktif => "AppStatusOkBorderBrush",
                    _ => "AppBorderBrush"
                };
                ShelterStatusPill.Background = TryFindResource(surfaceKey) as System.Windows.Media.Brush
                    ?? ShelterStatusPill.Background;
                ShelterStatusPill.BorderBrush = TryFindResource(borderKey) as System.Windows.Media.Brush
                    ?? ShelterStatusPill.BorderBrush;
            }

            if (ShelterStatusDot != null)
            {
                var dotKey = durum switch
                {
                    ShelterPillDurum.ServisKapali => "AppStatusRiskDotBrush",
                    ShelterPillDurum.Aktif => "AppStatusOkDotBrush",
                    _ => null
                };
                ShelterStatusDot.Fill = dotKey != null
                    ? TryFindResource(dotKey) as System.Windows.Media.Brush ?? ShelterStatusDot.Fill
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
            }
        }

        /// <summary>
        /// The scan and update buttons forward to MainWindow. If the control is hosted in another
        /// window type, the click does nothing.
        /// </summary>
        private void QuickScan_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
                mainWindow.TriggerQuickScan();
        }

        private async void FullScan_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
                await mainWindow.TriggerFullScanAsync();
        }

        private async void UpdateDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
                await mainWindow.TriggerDatabaseUpdateAsync();
        }
        
        /// <summary>
        /// Row type bound by lstKorumaOlaylari. Its properties start as empty strings so the
        /// binding never sees null.
        /// </summary>
        private sealed class KorumaOlaySatiri
        {
            public string Zaman { get; set; } = "";
            public string Tip { get; set; } = "";
            public string Detay { get; set; } = "";
        }

        /// <summary>
        /// Opens TrackersBlockedWindow modally, centered on the owning window when there is one and
        /// on the screen otherwise. The user action is logged after ShowDialog returns, that is,
        /// once the window is closed. An error while opening it is logged and shown with its
        /// message.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var owner = Window.GetWindow(this);
                var trackersWindow = new Views.TrackersBlockedWindow
                {
                    Owner = owner,
                    WindowStartupLocation = owner != null
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen
                };

                trackersWindow.ShowDialog();
                Services.LoggingService.LogUserAction("Opened Trackers Blocked window from Status page", "StatusPage", "UserAction");
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to open Trackers Blocked window", "StatusPage", ex);
                Services.MessageBoxService.ShowError(
                    Localization.Localizer.Format("TrackersBlockedOpenFailedMessage", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }
    }
}
