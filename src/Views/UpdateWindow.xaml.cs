/*
 * Runs a WPF window that checks for application and virus-definition updates, shows the result on
 * a hero card and a list, and downloads them when asked. On load it fills in the current version
 * and the last-update date, shows any pending notice from SunucuGuncellemeBildirimi, then starts a
 * server check. CheckForUpdates, the download handler and the failure paths all set the hero card
 * through DurumuGoster with a Durum value. _availableUpdates is the shared state read by
 * UygulamaGuncellemesiVar and GuncellemeHazir. Once _kurulumBaslatildi is set, the download button
 * stays hidden. UpdateService progress and completion events are marshalled to the UI thread, and
 * the service is disposed when the window closes.
 */
using SolleTec.Localization;
using SolleTec.Services;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolleTec.Base;

namespace SolleTec.Views
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Created once per window, subscribed in the constructor and disposed in OnClosed, so its
        /// events never outlive the window.
        /// </summary>
        private readonly UpdateService _updateService;
        /// <summary>
        /// Latest known update result: first a pending notice, then the value from each
        /// CheckForUpdates call; the readiness properties and the download handler all read this
        /// one field.
        /// </summary>
        private UpdateInfo _availableUpdates;
        /// <summary>
        /// Set only after an application download succeeds and never cleared here, so from then on
        /// HazirGoster and the download finally block keep the download button hidden and disabled.
        /// </summary>
        private bool _kurulumBaslatildi;

        public UpdateWindow()
        {
            InitializeComponent();
            _updateService = new UpdateService();

            // Subscribed before any download can start, so progress from the first download
            // reaches the bar.
            _updateService.UpdateProgress += OnUpdateProgress;
            _updateService.UpdateCompleted += OnUpdateCompleted;

            // Work is deferred to Loaded so the named controls are ready before text is written to
            // them.
            this.Loaded += UpdateWindow_Loaded;
        }

        private async void UpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                lblCurrentVersion.Text = GetCurrentVersion();
                lblLastUpdated.Text = GetLastUpdateDate();

                // A pending notice is shown at once so the user sees the ready state while the
                // network check runs; CheckForUpdates then skips its checking state because
                // GuncellemeHazir is already true.
                var bekleyen = SunucuGuncellemeBildirimi.Bekleyen;
                if (bekleyen != null)
                {
                    _availableUpdates = bekleyen;
                    if (GuncellemeHazir)
                        HazirGoster();
                }

                // Awaited so the window's open action is logged only after a check that did not
                // throw.
                await CheckForUpdates();

                LoggingService.LogUserAction("Opened update window", "UpdateWindow", "UserAction");
            }
            catch (Exception ex)
            {
                // Load failures go to the visible log and the app log; the window stays open.
                AddLogEntry(Localizer.Format("UpdateLogLoadingErrorFormat", ex.Message));
                LoggingService.LogError("Failed to load update window: " + ex.Message, "UpdateWindow");
            }
        }

        /// <summary>Kahraman kartını güncelleme durumuna göre biçimlendirir.</summary>
        private void DurumuGoster(Durum durum, string baslik, string altMetin)
        {
            string simge;
            string fonAnahtari;
            string simgeAnahtari;
            // Maps each Durum to a glyph, a background resource key and an icon resource key.
            // Hazir and Indiriliyor share the accent look with a null icon key, and Denetleniyor
            // takes the default branch.
            switch (durum)
            {
                case Durum.Guncel:
                    simge = "\uE73E"; fonAnahtari = "AppStatusOkSurfaceBrush"; simgeAnahtari = "AppSuccessTextBrush"; break;
                case Durum.Hazir:
                case Durum.Indiriliyor:
                    simge = "\uE896"; fonAnahtari = "AppAccentBrush"; simgeAnahtari = null; break;
                case Durum.Hata:
                    simge = "\uEA39"; fonAnahtari = "AppSurfaceAltBrush"; simgeAnahtari = "AppDangerTextBrush"; break;
                default:
                    simge = "\uE895"; fonAnahtari = "AppSurfaceAltBrush"; simgeAnahtari = "AppAccentBrush"; break;
            }

            HeroIcon.Text = simge;
            // SetResourceReference binds to the resource key rather than copying the brush, so a
            // theme change later recolours the card.
            HeroIconBg.SetResourceReference(Border.BackgroundProperty, fonAnahtari);
            // A null key selects a fixed RGB brush instead of a theme resource, so that icon
            // colour does not follow theme changes.
            if (simgeAnahtari == null)
                HeroIcon.Foreground = new SolidColorBrush(Color.FromRgb(11, 22, 34));
            else
                HeroIcon.SetResourceReference(TextBlock.ForegroundProperty, simgeAnahtari);
            // Only the ready and downloading states get the accent border; checking, up-to-date
            // and error use the plain border.
            HeroCard.SetResourceReference(Border.BorderBrushProperty,
                durum == Durum.Hazir || durum == Durum.Indiriliyor ? "AppAccentBrush" : "AppBorderBrush");

            lblHeroTitle.Text = baslik;
            lblUpdateStatus.Text = altMetin;
        }

        /// <summary>Kurulu sürümden yeni bir uygulama güncellemesi var mı?</summary>
        private bool UygulamaGuncellemesiVar =>
            _availableUpdates != null &&
            !string.IsNullOrWhiteSpace(_availableUpdates.ApplicationUrl) &&
            SunucuGuncellemeBildirimi.KuruluOlandanYeniMi(_availableUpdates.ApplicationVersion);

        /// <summary>Kurulacak bir öğe var mı — uygulama güncellemesi ya da indirilecek virüs tanımı.</summary>
        private bool GuncellemeHazir =>
            UygulamaGuncellemesiVar ||
            (_availableUpdates != null && !string.IsNullOrEmpty(_availableUpdates.VirusDefinitionsVersion));

        /// <summary>
        /// Picks the application wording and version row when an application update exists,
        /// otherwise the definitions-only wording, then rebuilds the list.
        /// </summary>
        private void HazirGoster()
        {
            if (UygulamaGuncellemesiVar)
            {
                DurumuGoster(Durum.Hazir,
                    Localizer.Format("UpdateHeroAvailableFormat", _availableUpdates.ApplicationVersion),
                    Localizer.Get("UpdateHeroAvailableSub"));
                lblHeroFrom.Text = GetCurrentVersion();
                lblHeroTo.Text = _availableUpdates.ApplicationVersion;
                HeroVersionRow.Visibility = Visibility.Visible;
                // The mandatory badge depends on SunucuGuncellemeBildirimi.Zorunlu for the offered
                // version and is set again on every call, so it clears when that version is no
                // longer mandatory.
                HeroMandatory.Visibility = SunucuGuncellemeBildirimi.Zorunlu(_availableUpdates.ApplicationVersion)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            else
            {
                DurumuGoster(Durum.Hazir,
                    Localizer.Get("UpdateStatusAvailable"),
                    Localizer.Get("UpdateDefinitionsDescription"));
                HeroVersionRow.Visibility = Visibility.Collapsed;
            }

            // Once installation has started, the button is both disabled and collapsed, so a later
            // refresh cannot offer the same download again.
            btnDownloadUpdates.IsEnabled = !_kurulumBaslatildi;
            btnDownloadUpdates.Visibility = _kurulumBaslatildi ? Visibility.Collapsed : Visibility.Visible;
            PopulateUpdatesList();
        }

        /// <summary>
        /// Clears everything that HazirGoster shows, so a check that finds nothing removes a stale
        /// ready state.
        /// </summary>
        private void GuncelGoster()
        {
            DurumuGoster(Durum.Guncel,
                Localizer.Get("UpdateHeroUpToDate"),
                Localizer.Format("UpdateHeroUpToDateSubFormat", GetCurrentVersion()));
            HeroVersionRow.Visibility = Visibility.Collapsed;
            btnDownloadUpdates.IsEnabled = false;
            btnDownloadUpdates.Visibility = Visibility.Collapsed;
            ClearUpdatesList();
        }

        /// <summary>
        /// Shared by the load handler, the check button and the download handler after a
        /// definitions-only download; an exception puts the card in the error state.
        /// </summary>
        private async Task CheckForUpdates()
        {
            try
            {
                // Disabled for the whole check, so the button cannot start a second, overlapping
                // check.
                btnCheckUpdates.IsEnabled = false;
                // When a ready state is already shown, it stays in place during the check instead
                // of switching briefly to the checking state.
                if (!GuncellemeHazir)
                    DurumuGoster(Durum.Denetleniyor, Localizer.Get("UpdateStatusChecking"), Localizer.Get("UpdateHeroCheckingSub"));
                AddLogEntry(Localizer.Get("UpdateLogChecking"));

                _availableUpdates = await _updateService.CheckForUpdatesAsync(true);

                // GuncellemeHazir is evaluated again against the new result, which may differ from
                // the pending notice shown at load.
                if (GuncellemeHazir)
                {
                    HazirGoster();
                    // Both versions are logged even when one is empty, for example a
                    // definitions-only result with no application version.
                    AddLogEntry(Localizer.Format("UpdateLogFoundUpdatesFormat",
                        _availableUpdates.ApplicationVersion,
                        _availableUpdates.VirusDefinitionsVersion));
                }
                else
                {
                    GuncelGoster();
                    AddLogEntry(Localizer.Get("UpdateLogNoUpdates"));
                }
            }
            catch (Exception ex)
            {
                // The error state also hides the version row and the download button, because the
                // last result can no longer be trusted to be current.
                DurumuGoster(Durum.Hata, Localizer.Get("UpdateStatusCheckFailed"), Localizer.Get("UpdateHeroFailedSub"));
                HeroVersionRow.Visibility = Visibility.Collapsed;
                btnDownloadUpdates.IsEnabled = false;
                btnDownloadUpdates.Visibility = Visibility.Collapsed;
                AddLogEntry(Localizer.Format("UpdateLogCheckFailedFormat", ex.Message));
                LoggingService.LogError("Failed to check for updates: " + ex.Message, "UpdateWindow");
            }
            finally
            {
                // Runs after success and failure alike, so the check button is never left
                // disabled.
                btnCheckUpdates.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call; with a null result it returns early and
        /// leaves the current contents unchanged.
        /// </summary>
        private void PopulateUpdatesList()
        {
            if (_availableUpdates == null) return;

            UpdatesList.Children.Clear();

            // Güncelleme ayrıntısı yalnızca indirilecek bir şey varsa gösterilir.
            if (UygulamaGuncellemesiVar)
            {
                // Empty or whitespace release notes fall back to a localized default text;
                // otherwise the notes are trimmed.
                UpdatesList.Children.Add(CreateUpdatePanel(
                    "\uE7B8",
                    Localizer.Get("ApplicationUpdateTitle"),
                    _availableUpdates.ApplicationVersion,
                    string.IsNullOrWhiteSpace(_availableUpdates.ReleaseNotes)
                        ? Localizer.Get("UpdateReleaseNotesDefault")
                        : _availableUpdates.ReleaseNotes.Trim()));
            }

            // The definitions entry needs only a non-empty version and is added regardless of
            // whether an application update exists.
            if (!string.IsNullOrEmpty(_availableUpdates.VirusDefinitionsVersion))
            {
                UpdatesList.Children.Add(CreateUpdatePanel(
                    "\uEA18",
                    Localizer.Get("UpdateVirusDefinitionsTitle"),
                    _availableUpdates.VirusDefinitionsVersion,
                    Localizer.Get("UpdateDefinitionsDescription")));
            }

            // The panel collapses when nothing was added, for example when the application version
            // is not newer and the definitions version is empty.
            UpdatesPanel.Visibility = UpdatesList.Children.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds one list card: a three-column row with icon, title and version badge, and the
        /// description underneath. All colours come from theme resource keys.
        /// </summary>
        private Border CreateUpdatePanel(string simge, string title, string version, string description)
        {
            var panel = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 8),
                BorderThickness = new Thickness(1)
            };
            panel.SetResourceReference(Border.BackgroundProperty, "AppSurfaceBrush");
            panel.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star column takes the remaining width, so the auto-sized icon and badge keep
            // their size and the title shrinks.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new TextBlock
            {
                Text = simge, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "AppAccentBrush");
            grid.Children.Add(icon);

            var titleBlock = new TextBlock
            {
                Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "AppTextPrimaryBrush");
            Grid.SetColumn(titleBlock, 1);
            grid.Children.Add(titleBlock);

            var badge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 3, 9, 3),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.SetResourceReference(Border.BackgroundProperty, "AppSurfaceAltBrush");
            badge.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");
            var versionText = new TextBlock { Text = version, FontSize = 12, FontWeight = FontWeights.SemiBold };
            versionText.SetResourceReference(TextBlock.ForegroundProperty, "AppAccentTextBrush");
            badge.Child = versionText;
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);

            var descBlock = new TextBlock
            {
                Text = description, FontSize = 12.5, LineHeight = 19, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            };
            descBlock.SetResourceReference(TextBlock.ForegroundProperty, "AppTextSecondaryBrush");

            var panelGrid = new StackPanel();
            panelGrid.Children.Add(grid);
            panelGrid.Children.Add(descBlock);
            panel.Child = panelGrid;
            return panel;
        }

        /// <summary>
        /// Also collapses the panel, because an empty list would otherwise leave a bare header
        /// visible.
        /// </summary>
        private void ClearUpdatesList()
        {
            UpdatesList.Children.Clear();
            UpdatesPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Downloads definitions first, then the application. Each step that fails shows the error
        /// state and returns, and the finally block still restores the buttons and hides the
        /// progress panel.
        /// </summary>
        private async void DownloadUpdates_Click(object sender, RoutedEventArgs e)
        {
            if (_availableUpdates == null) return;

            try
            {
                btnDownloadUpdates.IsEnabled = false;
                btnCheckUpdates.IsEnabled = false;
                // The bar is reset so an earlier run's value is not shown before the first
                // progress event arrives.
                UpdateProgressBar.Value = 0;
                UpdateProgressPanel.Visibility = Visibility.Visible;
                DurumuGoster(Durum.Indiriliyor, Localizer.Get("UpdateStatusDownloading"), Localizer.Get("UpdateHeroDownloadingSub"));
                AddLogEntry(Localizer.Get("UpdateLogStartingDownload"));

                if (!string.IsNullOrEmpty(_availableUpdates.VirusDefinitionsVersion))
                {
                    AddLogEntry(Localizer.Get("UpdateLogDownloadingDefinitions"));
                    // A false result from the service is handled like an exception: it is logged,
                    // the error state is shown, and the application step is skipped.
                    if (!await _updateService.UpdateVirusDefinitionsAsync(_availableUpdates))
                    {
                        AddLogEntry(Localizer.Get("UpdateLogDownloadDefinitionsFailed"));
                        IndirmeHatasiGoster();
                        return;
                    }
                    AddLogEntry(Localizer.Get("UpdateLogDefinitionsUpdated"));
                }

                if (UygulamaGuncellemesiVar)
                {
                    AddLogEntry(Localizer.Get("UpdateLogDownloadingApplication"));
                    if (!await _updateService.UpdateApplicationAsync(_availableUpdates))
                    {
                        AddLogEntry(Localizer.Get("UpdateLogDownloadApplicationFailed"));
                        IndirmeHatasiGoster();
                        return;
                    }
                    AddLogEntry(Localizer.Get("UpdateLogApplicationDownloaded"));
                    // Set only after the application download succeeds, so a failed attempt can
                    // still be retried.
                    _kurulumBaslatildi = true;
                    DurumuGoster(Durum.Indiriliyor, Localizer.Get("UpdateApplicationScheduledMessage"), Localizer.Get("UpdateHeroAvailableSub"));
                    btnDownloadUpdates.Visibility = Visibility.Collapsed;
                }
                else
                {
                    AddLogEntry(Localizer.Get("UpdateLogAllDownloaded"));
                    // With no application update, a fresh check refreshes the card and list; if
                    // nothing remains, it shows the up-to-date state.
                    await CheckForUpdates();
                }
            }
            catch (Exception ex)
            {
                AddLogEntry(Localizer.Format("UpdateLogDownloadFailedFormat", ex.Message));
                IndirmeHatasiGoster();
                LoggingService.LogError("Failed to download updates: " + ex.Message, "UpdateWindow");
            }
            finally
            {
                // Enabled only when something is still ready and no installation has started. For
                // example, after a successful application download this evaluates to false even
                // though GuncellemeHazir may still be true.
                btnDownloadUpdates.IsEnabled = GuncellemeHazir && !_kurulumBaslatildi;
                btnCheckUpdates.IsEnabled = true;
                UpdateProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the log panel along with the error card, so the failure lines written just before
        /// are visible without a click.
        /// </summary>
        private void IndirmeHatasiGoster()
        {
            DurumuGoster(Durum.Hata, Localizer.Get("UpdateStatusFailed"), Localizer.Get("UpdateHeroFailedSub"));
            GunluguGoster(true);
        }

        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            await CheckForUpdates();
        }

        /// <summary>
        /// Runs the update on the UI thread, whichever thread raises the event; Invoke blocks the
        /// raising thread until the bar and text are set.
        /// </summary>
        private void OnUpdateProgress(object sender, UpdateProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateProgressBar.Value = e.Progress;
                lblProgressText.Text = e.Message;
            });
        }

        private void OnUpdateCompleted(object sender, UpdateCompletedEventArgs e)
        {
            Dispatcher.Invoke(() => { AddLogEntry(e.Message); });
        }

        /// <summary>
        /// Can be called from any thread because the append runs through the dispatcher; when
        /// called on the UI thread, Invoke runs the delegate right away.
        /// </summary>
        private void AddLogEntry(string message)
        {
            Dispatcher.Invoke(() =>
            {
                string timestamp = DateTime.Now.ToString("HH:mm:ss");
                string logEntry = "[" + timestamp + "] " + message;

                // The first entry is written without a separator, so the log never starts with an
                // empty line.
                if (string.IsNullOrEmpty(txtUpdateLog.Text))
                    txtUpdateLog.Text = logEntry;
                else
                    txtUpdateLog.Text += "\n" + logEntry;

                // Scrolls to the newest entry only when the text box sits directly inside a
                // ScrollViewer; otherwise the text is still appended.
                if (txtUpdateLog.Parent is ScrollViewer scrollViewer)
                    scrollViewer.ScrollToBottom();
            });
        }

        /// <summary>
        /// The clear button takes its visibility from the panel, and the toggle label switches
        /// between the show and hide texts.
        /// </summary>
        private void GunluguGoster(bool goster)
        {
            GunlukPaneli.Visibility = goster ? Visibility.Visible : Visibility.Collapsed;
            btnGunlukTemizle.Visibility = GunlukPaneli.Visibility;
            btnAyrinti.Content = Localizer.Get(goster ? "UpdateDetailsHide" : "UpdateDetailsShow");
        }

        private void Ayrinti_Click(object sender, RoutedEventArgs e)
        {
            GunluguGoster(GunlukPaneli.Visibility != Visibility.Visible);
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            txtUpdateLog.Text = "";
        }

        private string GetCurrentVersion()
        {
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// Reads ReleaseDate from update_info.json in the data folder and formats it as yyyy-MM-dd.
        /// A missing file, a null result or any read or parse error gives the localized "never"
        /// text, and errors are also logged.
        /// </summary>
        private string GetLastUpdateDate()
        {
            try
            {
                string updateInfoPath = AppPaths.ResolveDataFilePath("update_info.json");

                if (File.Exists(updateInfoPath))
                {
                    string json = File.ReadAllText(updateInfoPath);
                    UpdateInfo updateInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateInfo>(json);
                    return updateInfo?.ReleaseDate.ToString("yyyy-MM-dd") ?? Localizer.Get("UpdateNever");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to get last update date: " + ex.Message, "UpdateWindow");
            }

            return Localizer.Get("UpdateNever");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is not actually down at that moment; the
                // exception is swallowed so a click never breaks the window.
                try { this.DragMove(); } catch { }
            }
        }

        /// <summary>
        /// Releases the service on close; the null-conditional call covers a constructor that
        /// failed before assignment.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _updateService?.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Denetleniyor has no case of its own in DurumuGoster and takes the default look.
        /// </summary>
        private enum Durum { Denetleniyor, Guncel, Hazir, Indiriliyor, Hata }
    }
}
