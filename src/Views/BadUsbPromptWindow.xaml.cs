/*
 * Shows a modal prompt about a USB device, with a 20-second countdown that ends in a timeout
 * result unless the user allows or blocks the device first. The caller reads Decision and
 * TrustDevice after the window closes. The timer starts on Loaded and stops on every exit path,
 * including the Closed event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    public partial class BadUsbPromptWindow : Window
    {
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The counter starts at 20. Loaded shows 20, and each tick subtracts one first, so the
        /// 20th tick reaches zero and closes the window.
        /// </summary>
        private int _secondsLeft = 20;

        /// <summary>
        /// The default is Timeout, so closing the window any other way, such as from the title bar,
        /// also reports Timeout.
        /// </summary>
        public BadUsbDecision Decision { get; private set; } = BadUsbDecision.Timeout;

        /// <summary>
        /// This is false when the checkbox is unchecked, indeterminate or absent.
        /// </summary>
        public bool TrustDevice => chkTrust?.IsChecked == true;

        public BadUsbPromptWindow(string instancePath, int keys, double rate)
        {
            InitializeComponent();
            if (lblDevice != null)
            {
                // A null path is shown as "-". The rate is rounded to a whole number, so 12.6
                // appears as "13".
                lblDevice.Text = Localizer.Format("BadUsbDeviceFormat", instancePath ?? "-", keys, rate.ToString("0"));
            }
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            Loaded += (s, e) =>
            {
                UpdateCountdown();
                _timer.Start();
            };
            // Stopping the timer here keeps ticks from reaching a window that has already closed.
            Closed += (s, e) => _timer.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _secondsLeft--;
            if (_secondsLeft <= 0)
            {
                _timer.Stop();
                Decision = BadUsbDecision.Timeout;
                DialogResult = false;
                Close();
            }
            else
            {
                UpdateCountdown();
            }
        }

        private void UpdateCountdown()
        {
            if (lblCountdown != null)
            {
                lblCountdown.Text = Localizer.Format("BadUsbCountdownFormat", _secondsLeft);
            }
        }

        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Decision = BadUsbDecision.Allow;
            DialogResult = true;
            Close();
        }

        private void Block_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Decision = BadUsbDecision.Block;
            DialogResult = false;
            Close();
        }
    }

    public enum BadUsbDecision
    {
        Allow,
        Block,
        Timeout
    }
}
