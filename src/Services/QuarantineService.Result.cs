/*
 * Plain data types returned by the quarantine operations and read from the native quarantine
 * database; they carry values only and hold no logic.
 */
using Newtonsoft.Json;

namespace SolleTec.Services
{
    /// <summary>Karantina işleminin sonuç dönüş tipi</summary>
    public class QuarantineResult
    {
        public bool Success { get; set; }
        public string EncryptedFilePath { get; set; }
        public string EncryptedFileName { get; set; }
        public string OriginalFileName { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>Karantinadan geri yükleme işleminin sonucu</summary>
    public class RestoreResult
    {
        public bool Success { get; set; }
        public string RestoredPath { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>Karantina günlük girdisi (Yönetim Paneli)</summary>
    public class QuarantineLogEntry
    {
        public string EncryptedFileName { get; set; }
        public string OriginalFileName { get; set; }
        public string OriginalPath { get; set; }
        /// <summary>
        /// Kept as text rather than DateTime, so its format is whatever the writer produced.
        /// </summary>
        public string QuarantinedDate { get; set; }
        public string ThreatLevel { get; set; }
        public string ThreatFamily { get; set; }
        public long FileSize { get; set; }
    }

    /// <summary>
    /// Maps one record of the native quarantine database JSON, whose keys are snake_case; the
    /// JsonProperty attributes bind them to these properties, and Timestamp stays a raw string
    /// rather than being parsed.
    /// </summary>
    internal sealed class NativeQuarantineDbItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("original_path")]
        public string OriginalPath { get; set; }

        [JsonProperty("stored_path")]
        public string StoredPath { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("threat_family")]
        public string ThreatFamily { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }
}
