/*
 * Listens for events the collector publishes and, for network C2 detections, asks the protection
 * service to block the remote IPv4 address. It then publishes a "firewall.block" event that
 * records whether the block worked. Baslat and Durdur add and remove the OnOlay handler, and
 * OnOlay hands each event to the thread pool. HandleAsync lets one worker at a time process
 * events, queueing others in _pending and draining the queue until it is empty. HandleCoreAsync
 * checks settings for each event. TryBlockRemoteIpAsync skips private addresses, applies a
 * 10-minute per-IP cooldown kept in _recent, and sends BLOCK_IP, retrying with SGB_BLOCK when that
 * command is not recognised.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;

namespace SolleTec.Services
{
    /// <summary>
    /// Guvenlik olaylarina (ornegin ag C2 sezgisi) otomatik mudahale
    /// uygular: ozel aga ait olmayan uzak IP'yi koruma servisine BLOCK_IP
    /// komutuyla engeller. Yalnizca RealTimeProtection acikken ve koruma
    /// duraklatilmamisken calisir.
    /// </summary>
    public sealed class AutomatedResponseService
    {
        private static readonly Lazy<AutomatedResponseService> Lazy = new Lazy<AutomatedResponseService>(() => new AutomatedResponseService());
        public static AutomatedResponseService Instance { get { return Lazy.Value; } }

        /// <summary>
        /// Maps "block:&lt;ip&gt;" to the UTC time of the last block attempt. The entry is removed
        /// when that attempt fails, and PruneRecent keeps the dictionary small.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _recent = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Holds events that arrive while a worker is busy. Once PendingAzami entries are waiting,
        /// further events are dropped.
        /// </summary>
        private readonly ConcurrentQueue<OlayKaydi> _pending = new ConcurrentQueue<OlayKaydi>();
        private int _busy;
        private bool _subscribed;

        private const int PendingAzami = 256;

        public void Baslat()
        {
            // Guards against subscribing twice, which would make OnOlay handle every event twice.
            if (_subscribed) return;
            OlayToplayici.Ornek.OlayYayinda += OnOlay;
            _subscribed = true;
        }

        public void Durdur()
        {
            if (!_subscribed) return;
            OlayToplayici.Ornek.OlayYayinda -= OnOlay;
            _subscribed = false;
        }

        private static readonly Regex IpRegex = new Regex(
            @"\b(?:(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\b",
            RegexOptions.Compiled);

        private void OnOlay(object sender, OlayKaydi e)
        {
            if (e == null) return;
            // Moving the work to the pool keeps the publishing thread from waiting on settings
            // loads and service calls.
            _ = Task.Run(() => HandleAsync(e));
        }

        private async Task HandleAsync(OlayKaydi e)
        {
            // The first caller becomes the worker. Later callers only enqueue their event, up to
            // PendingAzami, and return.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                if (_pending.Count < PendingAzami)
                {
                    _pending.Enqueue(e);
                }
                return;
            }
            try
            {
                OlayKaydi current = e;
                // Processes its own event, then drains the queue. Each event's exception is logged
                // on its own, so one failure does not stop the drain.
                while (current != null)
                {
                    try
                    {
                        await HandleCoreAsync(current).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogDebug("AutomatedResponse atlandı: " + ex.Message, "AutomatedResponse");
                    }

                    if (!_pending.TryDequeue(out current))
                    {
                        current = null;
                    }
                }
            }
            finally
            {
                // An event enqueued after the last failed TryDequeue but before the flag reset
                // would have no worker. Dequeuing once more and starting a new worker picks it up.
                Interlocked.Exchange(ref _busy, 0);
                if (_pending.TryDequeue(out var leftover) && leftover != null)
                {
                    _ = Task.Run(() => HandleAsync(leftover));
                }
            }
        }

        private async Task HandleCoreAsync(OlayKaydi e)
        {
            // Settings are reloaded for every event, so turning real-time protection off stops
            // automatic responses without a restart.
            var ayar = SettingsManager.Load();
            if (ayar == null || !ayar.RealTimeProtection)
            {
                return; // Yalnizca korumalar acikken otomatik mudahale.
            }

            // The pause deadline is compared with local DateTime.Now. No response happens while it
            // lies in the future.
            if (ayar.ProtectionPausedUntil.HasValue && ayar.ProtectionPausedUntil.Value > DateTime.Now)
            {
                return;
            }

            var taxonomy = SecurityEventPresenter.ResolveTaxonomy(e);
            // Both taxonomies reach here, but TryBlockRemoteIpAsync filters further.
            if (taxonomy == "network.c2" || taxonomy == "firewall.block")
            {
                await TryBlockRemoteIpAsync(e).ConfigureAwait(false);
            }
        }

        private async Task TryBlockRemoteIpAsync(OlayKaydi e)
        {
            string tip = null;
            e.EkAlanlar?.TryGetValue("tip", out tip);
            // Continues only when tip is network_c2_precursor (case-insensitive) or the taxonomy
            // is network.c2. A null EkAlanlar leaves tip null.
            if (!string.Equals(tip, "network_c2_precursor", StringComparison.OrdinalIgnoreCase) &&
                SecurityEventPresenter.ResolveTaxonomy(e) != "network.c2")
            {
                return; // Yalniz C2 sezgisi
            }

            string uzak = null;
            e.EkAlanlar?.TryGetValue("UzakAdres", out uzak);
            if (string.IsNullOrWhiteSpace(uzak)) return;

            var m = IpRegex.Match(uzak);
            // Skips the event when no IPv4 text is found, the match does not parse, or the address
            // is loopback.
            if (!m.Success || !IPAddress.TryParse(m.Value, out IPAddress ip) || IPAddress.IsLoopback(ip))
            {
                return;
            }

            var ipStr = ip.ToString();
            // Private, reserved and multicast addresses, as decided by IsPrivate, are never
            // blocked.
            if (IsPrivate(ip)) return;

            // Tekrar etme soguma
            var anahtar = "block:" + ipStr;
            // For example, if an IP was sent at 12:00, a new event for it at 12:05 is skipped, and
            // one at 12:11 sends the command again.
            if (_recent.TryGetValue(anahtar, out DateTime son) && DateTime.UtcNow - son < TimeSpan.FromMinutes(10))
            {
                return;
            }
            _recent[anahtar] = DateTime.UtcNow;

            // Bellek sinirli kalsin
            PruneRecent();

            // The JSON is built by hand. Escape doubles backslashes and escapes quotes before the
            // value is inserted.
            var json = "{\"komut\":\"BLOCK_IP\",\"ip\":\"" + Escape(ipStr) + "\",\"reason\":\"auto_c2\"}";
            var yanit = await Task.Run(() => KorumaServisiIstemci.GonderSgbJson(json)).ConfigureAwait(false);
            // An empty reply, or a reply containing either of these markers, causes a single retry
            // of the same IP with the SGB_BLOCK command.
            if (string.IsNullOrWhiteSpace(yanit) || yanit.IndexOf("KHV-404", StringComparison.OrdinalIgnoreCase) >= 0
                || yanit.IndexOf("Bilinmeyen komut", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                json = "{\"komut\":\"SGB_BLOCK\",\"ip\":\"" + Escape(ipStr) + "\",\"reason\":\"auto_c2\"}";
                yanit = await Task.Run(() => KorumaServisiIstemci.GonderSgbJson(json)).ConfigureAwait(false);
            }

            // Success is a case-insensitive substring search for "ok":true, written with no space,
            // in the raw reply text; the reply is not parsed as JSON.
            bool ok = !string.IsNullOrWhiteSpace(yanit) && yanit.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!ok)
            {
                // Dropping the cooldown after a failure lets the next C2 event for this IP try
                // again at once.
                _recent.TryRemove(anahtar, out _);
            }

            // The reply is cut to 120 characters in the security log.
            LoggingService.LogSecurity((ok ? "AUTO-RESPONSE: C2 IP engellendi " : "AUTO-RESPONSE: C2 IP ENGELLENEMEDI ") + ipStr + " | " + Truncate(yanit, 120), "AutomatedResponse");

            // The new event is linked to the triggering event through IliskiKimligi and the
            // parent_event field.
            var olay = new OlayKaydi
            {
                OlayKimligi = Guid.NewGuid().ToString("N"),
                Zaman = DateTime.UtcNow,
                OlayTuru = "firewall.block",
                Taxonomy = "firewall.block",
                Status = ok ? "blocked" : "detected",
                Risk = "high",
                Onem = OnemSeviyesi.Yuksek.ToString(),
                IliskiKimligi = e.IliskiKimligi,
                Actions = new System.Collections.Generic.List<string> { ok ? "auto_block_ip" : "auto_block_ip_failed", ipStr }
            };
            olay.EkAlanlar["blocked_ip"] = ipStr;
            olay.EkAlanlar["parent_event"] = e.OlayKimligi ?? "";
            OlayToplayici.Ornek.GuvenlikOlayiEkle(olay);
        }

        private void PruneRecent()
        {
            // Nothing is pruned below 1024 entries. Above that, entries older than 30 minutes are
            // removed. If more than 2048 remain, everything is cleared, including cooldowns that
            // are still active.
            if (_recent.Count < 1024) return;
            var cutoff = DateTime.UtcNow.AddMinutes(-30);
            foreach (var kv in _recent)
            {
                if (kv.Value < cutoff) _recent.TryRemove(kv.Key, out _);
            }
            if (_recent.Count > 2048) _recent.Clear();
        }

        /// <summary>
        /// Returns true for addresses that must not be blocked: null, and the listed IPv6 and IPv4
        /// special ranges. An IPv4-mapped IPv6 address is judged by its IPv4 part.
        /// </summary>
        internal static bool IsPrivate(IPAddress ip)
        {
            if (ip == null) return true;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || ip.Equals(IPAddress.IPv6Any))
                    return true;
                var b6 = ip.GetAddressBytes();
                // Masking the low bit of the first byte matches both 0xFC and 0xFD.
                if ((b6[0] & 0xFE) == 0xFC) return true; // ULA fc00::/7
                if (ip.IsIPv4MappedToIPv6) return IsPrivate(ip.MapToIPv4());
                return false;
            }
            var b = ip.GetAddressBytes();
            // An address that is not IPv6 and not 4 bytes long is treated as private, so it is
            // never blocked.
            if (b.Length != 4) return true;
            if (b[0] == 0) return true;                 // 0.0.0.0/8
            if (b[0] == 10) return true;                // 10.0.0.0/8
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true; // 100.64.0.0/10 CGNAT
            if (b[0] == 127) return true;              // 127.0.0.0/8
            if (b[0] == 169 && b[1] == 254) return true;// 169.254.0.0/16 APIPA
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
            if (b[0] == 192 && b[1] == 0 && b[2] == 0) return true;   // 192.0.0.0/24
            if (b[0] == 192 && b[1] == 168) return true;               // 192.168.0.0/16
            if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) return true;// 198.18.0.0/15 benchmarking
            // First octets 224 and above cover multicast, the 240 range and the broadcast address
            // 255.255.255.255.
            if (b[0] >= 224) return true;               // multicast + rezerve (224.0.0.0+)
            return false;
        }

        private static string Escape(string s)
        {
            // A null input becomes an empty string before escaping.
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Truncate(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Returns an empty string for null or empty input, and otherwise at most the first n
            // characters.
            return s.Length <= n ? s : s.Substring(0, n);
        }
    }
}
