/*
 * Builds the CONFIG_SET request for the cloud_preexec_block setting, reads that setting back from
 * a parsed config object, and checks whether the service's raw reply confirmed the write. The
 * three methods are independent and share only the key.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>Birinci taraf hizmetine gidip gelen CONFIG_SET yük biçimi.</summary>
    internal static class OnBulutEngelAyari
    {
        public const string Anahtar = "cloud_preexec_block";

        public static string ConfigSetJson(bool ac)
        {
            return "{\"komut\":\"CONFIG_SET"
                   + "\",\"anahtar\":\"" + Anahtar
                   + "\",\"deger\":" + (ac ? "true" : "false") + "}";
        }

        public static bool Oku(JObject cfg)
        {
            var degerler = cfg?[Anahtar];
            // Only a JSON boolean true counts as on. A null cfg, a missing key or the string
            // "true" all read as off.
            return degerler != null && degerler.Type == JTokenType.Boolean && degerler.Value<bool>();
        }

        /// <summary>
        /// Yanıt "ok":true içermeli; "disk_yazildi": false bildiren yanıt başarılı sayılmaz.
        /// </summary>
        public static bool YanitBasarili(string yanit)
        {
            if (string.IsNullOrWhiteSpace(yanit))
                return false;
            // The text must contain "ok":true with no whitespace around the colon, matched
            // case-insensitively.
            if (yanit.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // A reply without a disk_yazildi field counts as success. Only an explicit false
            // rejects it.
            return !Regex.IsMatch(yanit, "\"disk_yazildi\"\\s*:\\s*false", RegexOptions.IgnoreCase);
        }
    }
}
