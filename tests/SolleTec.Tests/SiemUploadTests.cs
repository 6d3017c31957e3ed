using Newtonsoft.Json.Linq;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Services;
using Xunit;

namespace SolleTec.Tests
{
    [Collection("settings")]
    public class SiemUploadTests : EdrOrtami
    {
        [Fact]
        public void UploadBodyCarriesTheNormalisedExtensionFields()
        {
            var kayit = new OlayKaydi { OlayKimligi = "e1", Taxonomy = "network.connection", Surec = new SurecBilgisi { Pid = 7, Ad = "curl.exe" } };
            kayit.EkAlanlar["UzakAdres"] = "10.0.0.9:443";
            kayit.EkAlanlar["KomutSatiri"] = new string('a', 5000);

            var olay = JObject.Parse(SecurityEventUploadService.GovdeOlustur(new[] { kayit }, "parmak"))["events"][0];
            Assert.Equal("e1", (string)olay["event_id"]);
            Assert.Equal("10.0.0.9", (string)olay["extras"]["remote_ip"]);
            Assert.Equal("7", (string)olay["extras"]["pid"]);
            Assert.Equal(2048, ((string)olay["extras"]["command_line"]).Length);
        }

        [Fact]
        public void NothingGoesOutWhileTelemetryIsOff()
        {
            Ayarla(s => s.SiemTelemetriKapali = true);
            var yukleyici = SecurityEventUploadService.Instance;
            yukleyici.Baslat();
            try
            {
                Ekle(new OlayKaydi { OlayTuru = "SurecBitti" });
                Ekle(new OlayKaydi { OlayTuru = "SurecBitti" });
                Assert.True(yukleyici.BekleyenSayisi > 0);

                // The round drops what was collected instead of keeping it for later.
                yukleyici.TurAsync().Wait();
                Assert.Equal(0, yukleyici.BekleyenSayisi);
            }
            finally
            {
                yukleyici.Durdur();
            }
        }
    }
}
