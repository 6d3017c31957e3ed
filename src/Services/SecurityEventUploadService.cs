using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolleTec.EdrEdx.Altyapi;

namespace SolleTec.Services
{
    /// <summary>
    /// Sends the collected event records to the SIEM portal (/api/v1/events/ingest) in batches,
    /// every 30 s. It stands down while telemetry is off or while the protection service uploads
    /// the events itself.
    /// </summary>
    public sealed class SecurityEventUploadService
    {
        public static SecurityEventUploadService Instance { get; } = new SecurityEventUploadService();

        /// <summary>
        /// True when the protection service reports (SIEM_STATUS) that it sends the network and
        /// health state itself; without the service the app keeps doing it.
        /// </summary>
        public static bool ServisAgDurumSahibi => SiemCloudClient.ServisAgDurumSahibiMi();

        private const int MaksBekleyen = 5000;
        private const int PaketBoyutu = 200;
        private const int MaksAlanUzunlugu = 2048;
        private static readonly TimeSpan Periyot = TimeSpan.FromSeconds(30);

        private static readonly HttpClient Istemci = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 256 * 1024
        };

        private readonly List<OlayKaydi> _bekleyen = new List<OlayKaydi>();
        private readonly object _sync = new object();
        private Timer _timer;
        private int _mesgul;

        private SecurityEventUploadService() { }

        internal int BekleyenSayisi
        {
            get { lock (_bekleyen) return _bekleyen.Count; }
        }

        public void Baslat()
        {
            lock (_sync)
            {
                if (_timer != null) return;
                OlayToplayici.Ornek.OlayYayinda += OlayGeldi;
                _timer = new Timer(_ => _ = TurAsync(), null, Periyot, Periyot);
            }
        }

        public void Durdur()
        {
            lock (_sync)
            {
                if (_timer == null) return;
                OlayToplayici.Ornek.OlayYayinda -= OlayGeldi;
                _timer.Dispose();
                _timer = null;
            }
        }

        private void OlayGeldi(object sender, OlayKaydi kayit)
        {
            if (kayit == null) return;
            lock (_bekleyen)
            {
                _bekleyen.Add(kayit);
                // While the portal is unreachable the oldest records give way.
                if (_bekleyen.Count > MaksBekleyen) _bekleyen.RemoveRange(0, _bekleyen.Count - MaksBekleyen);
            }
        }

        internal async Task TurAsync()
        {
            // A tick that fires while the previous round is still sending is dropped.
            if (Interlocked.Exchange(ref _mesgul, 1) == 1) return;
            try
            {
                // Records collected while the upload stands down are dropped, never sent later.
                if (!SiemTelemetriAyari.KayitliAyarAcik() || SiemCloudClient.ServisYukleyicisiAktifMi())
                {
                    lock (_bekleyen) _bekleyen.Clear();
                    return;
                }
                if (!await SiemCloudClient.EnsureEnrolledAsync().ConfigureAwait(false)) return;

                string parmakIzi = LicenseEntitlementService.GetStableDeviceFingerprint();
                SiemCloudClient.ApplyAuth(Istemci);
                while (true)
                {
                    List<OlayKaydi> paket;
                    lock (_bekleyen)
                    {
                        paket = _bekleyen.Take(PaketBoyutu).ToList();
                        _bekleyen.RemoveRange(0, paket.Count);
                    }
                    if (paket.Count == 0) return;

                    bool gonderildi = false;
                    try
                    {
                        using (var yanit = await Istemci.PostAsync(SiemCloudEndpoints.IngestUrl(),
                            new StringContent(GovdeOlustur(paket, parmakIzi), Encoding.UTF8, "application/json")).ConfigureAwait(false))
                        {
                            gonderildi = yanit.IsSuccessStatusCode;
                            if (!gonderildi)
                                LoggingService.LogWarning("SIEM olay yuklemesi basarisiz: " + (int)yanit.StatusCode, "SiemUpload");
                        }
                    }
                    finally
                    {
                        // A batch that did not go out is put back in front for the next round.
                        if (!gonderildi)
                        {
                            lock (_bekleyen)
                            {
                                _bekleyen.InsertRange(0, paket);
                                if (_bekleyen.Count > MaksBekleyen) _bekleyen.RemoveRange(0, _bekleyen.Count - MaksBekleyen);
                            }
                        }
                    }
                    if (!gonderildi) return;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("SIEM olay yuklemesi atlandi: " + ex.Message, "SiemUpload");
            }
            finally
            {
                Interlocked.Exchange(ref _mesgul, 0);
            }
        }

        /// <summary>
        /// Ingest body: the device fingerprint and one object per record, whose "extras" are the
        /// CEF/LEEF extension fields from SiemExtrasNormalizer, each cut to 2048 characters.
        /// </summary>
        internal static string GovdeOlustur(IEnumerable<OlayKaydi> olaylar, string parmakIzi)
        {
            var liste = new JArray();
            foreach (var k in olaylar)
            {
                var ekler = new JObject();
                foreach (var alan in SiemExtrasNormalizer.Build(k))
                    ekler[alan.Key] = SiemYuklemeFiltresi.Kirp(alan.Value, MaksAlanUzunlugu);
                liste.Add(new JObject
                {
                    ["event_id"] = k.OlayKimligi,
                    ["correlation_id"] = k.IliskiKimligi,
                    ["time"] = k.Zaman.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["taxonomy"] = k.Taxonomy,
                    ["status"] = k.Status,
                    ["risk"] = k.Risk,
                    ["extras"] = ekler
                });
            }
            return new JObject { ["device_fingerprint"] = parmakIzi, ["events"] = liste }.ToString(Formatting.None);
        }
    }
}
