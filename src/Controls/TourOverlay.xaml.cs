using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SolleTec.Localization;

namespace SolleTec.Controls
{
    /// <summary>
    /// Guided tour layer over the main window: each step opens its page, dims everything but
    /// its target and shows the step's title and text next to it.
    /// </summary>
    public partial class TourOverlay : UserControl
    {
        /// <summary>One step: the page to open, the target key and the two text keys.</summary>
        public sealed class Adim
        {
            public string Sayfa { get; set; }

            public string Hedef { get; set; }

            public string BaslikAnahtari { get; set; }

            public string GovdeAnahtari { get; set; }
        }

        private List<Adim> _adimlar = new List<Adim>();
        private Func<string, FrameworkElement?>? _hedefBul;
        private Action<string>? _sayfayaGit;
        private int _sira;

        public TourOverlay()
        {
            InitializeComponent();
            // The target moves with the window layout, so the highlight is placed again.
            SizeChanged += (s, e) => Yerlestir();
        }

        public bool Acik { get; private set; }

        public event EventHandler? Bitti;

        public void Baslat(List<Adim> adimlar, Func<string, FrameworkElement?> hedefBul, Action<string> sayfayaGit)
        {
            if (adimlar == null || adimlar.Count == 0)
            {
                return;
            }

            _adimlar = adimlar;
            _hedefBul = hedefBul;
            _sayfayaGit = sayfayaGit;
            Acik = true;
            Visibility = Visibility.Visible;
            Goster(0);
        }

        /// <summary>Right/Enter go on, Left goes back, Escape ends the tour.</summary>
        public void TusIsle(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Right:
                case Key.Enter:
                    Ileri();
                    break;
                case Key.Left:
                    Geri();
                    break;
                case Key.Escape:
                    Bitir();
                    break;
                default:
                    return;
            }

            e.Handled = true;
        }

        private void Goster(int sira)
        {
            _sira = sira;
            Adim adim = _adimlar[sira];
            txtBaslik.Text = Localizer.Get(adim.BaslikAnahtari);
            txtGovde.Text = Localizer.Get(adim.GovdeAnahtari);
            txtAdim.Text = (sira + 1) + " / " + _adimlar.Count;
            btnGeri.IsEnabled = sira > 0;
            btnIleri.Content = Localizer.Get(sira == _adimlar.Count - 1 ? "TourFinish" : "TourNext");
            _sayfayaGit?.Invoke(adim.Sayfa);
            // The page opened above is laid out first, so its target has a position.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Yerlestir));
        }

        /// <summary>
        /// Dims the layer with a hole over the target and puts the card below it (above it when
        /// there is no room); with no visible target the card is centred.
        /// </summary>
        private void Yerlestir()
        {
            if (!Acik)
            {
                return;
            }

            FrameworkElement? hedef = _hedefBul?.Invoke(_adimlar[_sira].Hedef);
            Rect alan = Rect.Empty;
            if (hedef != null && hedef.IsVisible && hedef.ActualWidth > 0)
            {
                alan = hedef.TransformToVisual(this).TransformBounds(new Rect(hedef.RenderSize));
                alan.Inflate(4, 4);
            }

            Geometry tum = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
            Karartma.Data = alan.IsEmpty
                ? tum
                : new CombinedGeometry(GeometryCombineMode.Exclude, tum, new RectangleGeometry(alan, 6, 6));
            Vurgu.Visibility = alan.IsEmpty ? Visibility.Collapsed : Visibility.Visible;

            Kart.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size kart = Kart.DesiredSize;
            double x = (ActualWidth - kart.Width) / 2;
            double y = (ActualHeight - kart.Height) / 2;
            if (!alan.IsEmpty)
            {
                Canvas.SetLeft(Vurgu, alan.X);
                Canvas.SetTop(Vurgu, alan.Y);
                Vurgu.Width = alan.Width;
                Vurgu.Height = alan.Height;
                x = alan.X;
                y = alan.Bottom + 12 + kart.Height <= ActualHeight ? alan.Bottom + 12 : alan.Y - 12 - kart.Height;
            }

            Canvas.SetLeft(Kart, Math.Max(8, Math.Min(x, ActualWidth - kart.Width - 8)));
            Canvas.SetTop(Kart, Math.Max(8, Math.Min(y, ActualHeight - kart.Height - 8)));
        }

        private void Ileri()
        {
            if (_sira >= _adimlar.Count - 1)
            {
                Bitir();
                return;
            }

            Goster(_sira + 1);
        }

        private void Geri()
        {
            if (_sira > 0)
            {
                Goster(_sira - 1);
            }
        }

        private void Bitir()
        {
            Acik = false;
            Visibility = Visibility.Collapsed;
            Bitti?.Invoke(this, EventArgs.Empty);
        }

        private void Ileri_Click(object sender, RoutedEventArgs e)
        {
            Ileri();
        }

        private void Geri_Click(object sender, RoutedEventArgs e)
        {
            Geri();
        }

        private void Atla_Click(object sender, RoutedEventArgs e)
        {
            Bitir();
        }
    }
}
