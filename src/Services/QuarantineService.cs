/*
 * Quarantines files by asking a separate protection service over IPC
 * (KorumaServisiIstemci.GonderJson) to take them. After the service confirms, it deletes the
 * original, appends a "native:"-prefixed line to a local pipe-delimited log and raises a security
 * event. Listing prefers the service's QUARANTINE_LIST reply. When that reply is unusable, it
 * merges the service's JSON database on disk with local log lines whose encrypted files still
 * exist. Restore and delete send "native:" names to the service, and other names to local AES-CBC
 * files decrypted with a 32-byte key kept DPAPI-protected at machine scope. The static constructor
 * fixes every path and prepares the folder before any member runs, and all access to the local log
 * goes through QuarantineLogLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using Newtonsoft.Json.Linq;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Helpers;
using WinForms = System.Windows.Forms;

namespace SolleTec.Services
{
    /// <summary>
    /// Service for managing quarantined files - handles isolation, restoration, and auditing
    /// </summary>
    public static class QuarantineService
    {
        /// <summary>
        /// Per-user LocalApplicationData folder that holds the data subfolder, the local log and
        /// the key file. It is set once in the static constructor and never changes afterwards.
        /// </summary>
        private static readonly string QuarantineBasePath;
        private static readonly string QuarantineDataPath;
        private static readonly string QuarantineLogPath;
        /// <summary>
        /// Guards every read, append and rewrite of the local log within this process, so a listing
        /// that prunes stale lines cannot interleave with an append or a removal.
        /// </summary>
        private static readonly object QuarantineLogLock = new object();
        /// <summary>
        /// File holding the AES key in DPAPI-protected form. GetEncryptionKey reads it and
        /// WriteKeyAtomic writes it.
        /// </summary>
        private static readonly string EncryptionKeyPath;
        
        // Native quarantine paths
        private static readonly string NativeQuarantinePath;
        /// <summary>
        /// JSON array of service entries, read straight from disk by GetNativeQuarantineEntries
        /// when the QUARANTINE_LIST reply gives no usable list.
        /// </summary>
        private static readonly string NativeQuarantineDbPath;
        
        private const string QuarantineFolderName = "KAV_QS_Data";
        private const string LogFileName          = "qlog.dat";
        private const string KeyFileName          = "qkey.dat";
        /// <summary>
        /// Marks entries held by the service rather than in the local data folder.
        /// TryGetNativeQuarantineId strips it, so "native:42" yields the service id "42".
        /// </summary>
        private const string NativeEntryPrefix    = "native:";
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. A key file protected with different
        /// entropy cannot be unprotected, and GetEncryptionKey then throws.
        /// </summary>
        private static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("Peldano.Quarantine.MasterKey.v1");

        /// <summary>
        /// Runs once before the first member access. The paths are assigned before
        /// InitializeQuarantineDirectory is called because that method reads them.
        /// </summary>
        static QuarantineService()
        {
            QuarantineBasePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PeldanoAV",
                QuarantineFolderName);
            
            QuarantineDataPath  = System.IO.Path.Combine(QuarantineBasePath, "data");
            QuarantineLogPath   = System.IO.Path.Combine(QuarantineBasePath, LogFileName);
            EncryptionKeyPath   = System.IO.Path.Combine(QuarantineBasePath, KeyFileName);
            
            // Native quarantine paths
            NativeQuarantinePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Peldano",
                "Quarantine");
            NativeQuarantineDbPath = System.IO.Path.Combine(NativeQuarantinePath, "quarantine_db.json");
            
            InitializeQuarantineDirectory();
        }

        /// <summary>
        /// On first creation, both folders get Hidden and System attributes before the ACL is
        /// applied. On later runs it only recreates a missing data folder and reapplies the ACL.
        /// Errors are logged rather than thrown, because an exception escaping the static
        /// constructor would leave the whole type unusable.
        /// </summary>
        private static void InitializeQuarantineDirectory()
        {
            try
            {
                if (!Directory.Exists(QuarantineBasePath))
                {
                    Directory.CreateDirectory(QuarantineBasePath);
                    Directory.CreateDirectory(QuarantineDataPath);
                    var di = new DirectoryInfo(QuarantineBasePath);
                    di.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                    var di2 = new DirectoryInfo(QuarantineDataPath);
                    di2.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                    LockDownQuarantineDirectory(QuarantineBasePath);
                }
                else
                {
                    if (!Directory.Exists(QuarantineDataPath))
                    {
                        Directory.CreateDirectory(QuarantineDataPath);
                    }

                    LockDownQuarantineDirectory(QuarantineBasePath);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to initialize quarantine directory", "QuarantineService", ex);
            }
        }

        /// <summary>
        /// Builds a fresh DACL and replaces the folder's existing one. It grants FullControl only
        /// to LocalSystem, the Administrators group and, when known, the current user. Failures are
        /// logged as warnings and the folder keeps its previous permissions.
        /// </summary>
        private static void LockDownQuarantineDirectory(string path)
        {
            try
            {
                var sec = new DirectorySecurity();
                // isProtected true stops ACEs from flowing in from the parent folder, and
                // preserveInheritance false drops the ones already inherited, so only the rules
                // added below remain.
                sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                // With ContainerInherit and ObjectInherit, the data subfolder, the log and the key
                // file inherit the same three grants.
                var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                void Allow(SecurityIdentifier sid)
                {
                    sec.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                        inherit, PropagationFlags.None, AccessControlType.Allow));
                }
                Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
                Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                // User can be null for some identities. In that case only SYSTEM and
                // Administrators are granted access.
                var cu = WindowsIdentity.GetCurrent().User;
                if (cu != null)
                {
                    Allow(cu);
                }

                new DirectoryInfo(path).SetAccessControl(sec);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Karantina klasor izni uygulanamadi: " + ex.Message, "QuarantineService");
            }
        }

        /// <summary>
        /// Loads the stored key, or creates and stores a new one when no key file exists. A key
        /// file that cannot be unprotected, or has the wrong size, raises CryptographicException
        /// instead of being replaced. The stored key therefore stays the one that existing
        /// encrypted files were written with.
        /// </summary>
        private static byte[] GetEncryptionKey()
        {
            if (File.Exists(EncryptionKeyPath))
            {
                var encryptedKey = File.ReadAllBytes(EncryptionKeyPath);
                byte[] key;
                try
                {
                    key = ProtectedData.Unprotect(encryptedKey, KeyEntropy, DataProtectionScope.LocalMachine);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Karantina anahtari cozulemedi (bozuk/erisilemez)", "QuarantineService", ex);
                    throw new CryptographicException("Karantina anahtari bozuk veya erisilemez. Karantina islemi reddedildi.", ex);
                }

                // 32 bytes is the AES-256 key size, so any other length is treated as a corrupt
                // key.
                if (key == null || key.Length != 32)
                {
                    throw new CryptographicException("Karantina anahtari gecersiz uzunlukta (bozuk).");
                }

                return key;
            }

            // A fresh key is 32 random bytes. With LocalMachine scope, any account on this machine
            // can unprotect the stored key, but the file cannot be unprotected on another machine.
            var newKey = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(newKey);
            }

            var newEncryptedKey = ProtectedData.Protect(newKey, KeyEntropy, DataProtectionScope.LocalMachine);
            WriteKeyAtomic(newEncryptedKey);

            return newKey;
        }

        /// <summary>
        /// Writes to a ".tmp" sibling first, then swaps it in with File.Replace or File.Move, so
        /// the key file is never seen half-written. File.Replace with a null backup path discards
        /// the previous key.
        /// </summary>
        private static void WriteKeyAtomic(byte[] encryptedKey)
        {
            string tmpPath = EncryptionKeyPath + ".tmp";
            File.WriteAllBytes(tmpPath, encryptedKey);
            if (File.Exists(EncryptionKeyPath))
            {
                File.Replace(tmpPath, EncryptionKeyPath, null);
            }
            else
            {
                File.Move(tmpPath, EncryptionKeyPath);
            }

            var ki = new FileInfo(EncryptionKeyPath);
            ki.Attributes |= FileAttributes.Hidden | FileAttributes.System;
        }

        /// <summary>
        /// Returns true with a short reason code when a path must not be quarantined: blank input,
        /// anything under the product roots, or anything under the fixed C: Windows and Program
        /// Files trees. For example, "C:\Program Files\App\x.exe" lowercases to "c:\program
        /// files\app\x.exe" and yields "trusted_install_location". The literal prefixes only cover
        /// drive C:.
        /// </summary>
        public static bool ShouldRefuseQuarantine(string path, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                reason = "empty_path";
                return true;
            }

            string full;
            try
            {
                // GetFullPath collapses relative segments, so "C:\temp\..\Windows\x.dll" becomes
                // "C:\Windows\x.dll" before the prefix checks. If it throws, the raw text is
                // compared instead.
                full = Path.GetFullPath(path);
            }
            catch
            {
                full = path;
            }

            // Roots are lowercased in Add, so both sides are in lower case and the ordinal
            // comparison behaves case-insensitively.
            string lower = full.ToLowerInvariant();

            foreach (var root in GetProtectedQuarantineRoots())
            {
                // Each root ends in a backslash, so "c:\programdata\peldano\" matches files
                // inside that folder but not a sibling such as "c:\programdata\peldano2\x.exe".
                if (!string.IsNullOrEmpty(root) && lower.StartsWith(root, StringComparison.Ordinal))
                {
                    reason = "own_product_path";
                    return true;
                }
            }

            if (lower.StartsWith(@"c:\windows\", StringComparison.Ordinal) ||
                lower.StartsWith(@"c:\program files\", StringComparison.Ordinal) ||
                lower.StartsWith(@"c:\program files (x86)\", StringComparison.Ordinal))
            {
                reason = "trusted_install_location";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the list on every call from the running application's folder and the product
        /// folders under CommonApplicationData and both Program Files locations. Each entry is
        /// absolute, lowercased, ends in one backslash and appears only once.
        /// </summary>
        private static IEnumerable<string> GetProtectedQuarantineRoots()
        {
            var roots = new List<string>();
            try
            {
                // BaseDirectory is wrapped in try because a failure here should only drop this
                // root, not abort the whole list.
                Add(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty);
            }
            catch
            {
            }
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Peldano"));
            // The per-user LocalApplicationData\PeldanoAV folder is left out: any program the user
            // runs can write there.
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Peldano"));
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Peldano"));
            return roots;

            void Add(string p)
            {
                if (string.IsNullOrWhiteSpace(p))
                {
                    return;
                }

                try
                {
                    // Example: "C:\Program Files\Peldano\" and "C:\Program Files\Peldano" both
                    // become "c:\program files\peldano\". The Contains check then keeps a single
                    // copy.
                    var n = Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant() + "\\";
                    if (!roots.Contains(n))
                    {
                        roots.Add(n);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Checks that the file exists and may be quarantined, then delegates to the service. A
        /// null result from TryNativeQuarantine turns into a "service unavailable" failure, and no
        /// local encrypted copy is made. Unexpected exceptions become a failed result carrying the
        /// exception message.
        /// </summary>
        public static QuarantineResult QuarantineFile(string sourceFilePath, string originalPath, string threatLevel = "")
        {
            string encryptedFilePath = null;
            try
            {
                if (!File.Exists(sourceFilePath))
                {
                    return new QuarantineResult { Success = false, ErrorMessage = "Source file does not exist" };
                }

                if (ShouldRefuseQuarantine(sourceFilePath, out string refuseReason))
                {
                    LoggingService.LogInfo($"Quarantine refused ({refuseReason}): {sourceFilePath}", "QuarantineService");
                    return new QuarantineResult { Success = false, ErrorMessage = "Quarantine refused: " + refuseReason };
                }

                // Quarantine ONLY via the Koruma Servisi (no user-path fallback).
                var nativeResult = TryNativeQuarantine(sourceFilePath, originalPath, threatLevel);
                if (nativeResult != null)
                {
                    return nativeResult;
                }
                LoggingService.LogWarning("Karantina yalnizca koruma servisi kasasina yazilir; servis ulasilamadi: " + sourceFilePath, "QuarantineService");
                return new QuarantineResult { Success = false, ErrorMessage = "Koruma servisi karantinasi kullanilamiyor" };
            }
            catch (Exception ex)
            {
                CleanupPartialQuarantineFile(encryptedFilePath);
                LoggingService.LogError($"Failed to quarantine file: {sourceFilePath}", "QuarantineService", ex);
                return new QuarantineResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Try to quarantine the file through the protection service
        /// </summary>
        private static QuarantineResult TryNativeQuarantine(string sourceFilePath, string originalPath, string threatLevel)
        {
            try
            {
                // First, send warning notification to driver so files can be whitelisted
                // This is a warning so Driver knows the file will be removed
                bool warningSent = KernelMonitorService.SendNotificationWarning(sourceFilePath, threatLevel ?? "High");
                
                // The 50 ms pause happens only when the driver warning was delivered; otherwise
                // the request goes out at once.
                if (warningSent)
                {
                    LoggingService.LogDebug(string.Format("Sent driver warning for: {0}", sourceFilePath), "QuarantineService");
                    // Give driver a moment to process the warning
                    System.Threading.Thread.Sleep(50);
                }
                
                // Send the quarantine request to koruma_servisi over IPC
                string escapedPath = (sourceFilePath ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                // Backslashes and double quotes are escaped by hand to fit inside the JSON string
                // literal. For example, C:\a\b.exe is sent as C:\\a\\b.exe.
                string escapedTier = (threatLevel ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                ThreatHashStore.RecordIfHighConfidence(sourceFilePath, threatLevel, threatLevel);
                string response = KorumaServisiIstemci.GonderJson(
                    "{\"komut\":\"QUARANTINE_FILE\",\"yol\":\"" + escapedPath + "\",\"tehdit\":\"" + escapedTier + "\"}");
                // A blank reply skips all parsing and reaches the null return at the end, which
                // the caller reports as service unavailable.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    // TryParseJsonObject yields null for malformed text or a non-object reply.
                    // topOk then stays false, and the id can only be empty.
                    JObject root = TryParseJsonObject(response);
                    JObject data = root?["veri"] as JObject;
                    // A JSON boolean true stringifies as "True", which the case-insensitive
                    // comparison still accepts. A missing "ok" field counts as failure.
                    bool topOk = string.Equals(root?["ok"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                    // innerOk is true when there is no "veri" object, or when that object does not
                    // carry ok=false.
                    bool innerOk = data == null || !string.Equals(data["ok"]?.ToString(), "false", StringComparison.OrdinalIgnoreCase);
                    // The id inside "veri" wins over a top-level id. For
                    // {"ok":true,"veri":{"id":"42"}}, qid is "42" and the stored name becomes
                    // "native:42".
                    string qid = (data?["id"] ?? root?["id"])?.ToString();

                    // A failed status is always treated as a failure, even when an id is present.
                    // Nothing is deleted or recorded in that case.
                    if (!topOk || !innerOk)
                    {
                        // A failure without an id is refused outright only when the reply text
                        // mentions own_product or trusted_location. Any other failure without an
                        // id returns null, which the caller reports as service unavailable.
                        if (string.IsNullOrWhiteSpace(qid))
                        {
                            // Protected path — service refused; don't fall back to local delete
                            if (response.IndexOf("own_product", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                response.IndexOf("trusted_location", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return new QuarantineResult { Success = false, ErrorMessage = "Native quarantine refused" };
                            }
                            return null;
                        }
                        return new QuarantineResult { Success = false, ErrorMessage = "Native quarantine failed" };
                    }

                    // A success reply without an id returns null, which the caller reports as
                    // service unavailable, and the original file is left untouched.
                    if (string.IsNullOrWhiteSpace(qid))
                    {
                        return null;
                    }

                    // The original is removed only after the service has confirmed with an id. A
                    // failed delete is logged, but the result is still reported as success.
                    try
                    {
                        if (File.Exists(sourceFilePath))
                        {
                            DeleteOriginalAfterQuarantine(sourceFilePath);
                        }
                    }
                    catch (Exception origEx)
                    {
                        LoggingService.LogWarning($"Native quarantine ok but original delete: {origEx.Message}", "QuarantineService");
                    }

                    // The display name comes from the caller's originalPath when one is given, and
                    // otherwise from the path that was actually quarantined.
                    string displayName = Path.GetFileName(originalPath ?? sourceFilePath) ?? string.Empty;
                    string encryptedName = NativeEntryPrefix + qid;
                    // Service entries are logged with size 0 and the "native:" name, so later
                    // restore and delete calls route them back to the service.
                    LogQuarantineEntry(new QuarantineLogEntry
                    {
                        EncryptedFileName = encryptedName,
                        OriginalFileName = displayName,
                        OriginalPath = originalPath ?? sourceFilePath,
                        QuarantinedDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        ThreatLevel = threatLevel,
                        FileSize = 0
                    });

                    LoggingService.LogSecurity($"Native quarantined: {displayName} -> {encryptedName}", "QuarantineService");
                    EmitQuarantineSecurityEvent(originalPath ?? sourceFilePath, threatLevel, encryptedName);

                    // EncryptedFilePath here holds the service's quarantine folder, not the path
                    // of a stored file.
                    return new QuarantineResult
                    {
                        Success = true,
                        EncryptedFilePath = NativeQuarantinePath,
                        EncryptedFileName = encryptedName,
                        OriginalFileName = displayName
                    };
                }

                return null;
            }
            catch (Exception nativeEx)
            {
                // Any exception during the IPC exchange is treated like an unreachable service and
                // returns null.
                LoggingService.LogWarning($"Native quarantine unavailable, local fallback: {nativeEx.Message}", "QuarantineService");
                return null;
            }
        }

        /// <summary>
        /// Returns null for blank or malformed text, and also when the top-level JSON value is not
        /// an object, because JObject.Parse throws in that case.
        /// </summary>
        private static JObject TryParseJsonObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures are logged at debug level only, so a missing event does not change the
        /// quarantine result.
        /// </summary>
        private static void EmitQuarantineSecurityEvent(string path, string threatLevel, string encryptedName)
        {
            try
            {
                var siemEvent = SecurityEventFactory.FromQuarantine(path, threatLevel, encryptedName);
                OlayToplayici.Ornek.GuvenlikOlayiEkle(siemEvent);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug($"Quarantine Olay Merkezi bildirimi atlandi: {ex.Message}", "QuarantineService");
            }
        }

        /// <summary>
        /// Clears ReadOnly, Hidden and System first so File.Delete is not refused because of them.
        /// For example, attributes ReadOnly|Archive become Archive. If the file still exists after
        /// the delete, an IOException tells the caller the original remains.
        /// </summary>
        private static void DeleteOriginalAfterQuarantine(string sourceFilePath)
        {
            FileAttributes attrs = File.GetAttributes(sourceFilePath);
            FileAttributes blocked = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
            if ((attrs & blocked) != 0)
            {
                File.SetAttributes(sourceFilePath, attrs & ~blocked);
            }

            File.Delete(sourceFilePath);
            if (File.Exists(sourceFilePath))
            {
                throw new IOException("Original file could not be removed after quarantine");
            }
        }

        /// <summary>
        /// Does nothing for a blank path or a missing file, and logs errors instead of throwing. It
        /// is called from a catch block, where a second exception would hide the first.
        /// </summary>
        private static void CleanupPartialQuarantineFile(string encryptedFilePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(encryptedFilePath) && File.Exists(encryptedFilePath))
                {
                    File.Delete(encryptedFilePath);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Failed to clean partial quarantine file: " + ex.Message, "QuarantineService");
            }
        }

        /// <summary>
        /// Writes a 16-byte IV in the clear, followed by AES-CBC ciphertext with PKCS7 padding,
        /// which is the layout DecryptFile expects. For example, a 100-byte input pads to 112
        /// bytes, giving a 128-byte output file.
        /// </summary>
        private static void EncryptFile(string inputFile, string outputFile, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();
                
                using (FileStream inputStream = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
                using (FileStream outputStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                using (CryptoStream cryptoStream = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write))
                {
                    // Write IV first
                    outputStream.Write(aes.IV, 0, aes.IV.Length);
                    // The IV goes straight to outputStream before any data passes through
                    // cryptoStream, so it sits unencrypted at offset 0. Disposing cryptoStream
                    // first, as the reverse order of the using blocks does, flushes the final
                    // padded block.
                    inputStream.CopyTo(cryptoStream);
                }

                // Attributes are set only after every stream is closed, once the output file is
                // complete.
                FileInfo info = new FileInfo(outputFile);
                info.Attributes |= FileAttributes.Hidden | FileAttributes.System;
            }
        }

        /// <summary>
        /// Reads the IV from the first 16 bytes, decrypts the rest into a temporary sibling file,
        /// then swaps that file into place. On any error the temporary file is removed, the
        /// destination is left as it was, and false is returned. A wrong key or damaged data
        /// normally surfaces as a padding CryptographicException.
        /// </summary>
        public static bool DecryptFile(string encryptedFilePath, string outputFilePath, byte[] key)
        {
            string tmp = outputFilePath + ".kavrestore.tmp";
            try
            {
                using (FileStream inputStream = new FileStream(encryptedFilePath, FileMode.Open, FileAccess.Read))
                using (FileStream outputStream = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    // IV okumayı eksiksiz yap (Read tek çağrıda daha az bayt dönebilir)
                    byte[] iv = new byte[16];
                    int ivRead = 0;
                    while (ivRead < 16)
                    {
                        // Read may return fewer bytes than requested, so the loop keeps going
                        // until 16 bytes are in. A zero return means end of file, so a 10-byte
                        // file fails here.
                        int r = inputStream.Read(iv, ivRead, 16 - ivRead);
                        if (r <= 0)
                        {
                            throw new IOException("Karantina dosyasi kisa: IV okunamadi");
                        }
                        ivRead += r;
                    }
                    
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = key;
                        aes.IV = iv;
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.PKCS7;
                        
                        using (ICryptoTransform decryptor = aes.CreateDecryptor())
                        using (CryptoStream cryptoStream = new CryptoStream(inputStream, decryptor, CryptoStreamMode.Read))
                        {
                            // The input stream is already positioned past the IV, so the decryptor
                            // sees only ciphertext.
                            cryptoStream.CopyTo(outputStream);
                        }
                    }
                }

                // Atomik yerleştir
                if (File.Exists(outputFilePath))
                {
                    // The temporary file is named from outputFilePath, so it lives in the same
                    // folder and File.Replace or File.Move stays on one volume. An existing file
                    // at the destination is overwritten.
                    File.Replace(tmp, outputFilePath, null);
                }
                else
                {
                    File.Move(tmp, outputFilePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to decrypt file: {encryptedFilePath}", "QuarantineService", ex);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Geri yükleme hedefi güvenlik denetimi. Sistem/uygulama dizinlerine ve yeniden
        /// nokta (reparse) içeren dizinlere geri yükleme reddedilir.
        /// </summary>
        private static bool EskiKarantinaHedefiGuvenliMi(string hedef)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hedef) || !Path.IsPathRooted(hedef))
                {
                    return false;
                }

                var tamYol = Path.GetFullPath(hedef);
                var dizin = Path.GetDirectoryName(tamYol);
                if (string.IsNullOrEmpty(dizin))
                {
                    return false;
                }

                // Appending one backslash keeps folder prefixes exact. "C:\Windows\" does not
                // match "C:\WindowsApps\x.exe\", and the target is compared as
                // "C:\Users\a\f.txt\".
                Func<string, string> normalize = s => (s ?? string.Empty).TrimEnd('\\') + "\\";
                var hedefNorm = normalize(tamYol);

                // 1) Korumalı kök dizinlerin (Windows/Program Files/ProgramData) altına geri yükleme yok.
                var korumaliKokler = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                };
                foreach (var kok in korumaliKokler)
                {
                    // Unlike ShouldRefuseQuarantine, this comparison ignores case and uses the
                    // real special-folder locations rather than fixed C: prefixes.
                    if (!string.IsNullOrEmpty(kok) && hedefNorm.StartsWith(normalize(kok), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                // 2) Bağlantı noktası (junction/symlink) olan dizin zincirine geri yükleme yok.
                var info = new DirectoryInfo(dizin);
                // Walks from the target folder up to the root. Ancestors that do not exist yet are
                // skipped, so a not-yet-created folder passes. If "C:\Users\a\link" is a junction,
                // restoring to "C:\Users\a\link\new\f.txt" is refused.
                while (info != null)
                {
                    if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        return false;
                    }
                    info = info.Parent;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Geri yükleme için güvenlik olayı üretir ve olay toplayıcıya ekler.
        /// </summary>
        private static void GeriYuklemeOlayiYayinla(string kaynak, string hedef)
        {
            try
            {
                var evt = SecurityEventFactory.FromRestore(kaynak, hedef, 1, 0);
                OlayToplayici.Ornek.GuvenlikOlayiEkle(evt);
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Geri yukleme SIEM olayi uretilemedi: " + ex.Message, "QuarantineService");
            }
        }

        /// <summary>
        /// "native:" names are restored by the service through QUARANTINE_RESTORE. originalPath is
        /// not sent in that case and is only echoed back as RestoredPath. Other names must be a
        /// single file name under the local data folder and pass the target check before being
        /// decrypted to originalPath.
        /// </summary>
        public static RestoreResult RestoreFile(string encryptedFileName, string originalPath)
        {
            try
            {
                if (TryGetNativeQuarantineId(encryptedFileName, out string nativeRestoreId))
                {
                    // Native kayitlar koruma servisi uzerinden (IPC) geri yuklenir.
                    string escapedId = nativeRestoreId.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    string respRestore = KorumaServisiIstemci.GonderJson(
                        "{\"komut\":\"QUARANTINE_RESTORE\",\"id\":\"" + escapedId + "\"}");

                    // Success requires the literal text "ok":true with no space in the reply; any
                    // other reply counts as failure.
                    if (!string.IsNullOrWhiteSpace(respRestore) &&
                        respRestore.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        LoggingService.LogSecurity(
                            "Native quarantine item restored (IPC): " + nativeRestoreId,
                            "QuarantineService");
                        GeriYuklemeOlayiYayinla("quarantine_restore", originalPath);
                        return new RestoreResult { Success = true, RestoredPath = originalPath };
                    }

                    return new RestoreResult { Success = false, ErrorMessage = "Native quarantine restore failed (servis yanit vermedi / yetki)" };
                }

                // Güvenlik: sadece iç içe geçmemiş, dizin ayırıcı olmayan kayıt adlarını kabul et
                // (path traversal → keyfi dosya yazma engeli).
                if (string.IsNullOrEmpty(encryptedFileName)
                    || encryptedFileName.IndexOfAny(new[] { '\\', '/', ':' }) >= 0
                    || encryptedFileName.Contains(".."))
                {
                    // Rejects empty names, separators, colons and "..". For example, "..\x.qav"
                    // and "a/b" fail, and so does a bare "native:" whose empty id made
                    // TryGetNativeQuarantineId return false.
                    return new RestoreResult { Success = false, ErrorMessage = "Gecersiz karantina kaydi" };
                }

                // Hedef konum güvenlik denetimi: korumalı dizinlere ve bağlantı noktalarına
                // geri yükleme yapılmasın.
                if (!EskiKarantinaHedefiGuvenliMi(originalPath))
                {
                    LoggingService.LogSecurity("Eski karantina geri yukleme RED (korumali hedef): " + originalPath, "QuarantineService");
                    return new RestoreResult { Success = false, ErrorMessage = "Hedef konuma geri yukleme izinli degil" };
                }

                // The name is now a single component, so the combined path stays inside the data
                // folder.
                string encryptedFilePath = Path.Combine(QuarantineDataPath, encryptedFileName);
                
                if (!File.Exists(encryptedFilePath))
                {
                    return new RestoreResult { Success = false, ErrorMessage = "Quarantined file not found" };
                }
                
                // Ensure destination directory exists
                string destDir = Path.GetDirectoryName(originalPath);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                
                // GetEncryptionKey can throw CryptographicException for an unreadable key. The
                // outer catch turns that into a failed result carrying the exception message.
                byte[] key = GetEncryptionKey();
                bool ok = DecryptFile(encryptedFilePath, originalPath, key);
                if (ok)
                {
                    // The encrypted copy and its log line are removed only after a successful
                    // decrypt. After a failure both remain, so the restore can be retried.
                    File.Delete(encryptedFilePath);
                    RemoveQuarantineEntry(encryptedFileName);
                    LoggingService.LogSecurity($"File restored from quarantine: {encryptedFileName} -> {originalPath}", "QuarantineService");
                    GeriYuklemeOlayiYayinla("quarantine_restore", originalPath);
                    return new RestoreResult { Success = true, RestoredPath = originalPath };
                }
                else
                {
                    return new RestoreResult { Success = false, ErrorMessage = "Decryption failed" };
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to restore file: {encryptedFileName}", "QuarantineService", ex);
                return new RestoreResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// "native:" names are deleted by the service through QUARANTINE_DELETE, using the same
        /// literal "ok":true check as restore. Other names delete the file under the data folder
        /// and its log line. It returns false when the file is absent, the service refuses, or an
        /// error occurs.
        /// </summary>
        public static bool DeleteQuarantinedFile(string encryptedFileName)
        {
            try
            {
                if (TryGetNativeQuarantineId(encryptedFileName, out string nativeDeleteId))
                {
                    string escapedId = nativeDeleteId.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    string respDel = KorumaServisiIstemci.GonderJson(
                        "{\"komut\":\"QUARANTINE_DELETE\",\"id\":\"" + escapedId + "\"}");

                    if (!string.IsNullOrWhiteSpace(respDel) &&
                        respDel.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        LoggingService.LogSecurity(
                            "Native quarantine item deleted (IPC): " + nativeDeleteId,
                            "QuarantineService");
                        return true;
                    }

                    return false;
                }

                string encryptedFilePath = Path.Combine(QuarantineDataPath, encryptedFileName);
                if (File.Exists(encryptedFilePath))
                {
                    File.Delete(encryptedFilePath);
                    RemoveQuarantineEntry(encryptedFileName);
                    LoggingService.LogSecurity($"Permanently deleted quarantined file: {encryptedFileName}", "QuarantineService");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to delete quarantined file: {encryptedFileName}", "QuarantineService", ex);
                return false;
            }
        }

        /// <summary>
        /// Asks the service for its list first. When the reply has a "veri" list, only those
        /// entries are returned. Otherwise it falls back to the on-disk service database plus the
        /// local log, pruning local lines whose encrypted file is gone. Errors are logged, and
        /// whatever was gathered is still returned sorted.
        /// </summary>
        public static List<QuarantineLogEntry> GetAllQuarantinedFiles()
        {
            var entries = new List<QuarantineLogEntry>();

            try
            {
                string qlist = KorumaServisiIstemci.GonderJson("{\"komut\":\"QUARANTINE_LIST\"}");
                if (!string.IsNullOrWhiteSpace(qlist))
                {
                    // Beklenen: {"veri":[{id,original_path,timestamp,threat_family,threat_level,size}]}
                    try
                    {
                        // Each field accepts an English key or a Turkish alternative, for example
                        // original_path or yol. When both are missing, the path and file name
                        // become "?".
                        dynamic svc = Newtonsoft.Json.JsonConvert.DeserializeObject(qlist);
                        if (svc != null && svc.veri != null)
                        {
                            foreach (var item in svc.veri)
                            {
                                string op = item.original_path != null ? item.original_path.ToString() : (item.yol != null ? item.yol.ToString() : "?");
                                // A missing id gives the display name "?" instead of a "native:"
                                // name.
                                string qid = item.id != null ? item.id.ToString() : (item.encrypted_file_name != null ? item.encrypted_file_name.ToString() : null);
                                long sz = 0;
                                if (item.size != null)
                                {
                                    // A size that fails to parse leaves sz at 0.
                                    long.TryParse(item.size.ToString(), out sz);
                                }

                                entries.Add(new QuarantineLogEntry
                                {
                                    OriginalPath = op,
                                    OriginalFileName = string.IsNullOrWhiteSpace(op) || op == "?" ? "?" : Path.GetFileName(op),
                                    EncryptedFileName = string.IsNullOrWhiteSpace(qid)
                                        ? "?"
                                        : NativeEntryPrefix + qid,
                                    QuarantinedDate = item.timestamp != null ? item.timestamp.ToString() : (item.tarih != null ? item.tarih.ToString() : ""),
                                    ThreatFamily = item.threat_family != null ? item.threat_family.ToString() : (item.tehdit_adi != null ? item.tehdit_adi.ToString() : ""),
                                    ThreatLevel = item.threat_level != null ? item.threat_level.ToString() : (item.tehdit_seviyesi != null ? item.tehdit_seviyesi.ToString() : ""),
                                    FileSize = sz
                                });
                            }

                            // Returning here means the database file and the local log are not
                            // read at all. A reply without "veri", or a parse exception, falls
                            // through to those sources.
                            return SortEntries(entries);
                        }
                    }
                    catch (Exception ipcEx)
                    {
                        LoggingService.LogError("QuarantineList IPC parse hatasi", "QuarantineService", ipcEx);
                    }
                }

                entries.AddRange(GetNativeQuarantineEntries());

                // The lock is held through both the read and the rewrite. The nested lock in
                // RewriteLocalQuarantineLog is taken on the same thread, which C# locks allow.
                lock (QuarantineLogLock)
                {
                    if (!File.Exists(QuarantineLogPath))
                    {
                        return SortEntries(entries);
                    }

                    var lines = File.ReadAllLines(QuarantineLogPath);
                    var legitimateLines = new List<string>();
                    int removed = 0;

                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        // Expected line layout is encrypted name|original name|original
                        // path|date|threat|size. Lines with fewer than six fields are dropped from
                        // the result and left out of legitimateLines, so they vanish whenever a
                        // rewrite happens.
                        var parts = line.Split('|');
                        if (parts.Length >= 6)
                        {
                            var encryptedFileName = parts[0];

                            // Skip entries whose encrypted file no longer exists.
                            var encryptedFilePath = Path.Combine(QuarantineDataPath, encryptedFileName);
                            // A line whose encrypted file is gone is counted and left out of the
                            // rebuilt log.
                            if (!File.Exists(encryptedFilePath))
                            {
                                removed++;
                                continue;
                            }

                            legitimateLines.Add(line);
                            entries.Add(new QuarantineLogEntry
                            {
                                EncryptedFileName = encryptedFileName,
                                OriginalFileName = parts[1],
                                OriginalPath = parts[2],
                                QuarantinedDate = parts[3],
                                ThreatLevel = parts[4],
                                FileSize = long.TryParse(parts[5], out long size) ? size : 0
                            });
                        }
                    }

                    // If we removed orphaned entries, try to clean up the local log,
                    // but keep records when the file still exists.
                    if (removed > 0)
                    {
                        // The log is rewritten only when at least one stale line was found. A
                        // rewrite failure leaves the file as it was and is reported as a warning.
                        if (RewriteLocalQuarantineLog(legitimateLines))
                        {
                            LoggingService.LogInfo($"Removed {removed} stale local quarantine log entries", "QuarantineService");
                        }
                        else
                        {
                            LoggingService.LogWarning($"Ignored {removed} stale local quarantine log entries", "QuarantineService");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load quarantine log", "QuarantineService", ex);
            }

            return SortEntries(entries);
        }

        /// <summary>
        /// Reads the service's JSON array directly and keeps items with an id, a stored path and a
        /// stored file that still exists. The database itself is never modified. The threat column
        /// takes ThreatFamily, falling back to Reason, and the size is the stored file's actual
        /// length. An exception stops the loop, but entries added before it are still returned.
        /// </summary>
        private static List<QuarantineLogEntry> GetNativeQuarantineEntries()
        {
            var entries = new List<QuarantineLogEntry>();
            try
            {
                if (!File.Exists(NativeQuarantineDbPath))
                {
                    return entries;
                }

                string jsonStr = File.ReadAllText(NativeQuarantineDbPath, Encoding.UTF8);
                var items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NativeQuarantineDbItem>>(jsonStr);
                if (items == null)
                {
                    items = new List<NativeQuarantineDbItem>();
                }

                int removed = 0;
                foreach (var item in items)
                {
                    if (string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.StoredPath))
                    {
                        removed++;
                        continue;
                    }

                    if (!File.Exists(item.StoredPath))
                    {
                        removed++;
                        continue;
                    }

                    string originalPath = item.OriginalPath ?? string.Empty;
                    entries.Add(new QuarantineLogEntry
                    {
                        EncryptedFileName = NativeEntryPrefix + item.Id,
                        OriginalFileName = string.IsNullOrWhiteSpace(originalPath) ? item.Id : Path.GetFileName(originalPath),
                        OriginalPath = originalPath,
                        QuarantinedDate = item.Timestamp,
                        ThreatLevel = string.IsNullOrWhiteSpace(item.ThreatFamily) ? item.Reason : item.ThreatFamily,
                        FileSize = new FileInfo(item.StoredPath).Length
                    });
                }

                if (removed > 0)
                {
                    LoggingService.LogInfo($"Skipped {removed} stale native quarantine entries", "QuarantineService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load native quarantine database", "QuarantineService", ex);
            }

            return entries;
        }

        /// <summary>
        /// Orders newest first. Dates that fail to parse become DateTime.MinValue and therefore
        /// sort last.
        /// </summary>
        private static List<QuarantineLogEntry> SortEntries(IEnumerable<QuarantineLogEntry> entries)
        {
            return entries.OrderByDescending(e => ParseQuarantineDateUtc(e.QuarantinedDate)).ToList();
        }

        /// <summary>
        /// The prefix test ignores case, so "NATIVE:7" yields "7". "native:" with nothing after it
        /// returns false, and nativeId is then blank.
        /// </summary>
        private static bool TryGetNativeQuarantineId(string value, out string nativeId)
        {
            nativeId = string.Empty;
            if (string.IsNullOrWhiteSpace(value) || !value.StartsWith(NativeEntryPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            nativeId = value.Substring(NativeEntryPrefix.Length);
            return !string.IsNullOrWhiteSpace(nativeId);
        }

        /// <summary>
        /// Local entries use the exact "yyyy-MM-dd HH:mm:ss" format written from UtcNow, so the
        /// first parse treats them as UTC. Service timestamps go through the general parser, where
        /// a value with an offset is converted to UTC. Null or unparseable text yields
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ParseQuarantineDateUtc(string value)
        {
            if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
            {
                return parsed;
            }

            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return parsed;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Sanitizes each field, joins them with '|', and appends the line under the lock. Failures
        /// are only logged, so a quarantine that already succeeded is still reported as success.
        /// </summary>
        private static void LogQuarantineEntry(QuarantineLogEntry entry)
        {
            try
            {
                string line = string.Join("|",
                    SanitizeLogField(entry.EncryptedFileName),
                    SanitizeLogField(entry.OriginalFileName),
                    SanitizeLogField(entry.OriginalPath),
                    SanitizeLogField(entry.QuarantinedDate),
                    SanitizeLogField(entry.ThreatLevel),
                    entry.FileSize.ToString(CultureInfo.InvariantCulture));

                lock (QuarantineLogLock)
                {
                    // AppendAllText can open a file that already has Hidden or System set, so no
                    // attribute clearing is needed before appending.
                    File.AppendAllText(QuarantineLogPath, line + Environment.NewLine);
                    var fi = new FileInfo(QuarantineLogPath);
                    fi.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to log quarantine entry", "QuarantineService", ex);
            }
        }

        /// <summary>
        /// Keeps each entry on one line with exactly six fields: '|' becomes '/' and line breaks
        /// become spaces. For example, "a|b\nc" becomes "a/b c", and null becomes "".
        /// </summary>
        private static string SanitizeLogField(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Replace('|', '/').Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Returns false instead of throwing, so a failed rewrite never breaks a listing or a
        /// removal.
        /// </summary>
        private static bool RewriteLocalQuarantineLog(IEnumerable<string> lines)
        {
            lock (QuarantineLogLock)
            {
                try
                {
                    if (File.Exists(QuarantineLogPath))
                    {
                        // WriteAllLines opens with FileMode.Create, which Windows refuses for a
                        // file marked Hidden or System. The attributes are therefore cleared first
                        // and set again afterwards.
                        var attrs = File.GetAttributes(QuarantineLogPath);
                        if ((attrs & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                        {
                            File.SetAttributes(QuarantineLogPath, attrs & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));
                        }
                    }

                    // Null input writes an empty file.
                    File.WriteAllLines(QuarantineLogPath, lines ?? Enumerable.Empty<string>());

                    var fi = new FileInfo(QuarantineLogPath);
                    if (fi.Exists)
                    {
                        fi.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to rewrite local quarantine log", "QuarantineService", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Drops blank lines and every line that starts with the name followed by '|'. Matching the
        /// separator keeps "abc" from removing "abcd|...". A failed rewrite is logged inside
        /// RewriteLocalQuarantineLog and leaves the log unchanged.
        /// </summary>
        private static void RemoveQuarantineEntry(string encryptedFileName)
        {
            try
            {
                lock (QuarantineLogLock)
                {
                    if (!File.Exists(QuarantineLogPath)) return;
                    
                    var lines = File.ReadAllLines(QuarantineLogPath);
                    var newLines = lines.Where(line => 
                        !string.IsNullOrWhiteSpace(line) && 
                        !line.StartsWith(encryptedFileName + "|")).ToArray();
                    
                    RewriteLocalQuarantineLog(newLines);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to remove quarantine entry", "QuarantineService", ex);
            }
        }

        /// <summary>
        /// Returns the per-user base folder computed in the static constructor.
        /// </summary>
        public static string GetQuarantinePath()
        {
            return QuarantineBasePath;
        }

        public static string GetQuarantineDataPath()
        {
            return QuarantineDataPath;
        }

        /// <summary>
        /// Sums the lengths of the "*.qav" files directly in the data folder. It returns 0 when the
        /// folder is missing or any error occurs.
        /// </summary>
        public static long GetTotalQuarantineSize()
        {
            try
            {
                if (!Directory.Exists(QuarantineDataPath)) return 0;
                
                var files = Directory.GetFiles(QuarantineDataPath, "*.qav");
                return files.Sum(file => new FileInfo(file).Length);
            }
            catch
            {
                return 0;
            }
        }
    }
}
