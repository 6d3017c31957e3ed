namespace SolleTec.Services
{
    /// <summary>Keeps the text fields that go to the SIEM portal within a size limit.</summary>
    internal static class SiemYuklemeFiltresi
    {
        /// <summary>Trims the text and cuts it to at most max characters; null stays null.</summary>
        public static string Kirp(string s, int max)
        {
            if (s == null) return null;
            var t = s.Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }
    }
}
