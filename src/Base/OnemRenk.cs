using System;
using System.Linq;
using System.Windows.Media;

namespace SolleTec.Base
{
    /// <summary>
    /// Severity colours of the event lists. A source is a raw severity (Bilgi/Dusuk/Orta/Yuksek/Kritik)
    /// or a risk label; the most severe level that any source names decides the colour.
    /// </summary>
    public static class OnemRenk
    {
        private static readonly (string[] Adlar, Color Renk)[] Dereceler =
        {
            (new[] { "Kritik", "Critical" }, Color.FromRgb(0xDC, 0x26, 0x26)),
            (new[] { "Yuksek", "Yüksek", "High" }, Color.FromRgb(0xF9, 0x73, 0x16)),
            (new[] { "Orta", "Medium" }, Color.FromRgb(0xFB, 0xB0, 0x1C)),
            (new[] { "Dusuk", "Düşük", "Low" }, Color.FromRgb(0x22, 0xC5, 0x5E)),
            (new[] { "Bilgi", "Info" }, Color.FromRgb(0x38, 0xBD, 0xF8))
        };

        // Unknown or empty severities are shown in neutral grey.
        private static readonly Color Bilinmeyen = Color.FromRgb(0x94, 0xA3, 0xB8);

        public static Color Renk(params string[] kaynaklar)
        {
            var adlar = (kaynaklar ?? Array.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .ToList();
            foreach (var derece in Dereceler)
            {
                if (adlar.Any(a => derece.Adlar.Any(d => string.Equals(a, d, StringComparison.OrdinalIgnoreCase))))
                {
                    return derece.Renk;
                }
            }
            return Bilinmeyen;
        }

        public static Brush Firca(Color renk)
        {
            var firca = new SolidColorBrush(renk);
            firca.Freeze();
            return firca;
        }

        /// <summary>The same colour at alpha 26 of 255 (about 10%), as the card background.</summary>
        public static Brush ZeminFirca(Color renk)
        {
            return Firca(Color.FromArgb(26, renk.R, renk.G, renk.B));
        }
    }
}
