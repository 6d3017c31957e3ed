/*
 * Decides whether a URL should be flagged as phishing. It runs the URL through a fixed order of
 * allowlists, local block lists, cached threat-feed records and name-similarity heuristics, and it
 * keeps the JSON files those lists are stored in. The single lazily created instance loads the
 * phishing database, the USOM cache and the crt.sh certificate cache once. CheckUrl uses only
 * local and cached data, while CheckUrlAsync follows an IsSafe-true result with live crt.sh and
 * USOM queries whose answers are written back to those caches. Instance state sits behind one
 * lock, and the static USOM rate-limit state sits behind another lock and a one-slot semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolleTec.Localization;

namespace SolleTec.Services
{
    /// <summary>
    /// Phishing and malicious site protection service
    /// </summary>
    public class PhishingProtectionService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs the private constructor exactly once,
        /// on the first read of Instance, so the three persisted stores are loaded at that moment.
        /// </summary>
        private static readonly Lazy<PhishingProtectionService> LazyInstance = new Lazy<PhishingProtectionService>(() => new PhishingProtectionService());
        /// <summary>
        /// Guards _database, _usomCache, _ctCache and the blocked-sites cache fields. The Save
        /// methods take it again while a caller already holds it, which works because Monitor locks
        /// are re-entrant for the owning thread.
        /// </summary>
        private readonly object _lock = new object();

        public static PhishingProtectionService Instance => LazyInstance.Value;

        /// <summary>
        /// All five file paths are fixed in the constructor through AppPaths.ResolveDataFilePath
        /// and never change afterwards.
        /// </summary>
        private readonly string _phishingDatabasePath;
        private readonly string _blockedSitesPath;
        private readonly string _allowedSitesPath;
        private readonly string _usomCachePath;
        private readonly string _ctCachePath;
        private PhishingDatabase _database;
        private UsomCache _usomCache;
        private CtCache _ctCache;
        /// <summary>
        /// LoadBlockedSites hands out this shared instance. Methods that change the list clone it
        /// first, and SaveBlockedSites replaces this reference with the saved copy.
        /// </summary>
        private BlockedSitesList _blockedSitesCache;
        /// <summary>
        /// Holds the last-write time of the blocked-sites file when the cache was filled. MinValue
        /// stands for a missing file, so an absent file keeps returning the empty cached list.
        /// </summary>
        private DateTime _blockedSitesStampUtc = DateTime.MinValue;
        /// <summary>
        /// Shared by every USOM query, with a 10 second timeout and a 64 MB cap on how much
        /// response content is buffered.
        /// </summary>
        private static readonly HttpClient UsomClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 64L * 1024 * 1024 };
        /// <summary>crt.sh sorgulari kisa timeout — phishing taramasini engellemez.</summary>
        private static readonly HttpClient CtClient = new HttpClient { Timeout = TimeSpan.FromSeconds(4), MaxResponseContentBufferSize = 8L * 1024 * 1024 };
        /// <summary>
        /// Guards the static USOM state below: the miss dictionary, the next-allowed time and the
        /// backoff deadline.
        /// </summary>
        private static readonly object UsomRateLock = new object();
        // USOM'da kaydi olmayan domainler icin negatif sonuclari cachele (sorgu tekrarini onle).
        private static readonly Dictionary<string, DateTime> UsomMissUntil = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-slot gate, so at most one USOM request is in flight across all callers.
        /// SendUsomRequestAsync holds it for both the spacing wait and the request.
        /// </summary>
        private static readonly SemaphoreSlim UsomGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Earliest UTC time the next USOM request may start. It is set 250 ms after each request
        /// ends.
        /// </summary>
        private static DateTime _usomNextAllowedUtc = DateTime.MinValue;
        /// <summary>
        /// Set 10 minutes ahead after an HTTP 429. Until then QueryUsomDomainAsync returns null
        /// without sending anything.
        /// </summary>
        private static DateTime _usomBackoffUntilUtc = DateTime.MinValue;
        private static readonly TimeSpan UsomMinInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan UsomMissTtl = TimeSpan.FromHours(6);
        private static readonly TimeSpan UsomBackoff = TimeSpan.FromMinutes(10); // HTTP 429 sonrasi bekleme
        /// <summary>
        /// When the miss dictionary reaches this size, expired entries are dropped first and, if it
        /// is still full, it is emptied entirely.
        /// </summary>
        private const int UsomMissCacheLimit = 5000;

        /// <summary>
        /// Profesyonel olcek: yaygin marka domainleri + Levenshtein mesafesi → typosquatting tespiti.
        /// </summary>
        private static readonly string[] BrandDomains = new[]
        {
            "google.com","gmail.com","youtube.com",
            "microsoft.com","outlook.com","live.com","office.com",
            "apple.com","icloud.com",
            "amazon.com","paypal.com",
            "facebook.com","instagram.com","whatsapp.com","twitter.com","x.com","linkedin.com","github.com",
            "netflix.com","spotify.com","dropbox.com","adobe.com",
            "bankofamerica.com","wellsfargo.com","chase.com","citibank.com",
            "garanti.com.tr","akbank.com","isbank.com.tr","yapikredi.com.tr","ziraatbank.com.tr",
            "ptt.gov.tr","turkiye.gov.tr","e-devlet.gov.tr","edevlet.gov.tr","gib.gov.tr","nvi.gov.tr",
        };

        /// <summary>
        /// CertificateTransparency (crt.sh) + Levenshtein mesafesi → typosquat tespiti.
        /// Son 14 gun icinde yeni CT kaydi olan ve canli bir marka domainine yakin
        /// domainler phishing altyapisinin erken belirtisidir.
        /// </summary>
        private async Task<CtEnrichHit> TryCertificateTransparencyEnrichAsync(string domain)
        {
            // Blank input returns null. Otherwise the key is trimmed and lower-cased, so cache
            // entries and crt.sh queries use one spelling per domain.
            if (string.IsNullOrWhiteSpace(domain)) return null;
            string key = domain.Trim().ToLowerInvariant();
            // A cached hit younger than 12 hours is returned without any network call.
            CtEnrichHit cached = TryCtCacheLookup(key);
            if (cached != null) return cached;
            lock (_lock)
            {
                // A fresh entry found here must be a miss, because a fresh hit already returned
                // above. Returning null keeps a domain with no findings from being re-queried for
                // 12 hours.
                if (_ctCache?.Entries?.Any(e => e != null && string.Equals(e.Domain, key, StringComparison.OrdinalIgnoreCase) && ((DateTime.UtcNow - e.FetchedAtUtc) < TimeSpan.FromHours(12))) == true)
                    return null;
            }
            try
            {
                // The key is escaped into the q parameter, and output=json asks crt.sh for a JSON
                // array of certificate records.
                string query = $"https://crt.sh/?q={Uri.EscapeDataString(key)}&output=json";
                using (HttpResponseMessage response = await CtClient.GetAsync(query).ConfigureAwait(false))
                {
                    // A failed HTTP status is logged but not cached, so the next call tries again.
                    if (!response.IsSuccessStatusCode)
                    {
                        LoggingService.LogInfo($"CT (crt.sh) atlandi: HTTP {(int)response.StatusCode} domain={key}", "PhishingProtection");
                        return null;
                    }
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An empty body or an empty array means no certificates were found, and that
                    // is cached as a miss.
                    if (string.IsNullOrWhiteSpace(json) || json.Trim() == "[]")
                    {
                        CacheCtResult(key, false, 0, null);
                        return null;
                    }
                    JToken root;
                    // Unparseable JSON is logged and not cached, so the domain is queried again on
                    // the next check.
                    try { root = JToken.Parse(json); }
                    catch { LoggingService.LogInfo("CT (crt.sh) atlandi: JSON parse hatasi (mock kullanilmadi)", "PhishingProtection"); return null; }

                    // A result is cached as a hit with its confidence and reason, and anything
                    // else as a miss. Each CacheCtResult call also rewrites the cache file.
                    CtEnrichHit hit = AnalyzeCtPayload(key, root);
                    if (hit != null)
                    {
                        CacheCtResult(key, true, hit.Confidence, hit.Reason);
                        return hit;
                    }
                    CacheCtResult(key, false, 0, null);
                    return null;
                }
            }
            catch (TaskCanceledException)
            {
                // The 4 second CtClient timeout surfaces as TaskCanceledException. Like network
                // errors and any other exception, it is logged at info level and yields null, so
                // CT enrichment never throws to its caller.
                LoggingService.LogInfo($"CT (crt.sh) atlandi: zaman asimi domain={key}", "PhishingProtection");
                return null;
            }
            catch (HttpRequestException rx)
            {
                LoggingService.LogInfo($"CT (crt.sh) atlandi: ag yok veya baglanti hatasi — {rx.Message}", "PhishingProtection");
                return null;
            }
            catch (Exception ex)
            {
                LoggingService.LogInfo($"CT (crt.sh) atlandi: {ex.GetType().Name} — {ex.Message}", "PhishingProtection");
                return null;
            }
        }

        /// <summary>
        /// Looks up the exact domain case-insensitively and ignores entries older than 12 hours. A
        /// fresh miss returns null just like a missing entry, so callers cannot tell the two apart.
        /// </summary>
        private CtEnrichHit TryCtCacheLookup(string key)
        {
            lock (_lock)
            {
                CtCacheEntry hit = _ctCache?.Entries?.FirstOrDefault(e => e != null && string.Equals(e.Domain, key, StringComparison.OrdinalIgnoreCase));
                if (hit != null && (DateTime.UtcNow - hit.FetchedAtUtc) < TimeSpan.FromHours(12))
                {
                    if (!hit.IsHit) return null;
                    // A cached hit with no stored reason gets a generic crt.sh-cache text naming
                    // the domain.
                    return new CtEnrichHit { Confidence = hit.Confidence, Reason = hit.Reason ?? $"CT (crt.sh cache): {key}" };
                }
            }
            return null;
        }

        /// <summary>
        /// Sadece mevcut CT cache'inden okur — ag io YOK (sync <see cref="CheckUrlCore"/> icin).
        /// </summary>
        private CtEnrichHit TryCertificateTransparencyEnrichCachedOnly(string domain)
        {
            // Uses the same key normalization as the async path, so both read the same cache
            // entries. No request is ever started here, so a domain never queried before yields
            // null.
            if (string.IsNullOrWhiteSpace(domain)) return null;
            string key = domain.Trim().ToLowerInvariant();
            return TryCtCacheLookup(key);
        }

        /// <summary>
        /// A missing file, an unreadable file and a JSON null body all leave an empty CtCache in
        /// place instead of a null field.
        /// </summary>
        private void LoadCtCache()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_ctCachePath))
                    {
                        string json = File.ReadAllText(_ctCachePath);
                        _ctCache = JsonConvert.DeserializeObject<CtCache>(json) ?? new CtCache();
                    }
                    else
                    {
                        _ctCache = new CtCache();
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("CT cache yuklenemedi", "PhishingProtection", ex);
                    _ctCache = new CtCache();
                }
            }
        }

        /// <summary>
        /// Creates the data directory if needed and rewrites the whole cache as indented JSON.
        /// Write failures are only logged, and the in-memory cache remains the working copy.
        /// </summary>
        private void SaveCtCache()
        {
            lock (_lock)
            {
                try
                {
                    string directory = Path.GetDirectoryName(_ctCachePath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    File.WriteAllText(_ctCachePath, JsonConvert.SerializeObject(_ctCache, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("CT cache yazilamadi", "PhishingProtection", ex);
                }
            }
        }

        /// <summary>
        /// Updates the domain's entry in place, or appends a new one, then stamps it with the
        /// current UTC time that the 12 hour freshness checks compare against.
        /// </summary>
        private void CacheCtResult(string domain, bool isHit, int confidence, string reason)
        {
            lock (_lock)
            {
                if (_ctCache == null) _ctCache = new CtCache();
                CtCacheEntry existing = _ctCache.Entries.FirstOrDefault(e => e != null && string.Equals(e.Domain, domain, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new CtCacheEntry { Domain = domain };
                    _ctCache.Entries.Add(existing);
                }
                existing.IsHit = isHit;
                existing.Confidence = confidence;
                existing.Reason = reason;
                // After this stamp, a loop trims the list to 500 entries from the front. Updated
                // entries keep their position, so the earliest-added domains are dropped first,
                // whatever their fetch time.
                existing.FetchedAtUtc = DateTime.UtcNow;
                while (_ctCache.Entries.Count > 500) _ctCache.Entries.RemoveAt(0);
            }
            // Saved after the lock is released; SaveCtCache takes the lock itself.
            SaveCtCache();
        }

        /// <summary>
        /// Scans every crt.sh record. Any not_before within the last 14 days sets one shared
        /// recency flag, and every name in name_value is tested for a typosquat, keeping the
        /// closest one. The flag and the best name are tracked separately, so one recent
        /// certificate anywhere in the result pairs with a close name from any record.
        /// </summary>
        private static CtEnrichHit AnalyzeCtPayload(string domain, JToken root)
        {
            if (root == null || root.Type != JTokenType.Array) return null;
            var recentThreshold = DateTime.UtcNow.AddDays(-14);
            string bestBrand = null, bestSubdomain = null;
            int bestDistance = int.MaxValue;
            bool anyRecent = false;
            foreach (var item in root.Children())
            {
                string nameValue = item?["name_value"]?.ToString();
                string notBefore = item?["not_before"]?.ToString();
                if (string.IsNullOrWhiteSpace(nameValue)) continue;
                // Timestamps without a zone are read as UTC. A missing or unparseable not_before
                // simply does not count as recent.
                if (DateTime.TryParse(notBefore, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime nb) && nb >= recentThreshold)
                    anyRecent = true;
                // name_value can hold several names separated by line breaks. Each name is trimmed
                // and stripped of a leading wildcard, so "*.paypa1.com" is tested as "paypa1.com",
                // and names without a dot are skipped.
                foreach (string fragment in nameValue.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = fragment.Trim().TrimStart('*', '.').ToLowerInvariant();
                    if (string.IsNullOrEmpty(candidate) || candidate.IndexOf('.') < 0) continue;
                    var hit = DetectTyposquat(candidate);
                    // Strict less-than keeps the first name seen among equal distances.
                    if (hit != null && hit.Distance < bestDistance)
                    {
                        bestDistance = hit.Distance;
                        bestBrand = hit.BrandDomain;
                        bestSubdomain = candidate;
                    }
                }
            }
            // Yeni sertifika + typosquat = kilit sinyal
            if (anyRecent && bestBrand != null && bestDistance <= 2)
            {
                // Confidence falls by 20 per edit: distance 1 gives 75 and distance 2 gives 55.
                return new CtEnrichHit
                {
                    Confidence = Math.Max(10, 95 - (bestDistance * 20)),
                    Reason = $"CT (crt.sh): yeni sertifika '{bestSubdomain}' ≈ '{bestBrand}' (mesafe={bestDistance}, sorgu={domain})",
                };
            }
            // Sorgulanan domain typosquat ve yeni CT kaydi var
            var primaryHit = DetectTyposquat(domain);
            // This fallback tests the queried domain itself. Its confidence falls by 25 per edit,
            // so distance 0 gives 90 and distance 1 gives 65.
            if (anyRecent && primaryHit != null)
            {
                return new CtEnrichHit
                {
                    Confidence = Math.Max(15, 90 - (primaryHit.Distance * 25)),
                    Reason = $"CT (crt.sh): '{domain}' yeni CT kaydi + typosquat ≈ '{primaryHit.BrandDomain}'",
                };
            }
            return null;
        }

        /// <summary>
        /// Bilinen markaların typosquat'ini tespit et.
        /// - "google.com" → yok (legit)
        /// - "google-y.com" → Google.com'a yakın (değiştirilmiş karakter)
        /// - "gooogle.com" → Google.com'a yakın (Levenshtein mesafe 1)
        /// - "g00gle.com" → Google.com (sayı/harf karışabilir)
        /// </summary>
        private static TyposquatHit DetectTyposquat(string domain)
        {
            // Returns the closest brand within the edit window. It returns null for blank input,
            // for exact brands and their subdomains, and for single-label names.
            if (string.IsNullOrWhiteSpace(domain)) return null;
            string d = domain.Trim().ToLowerInvariant().TrimEnd('.');
            // www. prefix
            if (d.StartsWith("www.")) d = d.Substring(4);

            // This pass runs before homoglyph normalization, so only the literal brand spelling
            // and its subdomains count as the brand itself. A name like "g00gle.com" goes on to
            // the comparison below.
            foreach (string brand in BrandDomains)
            {
                // Markanin kendisi veya alt alan adi ise:
                if (d == brand || d.EndsWith("." + brand, StringComparison.Ordinal))
                    return null; // legit
            }

            // d ve brand ayrı seviyelerde karsilastirilir: "google.com" vs "googl.com"
            var split = d.Split('.');
            // A single label such as "localhost" has no registered name to compare, so nothing is
            // reported.
            if (split.Length < 2) return null;
            // Takes the last two labels, or three under a Turkish second-level suffix, so for
            // "login.garanti.com.tr" this is "garanti.com.tr" and the label is "garanti".
            int labelIndex = split.Length >= 3 && split[split.Length - 1] == "tr"
                && new[] { "com", "net", "org", "gov", "edu", "k12" }.Contains(split[split.Length - 2])
                ? split.Length - 3 : split.Length - 2;
            string registered = string.Join(".", split.Skip(labelIndex));
            string rawLabel = split[labelIndex];

            string normRegistered = NormalizeHomoglyphs(registered);
            // The label before the suffix is compared with the brand's first label, for example
            // "g00gle" normalizes to "google" against "google".
            string normLabel = NormalizeHomoglyphs(rawLabel);

            // Trace for "g00gle.com" against "google.com": normLabel is "google" and differs from
            // rawLabel "g00gle", distLabel is 0, the window for the six-letter brand is 2, and
            // both lengths are 6. So nearBrand holds and the hit has distance 0.
            TyposquatHit best = null;
            foreach (string brand in BrandDomains)
            {
                // Brands pass through the same normalization, so both sides of each distance use
                // one alphabet.
                string brandLower = NormalizeHomoglyphs(brand);
                string brandLabel = NormalizeHomoglyphs(brand.Split('.')[0]);
                // The compare is against the raw brand name, not the normalized one, so a
                // homoglyph spelling that normalizes to an exact brand is still checked below.
                if (registered == brand) continue;

                // Levenshtein mesafesi (küçük — typo) — registered ile
                int distReg = Levenshtein(normRegistered, brandLower);
                // Levenshtein mesafesi — siradan domain etiketine karsi da kontrol et
                int distLabel = Levenshtein(normLabel, brandLabel);
                // The edit window is 1 for a brand name under six letters and 2 from six on; two
                // edits on a three-letter name would match almost any three-letter name.
                int maxEdits = brandLabel.Length >= 6 ? 2 : 1;
                // A label match needs 1–2 edits, a label of at least 3 characters, a brand name of
                // at least 4, and a length gap of at most 2. This keeps short labels from matching
                // every short brand: "gogle" against "google" passes with distance 1.
                bool nearBrand = (distLabel >= 1 || normLabel != rawLabel) && distLabel <= maxEdits && normLabel.Length >= 3
                    && brandLabel.Length >= 4 && Math.Abs(normLabel.Length - brandLabel.Length) <= 2;
                // The registered-name route needs at least 5 characters, and the same edit window.
                // A homoglyph spelling such as "paypa1.com", which normalizes to "paypal.com" at
                // distance 0, also matches through this route.
                bool nearRegistered = (distReg >= 1 || normRegistered != registered) && distReg <= maxEdits && normRegistered.Length >= 5
                    && Math.Abs(normRegistered.Length - brandLower.Length) <= 2;
                // When both routes match, the label distance is the one recorded.
                if (!(nearBrand || nearRegistered)) continue;
                int dist = nearBrand ? distLabel : distReg;
                // En yakin marka secilir
                if (best == null || dist < best.Distance)
                {
                    // Ties keep the brand that comes first in BrandDomains.
                    best = new TyposquatHit { BrandDomain = brand, Distance = dist };
                }
            }
            return best;
        }

        /// <summary>
        /// Homograph saldirilarini yakalamak icin homoglyph'leri ASCII karsiliklarina cevir.
        /// Ornek: "g0ogle.com" → "google.com"
        /// </summary>
        private static string NormalizeHomoglyphs(string input)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(input)) return input;
            var sb = new System.Text.StringBuilder(input.Length);
            foreach (char c in input)
            {
                // Each listed digit maps to the letter it resembles, and every other character
                // passes through. For example, "paypa1" becomes "paypal" and "g00gle" becomes
                // "google".
                switch (c)
                {
                    case '0': sb.Append('o'); break;  // 0 → o (zero/letter)
                    case '1': sb.Append('l'); break;  // 1 → l (one/lowercase L)
                    case '3': sb.Append('e'); break;  // 3 → e
                    case '5': sb.Append('s'); break;  // 5 → s
                    case '7': sb.Append('t'); break;  // 7 → t
                    default:
                        sb.Append(c);
                        break;
                }
            }
            // Apply Cyrillic reversal after ASCII normalization
            string s = sb.ToString();
            // The five Cyrillic lowercase letters replaced here map to their Latin lookalikes, so
            // a mixed-script name can be compared with an ASCII brand.
            s = s.Replace('о', 'o'); // U+043E
            s = s.Replace('а', 'a'); // U+0430
            s = s.Replace('е', 'e'); // U+0435
            s = s.Replace('і', 'i'); // U+0456
            s = s.Replace('ѕ', 's'); // U+0455
            return s;
        }

        /// <summary>
        /// Computes edit distance with unit-cost insert, delete and substitute, using two rows of
        /// length m+1. For example, "gooogle" to "google" is 1, a single deletion.
        /// </summary>
        private static int Levenshtein(string a, string b)
        {
            // Null is treated as empty, so the distance to an empty string is the other string's
            // length.
            if (a == null) a = string.Empty;
            if (b == null) b = string.Empty;
            int n = a.Length, m = b.Length;
            if (n == 0) return m;
            if (m == 0) return n;

            var prev = new int[m + 1];
            var curr = new int[m + 1];
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 1; i <= n; i++)
            {
                curr[0] = i;
                for (int j = 1; j <= m; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                // Swapping rows instead of allocating new ones keeps memory at two arrays. After
                // the final swap, prev holds the last row, whose final cell is the answer.
                var tmp = prev; prev = curr; curr = tmp;
            }
            return prev[m];
        }

        /// <summary>
        /// Result of DetectTyposquat: the matched brand and the edit distance that selected it.
        /// </summary>
        private sealed class TyposquatHit
        {
            public string BrandDomain { get; set; }
            public int Distance { get; set; }
        }

        /// <summary>
        /// Carries what CT enrichment reports on a hit. CheckUrlAsync and CheckUrlCore copy both
        /// fields into the check result.
        /// </summary>
        private sealed class CtEnrichHit
        {
            public int Confidence { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Holds one persisted crt.sh outcome per domain. IsHit false records a miss, so the domain
        /// is not queried again while FetchedAtUtc is under 12 hours old.
        /// </summary>
        private sealed class CtCacheEntry
        {
            public string Domain { get; set; }
            public bool IsHit { get; set; }
            public int Confidence { get; set; }
            public string Reason { get; set; }
            public DateTime FetchedAtUtc { get; set; }
        }

        /// <summary>
        /// Root object of the CT cache file, trimmed to at most 500 entries on each CacheCtResult.
        /// </summary>
        private sealed class CtCache
        {
            public List<CtCacheEntry> Entries { get; set; } = new List<CtCacheEntry>();
        }

        /// <summary>
        /// Resolves the five data file paths and loads the three persisted stores. The blocked and
        /// allowed lists are read on demand instead. Each loader catches its own errors and falls
        /// back to an empty store, so file problems do not stop construction.
        /// </summary>
        private PhishingProtectionService()
        {
            _phishingDatabasePath = SolleTec.Base.AppPaths.ResolveDataFilePath("phishing_database.json");
            _blockedSitesPath = SolleTec.Base.AppPaths.ResolveDataFilePath("blocked_sites.json");
            _allowedSitesPath = SolleTec.Base.AppPaths.ResolveDataFilePath("allowed_sites.json");
            _usomCachePath = SolleTec.Base.AppPaths.ResolveDataFilePath("usom_cache.json");
            _ctCachePath = SolleTec.Base.AppPaths.ResolveDataFilePath("ct_crtsh_cache.json");
            LoadDatabase();
            LoadUsomCache();
            LoadCtCache();
        }

        /// <summary>
        /// If the file is missing, a default empty database is created and written out. If the file
        /// deserializes to null or lacks either list, the log line throws, and the catch replaces
        /// the in-memory database with the default without overwriting the file.
        /// </summary>
        private void LoadDatabase()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_phishingDatabasePath))
                    {
                        string json = File.ReadAllText(_phishingDatabasePath);
                        _database = JsonConvert.DeserializeObject<PhishingDatabase>(json);
                    }
                    else
                    {
                        _database = CreateDefaultDatabase();
                        SaveDatabase();
                    }

                    LoggingService.LogInfo($"Phishing database loaded: {_database.KnownPhishingDomains.Count} domains, {_database.SuspiciousPatterns.Count} patterns", "PhishingProtection");
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to load phishing database", "PhishingProtection", ex);
                    _database = CreateDefaultDatabase();
                }
            }
        }

        /// <summary>
        /// A missing, unreadable or JSON-null cache file all leave an empty UsomCache.
        /// </summary>
        private void LoadUsomCache()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_usomCachePath))
                    {
                        string json = File.ReadAllText(_usomCachePath);
                        _usomCache = JsonConvert.DeserializeObject<UsomCache>(json) ?? new UsomCache();
                    }
                    else
                    {
                        _usomCache = new UsomCache();
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to load USOM cache", "PhishingProtection", ex);
                    _usomCache = new UsomCache();
                }
            }
        }

        /// <summary>
        /// Rewrites the whole USOM cache file. Failures are only logged.
        /// </summary>
        private void SaveUsomCache()
        {
            lock (_lock)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(_usomCache, Formatting.Indented);
                    File.WriteAllText(_usomCachePath, json);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to save USOM cache", "PhishingProtection", ex);
                }
            }
        }

        /// <summary>
        /// Version "1.0.0" is the base that UpdatePhishingDatabaseAsync bumps. LastUpdated uses
        /// local time, like the other database timestamps.
        /// </summary>
        private PhishingDatabase CreateDefaultDatabase()
        {
            return new PhishingDatabase
            {
                KnownPhishingDomains = new List<string>(),
                SuspiciousPatterns = new List<string>(),
                SuspiciousKeywords = new List<string>(),
                LastUpdated = DateTime.Now,
                Version = "1.0.0"
            };
        }

        /// <summary>
        /// Rewrites the whole database file under the lock. Failures are only logged and the
        /// in-memory copy stays as it is.
        /// </summary>
        private void SaveDatabase()
        {
            lock (_lock)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(_database, Formatting.Indented);
                    File.WriteAllText(_phishingDatabasePath, json);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to save phishing database", "PhishingProtection", ex);
                }
            }
        }

        /// <summary>
        /// Check URL against phishing database
        /// </summary>
        public async Task<PhishingCheckResult> CheckUrlAsync(string url)
        {
            // The synchronous checks run on the thread pool. Only a result still IsSafe-true with
            // a domain goes on to the network lookups below, so a local block, cached USOM record
            // or typosquat is never overridden.
            var result = await Task.Run(() => CheckUrlCore(url)).ConfigureAwait(false);
            if (result.IsSafe && !string.IsNullOrWhiteSpace(result.Domain))
            {
                try
                {
                    // crt.sh is asked first. A hit marks the result unsafe and returns, so USOM is
                    // skipped.
                    var ctHit = await TryCertificateTransparencyEnrichAsync(result.Domain).ConfigureAwait(false);
                    if (ctHit != null)
                    {
                        result.IsSafe = false;
                        result.Confidence = ctHit.Confidence;
                        result.Source = "CertificateTransparency";
                        result.Category = "CT/Phishing";
                        result.Reason = ctHit.Reason;
                        LoggingService.LogSecurity(ctHit.Reason, "PhishingProtection");
                        return result;
                    }
                }
                catch (Exception ctEx)
                {
                    LoggingService.LogInfo($"CT zenginlestirme atlandi: {ctEx.Message}", "PhishingProtection");
                }
                try
                {
                    // USOM is then queried live, whereas CheckUrlCore only consulted its cache. A
                    // record sets IsSafe false at confidence 0, and any failure is logged and
                    // leaves the result unchanged.
                    var usomEntry = await QueryUsomDomainAsync(result.Domain).ConfigureAwait(false);
                    if (usomEntry != null)
                    {
                        result.IsSafe = false;
                        result.Confidence = 0;
                        result.Source = "USOM";
                        result.Category = usomEntry.Category ?? Localizer.Get("PhishingReasonUnknownCategory");
                        result.Reason = Localizer.Format("PhishingReasonUsomRecordFormat", result.Category);
                    }
                }
                catch (Exception usomEx)
                {
                    LoggingService.LogError("USOM sorgusu basarisiz", "PhishingProtection", usomEx);
                }
            }
            return result;
        }

        /// <summary>
        /// Synchronous variant with no network I/O, so USOM and crt.sh contribute only what their
        /// caches already hold.
        /// </summary>
        public PhishingCheckResult CheckUrl(string url)
        {
            return CheckUrlCore(url);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns at the first one that decides: allowlists
        /// first, then block lists and threat feeds, then heuristics. Because the allowlists come
        /// first, a user's allow entry wins over any later block source.
        /// </summary>
        private PhishingCheckResult CheckUrlCore(string url)
        {
            try
            {
                // A blank URL is reported with IsSafe true and full confidence.
                if (string.IsNullOrWhiteSpace(url))
                {
                    return new PhishingCheckResult
                    {
                        IsSafe = true,
                        Confidence = 100,
                        Reason = Localizer.Get("PhishingReasonEmptyUrl")
                    };
                }

                var result = new PhishingCheckResult
                {
                    Url = url,
                    IsSafe = true,
                    Confidence = 100
                };

                // Extract domain
                string host = ExtractHost(url);
                // A URL whose host cannot be parsed gives an empty domain and an IsSafe-true
                // result at confidence 50.
                string domain = NormalizeDomain(host);
                if (string.IsNullOrEmpty(domain))
                {
                    result.IsSafe = true;
                    result.Confidence = 50;
                    result.Reason = Localizer.Get("PhishingReasonInvalidUrl");
                    return result;
                }

                result.Domain = domain;
                // The user's allowlist matches either the exact URL or the reduced domain.
                if (IsUrlAllowed(url, domain))
                {
                    result.IsSafe = true;
                    result.Confidence = 100;
                    result.Reason = "Kullanici beyaz listesi";
                    result.Category = "Allowlist";
                    return result;
                }

                // Settings are loaded here only for the SGB feed check further down.
                var settings = SolleTec.Base.SettingsManager.Load();
                // The CTI service's IsSafeDomain list is consulted before any block list.
                if (!string.IsNullOrWhiteSpace(domain) && CtiThreatIntelService.Instance.IsSafeDomain(domain))
                {
                    result.IsSafe = true;
                    result.Confidence = 100;
                    result.Source = "SAFE_SITES";
                    result.Reason = "Builtin/CTI guvenli domain listesi";
                    result.Category = "Allowlist";
                    return result;
                }

                // LoadBlockedSites returns its cached list when the file's write time is
                // unchanged, so this step usually reads no file. The known-phishing check receives
                // the full host, not the reduced domain, so its subdomain rule applies to the real
                // host.
                BlockedSitesList localBlocked = LoadBlockedSites();
                // Matches on the full URL or the registered domain, so blocking one page blocks
                // the whole domain. Entries whose Url or Domain is null would throw here and fall
                // through to the CheckError result. Domains the user added to the phishing list
                // block the same way.
                if (localBlocked.Sites.Any(s =>
                    s.Url.Equals(url, StringComparison.OrdinalIgnoreCase) ||
                    s.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)) || IsKnownPhishingDomain(host))
                {
                    result.IsSafe = false;
                    result.Confidence = 0;
                    result.Reason = Localizer.Get("PhishingReasonBlockedUrl");
                    LoggingService.LogSecurity("Engellenen baglanti tespit edildi", "PhishingProtection");
                    return result;
                }

                // Only the local USOM cache is read here. Its entries come from earlier live
                // queries made by CheckUrlAsync.
                var usomEntry = TryGetUsomEntry(domain);
                if (usomEntry != null)
                {
                    result.IsSafe = false;
                    result.Confidence = 0;
                    result.Source = "USOM";
                    result.Category = usomEntry.Category ?? Localizer.Get("PhishingReasonUnknownCategory");
                    result.Reason = Localizer.Format("PhishingReasonUsomRecordFormat", result.Category);
                    return result;
                }

                // SgbThreatIntelService decides using the loaded settings. A match takes its
                // category, or the feed type when the category is blank.
                var sgbMatch = SgbThreatIntelService.Instance.CheckUrl(url, settings);
                if (sgbMatch.IsThreat)
                {
                    result.IsSafe = false;
                    result.Confidence = 0;
                    result.Source = sgbMatch.Source;
                    result.Category = !string.IsNullOrWhiteSpace(sgbMatch.Category) ? sgbMatch.Category : sgbMatch.FeedType.ToString();
                    result.Reason = Localizer.Format("PhishingReasonUsomRecordFormat", $"{sgbMatch.FeedType}: {sgbMatch.Indicator}");
                    return result;
                }

                // Profesyonel heuristic: Levenshtein typosquatting detection
                var typosquat = DetectTyposquat(domain);
                if (typosquat != null)
                {
                    result.IsSafe = false;
                    // Confidence falls by 25 per edit: distance 0 gives 100, 1 gives 75 and 2
                    // gives 50. The URL is still marked IsSafe false in every case.
                    result.Confidence = Math.Max(0, 100 - (typosquat.Distance * 25));
                    result.Source = "Typosquat";
                    result.Category = "Typosquatting";
                    result.Reason = $"Typosquat: '{domain}' ≈ '{typosquat.BrandDomain}' (mesafe={typosquat.Distance})";
                    LoggingService.LogSecurity(result.Reason, "PhishingProtection");
                    return result;
                }

                // Certificate Transparency: yeni sertifika + typosquat → phishing sinyali.
                {
                    // Burada sadece mevcut CT cache'ine bak — sync ag io YOK.
                    // Ag sorgusu <see cref="CheckUrlAsync"/> icinden yapilir.
                    var ctHit = TryCertificateTransparencyEnrichCachedOnly(domain);
                    // Only a CT result already cached by an earlier CheckUrlAsync call can trigger
                    // here.
                    if (ctHit != null)
                    {
                        result.IsSafe = false;
                        result.Confidence = ctHit.Confidence;
                        result.Source = "CertificateTransparency";
                        result.Category = "CT/Phishing";
                        result.Reason = ctHit.Reason;
                        LoggingService.LogSecurity(result.Reason, "PhishingProtection");
                        return result;
                    }
                }

                // Reaching this point with nothing matched leaves IsSafe true at confidence 100.
                result.Reason = Localizer.Get("PhishingReasonSafeUrl");

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the settings or threat-intel services, yields
                // IsSafe false at confidence 10 with source CheckError.
                LoggingService.LogError("Baglanti denetimi sirasinda hata olustu", "PhishingProtection", ex);
                return new PhishingCheckResult
                {
                    Url = url,
                    IsSafe = false,
                    Confidence = 10,
                    Source = "CheckError",
                    Reason = Localizer.Get("PhishingReasonCheckError")
                };
            }
        }

        /// <summary>
        /// Extracts the host, then reduces it to the registered domain. An unparseable URL gives an
        /// empty string.
        /// </summary>
        private string ExtractDomain(string url)
        {
            return NormalizeDomain(ExtractHost(url));
        }

        private static string ExtractHost(string url)
        {
            try
            {
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    url = "http://" + url;
                }

                var uri = new Uri(url);
                return uri.Host.TrimEnd('.');
            }
            catch
            {
                return string.Empty;
            }
        }

        private string NormalizeDomain(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return string.Empty;
            }

            host = host.Trim().TrimEnd('.').ToLowerInvariant();
            if (host.StartsWith("www."))
            {
                host = host.Substring(4);
            }

            var parts = host.Split('.');
            // An IPv4 address is kept whole; its last octets are not a domain.
            if (parts.Length <= 2 || System.Net.IPAddress.TryParse(host, out _))
            {
                // Hosts with one or two labels, such as "example.com", are returned as they are.
                return host;
            }

            var tail = string.Join(".", parts.Skip(parts.Length - 2));
            // These Turkish suffixes, and a country code under a generic second label such as
            // "co.uk" or "com.au", keep three labels: "a.b.co.uk" reduces to "b.co.uk".
            var twoPartTlds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "com.tr", "net.tr", "org.tr", "gov.tr", "edu.tr", "k12.tr"
            };
            var genericSecondLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "co", "com", "net", "org", "gov", "edu", "ac"
            };

            if (twoPartTlds.Contains(tail) || (parts[parts.Length - 1].Length == 2 && genericSecondLabels.Contains(parts[parts.Length - 2])))
            {
                return string.Join(".", parts.Skip(parts.Length - 3));
            }

            // Otherwise only the last two labels stay: "mail.login.example.com" becomes
            // "example.com", while "mail.isbank.com.tr" took the branch above and became
            // "isbank.com.tr".
            return string.Join(".", parts.Skip(parts.Length - 2));
        }

        private bool IsKnownPhishingDomain(string host)
        {
            // An entry matches its own host and that host's subdomains: "login.evil.example"
            // covers "a.login.evil.example" but not "evil.example".
            lock (_lock)
            {
                // A null database or null list counts as no match, and the comparison ignores
                // case.
                return _database?.KnownPhishingDomains?.Any(d =>
                    host.Equals(d, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase)) == true;
            }
        }

        /// <summary>
        /// Matches the reduced domain exactly, ignoring case, against cached USOM entries.
        /// </summary>
        private UsomEntry TryGetUsomEntry(string domain)
        {
            lock (_lock)
            {
                if (_usomCache?.Entries == null || _usomCache.Entries.Count == 0)
                {
                    return null;
                }

                return _usomCache.Entries.FirstOrDefault(e => e.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Yakin zamanda "USOM'da yok" dondu mu (sorgu spam'ini onle).</summary>
        private static bool HasFreshUsomMiss(string domain)
        {
            // Expired entries are removed when they are read, so the dictionary is also pruned
            // lazily.
            lock (UsomRateLock)
            {
                if (!UsomMissUntil.TryGetValue(domain, out var until))
                    return false;
                if (DateTime.UtcNow < until)
                    return true;
                UsomMissUntil.Remove(domain);
                return false;
            }
        }

        /// <summary>
        /// Remembers for six hours that USOM had no record for the domain. Blank domains are
        /// ignored.
        /// </summary>
        private static void RecordUsomMiss(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain)) return;
            lock (UsomRateLock)
            {
                if (UsomMissUntil.Count >= UsomMissCacheLimit)
                {
                    var now = DateTime.UtcNow;
                    // ToList takes a snapshot of the expired keys, so removals do not change the
                    // dictionary while it is being enumerated.
                    foreach (var kv in UsomMissUntil.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                        UsomMissUntil.Remove(kv);
                    if (UsomMissUntil.Count >= UsomMissCacheLimit)
                        UsomMissUntil.Clear();
                }

                UsomMissUntil[domain] = DateTime.UtcNow.Add(UsomMissTtl);
            }
        }

        /// <summary>
        /// Works in order: USOM cache, miss cache, active backoff, then one HTTP request. A 429
        /// starts the 10 minute backoff. Other HTTP failures and network errors return null without
        /// recording a miss, so they are retried next time.
        /// </summary>
        private async Task<UsomEntry> QueryUsomDomainAsync(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return null;

            UsomEntry cached = TryGetUsomEntry(domain);
            if (cached != null)
                return cached;

            if (HasFreshUsomMiss(domain))
                return null;

            lock (UsomRateLock)
            {
                if (DateTime.UtcNow < _usomBackoffUntilUtc)
                {
                    // Domain miss cache'ine alinmaz; backoff bittiginde tekrar denenebilsin.
                    return null;
                }
            }

            // The domain is escaped into the query string, and type=domain is passed alongside it.
            string queryUrl = "https://siberguvenlik.gov.tr/api/address/index?q=" +
                              Uri.EscapeDataString(domain) + "&type=domain";

            // This method owns and disposes the response from SendUsomRequestAsync. Null means the
            // request itself failed.
            using (HttpResponseMessage response = await SendUsomRequestAsync(queryUrl).ConfigureAwait(false))
            {
                if (response == null)
                    return null;

                if ((int)response.StatusCode == 429)
                {
                    lock (UsomRateLock)
                    {
                        _usomBackoffUntilUtc = DateTime.UtcNow.Add(UsomBackoff);
                    }

                    LoggingService.LogWarning(
                        $"USOM API hiz siniri (429); {UsomBackoff.TotalMinutes:F0} dk sorgu duraklatildi",
                        "PhishingProtection");
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                    return null;

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var entries = ParseUsomEntries(json);
                // An empty or unparseable answer records a miss, and so does an answer without an
                // exact domain match below.
                if (entries.Count == 0)
                {
                    RecordUsomMiss(domain);
                    return null;
                }

                var match = entries.FirstOrDefault(e => e.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    RecordUsomMiss(domain);
                    return null;
                }

                // Every parsed entry, not just the match, is handed to Merge. The file is saved
                // while the lock is still held.
                lock (_lock)
                {
                    if (_usomCache == null)
                        _usomCache = new UsomCache();
                    _usomCache.LastUpdated = DateTime.UtcNow;
                    _usomCache.Merge(entries);
                    SaveUsomCache();
                }

                return match;
            }
        }

        /// <summary>
        /// Waits for the gate, then sleeps until the spacing interval since the previous request
        /// has passed. The finally block sets the next allowed time and releases the gate on every
        /// outcome, so back-to-back callers start at least 250 ms after the previous request ended.
        /// </summary>
        private static async Task<HttpResponseMessage> SendUsomRequestAsync(string url)
        {
            await UsomGate.WaitAsync().ConfigureAwait(false);
            try
            {
                TimeSpan delay;
                lock (UsomRateLock)
                {
                    delay = _usomNextAllowedUtc - DateTime.UtcNow;
                }

                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay).ConfigureAwait(false);

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", "PeldanoAV-SGB/1.0");

                    try
                    {
                        // Any send failure, a timeout included, is logged and turned into null
                        // instead of being thrown.
                        return await UsomClient.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception requestEx)
                    {
                        LoggingService.LogInfo($"USOM istegi atlandi (ag yok/timeout): {requestEx.Message}", "PhishingProtection");
                        return null;
                    }
                }
            }
            finally
            {
                lock (UsomRateLock)
                {
                    _usomNextAllowedUtc = DateTime.UtcNow.Add(UsomMinInterval);
                }

                UsomGate.Release();
            }
        }

        /// <summary>
        /// Accepts several response shapes: an array under models, data or items; an object under
        /// one of those that holds items or models; or a bare array at the root. Anything else, and
        /// unparseable JSON, gives an empty list. For {"models":{"items":[...]}}, the items array
        /// is used.
        /// </summary>
        private List<UsomEntry> ParseUsomEntries(string json)
        {
            var list = new List<UsomEntry>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return list;
            }

            JToken root;
            try
            {
                root = JToken.Parse(json);
            }
            catch
            {
                return list;
            }

            JToken candidates = root["models"] ?? root["data"] ?? root["items"] ?? root;
            if (candidates is JObject model && model["items"] != null)
            {
                candidates = model["items"];
            }
            else if (candidates is JObject legacy && legacy["models"] != null)
            {
                candidates = legacy["models"];
            }

            if (!(candidates is JArray array))
            {
                return list;
            }

            foreach (var item in array)
            {
                var site = item?["url"]?.ToString() ?? item?["domain"]?.ToString();
                // Each url or domain value is reduced to its registered domain, so a record for
                // "login.example.com" is stored and matched as "example.com". Items with neither
                // field, or with an unparseable value, are skipped.
                var normalized = ExtractDomain(site ?? string.Empty);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                // Category is the first present value of desc, description, connectionType,
                // connectiontype and type. It may stay null, and callers then substitute a
                // localized unknown-category text.
                var category = item?["desc"]?.ToString()
                    ?? item?["description"]?.ToString()
                    ?? item?["connectionType"]?.ToString()
                    ?? item?["connectiontype"]?.ToString()
                    ?? item?["type"]?.ToString();

                list.Add(new UsomEntry
                {
                    Domain = normalized,
                    Url = site ?? normalized,
                    Category = category,
                    Source = "SGB/USOM"
                });
            }

            return list;
        }

        /// <summary>
        /// Block a URL
        /// </summary>
        public async Task<bool> BlockUrlAsync(string url, string reason)
        {
            // Runs the synchronous BlockUrl on the thread pool.
            return await Task.Run(() => BlockUrl(url, reason));
        }

        /// <summary>
        /// Appends a new record even when the URL is already listed, and increments TotalBlocked.
        /// It returns false only when an exception reaches its own catch; SaveBlockedSites logs its
        /// own write errors.
        /// </summary>
        public bool BlockUrl(string url, string reason)
        {
            try
            {
                lock (_lock)
                {
                    // Cloning keeps the shared cached list untouched until SaveBlockedSites writes
                    // and installs the new one.
                    var blockedSites = CloneBlockedSites(LoadBlockedSites());

                    var blockedSite = new BlockedSite
                    {
                        Url = url,
                        Domain = ExtractDomain(url),
                        Reason = reason,
                        BlockedAt = DateTime.Now,
                        BlockedBy = "BaglantiKoruma"
                    };

                    blockedSites.Sites.Add(blockedSite);
                    blockedSites.TotalBlocked++;
                    SaveBlockedSites(blockedSites);
                }

                LoggingService.LogSecurity("Baglanti engellendi", "PhishingProtection");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Baglanti engelleme basarisiz oldu", "PhishingProtection", ex);
                return false;
            }
        }

        /// <summary>
        /// Kullanicinin dis beyaz listesine domain ekler.
        /// Engelli listeden de cikar (AllowUrl, kullanici kendi karari).
        /// </summary>
        public bool AllowUrl(string url, string reason)
        {
            try
            {
                // The allow entry is keyed on the reduced domain, so allowing one page allows the
                // whole registered domain. A URL with no parsable host returns false.
                string domain = ExtractDomain(url);
                if (string.IsNullOrWhiteSpace(domain)) return false;

                lock (_lock)
                {
                    var allowed = LoadAllowedSites();
                    // Nothing is added when the domain or exact URL is already allowed, but
                    // blocked entries are still cleared and the method returns true.
                    if (!allowed.Sites.Any(s => s.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)
                        || s.Url.Equals(url, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Allowed sites reuse the BlockedSite shape: BlockedAt holds the time of
                        // allowing and BlockedBy marks a user decision.
                        allowed.Sites.Add(new BlockedSite
                        {
                            Url = url,
                            Domain = domain,
                            Reason = reason ?? "allow",
                            BlockedAt = DateTime.Now,
                            BlockedBy = "KullaniciIzin"
                        });
                        SaveAllowedSites(allowed);
                    }

                    try
                    {
                        // Removes every blocked record on the same domain or with the exact URL. A
                        // failure here is logged as a warning and does not undo the allow entry
                        // already saved.
                        var blocked = CloneBlockedSites(LoadBlockedSites());
                        int before = blocked.Sites?.Count ?? 0;
                        blocked.Sites?.RemoveAll(s =>
                            !string.IsNullOrWhiteSpace(domain) && s.Domain != null && s.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)
                            || !string.IsNullOrWhiteSpace(url) && s.Url != null && s.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
                        // The blocked file is rewritten only when something was removed.
                        if ((blocked.Sites?.Count ?? 0) != before)
                            SaveBlockedSites(blocked);
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogWarning("AllowUrl engelli liste temizligi: " + ex.Message, "PhishingProtection");
                    }
                }

                LoggingService.LogUserAction($"Beyaz listeye eklendi: {domain}", "PhishingProtection", "UserAction");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Beyaz liste ekleme basarisiz", "PhishingProtection", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the allow file on every call, with no cache. A null domain is derived from the
        /// URL. The first record matching the exact URL or the domain returns true, and any
        /// exception returns false.
        /// </summary>
        public bool IsUrlAllowed(string url, string domain = null)
        {
            try
            {
                domain = domain ?? ExtractDomain(url);
                if (string.IsNullOrWhiteSpace(domain) && string.IsNullOrWhiteSpace(url)) return false;
                var allowed = LoadAllowedSites();
                return allowed.Sites.Any(s =>
                    (!string.IsNullOrWhiteSpace(url) && s.Url.Equals(url, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(domain) && s.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)));
            }
            catch { return false; }
        }

        /// <summary>
        /// A missing file, an unreadable file or a null body gives an empty list. Read errors are
        /// logged.
        /// </summary>
        private BlockedSitesList LoadAllowedSites()
        {
            try
            {
                if (File.Exists(_allowedSitesPath))
                {
                    return JsonConvert.DeserializeObject<BlockedSitesList>(File.ReadAllText(_allowedSitesPath))
                           ?? new BlockedSitesList();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load allowed sites", "PhishingProtection", ex);
            }
            return new BlockedSitesList();
        }

        /// <summary>
        /// A null list is written as an empty one. Write errors are only logged.
        /// </summary>
        private void SaveAllowedSites(BlockedSitesList list)
        {
            try
            {
                string json = JsonConvert.SerializeObject(list ?? new BlockedSitesList(), Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(_allowedSitesPath, json);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save allowed sites", "PhishingProtection", ex);
            }
        }

        /// <summary>
        /// Returns the same cached object while the file's last-write time matches the stamp, so
        /// callers must not modify it; the mutating methods clone it first. A changed write time,
        /// such as from an outside edit, triggers a re-read.
        /// </summary>
        public BlockedSitesList LoadBlockedSites()
        {
            lock (_lock)
            {
                try
                {
                    DateTime stampUtc = File.Exists(_blockedSitesPath)
                        ? File.GetLastWriteTimeUtc(_blockedSitesPath)
                        : DateTime.MinValue;

                    if (_blockedSitesCache != null && stampUtc == _blockedSitesStampUtc)
                        return _blockedSitesCache;

                    if (File.Exists(_blockedSitesPath))
                    {
                        string json = File.ReadAllText(_blockedSitesPath);
                        _blockedSitesCache = JsonConvert.DeserializeObject<BlockedSitesList>(json)
                                            ?? new BlockedSitesList();
                    }
                    else
                    {
                        _blockedSitesCache = new BlockedSitesList();
                    }

                    _blockedSitesStampUtc = stampUtc;
                    return _blockedSitesCache;
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to load blocked sites", "PhishingProtection", ex);
                    // On a read error, the previous cache is returned if there is one, otherwise
                    // an empty list. The stamp is left unchanged, so the next call tries the file
                    // again.
                    return _blockedSitesCache ?? new BlockedSitesList();
                }
            }
        }

        /// <summary>
        /// Copies the list but not the records in it. The clone can gain or lose entries without
        /// touching the cache, while the BlockedSite objects themselves stay shared.
        /// </summary>
        private static BlockedSitesList CloneBlockedSites(BlockedSitesList source)
        {
            return new BlockedSitesList
            {
                TotalBlocked = source?.TotalBlocked ?? 0,
                Sites = source?.Sites != null
                    ? new List<BlockedSite>(source.Sites)
                    : new List<BlockedSite>()
            };
        }

        /// <summary>
        /// Looks for a record with the same BlockedAt and the same URL or domain. If none matches,
        /// it falls back to the first record with the same URL, so an entry whose timestamp differs
        /// can still be removed.
        /// </summary>
        public bool RemoveBlockedSite(BlockedSite site)
        {
            if (site == null)
            {
                return false;
            }

            try
            {
                lock (_lock)
                {
                    var blockedSites = CloneBlockedSites(LoadBlockedSites());
                    if (blockedSites?.Sites == null || blockedSites.Sites.Count == 0)
                    {
                        return false;
                    }

                    var match = blockedSites.Sites.FirstOrDefault(s =>
                        s.BlockedAt == site.BlockedAt &&
                        ((!string.IsNullOrWhiteSpace(site.Url) && s.Url?.Equals(site.Url, StringComparison.OrdinalIgnoreCase) == true) ||
                         (!string.IsNullOrWhiteSpace(site.Domain) && s.Domain?.Equals(site.Domain, StringComparison.OrdinalIgnoreCase) == true)));

                    if (match == null)
                    {
                        match = blockedSites.Sites.FirstOrDefault(s =>
                            !string.IsNullOrWhiteSpace(site.Url) && s.Url?.Equals(site.Url, StringComparison.OrdinalIgnoreCase) == true);
                    }

                    if (match == null)
                    {
                        return false;
                    }

                    blockedSites.Sites.Remove(match);
                    // TotalBlocked is reset to the number of remaining records. For example, a
                    // counter of 10 with 3 records drops to 2 after one removal.
                    blockedSites.TotalBlocked = Math.Max(0, blockedSites.Sites.Count);
                    SaveBlockedSites(blockedSites);
                    LoggingService.LogUserAction($"Engelli site kaldirildi: {site.Domain ?? site.Url}", "PhishingProtection", "UserAction");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to remove blocked site", "PhishingProtection", ex);
                return false;
            }
        }

        /// <summary>
        /// Callers hold _lock. After writing, the saved list becomes the cache and the stamp is
        /// read back from the file, so the next LoadBlockedSites returns it without re-reading.
        /// </summary>
        private void SaveBlockedSites(BlockedSitesList blockedSites)
        {
            try
            {
                string json = JsonConvert.SerializeObject(blockedSites, Formatting.Indented);
                File.WriteAllText(_blockedSitesPath, json);
                _blockedSitesCache = blockedSites;
                _blockedSitesStampUtc = File.GetLastWriteTimeUtc(_blockedSitesPath);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save blocked sites", "PhishingProtection", ex);
            }
        }

        /// <summary>
        /// Add domain to phishing blacklist
        /// </summary>
        public void AddPhishingDomain(string domain)
        {
            // Duplicates are skipped case-insensitively and new entries are stored lower-cased.
            // The database file is rewritten only when something changed.
            lock (_lock)
            {
                if (!_database.KnownPhishingDomains.Contains(domain, StringComparer.OrdinalIgnoreCase))
                {
                    _database.KnownPhishingDomains.Add(domain.ToLower());
                    _database.LastUpdated = DateTime.Now;
                    SaveDatabase();
                    LoggingService.LogInfo("Engelli alan adi eklendi", "PhishingProtection");
                }
            }
        }

        /// <summary>
        /// Remove domain from phishing blacklist
        /// </summary>
        public void RemovePhishingDomain(string domain)
        {
            lock (_lock)
            {
                // Removes all case-insensitive matches. Nothing is saved if none matched.
                if (_database.KnownPhishingDomains.RemoveAll(d =>
                    d.Equals(domain, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    _database.LastUpdated = DateTime.Now;
                    SaveDatabase();
                    LoggingService.LogInfo("Engelli alan adi kaldirildi", "PhishingProtection");
                }
            }
        }

        /// <summary>
        /// Get phishing protection statistics
        /// </summary>
        public PhishingStatistics GetStatistics()
        {
            // The time windows use local time, matching the DateTime.Now stamps written by
            // BlockUrl. The known-domain count adds the SGB feed's domain count to the local list.
            var blockedSites = LoadBlockedSites();

            return new PhishingStatistics
            {
                TotalBlockedSites = blockedSites.TotalBlocked,
                BlockedToday = blockedSites.Sites.Count(s => s.BlockedAt.Date == DateTime.Now.Date),
                BlockedThisWeek = blockedSites.Sites.Count(s => s.BlockedAt > DateTime.Now.AddDays(-7)),
                BlockedThisMonth = blockedSites.Sites.Count(s => s.BlockedAt > DateTime.Now.AddMonths(-1)),
                KnownPhishingDomains = _database.KnownPhishingDomains.Count + SgbThreatIntelService.Instance.GetStats().DomainCount,
                LastDatabaseUpdate = _database.LastUpdated,
                DatabaseVersion = _database.Version
            };
        }

        /// <summary>
        /// Update phishing database
        /// </summary>
        public async Task<bool> UpdatePhishingDatabaseAsync()
        {
            // Delegates the download to SgbThreatIntelService with the current settings. A null
            // result, or one reporting no update, returns false without touching the local
            // database.
            return await Task.Run(async () =>
            {
                try
                {
                    var sgbResult = await SgbThreatIntelService.Instance
                        .UpdateAsync(SolleTec.Base.SettingsManager.Load(), true)
                        .ConfigureAwait(false);

                    if (sgbResult == null || !sgbResult.Updated)
                    {
                        LoggingService.LogInfo($"Veritabani guncellemesi: yeni veri indirilmedi ({sgbResult?.Message ?? "unknown"})", "PhishingProtection");
                        return false;
                    }

                    lock (_lock)
                    {
                        // Bumps the minor part and zeroes the patch: "1.0.0" becomes "1.1.0" and
                        // "2.3.4" becomes "2.4.0". A non-numeric minor part throws, and the outer
                        // catch returns false.
                        string[] versionParts = (_database.Version?.Split('.') ?? new[] { "1", "0", "0" });
                        int minor = int.Parse(versionParts.Length > 1 ? versionParts[1] : "0");
                        minor += 1;
                        _database.Version = $"{versionParts[0]}.{minor}.0";
                        _database.LastUpdated = DateTime.Now;
                        SaveDatabase();
                    }

                    try
                    {
                        // Only the USOM cache's timestamp is refreshed and saved; its entries are
                        // left as they are. A failure here is logged and does not change the true
                        // result.
                        if (_usomCache == null)
                        {
                            _usomCache = new UsomCache();
                        }

                        _usomCache.LastUpdated = DateTime.UtcNow;
                        SaveUsomCache();
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("USOM cache refresh failed", "PhishingProtection", ex);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Any other exception, from the feed update or the database write, is logged
                    // and reported as false.
                    LoggingService.LogError("Failed to update phishing database", "PhishingProtection", ex);
                    return false;
                }
            });
        }
    }
}
