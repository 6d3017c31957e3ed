/*
 * Wraps a native scanning DLL behind static methods for file, process and folder scans, quarantine
 * actions, rule and database updates, security-center calls, secret storage, password hashing and
 * an HTTP POST helper. The static constructor finds, architecture-checks and loads the DLL once.
 * Engine calls then go through Initialize, which starts the native engine under InitLock and arms
 * a timer that shuts it down after idle time. Engine entry points count themselves in _aktifCagri
 * and stamp _sonKullanimTick so the idle release never runs mid-call. A native crash caught during
 * a scan sets _bozuk, and from then on every scan path fails fast.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using SolleTec.Services;

namespace SolleTec.Native
{
    /// <summary>
    /// All state is static and shared across threads. InitLock guards engine start and stop, while
    /// the call counter and the last-use stamp use Interlocked so the wrappers can update them
    /// without taking the lock.
    /// </summary>
    internal static class NativeScanner
    {
        /// <summary>
        /// The same constant names the file for the existence check and the module for every
        /// DllImport, so the loaded file and the bound module cannot drift apart.
        /// </summary>
        private const string Dll = "Peldano Scanner.dll";
        private const string ConfigFileName = "peldano_config.json";
        /// <summary>
        /// Starting size, in characters, of the JSON buffers for scan and database calls. For
        /// example, the five scan attempts try 8192, 16384, 32768, 65536 and 131072.
        /// </summary>
        private const int DefaultJsonBufferSize = 8 * 1024;
        /// <summary>
        /// Cap on buffer growth. Because of the attempt limits, the scan loops stop at 131072 and
        /// the HTTP loop stops after 131072, so this cap is never reached in practice.
        /// </summary>
        private const int MaxJsonBufferSize = 1024 * 1024;
        internal const int ScanProfileFullThreat = 3;

        /// <summary>
        /// Serialises native init and shutdown. Initialize, Shutdown and the idle release all take
        /// it, so an engine start and stop never overlap.
        /// </summary>
        private static readonly object InitLock = new object();
        /// <summary>
        /// Set as soon as the availability check starts, whatever its outcome, so a missing or
        /// unloadable DLL is checked only once per process.
        /// </summary>
        private static bool _dllChecked;
        /// <summary>
        /// True only when the file exists, its architecture matches the process, and LoadLibraryW
        /// returned a valid handle.
        /// </summary>
        private static bool _dllAvailable;
        /// <summary>
        /// True between a successful native init and the next Shutdown or idle release.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Result of the last init attempt, reported by scan methods when Initialize fails. If the
        /// DLL is unavailable, Initialize returns early without changing it, so a scan then reports
        /// NotInitialized and "Scanner not initialized".
        /// </summary>
        private static PeldanoErrorCode _lastInitCode = PeldanoErrorCode.NotInitialized;
        private static string _lastInitMessage = string.Empty;
        /// <summary>
        /// Keeps the module loaded from its full path. Disposing it calls FreeLibrary through
        /// SafeLibraryHandle.
        /// </summary>
        private static SafeLibraryHandle _nativeDllHandle;

        // Motor bu sure boyunca kullanilmazsa kapatilir (DLL yuklu kalir).
        private const int BostaBirakmaSn = 180;

        /// <summary>
        /// Number of wrapper calls in flight. Each wrapper increments it before work and decrements
        /// it in finally, and the idle release refuses to act while it is above zero.
        /// </summary>
        private static int _aktifCagri;
        /// <summary>
        /// UTC ticks of the last engine use. It is written with Interlocked.Exchange and read with
        /// Interlocked.Read because a 64-bit field is not read atomically in a 32-bit process.
        /// </summary>
        private static long _sonKullanimTick;
        /// <summary>
        /// Created once, on the first successful init, and never cleared. The static reference also
        /// keeps the timer from being garbage-collected.
        /// </summary>
        private static Timer _bostaZamanlayici;
        /// <summary>
        /// Rules path of the last successful rule update. Initialize replays it after each native
        /// init, so rules return after an idle release.
        /// </summary>
        private static string _sonKuralYolu;

        // Motor bu oturumda bozuldu mu?
        private static volatile bool _bozuk;
        /// <summary>
        /// Lets callers test for a crashed engine without attempting a scan.
        /// </summary>
        internal static bool MotorBozuk { get { return _bozuk; } }

        /// <summary>
        /// Flags the engine as broken and overwrites the stored init result. From then on
        /// Initialize, and every Scan*Ic fallback that reads the stored result, return the crash
        /// message.
        /// </summary>
        private static void BozukIsaretle(string nerede, Exception ex)
        {
            // Set before logging so other threads checking _bozuk stop entering native code even
            // if logging is slow or throws.
            _bozuk = true;
            // Baslatma basarisiz sayilsin; motor bu oturumda kesin devre disi.
            _lastInitCode = PeldanoErrorCode.InternalError;
            _lastInitMessage = MotorBozukMesaji;
            try { LoggingService.LogError("Native tarayici coktu (" + nerede + "); motor bu oturumda devre disi", "NativeScanner", ex); }
            catch { /* logger hazir degilse loglamayi birak */ }
        }

        internal const string MotorBozukMesaji = "Tarama motoru beklenmedik bicimde coktu ve bu oturum icin devre disi birakildi. Lutfen uygulamayi yeniden baslatin.";

        /// <summary>
        /// Built fresh on each call, so callers can modify the returned object without affecting
        /// later results.
        /// </summary>
        private static NativeScanResult BozukSonuc()
        {
            return new NativeScanResult
            {
                ErrorCode = PeldanoErrorCode.InternalError,
                ErrorMessage = MotorBozukMesaji,
            };
        }

        private static void KullanimIsaretle()
        {
            Interlocked.Exchange(ref _sonKullanimTick, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Not locked itself. It is called only from Initialize while InitLock is held, so at most
        /// one timer is ever created. The first tick comes 60 s after that init, then every 60 s.
        /// </summary>
        private static void BostaZamanlayiciBaslat()
        {
            if (_bostaZamanlayici != null) return;
            // The callback runs on a thread-pool thread, which is why BostaysaBirak does its own
            // locking and catches every exception.
            _bostaZamanlayici = new Timer(
                _ => BostaysaBirak(),
                null,
                TimeSpan.FromSeconds(60),
                TimeSpan.FromSeconds(60));
        }

        // Devam eden cagri varsa dokunma; esik gecildiyse motoru kapat.
        private static void BostaysaBirak()
        {
            // Because ticks come every 60 s and the threshold is 180 s, release happens between
            // 180 and 240 s after last use. For example, with last use at t=10 and ticks at 70,
            // 130 and 190, the idle time is 60, 120 and then 180 s, so the engine is released at
            // t=190.
            try
            {
                // Unlocked fast path that avoids taking InitLock on most ticks. It is repeated
                // under the lock because a call may start or finish in between.
                if (!_initialized || Thread.VolatileRead(ref _aktifCagri) > 0) return;

                lock (InitLock)
                {
                    if (!_initialized || Thread.VolatileRead(ref _aktifCagri) > 0) return;

                    // Idle time is measured against the latest stamp, which each wrapper's finally
                    // block writes, so a long call counts as use until it ends.
                    var bosta = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Interlocked.Read(ref _sonKullanimTick));
                    if (bosta.TotalSeconds < BostaBirakmaSn) return;

                    // Motor bozulduysa dokunma
                    if (_bozuk) return;

                    // The native shutdown result is only logged. _initialized is cleared
                    // regardless, so the next Initialize runs native init again and replays
                    // _sonKuralYolu.
                    var sonuc = (PeldanoErrorCode)Peldano_Shutdown();
                    _initialized = false;

                    LoggingService.LogInfo(
                        $"Native scanner bosta oldugu icin serbest birakildi (bosta={(int)bosta.TotalSeconds}sn, kod={sonuc})",
                        "NativeScanner");
                }

                // Runs after InitLock is released so the collection never holds up a waiting
                // Initialize. Non-blocking mode lets the runtime defer the collection.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);
            }
            catch (Exception ex)
            {
                // Exceptions are logged instead of rethrown because an exception escaping a
                // thread-pool timer callback would end the process.
                LoggingService.LogError("Native scanner bosta serbest birakma hatasi", "NativeScanner", ex);
            }
        }

        /// <summary>
        /// Runs on first use of any member, so the DLL is located and loaded before any method body
        /// executes.
        /// </summary>
        static NativeScanner()
        {
            _sonKullanimTick = DateTime.UtcNow.Ticks;
            CheckDllAvailability();
        }

        /// <summary>
        /// Returns true while the engine is running. A null or whitespace configPath selects the
        /// default file under CommonApplicationData. Once the engine is already running, the path
        /// argument is ignored.
        /// </summary>
        public static bool Initialize(string configPath = null)
        {
            // Native tarama motoru bu oturumda bozulduysa asla yeniden baslatilmaz.
            if (_bozuk)
            {
                _lastInitCode = PeldanoErrorCode.InternalError;
                _lastInitMessage = MotorBozukMesaji;
                return false;
            }
            if (!_dllChecked)
                CheckDllAvailability();

            // Returns without recording a code, so callers that report _lastInitCode show whatever
            // was stored last.
            if (!_dllAvailable)
                return false;

            lock (InitLock)
            {
                // Stamped even when the engine is already running, so every engine call restarts
                // the idle countdown.
                KullanimIsaretle();
                if (_initialized)
                    return true;

                var code = (PeldanoErrorCode)Peldano_Init(string.IsNullOrWhiteSpace(configPath) ? GetDefaultConfigPath() : configPath);
                // AlreadyInitialized is accepted like Success, and the stored code is normalised
                // to Success in both cases.
                if (code == PeldanoErrorCode.Success || code == PeldanoErrorCode.AlreadyInitialized)
                {
                    _initialized = true;
                    _lastInitCode = PeldanoErrorCode.Success;
                    _lastInitMessage = string.Empty;
                    LoggingService.LogInfo("Native scanner initialized", "NativeScanner");
                    // The timer starts only after a successful init, so a process that never
                    // starts the engine never runs idle checks.
                    BostaZamanlayiciBaslat();

                    // Son yuklenen kural dizinini yeniden yukle.
                    if (!string.IsNullOrEmpty(_sonKuralYolu))
                    {
                        // A failed rule replay is only logged. Initialize still returns true, and
                        // the engine runs with whatever rules native init loaded.
                        var yukleme = (PeldanoErrorCode)Peldano_UpdateYaraRules(_sonKuralYolu);
                        if (yukleme != PeldanoErrorCode.Success)
                            LoggingService.LogWarning($"Kural dizini yeniden yuklenemedi: {yukleme}", "NativeScanner");
                    }

                    return true;
                }
                else
                {
                    // The code and message are kept so Scan*Ic and VeritabaniGuncelleIc can return
                    // them instead of a generic error.
                    _lastInitCode = code;
                    _lastInitMessage = GetErrorMessage(code);
                    LoggingService.LogError("Native scanner init failed: " + _lastInitMessage, "NativeScanner");
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops the engine and then frees the module handle. It does nothing when the engine was
        /// never started or is flagged broken, so in those cases the handle stays loaded.
        /// </summary>
        public static void Shutdown()
        {
            lock (InitLock)
            {
                if (!_initialized || _bozuk) return;
                var shutdown = (PeldanoErrorCode)Peldano_Shutdown();
                if (shutdown != PeldanoErrorCode.Success)
                    LoggingService.LogWarning($"Native scanner shutdown returned {shutdown}", "NativeScanner");
                _initialized = false;
                _nativeDllHandle?.Dispose();
                _nativeDllHandle = null;
            }
        }

        /// <summary>
        /// Also starts the engine, so it returns false when the DLL loads but native init fails.
        /// </summary>
        public static bool IsDllAvailable()
        {
            if (!_dllChecked)
                CheckDllAvailability();

            if (!_dllAvailable)
                return false;

            return Initialize();
        }

        /// <summary>
        /// Needs only the loaded DLL, not a running engine, and is not counted in _aktifCagri, so
        /// the idle release can run while it executes. A null body is sent as "{}".
        /// </summary>
        public static bool TryHttpPostJson(string url, string jsonBody, string headerName, string headerValue, out int statusCode, out string responseJson)
        {
            statusCode = 0;
            responseJson = string.Empty;

            if (string.IsNullOrWhiteSpace(url))
                return false;

            if (!_dllChecked)
                CheckDllAvailability();

            if (!_dllAvailable)
                return false;

            // Over six attempts the buffer tries 4096, 8192, 16384, 32768, 65536 and 131072
            // characters. If the last is still too small, the method returns false with an empty
            // response.
            var bufferSize = 4096;
            for (var attempt = 0; attempt < 6 && bufferSize <= MaxJsonBufferSize; attempt++)
            {
                var buffer = new StringBuilder(bufferSize);
                // statusCode is overwritten by each attempt, so after a failure it holds the value
                // from the last native call.
                var code = (PeldanoErrorCode)Peldano_HttpPostJson(url, jsonBody ?? "{}", headerName, headerValue, buffer, buffer.Capacity, out statusCode);
                if (code == PeldanoErrorCode.BufferTooSmall)
                {
                    bufferSize *= 2;
                    continue;
                }

                if (code != PeldanoErrorCode.Success)
                {
                    LoggingService.LogWarning($"Native HTTP POST failed ({url}): {code}", "NativeScanner");
                    return false;
                }

                responseJson = buffer.ToString();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loaded-DLL only, like the HTTP helper. The buffer grows over six attempts from 256 to
        /// 8192 characters.
        /// </summary>
        public static bool TryGetSecret(string secretName, out string value)
        {
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(secretName))
                return false;

            if (!_dllChecked)
                CheckDllAvailability();

            if (!_dllAvailable)
                return false;

            var bufferSize = 256;
            for (var attempt = 0; attempt < 6 && bufferSize <= 8192; attempt++)
            {
                var buffer = new StringBuilder(bufferSize);
                var code = (PeldanoErrorCode)Peldano_SecretGet(secretName, buffer, buffer.Capacity);
                if (code == PeldanoErrorCode.BufferTooSmall)
                {
                    bufferSize *= 2;
                    continue;
                }

                if (code == PeldanoErrorCode.Success)
                {
                    value = buffer.ToString();
                    return true;
                }

                // NotFound is the ordinary "no such secret" outcome, so it returns false without a
                // warning.
                if (code != PeldanoErrorCode.NotFound)
                    LoggingService.LogWarning($"Secret get failed ({secretName}): {code}", "NativeScanner");
                return false;
            }

            return false;
        }

        /// <summary>
        /// An empty or whitespace value is rejected, so an entry cannot be cleared by setting it to
        /// blank; TryRemoveSecret does that.
        /// </summary>
        public static bool TrySetSecret(string secretName, string value)
        {
            if (string.IsNullOrWhiteSpace(secretName) || string.IsNullOrWhiteSpace(value))
                return false;

            if (!_dllChecked)
                CheckDllAvailability();

            if (!_dllAvailable)
                return false;

            var code = (PeldanoErrorCode)Peldano_SecretSet(secretName, value);
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Secret set failed ({secretName}): {code}", "NativeScanner");
                return false;
            }

            return true;
        }

        public static bool TryRemoveSecret(string secretName)
        {
            if (string.IsNullOrWhiteSpace(secretName))
                return false;

            if (!_dllChecked)
                CheckDllAvailability();

            if (!_dllAvailable)
                return false;

            // As with lookups, NotFound returns false silently, so removing an absent secret logs
            // nothing.
            var code = (PeldanoErrorCode)Peldano_SecretRemove(secretName);
            if (code == PeldanoErrorCode.Success)
                return true;

            if (code != PeldanoErrorCode.NotFound)
                LoggingService.LogWarning($"Secret remove failed ({secretName}): {code}", "NativeScanner");
            return false;
        }

        /// <summary>
        /// A password that is only whitespace is accepted, because only null or empty is rejected.
        /// The buffer tries 256, 512, 1024 and 2048 characters.
        /// </summary>
        public static bool TryHashPassword(string password, out string hash)
        {
            hash = string.Empty;
            if (string.IsNullOrEmpty(password))
                return false;

            if (!_dllChecked)
                CheckDllAvailability();
            if (!_dllAvailable)
                return false;

            var bufferSize = 256;
            for (var attempt = 0; attempt < 4 && bufferSize <= 4096; attempt++)
            {
                var buffer = new StringBuilder(bufferSize);
                var code = (PeldanoErrorCode)Peldano_PasswordHash(password, buffer, buffer.Capacity);
                if (code == PeldanoErrorCode.BufferTooSmall)
                {
                    bufferSize *= 2;
                    continue;
                }
                if (code != PeldanoErrorCode.Success)
                {
                    LoggingService.LogWarning($"Native password hash failed: {code}", "NativeScanner");
                    return false;
                }
                hash = buffer.ToString();
                // A success code that yields a blank hash still counts as failure, so callers
                // never receive an empty hash with true.
                return !string.IsNullOrWhiteSpace(hash);
            }

            return false;
        }

        /// <summary>
        /// The return value says whether verification ran, and match says whether the password
        /// fits. Callers must check both, because false leaves match false as well.
        /// </summary>
        public static bool TryVerifyPassword(string password, string storedHash, out bool match)
        {
            match = false;
            if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(storedHash))
                return false;

            if (!_dllChecked)
                CheckDllAvailability();
            if (!_dllAvailable)
                return false;

            var code = (PeldanoErrorCode)Peldano_PasswordVerify(password, storedHash, out var nativeMatch);
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Native password verify failed: {code}", "NativeScanner");
                return false;
            }

            // Any nonzero native value counts as a match.
            match = nativeMatch != 0;
            return true;
        }

        /// <summary>
        /// Filled by the native status call through a ref parameter. C# structs default to
        /// sequential layout, so field order and the int width define the native layout.
        /// </summary>
        internal struct NativeWscStatus
        {
            public int FirewallOk;
            public int AvOk;
            public int RealtimeOn;
            public int DefinitionsOk;
            public int ServiceOk;
            public int ProductFound;
        }

        /// <summary>
        /// Like the other wrappers, it counts the call and stamps use in finally, so the idle timer
        /// neither releases the engine mid-call nor right after it.
        /// </summary>
        public static bool TryGetSecurityCenterStatus(out NativeWscStatus status)
        {
            Interlocked.Increment(ref _aktifCagri);
            try { return TryGetSecurityCenterStatusIc(out status); }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        private static bool TryGetSecurityCenterStatusIc(out NativeWscStatus status)
        {
            status = default(NativeWscStatus);
            // Initialize both starts the engine on demand and refuses when it is broken, so these
            // security-center calls stop working after a crash.
            if (!Initialize())
                return false;
            var code = (PeldanoErrorCode)Peldano_WscGetStatus(ref status);
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Security status query failed: {code}", "NativeScanner");
                return false;
            }
            return true;
        }

        public static bool TrySetDefaultSecurityProvider()
        {
            Interlocked.Increment(ref _aktifCagri);
            try { return TrySetDefaultSecurityProviderIc(); }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        private static bool TrySetDefaultSecurityProviderIc()
        {
            if (!Initialize())
                return false;
            var code = (PeldanoErrorCode)Peldano_WscSetDefault();
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Security provider default update failed: {code}", "NativeScanner");
                return false;
            }
            return true;
        }

        public static bool TryUpdateSecurityHealth(bool realtimeOn, bool definitionsOk, bool serviceOk)
        {
            Interlocked.Increment(ref _aktifCagri);
            try { return TryUpdateSecurityHealthIc(realtimeOn, definitionsOk, serviceOk); }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        private static bool TryUpdateSecurityHealthIc(bool realtimeOn, bool definitionsOk, bool serviceOk)
        {
            if (!Initialize())
                return false;
            // Booleans are passed as 1 or 0 because the native signature takes ints.
            var code = (PeldanoErrorCode)Peldano_WscUpdateHealth(
                realtimeOn ? 1 : 0,
                definitionsOk ? 1 : 0,
                serviceOk ? 1 : 0);
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Security health update failed: {code}", "NativeScanner");
                return false;
            }
            return true;
        }

        /// <summary>
        /// These attributes let the catch blocks below receive access violations, which otherwise
        /// pass every handler and end the process. Any other exception propagates to the caller
        /// after the counter is decremented.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static NativeScanResult ScanFile(string filePath)
        {
            // Checked before the counter is incremented, so a broken engine never counts as busy.
            if (_bozuk)
                return BozukSonuc();
            Interlocked.Increment(ref _aktifCagri);
            try
            {
                return ScanFileIc(filePath);
            }
            catch (AccessViolationException ex)
            {
                BozukIsaretle("ScanFile", ex);
                return BozukSonuc();
            }
            catch (SEHException ex)
            {
                BozukIsaretle("ScanFile", ex);
                return BozukSonuc();
            }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        /// <summary>
        /// Each outcome ends in ErrorCode and ErrorMessage rather than an exception. Native errors
        /// are mapped through GetErrorMessage, and a success with a parsed report clears the
        /// message.
        /// </summary>
        private static NativeScanResult ScanFileIc(string filePath)
        {
            var result = new NativeScanResult
            {
                ErrorCode = PeldanoErrorCode.InternalError,
                ErrorMessage = "Unknown error",
            };

            if (string.IsNullOrWhiteSpace(filePath))
            {
                result.ErrorCode = PeldanoErrorCode.InvalidArgument;
                result.ErrorMessage = GetErrorMessage(result.ErrorCode);
                return result;
            }

            // When init fails, the stored init message is preferred, so a crashed engine reports
            // MotorBozukMesaji rather than a generic "Internal error".
            if (!Initialize())
            {
                result.ErrorCode = _lastInitCode;
                result.ErrorMessage = string.IsNullOrWhiteSpace(_lastInitMessage)
                    ? GetErrorMessage(result.ErrorCode)
                    : _lastInitMessage;
                return result;
            }

            var bufferSize = DefaultJsonBufferSize;
            // Attempts run 8192, 16384, 32768, 65536 and 131072. After five BufferTooSmall replies
            // the loop ends and the code after it reports BufferTooSmall.
            for (var attempt = 0; attempt < 5 && bufferSize <= MaxJsonBufferSize; attempt++)
            {
                var buffer = new StringBuilder(bufferSize);
                // buffer.Capacity is passed as the size the native side may write, in characters,
                // because the import uses a Unicode charset.
                var code = (PeldanoErrorCode)Peldano_ScanFile(filePath, buffer, buffer.Capacity);
                if (code == PeldanoErrorCode.BufferTooSmall)
                {
                    bufferSize = Math.Min(bufferSize * 2, MaxJsonBufferSize);
                    continue;
                }

                // The native code is recorded first, so a non-success scan that still returns JSON
                // keeps its own error alongside the parsed report.
                result.ErrorCode = code;
                result.ErrorMessage = GetErrorMessage(code);

                var json = buffer.ToString();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        result.RawJson = json;
                        // Threat fields default to false or empty when the report is null, so
                        // callers can read them without null checks.
                        result.Report = JsonConvert.DeserializeObject<NativeScanReport>(json);
                        result.TehditVar = result.Report?.IsThreat ?? false;
                        result.TehditSeviyesi = result.Report?.TehditSeviyesi ?? string.Empty;
                        result.TehditAdi = result.Report?.TehditAdi ?? string.Empty;
                        result.TehditTuru = result.Report?.TehditTuru ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        // A parse failure counts as an error only when the native side reported
                        // success. With any other code, the native error stands and the parse is
                        // just logged.
                        if (code == PeldanoErrorCode.Success)
                        {
                            LoggingService.LogError("Failed to parse scan response: " + ex.Message, "NativeScanner", ex);
                            result.ErrorCode = PeldanoErrorCode.InternalError;
                            result.ErrorMessage = "Invalid scan response";
                            return result;
                        }

                        LoggingService.LogWarning("Scan response parse skipped: " + ex.Message, "NativeScanner");
                    }
                }
                else if (code == PeldanoErrorCode.Success)
                {
                    // A success code with no JSON is turned into InternalError, so Success always
                    // comes with a response.
                    result.ErrorCode = PeldanoErrorCode.InternalError;
                    result.ErrorMessage = "Empty scan response";
                }

                // Restates success only when a report was parsed, undoing nothing the earlier
                // branches set for failures.
                if (code == PeldanoErrorCode.Success && result.Report != null)
                {
                    result.ErrorCode = PeldanoErrorCode.Success;
                    result.ErrorMessage = string.Empty;
                }

                return result;
            }

            result.ErrorCode = PeldanoErrorCode.BufferTooSmall;
            result.ErrorMessage = GetErrorMessage(result.ErrorCode);
            return result;
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static NativeScanResult ScanProcess(int pid)
        {
            if (_bozuk)
                return BozukSonuc();
            Interlocked.Increment(ref _aktifCagri);
            try
            {
                return ScanProcessIc(pid);
            }
            catch (AccessViolationException ex)
            {
                BozukIsaretle("ScanProcess", ex);
                return BozukSonuc();
            }
            catch (SEHException ex)
            {
                BozukIsaretle("ScanProcess", ex);
                return BozukSonuc();
            }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        /// <summary>
        /// Mirrors ScanFileIc step for step, with the process id in place of a path. Ids of zero or
        /// below are rejected before the engine is started.
        /// </summary>
        private static NativeScanResult ScanProcessIc(int pid)
        {
            var result = new NativeScanResult
            {
                ErrorCode = PeldanoErrorCode.InternalError,
                ErrorMessage = "Unknown error",
            };

            if (pid <= 0)
            {
                result.ErrorCode = PeldanoErrorCode.InvalidArgument;
                result.ErrorMessage = GetErrorMessage(result.ErrorCode);
                return result;
            }

            if (!Initialize())
            {
                result.ErrorCode = _lastInitCode;
                result.ErrorMessage = string.IsNullOrWhiteSpace(_lastInitMessage)
                    ? GetErrorMessage(result.ErrorCode)
                    : _lastInitMessage;
                return result;
            }

            var bufferSize = DefaultJsonBufferSize;
            for (var attempt = 0; attempt < 5 && bufferSize <= MaxJsonBufferSize; attempt++)
            {
                var buffer = new StringBuilder(bufferSize);
                // Buffer growth and result mapping are identical to ScanFileIc: attempts run 8192
                // to 131072 characters, then BufferTooSmall is reported.
                var code = (PeldanoErrorCode)Peldano_ScanProcess(pid, buffer, buffer.Capacity);
                if (code == PeldanoErrorCode.BufferTooSmall)
                {
                    bufferSize = Math.Min(bufferSize * 2, MaxJsonBufferSize);
                    continue;
                }

                result.ErrorCode = code;
                result.ErrorMessage = GetErrorMessage(code);

                var json = buffer.ToString();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        result.RawJson = json;
                        result.Report = JsonConvert.DeserializeObject<NativeScanReport>(json);
                        result.TehditVar = result.Report?.IsThreat ?? false;
                        result.TehditSeviyesi = result.Report?.TehditSeviyesi ?? string.Empty;
                        result.TehditAdi = result.Report?.TehditAdi ?? string.Empty;
                        result.TehditTuru = result.Report?.TehditTuru ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        if (code == PeldanoErrorCode.Success)
                        {
                            LoggingService.LogError("Failed to parse scan response: " + ex.Message, "NativeScanner", ex);
                            result.ErrorCode = PeldanoErrorCode.InternalError;
                            result.ErrorMessage = "Invalid scan response";
                            return result;
                        }

                        LoggingService.LogWarning("Scan response parse skipped: " + ex.Message, "NativeScanner");
                    }
                }
                else if (code == PeldanoErrorCode.Success)
                {
                    result.ErrorCode = PeldanoErrorCode.InternalError;
                    result.ErrorMessage = "Empty scan response";
                }

                if (code == PeldanoErrorCode.Success && result.Report != null)
                {
                    result.ErrorCode = PeldanoErrorCode.Success;
                    result.ErrorMessage = string.Empty;
                }

                return result;
            }

            result.ErrorCode = PeldanoErrorCode.BufferTooSmall;
            result.ErrorMessage = GetErrorMessage(result.ErrorCode);
            return result;
        }

        /// <summary>
        /// Returns false for a blank path, a failed init or a native error. Only a success updates
        /// the path replayed by Initialize.
        /// </summary>
        public static bool UpdateYaraRules(string rulesPath)
        {
            Interlocked.Increment(ref _aktifCagri);
            try { return UpdateYaraRulesIc(rulesPath); }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        private static bool UpdateYaraRulesIc(string rulesPath)
        {
            if (string.IsNullOrWhiteSpace(rulesPath))
                return false;

            if (!Initialize())
                return false;

            var code = (PeldanoErrorCode)Peldano_UpdateYaraRules(rulesPath);
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Kural guncelleme basarisiz: {code}", "NativeScanner");
                return false;
            }

            // Only accepted paths are remembered, so a bad path never replaces the last good one
            // for later replays.
            _sonKuralYolu = rulesPath;
            KullanimIsaretle();
            return true;
        }

        public static bool RestoreQuarantineItem(string quarantineId)
        {
            Interlocked.Increment(ref _aktifCagri);
            try { return RestoreQuarantineItemIc(quarantineId); }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        /// <summary>
        /// Quarantine restore and delete have the same shape: reject a blank id, start the engine,
        /// and return false with a warning on any native error.
        /// </summary>
        private static bool RestoreQuarantineItemIc(string quarantineId)
        {
            if (string.IsNullOrWhiteSpace(quarantineId))
                return false;

            if (!Initialize())
                return false;

            var code = (PeldanoErrorCode)Peldano_QuarantineRestore(quarantineId);
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Native quarantine restore failed ({quarantineId}): {code}", "NativeScanner");
                return false;
            }

            return true;
        }

        public static bool DeleteQuarantineItem(string quarantineId)
        {
            Interlocked.Increment(ref _aktifCagri);
            try { return DeleteQuarantineItemIc(quarantineId); }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        private static bool DeleteQuarantineItemIc(string quarantineId)
        {
            if (string.IsNullOrWhiteSpace(quarantineId))
                return false;

            if (!Initialize())
                return false;

            var code = (PeldanoErrorCode)Peldano_QuarantineDelete(quarantineId);
            if (code != PeldanoErrorCode.Success)
            {
                LoggingService.LogWarning($"Native quarantine delete failed ({quarantineId}): {code}", "NativeScanner");
                return false;
            }

            return true;
        }

        public static NativeGuncellemeSonuc VeritabaniGuncelle()
        {
            Interlocked.Increment(ref _aktifCagri);
            try { return VeritabaniGuncelleIc(); }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        /// <summary>
        /// Unlike the scan methods, a JSON parse failure here is only a warning whatever the code,
        /// so a successful update can return with Rapor null but RawJson set.
        /// </summary>
        private static NativeGuncellemeSonuc VeritabaniGuncelleIc()
        {
            var result = new NativeGuncellemeSonuc
            {
                ErrorCode = PeldanoErrorCode.InternalError,
                ErrorMessage = "Unknown error",
            };

            if (!Initialize())
            {
                result.ErrorCode = _lastInitCode;
                result.ErrorMessage = string.IsNullOrWhiteSpace(_lastInitMessage)
                    ? GetErrorMessage(result.ErrorCode)
                    : _lastInitMessage;
                return result;
            }

            var bufferSize = DefaultJsonBufferSize;
            for (var attempt = 0; attempt < 5 && bufferSize <= MaxJsonBufferSize; attempt++)
            {
                var buffer = new StringBuilder(bufferSize);
                var code = (PeldanoErrorCode)Peldano_VeritabaniGuncelle(buffer, buffer.Capacity);
                if (code == PeldanoErrorCode.BufferTooSmall)
                {
                    bufferSize = Math.Min(bufferSize * 2, MaxJsonBufferSize);
                    continue;
                }

                result.ErrorCode = code;
                result.ErrorMessage = GetErrorMessage(code);

                var json = buffer.ToString();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        result.RawJson = json;
                        result.Rapor = JsonConvert.DeserializeObject<NativeDurumRaporu>(json);
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogWarning("Guncelleme yaniti ayrisamadi: " + ex.Message, "NativeScanner");
                    }
                }

                if (code == PeldanoErrorCode.Success)
                {
                    result.ErrorMessage = string.Empty;
                }

                return result;
            }

            result.ErrorCode = PeldanoErrorCode.BufferTooSmall;
            result.ErrorMessage = GetErrorMessage(result.ErrorCode);
            return result;
        }

        /// <summary>
        /// Returns only a code. Individual reports and progress reach the caller through the
        /// delegates while the native call runs, and cancellation works through the token checked
        /// in those callbacks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static PeldanoErrorCode ScanFolder(
            string rootPath,
            NativeScanFolderOptions options,
            Action<NativeScanReport> onReport,
            Action<NativeFolderProgress> onProgress,
            CancellationToken cancellationToken)
        {
            // Returns InternalError without touching the counter, matching the early exit in
            // ScanFile and ScanProcess.
            if (_bozuk)
                return PeldanoErrorCode.InternalError;
            Interlocked.Increment(ref _aktifCagri);
            try
            {
                return ScanFolderIc(rootPath, options, onReport, onProgress, cancellationToken);
            }
            catch (AccessViolationException ex)
            {
                BozukIsaretle("ScanFolder", ex);
                return PeldanoErrorCode.InternalError;
            }
            catch (SEHException ex)
            {
                BozukIsaretle("ScanFolder", ex);
                return PeldanoErrorCode.InternalError;
            }
            finally
            {
                KullanimIsaretle();
                Interlocked.Decrement(ref _aktifCagri);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static PeldanoErrorCode ScanFolderIc(
            string rootPath,
            NativeScanFolderOptions options,
            Action<NativeScanReport> onReport,
            Action<NativeFolderProgress> onProgress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                return PeldanoErrorCode.InvalidArgument;

            if (!Initialize())
                return _lastInitCode;

            // A null pointer or blank JSON is skipped. A report that fails to parse is logged and
            // dropped without stopping the folder scan.
            ScanResultCallback resultCallback = (jsonPtr, _) =>
            {
                if (jsonPtr != IntPtr.Zero)
                {
                    var json = Marshal.PtrToStringUni(jsonPtr);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        try
                        {
                            var report = JsonConvert.DeserializeObject<NativeScanReport>(json);
                            onReport?.Invoke(report);
                        }
                        catch (Exception ex)
                        {
                            LoggingService.LogWarning("Scan folder response parse skipped: " + ex.Message, "NativeScanner");
                        }
                    }
                }

                // Returning 1 is how the callback tells the native loop that the token was
                // cancelled. The same check in the progress callback lets cancellation take effect
                // on either callback.
                return cancellationToken.IsCancellationRequested ? 1 : 0;
            };

            // Pointer fields are copied into managed strings inside the callback, since only the
            // progress struct passed in this call is read. A zero pointer yields a null string.
            ScanProgressCallback progressCallback = (ref NativeScanProgress progress, IntPtr _) =>
            {
                var p = new NativeFolderProgress
                {
                    FilesEnumerated = progress.FilesEnumerated,
                    FilesScanned = progress.FilesScanned,
                    ThreatsFound = progress.ThreatsFound,
                    Elapsed = TimeSpan.FromMilliseconds(progress.ElapsedMs),
                    CurrentDirectory = Marshal.PtrToStringUni(progress.CurrentDirectory),
                    CurrentFile = Marshal.PtrToStringUni(progress.CurrentFile),
                };
                onProgress?.Invoke(p);
                return cancellationToken.IsCancellationRequested ? 1 : 0;
            };
            // The native side holds these delegates only as raw function pointers, so the GC must
            // not collect them while Peldano_ScanFolder runs; the handles keep both delegates
            // reachable until the finally block frees them after the call returns.
            var resultHandle = GCHandle.Alloc(resultCallback);
            var progressHandle = GCHandle.Alloc(progressCallback);
            try
            {
                // options is a by-value copy, so native changes through the ref never reach the
                // caller. When onProgress is null, no progress callback is passed to the native
                // side.
                return (PeldanoErrorCode)Peldano_ScanFolder(
                    rootPath,
                    ref options,
                    resultCallback,
                    onProgress == null ? null : progressCallback,
                    IntPtr.Zero);
            }
            catch (AccessViolationException ex)
            {
                BozukIsaretle("Peldano_ScanFolder AccessViolation: " + rootPath, ex);
                return PeldanoErrorCode.InternalError;
            }
            catch (SEHException ex)
            {
                BozukIsaretle("Peldano_ScanFolder SEH: " + rootPath, ex);
                return PeldanoErrorCode.InternalError;
            }
            finally
            {
                if (resultHandle.IsAllocated)
                    resultHandle.Free();
                if (progressHandle.IsAllocated)
                    progressHandle.Free();
            }
        }

        /// <summary>
        /// Takes no lock and is not counted as a call. It does nothing until the engine has started
        /// at least once.
        /// </summary>
        public static void CancelScan()
        {
            if (!_initialized)
                return;

            Peldano_ScanCancel();
        }

        /// <summary>
        /// Runs the checks in order: file present, architecture matches, search directory set,
        /// module loaded. A failed step logs and leaves _dllAvailable false.
        /// </summary>
        private static void CheckDllAvailability()
        {
            if (_dllChecked)
                return;

            _dllChecked = true;

            var nativeDllDirectory = GetNativeDllDirectory();
            var dllPath = Path.Combine(nativeDllDirectory, Dll);
            if (!File.Exists(dllPath))
            {
                LoggingService.LogError($"Peldano Scanner.dll not found at: {dllPath}", "NativeScanner");
                _dllAvailable = false;
                return;
            }

            if (!IsArchitectureCompatible(dllPath, out var architectureDetails))
            {
                LoggingService.LogError($"Native scanner DLL architecture mismatch: {architectureDetails}", "NativeScanner");
                _dllAvailable = false;
                return;
            }

            // Adds the DLL's folder to the loader search path so the DLL's own dependencies in
            // that folder can be found. Failure is only a warning.
            if (!SetDllDirectoryW(nativeDllDirectory))
            {
                var win32Error = Marshal.GetLastWin32Error();
                LoggingService.LogWarning($"Native scanner DLL directory could not be set: {nativeDllDirectory}; Win32={win32Error}", "NativeScanner");
            }

            // Loading by full path first means the later DllImport calls, which name only the
            // file, bind to the module already in the process.
            _nativeDllHandle = LoadLibraryW(dllPath);
            if (_nativeDllHandle == null || _nativeDllHandle.IsInvalid)
            {
                var win32Error = Marshal.GetLastWin32Error();
                LoggingService.LogError($"Native scanner DLL could not be loaded: {dllPath}; Win32={win32Error}", "NativeScanner");
                _dllAvailable = false;
                return;
            }

            _dllAvailable = true;
        }

        /// <summary>
        /// Assembly.Location is empty for assemblies loaded from bytes, and any exception is
        /// swallowed. In both cases the app domain base directory is used.
        /// </summary>
        private static string GetNativeDllDirectory()
        {
            try
            {
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrWhiteSpace(assemblyLocation))
                {
                    var assemblyDirectory = Path.GetDirectoryName(assemblyLocation);
                    if (!string.IsNullOrWhiteSpace(assemblyDirectory))
                        return assemblyDirectory;
                }
            }
            catch
            {
            }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private static string GetProgramDataRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Peldano");
        }

        private static string GetDefaultConfigPath()
        {
            return Path.Combine(GetProgramDataRoot(), ConfigFileName);
        }

        /// <summary>
        /// Success maps to an empty string, which is why callers can test the message with
        /// IsNullOrWhiteSpace. Codes not listed fall back to "Unknown error".
        /// </summary>
        private static string GetErrorMessage(PeldanoErrorCode code)
        {
            switch (code)
            {
                case PeldanoErrorCode.Success:
                    return string.Empty;
                case PeldanoErrorCode.InvalidArgument:
                    return "Invalid argument";
                case PeldanoErrorCode.NotInitialized:
                    return "Scanner not initialized";
                case PeldanoErrorCode.IoError:
                    return "I/O error";
                case PeldanoErrorCode.ConfigError:
                    return "Configuration error";
                case PeldanoErrorCode.InternalError:
                    return "Internal error";
                case PeldanoErrorCode.Timeout:
                    return "Scan timed out";
                case PeldanoErrorCode.YaraUnavailable:
                    return "Kural tarama kullanilamiyor";
                case PeldanoErrorCode.BufferTooSmall:
                    return "Output buffer too small";
                case PeldanoErrorCode.NotFound:
                    return "File not found";
                case PeldanoErrorCode.AccessDenied:
                    return "Access denied";
                case PeldanoErrorCode.AlreadyInitialized:
                    return "Already initialized";
                default:
                    return "Unknown error";
            }
        }

        /// <summary>
        /// Unknown means the header could not be read and is treated as incompatible. Machine
        /// values outside the three named ones are neither 32- nor 64-bit here, so they pass as
        /// compatible.
        /// </summary>
        private static bool IsArchitectureCompatible(string dllPath, out string details)
        {
            var machine = GetMachineType(dllPath);
            if (machine == MachineType.Unknown)
            {
                details = $"{Path.GetFileName(dllPath)} architecture could not be determined.";
                return false;
            }

            var processIs64Bit = Environment.Is64BitProcess;
            var dllIs64Bit = machine == MachineType.AMD64 || machine == MachineType.IA64;
            var dllIs32Bit = machine == MachineType.I386;
            // For example, a 64-bit process with an I386 DLL is a mismatch, reported as "x86" for
            // the DLL and "x64" for the process.
            var mismatch = (processIs64Bit && dllIs32Bit) || (!processIs64Bit && dllIs64Bit);

            if (mismatch)
            {
                var processArchitecture = processIs64Bit ? "x64" : "x86";
                var dllArchitecture = dllIs64Bit ? "x64" : "x86";
                details = $"{Path.GetFileName(dllPath)} is {dllArchitecture}, but process is {processArchitecture}.";
                return false;
            }

            details = $"{Path.GetFileName(dllPath)} matches process architecture.";
            return true;
        }

        /// <summary>
        /// Follows the PE layout: the DOS header stores the PE header offset at 0x3C. That header
        /// starts with a four-byte signature, and the machine field follows it.
        /// </summary>
        private static MachineType GetMachineType(string dllPath)
        {
            try
            {
                using (var stream = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(stream))
                {
                    // A file shorter than a DOS header cannot hold the offset field.
                    if (stream.Length < 64)
                        return MachineType.Unknown;

                    stream.Seek(0x3C, SeekOrigin.Begin);
                    var peOffset = reader.ReadInt32();
                    // Rejects offsets that are zero, negative or too close to the end to hold the
                    // signature, which would otherwise seek to meaningless data.
                    if (peOffset <= 0 || peOffset > stream.Length - 4)
                        return MachineType.Unknown;

                    stream.Seek(peOffset, SeekOrigin.Begin);
                    var signature = reader.ReadUInt32();
                    if (signature != 0x00004550)
                        return MachineType.Unknown;

                    // Values outside the enum still cast, and IsArchitectureCompatible then treats
                    // them as neither x86 nor x64.
                    return (MachineType)reader.ReadUInt16();
                }
            }
            catch
            {
                // Any I/O or read error becomes Unknown, which the caller reports as an
                // undeterminable architecture.
                return MachineType.Unknown;
            }
        }

        /// <summary>
        /// Labels come first from positive scores, then from the timing keys. The result is a
        /// comma-separated list, or a fixed fallback label when nothing matched. For example,
        /// Yara=2 with the keys "YaraTarama" and "PeAnaliz" gives "YARA, PE Analysis".
        /// </summary>
        internal static string DescribeEngines(NativeScanReport report)
        {
            if (report == null)
                return string.Empty;

            var engines = new List<string>();
            var scores = report.Skorlar;
            if (scores != null)
            {
                if (scores.Imza > 0)
                    engines.Add("Signature/Hash");
                if (scores.Yara > 0)
                    engines.Add("YARA");
                if (scores.Heuristik > 0)
                    engines.Add("Heuristic");
                if (scores.Davranis > 0)
                    engines.Add("Behavior/Ransomware");
                if (scores.Bellek > 0)
                    engines.Add("Memory");
                if (scores.Sandbox > 0)
                    engines.Add("Sandbox");
            }

            if (report.ZamanlamaMs != null)
            {
                // Each key adds at most one label. A branch whose label is already present falls
                // through to the next test, so a key containing both "Yara" and "Pe" adds PE
                // Analysis once YARA exists. All tests are case-insensitive substring matches.
                foreach (var key in report.ZamanlamaMs.Keys)
                {
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    if ((key.IndexOf("Yara", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Kural", StringComparison.OrdinalIgnoreCase) >= 0)
                        && !engines.Contains("YARA"))
                    {
                        engines.Add("YARA");
                    }
                    else if (key.IndexOf("Imza", StringComparison.OrdinalIgnoreCase) >= 0 && !engines.Contains("Signature/Hash"))
                    {
                        engines.Add("Signature/Hash");
                    }
                    else if ((key.IndexOf("Ransom", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Fidye", StringComparison.OrdinalIgnoreCase) >= 0)
                        && !engines.Contains("Behavior/Ransomware"))
                    {
                        engines.Add("Behavior/Ransomware");
                    }
                    else if (key.IndexOf("Pe", StringComparison.OrdinalIgnoreCase) >= 0 && !engines.Contains("PE Analysis"))
                    {
                        engines.Add("PE Analysis");
                    }
                }
            }

            // List order follows score order and then the dictionary's enumeration order of the
            // keys.
            return engines.Count == 0 ? "Peldano Native" : string.Join(", ", engines);
        }

        /// <summary>
        /// Joins the version, the source id and the first 12 characters of the content hash with "
        /// | ". A hash of 12 characters or fewer is shown whole, and a null report or database
        /// gives an empty string.
        /// </summary>
        internal static string DescribeDatabase(NativeScanReport report)
        {
            var db = report?.Veritabani;
            if (db == null)
                return string.Empty;

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(db.Surum))
                parts.Add("DB " + db.Surum);
            if (!string.IsNullOrWhiteSpace(db.KaynakId))
                parts.Add(db.KaynakId);
            if (!string.IsNullOrWhiteSpace(db.IcerikHash))
                parts.Add("hash " + (db.IcerikHash.Length > 12 ? db.IcerikHash.Substring(0, 12) : db.IcerikHash));

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Builds a " | " separated line. A partial-scan warning from the localizer comes first,
        /// and each remaining part appears only when its field is set.
        /// </summary>
        internal static string DescribeScanDetail(NativeScanReport report)
        {
            if (report == null)
                return string.Empty;

            var parts = new List<string>();
            if (report.KismiTarama)
                parts.Add(SolleTec.Localization.Localizer.Get("ScanPartialWarning"));
            if (!string.IsNullOrWhiteSpace(report.TehditAdi))
                parts.Add(report.TehditAdi);
            if (!string.IsNullOrWhiteSpace(report.TehditTuru))
                parts.Add("type=" + report.TehditTuru);
            if (!string.IsNullOrWhiteSpace(report.Verdict))
                parts.Add("verdict=" + report.Verdict);

            var scores = report.Skorlar;
            if (scores != null)
                parts.Add($"scores imza={scores.Imza} yara={scores.Yara} heur={scores.Heuristik} davranis={scores.Davranis} bellek={scores.Bellek} sandbox={scores.Sandbox}");

            if (report.ZamanlamaMs != null && report.ZamanlamaMs.Count > 0)
                parts.Add("modules=" + string.Join(", ", report.ZamanlamaMs.Keys));

            if (report.Indikatorler != null && report.Indikatorler.Length > 0)
                parts.Add("indicators=" + string.Join(", ", report.Indikatorler));

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// The values are the PE header's machine field codes for x86, Itanium and x64.
        /// </summary>
        private enum MachineType : ushort
        {
            Unknown = 0,
            I386 = 0x014C,
            IA64 = 0x0200,
            AMD64 = 0x8664,
        }

        /// <summary>
        /// Both delegate types use cdecl to match the native imports. A nonzero return asks the
        /// native scan to stop.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int ScanResultCallback(IntPtr json, IntPtr userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int ScanProgressCallback(ref NativeScanProgress progress, IntPtr userData);

        /// <summary>
        /// Passed by ref to the folder scan. The sequential default layout makes field order the
        /// native layout, with int flags standing in for booleans.
        /// </summary>
        internal struct NativeScanFolderOptions
        {
            public int Recursive;
            public int MaxDepth;
            public int ScanType;
            public int MaxFileSizeMb;
            public int Reserved;
        }

        /// <summary>
        /// Filled by the native side for each progress callback. The two pointers are
        /// wide-character strings, converted with PtrToStringUni during the callback.
        /// </summary>
        private struct NativeScanProgress
        {
            public long FilesEnumerated;
            public long FilesScanned;
            public long ThreatsFound;
            public long ElapsedMs;
            public IntPtr CurrentDirectory;
            public IntPtr CurrentFile;
        }

        /// <summary>
        /// LoadLibraryW returns a null handle on failure, which this base class treats as invalid.
        /// Release calls FreeLibrary once, when the handle is disposed or finalised.
        /// </summary>
        private sealed class SafeLibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeLibraryHandle()
                : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                return FreeLibrary(handle);
            }
        }

        /// <summary>
        /// All engine imports use cdecl and UTF-16 strings. Every call returns an int that the
        /// wrappers cast to the error-code enum, and StringBuilder outputs are sized in characters
        /// by the following int.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_Init(string configPath);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_ScanFile(string path, StringBuilder outJson, int outJsonSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_ScanProcess(int pid, StringBuilder outJson, int outJsonSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_ScanFolder(
            string rootPath,
            ref NativeScanFolderOptions options,
            ScanResultCallback onResult,
            ScanProgressCallback onProgress,
            IntPtr userData);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_ScanCancel();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_UpdateYaraRules(string rulesPath);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_QuarantineRestore(string quarantineId);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_QuarantineDelete(string quarantineId);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_VeritabaniGuncelle(StringBuilder outJson, int outJsonSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_WscGetStatus(ref NativeWscStatus status);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_WscSetDefault();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_WscUpdateHealth(
            int realtimeOn,
            int definitionsOk,
            int serviceOk);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_HttpPostJson(
            string url,
            string jsonBody,
            string headerName,
            string headerValue,
            StringBuilder outJson,
            int outJsonSize,
            out int outStatusCode);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_SecretGet(string secretName, StringBuilder outValue, int outValueSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_SecretSet(string secretName, string value);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_SecretRemove(string secretName);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_PasswordHash(string password, StringBuilder outHash, int outHashSize);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_PasswordVerify(string password, string storedHash, out int outMatch);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int Peldano_Shutdown();

        /// <summary>
        /// SetLastError makes Marshal.GetLastWin32Error meaningful after a failed load, as
        /// CheckDllAvailability relies on.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeLibraryHandle LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Also sets last-error, so a failure can be logged with its Win32 code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectoryW(string lpPathName);
    }
}
