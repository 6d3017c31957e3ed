namespace SolleTec.Engine
{
    /// <summary>How serious a finding is; the quick scan leaves Notu findings out.</summary>
    public enum BulguSeviye
    {
        Notu,
        Bilgi,
        Uyari,
        Yuksek
    }

    /// <summary>Salt-okunur sistem denetimi bulgusu.</summary>
    public sealed class GelistiriciBulgu
    {
        /// <summary>
        /// The system area the finding concerns.
        /// </summary>
        public string Yuzey { get; set; }
        public string Baslik { get; set; }
        public string Ayrinti { get; set; }
        public string Yol { get; set; }
        /// <summary>
        /// How serious the finding is; the record is read-only data.
        /// </summary>
        public BulguSeviye Seviye { get; set; }
    }
}
