/*
 * Turns an asset inventory summary into a flat string-to-string map of extra event fields, under a
 * fixed taxonomy and the info risk label. Numbers are written with the invariant culture and
 * booleans as lowercase "true" or "false". Missing strings become empty, and the critical findings
 * list is joined into one bounded string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Mutable holder for inventory counts, the OS build, the top critical findings and the
    /// protection flags. Any field left unset maps to zero, false or empty in the output.
    /// </summary>
    public sealed class AssetInventoryOzet
    {
        public int KuruluYazilimSayisi { get; set; }

        public string OsBuild { get; set; }

        public int HotfixSon30Gun { get; set; }

        public int BulguYuksek { get; set; }

        public int BulguOrta { get; set; }

        public int BulguDusuk { get; set; }

        public List<string> IlkKritikBulgular { get; set; } = new List<string>();

        public string AvVeritabaniSurumu { get; set; }

        public bool GercekZamanliKoruma { get; set; }

        public bool FidyeKorumasi { get; set; }

        public bool EdrEdx { get; set; }

        public bool TarayiciKorumasi { get; set; }

        public bool UsbKorumasi { get; set; }

        public bool GuvenlikDuvariPortKontrol { get; set; }
    }

    public static class AssetInventoryRaporu
    {
        public const string Taxonomy = "asset.inventory";
        public const string RiskEtiketi = "info";
        /// <summary>
        /// Caps how many non-blank findings go into top_critical_findings; each one is then cut to
        /// BulguMetinSiniri characters.
        /// </summary>
        public const int MaksBulguSayisi = 10;
        private const int BulguMetinSiniri = 160;

        public static Dictionary<string, string> EkAlanlarOlustur(AssetInventoryOzet ozet)
        {
            // A null summary still yields every key, with zero, empty and false values, so the key
            // set does not depend on the input.
            if (ozet == null) ozet = new AssetInventoryOzet();
            // vuln_open_total adds only the high and medium counts, so 3 high, 2 medium and 7 low
            // give "5".
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["taxonomy"] = Taxonomy,
                ["risk_label"] = RiskEtiketi,
                ["installed_software_count"] = Sayi(ozet.KuruluYazilimSayisi),
                ["os_build"] = ozet.OsBuild ?? string.Empty,
                ["hotfixes_last_30d"] = Sayi(ozet.HotfixSon30Gun),
                ["vuln_open_total"] = Sayi(ozet.BulguYuksek + ozet.BulguOrta),
                ["vuln_high"] = Sayi(ozet.BulguYuksek),
                ["vuln_medium"] = Sayi(ozet.BulguOrta),
                ["vuln_low"] = Sayi(ozet.BulguDusuk),
                ["top_critical_findings"] = KritikBulguMetni(ozet.IlkKritikBulgular),
                ["av_db_version"] = ozet.AvVeritabaniSurumu ?? string.Empty,
                ["protection_realtime"] = Bayrak(ozet.GercekZamanliKoruma),
                ["protection_ransomware"] = Bayrak(ozet.FidyeKorumasi),
                ["protection_edr"] = Bayrak(ozet.EdrEdx),
                ["protection_browser"] = Bayrak(ozet.TarayiciKorumasi),
                ["protection_usb"] = Bayrak(ozet.UsbKorumasi),
                ["protection_firewall_ports"] = Bayrak(ozet.GuvenlikDuvariPortKontrol)
            };
        }

        private static string KritikBulguMetni(List<string> bulgular)
        {
            if (bulgular == null || bulgular.Count == 0) return string.Empty;
            // Blank entries are filtered out before Take, so they do not use up any of the ten
            // slots. The remaining entries are trimmed, shortened and joined with "; ".
            return string.Join("; ", bulgular.Where(b => !string.IsNullOrWhiteSpace(b))
                                             .Take(MaksBulguSayisi).Select(Kisalt));
        }

        private static string Kisalt(string metin)
        {
            var t = metin.Trim();
            // Trims first and then keeps at most 160 characters, so a 200-character finding
            // becomes its first 160.
            return t.Length <= BulguMetinSiniri ? t : t.Substring(0, BulguMetinSiniri);
        }

        private static string Sayi(int deger)
        {
            return deger.ToString(CultureInfo.InvariantCulture);
        }

        private static string Bayrak(bool deger)
        {
            return deger ? "true" : "false";
        }
    }
}
