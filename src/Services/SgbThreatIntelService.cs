/*
 * Keeps in-memory, case-insensitive sets of threat indicators, one per list file under a shared
 * program-data folder, and answers URL and IP lookups against them. A list is re-read whenever its
 * file's last-write time differs from the time recorded at the last load. UpdateAsync writes the
 * shared settings file, checks the enable flags and the update interval, and hands the download to
 * CtiThreatIntelService. It then re-reads every list and records the update time in a meta file.
 * CheckUrl asks the CTI service first, then the URL, domain and IP lists in that order. One lock
 * guards both dictionaries, and file reads happen outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Process-wide singleton reached through Instance; the private constructor prevents other
    /// instances.
    /// </summary>
    public sealed class SgbThreatIntelService
    {
        /// <summary>
        /// Every feed file, the meta file, the shared settings file and the stats path are combined
        /// under this folder.
        /// </summary>
        private static readonly string ProgramDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peldano",
            "SGB");

        /// <summary>
        /// Lazy's default thread-safe mode runs the constructor once even when the first accesses
        /// race.
        /// </summary>
        private static readonly Lazy<SgbThreatIntelService> LazyInstance =
            new Lazy<SgbThreatIntelService>(() => new SgbThreatIntelService());

        /// <summary>
        /// Guards _indexes and _loadedWriteTimes together; CountOf reads _indexes without taking
        /// it, so its callers must already hold it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// A feed's set is replaced as a whole on reload and never changed afterwards, so a lookup
        /// sees either the old set or the new one.
        /// </summary>
        private readonly Dictionary<SgbFeedType, HashSet<string>> _indexes =
            new Dictionary<SgbFeedType, HashSet<string>>();
        /// <summary>
        /// The last-write UTC time of each feed file when it was loaded, or DateTime.MinValue when
        /// the file was missing; EnsureLoaded reloads whenever this differs from the file.
        /// </summary>
        private readonly Dictionary<SgbFeedType, DateTime> _loadedWriteTimes =
            new Dictionary<SgbFeedType, DateTime>();

        /// <summary>
        /// 0 means idle and 1 means an update is running; it is only changed through
        /// Interlocked.Exchange.
        /// </summary>
        private int _updateRunning;

        public static SgbThreatIntelService Instance
        {
            get { return LazyInstance.Value; }
        }

        public string SharedSettingsPath
        {
            get { return Path.Combine(ProgramDataRoot, "sgb_settings.json"); }
        }

        public string StatsPath
        {
            get { return Path.Combine(ProgramDataRoot, "stats.json"); }
        }

        /// <summary>
        /// Creates the root so that later reads and atomic writes find the directory.
        /// </summary>
        private SgbThreatIntelService()
        {
            Directory.CreateDirectory(ProgramDataRoot);
        }

        public async Task<SgbUpdateResult> UpdateAsync(UserSettings settings, bool force)
        {
            settings = settings ?? new UserSettings();
            // Runs before the enable checks, so the shared file reflects the current toggles even
            // when the update is skipped.
            WriteSharedSettings(settings);

            if (!settings.SgbThreatIntelEnabled || !settings.SgbAutoUpdateEnabled)
                return SgbUpdateResult.Skipped("disabled");

            // force bypasses only the interval check; disabled settings still skip.
            if (!force && !IsUpdateDue(settings))
                return SgbUpdateResult.Skipped("not_due");

            // Exchange returns the previous value, so 1 means another call holds the flag. This
            // return comes before the try, so the finally cannot clear a flag that another run
            // owns.
            if (Interlocked.Exchange(ref _updateRunning, 1) == 1)
                return SgbUpdateResult.Skipped("already_running");

            try
            {
                Directory.CreateDirectory(ProgramDataRoot);
                var cti = await CtiThreatIntelService.Instance.UpdateAsync(force).ConfigureAwait(false);

                // Runs on success and failure alike; ReloadAll drops the recorded write times, so
                // every list is re-read even when its timestamp is unchanged.
                ReloadAll();
                var stamp = cti.Message ?? string.Empty;
                // With a blank CTI message the stamp falls back to "native_cti" or
                // "native_failed", so Message is never empty.
                if (string.IsNullOrWhiteSpace(stamp)) stamp = cti.Success ? "native_cti" : "native_failed";
                // The meta time moves only on success, so after a failure IsUpdateDue still
                // reports due on the next call.
                if (cti.Success) WriteMeta(DateTime.UtcNow, stamp);
                if (!cti.Success)
                {
                    LoggingService.LogError(
                        "Native CTI/SGB threat intelligence update failed: " + (cti.Message ?? "unknown"),
                        "SgbThreatIntel");
                }
                else
                {
                    LoggingService.LogInfo(
                        "Threat intelligence updated via native. domains=" + cti.DomainCount +
                        ", hashes=" + cti.HashCount + ", stamp=" + stamp,
                        "SgbThreatIntel");
                }

                return new SgbUpdateResult
                {
                    Success = cti.Success,
                    Updated = cti.Updated,
                    Message = stamp
                };
            }
            catch (Exception ex)
            {
                LoggingService.LogError("SGB threat intelligence update failed", "SgbThreatIntel", ex);
                // Exceptions from the CTI call, the reload or WriteMeta end here; the finally
                // still resets _updateRunning.
                return new SgbUpdateResult { Success = false, Updated = false, Message = ex.Message };
            }
            finally
            {
                Interlocked.Exchange(ref _updateRunning, 0);
            }
        }

        /// <summary>
        /// Pre-loads only the lists that the enabled features need, so the first check does not pay
        /// for reading files.
        /// </summary>
        public void WarmupIndexes(UserSettings settings = null)
        {
            settings = settings ?? SettingsManager.Load();
            if (!settings.SgbThreatIntelEnabled) return;

            try
            {
                if (settings.CtiThreatIntelEnabled) CtiThreatIntelService.Instance.WarmupIndexes();
                if (settings.SgbDomainProtectionEnabled) EnsureLoaded(SgbFeedType.Domain);
                if (settings.SgbUrlProtectionEnabled) EnsureLoaded(SgbFeedType.Url);
                // Browser-traffic protection also needs both IP sets, even when IP protection
                // itself is off.
                if (settings.SgbIpProtectionEnabled || settings.SgbBrowserTrafficProtectionEnabled)
                {
                    EnsureLoaded(SgbFeedType.Ip);
                    EnsureLoaded(SgbFeedType.Ip6);
                }

                // GetStats calls EnsureLoaded for all five lists whatever the toggles, so warmup
                // ends with every list loaded.
                var sgb = GetStats();
                var cti = settings.CtiThreatIntelEnabled ? CtiThreatIntelService.Instance.GetStats() : new CtiFeedStats();
                LoggingService.LogInfo(
                    "Threat indexes warmed: cti_domain=" + cti.DomainCount +
                    " sgb_domain=" + sgb.DomainCount +
                    " url=" + sgb.UrlCount +
                    " ip=" + sgb.IpCount,
                    "SgbThreatIntel");
            }
            catch (Exception ex)
            {
                // Failures are only logged as a warning; a list that failed to load is retried on
                // its next EnsureLoaded.
                LoggingService.LogWarning("SGB warmup failed: " + ex.Message, "SgbThreatIntel");
            }
        }

        /// <summary>
        /// Checks in a fixed order and returns at the first hit: CTI allowlist, CTI threat check,
        /// SGB URL list, SGB domain list, SGB IP lists. Anything not matched is Safe.
        /// </summary>
        public SgbThreatMatch CheckUrl(string url, UserSettings settings = null)
        {
            settings = settings ?? SettingsManager.Load();
            if (!settings.SgbThreatIntelEnabled) return SgbThreatMatch.Safe;

            var normalizedUrl = NormalizeUrl(url);
            // Taken from the raw url rather than normalizedUrl; both paths go through
            // NormalizeDomain, so host forms agree.
            var domain = ExtractDomain(url);
            // A domain the CTI service reports as safe overrides every later check, including the
            // IP lists.
            if (settings.CtiThreatIntelEnabled && !string.IsNullOrWhiteSpace(domain) &&
                CtiThreatIntelService.Instance.IsSafeDomain(domain))
            {
                return SgbThreatMatch.Safe;
            }

            // The CTI lookup runs only when domain or URL protection is on; its hit is reported as
            // a Domain feed match.
            if (settings.CtiThreatIntelEnabled &&
                (settings.SgbDomainProtectionEnabled || settings.SgbUrlProtectionEnabled))
            {
                var cti = CtiThreatIntelService.Instance.CheckUrl(url);
                if (cti.IsThreat)
                {
                    return SgbThreatMatch.Found(SgbFeedType.Domain, cti.Indicator, cti.Source ?? "CTI", cti.Category);
                }
            }

            if (settings.SgbUrlProtectionEnabled && !string.IsNullOrWhiteSpace(normalizedUrl))
            {
                EnsureLoaded(SgbFeedType.Url);
                // Tries several spellings of the same URL; the lookup succeeds if any of them is
                // listed exactly.
                foreach (var lookup in UrlLookupCandidates(normalizedUrl, url))
                {
                    if (Contains(SgbFeedType.Url, lookup))
                        return SgbThreatMatch.Found(SgbFeedType.Url, lookup, "SGB");
                }
            }

            if (settings.SgbDomainProtectionEnabled && !string.IsNullOrWhiteSpace(domain))
            {
                EnsureLoaded(SgbFeedType.Domain);
                // Returns the listed entry that matched, which can be a parent of domain (see
                // MatchDomain).
                var match = MatchDomain(domain);
                if (!string.IsNullOrWhiteSpace(match))
                {
                    // Queries CTI again with the matched entry, only to label the source of the
                    // hit.
                    var source = settings.CtiThreatIntelEnabled && CtiThreatIntelService.Instance.CheckUrl(match).IsThreat
                        ? "CTI" : "SGB";
                    return SgbThreatMatch.Found(SgbFeedType.Domain, match, source);
                }
            }

            string ip;
            // Only a URL whose host, or whole text, parses as an IP address reaches the IP lists.
            if (settings.SgbIpProtectionEnabled && TryExtractIp(url, out ip))
            {
                var ipMatch = CheckIp(ip, settings);
                if (ipMatch.IsThreat) return ipMatch;
            }

            return SgbThreatMatch.Safe;
        }

        /// <summary>
        /// Exact lookup of one address; the colon test sends IPv6 text to the Ip6 set and
        /// everything else to Ip. The Ip6Net list is not consulted here.
        /// </summary>
        public SgbThreatMatch CheckIp(string ip, UserSettings settings = null)
        {
            settings = settings ?? SettingsManager.Load();
            if (!settings.SgbThreatIntelEnabled || !settings.SgbIpProtectionEnabled || string.IsNullOrWhiteSpace(ip))
                return SgbThreatMatch.Safe;

            // Turns the input into canonical IPAddress text so it matches list entries normalized
            // the same way; unparseable input returns Safe.
            var normalized = NormalizeIp(ip);
            if (string.IsNullOrWhiteSpace(normalized)) return SgbThreatMatch.Safe;

            var feed = normalized.Contains(":") ? SgbFeedType.Ip6 : SgbFeedType.Ip;
            EnsureLoaded(feed);
            if (Contains(feed, normalized)) return SgbThreatMatch.Found(feed, normalized, "SGB");

            return SgbThreatMatch.Safe;
        }

        /// <summary>
        /// Loads all five lists, then reads the counts under _lock, which CountOf requires.
        /// DomainCount takes the larger of the SGB and CTI counts instead of adding them.
        /// </summary>
        public SgbFeedStats GetStats()
        {
            EnsureLoaded(SgbFeedType.Domain);
            EnsureLoaded(SgbFeedType.Url);
            EnsureLoaded(SgbFeedType.Ip);
            EnsureLoaded(SgbFeedType.Ip6);
            EnsureLoaded(SgbFeedType.Ip6Net);

            lock (_lock)
            {
                var cti = CtiThreatIntelService.Instance.GetStats();
                return new SgbFeedStats
                {
                    DomainCount = Math.Max(CountOf(SgbFeedType.Domain), cti.DomainCount),
                    UrlCount = CountOf(SgbFeedType.Url),
                    IpCount = CountOf(SgbFeedType.Ip),
                    Ip6Count = CountOf(SgbFeedType.Ip6),
                    Ip6NetCount = CountOf(SgbFeedType.Ip6Net),
                    LastUpdateUtc = ReadMetaLastUpdate()
                };
            }
        }

        /// <summary>
        /// Serializes the toggles as snake_case JSON for readers of SharedSettingsPath. The
        /// interval is clamped to 1..60, so 0 becomes 1 and 90 becomes 60. Any failure is logged
        /// and swallowed.
        /// </summary>
        public void WriteSharedSettings(UserSettings settings)
        {
            try
            {
                settings = settings ?? new UserSettings();
                Directory.CreateDirectory(ProgramDataRoot);
                var shared = new
                {
                    enabled = settings.SgbThreatIntelEnabled,
                    auto_update = settings.SgbAutoUpdateEnabled,
                    cti_enabled = settings.CtiThreatIntelEnabled,
                    domain_protection = settings.SgbDomainProtectionEnabled,
                    url_protection = settings.SgbUrlProtectionEnabled,
                    ip_protection = settings.SgbIpProtectionEnabled,
                    browser_traffic = settings.SgbBrowserTrafficProtectionEnabled,
                    update_interval_minutes = Math.Max(1, Math.Min(60, settings.SgbUpdateIntervalMinutes)),
                    updated_utc = DateTime.UtcNow
                };
                WriteAtomic(SharedSettingsPath, JsonConvert.SerializeObject(shared, Formatting.Indented));
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("SGB shared settings could not be written: " + ex.Message, "SgbThreatIntel");
            }
        }

        /// <summary>
        /// A missing or unreadable meta file yields MinValue, which counts as due. With an interval
        /// of 15 and a last update at 10:00 UTC, 10:14 is not due and 10:15 is.
        /// </summary>
        private bool IsUpdateDue(UserSettings settings)
        {
            var last = ReadMetaLastUpdate();
            if (last == DateTime.MinValue) return true;

            var interval = TimeSpan.FromMinutes(Math.Max(1, Math.Min(60, settings.SgbUpdateIntervalMinutes)));
            return DateTime.UtcNow - last >= interval;
        }

        /// <summary>
        /// Applies the same normalization as EnsureLoaded but returns a list, so duplicates and
        /// file order are kept; a missing file gives an empty list.
        /// </summary>
        private List<string> ReadFeedLines(SgbFeedType feedType)
        {
            var path = Path.Combine(ProgramDataRoot, FileName(feedType));
            var result = new List<string>();
            if (!File.Exists(path)) return result;

            foreach (var line in File.ReadLines(path, Encoding.UTF8))
            {
                var normalized = NormalizeFeedLine(line, feedType);
                if (!string.IsNullOrWhiteSpace(normalized)) result.Add(normalized);
            }
            return result;
        }

        /// <summary>
        /// The check and the load are two separate lock sections, so two threads can both read the
        /// same file, and the later assignment wins. A missing file stores an empty set stamped
        /// MinValue, so creating the file later triggers a load.
        /// </summary>
        private void EnsureLoaded(SgbFeedType feedType)
        {
            var path = Path.Combine(ProgramDataRoot, FileName(feedType));
            var writeTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

            lock (_lock)
            {
                DateTime loaded;
                if (_loadedWriteTimes.TryGetValue(feedType, out loaded) && loaded == writeTime)
                    return;
            }

            // Ignore-case comparison on top of the lowercasing done by the normalizers.
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                foreach (var line in File.ReadLines(path, Encoding.UTF8))
                {
                    var normalized = NormalizeFeedLine(line, feedType);
                    if (!string.IsNullOrWhiteSpace(normalized)) values.Add(normalized);
                }
            }

            lock (_lock)
            {
                _indexes[feedType] = values;
                _loadedWriteTimes[feedType] = writeTime;
            }
        }

        /// <summary>
        /// Iterates every enum value, so each value needs a file name in FileName or the loop
        /// throws.
        /// </summary>
        private void ReloadAll()
        {
            foreach (SgbFeedType feed in Enum.GetValues(typeof(SgbFeedType)))
            {
                lock (_lock) _loadedWriteTimes.Remove(feed);
                EnsureLoaded(feed);
            }
        }

        /// <summary>
        /// Returns false for a feed that has never been loaded, as well as for a missing value.
        /// </summary>
        private bool Contains(SgbFeedType type, string value)
        {
            lock (_lock)
            {
                HashSet<string> set;
                return _indexes.TryGetValue(type, out set) && set.Contains(value);
            }
        }

        /// <summary>
        /// Strips one leftmost label at a time: "a.b.example.com" tries itself, then
        /// "b.example.com", "example.com" and "com". It returns the first listed suffix, or null if
        /// none is listed.
        /// </summary>
        private string MatchDomain(string domain)
        {
            domain = NormalizeDomain(domain);
            if (string.IsNullOrWhiteSpace(domain)) return null;

            lock (_lock)
            {
                HashSet<string> set;
                if (!_indexes.TryGetValue(SgbFeedType.Domain, out set)) return null;

                var current = domain;
                while (!string.IsNullOrWhiteSpace(current))
                {
                    if (set.Contains(current)) return current;
                    var dot = current.IndexOf('.');
                    // Stops when no dot is left, or when the only dot is the last character, which
                    // would leave an empty suffix.
                    if (dot < 0 || dot == current.Length - 1) break;
                    current = current.Substring(dot + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Does no locking of its own; GetStats calls it while holding _lock.
        /// </summary>
        private int CountOf(SgbFeedType type)
        {
            HashSet<string> set;
            return _indexes.TryGetValue(type, out set) ? set.Count : 0;
        }

        /// <summary>
        /// Blank lines and IP lines that fail to parse become empty, and both callers drop empty
        /// results.
        /// </summary>
        private static string NormalizeFeedLine(string line, SgbFeedType feedType)
        {
            var value = (line ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            switch (feedType)
            {
                case SgbFeedType.Domain:
                    return NormalizeDomain(value);
                case SgbFeedType.Url:
                    return NormalizeUrl(value);
                case SgbFeedType.Ip:
                case SgbFeedType.Ip6:
                case SgbFeedType.Ip6Net:
                    return NormalizeIp(value);
                default:
                    return value.ToLowerInvariant();
            }
        }

        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            var value = url.Trim();
            if (!value.Contains("://")) value = "http://" + value;

            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return url.Trim().TrimEnd('/').ToLowerInvariant();
            }

            var builder = new UriBuilder(uri)
            {
                Scheme = uri.Scheme.ToLowerInvariant(),
                Host = NormalizeDomain(uri.Host),
                Fragment = string.Empty
            };
            if ((builder.Scheme == "http" && builder.Port == 80) || (builder.Scheme == "https" && builder.Port == 443))
                builder.Port = -1;

            return builder.Uri.ToString().TrimEnd('/').ToLowerInvariant();
        }

        private static IEnumerable<string> UrlLookupCandidates(string normalizedUrl, string originalUrl)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Add(normalizedUrl);
            Add(originalUrl);

            Uri uri;
            var candidate = normalizedUrl;
            // Falls back to parsing the original text when the normalized form is not an absolute
            // URI.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out uri) ||
                Uri.TryCreate((originalUrl ?? string.Empty).Contains("://") ? originalUrl : "http://" + originalUrl, UriKind.Absolute, out uri))
            {
                var hostPath = NormalizeDomain(uri.Host) + uri.PathAndQuery.TrimEnd('/');
                Add(hostPath);
                Add("http://" + hostPath);
                Add("https://" + hostPath);
                if (!string.IsNullOrEmpty(uri.Query)) Add(NormalizeDomain(uri.Host) + uri.AbsolutePath.TrimEnd('/'));
            }

            return set;

            // Every candidate gets the same trim, trailing-slash removal and lowercasing, and the
            // set removes duplicates.
            void Add(string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) set.Add(value.Trim().TrimEnd('/').ToLowerInvariant());
            }
        }

        private static string NormalizeDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain)) return string.Empty;
            var value = domain.Trim().Trim('.').ToLowerInvariant();
            Uri uri;
            if (value.Contains("://") && Uri.TryCreate(value, UriKind.Absolute, out uri)) value = uri.Host;
            if (value.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) value = value.Substring(4);
            try { value = new IdnMapping().GetAscii(value); } catch { }
            return value;
        }

        private static string ExtractDomain(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            var value = url.Trim();
            if (!value.Contains("://")) value = "http://" + value;
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) ? NormalizeDomain(uri.Host) : NormalizeDomain(url);
        }

        /// <summary>
        /// Tries the URL's host first, which covers URLs with an IP host, then the whole text; the
        /// output is canonical IPAddress text.
        /// </summary>
        private static bool TryExtractIp(string value, out string ip)
        {
            ip = string.Empty;
            IPAddress parsed;
            var host = ExtractDomain(value);
            if (IPAddress.TryParse(host, out parsed)) { ip = parsed.ToString(); return true; }
            if (IPAddress.TryParse(value, out parsed)) { ip = parsed.ToString(); return true; }
            return false;
        }

        /// <summary>
        /// Strips square brackets, so "[::1]" becomes "::1". When the whole text does not parse but
        /// contains '/', the part before the slash is canonicalized and the part after it is kept
        /// unchanged. Anything else that fails to parse becomes empty.
        /// </summary>
        private static string NormalizeIp(string ip)
        {
            var value = (ip ?? string.Empty).Trim().Trim('[', ']');
            IPAddress parsed;
            IPAddress network;
            if (value.Contains("/") && !IPAddress.TryParse(value, out network))
            {
                var parts = value.Split('/');
                if (parts.Length == 2 && IPAddress.TryParse(parts[0], out parsed))
                    return parsed.ToString() + "/" + parts[1];
            }
            return IPAddress.TryParse(value, out parsed) ? parsed.ToString() : string.Empty;
        }

        /// <summary>
        /// Throws for any value outside the five named members.
        /// </summary>
        private static string FileName(SgbFeedType type)
        {
            switch (type)
            {
                case SgbFeedType.Domain: return "domain-list.txt";
                case SgbFeedType.Url: return "url-list.txt";
                case SgbFeedType.Ip: return "ip-list.txt";
                case SgbFeedType.Ip6: return "ip6-list.txt";
                case SgbFeedType.Ip6Net: return "ip6net-list.txt";
                default: throw new ArgumentOutOfRangeException("type", type, null);
            }
        }

        /// <summary>
        /// Returns the last_update_utc field as text, or empty for blank input, invalid JSON or a
        /// missing field.
        /// </summary>
        private static string ExtractStatsStamp(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return string.Empty;
            try
            {
                var j = JObject.Parse(json);
                return j["last_update_utc"]?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns empty both for a missing file and for any read error.
        /// </summary>
        private static string ReadTextIfExists(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Writes a sibling ".tmp" file, then swaps it in with Replace or Move, so readers see
        /// either the old content or the new content, never a partly written file.
        /// </summary>
        private static void WriteAtomic(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content ?? string.Empty, Encoding.UTF8);
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        /// <summary>
        /// Written only after a successful update; ReadMetaLastUpdate and IsUpdateDue read
        /// last_update_utc from this file.
        /// </summary>
        private static void WriteMeta(DateTime lastUpdateUtc, string statsStamp)
        {
            var meta = new { last_update_utc = lastUpdateUtc, stats_stamp = statsStamp };
            WriteAtomic(Path.Combine(ProgramDataRoot, "sgb_meta.json"), JsonConvert.SerializeObject(meta, Formatting.Indented));
        }

        /// <summary>
        /// Json.NET usually parses ISO date strings into Date tokens, which are read directly;
        /// other text is parsed as a date. A missing file, missing field or any error yields
        /// MinValue.
        /// </summary>
        private static DateTime ReadMetaLastUpdate()
        {
            try
            {
                var path = Path.Combine(ProgramDataRoot, "sgb_meta.json");
                if (!File.Exists(path)) return DateTime.MinValue;
                var j = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                DateTime value;
                var token = j["last_update_utc"];
                if (token != null && token.Type == JTokenType.Date) return token.Value<DateTime>().ToUniversalTime();
                return DateTime.TryParse(token?.ToString(), null, DateTimeStyles.AdjustToUniversal, out value)
                    ? value.ToUniversalTime() : DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
        }
    }

    /// <summary>
    /// Results can't be changed from outside because the setters are private. Safe is one shared
    /// instance with IsThreat false; Found builds a hit.
    /// </summary>
    public sealed class SgbThreatMatch
    {
        public static readonly SgbThreatMatch Safe = new SgbThreatMatch();
        public bool IsThreat { get; private set; }
        public SgbFeedType FeedType { get; private set; }
        public string Indicator { get; private set; }
        public string Source { get; private set; }
        public string Category { get; private set; }

        public static SgbThreatMatch Found(SgbFeedType type, string indicator, string source, string category = null)
        {
            return new SgbThreatMatch
            {
                IsThreat = true,
                FeedType = type,
                Indicator = indicator,
                Source = source,
                Category = category
            };
        }
    }

    /// <summary>
    /// Skipped reports Success true with Updated false; UpdateAsync uses the reasons "disabled",
    /// "not_due" and "already_running".
    /// </summary>
    public sealed class SgbUpdateResult
    {
        public bool Success { get; set; }
        public bool Updated { get; set; }
        public string Message { get; set; }

        public static SgbUpdateResult Skipped(string reason)
        {
            return new SgbUpdateResult { Success = true, Updated = false, Message = reason };
        }
    }

    /// <summary>The five SGB lists, one file each (see FileName).</summary>
    public enum SgbFeedType
    {
        Domain,
        Url,
        Ip,
        Ip6,
        /// <summary>
        /// This list is loaded and counted, but CheckIp never looks it up.
        /// </summary>
        Ip6Net
    }

    /// <summary>
    /// DomainCount can be the CTI count when that is larger; LastUpdateUtc is MinValue when there
    /// is no usable meta file.
    /// </summary>
    public sealed class SgbFeedStats
    {
        public int DomainCount { get; set; }
        public int UrlCount { get; set; }
        public int IpCount { get; set; }
        public int Ip6Count { get; set; }
        public int Ip6NetCount { get; set; }
        public DateTime LastUpdateUtc { get; set; }
    }
}
