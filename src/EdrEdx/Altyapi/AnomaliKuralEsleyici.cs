/*
 * Holds the fixed catalogue of ten process-start anomaly rules and the matcher that tests one rule
 * against one process launch. TumKurallar builds the rule metadata, including each rule's default
 * state of Aktif or Ogreniyor. Degerlendir takes a rule id with the child and parent process
 * names, the command line and the image path, and returns an AnomaliEslesme whose Kanit holds
 * short evidence when the rule fires. Matching lowers the command line and image path with
 * ToLowerInvariant and then uses ordinal substring searches, so every pattern here is written in
 * lowercase. Shared helpers recognise user-writable paths, PowerShell names and hidden download
 * cradles.
 */
using System;

namespace SolleTec.EdrEdx.Altyapi
{
    public static class AnomaliKuralEsleyici
    {
        /// <summary>
        /// Builds a new array on every call. The last argument of Kural becomes VarsayilanDurum,
        /// and the engine treats only the text Aktif as enabled by default, so the other entries
        /// start in learning.
        /// </summary>
        public static AnomaliKural[] TumKurallar()
        {
            return new[]
            {
                Kural("AAC-01", "Office script child", "Office uygulamasi script yorumlayici baslatti.", "high", "T1059", "execution", "Aktif"),
                Kural("AAC-02", "Shadow copy delete", "Golge kopya / kurtarma silme komutu.", "critical", "T1490", "defense_evasion", "Aktif"),
                Kural("AAC-03", "Encoded PowerShell", "Kodlanmis veya gizlenmis PowerShell komutu.", "high", "T1059.001", "execution", "Aktif"),
                Kural("AAC-04", "Unusual rundll32 parent", "rundll32/regsvr32 alisilmadik ebeveyn veya URL.", "medium", "T1218", "defense_evasion", "Ogreniyor"),
                Kural("AAC-05", "Certutil download", "certutil ile URL indirme.", "high", "T1105", "command_and_control", "Ogreniyor"),
                Kural("AAC-06", "Mshta remote", "mshta uzaktan URL veya kullanici yazilabilir yol.", "high", "T1218.005", "defense_evasion", "Ogreniyor"),
                Kural("AAC-07", "Script from user-writable", "Script yorumlayici TEMP/AppData/Public altindan.", "medium", "T1059", "execution", "Ogreniyor"),
                Kural("AAC-08", "Run key persistence", "Run/RunOnce kalicilik komutu.", "high", "T1547.001", "persistence", "Aktif"),
                Kural("AAC-09", "Scheduled task / WMI create", "schtasks /create veya wmic process call create.", "high", "T1053.005", "persistence", "Ogreniyor"),
                Kural("AAC-10", "Service creation", "sc create ile yeni servis.", "high", "T1543.003", "persistence", "Ogreniyor"),
            };
        }

        /// <summary>
        /// Evaluates a single rule id; an id that no case knows falls through to a non-matching
        /// result that carries that id. A null command line or image path becomes an empty string
        /// first, so no case needs its own null check.
        /// </summary>
        public static AnomaliEslesme Degerlendir(
            string kuralId,
            string surecAdi,
            string ebeveynAdi,
            string komutSatiri,
            string imagePath)
        {
            // The cases compare these normalized names against literals such as rundll32.exe or
            // certutil, so they depend on what SurecAdiNormalize returns.
            string cocuk = SaldiriZinciriMotoru.SurecAdiNormalize(surecAdi);
            string ebeveyn = SaldiriZinciriMotoru.SurecAdiNormalize(ebeveynAdi);
            string cmd = komutSatiri ?? string.Empty;
            string imagePathSafe = imagePath ?? string.Empty;
            // The lowered copies are used only for pattern search; evidence strings take the
            // original cmd or imagePathSafe, so reports keep the real casing.
            string cmdLower = cmd.ToLowerInvariant();
            string imageLower = imagePathSafe.ToLowerInvariant();

            switch (kuralId)
            {
                case "AAC-01":
                    // Fires only when both names are known, so a parent that was never cached
                    // cannot match.
                    if (!string.IsNullOrEmpty(ebeveyn)
                        && SaldiriZinciriMotoru.OfficeSurecleri.Contains(ebeveyn)
                        && !string.IsNullOrEmpty(cocuk)
                        && SaldiriZinciriMotoru.ScriptYorumlayicilari.Contains(cocuk))
                    {
                        return Hit(kuralId, ebeveyn + " -> " + cocuk);
                    }
                    break;
                case "AAC-02":
                    // The second call puts the process name in front of the command line, so a
                    // check that needs the executable name can still see it when the command line
                    // leaves it out.
                    if (SaldiriZinciriMotoru.ShadowCopySilmeKomutuMu(cmd)
                        || SaldiriZinciriMotoru.ShadowCopySilmeKomutuMu(cocuk + " " + cmd))
                    {
                        return Hit(kuralId, Trunc(cmd, 180));
                    }
                    break;
                case "AAC-03":
                    // Either an encoded command or a hidden download cradle is enough, but only
                    // for a process named powershell or pwsh.
                    if (PowerShellMi(cocuk) && (SaldiriZinciriMotoru.EncodedKomutMu(cmd) || GizliIndirmeBesigi(cmdLower)))
                        return Hit(kuralId, Trunc(cmd, 180));
                    break;
                case "AAC-04":
                    if (cocuk == "rundll32.exe" || cocuk == "regsvr32.exe")
                    {
                        // An empty parent counts as normal, so an unknown parent never fires on
                        // its own; a URL in the command line still fires.
                        bool normalParent = ebeveyn == "explorer.exe" || ebeveyn == "svchost.exe"
                                            || ebeveyn == "userinit.exe" || ebeveyn == "services.exe"
                                            || string.IsNullOrEmpty(ebeveyn);
                        bool uzakUrl = cmdLower.IndexOf("http://", StringComparison.Ordinal) >= 0
                                       || cmdLower.IndexOf("https://", StringComparison.Ordinal) >= 0;
                        if (!normalParent || uzakUrl)
                            return Hit(kuralId, "parent=" + (ebeveyn ?? "-") + " cmd=" + Trunc(cmd, 120));
                    }
                    break;
                case "AAC-05":
                    // Any one of a URL, -urlcache or -split is enough, and because this is a plain
                    // substring search these texts count anywhere in the line.
                    if ((cocuk == "certutil.exe" || cocuk == "certutil") &&
                        (cmdLower.IndexOf("http://", StringComparison.Ordinal) >= 0
                         || cmdLower.IndexOf("https://", StringComparison.Ordinal) >= 0
                         || cmdLower.IndexOf("-urlcache", StringComparison.Ordinal) >= 0
                         || cmdLower.IndexOf("-split", StringComparison.Ordinal) >= 0))
                        return Hit(kuralId, Trunc(cmd, 180));
                    break;
                case "AAC-06":
                    // Besides a URL, a user-writable location in either the image path or the
                    // command line triggers the rule; the evidence falls back to the image path
                    // when the command line is blank.
                    if ((cocuk == "mshta.exe" || cocuk == "mshta")
                        && (cmdLower.IndexOf("http://", StringComparison.Ordinal) >= 0
                            || cmdLower.IndexOf("https://", StringComparison.Ordinal) >= 0
                            || KullaniciYazilabilirYol(imageLower)
                            || KullaniciYazilabilirYol(cmdLower)))
                        return Hit(kuralId, Trunc(string.IsNullOrWhiteSpace(cmd) ? imagePathSafe : cmd, 180));
                    break;
                case "AAC-07":
                    // Only the image path is checked here, so an interpreter in a system folder
                    // that runs a script from TEMP does not match this rule.
                    if (!string.IsNullOrEmpty(cocuk) && SaldiriZinciriMotoru.ScriptYorumlayicilari.Contains(cocuk) && KullaniciYazilabilirYol(imageLower))
                        return Hit(kuralId, imagePathSafe);
                    break;
                case "AAC-08":
                    // The process name is not checked: any command line containing reg add plus a
                    // key part beginning with \run matches, and that test also matches longer
                    // names such as \runonce.
                    if (cmdLower.IndexOf("reg add", StringComparison.Ordinal) >= 0
                        && (cmdLower.IndexOf("\\run", StringComparison.Ordinal) >= 0
                            || cmdLower.IndexOf("\\runonce", StringComparison.Ordinal) >= 0))
                        return Hit(kuralId, Trunc(cmd, 180));
                    break;
                case "AAC-09":
                    // Two separate checks share this rule: schtasks with /create, or wmic with
                    // process call create.
                    if ((cocuk == "schtasks.exe" || cocuk == "schtasks")
                        && cmdLower.IndexOf("/create", StringComparison.Ordinal) >= 0)
                        return Hit(kuralId, Trunc(cmd, 180));
                    if ((cocuk == "wmic.exe" || cocuk == "wmic")
                        && cmdLower.IndexOf("process call create", StringComparison.Ordinal) >= 0)
                        return Hit(kuralId, Trunc(cmd, 180));
                    break;
                case "AAC-10":
                    // The spaces around create require it as a separate word inside the line, so a
                    // command line that ends in create with nothing after it does not match.
                    if ((cocuk == "sc.exe" || cocuk == "sc")
                        && cmdLower.IndexOf(" create ", StringComparison.Ordinal) >= 0)
                        return Hit(kuralId, Trunc(cmd, 180));
                    break;
            }

            // A miss leaves Kanit unset, while Hit never stores null.
            return new AnomaliEslesme { EslestiMi = false, KuralId = kuralId };
        }

        /// <summary>
        /// Expects a path that is already lowercase; it lowers the TEMP prefix before comparing,
        /// and everything else is an ordinal substring match against lowercase markers.
        /// </summary>
        public static bool KullaniciYazilabilirYol(string yolKucuk)
        {
            // Blank input is never user-writable, so an unknown image path cannot trigger AAC-06
            // or AAC-07 through the path alone.
            if (string.IsNullOrWhiteSpace(yolKucuk))
                return false;
            // A failure while reading the temp path is swallowed, and the marker list below still
            // decides.
            try
            {
                string temp = (System.IO.Path.GetTempPath() ?? string.Empty).ToLowerInvariant();
                if (!string.IsNullOrEmpty(temp) && yolKucuk.StartsWith(temp, StringComparison.Ordinal))
                    return true;
            }
            catch
            {
            }
            return yolKucuk.IndexOf("\\appdata\\", StringComparison.Ordinal) >= 0
                   || yolKucuk.IndexOf("\\temp\\", StringComparison.Ordinal) >= 0
                   || yolKucuk.IndexOf("\\downloads\\", StringComparison.Ordinal) >= 0
                   || yolKucuk.IndexOf("\\public\\", StringComparison.Ordinal) >= 0
                   || yolKucuk.IndexOf("%temp%", StringComparison.Ordinal) >= 0
                   || yolKucuk.IndexOf("%tmp%", StringComparison.Ordinal) >= 0
                   || yolKucuk.IndexOf("%appdata%", StringComparison.Ordinal) >= 0;
        }

        private static bool PowerShellMi(string cocuk)
        {
            return cocuk == "powershell.exe" || cocuk == "powershell" || cocuk == "pwsh.exe" || cocuk == "pwsh";
        }

        /// <summary>
        /// Needs two things: a hidden-window switch, then one of the download or execute keywords.
        /// Because iex is a bare substring, any word containing those three letters satisfies the
        /// second part.
        /// </summary>
        private static bool GizliIndirmeBesigi(string komutKucuk)
        {
            if (string.IsNullOrEmpty(komutKucuk))
                return false;
            if (komutKucuk.IndexOf("-w hidden", StringComparison.Ordinal) < 0
                && komutKucuk.IndexOf("-windowstyle hidden", StringComparison.Ordinal) < 0)
                return false;
            return komutKucuk.IndexOf("iex", StringComparison.Ordinal) >= 0
                   || komutKucuk.IndexOf("invoke-expression", StringComparison.Ordinal) >= 0
                   || komutKucuk.IndexOf("invoke-webrequest", StringComparison.Ordinal) >= 0
                   || komutKucuk.IndexOf("downloadstring", StringComparison.Ordinal) >= 0
                   || komutKucuk.IndexOf("downloadfile", StringComparison.Ordinal) >= 0;
        }

        private static AnomaliKural Kural(string id, string ad, string aciklama, string risk, string mitre, string kategori, string durum)
        {
            return new AnomaliKural
            {
                Id = id,
                Ad = ad,
                Aciklama = aciklama,
                Risk = risk,
                Mitre = mitre,
                Kategori = kategori,
                VarsayilanDurum = durum,
            };
        }

        /// <summary>
        /// Null evidence becomes empty, so a hit always carries a string.
        /// </summary>
        private static AnomaliEslesme Hit(string id, string kanit)
        {
            return new AnomaliEslesme { EslestiMi = true, KuralId = id, Kanit = kanit ?? string.Empty };
        }

        /// <summary>
        /// Returns the first max characters and turns null into empty. Example: a 300-character
        /// command with max 180 keeps characters 0 to 179.
        /// </summary>
        private static string Trunc(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max)
                return s ?? string.Empty;
            return s.Substring(0, max);
        }
    }
}
