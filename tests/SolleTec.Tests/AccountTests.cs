using System;
using System.IO;
using System.Threading.Tasks;
using SolleTec.Services;
using Xunit;

namespace SolleTec.Tests
{
    [Collection("settings")]
    public class AccountTests
    {
        [Fact]
        public async Task WithoutAPanelActivationStaysRequired()
        {
            using (new TestEnvironment())
            {
                // No panel key: the service answers locally and never leaves the machine.
                Environment.SetEnvironmentVariable("PELDANO_KAVRESTAPIKEY", null);
                Environment.SetEnvironmentVariable("PELDANO_MANAGEMENTAPIKEY", null);
                string onbellek = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SolleTec", "wp_license_cache.json");
                // Records whether the cache file existed, so the last assert checks the calls
                // neither created nor removed it.
                bool onbellekVardi = File.Exists(onbellek);
                var servis = WordPressLicenseService.Instance;

                var lisans = await servis.ActivateLicenseAsync("TEST-0000-0000");

                Assert.False(lisans.IsValid);
                Assert.True(WordPressLicenseService.RequiresActivation(lisans));
                // Deactivation without a panel key also reports failure.
                Assert.False(await servis.DeactivateLicenseAsync("TEST-0000-0000"));
                Assert.Equal(onbellekVardi, File.Exists(onbellek));
            }
        }
    }
}
