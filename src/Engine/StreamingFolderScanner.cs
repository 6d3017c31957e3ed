/*
 * Runs a folder scan through IpcScanRunner first. If that call reports it did not finish and the
 * scan was not cancelled, the same options go to NativeScanner.ScanFolder. Both paths turn each
 * NativeScanReport into a ScanResult with BuildResult and collect it in one ConcurrentBag. Each
 * progress update goes to the caller's IProgress and to ScanProgressHub. After either path ends, a
 * Completed report and a final snapshot listing infected results are sent and the results are
 * returned; cancellation or an error skips these final reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Models;
using SolleTec.Native;
using SolleTec.Services;

namespace SolleTec.Engine
{
    public class StreamingFolderScanner
    {
        #region Alanlar
        // Metin havuzu
        private static readonly ConcurrentDictionary<string, string> MetinHavuzu =
            new(StringComparer.Ordinal);

        private readonly int _batchSize;
        private readonly int _maxConcurrency;
        private readonly bool _tumDosyalariTara;
        private readonly bool _boyutFiltreUygula;
        private readonly bool _recursive;
        private readonly int? _scanTypeOverride;

        #endregion

        #region Yapilandirici

        /// <summary>
        /// The scan flags are kept for BuildOptions. scanTypeOverride, when set, replaces the
        /// file-type choice read from settings.
        /// </summary>
        public StreamingFolderScanner(
            int batchSize = 200,
            int maxConcurrency = 6,
            bool tumDosyalariTara = true,
            bool boyutFiltreUygula = true,
            bool recursive = true,
            int? scanTypeOverride = null)
        {
            _batchSize = batchSize;

            _maxConcurrency =
                ScanSettingsHelper.GetMaxConcurrency(maxConcurrency);

            _tumDosyalariTara = tumDosyalariTara;
            _boyutFiltreUygula = boyutFiltreUygula;
            _recursive = recursive;
            _scanTypeOverride = scanTypeOverride;
        }

        #endregion

        #region Tarama

        /// <summary>
        /// scanType only labels hub snapshots; the engine's file-type choice comes from
        /// BuildOptions.
        /// </summary>
        public async Task<IList<ScanResult>> ScanStreamingAsync(
            string folder,
            IProgress<ScanProgress> progress,
            CancellationToken cancellationToken,
            string scanType = "Custom")
        {
            var results = new ConcurrentBag<ScanResult>();

            // Counters are long so large totals fit, and they are narrowed with ClampToInt only
            // for the report objects. Each poll overwrites them with the service's running totals
            // rather than adding to them.
            var filesEnumerated = 0L;
            var filesScanned = 0L;
            var threatsFound = 0L;

            // Local wall-clock start, used for the ETA in both paths and for the final elapsed
            // time.
            var startTime = DateTime.Now;

            LoggingService.LogInfo(
                $"Starting streaming scan of {folder}",
                nameof(StreamingFolderScanner));

            // Posted on every call, before the options or the chosen path are known.
            NotificationService.Instance.AddNotification(
                Localizer.Get("ScanAllFilesNotificationTitle"),
                Localizer.Get("ScanAllFilesNotificationMessage"),
                NotificationType.Info,
                true,
                NotificationPriority.Normal);

            // Built once, so the service path and the fallback scan with identical settings.
            var options = BuildOptions(_tumDosyalariTara, _boyutFiltreUygula, _recursive, _scanTypeOverride);

            try
            {
                // Tarama önce hizmet üzerinden yürütülür; hizmet taramayı
                // tamamlayamazsa uygulama içindeki motorla sürdürülür.
                var hizmetteTamamlandi = await IpcScanRunner.RunFolderScanAsync(
                    folder,
                    options,
                    poll =>
                    {
                        // Holds only this poll's results, so each hub snapshot lists newly
                        // reported files rather than everything so far.
                        var gelen = new List<ScanResult>();

                        if (poll?.Raporlar is not null)
                        {
                            foreach (var report in poll.Raporlar)
                            {
                                var result = BuildResult(report);

                                if (result is not null)
                                {
                                    results.Add(result);
                                    gelen.Add(result);
                                }
                            }
                        }

                        // A poll without progress data sends neither report, though any results it
                        // carried were already collected above.
                        var ilerleme = poll?.Ilerleme;

                        if (ilerleme is not null)
                        {
                            filesEnumerated = ilerleme.DosyaSayisi;
                            filesScanned = ilerleme.TaramaSayisi;
                            threatsFound = ilerleme.TehditSayisi;

                            // When the service names no active folder, the scanned root is shown
                            // instead.
                            var currentDirectory = string.IsNullOrWhiteSpace(ilerleme.AktifKlasor)
                                ? folder
                                : ilerleme.AktifKlasor;

                            var currentFile = ilerleme.AktifDosya ?? string.Empty;
                            // Elapsed time comes from the service's millisecond count, while the
                            // ETA below uses the local clock since startTime, so the two can
                            // disagree.
                            var elapsed = TimeSpan.FromMilliseconds(ilerleme.GecenMs);

                            // The phase stays Enumerating until the service reports at least
                            // one enumerated file.
                            progress?.Report(new ScanProgress
                            {
                                Phase = filesEnumerated > 0
                                    ? ScanPhase.Scanning
                                    : ScanPhase.Enumerating,
                                FilesEnumerated = ClampToInt(filesEnumerated),
                                FilesScanned = ClampToInt(filesScanned),
                                ThreatsFound = ClampToInt(threatsFound),
                                CurrentFile = currentFile,
                                CurrentDirectory = currentDirectory,
                                ElapsedTime = elapsed,
                                EstimatedTimeRemaining = CalculateETA(
                                    filesScanned,
                                    filesEnumerated,
                                    startTime)
                            });

                            ScanProgressHub.Report(new ScanProgressSnapshot
                            {
                                ScanType = scanType,
                                CurrentDirectory = currentDirectory,
                                CurrentFile = currentFile,
                                FilesEnumerated = ClampToInt(filesEnumerated),
                                FilesScanned = ClampToInt(filesScanned),
                                ThreatsFound = ClampToInt(threatsFound),
                                Elapsed = elapsed,
                                IsCompleted = false,
                                ScannedFiles = gelen.Select(ToScannedFileDetail).ToList()
                            });
                        }

                        // The callback does all its work synchronously and returns a completed
                        // task.
                        return Task.CompletedTask;
                    },
                    cancellationToken);

                // A cancelled run that didn't finish skips the fallback and goes straight to the
                // cancellation check below.
                if (!hizmetteTamamlandi && !cancellationToken.IsCancellationRequested)
                {
                    LoggingService.LogWarning(
                        "Tarama hizmet erisimi yok",
                        nameof(StreamingFolderScanner));

                    // The fallback adds to the same bag, so results already received from the
                    // service stay in the final list.
                    var counters = RunNativeFallbackScan(
                        folder,
                        options,
                        results,
                        progress,
                        scanType,
                        startTime,
                        cancellationToken);

                    // Totals from the fallback replace the service's last values for the final
                    // report.
                    filesEnumerated = counters.FilesEnumerated;
                    filesScanned = counters.FilesScanned;
                    threatsFound = counters.ThreatsFound;
                }

                // Turns a cancellation that ended either path without an exception into
                // OperationCanceledException, so no Completed report is sent for a cancelled scan.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                LoggingService.LogInfo("Scan cancelled by user", nameof(StreamingFolderScanner));
                // Logged and rethrown, so the caller must handle cancellation itself.
                throw;
            }
            catch (Exception ex)
            {
                LoggingService.LogError(
                    "Critical error in streaming scan",
                    nameof(StreamingFolderScanner),
                    ex);

                // Any other failure, including the fallback's InvalidOperationException, is logged
                // and rethrown without final reports.
                throw;
            }
            // Measured on the local clock, not taken from the service or the engine.
            var elapsedTime = DateTime.Now - startTime;

            progress?.Report(new ScanProgress
            {
                Phase = ScanPhase.Completed,
                FilesEnumerated = ClampToInt(filesEnumerated),
                FilesScanned = ClampToInt(filesScanned),
                ThreatsFound = ClampToInt(threatsFound),
                ElapsedTime = elapsedTime
            });

            // The final snapshot carries threat details instead of file details. ?? replaces only
            // null, so the empty strings BuildResult stores pass through unchanged, and "Unknown"
            // or "Detected" appear only for null values.
            ScanProgressHub.Report(new ScanProgressSnapshot
            {
                ScanType = scanType,
                CurrentDirectory = folder,
                FilesEnumerated = ClampToInt(filesEnumerated),
                FilesScanned = ClampToInt(filesScanned),
                ThreatsFound = ClampToInt(threatsFound),
                Elapsed = elapsedTime,
                IsCompleted = true,
                ThreatDetails = results
                    .Where(r => r.IsInfected)
                    .Select(r => new ThreatDetail
                    {
                        FilePath = r.Path ?? r.FileName,
                        ThreatName = r.TehditAdi ?? r.TehditTuru ?? "Unknown",
                        ThreatLevel = r.VirusLevel ?? "Unknown",
                        ActionTaken = r.Status ?? "Detected"
                    })
                    .ToList()
            });

            // Copies the bag into a new list. A ConcurrentBag does not keep insertion order, so
            // the results are not in scan order.
            return new List<ScanResult>(results);
        }

        #endregion

        #region Yardimcilar

        /// <summary>
        /// A reference holder, so the progress callback and the caller see the same totals after
        /// ScanFolder returns.
        /// </summary>
        private sealed class ScanCounters
        {
            public long FilesEnumerated { get; set; }
            public long FilesScanned { get; set; }
            public long ThreatsFound { get; set; }
        }

        /// <summary>
        /// ScanFolder returns its error code directly, so this method runs until the native scan
        /// ends before the async caller continues.
        /// </summary>
        private static ScanCounters RunNativeFallbackScan(
            string folder,
            NativeScanner.NativeScanFolderOptions options,
            ConcurrentBag<ScanResult> results,
            IProgress<ScanProgress> progress,
            string scanType,
            DateTime startTime,
            CancellationToken cancellationToken)
        {
            LoggingService.LogInfo($"Starting native fallback scan of {folder}", nameof(StreamingFolderScanner));

            var counters = new ScanCounters();
            var errorCode = NativeScanner.ScanFolder(
                folder,
                options,
                report =>
                {
                    // Reports without a usable path come back null and are dropped.
                    var result = BuildResult(report);

                    if (result is not null)
                    {
                        results.Add(result);
                    }
                },
                nativeProgress =>
                {
                    // Each update overwrites the totals with the engine's running values.
                    counters.FilesEnumerated = nativeProgress.FilesEnumerated;
                    counters.FilesScanned = nativeProgress.FilesScanned;
                    counters.ThreatsFound = nativeProgress.ThreatsFound;

                    var currentDirectory = string.IsNullOrWhiteSpace(nativeProgress.CurrentDirectory)
                        ? folder
                        : nativeProgress.CurrentDirectory;

                    var currentFile = nativeProgress.CurrentFile ?? string.Empty;
                    var elapsed = nativeProgress.Elapsed;

                    progress?.Report(new ScanProgress
                    {
                        Phase = counters.FilesEnumerated > 0
                            ? ScanPhase.Scanning
                            : ScanPhase.Enumerating,
                        FilesEnumerated = ClampToInt(counters.FilesEnumerated),
                        FilesScanned = ClampToInt(counters.FilesScanned),
                        ThreatsFound = ClampToInt(counters.ThreatsFound),
                        CurrentFile = currentFile,
                        CurrentDirectory = currentDirectory,
                        ElapsedTime = elapsed,
                        EstimatedTimeRemaining = CalculateETA(
                            counters.FilesScanned,
                            counters.FilesEnumerated,
                            startTime)
                    });

                    // Unlike the service path, these snapshots carry no per-file details.
                    ScanProgressHub.Report(new ScanProgressSnapshot
                    {
                        ScanType = scanType,
                        CurrentDirectory = currentDirectory,
                        CurrentFile = currentFile,
                        FilesEnumerated = ClampToInt(counters.FilesEnumerated),
                        FilesScanned = ClampToInt(counters.FilesScanned),
                        ThreatsFound = ClampToInt(counters.ThreatsFound),
                        Elapsed = elapsed,
                        IsCompleted = false
                    });
                },
                cancellationToken);

            // A failed scan throws only when not cancelled. A cancelled scan returns partial
            // counters, and the caller's cancellation check raises instead.
            if (errorCode != PeldanoErrorCode.Success && !cancellationToken.IsCancellationRequested)
            {
                LoggingService.LogWarning($"Native fallback scan failed: {errorCode}", nameof(StreamingFolderScanner));
                throw new InvalidOperationException($"Native fallback scan failed: {errorCode}");
            }

            return counters;
        }

        private static NativeScanner.NativeScanFolderOptions BuildOptions(
            bool scanAllFiles,
            bool applySizeFilter,
            bool recursive = true,
            int? scanTypeOverride = null)
        {
            // Settings are loaded on every call, so each scan uses the currently saved values.
            var settings = SettingsManager.Load();
            var scanType = scanTypeOverride ?? MapScanType(settings.ScanFileType);
            // A non-recursive scan gets a depth of 1; a recursive one uses the configured limit.
            var maxDepth = recursive ? ScanSettingsHelper.GetMaxRecursionDepth() : 1;

            // The value is 0 when the size filter is off for this scanner or disabled in settings,
            // and a negative setting is clamped to 0. For example, filter on with 50 gives 50;
            // filter off gives 0.
            var maxFileSizeMb =
                applySizeFilter && settings.SkipLargeFilesEnabled
                    ? Math.Max(0, settings.SkipFileSizeMB)
                    : 0;

            return new NativeScanner.NativeScanFolderOptions
            {
                Recursive = recursive ? 1 : 0,
                MaxDepth = maxDepth,
                ScanType = scanType,
                MaxFileSizeMb = maxFileSizeMb,
                Reserved = 0x3
            };
        }

        private static int MapScanType(string scanFileType)
        {
            // Matching ignores case: "executable" gives 1, "DOCUMENT" gives 2, and any other
            // value, null included, gives 0.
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

        private static ScanResult? BuildResult(NativeScanReport report)
        {
            // A missing report or a blank path returns null, and both callers then drop it.
            if (report == null) return null;
            var path = report.Hedef?.DosyaYolu;
            if (string.IsNullOrWhiteSpace(path)) return null;

            // Size is read from the file on disk at the moment the result is built.
            var result = new ScanResult
            {
                FileName = System.IO.Path.GetFileName(path),
                Path = path,
                Size = GetFormattedSize(path),
                IsInfected = report.IsThreat
            };

            result.Status = Tekil(report.Verdict ?? string.Empty);
            // Clean files get the fixed level "Yok" and empty threat name and type, whatever the
            // report carries.
            result.VirusLevel = report.IsThreat
                ? Tekil(report.TehditSeviyesi ?? string.Empty)
                : "Yok";
            result.TehditAdi = report.IsThreat ? (report.TehditAdi ?? string.Empty) : string.Empty;
            result.TehditTuru = report.IsThreat
                ? Tekil(report.TehditTuru ?? string.Empty)
                : string.Empty;

            // Engine, database and detail texts come from the NativeScanner helpers and are
            // pooled, since many results repeat them.
            result.TaramaMotoru = Tekil(NativeScanner.DescribeEngines(report));
            result.Veritabani = Tekil(NativeScanner.DescribeDatabase(report));
            result.TaramaDetayi = Tekil(NativeScanner.DescribeScanDetail(report));

            return result;
        }

        private static string Tekil(string metin)
        {
            // Null or empty text becomes string.Empty without touching the pool.
            if (string.IsNullOrEmpty(metin))
            {
                return string.Empty;
            }

            // Once the pool holds more than 2048 texts it is emptied whole rather than trimmed,
            // which bounds its size; later texts start a fresh pool.
            if (MetinHavuzu.Count > 2048)
            {
                MetinHavuzu.Clear();
            }

            return MetinHavuzu.GetOrAdd(metin, metin);
        }


        private static ScannedFileDetail ToScannedFileDetail(ScanResult result)
        {
            // FilePath falls back to the file name when Path is null.
            return new ScannedFileDetail
            {
                FilePath = result.Path ?? result.FileName,
                IsThreat = result.IsInfected,
                Status = result.Status,
                ThreatName = result.TehditAdi,
                ThreatType = result.TehditTuru,
                ThreatLevel = result.VirusLevel,
                EngineName = result.TaramaMotoru,
                DatabaseInfo = result.Veritabani,
                Detail = result.TaramaDetayi
            };
        }
        /// <summary>
        /// Any error from the formatter, such as a file that no longer exists, yields "0 B", so
        /// building a result never fails on size.
        /// </summary>
        private static string GetFormattedSize(string path)
        {
            try
            {
                return FileSizeFormatter.FormatFileSize(path);
            }
            catch
            {
                return "0 B";
            }
        }

        /// <summary>
        /// For example, 3,000,000,000 gives int.MaxValue, -5 gives 0 and 42 gives 42.
        /// </summary>
        private static int ClampToInt(long value)
        {
            if (value <= 0)
            {
                return 0;
            }

            return value > int.MaxValue ? int.MaxValue : (int)value;
        }

        /// <summary>
        /// A linear estimate from the average time per scanned file. 100 files in 20 s is 200 ms
        /// each; with 500 total, 400 remain, giving 80 s.
        /// </summary>
        private static TimeSpan CalculateETA(
            long scanned,
            long total,
            DateTime startTime)
        {
            // Zero scanned or zero total gives no estimate, and Math.Max below keeps the result
            // from going negative when scanned exceeds total.
            if (scanned <= 0 || total <= 0)
            {
                return TimeSpan.Zero;
            }

            var msPerFile =
                (DateTime.Now - startTime).TotalMilliseconds / scanned;

            var remainingFiles =
                Math.Max(0, total - scanned);

            return TimeSpan.FromMilliseconds(
                msPerFile * remainingFiles);
        }

        #endregion
    }
}
