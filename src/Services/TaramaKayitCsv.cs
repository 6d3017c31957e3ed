using System;
using System.Collections.Generic;
using System.Text;

namespace SolleTec.Services
{
    /// <summary>
    /// Tarama geçmişi dosyası (srv_son_tarama_kayitlari.csv) kaç-geç biçimlendirmesi.
    /// Hata ileti metni virgül/tırnak/satır sonu içerebilir; RFC 4180 kaçışı bu yüzden uygulanır.
    /// </summary>
    public static class TaramaKayitCsv
    {
        /// <summary>Alanı CSV için kaçırır; yalnız virgül/tırnak/satır sonu varsa tırnaklanır.</summary>
        public static string Kacis(string deger)
        {
            // Null and empty both become an empty field.
            if (string.IsNullOrEmpty(deger)) return string.Empty;
            if (deger.IndexOf(',') < 0 && deger.IndexOf('"') < 0 && deger.IndexOf('\n') < 0 && deger.IndexOf('\r') < 0)
            {
                return deger;
            }
            // Example: say "hi", ok becomes "say ""hi"", ok" wrapped in quotes.
            return "\"" + deger.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Bir CSV satırını (RFC 4180) alan listesine ayırır; tırnak/çift tırnak ve virgül destekler.</summary>
        public static List<string> SatirCoz(string satir)
        {
            var sonuc = new List<string>();
            // Null gives no fields, while an empty string gives one empty field.
            if (satir == null) return sonuc;
            var sb = new StringBuilder();
            bool tirnak = false;
            for (int i = 0; i < satir.Length; i++)
            {
                char c = satir[i];
                if (c == '"')
                {
                    // A doubled quote inside a quoted field is a literal quote; outside quotes
                    // every quote toggles quoting.
                    if (tirnak && i + 1 < satir.Length && satir[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        tirnak = !tirnak;
                    }
                }
                else if (c == ',' && !tirnak)
                {
                    sonuc.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
            // The last field has no trailing comma, so it is added after the loop; a row ending in
            // a comma yields a trailing empty field.
            sonuc.Add(sb.ToString());
            return sonuc;
        }

        /// <summary>
        /// "Durum" sütunundaki değeri kırpar; boşsa boş string döner.
        /// </summary>
        public static string DurumDuzelt(string durum)
        {
            if (string.IsNullOrWhiteSpace(durum)) return string.Empty;
            return durum.Trim();
        }

        /// <summary>
        /// Tehdit seviyesi değerini kırpar; boşsa boş string döner.
        /// </summary>
        public static string TehditSeviyesiDuzelt(string tehditSeviyesi)
        {
            if (string.IsNullOrWhiteSpace(tehditSeviyesi)) return string.Empty;
            return tehditSeviyesi.Trim();
        }
    }
}
