using SolleTec.Base;
using SolleTec.Native;
using SolleTec.Services;
using System;
using System.Windows;
using System.Windows.Threading;

namespace SolleTec
{
    /// <summary>
    /// Starts the program: the services that run for its whole life, then the splash screen, which
    /// hands over to MainWindow. The shutdown mode starts as OnExplicitShutdown so that closing the
    /// splash does not end the program; the splash switches it to OnMainWindowClose.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            LoggingService.LogInfo("Uygulama baslatiliyor", nameof(App));

            // First run: a language from default-language.txt when none is saved yet.
            var settings = SettingsManager.Load();
            if (string.IsNullOrWhiteSpace(settings.SelectedLanguage))
            {
                string dil = LanguageManager.DetectPreferredLanguage();
                settings = SettingsManager.Update(s => s.SelectedLanguage = dil);
            }

            if (SiemTelemetriAyari.BilgilendirmeGosterilmeli(settings))
            {
                var bilgi = new Views.TelemetriBilgiWindow();
                bilgi.ShowDialog();
                if (bilgi.TelemetriAcik.HasValue)
                {
                    SettingsManager.Update(s => SiemTelemetriAyari.KarariKaydet(s, bilgi.TelemetriAcik.Value));
                    SiemTelemetriAyari.UygulaGercek(bilgi.TelemetriAcik.Value);
                }
            }

            // Started after the telemetry notice is answered, so no upload round runs while the
            // user is still deciding. Real-time protection is started by the splash screen.
            StartupSettingsService.ApplyStartupSettings(false);

            BrowserUrlProtectionService.Start(Dispatcher);
            ThreatPromptService.Start();
            BackgroundThreatUpdateService.Start();
            RealtimeProgressService.Start();
            SiemDurumYayinci.Instance.Baslat();
            if (SettingsManager.Load().BadUsbGuardEnabled)
            {
                BadUsbGuardService.Start(Dispatcher);
            }

            DllDiagnosticsService.RunStartupDiagnostics();

            new Views.SplashScreen().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LoggingService.LogInfo("Uygulama kapaniyor", nameof(App));
            try
            {
                BadUsbGuardService.Stop();
                SiemDurumYayinci.Instance.Durdur();
                RealtimeProgressService.Stop();
                BackgroundThreatUpdateService.Stop();
                ThreatPromptService.Stop();
                BrowserUrlProtectionService.Stop();
                PeldanoKatman.Cekirdek.PeldanoKatmanYonetici.Ornek.Durdur();
                NativeScanner.Shutdown();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Kapanis sirasinda hata", nameof(App), ex);
            }

            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ErrorRecoveryService.Instance.HandleCrash(e.Exception, "Dispatcher");
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                ErrorRecoveryService.Instance.HandleCrash(ex, "AppDomain");
            }
        }
    }
}
