/*
 * Backs a WPF page that controls a file-protection layer and shows that layer's events. Loaded
 * copies the stored settings into a toggle, a mode combo, a cache-quota slider and a
 * watched-folder list. Each later change saves all of them through SettingsManager and applies
 * them live to the event collector, the correlation engine and the layer manager. When the
 * collector raises an event from this layer, the page runs a debounced, coalesced reload of one
 * 200-record page from the event store. Selecting an event loads its correlation timeline, and a
 * 10-second DispatcherTimer refreshes a shelter summary card. Other buttons run a bulk file-change
 * test tool with restore, Windows vulnerability scan, hardening, patch install, host isolation, a
 * rootkit scan and a CSV/JSON export of the current page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.PeldanoKatman.Cekirdek;
using SolleTec.Services;
using SolleTec.Views;
using SolleTec.Localization;

namespace SolleTec.Controls
{
    public partial class PeldanoKorumaPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Page size passed to the event store and used in the page-count math; for example, 450
        /// matching records give 3 pages.
        /// </summary>
        private const int SayfaBoyutu = 200;

        /// <summary>
        /// Settings snapshot. Loaded reads it, and each save replaces it with the value
        /// SettingsManager.Update returns, so later reads see what was stored.
        /// </summary>
        private Base.UserSettings _ayarlar;
        /// <summary>
        /// Stays false until Loaded has pushed the stored values into the controls, so the change
        /// handlers raised by those assignments do not write the settings back.
        /// </summary>
        private bool _hazir;
        /// <summary>
        /// Debounce flag: true from the first layer event until its delayed refresh starts, so
        /// further events in that window add no refresh.
        /// </summary>
        private bool _yenilemeBeklemede;
        /// <summary>
        /// True while YenileOlaylarAsync is querying; a call that arrives then only sets
        /// _yenilemeBekliyor instead of starting a second query.
        /// </summary>
        private bool _yenilemeDevam;
        /// <summary>
        /// Set when a refresh is requested during a running one; the running call's finally clears
        /// it and starts one follow-up, however many requests arrived.
        /// </summary>
        private bool _yenilemeBekliyor;
        /// <summary>
        /// True while the event list is rebuilt, so OlaySecildi ignores the selection changes
        /// caused by Clear and by reselecting an item.
        /// </summary>
        private bool _secimGeriYukleniyor;
        /// <summary>
        /// Created in Loaded and stopped and set to null in Unloaded, together with the
        /// cancellation source below.
        /// </summary>
        private DispatcherTimer _shelterTimer;
        private CancellationTokenSource _shelterCts;
        /// <summary>
        /// Holds 0 or 1 and is used with Interlocked.Exchange as a busy flag, so only one shelter
        /// summary load runs at a time.
        /// </summary>
        private int _shelterYukleniyor;

        private readonly ObservableCollection<string> _izlenenYollar =
            new ObservableCollection<string>();
        private readonly ObservableCollection<OlayGorunum> _olaylar =
            new ObservableCollection<OlayGorunum>();
        private readonly ObservableCollection<OlayGorunum> _zamanCizelgesi =
            new ObservableCollection<OlayGorunum>();
        /// <summary>
        /// Timeline version counter. Each load takes a new number, and AyrintiTemizle bumps it too,
        /// so a load that finishes after a newer load or after a clear discards its results.
        /// </summary>
        private int _zamanCizelgesiSurum;
        private readonly ObservableCollection<WindowsVulnerabilityFinding> _windowsVulnerabilities =
            new ObservableCollection<WindowsVulnerabilityFinding>();

        /// <summary>
        /// 1-based current page; after each query it is clamped to _toplamSayfa.
        /// </summary>
        private int _sayfa = 1;
        private int _toplamSayfa = 1;

        public PeldanoKorumaPage()
        {
            this.InitializeComponent();
            this.Loaded += PeldanoKorumaPage_Loaded;
            this.Unloaded += PeldanoKorumaPage_Unloaded;
        }

        private void PeldanoKorumaPage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Settings are re-read on each Loaded, so the page reflects changes saved elsewhere
            // while it was unloaded.
            _ayarlar = SettingsManager.Load();

            // The lists are bound to the field collections, so later Clear and Add calls on those
            // collections update the UI directly.
            lstIzlenenYollar.ItemsSource = _izlenenYollar;
            lstPeldanoOlaylar.ItemsSource = _olaylar;
            lstZamanCizelgesi.ItemsSource = _zamanCizelgesi;
            lstWindowsVulnerabilities.ItemsSource = _windowsVulnerabilities;

            _izlenenYollar.Clear();
            // A null watched-path array in the settings is treated as empty.
            foreach (var p in (_ayarlar.PeldanoKatmanIzlenenYollar ?? Array.Empty<string>()))
            {
                _izlenenYollar.Add(p);
            }

            // These assignments raise the change handlers, which return at once because _hazir is
            // still false.
            togglePeldanoKoruma.IsChecked = _ayarlar.PeldanoKatmanEtkin;
            sliderOnbellekKota.Value = _ayarlar.PeldanoKatmanOnbellekKotaMB;

            // Onbellek konumu: veri klasoru + "PeldanoKatmanOnbellek".
            txtOnbellekKonum.Text = AppPaths.GetDataDirectoryPath("PeldanoKatmanOnbellek");

            SeciliModuAyarla(_ayarlar.PeldanoKatmanMod);

            // Subscribed here and removed in Unloaded, so each load/unload cycle adds and removes
            // exactly one handler.
            OlayToplayici.Ornek.OlayYayinda += OlayToplayici_OlayYayinda;
            _hazir = true;

            // The first page is fetched without awaiting; YenileOlaylarAsync logs its own
            // failures.
            _ = YenileOlaylarAsync();

            // Shelter özeti 10 saniyede bir yenilenir.
            _shelterCts = new CancellationTokenSource();
            _shelterTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            // Each tick awaits a summary load; a tick that comes while a load is running is
            // dropped by the _shelterYukleniyor guard, not queued.
            _shelterTimer.Tick += async (_, __) => await RefreshShelterOzetiAsync(_shelterCts.Token);
            _shelterTimer.Start();
            // One immediate load fills the card before the first 10-second tick.
            _ = RefreshShelterOzetiAsync(_shelterCts.Token);
        }

        private void PeldanoKorumaPage_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Balances the subscription made in Loaded, so collector events stop scheduling
            // refreshes once the page leaves the tree.
            OlayToplayici.Ornek.OlayYayinda -= OlayToplayici_OlayYayinda;

            if (_shelterTimer != null)
            {
                _shelterTimer.Stop();
                _shelterTimer = null;
            }
            // Cancelling lets a load that is still in flight see IsCancellationRequested after its
            // await and return without touching the controls.
            _shelterCts?.Cancel();
            _shelterCts?.Dispose();
            _shelterCts = null;
        }

        /// <summary>Fidye özet şeridi ve Shelter kartını hafif 10 sn güncelleme.</summary>
        private async Task RefreshShelterOzetiAsync(CancellationToken ct)
        {
            // Exchange sets the flag and returns its old value. An old value of 1 means another
            // load is running; this call then returns before the try, so its finally cannot clear
            // the other load's flag.
            if (Interlocked.Exchange(ref _shelterYukleniyor, 1) == 1)
            {
                return;
            }
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the TextBlock writes below
                // need.
                var o = await ShelterOzetYardimcisi.OzetGetirAsync(ct).ConfigureAwait(true);
                // A cancelled token (page unloaded) or a null summary leaves the card showing its
                // previous values.
                if (ct.IsCancellationRequested || o == null)
                {
                    return;
                }
                // If any of the four card TextBlocks is missing, nothing is written.
                if (txtShelterDosya == null || txtShelterBoyut == null
                    || txtShelterKok == null || txtShelterSnapshot == null)
                {
                    return;
                }
                // When the service is inactive, all four fields show a dash and the status strip
                // shows the service-down text.
                if (!o.ServisAktif)
                {
                    txtShelterDosya.Text = "—";
                    txtShelterBoyut.Text = "—";
                    txtShelterKok.Text = "—";
                    txtShelterSnapshot.Text = "—";
                    if (txtFidyeDurum != null)
                    {
                        txtFidyeDurum.Text = Localizer.Get("ShelterStateServiceDown");
                    }

                    return;
                }

                // "N0" uses the current culture's group separator with no decimals; for example,
                // 12345 becomes "12,345" under an English culture.
                txtShelterDosya.Text = o.DosyaSayisi.ToString("N0", CultureInfo.CurrentCulture);
                txtShelterBoyut.Text = ShelterOzetYardimcisi.BoyutMetni(o.ToplamBayut);
                txtShelterKok.Text = o.KokSayisi.ToString("N0", CultureInfo.CurrentCulture);
                txtShelterSnapshot.Text = ShelterOzetYardimcisi.SonSnapshotMetni(o.SonSnapshotIso);
                if (txtFidyeDurum != null)
                {
                    txtFidyeDurum.Text = Localizer.Format(
                        "ShelterKorumaDurumOzet",
                        o.DosyaSayisi,
                        o.KokSayisi);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                // Runs after success, early return, cancellation or any swallowed error, so the
                // next tick can always load again.
                Interlocked.Exchange(ref _shelterYukleniyor, 0);
            }
        }

        // Yalnızca Peldano Katman kaynaklı olay alındığında liste güncellenir.
        private void OlayToplayici_OlayYayinda(object sender, OlayKaydi e)
        {
            if (e == null)
            {
                return;
            }

            // Only events whose producer carries the layer prefix schedule a refresh; all other
            // collector traffic is ignored here.
            if (!SecurityEventFactory.PeldanoKatmanKaynakliMi(e))
            {
                return;
            }

            PlanliYenile();
        }

        // Canlı akışı yavaşlatmak için ~350ms grup.
        private void PlanliYenile()
        {
            // A refresh is already scheduled and absorbs this event; for example, 20 layer events
            // within 350 ms lead to one query.
            if (_yenilemeBeklemede)
            {
                return;
            }

            _yenilemeBeklemede = true;
            // InvokeAsync runs the lambda on the UI thread, and the awaited Task.Delay yields that
            // thread, so the UI stays responsive while waiting.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(350);
                // Cleared before the query starts, so events that arrive during the query schedule
                // a new delayed refresh. YenileOlaylarAsync coalesces it if the query is still
                // running.
                _yenilemeBeklemede = false;
                await YenileOlaylarAsync();
            });
        }

        // Her açma/kapama anında kaydedilir ve katman AYNI oturumda yeniden yapılandırılır.
        private void AyarDegisti(object sender, System.Windows.RoutedEventArgs e)
        {
            // Blocks the save raised when Loaded sets the toggle; after that, each toggle change
            // saves all four layer settings at once.
            if (!_hazir)
            {
                return;
            }

            KaydetAyarlari();
        }

        private void CalismaModu_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_hazir)
            {
                return;
            }

            KaydetAyarlari();
        }

        /// <summary>
        /// ValueChanged fires repeatedly while the slider is dragged, and each firing does a full
        /// save and a live reapply.
        /// </summary>
        private void OnbellekKota_Degisti(
            object sender,
            System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_hazir)
            {
                return;
            }

            KaydetAyarlari();
        }

        private void KaydetAyarlari()
        {
            try
            {
                // All values are read from the controls first, and the update lambda only copies
                // these locals. ToArray snapshots the watched paths, so the stored array is
                // separate from the bound collection.
                bool etkin = togglePeldanoKoruma.IsChecked == true;
                PeldanoKatmanModu mod = SeciliModuOku();
                string[] yollar = _izlenenYollar.ToArray();
                // Math.Round uses banker's rounding by default: 512.6 becomes 513, 512.5 becomes
                // 512 and 513.5 becomes 514.
                int kota = (int)Math.Round(sliderOnbellekKota.Value);

                _ayarlar = SettingsManager.Update(s =>
                {
                    s.PeldanoKatmanEtkin = etkin;
                    s.PeldanoKatmanMod = mod;
                    s.PeldanoKatmanIzlenenYollar = yollar;
                    s.PeldanoKatmanOnbellekKotaMB = kota;
                });

                // Tells ScanSettingsHelper to drop its cache right after the new settings are
                // stored.
                ScanSettingsHelper.InvalidateCache();

                // Uygulamayı yeniden başlatmadan kalıcı katman/olay toplayıcı
                // yapılandırmasını ve veri saklama/korelasyon ayarlarını canlı uygula.
                OlayToplayici.Ornek.AyarlariUygula(_ayarlar);
                KorelasyonMotoru.Ornek.AyarlariUygula(_ayarlar);
                // The correlation engine runs when either EdrEdxEtkin or this layer is enabled,
                // and is stopped only when both are off.
                if (_ayarlar.EdrEdxEtkin || _ayarlar.PeldanoKatmanEtkin)
                {
                    KorelasyonMotoru.Ornek.Baslat();
                }
                else
                {
                    KorelasyonMotoru.Ornek.Durdur();
                }

                // The layer manager gets the new settings last, after the collector and the
                // correlation engine.
                PeldanoKatmanYonetici.Ornek.AyarlariUygula(_ayarlar);
            }
            catch (Exception ex)
            {
                // A failure while saving or applying shows a warning with the exception message;
                // the controls are not reverted to the previous values.
                MessageBoxService.ShowWarning(
                    Localizer.Format("SettingsSaveFailedMessage", ex.Message),
                    Localizer.Get("SettingsErrorTitle"));
            }
        }

        private void SeciliModuAyarla(PeldanoKatmanModu mod)
        {
            // Each item's Tag string is matched against the enum name, ignoring case; items
            // without a string Tag are skipped.
            foreach (var ogeObj in cmbCalismaModu.Items)
            {
                if (ogeObj is ComboBoxItem oge)
                {
                    string etiket = oge.Tag as string;
                    if (etiket != null && string.Equals(etiket, mod.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        cmbCalismaModu.SelectedItem = oge;
                        return;
                    }
                }
            }

            // If no item matches the stored mode, the first item is selected.
            cmbCalismaModu.SelectedIndex = 0;
        }

        private PeldanoKatmanModu SeciliModuOku()
        {
            // Reverse of SeciliModuAyarla. Enum.TryParse here is case-sensitive, and a missing or
            // unparsable Tag falls back to SadeceIzleme.
            if (cmbCalismaModu.SelectedItem is ComboBoxItem oge)
            {
                string etiket = oge.Tag as string;
                if (etiket != null &&
                    Enum.TryParse(etiket, out PeldanoKatmanModu mod))
                {
                    return mod;
                }
            }

            return PeldanoKatmanModu.SadeceIzleme;
        }

        private void IzlenenEkle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var pencere = System.Windows.Window.GetWindow(this);
            // Owner ties the folder dialog to the window that hosts this page.
            var dialog = new FolderBrowseDialog { Owner = pencere };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string yol = dialog.SelectedPath;
            if (string.IsNullOrWhiteSpace(yol))
            {
                return;
            }

            // Duplicates are rejected ignoring case, so C:\Data and c:\data count as the same
            // folder.
            if (_izlenenYollar.Contains(yol, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            // Adding a folder saves at once; there is no separate save step.
            _izlenenYollar.Add(yol);
            KaydetAyarlari();
        }

        private void IzlenenKaldir_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Remove uses default string equality, which finds the exact selected string instance.
            if (lstIzlenenYollar.SelectedItem is string yol)
            {
                _izlenenYollar.Remove(yol);
                KaydetAyarlari();
            }
        }

        private async void TestAraci_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var pencere = System.Windows.Window.GetWindow(this);
            var dialog = new FolderBrowseDialog { Owner = pencere };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string yol = dialog.SelectedPath;
            if (string.IsNullOrWhiteSpace(yol))
            {
                return;
            }

            // The tool renames, re-extends and overwrites files in the chosen folder, so it runs
            // only after an explicit confirmation.
            if (!MessageBoxService.ShowConfirmation(
                Localizer.Get("PeldanoKorumaTestAraciOnay"),
                Localizer.Get("PeldanoKorumaTestAraciBaslik")))
            {
                return;
            }

            // The button stays disabled for the whole run so the same folder cannot be processed
            // twice at once; finally re-enables it even after an error.
            btnTestAraci.IsEnabled = false;
            try
            {
                var sonuc = await TopluDosyaDegisimAraci.CalistirAsync(yol);
                MessageBoxService.ShowInfo(
                    Localizer.Format(
                        "PeldanoKorumaTestAraciSonuc",
                        sonuc.IslenenDosyaSayisi,
                        sonuc.Yedeklenen,
                        sonuc.YenidenAdlandirilan,
                        sonuc.UzantiDegisen,
                        sonuc.UstuneYazilan,
                        sonuc.Hatalar.Count),
                    Localizer.Get("PeldanoKorumaTestAraciBaslik"));

                // Restore is offered right after the run. Declining leaves the files changed, and
                // they can still be restored later through TestGeriYukle_Click.
                if (MessageBoxService.ShowConfirmation(
                    Localizer.Get("PeldanoKorumaTestGeriYukleOnay"),
                    Localizer.Get("PeldanoKorumaTestGeriYukleBaslik")))
                {
                    var geriSonuc = await TopluDosyaDegisimAraci.GeriYukleAsync(yol);
                    MessageBoxService.ShowInfo(
                        Localizer.Format(
                            "PeldanoKorumaTestGeriYukleSonuc",
                            geriSonuc.GeriYuklenen,
                            geriSonuc.Temizlenen,
                            geriSonuc.Hatalar.Count),
                        Localizer.Get("PeldanoKorumaTestGeriYukleBaslik"));
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from this block is reported with the no-backup
                // text; any other exception shows its message as an error.
                MessageBoxService.ShowWarning(
                    Localizer.Get("PeldanoKorumaTestGeriYukleYedekYok"),
                    Localizer.Get("PeldanoKorumaTestGeriYukleBaslik"));
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                btnTestAraci.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs only the restore half of the test tool on a chosen folder, with the same
        /// confirmation, button locking and exception mapping as TestAraci_Click.
        /// </summary>
        private async void TestGeriYukle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var pencere = System.Windows.Window.GetWindow(this);
            var dialog = new FolderBrowseDialog { Owner = pencere };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string yol = dialog.SelectedPath;
            if (string.IsNullOrWhiteSpace(yol))
            {
                return;
            }

            if (!MessageBoxService.ShowConfirmation(
                Localizer.Get("PeldanoKorumaTestGeriYukleOnay"),
                Localizer.Get("PeldanoKorumaTestGeriYukleBaslik")))
            {
                return;
            }

            btnTestGeriYukle.IsEnabled = false;
            try
            {
                var sonuc = await TopluDosyaDegisimAraci.GeriYukleAsync(yol);
                MessageBoxService.ShowInfo(
                    Localizer.Format(
                        "PeldanoKorumaTestGeriYukleSonuc",
                        sonuc.GeriYuklenen,
                        sonuc.Temizlenen,
                        sonuc.Hatalar.Count),
                    Localizer.Get("PeldanoKorumaTestGeriYukleBaslik"));
            }
            catch (InvalidOperationException)
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("PeldanoKorumaTestGeriYukleYedekYok"),
                    Localizer.Get("PeldanoKorumaTestGeriYukleBaslik"));
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                btnTestGeriYukle.IsEnabled = true;
            }
        }

        private void FidyeKurtarma_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var pencere = new RansomwareRecoveryWindow
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                // Show rather than ShowDialog opens the window modelessly, so the page stays
                // usable; if the window cannot be opened, the error is only logged.
                pencere.Show();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("FidyeKurtarma pencere açılamadı: " + ex.Message, "PeldanoKorumaPage");
            }
        }

        private void ManuelContain_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var pencere = new ManualContainWindow { Owner = System.Windows.Window.GetWindow(this) };
                pencere.Show();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("ManuelContain pencere açılamadı: " + ex.Message, "PeldanoKorumaPage");
            }
        }

        private void ShelterAyarlari_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var pencere = new ShelterSettingsWindow { Owner = System.Windows.Window.GetWindow(this) };
                pencere.Show();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("ShelterAyarlari pencere açılamadı: " + ex.Message, "PeldanoKorumaPage");
            }
        }

        private async void WindowsVulnScan_Click(object sender, RoutedEventArgs e)
        {
            btnWindowsVulnScan.IsEnabled = false;
            // The button stays disabled and the status shows a running text until the scan
            // finishes or fails.
            txtWindowsVulnStatus.Text = Localizer.Get("WindowsVulnerabilityScanRunning");

            try
            {
                var findings = await WindowsVulnerabilityAuditService.Instance.ScanAsync();
                // Each scan replaces the previous findings rather than appending to them.
                _windowsVulnerabilities.Clear();
                foreach (var finding in findings)
                {
                    _windowsVulnerabilities.Add(finding);
                }

                // The summary is formatted with the total, then the count of findings whose
                // SeverityCode is "High" (ignoring case), then the count of "Medium" ones.
                var dusuk = findings.Count(f =>
                    string.Equals(f.SeverityCode, "High", StringComparison.OrdinalIgnoreCase));
                var orta = findings.Count(f =>
                    string.Equals(f.SeverityCode, "Medium", StringComparison.OrdinalIgnoreCase));
                txtWindowsVulnStatus.Text = Localizer.Format(
                    "WindowsVulnerabilityScanSummary",
                    findings.Count,
                    dusuk,
                    orta);
                // The same summary text is also posted as a high-priority system alert
                // notification.
                NotificationService.Instance.AddNotification(
                    Localizer.Get("WindowsVulnerabilityScanTitle"),
                    txtWindowsVulnStatus.Text,
                    SolleTec.Models.NotificationType.SystemAlert,
                    priority: SolleTec.Models.NotificationPriority.High);
            }
            catch (Exception ex)
            {
                txtWindowsVulnStatus.Text = Localizer.Format("WindowsVulnerabilityScanFailed", ex.Message);
                MessageBoxService.ShowError(txtWindowsVulnStatus.Text, Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                btnWindowsVulnScan.IsEnabled = true;
            }
        }

        private async void WindowsHardening_Click(object sender, RoutedEventArgs e)
        {
            if (!MessageBoxService.ShowConfirmation(
                    Localizer.Get("WindowsHardeningConfirmMessage"),
                    Localizer.Get("WindowsHardeningConfirmTitle")))
            {
                return;
            }

            btnWindowsHardening.IsEnabled = false;
            txtWindowsVulnStatus.Text = Localizer.Get("WindowsHardeningRunning");

            try
            {
                var result = await WindowsVulnerabilityAuditService.Instance.ApplyRecommendedHardeningAsync();
                txtWindowsVulnStatus.Text = Localizer.Format("WindowsHardeningSummary", result.SuccessCount, result.FailedCount);
                MessageBoxService.ShowInfo(txtWindowsVulnStatus.Text, Localizer.Get("WindowsHardeningButton"));
                // After a short pause, the list is rescanned to show the hardened state.
                // WindowsVulnScan_Click is async void and is not awaited, so this method's finally
                // re-enables its button while that scan is still running.
                await Task.Delay(400);
                WindowsVulnScan_Click(sender, e);
            }
            catch (Exception ex)
            {
                txtWindowsVulnStatus.Text = Localizer.Format("WindowsHardeningFailed", ex.Message);
                MessageBoxService.ShowError(txtWindowsVulnStatus.Text, Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                btnWindowsHardening.IsEnabled = true;
            }
        }

        private async void PatchInstall_Click(object sender, RoutedEventArgs e)
        {
            if (!MessageBoxService.ShowConfirmation(
                    Localizer.Get("PatchInstallConfirm"),
                    Localizer.Get("PatchInstallButton")))
            {
                return;
            }

            btnPatchInstall.IsEnabled = false;
            txtWindowsVulnStatus.Text = Localizer.Get("PatchInstallRunning");

            try
            {
                var result = await WindowsVulnerabilityAuditService.Instance.InstallMissingSecurityUpdatesAsync();
                txtWindowsVulnStatus.Text = Localizer.Format("PatchInstallSummary", result.SuccessCount, result.FailedCount);
                MessageBoxService.ShowInfo(txtWindowsVulnStatus.Text, Localizer.Get("PatchInstallButton"));
            }
            catch (Exception ex)
            {
                // On failure the status shows the raw exception message, not a localized format as
                // the scan and hardening handlers do.
                txtWindowsVulnStatus.Text = ex.Message;
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                btnPatchInstall.IsEnabled = true;
            }
        }

        private async void IsolateHost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The request is sent with CancellationToken.None, so it cannot be cancelled from
                // this page; a false result shows the generic IPC apply-failed text.
                var ok = await ServiceIstemci.IsolateNetworkAsync(CancellationToken.None);
                txtWindowsVulnStatus.Text = Localizer.Get(ok ? "IsolationStatusIsolated" : "AppControlIpcApplyFailed");
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
        }

        private async void UnisolateHost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Mirrors IsolateHost_Click: true shows the normal-state text, false shows the
                // apply-failed text.
                var ok = await ServiceIstemci.UnisolateNetworkAsync(CancellationToken.None);
                txtWindowsVulnStatus.Text = Localizer.Get(ok ? "IsolationStatusNormal" : "AppControlIpcApplyFailed");
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
        }

        private async void RootkitScan_Click(object sender, RoutedEventArgs e)
        {
            btnRootkitScan.IsEnabled = false;
            txtWindowsVulnStatus.Text = Localizer.Get("RootkitScanRunning");

            try
            {
                // The service replies with JSON. The count comes from veri.findings, or from a
                // top-level findings token when veri.findings is absent.
                string json = await ServiceIstemci.RootkitScanAsync(CancellationToken.None);
                int sayi = 0;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        var o = Newtonsoft.Json.Linq.JObject.Parse(json);
                        var liste = o["veri"]?["findings"] ?? o["findings"];
                        // Count() enumerates the token's children, so for an array it gives the
                        // element count. A missing token gives 0, and the empty catch makes
                        // malformed JSON show 0 as well.
                        sayi = liste?.Count() ?? 0;
                    }
                    catch
                    {
                    }
                }

                txtWindowsVulnStatus.Text = Localizer.Format("RootkitScanSummaryFormat", sayi);
            }
            catch (Exception ex)
            {
                txtWindowsVulnStatus.Text = Localizer.Format("RootkitScanFailed", ex.Message);
                MessageBoxService.ShowError(txtWindowsVulnStatus.Text, Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                btnRootkitScan.IsEnabled = true;
            }
        }

        private void FiltreDegisti(object sender, EventArgs e)
        {
            if (!_hazir)
            {
                return;
            }

            // A filter change goes back to page 1, since the old page number may be past the end
            // of the new result set.
            _sayfa = 1;
            _ = YenileOlaylarAsync();
        }

        private void Yenile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _sayfa = 1;
            // A manual refresh also starts again from page 1.
            _ = YenileOlaylarAsync();
        }

        // Peldano Katman olaylarını olay deposundan filtreler — arama metni
        // katmanın kaynak önekidir (EkAlanlar["kaynak"]), böylece diğer
        // sistem olayları bu sayfanın listesine karışmaz.
        private async Task YenileOlaylarAsync()
        {
            if (_yenilemeDevam)
            {
                // A second caller returns at once after marking a pending refresh, so its task
                // completes before any data has been reloaded.
                _yenilemeBekliyor = true;
                return;
            }
            _yenilemeDevam = true;

            try
            {
                // Dates become UTC bounds, severity and type come from the combo Tags, and the
                // search text is fixed to the layer's source prefix; Sayfa and SayfaBoyutu drive
                // the store's paging.
                var filtre = new OlayFiltre
                {
                    Baslangic = TarihSec(dpBaslangic.SelectedDate),
                    Bitis = TarihSecBitis(dpBitis.SelectedDate),
                    Onem = SeciliEtiket(cmbOnem),
                    OlayTuru = SeciliEtiket(cmbOlayTuru),
                    AramaMetni = SecurityEventFactory.KaynakPeldanoKatman,
                    Sayfa = _sayfa,
                    SayfaBoyutu = SayfaBoyutu
                };

                // The store query runs on the thread pool, so a slow read does not block the UI.
                var sayfa = await Task.Run(() =>
                    OlayDeposu.Ornek.OlaylariGetir(filtre));

                Dispatcher.Invoke(() =>
                {
                    // Yalnızca veri gerçekten değiştiyse listeyi yeniden oluştur.
                    bool esit = _olaylar.Count == sayfa.Kayitlar.Count;
                    // If the new page holds the same record instances in the same order, the list
                    // is left untouched and the current selection survives.
                    if (esit)
                    {
                        for (int i = 0; i < _olaylar.Count; i++)
                        {
                            if (!ReferenceEquals(_olaylar[i].Kayit, sayfa.Kayitlar[i]))
                            {
                                esit = false;
                                break;
                            }
                        }
                    }

                    if (!esit)
                    {
                        // The selection is saved before Clear, because Clear removes the selected
                        // item.
                        var oncekiSecim = lstPeldanoOlaylar.SelectedItem as OlayGorunum;
                        _secimGeriYukleniyor = true;
                        try
                        {
                            _olaylar.Clear();
                            OlayGorunum geriYuklenecekOge = null;
                            foreach (var kayit in sayfa.Kayitlar)
                            {
                                var oge = new OlayGorunum(kayit);
                                _olaylar.Add(oge);
                                // The first new item that is the same record instance is
                                // reselected; failing that, the first with the same formatted
                                // local time, event type and relation id. A record returned as a
                                // new object still matches on those three fields.
                                if (oncekiSecim != null && geriYuklenecekOge == null &&
                                    (ReferenceEquals(oncekiSecim.Kayit, kayit) ||
                                     (oncekiSecim.Zaman == oge.Zaman &&
                                      string.Equals(oncekiSecim.OlayTuru ?? string.Empty, oge.OlayTuru ?? string.Empty, StringComparison.Ordinal) &&
                                      string.Equals(oncekiSecim.IliskiKimligi ?? string.Empty, oge.IliskiKimligi ?? string.Empty, StringComparison.Ordinal))))
                                {
                                    geriYuklenecekOge = oge;
                                }
                            }
                            if (geriYuklenecekOge != null)
                            {
                                lstPeldanoOlaylar.SelectedItem = geriYuklenecekOge;
                            }
                        }
                        finally
                        {
                            _secimGeriYukleniyor = false;
                        }
                    }

                    // For example, 450 records give ceil(450 / 200) = 3 pages; 0 records still
                    // give 1 page, so the label never reads page 1 of 0.
                    _toplamSayfa = Math.Max(1, (int)Math.Ceiling(sayfa.Toplam / (double)SayfaBoyutu));
                    // If the results shrank below the current page, the page number is pulled back
                    // to the last page for the label and the buttons.
                    if (_sayfa > _toplamSayfa)
                    {
                        _sayfa = _toplamSayfa;
                    }

                    txtSayfaBilgi.Text = Localizer.Format(
                        "PeldanoKorumaSayfaBilgi",
                        _sayfa,
                        _toplamSayfa,
                        sayfa.Toplam);

                    // The previous button is enabled only after page 1, and the next button only
                    // before the last page.
                    btnOncekiSayfa.IsEnabled = _sayfa > 1;
                    btnSonrakiSayfa.IsEnabled = _sayfa < _toplamSayfa;
                });
            }
            catch (Exception ex)
            {
                // On error the list keeps its earlier contents and the failure is only logged.
                LoggingService.LogError("Peldano olaylari yuklenemedi", "PeldanoKorumaPage", ex);
            }
            finally
            {
                _yenilemeDevam = false;
                if (_yenilemeBekliyor)
                {
                    _yenilemeBekliyor = false;
                    // The follow-up refresh is not awaited and runs with the page number current
                    // at that moment.
                    _ = YenileOlaylarAsync();
                }
            }
        }

        private void OncekiSayfa_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing on the first page; otherwise steps back one page and reloads.
            if (_sayfa <= 1)
            {
                return;
            }

            _sayfa--;
            _ = YenileOlaylarAsync();
        }

        private void SonrakiSayfa_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Does nothing on the last known page; otherwise steps forward one page and reloads.
            if (_sayfa >= _toplamSayfa)
            {
                return;
            }

            _sayfa++;
            _ = YenileOlaylarAsync();
        }

        private async void OlaySecildi(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes made while the list is rebuilt must not clear or reload the detail
            // panel.
            if (_secimGeriYukleniyor)
            {
                return;
            }

            // Losing the selection clears the details and bumps the timeline version, which
            // cancels any timeline load still in flight.
            if (!(lstPeldanoOlaylar.SelectedItem is OlayGorunum oge))
            {
                AyrintiTemizle();
                return;
            }

            var kayit = oge.Kayit;
            // Empty relation id and empty severity are shown as a dash.
            txtAyrintiIliski.Text = string.IsNullOrWhiteSpace(kayit.IliskiKimligi)
                ? "-"
                : kayit.IliskiKimligi;
            txtAyrintiZaman.Text = oge.Zaman;
            txtAyrintiOnem.Text = string.IsNullOrWhiteSpace(kayit.Onem) ? "-" : kayit.Onem;

            try
            {
                // Correlation details load asynchronously. If a second selection starts before the
                // first finishes, only the later load fills the timeline.
                await VakaDetaylariniYukleAsync(kayit.IliskiKimligi);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Vaka detaylari yuklenemedi", "PeldanoKorumaPage", ex);
                txtHatalar.Text = ex.Message;
            }
        }

        // Belirli bir iliski kimligine ait olaylari zaman cizelgesi icin getirir.
        private async Task VakaDetaylariniYukleAsync(string iliskiKimligi)
        {
            // Details are reset before the query, so an event without a relation id ends up with
            // an empty timeline and the recovery panel hidden.
            int surum = ++_zamanCizelgesiSurum;
            _zamanCizelgesi.Clear();
            txtEtkilenen.Text = "0";
            txtGeriYuklenen.Text = "0";
            txtHatalar.Text = "-";
            panelKurtarma.Visibility = Visibility.Collapsed;

            if (string.IsNullOrWhiteSpace(iliskiKimligi))
            {
                return;
            }

            // The related records are read on the thread pool and come back to the UI thread
            // before the collection is changed.
            var olaylar = await Task.Run(() =>
                OlayDeposu.Ornek.IliskiyeGoreGetir(iliskiKimligi));
            if (surum != _zamanCizelgesiSurum)
            {
                return;
            }

            // The timeline lists the related events newest first.
            foreach (var kayit in olaylar
                .OrderByDescending(o => o.Zaman)
                .ToList())
            {
                _zamanCizelgesi.Add(new OlayGorunum(kayit));
            }
        }

        private void AyrintiTemizle()
        {
            txtAyrintiIliski.Text = "-";
            txtAyrintiZaman.Text = "-";
            txtAyrintiOnem.Text = "-";
            txtEtkilenen.Text = "0";
            txtGeriYuklenen.Text = "0";
            txtHatalar.Text = "-";
            panelKurtarma.Visibility = Visibility.Collapsed;
            // Bumping the version makes any timeline load still running discard its result instead
            // of refilling the cleared list.
            _zamanCizelgesiSurum++;
            _zamanCizelgesi.Clear();
        }

        private void KayitKlasoru_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                string klasor = OlayDeposu.Ornek.DepoKlasoru;
                // If the store folder is unset or missing, the click does nothing and shows no
                // message.
                if (string.IsNullOrWhiteSpace(klasor) || !Directory.Exists(klasor))
                {
                    return;
                }

                // UseShellExecute = true lets the shell open a directory path, which a plain
                // process start cannot do.
                Process.Start(new ProcessStartInfo
                {
                    FileName = klasor,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
        }

        private void RaporDisari_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The filter offers JSON first; CSV is chosen only by the resulting file name.
                var kaydet = new SaveFileDialog
                {
                    Filter = "JSON (*.json)|*.json|CSV (*.csv)|*.csv",
                    FileName = "peldano_koruma_raporu"
                };
                if (kaydet.ShowDialog() != true)
                {
                    return;
                }

                string hedef = kaydet.FileName;
                // Any name not ending in .csv, such as one typed with .txt, is written as JSON.
                if (hedef.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the records on the current page are exported (at most 200), not the
                    // whole filtered result.
                    CsvYaz(hedef, _olaylar.Select(o => o.Kayit));
                }
                else
                {
                    JsonYaz(hedef, _olaylar.Select(o => o.Kayit));
                }

                MessageBoxService.ShowInfo(
                    Localizer.Get("CommonExportSuccess"),
                    Localizer.Get("CommonInfoTitle"));
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
            }
        }

        private static void CsvYaz(string hedef, IEnumerable<OlayKaydi> kayitlar)
        {
            // StreamWriter creates or overwrites the target file.
            using (var yazar = new StreamWriter(hedef))
            {
                // The header names the five columns in the order the row builder writes them.
                yazar.WriteLine("Zaman,Onem,OlayTuru,DosyaYolu,IliskiKimligi");
                foreach (var kayit in kayitlar)
                {
                    // The time is converted to local time and formatted with "g" in the current
                    // culture; every value is quoted, so commas inside a date or path do not split
                    // the field.
                    string satir = string.Join(",",
                        TemizleCsv(kayit.Zaman.ToLocalTime().ToString("g")),
                        TemizleCsv(kayit.Onem),
                        TemizleCsv(kayit.OlayTuru),
                        TemizleCsv(kayit.Dosya?.Yol),
                        TemizleCsv(kayit.IliskiKimligi));
                    yazar.WriteLine(satir);
                }
            }
        }

        private static string TemizleCsv(string deger)
        {
            // Null, empty and whitespace-only values become an empty, unquoted field, so
            // whitespace-only text is not kept.
            if (string.IsNullOrWhiteSpace(deger))
            {
                return "";
            }

            // Inner quotes are doubled and the whole value is wrapped in quotes; for example, a"b
            // becomes "a""b".
            string kacisli = deger.Replace("\"", "\"\"");
            return "\"" + kacisli + "\"";
        }

        private static void JsonYaz(string hedef, IEnumerable<OlayKaydi> kayitlar)
        {
            // Newtonsoft serializes the whole OlayKaydi objects with indentation, so the JSON file
            // holds every serializable field, not just the five CSV columns.
            string json = JsonConvert.SerializeObject(kayitlar, Formatting.Indented);
            File.WriteAllText(hedef, json);
        }

        /// <summary>
        /// Read-only list item that wraps one OlayKaydi, with precomputed display text, severity
        /// brushes and a subtitle line.
        /// </summary>
        private sealed class OlayGorunum
        {
            public OlayGorunum(OlayKaydi kayit)
            {
                Kayit = kayit;
                // This formatted local time is what the list displays, and it is also one of the
                // keys used to restore the selection after a reload.
                Zaman = kayit.Zaman.ToLocalTime().ToString(
                    "g",
                    CultureInfo.CurrentCulture);
                Onem = kayit.Onem ?? string.Empty;
                OlayTuru = kayit.OlayTuru ?? string.Empty;
                IliskiKimligi = kayit.IliskiKimligi ?? string.Empty;
                // The subtitle is the record's file path, or its relation id when it has no file
                // path; the brushes come from the severity.
                KartAlanlariniDoldur(kayit.Dosya?.Yol ?? IliskiKimligi, Onem);
            }

            public OlayKaydi Kayit { get; }

            public string Zaman { get; }

            public string Onem { get; }

            public string OlayTuru { get; }

            public string IliskiKimligi { get; }

            public Brush Renk { get; private set; }

            public Brush RenkZemin { get; private set; }

            public string AltSatir { get; private set; }

            /// <summary>
            /// Hides the severity badge when the severity text is empty.
            /// </summary>
            public Visibility OnemGorunur =>
                !string.IsNullOrWhiteSpace(Onem) ? Visibility.Visible : Visibility.Collapsed;

            /// <summary>
            /// Hides the subtitle row when both the file path and the relation id are empty.
            /// </summary>
            public Visibility AltSatirGorunur =>
                !string.IsNullOrWhiteSpace(AltSatir) ? Visibility.Visible : Visibility.Collapsed;

            private void KartAlanlariniDoldur(string altSatir, params string[] onemKaynaklari)
            {
                // OnemRenk picks a color from the severity values, and the foreground and
                // background brushes are both derived from it.
                System.Windows.Media.Color renk = OnemRenk.Renk(onemKaynaklari);
                Renk = OnemRenk.Firca(renk);
                RenkZemin = OnemRenk.ZeminFirca(renk);
                AltSatir = altSatir ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns the selected item's Tag as a string: null if the item has no Tag, and an empty
        /// string if nothing is selected.
        /// </summary>
        private static string SeciliEtiket(System.Windows.Controls.ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem oge)
            {
                return oge.Tag?.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// The picked day becomes local midnight converted to UTC; for example, in a UTC+3 zone it
        /// becomes 21:00 UTC on the previous day.
        /// </summary>
        private static DateTime? TarihSec(DateTime? tarih)
        {
            if (!tarih.HasValue)
            {
                return null;
            }

            var yerelSaat = DateTime.SpecifyKind(tarih.Value.Date, DateTimeKind.Local);
            return yerelSaat.ToUniversalTime();
        }

        /// <summary>
        /// The end bound is the last second of the picked day (23:59:59 local) converted to UTC, so
        /// events on that day up to that second are included.
        /// </summary>
        private static DateTime? TarihSecBitis(DateTime? tarih)
        {
            if (!tarih.HasValue)
            {
                return null;
            }

            DateTime yerelSaat = DateTime.SpecifyKind(
                tarih.Value.Date.AddDays(1).AddSeconds(-1),
                DateTimeKind.Local);
            return yerelSaat.ToUniversalTime();
        }
    }
}
