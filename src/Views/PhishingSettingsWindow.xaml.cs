/*
 * Runs a settings window for phishing protection that shows database statistics from
 * PhishingProtectionService, edits four user flags stored through SettingsManager, and adds or
 * removes single domains. LoadSettings fills the labels and check boxes on load and again after
 * every successful add, remove or save, so the shown domain count follows each change. The two
 * domain text boxes show localized placeholder text when empty, and the add and remove handlers
 * treat that text as empty input. Each action logs its outcome and reports failures in a message
 * box instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// Settings window for Phishing Protection functionality
    /// </summary>
    public partial class PhishingSettingsWindow : Window
    {
        /// <summary>
        /// Resolved from resources on each access, so the comparisons in the focus and click
        /// handlers use the current UI culture's text.
        /// </summary>
        private string AddDomainPlaceholder => Localizer.Get("PhishingSettingsAddDomainPlaceholder");
        private string RemoveDomainPlaceholder => Localizer.Get("PhishingSettingsRemoveDomainPlaceholder");

        public PhishingSettingsWindow()
        {
            InitializeComponent();
            Loaded += PhishingSettingsWindow_Loaded;
            StateChanged += PhishingSettingsWindow_StateChanged;
        }

        private void PhishingSettingsWindow_StateChanged(object sender, EventArgs e)
        {
        }

        private void PhishingSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded so the named controls exist before LoadSettings reads and fills them.
            LoadSettings();
        }

        /// <summary>
        /// Load current settings and statistics
        /// </summary>
        private void LoadSettings()
        {
            // A failure from the service or the settings load stops filling at that point and is
            // reported as a warning; controls already filled keep their new values.
            try
            {
                // Load statistics
                var stats = PhishingProtectionService.Instance.GetStatistics();
                // The null checks let this run even when a named control is absent from the loaded
                // XAML.
                if (lblKnownDomains != null)
                {
                    // "N0" groups thousands with no decimals, e.g. 12345 shows as "12,345" under
                    // an English culture.
                    lblKnownDomains.Text = stats.KnownPhishingDomains.ToString("N0");
                }

                if (lblLastUpdated != null)
                {
                    lblLastUpdated.Text = stats.LastDatabaseUpdate.ToString("yyyy-MM-dd HH:mm");
                }

                if (lblDatabaseVersion != null)
                {
                    // A null version is shown as "1.0.0".
                    lblDatabaseVersion.Text = stats.DatabaseVersion ?? "1.0.0";
                }

                // Load settings from user configuration
                var userSettings = SettingsManager.Load();

                if (chkAutoUpdate != null)
                {
                    chkAutoUpdate.IsChecked = userSettings.PhishingAutoUpdate;
                }

                if (chkBlockSuspicious != null)
                {
                    chkBlockSuspicious.IsChecked = userSettings.PhishingBlockSuspicious;
                }

                if (chkShowWarnings != null)
                {
                    chkShowWarnings.IsChecked = userSettings.PhishingShowWarnings;
                }

                if (chkLogBlocked != null)
                {
                    chkLogBlocked.IsChecked = userSettings.PhishingLogBlocked;
                }

                // Logged only when every step above completed.
                LoggingService.LogInfo("Phishing settings loaded", "PhishingSettingsWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load phishing settings", "PhishingSettingsWindow", ex);
                MessageBoxService.ShowWarning(Localizer.Format("PhishingSettingsLoadErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        #region Theme resource lookup

        /// <summary>
        /// TryFindResource searches this window's resources upward and returns null when the key is
        /// not found; a resource that is not a brush also falls back, so the theme can omit these
        /// keys.
        /// </summary>
        private System.Windows.Media.Brush ThemeBrush(string key, System.Windows.Media.Brush fallback)
        {
            return TryFindResource(key) as System.Windows.Media.Brush ?? fallback;
        }

        #endregion

        #region Domain Management

        private void DomainTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                // Clear placeholder text when focused
                if (textBox.Text == AddDomainPlaceholder || textBox.Text == RemoveDomainPlaceholder)
                {
                    // Only the exact placeholder text is cleared, so text the user typed survives
                    // refocusing.
                    textBox.Text = "";
                    // Typed text uses the primary theme brush, or black if the theme lacks it.
                    textBox.Foreground = ThemeBrush("AppTextPrimaryBrush", System.Windows.Media.Brushes.Black);
                }
            }
        }

        private void DomainTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox textBox))
            {
                return;
            }

            // Restore placeholder text when empty and focus lost
            if (!string.IsNullOrWhiteSpace(textBox.Text))
            {
                // Returning here keeps real text; empty or spaces-only text falls through and is
                // replaced by the placeholder.
                return;
            }

            if (textBox == txtDomainToAdd)
            {
                textBox.Text = AddDomainPlaceholder;
            }
            else if (textBox == txtDomainToRemove)
            {
                textBox.Text = RemoveDomainPlaceholder;
            }
            else
            {
                // Other text boxes get no placeholder and keep their foreground.
                return;
            }

            textBox.Foreground = ThemeBrush("AppTextMutedBrush", System.Windows.Media.Brushes.Gray);
        }

        private void AddDomain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Trimmed and lowercased before checks, so "  Example.COM " becomes "example.com";
                // the placeholder test below is case-insensitive because lowercasing may have
                // changed the placeholder's case.
                var domain = txtDomainToAdd.Text.Trim().ToLower();

                // Validate input
                if (string.Equals(domain, AddDomainPlaceholder, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(domain))
                {
                    MessageBoxService.ShowWarning(Localizer.Get("PhishingSettingsInvalidDomainMessage"), Localizer.Get("PhishingSettingsInvalidDomainTitle"));
                    // Focusing fires GotFocus, which clears the placeholder if it is still
                    // showing, ready for typing.
                    txtDomainToAdd.Focus();
                    return;
                }

                // Needs a dot and at least four characters: "a.bc" passes, while "a.b" (three
                // characters) and "localhost" (no dot) fail.
                if (!domain.Contains(".") || domain.Length < 4)
                {
                    MessageBoxService.ShowWarning(Localizer.Get("PhishingSettingsInvalidDomainExampleMessage"), Localizer.Get("PhishingSettingsInvalidDomainTitle"));
                    return;
                }

                // Add to phishing database
                PhishingProtectionService.Instance.AddPhishingDomain(domain);

                // The message names the normalized domain, not the raw input.
                MessageBoxService.ShowInfo(Localizer.Format("PhishingSettingsDomainAddedMessage", domain), Localizer.Get("PhishingSettingsDomainAddedTitle"));

                // Clear input
                txtDomainToAdd.Text = AddDomainPlaceholder;
                // Restores the placeholder look that LostFocus would give an empty box, using the
                // muted brush or gray.
                txtDomainToAdd.Foreground = ThemeBrush("AppTextMutedBrush", System.Windows.Media.Brushes.Gray);

                // Refresh statistics
                LoadSettings();

                // Logging comes last, so it is skipped if the service call throws first.
                LoggingService.LogUserAction($"Added phishing domain: {domain}", "PhishingSettingsWindow", "UserAction");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to add phishing domain", "PhishingSettingsWindow", ex);
                // Add failures are shown as errors, while load failures inside LoadSettings are
                // only warnings.
                MessageBoxService.ShowError(Localizer.Format("PhishingSettingsAddDomainErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        private void RemoveDomain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Removal applies the same trim and lowercase but no dot or length rule, so any
                // non-empty text is sent on after confirmation.
                var domain = txtDomainToRemove.Text.Trim().ToLower();

                // Validate input
                if (string.Equals(domain, RemoveDomainPlaceholder, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(domain))
                {
                    MessageBoxService.ShowWarning(Localizer.Get("PhishingSettingsRemoveDomainEmptyMessage"), Localizer.Get("PhishingSettingsInvalidDomainTitle"));
                    txtDomainToRemove.Focus();
                    return;
                }

                // Confirm removal
                if (MessageBoxService.ShowConfirmation(Localizer.Format("PhishingSettingsRemoveConfirmMessage", domain), Localizer.Get("PhishingSettingsRemoveConfirmTitle")))
                {
                    // Reached only after the user confirms; declining leaves the text, statistics
                    // and database untouched. Whether the domain was listed is not checked here.
                    PhishingProtectionService.Instance.RemovePhishingDomain(domain);

                    MessageBoxService.ShowInfo(Localizer.Format("PhishingSettingsDomainRemovedMessage", domain), Localizer.Get("PhishingSettingsDomainRemovedTitle"));

                    // Clear input
                    txtDomainToRemove.Text = RemoveDomainPlaceholder;
                    txtDomainToRemove.Foreground = ThemeBrush("AppTextMutedBrush", System.Windows.Media.Brushes.Gray);

                    // Refresh statistics
                    LoadSettings();

                    LoggingService.LogUserAction($"Removed phishing domain: {domain}", "PhishingSettingsWindow", "UserAction");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to remove phishing domain", "PhishingSettingsWindow", ex);
                MessageBoxService.ShowError(Localizer.Format("PhishingSettingsRemoveDomainErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        #endregion

        #region Settings Save

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each flag is written only if its check box exists, so a missing box leaves the
                // stored value as it was.
                SettingsManager.Update(userSettings =>
                {
                    if (chkAutoUpdate != null)
                    {
                        // A null IsChecked, which only a three-state box can give, is saved as
                        // true.
                        userSettings.PhishingAutoUpdate = chkAutoUpdate.IsChecked ?? true;
                    }

                    if (chkBlockSuspicious != null)
                    {
                        userSettings.PhishingBlockSuspicious = chkBlockSuspicious.IsChecked ?? true;
                    }

                    if (chkShowWarnings != null)
                    {
                        userSettings.PhishingShowWarnings = chkShowWarnings.IsChecked ?? true;
                    }

                    if (chkLogBlocked != null)
                    {
                        userSettings.PhishingLogBlocked = chkLogBlocked.IsChecked ?? true;
                    }
                });

                // The confirmation is shown before logging and reloading; LoadSettings catches its
                // own failures, so a reload problem afterwards appears as a separate load warning.
                MessageBoxService.ShowInfo(Localizer.Get("PhishingSettingsSavedMessage"), Localizer.Get("PhishingSettingsSavedTitle"));

                LoggingService.LogUserAction("Saved phishing protection settings", "PhishingSettingsWindow", "UserAction");

                // Refresh statistics
                LoadSettings();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save phishing settings", "PhishingSettingsWindow", ex);
                MessageBoxService.ShowError(Localizer.Format("PhishingSettingsSaveErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        #endregion

        #region Window Controls

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Allow dragging the window by clicking on title bar
            try
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    // DragMove throws InvalidOperationException when the left button is not down;
                    // that case is ignored, while other errors are logged.
                    DragMove();
                }
            }
            catch (InvalidOperationException)
            {
                // Ignore drag exceptions
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in window drag operation", "PhishingSettingsWindow", ex);
            }
        }

        #endregion
    }
}
