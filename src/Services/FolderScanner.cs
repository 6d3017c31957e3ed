/*
 * Runs a folder scan on a background task by handing the folder and settings-derived options to a
 * scan service over IPC, then turns the reports it streams back into ScanResult objects. The path
 * is validated first; an invalid path reports (0, 0) progress and returns an empty list. Each poll
 * callback converts its reports into results in a concurrent bag and forwards the latest counts as
 * progress. When the run ends the bag is returned as a list in no particular order; cancellation
 * still returns what was gathered, while other errors are logged and rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Native;
namespace SolleTec.Services
{
    public class FolderScanner
    {
        private readonly string _quarantineFolder;

        /// <summary>
        /// CreateDirectory does nothing if the folder exists, but throws for an invalid path, so a
        /// bad quarantine folder fails at construction.
        /// </summary>
        public FolderScanner(string quarantineFolder)
        {
            _quarantineFolder = quarantineFolder;
            Directory.CreateDirectory(_quarantineFolder);
        }

        public Task<IList<ScanResult>> ScanAsync(
            string folder,
            IProgress<(int Completed, int Total)>? progress,
            CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run means a token cancelled before the task starts yields
            // a cancelled task without running the scan.
            return Task.Run<IList<ScanResult>>(() =>
            {
                // A ConcurrentBag accepts adds from whatever thread runs the poll callback, but
                // gives no ordering of results.
                var resultsBag = new ConcurrentBag<ScanResult>();

                ValidationResult validation = ValidationService.ValidateDirectoryPath(folder);
                if (!validation.IsValid)
                {
                    LoggingService.LogError("Invalid directory path: " + validation.ErrorMessage, "FolderScanner", null);
                    progress?.Report((0, 0));
                    return new List<ScanResult>();
                }

                // These hold only the latest counts reported by the service, overwritten on each
                // poll.
                long filesEnumerated = 0;
                long filesScanned = 0;

                // Options are rebuilt from saved settings on every scan, so settings changes take
                // effect on the next scan.
                NativeScanner.NativeScanFolderOptions nativeOptions = BuildOptions(
                    scanAllFiles: true,
                    applySizeFilter: true);

                try
                {
                    // IPC üzerinden klasör taraması: her yoklamada gelen raporlar sonuçlara eklenir
                    // ve ilerleme bildirilir.
                    bool engineUsed = IpcScanRunner.RunFolderScanAsync(
                        folder,
                        nativeOptions,
                        poll =>
                        {
                            if (poll?.Raporlar != null)
                            {
                                foreach (NativeScanReport report in poll.Raporlar)
                                {
                                    ScanResult r = BuildResult(report);
                                    if (r != null)
                                        resultsBag.Add(r);
                                }
                            }

                            IpcKlasorIlerleme? prog = poll?.Ilerleme;
                            if (prog != null)
                            {
                                filesEnumerated = prog.DosyaSayisi;
                                filesScanned = prog.TaramaSayisi;
                                // Using the larger count keeps completed from exceeding total:
                                // enumerated 120, scanned 130 reports (130, 130).
                                long total = Math.Max(filesScanned, filesEnumerated);
                                progress?.Report((ClampToInt(filesScanned), ClampToInt(total)));
                            }
                            return Task.CompletedTask;
                        },
                        cancellationToken).GetAwaiter().GetResult();

                    // A missing service is only logged when the run was not cancelled; either way
                    // the partial bag is returned.
                    if (!engineUsed && !cancellationToken.IsCancellationRequested)
                        LoggingService.LogWarning("Tarama hizmet erisimi yok", "FolderScanner");
                }
                catch (OperationCanceledException)
                {
                    LoggingService.LogInfo("Scan cancelled by user", "FolderScanner");
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Critical error scanning folder", "FolderScanner", ex);
                    // Rethrowing faults the returned task, so callers see the exception when
                    // awaiting.
                    throw;
                }

                return resultsBag.ToList();
            }, cancellationToken);
        }

        private static NativeScanner.NativeScanFolderOptions BuildOptions(
            bool scanAllFiles,
            bool applySizeFilter)
        {
            UserSettings settings = SettingsManager.Load();
            // Zero is used regardless of scanAllFiles, so the service is asked to scan every file
            // type.
            int scanType = 0; // Her dosya taranır.
            int maxDepth = ScanSettingsHelper.GetMaxRecursionDepth();
            // Zero is sent when the filter is off or disabled in settings; a negative saved size
            // is clamped, e.g. -5 becomes 0.
            int maxFileSizeMb = applySizeFilter && settings.SkipLargeFilesEnabled
                ? Math.Max(0, settings.SkipFileSizeMB)
                : 0;

            return new NativeScanner.NativeScanFolderOptions
            {
                Recursive = 1,
                MaxDepth = maxDepth,
                ScanType = scanType,
                MaxFileSizeMb = maxFileSizeMb,
                Reserved = 3
            };
        }

        /// <summary>
        /// Case-insensitive mapping: "executable" gives 1, "DOCUMENT" gives 2, and any other text,
        /// including null, gives 0.
        /// </summary>
        private static int MapScanType(string scanFileType)
        {
            if (string.Equals(scanFileType, "Executable", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(scanFileType, "Document", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 0;
        }

        /// <summary>
        /// Returns null for a null report or one without a target path; the poll callback skips
        /// those.
        /// </summary>
        private static ScanResult? BuildResult(NativeScanReport report)
        {
            if (report == null)
            {
                return null;
            }

            string targetPath = report.Hedef?.DosyaYolu;
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return null;
            }

            var result = new ScanResult
            {
                FileName = Path.GetFileName(targetPath),
                Path = targetPath,
                Size = GetFormattedSize(targetPath),
                IsInfected = report.IsThreat,
                Status = report.Verdict ?? string.Empty,
                VirusLevel = report.IsThreat ? report.TehditSeviyesi ?? string.Empty : "Yok",
                TehditAdi = report.IsThreat ? report.TehditAdi ?? string.Empty : string.Empty,
                TehditTuru = report.IsThreat ? report.TehditTuru ?? string.Empty : string.Empty,
                TaramaMotoru = NativeScanner.DescribeEngines(report),
                Veritabani = NativeScanner.DescribeDatabase(report),
                TaramaDetayi = NativeScanner.DescribeScanDetail(report)
            };

            return result;
        }

        /// <summary>
        /// Any exception, such as the file vanishing after the scan, falls back to the localized
        /// zero-size text.
        /// </summary>
        private static string GetFormattedSize(string path)
        {
            try
            {
                return FileSizeFormatter.FormatFileSize(path);
            }
            catch
            {
                return Localizer.Get("CommonSizeZero");
            }
        }

        /// <summary>
        /// Keeps progress within int range: -3 gives 0, 3,000,000,000 gives int.MaxValue.
        /// </summary>
        private static int ClampToInt(long value)
        {
            if (value <= 0)
            {
                return 0;
            }

            return value > int.MaxValue ? int.MaxValue : (int)value;
        }
    }
}
