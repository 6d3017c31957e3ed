/*
 * Finds installed Store (Appx) packages that match a built-in catalog of name prefixes or contain
 * common PUA keywords, and removes chosen packages one at a time. Tara and Kaldir both run their
 * script through PowerShell, which starts Windows PowerShell, feeds the script on standard input
 * and returns standard output. Tara filters out framework and non-removable packages in the query
 * and protected prefixes in code. It then builds BloatOgesi items with localized category and
 * description, a default selection and the install folder size. Kaldir checks protection again,
 * rejects names containing quote or script characters, and judges success by a trailing OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using SolleTec.Localization;
using SolleTec.Services;
using Newtonsoft.Json.Linq;

namespace SolleTec.Engine
{
    /// <summary>
    /// Bloat & PUA Unbloater: gereksiz onceden-yuklu uygulamalari (UWP) ve potansiyel
    /// olarak istenmeyen uygulamalari tespit edip kullanici onayiyla kaldirir.
    /// KURAL: eval tamamen offline — yalniz Get-AppxPackage enumerasyonu; ag/telemetri yok.
    /// </summary>
    public static class Unbloater
    {
        private sealed class KatalogGirdisi
        {
            /// <summary>
            /// Compared case-insensitively against the start of the package Name. A trailing dot,
            /// as in "king.com.", matches every package from that publisher prefix.
            /// </summary>
            public string Onek;              // paket adi on eki (eslesme)
            public string Ad;                // gorunen ad
            public string KategoriAnahtari;  // Localizer anahtari
            public string AciklamaAnahtari;
            /// <summary>
            /// False means the user must tick the item; true pre-selects it in the scan results.
            /// </summary>
            public bool Varsayilan;          // taramada varsayilan olarak secili mi
        }

        /// <summary>
        /// Order matters: Tara takes the first entry whose prefix matches, so a shorter prefix
        /// placed earlier would hide a more specific one.
        /// </summary>
        static readonly KatalogGirdisi[] Katalog = new[]
        {
            // --- Microsoft haber/hava/oyun-reklam ---
            G("Microsoft.BingNews", "Microsoft News", "UnbKatMicrosoft", "UnbAcBing", true),
            G("Microsoft.BingWeather", "MSN Weather", "UnbKatMicrosoft", "UnbAcBing", true),
            G("Microsoft.BingSearch", "Bing Search", "UnbKatMicrosoft", "UnbAcBing", true),
            G("Microsoft.BingFinance", "MSN Money", "UnbKatMicrosoft", "UnbAcBing", true),
            G("Microsoft.BingSports", "MSN Sports", "UnbKatMicrosoft", "UnbAcBing", true),
            G("Microsoft.GetHelp", "Get Help", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.Getstarted", "Tips", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection", "UnbKatMicrosoft", "UnbAcOyunReklam", true),
            G("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (Office Hub)", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.People", "People", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.Todos", "Microsoft To Do", "UnbKatMicrosoft", "UnbAcGenel", false),
            G("Microsoft.PowerAutomateDesktop", "Power Automate", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Clipchamp.Clipchamp", "Clipchamp", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.ZuneMusic", "Media Player (Groove)", "UnbKatMicrosoft", "UnbAcGenel", false),
            G("Microsoft.ZuneVideo", "Movies & TV", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.WindowsFeedbackHub", "Feedback Hub", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.WindowsMaps", "Maps", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.Microsoft3DViewer", "3D Viewer", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.MixedReality.Portal", "Mixed Reality Portal", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.SkypeApp", "Skype", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.Windows.DevHome", "Dev Home", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.Copilot", "Copilot", "UnbKatMicrosoft", "UnbAcGenel", false),
            G("Microsoft.OutlookForWindows", "Outlook (new)", "UnbKatMicrosoft", "UnbAcGenel", false),
            G("MSTeams", "Microsoft Teams (personal)", "UnbKatMicrosoft", "UnbAcGenel", false),
            G("MicrosoftTeams", "Microsoft Teams (personal)", "UnbKatMicrosoft", "UnbAcGenel", false),
            G("MicrosoftCorporationII.MicrosoftFamily", "Microsoft Family", "UnbKatMicrosoft", "UnbAcGenel", true),
            G("Microsoft.549981C3F5F10", "Cortana", "UnbKatMicrosoft", "UnbAcGenel", true),
            // --- Xbox (acik onayla) ---
            G("Microsoft.GamingApp", "Xbox", "UnbKatOyun", "UnbAcXbox", false),
            G("Microsoft.XboxGamingOverlay", "Xbox Game Bar", "UnbKatOyun", "UnbAcXbox", false),
            G("Microsoft.XboxGameOverlay", "Xbox Game Overlay", "UnbKatOyun", "UnbAcXbox", false),
            G("Microsoft.XboxSpeechToTextOverlay", "Xbox Speech To Text", "UnbKatOyun", "UnbAcXbox", false),
            G("Microsoft.Xbox.TCUI", "Xbox TCUI", "UnbKatOyun", "UnbAcXbox", false),
            G("Microsoft.XboxIdentityProvider", "Xbox Identity Provider", "UnbKatOyun", "UnbAcXbox", false),
            // --- OEM/ucuncu-taraf reklamli yuklemeler ---
            G("king.com.", "Candy Crush / King", "UnbKatReklam", "UnbAcReklam", true),
            G("SpotifyAB.SpotifyMusic", "Spotify", "UnbKatReklam", "UnbAcReklam", false),
            G("Disney.", "Disney+", "UnbKatReklam", "UnbAcReklam", true),
            G("BytedancePte.Ltd.TikTok", "TikTok", "UnbKatReklam", "UnbAcReklam", true),
            G("Facebook.", "Facebook / Instagram", "UnbKatReklam", "UnbAcReklam", true),
            G("AmazonVideo.PrimeVideo", "Prime Video", "UnbKatReklam", "UnbAcReklam", true),
            G("7EE7776C.LinkedInforWindows", "LinkedIn", "UnbKatReklam", "UnbAcReklam", true),
            G("ROBLOXCORPORATION.ROBLOX", "Roblox", "UnbKatReklam", "UnbAcReklam", false),
            G("Duolingo-LearnLanguagesforFree", "Duolingo", "UnbKatReklam", "UnbAcReklam", true),
            G("AdobeSystemsIncorporated.AdobePhotoshopExpress", "Photoshop Express", "UnbKatReklam", "UnbAcReklam", true),
        };

        /// <summary>Ticari PUA sezgisel anahtarlari (katalogda olmayan paketler icin).</summary>
        static readonly string[] PuaKelimeleri = { "cleaner", "booster", "ramboost", "optimizer",
            "optimize", "speedup", "driverupdat", "drivereasy", "pcrepair", "registryfix" };

        /// <summary>Sistemi bozabilecek cekirdek — TARANIRKEN de atlanir.</summary>
        static readonly string[] KorunanOnekler =
        {
            "Microsoft.WindowsStore", "Microsoft.StorePurchaseApp", "Microsoft.DesktopAppInstaller",
            "Microsoft.VCLibs", "Microsoft.UI.Xaml", "Microsoft.NET.", "Microsoft.WindowsAppRuntime",
            "MicrosoftCorporationII.WinAppRuntime", "Microsoft.WindowsNotepad", "Microsoft.WindowsCalculator",
            "Microsoft.Windows.Photos", "Microsoft.Paint", "Microsoft.WindowsTerminal", "Microsoft.SecHealthUI",
            "Microsoft.LanguageExperiencePack", "Microsoft.HEIFImageExtension", "Microsoft.HEVCVideoExtension",
            "Microsoft.VP9VideoExtensions", "Microsoft.WebMediaExtensions", "Microsoft.WebpImageExtension",
            "Microsoft.RawImageExtension", "Microsoft.AV1VideoExtension", "Microsoft.AVCEncoderVideoExtension",
            "Microsoft.MPEG2VideoExtension", "Microsoft.ScreenSketch", "Microsoft.WindowsCamera",
            "Microsoft.Winget", "Microsoft.ApplicationCompatibilityEnhancements"
        };

        /// <summary>
        /// Builds one catalog entry and keeps the table declarations to one line each.
        /// </summary>
        static KatalogGirdisi G(string onek, string ad, string kat, string ac, bool varsayilan)
            => new KatalogGirdisi { Onek = onek, Ad = ad, KategoriAnahtari = kat, AciklamaAnahtari = ac, Varsayilan = varsayilan };

        /// <summary>
        /// Case-insensitive prefix test. For example, "Microsoft.VCLibs.140.00" is protected by
        /// "Microsoft.VCLibs".
        /// </summary>
        static bool KorunanMi(string ad)
        {
            return KorunanOnekler.Any(o => ad.StartsWith(o, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Kurulu UWP paketlerini katalog + PUA sezgisine gore tara.</summary>
        public static List<BloatOgesi> Tara()
        {
            // IsFramework and NonRemovable packages are dropped by PowerShell itself. Only three
            // fields are serialized, as compact JSON.
            const string eval =
                "Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable } | " +
                "Select-Object Name,PackageFullName,InstallLocation | ConvertTo-Json -Compress";
            string json = PowerShell(eval);
            var sonuc = new List<BloatOgesi>();
            // No output, for example when no packages are listed, returns an empty list.
            if (string.IsNullOrWhiteSpace(json)) return sonuc;
            JToken kok;
            // Output that is not valid JSON is treated as no packages, not as an error.
            try { kok = JToken.Parse(json); } catch { return sonuc; }
            // ConvertTo-Json emits a single object instead of an array when exactly one package is
            // piped in, so it is wrapped to be handled the same way.
            IEnumerable<JToken> satirlar = kok is JArray arr ? arr : new JArray(kok);
            foreach (var s in satirlar)
            {
                string ad = (string)s["Name"] ?? string.Empty;
                string tam = (string)s["PackageFullName"] ?? string.Empty;
                // Protected packages are skipped before catalog matching, so a protected package
                // is never listed even if a catalog prefix would match it.
                if (ad.Length == 0 || KorunanMi(ad)) continue;
                KatalogGirdisi kat = Katalog.FirstOrDefault(k => ad.StartsWith(k.Onek, StringComparison.OrdinalIgnoreCase));
                // The keyword test runs only for packages not in the catalog and matches anywhere
                // in the name. For example, "Vendor.PcCleanerPro" contains "cleaner" and is listed
                // under the PUA category, unselected.
                bool puaSezgi = kat == null && PuaKelimeleri.Any(w => ad.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                if (kat == null && !puaSezgi) continue;
                sonuc.Add(new BloatOgesi
                {
                    PaketAdi = ad, PaketTamAdi = tam,
                    Ad = kat?.Ad ?? ad,
                    Kategori = Localizer.Get(kat?.KategoriAnahtari ?? "UnbKatPua"),
                    Aciklama = Localizer.Get(kat?.AciklamaAnahtari ?? "UnbAcPua"),
                    Secili = kat?.Varsayilan ?? false,
                    Boyut = DizinBoyutu((string)s["InstallLocation"])
                });
            }
            // Sorted by the localized category text and then the display name, so the grouping
            // follows the current UI language.
            return sonuc.OrderBy(o => o.Kategori).ThenBy(o => o.Ad).ToList();
        }

        /// <summary>Tek paketi kaldir (geri alma yok). Paket tam adi tek tirnak icinde
        /// komuta girer; tirnak ve ozel karakter iceren adlar reddedilir.</summary>
        public static bool Kaldir(BloatOgesi o, out string hata)
        {
            hata = null;
            // Protection is checked again here because the item may come from somewhere other than
            // Tara. The character blacklist keeps the full name from breaking out of the
            // single-quoted PowerShell string.
            if (o == null || string.IsNullOrWhiteSpace(o.PaketTamAdi) ||
                KorunanMi(o.PaketAdi) || o.PaketTamAdi.IndexOfAny(new[] { '\'', '"', ';', '`', '$' }) >= 0)
            {
                hata = "gecersiz paket"; return false;
            }
            // With -ErrorAction Stop, removal errors reach the catch block, which prints "HATA: "
            // and the message instead of OK.
            string cmd = "try { Remove-AppxPackage -Package '" + o.PaketTamAdi + "' -ErrorAction Stop; 'OK' } " +
                         "catch { 'HATA: ' + $_.Exception.Message }";
            string cikti = PowerShell(cmd);
            // Success is decided only by the trimmed output ending in "OK". Null output counts as
            // failure.
            bool ok = cikti != null && cikti.Trim().EndsWith("OK", StringComparison.Ordinal);
            // On failure the whole trimmed output becomes the error text shown to the caller.
            if (!ok) hata = (cikti ?? string.Empty).Trim();
            // Every attempt is logged, whether it succeeded or failed.
            LoggingService.LogUserAction("Unbloater kaldir " + o.PaketAdi + ": " + (ok ? "OK" : hata),
                "Unbloater", "UserAction");
            return ok;
        }

        /// <summary>
        /// Sums the sizes of all files under the install folder, recursively. A missing path
        /// returns 0, and any exception during enumeration returns 0 for the whole folder rather
        /// than a partial sum.
        /// </summary>
        static long DizinBoyutu(string yol)
        {
            try
            {
                if (string.IsNullOrEmpty(yol) || !Directory.Exists(yol)) return 0;
                return new DirectoryInfo(yol).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch { return 0; }
        }

        /// <summary>Girdi hattindan (stdin) calistirilan PowerShell.</summary>
        static string PowerShell(string komut)
        {
            // Uses the Windows PowerShell executable from the System folder instead of resolving
            // it through PATH.
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe");
            // "-Command -" makes PowerShell read the script from standard input, so the command
            // text is never placed on the command line.
            var psi = new ProcessStartInfo(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command -")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                // Sets the console output encoding to UTF-8 before the script runs, so it matches
                // StandardOutputEncoding and package names decode correctly.
                p.StandardInput.WriteLine("[Console]::OutputEncoding=[Text.Encoding]::UTF8");
                p.StandardInput.WriteLine(komut);
                // Closing standard input marks the end of the script, which lets PowerShell finish
                // and exit.
                p.StandardInput.Close();
                string cikti = p.StandardOutput.ReadToEnd();
                // Waits at most 120000 ms (two minutes) for the exit. The output has already been
                // read to the end by then.
                p.WaitForExit(120000);
                return cikti;
            }
        }
    }
}
