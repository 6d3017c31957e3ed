/*
 * Polls a background protection service every two seconds for realtime-protection counters, then
 * turns them into progress snapshots and user notifications. Start creates a single timer whose
 * Poll callback sends a fixed JSON command through KorumaServisiIstemci and deserializes the
 * IpcResponse payload. It forwards the data to ScanProgressHub.Report under ScanType
 * "GercekZamanli". NotifyRealtimeThreatChanges compares the threat and quarantine counters with
 * the previous poll's values to raise toasts. Stop, or a payload with Etkin false, clears the
 * baseline counters and the stopwatch, so the next enabled poll starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    internal static class RealtimeProgressService
    {
        /// <summary>
        /// Shape of the Veri part of the service reply; each JsonProperty maps a snake_case key of
        /// the reply to a property.
        /// </summary>
        private sealed class RealtimeProgressPayload
        {
            [JsonProperty("etkin")]
            public bool Etkin { get; set; }

            [JsonProperty("kuyruk")]
            public long Kuyruk { get; set; }

            [JsonProperty("dosya_sayisi")]
            public long DosyaSayisi { get; set; }

            [JsonProperty("tehdit_sayisi")]
            public long TehditSayisi { get; set; }

            [JsonProperty("karantina_sayisi")]
            public long KarantinaSayisi { get; set; }

            [JsonProperty("son_dosya")]
            public string SonDosya { get; set; }

            [JsonProperty("son_tehdit")]
            public string SonTehdit { get; set; }

            [JsonProperty("son_karantina")]
            public string SonKarantina { get; set; }

            [JsonProperty("son_tarama_utc")]
            public string SonTaramaUtc { get; set; }

            [JsonProperty("aktif_klasorler")]
            public List<string> AktifKlasorler { get; set; }
        }

        /// <summary>
        /// Guards only timer creation and teardown in Start and Stop; Poll does not take this lock
        /// and is kept single-entry by _polling instead.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Measures how long protection has been reported as enabled; it is reset when Etkin turns
        /// false or on Stop, and restarted on the next enabled poll.
        /// </summary>
        private static readonly Stopwatch Runtime = new Stopwatch();
        private static Timer _timer;
        /// <summary>
        /// Earliest UTC time at which LogPollError may write another entry.
        /// </summary>
        private static DateTime _nextErrorLogUtc = DateTime.MinValue;
        /// <summary>
        /// Per-poll cap on individual threat toasts; increases beyond it are folded into one
        /// summary alert.
        /// </summary>
        private const int MaxIndividualThreatToasts = 3;
        /// <summary>
        /// Threat and quarantine counters from the previous enabled poll, used as the base for the
        /// increases computed in NotifyRealtimeThreatChanges.
        /// </summary>
        private static long _lastThreatCount;
        private static long _lastQuarantineCount;
        /// <summary>
        /// False until the first enabled poll records the counters, so threats already counted
        /// before watching began never raise toasts.
        /// </summary>
        private static bool _baselineAlindi;
        /// <summary>
        /// 0 or 1, set with Interlocked so a timer tick that overlaps a still-running Poll skips
        /// instead of running concurrently.
        /// </summary>
        private static int _polling;

        public static void Start()
        {
            lock (Sync)
            {
                // Repeated Start calls are no-ops while a timer exists, so only one polling loop
                // runs.
                if (_timer != null)
                    return;

                // First tick after one second, then one every two seconds; the callbacks run on
                // thread-pool threads.
                _timer = new Timer(
                    Poll,
                    null,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(2));
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                _timer?.Dispose();
                _timer = null;
                // Clearing the baseline makes the first poll after a restart record fresh counts
                // instead of comparing against stale ones.
                _lastThreatCount = 0;
                _lastQuarantineCount = 0;
                _baselineAlindi = false;
                Runtime.Reset();
            }
        }

        private static void Poll(object state)
        {
            // If the previous Poll is still waiting on a slow service call when the next tick
            // fires, this tick is dropped.
            if (Interlocked.Exchange(ref _polling, 1) == 1)
                return;

            try
            {
                var json = KorumaServisiIstemci.GonderJson("{\"komut\":\"ILERLEME\"}");
                // An empty or "{}" reply counts as no data: nothing is reported and no state
                // changes.
                if (string.IsNullOrWhiteSpace(json) || json == "{}")
                    return;

                var response = JsonConvert.DeserializeObject<IpcResponse<RealtimeProgressPayload>>(json);
                // A reply with Ok false or no Veri is ignored in the same way.
                var payload = response != null && response.Ok ? response.Veri : null;
                if (payload == null)
                    return;

                // While protection is off, the baseline is cleared, so the first enabled poll
                // afterwards only records counts and raises no toasts for what accumulated
                // meanwhile.
                if (!payload.Etkin)
                {
                    Runtime.Reset();
                    _lastThreatCount = 0;
                    _lastQuarantineCount = 0;
                    _baselineAlindi = false;
                    // Marked completed, so ScanProgressHub delivers this zeroed snapshot at once
                    // rather than throttling it.
                    ScanProgressHub.Report(new ScanProgressSnapshot
                    {
                        ScanType = "GercekZamanli",
                        FilesEnumerated = 0,
                        FilesScanned = 0,
                        ThreatsFound = 0,
                        Elapsed = TimeSpan.Zero,
                        IsCompleted = true
                    });
                    return;
                }

                // Started only on the first enabled poll; it keeps running across later polls.
                if (!Runtime.IsRunning)
                    Runtime.Start();

                // Runs before the snapshot is reported, and it updates the counter baseline on
                // every enabled poll.
                NotifyRealtimeThreatChanges(payload);

                // CurrentDirectory is the first active folder if any exist, otherwise the folder
                // of SonDosya. For example, SonDosya "C:\a\b.txt" with no active folders gives
                // "C:\a". For a root path, GetDirectoryName returns null and the path itself is
                // used.
                var currentFile = payload.SonDosya ?? string.Empty;
                var currentDirectory = string.Empty;
                if (!string.IsNullOrWhiteSpace(currentFile))
                    currentDirectory = System.IO.Path.GetDirectoryName(currentFile) ?? currentFile;
                var activeDirs = payload.AktifKlasorler ?? new List<string>();
                var firstActiveDir = activeDirs.Count > 0 ? activeDirs[0] : currentDirectory;

                // FilesEnumerated and FilesScanned both come from DosyaSayisi, so listeners see
                // them as equal; every count is clamped into int range.
                ScanProgressHub.Report(new ScanProgressSnapshot
                {
                    ScanType = "GercekZamanli",
                    CurrentDirectory = firstActiveDir,
                    ActiveDirectories = activeDirs,
                    FilesEnumerated = ClampToInt(payload.DosyaSayisi),
                    FilesScanned = ClampToInt(payload.DosyaSayisi),
                    ThreatsFound = ClampToInt(payload.TehditSayisi),
                    QuarantinedCount = ClampToInt(payload.KarantinaSayisi),
                    Elapsed = Runtime.Elapsed,
                    IsCompleted = false
                });
            }
            catch (Exception ex)
            {
                // Catches failures from the service call, JSON parsing or notifications, so the
                // timer keeps firing.
                LogPollError(ex);
            }
            finally
            {
                // Runs on every exit, including the early returns, so later ticks are not locked
                // out.
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        /// <summary>
        /// Throttles logging to one entry per 30 seconds. If the service stays unreachable with a
        /// poll every two seconds, about one failure in fifteen is logged.
        /// </summary>
        private static void LogPollError(Exception ex)
        {
            var now = DateTime.UtcNow;
            if (now < _nextErrorLogUtc)
                return;
            _nextErrorLogUtc = now.AddSeconds(30);
            LoggingService.LogError("Gercek zamanli ilerleme okunamadi", "RealtimeProgressService", ex);
        }

        /// <summary>
        /// Values of zero or below give 0, and values above int.MaxValue give int.MaxValue; for
        /// example, 3000000000 becomes 2147483647.
        /// </summary>
        private static int ClampToInt(long value)
        {
            if (value <= 0)
                return 0;
            if (value > int.MaxValue)
                return int.MaxValue;
            return (int)value;
        }

        /// <summary>
        /// Example: the previous counts were 10 threats and 4 quarantined, and the new counts are
        /// 16 and 6. quarantineIncrease is 2 and detectedOnlyIncrease is 6 − 2 = 4. Two quarantine
        /// toasts and one detection toast use up the cap of three. hiddenThreats is 2 + 4 − 3 = 3,
        /// and that goes into the summary alert.
        /// </summary>
        private static void NotifyRealtimeThreatChanges(RealtimeProgressPayload payload)
        {
            if (!_baselineAlindi)
            {
                _lastThreatCount = payload.TehditSayisi;
                _lastQuarantineCount = payload.KarantinaSayisi;
                _baselineAlindi = true;
                return;
            }

            long quarantineIncrease = payload.KarantinaSayisi - _lastQuarantineCount;
            long threatIncrease = payload.TehditSayisi - _lastThreatCount;
            long individualToastCount = 0;

            if (quarantineIncrease > 0)
            {
                // The payload carries only the latest file names, so every quarantine toast in one
                // poll shows the same file.
                string quarantineFile = FirstNonEmpty(payload.SonKarantina, payload.SonTehdit, payload.SonDosya);
                for (long i = 0; i < quarantineIncrease; i++)
                {
                    if (individualToastCount >= MaxIndividualThreatToasts)
                        break;
                    NotificationService.Instance.NotifyThreatQuarantined(
                        GetDisplayFileName(quarantineFile),
                        quarantineFile);
                    individualToastCount++;
                }
            }

            // Subtracting the quarantine increase treats quarantined items as part of the threat
            // increase; if quarantines rose by more than threats, no detection toasts are raised.
            long detectedOnlyIncrease = threatIncrease - quarantineIncrease;
            if (detectedOnlyIncrease > 0)
            {
                string threatFile = FirstNonEmpty(payload.SonTehdit, payload.SonDosya);
                for (long i = 0; i < detectedOnlyIncrease; i++)
                {
                    if (individualToastCount >= MaxIndividualThreatToasts)
                        break;
                    NotificationService.Instance.NotifyThreatDetected(
                        GetDisplayFileName(threatFile),
                        threatFile);
                    individualToastCount++;
                }
            }
            // Negative increases, from counters that went down, count as zero here so they cannot
            // shrink the summary.
            long hiddenThreats = Math.Max(0, quarantineIncrease) +
                                 Math.Max(0, detectedOnlyIncrease) -
                                 individualToastCount;
            if (hiddenThreats > 0)
            {
                NotificationService.Instance.NotifySystemAlert(
                    Localization.Localizer.Format("NotificationThreatBurstSummaryFormat", hiddenThreats));
            }

            // The baseline moves to the current values on every call, including when counters
            // dropped, so later increases are measured from here.
            _lastThreatCount = payload.TehditSayisi;
            _lastQuarantineCount = payload.KarantinaSayisi;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or an empty string if there
        /// is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gives the file-name part for the toast text; blank input gives an empty string, and if
        /// Path.GetFileName throws, the full string is returned.
        /// </summary>
        private static string GetDisplayFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                return System.IO.Path.GetFileName(path);
            }
            catch
            {
                return path;
            }
        }
    }
}
