using System;
using System.Collections.Generic;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>One telemetry event as SaldiriZinciriMotoru.IslemYap reads it.</summary>
    public sealed class ZincirOlayGirdisi
    {
        public int Pid { get; set; }
        public string SurecAdi { get; set; }
        public int? EbeveynPid { get; set; }
        public DateTime ZamanUtc { get; set; }
        public string Taxonomy { get; set; }
        public string KomutSatiri { get; set; }
        public string KisaDetay { get; set; }
    }

    /// <summary>Stage kinds of a kill chain; Yok means the event is not part of any chain.</summary>
    public enum ZincirAsamaTuru
    {
        Yok,
        SurecBaslangici,
        SupheliCocuk,
        DosyaYazma,
        AgBaglantisi,
        Tespit,
        SavunmaKacirma
    }

    /// <summary>A reported attack chain; SecurityEventFactory.FromAttackChain turns it into one event.</summary>
    public sealed class SaldiriZinciri
    {
        public string ZincirKimligi { get; set; }
        public string KokSurec { get; set; }
        public int KokPid { get; set; }
        public List<ZincirAsamaKaydi> Asamalar { get; set; } = new List<ZincirAsamaKaydi>();
        public bool YuksekRiskliAsamaVar { get; set; }
    }

    /// <summary>One stage of a chain: stage name, UTC time (yyyy-MM-ddTHH:mm:ssZ) and a short detail.</summary>
    public sealed class ZincirAsamaKaydi
    {
        public string Tur { get; set; }
        public string ZamanUtc { get; set; }
        public string Detay { get; set; }
    }
}
