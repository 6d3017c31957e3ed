/*
 * Manages this installation's cloud SIEM identity: it enrolls once to obtain an install ID and API
 * key, stores them in SecretVaultService, turns them into an Authorization header, and hands them
 * to the local protection service over KorumaServisiIstemci as JSON commands. EnsureEnrolledAsync
 * is the entry point for enrollment. It checks the telemetry setting, existing credentials and a
 * backoff deadline, then runs the core enroll under a semaphore. A successful enroll calls
 * ServiseKimlikTeslimEt, which clears the service's copy instead when the license has expired or
 * telemetry is off. The three status queries each send their own SIEM_STATUS command and read one
 * flag from its "veri" object, treating any failure as false.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Merkezi SIEM bulut istemcisi — enroll, kimlik doğrulama başlığı ve koruma servisiyle SIEM kimliği paylaşımı.
    /// </summary>
    public static class SiemCloudClient
    {
        /// <summary>
        /// One shared client for every enroll POST. A reply slower than 20 seconds or larger than
        /// 256 KB throws, and EnsureEnrolledCoreAsync catches that and counts it as a failed
        /// attempt.
        /// </summary>
        private static readonly HttpClient EnrollClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 256 * 1024
        };
        /// <summary>
        /// Lets only one enroll request run at a time. Callers that wait re-check the stored
        /// credentials after they get in.
        /// </summary>
        private static readonly SemaphoreSlim EnrollGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards both backoff fields below. EnsureEnrolledAsync releases it before awaiting,
        /// because a lock cannot span an await.
        /// </summary>
        private static readonly object EnrollGeriCekilmeKilit = new object();
        /// <summary>
        /// Number of enroll failures in a row, reset to 0 on success or by
        /// EnrollGeriCekilmeSifirla.
        /// </summary>
        private static int _enrollArdisikHata;
        /// <summary>
        /// Earliest UTC time for the next enroll attempt; MinValue means there is no wait.
        /// </summary>
        private static DateTime _enrollSonrakiUtc = DateTime.MinValue;

        public static bool HasCredentials()
        {
            // Both values must be non-blank. An install ID without a key, or a key without an ID,
            // counts as no credentials.
            string installId = SecretVaultService.Get("CloudSiemInstallId");
            string apiKey = SecretVaultService.Resolve("CloudSiemApiKey", "ManagementApiKey", string.Empty);
            return !string.IsNullOrWhiteSpace(installId) && !string.IsNullOrWhiteSpace(apiKey);
        }

        public static void ApplyAuth(HttpClient client)
        {
            string installId = SecretVaultService.Get("CloudSiemInstallId");
            string apiKey = SecretVaultService.Resolve("CloudSiemApiKey", "ManagementApiKey", string.Empty);
            // The old header is removed first, so repeated calls never stack headers. If the
            // stored values are now missing, the client is left with no Authorization header.
            client.DefaultRequestHeaders.Remove("Authorization");
            // TryAddWithoutValidation skips header checks, so values that contain CR or LF are
            // refused here and no header is added.
            if (!string.IsNullOrWhiteSpace(installId)
                && !string.IsNullOrWhiteSpace(apiKey)
                && installId.IndexOfAny(new[] { '\r', '\n' }) < 0
                && apiKey.IndexOfAny(new[] { '\r', '\n' }) < 0)
            {
                // Header value is "Bearer <installId>:<apiKey>", with both parts trimmed.
                client.DefaultRequestHeaders.TryAddWithoutValidation(
                    "Authorization",
                    "Bearer " + installId.Trim() + ":" + apiKey.Trim());
            }
        }

        /// <summary>
        /// Uygulamadaki SIEM kimligini koruma servisine iletir. Lisans bitmis, kimlik yok veya telemetri kapaliysa servisteki kimligi temizler ve false doner.
        /// </summary>
        public static bool ServiseKimlikTeslimEt()
        {
            try
            {
                // Lisans bitmis, kimlik yok veya telemetri kapaliysa servisteki onceki kimligi temizle.
                if (LisansSuresiDolduMu() || !HasCredentials() || !SiemTelemetriAyari.KayitliAyarAcik())
                {
                    // Clearing first means a service that held an identity from an earlier valid
                    // license stops using it.
                    ServisKimliginiTemizle();
                    return false;
                }

                // Kimlik istek govdesinde servise iletilir.
                string yanit = KorumaServisiIstemci.GonderJson(
                    KimlikTeslimJsonu(
                        SecretVaultService.Get("CloudSiemInstallId"),
                        SecretVaultService.Resolve("CloudSiemApiKey", "ManagementApiKey", string.Empty),
                        LicenseEntitlementService.GetStableDeviceFingerprint(),
                        SiemCloudEndpoints.ResolveBaseUrl()));
                // Success needs a non-blank reply whose "ok" is true. A missing "ok" counts as
                // false, and a non-JSON reply throws inside Parse and lands in the catch below.
                bool ok = !string.IsNullOrWhiteSpace(yanit) && (JObject.Parse(yanit).Value<bool?>("ok") ?? false);
                if (!ok)
                    LoggingService.LogDebug("SIEM: servis kimligi kabul etmedi / servis yok", "SiemCloud");
                return ok;
            }
            catch (Exception ex)
            {
                // Any failure, such as no service or an unreadable reply, is logged at debug level
                // only and reported as false.
                LoggingService.LogDebug("SIEM: servise kimlik teslimi atlandi: " + ex.Message, "SiemCloud");
                return false;
            }
        }

        /// <summary>Servisteki SIEM kimligini sil. Hata yutulur.</summary>
        public static void ServisKimliginiTemizle()
        {
            // Sent without checking the reply, so a service that refuses or is missing looks the
            // same to callers.
            try { KorumaServisiIstemci.GonderJson("{\"komut\":\"SIEM_CREDENTIALS_CLEAR\"}"); }
            catch { /* servis yok / kullanici yetkisiz — guvenli sessiz yutma */ }
        }

        /// <summary>SIEM kimlik teslimi istek govdesi.</summary>
        internal static string KimlikTeslimJsonu(string installId, string apiKey, string fingerprint, string baseUrl)
            => JsonConvert.SerializeObject(new
            {
                komut = "SIEM_CREDENTIALS_SET",
                installId = installId?.Trim(),
                apiKey = apiKey?.Trim(),
                fingerprint,
                baseUrl
            });

        /// <summary>
        /// SIEM_STATUS → rescan_sahibi (hata/eski servis/ölü pipe → false = hafif tarama yolu).
        /// </summary>
        public static bool ServisRescanSahibiMi()
        {
            // A blank, unparsable or failing reply means false, so the caller takes the light scan
            // path.
            try { return RescanSahibiCoz(KorumaServisiIstemci.GonderJson("{\"komut\":\"SIEM_STATUS\"}")); }
            catch { return false; }
        }

        /// <summary>
        /// SIEM_STATUS → ag_durum_sahibi (hata/eski servis/pipe yok → false: uygulama yerel izleme destegine döner).
        /// </summary>
        public static bool ServisAgDurumSahibiMi()
        {
            try { return AgDurumSahibiCoz(KorumaServisiIstemci.GonderJson("{\"komut\":\"SIEM_STATUS\"}")); }
            catch { return false; }
        }

        /// <summary>
        /// Gives true only when the top-level "ok" is true and "veri.ag_durum_sahibi" is true. For
        /// example {"ok":true,"veri":{}} gives false.
        /// </summary>
        internal static bool AgDurumSahibiCoz(string yanit)
        {
            if (string.IsNullOrWhiteSpace(yanit)) return false;
            try
            {
                // A non-JSON reply throws here and becomes false.
                JObject o = JObject.Parse(yanit);
                return (o.Value<bool?>("ok") ?? false)
                    && (o["veri"]?.Value<bool?>("ag_durum_sahibi") ?? false);
            }
            catch { return false; }
        }

        /// <summary>
        /// Same rule as AgDurumSahibiCoz but reads "veri.rescan_sahibi", and it can be tested
        /// without a running service.
        /// </summary>
        internal static bool RescanSahibiCoz(string yanit)
        {
            if (string.IsNullOrWhiteSpace(yanit)) return false;
            try
            {
                JObject o = JObject.Parse(yanit);
                return (o.Value<bool?>("ok") ?? false)
                    && (o["veri"]?.Value<bool?>("rescan_sahibi") ?? false);
            }
            catch { return false; }
        }

        /// <summary>
        /// Same SIEM_STATUS pattern, reading "veri.aktif"; each call sends a fresh request.
        /// </summary>
        public static bool ServisYukleyicisiAktifMi()
        {
            try
            {
                string yanit = KorumaServisiIstemci.GonderJson("{\"komut\":\"SIEM_STATUS\"}");
                if (string.IsNullOrWhiteSpace(yanit)) return false;
                JObject o = JObject.Parse(yanit);
                return (o.Value<bool?>("ok") ?? false)
                       && (o["veri"]?.Value<bool?>("aktif") ?? false);
            }
            catch { return false; }
        }

        // --- Lisans bitişi ---------------------------------------------------
        //
        // Lisans bitince servisteki SIEM kimliği silinir ve EnsureEnrolledAsync yeniden enroll etmez.
        // Lisans, "expired" durumunda ya da bitiş tarihi geçmişse dolmuş sayılır.
        public static bool LisansSuresiDolduMu()
        {
            try
            {
                // No cached license gives null status and null date, which count as not expired.
                // An exception also gives false, so an unreadable license never blocks enrollment.
                WordPressLicenseService.LicenseInfo lisans = WordPressLicenseService.Instance.GetCachedLicense();
                return LisansSuresiDolduMu(lisans?.Status, lisans?.ExpirationDate, DateTime.Now);
            }
            catch { return false; }
        }

        internal static bool LisansSuresiDolduMu(string status, DateTime? bitis, DateTime simdi)
        {
            // Matches any case and spacing, so " Expired " counts as expired.
            if (string.Equals((status ?? string.Empty).Trim(), "expired", StringComparison.OrdinalIgnoreCase))
                return true;
            // The comparison is strict: an expiry equal to now is still valid, and one a second
            // earlier is expired.
            return bitis.HasValue && bitis.Value < simdi;
        }

        /// <summary>
        /// Enroll istek govdesi: anahtar yoksa veya TRIAL- ile başlıyorsa trial, aksi halde lisans anahtarıyla;
        /// parmak izi ve cihaz adı eklenir.
        /// </summary>
        internal static string EnrollGovdesi(string licenseKey, string fingerprint, string deviceName)
        {
            // Examples: "" or "trial-x1" gives {"trial":true,"fingerprint":…,"deviceName":…},
            // while "ABC" gives {"licenseKey":"ABC",…}.
            string anahtar = (licenseKey ?? string.Empty).Trim();
            return anahtar.Length == 0 || anahtar.StartsWith("TRIAL-", StringComparison.OrdinalIgnoreCase)
                ? JsonConvert.SerializeObject(new { trial = true, fingerprint, deviceName })
                : JsonConvert.SerializeObject(new { licenseKey = anahtar, fingerprint, deviceName });
        }

        /// <summary>
        /// Ardışık enroll hatalarında üstel geri çekilme: 15 dakikadan başlar, her hatada ikiye katlanır, en fazla 360 dakika.
        /// </summary>
        internal static TimeSpan EnrollGeriCekilme(int ardisik)
        {
            // Zero or negative failures means no wait.
            if (ardisik <= 0) return TimeSpan.Zero;
            double dakika = 15;
            // Doubles once for each failure after the first: 1 gives 15, 2 gives 30, 3 gives 60, 4
            // gives 120, 5 gives 240. At 6 the value reaches 480 and the loop stops, and Min caps
            // it at 360. The loop ends once 360 is reached, so a huge count cannot overflow.
            for (int i = 1; i < ardisik && dakika < 360; i++) dakika *= 2;
            return TimeSpan.FromMinutes(Math.Min(dakika, 360.0));
        }

        /// <summary>
        /// Clears the backoff so the next EnsureEnrolledAsync call may try at once.
        /// </summary>
        public static void EnrollGeriCekilmeSifirla()
        {
            lock (EnrollGeriCekilmeKilit)
            {
                _enrollArdisikHata = 0;
                _enrollSonrakiUtc = DateTime.MinValue;
            }
        }
        public static async Task<bool> EnsureEnrolledAsync()
        {
            // With telemetry off, it returns false even if credentials are stored.
            if (!SiemTelemetriAyari.KayitliAyarAcik()) return false;
            if (HasCredentials()) return true;
            lock (EnrollGeriCekilmeKilit)
            {
                // Still inside the backoff window, so this call returns without contacting the
                // cloud.
                if (DateTime.UtcNow < _enrollSonrakiUtc) return false;
            }
            bool sonuc = await EnsureEnrolledCoreAsync().ConfigureAwait(false);
            lock (EnrollGeriCekilmeKilit)
            {
                // Credentials may have been stored by a concurrent caller even when this attempt
                // failed. That still counts as success and clears the backoff.
                if (sonuc || HasCredentials())
                {
                    _enrollArdisikHata = 0;
                    _enrollSonrakiUtc = DateTime.MinValue;
                    return true;
                }
                // Each failure lengthens the next wait, using the steps traced in
                // EnrollGeriCekilme.
                _enrollArdisikHata++;
                TimeSpan bekleme = EnrollGeriCekilme(_enrollArdisikHata);
                _enrollSonrakiUtc = DateTime.UtcNow + bekleme;
                LoggingService.LogDebug("SIEM enroll basarisiz; sonraki deneme " + (int)bekleme.TotalMinutes + " dk sonra", "SiemCloud");
            }
            return false;
        }

        private static async Task<bool> EnsureEnrolledCoreAsync()
        {
            // Quick check before waiting on the semaphore.
            if (HasCredentials()) return true;
            await EnrollGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again inside the gate, because a caller that held it may have just
                // enrolled.
                if (HasCredentials()) return true;
                // An expired license never re-enrolls, which matches the credential clearing in
                // ServiseKimlikTeslimEt.
                if (LisansSuresiDolduMu()) return false;

                string license = null;
                try
                {
                    WordPressLicenseService.LicenseInfo info =
                        WordPressLicenseService.Instance.GetCachedLicense() ?? WordPressLicenseService.Instance.GetCurrentLicense();
                    license = info?.LicenseKey;
                    // Trial keys are dropped so that the vault key below is tried next. If that is
                    // also missing, EnrollGovdesi sends a trial body.
                    if (!string.IsNullOrWhiteSpace(license) && license.StartsWith("TRIAL-", StringComparison.OrdinalIgnoreCase))
                        license = null;
                }
                catch { /* trial veya lisans yok */ }

                // Lisans anahtarı yoksa kasadaki enroll anahtarı denenir.
                if (string.IsNullOrWhiteSpace(license))
                {
                    license = SecretVaultService.Resolve(
                        "SiemEnrollLicenseKey", "SiemEnrollLicenseKey", null);
                }

                try
                {
                    string fingerprint = LicenseEntitlementService.GetStableDeviceFingerprint();
                    string govde = EnrollGovdesi(license, fingerprint, Environment.MachineName);
                    HttpResponseMessage response = await EnrollClient
                        .PostAsync(SiemCloudEndpoints.EnrollUrl(), new StringContent(govde, Encoding.UTF8, "application/json"))
                        .ConfigureAwait(false);
                    using (response)
                    {
                        // The body is read before the status check, but a failed status uses only
                        // the status code.
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            LoggingService.LogWarning("SIEM enroll başarısız: " + (int)response.StatusCode, "SiemCloud");
                            return false;
                    }
                        JObject obj = JObject.Parse(body);
                        if (!(obj.Value<bool?>("ok") ?? false)) return false;
                        // Accepts camelCase or snake_case field names in the reply.
                        string installId = obj.Value<string>("installationId") ?? obj.Value<string>("installation_id");
                        string apiKey = obj.Value<string>("apiKey") ?? obj.Value<string>("api_key");
                        // The server reports an existing install without issuing a key, so nothing
                        // is stored and the failure counts toward backoff.
                        if (obj.Value<bool?>("rotationRequired") == true && string.IsNullOrWhiteSpace(apiKey))
                        {
                            LoggingService.LogWarning("SIEM enroll: bu lisans icin kurulum zaten var ve anahtar yeniden verilmiyor. Yeni anahtari SIEM konsolundan \"anahtari yenile\" ile uretin.", "SiemCloud");
                            return false;
                        }
                        if (string.IsNullOrWhiteSpace(installId) || string.IsNullOrWhiteSpace(apiKey)) return false;
                        // Values are stored trimmed, so HasCredentials becomes true for later
                        // callers in EnsureEnrolledAsync and in the re-check above.
                        SecretVaultService.Set("CloudSiemInstallId", installId.Trim());
                        SecretVaultService.Set("CloudSiemApiKey", apiKey.Trim());
                        LoggingService.LogInfo("SIEM enroll OK — panelli tenant kimliği saklandı", "SiemCloud");
                        // Yeni kimlik koruma servisine de teslim edilir.
                        ServiseKimlikTeslimEt();
                        // Returns true even when handing the identity to the service failed,
                        // because the cloud credentials are already stored.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("SIEM enroll atlandı: " + ex.Message, "SiemCloud");
                    return false;
                }
            }
            finally
            {
                // Released on every path, including early returns and caught exceptions, so a
                // failed attempt cannot block later enrolls.
                EnrollGate.Release();
            }
        }
    }
}
