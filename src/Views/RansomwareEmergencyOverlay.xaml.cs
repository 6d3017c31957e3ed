using System;
using System.Windows;
using SolleTec.Localization;

namespace SolleTec.Views
{
    /// <summary>
    /// Emergency window shown when the protection service reports a stopped ransomware incident;
    /// its buttons hand the incident to the recovery window or the event centre.
    /// </summary>
    public partial class RansomwareEmergencyOverlay : Window
    {
        /// <summary>
        /// Carries the incident into the window and back out through both events; null strings are
        /// shown as "-" and the counts as numbers.
        /// </summary>
        public class IncidentInfo
        {
            public string IncidentId { get; set; }
            public string ProcessName { get; set; }
            public string Trigger { get; set; }
            public int Terminated { get; set; }
            public int KeysExtracted { get; set; }
            public string C2Summary { get; set; }
            public string IocSummary { get; set; }
        }

        private readonly IncidentInfo _info;

        public event Action<IncidentInfo> RecoveryRequested;
        public event Action<IncidentInfo> DetailsRequested;

        /// <summary>
        /// info must not be null, because its members are read here at once.
        /// </summary>
        private RansomwareEmergencyOverlay(IncidentInfo info)
        {
            InitializeComponent();
            _info = info;
            txtProcess.Text = Localizer.Format("RansomwareOverlayProcessFormat", info.ProcessName ?? "-");
            txtTrigger.Text = Localizer.Format("RansomwareOverlayTriggerFormat", info.Trigger ?? "-");
            txtTerminated.Text = Localizer.Format("RansomwareOverlayTerminatedFormat", info.Terminated);
            txtKeys.Text = Localizer.Format("RansomwareOverlayKeysFormat", info.KeysExtracted);
            txtC2.Text = Localizer.Format("RansomwareOverlayC2Format", info.C2Summary ?? "-");
            txtIoc.Text = Localizer.Format("RansomwareOverlayIocFormat", info.IocSummary ?? "-");
        }

        /// <summary>
        /// Returns the window already shown so the caller can subscribe to RecoveryRequested and
        /// DetailsRequested; neither fires before a button click.
        /// </summary>
        public static RansomwareEmergencyOverlay ShowFor(IncidentInfo info)
        {
            var window = new RansomwareEmergencyOverlay(info);
            window.Show();
            window.Activate();
            return window;
        }

        private void Recovery_Click(object sender, RoutedEventArgs e)
        {
            // The event runs before Close, so handlers get the incident while the window is still
            // open; with no subscriber the click only closes.
            RecoveryRequested?.Invoke(_info);
            Close();
        }

        private void Details_Click(object sender, RoutedEventArgs e)
        {
            DetailsRequested?.Invoke(_info);
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
