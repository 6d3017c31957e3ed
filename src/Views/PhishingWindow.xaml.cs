using System.Windows;
using SolleTec.Localization;

namespace SolleTec.Views
{
    /// <summary>
    /// Warning window for a dangerous site found in the browser history.
    /// </summary>
    public partial class PhishingWindow : Window
    {
        /// <summary>
        /// A null domain or url is shown as "-" instead of being passed to the format.
        /// </summary>
        private PhishingWindow(string url, string domain, string category)
        {
            InitializeComponent();
            txtCategory.Text = ContainmentUiLocalizer.MapCategoryLabel(category);
            txtDomain.Text = Localizer.Format("PhishingWindowDomainFormat", domain ?? "-");
            txtUrl.Text = Localizer.Format("PhishingWindowUrlFormat", url ?? "-");
        }

        /// <summary>
        /// The window is not modal, so Show returns at once; Activate brings it to the front.
        /// </summary>
        public static void ShowThreatAlert(string url, string domain, string category)
        {
            var window = new PhishingWindow(url, domain, category);
            window.Show();
            window.Activate();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
