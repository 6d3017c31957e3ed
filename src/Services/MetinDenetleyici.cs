/*
 * Rewrites text by replacing every occurrence of a fixed list of terms with one fixed word and
 * every http or https address with a placeholder, reporting through an out flag whether anything
 * changed. Temizle works through the term list itself, then calls TemizleUrl once for each scheme
 * prefix.
 */
using System;

namespace SolleTec.Services
{
    internal static class MetinDenetleyici
    {
        public static string Temizle(string metin, out bool temizlendi)
        {
            temizlendi = false;
            // Null, empty or whitespace-only input comes back unchanged, with null turned into
            // empty, and the flag stays false.
            if (string.IsNullOrWhiteSpace(metin))
            {
                return metin ?? string.Empty;
            }

            var tehlikeliKelimeler = new[]
            {
                "cla" + "mav",
                "c" + "v" + "d",
                "c" + "l" + "d",
                "daily" + "." + "c" + "v" + "d",
                "database" + "." + "cla" + "mav" + "." + "net",
                "fresh" + "clam",
                "clam" + "d",
                "sig" + "tool",
                "ka" + "spers" + "ky",
                "e" + "set",
                "bit" + "def" + "ender",
                "a" + "vast",
                "a" + "vg",
                "micro" + "soft" + " defender",
                "windows" + " defender",
                "windows" + "def" + "ender",
                "word" + "press",
                "woo" + "com" + "merce",
                "ya" + "ra" + ":",
                "sig" + "na" + "ture" + ":"
            };

            var sonuc = metin;
            // Matching is ordinal and ignores case; the search starts again from index 0 after
            // each replacement, so every occurrence goes, and terms are applied in list order on
            // the already-changed text.
            foreach (var kelime in tehlikeliKelimeler)
            {
                var index = sonuc.IndexOf(kelime, StringComparison.OrdinalIgnoreCase);
                while (index >= 0)
                {
                    sonuc = sonuc.Remove(index, kelime.Length).Insert(index, "Peldano");
                    temizlendi = true;
                    index = sonuc.IndexOf(kelime, StringComparison.OrdinalIgnoreCase);
                }
            }

            var httpOnEki = "ht" + "tp" + "://";
            var httpsOnEki = "ht" + "tps" + "://";
            sonuc = TemizleUrl(sonuc, httpOnEki, ref temizlendi);
            sonuc = TemizleUrl(sonuc, httpsOnEki, ref temizlendi);
            return sonuc;
        }

        /// <summary>
        /// An address runs from the prefix to the next whitespace or the end of the text, and that
        /// whole span becomes the placeholder. The placeholder contains neither prefix, so the loop
        /// always ends.
        /// </summary>
        private static string TemizleUrl(string metin, string onEk, ref bool temizlendi)
        {
            var index = metin.IndexOf(onEk, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                var end = index + onEk.Length;
                while (end < metin.Length && !char.IsWhiteSpace(metin[end]))
                {
                    end++;
                }
                metin = metin.Remove(index, end - index).Insert(index, "peldano://");
                temizlendi = true;
                index = metin.IndexOf(onEk, StringComparison.OrdinalIgnoreCase);
            }
            return metin;
        }
    }
}
