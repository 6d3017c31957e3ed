/*
 * Shows a modal-style prompt about a detected threat and sends the user's quarantine or allow
 * choice to the protection service as a JSON command. Sending retries in the background, and the
 * reply decides the outcome. A success reply triggers a notification and closes the window. A
 * KHV-404 reply closes it without one. Anything else shows an error and re-enables the buttons. A
 * countdown toward a deadline derived from the event timestamp closes the window when it expires.
 * The _kapandi and _yanitGonderiliyor flags stop duplicate sends and stop UI updates after close.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    public partial class ThreatPromptWindow : Window
    {
        private const int OtoKarantinaSureSn = 60;

        private readonly long _id;
        private readonly string _dosyaYolu;
        private readonly string _tehditAdi;
        private readonly string _seviye;
        private readonly DateTimeOffset _otoKarantinaUtc;
        private readonly DispatcherTimer _geriSayimTimer;
        private bool _yanitGonderiliyor;
        private bool _kapandi;

        public ThreatPromptWindow(long id, string dosyaYolu, string tehditAdi, string seviye, int guvenSkoru, long ts)
        {
            InitializeComponent();

            _id = id;
            _dosyaYolu = dosyaYolu ?? string.Empty;
            _tehditAdi = string.IsNullOrWhiteSpace(tehditAdi)
                ? Localizer.Get("NotificationThreatGeneric")
                : tehditAdi;
            _seviye = seviye ?? string.Empty;

            txtTehditAdi.Text = _tehditAdi;
            txtDosyaYolu.Text = OrtadanKisalt(_dosyaYolu, 64);
            txtDosyaYolu.ToolTip = _dosyaYolu;
            txtSeviye.Text = Localizer.Format("ThreatPromptSeverityFormat",
                ContainmentUiLocalizer.LocalizeThreatLevel(_seviye), guvenSkoru);

            // The deadline is ts, read as Unix seconds, plus 60 seconds. If ts is zero or
            // negative, it is now plus 60 seconds.
            _otoKarantinaUtc = ts > 0
                ? DateTimeOffset.FromUnixTimeSeconds(ts).AddSeconds(OtoKarantinaSureSn)
                : DateTimeOffset.UtcNow.AddSeconds(OtoKarantinaSureSn);

            _geriSayimTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _geriSayimTimer.Tick += GeriSayim_Tick;

            Loaded += (_, __) =>
            {
                GeriSayimGuncelle();
                _geriSayimTimer.Start();
            };

            // Setting _kapandi here also covers closes that do not go through Kapat, so any send
            // still in progress drops its result.
            Closed += (_, __) =>
            {
                _kapandi = true;
                _geriSayimTimer.Stop();
            };
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void GeriSayim_Tick(object sender, EventArgs e)
        {
            GeriSayimGuncelle();
        }

        private void GeriSayimGuncelle()
        {
            if (_kapandi) return;

            // The time left is measured against the fixed deadline rather than counted per tick,
            // so late ticks do not drift. For example, 12.3 seconds left is shown as 13.
            var kalan = _otoKarantinaUtc - DateTimeOffset.UtcNow;
            if (kalan <= TimeSpan.Zero)
            {
                // Expiry only closes the window. No decision is sent from here.
                Kapat();
                return;
            }

            txtGeriSayim.Text = Localizer.Format("ThreatPromptCountdownFormat", (int)Math.Ceiling(kalan.TotalSeconds));
        }

        private void Karantina_Click(object sender, RoutedEventArgs e)
        {
            YanitGonder("karantina");
        }

        private void IzinVer_Click(object sender, RoutedEventArgs e)
        {
            YanitGonder("izin_ver");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Kapat();
        }

        private async void YanitGonder(string karar)
        {
            // This guard makes repeat clicks during a send, or clicks after closing, do nothing.
            // HataGoster clears _yanitGonderiliyor again so the user can retry.
            if (_yanitGonderiliyor || _kapandi) return;
            _yanitGonderiliyor = true;
            ButonlariKilitle(true);
            txtHata.Visibility = Visibility.Collapsed;

            // The only values of karar come from the two fixed literals in the click handlers, so
            // the hand-built JSON stays well formed.
            var json = "{\"komut\":\"THREAT_PROMPT_ANSWER\",\"id\":"
                       + _id.ToString(CultureInfo.InvariantCulture)
                       + ",\"karar\":\"" + karar + "\"}";

            string yanit = null;
            // There are up to four attempts, with waits of 750, 1500 and 2250 ms before the
            // second, third and fourth. The loop stops early once the window is closed, or once a
            // non-empty reply without KHV-503 arrives.
            for (var deneme = 0; deneme < 4 && !_kapandi; deneme++)
            {
                if (deneme > 0)
                {
                    await Task.Delay(750 * deneme);
                }

                try
                {
                    // The send runs on a worker thread so the UI stays responsive. The code after
                    // each await resumes on the UI thread.
                    yanit = await Task.Run(() => KorumaServisiIstemci.GonderJson(json));
                }
                catch (Exception ex)
                {
                    LoggingService.LogWarning("Tehdit onayi gonderilemedi: " + ex.Message, "ThreatPrompt");
                    yanit = null;
                }

                if (!string.IsNullOrWhiteSpace(yanit)
                    && yanit.IndexOf("KHV-503", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    break;
                }
            }

            // The window may have closed during the awaits. Returning here avoids touching a
            // closed window.
            if (_kapandi) return;

            if (string.IsNullOrWhiteSpace(yanit))
            {
                HataGoster(Localizer.Get("ThreatPromptTransportError"));
                return;
            }

            // Success is found by searching for the substring "ok":true, not by parsing the reply.
            if (yanit.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                BildirimEkle(karar);
                LoggingService.LogSecurity($"Tehdit onayi yanitlandi | id={_id} | karar={karar} | dosya={_dosyaYolu}", "ThreatPrompt");
                Kapat();
                return;
            }

            // A KHV-404 reply closes the prompt silently, with no notification or security log
            // entry.
            if (yanit.IndexOf("KHV-404", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Kapat();
                return;
            }

            HataGoster(Localizer.Get("ThreatPromptTransportError"));
        }

        private void HataGoster(string mesaj)
        {
            txtHata.Text = mesaj;
            txtHata.Visibility = Visibility.Visible;
            _yanitGonderiliyor = false;
            ButonlariKilitle(false);
        }

        private void ButonlariKilitle(bool kilitli)
        {
            btnKarantina.IsEnabled = !kilitli;
            btnIzinVer.IsEnabled = !kilitli;
        }

        private void BildirimEkle(string karar)
        {
            try
            {
                // GetFileName can throw on malformed paths or return an empty string. In both
                // cases the full path is used as the display name.
                var dosyaAdi = _dosyaYolu;
                try
                {
                    dosyaAdi = System.IO.Path.GetFileName(_dosyaYolu);
                }
                catch
                {
                }

                if (string.IsNullOrWhiteSpace(dosyaAdi))
                {
                    dosyaAdi = _dosyaYolu;
                }

                if (string.Equals(karar, "karantina", StringComparison.OrdinalIgnoreCase))
                {
                    NotificationService.Instance.NotifyThreatQuarantined(
                        dosyaAdi, _dosyaYolu, _tehditAdi, _seviye);
                }
                else
                {
                    NotificationService.Instance.NotifyInfo(
                        Localizer.Get("ThreatPromptAllowInfoTitle"),
                        Localizer.Format("ThreatPromptAllowInfoFormat", dosyaAdi));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Tehdit onayi bildirimi eklenemedi: " + ex.Message, "ThreatPrompt");
            }
        }

        private void Kapat()
        {
            // Setting the flag before Close makes repeat calls, and the Closed handler's own stop,
            // harmless.
            if (_kapandi) return;
            _kapandi = true;
            _geriSayimTimer.Stop();
            Close();
        }

        /// <summary>
        /// Shortens a long path by keeping its start and end around "...". With max 64, yaris is 30
        /// and sag is 31, so a longer path becomes 30 characters, then "...", then the last 31
        /// characters, 64 in all. Null, empty or short paths are returned unchanged.
        /// </summary>
        private static string OrtadanKisalt(string yol, int max)
        {
            if (string.IsNullOrEmpty(yol) || yol.Length <= max) return yol;
            int yaris = (max / 2) - 2;
            int sag = max - yaris - 3;
            return yol.Substring(0, yaris) + "..." + yol.Substring(yol.Length - sag);
        }
    }
}
