/*
 * Keeps the history of finished scans as a single JSON document under ProgramData and returns it
 * sorted, filtered and summarised. The static constructor prepares the folder and copies an older
 * per-user history once. After that, reads and writes go through LoadHistory and SaveHistory under
 * one lock. Saving writes a temp file and swaps it in, keeping the previous file as .bak, then
 * grants the Users group modify rights. Loading falls back to that .bak when the main file is
 * missing, deserializes to null or cannot be parsed. The model classes that follow hold the
 * records and the display values bound by the history viewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    /// <summary>
    /// Tarama geçmişi servisi - Geçmiş taramaları kaydet ve izle
    /// </summary>
    public static class ScanHistoryService
    {
        /// <summary>
        /// Shared by all Windows users of the machine rather than per profile; the .bak, .tmp and
        /// .corrupt-* files are named from this path.
        /// </summary>
        private static readonly string HistoryDbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peldano",
            "scan_history.json"
        );

        /// <summary>
        /// Serialises the load-modify-save in LogScanSession against readers and ClearHistory, but
        /// only within this process.
        /// </summary>
        private static readonly object HistoryLock = new object();

        static ScanHistoryService()
        {
            // Tarama geçmişini ProgramData altında tut; eski kurulum dosyasını taşı.
            try
            {
                // ProgramData/Peldano dizininin var olduğundan emin ol
                string dir = Path.GetDirectoryName(HistoryDbPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Migration runs only while no shared file exists, and the copy uses overwrite
                // false, so existing shared history is never replaced; the old per-user file is
                // left in place.
                if (!File.Exists(HistoryDbPath))
                {
                    string oldPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "SolleTec",
                        "scan_history.json");

                    if (File.Exists(oldPath))
                    {
                        File.Copy(oldPath, HistoryDbPath, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; later loads then fall back to the backup or an empty
                // history.
                LoggingService.LogError("Failed to initialize scan history service: " + ex.Message, "ScanHistoryService", null);
            }
        }

        /// <summary>
        /// Tarama sonucu kaydet
        /// </summary>
        public static void LogScanSession(ScanHistoryEntry scanEntry)
        {
            try
            {
                lock (HistoryLock)
                {
                    var history = LoadHistory();
                    history.Scans.Add(scanEntry);

                    // Maksimum 1000 kayıt tut
                    if (history.Scans.Count > 1000)
                    {
                        // The trim keeps the 1000 newest entries by ScanDate, not the last 1000
                        // added. An entry whose ScanDate is older than all 1000 kept entries is
                        // dropped at once.
                        history.Scans = history.Scans
                            .OrderByDescending(s => s.ScanDate)
                            .Take(1000)
                            .ToList();
                    }

                    history.LastUpdated = DateTime.UtcNow;
                    // SaveHistory logs and swallows its own errors, so the catch below only sees
                    // load or logging failures.
                    SaveHistory(history);

                    LoggingService.LogInfo($"Logged scan session: {scanEntry.ScanType} on {scanEntry.ScanDate:yyyy-MM-dd HH:mm}", "ScanHistoryService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to log scan session: {ex.Message}", "ScanHistoryService", ex);
            }
        }

        /// <summary>
        /// Tüm taramaları getir
        /// </summary>
        public static List<ScanHistoryEntry> GetAllScans()
        {
            try
            {
                lock (HistoryLock)
                {
                    var history = LoadHistory();
                    // Newest first; GetStatistics relies on this order for LastScanDate.
                    return history.Scans
                        .OrderByDescending(s => s.ScanDate)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to get scan history: {ex.Message}", "ScanHistoryService", ex);
                // An empty list rather than null, so callers can enumerate the result directly.
                return new List<ScanHistoryEntry>();
            }
        }

        /// <summary>
        /// Tarih aralığında taramaları getir
        /// </summary>
        public static List<ScanHistoryEntry> GetScansInRange(DateTime fromDate, DateTime toDate)
        {
            try
            {
                // Both bounds are inclusive and are compared as plain DateTime values with no
                // time-zone conversion. A toDate of midnight therefore excludes scans later that
                // same day.
                return GetAllScans()
                    .Where(s => s.ScanDate >= fromDate && s.ScanDate <= toDate)
                    .ToList();
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to get scans in range: {ex.Message}", "ScanHistoryService", ex);
                return new List<ScanHistoryEntry>();
            }
        }

        /// <summary>
        /// Belirli tipteki taramaları getir
        /// </summary>
        public static List<ScanHistoryEntry> GetScansByType(string scanType)
        {
            try
            {
                // Case-insensitive substring match: a scanType of "quick" matches a stored "Quick
                // Scan". A blank scanType returns nothing, and entries without a ScanType are
                // skipped.
                return GetAllScans()
                    .Where(s => !string.IsNullOrEmpty(s?.ScanType) &&
                                !string.IsNullOrWhiteSpace(scanType) &&
                                s.ScanType.IndexOf(scanType, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to get scans by type: {ex.Message}", "ScanHistoryService", ex);
                return new List<ScanHistoryEntry>();
            }
        }

        /// <summary>
        /// Tarama geçmişini temizle
        /// </summary>
        public static void ClearHistory()
        {
            try
            {
                lock (HistoryLock)
                {
                    // Both the main file and the .bak must go; if the .bak were left, LoadHistory
                    // would restore the cleared history on the next read.
                    if (File.Exists(HistoryDbPath))
                    {
                        File.Delete(HistoryDbPath);
                    }

                    string bakPath = HistoryDbPath + ".bak";
                    if (File.Exists(bakPath))
                    {
                        File.Delete(bakPath);
                    }

                    LoggingService.LogInfo("Scan history cleared", "ScanHistoryService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to clear scan history: {ex.Message}", "ScanHistoryService", ex);
            }
        }

        /// <summary>
        /// Tarama istatistiklerini getir
        /// </summary>
        public static ScanStatistics GetStatistics()
        {
            try
            {
                // The list arrives newest first, so FirstOrDefault below gives the latest scan, or
                // null when there are none.
                var scans = GetAllScans();

                // The average is taken over ticks: durations of 30 s and 90 s give 60 s, and with
                // no scans Zero is used because Average throws on an empty sequence. ScansByType
                // groups exact ScanType strings, so "Quick" and "quick" are separate keys.
                // ThreatsByMonth counts only scans from the last 12 months before today; a scan in
                // month 3 of year Y lands under "Y-03", and months without scans are absent rather
                // than zero.
                return new ScanStatistics
                {
                    TotalScans = scans.Count,
                    TotalFilesScanned = scans.Sum(s => s.FilesScanned),
                    TotalThreatsFound = scans.Sum(s => s.ThreatsFound),
                    TotalQuarantined = scans.Sum(s => s.Quarantined),
                    TotalDeleted = scans.Sum(s => s.Deleted),
                    LastScanDate = scans.FirstOrDefault()?.ScanDate,
                    AverageScanDuration = scans.Any()
                        ? TimeSpan.FromTicks((long)scans.Average(s => s.Duration.Ticks))
                        : TimeSpan.Zero,
                    ScansByType = scans.GroupBy(s => s.ScanType)
                        .ToDictionary(g => g.Key, g => g.Count()),
                    ThreatsByMonth = scans
                        .Where(s => s.ScanDate >= DateTime.Today.AddMonths(-12))
                        .GroupBy(s => new { s.ScanDate.Year, s.ScanDate.Month })
                        .ToDictionary(
                            g => $"{g.Key.Year}-{g.Key.Month:D2}",
                            g => g.Sum(s => s.ThreatsFound)
                        )
                };
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to get scan statistics: {ex.Message}", "ScanHistoryService", ex);
                // All-zero statistics with empty dictionaries and no LastScanDate.
                return new ScanStatistics();
            }
        }

        /// <summary>
        /// Tries the main file, then the .bak, then a new empty history, so callers get a non-null
        /// ScanHistory along every path shown.
        /// </summary>
        private static ScanHistory LoadHistory()
        {
            try
            {
                if (!File.Exists(HistoryDbPath))
                    return TryLoadHistoryBackup();

                string json = File.ReadAllText(HistoryDbPath);
                // A file whose text deserializes to null, such as empty text or the literal null,
                // is treated like a missing file.
                return JsonConvert.DeserializeObject<ScanHistory>(json) ?? TryLoadHistoryBackup();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load scan history: " + ex.Message, "ScanHistoryService", ex);
                try
                {
                    // An unparseable main file is copied aside, stamped with local time, before
                    // falling back. The next SaveHistory moves it into .bak and a later save
                    // removes it, so this copy keeps the bad content for inspection.
                    string corruptPath = HistoryDbPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json";
                    if (File.Exists(HistoryDbPath))
                        File.Copy(HistoryDbPath, corruptPath, true);
                }
                catch { }
                return TryLoadHistoryBackup();
            }
        }

        /// <summary>
        /// A .bak that is missing, unreadable or null yields a new empty history, so a broken main
        /// file plus a broken backup starts the history over.
        /// </summary>
        private static ScanHistory TryLoadHistoryBackup()
        {
            try
            {
                string bakPath = HistoryDbPath + ".bak";
                if (File.Exists(bakPath))
                {
                    var backup = JsonConvert.DeserializeObject<ScanHistory>(File.ReadAllText(bakPath));
                    if (backup != null)
                    {
                        LoggingService.LogWarning("Tarama gecmisi yedekten kurtarildi", "ScanHistoryService");
                        return backup;
                    }
                }
            }
            catch { }
            return new ScanHistory();
        }

        /// <summary>
        /// File.Replace moves the current main file to .bak in the same step, so after each replace
        /// the .bak holds the version saved just before. The first save uses Move and leaves no
        /// .bak.
        /// </summary>
        private static void SaveHistory(ScanHistory history)
        {
            try
            {
                string json = JsonConvert.SerializeObject(history, Formatting.Indented);
                string tempPath = HistoryDbPath + ".tmp";
                File.WriteAllText(tempPath, json);
                if (File.Exists(HistoryDbPath))
                    File.Replace(tempPath, HistoryDbPath, HistoryDbPath + ".bak");
                else
                    File.Move(tempPath, HistoryDbPath);
                // Every user profile saves to these shared files, so the Users group may change
                // them; File.Replace keeps the rule on the file that takes the main file's place.
                AllowUsersToModify(HistoryDbPath);
                AllowUsersToModify(HistoryDbPath + ".bak");
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to save scan history: {ex.Message}", "ScanHistoryService", ex);
            }
        }

        /// <summary>
        /// Only the file's owner or an administrator can add the rule; for anyone else, or for a
        /// missing file, the rights stay as they are.
        /// </summary>
        private static void AllowUsersToModify(string path)
        {
            try
            {
                var security = File.GetAccessControl(path);
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Modify,
                    AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
            catch { }
        }
    }

    /// <summary>
    /// Tarama geçmişi veri modeli
    /// </summary>
    public class ScanHistory
    {
        /// <summary>
        /// Newtonsoft maps these property names directly to the JSON keys of scan_history.json.
        /// </summary>
        public List<ScanHistoryEntry> Scans { get; set; } = new List<ScanHistoryEntry>();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Tarama kaydı veri modeli
    /// </summary>
    public class ScanHistoryEntry
    {
        /// <summary>
        /// Drives the newest-first order, the 1000-entry trim, the range filter and the monthly
        /// buckets.
        /// </summary>
        public DateTime ScanDate { get; set; }
        /// <summary>
        /// Free text; TaramaTuru.Goster and GetScansByType both match it by substring rather than
        /// exact value.
        /// </summary>
        public string ScanType { get; set; }  // Quick, Deep, Custom, RealTime
        public int FilesScanned { get; set; }
        public int ThreatsFound { get; set; }
        public int Quarantined { get; set; }
        public int Deleted { get; set; }
        public TimeSpan Duration { get; set; }
        public string ScanPath { get; set; }
        /// <summary>
        /// StatusKey reads only an exact, case-sensitive "Cancelled" here; errors are detected
        /// through ErrorMessage instead.
        /// </summary>
        public string Status { get; set; }  // Completed, Cancelled, Error
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Stored inside each entry, so the file size grows with the number of per-file results
        /// recorded.
        /// </summary>
        public List<ScanResult> Results { get; set; } = new List<ScanResult>();

        // === Viewer (XAML) convenience properties ===
        public string ScanTypeDisplay => TaramaTuru.Goster(ScanType);

        /// <summary>Stable status key: Error, Cancelled, ThreatsFound or Clean.</summary>
        public string StatusKey
        {
            // Precedence is error, then cancelled, then threats, then clean; an errored scan that
            // found threats still reports Error.
            get
            {
                if (!string.IsNullOrEmpty(ErrorMessage))
                    return "Error";
                if (Status == "Cancelled")
                    return "Cancelled";
                if (ThreatsFound > 0)
                    return "ThreatsFound";
                return "Clean";
            }
        }

        /// <summary>Localized status text bound by the history viewer.</summary>
        public string StatusText
        {
            get
            {
                // Maps each key to localized text; Clean and anything unmatched share the default
                // branch.
                switch (StatusKey)
                {
                    case "Error":
                        return SolleTec.Localization.Localizer.Get("ScanStatusError");
                    case "ThreatsFound":
                        return SolleTec.Localization.Localizer.Get("ScanStatusThreatsFound");
                    case "Cancelled":
                        return SolleTec.Localization.Localizer.Get("ScanStatusCancelled");
                    default:
                        return SolleTec.Localization.Localizer.Get("ScanStatusClean");
                }
            }
        }
        /// <summary>Colour and style are derived from StatusKey, so they share its precedence.</summary>
        public string StatusColor => StatusKey switch
        {
            "Error" => "#DC3545",
            "Cancelled" => "#6C757D",
            "ThreatsFound" => "#FD7E14",
            _ => "#28A745"
        };
        /// <summary>
        /// Resource key for the viewer; it uses the same four-way split as StatusColor.
        /// </summary>
        public string StatusStyle => StatusKey switch
        {
            "Error" => "StatusError",
            "Cancelled" => "StatusCancelled",
            "ThreatsFound" => "StatusThreats",
            _ => "StatusClean"
        };
        public string DurationString
        {
            get
            {
                // Thresholds pick a single unit and pass the fractional total for that unit. For
                // example, 45 s goes to the seconds format with 45.0, and 90 s goes to the minutes
                // format with 1.5.
                if (Duration.TotalSeconds < 1) return SolleTec.Localization.Localizer.Get("CommonLessThanOneSecond");
                if (Duration.TotalMinutes < 1) return SolleTec.Localization.Localizer.Format("CommonSecondsFormat", Duration.TotalSeconds);
                if (Duration.TotalHours < 1) return SolleTec.Localization.Localizer.Format("CommonMinutesFormat", Duration.TotalMinutes);
                return SolleTec.Localization.Localizer.Format("CommonHoursFormat", Duration.TotalHours);
            }
        }
    }

    /// <summary>
    /// Tarama istatistikleri veri modeli
    /// </summary>
    public class ScanStatistics
    {
        /// <summary>
        /// Filled by GetStatistics. The default instance, with zeros and empty dictionaries, is
        /// what its catch returns.
        /// </summary>
        public int TotalScans { get; set; }
        public int TotalFilesScanned { get; set; }
        public int TotalThreatsFound { get; set; }
        public int TotalQuarantined { get; set; }
        public int TotalDeleted { get; set; }
        public DateTime? LastScanDate { get; set; }
        public TimeSpan AverageScanDuration { get; set; }
        public Dictionary<string, int> ScansByType { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Keys have the form yyyy-MM, and only months with at least one scan in the last year
        /// appear.
        /// </summary>
        public Dictionary<string, int> ThreatsByMonth { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Tarama sonuç kaydı
    /// </summary>
    public class ScanResult
    {
        /// <summary>
        /// Apart from IsInfected, every field is plain text, and this class does no conversion.
        /// </summary>
        public string FileName { get; set; }
        public string Size { get; set; }
        public string Path { get; set; }
        public string Status { get; set; }
        public bool IsInfected { get; set; }
        public string VirusLevel { get; set; }
        public string TehditAdi { get; set; }
        public string TehditTuru { get; set; }

        /// <summary>
        /// Sonucu üreten tarama motoru.
        /// </summary>
        public string TaramaMotoru { get; set; }

        /// <summary>
        /// İmzanın geldiği veritabanı.
        /// </summary>
        public string Veritabani { get; set; }

        /// <summary>Taramanın ayrıntılı teşhis kaydı.</summary>
        public string TaramaDetayi { get; set; }
    }

    /// <summary>
    /// Tarama türü gösterim yardımcıları.
    /// </summary>
    public static class TaramaTuru
    {
        /// <summary>
        /// Herhangi bir dilde yazılmış tarama türünü (Hızlı, Derin, Özel,
        /// Gerçek Zamanlı) yerelleştirilmiş metin olarak döndürür.
        /// Bilinmeyen değerler olduğu gibi döner.
        /// </summary>
        public static string Goster(string ham)
        {
            // Checks run in order and the first case-insensitive substring hit wins: "QuickCustom"
            // counts as Quick, and any text containing "Full" or "Tam" counts as Deep.
            if (string.IsNullOrWhiteSpace(ham)) return SolleTec.Localization.Localizer.Get("CommonUnknown");
            if (ham.IndexOf("Quick", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ham.IndexOf("Hizli", StringComparison.OrdinalIgnoreCase) >= 0)
                return SolleTec.Localization.Localizer.Get("ScanHistoryTypeQuick");
            if (ham.IndexOf("Deep", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ham.IndexOf("Full", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ham.IndexOf("Tam", StringComparison.OrdinalIgnoreCase) >= 0)
                return SolleTec.Localization.Localizer.Get("ScanHistoryTypeDeep");
            if (ham.IndexOf("Custom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ham.IndexOf("Ozel", StringComparison.OrdinalIgnoreCase) >= 0)
                return SolleTec.Localization.Localizer.Get("ScanHistoryTypeCustom");
            if (ham.IndexOf("Real", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ham.IndexOf("GercekZamanli", StringComparison.OrdinalIgnoreCase) >= 0)
                return SolleTec.Localization.Localizer.Get("ScanHistoryTypeRealtime");
            // Unrecognized text is shown as stored, without translation.
            return ham;
        }
    }
}
