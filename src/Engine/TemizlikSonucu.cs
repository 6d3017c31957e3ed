/*
 * Totals from one cleanup run: bytes freed, files deleted and files skipped.
 */
namespace SolleTec.Engine
{
    // Bir temizlik denemesinin sonucu.
    public sealed class TemizlikSonucu
    {
        public long BosaltilanBayt { get; set; }
        public long SilinenDosya { get; set; }
        public long AtlananDosya { get; set; }
    }
}
