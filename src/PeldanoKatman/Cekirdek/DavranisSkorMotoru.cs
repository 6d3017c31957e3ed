/*
 * Scores recent activity for ransomware-like behaviour. Each event is mapped to a fixed weight and
 * stored as a trace, and the weights of all traces from the last 60 seconds are summed into a risk
 * score. Burst bonuses are added when the file or rename counts in that window reach configurable
 * thresholds, and the total is bucketed into low, medium or high. AyarlariUygula can change those
 * thresholds at any time. Degerlendir reads and writes the shared trace list only under the lock,
 * so concurrent callers see a consistent window.
 */
using System;
using System.Collections.Generic;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;

namespace SolleTec.PeldanoKatman.Cekirdek
{
    /// <summary>
    /// Result of one Degerlendir call; the counts and file list describe the whole 60-second
    /// window, not just the evaluated event.
    /// </summary>
    public sealed class DavranisSkorSonucu
    {
        public int RiskPuani { get; set; }
        public bool EsikAsildiMi { get; set; }
        public string Onem { get; set; }
        public int ToplamDosyaOlayi { get; set; }
        public int YenidenAdlandirmaSayisi { get; set; }
        public double? OrtalamaEntropi { get; set; }
        /// <summary>
        /// Holds at most 50 distinct paths, compared case-insensitively, in the order their traces
        /// appear in the window.
        /// </summary>
        public List<string> EtkilenenDosyalar { get; set; } = new List<string>();
    }

    /// <summary>
    /// Son 60 saniyelik davranis agırlıklarından bir "risk puani" hesaplar.
    /// </summary>
    public sealed class DavranisSkorMotoru
    {
        private readonly object _kilit = new object();
        /// <summary>
        /// Traces are kept in arrival order, oldest first, and pruning removes entries only from
        /// the front.
        /// </summary>
        private readonly LinkedList<SkorIz> _izler = new LinkedList<SkorIz>();

        /// <summary>
        /// A score of 70 or more sets EsikAsildiMi and high severity; 40 to 69 is medium, and
        /// anything below 40 is low.
        /// </summary>
        private const int EsikYuksek = 70;
        private const int EsikOrta = 40;
        private const int MaksIz = 512;
        private const int MaksEtkilenenDosya = 50;
        private const int AgirlikGolgeKopyaSilme = 50;
        private const int AgirlikSupheliKomut = 20;
        private const int AgirlikYenidenAdlandirma = 15;
        private const int AgirlikDosyaDegisti = 10;
        private const int AgirlikDosyaSilindi = 8;
        private const int AgirlikDosyaOlustu = 4;
        private const int BurstBonusDosyaSayisi = 30;
        private const int BurstBonusAdlandirma = 25;

        private static readonly TimeSpan Pencere = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The defaults are 120 file events and 30 renames per window; AyarlariUygula clamps them
        /// to at least 10 and 5.
        /// </summary>
        private int _maksDosyaEsik = 120;
        private int _adlandirmaPatlamasiEsik = 30;

        public void AyarlariUygula(UserSettings ayarlar)
        {
            if (ayarlar == null) return;
            _maksDosyaEsik = Math.Max(10, ayarlar.PeldanoKatmanEsiklerDakikadaMaksDosya);
            _adlandirmaPatlamasiEsik = Math.Max(5, ayarlar.PeldanoKatmanEsiklerYenidenAdlandirmaPatlamasi);
        }

        /// <summary>
        /// Returns null for a null record, for any type other than the four file types and process
        /// start, and for process starts that are neither shadow copy deletion nor shell commands;
        /// such events leave the trace list unchanged.
        /// </summary>
        public DavranisSkorSonucu Degerlendir(OlayKaydi kayit)
        {
            if (kayit == null) return null;

            int agirlik;
            bool dosyaOlayi = true;
            bool adlandirma = false;

            if (string.Equals(kayit.OlayTuru, OlayTuru.DosyaDegisti.ToString(), StringComparison.Ordinal))
                agirlik = AgirlikDosyaDegisti;
            else if (string.Equals(kayit.OlayTuru, OlayTuru.DosyaYenidenAdlandirildi.ToString(), StringComparison.Ordinal))
            {
                agirlik = AgirlikYenidenAdlandirma;
                adlandirma = true;
            }
            else if (string.Equals(kayit.OlayTuru, OlayTuru.DosyaSilindi.ToString(), StringComparison.Ordinal))
                agirlik = AgirlikDosyaSilindi;
            else if (string.Equals(kayit.OlayTuru, OlayTuru.DosyaOlustu.ToString(), StringComparison.Ordinal))
                agirlik = AgirlikDosyaOlustu;
            else if (string.Equals(kayit.OlayTuru, OlayTuru.SurecBasladi.ToString(), StringComparison.Ordinal))
            {
                dosyaOlayi = false;
                string komut = null;
                if (kayit.EkAlanlar != null) kayit.EkAlanlar.TryGetValue("KomutSatiri", out komut);
                // Shadow copy deletion weighs 50, so together with one shell command (20) it
                // already reaches the high threshold of 70.
                if (SaldiriZinciriMotoru.ShadowCopySilmeKomutuMu(komut))
                    agirlik = AgirlikGolgeKopyaSilme;
                else
                {
                    string kabuk;
                    bool kabukMu = kayit.EkAlanlar != null && kayit.EkAlanlar.TryGetValue("KomutKabugu", out kabuk) &&
                                   string.Equals(kabuk, "true", StringComparison.OrdinalIgnoreCase);
                    if (!kabukMu) return null;
                    agirlik = AgirlikSupheliKomut;
                }
            }
            else return null;

            // A missing timestamp falls back to the current UTC time, so every trace can be
            // compared against the window in UTC.
            DateTime zaman = kayit.Zaman == default(DateTime) ? DateTime.UtcNow : kayit.Zaman.ToUniversalTime();
            string yol = kayit.Dosya != null ? kayit.Dosya.Yol : null;

            lock (_kilit)
            {
                _izler.AddLast(new SkorIz { Zaman = zaman, Agirlik = agirlik, DosyaOlayi = dosyaOlayi, Adlandirma = adlandirma, Yol = yol });

                while (_izler.Count > MaksIz) _izler.RemoveFirst();
                // The window ends at this event's time; age pruning stops at the first trace that
                // is inside it.
                DateTime sinir = zaman - Pencere;
                while (_izler.First != null && _izler.First.Value.Zaman < sinir) _izler.RemoveFirst();

                int toplam = 0;
                int dosyaSayisi = 0;
                int adlandirmaSayisi = 0;
                var dosyaListesi = new List<string>();
                var gorulenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (SkorIz iz in _izler)
                {
                    toplam += iz.Agirlik;
                    if (iz.DosyaOlayi)
                    {
                        dosyaSayisi++;
                        if (iz.Adlandirma) adlandirmaSayisi++;
                        // Paths beyond the 50-entry list are not listed, but they are still
                        // counted in dosyaSayisi.
                        if (!string.IsNullOrWhiteSpace(iz.Yol) && dosyaListesi.Count < MaksEtkilenenDosya && gorulenler.Add(iz.Yol))
                            dosyaListesi.Add(iz.Yol);
                    }
                }

                // Example: 10 file creations weigh 40 (medium); with the file threshold at its
                // minimum of 10, the 30 bonus lifts the score to 70 (high).
                if (dosyaSayisi >= _maksDosyaEsik) toplam += BurstBonusDosyaSayisi;
                if (adlandirmaSayisi >= _adlandirmaPatlamasiEsik) toplam += BurstBonusAdlandirma;

                // Onem and EsikAsildiMi share the 70 cut-off, so EsikAsildiMi is true exactly when
                // Onem is high.
                return new DavranisSkorSonucu
                {
                    RiskPuani = toplam,
                    EsikAsildiMi = toplam >= EsikYuksek,
                    Onem = toplam >= EsikYuksek ? OnemSeviyesi.Yuksek.ToString()
                         : toplam >= EsikOrta ? OnemSeviyesi.Orta.ToString()
                         : OnemSeviyesi.Dusuk.ToString(),
                    ToplamDosyaOlayi = dosyaSayisi,
                    YenidenAdlandirmaSayisi = adlandirmaSayisi,
                    OrtalamaEntropi = null,
                    EtkilenenDosyalar = dosyaListesi
                };
            }
        }

        private sealed class SkorIz
        {
            public DateTime Zaman { get; set; }
            public int Agirlik { get; set; }
            public bool DosyaOlayi { get; set; }
            public bool Adlandirma { get; set; }
            public string Yol { get; set; }
        }
    }
}
