/*
 * Runs the behaviour-scoring layer as one shared instance. Settings either switch it off or put it
 * in an active mode, and an active mode subscribes it once to the global event collector. Each
 * collected file event is passed to _onbellek.Yedekle, and then every event goes to the score
 * engine. When the engine reports the high threshold, an alert is raised at most once per two
 * minutes. The alert is logged, pushed to BildirimYayinda subscribers and added to the collector
 * as a new security event. Durdur only unsubscribes and leaves _mod as it was.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.PeldanoKatman.Cekirdek
{
    public sealed class PeldanoKatmanBildirim
    {
        public DateTime Zaman { get; set; }
        public string Baslik { get; set; }
        public string Mesaj { get; set; }
        public string IliskiKimligi { get; set; }
        public string Onem { get; set; }
    }

    public sealed class PeldanoKatmanYonetici
    {
        public static PeldanoKatmanYonetici Ornek { get; } = new PeldanoKatmanYonetici();

        private readonly object _kilit = new object();
        private readonly SurumluOnbellek _onbellek = new SurumluOnbellek();
        private readonly DavranisSkorMotoru _skorMotoru = new DavranisSkorMotoru();

        /// <summary>
        /// Guarded by _kilit, so repeated AboneOl or AbonelikKaldir calls never attach or detach
        /// the handler twice.
        /// </summary>
        private bool _abonelikVar;
        private PeldanoKatmanModu _mod = PeldanoKatmanModu.Kapali;
        /// <summary>
        /// UTC time of the last alert; MinValue lets the first threshold crossing alert at once.
        /// </summary>
        private DateTime _sonSkorUyarisi = DateTime.MinValue;

        private static readonly TimeSpan SkorUyariBeklemesi = TimeSpan.FromMinutes(2);

        public event EventHandler<PeldanoKatmanBildirim> BildirimYayinda;

        private PeldanoKatmanYonetici() { }

        public PeldanoKatmanModu Mod { get { return _mod; } }

        public int GeriYukleToplu(IEnumerable<string> dosyalar, string iliskiKimligi, out List<string> hatalar)
        {
            return _onbellek.GeriYukleToplu(dosyalar, iliskiKimligi, out hatalar);
        }

        public void Baslat()
        {
            AyarlariUygula(SettingsManager.Load());
        }

        public void Durdur()
        {
            AbonelikKaldir();
        }

        /// <summary>
        /// Null settings or a disabled flag force Kapali, which unsubscribes, and any other mode
        /// subscribes. The engine and cache get the new settings before any new subscription is
        /// made.
        /// </summary>
        public void AyarlariUygula(UserSettings ayarlar)
        {
            bool etkin = ayarlar != null && ayarlar.PeldanoKatmanEtkin;
            PeldanoKatmanModu mod = ayarlar != null ? ayarlar.PeldanoKatmanMod : PeldanoKatmanModu.SadeceIzleme;

            _mod = etkin ? mod : PeldanoKatmanModu.Kapali;
            _skorMotoru.AyarlariUygula(ayarlar);
            _onbellek.AyarlariUygula(ayarlar);

            if (_mod == PeldanoKatmanModu.Kapali)
                AbonelikKaldir();
            else
                AboneOl();
        }

        private void AboneOl()
        {
            lock (_kilit)
            {
                if (_abonelikVar) return;
                OlayToplayici.Ornek.OlayYayinda += OlayToplayici_OlayYayinda;
                _abonelikVar = true;
            }
        }

        private void AbonelikKaldir()
        {
            lock (_kilit)
            {
                if (!_abonelikVar) return;
                OlayToplayici.Ornek.OlayYayinda -= OlayToplayici_OlayYayinda;
                _abonelikVar = false;
            }
        }

        private void OlayToplayici_OlayYayinda(object sender, OlayKaydi kayit)
        {
            // Events delivered after the mode turns Kapali are ignored even while the handler is
            // still attached.
            if (kayit == null || _mod == PeldanoKatmanModu.Kapali)
                return;

            // Önbelleği besle: dosya olaylarını yedekle
            if (DosyaOlayiMi(kayit))
                _onbellek.Yedekle(kayit, string.Empty);

            // A scoring failure is logged at debug level and leaves sonuc null, so it raises no
            // alert; the file backup above has already been made by then.
            DavranisSkorSonucu sonuc = null;
            try
            {
                sonuc = _skorMotoru.Degerlendir(kayit);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Davranis skoru hesaplanamadi: " + ex.Message, nameof(PeldanoKatmanYonetici));
            }

            if (sonuc == null || !sonuc.EsikAsildiMi)
                return;

            DateTime simdi = DateTime.UtcNow;
            // Crossings within two minutes of the last alert are dropped rather than queued; for
            // example, an alert at 0:00 suppresses every crossing until 2:00.
            if (simdi - _sonSkorUyarisi < SkorUyariBeklemesi) return;
            _sonSkorUyarisi = simdi;

            SkorEsigiAsildi(sonuc, simdi);
        }

        private void SkorEsigiAsildi(DavranisSkorSonucu sonuc, DateTime simdi)
        {
            // The figures are window totals from the engine; for example, five renames give a
            // score of 75 with 5 file events and 5 renames.
            string mesaj = string.Format("Davranis skoru esigi asildi: {0} ", sonuc.RiskPuani) +
                           string.Format("(son 60sn: {0} dosya olayi, {1} yeniden adlandirma)", sonuc.ToplamDosyaOlayi, sonuc.YenidenAdlandirmaSayisi);

            LoggingService.LogWarning(mesaj, nameof(PeldanoKatmanYonetici));

            // A throwing subscriber is only logged, and the security event below is still
            // recorded.
            try
            {
                BildirimYayinda?.Invoke(this, new PeldanoKatmanBildirim
                {
                    Zaman = simdi,
                    Baslik = Localizer.Get("SecurityEvent_RansomwareDetected_Title"),
                    Mesaj = mesaj,
                    Onem = sonuc.Onem,
                    IliskiKimligi = string.Empty
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Bildirim abonesi hatasi: " + ex.Message, nameof(PeldanoKatmanYonetici));
            }

            // The record is always typed high severity and ransomware.detected with ATT&CK
            // technique T1486; sonuc.Onem reaches only the notification.
            var kayit = new OlayKaydi
            {
                OlayKimligi = Guid.NewGuid().ToString("N"),
                Zaman = simdi,
                OlayTuru = "ransomware.detected",
                Onem = OnemSeviyesi.Yuksek.ToString(),
                Taxonomy = "ransomware.detected",
                Status = "detected",
                Risk = "high",
                Mitre = "T1486",
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName
            };
            kayit.EkAlanlar[SecurityEventFactory.KaynakAnahtari] = SecurityEventFactory.KaynakPeldanoKatman + "Skor";
            // Numbers are formatted in the invariant culture, so these extra fields read the same
            // on any locale.
            kayit.EkAlanlar["davranis_skoru"] = sonuc.RiskPuani.ToString(System.Globalization.CultureInfo.InvariantCulture);
            kayit.EkAlanlar["dosya_olayi_60sn"] = sonuc.ToplamDosyaOlayi.ToString(System.Globalization.CultureInfo.InvariantCulture);
            kayit.EkAlanlar["yeniden_adlandirma_60sn"] = sonuc.YenidenAdlandirmaSayisi.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // At most the first five listed paths are joined with "; ".
            if (sonuc.EtkilenenDosyalar != null && sonuc.EtkilenenDosyalar.Count > 0)
                kayit.EkAlanlar["ornek_dosyalar"] = string.Join("; ", sonuc.EtkilenenDosyalar.Take(5));

            OlayToplayici.Ornek.GuvenlikOlayiEkle(kayit);
        }

        /// <summary>
        /// Matches the same four file event types the score engine weighs, using exact,
        /// case-sensitive string equality.
        /// </summary>
        private static bool DosyaOlayiMi(OlayKaydi kayit)
        {
            return kayit.OlayTuru == OlayTuru.DosyaOlustu.ToString() ||
                   kayit.OlayTuru == OlayTuru.DosyaDegisti.ToString() ||
                   kayit.OlayTuru == OlayTuru.DosyaSilindi.ToString() ||
                   kayit.OlayTuru == OlayTuru.DosyaYenidenAdlandirildi.ToString();
        }
    }
}
