/*
 * Startup splash window that applies the saved language and theme, waits two seconds, then opens
 * the main window and closes itself. ShutdownMode is switched to OnMainWindowClose after the new
 * main window is registered, so closing the splash does not end the application. If the main
 * window cannot be opened, the error is shown and the application shuts down with exit code 1. The
 * real-time monitor is started only after a successful hand-off, on a thread-pool task, and only
 * when settings enable it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// SplashScreen.xaml için etkileşim mantığı
    /// </summary>
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// Read once when the class is first used and shared by every splash instance.
        /// </summary>
        private static RealTimeMonitor monitorInstance = RealTimeMonitor.Instance;

        public SplashScreen()
        {
            InitializeComponent();
            LoggingService.LogInfo("Splash ekran olusturuldu",nameof(SplashScreen));
            var settings = SettingsManager.Load();
            LanguageManager.ApplyLanguage(settings.SelectedLanguage);
            ThemeManager.ApplyTheme(settings.DarkMode);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Settings are loaded again here, separately from the constructor's copy, and this
            // copy decides whether the monitor starts.
            var settings = SettingsManager.Load();

            LoggingService.LogInfo("Splash ekran yuklendi", nameof(SplashScreen));
            
            // 2 saniye beklet
            await Task.Delay(2000);
            
            try
            {
                // Ana pencereyi aç
                var mainWindow = new MainWindow();
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                mainWindow.Activate();
                
                // ShutdownMode'u OnMainWindowClose yap ki Splash kapandığında uygulama kapanmasın
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                
                // Splash ekranı kapat
                Close();
                
                LoggingService.LogInfo("Ana pencere acildi", nameof(SplashScreen));

            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to open main window", nameof(SplashScreen), ex);
                MessageBoxService.ShowError(ex.Message, Localizer.Get("CommonErrorTitle"));
                // Hata durumunda uygulama kapat
                Application.Current.Shutdown(1);
                // Returning here skips the monitor start below.
                return;
            }

            // Realtime Protection aktifse baslat
            if (settings.RealTimeProtection)
            {
                // The task is not awaited, so a failure in Start or in the balloon tip is only
                // logged and never reaches the UI thread. The balloon is requested with a 5000 ms
                // timeout and only when a tray service instance exists.
                _ = Task.Run(() =>
                {
                    try
                    {
                        monitorInstance.Start();

                        // Balloon notification göster
                        SystemTrayService.Instance?.ShowBalloonTip(
                            Localizer.Get("RealtimeProtectionEnabledTitle"),
                            Localizer.Get("RealtimeProtectionEnabledMessage"),
                            System.Windows.Forms.ToolTipIcon.Info,
                            5000
                        );
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError($"Failed to start real-time monitor on startup", nameof(SplashScreen), ex);
                    }
                });
            }
        }
    }
}
