/*
 * Carries one progress report from a folder scan, plus a percentage and a rate derived from its
 * counters.
 */
using System;

namespace SolleTec.Engine
{
    // The phase a scan reports: files are first counted, then scanned.
    public enum ScanPhase
    {
        Enumerating,
        Scanning,
        Completed
    }

    // Taramanın güncellediği ilerleme durum nesnesi.
    public class ScanProgress
    {
        public ScanPhase Phase { get; set; }

        public int FilesEnumerated { get; set; }

        public int FilesScanned { get; set; }

        public int ThreatsFound { get; set; }

        public string CurrentFile { get; set; }

        public string CurrentDirectory { get; set; }

        public TimeSpan ElapsedTime { get; set; }

        public TimeSpan EstimatedTimeRemaining { get; set; }

        /// <summary>
        /// For example, 50 of 200 files gives 25.0. With no enumerated files the result is 0 rather
        /// than a division by zero.
        /// </summary>
        public double ProgressPercentage =>
            FilesEnumerated <= 0
                ? 0.0
                : (double)FilesScanned / FilesEnumerated * 100.0;

        /// <summary>
        /// For example, 300 files over 12 seconds gives "25 files/sec"; F0 rounds to a whole
        /// number.
        /// </summary>
        public string ScanRate =>
            ElapsedTime.TotalSeconds > 0
                ? $"{(FilesScanned / ElapsedTime.TotalSeconds):F0} files/sec"
                : "0 files/sec";
    }
}
