/*
 * Data shapes for JSON messages exchanged with the protection service over IPC, filled by
 * Newtonsoft.Json through their public setters. Each JsonProperty attribute fixes the wire key, so
 * a property can be renamed but its key string must stay exactly what the service sends; keys mix
 * Turkish and English. A key absent from a message leaves its property at the default (false, 0 or
 * null), so list properties such as Sonuclar, Konumlar, Surecler, Olaylar and Events can be null
 * and need a check before use.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SolleTec.Services
{
    internal sealed class IpcDecryptFile
    {
        [JsonProperty("yol")]
        public string Yol { get; set; }

        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("aile")]
        public string Aile { get; set; }
    }

    /// <summary>
    /// Decryption summary with two nested breakdowns: Sonuclar holds IpcDecryptFile entries and
    /// Konumlar holds IpcDecryptLocation entries, each location carrying its own
    /// Toplam/Cozulen/Basarisiz counts.
    /// </summary>
    internal sealed class IpcDecryptResult
    {
        [JsonProperty("toplam")]
        public int Toplam { get; set; }

        [JsonProperty("cozulen")]
        public int Cozulen { get; set; }

        [JsonProperty("basarisiz")]
        public int Basarisiz { get; set; }

        [JsonProperty("sonuclar")]
        public List<IpcDecryptFile> Sonuclar { get; set; }

        [JsonProperty("konumlar")]
        public List<IpcDecryptLocation> Konumlar { get; set; }
    }

    internal sealed class IpcDecryptLocation
    {
        [JsonProperty("yol")]
        public string Yol { get; set; }

        [JsonProperty("toplam")]
        public int Toplam { get; set; }

        [JsonProperty("cozulen")]
        public int Cozulen { get; set; }

        [JsonProperty("basarisiz")]
        public int Basarisiz { get; set; }
    }

    /// <summary>
    /// Unlike IpcDecryptFile, this type uses English keys (path, family, key_id), so a message
    /// shaped for one does not fill the other.
    /// </summary>
    internal sealed class IpcDecryptAttemptResult
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("key_id")]
        public string KeyId { get; set; }
    }

    /// <summary>
    /// Servisin dondurdugu tek bir surec kaydi.
    /// </summary>
    internal sealed class IpcDondurulanSurec
    {
        [JsonProperty("pid")]
        public int Pid { get; set; }

        [JsonProperty("ad")]
        public string Ad { get; set; }

        [JsonProperty("neden")]
        public string Neden { get; set; }

        [JsonProperty("yas_sn")]
        public long YasSn { get; set; }
    }

    internal sealed class IpcDondurulanListe
    {
        [JsonProperty("surecler")]
        public List<IpcDondurulanSurec> Surecler { get; set; }
    }

    /// <summary>
    /// Ok is read separately from the int counters, so a reply with Ok true can still carry zero in
    /// every counter.
    /// </summary>
    internal sealed class IpcContainResult
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("pid")]
        public int Pid { get; set; }

        [JsonProperty("terminated")]
        public int Terminated { get; set; }

        [JsonProperty("dumped")]
        public int Dumped { get; set; }

        [JsonProperty("keys_extracted")]
        public int KeysExtracted { get; set; }

        [JsonProperty("binary_quarantined")]
        public int BinaryQuarantined { get; set; }
    }

    /// <summary>
    /// Entries of IpcNetworkEventsResponse.Olaylar; Protocol and Direction arrive as free strings,
    /// so code comparing them must use the exact text the service sends.
    /// </summary>
    internal sealed class IpcNetworkEvent
    {
        [JsonProperty("ts")]
        public long Ts { get; set; }

        [JsonProperty("pid")]
        public int Pid { get; set; }

        [JsonProperty("process")]
        public string Process { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        [JsonProperty("direction")]
        public string Direction { get; set; }

        [JsonProperty("local_ip")]
        public string LocalIp { get; set; }

        [JsonProperty("local_port")]
        public int LocalPort { get; set; }

        [JsonProperty("remote_ip")]
        public string RemoteIp { get; set; }

        [JsonProperty("remote_port")]
        public int RemotePort { get; set; }
    }

    internal sealed class IpcNetworkEventsResponse
    {
        [JsonProperty("olaylar")]
        public List<IpcNetworkEvent> Olaylar { get; set; }
    }

    /// <summary>
    /// Shares the protocol and port keys with IpcFirewallPortRule, but carries ok where the rule
    /// carries action and reason.
    /// </summary>
    internal sealed class IpcFirewallPortResult
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }
    }

    internal sealed class IpcFirewallPortRule
    {
        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }

    /// <summary>
    /// Servisin Anti-Tamper paneli icin raporladigi canli durum.
    /// </summary>
    internal sealed class IpcAntiTamperStatus
    {
        [JsonProperty("etkin")]
        public bool Etkin { get; set; }

        [JsonProperty("self_protected")]
        public bool SelfProtected { get; set; }

        /// <summary>
        /// Integrity and Mod are strings rather than enums, so any value the service sends
        /// deserializes without error.
        /// </summary>
        [JsonProperty("integrity")]
        public string Integrity { get; set; }

        [JsonProperty("debugger_detected")]
        public bool DebuggerDetected { get; set; }

        [JsonProperty("safe_mode")]
        public bool SafeMode { get; set; }

        [JsonProperty("watchdog")]
        public bool Watchdog { get; set; }

        [JsonProperty("mod")]
        public string Mod { get; set; }
    }

    /// <summary>
    /// Telemetri panelinde gosterilen tek olay kaydi (olay adi ve sayacı).
    /// </summary>
    internal sealed class IpcTelemetryEvent
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("count")]
        public long Count { get; set; }
    }

    /// <summary>
    /// Servisin toplam + per-olay telemetri sayaclari.
    /// </summary>
    internal sealed class IpcTelemetrySummary
    {
        [JsonProperty("total")]
        public long Total { get; set; }

        /// <summary>
        /// Events stays null when its key is missing; Total is its own field and is not computed
        /// from the event counts here.
        /// </summary>
        [JsonProperty("events")]
        public List<IpcTelemetryEvent> Events { get; set; }
    }
}
