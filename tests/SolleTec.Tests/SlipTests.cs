using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolleTec.Tests
{
    public class SlipTests
    {
        [Fact]
        public void ShelterSnapshotTimeIsParsed()
        {
            string iso = DateTime.UtcNow.AddMinutes(-5).ToString("o");

            Assert.Equal(Localizer.Format("ShelterSnapshotMinutesAgo", 5), ShelterOzetYardimcisi.SonSnapshotMetni(iso));
        }

        [Fact]
        public void DomainAddedByTheUserIsBlocked()
        {
            // The phishing lists live in the program's data folder, which the code fixes; what the
            // test adds there is removed again.
            string klasor = AppPaths.DataDirectory;
            bool vardi = Directory.Exists(klasor);
            var onceki = vardi ? Directory.GetFileSystemEntries(klasor, "*", SearchOption.AllDirectories) : new string[0];
            string domain = "phish-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".com";
            var servis = PhishingProtectionService.Instance;
            try
            {
                servis.AddPhishingDomain(domain);

                Assert.False(servis.CheckUrl("https://" + domain + "/login").IsSafe);
            }
            finally
            {
                servis.RemovePhishingDomain(domain);
                if (!vardi)
                {
                    Directory.Delete(klasor, true);
                }
                else
                {
                    foreach (var yeni in Directory.GetFileSystemEntries(klasor, "*", SearchOption.AllDirectories).Except(onceki).OrderByDescending(y => y.Length))
                    {
                        if (File.Exists(yeni)) File.Delete(yeni); else Directory.Delete(yeni, true);
                    }
                }
            }
        }
    }
}
