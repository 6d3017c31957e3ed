namespace SolleTec.Engine
{
    /// Taranacak bir hedef ve kökeni.
    public sealed class TaramaHedefi
    {
        public string Yol { get; set; }
        public TaramaAsamasi Asama { get; set; }

        /// Hedefin kökenini anlatan metin.
        public string? Kaynak { get; set; }

        /// Varsa, hedefe bağlı kalıcılık kaydı.
        public KaliciKayit? Kayit { get; set; }
    }

    /// The quick-scan stage that found the target.
    public enum TaramaAsamasi
    {
        CalisanSurec,
        Kalicilik,
        RiskliKonum,
        Bellek
    }

    /// The kind of persistence entry.
    public enum KaliciTur
    {
        RunDegeri,
        Gorev
    }

    /// Kalıcılık kaydı — kayıt defteri değeri ya da zamanlanmış görev.
    public sealed class KaliciKayit
    {
        /// <summary>
        /// The type decides which of the following fields apply: the task name for tasks, and the
        /// root, key path and value name for the others.
        /// </summary>
        public KaliciTur Tur { get; set; }
        public string? Kok { get; set; }
        public string? AnahtarYolu { get; set; }
        public string? DegerAdi { get; set; }
        public string? GorevAdi { get; set; }

        /// Öğeler sayfasında gösterilen bilgi satırı.
        public string Ozet =>
            Tur == KaliciTur.Gorev
                ? $"Görev {GorevAdi}"
                : $"{Kok}\\{AnahtarYolu} : {DegerAdi}";
    }
}
