using SolleTec.Services;
using System;
using System.IO;
using Xunit;

namespace SolleTec.Tests
{
    public class QuarantineGuardTests
    {
        [Fact]
        public void AFileInTheUsersOwnProgramFolderIsNotExemptFromAutoQuarantine()
        {
            // The path as Windows writes it: the per-user program folder, a backslash, the file.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeldanoAV") + "\\dropped.exe";

            // The two guards that auto quarantine asks, in its order.
            Assert.False(QuarantineService.ShouldRefuseQuarantine(path, out _));
            Assert.False(TrustedSoftwareGuard.ShouldSkipAutoQuarantine(path, out _));
        }
    }
}
