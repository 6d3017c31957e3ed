/*
 * Shows shelter statistics and protected roots from RansomIpcIstemci, and edits the shelter_rutin
 * mode and five ransomware thresholds through JSON commands sent with
 * KorumaServisiIstemci.GonderJson. RefreshAsync drives the display: it loads the toggle, the
 * statistics and the roots, then the thresholds. Adding or removing a root calls RefreshAsync
 * afterwards, and saving thresholds reloads them. Click handlers start their tasks without
 * awaiting them. One CancellationTokenSource, cancelled on Closed, is handed to the IPC calls and
 * to Task.Run.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolleTec.Controls;
using SolleTec.Localization;
using SolleTec.Services;
using Newtonsoft.Json.Linq;

namespace SolleTec.Views
{
    public partial class ShelterSettingsWindow : Window
    {
        /// <summary>
        /// Cancelled only when the window has closed. It stops pending IPC waits and any Task.Run
        /// work that has not started yet.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public ShelterSettingsWindow()
        {
            InitializeComponent();
            // The discard starts the refresh without awaiting it, so the window stays responsive
            // while loading.
            Loaded += (_, __) => _ = RefreshAsync();
            Closed += (_, __) => _cts.Cancel();
            this.StateChanged += ShelterSettingsWindow_StateChanged;
        }

        private void ShelterSettingsWindow_StateChanged(object sender, EventArgs e)
        {
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so the handler checks which
            // button raised the event.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Each handler starts a new task even if an earlier one is still running, so repeated
        /// clicks can overlap.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();
        private void AddRoot_Click(object sender, RoutedEventArgs e) => _ = AddRootAsync();
        private void RemoveRoot_Click(object sender, RoutedEventArgs e) => _ = RemoveRootAsync();
        private void SaveThresholds_Click(object sender, RoutedEventArgs e) => _ = SaveThresholdsAsync();
        private void RutinKopyaToggle_Click(object sender, RoutedEventArgs e) => _ = RutinKopyaKaydetAsync();

        /// <summary>
        /// The toggle is enabled only if the reply parses, has a boolean ok that is true, and has a
        /// boolean veri.shelter_rutin. For example, "shelter_rutin":"true" as a string leaves the
        /// toggle disabled with its old check state.
        /// </summary>
        private async Task RutinKopyaYukleAsync()
        {
            try
            {
                var resp = await Task.Run(() => KorumaServisiIstemci.GonderJson("{\"komut\":\"KORUMA_MODU\"}"), _cts.Token)
                                     .ConfigureAwait(true);

                // The nullable value separates "state unknown" from "off".
                bool? mod = null;
                if (!string.IsNullOrWhiteSpace(resp))
                {
                    var o = JObject.Parse(resp);
                    var ok = o["ok"];
                    if (ok != null && ok.Type == JTokenType.Boolean && ok.Value<bool>())
                    {
                        var p = o["veri"]?["shelter_rutin"];
                        if (p != null && p.Type == JTokenType.Boolean)
                            mod = p.Value<bool>();
                    }
                }

                RutinKopyaToggle.IsEnabled = mod.HasValue;
                if (mod.HasValue)
                    RutinKopyaToggle.IsChecked = mod.Value;
            }
            catch
            {
                // Parse errors and cancellation also leave the toggle disabled.
                RutinKopyaToggle.IsEnabled = false;
            }
        }

        private async Task RutinKopyaKaydetAsync()
        {
            // The click has already flipped IsChecked, so istenen is the state being requested.
            var istenen = RutinKopyaToggle.IsChecked == true;
            // Disabled while the request runs so that a second click cannot send a conflicting
            // value.
            RutinKopyaToggle.IsEnabled = false;
            bool ok = false;
            try
            {
                string json = "{\"komut\":\"KORUMA_MODU_AYARLA\",\"shelter_rutin\":" + (istenen ? "true" : "false") + "}";
                var resp = await Task.Run(() => KorumaServisiIstemci.GonderJson(json), _cts.Token).ConfigureAwait(true);
                // Success is detected by the literal text "ok":true (case-insensitive) in the
                // reply, without parsing the JSON.
                ok = !string.IsNullOrWhiteSpace(resp) &&
                     resp.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                ok = false;
            }

            if (!ok)
            {
                // On failure the toggle is put back to its state before the click.
                RutinKopyaToggle.IsChecked = !istenen;
                FooterStatus.Text = Localizer.Get("ShelterRoutineSaveFailed");
            }
            else
            {
                FooterStatus.Text = Localizer.Get(istenen
                    ? "ShelterRoutineSavedOn"
                    : "ShelterRoutineSavedOff");
            }
            // The toggle is re-enabled after both success and failure, unlike the load path, which
            // leaves it disabled when the state is unknown.
            RutinKopyaToggle.IsEnabled = true;
        }

        // ----- Data refresh -----

        private async Task RefreshAsync()
        {
            FooterStatus.Text = Localizer.Get("ShelterSettingsLoading");

            try
            {
                // RutinKopyaYukleAsync handles its own errors, so a failed mode read does not stop
                // the statistics and roots from loading.
                await RutinKopyaYukleAsync();

                var stats = await RansomIpcIstemci.ShelterStatusAsync(_cts.Token).ConfigureAwait(true);
                // A null statistics reply leaves the previous numbers on screen.
                if (stats != null)
                {
                    ShelterTotalText.Text = stats.Total.ToString();
                    ShelterPendingText.Text = stats.Pending.ToString();
                    ShelterBytesText.Text = FormatBytes(stats.TotalBytes);
                }

                var roots = await RansomIpcIstemci.ProtectedRootsAsync(_cts.Token).ConfigureAwait(true);
                // The list is cleared before the null check, so a failed or empty reply leaves no
                // stale roots behind.
                RootsList.Items.Clear();
                if (roots == null || roots.Count == 0)
                {
                    emptyStatePanel.Visibility = Visibility.Visible;
                    RootsList.Visibility = Visibility.Collapsed;
                    FooterStatus.Text = Localizer.Get("ShelterSettingsEmptyFooter");
                }
                else
                {
                    emptyStatePanel.Visibility = Visibility.Collapsed;
                    RootsList.Visibility = Visibility.Visible;
                    foreach (var r in roots) RootsList.Items.Add(r);
                    FooterStatus.Text = Localizer.Format("ShelterSettingsRootsCountFormat", roots.Count);
                }
            }
            catch (Exception ex)
            {
                FooterStatus.Text = Localizer.Format("ShelterSettingsLoadErrorFormat", ex.Message);
            }

            // Called outside the try block, so the thresholds load even when the roots request
            // fails. LoadThresholdsAsync catches its own errors.
            await LoadThresholdsAsync();
        }

        private async Task AddRootAsync()
        {
            string dir = null;
            try
            {
                var dlg = new FolderBrowseDialog { Owner = this };
                if (dlg.ShowDialog() == true)
                    dir = dlg.SelectedPath;
            }
            catch (Exception ex)
            {
                FooterStatus.Text = Localizer.Format("ShelterSettingsFolderPickErrorFormat", ex.Message);
                return;
            }
            // Cancelling the dialog leaves dir null, and nothing is sent.
            if (string.IsNullOrWhiteSpace(dir)) return;

            FooterStatus.Text = Localizer.Format("ShelterSettingsAddingFormat", dir);
            var ok = await RansomIpcIstemci.ProtectedRootsAddAsync(dir, _cts.Token).ConfigureAwait(true);
            FooterStatus.Text = ok
                ? Localizer.Format("ShelterSettingsAddedFormat", dir)
                : Localizer.Get("ShelterSettingsAddFailed");
            // RefreshAsync rewrites FooterStatus at once, so the added or failed message is
            // replaced by the loading text and then by the root count.
            await RefreshAsync();
        }

        private async Task RemoveRootAsync()
        {
            var selected = RootsList.SelectedItem as string;
            // Entries starting with "(" are treated as placeholders and are never sent for
            // removal.
            if (string.IsNullOrWhiteSpace(selected) || selected.StartsWith("("))
            {
                FooterStatus.Text = Localizer.Get("ShelterSettingsSelectToRemove");
                return;
            }

            var confirm = MessageBoxService.Show(Localizer.Format("ShelterSettingsRemoveConfirmMessage", selected), Localizer.Get("ShelterSettingsRemoveConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            FooterStatus.Text = Localizer.Get("ShelterSettingsRemoving");
            var ok = await RansomIpcIstemci.ProtectedRootsRemoveAsync(selected, _cts.Token).ConfigureAwait(true);
            FooterStatus.Text = ok
                ? Localizer.Format("ShelterSettingsRemovedFormat", selected)
                : Localizer.Get("ShelterSettingsRemoveFailed");
            await RefreshAsync();
        }

        // ---- Ransomware detection thresholds (RANSOMWARE section of the service config) ----

        private async Task LoadThresholdsAsync()
        {
            try
            {
                // ConfigGetRansomwareAsync returns null for an empty reply, ok not true, a missing
                // section or bad JSON.
                var rw = await ConfigGetRansomwareAsync(_cts.Token).ConfigureAwait(true);
                if (rw == null)
                {
                    ThresholdStatus.Text = Localizer.Get("ShelterSettingsThresholdsReadFailed");
                    return;
                }

                // A missing or unreadable key falls back to the default shown. For example, an
                // absent min_yara_score displays 90.
                MinBehavioralBox.Text = JInt(rw, "min_behavioral_score", 95).ToString();
                MinSuspiciousExtBox.Text = JInt(rw, "min_suspicious_ext", 8).ToString();
                MinRansomNoteBox.Text = JInt(rw, "min_ransom_note", 2).ToString();
                MinYaraBox.Text = JInt(rw, "min_yara_score", 90).ToString();
                MinSignatureBox.Text = JInt(rw, "min_signature_score", 95).ToString();
                ThresholdStatus.Text = string.Empty;
            }
            catch (Exception ex)
            {
                ThresholdStatus.Text = Localizer.Format("ShelterSettingsThresholdsReadErrorFormat", ex.Message);
            }
        }

        /// <summary>
        /// All five boxes are validated before anything is sent, so invalid input never leads to a
        /// partial save.
        /// </summary>
        private async Task SaveThresholdsAsync()
        {
            // (textbox, config key, min, max)
            var fields = new[]
            {
                Tuple.Create(MinBehavioralBox, "min_behavioral_score", 0, 100),
                Tuple.Create(MinSuspiciousExtBox, "min_suspicious_ext", 0, 1000),
                Tuple.Create(MinRansomNoteBox, "min_ransom_note", 0, 1000),
                Tuple.Create(MinYaraBox, "min_yara_score", 0, 100),
                Tuple.Create(MinSignatureBox, "min_signature_score", 0, 100)
            };

            foreach (var f in fields)
            {
                // For example, "101" in MinYaraBox is above its maximum of 100, so the status
                // shows the range 0 to 100 and the method returns without sending.
                if (!int.TryParse((f.Item1.Text ?? string.Empty).Trim(), out int val) || val < f.Item3 || val > f.Item4)
                {
                    ThresholdStatus.Text = Localizer.Format("ShelterSettingsThresholdInvalidFormat", f.Item3, f.Item4);
                    return;
                }
            }

            SaveThresholdsButton.IsEnabled = false;
            ThresholdStatus.Text = Localizer.Get("ShelterSettingsThresholdsSaving");
            int ok = 0;
            try
            {
                foreach (var f in fields)
                {
                    int val = int.Parse(f.Item1.Text.Trim());
                    // Each key is sent as a separate CONFIG_SET. A failed key does not stop the
                    // remaining keys; it just is not counted.
                    if (await ConfigSetAsync(f.Item2, val, _cts.Token).ConfigureAwait(true))
                        ok++;
                }
            }
            finally
            {
                SaveThresholdsButton.IsEnabled = true;
            }

            // For example, if four of the five sets succeed, the partial message is formatted with
            // 4 and 5.
            ThresholdStatus.Text = ok == fields.Length
                ? Localizer.Get("ShelterSettingsThresholdsSaved")
                : Localizer.Format("ShelterSettingsThresholdsPartialFormat", ok, fields.Length);
            // Reloading shows the values the service now reports, including any that failed to
            // save.
            await LoadThresholdsAsync();
        }

        private static async Task<JObject> ConfigGetRansomwareAsync(CancellationToken ct)
        {
            // ConfigureAwait(false) suffices here because this static method touches no UI.
            var resp = await Task.Run(() => KorumaServisiIstemci.GonderJson("{\"komut\":\"CONFIG_GET\"}"), ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(resp)) return null;
            try
            {
                var o = JObject.Parse(resp);
                var ok = o["ok"];
                if (ok == null || ok.Type != JTokenType.Boolean || !ok.Value<bool>()) return null;
                // The section is read from veri.ayarlar.ransomware; a missing or non-object level
                // at any step yields null.
                return (o["veri"]?["ayarlar"] as JObject)?["ransomware"] as JObject;
            }
            catch
            {
                return null;
            }
        }

        private static async Task<bool> ConfigSetAsync(string key, int value, CancellationToken ct)
        {
            // The JSON is built by concatenation; key comes from the fixed list in
            // SaveThresholdsAsync, and value is an int.
            string json = "{\"komut\":\"CONFIG_SET\",\"anahtar\":\"" + key + "\",\"deger\":" + value.ToString() + "}";
            var resp = await Task.Run(() => KorumaServisiIstemci.GonderJson(json), ct).ConfigureAwait(false);
            // This uses the same literal "ok":true test as RutinKopyaKaydetAsync.
            if (string.IsNullOrWhiteSpace(resp) || resp.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            // The service reports whether the on-disk config really received the change;
            // a setting applied only in memory is lost on restart, so it counts as a failure.
            if (Regex.IsMatch(resp, "\"disk_yazildi\"\\s*:\\s*false", RegexOptions.IgnoreCase))
            {
                LoggingService.LogWarning("CONFIG_SET " + key + ": servis ayari yalniz bellekte uyguladi, diske yazamadi (yeniden baslatmada kaybolur).", "ShelterSettings");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts integer, float and numeric-string tokens. Any other type, a failed conversion or
        /// an unparsable string such as "abc" returns def.
        /// </summary>
        private static int JInt(JObject o, string key, int def)
        {
            var t = o?[key];
            if (t == null) return def;
            try
            {
                if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                    return t.Value<int>();
                if (t.Type == JTokenType.String && int.TryParse(t.ToString(), out int v))
                    return v;
            }
            catch { }
            return def;
        }

        /// <summary>
        /// The first band under the limit decides the unit. For example, 1536 gives 1.5 KB and
        /// 5000000 gives 5000000 / 1048576, which is 4.8 MB. F1 and F2 use the current culture, so
        /// the decimal separator may be a comma.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
            // The 1024L operand makes the gigabyte bound a long product, avoiding int overflow.
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1048576.0).ToString("F1") + " MB";
            return (bytes / 1073741824.0).ToString("F2") + " GB";
        }
    }
}
