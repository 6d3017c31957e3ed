/*
 * Implements a searchable picker over a fixed catalog of features. Typing runs Filtrele on every
 * change. It folds the query and each entry's localized title, location and keyword texts to plain
 * lowercase, keeps only entries that contain every query word, and ranks them by how many words
 * hit the title. Enter, double-click or the open button store the highlighted entry in Secilen and
 * close with DialogResult true. Escape and the close button end with false, leaving Secilen null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SolleTec.Localization;

namespace SolleTec.Views
{
    /// <summary>
    /// Özellik bulucu penceresi: yazılan sözcüklere göre katalogdaki
    /// sayfa/pencereleri listeler ve seçileni döndürür.
    /// </summary>
    public partial class FeatureFinderWindow : Window
    {
        public sealed class Ozellik
        {
            /// <summary>
            /// Kimlik is spliced into the localization keys below, so each Kimlik needs matching
            /// "Finder_{Kimlik}_Title", "_Where" and "_Keys" entries.
            /// </summary>
            public string Kimlik { get; set; }

            // Dil(Localizer) - başlık metni elle hardcode EDİLMEDEN.
            public string Baslik => Localizer.Get("Finder_" + Kimlik + "_Title");
            /// <summary>
            /// Like Baslik, these are looked up on every read, so the search always uses the
            /// current language's texts.
            /// </summary>
            public string Konum => Localizer.Get("Finder_" + Kimlik + "_Where");
            public string AnahtarSozcukler => Localizer.Get("Finder_" + Kimlik + "_Keys");

            /// <summary>
            /// Several entries share a Sayfa value, such as "settings" or "reports". Pencere is
            /// what tells them apart.
            /// </summary>
            public string Sayfa { get; set; }
            /// <summary>
            /// Only some catalog entries set Pencere. For the rest it stays null.
            /// </summary>
            public string? Pencere { get; set; }

            public string Simge { get; set; }
        }

        /// <summary>
        /// The list order is the display order when the query is empty, and the tie order when
        /// ranking.
        /// </summary>
        public static readonly IReadOnlyList<Ozellik> Katalog = new List<Ozellik>
        {
            // --- Tarama ---
            new Ozellik{Kimlik="QuickScan",   Sayfa="scan",  Simge="\uE11A"},
            new Ozellik{Kimlik="FullScan",    Sayfa="scan",  Simge="\uE773"},
            new Ozellik{Kimlik="Realtime",    Sayfa="realtime", Simge="\uE7C1"},
            new Ozellik{Kimlik="Quarantine",  Sayfa="quarantine", Simge="\uE8BE"},

            // --- Koruma ---
            new Ozellik{Kimlik="Recovery",    Sayfa="peldanokoruma", Simge="\uE777", Pencere="recovery"},
            new Ozellik{Kimlik="Shelter",     Sayfa="peldanokoruma", Simge="\uE8B7", Pencere="shelter"},
            new Ozellik{Kimlik="Ransom",      Sayfa="peldanokoruma", Simge="\uE7BA"},
            new Ozellik{Kimlik="Events",      Sayfa="olaymerkezi", Simge="\uE9D9"},
            new Ozellik{Kimlik="Containment", Sayfa="containment", Simge="\uEA18"},

            // --- Ağ ---
            new Ozellik{Kimlik="Firewall",    Sayfa="firewall", Simge="\uE7EF"},
            new Ozellik{Kimlik="Web",         Sayfa="web", Simge="\uE774"},
            new Ozellik{Kimlik="BlockedSites", Sayfa="web", Simge="\uE8F8", Pencere="blockedsites"},

            // --- Uygulama ---
            new Ozellik{Kimlik="AppControl",  Sayfa="appcontrol", Simge="\uE72E"},
            new Ozellik{Kimlik="SystemHealth", Sayfa="systemhealth", Simge="\uE95E"},

            // --- Raporlama ---
            new Ozellik{Kimlik="Reports",     Sayfa="reports", Simge="\uE9D2"},
            new Ozellik{Kimlik="ScanHistory", Sayfa="reports", Simge="\uE81C", Pencere="scanhistory"},
            new Ozellik{Kimlik="Logs",        Sayfa="reports", Simge="\uE7C3", Pencere="logs"},

            // --- Ayarlar ---
            new Ozellik{Kimlik="Update",      Sayfa="settings", Simge="\uE895", Pencere="update"},
            new Ozellik{Kimlik="License",     Sayfa="account", Simge="\uE77B"},
            new Ozellik{Kimlik="Settings",    Sayfa="settings", Simge="\uE713"},
            new Ozellik{Kimlik="Theme",       Sayfa="settings", Simge="\uE793"},
            new Ozellik{Kimlik="Language",    Sayfa="settings", Simge="\uE774"},

            // --- Yardım ---
            new Ozellik{Kimlik="Support",     Sayfa="about", Simge="\uE8BD", Pencere="support"},
            new Ozellik{Kimlik="Tour",        Sayfa="dashboard", Simge="\uE82F", Pencere="tour"},
        };

        /// <summary>
        /// Set only by SeciliyiAc or TuruBaslat_Click, just before DialogResult is set to true.
        /// </summary>
        public Ozellik? Secilen { get; private set; }

        public FeatureFinderWindow()
        {
            InitializeComponent();
            // Filtering waits for Loaded so the named controls exist. The first pass, with empty
            // text, lists the whole catalog.
            Loaded += (_, __) =>
            {
                Filtrele();
                AramaKutusu.Focus();
            };
        }

        /// <summary>Türkçe özel harfleri (I/İ/ı/ş/ğ/ü/ö/ç) ASCII'ye indirir,
        /// geri kalanı ToLowerInvariant ile küçültür.</summary>
        private static string Sadelestir(string metin)
        {
            // Null or empty input gives an empty string, so later Contains and Split calls never
            // see null.
            if (string.IsNullOrEmpty(metin)) return string.Empty;
            var sb = new System.Text.StringBuilder(metin.Length);
            foreach (var c in metin)
            {
                // Both casings of each Turkish letter map to one ASCII letter, so "Güvenlik
                // Duvarı" becomes "guvenlik duvari" and matches a query typed as "duvari" or
                // "DUVARI".
                sb.Append(c switch
                {
                    'I' or 'i' or 'İ' or 'ı' => 'i',
                    'Ş' or 'ş' => 's',
                    'Ğ' or 'ğ' => 'g',
                    'Ü' or 'ü' => 'u',
                    'Ö' or 'ö' => 'o',
                    'Ç' or 'ç' => 'c',
                    _ => char.ToLowerInvariant(c),
                });
            }
            return sb.ToString();
        }

        private void Filtrele()
        {
            // The query gets the same folding as the catalog texts, so the substring tests compare
            // like with like.
            var soz = Sadelestir(AramaKutusu.Text).Trim();
            // Spaces and the listed punctuation split the words, and empty pieces are dropped.
            // "ağ, duvar?" gives ["ag", "duvar"].
            var sozcukler = soz.Split(new[] { ' ', ',', '.', '?' }, StringSplitOptions.RemoveEmptyEntries);

            IEnumerable<Ozellik> sonuc = Katalog;
            // Words are plain substrings, so "ag" also matches inside a longer word.
            // OrderByDescending is stable, so entries with equal title hits keep catalog order.
            if (sozcukler.Length > 0)
            {
                // Tüm sözcüklerin eşleşmesini ister (AND); başlıkta daha çok
                // sözcük eşleşenler önce gelir.
                sonuc = Katalog.Select(o => (Ozellik: o,
                                             Baslik: Sadelestir(o.Baslik),
                                             Tum: Sadelestir(o.Baslik + " " + o.Konum + " " + o.AnahtarSozcukler)))
                              .Where(x => sozcukler.All(s => x.Tum.Contains(s)))
                              .OrderByDescending(x => sozcukler.Count(s => x.Baslik.Contains(s)))
                              .Select(x => x.Ozellik);
            }

            // The list is built once so its count can drive the selection and the no-result panel.
            var liste = sonuc.ToList();
            SonucListesi.ItemsSource = liste;
            // The first hit is preselected, so Enter opens it at once. With no hits the selection
            // is cleared.
            SonucListesi.SelectedIndex = liste.Count > 0 ? 0 : -1;
            SonucYok.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The hint uses the raw text, so typing only spaces hides it even though every entry
            // is still listed.
            AramaIpucu.Visibility = string.IsNullOrEmpty(AramaKutusu.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AramaKutusu_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Filtrele();

        private void SeciliyiAc()
        {
            // With no selected item, nothing happens and the window stays open.
            if (SonucListesi.SelectedItem is Ozellik o)
            {
                Secilen = o;
                DialogResult = true;
            }
        }

        private void Ac_Click(object sender, RoutedEventArgs e) => SeciliyiAc();

        private void SonucListesi_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SeciliyiAc();

        /// <summary>Tanıtım turunu seçip pencereyi kapatır.</summary>
        private void TuruBaslat_Click(object sender, RoutedEventArgs e)
        {
            // Katalog has exactly one entry whose Pencere is "tour", so First finds it whatever
            // the current filter shows.
            Secilen = Katalog.First(o => o.Pencere == "tour");
            DialogResult = true;
        }

        private void Kapat_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        #region Klavye gezinmesi + sürükleme
        /// <summary>
        /// Handled at window level in the preview phase, so these keys work while the search box
        /// has focus. Marking them handled keeps the box from also getting them.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; return; }
            if (e.Key == Key.Return) { SeciliyiAc(); e.Handled = true; return; }
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                int n = SonucListesi.Items.Count;
                if (n > 0)
                {
                    int yeni = SonucListesi.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    // The new index is clamped to the list. With 3 items at index 2, Down gives 3,
                    // clamped to 2, and Up at 0 stays 0.
                    SonucListesi.SelectedIndex = Math.Max(0, Math.Min(n - 1, yeni));
                    SonucListesi.ScrollIntoView(SonucListesi.SelectedItem);
                }
                e.Handled = true;
            }
        }

        private void Baslik_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // Exceptions from DragMove are swallowed, so a drag that cannot start leaves the
                // window unchanged.
                try { DragMove(); } catch { }
            }
        }
        #endregion
    }
}
