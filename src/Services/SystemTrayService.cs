/*
 * Puts the application in the Windows notification area through a WinForms NotifyIcon, while the
 * rest of the UI is WPF, and turns tray input into actions on the main window. A right-click
 * builds a fresh TrayMenuWindow each time. The menu is filled from the settings store and from a
 * cached quarantine/last-scan summary that a background task refreshes, and its requests and
 * toggles are routed to the click handlers and Apply methods below. Those methods save settings,
 * start or stop the real-time monitor off the UI thread, and report results with balloon tips.
 * Work on WPF objects goes through TryInvokeOnUi, and once Exit or Dispose has run, _exitRequested
 * and _isDisposed make the show/hide and dispatch paths return early.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WpfApp = System.Windows.Application;
using WpfWindow = System.Windows.Window;
using WpfPoint = System.Windows.Point;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfButton = System.Windows.Controls.Button;
using WpfControl = System.Windows.Controls.Control;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfBorder = System.Windows.Controls.Border;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfFontWeights = System.Windows.FontWeights;
using WpfBrush = System.Windows.Media.Brush;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using WpfPanel = System.Windows.Controls.Panel;
using WinFormsScreen = System.Windows.Forms.Screen;
using DrawingIcon = System.Drawing.Icon;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WinFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;
using WinFormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;
using WinFormsTimer = System.Windows.Forms.Timer;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Views;
using ScanHistoryWindow = SolleTec.Views.ScanHistoryWindow;
using QuarantineManagerWindow = SolleTec.Views.QuarantineManagerWindow;
using SystemDiagnosticsWindow = SolleTec.Views.SystemDiagnosticsWindow;
using LogViewerWindow = SolleTec.Views.LogViewerWindow;
using UpdateWindow = SolleTec.Views.UpdateWindow;

namespace SolleTec.Services
{
    /// <summary>
    /// System tray service for SolleTec
    /// Handles tray icon, menu, and minimize-to-tray functionality
    /// </summary>
    public class SystemTrayService : IDisposable
    {
        /// <summary>
        /// Win32 SW_RESTORE command for the native ShowWindow call: it un-minimizes the window and
        /// shows it at its previous size and position. It is used only with the native handle in
        /// the public ShowWindow().
        /// </summary>
        private const int SwRestore = 9;

        /// <summary>
        /// Win32 calls used after the WPF Activate steps in ShowWindow() to push the main window to
        /// the foreground by its native handle. Both return false on failure, and the caller
        /// ignores that result.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Native overload that differs from the public parameterless ShowWindow() only by its
        /// signature, so calls with (hwnd, SwRestore) resolve here.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Null until InitializeTrayIcon assigns it, and null again after Dispose. Later uses check
        /// for null, so tooltip text and balloon tips do nothing in those states.
        /// </summary>
        private WinFormsNotifyIcon? _notifyIcon;
        /// <summary>
        /// Set once in the constructor. The scan, settings, statistics and help actions act only
        /// when it is a MainWindow.
        /// </summary>
        private WpfWindow? _mainWindow;
        /// <summary>
        /// Stops Dispose from running twice, and makes ShowWindow, HideWindow and TryInvokeOnUi
        /// return early once it is set.
        /// </summary>
        private bool _isDisposed;

        /// <summary>Set when the user chooses Exit from the tray; callbacks and menu rebuilds must never run afterward.</summary>
        private volatile bool _exitRequested;

        // Tray menu window (modern UI)
        private TrayMenuWindow? _trayMenuWindow;

        // Pause/Resume timer
        private WinFormsTimer? _pauseResumeTimer;

        // Protection status timer
        private WinFormsTimer? _statusTimer;

        // Settings for tray menu
        private bool _isProtectionPaused = false;
        /// <summary>
        /// Cached copies of the settings shown as toggle states. They are reloaded from
        /// SettingsManager on each menu refresh, written directly by the Apply methods, and used to
        /// reset the menu switches when an Apply call fails. _isProtectionPaused is the exception:
        /// it lives only in memory and starts as false.
        /// </summary>
        private bool _isRealTimeProtection = false;
        private bool _isGameMode = false;
        private bool _isSilentMode = false;
        private bool _isDarkMode = false;
        /// <summary>
        /// Localized summary strings written by the background refresh task and read on the UI
        /// thread; volatile so the UI sees the latest reference. They stay null until a refresh
        /// succeeds, and until then GetTraySummary uses default texts.
        /// </summary>
        private volatile string? _cachedThreatText;
        private volatile string? _cachedLastScanText;
        /// <summary>
        /// Keeps only one summary refresh task running: it is set before Task.Run and cleared in
        /// that task's finally block.
        /// </summary>
        private volatile bool _traySummaryRefreshInFlight;

        /// <summary>
        /// Global instance of SystemTrayService
        /// </summary>
        public static SystemTrayService? Instance { get; private set; }

        /// <summary>
        /// Shorthands for localized text by resource key. LF passes args through to
        /// Localizer.Format for the *Format keys.
        /// </summary>
        private static string L(string key) => Localizer.Get(key);
        private static string LF(string key, params object[] args) => Localizer.Format(key, args);

        /// <summary>
        /// Initializes a new instance of the SystemTrayService class
        /// </summary>
        /// <param name="mainWindow">The main application window</param>
        public SystemTrayService(WpfWindow mainWindow)
        {
            // Null is rejected before any tray resources are created.
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            // InitializeTrayIcon catches its own exceptions, so the constructor completes even
            // when the icon cannot be created; check _notifyIcon instead of relying on an
            // exception.
            InitializeTrayIcon();
            // Paired with the unsubscribe in Dispose(true). Until Dispose runs, this static event
            // keeps the instance reachable.
            LanguageManager.LanguageChanged += OnLanguageChanged;
            // Published last, so Instance never points at an object whose constructor threw. A
            // later instance replaces it, and Dispose clears it only if it still refers to this
            // one.
            Instance = this;
        }

        /// <summary>
        /// Initializes the system tray icon
        /// </summary>
        private void InitializeTrayIcon()
        {
            // Any failure below is logged and swallowed, and a partly set-up icon may then remain
            // in _notifyIcon.
            try
            {
                // Visible is set at creation, so the icon enters the tray before its image is
                // loaded below.
                _notifyIcon = new WinFormsNotifyIcon
                {
                    Text = L("TrayIconProtectionActiveText"),
                    Visible = true
                };

                // Try to load the custom icon file
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "peldano.ico");
                // Prefers an .ico file in the application base directory. Otherwise it falls back
                // to the icon associated with the running assembly's file.
                if (File.Exists(iconPath))
                {
                    _notifyIcon.Icon = new DrawingIcon(iconPath);
                }
                else
                {
                    // Fallback to executable icon if custom icon not found
                    _notifyIcon.Icon = DrawingIcon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
                }

                // Wire up events
                _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
                // Click and MouseClick both fire for a single click. Only MouseClick acts, and
                // only for the right button; DoubleClick restores the window.
                _notifyIcon.Click += NotifyIcon_Click;
                _notifyIcon.MouseClick += NotifyIcon_MouseClick;

                // Initialize protection status from settings
                try
                {
                    // The tooltip starts from the stored real-time setting, since nothing is
                    // paused at startup. If the settings load fails, the error is ignored and the
                    // tooltip keeps the 'active' text set above.
                    var settings = SettingsManager.Load();
                    _isRealTimeProtection = settings.RealTimeProtection;
                    UpdateProtectionStatus(settings.RealTimeProtection);
                }
                catch { }

                // Initialize status update timer
                if (_statusTimer == null)
                {
                    // 30000 ms gives a refresh every 30 seconds. A WinForms timer ticks through
                    // the creating thread's message loop, so this tick runs on the UI thread; it
                    // refreshes an open tray menu and restarts the summary cache refresh.
                    _statusTimer = new WinFormsTimer { Interval = 30000 }; // Check every 30 seconds
                    _statusTimer.Tick += (s, e) => UpdateProtectionStatusDisplay();
                    _statusTimer.Start();
                }

                LoggingService.LogInfo("System tray icon initialized", "SystemTrayService");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to initialize system tray icon", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Shows and restores the main window
        /// </summary>
        public void ShowWindow()
        {
            // After Exit has been confirmed, or after Dispose, the main window must stay hidden,
            // so restore requests are dropped.
            if (_exitRequested || _isDisposed)
                return;
            if (_mainWindow != null)
            {
                try
                {
                    // Show, then un-minimize, then Activate. An InvalidOperationException here,
                    // raised when the window is closing or already closed, ends the attempt
                    // without touching the native handle.
                    _mainWindow.Show();
                    _mainWindow.WindowState = WindowState.Normal;
                    _mainWindow.Activate();
                }
                catch (System.InvalidOperationException)
                {
                    return;
                }

                // Bring-to-front hack: briefly set Topmost to force the window above others
                try
                {
                    // Turning Topmost on and off lifts the window above other applications'
                    // windows without leaving it pinned on top. The second Activate focuses it in
                    // its final, non-topmost state.
                    _mainWindow.Topmost = true;
                    _mainWindow.Activate();
                    _mainWindow.Topmost = false;
                    _mainWindow.Activate();

                    // The handle is IntPtr.Zero when no native window exists yet, and then only
                    // the WPF calls above apply. Errors in this best-effort block are ignored
                    // because the window is already shown.
                    var hwnd = new WindowInteropHelper(_mainWindow).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        ShowWindow(hwnd, SwRestore);
                        SetForegroundWindow(hwnd);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Hides the main window to system tray
        /// </summary>
        public void HideWindow()
        {
            // Same guard as ShowWindow: no hide and no balloon after Exit or Dispose.
            if (_exitRequested || _isDisposed)
                return;
            if (_mainWindow != null)
            {
                try
                {
                    // If Hide throws because the window is closing, the 'minimized to tray'
                    // balloon is skipped as well.
                    _mainWindow.Hide();
                }
                catch (System.InvalidOperationException)
                {
                    return;
                }

                // Three-second balloon. It appears only while the tray icon is visible; see
                // ShowBalloonTip.
                ShowBalloonTip(L("AppTitle"), L("TrayBalloonMinimizedMessage"), WinFormsToolTipIcon.Info, 3000);
            }
        }

        /// <summary>
        /// Runs the action synchronously on the WPF UI thread and reports whether it ran. It
        /// returns false without running when the service is disposed, when there is no Application
        /// or dispatcher, or when dispatcher shutdown has started or finished; called on the UI
        /// thread itself, Invoke runs the action in place. Only InvalidOperationException becomes
        /// false. Any other exception from the action propagates to the caller, which is why each
        /// caller wraps the call in try/catch.
        /// </summary>
        private bool TryInvokeOnUi(Action action)
        {
            if (_isDisposed)
                return false;

            var dispatcher = WpfApp.Current?.Dispatcher;
            if (dispatcher == null)
                return false;

            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return false;

            try
            {
                dispatcher.Invoke(action);
                return true;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the protection status display
        /// </summary>
        private void UpdateProtectionStatusDisplay()
        {
            try
            {
                TryInvokeOnUi(() =>
                {
                    // Reloads settings on every tick, so changes made through other paths in the
                    // app show up in the menu switches.
                    var settings = SettingsManager.Load();
                    _isRealTimeProtection = settings.RealTimeProtection;
                    _isGameMode = settings.GameMode;
                    _isSilentMode = settings.SilentMode;
                    _isDarkMode = settings.DarkMode;

                    // Protection counts as active only when real-time protection is on and no
                    // pause is running. For example, RealTimeProtection=true during a pause gives
                    // false.
                    bool isActive = _isRealTimeProtection && !_isProtectionPaused;

                    // Called before the visibility check, so every tick also starts a background
                    // summary refresh while the menu is closed, and the next menu shows newer
                    // counts.
                    GetTraySummary(out var threat, out var scan);
                    // Only an open tray menu is refreshed; the tooltip text is changed separately
                    // through UpdateProtectionStatus.
                    if (_trayMenuWindow != null && _trayMenuWindow.IsVisible)
                    {
                        UpdateTrayMenuWindowContent(_trayMenuWindow, isActive, threat, scan);
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update protection status display", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Shows a balloon tip notification
        /// </summary>
        /// <param name="title">Notification title</param>
        /// <param name="message">Notification message</param>
        /// <param name="icon">Notification icon</param>
        /// <param name="timeout">Timeout in milliseconds</param>
        public void ShowBalloonTip(string title, string message, WinFormsToolTipIcon icon = WinFormsToolTipIcon.Info, int timeout = 5000)
        {
            try
            {
                // Balloons are skipped when the icon is missing or hidden. That is the case during
                // exit after HideUiForExit and after Dispose.
                if (_notifyIcon != null && _notifyIcon.Visible)
                {
                    _notifyIcon.BalloonTipTitle = title;
                    _notifyIcon.BalloonTipText = message;
                    _notifyIcon.BalloonTipIcon = icon;
                    // The timeout is passed to NotifyIcon.ShowBalloonTip in milliseconds, and
                    // Windows may apply its own display duration.
                    _notifyIcon.ShowBalloonTip(timeout);

                    LoggingService.LogDebug($"Balloon tip shown: {title} - {message}", "SystemTrayService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to show balloon tip", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Updates the tray icon based on protection status
        /// </summary>
        /// <param name="isActive">Whether protection is active</param>
        public void UpdateProtectionStatus(bool isActive)
        {
            // Only the hover tooltip changes; the icon image is the same in both states. Callers
            // pass the combined 'enabled and not paused' state.
            if (_notifyIcon != null)
            {
                _notifyIcon.Text = isActive ? L("TrayIconProtectionActiveText") : L("TrayIconProtectionInactiveText");
            }
        }

        /// <summary>
        /// Refreshes tray texts after language changes.
        /// </summary>
        public void RefreshLocalization()
        {
            // Updates the menu first, then the tooltip. Cached summary strings keep the language
            // they were built in until the background refresh started through this call replaces
            // them.
            UpdateProtectionStatusDisplay();
            try
            {
                var settings = SettingsManager.Load();
                _isRealTimeProtection = settings.RealTimeProtection;
                bool isActive = _isRealTimeProtection && !_isProtectionPaused;
                UpdateProtectionStatus(isActive);
            }
            catch { }
        }

        #region Event Handlers

        /// <summary>
        /// Handles double-click on tray icon to restore main window
        /// </summary>
        private void NotifyIcon_DoubleClick(object? sender, EventArgs e)
        {
            // Same restore path as the menu's show entry. It does nothing after Exit or Dispose,
            // though the action is still logged.
            ShowWindow();
            LoggingService.LogUserAction("Restored window from system tray (double-click)", "SystemTrayService");
        }

        /// <summary>
        /// Handles single-click on tray icon (no action)
        /// </summary>
        private void NotifyIcon_Click(object? sender, EventArgs e)
        {
            // No action on single-click
        }


        /// <summary>
        /// Handles mouse click on tray icon (right-click only)
        /// </summary>
        private void NotifyIcon_MouseClick(object? sender, WinFormsMouseEventArgs e)
        {
            // Left clicks do nothing. The right button opens the menu, which is a WPF window
            // rather than a WinForms ContextMenuStrip.
            if (e.Button == WinFormsMouseButtons.Right)
            {
                ShowTrayMenuWindow();
                LoggingService.LogDebug("Tray menu opened", "SystemTrayService");
            }
        }

        /// <summary>
        /// Shows the tray menu window
        /// </summary>
        private void ShowTrayMenuWindow()
        {
            try
            {
                // Without a WPF Application there is no dispatcher to create the menu window on.
                if (WpfApp.Current == null)
                    return;

                // Everything below runs on the UI thread, because it creates, shows and positions
                // a WPF window.
                TryInvokeOnUi(() =>
                {
                    // Close existing window if open
                    CloseTrayMenuWindow();

                    // Create new tray menu window
                    var trayWindow = new TrayMenuWindow();
                    // Stored before the handlers are wired, so the Closed handler below can
                    // compare against it.
                    _trayMenuWindow = trayWindow;

                    // Wire up event handlers
                    trayWindow.ShowHideRequested += () => ShowHide_Click(null, EventArgs.Empty);
                    // Each menu request maps to the matching click handler, called with a null
                    // sender and EventArgs.Empty, since none of the handlers reads them.
                    trayWindow.QuickScanRequested += () => QuickScan_Click(null, EventArgs.Empty);
                    trayWindow.DeepScanRequested += () => DeepScan_Click(null, EventArgs.Empty);
                    trayWindow.CustomScanRequested += () => CustomScan_Click(null, EventArgs.Empty);
                    trayWindow.ScanHistoryRequested += () => ScanHistory_Click(null, EventArgs.Empty);
                    trayWindow.QuarantineRequested += () => OpenQuarantine_Click(null, EventArgs.Empty);
                    trayWindow.ThreatsRequested += () => ViewThreats_Click(null, EventArgs.Empty);
                    trayWindow.StatisticsRequested += () => ViewStatistics_Click(null, EventArgs.Empty);
                    trayWindow.CheckUpdatesRequested += () => CheckUpdates_Click(null, EventArgs.Empty);
                    trayWindow.UpdateDatabaseRequested += () => UpdateDatabase_Click(null, EventArgs.Empty);
                    trayWindow.DiagnosticsRequested += () => SystemDiagnostics_Click(null, EventArgs.Empty);
                    trayWindow.SettingsRequested += () => OpenSettings_Click(null, EventArgs.Empty);
                    trayWindow.LogsRequested += () => ViewLogs_Click(null, EventArgs.Empty);
                    trayWindow.HelpRequested += () => OpenHelp_Click(null, EventArgs.Empty);
                    trayWindow.AboutRequested += () => About_Click(null, EventArgs.Empty);
                    trayWindow.ExitRequested += () => Exit_Click(null, EventArgs.Empty);

                    // When an Apply method returns false, the switch the user flipped is reset
                    // from the cached fields so that it matches the recorded state. Example:
                    // turning game mode on while settings cannot be saved throws before
                    // _isGameMode changes, so the switch goes back to off.
                    trayWindow.RealTimeProtectionToggled += isEnabled =>
                    {
                        if (!ApplyRealTimeProtection(isEnabled))
                        {
                            trayWindow.SetToggleStates(_isRealTimeProtection, _isProtectionPaused, _isGameMode, _isSilentMode, _isDarkMode);
                        }
                    };
                    trayWindow.PauseProtectionToggled += isPaused =>
                    {
                        if (!ApplyPauseProtection(isPaused))
                        {
                            trayWindow.SetToggleStates(_isRealTimeProtection, _isProtectionPaused, _isGameMode, _isSilentMode, _isDarkMode);
                        }
                    };
                    trayWindow.GameModeToggled += isEnabled =>
                    {
                        if (!ApplyGameMode(isEnabled))
                        {
                            trayWindow.SetToggleStates(_isRealTimeProtection, _isProtectionPaused, _isGameMode, _isSilentMode, _isDarkMode);
                        }
                    };
                    trayWindow.SilentModeToggled += isEnabled =>
                    {
                        if (!ApplySilentMode(isEnabled))
                        {
                            trayWindow.SetToggleStates(_isRealTimeProtection, _isProtectionPaused, _isGameMode, _isSilentMode, _isDarkMode);
                        }
                    };
                    trayWindow.DarkModeToggled += isEnabled =>
                    {
                        if (!ApplyDarkMode(isEnabled))
                        {
                            trayWindow.SetToggleStates(_isRealTimeProtection, _isProtectionPaused, _isGameMode, _isSilentMode, _isDarkMode);
                        }
                    };

                    // Clean up reference when window closes
                    trayWindow.Closed += (s, e) =>
                    {
                        // A menu closed by CloseTrayMenuWindow raises Closed after a newer menu
                        // may already be stored. The reference check keeps that late event from
                        // clearing the newer one.
                        if (ReferenceEquals(_trayMenuWindow, trayWindow))
                            _trayMenuWindow = null;
                    };

                    // Content is filled before Show, so the first layout pass measures the final
                    // texts.
                    UpdateTrayMenuWindowContent(trayWindow);

                    // Show the window first so UpdateLayout can measure it.
                    trayWindow.Show();
                    // UpdateLayout after Show gives real ActualWidth/ActualHeight values and a
                    // PresentationSource, and positioning needs both.
                    trayWindow.UpdateLayout();
                    PositionTrayMenuWindow(trayWindow);

                    // Bring to front
                    trayWindow.Activate();
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to show tray menu window", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Returns at once when no menu is open. The field is cleared in finally, so a Close that
        /// throws still leaves no stored reference.
        /// </summary>
        private void CloseTrayMenuWindow()
        {
            if (_trayMenuWindow == null) return;
            try
            {
                _trayMenuWindow.Close();
            }
            catch { }
            finally
            {
                _trayMenuWindow = null;
            }
        }

        /// <summary>
        /// Places the menu next to the tray according to the screen edge the taskbar occupies. That
        /// edge is found by comparing the working area with the full bounds of the monitor under
        /// the cursor. Worked example at 100% scaling: bounds 1920x1080, working-area bottom 1040
        /// (taskbar at the bottom), menu 300x400, cursor at (1800,1060). Then targetY = 1040-400-5
        /// = 635 and targetX = 1920-300-10 = 1610, and clamping gives Left = max(10,
        /// min(1610,1610)) = 1610 and Top = max(10, min(635,670)) = 635.
        /// </summary>
        private void PositionTrayMenuWindow(TrayMenuWindow trayWindow)
        {
            if (trayWindow == null) return;

            // Get cursor position and screen bounds
            var cursorPos = System.Windows.Forms.Cursor.Position;
            var screen = WinFormsScreen.FromPoint(cursorPos);
            // Screen and cursor values are in physical pixels; window placement uses device-independent units.
            var fromDevice = PresentationSource.FromVisual(trayWindow)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
            // TransformFromDevice divides by the DPI scale: at 150%, a physical 2880x1620 screen
            // becomes 1920x1080 units. If the window has no PresentationSource yet, the identity
            // matrix leaves the values unscaled.
            var workingArea = System.Windows.Rect.Transform(new System.Windows.Rect(screen.WorkingArea.X, screen.WorkingArea.Y, screen.WorkingArea.Width, screen.WorkingArea.Height), fromDevice);
            var bounds = System.Windows.Rect.Transform(new System.Windows.Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height), fromDevice);
            var cursor = fromDevice.Transform(new WpfPoint(cursorPos.X, cursorPos.Y));

            // Ensure window is measured before positioning
            trayWindow.UpdateLayout();
            // Read after the earlier layout passes; before the window has been laid out, these
            // values would be 0.
            double menuWidth = trayWindow.ActualWidth;
            double menuHeight = trayWindow.ActualHeight;

            // The first matching edge wins: bottom, then top, then right, and otherwise left or no
            // reserved edge. Only the bottom and top branches take the horizontal position from
            // the screen's right edge.
            double targetX;
            double targetY;

            // Adjust if not enough space at bottom or if taskbar is at bottom
            if (workingArea.Bottom < bounds.Bottom)
            {
                // Taskbar at bottom: position above cursor
                targetY = workingArea.Bottom - menuHeight - 5;
                // Adjust X to the right edge if near it
                targetX = bounds.Right - menuWidth - 10;
                
                // Final check: if menu would block cursor, move it up
                if (cursor.Y < targetY) targetY = cursor.Y - menuHeight - 5;
            }
            else if (workingArea.Top > bounds.Top)
            {
                // Taskbar at top: position below cursor
                targetY = cursor.Y + 10;
                targetX = bounds.Right - menuWidth - 10;
            }
            else if (workingArea.Right < bounds.Right)
            {
                // Taskbar at right: position to the left
                targetX = workingArea.Right - menuWidth - 5;
                // Ends 5 units above the cursor but never above a point 10 units below the working
                // area's top. For example, cursor.Y 200 with a height of 400 gives max(-205, 10) =
                // 10 when the top is 0.
                targetY = Math.Max(cursor.Y - menuHeight - 5, workingArea.Top + 10);
            }
            else
            {
                // Taskbar at left or center: position to the right
                targetX = workingArea.Left + 5;
                targetY = Math.Max(cursor.Y - menuHeight - 5, workingArea.Top + 10);
            }

            // Final boundary clamping
            trayWindow.Left = Math.Max(bounds.Left + 10, Math.Min(targetX, bounds.Right - menuWidth - 10));
            trayWindow.Top = Math.Max(bounds.Top + 10, Math.Min(targetY, bounds.Bottom - menuHeight - 10));
        }

        /// <summary>
        /// Pushes the header, summary and toggle states into the menu. The overrides come from
        /// UpdateProtectionStatusDisplay, which has just computed them. The summary overrides are
        /// used only when both are non-null; otherwise both texts are fetched again.
        /// </summary>
        private void UpdateTrayMenuWindowContent(TrayMenuWindow trayWindow, bool? isActiveOverride = null, string? threatTextOverride = null, string? lastScanTextOverride = null)
        {
            if (trayWindow == null) return;

            // Refresh internal settings cache if possible
            try 
            {
                // If the load fails, the previous cached values are kept instead of resetting the
                // switches.
                var settings = SettingsManager.Load();
                _isRealTimeProtection = settings.RealTimeProtection;
                _isGameMode = settings.GameMode;
                _isSilentMode = settings.SilentMode;
                _isDarkMode = settings.DarkMode;
            }
            catch { }

            // The label follows the main window's current visibility, so it offers 'show' while
            // the app is hidden in the tray.
            var showHideText = (_mainWindow == null || !_mainWindow.IsVisible)
                ? L("TrayMenuShowApp")
                : L("TrayMenuHideToTray");

            var isActive = isActiveOverride ?? (_isRealTimeProtection && !_isProtectionPaused);
            var protectionText = isActive
                ? L("TrayMenuProtectionActive")
                : L("TrayMenuProtectionInactive");

            var threatText = threatTextOverride;
            var lastScanText = lastScanTextOverride;
            if (threatText == null || lastScanText == null)
            {
                GetTraySummary(out threatText, out lastScanText);
            }

            trayWindow.SetHeader(protectionText, isActive, showHideText);
            trayWindow.SetSummary(threatText, lastScanText);
            trayWindow.SetToggleStates(_isRealTimeProtection, _isProtectionPaused, _isGameMode, _isSilentMode, _isDarkMode);
        }

        /// <summary>
        /// Returns at once with cached or default texts and never waits for the refresh it starts.
        /// The first menu after startup therefore shows the defaults, and later menus show what the
        /// last completed refresh stored.
        /// </summary>
        private void GetTraySummary(out string threatText, out string lastScanText)
        {
            threatText = _cachedThreatText ?? L("TrayMenuThreatsInQuarantineDefault");
            lastScanText = _cachedLastScanText ?? L("TrayMenuLastScanNever");

            RefreshTraySummaryCacheAsync();
        }

        /// <summary>
        /// Gathers the quarantine count and the last scan date on a thread-pool thread. Each part
        /// is tried separately, and a part that throws leaves its cached text unchanged instead of
        /// overwriting it with null.
        /// </summary>
        private void RefreshTraySummaryCacheAsync()
        {
            if (_traySummaryRefreshInFlight)
                return;

            _traySummaryRefreshInFlight = true;

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    string? nextThreatText = null;
                    string? nextLastScanText = null;

                    try
                    {
                        var quarantinedCount = QuarantineService.GetAllQuarantinedFiles().Count;
                        nextThreatText = LF("TrayMenuThreatsInQuarantineFormat", quarantinedCount);
                    }
                    catch { }

                    try
                    {
                        var stats = ScanHistoryService.GetStatistics();
                        // "g" is the current culture's short date plus short time; the text is
                        // formatted only when a date exists.
                        var lastDateText = stats.LastScanDate?.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
                        nextLastScanText = stats.LastScanDate.HasValue
                            ? LF("TrayMenuLastScanFormat", lastDateText)
                            : L("TrayMenuLastScanNever");
                    }
                    catch { }

                    if (nextThreatText != null)
                        _cachedThreatText = nextThreatText;
                    if (nextLastScanText != null)
                        _cachedLastScanText = nextLastScanText;
                }
                finally
                {
                    // Cleared in finally, so a failed refresh does not block later ones.
                    _traySummaryRefreshInFlight = false;
                }
            });
        }

        /// <summary>
        /// Toggles according to the main window's visibility at click time, the same check that
        /// chose the menu label when the menu was built.
        /// </summary>
        private void ShowHide_Click(object? sender, EventArgs e)
        {
            if (_mainWindow != null)
            {
                if (_mainWindow.IsVisible)
                {
                    HideWindow();
                    LoggingService.LogUserAction("Minimized to system tray", "SystemTrayService");
                }
                else
                {
                    ShowWindow();
                    LoggingService.LogUserAction("Restored window from system tray", "SystemTrayService");
                }
            }
        }

        private void QuickScan_Click(object? sender, EventArgs e)
        {
            try
            {
                // Restores the main window before the scan is started in it.
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    // When the window is not a MainWindow, no scan starts, but the log entry and
                    // the 'scan started' balloon still appear.
                    if (_mainWindow is MainWindow mainWindow)
                    {
                        mainWindow.TriggerQuickScan();
                    }

                    LoggingService.LogUserAction("Quick scan triggered from system tray", "SystemTrayService");
                    var scanType = L("ScanHistoryTypeQuick");
                    // Two-second balloon that uses the localized scan type both as the title and
                    // as the format argument.
                    ShowBalloonTip(
                        scanType,
                        LF("TrayBalloonScanStartedFormat", scanType),
                        WinFormsToolTipIcon.Info,
                        2000);
                });
            }
            catch (Exception ex)
            {
                // Reached by exceptions from ShowWindow or propagated out of Dispatcher.Invoke. An
                // InvalidOperationException inside the UI action is absorbed by TryInvokeOnUi and
                // shows no error box.
                LoggingService.LogError("Failed to trigger quick scan from tray", "SystemTrayService", ex);
                MessageBoxService.ShowError(L("TrayQuickScanStartFailedMessage"), L("CommonErrorTitle"));
            }
        }

        private void DeepScan_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    if (_mainWindow is MainWindow mainWindow)
                    {
                        // The call's result is not awaited, so the balloon below follows as soon
                        // as the call returns.
                        mainWindow.TriggerFullScanAsync();
                    }

                    LoggingService.LogUserAction("Deep scan triggered from system tray", "SystemTrayService");
                    var scanType = L("ScanHistoryTypeDeep");
                    ShowBalloonTip(
                        scanType,
                        LF("TrayBalloonScanStartedFormat", scanType),
                        WinFormsToolTipIcon.Info,
                        2000);
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to trigger deep scan from tray", "SystemTrayService", ex);
                MessageBoxService.ShowError(L("TrayDeepScanStartFailedMessage"), L("CommonErrorTitle"));
            }
        }

        private void CustomScan_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    if (_mainWindow is MainWindow mainWindow)
                    {
                        // Same pattern as the quick and deep scans, but without a balloon.
                        mainWindow.TriggerCustomScanAsync();
                    }

                    LoggingService.LogUserAction("Custom scan triggered from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to trigger custom scan from tray", "SystemTrayService", ex);
                MessageBoxService.ShowError(L("TrayCustomScanStartFailedMessage"), L("CommonErrorTitle"));
            }
        }

        private void ScanHistory_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    var historyWindow = new ScanHistoryWindow
                    {
                        Owner = _mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    // ShowDialog runs a nested message loop, so this lambda, and the menu event
                    // that called it, return only after the dialog closes; the log entry is
                    // written after that.
                    historyWindow.ShowDialog();
                    LoggingService.LogUserAction("Opened scan history from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open scan history from tray", "SystemTrayService", ex);
            }
        }

        private void OpenQuarantine_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    var quarantineWindow = new QuarantineManagerWindow
                    {
                        Owner = _mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    quarantineWindow.ShowDialog();
                    // Runs after the dialog closes and starts a new background summary refresh, so
                    // the quarantine count picks up restores or deletions made in the dialog.
                    UpdateProtectionStatusDisplay();
                    LoggingService.LogUserAction("Opened quarantine from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open quarantine from tray", "SystemTrayService", ex);
            }
        }

        private void ViewThreats_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    // Opens the same scan history dialog as ScanHistory_Click.
                    var historyWindow = new ScanHistoryWindow
                    {
                        Owner = _mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    historyWindow.ShowDialog();
                    LoggingService.LogUserAction("Opened threats view from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open threats view from tray", "SystemTrayService", ex);
            }
        }

        private void ViewStatistics_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    // Navigate to statistics page
                    if (_mainWindow is MainWindow mainWindow)
                    {
                        // Page key string that MainWindow.NavigateToPage interprets.
                        mainWindow.NavigateToPage("reports");
                    }
                    LoggingService.LogUserAction("Opened statistics from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open statistics from tray", "SystemTrayService", ex);
            }
        }

        private void CheckUpdates_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    var updateWindow = new UpdateWindow
                    {
                        Owner = _mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    updateWindow.ShowDialog();
                    LoggingService.LogUserAction("Checked for updates from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open updates from tray", "SystemTrayService", ex);
            }
        }

        private void UpdateDatabase_Click(object? sender, EventArgs e)
        {
            try
            {
                // Unlike the other actions, this one leaves the main window as it is. The update
                // is started on the UI thread, so the code after its await continues there. The
                // returned task is discarded, so exceptions from RunDatabaseUpdateAsync stay in
                // that task and do not reach the catch below.
                TryInvokeOnUi(() =>
                {
                    _ = RunDatabaseUpdateAsync();
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update database from tray", "SystemTrayService", ex);
            }
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // Refreshes the tooltip and any open menu with texts in the new language.
            RefreshLocalization();
        }

        /// <summary>
        /// Shows an 'updating' balloon and awaits the phishing database update. It then shows
        /// success with the Info icon, or failure with the Error icon when the result is false, for
        /// 3 seconds.
        /// </summary>
        private async System.Threading.Tasks.Task RunDatabaseUpdateAsync()
        {
            ShowBalloonTip(L("TrayBalloonDatabaseUpdateTitle"), L("TrayBalloonDatabaseUpdatingMessage"), WinFormsToolTipIcon.Info, 2000);

            var success = await PhishingProtectionService.Instance.UpdatePhishingDatabaseAsync();
            ShowBalloonTip(
                L("TrayBalloonDatabaseUpdateTitle"),
                success
                    ? L("TrayBalloonDatabaseUpdateSuccessMessage")
                    : L("TrayBalloonDatabaseUpdateFailedMessage"),
                success ? WinFormsToolTipIcon.Info : WinFormsToolTipIcon.Error,
                3000);

            LoggingService.LogUserAction("Updated database from system tray", "SystemTrayService");
        }

        private void SystemDiagnostics_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    var diagnosticsWindow = new SystemDiagnosticsWindow
                    {
                        Owner = _mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    diagnosticsWindow.ShowDialog();
                    LoggingService.LogUserAction("Opened system diagnostics from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open diagnostics from tray", "SystemTrayService", ex);
            }
        }

        private void OpenSettings_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    // Opens the settings page inside the main window rather than in a dialog.
                    if (_mainWindow is MainWindow mainWindow)
                    {
                        mainWindow.NavigateToPage("settings");
                    }
                    LoggingService.LogUserAction("Opened settings from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open settings from tray", "SystemTrayService", ex);
            }
        }

        private void ViewLogs_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    var logViewerWindow = new LogViewerWindow
                    {
                        Owner = _mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    logViewerWindow.ShowDialog();
                    LoggingService.LogUserAction("Opened logs from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open logs from tray", "SystemTrayService", ex);
            }
        }

        private void OpenHelp_Click(object? sender, EventArgs e)
        {
            try
            {
                ShowWindow();
                TryInvokeOnUi(() =>
                {
                    if (_mainWindow is MainWindow mainWindow)
                    {
                        // Help opens only when the main window is a MainWindow, because
                        // ShowHelpWindow uses it as both owner and theme source.
                        ShowHelpWindow(mainWindow);
                    }
                    LoggingService.LogUserAction("Opened help from system tray", "SystemTrayService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open help from tray", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Opens the help window
        /// </summary>
        private void ShowHelpWindow(MainWindow mainWin)
        {
            try
            {
                // A plain window hosting the Help control, 1000x640 units, centered on the main
                // window and modal to it.
                var helpWindow = new WpfWindow
                {
                    Owner = mainWin,
                    Title = L("HelpSupportCenterTitle"),
                    Width = 1000,
                    Height = 640,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = new Controls.Help()
                };

                // Uses the app's gradient brush when the resource resolves from the main window;
                // otherwise the window keeps its default background.
                var bgBrush = mainWin.TryFindResource("AppGradient") as WpfBrush;
                if (bgBrush != null)
                {
                    helpWindow.Background = bgBrush;
                }

                helpWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open help window", "SystemTrayService", ex);
                // The exception message is included in the localized error text.
                MessageBoxService.ShowError(
                    LF("HelpWindowOpenFailedMessageFormat", ex.Message),
                    L("CommonErrorTitle"));
            }
        }

        private void About_Click(object? sender, EventArgs e)
        {
            try
            {
                // The license status and the version go into one localized message. A missing
                // assembly version becomes the localized 'unknown' text.
                var licenseStatus = WordPressLicenseService.Instance.GetLicenseStatusText();
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? L("CommonUnknown");
                MessageBoxService.ShowInfo(
                    LF("TrayAboutMessageFormat", L("AppTitle"), version, licenseStatus),
                    L("TrayAboutTitle"));
                LoggingService.LogUserAction("Opened about from system tray", "SystemTrayService");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to show about from tray", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Çıkış isteğinde önce tepsi simgesini ve aktif pencereleri gizler; kullanıcı arayüzün hemen kapandığını görür.
        /// </summary>
        private void HideUiForExit()
        {
            // Hides windows instead of closing them, so they stay alive for the shutdown path in
            // MainWindow or Application.Shutdown. Each step has its own try, so a failure to hide
            // the icon still lets the windows be hidden.
            try
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Tray exit: tepsi ikonu gizlenemedi", "SystemTrayService", ex);
            }

            try
            {
                var app = WpfApp.Current;
                if (app != null)
                {
                    // Copies app.Windows into a list first, so the hide loop works on a fixed
                    // snapshot while windows change state.
                    var list = new System.Collections.Generic.List<WpfWindow>();
                    foreach (Window w in app.Windows)
                    {
                        list.Add(w);
                    }

                    foreach (var w in list)
                    {
                        try
                        {
                            w.Hide();
                        }
                        catch (System.InvalidOperationException)
                        {
                            // Pencere zaten kapanıyor
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Tray exit: pencereler gizlenemedi", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Asks for confirmation, marks the exit and hides the UI at once. The slow work then runs
        /// on a pool task: switching the protection service mode, arming a watchdog, and finally
        /// shutting the app down on the UI thread.
        /// </summary>
        private void Exit_Click(object? sender, EventArgs e)
        {
            try
            {
                // Checked both before and after the modal question. The dialog runs a nested
                // message loop, so a second Exit can arrive and finish while it is open.
                if (_exitRequested)
                    return;

                if (MessageBoxService.ShowQuestion(
                        L("TrayExitConfirmMessage"),
                        L("TrayExitConfirmTitle")) == MessageBoxResult.Yes)
                {
                    if (_exitRequested)
                        return;
                    // Set before any shutdown step. From here on, ShowWindow and HideWindow return
                    // early, so late restore requests cannot bring windows back.
                    _exitRequested = true;
                    LoggingService.LogUserAction("Application exit from system tray", "SystemTrayService");

                    HideUiForExit();

                    // Watchdog delay in seconds: 8 gives an 8000 ms sleep before
                    // Environment.Exit(0).
                    var cleanupTimeoutSeconds = 8;

                    // Çıkış sırasında servisi önce "projeyi izleyen nöbetçi" moduna al
                    // (koruma yalnız proje çalışırken aktif kalır), sonra servisi gerçekten durdur.
                    KorumaServisiIstemci.CikisSuruyor = true;
                    // The service calls can block for their wait limits (45 s to stop, then 30 s
                    // to start), so they run off the UI thread while the UI is already hidden. The
                    // watchdog starts only after they return, so its 8 seconds cover the shutdown
                    // step and not the service switch.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            var moduYazildi = KorumaServisiIstemci.NobetBayragiAyarla(true);
                            LoggingService.LogInfo(
                                moduYazildi
                                    ? "Tray exit: nobet bayragi yazildi, servis hafif modda yeniden baslatilacak"
                                    : "Tray exit: nobet bayragi yazilamadi, servis tamamen durdurulacak",
                                "SystemTrayService");

                            // A restart happens only when the stop succeeded and the flag was
                            // written. If the stop succeeded but the flag could not be written,
                            // the service is left stopped.
                            var durdu = KorumaServisiIstemci.ServisiDurdur(beklemeSn: 45);
                            if (durdu && moduYazildi)
                            {
                                var baslatildi = KorumaServisiIstemci.ServisiBaslat(beklemeSn: 30);
                                LoggingService.LogInfo(
                                    baslatildi
                                        ? "Tray exit: servis nobet modunda calisiyor"
                                        : "Tray exit: servis nobet modunda baslatilamadi (bir sonraki acilista baslar)",
                                    "SystemTrayService");
                            }
                            else if (!durdu)
                            {
                                LoggingService.LogWarning("Tray exit: servis 45 sn icinde durmadi; mod degisimi bir sonraki servis baslangicinda gecerli olur", "SystemTrayService");
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingService.LogError("Tray exit: koruma servisi modu degistirilemedi", "SystemTrayService", ex);
                        }

                        // Watchdog: kapanış takılırsa süreci hard-exit et.
                        var watchdogThread = new System.Threading.Thread(() =>
                        {
                            // Background thread, so it does not keep the process alive: when
                            // shutdown completes within the delay, the process ends before
                            // Environment.Exit runs.
                            System.Threading.Thread.Sleep(cleanupTimeoutSeconds * 1000);
                            LoggingService.LogWarning($"Tray exit: kapanis {cleanupTimeoutSeconds} sn icinde tamamlanmadi, surec zorla sonlandiriliyor", "SystemTrayService");
                            Environment.Exit(0);
                        })
                        { IsBackground = true, Name = "PeldanoExitWatchdog" };
                        watchdogThread.Start();

                        // Ana pencere yolunu yine de dene; UI thread bulunamazsa doğrudan Shutdown.
                        if (!TryInvokeOnUi(() =>
                        {
                            // On the UI thread, MainWindow's own exit path is preferred; any other
                            // window type gets Dispose and then Application.Shutdown directly.
                            if (_mainWindow is MainWindow mainWindow)
                            {
                                mainWindow.RequestApplicationExit();
                            }
                            else
                            {
                                Dispose();
                                WpfApp.Current?.Shutdown();
                            }
                        }))
                        {
                            // Fallback for when TryInvokeOnUi returned false (no dispatcher,
                            // shutdown already started, or already disposed). The watchdog still
                            // ends the process if this does not.
                            Dispose();
                            WpfApp.Current?.Shutdown();
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error during exit from tray", "SystemTrayService", ex);
            }
        }

        /// <summary>
        /// Starts or stops the real-time monitor on a pool thread so the tray stays responsive.
        /// Enabling counts as a success when IsEnabled() reports true after Start; stopping counts
        /// as a success unless it throws. Only a failed enable is rolled back: on the UI thread the
        /// setting is saved as false, the cache and tooltip are updated, the menu is refreshed, and
        /// a warning balloon appears. A failed disable is only logged.
        /// </summary>
        private void ApplyRealtimeStateInBackground(bool enable)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                bool success;
                try
                {
                    if (enable)
                    {
                        RealTimeMonitor.Instance.Start();
                        success = RealTimeMonitor.Instance.IsEnabled();
                    }
                    else
                    {
                        RealTimeMonitor.Instance.Stop();
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogError($"Gercek zamanli koruma durumu uygulanamadi (enable={enable})", "SystemTrayService", ex);
                    success = false;
                }

                if (enable && !success)
                {
                    // BeginInvoke queues the rollback without waiting for it; when there is no
                    // Application, the rollback is skipped.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            SettingsManager.Update(s => s.RealTimeProtection = false);
                            _isRealTimeProtection = false;
                            UpdateProtectionStatus(false);
                            UpdateProtectionStatusDisplay();
                            ShowBalloonTip(L("RealTimeProtection"), L("ProtectionServiceStartFailedMessage"), WinFormsToolTipIcon.Warning, 4000);
                        }
                        catch { }
                    }));
                }
            });
        }

        /// <summary>
        /// Saves the setting and the cache first, applies the change in the background, and returns
        /// true once the request is made. A failure to start is handled later by the rollback in
        /// ApplyRealtimeStateInBackground, not through this return value. False means some step in
        /// this method threw, for example saving settings.
        /// </summary>
        private bool ApplyRealTimeProtection(bool isEnabled)
        {
            try
            {
                var settings = SettingsManager.Load();
                settings.RealTimeProtection = isEnabled;
                SettingsManager.Save(settings);
                _isRealTimeProtection = isEnabled;

                ApplyRealtimeStateInBackground(isEnabled);

                // The tooltip shows 'inactive' while a pause is running, even though real-time
                // protection was just turned on.
                UpdateProtectionStatus(_isRealTimeProtection && !_isProtectionPaused);
                UpdateProtectionStatusDisplay();
                ShowBalloonTip(
                    L("RealTimeProtection"),
                    isEnabled
                        ? L("TrayBalloonRealtimeProtectionEnabled")
                        : L("TrayBalloonRealtimeProtectionDisabled"),
                    isEnabled ? WinFormsToolTipIcon.Info : WinFormsToolTipIcon.Warning,
                    3000);
                LoggingService.LogUserAction("Real-time protection " + (isEnabled ? "enabled" : "disabled") + " from tray", "SystemTrayService");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to toggle real-time protection", "SystemTrayService", ex);
                return false;
            }
        }

        /// <summary>
        /// Pause records a deadline 10 minutes ahead in settings, stops the monitor without
        /// touching the RealTimeProtection setting, and schedules an automatic resume. Resume,
        /// manual or by timer, clears the deadline and reapplies whatever RealTimeProtection holds,
        /// so a pause never changes the stored preference.
        /// </summary>
        private bool ApplyPauseProtection(bool isPaused)
        {
            try
            {
                _isProtectionPaused = isPaused;
                if (isPaused)
                {
                    SettingsManager.Update(s =>
                    {
                        s.ProtectionPausedUntil = DateTime.Now.AddMinutes(10);
                    });

                    ApplyRealtimeStateInBackground(false);

                    UpdateProtectionStatus(_isRealTimeProtection && !_isProtectionPaused);
                    UpdateProtectionStatusDisplay();
                    ShowBalloonTip(
                        L("TrayBalloonProtectionPausedTitle"),
                        L("TrayBalloonProtectionPausedMessage"),
                        WinFormsToolTipIcon.Warning,
                        3000);

                    // Any earlier pause timer is discarded, so pausing again restarts the full 10
                    // minutes.
                    _pauseResumeTimer?.Stop();
                    _pauseResumeTimer?.Dispose();
                    // 600000 ms is 10 minutes, matching the AddMinutes(10) deadline above. The
                    // timer exists only in this process.
                    _pauseResumeTimer = new WinFormsTimer { Interval = 600000 };
                    _pauseResumeTimer.Tick += (s, args) =>
                    {
                        // The tick stops and disposes its own timer first, so it fires only once.
                        _pauseResumeTimer!.Stop();
                        _pauseResumeTimer.Dispose();
                        _pauseResumeTimer = null;
                        _isProtectionPaused = false;

                        SettingsManager.Update(settings =>
                        {
                            settings.ProtectionPausedUntil = null;
                        });

                        var currentSettings = SettingsManager.Load();
                        // Reads the stored preference at resume time. If real-time protection was
                        // turned off during the pause, the monitor stays off.
                        ApplyRealtimeStateInBackground(currentSettings.RealTimeProtection);

                        // Nothing is paused any more, so the stored setting alone decides the
                        // tooltip.
                        UpdateProtectionStatus(currentSettings.RealTimeProtection);
                        UpdateProtectionStatusDisplay();
                        ShowBalloonTip(
                            L("TrayBalloonProtectionResumedTitle"),
                            L("TrayBalloonProtectionResumedAutoMessage"),
                            WinFormsToolTipIcon.Info, 
                            3000);
                    };
                    _pauseResumeTimer.Start();

                    LoggingService.LogUserAction("Protection paused from system tray", "SystemTrayService");
                }
                else
                {
                    // A manual resume cancels the pending automatic one.
                    _pauseResumeTimer?.Stop();
                    _pauseResumeTimer?.Dispose();
                    _pauseResumeTimer = null;

                    SettingsManager.Update(s =>
                    {
                        s.ProtectionPausedUntil = null;
                    });

                    var settings = SettingsManager.Load();
                    ApplyRealtimeStateInBackground(settings.RealTimeProtection);

                    UpdateProtectionStatus(settings.RealTimeProtection);
                    UpdateProtectionStatusDisplay();
                    ShowBalloonTip(
                        L("TrayBalloonProtectionResumedTitle"),
                        L("TrayBalloonProtectionResumedMessage"),
                        WinFormsToolTipIcon.Info, 
                        3000);
                    
                    LoggingService.LogUserAction("Protection resumed from system tray", "SystemTrayService");
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to pause/resume protection", "SystemTrayService", ex);
                return false;
            }
        }

        /// <summary>
        /// Saves the flag, updates the cache and shows a balloon; nothing in this method changes
        /// scanning behavior directly.
        /// </summary>
        private bool ApplyGameMode(bool isEnabled)
        {
            try
            {
                var settings = SettingsManager.Load();
                settings.GameMode = isEnabled;
                SettingsManager.Save(settings);
                _isGameMode = isEnabled;
                ShowBalloonTip(
                    L("SettingsGameMode"),
                    isEnabled
                        ? L("TrayBalloonGameModeEnabled")
                        : L("TrayBalloonGameModeDisabled"),
                    WinFormsToolTipIcon.Info,
                    2000);
                LoggingService.LogUserAction("Game mode " + (isEnabled ? "enabled" : "disabled") + " from tray", "SystemTrayService");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to toggle game mode", "SystemTrayService", ex);
                return false;
            }
        }

        private bool ApplySilentMode(bool isEnabled)
        {
            try
            {
                var settings = SettingsManager.Load();
                settings.SilentMode = isEnabled;
                SettingsManager.Save(settings);
                _isSilentMode = isEnabled;
                // Unlike game mode, silent mode is also passed to NotificationService right away.
                NotificationService.Instance.SetSilentMode(isEnabled);
                ShowBalloonTip(
                    L("SettingsSilentMode"),
                    isEnabled
                        ? L("TrayBalloonSilentModeEnabled")
                        : L("TrayBalloonSilentModeDisabled"),
                    WinFormsToolTipIcon.Info,
                    2000);
                LoggingService.LogUserAction("Silent mode " + (isEnabled ? "enabled" : "disabled") + " from tray", "SystemTrayService");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to toggle silent mode", "SystemTrayService", ex);
                return false;
            }
        }

        private bool ApplyDarkMode(bool isEnabled)
        {
            try
            {
                var settings = SettingsManager.Load();
                settings.DarkMode = isEnabled;
                SettingsManager.Save(settings);
                _isDarkMode = isEnabled;
                // The theme is applied immediately, and no balloon is shown for this toggle.
                ThemeManager.ApplyTheme(isEnabled);
                LoggingService.LogUserAction("Dark mode " + (isEnabled ? "enabled" : "disabled") + " from tray", "SystemTrayService");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to toggle dark mode", "SystemTrayService", ex);
                return false;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree: it returns the first descendant of
        /// type T, testing each child before that child's own subtree. It returns null for a null
        /// parent or when nothing matches, and the parent itself is never tested.
        /// </summary>
        private T? FindVisualChild<T>(System.Windows.DependencyObject? parent) where T : System.Windows.DependencyObject
        {
            if (parent == null) return null;
            int childrenCount = WpfVisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = WpfVisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    return typedChild;
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposes of resources used by the SystemTrayService
        /// </summary>
        public void Dispose()
        {
            // Standard dispose pattern: SuppressFinalize skips the finalizer once managed disposal
            // has run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of resources used by the SystemTrayService
        /// </summary>
        /// <param name="disposing">True if disposing managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Later calls find _isDisposed set and do nothing.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Unsubscribes first, so a language change during teardown cannot refresh a
                    // half-disposed service.
                    LanguageManager.LanguageChanged -= OnLanguageChanged;
                    // Close errors are swallowed inside CloseTrayMenuWindow, so teardown
                    // continues.
                    CloseTrayMenuWindow();
                    
                    // Dispose status timer
                    if (_statusTimer != null)
                    {
                        _statusTimer.Stop();
                        _statusTimer.Dispose();
                        _statusTimer = null;
                    }
                    
                    if (_pauseResumeTimer != null)
                    {
                        _pauseResumeTimer.Stop();
                        _pauseResumeTimer.Dispose();
                        _pauseResumeTimer = null;
                    }

                    if (_notifyIcon != null)
                    {
                        // Hiding before Dispose removes the icon from the notification area
                        // explicitly.
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                    }

                    // Clears the static reference only when it still points here, so disposing an
                    // older instance does not remove a newer one.
                    if (ReferenceEquals(Instance, this))
                    {
                        Instance = null;
                    }
                }
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Finalizer for the SystemTrayService
        /// </summary>
        ~SystemTrayService()
        {
            // The finalizer path touches no managed objects; it only marks the instance as
            // disposed.
            Dispose(false);
        }

        #endregion
    }
}
