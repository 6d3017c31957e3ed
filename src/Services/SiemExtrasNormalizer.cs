/*
 * Turns an event record into a flat key/value map for SIEM output. Build first copies the record's
 * extra fields, then adds English alias keys from the user, device, process and file properties
 * and from known extra keys. Aliases always go through AddIfMissing, so a key that is already
 * present is never replaced. FirstIp takes the first IPv4 address found among several candidate
 * fields to fill remote_ip, ip and local_ip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SolleTec.EdrEdx.Altyapi;

namespace SolleTec.Services
{
    // Zengin OlayKaydi.EkAlanlar sözlüğünden CEF/LEEF uzantı sahaları türet.
    static class SiemExtrasNormalizer
    {
        // Sık ihtiyaç duyulan alan için kısa takma adları da ekle (varsa üzerine yaz değil, ek).
        public static System.Collections.Generic.Dictionary<string, string> Build(SolleTec.EdrEdx.Altyapi.OlayKaydi k)
        {
            // Keys ignore case, so later lookups and alias checks match "user" against "User".
            var extras = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (k?.EkAlanlar != null)
            {
                foreach (var kv in k.EkAlanlar)
                {
                    // Blank keys and null values are dropped; copied values are kept as they are,
                    // without trimming.
                    if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                    // Two source keys differing only in case collapse into one entry, and the
                    // later one wins.
                    extras[kv.Key] = kv.Value;
                }
            }
            // A null record still returns an empty map rather than null.
            if (k == null) return extras;

            // Standart SIEM takma adları
            AddIfMissing(extras, "user", k.KullaniciAdi);
            AddIfMissing(extras, "device_name", k.CihazAdi);
            if (k.Surec != null)
            {
                AddIfMissing(extras, "process", k.Surec.Ad);
                // Pid 0 or below is left out; numbers use the invariant culture so no locale
                // separators appear.
                if (k.Surec.Pid > 0) AddIfMissing(extras, "pid", k.Surec.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (k.Surec.EbeveynPid.HasValue && k.Surec.EbeveynPid.Value > 0)
                    AddIfMissing(extras, "parent_pid", k.Surec.EbeveynPid.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (k.Dosya != null)
            {
                AddIfMissing(extras, "sha256", k.Dosya.Hash);
                AddIfMissing(extras, "file_path", k.Dosya.Yol);
                if (k.Dosya.Boyut.HasValue)
                    AddIfMissing(extras, "file_size", k.Dosya.Boyut.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // SIEM'lerin çoğunun aradığı isimlere de kopyasını koy.
            AddIfMissing(extras, "command_line", Get(extras, "KomutSatiri") ?? null);
            // These read the map built so far, so a value stored under its own-language key is
            // copied under the English name only when that name is not already present.
            AddIfMissing(extras, "shell",        Get(extras, "KomutKabugu") ?? null);
            AddIfMissing(extras, "protocol",     Get(extras, "Protokol") ?? null);
            AddIfMissing(extras, "direction",    Get(extras, "Yon") ?? null);
            AddIfMissing(extras, "previous_path",Get(extras, "EskiYol") ?? null);
            AddIfMissing(extras, "integrity",    Get(extras, "Butunluk") ?? null);

            // IP eşitleme — "UzakAdres" + "blocked_ip" + "remote_ip" hepsini `remote_ip` ve `ip` alanlarına ekle
            var remote = FirstIp(Get(extras, "UzakAdres"), Get(extras, "blocked_ip"), Get(extras, "remote_ip"), Get(extras, "ip"));
            if (!string.IsNullOrEmpty(remote))
            {
                AddIfMissing(extras, "remote_ip", remote);
                AddIfMissing(extras, "ip", remote);
            }
            // Only IPv4 text is found, so an IPv6-only address adds no local_ip.
            var local = FirstIp(Get(extras, "YerelAdres"), Get(extras, "local_ip"));
            if (!string.IsNullOrEmpty(local)) AddIfMissing(extras, "local_ip", local);

            // domain → host (bazı SIEM'ler host bekler)
            AddIfMissing(extras, "host", Get(extras, "domain"));

            // Callers get a new map; the record's own dictionary is not changed.
            return extras;
        }

        /// <summary>
        /// Blank keys or values and existing keys are ignored; values added here are trimmed.
        /// </summary>
        private static void AddIfMissing(System.Collections.Generic.IDictionary<string, string> dict, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            if (string.IsNullOrWhiteSpace(value)) return;
            if (dict.ContainsKey(key)) return;
            dict[key] = value.Trim();
        }

        /// <summary>
        /// Returns null for an absent key so it can be passed straight to AddIfMissing or FirstIp.
        /// </summary>
        private static string Get(System.Collections.Generic.IDictionary<string, string> dict, string key)
        {
            string v;
            return dict.TryGetValue(key, out v) ? v : null;
        }

        private static readonly System.Text.RegularExpressions.Regex Ipv4 =
            new System.Text.RegularExpressions.Regex(@"\b(?:(?:25[0-5]|2[0-4]\d|[01]?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d?\d)\b",
                System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Null candidates are skipped; the result is the matched substring only, not the whole
        /// candidate.
        /// </summary>
        private static string FirstIp(params string[] candidates)
        {
            if (candidates == null) return null;
            foreach (var c in candidates)
            {
                if (c == null) continue;
                var m = Ipv4.Match(c);
                if (m.Success) return m.Value;
            }
            return null;
        }
    }
}
