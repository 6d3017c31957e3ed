/*
 * Removes a persistence entry found by the scan. A Run value is first saved to a JSON backup file
 * and then deleted; a scheduled task is disabled through schtasks, not deleted. Etkisizlestir
 * picks the path from KaliciKayit.Tur, and it logs any exception and returns it as a failed Sonuc.
 * GeriYukle reads a backup written by RunDegeriSil and recreates the value with its saved kind, so
 * a removal can be reversed while its backup file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace SolleTec.Engine
{
    /// <summary>
    /// Kalıcılık (persistence) etkisizleştirme: Run/RunOnce değeri siler (önce yedekler),
    /// zamanlanmış görevi devre dışı bırakır (silmez).
    /// </summary>
    public static class KalicilikTemizleyici
    {
        /// <summary>
        /// Backup file layout; Tur holds the RegistryValueKind name so GeriYukle can parse it back.
        /// </summary>
        private sealed class RunYedegi
        {
            public string Kok { get; set; }
            public string AnahtarYolu { get; set; }
            public string DegerAdi { get; set; }
            public string Deger { get; set; }
            public string Tur { get; set; }
            public DateTime Zaman { get; set; }
        }

        public static string YedekDizini =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peldano", "kalicilik_yedek");

        /// <summary>Etkisizleştirme sonucu: başarı, kullanıcıya gösterilebilir kısa bilgi ve varsa yedek dosyası.</summary>
        public sealed class Sonuc { public bool Basarili { get; set; } public string Mesaj { get; set; } public string YedekDosyasi { get; set; } }

        public static Sonuc Etkisizlestir(KaliciKayit kayit)
        {
            // A null record, which scan sources without a KaliciKayit produce, returns a failure
            // without touching anything.
            if (kayit == null) return new Sonuc { Mesaj = "kayit yok" };
            try
            {
                // Every type other than Gorev takes the Run-value path.
                if (kayit.Tur == KaliciTur.Gorev) return GorevDevreDisi(kayit);
                return RunDegeriSil(kayit);
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError($"Kalicilik etkisizlestirilemedi: {kayit.Ozet}", nameof(KalicilikTemizleyici), ex);
                return new Sonuc { Mesaj = ex.Message };
            }
        }

        /// <summary>
        /// Any name other than HKLM, including null, maps to HKCU.
        /// </summary>
        private static Microsoft.Win32.RegistryKey Kok(string ad)
            => string.Equals(ad, "HKLM", StringComparison.OrdinalIgnoreCase)
                ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;

        private static Sonuc RunDegeriSil(KaliciKayit kayit)
        {
            using (var anahtar = Kok(kayit.Kok).OpenSubKey(kayit.AnahtarYolu, writable: true))
            {
                if (anahtar == null) return new Sonuc { Mesaj = "anahtar bulunamadi" };
                // Read without expansion, so %APPDATA%\x.exe is backed up as written, not as the
                // expanded path.
                var deger = anahtar.GetValue(kayit.DegerAdi, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // An already missing value counts as success, so running this twice on one entry
                // reports success both times.
                if (deger == null) return new Sonuc { Basarili = true, Mesaj = "deger zaten yok" };
                // The value kind is saved so an expandable string comes back expandable.
                var tur = anahtar.GetValueKind(kayit.DegerAdi);

                Directory.CreateDirectory(YedekDizini);
                var yedek = Path.Combine(YedekDizini, $"run-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
                var yedekNesnesi = new RunYedegi
                {
                    Kok = kayit.Kok, AnahtarYolu = kayit.AnahtarYolu, DegerAdi = kayit.DegerAdi,
                    Deger = deger.ToString(), Tur = tur.ToString(), Zaman = DateTime.Now
                };
                // The backup is written before the delete; if writing throws, the value stays in
                // place and Etkisizlestir reports the error.
                File.WriteAllText(yedek, JsonConvert.SerializeObject(yedekNesnesi, Formatting.Indented));

                anahtar.DeleteValue(kayit.DegerAdi, throwOnMissingValue: false);
                Services.LoggingService.LogUserAction(
                    $"Kalicilik kaldirildi (yedek {yedek}): {kayit.Ozet}", nameof(KalicilikTemizleyici));
                return new Sonuc { Basarili = true, Mesaj = "Run degeri kaldirildi", YedekDosyasi = yedek };
            }
        }

        /// <summary>Schtasks ile tek görevi devre dışı bırakır (/Change /DISABLE).</summary>
        private static Sonuc GorevDevreDisi(KaliciKayit kayit)
        {
            var ad = kayit.GorevAdi ?? string.Empty;
            // Empty names and names containing a double quote are refused, because the name is
            // placed inside quotes on the schtasks command line.
            if (ad.Length == 0 || ad.IndexOf('"') >= 0) return new Sonuc { Mesaj = "gecersiz gorev adi" };
            var psi = new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"),
                $"/Change /TN \"{ad}\" /DISABLE")
            { CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Only stderr is read; its trimmed text becomes the failure message.
                var hata = p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
                // A process still running after 15 seconds counts as a failure.
                var basarili = p.HasExited && p.ExitCode == 0;
                Services.LoggingService.LogUserAction(
                    $"Gorev devre disi ({(basarili ? "OK" : hata.Trim())}): {ad}", nameof(KalicilikTemizleyici));
                return new Sonuc { Basarili = basarili, Mesaj = basarili ? "gorev devre disi birakildi" : hata.Trim() };
            }
        }

        public static bool GeriYukle(string yedekDosyasi)
        {
            try
            {
                var yedek = JsonConvert.DeserializeObject<RunYedegi>(File.ReadAllText(yedekDosyasi));
                if (yedek == null || string.IsNullOrEmpty(yedek.DegerAdi)) return false;
                // CreateSubKey also recreates the key if it was removed after the backup.
                using (var anahtar = Kok(yedek.Kok).CreateSubKey(yedek.AnahtarYolu, true))
                {
                    // An unrecognised kind name falls back to String.
                    var tur = Enum.TryParse(yedek.Tur, out RegistryValueKind t) ? t : RegistryValueKind.String;
                    anahtar.SetValue(yedek.DegerAdi, yedek.Deger, tur);
                }
                Services.LoggingService.LogUserAction(
                    $"Kalicilik geri yuklendi: {yedek.Kok}\\{yedek.AnahtarYolu} : {yedek.DegerAdi}",
                    nameof(KalicilikTemizleyici));
                return true;
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Kalicilik geri yuklenemedi", nameof(KalicilikTemizleyici), ex);
                // Any failure, including a missing or unreadable backup file, is logged and
                // returns false.
                return false;
            }
        }
    }
}
