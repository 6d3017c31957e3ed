using System;
using System.Collections.Generic;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// One JSON line in the event log. Null properties are left out when the record is serialized.
    /// </summary>
    public sealed class OlayKaydi
    {
        public OlayKaydi() { }

        public string OlayKimligi { get; set; }
        public string IliskiKimligi { get; set; }
        public DateTime Zaman { get; set; }
        public string OlayTuru { get; set; }
        public string Onem { get; set; }
        public string CihazAdi { get; set; }
        public string KullaniciAdi { get; set; }
        public SurecBilgisi Surec { get; set; }
        public DosyaBilgisi Dosya { get; set; }
        public Dictionary<string, string> EkAlanlar { get; set; } = new Dictionary<string, string>();

        // ---- Standart taxonomy / durum / risk alanlari ------------------------
        /// <summary>"file.created", "process.start", ... SecurityEventTaxonomy degerleri.</summary>
        public string Taxonomy { get; set; }
        /// <summary>"detected" | "blocked" | "quarantined" | ... SecurityEventStatus degerlerinden biri.</summary>
        public string Status { get; set; }
        /// <summary>"info" | "low" | "medium" | "high" | "critical" — SecurityRiskLevel degerlerinden biri.</summary>
        public string Risk { get; set; }
        /// <summary>UI icin baslik anahtari.</summary>
        public string TitleKey { get; set; }
        /// <summary>İlgili MITRE taktikleri/teknikleri.</summary>
        public string Mitre { get; set; }
        /// <summary>Olayla iliskili eylemler.</summary>
        public List<string> Actions { get; set; } = new List<string>();

        /// <summary>Risk yüksek/kritikse ya da durum engellendi, karantina, izole veya çözüldü ise true döner.</summary>
        public bool KritikMi()
        {
            // An explicit Risk value takes precedence; only when it is blank is the risk derived
            // from Onem.
            string risk = SecurityRiskLevel.Normalize(
                !string.IsNullOrWhiteSpace(Risk) ? Risk : SecurityRiskLevel.FromOnem(Onem));
            // Critical events get a longer lock wait, and if the lock still cannot be taken they
            // are queued instead of dropped.
            if (risk == "high" || risk == "critical") return true;
            string status = SecurityEventStatus.Normalize(Status);
            return status == "blocked" || status == "quarantined"
                || status == "isolated" || status == "resolved";
        }
    }

    public sealed class SurecBilgisi
    {
        public int Pid { get; set; }
        public string Ad { get; set; }
        public int? EbeveynPid { get; set; }
    }

    public sealed class DosyaBilgisi
    {
        public string Yol { get; set; }
        public long? Boyut { get; set; }
        public string Hash { get; set; }
    }
}
