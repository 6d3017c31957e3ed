/*
 * Defines the dotted, lower-case vocabulary for security events, statuses and risk levels, and
 * turns event records into localized display text. Legacy event-type and severity strings are
 * mapped onto the new keys by SecurityEventTaxonomy.FromOlayTuru and SecurityRiskLevel.FromOnem,
 * and free-form status and risk values are folded onto fixed sets by the Normalize methods.
 * SecurityEventPresenter first resolves a record's taxonomy key from several sources, then looks
 * up localization keys in case-insensitive tables. Whenever the localizer gives back nothing or
 * echoes the key, the presenter shows the raw normalized key instead.
 */
using System;
using System.Collections.Generic;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// Stable technical SecurityEvent vocabulary in English snake case; UI text is localized.
    /// </summary>
    public static class SecurityEventTaxonomy
    {
        /// <summary>
        /// Each key is "category.action"; the part before the first dot is what CategoryOf returns,
        /// so "process.blocked" falls in category "process".
        /// </summary>
        public const string ProcessStarted = "process.started";
        public const string ProcessEnded = "process.ended";
        public const string ProcessBlocked = "process.blocked";
        public const string ProcessContained = "process.contained";

        /// <summary>
        /// The file.* keys: FromOlayTuru produces the first four, and the quarantine and restore
        /// keys are only reachable when a record carries them directly.
        /// </summary>
        public const string FileCreated = "file.created";
        public const string FileModified = "file.modified";
        public const string FileDeleted = "file.deleted";
        public const string FileRenamed = "file.renamed";
        public const string FileQuarantined = "file.quarantined";
        public const string FileRestored = "file.restored";

        /// <summary>
        /// The malware, threat and ransomware keys are never produced by FromOlayTuru's explicit
        /// cases; they arrive only through a dotted type string or a record's own taxonomy value.
        /// </summary>
        public const string MalwareDetected = "malware.detected";
        public const string ThreatNeutralized = "threat.neutralized";
        public const string RansomwareDetected = "ransomware.detected";
        public const string RansomwareBlocked = "ransomware.blocked";
        public const string RansomwareKeysExtracted = "ransomware.keys_extracted";
        public const string RansomwareRecovered = "ransomware.recovered";

        /// <summary>
        /// Only NetworkConnection has a legacy mapping in FromOlayTuru; every other network and
        /// firewall key must be supplied already in dotted form.
        /// </summary>
        public const string NetworkConnection = "network.connection";
        public const string NetworkPortScan = "network.port_scan";
        public const string NetworkBruteforce = "network.bruteforce";
        public const string NetworkC2 = "network.c2";
        public const string FirewallBlock = "firewall.block";
        public const string NetworkIsolated = "network.isolated";

        public const string IntegrityViolation = "integrity.violation";
        public const string TamperDetected = "tamper.detected";
        public const string AttackChain = "attack.chain";
        public const string AnomalyDetected = "anomaly.detected";
        public const string HipsBlocked = "hips.blocked";
        /// <summary>
        /// The two cloud.* keys have no entry in TitleKeys, so Title shows the raw key string for
        /// them.
        /// </summary>
        public const string CloudPreexecBlocked = "cloud.preexec_blocked";
        public const string CloudPreexecBreaker = "cloud.preexec_breaker";
        public const string ExploitDetected = "exploit.detected";
        public const string RootkitDetected = "rootkit.detected";
        public const string BadUsbBlocked = "badusb.blocked";
        public const string HipsClassified = "hips.classified";
        public const string UsbStorageAttached = "usb.storage_attached";
        public const string UsbStorageBlocked = "usb.storage_blocked";
        public const string AppControlBlocked = "appcontrol.blocked";
        public const string AppControlUnlisted = "appcontrol.unlisted";
        public const string AppControlCircuitBreaker = "appcontrol.circuit_breaker";
        public const string PostureChanged = "posture.changed";
        public const string PostureWindowsSecurity = "posture.windows_security";
        public const string ShelterHealth = "shelter.health";
        public const string VulnAuditSummary = "vuln.audit_summary";
        public const string AgentHealth = "agent.health";

        /// <summary>
        /// Fallback key: returned for empty or unrecognized event types and for a null record, and
        /// it has its own title entry.
        /// </summary>
        public const string SecurityAlert = "security.alert";

        /// <summary>
        /// Known legacy names are matched exactly and case-sensitively after trimming. Any other
        /// value that contains a dot is taken as already being a taxonomy key and is trimmed and
        /// lower-cased, so " Network.C2 " gives "network.c2". A value with no dot, such as
        /// "DosyaSilindi " after trimming maps to "file.deleted", but "Bilinmeyen" falls back to
        /// "security.alert".
        /// </summary>
        public static string FromOlayTuru(string olayTuru)
        {
            if (string.IsNullOrWhiteSpace(olayTuru))
                return SecurityAlert;

            switch (olayTuru.Trim())
            {
                case "SurecBasladi": return ProcessStarted;
                case "SurecBitti": return ProcessEnded;
                case "DosyaOlustu": return FileCreated;
                case "DosyaDegisti": return FileModified;
                case "DosyaSilindi": return FileDeleted;
                case "DosyaYenidenAdlandirildi": return FileRenamed;
                case "AgBaglantisi": return NetworkConnection;
                case "SistemButunlukIhlali": return IntegrityViolation;
                default:
                    return olayTuru.IndexOf('.') >= 0
                        ? olayTuru.Trim().ToLowerInvariant()
                        : SecurityAlert;
            }
        }

        /// <summary>
        /// Returns the lower-cased text before the first dot, so "ransomware.keys_extracted" gives
        /// "ransomware". Blank input gives "security". A string with no dot, or one whose dot is at
        /// index 0, is returned whole after trimming and lower-casing, so ".x" stays ".x".
        /// </summary>
        public static string CategoryOf(string taxonomy)
        {
            if (string.IsNullOrWhiteSpace(taxonomy))
                return "security";
            var i = taxonomy.IndexOf('.');
            if (i <= 0)
                return taxonomy.Trim().ToLowerInvariant();
            return taxonomy.Substring(0, i).Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Fixed set of outcome words stored on a record. IsSafeOutcome and StatusLabel both read the
    /// status only through Normalize, never raw.
    /// </summary>
    public static class SecurityEventStatus
    {
        public const string Detected = "detected";
        public const string Blocked = "blocked";
        public const string Quarantined = "quarantined";
        public const string Isolated = "isolated";
        public const string Resolved = "resolved";
        public const string Ignored = "ignored";

        /// <summary>
        /// Comparison is case-insensitive by lower-casing first. "BLOCKED " becomes "blocked",
        /// while blank or unknown text such as "done" becomes "detected". The result is therefore
        /// always one of the six constants.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Detected;
            var v = value.Trim().ToLowerInvariant();
            return v == Blocked || v == Quarantined || v == Isolated || v == Resolved || v == Ignored || v == Detected
                ? value.Trim().ToLowerInvariant()
                : Detected;
        }
    }

    /// <summary>
    /// Four-step risk scale, with "medium" as the default wherever input is missing or
    /// unrecognized.
    /// </summary>
    public static class SecurityRiskLevel
    {
        public const string Low = "low";
        public const string Medium = "medium";
        public const string High = "high";
        public const string Critical = "critical";

        /// <summary>
        /// Legacy severity words are matched exactly and case-sensitively after trimming, so
        /// "kritik" in lower case falls through to medium. Both "Kritik" and "Critical" give
        /// critical. Any other value, including "Orta", yields medium.
        /// </summary>
        public static string FromOnem(string onem)
        {
            if (string.IsNullOrWhiteSpace(onem))
                return Medium;
            switch (onem.Trim())
            {
                case "Dusuk": return Low;
                case "Yuksek": return High;
                case "Kritik":
                case "Critical": return Critical;
                default: return Medium;
            }
        }

        /// <summary>
        /// Input goes through Normalize first, so "HIGH" gives "Yuksek", and blank or unknown text
        /// gives "Orta". FromOnem maps "Orta" back to medium through its default branch, so each of
        /// the four levels survives a round trip.
        /// </summary>
        public static string ToOnem(string risk)
        {
            switch (Normalize(risk))
            {
                case Low: return "Dusuk";
                case High: return "Yuksek";
                // Critical maps back to "Kritik", the critical word of this older severity
                // vocabulary, so FromOnem(ToOnem("critical")) returns "critical".
                case Critical: return "Kritik";
                default: return "Orta";
            }
        }

        /// <summary>
        /// Same pattern as SecurityEventStatus.Normalize: it trims and lower-cases, accepts only
        /// the four constants, and otherwise returns medium.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Medium;
            var v = value.Trim().ToLowerInvariant();
            return v == Low || v == Medium || v == High || v == Critical
                ? value.Trim().ToLowerInvariant()
                : Medium;
        }
    }

    /// <summary>
    /// Resolves display strings from taxonomy keys.
    /// </summary>
    public static class SecurityEventPresenter
    {
        /// <summary>
        /// Maps taxonomy keys to localization keys for titles. The comparer ignores case, so a
        /// record's taxonomy that ResolveTaxonomy trimmed but did not lower-case, such as
        /// "File.Deleted", still matches.
        /// </summary>
        static readonly Dictionary<string, string> TitleKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { SecurityEventTaxonomy.ProcessStarted, "SecurityEvent_ProcessStarted_Title" },
            { SecurityEventTaxonomy.ProcessEnded, "SecurityEvent_ProcessEnded_Title" },
            { SecurityEventTaxonomy.ProcessBlocked, "SecurityEvent_ProcessBlocked_Title" },
            { SecurityEventTaxonomy.ProcessContained, "SecurityEvent_ProcessContained_Title" },
            { SecurityEventTaxonomy.FileCreated, "SecurityEvent_FileCreated_Title" },
            { SecurityEventTaxonomy.FileModified, "SecurityEvent_FileModified_Title" },
            { SecurityEventTaxonomy.FileDeleted, "SecurityEvent_FileDeleted_Title" },
            { SecurityEventTaxonomy.FileRenamed, "SecurityEvent_FileRenamed_Title" },
            { SecurityEventTaxonomy.FileQuarantined, "SecurityEvent_FileQuarantined_Title" },
            { SecurityEventTaxonomy.FileRestored, "SecurityEvent_FileRestored_Title" },
            { SecurityEventTaxonomy.MalwareDetected, "SecurityEvent_MalwareDetected_Title" },
            { SecurityEventTaxonomy.ThreatNeutralized, "SecurityEvent_ThreatNeutralized_Title" },
            { SecurityEventTaxonomy.RansomwareDetected, "SecurityEvent_RansomwareDetected_Title" },
            { SecurityEventTaxonomy.RansomwareBlocked, "SecurityEvent_RansomwareBlocked_Title" },
            { SecurityEventTaxonomy.RansomwareKeysExtracted, "SecurityEvent_RansomwareKeys_Title" },
            { SecurityEventTaxonomy.RansomwareRecovered, "SecurityEvent_RansomwareRecovered_Title" },
            { SecurityEventTaxonomy.NetworkConnection, "SecurityEvent_NetworkConnection_Title" },
            { SecurityEventTaxonomy.NetworkPortScan, "SecurityEvent_PortScan_Title" },
            { SecurityEventTaxonomy.NetworkBruteforce, "SecurityEvent_Bruteforce_Title" },
            { SecurityEventTaxonomy.NetworkC2, "SecurityEvent_C2_Title" },
            { SecurityEventTaxonomy.FirewallBlock, "SecurityEvent_FirewallBlock_Title" },
            { SecurityEventTaxonomy.NetworkIsolated, "SecurityEvent_NetworkIsolated_Title" },
            { SecurityEventTaxonomy.IntegrityViolation, "SecurityEvent_Integrity_Title" },
            { SecurityEventTaxonomy.TamperDetected, "SecurityEvent_Tamper_Title" },
            { SecurityEventTaxonomy.SecurityAlert, "SecurityEvent_Alert_Title" },
            { SecurityEventTaxonomy.AttackChain, "SecurityEvent_AttackChain_Title" },
            { SecurityEventTaxonomy.AnomalyDetected, "SecurityEvent_AnomalyDetected_Title" },
            { SecurityEventTaxonomy.HipsBlocked, "SecurityEvent_HipsBlocked_Title" },
            { SecurityEventTaxonomy.ExploitDetected, "SecurityEvent_ExploitDetected_Title" },
            { SecurityEventTaxonomy.RootkitDetected, "SecurityEvent_RootkitDetected_Title" },
            { SecurityEventTaxonomy.BadUsbBlocked, "SecurityEvent_BadUsb_Title" },
            { SecurityEventTaxonomy.HipsClassified, "SecurityEvent_HipsClassified_Title" },
            { SecurityEventTaxonomy.UsbStorageAttached, "SecurityEvent_UsbAttached_Title" },
            { SecurityEventTaxonomy.UsbStorageBlocked, "SecurityEvent_UsbBlocked_Title" },
            { SecurityEventTaxonomy.AppControlBlocked, "SecurityEvent_AppControlBlocked_Title" },
            { SecurityEventTaxonomy.AppControlUnlisted, "SecurityEvent_AppControlUnlisted_Title" },
            { SecurityEventTaxonomy.AppControlCircuitBreaker, "SecurityEvent_AppControlBreaker_Title" },
            { SecurityEventTaxonomy.PostureChanged, "SecurityEvent_PostureChanged_Title" },
            { SecurityEventTaxonomy.PostureWindowsSecurity, "SecurityEvent_PostureWinSec_Title" },
            { SecurityEventTaxonomy.ShelterHealth, "SecurityEvent_ShelterHealth_Title" },
            { SecurityEventTaxonomy.VulnAuditSummary, "SecurityEvent_VulnAudit_Title" },
            { SecurityEventTaxonomy.AgentHealth, "SecurityEvent_AgentHealth_Title" },
        };

        /// <summary>
        /// Only twelve taxonomies have a description entry; Description returns an empty string for
        /// every other key.
        /// </summary>
        static readonly Dictionary<string, string> DescriptionKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { SecurityEventTaxonomy.ProcessBlocked, "SecurityEvent_ProcessBlocked_Description" },
            { SecurityEventTaxonomy.ThreatNeutralized, "SecurityEvent_ThreatNeutralized_Description" },
            { SecurityEventTaxonomy.RansomwareBlocked, "SecurityEvent_RansomwareBlocked_Description" },
            { SecurityEventTaxonomy.FileQuarantined, "SecurityEvent_FileQuarantined_Description" },
            { SecurityEventTaxonomy.NetworkPortScan, "SecurityEvent_PortScan_Description" },
            { SecurityEventTaxonomy.FirewallBlock, "SecurityEvent_FirewallBlock_Description" },
            { SecurityEventTaxonomy.IntegrityViolation, "SecurityEvent_Integrity_Description" },
            { SecurityEventTaxonomy.AttackChain, "SecurityEvent_AttackChain_Description" },
            { SecurityEventTaxonomy.AnomalyDetected, "SecurityEvent_AnomalyDetected_Description" },
            { SecurityEventTaxonomy.HipsBlocked, "SecurityEvent_HipsBlocked_Description" },
            { SecurityEventTaxonomy.ExploitDetected, "SecurityEvent_ExploitDetected_Description" },
            { SecurityEventTaxonomy.RootkitDetected, "SecurityEvent_RootkitDetected_Description" },
        };

        /// <summary>
        /// Covers all six values SecurityEventStatus.Normalize can return, so the lookup in
        /// StatusLabel always finds a key.
        /// </summary>
        static readonly Dictionary<string, string> ActionKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { SecurityEventStatus.Detected, "SecurityEvent_Action_Detected" },
            { SecurityEventStatus.Blocked, "SecurityEvent_Action_Blocked" },
            { SecurityEventStatus.Quarantined, "SecurityEvent_Action_Quarantined" },
            { SecurityEventStatus.Isolated, "SecurityEvent_Action_Isolated" },
            { SecurityEventStatus.Resolved, "SecurityEvent_Action_Resolved" },
            { SecurityEventStatus.Ignored, "SecurityEvent_Action_Ignored" },
        };

        /// <summary>
        /// Sources are tried in priority order: the record's own Taxonomy, then a "taxonomy" entry
        /// in EkAlanlar, then a mapping of the legacy OlayTuru. The first two are trimmed but
        /// otherwise passed through as-is, even when they are not known keys. A null record gives
        /// "security.alert".
        /// </summary>
        public static string ResolveTaxonomy(OlayKaydi kayit)
        {
            if (kayit == null)
                return SecurityEventTaxonomy.SecurityAlert;

            if (!string.IsNullOrWhiteSpace(kayit.Taxonomy))
                return kayit.Taxonomy.Trim();

            if (kayit.EkAlanlar != null
                && kayit.EkAlanlar.TryGetValue("taxonomy", out var fromDetails)
                && !string.IsNullOrWhiteSpace(fromDetails))
                return fromDetails.Trim();

            return SecurityEventTaxonomy.FromOlayTuru(kayit.OlayTuru);
        }

        /// <summary>
        /// Title resolution falls through three levels: an explicit TitleKey on the record, then
        /// the TitleKeys table entry for the taxonomy, then the taxonomy string itself. A localized
        /// value counts only if it is non-blank and differs from the key it was looked up with. A
        /// lookup that echoes its key is treated as missing.
        /// </summary>
        public static string Title(OlayKaydi kayit)
        {
            var taxonomy = ResolveTaxonomy(kayit);
            // The null-conditional access lets a null record skip straight to the table lookup,
            // which then uses "security.alert".
            if (!string.IsNullOrWhiteSpace(kayit?.TitleKey))
            {
                var fromExplicitKey = Localization.Localizer.Get(kayit.TitleKey);
                if (!string.IsNullOrWhiteSpace(fromExplicitKey) && fromExplicitKey != kayit.TitleKey)
                    return fromExplicitKey;
            }

            // When the explicit key has no translation, the taxonomy's mapped key is tried next
            // rather than showing the explicit key text.
            if (TitleKeys.TryGetValue(taxonomy, out var key))
            {
                var local = Localization.Localizer.Get(key);
                if (!string.IsNullOrWhiteSpace(local) && local != key)
                    return local;
            }

            return taxonomy;
        }

        /// <summary>
        /// Unlike Title, this has no per-record key override and no raw fallback. Missing or
        /// untranslated descriptions give an empty string, so callers can test for emptiness to
        /// hide the line.
        /// </summary>
        public static string Description(OlayKaydi kayit)
        {
            var taxonomy = ResolveTaxonomy(kayit);
            if (DescriptionKeys.TryGetValue(taxonomy, out var key))
            {
                var local = Localization.Localizer.Get(key);
                if (!string.IsNullOrWhiteSpace(local) && local != key)
                    return local;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the translated action for the normalized status, or the normalized word itself,
        /// such as "quarantined", when no translation exists. A null record or blank status is
        /// shown as "detected".
        /// </summary>
        public static string StatusLabel(OlayKaydi kayit)
        {
            var status = SecurityEventStatus.Normalize(kayit?.Status);
            if (ActionKeys.TryGetValue(status, out var key))
            {
                var local = Localization.Localizer.Get(key);
                if (!string.IsNullOrWhiteSpace(local) && local != key)
                    return local;
            }
            return status;
        }

        /// <summary>
        /// Produces a translated risk word, falling back to the normalized level name.
        /// </summary>
        public static string RiskLabel(OlayKaydi kayit)
        {
            // A non-blank Risk wins even when it is unknown; for example, Risk "severe" normalizes
            // to medium and Onem is never consulted. Only when Risk is blank does the legacy Onem
            // value decide, through FromOnem.
            var risk = !string.IsNullOrWhiteSpace(kayit?.Risk)
                ? SecurityRiskLevel.Normalize(kayit.Risk)
                : SecurityRiskLevel.FromOnem(kayit?.Onem);

            string key;
            switch (risk)
            {
                case SecurityRiskLevel.Low: key = "SecurityEvent_Risk_Low"; break;
                case SecurityRiskLevel.High: key = "SecurityEvent_Risk_High"; break;
                case SecurityRiskLevel.Critical: key = "SecurityEvent_Risk_Critical"; break;
                default: key = "SecurityEvent_Risk_Medium"; break;
            }

            // Same echo check as the other labels. When no translation exists, the English level
            // name from the risk variable is returned, so the result is never blank.
            var local = Localization.Localizer.Get(key);
            return !string.IsNullOrWhiteSpace(local) && local != key ? local : risk;
        }

        /// <summary>
        /// Counts blocked, quarantined, isolated and resolved as safe. Detected and ignored do not
        /// count, and neither does a null record or blank status, because those normalize to
        /// "detected".
        /// </summary>
        public static bool IsSafeOutcome(OlayKaydi kayit)
        {
            var status = SecurityEventStatus.Normalize(kayit?.Status);
            return status == SecurityEventStatus.Blocked
                || status == SecurityEventStatus.Quarantined
                || status == SecurityEventStatus.Isolated
                || status == SecurityEventStatus.Resolved;
        }
    }
}
