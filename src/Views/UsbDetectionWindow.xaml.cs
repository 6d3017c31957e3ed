/*
 * Asks the user what to do with the drive at the given path: allow it, scan it, or let a 30-second
 * countdown run out. When the countdown runs out, the code logs a security event, posts a
 * notification and closes the window with the device not allowed. The countdown runs on a
 * DispatcherTimer that checks _isScanning and _isAllowed on every tick, so starting a scan or
 * allowing the device stops it. Closing the scan overlay restarts the countdown from the seconds
 * still left. A scan feeds progress reports from StreamingFolderScanner into UpdateScanProgress,
 * which caches the counts that ScanUsbDriveAsync uses for its final summary.
 */
using System;
using System.Windows;
using SolleTec.Models;
using SolleTec.Services;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using SolleTec.Localization;

namespace SolleTec.Views
{
    public partial class UsbDetectionWindow : Window
    {
        private readonly string usbPath;
        private System.Threading.CancellationTokenSource _scanCts;
        private System.Windows.Threading.DispatcherTimer _countdownTimer;
        /// <summary>
        /// Seconds left before the prompt closes on its own. It is decremented once per tick and
        /// never reset, so a restarted countdown continues from where it stopped.
        /// </summary>
        private int _countdownSeconds = 30;
        private bool _isScanning;
        private bool _isAllowed;
        /// <summary>
        /// Latest counts from the progress reports. They are kept so that the final summary can be
        /// built after the scanner has returned.
        /// </summary>
        private int _lastThreatsFound;
        private int _lastFilesScanned;
        private int _lastFilesEnumerated;

        public UsbDetectionWindow(string path)
        {
            InitializeComponent();
            usbPath = path;

            this.StateChanged += UsbDetectionWindow_StateChanged;
            this.Loaded += Window_Loaded;
            this.Closing += UsbDetectionWindow_Closing;
        }

        private void UsbDetectionWindow_StateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Cancels the current scan's token, so a scanner that honours it stops when the window
        /// closes. Setting the timer to null means no later code can restart or stop this instance.
        /// </summary>
        private void UsbDetectionWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel any ongoing scan
            _scanCts?.Cancel();

            // Stop countdown timer to prevent memory leak
            _countdownTimer?.Stop();
            _countdownTimer = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Position window at bottom-right of the work area
            var workArea = SystemParameters.WorkArea;
            // Places the window 10 units in from the bottom-right corner of the work area.
            // Math.Max keeps the left and top edges inside the work area when the window is larger
            // than it. Example: a work-area right edge of 1920 and a width of 400 give Left 1510.
            Left = Math.Max(workArea.Left, workArea.Right - Width - 10);
            Top = Math.Max(workArea.Top, workArea.Bottom - Height - 10);

            // Get drive info
            try
            {
                // DriveInfo.Name has the form "E:\", which is trimmed to "E:" for the label. A
                // blank volume label falls back to a generic localized name. Any failure while
                // reading the drive info switches to the generic texts in the catch block.
                var driveInfo = new System.IO.DriveInfo(usbPath);
                var driveLabel = string.IsNullOrWhiteSpace(driveInfo.VolumeLabel)
                    ? Localizer.Get("UsbRemovableDeviceLabel")
                    : driveInfo.VolumeLabel;
                var driveLetter = driveInfo.Name.TrimEnd('\\');
                lblDeviceName.Text = $"{driveLabel} ({driveLetter})";
                lblDescription.Text = Localizer.Get("UsbDeviceActionPrompt");
            }
            catch
            {
                lblDeviceName.Text = Localizer.Get("UsbDeviceDetectedTitle");
                lblDescription.Text = Localizer.Get("UsbDeviceDetectedFallback");
            }

            // Start countdown timer
            StartCountdownTimer();
        }

        /// <summary>
        /// Unhooking Tick from the old timer before replacing it stops two timers from decrementing
        /// the same counter, which would make the countdown run twice as fast.
        /// </summary>
        private void StartCountdownTimer()
        {
            // Stop existing timer if any
            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                _countdownTimer.Tick -= CountdownTimer_Tick;
            }

            _countdownTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += CountdownTimer_Tick;
            _countdownTimer.Start();
            UpdateAllowButtonText();
        }

        /// <summary>
        /// Runs on the UI thread about once a second. Example: starting from 30, the thirtieth tick
        /// brings the counter to 0, switches to the plain allow label and closes the window with
        /// the device not allowed.
        /// </summary>
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            // Stop timer if scanning or already allowed
            if (_isScanning || _isAllowed)
            {
                _countdownTimer?.Stop();
                return;
            }

            _countdownSeconds--;
            UpdateAllowButtonText();

            // Auto-close after countdown if no action taken
            if (_countdownSeconds <= 0)
            {
                _countdownTimer?.Stop();
                LoggingService.LogSecurity($"USB device not allowed (no user response within timeout): {usbPath}", "UsbDetectionWindow");
                NotificationService.Instance.AddNotification(
                    title: Localizer.Get("UsbNotificationTimeoutBlockedTitle"),
                    message: Localizer.Format("UsbNotificationTimeoutBlockedMessageFormat", System.IO.Path.GetFileName(usbPath)),
                    type: NotificationType.SystemAlert,
                    priority: NotificationPriority.Normal
                );
                Close();
            }
        }

        private void UpdateAllowButtonText()
        {
            if (btnAllow != null)
            {
                // Shows the remaining seconds while any are left. At 0, the plain label without a
                // number is used.
                btnAllow.Content = _countdownSeconds > 0
                    ? Localizer.Format("UsbAllowButtonCountdownFormat", _countdownSeconds)
                    : Localizer.Get("UsbAllowButtonLabel");
            }
        }

        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            AllowDevice();
        }

        /// <summary>
        /// _isAllowed is set before anything else, so a second click or a later tick sees the
        /// device as already handled and does nothing.
        /// </summary>
        private void AllowDevice()
        {
            // Prevent double-click or multiple calls
            if (_isAllowed)
                return;

            _isAllowed = true;
            _countdownTimer?.Stop();

            NotificationService.Instance.AddNotification(
                title: Localizer.Get("UsbNotificationAllowedTitle"),
                message: Localizer.Format("UsbNotificationAllowedMessageFormat", System.IO.Path.GetFileName(usbPath)),
                type: NotificationType.Info,
                priority: NotificationPriority.Low
            );

            LoggingService.LogUserAction($"USB device allowed: {usbPath}", "UsbDetectionWindow", "UserAction");
            Close();
        }

        /// <summary>
        /// Stops the countdown and sets _isScanning before awaiting the scan. Both buttons stay
        /// disabled afterwards until CloseScanningOverlay enables them again.
        /// </summary>
        private async void ScanNow_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning)
                return;

            _countdownTimer?.Stop();

            // Show scanning overlay
            ScanningOverlay.Visibility = Visibility.Visible;
            btnScanNow.IsEnabled = false;
            btnAllow.IsEnabled = false;
            _isScanning = true;

            await ScanUsbDriveAsync();
        }

        private async System.Threading.Tasks.Task ScanUsbDriveAsync()
        {
            try
            {
                // A new token source is created for each scan. The Closing handler and the cancel
                // button both cancel whichever one is current.
                _scanCts = new System.Threading.CancellationTokenSource();

                // If the path no longer exists, for example because the drive was removed, the
                // overlay is closed at once. Closing it also restarts the countdown if any seconds
                // remain.
                if (!System.IO.Directory.Exists(usbPath))
                {
                    MessageBoxService.ShowError(Localizer.Get("UsbDriveNotAccessibleMessage"), Localizer.Get("UsbScanErrorTitle"));
                    CloseScanningOverlay();
                    return;
                }

                // Use StreamingFolderScanner for proper Enumerating → Scanning phases
                var scanner = new SolleTec.Engine.StreamingFolderScanner();

                // A Progress<T> created here captures the UI synchronization context, so reports
                // are posted back to the UI thread. Dispatcher.Invoke then runs UpdateScanProgress
                // synchronously there.
                var progress = new Progress<SolleTec.Engine.ScanProgress>(report =>
                {
                    Dispatcher.Invoke(() => UpdateScanProgress(report));
                });

                lblScanStatus.Text = Localizer.Get("UsbScanStarting");
                ScanProgressBar.Value = 0;
                ScanProgressBar.Maximum = 100;

                var results = await scanner.ScanStreamingAsync(usbPath, progress, _scanCts.Token, "USB Scan");

                // Final UI update with stats (scanner already finished, so read stored values)
                int totalScanned = Math.Max(_lastFilesScanned, Math.Max(_lastFilesEnumerated, results.Count));
                // The threat count comes only from the last progress report, not from the results.
                int threatsFound = _lastThreatsFound;

                Dispatcher.Invoke(() =>
                {
                    // Three outcomes are handled: no files at all, at least one threat (the threat
                    // banner is shown), or a clean drive.
                    if (totalScanned == 0)
                    {
                        ThreatAlert.Visibility = Visibility.Collapsed;
                        lblScanStatus.Text = Localizer.Get("UsbScanNoFiles");
                        lblScanDetails.Text = Localizer.Get("UsbScanNoFilesDetail");
                    }
                    else if (threatsFound > 0)
                    {
                        ThreatAlert.Visibility = Visibility.Visible;
                        lblThreatCount.Text = FormatThreatCount(threatsFound, "UsbThreatDetectedSingle", "UsbThreatDetectedPlural");

                        lblScanStatus.Text = Localizer.Format("UsbScanCompleteFormat", totalScanned);
                        lblScanDetails.Text = lblThreatCount.Text;
                    }
                    else
                    {
                        ThreatAlert.Visibility = Visibility.Collapsed;
                        lblScanStatus.Text = Localizer.Format("UsbScanCompleteNoThreatsFormat", totalScanned);
                        lblScanDetails.Text = Localizer.Get("UsbDriveSafe");
                    }

                    ScanProgressBar.Value = 100;
                    // The cancel button is relabelled as a close action. Because _isScanning is
                    // false by then, clicking it calls CloseScanningOverlay.
                    btnCancelScan.Content = Localizer.Get("CommonClose");
                });

                LoggingService.LogInfo($"USB scan completed: {totalScanned} files scanned, {threatsFound} threats found", "UsbDetectionWindow");
                NotificationService.Instance.NotifyScanComplete(totalScanned, threatsFound);
            }
            catch (OperationCanceledException)
            {
                // The overlay stays visible with a cancelled status until the user closes it with
                // the relabelled button.
                Dispatcher.Invoke(() =>
                {
                    lblScanStatus.Text = Localizer.Get("UsbScanCancelled");
                    lblScanDetails.Text = "";
                    btnCancelScan.Content = Localizer.Get("CommonClose");
                });
                LoggingService.LogUserAction("USB scan cancelled", "UsbDetectionWindow", "UserAction");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error during USB scan", "UsbDetectionWindow", ex);
                Dispatcher.Invoke(() =>
                {
                    lblScanStatus.Text = Localizer.Get("UsbScanErrorStatus");
                    lblScanDetails.Text = ex.Message;
                    btnCancelScan.Content = Localizer.Get("CommonClose");
                });
                MessageBoxService.ShowError(Localizer.Format("UsbScanFailedMessageFormat", ex.Message), Localizer.Get("UsbScanErrorTitle"));
            }
            finally
            {
                // Cleared on every exit path, so the cancel button switches from cancelling the
                // scan to closing the overlay.
                _isScanning = false;
            }
        }

        /// <summary>
        /// Called for each progress report. The counts are cached before the switch, whatever the
        /// phase, so the final summary can use the latest values.
        /// </summary>
        private void UpdateScanProgress(SolleTec.Engine.ScanProgress report)
        {
            try
            {
                _lastFilesEnumerated = report.FilesEnumerated;
                _lastFilesScanned = report.FilesScanned;
                _lastThreatsFound = report.ThreatsFound;

                switch (report.Phase)
                {
                    case SolleTec.Engine.ScanPhase.Enumerating:
                        lblScanStatus.Text = Localizer.Format("UsbEnumeratingFormat", report.FilesEnumerated);
                        lblScanDetails.Text = Localizer.Get("UsbDiscovering");
                        // No progress bar update during enumeration — scanner doesn't know total yet
                        break;

                    case SolleTec.Engine.ScanPhase.Scanning:
                        // Total = what scanner has enumerated so far (grows dynamically)
                        int totalSoFar = Math.Max(report.FilesEnumerated, report.FilesScanned);
                        if (totalSoFar > 0)
                        {
                            ScanProgressBar.Value = (report.FilesScanned * 100.0) / totalSoFar;
                        }

                        lblScanStatus.Text = Localizer.Format("UsbScanningProgressFormat", report.FilesScanned, report.FilesEnumerated);

                        // Show threat info or current file
                        if (report.ThreatsFound > 0)
                        {
                            // Once any threat is found, the threat count replaces the current file
                            // name for the rest of the scan.
                            lblScanDetails.Text = FormatThreatCount(report.ThreatsFound, "UsbThreatFoundSingle", "UsbThreatFoundPlural");
                        }
                        else
                        {
                            lblScanDetails.Text = Localizer.Format("UsbCurrentFileFormat", System.IO.Path.GetFileName(report.CurrentFile));
                        }
                        break;

                    case SolleTec.Engine.ScanPhase.Completed:
                        ScanProgressBar.Value = 100;
                        lblScanStatus.Text = Localizer.Format("UsbScanCompleteFormat", report.FilesScanned);
                        lblScanDetails.Text = report.ThreatsFound > 0
                            ? FormatThreatCount(report.ThreatsFound, "UsbThreatDetectedSingle", "UsbThreatDetectedPlural")
                            : Localizer.Get("UsbNoThreatsFound");
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error updating scan progress", "UsbDetectionWindow", ex);
            }
        }

        private void CancelScan_Click(object sender, RoutedEventArgs e)
        {
            // While a scan runs, the button only cancels the token. The overlay closes on a later
            // press, after the scan has ended and the button reads as close.
            if (_isScanning)
            {
                _scanCts?.Cancel();
                lblScanStatus.Text = Localizer.Get("UsbScanCancelling");
            }
            else
            {
                CloseScanningOverlay();
            }
        }

        private void CloseScanningOverlay()
        {
            ScanningOverlay.Visibility = Visibility.Collapsed;
            btnScanNow.IsEnabled = true;
            btnAllow.IsEnabled = true;

            // Resume countdown if the device is still pending
            if (!_isAllowed && _countdownSeconds > 0)
            {
                StartCountdownTimer();
            }
        }

        private static string FormatThreatCount(int count, string singularKey, string pluralKey)
        {
            // A count of exactly 1 uses the singular key. Zero and every other count use the
            // plural key.
            return Localizer.Format(count == 1 ? singularKey : pluralKey, count);
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                try
                {
                    // DragMove throws InvalidOperationException if the left button is no longer
                    // down when it runs. That case is ignored, so the window simply does not move.
                    this.DragMove();
                }
                catch (InvalidOperationException)
                {
                    // Drag not possible - ignore
                }
            }
        }
    }
}
