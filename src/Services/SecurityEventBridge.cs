/*
 * Turns block actions taken elsewhere into "firewall.block" security events, with one method each
 * for ports, domains and IPs. Each method builds an OlayKaydi with a new id and the current UTC
 * time, fills EkAlanlar, and passes it to OlayToplayici.Ornek.GuvenlikOlayiEkle. Exceptions are
 * logged at debug level and not rethrown, so the caller's blocking flow continues. The domain and
 * IP methods emit only on success with a non-blank value, while the port method always emits.
 */
using System;
using System.Collections.Generic;
using SolleTec.EdrEdx.Altyapi;

namespace SolleTec.Services
{
    /// <summary>
    /// Engelleme aksiyonlarini (port, domain, IP) guvenlik olayi olarak
    /// EDR/EDX olay akisina katar.
    /// </summary>
    public static class SecurityEventBridge
    {
        /// <summary>
        /// Takes no success flag, so an event is emitted on every call, at medium risk.
        /// </summary>
        public static void EmitFirewallPortBlock(int port, string protocol, string reason)
        {
            try
            {
                var olay = new OlayKaydi
                {
                    OlayKimligi = Guid.NewGuid().ToString("N"),
                    Zaman = DateTime.UtcNow,
                    OlayTuru = "firewall.block",
                    Taxonomy = "firewall.block",
                    Status = "blocked",
                    Risk = "medium",
                    Onem = OnemSeviyesi.Orta.ToString(),
                    Actions = new List<string> { "firewall_close_port" }
                };
                olay.EkAlanlar["port"] = port.ToString();
                // A null protocol is recorded as "TCP"; an empty string is kept as it is.
                olay.EkAlanlar["protocol"] = protocol ?? "TCP";
                // A blank reason is left out entirely rather than stored as an empty field.
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    olay.EkAlanlar["reason"] = reason;
                }
                OlayToplayici.Ornek.GuvenlikOlayiEkle(olay);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Firewall event emit atlandi: " + ex.Message, "SecurityEventBridge");
            }
        }

        public static void EmitDomainBlock(string domain, string reason, bool success)
        {
            // Failed blocks and blank domains produce no event.
            if (!success || string.IsNullOrWhiteSpace(domain))
            {
                return;
            }

            try
            {
                var olay = new OlayKaydi
                {
                    OlayKimligi = Guid.NewGuid().ToString("N"),
                    Zaman = DateTime.UtcNow,
                    OlayTuru = "firewall.block",
                    Taxonomy = "firewall.block",
                    Status = "blocked",
                    Risk = "high",
                    Onem = OnemSeviyesi.Yuksek.ToString(),
                    TitleKey = "SecurityEvent_FirewallBlock_Title",
                    Actions = new List<string> { "sgb_block_domain", domain.Trim() }
                };
                // The trimmed domain goes into both the action list and the domain field.
                olay.EkAlanlar["domain"] = domain.Trim();
                olay.EkAlanlar["tip"] = "phishing_domain_blocked";
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    olay.EkAlanlar["reason"] = reason;
                }
                OlayToplayici.Ornek.GuvenlikOlayiEkle(olay);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Domain block event emit atlandi: " + ex.Message, "SecurityEventBridge");
            }
        }

        public static void EmitIpBlock(string ip, string reason, bool success)
        {
            // Failed blocks and blank values produce no event. The IP text itself is not
            // validated.
            if (!success || string.IsNullOrWhiteSpace(ip))
            {
                return;
            }

            try
            {
                var olay = new OlayKaydi
                {
                    OlayKimligi = Guid.NewGuid().ToString("N"),
                    Zaman = DateTime.UtcNow,
                    OlayTuru = "firewall.block",
                    Taxonomy = "firewall.block",
                    Status = "blocked",
                    Risk = "high",
                    Onem = OnemSeviyesi.Yuksek.ToString(),
                    Actions = new List<string> { "sgb_block_ip", ip.Trim() }
                };
                olay.EkAlanlar["blocked_ip"] = ip.Trim();
                // The trimmed IP is stored under both blocked_ip and UzakAdres. These events set
                // no tip field.
                olay.EkAlanlar["UzakAdres"] = ip.Trim();
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    olay.EkAlanlar["reason"] = reason;
                }
                OlayToplayici.Ornek.GuvenlikOlayiEkle(olay);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("IP block event emit atlandi: " + ex.Message, "SecurityEventBridge");
            }
        }
    }
}
