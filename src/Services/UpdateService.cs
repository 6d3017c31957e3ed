/*
 * Checks for, downloads and applies application and definition updates, and reports progress and
 * results through the UpdateProgress and UpdateCompleted events. CheckForUpdatesAsync first uses a
 * release published by the license service or a notice pending in SunucuGuncellemeBildirimi, and
 * only then falls back to the local update_info.json when an update source is configured.
 * UpdateApplicationAsync downloads the installer over HTTPS into an ACL-restricted folder and
 * compares its SHA-256 with the advertised digest. It then checks the signature, certificate pin,
 * version and publisher before starting the installer. UpdateVirusDefinitionsAsync sends a command
 * to the protection service, polls while the service reports the job as running, then saves a
 * local record with addresses and digests cleared. SunucuGuncellemeBildirimi keeps process-wide
 * static state that heartbeat replies fill, and guards it with one lock.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SolleTec.Base;
using SolleTec.Localization;

namespace SolleTec.Services
{
    /// <summary>
    /// Holds no long-lived resources: it keeps only the local record path, and each download
    /// creates and disposes its own HttpClient.
    /// </summary>
    public class UpdateService : IDisposable
    {
        /// <summary>
        /// Shape of the optional JSON config read by GuncellemeHazirMi; a missing
        /// "guncelleme_etkin" key deserializes to false, which disables the check.
        /// </summary>
        private sealed class GuncellemeAyarlar
        {
            [JsonProperty("guncelleme_etkin")]
            public bool GuncellemeEtkin { get; set; }

            [JsonProperty("guncelleme_kaynaklar")]
            public List<string> GuncellemeKaynaklar { get; set; }
        }

        /// <summary>
        /// Combined with the CommonApplicationData product folder in GetConfigPath.
        /// </summary>
        private const string ConfigFileName = "peldano_config.json";

        /// <summary>
        /// Resolved once in the constructor; LoadLocalUpdateInfo reads this file and
        /// SaveLocalUpdateInfoAsync overwrites it.
        /// </summary>
        private readonly string _updateInfoPath;

        /// <summary>
        /// İndirilen paketin boyut üst sınırı (512 MB).
        /// </summary>
        internal const long PaketUstSiniri = 536870912L;

        /// <summary>
        /// İndirilen kurulum paketinin kabul edilen yaprak sertifika parmak izleri.
        /// </summary>
        private static readonly string[] PeldanoYaprakParmakIzleri =
        {
            "9177EF7FF7889A9FF27D2CCDB80FEA63BE72EA49"
        };

        /// <summary>
        /// Parmak izi eşleşmediğinde imzalayan sertifikanın yayıncı (Issuer) adında
        /// aranan ifade.
        /// </summary>
        private const string PeldanoOzelCaAdi = "solletec yazilim imzalama";

        /// <summary>
        /// Raised on the caller's context, because the awaits before each raise use
        /// ConfigureAwait(true). Progress values here are percentages: 0, 10 or 100.
        /// </summary>
        public event EventHandler<UpdateProgressEventArgs> UpdateProgress;
        /// <summary>
        /// Every return path of UpdateVirusDefinitionsAsync and UpdateApplicationAsync raises this
        /// before returning; CheckForUpdatesAsync never raises it.
        /// </summary>
        public event EventHandler<UpdateCompletedEventArgs> UpdateCompleted;

        public UpdateService()
        {
            _updateInfoPath = AppPaths.ResolveDataFilePath("update_info.json");
        }

        /// <summary>
        /// Precedence: a newer release from the license service (only when sunucuyaSor is true),
        /// then the pending heartbeat notice, then the local record. Returns null when no source is
        /// configured or on any exception, so callers cannot tell those two cases apart.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdatesAsync(bool sunucuyaSor = true)
        {
            try
            {
                LoggingService.LogInfo(sunucuyaSor
                    ? "Update check requested"
                    : "Update check (sunucu bildirimi, istek yok)", "UpdateService");

                // sunucuyaSor=false iken panele istek atılmaz; yalnız bekleyen
                // sunucu bildirimine bakılır.
                var sunucuBildirimi = (sunucuyaSor
                    ? await TryFetchPublishedReleaseAsync().ConfigureAwait(true)
                    : null) ?? SunucuGuncellemeBildirimi.Bekleyen;
                // A server notice is returned as is, without consulting the update source
                // configuration or the local file.
                if (sunucuBildirimi != null)
                {
                    return sunucuBildirimi;
                }

                // Bir kaynak tanımlı değilse güncelleme kontrolü atlanır.
                if (!GuncellemeHazirMi())
                {
                    LoggingService.LogInfo("Guncelleme kaynagi yok, kontrol atlandi", "UpdateService");
                    return null;
                }

                var localInfo = LoadLocalUpdateInfo();
                // A missing file and an unreadable one both arrive here as null; the default
                // object is returned but not saved.
                if (localInfo == null)
                {
                    LoggingService.LogInfo("Yerel update_info.json yok; ilk tanim guncellemesi yapilacak", "UpdateService");
                    return new UpdateInfo
                    {
                        HasUpdates = false,
                        UpdateStatus = Localizer.Get("UpdateStatusUpToDate"),
                        ReleaseNotes = Localizer.Get("UpdateReleaseNotesDefault")
                    };
                }

                // Blank fields are filled with localized defaults in memory only; the file on disk
                // keeps its original values.
                if (string.IsNullOrWhiteSpace(localInfo.UpdateStatus))
                {
                    localInfo.UpdateStatus = Localizer.Get("UpdateStatusUpToDate");
                }

                if (string.IsNullOrWhiteSpace(localInfo.ReleaseNotes))
                {
                    localInfo.ReleaseNotes = Localizer.Get("UpdateReleaseNotesDefault");
                }

                return localInfo;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error checking for updates", "UpdateService", ex);
                return null;
            }
        }

        /// <summary>
        /// Servis güncellemenin sürdüğünü bildiriyorsa 2 saniyede bir durumu yoklar.
        /// 15 dakika içinde sonuç gelmezse son yanıtla döner.
        /// </summary>
        private static async Task<string> PollUpdateDbAsync(string firstResponse)
        {
            // A first reply that is not "in progress", including an empty or malformed one, is
            // returned without any polling.
            if (!IsUpdateInProgress(firstResponse))
            {
                return firstResponse;
            }

            // With a 2-second delay before each status request, the 15-minute window allows at
            // most about 450 polls, and fewer when each request takes time.
            var deadline = DateTime.UtcNow.AddMinutes(15);
            var lastResponse = firstResponse;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000).ConfigureAwait(true);
                // Senkron IPC çağrısı arka iş parçacığında yapılır
                lastResponse = await Task.Run(() =>
                    KorumaServisiIstemci.GonderJson("{\"komut\":\"UPDATE_DB_STATUS\"}")).ConfigureAwait(true);
                if (!IsUpdateInProgress(lastResponse))
                {
                    return lastResponse;
                }
            }

            // On timeout the last reply still says the job is running; the caller parses it like
            // any other reply.
            LoggingService.LogWarning("UPDATE_DB 15 dakika icinde tamamlanmadi; yoklama birakildi", "UpdateService");
            return lastResponse;
        }

        /// <summary>
        /// True only when veri.durum equals "baslatildi" or "devam_ediyor", ignoring case; for
        /// example {"veri":{"durum":"DEVAM_EDIYOR"}} gives true. Empty, non-object or unparseable
        /// JSON gives false, which ends polling.
        /// </summary>
        private static bool IsUpdateInProgress(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                var veri = root["veri"];
                var durum = veri?["durum"]?.ToString();
                return string.Equals(durum, "baslatildi", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(durum, "devam_ediyor", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flow: raise 0% progress, send UPDATE_DB off the UI thread, poll until the job leaves the
        /// running state, parse the reply, then record success locally. A failure reply, a reported
        /// error or an exception each raise UpdateCompleted(false) and return false.
        /// </summary>
        public async Task<bool> UpdateVirusDefinitionsAsync(UpdateInfo updateInfo)
        {
            try
            {
                LoggingService.LogInfo("Definition update started", "UpdateService");
                UpdateProgress?.Invoke(this, new UpdateProgressEventArgs(0, Localizer.Get("UpdateStatusDownloading")));

                // IPC çağrısı senkron olduğundan arayüzü dondurmamak için arka planda yapılır
                var responseJson = await Task.Run(() =>
                    KorumaServisiIstemci.GonderJsonLong("{\"komut\":\"UPDATE_DB\"}", 15000))
                    .ConfigureAwait(true);
                // Servis güncellemeyi sürdürüyorsa sonuç gelene kadar yoklanır.
                responseJson = await PollUpdateDbAsync(responseJson).ConfigureAwait(true);
                // The reply is read as an envelope with an Ok flag and a Veri report; a missing
                // envelope, Ok false or a missing report all count as failure.
                var response = JsonConvert.DeserializeObject<IpcResponse<SolleTec.Native.NativeScanReport>>(responseJson);

                if (response == null || !response.Ok || response.Veri == null)
                {
                    var message = Localizer.Get("UpdateStatusFailed");
                    LoggingService.LogWarning("Definition update failed: " + message, "UpdateService");
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, message));
                    return false;
                }

                // The service's own error text is preferred; if it is blank, the generic localized
                // failure message is used.
                if (response.Veri.Hata != null)
                {
                    var message = string.IsNullOrWhiteSpace(response.Veri.Hata.Aciklama)
                        ? Localizer.Get("UpdateStatusFailed")
                        : response.Veri.Hata.Aciklama;
                    LoggingService.LogWarning("Definition update failed: " + message, "UpdateService");
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, message));
                    return false;
                }

                UpdateProgress?.Invoke(this, new UpdateProgressEventArgs(100, Localizer.Get("UpdateStatusDownloaded")));

                // A passed-in object is modified in place, and a null one is replaced by a new
                // record. ReleaseDate uses local time here, whereas the published and heartbeat
                // notices use UtcNow.
                var info = updateInfo ?? new UpdateInfo();
                info.ReleaseDate = DateTime.Now;
                info.ApplicationVersion = GetCurrentApplicationVersion();
                info.UpdateStatus = Localizer.Get("UpdateStatusUpToDate");
                info.HasUpdates = false;

                // Clearing ApplicationUrl and ApplicationChecksum also affects the caller's
                // instance. After this, passing that same instance to UpdateApplicationAsync is
                // refused by its URL and checksum check.
                SanitizeUpdateInfo(info);
                // SaveLocalUpdateInfoAsync logs and swallows write errors, so the method still
                // reports success when the file could not be saved.
                await SaveLocalUpdateInfoAsync(info);

                UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(true, Localizer.Get("UpdateDefinitionsUpdatedMessage")));
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error updating definitions", "UpdateService", ex);
                UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Order: validate URL and digest, prepare the locked folder, download, open the file
        /// read-only, hash, verify the signature, then launch. From hashing until the finally block
        /// the file stays open with FileShare.Read, so no writer can change it between verification
        /// and Process.Start.
        /// </summary>
        public async Task<bool> UpdateApplicationAsync(UpdateInfo updateInfo)
        {
            // Both locals are declared outside the try so the failure branches and the finally
            // block can delete the file and release the handle.
            string indirilenDosya = null;
            FileStream indirmeAkisi = null;
            try
            {
                // HTTPS adresi ve SHA-256 olmadan hiçbir paket indirilmez.
                if (updateInfo == null
                    || string.IsNullOrWhiteSpace(updateInfo.ApplicationUrl)
                    || string.IsNullOrWhiteSpace(updateInfo.ApplicationChecksum))
                {
                    LoggingService.LogWarning("Uygulama paketi icin HTTPS adresi ve SHA-256 gerekli", "UpdateService");
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, "Uygulama paketi icin HTTPS adresi ve SHA-256 gerekli"));
                    return false;
                }

                // Only the first address is checked here; PaketiIndirAsync checks the scheme again
                // after redirects.
                if (!updateInfo.ApplicationUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    LoggingService.LogWarning("Uygulama paketi yalnizca HTTPS adresinden indirilir", "UpdateService");
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, "Uygulama paketi yalnizca HTTPS adresinden indirilir"));
                    return false;
                }

                UpdateProgress?.Invoke(this, new UpdateProgressEventArgs(10, Localizer.Get("UpdateStatusDownloading")));

                // Kurulum dosyası TEMP'e değil ACL'li bir klasöre iner.
                var guvenliDizin = GuvenliGuncellemeDizini();
                if (guvenliDizin == null)
                {
                    LoggingService.LogWarning("Guvenli guncelleme klasoru hazirlanamadi", "UpdateService");
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, "Guvenli guncelleme klasoru hazirlanamadi"));
                    return false;
                }
                // The "N" format gives 32 hex digits with no dashes, so every attempt uses a fresh
                // file name. PaketiIndirAsync opens it with CreateNew and would throw if the name
                // already existed.
                indirilenDosya = Path.Combine(guvenliDizin, "PeldanoSetup-" + Guid.NewGuid().ToString("N") + ".exe");

                // On false the partial file may remain, so it is deleted here; deletion errors are
                // ignored.
                if (!await PaketiIndirAsync(updateInfo.ApplicationUrl, indirilenDosya).ConfigureAwait(true))
                {
                    LoggingService.LogWarning("Uygulama paketi indirilemedi ya da boyut siniri asildi", "UpdateService");
                    try { File.Delete(indirilenDosya); } catch { }
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, "Uygulama paketi indirilemedi ya da boyut siniri asildi"));
                    return false;
                }

                // Dosya doğrulama ve başlatma boyunca yazmaya kapalı tutulur.
                indirmeAkisi = new FileStream(indirilenDosya, FileMode.Open, FileAccess.Read, FileShare.Read);
                // BitConverter yields "AB-01-..." for the bytes 0xAB, 0x01; removing dashes gives
                // "AB01...", 64 hex digits for SHA-256. The expected digest is trimmed and
                // compared ignoring case.
                var hash = string.Empty;
                using (var sha = SHA256.Create())
                {
                    // Hashing starts at position 0 because the stream was just opened, and reads
                    // through the same handle that blocks writers.
                    hash = BitConverter.ToString(sha.ComputeHash(indirmeAkisi)).Replace("-", string.Empty);
                }

                if (!hash.Equals(updateInfo.ApplicationChecksum.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    LoggingService.LogWarning("Uygulama paketi SHA-256 uyusmadi, dosya silindi", "UpdateService");
                    // The read handle is closed first because the share mode does not allow
                    // deletion while the file is open.
                    indirmeAkisi.Dispose();
                    indirmeAkisi = null;
                    try { File.Delete(indirilenDosya); } catch { }
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, "Uygulama paketi SHA-256 uyusmadi, dosya silindi"));
                    return false;
                }

                // İmza: güvenilir Authenticode zinciri, sertifika pini, yayıncı ve
                // kurulu sürümden yeni paket sürümü birlikte aranır.
                if (!GuncellemePaketiImzasiGecerliMi(indirilenDosya, out string imzaHatasi))
                {
                    var redMesaji = "Uygulama paketi imza dogrulamasi basarisiz: " + imzaHatasi;
                    LoggingService.LogWarning(redMesaji, "UpdateService");
                    indirmeAkisi.Dispose();
                    indirmeAkisi = null;
                    try { File.Delete(indirilenDosya); } catch { }
                    UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, redMesaji));
                    return false;
                }

                UpdateProgress?.Invoke(this, new UpdateProgressEventArgs(100, Localizer.Get("UpdateStatusDownloaded")));

                // The installer starts while the read handle is still held; FileShare.Read lets it
                // open its own file for reading. The handle is released in finally.
                Process.Start(new ProcessStartInfo(indirilenDosya) { UseShellExecute = true });
                UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(true, "Kurulum paketi dogrulandi ve baslatildi"));
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Application update failed", "UpdateService", ex);
                UpdateCompleted?.Invoke(this, new UpdateCompletedEventArgs(false, ex.Message));
                return false;
            }
            finally
            {
                // Releases the handle on every path, including after a successful launch.
                try { indirmeAkisi?.Dispose(); }
                catch { }
            }
        }

        /// <summary>
        /// Inclusive range: 536870912 bytes passes, 536870913 fails, and any negative count fails.
        /// </summary>
        internal static bool PaketBoyutuKabulMu(long bayt)
        {
            return bayt >= 0 && bayt <= PaketUstSiniri;
        }

        /// <summary>
        /// Paketi akış olarak indirir; en fazla 3 yönlendirme izlenir, son adres
        /// HTTPS olmalıdır ve boyut üst sınırı hem başlıkta hem okunurken denetlenir.
        /// </summary>
        private static async Task<bool> PaketiIndirAsync(string url, string hedef)
        {
            // A fourth redirect makes the request fail, and the exception propagates to the
            // caller's catch.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 })
            using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) })
            using (var yanit = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!yanit.IsSuccessStatusCode)
                {
                    return false;
                }

                // After automatic redirects, RequestMessage.RequestUri holds the last address
                // requested, so a hop from HTTPS to HTTP is rejected here.
                var sonAdres = yanit.RequestMessage?.RequestUri;
                if (sonAdres == null || !string.Equals(sonAdres.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // A missing Content-Length reads as 0 and passes; in that case only the running
                // count in the copy loop enforces the limit.
                if (!PaketBoyutuKabulMu(yanit.Content.Headers.ContentLength.GetValueOrDefault()))
                {
                    return false;
                }

                using (var kaynak = await yanit.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var cikis = new FileStream(hedef, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // 81920 bytes per read; the size check runs before each chunk is written.
                    var tampon = new byte[81920];
                    long toplam = 0;
                    int okunan;
                    // For example, if 536800000 bytes are already written and a full 81920-byte
                    // chunk arrives, the total becomes 536881920, which is over the limit. The
                    // method returns false without writing that chunk.
                    while ((okunan = await kaynak.ReadAsync(tampon, 0, tampon.Length).ConfigureAwait(false)) > 0)
                    {
                        toplam += okunan;
                        if (!PaketBoyutuKabulMu(toplam))
                        {
                            return false;
                        }
                        await cikis.WriteAsync(tampon, 0, okunan).ConfigureAwait(false);
                    }
                    // An empty body counts as a failed download even with a success status.
                    return toplam > 0;
                }
            }
        }

        /// <summary>
        /// Yalnız SYSTEM ve Yöneticiler'in erişebildiği güncelleme klasörünü hazırlar.
        /// ACL uygulanamazsa null döner; çağıran işlemi reddeder.
        /// </summary>
        private static string GuvenliGuncellemeDizini()
        {
            // CreateDirectory does nothing if the folder exists, and the ACL is reapplied on every
            // call. Protection without preserving inheritance drops inherited entries, leaving
            // full control for SYSTEM and Administrators only. The container and object inherit
            // flags pass that control down to the files inside. Setting the owner and applying the
            // ACL need administrative rights; without them the exception path returns null.
            try
            {
                var cekirdek = System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.CommonApplicationData);
                var kokDizin = Path.Combine(cekirdek, "Peldano", "Updates");
                Directory.CreateDirectory(kokDizin);
                var erisim = new DirectorySecurity();
                erisim.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                var mirasBayraklari = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                foreach (var yetkili in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                {
                    erisim.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(yetkili, null),
                        FileSystemRights.FullControl,
                        mirasBayraklari,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                }
                erisim.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                new DirectoryInfo(kokDizin).SetAccessControl(erisim);
                return kokDizin;
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Guncelleme klasoru kilitlenemedi: " + ex.Message, "UpdateService");
                return null;
            }
        }

        /// <summary>
        /// Paket için geçerli Authenticode zinciri, sertifika pini, kurulu sürümden
        /// yeni dosya sürümü ve çalışan uygulamayla aynı yayıncı aranır.
        /// </summary>
        internal static bool GuncellemePaketiImzasiGecerliMi(string path, out string hata)
        {
            // Checks run in order: trusted Authenticode chain, certificate pin, file version newer
            // than installed, then publisher. Each failing check sets hata and returns false; an
            // exception also returns false with its message.
            hata = null;
            try
            {
                if (!TrustedSoftwareGuard.IsAuthenticodeTrusted(path))
                {
                    hata = "imza yok veya zincir guvenilir degil";
                    return false;
                }

                if (!PeldanoSertifikasiMi(path))
                {
                    hata = "imzalayan sertifika Peldano'a ait degil (pin uyusmadi)";
                    return false;
                }

                // A null or unparseable FileVersion makes KuruluOlandanYeniMi return false, so
                // unversioned packages are rejected.
                var versionInfo = FileVersionInfo.GetVersionInfo(path);
                string paketSurumu = versionInfo.FileVersion;
                if (!SunucuGuncellemeBildirimi.KuruluOlandanYeniMi(paketSurumu))
                {
                    hata = "paket surumu (" + (paketSurumu ?? "?") + ") kurulu surumden yeni degil";
                    return false;
                }

                string paketYayinci = TrustedSoftwareGuard.NormalizePublisher(TrustedSoftwareGuard.TryGetPublisherName(path));
                if (string.IsNullOrEmpty(paketYayinci))
                {
                    hata = "yayinci adi okunamadi";
                    return false;
                }

                string calisanYayinci = string.Empty;
                try
                {
                    // GetEntryAssembly can be null in some hosts. That case, and any exception
                    // while reading the running publisher, leaves calisanYayinci empty and
                    // switches to the substring rule below.
                    var calisanEntry = Assembly.GetEntryAssembly()?.Location;
                    if (!string.IsNullOrEmpty(calisanEntry))
                    {
                        calisanYayinci = TrustedSoftwareGuard.NormalizePublisher(TrustedSoftwareGuard.TryGetPublisherName(calisanEntry));
                    }
                }
                catch { }

                // Çalışan yayıncı biliniyorsa birebir eşleşme aranır; bilinmiyorsa
                // "peldano" geçmeyen hiçbir yayıncı kabul edilmez.
                if (!string.IsNullOrEmpty(calisanYayinci))
                {
                    // Ordinal comparison after both names pass through the same NormalizePublisher
                    // call.
                    if (!string.Equals(paketYayinci, calisanYayinci, StringComparison.Ordinal))
                    {
                        hata = "yayinci uyusmadi: paket='" + paketYayinci + "' beklenen='" + calisanYayinci + "'";
                        return false;
                    }
                }
                else if (paketYayinci.IndexOf("peldano", StringComparison.Ordinal) < 0)
                {
                    hata = "yayinci Peldano degil: '" + paketYayinci + "'";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                hata = ex.Message;
                return false;
            }
        }

        /// <summary>Parmak izi ya da yayıncı adı eşleşmesi (bkz. PeldanoOzelCaAdi).</summary>
        internal static bool PeldanoSertifikasiMi(string path)
        {
            // CreateFromSignedFile throws for a file without an embedded signature; the catch
            // turns that into false.
            try
            {
                using (var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path)))
                {
                    // The pinned thumbprints are compared ignoring case, so a lowercase hex
                    // thumbprint also matches.
                    foreach (var parmakIzi in PeldanoYaprakParmakIzleri)
                    {
                        if (string.Equals(cert.Thumbprint, parmakIzi, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    // The issuer is lowercased with the invariant culture before an ordinal
                    // search. PeldanoOzelCaAdi must therefore stay all lowercase to match.
                    string caAdi = (cert.Issuer ?? string.Empty).ToLowerInvariant();
                    return caAdi.IndexOf(PeldanoOzelCaAdi, StringComparison.Ordinal) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public entry for callers that need to know whether a definition update can be attempted.
        /// </summary>
        public bool TanimGuncellemesiYapilandirildiMi()
        {
            return GuncellemeHazirMi();
        }

        /// <summary>
        /// If the config file is missing, empty or deserializes to null, the result comes from the
        /// source file. If guncelleme_etkin is false the result is false, even when the source file
        /// has entries. A non-empty guncelleme_kaynaklar list gives true without inspecting its
        /// items. For example {"guncelleme_etkin":true,"guncelleme_kaynaklar":[]} falls through to
        /// KaynakDosyasiHazirMi. Read or parse errors also fall back to the source file.
        /// </summary>
        private bool GuncellemeHazirMi()
        {
            try
            {
                string yol = GetConfigPath();
                if (!File.Exists(yol))
                {
                    return KaynakDosyasiHazirMi();
                }
                var json = File.ReadAllText(yol);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return KaynakDosyasiHazirMi();
                }
                var ayarlar = JsonConvert.DeserializeObject<GuncellemeAyarlar>(json);
                if (ayarlar == null)
                {
                    return KaynakDosyasiHazirMi();
                }
                if (!ayarlar.GuncellemeEtkin)
                {
                    return false;
                }

                if (ayarlar.GuncellemeKaynaklar != null && ayarlar.GuncellemeKaynaklar.Count > 0)
                {
                    return true;
                }

                return KaynakDosyasiHazirMi();
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Update config read failed: " + ex.Message, "UpdateService");
                return KaynakDosyasiHazirMi();
            }
        }

        /// <summary>
        /// %ProgramData%\Peldano\db\kaynaklar.txt içinde boş olmayan ve "#" ile
        /// başlamayan en az bir satır varsa güncelleme kaynağı hazır sayılır.
        /// </summary>
        private bool KaynakDosyasiHazirMi()
        {
            // Lines are trimmed before the "#" test, so "   # note" counts as a comment. ReadLines
            // is lazy, so reading stops at the first usable line. Read errors are logged and give
            // false.
            try
            {
                string yol = System.IO.Path.Combine(
                    System.IO.Path.Combine(
                        System.Environment.GetFolderPath(
                            System.Environment.SpecialFolder.CommonApplicationData),
                        "Peldano"),
                    "db",
                    "kaynaklar.txt");
                if (!File.Exists(yol))
                {
                    return false;
                }

                foreach (var satir in File.ReadLines(yol))
                {
                    string normal = satir?.Trim();
                    if (!string.IsNullOrWhiteSpace(normal) && !normal.StartsWith("#"))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Update source file read failed: " + ex.Message, "UpdateService");
            }

            return false;
        }

        private string GetConfigPath()
        {
            // Same CommonApplicationData product folder that KaynakDosyasiHazirMi and
            // GuvenliGuncellemeDizini use.
            string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string configDirectory = Path.Combine(commonApplicationData, "Peldano");
            return Path.Combine(configDirectory, ConfigFileName);
        }

        /// <summary>
        /// Panelden yayımlanmış son uygulama sürümünü sorar; yalnız HTTPS adresi,
        /// SHA-256 ve kurulu sürümden yeni bir sürüm bildirildiğinde sonuç döner.
        /// </summary>
        private async Task<UpdateInfo> TryFetchPublishedReleaseAsync()
        {
            // Asks for the "stable" channel and sends the three-part installed version. Any
            // rejection or exception returns null, which lets CheckForUpdatesAsync fall back to
            // the pending heartbeat notice.
            try
            {
                string kurulu = GetCurrentApplicationVersion();
                var yanit = await WordPressLicenseService.Instance
                    .CheckAppUpdateAsync(kurulu, "stable")
                    .ConfigureAwait(true);

                if (yanit == null ||
                    !yanit.Ok ||
                    !yanit.GuncellemeVar)
                {
                    return null;
                }

                // Rejected replies are logged but not otherwise reported, so a misconfigured
                // release looks the same as having no update.
                if (string.IsNullOrWhiteSpace(yanit.Url) ||
                    string.IsNullOrWhiteSpace(yanit.Sha256) ||
                    !yanit.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    LoggingService.LogWarning("Panel guncelleme_var=true dondu ama url/sha256 eksik/https degil; yok sayildi.", "UpdateService");
                    return null;
                }

                // Version compared with all four parts of this assembly's version; see
                // KuruluOlandanYeniMi for how missing parts are padded.
                if (!SunucuGuncellemeBildirimi.KuruluOlandanYeniMi(yanit.Surum))
                {
                    LoggingService.LogWarning("Panel kurulu surumden yeni olmayan bir surum bildirdi (" + yanit.Surum + "); yok sayildi.", "UpdateService");
                    return null;
                }

                return new UpdateInfo
                {
                    ApplicationVersion = yanit.Surum,
                    ApplicationUrl = yanit.Url,
                    ApplicationChecksum = yanit.Sha256.Trim(),
                    HasUpdates = true,
                    ReleaseNotes = yanit.Notlar,
                    ReleaseDate = DateTime.UtcNow,
                    UpdateStatus = "Yeni surum hazir"
                };
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Surum kaydi sorgulanamadi: " + ex.Message, "UpdateService");
                return null;
            }
        }

        private string GetCurrentApplicationVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// Clears only the addresses and digests; version, notes, dates and status are kept. A null
        /// argument is ignored.
        /// </summary>
        private void SanitizeUpdateInfo(UpdateInfo updateInfo)
        {
            if (updateInfo == null)
            {
                return;
            }

            updateInfo.ApplicationUrl = string.Empty;
            updateInfo.VirusDefinitionsUrl = string.Empty;
            updateInfo.ApplicationChecksum = string.Empty;
            updateInfo.VirusDefinitionsChecksum = string.Empty;
        }

        /// <summary>
        /// A missing file returns null without logging, and a read or parse error is logged and
        /// returns null. A file containing only "null" also deserializes to null.
        /// </summary>
        private UpdateInfo LoadLocalUpdateInfo()
        {
            try
            {
                if (File.Exists(_updateInfoPath))
                {
                    var updateInfoJson = File.ReadAllText(_updateInfoPath);
                    return JsonConvert.DeserializeObject<UpdateInfo>(updateInfoJson);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error loading local update info", "UpdateService", ex);
            }

            return null;
        }

        /// <summary>
        /// Yerel kaydı yazmadan önce adres ve özet alanları temizlenir; dosya
        /// yazımı arka planda yapılır.
        /// </summary>
        private async Task SaveLocalUpdateInfoAsync(UpdateInfo updateInfo)
        {
            // Sanitizing here also clears the fields on the caller's object, not just the written
            // copy. Errors are logged and swallowed.
            try
            {
                SanitizeUpdateInfo(updateInfo);
                var updateInfoJson = JsonConvert.SerializeObject(updateInfo, Formatting.Indented);
                await Task.Run(() => File.WriteAllText(_updateInfoPath, updateInfoJson));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error saving local update info", "UpdateService", ex);
            }
        }

        /// <summary>
        /// Nothing to release; the method exists to satisfy IDisposable.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One type serves as published release, heartbeat notice and local record. Newtonsoft writes
    /// property names unchanged into update_info.json.
    /// </summary>
    public class UpdateInfo
    {
        public string ApplicationVersion { get; set; }
        public string VirusDefinitionsVersion { get; set; }
        public string ApplicationUrl { get; set; }
        public string VirusDefinitionsUrl { get; set; }
        public string ApplicationChecksum { get; set; }
        public string VirusDefinitionsChecksum { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string ReleaseNotes { get; set; }
        public bool HasUpdates { get; set; }
        public string UpdateStatus { get; set; }
    }

    /// <summary>
    /// Progress is a percentage; this file raises 0, 10 and 100.
    /// </summary>
    public class UpdateProgressEventArgs : EventArgs
    {
        public double Progress { get; }
        public string Message { get; }

        public UpdateProgressEventArgs(double progress, string message)
        {
            Progress = progress;
            Message = message;
        }
    }

    /// <summary>
    /// Heartbeat ile gelen uygulama güncellemesi bildirimi. CheckForUpdatesAsync(false)
    /// panele istek atmadan yalnız bu bekleyen bildirime bakar.
    /// </summary>
    public static class SunucuGuncellemeBildirimi
    {
        /// <summary>
        /// Guards _bekleyen, _bekleyenZorunlu and _sonBildirilen together, so the pending notice
        /// and its mandatory flag always change as a pair.
        /// </summary>
        private static readonly object Kilit = new object();
        /// <summary>
        /// Sunucu heartbeat yanıtında bildirim desteğini bildirdiğinde true olur.
        /// </summary>
        private static volatile bool _sunucuDestekliyor;

        /// <summary>
        /// Written outside the lock and only ever set to true, so once a heartbeat reports support
        /// it stays true for the life of the process.
        /// </summary>
        public static bool SunucuDestekliyor => _sunucuDestekliyor;
        /// <summary>
        /// Replaced by valid heartbeat notices and cleared when the server reports no update.
        /// </summary>
        private static UpdateInfo _bekleyen;
        private static bool _bekleyenZorunlu;
        private static string _sonBildirilen; // aynı sürümü birden çok heartbeat'te tekrar bildirme

        /// <summary>
        /// Bekleyen güncelleme yeni bir sürüme geçtiğinde tetiklenir.
        /// </summary>
        public static event Action<UpdateInfo> Geldi;

        /// <summary>
        /// Returns the stored instance itself, not a copy; changes made through it affect the
        /// pending notice.
        /// </summary>
        public static UpdateInfo Bekleyen
        {
            get { lock (Kilit) { return _bekleyen; } }
        }

        /// <summary>
        /// Plain string comparison ignoring case, not a version comparison. With "2.1.0" pending
        /// and marked mandatory, Zorunlu("2.1.0") is true but Zorunlu("2.1") is false.
        /// </summary>
        public static bool Zorunlu(string surum)
        {
            lock (Kilit)
            {
                return _bekleyen != null && _bekleyenZorunlu &&
                       string.Equals(_bekleyen.ApplicationVersion, surum, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Aynı sürüm için bildirimi yalnız bir kez gösterir.</summary>
        public static void BirKezBildir(string surum)
        {
            // Only the most recent version is remembered, so notices for A, then B, then A again
            // raise three notifications.
            if (string.IsNullOrWhiteSpace(surum))
            {
                return;
            }

            lock (Kilit)
            {
                if (string.Equals(_sonBildirilen, surum, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _sonBildirilen = surum;
            }

            // Logging and the user notification run after the lock is released, so a slow
            // notification never blocks readers of Bekleyen.
            LoggingService.LogInfo("Uygulama guncellemesi bildirildi: " + surum,
                "SunucuGuncellemeBildirimi");
            NotificationService.Instance.NotifyUpdateAvailable(surum);
        }

        /// <summary>
        /// Heartbeat cevabından çağrılır. guncelleme_var=false bekleyen bildirimi temizler.
        /// </summary>
        public static void HeartbeatYaniti(WordPressLicenseService.AppUpdateCheckResponse yanit)
        {
            // Replies that are missing, failed or without notification support change nothing.
            if (yanit == null || !yanit.Ok || !yanit.BildirimDestegi)
            {
                return;
            }

            _sunucuDestekliyor = true;

            // Clearing does not reset _sonBildirilen. If the same version is offered again later,
            // BirKezBildir stays silent, but Geldi fires again because the pending notice was
            // null.
            if (!yanit.GuncellemeVar)
            {
                lock (Kilit)
                {
                    _bekleyen = null;
                    _bekleyenZorunlu = false;
                }
                return;
            }

            // A rejected notice leaves any previously pending notice in place.
            if (string.IsNullOrWhiteSpace(yanit.Surum) ||
                string.IsNullOrWhiteSpace(yanit.Url) ||
                string.IsNullOrWhiteSpace(yanit.Sha256) ||
                !yanit.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                !KuruluOlandanYeniMi(yanit.Surum))
            {
                LoggingService.LogWarning("Heartbeat guncelleme bildirimi gecersiz (surum/url/sha256); yok sayildi.", "SunucuGuncellemeBildirimi");
                return;
            }

            var bilgi = new UpdateInfo
            {
                ApplicationVersion = yanit.Surum.Trim(),
                ApplicationUrl = yanit.Url,
                ApplicationChecksum = yanit.Sha256.Trim(),
                HasUpdates = true,
                ReleaseNotes = yanit.Notlar,
                ReleaseDate = DateTime.UtcNow,
                UpdateStatus = "Yeni surum hazir"
            };

            bool yeni;
            lock (Kilit)
            {
                // Checking and replacing happen under one lock, so of two concurrent heartbeats
                // with the same version only the first sees yeni as true.
                yeni = _bekleyen == null ||
                       !string.Equals(_bekleyen.ApplicationVersion, bilgi.ApplicationVersion, StringComparison.OrdinalIgnoreCase);
                _bekleyen = bilgi;
                _bekleyenZorunlu = yanit.Zorunlu;
            }

            BirKezBildir(bilgi.ApplicationVersion);

            if (yeni)
            {
                // Subscriber exceptions are swallowed so a faulty handler cannot break heartbeat
                // processing; Geldi is raised outside the lock.
                try { Geldi?.Invoke(bilgi); } catch { }
            }
        }

        /// <summary>Verilen sürüm kurulu sürümden yeniyse true döner.</summary>
        public static bool KuruluOlandanYeniMi(string surum)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(surum) || !Version.TryParse(surum.Trim(), out var hedef))
                {
                    return false;
                }
                var kurulu = Assembly.GetExecutingAssembly().GetName().Version;
                return new Version(hedef.Major, hedef.Minor, Math.Max(0, hedef.Build), Math.Max(0, hedef.Revision))
                       > new Version(kurulu.Major, kurulu.Minor, Math.Max(0, kurulu.Build), Math.Max(0, kurulu.Revision));
            }
            catch
            {
                return false;
            }
        }
    }
}
