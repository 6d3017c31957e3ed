namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// Local event kinds; the names are stored in OlayKaydi.OlayTuru and mapped to taxonomy keys by
    /// SecurityEventTaxonomy.FromOlayTuru, so they must not be renamed.
    /// </summary>
    public enum OlayTuru
    {
        SurecBasladi,
        SurecBitti,
        DosyaOlustu,
        DosyaDegisti,
        DosyaSilindi,
        DosyaYenidenAdlandirildi,
        AgBaglantisi,
        SistemButunlukIhlali
    }

    /// <summary>Severity words stored in OlayKaydi.Onem; SecurityRiskLevel.FromOnem reads them back.</summary>
    public enum OnemSeviyesi
    {
        Bilgi,
        Dusuk,
        Orta,
        Yuksek
    }

    /// <summary>State of an anomaly rule; persisted by name in anomali_kurallar.json.</summary>
    public enum AnomaliKuralDurumu
    {
        Ogreniyor,
        Aktif,
        Kapali
    }
}
