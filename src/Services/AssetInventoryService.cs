/*
 * Collects a device inventory snapshot about once a day and publishes it as an "asset.inventory"
 * security event. Baslat starts a timer that first calls RaporGonderAsync after 5 minutes and then
 * every 24 hours. Each run awaits the vulnerability scan and builds a summary in OzetTopla on a
 * pool thread from the registry, WMI, user settings and the scan findings. It then copies the
 * summary's extra fields into an event and adds that event to the collector. The _busy flag drops
 * a tick while a run is still active, and each reader helper returns 0 or a fallback string
 * instead of throwing.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using Microsoft.Win32;

namespace SolleTec.Services
{
    /// <summary>
    /// Varlik envanteri: cihazdaki kurulu yazilim sayisi, OS build,
    /// son 30 gun hotfix sayisi, AV veritabani surumu, aktif koruma
    /// ozeti ve bulgu sayilarini gunde bir kez toplayip "asset.inventory"
    /// envanter raporu olayi olarak emit eder.
    /// Varolan WindowsVulnerabilityAuditService bulgulari yeniden
    /// tasnif edilmez; yalnizca sayilari ozetlenir.
    /// </summary>
    public sealed class AssetInventoryService
    {
        /// <summary>
        /// The instance is created on first access to Instance, and the private constructor
        /// prevents any other instance from being made.
        /// </summary>
        private static readonly Lazy<AssetInventoryService> Lazy = new Lazy<AssetInventoryService>(() => new AssetInventoryService());
        public static AssetInventoryService Instance { get { return Lazy.Value; } }

        /// <summary>
        /// Delay before the first report after Baslat; Periyot is the interval between later
        /// reports.
        /// </summary>
        private static readonly TimeSpan IlkGecikme = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan Periyot = TimeSpan.FromHours(24);

        /// <summary>
        /// Baslat and Durdur lock on _sync while they read and replace _timer, so interleaved calls
        /// cannot leave two timers running.
        /// </summary>
        private readonly object _sync = new object();
        private Timer _timer;
        /// <summary>
        /// Set to 1 while a report run is in progress and back to 0 in its finally block, using
        /// Interlocked.Exchange.
        /// </summary>
        private int _busy;

        private AssetInventoryService() { }

        public void Baslat()
        {
            lock (_sync)
            {
                // A second Baslat call does nothing while a timer exists. After Durdur, the next
                // call creates a fresh timer that again waits the full 5 minutes.
                if (_timer != null)
                {
                    return;
                }

                // The callback discards the returned task. RaporGonderAsync catches its own
                // exceptions, so nothing escapes onto the timer thread.
                _timer = new Timer(_ => _ = RaporGonderAsync(), null, IlkGecikme, Periyot);
            }
        }

        public void Durdur()
        {
            lock (_sync)
            {
                // Disposing the timer stops future ticks, but a run that has already started
                // continues to completion.
                _timer?.Dispose();
                _timer = null;
            }
        }

        private async Task RaporGonderAsync()
        {
            // Exchange stores 1 and returns the previous value. If that value was already 1, for
            // example because a scan outlasts the period, this tick is skipped rather than queued.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                return;
            }

            try
            {
                var bulgular = await WindowsVulnerabilityAuditService.Instance.ScanAsync().ConfigureAwait(false);
                // OzetTopla does blocking registry and WMI reads, so it runs on the thread pool
                // instead of the timer callback's continuation.
                var ozet = await Task.Run(() => OzetTopla(bulgular)).ConfigureAwait(false);

                // IliskiKimligi uses the UTC date in yyyyMMdd form, so every report made on the
                // same UTC day shares one correlation id.
                var olay = new OlayKaydi
                {
                    OlayKimligi = Guid.NewGuid().ToString("N"),
                    Zaman = DateTime.UtcNow,
                    OlayTuru = "asset.inventory",
                    Onem = OnemSeviyesi.Dusuk.ToString(),
                    Taxonomy = "asset.inventory",
                    Status = "detected",
                    Risk = "info",
                    CihazAdi = Environment.MachineName,
                    KullaniciAdi = Environment.UserName,
                    IliskiKimligi = "asset-" + DateTime.UtcNow.ToString("yyyyMMdd")
                };
                // The indexer overwrites existing keys, so a duplicate key from EkAlanlarOlustur
                // replaces any earlier value rather than throwing.
                foreach (var alan in AssetInventoryRaporu.EkAlanlarOlustur(ozet))
                {
                    olay.EkAlanlar[alan.Key] = alan.Value;
                }

                OlayToplayici.Ornek.GuvenlikOlayiEkle(olay);
                // The "open findings" figure in the log is High plus Medium; Low findings are left
                // out.
                LoggingService.LogInfo($"Varlik envanteri raporu olusturuldu: {ozet.KuruluYazilimSayisi} yazilim, " +
                                      $"{ozet.BulguYuksek + ozet.BulguOrta} acik bulgu", "AssetInventory");
            }
            catch (Exception ex)
            {
                // Any failure, including a failed scan, is logged at debug level only, and no
                // event is emitted until the next tick.
                LoggingService.LogDebug("Varlik envanteri raporu atlandi: " + ex.Message, "AssetInventory");
            }
            finally
            {
                // Clearing the flag in finally lets the next tick run even after this run failed.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private static AssetInventoryOzet OzetTopla(System.Collections.Generic.List<WindowsVulnerabilityFinding> bulgular)
        {
            // When no settings can be loaded, a default UserSettings supplies the protection
            // flags.
            var ayarlar = SettingsManager.Load() ?? new UserSettings();
            var ozet = new AssetInventoryOzet
            {
                KuruluYazilimSayisi = KuruluYazilimSayisiOku(),
                OsBuild = OsBuildOku(),
                HotfixSon30Gun = HotfixSayisiSon30Gun(),
                AvVeritabaniSurumu = AvVeritabaniSurumuOku(),
                GercekZamanliKoruma = ayarlar.RealTimeProtection,
                FidyeKorumasi = ayarlar.PeldanoKatmanEtkin,
                EdrEdx = ayarlar.EdrEdxEtkin,
                TarayiciKorumasi = ayarlar.BrowserProtection,
                UsbKorumasi = ayarlar.UsbProtection,
                GuvenlikDuvariPortKontrol = ayarlar.FirewallPortControlEnabled
            };

            // With null findings, the counters and IlkKritikBulgular stay as AssetInventoryOzet
            // initializes them.
            if (bulgular != null)
            {
                // Severity codes are compared case-insensitively, and codes other than High,
                // Medium or Low fall into no counter. For example, findings with codes High, high,
                // Medium and Critical give 2 high, 1 medium and 0 low.
                ozet.BulguYuksek = bulgular.Count(b => string.Equals(b.SeverityCode, "High", StringComparison.OrdinalIgnoreCase));
                ozet.BulguOrta = bulgular.Count(b => string.Equals(b.SeverityCode, "Medium", StringComparison.OrdinalIgnoreCase));
                ozet.BulguDusuk = bulgular.Count(b => string.Equals(b.SeverityCode, "Low", StringComparison.OrdinalIgnoreCase));
                // Titles of high-severity findings are taken in scan order. Blank titles are
                // removed before Take, so up to 10 non-blank titles are kept.
                ozet.IlkKritikBulgular = bulgular
                    .Where(b => string.Equals(b.SeverityCode, "High", StringComparison.OrdinalIgnoreCase))
                    .Select(b => b.Title)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Take(10)
                    .ToList();
            }

            return ozet;
        }

        /// <summary>
        /// Kurulu yazilim sayisi: 64-bit ve 32-bit Uninstall alt
        /// anahtarlarindaki DisplayName tasiyan kayit sayisi.
        /// </summary>
        private static int KuruluYazilimSayisiOku()
        {
            // Adds the counts from the two Uninstall paths; a path that is missing or unreadable
            // adds 0.
            return 0
                + UninstallSayisi(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
                + UninstallSayisi(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        }

        private static int UninstallSayisi(RegistryKey kok, string yol)
        {
            try
            {
                // OpenSubKey returns null when the path does not exist, which yields a count of 0.
                using (var key = kok.OpenSubKey(yol))
                {
                    if (key == null) return 0;
                    int sayi = 0;
                    foreach (var ad in key.GetSubKeyNames())
                    {
                        // Each subkey has its own try block, so one entry that cannot be opened is
                        // skipped while the rest are still counted.
                        try
                        {
                            using (var sub = key.OpenSubKey(ad))
                            {
                                // Only entries whose DisplayName is a non-blank string are
                                // counted. A missing or non-string value becomes null through "as"
                                // and is not counted.
                                if (!string.IsNullOrWhiteSpace(sub?.GetValue("DisplayName") as string))
                                {
                                    sayi++;
                                }
                            }
                        }
                        catch { }
                    }
                    return sayi;
                }
            }
            catch
            {
                // A failure opening or enumerating the root key also gives 0, which looks the same
                // as finding no software.
                return 0;
            }
        }

        private static string OsBuildOku()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // CurrentBuild is read as a string and UBR as a raw object. For example, build
                    // "22631" with UBR 100 formats as "22631.100", and a missing UBR leaves just
                    // "22631".
                    var build = key?.GetValue("CurrentBuild") as string;
                    var ubr = key?.GetValue("UBR");
                    if (!string.IsNullOrWhiteSpace(build))
                    {
                        return ubr != null ? $"{build}.{ubr}" : build;
                    }
                }
            }
            catch { }

            // Reached when the key is missing, CurrentBuild is blank, or a registry read throws.
            return Environment.OSVersion.Version.ToString();
        }

        private static int HotfixSayisiSon30Gun()
        {
            try
            {
                // The cutoff is UTC now minus 30 days. Parsed install dates have Unspecified kind,
                // so ToUniversalTime treats them as local time before comparing.
                var sinir = DateTime.UtcNow.AddDays(-30);
                int sayi = 0;
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering"))
                using (var sonuc = searcher.Get())
                {
                    foreach (ManagementObject o in sonuc)
                    {
                        // A null InstalledOn becomes an empty string, and TryParse fails on it.
                        // Dates that cannot be parsed in the current culture are skipped and not
                        // counted.
                        var tarihMetni = Convert.ToString(o["InstalledOn"]);
                        if (DateTime.TryParse(tarihMetni, out var tarih) && tarih.ToUniversalTime() >= sinir)
                        {
                            sayi++;
                        }
                    }
                }
                return sayi;
            }
            catch (Exception ex)
            {
                // For example, if WMI is unavailable or the query fails, the problem is logged and
                // the count is reported as 0.
                LoggingService.LogDebug("Hotfix sayimi okunamadi: " + ex.Message, "AssetInventory");
                return 0;
            }
        }

        private static string AvVeritabaniSurumuOku()
        {
            try
            {
                // The phishing service's database version is preferred. A null statistics object,
                // a blank version or an exception falls through to the assembly version.
                var surum = PhishingProtectionService.Instance.GetStatistics()?.DatabaseVersion;
                if (!string.IsNullOrWhiteSpace(surum))
                {
                    return surum;
                }
            }
            catch { }

            try
            {
                // Returns "unknown" when the assembly has no version or reading it throws.
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
