using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.PeldanoKatman.Cekirdek;
using SolleTec.Services;
using Xunit;

namespace SolleTec.Tests
{
    [Collection("settings")]
    public class EdrTests : EdrOrtami
    {
        /// <summary>
        /// Random pids and addresses keep each test's records apart in the shared singletons.
        /// </summary>
        private static readonly Random Rastgele = new Random();

        [Fact]
        public void CollectedEventsAreFilteredAndSummed()
        {
            // The unique suffix makes the search text and correlation id match only this test's
            // records.
            string iz = Guid.NewGuid().ToString("N");
            var dosya = Ekle(new OlayKaydi { OlayTuru = "DosyaOlustu", Onem = "Dusuk", IliskiKimligi = "vaka-" + iz, Dosya = new DosyaBilgisi { Yol = "/tmp/rapor-" + iz + ".docx" } });
            var ag = Ekle(new OlayKaydi { OlayTuru = "AgBaglantisi", Onem = "Yuksek", Status = "blocked", IliskiKimligi = "vaka-" + iz });
            Ekle(new OlayKaydi { OlayTuru = "SurecBasladi", Onem = "Orta", Surec = new SurecBilgisi { Pid = 42, Ad = "notepad.exe" } });

            Assert.Equal(new[] { dosya.OlayKimligi }, Getir(new OlayFiltre { OlayTuru = "DosyaOlustu" }));
            Assert.Equal(new[] { ag.OlayKimligi }, Getir(new OlayFiltre { Onem = "Yuksek" }));
            Assert.Equal(new[] { dosya.OlayKimligi }, Getir(new OlayFiltre { AramaMetni = "rapor-" + iz }));
            Assert.Equal(2, OlayDeposu.Ornek.IliskiyeGoreGetir("vaka-" + iz).Count);
            var ozet = OlayDeposu.Ornek.BugunkuOzet();
            // Totals for the three records above: three today, one blocked, one critical, no
            // active threat; this relies on the empty store each test gets.
            Assert.Equal(new[] { 3, 1, 1, 0 }, new[] { ozet.BugunToplam, ozet.BugunEngellenen, ozet.BugunKritik, ozet.AktifTehdit });
        }

        [Fact]
        public void ProcessTreeWithSuspiciousChildBecomesOneAttackChain()
        {
            // The Word tree uses pids p and p+1, the explorer tree p+10 and p+11.
            int p = Rastgele.Next(100000, 900000) * 2;
            // Started before the records so it sees them; stopped in finally so it does not run
            // into other tests.
            KorelasyonMotoru.Ornek.Baslat();
            try
            {
                var word = Ekle(Surec(p, "WINWORD.EXE", null, null));
                var ps = Ekle(Surec(p + 1, "powershell.exe", p, "powershell.exe -enc SQBFAFgA"));
                Ekle(new OlayKaydi { OlayTuru = "DosyaOlustu", Surec = new SurecBilgisi { Pid = p + 1 }, Dosya = new DosyaBilgisi { Yol = "/tmp/a.js" } });
                Ekle(new OlayKaydi { Taxonomy = "network.connection", Surec = new SurecBilgisi { Pid = p + 1 } });
                // A tree without a high-risk stage stays a plain set of records.
                Ekle(Surec(p + 10, "explorer.exe", null, null));
                Ekle(Surec(p + 11, "notepad.exe", p + 10, null));
                Ekle(new OlayKaydi { OlayTuru = "DosyaOlustu", Surec = new SurecBilgisi { Pid = p + 11 }, Dosya = new DosyaBilgisi { Yol = "/tmp/b.txt" } });
                Ekle(new OlayKaydi { Taxonomy = "network.connection", Surec = new SurecBilgisi { Pid = p + 11 } });

                Assert.Equal(word.IliskiKimligi, ps.IliskiKimligi);
                var zincirler = OlayDeposu.Ornek.OlaylariGetir(new OlayFiltre { Taxonomy = "attack.chain" }).Kayitlar;
                // Only the Word tree, which has the encoded powershell child, may yield a chain;
                // root_process is expected in lower case.
                var zincir = Assert.Single(zincirler);
                Assert.Equal("winword.exe", zincir.EkAlanlar["root_process"]);
                Assert.Equal("3", zincir.EkAlanlar["chain_stage_count"]);
            }
            finally
            {
                KorelasyonMotoru.Ornek.Durdur();
            }
        }

        [Fact]
        public void LearningRuleTurnsActiveAfterEnoughSightingsAndThenRaisesAnEvent()
        {
            // Default settings: the learning mode is off unless the user turns it on.
            AnomaliKuralMotoru.Ornek.Baslat();
            try
            {
                int pid = Rastgele.Next(100000, 900000);
                Func<OlayKaydi> certutil = () => Surec(pid, "certutil.exe", null, "certutil -urlcache -f http://example.invalid/x.exe");
                // 199 sightings leave AAC-05 learning; the 200th, below, turns it active and
                // raises the event.
                for (int i = 0; i < 199; i++) OlayToplayici.Ornek.GuvenlikOlayiEkle(certutil());
                // Used as a barrier: once this later record is stored, the certutil records queued
                // before it are taken as handled.
                Ekle(new OlayKaydi { OlayTuru = "DosyaOlustu" });
                Assert.Equal(AnomaliKuralDurumu.Ogreniyor, AnomaliKuralMotoru.Ornek.DurumGetir("AAC-05"));
                Assert.Empty(Getir(new OlayFiltre { Taxonomy = "anomaly.detected" }));

                OlayToplayici.Ornek.GuvenlikOlayiEkle(certutil());
                // Polled, since the anomaly event is raised asynchronously.
                Bekle(() => Getir(new OlayFiltre { Taxonomy = "anomaly.detected" }).Count > 0);
                Assert.Equal(AnomaliKuralDurumu.Aktif, AnomaliKuralMotoru.Ornek.DurumGetir("AAC-05"));
                var olay = OlayDeposu.Ornek.OlaylariGetir(new OlayFiltre { Taxonomy = "anomaly.detected" }).Kayitlar.Single();
                Assert.Equal("AAC-05", olay.EkAlanlar["KuralId"]);
            }
            finally
            {
                AnomaliKuralMotoru.Ornek.Durdur();
            }
        }

        [Fact]
        public void ProcessEndsAreNotCountedAsSightings()
        {
            AnomaliKuralMotoru.Ornek.Baslat();
            try
            {
                int pid = Rastgele.Next(100000, 900000);
                // 200 is the count that made AAC-05 active above; process ends must leave AAC-09
                // learning.
                for (int i = 0; i < 200; i++)
                {
                    var bitti = Surec(pid, "schtasks.exe", null, "schtasks /create /tn gorev");
                    bitti.OlayTuru = "SurecBitti";
                    bitti.Taxonomy = "process.ended";
                    OlayToplayici.Ornek.GuvenlikOlayiEkle(bitti);
                }
                Ekle(new OlayKaydi { OlayTuru = "DosyaOlustu" });
                Assert.Equal(AnomaliKuralDurumu.Ogreniyor, AnomaliKuralMotoru.Ornek.DurumGetir("AAC-09"));
            }
            finally
            {
                AnomaliKuralMotoru.Ornek.Durdur();
            }
        }

        [Fact]
        public void RepeatedAcceptsOnALoginPortBecomeBruteForce()
        {
            // Every accepted connection comes from a new client port; the service port stays 3389.
            string ip = "198.51.100." + Rastgele.Next(1, 255);
            // Five accepts from one address: the first four stay plain connections, the fifth is
            // tagged as brute force.
            var kayitlar = Enumerable.Range(0, 5).Select(i => SecurityEventFactory.FromNetwork(new IpcNetworkEvent
            {
                Direction = "accept", LocalPort = 3389, RemoteIp = ip, RemotePort = 50000 + i, Process = "svchost.exe"
            })).ToList();

            Assert.All(kayitlar.Take(4), k => Assert.Equal("network.connection", k.Taxonomy));
            Assert.Equal("network.bruteforce", kayitlar[4].Taxonomy);
        }

        [Fact]
        public void FileBurstPastTheSettingRaisesTheVerdict()
        {
            var motor = new DavranisSkorMotoru();
            // A limit of 10 files per minute; every record carries the current time, so all fall
            // in one minute.
            motor.AyarlariUygula(new UserSettings { PeldanoKatmanEsiklerDakikadaMaksDosya = 10 });
            DavranisSkorSonucu sonuc = null;
            for (int i = 0; i < 9; i++) sonuc = motor.Degerlendir(Dosya("DosyaOlustu", i));
            Assert.Equal(36, sonuc.RiskPuani);
            Assert.False(sonuc.EsikAsildiMi);

            // The tenth file reaches the limit: the score jumps from 36 to 70 and the verdict is
            // Yuksek.
            sonuc = motor.Degerlendir(Dosya("DosyaOlustu", 9));
            Assert.Equal(70, sonuc.RiskPuani);
            Assert.True(sonuc.EsikAsildiMi);
            Assert.Equal("Yuksek", sonuc.Onem);
        }

        [Fact]
        public void LayerFileEventsAndVerdictMeetThePeldanoPageSearch()
        {
            string izlenen = Directory.CreateDirectory(Path.Combine(_klasor, "katman")).FullName;
            // EDR collection is off, so the file events found must come from the layer.
            var ayarlar = Ayarla(s => { s.EdrEdxEtkin = false; s.PeldanoKatmanEtkin = true; s.PeldanoKatmanIzlenenYollar = new[] { izlenen }; });
            OlayToplayici.Ornek.AyarlariUygula(ayarlar);
            PeldanoKatmanYonetici.Ornek.AyarlariUygula(ayarlar);
            try
            {
                for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(izlenen, "belge" + i + ".txt"), "x");
                // Added without the layer's source, so the page's search must not list it.
                var disari = Ekle(new OlayKaydi { OlayTuru = "DosyaOlustu" });

                // The page's own filter: its fixed search text and its type items.
                Func<string, List<string>> sayfa = tur => Getir(new OlayFiltre { OlayTuru = tur, AramaMetni = SecurityEventFactory.KaynakPeldanoKatman, SayfaBoyutu = 1000 });
                // At least twelve file events for the twelve writes, and exactly one ransomware
                // verdict.
                Bekle(() => sayfa("DosyaOlustu").Count >= 12 && sayfa("ransomware.detected").Count == 1);
                Assert.DoesNotContain(disari.OlayKimligi, sayfa("DosyaOlustu"));
            }
            finally
            {
                // Default settings stop the layer watching a folder that Dispose deletes.
                OlayToplayici.Ornek.Durdur();
                PeldanoKatmanYonetici.Ornek.AyarlariUygula(new UserSettings());
            }
        }

        [Fact]
        public void WatchedFileIsBackedUpAndRestored()
        {
            string izlenen = Directory.CreateDirectory(Path.Combine(_klasor, "izlenen")).FullName;
            string yol = Path.Combine(izlenen, "belge.txt");
            File.WriteAllText(yol, "ilk");
            PeldanoKatmanYonetici.Ornek.AyarlariUygula(Ayarla(s => { s.PeldanoKatmanEtkin = true; s.PeldanoKatmanIzlenenYollar = new[] { izlenen }; }));
            try
            {
                Ekle(new OlayKaydi { OlayTuru = "DosyaOlustu", Dosya = new DosyaBilgisi { Yol = yol } });
                // The store takes the next record only after the backup of this one has run.
                Ekle(new OlayKaydi { OlayTuru = "SurecBitti" });
                // Overwritten after the backup, so restoring must bring back "ilk".
                File.WriteAllText(yol, "sifreli");

                // Returns the number of files restored.
                Assert.Equal(1, PeldanoKatmanYonetici.Ornek.GeriYukleToplu(new[] { yol }, "vaka", out var hatalar));
                Assert.Empty(hatalar);
                Assert.Equal("ilk", File.ReadAllText(yol));
            }
            finally
            {
                PeldanoKatmanYonetici.Ornek.AyarlariUygula(new UserSettings());
            }
        }
    }

    /// <summary>
    /// The EDR layer through its singletons: the settings file and the program data folder (the
    /// anomaly rule state, the versioned cache) are set aside, and the event store sits in a
    /// temporary folder named by EdrEdxOlayDeposuYolu.
    /// </summary>
    public abstract class EdrOrtami : IDisposable
    {
        private readonly TestEnvironment _ortam = new TestEnvironment();
        private readonly DataFolder _veri = new DataFolder();
        protected readonly string _klasor = Path.Combine(Path.GetTempPath(), "solletec-edr-" + Guid.NewGuid().ToString("N"));

        protected EdrOrtami()
        {
            // Points the store at _klasor before any test record, so each test starts with an
            // empty store.
            Ayarla(s => { });
        }

        public void Dispose()
        {
            _ortam.Dispose();
            _veri.Dispose();
            if (Directory.Exists(_klasor)) Directory.Delete(_klasor, true);
        }

        protected UserSettings Ayarla(Action<UserSettings> degisiklik)
        {
            // Every save keeps the store in _klasor, whatever the test changes.
            var s = new UserSettings { EdrEdxOlayDeposuYolu = _klasor };
            degisiklik(s);
            SettingsManager.Save(s);
            OlayDeposu.Ornek.AyarlariUygula(s);
            return s;
        }

        protected static OlayKaydi Surec(int pid, string ad, int? ebeveyn, string komut)
        {
            var k = new OlayKaydi { OlayTuru = "SurecBasladi", Surec = new SurecBilgisi { Pid = pid, Ad = ad, EbeveynPid = ebeveyn } };
            if (komut != null) k.EkAlanlar["KomutSatiri"] = komut;
            return k;
        }

        protected static OlayKaydi Dosya(string tur, int i)
        {
            return new OlayKaydi { OlayTuru = tur, Zaman = DateTime.UtcNow, Dosya = new DosyaBilgisi { Yol = "/tmp/f" + i } };
        }

        /// <summary>Queues the record through the collector and waits until the store holds it.</summary>
        protected static OlayKaydi Ekle(OlayKaydi kayit)
        {
            // The unique "iz" lets the search find exactly this record; waiting for a count of 1
            // also fails on a duplicate.
            string iz = Guid.NewGuid().ToString("N");
            kayit.EkAlanlar["iz"] = iz;
            OlayToplayici.Ornek.GuvenlikOlayiEkle(kayit);
            Bekle(() => Getir(new OlayFiltre { AramaMetni = iz }).Count == 1);
            return kayit;
        }

        protected static List<string> Getir(OlayFiltre filtre)
        {
            return OlayDeposu.Ornek.OlaylariGetir(filtre).Kayitlar.Select(k => k.OlayKimligi).ToList();
        }

        protected static void Bekle(Func<bool> kosul)
        {
            // Up to 400 × 50 ms = 20 s; the condition is checked once more, so it may still pass
            // at the end.
            for (int i = 0; i < 400 && !kosul(); i++) Thread.Sleep(50);
            Assert.True(kosul());
        }
    }
}
