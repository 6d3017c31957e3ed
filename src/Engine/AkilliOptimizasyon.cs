/*
 * Builds the list of cleanup categories, measures each one and empties it, and also reports
 * system-drive free space and formats byte counts for display. A category is driven either by a
 * target factory or by a custom action with an optional custom measure. Dosyalar walks each
 * KlasorHedefi from the factory, applying age, pattern, reparse-point and protected-path filters.
 * Olc writes Boyut, Adet and Olculdu onto the category. Temizle returns a TemizlikSonucu, and for
 * a custom action with a measure it reads the item count left there by the last Olc. Both methods
 * call the target factory again, so targets are rebuilt on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SolleTec.Engine
{
    /// Akıllı Optimizasyon kategorileri — Geçici dosyalar, geri dönüşüm kutusu,
    /// tarayıcı önbellekleri, küçük resim önbelleği, hata raporları, eski güncelleme
    /// indirmeleri, teslim önbelleği, eski günlükler ve DNS önbelleği.
    public static class AkilliOptimizasyon
    {
        /// Tek kategoride sayılacak azami dosya sayısı.
        private const int KategoriBasinaAzamiDosya = 250_000;

        /// Geri dönüşüm kutusunu sorgulama ve boşaltma.
        [DllImport ("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBinW (string pszRootPath,
                                                      ref SHQUERYRBINFO pSHQueryRBInfo);

        /// <summary>
        /// Same export as above, bound to the 64-bit layout. The overload is picked by the ref
        /// struct type, and GeriDonusumOlc chooses between the two by process bitness.
        /// </summary>
        [DllImport ("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBinW (string pszRootPath,
                                                      ref SHQUERYRBINFO64 pSHQueryRBInfo);

        /// <summary>
        /// A null root path, as GeriDonusumBosalt passes, makes the shell empty the recycle bin of
        /// every drive.
        /// </summary>
        [DllImport ("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHEmptyRecycleBinW (System.IntPtr hwnd, string pszRootPath,
                                                      uint dwFlags);

        /// <summary>
        /// Returns a success flag, which the dns category discards.
        /// </summary>
        [DllImport ("dnsapi.dll")]
        private static extern bool DnsFlushResolverCache ();

        /// Tüm kategoriler — hedefler tembel oluşturulur (tarihler çalışırken belirlenmeli).
        public static List<OptimizasyonKategorisi> KategorileriOlustur ()
        {
            // The three folder roots are resolved once when the list is built, and every target
            // lambda below reuses these strings.
            string yerel = System.Environment.GetFolderPath (System.Environment.SpecialFolder.LocalApplicationData);
            string win = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Windows);
            string ortak = System.Environment.GetFolderPath (
                System.Environment.SpecialFolder.CommonApplicationData);
            // One-day minimum age for the temp folders: files written within the last 24 hours are
            // left alone.
            TimeSpan gun = TimeSpan.FromDays (1);
            // The constructor arguments are, in order: id, name key, description key, default
            // selection, target factory, custom action and custom measure. Four categories start
            // selected: the two temp folders, browser caches and error reports. The recycle bin
            // has no targets and uses a custom action and measure. The dns category has only an
            // action, which makes its SadeceIslem true.
            return new List<OptimizasyonKategorisi>
            {
                new ("kullanici_temp", "OptKatKullaniciTemp", "OptKatKullaniciTempDesc", true,
                    () => new[]
                    {
                        new KlasorHedefi (Path.GetTempPath (), gun, "*", true)
                    }, null, null),
                new ("windows_temp", "OptKatWindowsTemp", "OptKatWindowsTempDesc", true,
                    () => new[]
                    {
                        new KlasorHedefi (Path.Combine (win, "Temp"), gun, "*", true)
                    }, null, null),
                new ("geri_donusum", "OptKatGeriDonusum", "OptKatGeriDonusumDesc", false,
                    null, GeriDonusumBosalt, GeriDonusumOlc),
                new ("tarayici", "OptKatTarayici", "OptKatTarayiciDesc", true,
                    () => TarayiciOnbellekleri (yerel), null, null),
                new ("kucuk_resim", "OptKatKucukResim", "OptKatKucukResimDesc", false,
                    () => new[]
                    {
                        new KlasorHedefi (Path.Combine (yerel, @"Microsoft\Windows\Explorer"),
                            TimeSpan.Zero, "thumbcache_*.db", false),
                        new KlasorHedefi (Path.Combine (yerel, @"Microsoft\Windows\Explorer"),
                            TimeSpan.Zero, "iconcache_*.db", false)
                    }, null, null),
                new ("hata_raporlari", "OptKatHataRaporlari", "OptKatHataRaporlariDesc", true,
                    () => new[]
                    {
                        new KlasorHedefi (Path.Combine (ortak,
                            @"Microsoft\Windows\WER\ReportArchive"), TimeSpan.Zero, "*", true),
                        new KlasorHedefi (Path.Combine (ortak,
                            @"Microsoft\Windows\WER\ReportQueue"), TimeSpan.Zero, "*", true),
                        new KlasorHedefi (Path.Combine (yerel, @"Microsoft\Windows\WER"),
                            TimeSpan.Zero, "*", true),
                        new KlasorHedefi (Path.Combine (yerel, "CrashDumps"), TimeSpan.Zero, "*", true),
                        new KlasorHedefi (Path.Combine (win, "Minidump"), TimeSpan.Zero, "*", true)
                    }, null, null),
                new ("guncelleme", "OptKatGuncelleme", "OptKatGuncellemeDesc", false,
                    () => new[]
                    {
                        // Yalnızca eski indirmeler — en az 10 gün.
                        new KlasorHedefi (Path.Combine (win,
                            @"SoftwareDistribution\Download"),
                            TimeSpan.FromDays (10), "*", true)
                    }, null, null),
                new ("teslim_onbellegi", "OptKatTeslim", "OptKatTeslimDesc", false,
                    () => new[]
                    {
                        new KlasorHedefi (Path.Combine (win,
                            @"ServiceProfiles\NetworkService\AppData\Local\Microsoft" +
                            @"\Windows\DeliveryOptimization\Cache"),
                            TimeSpan.FromDays (3), "*", true)
                    }, null, null),
                new ("eski_gunlukler", "OptKatGunluk", "OptKatGunlukDesc", false,
                    () => new[]
                    {
                        new KlasorHedefi (Path.Combine (win, @"Logs\CBS"),
                            TimeSpan.FromDays (30), "*.log", false),
                        new KlasorHedefi (Path.Combine (win, @"Logs\CBS"),
                            TimeSpan.FromDays (30), "*.cab", false),
                        new KlasorHedefi (Path.Combine (win, @"Logs\DISM"),
                            TimeSpan.FromDays (30), "*.log", false)
                    }, null, null),
                new ("dns", "OptKatDns", "OptKatDnsDesc", false,
                    null, () => _ = DnsFlushResolverCache (), null)
            };
        }

        /// Yaygın masaüstü tarayıcılarının önbellek klasörlerini (Chromium
        /// profilleri, Firefox, Opera) bulur.
        private static IEnumerable<KlasorHedefi> TarayiciOnbellekleri (string yerel)
        {
            // User-data roots that hold one subfolder per profile; each profile is filtered by
            // name below.
            string[] chromiumUstu =
            {
                Path.Combine (yerel, @"Google\Chrome\User Data"),
                Path.Combine (yerel, @"Microsoft\Edge\User Data"),
                Path.Combine (yerel, @"BraveSoftware\Brave-Browser\User Data"),
                Path.Combine (yerel, @"Vivaldi\User Data"),
                Path.Combine (yerel, @"Yandex\YandexBrowser\User Data")
            };
            foreach (string ust in chromiumUstu)
            {
                // A root that does not exist means that browser is absent and nothing is yielded
                // for it.
                if (!Directory.Exists (ust))
                    continue;
                IEnumerable<string> profiller;
                // C# forbids yield return inside a try block that has a catch clause, so the
                // listing is taken here and iterated outside. A failed listing skips the whole
                // root.
                try
                {
                    profiller = Directory.GetDirectories (ust);
                }
                catch
                {
                    continue;
                }
                foreach (string profil in profiller)
                {
                    string ad = Path.GetFileName (profil);
                    // Accepts exactly "Default" (case-sensitive) or a name starting with "Profile
                    // " in any case. For example, "Profile 2" is taken, while "System Profile" and
                    // "Guest Profile" are skipped.
                    if (ad != "Default" &&
                        !ad.StartsWith ("Profile ", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The three cache folders are yielded without an existence check, because
                    // Dosyalar drops paths that are missing. Zero age turns off the age filter,
                    // and the constructor defaults give pattern "*" with subfolders walked.
                    yield return new KlasorHedefi (Path.Combine (profil, @"Cache\Cache_Data"), TimeSpan.Zero);
                    yield return new KlasorHedefi (Path.Combine (profil, "Code Cache"), TimeSpan.Zero);
                    yield return new KlasorHedefi (Path.Combine (profil, "GPUCache"), TimeSpan.Zero);
                }
            }
            // Yielded unconditionally; if the folder is absent, Dosyalar returns nothing for it.
            yield return new KlasorHedefi (
                Path.Combine (yerel, @"Opera Software\Opera Stable\Cache"), TimeSpan.Zero);
            string firefox = Path.Combine (yerel, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists (firefox))
            {
                string[] profiller;
                try
                {
                    // Same try-outside-yield pattern. If the listing fails, an empty array is used
                    // and no profile is yielded.
                    profiller = Directory.GetDirectories (firefox);
                }
                catch
                {
                    profiller = System.Array.Empty<string> ();
                }
                // Every subfolder here counts as a profile; there is no name filter, unlike the
                // roots above.
                foreach (string profil in profiller)
                    yield return new KlasorHedefi (Path.Combine (profil, "cache2"), TimeSpan.Zero);
            }
        }

        /// Kategorinin toplam boyutunu ve dosya sayısını ölçer.
        public static void Olc (OptimizasyonKategorisi k, CancellationToken iptal)
        {
            // A custom measure takes priority over targets. The recycle bin is measured this way,
            // as total bytes and item count across drives.
            if (k.OzelOlcum != null)
            {
                (long bayt, long adet) = k.OzelOlcum ();
                k.Boyut = bayt;
                k.Adet = adet;
                k.Olculdu = true;
                return;
            }
            // Action-only categories are marked as measured with Boyut and Adet untouched, so the
            // UI leaves the "not yet measured" state.
            if (k.Hedefler == null)
            {
                k.Olculdu = true;
                return;
            }
            // Sums file lengths across every target of the category.
            long toplam = 0;
            long sayac = 0;
            foreach (KlasorHedefi h in k.Hedefler ())
            {
                foreach (FileInfo fi in Dosyalar (h, iptal))
                {
                    toplam += fi.Length;
                    // The cap is checked after a file has been added. Once the running count
                    // reaches 250,000, walking of the current target stops.
                    if (++sayac >= KategoriBasinaAzamiDosya)
                        break;
                }
            }
            // Set only after the whole walk. Each setter raises change notifications, including
            // one for BoyutMetni.
            k.Boyut = toplam;
            k.Adet = sayac;
            k.Olculdu = true;
        }

        /// Kategoriyi temizler; özel işlem varsa onu çalıştırır, yoksa hedef
        /// dosyaları siler.
        public static TemizlikSonucu Temizle (OptimizasyonKategorisi k, CancellationToken iptal)
        {
            // All counters start at zero; paths that return early give this object back unchanged.
            var r = new TemizlikSonucu ();
            if (k.OzelIslem != null)
            {
                // Freed bytes come from measuring before and after the action. For example,
                // 2,000,000,000 before and 0 after gives 2,000,000,000. Math.Max turns a negative
                // difference into 0, as when the bin grew meanwhile.
                long once = k.OzelOlcum != null ? k.OzelOlcum ().Item1 : 0;
                k.OzelIslem ();
                if (k.OzelOlcum != null)
                {
                    long sonra = k.OzelOlcum ().Item1;
                    r.BosaltilanBayt = System.Math.Max (0, once - sonra);
                    // The deleted count is the Adet left by the last Olc, so a category never
                    // measured reports 0.
                    r.SilinenDosya = k.Adet;
                }
                // Without a custom measure, as for dns, the result stays all zeros.
                return r;
            }
            if (k.Hedefler == null)
                return r;
            foreach (KlasorHedefi h in k.Hedefler ())
            {
                // ToList collects the whole file list before any file is deleted. If cancellation
                // is requested during the walk, the list is partial.
                foreach (FileInfo fi in Dosyalar (h, iptal).ToList ())
                {
                    // Cancellation returns the counts reached so far; the empty-folder sweep is
                    // skipped for this and later targets.
                    if (iptal.IsCancellationRequested)
                        return r;
                    // The length is read before deletion so it can be added to the freed total.
                    long boyut = fi.Length;
                    try
                    {
                        // Deleting a read-only file throws UnauthorizedAccessException, so the
                        // attribute is cleared first.
                        if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
                            fi.Attributes &= ~FileAttributes.ReadOnly;
                        fi.Delete ();
                        r.BosaltilanBayt += boyut;
                        r.SilinenDosya++;
                    }
                    catch
                    {
                        // Any failure, such as a file in use or access denied, counts as skipped
                        // and the loop goes on.
                        r.AtlananDosya++;
                    }
                }
                // Alt klasörlü hedeflerde boş kalan klasörleri sil.
                if (h.AltKlasorler)
                {
                    // Passing kok: true keeps the target folder itself. Pattern-only targets
                    // without subfolders never lose directories.
                    BosKlasorleriSil (h.Yol, kok: true);
                }
            }
            return r;
        }

        /// Yol altındaki boş alt klasörleri (yinelemeli) siler; kök klasörün
        /// kendisi silinmez.
        private static void BosKlasorleriSil (string yol, bool kok)
        {
            // An exception ends work at this level only; each child call has its own try.
            try
            {
                var d = new DirectoryInfo (yol);
                if (!d.Exists)
                    return;
                // Reparse points are neither entered nor deleted, so the content of a junction's
                // target is never touched.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
                    return;
                // Children are handled first (post-order). If a\b\c are all empty, c is removed,
                // then b, then a, unless a is the root.
                foreach (var sub in d.GetDirectories ())
                    BosKlasorleriSil (sub.FullName, kok: false);
                // A non-recursive delete, so only a directory that is truly empty at this moment
                // can go.
                if (!kok && !d.EnumerateFileSystemInfos ().Any ())
                    d.Delete (recursive: false);
            }
            catch { }
        }

        /// Hedefin dosyaları — bulunamayan, yeniden çözümleme noktalarından geçmez,
        /// korunan (Peldano) yolların dışında kalır, en az yaş süzgecine uyar.
        private static IEnumerable<FileInfo> Dosyalar (KlasorHedefi h, CancellationToken iptal)
        {
            // A blank or protected root yields nothing at all.
            if (string.IsNullOrWhiteSpace (h.Yol) || KorunanYol (h.Yol))
                yield break;
            if (!Directory.Exists (h.Yol))
                yield break;
            // Cutoff for the age filter. With EnAzYas of 10 days, a file last written 3 days ago
            // is newer than the cutoff and skipped, while one written 12 days ago is yielded.
            DateTime sinir = DateTime.UtcNow - h.EnAzYas;
            // An explicit stack gives a depth-first walk without recursion inside the iterator.
            var bekleyen = new Stack<DirectoryInfo> ();
            bekleyen.Push (new DirectoryInfo (h.Yol));
            while (bekleyen.Count > 0)
            {
                // Cancellation is checked once per directory, and it ends the sequence quietly.
                if (iptal.IsCancellationRequested)
                    yield break;
                DirectoryInfo dizin = bekleyen.Pop ();
                FileInfo[] dosyalar;
                DirectoryInfo[] altlar;
                try
                {
                    // A reparse-point directory, the root included, is skipped with its whole
                    // subtree.
                    if ((dizin.Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                    // The pattern filters file names only; subdirectories are listed without a
                    // filter.
                    dosyalar = dizin.GetFiles (h.Desen);
                    // Targets without subfolders scan the root directory only.
                    altlar = h.AltKlasorler ? dizin.GetDirectories ()
                        : System.Array.Empty<DirectoryInfo> ();
                }
                catch
                {
                    // A directory that can't be read is skipped, and the walk goes on with the
                    // rest of the stack.
                    continue;
                }
                foreach (FileInfo fi in dosyalar)
                {
                    if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                    // Zero age turns off the time filter, so every matching file is yielded.
                    if (h.EnAzYas > TimeSpan.Zero && fi.LastWriteTimeUtc > sinir)
                        continue;
                    // The protected check runs on each file's full path as well as on the root.
                    if (KorunanYol (fi.FullName))
                        continue;
                    yield return fi;
                }
                foreach (DirectoryInfo alt in altlar)
                {
                    // Only plain, unprotected subfolders are pushed, so a protected subtree is
                    // never entered.
                    if ((alt.Attributes & FileAttributes.ReparsePoint) == 0 &&
                        !KorunanYol (alt.FullName))
                        bekleyen.Push (alt);
                }
            }
        }

        /// Peldano kendi dosyalarına asla dokunulmaz.
        private static bool KorunanYol (string yol)
        {
            // A case-insensitive substring match anywhere in the path, so it hits the marker text
            // at any folder level or in a file name.
            return yol.IndexOf ("Peldano", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// Boş yer çubuğu için sistem sürücüsünün (serbest, toplam) anlık değeri.
        public static (long serbest, long toplam, string surucu) SistemSurucusu ()
        {
            try
            {
                // Takes the drive root of the Windows folder; for example, "C:\" is returned
                // trimmed to "C:".
                string kok = Path.GetPathRoot (
                    System.Environment.GetFolderPath (System.Environment.SpecialFolder.Windows))!;
                var s = new DriveInfo (kok);
                return (s.AvailableFreeSpace, s.TotalSize, kok.TrimEnd ('\\'));
            }
            catch
            {
                // On any failure the free-space bar gets zeros and a fixed drive label.
                return (0, 0, "C:");
            }
        }

        /// Bayt boyutu okunur biçimde.
        public static string BoyutYaz (long bayt)
        {
            string[] birimler = { "B", "KB", "MB", "GB", "TB" };
            double oran = bayt;
            int dizin = 0;
            // Divides by 1024 until the value is below 1024 or TB is reached. For example,
            // 1,572,864 goes to 1536 KB and then to 1.5 MB.
            while (oran >= 1024 && dizin < birimler.Length - 1)
            {
                oran /= 1024;
                dizin++;
            }
            // Plain bytes print as an integer, such as "500 B". Otherwise "0.#" keeps at most one
            // decimal, so 2048 gives "2 KB". The decimal separator follows the current culture.
            return dizin == 0
                ? $"{bayt} B"
                : $"{oran:0.#} {birimler[dizin]}";
        }

        /// Geri dönüşüm kutusu — tüm sürücülerin toplam boyutu ve öğe sayısı.
        private static (long bayt, long adet) GeriDonusumOlc ()
        {
            // The struct layout has to match the process bitness, or the shell rejects the size in
            // cbSize.
            if (System.Environment.Is64BitProcess)
            {
                // A null root queries all drives. A nonzero HRESULT means failure and yields (0,
                // 0).
                var bilgi64 = new SHQUERYRBINFO64 { cbSize = Marshal.SizeOf (typeof (SHQUERYRBINFO64)) };
                return SHQueryRecycleBinW (null!, ref bilgi64) != 0
                    ? (0, 0)
                    : (bilgi64.i64Size, bilgi64.i64NumItems);
            }
            // 32-bit layout. cbSize comes out as 20 here versus 24 for the 64-bit struct.
            var bilgi = new SHQUERYRBINFO { cbSize = Marshal.SizeOf (typeof (SHQUERYRBINFO)) };
            return SHQueryRecycleBinW (null!, ref bilgi) != 0
                ? (0, 0)
                : (bilgi.i64Size, bilgi.i64NumItems);
        }

        /// Geri dönüşüm kutusunun tamamını ONAYSIZ, sessizce boşaltır.
        private static void GeriDonusumBosalt ()
        {
            // SHERB_NOCONFIRMATION (1) | SHERB_NOPROGRESSUI (2) | SHERB_NOSOUND (4)
            SHEmptyRecycleBinW (System.IntPtr.Zero, null!, 1 | 2 | 4);
        }

        /// SHQUERYRBINFO — geri dönüşüm kutusu boyut ve öğe sayısı yapısı.
        [StructLayout (LayoutKind.Sequential, Pack = 4)]
        private struct SHQUERYRBINFO
        {
            public int cbSize;
            /// <summary>
            /// With Pack = 4 this field starts at offset 4, right after cbSize, giving 4 + 8 + 8 =
            /// 20 bytes.
            /// </summary>
            public long i64Size;
            public long i64NumItems;
        }

        /// SHQUERYRBINFO — 64 bit süreçteki doğal hizalı biçim.
        [StructLayout (LayoutKind.Sequential, Pack = 8)]
        private struct SHQUERYRBINFO64
        {
            public int cbSize;
            /// <summary>
            /// With Pack = 8 this field is aligned to offset 8, leaving 4 padding bytes and a total
            /// of 24 bytes.
            /// </summary>
            public long i64Size;
            public long i64NumItems;
        }
    }
}
