using SolleTec.Services;
using System;
using System.IO;
using Xunit;

namespace SolleTec.Tests
{
    [Collection("settings")]
    public class ScanHistoryTests
    {
        private static ScanHistoryEntry Scan(string type, int files)
        {
            return new ScanHistoryEntry { ScanDate = DateTime.Now, ScanType = type, FilesScanned = files, ThreatsFound = 1 };
        }

        [Fact]
        public void LoggedSessionIsReadBackWithItsResultsAndClearingEmptiesIt()
        {
            using (new DataFolder())
            {
                var entry = Scan("Quick", 12);
                entry.Results.Add(new ScanResult { FileName = "a.exe", IsInfected = true, TehditAdi = "Test.Trojan" });
                ScanHistoryService.LogScanSession(entry);

                var read = Assert.Single(ScanHistoryService.GetAllScans());
                Assert.Equal(12, read.FilesScanned);
                Assert.Equal("Test.Trojan", Assert.Single(read.Results).TehditAdi);

                ScanHistoryService.ClearHistory();
                Assert.Empty(ScanHistoryService.GetAllScans());
            }
        }

        [Fact]
        public void CancelledScanReadsBackAsCancelledNotClean()
        {
            using (new DataFolder())
            {
                var entry = Scan("Quick Scan", 3);
                entry.ThreatsFound = 0;
                entry.Status = "Cancelled";
                ScanHistoryService.LogScanSession(entry);

                Assert.Equal("Cancelled", Assert.Single(ScanHistoryService.GetAllScans()).StatusKey);
            }
        }

        [Fact]
        public void DamagedHistoryIsReadFromTheBackupOfThePreviousSave()
        {
            using (new DataFolder())
            {
                ScanHistoryService.LogScanSession(Scan("Quick", 1));
                ScanHistoryService.LogScanSession(Scan("Deep", 2));
                File.WriteAllText(Path.Combine(DataFolder.Root, "scan_history.json"), "{ damaged");

                Assert.Equal("Quick", Assert.Single(ScanHistoryService.GetAllScans()).ScanType);
            }
        }
    }
}
