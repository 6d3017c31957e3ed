using SolleTec.Base;
using SolleTec.Services;
using System;
using System.IO;
using Xunit;

namespace SolleTec.Tests
{
    /// <summary>
    /// URL checks against the local lists only: the CTI switch is off, so nothing asks the
    /// protection service, and the synchronous check never goes to the network.
    /// </summary>
    [Collection("settings")]
    public class UrlCheckTests : IDisposable
    {
        private readonly TestEnvironment _settings = new TestEnvironment();
        private readonly DataFolder _data = new DataFolder();

        private static PhishingProtectionService Service => PhishingProtectionService.Instance;

        public UrlCheckTests()
        {
            SettingsManager.Update(s => s.CtiThreatIntelEnabled = false);
        }

        public void Dispose()
        {
            _data.Dispose();
            _settings.Dispose();
        }

        private static void SgbList(string file, string line)
        {
            string sgb = Path.Combine(DataFolder.Root, "SGB");
            Directory.CreateDirectory(sgb);
            File.WriteAllText(Path.Combine(sgb, file), line + "\n");
        }

        [Fact]
        public void DomainOnTheSgbListIsReportedAndAnUnlistedOneIsNot()
        {
            SgbList("domain-list.txt", "bad-site.example");

            var listed = Service.CheckUrl("https://login.bad-site.example/account");
            Assert.False(listed.IsSafe);
            Assert.Equal("SGB", listed.Source);
            Assert.True(Service.CheckUrl("https://plain-site.example/").IsSafe);
        }

        [Fact]
        public void UrlListEntryMatchesWhateverTheSchemeCaseOrTrailingSlash()
        {
            SgbList("url-list.txt", "evil.example/payload");

            var result = Service.CheckUrl("HTTPS://Evil.example/payload/");
            Assert.False(result.IsSafe);
            Assert.Equal("Url", result.Category);
        }

        [Fact]
        public void TyposquatCheckComparesTheNameBeforeTheSuffix()
        {
            // A Turkish second-level suffix is not the name: the site itself is compared.
            Assert.True(Service.CheckUrl("https://www.sgk.gov.tr/").IsSafe);
            // Two edits on a short brand name are no near miss, by the name or the whole domain.
            Assert.True(Service.CheckUrl("https://eokul.meb.gov.tr/").IsSafe);
            Assert.True(Service.CheckUrl("https://www.hp.com/").IsSafe);
            Assert.True(Service.CheckUrl("http://192.168.178.1/").IsSafe);
            // Digits that read as letters spell the brand exactly once normalised.
            var homoglyph = Service.CheckUrl("https://paypa1.com/");
            Assert.False(homoglyph.IsSafe);
            Assert.Equal("Typosquat", homoglyph.Source);
        }

        [Fact]
        public void UserAllowListWinsOverTheSgbList()
        {
            SgbList("domain-list.txt", "bad-site.example");

            Assert.True(Service.AllowUrl("https://bad-site.example/", "test"));
            Assert.True(Service.CheckUrl("https://bad-site.example/login").IsSafe);
        }

        [Fact]
        public void BlockedSiteIsListedBlocksItsDomainAndCanBeRemoved()
        {
            Assert.True(Service.BlockUrl("https://shop.blocked.example/cart", "test"));

            var site = Assert.Single(Service.LoadBlockedSites().Sites);
            Assert.Equal("blocked.example", site.Domain);
            Assert.False(Service.CheckUrl("http://blocked.example/other").IsSafe);

            Assert.True(Service.RemoveBlockedSite(site));
            Assert.Empty(Service.LoadBlockedSites().Sites);
            Assert.True(Service.CheckUrl("http://blocked.example/other").IsSafe);
        }

        [Fact]
        public void BlockingASiteUnderACountrySuffixOrAnAddressBlocksThatSiteAlone()
        {
            Assert.True(Service.BlockUrl("https://shop.blocked.co.uk/cart", "test"));
            Assert.True(Service.BlockUrl("http://192.168.1.10/admin", "test"));

            Assert.False(Service.CheckUrl("https://blocked.co.uk/").IsSafe);
            Assert.True(Service.CheckUrl("https://other.co.uk/").IsSafe);
            Assert.False(Service.CheckUrl("http://192.168.1.10/").IsSafe);
            Assert.True(Service.CheckUrl("http://10.0.1.10/").IsSafe);
        }

        [Fact]
        public void DomainAddedToThePhishingListIsBlocked()
        {
            Service.AddPhishingDomain("added-phish.example");
            try
            {
                Assert.False(Service.CheckUrl("https://added-phish.example/login").IsSafe);
                Assert.False(Service.CheckUrl("HTTPS://added-phish.example/login").IsSafe);
            }
            finally
            {
                Service.RemovePhishingDomain("added-phish.example");
            }
        }

        [Fact]
        public void PhishingListEntryWithASubdomainBlocksThatHostAndItsSubdomainsOnly()
        {
            Service.AddPhishingDomain("login.sample-store.example");
            try
            {
                Assert.False(Service.CheckUrl("https://login.sample-store.example/account").IsSafe);
                Assert.False(Service.CheckUrl("https://eu.login.sample-store.example/").IsSafe);
                Assert.True(Service.CheckUrl("https://sample-store.example/").IsSafe);
            }
            finally
            {
                Service.RemovePhishingDomain("login.sample-store.example");
            }
        }
    }
}
