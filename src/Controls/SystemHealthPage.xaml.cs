using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleTec.Engine;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Controls
{
    /// <summary>
    /// System health: disk clean-up categories (AkilliOptimizasyon), startup items
    /// (BaslangicYoneticisi) and removable built-in apps (Unbloater). Engine work runs on a
    /// worker thread; the item classes raise their own change events for the bound lists.
    /// </summary>
    public partial class SystemHealthPage : UserControl
    {
        private List<OptimizasyonKategorisi> _kategoriler;
        private List<BaslangicOgesi> _baslangic = new List<BaslangicOgesi>();
        private List<BloatOgesi> _bloat = new List<BloatOgesi>();

        public SystemHealthPage()
        {
            InitializeComponent();
            this.Loaded += SystemHealthPage_Loaded;
        }

        private async void SystemHealthPage_Loaded(object sender, RoutedEventArgs e)
        {
            SurucuyuGoster();

            // The main window caches the page, so the lists are built and measured on the first
            // load only. The app scan starts PowerShell and waits for its button.
            if (_kategoriler != null)
            {
                return;
            }

            _kategoriler = AkilliOptimizasyon.KategorileriOlustur();
            lstKategoriler.ItemsSource = _kategoriler;
            await Task.WhenAll(OlcAsync(), BaslangicListeleAsync());
        }

        private void SurucuyuGoster()
        {
            var (serbest, toplam, surucu) = AkilliOptimizasyon.SistemSurucusu();
            txtSurucu.Text = Localizer.Format("SystemHealthDriveFree", surucu,
                AkilliOptimizasyon.BoyutYaz(serbest), AkilliOptimizasyon.BoyutYaz(toplam));
            barSurucu.Value = toplam > 0 ? 100.0 * (toplam - serbest) / toplam : 0;
        }

        /// <summary>
        /// Disables the section's buttons while the work runs; a failure is logged and shown in
        /// the section's status line.
        /// </summary>
        private async Task CalistirAsync(TextBlock durum, Func<Task> islem, params Button[] tuslar)
        {
            foreach (var b in tuslar)
            {
                b.IsEnabled = false;
            }

            durum.Text = Localizer.Get("SystemHealthWorking");
            try
            {
                await islem();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("System health action failed", "SystemHealthPage", ex);
                durum.Text = Localizer.Format("SystemHealthActionFailed", ex.Message);
            }
            finally
            {
                foreach (var b in tuslar)
                {
                    b.IsEnabled = true;
                }
            }
        }

        private async void Olc_Click(object sender, RoutedEventArgs e)
        {
            await OlcAsync();
        }

        private Task OlcAsync()
        {
            return CalistirAsync(txtOptDurum, async () =>
            {
                var liste = _kategoriler;
                await Task.Run(() =>
                {
                    foreach (var k in liste)
                    {
                        AkilliOptimizasyon.Olc(k, CancellationToken.None);
                    }
                });
                txtOptDurum.Text = Localizer.Format("SystemHealthAnalyzeDone",
                    AkilliOptimizasyon.BoyutYaz(liste.Sum(k => k.Boyut)));
            }, btnOlc, btnTemizle);
        }

        private async void Temizle_Click(object sender, RoutedEventArgs e)
        {
            var secili = _kategoriler?.Where(k => k.Secili).ToList();
            if (secili == null || secili.Count == 0)
            {
                txtOptDurum.Text = Localizer.Get("SystemHealthNothingSelected");
                return;
            }

            // Deletion and emptying the recycle bin cannot be undone, and the engine asks no
            // questions itself.
            if (!MessageBoxService.ShowConfirmation(Localizer.Get("SystemHealthCleanConfirm")))
            {
                return;
            }

            await CalistirAsync(txtOptDurum, async () =>
            {
                long bayt = 0;
                long adet = 0;
                await Task.Run(() =>
                {
                    foreach (var k in secili)
                    {
                        TemizlikSonucu r = AkilliOptimizasyon.Temizle(k, CancellationToken.None);
                        bayt += r.BosaltilanBayt;
                        adet += r.SilinenDosya;
                        k.Durum = Localizer.Format("OptDurumTemizlendi",
                            AkilliOptimizasyon.BoyutYaz(r.BosaltilanBayt), r.SilinenDosya);
                        // Measured again so the row shows what is left.
                        AkilliOptimizasyon.Olc(k, CancellationToken.None);
                    }
                });
                txtOptDurum.Text = Localizer.Format("SystemHealthCleanDone", AkilliOptimizasyon.BoyutYaz(bayt), adet);
                SurucuyuGoster();
            }, btnOlc, btnTemizle);
        }

        private async void BaslangicYenile_Click(object sender, RoutedEventArgs e)
        {
            await BaslangicListeleAsync();
        }

        private Task BaslangicListeleAsync()
        {
            return CalistirAsync(txtBaslangicDurum, async () =>
            {
                _baslangic = await Task.Run(() => BaslangicYoneticisi.Listele());
                lstBaslangic.ItemsSource = _baslangic;
                txtBaslangicDurum.Text = Localizer.Format("SystemHealthStartupCount", _baslangic.Count);
            }, btnBaslangicYenile, btnBaslangicUygula);
        }

        private async void BaslangicUygula_Click(object sender, RoutedEventArgs e)
        {
            await CalistirAsync(txtBaslangicDurum, async () =>
            {
                var liste = _baslangic;
                int n = await Task.Run(() => BaslangicYoneticisi.Uygula(liste));
                txtBaslangicDurum.Text = Localizer.Format("SystemHealthStartupApplied", n);
            }, btnBaslangicYenile, btnBaslangicUygula);
        }

        private async void BloatTara_Click(object sender, RoutedEventArgs e)
        {
            await CalistirAsync(txtBloatDurum, async () =>
            {
                _bloat = await Task.Run(() => Unbloater.Tara());
                lstBloat.ItemsSource = _bloat;
                txtBloatDurum.Text = Localizer.Format("SystemHealthBloatFound", _bloat.Count);
            }, btnBloatTara, btnBloatKaldir);
        }

        private async void BloatKaldir_Click(object sender, RoutedEventArgs e)
        {
            var secili = _bloat.Where(o => o.Secili).ToList();
            if (secili.Count == 0)
            {
                txtBloatDurum.Text = Localizer.Get("SystemHealthNothingSelected");
                return;
            }

            // Removal has no undo.
            if (!MessageBoxService.ShowConfirmation(Localizer.Format("SystemHealthBloatConfirm", secili.Count)))
            {
                return;
            }

            await CalistirAsync(txtBloatDurum, async () =>
            {
                int kaldirilan = await Task.Run(() =>
                {
                    int n = 0;
                    foreach (var o in secili)
                    {
                        bool ok = Unbloater.Kaldir(o, out string hata);
                        o.Durum = ok ? Localizer.Get("UnbDurumKaldirildi") : hata;
                        if (ok)
                        {
                            o.Secili = false;
                            n++;
                        }
                    }
                    return n;
                });
                txtBloatDurum.Text = Localizer.Format("SystemHealthBloatRemoved", kaldirilan, secili.Count);
            }, btnBloatTara, btnBloatKaldir);
        }
    }
}
