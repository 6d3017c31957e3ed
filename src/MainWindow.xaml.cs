/*
 * Runs the application's main shell window. A sidebar of radio buttons drives NavigateTo, which
 * builds each page on first visit from a factory table, caches it and fills the header from
 * localized title keys. On load the window shows the dashboard, applies the saved theme and
 * refreshes the sidebar protection badge. At ContextIdle it then starts the tray icon, a
 * one-minute license label timer, and WMI watchers that either open a USB prompt window or run an
 * MTP scan with notifications. Closing hides the window to the tray unless RequestApplicationExit
 * or a runtime or dispatcher shutdown is under way; only then are the watchers, timer, tray and
 * static event subscriptions released.
 */
using SolleTec.Controls;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Models;
using SolleTec.Services;
using SolleTec.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using SolleTec.Properties;

namespace SolleTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// SetSidebarCollapsed gives SidebarColumn only these two widths, so changing either
        /// constant changes the sidebar's expanded or collapsed size.
        /// </summary>
        private const double SidebarExpandedWidth = 275;
        private const double SidebarCollapsedWidth = 93;
        /// <summary>
        /// Stays null until the deferred services start the watchers on a thread-pool thread, which
        /// is why MainWindow_Closing stops and disposes both watchers through null-conditional
        /// calls.
        /// </summary>
        private ManagementEventWatcher? usbInsertWatcher;
        private ManagementEventWatcher? portableDeviceWatcher;
        /// <summary>
        /// Static, so all watcher threads and window instances share it. Keys are a drive root such
        /// as "E:\" or "mtp:" plus a device name, compared case-insensitively. Each value is the
        /// UTC time of the last accepted prompt for that key, read by
        /// ShouldShowExternalDevicePrompt. The shown code only adds or overwrites entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> RecentExternalDevicePrompts =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A DispatcherTimer, so each Tick runs on the UI thread and can write lblLicenseStatus
        /// directly; it is created in InitializeLicenseStatus and stopped in MainWindow_Closing.
        /// </summary>
        private DispatcherTimer? licenseUpdateTimer; // Timer for license status updates
        /// <summary>
        /// Created lazily in InitializeDeferredWindowServices and left null if its constructor
        /// throws, so every use goes through a null-conditional call.
        /// </summary>
        private SystemTrayService? systemTrayService;
        /// <summary>
        /// Ensures the dropdown's OnClose handler is attached at most once, whether the dropdown
        /// was already in XAML at construction or is created on the first bell click.
        /// </summary>
        private bool _notificationDropdownHooked;
        /// <summary>
        /// Set only by RequestApplicationExit; while it is false and no shutdown is under way,
        /// MainWindow_Closing cancels the close and hides to the tray.
        /// </summary>
        private bool _isExplicitExitRequested;
        /// <summary>
        /// Maps a page key to a constructor delegate. Sidebar radios pass their CommandParameter
        /// string here through NavRadio_Checked, and SidebarSeciminiEsle matches the same strings
        /// with an ordinal comparison, so the keys must be spelled identically.
        /// </summary>
        private readonly Dictionary<string, Func<UIElement>> _pageFactories = new();
        /// <summary>
        /// Each page is built once and reused, so its state survives switching tabs.
        /// ReloadSettingsPage removes the "settings" entry to force a new instance. Fallback text
        /// blocks for unknown keys are never stored here.
        /// </summary>
        private readonly Dictionary<string, UIElement> _pageCache = new();
        /// <summary>
        /// Holds resource keys rather than text, so UpdatePageHeader can re-read them in the new
        /// language after a language change.
        /// </summary>
        private readonly Dictionary<string, (string TitleKey, string SubtitleKey)> _pageMeta = new();
        /// <summary>
        /// The last key passed to NavigateTo. UpdatePageHeader reads it, and TurHedefiniBul uses it
        /// to reject "page#control" tour targets on any other page.
        /// </summary>
        private string? _currentPageKey;
        /// <summary>
        /// While true, NavRadio_Checked ignores Checked events, so checking a radio from code does
        /// not start a second, nested NavigateTo.
        /// </summary>
        private bool _isNavigationInitializing;

        /// <summary>
        /// The setter only stores the dependency property value and does not resize anything;
        /// SetSidebarCollapsed updates both the property and the column width.
        /// </summary>
        public bool IsSidebarCollapsed
        {
            get => (bool)GetValue(IsSidebarCollapsedProperty);
            set => SetValue(IsSidebarCollapsedProperty, value);
        }

        /// <summary>
        /// Registered with a default of false and no change callback, so bindings see the value but
        /// the layout only follows through SetSidebarCollapsed.
        /// </summary>
        public static readonly DependencyProperty IsSidebarCollapsedProperty =
            DependencyProperty.Register(nameof(IsSidebarCollapsed), typeof(bool), typeof(MainWindow),
                new PropertyMetadata(false));

        /// <summary>
        /// InitializeComponent must run first, because the later steps touch named elements such as
        /// NotificationBadge and NotificationDropdownHost. The navigation tables are also filled
        /// here, before Loaded calls NavigateTo("dashboard").
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            // Event'leri bağla
            this.Loaded += MainWindow_Loaded;
            this.PreviewKeyDown += MainWindow_PreviewKeyDown;
            // Retry path for the automatic tour: if the window was hidden when the delayed check
            // ran, showing it again calls TanitimTurunuGerekirseBaslat, which returns at once
            // unless the window is loaded, visible and not yet attempted.
            this.IsVisibleChanged += delegate { TanitimTurunuGerekirseBaslat(); };
            InitializeNavigation();
            // LanguageManager.LanguageChanged is a static event and keeps this window reachable
            // until MainWindow_Closing unsubscribes it.
            LanguageManager.LanguageChanged += OnLanguageChanged;
            
            // Notification sistemi
            InitializeNotifications();
            
            StateChanged += MainWindow_StateChanged;
            // MainWindow_Closing decides whether a close request becomes a hide-to-tray or a real
            // shutdown with cleanup.
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Only registers delegates and resource keys; no page constructor runs here, so any
        /// failure inside a page constructor surfaces on that page's first visit.
        /// </summary>
        private void InitializeNavigation()
        {
            _pageFactories["dashboard"] = () => new Controls.StatusPage();
            _pageFactories["realtime"] = () => new Controls.RealTimeProtectionPage();
            _pageFactories["scan"] = () => new Controls.Protection();
            _pageFactories["web"] = () => new Controls.Privacy();
            _pageFactories["appcontrol"] = () => new Controls.AppControlPage();
            _pageFactories["firewall"] = () => new Controls.FirewallPage();
            _pageFactories["systemhealth"] = () => new Controls.SystemHealthPage();
            _pageFactories["quarantine"] = () => new Controls.QuarantinePage();
            _pageFactories["reports"] = () => new Controls.ReportsLogsPage();
            _pageFactories["peldanokoruma"] = () => new Controls.PeldanoKorumaPage();
            _pageFactories["olaymerkezi"] = () => new Controls.OlayMerkeziPage();
            // "containment" has a factory but no _pageMeta entry; UpdatePageHeader takes its
            // header text from a separate branch.
            _pageFactories["containment"] = () => new Controls.ContainmentPanel();
            _pageFactories["settings"] = () => new Controls.Settings();
            _pageFactories["account"] = () => new Controls.Account();
            _pageFactories["about"] = () => new Controls.AboutPage();

            // Title and subtitle keys are resolved through Localizer.Get each time the header is
            // drawn.
            _pageMeta["dashboard"] = ("NavDashboardTitle", "NavDashboardSubtitle");
            _pageMeta["realtime"] = ("NavRealTimeTitle", "NavRealTimeSubtitle");
            _pageMeta["scan"] = ("NavScanCenterTitle", "NavScanCenterSubtitle");
            _pageMeta["web"] = ("NavWebNetworkTitle", "NavWebNetworkSubtitle");
            _pageMeta["appcontrol"] = ("NavAppControlTitle", "NavAppControlSubtitle");
            _pageMeta["firewall"] = ("NavFirewallTitle", "NavFirewallSubtitle");
            _pageMeta["systemhealth"] = ("NavSystemHealthTitle", "NavSystemHealthSubtitle");
            _pageMeta["quarantine"] = ("NavQuarantineTitle", "NavQuarantineSubtitle");
            _pageMeta["reports"] = ("NavReportsTitle", "NavReportsSubtitle");
            _pageMeta["peldanokoruma"] = ("NavPeldanoKorumaTitle", "NavPeldanoKorumaSubtitle");
            _pageMeta["olaymerkezi"] = ("NavOlayMerkeziTitle", "NavOlayMerkeziSubtitle");
            _pageMeta["settings"] = ("NavSettingsTitle", "NavSettingsSubtitle");
            _pageMeta["account"] = ("NavAccountTitle", "NavAccountSubtitle");
            _pageMeta["about"] = ("NavAboutTitle", "NavAboutSubtitle");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag stays raised while the dashboard is first shown, so radio Checked events
            // fired during this initial selection do not navigate a second time.
            _isNavigationInitializing = true;
            NavigateTo("dashboard");
            _isNavigationInitializing = false;

            TanitimTurunuGerekirseBaslat();
            // Reapplies the property's current value to SidebarColumn, because a value set before
            // load would not yet have resized the column.
            SetSidebarCollapsed(IsSidebarCollapsed);

            ApplySavedTheme();

            // Fire-and-forget: the method catches and logs its own exceptions, so the discarded
            // task does not carry an unobserved fault.
            _ = RefreshSidebarProtectionStatusAsync();

            // Both callbacks are queued at ContextIdle, below input, background and render
            // priorities, so they run only after the first layout and the dashboard are done. They
            // run in the order queued, so the tray and watchers start before the setup-scan
            // question.
            Dispatcher.BeginInvoke(new Action(InitializeDeferredWindowServices), DispatcherPriority.ContextIdle);
            Dispatcher.BeginInvoke(new Action(PromptInitialSetupScanIfNeeded), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Each of the three services sits in its own guard, so a tray failure does not stop the
        /// license display, and neither stops USB detection.
        /// </summary>
        private void InitializeDeferredWindowServices()
        {
            try
            {
                // The ??= assignment means a repeated call keeps the existing tray service instead
                // of creating a second icon.
                systemTrayService ??= new SystemTrayService(this);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to initialize system tray service", "MainWindow", ex);
            }

            try
            {
                InitializeLicenseStatus();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to initialize license status", "MainWindow", ex);
            }

            // The WMI watchers are built and started on a thread-pool thread, off the UI thread.
            // The task is not awaited, and a failure is only logged. Watcher events arrive on WMI
            // threads, which is why the event handlers marshal UI work back to a dispatcher.
            Task.Run(() =>
            {
                try
                {
                    StartUsbDetection();
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to start USB detection", "MainWindow", ex);
                }
            });
        }

        /// <summary>
        /// An async void method queued by Loaded, so everything is inside the try; an exception
        /// escaping it would go to the dispatcher instead of the log. The question is asked only
        /// while InitialSetupScanPromptShown is false.
        /// </summary>
        private async void PromptInitialSetupScanIfNeeded()
        {
            try
            {
                UserSettings settings = SettingsManager.Load();
                if (settings.InitialSetupScanPromptShown)
                {
                    return;
                }

                MessageBoxResult result = MessageBoxService.ShowQuestion(
                    Localizer.Get("InitialSetupScanPromptMessage"));

                // The flag and the answer are saved before any scan starts, so declining, a failed
                // start, or closing the app during the scan all count as already asked, and the
                // question never repeats.
                settings.InitialSetupScanPromptShown = true;
                settings.InitialSetupScanAccepted = result == MessageBoxResult.Yes;
                SettingsManager.Save(settings);

                if (result == MessageBoxResult.Yes)
                {
                    // The start call runs on the thread pool, and its boolean result only decides
                    // whether a warning is shown. The await resumes on the UI thread, where the
                    // warning box is shown.
                    bool started = await Task.Run(() =>
                        KorumaServisiIstemci.BaslangicTaramayiBaslat());
                    if (!started)
                    {
                        MessageBoxService.ShowWarning(
                            Localizer.Get("InitialSetupScanStartFailedMessage"),
                            Localizer.Get("CommonWarningTitle"));
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to prompt initial setup scan", "MainWindow", ex);
            }
        }

        /// <summary>
        /// Kaydedilmiş temayı başlangıçta uygula
        /// </summary>
        private void ApplySavedTheme()
        {
            try
            {
                // Settings are read again on each call. If loading or applying throws, the current
                // theme stays as it is and the error is only logged.
                var settings = SettingsManager.Load();
                ThemeManager.ApplyTheme(settings.DarkMode);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply theme in main window", "MainWindow", ex);
            }
        }

        /// <summary>
        /// The toggle's checked state means collapsed; unchecking expands the sidebar.
        /// </summary>
        private void SidebarToggle_Checked(object sender, RoutedEventArgs e)
        {
            SetSidebarCollapsed(true);
        }

        private void SidebarToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            SetSidebarCollapsed(false);
        }

        /// <summary>
        /// Keeps the dependency property and the grid column in step. The null check covers calls
        /// made before the named column exists, in which case only the property changes. For
        /// example, true gives a width of 93 and false gives 275.
        /// </summary>
        private void SetSidebarCollapsed(bool collapsed)
        {
            IsSidebarCollapsed = collapsed;
            if (SidebarColumn == null)
            {
                return;
            }

            SidebarColumn.Width = new GridLength(collapsed ? SidebarCollapsedWidth : SidebarExpandedWidth);
        }

        /// <summary>
        /// Queries the security status on the thread pool and applies the result on the UI thread.
        /// Called on load and after every language change, so each call re-queries the status
        /// rather than reusing an earlier one.
        /// </summary>
        private async Task RefreshSidebarProtectionStatusAsync()
        {
            try
            {
                var securityStatus = await Task.Run(WindowsSecurityService.GetSecurityStatus);
                // Comparing with == true maps both a null status and IsSystemSecure == false to
                // the at-risk display.
                bool isSecure = securityStatus?.IsSystemSecure == true;

                // After the await this may already be the UI thread, in which case Invoke runs the
                // delegate inline. Either way, the text and brushes are set on the thread that
                // owns the elements.
                Dispatcher.Invoke(() =>
                {
                    // The text and the pill are both required; if either is missing, nothing is
                    // changed at all.
                    if (SidebarStatusText == null || SidebarStatusPill == null)
                    {
                        return;
                    }

                    SidebarStatusText.Text = isSecure
                        ? Localizer.Get("ProtectionStatusProtected")
                        : Localizer.Get("ProtectionStatusAtRisk");

                    // Both the pill background and its border are swapped between two fixed brush
                    // pairs, and new brush objects are created on each refresh.
                    if (isSecure)
                    {
                        SidebarStatusPill.Background = new SolidColorBrush(Color.FromRgb(25, 58, 42));
                        SidebarStatusPill.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 97, 68));
                    }
                    else
                    {
                        SidebarStatusPill.Background = new SolidColorBrush(Color.FromRgb(64, 42, 26));
                        SidebarStatusPill.BorderBrush = new SolidColorBrush(Color.FromRgb(122, 81, 45));
                    }

                    // The dot is optional: when it is absent, the text and pill still update.
                    if (SidebarStatusDot != null)
                    {
                        SidebarStatusDot.Fill = new SolidColorBrush(isSecure
                            ? Color.FromRgb(34, 197, 94)
                            : Color.FromRgb(239, 68, 68));
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to refresh sidebar protection status", "MainWindow", ex);
            }
        }

        /// <summary>
        /// Called from the constructor, before Loaded. It subscribes to the count event and draws
        /// the badge once. If XAML already placed a NotificationDropdown in the host, its close
        /// handler is hooked now instead of on the first bell click.
        /// </summary>
        private void InitializeNotifications()
        {
            try
            {
                // NotificationService event'ine abone ol
                NotificationService.Instance.OnNotificationCountChanged += OnNotificationCountChanged;
                
                // Badge'i ilk kez güncelle
                UpdateNotificationBadge();
                if (NotificationDropdownHost?.Content is Views.NotificationDropdown deferredDropdown)
                {
                    AttachNotificationDropdown(deferredDropdown);
                }
                
                LoggingService.LogInfo("Notification system initialized", "MainWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to initialize notifications", "MainWindow", ex);
            }
        }

        /// <summary>
        /// The event may be raised from any thread. The unreadCount argument is ignored:
        /// UpdateNotificationBadge re-reads the count on the UI thread, so a burst of events just
        /// produces repeated reads of the latest value.
        /// </summary>
        private void OnNotificationCountChanged(object? sender, int unreadCount)
        {
            // UI thread'de badge'i güncelle
            Dispatcher.BeginInvoke(new Action(UpdateNotificationBadge), DispatcherPriority.Background);
        }

        private void UpdateNotificationBadge()
        {
            try
            {
                // Read from the service on the UI thread at the moment of drawing, not taken from
                // the event argument.
                var unreadCount = NotificationService.Instance.GetUnreadCount();
                
                if (unreadCount > 0)
                {
                    NotificationBadge.Visibility = Visibility.Visible;
                    // The text never exceeds two characters: 3 shows "3", 9 shows "9", and 12
                    // shows "9+".
                    txtBadgeCount.Text = unreadCount > 9 ? "9+" : unreadCount.ToString();
                }
                else
                {
                    NotificationBadge.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update notification badge", "MainWindow", ex);
            }
        }

        /// <summary>
        /// The dropdown is created lazily before the popup opens. If creation fails, the host shows
        /// the fallback text and the popup still opens.
        /// </summary>
        private void BellToggle_Checked(object sender, RoutedEventArgs e)
        {
            EnsureNotificationDropdown();
            NotificationPopup.IsOpen = true;
            LoggingService.LogUserAction("Opened notification dropdown", "MainWindow");
        }

        /// <summary>
        /// The dropdown's OnClose handler unchecks this toggle and closes the popup itself, so this
        /// handler can run when the popup is already closed.
        /// </summary>
        private void BellToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            NotificationPopup.IsOpen = false;
        }
        
        /// <summary>
        /// Public shortcut to the "scan" page. Unlike NavigateToPage, it does not marshal to the UI
        /// thread, so callers must already be on it.
        /// </summary>
        public void SwitchToProtectionTab()
        {
            NavigateTo("scan");
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-enters itself through the
        /// synchronous Dispatcher.Invoke, so the caller blocks until navigation has finished.
        /// </summary>
        public void NavigateToPage(string pageKey)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => NavigateToPage(pageKey));
                return;
            }

            NavigateTo(pageKey);
        }

        /// <summary>
        /// Marshals like NavigateToPage. Removing the cached instance makes NavigateTo run the
        /// "settings" factory again, so a new Settings control replaces the old one in the content
        /// host.
        /// </summary>
        public void ReloadSettingsPage()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ReloadSettingsPage);
                return;
            }

            _pageCache.Remove("settings");
            NavigateTo("settings");
        }

        /// <summary>
        /// Switches to Protection tab and immediately starts quick scan
        /// Called from system tray right-click menu
        /// </summary>
        public void TriggerQuickScan()
        {
            try
            {
                // Show, restoring the window state and Activate bring the window back from the
                // tray or from minimized before the page switch.
                Show();
                WindowState = WindowState.Normal;
                Activate();

                NavigateTo("scan");
                
                // Wait for tab to render, then trigger scan
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // This callback runs at Loaded priority, after the layout work for the new
                    // content. GetScanCenterControl falls back to the cached page, or builds one,
                    // if the host holds something else.
                    var protectionControl = GetScanCenterControl();
                    if (protectionControl == null)
                    {
                        LoggingService.LogWarning(
                            "Protection control not available for quick scan", 
                            "MainWindow");
                        return;
                    }

                    // The user-action entry is written only after the awaited quick-scan call has
                    // finished.
                    await protectionControl.TriggerQuickScanFromTrayAsync();

                    LoggingService.LogUserAction(
                        "Quick scan triggered from system tray", 
                        "MainWindow");
                }), DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to trigger quick scan", "MainWindow", ex);
            }
        }
        
        /// <summary>
        /// Sets up two WMI subscriptions. Win32_VolumeChangeEvent with EventType 2 (device arrival)
        /// reports new volumes that get a drive root. The __InstanceCreationEvent query on
        /// Win32_PnPEntity is polled every 10 seconds and catches devices that expose no volume.
        /// Both watchers are kept in fields so MainWindow_Closing can stop them.
        /// </summary>
        private void StartUsbDetection()
        {
            var insertQuery = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2");
            usbInsertWatcher = new ManagementEventWatcher(insertQuery);
            usbInsertWatcher.EventArrived += UsbInserted_EventArrived;
            // If this first Start throws, the portable-device watcher below is never created; the
            // caller only logs the exception.
            usbInsertWatcher.Start();

            var portableQuery = new WqlEventQuery(
                "SELECT * FROM __InstanceCreationEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_PnPEntity'");
            portableDeviceWatcher = new ManagementEventWatcher(portableQuery);
            portableDeviceWatcher.EventArrived += PortableDevice_EventArrived;
            portableDeviceWatcher.Start();

            LoggingService.LogInfo(
                "USB/SD/MTP device detection started",
                "MainWindow");
        }

        /// <summary>
        /// Moves the work to the thread pool so the WMI delivery thread returns at once. Windows
        /// must be created on the application's dispatcher, hence the BeginInvoke. A drive root
        /// that was already prompted for in the last 30 seconds opens no new window.
        /// </summary>
        private void UsbInserted_EventArrived(object? sender, EventArrivedEventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    // Despite the variable name, this holds a root path such as "E:\", or null
                    // when no scannable external drive is found.
                    string? driveLetter = GetInsertedDrivePath(e);

                    if (!string.IsNullOrEmpty(driveLetter))
                    {
                        if (!ShouldShowExternalDevicePrompt(driveLetter))
                        {
                            return;
                        }

                        // Application.Current is null-checked because an event can arrive while
                        // the application is shutting down; in that case no window is created.
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var usbWindow = new Views.UsbDetectionWindow(driveLetter);
                            usbWindow.Show();
                        }), DispatcherPriority.Background);
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("USB detection event failed", "MainWindow", ex);
                }
            });
        }

        /// <summary>
        /// Every new Win32_PnPEntity reaches this handler, and IsPortableMtpDeviceEvent filters out
        /// everything else. The "mtp:" prefix keeps these keys apart from drive-root keys in the
        /// shared throttle. The flow is a security log entry, a "scan started" notification, the
        /// scan, and then a result notification.
        /// </summary>
        private void PortableDevice_EventArrived(object? sender, EventArrivedEventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!IsPortableMtpDeviceEvent(e, out string deviceName))
                    {
                        return;
                    }

                    if (!ShouldShowExternalDevicePrompt("mtp:" + deviceName))
                    {
                        return;
                    }

                    LoggingService.LogSecurity(
                        "Portable MTP/WPD device detected: " + deviceName,
                        "MainWindow");

                    NotificationService.Instance.AddNotification(
                        Localizer.Get("UsbNotificationScanStartedTitle"),
                        Localizer.Format("UsbMtpScanStartedMessageFormat", deviceName),
                        NotificationType.Info,
                        showToast: true,
                        priority: NotificationPriority.Normal);

                    // The scan call gets no device identifier, only a token.
                    // CancellationToken.None means nothing here can cancel it, and closing the
                    // window does not cancel it either.
                    MtpScanSummary summary = await MtpDeviceScanner.ScanConnectedDevicesAsync(System.Threading.CancellationToken.None);
                    // With ThreatsFound = 2, the notification uses High priority, the Error type
                    // and the threats-found title. With 0, it uses Normal priority, the Success
                    // type and the clean title. Devices, files and threats fill the message format
                    // in that order.
                    NotificationPriority priority = summary.ThreatsFound > 0 ? NotificationPriority.High : NotificationPriority.Normal;
                    NotificationType type = summary.ThreatsFound > 0 ? NotificationType.Error : NotificationType.Success;
                    NotificationService.Instance.AddNotification(
                        summary.ThreatsFound > 0
                            ? Localizer.Get("UsbNotificationThreatsFoundTitle")
                            : Localizer.Get("UsbNotificationScanCleanTitle"),
                        Localizer.Format(
                            "UsbMtpScanCompletedMessageFormat",
                            summary.DevicesScanned,
                            summary.FilesScanned,
                            summary.ThreatsFound),
                        type,
                        showToast: true,
                        priority: priority);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("MTP/WPD device scan failed", "MainWindow", ex);
                }
            });
        }

        /// <summary>
        /// Prefers the event's DriveName, normalized to exactly one trailing backslash ("E:" and
        /// "E:\" both become "E:\"), but only if it passes IsScannableExternalDrive. Otherwise,
        /// including when reading the event throws, it enumerates all drives. It returns null when
        /// no drive qualifies.
        /// </summary>
        private static string? GetInsertedDrivePath(EventArrivedEventArgs e)
        {
            try
            {
                var driveName = e?.NewEvent?["DriveName"]?.ToString();
                if (!string.IsNullOrWhiteSpace(driveName))
                {
                    string normalized = driveName.TrimEnd('\\') + "\\";
                    if (IsScannableExternalDrive(normalized))
                    {
                        return normalized;
                    }
                }
            }
            catch
            {
                // Fall through to safe drive enumeration.
            }

            // Despite the variable name, drives are ordered by TotalSize, so the largest
            // qualifying drive is chosen. TotalSize is read only on drives the filter has already
            // found ready.
            var newestRemovableOrExternalFixed = DriveInfo.GetDrives()
                .Where(d => IsScannableExternalDrive(d.RootDirectory.FullName))
                .OrderByDescending(d => d.TotalSize)
                .FirstOrDefault();

            return newestRemovableOrExternalFixed?.RootDirectory.FullName;
        }

        /// <summary>
        /// Rules in order: a blank path or a drive that is not ready gives false. A Removable drive
        /// gives true. Any type other than Fixed (network, optical, RAM) gives false. The Fixed
        /// drive holding the system directory gives false. Any other Fixed drive counts only if WMI
        /// ties it to a USB, removable or SD disk. Any exception gives false.
        /// </summary>
        private static bool IsScannableExternalDrive(string? rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                return false;
            }

            try
            {
                var drive = new DriveInfo(rootPath);
                if (!drive.IsReady)
                {
                    return false;
                }

                if (drive.DriveType == DriveType.Removable)
                {
                    return true;
                }

                if (drive.DriveType != DriveType.Fixed)
                {
                    return false;
                }

                // For a system directory of "C:\Windows\system32", the root is "C:\", compared
                // case-insensitively with the drive's root.
                string? systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
                if (string.Equals(drive.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Turns "E:\" into "E:", the form Win32_LogicalDisk uses for DeviceID.
                return IsUsbBackedLogicalDisk(drive.Name.TrimEnd('\\'));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Follows WMI associations from the logical disk to its partitions and then to their
        /// physical disks, and returns true at the first disk that matches. A WMI failure is logged
        /// as a warning and treated as not USB-backed.
        /// </summary>
        private static bool IsUsbBackedLogicalDisk(string driveName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(driveName))
                {
                    return false;
                }

                // Escapes backslashes and single quotes for the quoted WMI object-path literal; a
                // value like "E:" contains neither and passes unchanged.
                string escapedDeviceId = driveName.Replace("\\", "\\\\").Replace("'", "\\'");
                using var logicalDisk = new ManagementObject($"Win32_LogicalDisk.DeviceID='{escapedDeviceId}'");
                foreach (ManagementBaseObject partitionObject in logicalDisk.GetRelated("Win32_DiskPartition"))
                {
                    var partition = (ManagementObject)partitionObject;
                    foreach (ManagementObject disk in partition.GetRelated("Win32_DiskDrive"))
                    {
                        // Missing WMI properties become empty strings, which match none of the
                        // tests below.
                        string interfaceType = disk["InterfaceType"]?.ToString() ?? string.Empty;
                        string mediaType = disk["MediaType"]?.ToString() ?? string.Empty;
                        string model = disk["Model"]?.ToString() ?? string.Empty;
                        // Any partition whose disk matches USB, removable media or "SD" in its
                        // model makes the drive count as external. The "SD" check matches only the
                        // whole words SD, SDHC, SDXC or microSD, so "SSD" and SanDisk model
                        // numbers such as "SDSSDA240G" do not count.
                        if (interfaceType.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            mediaType.IndexOf("removable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            model.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            System.Text.RegularExpressions.Regex.IsMatch(model, @"\b(micro)?SD(HC|XC)?\b",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning($"USB backing check failed for {driveName}: {ex.Message}", "MainWindow");
            }

            return false;
        }

        /// <summary>
        /// The out parameter is assigned first, with a localized fallback, so callers always get a
        /// displayable name even when the result is false or an exception is caught.
        /// </summary>
        private static bool IsPortableMtpDeviceEvent(EventArrivedEventArgs e, out string deviceName)
        {
            deviceName = Localizer.Get("UsbPortableDeviceFallbackName");

            try
            {
                // TargetInstance holds the newly created Win32_PnPEntity. Any other event shape
                // yields null and is rejected.
                var target = e?.NewEvent?["TargetInstance"] as ManagementBaseObject;
                if (target == null)
                {
                    return false;
                }

                string name = target["Name"]?.ToString() ?? string.Empty;
                string pnpClass = target["PNPClass"]?.ToString() ?? string.Empty;
                string service = target["Service"]?.ToString() ?? string.Empty;
                string deviceId = target["DeviceID"]?.ToString() ?? string.Empty;

                // An empty or whitespace Name keeps the fallback name, and that name also becomes
                // part of the "mtp:" throttle key.
                deviceName = string.IsNullOrWhiteSpace(name)
                    ? deviceName
                    : name;

                // Any one of the six tests is enough. For example, PNPClass "WPD", service
                // "WUDFWpdMtp", or a name containing "Portable" each match on their own.
                return pnpClass.Equals("WPD", StringComparison.OrdinalIgnoreCase)
                    || service.Equals("WUDFWpdMtp", StringComparison.OrdinalIgnoreCase)
                    || name.IndexOf("MTP", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Portable", StringComparison.OrdinalIgnoreCase) >= 0
                    || deviceId.IndexOf("WPD", StringComparison.OrdinalIgnoreCase) >= 0
                    || deviceId.IndexOf("MTP", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throttles per key. The first sighting records the current time and returns true. A
        /// repeat within 30 seconds returns false without refreshing the stored time, so the window
        /// counts from the last accepted prompt: with a prompt at t=0 s, a repeat at t=20 s is
        /// refused and one at t=31 s is allowed.
        /// </summary>
        private static bool ShouldShowExternalDevicePrompt(string deviceKey)
        {
            // A blank key never prompts and never creates an entry.
            if (string.IsNullOrWhiteSpace(deviceKey))
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (RecentExternalDevicePrompts.TryGetValue(deviceKey, out DateTime lastSeen) &&
                now - lastSeen < TimeSpan.FromSeconds(30))
            {
                return false;
            }

            RecentExternalDevicePrompts[deviceKey] = now;
            return true;
        }
        
        /// <summary>
        /// DragMove throws unless the left button is down, so the ButtonState check guards the
        /// call.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MainWindow_StateChanged(object? sender, System.EventArgs e)
        {
        }
        
        /// <summary>
        /// Close requests such as the title-bar button or Alt+F4 are cancelled and the window is
        /// hidden to the tray. The only exceptions are when the exit flag is set, the runtime is
        /// shutting down, no Application exists, or its dispatcher is shutting down. Only past that
        /// check do the steps below release resources.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (!_isExplicitExitRequested &&
                !Environment.HasShutdownStarted &&
                System.Windows.Application.Current != null &&
                !System.Windows.Application.Current.Dispatcher.HasShutdownStarted)
            {
                e.Cancel = true;
                systemTrayService?.HideWindow();
                return;
            }

            // Cleanup order: the license timer, then each WMI watcher (stopped before it is
            // disposed), then the tray icon, then the static event handlers.
            licenseUpdateTimer?.Stop();
            
            // Stop USB detection
            usbInsertWatcher?.Stop();
            usbInsertWatcher?.Dispose();
            portableDeviceWatcher?.Stop();
            portableDeviceWatcher?.Dispose();
            
            // System tray service'i kapat
            systemTrayService?.Dispose();

            // Both LanguageManager and NotificationService hold static events, which would keep
            // this window reachable until these handlers are removed.
            LanguageManager.LanguageChanged -= OnLanguageChanged;
            
            // Notification event'ini unsubscribe et
            NotificationService.Instance.OnNotificationCountChanged -= OnNotificationCountChanged;
        }

        /// <summary>
        /// Dil değiştiğinde çağrılan metod
        /// Tüm UI text'lerini günceller
        /// </summary>
        private void OnLanguageChanged(object? sender, System.EventArgs e)
        {
            // License status'u yeni dil ile güncelle
            UpdateLicenseStatusDisplay();
            // Re-reads the header from the stored resource keys. Cached pages are not rebuilt
            // here.
            UpdatePageHeader();
            // Re-queries the security status as well as re-translating it, since the badge text is
            // set only inside that refresh.
            _ = RefreshSidebarProtectionStatusAsync();
            // The tray icon's menu text is refreshed through the service, which is skipped when
            // the service was never created.
            systemTrayService?.RefreshLocalization();
        }

        /// <summary>
        /// The flag is set before Close, so MainWindow_Closing lets the close through and runs its
        /// cleanup.
        /// </summary>
        public void RequestApplicationExit()
        {
            _isExplicitExitRequested = true;
            Close();
        }

        /// <summary>
        /// Resource key'den çevrilmiş metni döner (dil desteği için)
        /// </summary>
        private static string L(string key)
        {
            // Reads straight from the generated resource manager with the current UI culture. A
            // missing key comes back as "[Key]", so a gap shows up visibly in the interface
            // instead of as empty text.
            return Languages.Lang.ResourceManager.GetString(key,
                System.Globalization.CultureInfo.CurrentUICulture) ?? $"[{key}]";
        }
        
        /// <summary>
        /// License status initialize ve periyodik güncelleme
        /// </summary>
        private void InitializeLicenseStatus()
        {
            // Shows the status at once and then refreshes it every minute, so expiry and
            // remaining-day counts move forward without any user action.
            UpdateLicenseStatusDisplay();
            
            // Her dakika license durumunu kontrol et ve güncelle
            licenseUpdateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            licenseUpdateTimer.Tick += (s, e) => UpdateLicenseStatusDisplay();
            licenseUpdateTimer.Start();
            
            LoggingService.LogInfo("License status display initialized", "MainWindow");
        }
        
        /// <summary>
        /// License durumunu footer'da göster
        /// </summary>
        private void UpdateLicenseStatusDisplay()
        {
            try
            {
                // Picks one branch, in this order: no license gives "unknown"; expired by status
                // or date; trial by status or type; active and valid; the status "invalid"; and
                // finally a generic label. Any exception shows the error label. Each branch sets
                // the text, the foreground and the tooltip.
                var license = WordPressLicenseService.Instance.GetCurrentLicense();
                string cultureUnknown = L("CommonUnknown");

                if (license == null)
                {
                    lblLicenseStatus.Text = L("LicenseStatusUnknown");
                    lblLicenseStatus.Foreground = System.Windows.Media.Brushes.Gray;
                    lblLicenseStatus.ToolTip = L("LicenseTooltipUnknown");
                    return;
                }

                // Both values are lowercased and default to "trial", so a license with neither set
                // is shown as a trial.
                string licenseType = license.LicenseType?.ToLower() ?? "trial";
                string status = license.Status?.ToLower() ?? "trial";

                // Only the active branch reads this flag. An "active" license whose IsValid is
                // false skips that branch and falls through to the generic label.
                bool isValid = license.IsValid && (status == "active" || status == "trial");

                // Expiry is tested first, so an expired trial shows the expired text rather than
                // the trial text. The date is compared with local DateTime.Now.
                if (status == "expired" || (license.ExpirationDate.HasValue && license.ExpirationDate.Value < DateTime.Now))
                {
                    lblLicenseStatus.Text = L("LicenseStatusExpired");
                    lblLicenseStatus.Foreground = System.Windows.Media.Brushes.Red;
                    string expiredOn = license.ExpirationDate?.ToString("MMM dd, yyyy") ?? cultureUnknown;
                    lblLicenseStatus.ToolTip = string.Format(CultureInfo.CurrentUICulture,
                        L("LicenseTooltipExpired"), licenseType, expiredOn);
                }
                else if (status == "trial" || licenseType == "trial")
                {
                    // Defaults to 30 when there is no expiration date. With a date, the fractional
                    // day count is truncated: 5.9 days becomes 5 and shows orange (7 or less),
                    // 20.2 becomes 20 and uses the accent brush, and 0.5 becomes 0 and shows the
                    // trial-expired text.
                    int daysRemaining = 30;
                    if (license.ExpirationDate.HasValue)
                    {
                        daysRemaining = (int)(license.ExpirationDate.Value - DateTime.Now).TotalDays;
                        if (daysRemaining < 0) daysRemaining = 0;
                    }

                    if (daysRemaining > 0)
                    {
                        // Passed as an extra format argument so the resource text can add a plural
                        // ending: 1 gives an empty string, and any other count gives "s".
                        string dayId = daysRemaining == 1 ? "" : "s";
                        lblLicenseStatus.Text = string.Format(CultureInfo.CurrentUICulture,
                            L("LicenseStatusTrialRemaining"), daysRemaining, dayId);
                        // Uses the theme's AppAccentBrush when the resource exists; otherwise it
                        // converts the fixed hex literal into a brush.
                        var accentBrush = TryFindResource("AppAccentBrush") as System.Windows.Media.Brush
                            ?? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F4C04D")!;
                        lblLicenseStatus.Foreground = daysRemaining <= 7
                            ? System.Windows.Media.Brushes.Orange
                            : accentBrush;
                    }
                    else
                    {
                        lblLicenseStatus.Text = L("LicenseStatusTrialExpired");
                        lblLicenseStatus.Foreground = System.Windows.Media.Brushes.Red;
                    }
                    // A trial without an expiration date shows the lifetime text in place of a
                    // date in its tooltip.
                    string trialExpiry = license.ExpirationDate?.ToString("MMM dd, yyyy") ?? L("LicenseLifetimeValue");
                    lblLicenseStatus.ToolTip = string.Format(CultureInfo.CurrentUICulture,
                        L("LicenseTooltipTrial"), status, daysRemaining, trialExpiry);
                }
                else if (status == "active" && isValid)
                {
                    // Capitalizes only the first character, so "premium" becomes "Premium". An
                    // empty LicenseType cannot be indexed, and the exception ends in the catch
                    // block's error label.
                    string licenseTypeDisplay = char.ToUpper(licenseType[0]) + licenseType.Substring(1);

                    if (license.ExpirationDate.HasValue)
                    {
                        // Truncated like the trial count. For example, 45.3 days gives 45 and
                        // shows LimeGreen, 12 gives Orange (30 or less), and 0.4 days gives 0 and
                        // shows the type-expired text.
                        int daysRemaining = (int)(license.ExpirationDate.Value - DateTime.Now).TotalDays;
                        if (daysRemaining > 0)
                        {
                            string dayId = daysRemaining == 1 ? "" : "s";
                            lblLicenseStatus.Text = string.Format(CultureInfo.CurrentUICulture,
                                L("LicenseStatusActiveRemaining"), licenseTypeDisplay, daysRemaining, dayId);
                            lblLicenseStatus.Foreground = daysRemaining <= 30
                                ? System.Windows.Media.Brushes.Orange
                                : System.Windows.Media.Brushes.LimeGreen;
                        }
                        else
                        {
                            lblLicenseStatus.Text = string.Format(CultureInfo.CurrentUICulture,
                                L("LicenseStatusTypeExpired"), licenseTypeDisplay);
                            lblLicenseStatus.Foreground = System.Windows.Media.Brushes.Red;
                        }
                    }
                    else
                    {
                        lblLicenseStatus.Text = string.Format(CultureInfo.CurrentUICulture,
                            L("LicenseStatusLifetime"), licenseTypeDisplay);
                        lblLicenseStatus.Foreground = System.Windows.Media.Brushes.LimeGreen;
                    }

                    string activeExpiry = license.ExpirationDate?.ToString("MMM dd, yyyy") ?? cultureUnknown;
                    // Prefers the customer name, then the email, then the localized "unknown".
                    string customerInfo = license.CustomerName ?? license.CustomerEmail ?? cultureUnknown;
                    lblLicenseStatus.ToolTip = string.Format(CultureInfo.CurrentUICulture,
                        L("LicenseTooltipActive"), licenseTypeDisplay, customerInfo, activeExpiry);
                }
                else if (status == "invalid")
                {
                    lblLicenseStatus.Text = L("LicenseStatusInvalid");
                    lblLicenseStatus.Foreground = System.Windows.Media.Brushes.Red;
                    lblLicenseStatus.ToolTip = string.Format(CultureInfo.CurrentUICulture,
                        L("LicenseTooltipInvalid"), licenseType);
                }
                else
                {
                    lblLicenseStatus.Text = string.Format(CultureInfo.CurrentUICulture,
                        L("LicenseStatusGeneric"), licenseType);
                    lblLicenseStatus.Foreground = System.Windows.Media.Brushes.Gray;
                    lblLicenseStatus.ToolTip = string.Format(CultureInfo.CurrentUICulture,
                        L("LicenseTooltipUnknownStatus"), licenseType, status);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the branches above, including from the license lookup, logs the
                // error and shows a gray error label instead of leaving stale text.
                LoggingService.LogError("Failed to update license status display", "MainWindow", ex);
                lblLicenseStatus.Text = L("LicenseStatusError");
                lblLicenseStatus.Foreground = System.Windows.Media.Brushes.Gray;
                lblLicenseStatus.ToolTip = L("LicenseTooltipError");
            }
        }
        
        /// <summary>
        /// License status display'ine tıklandığında çağrılır
        /// </summary>
        private void LicenseStatus_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // RequiresActivation decides the path: the About page for a license that needs
                // nothing, or the modal activation window otherwise.
                var license = WordPressLicenseService.Instance.GetCurrentLicense();

                // Aktivasyon gerekmiyorsa Hakkında sekmesini aç
                if (!WordPressLicenseService.RequiresActivation(license))
                {
                    NavigateTo("about");
                    UpdateLicenseStatusDisplay();
                    LoggingService.LogUserAction("Clicked license status - navigated to About tab", "MainWindow");
                    return;
                }

                LoggingService.LogUserAction("Clicked license status - opened activation window", "MainWindow");
                var activationWindow = new SerialKeyActivation
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // ShowDialog blocks here until the activation window closes. Owner and CenterOwner
                // keep it centred over this window.
                bool? result = activationWindow.ShowDialog();

                // Refreshed whatever the dialog result, since the license may have changed even if
                // the dialog was cancelled.
                UpdateLicenseStatusDisplay();

                if (result == true)
                {
                    NavigateTo("account");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to handle license status click", "MainWindow", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("AccountActivationOpenFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Only a RadioButton whose CommandParameter is a string navigates, and nothing happens
        /// while the initialization flag is raised.
        /// </summary>
        private void NavRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_isNavigationInitializing)
            {
                return;
            }

            if (sender is RadioButton radio && radio.CommandParameter is string pageKey)
            {
                NavigateTo(pageKey);
            }
        }

        /// <summary>
        /// Uygulama içinden bir sekmeye programatik geçiş için sidebar seçimini eşitler.
        /// Başlangıç kurulumu ile aynı yol: navigasyon ilklendirme bayrağı geçici olarak açılır.
        /// </summary>
        private void SidebarSeciminiEsle(string pageKey)
        {
            // Searches only NavPanel's direct children for the first RadioButton whose
            // CommandParameter equals the key (ordinal, case-sensitive). It checks that radio with
            // the flag raised, so the resulting Checked event does not call NavigateTo again. A
            // key with no matching radio leaves the selection unchanged.
            if (NavPanel == null)
            {
                return;
            }

            foreach (object? child in NavPanel.Children)
            {
                if (child is RadioButton radio
                    && radio.CommandParameter is string komut
                    && string.Equals(komut, pageKey, StringComparison.Ordinal))
                {
                    if (radio.IsChecked != true)
                    {
                        bool eski = _isNavigationInitializing;
                        _isNavigationInitializing = true;
                        try
                        {
                            radio.IsChecked = true;
                        }
                        finally
                        {
                            // Restores the previous value instead of forcing false, so a call made
                            // during Loaded, where the flag is already true, leaves it true.
                            _isNavigationInitializing = eski;
                        }
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Tur hedef anahtarını arayüzdeki bir öğeye çözümler.
        /// Formatlar:
        ///   "@finder"                           — özellik bulucu düğmesi
        ///   "KomutParametresi"                  — kenar çubuğu düğmesi
        ///   "sekme#OgeAdi" (hedef sekme)        — o sekmede x:Name verilmiş bir denetim
        /// </summary>
        private FrameworkElement? TurHedefiniBul(string hedef)
        {
            // A "page#name" target resolves only when that page is current, and otherwise returns
            // null. A separator at index 0 is not treated as one, so "#x" is looked up as a
            // sidebar key.
            if (hedef == "@finder")
            {
                return FinderButton;
            }

            int ayirac = hedef.IndexOf('#');
            if (ayirac > 0)
            {
                // Sekme#denetim  (hedef sekmede x:Name verilmiş denetim)
                string sayfa = hedef.Substring(0, ayirac);
                if (!string.Equals(_currentPageKey, sayfa, StringComparison.Ordinal))
                {
                    return null;
                }

                // FindName searches the page's own name scope first. When it fails, AdiylaBul
                // walks the logical tree matching on Name.
                var icerik = MainContentHost.Content as FrameworkElement;
                string ad = hedef.Substring(ayirac + 1);
                return icerik?.FindName(ad) as FrameworkElement
                    ?? AdiylaBul(icerik, ad, 0);
            }

            if (NavPanel != null)
            {
                foreach (object? child in NavPanel.Children)
                {
                    if (child is RadioButton radio
                        && radio.CommandParameter is string komut
                        && string.Equals(komut, hedef, StringComparison.Ordinal))
                    {
                        return radio;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search over the logical tree that returns the first element whose Name
        /// matches. It stops below depth 40, and template parts outside the logical tree are not
        /// found.
        /// </summary>
        private static FrameworkElement? AdiylaBul(System.Windows.DependencyObject? kok, string ad, int derinlik)
        {
            if (kok == null || derinlik > 40)
            {
                return null;
            }

            if (kok is FrameworkElement fe && fe.Name == ad)
            {
                return fe;
            }

            foreach (object? alt in System.Windows.LogicalTreeHelper.GetChildren(kok))
            {
                if (alt is System.Windows.DependencyObject dalt)
                {
                    var sonuc = AdiylaBul(dalt, ad, derinlik + 1);
                    if (sonuc != null)
                    {
                        return sonuc;
                    }
                }
            }

            return null;
        }
        
        // Tur olayı (Bitti) yalnız bir kez bağlanır; aksi hâlde her yeniden başlatmada
        // tamamlanma işleyicisi katlanırdı.
        private bool _turOtomatikDenendi;
        private bool _turOlayiBagli;

        /// <summary>
        /// Tanıtım turunu başlatır; adımlar sayfaları ve ad verilmiş kontrolleri hedefler.
        /// </summary>
        public void TanitimTurunuBaslat()
        {
            // Returns early when there is no TourLayer or a tour is already open, so repeated
            // calls never restart a tour in progress.
            try
            {
                if (TourLayer == null || TourLayer.Acik)
                {
                    return;
                }

                if (!_turOlayiBagli)
                {
                    _turOlayiBagli = true;
                    // Marks the flag only when it is not already set, avoiding a needless save,
                    // and then always returns to the dashboard, even if saving failed.
                    TourLayer.Bitti += delegate
                    {
                        try
                        {
                            // Mevcut ayarlar okunur; yalnız tur bayrağı işaretlenip kaydedilir.
                            UserSettings settings = SettingsManager.Load();
                            if (!settings.TanitimTuruGosterildi)
                            {
                                settings.TanitimTuruGosterildi = true;
                                SettingsManager.Save(settings);
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingService.LogError("Tanitim turu ayari kaydedilemedi", "MainWindow", ex);
                        }
                        NavigateTo("dashboard");
                    };
                }

                // Each page step is followed by steps inside that page, and each in-page step has
                // the same Sayfa as its target's prefix. This matters because TurHedefiniBul
                // resolves "page#name" only when that page is current. The last step targets the
                // finder button while the dashboard is shown.
                var adimlar = new List<TourOverlay.Adim>
                {
                    new() { Hedef = "dashboard",            Sayfa = "dashboard", BaslikAnahtari = "Tour1Title", GovdeAnahtari = "Tour1Body" },
                    new() { Hedef = "dashboard#ProtectionStatusPill", Sayfa = "dashboard", BaslikAnahtari = "TourInStatusTitle", GovdeAnahtari = "TourInStatusBody" },
                    new() { Hedef = "scan",                 Sayfa = "scan",      BaslikAnahtari = "Tour2Title", GovdeAnahtari = "Tour2Body" },
                    new() { Hedef = "scan#ButtonStackPanel",        Sayfa = "scan",      BaslikAnahtari = "TourInScanTitle", GovdeAnahtari = "TourInScanBody" },
                    new() { Hedef = "realtime",             Sayfa = "realtime",  BaslikAnahtari = "Tour3Title", GovdeAnahtari = "Tour3Body" },
                    new() { Hedef = "realtime#toggleRealTime",      Sayfa = "realtime",  BaslikAnahtari = "TourInRealtimeTitle", GovdeAnahtari = "TourInRealtimeBody" },
                    new() { Hedef = "quarantine",           Sayfa = "quarantine",BaslikAnahtari = "Tour4Title", GovdeAnahtari = "Tour4Body" },
                    new() { Hedef = "quarantine#btnKarantinaYoneticisi", Sayfa = "quarantine", BaslikAnahtari = "TourInQuarantineTitle", GovdeAnahtari = "TourInQuarantineBody" },
                    new() { Hedef = "peldanokoruma",        Sayfa = "peldanokoruma", BaslikAnahtari = "Tour5Title", GovdeAnahtari = "Tour5Body" },
                    new() { Hedef = "peldanokoruma#btnFidyeKurtarma", Sayfa = "peldanokoruma", BaslikAnahtari = "TourInRecoveryTitle", GovdeAnahtari = "TourInRecoveryBody" },
                    new() { Hedef = "peldanokoruma#btnShelterAyarlari", Sayfa = "peldanokoruma", BaslikAnahtari = "TourInShelterTitle", GovdeAnahtari = "TourInShelterBody" },
                    new() { Hedef = "olaymerkezi",          Sayfa = "olaymerkezi", BaslikAnahtari = "Tour6Title", GovdeAnahtari = "Tour6Body" },
                    new() { Hedef = "olaymerkezi#lstOlaylar",       Sayfa = "olaymerkezi", BaslikAnahtari = "TourInEventsTitle", GovdeAnahtari = "TourInEventsBody" },
                    new() { Hedef = "web",                  Sayfa = "web",       BaslikAnahtari = "Tour7Title", GovdeAnahtari = "Tour7Body" },
                    new() { Hedef = "web#btnViewBlockedSites",      Sayfa = "web",       BaslikAnahtari = "TourInBlockedTitle", GovdeAnahtari = "TourInBlockedBody" },
                    new() { Hedef = "settings",             Sayfa = "settings",  BaslikAnahtari = "Tour8Title", GovdeAnahtari = "Tour8Body" },
                    new() { Hedef = "settings#chkDarkMode",         Sayfa = "settings",  BaslikAnahtari = "TourInDarkTitle", GovdeAnahtari = "TourInDarkBody" },
                    new() { Hedef = "settings#btnCheckUpdates",     Sayfa = "settings",  BaslikAnahtari = "TourInUpdateTitle", GovdeAnahtari = "TourInUpdateBody" },
                    new() { Hedef = "@finder",              Sayfa = "dashboard", BaslikAnahtari = "Tour9Title", GovdeAnahtari = "Tour9Body" }
                };

                // Passes the target resolver and NavigateTo as delegates, so the overlay can
                // switch pages and find elements through this window's own logic.
                TourLayer.Baslat(adimlar, TurHedefiniBul, NavigateTo);
                LoggingService.LogUserAction("Tanitim turu baslatildi", "MainWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Tanitim turu baslatilamadi", "MainWindow", ex);
            }
        }

        /// <summary>
        /// Tur henüz gösterilmediyse turu otomatik başlatır (düzenin oturması için kısa bir
        /// gecikme uygulanır). Gecikme dolduğunda pencere görünür değilse, yeniden görünür
        /// olduğunda tekrar denenir. Tur bitince bayrak kalıcı kaydedilir.
        /// </summary>
        private void TanitimTurunuGerekirseBaslat()
        {
            // Runs at most once per attempt. The attempt flag is set before settings are read, so
            // a read failure or an already-shown tour is not retried in this session. Called from
            // Loaded and on every visibility change.
            if (_turOtomatikDenendi || !IsLoaded || !IsVisible)
            {
                return;
            }

            _turOtomatikDenendi = true;

            try
            {
                // If settings cannot be read, the tour is not auto-started and the flag stays set.
                if (SettingsManager.Load().TanitimTuruGosterildi)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            // Arayüzün oturması için kısa bir gecikme.
            var zamanlayici = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            // The timer is stopped on its first Tick, so it fires once after 1.5 seconds. It
            // resets the flag only when the window is hidden or minimized at that moment.
            zamanlayici.Tick += (_, _) =>
            {
                zamanlayici.Stop();
                if (IsVisible && WindowState != WindowState.Minimized)
                {
                    TanitimTurunuBaslat();
                }
                else
                {
                    // Pencere görünür olduğunda yeniden dene.
                    _turOtomatikDenendi = false;
                }
            };
            zamanlayici.Start();
        }

        private void FinderButton_Click(object sender, RoutedEventArgs e)
        {
            OzellikBulucuyuAc();
        }

        /// <summary>
        /// Ctrl+K ve F1 global kısayolları; tur açıkken tuşlar tura iletilir.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // A tunneling event, so the window sees keys before the focused control. While the
            // tour is open, every key goes to TusIsle and the shortcuts below are skipped.
            if (TourLayer != null && TourLayer.Acik)
            {
                TourLayer.TusIsle(e);
                return;
            }

            // The Control test uses a bit mask, so Ctrl+Shift+K also matches. F1 matches with any
            // modifiers.
            if ((e.Key == System.Windows.Input.Key.K &&
                 (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                 System.Windows.Input.ModifierKeys.Control) ||
                e.Key == System.Windows.Input.Key.F1)
            {
                // Marking the key handled stops the focused control from also receiving it.
                e.Handled = true;
                OzellikBulucuyuAc();
            }
        }

        /// <summary>Ctrl+K / F1 / "Nerede?" — ozellik bulucuyu acip secimi uygular.</summary>
        public void OzellikBulucuyuAc()
        {
            try
            {
                // Modal dialog owned by this window. A feature is applied only when the result is
                // true and Secilen is not null.
                var pencere = new Views.FeatureFinderWindow { Owner = this };
                bool? sonuc = pencere.ShowDialog();
                if (sonuc == true && pencere.Secilen != null)
                {
                    OzelligeGit(pencere.Secilen);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Ozellik bulucu acilamadi", "MainWindow", ex);
            }
        }

        /// <summary>Birlesik "Nerede?" sonucunu uygular: sekmeye gider ve ilgiliyse penceresini acar.</summary>
        private void OzelligeGit(Views.FeatureFinderWindow.Ozellik ozellik)
        {
            // Navigates first, so the tab is visible behind any window opened next. The switch
            // then opens the feature's window: "recovery" opens modeless with Show, and the others
            // open modal. A null or unknown Pencere reaches the default branch.
            try
            {
                // Once hedef sekmeyi gorunur yap
                if (!string.IsNullOrEmpty(ozellik.Sayfa))
                {
                    NavigateTo(ozellik.Sayfa);
                }

                // Ardindan ilgiliyse ozel pencereyi ac
                switch (ozellik.Pencere)
                {
                    case "tour":
                        TanitimTurunuBaslat();
                        break;
                    case "recovery":
                        new Views.RansomwareRecoveryWindow { Owner = this }.Show();
                        break;
                    case "shelter":
                        new Views.ShelterSettingsWindow { Owner = this }.ShowDialog();
                        break;
                    case "update":
                        new Views.UpdateWindow { Owner = this }.ShowDialog();
                        break;
                    case "support":
                        new Views.ContactSupportWindow { Owner = this }.ShowDialog();
                        break;
                    case "scanhistory":
                        new Views.ScanHistoryWindow { Owner = this }.ShowDialog();
                        break;
                    case "logs":
                        new Views.LogViewerWindow { Owner = this }.ShowDialog();
                        break;
                    case "blockedsites":
                        new Views.BlockedSitesWindow { Owner = this }.ShowDialog();
                        break;
                    default:
                        // pencere yok: yalnizca sekmeye git (yukarida yapildi)
                        break;
                }

                LoggingService.LogUserAction($"Nerede? ile acildi: {ozellik.Kimlik}", "MainWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Ozellik acilamadi: {ozellik.Kimlik}", "MainWindow", ex);
            }
        }

        /// <summary>
        /// Order matters. The key is stored first because UpdatePageHeader reads _currentPageKey.
        /// The sidebar is synced under the guard flag, then the content is swapped, then the header
        /// and actions are updated. A blank key is ignored, and an unknown key shows the fallback
        /// text with an "unknown" header.
        /// </summary>
        private void NavigateTo(string pageKey)
        {
            if (string.IsNullOrWhiteSpace(pageKey))
            {
                return;
            }

            _currentPageKey = pageKey;
            SidebarSeciminiEsle(pageKey);
            MainContentHost.Content = GetOrCreatePage(pageKey);
            UpdatePageHeader();
            UpdatePageActions(pageKey);
        }

        /// <summary>
        /// Cache first, then the factory, whose result is cached before it is returned. A factory
        /// exception is not caught here and reaches the caller. An unknown key gets a new, uncached
        /// fallback TextBlock each time.
        /// </summary>
        private UIElement GetOrCreatePage(string pageKey)
        {
            if (_pageCache.TryGetValue(pageKey, out var cachedPage))
            {
                return cachedPage;
            }

            if (_pageFactories.TryGetValue(pageKey, out var factory))
            {
                var page = factory();
                _pageCache[pageKey] = page;
                return page;
            }

            return CreateTabFallback(pageKey);
        }

        /// <summary>
        /// Uses three sources in order: _pageMeta through Localizer, the "containment" special case
        /// through L, and otherwise the "unknown" title with an empty subtitle.
        /// </summary>
        private void UpdatePageHeader()
        {
            if (string.IsNullOrWhiteSpace(_currentPageKey))
            {
                return;
            }

            if (_pageMeta.TryGetValue(_currentPageKey, out var meta))
            {
                PageTitleText.Text = Localizer.Get(meta.TitleKey);
                PageSubtitleText.Text = Localizer.Get(meta.SubtitleKey);
                return;
            }

            if (_currentPageKey == "containment")
            {
                PageTitleText.Text = L("ContainmentPageTitle");
                PageSubtitleText.Text = L("ContainmentPageSubtitle");
                return;
            }

            PageTitleText.Text = Localizer.Get("CommonUnknown");
            PageSubtitleText.Text = string.Empty;
        }

        private void UpdatePageActions(string pageKey)
        {
            if (PageActionPanel == null)
            {
                return;
            }

            // The quick-action panel shows only on "dashboard" and "scan"; for example, "firewall"
            // collapses it.
            PageActionPanel.Visibility = pageKey == "dashboard" || pageKey == "scan"
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private TextBlock CreateTabFallback(string? pageKey)
        {
            // A null key, as passed by the dropdown failure path, is replaced by the localized
            // "unknown" before formatting.
            string safePageKey = pageKey ?? L("CommonUnknown");
            string message = Localizer.Format("TabLoadFailedMessageFormat", safePageKey);

            var text = new TextBlock
            {
                Text = message,
                Foreground = TryFindResource("AppTextSecondaryBrush") as Brush ?? Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12)
            };

            return text;
        }

        /// <summary>
        /// Looks at the visible content first, then the cache, then builds the page, which also
        /// caches it. It returns null only if the "scan" entry produces something other than
        /// Protection, such as the fallback text for a missing factory.
        /// </summary>
        private Protection? GetScanCenterControl()
        {
            if (MainContentHost?.Content is Protection visiblePage)
            {
                return visiblePage;
            }

            if (_pageCache.TryGetValue("scan", out var cachedPage) && cachedPage is Protection)
            {
                return (Protection)cachedPage;
            }

            return GetOrCreatePage("scan") as Protection;
        }

        /// <summary>
        /// An async void click handler. It navigates first so the scan page is visible, then awaits
        /// the same quick-scan entry point the tray uses.
        /// </summary>
        private async void ActionQuickScan_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo("scan");
            var scanControl = GetScanCenterControl();
            if (scanControl == null)
            {
                return;
            }

            await scanControl.TriggerQuickScanFromTrayAsync();
        }

        private async void ActionFullScan_Click(object sender, RoutedEventArgs e)
        {
            await TriggerFullScanAsync();
        }

        private async void ActionUpdateDatabase_Click(object sender, RoutedEventArgs e)
        {
            await TriggerDatabaseUpdateAsync();
        }

        /// <summary>
        /// Public and awaitable, so callers can wait for the deep scan call. It does not marshal to
        /// the UI thread, so callers must already be on it.
        /// </summary>
        public async Task TriggerFullScanAsync()
        {
            NavigateTo("scan");
            var scanControl = GetScanCenterControl();
            if (scanControl == null)
            {
                return;
            }

            await scanControl.TriggerDeepScanAsync();
        }

        /// <summary>
        /// Same pattern as TriggerFullScanAsync, but it awaits the custom-scan entry point.
        /// </summary>
        public async Task TriggerCustomScanAsync()
        {
            NavigateTo("scan");
            var scanControl = GetScanCenterControl();
            if (scanControl == null)
            {
                return;
            }

            await scanControl.TriggerCustomScanFromTrayAsync();
        }

        /// <summary>
        /// Disables the action button for the whole update and re-enables it in finally, whether
        /// the update returns true, returns false or throws. The button null checks let this run
        /// even if the element is absent.
        /// </summary>
        public async Task TriggerDatabaseUpdateAsync()
        {
            try
            {
                if (ActionUpdateDatabase != null)
                {
                    ActionUpdateDatabase.IsEnabled = false;
                }

                // A false result shows a warning, while an exception is logged and reported with
                // its message in an error box.
                var updateOk = await PhishingProtectionService.Instance.UpdatePhishingDatabaseAsync();
                if (updateOk)
                {
                    MessageBoxService.ShowInfo(
                        Localizer.Get("PrivacyUpdateDatabaseSuccessMessage"),
                        Localizer.Get("PrivacyUpdateDatabaseSuccessTitle"));
                }
                else
                {
                    MessageBoxService.ShowWarning(
                        Localizer.Get("PrivacyUpdateDatabaseFailedMessage"),
                        Localizer.Get("PrivacyUpdateDatabaseFailedTitle"));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update phishing database", "MainWindow", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("PrivacyUpdateDatabaseErrorMessageFormat", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
            finally
            {
                if (ActionUpdateDatabase != null)
                {
                    ActionUpdateDatabase.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Reuses a dropdown already in the host. On the first call it creates one, hooks OnClose
        /// and places it in the host. Returns null when the host is missing.
        /// </summary>
        private Views.NotificationDropdown? EnsureNotificationDropdown()
        {
            if (NotificationDropdownHost == null)
            {
                return null;
            }

            if (NotificationDropdownHost.Content is Views.NotificationDropdown existing)
            {
                return existing;
            }

            try
            {
                var dropdown = new Views.NotificationDropdown();
                AttachNotificationDropdown(dropdown);
                NotificationDropdownHost.Content = dropdown;
                return dropdown;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load notification dropdown", "MainWindow", ex);
                // The host then holds a TextBlock rather than a dropdown, so the next bell click
                // tries to create the dropdown again.
                NotificationDropdownHost.Content = CreateTabFallback(null);
                return null;
            }
        }

        /// <summary>
        /// Hooks at most once per window, so only the first dropdown passed in gets the handler.
        /// </summary>
        private void AttachNotificationDropdown(Views.NotificationDropdown dropdown)
        {
            if (_notificationDropdownHooked || dropdown == null)
            {
                return;
            }

            // Unchecking the toggle also raises BellToggle_Unchecked. Closing the popup here as
            // well keeps it shut even if the toggle was already unchecked.
            dropdown.OnClose += (s, e) =>
            {
                BellToggle.IsChecked = false;
                NotificationPopup.IsOpen = false;
            };
            _notificationDropdownHooked = true;
        }
    }
}
