/*
 * Sends commands to a local protection service over a named pipe and returns its trimmed reply, or
 * an empty string when nothing usable comes back. Each send connects, checks that the pipe's
 * server process runs as LocalSystem, writes one line, and reads until the server closes its end,
 * within a read timeout. GonderRaw retries failed connections with growing connect timeouts. It
 * then starts the service in the background, at most once per 10 seconds, and tries one more send.
 * Other methods stop or start the service, add a capability token from ProgramData to JSON
 * commands, and test replies by substring search rather than parsing.
 */
using SolleTec.Views;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTec.Services
{
    public static class KorumaServisiIstemci
    {
        private const string PipeName = "peldano_koruma_ipc";
        private const int BaglantiTimeoutMs = 300;
        private const int OkumaTimeoutMs = 2000;
        private const string ServiceName = "PeldanoKorumaServisi";
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
        private const uint TOKEN_QUERY = 0x0008;

        /// <summary>
        /// When set, GonderRaw skips its service-start fallback. It is volatile so that a write
        /// from another thread is seen without a lock.
        /// </summary>
        public static volatile bool CikisSuruyor;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out int serverPid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private const int TokenUserClass = 1;

        /// <summary>
        /// A single lock guards both _nextServiceStartUtc and _nextIpcWarningUtc.
        /// </summary>
        private static readonly object ServiceStartSync = new object();
        private static DateTime _nextServiceStartUtc = DateTime.MinValue;
        private static DateTime _nextIpcWarningUtc = DateTime.MinValue;
        /// <summary>
        /// Connect timeout for each attempt (300, 500, 800 ms). The array length sets the number of
        /// attempts, here three.
        /// </summary>
        private static readonly int[] RetryConnectTimeoutsMs = { BaglantiTimeoutMs, 500, 800 };

        /// <summary>
        /// BaglantiYok means nothing was written, so a retry is harmless. YanitYok means the
        /// command may already have reached the service.
        /// </summary>
        private enum GonderimDurumu
        {
            Ok,
            BaglantiYok,
            YanitYok
        }

        /// <summary>
        /// Gonder and GonderJson behave the same. Blank input returns an empty string without
        /// touching the pipe.
        /// </summary>
        public static string Gonder(string komut)
        {
            if (string.IsNullOrWhiteSpace(komut)) return string.Empty;
            return GonderRaw(komut);
        }

        public static string GonderJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return string.Empty;
            return GonderRaw(json);
        }

        /// <summary>Peldano-SGB yetenek tokenini oku (ProgramData).</summary>
        public static string ReadSgbCapabilityToken()
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Peldano", "SGB", "capability.token");
                if (!File.Exists(path)) return string.Empty;
                return (File.ReadAllText(path) ?? string.Empty).Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// SGB komutlarına servisin beklediği yetenek tokenını enjekte et
        /// ("capability" alanı). JSON parse etmeden son '}' öncesine ekler.
        /// </summary>
        public static string InjectSgbCapability(string json)
        {
            // Blank input is returned as it is, not replaced by an empty string.
            if (string.IsNullOrWhiteSpace(json)) return json;
            string cap = ReadSgbCapabilityToken();
            if (string.IsNullOrEmpty(cap)) return json;
            // Case-insensitive search of the whole text, values included, so any command that
            // already contains the quoted key is left alone.
            if (json.IndexOf("\"capability\"", StringComparison.OrdinalIgnoreCase) >= 0) return json;
            // Backslashes are escaped before quotes so that the backslashes added for quotes are
            // not doubled; a"b\ becomes a\"b\\.
            string esc = cap.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string t = json.TrimEnd();
            // Example: {"komut":"X"} with token tok becomes {"komut":"X","capability":"tok"}. Text
            // that does not end in } after trimming is returned untrimmed and without a token.
            if (t.EndsWith("}", StringComparison.Ordinal))
                return t.Substring(0, t.Length - 1) + ",\"capability\":\"" + esc + "\"}";
            return json;
        }

        /// <summary>SGB komutu: yetenek tokenı enjekte et ve gönder.</summary>
        public static string GonderSgbJson(string json)
        {
            // Uses an 8000 ms read timeout. Blank JSON passes through unchanged, and GonderRaw
            // then returns an empty string.
            return GonderRaw(InjectSgbCapability(json), 8000);
        }

        /// <summary>Uzun süren iş komutları (tarama/karantina) için okuma timeout'u özel verilir.</summary>
        public static string GonderJsonLong(string json, int readTimeoutMs = 15000)
        {
            if (string.IsNullOrWhiteSpace(json)) return string.Empty;
            // A zero or negative timeout falls back to 15000 ms.
            return GonderRaw(json, readTimeoutMs > 0 ? readTimeoutMs : 15000);
        }

        public static bool BaslangicTaramayiBaslat()
        {
            var response = Gonder("BASLANGIC_TARAMA");
            if (string.IsNullOrWhiteSpace(response)) return false;
            // Success is an exact substring match with no whitespace, so a reply written as "ok":
            // true counts as failure.
            return response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GonderRaw(string komut, int readTimeoutMs = OkumaTimeoutMs)
        {
            if (string.IsNullOrWhiteSpace(komut)) return string.Empty;

            // Only BaglantiYok leads to another attempt. The attempts wait at most 300, 500 and
            // 800 ms to connect, with a 60 ms pause between them.
            for (int attempt = 0; attempt < RetryConnectTimeoutsMs.Length; attempt++)
            {
                var status = TrySend(komut, out var raw, RetryConnectTimeoutsMs[attempt], readTimeoutMs);

                if (status == GonderimDurumu.Ok)
                    return raw;

                // Returning here instead of retrying keeps a command that may already have been
                // delivered from running twice.
                if (status == GonderimDurumu.YanitYok)
                    return string.Empty;

                if (attempt < RetryConnectTimeoutsMs.Length - 1)
                    Thread.Sleep(60);
            }

            // CanAttemptServiceStart takes the 10-second slot before the start is tried, so
            // threads that fail during that window return empty at once. The start runs on a pool
            // thread so that its wait of up to 2 s does not block the caller.
            if (!CikisSuruyor && CanAttemptServiceStart())
            {
                _ = Task.Run(() =>
                {
                    // Any exception is swallowed so that the discarded task never faults.
                    try { TryStartService(); } catch { }
                });

                // This single extra send succeeds only if the pipe accepts a connection within 800
                // ms, which may be before the background start has finished.
                var hizliStatus = TrySend(komut, out var hizliRaw, 800, readTimeoutMs);
                if (hizliStatus == GonderimDurumu.Ok)
                    return hizliRaw;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns Ok only for a non-blank reply. A failed connect, a failed identity check or an
        /// exception before the write gives BaglantiYok; a timeout, an empty reply or an exception
        /// after the write gives YanitYok.
        /// </summary>
        private static GonderimDurumu TrySend(string komut, out string responseText, int connectTimeoutMs = BaglantiTimeoutMs, int readTimeoutMs = OkumaTimeoutMs)
        {
            responseText = string.Empty;
            NamedPipeClientStream client = null;
            bool requestDispatched = false;

            try
            {
                // The Identification level lets the server learn the client's identity but not act
                // as the client.
                client = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Identification);

                // If no server accepts within the timeout this throws, and the catch below reports
                // BaglantiYok because nothing was sent.
                client.Connect(connectTimeoutMs);

                // The server identity is checked before any byte is written, so a server not
                // running as LocalSystem never receives the command.
                if (!SunucuKimligiDogrula(client))
                {
                    LogIpcWarning("IPC sunucusu SYSTEM degil (pipe squatting suphesi); komut gonderilmedi: " + LogIcinKomut(komut));
                    return GonderimDurumu.BaglantiYok;
                }
                client.ReadMode = PipeTransmissionMode.Message;

                // UTF-8 without a byte-order mark, so the server receives the command text with no
                // BOM in front.
                var encoding = new UTF8Encoding(false);
                // leaveOpen keeps the pipe open when the writer is disposed, so the reply can
                // still be read. WriteLine ends the command with a newline.
                using (var writer = new StreamWriter(client, encoding, 1024, leaveOpen: true))
                {
                    writer.WriteLine(komut);
                    writer.Flush();
                }
                // From here any failure is reported as YanitYok, because the service may have
                // acted on the command.
                requestDispatched = true;

                using (var reader = new StreamReader(client, encoding, false, 16 * 1024, leaveOpen: true))
                {
                    // ReadToEndAsync finishes only when the server closes its end, so the reply is
                    // everything written before that. Wait blocks the calling thread for up to the
                    // timeout.
                    Task<string> readTask = reader.ReadToEndAsync();
                    int tmo = readTimeoutMs > 0 ? readTimeoutMs : OkumaTimeoutMs;
                    if (!readTask.Wait(tmo))
                    {
                        LogIpcWarning("IPC yaniti zaman asimina ugradi (servis yanit vermiyor): " + LogIcinKomut(komut));
                        // After a timeout the read keeps running until the pipe is disposed in
                        // finally. This continuation observes its exception so it is not left
                        // unobserved.
                        _ = readTask.ContinueWith(
                            t => { _ = t.Exception; },
                            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                        return GonderimDurumu.YanitYok;
                    }

                    responseText = (readTask.Result ?? string.Empty).Trim();
                    // A leading BOM character sent by the server is stripped and the rest is
                    // trimmed again.
                    if (responseText.Length > 0 && responseText[0] == '\ufeff')
                        responseText = responseText.Substring(1).Trim();
                    return string.IsNullOrWhiteSpace(responseText)
                        ? GonderimDurumu.YanitYok
                        : GonderimDurumu.Ok;
                }
            }
            catch (Exception ex)
            {
                LogIpcWarning(ex.Message);
                return requestDispatched ? GonderimDurumu.YanitYok : GonderimDurumu.BaglantiYok;
            }
            finally
            {
                // Errors while disposing are ignored so they cannot replace the status already
                // chosen.
                try { client?.Dispose(); } catch { }
            }
        }

        // Yetenek tokeni iceren komutlar loga yazilmaz.
        private static string LogIcinKomut(string komut)
        {
            // The whole command is replaced, not only the token, when the capability key appears
            // anywhere in it.
            if (komut != null && komut.IndexOf("\"capability\"", StringComparison.OrdinalIgnoreCase) >= 0)
                return "(yetenek tokeni iceren komut)";
            return komut;
        }

        /// <summary>
        /// Named pipe bağlantının karşı tarafı gerçekten SYSTEM'e ait mi doğrula.
        /// Pipe squatting koruması: kullanıcı sürecinin önceden yarattığı pipe'a
        /// çalışan GUI sessizce bağlanıp spoofed yanıt alamaz.
        /// </summary>
        private static bool SunucuKimligiDogrula(NamedPipeClientStream client)
        {
            int serverPid;
            try
            {
                // If the server's process ID cannot be read, the server is rejected.
                if (!GetNamedPipeServerProcessId(client.SafePipeHandle, out serverPid)) return false;
                // IDs 0 and 4 belong to system processes and are rejected here.
                if (serverPid <= 4) return false; // System (4) veya Idle (0) — servis PID olamaz
            }
            catch { return false; }

            IntPtr hProcess = IntPtr.Zero, hToken = IntPtr.Zero, tokenInfo = IntPtr.Zero;
            try
            {
                // Limited query rights are enough to open the process token.
                hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, serverPid);
                if (hProcess == IntPtr.Zero) return false;
                if (!OpenProcessToken(hProcess, TOKEN_QUERY, out hToken)) return false;

                int len;
                // This first call only asks for the required buffer size, so its false result is
                // expected. Sizes outside 1 to 4096 bytes are rejected.
                GetTokenInformation(hToken, TokenUserClass, IntPtr.Zero, 0, out len);
                if (len <= 0 || len > 4096) return false;

                tokenInfo = Marshal.AllocHGlobal(len);
                // The second call fills the buffer; any failure counts as an unverified server.
                if (!GetTokenInformation(hToken, TokenUserClass, tokenInfo, len, out len)) return false;

                // TOKEN_USER = { SID_AND_ATTRIBUTES { PSID Sid, DWORD Attributes } }
                // x86/x64'te: ilk alan PSID işaretçisi.
                var sidPtr = Marshal.ReadIntPtr(tokenInfo);
                var sid = new SecurityIdentifier(sidPtr);
                // True only when the token's user SID is LocalSystem (S-1-5-18). Every other
                // outcome, including exceptions, returns false.
                return sid.IsWellKnown(WellKnownSidType.LocalSystemSid);
            }
            catch { return false; }
            finally
            {
                // Each handle and the buffer are released only if they were obtained, in the
                // reverse order of opening.
                if (tokenInfo != IntPtr.Zero) Marshal.FreeHGlobal(tokenInfo);
                if (hToken != IntPtr.Zero) CloseHandle(hToken);
                if (hProcess != IntPtr.Zero) CloseHandle(hProcess);
            }
        }

        /// <summary>
        /// Returns true at most once per 10 seconds across all threads. For calls at t=0, t=3 and
        /// t=10 s, the results are true, false and true. The slot is used whether or not the start
        /// succeeds.
        /// </summary>
        private static bool CanAttemptServiceStart()
        {
            lock (ServiceStartSync)
            {
                var now = DateTime.UtcNow;
                if (now < _nextServiceStartUtc) return false;
                _nextServiceStartUtc = now.AddSeconds(10);
                return true;
            }
        }

        // Pipe araligi pencerelerinde patlama yapmasin: ayni hata en fazla 15 sn'de bir loglanir.
        private static void LogIpcWarning(string message)
        {
            // Any warning within 15 s of the last logged one is dropped, whatever its text. The
            // write to the log happens outside the lock.
            lock (ServiceStartSync)
            {
                var now = DateTime.UtcNow;
                if (now < _nextIpcWarningUtc) return;
                _nextIpcWarningUtc = now.AddSeconds(15);
            }
            LoggingService.LogWarning("IPC baglanti hatasi: " + message, "KorumaServisiIstemci");
        }

        /// <summary>
        /// Motor guncelleme suruyorsa named event sinyallidir; GUI servisi geri baslatmasin.
        /// </summary>
        private static bool GuncellemeDevamEdiyor()
        {
            try
            {
                // If the named global event does not exist, no update is running.
                if (!EventWaitHandle.TryOpenExisting(
                        @"Global\PeldanoGuncellemeDevam",
                        out var handle))
                    return false;

                using (handle)
                    return handle.WaitOne(0);
            }
            catch { return false; }
        }

        /// <summary>Servis durum yanıtıyla nöbet modu döner mi.</summary>
        public static bool NobetModundaMi(string durumJson)
        {
            if (string.IsNullOrEmpty(durumJson)) return false;
            // Exact substring match with no whitespace, as in the other reply checks.
            return durumJson.IndexOf("\"mod\":\"nobet\"", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lisans durumu değiştiğinde servisin nöbet koruma moduna geçmesi için IPC'den bayrak gönder.
        /// </summary>
        public static bool NobetBayragiAyarla(bool nobet)
        {
            try
            {
                // Builds the JSON by concatenation; only the literal true or false varies.
                var response = GonderJson(
                    "{\"komut\":\"KORUMA_MODU_AYARLA\",\"nobet\":" + (nobet ? "true" : "false") + "}");
                return !string.IsNullOrWhiteSpace(response) &&
                       response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Koruma servisini durdurur. Hata vermez.
        /// </summary>
        public static bool ServisiDurdur(int beklemeSn)
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped) return true;
                    // A service that is still starting is first given up to 30 s to reach Running;
                    // a timeout is ignored, and Refresh reloads the status before going on.
                    if (sc.Status == ServiceControllerStatus.StartPending)
                    {
                        try { sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
                        catch (System.ServiceProcess.TimeoutException) { }
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Stopped) return true;
                    }
                    // If a stop is already pending, Stop is not called again; the method only
                    // waits.
                    if (sc.Status != ServiceControllerStatus.StopPending)
                        sc.Stop();
                    // If the service is not Stopped after beklemeSn seconds this throws, and the
                    // catch logs the error and returns false.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(beklemeSn));
                    return sc.Status == ServiceControllerStatus.Stopped;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Koruma servisi durdurulamadi", "KorumaServisiIstemci", ex);
                return false;
            }
        }

        /// <summary>Koruma servisini tarama sonrası tekrar başlatır.</summary>
        public static bool ServisiBaslat(int beklemeSn)
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    // "Iş sürüyor" (1056/0x420): önceki duraklatma henüz tamamlanmadıysa
                    // birkaç kez kısa aralıkla dene.
                    for (int i = 0; i < 5; i++)
                    {
                        sc.Refresh();
                        if (sc.Status == ServiceControllerStatus.Running ||
                            sc.Status == ServiceControllerStatus.StartPending)
                            break;
                        try
                        {
                            sc.Start();
                            break;
                        }
                        catch (InvalidOperationException)
                        {
                            // On the fifth failure the exception goes to the outer catch, which
                            // logs it and returns false.
                            if (i == 4) throw;
                            Thread.Sleep(1000);
                        }
                    }
                    // This wait also runs when the loop ended on StartPending. A timeout throws
                    // and leads to false.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(beklemeSn));
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                // Sessizce yutmak yerine logla ki süreksiz başlatma sorunları izlenebilsin
                LoggingService.LogError("Koruma servisi baslatilamadi", "KorumaServisiIstemci", ex);
                return false;
            }
        }

        private static bool TryStartService()
        {
            try
            {
                // While the update event is signalled the service is not started. GonderRaw
                // ignores this method's return value.
                if (GuncellemeDevamEdiyor())
                {
                    LoggingService.LogInfo("Guncelleme suruyor, servis baslatilmadi", "KorumaServisiIstemci");
                    return false;
                }

                using (var service = new ServiceController(ServiceName))
                {
                    if (service.Status == ServiceControllerStatus.Running ||
                        service.Status == ServiceControllerStatus.StartPending)
                        return true;

                    service.Start();
                    // A wait of only 2 s. A timeout throws and is turned into false by the catch.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(2));
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
