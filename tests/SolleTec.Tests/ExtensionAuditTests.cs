using SolleTec.Services;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolleTec.Tests
{
    /// <summary>
    /// The audit looks for Chromium profiles under LocalApplicationData, which Mono takes from
    /// XDG_DATA_HOME, so the made-up profile lives in a temporary folder.
    /// </summary>
    [Collection("settings")]
    public class ExtensionAuditTests : IDisposable
    {
        /// <summary>
        /// Extension ids here are 32 letters from a to p, in the form Chromium uses.
        /// </summary>
        private const string Risky = "aaaabbbbccccddddeeeeffffgggghhhh";
        private const string Plain = "ppppoooonnnnmmmmllllkkkkjjjjiiii";
        private readonly string _local = Path.Combine(Path.GetTempPath(), "solletec-ext-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _profile;

        public ExtensionAuditTests()
        {
            // Restored in Dispose; under Mono LocalApplicationData follows this variable, so the
            // audit reads the made-up profile.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _local);
            _profile = Path.Combine(_local, "Google", "Chrome", "User Data", "Default");
            Extension(Risky, "{\"name\":\"Risky\",\"version\":\"1.0\",\"permissions\":[\"debugger\",\"tabs\",\"<all_urls>\"]}");
            // Plain has a store update_url and only storage; Risky has none and asks for debugger
            // and <all_urls>.
            Extension(Plain, "{\"name\":\"Plain\",\"version\":\"2.0\",\"permissions\":[\"storage\"]," +
                "\"update_url\":\"https://clients2.google.com/service/update2/crx\"}");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            Directory.Delete(_local, true);
        }

        private void Extension(string id, string manifest)
        {
            // The layout Chromium uses: Extensions/<id>/<version>_0/manifest.json.
            string dir = Path.Combine(_profile, "Extensions", id, "1.0_0");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest);
        }

        private static BrowserExtensionAuditService.ExtensionRiskResult Risk(string id)
        {
            return BrowserExtensionAuditService.Audit().Single(i => i.Info.Id == id).Risk;
        }

        [Fact]
        public void SideLoadedManifestWithStrongPermissionsIsFlaggedAndAStoreOneIsNot()
        {
            Assert.True(Risk(Risky).ShouldWarn);
            Assert.Equal(BrowserExtensionAuditService.RiskLevel.High, Risk(Risky).Level);
            Assert.False(Risk(Plain).ShouldWarn);
        }

        [Fact]
        public void ExtensionTheBrowserHasDisabledIsNotFlagged()
        {
            // State 0 in Preferences marks the extension disabled.
            File.WriteAllText(Path.Combine(_profile, "Preferences"),
                "{\"extensions\":{\"settings\":{\"" + Risky + "\":{\"state\":0}}}}");

            Assert.False(Risk(Risky).ShouldWarn);
        }
    }
}
