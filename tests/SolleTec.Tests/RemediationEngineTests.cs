using Microsoft.Win32;
using SolleTec.Services;
using System;
using System.IO;
using Xunit;

namespace SolleTec.Tests
{
    public class RemediationEngineTests
    {
        private const string RunAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void CleanUpRemovesOnlyTheRunValueThatStartsTheThreat()
        {
            // HKLM and the Run-value backups live in temporary folders (see MonoTestFolders).
            // The threat file need not exist: its Run value is found by the path it names.
            string tehdit = Path.Combine(Path.GetTempPath(), "evil.exe");
            string ad = "SolleTecTest" + Guid.NewGuid().ToString("N");
            using (var run = Registry.LocalMachine.CreateSubKey(RunAnahtari))
            {
                run.SetValue(ad, "\"" + tehdit + "\" /silent");
                run.SetValue(ad + "Baska", tehdit + "2");
            }

            var sonuc = RemediationEngine.Calistir(new RemediationIstek
            {
                TehditYollari = { tehdit },
                DosyalariKarantinayaAl = false
            });

            Assert.Equal(1, sonuc.SilinenKalicilik);
            Assert.Empty(sonuc.Hatalar);
            using (var run = Registry.LocalMachine.OpenSubKey(RunAnahtari))
            {
                Assert.Null(run.GetValue(ad));
                Assert.NotNull(run.GetValue(ad + "Baska"));
            }
        }
    }
}
