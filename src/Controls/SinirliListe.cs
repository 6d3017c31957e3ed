/*
 * Keeps a list capped at a set length, with the newest item first.
 */
namespace SolleTec.Controls
{
    using System.Collections.Generic;
    internal static class SinirliListe
    {
        // Sonsuz büyüyen listeyi engelle - yalnızca son sonuçlar bellekte tutulur.
        internal const int MaksSonucSatiri = 500;

        /// <summary>
        /// For example, with maks 3, adding d to [a,b,c] gives [d,a,b]. A maks below 1 is treated
        /// as 1.
        /// </summary>
        internal static void BastanEkle<T>(IList<T> liste, T oge, int maks)
        {
            if (liste == null) return;
            liste.Insert(0, oge);
            if (maks < 1) maks = 1;
            while (liste.Count > maks) liste.RemoveAt(liste.Count - 1);
        }
    }
}
