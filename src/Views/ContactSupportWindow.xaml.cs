/*
 * Handles the buttons of a support contact window. Each one opens an outside channel through the
 * operating system shell (a prefilled mailto message, a tel link or a web page) or else shows an
 * information box. Contact details and all user-facing text come from Localizer keys. Each
 * support-channel handler tries its action and logs it as a user action through LoggingService. On
 * any exception it logs the error and shows a localized message box, so the exception does not
 * escape the handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using SolleTec.Services;
using SolleTec.Localization;

namespace SolleTec.Views
{
    /// <summary>
    /// Interaction logic for ContactSupportWindow.xaml
    /// </summary>
    public partial class ContactSupportWindow : Window
    {
        /// <summary>
        /// These are expression-bodied, so each access asks Localizer again and the value is never
        /// cached in the window.
        /// </summary>
        private static string SupportEmail => Localizer.Get("ContactSupportEmailAddress");
        private static string SupportPhoneDisplay => Localizer.Get("ContactSupportPhoneDisplay");
        /// <summary>
        /// The dial form goes only into the tel link. The display form is shown to the user only
        /// when that link cannot be opened.
        /// </summary>
        private static string SupportPhoneDial => Localizer.Get("ContactSupportPhoneDial");

        public ContactSupportWindow()
        {
            InitializeComponent();
            this.StateChanged += ContactSupportWindow_StateChanged;
        }
        
        private void ContactSupportWindow_StateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds a mailto link whose body carries the OS version, the runtime version and the
        /// UygulamaSurumu string, so support gets this context without the user typing it.
        /// </summary>
        private void EmailSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both query values are percent-escaped because localized text can contain spaces,
                // '&', '?' or line breaks that would otherwise split the mailto query; for
                // example, '&' becomes '%26'.
                var subject = Uri.EscapeDataString(
                    Localizer.Get("ContactSupportEmailSubject"));
                var body = Uri.EscapeDataString(
                    Localizer.Format(
                        "ContactSupportEmailBodyFormat",
                        Environment.OSVersion, Environment.Version, UygulamaSurumu()));

                var mailTo = $"mailto:{SupportEmail}?subject={subject}&body={body}";
                
                // Hands the link to the shell so the registered mail handler opens a draft.
                // Nothing is sent from here, and the user action is logged only if the launch did
                // not throw.
                Process.Start(mailTo);
                LoggingService.LogUserAction("Opened email support", "ContactSupport");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open email support", "ContactSupport", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ContactSupportEmailClientOpenFailedMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Uses the same mailto flow and diagnostic body as EmailSupport_Click and differs only in
        /// the subject key and the logged action.
        /// </summary>
        private void CreateTicket_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Create support ticket using email template
                var subject = Uri.EscapeDataString(
                    Localizer.Get("ContactSupportTicketSubject"));
                var body = Uri.EscapeDataString(
                    Localizer.Format(
                        "ContactSupportEmailBodyFormat",
                        Environment.OSVersion, Environment.Version, UygulamaSurumu()));

                var mailTo = $"mailto:{SupportEmail}?subject={subject}&body={body}";
                
                Process.Start(mailTo);
                LoggingService.LogUserAction("Opened support ticket email", "ContactSupport");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open support ticket email", "ContactSupport", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ContactSupportEmailClientOpenFailedMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Opens the tel link with the dial form of the number. If that throws, it falls back to an
        /// information box (not an error) that shows the display form so the user can dial by hand.
        /// </summary>
        private void PhoneSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open phone dialer with support number
                Process.Start($"tel:{SupportPhoneDial}");
                LoggingService.LogUserAction("Opened phone support", "ContactSupport");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open phone support", "ContactSupport", ex);
                MessageBoxService.ShowInfo(
                    Localizer.Format("ContactSupportPhoneFallbackMessageFormat", SupportPhoneDisplay),
                    Localizer.Get("ContactSupportPhoneFallbackTitle"));
            }
        }

        private static string UygulamaSurumu()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? version.ToString(3) : "?";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// UseShellExecute makes the shell open the address in the default browser instead of
        /// treating it as a file to execute. CommunityForum_Click does the same.
        /// </summary>
        private void KnowledgeBase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open online knowledge base / SSS
                Process.Start(new ProcessStartInfo("https://vendor.example/sss") { UseShellExecute = true });
                LoggingService.LogUserAction("SSS sayfasi acildi", "ContactSupport");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open knowledge base", "ContactSupport", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ContactSupportKnowledgeBaseOpenFailedMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Starts no process. It only shows the support email address inside a localized
        /// instructions box.
        /// </summary>
        private void RemoteSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxService.ShowInfo(
                    Localizer.Format("ContactSupportRemoteSupportMessageFormat", SupportEmail),
                    Localizer.Get("ContactSupportRemoteSupportTitle"));
                LoggingService.LogUserAction("Requested remote support information", "ContactSupport");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to show remote support info", "ContactSupport", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ContactSupportRemoteSupportErrorMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private void CommunityForum_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Destek Merkezi sayfasına yönlendir
                Process.Start(new ProcessStartInfo("https://vendor.example/destek") { UseShellExecute = true });
                LoggingService.LogUserAction("Destek Merkezi sayfasi acildi", "ContactSupport");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open community forum", "ContactSupport", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ContactSupportCommunityOpenFailedMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Lets the custom title bar move the window. DragMove needs the left button to be down,
        /// hence the Pressed check first.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            }
            catch (System.InvalidOperationException)
            {
                // Ignore - can happen if window is maximized or minimized
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in window drag operation", "ContactSupportWindow", ex);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
