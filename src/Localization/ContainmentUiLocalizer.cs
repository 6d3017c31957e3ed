/*
 * Turns raw threat-detection records (a tip code plus a free-text detail string) into localized UI
 * titles and messages, and maps threat levels, actions, URL categories and indicator keys to
 * Localizer resource strings. FormatAlert is the hub. It settles on a tip, inferring one from the
 * detail text when none is given, and fetches the title and reason text. It then pulls process,
 * pid, remote, country and org values out of the detail with the shared read-only regexes, and
 * localizes the indicator keys in the trailing parenthesized block. FormatNotificationForUi sends
 * a stored Notification through FormatAlert only when it looks technical; otherwise it just
 * relocalizes a recognized banner title. IsKnownTip treats a tip as known when GetTipText changes
 * it, so adding a case to the tip or indicator switch also makes that code known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolleTec.Models;

namespace SolleTec.Localization
{
    /// <summary>
    /// Tespit / sinyal bildirimlerini UI dilinde gösterir; teknik idx ve TI anahtarlarını gizler.
    /// </summary>
    public static class ContainmentUiLocalizer
    {
        /// <summary>
        /// Captures the value after "remote=" up to the first whitespace, comma or closing
        /// parenthesis; for example "(remote=host:443, ...)" yields "host:443".
        /// </summary>
        private static readonly Regex RemoteRegex =
            new Regex(@"remote\s*=\s*([^\s,)]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts both "surec=" and "process=" keys; because the value stops at whitespace, a path
        /// containing spaces is cut at its first space.
        /// </summary>
        private static readonly Regex ProcessRegex =
            new Regex(@"(?:surec|process)\s*=\s*([^\s,)]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The leading word boundary keeps it from matching inside "ppid=", and only unsigned
        /// digits are captured.
        /// </summary>
        private static readonly Regex PidRegex =
            new Regex(@"\bpid\s*=\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The lazy capture runs until " org=", " asn=" or the end of the text, so multi-word
        /// country names survive; any other field that follows country ends up inside the capture.
        /// </summary>
        private static readonly Regex CountryRegex =
            new Regex(@"\bcountry\s*=\s*(.+?)(?=\s+org\s*=|\s+asn\s*=|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Mirrors CountryRegex: the org value runs until " asn=", " country=" or the end of the
        /// text.
        /// </summary>
        private static readonly Regex OrgRegex =
            new Regex(@"\borg\s*=\s*(.+?)(?=\s+asn\s*=|\s+country\s*=|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches only a parenthesized group that closes the text (trailing whitespace allowed)
        /// and captures its contents without the parentheses.
        /// </summary>
        private static readonly Regex IndicatorBlockRegex =
            new Regex(@"\(([^)]+)\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Title/message pair returned by FormatAlert and FormatNotificationForUi.
        /// </summary>
        public sealed class ThreatUiText
        {
            public string Title { get; set; }
            public string Message { get; set; }
        }

        public static string GetTipText(string tip)
        {
            // Blank tips get the generic threat text; every other tip is compared after
            // NormalizeTip trims and lowercases it, so " Contained " hits the "contained" case.
            if (string.IsNullOrWhiteSpace(tip))
                return Localizer.Get("NotificationThreatGeneric");

            switch (NormalizeTip(tip))
            {
                case "burst_detected":
                    return Localizer.Get("ContainmentTipBurstDetected");
                case "contained":
                    return Localizer.Get("ContainmentTipContained");
                case "terminated":
                    return Localizer.Get("ContainmentTipTerminated");
                case "key_extracted":
                    return Localizer.Get("ContainmentTipKeyExtracted");
                case "shelter_restored":
                    return Localizer.Get("ContainmentTipShelterRestored");
                case "decrypted":
                    return Localizer.Get("ContainmentTipDecrypted");
                case "shadow_copy":
                    return Localizer.Get("ContainmentTipShadowCopy");
                case "decide_killed":
                    return Localizer.Get("ContainmentTipDecideKilled");
                case "decide_skipped":
                    return Localizer.Get("ContainmentTipDecideSkipped");
                case "honeypot_triggered":
                    return Localizer.Get("ContainmentTipHoneypotTriggered");
                case "process_injection":
                    return Localizer.Get("ContainmentTipProcessInjection");
                case "threat_neutralized":
                    return Localizer.Get("ContainmentTipThreatNeutralized");
                case "vss_rollback_completed":
                    return Localizer.Get("ContainmentTipVssRollbackCompleted");
                case "vss_attack_blocked":
                    return Localizer.Get("ContainmentTipVssAttackBlocked");
                case "ransomware_stopped_multithread":
                    return Localizer.Get("ContainmentTipRansomwareStoppedMultithread");
                case "network_c2_precursor":
                    return Localizer.Get("ContainmentTipNetworkC2Precursor");
                case "system_integrity_violation":
                    return Localizer.Get("ContainmentTipSystemIntegrityViolation");
                case "persistence_detected":
                    return Localizer.Get("ContainmentTipPersistenceDetected");
                case "ioa_match":
                    return Localizer.Get("ContainmentTipIoaMatch");
                case "appcontrol_circuit_breaker":
                    return Localizer.Get("ContainmentTipAppControlCircuitBreaker");
                case "playbook_persistence_removed":
                    return Localizer.Get("ContainmentTipPlaybookPersistence");
                case "playbook_ioc_quarantined":
                    return Localizer.Get("ContainmentTipPlaybookIoc");
                case "playbook_network_isolated":
                    return Localizer.Get("ContainmentTipPlaybookIsolation");
                case "startup_threat":
                    return Localizer.Get("ProtectionEventStartupThreat");
                // Both periodic scan kinds share one resource string.
                case "periodic_usn_threat":
                case "periodic_mft_threat":
                    return Localizer.Get("ProtectionEventPeriodicThreat");
                case "threat_prompt":
                    return Localizer.Get("ProtectionEventThreatPrompt");
                case "threat_prompt_answered":
                    return Localizer.Get("ProtectionEventThreatPromptAnswered");
                case "vss_shadow_drop":
                    return Localizer.Get("ProtectionEventVssShadowDrop");
                case "fidye_usn_burst":
                    return Localizer.Get("ProtectionEventFidyeBurst");
                case "suspicious_process":
                    return Localizer.Get("ProtectionEventSuspiciousProcess");
                default:
                    // Unmatched tips go to the indicator table, which strips a ":suffix" first, so
                    // "beacon_yuksek:3" still localizes; otherwise the original, untrimmed tip is
                    // returned unchanged, which is what IsKnownTip tests for.
                    return LocalizeIndicatorKey(tip) ?? tip;
            }
        }

        public static string GetAlertTitle(string tip)
        {
            // Whitespace-only tips pass this check, but they normalize to "" below and end at the
            // same neutralized title.
            if (string.IsNullOrEmpty(tip))
                return Localizer.Get("ThreatNeutralizedTitle");

            var normalized = NormalizeTip(tip);
            // The rollback test runs before the signal test, so a tip containing both "rollback"
            // and "signal" gets the rollback title.
            if (normalized.IndexOf("rollback", StringComparison.Ordinal) >= 0)
                return Localizer.Get("VssRollbackTitle");
            if (IsThreatSignalTip(normalized))
                return Localizer.Get("ThreatSignalTitle");

            return Localizer.Get("ThreatNeutralizedTitle");
        }

        public static bool IsThreatSignalTip(string tip)
        {
            // A null tip normalizes to "" and yields false; "precursor" and "signal" match as
            // substrings anywhere, while "ioa_match" must match exactly.
            var normalized = NormalizeTip(tip);
            return normalized == "network_c2_precursor"
                || normalized == "ioa_match"
                || normalized.IndexOf("precursor", StringComparison.Ordinal) >= 0
                || normalized.IndexOf("signal", StringComparison.Ordinal) >= 0;
        }

        public static string GetActionToken(string tip)
        {
            // Returns fixed English tokens, not localized text; LocalizeActionTaken recognizes
            // both "Blocked" and "THREAT SIGNAL", so those two stay in step.
            if (!IsThreatSignalTip(tip))
                return "Blocked";
            return "THREAT SIGNAL";
        }

        /// <summary>Durum çubuğu / bildirim kısa mesajı.</summary>
        public static string GetAlertMessage(string tip, string detay, int pid, string processOrPath = null, string country = null, string org = null)
        {
            // Builds the full alert and keeps only the message, dropping the title.
            return FormatAlert(tip, detay, pid, processOrPath, country, org).Message;
        }

        /// <summary>Çok satırlı yerelleştirilmiş uyarı gövdesi ve başlık.</summary>
        public static ThreatUiText FormatAlert(
            string tip,
            string detay,
            int pid,
            string processOrPath = null,
            string country = null,
            string org = null)
        {
            // A blank tip is inferred from detay; InferTipFromText may still return null, and
            // GetAlertTitle then falls back to the neutralized title.
            var tipKey = string.IsNullOrWhiteSpace(tip) ? InferTipFromText(detay) : tip.Trim();
            var title = GetAlertTitle(tipKey);
            // When no tip could be inferred, the reason line falls back to the C2-precursor text.
            var reason = GetTipText(string.IsNullOrWhiteSpace(tipKey) ? "network_c2_precursor" : tipKey);

            // Explicit arguments win over values parsed from detay, and FirstNonEmpty trims
            // whichever one it picks.
            var process = FirstNonEmpty(processOrPath, ExtractMatch(ProcessRegex, detay));
            // Zero or negative pids count as missing; ExtractPid returns 0 when detay has no pid=
            // field or the number overflows int.
            if (pid <= 0)
                pid = ExtractPid(detay);
            var remote = ExtractMatch(RemoteRegex, detay);
            var countryPart = FirstNonEmpty(country, ExtractMatch(CountryRegex, detay));
            var orgPart = FirstNonEmpty(org, ExtractMatch(OrgRegex, detay));
            var indicators = LocalizeIndicatorsFromDetay(detay);

            // The message is built in layers: the reason, then an optional process/pid/remote
            // line, an optional country/org line and an optional indicators line, each preceded by
            // a newline only when it has content.
            var sb = new StringBuilder();
            sb.Append(reason);

            var detailParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(process))
            {
                // Process names are capped at 64 characters, with an ellipsis in the last position
                // when cut.
                var procName = Truncate(process.Trim(), 64);
                if (pid > 0)
                    detailParts.Add(Localizer.Format("ThreatAlertProcessPidFormat", procName, pid));
                else
                    detailParts.Add(Localizer.Format("ThreatAlertProcessFormat", procName));
            }
            else if (pid > 0)
            {
                detailParts.Add(Localizer.Format("ThreatAlertPidOnlyFormat", pid));
            }

            if (!string.IsNullOrWhiteSpace(remote))
                detailParts.Add(Localizer.Format("ThreatAlertRemoteFormat", Truncate(remote.Trim(), 48)));

            if (detailParts.Count > 0)
            {
                sb.AppendLine();
                sb.Append(string.Join(" · ", detailParts));
            }

            var geoParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(countryPart))
                geoParts.Add(Localizer.Format("ThreatAlertCountryFormat", Truncate(countryPart.Trim(), 40)));
            if (!string.IsNullOrWhiteSpace(orgPart))
                geoParts.Add(Localizer.Format("ThreatAlertOrgFormat", Truncate(orgPart.Trim(), 48)));
            if (geoParts.Count > 0)
            {
                sb.AppendLine();
                sb.Append(string.Join(" · ", geoParts));
            }

            if (indicators.Count > 0)
            {
                sb.AppendLine();
                sb.Append(Localizer.Format("ThreatAlertIndicatorsFormat", string.Join("; ", indicators)));
            }

            // The whole message is capped at 360 characters (359 plus an ellipsis), so a long
            // alert may be cut in the middle of a detail line.
            return new ThreatUiText
            {
                Title = title,
                Message = Truncate(sb.ToString().Trim(), 360)
            };
        }

        /// <summary>Ayarlar / bildirim listesindeki ham kayıtları UI diline çevirir.</summary>
        public static ThreatUiText FormatNotificationForUi(Notification notification)
        {
            // A null notification still yields a usable pair: the generic title and an empty
            // message.
            if (notification == null)
                return new ThreatUiText { Title = Localizer.Get("CommonMessageTitle"), Message = string.Empty };

            var tip = ResolveTip(notification);
            // Details is preferred over Message as the text that fields are parsed from.
            var rawDetay = FirstNonEmpty(notification.Details, notification.Message);

            // Routing to FormatAlert happens when any text field carries a technical marker or
            // key=value field, or when the resolved tip is a known code; a null tip is never
            // known.
            var isTechnical = LooksLikeTechnicalThreatPayload(notification.Title)
                              || LooksLikeTechnicalThreatPayload(notification.Message)
                              || LooksLikeTechnicalThreatPayload(notification.Details)
                              || IsKnownTip(tip);

            if (isTechnical)
            {
                var proc = FirstNonEmpty(notification.ProcessName, ExtractMatch(ProcessRegex, rawDetay));
                // A null ProcessId becomes 0 and is then looked up as pid= in the detail text.
                var pid = notification.ProcessId ?? 0;
                if (pid <= 0)
                    pid = ExtractPid(rawDetay);

                // Country and org are not passed, so FormatAlert parses them from rawDetay itself.
                return FormatAlert(tip, rawDetay, pid, proc);
            }

            // Plain notifications keep their stored message and only have a recognized banner
            // title relocalized.
            return new ThreatUiText
            {
                Title = LocalizeStoredTitle(notification.Title),
                Message = notification.Message ?? string.Empty
            };
        }

        /// <summary>Service event log / dashboard threat isimleri.</summary>
        public static string LocalizeThreatName(string threatName)
        {
            // Blank names yield null; names that are known tips or contain an underscore are
            // treated as tip codes, and GetTipText returns unknown ones unchanged.
            if (string.IsNullOrWhiteSpace(threatName))
                return null;

            if (IsKnownTip(threatName) || threatName.IndexOf('_') >= 0)
                return GetTipText(threatName);

            return LocalizeStoredTitle(threatName);
        }

        public static string LocalizeThreatLevel(string level)
        {
            // Accepts English and Turkish level words, Turkish with or without diacritics; blank
            // or unrecognized levels are returned exactly as given, untrimmed.
            if (string.IsNullOrWhiteSpace(level))
                return level;

            switch (level.Trim().ToLowerInvariant())
            {
                case "critical":
                case "kritik":
                    return Localizer.Get("ThreatLevelCritical");
                case "yuksek":
                case "yüksek":
                case "high":
                    return Localizer.Get("ThreatLevelHigh");
                case "medium":
                case "orta":
                    return Localizer.Get("ThreatLevelMedium");
                case "low":
                case "dusuk":
                case "düşük":
                    return Localizer.Get("ThreatLevelLow");
                default:
                    return level;
            }
        }

        public static string LocalizeActionTaken(string action)
        {
            if (string.IsNullOrWhiteSpace(action))
                return action;

            // Short tokens must match exactly (ignoring case), while banner phrases in English,
            // Turkish or Russian match as substrings; unmatched actions are returned as given.
            var normalized = action.Trim();

            if (normalized.Equals("Blocked", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Engellendi", StringComparison.OrdinalIgnoreCase))
                return Localizer.Get("NotificationActionBlocked");

            if (normalized.Equals("Detected", StringComparison.OrdinalIgnoreCase))
                return Localizer.Get("NotificationActionDetected");

            // The neutralized phrases are checked before the signal phrases, so text containing
            // both maps to the neutralized title.
            if (normalized.IndexOf("THREAT NEUTRALIZED", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("TEHDİT NÖTRALİZE", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("УГРОЗА НЕЙТРАЛИЗОВАНА", StringComparison.OrdinalIgnoreCase) >= 0)
                return Localizer.Get("ThreatNeutralizedTitle");

            if (normalized.Equals("Quarantined", StringComparison.OrdinalIgnoreCase))
                return Localizer.Get("NotificationActionQuarantined");

            if (normalized.IndexOf("THREAT SIGNAL", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("TEHDİT SİNYALİ", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("critical signal", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("СИГНАЛ УГРОЗЫ", StringComparison.OrdinalIgnoreCase) >= 0)
                return Localizer.Get("ThreatSignalTitle");

            if (normalized.IndexOf("VSS Rollback", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("VSS Geri", StringComparison.OrdinalIgnoreCase) >= 0)
                return Localizer.Get("VssRollbackTitle");

            return action;
        }

        /// <summary>Bahis/dolandırıcılık kategorisi mi (Türkçe veya İngilizce tag).</summary>
        public static bool IsGamblingOrFraudCategory(string category)
        {
            // Tags are matched by lowercase substring, so phishing tags ("phish", "olta") return
            // true here as well, and "bet_" catches prefixed codes.
            if (string.IsNullOrWhiteSpace(category))
                return false;
            var c = category.Trim().ToLowerInvariant();
            return c.Contains("gambl") || c.Contains("betting") || c.Contains("bahis")
                   || c.Contains("casino") || c.Contains("kumar") || c.Contains("bet_")
                   || c.Contains("scam") || c.Contains("fraud") || c.Contains("dolandir")
                   || c.Contains("phish") || c.Contains("olta");
        }

        /// <summary>Kategori kodunu UI'da gösterilebilir metne çevirir.</summary>
        public static string MapCategoryLabel(string category)
        {
            // Blank categories fall back to the generic threat text.
            if (string.IsNullOrWhiteSpace(category))
                return Localizer.Get("NotificationThreatGeneric");

            var c = category.Trim().ToLowerInvariant();
            // Groups are tried in order and the first hit wins; for example "malware_domain"
            // becomes phishing because "domain" is checked before "malware", and "gambling_scam"
            // becomes gambling.
            if (c.Contains("gambl") || c.Contains("betting") || c.Contains("bahis")
                || c.Contains("casino") || c.Contains("kumar") || c.Contains("bet_"))
            {
                return Localizer.Get("PhishingWindowCategoryGambling");
            }
            if (c.Contains("scam") || c.Contains("fraud") || c.Contains("dolandir"))
                return Localizer.Get("PhishingWindowCategoryFraud");
            if (c.Contains("url") || c.Contains("domain") || c.Contains("phish") || c.Contains("olta"))
                return Localizer.Get("PhishingWindowCategoryPhishing");
            if (c.Contains("ip") || c.Contains("malware"))
                return Localizer.Get("PhishingWindowCategoryMalware");

            return Localizer.Get("NotificationThreatGeneric");
        }

        /// <summary>URL engellendi toast'u; kategoriye göre özelleştirilmiş metin.</summary>
        public static string FormatUrlBlockedToast(string category, string displayUrl)
        {
            // A null category becomes empty and falls through to the generic format; "brand"
            // counts as phishing here although MapCategoryLabel would label it generic.
            var c = (category ?? string.Empty).Trim().ToLowerInvariant();
            if (c.Contains("gambl") || c.Contains("betting") || c.Contains("bahis")
                || c.Contains("casino") || c.Contains("kumar") || c.Contains("bet_"))
            {
                return Localizer.Format("NotificationGamblingBlockedMessageFormat", displayUrl);
            }
            if (c.Contains("scam") || c.Contains("fraud") || c.Contains("dolandir"))
                return Localizer.Format("NotificationFraudBlockedMessageFormat", displayUrl);
            if (c.Contains("phish") || c.Contains("olta") || c.Contains("brand"))
                return Localizer.Format("NotificationPhishingBlockedMessageFormat", displayUrl);

            // Categories outside the three dedicated formats get the generic blocked format with
            // the label from MapCategoryLabel.
            var label = MapCategoryLabel(category);
            return Localizer.Format("NotificationUrlBlockedMessageFormat", label, displayUrl);
        }

        public static string FormatUrlSuspectToast(string category, string displayUrl)
        {
            var label = MapCategoryLabel(category);
            // Unlike the blocked toast, a blank URL is shown as "-".
            var url = string.IsNullOrWhiteSpace(displayUrl) ? "-" : displayUrl.Trim();
            return Localizer.Format("NotificationUrlSuspectMessageFormat", label, url);
        }

        public static string LocalizeIndicatorKey(string rawKey)
        {
            // Blank keys yield null, and so does any key outside the table, which lets callers
            // fall back to the raw text.
            if (string.IsNullOrWhiteSpace(rawKey))
                return null;

            var key = rawKey.Trim();
            var colonIdx = key.IndexOf(':');
            // Only a colon after the first character cuts the key, so "beacon_yuksek:12" becomes
            // "beacon_yuksek" while a leading colon is kept.
            if (colonIdx > 0)
                key = key.Substring(0, colonIdx);

            switch (key.ToLowerInvariant())
            {
                case "beacon_yuksek":
                    return Localizer.Get("ThreatIndicatorBeaconHigh");
                case "beacon_periyodik":
                    return Localizer.Get("ThreatIndicatorBeaconPeriodic");
                case "port_tarama_supheli":
                    return Localizer.Get("ThreatIndicatorPortScan");
                case "supheli_port":
                    return Localizer.Get("ThreatIndicatorSuspiciousPort");
                case "network_c2_precursor":
                case "c2/ransomware":
                case "c2":
                case "c2/ransomware precursor":
                    return Localizer.Get("ContainmentTipNetworkC2Precursor");
                default:
                    return null;
            }
        }

        private static string StripGeoFieldsForIndicators(string detay)
        {
            if (string.IsNullOrEmpty(detay))
                return detay;

            // The cut point is chosen by key priority, not position: in "a org=X country=Y" the
            // cut falls at " country=", which leaves "a org=X". The leading space means a detail
            // that starts with "country=" is not cut.
            var geoIdx = detay.IndexOf(" country=", StringComparison.OrdinalIgnoreCase);
            if (geoIdx < 0)
                geoIdx = detay.IndexOf(" org=", StringComparison.OrdinalIgnoreCase);
            if (geoIdx < 0)
                geoIdx = detay.IndexOf(" asn=", StringComparison.OrdinalIgnoreCase);

            return geoIdx < 0 ? detay : detay.Substring(0, geoIdx);
        }

        private static List<string> LocalizeIndicatorsFromDetay(string detay)
        {
            // Blank detail yields an empty list, never null.
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(detay))
                return result;

            // Yalnız parantez içi idx etiketleri; country/org/asn artık yukarıda ayrı gösterilir
            var sanitized = StripGeoFieldsForIndicators(detay).Trim();
            // Uses the trailing parenthesized block when there is one, otherwise the whole
            // stripped text; for example "precursor (beacon_yuksek:5, supheli_port:4444)" yields
            // the two indicator texts.
            var match = IndicatorBlockRegex.Match(sanitized);
            var block = match.Success ? match.Groups[1].Value : sanitized;

            foreach (var raw in block.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var localized = LocalizeIndicatorKey(raw.Trim());
                // Duplicates are detected on the localized text, so "c2" and
                // "network_c2_precursor" collapse into one entry, and first-seen order is kept.
                if (!string.IsNullOrEmpty(localized) && !result.Any(r => string.Equals(r, localized, StringComparison.OrdinalIgnoreCase)))
                    result.Add(localized);
            }

            return result;
        }

        private static string ResolveTip(Notification notification)
        {
            if (notification == null)
                return null;

            // A recognized ThreatName is used directly (trimmed); otherwise each text field is
            // scanned in the order ThreatName, Details, Message, Title, and the first inference
            // wins.
            if (IsKnownTip(notification.ThreatName))
                return notification.ThreatName.Trim();

            return InferTipFromText(notification.ThreatName)
                   ?? InferTipFromText(notification.Details)
                   ?? InferTipFromText(notification.Message)
                   ?? InferTipFromText(notification.Title);
        }

        private static string InferTipFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Code markers are matched against the lowercased text, English phrases
            // case-insensitively; the first matching group wins, so only four tips can ever be
            // inferred.
            var lower = text.ToLowerInvariant();
            if (lower.IndexOf("network_c2_precursor", StringComparison.Ordinal) >= 0
                || lower.IndexOf("c2/ransomware", StringComparison.Ordinal) >= 0
                || lower.IndexOf("beacon_yuksek", StringComparison.Ordinal) >= 0
                || lower.IndexOf("port_tarama_supheli", StringComparison.Ordinal) >= 0
                || lower.IndexOf("beacon_periyodik", StringComparison.Ordinal) >= 0
                || lower.IndexOf("supheli_port", StringComparison.Ordinal) >= 0
                || text.IndexOf("THREAT SIGNAL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "network_c2_precursor";
            }

            if (text.IndexOf("THREAT NEUTRALIZED", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("TEHDİT NÖTRALİZE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "threat_neutralized";
            }

            if (lower.IndexOf("vss_rollback", StringComparison.Ordinal) >= 0
                || text.IndexOf("VSS Rollback", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "vss_rollback_completed";
            }

            if (lower.IndexOf("honeypot", StringComparison.Ordinal) >= 0)
                return "honeypot_triggered";

            return null;
        }

        private static bool IsKnownTip(string tip)
        {
            if (string.IsNullOrWhiteSpace(tip))
                return false;
            // Unknown tips come back unchanged from GetTipText, so "foo" is not known but
            // "Contained" is, because it maps to a resource string.
            return !string.Equals(GetTipText(tip), tip, StringComparison.Ordinal);
        }

        private static string LocalizeStoredTitle(string title)
        {
            // Blank titles get the generic title; the rollback branch needs both "VSS" and either
            // "Rollback" or "Geri", and any other title is returned unchanged.
            if (string.IsNullOrWhiteSpace(title))
                return Localizer.Get("CommonMessageTitle");

            if (title.IndexOf("THREAT SIGNAL", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("TEHDİT SİNYALİ", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("СИГНАЛ УГРОЗЫ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Localizer.Get("ThreatSignalTitle");
            }

            if (title.IndexOf("THREAT NEUTRALIZED", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("TEHDİT NÖTRALİZE", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("УГРОЗА НЕЙТРАЛИЗОВАНА", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Localizer.Get("ThreatNeutralizedTitle");
            }

            if (title.IndexOf("VSS", StringComparison.OrdinalIgnoreCase) >= 0
                && (title.IndexOf("Rollback", StringComparison.OrdinalIgnoreCase) >= 0
                    || title.IndexOf("Geri", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return Localizer.Get("VssRollbackTitle");
            }

            return title;
        }

        private static bool LooksLikeTechnicalThreatPayload(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Besides fixed markers, any country=, org=, pid= or remote= field counts, so a
            // message containing "pid=42" is treated as technical.
            return text.IndexOf("THREAT SIGNAL", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("THREAT NEUTRALIZED", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("C2/ransomware", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("beacon_yuksek", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("beacon_periyodik", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("port_tarama_supheli", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("supheli_port", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("network_c2_precursor", StringComparison.OrdinalIgnoreCase) >= 0
                   || CountryRegex.IsMatch(text)
                   || OrgRegex.IsMatch(text)
                   || PidRegex.IsMatch(text)
                   || RemoteRegex.IsMatch(text);
        }

        private static string NormalizeTip(string tip)
        {
            return (tip ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static string ExtractMatch(Regex regex, string text)
        {
            // Returns the first match's group 1, trimmed, or null when the text is blank or does
            // not match.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var m = regex.Match(text);
            if (!m.Success)
                return null;

            return m.Groups[1].Value.Trim();
        }

        private static int ExtractPid(string text)
        {
            var raw = ExtractMatch(PidRegex, text);
            // TryParse fails on null and on values beyond int range, and both cases give 0.
            return int.TryParse(raw, out var pid) ? pid : 0;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first non-blank value, trimmed, or null when every value is blank.
            foreach (var v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }

            return null;
        }

        private static string Truncate(string value, int max)
        {
            // Null becomes empty; a longer value keeps max - 1 characters plus an ellipsis, so 70
            // characters at max 64 become 63 plus "…", exactly 64.
            if (string.IsNullOrEmpty(value) || value.Length <= max)
                return value ?? string.Empty;

            return value.Substring(0, max - 1) + "…";
        }
    }
}
