/*
 * Drives a background service through RansomIpcIstemci so the user can manage shelter copies, list
 * extracted keys, decrypt files ending in .locked and roll a folder back from shadow copies, all
 * from one window. Button handlers pick a folder or ask for confirmation, then start an async
 * task. Each task writes progress to the footer, calls the service with the shared _cts token,
 * fills a list by wrapping the returned items in row classes, and usually ends by refreshing the
 * shelter and key lists. Closing the window cancels the token, so pending calls stop before the
 * window goes away.
 */
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolleTec.Views
{
    /// <summary>Ransomware Recovery Console — surum-oncesi kopyalar (Shelter),
    /// cikarilmis anahtarlar (KeyStore), <c>decrypt_file/decrypt_folder</c> ile
    /// istismar ciktilari ve VSS geri donusu tek panelden yonetilir.</summary>
    public partial class RansomwareRecoveryWindow : Window
    {
        /// <summary>
        /// One token source shared by every service call in the window; it is cancelled on Closing
        /// or by the close button and disposed only on Closed.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public RansomwareRecoveryWindow()
        {
            InitializeComponent();
            // The first load of both lists happens here; RefreshAllAsync catches its own
            // exceptions, so this async lambda does not throw into the dispatcher.
            Loaded += async (_, _) => await RefreshAllAsync();
            // Cancelling on Closing and disposing on Closed keeps this order: pending awaits see
            // cancellation while the token source is still alive.
            Closing += (_, _) => _cts.Cancel();
            Closed += (_, _) => _cts.Dispose();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags only on a single click, so double-clicks on the title bar do not start a drag.
            if (e.ClickCount == 1) DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancels before Close; the Closing handler cancels again, which does nothing on an
            // already-cancelled source.
            _cts.Cancel();
            Close();
        }

        private void SetFooter(string text)
            => Dispatcher.Invoke(() => FooterStatus.Text = text);

        private string? PickFolder(string description)
        {
            // Returns the chosen path, or null when the dialog is cancelled or throws; every
            // caller treats null as "do nothing".
            try
            {
                var dlg = new FolderBrowseDialog();
                return dlg.ShowDialog() == true ? dlg.SelectedPath : null;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        // 1) KORUMA ALTINA ALINANLAR (Shelter)
        // ---------------------------------------------------------------

        private static readonly string[] ShowcasePreferExt =
            { ".docx", ".pdf", ".xlsx", ".pptx", ".png", ".jpg", ".jpeg", ".webp", ".txt", ".html", ".mp3" };

        /// <summary>
        /// Asks the service for counters and for the item list in two calls, one after the other.
        /// The service counts as reachable if either call returns something. Missing counters show
        /// a dash. A missing list becomes an empty list, so old rows are cleared rather than left
        /// on screen.
        /// </summary>
        private async Task RefreshShelterAsync()
        {
            SetFooter(Localizer.Get("RansomRecoveryShelterLoading"));
            IpcShelterStatus? status = await RansomIpcIstemci.ShelterStatusAsync(_cts.Token);
            List<IpcShelterItem>? list = await RansomIpcIstemci.ShelterListAsync(_cts.Token);
            var serviceOk = status != null || list != null;
            if (status != null)
            {
                ShelterTotalText.Text = status.Total.ToString();
                ShelterPendingText.Text = status.Pending.ToString();
                ShelterRestoredText.Text = status.Restored.ToString();
            }
            else
            {
                ShelterTotalText.Text = "—";
                ShelterPendingText.Text = "—";
                ShelterRestoredText.Text = "—";
            }
            ShelterList.ItemsSource = (list ?? new List<IpcShelterItem>()).Select(i => new ShelterRow(i)).ToList();
            // When the service answered, the footer count comes from the list, and is 0 if only
            // the status call succeeded.
            SetFooter(serviceOk
                ? Localizer.Format("RansomRecoveryShelterCountFormat", list?.Count ?? 0)
                : Localizer.Get("RansomRecoveryServiceNoResponse"));
        }

        /// <summary>
        /// Starts the refresh and discards the task so the click handler returns at once.
        /// </summary>
        private void RefreshShelter_Click(object sender, RoutedEventArgs e) => _ = RefreshShelterAsync();

        private void RestoreDir_Click(object sender, RoutedEventArgs e)
        {
            var dir = PickFolder("Geri yüklenecek dizini seçin");
            if (dir == null) return;
            // A folder restore is always followed by an attempt to decrypt one sample file from
            // that folder.
            _ = RestoreThenDecryptAsync(dir);
        }

        private async Task RestoreDirAsync(string dir)
        {
            // A null result means the service gave no answer; only a real result updates the
            // summary and reloads the shelter list.
            SetFooter(Localizer.Format("RansomRecoveryDirRestoringFormat", dir));
            IpcRestoreResult? r = await RansomIpcIstemci.ShelterRestoreDirAsync(dir, _cts.Token);
            if (r == null)
            {
                SetFooter(Localizer.Get("RansomRecoveryRestoreFailed"));
                return;
            }
            SetFooter(Localizer.Format("RansomRecoveryRestoreSummaryFormat", r.Total, r.Restored, r.Failed));
            await RefreshShelterAsync();
        }

        private async Task RestoreThenDecryptAsync(string dir)
        {
            // The restore runs first so restored copies are in place before decryption.
            // RestoreDirAsync returns normally even on failure, so the decrypt step still runs
            // afterwards.
            await RestoreDirAsync(dir);
            DecryptFolderText.Text = dir;
            await ShowcaseDecryptOneAndOpenAsync(dir);
        }

        /// <summary>
        /// Dizindeki sifreli dosyalar arasindan, office/pdf/gorsel gibi
        /// kanitlanabilir uzantilara sahip ilk dosyayi secer.
        /// </summary>
        private static string? PickShowcaseLockedFile(string dir)
        {
            // Returns null for a blank or missing directory, and the caller reports this as "no
            // locked files".
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return null;
            try
            {
                // Looks only in the top level of the directory, not in subfolders.
                var candidates = Directory.GetFiles(dir, "*.locked");
                return candidates
                    .Where(p =>
                    {
                        // Drops the ".locked" suffix to get the original name, e.g.
                        // "report.pdf.locked" gives "report.pdf" and the extension ".pdf", which
                        // is kept only if it is in ShowcasePreferExt.
                        var plain = p.Substring(0, p.Length - ".locked".Length);
                        var ext = Path.GetExtension(plain).ToLowerInvariant();
                        return Array.IndexOf(ShowcasePreferExt, ext) >= 0;
                    })
                    .OrderBy(p =>
                    {
                        // Sorts by the extension's position in ShowcasePreferExt, so a .docx
                        // (index 0) beats a .pdf (index 1). Among files with the same extension
                        // the largest comes first, e.g. a 50 KB .pdf before a 10 KB .pdf.
                        var plain = p.Substring(0, p.Length - ".locked".Length);
                        var ext = Path.GetExtension(plain).ToLowerInvariant();
                        var idx = Array.IndexOf(ShowcasePreferExt, ext);
                        return idx >= 0 ? idx : 1000;
                    })
                    .ThenByDescending(p => new FileInfo(p).Length)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        private async Task ShowcaseDecryptOneAndOpenAsync(string dir)
        {
            // Decrypts one representative file and opens it, so the user can see the result at
            // once.
            var locked = PickShowcaseLockedFile(dir);
            if (locked == null)
            {
                SetFooter(Localizer.Get("RansomRecoveryNoLockedFiles"));
                return;
            }
            int remainingLocked = 0;
            // The count stays 0 if listing fails, and the failure is only logged.
            try { remainingLocked = Directory.GetFiles(dir, "*.locked").Length; }
            catch (Exception ex) { LoggingService.LogDebug($".locked sayimi yapilamadi ({dir}): {ex.Message}", "RansomwareRecovery"); }
            // Shows how many locked files remain besides the one being decrypted; Math.Max keeps
            // this at 0 when the count is 0.
            SetFooter(Localizer.Format("RansomRecoveryShowcaseDecryptingFormat", Math.Max(0, remainingLocked - 1)));
            // Kullaniciyi sonuclar sekmesine tasi.
            try { if (MainTabs != null) MainTabs.SelectedIndex = 2; } catch (Exception ex) { LoggingService.LogDebug($"Sekme secimi yapilamadi: {ex.Message}", "RansomwareRecovery"); }
            // Decrypts just the chosen file through the service.
            IpcDecryptAttemptResult? r = await RansomIpcIstemci.DecryptFileAsync(locked, _cts.Token);
            // A null reply counts as failure, the same as Ok being false.
            var ok = r != null && r.Ok;
            // Replaces the results list with this single row; the family column stays empty when
            // the service gave none.
            DecryptResults.ItemsSource = new List<DecryptRow>
            {
                new(new IpcDecryptFile { Yol = locked, Ok = ok, Aile = r?.Family ?? "" }),
            };

            if (!ok)
            {
                SetFooter(Localizer.Format("RansomRecoveryShowcaseFailedFormat", Path.GetFileName(locked)));
                // On failure only the key list is reloaded, and the shelter list is left as it is.
                await RefreshKeysAsync();
                return;
            }
            // The decrypted output is expected next to the input, under the same path without
            // ".locked" (matched without regard to case).
            var output = locked.EndsWith(".locked", StringComparison.OrdinalIgnoreCase)
                ? locked.Substring(0, locked.Length - ".locked".Length)
                : locked;
            if (File.Exists(output))
            {
                try
                {
                    var ext = Path.GetExtension(output)?.ToLowerInvariant() ?? string.Empty;
                    // Files with a preferred extension open in their default app through the
                    // shell; any other file is shown selected in Explorer.
                    if (Array.IndexOf(ShowcasePreferExt, ext) >= 0)
                    {
                        Process.Start(new ProcessStartInfo { FileName = output, UseShellExecute = true });
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = SistemAraci.Yol("explorer.exe"),
                            Arguments = $"/select,\"{output}\"",
                            UseShellExecute = true,
                        });
                    }
                    var remaining = 0;
                    // Counts again after decryption, so the footer shows how many files are still
                    // locked.
                    try { remaining = Directory.GetFiles(dir, "*.locked").Length; }
                    catch (Exception ex) { LoggingService.LogDebug($".locked sayimi yapilamadi ({dir}): {ex.Message}", "RansomwareRecovery"); }
                    SetFooter(Localizer.Format("RansomRecoveryOpenedFormat", Path.GetFileName(output), remaining));
                }
                catch (Exception ex)
                {
                    // A failure to launch the viewer is shown in the footer instead of being
                    // thrown.
                    SetFooter(Localizer.Format("RansomRecoveryOpenFailedFormat", ex.Message));
                }
            }
            else
            {
                // The service reported success, but no file exists at the expected output path.
                SetFooter(Localizer.Format("RansomRecoveryOutputMissingFormat", Path.GetFileName(output)));
            }
            // Both lists are reloaded after a successful decrypt, whether or not the output could
            // be opened.
            await RefreshShelterAsync();
            await RefreshKeysAsync();
        }

        private async void RestoreAll_Click(object sender, RoutedEventArgs e)
        {
            // Restoring everything needs explicit confirmation; cancelling the dialog leaves
            // everything unchanged.
            if (!MessageBoxService.ShowConfirmation(
                    Localizer.Get("RansomRecoveryRestoreAllConfirmMessage"),
                    Localizer.Get("RansomRecoveryRestoreAllConfirmTitle")))
                return;
            SetFooter(Localizer.Get("RansomRecoveryRestoreAllRunning"));
            // A null result is shown as a restore failure; otherwise the totals are shown and the
            // shelter list is reloaded.
            IpcRestoreResult? r = await RansomIpcIstemci.ShelterRestoreAllAsync(_cts.Token);
            if (r == null)
            {
                SetFooter(Localizer.Get("RansomRecoveryRestoreFailed"));
                return;
            }
            SetFooter(Localizer.Format("RansomRecoveryRestoreAllSummaryFormat", r.Total, r.Restored, r.Failed));
            await RefreshShelterAsync();
        }

        private void ShelterList_KeyDown(object sender, KeyEventArgs e)
        {
            // The Delete key runs the same path as the delete button. Handled stops the list from
            // processing the key further, and the null args are never read by the handler.
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                DeleteSelected_Click(sender, null!);
            }
        }

        private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // Rows without an Id cannot be addressed by the service, so they are dropped before
            // counting.
            var rows = ShelterList.SelectedItems.OfType<ShelterRow>().Where(r => !string.IsNullOrEmpty(r.Id)).ToList();
            if (rows.Count == 0) { SetFooter(Localizer.Get("ShelterDeleteNoSelection")); return; }
            string msg = Localizer.Format("ShelterDeleteSelectedConfirmFormat", rows.Count);
            int pending = rows.Count(r => !r.IsRestored);
            // Warns separately about copies that were never restored, e.g. 3 selected with 1 still
            // pending gives count 3 plus a warning for 1.
            if (pending > 0) msg += "\n\n" + Localizer.Format("ShelterDeletePendingWarningFormat", pending);
            if (!MessageBoxService.ShowConfirmation(msg, Localizer.Get("ShelterDeleteConfirmTitle"))) return;
            SetFooter(Localizer.Get("ShelterDeleteRunning"));
            // The delete call starts at once, and SilmeyiIzleAsync polls status while it runs.
            IpcShelterDeleteResult? k = await SilmeyiIzleAsync(RansomIpcIstemci.ShelterDeleteAsync(rows.Select(r => r.Id).ToList(), _cts.Token));
            await ReportDeleteAsync(k);
        }

        private async void DeleteDir_Click(object sender, RoutedEventArgs e)
        {
            var dir = PickFolder("Shelter kopyaları silinecek klasörü seçin");
            if (dir == null) return;
            if (!MessageBoxService.ShowConfirmation(Localizer.Format("ShelterDeleteDirConfirmFormat", dir), Localizer.Get("ShelterDeleteConfirmTitle"))) return;
            SetFooter(Localizer.Get("ShelterDeleteRunning"));
            IpcShelterDeleteResult? k = await SilmeyiIzleAsync(RansomIpcIstemci.ShelterDeleteDirAsync(dir, _cts.Token));
            await ReportDeleteAsync(k);
        }

        private async void DeleteRestored_Click(object sender, RoutedEventArgs e)
        {
            if (!MessageBoxService.ShowConfirmation(Localizer.Get("ShelterDeleteRestoredConfirm"), Localizer.Get("ShelterDeleteConfirmTitle"))) return;
            SetFooter(Localizer.Get("ShelterDeleteRunning"));
            // Passing true asks the service to delete only copies already restored.
            IpcShelterDeleteResult? k = await SilmeyiIzleAsync(RansomIpcIstemci.ShelterDeleteAllAsync(true, _cts.Token));
            await ReportDeleteAsync(k);
        }

        private async void DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            if (!MessageBoxService.ShowConfirmation(Localizer.Get("ShelterDeleteAllConfirm"), Localizer.Get("ShelterDeleteConfirmTitle"))) return;
            SetFooter(Localizer.Get("ShelterDeleteRunning"));
            // Passing false asks the service to delete every shelter copy, restored or not.
            IpcShelterDeleteResult? k = await SilmeyiIzleAsync(RansomIpcIstemci.ShelterDeleteAllAsync(false, _cts.Token));
            await ReportDeleteAsync(k);
        }

        /// <summary>Bir shelter_delete islemini izler — o bitene kadar her 2 sn'de bir canli
        /// istatistik cekip footer'a "Siliniyor… (X)" olarak yansitir; kullaniciya "bekle"
        /// geri bildirimi ulasir.</summary>
        private async Task<IpcShelterDeleteResult?> SilmeyiIzleAsync(Task<IpcShelterDeleteResult?> silme)
        {
            // Each pass waits for the deletion or two seconds, whichever comes first. If the
            // deletion is still running it polls the status and updates the counters and footer,
            // so the user sees progress.
            while (!silme.IsCompleted)
            {
                await Task.WhenAny(silme, Task.Delay(2000));
                // Checked again after the wait so no status poll is sent once the deletion has
                // finished.
                if (silme.IsCompleted) break;
                try
                {
                    var s = await RansomIpcIstemci.ShelterStatusAsync(_cts.Token);
                    if (s != null)
                    {
                        ShelterTotalText.Text = s.Total.ToString();
                        ShelterPendingText.Text = s.Pending.ToString();
                        ShelterRestoredText.Text = s.Restored.ToString();
                        SetFooter(Localizer.Get("ShelterDeleteRunning") + "  (" + Localizer.Format("RansomRecoveryShelterCountFormat", s.Total) + ")");
                    }
                }
                catch { /* canli gostergenin bir anlik basarisizligi islemi etkilemez */ }
            }
            // Awaiting the finished task returns its result, or rethrows its exception to the
            // calling click handler.
            return await silme;
        }

        private async Task ReportDeleteAsync(IpcShelterDeleteResult? r)
        {
            // A null result means the service did not answer; the list is not reloaded in that
            // case.
            if (r == null) { SetFooter(Localizer.Get("ShelterDeleteNoResponse")); return; }
            // Reloads the list before building the summary; the reload's own footer text is then
            // overwritten by the summary.
            await RefreshShelterAsync();
            string msg = Localizer.Format("ShelterDeleteSummaryFormat", r.Total, r.Deleted, r.Failed, FormatBytes(r.FreedBytes));
            // Extra parts are added only when they apply: files waiting for a reboot, removed
            // orphans, and the last error only when at least one deletion failed.
            if (r.PendingReboot > 0)
                msg += Localizer.Format("ShelterDeletePendingRebootFormat", r.PendingReboot);
            if (r.OrphansRemoved > 0)
                msg += Localizer.Format("ShelterDeleteOrphansFormat", r.OrphansRemoved);
            if (r.Failed > 0 && !string.IsNullOrEmpty(r.LastError))
                msg += Localizer.Format("ShelterDeleteLastErrorFormat", r.LastError);
            SetFooter(msg);
        }

        // ---------------------------------------------------------------
        // 2) ANAHTAR DOK
        // ---------------------------------------------------------------

        private async Task RefreshKeysAsync()
        {
            // A null list from the service shows as an empty key list with a count of 0.
            SetFooter(Localizer.Get("RansomRecoveryKeysLoading"));
            List<IpcExtractedKey>? list = await RansomIpcIstemci.KeystoreListAsync(_cts.Token);
            KeysList.ItemsSource = (list ?? new List<IpcExtractedKey>()).Select(k => new KeyRow(k)).ToList();
            SetFooter(Localizer.Format("RansomRecoveryKeystoreCountFormat", list?.Count ?? 0));
        }

        /// <summary>
        /// Starts the key refresh and discards the task so the click returns at once.
        /// </summary>
        private void RefreshKeys_Click(object sender, RoutedEventArgs e) => _ = RefreshKeysAsync();

        // ---------------------------------------------------------------
        // 3) SIFRE COZME
        // ---------------------------------------------------------------

        private void DecryptFolder_Click(object sender, RoutedEventArgs e)
        {
            var dir = PickFolder("Çözülecek şifreli dosyaların dizinini seçin");
            if (dir == null) return;
            // The chosen folder is shown in the text box before the batch starts.
            DecryptFolderText.Text = dir;
            _ = DecryptFolderAsync(dir);
        }

        private async Task DecryptFolderAsync(string dir)
        {
            // Switches to the results tab (index 2) before the call, so progress is visible while
            // it runs.
            SetFooter(Localizer.Format("RansomRecoveryFolderDecryptingFormat", dir));
            try { if (MainTabs != null) MainTabs.SelectedIndex = 2; } catch (Exception ex) { LoggingService.LogDebug($"Sekme secimi yapilamadi: {ex.Message}", "RansomwareRecovery"); }
            // Null means the batch call failed or got no reply, and the previous results are left
            // in place.
            IpcDecryptResult? r = await RansomIpcIstemci.DecryptFolderAsync(dir, _cts.Token);
            if (r == null)
            {
                SetFooter(Localizer.Get("RansomRecoveryBatchDecryptFailed"));
                return;
            }
            // One row per file the service reports; a missing list clears the grid.
            DecryptResults.ItemsSource = (r.Sonuclar ?? new List<IpcDecryptFile>()).Select(f => new DecryptRow(f)).ToList();
            int kalan = 0;
            // Counts the files still locked after the batch; if listing fails the count stays 0
            // and is only logged.
            try { kalan = Directory.GetFiles(dir, "*.locked").Length; }
            catch (Exception ex) { LoggingService.LogDebug($".locked sayimi yapilamadi ({dir}): {ex.Message}", "RansomwareRecovery"); }
            // The footer shows decrypted, total, failed and still-locked counts in that order.
            SetFooter(Localizer.Format("RansomRecoveryBatchSummaryFormat", r.Cozulen, r.Toplam, r.Basarisiz, kalan));
            await RefreshShelterAsync();
            await RefreshKeysAsync();
        }

        private async void RefreshDecryptStatus_Click(object sender, RoutedEventArgs e)
        {
            // Bu dugme yalnizca gostergeyi yeniler.
            await RefreshAllAsync();
        }

        private void DecryptAll_Click(object sender, RoutedEventArgs e)
        {
            // Decrypting every known location needs confirmation first.
            if (!MessageBoxService.ShowConfirmation(
                    Localizer.Get("RansomRecoveryDecryptAllConfirmBody"),
                    Localizer.Get("RansomRecoveryDecryptAllConfirmTitle")))
                return;
            _ = DecryptAllAsync();
        }

        private async Task DecryptAllAsync()
        {
            SetFooter(Localizer.Get("RansomRecoveryDecryptAllRunning"));
            try { if (MainTabs != null) MainTabs.SelectedIndex = 2; } catch (Exception ex) { LoggingService.LogDebug($"Sekme secimi yapilamadi: {ex.Message}", "RansomwareRecovery"); }
            // Asks the service to decrypt all locations it knows, with no folder given by the
            // user.
            IpcDecryptResult? r = await RansomIpcIstemci.DecryptAllAsync(_cts.Token);
            if (r == null)
            {
                SetFooter(Localizer.Get("RansomRecoveryBatchDecryptAllFailed"));
                return;
            }
            // One row per location. A row counts as successful only with no failures and at least
            // one file, e.g. 5/5 with 0 failed is OK, but 0/0 is shown as failed. The family
            // column holds the "decrypted/total" text.
            DecryptResults.ItemsSource = (r.Konumlar ?? new List<IpcDecryptLocation>())
                .Select(k => new DecryptRow(new IpcDecryptFile { Yol = k.Yol, Ok = k.Basarisiz == 0 && k.Toplam > 0, Aile = $"{k.Cozulen}/{k.Toplam} çözüldü" }))
                .ToList();
            // Footer fields in order: decrypted, total, number of locations, failed.
            SetFooter(Localizer.Format("RansomRecoveryDecryptAllSummaryFormat", r.Cozulen, r.Toplam, r.Konumlar?.Count ?? 0, r.Basarisiz));
            await RefreshShelterAsync();
            await RefreshKeysAsync();
        }

        // ---------------------------------------------------------------
        // 4) VSS GERI DONUS
        // ---------------------------------------------------------------

        private void VssRollback_Click(object sender, RoutedEventArgs e)
        {
            var dir = PickFolder("Gölge kopyadan geri yüklenecek dizini seçin");
            if (dir == null) return;
            // The chosen folder is shown before the rollback request is sent.
            VssFolderText.Text = dir;
            _ = VssRollbackAsync(dir);
        }

        /// <summary>
        /// The service returns a raw JSON string that is parsed here. A cancelled call returns
        /// silently and leaves the "running" text visible. A send error or a blank reply shows "no
        /// response" in both the status line and the footer.
        /// </summary>
        private async Task VssRollbackAsync(string dir)
        {
            SetFooter(Localizer.Format("RansomwareRecoveryVssRunningFormat", dir));
            VssStatusText.Text = Localizer.Format("RansomwareRecoveryVssRunningFormat", dir);
            string? yanit;
            try
            {
                yanit = await RansomIpcIstemci.VssRollbackAsync(dir, _cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                LoggingService.LogDebug($"VSS_ROLLBACK gonderilemedi: {ex.Message}", "RansomwareRecovery");
                VssStatusText.Text = Localizer.Get("RansomRecoveryServiceNoResponse");
                SetFooter(Localizer.Get("RansomRecoveryServiceNoResponse"));
                return;
            }
            if (string.IsNullOrWhiteSpace(yanit))
            {
                VssStatusText.Text = Localizer.Get("RansomRecoveryServiceNoResponse");
                SetFooter(Localizer.Get("RansomRecoveryServiceNoResponse"));
                return;
            }
            // Servis VSS destegini reddederse (KHV-404) — gizlemek yerine durum satiri
            // olarak ac, kullanici ne yapacagini bilsin.
            try
            {
                var kok = Newtonsoft.Json.Linq.JObject.Parse(yanit);
                // A missing "ok" field is treated as failure.
                var ok = kok["ok"]?.ToObject<bool>() ?? false;
                if (ok)
                {
                    // The restored count is read from the first of these fields found under
                    // "veri": "restored", then "geri_yuklenen", then "kopyalanan". If none holds
                    // an integer, the message has no count.
                    var copied = TryReadInt(kok["veri"], "restored") ?? TryReadInt(kok["veri"], "geri_yuklenen") ?? TryReadInt(kok["veri"], "kopyalanan");
                    var msg = copied.HasValue ? Localizer.Format("RansomwareRecoveryVssSuccessCountFormat", copied.Value) : Localizer.Get("RansomwareRecoveryVssSuccess");
                    VssStatusText.Text = msg;
                    SetFooter(msg);
                }
                else
                {
                    var hataKod = kok["hata"]?["kod"]?.ToString();
                    var hataAciklama = kok["hata"]?["aciklama"]?.ToString();
                    // The code KHV-404 gets its own message telling the user that shadow-copy
                    // rollback is not supported.
                    if (string.Equals(hataKod, "KHV-404", StringComparison.OrdinalIgnoreCase))
                    {
                        VssStatusText.Text = Localizer.Get("RansomwareRecoveryVssUnsupported");
                        SetFooter(Localizer.Get("RansomwareRecoveryVssUnsupported"));
                    }
                    else
                    {
                        // Builds the detail text: code "E1" with description "x" gives "E1: x", a
                        // description alone gives just the description, and with neither it gives
                        // the code or "?".
                        var detay = !string.IsNullOrWhiteSpace(hataAciklama) ? (string.IsNullOrWhiteSpace(hataKod) ? hataAciklama : hataKod + ": " + hataAciklama) : (hataKod ?? "?");
                        VssStatusText.Text = Localizer.Format("RansomwareRecoveryVssFailedFormat", detay);
                        SetFooter(Localizer.Format("RansomwareRecoveryVssFailedFormat", detay));
                    }
                }
            }
            catch (Exception ex)
            {
                // Invalid JSON or an unexpected structure ends here, and the parser's message is
                // shown as the failure detail.
                LoggingService.LogDebug($"VSS_ROLLBACK yaniti cozulemedi: {ex.Message}", "RansomwareRecovery");
                VssStatusText.Text = Localizer.Format("RansomwareRecoveryVssFailedFormat", ex.Message);
                SetFooter(Localizer.Format("RansomwareRecoveryVssFailedFormat", ex.Message));
            }
        }

        /// <summary>
        /// Returns null when the parent token is null, the field is absent, or its value cannot be
        /// converted to int.
        /// </summary>
        private static int? TryReadInt(Newtonsoft.Json.Linq.JToken? veri, string alan)
        {
            var deger = veri?[alan];
            if (deger == null) return null;
            try { return deger.ToObject<int>(); } catch { return null; }
        }

        /// <summary>
        /// Loads the shelter list and then the keys, one after the other. Any exception from either
        /// goes to the footer; on success the keys count is the last footer text.
        /// </summary>
        private async Task RefreshAllAsync()
        {
            try
            {
                await RefreshShelterAsync();
                await RefreshKeysAsync();
            }
            catch (Exception ex)
            {
                SetFooter(Localizer.Format("RansomRecoveryLoadErrorFormat", ex.Message));
            }
        }

        /// <summary>
        /// Uses 1024 steps with one decimal in the current culture. For example, 1023 gives "1023
        /// B", 1536 gives "1.5 KB" and 5242880 gives "5.0 MB". There is no unit above MB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
            return (bytes / (1024.0 * 1024)).ToString("F1") + " MB";
        }

        // ---------------------------------------------------------------
        // Liste satir modelleri
        // ---------------------------------------------------------------

        internal sealed class ShelterRow
        {
            /// <summary>
            /// The row classes are read-only views over service items for binding; every property
            /// copes with a null item.
            /// </summary>
            private readonly IpcShelterItem _i;
            public ShelterRow(IpcShelterItem i) { _i = i; }
            /// <summary>
            /// An empty Id marks a row that DeleteSelected_Click skips.
            /// </summary>
            public string Id => _i?.Id ?? "";
            public bool IsRestored => _i?.Restored ?? false;
            public string OriginalPath => _i?.OriginalPath ?? "";
            public string SizeText => FormatBytes(_i?.OriginalSize ?? 0);
            public string Timestamp => _i?.Timestamp ?? "";
            public string Reason => _i?.Reason ?? "";
            /// <summary>
            /// Only an explicit true counts as restored; null or false shows as pending.
            /// </summary>
            public string StatusText => _i?.Restored == true
                ? Localizer.Get("RansomRecoveryShelterStatusRestored")
                : Localizer.Get("RansomRecoveryShelterStatusPending");
            public string VersiyonText
            {
                get
                {
                    // A missing item defaults to one version; zero or fewer versions show a dash.
                    var v = _i?.VersiyonSayisi ?? 1;
                    return v <= 0 ? "—" : Localizer.Format("ShelterVersionCountFormat", v);
                }
            }
        }

        internal sealed class KeyRow
        {
            private readonly IpcExtractedKey _k;
            public KeyRow(IpcExtractedKey k) { _k = k; }
            public int Pid => _k?.Pid ?? 0;
            public string Type => _k?.Type ?? "?";
            /// <summary>
            /// Uses the family, then the family hint, then "-" if both are empty.
            /// </summary>
            public string Family => string.IsNullOrEmpty(_k?.Family) ? (string.IsNullOrEmpty(_k?.FamilyHint) ? "-" : _k.FamilyHint) : _k.Family;
            /// <summary>
            /// Shows at most 32 hex characters, e.g. a 64-character key appears as its first 32
            /// followed by an ellipsis.
            /// </summary>
            public string KeyPreview { get { var h = _k?.KeyHex ?? ""; return h.Length <= 32 ? h : h.Substring(0, 32) + "…"; } }
            public int Confidence => _k?.Confidence ?? 0;
            public string Timestamp => _k?.Timestamp ?? "";
        }

        internal sealed class DecryptRow
        {
            private readonly IpcDecryptFile _f;
            public DecryptRow(IpcDecryptFile f) { _f = f; }
            public string Yol => _f?.Yol ?? "";
            /// <summary>
            /// Only an explicit Ok of true is shown as a success.
            /// </summary>
            public string SonucText => _f?.Ok == true
                ? Localizer.Get("RansomRecoveryDecryptOk")
                : Localizer.Get("RansomRecoveryDecryptFailed");
            /// <summary>
            /// An empty family or status text is shown as "-".
            /// </summary>
            public string Aile => string.IsNullOrEmpty(_f?.Aile) ? "-" : _f.Aile;
        }
    }
}
