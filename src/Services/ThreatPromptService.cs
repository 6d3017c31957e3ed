/*
 * Asks the protection service for pending threat prompts on a timer thread, first after 1 s and
 * then every 2 s, and shows them as windows on the UI thread one at a time. Poll adds requests it
 * has not yet seen to a queue under Sync, keyed by Id. SonrakiIstegiGoster takes the next request
 * only when no window is open, and each window's Closed handler calls it again, so prompts appear
 * one after another. Start must be called before any polling happens; Stop ends the timer and
 * clears the queue and the seen IDs.
 */
using SolleTec.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using SolleTec.Views;

namespace SolleTec.Services
{
    internal static class ThreatPromptService
    {
        private static readonly object Sync = new object();
        private static readonly HashSet<long> _gorulenIdler = new HashSet<long>();
        private static readonly Queue<ThreatPromptIstek> _kuyruk = new Queue<ThreatPromptIstek>();
        private static Timer _timer;
        /// <summary>
        /// Set to 1 while a poll runs, because a pipe call can block longer than the 2 s timer
        /// period.
        /// </summary>
        private static int _polling;
        /// <summary>
        /// Set and cleared only on the UI thread, through RunOnUi and the window's Closed event.
        /// </summary>
        private static ThreatPromptWindow _acikPencere;
        private static DateTime _nextErrorLogUtc = DateTime.MinValue;

        public static void Start()
        {
            lock (Sync)
            {
                // Calling Start again while the timer exists does nothing.
                if (_timer != null) return;
                _timer = new Timer(Poll, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                _timer?.Dispose();
                _timer = null;
                // With the seen IDs cleared, prompts the service still reports are shown again
                // after the next Start.
                _gorulenIdler.Clear();
                _kuyruk.Clear();
            }
        }

        private static void Poll(object state)
        {
            // An overlapping timer tick returns at once instead of sending a second request.
            if (Interlocked.Exchange(ref _polling, 1) == 1) return;
            try
            {
                var json = KorumaServisiIstemci.GonderJson("{\"komut\":\"THREAT_PROMPT_POLL\"}");
                // An empty reply (service unreachable) or "{}" means there is nothing to do.
                if (string.IsNullOrWhiteSpace(json) || json == "{}") return;
                var response = JsonConvert.DeserializeObject<IpcResponse<ThreatPromptPollPayload>>(json);
                // Requests are used only when the reply's Ok flag is true.
                var istekler = response?.Ok == true ? response.Veri?.Istekler : null;
                if (istekler == null || istekler.Count == 0) return;

                bool yeniVar = false;
                lock (Sync)
                {
                    foreach (var i in istekler)
                    {
                        if (i == null || i.Id <= 0) continue;
                        // Once the set holds more than 4096 IDs it is cleared in full, so an old
                        // ID reported again would be queued again.
                        if (_gorulenIdler.Count > 4096) _gorulenIdler.Clear();
                        if (_gorulenIdler.Add(i.Id))
                        {
                            _kuyruk.Enqueue(i);
                            yeniVar = true;
                        }
                    }
                }
                if (yeniVar) RunOnUi(SonrakiIstegiGoster);
            }
            catch (Exception ex)
            {
                LogPollError(ex);
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        private static void SonrakiIstegiGoster()
        {
            // A window is already open; its Closed handler will show the next request.
            if (_acikPencere != null) return;
            ThreatPromptIstek istek = null;
            lock (Sync)
            {
                if (_kuyruk.Count > 0) istek = _kuyruk.Dequeue();
            }
            if (istek == null) return;

            try
            {
                var pencere = new ThreatPromptWindow(
                    istek.Id,
                    istek.DosyaYolu,
                    istek.TehditAdi,
                    istek.Seviye,
                    istek.GuvenSkoru,
                    istek.Ts);
                _acikPencere = pencere;
                pencere.Closed += (_, __) =>
                {
                    // Clearing the field before the call lets the next queued request open its
                    // window.
                    _acikPencere = null;
                    SonrakiIstegiGoster();
                };
                pencere.Show();
                pencere.Activate();
            }
            catch (Exception ex)
            {
                // If the window cannot be created, the request is dropped and the next one is
                // shown only after a later poll finds a new ID.
                _acikPencere = null;
                LogPollError(ex);
            }
        }

        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // During dispatcher shutdown the action is dropped, and the requests stay in the
            // queue.
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Normal);
        }

        private static void LogPollError(Exception ex)
        {
            var now = DateTime.UtcNow;
            // Errors are logged at most once per 30 seconds; the rest are dropped.
            if (now < _nextErrorLogUtc) return;
            _nextErrorLogUtc = now.AddSeconds(30);
            LoggingService.LogError("Tehdit onay istemleri okunamadi", "ThreatPromptService", ex);
        }

        private sealed class ThreatPromptPollPayload
        {
            [JsonProperty("istekler")]
            public List<ThreatPromptIstek> Istekler { get; set; }
        }

        /// <summary>
        /// Fields map to the snake_case keys of each request object in the service's poll reply.
        /// </summary>
        private sealed class ThreatPromptIstek
        {
            [JsonProperty("id")]
            public long Id { get; set; }
            [JsonProperty("dosya_yolu")]
            public string DosyaYolu { get; set; }
            [JsonProperty("tehdit_adi")]
            public string TehditAdi { get; set; }
            [JsonProperty("seviye")]
            public string Seviye { get; set; }
            [JsonProperty("guven_skoru")]
            public int GuvenSkoru { get; set; }
            [JsonProperty("ts")]
            public long Ts { get; set; }
        }
    }
}
