/*
 * Publishes periodic SIEM posture events for Windows Security, vulnerability audit results,
 * ransomware shelter health and agent health. For each category an event is sent only when that
 * category's digest differs from the stored one. One timer, created by Baslat, runs a round two
 * minutes after start and then every fifteen minutes. Each round loads a JSON state map from local
 * app data, lets each step compare and update its digest, publishes through OlayToplayici and
 * saves the map back. The map is the only memory between rounds and across restarts, so losing it
 * makes every category publish again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.EdrEdx.Altyapi;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    /// <summary>
    /// Singleton; the constructor is private and Instance is the only instance.
    /// </summary>
    internal sealed class SiemDurumYayinci
    {
        public static SiemDurumYayinci Instance { get; } = new SiemDurumYayinci();

        private static readonly TimeSpan IlkGecikme = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan Periyot = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Minimum spacing between vulnerability scans, measured against the persisted
        /// vuln_son_tarama timestamp rather than the timer period.
        /// </summary>
        private static readonly TimeSpan ZafiyetPeriyodu = TimeSpan.FromHours(24);

        private readonly string _durumYolu;
        private Timer _timer;
        /// <summary>
        /// Holds 1 while a round runs and 0 otherwise; it is swapped with Interlocked so an
        /// overlapping timer callback returns instead of running concurrently.
        /// </summary>
        private int _calisiyor;
        private readonly object _sync = new object();

        private SiemDurumYayinci()
        {
            // The state file lives under the current account's local application data folder, so
            // each account keeps its own digests.
            _durumYolu = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SolleTec",
                "siem_durum.json");
        }

        public void Baslat()
        {
            lock (_sync)
            {
                // Repeated Baslat calls do nothing while a timer exists; after Durdur, a new call
                // creates a fresh timer.
                if (_timer != null)
                {
                    return;
                }

                // The callback discards the Task that TurAsync returns; TurAsync catches its own
                // exceptions, so none escape onto the timer thread.
                _timer = new Timer(_ => TurAsync(), null, IlkGecikme, Periyot);
            }
        }

        public void Durdur()
        {
            lock (_sync)
            {
                // Disposing the timer stops future callbacks but does not wait for a round already
                // in progress.
                _timer?.Dispose();
                _timer = null;
            }
        }

        private async Task TurAsync()
        {
            if (Interlocked.Exchange(ref _calisiyor, 1) == 1)
            {
                return;
            }

            try
            {
                var durum = Yukle();
                var simdi = DateTime.UtcNow;

                // Order matters: the Windows Security and shelter steps update the ws and shelter
                // digests before AjanSagligi copies them into the agent health fields.
                WindowsGuvenligi(durum);
                await ZafiyetOzetiAsync(durum, simdi).ConfigureAwait(false);
                // While the upload service flag is set, the shelter and agent steps are skipped
                // and their stored keys stay as they were.
                if (!SecurityEventUploadService.ServisAgDurumSahibi)
                {
                    await KasaSagligiAsync(durum).ConfigureAwait(false);
                    AjanSagligi(durum, simdi);
                }

                // Reached only if no step threw; otherwise the next round starts again from the
                // last saved state.
                Kaydet(durum);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("SIEM durum turu atlandi: " + ex.Message, nameof(SiemDurumYayinci));
            }
            finally
            {
                Interlocked.Exchange(ref _calisiyor, 0);
            }
        }

        private static void WindowsGuvenligi(Dictionary<string, string> durum)
        {
            var status = WindowsSecurityService.GetSecurityStatus();
            // A missing or unavailable status publishes nothing and leaves the stored ws digest
            // untouched.
            if (status == null || !status.StatusAvailable)
            {
                return;
            }

            var alanlar = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["firewall_enabled"] = B(status.FirewallEnabled),
                ["av_enabled"] = B(status.AvEnabled),
                ["realtime_enabled"] = B(status.RealTimeProtectionEnabled),
                ["definitions_up_to_date"] = B(status.DefinitionsUpToDate),
                ["service_healthy"] = B(status.ServiceHealthy),
                ["cloud_protection"] = B(status.CloudProtectionEnabled)
            };

            var ozet = Ozet(alanlar);
            if (Degismedi(durum, "ws", ozet))
            {
                return;
            }

            durum.TryGetValue("ws_alanlar", out var onceki);
            // Checks the flags stored by the previous publish to find any that went from 1 to 0;
            // any disabled flag raises the risk to medium.
            var kapanan = KapananAlanlar(onceki, alanlar);
            var risk = kapanan.Count > 0 ? "medium" : "low";
            var kayit = Olustur("posture.windows_security", risk, ozet, alanlar);
            if (kapanan.Count > 0)
            {
                kayit.EkAlanlar["disabled"] = string.Join(",", kapanan);
            }

            Yayinla(kayit);
            durum["ws"] = ozet;
            // Stored as key=value pairs joined by ';', which is the format KapananAlanlar parses
            // on the next change.
            durum["ws_alanlar"] = string.Join(";",
                alanlar.Select(a => a.Key + "=" + a.Value));
        }

        /// <summary>Önceden açık ("1") olup şimdi kapalı ("0") olan alanları döndürür.</summary>
        internal static List<string> KapananAlanlar(string oncekiSerilestirilmis, IDictionary<string, string> simdi)
        {
            var kapanan = new List<string>();
            // With no earlier record, every field now at "0" is reported, so a first run with the
            // firewall off reports firewall_enabled.
            if (string.IsNullOrEmpty(oncekiSerilestirilmis))
            {
                kapanan.AddRange(simdi.Where(a => a.Value == "0").Select(a => a.Key));
                return kapanan;
            }

            // Pairs without exactly one '=' are dropped, and a field absent before is not reported
            // even if it is now 0. Example: previous "av_enabled=1;firewall_enabled=0", now both
            // 0, gives only av_enabled.
            var onceki = oncekiSerilestirilmis.Split(';')
                .Select(p => p.Split('='))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1], StringComparer.Ordinal);

            foreach (var kvp in simdi)
            {
                if (kvp.Value == "0" && onceki.TryGetValue(kvp.Key, out var eski) && eski == "1")
                {
                    kapanan.Add(kvp.Key);
                }
            }

            return kapanan;
        }

        private static async Task KasaSagligiAsync(Dictionary<string, string> durum)
        {
            IpcShelterStatus status;
            try
            {
                // Any failure reaching the shelter endpoint, or a null reply, ends the step
                // silently without touching state.
                status = await RansomIpcIstemci.ShelterStatusAsync(CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            if (status == null)
            {
                return;
            }

            // ToplamBayut takes precedence over TotalBytes when present.
            var bayut = status.ToplamBayut ?? status.TotalBytes;
            var kota = status.KotaEtkin;
            // Percentage of the effective quota in use, capped at 100, or -1 when the quota is
            // missing or zero. Example: 850 of 1000 gives 85, which is "high" (80–94); 95 or more
            // is "full".
            var yuzde = kota.HasValue && kota.Value > 0
                ? (int)Math.Min(100, bayut * 100 / kota.Value)
                : -1;

            var kotaDurumu = yuzde < 0 ? "unknown" : (yuzde >= 95 ? "full" : (yuzde >= 80 ? "high" : "ok"));
            var korunanKok = status.KorunanKokSayisi;
            var korunanSinif = korunanKok == null ? "unknown" : (korunanKok > 0 ? "configured" : "none");

            var snapshotSinifi = "unknown";
            var snapshotMetni = status.SonSnapshotEtkin;
            // Timestamps without a zone are read as UTC. A blank or unparsable value stays
            // "unknown", and one older than two days is "stale".
            if (!string.IsNullOrWhiteSpace(snapshotMetni) &&
                DateTime.TryParse(snapshotMetni, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var snapshotUtc))
            {
                snapshotSinifi = DateTime.UtcNow - snapshotUtc > TimeSpan.FromDays(2) ? "stale" : "fresh";
            }

            var alanlar = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["quota_state"] = kotaDurumu,
                ["protected_roots"] = korunanSinif,
                ["snapshot_age"] = snapshotSinifi
            };

            // Only the three classes feed the digest, so changes to the exact percent or file
            // count within the same class publish nothing.
            var ozet = Ozet(alanlar);
            if (Degismedi(durum, "shelter", ozet))
            {
                return;
            }

            // A full quota, a stale snapshot or zero protected roots makes the event medium;
            // unknown classes do not.
            var supheli = kotaDurumu == "full"
                          || snapshotSinifi == "stale"
                          || korunanSinif == "none";
            var kayit = Olustur("shelter.health", supheli ? "medium" : "low", ozet, alanlar);
            if (yuzde >= 0)
            {
                kayit.EkAlanlar["quota_percent"] = yuzde.ToString(CultureInfo.InvariantCulture);
            }

            kayit.EkAlanlar["files"] = (status.DosyaSayisi ?? status.Total)
                .ToString(CultureInfo.InvariantCulture);

            Yayinla(kayit);
            durum["shelter"] = ozet;
        }

        private static async Task ZafiyetOzetiAsync(Dictionary<string, string> durum, DateTime simdi)
        {
            // Tarama ağırdır; her durum turunda tekrar koşturmak yerine
            // günde bir kez yapılır.
            if (durum.TryGetValue("vuln_son_tarama", out var sonStr) &&
                DateTime.TryParse(sonStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var sonTarama) &&
                simdi - sonTarama.ToUniversalTime() < ZafiyetPeriyodu)
            {
                return;
            }

            List<WindowsVulnerabilityFinding> bulgular;
            try
            {
                bulgular = await WindowsVulnerabilityAuditService.Instance.ScanAsync().ConfigureAwait(false);
            }
            catch
            {
                // A scan that throws records no timestamp, so it is retried on the next
                // fifteen-minute round.
                return;
            }

            // Recorded before the null check, so a null result also waits a full day before the
            // next scan.
            durum["vuln_son_tarama"] = simdi.ToString("o");
            if (bulgular == null)
            {
                return;
            }

            int Say(string kod) => bulgular.Count(b => string.Equals(b.SeverityCode, kod, StringComparison.OrdinalIgnoreCase));
            // High and Critical are counted together, ignoring case; other codes count only toward
            // checks.
            var yuksek = Say("High") + Say("Critical");
            var orta = Say("Medium");

            var alanlar = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["high"] = yuksek.ToString(CultureInfo.InvariantCulture),
                ["medium"] = orta.ToString(CultureInfo.InvariantCulture),
                ["checks"] = bulgular.Count.ToString(CultureInfo.InvariantCulture)
            };

            // checks is part of the digest, so a change in the total number of findings
            // republishes even when the severity counts are unchanged.
            var ozet = Ozet(alanlar);
            if (Degismedi(durum, "vuln", ozet))
            {
                return;
            }

            var risk = yuksek > 0 ? "medium" : "low";
            var kayit = Olustur("vuln.audit_summary", risk, ozet, alanlar);
            var yuksekBulgular = bulgular
                .Where(b => string.Equals(b.SeverityCode, "High", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(b.SeverityCode, "Critical", StringComparison.OrdinalIgnoreCase))
                .Select(b => b.Title)
                .Take(10)
                .ToList();
            if (yuksekBulgular.Count > 0)
            {
                kayit.EkAlanlar["high_findings"] = SiemYuklemeFiltresi.Kirp(
                    string.Join(" | ", yuksekBulgular), 1000);
            }
            Yayinla(kayit);
            durum["vuln"] = ozet;
        }

        private static void AjanSagligi(Dictionary<string, string> durum, DateTime simdi)
        {
            string surum;
            try
            {
                // Falls back to "unknown" when the version is missing or reading it throws.
                surum = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                surum = "unknown";
            }

            // Includes the ws and shelter digests, so a change in either one also changes the
            // agent digest and republishes health.
            var alanlar = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["agent_version"] = surum,
                ["os_version"] = Environment.OSVersion.Version.ToString(),
                ["is_64bit"] = B(Environment.Is64BitOperatingSystem),
                ["windows_security"] = durum.TryGetValue("ws", out var ws) ? ws : "unknown",
                ["shelter"] = durum.TryGetValue("shelter", out var shelter) ? shelter : "unknown"
            };

            var ozet = Ozet(alanlar);
            // The day comes from simdi, which TurAsync takes from UtcNow, so the daily boundary is
            // UTC midnight.
            var gun = simdi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Sağlık özeti periyodik olarak (günde bir kez) yayınlanır; böylece
            // uzun süre değişmeyen bir durum içinde "hâlâ canlı" sinyali olur.
            if (Degismedi(durum, "agent", ozet) &&
                durum.TryGetValue("agent_gun", out var eskiGun) && eskiGun == gun)
            {
                return;
            }

            // Appending the day to the digest gives each day's health event its own identifier.
            Yayinla(Olustur("agent.health", "low", ozet + "|" + gun, alanlar));
            durum["agent"] = ozet;
            durum["agent_gun"] = gun;
        }

        private static string B(bool v)
        {
            return v ? "1" : "0";
        }

        /// <summary>
        /// Sorts the keys ordinally before building key=value strings, so the result depends only
        /// on the contents, not on dictionary order.
        /// </summary>
        internal static string Ozet(IDictionary<string, string> alanlar)
        {
            return SecurityEventFactory.DeterministikKimlik(alanlar
                .OrderBy(a => a.Key, StringComparer.Ordinal)
                .Select(a => a.Key + "=" + a.Value)
                .ToArray());
        }

        internal static bool Degismedi(IDictionary<string, string> durum, string anahtar, string ozet)
        {
            // A missing key counts as changed, so the first round after state is lost publishes
            // every category.
            return durum.TryGetValue(anahtar, out var onceki) && string.Equals(onceki, ozet, StringComparison.Ordinal);
        }

        internal static OlayKaydi Olustur(string taxonomy, string risk, string ozet,
            IDictionary<string, string> alanlar)
        {
            // The identifier is built from the taxonomy and the digest, so the same category in
            // the same state gets the same identifier.
            var kayit = new OlayKaydi
            {
                OlayKimligi = SecurityEventFactory.DeterministikKimlik(taxonomy, ozet),
                Zaman = DateTime.UtcNow,
                OlayTuru = taxonomy,
                Taxonomy = taxonomy,
                Status = "detected",
                Risk = risk,
                Onem = SecurityRiskLevel.ToOnem(risk),
                CihazAdi = Environment.MachineName
            };

            // Copied into EkAlanlar; callers may then add fields such as disabled or quota_percent
            // before publishing.
            foreach (var alan in alanlar)
            {
                kayit.EkAlanlar[alan.Key] = alan.Value;
            }

            SecurityEventFactory.EnrichDefaults(kayit);
            return kayit;
        }

        private static void Yayinla(OlayKaydi kayit)
        {
            try
            {
                // Failures are logged and swallowed, and the caller still stores the new digest,
                // so a lost event is not sent again until the state changes.
                OlayToplayici.Ornek.GuvenlikOlayiEkle(kayit);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("SIEM durum olayi eklenemedi: " + ex.Message, nameof(SiemDurumYayinci));
            }
        }

        private Dictionary<string, string> Yukle()
        {
            try
            {
                if (File.Exists(_durumYolu))
                {
                    var json = File.ReadAllText(_durumYolu);
                    // Files of 64 KiB or more are ignored and the round starts with empty state,
                    // as do missing files, bad JSON and read errors.
                    if (json.Length < 64 * 1024)
                    {
                        var okunan = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                        if (okunan != null)
                        {
                            // Copied with an ordinal comparer so key lookups stay case-sensitive.
                            return new Dictionary<string, string>(okunan, StringComparer.Ordinal);
                        }
                    }
                }
            }
            catch
            {
            }

            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private void Kaydet(Dictionary<string, string> durum)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_durumYolu));
                // Writes to a .tmp sibling first and then swaps it in, so a failure during the
                // write leaves the existing state file whole. File.Replace needs an existing
                // target, hence Move for the first save.
                var gecici = _durumYolu + ".tmp";
                File.WriteAllText(gecici, JsonConvert.SerializeObject(durum));
                if (File.Exists(_durumYolu))
                {
                    File.Replace(gecici, _durumYolu, null);
                }
                else
                {
                    File.Move(gecici, _durumYolu);
                }
            }
            catch
            {
            }
        }
    }
}
