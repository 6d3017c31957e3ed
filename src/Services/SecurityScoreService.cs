/*
 * Computes a 0–100 security score from the user settings and today's event summary, and returns it
 * with localized factor strings and that summary. Starting from 100, it deducts for realtime
 * protection being off or paused, firewall port control being off, both EDR layers being off, and
 * active threats. Critical events with no active threat cost a little more, and the result is then
 * clamped.
 */
using System;
using System.Collections.Generic;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Localization;

namespace SolleTec.Services
{
    /// <summary>
    /// Basit, calisan 0-100 guvenlik skoru.
    /// </summary>
    public static class SecurityScoreService
    {
        public sealed class ScoreResult
        {
            public int Score { get; set; }
            public List<string> Factors { get; set; } = new List<string>();
            public OlayOzetIstatistik Today { get; set; }
        }

        /// <summary>
        /// Example: realtime off and 2 active threats, with everything else on, gives 100 − 25 − 20
        /// = 55.
        /// </summary>
        public static ScoreResult Compute()
        {
            // Missing settings fall back to a default UserSettings.
            var settings = SettingsManager.Load() ?? new UserSettings();
            var today = OlayDeposu.Ornek.BugunkuOzet();
            var factors = new List<string>();
            int score = 100;

            // A pause counts as off while its end time is still ahead of the local DateTime.Now.
            if (!settings.RealTimeProtection || (settings.ProtectionPausedUntil.HasValue && settings.ProtectionPausedUntil.Value > DateTime.Now))
            {
                score -= 25;
                factors.Add(Localizer.Get("SecurityScore_Factor_RealtimeOff"));
            }
            else
            {
                factors.Add(Localizer.Get("SecurityScore_Factor_RealtimeOn"));
            }

            if (!settings.FirewallPortControlEnabled)
            {
                score -= 10;
                factors.Add(Localizer.Get("SecurityScore_Factor_FirewallOff"));
            }
            else
            {
                factors.Add(Localizer.Get("SecurityScore_Factor_FirewallOn"));
            }

            // Adds no factor when either layer is enabled.
            if (!settings.EdrEdxEtkin && !settings.PeldanoKatmanEtkin)
            {
                score -= 10;
                factors.Add(Localizer.Get("SecurityScore_Factor_EdrOff"));
            }

            if (today.AktifTehdit > 0)
            {
                // 10 points per threat, capped at 30: 2 threats cost 20 and 5 threats cost 30.
                score -= Math.Min(30, today.AktifTehdit * 10);
                factors.Add(Localizer.Format("SecurityScore_Factor_ActiveThreats", today.AktifTehdit));
            }
            else if (today.BugunEngellenen > 0)
            {
                factors.Add(Localizer.Format("SecurityScore_Factor_BlockedToday", today.BugunEngellenen));
            }
            else
            {
                factors.Add(Localizer.Get("SecurityScore_Factor_NoActiveThreat"));
            }

            // Applies only with no active threats. The score is then at least 55, so this takes 5
            // off (e.g. 100 becomes 95) and never goes below 40.
            if (today.BugunKritik > 0 && today.AktifTehdit == 0)
            {
                score = Math.Max(score - 5, 40);
            }

            if (score < 0) score = 0;
            if (score > 100) score = 100;

            return new ScoreResult { Score = score, Factors = factors, Today = today };
        }
    }
}
