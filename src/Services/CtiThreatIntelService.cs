/*
 * Keeps in-memory indexes of threat domains, safe domains and SHA-256 hashes, filled from text
 * lists on disk, and answers URL and file-hash lookups against them. URL checks first ask
 * KorumaServisiIstemci with an SGB_CHECK command and fall back to the local indexes only when that
 * call yields no usable reply. UpdateAsync writes shared settings, asks the service to refresh its
 * feeds, polls CTI_STATUS until the run ends, then reloads the indexes from disk. Every lookup
 * calls EnsureIndexesLoaded first, so the sets are rebuilt lazily whenever the url list's write
 * time changes. A single _lock guards the three sets and the load stamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    public sealed class CtiThreatIntelService
    {
        /// <summary>
        /// Single shared instance, created on first access; the constructor only ensures the data
        /// folder exists.
        /// </summary>
        public static CtiThreatIntelService Instance => LazyInstance.Value;

        /// <summary>
        /// Separates "never loaded" from "loaded while the url list was absent", since both states
        /// leave _indexesLoadedUtc at DateTime.MinValue.
        /// </summary>
        private bool _indexesLoadAttempted;

        private static readonly string ProgramDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peldano", "CTI");

        public string RootPath => ProgramDataRoot;
        /// <summary>
        /// Primary threat-domain list; its last write time is the only stamp EnsureIndexesLoaded
        /// compares to decide whether to reload.
        /// </summary>
        public string UrlListPath => Path.Combine(ProgramDataRoot, "url-list.txt");
        public string HashListPath => Path.Combine(ProgramDataRoot, "hash-list.txt");
        public string SafeUrlsPath => Path.Combine(ProgramDataRoot, "safe-urls.txt");
        public string MetaPath => Path.Combine(ProgramDataRoot, "cti_meta.json");

        private static readonly string SgbRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peldano", "SGB");

        /// <summary>
        /// Guards the three sets and both load-state fields; ReloadIndexes swaps in new sets under
        /// it rather than mutating them in place.
        /// </summary>
        private readonly object _lock = new object();
        private HashSet<string> _threatDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _safeDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// UTC write time of the url list at the last reload, or MinValue if the file did not exist
        /// then.
        /// </summary>
        private DateTime _indexesLoadedUtc = DateTime.MinValue;
        /// <summary>
        /// Re-entry flag for UpdateAsync: 0 idle, 1 running, changed only through
        /// Interlocked.Exchange.
        /// </summary>
        private int _updateRunning;
        private static readonly Lazy<CtiThreatIntelService> LazyInstance = new Lazy<CtiThreatIntelService>(() => new CtiThreatIntelService());

        private CtiThreatIntelService()
        {
            Directory.CreateDirectory(ProgramDataRoot);
        }

        public string ResolveBaseUrl()
        {
            var url = AppConfig.Get("CtiBaseUrl", "https://cti.peldano-tr.example");
            if (string.IsNullOrWhiteSpace(url))
                url = "https://cti.peldano-tr.example";
            return url.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Returns a skipped result when an update is already in progress. Otherwise it starts a
        /// service-side update and waits for it to finish, with a 8 s timeout on the start call and
        /// 3 s on each status call. It then reloads the local indexes and reports counts from the
        /// final status, or from disk when no status could be parsed.
        /// </summary>
        public async Task<CtiUpdateResult> UpdateAsync(bool force = false)
        {
            // Exchange returns the previous value, so only the caller that flips 0 to 1 proceeds;
            // the finally block resets it even on exceptions.
            if (Interlocked.Exchange(ref _updateRunning, 1) == 1)
                return CtiUpdateResult.Skipped("already_running");

            try
            {
                // Runs before the update command so the service reads the current enabled flags
                // and interval when it starts.
                WriteCtiFlagsToSharedSettings();

                string forceJson = force ? "true" : "false";
                var startJson = await Task.Run(() => KorumaServisiIstemci.GonderJsonLong(
                    "{\"komut\":\"THREAT_INTEL_UPDATE\",\"force\":" + forceJson + "}",
                    8000)).ConfigureAwait(false);

                // An empty reply is treated as the service being unreachable: the result describes
                // whatever lists are already on disk and reports Updated false.
                if (string.IsNullOrWhiteSpace(startJson))
                {
                    EnsureIndexesLoaded();
                    var s = GetStats();
                    return new CtiUpdateResult
                    {
                        Success = File.Exists(UrlListPath),
                        Updated = false,
                        DomainCount = s.DomainCount,
                        HashCount = s.HashCount,
                        Message = "ipc_unavailable"
                    };
                }

                CtiUpdateResult final = null;
                // Polls at most 90 times with a 1 s pause before each call. With 3 s per call the
                // wait ranges from about 90 s up to roughly 6 minutes before giving up.
                for (int i = 0; i < 90; i++)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    var statusJson = await Task.Run(() => KorumaServisiIstemci.GonderJsonLong(
                        "{\"komut\":\"CTI_STATUS\"}",
                        3000)).ConfigureAwait(false);
                    final = ParseStatus(statusJson);
                    // Stops once a status parses, its message is not "running_true", and the reply
                    // does not carry a "running" field set to true. A reply that fails to parse
                    // keeps the loop going.
                    if (final != null && !final.Message.Equals("running_true", StringComparison.OrdinalIgnoreCase)
                        && !(TryGetRunning(statusJson, out var running) & running))
                        break;
                }

                // Reloads even when polling ran out, so any lists the service wrote in the
                // meantime are picked up; SGB_RELOAD is then sent without waiting for a reply.
                ReloadIndexes();
                KorumaServisiIstemci.GonderJson("{\"komut\":\"SGB_RELOAD\"}");

                if (final != null)
                {
                    LoggingService.LogInfo(
                        $"CTI native sync: success={final.Success} domains={final.DomainCount} hashes={final.HashCount} msg={final.Message}",
                        "CtiThreatIntel");
                    return final;
                }

                // Reached only when no poll reply parsed, so the outcome is unknown; success is
                // guessed from the local data.
                var stats = GetStats();
                return new CtiUpdateResult
                {
                    Success = stats.DomainCount > 0 || File.Exists(UrlListPath),
                    Updated = true,
                    DomainCount = stats.DomainCount,
                    HashCount = stats.HashCount,
                    Message = "native_queued"
                };
            }
            catch (Exception ex)
            {
                LoggingService.LogError("CTI IPC update failed", "CtiThreatIntel", ex);
                EnsureIndexesLoaded();
                // The exception text becomes the message; indexes are still loaded so later
                // lookups have disk data.
                return new CtiUpdateResult { Success = false, Updated = false, Message = ex.Message };
            }
            finally
            {
                Interlocked.Exchange(ref _updateRunning, 0);
            }
        }

        /// <summary>
        /// Loads the indexes ahead of the first lookup and logs their sizes; failures are logged as
        /// warnings and never thrown to the caller.
        /// </summary>
        public void WarmupIndexes()
        {
            try
            {
                EnsureIndexesLoaded();
                LoggingService.LogInfo($"CTI indexes warmed (disk): domains={_threatDomains.Count} safe={_safeDomains.Count} hashes={_hashes.Count}", "CtiThreatIntel");
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("CTI warmup failed: " + ex.Message, "CtiThreatIntel");
            }
        }

        /// <summary>
        /// True when the domain ends with a built-in safe suffix, or when it or any parent domain
        /// appears in the safe list. For "cdn.shop.example.org" it checks "cdn.shop.example.org",
        /// then "shop.example.org", "example.org" and "org".
        /// </summary>
        public bool IsSafeDomain(string domain)
        {
            EnsureIndexesLoaded();
            domain = NormalizeDomain(domain);
            if (string.IsNullOrWhiteSpace(domain)) return false;

            if (MatchesBuiltinSafeSuffix(domain))
                return true;

            lock (_lock)
            {
                var current = domain;
                while (!string.IsNullOrWhiteSpace(current))
                {
                    if (_safeDomains.Contains(current)) return true;
                    var dot = current.IndexOf('.');
                    if (dot < 0) break;
                    current = current.Substring(dot + 1);
                    if (current.Length == 0) break;
                }
            }

            return false;
        }

        /// <summary>
        /// Hard-coded allow list checked before the safe-urls file; a domain matches a suffix
        /// exactly or as a subdomain of it.
        /// </summary>
        private static readonly string[] BuiltinSafeSuffixes =
        {
            "google.com", "google.com.tr", "googleapis.com", "gstatic.com", "googleusercontent.com",
            "youtube.com", "youtu.be", "ytimg.com", "fonts.googleapis.com", "fonts.gstatic.com",
            "cdnjs.cloudflare.com", "jsdelivr.net", "unpkg.com", "bootstrapcdn.com", "fontawesome.com",
            "cloudflare.com", "cloudflare.net", "cloudflare-dns.com", "pages.dev", "whatsapp.com", "whatsapp.net",
            "facebook.com", "instagram.com", "meta.com", "microsoft.com", "microsoftonline.com", "windows.com",
            "office.com", "live.com", "apple.com", "icloud.com", "plesk.com", "cpanel.net", "cpanel.com",
            "webpros.com", "fastly.net", "akamai.net", "cloudfront.net", "amazonaws.com", "mozilla.org",
            "wikipedia.org", "peldano-av.example", "peldano-tr.example", "peldano.example"
        };

        private static bool MatchesBuiltinSafeSuffix(string domain)
        {
            foreach (var suffix in BuiltinSafeSuffixes)
            {
                // The "." prefix enforces a label boundary, so "mail.google.com" matches
                // "google.com" but "notgoogle.com" does not.
                if (domain.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                    || domain.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Önce KorumaServisi SGB_CHECK, sonra yerel liste.
        /// </summary>
        public CtiThreatMatch CheckUrl(string url)
        {
            var domain = ExtractDomain(url);
            if (string.IsNullOrWhiteSpace(domain))
                return CtiThreatMatch.Safe;

            var native = TryNativeSgbCheck(domain, url);
            if (native != null)
                return native;

            EnsureIndexesLoaded();

            if (IsSafeDomain(domain))
                return CtiThreatMatch.Safe;

            // Same parent walk as IsSafeDomain: "a.bad.example" matches an entry "bad.example",
            // and the reported indicator is the matching entry, not the full host.
            lock (_lock)
            {
                var current = domain;
                while (!string.IsNullOrWhiteSpace(current))
                {
                    if (_threatDomains.Contains(current))
                        return CtiThreatMatch.Found(current, "CTI");

                    var dot = current.IndexOf('.');
                    if (dot < 0) break;
                    current = current.Substring(dot + 1);
                    if (current.Length == 0) break;
                }
            }

            return CtiThreatMatch.Safe;
        }

        /// <summary>
        /// Returns null when the service gives no reply or anything throws, which tells CheckUrl to
        /// use the local lists. Otherwise it returns Safe or a match built from the reply.
        /// </summary>
        private static CtiThreatMatch TryNativeSgbCheck(string domain, string url)
        {
            try
            {
                // Backslashes are escaped before quotes; reversing the order would double the
                // backslashes added for the quotes and corrupt the JSON string.
                var d = (domain ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                var u = (url ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                var res = KorumaServisiIstemci.GonderJsonLong(
                    "{\"komut\":\"SGB_CHECK\",\"domain\":\"" + d + "\",\"url\":\"" + u + "\"}",
                    3000);
                if (string.IsNullOrWhiteSpace(res)) return null;

                var root = JObject.Parse(res);
                // Accepts the payload either wrapped in a "veri" object or at the top level.
                var data = root["veri"] as JObject ?? root;
                var threatToken = data["threat"];
                // "threat" may be a JSON boolean or a string; only a case-insensitive "true"
                // string counts, and a missing field means safe.
                var threat = threatToken != null && threatToken.Type == JTokenType.Boolean
                    ? data["threat"].Value<bool>()
                    : string.Equals(data["threat"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                if (!threat)
                    return CtiThreatMatch.Safe;

                var source = data["source"]?.ToString();
                if (string.IsNullOrWhiteSpace(source)) source = "CTI";
                var reason = data["reason"]?.ToString();
                // Without a reason, the service's "domain" field is used, then the queried domain.
                if (string.IsNullOrWhiteSpace(reason)) reason = data["domain"]?.ToString() ?? domain;
                var category = data["category"]?.ToString();
                // When the service gives no category, keywords in the reason decide it, tested in
                // this order: gambling, then scam, then phishing. So "casino scam" becomes
                // gambling. A source containing "BRAND" forces phishing only if the earlier groups
                // did not match, and with no hit the category stays null.
                if (string.IsNullOrWhiteSpace(category))
                {
                    var r = (reason ?? string.Empty).ToLowerInvariant();
                    if (r.IndexOf("bahis", StringComparison.Ordinal) >= 0
                        || r.IndexOf("kumar", StringComparison.Ordinal) >= 0
                        || r.IndexOf("casino", StringComparison.Ordinal) >= 0
                        || r.IndexOf("gambling", StringComparison.Ordinal) >= 0)
                        category = "gambling";
                    else if (r.IndexOf("dolandir", StringComparison.Ordinal) >= 0
                        || r.IndexOf("scam", StringComparison.Ordinal) >= 0
                        || r.IndexOf("fraud", StringComparison.Ordinal) >= 0)
                        category = "scam";
                    else if (source.IndexOf("BRAND", StringComparison.OrdinalIgnoreCase) >= 0
                        || r.IndexOf("phish", StringComparison.Ordinal) >= 0
                        || r.IndexOf("kimlik", StringComparison.Ordinal) >= 0)
                        category = "phishing";
                }

                return CtiThreatMatch.Found(reason, source, category);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("CTI native SGB_CHECK fallback: " + ex.Message, "CtiThreatIntel");
                return null;
            }
        }

        /// <summary>
        /// The hash is trimmed and upper-cased to match how NormalizeHash stores entries; blank
        /// input is never malicious.
        /// </summary>
        public bool IsHashMalicious(string sha256)
        {
            EnsureIndexesLoaded();
            if (string.IsNullOrWhiteSpace(sha256))
                return false;

            lock (_lock)
                return _hashes.Contains(sha256.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Counts come from the in-memory sets; the last-update time is read from the meta file on
        /// each call.
        /// </summary>
        public CtiFeedStats GetStats()
        {
            EnsureIndexesLoaded();
            lock (_lock)
            {
                return new CtiFeedStats
                {
                    DomainCount = _threatDomains.Count,
                    SafeUrlCount = _safeDomains.Count,
                    HashCount = _hashes.Count,
                    LastUpdateUtc = ReadMetaLastUpdate()
                };
            }
        }

        /// <summary>
        /// With no supplemental domains it just returns the current threat-domain count. With some,
        /// it merges them into the SGB domain list and returns the merged size. If the merge
        /// throws, it falls through to the count.
        /// </summary>
        public int ApplyThreatListsToSgb(IEnumerable<string> supplementalDomains = null)
        {
            if (supplementalDomains != null)
            {
                var sgbDomain = Path.Combine(SgbRoot, "domain-list.txt");
                try
                {
                    Directory.CreateDirectory(SgbRoot);
                    var merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (File.Exists(sgbDomain))
                    {
                        foreach (var line in File.ReadLines(sgbDomain, Encoding.UTF8))
                        {
                            var d = NormalizeDomain(line);
                            if (!string.IsNullOrWhiteSpace(d))
                                merged.Add(d);
                        }
                    }

                    bool added = false;
                    foreach (var extra in supplementalDomains)
                    {
                        var d = NormalizeDomain(extra);
                        if (string.IsNullOrWhiteSpace(d)) continue;
                        if (merged.Add(d)) added = true;
                    }

                    // Files are rewritten only if at least one new domain was added, sorted
                    // case-insensitively with a trailing newline. The same content goes to both
                    // the domain list and the url list.
                    if (added)
                    {
                        var content = string.Join(Environment.NewLine, merged.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) + Environment.NewLine;
                        File.WriteAllText(sgbDomain, content, Encoding.UTF8);
                        File.WriteAllText(Path.Combine(SgbRoot, "url-list.txt"), content, Encoding.UTF8);
                    }

                    return merged.Count;
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning("CTI local SGB merge skipped: " + ex.Message, "CtiThreatIntel");
                }
            }

            var stats = GetStats();
            return stats.DomainCount;
        }

        /// <summary>
        /// Reads the existing settings JSON and overwrites only the keys set here, leaving other
        /// keys in place; any failure is logged and ignored.
        /// </summary>
        private void WriteCtiFlagsToSharedSettings()
        {
            try
            {
                var settings = SettingsManager.Load();
                Directory.CreateDirectory(SgbRoot);
                var path = Path.Combine(SgbRoot, "sgb_settings.json");
                JObject doc;
                if (File.Exists(path))
                    doc = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                else
                    doc = new JObject();

                doc["enabled"] = settings.SgbThreatIntelEnabled;
                doc["auto_update"] = settings.SgbAutoUpdateEnabled;
                doc["cti_enabled"] = settings.CtiThreatIntelEnabled;
                // Clamps the interval to 1..60 minutes, so 0 becomes 1 and 120 becomes 60.
                doc["interval_minutes"] = Math.Max(1, Math.Min(60, settings.SgbUpdateIntervalMinutes));
                doc["written_utc"] = DateTime.UtcNow;

                File.WriteAllText(path, doc.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("CTI shared settings write failed: " + ex.Message, "CtiThreatIntel");
            }
        }

        /// <summary>
        /// Returns true only when a "running" field is present; running is then true for a JSON
        /// true or a "true" string. Parse errors give false with running false.
        /// </summary>
        private static bool TryGetRunning(string statusJson, out bool running)
        {
            running = false;
            if (string.IsNullOrWhiteSpace(statusJson)) return false;
            try
            {
                var root = JObject.Parse(statusJson);
                var data = root["veri"] as JObject ?? root;
                if (data["running"] != null)
                {
                    running = data["running"].Type == JTokenType.Boolean
                        ? data["running"].Value<bool>()
                        : string.Equals(data["running"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Missing fields default to false or 0. The message falls back to "stamp", then to an
        /// empty string. Malformed JSON yields null, which the polling loop treats as "not
        /// finished".
        /// </summary>
        private static CtiUpdateResult ParseStatus(string statusJson)
        {
            if (string.IsNullOrWhiteSpace(statusJson))
                return null;

            try
            {
                var root = JObject.Parse(statusJson);
                var data = root["veri"] as JObject ?? root;

                return new CtiUpdateResult
                {
                    Success = data["success"]?.Value<bool>() ?? string.Equals(data["success"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase),
                    Updated = data["updated"]?.Value<bool>() ?? false,
                    DomainCount = data["domain_count"]?.Value<int>() ?? 0,
                    HashCount = data["hash_count"]?.Value<int>() ?? 0,
                    LexiconCount = data["lexicon_count"]?.Value<int>() ?? 0,
                    BrandCount = data["brand_count"]?.Value<int>() ?? 0,
                    Message = data["message"]?.ToString() ?? data["stamp"]?.ToString() ?? string.Empty
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the url list's write time outside the lock, then skips the reload only if it
        /// equals the stamp from the last load and a load has happened. Edits to the other lists
        /// alone do not trigger a reload here.
        /// </summary>
        private void EnsureIndexesLoaded()
        {
            var attemptStamp = File.Exists(UrlListPath)
                ? File.GetLastWriteTimeUtc(UrlListPath) : DateTime.MinValue;
            lock (_lock)
            {
                if (_indexesLoadedUtc == attemptStamp && _indexesLoadAttempted)
                    return;
            }
            ReloadIndexes();
        }

        /// <summary>
        /// Builds new sets from disk without holding the lock, then swaps them in together, so
        /// readers see either the old or the new indexes and never a half-filled set.
        /// </summary>
        private void ReloadIndexes()
        {
            var domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var safe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (File.Exists(UrlListPath))
            {
                foreach (var line in File.ReadLines(UrlListPath, Encoding.UTF8))
                {
                    var d = NormalizeDomain(line);
                    if (!string.IsNullOrWhiteSpace(d))
                        domains.Add(d);
                }
            }

            // The SGB domain list is merged into the same threat set as the CTI url list, so
            // either file can flag a domain.
            var sgbDomain = Path.Combine(SgbRoot, "domain-list.txt");
            if (File.Exists(sgbDomain))
            {
                foreach (var line in File.ReadLines(sgbDomain, Encoding.UTF8))
                {
                    var d = NormalizeDomain(line);
                    if (!string.IsNullOrWhiteSpace(d))
                        domains.Add(d);
                }
            }

            if (File.Exists(SafeUrlsPath))
            {
                foreach (var line in File.ReadLines(SafeUrlsPath, Encoding.UTF8))
                {
                    var d = NormalizeDomain(line);
                    if (!string.IsNullOrWhiteSpace(d))
                        safe.Add(d);
                }
            }

            if (File.Exists(HashListPath))
            {
                foreach (var line in File.ReadLines(HashListPath, Encoding.UTF8))
                {
                    var h = NormalizeHash(line);
                    if (!string.IsNullOrWhiteSpace(h))
                        hashes.Add(h);
                }
            }

            lock (_lock)
            {
                _threatDomains = domains;
                _safeDomains = safe;
                _hashes = hashes;
                // The stamp is read again here rather than reused from EnsureIndexesLoaded, so a
                // file written during the reload may trigger one more reload later.
                _indexesLoadedUtc = File.Exists(UrlListPath)
                    ? File.GetLastWriteTimeUtc(UrlListPath)
                    : DateTime.MinValue;
                _indexesLoadAttempted = true;
            }
        }

        /// <summary>
        /// Keeps the first token before a comma, space or tab and upper-cases it. It must then be
        /// exactly 64 hex characters, or an empty string comes back. Blank and "#" comment lines
        /// are dropped.
        /// </summary>
        private static string NormalizeHash(string line)
        {
            var t = (line ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(t) || t.StartsWith("#", StringComparison.Ordinal))
                return string.Empty;

            t = t.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
            t = t.ToUpperInvariant();
            if (t.Length != 64 || !t.All(Uri.IsHexDigit))
                return string.Empty;

            return t;
        }

        private static string NormalizeDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return string.Empty;

            var d = domain.Trim().Trim('.').ToLowerInvariant();
            if (d.StartsWith("#", StringComparison.Ordinal))
                return string.Empty;

            // Without a scheme, anything after the first "/" is cut off, so "example.com/a/b"
            // becomes "example.com".
            if (d.Contains("://") && Uri.TryCreate(d, UriKind.Absolute, out var uri))
                d = uri.Host;
            else if (d.Contains("/"))
                d = d.Split('/')[0];

            if (d.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                d = d.Substring(4);

            try
            {
                // GetAscii throws on input such as an empty string, for example a line of only
                // dots; the value from the previous step is then returned unchanged.
                d = new IdnMapping().GetAscii(d);
            }
            catch { }

            return d;
        }

        private static string ExtractDomain(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            var u = url.Trim();
            if (!u.Contains("://"))
                u = "http://" + u;

            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri))
                return NormalizeDomain(url);

            return NormalizeDomain(uri.Host);
        }

        /// <summary>
        /// Accepts "last_update_utc" as a JSON date or a parseable string; a missing file, missing
        /// field or bad value gives DateTime.MinValue.
        /// </summary>
        private DateTime ReadMetaLastUpdate()
        {
            try
            {
                if (!File.Exists(MetaPath)) return DateTime.MinValue;
                var json = JObject.Parse(File.ReadAllText(MetaPath, Encoding.UTF8));
                var token = json["last_update_utc"];
                if (token != null && token.Type == JTokenType.Date) return token.Value<DateTime>().ToUniversalTime();
                return DateTime.TryParse(token?.ToString(), null, DateTimeStyles.AdjustToUniversal, out var dt)
                    ? dt.ToUniversalTime()
                    : DateTime.MinValue;
            }
            catch { }

            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Lookup result; the shared Safe instance has IsThreat false and null fields. Found may leave
    /// Category null.
    /// </summary>
    public sealed class CtiThreatMatch
    {
        public static readonly CtiThreatMatch Safe = new CtiThreatMatch();

        public bool IsThreat { get; private set; }
        public string Indicator { get; private set; }
        public string Source { get; private set; }
        public string Category { get; private set; }

        public static CtiThreatMatch Found(string indicator, string source, string category = null)
        {
            return new CtiThreatMatch
            {
                IsThreat = true,
                Indicator = indicator,
                Source = source,
                Category = category
            };
        }
    }

    /// <summary>
    /// Outcome of UpdateAsync. LexiconCount and BrandCount are filled only from a parsed service
    /// status.
    /// </summary>
    public sealed class CtiUpdateResult
    {
        public bool Success { get; set; }
        public bool Updated { get; set; }
        public int DomainCount { get; set; }
        public int HashCount { get; set; }
        public int LexiconCount { get; set; }
        public int BrandCount { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Reports Success true with Updated false, so a skipped run is not treated as a failure.
        /// </summary>
        public static CtiUpdateResult Skipped(string reason)
        {
            return new CtiUpdateResult
            {
                Success = true,
                Updated = false,
                Message = reason
            };
        }
    }

    /// <summary>
    /// Snapshot of index sizes; LastUpdateUtc is MinValue when the meta file gives no usable time.
    /// </summary>
    public sealed class CtiFeedStats
    {
        public int DomainCount { get; set; }
        public int SafeUrlCount { get; set; }
        public int HashCount { get; set; }
        public DateTime LastUpdateUtc { get; set; }
    }
}
