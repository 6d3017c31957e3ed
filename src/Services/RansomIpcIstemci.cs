/*
 * Wraps each protection-service command for the shelter vault, keystore decryption, process
 * containment, protected roots, network, anti-tamper and telemetry as an async method. Each
 * request is a hand-built JSON string, with string values passed through JsonEscape. It is sent on
 * a thread-pool thread through KorumaServisiIstemci, either with the default read timeout or, via
 * QueryAsyncLong and GonderJsonLong, with a per-call timeout. Typed replies are unwrapped from an
 * IpcResponse envelope and become null on empty text, parse failure or a false ok flag, so callers
 * must treat null as failure. Shelter restores that succeed also write a security audit event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.EdrEdx.Altyapi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    // Kasa (Shelter), Keystore, containment, korumalı kökler, ağ ve telemetri için servis IPC istemcisi.
    // İstek: {"komut":…}, yanıt: {"ok":…,"veri":…}.
    internal static class RansomIpcIstemci
    {
        /// <summary>Büyük silme ve toplu işlem isteklerine verilen süre (ms).</summary>
        private const int UzunIslemTimeoutMs = 600000;

        // ---------------- Shelter ----------------

        public static Task<List<IpcShelterItem>> ShelterListAsync(CancellationToken ct)
            => QueryAsync<List<IpcShelterItem>>("{\"komut\":\"SHELTER_LIST\"}", ct);

        public static Task<IpcShelterStatus> ShelterStatusAsync(CancellationToken ct)
            => QueryAsync<IpcShelterStatus>("{\"komut\":\"SHELTER_STATUS\"}", ct);

        public static async Task<bool> ShelterRestoreAsync(string id, CancellationToken ct)
        {
            // Only the reply's ok flag is used, so the audit event can only record one restored
            // item, no failures and no target path.
            bool ok = await SendOkAsync("{\"komut\":\"SHELTER_RESTORE\",\"id\":\"" + JsonEscape(id) + "\"}", ct).ConfigureAwait(false);
            if (ok) KasaGeriYuklemeOlayi("shelter_restore", null, 1, 0); // kasa geri yükleme audit
            return ok;
        }

        public static async Task<IpcRestoreResult> ShelterRestoreDirAsync(string dir, CancellationToken ct)
        {
            // No timeout is passed, so the 15-second default read timeout of QueryAsyncLong
            // applies even to a whole directory.
            var r = await QueryAsyncLong<IpcRestoreResult>("{\"komut\":\"SHELTER_RESTORE_DIR\",\"dizin\":\"" + JsonEscape(dir) + "\"}", ct).ConfigureAwait(false);
            // An audit event is written only when at least one file came back; a null result, or
            // zero restored with some failed, writes nothing.
            if (r != null && r.Restored > 0) KasaGeriYuklemeOlayi("shelter_restore_dir", dir, r.Restored, r.Failed);
            return r;
        }

        public static async Task<IpcRestoreResult> ShelterRestoreAllAsync(CancellationToken ct)
        {
            var r = await QueryAsyncLong<IpcRestoreResult>("{\"komut\":\"SHELTER_RESTORE_ALL\"}", ct).ConfigureAwait(false);
            if (r != null && r.Restored > 0) KasaGeriYuklemeOlayi("shelter_restore_all", null, r.Restored, r.Failed);
            return r;
        }

        // Kasa geri yükleme audit kaydı (best-effort: IPC sonucunu değiştirmez).
        private static void KasaGeriYuklemeOlayi(string kaynak, string hedef, int adet, int basarisiz)
        {
            // Any exception from event creation or the collector is swallowed, so auditing can
            // never turn a successful restore into an error.
            try { OlayToplayici.Ornek.GuvenlikOlayiEkle(SecurityEventFactory.FromRestore(kaynak, hedef, adet, basarisiz)); }
            catch { }
        }

        /// <summary>
        /// Kasadan seçili öğeleri en fazla 100'lük gruplar halinde siler.
        /// Yanıt alınamayan grupların öğeleri başarısız sayılır; hiçbir gruptan yanıt alınamazsa null döner.
        /// </summary>
        public static async Task<IpcShelterDeleteResult> ShelterDeleteAsync(IReadOnlyList<string> ids, CancellationToken ct)
        {
            var total = new IpcShelterDeleteResult();
            bool yanitVar = false;
            // Walks ids in steps of 100. For example, 250 ids become slices 0–99, 100–199 and
            // 200–249, sent as three separate requests.
            for (int i = 0; i < ids.Count; i += 100)
            {
                // Cancellation is checked only between slices, and passing ct to Task.Run does not
                // stop a send already running. Slices already processed stay deleted when an
                // OperationCanceledException is thrown.
                ct.ThrowIfCancellationRequested();
                var dilim = new List<string>();
                // Math.Min caps the last slice at the list end, so a final partial slice such as
                // 200–249 holds 50 ids.
                for (int k = i; k < Math.Min(i + 100, ids.Count); k++) dilim.Add(ids[k]);
                // The slice goes out as one semicolon-joined string value rather than a JSON
                // array. Each slice gets its own 60-second read timeout, not the 10-minute one.
                var part = await QueryAsyncLong<IpcShelterDeleteResult>("{\"komut\":\"SHELTER_DELETE\",\"ids\":\"" + JsonEscape(string.Join(";", dilim)) + "\"}", ct, 60000).ConfigureAwait(false);
                if (part == null)
                {
                    // With no usable reply, the whole slice is counted as attempted and failed,
                    // because how many of its items were removed is unknown.
                    total.Total += dilim.Count;
                    total.Failed += dilim.Count;
                    continue;
                }
                yanitVar = true;
                total.Total += part.Total;
                total.Deleted += part.Deleted;
                total.Failed += part.Failed;
                total.PendingReboot += part.PendingReboot;
                total.FreedBytes += part.FreedBytes;
                // Keeps the error text of the latest slice that reported one, replacing any
                // earlier one.
                if (!string.IsNullOrEmpty(part.LastError)) total.LastError = part.LastError;
            }
            // Null only when no slice answered; an empty ids list never enters the loop, so it
            // also returns null.
            return yanitVar ? total : null;
        }

        public static Task<IpcShelterDeleteResult> ShelterDeleteDirAsync(string dir, CancellationToken ct)
            => QueryAsyncLong<IpcShelterDeleteResult>("{\"komut\":\"SHELTER_DELETE_DIR\",\"dizin\":\"" + JsonEscape(dir) + "\"}", ct, UzunIslemTimeoutMs);

        /// <summary>
        /// The flag is written as a bare JSON boolean literal, not a quoted string.
        /// </summary>
        public static Task<IpcShelterDeleteResult> ShelterDeleteAllAsync(bool onlyRestored, CancellationToken ct)
            => QueryAsyncLong<IpcShelterDeleteResult>("{\"komut\":\"SHELTER_DELETE_ALL\",\"sadece_geri_yuklenen\":" + (onlyRestored ? "true" : "false") + "}", ct, UzunIslemTimeoutMs);

        // ---------------- Keystore / Decrypt ----------------

        public static Task<List<IpcExtractedKey>> KeystoreListAsync(CancellationToken ct)
            => QueryAsync<List<IpcExtractedKey>>("{\"komut\":\"KEYSTORE_LIST\"}", ct);

        /// <summary>
        /// A single folder gets a 60-second read timeout, while DecryptAllAsync below waits up to
        /// 10 minutes and a single file 30 seconds.
        /// </summary>
        public static Task<IpcDecryptResult> DecryptFolderAsync(string dir, CancellationToken ct)
            => QueryAsyncLong<IpcDecryptResult>("{\"komut\":\"DECRYPT_ATTEMPT_FOLDER\",\"dizin\":\"" + JsonEscape(dir) + "\"}", ct, 60000);

        public static Task<IpcDecryptResult> DecryptAllAsync(CancellationToken ct)
            => QueryAsyncLong<IpcDecryptResult>("{\"komut\":\"DECRYPT_ATTEMPT_ALL\"}", ct, UzunIslemTimeoutMs);

        public static Task<IpcDecryptAttemptResult> DecryptFileAsync(string path, CancellationToken ct)
            => QueryAsyncLong<IpcDecryptAttemptResult>("{\"komut\":\"DECRYPT_ATTEMPT\",\"yol\":\"" + JsonEscape(path) + "\"}", ct, 30000);

        // ---------------- Containment ----------------

        public static Task<IpcContainResult> ContainProcessAsync(int pid, string reason, CancellationToken ct)
            => QueryAsync<IpcContainResult>("{\"komut\":\"CONTAIN_PROCESS\",\"pid\":" + pid + ",\"reason\":\"" + JsonEscape(reason ?? "manual") + "\"}", ct);

        public static Task<IpcDondurulanListe> DondurulanSureclerAsync(CancellationToken ct)
            => QueryAsync<IpcDondurulanListe>("{\"komut\":\"PROCESS_SUSPENDED_LIST\"}", ct);

        public static Task<bool> SurecDevamEttirAsync(int pid, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"PROCESS_RESUME\",\"pid\":" + pid + "}", ct);

        /// <summary>
        /// max is clamped to at least 1, so zero or a negative count asks for one event.
        /// </summary>
        public static Task<IpcContainmentEventsResponse> ContainmentEventsAsync(int max, CancellationToken ct)
            => QueryAsync<IpcContainmentEventsResponse>("{\"komut\":\"CONTAINMENT_EVENTS\",\"max\":" + Math.Max(1, max) + "}", ct);

        // ---------------- Protected roots ----------------

        public static Task<List<string>> ProtectedRootsAsync(CancellationToken ct)
            => QueryStringsAsync("{\"komut\":\"PROTECTED_ROOTS_LIST\"}", "kokler", ct);

        public static Task<bool> ProtectedRootsAddAsync(string path, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"PROTECTED_ROOTS_ADD\",\"yol\":\"" + JsonEscape(path) + "\"}", ct);

        public static Task<bool> ProtectedRootsRemoveAsync(string path, CancellationToken ct)
            => SendOkAsync("{\"komut\":\"PROTECTED_ROOTS_REMOVE\",\"yol\":\"" + JsonEscape(path) + "\"}", ct);

        // ---------------- Network & Firewall ----------------

        public static Task<IpcNetworkEventsResponse> NetworkEventsAsync(long sinceTsEpoch, int max, CancellationToken ct)
            => QueryAsync<IpcNetworkEventsResponse>("{\"komut\":\"NETWORK_EVENTS\",\"since_ts\":" + sinceTsEpoch + ",\"max\":" + Math.Max(1, max) + "}", ct);

        public static Task<List<IpcFirewallPortRule>> FirewallPortRulesAsync(CancellationToken ct)
            => QueryAsync<List<IpcFirewallPortRule>>("{\"komut\":\"FIREWALL_PORT_RULES\"}", ct);

        // ---------------- Anti-Tamper & VSS rollback & Telemetry ----------------

        public static Task<IpcAntiTamperStatus> AntitamperStatusAsync(CancellationToken ct)
            => QueryAsync<IpcAntiTamperStatus>("{\"komut\":\"ANTITAMPER_STATUS\"}", ct);

        public static async Task<string> VssRollbackAsync(string hedef, CancellationToken ct)
        {
            // A null target is sent as an empty string rather than left out.
            string json = "{\"komut\":\"VSS_ROLLBACK\",\"hedef\":\"" + JsonEscape(hedef ?? "") + "\"}";
            // Returns the raw reply text without parsing the ok flag, so the caller decides what
            // success means.
            return await Task.Run(() => KorumaServisiIstemci.GonderJsonLong(json, 60000), ct).ConfigureAwait(false);
        }

        public static Task<IpcTelemetrySummary> TelemetrySummaryAsync(CancellationToken ct)
            => QueryAsync<IpcTelemetrySummary>("{\"komut\":\"TELEMETRY_SUMMARY\"}", ct);

        // ---------------- Helpers ----------------

        private static async Task<T> QueryAsync<T>(string json, CancellationToken ct) where T : class
        {
            // Task.Run, senkron çağrının çağıran iş parçacığını bloke etmesini engeller.
            string response = await Task.Run(() => KorumaServisiIstemci.GonderJson(json), ct).ConfigureAwait(false);
            // Empty or whitespace-only replies count as no answer.
            if (string.IsNullOrWhiteSpace(response)) return null;
            try
            {
                var env = JsonConvert.DeserializeObject<IpcResponse<T>>(response);
                // veri is returned only when the envelope's ok is true. Malformed JSON is caught
                // below, so it also yields null rather than an exception.
                return (env != null && env.Ok) ? env.Veri : null;
            }
            catch { return null; }
        }

        /// <summary>Yanıt için <c>readTimeoutMs</c> süresi kullanan uzun süreli sürüm.</summary>
        private static async Task<T> QueryAsyncLong<T>(string json, CancellationToken ct, int readTimeoutMs = 15000) where T : class
        {
            // Same unwrapping as QueryAsync, but the wait for the reply uses readTimeoutMs instead
            // of the default.
            string response = await Task.Run(() => KorumaServisiIstemci.GonderJsonLong(json, readTimeoutMs), ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(response)) return null;
            try
            {
                var env = JsonConvert.DeserializeObject<IpcResponse<T>>(response);
                return (env != null && env.Ok) ? env.Veri : null;
            }
            catch { return null; }
        }

        private static async Task<List<string>> QueryStringsAsync(string json, string arrayKey, CancellationToken ct)
        {
            string response = await Task.Run(() => KorumaServisiIstemci.GonderJson(json), ct).ConfigureAwait(false);
            // Unlike the typed queries, every failure path here returns an empty list instead of
            // null, so callers cannot tell an unreachable service from an empty result.
            if (string.IsNullOrWhiteSpace(response)) return new List<string>();

            try
            {
                var root = JObject.Parse(response);
                // Needs veri to be an object holding an array under arrayKey. The ok flag itself
                // is not checked.
                if (!(root["veri"] is JObject dataNode) || !(dataNode[arrayKey] is JArray arrNode)) return new List<string>();
                
                var results = new List<string>(arrNode.Count);
                foreach (var el in arrNode)
                {
                    // Non-string array elements are skipped silently rather than converted.
                    if (el.Type == JTokenType.String) results.Add(el.ToString());
                }
                return results;
            }
            catch { return new List<string>(); }
        }

        private static async Task<bool> SendOkAsync(string json, CancellationToken ct)
        {
            string response = await Task.Run(() => KorumaServisiIstemci.GonderJson(json), ct).ConfigureAwait(false);
            // Success is a case-insensitive substring search for the exact text "ok":true, so a
            // reply written as "ok": true with a space counts as failure.
            return !string.IsNullOrWhiteSpace(response) && response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string JsonEscape(string s)
        {
            // Null and empty input both become an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            string output = JsonConvert.ToString(s);
            // JsonConvert.ToString returns a quoted JSON literal with quotes, backslashes and
            // control characters escaped. Dropping the first and last character leaves the body to
            // splice between the quotes already in the request. For example, a"b becomes a\"b.
            return (output.Length >= 2) ? output.Substring(1, output.Length - 2) : "";
        }
    }
}
