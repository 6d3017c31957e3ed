/*
 * Sends management commands for system info, settings, scan history, firewall ports, quarantine,
 * USB scanning, isolation and protection modes to the protection service through
 * KorumaServisiIstemci.GonderJson, each on a thread-pool thread. Unlike the typed shelter client,
 * the queries return the raw reply text, with null turned into an empty string, and leave parsing
 * to the caller. Only the mode getters and IsolationGetAsync parse the reply here. State-changing
 * commands return a bool found by searching the reply for "ok":true. String values are escaped
 * with JsonEsc, while settings and scan-history entries are inserted as raw JSON.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Koruma servisine JSON komutları gönderen yönetim istemcisi (sistem bilgisi, ayarlar, firewall, karantina, USB ve koruma modları).
    /// </summary>
    internal static class ServiceIstemci
    {
        // ------------------------------ Sistem Bilgileri ------------------------------
        public static Task<string> SystemInfoAsync(CancellationToken ct) => QueryAsync("{\"komut\":\"SYSTEM_INFO\"}", ct);
        public static Task<string> UsbDevicesAsync(CancellationToken ct) => QueryAsync("{\"komut\":\"USB_DEVICES\"}", ct);
        public static Task<string> ScanHistoryAsync(CancellationToken ct) => QueryAsync("{\"komut\":\"SCAN_HISTORY\"}", ct);

        /// <summary>
        /// jsonEntry is inserted verbatim as the entry value, so it must already be valid JSON;
        /// null or empty text leaves the request malformed.
        /// </summary>
        public static Task<bool> ScanHistoryAddAsync(string jsonEntry, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"SCAN_HISTORY_ADD\",\"entry\":" + jsonEntry + "}", ct);

        public static Task<string> SettingsGetAsync(CancellationToken ct) => QueryAsync("{\"komut\":\"SETTINGS_GET\"}", ct);

        /// <summary>
        /// The settings object is spliced in unescaped, with the same rule that it must already be
        /// valid JSON.
        /// </summary>
        public static Task<bool> SettingsSetAsync(string jsonSettings, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"SETTINGS_SET\",\"ayarlar\":" + jsonSettings + "}", ct);

        // ------------------------------ Ağ Güvenliği ve Firewall ------------------------------
        public static Task<string> NetworkStatusAsync(CancellationToken ct) => QueryAsync("{\"komut\":\"NETWORK_STATUS\"}", ct);

        /// <summary>
        /// The port is written as a bare number, and a null protocol or reason becomes an empty
        /// string through JsonEsc.
        /// </summary>
        public static Task<bool> FirewallOpenPortAsync(int port, string protocol, string reason, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"FIREWALL_OPEN_PORT\",\"port\":" + port + ",\"protocol\":\"" + JsonEsc(protocol) + "\",\"reason\":\"" + JsonEsc(reason) + "\"}", ct);

        public static Task<bool> FirewallClosePortAsync(int port, string protocol, string reason, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"FIREWALL_CLOSE_PORT\",\"port\":" + port + ",\"protocol\":\"" + JsonEsc(protocol) + "\",\"reason\":\"" + JsonEsc(reason) + "\"}", ct);

        /// <summary>
        /// Reset sends only port and protocol, with no reason field.
        /// </summary>
        public static Task<bool> FirewallResetPortAsync(int port, string protocol, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"FIREWALL_RESET_PORT\",\"port\":" + port + ",\"protocol\":\"" + JsonEsc(protocol) + "\"}", ct);

        // ------------------------------ Karantina ------------------------------
        public static Task<string> QuarantineListAsync(CancellationToken ct) => QueryAsync("{\"komut\":\"QUARANTINE_LIST\"}", ct);

        public static Task<bool> QuarantineRestoreAsync(string id, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"QUARANTINE_RESTORE\",\"id\":\"" + JsonEsc(id) + "\"}", ct);

        public static Task<bool> QuarantineDeleteAsync(string id, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"QUARANTINE_DELETE\",\"id\":\"" + JsonEsc(id)+ "\"}", ct);

        // ------------------------------ USB Tarama ------------------------------
        /// <summary>Verilen sürücünün kökü için SCAN_FOLDER_START komutu gönderir (sürücü harfi "X:\" biçimine getirilir).</summary>
        public static Task<bool> ScanUsbDriveAsync(string driveLetter, CancellationToken ct)
        {
            // Trailing backslashes and colons are trimmed before ":\" is appended, so "E", "E:" and "E:\"
            // all map to "E:\".
            string root = (driveLetter ?? string.Empty).Trim().TrimEnd('\\').TrimEnd(':') + ":\\";
            // Serialized by Json.NET, so the backslash in the root path is escaped automatically.
            // The fixed fields set maxFileMb 1, timeoutPerFileSec 10, depth 0 and maxFiles 100 for
            // every drive.
            var req = new { komut = "SCAN_FOLDER_START", yol = root, maxFileMb = 1, timeoutPerFileSec = 10, depth = 0, maxFiles = 100 };
            return SendOkAsync(Newtonsoft.Json.JsonConvert.SerializeObject(req), ct);
        }

        // ------------------------------ Davranış / Uygulama Kontrolü ------------------------------
        public static async Task<string> UsbModeGetAsync(CancellationToken ct)
            => ExtractMode(await QueryAsync("{\"komut\":\"USB_STATUS\"}", ct).ConfigureAwait(false));

        public static Task<bool> UsbSetModeAsync(string mode, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"USB_SET_MODE\",\"mode\":\"" + JsonEsc(mode) + "\"}", ct);

        public static async Task<string> AppControlModeGetAsync(CancellationToken ct)
            => ExtractMode(await QueryAsync("{\"komut\":\"APPCONTROL_STATUS\"}", ct).ConfigureAwait(false));

        public static Task<bool> AppControlSetModeAsync(string mode, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"APPCONTROL_SET_MODE\",\"mode\":\"" + JsonEsc(mode) + "\"}", ct);

        public static Task<bool> AppControlSeedAsync(CancellationToken ct)
            => SendOkAsync("{\"komut\":\"APPCONTROL_SEED\"}", ct);

        public static Task<bool> IsolateNetworkAsync(CancellationToken ct)
            => SendOkAsync("{\"komut\":\"ISOLATE_NETWORK\"}", ct);

        public static Task<bool> UnisolateNetworkAsync(CancellationToken ct)
            => SendOkAsync("{\"komut\":\"UNISOLATE_NETWORK\"}", ct);

        /// <summary>Ağın izole olup olmadığını sorgular (yanıt yoksa veya isolated alanı yoksa null).</summary>
        public static async Task<bool?> IsolationGetAsync(CancellationToken ct)
        {
            string resp = await QueryAsync("{\"komut\":\"ISOLATION_STATUS\"}", ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(resp)) return null;
            try
            {
                var root = JObject.Parse(resp);
                // Unlike SendOkAsync, ok must be a real JSON boolean true; a missing ok, the
                // string "true" or false all give null.
                if (root["ok"] == null || root["ok"].Type != JTokenType.Boolean || !root["ok"].Value<bool>()) return null;
                // The null-conditional lets a reply without veri fall through to null instead of
                // throwing.
                var j = root["veri"]?["isolated"];
                if (j == null || j.Type == JTokenType.Null) return null;
                // isolated is accepted as a boolean or as text equal to "true" in any letter case.
                // Any other value, such as 1 or "yes", gives false rather than null.
                return j.Type == JTokenType.Boolean ? j.Value<bool>() : string.Equals(j.ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return null; }
        }

        public static async Task<string> HipsModeGetAsync(CancellationToken ct)
            => ExtractMode(await QueryAsync("{\"komut\":\"HIPS_STATUS\"}", ct).ConfigureAwait(false));

        public static Task<bool> HipsSetModeAsync(string mode, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"HIPS_SET_MODE\",\"mode\":\"" + JsonEsc(mode) + "\"}", ct);

        public static Task<bool> ExploitSetModeAsync(string mode, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"EXPLOIT_SET_MODE\",\"mode\":\"" + JsonEsc(mode) + "\"}", ct);

        public static Task<string> ExploitScanAsync(CancellationToken ct)
            => QueryAsync("{\"komut\":\"EXPLOIT_SCAN\"}", ct);

        public static Task<string> RootkitScanAsync(CancellationToken ct)
            => QueryAsync("{\"komut\":\"ROOTKIT_SCAN\"}", ct);

        private static string ExtractMode(string resp)
        {
            // The empty string from QueryAsync when the service gave no reply ends here as null.
            if (string.IsNullOrWhiteSpace(resp)) return null;
            try
            {
                var root = JObject.Parse(resp);
                var ok = root["ok"];
                // Same strict rule as IsolationGetAsync: only a JSON boolean ok equal to true lets
                // the mode through.
                if (ok == null || ok.Type != JTokenType.Boolean || !ok.Value<bool>()) return null;
                // The mode is returned in its text form, so a numeric mode comes back as digits; a
                // missing or blank mode gives null.
                string m = root["veri"]?["mode"]?.ToString();
                return string.IsNullOrWhiteSpace(m) ? null : m;
            }
            catch { return null; }
        }


        private static async Task<string> QueryAsync(string json, CancellationToken ct)
        {
            string resp = await Task.Run(() => KorumaServisiIstemci.GonderJson(json), ct).ConfigureAwait(false);
            // Null replies become an empty string, so callers of the raw queries never get null
            // from this method.
            return resp ?? string.Empty;
        }

        private static async Task<bool> SendOkAsync(string json, CancellationToken ct)
        {
            string resp = await Task.Run(() => KorumaServisiIstemci.GonderJson(json), ct).ConfigureAwait(false);
            // Same substring test as the shelter client, so a reply with a space after the colon
            // counts as failure.
            return !string.IsNullOrWhiteSpace(resp) && resp.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>JSON metin kaçışı (dış tırnaklar olmadan).</summary>
        private static string JsonEsc(string s)
        {
            // Null and empty input both become an empty string, so an omitted protocol, reason or
            // mode is sent as "".
            if (string.IsNullOrEmpty(s)) return "";
            string esc = JsonConvert.ToString(s); // tırnak, ters bölü ve kontrol karakterlerini kaçırır
            // JsonConvert.ToString dış tırnaklarla döner; iç kısmı al.
            return esc.Length >= 2 ? esc.Substring(1, esc.Length - 2) : esc;
        }
    }
}
