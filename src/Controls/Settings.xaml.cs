/*
 * Binds a settings panel to the stored UserSettings. On Loaded it reads settings with
 * SettingsManager.Load and copies them into checkboxes, radio buttons, sliders and the language
 * combo box while _isUpdating is set, then attaches the change handlers once. Checkbox and radio
 * changes save at once through SaveCurrentSettings, while slider moves restart a 400 ms
 * DispatcherTimer, so a drag produces one save after it settles. Each save validates a freshly
 * loaded copy with the UI values applied, writes through SettingsManager.Update, shares the result
 * with SgbThreatIntelService and clears the scan settings cache. Some handlers then push the
 * change to a running component such as the real-time monitor, notifications, theme or startup
 * registration.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SolleTec.Base;
using SolleTec.Services;
namespace SolleTec.Controls
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : UserControl
    {
        /// <summary>
        /// Holds the settings last loaded or saved. It is null until Loaded runs, and while it is
        /// null SaveCurrentSettings, QueueSettingsSave and the language handler do nothing.
        /// </summary>
        private UserSettings currentSettings;
        /// <summary>TextChanged / ValueChanged zincirleme kaydi onler.</summary>
        private bool _isUpdating;
        /// <summary>Event handler'lar yalnizca bir kez eklenir (Loaded birden fazla tetiklenebilir).</summary>
        private bool _handlersAttached;

        /// <summary>
        /// The shared real-time monitor singleton, read once for the type. The real-time toggle
        /// starts and stops it and reads IsEnabled to confirm the result.
        /// </summary>
        private static RealTimeMonitor monitorInstance = RealTimeMonitor.Instance;

        /// <summary>
        /// Debounces saves from the sliders. Each slider change restarts it and only its Tick
        /// saves, so dragging a slider from 10 to 50 produces one save 400 ms after the last move.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _settingsSaveDebounceTimer;

        public Settings()
        {
            // Must run first so the named controls exist before the timer or any handler can reach
            // them.
            InitializeComponent();

            _settingsSaveDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _settingsSaveDebounceTimer.Tick += SettingsSaveDebounceTimer_Tick;

            Loaded += Settings_Loaded;
            Unloaded += Settings_Unloaded;
        }

        /// <summary>
        /// Reloads settings from storage every time the control is loaded and pushes them into the
        /// controls. _isUpdating stays true for the whole copy, so Checked, ValueChanged and
        /// SelectionChanged events raised by these assignments return early instead of saving
        /// half-filled state. This includes events reaching handlers that were attached on an
        /// earlier load.
        /// </summary>
        private void Settings_Loaded(object sender, RoutedEventArgs e)
        {
            LoggingService.LogInfo("Settings page loaded", "Settings");
            currentSettings = SettingsManager.Load();
            
            _isUpdating = true;
            chkNotificationMode.IsChecked = currentSettings.NotificationMode;
            chkRunAntivirusAtStartup.IsChecked = currentSettings.RunAtStartup;
            chkAntivirusUpdate.IsChecked = currentSettings.AntivirusUpdate;
            chkGameMode.IsChecked = currentSettings.GameMode;
            // The telemetry box is filled through SiemTelemetriAyari.Acik, while saving stores its
            // inverse in SiemTelemetriKapali.
            chkSiemTelemetri.IsChecked = SiemTelemetriAyari.Acik(currentSettings);
            chkUseProxySettings.IsChecked = currentSettings.UseProxy;
            chkSilentMode.IsChecked = currentSettings.SilentMode;
            chkDarkMode.IsChecked = currentSettings.DarkMode;
            chkRealTimeProtection.IsChecked = currentSettings.RealTimeProtection;
            chkFidyeAcilOverlay.IsChecked = currentSettings.FidyeAcilOverlay;
            chkFixTreatsAutomatically.IsChecked = currentSettings.FixThreatsAutomatically;
            chkNotifyMeToFixThreats.IsChecked = currentSettings.NotifyMeToFixThreats;
            // Load scan settings
            rdbScanExecutableFilesOnly.IsChecked = (currentSettings.ScanFileType == "Executable");
            // If ScanFileType is neither "Executable" nor "Document", for example "All", both
            // radio buttons stay unchecked, and ApplyUiFieldsTo maps that state back to "All".
            rdbScanDocumentFilesOnly.IsChecked = (currentSettings.ScanFileType == "Document");
            chkSkipLargeFilesEnabled.IsChecked = currentSettings.SkipLargeFilesEnabled;

            // Assigned without a clamp here; a WPF Slider coerces Value into its own
            // Minimum..Maximum range.
            SkipSlider.Value = currentSettings.SkipFileSizeMB;
            // Clamped to 1..20 before display, so a stored 0 shows as 1 and a stored 35 as 20. The
            // clamped value is what the next save writes back.
            DepthSlider.Value = Math.Max(1, Math.Min(20, currentSettings.RecursionDepth));
            ProtectionSlider.Value = currentSettings.ProtectionLevel;

            chkQuarantineOnRemove.IsChecked = currentSettings.QuarantineOnRemove;
            chkSgbThreatIntelEnabled.IsChecked = currentSettings.SgbThreatIntelEnabled;
            chkSgbAutoUpdate.IsChecked = currentSettings.SgbAutoUpdateEnabled;
            chkSgbDomainProtection.IsChecked = currentSettings.SgbDomainProtectionEnabled;
            chkSgbUrlProtection.IsChecked = currentSettings.SgbUrlProtectionEnabled;
            chkSgbIpProtection.IsChecked = currentSettings.SgbIpProtectionEnabled;
            chkSgbBrowserTrafficProtection.IsChecked = currentSettings.SgbBrowserTrafficProtectionEnabled;
            // Clamped to 1..3 minutes, the same range applied on save, so a stored 5 displays as 3
            // and is later saved as 3.
            SgbUpdateIntervalSlider.Value = Math.Max(1, Math.Min(3, currentSettings.SgbUpdateIntervalMinutes));
            
            // The stored language is normalized and then matched against item Tags without regard
            // to case. If no item matches, the selection is left as it was.
            string languageTag = LanguageManager.NormalizeCultureCode(currentSettings.SelectedLanguage);
            foreach (ComboBoxItem item in LanguageComboBox.Items)
            {
                if (string.Equals(item.Tag?.ToString(), languageTag, StringComparison.OrdinalIgnoreCase))
                {
                    LanguageComboBox.SelectedItem = item;
                    break;
                }
            }
            
            // Add event handlers after initial setup
            AddEventHandlers();
            // Set explicitly here because on the first load the Checked assignment above runs
            // before the toggle handler is attached.
            UpdateSkipSizeVisibility();
            // Cleared last, so only changes made after the copy can trigger saves.
            _isUpdating = false;
        }

        /// <summary>
        /// Cancels any pending debounced save and saves immediately instead, so a slider change
        /// made less than 400 ms before the control leaves the tree is still written. The timer is
        /// stopped first so its Tick cannot save again afterwards.
        /// </summary>
        private void Settings_Unloaded(object sender, RoutedEventArgs e)
        {
            _settingsSaveDebounceTimer.Stop();
            SaveCurrentSettings();
        }

        /// <summary>
        /// Subscribes the control events after the initial copy, so the first load's assignments
        /// never reach them. _handlersAttached keeps repeated Loaded events from adding duplicate
        /// subscriptions, which would make each click run its handler several times.
        /// </summary>
        private void AddEventHandlers()
        {
            if (_handlersAttached)
                return;

            chkAntivirusUpdate.Checked += OnToggleChanged;
            chkAntivirusUpdate.Unchecked += OnToggleChanged;
            
            chkGameMode.Checked += OnToggleChanged;
            chkGameMode.Unchecked += OnToggleChanged;

            // Telemetry has its own handler because, besides saving, it applies the new state
            // through SiemTelemetriAyari.UygulaGercek.
            chkSiemTelemetri.Checked += OnSiemTelemetriChanged;
            chkSiemTelemetri.Unchecked += OnSiemTelemetriChanged;
            
            chkUseProxySettings.Checked += OnToggleChanged;
            chkUseProxySettings.Unchecked += OnToggleChanged;
            
            chkSilentMode.Checked += OnSilentModeChanged;
            chkSilentMode.Unchecked += OnSilentModeChanged;
            
            chkDarkMode.Checked += OnThemeModeChanged;
            chkDarkMode.Unchecked += OnThemeModeChanged;
            
            chkRealTimeProtection.Checked += OnRealTimeProtectionChanged;
            chkRealTimeProtection.Unchecked += OnRealTimeProtectionChanged;

            chkFidyeAcilOverlay.Checked += OnToggleChanged;
            chkFidyeAcilOverlay.Unchecked += OnToggleChanged;
            
            chkNotificationMode.Checked += OnNotificationModeChanged;
            chkNotificationMode.Unchecked += OnNotificationModeChanged;
            
            chkRunAntivirusAtStartup.Checked += OnRunAtStartupChanged;
            chkRunAntivirusAtStartup.Unchecked += OnRunAtStartupChanged;
            
            chkFixTreatsAutomatically.Checked += OnToggleChanged;
            chkFixTreatsAutomatically.Unchecked += OnToggleChanged;
            
            chkNotifyMeToFixThreats.Checked += OnToggleChanged;
            chkNotifyMeToFixThreats.Unchecked += OnToggleChanged;

            // Only Checked is wired for these two radio buttons, so a save happens when one of
            // them becomes selected.
            rdbScanExecutableFilesOnly.Checked += OnRadioButtonChanged;
            rdbScanDocumentFilesOnly.Checked += OnRadioButtonChanged;

            // The three scan sliders queue a debounced save instead of saving on every
            // ValueChanged during a drag.
            SkipSlider.ValueChanged += OnSliderChanged;
            DepthSlider.ValueChanged += OnSliderChanged;
            ProtectionSlider.ValueChanged += OnSliderChanged;

            chkSkipLargeFilesEnabled.Checked += OnSkipSizeToggleChanged;
            chkSkipLargeFilesEnabled.Unchecked += OnSkipSizeToggleChanged;

            chkQuarantineOnRemove.Checked += OnToggleChanged;
            chkQuarantineOnRemove.Unchecked += OnToggleChanged;
            // All six SGB checkboxes share one handler that saves and then refreshes
            // SgbThreatIntelService; the interval slider has a debounced variant.
            chkSgbThreatIntelEnabled.Checked += OnSgbThreatIntelChanged;
            chkSgbThreatIntelEnabled.Unchecked += OnSgbThreatIntelChanged;
            chkSgbAutoUpdate.Checked += OnSgbThreatIntelChanged;
            chkSgbAutoUpdate.Unchecked += OnSgbThreatIntelChanged;
            chkSgbDomainProtection.Checked += OnSgbThreatIntelChanged;
            chkSgbDomainProtection.Unchecked += OnSgbThreatIntelChanged;
            chkSgbUrlProtection.Checked += OnSgbThreatIntelChanged;
            chkSgbUrlProtection.Unchecked += OnSgbThreatIntelChanged;
            chkSgbIpProtection.Checked += OnSgbThreatIntelChanged;
            chkSgbIpProtection.Unchecked += OnSgbThreatIntelChanged;
            chkSgbBrowserTrafficProtection.Checked += OnSgbThreatIntelChanged;
            chkSgbBrowserTrafficProtection.Unchecked += OnSgbThreatIntelChanged;
            SgbUpdateIntervalSlider.ValueChanged += OnSgbThreatIntelIntervalChanged;
            
            _handlersAttached = true;
        }

        /// <summary>
        /// Saves first through OnToggleChanged and then applies the new state. A failure to apply
        /// is only logged as a warning and is not shown to the user.
        /// </summary>
        private void OnSiemTelemetriChanged(object sender, RoutedEventArgs e)
        {
            OnToggleChanged(sender, e);
            try
            {
                SiemTelemetriAyari.UygulaGercek(chkSiemTelemetri.IsChecked == true);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning($"SIEM telemetri ayari uygulanamadi: {ex.Message}", "Settings");
            }
        }

        /// <summary>
        /// Shared handler for toggles whose only effect is persistence. It relies on
        /// SaveCurrentSettings to ignore events raised while _isUpdating is set, and it turns save
        /// exceptions into a warning box so they do not escape the event.
        /// </summary>
        private void OnToggleChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCurrentSettings();
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Saves the new toggle state, then starts or stops the monitor and checks IsEnabled to
        /// confirm it. If the monitor did not reach the requested state, the checkbox and the
        /// stored value are set back while _isUpdating is set, so the reverting assignment does not
        /// re-enter this handler, and a warning is shown. Example: the box is checked, Start leaves
        /// IsEnabled false, so the box is unchecked and RealTimeProtection is saved as false.
        /// </summary>
        private void OnRealTimeProtectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returning early keeps reverts and Loaded assignments from starting or stopping
                // the monitor.
                if (_isUpdating) return;
                
                SaveCurrentSettings();
                
                if (chkRealTimeProtection.IsChecked == true)
                {
                    // Apply the watch paths from the new settings before starting.
                    ProtectionConfigService.ApplyRealtimeWatchPaths(currentSettings);
                    monitorInstance.Start();
                    if (!monitorInstance.IsEnabled())
                    {
                        // Revert if start failed
                        _isUpdating = true;
                        chkRealTimeProtection.IsChecked = false;
                        currentSettings.RealTimeProtection = false;
                        // Saved directly with SettingsManager.Save because SaveCurrentSettings
                        // would return at once while _isUpdating is true.
                        SettingsManager.Save(currentSettings);
                        _isUpdating = false;
                        MessageBoxService.ShowWarning(
                            Localization.Localizer.Format("RealtimeProtectionUpdateFailedMessage", Localization.Localizer.Get("ProtectionServiceStartFailedMessage")),
                            Localization.Localizer.Get("ProtectionErrorTitle"));
                    }
                }
                else
                {
                    monitorInstance.Stop();
                    if (monitorInstance.IsEnabled())
                    {
                        // Revert if stop failed
                        _isUpdating = true;
                        chkRealTimeProtection.IsChecked = true;
                        currentSettings.RealTimeProtection = true;
                        SettingsManager.Save(currentSettings);
                        _isUpdating = false;
                        MessageBoxService.ShowWarning(
                            Localization.Localizer.Format("RealtimeProtectionUpdateFailedMessage", Localization.Localizer.Get("ProtectionServiceStartFailedMessage")),
                            Localization.Localizer.Get("ProtectionErrorTitle"));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("RealtimeProtectionUpdateFailedMessage", ex.Message), Localization.Localizer.Get("ProtectionErrorTitle"));
            }
        }

        /// <summary>
        /// Persists the change and then pushes the mode to NotificationService; if saving throws,
        /// the service call is skipped. On a reload after handlers exist, the Loaded copy also
        /// reaches this handler: the save is skipped, but the service still receives the loaded
        /// value.
        /// </summary>
        private void OnNotificationModeChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCurrentSettings();
                NotificationService.Instance.SetNotificationMode(chkNotificationMode.IsChecked == true);
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("NotificationModeUpdateFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Same pattern as notification mode. A validation failure inside SaveCurrentSettings does
        /// not throw, so the service is still updated with the checkbox state even when nothing was
        /// written.
        /// </summary>
        private void OnSilentModeChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCurrentSettings();
                NotificationService.Instance.SetSilentMode(chkSilentMode.IsChecked == true);
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SilentModeUpdateFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Saves, then applies the light or dark theme from the checkbox, so the new theme appears
        /// without a restart.
        /// </summary>
        private void OnThemeModeChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCurrentSettings();
                ThemeManager.ApplyTheme(chkDarkMode.IsChecked == true);
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Saves, then passes the checkbox state to StartupSettingsService.ApplyRunAtStartup;
        /// exceptions from either step show a startup-specific warning.
        /// </summary>
        private void OnRunAtStartupChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCurrentSettings();
                StartupSettingsService.ApplyRunAtStartup(chkRunAntivirusAtStartup.IsChecked == true);
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("StartupSettingUpdateFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Saves the scan file type chosen by the radio buttons; ApplyUiFieldsTo decides the stored
        /// string.
        /// </summary>
        private void OnRadioButtonChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCurrentSettings();
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Handles all three scan sliders. The actual save runs later in the timer Tick, so save
        /// errors are reported there, not here.
        /// </summary>
        private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                QueueSettingsSave();
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// After saving, shares the settings with SgbThreatIntelService and starts UpdateAsync
        /// without awaiting it. It then sends the SGB_RELOAD JSON command through
        /// KorumaServisiIstemci on a pool thread, discarding any error so the UI thread never waits
        /// on that call. The try block covers only the work that runs synchronously.
        /// </summary>
        private void OnSgbThreatIntelChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isUpdating) return;
                SaveCurrentSettings();
                SgbThreatIntelService.Instance.WriteSharedSettings(currentSettings);
                SgbThreatIntelService.Instance.UpdateAsync(currentSettings, false);
                Task.Run(() => {
                    try { KorumaServisiIstemci.GonderJson("{\"komut\":\"SGB_RELOAD\"}"); } catch { }
                });
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Queues the debounced save but writes the shared settings at once from currentSettings,
        /// which still holds the previous interval. The Tick's SaveCurrentSettings then writes the
        /// shared settings again with the new value.
        /// </summary>
        private void OnSgbThreatIntelIntervalChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_isUpdating) return;
                QueueSettingsSave();
                SgbThreatIntelService.Instance.WriteSharedSettings(currentSettings ?? SettingsManager.Load());
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Restarts the 400 ms countdown; Stop followed by Start resets the elapsed time, so a
        /// steady stream of changes keeps postponing the save until 400 ms pass without one.
        /// Returns early while Loaded is copying values or before any settings exist.
        /// </summary>
        private void QueueSettingsSave()
        {
            if (_isUpdating || currentSettings == null) return;
            _settingsSaveDebounceTimer.Stop();
            _settingsSaveDebounceTimer.Start();
        }

        /// <summary>
        /// Stops the timer first so it fires once per burst of changes instead of every 400 ms.
        /// </summary>
        private void SettingsSaveDebounceTimer_Tick(object sender, EventArgs e)
        {
            _settingsSaveDebounceTimer.Stop();
            try
            {
                SaveCurrentSettings();
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Copies every UI-owned field from the controls into s and leaves any other field
        /// untouched. It is used both on a preview copy for validation and as the mutation passed
        /// to SettingsManager.Update. Checkbox states are compared with == true, so an
        /// indeterminate (null) state counts as false.
        /// </summary>
        private void ApplyUiFieldsTo(UserSettings s)
        {
            s.NotificationMode = chkNotificationMode.IsChecked == true;
            s.RunAtStartup = chkRunAntivirusAtStartup.IsChecked == true;
            s.AntivirusUpdate = chkAntivirusUpdate.IsChecked == true;
            s.GameMode = chkGameMode.IsChecked == true;
            // Stored inverted: a checked box sets SiemTelemetriKapali to false.
            s.SiemTelemetriKapali = chkSiemTelemetri.IsChecked != true;
            s.UseProxy = chkUseProxySettings.IsChecked == true;
            s.SilentMode = chkSilentMode.IsChecked == true;
            s.DarkMode = chkDarkMode.IsChecked == true;
            s.RealTimeProtection = chkRealTimeProtection.IsChecked == true;
            s.FidyeAcilOverlay = chkFidyeAcilOverlay.IsChecked == true;
            s.FixThreatsAutomatically = chkFixTreatsAutomatically.IsChecked == true;
            s.NotifyMeToFixThreats = chkNotifyMeToFixThreats.IsChecked == true;
            if (rdbScanExecutableFilesOnly.IsChecked == true)
                s.ScanFileType = "Executable";
            else if (rdbScanDocumentFilesOnly.IsChecked == true)
                s.ScanFileType = "Document";
            else
                s.ScanFileType = "All";
            s.SkipLargeFilesEnabled = chkSkipLargeFilesEnabled.IsChecked == true;
            // The (int) cast drops the fraction, so a slider at 12.7 stores 12.
            s.SkipFileSizeMB = (int)SkipSlider.Value;
            s.RecursionDepth = (int)DepthSlider.Value;
            s.ProtectionLevel = (int)ProtectionSlider.Value;
            s.QuarantineOnRemove = chkQuarantineOnRemove.IsChecked == true;
            s.SgbThreatIntelEnabled = chkSgbThreatIntelEnabled.IsChecked == true;
            s.SgbAutoUpdateEnabled = chkSgbAutoUpdate.IsChecked == true;
            s.SgbDomainProtectionEnabled = chkSgbDomainProtection.IsChecked == true;
            s.SgbUrlProtectionEnabled = chkSgbUrlProtection.IsChecked == true;
            s.SgbIpProtectionEnabled = chkSgbIpProtection.IsChecked == true;
            s.SgbBrowserTrafficProtectionEnabled = chkSgbBrowserTrafficProtection.IsChecked == true;
            // Rounded before clamping, unlike the casts above: 2.6 becomes 3, and any value
            // outside 1..3 is pinned to the nearer end.
            s.SgbUpdateIntervalMinutes = Math.Max(1, Math.Min(3, (int)Math.Round(SgbUpdateIntervalSlider.Value)));
            // With no selection the stored language is kept; a selected item without a Tag falls
            // back to "en".
            if (LanguageComboBox.SelectedItem is ComboBoxItem languageItem)
                s.SelectedLanguage = languageItem.Tag?.ToString() ?? "en";
        }

        /// <summary>
        /// Validates on a throwaway copy first: it loads the stored settings, applies the UI fields
        /// and runs ValidateScanSettings, so an invalid combination is reported and logged and
        /// nothing is written. Only after that does it write through SettingsManager.Update,
        /// publish the result to SgbThreatIntelService and invalidate the scan settings cache. It
        /// does nothing before Loaded has set currentSettings or while _isUpdating is set.
        /// </summary>
        private void SaveCurrentSettings()
        {
            if (currentSettings == null || _isUpdating) return;

            var scanPreview = SettingsManager.Load();
            ApplyUiFieldsTo(scanPreview);
            var validation = ValidationService.ValidateScanSettings(scanPreview);
            if (!validation.IsValid)
            {
                MessageBoxService.ShowWarning(validation.ErrorMessage, Localization.Localizer.Get("InvalidSettingsTitle"));
                LoggingService.LogWarning($"Settings validation failed: {validation.ErrorMessage}", "Settings");
                return;
            }

            LoggingService.LogUserAction("Settings changed", "Settings");

            // Atomik kayit: yalniz UI'in sorumlu oldugu alanlar yansitilir.
            currentSettings = SettingsManager.Update(ApplyUiFieldsTo);
            SgbThreatIntelService.Instance.WriteSharedSettings(currentSettings);

            // Tarama on-onbelleklerini yeni ayarla yenile.
            ScanSettingsHelper.InvalidateCache();
        }

        /// <summary>
        /// Applies a newly chosen language and stores it with SettingsManager.Save, which skips the
        /// validation step of SaveCurrentSettings. It compares the normalized tag with the current
        /// UI culture's two-letter name and does nothing when they are equal, so choosing the
        /// language already in effect neither reapplies nor saves it.
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating)
                return;
            if (currentSettings == null)
                return;
            // IsLoaded keeps selection changes raised while the control is out of the tree from
            // applying a language.
            if (IsLoaded && LanguageComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                var selectedTag = LanguageManager.NormalizeCultureCode(selectedItem.Tag?.ToString());
                // Sadece dil gerçekten değiştiyse işlem yap
                var currentTag = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                if (string.Equals(selectedTag, currentTag, StringComparison.OrdinalIgnoreCase))
                    return;
                
                LanguageManager.ApplyLanguage(selectedTag);
                // Update settings
                currentSettings.SelectedLanguage = selectedTag;
                SettingsManager.Save(currentSettings);
            }
        }

        /// <summary>
        /// Opens the update window modally, centred over the window that hosts this control.
        /// ShowDialog blocks interaction with that owner until the update window closes, and any
        /// failure to create or show it is logged and reported as an error.
        /// </summary>
        private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var updateWindow = new Views.UpdateWindow();
                updateWindow.Owner = Window.GetWindow(this);
                updateWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                LoggingService.LogUserAction("Opened update window from Settings", "Settings");
                updateWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open update window", "Settings", ex);
                MessageBoxService.ShowError(Localization.Localizer.Format("UpdateWindowOpenFailedMessage", ex.Message), Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Updates the size row's visibility before saving, so the row follows the checkbox even
        /// when the save is skipped or fails validation.
        /// </summary>
        private void OnSkipSizeToggleChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateSkipSizeVisibility();
                SaveCurrentSettings();
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowWarning(Localization.Localizer.Format("SettingsSaveFailedMessage", ex.Message), Localization.Localizer.Get("SettingsErrorTitle"));
            }
        }

        /// <summary>
        /// Shows the size row only while skipping large files is enabled. The null check covers
        /// calls made before the named row exists.
        /// </summary>
        private void UpdateSkipSizeVisibility()
        {
            if (SkipSizeRow == null)
                return;

            bool isEnabled = chkSkipLargeFilesEnabled.IsChecked == true;
            SkipSizeRow.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
