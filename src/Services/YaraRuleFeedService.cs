/*
 * Keeps a folder of YARA rule files current from sources listed in a text file under the common
 * application data folder. UpdateAsync reads that list through LoadSources, then fetches each
 * HTTPS source or copies each local file. It checks the text with IsSafeYaraRule and writes it
 * into the rule directory through a temp file, keeping a backup of any file it replaces. Once at
 * least one file is written, the native scanner recompiles the whole directory and
 * FeedSanityTestiGecti scans known files. On success the backups are deleted; on failure
 * FeedGeriAl restores them from the shared yedekler map and the directory is compiled again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SolleTec.Native;

namespace SolleTec.Services
{
    /// <summary>
    /// Holds an update outcome as a success flag and a message, both set only through the
    /// constructor and read-only afterwards.
    /// </summary>
    public class UpdateCompletedEventArgs : EventArgs
    {
        public bool Success { get; }
        public string Message { get; }
        public UpdateCompletedEventArgs(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }

    internal static class YaraRuleFeedService
    {
        private static readonly string ProgramDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Peldano");

        private static readonly string SourceListPath = Path.Combine(
            ProgramDataRoot,
            "db",
            "yara_kaynaklar.txt");

        private static readonly string RuleDirectory = Path.Combine(
            ProgramDataRoot,
            "rules",
            "yara");

        /// <summary>
        /// Nothing is written or recompiled unless the source list has entries. A failure in any
        /// one source is logged and skipped, so the remaining sources are still processed.
        /// </summary>
        public static async Task UpdateAsync()
        {
            List<string> sources = LoadSources();
            if (sources.Count == 0) return;

            Directory.CreateDirectory(RuleDirectory);
            bool updated = false;
            // Maps each written destination to its backup path, or to null when no file existed
            // there before; FeedGeriAl reads null as "delete only, nothing to restore".
            var yedekler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A response slower than 20 seconds or larger than 2 MiB throws, and the per-source
            // catch below logs it.
            using (var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20),
                MaxResponseContentBufferSize = 2 * 1024 * 1024
            })
            {
                foreach (string source in sources)
                {
                    try
                    {
                        string content;
                        string fileName;

                        if (IsHttpSource(source))
                        {
                            content = await http.GetStringAsync(source);
                            fileName = Path.GetFileName(new Uri(source).AbsolutePath);
                        }
                        else if (File.Exists(source))
                        {
                            content = File.ReadAllText(source);
                            fileName = Path.GetFileName(source);
                        }
                        else
                        {
                            continue;
                        }

                        if (!IsSafeYaraRule(content))
                        {
                            LoggingService.LogWarning(
                                "YARA rule source skipped: " + source,
                                nameof(YaraRuleFeedService));
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(fileName) ||
                            (!fileName.EndsWith(".yar", StringComparison.OrdinalIgnoreCase) &&
                             !fileName.EndsWith(".yara", StringComparison.OrdinalIgnoreCase)))
                        {
                            fileName = "feed_" + StableShortHash(source) + ".yar";
                        }

                        string destination = Path.Combine(
                            RuleDirectory,
                            SanitizeFileName(fileName));
                        // Writing to a temp file first means a failed write leaves the existing
                        // rule file untouched.
                        string tempPath = destination + ".tmp";

                        File.WriteAllText(tempPath, content);
                        // File.Move throws if the destination exists, so the old file is copied to
                        // a backup and deleted before the move.
                        if (File.Exists(destination))
                        {
                            string backup = destination + ".onceki";
                            File.Copy(destination, backup, true);
                            yedekler[destination] = backup;
                            File.Delete(destination);
                        }
                        else
                        {
                            yedekler[destination] = null;
                        }
                        File.Move(tempPath, destination);
                        updated = true;
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogWarning(
                            "YARA rule update failed (" + source + "): " + ex.Message,
                            nameof(YaraRuleFeedService));
                    }
                }
            }

            if (updated)
            {
                // Compiles every file in the directory, including files this run did not touch.
                bool compiled = NativeScanner.UpdateYaraRules(RuleDirectory);

                // Backups are discarded only when compilation succeeds and no known file is
                // flagged.
                if (compiled && FeedSanityTestiGecti())
                {
                    foreach (var backup in yedekler)
                    {
                        if (backup.Value == null) continue;
                        // Failed deletes are ignored; a leftover backup is overwritten by the next
                        // File.Copy with overwrite set to true.
                        try { File.Delete(backup.Value); } catch { }
                    }
                    LoggingService.LogInfo(
                        "YARA rules updated and reloaded",
                        nameof(YaraRuleFeedService));
                }
                else
                {
                    LoggingService.LogWarning(
                        compiled
                            ? "YARA feed sanity testi BASARISIZ (bilinen-temiz dosya tehdit cikti) - feed geri alindi"
                            : "YARA feed derlenemedi - feed geri alindi",
                        nameof(YaraRuleFeedService));
                    FeedGeriAl(yedekler);
                    // Recompiles so the scanner reloads the restored files; the result of this
                    // second compile is not checked.
                    NativeScanner.UpdateYaraRules(RuleDirectory);
                }
            }
        }

        /// <summary>
        /// Deletes each newly written file, then moves its backup back into place. Each entry has
        /// its own try, so one failure does not stop the remaining entries from being rolled back.
        /// </summary>
        private static void FeedGeriAl(Dictionary<string, string> yedekler)
        {
            foreach (var kv in yedekler)
            {
                try
                {
                    if (File.Exists(kv.Key)) File.Delete(kv.Key);
                    if (kv.Value != null && File.Exists(kv.Value))
                        File.Move(kv.Value, kv.Key);
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning(
                        "YARA feed geri alma hatasi: " + ex.Message,
                        nameof(YaraRuleFeedService));
                }
            }
        }

        // feed derlendikten sonra birkac bilinen-temiz dosya taranir,
        // biri bile tehdit isaretlenirse feed geri alinir
        private static bool FeedSanityTestiGecti()
        {
            var aday = new List<string>();
            try
            {
                string exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                    aday.Add(exePath);
            }
            catch { }
            try
            {
                string notepad = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "System32", "notepad.exe");
                if (File.Exists(notepad)) aday.Add(notepad);
            }
            catch { }
            // With no candidate files found, the test passes without scanning anything.
            if (aday.Count == 0) return true;

            foreach (string dosya in aday)
            {
                try
                {
                    var sonuc = NativeScanner.ScanFile(dosya);
                    // A null result or an unsuccessful scan counts as a pass; only a successful
                    // scan that reports a threat fails the feed.
                    if (sonuc != null && sonuc.Success && sonuc.TehditVar)
                    {
                        LoggingService.LogWarning(
                            "YARA feed sanity: temiz dosya tehdit olarak isaretlendi: "
                            + dosya + " (" + sonuc.TehditAdi + ")",
                            nameof(YaraRuleFeedService));
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // tarama altyapisi tarafi (kilitli dosya vb.) feed'i reddetmek icin yeterli degil
                    LoggingService.LogDebug(
                        "YARA feed sanity tarama hatasi: " + ex.Message,
                        nameof(YaraRuleFeedService));
                }
            }
            return true;
        }

        /// <summary>
        /// On first run this creates the list file with a comment header and returns an empty list,
        /// so no update happens until sources are added. Read errors are logged and also give an
        /// empty list.
        /// </summary>
        private static List<string> LoadSources()
        {
            try
            {
                if (!File.Exists(SourceListPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SourceListPath));
                    File.WriteAllText(
                        SourceListPath,
                        "# Add trusted .yar/.yara HTTPS URLs or local file paths, one source per line." + Environment.NewLine);
                    return new List<string>();
                }

                // Lines are trimmed, blank and #-prefixed lines are dropped, and duplicates that
                // differ only in case keep their first spelling.
                return File.ReadLines(SourceListPath)
                    .Select(line => line.Trim())
                    .Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning(
                    "YARA source list could not be read: " + ex.Message,
                    nameof(YaraRuleFeedService));
                return new List<string>();
            }
        }

        private static bool IsHttpSource(string value)
        {
            return value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSafeYaraRule(string text)
        {
            // Rejects empty text and text over 1,048,576 characters (characters, not bytes).
            // Beyond that it only requires both markers somewhere in the text; the rule syntax
            // itself is checked later by the native compile.
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (text.Length > 1024 * 1024) return false;
            return text.IndexOf("rule ", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   text.IndexOf("condition:", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string SanitizeFileName(string fileName)
        {
            // Replaces each invalid file-name character with an underscore, so "a:b.yar" becomes
            // "a_b.yar".
            foreach (char c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c, '_');
            return fileName;
        }

        private static string StableShortHash(string value)
        {
            using (var sha = SHA256.Create())
            {
                // A null value hashes as an empty string.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                // Takes the first 12 lowercase hex characters, which are the first 6 bytes of the
                // SHA-256 digest.
                return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant().Substring(0, 12);
            }
        }
    }
}
