using SolleTec.Base;
using SolleTec.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolleTec.Tests
{
    public class StartupTests
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void StartupSettingsApplyTheRunAtStartupChoice()
        {
            using (new TestEnvironment())
            {
                Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
                try
                {
                    SettingsManager.Update(s => { s.RunAtStartup = true; s.EdrEdxEtkin = false; s.PeldanoKatmanEtkin = false; });
                    StartupSettingsService.ApplyStartupSettings(false);
                    using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                        Assert.NotNull(key.GetValue("SolleTec"));

                    SettingsManager.Update(s => s.RunAtStartup = false);
                    StartupSettingsService.ApplyStartupSettings(false);
                    using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                        Assert.Null(key.GetValue("SolleTec"));
                }
                finally
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                        key.DeleteValue("SolleTec", false);
                }
            }
        }

        [Fact]
        public void OnlyTheMissingSettingsFileItselfResetsTheSettings()
        {
            using (new TestEnvironment())
            {
                SettingsManager.Update(s => s.GameMode = true);
                ErrorRecoveryService.Instance.ExecuteWithRecovery<bool>(
                    () => throw new FileNotFoundException("Could not find file 'mail_settings.xml'.", "mail_settings.xml"), "Mail");
                Assert.True(SettingsManager.Load().GameMode);

                ErrorRecoveryService.Instance.ExecuteWithRecovery<bool>(
                    () => throw new FileNotFoundException("Could not find file.", SettingsService.SettingsFilePath), "Settings");
                Assert.False(SettingsManager.Load().GameMode);
            }
        }

        [Fact]
        public void HandleCrashWritesAReportThatTheStatisticsCount()
        {
            string reports = AppPaths.GetDataDirectoryPath("crash_reports");
            string state = AppPaths.ResolveDataFilePath("recovery_state.json");
            string savedState = File.Exists(state) ? File.ReadAllText(state) : null;
            var before = ErrorRecoveryService.Instance.GetStatistics();
            var existing = Directory.Exists(reports) ? Directory.GetFiles(reports) : new string[0];
            try
            {
                ErrorRecoveryService.Instance.HandleCrash(new InvalidOperationException("boom"), "Dispatcher");

                var after = ErrorRecoveryService.Instance.GetStatistics();
                Assert.Equal(before.TotalCrashes + 1, after.TotalCrashes);
                Assert.Equal("Dispatcher", after.LastCrashContext);
                string report = Directory.GetFiles(reports).Except(existing).Single();
                Assert.Contains("boom", File.ReadAllText(report));
            }
            finally
            {
                foreach (var file in Directory.GetFiles(reports).Except(existing))
                    File.Delete(file);
                if (savedState == null)
                    File.Delete(state);
                else
                    File.WriteAllText(state, savedState);
            }
        }
    }
}
