/*
 * Keeps timestamped backup copies of files in a private cache folder and copies the newest one
 * back on request. AyarlariUygula must run first: it sets the quota and folder, locks down the
 * folder's permissions, loads the JSON index, and starts a timer. Yedekle makes one copy per file
 * event, with a per-path throttle; change events also pass a storm check and a fresh-copy check.
 * The timer scan sends files written since their last copy through Yedekle. All collections and
 * the storm-mute deadline are shared under _kilit, and the index is rewritten after every copy or
 * restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SolleTec.Base;
using SolleTec.EdrEdx.Altyapi;
using SolleTec.Services;
using Newtonsoft.Json;

namespace SolleTec.PeldanoKatman.Cekirdek
{
    /// <summary>
    /// Peldano Katman "surumlu yedek" onbellegi: dosya olaylarinda ETKILENEN dosyanin mevcut surumunu
    /// izlenen klasorlerin DISINDA bir onbellek klasorune Hash + zaman damgali olarak kopyalar;
    /// "Geri Al" ile geri yuklenebilir. Onbellek boyutu kotayla budanir.
    /// </summary>
    public sealed class SurumluOnbellek
    {
        /// <summary>
        /// Stored inside the cache folder; it holds the serialized list of every cache record.
        /// </summary>
        private const string IndeksDosyaAdi = "onbellek_index.json";

        /// <summary>
        /// Ayni dosyaya ait son kopya bu sureden daha yeniyse, acik degisim olayinda yeni kopya alinmaz.
        /// </summary>
        private static readonly TimeSpan TazeKopyaKorumasi = TimeSpan.FromSeconds(60);

        /// <summary>Firtina esigi: pencere icinde bu kadar farkli dosya degisirse kopyalama susturulur.</summary>
        private const int FirtinaDosyaEsigi = 25;
        /// <summary>
        /// A storm counts distinct paths whose change events fall within this window; once
        /// detected, post-change copying stays muted for FirtinaSusturma.
        /// </summary>
        private static readonly TimeSpan FirtinaPenceresi = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan FirtinaSusturma = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Guards every collection below, _izlenenYollar and _firtinaSusturmaBitis; the timer
        /// thread and event callers both take it.
        /// </summary>
        private readonly object _kilit = new object();
        /// <summary>
        /// Per-path time of the last backup attempt, set before the copy runs, so a failed copy
        /// still blocks a retry of that path for YedekAraligi.
        /// </summary>
        private readonly Dictionary<string, DateTime> _sonYedekZamani = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly List<OnbellekKaydi> _kayitlar = new List<OnbellekKaydi>();
        /// <summary>
        /// Newest record per path, used by the fresh-copy and proactive checks; rebuilt on index
        /// load and repointed when pruning evicts a record.
        /// </summary>
        private readonly Dictionary<string, OnbellekKaydi> _sonKopyaKaydi = new Dictionary<string, OnbellekKaydi>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only filled for DosyaDegisti events; the proactive scan reads it to wait
        /// DegisimSakinlesme after a change.
        /// </summary>
        private readonly Dictionary<string, DateTime> _sonDegisimOlayi = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _firtinaIz = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// UTC end of the current storm mute; MinValue means no mute is active.
        /// </summary>
        private DateTime _firtinaSusturmaBitis = DateTime.MinValue;
        private string[] _izlenenYollar = Array.Empty<string>();
        /// <summary>
        /// Minimum gap between two backups of the same path, whatever the event type.
        /// </summary>
        private static readonly TimeSpan YedekAraligi = TimeSpan.FromSeconds(8);
        /// <summary>Son degisim olayindan bu sure gecmeden proaktif kopya alinmaz.</summary>
        private static readonly TimeSpan DegisimSakinlesme = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Proactive copies use this event type, which is not DosyaDegisti, so Yedekle skips the
        /// storm and fresh-copy checks for them.
        /// </summary>
        private const string ProaktifOlayTuru = "ProaktifAnlik";
        private System.Threading.Timer _proaktifZamanlayici;
        /// <summary>
        /// 0 or 1 flag set with Interlocked so a timer tick that arrives while a scan is still
        /// running returns at once.
        /// </summary>
        private int _proaktifDevam = 0;
        /// <summary>
        /// Cap on files visited per scan, counted across all watched roots together.
        /// </summary>
        private const int MaksProaktifDosya = 20000;

        private string _klasor;
        private string _indeksYolu;
        private int _kotaMB;

        public string Klasor { get { return _klasor; } }
        public int KotaMB { get { return _kotaMB; } }

        /// <summary>
        /// Can be called again: each call reloads the index and replaces the timer. The quota has a
        /// floor of 50 MB and defaults to 512 when no value is available, so a setting of 20 gives
        /// 50.
        /// </summary>
        public void AyarlariUygula(UserSettings ayarlar)
        {
            _kotaMB = Math.Max(50, ayarlar?.PeldanoKatmanOnbellekKotaMB ?? 512);
            _klasor = AppPaths.GetDataDirectoryPath("PeldanoKatmanOnbellek");
            Directory.CreateDirectory(_klasor);
            AyarlaOnbellekAcl(_klasor);
            _indeksYolu = Path.Combine(_klasor, IndeksDosyaAdi);
            YukleIndeks();
            var etkin = ayarlar?.PeldanoKatmanEtkin ?? false;
            var izlenen = ayarlar?.PeldanoKatmanIzlenenYollar ?? Array.Empty<string>();
            lock (_kilit) _izlenenYollar = izlenen;
            // The previous timer is disposed first so that only one schedule remains after
            // reconfiguring.
            _proaktifZamanlayici?.Dispose();
            _proaktifZamanlayici = null;
            if (etkin && izlenen.Length > 0)
            {
                // The interval is at least 60 s, so 45 becomes 60 and 300 stays 300; the first
                // scan starts 20 s after setup.
                var aralik = Math.Max(60, ayarlar?.PeldanoKatmanTaramaAraligiSaniye ?? 30);
                _proaktifZamanlayici = new System.Threading.Timer(_ => ProaktifAnlikGoruntu(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(aralik));
            }
        }

        /// <summary>
        /// Copies the file named in the event unless it is blank, inside the cache, missing,
        /// throttled, or, for change events, suppressed by the storm or fresh-copy rules.
        /// </summary>
        public void Yedekle(OlayKaydi kayit, string iliskiKimligi)
        {
            var hedefDosya = kayit?.Dosya?.Yol;
            if (string.IsNullOrWhiteSpace(hedefDosya)) return;
            // Files inside the cache folder are never copied, so copies and the index do not feed
            // back into the cache. The folder is matched with a trailing separator, so a sibling
            // folder whose name starts with the cache folder's name is still backed up.
            if (!string.IsNullOrWhiteSpace(_klasor) && hedefDosya.StartsWith(_klasor.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
            if (!File.Exists(hedefDosya)) return;

            var simdi = DateTime.UtcNow;
            // The event type is compared as a string against the enum member's name.
            var degisimOlayi = string.Equals(kayit.OlayTuru, OlayTuru.DosyaDegisti.ToString(), StringComparison.Ordinal);
            lock (_kilit)
            {
                // Example: events for one path at t=0 s and t=5 s keep only the first; one at t=9
                // s is copied again.
                if (_sonYedekZamani.TryGetValue(hedefDosya, out var sonZaman) && simdi - sonZaman < YedekAraligi) return;
                _sonYedekZamani[hedefDosya] = simdi;
                // Above 4096 entries, entries older than 32 s (4 × 8 s) are dropped; if more than
                // 8192 still remain, the map is cleared, which lifts the throttle for every path.
                if (_sonYedekZamani.Count > 4096)
                {
                    var esik = simdi - TimeSpan.FromTicks(YedekAraligi.Ticks * 4);
                    foreach (var anahtar in _sonYedekZamani.Where(kv => kv.Value < esik).Select(kv => kv.Key).ToList())
                        _sonYedekZamani.Remove(anahtar);
                    if (_sonYedekZamani.Count > 8192) _sonYedekZamani.Clear();
                }
                // Acik degisim olaylarinda firtina susturmasi suruyorsa ya da taze bir kopya varsa yeni kopya alinmaz;
                // boylece degisimden SONRAKI (olasi sifreli) icerik yedeklenmez.
                if (degisimOlayi && DegisimSonrasiKopyaAtlanmaliMi(hedefDosya, simdi)) return;
            }

            try
            {
                // Lazy setup from saved settings when AyarlariUygula was never called; this also
                // starts the proactive timer.
                if (string.IsNullOrWhiteSpace(_klasor))
                {
                    var varsayilan = SettingsManager.Load();
                    AyarlariUygula(varsayilan);
                }

                var kaynak = new FileInfo(hedefDosya);
                if (!kaynak.Exists) return;
                var kotaByte = _kotaMB * 1024L * 1024L;
                // Empty files and files bigger than the whole quota are skipped. With the default
                // 512 MB, the limit is 536,870,912 bytes.
                if (kaynak.Length <= 0 || kaynak.Length > kotaByte) return;

                var kimlik = Guid.NewGuid().ToString("N");
                var uzanti = Path.GetExtension(hedefDosya);
                // A fresh GUID keeps every version separate: "report.docx" becomes "<32 hex
                // digits>.docx.bak", and a file with no extension gets just ".bak".
                var kopyaAd = string.IsNullOrWhiteSpace(uzanti) ? kimlik + ".bak" : kimlik + uzanti + ".bak";
                var kopyaYol = Path.Combine(_klasor, kopyaAd);
                File.Copy(hedefDosya, kopyaYol, true);

                // The hash is read from the source file and is left empty above 50 MB.
                var kayitDto = new OnbellekKaydi
                {
                    Kimlik = kimlik,
                    DosyaYolu = hedefDosya,
                    OnbellekYolu = kopyaYol,
                    Hash = HashHesapla(hedefDosya, kaynak.Length),
                    Boyut = kaynak.Length,
                    ZamanDamgasi = simdi,
                    SonErisim = simdi,
                    OlayTuru = kayit?.OlayTuru ?? string.Empty,
                    IliskiKimligi = iliskiKimligi ?? string.Empty
                };

                // Adding the record, pruning to quota and saving happen under one lock, so the
                // saved index matches the in-memory list.
                lock (_kilit)
                {
                    _kayitlar.Add(kayitDto);
                    _sonKopyaKaydi[hedefDosya] = kayitDto;
                    TemizleKota();
                    KaydetIndeks();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the throttle time set above stays in place.
                LoggingService.LogError("Onbellek yedekleme hatasi: " + hedefDosya, nameof(SurumluOnbellek), ex);
            }
        }

        /// <summary>
        /// Acik dosya degisimi olayinda yeni kopya atlanmali mi?
        /// (1) Firtina susturmasi suruyorsa ya da FirtinaPenceresi icinde FirtinaDosyaEsigi kadar farkli dosya
        /// degistiyse (susturma baslatilir) atlanir.
        /// (2) Aksi halde son kopya TazeKopyaKorumasi'ndan yeniyse ve hala diskteyse atlanir.
        /// </summary>
        private bool DegisimSonrasiKopyaAtlanmaliMi(string yol, DateTime simdi)
        {
            // The change time is recorded even when the copy is skipped, so the proactive scan
            // still waits DegisimSakinlesme for this path.
            _sonDegisimOlayi[yol] = simdi;
            if (_sonDegisimOlayi.Count > 8192)
            {
                // Entries older than 120 s (4 × 30 s) are dropped; if still more than 8192 remain,
                // the map is cleared.
                var esik = simdi - TimeSpan.FromTicks(DegisimSakinlesme.Ticks * 4);
                foreach (var anahtar in _sonDegisimOlayi.Where(kv => kv.Value < esik).Select(kv => kv.Key).ToList())
                    _sonDegisimOlayi.Remove(anahtar);
                if (_sonDegisimOlayi.Count > 8192) _sonDegisimOlayi.Clear();
            }
            if (simdi < _firtinaSusturmaBitis) return true; // firtina susturmasi suruyor
            _firtinaIz[yol] = simdi;
            // The firtina map is pruned when its count is a multiple of 32 or reaches
            // FirtinaDosyaEsigi (25), so only paths inside the 30 s window count toward the
            // threshold.
            if ((_firtinaIz.Count & 31) == 0 || _firtinaIz.Count >= FirtinaDosyaEsigi)
            {
                var pencereEsik = simdi - FirtinaPenceresi;
                foreach (var anahtar in _firtinaIz.Where(kv => kv.Value < pencereEsik).Select(kv => kv.Key).ToList())
                    _firtinaIz.Remove(anahtar);
            }
            // Hard cap so the storm map cannot grow without bound between prunes.
            if (_firtinaIz.Count > 4096) _firtinaIz.Clear();
            // Example: the 25th distinct path changed within 30 s starts a 120 s mute, and every
            // change event is skipped until it ends. A path that changes repeatedly counts once.
            if (_firtinaIz.Count >= FirtinaDosyaEsigi)
            {
                _firtinaSusturmaBitis = simdi + FirtinaSusturma;
                LoggingService.LogWarning($"Dosya degisim firtinasi tespit edildi ({_firtinaIz.Count} farkli dosya/{FirtinaPenceresi.TotalSeconds}sn); degisim-sonrasi onbellek kopyalama {FirtinaSusturma.TotalSeconds}sn susturuldu (sifrelenmis icerik yedeklenmesin)", nameof(SurumluOnbellek));
                return true;
            }
            // Example: a copy at t=0 s and a change event at t=40 s means no new copy; at t=70 s
            // the copy goes ahead, provided the copy file still exists.
            if (_sonKopyaKaydi.TryGetValue(yol, out var son) && son != null && simdi - son.ZamanDamgasi < TazeKopyaKorumasi
                && !string.IsNullOrWhiteSpace(son.OnbellekYolu) && File.Exists(son.OnbellekYolu))
                return true;
            return false;
        }

        /// <summary>
        /// Proaktif anlik goruntu: izlenen klasorlerdeki dosyalar, son kopyadan sonra degismisse ve
        /// firtina susturmasi ya da yakin bir degisim olayi yoksa onceden onbellege kopyalanir.
        /// </summary>
        private void ProaktifAnlikGoruntu()
        {
            // Exchange returns the old flag, so 1 means another scan is active; the finally block
            // resets the flag.
            if (System.Threading.Interlocked.Exchange(ref _proaktifDevam, 1) == 1) return;
            try
            {
                string[] izlenen;
                // Only the array reference is read under the lock; AyarlariUygula swaps in a new
                // array rather than changing this one.
                lock (_kilit) izlenen = _izlenenYollar;
                if (izlenen == null || izlenen.Length == 0) return;
                var simdi = DateTime.UtcNow;
                var sayac = 0;
                // Duplicate roots are scanned once, but roots nested inside each other are each
                // walked in full.
                foreach (var kok in izlenen.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(kok) || !Directory.Exists(kok)) continue;
                    foreach (var dosya in DosyalariGetir(kok))
                    {
                        // Once the cap is exceeded the scan ends; the next tick starts again from
                        // the first root.
                        if (++sayac > MaksProaktifDosya) return;
                        // One timestamp is captured per scan and shared by every file check.
                        ProaktifDosyaKontrol(dosya, simdi);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Proaktif onbellek anlik goruntusu basarisiz", nameof(SurumluOnbellek), ex);
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _proaktifDevam, 0);
            }
        }

        /// <summary>
        /// A file with no earlier copy always goes on to Yedekle. A known file does so only when
        /// written after its last copy, no storm mute is active, and no change event came in the
        /// last 30 s. Yedekle then still applies the 8 s throttle.
        /// </summary>
        private void ProaktifDosyaKontrol(string yol, DateTime simdi)
        {
            FileInfo fi;
            // Constructing FileInfo can throw on a malformed path; such paths and vanished files
            // are skipped.
            try { fi = new FileInfo(yol); if (!fi.Exists) return; } catch { return; }
            var kotaByte = _kotaMB * 1024L * 1024L;
            if (fi.Length <= 0 || fi.Length > kotaByte) return;
            lock (_kilit)
            {
                if (_sonKopyaKaydi.TryGetValue(yol, out var son) && son != null)
                {
                    if (fi.LastWriteTimeUtc <= son.ZamanDamgasi) return; // ayni surum
                    if (simdi < _firtinaSusturmaBitis) return;
                    if (_sonDegisimOlayi.TryGetValue(yol, out var dSon) && simdi - dSon < DegisimSakinlesme) return; // yakin zamanda degisti
                }
            }
            Yedekle(new OlayKaydi { OlayTuru = ProaktifOlayTuru, Dosya = new DosyaBilgisi { Yol = yol } }, string.Empty);
        }

        /// <summary>
        /// Lazy depth-first walk using a stack instead of recursion. A directory that cannot be
        /// listed is skipped with its subtree; its files are yielded before its subfolders are
        /// pushed.
        /// </summary>
        private static IEnumerable<string> DosyalariGetir(string kok)
        {
            var yigin = new Stack<string>();
            yigin.Push(kok);
            while (yigin.Count > 0)
            {
                var dizin = yigin.Pop();
                IEnumerable<string> dosyalar = Array.Empty<string>();
                IEnumerable<string> altKlasorler = Array.Empty<string>();
                try { dosyalar = Directory.EnumerateFiles(dizin); altKlasorler = Directory.EnumerateDirectories(dizin); }
                catch { continue; }
                foreach (var d in dosyalar) yield return d;
                foreach (var a in altKlasorler) yigin.Push(a);
            }
        }

        /// <summary>
        /// Returns the number of files restored. Blank paths and case-insensitive duplicates are
        /// removed first; null input returns 0 with an empty error list.
        /// </summary>
        public int GeriYukleToplu(IEnumerable<string> dosyalar, string iliskiKimligi, out List<string> hatalar)
        {
            hatalar = new List<string>();
            if (dosyalar == null) return 0;
            var basarili = 0;
            foreach (var dosya in dosyalar.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (GeriYukle(dosya, iliskiKimligi, out var hata)) basarili++;
                else if (!string.IsNullOrWhiteSpace(hata)) hatalar.Add(hata);
            }
            return basarili;
        }

        /// <summary>
        /// Restores the newest copy of one path, overwriting the current file and creating its
        /// folder if needed. A blank path fails with an empty message, so the batch caller records
        /// no error for it.
        /// </summary>
        private bool GeriYukle(string dosyaYolu, string iliskiKimligi, out string hata)
        {
            hata = string.Empty;
            if (string.IsNullOrWhiteSpace(dosyaYolu)) return false;
            OnbellekKaydi kayit;
            lock (_kilit)
            {
                // Birden fazla kayit varsa en GUNCEL surum geri alinsin.
                kayit = _kayitlar.Where(k => string.Equals(k.DosyaYolu, dosyaYolu, StringComparison.OrdinalIgnoreCase))
                                 .OrderByDescending(k => k.ZamanDamgasi).FirstOrDefault();
            }
            // Fails when no record exists or its copy file has been removed from the cache folder.
            if (kayit == null || string.IsNullOrWhiteSpace(kayit.OnbellekYolu) || !File.Exists(kayit.OnbellekYolu))
            {
                hata = "Onbellek kaydi bulunamadi: " + dosyaYolu;
                return false;
            }
            try
            {
                var hedefKlasor = Path.GetDirectoryName(dosyaYolu);
                if (!string.IsNullOrWhiteSpace(hedefKlasor)) Directory.CreateDirectory(hedefKlasor);
                File.Copy(kayit.OnbellekYolu, dosyaYolu, true);
                lock (_kilit)
                {
                    // Refreshing SonErisim moves this record to the back of the pruning order; the
                    // index is saved so the change persists.
                    kayit.SonErisim = DateTime.UtcNow;
                    if (!string.IsNullOrWhiteSpace(iliskiKimligi)) kayit.IliskiKimligi = iliskiKimligi;
                    KaydetIndeks();
                }
                return true;
            }
            catch (Exception ex)
            {
                hata = "Geri yukleme hatasi: " + dosyaYolu + " (" + ex.Message + ")";
                LoggingService.LogError(hata, nameof(SurumluOnbellek), ex);
                return false;
            }
        }

        /// <summary>
        /// Runs under _kilit. It sums the record sizes and evicts the least recently taken or
        /// restored records first, ties going to the older copy, until the total fits. Example:
        /// quota 50 MB, records of 30, 20 and 10 MB (60 total); evicting the 30 MB one leaves 30
        /// MB.
        /// </summary>
        private void TemizleKota()
        {
            var kotaByte = _kotaMB * 1024L * 1024L;
            var toplam = _kayitlar.Sum(k => k.Boyut);
            if (toplam <= kotaByte) return;

            foreach (var kayit in _kayitlar.OrderBy(k => k.SonErisim).ThenBy(k => k.ZamanDamgasi).ToList())
            {
                try
                {
                    // A failed delete is ignored and the record is still removed from the list.
                    if (File.Exists(kayit.OnbellekYolu)) File.Delete(kayit.OnbellekYolu);
                }
                catch { }

                toplam -= kayit.Boyut;
                _kayitlar.Remove(kayit);
                // Silinen kayit ayni dosyanin son kopyasiysa, yerine ayni dosyanin kalan en yeni kaydi gecer;
                // kalan yoksa son kopya kaydi kaldirilir.
                if (!string.IsNullOrWhiteSpace(kayit.DosyaYolu)
                    && _sonKopyaKaydi.TryGetValue(kayit.DosyaYolu, out var son) && ReferenceEquals(son, kayit))
                {
                    var kalan = _kayitlar.Where(k => string.Equals(k.DosyaYolu, kayit.DosyaYolu, StringComparison.OrdinalIgnoreCase))
                                         .OrderByDescending(k => k.ZamanDamgasi).FirstOrDefault();
                    if (kalan != null) _sonKopyaKaydi[kayit.DosyaYolu] = kalan;
                    else _sonKopyaKaydi.Remove(kayit.DosyaYolu);
                }
                if (toplam <= kotaByte) break;
            }
        }

        /// <summary>
        /// Replaces the in-memory list with the index content, dropping records whose copy file is
        /// gone, then rebuilds the newest-copy map from the highest ZamanDamgasi per path.
        /// </summary>
        private void YukleIndeks()
        {
            lock (_kilit)
            {
                _kayitlar.Clear();
                if (string.IsNullOrWhiteSpace(_indeksYolu) || !File.Exists(_indeksYolu)) return;
                try
                {
                    var kayitlar = JsonConvert.DeserializeObject<List<OnbellekKaydi>>(File.ReadAllText(_indeksYolu, System.Text.Encoding.UTF8))
                        ?? new List<OnbellekKaydi>();
                    foreach (var kayit in kayitlar)
                    {
                        if (kayit != null && !string.IsNullOrWhiteSpace(kayit.OnbellekYolu) && File.Exists(kayit.OnbellekYolu))
                            _kayitlar.Add(kayit);
                    }
                    _sonKopyaKaydi.Clear();
                    foreach (var kayit in _kayitlar)
                    {
                        if (string.IsNullOrWhiteSpace(kayit.DosyaYolu)) continue;
                        if (!_sonKopyaKaydi.TryGetValue(kayit.DosyaYolu, out var mevcut) || mevcut == null || kayit.ZamanDamgasi > mevcut.ZamanDamgasi)
                            _sonKopyaKaydi[kayit.DosyaYolu] = kayit;
                    }
                }
                catch (Exception ex)
                {
                    // On a read or parse error the list stays empty and the error is logged.
                    LoggingService.LogError("Onbellek indeksi okunamadi", nameof(SurumluOnbellek), ex);
                }
            }
        }

        /// <summary>
        /// Callers hold _kilit. JSON is written to a .tmp file first, then swapped in with
        /// File.Replace, or moved when no index exists yet.
        /// </summary>
        private void KaydetIndeks()
        {
            if (string.IsNullOrWhiteSpace(_indeksYolu)) return;
            try
            {
                var json = JsonConvert.SerializeObject(_kayitlar, Formatting.Indented);
                var gecici = _indeksYolu + ".tmp";
                File.WriteAllText(gecici, json, System.Text.Encoding.UTF8);
                try { if (File.Exists(_indeksYolu)) File.Replace(gecici, _indeksYolu, null); else File.Move(gecici, _indeksYolu); }
                catch (Exception) { File.Copy(gecici, _indeksYolu, true); File.Delete(gecici); }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Onbellek indeksi kaydedilemedi", nameof(SurumluOnbellek), ex);
            }
        }

        /// <summary>
        /// Returns a lowercase hex SHA-256 of 64 characters. It returns empty for sizes of 0 or
        /// above 50 MB and on any read error. FileShare.ReadWrite lets the read proceed while other
        /// processes have the file open for writing.
        /// </summary>
        private static string HashHesapla(string yol, long boyut)
        {
            if (boyut <= 0 || boyut > 50L * 1024 * 1024) return string.Empty;
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var hash = sha.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Yedek klasorunu sadece SYSTEM, Administrators ve mevcut kullanici erişimine acan
        /// ACL uygular. Bu sayede yedekler ve surumleri diger kullanıcılar/saldirganlar tarafindan
        /// disaridan degistirilemez veya silinemez.
        /// </summary>
        private static void AyarlaOnbellekAcl(string klasor)
        {
            try
            {
                var ds = new System.Security.AccessControl.DirectorySecurity();
                ds.SetAccessRuleProtection(true, false);

                var sid_SYSTEM = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
                var sid_ADMIN = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);

                var sistemKurali = new System.Security.AccessControl.FileSystemAccessRule(
                    sid_SYSTEM,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);

                var adminKurali = new System.Security.AccessControl.FileSystemAccessRule(
                    sid_ADMIN,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);

                ds.AddAccessRule(sistemKurali);
                ds.AddAccessRule(adminKurali);

                var mevcutKullanici = System.Security.Principal.WindowsIdentity.GetCurrent()?.User;
                if (mevcutKullanici != null)
                {
                    var kullaniciKurali = new System.Security.AccessControl.FileSystemAccessRule(
                        mevcutKullanici,
                        System.Security.AccessControl.FileSystemRights.Modify,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow);
                    ds.AddAccessRule(kullaniciKurali);
                }

                Directory.SetAccessControl(klasor, ds);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning("Onbellek ACL ayarlanamadi: " + ex.Message, nameof(SurumluOnbellek));
            }
        }

        /// <summary>
        /// One record per cached copy, serialized into the index. ZamanDamgasi is the UTC time the
        /// copy was taken, SonErisim the last copy or restore time used by pruning, and Boyut the
        /// source size in bytes at copy time.
        /// </summary>
        private sealed class OnbellekKaydi
        {
            public string Kimlik { get; set; }
            public string DosyaYolu { get; set; }
            public string OnbellekYolu { get; set; }
            public string Hash { get; set; }
            public long Boyut { get; set; }
            public DateTime ZamanDamgasi { get; set; }
            public DateTime SonErisim { get; set; }
            public string OlayTuru { get; set; }
            public string IliskiKimligi { get; set; }
        }
    }
}
