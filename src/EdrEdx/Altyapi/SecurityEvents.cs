/*
 * Builds the product's uniform security event record (OlayKaydi) from several inputs: service IPC
 * containment and network events, a detected shadow-copy deletion attempt, anomaly rule matches,
 * quarantines, attack chains and restores. Containment events go through MapContainmentTip for
 * taxonomy, status, risk, severity, MITRE technique and action, then NativeEylemiUygula overrides
 * status and action with the native enforcement result. Record ids are either random GUIDs or
 * deterministic SHA-256 digests of key fields, so repeated deliveries of the same input yield the
 * same id. Inbound network events share one locked sliding-window table that counts connections
 * per remote address and port to flag brute force. Every builder ends with EnrichDefaults, which
 * fills blanks and mirrors taxonomy, status, risk and MITRE into the extra-field dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.EdrEdx.Altyapi
{
    //  Taksonomi / durum / risk / önem eşlemesi

    /// <summary>Olay kaydı üretirken konsola yığılmasın diye varsayılanları tek noktada doldurur.</summary>
    internal static class SecurityEventFactory
    {
        /// <summary>
        /// Key in EkAlanlar under which each record names its producer; the predicates below
        /// compare its value against the constants that follow.
        /// </summary>
        public const string KaynakAnahtari = "kaynak";
        public const string KaynakContainment = "containment";
        public const string KaynakAg = "ag"; // servis IPC "network"
        /// <summary>
        /// Prefix of the producer of the Peldano layer's events: the file events of its watched
        /// folders and its own verdicts. The Peldano page searches for it.
        /// </summary>
        public const string KaynakPeldanoKatman = "PeldanoKatman_";

        /// <summary>
        /// True only when the source value starts with the Peldano prefix, compared ordinally and
        /// so case-sensitively; a null record, null dictionary or missing key gives false.
        /// </summary>
        public static bool PeldanoKatmanKaynakliMi(OlayKaydi k)
        {
            string kaynak;
            return k?.EkAlanlar != null && k.EkAlanlar.TryGetValue(KaynakAnahtari, out kaynak)
                && kaynak != null && kaynak.StartsWith(KaynakPeldanoKatman, StringComparison.Ordinal);
        }

        /// <summary>Olayları kaynağına göre ayrıştırır (Operasyon akışı için).</summary>
        public static bool ServisAgDurumAilesiMi(OlayKaydi k)
        {
            // A record belongs to the service network/status family either by its source value
            // being exactly "ag", or, whatever its source, by one of the two health taxonomies.
            if (k == null) return false;
            string kaynak;
            if (k.EkAlanlar != null && k.EkAlanlar.TryGetValue(KaynakAnahtari, out kaynak) &&
                string.Equals(kaynak, KaynakAg, StringComparison.Ordinal))
                return true;
            return string.Equals(k.Taxonomy, "shelter.health", StringComparison.Ordinal)
                || string.Equals(k.Taxonomy, "agent.health", StringComparison.Ordinal);
        }

        /// <summary>Native bağlantıyla tutarlı tarih anahtarı: yyyy-MM-ddTHH:mm:ssZ (UTC, saniye).</summary>
        internal static string AgOlayKimligi(long ts, int pid, string surec, string uzakIp, int uzakPort)
        {
            // Seconds are formatted in UTC with the invariant culture, so the same Unix time
            // always gives the same text; for example ts 0 becomes "1970-01-01T00:00:00Z", and the
            // id is the hash of "net|1970-01-01T00:00:00Z|pid|process|ip:port".
            string tarih = DateTimeOffset.FromUnixTimeSeconds(ts)
                .UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            return DeterministikKimlik("net", tarih, pid.ToString(CultureInfo.InvariantCulture),
                (surec ?? string.Empty).Trim(), (uzakIp ?? string.Empty).Trim() + ":" + uzakPort.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Guards _gelenDenemeler, which every caller of BruteforceEsigiAsildiMi shares, so
        /// concurrent network events update the same counts safely.
        /// </summary>
        private static readonly object _bruteforceKilit = new object();
        /// <summary>
        /// Per "remoteIp|localPort" key, the UTC times of recent inbound attempts, oldest first;
        /// keys compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Queue<DateTime>> _gelenDenemeler =
            new Dictionary<string, Queue<DateTime>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The window and threshold together mean five or more attempts within 60 seconds from one
        /// address to one port count as brute force.
        /// </summary>
        private static readonly TimeSpan BruteforcePenceresi = TimeSpan.FromSeconds(60);
        private const int BruteforceEsik = 5;

        /// <summary>
        /// Matches the source value exactly (ordinal), unlike the Peldano check, which accepts a
        /// prefix.
        /// </summary>
        public static bool ContainmentKaynakliMi(OlayKaydi k)
        {
            string kaynak;
            return k?.EkAlanlar != null && k.EkAlanlar.TryGetValue(KaynakAnahtari, out kaynak)
                && string.Equals(kaynak, KaynakContainment, StringComparison.Ordinal);
        }
        /// <summary>
        /// Null input gives null. The mapping runs first, then the native action may override
        /// status and action, and only after both is the USB taxonomy decided, because it depends
        /// on the native action rather than on the mapped defaults.
        /// </summary>
        public static OlayKaydi FromContainment(IpcContainmentEvent evt)
        {
            if (evt == null) return null;
            // For a blank or whitespace tip all six outputs keep the mapping's defaults.
            MapContainmentTip(evt.Tip, out string taxonomy, out string status, out string risk, out string onem, out string mitre, out string action);
            NativeEylemiUygula(evt.Tip, evt.Action, ref status, ref action);
            // USB blok edilmediyse (AllowPolicy) taksonomi yalnız “bağlandı”; engelleme bilgisi ipucu alanına geçer.
            if (string.Equals((evt.Tip ?? string.Empty).Trim(), "usb_storage_attached", StringComparison.OrdinalIgnoreCase))
            {
                // Only for USB attach events: a native "Dismounted" (trimmed, any case) turns the
                // taxonomy into usb.storage_blocked and raises risk and severity to medium from
                // the mapping's low.
                taxonomy = UsbTaxonomy(evt.Action);
                if (taxonomy == "usb.storage_blocked")
                {
                    risk = "medium";
                    onem = OnemSeviyesi.Orta.ToString();
                }
            }
            // The event's own timestamp wins when it parses; an unparseable or empty value falls
            // back to the time of conversion.
            DateTime zamanUtc = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(evt.Ts) &&
                DateTime.TryParse(evt.Ts, null, DateTimeStyles.RoundtripKind, out DateTime gelenTs))
                zamanUtc = gelenTs.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(gelenTs, DateTimeKind.Utc) : gelenTs.ToUniversalTime();
            var kayit = new OlayKaydi
            {
                OlayKimligi = BuildContainmentEventId(evt, zamanUtc),
                Zaman = zamanUtc,
                OlayTuru = taxonomy,
                Onem = onem,
                Taxonomy = taxonomy,
                Status = status,
                Risk = risk,
                Mitre = mitre,
                TitleKey = null,
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Surec = new SurecBilgisi { Pid = evt.Pid, Ad = evt.Surec ?? string.Empty },
                Dosya = string.IsNullOrWhiteSpace(evt.Dizin) ? null : new DosyaBilgisi { Yol = evt.Dizin },
                IliskiKimligi = BuildIncidentId(evt.Pid, evt.Surec, taxonomy),
                Actions = string.IsNullOrWhiteSpace(action) ? new List<string>() : new List<string> { action },
            };
            // The raw tip and detail are kept beside the mapped taxonomy, so the original IPC
            // values stay visible.
            kayit.EkAlanlar["tip"] = evt.Tip ?? string.Empty;
            kayit.EkAlanlar["detay"] = evt.Detay ?? string.Empty;
            // Marks the record so ContainmentKaynakliMi recognises it later.
            kayit.EkAlanlar[KaynakAnahtari] = KaynakContainment;
            // The count is stored only when positive, so zero and negative counts leave no key.
            if (evt.Sayi > 0) kayit.EkAlanlar["sayi"] = evt.Sayi.ToString();
            // ------ geo enrichment ------
            if (!string.IsNullOrWhiteSpace(evt.Country)) kayit.EkAlanlar["country"] = evt.Country;
            if (!string.IsNullOrWhiteSpace(evt.Org)) kayit.EkAlanlar["org"] = evt.Org;
            if (!string.IsNullOrWhiteSpace(evt.Asn)) kayit.EkAlanlar["asn"] = evt.Asn;
            if (!string.IsNullOrWhiteSpace(evt.Trigger)) kayit.EkAlanlar["trigger"] = evt.Trigger;
            // The raw native action is also kept verbatim, before lower-casing, next to the
            // normalised action list.
            if (!string.IsNullOrWhiteSpace(evt.Action)) kayit.EkAlanlar["action"] = evt.Action;
            // Run last so the mirrored taxonomy, status and risk keys reflect the values set
            // above.
            EnrichDefaults(kayit);
            return kayit;
        }

        /// <summary>
        /// Each call records one attempt and reports whether the threshold is now reached. Example:
        /// attempts at 0, 10, 20, 30 and 40 seconds return true on the fifth; an attempt at 70
        /// seconds drops only the 0-second entry (70 &gt; 60, while 70 − 10 is not above 60),
        /// leaving five entries, so it is still true.
        /// </summary>
        private static bool BruteforceEsigiAsildiMi(string uzakIp, int port)
        {
            DateTime now = DateTime.UtcNow;
            // Key joins remote address and local port; a null address becomes empty, so all such
            // attempts on a port share one queue.
            string key = (uzakIp ?? string.Empty) + "|" + port;
            lock (_bruteforceKilit)
            {
                // Above 4096 keys the whole table is emptied, which caps memory but also resets
                // every pending count at once.
                if (_gelenDenemeler.Count > 4096) _gelenDenemeler.Clear();
                if (!_gelenDenemeler.TryGetValue(key, out Queue<DateTime> sira))
                {
                    sira = new Queue<DateTime>();
                    _gelenDenemeler[key] = sira;
                }
                // Entries strictly older than the window are removed from the front; the queue is
                // in time order because entries are only appended with the current time.
                while (sira.Count > 0 && now - sira.Peek() > BruteforcePenceresi)
                    sira.Dequeue();
                sira.Enqueue(now);
                return sira.Count >= BruteforceEsik;
            }
        }

        /// <summary>Servis IPC ağ olayı → taksonomi (bruteforce eşiği varsayılan 5/60sn).</summary>
        public static OlayKaydi FromNetwork(IpcNetworkEvent e)
        {
            // Null input gives null. Everything starts as a low-risk detected connection and is
            // raised only by the brute force check.
            if (e == null) return null;
            string taxonomy = "network.connection";
            string risk = "low";
            string onem = OnemSeviyesi.Dusuk.ToString();
            string status = "detected";
            bool bruteforce = false;
            // Only these four local ports are tracked, and only accepted connections are counted,
            // so outbound traffic never enters the brute force table.
            if (e.LocalPort == 22 || e.LocalPort == 23 || e.LocalPort == 3389 || e.LocalPort == 445)
            {
                if (string.Equals(e.Direction, "accept", StringComparison.OrdinalIgnoreCase) &&
                    BruteforceEsigiAsildiMi(e.RemoteIp, e.LocalPort))
                {
                    taxonomy = "network.bruteforce";
                    risk = "high";
                    onem = OnemSeviyesi.Yuksek.ToString();
                    bruteforce = true;
                }
            }
            // A zero or negative timestamp falls back to the current time; the id and Zaman both
            // use this one value, so they agree to the second.
            long ts = e.Ts > 0 ? e.Ts : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The id covers time, process id, name and remote endpoint only, so two events
            // differing only in local port, protocol or direction share an id.
            string kimlik = AgOlayKimligi(ts, e.Pid, e.Process, e.RemoteIp, e.RemotePort);
            var kayit = new OlayKaydi
            {
                OlayKimligi = kimlik,
                Zaman = DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime,
                OlayTuru = OlayTuru.AgBaglantisi.ToString(),
                Onem = onem,
                Taxonomy = taxonomy,
                Status = status,
                Risk = risk,
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Surec = new SurecBilgisi { Pid = e.Pid, Ad = e.Process ?? string.Empty },
                IliskiKimligi = BuildIncidentId(e.Pid, e.Process, taxonomy),
            };
            kayit.EkAlanlar[KaynakAnahtari] = KaynakAg;
            // Protocol defaults to "TCP" when absent.
            kayit.EkAlanlar["Protokol"] = e.Protocol ?? "TCP";
            // Direction shows "Gelen" only when it is exactly "accept" in this case; any other
            // value, including null, shows "Giden".
            kayit.EkAlanlar["Yon"] = e.Direction == "accept" ? "Gelen" : "Giden";
            kayit.EkAlanlar["YerelAdres"] = string.Format("{0}:{1}", e.LocalIp, e.LocalPort);
            kayit.EkAlanlar["UzakAdres"] = string.Format("{0}:{1}", e.RemoteIp, e.RemotePort);
            if (bruteforce)
                kayit.EkAlanlar["bruteforce_esik"] = string.Format("{0}+ baglanti/{1}sn", BruteforceEsik, BruteforcePenceresi.TotalSeconds);
            EnrichDefaults(kayit);
            return kayit;
        }

        /// <summary>
        /// Creates a separate critical ransomware record for a shadow-copy deletion attempt; null
        /// input gives null, and the id is random, so each call makes a distinct record.
        /// </summary>
        public static OlayKaydi FromShadowCopyDeletionAttempt(OlayKaydi kaynak)
        {
            if (kaynak == null) return null;
            var kayit = new OlayKaydi
            {
                OlayKimligi = Guid.NewGuid().ToString("N"),
                Zaman = DateTime.UtcNow,
                OlayTuru = "ransomware.detected",
                Onem = OnemSeviyesi.Yuksek.ToString(),
                Taxonomy = "ransomware.detected",
                Status = "detected",
                Risk = "critical",
                Mitre = "T1490",
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Surec = kaynak.Surec,
                IliskiKimligi = kaynak.IliskiKimligi,
            };
            kayit.EkAlanlar["teknik"] = "T1490";
            string komutSatiri;
            // The command line is carried over only when present and not blank.
            if (kaynak.EkAlanlar != null && kaynak.EkAlanlar.TryGetValue("KomutSatiri", out komutSatiri) &&
                !string.IsNullOrWhiteSpace(komutSatiri))
                kayit.EkAlanlar["KomutSatiri"] = komutSatiri;
            kayit.EkAlanlar["Uyari"] = Localizer.Get("OlayMerkeziShadowCopyDeleteDetected");
            EnrichDefaults(kayit);
            return kayit;
        }

        /// <summary>
        /// Returns null unless a rule and a positive match are both given; the source record is
        /// optional and only lends process, incident and extra fields.
        /// </summary>
        public static OlayKaydi FromAnomaly(AnomaliKural kural, AnomaliEslesme eslesme, OlayKaydi kaynak)
        {
            if (kural == null || eslesme == null || !eslesme.EslestiMi) return null;
            // The rule's risk is normalised first and the severity is then derived from it, so the
            // two always agree.
            string risk = SecurityRiskLevel.Normalize(kural.Risk);
            var kayit = new OlayKaydi
            {
                OlayKimligi = Guid.NewGuid().ToString("N"),
                Zaman = DateTime.UtcNow,
                OlayTuru = "anomaly.detected",
                Onem = SecurityRiskLevel.ToOnem(risk),
                Taxonomy = "anomaly.detected",
                Status = "detected",
                Risk = risk,
                Mitre = string.IsNullOrWhiteSpace(kural.Mitre) ? null : kural.Mitre,
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Surec = kaynak?.Surec,
                IliskiKimligi = kaynak?.IliskiKimligi,
            };
            kayit.EkAlanlar["KuralId"] = kural.Id ?? string.Empty;
            kayit.EkAlanlar["KuralAd"] = kural.Ad ?? string.Empty;
            kayit.EkAlanlar["KuralKategori"] = kural.Kategori ?? string.Empty;
            kayit.EkAlanlar["Kanit"] = eslesme.Kanit ?? string.Empty;
            string parentAd;
            // The parent-process name and command line are copied only when the source has
            // non-blank values.
            if (kaynak?.EkAlanlar != null && kaynak.EkAlanlar.TryGetValue("AnomaliParentAd", out parentAd) && !string.IsNullOrWhiteSpace(parentAd))
                kayit.EkAlanlar["ParentAd"] = parentAd;
            string komutSatiri;
            if (kaynak?.EkAlanlar != null && kaynak.EkAlanlar.TryGetValue("KomutSatiri", out komutSatiri) && !string.IsNullOrWhiteSpace(komutSatiri))
                kayit.EkAlanlar["KomutSatiri"] = komutSatiri;
            EnrichDefaults(kayit);
            return kayit;
        }

        /// <summary>
        /// No null check is needed: a null path becomes empty in the file info.
        /// </summary>
        public static OlayKaydi FromQuarantine(string originalPath, string threatLevel, string encryptedName)
        {
            var kayit = new OlayKaydi
            {
                OlayKimligi = Guid.NewGuid().ToString("N"),
                Zaman = DateTime.UtcNow,
                OlayTuru = "file.quarantined",
                Onem = OnemSeviyesi.Yuksek.ToString(),
                Taxonomy = "file.quarantined",
                Status = "quarantined",
                Risk = "high",
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Dosya = new DosyaBilgisi { Yol = originalPath ?? string.Empty },
                IliskiKimligi = BuildIncidentId(0, originalPath, "file.quarantined"),
                Actions = new List<string> { "quarantine" },
            };
            if (!string.IsNullOrWhiteSpace(threatLevel)) kayit.EkAlanlar["threat_level"] = threatLevel;
            if (!string.IsNullOrWhiteSpace(encryptedName)) kayit.EkAlanlar["encrypted_name"] = encryptedName;
            EnrichDefaults(kayit);
            return kayit;
        }

        /// <summary>Saldırı zinciri raporu — tüm aşamalar tek olay kaydına yapılandırılmış olarak yansır (yalnız bilgi amaçlı).</summary>
        public static OlayKaydi FromAttackChain(SaldiriZinciri zincir)
        {
            // Null input gives null. The chain id is reused as the record id, so the same chain
            // always yields the same record id.
            if (zincir == null) return null;
            var kayit = new OlayKaydi
            {
                OlayKimligi = zincir.ZincirKimligi,
                Zaman = DateTime.UtcNow,
                OlayTuru = "attack.chain",
                Onem = OnemSeviyesi.Yuksek.ToString(),
                Taxonomy = "attack.chain",
                Status = "detected",
                Risk = "high",
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Surec = zincir.KokPid > 0 || !string.IsNullOrWhiteSpace(zincir.KokSurec)
                    ? new SurecBilgisi { Pid = zincir.KokPid, Ad = zincir.KokSurec ?? string.Empty }
                    : null,
                IliskiKimligi = "chain-" + zincir.ZincirKimligi,
            };
            kayit.EkAlanlar["chain_id"] = zincir.ZincirKimligi;
            kayit.EkAlanlar["root_process"] = zincir.KokSurec ?? string.Empty;
            kayit.EkAlanlar["chain_stage_count"] = zincir.Asamalar.Count.ToString(CultureInfo.InvariantCulture);
            // Each stage renders as "Tur@ZamanUtc: Detay", joined with " | " into one flat string,
            // and the stage count is stored separately.
            kayit.EkAlanlar["chain_stages"] = string.Join(" | ", zincir.Asamalar.Select(a => a.Tur + "@" + a.ZamanUtc + ": " + a.Detay));
            EnrichDefaults(kayit);
            return kayit;
        }
        /// <summary>
        /// Translates a containment type into six record attributes. Matching is on the trimmed,
        /// lower-cased tip. The defaults set first hold for any output a case does not assign:
        /// cases without an onem assignment keep Yuksek, and those without a mitre assignment keep
        /// null.
        /// </summary>
        public static void MapContainmentTip(string tip,
                                             out string taxonomy, out string status, out string risk,
                                             out string onem, out string mitre, out string action)
        {
            taxonomy = "threat.neutralized";
            status = "blocked";
            risk = "critical";
            onem = OnemSeviyesi.Yuksek.ToString();
            mitre = null;
            action = "contain";

            // Blank tip returns with the defaults: threat.neutralized, blocked, critical, Yuksek
            // severity, action "contain".
            if (string.IsNullOrWhiteSpace(tip)) return;

            switch (tip.Trim().ToLowerInvariant())
            {
                case "threat_neutralized":
                    taxonomy = "threat.neutralized";
                    status = "resolved";
                    action = "kill";
                    mitre = "T1486";
                    break;
                case "honeypot_triggered":
                    taxonomy = "ransomware.detected";
                    status = "detected";
                    risk = "low";
                    onem = OnemSeviyesi.Dusuk.ToString();
                    action = "none";
                    mitre = "T1486";
                    break;
                case "vss_attack_blocked":
                    taxonomy = "ransomware.blocked";
                    status = "blocked";
                    action = "block_vss";
                    mitre = "T1490";
                    break;
                case "playbook_persistence_removed":
                case "playbook_ioc_quarantined":
                case "playbook_network_isolated":
                    taxonomy = "ransomware.blocked";
                    status = "resolved";
                    risk = "high";
                    // The action is the tip without its prefix, e.g. " Playbook_IOC_Quarantined"
                    // becomes "ioc_quarantined".
                    action = tip.Trim().ToLowerInvariant().Replace("playbook_", "");
                    mitre = "T1486";
                    break;
                case "ioa_match":
                    taxonomy = "ransomware.detected";
                    status = "detected";
                    risk = "medium";
                    onem = OnemSeviyesi.Orta.ToString();
                    action = "none";
                    mitre = null;
                    break;
                case "ransomware_stopped_multithread":
                    taxonomy = "ransomware.blocked";
                    status = "blocked";
                    action = "kill_tree";
                    mitre = "T1486";
                    break;
                case "vss_rollback_completed":
                    taxonomy = "ransomware.recovered";
                    status = "resolved";
                    risk = "high";
                    action = "vss_restore";
                    mitre = "T1490";
                    break;
                case "network_c2_precursor":
                    taxonomy = "network.c2";
                    status = "blocked";
                    action = "block_c2";
                    mitre = "T1071";
                    break;
                case "ram_keys_extracted":
                case "keys_extracted":
                    taxonomy = "ransomware.keys_extracted";
                    status = "resolved";
                    risk = "high";
                    action = "extract_keys";
                    mitre = "T1486";
                    break;
                case "process_terminated":
                case "process_contained":
                    taxonomy = "process.contained";
                    status = "isolated";
                    risk = "high";
                    action = "contain";
                    break;
                case "binary_quarantined":
                    taxonomy = "file.quarantined";
                    status = "quarantined";
                    risk = "high";
                    action = "quarantine";
                    break;
                case "hips_blocked":
                    taxonomy = "hips.blocked";
                    status = "blocked";
                    risk = "high";
                    action = "terminate";
                    mitre = "T1204";
                    break;
                case "hips_classified":
                    taxonomy = "hips.classified";
                    status = "detected";
                    risk = "medium";
                    onem = OnemSeviyesi.Orta.ToString();
                    action = "none";
                    mitre = "T1204";
                    break;
                case "exploit_rwx":
                    taxonomy = "exploit.detected";
                    status = "detected";
                    risk = "low";
                    action = "none";
                    mitre = "T1055";
                    break;
                case "process_injection":
                case "exploit_detected":
                    taxonomy = "exploit.detected";
                    status = "detected";
                    risk = "high";
                    action = "none";
                    mitre = "T1055";
                    break;
                case "hidden_process":
                case "rootkit_detected":
                case "hidden_driver":
                    taxonomy = "rootkit.detected";
                    status = "detected";
                    risk = "high";
                    action = "none";
                    mitre = "T1014";
                    break;
                case "process_camouflage":
                case "camouflage":
                    taxonomy = "rootkit.detected";
                    status = "detected";
                    risk = "medium";
                    onem = OnemSeviyesi.Orta.ToString();
                    action = "none";
                    mitre = "T1036";
                    break;
                case "usb_storage_attached":
                    taxonomy = "usb.storage_attached";
                    status = "detected";
                    risk = "low";
                    onem = OnemSeviyesi.Dusuk.ToString();
                    action = "none";
                    mitre = "T1052";
                    break;
                case "shelter_tamper":
                    taxonomy = "tamper.detected";
                    status = "detected";
                    risk = "high";
                    action = "none";
                    mitre = "T1490";
                    break;
                case "system_integrity_violation":
                    taxonomy = "integrity.violation";
                    status = "detected";
                    risk = "high";
                    action = "none";
                    break;
                case "system_posture":
                    taxonomy = "posture.changed";
                    status = "detected";
                    risk = "low";
                    onem = OnemSeviyesi.Dusuk.ToString();
                    action = "none";
                    break;
                case "appcontrol_blocked":
                    taxonomy = "appcontrol.blocked";
                    status = "blocked";
                    risk = "high";
                    action = "block_exec";
                    mitre = "T1204";
                    break;
                case "appcontrol_unlisted":
                    taxonomy = "appcontrol.unlisted";
                    status = "detected";
                    risk = "low";
                    onem = OnemSeviyesi.Dusuk.ToString();
                    action = "none";
                    break;
                case "appcontrol_circuit_breaker":
                    taxonomy = "appcontrol.circuit_breaker";
                    status = "detected";
                    risk = "medium";
                    onem = OnemSeviyesi.Orta.ToString();
                    action = "audit_fallback";
                    break;
                case "shelter_restored":
                    taxonomy = "file.restored";
                    status = "resolved";
                    risk = "medium";
                    onem = OnemSeviyesi.Orta.ToString();
                    action = "shelter_restore";
                    mitre = "T1486";
                    break;
                case "decrypted":
                    taxonomy = "ransomware.recovered";
                    status = "resolved";
                    risk = "high";
                    action = "decrypt";
                    mitre = "T1486";
                    break;
                case "key_extracted":
                    taxonomy = "ransomware.keys_extracted";
                    status = "resolved";
                    risk = "high";
                    action = "extract_keys";
                    mitre = "T1486";
                    break;
                case "burst_detected":
                    taxonomy = "ransomware.detected";
                    status = "detected";
                    risk = "high";
                    action = "none";
                    mitre = "T1486";
                    break;
                case "cloud_preexec_blocked":
                    taxonomy = "cloud.preexec_blocked";
                    status = "blocked";
                    risk = "high";
                    action = "terminate";
                    mitre = "T1204";
                    break;
                case "cloud_preexec_breaker":
                    taxonomy = "cloud.preexec_breaker";
                    status = "detected";
                    risk = "medium";
                    onem = OnemSeviyesi.Orta.ToString();
                    action = "audit_fallback";
                    break;
                // Any unknown tip becomes a high-risk security.alert whose action is the
                // normalised tip itself, e.g. "Foo_Bar " gives action "foo_bar".
                default:
                    taxonomy = "security.alert";
                    status = "detected";
                    risk = "high";
                    action = tip.Trim().ToLowerInvariant();
                    break;
            }
        }

        /// <summary>Native IPC eylemi (Terminated/Dismounted...) durum+eylemi gerçek sonuçla eş değerler —
        /// böylece olay yalnız "algılandı"/"contain" demez, OlayMerkezi için gerçek eylemi de taşır.</summary>
        internal static void NativeEylemiUygula(string tip, string nativeEylem, ref string status, ref string action)
        {
            // Both inputs are trimmed and lower-cased; an empty native action leaves status and
            // action exactly as the mapping set them.
            string k = (tip ?? string.Empty).Trim().ToLowerInvariant();
            string eylem = (nativeEylem ?? string.Empty).Trim().ToLowerInvariant();
            switch (k)
            {
                case "hips_blocked":
                case "exploit_detected":
                case "exploit_rwx":
                case "process_injection":
                case "appcontrol_blocked":
                case "cloud_preexec_blocked":
                    // For blocking-capable types, a terminated, blocked or killed result marks the
                    // event blocked; any other non-empty result, e.g. "Logged", keeps it at
                    // detected but records "logged" as the action.
                    if (eylem == "terminated" || eylem == "blocked" || eylem == "killed")
                    {
                        status = "blocked";
                        action = eylem;
                    }
                    else if (eylem.Length > 0)
                    {
                        status = "detected";
                        action = eylem;
                    }
                    break;
                case "usb_storage_attached":
                    // For USB, any non-empty result replaces the action, and only "dismounted"
                    // also changes the status to blocked; otherwise the mapped "detected" stays.
                    if (eylem.Length > 0)
                    {
                        action = eylem;
                        if (eylem == "dismounted") status = "blocked";
                    }
                    break;
            }
        }

        /// <summary>Enforcement sonucuna göre USB olayı: Dismounted → storage_blocked, değilse storage_attached.</summary>
        internal static string UsbTaxonomy(string nativeEylem)
        {
            // Null becomes empty and then falls through to usb.storage_attached.
            string eylem = (nativeEylem ?? string.Empty).Trim();
            return string.Equals(eylem, "dismounted", StringComparison.OrdinalIgnoreCase) ? "usb.storage_blocked" : "usb.storage_attached";
        }

        /// <summary>Verilen alan dizisinden 32-hex deterministik kimlik üretir.</summary>
        internal static string DeterministikKimlik(params string[] parcalar)
        {
            // Null parts become empty and a null array hashes an empty string; the parts are
            // joined with "|" before hashing, and only the first 16 of the 32 hash bytes are kept,
            // giving 32 lowercase hex characters.
            string birlesik = string.Join("|", (parcalar ?? new string[0]).Select(p => p ?? string.Empty));
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(birlesik));
                var sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Restore tamamından tek sonuç olayı üretir — kimlik aynı (kaynak,hedef,adet,dakika-kovası)
        /// için sabittir, tekrar geri yükleme aynı kimliği üretir.</summary>
        public static OlayKaydi FromRestore(string kaynak, string hedefYol, int adet, int basarisiz)
        {
            // The id hashes source, target, count and the time cut to the minute, so identical
            // restores within the same UTC minute share an id, while the failure count is not part
            // of it.
            DateTime zaman = DateTime.UtcNow;
            var kayit = new OlayKaydi
            {
                OlayKimligi = DeterministikKimlik("file.restored",
                    kaynak, hedefYol, adet.ToString(CultureInfo.InvariantCulture),
                    zaman.ToString("yyyy-MM-ddTHH:mmZ")),
                Zaman = zaman,
                OlayTuru = "file.restored",
                Onem = OnemSeviyesi.Orta.ToString(),
                Taxonomy = "file.restored",
                Status = "resolved",
                Risk = "medium",
                CihazAdi = Environment.MachineName,
                Dosya = string.IsNullOrWhiteSpace(hedefYol) ? null : new DosyaBilgisi { Yol = hedefYol },
                Actions = new List<string> { kaynak ?? "restore" },
            };
            kayit.EkAlanlar["restore_source"] = kaynak ?? string.Empty;
            kayit.EkAlanlar["restored"] = adet.ToString(CultureInfo.InvariantCulture);
            // The failure count is stored only when positive.
            if (basarisiz > 0) kayit.EkAlanlar["failed"] = basarisiz.ToString(CultureInfo.InvariantCulture);
            EnrichDefaults(kayit);
            return kayit;
        }

        /// <summary>
        /// Fills only what is missing, so values set by the builders are never replaced; it can
        /// also be called on records built elsewhere. Null input is ignored.
        /// </summary>
        public static void EnrichDefaults(OlayKaydi kayit)
        {
            if (kayit == null) return;
            if (string.IsNullOrWhiteSpace(kayit.OlayKimligi))
                kayit.OlayKimligi = Guid.NewGuid().ToString("N");
            // A default DateTime counts as unset and becomes the current UTC time.
            if (kayit.Zaman == default(DateTime)) kayit.Zaman = DateTime.UtcNow;
            if (string.IsNullOrWhiteSpace(kayit.CihazAdi)) kayit.CihazAdi = Environment.MachineName;
            if (string.IsNullOrWhiteSpace(kayit.KullaniciAdi)) kayit.KullaniciAdi = Environment.UserName;

            if (string.IsNullOrWhiteSpace(kayit.Taxonomy))
                kayit.Taxonomy = SecurityEventTaxonomy.FromOlayTuru(kayit.OlayTuru);
            if (string.IsNullOrWhiteSpace(kayit.Status))
                kayit.Status = "detected";
            else
                kayit.Status = SecurityEventStatus.Normalize(kayit.Status);
            if (string.IsNullOrWhiteSpace(kayit.Risk))
                kayit.Risk = SecurityRiskLevel.FromOnem(kayit.Onem);
            else
                kayit.Risk = SecurityRiskLevel.Normalize(kayit.Risk);

            if (kayit.EkAlanlar == null)
                kayit.EkAlanlar = new Dictionary<string, string>();
            // The final taxonomy, status and risk are always written into the extra fields,
            // overwriting any earlier keys of those names, and mitre only when set.
            kayit.EkAlanlar["taxonomy"] = kayit.Taxonomy;
            kayit.EkAlanlar["status"] = kayit.Status;
            kayit.EkAlanlar["risk"] = kayit.Risk;
            if (!string.IsNullOrWhiteSpace(kayit.Mitre))
                kayit.EkAlanlar["mitre"] = kayit.Mitre;
        }

        // ---------- Incident kimliği + deterministik ID ----------
        private static string BuildContainmentEventId(IpcContainmentEvent evt, DateTime zamanUtc)
        {
            // Uses the same join-hash-truncate scheme as DeterministikKimlik over time to the
            // second, tip, pid, process, folder and detail, so a re-delivered identical IPC event
            // gets the same id; the native action and count are not part of it.
            string ham = string.Join("|", new string[]
            {
                zamanUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                (evt.Tip ?? string.Empty).Trim(),
                evt.Pid.ToString(CultureInfo.InvariantCulture),
                (evt.Surec ?? string.Empty).Trim(),
                (evt.Dizin ?? string.Empty).Trim(),
                (evt.Detay ?? string.Empty).Trim(),
            });
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ham));
                var sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Groups events into an incident per category, UTC hour, process id and name, e.g. pid
        /// 1234 named "my app.exe" gives category-hour-"1234"-"my_app_exe"; pid 0 or less puts "x"
        /// in the pid slot.
        /// </summary>
        private static string BuildIncidentId(int pid, string name, string taxonomy)
        {
            string saat = DateTime.UtcNow.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);
            string ad = (name ?? string.Empty).Trim();
            // Names are cut to 48 characters before sanitising, so long paths still give bounded
            // ids.
            if (ad.Length > 48) ad = ad.Substring(0, 48);
            string kategori = SecurityEventTaxonomy.CategoryOf(taxonomy);
            return kategori + "-" + saat + "-" + (pid > 0 ? pid.ToString() : "x") + "-" + Sanitize(ad);
        }

        /// <summary>
        /// Letters, digits, '-' and '_' are kept and every other character becomes '_', keeping the
        /// length; a null or empty value becomes "unknown".
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value)) return "unknown";
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_') chars[i] = '_';
            }
            return new string(chars);
        }
    }

    /// <summary>Olay Merkezi başlık özet metrikleri.</summary>
    public sealed class OlayOzetIstatistik
    {
        public int BugunToplam { get; set; }
        public int BugunEngellenen { get; set; }
        public int BugunKarantina { get; set; }
        public int BugunKritik { get; set; }
        public int AktifTehdit { get; set; }
        public bool GuvenliGorunuyor { get; set; }
    }

    /// <summary>
    /// An anomaly rule as read by FromAnomaly: Risk is normalised there, and Id, Ad, Kategori and
    /// Mitre are copied into the record.
    /// </summary>
    public sealed class AnomaliKural
    {
        public string Id { get; set; }
        public string Ad { get; set; }
        public string Aciklama { get; set; }
        /// <summary>
        /// Free-form risk text; SecurityRiskLevel.Normalize maps it before it reaches a record.
        /// </summary>
        public string Risk { get; set; }
        public string Mitre { get; set; }
        public string Kategori { get; set; }
        public string VarsayilanDurum { get; set; }
    }

    /// <summary>
    /// Result of testing one rule; FromAnomaly returns null unless EslestiMi is true.
    /// </summary>
    public sealed class AnomaliEslesme
    {
        public bool EslestiMi { get; set; }
        public string KuralId { get; set; }
        /// <summary>
        /// The evidence text is stored as "Kanit" on the record, empty when null.
        /// </summary>
        public string Kanit { get; set; }
    }
}
