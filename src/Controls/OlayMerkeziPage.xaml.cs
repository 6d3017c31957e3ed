/*
 * Shows a pageable, filterable list of stored security events, with a detail pane for the selected
 * event and a timeline of every event that shares its relation id. When the page loads it binds
 * the lists, fills the combo boxes and subscribes to OlayToplayici; each published event schedules
 * one delayed refresh. YenileOlaylarAsync builds an OlayFiltre from the controls and the chip
 * state, queries OlayDeposu on a worker thread, then updates the list, the paging labels, the
 * daily summary and the relation combo through the dispatcher. Several boolean flags stop
 * overlapping refreshes and keep event handlers from reacting while the code itself is rebuilding
 * lists or restoring a selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Localization;
using SolleTec.Services;
using SolleTec.Views;

namespace SolleTec.Controls
{
    /// <summary>
    /// Peldano EDR olay deposu: filtre, sayfalama, ayrıntı ve ilişki zaman çizelgesi.
    /// </summary>
    public partial class OlayMerkeziPage : UserControl
    {
        /// <summary>
        /// Rows requested per page; also the divisor used to work out the total page count.
        /// </summary>
        private const int SayfaBoyutu = 200;

        /// <summary>
        /// Source for the main list. It is rebuilt only when the returned records differ, so an
        /// unchanged refresh keeps the current selection.
        /// </summary>
        private readonly ObservableCollection<OlayGorunum> _olaylar = new ObservableCollection<OlayGorunum>();
        /// <summary>
        /// Events sharing the selected event's relation id, newest first.
        /// </summary>
        private readonly ObservableCollection<OlayGorunum> _zamanCizelgesi = new ObservableCollection<OlayGorunum>();
        /// <summary>
        /// Extra key/value fields of the selected event, shown in the detail pane.
        /// </summary>
        private readonly ObservableCollection<KeyValuePair<string, string>> _ekAlanlar = new ObservableCollection<KeyValuePair<string, string>>();

        /// <summary>
        /// Current page, starting at 1. Filter changes reset it to 1, and a refresh lowers it if it
        /// is above the newly computed total.
        /// </summary>
        private int _sayfa = 1;
        private int _toplamSayfa = 1;
        private bool _hazir;
        /// <summary>
        /// Set while a debounced refresh from PlanliYenile is waiting, so a burst of published
        /// events schedules only one refresh.
        /// </summary>
        private bool _yenilemeBeklemede;
        /// <summary>
        /// True while YenileOlaylarAsync is running; a second call made during that time only sets
        /// _yenilemeBekliyor.
        /// </summary>
        private bool _yenilemeDevam;

        // Chip filtresi: "status:", "risk:" veya "taxonomy:" tag'inden parse edilir.
        private string _chipStatus;
        /// <summary>
        /// At most one chip value is non-null at a time, because ChipFiltre_Click clears all three
        /// before it parses a new one.
        /// </summary>
        private string _chipRisk;
        private string _chipTaxonomy;
        /// <summary>
        /// Set while the list is rebuilt, so OlaySecildi ignores the selection changes that Clear
        /// and the restore cause.
        /// </summary>
        private bool _secimGeriYukleniyor;
        /// <summary>
        /// Records that a refresh was asked for during a running refresh. The finally block in
        /// YenileOlaylarAsync runs one more refresh, so many such requests collapse into a single
        /// rerun.
        /// </summary>
        private bool _yenilemeBekliyor;
        /// <summary>
        /// Set while the relation combo is repopulated, so FiltreDegisti does not start a refresh
        /// from its own selection changes.
        /// </summary>
        private bool _iliskiDolduruluyor;
        /// <summary>
        /// Generation counter for timeline loads. A load whose captured number no longer matches is
        /// discarded when its query returns.
        /// </summary>
        private int _zamanCizelgesiSurum;

        public OlayMerkeziPage()
        {
            InitializeComponent();
            Loaded += OlayMerkeziPage_Loaded;
            Unloaded += OlayMerkeziPage_Unloaded;
        }

        private void OlayMerkeziPage_Loaded(object sender, RoutedEventArgs e)
        {
            // ItemsSource is assigned here rather than in the constructor, and the subscription
            // below is removed in Unloaded, so each load adds exactly one handler.
            lstOlaylar.ItemsSource = _olaylar;
            lstZamanCizelgesi.ItemsSource = _zamanCizelgesi;
            lstEkAlanlar.ItemsSource = _ekAlanlar;
            OlayTuruDoldur();
            IliskiDoldur(null);

            OlayToplayici.Ornek.OlayYayinda += OlayToplayici_OlayYayinda;
            // _hazir is set before the first refresh so that FiltreDegisti ignores the change
            // events raised while the combos are first filled above.
            _hazir = true;
            _ = YenileOlaylarAsync();
        }

        private void OlayMerkeziPage_Unloaded(object sender, RoutedEventArgs e)
        {
            OlayToplayici.Ornek.OlayYayinda -= OlayToplayici_OlayYayinda;
        }

        /// <summary>
        /// Runs for each event that OlayToplayici publishes. Null payloads are ignored, and every
        /// other event only schedules a debounced refresh.
        /// </summary>
        private void OlayToplayici_OlayYayinda(object sender, OlayKaydi e)
        {
            if (e == null)
            {
                return;
            }

            PlanliYenile();
        }

        private void PlanliYenile()
        {
            if (_yenilemeBeklemede)
            {
                return;
            }

            _yenilemeBeklemede = true;
            // Waits 350 ms on the UI dispatcher before refreshing. Events arriving in that window
            // return early on the flag, so one refresh covers the whole burst.
            Dispatcher.InvokeAsync(async () =>
             {
                await Task.Delay(350);
                _yenilemeBeklemede = false;
                await YenileOlaylarAsync();
            });
        }

        private void OlayTuruDoldur()
        {
            cmbOlayTuru.Items.Clear();
            // The empty Tag means "all types". SeciliEtiket passes it through to
            // OlayFiltre.OlayTuru as an empty string.
            cmbOlayTuru.Items.Add(new ComboBoxItem { Content = Localizer.Get("OrtakTum"), Tag = string.Empty });
            string[] taksonomi = new string[]
            {
                "threat.neutralized",
                "ransomware.blocked",
                "file.quarantined",
                "network.c2",
                "firewall.block",
                "integrity.violation",
                "process.blocked",
                "network.connection"
            };
            foreach (string kimlik in taksonomi)
            {
                // A throwaway record carrying only the taxonomy id, so that
                // SecurityEventPresenter.Title produces the same display title the list uses for
                // real events.
                OlayKaydi ornek = new OlayKaydi
                {
                    Taxonomy = kimlik,
                    OlayTuru = kimlik
                };
                cmbOlayTuru.Items.Add(new ComboBoxItem
                {
                    Content = SecurityEventPresenter.Title(ornek),
                    Tag = kimlik
                });
            }

            // After the fixed taxonomy ids, every OlayTuru enum name is added as well, with the
            // raw name as its Tag.
            string[] olayTurleri = Enum.GetNames(typeof(OlayTuru));
            foreach (string bilesen in olayTurleri)
            {
                cmbOlayTuru.Items.Add(new ComboBoxItem
                {
                    Content = SecurityEventPresenter.Title(new OlayKaydi { OlayTuru = bilesen }),
                    Tag = bilesen
                });
            }
            cmbOlayTuru.SelectedIndex = 0;
        }

        private void IliskiDoldur(IEnumerable<string> iliskiler)
        {
            _iliskiDolduruluyor = true;
            try
            {
                // Remembers the current Tag before clearing, so a relation the user picked stays
                // selected if the new page still contains it.
                string seciliDeger = SeciliEtiket(cmbIliski);
                cmbIliski.Items.Clear();
                cmbIliski.Items.Add(new ComboBoxItem { Content = Localizer.Get("OrtakTum"), Tag = string.Empty });
                if (iliskiler != null)
                {
                    foreach (string kimlik in iliskiler)
                    {
                        cmbIliski.Items.Add(new ComboBoxItem { Content = kimlik, Tag = kimlik });
                    }
                }

                foreach (ComboBoxItem comboItem in cmbIliski.Items)
                {
                    // Tags are compared ignoring case, matching the case-insensitive Distinct used
                    // to build the list. The early return still runs the finally block, so the
                    // flag is always cleared.
                    if (string.Equals(comboItem.Tag?.ToString(), seciliDeger, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbIliski.SelectedItem = comboItem;
                        return;
                    }
                }

                // Falls back to "all" when the earlier choice is not among the new relations.
                cmbIliski.SelectedIndex = 0;
            }
            finally
            {
                _iliskiDolduruluyor = false;
            }
        }

        private void ChipFiltre_Click(object sender, RoutedEventArgs e)
        {
            Button tiklanan = sender as Button;
            if (tiklanan == null)
            {
                return;
            }

            // All three chips are cleared first. A Tag with none of the known prefixes, or an
            // empty one, therefore removes every chip filter.
            _chipStatus = null;
            _chipRisk = null;
            _chipTaxonomy = null;

            string kod = tiklanan.Tag?.ToString() ?? string.Empty;
            if (kod.StartsWith("status:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the prefix is matched ignoring case. The remainder keeps its own casing;
                // for example "Status:Blocked" gives "Blocked".
                _chipStatus = kod.Substring("status:".Length);
            }
            else if (kod.StartsWith("risk:", StringComparison.OrdinalIgnoreCase))
            {
                _chipRisk = kod.Substring("risk:".Length);
            }
            else if (kod.StartsWith("taxonomy:", StringComparison.OrdinalIgnoreCase))
            {
                _chipTaxonomy = kod.Substring("taxonomy:".Length);
            }

            _sayfa = 1;
            _ = YenileOlaylarAsync();
        }

        /// <summary>
        /// Shared handler for the filter controls. It does nothing until the page has loaded or
        /// while IliskiDoldur is rebuilding the relation combo.
        /// </summary>
        private void FiltreDegisti(object sender, EventArgs e)
        {
            if (!_hazir || _iliskiDolduruluyor)
            {
                return;
            }

            _sayfa = 1;
            _ = YenileOlaylarAsync();
        }

        private void Yenile_Click(object sender, RoutedEventArgs e)
        {
            _sayfa = 1;
            _ = YenileOlaylarAsync();
        }

        /// <summary>
        /// Disables the button and shows a "scanning" caption while RansomShieldInterop.ScanNotes
        /// runs on a worker thread, then restores the button whether the scan succeeds or throws.
        /// </summary>
        private async void KalintiTara_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
            {
                return;
            }

            string oldContent = btn.Content as string;
            btn.IsEnabled = false;
            btn.Content = Localizer.Get("OlayMerkeziTaranıyor");

            string result = null;
            try
            {
                result = await Task.Run(() => RansomShieldInterop.ScanNotes(null, 3000000));
            }
            catch
            {
                // Any exception becomes a null result, which is still passed to
                // RansomScanResultWindow.ShowResult.
                result = null;
            }
            finally
            {
                // If the button's content was not a string, the localized default caption is shown
                // instead of the old content.
                btn.Content = oldContent ?? Localizer.Get("OlayMerkeziKalintiTara");
                btn.IsEnabled = true;
            }

            RansomScanResultWindow.ShowResult(result, Window.GetWindow(this));
        }

        private async Task YenileOlaylarAsync()
        {
            if (_yenilemeDevam)
            {
                _yenilemeBekliyor = true;
                return;
            }

            _yenilemeDevam = true;
            try
            {
                // The filter is read from the controls on the UI thread before the worker call, so
                // the background query never touches WPF objects.
                OlayFiltre olayFiltresi = new OlayFiltre
                {
                    Baslangic = TarihSec(dpBaslangic.SelectedDate),
                    Bitis = TarihSecBitis(dpBitis.SelectedDate),
                    Onem = SeciliEtiket(cmbOnem),
                    OlayTuru = SeciliEtiket(cmbOlayTuru),
                    AramaMetni = txtArama.Text?.Trim(),
                    IliskiKimligi = SeciliEtiket(cmbIliski),
                    Status = _chipStatus,
                    Risk = _chipRisk,
                    Taxonomy = _chipTaxonomy,
                    Sayfa = _sayfa,
                    SayfaBoyutu = SayfaBoyutu
                };

                // The page query and today's summary run as two sequential worker tasks. An
                // exception in either one skips the UI update and is only logged.
                OlaySayfasi sayfa = await Task.Run(() => OlayDeposu.Ornek.OlaylariGetir(olayFiltresi));
                OlayOzetIstatistik ozet = await Task.Run(() => OlayDeposu.Ornek.BugunkuOzet());
                // Relation ids for the combo come only from the records on the current page:
                // blanks are dropped, case-insensitive duplicates removed, and the rest sorted.
                List<string> iliskiListesi = sayfa.Kayitlar
                    .Select(k => k.IliskiKimligi)
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(k => k)
                    .ToList();

                Dispatcher.Invoke(() =>
                {
                    // The list counts as unchanged only when the count matches and every position
                    // holds the same record instance. Equal but newly created records still
                    // trigger a rebuild.
                    bool degisti = _olaylar.Count != sayfa.Kayitlar.Count;
                    if (!degisti)
                    {
                        for (int i = 0; i < _olaylar.Count; i++)
                        {
                            if (!ReferenceEquals(_olaylar[i].Kayit, sayfa.Kayitlar[i]))
                            {
                                degisti = true;
                                break;
                            }
                        }
                    }

                    if (degisti)
                    {
                        // The selected record is captured before Clear so that the matching event
                        // can be selected again in the new list.
                        OlayKaydi secili = (lstOlaylar.SelectedItem as OlayGorunum)?.Kayit;
                        _secimGeriYukleniyor = true;
                        try
                        {
                            _olaylar.Clear();
                            OlayGorunum yeniSecim = null;
                            foreach (OlayKaydi kayit in sayfa.Kayitlar)
                            {
                                OlayGorunum gorunum = new OlayGorunum(kayit);
                                _olaylar.Add(gorunum);
                                // New records are usually different objects, so matching uses
                                // AyniOlayMi. Only the first match is selected again.
                                if (secili != null && yeniSecim == null && AyniOlayMi(secili, kayit))
                                {
                                    yeniSecim = gorunum;
                                }
                            }

                            if (yeniSecim != null)
                            {
                                lstOlaylar.SelectedItem = yeniSecim;
                            }
                        }
                        finally
                        {
                            _secimGeriYukleniyor = false;
                        }
                    }

                    // Example: Toplam 450 gives ceil(450/200) = 3 pages. Toplam 0 is raised to 1,
                    // which gives 1 page, so _toplamSayfa is never below 1.
                    _toplamSayfa = Math.Max(1, (int)Math.Ceiling(Math.Max(1, sayfa.Toplam) / (double)SayfaBoyutu));
                    if (_sayfa > _toplamSayfa)
                    {
                        _sayfa = _toplamSayfa;
                    }

                    txtSayfaBilgi.Text = Localizer.Format(
                        "OlayMerkeziSayfaBilgi",
                        _sayfa,
                        _toplamSayfa,
                        sayfa.Toplam);

                    btnOncekiSayfa.IsEnabled = _sayfa > 1;
                    btnSonrakiSayfa.IsEnabled = _sayfa < _toplamSayfa;

                    txtOzetBugun.Text = ozet.BugunToplam.ToString("N0", CultureInfo.CurrentCulture);
                    txtOzetEngellenen.Text = ozet.BugunEngellenen.ToString("N0", CultureInfo.CurrentCulture);
                    txtOzetAktif.Text = ozet.AktifTehdit.ToString("N0", CultureInfo.CurrentCulture);
                    txtOzetGuvenlik.Text = ozet.GuvenliGorunuyor
                        ? Localizer.Get("OlayMerkeziOzetGuvenli")
                        : Localizer.Get("OlayMerkeziOzetTehditVar");

                    // Runs after the list update, with _iliskiDolduruluyor set, so rebuilding the
                    // relation combo does not start a nested refresh.
                    IliskiDoldur(iliskiListesi);
                });
            }
            catch (Exception hata)
            {
                LoggingService.LogError("Olaylar yuklenemedi", nameof(OlayMerkeziPage), hata);
            }
            finally
            {
                // The flag is cleared even after a failure. A refresh requested meanwhile then
                // starts again with the current filter values.
                _yenilemeDevam = false;
                if (_yenilemeBekliyor)
                {
                    _yenilemeBekliyor = false;
                    _ = YenileOlaylarAsync();
                }
            }
        }

        private void OncekiSayfa_Click(object sender, RoutedEventArgs e)
        {
            if (_sayfa <= 1)
            {
                return;
            }

            _sayfa--;
            _ = YenileOlaylarAsync();
        }

        private void SonrakiSayfa_Click(object sender, RoutedEventArgs e)
        {
            // _toplamSayfa comes from the last completed refresh, so this check uses the page
            // count of the previous result.
            if (_sayfa >= _toplamSayfa)
            {
                return;
            }

            _sayfa++;
            _ = YenileOlaylarAsync();
        }

        /// <summary>
        /// Treats two records as the same event when the time, the relation id and the display
        /// title match exactly and the file path matches ignoring case. Null relation ids and null
        /// paths count as empty.
        /// </summary>
        private static bool AyniOlayMi(OlayKaydi a, OlayKaydi b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null)
            {
                return false;
            }

            return a.Zaman == b.Zaman
                && string.Equals(a.IliskiKimligi ?? string.Empty, b.IliskiKimligi ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(SecurityEventPresenter.Title(a), SecurityEventPresenter.Title(b), StringComparison.Ordinal)
                && string.Equals(a.Dosya?.Yol ?? string.Empty, b.Dosya?.Yol ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills the detail pane from the selected record, then loads its relation timeline. When
        /// nothing is selected, the pane is reset instead.
        /// </summary>
        private async void OlaySecildi(object sender, SelectionChangedEventArgs e)
        {
            if (_secimGeriYukleniyor)
            {
                return;
            }

            OlayGorunum gorunum = lstOlaylar.SelectedItem as OlayGorunum;
            if (gorunum == null)
            {
                AyrintiTemizle();
                return;
            }

            OlayKaydi kayit = gorunum.Kayit;
            // The "what happened" text joins the title with a description. When there is no
            // description, it falls back to the "detay" extra field.
            txtNeOldu.Text = BuildNeOldu(kayit);
            txtNeYaptik.Text = BuildNeYaptik(kayit);
            txtGuvenliMi.Text = SecurityEventPresenter.IsSafeOutcome(kayit)
                ? Localizer.Get("OlayMerkeziGuvenliEvet")
                : Localizer.Get("OlayMerkeziGuvenliHayir");
            txtAyrintiIliski.Text = string.IsNullOrWhiteSpace(kayit.IliskiKimligi) ? "-" : kayit.IliskiKimligi;
            txtAyrintiZaman.Text = gorunum.Zaman;
            txtAyrintiOnem.Text = SecurityEventPresenter.RiskLabel(kayit);
            txtAyrintiTur.Text = gorunum.OlayTuru;
            txtAyrintiDosya.Text = kayit.Dosya?.Yol ?? "-";
            txtAyrintiSurec.Text = kayit.Surec?.Ad ?? "-";

            _ekAlanlar.Clear();
            if (kayit.EkAlanlar != null)
            {
                foreach (KeyValuePair<string, string> eklenen in kayit.EkAlanlar)
                {
                    _ekAlanlar.Add(eklenen);
                }
            }

            // Awaited last, so the text fields update right away while the timeline fills in
            // later.
            await VakaZamanCizelgesiYukleAsync(kayit.IliskiKimligi);
        }

        private static string BuildNeOldu(OlayKaydi kayit)
        {
            string professional = SecurityEventPresenter.Title(kayit);
            string aciklama = SecurityEventPresenter.Description(kayit);
            if (!string.IsNullOrWhiteSpace(aciklama))
            {
                // The description takes priority; the "detay" extra field is checked only when the
                // description is blank.
                return professional + " — " + aciklama;
            }

            if (kayit.EkAlanlar != null && kayit.EkAlanlar.TryGetValue("detay", out string ekDetay)
                && !string.IsNullOrWhiteSpace(ekDetay))
            {
                return professional + " — " + ekDetay;
            }

            return professional;
        }

        private static string BuildNeYaptik(OlayKaydi kayit)
        {
            string sonuc = SecurityEventPresenter.StatusLabel(kayit);
            if (kayit.Actions != null && kayit.Actions.Count > 0)
            {
                // Example: a status label followed by two actions gives "label (a, b)". An empty
                // or null action list gives just the label.
                return sonuc + " (" + string.Join(", ", kayit.Actions) + ")";
            }

            return sonuc;
        }

        private async Task VakaZamanCizelgesiYukleAsync(string iliskiKimligi)
        {
            // The number is taken and the timeline cleared before the await. If another selection
            // or AyrintiTemizle bumps the counter meanwhile, this result is dropped and cannot
            // overwrite the newer timeline.
            int surum = ++_zamanCizelgesiSurum;
            _zamanCizelgesi.Clear();
            if (string.IsNullOrWhiteSpace(iliskiKimligi))
            {
                return;
            }

            // The lookup runs on a worker thread. Sorting by Zaman afterwards puts the newest
            // related event first.
            List<OlayKaydi> ayni = await Task.Run(() => OlayDeposu.Ornek.IliskiyeGoreGetir(iliskiKimligi));
            if (surum != _zamanCizelgesiSurum)
            {
                return;
            }

            foreach (OlayKaydi olayKaydi in ayni.OrderByDescending(o => o.Zaman))
            {
                _zamanCizelgesi.Add(new OlayGorunum(olayKaydi));
            }
        }

        private void AyrintiTemizle()
        {
            txtNeOldu.Text = "-";
            txtNeYaptik.Text = "-";
            txtGuvenliMi.Text = "-";
            txtAyrintiIliski.Text = "-";
            txtAyrintiZaman.Text = "-";
            txtAyrintiOnem.Text = "-";
            txtAyrintiTur.Text = "-";
            txtAyrintiDosya.Text = "-";
            txtAyrintiSurec.Text = "-";
            _ekAlanlar.Clear();
            // Bumping the counter also cancels any timeline load still in flight for the previous
            // selection.
            _zamanCizelgesiSurum++;
            _zamanCizelgesi.Clear();
        }

        /// <summary>
        /// Returns an empty string when no item is selected. It may return null if the selected
        /// item has no Tag.
        /// </summary>
        private static string SeciliEtiket(ComboBox combo)
        {
            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
            if (item == null)
            {
                return string.Empty;
            }

            return item.Tag?.ToString();
        }

        private static DateTime? TarihSec(DateTime? tarih)
        {
            if (!tarih.HasValue)
            {
                return null;
            }

            // The picked day is read as local midnight and converted to UTC, so the filter bounds
            // match local calendar days.
            DateTime baslangic = DateTime.SpecifyKind(tarih.Value.Date, DateTimeKind.Local);
            return baslangic.ToUniversalTime();
        }

        private static DateTime? TarihSecBitis(DateTime? tarih)
        {
            if (!tarih.HasValue)
            {
                return null;
            }

            // The end bound is the last second of the picked local day, 23:59:59, converted to
            // UTC, so events during that whole day are included.
            DateTime bitis = DateTime.SpecifyKind(tarih.Value.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Local);
            return bitis.ToUniversalTime();
        }

        /// <summary>
        /// Display wrapper for one record. It computes the list's text, colors and visibility once
        /// in the constructor, and Kayit keeps the source record for comparison and detail.
        /// </summary>
        private sealed class OlayGorunum
        {
            public OlayGorunum(OlayKaydi kayit)
            {
                Kayit = kayit;
                // The stored time is converted to local time and shown in the culture's short
                // date-and-time "g" pattern.
                Zaman = kayit.Zaman.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
                Onem = SecurityEventPresenter.RiskLabel(kayit);
                OlayTuru = SecurityEventPresenter.Title(kayit);
                Durum = SecurityEventPresenter.StatusLabel(kayit);
                DosyaYolu = kayit.Dosya?.Yol ?? string.Empty;
                IliskiKimligi = kayit.IliskiKimligi ?? string.Empty;

                // The second line of the card is the status, the file path, or both joined with a
                // middle dot, depending on which of them are non-blank.
                string altMetin = Durum;
                if (!string.IsNullOrWhiteSpace(DosyaYolu))
                {
                    altMetin = string.IsNullOrWhiteSpace(altMetin)
                        ? DosyaYolu
                        : altMetin + "  ·  " + DosyaYolu;
                }

                // Both the record's raw Onem value and the risk label are passed to OnemRenk.Renk
                // as candidate severity sources.
                KartAlanlariniDoldur(altMetin, kayit.Onem, Onem);
            }

            public OlayKaydi Kayit { get; }
            public string Zaman { get; }
            public string Onem { get; }
            public string OlayTuru { get; }
            public string Durum { get; }
            public string DosyaYolu { get; }
            public string IliskiKimligi { get; }

            public Brush Renk { get; private set; }
            public Brush RenkZemin { get; private set; }
            public string AltSatir { get; private set; }
            /// <summary>
            /// Hides the severity badge when the risk label is blank.
            /// </summary>
            public Visibility OnemGorunur => string.IsNullOrWhiteSpace(Onem) ? Visibility.Collapsed : Visibility.Visible;
            public Visibility AltSatirGorunur => string.IsNullOrWhiteSpace(AltSatir) ? Visibility.Collapsed : Visibility.Visible;

            private void KartAlanlariniDoldur(string altSatir, params string[] onemKaynaklari)
            {
                // One color drives both brushes, so a card's accent and its background always come
                // from the same severity.
                Color renk = OnemRenk.Renk(onemKaynaklari);
                Renk = OnemRenk.Firca(renk);
                RenkZemin = OnemRenk.ZeminFirca(renk);
                AltSatir = altSatir ?? string.Empty;
            }
        }
    }
}
