/*
 * Records SHA-256 hashes of files flagged at a critical level in a local text list under the
 * common application data folder, and queues each such detection as a JSON line for upload to a
 * server. RecordIfHighConfidence appends to both files under the Sync lock.
 * FlushPendingToServerAsync moves the queue file aside, posts each line, and appends failed lines
 * back to the queue path. HashExists keeps an in-memory set of known hashes that is rebuilt
 * whenever the list file's last write time changes.
 */
using SolleTec.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    internal static class ThreatHashStore
    {
        /// <summary>
        /// Size cap on the pending queue file; once it is reached, new detections still go into the
        /// hash list but are not queued.
        /// </summary>
        private const long KuyrukAzamiBayt = 5L * 1024 * 1024;

        private static readonly object Sync = new object();
        private static readonly string ProgramDataRoot =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Peldano");
        private static readonly string HashDbPath = Path.Combine(ProgramDataRoot, "hashes.txt");
        private static readonly string PendingServerQueuePath = Path.Combine(
            ProgramDataRoot, "db", "pending_hash_submissions.jsonl");

        /// <summary>
        /// One client is reused for every upload; each request times out after 15 seconds.
        /// </summary>
        private static readonly HttpClient SharedHttp = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Hash listesini bellekte tutan bir cache; dosyanın son yazılma zamanı
        /// (mtime) değişmedikçe cache geçerli sayılıyor. Kendi yazdığımız bir hash
        /// AppendAllText ile diske de ekleniyor ve cache'e de anında ekleniyor, yine
        /// de her HashExists çağrısı dosyanın mtime'ını kontrol ediyor, sadece gerçekten
        /// dosya değiştiyse yeniden okuma yapıyoruz (dış süreçlerin eklediği hash'ler
        /// için de doğruluk korunuyor).
        /// </summary>
        private static HashSet<string> _hashCache;
        /// <summary>
        /// Last write time the cache was built from; when the file is missing the stamp is also
        /// MinValue, so only the null check forces the first load.
        /// </summary>
        private static DateTime _hashCacheStampUtc = DateTime.MinValue;

        public static void RecordIfHighConfidence(string filePath, string threatLevel, string threatName)
        {
            // Only critical-level detections of files that still exist are recorded.
            if (!IsHighConfidenceThreat(threatLevel) || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                var hash = ComputeSha256(filePath);
                if (string.IsNullOrWhiteSpace(hash))
                {
                    return;
                }

                // SanitizeLabel keeps only letters, digits, dot, underscore and dash, which also
                // keeps commas out of the comma-separated list line.
                var normalizedName = string.IsNullOrWhiteSpace(threatName)
                    ? "Peldano.HighConfidence.Malware"
                    : SanitizeLabel(threatName);

                lock (Sync)
                {
                    Directory.CreateDirectory(ProgramDataRoot);
                    Directory.CreateDirectory(Path.GetDirectoryName(PendingServerQueuePath));

                    // HashExists takes Sync again, which is allowed on the same thread. The list
                    // gets each hash once, but the queue line below is written on every call, so a
                    // repeated detection is queued again.
                    if (!HashExists(hash))
                    {
                        File.AppendAllText(HashDbPath, hash + "," + normalizedName + Environment.NewLine);
                        // This does not update the stamp, and the append changes the file's last
                        // write time, so the next HashExists rebuilds the set from the file
                        // anyway.
                        _hashCache?.Add(hash);
                    }

                    var pending = new PendingHashSubmission
                    {
                        Sha256 = hash,
                        ThreatName = normalizedName,
                        ThreatLevel = threatLevel,
                        AddedUtc = DateTime.UtcNow
                    };

                    if (KuyrukSiniriAsildi(PendingServerQueuePath))
                    {
                        LoggingService.LogWarning(
                            "Bekleyen hash kuyrugu 5 MB sinirinda; yeni kayit eklenmedi",
                            "ThreatHashStore");
                    }
                    else
                    {
                        File.AppendAllText(PendingServerQueuePath,
                            JsonConvert.SerializeObject(pending) + Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("High-confidence threat hash could not be recorded", "ThreatHashStore", ex);
            }
        }

        /// <summary>
        /// Returns without touching the queue unless the queue file exists, automatic submission is
        /// on, and both a store URL and an API key resolve.
        /// </summary>
        public static async Task FlushPendingToServerAsync(CancellationToken cancellationToken = default)
        {
            if (!File.Exists(PendingServerQueuePath))
            {
                return;
            }

            var settings = SettingsManager.Load();
            if (!settings.AutomaticSampleSubmission)
            {
                return;
            }

            var storeUrl = settings.WooCommerceStoreUrl?.Trim();
            var apiKey = SecretVaultService.Resolve("KavRestApiKey", "KavRestApiKey", string.Empty);
            if (string.IsNullOrWhiteSpace(storeUrl) || string.IsNullOrWhiteSpace(apiKey))
            {
                return;
            }

            List<string> lines;
            string processingPath;
            lock (Sync)
            {
                if (!File.Exists(PendingServerQueuePath))
                {
                    return;
                }
                // Renaming to a unique name under the lock lets new detections start a fresh queue
                // file while uploads run without the lock, and keeps two concurrent flushes from
                // taking the same lines.
                processingPath = PendingServerQueuePath + ".processing-" + Guid.NewGuid().ToString("N");
                File.Move(PendingServerQueuePath, processingPath);
                lines = File.ReadAllLines(processingPath)
                    .Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            }

            if (lines.Count == 0)
            {
                TryDeleteFile(processingPath);
                return;
            }

            var remaining = new List<string>();
            var index = 0;
            System.Runtime.ExceptionServices.ExceptionDispatchInfo iptal = null;
            foreach (var line in lines)
            {
                index++;

                PendingHashSubmission payload;
                try
                {
                    payload = JsonConvert.DeserializeObject<PendingHashSubmission>(line);
                }
                catch
                {
                    // Lines that fail to parse or have no hash are dropped for good: they never
                    // enter remaining, and the processing file is deleted.
                    continue;
                }

                if (payload == null || string.IsNullOrWhiteSpace(payload.Sha256))
                {
                    continue;
                }

                // The body carries the machine name as machine_id; AddedUtc is not sent.
                var req = new
                {
                    sha256 = payload.Sha256,
                    threat_name = payload.ThreatName,
                    threat_level = payload.ThreatLevel,
                    machine_id = Environment.MachineName
                };

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Built again for each line, so EnforceHttps logs its upgrade warning once per
                    // line sent.
                    var url = EnforceHttps(storeUrl.TrimEnd('/')) + "/api/kav/v1/threat/hash/submit";
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.TryAddWithoutValidation("x-kav-api-key", apiKey);
                        request.Content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
                        using (var response = await SharedHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                // A non-success status keeps the line for a later flush, as the
                                // general catch below does for network errors.
                                remaining.Add(line);
                            }
                        }
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // The cancelled line and every unsent line after it go back to the queue
                    // along with earlier failures; the cancellation is rethrown once they are
                    // written and the processing file is removed.
                    remaining.AddRange(lines.Skip(index - 1));
                    // Captured rather than thrown here, so the requeue and cleanup below still run
                    // and the original stack trace is kept when Throw runs.
                    iptal = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
                    break;
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning("Threat hash server sync failed: " + ex.Message, "ThreatHashStore");
                    remaining.Add(line);
                }
            }

            if (remaining.Count > 0)
            {
                lock (Sync)
                {
                    // İşlenirken gelen yeni kayıtlar korunarak kalanlar geri yazılır.
                    Directory.CreateDirectory(Path.GetDirectoryName(PendingServerQueuePath));
                    // Retried lines land after any detections queued during the upload, so line
                    // order across flushes is not kept.
                    File.AppendAllText(PendingServerQueuePath, string.Join(Environment.NewLine, remaining) + Environment.NewLine);
                }
            }
            // If this delete fails, the file stays under its unique name, and later flushes never
            // read it because they look only at the queue path.
            TryDeleteFile(processingPath);
            iptal?.Throw();
        }

        /// <summary>
        /// Bekleyen hash kuyruk dosyası bayt sınırına ulaştı mı.
        /// </summary>
        private static bool KuyrukSiniriAsildi(string path)
        {
            try
            {
                // If the size cannot be read, the file counts as under the limit.
                return File.Exists(path) && new FileInfo(path).Length >= KuyrukAzamiBayt;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// İşlenmiş kuyruk dosyasını best-effort şekilde siler; silinemediğinde uyarı loglanır.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning(
                    "Islenmis hash kuyruk dosyasi silinemedi: " + ex.Message,
                    "ThreatHashStore");
            }
        }

        /// <summary>
        /// Trims and ignores case, e.g. " Critical " and "KRITIK" qualify, "high" does not.
        /// </summary>
        public static bool IsHighConfidenceThreat(string threatLevel)
        {
            if (string.IsNullOrWhiteSpace(threatLevel))
            {
                return false;
            }

            var normalized = threatLevel.Trim().ToLowerInvariant();
            return normalized == "kritik" || normalized == "critical";
        }

        private static bool HashExists(string sha256)
        {
            lock (Sync)
            {
                // Dosya varsa son yazılma zamanı; yoksa MinValue. Bayat kalmasın diye
                // explicit bir null cache kontrolü de yapıyoruz.
                var stamp = File.Exists(HashDbPath)
                    ? File.GetLastWriteTimeUtc(HashDbPath)
                    : DateTime.MinValue;

                if (_hashCache == null || stamp != _hashCacheStampUtc)
                {
                    // The comparer ignores case, so uppercase hashes added to the file by other
                    // processes match the lowercase ones ComputeSha256 produces.
                    var fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (File.Exists(HashDbPath))
                    {
                        foreach (var line in File.ReadLines(HashDbPath))
                        {
                            // Only the text before the first comma counts as the hash; a line with
                            // no comma, or one starting with a comma, is kept whole after
                            // trimming.
                            var comma = line.IndexOf(',');
                            var rec = (comma > 0 ? line.Substring(0, comma) : line).Trim();
                            if (!string.IsNullOrWhiteSpace(rec))
                            {
                                fresh.Add(rec);
                            }
                        }
                    }
                    _hashCache = fresh;
                    _hashCacheStampUtc = stamp;
                }

                return _hashCache.Contains(sha256);
            }
        }

        /// <summary>
        /// http:// panel URL'sini https:// olarak yükseltir, böylece API anahtarı düz metin gitmez;
        /// loopback (yerel geliştirme) için http istisna olarak tutuluyor.
        /// </summary>
        private static string EnforceHttps(string url)
        {
            if (string.IsNullOrWhiteSpace(url)
                || !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            if (url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            LoggingService.LogWarning(
                "Panel URL'si http -> https yukseltildi (API anahtari duz metin gitmeyecek)",
                "ThreatHashStore");
            // Only the scheme changes; host, port and path stay as given.
            return "https://" + url.Substring("http://".Length);
        }

        private static string ComputeSha256(string filePath)
        {
            // FileShare.ReadWrite lets the file be hashed while another process has it open for
            // writing.
            using (var sha256 = SHA256.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Yields 64 lowercase hex characters, the same form stored in the list and sent to
                // the server.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static string SanitizeLabel(string value)
        {
            var safe = new string(value.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-').ToArray());
            // If no character survives the filter, the default label is used.
            return string.IsNullOrWhiteSpace(safe) ? "Peldano.HighConfidence.Malware" : safe;
        }

        /// <summary>
        /// The JsonProperty names give the snake_case keys of each queue line; AddedUtc is stored
        /// there but never sent.
        /// </summary>
        private sealed class PendingHashSubmission
        {
            [JsonProperty("sha256")]
            public string Sha256 { get; set; }
            [JsonProperty("threat_name")]
            public string ThreatName { get; set; }
            [JsonProperty("threat_level")]
            public string ThreatLevel { get; set; }
            [JsonProperty("added_utc")]
            public DateTime AddedUtc { get; set; }
        }
    }
}
