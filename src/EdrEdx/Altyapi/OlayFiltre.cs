using System;

namespace SolleTec.EdrEdx.Altyapi
{
    public sealed class OlayFiltre
    {
        public DateTime? Baslangic { get; set; }
        public DateTime? Bitis { get; set; }
        public string Onem { get; set; }
        public string OlayTuru { get; set; }
        public string AramaMetni { get; set; }
        public string IliskiKimligi { get; set; }
        /// <summary>"process.start" veya "process" — son nokta = alt-kategori.</summary>
        public string Taxonomy { get; set; }
        /// <summary>"detected" | "blocked" | "quarantined" | ... — SecurityEventStatus sabitleri.</summary>
        public string Status { get; set; }
        /// <summary>"info" | "low" | "medium" | "high" | "critical".</summary>
        public string Risk { get; set; }
        public int Sayfa { get; set; } = 1;
        /// <summary>
        /// The default page size matches the 200 fallback used in OlaylariGetir and Filtrele.
        /// </summary>
        public int SayfaBoyutu { get; set; } = 200;
    }
}
