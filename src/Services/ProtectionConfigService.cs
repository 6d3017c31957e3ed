/*
 * Builds the list of folders that the native real-time protection service should watch, using the
 * current user's settings, and hands that list to the service. Temp folders are always included.
 * Mail-client folders and download folders are added when the matching setting is on. Entries in
 * the shared JSON config that belong to other profiles under the same parent folder are carried
 * over. The list is first sent as a WATCH_PATHS_SET request through KorumaServisiIstemci, and the
 * shared config under ProgramData is rewritten through a temp file only when that request is not
 * acknowledged. Failures are logged rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolleTec.Base;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Keeps the native service aligned with the active UI protection settings.
    /// </summary>
    public static class ProtectionConfigService
    {
        /// <summary>
        /// File name inside the Peldano folder under CommonApplicationData; GetConfigPath joins the
        /// two.
        /// </summary>
        private const string ConfigFileName = "peldano_config.json";

        /// <summary>
        /// The list is rebuilt from settings on every call rather than patched, so turning a
        /// protection off drops its folders on the next call; a null settings object leaves both
        /// the service and the file untouched.
        /// </summary>
        public static void ApplyRealtimeWatchPaths(UserSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                // Watch paths are expanded here, in the user's session, so that
                // environment variables resolve to the user's own folders.
                string configPath = GetConfigPath();
                // root stays null when the existing file cannot be read or is not valid JSON. The
                // pipe route can still succeed, but the direct-write fallback then refuses to
                // overwrite the file.
                JObject root = null;
                try
                {
                    root = File.Exists(configPath)
                        ? JObject.Parse(File.ReadAllText(configPath))
                        : new JObject();
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning("Shared config could not be read: " + ex.Message, "ProtectionConfig");
                }

                // Case-insensitive set, matching Windows path comparison, so %TEMP% and %TMP%
                // count once when they expand to the same folder.
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in GetBaseWatchPaths())
                {
                    paths.Add(ExpandEnv(path));
                }

                if (settings.MailProtection)
                {
                    // E-posta koruması açıkken posta istemcilerinin klasörlerini de izle.
                    foreach (var path in GetMailWatchPaths())
                    {
                        paths.Add(ExpandEnv(path));
                    }
                }

                if (settings.BrowserProtection)
                {
                    // Tarayıcı koruması açıkken indirme klasörlerini de izle.
                    foreach (var path in GetBrowserWatchPaths())
                    {
                        paths.Add(ExpandEnv(path));
                    }
                }

                // Önceki yapılandırmadaki, diğer kullanıcı profillerine ait ve hâlâ var olan yolları koru.
                try
                {
                    string userPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\') + "\\";
                    string launchParent = Path.GetDirectoryName(userPath.TrimEnd('\\'));
                    // The as-cast yields null when the key is missing or holds something other
                    // than an array, which skips the carry-over.
                    var existing = root?["realtime_watch_paths"] as JArray;
                    if (existing != null && !string.IsNullOrEmpty(launchParent))
                    {
                        string launchParentTrim = launchParent.TrimEnd('\\') + "\\";
                        foreach (JToken t in existing)
                        {
                            // The string cast throws for object or array tokens. The empty catch
                            // then abandons the remaining entries but keeps those already added.
                            string ep = (string)t;
                            if (string.IsNullOrWhiteSpace(ep)) continue;
                            // The carry-over stops once the set holds 64 entries; paths built from
                            // settings are never removed by this limit.
                            if (paths.Count >= 64) break;
                            if (!ep.StartsWith(launchParentTrim, StringComparison.OrdinalIgnoreCase)) continue;
                            // The current user's own folders were rebuilt above from settings, so
                            // old copies are skipped; keeping them would bring back folders of a
                            // protection that was switched off.
                            if (ep.StartsWith(userPath, StringComparison.OrdinalIgnoreCase)) continue;
                            // Entries for deleted profiles or folders drop out here.
                            if (!System.IO.Directory.Exists(ep)) continue;
                            paths.Add(ep);
                        }
                    }
                }
                catch { }

                // Removes the empty strings that ExpandEnv returns for blank input.
                string[] watchPaths = paths
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Send the list to the service over its IPC pipe first; write the
                // shared config file directly only if the service does not accept it.
                if (TryServiceSet(watchPaths))
                    return;

                // With no parsed config to merge into, the method raises into the outer catch
                // rather than overwriting the file with a document holding only the watch list.
                if (root == null)
                    throw new InvalidDataException("Shared config file could not be parsed");
                // The clone keeps every other key of the shared config unchanged; only
                // realtime_watch_paths is replaced.
                JObject copy = (JObject)root.DeepClone();
                copy["realtime_watch_paths"] = new JArray(watchPaths.Cast<object>().ToArray());

                Directory.CreateDirectory(Path.GetDirectoryName(configPath) ?? string.Empty);

                // The full text goes to a sibling .tmp file first, so readers never see a
                // half-written config. File.Replace needs an existing target, which is why
                // File.Move is used when the file is absent.
                string tempPath = configPath + ".tmp";
                File.WriteAllText(tempPath, copy.ToString());

                if (File.Exists(configPath))
                {
                    File.Replace(tempPath, configPath, null);
                }
                else
                {
                    File.Move(tempPath, configPath);
                }

                LoggingService.LogInfo("Realtime watch paths updated", "ProtectionConfig");
            }
            catch (Exception ex)
            {
                LoggingService.LogError(
                    "Realtime watch paths could not be updated (service IPC and direct write both failed); the service keeps its previous list",
                    "ProtectionConfig",
                    ex);
            }
        }

        /// <summary>
        /// Returns true only when the reply contains "ok":true, matched without regard to case and
        /// with no space after the colon. An empty reply, any other reply or an exception returns
        /// false, and the caller then falls back to the file write.
        /// </summary>
        private static bool TryServiceSet(string[] paths)
        {
            try
            {
                var req = new JObject { ["komut"] = "WATCH_PATHS_SET" };
                req["yollar"] = new JArray(paths.Cast<object>().ToArray());
                // The request is sent as compact single-line JSON.
                var response = KorumaServisiIstemci.GonderJson(req.ToString(Newtonsoft.Json.Formatting.None));
                if (!string.IsNullOrWhiteSpace(response) &&
                    response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    LoggingService.LogInfo("Realtime watch paths sent to service: " + response, "ProtectionConfig");
                    return true;
                }
                LoggingService.LogWarning(
                    "WATCH_PATHS_SET rejected or unsupported by service (" + (string.IsNullOrWhiteSpace(response) ? "no response" : response) + "); falling back to direct config write",
                    "ProtectionConfig");
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("WATCH_PATHS_SET failed: " + ex.Message, "ProtectionConfig");
            }
            return false;
        }

        private static string GetConfigPath()
        {
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Peldano"),
                ConfigFileName);
        }

        /// <summary>
        /// Watched regardless of any protection setting.
        /// </summary>
        private static IEnumerable<string> GetBaseWatchPaths()
        {
            return new[]
            {
                @"%TEMP%",
                @"%TMP%"
            };
        }

        private static IEnumerable<string> GetMailWatchPaths()
        {
            return new[]
            {
                @"%LOCALAPPDATA%\Microsoft\Outlook",
                @"%APPDATA%\Microsoft\Outlook",
                @"%LOCALAPPDATA%\Microsoft\Windows\INetCache\Content.Outlook",
                @"%APPDATA%\Thunderbird\Profiles",
                @"%LOCALAPPDATA%\Packages\microsoft.windowscommunicationsapps\LocalState"
            };
        }

        private static IEnumerable<string> GetBrowserWatchPaths()
        {
            return new[]
            {
                @"%USERPROFILE%\Downloads",
                @"%USERPROFILE%\OneDrive\Downloads"
            };
        }

        /// <summary>
        /// Blank input becomes an empty string, which is filtered out before sending.
        /// ExpandEnvironmentVariables leaves unknown %NAME% tokens as they are.
        /// </summary>
        private static string ExpandEnv(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return Environment.ExpandEnvironmentVariables(path);
        }
    }
}
