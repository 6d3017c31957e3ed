/*
 * Reads fields out of the device's cloud and SIEM status JSON with a regex and turns them into a
 * display result: two key strings and a severity. Alan is the field reader that both resolvers
 * use. BulutCoz maps one string field onto a fixed table of states. SiemCoz runs a fixed order of
 * checks (identity, then error count and last status code, then the active flag), and the first
 * check that fails decides the result. Missing or empty input ends in the unknown result rather
 * than an exception.
 */
using System;

namespace SolleTec.Services
{
    /// <summary>
    /// Cihazın BULUT_DURUM_JSON ve SIEM_DURUM_JSON raporlarından operatöre
    /// gösterilecek durumu türetir. Alanlar JSON metninden regex ile okunur.
    /// </summary>
    internal static class BulutDurumGosterimi
    {
        /// <summary>
        /// Finds the first place in the text where "ad" is followed by a colon and then either a
        /// quoted string or a bare true, false or integer. The search is not limited to one nesting
        /// level, so the first key with that name anywhere wins. E.g. {"ardisik_hata":-3} gives
        /// "-3". A null or object value at that spot does not match.
        /// </summary>
        private static string Alan(string json, string ad)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(
                json, "\"" + System.Text.RegularExpressions.Regex.Escape(ad) + "\"\\s*:\\s*(\"(?<s>[^\"]*)\"|(?<v>true|false|-?\\d+))");
            if (!m.Success) return null;
            // A quoted value and a bare literal come back the same way, so "true" in quotes reads
            // exactly like true.
            return m.Groups["s"].Success ? m.Groups["s"].Value : m.Groups["v"].Value;
        }

        internal sealed class Gosterim
        {
            public string MetinAnahtari { get; set; }
            public string AciklamaAnahtari { get; set; }
            public Seviye Seviye { get; set; }
        }

        /// <summary>
        /// Kapali covers both switched off and not configured, and Uyari marks states needing
        /// attention.
        /// </summary>
        internal enum Seviye { Iyi, Uyari, Kapali, Bilinmiyor }

        internal static Gosterim BulutCoz(string durumJson)
        {
            // Trimmed and lower-cased, so " Etkin " matches "etkin". A missing field becomes ""
            // and reaches the default case.
            string durum = (Alan(durumJson, "bulut_itibar") ?? "").Trim().ToLowerInvariant();
            switch (durum)
            {
                case "etkin":
                    return new Gosterim { MetinAnahtari = "CloudStateActive", AciklamaAnahtari = "CloudStateActiveDesc", Seviye = Seviye.Iyi };
                case "kapali":
                    return new Gosterim { MetinAnahtari = "CloudStateOff", AciklamaAnahtari = "CloudStateOffDesc", Seviye = Seviye.Kapali };
                case "yapilandirilmamis":
                    return new Gosterim { MetinAnahtari = "CloudStateNotConfigured", AciklamaAnahtari = "CloudStateNotConfiguredDesc", Seviye = Seviye.Kapali };
                case "kimlik_yok":
                    return new Gosterim { MetinAnahtari = "CloudStateNoIdentity", AciklamaAnahtari = "CloudStateNoIdentityDesc", Seviye = Seviye.Uyari };
                case "geri_cekilme":
                    return new Gosterim { MetinAnahtari = "CloudStateBackoff", AciklamaAnahtari = "CloudStateBackoffDesc", Seviye = Seviye.Uyari };
                // Any value not listed, including an empty or missing field, shows as unknown
                // rather than failing.
                default:
                    return new Gosterim { MetinAnahtari = "CloudStateUnknown", AciklamaAnahtari = "CloudStateUnknownDesc", Seviye = Seviye.Bilinmiyor };
            }
        }

        internal static Gosterim SiemCoz(string siemJson)
        {
            string kimlik = Alan(siemJson, "kimlik");
            if (kimlik == null)
                return new Gosterim { MetinAnahtari = "SiemStateUnknown", AciklamaAnahtari = "SiemStateUnknownDesc", Seviye = Seviye.Bilinmiyor };
            // The comparison is exact and case-sensitive, so "false", "1" or "TRUE" all give the
            // no-identity warning.
            if (kimlik != "true")
                return new Gosterim { MetinAnahtari = "SiemStateNoIdentity", AciklamaAnahtari = "SiemStateNoIdentityDesc", Seviye = Seviye.Uyari };

            // A failed parse leaves 0, so a missing or non-numeric count means no errors.
            int.TryParse(Alan(siemJson, "ardisik_hata") ?? "0", out int hata);
            int.TryParse(Alan(siemJson, "son_durum") ?? "0", out int durumKodu);

            // Retrying means there are consecutive errors, or a status code was recorded and it is
            // outside 200–299. E.g. 204 with no errors passes, 0 passes, and 429 or 500 means
            // retrying.
            if (hata > 0 || (durumKodu != 0 && (durumKodu < 200 || durumKodu >= 300)))
                return new Gosterim { MetinAnahtari = "SiemStateRetrying", AciklamaAnahtari = "SiemStateRetryingDesc", Seviye = Seviye.Uyari };

            string aktif = Alan(siemJson, "aktif");
            // Only an explicit false marks the state idle. A missing aktif field falls through to
            // active.
            if (aktif == "false")
                return new Gosterim { MetinAnahtari = "SiemStateIdle", AciklamaAnahtari = "SiemStateIdleDesc", Seviye = Seviye.Uyari };

            return new Gosterim { MetinAnahtari = "SiemStateActive", AciklamaAnahtari = "SiemStateActiveDesc", Seviye = Seviye.Iyi };
        }
    }
}
