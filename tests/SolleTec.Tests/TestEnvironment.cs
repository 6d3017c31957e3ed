using SolleTec.Services;
using System;
using System.IO;

// The tests share the settings file and the program data folder, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SolleTec.Tests
{
    /// <summary>
    /// Gives a test a clean settings file: user_settings.json is kept aside and put back after.
    /// The settings path is fixed by the code (%APPDATA%\SolleTec), so the test works on it.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        private readonly string _settings = SettingsService.SettingsFilePath;
        private readonly string _backup;

        public TestEnvironment()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settings));
            if (File.Exists(_settings))
            {
                _backup = Path.Combine(Path.GetTempPath(), "solletec-settings-" + Guid.NewGuid().ToString("N"));
                File.Move(_settings, _backup);
            }
        }

        public void Dispose()
        {
            File.Delete(_settings);
            if (_backup != null) File.Move(_backup, _settings);
        }
    }
}
