/*
 * Applies the saved user settings when the application starts. ApplyStartupSettings loads them
 * once through SettingsManager.Load and then runs the individual Apply steps in a fixed order.
 * Each step catches and logs its own exceptions, so one failing setting does not stop the later
 * ones; the outer catch mainly covers a failing load. Game mode, proxy and auto-update steps only
 * write the value to the log. ApplyRunAtStartup is public and can also be called on its own.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using SolleTec.Base;
using SolleTec.Localization;

namespace SolleTec.Services
{
    /// <summary>
    /// Startup'ta ayarları uygular
    /// </summary>
    public static class StartupSettingsService
    {
        /// <summary>
        /// Per-user Run key; Windows reads its values at logon to launch programs, and AppName
        /// below is the value name written there.
        /// </summary>
        private const string RegistryStartupPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "SolleTec";

        /// <summary>
        /// Uygulama başlangıcında tüm ayarları uygula
        /// </summary>
        public static void ApplyStartupSettings(bool applyRealtimeProtection = true)
        {
            // Exceptions from the individual steps never reach this catch because each step
            // swallows them; only a failure outside those steps, such as loading the settings,
            // lands here and skips everything after it.
            try
            {
                var settings = SettingsManager.Load();

                // RunAtStartup - Windows Registry'ye ekle/çıkar
                ApplyRunAtStartup(settings.RunAtStartup);

                // RealTimeProtection - Monitor'ü başlat/durdur
                if (applyRealtimeProtection)
                {
                    // Skipped when the caller passes false, in which case the monitor is neither
                    // started nor stopped here and its state is left to the later window flow.
                    ApplyRealTimeProtection(settings.RealTimeProtection);
                }
                else
                {
                    LoggingService.LogInfo("Real-time protection startup is deferred to splash/main window flow", nameof(StartupSettingsService));
                }

                // NotificationMode - Bildirim sistemi
                ApplyNotificationMode(settings.NotificationMode);

                // SilentMode - Sessiz mod
                ApplySilentMode(settings.SilentMode);

                // GameMode - Oyun modu
                ApplyGameMode(settings.GameMode);

                // UseProxy - Proxy ayarları
                ApplyProxySettings(settings.UseProxy);

                // AntivirusUpdate - Otomatik güncelleme
                ApplyAutoUpdate(settings.AntivirusUpdate);

                // EDR/EDX - kurumsal olay izleme katmanı
                ApplyEdrEdx(settings);

                // PeldanoKatman - otonom tehdit önleme motoru
                ApplyPeldanoKatman(settings);

                // Dil ayarını uygula
                try
                {
                    // Kept in its own try so a bad language value is logged separately and the
                    // final success message is still written.
                    LanguageManager.ApplyLanguage(settings.SelectedLanguage);
                    LoggingService.LogInfo($"Language applied: {settings.SelectedLanguage}", nameof(StartupSettingsService));
                }
                catch (Exception ex)
                {
                            LoggingService.LogError("Failed to apply language setting", nameof(StartupSettingsService), ex);
                }

                // Logged even if some steps above failed, since those failures were caught and
                // logged inside the steps.
                LoggingService.LogInfo("Startup settings applied successfully", nameof(StartupSettingsService));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply startup settings", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// Windows Startup kayıt defterini uygula
        /// </summary>
        public static void ApplyRunAtStartup(bool enabled)
        {
            try
            {
                // Opened writable under HKEY_CURRENT_USER, so the change affects only the current
                // Windows user; OpenSubKey returns null when the key does not exist, which is
                // logged before returning.
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryStartupPath, true))
                {
                    if (key == null)
                    {
                        LoggingService.LogError("Failed to open registry key for startup", nameof(StartupSettingsService), null);
                        return;
                    }

                    // The executable path of the running process is what gets registered, wrapped
                    // in quotes below so a path containing spaces is read as one command.
                    string appPath = Process.GetCurrentProcess().MainModule.FileName;

                    // Enabling overwrites any existing value with the same name, so calling this
                    // repeatedly with true leaves a single entry.
                    if (enabled)
                    {
                        // Startup'a ekle
                        key.SetValue(AppName, $"\"{appPath}\"");
                        LoggingService.LogInfo("Application added to Windows startup", nameof(StartupSettingsService));
                    }
                    else
                    {
                        // Startup'tan çıkar
                        if (key.GetValue(AppName) != null)
                        {
                            // With false as the second argument DeleteValue does not throw for a
                            // missing value; the GetValue check above makes the removal message
                            // appear only when an entry actually existed.
                            key.DeleteValue(AppName, false);
                            LoggingService.LogInfo("Application removed from Windows startup", nameof(StartupSettingsService));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply RunAtStartup setting", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// Real-time Protection'ı uygula
        /// </summary>
        private static void ApplyRealTimeProtection(bool enabled)
        {
            try
            {
                if (enabled)
                {
                    // Start and Stop are called on the shared RealTimeMonitor instance, so this
                    // changes the monitor for the whole process.
                    RealTimeMonitor.Instance.Start();
                    LoggingService.LogInfo("Real-time protection started on startup", nameof(StartupSettingsService));
                }
                else
                {
                    RealTimeMonitor.Instance.Stop();
                    LoggingService.LogInfo("Real-time protection disabled on startup", nameof(StartupSettingsService));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply RealTimeProtection setting", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// Notification Mode'u uygula
        /// </summary>
        private static void ApplyNotificationMode(bool enabled)
        {
            try
            {
                // Notification mode and silent mode are set in two separate calls on the same
                // NotificationService instance, notification mode first.
                NotificationService.Instance.SetNotificationMode(enabled);
                LoggingService.LogInfo($"Notification mode set to: {enabled}", nameof(StartupSettingsService));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply NotificationMode setting", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// Silent Mode'u uygula
        /// </summary>
        private static void ApplySilentMode(bool enabled)
        {
            try
            {
                NotificationService.Instance.SetSilentMode(enabled);
                LoggingService.LogInfo($"Silent mode set to: {enabled}", nameof(StartupSettingsService));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply SilentMode setting", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// Game Mode'u uygula
        /// </summary>
        private static void ApplyGameMode(bool enabled)
        {
            try
            {
                // Game Mode bilgi kaydı
                LoggingService.LogInfo($"Game mode set to: {enabled}", nameof(StartupSettingsService));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply GameMode setting", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// Proxy ayarlarını uygula
        /// </summary>
        private static void ApplyProxySettings(bool enabled)
        {
            try
            {
                // Proxy bilgi kaydı
                LoggingService.LogInfo($"Proxy settings set to: {enabled}", nameof(StartupSettingsService));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply UseProxy setting", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// Otomatik güncellemeleri uygula
        /// </summary>
        private static void ApplyAutoUpdate(bool enabled)
        {
            try
            {
                // Auto-update bilgi kaydı
                LoggingService.LogInfo($"Auto-update set to: {enabled}", nameof(StartupSettingsService));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply AntivirusUpdate setting", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// EDR/EDX motorlarının ayarlara göre başlatıldığı/durdurulduğu nokta
        /// </summary>
        private static void ApplyEdrEdx(UserSettings settings)
        {
            // With EdrEdxEtkin false and PeldanoKatmanEtkin true, the whole pipeline below is
            // still started. Example: EdrEdxEtkin false, PeldanoKatmanEtkin true gives the start
            // branch; both false gives the stop branch.
            try
            {
                // The event pipeline also runs when only PeldanoKatman is enabled, so that layer
                // keeps receiving events even with EdrEdx turned off.
                if (settings.EdrEdxEtkin || settings.PeldanoKatmanEtkin)
                {
                    // Start order is event collector, correlation engine, anomaly rule engine,
                    // then the response, upload, command-poll and inventory services.
                    EdrEdx.Altyapi.OlayToplayici.Ornek.Baslat();
                    EdrEdx.Altyapi.KorelasyonMotoru.Ornek.Baslat();
                    EdrEdx.Altyapi.AnomaliKuralMotoru.Ornek.Baslat();
                    AutomatedResponseService.Instance.Baslat();
                    SecurityEventUploadService.Instance.Baslat();
                    DeviceCommandPollService.Instance.Baslat();
                    AssetInventoryService.Instance.Baslat();
                }
                else
                {
                    // Stops in exactly the reverse of the start order above, services first and
                    // the event collector last.
                    AssetInventoryService.Instance.Durdur();
                    DeviceCommandPollService.Instance.Durdur();
                    AutomatedResponseService.Instance.Durdur();
                    SecurityEventUploadService.Instance.Durdur();
                    EdrEdx.Altyapi.AnomaliKuralMotoru.Ornek.Durdur();
                    EdrEdx.Altyapi.KorelasyonMotoru.Ornek.Durdur();
                    EdrEdx.Altyapi.OlayToplayici.Ornek.Durdur();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("EdrEdx baslangic ayarlari uygulanamadi", nameof(StartupSettingsService), ex);
            }
        }

        /// <summary>
        /// PeldanoKatman otonom tehdit onleme motorunu ayarlara gore calistirir/durdurur.
        /// </summary>
        private static void ApplyPeldanoKatman(UserSettings settings)
        {
            try
            {
                // Receives the whole settings object and decides start or stop itself; it runs
                // after ApplyEdrEdx, so the event pipeline has already been started whenever
                // PeldanoKatmanEtkin is set.
                SolleTec.PeldanoKatman.Cekirdek.PeldanoKatmanYonetici.Ornek.AyarlariUygula(settings);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("PeldanoKatman ayarlari uygulanamadi", nameof(StartupSettingsService), ex);
            }
        }
    }
}
