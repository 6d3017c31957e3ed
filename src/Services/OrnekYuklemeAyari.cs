using Newtonsoft.Json.Linq;

namespace SolleTec.Services
{
    /// <summary>
    /// Şüpheli örnek yüklemeyi (Merkez incelemesi) kalıcı olarak kapatmak veya
    /// geri açmak için birinci taraf hizmetine gidip gelen CONFIG_SET biçimi.
    /// Ayar yoksa kapalı sayılır.
    /// </summary>
    internal static class OrnekYuklemeAyari
    {
        public const string Anahtar = "cloud_sample_upload";

        public static string ConfigSetJson(bool ac)
        {
            // Same command shape as the pre-execution block setting, differing only in the key.
            return "{\"komut\":\"CONFIG_SET"
                   + "\",\"anahtar\":\"" + Anahtar
                   + "\",\"deger\":" + (ac ? "true" : "false") + "}";
        }

        public static bool Oku(Newtonsoft.Json.Linq.JObject cfg)
        {
            var degerler = cfg?[Anahtar];
            // Only a JSON boolean true reads as enabled; anything else, including a missing key,
            // reads as off.
            return degerler != null && degerler.Type == Newtonsoft.Json.Linq.JTokenType.Boolean
                && degerler.Value<bool>();
        }
    }
}
