/*
 * Shows the app's version and license status on the About page, and opens the support, feedback
 * and license activation dialogs. While the page is loaded it listens to the static
 * LanguageManager.LanguageChanged event and re-runs RefreshAboutData on each language switch, so
 * the localized license text follows the current language. RefreshAboutData reads the assembly
 * version and the current license from WordPressLicenseService, then decides whether the activate
 * button is shown. Each dialog handler catches exceptions, logs them and shows a localized error
 * box, so a failure does not escape the click handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using SolleTec.Services;
using SolleTec.Localization;
using SolleTec.Views;

namespace SolleTec.Controls
{
    public partial class AboutPage : UserControl
    {
        public AboutPage()
        {
            InitializeComponent();
            // Subscribing here and unsubscribing in Unloaded keeps the static event from holding a
            // reference to this page after it leaves the visual tree; Loaded can fire again if the
            // page is re-added, and the Unloaded removal keeps the handler count balanced.
            this.Loaded += AboutPage_Loaded;
            this.Unloaded += AboutPage_Unloaded;
        }

        private void AboutPage_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged += OnLanguageChanged;
            RefreshAboutData();
        }

        private void AboutPage_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            RefreshAboutData();
        }

        private void RefreshAboutData()
        {
            try
            {
                // The version of the executing assembly is used, and a null version is shown as
                // "-".
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (txtVersion != null)
                {
                    txtVersion.Text = version == null ? "-" : version.ToString();
                }

                if (txtLicense != null)
                {
                    // A null license shows the localized "unknown" text, and passing null on to
                    // UpdateActivateLicenseVisibility leaves the activate button visible.
                    var license = WordPressLicenseService.Instance.GetCurrentLicense();
                    txtLicense.Text = license == null
                        ? Localizer.Get("LicenseStatusUnknown")
                        : WordPressLicenseService.Instance.GetLicenseStatusText();
                    UpdateActivateLicenseVisibility(license);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to refresh About data", "About", ex);
            }
        }

        /// <summary>
        /// The button stays visible when there is no license or when activation is required, and is
        /// hidden otherwise unless the license looks like a trial. For example, status "Active"
        /// with type "Trial" counts as a trial and stays visible, while status "active", type
        /// "standard" and key "ABC-123" collapse it.
        /// </summary>
        private void UpdateActivateLicenseVisibility(WordPressLicenseService.LicenseInfo license)
        {
            if (btnActivateLicense == null)
            {
                return;
            }

            bool show = true;
            if (license != null && !WordPressLicenseService.RequiresActivation(license))
            {
                // Null status or type becomes empty so the Equals calls below cannot throw; every
                // trial check ignores case.
                string status = license.Status ?? string.Empty;
                string type = license.LicenseType ?? string.Empty;
                bool isTrial = status.Equals("trial", StringComparison.OrdinalIgnoreCase) ||
                               type.Equals("trial", StringComparison.OrdinalIgnoreCase) ||
                               (license.LicenseKey != null && license.LicenseKey.StartsWith("TRIAL-", StringComparison.OrdinalIgnoreCase));
                show = isTrial;
            }

            btnActivateLicense.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new ContactSupportWindow
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open Contact Support window", "About", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ContactSupportOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private void SendFeedback_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new FeedbackWindow
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open Feedback window", "About", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("FeedbackOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new SerialKeyActivation
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();
                // Refreshing after the modal dialog closes shows any newly activated license; it
                // runs whatever the dialog's result was.
                RefreshAboutData();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open activation window", "About", ex);
                // Unlike the other handlers, this error message does not include the exception
                // text.
                MessageBoxService.ShowError(
                    Localizer.Get("SerialKeyActivationOpenLinkErrorMessage"),
                    Localizer.Get("CommonErrorTitle"));
            }
        }
    }
}
