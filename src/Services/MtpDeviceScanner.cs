/*
 * Scans files on phones, cameras and other portable devices that the Windows shell exposes without
 * a drive letter. It copies each file into a per-run temp folder and hands the copy to
 * IpcTaramaIstemci.DosyaTara. The entry point runs on a thread-pool task, lists the shell's
 * computer folder, keeps items that look like portable devices and walks each one recursively. One
 * MtpScanSummary is shared by the whole run, so its counters grow across devices and also cap the
 * run at MaxFilesPerRun scanned files. Each copy is deleted after its scan, and the temp root is
 * removed at the end, even after cancellation or failure.
 */
using SolleTec.Models;
using SolleTec.Native;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTec.Services
{
    public static class MtpDeviceScanner
    {
        private const int MyComputerFolder = 0x11;
        private const int CopyFlagsSilentNoUi = 0x00000400 | 0x00000010 | 0x00000004;
        /// <summary>
        /// The device root is depth 0 and ScanShellFolder returns once depth exceeds this, so at
        /// most nine folder levels are walked.
        /// </summary>
        private const int MaxDepth = 8;
        /// <summary>
        /// Only files whose scan call returned count toward this cap; skipped files do not.
        /// </summary>
        private const int MaxFilesPerRun = 1200;
        /// <summary>
        /// 128 MiB is 134,217,728 bytes. Larger items are counted as skipped and are never copied,
        /// while items whose size can't be read report 0 and are copied.
        /// </summary>
        private const long MaxCopyBytes = 128L * 1024L * 1024L;

        public static Task<MtpScanSummary> ScanConnectedDevicesAsync(CancellationToken cancellationToken)
        {
            // Passing the token to Task.Run as well means the task ends as cancelled without
            // running if the token is already cancelled when it would start.
            return Task.Run(() => ScanConnectedDevices(cancellationToken), cancellationToken);
        }

        private static MtpScanSummary ScanConnectedDevices(CancellationToken cancellationToken)
        {
            var summary = new MtpScanSummary();
            // A new GUID-named folder per run keeps one run's copies apart from another's; the
            // finally block removes it.
            string tempRoot = Path.Combine(Path.GetTempPath(), "PeldanoMtpScan_" + Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(tempRoot);

                // The shell is reached through late-bound COM by ProgID. If it is missing, an
                // empty summary is returned instead of an error.
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                {
                    LoggingService.LogWarning("Shell.Application unavailable; MTP scan skipped", "MtpDeviceScanner");
                    return summary;
                }

                dynamic shell = Activator.CreateInstance(shellType);
                dynamic myComputer = shell.Namespace(MyComputerFolder);
                if (myComputer == null)
                {
                    LoggingService.LogWarning("Shell MyComputer namespace unavailable; MTP scan skipped", "MtpDeviceScanner");
                    return summary;
                }

                foreach (dynamic item in myComputer.Items())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!IsPortableDevice(item))
                    {
                        continue;
                    }

                    summary.DevicesScanned++;

                    string deviceName = SafeItemName(item, Localization.Localizer.Get("UsbPortableDeviceFallbackName"));
                    LoggingService.LogSecurity($"MTP/WPD scan started: {deviceName}", "MtpDeviceScanner");
                    // The counters in the next log line are running totals for the whole run, not
                    // for this device alone.
                    ScanShellFolder(shell, item, deviceName, tempRoot, 0, summary, cancellationToken);
                    LoggingService.LogSecurity($"MTP/WPD scan completed: {deviceName}, scanned={summary.FilesScanned}, skipped={summary.FilesSkipped}, threats={summary.ThreatsFound}", "MtpDeviceScanner");

                    // Further devices are not visited once the shared cap is reached;
                    // ScanShellFolder checks the same cap so it can stop partway through a device.
                    if (summary.FilesScanned >= MaxFilesPerRun)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LoggingService.LogInfo("MTP/WPD scan cancelled", "MtpDeviceScanner");
                // Cancellation is rethrown so the awaiting task ends as cancelled. Any other
                // failure is only logged, and the partial summary is returned.
                throw;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("MTP/WPD scan failed", "MtpDeviceScanner", ex);
            }
            finally
            {
                TryDeleteDirectory(tempRoot);
            }

            return summary;
        }

        /// <summary>
        /// Walks one shell folder depth-first, recursing into subfolders and scanning each file
        /// through a temp copy. virtualPath is a display path built from item names: device
        /// "Phone", folder "Download" and file "a.apk" give Phone\Download\a.apk.
        /// </summary>
        private static void ScanShellFolder(dynamic shell, dynamic folderItem, string virtualPath, string tempRoot, int depth, MtpScanSummary summary, CancellationToken cancellationToken)
        {
            if (depth > MaxDepth || summary.FilesScanned >= MaxFilesPerRun)
            {
                return;
            }

            dynamic folder;
            try
            {
                // Items that can't be opened as folders may throw here. They are dropped silently
                // without touching any counter.
                folder = folderItem.GetFolder;
            }
            catch
            {
                return;
            }

            if (folder == null)
            {
                return;
            }

            foreach (dynamic item in folder.Items())
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (summary.FilesScanned >= MaxFilesPerRun)
                {
                    return;
                }

                string name = SafeItemName(item, "unknown");
                string itemVirtualPath = virtualPath + "\\" + name;

                if (SafeIsFolder(item))
                {
                    ScanShellFolder(shell, item, itemVirtualPath, tempRoot, depth + 1, summary, cancellationToken);
                    continue;
                }

                long size = TryGetItemSize(item);
                // A size of 0 means unknown, so such items pass this check and are copied.
                if (size > MaxCopyBytes)
                {
                    summary.FilesSkipped++;
                    continue;
                }

                string copiedPath = CopyShellItemToTemp(shell, item, tempRoot, cancellationToken);
                // A copy that times out or can't start returns an empty string and is counted as
                // skipped.
                if (string.IsNullOrWhiteSpace(copiedPath)
                    || !File.Exists(copiedPath))
                {
                    summary.FilesSkipped++;
                    continue;
                }

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    NativeScanReport report = IpcTaramaIstemci.DosyaTara(copiedPath);
                    // A file is counted only after the scan call returns. A null report counts as
                    // scanned but not as a threat.
                    summary.FilesScanned++;

                    if (report != null && report.IsThreat)
                    {
                        summary.ThreatsFound++;
                        NotifyMtpThreat(itemVirtualPath, report);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A scan error skips only this file, and the loop moves on to the next item.
                    summary.FilesSkipped++;
                    LoggingService.LogWarning($"MTP item scan skipped: {itemVirtualPath}, {ex.Message}", "MtpDeviceScanner");
                }
                finally
                {
                    // Only the copied file is deleted here. Its per-item subfolder stays until the
                    // run's temp root is removed.
                    TryDeleteFile(copiedPath);
                }
            }
        }
        /// <summary>
        /// Each item gets its own GUID subfolder, so the first file found beneath it can only come
        /// from this copy. Returns the copied file's path, or an empty string when the subfolder
        /// can't be opened as a shell namespace or no complete file appears before the deadline.
        /// </summary>
        private static string CopyShellItemToTemp(dynamic shell, dynamic item, string tempRoot, CancellationToken cancellationToken)
        {
            string targetFolder = Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(targetFolder);

            dynamic destination = shell.Namespace(targetFolder);
            if (destination == null)
            {
                return string.Empty;
            }

            destination.CopyHere(item, CopyFlagsSilentNoUi);

            // Polls every 250 ms for up to 30 seconds, about 120 attempts, because the shell copy
            // may still be running when CopyHere returns.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Searches subfolders too and takes the first file found; an empty string means
                // nothing has arrived yet. The copy holds the file open until its last byte is
                // written, so the file is only returned once it can be opened alone.
                string copiedFile = Directory.EnumerateFiles(targetFolder, "*", SearchOption.AllDirectories).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(copiedFile))
                {
                    try
                    {
                        using (new FileStream(copiedFile, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                        }

                        return copiedFile;
                    }
                    catch (IOException)
                    {
                    }
                }

                Thread.Sleep(250);
            }

            return string.Empty;
        }

        /// <summary>
        /// An item counts as a portable device when it is a folder with no rooted file-system path
        /// and its name, type or path contains one of the keywords, compared case-insensitively.
        /// For example, name "Pixel", type "Portable Media Player" and an empty path is not rooted,
        /// and the joined text contains "portable", so the result is true.
        /// </summary>
        private static bool IsPortableDevice(dynamic item)
        {
            try
            {
                if (!SafeIsFolder(item))
                {
                    return false;
                }

                string path = SafeString(() => item.Path);
                // Items with a rooted path, such as ordinary drives, return false before the
                // keyword test.
                if (!string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path))
                {
                    return false;
                }

                string type = SafeString(() => item.Type);
                string name = SafeItemName(item, string.Empty);
                string haystack = string.Join(" ", name, type, path);

                return haystack.IndexOf("portable", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("mtp", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("phone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("android", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("iphone", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("kamera", StringComparison.OrdinalIgnoreCase) >= 0
                    || haystack.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null item and an item whose IsFolder access throws both count as not a folder.
        /// </summary>
        private static bool SafeIsFolder(dynamic item)
        {
            try
            {
                return item != null && item.IsFolder;
            }
            catch
            {
                return false;
            }
        }

        private static string SafeItemName(dynamic item, string fallback)
        {
            string name = SafeString(() => item.Name);
            // Only a null or empty name takes the fallback; a name made only of whitespace is
            // kept.
            return string.IsNullOrEmpty(name) ? fallback : name;
        }

        /// <summary>
        /// Reads a late-bound property inside a try and turns null values and any exception into an
        /// empty string, so callers need only string checks.
        /// </summary>
        private static string SafeString(Func<object> getter)
        {
            try
            {
                object value = getter();
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries the Size extended property first and then the item's Size property, returning 0
        /// when neither yields an integer. A boxed long or int is returned directly, and other
        /// values go through their text: a boxed ulong 5000 is neither long nor int, but its text
        /// "5000" parses to 5000.
        /// </summary>
        private static long TryGetItemSize(dynamic item)
        {
            try
            {
                object size = item.ExtendedProperty("Size");
                if (size is long)
                {
                    return (long)size;
                }

                if (size is int)
                {
                    return (int)size;
                }

                string sizeText = size == null ? string.Empty : size.ToString();
                long parsed;
                if (!string.IsNullOrWhiteSpace(sizeText)
                    && long.TryParse(sizeText, out parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }

            try
            {
                string sizeText = SafeString(() => item.Size);
                long parsed;
                if (!string.IsNullOrWhiteSpace(sizeText) && long.TryParse(sizeText, out parsed))
                {
                    return parsed;
                }
            }
            catch
            {
            }

            return 0L;
        }

        /// <summary>
        /// Uses a localized fallback when the report has no threat name, logs the detection and
        /// raises a high-priority ThreatDetected notification that shows the name and the
        /// device-relative path.
        /// </summary>
        private static void NotifyMtpThreat(string virtualPath, NativeScanReport report)
        {
            string threatName = string.IsNullOrWhiteSpace(report.TehditAdi) ? Localization.Localizer.Get("CommonUnknown") : report.TehditAdi;
            string detail = Localization.Localizer.Format("UsbMtpThreatFoundMessageFormat", threatName, virtualPath);

            LoggingService.LogSecurity($"MTP threat detected: {threatName}, path={virtualPath}", "MtpDeviceScanner");

            NotificationService.Instance.AddNotification(
                Localization.Localizer.Get("UsbThreatDetectedSingle"),
                detail,
                NotificationType.ThreatDetected,
                true,
                NotificationPriority.High);
        }

        /// <summary>
        /// Deletion errors are swallowed so cleanup never replaces the scan's own result or
        /// exception.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    // The recursive delete also removes the per-item subfolders that the copies
                    // left behind.
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }
    }
}
