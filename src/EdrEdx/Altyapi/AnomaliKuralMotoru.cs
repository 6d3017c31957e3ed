/*
 * Runs the anomaly rules against process-start events published by OlayToplayici and turns matches
 * into security events. Baslat loads the saved per-rule state and subscribes, and Durdur
 * unsubscribes and saves. Each start event goes through Isle, which records pid-to-name pairs for
 * parent lookup, fills in a missing command line and image path, then evaluates every rule. A
 * matching rule in Ogreniyor only logs and counts sightings until it reaches OgrenmeGozlem matches
 * or OgrenmeGun days, when it is promoted to Aktif unless the learning-mode setting holds it back.
 * Aktif matches raise events, deduplicated per rule and pid. All dictionaries are guarded by
 * _kilit, and state is saved to a JSON file under the common application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolleTec.Base;
using SolleTec.Services;
using Newtonsoft.Json;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// Süreç telemetrisi üzerinde anomali kurallarını değerlendirir; eşleşmelerde güvenlik olayı ekler.
    /// </summary>
    public sealed class AnomaliKuralMotoru
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so all callers share one rule state
        /// and one subscription.
        /// </summary>
        public static AnomaliKuralMotoru Ornek { get; } = new AnomaliKuralMotoru();

        /// <summary>
        /// Window in minutes during which another match of the same rule on the same pid is
        /// dropped.
        /// </summary>
        private const int DedupDakika = 10;
        /// <summary>
        /// Either threshold alone ends learning: 7 days since the first recorded sighting, or 200
        /// sightings.
        /// </summary>
        private const int OgrenmeGun = 7;
        private const int OgrenmeGozlem = 200;
        /// <summary>
        /// Minimum gap between saves caused by matches, so a burst of hits writes the file at most
        /// about once every five seconds.
        /// </summary>
        private static readonly TimeSpan DurumKayitAraligi = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Read and written only under _kilit.
        /// </summary>
        private bool _calisiyor;
        private readonly object _kilit = new object();
        /// <summary>
        /// Rule id to current state, with case-insensitive keys; DurumGetirKilitli adds a default
        /// entry on first lookup.
        /// </summary>
        private readonly Dictionary<string, AnomaliKuralDurumu> _durum = new Dictionary<string, AnomaliKuralDurumu>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AnomaliKuralIstatistik> _istatistik = new Dictionary<string, AnomaliKuralIstatistik>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key is the rule id, a colon and the pid; value is the UTC time the last event for that
        /// pair was raised.
        /// </summary>
        private readonly Dictionary<string, DateTime> _sonOlay = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalized process names by pid, used to name the parent of later launches; its size is
        /// capped in Isle.
        /// </summary>
        private readonly Dictionary<int, string> _pidAd = new Dictionary<int, string>();
        private readonly AnomaliKural[] _kurallar = AnomaliKuralEsleyici.TumKurallar();
        /// <summary>
        /// Starts at MinValue, so the first match always triggers a save.
        /// </summary>
        private DateTime _sonKayit = DateTime.MinValue;

        private AnomaliKuralMotoru()
        {
        }

        public void Baslat()
        {
            // The running flag is checked under the lock, so only the first call loads state and
            // subscribes, and OlayGeldi is attached once.
            lock (_kilit)
            {
                if (_calisiyor)
                    return;

                // State is loaded before subscribing, so the first event already sees the saved
                // states.
                YuklemeyiDene();
                OlayToplayici.Ornek.OlayYayinda += OlayGeldi;
                _calisiyor = true;
            }

            LoggingService.LogInfo("Adaptive Anomaly Control basladi", nameof(AnomaliKuralMotoru));
        }

        public void Durdur()
        {
            lock (_kilit)
            {
                if (!_calisiyor)
                    return;
                // Saving after unsubscribing, still under the lock, captures the state as it
                // stands at stop.
                OlayToplayici.Ornek.OlayYayinda -= OlayGeldi;
                Kaydet();
                _calisiyor = false;
            }
        }

        public IReadOnlyList<AnomaliKural> Kurallar => _kurallar;

        /// <summary>
        /// Also creates the default entry for a rule that has none yet.
        /// </summary>
        public AnomaliKuralDurumu DurumGetir(string kuralId)
        {
            lock (_kilit)
                return DurumGetirKilitli(kuralId);
        }

        /// <summary>
        /// Overwrites the state and saves at once, outside the match-driven rate limit. Setting
        /// Aktif skips learning, and Kapali suppresses both events and learning logs for that rule.
        /// </summary>
        public void DurumAyarla(string kuralId, AnomaliKuralDurumu durum)
        {
            lock (_kilit)
            {
                _durum[kuralId] = durum;
                Kaydet();
            }
        }

        private void OlayGeldi(object sender, OlayKaydi kayit)
        {
            // Events with no process or a non-positive pid are ignored, because the pid keys both
            // the parent cache and deduplication.
            if (kayit == null || kayit.Surec == null || kayit.Surec.Pid <= 0)
                return;

            // Taxonomy wins over OlayTuru; a start is recognised by a process.start prefix, the
            // SurecBasladi type, or process.started anywhere in the text.
            string tur = kayit.Taxonomy ?? kayit.OlayTuru ?? string.Empty;
            if (!tur.StartsWith("process.start", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(kayit.OlayTuru, "SurecBasladi", StringComparison.OrdinalIgnoreCase)
                && tur.IndexOf("process.started", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Failures are logged and swallowed, so an error in rule evaluation does not propagate
            // back to the event publisher.
            try
            {
                Isle(kayit);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Anomali kural degerlendirmesi basarisiz", nameof(AnomaliKuralMotoru), ex);
            }
        }

        private void Isle(OlayKaydi kayit)
        {
            int pid = kayit.Surec.Pid;
            string surecAdi = SaldiriZinciriMotoru.SurecAdiNormalize(kayit.Surec.Ad);

            string ebeveynAdi;
            string komutSatiri;
            lock (_kilit)
            {
                // Only named processes are remembered, so a launch with no name can never serve as
                // a parent later.
                if (!string.IsNullOrEmpty(surecAdi))
                {
                    _pidAd[pid] = surecAdi;
                    // When the cache passes 4000 entries, the first 500 keys in enumeration order
                    // are removed, taking 4001 entries down to 3501.
                    if (_pidAd.Count > 4000)
                    {
                        foreach (int eski in _pidAd.Keys.ToList().Take(500))
                            _pidAd.Remove(eski);
                    }
                }

                // The parent name stays null when the parent pid is missing or was never cached,
                // for example a parent started before Baslat.
                ebeveynAdi = null;
                if (kayit.Surec.EbeveynPid.HasValue && kayit.Surec.EbeveynPid.Value > 0)
                {
                    int ebPid = kayit.Surec.EbeveynPid.Value;
                    _pidAd.TryGetValue(ebPid, out ebeveynAdi);
                }
            }

            // A command line from the event is preferred; otherwise it is read by pid, and a
            // non-blank result is written back into EkAlanlar so the event passed to FromAnomaly
            // carries it.
            if (kayit.EkAlanlar == null || !kayit.EkAlanlar.TryGetValue("KomutSatiri", out komutSatiri) || string.IsNullOrWhiteSpace(komutSatiri))
            {
                komutSatiri = OlayToplayici.KomutSatiriOku(pid);
                if (!string.IsNullOrWhiteSpace(komutSatiri))
                {
                    if (kayit.EkAlanlar == null)
                        kayit.EkAlanlar = new Dictionary<string, string>();
                    kayit.EkAlanlar["KomutSatiri"] = komutSatiri;
                }
            }

            string imagePath = kayit.Dosya != null ? kayit.Dosya.Yol : null;
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                // The WMI path lookup runs only for this fixed list of interpreter and shell
                // names; other processes keep a null image path.
                if (surecAdi == "mshta.exe" || surecAdi == "wscript.exe" || surecAdi == "cscript.exe"
                    || surecAdi == "powershell.exe" || surecAdi == "pwsh.exe" || surecAdi == "cmd.exe")
                    imagePath = SurecYoluOku(pid);
            }

            // The resolved parent name is also stored on the event, under AnomaliParentAd.
            if (!string.IsNullOrEmpty(ebeveynAdi))
            {
                if (kayit.EkAlanlar == null)
                    kayit.EkAlanlar = new Dictionary<string, string>();
                kayit.EkAlanlar["AnomaliParentAd"] = ebeveynAdi;
            }

            // If loading settings fails, learning mode counts as off, which lets learning rules be
            // promoted.
            bool ogrenmeModu = false;
            try
            {
                ogrenmeModu = SettingsManager.Load()?.AnomaliKurallariOgrenmeModu ?? false;
            }
            catch
            {
            }

            // Each rule is evaluated on its own, so one launch can raise several events, one for
            // each matching active rule.
            foreach (AnomaliKural kural in _kurallar)
            {
                AnomaliEslesme eslesme = AnomaliKuralEsleyici.Degerlendir(
                    kural.Id, surecAdi, ebeveynAdi, komutSatiri, imagePath);
                if (eslesme == null || !eslesme.EslestiMi)
                    continue;

                AnomaliKuralDurumu durum;
                lock (_kilit)
                {
                    // Sighting counts grow on every match, including matches of Kapali rules and
                    // matches while learning mode keeps a rule in Ogreniyor.
                    durum = DurumGetirKilitli(kural.Id);
                    IstatistikArtir(kural.Id);
                    // Promotion is tried only when learning mode is off, and the state is read
                    // again because the attempt may have changed it.
                    if (durum == AnomaliKuralDurumu.Ogreniyor && !ogrenmeModu)
                    {
                        OgrenmedenAktifeDene(kural.Id);
                        durum = DurumGetirKilitli(kural.Id);
                    }

                    // Saves are throttled by DurumKayitAraligi, so counts gained between saves
                    // exist only in memory until the next save.
                    if (DateTime.UtcNow - _sonKayit > DurumKayitAraligi)
                    {
                        Kaydet();
                        _sonKayit = DateTime.UtcNow;
                    }
                }

                if (durum == AnomaliKuralDurumu.Kapali)
                    continue;

                if (durum == AnomaliKuralDurumu.Ogreniyor)
                {
                    LoggingService.LogInfo(
                        "Anomali gozlem (ogrenme): " + kural.Id + " " + eslesme.Kanit,
                        nameof(AnomaliKuralMotoru));
                    continue;
                }

                // Example: AAC-03 on pid 4120 raises an event at 10:00; a match at 10:07 is
                // dropped without moving the clock, and one at 10:11 raises again and resets it.
                string dedup = kural.Id + ":" + pid.ToString();
                lock (_kilit)
                {
                    if (_sonOlay.TryGetValue(dedup, out DateTime son)
                        && (DateTime.UtcNow - son).TotalMinutes < DedupDakika)
                        continue;
                    // The timestamp is recorded before the event is built, so the window applies
                    // even when FromAnomaly returns null.
                    _sonOlay[dedup] = DateTime.UtcNow;
                }

                // A null result adds nothing and logs nothing.
                OlayKaydi olay = SecurityEventFactory.FromAnomaly(kural, eslesme, kayit);
                if (olay != null)
                {
                    OlayToplayici.Ornek.GuvenlikOlayiEkle(olay);
                    LoggingService.LogWarning(
                        "Anomali tespit: " + kural.Id + " " + kural.Ad + " pid=" + pid.ToString() + " " + eslesme.Kanit,
                        nameof(AnomaliKuralMotoru));
                }
            }
        }

        /// <summary>
        /// Caller must hold _kilit. An id with no catalogue entry defaults to Ogreniyor, and the
        /// chosen default is stored so later lookups return the same value.
        /// </summary>
        private AnomaliKuralDurumu DurumGetirKilitli(string kuralId)
        {
            if (_durum.TryGetValue(kuralId, out AnomaliKuralDurumu mevcut))
                return mevcut;
            AnomaliKural def = _kurallar.FirstOrDefault(k => string.Equals(k.Id, kuralId, StringComparison.OrdinalIgnoreCase));
            var varsayilan = string.Equals(def?.VarsayilanDurum, "Aktif", StringComparison.OrdinalIgnoreCase)
                ? AnomaliKuralDurumu.Aktif
                : AnomaliKuralDurumu.Ogreniyor;
            _durum[kuralId] = varsayilan;
            return varsayilan;
        }

        private void IstatistikArtir(string kuralId)
        {
            // A rule's learning clock starts at its first recorded match, not at service start.
            if (!_istatistik.TryGetValue(kuralId, out var stat) || stat == null)
            {
                stat = new AnomaliKuralIstatistik
                {
                    OgrenmeBaslangicUtc = DateTime.UtcNow,
                };
                _istatistik[kuralId] = stat;
            }

            stat.GozlemSayisi++;
            stat.SonEslesmeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Caller must hold _kilit. Example: a rule first seen 3 days ago with 200 sightings is
        /// promoted by count, while one with 12 sightings waits until 7 days have passed. This
        /// method only ever promotes.
        /// </summary>
        private void OgrenmedenAktifeDene(string kuralId)
        {
            if (DurumGetirKilitli(kuralId) != AnomaliKuralDurumu.Ogreniyor)
                return;
            if (!_istatistik.TryGetValue(kuralId, out var stat) || stat == null)
                return;
            bool gunYeterli = (DateTime.UtcNow - stat.OgrenmeBaslangicUtc).TotalDays >= OgrenmeGun;
            bool gozlemYeterli = stat.GozlemSayisi >= OgrenmeGozlem;
            if (gunYeterli || gozlemYeterli)
            {
                _durum[kuralId] = AnomaliKuralDurumu.Aktif;
                LoggingService.LogInfo(
                    "Anomali kural otomatik aktif: " + kuralId + " gozlem=" + stat.GozlemSayisi.ToString(),
                    nameof(AnomaliKuralMotoru));
            }
        }

        /// <summary>
        /// Creates the folder on every call, so load and save can assume it exists; any exception
        /// here is caught by those callers.
        /// </summary>
        private static string DurumDosyasi()
        {
            string klasor = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Peldano");
            Directory.CreateDirectory(klasor);
            return Path.Combine(klasor, "anomali_kurallar.json");
        }

        /// <summary>
        /// With no file, every rule gets its catalogue default. With a file, saved states are
        /// applied, and ids absent from the file get their default later through DurumGetirKilitli.
        /// </summary>
        private void YuklemeyiDene()
        {
            try
            {
                string yol = DurumDosyasi();
                if (!File.Exists(yol))
                {
                    foreach (AnomaliKural kural in _kurallar)
                    {
                        _durum[kural.Id] = string.Equals(kural.VarsayilanDurum, "Aktif", StringComparison.OrdinalIgnoreCase)
                            ? AnomaliKuralDurumu.Aktif
                            : AnomaliKuralDurumu.Ogreniyor;
                    }
                    return;
                }

                string json = File.ReadAllText(yol);
                AnomaliKuralDepo depo = JsonConvert.DeserializeObject<AnomaliKuralDepo>(json);
                // A file that deserializes to null or has no rule list leaves the dictionaries as
                // they are; malformed JSON throws and is logged below.
                if (depo?.Kurallar == null)
                    return;

                foreach (AnomaliKuralKayit kural in depo.Kurallar)
                {
                    if (kural == null || string.IsNullOrWhiteSpace(kural.Id))
                        continue;
                    // Parsing ignores case; a missing or unknown state text is treated as
                    // Ogreniyor.
                    if (!Enum.TryParse(kural.Durum, true, out AnomaliKuralDurumu durum))
                        durum = AnomaliKuralDurumu.Ogreniyor;
                    _durum[kural.Id] = durum;
                    // A rule with no sightings has no learning clock yet; the first match starts it.
                    if (kural.GozlemSayisi > 0)
                    {
                        // A stored start time equal to the default value is replaced by now, which
                        // restarts that rule's learning clock.
                        _istatistik[kural.Id] = new AnomaliKuralIstatistik
                        {
                            OgrenmeBaslangicUtc = kural.OgrenmeBaslangicUtc == default
                                ? DateTime.UtcNow
                                : kural.OgrenmeBaslangicUtc,
                            GozlemSayisi = kural.GozlemSayisi,
                            SonEslesmeUtc = kural.SonEslesmeUtc,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Anomali kural durumu okunamadi", nameof(AnomaliKuralMotoru), ex);
            }
        }

        /// <summary>
        /// Caller must hold _kilit. Writes every catalogue rule and creates default states as a
        /// side effect; rules never matched are saved with zero sightings and a start time of now,
        /// which loading skips because the count is zero.
        /// </summary>
        private void Kaydet()
        {
            try
            {
                var depo = new AnomaliKuralDepo();
                foreach (AnomaliKural kural in _kurallar)
                {
                    _istatistik.TryGetValue(kural.Id, out var stat);
                    depo.Kurallar.Add(new AnomaliKuralKayit
                    {
                        Id = kural.Id,
                        Durum = DurumGetirKilitli(kural.Id).ToString(),
                        OgrenmeBaslangicUtc = stat?.OgrenmeBaslangicUtc ?? DateTime.UtcNow,
                        GozlemSayisi = stat?.GozlemSayisi ?? 0,
                        SonEslesmeUtc = stat?.SonEslesmeUtc ?? DateTime.MinValue,
                    });
                }

                string yol = DurumDosyasi();
                // The JSON goes to a temporary file first and then replaces the real one, so a
                // failed write leaves the previous file intact.
                string tmp = yol + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(depo, Formatting.Indented));
                if (File.Exists(yol))
                    File.Replace(tmp, yol, null);
                else
                    File.Move(tmp, yol);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Anomali kural durumu yazilamadi", nameof(AnomaliKuralMotoru), ex);
            }
        }

        /// <summary>
        /// Root object of the JSON file.
        /// </summary>
        private sealed class AnomaliKuralDepo
        {
            public List<AnomaliKuralKayit> Kurallar { get; set; } = new List<AnomaliKuralKayit>();
        }

        /// <summary>
        /// One saved rule: its state as enum text plus its learning statistics.
        /// </summary>
        private sealed class AnomaliKuralKayit
        {
            public string Id { get; set; }
            public string Durum { get; set; }
            public DateTime OgrenmeBaslangicUtc { get; set; }
            public int GozlemSayisi { get; set; }
            public DateTime SonEslesmeUtc { get; set; }
        }

        /// <summary>
        /// In-memory learning statistics for one rule, kept only for rules that have matched.
        /// </summary>
        private sealed class AnomaliKuralIstatistik
        {
            public DateTime OgrenmeBaslangicUtc { get; set; }
            public int GozlemSayisi { get; set; }
            public DateTime SonEslesmeUtc { get; set; }
        }

        /// <summary>
        /// Queries Win32_Process over WMI and returns the first ExecutablePath; an exited process,
        /// a query error or a null value gives an empty string.
        /// </summary>
        private static string SurecYoluOku(int pid)
        {
            if (pid <= 0)
                return string.Empty;
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                           "SELECT ExecutablePath FROM Win32_Process WHERE ProcessId=" + pid.ToString()))
                using (System.Management.ManagementObjectCollection nesneler = searcher.Get())
                {
                    foreach (System.Management.ManagementObject nesne in nesneler)
                        return Convert.ToString(nesne["ExecutablePath"]) ?? string.Empty;
                }
            }
            catch
            {
            }
            return string.Empty;
        }
    }
}
