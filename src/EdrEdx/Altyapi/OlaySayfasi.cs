/*
 * Holds one result page: its records, the match count before paging, and the page number and size
 * used.
 */
using System.Collections.Generic;

namespace SolleTec.EdrEdx.Altyapi
{
    public sealed class OlaySayfasi
    {
        public List<OlayKaydi> Kayitlar { get; set; } = new List<OlayKaydi>();
        public int Toplam { get; set; }
        public int Sayfa { get; set; }
        public int SayfaBoyutu { get; set; }
    }
}
