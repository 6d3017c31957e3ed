using SolleTec.Services;
using System;
using System.IO;

namespace SolleTec.Base
{
    /// <summary>
    /// The settings store the pages and services use. It reads and writes the same
    /// user_settings.json as SettingsService, and keeps the last copy read until the file changes,
    /// because timers call Load every few hundred milliseconds.
    /// </summary>
    public static class SettingsManager
    {
        private static readonly object Kilit = new object();
        private static string _sonJson;
        private static DateTime _sonYazma;

        public static UserSettings Load()
        {
            lock (Kilit)
            {
                try
                {
                    string yol = SettingsService.SettingsFilePath;
                    DateTime yazma = File.Exists(yol) ? File.GetLastWriteTimeUtc(yol) : DateTime.MinValue;
                    if (_sonJson == null || yazma != _sonYazma)
                    {
                        // A copy is handed out each time, so a caller that changes it without
                        // saving does not change what the others read.
                        _sonJson = Newtonsoft.Json.JsonConvert.SerializeObject(SettingsService.Load());
                        _sonYazma = yazma;
                    }

                    return Newtonsoft.Json.JsonConvert.DeserializeObject<UserSettings>(_sonJson) ?? new UserSettings();
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning("Settings could not be read, defaults used: " + ex.Message, nameof(SettingsManager));
                    return new UserSettings();
                }
            }
        }

        public static void Save(UserSettings settings)
        {
            if (settings == null) return;
            lock (Kilit)
            {
                SettingsService.Save(settings);
                _sonJson = null;
            }
        }

        /// <summary>Loads the settings, applies the change, saves them and returns the result.</summary>
        public static UserSettings Update(Action<UserSettings> degisiklik)
        {
            lock (Kilit)
            {
                var settings = Load();
                degisiklik?.Invoke(settings);
                Save(settings);
                return settings;
            }
        }

        public static void ResetToDefaults()
        {
            Save(new UserSettings());
        }
    }
}
