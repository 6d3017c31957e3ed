/*
 * Runs the real-time protection settings page. On load it fills the toggles from SettingsManager
 * and, on a worker thread, asks the protection service through KorumaServisiIstemci for its live
 * configuration. ToggleChanged reads the seven main toggles together and saves them in one step.
 * It then reapplies watch paths, the stats file and browser protection, and starts or stops
 * RealTimeMonitor. The preexec and sample-upload toggles instead send a CONFIG_SET to the service
 * and undo themselves if it is not accepted. Whenever code sets IsChecked it raises the shared
 * _isUpdating flag first, so the handlers ignore those changes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleTec.Controls
{
    /// <summary>
    /// Interaction logic for RealTimeProtectionPage.xaml
    /// </summary>
    public partial class RealTimeProtectionPage : UserControl
    {
        /// <summary>
        /// Path comes from AppPaths. UpdateRealTimeStats rewrites this JSON file in place and keeps
        /// the fields ScanStats already holds.
        /// </summary>
        private readonly string _statsFilePath = AppPaths.ResolveDataFilePath("scan_stats.json");
        /// <summary>
        /// Holds the last settings loaded or saved. It is null until LoadSettings succeeds, and
        /// UpdateStatusText shows Off in that case.
        /// </summary>
        private UserSettings _settings;
        /// <summary>
        /// Raised while code itself sets IsChecked, so the Checked/Unchecked handlers return at
        /// once instead of treating the change as the user's and sending it back out.
        /// </summary>
        private bool _isUpdating = false;
        /// <summary>
        /// Lets one ToggleChanged run at a time; a later change waits and is then applied.
        /// </summary>
        private readonly SemaphoreSlim _toggleLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The same key is sent in CONFIG_SET and looked up in the CONFIG_GET reply, so both paths
        /// depend on this one string.
        /// </summary>
        private const string CloudConfigKey = "cloud_reputation_enabled";

        public RealTimeProtectionPage()
        {
            InitializeComponent();
            // Settings are read on Loaded rather than here. Loaded can fire again whenever the
            // control re-enters the visual tree, and each time the toggles are refilled and the
            // service is queried again.
            Loaded += RealTimeProtectionPage_Loaded;
        }

        /// <summary>
        /// Load settings when page is loaded
        /// </summary>
        private void RealTimeProtectionPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Local values are applied first so the toggles show saved state at once. The service
            // query may overwrite some of them later.
            LoadSettings();
            // Servisin asil durumunu arka planda CONFIG_GET ile ceker ve UI'a yansitir.
            RefreshCloudStateInBackground();
        }

        /// <summary>
        /// Load application settings
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // Set before any IsChecked assignment so ToggleChanged ignores these changes. The
                // finally block clears it even when loading throws.
                _isUpdating = true;

                // Load settings - SettingsManager doesn't need initialization
                _settings = SettingsManager.Load();

                // Update UI
                if (toggleRealTime != null)
                    toggleRealTime.IsChecked = _settings.RealTimeProtection;
                if (toggleCloudProtection != null)
                    toggleCloudProtection.IsChecked = _settings.CloudProtection;
                if (toggleAutoRemediate != null)
                    toggleAutoRemediate.IsChecked = _settings.FixThreatsAutomatically;
                if (toggleNotifyUser != null)
                    toggleNotifyUser.IsChecked = _settings.NotifyMeToFixThreats;
                if (toggleQuarantineOnDetect != null)
                    toggleQuarantineOnDetect.IsChecked = _settings.QuarantineOnRemove;
                if (toggleMailProtection != null)
                    toggleMailProtection.IsChecked = _settings.MailProtection;
                if (toggleBrowserProtection != null)
                    toggleBrowserProtection.IsChecked = _settings.BrowserProtection;

                // BrowserUrlProtection ayarini baslangicta uygula.
                try { Services.BrowserUrlProtectionService.SetEnabled(_settings.BrowserProtection); }
                catch { /* opsiyonel ozellik: hata ana pencereyi dusurmesin */ }

                UpdateStatusText();
            }
            catch (Exception ex)
            {
                // A failure leaves the toggles and status text as they were, and _settings stays
                // null on a first load.
                LoggingService.LogError("Failed to load real-time settings", "RealTimeProtection", ex);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Handle toggle changes
        /// </summary>
        private async void ToggleChanged(object sender, RoutedEventArgs e)
        {
            // Ignores events raised by code; a second click while an earlier change is still
            // awaiting the monitor start or stop waits for it and is then applied.
            if (_isUpdating) return;

            // Changes queue here in click order. Each waiter reads the toggles only after it
            // enters, so it saves the current state of all toggles, including any changed while it
            // waited.
            await _toggleLock.WaitAsync();
            try
            {
                // Every toggle is read, not just the sender, so one save covers all seven. A
                // missing control (?.) or an undetermined IsChecked (null) keeps the stored value
                // through ??.
                _settings = SettingsManager.Update(s =>
                {
                    s.RealTimeProtection = toggleRealTime?.IsChecked ?? s.RealTimeProtection;
                    s.CloudProtection = toggleCloudProtection?.IsChecked ?? s.CloudProtection;
                    s.FixThreatsAutomatically = toggleAutoRemediate?.IsChecked ?? s.FixThreatsAutomatically;
                    s.NotifyMeToFixThreats = toggleNotifyUser?.IsChecked ?? s.NotifyMeToFixThreats;
                    s.QuarantineOnRemove = toggleQuarantineOnDetect?.IsChecked ?? s.QuarantineOnRemove;
                    s.MailProtection = toggleMailProtection?.IsChecked ?? s.MailProtection;
                    s.BrowserProtection = toggleBrowserProtection?.IsChecked ?? s.BrowserProtection;
                });

                // Apply watch paths and update scan_stats.json
                Services.ProtectionConfigService.ApplyRealtimeWatchPaths(_settings);
                // The stats file gets the requested state now. If the monitor then fails to start,
                // the file is rewritten with false below.
                UpdateRealTimeStats(_settings.RealTimeProtection);

                // BrowserProtection toggle'i degisince URL koruma motorunu aninda ac/kapat.
                try { Services.BrowserUrlProtectionService.SetEnabled(_settings.BrowserProtection); }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("BrowserProtection uygulanamadi: " + ex.Message, "RealTimeProtection");
                }

                // CloudProtection degistiginde config degisikligini servise ayrica uygula.
                if (ReferenceEquals(sender, toggleCloudProtection))
                {
                    // Only the cloud toggle sends CONFIG_SET, so other toggles do not resend the
                    // cloud value. The call returns at once, and its outcome is only logged; the
                    // toggle is never reverted on rejection.
                    ApplyCloudProtectionInBackground(_settings.CloudProtection);
                }

                // Control real-time monitor
                if (_settings.RealTimeProtection)
                {
                    // Start and IsEnabled run on the thread pool to keep the UI responsive.
                    // Success is judged by IsEnabled after Start, not by Start returning.
                    bool started = await Task.Run(() =>
                    {
                        RealTimeMonitor.Instance.Start();
                        return RealTimeMonitor.Instance.IsEnabled();
                    });

                    if (!started)
                    {
                        // With the flag up, unchecking the toggle does not queue another
                        // ToggleChanged run behind the lock this call still holds.
                        _isUpdating = true;
                        _settings.RealTimeProtection = false;
                        if (toggleRealTime != null) toggleRealTime.IsChecked = false;
                        // Saved explicitly because Update has already stored true, and the false
                        // value is set only on _settings.
                        SettingsManager.Save(_settings);
                        UpdateRealTimeStats(false);
                        _isUpdating = false;

                        MessageBoxService.ShowWarning(
                            Localizer.Format("RealtimeProtectionUpdateFailedMessage", Localizer.Get("ProtectionServiceStartFailedMessage")),
                            Localizer.Get("ProtectionErrorTitle"));
                        UpdateStatusText();
                        // Returning here also skips the threat update below, even when cloud
                        // protection is on.
                        return;
                    }
                }
                else
                {
                    await Task.Run(() => RealTimeMonitor.Instance.Stop());
                }

                if (_settings.CloudProtection)
                {
                    // Awaited inside the lock, so the next queued change waits until this update
                    // ends. It runs on every change while cloud protection is on, not only when
                    // cloud protection was just switched on.
                    await BackgroundThreatUpdateService.RunUpdateAsync();
                }

                UpdateStatusText();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update real-time settings", "RealTimeProtection", ex);
            }
            finally
            {
                // Released in finally, so an exception in any step cannot leave later changes
                // waiting forever.
                _toggleLock.Release();
            }
        }

        /// <summary>
        /// Create or update scan_stats.json with real-time protection status
        /// </summary>
        private void UpdateRealTimeStats(bool enabled)
        {
            try
            {
                ScanStats stats;

                // When the file is missing, a new ScanStats is written with only this flag set and
                // every other field at its default.
                if (!File.Exists(_statsFilePath))
                {
                    // Create new scan_stats.json
                    stats = new ScanStats
                    {
                        RealTimeProtectionEnabled = enabled
                    };

                    string json = JsonConvert.SerializeObject(stats);
                    File.WriteAllText(_statsFilePath, json);
                    return;
                }

                // Load and update existing file
                string existingJson = File.ReadAllText(_statsFilePath);
                // Content that deserializes to null, such as the JSON literal null, is replaced by
                // a new ScanStats. Otherwise the fields known to ScanStats survive the round trip.
                stats = JsonConvert.DeserializeObject<ScanStats>(existingJson) ?? new ScanStats();
                stats.RealTimeProtectionEnabled = enabled;

                string updatedJson = JsonConvert.SerializeObject(stats);
                File.WriteAllText(_statsFilePath, updatedJson);
            }
            catch (Exception ex)
            {
                // Malformed JSON or an IO error ends here. The caller is not told and carries on.
                LoggingService.LogError("Failed to update real-time stats file", "RealTimeProtection", ex);
            }
        }

        /// <summary>
        /// Update status text
        /// </summary>
        private void UpdateStatusText()
        {
            if (txtRealTimeStatus == null) return;
            // A null _settings counts as off.
            txtRealTimeStatus.Text = _settings?.RealTimeProtection == true
                ? Localizer.Get("StatusOn")
                : Localizer.Get("StatusOff");
        }

        /// <summary>
        /// CloudProtection anahtarini (cloud_reputation_enabled) arka planda servise ilet.
        /// </summary>
        private void ApplyCloudProtectionInBackground(bool enable)
        {
            // Fire-and-forget: the caller does not wait, no control is touched, and every
            // exception is caught inside, so none escapes the discarded task.
            _ = Task.Run(() =>
            {
                try
                {
                    // The value is inserted without quotes, so the service receives a JSON
                    // boolean, e.g.
                    // {"komut":"CONFIG_SET","anahtar":"cloud_reputation_enabled","deger":true}.
                    string deger = enable ? "true" : "false";
                    string response = KorumaServisiIstemci.GonderJson(
                        "{\"komut\":\"CONFIG_SET\",\"anahtar\":\"" + CloudConfigKey + "\",\"deger\":" + deger + "}");
                    // Success is a case-insensitive text search for the compact pair "ok":true,
                    // not a JSON parse.
                    if (!string.IsNullOrWhiteSpace(response)
                        && response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The pattern allows spaces around the colon. This case is logged as a
                        // warning, and the UI keeps the new value.
                        if (Regex.IsMatch(response, "\"disk_yazildi\"\\s*:\\s*false", RegexOptions.IgnoreCase))
                        {
                            Services.LoggingService.LogWarning(
                                "CloudProtection: servis ayari yalniz bellekte uyguladi, diske yazamadi (yeniden baslatmada kaybolur).",
                                "RealTimeProtection");
                            return;
                        }

                        Services.LoggingService.LogInfo(
                            "CloudProtection servis config'i guncellendi (" + CloudConfigKey + "=" + deger + ")",
                            "RealTimeProtection");
                        return;
                    }

                    // Any reply without the ok pair, including an empty one, lands here. The
                    // toggle and saved settings keep the user's choice.
                    Services.LoggingService.LogInfo(
                        "CloudProtection: kurulu koruma servisi '" + CloudConfigKey + "' anahtarini henuz desteklemiyor "
                        + "(CONFIG_SET reddedildi); ayar yalnizca UI aynasinda saklandi.",
                        "RealTimeProtection");
                }
                catch (Exception ex)
                {
                    // Send failures are only logged at debug level.
                    Services.LoggingService.LogDebug("CloudProtection CONFIG_SET gonderilemedi: " + ex.Message, "RealTimeProtection");
                }
            });
        }

        /// <summary>
        /// Bulut erken engelleme (preexec) toggle'i. Acilirken onay sorulur; kapatmak sessizdir.
        /// Servis ayari uygulayamazsa toggle geri alinir.
        /// </summary>
        private void PreexecToggleChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || togglePreexecBlock == null) return;
            // An undetermined IsChecked (null) counts as off.
            bool yeni = togglePreexecBlock.IsChecked == true;

            if (yeni)
            {
                string onay = Localizer.Get("RealTimePreexecConfirm");
                // The default button is No, and any answer other than Yes undoes the click.
                if (MessageBox.Show(onay, Localizer.Get("RealTimePreexecToggleTitle"),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                    != MessageBoxResult.Yes)
                {
                    // The user was switching on, so false is the state before the click.
                    PreexecGeriAl(false);
                    return;
                }
            }

            _ = Task.Run(() =>
            {
                string response = null;
                try
                {
                    // An exception leaves response null, and YanitBasarili then decides on that
                    // null.
                    response = KorumaServisiIstemci.GonderJson(OnBulutEngelAyari.ConfigSetJson(yeni));
                }
                catch (Exception ex)
                {
                    Services.LoggingService.LogDebug(
                        "Preexec CONFIG_SET gonderilemedi: " + ex.Message, "RealTimeProtection");
                }

                if (OnBulutEngelAyari.YanitBasarili(response))
                {
                    Services.LoggingService.LogInfo(
                        "Bulut erken engelleme " + (yeni ? "ACILDI" : "kapatildi"), "RealTimeProtection");
                }
                else
                {
                    // Servis ayari uygulayamadi -> GUI'deki gorunumu geri al.
                    Services.LoggingService.LogWarning(
                        "Bulut erken engelleme ayari uygulanamadi; anahtar geri alindi.", "RealTimeProtection");
                    // This runs on a worker thread, so the undo is posted to the UI thread. !yeni
                    // is the state from before the click.
                    Dispatcher.BeginInvoke(new Action(() => PreexecGeriAl(!yeni)));
                }
            });
        }

        /// <summary>
        /// Buluta yukleme toggle'i: sample_upload_enabled anahtarini servise ilet.
        /// Acilirken kullanicidan onay alinir; kapatmak sessizdir.
        /// </summary>
        private void SampleUploadToggleChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || toggleSampleUpload == null) return;
            // An undetermined IsChecked (null) counts as off.
            bool yilanAktif = toggleSampleUpload.IsChecked == true;

            if (yilanAktif)
            {
                string onay = Localizer.Get("RealTimeSampleUploadConfirm");
                string baslik = Localizer.Get("RealTimeSampleUploadTitle");
                if (MessageBox.Show(
                        onay,
                        baslik,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    // The user was switching on, so false is the state before the click.
                    SampleUploadGeriAl(false);
                    return;
                }
            }

            _ = Task.Run(() =>
            {
                string response = null;
                try
                {
                    // An exception leaves response null, which the check below then judges.
                    response = KorumaServisiIstemci.GonderJson(
                        OrnekYuklemeAyari.ConfigSetJson(yilanAktif));
                }
                catch (Exception ex)
                {
                    Services.LoggingService.LogDebug(
                        "Ornek yukleme CONFIG_SET gonderilemedi: " + ex.Message, "RealTimeProtection");
                }

                // Success uses the same OnBulutEngelAyari.YanitBasarili check as the preexec
                // toggle.
                if (OnBulutEngelAyari.YanitBasarili(response))
                {
                    Services.LoggingService.LogInfo(
                        "Ornek yukleme " + (yilanAktif ? "ACILDI" : "kapatildi"), "RealTimeProtection");
                }
                else
                {
                    Services.LoggingService.LogWarning(
                        "Ornek yukleme ayari uygulanamadi; anahtar geri alindi.", "RealTimeProtection");
                    // Posted to the UI thread, restoring !yilanAktif, the state from before the
                    // click.
                    Dispatcher.BeginInvoke(new Action(() => SampleUploadGeriAl(!yilanAktif)));
                }
            });
        }

        /// <summary>Buluta-Yukleme toggle'ini olay yaratmadan geri al.</summary>
        private void SampleUploadGeriAl(bool deger)
        {
            try
            {
                // Raised before IsChecked changes because WPF fires Checked/Unchecked
                // synchronously during the assignment. The finally block clears it even if that
                // throws.
                _isUpdating = true;
                if (toggleSampleUpload != null) toggleSampleUpload.IsChecked = deger;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>Preexec toggle'ini olay yaratmadan geri al.</summary>
        private void PreexecGeriAl(bool deger)
        {
            try
            {
                // Raised before the assignment so the synchronous Checked/Unchecked event reaches
                // PreexecToggleChanged while it is ignoring input.
                _isUpdating = true;
                if (togglePreexecBlock != null) togglePreexecBlock.IsChecked = deger;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Arka planda bulut, preexec ve ornek yukleme durumunu servisten ceker ve UI toggle'lara
        /// yansitir; boylece kullanici sayfayi actiginda servisin gercek degerini gorur.
        /// </summary>
        private void RefreshCloudStateInBackground()
        {
            _ = Task.Run(() =>
            {
                bool? cloud = null;
                try
                {
                    // One CONFIG_GET serves the cloud, preexec and sample-upload toggles.
                    string response = KorumaServisiIstemci.GonderJson("{\"komut\":\"CONFIG_GET\"}");
                    // An empty reply returns without changing anything.
                    if (string.IsNullOrWhiteSpace(response)) return;

                    var obj = JObject.Parse(response);
                    JToken okTok = obj["ok"];
                    // A missing or false ok returns. A non-boolean ok makes Value<bool> throw, and
                    // that is caught below.
                    if (okTok == null || !okTok.Value<bool>()) return;

                    JToken settingsToken = obj["veri"]?["ayarlar"];
                    if (settingsToken == null) return;

                    JObject cfg = null;
                    // Settings may arrive as a JSON string holding an object or as an object
                    // itself. E.g. "ayarlar":"{\"cloud_reputation_enabled\":false}" is parsed into
                    // cfg, and cloud becomes false.
                    if (settingsToken.Type == JTokenType.String)
                    {
                        string cfgStr = settingsToken.ToString();
                        if (!string.IsNullOrWhiteSpace(cfgStr)) cfg = JObject.Parse(cfgStr);
                    }
                    else if (settingsToken.Type == JTokenType.Object)
                    {
                        cfg = (JObject)settingsToken;
                    }

                    JToken cloudToken = cfg?[CloudConfigKey];
                    // Only a real boolean counts. A string "true" or a missing key leaves cloud
                    // null, so the cloud toggle is left as it is.
                    if (cloudToken != null && cloudToken.Type == JTokenType.Boolean)
                        cloud = cloudToken.Value<bool>();

                    // Ayni CONFIG_GET: PreexecBlock ve SampleUpload (sample_upload_enabled)
                    bool preexec = OnBulutEngelAyari.Oku(cfg);
                    // Oku is called even when cfg is null, and its results are always posted to
                    // the toggles once this point is reached.
                    bool ornek = OrnekYuklemeAyari.Oku(cfg);
                    // Controls belong to the UI thread, so the update is posted there. The flag
                    // stops the two handlers from sending CONFIG_SET back.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            _isUpdating = true;
                            if (togglePreexecBlock != null) togglePreexecBlock.IsChecked = preexec;
                            if (toggleSampleUpload != null) toggleSampleUpload.IsChecked = ornek;
                        }
                        finally { _isUpdating = false; }
                    }));
                }
                catch { return; }

                // A parse error above returns early, so cloud is applied only from a fully read
                // reply that carries a boolean key.
                if (!cloud.HasValue) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _isUpdating = true;
                        // The flag keeps ToggleChanged from running, so the service's own value is
                        // not sent back to it.
                        if (toggleCloudProtection != null) toggleCloudProtection.IsChecked = cloud.Value;
                    }
                    finally { _isUpdating = false; }

                    // Yerel ayarlari servis gercegiyle hizala (UI aynasi).
                    try
                    {
                        // Saved directly because the suppressed ToggleChanged will not save it.
                        // Errors here are ignored.
                        SettingsManager.Update(s => { s.CloudProtection = cloud.Value; });
                    }
                    catch { }
                }));
            });
        }
    }
}
