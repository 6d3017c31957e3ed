/*
 * Scans the Chromium-family and Firefox browser profiles of the current user for installed
 * extensions and scores each one for risk, reading profile files without writing to them. Audit
 * drives the flow: it works out the product's own extension folders once, walks each profile
 * found, turns each extension into a BrowserExtensionInfo and pairs it with an ExtensionRiskResult
 * from Evaluate. Chromium data comes from the newest manifest.json of each extension plus the
 * profile's preferences JSON; Firefox data comes from one extensions.json per profile. Folders or
 * files that cannot be read are skipped silently, so a result can be partial rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    // Tarayıcı eklenti denetçisi.
    // Sürücü gerektirmez: yerleşik tarayıcıların profil dosyalarını okur,
    // istenen izinler ve yan-yükleme üzerinden risk analizi yapar.
    // Yalnız okuma yapar — profil dosyalarına yazmaz.
    internal static class BrowserExtensionAuditService
    {
        /// <summary>
        /// ReadChromiumExtensions checks the file size against this before parsing, so an oversized
        /// manifest is skipped without being loaded into memory.
        /// </summary>
        private const long MaxManifestBytes = 262144L;

        // ==================== VERİ MODELLERİ ====================
        internal enum ExtensionSource { Store, SideLoaded, Policy, Unknown }
        internal enum RiskLevel { Low, Medium, High }

        /// <summary>
        /// One extension as read from a profile; the readers fill it, and Evaluate only reads it.
        /// </summary>
        internal sealed class BrowserExtensionInfo
        {
            public string Browser { get; set; }          // "Chrome", "Edge", "Firefox", ...
            public string ProfileName { get; set; }      // "Default", "Profile 1", "default-release"
            public string Id { get; set; }               // Chrome: 32 harfli, Firefox: guid
            public string Name { get; set; }
            public string Version { get; set; }
            public string InstallPath { get; set; }
            public string UpdateUrl { get; set; }

            // Ürünün kendi kurulum dizinlerinden yüklenen eklenti
            public bool IsOwnProduct { get; set; }

            /// <summary>
            /// Built on each read from both permission lists: entries are lowercased (null becomes
            /// empty), de-duplicated, sorted ordinally, joined with "|" and hashed with SHA-256,
            /// and the first 16 hex characters (8 bytes) are kept. The same permission set gives
            /// the same value whatever the order or case, e.g. ["Tabs","tabs"] and ["tabs"] match.
            /// </summary>
            public string PermissionFingerprint
            {
                get
                {
                    var sorted = (Permissions.Concat(HostPermissions))
                        .Select(p => (p ?? string.Empty).ToLowerInvariant())
                        .Distinct()
                        .OrderBy(p => p, StringComparer.Ordinal);
                    using (var sha = SHA256.Create())
                    {
                        var bytes = Encoding.UTF8.GetBytes(string.Join("|", sorted));
                        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).Substring(0, 16);
                    }
                }
            }

            /// <summary>
            /// Stays true when the source data has no usable enabled or disabled flag.
            /// </summary>
            public bool Enabled { get; set; } = true;
            public List<string> Permissions { get; } = new List<string>();
            public List<string> HostPermissions { get; } = new List<string>();

            /// <summary>
            /// Evaluate adds no score for Unknown; both readers overwrite it.
            /// </summary>
            public ExtensionSource Source { get; set; } = ExtensionSource.Unknown;
        }

        /// <summary>
        /// Total is computed from the two scores on each read, so it cannot drift from them.
        /// </summary>
        internal sealed class ExtensionRiskResult
        {
            public int PermissionScore { get; set; }
            public int SourceScore { get; set; }
            public int Total => PermissionScore + SourceScore;
            public RiskLevel Level { get; set; }
            public bool ShouldWarn { get; set; }   // SourceScore>0 + etkin + PermissionScore≥40
            public List<string> Reasons { get; } = new List<string>();
        }

        internal sealed class ExtensionAuditItem
        {
            public BrowserExtensionInfo Info { get; set; }
            public ExtensionRiskResult Risk { get; set; }
        }

        // ==================== KÖK → TARAYICI HARİTALARI ====================
        // Chromium ailesi: Kök\Extensions\<id>\<sürüm>\manifest.json
        private static IEnumerable<(string Browser, string UserDataDir)> EnumerateChromiumProfiles()
        {
            // Opera keeps its profile directly in the root folder, while the others keep Default
            // and Profile N subfolders under User Data.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            (string, string)[] roots =
            {
                ("Chrome",   Path.Combine(local, "Google", "Chrome", "User Data")),
                ("Edge",     Path.Combine(local, "Microsoft", "Edge", "User Data")),
                ("Brave",    Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data")),
                ("Vivaldi",  Path.Combine(local, "Vivaldi", "User Data")),
                ("Yandex",   Path.Combine(local, "Yandex", "YandexBrowser", "User Data")),
                ("Opera",    Path.Combine(local, "Opera Software", "Opera Stable")),
                ("Opera GX", Path.Combine(local, "Opera Software", "Opera GX Stable"))
            };
            foreach (var (browser, root) in roots)
            {
                // Browsers that are not installed for this user are passed over without error.
                if (!Directory.Exists(root)) continue;
                // Opera'da profil kökün kendisi
                if (Directory.Exists(Path.Combine(root, "Extensions")))
                    yield return (browser, root);
                // Subfolders are scanned even after the root was yielded, so a root and its
                // profile subfolders can both be returned.
                string[] children;
                try { children = Directory.GetDirectories(root); }
                catch { continue; }
                foreach (var child in children)
                {
                    string name = Path.GetFileName(child);
                    // Only Default and Profile* folders count as profiles; names such as "System
                    // Profile" are skipped.
                    if (!string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("Profile", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (Directory.Exists(Path.Combine(child, "Extensions")))
                        yield return (browser, child);
                }
            }
        }

        // Firefox: %APPDATA%\Mozilla\Firefox\Profiles\<profil>\extensions.json
        private static IEnumerable<string> EnumerateFirefoxProfiles()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Mozilla", "Firefox", "Profiles");
            // No Firefox profiles folder yields an empty sequence.
            if (!Directory.Exists(root)) yield break;
            string[] profiles;
            try { profiles = Directory.GetDirectories(root); }
            catch { yield break; }
            foreach (var p in profiles)
            {
                // A profile without extensions.json has nothing to read and is left out.
                if (File.Exists(Path.Combine(p, "extensions.json")))
                    yield return p;
            }
        }

        // ==================== DENETİM ====================
        public static List<ExtensionAuditItem> Audit()
        {
            var results = new List<ExtensionAuditItem>();

            // Computed once and passed to both readers, so each extension's install path is
            // checked against the same list.
            var ownPages = GetOwnExtensionDirectories();
            foreach (var (browser, profileDir) in EnumerateChromiumProfiles())
            {
                foreach (var info in ReadChromiumExtensions(browser, profileDir, ownPages))
                    results.Add(new ExtensionAuditItem { Info = info, Risk = Evaluate(info) });
            }
            foreach (var profileDir in EnumerateFirefoxProfiles())
            {
                foreach (var info in ReadFirefoxExtensions(profileDir, ownPages))
                    results.Add(new ExtensionAuditItem { Info = info, Risk = Evaluate(info) });
            }

            // Items to warn about come first, then by falling Total; OrderBy is stable, so ties
            // keep discovery order.
            return results
                .OrderByDescending(i => i.Risk.ShouldWarn)
                .ThenByDescending(i => i.Risk.Total)
                .ToList();
        }

        // ==================== CHROMIUM ====================
        private static IEnumerable<BrowserExtensionInfo> ReadChromiumExtensions(string browser, string profileDir, IReadOnlyCollection<string> ownDirs)
        {
            string extDir = Path.Combine(profileDir, "Extensions");
            string[] idDirs;
            try { idDirs = Directory.GetDirectories(extDir); }
            catch { yield break; }

            // Etkinlik durumu ve kurulum kaynağı profilin tercih dosyasından okunur.
            JObject prefs = ReadChromiumPreferences(profileDir);

            // One folder per extension id; each has one or more version subfolders.
            foreach (var idDir in idDirs)
            {
                string id = Path.GetFileName(idDir);
                // Only names of exactly 32 letters in the a–p range are accepted, so other folders
                // such as Temp are skipped.
                if (id.Length != 32) continue;
                if (!id.All(c => c >= 'a' && c <= 'p')) continue; // Chromium ID alfabesi a-p

                // Sürüm klasörü: 1.0_0 (sürüm_derleme)
                string versionDir = null;
                Version bestVersion = null;
                string[] verDirs;
                try { verDirs = Directory.GetDirectories(idDir); }
                catch { continue; }
                foreach (var v in verDirs)
                {
                    // "1.2.3_0" becomes "1.2.3". A single number such as "5" fails
                    // Version.TryParse, which needs at least major.minor.
                    string vn = Path.GetFileName(v).Split('_')[0];
                    if (Version.TryParse(vn, out var ver))
                    {
                        // Keeps the highest parsed version, e.g. between 1.9_0 and 1.10_0 it picks
                        // 1.10, because Version compares numerically, not as text.
                        if (bestVersion == null || ver > bestVersion)
                        {
                            bestVersion = ver;
                            versionDir = v;
                        }
                    }
                    else if (versionDir == null)
                    {
                        versionDir = v;
                    }
                }
                // No version subfolder at all means there is no manifest to read.
                if (versionDir == null) continue;

                string manifestPath = Path.Combine(versionDir, "manifest.json");
                if (!File.Exists(manifestPath)) continue;

                BrowserExtensionInfo info = null;
                try
                {
                    var fi = new FileInfo(manifestPath);
                    // A continue inside the try moves on to the next id; the info stays null, so
                    // nothing is yielded for this one.
                    if (fi.Length > MaxManifestBytes)
                        continue; // anormal derecede büyük manifest → atla

                    JObject manifest = JObject.Parse(File.ReadAllText(manifestPath));
                    // Version prefers the parsed folder version, then the manifest's "version",
                    // then "?".
                    info = new BrowserExtensionInfo
                    {
                        Browser = browser,
                        ProfileName = Path.GetFileName(profileDir),
                        Id = id,
                        Version = bestVersion?.ToString() ?? (string)manifest["version"] ?? "?",
                        InstallPath = versionDir,
                        UpdateUrl = (string)manifest["update_url"]
                    };
                    // Falls back to the id when the name is missing or its localized message
                    // cannot be found.
                    info.Name = ResolveName(manifest, versionDir) ?? id;

                    // Host patterns may also appear in "permissions", so LooksLikeHostPattern
                    // sends those to HostPermissions and keeps API names in Permissions.
                    foreach (var p in ReadStringArray(manifest["permissions"]))
                    {
                        if (LooksLikeHostPattern(p)) info.HostPermissions.Add(p);
                        else info.Permissions.Add(p);
                    }
                    // Optional permissions are added to the same list as required ones, so
                    // Evaluate scores them the same way.
                    foreach (var h in ReadStringArray(manifest["host_permissions"]))
                        info.HostPermissions.Add(h);
                    foreach (var op in ReadStringArray(manifest["optional_permissions"]))
                        info.Permissions.Add(op);
                    // URL match patterns of content scripts also count as host access, so a script
                    // matching <all_urls> triggers the all-sites check.
                    if (manifest["content_scripts"] is JArray cs)
                    {
                        foreach (var script in cs.OfType<JObject>())
                            foreach (var m in ReadStringArray(script["matches"]))
                                info.HostPermissions.Add(m);
                    }

                    // Must run after UpdateUrl is set, because the fallback source decision reads
                    // it.
                    ApplyPreferences(info, prefs, id);
                    info.IsOwnProduct = IsOwnExtension(versionDir, ownDirs);
                }
                catch { info = null; }
                // Any parse or read error in the block above drops only this extension; the loop
                // continues with the next id.
                if (info != null) yield return info;
            }
        }

        private static JObject ReadChromiumPreferences(string profileDir)
        {
            // Secure Preferences is tried first; the second file is read only when the first is
            // missing or fails to parse, and the two are never merged.
            foreach (string name in new[] { "Secure Preferences", "Preferences" })
            {
                string path = Path.Combine(profileDir, name);
                if (!File.Exists(path)) continue;
                try
                {
                    // FileShare.ReadWrite | Delete lets the file be opened while another process
                    // has it open for writing or deletion.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs))
                        return JObject.Parse(sr.ReadToEnd());
                }
                catch { }
            }
            return null;
        }

        private static void ApplyPreferences(BrowserExtensionInfo info, JObject prefs, string id)
        {
            // Null at any step, including a null prefs object, gives a null setting instead of
            // throwing.
            JObject setting = prefs?["extensions"]?["settings"]?[id] as JObject;
            // Without a settings entry, a non-empty update_url means Store and none means
            // SideLoaded; Enabled keeps its default.
            if (setting == null)
            {
                // Tercih kaydı yoksa kaynak manifestteki update_url'den çıkarılır.
                info.Source = string.IsNullOrWhiteSpace(info.UpdateUrl) ? ExtensionSource.SideLoaded : ExtensionSource.Store;
                return;
            }
            var stateTok = setting["state"];
            // State 1 means enabled and any other integer means disabled; a missing or non-integer
            // state leaves Enabled as it is.
            if (stateTok != null && stateTok.Type == JTokenType.Integer)
                info.Enabled = (int)stateTok == 1;

            var fromStore = setting["from_webstore"];
            var location = setting["location"];
            // -1 marks a missing or non-integer location so it matches no policy value.
            int loc = location != null && location.Type == JTokenType.Integer ? (int)location : -1;

            // Policy_Third_Party = 5, Policy_Unknown = 10 (zorunlu/politikalı eklenti)
            if (loc == 5 || loc == 10) { info.Source = ExtensionSource.Policy; return; }
            // Checked in order: policy location, then from_webstore true, then a non-empty
            // update_url; only if all fail is it SideLoaded.
            if (fromStore != null && fromStore.Type == JTokenType.Boolean && (bool)fromStore)
            { info.Source = ExtensionSource.Store; return; }
            if (!string.IsNullOrWhiteSpace(info.UpdateUrl)) { info.Source = ExtensionSource.Store; return; }
            info.Source = ExtensionSource.SideLoaded;
        }

        // Ad: "__MSG_adi__" → _locales/<dil>/messages.json içindeki "message"
        private static string ResolveName(JObject manifest, string versionDir)
        {
            // Returns null when nothing usable is found, and the caller then uses the id.
            string nm = (string)manifest["name"];
            if (string.IsNullOrWhiteSpace(nm)) return null;
            if (!nm.StartsWith("__MSG_", StringComparison.Ordinal)) return nm;
            try
            {
                // "__MSG_appName__" trims to "MSG_appName", Substring(4) gives "appName", and the
                // last Trim removes any leftover underscores.
                string key = nm.Trim('_').Substring(4).Trim('_');
                string locale = (string)manifest["default_locale"] ?? "en";
                string msgPath = Path.Combine(versionDir, "_locales", locale, "messages.json");
                // The "en" locale is the second choice when the default locale has no messages
                // file.
                if (!File.Exists(msgPath)) msgPath = Path.Combine(versionDir, "_locales", "en", "messages.json");
                if (!File.Exists(msgPath)) return null;
                // Files over 4 MiB are not parsed and give null.
                if (new FileInfo(msgPath).Length > 4 * 1024 * 1024) return null;
                JObject msgs = JObject.Parse(File.ReadAllText(msgPath));
                foreach (var prop in msgs.Properties())
                {
                    // Message keys are compared ignoring case, so "APPNAME" finds "appName"; the
                    // first match wins.
                    if (!string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase)) continue;
                    return (string)prop.Value["message"];
                }
            }
            catch { }
            return null;
        }

        // ==================== FİREFOX ====================
        private static IEnumerable<BrowserExtensionInfo> ReadFirefoxExtensions(string profileDir, IReadOnlyCollection<string> ownDirs)
        {
            string path = Path.Combine(profileDir, "extensions.json");
            JObject root;
            try
            {
                var fi = new FileInfo(path);
                // Over 8 MiB, or a read or parse failure below, yields nothing for the whole
                // profile.
                if (fi.Length > 8 * 1024 * 1024)
                    yield break; // anormal derecede büyük profil dosyası
                root = JObject.Parse(File.ReadAllText(path));
            }
            catch { yield break; }

            // Without an "addons" array the profile contributes nothing.
            if (!(root["addons"] is JArray addons)) yield break;
            foreach (var a in addons.OfType<JObject>())
            {
                BrowserExtensionInfo info = null;
                try
                {
                    string location = (string)a["location"] ?? string.Empty;
                    // Locations containing "builtin" or "system-defaults" are ones the browser
                    // ships itself and are not reported.
                    if (location.IndexOf("builtin", StringComparison.OrdinalIgnoreCase) >= 0
                        || location.IndexOf("system-defaults", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue; // tarayıcının yerleşik öğeleri

                    // Enabled is false only when userDisabled is exactly true; a missing or null
                    // value counts as enabled.
                    info = new BrowserExtensionInfo
                    {
                        Browser = "Firefox",
                        ProfileName = Path.GetFileName(profileDir),
                        Id = (string)a["id"] ?? "?",
                        Version = (string)a["version"] ?? "?",
                        Name = (string)a["defaultLocale"]?["name"],
                        InstallPath = (string)a["path"],
                        UpdateUrl = (string)a["updateURL"],
                        Enabled = a["userDisabled"]?.Value<bool?>() != true
                    };
                    if (string.IsNullOrWhiteSpace(info.Name)) info.Name = info.Id;

                    var perms = a["userPermissions"];
                    foreach (var p in ReadStringArray(perms?["permissions"]))
                        info.Permissions.Add(p);
                    foreach (var o in ReadStringArray(perms?["origins"]))
                        info.HostPermissions.Add(o);

                    string sourceUri = (string)a["sourceURI"];
                    // A source URI or an update URL counts as Store; with neither it is
                    // SideLoaded. Firefox entries never get Policy.
                    bool fromNet = !string.IsNullOrWhiteSpace(sourceUri) || !string.IsNullOrWhiteSpace(info.UpdateUrl);
                    info.Source = fromNet ? ExtensionSource.Store : ExtensionSource.SideLoaded;

                    // A null path from the profile makes IsOwnExtension return false.
                    info.IsOwnProduct = IsOwnExtension(info.InstallPath, ownDirs);
                }
                catch { info = null; }
                if (info != null) yield return info;
            }
        }

        // ==================== RİSK MODELİ ====================
        private static ExtensionRiskResult Evaluate(BrowserExtensionInfo info)
        {
            var result = new ExtensionRiskResult();
            // Own extensions get no score, Level Low and ShouldWarn false, and carry only the
            // exemption reason.
            if (info.IsOwnProduct)
            {
                result.Level = RiskLevel.Low;
                result.Reasons.Add(Loc("ExtAuditReasonOwnProduct", "Peldano'ın kendi koruma eklentisi (muaf)"));
                return result;
            }

            // Only Permissions are weighed here, once per name whatever its case; host patterns
            // count only through the all-sites check below.
            foreach (var perm in info.Permissions.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (PermissionWeights.TryGetValue(perm, out int weight))
                {
                    result.PermissionScore += weight;
                    result.Reasons.Add(string.Format(Loc("ExtAuditReasonPermission", "Yüksek etkili izin: {0}"), perm));
                }
            }
            // Adds 30 once, however many broad patterns are listed.
            if (info.HostPermissions.Any(h => IsAllUrls(h)))
            {
                result.PermissionScore += 30;
                result.Reasons.Add(Loc("ExtAuditReasonAllUrls", "Ziyaret ettiğiniz TÜM sitelerin içeriğini okuyup değiştirebilir"));
            }

            // Only SideLoaded adds score; Policy adds a reason but no points, and Store and
            // Unknown add nothing.
            switch (info.Source)
            {
                case ExtensionSource.SideLoaded:
                    result.SourceScore += 35;
                    result.Reasons.Add(Loc("ExtAuditReasonSideloaded", "Mağaza dışından yüklenmiş (yan-yükleme); güncelleme adresi yok"));
                    break;
                case ExtensionSource.Policy:
                    result.Reasons.Add(Loc("ExtAuditReasonPolicy", "Kurumsal politika ile zorunlu kılınmış"));
                    break;
            }
            if (!info.Enabled)
                result.Reasons.Add(Loc("ExtAuditReasonDisabled", "Şu anda devre dışı"));

            // Example: side-loaded with debugger and <all_urls> gives 40 + 30 = 70 permission
            // points plus 35 source points, Total 105, so High; store-installed with only tabs
            // gives 10, so Low.
            if (result.Total >= 70) result.Level = RiskLevel.High;
            else if (result.Total >= 35) result.Level = RiskLevel.Medium;
            else result.Level = RiskLevel.Low;

            // Since only SideLoaded sets SourceScore, a warning needs an enabled side-loaded
            // extension with at least 40 permission points, e.g. debugger alone or cookies plus
            // webRequest.
            result.ShouldWarn = info.Enabled && result.SourceScore > 0 && result.PermissionScore >= 40;
            return result;
        }

        private static bool IsAllUrls(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return false;
            string p = pattern.Trim().ToLowerInvariant();
            return p == "<all_urls>" || p == "*://*/*" || p == "http://*/*" || p == "https://*/*";
        }

        private static bool LooksLikeHostPattern(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return false;
            return p.Contains("://") || p.StartsWith("<all_urls>", StringComparison.OrdinalIgnoreCase);
        }

        // Ürünün kendi eklentisinin bulunduğu dizinler (ürün kökü ve uygulama dizini altındaki BrowserExtension)
        private static IReadOnlyCollection<string> GetOwnExtensionDirectories()
        {
            var dirs = new List<string>();
            try
            {
                // Covers both the folder that holds the application folder and the application
                // folder itself; any exception leaves the list partly or fully empty.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string parent = Path.GetFullPath(Path.Combine(baseDir, ".."));
                dirs.Add(Path.Combine(parent, "BrowserExtension"));
                dirs.Add(Path.Combine(baseDir, "BrowserExtension"));
            }
            catch { }
            return dirs
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d =>
                {
                    // Trailing backslashes are removed so these match the same trimming in
                    // IsOwnExtension.
                    try { return Path.GetFullPath(d).TrimEnd('\\'); }
                    catch { return null; }
                })
                .Where(d => d != null)
                .ToList();
        }

        private static bool IsOwnExtension(string installPath, IReadOnlyCollection<string> ownDirs)
        {
            if (string.IsNullOrWhiteSpace(installPath) || ownDirs == null) return false;
            string full;
            try { full = Path.GetFullPath(installPath).TrimEnd('\\'); }
            catch { return false; }
            foreach (var dir in ownDirs)
            {
                if (full.Equals(dir, StringComparison.OrdinalIgnoreCase)) return true;
                // Adding the separator stops a sibling such as "...\BrowserExtension2" from
                // matching "...\BrowserExtension".
                if (full.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static IEnumerable<string> ReadStringArray(JToken token)
        {
            // A missing token or a non-array gives an empty sequence; non-string and blank entries
            // are skipped.
            if (!(token is JArray arr)) yield break;
            foreach (var t in arr)
            {
                if (t.Type != JTokenType.String) continue;
                string s = (string)t;
                if (!string.IsNullOrWhiteSpace(s)) yield return s;
            }
        }

        private static string Loc(string key, string fallback)
        {
            try
            {
                string s = SolleTec.Localization.Localizer.Get(key);
                // A localizer that returns the key itself or a blank value counts as missing, so
                // the built-in text is used; errors also fall back.
                if (!string.IsNullOrWhiteSpace(s) && s != key) return s;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Lookup ignores case, so "NativeMessaging" and "nativemessaging" both score 30; names not
        /// listed score nothing.
        /// </summary>
        private static readonly Dictionary<string, int> PermissionWeights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["debugger"] = 40,
            ["nativeMessaging"] = 30,
            ["proxy"] = 30,
            ["webRequestBlocking"] = 25,
            ["cookies"] = 20,
            ["webRequest"] = 20,
            ["history"] = 15,
            ["downloads"] = 15,
            ["management"] = 15,
            ["scripting"] = 15,
            ["tabs"] = 10,
            ["clipboardRead"] = 10,
            ["privacy"] = 10
        };
    }
}
