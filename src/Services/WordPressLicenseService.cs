/*
 * Manages the app's license and device link with a remote panel API. At startup it resolves the
 * panel address and API key, then loads the last license from a DPAPI-protected file. It
 * validates, activates or deactivates keys by posting flat JSON through a native HTTP helper, and
 * stores each usable answer in memory and on disk. The singleton constructor starts a validation
 * timer on the UI dispatcher and a 5-second thread-pool timer; each pool tick sends a device ping
 * and an install heartbeat, then polls for remote scan commands, runs them and acknowledges them.
 * Scan progress events are throttled and forwarded as progress updates and a final report. Every
 * panel call goes through SendKavRequestAsync, which retries once with a re-resolved key when the
 * panel rejects the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using SolleTec.Base;
using SolleTec.Native;
using SolleTec.Services;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Peldano Panel - KAV Lisans Sistemi
    /// </summary>
    public class WordPressLicenseService
    {
        /// <summary>
        /// Last-resort panel address, used only when neither the saved settings nor App.config
        /// supply one; LoadConfiguration falls back to it after both lookups.
        /// </summary>
        private const string DefaultStoreUrl = "https://x.example";
        /// <summary>
        /// Inserted between the store URL and each endpoint name, so endpoint "license/validate"
        /// becomes store URL + /api/kav/v1/license/validate. The configuration log line also prints
        /// it.
        /// </summary>
        internal const string KavApiBase = "/api/kav/v1/";
        /// <summary>
        /// Used for both the first delay and the repeat period of the pool timer. The 30-second
        /// ping and 60-second heartbeat gates are only tested on these ticks, so each one fires on
        /// the first tick after its window has passed.
        /// </summary>
        private const int RemoteScanIntervalSeconds = 5;

        /// <summary>
        /// Lazy&lt;T&gt; with the default thread-safe mode builds the one instance on the first
        /// read of Instance. The constructor's file reads, timer setup and event subscription
        /// therefore run once, on whichever thread first touches Instance.
        /// </summary>
        private static readonly Lazy<WordPressLicenseService> LazyInstance = new Lazy<WordPressLicenseService>(() => new WordPressLicenseService());
        public static WordPressLicenseService Instance => LazyInstance.Value;

        /// <summary>
        /// Lock around the temp-file write and swap in SaveLicenseCache, so two saves racing from
        /// timer and UI threads cannot interleave on the cache file.
        /// </summary>
        private static readonly object LicenseCacheSync = new object();
        /// <summary>
        /// DPAPI entropy for the license cache. Unprotect must receive the same bytes, so changing
        /// this text makes every existing cache file fail to decrypt.
        /// </summary>
        private static readonly byte[] LicenseCacheEntropy = Encoding.UTF8.GetBytes("Peldano.WP.LicenseCache.v1");
        /// <summary>
        /// DPAPI entropy for the device token file; like the cache entropy, it must stay unchanged
        /// for stored tokens to remain readable.
        /// </summary>
        private static readonly byte[] DeviceTokenEntropy = Encoding.UTF8.GetBytes("Peldano.WP.DeviceToken.v1");
        // Cihaz jetonu gerektiren cagrilar.
        private static readonly HashSet<string> DeviceScopedEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "device/ping", "scan/progress", "scan/report", "scan/command/poll", "scan/command/ack"
        };

        /// <summary>
        /// Full path of the protected license cache under the roaming application data folder; set
        /// once in the constructor and shared by the load, save, clear and trial paths.
        /// </summary>
        private readonly string _licenseCachePath;
        /// <summary>
        /// The reference is volatile so pool-timer threads and the UI thread see the latest record.
        /// The record's own properties (IsValid, LastChecked, ExpirationDate) are changed in place
        /// by GetCurrentLicense, ActivateLicenseAsync and CreateTrialLicense.
        /// </summary>
        private volatile LicenseInfo _cachedLicense;
        /// <summary>
        /// Created by CreateValidationTimer on the UI thread, because a DispatcherTimer raises Tick
        /// on the dispatcher of the thread that created it.
        /// </summary>
        private DispatcherTimer _validationTimer;
        // Panelden gelen tara/durdur komutlarini periyodik olarak kontrol eder.
        private Timer _remoteScanTimer;
        /// <summary>
        /// Interlocked.Exchange sets it in RemoteScanTimerTick, and RunRemoteScanTickAsync clears
        /// it in its finally block. A tick whose network calls outlast 5 seconds therefore makes
        /// later ticks return at once, so ticks are skipped rather than stacked.
        /// </summary>
        private int _remoteScanTickBusy; // 0 bos / 1 mesgul: cakismali tik'leri at

        // Gecersiz lisans bu sure dolmadan yeniden denenmez.
        private const double NegativeCacheSeconds = 30;

        // Cihaz kaydindan gelen jeton.
        private string _deviceToken;
        /// <summary>
        /// Path of the DPAPI-protected device token, stored beside the license cache; read at
        /// startup, written after a successful device registration and deleted when the license
        /// cache is cleared.
        /// </summary>
        private readonly string _deviceTokenPath;
        // Dogrulama yanitiyla gelen kayit kodu; cihaz kaydinda bir kez gonderilir.
        private string _enrollmentCode;

        /// <summary>
        /// Throttle stamp for OnScanProgressUpdated. It starts at DateTime.MinValue, so the first
        /// snapshot always passes the 2-second check.
        /// </summary>
        private DateTime _lastProgressSent = DateTime.MinValue;
        /// <summary>
        /// Separate from _lastProgressSent: progress may go out every 2 seconds, but its success
        /// log line is written at most once per 30 seconds.
        /// </summary>
        private DateTime _lastProgressLog = DateTime.MinValue;
        /// <summary>
        /// Stamped before the ping is awaited, so even a failed ping waits a full 30 seconds before
        /// the next attempt.
        /// </summary>
        private DateTime _lastPingSent = DateTime.MinValue;
        /// <summary>
        /// Stamped before sending, like the ping, so the heartbeat is tried at most about once a
        /// minute whether or not it succeeds.
        /// </summary>
        private DateTime _lastHeartbeatSent = DateTime.MinValue;
        /// <summary>
        /// Filled by LoadConfiguration without a trailing slash, so the URL concatenation in
        /// SendKavRequestOnceAsync produces a single slash before the API path.
        /// </summary>
        private string _storeUrl = "";
        /// <summary>
        /// Sent as the header value on every request. While it is empty, SendKavRequestOnceAsync
        /// stops each call before the network, and the 403 retry path may replace it at runtime.
        /// </summary>
        private string _kavApiKey = "";

        /// <summary>
        /// Returns the field as it stands, without GetCurrentLicense's status and expiry checks,
        /// file reload or trial fallback. It may be null before anything has been loaded or after
        /// deactivation.
        /// </summary>
        public LicenseInfo GetCachedLicense()
        {
            return _cachedLicense;
        }

        /// <summary>
        /// Order matters: the URL and key must be loaded before any request can go out, and the
        /// cached license and device token must be in place before the timers start, so the first
        /// tick already sees them.
        /// </summary>
        private WordPressLicenseService()
        {
            // Both files live in the roaming application data folder of the current Windows user,
            // which matches the CurrentUser DPAPI scope used to protect them.
            var appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _licenseCachePath = Path.Combine(appDataBase, "SolleTec", "wp_license_cache.json");
            _deviceTokenPath = Path.Combine(appDataBase, "SolleTec", "device_token.bin");

            LoadConfiguration();
            LoadCachedLicense();
            LoadDeviceToken();
            
            // Settings can switch periodic validation off. If the settings cannot be loaded,
            // ShouldStartPeriodicValidation returns true, so validation stays on by default.
            if (ShouldStartPeriodicValidation())
            {
                StartPeriodicValidation();
            }

            // Remote polling starts whatever the validation setting says. Ping and command polling
            // skip trial or invalid licenses, while the heartbeat goes out for every license
            // state.
            StartRemoteScanPolling();
        }

        /// <summary>
        /// Konfigürasyonu yükle (user.config/Settings; önbellekli)
        /// </summary>
        private void LoadConfiguration()
        {
            // Any failure below is logged and leaves whichever of _storeUrl and _kavApiKey were
            // already set; the constructor carries on with the next load step.
            try
            {
                // Saved user settings take priority over App.config for the panel address;
                // App.config is read only when the settings hold no URL.
                var settings = SettingsService.Load();
                if (!string.IsNullOrWhiteSpace(settings.WooCommerceStoreUrl))
                {
                    _storeUrl = settings.WooCommerceStoreUrl.TrimEnd('/');
                }

                // Ayarlarda kayitli bir URL yoksa App.config'e bak.
                if (string.IsNullOrWhiteSpace(_storeUrl))
                {
                    var configUrl = AppConfig.Get("WooCommerceStoreUrl", "");
                    if (!string.IsNullOrWhiteSpace(configUrl))
                    {
                        _storeUrl = configUrl.TrimEnd('/');
                    }
                }

                // Panel uygulama anahtari; agda "X-KAV-API-Key" basligiyla gider.
                _kavApiKey = SecretVaultService.Resolve("KavRestApiKey", "KavRestApiKey", "");

                // A non-empty key that fails the format check is not used. Only its trimmed length
                // is logged, it is removed from the vault, and the App.config value replaces it if
                // that value passes the same check. Example: a 40-character key logs "40 karakter"
                // and falls back to App.config.
                if (!string.IsNullOrWhiteSpace(_kavApiKey) && !GecerliKavAnahtarBicimi(_kavApiKey))
                {
                    LoggingService.LogWarning(
                        $"Cozulen KavRestApiKey bicimsiz ({_kavApiKey.Trim().Length} karakter; beklenen 41 ve 'klk_live_' oneki). " +
                        "Yok sayiliyor. Kaynagi olabilecek yerler: PELDANO_KAVRESTAPIKEY ortam degiskeni, " +
                        @"%APPDATA%\SolleTec\secret_vault.json, App.config.",
                        "WordPressLicenseService");

                    // Bozuk kasa girdisi sonraki acilislarda da kullanilmasin.
                    try { SecretVaultService.Remove("KavRestApiKey"); } catch { }

                    // The ?? guards against a null config value before Trim. If the App.config
                    // value also fails the format check, the key becomes empty, and the older-name
                    // lookup below then runs.
                    string eskiDegerNoktali = (AppConfig.Get("KavRestApiKey", "") ?? string.Empty).Trim();
                    _kavApiKey = GecerliKavAnahtarBicimi(eskiDegerNoktali) ? eskiDegerNoktali : string.Empty;
                    if (!string.IsNullOrWhiteSpace(_kavApiKey))
                        LoggingService.LogInfo("Gecerli bicimdeki anahtar App.config'ten alindi.", "WordPressLicenseService");
                }

                // Geriye dönük uyumluluk: önceki adlandirma
                if (string.IsNullOrWhiteSpace(_kavApiKey))
                {
                    // Reached only when no usable key was found under the current name, either
                    // because nothing was configured or because both candidates failed the format
                    // check.
                    _kavApiKey = SecretVaultService.Resolve("ManagementApiKey", "ManagementApiKey", "");
                }
                // URL hala bos kaldiysa varsayilana dus.
                if (string.IsNullOrWhiteSpace(_storeUrl))
                {
                    // From here on _storeUrl holds the configured address or the built-in default.
                    _storeUrl = DefaultStoreUrl;
                }

                if (string.IsNullOrWhiteSpace(_storeUrl))
                {
                    LoggingService.LogWarning("Peldano panel adresi yapilandirilmamis", "WordPressLicenseService");
                }
                else
                {
                    // Anahtarin kendisi loga basilmaz; yalniz var/yok bilgisi.
                    string anahtarDurumu = string.IsNullOrWhiteSpace(_kavApiKey) ? "missing-api-key" : "api-key";
                    // The logged line shows the full base URL and only a presence marker for the
                    // key, so the key itself never reaches the log.
                    LoggingService.LogInfo($"Peldano panel yapilandirmasi yuklendi: {_storeUrl}{KavApiBase} ({anahtarDurumu})", "WordPressLicenseService");

                    if (string.IsNullOrWhiteSpace(_kavApiKey))
                    {
                        LoggingService.LogWarning("KavRestApiKey tanimli degil. Panel API cagrilari anahtar girilene kadar engellenecek.", "WordPressLicenseService");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Panel yapilandirmasi yuklenemedi", "WordPressLicenseService", ex);
            }
        }

        /// <summary>
        /// Mevcut lisansı al
        /// </summary>
        public LicenseInfo GetCurrentLicense()
        {
            // Result priority: a fresh valid in-memory record, then a recent invalid one, then a
            // valid record from the file, and otherwise a trial from CreateTrialLicense. Errors
            // also end in the trial path.
            try
            {
                // Gecerli gorunen ama durumu/suresi kullanilamaz olan kayit gecersiz sayilir.
                if (_cachedLicense != null && _cachedLicense.IsValid && !IsUsableStatus(_cachedLicense))
                {
                    // Flipping IsValid on the shared object keeps it out of the one-hour branch
                    // below. It is then returned only while LastChecked is under 30 seconds old,
                    // and after that the file is read again.
                    _cachedLicense.IsValid = false;
                }

                // Cache'deki lisans hala gecerli ise kullan
                if (_cachedLicense != null && _cachedLicense.IsValid && (DateTime.Now - _cachedLicense.LastChecked).TotalHours < 1)
                {
                    return _cachedLicense;
                }

                // Cache'deki lisans gecersiz ama yakin zamanda kontrol edilmis ise tekrar deneme
                if (_cachedLicense != null && !_cachedLicense.IsValid &&
                    (DateTime.Now - _cachedLicense.LastChecked).TotalSeconds < NegativeCacheSeconds)
                {
                    // Returning the recent invalid record stops repeated file reads and trial
                    // creation within the 30-second window.
                    return _cachedLicense;
                }

                // Dosyadan okumaya calis
                if (File.Exists(_licenseCachePath))
                {
                    try
                    {
                        // DecodeLicenseCache throws on a file that is not blank, plain JSON or
                        // valid protected Base64, for example a file protected under another
                        // Windows user. The catch below logs it, and the method moves on to the
                        // trial path.
                        var cached = DecodeLicenseCache(File.ReadAllText(_licenseCachePath));
                        // Replaces the in-memory record before its validity is known. When the
                        // record proves unusable, CreateTrialLicense below overwrites
                        // _cachedLicense.
                        _cachedLicense = JsonConvert.DeserializeObject<LicenseInfo>(cached);
                        
                        // Runs the same status and expiry recheck as above, this time on the
                        // record just read from disk.
                        if (_cachedLicense != null && _cachedLicense.IsValid && !IsUsableStatus(_cachedLicense))
                        {
                            _cachedLicense.IsValid = false;
                        }

                        if (_cachedLicense != null && _cachedLicense.IsValid)
                        {
                            return _cachedLicense;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("Failed to load cached license", "WordPressLicenseService", ex);
                    }
                }

                // Varsayilan trial lisans
                return CreateTrialLicense();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error getting current license", "WordPressLicenseService", ex);
                // Unexpected errors fall back to a trial record instead of propagating to the
                // caller.
                return CreateTrialLicense();
            }
        }

        /// <summary>
        /// Lisansi WooCommerce üzerinden dogrula
        /// </summary>
        public async Task<LicenseInfo> ValidateLicenseAsync(string licenseKey, string customerEmail = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_storeUrl))
                {
                    LoggingService.LogWarning("WooCommerce store URL not configured", "WordPressLicenseService");
                    return CreateInvalidLicense(licenseKey, "Store URL not configured");
                }

                // The email falls back to the cached license's email, then to an empty string.
                // Background revalidation (which passes the cached email) and a call with a bare
                // key both send a string value.
                var resolvedEmail = customerEmail ?? _cachedLicense?.CustomerEmail ?? string.Empty;
                LoggingService.LogInfo($"Validating license with WooCommerce: {MaskSensitive(licenseKey)}", "WordPressLicenseService");

                // machine_id is the 16-hex-character hash from GetMachineId, the same value sent
                // on activation, deactivation, heartbeat and device registration.
                var payload = new Dictionary<string, string>
                {
                    { "license_key", licenseKey },
                    { "machine_id", GetMachineId() },
                    { "customer_email", resolvedEmail },
                    { "action", "validate" }
                };

                // When the native request fails or no key is configured, this returns a 503
                // response with an error body instead of throwing, and ParseKavResponse maps it to
                // an invalid record.
                var response = await SendKavRequestAsync("license/validate", payload);
                
                // On a usable answer, ParseKavResponse has already stored the record in
                // _cachedLicense and on disk. An invalid result is returned without touching the
                // cache, so an earlier good record stays in place.
                var parsedPublic = await ParseKavResponse(response, licenseKey);
                if (parsedPublic != null && parsedPublic.IsValid)
                {
                    // Registration only follows a usable license. RegisterDeviceAsync also skips
                    // trial keys and catches its own errors, so a failed registration does not
                    // change the returned license.
                    await RegisterDeviceAsync(parsedPublic);
                }

                return parsedPublic;
            }
            catch (HttpRequestException ex)
            {
                LoggingService.LogError("Network error validating license", "WordPressLicenseService", ex);
                // A network exception keeps the last known license, or a trial, instead of marking
                // the key invalid.
                return _cachedLicense ?? CreateTrialLicense();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error validating license", "WordPressLicenseService", ex);
                return CreateInvalidLicense(licenseKey, ex.Message);
            }
        }

        /// <summary>
        /// Lisans aktivasyonu
        /// </summary>
        public async Task<LicenseInfo> ActivateLicenseAsync(string licenseKey, string customerEmail = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_storeUrl))
                {
                    LoggingService.LogWarning("WooCommerce store URL not configured", "WordPressLicenseService");
                    return CreateInvalidLicense(licenseKey, "Store URL not configured");
                }

                LoggingService.LogInfo($"Activating license with WooCommerce: {MaskSensitive(licenseKey)}", "WordPressLicenseService");

                // Unlike validation, the email here does not fall back to the cached license's
                // email; a null becomes an empty string.
                var payload = new Dictionary<string, string>
                {
                    { "license_key", licenseKey },
                    { "machine_id", GetMachineId() },
                    { "customer_email", customerEmail ?? "" },
                    { "action", "activate" }
                };

                var response = await SendKavRequestAsync("license/activate", payload);
                
                var result = await ParseKavResponse(response, licenseKey);
                if (result != null && result.IsValid)
                {
                    // ParseKavResponse has already saved the record, so the file keeps the
                    // server's activated_at value. The returned object, which is also
                    // _cachedLicense, carries this local activation time.
                    result.ActivationDate = DateTime.Now;
                    await RegisterDeviceAsync(result);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error activating license", "WordPressLicenseService", ex);
                return CreateInvalidLicense(licenseKey, ex.Message);
            }
        }

        /// <summary>
        /// Lisans deaktivasyonu
        /// </summary>
        public async Task<bool> DeactivateLicenseAsync(string licenseKey = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_storeUrl))
                {
                    LoggingService.LogWarning("WooCommerce store URL not configured", "WordPressLicenseService");
                    return false;
                }

                // Only a null argument falls back to the cached key. An explicitly passed empty
                // string is kept and fails the blank check below.
                var keyToUse = licenseKey ?? _cachedLicense?.LicenseKey;
                if (string.IsNullOrWhiteSpace(keyToUse))
                {
                    LoggingService.LogWarning("No license key provided for deactivation", "WordPressLicenseService");
                    return false;
                }

                LoggingService.LogInfo($"Deactivating license: {MaskSensitive(keyToUse)}", "WordPressLicenseService");

                var payload = new Dictionary<string, string>
                {
                    { "license_key", keyToUse },
                    { "machine_id", GetMachineId() },
                    { "action", "deactivate" }
                };

                var response = await SendKavRequestAsync("license/deactivate", payload);
                
                // Only the HTTP status decides; the body's ok flag is not read. ClearLicenseCache
                // removes the in-memory record, the cache file and the device token, so the next
                // GetCurrentLicense creates a fresh trial.
                if (response.IsSuccessStatusCode)
                {
                    ClearLicenseCache();
                    LoggingService.LogInfo("License deactivated successfully", "WordPressLicenseService");
                    return true;
                }
                
                return false;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error deactivating license", "WordPressLicenseService", ex);
                return false;
            }
        }

        /// <summary>
        /// Mevcut lisansin gecerli ve kullanilabilir durumda olup olmadigini dondurur.
        /// </summary>
        public bool IsLicenseValid()
        {
            try
            {
                // GetCurrentLicense may return or create a trial, so a fresh install with no key
                // counts as valid until the trial's end date passes.
                var license = GetCurrentLicense();
                if (license == null || !license.IsValid)
                {
                    return false;
                }

                // Dogrulama bayraginin yaninda durum ve gecerlilik tarihi de kontrol edilir.
                return IsUsableStatus(license);
            }
            catch
            {
                // Any exception is reported as an invalid license.
                return false;
            }
        }

        /// <summary>
        /// Lisans durumunu metin olarak al
        /// </summary>
        public string GetLicenseStatusText()
        {
            try
            {
                var license = GetCurrentLicense();

                if (license == null || !license.IsValid)
                {
                    // A missing or invalid license shows a trial end date 30 days from now. It is
                    // computed on each call, not taken from any stored date.
                    return SolleTec.Localization.Localizer.Format("LicenseTrialValidUntilFormat", DateTime.Now.AddDays(30).ToString("dd.MM.yyyy"));
                }

                // A status of "expired" and a past ExpirationDate both show the expired text. This
                // check runs before the active branch, so an active record past its date reads as
                // expired.
                if (license.Status == "expired" || (license.ExpirationDate.HasValue && license.ExpirationDate.Value < DateTime.Now))
                {
                    return SolleTec.Localization.Localizer.Get("LicenseStatusExpired");
                }

                if (license.Status == "active")
                {
                    // The type is upper-cased for display, e.g. "personal" becomes "PERSONAL"; a
                    // blank type shows the localized unknown text instead.
                    var licenseType = string.IsNullOrWhiteSpace(license.LicenseType) ? SolleTec.Localization.Localizer.Get("CommonUnknown") : license.LicenseType.ToUpperInvariant();

                    if (license.ExpirationDate.HasValue)
                    {
                        return SolleTec.Localization.Localizer.Format("LicenseStatusValidUntilFormat", licenseType, license.ExpirationDate.Value.ToString("dd.MM.yyyy"));
                    }

                    // An active license with no ExpirationDate is displayed as lifetime.
                    return SolleTec.Localization.Localizer.Format("LicenseStatusLifetimeFormat", licenseType);
                }

                // A trial without an end date, and any status other than active, expired or trial,
                // falls through to the 30-days-from-now text below.
                if (license.Status == "trial")
                {
                    if (license.ExpirationDate.HasValue)
                    {
                        return SolleTec.Localization.Localizer.Format("LicenseTrialValidUntilFormat", license.ExpirationDate.Value.ToString("dd.MM.yyyy"));
                    }
                }

                return SolleTec.Localization.Localizer.Format("LicenseTrialValidUntilFormat", DateTime.Now.AddDays(30).ToString("dd.MM.yyyy"));
            }
            catch
            {
                return SolleTec.Localization.Localizer.Format("LicenseTrialValidUntilFormat", DateTime.Now.AddDays(30).ToString("dd.MM.yyyy"));
            }
        }

        #region Private Methods

        private void StartPeriodicValidation()
        {
            try
            {
                var settings = SettingsService.Load();
                // A zero or negative interval setting falls back to 60 minutes; e.g. 0 gives 60
                // and 15 gives 15.
                var intervalMinutes = settings.LicenseValidationIntervalMinutes > 0 ? settings.LicenseValidationIntervalMinutes : 60;
                var app = Application.Current;
                var dispatcher = app?.Dispatcher;

                // When the singleton is created before the WPF Application exists, no timer is set
                // up. The constructor is this method's only caller, so periodic validation then
                // stays off for the process.
                if (dispatcher == null)
                {
                    LoggingService.LogWarning("Periodic license validation: UI dispatcher henuz yok; timer kurulamadi", "WordPressLicenseService");
                    return;
                }

                // A DispatcherTimer ticks on the dispatcher of the thread that creates it. Off the
                // UI thread, creation is therefore queued with BeginInvoke, and this method
                // returns before the timer exists.
                if (dispatcher.CheckAccess())
                {
                    CreateValidationTimer(intervalMinutes);
                }
                else
                {
                    dispatcher.BeginInvoke(new Action(() => CreateValidationTimer(intervalMinutes)));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to start periodic validation", "WordPressLicenseService", ex);
            }
        }

        private void CreateValidationTimer(int intervalMinutes)
        {
            _validationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(intervalMinutes)
            };

            // This async lambda runs as an event handler. ValidateCurrentLicenseInBackground
            // catches its own exceptions, so none reach the dispatcher. The first tick comes one
            // full interval after Start, not immediately.
            _validationTimer.Tick += async (s, e) =>
            {
                await ValidateCurrentLicenseInBackground();
            };

            _validationTimer.Start();
            LoggingService.LogInfo($"Periodic license validation started (interval: {intervalMinutes} minutes)", "WordPressLicenseService");
        }

        private void StartRemoteScanPolling()
        {
            try
            {
                // Guards against a second start; without it the progress handler would be
                // subscribed twice and every snapshot sent twice.
                if (_remoteScanTimer != null)
                {
                    return;
                }

                // The handler runs on whatever thread raises ProgressUpdated, so its throttle
                // fields are touched from that thread as well as from pool-timer threads.
                ScanProgressHub.ProgressUpdated += OnScanProgressUpdated;
                // A thread-pool timer with its first tick after 5 seconds, then one every 5
                // seconds. Keeping the reference in a field stops the timer from being
                // garbage-collected and going silent.
                _remoteScanTimer = new Timer(RemoteScanTimerTick, null, TimeSpan.FromSeconds(RemoteScanIntervalSeconds), TimeSpan.FromSeconds(RemoteScanIntervalSeconds));
                LoggingService.LogInfo($"Remote scan polling started ({RemoteScanIntervalSeconds}s)", "WordPressLicenseService");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to start remote scan polling", "WordPressLicenseService", ex);
            }
        }

        private void RemoteScanTimerTick(object state)
        {
            // Onceki tik hala calisiyorsa bu tik'i atla.
            if (Interlocked.Exchange(ref _remoteScanTickBusy, 1) == 1)
            {
                return;
            }
            // The task is discarded. RunRemoteScanTickAsync catches every exception and clears the
            // busy flag in its finally block, so the next tick can run once this one ends.
            _ = RunRemoteScanTickAsync();
        }

        private async Task RunRemoteScanTickAsync()
        {
            try
            {
                // With 5-second ticks, the ping goes out roughly every 30 to 35 seconds. Both
                // stamps start at DateTime.MinValue, so the first tick sends the ping and the
                // heartbeat.
                if ((DateTime.Now - _lastPingSent).TotalSeconds >= 30)
                {
                    _lastPingSent = DateTime.Now;
                    await SendDevicePingAsync().ConfigureAwait(false);
                }

                if ((DateTime.Now - _lastHeartbeatSent).TotalSeconds >= 60)
                {
                    _lastHeartbeatSent = DateTime.Now;
                    await SendInstallHeartbeatAsync().ConfigureAwait(false);
                }

                // Command polling runs on every tick that is not skipped, and only after the ping
                // and heartbeat have finished.
                await PollRemoteScanCommandsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Remote scan tick error", "WordPressLicenseService", ex);
            }
            finally
            {
                // Clearing the flag in finally matters: if it stayed at 1 after an exception,
                // every later tick would be skipped.
                Interlocked.Exchange(ref _remoteScanTickBusy, 0);
            }
        }

        private void OnScanProgressUpdated(object sender, ScanProgressSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            // Only quick, deep and custom scans are reported. Realtime, stop and unrecognized
            // types are dropped here, before the throttle is checked.
            var normalizedScanType = NormalizeScanType(snapshot.ScanType);
            if (!IsRemoteProgressType(normalizedScanType))
            {
                return;
            }

            var now = DateTime.Now;
            // Throttle: at most one unfinished snapshot per 2 seconds, while a completed snapshot
            // always passes. Example: snapshots at 0.0 s, 1.5 s and 2.1 s send the first and the
            // third.
            if ((now - _lastProgressSent).TotalSeconds < 2 && !snapshot.IsCompleted)
            {
                return;
            }
            _lastProgressSent = now;

            // Both sends are started without awaiting and catch their own errors. A completed
            // snapshot triggers both the final progress update and the report.
            _ = SendScanProgressAsync(snapshot, normalizedScanType);
            if (snapshot.IsCompleted)
            {
                _ = SendScanReportAsync(snapshot, normalizedScanType);
            }
        }

        private async Task SendScanProgressAsync(ScanProgressSnapshot snapshot, string normalizedScanType)
        {
            try
            {
                var license = GetCurrentLicense();
                // Trial and invalid licenses send nothing; only usable keys that do not start with
                // TRIAL- report progress.
                if (!IsServerLicense(license))
                {
                    return;
                }

                // The start time is rebuilt from the elapsed time, e.g. 90 s elapsed at 10:01:30
                // gives 10:00:00. Each snapshot recomputes it at send time, so it can shift
                // slightly between updates.
                var startedAt = DateTime.Now - snapshot.Elapsed;
                // Threat entries are copied into snake_case anonymous objects. ToStringDictionary
                // later turns the whole list into one JSON string.
                var threatDetails = new List<object>();
                if (snapshot.ThreatDetails != null)
                {
                    foreach (var detail in snapshot.ThreatDetails)
                    {
                        threatDetails.Add(new
                        {
                            file_path = detail.FilePath,
                            threat_name = detail.ThreatName,
                            threat_level = detail.ThreatLevel,
                            action_taken = detail.ActionTaken
                        });
                    }
                }

                // Built as objects, then flattened by ToStringDictionary: numbers become invariant
                // strings, booleans "True"/"False", and the two lists become JSON text. The panel
                // therefore receives arrays encoded inside string fields.
                var payload = new Dictionary<string, object>
                {
                    { "license_key", license.LicenseKey },
                    { "device_name", Environment.MachineName },
                    { "scan_type", normalizedScanType },
                    { "files_scanned", snapshot.FilesScanned },
                    // Tarama ilerledikce buyuyen sayilan dosya toplami.
                    { "files_enumerated", snapshot.FilesEnumerated },
                    { "threats_found", snapshot.ThreatsFound },
                    { "current_dir", snapshot.CurrentDirectory ?? string.Empty },
                    // O anda taranan dizinler.
                    { "active_dirs", snapshot.ActiveDirectories ?? new List<string>() },
                    { "started_at", ToIso(startedAt) },
                    { "is_completed", snapshot.IsCompleted },
                    { "threat_details", threatDetails }
                };

                // scan/progress is listed in DeviceScopedEndpoints, so SendKavRequestOnceAsync
                // adds the stored device token to this payload.
                var response = await SendKavRequestAsync("scan/progress", ToStringDictionary(payload));
                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync();
                    LoggingService.LogWarning($"Scan progress send failed: {response.StatusCode} {errorText}", "WordPressLicenseService");
                    return;
                }

                var now = DateTime.Now;
                // Keeps the success log to one line per 30 seconds while sends may happen every 2
                // seconds.
                if ((now - _lastProgressLog).TotalSeconds >= 30)
                {
                    _lastProgressLog = now;
                    LoggingService.LogInfo($"Scan progress sent: {snapshot.FilesScanned}/{snapshot.FilesEnumerated} threats={snapshot.ThreatsFound} dir={snapshot.CurrentDirectory}", "WordPressLicenseService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Scan progress send error", "WordPressLicenseService", ex);
            }
        }

        private async Task SendScanReportAsync(ScanProgressSnapshot snapshot, string normalizedScanType)
        {
            try
            {
                var license = GetCurrentLicense();
                // Uses the same server-license gate as progress, so trial installs never send a
                // report.
                if (!IsServerLicense(license))
                {
                    return;
                }

                // The same elapsed-time reconstruction as the progress send. finished_at below is
                // the send time, not the moment the scan ended.
                var startedAt = DateTime.Now - snapshot.Elapsed;
                var threatDetails = new List<object>();
                if (snapshot.ThreatDetails != null)
                {
                    foreach (var detail in snapshot.ThreatDetails)
                    {
                        threatDetails.Add(new
                        {
                            file_path = detail.FilePath,
                            threat_name = detail.ThreatName,
                            threat_level = detail.ThreatLevel,
                            action_taken = detail.ActionTaken
                        });
                    }
                }

                // files_enumerated and active_dirs are not part of the report. The nested report
                // object (records plus a localized summary) reaches ToStringDictionary's default
                // branch and is sent as one JSON string.
                var payload = new Dictionary<string, object>
                {
                    { "license_key", license.LicenseKey },
                    { "device_name", Environment.MachineName },
                    { "scan_type", normalizedScanType },
                    { "started_at", ToIso(startedAt) },
                    { "finished_at", ToIso(DateTime.Now) },
                    { "files_scanned", snapshot.FilesScanned },
                    { "threats_found", snapshot.ThreatsFound },
                    { "report", new
                        {
                            records = threatDetails,
                            summary = SolleTec.Localization.Localizer.Format("ProtectionScanSummaryFormat", normalizedScanType, snapshot.FilesScanned, snapshot.ThreatsFound)
                        }
                    }
                };

                var response = await SendKavRequestAsync("scan/report", ToStringDictionary(payload));
                if (response.IsSuccessStatusCode)
                {
                    LoggingService.LogInfo($"Scan report sent: {snapshot.FilesScanned} files, {snapshot.ThreatsFound} threats", "WordPressLicenseService");
                }
                else
                {
                    var errorText = await response.Content.ReadAsStringAsync();
                    LoggingService.LogWarning($"Scan report send failed: {response.StatusCode} {errorText}", "WordPressLicenseService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Scan report send error", "WordPressLicenseService", ex);
            }
        }

        /// <summary>
        /// Substring tests run in a fixed order and the first match wins: "stop deep scan" gives
        /// stop, and "full quick" gives deep. Null or blank gives quick. Anything unmatched is
        /// returned lower-cased, e.g. "Memory" becomes "memory".
        /// </summary>
        private static string NormalizeScanType(string scanType)
        {
            if (string.IsNullOrWhiteSpace(scanType))
            {
                return "quick";
            }

            // ToLowerInvariant keeps the matching independent of the current culture; a Turkish
            // culture would lower-case "I" to a dotless letter and break matches like "QUICK".
            var normalized = scanType.ToLowerInvariant();
            if (normalized.Contains("stop") || normalized.Contains("durdur"))
            {
                return "stop";
            }
            if (normalized.Contains("deep") || normalized.Contains("full") || normalized.Contains("tam"))
            {
                return "deep";
            }
            if (normalized.Contains("quick") || normalized.Contains("hizli"))
            {
                return "quick";
            }
            if (normalized.Contains("custom") || normalized.Contains("ozel"))
            {
                return "custom";
            }
            if (normalized.Contains("gercekzaman") || normalized.Contains("realtime") || normalized.Contains("real-time"))
            {
                return "realtime";
            }

            return normalized;
        }

        /// <summary>
        /// Only scan types the panel tracks as progress are forwarded; the set matches the commands
        /// the panel can request, minus stop.
        /// </summary>
        private static bool IsRemoteProgressType(string scanType)
        {
            return scanType == "quick" || scanType == "deep" || scanType == "custom";
        }

        private static Dictionary<string, string> ToStringDictionary(Dictionary<string, object> payload)
        {
            var result = new Dictionary<string, string>();
            foreach (var kvp in payload)
            {
                if (kvp.Value == null)
                {
                    result[kvp.Key] = string.Empty;
                    continue;
                }

                switch (kvp.Value)
                {
                    case string s:
                        result[kvp.Key] = s;
                        break;
                    case bool b:
                        // Written out explicitly, in the same capitalized form that
                        // bool.ToString() produces.
                        result[kvp.Key] = b ? "True" : "False";
                        break;
                    // The when filter limits invariant formatting to the listed numeric types, so
                    // 3.5 is sent as "3.5" even under a culture that uses a decimal comma. Other
                    // IFormattable values, such as DateTime, fall through to their own cases
                    // below.
                    case IFormattable f when kvp.Value is int || kvp.Value is long || kvp.Value is short || kvp.Value is double || kvp.Value is float || kvp.Value is decimal:
                        result[kvp.Key] = f.ToString(null, CultureInfo.InvariantCulture);
                        break;
                    case DateTime dt:
                        // DateTime values go through ToIso, so local and UTC times both carry an
                        // explicit offset.
                        result[kvp.Key] = ToIso(dt);
                        break;
                    case DateTimeOffset dto:
                        result[kvp.Key] = dto.ToString("o", CultureInfo.InvariantCulture);
                        break;
                    default:
                        // Kalanlar (diziler dahil) JSON olarak serilestirilir.
                        try
                        {
                            // Anonymous objects, lists and dictionaries become JSON text in a
                            // single string field.
                            result[kvp.Key] = JsonConvert.SerializeObject(kvp.Value);
                        }
                        catch (Exception ex)
                        {
                            LoggingService.LogWarning($"Payload alani serilestirilemedi: {kvp.Key} ({ex.Message})", "WordPressLicenseService");
                            // One field that cannot be serialized is sent empty instead of failing
                            // the whole request.
                            result[kvp.Key] = string.Empty;
                        }
                        break;
                }
            }

            return result;
        }

        private static bool IsServerLicense(LicenseInfo license)
        {
            if (license == null || !license.IsValid)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(license.LicenseKey))
            {
                return false;
            }

            // The prefix check is ordinal and case-sensitive, matching the upper-case TRIAL-
            // prefix that CreateTrialLicense generates.
            return !license.LicenseKey.StartsWith("TRIAL-", StringComparison.Ordinal);
        }

        private static string ToIso(DateTime value)
        {
            // Utc values keep a +00:00 offset. Local and Unspecified values are both treated as
            // local, so on a UTC+3 machine the text ends in +03:00.
            var offset = value.Kind == DateTimeKind.Utc ? new DateTimeOffset(value) : new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local));
            return offset.ToString("o", CultureInfo.InvariantCulture);
        }

        private async Task ValidateCurrentLicenseInBackground()
        {
            try
            {
                var license = GetCurrentLicense();
                // Only server keys are revalidated, so trial keys never reach the panel from here.
                if (license != null && !string.IsNullOrEmpty(license.LicenseKey) && !license.LicenseKey.StartsWith("TRIAL-"))
                {
                    // The result is not used. On success, ValidateLicenseAsync updates
                    // _cachedLicense and the cache file itself, and a network exception leaves
                    // both unchanged.
                    await ValidateLicenseAsync(license.LicenseKey, license.CustomerEmail);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Background license validation failed", "WordPressLicenseService", ex);
            }
        }

        private async Task SendDevicePingAsync()
        {
            try
            {
                var license = GetCurrentLicense();
                // Pings only for a usable server license; trial installs are counted by the
                // heartbeat instead.
                if (!IsServerLicense(license))
                {
                    return;
                }

                var payload = new Dictionary<string, string>
                {
                    { "license_key", license.LicenseKey },
                    { "device_name", Environment.MachineName }
                };

                // CPU/RAM/Disk kullanim bilgisi ping'e eklenir; okunamazsa ping yine gider.
                await AppendSystemTelemetryAsync(payload).ConfigureAwait(false);

                // device/ping is device-scoped, so the stored device token is attached once
                // registration has produced one.
                var response = await SendKavRequestAsync("device/ping", payload);
                if (!response.IsSuccessStatusCode)
                {
                    var errorText = await response.Content.ReadAsStringAsync();
                    LoggingService.LogWarning($"Device ping failed: {response.StatusCode} {errorText}", "WordPressLicenseService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Device ping error", "WordPressLicenseService", ex);
            }
        }

        /// <summary>
        /// Cihaz heartbeat'i: makine kimligi, MAC ozeti, cihaz adi, isletim sistemi ve uygulama surumu
        /// gonderilir; sunucu lisansi varsa lisans anahtari da eklenir.
        /// </summary>
        public async Task SendInstallHeartbeatAsync()
        {
            try
            {
                // Sent in every license state, including trial and invalid; the license key is
                // added only when IsServerLicense holds.
                var license = GetCurrentLicense();
                var payload = new Dictionary<string, string>
                {
                    { "machine_id", GetMachineId() },
                    { "device_name", Environment.MachineName },
                    { "mac_hash", GetMacHash() },
                    { "os", "Windows" },
                    { "os_version", Environment.OSVersion.VersionString },
                    { "app_version", (GetType().Assembly.GetName().Version?.ToString()) ?? string.Empty }
                };
                if (IsServerLicense(license))
                {
                    payload["license_key"] = license.LicenseKey;
                }

                // device/heartbeat is not in DeviceScopedEndpoints, so no device token is attached
                // to this call.
                var response = await SendKavRequestAsync("device/heartbeat", payload);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LoggingService.LogWarning($"Install heartbeat failed: {response.StatusCode} {body}", "WordPressLicenseService");
                    return;
                }

                // Yanıttaki güncelleme bilgisi bildirime iletilir.
                try
                {
                    // The heartbeat body is read with the update-check shape. Missing fields get
                    // their default values, and a parse error is logged only at debug level, so a
                    // heartbeat never fails because of its update info.
                    var hb = JsonConvert.DeserializeObject<AppUpdateCheckResponse>(body);
                    SunucuGuncellemeBildirimi.HeartbeatYaniti(hb);
                }
                catch (Exception pEx)
                {
                    LoggingService.LogDebug(
                        "Heartbeat guncelleme alani okunamadi: " + pEx.Message,
                        "WordPressLicenseService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Install heartbeat error", "WordPressLicenseService", ex);
            }
        }

        /// <summary>
        /// Sunucudan guncelleme kontrolu (app/update-check).
        /// </summary>
        public async Task<AppUpdateCheckResponse> CheckAppUpdateAsync(string currentVersion, string channel = "stable")
        {
            try
            {
                var payload = new Dictionary<string, string>
                {
                    { "channel", channel }
                };
                // A null version is sent as "0.0.0", and channel defaults to "stable".
                payload["version"] = currentVersion ?? "0.0.0";

                var response = await SendKavRequestAsync("app/update-check", payload);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LoggingService.LogWarning($"App update-check failed: {response.StatusCode} {body}", "WordPressLicenseService");
                    return null;
                }

                // Callers must handle null: it is returned for a non-success status, for any
                // exception, and when the body deserializes to nothing.
                return JsonConvert.DeserializeObject<AppUpdateCheckResponse>(body);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("App update-check error", "WordPressLicenseService", ex);
                return null;
            }
        }

        /// <summary>
        /// En fazla 3 sn icinde sistem bilgisini alir ve CPU/RAM/Disk kullanim yuzdelerini
        /// ping payload'una ekler. Hata durumunda sessiz kalir.
        /// </summary>
        private async Task AppendSystemTelemetryAsync(Dictionary<string, string> payload)
        {
            try
            {
                // The 3-second token limits the wait for system info. A cancellation or read error
                // is caught below, and the ping then goes out without telemetry.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    var json = await ServiceIstemci.SystemInfoAsync(cts.Token).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        return;
                    }

                    // The data sits under a "veri" object; a missing or non-object value leaves
                    // the payload unchanged.
                    var info = JObject.Parse(json)["veri"] as JObject;
                    if (info == null)
                    {
                        return;
                    }

                    // Each percentage is added on its own, so one unreadable value drops only that
                    // key.
                    AddPercent(payload, "cpu_usage", info["cpu_used_pct"]);
                    AddPercent(payload, "ram_usage", info["ram_used_pct"]);
                    AddPercent(payload, "disk_usage", info["disk_used_pct"]);
                }
            }
            catch (Exception ex)
            {
                // Telemetri yardimci bilgiydi: ping gondermeye devam et.
                LoggingService.LogDebug(
                    "Telemetri okunamadi: " + ex.Message,
                    "WordPressLicenseService");
            }
        }

        private static void AddPercent(Dictionary<string, string> payload, string key, JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return;
            }

            // Accepts a token whose text parses as an invariant-culture number from 0 to 100.
            // Example: 42.37 becomes "42.4" and 100 stays "100", while -1, 150, NaN or "abc" are
            // skipped and the key stays absent.
            if (!double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                || double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number > 100)
            {
                return;
            }

            payload[key] = number.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private async Task PollRemoteScanCommandsAsync()
        {
            try
            {
                var license = GetCurrentLicense();
                // Commands are polled only for a usable server license, so a trial install never
                // runs remote scans.
                if (!IsServerLicense(license))
                {
                    return;
                }

                var payload = new Dictionary<string, string>
                {
                    { "license_key", license.LicenseKey },
                    { "device_name", Environment.MachineName },
                    // Sunucu komutlari cihaz kaydiyla mac_hash uzerinden eslestirir.
                    { "mac_hash", GetMacHash() }
                };

                // A non-success status is dropped without logging; the next tick simply polls
                // again.
                var response = await SendKavRequestAsync("scan/command/poll", payload);
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }

                var body = await response.Content.ReadAsStringAsync();
                var parsed = JsonConvert.DeserializeObject<KavCommandResponse>(body);
                if (parsed == null || !parsed.Ok || parsed.Commands == null || parsed.Commands.Count == 0)
                {
                    return;
                }

                // Commands run one after another, and each is acknowledged right after it is
                // triggered. A "custom" command always acknowledges "failed", because
                // TriggerRemoteScanAsync only handles stop, deep and quick.
                foreach (var command in parsed.Commands)
                {
                    var scanType = NormalizeScanType(command.ScanType);
                    // The ack status is "stopped" for a successful stop, "started" for a
                    // successful scan start, and "failed" otherwise.
                    var ackStatus = await TriggerRemoteScanAsync(scanType) ? (scanType == "stop" ? "stopped" : "started") : "failed";
                    await AckRemoteScanCommandAsync(command.Id, ackStatus);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Remote scan polling error", "WordPressLicenseService", ex);
            }
        }

        private async Task<bool> TriggerRemoteScanAsync(string scanType)
        {
            try
            {
                // Normalizing again lets the method be called with raw panel text as well as
                // already normalized values.
                scanType = NormalizeScanType(scanType);

                if (scanType == "stop")
                {
                    // Stop goes straight to the native scanner without the UI thread and reports
                    // success whatever state the scanner was in.
                    NativeScanner.CancelScan();
                    LoggingService.LogInfo("Remote scan stop triggered", "WordPressLicenseService");
                    return true;
                }

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return false;
                }

                // MainWindow can only be read on the UI thread, so it is fetched through the
                // dispatcher. A main window of another type gives null and a "failed" ack.
                var mainWin = await dispatcher.InvokeAsync(() => Application.Current.MainWindow as MainWindow);
                if (mainWin == null)
                {
                    return false;
                }

                if (scanType == "deep")
                {
                    // InvokeAsync waits only until the Action has run on the UI thread. The
                    // wrapper discards anything the call returns, so success means the scan was
                    // requested, not that it finished.
                    await mainWin.Dispatcher.InvokeAsync(new Action(() => mainWin.TriggerFullScanAsync()));
                    LoggingService.LogInfo("Remote deep scan triggered", "WordPressLicenseService");
                    return true;
                }

                if (scanType == "quick")
                {
                    await mainWin.Dispatcher.InvokeAsync(new Action(() => mainWin.TriggerQuickScan()));
                    LoggingService.LogInfo("Remote quick scan triggered", "WordPressLicenseService");
                    return true;
                }

                // Any other normalized type, including custom and realtime, is reported as not
                // triggered.
                return false;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to trigger remote scan", "WordPressLicenseService", ex);
                return false;
            }
        }

        private async Task AckRemoteScanCommandAsync(int commandId, string status)
        {
            try
            {
                // Ids of zero or below are not acknowledged; a command whose id is missing
                // deserializes to 0 and is skipped.
                if (commandId <= 0)
                {
                    return;
                }

                var payload = new Dictionary<string, string>
                {
                    { "command_id", commandId.ToString() },
                    { "status", status },
                    { "device_name", Environment.MachineName },
                    { "mac_hash", GetMacHash() }
                };

                // Unlike polling, the key is added for any license with a non-blank key, trial
                // included.
                var license = GetCurrentLicense();
                if (license != null && !string.IsNullOrWhiteSpace(license.LicenseKey))
                {
                    payload["license_key"] = license.LicenseKey;
                }

                // The response is not checked. An ack that fails is not retried, and only an
                // exception is logged.
                await SendKavRequestAsync("scan/command/ack", payload);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Remote scan ack error", "WordPressLicenseService", ex);
            }
        }

        private bool ShouldStartPeriodicValidation()
        {
            try
            {
                var settings = SettingsService.Load();
                return settings.EnablePeriodicLicenseValidation;
            }
            catch
            {
                // If the settings cannot be loaded, periodic validation is turned on.
                return true;
            }
        }

        private void LoadCachedLicense()
        {
            try
            {
                if (File.Exists(_licenseCachePath))
                {
                    var encoded = File.ReadAllText(_licenseCachePath);
                    var json = DecodeLicenseCache(encoded);
                    // Stored without the status and expiry checks; GetCurrentLicense applies those
                    // on its first call.
                    _cachedLicense = JsonConvert.DeserializeObject<LicenseInfo>(json);

                    // Eski düz metin önbelleği DPAPI korumalı olarak yeniden yaz.
                    if (encoded.TrimStart().StartsWith("{", StringComparison.Ordinal))
                    {
                        SaveLicenseCache(_cachedLicense);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load cached license", "WordPressLicenseService", ex);
            }
        }

        private void SaveLicenseCache(LicenseInfo license)
        {
            try
            {
                var directory = Path.GetDirectoryName(_licenseCachePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonConvert.SerializeObject(license, Newtonsoft.Json.Formatting.Indented);
                // DPAPI with CurrentUser scope ties the file to the current Windows user account,
                // so copying it to another account makes DecodeLicenseCache throw.
                var protectedBytes = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    LicenseCacheEntropy,
                    DataProtectionScope.CurrentUser);

                // Write-then-swap: the full content goes to a uniquely named temp file first, then
                // File.Replace or File.Move puts it in place. A failure mid-write therefore leaves
                // the previous cache intact.
                var tempFile = _licenseCachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                lock (LicenseCacheSync)
                {
                    File.WriteAllText(tempFile, Convert.ToBase64String(protectedBytes));
                    // File.Replace needs an existing destination and File.Move fails if the
                    // destination exists, so the branch picks whichever call fits.
                    if (File.Exists(_licenseCachePath))
                    {
                        File.Replace(tempFile, _licenseCachePath, null);
                    }
                    else
                    {
                        File.Move(tempFile, _licenseCachePath);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save license cache", "WordPressLicenseService", ex);
            }
        }

        /// <summary>
        /// Not wrapped in try: a failing delete throws to the caller, and DeactivateLicenseAsync
        /// turns that into false. By then the in-memory record is already null, while the device
        /// token has not yet been cleared.
        /// </summary>
        private void ClearLicenseCache()
        {
            _cachedLicense = null;
            if (File.Exists(_licenseCachePath))
            {
                File.Delete(_licenseCachePath);
            }
            ClearDeviceToken();
        }

        private void LoadDeviceToken()
        {
            try
            {
                if (!File.Exists(_deviceTokenPath))
                {
                    return;
                }

                // Trimming removes any trailing newline before Base64 decoding. Any read, decode
                // or DPAPI error leaves no token, and device-scoped calls then go out without one.
                var encoded = File.ReadAllText(_deviceTokenPath).Trim();
                var protectedBytes = Convert.FromBase64String(encoded);
                var tokenBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    DeviceTokenEntropy,
                    DataProtectionScope.CurrentUser);
                _deviceToken = Encoding.UTF8.GetString(tokenBytes);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Cihaz jetonu okunamadi: " + ex.Message, "WordPressLicenseService");
                _deviceToken = null;
            }
        }

        private void SaveDeviceToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return;
                }

                var directory = Path.GetDirectoryName(_deviceTokenPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var tokenBytes = Encoding.UTF8.GetBytes(token);
                var protectedBytes = ProtectedData.Protect(
                    tokenBytes,
                    DeviceTokenEntropy,
                    DataProtectionScope.CurrentUser);
                // Written before the field is set; the catch below still keeps the token in memory
                // when this write fails.
                File.WriteAllText(_deviceTokenPath, Convert.ToBase64String(protectedBytes));
                _deviceToken = token;
                LoggingService.LogInfo("Cihaz jetonu kaydedildi", "WordPressLicenseService");
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Cihaz jetonu kaydedilemedi: " + ex.Message, "WordPressLicenseService");
                // When writing fails the token is still used for this session, but it is gone
                // after a restart.
                _deviceToken = token;
            }
        }

        private void ClearDeviceToken()
        {
            _deviceToken = null;
            // The pending enrollment code is cleared too, so a later registration sends a code
            // only if a new validation response supplies one.
            _enrollmentCode = null;
            try
            {
                if (File.Exists(_deviceTokenPath))
                {
                    File.Delete(_deviceTokenPath);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Cihaz jetonu silinemedi: " + ex.Message, "WordPressLicenseService");
            }
        }

        private LicenseInfo CreateTrialLicense()
        {
            try
            {
                // Kayitli bir deneme lisansi varsa yenisi uretilmez; suresi ilk kurulumdan
                // itibaren en fazla 30 gun olacak sekilde sinirlanir.
                var cachedPath = _licenseCachePath;
                // A trial record on disk is reused. A non-trial record, such as an expired paid
                // license, falls through to creating a new trial, which overwrites the file.
                if (File.Exists(cachedPath))
                {
                    var cached = JsonConvert.DeserializeObject<LicenseInfo>(
                        DecodeLicenseCache(File.ReadAllText(cachedPath)));
                    if (cached != null && string.Equals(cached.LicenseType, "trial", StringComparison.OrdinalIgnoreCase))
                    {
                        var ilkKurulumUtc = IlkKurulumUtc();
                        if (ilkKurulumUtc.HasValue)
                        {
                            // Example: with an install 5 days ago and a stored expiry 60 days out,
                            // the expiry becomes 25 days from now. With an install 40 days ago the
                            // cap lies 10 days in the past, and the trial turns invalid.
                            var deFactoBitis = ilkKurulumUtc.Value.ToLocalTime().AddDays(30);
                            if (!cached.ExpirationDate.HasValue || cached.ExpirationDate.Value > deFactoBitis)
                            {
                                cached.ExpirationDate = deFactoBitis;
                            }
                        }

                        // Validity is recomputed from the end date alone; a trial with no end date
                        // and no recorded install time is invalid.
                        cached.IsValid = cached.ExpirationDate.HasValue && cached.ExpirationDate.Value > DateTime.Now;
                        // LastChecked is refreshed, so an expired trial is served by
                        // GetCurrentLicense's 30-second negative cache before the file is read
                        // again.
                        cached.LastChecked = DateTime.Now;
                        // The capped date is kept only in memory here; the file keeps its stored
                        // date, and the cap is reapplied on each later read.
                        _cachedLicense = cached;
                        return cached;
                    }
                }
            }
            catch (Exception ex)
            {
                // After a read or decrypt error the code below creates a new trial, replacing the
                // unreadable file.
                LoggingService.LogError("Deneme lisansi kaydi okunamadi", "WordPressLicenseService", ex);
            }

            // Yeni deneme lisansi: ilk kurulum zamani biliniyorsa deneme suresi oradan baslar.
            var now = DateTime.Now;
            var baslangic = now;
            var ilkKurulum = IlkKurulumUtc();
            // Only a past install time is used; a future one leaves the trial starting now.
            // Example: an install 12 days ago gives a trial ending 18 days from now.
            if (ilkKurulum.HasValue && ilkKurulum.Value.ToLocalTime() < now)
            {
                baslangic = ilkKurulum.Value.ToLocalTime();
            }

            // The key is TRIAL- plus the first 8 hex characters of a new GUID in upper case.
            // IsServerLicense and the background revalidation both look for that prefix.
            var license = new LicenseInfo
            {
                LicenseKey = "TRIAL-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
                Status = "trial",
                LicenseType = "trial",
                ExpirationDate = baslangic.AddDays(30),
                ActivationDate = baslangic,
                CustomerName = "Trial User",
                CustomerEmail = "",
                MaxActivations = 1,
                CurrentActivations = 1,
                ProductName = "SolleTec",
                ProductVersion = "1.0.0",
                LastChecked = now,
                IsValid = true
            };

            _cachedLicense = license;
            // Saving lets the reuse branch above find this trial next time instead of creating a
            // new one with a new key.
            SaveLicenseCache(license);
            return license;
        }

        /// <summary>
        /// Neither cached nor saved here; callers return the record directly, so an invalid result
        /// does not overwrite an earlier good record.
        /// </summary>
        private LicenseInfo CreateInvalidLicense(string licenseKey, string reason)
        {
            return new LicenseInfo
            {
                LicenseKey = licenseKey,
                Status = "invalid",
                LicenseType = "invalid",
                ExpirationDate = null,
                ActivationDate = null,
                CustomerName = "",
                CustomerEmail = "",
                MaxActivations = 0,
                CurrentActivations = 0,
                ProductName = "SolleTec",
                ProductVersion = "1.0.0",
                LastChecked = DateTime.Now,
                IsValid = false
            };
        }

        /// <summary>Kayit defterindeki ilk kurulum zamani (UTC).</summary>
        private static DateTime? IlkKurulumUtc()
        {
            try
            {
                // Reads the machine-wide key. A missing key, a missing or non-string value, or
                // unparsable text gives null. Text without an offset parses as Unspecified, which
                // ToUniversalTime treats as local time.
                using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Peldano"))
                {
                    var raw = key?.GetValue("IlkKurulumUtc") as string;
                    if (!string.IsNullOrEmpty(raw) &&
                        DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var parsed))
                    {
                        return parsed.ToUniversalTime();
                    }
                }
            }
            catch
            {
                // Yok sayılır.
            }

            return null;
        }

        private async Task<HttpResponseMessage> SendKavRequestAsync(string endpoint, Dictionary<string, string> payload)
        {
            // This first attempt covers almost every call; the block below handles only one kind
            // of 403.
            var response = await SendKavRequestOnceAsync(endpoint, payload);

            // Panel 403 invalid_api_key donerse kasadaki deger silinip anahtar yeniden cozulur
            // ve istek en fazla bir kez daha denenir.
            if (response != null
                && response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string govde;
                try
                {
                    govde = await response.Content.ReadAsStringAsync();
                }
                catch
                {
                    return response;
                }

                // Only a 403 whose body mentions invalid_api_key triggers the retry; any other 403
                // is returned unchanged. The body here is an in-memory StringContent, so callers
                // can still read it afterwards.
                if (govde == null
                    || govde.IndexOf("invalid_api_key", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return response;
                }

                // Keeps the rejected key so a re-resolution that returns the same value stops the
                // retry instead of repeating the same failed request.
                var bozuk = _kavApiKey;
                LoggingService.LogWarning(
                    "Panel API anahtarini reddetti (403 invalid_api_key); kasadaki deger silinip yeniden cozuluyor.",
                    nameof(WordPressLicenseService));

                try
                {
                    // Removing the vault entry first lets Resolve return a value from another
                    // source if it has one.
                    SecretVaultService.Remove("KavRestApiKey");
                    _kavApiKey = SecretVaultService.Resolve("KavRestApiKey", "KavRestApiKey", "");
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Kasa girdisi temizlenemedi", "WordPressLicenseService", ex);
                    return response;
                }

                // An empty or unchanged key ends here with the original 403 response.
                if (string.IsNullOrWhiteSpace(_kavApiKey) || string.Equals(_kavApiKey, bozuk, StringComparison.Ordinal))
                {
                    LoggingService.LogWarning(
                        "Yeniden cozulen API anahtari oncekiyle ayni ya da bos; tekrar denenmiyor.",
                        nameof(WordPressLicenseService));
                    return response;
                }

                LoggingService.LogInfo(
                    "API anahtari tazelendi; istek bir kez daha deneniyor.",
                    nameof(WordPressLicenseService));

                // At most one retry: this second response is returned whatever its status.
                return await SendKavRequestOnceAsync(endpoint, payload);
            }

            return response;
        }

        private Task<HttpResponseMessage> SendKavRequestOnceAsync(string endpoint, Dictionary<string, string> payload)
        {
            // Not truly asynchronous: TryHttpPostJson uses out parameters, so the POST finishes on
            // the calling thread before an already completed Task is returned, and awaiting
            // callers continue on that same thread.
            var baseUrl = EnforceHttpsUrl(_storeUrl.TrimEnd('/'));
            var url = baseUrl + KavApiBase + endpoint.TrimStart('/');
            // The endpoint is trimmed of spaces and slashes for the scope lookup, so
            // "/scan/report/" matches "scan/report"; the URL itself only trims a leading slash.
            var path = endpoint.Trim().Trim('/');

            if (DeviceScopedEndpoints.Contains(path) && !string.IsNullOrWhiteSpace(_deviceToken))
            {
                // This writes into the caller's dictionary, so the token stays in that payload;
                // the 403 retry reuses the same dictionary with the token already present.
                payload["device_token"] = _deviceToken;
            }

            // The payload becomes a flat JSON object whose values are all strings.
            var json = JsonConvert.SerializeObject(payload);

            if (string.IsNullOrWhiteSpace(_kavApiKey))
            {
                LoggingService.LogWarning("KavRestApiKey is missing; request blocked before network call", "WordPressLicenseService");
                // A missing key yields a made-up 503 with the same ok/hata body shape the panel
                // uses, so callers treat it like any failed panel call.
                var missingApiKeyBody = "{\"ok\":false,\"hata\":{\"kod\":\"KHV-598\",\"aciklama\":\"api_key_missing\"}}";
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    Content = new StringContent(missingApiKeyBody, Encoding.UTF8, "application/json")
                });
            }

            var headerName = string.IsNullOrWhiteSpace(_kavApiKey) ? string.Empty : "X-KAV-API-Key";
            var headerValue = string.IsNullOrWhiteSpace(_kavApiKey) ? string.Empty : _kavApiKey;

            if (NativeScanner.TryHttpPostJson(
                url,
                json,
                headerName,
                headerValue,
                out var statusCode,
                out var responseBody))
            {
                // Status codes outside 100 to 599, such as 0, are mapped to 500. The response then
                // holds a valid status that reads as a failure.
                return Task.FromResult(new HttpResponseMessage((System.Net.HttpStatusCode)(statusCode >= 100 && statusCode <= 599 ? statusCode : 500))
                {
                    Content = new StringContent(responseBody ?? string.Empty, Encoding.UTF8, "application/json")
                });
            }

            LoggingService.LogWarning($"Native HTTP request failed: {url}", "WordPressLicenseService");
            var failedBody = "{\"ok\":false,\"hata\":{\"kod\":\"KHV-599\",\"aciklama\":\"native_http_failed\"}}";
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)
            {
                Content = new StringContent(failedBody, Encoding.UTF8, "application/json")
            });
        }

        private static string DecodeLicenseCache(string text)
        {
            // A blank file gives "{}", which deserializes to an empty LicenseInfo with IsValid
            // false.
            if (string.IsNullOrWhiteSpace(text))
            {
                return "{}";
            }

            var trimmed = text.TrimStart();
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                // Plain JSON is refused, so only DPAPI-protected content yields license data.
                LoggingService.LogWarning("Duz-metin lisans onbellegi reddedildi (yalniz DPAPI korumali onbellek kabul edilir)", "WordPressLicenseService");
                return "{}";
            }

            // Anything else must be Base64 of DPAPI output made with the same entropy and user.
            // Otherwise a FormatException or CryptographicException propagates to the caller's
            // catch.
            var protectedBytes = Convert.FromBase64String(text.Trim());
            var bytes = ProtectedData.Unprotect(protectedBytes, LicenseCacheEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Values of 8 characters or fewer are fully hidden. Longer ones keep 4 characters at each
        /// end around "...", so a 20-character key shows only 8 of its characters.
        /// </summary>
        private static string MaskSensitive(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var trimmed = value.Trim();
            if (trimmed.Length <= 8)
            {
                return "****";
            }

            return trimmed.Substring(0, 4) + "..." + trimmed.Substring(trimmed.Length - 4);
        }

        private async Task<LicenseInfo> ParseKavResponse(HttpResponseMessage response, string licenseKey)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            // Non-success statuses, including the made-up 503 responses, log the body and return
            // an invalid record.
            if (!response.IsSuccessStatusCode)
            {
                LoggingService.LogWarning($"KAV API error: {responseBody}", "WordPressLicenseService");
                return CreateInvalidLicense(licenseKey, $"API Error: {response.StatusCode}");
            }

            // Malformed JSON throws here; the catch blocks in the validate and activate methods
            // turn that into an invalid record.
            var parsed = JsonConvert.DeserializeObject<KavResponse>(responseBody);
            if (parsed == null)
            {
                return CreateInvalidLicense(licenseKey, "Invalid response");
            }

            if (!parsed.Ok)
            {
                var errorMessage = parsed.Error?.Description ?? "API error";
                return CreateInvalidLicense(licenseKey, errorMessage);
            }

            // The enrollment code is kept for RegisterDeviceAsync even when the rest of the
            // response turns out unusable.
            if (!string.IsNullOrWhiteSpace(parsed.EnrollmentCode))
            {
                _enrollmentCode = parsed.EnrollmentCode;
            }

            // When both are present, the "license" object wins over the shorter "veri" object.
            if (parsed.License != null)
            {
                var mapped = MapKavLicenseToInfo(parsed.License, licenseKey);
                mapped.LastChecked = DateTime.Now;
                // IsValid comes from status and expiry, not from the ok flag, so an ok response
                // for an expired key is still saved, but returned invalid.
                mapped.IsValid = IsUsableStatus(mapped);
                _cachedLicense = mapped;
                SaveLicenseCache(mapped);
                // Called after the record is cached and saved, with the same object that callers
                // receive.
                LicenseEntitlementService.ApplyFromLicense(mapped);
                return mapped;
            }

            if (parsed.Data != null)
            {
                var mapped = MapKavDataToInfo(parsed.Data, licenseKey);
                mapped.LastChecked = DateTime.Now;
                mapped.IsValid = IsUsableStatus(mapped);
                _cachedLicense = mapped;
                SaveLicenseCache(mapped);
                LicenseEntitlementService.ApplyFromLicense(mapped);
                return mapped;
            }

            return CreateInvalidLicense(licenseKey, "Missing license data");
        }

        /// <summary>
        /// Sunucudan gelen ISO-8601 tarihi UTC varsayarak okur ve yerel saate cevirir.
        /// </summary>
        private static bool TryParseServerDate(string value, out DateTime result)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // AssumeUniversal treats offset-less text as UTC, and AdjustToUniversal converts any
            // stated offset to UTC. Example: a time of 12:00 without an offset becomes 15:00 on a
            // UTC+3 machine.
            if (!DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed))
            {
                return false;
            }

            result = parsed.ToLocalTime();
            return true;
        }

        private LicenseInfo MapKavLicenseToInfo(KavLicenseData data, string fallbackKey)
        {
            // Missing server fields take defaults: type "personal", max activations 1, current
            // activations 0, and an empty case-insensitive feature map.
            var license = new LicenseInfo
            {
                LicenseKey = string.IsNullOrWhiteSpace(data.LicenseKey) ? fallbackKey : data.LicenseKey,
                Status = NormalizeStatus(data.Status),
                LicenseType = data.LicenseType?.ToLower() ?? "personal",
                CustomerName = data.CustomerName ?? "",
                CustomerEmail = data.CustomerEmail ?? "",
                MaxActivations = data.MaxActivations ?? 1,
                CurrentActivations = data.ActivationsCount ?? 0,
                ProductName = data.ProductName ?? "SolleTec",
                ProductVersion = "1.0.0",
                DeviceFingerprint = LicenseEntitlementService.GetStableDeviceFingerprint(),
                Features = data.Features ?? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            };

            // A date that fails to parse leaves ExpirationDate null, which IsUsableStatus treats
            // as no expiry at all.
            if (!string.IsNullOrEmpty(data.ExpiresAt) && TryParseServerDate(data.ExpiresAt, out var exp))
            {
                license.ExpirationDate = exp;
            }

            if (!string.IsNullOrEmpty(data.ActivatedAt) && TryParseServerDate(data.ActivatedAt, out var act))
            {
                license.ActivationDate = act;
            }

            return license;
        }

        /// <summary>
        /// The shorter "veri" shape carries only status, key, expiry and email. The rest takes
        /// fixed values, and no activation date, fingerprint or features are set.
        /// </summary>
        private LicenseInfo MapKavDataToInfo(KavData data, string fallbackKey)
        {
            var license = new LicenseInfo
            {
                LicenseKey = string.IsNullOrWhiteSpace(data.LicenseKey) ? fallbackKey : data.LicenseKey,
                Status = NormalizeStatus(data.Durum),
                LicenseType = "personal",
                CustomerName = "",
                CustomerEmail = data.CustomerEmail ?? "",
                MaxActivations = 1,
                CurrentActivations = 1,
                ProductName = "SolleTec",
                ProductVersion = "1.0.0"
            };

            if (!string.IsNullOrEmpty(data.ExpiresAt) && TryParseServerDate(data.ExpiresAt, out var exp))
            {
                license.ExpirationDate = exp;
            }

            return license;
        }

        /// <summary>
        /// Maps the Turkish and English words for active and expired to one English value. Blank
        /// gives "invalid", and any other word passes through lower-cased, e.g. "Suspended" becomes
        /// "suspended", which IsUsableStatus rejects.
        /// </summary>
        private string NormalizeStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return "invalid";
            }

            var normalized = status.Trim().ToLowerInvariant();
            if (normalized == "etkin" || normalized == "active")
            {
                return "active";
            }
            if (normalized == "suresi doldu" || normalized == "expired")
            {
                return "expired";
            }
            if (normalized == "trial")
            {
                return "trial";
            }

            return normalized;
        }

        private static bool IsUsableStatus(LicenseInfo license)
        {
            if (license == null)
            {
                return false;
            }

            // Durum büyük/küçük harf duyarsız karşılaştırılır.
            var status = (license.Status ?? string.Empty).Trim().ToLowerInvariant();
            // Only active and trial can be usable; invalid, expired and every pass-through status
            // fail here.
            if (status != "active" && status != "trial")
            {
                return false;
            }

            // A null ExpirationDate means no expiry. The test is strictly less-than, so an end
            // date exactly equal to now still counts as usable.
            if (license.ExpirationDate.HasValue && license.ExpirationDate.Value < DateTime.Now)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lisans kullanilabilir durumda degilse aktivasyon gerekir.
        /// </summary>
        public static bool RequiresActivation(LicenseInfo license)
        {
            // Null or any unusable record requires activation, so a trial past its end date also
            // asks for a key.
            return !IsUsableStatus(license);
        }

        /// <summary>
        /// Panel API anahtari bicimi:
        /// 41 karakter, "klk_live_" ile baslar, geri kalani [A-Za-z0-9_-].
        /// </summary>
        private static bool GecerliKavAnahtarBicimi(string anahtar)
        {
            // The check runs on the trimmed value. Example: the 9-character prefix plus 32
            // letters, digits, '-' or '_' passes; the same length with a space or '.' after the
            // prefix fails.
            string birlesik = (anahtar ?? string.Empty).Trim();
            if (birlesik.Length != 41) return false;
            if (!birlesik.StartsWith("klk_live_", StringComparison.Ordinal)) return false;
            for (int idx = 9; idx < birlesik.Length; idx++)
            {
                char karakter = birlesik[idx];
                if (!((karakter >= 'A' && karakter <= 'Z')
                    || (karakter >= 'a' && karakter <= 'z')
                    || (karakter >= '0' && karakter <= '9')
                    || karakter == '-' || karakter == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        private string GetMachineId()
        {
            try
            {
                // Combines machine name, user name and the Windows MachineGuid, so different
                // Windows users on one PC get different ids. A missing MachineGuid simply adds an
                // empty string.
                var rawId = Environment.MachineName + Environment.UserName + TryReadMachineGuid();
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(rawId));
                    // Only the first 16 hex characters (8 bytes) of the SHA-256 digest are kept.
                    return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
                }
            }
            catch
            {
                return "UNKNOWN";
            }
        }

        private static string TryReadMachineGuid()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string EnforceHttpsUrl(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return baseUrl;
            }
            // https URLs and other schemes pass through unchanged; only http is considered for
            // upgrading.
            if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return baseUrl;
            }
            // Yerel gelistirme adresleri disinda http ise https'e yukselt:
            // lisans anahtari/cihaz jetonu duz metin gitmesin.
            if (baseUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ||
                baseUrl.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return baseUrl;
            }

            LoggingService.LogWarning("Panel URL'si http -> https yukseltildi (lisans/jeton duz metin gitmeyecek)", "WordPressLicenseService");
            return "https://" + baseUrl.Substring("http://".Length);
        }

        private async Task RegisterDeviceAsync(LicenseInfo license)
        {
            try
            {
                if (!IsServerLicense(license))
                {
                    return;
                }

                var payload = new Dictionary<string, string>
                {
                    { "license_key", license.LicenseKey },
                    { "device_name", Environment.MachineName },
                    { "os_version", Environment.OSVersion.VersionString },
                    { "ip", GetPrimaryIPv4() },
                    { "mac_hash", GetMacHash() },
                    // Aktivasyondaki makine kimligiyle ayni.
                    { "machine_id", GetMachineId() }
                };

                // The code from the last validation response goes out only with this registration;
                // it is cleared after a token is saved.
                if (!string.IsNullOrWhiteSpace(_enrollmentCode))
                {
                    payload["enrollment_code"] = _enrollmentCode;
                }

                var response = await SendKavRequestAsync("device/register", payload);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LoggingService.LogWarning($"Device register failed: {response.StatusCode} {body}", "WordPressLicenseService");
                    return;
                }

                try
                {
                    var registerResponse = JsonConvert.DeserializeObject<KavRegisterResponse>(body);
                    if (registerResponse != null && registerResponse.Ok && !string.IsNullOrWhiteSpace(registerResponse.DeviceToken))
                    {
                        // The token is saved and the code dropped only when the response is ok and
                        // carries a token; otherwise the code is kept for the next registration.
                        SaveDeviceToken(registerResponse.DeviceToken);
                        _enrollmentCode = null;
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning($"Device register yaniti cozumlenemedi: {ex.Message}", "WordPressLicenseService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Device register error", "WordPressLicenseService", ex);
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of the first up, non-loopback interface in the order the
        /// system lists them, or an empty string; this may be a virtual adapter's address.
        /// </summary>
        private string GetPrimaryIPv4()
        {
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        continue;
                    }
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    foreach (var ipInfo in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ipInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ipInfo.Address))
                        {
                            return ipInfo.Address.ToString();
                        }
                    }
                }
            }
            catch
            {
                // best-effort
            }

            return string.Empty;
        }

        /// <summary>
        /// Hashes the first non-empty MAC of an up, non-loopback interface and sends the full
        /// 64-hex-character SHA-256 digest, unlike GetMachineId's 16 characters. The result depends
        /// on interface order.
        /// </summary>
        private string GetMacHash()
        {
            try
            {
                var macAddress = System.Net.NetworkInformation.NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    .Where(n => n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress()?.ToString())
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

                if (string.IsNullOrWhiteSpace(macAddress))
                {
                    return string.Empty;
                }

                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(macAddress));
                    return BitConverter.ToString(hash).Replace("-", "");
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        #endregion

        #region Data Classes

        /// <summary>
        /// Serialized whole into the protected cache file. IsValid and LastChecked are set by this
        /// service after each check and are not taken from the server.
        /// </summary>
        public class LicenseInfo
        {
            public string LicenseKey { get; set; }
            public string Status { get; set; }
            public string LicenseType { get; set; }
            public DateTime? ExpirationDate { get; set; }
            public DateTime? ActivationDate { get; set; }
            public string CustomerName { get; set; }
            public string CustomerEmail { get; set; }
            public int MaxActivations { get; set; }
            public int CurrentActivations { get; set; }
            public string ProductName { get; set; }
            public string ProductVersion { get; set; }
            public DateTime LastChecked { get; set; }
            public bool IsValid { get; set; }
            public string DeviceFingerprint { get; set; }
            public List<string> ActivatedMachines { get; set; } = new List<string>();
            public Dictionary<string, bool> Features { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region Internal API Types

        /// <summary>
        /// Response envelope: ok, then either a "license" object or the shorter "veri" object, an
        /// optional enrollment code, and "hata" on errors.
        /// </summary>
        private class KavResponse
        {
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            [JsonProperty("enrollment_code")]
            public string EnrollmentCode { get; set; }

            [JsonProperty("license")]
            public KavLicenseData License { get; set; }

            [JsonProperty("veri")]
            public KavData Data { get; set; }

            [JsonProperty("hata")]
            public KavError Error { get; set; }
        }

        /// <summary>
        /// Dates arrive as strings and are parsed later by TryParseServerDate, so an odd date
        /// format does not fail the whole deserialization.
        /// </summary>
        private class KavLicenseData
        {
            [JsonProperty("license_key")]
            public string LicenseKey { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("license_type")]
            public string LicenseType { get; set; }

            [JsonProperty("expires_at")]
            public string ExpiresAt { get; set; }

            [JsonProperty("activated_at")]
            public string ActivatedAt { get; set; }

            [JsonProperty("customer_name")]
            public string CustomerName { get; set; }

            [JsonProperty("customer_email")]
            public string CustomerEmail { get; set; }

            /// <summary>
            /// Nullable, so missing counts fall back to 1 and 0 in MapKavLicenseToInfo instead of
            /// arriving as zero.
            /// </summary>
            [JsonProperty("max_activations")]
            public int? MaxActivations { get; set; }

            [JsonProperty("activations_count")]
            public int? ActivationsCount { get; set; }

            [JsonProperty("product_name")]
            public string ProductName { get; set; }

            [JsonProperty("features")]
            public Dictionary<string, bool> Features { get; set; }
        }

        /// <summary>
        /// Shorter license payload whose status arrives in the "durum" field; NormalizeStatus maps
        /// its Turkish words.
        /// </summary>
        private class KavData
        {
            [JsonProperty("durum")]
            public string Durum { get; set; }

            [JsonProperty("license_key")]
            public string LicenseKey { get; set; }

            [JsonProperty("expires_at")]
            public string ExpiresAt { get; set; }

            [JsonProperty("customer_email")]
            public string CustomerEmail { get; set; }
        }

        /// <summary>
        /// Same code/description shape as the made-up error bodies built in
        /// SendKavRequestOnceAsync.
        /// </summary>
        private class KavError
        {
            [JsonProperty("kod")]
            public string Code { get; set; }

            [JsonProperty("aciklama")]
            public string Description { get; set; }
        }

        /// <summary>
        /// Portal app/update-check yanıtı.
        /// </summary>
        public class AppUpdateCheckResponse
        {
            /// <summary>
            /// This shape is also used to read heartbeat replies, whose body is passed on to the
            /// update notification.
            /// </summary>
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            [JsonProperty("guncelleme_var")]
            public bool GuncellemeVar { get; set; }

            [JsonProperty("guncelleme_bildirimi")]
            public bool BildirimDestegi { get; set; }

            [JsonProperty("surum")]
            public string Surum { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("sha256")]
            public string Sha256 { get; set; }

            [JsonProperty("boyut")]
            public long Boyut { get; set; }

            [JsonProperty("zorunlu")]
            public bool Zorunlu { get; set; }

            [JsonProperty("notlar")]
            public string Notlar { get; set; }
        }

        /// <summary>
        /// Only Ok and DeviceToken are read here; the other fields are deserialized but unused in
        /// this class.
        /// </summary>
        private class KavRegisterResponse
        {
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            [JsonProperty("device_token")]
            public string DeviceToken { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("used")]
            public int? Used { get; set; }

            [JsonProperty("limit")]
            public int? Limit { get; set; }
        }

        /// <summary>
        /// An absent or empty command list means nothing to run on this tick.
        /// </summary>
        private class KavCommandResponse
        {
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            [JsonProperty("commands")]
            public List<KavCommand> Commands { get; set; }
        }

        private class KavCommand
        {
            /// <summary>
            /// Ids of zero or below are never acknowledged; RequestedAt is not read in this class.
            /// </summary>
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("scan_type")]
            public string ScanType { get; set; }

            [JsonProperty("requested_at")]
            public string RequestedAt { get; set; }
        }

        #endregion
    }
}
