/*
 * Shows a self-refreshing list of containment events, a card of suspended processes and 24-hour
 * counters, all fetched through RansomIpcIstemci calls. A background-priority DispatcherTimer
 * ticks once a second while the control is loaded and visible. Each tick, the manual refresh
 * button and the resume and terminate buttons all lead into RefreshAsync. An interlocked busy flag
 * lets only one refresh run at a time. A shared CancellationTokenSource, cancelled by Stop and
 * replaced by Start, lets an in-flight refresh drop its results after unload. Each event is
 * wrapped in an EventRow, which computes its sort key, display text and frozen brushes for
 * binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Controls
{
    public partial class ContainmentPanel : UserControl
    {
        /// <summary>
        /// Number of events requested in each ContainmentEventsAsync call.
        /// </summary>
        private const int MaxEvents = 80;

        private readonly DispatcherTimer _timer;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// 0 when idle and 1 while RefreshAsync runs; it is swapped atomically, so overlapping
        /// ticks and clicks are skipped rather than queued.
        /// </summary>
        private int _refreshBusy;
        /// <summary>
        /// Change marker for the event list, built from the count plus the first event's Ts, Tip
        /// and Pid; the rows are rebuilt only when it differs.
        /// </summary>
        private string _lastEventFingerprint = "";
        /// <summary>
        /// Counts refreshes that got a usable response; telemetry is fetched only when this reaches
        /// a multiple of 4.
        /// </summary>
        private int _pollCount;

        public ContainmentPanel()
        {
            InitializeComponent();
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            // ConfigureAwait(true) keeps the continuation on the UI thread, where RefreshAsync
            // updates controls directly.
            _timer.Tick += async (_, __) => await RefreshAsync().ConfigureAwait(true);
            IsVisibleChanged += (_, e) =>
            {
                // Visibility changes before Loaded are ignored because Loaded itself starts the
                // timer; after that, hiding pauses polling and showing resumes it.
                if (!IsLoaded)
                    return;
                if ((bool)e.NewValue)
                    _timer.Start();
                else
                    _timer.Stop();
            };
            // Unloaded cancels any running refresh and Loaded starts polling again, so the panel
            // can be detached and re-attached.
            Unloaded += (_, __) => Stop();
            Loaded += (_, __) => Start();
        }

        public void Start()
        {
            // A cancelled source cannot be reset, so a fresh one is swapped in; refreshes that
            // captured the old token still see it as cancelled.
            if (_cts.IsCancellationRequested)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }
            // Starts an immediate refresh without awaiting it instead of waiting a full second for
            // the first tick.
            _ = RefreshAsync();
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
            // Cancels the token held by any refresh in progress; only Start creates a usable
            // source again.
            _cts.Cancel();
        }

        /// <summary>
        /// zorla: true bypasses the AutoRefreshCheck test but not the busy flag, so a click during
        /// a running refresh does nothing.
        /// </summary>
        private void RefreshNow_Click(object sender, RoutedEventArgs e)
            => _ = RefreshAsync(zorla: true);

        private async void DevamEttir_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the process id as a boxed int; anything else is silently
            // ignored.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is int pid))
                return;

            if (MessageBox.Show(
                    Localizer.Get("ContainmentSuspendedResumeConfirm"),
                    "Peldano",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // Uses CancellationToken.None, so Stop does not cut this request short.
                await RansomIpcIstemci.SurecDevamEttirAsync(pid, CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                // süreç bu arada çıkmış olabilir; yine de listeyi tazele
            }
            // Refreshes whether or not the resume call succeeded.
            _ = RefreshAsync(zorla: true);
        }

        private async void Sonlandir_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.Tag is int pid))
                return;

            // Declining the confirmation leaves the process untouched and skips the refresh.
            if (!MessageBoxService.ShowConfirmation(
                    Localizer.Format("ContainmentTerminateConfirmFormat", pid),
                    Localizer.Get("AppTitle")))
                return;

            try
            {
                // A null result and a result with Ok false are both reported with "IPC" as the
                // reason; exceptions are logged and their message is shown instead.
                var result = await RansomIpcIstemci.ContainProcessAsync(pid, "user_after_suspend", CancellationToken.None)
                    .ConfigureAwait(true);
                if (result == null || !result.Ok)
                    MessageBoxService.ShowError(Localizer.Format("ContainmentTerminateFailedFormat", pid, "IPC"));
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Surec sonlandirilamadi", "ContainmentPanel", ex);
                MessageBoxService.ShowError(Localizer.Format("ContainmentTerminateFailedFormat", pid, ex.Message));
            }
            // Refreshes after success, failure or exception alike so the suspended list reflects
            // the new state.
            _ = RefreshAsync(zorla: true);
        }

        private async Task RefreshAsync(bool zorla = false)
        {
            // When auto refresh is unchecked, timer and Start calls do nothing; an indeterminate
            // (null) IsChecked still refreshes because only false is tested.
            if (!zorla && AutoRefreshCheck.IsChecked == false)
                return;
            // Exchange returns the previous value, so 1 means another refresh already holds the
            // flag.
            if (Interlocked.Exchange(ref _refreshBusy, 1) == 1)
                return;

            try
            {
                // The token is read once, so a later Start replacing _cts does not revive this
                // run.
                var token = _cts.Token;

                var resp = await RansomIpcIstemci.ContainmentEventsAsync(MaxEvents, token).ConfigureAwait(true);
                // A null response or a Stop during the await leaves the UI as it was; finally
                // still clears the busy flag.
                if (resp == null || token.IsCancellationRequested)
                    return;

                var olaylar = resp.Olaylar ?? new List<IpcContainmentEvent>();
                // Example: three events whose first has Ts T, Tip terminated and Pid 42 give
                // "3|T|terminated|42", and an empty list gives "0|".
                string fp = olaylar.Count + "|" + (olaylar.Count > 0 ? olaylar[0].Ts + "|" + olaylar[0].Tip + "|" + olaylar[0].Pid : "");
                if (!string.Equals(fp, _lastEventFingerprint, StringComparison.Ordinal))
                {
                    _lastEventFingerprint = fp;
                    // Newest first by ZamanSira; rows with unparsable timestamps get 0 and sink to
                    // the end, and OrderByDescending is stable, so ties keep server order.
                    var rows = olaylar
                        .Select(e => new EventRow(e))
                        .OrderByDescending(r => r.ZamanSira)
                        .ToList();

                    // The selection is remembered by Anahtar because the new row objects would
                    // drop it; if that event is gone, FirstOrDefault yields null and nothing stays
                    // selected.
                    string? oncekiAnahtar = (EventsList.SelectedItem as EventRow)?.Anahtar;
                    EventsList.ItemsSource = rows;
                    if (oncekiAnahtar != null)
                        EventsList.SelectedItem = rows.FirstOrDefault(r => r.Anahtar == oncekiAnahtar);

                    EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    OlaySayisiText.Text = rows.Count == 0
                        ? string.Empty
                        : Localizer.Format("ContainmentEventCountFormat", rows.Count);
                }

                // Donduruldu listesi
                try
                {
                    // A failure here is swallowed by the inner catch, so the counters and
                    // telemetry below still update.
                    var dondurulanlar = await RansomIpcIstemci.DondurulanSureclerAsync(token).ConfigureAwait(true);
                    // A null response or list becomes empty and hides the card; for example, Ad
                    // null with Pid 7 gives the title "?  (PID 7)".
                    var satirlar = (dondurulanlar?.Surecler ?? new List<IpcDondurulanSurec>())
                        .Select(s => new
                        {
                            s.Pid,
                            Baslik = (s.Ad ?? "?") + "  (PID " + s.Pid + ")",
                            Neden = s.Neden ?? ""
                        })
                        .ToList();
                    DondurulanListe.ItemsSource = satirlar;
                    DondurulanKart.Visibility = satirlar.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                catch
                {
                    // donduruldu listesi opsiyonel; ana panel bundan etkilenmesin
                }

                // Counters change only when the summary is present; otherwise the previous values
                // stay on screen.
                var o = resp.Ozet?.Son24Saat;
                if (o != null)
                {
                    BurstText.Text = o.Burst.ToString();
                    TerminatedText.Text = o.Terminated.ToString();
                    KeysText.Text = o.KeysExtracted.ToString();
                    RestoredText.Text = o.Restored.ToString();
                    DecryptedText.Text = o.Decrypted.ToString();
                }

                // Telemetri özeti 4 turda bir sorulur
                if (++_pollCount % 4 == 0)
                {
                    try
                    {
                        var tel = await RansomIpcIstemci.TelemetrySummaryAsync(token).ConfigureAwait(true);
                        if (tel?.Events != null)
                        {
                            // Highest counts first, with Count turned into text for display;
                            // between fetches, the previous list stays bound.
                            var satirlar = tel.Events
                                .OrderByDescending(e => e.Count)
                                .Select(e => new { e.Name, Count = e.Count.ToString() })
                                .ToList();
                            TelemetryList.ItemsSource = satirlar;
                        }
                    }
                    catch
                    {
                        // telemetri opsiyonel; ana panel bundan etkilenmesin
                    }
                }
            }
            catch
            {
                // gösterilecek mesaj yok: IPC session ayakta değil olabilir
            }
            finally
            {
                // Runs on every exit path, including early returns and swallowed exceptions;
                // without it, every later refresh would be skipped.
                Interlocked.Exchange(ref _refreshBusy, 0);
            }
        }

        /// <summary>
        /// Wraps one event for binding; time text, sort key and brushes are fixed in the
        /// constructor, while the other properties read the event on each access.
        /// </summary>
        internal sealed class EventRow
        {
            private readonly IpcContainmentEvent _e;

            public EventRow(IpcContainmentEvent e)
            {
                _e = e;
                // A Ts without a zone is read as UTC and kept in UTC ticks for sorting, then shown
                // converted to local time.
                if (DateTime.TryParse(_e?.Ts, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var dt))
                {
                    ZamanSira = dt.Ticks;
                    ZamanMetni = dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
                }
                else
                {
                    // A null or unparsable Ts sorts last and is shown as the raw string.
                    ZamanSira = 0;
                    ZamanMetni = _e?.Ts ?? "";
                }

                var renk = TipRengi(_e?.Tip);
                // Frozen brushes are read-only and skip change tracking, so many rows can share
                // them cheaply.
                Renk = Dondur(new SolidColorBrush(renk));
                // Same hue at alpha 48 of 255 for a faint background tint.
                RenkZemin = Dondur(new SolidColorBrush(Color.FromArgb(48, renk.R, renk.G, renk.B)));
            }

            private static SolidColorBrush Dondur(SolidColorBrush b)
            {
                b.Freeze();
                return b;
            }

            // Sonlandırma (kırmızı) / kurtarma ve başarı (yeşil) / anahtar (sarı) / tehdit sinyali (turuncu) / bilgi (gri).
            private static Color TipRengi(string? tip)
            {
                // The checks run in order and the first match wins, so a tip like kill_burst is
                // red because "kill" is tested before "burst".
                var t = (tip ?? string.Empty).Trim().ToLowerInvariant();
                if (t == "terminated" || t == "decide_killed" || t == "contained" || t.Contains("kill") || t.Contains("quarantin"))
                    return Color.FromRgb(239, 68, 68);
                if (t == "shelter_restored" || t == "decrypted" || t == "threat_neutralized" || t.Contains("restor") || t.Contains("rollback_completed") || t.Contains("blocked"))
                    return Color.FromRgb(34, 197, 94);
                if (t == "key_extracted")
                    return Color.FromRgb(245, 158, 11);
                // threat_neutralized is caught by the green check above, so "threat" here matches
                // only other threat tips.
                if (t.Contains("burst") || t.Contains("honeypot") || t.Contains("threat") || t.Contains("c2") || t.Contains("vss") || t.Contains("suspicious"))
                    return Color.FromRgb(249, 115, 22);
                // Grey for anything unmatched, including null or empty tips.
                return Color.FromRgb(100, 116, 139);
            }

            public Brush Renk { get; }
            public Brush RenkZemin { get; }
            public long ZamanSira { get; }
            public string ZamanMetni { get; }
            // Yenilemeler arasında seçimi korumak için kararlı kimlik
            public string Anahtar => (_e?.Ts ?? "") + "|" + (_e?.Tip ?? "") + "|" + (_e?.Pid ?? 0) + "|" + (_e?.Dizin ?? "");
            /// <summary>
            /// Example: Surec x.exe with Pid 5 gives "x.exe  ·  PID 5"; no name and Pid 0 give an
            /// empty string.
            /// </summary>
            public string SurecMetni
            {
                get
                {
                    var ad = _e?.Surec;
                    var pid = _e?.Pid ?? 0;
                    if (string.IsNullOrWhiteSpace(ad))
                        return pid > 0 ? "PID " + pid : string.Empty;
                    return pid > 0 ? ad + "  ·  PID " + pid : ad;
                }
            }
            public string DizinMetni
            {
                get
                {
                    var d = _e?.Dizin;
                    if (string.IsNullOrWhiteSpace(d)) return string.Empty;
                    int s = _e?.Sayi ?? 0;
                    // A Sayi above 1 is appended; for example, Dizin C:\data with Sayi 3 gives
                    // "C:\data   ×3".
                    return s > 1 ? d + "   ×" + s : d;
                }
            }
            public Visibility DizinGorunur => string.IsNullOrWhiteSpace(_e?.Dizin) ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// Depends on Detay, which for threat signals is the formatted alert text, not the raw
            /// field.
            /// </summary>
            public Visibility DetayGorunur => string.IsNullOrWhiteSpace(Detay) ? Visibility.Collapsed : Visibility.Visible;

            public string Ts => _e?.Ts ?? "";
            public string TipText
            {
                get
                {
                    var raw = _e?.Tip;
                    if (!string.IsNullOrEmpty(raw))
                    {
                        // When GetTipText returns the raw value unchanged, it counts as
                        // untranslated; the code then checks Detay for the neutralized phrases,
                        // then falls back to raw or "?".
                        var loc = ContainmentUiLocalizer.GetTipText(raw);
                        if (!string.Equals(loc, raw, StringComparison.Ordinal))
                            return loc;
                    }
                    if (!string.IsNullOrEmpty(_e?.Detay)
                        && (_e.Detay.IndexOf("THREAT NEUTRALIZED", StringComparison.OrdinalIgnoreCase) >= 0
                            || _e.Detay.IndexOf("TEHDİT NÖTRALİZE", StringComparison.OrdinalIgnoreCase) >= 0))
                        return ContainmentUiLocalizer.GetTipText("threat_neutralized");
                    return raw ?? "?";
                }
            }
            public int Pid => _e?.Pid ?? 0;
            public string Surec => _e?.Surec ?? "";
            public string Dizin => _e?.Dizin ?? "";
            public int Sayi => _e?.Sayi ?? 0;
            public string Detay
            {
                get
                {
                    if (_e == null)
                        return "";
                    // Threat signals show the Message from FormatAlert, built from the event
                    // fields; other events show Detay as sent.
                    if (ContainmentUiLocalizer.IsThreatSignalTip(_e.Tip)
                        || (!string.IsNullOrEmpty(_e.Detay)
                            && _e.Detay.IndexOf("THREAT SIGNAL", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return ContainmentUiLocalizer.FormatAlert(
                                _e.Tip,
                                _e.Detay,
                                _e.Pid,
                                _e.Surec,
                                _e.Country,
                                _e.Org)
                            .Message;
                    }

                    return _e.Detay ?? "";
                }
            }
        }
    }
}
