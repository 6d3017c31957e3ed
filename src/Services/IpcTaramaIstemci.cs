/*
 * Sends scan commands to the protection service as JSON. Each call serializes an anonymous object,
 * whose property names become the wire keys, sends it through KorumaServisiIstemci, and
 * deserializes an IpcResponse whose Veri is returned only when Ok is true. The synchronous send
 * runs inside Task.Run, and the token given there only stops a task that has not yet started. File
 * and process scans swallow errors and return null, while the folder-scan calls let exceptions
 * reach the caller, where IpcScanRunner counts them as a failed start or poll.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Native;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    internal static class IpcTaramaIstemci
    {
        public static Task<NativeScanReport> DosyaTaraAsync(string yol, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Checked inside the task because Task.Run's token only keeps a task from
                // starting; once DosyaTara runs it is not interrupted.
                cancellationToken.ThrowIfCancellationRequested();
                return DosyaTara(yol);
            }, cancellationToken);
        }

        public static NativeScanReport DosyaTara(string yol)
        {
            try
            {
                string request = JsonConvert.SerializeObject(new
                {
                    cmd = "SCAN_FILE",
                    yol = yol
                });

                string json = KorumaServisiIstemci.GonderJson(request);
                // A blank reply becomes null, the same result as a reply with Ok false or any
                // exception caught below.
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var response = JsonConvert.DeserializeObject<IpcResponse<NativeScanReport>>(json);
                return response != null && response.Ok ? response.Veri : null;
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("IPC dosya taramasi basarisiz: " + ex.Message, "IpcTaramaIstemci");
                return null;
            }
        }

        public static Task<NativeScanReport> IslemTaraAsync(int pid, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    string request = JsonConvert.SerializeObject(new
                    {
                        cmd = "SCAN_PROCESS",
                        pid = pid
                    });

                    string json = KorumaServisiIstemci.GonderJson(request);
                    if (string.IsNullOrWhiteSpace(json))
                        return null;

                    var response = JsonConvert.DeserializeObject<IpcResponse<NativeScanReport>>(json);
                    return response != null && response.Ok ? response.Veri : null;
                }
                catch (Exception ex)
                {
                    LoggingService.LogDebug("IPC islem taramasi basarisiz: " + ex.Message, "IpcTaramaIstemci");
                    return null;
                }
            }, cancellationToken);
        }

        public static Task<string> KlasorTaramaBaslatAsync(string yol, NativeScanner.NativeScanFolderOptions secenekler, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Keys such as alt_klasorler and max_dosya_mb come from the anonymous property
                // names, so renaming a property changes the key the service receives.
                string request = JsonConvert.SerializeObject(new
                {
                    cmd = "SCAN_FOLDER_START",
                    yol = yol,
                    alt_klasorler = secenekler.Recursive,
                    derinlik = secenekler.MaxDepth,
                    tarama_tipi = secenekler.ScanType,
                    max_dosya_mb = secenekler.MaxFileSizeMb
                });

                var response = JsonConvert.DeserializeObject<IpcResponse<IpcScanOturum>>(KorumaServisiIstemci.GonderJson(request));
                // Two failure forms: string.Empty when Ok is false, and null when Ok is true but
                // Veri is missing; IpcScanRunner treats both as a failed start.
                return response != null && response.Ok ? response.Veri?.Id : string.Empty;
            }, cancellationToken);
        }

        public static Task<IpcKlasorDurum> KlasorTaramaDurumAsync(string id, int maxRapor, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                string request = JsonConvert.SerializeObject(new
                {
                    cmd = "SCAN_FOLDER_POLL",
                    id = id,
                    max_rapor = maxRapor
                });

                // Polls go through GonderJsonLong with 10000 rather than GonderJson; IpcScanRunner
                // passes 500 as maxRapor and compares the returned Raporlar count with 500 to
                // choose its next delay.
                var response = JsonConvert.DeserializeObject<IpcResponse<IpcKlasorDurum>>(
                    KorumaServisiIstemci.GonderJsonLong(request, 10000));
                return response != null && response.Ok ? response.Veri : null;
            }, cancellationToken);
        }

        public static Task<bool> KlasorTaramaIptalAsync(string id, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                string request = JsonConvert.SerializeObject(new
                {
                    cmd = "SCAN_FOLDER_CANCEL",
                    id = id
                });

                var response = JsonConvert.DeserializeObject<IpcResponse<object>>(KorumaServisiIstemci.GonderJson(request));
                // Only Ok is read; the object payload is ignored.
                return response != null && response.Ok;
            }, cancellationToken);
        }
    }
}
