using Newtonsoft.Json;
using SolleTec.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SolleTec.Base
{
    public sealed class TopluDosyaDegisimSonucu
    {
        public int IslenenDosyaSayisi { get; set; }
        public int Yedeklenen { get; set; }
        public int YenidenAdlandirilan { get; set; }
        public int UzantiDegisen { get; set; }
        public int UstuneYazilan { get; set; }
        public List<string> Hatalar { get; } = new List<string>();
    }

    public sealed class TopluDosyaGeriYuklemeSonucu
    {
        public int GeriYuklenen { get; set; }
        public int Temizlenen { get; set; }
        public List<string> Hatalar { get; } = new List<string>();
    }

    /// <summary>
    /// Ransomware simulation for testing the protection layer on a folder the user picks: every
    /// file directly in the folder is backed up, overwritten, renamed and given a new extension,
    /// as ransomware would do. GeriYukleAsync undoes it from the backup.
    /// </summary>
    public static class TopluDosyaDegisimAraci
    {
        private const string YedekKlasorAdi = ".peldano_test_yedek";
        private const string KayitDosyasi = "yedek.json";
        private const string TestUzantisi = ".peldanotest";
        // Only the start of each file is overwritten, as fast ransomware does; large files stay
        // quick to process.
        private const int UstuneYazmaBoyutu = 4096;

        private sealed class YedekKaydi
        {
            public string Orijinal { get; set; }
            public string Yedek { get; set; }
            public string Simdiki { get; set; }
        }

        public static Task<TopluDosyaDegisimSonucu> CalistirAsync(string yol)
        {
            return Task.Run(() =>
            {
                var sonuc = new TopluDosyaDegisimSonucu();
                string yedekKlasoru = Path.Combine(yol, YedekKlasorAdi);
                Directory.CreateDirectory(yedekKlasoru);
                // A second run adds to the backup list of a run not yet undone; files that run
                // already changed are left alone.
                var kayitlar = KayitlariOku(yedekKlasoru) ?? new List<YedekKaydi>();
                var islenmis = new HashSet<string>(kayitlar.Select(k => k.Simdiki), StringComparer.OrdinalIgnoreCase);

                foreach (var dosya in Directory.GetFiles(yol).Where(d => !islenmis.Contains(d)))
                {
                    sonuc.IslenenDosyaSayisi++;
                    var kayit = new YedekKaydi
                    {
                        Orijinal = dosya,
                        Yedek = Path.Combine(yedekKlasoru, Guid.NewGuid().ToString("N")),
                        Simdiki = dosya
                    };
                    try
                    {
                        File.Copy(dosya, kayit.Yedek);
                        kayitlar.Add(kayit);
                        sonuc.Yedeklenen++;
                        // The backup list is written before any change, so an interrupted run can
                        // still be undone.
                        KayitlariYaz(yedekKlasoru, kayitlar);

                        UstuneYaz(dosya);
                        sonuc.UstuneYazilan++;

                        string yeniAd = Path.Combine(yol, Guid.NewGuid().ToString("N") + Path.GetExtension(dosya));
                        File.Move(dosya, yeniAd);
                        kayit.Simdiki = yeniAd;
                        sonuc.YenidenAdlandirilan++;

                        string yeniUzanti = Path.ChangeExtension(yeniAd, TestUzantisi);
                        File.Move(yeniAd, yeniUzanti);
                        kayit.Simdiki = yeniUzanti;
                        sonuc.UzantiDegisen++;
                    }
                    catch (Exception ex)
                    {
                        sonuc.Hatalar.Add(dosya + ": " + ex.Message);
                    }
                }

                KayitlariYaz(yedekKlasoru, kayitlar);
                LoggingService.LogUserAction($"Fidye simulasyonu: {yol} ({sonuc.IslenenDosyaSayisi} dosya, {sonuc.Hatalar.Count} hata)", nameof(TopluDosyaDegisimAraci));
                return sonuc;
            });
        }

        /// <summary>
        /// Throws InvalidOperationException when the folder holds no backup of a run.
        /// </summary>
        public static Task<TopluDosyaGeriYuklemeSonucu> GeriYukleAsync(string yol)
        {
            return Task.Run(() =>
            {
                string yedekKlasoru = Path.Combine(yol, YedekKlasorAdi);
                var kayitlar = KayitlariOku(yedekKlasoru)
                    ?? throw new InvalidOperationException("No simulation backup in " + yol);

                var sonuc = new TopluDosyaGeriYuklemeSonucu();
                foreach (var kayit in kayitlar)
                {
                    try
                    {
                        if (!string.Equals(kayit.Simdiki, kayit.Orijinal, StringComparison.OrdinalIgnoreCase) && File.Exists(kayit.Simdiki))
                        {
                            File.Delete(kayit.Simdiki);
                            sonuc.Temizlenen++;
                        }
                        File.Copy(kayit.Yedek, kayit.Orijinal, true);
                        sonuc.GeriYuklenen++;
                    }
                    catch (Exception ex)
                    {
                        sonuc.Hatalar.Add(kayit.Orijinal + ": " + ex.Message);
                    }
                }

                // The backup is kept when anything failed, so the undo can be tried again.
                if (sonuc.Hatalar.Count == 0)
                {
                    Directory.Delete(yedekKlasoru, true);
                }
                LoggingService.LogUserAction($"Fidye simulasyonu geri alindi: {yol} ({sonuc.GeriYuklenen} dosya, {sonuc.Hatalar.Count} hata)", nameof(TopluDosyaDegisimAraci));
                return sonuc;
            });
        }

        private static void UstuneYaz(string dosya)
        {
            using (var akis = new FileStream(dosya, FileMode.Open, FileAccess.Write))
            {
                var veri = new byte[Math.Min(akis.Length, UstuneYazmaBoyutu)];
                using (var rastgele = RandomNumberGenerator.Create())
                {
                    rastgele.GetBytes(veri);
                }
                akis.Write(veri, 0, veri.Length);
            }
        }

        private static List<YedekKaydi> KayitlariOku(string yedekKlasoru)
        {
            string kayitYolu = Path.Combine(yedekKlasoru, KayitDosyasi);
            return File.Exists(kayitYolu)
                ? JsonConvert.DeserializeObject<List<YedekKaydi>>(File.ReadAllText(kayitYolu))
                : null;
        }

        private static void KayitlariYaz(string yedekKlasoru, List<YedekKaydi> kayitlar)
        {
            File.WriteAllText(Path.Combine(yedekKlasoru, KayitDosyasi), JsonConvert.SerializeObject(kayitlar, Formatting.Indented));
        }
    }
}
