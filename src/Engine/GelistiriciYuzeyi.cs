/*
 * Scans a Windows user profile for risky developer-tool setups and returns findings. Tara reads
 * fixed AI-agent JSON configs for hooks, MCP servers, redirected BASE_URL variables and skipped
 * permission prompts, checks agent instruction files for hidden Unicode, and inspects editor
 * extension folders. KotuPaketTara separately loads a pipe-separated package list, walks project
 * folders for lock files, parses each format into ecosystem, name and version, and reports entries
 * that match. Both share ProjeKokleri for project paths, and every helper appends to the caller's
 * list rather than returning its own. Most unreadable or malformed files are caught and skipped.
 */
namespace SolleTec.Engine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Newtonsoft.Json.Linq;

    public static class GelistiriciYuzeyi
    {
        private static readonly Regex IndirCalistir = new Regex(
            @"(curl|wget|iwr|invoke-webrequest|invoke-restmethod|irm|certutil\s+-urlcache|bitsadmin)[^\n]*(\|\s*(sh|bash|iex|invoke-expression|python)|-o\s|\boutfile\b)|(powershell|pwsh)[^\n]*\s-(e|enc|encodedcommand)\s|frombase64string|base64\s+-d",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Compared as case-insensitive substrings anywhere in a value, so any URL merely
        /// containing one of these, such as a host ending in azure.com or a path with "localhost",
        /// counts as official.
        /// </summary>
        private static readonly string[] ResmiTabanlar = new[] { "api.anthropic.com", "api.openai.com", "generativelanguage.googleapis.com", "openrouter.ai", "bedrock", "vertex", "azure.com", "localhost", "127.0.0.1" };

        /// <summary>
        /// Cancellation is checked only between files, roots and editors, so a cancelled scan still
        /// returns whatever was collected so far, sorted.
        /// </summary>
        public static List<GelistiriciBulgu> Tara(CancellationToken iptal)
        {
            var b = new List<GelistiriciBulgu>();
            string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            var jsonlar = new[]
            {
                Path.Combine(ev, ".claude", "settings.json"),
                Path.Combine(ev, ".claude", "settings.local.json"),
                Path.Combine(ev, ".claude.json"),
                Path.Combine(ev, ".cursor", "mcp.json"),
                Path.Combine(roam, "Claude", "claude_desktop_config.json"),
                Path.Combine(ev, ".codeium", "windsurf", "mcp_config.json"),
                Path.Combine(ev, ".gemini", "settings.json"),
            };
            foreach (var j in jsonlar)
            {
                if (iptal.IsCancellationRequested) break;
                AjanYapilandirmasi(j, b);
            }

            string[] talimatlar =
            {
                "CLAUDE.md", "AGENTS.md", ".cursorrules", "GEMINI.md", ".windsurfrules", "copilot-instructions.md",
            };
            // Order after Prepend is ~/.claude, then the home folder, then project roots;
            // duplicates differing only in case are dropped and at most 300 roots are kept, each
            // probed for six names both directly and under .github.
            foreach (var kok in ProjeKokleri(ev).Prepend(ev).Prepend(Path.Combine(ev, ".claude")).Distinct(StringComparer.OrdinalIgnoreCase).Take(300))
            {
                if (iptal.IsCancellationRequested) break;
                foreach (var ad in talimatlar)
                {
                    GorunmezUnicode(Path.Combine(kok, ad), b);
                    GorunmezUnicode(Path.Combine(kok, ".github", ad), b);
                }
            }

            foreach (var (dizin, editor) in new[]
            {
                (Path.Combine(ev, ".vscode", "extensions"), "VS Code"),
                (Path.Combine(ev, ".cursor", "extensions"), "Cursor"),
                (Path.Combine(ev, ".windsurf", "extensions"), "Windsurf"),
            })
            {
                if (iptal.IsCancellationRequested) break;
                Eklentiler(dizin, editor, b);
            }

            // Sorts by the numeric value of Seviye, highest first, then alphabetically by surface,
            // so findings from different sources interleave by severity.
            return b.OrderByDescending(x => x.Seviye).ThenBy(x => x.Yuzey).ToList();
        }

        private static void AjanYapilandirmasi(string yol, List<GelistiriciBulgu> b)
        {
            JObject kok;
            try
            {
                // Missing files and files over 8 MiB are skipped; read or parse errors also return
                // without a finding.
                if (!File.Exists(yol) || new FileInfo(yol).Length > 8 << 20) return;
                kok = JObject.Parse(File.ReadAllText(yol));
            }
            catch { return; }

            // Recursive descent finds every "command" value at any depth under any "hooks" key, so
            // nested matcher arrays are covered; each becomes a finding, Yuksek when the
            // download-and-run pattern matches and Bilgi otherwise.
            foreach (var cmd in kok.SelectTokens("$..hooks..command").Select(t => t.ToString()))
            {
                var s = IndirCalistir.IsMatch(cmd) ? BulguSeviye.Yuksek : BulguSeviye.Bilgi;
                b.Add(new GelistiriciBulgu { Yuzey = "AI ajan", Seviye = s, Yol = yol, Baslik = s == BulguSeviye.Yuksek ? "Hook internetten indirip calistiriyor" : "Ajan hook'u tanimli", Ayrinti = Kisalt(cmd) });
            }

            // Every property of every mcpServers object is treated as one server, and its command
            // and args are joined into a single line so the patterns see the full invocation.
            foreach (var sunuculari in kok.SelectTokens("$..mcpServers").OfType<JObject>())
            {
                foreach (var p in sunuculari.Properties())
                {
                    var o = p.Value as JObject;
                    var komut = (string?)o?["command"] ?? string.Empty;
                    var satir = komut + " " + string.Join(" ", (o?["args"] as JArray)?.Select(x => x.ToString()) ?? Enumerable.Empty<string>());
                    var url = (string?)o?["url"] ?? string.Empty;
                    var s = BulguSeviye.Bilgi; var n = "MCP sunucusu";
                    if (IndirCalistir.IsMatch(satir)) { s = BulguSeviye.Yuksek; n = "MCP sunucusu internetten indirip calistiriyor"; }
                    else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.Contains("localhost") && !url.Contains("127.0.0.1")) { s = BulguSeviye.Uyari; n = "MCP sunucusu sifresiz (http) uzak adres"; }
                    else if (Regex.IsMatch(satir, @"\bnpx\b(?!.*@\d)", RegexOptions.IgnoreCase)) { s = BulguSeviye.Uyari; n = "MCP sunucusu surumu sabitlenmemis npx paketi (her calismada guncel surum indirilir)"; }
                    // Every server yields a finding even when no rule fired (Bilgi). The joined
                    // line always has at least a space, hence the whitespace test that falls back
                    // to showing the URL for URL-only servers.
                    b.Add(new GelistiriciBulgu { Yuzey = "AI ajan", Seviye = s, Yol = yol, Baslik = n + ": " + p.Name, Ayrinti = Kisalt(string.IsNullOrWhiteSpace(satir) ? url : satir) });
                }
            }

            // Only env entries whose names end in BASE_URL are judged, and a value is flagged when
            // it contains none of the listed official substrings.
            foreach (var e in kok.SelectTokens("$..env").OfType<JObject>().SelectMany(e => e.Properties()))
            {
                if (!e.Name.EndsWith("BASE_URL", StringComparison.OrdinalIgnoreCase)) continue;
                var v = e.Value.ToString();
                if (!ResmiTabanlar.Any(r => v.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0))
                    b.Add(new GelistiriciBulgu { Yuzey = "AI ajan", Seviye = BulguSeviye.Uyari, Yol = yol, Baslik = e.Name + " resmi olmayan bir sunucuya yonlendirilmis", Ayrinti = Kisalt(v) });
            }

            // Either a true skipDangerousModePermissionPrompt at any depth or a top-level
            // permissions.defaultMode of bypassPermissions (any case) adds a single finding per
            // file.
            if (kok.SelectTokens("$..skipDangerousModePermissionPrompt").Any(t => t.Type == JTokenType.Boolean && (bool)t) ||
                string.Equals((string?)kok.SelectToken("permissions.defaultMode"), "bypassPermissions", StringComparison.OrdinalIgnoreCase))
                b.Add(new GelistiriciBulgu { Yuzey = "AI ajan", Seviye = BulguSeviye.Bilgi, Yol = yol, Baslik = "Ajan izin sorularini atliyor", Ayrinti = "Ajan komutlari onay sormadan calistirabilir; guvenilmeyen depolarda dikkat." });
        }

        private static void GorunmezUnicode(string yol, List<GelistiriciBulgu> b)
        {
            try
            {
                // Instruction files over 2 MiB are skipped; any exception leaves no finding.
                if (!File.Exists(yol) || new FileInfo(yol).Length > 2 << 20) return;
                var metin = File.ReadAllText(yol);
                int etiket = 0, sifir = 0, yon = 0;
                for (int i = 0; i < metin.Length; i++)
                {
                    char c = metin[i];
                    // Surrogate pairs are decoded to a code point so characters in the Unicode tag
                    // block can be counted, and the low half is skipped; a lone high surrogate at
                    // the very end falls through to the checks below.
                    if (char.IsHighSurrogate(c) && i + 1 < metin.Length) { int kod = char.ConvertToUtf32(c, metin[i + 1]); if (kod >= 0xE0000 && kod <= 0xE007F) etiket++; i++; continue; }
                    // Zero-width space, non-joiner, joiner and word joiner are counted; U+FEFF
                    // only past index 0, since a leading byte-order mark is ordinary.
                    if ((c >= (char)0x200B && c <= (char)0x200D) || c == (char)0x2060 || (c == (char)0xFEFF && i > 0)) sifir++;
                    // Counts bidirectional embedding, override and isolate controls, which can
                    // reorder how text is displayed.
                    if ((c >= (char)0x202A && c <= (char)0x202E) || (c >= (char)0x2066 && c <= (char)0x2069)) yon++;
                }
                if (etiket + sifir + yon == 0) return;
                // Tag or bidi characters make the finding Yuksek; zero-width characters alone give
                // Uyari. For example etiket=0, sifir=3, yon=0 yields Uyari.
                b.Add(new GelistiriciBulgu { Yuzey = "Talimat dosyasi", Yol = yol, Seviye = etiket > 0 || yon > 0 ? BulguSeviye.Yuksek : BulguSeviye.Uyari, Baslik = "AI talimat dosyasinda gorunmez karakter (gizli istem enjeksiyonu olabilir)", Ayrinti = string.Format("etiket={0} sifir_genislik={1} yon_degistirme={2}", etiket, sifir, yon) });
            }
            catch { }
        }

        private static void Eklentiler(string dizin, string editor, List<GelistiriciBulgu> b)
        {
            if (!Directory.Exists(dizin)) return;
            // Uses local time and each extension folder's creation time, so a folder created
            // within the last seven days counts as new.
            var asGunde = DateTime.Now.AddDays(-7);
            foreach (var d in Directory.GetDirectories(dizin))
            {
                try
                {
                    var pkg = Path.Combine(d, "package.json");
                    if (!File.Exists(pkg)) continue;
                    var j = JObject.Parse(File.ReadAllText(pkg));
                    var ad = $"{j["publisher"]}.{j["name"]}@{j["version"]}";
                    var yeni = Directory.GetCreationTime(d) > asGunde;
                    // An activation event of "*" means the extension loads as soon as the editor
                    // starts.
                    var her = (j["activationEvents"] as JArray)?.Any(x => x.ToString() == "*") == true;
                    var main = (string?)j["main"] ?? string.Empty;
                    var supheli = false;
                    if (her && main.Length > 0)
                    {
                        // main may omit its .js extension. The resolved path must still start with
                        // the extension folder, so a main like "../../x" is not read; files of 20
                        // MiB or more are also skipped.
                        var dosya = Path.GetFullPath(Path.Combine(d, main.EndsWith(".js") ? main : main + ".js"));
                        if (dosya.StartsWith(d, StringComparison.OrdinalIgnoreCase) && File.Exists(dosya) && new FileInfo(dosya).Length < 20 << 20)
                        {
                            var icerik = File.ReadAllText(dosya);
                            // A text heuristic: both child_process and at least one network call
                            // string must appear in the entry script.
                            supheli = icerik.Contains("child_process") && (icerik.Contains("https.request") || icerik.Contains("http.request") || icerik.Contains("fetch(") || icerik.Contains("net.connect"));
                        }
                    }
                    // The recent-install and startup-with-process-and-network findings are
                    // independent, so one extension can produce both.
                    if (yeni) b.Add(new GelistiriciBulgu { Yuzey = editor + " eklentisi", Seviye = BulguSeviye.Bilgi, Yol = d, Baslik = "Son 7 gunde kuruldu: " + ad, Ayrinti = "Bu eklentiyi siz mi kurdunuz? Tanimiyorsaniz kaldirin." });
                    if (her && supheli) b.Add(new GelistiriciBulgu { Yuzey = editor + " eklentisi", Seviye = BulguSeviye.Uyari, Yol = d, Baslik = "Editor acilir acilmaz calisan, alt surec + ag kullanan eklenti: " + ad, Ayrinti = "activationEvents '*' + child_process + ag erisimi. Yayinciyi dogrulayin." });
                }
                catch { }
            }
        }


        // Tedarik zinciri: OpenSSF malicious-packages kara listesiyle kilit
        // dosyalarini eslestirir. Hash listesi degil, paket+surum listesi.
        public static List<GelistiriciBulgu> KotuPaketTara(CancellationToken iptal, string? listeYolu = null)
        {
            var b = new List<GelistiriciBulgu>();
            // Without a path argument, the list is read from the machine-wide application data
            // folder; no list file means no findings.
            listeYolu = listeYolu ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Peldano", "kotu-paket.txt");
            if (!File.Exists(listeYolu)) return b;

            // Keys are lowercase ecosystem plus "|" plus lowercase name; a null value means every
            // version is listed.
            var kotu = new Dictionary<string, HashSet<string>?>(StringComparer.Ordinal);
            foreach (var satir in File.ReadLines(listeYolu))
            {
                if (satir.Length == 0 || satir[0] == '#') continue;
                var p = satir.Split('|');
                if (p.Length < 3) continue;
                var anahtar = EkoNormalize(p[0]) + "|" + p[1].ToLowerInvariant();
                var surumlar = p[2].Split(',');
                // A line like "npm|pkg|1.0.0,1.0.1" adds two versions; "npm|pkg|*" sets the entry
                // to null, and later lines for that key are ignored so the wildcard is never
                // narrowed back.
                if (surumlar.Contains("*")) { kotu[anahtar] = null; continue; }
                if (kotu.TryGetValue(anahtar, out var mev) && mev == null) continue;
                if (mev == null) kotu[anahtar] = mev = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in surumlar) mev.Add(s);
            }

            string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Adds common project folders and D:\ to the agent-known roots, keeping only those
            // that exist, deduplicated case-insensitively.
            var kokler = ProjeKokleri(ev).Concat(new[] { Path.Combine(ev, "source"), Path.Combine(ev, "Projects"), Path.Combine(ev, "Desktop"), Path.Combine(ev, "Documents"), "D:\\" }).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Appends a Yuksek finding when the name is listed and SurumTutuyor accepts the
            // version; an empty name is ignored and a null version matches only a wildcard entry.
            void Kontrol(string eko, string? ad, string? surum, string kaynak)
            {
                if (string.IsNullOrEmpty(ad)) return;
                if (!kotu.TryGetValue(EkoNormalize(eko) + "|" + ad.ToLowerInvariant(), out var s) || !SurumTutuyor(s, surum)) return;
                b.Add(new GelistiriciBulgu { Yuzey = "Tedarik zinciri", Seviye = BulguSeviye.Yuksek, Yol = kaynak, Baslik = "Bilinen kotu amacli paket: " + eko + " " + ad + "@" + surum, Ayrinti = "OpenSSF malicious-packages listesinde. Paketi kaldirin, kilit dosyasini yenileyin ve bu projede kullanilan gizli anahtarlari degistirin." });
            }

            var taranan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int kilitLimit = 0;
            foreach (var kok in kokler)
                foreach (var f in KilitDosyalari(kok, 4, iptal))
                {
                    if (iptal.IsCancellationRequested) break;
                    // The counter runs across all roots, and break leaves only the inner loop, so
                    // after 800 files each remaining root stops at its first yielded lock file.
                    if (++kilitLimit > 800) break;
                    // Overlapping roots can reach the same file; the case-insensitive set ensures
                    // it is parsed once.
                    if (!taranan.Add(f)) continue;
                    try { KilitOku(f, Kontrol); } catch { }
                }

            // Extensions are checked as publisher.name under two ecosystem keys, so list entries
            // for either marketplace name can match; a folder without package.json throws and is
            // skipped.
            foreach (var dizin in new[] { Path.Combine(ev, ".vscode", "extensions"), Path.Combine(ev, ".cursor", "extensions"), Path.Combine(ev, ".windsurf", "extensions") })
            {
                if (!Directory.Exists(dizin)) continue;
                foreach (var d in Directory.GetDirectories(dizin))
                {
                    try
                    {
                        var j = JObject.Parse(File.ReadAllText(Path.Combine(d, "package.json")));
                        var g = $"{j["publisher"]}.{j["name"]}";
                        Kontrol("VSCode", g, (string?)j["version"], d);
                        Kontrol("VSCode:https://open-vsx.org", g, (string?)j["version"], d);
                    }
                    catch { }
                }
            }
            return b;
        }

        private static string EkoNormalize(string e) => e.Trim().ToLowerInvariant();

        /// <summary>
        /// Strips leading v's and any pre-release or build suffix, then compares dot parts
        /// numerically with missing parts as zero: "1.2" equals "1.2.0" and "1.10" is above "1.9".
        /// Any non-numeric part makes the whole result an ordinal string comparison of the original
        /// inputs.
        /// </summary>
        internal static int SurumKarsilastir(string a, string b)
        {
            var pa = (SurumOn(a.TrimStart('v', 'V'), out var aOn)).Split('.');
            var pb = (SurumOn(b.TrimStart('v', 'V'), out var bOn)).Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x = 0, y = 0;
                bool sa = i >= pa.Length || long.TryParse(pa[i], out x), sb = i >= pb.Length || long.TryParse(pb[i], out y);
                if (!sa || !sb) return string.CompareOrdinal(a, b);
                if (x != y) return x < y ? -1 : 1;
            }
            // With equal numbers, a pre-release sorts first: "1.2.0-beta" is below "1.2.0".
            if (aOn != bOn) return aOn ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// Null set means all versions; otherwise an exact match (case-insensitive via the set's
        /// comparer) or a range token "r:lo:hi" (hi exclusive) or "l:lo:hi" (hi inclusive) with
        /// inclusive lo and empty hi meaning no upper bound. "r:1.0.0:1.2.0" holds 1.1.5 but not
        /// 1.2.0; "l:1.0.0:1.2.0" holds 1.2.0.
        /// </summary>
        internal static bool SurumTutuyor(HashSet<string>? s, string? surum)
        {
            if (s == null) return true;
            if (string.IsNullOrEmpty(surum)) return false;
            if (s.Contains(surum)) return true;
            foreach (var t in s) if (t.Length >= 3 && (t[0] == 'r' || t[0] == 'l') && t[1] == ':')
            {
                var k = t.Split(':');
                if (k.Length != 3 || SurumKarsilastir(surum, k[1]) < 0) continue;
                if (k[2].Length == 0) return true;
                var kar = SurumKarsilastir(surum, k[2]);
                if (t[0] == 'r' ? kar < 0 : kar <= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts at the first '-' or '+', flagging pre-release only when that first cut is '-':
        /// "1.2.3-rc.1+b5" gives "1.2.3" with true, "1.2.3+b5" gives "1.2.3" with false.
        /// </summary>
        internal static string SurumOn(string v, out bool on)
        {
            int t = v.IndexOfAny(new[] { '-', '+' });
            on = t >= 0 && v[t] == '-';
            return t < 0 ? v : v.Substring(0, t);
        }

        /// <summary>
        /// Iterative depth-first walk with an explicit stack, yielding lazily so the caller's
        /// limits stop it early. Folders at depth azami are still searched for files but not
        /// descended; node_modules, dot folders, the recycle bin, Windows and reparse points are
        /// skipped, and unreadable folders are passed over.
        /// </summary>
        private static IEnumerable<string> KilitDosyalari(string kok, int azami, CancellationToken iptal)
        {
            var adlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "package-lock.json", "yarn.lock", "pnpm-lock.yaml", "requirements.txt", "poetry.lock" };
            var yigin = new Stack<(string d, int z)>(); yigin.Push((kok, 0));
            while (yigin.Count > 0 && !iptal.IsCancellationRequested)
            {
                var (d, der) = yigin.Pop();
                string[] dosyalar; string[] altlar;
                try { dosyalar = Directory.GetFiles(d); altlar = der < azami ? Directory.GetDirectories(d) : Array.Empty<string>(); }
                catch { continue; }
                foreach (var f in dosyalar) if (adlar.Contains(Path.GetFileName(f))) yield return f;
                foreach (var a in altlar)
                {
                    var ad = Path.GetFileName(a);
                    if (ad.Equals("node_modules", StringComparison.OrdinalIgnoreCase) || ad.StartsWith(".") || ad.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) || ad.Equals("Windows", StringComparison.OrdinalIgnoreCase)) continue;
                    try { if ((new DirectoryInfo(a).Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                    yigin.Push((a, der + 1));
                }
            }
        }

        /// <summary>
        /// Dispatches on the lowercase file name and skips files over 50 MiB; parse exceptions
        /// propagate to the caller's catch.
        /// </summary>
        private static void KilitOku(string f, Action<string, string?, string?, string> kontrol)
        {
            string ad = Path.GetFileName(f).ToLowerInvariant();
            if (new FileInfo(f).Length > 50 << 20) return;
            if (ad == "package-lock.json")
            {
                var kok = JObject.Parse(File.ReadAllText(f));
                // Keys of "packages" look like "node_modules/a/node_modules/@s/b"; the text after
                // the last "node_modules/" (13 characters) is the name, here "@s/b". The root ""
                // entry has no such prefix and is skipped.
                if (kok["packages"] is JObject p) foreach (var e in p.Properties())
                {
                    int i = e.Name.LastIndexOf("node_modules/", StringComparison.Ordinal);
                    if (i >= 0) kontrol("npm", e.Name.Substring(i + 13), (string?)e.Value["version"], f);
                }
                // Older lockfiles nest packages under "dependencies"; this recursion visits every
                // level.
                void Git(JObject? deps) { if (deps == null) return; foreach (var kv in deps.Properties()) { kontrol("npm", kv.Name, (string?)kv.Value["version"], f); Git(kv.Value["dependencies"] as JObject); } }
                Git(kok["dependencies"] as JObject);
            }
            else if (ad == "yarn.lock")
            {
                string? g = null;
                foreach (var satir in File.ReadLines(f))
                {
                    // An unindented header ending in ':' such as "\"@babel/core@^7.0.0\",
                    // \"@babel/core@^7.1.0\":" keeps the first spec and cuts at the last '@' past
                    // index 0, giving "@babel/core". The next "version" line, quoted or colon
                    // form, gives the version, and resetting the name means only one version is
                    // read per block.
                    if (satir.Length > 0 && !char.IsWhiteSpace(satir[0]) && satir.EndsWith(":")) { var anahtar = satir.TrimEnd(':').Split(',')[0].Trim().Trim('"'); int di = anahtar.LastIndexOf('@'); g = di > 0 ? anahtar.Substring(0, di) : anahtar; }
                    else if (g != null && satir.TrimStart().StartsWith("version")) { kontrol("npm", g, satir.Trim().Substring(7).Trim().Trim(':', ' ', '"'), f); g = null; }
                }
            }
            else if (ad == "pnpm-lock.yaml")
            {
                foreach (Match m in Regex.Matches(File.ReadAllText(f), @"^\s{2}'?/?(@?[^@\s'/][^@\s']*(?:/[^@\s']+)?)@([0-9][^\s:'(]*)", RegexOptions.Multiline))
                    kontrol("npm", m.Groups[1].Value, m.Groups[2].Value, f);
            }
            else if (ad == "requirements.txt")
            {
                foreach (var satir in File.ReadLines(f))
                {
                    // Only "==" pins are read; environment markers and comments end the version,
                    // and underscores become hyphens, so "my_pkg == 3.0 ; python_version>'3'"
                    // gives my-pkg and 3.0.
                    var m = Regex.Match(satir, @"^\s*([A-Za-z0-9_.\-]+)\s*==\s*([^\s;#]+)");
                    if (m.Success) kontrol("PyPI", m.Groups[1].Value.Replace('_', '-'), m.Groups[2].Value, f);
                }
            }
            else if (ad == "poetry.lock")
            {
                string? g = null;
                foreach (var satir in File.ReadLines(f))
                {
                    // Pairs each name line with the next version line, then clears the name so a
                    // stray version line is ignored.
                    var m = Regex.Match(satir, @"^name = ""([^""]+)""");
                    if (m.Success) { g = m.Groups[1].Value; continue; }
                    m = Regex.Match(satir, @"^version = ""([^""]+)""");
                    if (m.Success && g != null) { kontrol("PyPI", g, m.Groups[1].Value, f); g = null; }
                }
            }
        }

        private static IEnumerable<string> ProjeKokleri(string ev)
        {
            // Project keys from ~/.claude.json are turned into Windows paths by swapping slashes
            // and kept only if they exist; any read or parse failure yields no roots.
            try { if (JObject.Parse(File.ReadAllText(Path.Combine(ev, ".claude.json")))["projects"] is JObject p) return p.Properties().Select(x => x.Name.Replace('/', '\\')).Where(Directory.Exists).ToList(); }
            catch { }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Caps displayed detail at 220 characters plus an ellipsis.
        /// </summary>
        private static string Kisalt(string s) => string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= 220 ? s : s.Substring(0, 220) + "…");
    }
}
