using SolleTec.Base;
using SolleTec.Localization;

namespace SolleTec.Services
{
    internal static class SiemTelemetriAyari
    {
        public const string MetinSurumu = "2026-11-28.1";
        public const string TamMetinAdresi = "https://vendor.example/kvkk";

        public static bool Acik(UserSettings s)
        {
            // Null settings count as enabled; telemetry is off only when explicitly stored as off.
            return s == null || !s.SiemTelemetriKapali;
        }

        /// <summary>
        /// Kaydedilmiş bilgilendirme sürümü (<c>KvkkBilgiSurumu</c>) güncel metin sürümünden
        /// farklıysa bilgilendirme gösterilmelidir.
        /// </summary>
        public static bool BilgilendirmeGosterilmeli(UserSettings s)
        {
            // Null settings always show the notice again rather than assuming a recorded decision.
            if (s == null)
                return true; // ayar dosyası okunamadı — emin olmadan sessizce varsayılan uygulanmaz
            return !string.Equals(s.KvkkBilgiSurumu, MetinSurumu, System.StringComparison.Ordinal);
        }

        public static void KarariKaydet(UserSettings s, bool telemetriAcik)
        {
            if (s == null) return;
            // Storing the current text version suppresses the notice until MetinSurumu changes.
            s.KvkkBilgiSurumu = MetinSurumu;
            s.SiemTelemetriKapali = !telemetriAcik;
        }

        /// <summary>
        /// Telemetri açıksa yükleyiciyi başlatır; kapalıysa yükleyiciyi durdurur ve
        /// servis kimliğini temizler.
        /// </summary>
        /// <remarks>Saf (platformdan bağımsız) çekirdek — test edilebilir. WPF/STA/Registry'ye dokunmaz.</remarks>
        public static void Uygula(
            bool acik,
            System.Action yukleyiciBaslat,
            System.Action yukleyiciDurdur,
            System.Action servisKimligiTemizle)
        {
            if (acik)
            {
                yukleyiciBaslat?.Invoke();
            }
            else
            {
                // The uploader is stopped before the service identity is cleared.
                yukleyiciDurdur?.Invoke();
                servisKimligiTemizle?.Invoke();
            }
        }

        /// <summary>Gerçek (üretim) bağlantı — Uygula'ya SecurityEventUploadService ve SiemCloudClient verir.</summary>
        public static void UygulaGercek(bool acik)
        {
            Uygula(
                acik,
                yukleyiciBaslat: () => SecurityEventUploadService.Instance.Baslat(),
                yukleyiciDurdur: () => SecurityEventUploadService.Instance.Durdur(),
                servisKimligiTemizle: SiemCloudClient.ServisKimliginiTemizle);
        }

        /// <summary>
        /// Kalıcı ayarı okur; okunamazsa açık sayar.
        /// </summary>
        public static bool KayitliAyarAcik()
        {
            // A failing load counts as enabled, matching Acik for null settings.
            try { return SiemTelemetriAyari.Acik(SettingsService.Load()); }
            catch { return true; }
        }
    }
}
