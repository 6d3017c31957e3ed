using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SolleTec.Localization;

namespace SolleTec.Services
{
    /// <summary>
    /// Duvar-tarzı geri-sarma / temizlik isteği.
    /// </summary>
    public sealed class RemediationIstek
    {
        /// <summary>Şüpheli sürecin PID'i (geçici/dosyasız tehdit gösterir). Yoksa null.</summary>
        public int? Pid { get; set; }

        /// <summary>
        /// Eşleştirilmiş olay kimliği.
        /// </summary>
        public string IliskiKimligi { get; set; }

        /// <summary>Karantinaya alınması istenen tehdit dosya yolları.</summary>
        public List<string> TehditYollari { get; set; } = new List<string>();

        /// <summary>Tehdit dosyalarını karantinaya al (varsayılan: açık).</summary>
        public bool DosyalariKarantinayaAl { get; set; } = true;

        /// <summary>Diske yazan ama dosya olmayan kalıcılığı temizle (varsayılan: açık).</summary>
        public bool KaliciligiTemizle { get; set; } = true;

        /// <summary>Doğrulanmış dosya değişikliklerini geri yükle (varsayılan: açık).</summary>
        public bool DegisenleriGeriYukle { get; set; } = true;
    }

    /// <summary>
    /// Duvar-tarzı geri-sarma / temizlik sonucu: silinen kalıcılık, karantinaya alınan,
    /// geri yüklenen ve sonlandırılan süreç sayaçları ile başarı/hata listeleri.
    /// </summary>
    public sealed class RemediationSonuc
    {
        /// <summary>
        /// Counters shown by Ozet together with the number of errors.
        /// </summary>
        public int SilinenKalicilik { get; set; }
        public int KarantinayaAlinan { get; set; }
        public int GeriYuklenen { get; set; }
        public int SonlandirilanSurec { get; set; }

        public List<string> Basarilar { get; set; } = new List<string>();
        public List<string> Hatalar { get; set; } = new List<string>();

        public string Ozet()
        {
            return Localizer.Format("RemediationSummaryFormat",
                SilinenKalicilik, KarantinayaAlinan, GeriYuklenen, SonlandirilanSurec, Hatalar.Count);
        }
    }

    /// <summary>
    /// Temizleme uygulayıcısının sahiplik ve dosya-ayırma kararları için yardımcı kurallar.
    /// </summary>
    public static class RemediationYardimci
    {
        /// <summary>
        /// Bir kalıcılık kaydının değerinin (komut satırı) bilinen bir tehdit dosya yolunu
        /// referans edip etmediğini döndürür.
        /// </summary>
        public static bool PersistenceValueMatchesThreat(string valueData, string threatPath)
        {
            if (string.IsNullOrWhiteSpace(valueData) || string.IsNullOrWhiteSpace(threatPath))
                return false;
            // Surrounding quotes are removed from both sides so quoted and unquoted command lines
            // compare alike.
            string deger = valueData.Trim().Trim('"');
            string yol = threatPath.Trim().Trim('"');

            // Tam yol, iki yanında harf/rakam bulunmayan bir konumda aranır:
            // "C:\evil.exe" tehdidi "C:\evil.exe2" gibi başka bir adla eşleşmez.
            int idx = deger.IndexOf(yol, StringComparison.OrdinalIgnoreCase);
            while (idx >= 0)
            {
                int sonraki = idx + yol.Length;
                bool sagSinir = sonraki >= deger.Length || !char.IsLetterOrDigit(deger[sonraki]);
                // Only letters and digits break a boundary, so "C:\a.exe" matches inside
                // "C:\a.exe,arg" and "C:\a.exe.bak".
                bool solSinir = idx == 0 || !char.IsLetterOrDigit(deger[idx - 1]);
                if (sagSinir && solSinir)
                    return true;
                // Searching continues after the rejected match, e.g. "x.exe2 x.exe" still matches
                // on the second copy.
                idx = deger.IndexOf(yol, sonraki, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// PID'in canlı süreç adı beklenen adla eşleşiyor mu — sonlandırma öncesi denetim için.
        /// </summary>
        public static bool CanliSurecAdiEslesiyorMu(int pid, string beklenenAd)
        {
            // PIDs 0 to 4 and blank names are never matched, so these low PIDs are never approved
            // for termination.
            if (pid <= 4 || string.IsNullOrWhiteSpace(beklenenAd)) return false;
            try
            {
                using (var surec = Process.GetProcessById(pid))
                {
                    string canliAd = surec.ProcessName ?? string.Empty;
                    string karsilastirma = beklenenAd.Trim();
                    // Process names carry no ".exe"; "C:\dir\app.exe" compares as "app".
                    if (karsilastirma.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        karsilastirma = karsilastirma.Substring(0, karsilastirma.Length - 4);
                    karsilastirma = Path.GetFileName(karsilastirma);
                    return string.Equals(canliAd, karsilastirma, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Bir yolun kritik sistem dizini (Windows, Program Files) altında olup olmadığı.
        /// Boş ya da çözümlenemeyen yol kritik sayılır.
        /// </summary>
        public static bool IsCriticalSystemPath(string path)
        {
            // Empty or unresolvable paths count as critical, so callers treat them as off-limits.
            if (string.IsNullOrWhiteSpace(path))
                return true;

            string normalized;
            // A trailing separator is added so "C:\WindowsApps" does not match the "C:\Windows\"
            // prefix.
            try { normalized = Path.GetFullPath(path).TrimEnd('\\') + "\\"; }
            catch { return true; }

            // The literal defaults apply only when GetFolderPath returns null.
            string windows = (Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? @"C:\Windows").TrimEnd('\\') + "\\";
            string programFiles = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) ?? @"C:\Program Files").TrimEnd('\\') + "\\";
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            if (normalized.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) return true;
            if (normalized.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase)) return true;
            // Program Files (x86) is checked only when the folder path is non-empty.
            if (!string.IsNullOrWhiteSpace(programFilesX86))
            {
                string pf86 = programFilesX86.TrimEnd('\\') + "\\";
                if (normalized.StartsWith(pf86, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// Uzantısı çalıştırılabilir/betik türünde bir dosya mı.
        /// </summary>
        public static bool IsExecutableArtifact(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            string ext;
            // Extension matching is case-insensitive; a path without an extension is not
            // executable.
            try { ext = Path.GetExtension(path).ToLowerInvariant(); }
            catch { return false; }

            switch (ext)
            {
                case ".exe":
                case ".dll":
                case ".sys":
                case ".scr":
                case ".com":
                case ".ps1":
                case ".jse":
                case ".wsf":
                case ".bat":
                case ".cmd":
                case ".vbs":
                case ".lnk":
                case ".js":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Dar bir kullanıcı-belgesi uzantı listesi — yanlış pozitif karantina riskine karşı.
        /// </summary>
        public static bool IsUserDocument(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            string ext;
            // A path whose extension cannot be read is not treated as a document.
            try { ext = Path.GetExtension(path).ToLowerInvariant(); }
            catch { return false; }

            switch (ext)
            {
                case ".docx":
                case ".xlsx":
                case ".pptx":
                case ".doc":
                case ".xls":
                case ".ppt":
                case ".jpg":
                case ".pdf":
                case ".txt":
                case ".rtf":
                case ".png":
                    return true;
                default:
                    return false;
            }
        }
    }
}
