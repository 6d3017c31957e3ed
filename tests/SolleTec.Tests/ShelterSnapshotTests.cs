using SolleTec.Localization;
using SolleTec.Services;
using System;
using Xunit;

namespace SolleTec.Tests
{
    public class ShelterSnapshotTests
    {
        [Fact]
        public void SnapshotTimeIsParsed()
        {
            string iso = DateTime.UtcNow.AddMinutes(-5).ToString("o");

            Assert.Equal(Localizer.Format("ShelterSnapshotMinutesAgo", 5), ShelterOzetYardimcisi.SonSnapshotMetni(iso));
        }
    }
}
