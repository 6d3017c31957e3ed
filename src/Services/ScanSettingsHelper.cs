/*
 * Turns the current UserSettings into scan decisions, using a copy cached for at most five
 * seconds. The settings cover file-type filtering by extension set, skipping large files, clamped
 * recursion depth and protection level, halved concurrency in game mode, and a sensitivity
 * multiplier. Every public getter goes through GetCurrentSettings, which reloads with
 * SettingsManager.Load when the cache is empty or stale. InvalidateCache forces a reload on the
 * next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolleTec.Base;

namespace SolleTec.Services
{
    public static class ScanSettingsHelper
    {
        private static UserSettings _cachedSettings;
        private static DateTime _cacheTime;
        private static readonly TimeSpan CacheExpiry = TimeSpan.FromSeconds(5);

        private static UserSettings GetCurrentSettings()
        {
            // Reloads when nothing is cached or the copy is older than five seconds, measured with
            // local DateTime.Now.
            if (_cachedSettings == null || (DateTime.Now - _cacheTime) > CacheExpiry)
            {
                _cachedSettings = SettingsManager.Load();
                _cacheTime = DateTime.Now;
            }
            return _cachedSettings;
        }

        public static bool ShouldScanFile(string filePath)
        {
            try
            {
                var settings = GetCurrentSettings();
                // A null settings object or a null ScanFileType both count as "All".
                var scanFileType = settings?.ScanFileType ?? "All";

                if (string.IsNullOrWhiteSpace(filePath) ||
                    string.Equals(scanFileType, "All", StringComparison.OrdinalIgnoreCase))
                    return true;

                var extension = Path.GetExtension(filePath);
                // A file with no extension is scanned whatever the filter is.
                if (string.IsNullOrEmpty(extension))
                    return true;

                if (string.Equals(scanFileType, "Executable", StringComparison.OrdinalIgnoreCase))
                    return ExecutableExtensions.Contains(extension);

                if (string.Equals(scanFileType, "Document", StringComparison.OrdinalIgnoreCase))
                    return DocumentExtensions.Contains(extension);

                // An unrecognised filter value, or any exception, leads to the file being scanned.
                return true;
            }
            catch { return true; }
        }

        public static bool ShouldSkipFileBySize(string filePath)
        {
            try
            {
                var settings = GetCurrentSettings();
                if (!settings.SkipLargeFilesEnabled) return false;

                var fileInfo = new FileInfo(filePath);
                // Bytes are divided by 1,048,576. For example, 157,286,400 bytes is 150 MB, which
                // is skipped when the limit is 100. The comparison is strict, so a file exactly at
                // the limit is scanned, and a failure such as a missing file means it is not
                // skipped.
                var fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);
                return fileSizeMB > settings.SkipFileSizeMB;
            }
            catch { return false; }
        }

        public static int GetMaxRecursionDepth()
        {
            var settings = GetCurrentSettings();
            // Clamped to 1–20; for example, 0 gives 1 and 50 gives 20.
            return Math.Max(1, Math.Min(20, settings.RecursionDepth));
        }

        public static int GetProtectionLevel()
        {
            var settings = GetCurrentSettings();
            // Clamped to 0–100.
            return Math.Max(0, Math.Min(100, settings.ProtectionLevel));
        }

        public static bool IsGameModeEnabled()
        {
            var settings = GetCurrentSettings();
            return settings.GameMode;
        }

        public static bool IsUsbProtectionEnabled()
        {
            var settings = GetCurrentSettings();
            return settings.UsbProtection;
        }

        public static int GetMaxConcurrency(int defaultConcurrency)
        {
            if (IsGameModeEnabled())
                return Math.Max(1, defaultConcurrency / 2);
            return defaultConcurrency;
        }

        public static bool ShouldFixThreatsAutomatically()
        {
            var settings = GetCurrentSettings();
            return settings.FixThreatsAutomatically;
        }

        public static bool ShouldNotifyToFixThreats()
        {
            var settings = GetCurrentSettings();
            return settings.NotifyMeToFixThreats;
        }

        public static bool ShouldQuarantineOnRemove()
        {
            var settings = GetCurrentSettings();
            return settings.QuarantineOnRemove;
        }

        public static double GetScanSensitivityMultiplier()
        {
            var protectionLevel = GetProtectionLevel();
            // Maps protection level 0–100 linearly onto 0.5–2.0; for example, 50 gives 0.5 + 0.5 ×
            // 1.5 = 1.25.
            return 0.5 + (protectionLevel / 100.0) * 1.5;
        }

        public static void InvalidateCache()
        {
            // Only drops the cached reference; the next getter loads again regardless of the
            // timestamp.
            _cachedSettings = null;
        }

        /// <summary>
        /// Case-insensitive, so ".EXE" matches; Path.GetExtension returns the leading dot, which
        /// matches these entries.
        /// </summary>
        private static readonly HashSet<string> ExecutableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".scr", ".com", ".bat", ".cmd", ".ps1",
            ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".msi", ".msp",
            ".cpl", ".ocx", ".drv", ".pif", ".hta", ".jar", ".lnk"
        };

        private static readonly HashSet<string> DocumentExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".docm", ".xls", ".xlsx", ".xlsm", ".ppt", ".pptx", ".pptm",
            ".pdf", ".rtf", ".txt", ".odt", ".ods", ".odp",
            ".csv", ".xml", ".html", ".htm", ".one", ".pub"
        };
    }
}
