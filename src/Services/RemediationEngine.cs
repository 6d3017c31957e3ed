using Microsoft.Win32;
using SolleTec.Engine;
using SolleTec.PeldanoKatman.Cekirdek;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Clean-up of the threats picked in the scan results: ends their processes, takes out the Run
    /// values and scheduled tasks that start them, quarantines their files, and restores user
    /// documents from the versioned cache instead of quarantining them.
    /// </summary>
    public static class RemediationEngine
    {
        /// <summary>
        /// Each path is checked under both HKLM and HKCU, eight keys in all.
        /// </summary>
        private static readonly string[] RunAnahtarlari =
        {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
        };

        public static RemediationSonuc Calistir(RemediationIstek istek)
        {
            var sonuc = new RemediationSonuc();
            // Blank paths are dropped and paths that differ only in letter case are merged, so
            // each file is handled once.
            var yollar = istek.TehditYollari
                .Where(y => !string.IsNullOrWhiteSpace(y))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Processes are ended first, so their files are no longer locked when quarantined.
            SurecleriSonlandir(istek.Pid, yollar, sonuc);
            // Persistence is removed before quarantine, so nothing set to start the file is left
            // pointing at a moved path.
            if (istek.KaliciligiTemizle)
            {
                KaliciligiTemizle(yollar, sonuc);
            }

            // User documents are never quarantined (a false positive would take the user's file
            // away); their last verified version is restored instead.
            var belgeler = yollar.Where(RemediationYardimci.IsUserDocument).ToList();
            if (istek.DosyalariKarantinayaAl)
            {
                foreach (var yol in yollar.Except(belgeler))
                {
                    Karantinaya(yol, sonuc);
                }
            }
            // Documents are left in place even when restore is off; they are only restored when it
            // is asked for and some are present.
            if (istek.DegisenleriGeriYukle && belgeler.Count > 0)
            {
                sonuc.GeriYuklenen = PeldanoKatmanYonetici.Ornek.GeriYukleToplu(belgeler, istek.IliskiKimligi, out var hatalar);
                // Restore errors go into the same list as the other steps' errors.
                sonuc.Hatalar.AddRange(hatalar);
            }

            // The log line gives only the counts; the single messages stay in sonuc.
            LoggingService.LogSecurity(
                $"Temizlik ({istek.IliskiKimligi}): {sonuc.Basarilar.Count} islem, {sonuc.Hatalar.Count} hata", nameof(RemediationEngine));
            return sonuc;
        }

        private static void SurecleriSonlandir(int? pid, List<string> yollar, RemediationSonuc sonuc)
        {
            var hedefler = new List<int>();
            // The given PID is ended only while its live name still matches a threat file, since
            // the PID may meanwhile belong to another program.
            if (pid.HasValue && yollar.Any(y => RemediationYardimci.CanliSurecAdiEslesiyorMu(pid.Value, y)))
            {
                hedefler.Add(pid.Value);
            }
            // Only executable paths are matched, by file name without extension ("C:\x\a.exe"
            // gives "a"); the full image path must then match, so a program with the same name
            // elsewhere keeps running.
            foreach (var yol in yollar.Where(RemediationYardimci.IsExecutableArtifact))
            {
                foreach (var surec in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(yol)))
                {
                    using (surec)
                    {
                        // A process whose image cannot be read is left running.
                        string imaj = null;
                        try { imaj = surec.MainModule?.FileName; } catch { }
                        if (string.Equals(imaj, yol, StringComparison.OrdinalIgnoreCase))
                        {
                            hedefler.Add(surec.Id);
                        }
                    }
                }
            }

            // Distinct, because the given PID may also have been found by its image path.
            foreach (var id in hedefler.Distinct())
            {
                try
                {
                    using (var surec = Process.GetProcessById(id))
                    {
                        surec.Kill();
                        // Waits up to 5 s; the process counts as ended once Kill returns, whether
                        // or not it has exited by then.
                        surec.WaitForExit(5000);
                    }
                    sonuc.SonlandirilanSurec++;
                    sonuc.Basarilar.Add("Surec sonlandirildi: PID " + id);
                }
                catch (Exception ex)
                {
                    // A process that has already exited, or that cannot be opened or killed, is
                    // recorded as an error.
                    sonuc.Hatalar.Add("PID " + id + ": " + ex.Message);
                }
            }
        }

        private static void KaliciligiTemizle(List<string> yollar, RemediationSonuc sonuc)
        {
            foreach (var (kok, kokAdi) in new[] { (Registry.LocalMachine, "HKLM"), (Registry.CurrentUser, "HKCU") })
            {
                foreach (var anahtarYolu in RunAnahtarlari)
                {
                    var eslesenler = new List<string>();
                    // Opened read-only; a missing key yields no values.
                    using (var anahtar = kok.OpenSubKey(anahtarYolu))
                    {
                        foreach (var ad in anahtar?.GetValueNames() ?? Array.Empty<string>())
                        {
                            // A value that is not a string reads as null.
                            string deger = anahtar.GetValue(ad) as string;
                            if (yollar.Any(y => RemediationYardimci.PersistenceValueMatchesThreat(deger, y)))
                            {
                                eslesenler.Add(ad);
                            }
                        }
                    }
                    // Values are collected first and changed only after the key is closed, so no
                    // read handle is held during the change.
                    foreach (var ad in eslesenler)
                    {
                        Etkisizlestir(new KaliciKayit { Tur = KaliciTur.RunDegeri, Kok = kokAdi, AnahtarYolu = anahtarYolu, DegerAdi = ad }, sonuc);
                    }
                }
            }

            // Scheduled tasks whose definition names a threat file are disabled, not deleted.
            string gorevKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
            if (!Directory.Exists(gorevKlasoru))
            {
                return;
            }
            try
            {
                foreach (var dosya in Directory.EnumerateFiles(gorevKlasoru, "*", SearchOption.AllDirectories))
                {
                    string xml;
                    // A task file that cannot be read is skipped.
                    try { xml = File.ReadAllText(dosya); } catch { continue; }
                    if (yollar.Any(y => RemediationYardimci.PersistenceValueMatchesThreat(xml, y)))
                    {
                        // The name is the path relative to the Tasks folder with a leading
                        // separator: "...\Tasks\A\B" gives "\A\B".
                        Etkisizlestir(new KaliciKayit { Tur = KaliciTur.Gorev, GorevAdi = dosya.Substring(gorevKlasoru.Length) }, sonuc);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed enumeration stops the task scan; it is logged as a warning and not
                // added to Hatalar.
                LoggingService.LogWarning("Zamanlanmis gorevler okunamadi: " + ex.Message, nameof(RemediationEngine));
            }
        }

        private static void Etkisizlestir(KaliciKayit kayit, RemediationSonuc sonuc)
        {
            var s = KalicilikTemizleyici.Etkisizlestir(kayit);
            if (s.Basarili)
            {
                sonuc.SilinenKalicilik++;
                sonuc.Basarilar.Add(kayit.Ozet + ": " + s.Mesaj);
            }
            else
            {
                sonuc.Hatalar.Add(kayit.Ozet + ": " + s.Mesaj);
            }
        }

        private static void Karantinaya(string yol, RemediationSonuc sonuc)
        {
            // Nothing under Windows or Program Files is moved by this clean-up.
            if (RemediationYardimci.IsCriticalSystemPath(yol))
            {
                // A skipped critical path counts as an error in the result.
                sonuc.Hatalar.Add(yol + ": kritik sistem yolu, karantinaya alinmadi");
                return;
            }
            var q = QuarantineService.QuarantineFile(yol, yol);
            if (q.Success)
            {
                sonuc.KarantinayaAlinan++;
                sonuc.Basarilar.Add("Karantinaya alindi: " + yol);
            }
            else
            {
                sonuc.Hatalar.Add(yol + ": " + q.ErrorMessage);
            }
        }
    }
}
