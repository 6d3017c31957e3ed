/*
 * Defines the snapshot and detail types handed to progress listeners, along with ScanProgressHub,
 * a static event hub that throttles them. Report delivers a snapshot to ProgressUpdated at once
 * when it is completed or shows more threats than the previous one. Other snapshots go out at most
 * once every 150 ms, and the newest suppressed one is kept as pending. Flush delivers that pending
 * snapshot. The lock covers only the throttling state; handlers run outside it, on the caller's
 * thread, with a null sender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SolleTec.Services
{
    public sealed class ThreatDetail
    {
        public string FilePath { get; set; }
        public string ThreatName { get; set; }
        public string ThreatLevel { get; set; }
        public string ActionTaken { get; set; }
    }

    public sealed class ScannedFileDetail
    {
        public string FilePath { get; set; }
        public bool IsThreat { get; set; }
        public string Status { get; set; }
        public string ThreatName { get; set; }
        public string ThreatType { get; set; }
        public string ThreatLevel { get; set; }
        public string EngineName { get; set; }
        public string DatabaseInfo { get; set; }
        public string Detail { get; set; }
    }

    public sealed class ScanProgressSnapshot
    {
        public string ScanType { get; set; }
        public string CurrentDirectory { get; set; }
        public string CurrentFile { get; set; }
        public IList<string> ActiveDirectories { get; set; }
        public int FilesScanned { get; set; }
        public int FilesEnumerated { get; set; }
        public int ThreatsFound { get; set; }
        public int QuarantinedCount { get; set; }
        public TimeSpan Elapsed { get; set; }
        public bool IsCompleted { get; set; }
        public IList<ThreatDetail> ThreatDetails { get; set; }
        public IList<ScannedFileDetail> ScannedFiles { get; set; }
    }

    public static class ScanProgressHub
    {
        private static readonly Stopwatch _sw = Stopwatch.StartNew();
        private static readonly object _lock = new object();
        /// <summary>
        /// Milliseconds on _sw at which the last snapshot was delivered.
        /// </summary>
        private static long _lastReportTicks;
        private const int MinReportIntervalMs = 150;
        private static ScanProgressSnapshot _pendingSnapshot;
        /// <summary>
        /// Threat count of the last snapshot passed to Report, whether it was delivered or not.
        /// </summary>
        private static int _lastReportedThreats;

        public static event EventHandler<ScanProgressSnapshot> ProgressUpdated;

        /// <summary>
        /// Rate-limiter ile ilerleme raporlar.
        /// En fazla 150ms'de bir güncelleme gönderilir,
        /// ama tehdit tespiti ve tarama bitirişi ANINDA gönderilir.
        /// </summary>
        public static void Report(ScanProgressSnapshot snapshot)
        {
            if (snapshot == null)
                return;

            lock (_lock)
            {
                // Tarama yeniden başladığında (sayaç sıfırlandığında) lastReportedThreats'ı sıfırla
                if (snapshot.ThreatsFound < _lastReportedThreats)
                    _lastReportedThreats = 0;

                // Example: if the last count was 2 and this snapshot has 3, it is delivered even
                // 10 ms after the previous one.
                bool hasNewThreat = snapshot.ThreatsFound > _lastReportedThreats;
                bool isCritical = snapshot.IsCompleted || hasNewThreat;
                _lastReportedThreats = snapshot.ThreatsFound;

                if (!isCritical)
                {
                    var now = _sw.ElapsedMilliseconds;
                    var elapsed = now - _lastReportTicks;
                    if (elapsed < MinReportIntervalMs)
                    {
                        // A newer suppressed snapshot replaces the older pending one; a later
                        // Report only clears it, so only Flush delivers it.
                        _pendingSnapshot = snapshot;
                        return;
                    }
                    _lastReportTicks = now;
                }
                else
                {
                    _lastReportTicks = _sw.ElapsedMilliseconds;
                }
                // The snapshot being delivered supersedes any pending one.
                _pendingSnapshot = null;
            }

            // Copying the delegate means an unsubscribe between the null check and the call cannot
            // cause a null invocation.
            var handler = ProgressUpdated;
            if (handler == null)
                return;
            handler(null, snapshot);
        }

        /// <summary>Tarama bitiminde kalan pending güncellemeyi gönderir.</summary>
        public static void Flush()
        {
            ScanProgressSnapshot pending;
            lock (_lock)
            {
                pending = _pendingSnapshot;
                _pendingSnapshot = null;
            }
            if (pending != null)
            {
                ProgressUpdated?.Invoke(null, pending);
            }
        }
    }
}
