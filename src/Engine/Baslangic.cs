/*
 * Lists startup entries from the Run keys (current user, machine, and the machine's 32-bit
 * WOW6432Node key) and from the per-user and common Startup folders, and switches them on or off
 * through the StartupApproved registry values instead of deleting them. Listele collects items
 * through RunOku and KlasorOku. Each item records its current state and the hive, key and value
 * name where that state is stored. Listele then resolves each command to an existing file and
 * attaches signature data. The UI changes Etkin, and Uygula later writes only the items whose
 * Etkin differs from IlkEtkin.
 */
using Microsoft.Win32;
using SolleTec.Localization;
using SolleTec.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolleTec.Engine
{
    /// <summary>Baslangic ogesi: Run/Run32 (HKCU+HKLM) ve baslangic klasoru ogeleri.
    /// Etkin/devre disi durumu StartupApproved'da tutulur (ilk bayt 02/03).</summary>
    public sealed class BaslangicOgesi : INotifyPropertyChanged
    {
        public string Ad { get; set; }
        public string Komut { get; set; }
        public string DosyaYolu { get; set; }          // bos = dosya yok / cozulemedi
        public string Konum { get; set; }              // gorunen konum etiketi
        public string Yayinci { get; set; }            // imza subject veya urun sahibi
        public bool Imzali { get; set; }
        /// <summary>
        /// True when Listele found no existing file among the paths in the command, because it
        /// stores an empty string in that case.
        /// </summary>
        public bool DosyaYok { get { return string.IsNullOrEmpty(DosyaYolu); } }
        /// <summary>
        /// The missing-file case is checked first, so an item whose path could not be resolved is
        /// never labelled as unsigned.
        /// </summary>
        public string ImzaMetni
        {
            get
            {
                if (DosyaYok) return Localizer.Get("BslDosyaYok");
                return Imzali ? Localizer.Get("BslImzali") : Localizer.Get("BslImzasiz");
            }
        }

        // Kalici onay deposu
        internal RegistryHive OnayKok { get; set; }
        /// <summary>
        /// Subkey path under OnayKok: the StartupApproved root plus "Run", "Run32" or
        /// "StartupFolder". Uygula creates it if it is absent.
        /// </summary>
        internal string OnayAnahtar { get; set; }
        /// <summary>
        /// Value name Uygula writes under OnayAnahtar: the Run value name, or for folder items the
        /// file name with its extension.
        /// </summary>
        internal string OnayDeger { get; set; }

        bool _etkin;
        public bool Etkin
        {
            get { return _etkin; }
            // PropertyChanged is raised only when the value actually changes, so setting the same
            // state again does not notify bindings.
            set { if (_etkin != value) { _etkin = value; Degisti(); } }
        }
        /// <summary>
        /// The state as last read from or written to the registry. Uygula compares Etkin with it to
        /// decide what to write, then sets it to Etkin.
        /// </summary>
        internal bool IlkEtkin { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the Etkin setter raises the
        /// event for "Etkin".
        /// </summary>
        void Degisti([CallerMemberName] string ad = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
    }

    public static class BaslangicYoneticisi
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The WOW6432Node path is spelled out because every key here is opened through the 64-bit
        /// registry view.
        /// </summary>
        const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The trailing backslash lets callers append "Run", "Run32" or "StartupFolder" to form the
        /// approval subkey path.
        /// </summary>
        const string Onay = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static List<BaslangicOgesi> Listele()
        {
            var l = new List<BaslangicOgesi>();
            RunOku(l, RegistryHive.CurrentUser, Run, "Run", Localizer.Get("BslKonumKullanici"));
            // The HKCU and HKLM Run keys both use the "Run" approval subkey, but in their own
            // hive, because OnayKok is kept per item.
            RunOku(l, RegistryHive.LocalMachine, Run, "Run", Localizer.Get("BslKonumTum"));
            RunOku(l, RegistryHive.LocalMachine, Run32, "Run32", Localizer.Get("BslKonumTum32"));
            KlasorOku(l, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                      RegistryHive.CurrentUser, Localizer.Get("BslKonumKlasor"));
            KlasorOku(l, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                      RegistryHive.LocalMachine, Localizer.Get("BslKonumKlasorTum"));
            foreach (var o in l)
            {
                // KomuttanYollar yields candidate paths from the command line. The first one that
                // exists on disk is used, otherwise an empty string.
                o.DosyaYolu = AkilliTaramaHedefleri.KomuttanYollar(o.Komut).FirstOrDefault(File.Exists) ?? string.Empty;
                var t = ImzaBilgisi(o.DosyaYolu); o.Imzali = t.Imzali; o.Yayinci = t.Yayinci;
            }
            // Descending on DosyaYok puts missing-file items first, and ThenBy on Imzali puts
            // unsigned (false) before signed. For example, the order is missing file, then
            // unsigned, then signed, each group sorted alphabetically by name.
            return l.OrderByDescending(o => o.DosyaYok).ThenBy(o => o.Imzali)
                    .ThenBy(o => o.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        static void RunOku(List<BaslangicOgesi> l, RegistryHive kok, string yol, string onayAlt, string konum)
        {
            try
            {
                using (var hk = RegistryKey.OpenBaseKey(kok, RegistryView.Registry64))
                using (var k = hk.OpenSubKey(yol))
                {
                    if (k == null) return;
                    foreach (string ad in k.GetValueNames())
                    {
                        // The unnamed default value of the key comes back as an empty name and is
                        // skipped.
                        if (string.IsNullOrEmpty(ad)) continue;
                        // Values that are not strings are dropped by the "as string" cast.
                        string komut = k.GetValue(ad) as string;
                        if (komut == null || string.IsNullOrWhiteSpace(komut)) continue;
                        // State is looked up under the same hive as the Run key, so an HKCU entry
                        // never reads HKLM approval data.
                        bool etkin = OnayEtkinMi(kok, Onay + onayAlt, ad);
                        l.Add(new BaslangicOgesi { Ad = ad, Komut = komut, Konum = konum,
                            Etkin = etkin, IlkEtkin = etkin, OnayKok = kok, OnayAnahtar = Onay + onayAlt, OnayDeger = ad });
                    }
                }
            }
            catch (Exception ex) { LoggingService.LogDebug($"Baslangic Run okunamadi {kok}\\{yol}: {ex.Message}", "BaslangicYoneticisi"); }
        }

        /// <summary>
        /// Reads every file in a Startup folder except desktop.ini. A missing or empty folder path
        /// adds nothing, and any exception silently ends the scan for that folder.
        /// </summary>
        static void KlasorOku(List<BaslangicOgesi> l, string klasor, RegistryHive kok, string konum)
        {
            try
            {
                if (string.IsNullOrEmpty(klasor) || !Directory.Exists(klasor)) return;
                foreach (string f in Directory.GetFiles(klasor))
                {
                    string dosya = Path.GetFileName(f);
                    if (dosya.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    // Approval values for folder items are keyed by the full file name, so
                    // "App.lnk" and "App.exe" are tracked separately.
                    bool etkin = OnayEtkinMi(kok, Onay + "StartupFolder", dosya);
                    l.Add(new BaslangicOgesi
                    {
                        Ad = Path.GetFileNameWithoutExtension(f),
                        // .lnk ise hedef + argumanlari WScript.Shell'den cek
                        Komut = KisayolHedefi(f) ?? f,
                        Konum = konum, Etkin = etkin, IlkEtkin = etkin,
                        OnayKok = kok, OnayAnahtar = Onay + "StartupFolder", OnayDeger = dosya
                    });
                }
            }
            catch { }
        }

        /// <summary>StartupApproved: ilk baytin bit0'i 1 ise devre disi; diger = etkin.</summary>
        static bool OnayEtkinMi(RegistryHive kok, string anahtar, string deger)
        {
            // Only the lowest bit of the first byte matters: 0x02 gives enabled and 0x03 gives
            // disabled. A missing key or value, a non-binary value, an empty array, or any
            // exception counts as enabled.
            try
            {
                using (var hk = RegistryKey.OpenBaseKey(kok, RegistryView.Registry64))
                using (var k = hk.OpenSubKey(anahtar))
                {
                    byte[] b = k?.GetValue(deger) as byte[];
                    if (b != null && b.Length > 0) return (b[0] & 1) == 0;
                }
            }
            catch { }
            return true;
        }

        /// <summary>Degisen ogeleri StartupApproved'a yaz.</summary>
        public static int Uygula(IEnumerable<BaslangicOgesi> ogeler)
        {
            int n = 0;
            // Only items whose state changed since it was read or last applied are written.
            foreach (var o in ogeler.Where(x => x.Etkin != x.IlkEtkin))
            {
                try
                {
                    // The 12-byte layout: byte 0 holds the state (0x02 or 0x03), bytes 1 to 3 stay
                    // zero, and bytes 4 to 11 hold a UTC FILETIME that is filled in only when
                    // disabling. Enabling writes zeros there.
                    byte[] tampon = new byte[12];
                    tampon[0] = (byte)(o.Etkin ? 0x02 : 0x03);
                    if (!o.Etkin) // devre disi birakma zamani (12 bayt)
                        Array.Copy(BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()), 0, tampon, 4, 8);
                    using (var hk = RegistryKey.OpenBaseKey(o.OnayKok, RegistryView.Registry64))
                    using (var k = hk.CreateSubKey(o.OnayAnahtar, true))
                        k.SetValue(o.OnayDeger, tampon, RegistryValueKind.Binary);
                    // IlkEtkin is updated only after a successful write, so an item that failed
                    // keeps its difference and is tried again on the next call.
                    o.IlkEtkin = o.Etkin;
                    n++;
                    LoggingService.LogUserAction("Baslangic " + (o.Etkin ? "etkin" : "devre disi") + ": " + o.Ad + " (" + o.Konum + ")", "BaslangicYoneticisi", "UserAction");
                }
                catch (Exception ex) { LoggingService.LogError("Baslangic durumu uygulanamadi: " + o.Ad, "BaslangicYoneticisi", ex); }
            }
            // Counts items written successfully. Failures are logged and skipped, and the loop
            // continues.
            return n;
        }

        /// <summary>Imza + yayinci (imza subject'i, yoksa dosyanin sirket adi).</summary>
        static (bool Imzali, string Yayinci) ImzaBilgisi(string yol)
        {
            // With no resolved file there is nothing to check, so the item is unsigned with an
            // empty publisher.
            if (string.IsNullOrEmpty(yol)) return (false, string.Empty);
            string sirket = string.Empty;
            // The file's company name is the fallback publisher. If reading version info fails, it
            // stays empty.
            try { sirket = System.Diagnostics.FileVersionInfo.GetVersionInfo(yol).CompanyName ?? string.Empty; } catch { }
            try
            {
                // Throws when the file has no embedded Authenticode certificate, which is reported
                // as unsigned; a file whose Authenticode signature or trust chain does not verify is
                // also reported as unsigned.
                var c = new X509Certificate2(X509Certificate.CreateFromSignedFile(yol));
                // An embedded certificate alone is not enough. If the Authenticode trust check
                // fails, the result is unsigned, and the publisher falls back to the company name.
                if (!TrustedSoftwareGuard.IsAuthenticodeTrusted(yol)) return (false, sirket);
                // The subject's simple name (false selects the subject, not the issuer). If it is
                // empty, the company name is used instead.
                string subj = c.GetNameInfo(X509NameType.SimpleName, false);
                return (true, string.IsNullOrEmpty(subj) ? sirket : subj);
            }
            catch { return (false, sirket); }
        }

        /// <summary>.lnk → TargetPath + Arguments (WScript.Shell).</summary>
        static string KisayolHedefi(string lnk)
        {
            // Non-.lnk files return null, so KlasorOku uses the file path itself as the command.
            if (!lnk.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                // WScript.Shell is created late-bound from its ProgID, and all its members are
                // called through reflection.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                string hedef = sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
                string arg = sc.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.GetProperty, null, sc, null) as string;
                // The target is quoted so a path with spaces stays one token. For example, a
                // target of C:\Program Files\A\a.exe with arguments -min gives "C:\Program
                // Files\A\a.exe" -min, with the path in quotes. Any failure returns null and the
                // caller falls back to the file path.
                return string.IsNullOrEmpty(arg) ? "\"" + hedef + "\"" : "\"" + hedef + "\" " + arg;
            }
            catch { return null; }
        }
    }
}
