using SolleTec.Base;
using SolleTec.Services;
using Xunit;

namespace SolleTec.Tests
{
    [Collection("settings")]
    public class SettingsTests
    {
        [Fact]
        public void UpdateIsSavedAndSeenThroughBothNames()
        {
            using (new TestEnvironment())
            {
                var returned = SettingsManager.Update(s => { s.GameMode = true; s.RecursionDepth = 7; });

                Assert.True(returned.GameMode);
                Assert.True(SettingsService.Load().GameMode);
                Assert.Equal(7, SettingsService.Load().RecursionDepth);
                Assert.True(SettingsManager.Load().GameMode);

                SettingsService.Save(new UserSettings { GameMode = false });
                Assert.False(SettingsManager.Load().GameMode);
            }
        }
    }
}
