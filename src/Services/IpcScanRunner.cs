/*
 * Drives one folder scan in the protection service: start it, poll its status until a poll reports
 * Tamamlandi, and hand each status to the caller's onPoll callback. The result is true only when a
 * poll says the scan finished; blank input, a failed start, three bad polls in a row or
 * cancellation all give false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolleTec.Native;

namespace SolleTec.Services
{
    /// <summary>
    /// Ortak yol + IPC klasor tarama dongusu (fast/full + secili yollar).
    /// </summary>
    internal static class IpcScanRunner
    {
        public static async Task<bool> RunFolderScanAsync(
            string yol,
            NativeScanner.NativeScanFolderOptions secenekler,
            Func<IpcKlasorDurum, Task> onPoll,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(yol))
                return false;

            string id;
            try
            {
                id = await IpcTaramaIstemci.KlasorTaramaBaslatAsync(yol, secenekler, cancellationToken);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("IPC klasor tarama baslatma hatasi: " + ex.Message, "IpcScanRunner");
                return false;
            }

            if (string.IsNullOrWhiteSpace(id))
                return false;

            // Thrown polls and null polls share one counter that any good poll resets: fail, null,
            // fail ends the scan, while a good poll in between starts the count again.
            const int maxConsecutiveFailures = 3;
            int consecutiveFailures = 0;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    IpcKlasorDurum poll = null;
                    bool pollFailed = false;

                    try
                    {
                        poll = await IpcTaramaIstemci.KlasorTaramaDurumAsync(id, 500, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so cancellation is not counted as a connection failure; the
                        // outer catch handles it.
                        throw;
                    }
                    catch
                    {
                        pollFailed = true;
                    }

                    if (pollFailed)
                    {
                        consecutiveFailures++;
                        if (consecutiveFailures >= maxConsecutiveFailures)
                        {
                            LoggingService.LogWarning("IPC servis baglantisi kayboldu, tarama durduruluyor", "IpcScanRunner");
                            // This exit returns without sending the SCAN_FOLDER_CANCEL request
                            // below.
                            return false;
                        }

                        await Task.Delay(500, cancellationToken);
                        continue;
                    }

                    if (poll == null)
                    {
                        consecutiveFailures++;
                        if (consecutiveFailures >= maxConsecutiveFailures)
                        {
                            LoggingService.LogWarning("IPC poll bos dondu, servis erisimi yok", "IpcScanRunner");
                            return false;
                        }
                    }
                    else
                    {
                        consecutiveFailures = 0;

                        if (onPoll != null)
                            await onPoll(poll);

                        if (poll.Tamamlandi)
                            return true;
                    }

                    // 500 matches the maxRapor passed above: a full batch of 500 reports brings
                    // the next poll after 30 ms, while a null poll or a smaller batch, say 120
                    // reports, waits 400 ms.
                    int poll_delay = poll == null || poll.Raporlar == null || poll.Raporlar.Count < 500
                        ? 400
                        : 30;

                    await Task.Delay(poll_delay, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }

            try
            {
                // Uses CancellationToken.None so the cancel request still goes out when the
                // caller's token ended the loop; any error from it is ignored.
                await IpcTaramaIstemci.KlasorTaramaIptalAsync(id, CancellationToken.None);
            }
            catch
            {
            }

            return false;
        }
    }
}
