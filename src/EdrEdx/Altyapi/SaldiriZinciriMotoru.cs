/*
 * Correlates security telemetry events into attack chains and returns one report when a chain
 * looks like an attack. IslemYap is the only entry point. It prunes stale state, records the
 * process name, classifies the event into a stage, and attaches the stage to a chain found by PID,
 * parent PID or recency. A chain is reported once it holds at least three distinct stage kinds and
 * at least one high-risk signal. A bounded set of recent chain identifiers keeps the same chain
 * from being reported twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// Kill-chain yeniden kurma. Farklı telemetri olaylarını (süreç başlama → şüpheli türeme →
    /// dosya yazma → ağ → tespit) tek bir saldırı hikayesine bağlar.
    /// </summary>
    public sealed class SaldiriZinciriMotoru
    {
        /// <summary>
        /// Guards every mutable collection below; IslemYap holds it for the whole call, so the
        /// helper methods assume it is already held.
        /// </summary>
        private readonly object _kilit = new object();
        private readonly List<Zincir> _zincirler = new List<Zincir>();
        /// <summary>
        /// PID to normalized process name, used to look up a parent's name when a child event
        /// arrives; pruned together with _pidZaman.
        /// </summary>
        private readonly Dictionary<int, string> _pidAd = new Dictionary<int, string>();
        private readonly Dictionary<int, DateTime> _pidZaman = new Dictionary<int, DateTime>();
        /// <summary>
        /// Identifiers of recently reported chains; _sonZincirSirasi keeps their insertion order so
        /// the oldest can be evicted first.
        /// </summary>
        private readonly HashSet<string> _sonZincirKimlikleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<string> _sonZincirSirasi = new Queue<string>();

        /// <summary>
        /// Chains idle longer than this, and PIDs not seen for this long, are dropped by Buda.
        /// </summary>
        private static readonly TimeSpan Pencere = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Five file-write stages in one chain mark it high risk even with no other high-risk
        /// event.
        /// </summary>
        private const int DosyaYazmaBurstEsigi = 5;
        /// <summary>
        /// Counts distinct stage kinds, not stage records, so repeated file writes count as one.
        /// </summary>
        private const int MinAsamaSayisi = 3;
        private const int SonZincirKapasite = 100;
        /// <summary>
        /// Maximum length of a stage's detail text.
        /// </summary>
        private const int DetaySiniri = 120;

        internal static readonly HashSet<string> OfficeSurecleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "winword.exe", "excel.exe", "powerpnt.exe", "msaccess.exe", "mspub.exe", "outlook.exe", "visio.exe" };

        internal static readonly HashSet<string> ScriptYorumlayicilari = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "wmic.exe" };

        private static readonly Regex ShadowCopySilmeDeseni = new Regex(
            @"vssadmin.*delete.*shadows|wbadmin.*delete.*catalog|bcdedit.*recoveryenabled.*no|wmic.*shadowcopy.*delete",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        internal static bool ShadowCopySilmeKomutuMu(string komutSatiri)
        {
            if (string.IsNullOrWhiteSpace(komutSatiri)) return false;
            return ShadowCopySilmeDeseni.IsMatch(komutSatiri);
        }

        /// <summary>
        /// Mutable per-chain state, owned by the engine and touched only under _kilit.
        /// </summary>
        private sealed class Zincir
        {
            public int KokPid { get; set; }
            public string KokAd { get; set; }
            public DateTime IlkZaman { get; set; }
            public DateTime SonZaman { get; set; }
            public HashSet<int> Pidler { get; } = new HashSet<int>();
            public List<ZincirAsamaKaydi> Asamalar { get; } = new List<ZincirAsamaKaydi>();
            public HashSet<ZincirAsamaTuru> AsamaTurleri { get; } = new HashSet<ZincirAsamaTuru>();
            public int DosyaYazmaSayisi { get; set; }
            public bool YuksekRiskliAsamaVar { get; set; }
            /// <summary>
            /// Set after the first report, or after a duplicate identifier is seen, so a chain
            /// yields at most one SaldiriZinciri.
            /// </summary>
            public bool RaporEdildi { get; set; }
        }

        public SaldiriZinciri IslemYap(ZincirOlayGirdisi girdi)
        {
            if (girdi == null) return null;
            lock (_kilit)
            {
                // A missing timestamp falls back to the current time, and pruning and all chain
                // times then use this value.
                var simdi = girdi.ZamanUtc == default ? DateTime.UtcNow : girdi.ZamanUtc;
                Buda(simdi);

                // The name is stored before the parent lookup so that later children of this PID
                // can resolve it as their parent.
                if (girdi.Pid > 0 && !string.IsNullOrWhiteSpace(girdi.SurecAdi))
                {
                    _pidAd[girdi.Pid] = SurecAdiNormalize(girdi.SurecAdi);
                    _pidZaman[girdi.Pid] = simdi;
                }

                string ebeveynAdi = null;
                if (girdi.EbeveynPid.HasValue && girdi.EbeveynPid.Value > 0)
                    _pidAd.TryGetValue(girdi.EbeveynPid.Value, out ebeveynAdi);

                bool yuksekRiskli;
                var asama = Siniflandir(girdi, ebeveynAdi, out yuksekRiskli);
                // Unrecognized events return early, so they neither create chains nor refresh
                // SonZaman.
                if (asama == ZincirAsamaTuru.Yok) return null;

                var zincir = ZincirBulVeyaOlustur(girdi, simdi);
                zincir.SonZaman = simdi;
                if (girdi.Pid > 0) zincir.Pidler.Add(girdi.Pid);

                zincir.Asamalar.Add(new ZincirAsamaKaydi
                {
                    Tur = AsamaAdi(asama),
                    ZamanUtc = simdi.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    Detay = KisaDetay(girdi)
                });
                zincir.AsamaTurleri.Add(asama);

                // Example: with the threshold at 5, the fifth file event on a chain sets
                // YuksekRiskliAsamaVar, and the flag stays set.
                if (asama == ZincirAsamaTuru.DosyaYazma)
                {
                    zincir.DosyaYazmaSayisi++;
                    if (zincir.DosyaYazmaSayisi >= DosyaYazmaBurstEsigi)
                        zincir.YuksekRiskliAsamaVar = true;
                }
                if (yuksekRiskli) zincir.YuksekRiskliAsamaVar = true;

                // Stages are still appended to an already reported chain before this check, so it
                // keeps living while active.
                if (zincir.RaporEdildi) return null;
                // Example: process_start, file_write and a network.c2 event give three distinct
                // kinds plus a high-risk flag, so the chain is reported.
                if (zincir.AsamaTurleri.Count < MinAsamaSayisi) return null;
                if (!zincir.YuksekRiskliAsamaVar) return null;

                var kimlik = DeterministikKimlik(zincir);
                // An identifier already in the recent set means an equal chain was reported, so
                // this one is silenced without output.
                if (!_sonZincirKimlikleri.Add(kimlik))
                {
                    zincir.RaporEdildi = true;
                    return null;
                }
                _sonZincirSirasi.Enqueue(kimlik);
                // Keeps at most 100 identifiers, evicting in FIFO order; an evicted identifier
                // could be reported again.
                while (_sonZincirSirasi.Count > SonZincirKapasite)
                    _sonZincirKimlikleri.Remove(_sonZincirSirasi.Dequeue());

                zincir.RaporEdildi = true;
                return new SaldiriZinciri
                {
                    ZincirKimligi = kimlik,
                    KokSurec = zincir.KokAd,
                    KokPid = zincir.KokPid,
                    Asamalar = zincir.Asamalar.ToList(),
                    YuksekRiskliAsamaVar = zincir.YuksekRiskliAsamaVar
                };
            }
        }

        /// <summary>
        /// Lookup tries the event's own PID first, then its parent PID, and for a PID-less event
        /// the most recently active chain. If none matches, the method creates a new chain rooted
        /// at this event.
        /// </summary>
        private Zincir ZincirBulVeyaOlustur(ZincirOlayGirdisi girdi, DateTime simdi)
        {
            Zincir zincir = null;
            if (girdi.Pid > 0)
                zincir = _zincirler.FirstOrDefault(z => z.Pidler.Contains(girdi.Pid));
            if (zincir == null && girdi.EbeveynPid.HasValue && girdi.EbeveynPid.Value > 0)
                zincir = _zincirler.FirstOrDefault(z => z.Pidler.Contains(girdi.EbeveynPid.Value));
            // PID'siz olay son aktif zincire bağlanır.
            if (zincir == null && girdi.Pid <= 0)
                zincir = _zincirler.OrderByDescending(z => z.SonZaman).FirstOrDefault();

            if (zincir != null) return zincir;

            // A name that is missing or whitespace becomes "unknown"; the root PID may be zero or
            // negative for PID-less events.
            var ad = SurecAdiNormalize(girdi.SurecAdi);
            zincir = new Zincir
            {
                KokPid = girdi.Pid,
                KokAd = string.IsNullOrWhiteSpace(ad) ? "unknown" : ad,
                IlkZaman = simdi,
                SonZaman = simdi
            };
            _zincirler.Add(zincir);
            return zincir;
        }

        /// <summary>
        /// Maps the taxonomy string case-insensitively to a stage kind and reports through
        /// yuksekRiskli whether that event alone is high risk.
        /// </summary>
        private static ZincirAsamaTuru Siniflandir(ZincirOlayGirdisi girdi, string ebeveynAdi, out bool yuksekRiskli)
        {
            yuksekRiskli = false;
            // A null taxonomy becomes empty, matches nothing, and yields Yok.
            string t = (girdi.Taxonomy ?? string.Empty).Trim();

            if (string.Equals(t, "process.started", StringComparison.OrdinalIgnoreCase))
            {
                // Shadow-copy deletion is checked before the parent-child test, so such a command
                // is classified as defense evasion even when spawned by an Office process.
                if (ShadowCopySilmeKomutuMu(girdi.KomutSatiri))
                {
                    yuksekRiskli = true;
                    return ZincirAsamaTuru.SavunmaKacirma;
                }
                if (SupheliCocukMu(girdi, ebeveynAdi))
                {
                    yuksekRiskli = true;
                    return ZincirAsamaTuru.SupheliCocuk;
                }
                return ZincirAsamaTuru.SurecBaslangici;
            }

            if (string.Equals(t, "file.created", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "file.modified", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "file.renamed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "file.deleted", StringComparison.OrdinalIgnoreCase))
                return ZincirAsamaTuru.DosyaYazma;

            if (string.Equals(t, "network.connection", StringComparison.OrdinalIgnoreCase))
                return ZincirAsamaTuru.AgBaglantisi;

            // These network kinds share the network stage with plain connections but also mark the
            // chain high risk.
            if (string.Equals(t, "network.c2", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "network.bruteforce", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "network.port_scan", StringComparison.OrdinalIgnoreCase))
            {
                yuksekRiskli = true;
                return ZincirAsamaTuru.AgBaglantisi;
            }

            if (string.Equals(t, "threat.neutralized", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "process.contained", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "process.blocked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "file.quarantined", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "integrity.violation", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("ransomware.", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("malware.", StringComparison.OrdinalIgnoreCase))
            {
                yuksekRiskli = true;
                return ZincirAsamaTuru.Tespit;
            }

            return ZincirAsamaTuru.Yok;
        }

        /// <summary>
        /// Flags two cases: a script interpreter started by an Office process, or powershell, pwsh
        /// or cmd with an encoded-command marker. The parent name is already normalized because it
        /// comes from _pidAd.
        /// </summary>
        private static bool SupheliCocukMu(ZincirOlayGirdisi girdi, string ebeveynAdi)
        {
            var cocuk = SurecAdiNormalize(girdi.SurecAdi);
            if (string.IsNullOrWhiteSpace(cocuk)) return false;

            if (!string.IsNullOrWhiteSpace(ebeveynAdi) &&
                OfficeSurecleri.Contains(ebeveynAdi) && ScriptYorumlayicilari.Contains(cocuk))
                return true;

            if ((cocuk == "powershell.exe" || cocuk == "pwsh.exe" || cocuk == "cmd.exe") &&
                EncodedKomutMu(girdi.KomutSatiri))
                return true;

            return false;
        }

        /// <summary>
        /// Case-insensitive substring checks. The short flags need a trailing space, so "-enc" at
        /// the very end of the line does not match.
        /// </summary>
        internal static bool EncodedKomutMu(string komutSatiri)
        {
            if (string.IsNullOrWhiteSpace(komutSatiri)) return false;
            var k = komutSatiri.ToLowerInvariant();
            return k.Contains("-enc ") || k.Contains("-ec ") || k.Contains("-e ") ||
                   k.Contains("-encodedcommand") || k.Contains("frombase64string");
        }

        private static string AsamaAdi(ZincirAsamaTuru tur)
        {
            switch (tur)
            {
                case ZincirAsamaTuru.SurecBaslangici: return "process_start";
                case ZincirAsamaTuru.SupheliCocuk: return "suspicious_child";
                case ZincirAsamaTuru.DosyaYazma: return "file_write";
                case ZincirAsamaTuru.AgBaglantisi: return "network";
                case ZincirAsamaTuru.Tespit: return "detection";
                case ZincirAsamaTuru.SavunmaKacirma: return "defense_evasion";
                default: return "none";
            }
        }

        /// <summary>
        /// Keeps the text after the last backslash or slash, lowercased. Example:
        /// "C:\Windows\System32\CMD.EXE" gives "cmd.exe". A path ending in a separator is kept
        /// whole.
        /// </summary>
        internal static string SurecAdiNormalize(string ad)
        {
            if (string.IsNullOrWhiteSpace(ad)) return null;
            var s = ad.Trim();
            int idx = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
            if (idx >= 0 && idx + 1 < s.Length) s = s.Substring(idx + 1);
            return s.ToLowerInvariant();
        }

        /// <summary>
        /// Prefers the supplied short detail and falls back to the process name, trimmed and cut to
        /// 120 characters.
        /// </summary>
        private static string KisaDetay(ZincirOlayGirdisi girdi)
        {
            var s = (string.IsNullOrWhiteSpace(girdi.KisaDetay) ? (girdi.SurecAdi ?? string.Empty) : girdi.KisaDetay).Trim();
            if (s.Length > DetaySiniri) s = s.Substring(0, DetaySiniri);
            return s;
        }

        /// <summary>
        /// Hashes root PID, root name and the minute of first activity. Two chains with the same
        /// root started in the same minute therefore get the same identifier. The first 16 SHA-256
        /// bytes become 32 hex characters.
        /// </summary>
        private static string DeterministikKimlik(Zincir zincir)
        {
            var ham = string.Join("|", "attack.chain",
                zincir.KokPid.ToString(CultureInfo.InvariantCulture),
                zincir.KokAd ?? string.Empty,
                zincir.IlkZaman.ToString("yyyyMMddHHmm"));
            using (var sha = SHA256.Create())
            {
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(ham));
                var sb = new StringBuilder(32);
                for (int i = 0; i < 16; i++) sb.Append(b[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs at the start of every call before new state is added. Comparisons use the event
        /// time, so an older timestamp prunes nothing.
        /// </summary>
        private void Buda(DateTime simdi)
        {
            _zincirler.RemoveAll(z => simdi - z.SonZaman > Pencere);
            foreach (var kv in _pidZaman.ToArray())
                if (simdi - kv.Value > Pencere) { _pidZaman.Remove(kv.Key); _pidAd.Remove(kv.Key); }
        }
    }
}
