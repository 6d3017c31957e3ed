/*
 * Holds the four counters of an MTP device scan as plain settable properties, with no checks of
 * their own.
 */
using System.Collections.Concurrent;
using System.Management;
using SolleTec.Base;
using SolleTec.Localization;

namespace SolleTec.Services
{
    public sealed class MtpScanSummary
    {
        public int DevicesScanned { get; set; }
        public int FilesScanned { get; set; }
        public int FilesSkipped { get; set; }
        public int ThreatsFound { get; set; }
    }
}
