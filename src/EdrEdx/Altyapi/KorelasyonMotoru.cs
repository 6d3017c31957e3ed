using System;
using System.Collections.Generic;
using System.Linq;
using SolleTec.Base;
using SolleTec.Services;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// Process-wide correlation engine. OlayToplayici hands it every record before queueing: the
    /// record gets the correlation id of its process, its parent process or the file's creation
    /// event, and goes through the attack-chain engine; a chain that closes is queued as an
    /// attack.chain security event.
    /// </summary>
    public sealed class KorelasyonMotoru
    {
        public static KorelasyonMotoru Ornek { get; } = new KorelasyonMotoru();

        /// <summary>How far back the store is searched for a related record.</summary>
        private static readonly TimeSpan Pencere = TimeSpan.FromMinutes(10);

        private readonly SaldiriZinciriMotoru _zincirMotoru = new SaldiriZinciriMotoru();
        private volatile bool _calisiyor;

        private KorelasyonMotoru() { }

        public void Baslat()
        {
            _calisiyor = true;
        }

        public void Durdur()
        {
            _calisiyor = false;
        }

        /// <summary>The engine runs while the EDR layer or PeldanoKatman is enabled.</summary>
        public void AyarlariUygula(UserSettings ayarlar)
        {
            _calisiyor = ayarlar != null && (ayarlar.EdrEdxEtkin || ayarlar.PeldanoKatmanEtkin);
        }

        public void IliskiAta(OlayKaydi kayit)
        {
            if (!_calisiyor || kayit == null) return;
            try
            {
                // A record that opens no known case starts its own, named after its own id.
                if (string.IsNullOrWhiteSpace(kayit.IliskiKimligi))
                    kayit.IliskiKimligi = IliskiBul(kayit) ?? kayit.OlayKimligi;

                string komutSatiri = null;
                kayit.EkAlanlar?.TryGetValue("KomutSatiri", out komutSatiri);
                SaldiriZinciri zincir = _zincirMotoru.IslemYap(new ZincirOlayGirdisi
                {
                    Pid = kayit.Surec?.Pid ?? 0,
                    SurecAdi = kayit.Surec?.Ad,
                    EbeveynPid = kayit.Surec?.EbeveynPid,
                    ZamanUtc = kayit.Zaman,
                    Taxonomy = kayit.Taxonomy,
                    KomutSatiri = komutSatiri,
                    KisaDetay = kayit.Dosya?.Yol ?? komutSatiri
                });
                if (zincir != null)
                    OlayToplayici.Ornek.GuvenlikOlayiEkle(SecurityEventFactory.FromAttackChain(zincir));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Olay korelasyonu basarisiz", nameof(KorelasyonMotoru), ex);
            }
        }

        private static string IliskiBul(OlayKaydi kayit)
        {
            var esik = DateTime.UtcNow - Pencere;
            // The process's own earlier records come first, then those of its parent.
            foreach (int pid in new[] { kayit.Surec?.Pid ?? 0, kayit.Surec?.EbeveynPid ?? 0 })
            {
                string kimlik = SonIliski(OlayDeposu.Ornek.PidGoreGetir(pid, Pencere));
                if (kimlik != null) return kimlik;
            }

            // A file that changes, moves or goes away joins the case that created it.
            string yol = kayit.Dosya?.Yol;
            if (string.IsNullOrWhiteSpace(yol) || kayit.OlayTuru == OlayTuru.DosyaOlustu.ToString()) return null;
            return SonIliski(OlayDeposu.Ornek.DosyaOlusturmaGetir(null, esik)
                .Where(o => string.Equals(o.Dosya?.Yol, yol, StringComparison.OrdinalIgnoreCase)));
        }

        private static string SonIliski(IEnumerable<OlayKaydi> olaylar)
        {
            return olaylar.Where(o => !string.IsNullOrWhiteSpace(o.IliskiKimligi))
                .OrderByDescending(o => o.Zaman)
                .Select(o => o.IliskiKimligi)
                .FirstOrDefault();
        }
    }
}
