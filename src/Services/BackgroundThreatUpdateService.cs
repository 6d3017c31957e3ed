/*
 * Runs threat-data updates in the background on two System.Threading.Timer schedules: a full cycle
 * first after 30 seconds and then every 6 hours, and a CTI/SGB-only refresh first after 10 seconds
 * and then every minute. Start and Stop share the Sync lock so they create or dispose both timers
 * together. Each timer callback discards the returned task, so each Run method catches and logs
 * its own exceptions. An Interlocked flag per method makes a tick that arrives while the previous
 * run is still going return at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;

namespace SolleTec.Services
{
    internal static class BackgroundThreatUpdateService
    {
        private static readonly object Sync = new object();
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(6);
        private static readonly TimeSpan SgbUpdatePollInterval = TimeSpan.FromMinutes(1);
        private static Timer _timer;
        private static Timer _sgbTimer;
        private static int _running;
        /// <summary>
        /// Guards RunSgbUpdateAsync only; RunUpdateAsync calls the same SGB update under _running,
        /// so the two paths do not exclude each other.
        /// </summary>
        private static int _sgbRunning;

        public static void Start()
        {
            lock (Sync)
            {
                // Only _timer is checked, so a second Start keeps both existing timers; after Stop
                // both are null and Start builds fresh ones.
                if (_timer != null)
                    return;

                _timer = new Timer(_ => _ = RunUpdateAsync(), null, InitialDelay, UpdateInterval);

                // CTI/SGB her dakika yokluyor - duzenlemeler 6 saatlik
                // guncelleme dongusunu beklemeden yayinlansin.
                _sgbTimer = new Timer(_ => _ = RunSgbUpdateAsync(),
                    null, TimeSpan.FromSeconds(10), SgbUpdatePollInterval);

                LoggingService.LogInfo("Background threat database updates started", "BackgroundThreatUpdateService");
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                // Disposing stops further ticks; a run already in progress is not awaited here and
                // clears its own flag in finally.
                _timer?.Dispose();
                _timer = null;
                _sgbTimer?.Dispose();
                _sgbTimer = null;
            }
        }

        public static async Task RunSgbUpdateAsync()
        {
            // Exchange returns the old value: 1 means another run holds the flag, so this tick is
            // dropped rather than queued.
            if (Interlocked.Exchange(ref _sgbRunning, 1) == 1)
                return;

            try
            {
                var settings = SettingsManager.Load();
                await SgbThreatIntelService.Instance.UpdateAsync(settings, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingService.LogError(
                    "CTI/SGB threat intelligence background update failed",
                    "BackgroundThreatUpdateService",
                    ex);
            }
            finally
            {
                Interlocked.Exchange(ref _sgbRunning, 0);
            }
        }

        public static async Task RunUpdateAsync()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return;

            try
            {
                var settings = SettingsManager.Load();
                // With AntivirusUpdate off only the SGB update runs; definitions, YARA rules and
                // pending-sample upload are all skipped by this return, while finally still clears
                // _running.
                if (!settings.AntivirusUpdate)
                {
                    await SgbThreatIntelService.Instance.UpdateAsync(settings, false).ConfigureAwait(false);
                    return;
                }

                await SgbThreatIntelService.Instance.UpdateAsync(settings, false).ConfigureAwait(false);

                using (var updates = new UpdateService())
                {
                    // The result picks one of three paths: null only logs a skip; a non-blank
                    // ApplicationUrl calls BirKezBildir and then updates definitions with null,
                    // only if TanimGuncellemesiYapilandirildiMi is true; otherwise this info
                    // itself goes to UpdateVirusDefinitionsAsync.
                    UpdateInfo info = await updates.CheckForUpdatesAsync(sunucuyaSor: !SunucuGuncellemeBildirimi.SunucuDestekliyor);
                    if (info == null)
                    {
                        LoggingService.LogInfo("Threat database update skipped; no configured source", "BackgroundThreatUpdateService");
                    }
                    else if (!string.IsNullOrWhiteSpace(info.ApplicationUrl))
                    {
                        SunucuGuncellemeBildirimi.BirKezBildir(info.ApplicationVersion);
                        if (updates.TanimGuncellemesiYapilandirildiMi())
                        {
                            await updates.UpdateVirusDefinitionsAsync(null);
                        }
                    }
                    else
                    {
                        await updates.UpdateVirusDefinitionsAsync(info);
                    }

                    // YARA kurallari ayrı kaynak, ayrı kanal.
                    await YaraRuleFeedService.UpdateAsync();

                    // Bilinmeyen örnekler — "gönder & bekle" kuyruğu birikiyorsa
                    // güncelleme döngüsü sonunda da sunucuya gider.
                    if (settings.AutomaticSampleSubmission)
                        await ThreatHashStore.FlushPendingToServerAsync();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Background threat database update failed", "BackgroundThreatUpdateService", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }
    }
}
