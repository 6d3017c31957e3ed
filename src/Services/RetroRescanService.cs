/*
 * Runs a RESCAN_HASH command. It validates the payload and applies a rolling one-minute rate
 * limit. It then gathers candidate paths for the hash from the protection service and the local
 * event store, and hashes and scans those still on disk. Finally it overlays quarantine evidence
 * and records a local security event. PayloadCoz, AdayYollar, Degerlendir, KarantinaYolu and
 * KarantinaIleBirlestir take all their inputs as arguments or delegates, and the private helpers
 * connect them to the service client, file system and scanner. The only shared state is the
 * rate-limit queue, guarded by its lock. Lookup failures are logged at debug level and treated as
 * empty results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    internal static class RetroRescanService
    {
        internal const string Komut = "RESCAN_HASH";

        // Komut saldırı yüzeyi korkuluğu — sunucu yayını üzerinden gelen payload ve istek hızı sınırı.
        internal const int MaksPayloadKarakter = 2048;
        /// <summary>
        /// Works with the 60-second window in HizSiniriGecer, so an 11th command inside one minute
        /// is refused.
        /// </summary>
        internal const int DakikadaMaksKomut = 10;
        /// <summary>
        /// Limit on distinct candidate paths. Once it is reached, the remaining paths, including
        /// those from later sources, are dropped.
        /// </summary>
        internal const int MaksAdayYol = 8;
        /// <summary>
        /// 512 MiB, i.e. 536,870,912 bytes. Larger files are not hashed and count as uncheckable.
        /// </summary>
        internal const long MaksDosyaBayt = 512L * 1024 * 1024;

        /// <summary>
        /// Payload doğrula: geçerli SHA-256 hex dize ve opsiyonel aile/olay kimliği çıkar.
        /// Geçersiz her durumda false döner — komut çalıştırılmaz.
        /// </summary>
        internal static bool PayloadCoz(JObject payload, out string sha256, out string family,
            out string eventId)
        {
            // Every output starts as null before any early return, so a false result leaves all
            // three null.
            sha256 = family = eventId = null;
            if (payload == null)
                return false;
            // The size limit applies to the compact serialization of the whole payload, not only
            // the hash field.
            string ham = payload.ToString(Formatting.None);
            if (ham.Length > MaksPayloadKarakter)
                return false;
            string hash = (payload.Value<string>("sha256") ?? string.Empty).Trim().ToLowerInvariant();
            // The value is lower-cased first, so uppercase hex is accepted. It must then be
            // exactly 64 characters from 0-9 and a-f.
            if (hash.Length != 64 || !hash.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                return false;
            sha256 = hash;

            string aile = payload.Value<string>("family");
            // Trimmed, then cut to 120 characters, so a 200-character name keeps its first 120. A
            // blank name becomes null.
            family = string.IsNullOrWhiteSpace(aile)
                ? null
                : aile.Trim().Substring(0, Math.Min(120, aile.Trim().Length));

            string olayKimligi = payload.Value<string>("event_id");
            // The 64-character limit is measured before trimming, and a longer id is dropped
            // rather than cut.
            eventId = string.IsNullOrWhiteSpace(olayKimligi) || olayKimligi.Length > 64
                ? null
                : olayKimligi.Trim();
            return true;
        }

        /// <summary>
        /// Timestamps of accepted commands, oldest at the front, so expired ones can be removed
        /// from the front. The queue is shared by all callers, hence the lock.
        /// </summary>
        private static readonly Queue<DateTime> SonCalismalar = new Queue<DateTime>();
        private static readonly object HizKilidi = new object();

        /// <summary>
        /// Son 60 saniyede en fazla DakikadaMaksKomut komuta izin verir.
        /// </summary>
        internal static bool HizSiniriGecer(DateTime simdiUtc)
        {
            lock (HizKilidi)
            {
                // Entries 60 seconds old or older are dropped. E.g. with ten accepted at 12:00:00,
                // a call at 12:00:59 is refused, while at 12:01:00 all ten expire and the call
                // passes. Refused calls are never queued, so they do not extend the window.
                while (SonCalismalar.Count > 0
                    && (simdiUtc - SonCalismalar.Peek()).TotalSeconds >= 60)
                    SonCalismalar.Dequeue();
                if (SonCalismalar.Count >= DakikadaMaksKomut)
                    return false;
                SonCalismalar.Enqueue(simdiUtc);
                return true;
            }
        }

        /// <summary>
        /// Empties the window, so the next call passes.
        /// </summary>
        internal static void HizSiniriniSifirla()
        {
            lock (HizKilidi)
                SonCalismalar.Clear();
        }

        /// <summary>Aday yolları önceliğe göre sırala, tekrarları at, korkulukla sınırla.</summary>
        internal static List<string> AdayYollar(params IEnumerable<string>[] kaynaklar)
        {
            var sonuc = new List<string>();
            var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kaynak in kaynaklar)
            {
                if (kaynak == null)
                    continue;
                foreach (var yol in kaynak)
                {
                    string temiz = (yol ?? string.Empty).Trim();
                    // Anything shorter than 3 characters cannot hold a root such as "C:\".
                    if (temiz.Length < 3 || temiz.Length > MaksPayloadKarakter)
                        continue;
                    // Yalnızca mutlak yerel ya da UNC yollar, kontrol/joker karakter içermeden kabul edilir.
                    bool mutlakYerel = temiz.Length >= 3 && char.IsLetter(temiz[0])
                                       && temiz[1] == ':' && temiz[2] == '\\';
                    // "C:\x" and "\\host\share" pass, while "C:x", "C:/x" and relative paths are
                    // rejected.
                    bool mutlakUnc = temiz.StartsWith(@"\\", StringComparison.Ordinal);
                    bool kontrolKarakteri = temiz.IndexOfAny(new[] { '\r', '\n', '\t', '\0', '*', '?', '"', '<', '>', '|' }) >= 0;
                    if ((!mutlakYerel && !mutlakUnc) || kontrolKarakteri)
                        continue;
                    // The case-insensitive set treats "C:\A.EXE" and "c:\a.exe" as one path and
                    // keeps the first spelling.
                    if (gorulen.Add(temiz))
                    {
                        sonuc.Add(temiz);
                        if (sonuc.Count >= MaksAdayYol)
                            return sonuc;
                    }
                }
            }
            return sonuc;
        }

        /// <summary>Aday dosyaları sırayla denetle: ilk "yerel motor tehdit" kazanır.</summary>
        internal static Sonuc Degerlendir(string sha256, IList<string> yollar,
            Func<string, bool> varMi, Func<string, string> hashHesapla, Func<string, bool?> tara)
        {
            // Without any candidate the result is not_found with the reason that no path is known.
            if (yollar == null || yollar.Count == 0)
                return new Sonuc { Result = "not_found", Detail = "yol_bilinmiyor" };

            string temizYol = null;
            // Outcome priority: a threat returns at once, otherwise clean beats error and error
            // beats not_found. Each of these keeps the first path that produced it.
            string kontrolEdilemeyenYol = null;
            foreach (string yol in yollar)
            {
                bool varsa;
                // An exception from the delegate counts as a missing file.
                try { varsa = varMi(yol); }
                catch { varsa = false; }
                if (!varsa)
                    continue;

                string hash;
                try { hash = hashHesapla(yol); }
                catch { hash = null; }
                // A null hash (file too large or unreadable) marks the path uncheckable rather
                // than skipping it.
                if (hash == null)
                {
                    kontrolEdilemeyenYol = kontrolEdilemeyenYol ?? yol;
                    continue;
                }
                // A mismatch counts as neither clean nor error, so if every present file
                // mismatches the result is not_found.
                if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
                    continue; // değişmiş dosya yeniden taranmaz

                bool? tehdit;
                try { tehdit = tara(yol); }
                catch { tehdit = null; }

                // E.g. for paths A missing, B mismatched, C scanned false and D scanned null, the
                // result is clean at C. If D had scanned true, it would be detected at D.
                if (tehdit == true)
                    return new Sonuc { Result = "detected", Path = yol, Detail = "yerel_motor_tehdit" };
                if (tehdit == false)
                    temizYol = temizYol ?? yol;
                else
                    kontrolEdilemeyenYol = kontrolEdilemeyenYol ?? yol;
            }

            if (temizYol != null)
                return new Sonuc { Result = "clean", Path = temizYol, Detail = "yerel_motor_temiz" };
            if (kontrolEdilemeyenYol != null)
                return new Sonuc { Result = "error", Path = kontrolEdilemeyenYol, Detail = "tarama_yapilamadi" };
            return new Sonuc { Result = "not_found", Detail = "dosya_yok_ya_da_degisti" };
        }

        /// <summary>Retro komutu karantinaya almaz; sonucu bu liste üzerinde birleştirilir.</summary>
        internal static string KarantinaYolu(string sha256, JToken liste)
        {
            // Only a JSON array is searched. Any other shape, or an empty hash, gives null.
            if (string.IsNullOrEmpty(sha256) || !(liste is JArray kayitlar))
                return null;
            foreach (JToken token in kayitlar)
            {
                if (!(token is JObject k))
                    continue;
                string kayitSha = (k.Value<string>("sha256") ?? "").Trim();
                // sha256 alanı boşsa yalnızca 64 hex'lik `hash` alanı SHA-256 olarak kullanılır.
                if (kayitSha.Length == 0)
                {
                    string alias = (k.Value<string>("hash") ?? "").Trim();
                    // Uri.IsHexDigit accepts both cases, and the comparison below ignores case.
                    if (alias.Length == 64 && alias.All(Uri.IsHexDigit))
                        kayitSha = alias;
                }
                if (!string.Equals(kayitSha, sha256, StringComparison.OrdinalIgnoreCase))
                    continue;
                string orijinal = k.Value<string>("original_path");
                // A matching entry without an original path still returns a non-null marker, so
                // the merge still reports a detection.
                return string.IsNullOrWhiteSpace(orijinal) ? "(karantina)" : orijinal;
            }
            return null;
        }

        /// <summary>
        /// Disk sonucunu karantina kanıtıyla birleştirir: karantina kaydı yoksa ya da disk
        /// zaten tehdit bulduysa disk sonucu kalır; aksi halde karantina yolu tehdit
        /// kanıtı olarak bildirilir.
        /// </summary>
        internal static Sonuc KarantinaIleBirlestir(Sonuc disk, string karantinaYolu)
        {
            // E.g. a clean disk result plus a quarantine entry becomes detected at the quarantine
            // path. A detected disk result keeps its own path, and a null disk result also becomes
            // detected.
            if (karantinaYolu == null)
                return disk;
            if (disk != null && disk.Result == "detected")
                return disk;
            return new Sonuc { Result = "detected", Path = karantinaYolu, Detail = "karantinada" };
        }

        /// <summary>
        /// Deterministic: the same command id and result always give the same 64-character
        /// lowercase hex id, and a different result gives a different id.
        /// </summary>
        internal static string OlayKimligi(string komutId, string result)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("rescan:" + komutId + ":" + result));
                var sb = new StringBuilder(64);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Merkezi retro motorundan gelen RESCAN_HASH komutunu çalıştırır.
        /// Aday yolları hizmetten CLOUD_HASH_PATHS ile gelen yollar ve yerel olay
        /// deposundan toplar, sonucu karantina kayıtlarıyla birleştirir.
        /// </summary>
        internal static async Task<Sonuc> CalistirAsync(string komutId, JObject payload)
        {
            // Validation runs before the rate limit, so an invalid payload does not use up a slot.
            if (!PayloadCoz(payload, out string sha, out string family, out _))
                return new Sonuc { Result = "error", Detail = "gecersiz_payload" };
            if (!HizSiniriGecer(DateTime.UtcNow))
                return new Sonuc { Result = "error", Detail = "hiz_siniri" };

            // The blocking service calls, hashing and scanning run on the thread pool. Service
            // paths are passed first, so they take priority over event-store paths.
            Sonuc sonuc = await Task.Run(() =>
            {
                var adaylar = AdayYollar(ServisYollari(sha), OlayDeposuYollari(sha));
                Sonuc disk = Degerlendir(sha, adaylar, File.Exists, DosyaSha256, Tara);
                return KarantinaIleBirlestir(disk, KarantinaYoluAl(sha));
            }).ConfigureAwait(false);

            // An event is recorded for every outcome that passed the rate limit, including
            // not_found and error.
            YerelOlayUret(komutId, sha, family, sonuc);
            return sonuc;
        }

        private static IEnumerable<string> ServisYollari(string sha)
        {
            try
            {
                string yanitJson = KorumaServisiIstemci.GonderJson(
                    JsonConvert.SerializeObject(new
                    {
                        komut = "CLOUD_HASH_PATHS",
                        sha256 = sha,
                    }));
                if (string.IsNullOrWhiteSpace(yanitJson))
                    return Enumerable.Empty<string>();
                var yanit = JObject.Parse(yanitJson);
                // A missing ok field counts as failure.
                if (!yanit.Value<bool?>("ok").GetValueOrDefault())
                    return Enumerable.Empty<string>();
                var yollar = yanit["veri"]?["yollar"] as JArray;
                // ToList forces conversion inside the try, so a bad element is caught here and
                // gives no paths.
                return yollar == null
                    ? Enumerable.Empty<string>()
                    : yollar.Select(t => t.Value<string>()).ToList();
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("CLOUD_HASH_PATHS alinamadi: " + ex.Message, "RetroRescan");
                return Enumerable.Empty<string>();
            }
        }

        private static string KarantinaYoluAl(string sha)
        {
            try
            {
                // Fetches the whole quarantine list. Matching against the hash happens in
                // KarantinaYolu.
                string yanitJson = KorumaServisiIstemci.GonderJson("{\"komut\":\"QUARANTINE_LIST\"}");
                if (string.IsNullOrWhiteSpace(yanitJson))
                    return null;
                var yanit = JObject.Parse(yanitJson);
                if (!yanit.Value<bool?>("ok").GetValueOrDefault())
                    return null;
                return KarantinaYolu(sha, yanit["veri"]);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("QUARANTINE_LIST alinamadi: " + ex.Message, "RetroRescan");
                return null;
            }
        }

        private static IEnumerable<string> OlayDeposuYollari(string sha)
        {
            try
            {
                var depo = OlayDeposu.Ornek;
                // Only the first page of up to 5000 events is searched.
                var sonuc = depo.OlaylariGetir(new OlayFiltre { Sayfa = 1, SayfaBoyutu = 5000 });
                return (sonuc?.Kayitlar ?? new List<OlayKaydi>())
                    .Where(k => k?.Dosya != null && !string.IsNullOrWhiteSpace(k.Dosya.Yol)
                                && string.Equals(k.Dosya.Hash, sha, StringComparison.OrdinalIgnoreCase))
                    .Select(k => k.Dosya.Yol)
                    .ToList();
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Olay deposu okunamadi: " + ex.Message, "RetroRescan");
                return Enumerable.Empty<string>();
            }
        }

        private static string DosyaSha256(string yol)
        {
            var info = new FileInfo(yol);
            // FileInfo.Length throws for a missing file, and Degerlendir turns that into an
            // uncheckable path.
            if (info.Length > MaksDosyaBayt)
                return null; // Çok büyük dosyayı disk tabanlı komutla boğma.
            // Sharing read, write and delete lets the file be read while other processes hold it
            // open.
            using (var akis = new FileStream(yol, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(akis);
                var sb = new StringBuilder(64);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static bool? Tara(string yol)
        {
            NativeScanReport rapor = IpcTaramaIstemci.DosyaTara(yol);
            // A null report gives null, which Degerlendir treats as uncheckable.
            return rapor?.IsThreat;
        }

        private static void YerelOlayUret(string komutId, string sha, string family, Sonuc s)
        {
            try
            {
                // The event risk is high only for detected, and low for clean, error and not_found
                // alike.
                bool tehdit = s.Result == "detected";
                var kayit = new OlayKaydi
                {
                    OlayKimligi = OlayKimligi(komutId, s.Result),
                    IliskiKimligi = "retro:" + sha.Substring(0, 40),
                    Zaman = DateTime.UtcNow,
                    OlayTuru = "cloud.retro_rescan_" + s.Result,
                    Taxonomy = "cloud.retro_rescan_" + s.Result,
                    Status = "detected",
                    Risk = tehdit ? "high" : "low",
                    Onem = (tehdit ? OnemSeviyesi.Yuksek : OnemSeviyesi.Bilgi).ToString(),
                    Dosya = new DosyaBilgisi { Yol = s.Path, Hash = sha },
                };
                kayit.EkAlanlar["sha256"] = sha;
                kayit.EkAlanlar["rescan_result"] = s.Result;
                if (!string.IsNullOrWhiteSpace(family))
                    kayit.EkAlanlar["family"] = family;
                if (!string.IsNullOrWhiteSpace(s.Detail))
                    kayit.EkAlanlar["detail"] = s.Detail;
                kayit.EkAlanlar["kaynak"] = "bulut_geriye_donuk";
                OlayToplayici.Ornek.GuvenlikOlayiEkle(kayit);
            }
            catch (Exception ex)
            {
                // The failure is only logged, and CalistirAsync still returns the result.
                LoggingService.LogDebug("Retro rescan olayi uretilemedi: " + ex.Message, "RetroRescan");
            }
        }

        /// <summary>
        /// Result is one of detected, clean, error or not_found. Path stays null for not_found and
        /// for the payload and rate-limit errors.
        /// </summary>
        internal sealed class Sonuc
        {
            public string Result { get; set; }
            public string Path { get; set; }
            public string Detail { get; set; }
        }
    }
}
