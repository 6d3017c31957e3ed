/*
 * Loads and saves UserSettings as indented JSON in a fixed file under the user's roaming
 * application-data folder. Load returns defaults when the file is missing, unreadable or
 * deserializes to null. Save writes a .tmp file first and then swaps it in as a whole with
 * File.Replace or File.Move. Both methods log failures instead of throwing.
 */
using SolleTec.Base;
using Newtonsoft.Json;
using System;
using System.IO;

namespace SolleTec.Services
{
    public static class SettingsService
    {
        internal static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolleTec",
            "user_settings.json");

        public static UserSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // A file containing JSON null deserializes to null, which is replaced by
                    // defaults.
                    return JsonConvert.DeserializeObject<UserSettings>(json) ?? new UserSettings();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Failed to load settings, defaults used: " + ex.Message, "SettingsService");
            }

            return new UserSettings();
        }

        public static void Save(UserSettings settings)
        {
            try
            {
                var directory = Path.GetDirectoryName(SettingsFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                // The temporary file sits in the same folder as the target, so Replace and Move
                // stay on one volume.
                var tempPath = SettingsFilePath + ".tmp";
                File.WriteAllText(tempPath, json);

                if (File.Exists(SettingsFilePath))
                {
                    // Passing null as the backup path means no backup copy of the old file is
                    // kept.
                    File.Replace(tempPath, SettingsFilePath, null);
                }
                else
                {
                    File.Move(tempPath, SettingsFilePath);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save settings", "SettingsService", ex);
            }
        }
    }
}
