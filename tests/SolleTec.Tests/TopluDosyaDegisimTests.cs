using SolleTec.Base;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SolleTec.Tests
{
    public class TopluDosyaDegisimTests : IDisposable
    {
        private readonly string _klasor = Path.Combine(Path.GetTempPath(), "solletec-sim-" + Guid.NewGuid().ToString("N"));

        public TopluDosyaDegisimTests()
        {
            Directory.CreateDirectory(_klasor);
        }

        public void Dispose()
        {
            Directory.Delete(_klasor, true);
        }

        [Fact]
        public async Task SimulationChangesEveryFileAndUndoBringsThemBack()
        {
            File.WriteAllText(Path.Combine(_klasor, "a.txt"), "birinci belge");
            File.WriteAllText(Path.Combine(_klasor, "b.docx"), "ikinci belge");

            var sonuc = await TopluDosyaDegisimAraci.CalistirAsync(_klasor);

            Assert.Equal(new[] { 2, 2, 2, 2, 2, 0 }, new[] { sonuc.IslenenDosyaSayisi, sonuc.Yedeklenen,
                sonuc.YenidenAdlandirilan, sonuc.UzantiDegisen, sonuc.UstuneYazilan, sonuc.Hatalar.Count });
            Assert.All(Directory.GetFiles(_klasor), f => Assert.Equal(".peldanotest", Path.GetExtension(f)));

            var geri = await TopluDosyaDegisimAraci.GeriYukleAsync(_klasor);

            Assert.Equal(new[] { 2, 2, 0 }, new[] { geri.GeriYuklenen, geri.Temizlenen, geri.Hatalar.Count });
            Assert.Equal("birinci belge", File.ReadAllText(Path.Combine(_klasor, "a.txt")));
            Assert.Equal("ikinci belge", File.ReadAllText(Path.Combine(_klasor, "b.docx")));
            Assert.Equal(2, Directory.GetFileSystemEntries(_klasor).Length);
        }

        [Fact]
        public async Task UndoWithoutBackupThrowsInvalidOperation()
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => TopluDosyaDegisimAraci.GeriYukleAsync(_klasor));
        }
    }
}
