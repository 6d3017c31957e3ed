/*
 * Polls on a timer, roughly every 700 ms, and does two jobs. First, it asks the native protection
 * service over IPC for containment events newer than the last seen timestamp. Second, when URL
 * scanning is switched on and at least one protection setting is active, it reads the last two
 * minutes of visits from browser SQLite history databases and checks each URL. Containment events
 * can open the full-screen ransomware overlay, raise neutralization notifications, or feed sgb_
 * and phishing hits into the same alert path as history URLs. Every URL hit goes through
 * HandleThreat, which rate-limits per domain, logs, notifies and may open a warning window on the
 * UI dispatcher. Start must run before anything polls, and Sync guards the timer and the shared
 * alert and overlay key sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Localization;
using SolleTec.Models;
using SolleTec.Views;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    /// <summary>
    /// All state is static, so there is one poller per process; the timer thread, the ThreadPool
    /// and the UI thread all meet in these fields.
    /// </summary>
    internal static class BrowserUrlProtectionService
    {
        /// <summary>
        /// Guards _timer during Start and Stop and the Alerted and OverlayGosterilen collections,
        /// which are changed from timer-thread polls.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Period of the polling timer; overlap between ticks is prevented by _polling, not by the
        /// timer.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(700);
        /// <summary>
        /// A history URL is only picked up if its last visit time falls within the last 120 seconds
        /// when the poll runs.
        /// </summary>
        private static readonly TimeSpan Lookback = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Minimum gap between two URL alerts for the same key, which is the domain or the full URL
        /// when no domain is known.
        /// </summary>
        private static readonly TimeSpan AlertCooldown = TimeSpan.FromMinutes(30);
        private static Timer _timer;
        /// <summary>
        /// Reentrancy flag for Poll: 1 while a poll, including its awaited URL checks, is in
        /// progress.
        /// </summary>
        private static int _polling;
        /// <summary>
        /// Dispatcher used to open windows; it is captured in Start, and Application.Current's
        /// dispatcher is the fallback at use time.
        /// </summary>
        private static System.Windows.Threading.Dispatcher _uiDispatcher;
        // Tarayici URL korumasi calisma zamaninda degistirilebilsin diye atomik int kullaniliyor.
        private static int _urlKorumaEtkin = 1;

        /// <summary>
        /// Last alert time per key; it holds URL or domain keys from HandleThreat and
        /// tip|pid|detail keys from SurfaceRansomwareNeutralize, each checked against its own
        /// cooldown.
        /// </summary>
        private static readonly Dictionary<string, DateTime> Alerted =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unix-seconds boundary sent as since_ts; Start sets it to the current time so earlier
        /// events are not requested, and it only ever moves forward.
        /// </summary>
        private static long _lastContainmentEpoch;
        /// <summary>
        /// Number of history read failures still logged one by one; each failure decrements it.
        /// </summary>
        private static int _historyFailLogBudget = 3;
        /// <summary>
        /// Failures counted but not logged individually since the last summary.
        /// </summary>
        private static int _historyFailSuppressed;
        /// <summary>
        /// Earliest time the next suppressed-failure summary may be written; MinValue lets the
        /// first summary go out at once.
        /// </summary>
        private static DateTime _nextHistoryFailSummaryUtc = DateTime.MinValue;

        // Fidye overlay'i her benzersiz olay (tip+pid+zaman+detay) icin bir kez aciliyor;
        // anahtar kumesi 256 kaydi asinca temizlenir.
        private static readonly HashSet<string> OverlayGosterilen =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Earliest time the next overlay error may be logged.
        /// </summary>
        private static DateTime _nextOverlayErrorLogUtc = DateTime.MinValue;

        /// <summary>
        /// Repeated calls are harmless: while a timer exists, later calls return inside the lock,
        /// so the index warmup below is also queued only by the call that created the timer.
        /// </summary>
        public static void Start(System.Windows.Threading.Dispatcher uiDispatcher = null)
        {
            lock (Sync)
            {
                if (_timer != null)
                    return;

                // Both sources may be null when no WPF application is running; the UI steps check
                // again at use time and return without showing anything if still null.
                _uiDispatcher = uiDispatcher ?? Application.Current?.Dispatcher;
                _lastContainmentEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                try
                {
                    // URL scanning starts disabled only when the saved setting is false; a failure
                    // to load settings leaves it enabled.
                    _urlKorumaEtkin = SettingsManager.Load().BrowserProtection != false ? 1 : 0;
                }
                catch
                {
                    _urlKorumaEtkin = 1;
                }
                // First tick after 2 seconds, then every PollInterval; the callback runs on a
                // ThreadPool thread.
                _timer = new Timer(
                    _ => Poll(),
                    null,
                    dueTime: TimeSpan.FromSeconds(2),
                    period: PollInterval);

                LoggingService.LogInfo("SGB tarayici URL korumasi basladi", "BrowserUrlProtection");
            }

            // Index isinmasi arka planda tek bir is olarak yapiliyor.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Runs outside the lock so a slow warmup cannot hold up Stop or HandleThreat; a
                // failure only logs a warning, and the timer is already running either way.
                try { SgbThreatIntelService.Instance.WarmupIndexes(SettingsManager.Load()); }
                catch (Exception ex) { LoggingService.LogWarning("SGB index warmup basarisiz: " + ex.Message, "BrowserUrlProtection"); }
            });
        }

        /// <summary>
        /// Ayarlardaki "Tarayici URL Korumasi" toggle'undan cagirilir; URL taramasini
        /// calisma zamaninda acar veya kapatir.
        /// </summary>
        public static void SetEnabled(bool enabled)
        {
            // Atomic write, so Poll, which reads the flag with CompareExchange on another thread,
            // sees the change on its next tick; containment event handling ignores this flag.
            System.Threading.Interlocked.Exchange(ref _urlKorumaEtkin, enabled ? 1 : 0);
            LoggingService.LogInfo(
                "Tarayici URL korumasi " + (enabled ? "etkinlestirildi" : "devre disi birakildi"),
                "BrowserUrlProtection");
        }

        /// <summary>
        /// Stops future ticks but does not wait for a poll already in progress; a later Start
        /// creates a new timer and resets the containment boundary to the current time.
        /// </summary>
        public static void Stop()
        {
            lock (Sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// async void because it is the timer callback; every exception is caught here, since one
        /// escaping an async void method would be raised on the thread pool and end the process.
        /// </summary>
        private static async void Poll()
        {
            // If the previous tick is still running, for example while awaiting a heuristic check,
            // this tick is skipped instead of overlapping it.
            if (Interlocked.Exchange(ref _polling, 1) == 1)
                return;

            try
            {
                // Settings are reloaded on every tick, so protection toggles take effect without a
                // restart.
                var settings = SettingsManager.Load();
                // Containment olaylari, URL korumasi kapali olsa bile her zaman islenir.
                PollNativeContainmentAlerts(settings);

                // CompareExchange with equal values is an atomic read of the flag written by
                // SetEnabled.
                if (Interlocked.CompareExchange(ref _urlKorumaEtkin, 0, 0) == 0
                    || !IsProtectionActive(settings))
                    return;

                // URLs are checked one after another, and the reentrancy flag stays set until the
                // last await finishes.
                foreach (var url in CollectRecentBrowserUrls())
                    await EvaluateUrlAsync(url, settings).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("SGB tarayici URL tarama hatasi", "BrowserUrlProtection", ex);
            }
            finally
            {
                // Cleared in finally so an exception cannot leave polling blocked for good.
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        /// <summary>
        /// PhishingProtection alone is enough; otherwise the threat-intel master switch must be on
        /// together with at least one of its four sub-protections. Example: PhishingProtection
        /// false, SgbThreatIntelEnabled true and only SgbIpProtectionEnabled true gives true.
        /// </summary>
        private static bool IsProtectionActive(UserSettings settings)
        {
            if (settings == null)
                return false;

            if (settings.PhishingProtection)
                return true;

            if (!settings.SgbThreatIntelEnabled)
                return false;

            return settings.SgbUrlProtectionEnabled
                   || settings.SgbDomainProtectionEnabled
                   || settings.SgbBrowserTrafficProtectionEnabled
                   || settings.SgbIpProtectionEnabled;
        }

        /// <summary>
        /// Filters out what is not worth checking, then tries sources in order: allow list,
        /// known-safe domains, threat-intel match, heuristic. A pass at an earlier step ends the
        /// check, so an allow-listed URL is never reported even if a feed lists it.
        /// </summary>
        private static async Task EvaluateUrlAsync(string url, UserSettings settings)
        {
            if (string.IsNullOrWhiteSpace(url) ||
                url.StartsWith("chrome://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("edge://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("devtools://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("moz-extension://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("peldano://", StringComparison.OrdinalIgnoreCase))
                return;

            var host = ExtractHost(url);
            if (string.IsNullOrWhiteSpace(host) ||
                (host.IndexOf('.') < 0 && !System.Net.IPAddress.TryParse(host, out _)))
                return;

            if (PhishingProtectionService.Instance.IsUrlAllowed(url, host))
                return;

            if (CtiThreatIntelService.Instance.IsSafeDomain(host))
                return;

            // The threat-intel check is synchronous; the heuristic is awaited only when the feeds
            // have no match.
            var sgbMatch = SgbThreatIntelService.Instance.CheckUrl(url, settings);
            if (!sgbMatch.IsThreat)
            {
                var heuristic = await PhishingProtectionService.Instance.CheckUrlAsync(url).ConfigureAwait(false);
                if (heuristic.IsSafe)
                    return;

                // Heuristic hits report the heuristic's own domain, with Phishing and PH as
                // defaults when it gives no source or category.
                HandleThreat(url, heuristic.Domain, heuristic.Source ?? "Phishing", heuristic.Category ?? "PH", settings);
                return;
            }

            // The feed's category is preferred; the feed type name is used when the match carries
            // no category.
            var category = !string.IsNullOrWhiteSpace(sgbMatch.Category)
                ? sgbMatch.Category
                : sgbMatch.FeedType.ToString();
            HandleThreat(url, ExtractHost(url), sgbMatch.Source ?? "CTI", category, settings);
        }

        /// <summary>
        /// Rate-limits, then logs, notifies and may open the warning window. Example with the
        /// 30-minute cooldown: hits on one domain at minute 0, 20 and 31 alert at minute 0 and 31
        /// only.
        /// </summary>
        private static void HandleThreat(string url, string domain, string source, string category, UserSettings settings)
        {
            // Keyed by domain, so different paths on one site share a cooldown.
            var key = string.IsNullOrWhiteSpace(domain) ? url : domain;
            lock (Sync)
            {
                if (Alerted.TryGetValue(key, out var lastShown) &&
                    DateTime.UtcNow - lastShown < AlertCooldown)
                    return;

                // The time is recorded before any UI work, so a failure in notification or window
                // code still counts toward the cooldown.
                Alerted[key] = DateTime.UtcNow;
                PruneAlertCache(Alerted, AlertCooldown);
            }

            // Log line and toast text are kept to 120 characters; the full URL still goes to the
            // notification and the warning window.
            var shortUrl = Truncate(url, 120);
            var safeCategory = ContainmentUiLocalizer.MapCategoryLabel(category);

            // The hit is logged and notified as awaiting the user; no block is applied here.
            string actionDisposition = "AwaitingUser";
            LoggingService.LogSecurity(
                "SUPHELI URL | " + safeCategory + ": " + shortUrl + " (kaynak=" + source + ") — kullanici onayi bekleniyor",
                "BrowserUrlProtection");
            NotificationService.Instance.AddNotification(
                Localizer.Get("PhishingWindowTitle"),
                ContainmentUiLocalizer.FormatUrlSuspectToast(category, shortUrl),
                NotificationType.ThreatDetected,
                true,
                NotificationPriority.Critical,
                url,
                source,
                "High",
                actionDisposition,
                null,
                null,
                null);

            // Gambling or fraud hits, whether by category or by source, always open the window;
            // other hits open it only when warnings are enabled or settings are null.
            if (ContainmentUiLocalizer.IsGamblingOrFraudCategory(category)
                || ContainmentUiLocalizer.IsGamblingOrFraudCategory(source)
                || settings == null
                || settings.PhishingShowWarnings)
            {
                ShowPhishingWarningUi(url, domain, category);
            }
        }

        /// <summary>
        /// Fetches up to 50 containment events newer than _lastContainmentEpoch and routes each one
        /// to the overlay check, the boundary update, a ransomware notification, or a URL alert.
        /// The empty catch drops IPC and JSON failures silently, and the next tick retries from
        /// whatever boundary was reached.
        /// </summary>
        private static void PollNativeContainmentAlerts(UserSettings settings)
        {
            try
            {
                // since_ts: en son islenen olayin UTC epoch saniyesi.
                long sinceTs = _lastContainmentEpoch;
                // since_ts is a long, so plain concatenation needs no escaping.
                var json = KorumaServisiIstemci.GonderJson(
                    "{\"komut\":\"CONTAINMENT_EVENTS\",\"since_ts\":" + sinceTs + ",\"max\":50}");
                // Empty text or an empty object means there is nothing to process.
                if (string.IsNullOrWhiteSpace(json) || json == "{}")
                    return;

                var resp = JsonConvert.DeserializeObject<IpcResponse<IpcContainmentEventsResponse>>(json);
                // A response without Veri or Olaylar is treated as having no events.
                var events = resp?.Veri?.Olaylar;
                if (events == null)
                    return;

                var ozet = resp.Veri.Ozet;
                foreach (var evt in events)
                {
                    if (evt == null)
                        continue;

                    // The overlay check runs for every non-null event before any filtering, so it
                    // does not depend on URL protection being active.
                    MaybeShowFidyeOverlay(evt, ozet, settings);

                    // Olay zamani UTC'ye cevrilip sinir yalnizca ileri dogru tasinir.
                    if (DateTime.TryParse(evt.Ts, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var ts))
                    {
                        // An unparsable Ts leaves the boundary unchanged; a parsed value is
                        // already UTC after AdjustToUniversal, and the boundary only moves to a
                        // later second.
                        var epoch = new DateTimeOffset(ts.ToUniversalTime()).ToUnixTimeSeconds();
                        if (epoch > _lastContainmentEpoch)
                            _lastContainmentEpoch = epoch;
                    }

                    var tip = evt.Tip ?? string.Empty;
                    var detay = evt.Detay ?? string.Empty;

                    // Neutralization events are recognised by tip or by the THREAT NEUTRALIZED
                    // marker in the detail text, and they never reach the URL path.
                    if (IsRansomwareNeutralizeTip(tip) ||
                        detay.IndexOf("THREAT NEUTRALIZED", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        SurfaceRansomwareNeutralize(evt, tip, detay);
                        continue;
                    }

                    // Only sgb_ tips and phishing_blocked go on; every other event has already had
                    // its overlay check and is dropped here.
                    if (!tip.StartsWith("sgb_", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(tip, "phishing_blocked", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // These three sgb_ tips raise no URL alert.
                    if (string.Equals(tip, "sgb_domain_blocked", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tip, "sgb_domain_allowed", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tip, "sgb_ip_blocked", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // URL alerts from events need the same settings gate as browser scanning, but
                    // not the SetEnabled flag.
                    if (settings == null || !IsProtectionActive(settings))
                        continue;

                    // Dizin is the host when present; otherwise it is the first token of the
                    // detail, split on space, colon or parentheses, that contains a dot and has at
                    // least 4 characters. Example: 'blocked (bad.example.org)' yields
                    // bad.example.org. With no such token, the whole detail text stays as the
                    // host.
                    var host = evt.Dizin;
                    if (string.IsNullOrWhiteSpace(host))
                    {
                        host = detay;
                        foreach (var part in host.Split(new[] { ' ', ':', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (part.IndexOf('.') >= 0 && part.Length >= 4)
                            {
                                host = part;
                                break;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(host))
                        continue;

                    // ExtractHost strips scheme, port and path; if parsing fails, the trimmed raw
                    // value is used as the domain.
                    var extracted = ExtractHost(host);
                    if (string.IsNullOrWhiteSpace(extracted))
                        extracted = host.Trim();

                    // 'suspect' is tested first, so a tip containing both suspect and ip maps to
                    // gambling; phishing_blocked contains neither and maps to Domain.
                    var category = tip.IndexOf("suspect", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "gambling"
                        : tip.IndexOf("ip", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "Ip"
                            : "Domain";

                    // A value that already starts with http is kept as the URL; anything else is
                    // rebuilt from the extracted host.
                    var url = host.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? host
                        : "http://" + extracted;
                    // Event hits share the per-domain cooldown with history hits, so a site seen
                    // both ways alerts at most once per 30 minutes.
                    HandleThreat(url, extracted, "SGB/BrowserGuard", category, settings);
                }
            }
            catch
            {
            }
        }

        // Fidye notrallestirme/mudahale olay tipleri ("threat_neutralized",
        // "honeypot_triggered", "vss_attack_blocked", "ransomware_stopped_multithread",
        // "vss_rollback_completed", "network_c2_precursor").
        private static bool IsRansomwareNeutralizeTip(string tip)
        {
            // Matches are exact and case-insensitive; threat_neutralized is also an overlay tip,
            // so such an event both opens the overlay and raises a notification.
            if (string.IsNullOrEmpty(tip)) return false;
            return string.Equals(tip, "threat_neutralized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tip, "honeypot_triggered", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tip, "vss_attack_blocked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tip, "ransomware_stopped_multithread", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tip, "vss_rollback_completed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tip, "network_c2_precursor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tam-ekran fidye acil overlay'ini tetikleyen olay tipleri.
        /// </summary>
        private static bool IsFidyeOverlayTip(string tip)
        {
            // Matches are exact and case-insensitive; a null or empty tip never qualifies.
            if (string.IsNullOrEmpty(tip)) return false;
            return string.Equals(tip, "decide_killed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tip, "threat_neutralized", StringComparison.OrdinalIgnoreCase)
                || string.Equals(tip, "recovery_deferred_to_ui", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Bir containment olayi icin fidye overlay'ini gostermeyi degerlendirir.
        /// <para>
        /// Ayni olay (tip + pid + zaman + detay) icin overlay yalnizca bir kez gosterilir.
        /// </para>
        /// </summary>
        private static void MaybeShowFidyeOverlay(
            IpcContainmentEvent evt,
            IpcContainmentSummary ozet,
            UserSettings settings)
        {
            // Exceptions are caught here so one bad event cannot stop the loop over the remaining
            // events.
            try
            {
                // Only an explicit false in loaded settings disables the overlay; null settings
                // still allow it.
                if (settings != null && !settings.FidyeAcilOverlay)
                    return;

                var tip = evt?.Tip ?? string.Empty;
                if (!IsFidyeOverlayTip(tip))
                    return;

                // Details longer than 60 characters enter the key as their first 57 plus '...', so
                // details that differ only after that point count as the same event.
                var key = tip + "|" + evt.Pid + "|" + (evt.Ts ?? string.Empty) + "|" + Truncate(evt.Detay, 60);
                lock (Sync)
                {
                    // The set is cleared as a whole, so an event seen before the clear could open
                    // the overlay again.
                    if (OverlayGosterilen.Count > 256)
                        OverlayGosterilen.Clear();
                    if (!OverlayGosterilen.Add(key))
                        return;
                }

                var son24 = ozet?.Son24Saat;
                string c2Summary = null;
                // Country and org are joined by a space and trimmed, e.g. Country 'X' with no Org
                // gives 'X'; the value stays null when both are blank.
                if (!string.IsNullOrWhiteSpace(evt.Country) || !string.IsNullOrWhiteSpace(evt.Org))
                    c2Summary = ((evt.Country ?? string.Empty) + " " + (evt.Org ?? string.Empty)).Trim();

                // The 24-hour summary's terminated count wins when it is above zero, otherwise the
                // event's own Sayi is shown; KeysExtracted is 0 when there is no summary.
                var info = new SolleTec.Views.RansomwareEmergencyOverlay.IncidentInfo
                {
                    IncidentId = key,
                    ProcessName = !string.IsNullOrWhiteSpace(evt.Surec) ? evt.Surec : evt.Dizin,
                    Trigger = ContainmentUiLocalizer.GetTipText(tip),
                    Terminated = son24 != null && son24.Terminated > 0 ? son24.Terminated : evt.Sayi,
                    KeysExtracted = son24 != null ? son24.KeysExtracted : 0,
                    C2Summary = c2Summary,
                    IocSummary = Truncate(evt.Detay, 160),
                };

                // Posting to a dispatcher that is shutting down would not run, so the overlay is
                // skipped.
                var dispatcher = _uiDispatcher ?? Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;

                // Window creation must happen on the UI thread; BeginInvoke queues it without
                // blocking the polling thread, and the overlay's buttons are wired to the recovery
                // window and the event center.
                dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        var window = SolleTec.Views.RansomwareEmergencyOverlay.ShowFor(info);
                        window.RecoveryRequested += _ => OpenRecoveryWindowFromOverlay();
                        window.DetailsRequested += _ => OpenEventCenterFromOverlay();
                    }
                    catch (Exception ex)
                    {
                        LogOverlayError("Fidye overlay penceresi acilamadi", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                LogOverlayError("Fidye overlay degerlendirme hatasi", ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread as a handler of the overlay's RecoveryRequested event; the window
        /// is owned by the main window when there is one.
        /// </summary>
        private static void OpenRecoveryWindowFromOverlay()
        {
            try
            {
                var w = new SolleTec.Views.RansomwareRecoveryWindow
                {
                    Owner = Application.Current?.MainWindow,
                };
                w.Show();
                w.Activate();
            }
            catch (Exception ex)
            {
                LogOverlayError("Kurtarma Merkezi acilamadi", ex);
            }
        }

        private static void OpenEventCenterFromOverlay()
        {
            try
            {
                // Acts only when the application's main window is a MainWindow: it shows it if
                // hidden, brings it forward and opens the 'olaymerkezi' page.
                if (!(Application.Current?.MainWindow is MainWindow main))
                    return;
                if (!main.IsVisible)
                    main.Show();
                main.Activate();
                main.NavigateToPage("olaymerkezi");
            }
            catch (Exception ex)
            {
                LogOverlayError("Olay Merkezi acilamadi", ex);
            }
        }

        // Overlay hata log'u 30 sn'de en fazla bir kez yazilir.
        private static void LogOverlayError(string message, Exception ex)
        {
            // Errors inside the 30-second window are dropped, not counted.
            var now = DateTime.UtcNow;
            if (now < _nextOverlayErrorLogUtc)
                return;
            _nextOverlayErrorLogUtc = now.AddSeconds(30);
            LoggingService.LogError(message, "BrowserUrlProtection", ex);
        }

        /// <summary>
        /// Turns a neutralization event into a security log line, a forwarded event and a critical
        /// notification, with a 20-second cooldown per tip, pid and leading detail text.
        /// </summary>
        private static void SurfaceRansomwareNeutralize(IpcContainmentEvent evt, string tip, string detay)
        {
            // Details over 80 characters are compared on their first 77 plus '...'.
            var alertKey = tip + "|" + evt.Pid + "|" + Truncate(detay, 80);
            lock (Sync)
            {
                if (Alerted.TryGetValue(alertKey, out var shown) &&
                    DateTime.UtcNow - shown < TimeSpan.FromSeconds(20))
                    return;
                Alerted[alertKey] = DateTime.UtcNow;
                PruneAlertCache(Alerted, TimeSpan.FromMinutes(10));
            }

            // The process name falls back to Dizin when Surec is blank, as in the overlay.
            var surec = string.IsNullOrWhiteSpace(evt.Surec) ? evt.Dizin : evt.Surec;
            var ui = ContainmentUiLocalizer.FormatAlert(tip, detay, evt.Pid, surec, evt.Country, evt.Org);
            // The raw detail is logged when present; otherwise a fallback line is built from tip
            // and pid.
            LoggingService.LogSecurity(
                string.IsNullOrWhiteSpace(detay) ? "THREAT NEUTRALIZED | " + tip + " pid=" + evt.Pid : detay,
                "Containment");

            try
            {
                // Forwarding failures are ignored so the notification below is still raised.
                OlayToplayici.Ornek.ContainmentOlayiniIsle(evt);
            }
            catch
            {
            }

            // Pid is passed only when positive; zero or negative becomes null.
            NotificationService.Instance.AddNotification(
                ui.Title,
                ui.Message,
                NotificationType.ThreatDetected,
                true,
                NotificationPriority.Critical,
                evt.Dizin,
                tip,
                "Critical",
                ContainmentUiLocalizer.GetActionToken(tip),
                surec,
                evt.Pid > 0 ? evt.Pid : (int?)null,
                detay);
        }

        /// <summary>
        /// Posts the warning window to the UI thread without waiting; errors opening it are logged
        /// there.
        /// </summary>
        private static void ShowPhishingWarningUi(string url, string domain, string category)
        {
            var dispatcher = _uiDispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    PhishingWindow.ShowThreatAlert(url, domain, category);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Phishing uyarisi penceresi acilamadi", "BrowserUrlProtection", ex);
                }
            }));
        }

        /// <summary>
        /// Gathers up to 40 recent URLs per history database, de-duplicated case-insensitively
        /// across all profiles in first-seen order. Because QuerySqliteUrls is a lazy iterator, the
        /// try blocks catch errors raised during enumeration, and one bad file does not stop the
        /// others.
        /// </summary>
        private static IEnumerable<string> CollectRecentBrowserUrls()
        {
            var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var results = new List<string>();

            foreach (var path in EnumerateChromiumHistoryPaths())
            {
                try
                {
                    // The cutoff is converted by ToChromeEpoch to microseconds since 1601-01-01
                    // UTC, the unit compared with last_visit_time here.
                    foreach (var url in QuerySqliteUrls(path,
                        "SELECT url FROM urls WHERE last_visit_time > ?1 ORDER BY last_visit_time DESC LIMIT 40",
                        ToChromeEpoch(DateTime.UtcNow - Lookback)))
                    {
                        if (urls.Add(url))
                            results.Add(url);
                    }
                }
                catch (Exception ex)
                {
                    LogHistoryFailure(path, ex);
                }
            }

            foreach (var path in EnumerateFirefoxPlacesPaths())
            {
                try
                {
                    // last_visit_date is compared in Unix microseconds, so milliseconds are
                    // multiplied by 1000; the 120-second lookback moves the cutoff back by
                    // 120,000,000.
                    var cutoff = new DateTimeOffset(DateTime.UtcNow - Lookback).ToUnixTimeMilliseconds() * 1000L;
                    foreach (var url in QuerySqliteUrls(path,
                        "SELECT url FROM moz_places WHERE last_visit_date > ?1 ORDER BY last_visit_date DESC LIMIT 40",
                        cutoff))
                    {
                        if (urls.Add(url))
                            results.Add(url);
                    }
                }
                catch (Exception ex)
                {
                    LogHistoryFailure(path, ex);
                }
            }

            return results;
        }

        /// <summary>
        /// Failures 1 to 3 bring the budget to 2, 1 and 0 and are logged one by one. Failure 4
        /// brings it to -1 and is counted, and because the summary time starts at MinValue, a
        /// summary with count 1 is written at once; later failures are only counted until an hour
        /// has passed.
        /// </summary>
        private static void LogHistoryFailure(string path, Exception ex)
        {
            // Okuma hatalari flood olmasin: ilk 3 hata tek tek, sonrasi saatte bir ozet.
            if (Interlocked.Decrement(ref _historyFailLogBudget) >= 0)
            {
                LoggingService.LogWarning(
                    "Tarayici History okunamadi: " + path + " (" + ex.Message + ")",
                    "BrowserUrlProtection");
            }
            else
            {
                Interlocked.Increment(ref _historyFailSuppressed);
                var now = DateTime.UtcNow;
                if (now >= _nextHistoryFailSummaryUtc)
                {
                    // The next summary time is pushed first, then the counter is reset atomically
                    // so failures counted meanwhile are kept for the next summary.
                    _nextHistoryFailSummaryUtc = now.AddHours(1);
                    var total = Interlocked.Exchange(ref _historyFailSuppressed, 0);
                    LoggingService.LogWarning(
                        string.Format("Tarayici History okuma hatalari suruyor (bastirilan: {0}; son: {1} — {2})",
                            total, path, ex.Message),
                        "BrowserUrlProtection");
                }
            }
        }

        /// <summary>
        /// Yields History files for each listed user-data root: one directly in the root if
        /// present, then one in each Default or Profile* subfolder. A root that cannot be listed
        /// still yields its top-level History.
        /// </summary>
        private static IEnumerable<string> EnumerateChromiumHistoryPaths()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roots = new[]
            {
                Path.Combine(local, "Google", "Chrome", "User Data"),
                Path.Combine(local, "Microsoft", "Edge", "User Data"),
                Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"),
                Path.Combine(local, "Vivaldi", "User Data"),
                Path.Combine(local, "Yandex", "YandexBrowser", "User Data"),
                Path.Combine(local, "Opera Software", "Opera Stable"),
                Path.Combine(local, "Opera Software", "Opera GX Stable")
            };

            foreach (var root in roots)
            {
                if (!Directory.Exists(root))
                    continue;

                var defaultHistory = Path.Combine(root, "History");
                if (File.Exists(defaultHistory))
                    yield return defaultHistory;

                string[] dirs;
                try { dirs = Directory.GetDirectories(root); }
                catch { continue; }

                foreach (var dir in dirs)
                {
                    var name = Path.GetFileName(dir);
                    // Folders are filtered by name: 'Profile 2' passes, 'System Profile' does not.
                    if (!string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith("Profile", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var history = Path.Combine(dir, "History");
                    if (File.Exists(history))
                        yield return history;
                }
            }
        }

        /// <summary>
        /// Yields places.sqlite from each folder directly under the roaming profiles directory
        /// built here; yields nothing when that directory is missing or cannot be listed.
        /// </summary>
        private static IEnumerable<string> EnumerateFirefoxPlacesPaths()
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var root = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
            if (!Directory.Exists(root))
                yield break;

            string[] dirs;
            try { dirs = Directory.GetDirectories(root); }
            catch { yield break; }

            foreach (var dir in dirs)
            {
                var places = Path.Combine(dir, "places.sqlite");
                if (File.Exists(places))
                    yield return places;
            }
        }

        // History veritabani (WAL dosyasi dahil) son yazma zamanina gore izlenir;
        // degisiklik yoksa snapshot alinmaz. key=dbPath, value=en son yazma UTC.
        private static readonly Dictionary<string, DateTime> HistoryStamps =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false only when the later of the database and -wal write times equals the stamp
        /// committed for this path; the observed stamp is handed back so the caller can commit it
        /// after a successful copy.
        /// </summary>
        private static bool HistoryChangedSinceLastPoll(string dbPath, out DateTime stamp)
        {
            // If reading the times fails, stamp may still be MinValue, which CommitHistoryStamp
            // refuses to store, so that file keeps being read on each tick.
            stamp = DateTime.MinValue;
            try
            {
                stamp = File.GetLastWriteTimeUtc(dbPath);
                // Chrome ayrica WAL dosyasini yaziyor; sadece ana dosyaya bakip
                // WAL icindeki yeni URL'leri kacirmayalim — kontroller en yeniyi alsin.
                var walPath = dbPath + "-wal";
                if (File.Exists(walPath))
                {
                    var walStamp = File.GetLastWriteTimeUtc(walPath);
                    if (walStamp > stamp) stamp = walStamp;
                }

                lock (HistoryStamps)
                {
                    if (HistoryStamps.TryGetValue(dbPath, out var lastSeen) && lastSeen == stamp)
                        return false;
                }
                return true;
            }
            catch
            {
                return true; // IO hatasinda yine de okumayi dene
            }
        }

        // Yalniz basarili kopyalamadan sonra cagrilir; basarisiz denemelerde
        // ayni degisiklik bir sonraki turda yeniden okunabilsin.
        private static void CommitHistoryStamp(string dbPath, DateTime stamp)
        {
            if (stamp == DateTime.MinValue) return;
            lock (HistoryStamps)
            {
                // Clearing above 256 paths only costs one extra read of each database afterwards.
                if (HistoryStamps.Count > 256) HistoryStamps.Clear();
                HistoryStamps[dbPath] = stamp;
            }
        }

        /// <summary>
        /// Nothing runs until the caller enumerates. The finally block runs when enumeration ends
        /// or when the caller's foreach disposes the iterator; it closes the SQLite handles and
        /// deletes the temp copies. Yields nothing when the file is unchanged or cannot be copied,
        /// opened or prepared.
        /// </summary>
        private static IEnumerable<string> QuerySqliteUrls(string dbPath, string sql, long cutoff)
        {
            // db degismediyse atla — CPU+IO azalir.
            if (!HistoryChangedSinceLastPoll(dbPath, out var observedStamp))
                yield break;

            string temp = null;
            IntPtr db = IntPtr.Zero;
            IntPtr stmt = IntPtr.Zero;
            try
            {
                // A fresh GUID name per call keeps copies from separate calls, or copies left over
                // from earlier ones, from clashing.
                temp = Path.Combine(Path.GetTempPath(), "peldano_browser_" + Guid.NewGuid().ToString("N") + ".db");
                if (!TryCopyShared(dbPath, temp))
                    yield break;

                // Snapshot basariyla alindi; state'i commit et.
                CommitHistoryStamp(dbPath, observedStamp);

                // WAL mode indexli history dogru okumak icin wal/shm kopyasi da icerisinde olmali
                TryCopySiblingShared(dbPath, temp, "-wal");
                // The copies get the same suffixes after the temp name, which is how SQLite
                // locates a database's -wal and -shm files, so writes still held in the WAL show
                // up in the copy.
                TryCopySiblingShared(dbPath, temp, "-shm");

                // The filename is passed as NUL-terminated UTF-8; flag 1 opens read-only, and a
                // nonzero result or a null handle yields nothing.
                if (sqlite3_open_v2(Encoding.UTF8.GetBytes(temp + "\0"), out db, SqliteOpenReadonly, IntPtr.Zero) != 0 || db == IntPtr.Zero)
                    yield break;

                var sqlBytes = Encoding.UTF8.GetBytes(sql + "\0");
                // The length passed includes the trailing NUL byte.
                if (sqlite3_prepare_v2(db, sqlBytes, sqlBytes.Length, out stmt, IntPtr.Zero) != 0 || stmt == IntPtr.Zero)
                    yield break;

                // Index 1 binds the ?1 placeholder used in both queries.
                sqlite3_bind_int64(stmt, 1, cutoff);
                while (sqlite3_step(stmt) == SqliteRow)
                {
                    // The text pointer belongs to the statement and is valid only until the next
                    // step, so it is copied into a managed string right away.
                    var url = PtrToUtf8(sqlite3_column_text(stmt, 0));
                    if (!string.IsNullOrWhiteSpace(url))
                        yield return url.Trim();
                }
            }
            finally
            {
                if (stmt != IntPtr.Zero)
                    sqlite3_finalize(stmt);
                if (db != IntPtr.Zero)
                    sqlite3_close(db);
                TryDelete(temp);
                TryDelete(temp + "-wal");
                TryDelete(temp + "-shm");
            }
        }

        /// <summary>
        /// Opens the source sharing read, write and delete so the copy works while another process
        /// has the file open for writing; File.Copy with overwrite is the second attempt. Returns
        /// false only when both attempts fail.
        /// </summary>
        private static bool TryCopyShared(string source, string dest)
        {
            try
            {
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
                return true;
            }
            catch
            {
                try
                {
                    File.Copy(source, dest, true);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A missing sibling is skipped, and copy failures are ignored, leaving the copy without
        /// that file.
        /// </summary>
        private static void TryCopySiblingShared(string sourceDb, string destDb, string suffix)
        {
            try
            {
                var sibling = sourceDb + suffix;
                if (File.Exists(sibling))
                    TryCopyShared(sibling, destDb + suffix);
            }
            catch { }
        }

        /// <summary>
        /// Ignores null, blank or missing paths and any delete error.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Microseconds since 1601-01-01 UTC: one second after that instant gives 1,000,000. Local
        /// DateTime values are converted to UTC first.
        /// </summary>
        private static long ToChromeEpoch(DateTime utc)
        {
            var windowsEpoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)((utc.ToUniversalTime() - windowsEpoch).TotalMilliseconds * 1000);
        }

        private static string ExtractHost(string url)
        {
            try
            {
                var candidate = url ?? string.Empty;
                if (!candidate.Contains("://"))
                    candidate = "http://" + candidate;
                return Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>Veritabanındaki kategori etiketini kullanıcıya okunur metne çevirir.</summary>
        private static string MapCategoryLabel(string category) =>
            ContainmentUiLocalizer.MapCategoryLabel(category);

        /// <summary>
        /// Longer strings end in '...' within max characters: 200 characters at max 120 become the
        /// first 117 plus '...'. Null becomes empty.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max)
                return value ?? string.Empty;
            return value.Substring(0, max - 3) + "...";
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, for embedding in a JSON string literal.
        /// </summary>
        private static string JsonEscape(string value) =>
            (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");

        /// <summary>
        /// Reads bytes up to the NUL terminator and decodes them as UTF-8; a null pointer gives
        /// null and an immediate NUL gives an empty string.
        /// </summary>
        private static string PtrToUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;

            var len = 0;
            while (Marshal.ReadByte(ptr, len) != 0)
                len++;

            if (len == 0)
                return string.Empty;

            var bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }

        // Alert cache'i 500 kaydi asinca TTL'i dolmus kayitlar budanir.
        private static void PruneAlertCache(Dictionary<string, DateTime> cache, TimeSpan ttl)
        {
            // Pruning starts at 500 entries; entries younger than ttl are kept even if the count
            // stays high. Stale keys are collected first because removing entries while
            // enumerating a Dictionary throws.
            if (cache.Count < 500) return;
            var cutoff = DateTime.UtcNow - ttl;
            var stale = new List<string>();
            foreach (var kv in cache)
                if (kv.Value < cutoff) stale.Add(kv.Key);
            foreach (var key in stale) cache.Remove(key);
        }

        /// <summary>
        /// SQLite's read-only open flag and the step result code meaning a row is available.
        /// </summary>
        private const int SqliteOpenReadonly = 0x00000001;
        private const int SqliteRow = 100;

        /// <summary>
        /// SQLite entry points in winsqlite3.dll, called with Cdecl; the byte[] arguments carry
        /// NUL-terminated UTF-8.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_open_v2")]
        private static extern int sqlite3_open_v2(byte[] filename, out IntPtr ppDb, int flags, IntPtr zVfs);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_close")]
        private static extern int sqlite3_close(IntPtr db);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_prepare_v2")]
        private static extern int sqlite3_prepare_v2(IntPtr db, byte[] zSql, int nByte, out IntPtr ppStmt, IntPtr pzTail);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_bind_int64")]
        private static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_step")]
        private static extern int sqlite3_step(IntPtr stmt);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_column_text")]
        private static extern IntPtr sqlite3_column_text(IntPtr stmt, int iCol);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqlite3_finalize")]
        private static extern int sqlite3_finalize(IntPtr stmt);
    }
}
