/*
 * Binds a settings page of on/off toggles to two sources: stored user settings, and a background
 * service that holds the live USB, application-control and HIPS modes. On load, it first fills the
 * toggles from SettingsManager. It then queries the service off the UI thread, overwrites the
 * service-backed toggles with the reported modes, and mirrors the USB and app-control modes back
 * into settings. When the user flips a toggle, all toggle values are saved together, and then only
 * the flipped toggle's change is sent to the service or the BadUsbGuardService. If the service
 * rejects a change, the toggle is put back and a warning is shown. The shared _isUpdating flag
 * marks IsChecked changes made by code, so ToggleChanged ignores them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;
using SolleTec.Views;

namespace SolleTec.Controls
{
    public partial class AppControlPage : UserControl
    {
        /// <summary>
        /// Holds the settings as last loaded or as returned by SettingsManager.Update.
        /// </summary>
        private UserSettings _settings;
        /// <summary>
        /// True while code changes IsChecked itself. ToggleChanged returns at once while it is set,
        /// so filling or reverting toggles neither saves settings nor sends commands. Every writer
        /// sets it in a try and clears it in finally, so an exception cannot leave later user
        /// clicks ignored.
        /// </summary>
        private bool _isUpdating;

        public AppControlPage()
        {
            InitializeComponent();
            // Setup is deferred to Loaded, which can run each time the control enters a visual
            // tree, so settings are reread and modes re-queried on every load.
            this.Loaded += AppControlPage_Loaded;
        }

        private void AppControlPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Stored settings are applied first so the page shows values at once. The service
            // query may later overwrite the USB, app-control and HIPS toggles.
            LoadSettings();
            RefreshServiceModesInBackground();
        }

        private void LoadSettings()
        {
            try
            {
                _isUpdating = true;
                _settings = SettingsManager.Load();
                // Each toggle is null-checked before use, and a missing one is simply skipped.
                if (toggleUsbProtection != null)
                {
                    toggleUsbProtection.IsChecked = _settings.UsbProtection;
                }
                if (toggleUsbReadOnly != null)
                {
                    // Read-only and HIPS are not taken from stored settings here. Read-only starts
                    // unchecked and HIPS starts checked until the service reports its mode.
                    toggleUsbReadOnly.IsChecked = false;
                }
                if (toggleBadUsb != null)
                {
                    toggleBadUsb.IsChecked = _settings.BadUsbGuardEnabled;
                }
                if (toggleAppControlMode != null)
                {
                    toggleAppControlMode.IsChecked = _settings.AppControlEnabled;
                }
                if (toggleHips != null)
                {
                    toggleHips.IsChecked = true;
                }
                if (toggleOnlineProtection != null)
                {
                    toggleOnlineProtection.IsChecked = _settings.OnlineLinkProtection;
                }
                if (toggleAutoUpdate != null)
                {
                    toggleAutoUpdate.IsChecked = _settings.PhishingAutoUpdate;
                }
                if (toggleBlockSuspicious != null)
                {
                    toggleBlockSuspicious.IsChecked = _settings.PhishingBlockSuspicious;
                }
                if (toggleShowWarnings != null)
                {
                    toggleShowWarnings.IsChecked = _settings.PhishingShowWarnings;
                }
                if (toggleLogBlocked != null)
                {
                    toggleLogBlocked.IsChecked = _settings.PhishingLogBlocked;
                }
            }
            catch (Exception ex)
            {
                // A load failure is only logged. Toggles set before the exception keep their new
                // values, and the rest keep whatever state they had.
                LoggingService.LogError("Failed to load app control settings", "AppControl", ex);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void RefreshServiceModesInBackground()
        {
            // Runs on a thread-pool thread so the three service calls do not block the UI. The
            // queries run one after another, and none of them can be cancelled.
            Task.Run(async () =>
            {
                string usbMode = null;
                string appMode = null;
                string hipsMode = null;

                try
                {
                    // Each query has its own try, so one failing query leaves only its variable
                    // null and the other modes are still applied.
                    usbMode = await ServiceIstemci.UsbModeGetAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("USB_STATUS okunamadi: " + ex.Message, "AppControl");
                }

                try
                {
                    appMode = await ServiceIstemci.AppControlModeGetAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("APPCONTROL_STATUS okunamadi: " + ex.Message, "AppControl");
                }

                try
                {
                    hipsMode = await ServiceIstemci.HipsModeGetAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("HIPS_STATUS okunamadi: " + ex.Message, "AppControl");
                }

                // If the service answered none of the queries, there is nothing to show or mirror,
                // so the stored settings stay as loaded.
                if (usbMode == null && appMode == null && hipsMode == null)
                {
                    return;
                }

                // The toggles belong to the UI thread, so the update is queued on the control's
                // Dispatcher. BeginInvoke does not wait for it to run.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _isUpdating = true;
                        if (usbMode != null && toggleUsbProtection != null)
                        {
                            // Any mode other than "off" counts as on. For example, "monitor"
                            // checks protection but not read-only, while "read_only" checks both.
                            toggleUsbProtection.IsChecked = !string.Equals(usbMode, "off", StringComparison.OrdinalIgnoreCase);
                        }
                        if (usbMode != null && toggleUsbReadOnly != null)
                        {
                            toggleUsbReadOnly.IsChecked = string.Equals(usbMode, "read_only", StringComparison.OrdinalIgnoreCase);
                        }
                        if (appMode != null && toggleAppControlMode != null)
                        {
                            toggleAppControlMode.IsChecked = !string.Equals(appMode, "off", StringComparison.OrdinalIgnoreCase);
                        }
                        if (hipsMode != null && toggleHips != null)
                        {
                            toggleHips.IsChecked = !string.Equals(hipsMode, "off", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("Servis modlari arayuze yansitilamadi", "AppControl", ex);
                    }
                    finally
                    {
                        _isUpdating = false;
                    }

                    try
                    {
                        // Only the USB and app-control modes are mirrored into settings; the HIPS
                        // mode and the read-only state are shown but not stored. This sets no
                        // toggle, so it cannot trigger ToggleChanged even though _isUpdating is
                        // already cleared.
                        SettingsManager.Update(s =>
                        {
                            if (usbMode != null)
                            {
                                s.UsbProtection = !string.Equals(usbMode, "off", StringComparison.OrdinalIgnoreCase);
                            }
                            if (appMode != null)
                            {
                                s.AppControlEnabled = !string.Equals(appMode, "off", StringComparison.OrdinalIgnoreCase);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("Mod aynasi kaydedilemedi", "AppControl", ex);
                    }
                }));
            });
        }

        /// <summary>
        /// Shared handler for the toggles. All toggle values are written in one Update, and then
        /// only the toggle in sender is pushed to the service or guard. A failed save shows a
        /// warning and stops before anything is applied.
        /// </summary>
        private void ToggleChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            try
            {
                _settings = SettingsManager.Update(s =>
                {
                    // A missing toggle, or an indeterminate (null) IsChecked, keeps the stored
                    // value instead of overwriting it.
                    s.UsbProtection = toggleUsbProtection?.IsChecked ?? s.UsbProtection;
                    s.AppControlEnabled = toggleAppControlMode?.IsChecked ?? s.AppControlEnabled;
                    s.BadUsbGuardEnabled = toggleBadUsb?.IsChecked ?? s.BadUsbGuardEnabled;
                    s.OnlineLinkProtection = toggleOnlineProtection?.IsChecked ?? s.OnlineLinkProtection;
                    s.PhishingAutoUpdate = toggleAutoUpdate?.IsChecked ?? s.PhishingAutoUpdate;
                    s.PhishingBlockSuspicious = toggleBlockSuspicious?.IsChecked ?? s.PhishingBlockSuspicious;
                    s.PhishingShowWarnings = toggleShowWarnings?.IsChecked ?? s.PhishingShowWarnings;
                    s.PhishingLogBlocked = toggleLogBlocked?.IsChecked ?? s.PhishingLogBlocked;
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save app control settings", "AppControl", ex);
                MessageBoxService.ShowWarning(
                    Localizer.Format("SettingsSaveFailedMessage", ex.Message),
                    Localizer.Get("SettingsErrorTitle"));
                return;
            }

            if (sender == toggleUsbProtection || sender == toggleUsbReadOnly)
            {
                // USB stays enabled if either toggle is checked. Whether the mode becomes
                // read-only or monitor is decided in ApplyModeAsync from the read-only toggle.
                bool protectionOn = toggleUsbProtection?.IsChecked == true;
                bool enable = protectionOn || toggleUsbReadOnly?.IsChecked == true;
                // The returned task is not awaited, so the handler returns while the service call
                // is still running. Success and failure are handled inside ApplyModeAsync.
                ApplyModeAsync(true, enable);
                return;
            }

            if (sender == toggleAppControlMode)
            {
                ApplyModeAsync(false, toggleAppControlMode.IsChecked == true);
                return;
            }

            if (sender == toggleHips)
            {
                ApplyHipsAsync(toggleHips.IsChecked == true);
                return;
            }

            if (sender == toggleBadUsb)
            {
                try
                {
                    if (toggleBadUsb.IsChecked == true)
                    {
                        // The BadUSB guard is started or stopped in-process with this Dispatcher
                        // rather than through the service. Errors are logged without reverting the
                        // toggle.
                        BadUsbGuardService.Start(this.Dispatcher);
                    }
                    else
                    {
                        BadUsbGuardService.Stop();
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("BadUSB toggle uygulanamadi", "AppControl", ex);
                }
            }
        }

        /// <summary>
        /// Chooses a target mode, sets it on the service, and reads the mode back to confirm it. On
        /// failure, the toggle and its stored setting are put back to !enable and a warning is
        /// shown.
        /// </summary>
        private async Task ApplyModeAsync(bool isUsb, bool enable)
        {
            string hedefMod;
            if (isUsb)
            {
                // Read-only takes precedence: a checked read-only toggle gives "read_only",
                // otherwise enable gives "monitor", otherwise "off". App control has only
                // "enforce" and "off".
                if (toggleUsbReadOnly?.IsChecked == true)
                {
                    hedefMod = "read_only";
                }
                else if (enable)
                {
                    hedefMod = "monitor";
                }
                else
                {
                    hedefMod = "off";
                }
            }
            else
            {
                hedefMod = enable ? "enforce" : "off";
            }

            bool applied;
            try
            {
                // The set-and-verify work runs on the thread pool. ConfigureAwait(true) brings the
                // rest of the method back to the UI context, where toggles and message boxes are
                // touched.
                applied = await Task.Run(async () =>
                {
                    bool setOk;
                    if (isUsb)
                    {
                        setOk = await ServiceIstemci.UsbSetModeAsync(hedefMod, CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        setOk = await ServiceIstemci.AppControlSetModeAsync(hedefMod, CancellationToken.None).ConfigureAwait(false);
                    }
                    if (!setOk)
                    {
                        return false;
                    }

                    string currentMode;
                    if (isUsb)
                    {
                        currentMode = await ServiceIstemci.UsbModeGetAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        currentMode = await ServiceIstemci.AppControlModeGetAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    // A null read-back means the mode could not be confirmed, and it is treated as
                    // failure.
                    if (currentMode == null)
                    {
                        return false;
                    }
                    if (string.Equals(currentMode, hedefMod, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    // A USB request for "read_only" also counts as applied when the service
                    // reports "block_new". Any other mismatch is a failure.
                    return isUsb
                        && string.Equals(hedefMod, "read_only", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(currentMode, "block_new", StringComparison.OrdinalIgnoreCase);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LoggingService.LogError((isUsb ? "USB_SET_MODE" : "APPCONTROL_SET_MODE") + " uygulanamadi", "AppControl", ex);
                applied = false;
            }

            // On success, the toggle and the saved settings already match the request, so only the
            // user action is logged.
            if (applied)
            {
                LoggingService.LogUserAction((isUsb ? "USB" : "AppControl") + " modu serviste uygulandi: " + hedefMod, "AppControl", "UserAction");
                return;
            }

            try
            {
                _isUpdating = true;
                if (isUsb && toggleUsbProtection != null)
                {
                    // For USB, only the protection toggle is put back; the read-only toggle keeps
                    // its current state.
                    toggleUsbProtection.IsChecked = !enable;
                }
                else if (!isUsb && toggleAppControlMode != null)
                {
                    toggleAppControlMode.IsChecked = !enable;
                }
            }
            finally
            {
                _isUpdating = false;
            }

            // The stored value is rolled back too, so settings match the reverted toggle rather
            // than the earlier Update made in ToggleChanged.
            _settings = SettingsManager.Update(s =>
            {
                if (isUsb)
                {
                    s.UsbProtection = !enable;
                    return;
                }
                s.AppControlEnabled = !enable;
            });
            MessageBoxService.ShowWarning(Localizer.Get("AppControlIpcApplyFailed"), Localizer.Get("SettingsErrorTitle"));
        }

        /// <summary>
        /// HIPS on maps to "audit" mode. Unlike ApplyModeAsync, this method trusts the set result
        /// without reading the mode back. A failure reverts only the toggle, because HIPS has no
        /// stored setting in this class.
        /// </summary>
        private async Task ApplyHipsAsync(bool enable)
        {
            string mode = enable ? "audit" : "off";
            bool ok = false;
            try
            {
                // Resuming on the UI context lets the failure path below change toggleHips and
                // show a message box directly.
                ok = await ServiceIstemci.HipsSetModeAsync(mode, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("HIPS_SET_MODE uygulanamadi", "AppControl", ex);
                ok = false;
            }

            if (ok)
            {
                return;
            }

            try
            {
                _isUpdating = true;
                if (toggleHips != null)
                {
                    toggleHips.IsChecked = !enable;
                }
            }
            finally
            {
                _isUpdating = false;
            }
            MessageBoxService.ShowWarning(Localizer.Get("AppControlIpcApplyFailed"), Localizer.Get("SettingsErrorTitle"));
        }

        /// <summary>
        /// This is async void because it is an event handler, and its own try/catch keeps
        /// exceptions from escaping to the Dispatcher. A false result shows the failure text as
        /// info, while an exception shows it as an error with the exception message appended.
        /// </summary>
        private async void AppControlSeed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool ok = await ServiceIstemci.AppControlSeedAsync(CancellationToken.None).ConfigureAwait(true);
                MessageBoxService.ShowInfo(
                    Localizer.Get(ok ? "AppControlSeedOk" : "AppControlSeedFailed"),
                    Localizer.Get("AppControlSeedButton"));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("APPCONTROL_SEED basarisiz", "AppControl", ex);
                MessageBoxService.ShowError(
                    Localizer.Get("AppControlSeedFailed") + " " + ex.Message,
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private void OpenPolicy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog is owned by the window hosting this page and centred over it, and
                // ShowDialog blocks here until it closes. The action is logged before the dialog
                // is shown, so it is recorded even if showing the dialog throws.
                var window = new PhishingSettingsWindow();
                window.Owner = Window.GetWindow(this);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                LoggingService.LogUserAction("Opened phishing policy settings", "AppControl", "UserAction");
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open policy settings", "AppControl", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyPhishingSettingsOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }
    }
}
