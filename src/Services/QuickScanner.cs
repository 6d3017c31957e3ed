/*
 * Runs a quick scan on a background task. It first collects targets from
 * Engine.AkilliTaramaHedefleri and scans each file through NativeScanner in parallel. It then
 * scans running processes whose executables lie outside the Windows folder, and finally adds
 * developer-surface and bad-package findings as non-infected warning results. One ScanCounters
 * instance is shared by the worker threads, and every counter change and progress publication
 * inside the parallel loops happens under a single lock. ScanAsync copies the finished counters
 * into the Last* properties and reports a final completed snapshot to ScanProgressHub.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Native;

namespace SolleTec.Services
{
    /// <summary>
    /// Hızlı tarama motoru - kullanıcı profili içindeki yaygın kritik dizin ve çalıştırılabilirleri tarar
    /// </summary>
    public class QuickScanner
    {
        /// <summary>
        /// Son hızlı taramada sayılan toplam dosya sayısı.
        /// </summary>
        public long LastFilesEnumerated { get; private set; }

        /// <summary>
        /// Son hızlı taramada gerçekten okunup işlenen dosya sayısı.
        /// </summary>
        public long LastFilesScanned { get; private set; }

        /// <summary>
        /// Son hızlı taramada bulunan toplam tehdit sayısı.
        /// </summary>
        public long LastThreatsFound { get; private set; }

        /// <summary>
        /// Son hızlı taramada bulunan kalıcı kayıtlı tehditlerin
        /// (dosya yolu, kayıt) ikilileri.
        /// </summary>
        public IReadOnlyList<(string FilePath, Engine.KaliciKayit Kayit)> LastKaliciTehditler { get; private set; }
            = new List<(string FilePath, Engine.KaliciKayit Kayit)>();

        /// <summary>
        /// The Last* properties start at zero and an empty list, so reading them before any scan
        /// never gives null.
        /// </summary>
        public QuickScanner(int maxConcurrency = 4, int queueCapacity = 200)
        {
            // Legacy compatibility: tarama artık native worker üzerinden yürür.
        }

        /// <summary>
        /// Hızlı tarama gerçekleştir - Asenkron ve iptal edilebilir
        /// </summary>
        public async Task<IList<ScanResult>> ScanAsync(IProgress<(int filesScanned, int totalFiles)> progress, CancellationToken cancellationToken, string scanType = "Quick")
        {
            var scanDirs = GetQuickScanDirectories();
            var results = new ConcurrentBag<ScanResult>();
            long filesEnumerated = 0;
            long filesScanned = 0;
            long threatsFound = 0;
            var startTime = DateTime.Now;
            // The counts are reset before scanning, so a failed or cancelled run leaves zeros
            // rather than the previous run's numbers. LastKaliciTehditler is not reset here and
            // keeps its earlier list in that case.
            LastFilesEnumerated = 0;
            LastFilesScanned = 0;
            LastThreatsFound = 0;

            LoggingService.LogInfo("Starting quick scan", "QuickScanner");
            NotificationService.Instance.AddNotification(
                Localizer.Get("ScanAllFilesNotificationTitle"),
                Localizer.Get("ScanAllFilesNotificationMessage"),
                Models.NotificationType.Info);

            // Options are rebuilt from saved settings on every call, so a settings change takes
            // effect on the next scan. Here only MaxFileSizeMb affects which files are skipped.
            var nativeOptions = BuildOptions(scanAllFiles: true, applySizeFilter: true);
            try
            {
                // Because of ConfigureAwait(false), the Last* writes and the final report below
                // may run on a thread-pool thread rather than on the caller's context.
                var c = await RunDirectNativeQuickScanAsync(scanDirs, nativeOptions, results, progress, scanType, startTime, cancellationToken).ConfigureAwait(false);
                filesEnumerated = c.FilesEnumerated;
                filesScanned = c.FilesScanned;
                threatsFound = c.ThreatsFound;
                LastFilesEnumerated = filesEnumerated;
                LastFilesScanned = filesScanned;
                LastThreatsFound = threatsFound;
                LastKaliciTehditler = c.KaliciTehditler;
            }
            catch (OperationCanceledException)
            {
                LoggingService.LogInfo("Quick scan cancelled by user", "QuickScanner");
                // Cancellation is rethrown unchanged so the caller can tell it apart from a
                // failure. The Last* counts stay at the zeros set above.
                throw;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Critical error in quick scan", "QuickScanner", ex);
                // Declared fatal by design — surface to the caller instead
                // of silently continuing as if nothing happened.
                throw;
            }

            var totalElapsed = DateTime.Now - startTime;
            // This is the closing snapshot with IsCompleted set. It lists every infected result,
            // falling back to FileName when Path is null and to placeholder text when names or
            // levels are missing. Developer-surface findings carry IsInfected false, so they never
            // appear here.
            ScanProgressHub.Report(new ScanProgressSnapshot
            {
                ScanType = scanType,
                FilesEnumerated = ClampToInt(filesEnumerated),
                FilesScanned = ClampToInt(filesScanned),
                ThreatsFound = ClampToInt(threatsFound),
                Elapsed = totalElapsed,
                IsCompleted = true,
                ThreatDetails = results.Where(r => r.IsInfected).Select(r => new ThreatDetail
                {
                    FilePath = r.Path ?? r.FileName,
                    ThreatName = r.TehditAdi ?? r.TehditTuru ?? "Unknown",
                    ThreatLevel = r.VirusLevel ?? "Unknown",
                    ActionTaken = r.Status ?? "Detected"
                }).ToList()
            });

            // The total is the larger of scanned and enumerated, so the reported fraction can
            // never go above 100 percent.
            progress?.Report((ClampToInt(filesScanned), ClampToInt(Math.Max(filesScanned, filesEnumerated))));
            // The returned list holds clean file results, infected process results and
            // developer-surface warnings together. Their order comes from the ConcurrentBag, not
            // from the targets.
            return results.ToList();
        }

        /// <summary>
        /// Blank entries are dropped because GetFolderPath returns an empty string for a folder the
        /// system lacks. Each path is normalized with GetFullPath, and only existing folders are
        /// kept. Duplicates are removed case-insensitively, so two entries that resolve to the same
        /// folder appear once.
        /// </summary>
        private static IList<string> GetQuickScanDirectories()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new[]
                {
                    Path.Combine(userProfile, "AppData", "Local", "Temp"),
                    Path.Combine(userProfile, "Downloads"),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Microsoft", "Windows", "Start Menu", "Programs", "Startup"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")
                }
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetFullPath(path))
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// All work runs inside Task.Run so the synchronous Parallel.ForEach loops do not block the
        /// caller. The token given to Task.Run only prevents the start. The loops check the token
        /// themselves and throw OperationCanceledException once it is cancelled.
        /// </summary>
        private static Task<ScanCounters> RunDirectNativeQuickScanAsync(
            IList<string> scanDirs,
            NativeScanner.NativeScanFolderOptions options,
            ConcurrentBag<ScanResult> results,
            IProgress<(int filesScanned, int totalFiles)> progress,
            string scanType,
            DateTime startTime,
            CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var counters = new ScanCounters();
                // The conversion uses long arithmetic so large limits do not overflow. For
                // example, 100 MB becomes 104,857,600 bytes. Zero or a negative value means no
                // size filter.
                var maxSizeBytes = options.MaxFileSizeMb > 0 ? options.MaxFileSizeMb * 1024L * 1024L : 0L;

                // This check comes before any enumeration. A missing native library therefore
                // fails the whole scan, and ScanAsync logs and rethrows the error.
                if (!NativeScanner.IsDllAvailable())
                {
                    throw new InvalidOperationException("Peldano Scanner.dll yuklenemedi. Native tarama motoru kullanilamiyor.");
                }

                // The per-stage counts are used only in the closing log line. The memory stage
                // count is filled in later.
                var asamaSayac = new Dictionary<Engine.TaramaAsamasi, int>();
                var hedefler = new List<Engine.TaramaHedefi>();
                // The target sequence is fully materialized before scanning, so FilesEnumerated is
                // known up front and the file phase has a fixed progress total.
                foreach (var hedef in Engine.AkilliTaramaHedefleri.Olustur(cancellationToken))
                {
                    hedefler.Add(hedef);
                    // This increments the count for the target's stage, starting at 1 on first
                    // sight. Three targets in one stage give that stage a count of 3.
                    asamaSayac[hedef.Asama] = asamaSayac.TryGetValue(hedef.Asama, out var n) ? n + 1 : 1;
                }

                counters.FilesEnumerated = hedefler.Count;
                var padlock = new object();
                // Paralel dosya taraması: çekirdek/2; en az 2, en çok 6.
                var maxDeg = Math.Max(2, Math.Min(6, Environment.ProcessorCount / 2));
                // With loadBalance, items are handed out in small chunks, so a slow file on one
                // thread does not hold back the rest. When the token is cancelled, no new items
                // start and the loop throws OperationCanceledException.
                Parallel.ForEach(
                    System.Collections.Concurrent.Partitioner.Create(hedefler, loadBalance: true),
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = maxDeg,
                        CancellationToken = cancellationToken
                    },
                    hedef =>
                    {
                        var file = hedef.Yol;
                        // Görüntülenen dizin hedefin kaynak etiketi
                        // (ör. AppData, Temp, Run Key, Task) — yoksa dosyanın dizini.
                        var dir = hedef.Kaynak ?? Path.GetDirectoryName(file);
                        // A file whose size cannot be read also counts as too large, because
                        // IsLargerThan returns true on error. Skipped files raise neither
                        // FilesScanned nor ThreatsFound, but they still publish a SKIPPED entry.
                        if (maxSizeBytes > 0 && IsLargerThan(file, maxSizeBytes))
                        {
                            lock (padlock)
                            {
                                // PublishProgress reads the shared counters, so it runs under the
                                // same lock as the updates.
                                PublishProgress(counters, progress, scanType, startTime, dir, file, null, skipped: true);
                            }
                            return;
                        }

                        ScanResult sonuc = null;
                        // The native scan runs outside the lock so several files are scanned at
                        // once. Only the bookkeeping is serialized.
                        var result = NativeScanner.ScanFile(file);
                        if (result.Success && result.Report != null)
                        {
                            // BuildResult returns null when the report has no file path. Such a
                            // file is still counted as scanned and shown as clean.
                            sonuc = BuildResult(result.Report);
                            if (sonuc != null)
                            {
                                if (sonuc.IsInfected)
                                {
                                    // Detaya dosyanın bulunduğu dizin değil,
                                    // hedefin nereden geldiği (AppData, Profil,
                                    // Temp, Run Key, Task...) yazılır.
                                    sonuc.TaramaDetayi = $"[{hedef.Kaynak}] {sonuc.TaramaDetayi}".Trim();
                                    // Only targets with a non-null Kayit go into KaliciTehditler.
                                    // That list is a plain List, so the add is locked.
                                    if (hedef.Kayit != null)
                                    {
                                        lock (padlock)
                                        {
                                            counters.KaliciTehditler.Add((file, hedef.Kayit));
                                        }
                                    }
                                    LoggingService.LogWarning(
                                        $"Akilli tarama tehdit: {file} kaynak={hedef.Kaynak} asama={hedef.Asama}", "QuickScanner");
                                }
                                // Clean and infected file results are both kept. ConcurrentBag
                                // allows adds from many threads without the lock.
                                results.Add(sonuc);
                            }
                        }

                        // Counting and publishing happen in one locked step, so each snapshot's
                        // counts match the file it names.
                        lock (padlock)
                        {
                            if (sonuc != null && sonuc.IsInfected)
                            {
                                counters.ThreatsFound++;
                            }

                            counters.FilesScanned++;
                            PublishProgress(counters, progress, scanType, startTime, dir, file, sonuc);
                        }
                    });

                // Bellek (RAM) taraması: Windows dizini dışındaki süreçler.
                var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
                // winDir ends with a backslash, so the prefix check below skips only paths inside
                // the Windows folder. A sibling such as C:\WindowsApps\x.exe is kept.
                var procList = new List<(int Pid, string Path, string Name)>();
                foreach (var p in Process.GetProcesses())
                {
                    // Each Process object is disposed in finally, including when continue skips
                    // it.
                    try
                    {
                        if (p.Id <= 4) continue;
                        string pPath = null;
                        // MainModule throws for processes this one cannot open, such as protected
                        // or other-bitness processes. Such a process is skipped like one with no
                        // path.
                        try { pPath = p.MainModule?.FileName; } catch { }
                        if (string.IsNullOrEmpty(pPath)) continue;
                        if (pPath.StartsWith(winDir, StringComparison.OrdinalIgnoreCase)) continue;
                        procList.Add((p.Id, pPath, p.ProcessName));
                    }
                    finally { p.Dispose(); }
                }
                // Processes are added to the enumerated total only after the file phase, so the
                // progress total grows when the memory phase begins.
                counters.FilesEnumerated += procList.Count;

                // Process scans are limited to two at a time and share the same lock and counters
                // as the file phase.
                Parallel.ForEach(
                    procList,
                    new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancellationToken },
                    s =>
                    {
                        ScanResult sonuc = null;
                        var pr = NativeScanner.ScanProcess(s.Pid);
                        if (pr.Success && pr.Report != null)
                        {
                            sonuc = BuildResult(pr.Report);
                            // Unlike the file phase, only infected process results are kept. A
                            // clean process counts as scanned but adds no result.
                            if (sonuc != null && sonuc.IsInfected)
                            {
                                // The report's path is replaced by the executable path, so the
                                // result points to a file on disk instead of the process.
                                sonuc.Path = s.Path;
                                sonuc.TaramaDetayi = $"[Bellek: PID {s.Pid} ({s.Name})] {sonuc.TaramaDetayi}".Trim();
                                LoggingService.LogWarning($"Akilli tarama bellek tehdidi: PID {s.Pid} {s.Path}", "QuickScanner");
                                results.Add(sonuc);
                            }
                        }

                        lock (padlock)
                        {
                            if (sonuc != null && sonuc.IsInfected)
                            {
                                counters.ThreatsFound++;
                            }

                            counters.FilesScanned++;
                            // The directory label carries the process name, so the live view tells
                            // memory entries apart from file entries.
                            PublishProgress(counters, progress, scanType, startTime, "Bellek: " + s.Name, s.Path, sonuc);
                        }
                    });
                // The memory stage count is set directly after the loop and replaces any earlier
                // value for that key.
                asamaSayac[Engine.TaramaAsamasi.Bellek] = procList.Count;

                // GELİŞTİRİCİ YÜZEYLERİ (uzantısız) + KÖTÜ PAKET
                try
                {
                    // Findings at Notu level are dropped. Both sequences are consumed lazily in
                    // the loop below, so if one fails partway, findings already added stay and the
                    // scan continues after logging.
                    var bul = Engine.GelistiriciYuzeyi.Tara(cancellationToken).Concat(Engine.GelistiriciYuzeyi.KotuPaketTara(cancellationToken))
                        .Where(x => x.Seviye != Engine.BulguSeviye.Notu);
                    foreach (var b in bul)
                    {
                        // Each finding is added with IsInfected false, so it raises neither
                        // ThreatsFound nor FilesScanned and stays out of the final ThreatDetails.
                        // Any level other than Yuksek is shown as Orta.
                        results.Add(new ScanResult
                        {
                            FileName = $"[{b.Yuzey}] {b.Baslik}",
                            Path = b.Yol,
                            Status = Localizer.Get("GelUyariDurum"),
                            IsInfected = false,
                            VirusLevel = b.Seviye == Engine.BulguSeviye.Yuksek ? "Yuksek" : "Orta",
                            TaramaDetayi = b.Ayrinti
                        });
                        LoggingService.LogWarning($"Gelistirici yuzeyi [{b.Seviye}] {b.Yuzey}: {b.Baslik} ({b.Yol})", "QuickScanner");
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Gelistirici yuzeyi taramasi basarisiz", "QuickScanner", ex);
                }

                // One summary line lists each stage with its target count, then the scanned and
                // threat totals.
                LoggingService.LogInfo(
                    "Akilli hizli tarama bitti: " + string.Join(", ",
                        asamaSayac.Select(kv => $"{kv.Key}={kv.Value}")) +
                    $"; scanned={counters.FilesScanned}; threats={counters.ThreatsFound}",
                    "QuickScanner");

                // Only the counters go back to ScanAsync. Results already went into the shared
                // bag.
                return counters;
            }, cancellationToken);
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack instead of recursion. The root is
        /// depth 0, and a folder's files are yielded before its subfolders are pushed. Subfolders
        /// are entered only while depth is below maxDepth, so maxDepth 1 yields the root's files
        /// and those of its direct children. Because of the stack, sibling folders are visited in
        /// reverse of their listing order.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesSafe(string root, int maxDepth, CancellationToken cancellationToken)
        {
            var stack = new Stack<Tuple<string, int>>();
            stack.Push(Tuple.Create(root, 0));

            while (stack.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var current = stack.Pop();
                var dir = current.Item1;
                var depth = current.Item2;

                IEnumerable<string> files = Enumerable.Empty<string>();
                try
                {
                    files = Directory.EnumerateFiles(dir);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("Quick scan enumerate files skipped: " + dir + "; " + ex.Message, "QuickScanner");
                }

                // C# forbids yield return inside a try block that has a catch. That is why the
                // listing is obtained inside try and iterated outside it.
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return file;
                }

                // The files at the maximum depth are still yielded above. Only deeper folders are
                // left out.
                if (depth >= maxDepth)
                {
                    continue;
                }

                IEnumerable<string> subDirectories = Enumerable.Empty<string>();
                try
                {
                    subDirectories = Directory.EnumerateDirectories(dir);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("Quick scan enumerate dirs skipped: " + dir + "; " + ex.Message, "QuickScanner");
                }

                foreach (var subDir in subDirectories)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each child is pushed one level deeper than its parent, so depth always
                    // matches its distance from root.
                    stack.Push(Tuple.Create(subDir, depth + 1));
                }
            }
        }

        /// <summary>
        /// This returns true when the size cannot be read, such as a missing file or denied access.
        /// The caller then skips the file rather than scanning it.
        /// </summary>
        private static bool IsLargerThan(string file, long maxSizeBytes)
        {
            try
            {
                return new FileInfo(file).Length > maxSizeBytes;
            }
            catch
            {
                return true;
            }
        }

        private static void PublishProgress(
            ScanCounters counters,
            IProgress<(int filesScanned, int totalFiles)> progress,
            string scanType,
            DateTime startTime,
            string currentDirectory,
            string currentFile,
            ScanResult scannedResult,
            bool skipped = false)
        {
            // The larger of the two counts is used as the total, so the bar never passes 100
            // percent while counts change.
            var totalForProgress = Math.Max(counters.FilesEnumerated, counters.FilesScanned);
            if (progress != null)
            {
                progress.Report((ClampToInt(counters.FilesScanned), ClampToInt(totalForProgress)));
            }

            // Each per-file snapshot has IsCompleted false and holds at most one ScannedFiles
            // entry. The entry is null when no current file is named.
            ScanProgressHub.Report(new ScanProgressSnapshot
            {
                ScanType = scanType,
                CurrentDirectory = currentDirectory,
                CurrentFile = currentFile,
                FilesEnumerated = ClampToInt(counters.FilesEnumerated),
                FilesScanned = ClampToInt(counters.FilesScanned),
                ThreatsFound = ClampToInt(counters.ThreatsFound),
                Elapsed = DateTime.Now - startTime,
                IsCompleted = false,
                ScannedFiles = string.IsNullOrWhiteSpace(currentFile)
                    ? null
                    : new[] { ToScannedFileDetail(currentFile, scannedResult, skipped) }
            });
        }

        /// <summary>
        /// A negative saved size is clamped to 0, which the scan treats as no limit. With
        /// applySizeFilter false or SkipLargeFilesEnabled off, the limit is 0 as well.
        /// </summary>
        private static NativeScanner.NativeScanFolderOptions BuildOptions(bool scanAllFiles, bool applySizeFilter)
        {
            var settings = SettingsManager.Load();
            var scanType = 0;
            var maxDepth = ScanSettingsHelper.GetMaxRecursionDepth();
            var sizeLimit = applySizeFilter && settings.SkipLargeFilesEnabled
                ? Math.Max(0, settings.SkipFileSizeMB)
                : 0;

            return new NativeScanner.NativeScanFolderOptions
            {
                Recursive = 1,
                MaxDepth = maxDepth,
                ScanType = scanType,
                MaxFileSizeMb = sizeLimit,
                Reserved = 3
            };
        }

        /// <summary>
        /// Matching ignores case. "executable" gives 1, "Document" gives 2, and anything else,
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
        /// Returns null when the report is missing or has no file path, so callers count the item
        /// as scanned without a result.
        /// </summary>
        private static ScanResult BuildResult(NativeScanReport report)
        {
            if (report == null)
            {
                return null;
            }

            var filePath = report.Hedef?.DosyaYolu;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            // For a clean report, VirusLevel is "Yok" and the threat name and type are empty
            // strings, whatever the native report holds. The size is read from disk at this
            // moment.
            return new ScanResult
            {
                FileName = Path.GetFileName(filePath),
                Path = filePath,
                Size = GetFormattedSize(filePath),
                IsInfected = report.IsThreat,
                Status = report.Verdict ?? string.Empty,
                VirusLevel = report.IsThreat ? report.TehditSeviyesi ?? string.Empty : "Yok",
                TehditAdi = report.IsThreat ? (report.TehditAdi ?? string.Empty) : string.Empty,
                TehditTuru = report.IsThreat ? (report.TehditTuru ?? string.Empty) : string.Empty,
                TaramaMotoru = NativeScanner.DescribeEngines(report),
                Veritabani = NativeScanner.DescribeDatabase(report),
                TaramaDetayi = NativeScanner.DescribeScanDetail(report)
            };
        }

        /// <summary>
        /// FilePath falls back to FileName when Path is null, matching the fallback in the final
        /// ThreatDetails.
        /// </summary>
        private static ScannedFileDetail ToScannedFileDetail(ScanResult result)
        {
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
        /// With a result, the result's own data is used. Without one, a placeholder entry marks the
        /// file as SKIPPED or CLEAN, depending on the skipped flag.
        /// </summary>
        private static ScannedFileDetail ToScannedFileDetail(string filePath, ScanResult result, bool skipped)
        {
            if (result != null)
            {
                return ToScannedFileDetail(result);
            }

            return new ScannedFileDetail
            {
                FilePath = filePath,
                IsThreat = false,
                Status = skipped ? "SKIPPED" : "CLEAN",
                ThreatName = string.Empty,
                ThreatType = string.Empty,
                ThreatLevel = "Yok",
                EngineName = "Peldano Native",
                DatabaseInfo = string.Empty,
                Detail = skipped ? Localizer.Get("ScanStatusSkipped") : Localizer.Get("ScanProgressLiveStatusClean")
            };
        }

        /// <summary>
        /// Any failure while reading the size, such as a file that has vanished, yields "0 B" so
        /// building the result never throws here.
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
        /// Maps a long into the range 0 to int.MaxValue for progress reporting. For example, -5
        /// becomes 0 and 3,000,000,000 becomes 2,147,483,647.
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
        /// Shared mutable totals for one run. During the parallel loops they change only under the
        /// caller's lock, because the properties and the list are not thread-safe.
        /// </summary>
        private sealed class ScanCounters
        {
            public long FilesEnumerated { get; set; }
            public long FilesScanned { get; set; }
            public long ThreatsFound { get; set; }
            public List<(string FilePath, Engine.KaliciKayit Kayit)> KaliciTehditler { get; }
                = new List<(string FilePath, Engine.KaliciKayit Kayit)>();
        }
    }
}
