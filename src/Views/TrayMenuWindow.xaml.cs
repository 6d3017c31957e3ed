/*
 * Popup tray menu that raises one event per command or toggle and then closes itself. The owner
 * subscribes to the events and pushes display state in through SetHeader, SetSummary and
 * SetToggleStates. Toggle changes are reported with their new checked value, except while
 * SetToggleStates is writing them, which _suppressToggleEvents guards. The window also closes when
 * it loses focus after having been activated, or when Escape is pressed. _isClosing stops these
 * paths from calling Close again once closing has begun.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SolleTec.Views
{
    public partial class TrayMenuWindow : Window
    {
        /// <summary>
        /// True only inside SetToggleStates, so that programmatic IsChecked writes neither raise
        /// toggle events nor close the menu.
        /// </summary>
        private bool _suppressToggleEvents;
        /// <summary>
        /// Deactivated ignores focus loss until this is set, so the menu is not closed by a
        /// deactivation that happens before it was ever active.
        /// </summary>
        private bool _hasActivated;
        /// <summary>
        /// Set in OnClosing. WPF throws if Close is called on a window that is already closing, so
        /// Deactivated and PreviewKeyDown check this first.
        /// </summary>
        private bool _isClosing;

        /// <summary>
        /// Command events carry no data. Each one is raised with ?. so a command with no subscriber
        /// simply closes the menu.
        /// </summary>
        public event Action ShowHideRequested;
        public event Action QuickScanRequested;
        public event Action DeepScanRequested;
        public event Action CustomScanRequested;
        public event Action ScanHistoryRequested;
        public event Action QuarantineRequested;
        public event Action ThreatsRequested;
        public event Action StatisticsRequested;
        public event Action CheckUpdatesRequested;
        public event Action UpdateDatabaseRequested;
        public event Action DiagnosticsRequested;
        public event Action SettingsRequested;
        public event Action LogsRequested;
        public event Action HelpRequested;
        public event Action AboutRequested;
        public event Action ExitRequested;

        /// <summary>
        /// Toggle events carry the checked state after the change. An indeterminate (null)
        /// IsChecked is reported as false because of the == true comparison.
        /// </summary>
        public event Action<bool> RealTimeProtectionToggled;
        public event Action<bool> PauseProtectionToggled;
        public event Action<bool> GameModeToggled;
        public event Action<bool> SilentModeToggled;
        public event Action<bool> DarkModeToggled;

        public TrayMenuWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null texts become empty strings. The indicator gets a new brush each call, with one
        /// fixed RGB colour for active and another for inactive.
        /// </summary>
        public void SetHeader(string statusText, bool isActive, string showHideText)
        {
            StatusText.Text = statusText ?? string.Empty;
            ShowHideButton.Content = showHideText ?? string.Empty;
            StatusIndicator.Background = new SolidColorBrush(isActive
                ? Color.FromRgb(34, 197, 94)
                : Color.FromRgb(220, 38, 38));
        }

        public void SetSummary(string threatsText, string lastScanText)
        {
            ThreatCountText.Text = threatsText ?? string.Empty;
            LastScanText.Text = lastScanText ?? string.Empty;
        }

        /// <summary>
        /// The flag is raised before the five assignments and lowered after them, so any Checked or
        /// Unchecked these writes trigger returns early in the toggle handlers.
        /// </summary>
        public void SetToggleStates(bool realTime, bool paused, bool gameMode, bool silentMode, bool darkMode)
        {
            _suppressToggleEvents = true;
            RealTimeToggle.IsChecked = realTime;
            PauseToggle.IsChecked = paused;
            GameModeToggle.IsChecked = gameMode;
            SilentModeToggle.IsChecked = silentMode;
            DarkModeToggle.IsChecked = darkMode;
            _suppressToggleEvents = false;
        }

        /// <summary>
        /// Every command handler follows the same order: mark activated, raise the event, then
        /// close. Subscribers run synchronously, so their work starts while the menu is still open.
        /// </summary>
        private void ShowHideButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            ShowHideRequested?.Invoke();
            Close();
        }

        private void QuickScanButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            QuickScanRequested?.Invoke();
            Close();
        }

        private void DeepScanButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            DeepScanRequested?.Invoke();
            Close();
        }

        private void CustomScanButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            CustomScanRequested?.Invoke();
            Close();
        }

        private void ScanHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            ScanHistoryRequested?.Invoke();
            Close();
        }

        private void QuarantineButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            QuarantineRequested?.Invoke();
            Close();
        }

        private void ThreatsButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            ThreatsRequested?.Invoke();
            Close();
        }

        private void StatisticsButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            StatisticsRequested?.Invoke();
            Close();
        }

        private void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            CheckUpdatesRequested?.Invoke();
            Close();
        }

        private void UpdateDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            UpdateDatabaseRequested?.Invoke();
            Close();
        }

        private void DiagnosticsButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            DiagnosticsRequested?.Invoke();
            Close();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            SettingsRequested?.Invoke();
            Close();
        }

        private void LogsButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            LogsRequested?.Invoke();
            Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            HelpRequested?.Invoke();
            Close();
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            AboutRequested?.Invoke();
            Close();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            _hasActivated = true;
            ExitRequested?.Invoke();
            Close();
        }

        private void RealTimeToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early when the change comes from SetToggleStates. Otherwise it reports the
            // new state and closes the menu, like the command buttons do.
            if (_suppressToggleEvents)
                return;

            _hasActivated = true;
            RealTimeProtectionToggled?.Invoke(RealTimeToggle.IsChecked == true);
            Close();
        }

        private void PauseToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleEvents)
                return;

            _hasActivated = true;
            PauseProtectionToggled?.Invoke(PauseToggle.IsChecked == true);
            Close();
        }

        private void GameModeToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleEvents)
                return;

            _hasActivated = true;
            GameModeToggled?.Invoke(GameModeToggle.IsChecked == true);
            Close();
        }

        private void SilentModeToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleEvents)
                return;

            _hasActivated = true;
            SilentModeToggled?.Invoke(SilentModeToggle.IsChecked == true);
            Close();
        }

        private void DarkModeToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleEvents)
                return;

            _hasActivated = true;
            DarkModeToggled?.Invoke(DarkModeToggle.IsChecked == true);
            Close();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Nothing happens if closing has already started, if the menu was never activated, or
            // if it is not loaded and visible. Any other focus loss dismisses the menu.
            if (_isClosing || !_hasActivated || !IsLoaded || !IsVisible)
                return;

            Close();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Marks the menu as having received focus, which arms the close-on-deactivate
            // behaviour above.
            _hasActivated = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_isClosing)
                return;

            // Escape dismisses the menu without raising any event.
            if (e.Key == Key.Escape)
                Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before the base Closing logic runs, so any Deactivated raised during
            // the close already sees it.
            _isClosing = true;
            base.OnClosing(e);
        }
    }
}
