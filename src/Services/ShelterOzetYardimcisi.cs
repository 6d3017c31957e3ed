using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTec.Services
{
    using Localization;

    /// <summary>
    /// Kasa (Shelter) özet kartları için servis durumu, dosya sayısı, boyut, kök sayısı ve son anlık görüntüyü birleştiren yardımcı.
    /// </summary>
    internal static class ShelterOzetYardimcisi
    {
        internal sealed class ShelterOzet
        {
            public bool ServisAktif { get; set; }
            public int DosyaSayisi { get; set; }
            public long ToplamBayut { get; set; }
            public int KokSayisi { get; set; }
            /// <summary>Son anlık görüntünün ISO tarihi; yoksa null.</summary>
            public string SonSnapshotIso { get; set; }
        }

        /// <summary>
        /// Kasa özetini getirir. İptal edildiyse null; servis yanıt vermezse <c>ServisAktif = false</c> olan bir özet döner.
        /// Kök sayısı veya son anlık görüntü durumda yoksa korumalı-kök listesinden ve kasa öğelerinden tamamlanır.
        /// </summary>
        public static async Task<ShelterOzet> OzetGetirAsync(CancellationToken ct)
        {
            // ConfigureAwait(true) keeps the continuation on the caller's context, since the
            // result feeds UI cards.
            var st = await RansomIpcIstemci.ShelterStatusAsync(ct).ConfigureAwait(true);
            // Cancellation is checked after the call because the IPC helpers return normally
            // rather than throwing once the send has started.
            if (ct.IsCancellationRequested) return null;
            if (st == null)
            {
                // Any null status, including an ok=false reply, is shown as the service being
                // inactive.
                return new ShelterOzet { ServisAktif = false };
            }

            // The localized fields take precedence; the English Total and TotalBytes are used only
            // when they are absent.
            var ozet = new ShelterOzet
            {
                ServisAktif = true,
                DosyaSayisi = st.DosyaSayisi ?? st.Total,
                ToplamBayut = st.ToplamBayut ?? st.TotalBytes,
                SonSnapshotIso = string.IsNullOrWhiteSpace(st.SonSnapshotEtkin) ? null : st.SonSnapshotEtkin
            };

            var kokSayisi = st.KorunanKokSayisi;
            if (kokSayisi.HasValue)
            {
                ozet.KokSayisi = kokSayisi.Value;
            }
            else
            {
                // Durumda kök sayısı yoksa korumalı-kök listesinden say.
                var kokler = await RansomIpcIstemci.ProtectedRootsAsync(ct).ConfigureAwait(true);
                // If the root list cannot be fetched, the count becomes 0 rather than staying
                // unknown.
                ozet.KokSayisi = kokler?.Count ?? 0;
            }

            if (ozet.SonSnapshotIso == null)
            {
                // Durumda tarih yoksa kasa öğelerinin en yeni zaman damgası.
                var liste = await RansomIpcIstemci.ShelterListAsync(ct).ConfigureAwait(true);
                // Timestamps are ordered as ordinal strings, which picks the newest only while
                // they share one ISO format; for example "2024-05-02T…" sorts above
                // "2024-05-01T…".
                ozet.SonSnapshotIso = liste?.Where(i => !string.IsNullOrWhiteSpace(i?.Timestamp))
                    .Select(i => i.Timestamp).OrderByDescending(t => t, StringComparer.Ordinal).FirstOrDefault();
            }

            return ozet;
        }

        /// <summary>Kasa boyutunun okunur metni.</summary>
        public static string BoyutMetni(long bytes)
        {
            return FileSizeFormatter.FormatBytes(bytes);
        }

        public static string SonSnapshotMetni(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso))
            {
                return Localizer.Get("CommonNotAvailable");
            }

            // Invariant ISO parsing is tried first, then the current culture assuming local time;
            // if both fail the text shows as not available.
            if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var t) &&
                !DateTime.TryParse(iso, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out t))
            {
                return Localizer.Get("CommonNotAvailable");
            }

            // Both parses are brought to local time so the difference with DateTime.Now is in one
            // time zone.
            t = t.ToLocalTime();
            var now = DateTime.Now;
            var delta = now - t;
            // A timestamp in the future gives a negative delta and so also shows as just now.
            if (delta < TimeSpan.FromMinutes(1)) return Localizer.Get("ShelterSnapshotJustNow");
            // Minutes and hours are truncated; for example 90 minutes reads as 1 hour.
            if (delta < TimeSpan.FromHours(1)) return Localizer.Format("ShelterSnapshotMinutesAgo", (int)delta.TotalMinutes);
            if (delta < TimeSpan.FromHours(24)) return Localizer.Format("ShelterSnapshotHoursAgo", (int)delta.TotalHours);
            return t.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
