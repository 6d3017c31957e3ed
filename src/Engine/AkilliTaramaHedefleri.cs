/*
 * Builds the smart-scan target list as a lazy sequence in three stages: files behind running
 * processes and their loaded modules, files named by autostart points (registry, scheduled-task
 * XML, Startup folders), and files in user-writable or temporary folders. Olustur chains the
 * stages and drops any path already yielded, so a file found in an earlier stage keeps that
 * stage's Asama and Kaynak. Autostart commands are turned into file paths by KomuttanYollar. Every
 * folder walk goes through DosyalarGuvenli, which limits depth and does not follow reparse points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace SolleTec.Engine
{
    /// <summary>Akıllı tarama hedef kümeleri: çalışan süreçler, kalıcılık noktaları ve riskli konumlar.</summary>
    public static class AkilliTaramaHedefleri
    {
        /// <summary>
        /// Windows folder with exactly one trailing backslash, so StartsWith checks and
        /// concatenations such as WindowsDizini + "System32\..." form valid paths.
        /// </summary>
        private static readonly string WindowsDizini =
            Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";

        /// <summary>
        /// Extensions accepted in RiskliKonumlar folders whose executable-only flag is set; lookup
        /// ignores case, so ".EXE" matches. Path.GetExtension gives only the last extension, so
        /// "a.pdf.exe" is judged as ".exe".
        /// </summary>
        private static readonly HashSet<string> CalistirilabilirUzantilar = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ".exe",".dll",".scr",".com",".pif",".cpl",".sys",".ocx",".msi",".lnk",
            ".ps1",".psm1",".vbs",".vbe",".js",".jse",".wsf",".wsh",".hta",".bat",
            ".cmd",".jar",".iso",".img",".vhd",".vhdx",".one",".zip",".rar",".7z",
            ".docm",".xlsm",".pptm",".doc",".xls",".rtf",".pdf",".url",".xll",
            ".appx",".msix"
        };

        /// <summary>Akıllı taramanın çalışan-süreç + kalıcılık + riskli konum kümesi.</summary>
        public static IEnumerable<TaramaHedefi> Olustur(CancellationToken iptal)
        {
            // Case-insensitive like Windows paths: "C:\A.exe" and "c:\a.exe" count as one target.
            var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // False for blank paths and for paths already added, so each path is yielded once,
            // from the first stage that reports it.
            bool yeni(string yol) => !string.IsNullOrWhiteSpace(yol) && gorulen.Add(yol);

            // Stage order decides which label a duplicate keeps: a running-process hit wins over a
            // persistence or folder hit for the same file.
            foreach (var h in CalisanSurecler(iptal))
                if (yeni(h.Yol)) yield return h;
            foreach (var h in KaliciliklNoktalari(iptal))
                if (yeni(h.Yol)) yield return h;
            foreach (var h in RiskliKonumlar(iptal))
                if (yeni(h.Yol)) yield return h;
        }

        // ─── Çalışan süreçler (yüklenmiş modüller dahil) ────────────────────
        private static IEnumerable<TaramaHedefi> CalisanSurecler(CancellationToken iptal)
        {
            // Targets are buffered and checked for existence only after every Process object has
            // been handled and disposed.
            var liste = new List<TaramaHedefi>();
            Process[] procs;
            // If the process list cannot be read, this stage yields nothing instead of failing the
            // whole scan.
            try { procs = Process.GetProcesses(); } catch { yield break; }

            foreach (var p in procs)
            {
                // Cancelling here ends the stage without yielding anything buffered so far.
                if (iptal.IsCancellationRequested) yield break;
                try
                {
                    if (p.Id <= 4) continue; // Idle / System
                    string ana = null;
                    // MainModule can throw for protected processes; the process's module list is
                    // still tried afterwards.
                    try { ana = p.MainModule?.FileName; } catch { /* yönetici gerekebilir */ }
                    if (!string.IsNullOrEmpty(ana))
                        liste.Add(new TaramaHedefi { Yol = ana, Asama = TaramaAsamasi.CalisanSurec,
                            Kaynak = $"PID {p.Id} ({p.ProcessName})" });

                    ProcessModuleCollection moduller = null;
                    try { moduller = p.Modules; } catch { /* x86/erişim */ }
                    if (moduller != null)
                    {
                        foreach (ProcessModule m in moduller)
                        {
                            string dosya = null;
                            try { dosya = m.FileName; } catch { }
                            if (string.IsNullOrEmpty(dosya)) continue;
                            // For example, C:\Windows\System32\ntdll.dll is skipped, while DLLs
                            // loaded from program or user folders are kept.
                            if (dosya.StartsWith(WindowsDizini, StringComparison.OrdinalIgnoreCase))
                                continue; // sistem modülleri çok fazla — atla
                            liste.Add(new TaramaHedefi { Yol = dosya, Asama = TaramaAsamasi.CalisanSurec,
                                Kaynak = $"PID {p.Id} modul ({p.ProcessName})" });
                        }
                    }
                }
                finally { p.Dispose(); }
            }
            // Files deleted since their process loaded them are dropped here.
            foreach (var h in liste)
                if (File.Exists(h.Yol)) yield return h;
        }

        // ─── Kalıcılık noktaları (otomatik başlayan komut bileşenleri) ───────
        private static IEnumerable<TaramaHedefi> KaliciliklNoktalari(CancellationToken iptal)
        {
            // Every source appends here, mostly through the local Ekle helper; the stage returns
            // one filtered list, so nothing is yielded until all sources are read.
            var bulunan = new List<TaramaHedefi>();

            // 1) Run/RunOnce anahtarları (HKLM + HKCU)
            string[] runYollari = {
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                @"Software\Microsoft\Windows\CurrentVersion\RunServices",
                @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
            };
            // Each of the six key paths is read under both HKLM and HKCU; the root's short name
            // goes into the KaliciKayit so KalicilikTemizleyici can reopen the same key later.
            foreach (var kok in new (RegistryKey Anahtar, string Ad)[] {
                         (Registry.LocalMachine, "HKLM"), (Registry.CurrentUser, "HKCU") })
            {
                foreach (var yol in runYollari)
                    foreach (var (ad, deger) in Degerler(kok.Anahtar, yol))
                    {
                        // Only Run values and scheduled tasks carry a KaliciKayit; the other
                        // sources pass null, so KalicilikTemizleyici.Etkisizlestir reports a
                        // failure for them.
                        Ekle(deger, $"{kok.Ad}\\{yol}: {ad}",
                            new KaliciKayit { Tur = KaliciTur.RunDegeri, Kok = kok.Ad,
                                AnahtarYolu = yol, DegerAdi = ad });
                    }
            }

            // Cancellation is checked here after the Run keys; later, only the service loop and
            // the folder walks check it again.
            if (iptal.IsCancellationRequested) return bulunan;

            // 2) Winlogon Shell/Userinit
            foreach (var (ad, deger) in Degerler(Registry.LocalMachine,
                         @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                // Only the Shell and Userinit values are used; names match ignoring case.
                if (ad.Equals("Shell", StringComparison.OrdinalIgnoreCase) ||
                    ad.Equals("Userinit", StringComparison.OrdinalIgnoreCase))
                    Ekle(deger, $"Winlogon: {ad}", null);
            }

            // 3) AppInit_DLLs
            foreach (var (ad, deger) in Degerler(Registry.LocalMachine,
                         @"Software\Microsoft\Windows NT\CurrentVersion\Windows"))
            {
                // A value listing several DLLs, e.g. "C:\a.dll,C:\b.dll", gives each absolute path
                // through KomuttanYollar.
                if (ad.Equals("AppInit_DLLs", StringComparison.OrdinalIgnoreCase))
                    Ekle(deger, "AppInit_DLLs", null);
            }

            // 4) IFEO Debugger değerleri
            try
            {
                using (var ifeo = Registry.LocalMachine.OpenSubKey(
                           @"Software\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
                {
                    // A missing IFEO key gives an empty list; an exception stops the remaining
                    // subkeys too, since one catch wraps the whole loop.
                    foreach (var alt in ifeo?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using (var anahtar = ifeo.OpenSubKey(alt))
                        {
                            var debugger = anahtar?.GetValue("Debugger") as string;
                            // Only string Debugger values are taken; other value kinds give null
                            // and are skipped.
                            if (debugger != null) Ekle(debugger, $"IFEO Debugger: {alt}", null);
                        }
                    }
                }
            }
            catch { }

            // 5) Servisler (ImagePath + Parameters\ServiceDll)
            try
            {
                using (var kök = Registry.LocalMachine.OpenSubKey(
                           @"System\CurrentControlSet\Services"))
                {
                    foreach (var ad in kök?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        if (iptal.IsCancellationRequested) break;
                        using (var s = kök.OpenSubKey(ad))
                        {
                            if (s == null) continue;
                            // A missing or non-integer Start value counts as 4, so a service with
                            // Start 2 is read while one with Start 4 or no Start value is not.
                            if ((s.GetValue("Start") as int? ?? 4) == 4) continue; // disabled / tanımsız
                            // ImagePath values often begin with \SystemRoot\, \??\ or System32\;
                            // KomuttanYollar rewrites those prefixes into absolute paths.
                            var img = s.GetValue("ImagePath") as string;
                            if (img != null) Ekle(img, $"Servis: {ad}", null);
                            using (var p = s.OpenSubKey(@"Parameters"))
                            {
                                var dll = p?.GetValue("ServiceDll") as string;
                                if (dll != null) Ekle(dll, $"Servis DLL: {ad}", null);
                            }
                        }
                    }
                }
            }
            catch { }

            // 6) Zamanlanmış görevler — XML'den Exec/Command+Arguments
            var tasksDir = Path.Combine(WindowsDizini, "System32", "Tasks");
            // Task files are searched up to 8 folder levels below the Tasks folder.
            foreach (var dosya in DosyalarGuvenli(tasksDir, "*", 8, iptal))
            {
                string xml;
                // Files over 256 KB, and files that cannot be read, are skipped.
                try { var bilgi = new FileInfo(dosya); if (bilgi.Length > 256 * 1024) continue;
                    xml = File.ReadAllText(dosya); } catch { continue; }
                // Görev XML'inde Command/Argument veya Exec komutları
                foreach (Match eşle in Regex.Matches(xml,
                             @"<Command>([^<]+)</Command>(?:\s*<Arguments>([^<]*)</Arguments>)?",
                             RegexOptions.IgnoreCase))
                {
                    // Task XML escapes characters such as &amp; and &quot;, so the text is decoded
                    // before paths are pulled out.
                    var cmd = WebUtility.HtmlDecode(eşle.Groups[1].Value);
                    // Group 2 is empty when no Arguments element follows; Ekle then adds nothing
                    // for it, because KomuttanYollar yields nothing for blank text.
                    var arg = WebUtility.HtmlDecode(eşle.Groups[2].Value);
                    // The name is the path relative to the Tasks folder with its leading
                    // backslash, e.g. ...\Tasks\Foo\Bar gives "\Foo\Bar", the form GorevDevreDisi
                    // passes to schtasks /TN.
                    var gorevAd = dosya.Substring(tasksDir.Length);
                    // The command hit and the argument hit share one record, so disabling either
                    // disables the whole task.
                    var kayit = new KaliciKayit { Tur = KaliciTur.Gorev, GorevAdi = gorevAd };
                    // Next, arguments are added only when the command ends in one of the listed
                    // interpreters, optionally with .exe and a closing quote; e.g.
                    // "C:\...\wscript.exe" matches, "wscript.exe.bak" does not.
                    Ekle(cmd, $"Görev: {gorevAd}", kayit);
                    // Komut bir betik/yorumlayıcı ise argümandaki yollar da eklenir
                    if (Regex.IsMatch(cmd, @"(powershell|pwsh|wscript|cscript|mshta|rundll32|regsvr32|cmd)(\.exe)?""?$",
                            RegexOptions.IgnoreCase))
                        Ekle(arg, $"Görev argümanı: {gorevAd}", kayit); // argümandaki yollar/dosyalar
                }
            }

            // 7) Startup klasörleri
            var startupKullanici = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Startup folder files are added as they are, without KomuttanYollar or a KaliciKayit,
            // up to two folder levels deep and with any extension.
            var startupOrtak = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            foreach (var klasor in new[] { startupKullanici, startupOrtak })
                foreach (var dosya in DosyalarGuvenli(klasor, "*", 2, iptal))
                    bulunan.Add(new TaramaHedefi { Yol = dosya, Asama = TaramaAsamasi.Kalicilik,
                        Kaynak = "Başlangıç klasörü" });

            // The Where is deferred, so File.Exists runs as the caller enumerates; fragments
            // pulled from commands that are not real files are dropped here.
            return bulunan.Where(h => File.Exists(h.Yol));

            // Local function capturing bulunan; one command may give zero, one or several paths,
            // all sharing the same source text and record.
            void Ekle(string komut, string kaynak, KaliciKayit kayit = null)
            {
                foreach (var yol in KomuttanYollar(komut))
                    bulunan.Add(new TaramaHedefi { Yol = yol, Asama = TaramaAsamasi.Kalicilik,
                        Kaynak = kaynak, Kayit = kayit });
            }
        }

        /// <summary>Bir kayıt defteri anahtarının boş olmayan metin değerlerini döndürür.</summary>
        private static IEnumerable<(string Ad, string Deger)> Degerler(RegistryKey kok, string alt)
        {
            // Reads are collected into a list so that an error partway through, such as denied
            // access, returns what was read so far instead of throwing.
            var sonuc = new List<(string, string)>();
            try
            {
                using (var k = kok.OpenSubKey(alt))
                {
                    if (k == null) return sonuc;
                    foreach (var ad in k.GetValueNames())
                    {
                        // The as-cast drops DWORD, binary and multi-string values; expandable
                        // strings come back from GetValue already expanded.
                        var deger = k.GetValue(ad) as string;
                        if (deger != null && !string.IsNullOrWhiteSpace(deger)) sonuc.Add((ad, deger));
                    }
                }
            }
            catch { }
            return sonuc;
        }

        /// <summary>Komut satırından muhtemel çalıştırılabilir dosya yollarını çıkarır:
        /// tırnaklı yollar, baştaki mutlak yol ve metin içindeki mutlak yollar.</summary>
        public static IEnumerable<string> KomuttanYollar(string komut)
        {
            if (string.IsNullOrWhiteSpace(komut)) yield break;
            // Variables are expanded first, so "%ProgramFiles%\App\a.exe" becomes an absolute path
            // the patterns below can match.
            var metin = Environment.ExpandEnvironmentVariables(komut.Trim());
            metin = Regex.Replace(metin, @"^\\\?\?\\", ""); // \??\ önekini kaldır
            // \SystemRoot\ at the start, as in service ImagePath values, becomes the Windows
            // folder; "System32\drivers\x.sys" also gets the Windows folder prepended.
            metin = Regex.Replace(metin, @"^\\SystemRoot\\", WindowsDizini, RegexOptions.IgnoreCase);
            if (metin.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                metin = WindowsDizini + metin;

            // Desenler:
            // 1) "…yol…" (tırnaklı)
            // 2) baştaki C:\…\ad.exe
            // 3) metin içindeki C:\…\ad.exe
            var desenler = new List<string>();
            // Quoted text is taken whole, keeping its spaces, so "\"C:\Program Files\A\a.exe\" /s"
            // gives C:\Program Files\A\a.exe; quoted arguments that are not paths are dropped
            // later by the callers' File.Exists checks.
            foreach (Match m in Regex.Matches(metin, @"""([^""]+)"""))
                desenler.Add(m.Groups[1].Value);
            // Lazy match up to the first listed extension followed by whitespace, a comma or the
            // end; this pattern is anchored at the start and also accepts .com, .cpl and .sys,
            // while the next one searches anywhere and adds .hta and .jar.
            var baslangic = Regex.Match(metin,
                @"^([a-zA-Z]:\\.*?\.(exe|dll|com|scr|bat|cmd|ps1|vbs|js|cpl|sys))(?=\s|,|$)",
                RegexOptions.IgnoreCase);
            if (baslangic.Success) desenler.Add(baslangic.Groups[1].Value);
            foreach (Match m in Regex.Matches(metin,
                         @"[a-zA-Z]:\\[^""<>|*?\r\n,]+?\.(exe|dll|scr|ps1|vbs|js|hta|bat|cmd|jar)(?=[\s,""]|$)",
                         RegexOptions.IgnoreCase))
                desenler.Add(m.Value);

            // Each candidate is cut at its first comma, so the rundll32 form
            // "C:\x\y.dll,EntryPoint" gives C:\x\y.dll; then it is trimmed and de-duplicated
            // ignoring case, since patterns 2 and 3 often find the same path.
            foreach (var d in desenler.Select(x => x.Split(',')[0].Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Fragments shorter than 4 characters or holding invalid path characters are
                // skipped.
                if (d.Length < 4 || d.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;
                var yol = d;
                // Unrooted names are taken as System32 files, e.g. "svchost.exe" becomes
                // C:\Windows\System32\svchost.exe when Windows is in C:\Windows.
                if (!Path.IsPathRooted(yol)) // relative exe: system32\...
                    yol = Path.Combine(WindowsDizini, "System32", d);
                yield return yol;
            }
        }

        // ─── Riskli konumlar: İndirilenler, Masaüstü, AppData, geçici klasörler ──
        private static IEnumerable<TaramaHedefi> RiskliKonumlar(CancellationToken iptal)
        {
            var kullanici = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var downloads = Path.Combine(kullanici, "Downloads");
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Falls back to the usual Public folder when the PUBLIC variable is unset.
            var publicDir = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
            // The UTC cutoff is compared with GetLastWriteTimeUtc, so the 30-day window does not
            // depend on the time zone.
            var otuzGun = DateTime.UtcNow.AddDays(-30);

            // Each entry is the folder, the DosyalarGuvenli depth limit, the executable-only flag,
            // the last-30-days flag and the label stored in Kaynak. Downloads and Desktop take
            // every file; the others take only listed extensions, and the two temp folders take
            // only recently written files.
            var alanlar = new[]
            {
                (downloads, 3, false, false, "İndirilenler"),
                (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), 2, false, false, "Masaüstü"),
                (roaming, 3, true, false, "AppData\\Roaming"),
                (local, 2, true, false, "AppData\\Local"),
                (Path.GetTempPath(), 3, true, true, "Geçici (son 30 gün)"),
                (Path.Combine(WindowsDizini, "Temp"), 2, true, true, "Windows\\Temp (son 30 gün)"),
                (programData, 1, true, false, "ProgramData"),
                (publicDir, 3, true, false, "Ortak kullanıcı (Public)"),
                (Environment.GetFolderPath(Environment.SpecialFolder.Personal), 2, true, false, "Belgeler"),
            };

            foreach (var (dizin, derinlik, yalnizCalistirilabilir, yalnizYeni, etiket) in alanlar)
            {
                // Skips folders that are absent, including an empty result from GetFolderPath.
                if (string.IsNullOrWhiteSpace(dizin) || !Directory.Exists(dizin)) continue;
                foreach (var dosya in DosyalarGuvenli(dizin, "*", derinlik, iptal))
                {
                    // Checked per file as well as inside DosyalarGuvenli, so a large folder stops
                    // promptly.
                    if (iptal.IsCancellationRequested) yield break;
                    // Files under a folder whose name starts with the folder name used by
                    // KalicilikTemizleyici.YedekDizini are skipped, which keeps its Run backups
                    // out of the scan.
                    if (dosya.IndexOf(@"\Peldano", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (yalnizCalistirilabilir && !CalistirilabilirUzantilar.Contains(
                            Path.GetExtension(dosya))) continue;
                    if (yalnizYeni)
                    {
                        // A file whose write time cannot be read is skipped rather than included.
                        try { if (File.GetLastWriteTimeUtc(dosya) < otuzGun) continue; } catch { continue; }
                    }
                    yield return new TaramaHedefi { Yol = dosya, Asama = TaramaAsamasi.RiskliKonum, Kaynak = etiket };
                }
            }
        }

        /// <summary>Erişilemeyen klasörlere ve sembolik bağlantılara dayanıklı dosya sayacı.</summary>
        private static IEnumerable<string> DosyalarGuvenli(string kok, string desen, int azamiDerinlik, CancellationToken iptal)
        {
            if (string.IsNullOrWhiteSpace(kok) || !Directory.Exists(kok)) yield break;
            // An explicit stack walks depth first; the root has depth 0, so azamiDerinlik 2 reads
            // the root's files and two levels of subfolders below it.
            var yigin = new Stack<(DirectoryInfo dir, int derinlik)>();
            yigin.Push((new DirectoryInfo(kok), 0));
            while (yigin.Count > 0)
            {
                if (iptal.IsCancellationRequested) yield break;
                var (dir, derinlik) = yigin.Pop();
                FileInfo[] dosyalar;
                DirectoryInfo[] altlar;
                try
                {
                    // The root is read even when it is a reparse point; below it, junctions and
                    // symbolic links are not followed, which avoids cycles through linked folders.
                    if (derinlik > 0 && (dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    dosyalar = dir.GetFiles(desen);
                    altlar = derinlik < azamiDerinlik ? dir.GetDirectories() : Array.Empty<DirectoryInfo>();
                }
                catch { continue; }
                foreach (var f in dosyalar)
                    if ((f.Attributes & FileAttributes.ReparsePoint) == 0) yield return f.FullName;
                // Subfolders are pushed after the folder's files are yielded, so a folder's files
                // come before its subfolders' files; the stack reverses the order of siblings.
                foreach (var alt in altlar) yigin.Push((alt, derinlik + 1));
            }
        }
    }
}
