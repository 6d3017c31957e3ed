using System;
using System.Collections.Generic;

namespace SolleTec.Base
{
    /// <summary>
    /// The user's settings, stored as JSON in %APPDATA%\SolleTec\user_settings.json. A property
    /// missing from the file keeps the default given here.
    /// </summary>
    public class UserSettings
    {
        // General
        public bool RunAtStartup { get; set; } = true;
        public bool NotificationMode { get; set; } = true;
        public bool SilentMode { get; set; }
        public bool GameMode { get; set; }
        public bool UseProxy { get; set; }
        public bool DarkMode { get; set; }
        public string SelectedLanguage { get; set; } = "";
        public bool AntivirusUpdate { get; set; } = true;
        public bool InitialSetupScanPromptShown { get; set; }
        public bool InitialSetupScanAccepted { get; set; }
        public bool TanitimTuruGosterildi { get; set; }

        // Protection
        public bool RealTimeProtection { get; set; } = true;
        public DateTime? ProtectionPausedUntil { get; set; }
        public bool CloudProtection { get; set; } = true;
        public bool AutomaticSampleSubmission { get; set; }
        public bool FixThreatsAutomatically { get; set; }
        public bool NotifyMeToFixThreats { get; set; } = true;
        public bool QuarantineOnRemove { get; set; } = true;
        public bool MailProtection { get; set; } = true;
        public bool BrowserProtection { get; set; } = true;
        public bool UsbProtection { get; set; } = true;
        public bool FidyeAcilOverlay { get; set; } = true;

        // Scanning (ranges as ValidationService.ValidateScanSettings checks them)
        public string ScanFileType { get; set; } = "All";
        public bool SkipLargeFilesEnabled { get; set; }
        public int SkipFileSizeMB { get; set; } = 100;
        public int RecursionDepth { get; set; } = 10;
        public int ProtectionLevel { get; set; } = 50;
        public List<string> RecentCustomScanFolders { get; set; } = new List<string>();

        // Application control, firewall and devices
        public bool AppControlEnabled { get; set; }
        public bool OnlineLinkProtection { get; set; } = true;
        public bool BadUsbGuardEnabled { get; set; }
        public List<string> BadUsbTrustedKeyboards { get; set; } = new List<string>();
        public bool FirewallPortControlEnabled { get; set; }
        public List<FirewallPortRule> FirewallPortRules { get; set; } = new List<FirewallPortRule>();
        public List<FirewallAppRule> FirewallAppRules { get; set; } = new List<FirewallAppRule>();

        // Phishing and threat intelligence
        public bool PhishingProtection { get; set; } = true;
        public bool PhishingAutoUpdate { get; set; } = true;
        public bool PhishingBlockSuspicious { get; set; } = true;
        public bool PhishingShowWarnings { get; set; } = true;
        public bool PhishingLogBlocked { get; set; } = true;
        public bool SgbThreatIntelEnabled { get; set; } = true;
        public bool SgbAutoUpdateEnabled { get; set; } = true;
        public bool SgbDomainProtectionEnabled { get; set; } = true;
        public bool SgbUrlProtectionEnabled { get; set; } = true;
        public bool SgbIpProtectionEnabled { get; set; } = true;
        public bool SgbBrowserTrafficProtectionEnabled { get; set; } = true;
        /// <summary>The Settings page offers 1 to 3 minutes; readers clamp to 1..60.</summary>
        public int SgbUpdateIntervalMinutes { get; set; } = 1;
        public bool CtiThreatIntelEnabled { get; set; } = true;

        // Licence panel
        public string WooCommerceStoreUrl { get; set; } = "";
        public bool EnablePeriodicLicenseValidation { get; set; } = true;
        public int LicenseValidationIntervalMinutes { get; set; } = 60;

        // SIEM telemetry notice (KVKK)
        public bool SiemTelemetriKapali { get; set; }
        public string KvkkBilgiSurumu { get; set; } = "";

        // EDR/EDX
        public bool EdrEdxEtkin { get; set; } = true;
        /// <summary>Empty means the event store folder under the program's data folder.</summary>
        public string EdrEdxOlayDeposuYolu { get; set; } = "";
        public bool AnomaliKurallariOgrenmeModu { get; set; } = false;

        // PeldanoKatman (behaviour layer and versioned cache)
        public bool PeldanoKatmanEtkin { get; set; }
        public PeldanoKatmanModu PeldanoKatmanMod { get; set; } = PeldanoKatmanModu.SadeceIzleme;
        public string[] PeldanoKatmanIzlenenYollar { get; set; } = Array.Empty<string>();
        public int PeldanoKatmanOnbellekKotaMB { get; set; } = 512;
        public int PeldanoKatmanTaramaAraligiSaniye { get; set; } = 60;
        public int PeldanoKatmanEsiklerDakikadaMaksDosya { get; set; } = 200;
        public int PeldanoKatmanEsiklerYenidenAdlandirmaPatlamasi { get; set; } = 30;
    }

    public class FirewallPortRule
    {
        public string Protocol { get; set; } = "TCP";
        public int Port { get; set; }
        public string Action { get; set; } = "Block";
    }

    public class FirewallAppRule
    {
        public string AppPath { get; set; } = "";
        public string Action { get; set; } = "Block";
    }

    /// <summary>The counters and the real-time flag kept in scan_stats.json.</summary>
    public class ScanStats
    {
        public long ScannedObjects { get; set; }
        public long DetectedThreats { get; set; }
        public long MovedToQuarantine { get; set; }
        public long DeletedThreats { get; set; }
        public bool RealTimeProtectionEnabled { get; set; }
    }

    /// <summary>How the PeldanoKatman layer acts; the names are the Tags of its mode list.</summary>
    public enum PeldanoKatmanModu
    {
        Kapali,
        SadeceIzleme
    }
}
