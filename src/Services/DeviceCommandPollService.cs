/*
 * Polls a cloud command queue on a timer, runs each newly seen device command, and reports every
 * outcome back to the server. A single instance owns a timer whose callback runs PollAsync.
 * PollAsync checks entitlement and credentials, posts the device fingerprint and walks the
 * returned "commands" array. Before running a command, YurutuldiOlarakIsaretle records its id in a
 * static set and in an HMAC-signed file. Ids already recorded, and every id while tamper
 * swallowing is on, are acknowledged as "duplicate". Other commands go to RetroRescanService or
 * ExecuteCommandAsync, which checks the payload and forwards JSON to KorumaServisiIstemci.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Cloud command queue poller.
    /// First poll after 30s, then every 60s.
    /// </summary>
    public sealed class DeviceCommandPollService
    {
        /// <summary>
        /// Lazy creates the single instance on the first read of Instance, and that creation is
        /// thread-safe.
        /// </summary>
        private static readonly Lazy<DeviceCommandPollService> Lazy = new Lazy<DeviceCommandPollService>(() => new DeviceCommandPollService());
        public static DeviceCommandPollService Instance => Lazy.Value;

        // Poll için ortak istemci: her turda yeni HttpClient oluşturmak yerine
        // tek, yeniden kullanılan istemci kullanılır.
        private static readonly HttpClient PaylasilanIstemci = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 1048576
        };

        /// <summary>
        /// Guards _timer, so that concurrent Baslat and Durdur calls never create two timers or
        /// dispose one twice.
        /// </summary>
        private readonly object _sync = new object();
        private Timer _timer;
        /// <summary>
        /// Holds 0 when idle and 1 while a poll is in flight. It is only changed through
        /// Interlocked.
        /// </summary>
        private int _busy;

        // Replay tracking: every executed cloud command id is appended (one per line)
        // to a file in the local application data folder. Each line is
        // "id|hex(HMAC-SHA256)" under a 256-bit key protected with DPAPI (current user).
        // When a line fails verification or the key is missing/unreadable while the
        // replay file exists, the pending queue is acknowledged as "duplicate" without
        // being executed.
        private static HashSet<string> _yurutulen; // lazy: ilk erisimde dosyadan yuklenir
        private static byte[] _replayKey;
        /// <summary>
        /// Tamper-swallow flag. It is set when the key file is unreadable or the wrong length, when
        /// a signed line fails verification, when an unsigned line appears after a key already
        /// existed, or when the key exists but the replay file does not.
        /// </summary>
        private static bool _kurcalamaYut;
        private static readonly object ReplaySync = new object();
        private static readonly string ReplayPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolleTec",
            "device_commands_done.txt");
        private static readonly string ReplayKeyPath = ReplayPath + ".key";

        /// <summary>
        /// Matched exactly against the lowercased ProcessName, which has no extension, so "svchost"
        /// matches but "svchost.exe" would not.
        /// </summary>
        private static readonly string[] KritikSurecAdlari =
        {
            "system", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
            "svchost", "fontdrvhost", "dwm", "registry", "memory compression",
            "peldanokorumaservisi", "solletec"
        };

        /// <summary>
        /// Idempotent: while a timer exists, further calls do nothing.
        /// </summary>
        public void Baslat()
        {
            lock (_sync)
            {
                if (_timer != null)
                    return;

                // The task is discarded rather than awaited, so a tick can fire while an earlier
                // poll is still running. The _busy flag absorbs that, and PollAsync catches its
                // own exceptions.
                _timer = new Timer(_ => _ = PollAsync(), null,
                    TimeSpan.FromSeconds(30),
                    TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Stops future ticks only; a poll already running finishes. Baslat can afterwards start a
        /// fresh timer.
        /// </summary>
        public void Durdur()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private async Task PollAsync()
        {
            // Exchange returns the previous value. A 1 means another poll is running, so this tick
            // is dropped rather than queued.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;
            try
            {
                // Free and local users have no remote-response entitlement; the server
                // is never contacted for them.
                if (!LicenseEntitlementService.HasFeature("siem_upload", false) &&
                    !LicenseEntitlementService.HasFeature("fleet", false))
                    return;
                if (!SiemCloudClient.HasCredentials())
                {
                    // Enrollment is retried once per tick until credentials exist.
                    await SiemCloudClient.EnsureEnrolledAsync().ConfigureAwait(false);
                    if (!SiemCloudClient.HasCredentials())
                        return;
                }

                string fingerprint = LicenseEntitlementService.GetStableDeviceFingerprint();
                HttpClient client = PaylasilanIstemci;
                SiemCloudClient.ApplyAuth(client);
                string body = PollGovdesi(fingerprint, SiemCloudClient.ServisRescanSahibiMi());

                var resp = await client.PostAsync(
                    SiemCloudEndpoints.PollUrl(),
                    new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                // A non-success status ends the tick quietly, and the queue is fetched again on
                // the next tick.
                if (!resp.IsSuccessStatusCode)
                    return;

                // A body that is not a JSON object throws here, and the outer catch logs it at
                // debug level.
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Backend contract keeps the command list under "commands".
                var commands = json["commands"] as JArray;
                if (commands == null || commands.Count == 0)
                {
                    // Kuyruk bos: kurcalama yutmasi sona erer.
                    KurcalamaYutmasiniBitir();
                    return;
                }
                // Read once before the loop. The read also forces the replay file to load, so the
                // flag reflects its verification before any command runs.
                bool yut = KurcalamaYutmasiAktif();

                foreach (var c in commands)
                {
                    JToken idTok = c["id"];
                    // Integer ids become decimal strings, so 42 and "42" share one replay entry.
                    // An object or array id throws, which abandons the rest of the batch.
                    string id = idTok?.Type == JTokenType.Integer ? ((long)idTok).ToString() : (string)idTok;
                    string kind = (string)c["command"];
                    JObject payload = c["payload"] as JObject;
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(kind))
                        continue;
                    if (!GecerliKomutId(id))
                        continue;

                    // The id is marked before the swallow check and before execution. A swallowed
                    // id is therefore still recorded, and a command that crashes midway is not
                    // rerun on the next poll.
                    if (!YurutuldiOlarakIsaretle(id) || yut)
                    {
                        await AckAsync(client, id, "duplicate", fingerprint).ConfigureAwait(false);
                        continue;
                    }

                    string result;
                    if (NormalizeCommand(kind) == "RESCAN_HASH")
                    {
                        // The rescan service supplies the result, path and detail that go into the
                        // ack.
                        var rescan = await RetroRescanService.CalistirAsync(id, payload).ConfigureAwait(false);
                        result = rescan.Result;
                        await AckAsync(client, id, rescan.Result, fingerprint, rescan.Path, rescan.Detail).ConfigureAwait(false);
                    }
                    else
                    {
                        bool ok = await ExecuteCommandAsync(kind, payload).ConfigureAwait(false);
                        result = ok ? "ok" : "failed";
                        await AckAsync(client, id, result, fingerprint).ConfigureAwait(false);
                    }
                }
                // Clearing the flag only after the whole loop means a network exception during an
                // ack leaves swallowing on for the next poll.
                if (yut)
                    KurcalamaYutmasiniBitir();
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Device command poll atlandi: " + ex.Message, "DeviceCommandPoll");
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, so the next
                // tick is never blocked.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>DPAPI (current user) protected 32-byte key for replay-line HMACs.
        /// If the existing key file cannot be read or is invalid, tamper swallowing is
        /// switched on and a new key is created.</summary>
        private static byte[] ReplayAnahtari(out bool yeniOlusturuldu)
        {
            yeniOlusturuldu = false;
            // Once a key is cached, this returns it without disk access and reports it as not
            // newly created.
            if (_replayKey != null)
                return _replayKey;
            try
            {
                if (File.Exists(ReplayKeyPath))
                {
                    // Unprotect throws for data protected under another user or machine, and the
                    // catch then turns on swallowing.
                    _replayKey = ProtectedData.Unprotect(File.ReadAllBytes(ReplayKeyPath), null, DataProtectionScope.CurrentUser);
                    if (_replayKey != null && _replayKey.Length == 32)
                        return _replayKey;
                    // A key that decrypts to anything but 32 bytes is treated the same as an
                    // unreadable one.
                    _replayKey = null;
                    _kurcalamaYut = true;
                }
            }
            catch
            {
                _kurcalamaYut = true;
            }

            // A write failure below is ignored, so the key then lives only in memory. The next
            // process start sees no key file.
            byte[] anahtar = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(anahtar);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ReplayKeyPath));
                File.WriteAllBytes(ReplayKeyPath, ProtectedData.Protect(anahtar, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
            }
            yeniOlusturuldu = true;
            _replayKey = anahtar;
            return anahtar;
        }

        private static string ReplaySatiri(string id)
        {
            bool yeni;
            using (var hmac = new HMACSHA256(ReplayAnahtari(out yeni)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(id));
                // Yields the id, a bar and 64 uppercase hex digits, because BitConverter's dashes
                // are removed from the 32-byte hash.
                return id + "|" + BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        private static bool KurcalamaYutmasiAktif()
        {
            lock (ReplaySync)
            {
                // Monitor locks are reentrant, so loading inside this lock through
                // YurutuldiOlarakIsaretle does not deadlock.
                if (_yurutulen == null)
                    YurutuldiOlarakIsaretle(null);
                return _kurcalamaYut;
            }
        }

        private static void KurcalamaYutmasiniBitir()
        {
            lock (ReplaySync)
            {
                if (_kurcalamaYut)
                    LoggingService.LogDebug("Komut kaydi kurcalanmisti; bekleyen kuyruk yurutulmeden kapatildi.", "DeviceCommandPoll");
                _kurcalamaYut = false;
            }
        }

        /// <summary>
        /// Returns true only when the id is newly recorded, meaning the caller may execute it. A
        /// null id only performs the lazy load and returns false.
        /// </summary>
        private static bool YurutuldiOlarakIsaretle(string commandId)
        {
            lock (ReplaySync)
            {
                if (_yurutulen == null)
                {
                    _yurutulen = new HashSet<string>(StringComparer.Ordinal);
                    // Captured before ReplayAnahtari can create a key. This separates a first run
                    // (no key yet) from a key that existed earlier.
                    bool anahtarVardi = File.Exists(ReplayKeyPath);
                    try
                    {
                        bool yeniAnahtar;
                        ReplayAnahtari(out yeniAnahtar);
                        if (File.Exists(ReplayPath))
                        {
                            bool imzasizSatirVar = false;
                            foreach (string satir in File.ReadAllLines(ReplayPath))
                            {
                                string s = satir.Trim();
                                if (s.Length == 0)
                                    continue;
                                // LastIndexOf splits at the final bar, so ids that themselves
                                // contain '|' still separate from their hash.
                                int ayrac = s.LastIndexOf('|');
                                // An unsigned line is accepted into the set, but it counts as
                                // tampering only if a key had already existed.
                                if (ayrac < 0)
                                {
                                    if (anahtarVardi)
                                        _kurcalamaYut = true;
                                    _yurutulen.Add(s);
                                    imzasizSatirVar = true;
                                }
                                else
                                {
                                    string id = s.Substring(0, ayrac);
                                    // The line is rebuilt from its id and compared. If the key was
                                    // regenerated, every previously signed line fails here and its
                                    // id is not added.
                                    if (!string.Equals(ReplaySatiri(id), s, StringComparison.Ordinal))
                                        _kurcalamaYut = true;
                                    else
                                        _yurutulen.Add(id);
                                }
                            }
                            // Rewrites the file with signed lines for all accepted ids. Lines that
                            // failed verification are dropped from the file.
                            if (imzasizSatirVar)
                            {
                                var satirlar = new List<string>();
                                foreach (string id in _yurutulen)
                                    satirlar.Add(ReplaySatiri(id));
                                File.WriteAllLines(ReplayPath, satirlar);
                            }
                        }
                        else if (anahtarVardi && !yeniAnahtar)
                        {
                            // Key present but record missing is treated as a deleted record, while
                            // a key created just now is not.
                            _kurcalamaYut = true;
                        }
                    }
                    catch
                    {
                    }
                }

                if (commandId == null)
                    return false;
                // HashSet.Add returns false for an id already present, which marks a duplicate.
                if (!_yurutulen.Add(commandId))
                    return false;

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ReplayPath));
                    // Past 2000 entries, the set is cut to its last 1000 in enumeration order. For
                    // example, 2001 ids give GetRange(1001, 1000). Dropped ids are no longer seen
                    // as duplicates.
                    if (_yurutulen.Count > 2000)
                    {
                        List<string> liste = _yurutulen.ToList();
                        liste = liste.GetRange(Math.Max(0, liste.Count - 1000), Math.Min(1000, liste.Count));
                        _yurutulen = new HashSet<string>(liste, StringComparer.Ordinal);
                        File.WriteAllLines(ReplayPath, liste.Select(ReplaySatiri));
                    }
                    else
                    {
                        // I/O failures are ignored, so the id stays recorded in memory for this
                        // process only and the method still returns true.
                        File.AppendAllText(ReplayPath, ReplaySatiri(commandId) + Environment.NewLine);
                    }
                }
                catch
                {
                }
                return true;
            }
        }

        internal static bool PanelContainHedefiUygunMu(int pid)
        {
            // Rejects pids 0 through 4 and this process itself.
            if (pid <= 4 || pid == Process.GetCurrentProcess().Id)
            {
                LoggingService.LogWarning("Panel CONTAIN_PROCESS reddedildi: gecersiz pid " + pid, "DeviceCommandPoll");
                return false;
            }
            try
            {
                // GetProcessById throws when no such process exists, and the catch below then
                // rejects the pid.
                using (Process p = Process.GetProcessById(pid))
                {
                    string ad = (p.ProcessName ?? "").ToLowerInvariant();
                    foreach (string kritik in KritikSurecAdlari)
                    {
                        if (ad == kritik)
                        {
                            LoggingService.LogWarning("Panel CONTAIN_PROCESS reddedildi: kritik surec " + ad + " pid " + pid, "DeviceCommandPoll");
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                LoggingService.LogWarning("Panel CONTAIN_PROCESS reddedildi: surec bulunamadi pid " + pid, "DeviceCommandPoll");
                return false;
            }
        }

        private static async Task<bool> ExecuteCommandAsync(string command, JObject payload)
        {
            string normalized = NormalizeCommand(command);
            try
            {
                switch (normalized)
                {
                    case "BLOCK_IP":
                    case "SGB_BLOCK":
                    {
                        // Any IP that passes validation is accepted, including private ranges.
                        string ip = payload?.Value<string>("ip");
                        if (!GecerliEngellenebilirIp(ip))
                            return false;
                        // Trimming happens after validation, which trims on its own. The JSON
                        // string is built by concatenation, with Esc applied to the value.
                        ip = ip.Trim();
                        string json = "{\"komut\":\"SGB_BLOCK\",\"ip\":\"" + Esc(ip) + "\",\"reason\":\"cloud_command\"}";
                        bool ok = IsOk(await Task.Run(() => KorumaServisiIstemci.GonderSgbJson(json)).ConfigureAwait(false));
                        // The event is emitted whether or not the block succeeded, carrying the
                        // outcome in ok.
                        SecurityEventBridge.EmitIpBlock(ip, "cloud_command", ok);
                        return ok;
                    }
                    case "BLOCK_DOMAIN":
                    case "SGB_BLOCK_DOMAIN":
                    {
                        string domain = payload?.Value<string>("domain");
                        if (!GecerliAlanAdi(domain))
                            return false;
                        // Example: "Example.COM." is validated as "Example.COM" and sent as
                        // "example.com".
                        domain = domain.Trim().TrimEnd('.').ToLowerInvariant();
                        string json = "{\"komut\":\"SGB_BLOCK_DOMAIN\",\"domain\":\"" + Esc(domain) + "\",\"reason\":\"cloud_command\"}";
                        bool ok = IsOk(await Task.Run(() => KorumaServisiIstemci.GonderSgbJson(json)).ConfigureAwait(false));
                        SecurityEventBridge.EmitDomainBlock(domain, "cloud_command", ok);
                        return ok;
                    }
                    case "BLOCK_IOC":
                    {
                        string ip = payload?.Value<string>("ip");
                        string domain = payload?.Value<string>("domain");
                        bool ok = false;
                        if (!string.IsNullOrWhiteSpace(ip))
                            ok = await ExecuteCommandAsync("BLOCK_IP", payload).ConfigureAwait(false) | ok;
                        if (!string.IsNullOrWhiteSpace(domain))
                            ok = await ExecuteCommandAsync("BLOCK_DOMAIN", payload).ConfigureAwait(false) | ok;
                        return ok;
                    }
                    case "CONTAIN_PROCESS":
                    {
                        // A missing pid becomes 0 and is rejected. A non-numeric pid throws and is
                        // logged by the catch below.
                        int pid = payload?.Value<int?>("pid") ?? 0;
                        if (!PanelContainHedefiUygunMu(pid))
                            return false;
                        // create_time is added to the JSON only when it is positive.
                        ulong createTime = payload?.Value<ulong?>("create_time") ?? 0UL;
                        string json = "{\"komut\":\"CONTAIN_PROCESS\",\"pid\":" + pid +
                                      (createTime > 0UL ? ",\"create_time\":" + createTime : "") + "}";
                        return IsOk(await Task.Run(() => KorumaServisiIstemci.GonderJson(json)).ConfigureAwait(false));
                    }
                    case "ISOLATE_NETWORK":
                    case "ISOLATE_DEVICE":
                    case "ISOLATE":
                    {
                        int pid = payload?.Value<int?>("pid") ?? 0;
                        // With a pid, process containment is tried first. If it fails, or no pid
                        // is given, the whole network is isolated instead.
                        if (pid > 0 && await ExecuteCommandAsync("CONTAIN_PROCESS", payload).ConfigureAwait(false))
                            return true;
                        return IsOk(await Task.Run(() => KorumaServisiIstemci.GonderJson("{\"komut\":\"ISOLATE_NETWORK\"}")).ConfigureAwait(false));
                    }
                    case "UNISOLATE":
                    case "UNISOLATE_DEVICE":
                    case "UNISOLATE_NETWORK":
                        return IsOk(await Task.Run(() => KorumaServisiIstemci.GonderJson("{\"komut\":\"UNISOLATE_NETWORK\"}")).ConfigureAwait(false));
                    case "ROOTKIT_SCAN":
                        return IsOk(await Task.Run(() => KorumaServisiIstemci.GonderJson("{\"komut\":\"ROOTKIT_SCAN\"}")).ConfigureAwait(false));
                    case "GET_ACTIVE_THREATS":
                        // Success here is any non-blank reply, not an "ok":true reply.
                        return !string.IsNullOrWhiteSpace(await Task.Run(() => KorumaServisiIstemci.GonderJson("{\"komut\":\"GET_ACTIVE_THREATS\",\"max\":20}")).ConfigureAwait(false));
                    default:
                        LoggingService.LogWarning("Bilinmeyen bulut komutu: " + normalized, "DeviceCommandPoll");
                        return false;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Bulut komutu uygulanamadi: " + ex.Message, "DeviceCommandPoll");
                return false;
            }
        }

        private static string NormalizeCommand(string command)
        {
            // Example: " block-ip " becomes "BLOCK_IP". Null or blank becomes empty and falls to
            // the unknown-command branch.
            string s = (command ?? string.Empty).Trim();
            if (s.Length == 0)
                return string.Empty;
            s = s.Replace('-', '_');
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// An HTTP error status is only logged. A transport exception propagates to PollAsync,
        /// which then skips the remaining commands of that batch.
        /// </summary>
        private static async Task AckAsync(HttpClient client, string commandId, string result, string fingerprint, string path = null, string detail = null)
        {
            string body = AckGovdesi(commandId, result, fingerprint, path, detail);
            using (var resp = await client.PostAsync(
                SiemCloudEndpoints.AckUrl(),
                new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    LoggingService.LogWarning(
                        string.Format("Komut ack basarisiz: id={0} sonuc={1} http={2}", commandId, result, (int)resp.StatusCode),
                        "DeviceCommandPoll");
                }
            }
        }

        /// <summary>
        /// Example output: {"device_fingerprint":"abc","exclude_types":["RESCAN_HASH"]}, the second
        /// key appearing only when servisRescanSahibi is true.
        /// </summary>
        internal static string PollGovdesi(string fingerprint, bool servisRescanSahibi)
        {
            var govde = new JObject { ["device_fingerprint"] = fingerprint };
            if (servisRescanSahibi)
                govde["exclude_types"] = new JArray("RESCAN_HASH");
            return govde.ToString(Formatting.None);
        }

        internal static string AckGovdesi(string commandId, string result, string fingerprint, string path = null, string detail = null)
        {
            var govde = new JObject
            {
                ["command_id"] = commandId,
                ["result"] = result,
                ["device_fingerprint"] = fingerprint
            };
            if (!string.IsNullOrWhiteSpace(path))
                govde["path"] = path.Length > 4096 ? path.Substring(path.Length - 4096) : path;
            if (!string.IsNullOrWhiteSpace(detail))
                govde["detail"] = detail.Length > 1024 ? detail.Substring(0, 1024) : detail;
            return govde.ToString(Formatting.None);
        }

        internal static bool GecerliEngellenebilirIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;
            IPAddress addr;
            if (!IPAddress.TryParse(ip.Trim(), out addr))
                return false;
            if (IPAddress.IsLoopback(addr))
                return false;
            if (addr.Equals(IPAddress.Any) || addr.Equals(IPAddress.IPv6Any) ||
                addr.Equals(IPAddress.Broadcast) || addr.Equals(IPAddress.None))
                return false;
            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] bytes = addr.GetAddressBytes();
                if (bytes[0] == 0 || bytes[0] >= 224)
                    return false;
            }
            else if (addr.IsIPv6Multicast)
            {
                return false;
            }
            return true;
        }

        internal static bool GecerliAlanAdi(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return false;
            string d = domain.Trim().TrimEnd('.');
            // The name needs at least one dot and at most 253 characters after the trailing dot is
            // removed, so a bare "localhost" is rejected.
            if (d.Length > 253 || d.IndexOf('.') < 0)
                return false;
            foreach (string label in d.Split('.'))
            {
                if (label.Length == 0 || label.Length > 63)
                    return false;
                if (label[0] == '-' || label[label.Length - 1] == '-')
                    return false;
                foreach (char ch in label)
                {
                    // char.IsLetterOrDigit also accepts non-ASCII letters. Underscore is allowed;
                    // labels still cannot start or end with a hyphen.
                    if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_')
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts 1 to 128 characters with no control characters. This keeps a newline from
        /// splitting one id across two replay-file lines.
        /// </summary>
        internal static bool GecerliKomutId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 128)
                return false;
            foreach (char ch in id)
            {
                if (char.IsControl(ch))
                    return false;
            }
            return true;
        }

        private static bool IsOk(string resp)
        {
            // A plain case-insensitive substring test, so a reply written as "ok": true, with a
            // space, does not count as success.
            return !string.IsNullOrWhiteSpace(resp) &&
                   resp.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Esc(string s)
        {
            // Only backslash and double quote are escaped.
            return (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
