using System;
using System.IO;

namespace SolleTec.Base
{
    /// <summary>Full paths of Windows tools, so a same-named program elsewhere on PATH never runs.</summary>
    public static class SistemAraci
    {
        /// <summary>
        /// "netsh" gives %windir%\System32\netsh.exe; a tool that is not in System32 (explorer.exe)
        /// is taken from the Windows folder.
        /// </summary>
        public static string Yol(string arac)
        {
            string ad = Path.HasExtension(arac) ? arac : arac + ".exe";
            string yol = Path.Combine(Environment.SystemDirectory, ad);
            return File.Exists(yol) ? yol : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), ad);
        }
    }
}
