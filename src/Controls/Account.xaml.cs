using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolleTec.Localization;
using SolleTec.Services;
using SolleTec.Views;

namespace SolleTec.Controls
{
    /// <summary>
    /// The licence as the licence service holds it, the entitlement derived from it, and the
    /// activate / deactivate actions of the service.
    /// </summary>
    public partial class Account : UserControl
    {
        public Account()
        {
            InitializeComponent();
            // The page is cached, so it refreshes each time it is shown again, e.g. after the
            // main window navigates here following an activation.
            this.Loaded += (s, e) => RefreshAccount(false);
        }

        /// <summary>
        /// After a deactivation the entitlement is rebuilt from the licence cache; otherwise the
        /// service's current snapshot is shown.
        /// </summary>
        private void RefreshAccount(bool rebuildEntitlement)
        {
            try
            {
                var license = WordPressLicenseService.Instance.GetCurrentLicense();
                string unknown = Localizer.Get("CommonUnknown");

                string name = string.IsNullOrWhiteSpace(license?.CustomerName) ? unknown : license.CustomerName;
                txtCustomer.Text = string.IsNullOrWhiteSpace(license?.CustomerEmail)
                    ? name
                    : name + " (" + license.CustomerEmail + ")";
                txtType.Text = string.IsNullOrWhiteSpace(license?.LicenseType) ? unknown : license.LicenseType;
                txtStatus.Text = license == null
                    ? Localizer.Get("LicenseStatusUnknown")
                    : WordPressLicenseService.Instance.GetLicenseStatusText();
                txtExpiry.Text = license?.ExpirationDate?.ToShortDateString() ?? Localizer.Get("LicenseLifetimeValue");
                txtActivations.Text = Localizer.Format("AccountActivationsFormat",
                    license?.CurrentActivations ?? 0, license?.MaxActivations ?? 0);

                var snapshot = rebuildEntitlement
                    ? LicenseEntitlementService.RefreshFromLicenseCache()
                    : LicenseEntitlementService.GetCurrent();
                txtEntitlement.Text = snapshot.LicenseUsable
                    ? Localizer.Get("AccountEntitlementUsable")
                    : snapshot.InGrace && snapshot.GraceUntilUtc.HasValue
                        ? Localizer.Format("AccountEntitlementGraceFormat", snapshot.GraceUntilUtc.Value.ToLocalTime())
                        : Localizer.Get("AccountEntitlementNone");
                // HasFeature applies the service's own rule, so outside the grace period only the
                // critical features are listed.
                txtFeatures.Text = string.Join(", ",
                    snapshot.Features.Keys.Where(f => LicenseEntitlementService.HasFeature(f, false)));

                // Only an active (not trial) licence can be deactivated; anything else is offered
                // activation.
                bool active = license != null && !WordPressLicenseService.RequiresActivation(license)
                    && string.Equals(license.Status, "active", StringComparison.OrdinalIgnoreCase);
                btnDeactivate.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                btnActivate.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to refresh account data", "Account", ex);
                txtStatus.Text = Localizer.Get("LicenseStatusError");
            }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new SerialKeyActivation
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();
                // A successful activation has already updated the licence cache and the
                // entitlement inside the service.
                RefreshAccount(false);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open activation window", "Account", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("AccountActivationOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        private async void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            if (!MessageBoxService.ShowConfirmation(Localizer.Get("AccountDeactivateConfirm")))
            {
                return;
            }

            btnDeactivate.IsEnabled = false;
            try
            {
                // The panel request runs synchronously inside the service, so it is moved off the
                // UI thread. The service logs its own failures and answers false.
                bool ok = await Task.Run(() => WordPressLicenseService.Instance.DeactivateLicenseAsync());
                txtResult.Text = Localizer.Get(ok ? "AccountDeactivated" : "AccountDeactivateFailed");
                RefreshAccount(ok);
            }
            finally
            {
                btnDeactivate.IsEnabled = true;
            }
        }
    }
}
