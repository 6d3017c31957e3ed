/*
 * Turns the cached or freshly validated license into an entitlement snapshot, keeps it in memory,
 * writes it to a per-user JSON file, and answers feature and offline-protection queries from it.
 * GetCurrent returns a copy of the in-memory snapshot, or rebuilds it through
 * RefreshFromLicenseCache. Both refresh paths build the snapshot with BuildFromLicense, store it
 * under the Sync lock and then Persist it. When the license is not usable, a 72-hour grace window
 * runs from a timestamp stored with DPAPI and bound to a device fingerprint. A separate protected
 * high-water file cancels that window if the system clock has moved back. File and crypto failures
 * are caught and treated as no anchor, no rollback or no saved state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using SolleTec.Base;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    /// <summary>
    /// Lisans Kontrolu (Yazilim Entitlement motoru).
    /// WordPressLicenseService'i sarar; offline/grace sorgularina cevap verir
    /// ve diske kalici entitlement cache'i uretir.
    /// </summary>
    public static class LicenseEntitlementService
    {
        /// <summary>
        /// Used only by GetSystemDriveSerial to read the volume serial. The name and file-system
        /// buffers are passed as null with size 0 because only the serial is needed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName, System.Text.StringBuilder lpVolumeNameBuffer, int nVolumeNameSize,
            out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags,
            System.Text.StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);
        /// <summary>
        /// Guards reads and writes of _snapshot only. Snapshot building and file I/O happen outside
        /// the lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Length of the offline window after the grace anchor. For example, an anchor of Monday
        /// 10:00 UTC gives a GraceUntilUtc of Thursday 10:00 UTC.
        /// </summary>
        private static readonly TimeSpan DefaultGrace = TimeSpan.FromHours(72);
        /// <summary>
        /// Null until the first refresh. It is never handed out directly, only as a Clone.
        /// </summary>
        private static EntitlementSnapshot _snapshot;
        /// <summary>
        /// Depends only on machine name, user name and system volume serial, so changing any of
        /// them gives a new value. That also changes GraceEntropy, which makes earlier protected
        /// anchors unreadable.
        /// </summary>
        public static string GetStableDeviceFingerprint()
        {
            // Makine adi + kullanici adi + sistem (C:\) birimi seri numarasi; SHA-256 ozetinin ilk 32 hanesi.
            var raw = string.Join("|",
                Environment.MachineName ?? "",
                Environment.UserName ?? "",
                GetSystemDriveSerial());
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // The 32-byte hash becomes 64 uppercase hex characters with the dashes removed.
                var hex = BitConverter.ToString(hash).Replace("-", string.Empty);
                // Keeps the first 32 hex characters (128 bits). Math.Min never shortens the result
                // further, because the hex string is always 64 long.
                return hex.Substring(0, Math.Min(32, hex.Length));
            }
        }
        public static EntitlementSnapshot GetCurrent()
        {
            lock (Sync)
            {
                // Returns a copy so callers cannot change the cached snapshot or its Features map.
                if (_snapshot != null) return Clone(_snapshot);
            }
            // The rebuild runs outside the lock, so concurrent first calls may each rebuild and
            // persist; whichever assigns _snapshot last wins.
            return RefreshFromLicenseCache();
        }
        /// <summary>Cachedeki lisans bilgisinden entitlement hesapla ve cache'i guncelle.</summary>
        public static EntitlementSnapshot RefreshFromLicenseCache()
        {
            // If the service instance or its cached license is null, the snapshot has
            // LicenseUsable false and relies on a persisted anchor for grace.
            var license = WordPressLicenseService.Instance?.GetCachedLicense();
            var snap = BuildFromLicense(license);
            lock (Sync) { _snapshot = snap; }
            // Every refresh rewrites the state file, including the grace anchor fields.
            Persist(snap);
            return Clone(snap);
        }
        /// <summary>Taze dogrulanmis lisans bilgisinden entitlement hesapla.</summary>
        public static void ApplyFromLicense(WordPressLicenseService.LicenseInfo license)
        {
            // Returns nothing, so the stored snapshot is never shared with the caller and needs no
            // copy.
            var snap = BuildFromLicense(license);
            lock (Sync) { _snapshot = snap; }
            Persist(snap);
        }
        public static bool HasFeature(string feature, bool defaultIfMissing = true)
        {
            // With no usable license and no grace, only the four critical names return true and
            // every other feature returns false, whatever defaultIfMissing or the Features map
            // says.
            var snap = GetCurrent();

            // Lisans erisilemez durumda ve grace dolmussa kritik ozellikleri hala AC tut
            // (offline/gecici kesintide koruma sessizce devre disi kalmamali)
            if (!snap.LicenseUsable && !snap.InGrace)
                return IsCriticalFeature(feature);

            // An empty map or a missing key both fall back to defaultIfMissing. Lookups ignore
            // case because the snapshot maps are built with OrdinalIgnoreCase.
            if (snap.Features == null || snap.Features.Count == 0) return defaultIfMissing;
            return snap.Features.TryGetValue(feature, out var b) ? b : defaultIfMissing;
        }

        /// <summary>
        /// Offline/grace durumunda kritik koruma ozelliklerinin kapali tutulmamasi icin.
        /// </summary>
        public static bool IsProtectionAllowedOffline()
        {
            var snap = GetCurrent();
            // IsCriticalFeature("realtime") is always true, so this returns true in every license
            // and grace state; the first two operands only short-circuit it.
            return snap.LicenseUsable || snap.InGrace || IsCriticalFeature("realtime");
        }

        private static bool IsCriticalFeature(string feature)
        {
            // Null or blank names are not critical.
            if (string.IsNullOrWhiteSpace(feature)) return false;
            // Trims and lowercases, so " RealTime " matches "realtime".
            var f = feature.Trim().ToLowerInvariant();
            return f == "realtime" || f == "ransomware" || f == "quarantine" || f == "firewall";
        }

        private static EntitlementSnapshot BuildFromLicense(WordPressLicenseService.LicenseInfo license)
        {
            // Without a license: MaxDevices is 1, UsedDevices is 0, and LastOnlineCheckUtc,
            // LicenseType and ProductName are null.
            var snap = new EntitlementSnapshot
            {
                DeviceFingerprint = GetStableDeviceFingerprint(),
                LastOnlineCheckUtc = license?.LastChecked.ToUniversalTime(),
                LicenseType = license?.LicenseType,
                MaxDevices = license?.MaxActivations ?? 1,
                UsedDevices = license?.CurrentActivations ?? 0,
                ProductName = license?.ProductName
            };
            var usableNow = license != null && license.IsValid;
            snap.LicenseUsable = usableNow;

            // Grace penceresi — LastOnlineOkProtected (DPAPI). Lisans gecersizse
            // kayitli anchor'dan grace suresi hesaplanir.
            var anchor = LoadPersistedGraceAnchor(license);
            // There are three outcomes. An unusable license with an anchor gets a computed window.
            // A usable license clears grace. An unusable license without an anchor leaves InGrace
            // false and GraceUntilUtc null, so HasFeature falls back to critical-only answers.
            if (!usableNow && anchor.HasValue)
            {
                snap.GraceUntilUtc = anchor.Value.Add(DefaultGrace);
                // Because of &&, SaatGeriAlindi runs only while still inside the window, so the
                // high-water file is read and advanced only in that case.
                snap.InGrace = DateTime.UtcNow <= snap.GraceUntilUtc.Value && !SaatGeriAlindi();
            }
            else if (usableNow)
            {
                // Gecerli lisansta grace yok.
                snap.InGrace = false;
                snap.GraceUntilUtc = null;
            }

            // Type-based defaults come first. Each license Features entry then overwrites the same
            // key, ignoring case, so a license can switch off a critical feature or turn on fleet
            // for a personal type.
            snap.Features = DeriveFeatures(license);
            if (license?.Features != null)
            {
                foreach (var kv in license.Features)
                    snap.Features[kv.Key] = kv.Value;
            }
            return snap;
        }

        private static Dictionary<string, bool> DeriveFeatures(WordPressLicenseService.LicenseInfo license)
        {
            var f = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            {
                ["realtime"] = true,
                ["ransomware"] = true,
                ["quarantine"] = true,
                ["firewall"] = true,
                ["edr"] = true,
                ["siem_upload"] = true,
                ["fleet"] = false,
                ["network_isolation"] = false
            };
            // Normalized before matching. For example, " Enterprise " becomes "enterprise" and
            // enables fleet and network_isolation. Unknown or missing types keep the initial
            // values.
            var lt = (license?.LicenseType ?? "").Trim().ToLowerInvariant();
            // SIEM raporlamasi her lisans turunde acik.
            f["siem_upload"] = true;
            // Kurumsal lisanslar: fleet + ag izolasyonu.
            if (lt == "business" || lt == "enterprise" || lt == "corporate")
            {
                f["fleet"] = true;
                f["network_isolation"] = true;
            }
            else if (lt == "personal" || lt == "individual")
            {
                f["fleet"] = false;
            }
            return f;
        }
        /// <summary>
        /// Grace anchor'u:
        /// 1) Gecerli lisansta anchor = LastChecked.
        /// 2) Aksi halde LastOnlineOkProtected (DPAPI/CurrentUser) kullanilir;
        ///    eski LastOnlineOkUtc plaintext degeri (son 30 gun icindeyse) bir kez okunup DPAPI'ye goc edilir.
        /// </summary>
        private static DateTime? LoadPersistedGraceAnchor(WordPressLicenseService.LicenseInfo license)
        {
            // With a valid license, its last check time is the anchor. default(DateTime) means it
            // was never checked, so the code falls through to the file.
            if (license != null && license.IsValid && license.LastChecked != default(DateTime))
                return license.LastChecked.ToUniversalTime();

            try
            {
                var path = GetStatePath();
                if (!File.Exists(path)) return null;

                var state = JsonConvert.DeserializeObject<PersistedState>(File.ReadAllText(path));

                // If a protected value exists but does not decrypt (for example, after a
                // fingerprint change), this is null. The legacy branch is then skipped because
                // LastOnlineOkProtected is not empty, and the result is null.
                var protectedAnchor = GraceAnchorCoz(state?.LastOnlineOkProtected);
                // Allows the anchor to be up to 5 minutes ahead of now, to absorb small clock
                // differences.
                if (protectedAnchor.HasValue)
                {
                    // Gelecek tarihli anchor'u reddet
                    if (protectedAnchor.Value > DateTime.UtcNow.AddMinutes(5))
                    {
                        LoggingService.LogWarning("Grace anchor gelecek tarihli; reddedildi", "LicenseEntitlement");
                        return null;
                    }
                    return protectedAnchor.Value;
                }

                // Eski plaintext anchor → goc (yukseltme)
                if (string.IsNullOrEmpty(state?.LastOnlineOkProtected)
                    && state?.LastOnlineOkUtc != null
                    && DateTime.TryParse(state.LastOnlineOkUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var legacy))
                {
                    var la = legacy.ToUniversalTime();
                    var now0 = DateTime.UtcNow;
                    // Accepts only past values at most 30 days old. A value from 10 days ago is
                    // used; one from 31 days ago or in the future is ignored.
                    if (la <= now0 && (now0 - la) <= TimeSpan.FromDays(30))
                    {
                        try
                        {
                            // If this migration write fails, the error is ignored and the legacy
                            // value is still returned; it will be read again next time.
                            state.LastOnlineOkProtected = GraceAnchorKoru(la);
                            File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
                        }
                        catch { }
                        return la;
                    }
                }
            }
            catch { }
            // Any read, parse or decrypt failure ends here as no anchor.
            return null;
        }

        private static void Persist(EntitlementSnapshot snap)
        {
            try
            {
                if (snap == null) return;
                // With a usable license the anchor is now; otherwise it is the license's last
                // check time. With no license it is null, so both anchor fields are written as
                // null, replacing earlier values.
                var anchor = snap.LicenseUsable ? DateTime.UtcNow : (snap.LastOnlineCheckUtc ?? (DateTime?)null);
                var state = new PersistedState
                {
                    DeviceFingerprint = snap.DeviceFingerprint,
                    LastOnlineOkUtc = anchor.HasValue ? anchor.Value.ToString("o") : null,
                    LastOnlineOkProtected = GraceAnchorKoru(anchor),
                    MaxDevices = snap.MaxDevices,
                    UsedDevices = snap.UsedDevices,
                    LicenseType = snap.LicenseType,
                    Features = snap.Features
                };
                var path = GetStatePath();
                // Creates the folder on first write. Any failure is logged at debug level and the
                // snapshot then exists in memory only.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception ex) { LoggingService.LogDebug("Entitlement persist failed: " + ex.Message, "LicenseEntitlement"); }
        }

        /// <summary>
        /// Son gorulen zaman damgasindan 10 dakikadan fazla geriye gidilmisse
        /// sistem saati geri alinmis sayilir ve true doner.
        /// </summary>
        private static bool SaatGeriAlindi()
        {
            try
            {
                var path = GetStatePath();
                // Sits beside entitlement.json and holds the latest UTC time seen, protected the
                // same way as the anchors.
                var hw = path + ".hw";
                var now = DateTime.UtcNow;
                DateTime? lastSeen = null;
                if (File.Exists(hw))
                    lastSeen = GraceAnchorCoz(File.ReadAllText(hw));

                // Example: last seen 12:00. A current time of 11:55 is tolerated, but 11:45 is
                // more than 10 minutes back and counts as a rollback.
                if (lastSeen.HasValue && now < lastSeen.Value.AddMinutes(-10))
                {
                    LoggingService.LogWarning("Sistem saati geri alinmis; cevrimdisi sure gecersiz", "LicenseEntitlement");
                    return true;
                }
                // Only ever moves the mark forward; a time within the tolerance but earlier leaves
                // it unchanged. A missing or unreadable mark is replaced with now.
                if (!lastSeen.HasValue || now > lastSeen.Value)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(hw));
                    var wm = GraceAnchorKoru(now);
                    if (wm != null) File.WriteAllText(hw, wm);
                }
            }
            catch { }
            // Any failure is read as no rollback.
            return false;
        }

        // ---- Grace anchor DPAPI (CurrentUser kapsaminda, cihaza bagli entropy ile)
        private static byte[] GraceEntropy()
        {
            // cihaza bagli, ayrik entropy
            return Encoding.UTF8.GetBytes("Peldano.GraceAnchor.v1|" + GetStableDeviceFingerprint());
        }

        /// <summary>
        /// Stores the time as ISO 8601 round-trip text, encrypts it with DPAPI for the current user
        /// plus the fingerprint entropy, and returns it as base64. Null input or any failure
        /// returns null.
        /// </summary>
        private static string GraceAnchorKoru(DateTime? utc)
        {
            if (!utc.HasValue) return null;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(utc.Value.ToUniversalTime().ToString("o"));
                var enc = ProtectedData.Protect(bytes, GraceEntropy(), DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(enc);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reverses GraceAnchorKoru. A different user, a changed fingerprint, bad base64 or
        /// unparsable text all give null.
        /// </summary>
        private static DateTime? GraceAnchorCoz(string protectedB64)
        {
            if (string.IsNullOrWhiteSpace(protectedB64)) return null;
            try
            {
                var raw = ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), GraceEntropy(), DataProtectionScope.CurrentUser);
                if (DateTime.TryParse(Encoding.UTF8.GetString(raw), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var d))
                    return d.ToUniversalTime();
            }
            catch { }
            return null;
        }

        private static string GetStatePath()
        {
            // Per-user location, so each user account keeps its own state and high-water files.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "SolleTec", "entitlement.json");
        }

        /// <summary>Sistem birimi (C:\) seri numarasi; basarisiz olursa kok yol fallback.</summary>
        private static string GetSystemDriveSerial()
        {
            try
            {
                // Root of the system directory, such as "C:\"; falls back to "C:\\" if none is
                // found.
                var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                if (GetVolumeInformation(root, null, 0, out uint serialNumber, out _, out _, null, 0))
                    return serialNumber.ToString("X8", CultureInfo.InvariantCulture);
                return root;
            }
            catch { return "unknown"; }
        }
        /// <summary>
        /// Requires a non-null src. Every property is copied, and Features becomes a new
        /// case-insensitive map (empty if the source map is null); its bool values make the copy
        /// complete.
        /// </summary>
        private static EntitlementSnapshot Clone(EntitlementSnapshot src)
        {
            return new EntitlementSnapshot
            {
                LicenseUsable = src.LicenseUsable,
                InGrace = src.InGrace,
                GraceUntilUtc = src.GraceUntilUtc,
                LastOnlineCheckUtc = src.LastOnlineCheckUtc,
                LicenseType = src.LicenseType,
                MaxDevices = src.MaxDevices,
                UsedDevices = src.UsedDevices,
                DeviceFingerprint = src.DeviceFingerprint,
                ProductName = src.ProductName,
                Features = src.Features == null ? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, bool>(src.Features, StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// The value callers receive; its Features map ignores case.
        /// </summary>
        public sealed class EntitlementSnapshot
        {
            public bool LicenseUsable { get; set; }
            /// <summary>
            /// True only when the license is not usable, now is within GraceUntilUtc, and no clock
            /// rollback was found.
            /// </summary>
            public bool InGrace { get; set; }
            public DateTime? GraceUntilUtc { get; set; }
            public DateTime? LastOnlineCheckUtc { get; set; }
            public string LicenseType { get; set; }
            public int MaxDevices { get; set; }
            public int UsedDevices { get; set; }
            public string DeviceFingerprint { get; set; }
            public string ProductName { get; set; }
            public Dictionary<string, bool> Features { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is the on-disk shape of entitlement.json under LocalApplicationData\SolleTec; it is
        /// shared with the ".hw" file's folder.
        /// </summary>
        private sealed class PersistedState
        {
            public string DeviceFingerprint { get; set; }
            /// <summary>Eski plaintext anchor (goc kaynagi; artik ana anchor degil)</summary>
            public string LastOnlineOkUtc { get; set; }
            /// <summary>DPAPI/CurrentUser protected — grace icin ana anchor</summary>
            public string LastOnlineOkProtected { get; set; }
            public int MaxDevices { get; set; }
            public int UsedDevices { get; set; }
            public string LicenseType { get; set; }
            /// <summary>
            /// Written from the snapshot, but only the two anchor fields are read back, by
            /// LoadPersistedGraceAnchor.
            /// </summary>
            public Dictionary<string, bool> Features { get; set; }
        }
    }
}
