/*
 * Collects security events from several sources into one bounded queue, which a single background
 * task drains. That task stores each record in OlayDeposu.Ornek and then raises OlayYayinda. The
 * sources are WMI process start and stop traces, FileSystemWatcher instances over the configured
 * folders, and a periodic rescan that compares each file's size and write time with remembered
 * values. Three timers also poll RansomIpcIstemci for network, containment and anti-tamper data.
 * Every source goes through OlayEkle, which enriches and correlates a record before queueing it
 * and decides what to drop when the queue is full. AyarlariUygula or Baslat must run before
 * watchers produce anything; Durdur tears it all down, and a later AyarlariUygula rebuilds it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using SolleTec.Localization;
using SolleTec.Base;
using SolleTec.Services;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// Shared through Ornek with a private constructor, so every caller works on the same queue,
    /// watchers, timers and remembered file state.
    /// </summary>
    public sealed class OlayToplayici : IDisposable
    {
        /// <summary>
        /// Created when the type is first used; the constructor only loads settings and starts
        /// nothing until Baslat or AyarlariUygula runs.
        /// </summary>
        public static OlayToplayici Ornek { get; } = new OlayToplayici();
        /// <summary>
        /// OlayFazlaSik drops a repeat of the same event key inside this window; for example, two
        /// Changed notifications for one file 200 ms apart give a single record.
        /// </summary>
        private static readonly TimeSpan OlayGecikmeSuresi = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Pruning removes entries in _sonOlaylar older than this. It is well above the 500 ms
        /// throttle window, so pruning never removes a key that could still suppress a repeat.
        /// </summary>
        private static readonly TimeSpan SonOlaylarBudamaYasi = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Most records that can wait for the consumer; past this, OlayEkle either evicts the
        /// oldest record to make room for a critical one or drops the new record.
        /// </summary>
        private const int KuyrukKapasite = 2000;
        /// <summary>
        /// OlayFazlaSik prunes _sonOlaylar once every 512 accepted events, counted in
        /// _budamaSayaci, so the full dictionary scan is not paid on every event.
        /// </summary>
        private const int BudamaAraligi = 512;
        private int _budamaSayaci;
        /// <summary>
        /// BaslatKuyruk and Durdur swap _kuyruk and _iptal under _kilit; a null queue means
        /// collection is stopped, and OlayEkle then ignores records without logging.
        /// </summary>
        private BlockingCollection<OlayKaydi> _kuyruk;
        private CancellationTokenSource _iptal;
        private Task _tuketiciGorev;
        private readonly object _kilit = new object();
        /// <summary>
        /// Guarded by _kilit, because watcher Error callbacks on pool threads replace entries while
        /// settings changes and Durdur rebuild or clear the list.
        /// </summary>
        private readonly List<FileSystemWatcher> _dosyaIzleyiciler = new List<FileSystemWatcher>();
        private ManagementEventWatcher _surecBasladiIzleyici;
        private ManagementEventWatcher _surecBittiIzleyici;
        /// <summary>
        /// Last accepted time per event key, such as "DosyaDegisti:" followed by the path; keys
        /// compare case-insensitively, so two spellings of one path share a throttle entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _sonOlaylar = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last known write time and size per path, shared by watcher callbacks and rescans, so a
        /// change one of them has already recorded is not reported again by the other.
        /// </summary>
        private readonly ConcurrentDictionary<string, DosyaDurumu> _dosyaDurumlari = new ConcurrentDictionary<string, DosyaDurumu>(StringComparer.OrdinalIgnoreCase);
        private Timer _periyodikTarama;
        private UserSettings _ayarlar;
        private Timer _agOlayIzleme;
        /// <summary>
        /// Unix-seconds mark sent with each network event query; it only moves forward.
        /// </summary>
        private long _agOlayiSonTs;
        /// <summary>
        /// Set to 1 while a poll runs; Interlocked.Exchange makes a timer tick that overlaps a slow
        /// poll return at once instead of sending a second request. The same holds for the other
        /// two poll flags.
        /// </summary>
        private int _agOlaySorgulamaDevam;
        private Timer _containmentIzleme;
        private int _containmentSorgulamaDevam;
        private Timer _antiTamperIzleme;
        /// <summary>
        /// Previous anti-tamper verdict, so a record is made only when it goes from no violation to
        /// violation, not on every 10-second poll.
        /// </summary>
        private bool _sonBilinenIhlalDurumu;
        private int _antiTamperSorgulamaDevam;
        /// <summary>
        /// Static counters: the total number of records dropped because the queue was full, and the
        /// time of the last warning, which rate-limits the warning log.
        /// </summary>
        private static long _dusurulenOlaySayisi;
        private static DateTime _sonDusurmeUyarisi = DateTime.MinValue;
        /// <summary>
        /// Keys of containment events already turned into records. It is guarded by
        /// _containmentKilit because ContainmentOlayiniIsle is internal and can run outside the
        /// poll timer as well as on it.
        /// </summary>
        private readonly HashSet<string> _containmentGorulen = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _containmentKilit = new object();
        /// <summary>
        /// Per-second budget for WMI command-line lookups; the current second is kept in
        /// _komutSatiriPencere and the count used so far in _komutSatiriSayac.
        /// </summary>
        private const int MaksKomutSatiriSorgusuSn = 20;
        private static long _komutSatiriPencere;
        private static int _komutSatiriSayac;

        /// <summary>
        /// Raised on the consumer task after each record is stored; handlers run one after another,
        /// so a slow handler holds up the whole queue.
        /// </summary>
        public event EventHandler<OlayKaydi> OlayYayinda;

        private OlayToplayici()
        {
            // Loads settings so that _ayarlar and its path list can be read before any start
            // method runs; nothing is started here.
            _ayarlar = SettingsManager.Load();
        }

        public void Baslat()
        {
            // Rereads settings from SettingsManager and then follows the same path as a settings
            // change.
            AyarlariUygula(SettingsManager.Load());
        }

        public void AyarlariUygula(UserSettings ayarlar)
        {
            // A null argument becomes default settings, so later reads of _ayarlar never need a
            // null check.
            _ayarlar = ayarlar ?? new UserSettings();
            OlayDeposu.Ornek.AyarlariUygula(_ayarlar);

            // When both EdrEdxEtkin and PeldanoKatmanEtkin are off, all sources and the queue are
            // torn down.
            if (!_ayarlar.EdrEdxEtkin && !_ayarlar.PeldanoKatmanEtkin)
            {
                Durdur();
                return;
            }

            // The queue starts first so the watchers started next have somewhere to put events.
            // BaslatKuyruk and BaslatSurecIzleme do nothing if they are already running, while the
            // file watchers and the four timers are disposed and recreated, picking up new paths
            // and intervals.
            BaslatKuyruk();
            BaslatSurecIzleme();
            BaslatDosyaIzleme();
            BaslatPeriyodikTarama();
            BaslatAgOlayIzleme();
            BaslatContainmentIzleme();
            BaslatAntiTamperIzleme();
        }

        public void OlayEkle(OlayKaydi kayit)
        {
            try
            {
                // Reading _kuyruk once into a local means a concurrent Durdur that nulls the field
                // cannot change the instance between the check and the add.
                var kuyruk = _kuyruk;
                // Null records, a stopped collector and a queue already marked complete are all
                // dropped without logging.
                if (kayit == null || kuyruk == null || kuyruk.IsAddingCompleted)
                {
                    return;
                }

                // Enrichment and correlation run on the producer's thread before queueing, so the
                // consumer only stores and publishes.
                SecurityEventFactory.EnrichDefaults(kayit);
                KorelasyonMotoru.Ornek.IliskiAta(kayit);

                // TryAdd without a timeout never blocks the caller, which is often a WMI or
                // watcher callback; it returns false when 2000 records are already waiting.
                if (kuyruk.TryAdd(kayit))
                {
                    return;
                }

                // For a critical record, the oldest queued record is taken out to make room. If
                // another producer fills the slot first, the second TryAdd fails and the record
                // falls through to the drop path. The evicted record is not added to
                // _dusurulenOlaySayisi.
                if (kayit.KritikMi() && kuyruk.TryTake(out OlayKaydi atilan) && kuyruk.TryAdd(kayit))
                {
                    KuyrukDolusunuBildir("Olay kuyrugu dolu; kritik olay icin en eski olay atildi"
                        + (atilan != null && atilan.KritikMi() ? " (atilan da kritikti!)" : string.Empty));
                    return;
                }

                // Counted even when the warning below is rate-limited, so the next logged warning
                // reports the running total.
                Interlocked.Increment(ref _dusurulenOlaySayisi);
                KuyrukDolusunuBildir("Olay kuyrugu dolu, yeni olay atlandi");
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, including one from enrichment or correlation, is logged and
                // loses only this record; no exception reaches the producer.
                LoggingService.LogError("Olay ekleme beklenmeyen hata", "OlayToplayici", ex);
            }
        }

        // Kuyruk doluyken olay kaybi dakikada en fazla bir kez loglanir;
        // toplam dusurulen sayisi da mesaja eklenir.
        private static void KuyrukDolusunuBildir(string mesaj)
        {
            // Example: drops at 10:00:00, 10:00:30 and 10:01:05 log only the first and the third
            // warning.
            DateTime simdi = DateTime.UtcNow;
            if (simdi - _sonDusurmeUyarisi < TimeSpan.FromMinutes(1))
            {
                return;
            }

            _sonDusurmeUyarisi = simdi;
            LoggingService.LogWarning($"{mesaj} (toplam dusurulen: {Interlocked.Read(ref _dusurulenOlaySayisi)})", "OlayToplayici");
        }

        public void GuvenlikOlayiEkle(OlayKaydi kayit)
        {
            if (kayit == null)
            {
                return;
            }

            try
            {
                // Creates the queue and consumer if none exist, so a record pushed before
                // AyarlariUygula or after Durdur is still accepted; no watcher or timer is started
                // here.
                BaslatKuyruk();
                OlayEkle(kayit);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Guvenlik olayi ekleme basarisiz", "OlayToplayici", ex);
            }
        }

        /// <summary>
        /// Runs under _kilit, so only the first call after construction or Durdur creates the
        /// queue, token source and single consumer task; later calls return at once.
        /// </summary>
        private void BaslatKuyruk()
        {
            lock (_kilit)
            {
                if (_kuyruk != null)
                {
                    return;
                }

                _kuyruk = new BlockingCollection<OlayKaydi>(KuyrukKapasite);
                _iptal = new CancellationTokenSource();
                // The token goes to both Task.Run and the consuming loop. Cancelling before the
                // task starts skips it; cancelling later ends the loop with
                // OperationCanceledException.
                _tuketiciGorev = Task.Run(() => KuyrukTuket(_iptal.Token), _iptal.Token);
            }
        }

        private void KuyrukTuket(CancellationToken iptal)
        {
            // The consumer keeps the queue instance it sees at start, so after Durdur replaces the
            // field it still works only on its own instance.
            BlockingCollection<OlayKaydi> kuyruk = _kuyruk;
            if (kuyruk == null)
            {
                return;
            }

            try
            {
                // GetConsumingEnumerable waits while the queue is empty. It ends normally once
                // CompleteAdding has been called and the queue is empty, and it throws when the
                // token is cancelled.
                foreach (OlayKaydi kayit in kuyruk.GetConsumingEnumerable(iptal))
                {
                    try
                    {
                        // Each record is stored before it is published. A failure in either step
                        // is logged and loses only this record, and the loop goes on with the next
                        // one.
                        OlayDeposu.Ornek.OlayEkle(kayit);
                        OlayYayiniGonder(kayit);
                    }
                    catch (Exception tuketimHata)
                    {
                        LoggingService.LogError("Olay yazimi basarisiz", "OlayToplayici", tuketimHata);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Kuyruk tuketici dongusu kirildi", "OlayToplayici", ex);
            }
        }

        private void OlayYayiniGonder(OlayKaydi kayit)
        {
            // Copying the delegate first keeps the invocation list fixed if subscribers are added
            // or removed while publishing.
            EventHandler<OlayKaydi> abonler = OlayYayinda;
            if (abonler == null)
            {
                return;
            }

            // Each subscriber is called on its own, so a throwing handler is logged and the
            // remaining handlers still receive the record.
            foreach (EventHandler<OlayKaydi> abone in abonler.GetInvocationList())
            {
                try
                {
                    abone(this, kayit);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Olay abonesi hatasi (diger aboneler etkilenmedi)", "OlayToplayici", ex);
                }
            }
        }

        private void BaslatSurecIzleme()
        {
            try
            {
                // If either watcher is set, process tracing is already running, so repeated
                // AyarlariUygula calls do not subscribe twice.
                if (_surecBasladiIzleyici != null || _surecBittiIzleyici != null)
                {
                    return;
                }

                // Win32_ProcessStartTrace reports each new process with ProcessID, ProcessName and
                // ParentProcessID; after Start, the handler below runs on WMI callback threads.
                string sorgu = "SELECT * FROM Win32_ProcessStartTrace";
                _surecBasladiIzleyici = new ManagementEventWatcher(new WqlEventQuery(sorgu));
                _surecBasladiIzleyici.EventArrived += (s, e) =>
                {
                    // Missing properties become pid 0 and an empty name; pid 0 makes
                    // KomutSatiriOku skip its lookup.
                    int pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"]?.Value ?? 0);
                    string ad = e.NewEvent.Properties["ProcessName"]?.Value?.ToString() ?? string.Empty;
                    object ebeveyn = e.NewEvent.Properties["ParentProcessID"]?.Value;
                    // The command line is read inside the start handler, while the process can
                    // still appear in Win32_Process. The lookup returns empty once this second's
                    // budget is used up.
                    string komutSatiri = KomutSatiriOku(pid);
                    OlayEkle(SurecOlayiOlustur(OlayTuru.SurecBasladi, pid, ad, ebeveyn, komutSatiri));
                };
                _surecBasladiIzleyici.Start();

                string bitisSorgu = "SELECT * FROM Win32_ProcessStopTrace";
                _surecBittiIzleyici = new ManagementEventWatcher(new WqlEventQuery(bitisSorgu));
                _surecBittiIzleyici.EventArrived += (s, e) =>
                {
                    int pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"]?.Value ?? 0);
                    string ad = e.NewEvent.Properties["ProcessName"]?.Value?.ToString() ?? string.Empty;
                    object ebeveyn = e.NewEvent.Properties["ParentProcessID"]?.Value;
                    // Stop events make no command-line lookup, so for shells SurecOlayiOlustur
                    // stores the process name in place of a command line.
                    OlayEkle(SurecOlayiOlustur(OlayTuru.SurecBitti, pid, ad, ebeveyn));
                };
                _surecBittiIzleyici.Start();
            }
            catch (Exception ex)
            {
                // A failed subscription is logged, and the other sources started after this still
                // start.
                LoggingService.LogError("Surec izleme baslatilamadi", "OlayToplayici", ex);
            }
        }

        private void BaslatDosyaIzleme()
        {
            // Existing watchers are disposed first, so after a settings change only the folders in
            // the new list are watched.
            lock (_kilit)
            {
                foreach (FileSystemWatcher izleyici in _dosyaIzleyiciler)
                {
                    izleyici.Dispose();
                }

                _dosyaIzleyiciler.Clear();
            }

            // Paths differing only in case become one watcher, e.g. "C:\Data" and "c:\data".
            string[] yollar = (_ayarlar.PeldanoKatmanIzlenenYollar ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (string yol in yollar)
            {
                // Blank or missing folders are skipped without logging and are only tried again on
                // the next AyarlariUygula.
                if (string.IsNullOrWhiteSpace(yol) || !Directory.Exists(yol))
                {
                    continue;
                }

                try
                {
                    FileSystemWatcher izleyici = DosyaIzleyiciOlustur(yol);
                    if (izleyici == null)
                    {
                        continue;
                    }

                    lock (_kilit)
                    {
                        _dosyaIzleyiciler.Add(izleyici);
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one path is logged, and the remaining paths still get
                    // watchers.
                    LoggingService.LogError($"Dosya izleyici baslatilamadi: {yol}", "OlayToplayici", ex);
                }
            }
        }

        private FileSystemWatcher DosyaIzleyiciOlustur(string yol)
        {
            // The 64 KB buffer holds more pending notifications before the watcher reports an
            // overflow through Error. The filter covers names, size, write time and creation time,
            // so changes to attributes or security alone raise nothing.
            var watcher = new FileSystemWatcher(yol)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024,
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.FileName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite
                    | NotifyFilters.CreationTime
            };

            watcher.Created += (s, e) => DosyaOlayiniIsle(OlayTuru.DosyaOlustu, e.FullPath);
            watcher.Changed += (s, e) => DosyaOlayiniIsle(OlayTuru.DosyaDegisti, e.FullPath);
            watcher.Deleted += (s, e) => DosyaOlayiniIsle(OlayTuru.DosyaSilindi, e.FullPath);
            // A rename keeps the old and new paths together in one record rather than a delete
            // followed by a create.
            watcher.Renamed += (s, e) => DosyaYenidenAdlandirildi(e.OldFullPath, e.FullPath);
            // The handler is given the watcher and its root, so recovery removes exactly this
            // instance and rebuilds a watcher on the same path.
            watcher.Error += (s, e) => DosyaIzleyiciHatasi(yol, watcher, e.GetException());

            return watcher;
        }

        private void DosyaIzleyiciHatasi(string yol, FileSystemWatcher kaynak, Exception hata)
        {
            try
            {
                LoggingService.LogWarning($"Dosya izleyici arabellegi tasti, izleyici yeniden kuruluyor: {yol} ({hata?.Message})", "OlayToplayici");

                lock (_kilit)
                {
                    // Only a watcher still in the list is rebuilt. A late Error after Durdur or a
                    // rebuild has removed it does nothing, which also prevents two rebuilds of one
                    // root.
                    if (!_dosyaIzleyiciler.Remove(kaynak))
                    {
                        return;
                    }
                }

                try
                {
                    // Errors while disposing the failed watcher are ignored, since it is already
                    // out of the list.
                    kaynak.EnableRaisingEvents = false;
                    kaynak.Dispose();
                }
                catch
                {
                }

                FileSystemWatcher yeni = null;
                try
                {
                    yeni = DosyaIzleyiciOlustur(yol);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError($"Dosya izleyici yeniden kurulamadi: {yol}", "OlayToplayici", ex);
                    return;
                }

                // The new watcher is added under _kilit so that a later Durdur or settings change
                // disposes it like the others.
                if (yeni != null)
                {
                    lock (_kilit)
                    {
                        _dosyaIzleyiciler.Add(yeni);
                    }
                }

                // Tasma olayindan sonra anlik durum taramasi: periyodik tarama
                // yalnizca deltayi gonderdigi icin, FSW tasmasinda kacan degisiklikler
                // bu taramayla telafi edilir.
                TaramaYap(yol);
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Dosya izleyici hata toparlamasi basarisiz: {yol}", "OlayToplayici", ex);
            }
        }

        private void BaslatPeriyodikTarama()
        {
            // Disposing the old timer first means a settings change also restarts the interval
            // count.
            _periyodikTarama?.Dispose();
            // Intervals under 10 seconds are raised to 10: a setting of 3 scans every 10 s, a
            // setting of 60 every 60 s. The first scan waits one full interval.
            int saniye = Math.Max(10, _ayarlar.PeldanoKatmanTaramaAraligiSaniye);
            _periyodikTarama = new Timer(_ => PeriyodikTarama(), null, TimeSpan.FromSeconds(saniye), TimeSpan.FromSeconds(saniye));
        }

        private void PeriyodikTarama()
        {
            // A tick that arrives after both features are turned off does nothing.
            if (!_ayarlar.EdrEdxEtkin && !_ayarlar.PeldanoKatmanEtkin)
            {
                return;
            }

            // The path list is read again on every tick from the current _ayarlar.
            string[] yollar = (_ayarlar.PeldanoKatmanIzlenenYollar ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (string yol in yollar)
            {
                if (string.IsNullOrWhiteSpace(yol) || !Directory.Exists(yol))
                {
                    continue;
                }

                try
                {
                    // Each root is scanned on its own, so an error under one path is logged
                    // without stopping the rest.
                    TaramaYap(yol);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError($"Periyodik tarama hatasi: {yol}", "OlayToplayici", ex);
                }
            }
        }

        private void TaramaYap(string kok)
        {
            HashSet<string> gorulenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string dosya in DosyalariGetir(kok))
            {
                // A path counts as seen even when its state cannot be read, so a locked file or
                // one that vanishes mid-scan is not reported as deleted below.
                gorulenler.Add(dosya);
                DosyaDurumu durum = DosyaDurumunuOku(dosya);
                if (durum == null)
                {
                    continue;
                }

                if (_dosyaDurumlari.TryGetValue(dosya, out DosyaDurumu onceki))
                {
                    // Example: remembered 10:00:00 and 4096 bytes, now 10:00:05 and 4096 bytes
                    // gives DosyaDegisti; the same time and size gives nothing.
                    if (onceki.SonYazim != durum.SonYazim || onceki.Boyut != durum.Boyut)
                    {
                        _dosyaDurumlari[dosya] = durum;
                        DosyaOlayiniIsle(OlayTuru.DosyaDegisti, dosya);
                    }
                }
                else
                {
                    // A path not yet remembered is reported as created, so the first scan of a
                    // root records every file not already added by watcher events.
                    _dosyaDurumlari[dosya] = durum;
                    DosyaOlayiniIsle(OlayTuru.DosyaOlustu, dosya);
                }
            }

            // Any remembered path under the scanned root but not enumerated this time counts as
            // deleted. The root is matched with a trailing separator, so scanning "C:\Data" does
            // not claim entries under "C:\Data2". Files that enumeration skipped because a folder
            // threw also land here as deletions.
            string kokOnek = kok.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The key list is copied to an array first, so the loop below removes a fixed set of
            // paths.
            string[] kaybolanlar = _dosyaDurumlari.Keys.Where(d => d.StartsWith(kokOnek, StringComparison.OrdinalIgnoreCase) && !gorulenler.Contains(d)).ToArray();
            foreach (string dosya in kaybolanlar)
            {
                // DosyaOlayiniIsle also removes the key for deletions; that second TryRemove finds
                // nothing.
                _dosyaDurumlari.TryRemove(dosya, out _);
                DosyaOlayiniIsle(OlayTuru.DosyaSilindi, dosya);
            }
        }

        private IEnumerable<string> DosyalariGetir(string kok)
        {
            // Depth-first walk with an explicit stack instead of recursion; files are yielded
            // lazily, so TaramaYap compares each one while the tree is still being read.
            Stack<string> yigin = new Stack<string>();
            yigin.Push(kok);

            while (yigin.Count > 0)
            {
                string klasor = yigin.Pop();
                IEnumerable<string> dosyalar = Array.Empty<string>();
                IEnumerable<string> altKlasorler = Array.Empty<string>();

                // A folder whose listing cannot be opened is skipped together with all its
                // subfolders.
                try
                {
                    dosyalar = Directory.EnumerateFiles(klasor);
                    altKlasorler = Directory.EnumerateDirectories(klasor);
                }
                catch
                {
                    continue;
                }

                foreach (string dosya in dosyalar)
                {
                    yield return dosya;
                }

                // Subfolders are pushed after the folder's files have been yielded, so the order
                // is depth-first and not sorted.
                foreach (string altKlasor in altKlasorler)
                {
                    yigin.Push(altKlasor);
                }
            }
        }

        private void BaslatAgOlayIzleme()
        {
            _agOlayIzleme?.Dispose();
            // The mark starts again at the current time, so network events from before a start or
            // restart are not fetched.
            _agOlayiSonTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The returned Task is discarded; the poll handles its own errors, and
            // _agOlaySorgulamaDevam stops polls from overlapping when one call takes longer than 5
            // seconds.
            _agOlayIzleme = new Timer(_ => _ = AgOlaylariniSorgulaAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        private async Task AgOlaylariniSorgulaAsync()
        {
            if (Interlocked.Exchange(ref _agOlaySorgulamaDevam, 1) == 1)
            {
                return;
            }

            try
            {
                IpcNetworkEventsResponse res = await RansomIpcIstemci
                    .NetworkEventsAsync(_agOlayiSonTs, 200, CancellationToken.None)
                    .ConfigureAwait(false);
                List<IpcNetworkEvent> olaylar = res?.Olaylar;
                if (olaylar == null || olaylar.Count == 0)
                {
                    return;
                }

                long enBuyuk = _agOlayiSonTs;
                // Goes through the batch from last entry to first, enqueuing each converted record
                // and keeping the largest Ts seen.
                for (int i = olaylar.Count - 1; i >= 0; i--)
                {
                    IpcNetworkEvent olay = olaylar[i];
                    if (olay == null)
                    {
                        continue;
                    }
                    if (olay.Ts > enBuyuk)
                    {
                        enBuyuk = olay.Ts;
                    }

                    OlayKaydi kayit = SecurityEventFactory.FromNetwork(olay);
                    if (kayit != null)
                    {
                        OlayEkle(kayit);
                    }
                }

                // The mark moves only after the whole batch has been enqueued; a batch with Ts 100
                // to 105 sets it to 105. An empty or failed poll leaves it unchanged, so the next
                // query starts from the same point.
                if (enBuyuk > _agOlayiSonTs)
                {
                    _agOlayiSonTs = enBuyuk;
                }
            }
            catch (Exception ex)
            {
                // Failures log only at debug level, since the poll repeats every 5 seconds.
                LoggingService.LogDebug("Ag olaylari sorgulanamadi: " + ex.Message, "OlayToplayici");
            }
            finally
            {
                Interlocked.Exchange(ref _agOlaySorgulamaDevam, 0);
            }
        }

        private void BaslatContainmentIzleme()
        {
            _containmentIzleme?.Dispose();
            // Containment is polled more often than network events: first after 800 ms, then every
            // second.
            _containmentIzleme = new Timer(_ => _ = ContainmentOlaylariniSorgulaAsync(), null, TimeSpan.FromMilliseconds(800), TimeSpan.FromMilliseconds(1000));
        }

        internal void ContainmentOlayiniIsle(IpcContainmentEvent evt)
        {
            if (evt == null)
            {
                return;
            }

            // An event's identity is its Ts, Tip, Pid and Detay together, so the same event
            // returned by several polls is recorded once.
            string id = $"{evt.Ts}|{evt.Tip}|{evt.Pid}|{evt.Detay}";
            lock (_containmentKilit)
            {
                if (!_containmentGorulen.Add(id))
                {
                    return;
                }

                // Once more than 4000 keys pile up, the set is reset to hold only the current key;
                // events seen before the reset are recorded again if a later poll returns them.
                if (_containmentGorulen.Count > 4000)
                {
                    _containmentGorulen.Clear();
                    _containmentGorulen.Add(id);
                }
            }

            // Makes sure a queue exists, since this internal method can be called before
            // collection has started.
            BaslatKuyruk();
            OlayKaydi kayit = SecurityEventFactory.FromContainment(evt);
            if (kayit != null)
            {
                OlayEkle(kayit);
            }
        }

        private async Task ContainmentOlaylariniSorgulaAsync()
        {
            if (Interlocked.Exchange(ref _containmentSorgulamaDevam, 1) == 1)
            {
                return;
            }

            try
            {
                IpcContainmentEventsResponse res = await RansomIpcIstemci
                    .ContainmentEventsAsync(80, CancellationToken.None)
                    .ConfigureAwait(false);
                List<IpcContainmentEvent> olaylar = res?.Olaylar;
                if (olaylar == null || olaylar.Count == 0)
                {
                    return;
                }

                // Processed from last to first, like network events; duplicates are filtered
                // inside ContainmentOlayiniIsle.
                for (int i = olaylar.Count - 1; i >= 0; i--)
                {
                    ContainmentOlayiniIsle(olaylar[i]);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("Containment olaylari sorgulanamadi: " + ex.Message, "OlayToplayici");
            }
            finally
            {
                Interlocked.Exchange(ref _containmentSorgulamaDevam, 0);
            }
        }

        private void BaslatAntiTamperIzleme()
        {
            _antiTamperIzleme?.Dispose();
            // Reset on each start, so a violation already present is reported by the first poll.
            _sonBilinenIhlalDurumu = false;
            _antiTamperIzleme = new Timer(_ => _ = AntiTamperDurumSorgulaAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        private async Task AntiTamperDurumSorgulaAsync()
        {
            if (Interlocked.Exchange(ref _antiTamperSorgulamaDevam, 1) == 1)
            {
                return;
            }

            try
            {
                IpcAntiTamperStatus durum = await RansomIpcIstemci
                    .AntitamperStatusAsync(CancellationToken.None)
                    .ConfigureAwait(false);

                if (durum == null)
                {
                    return;
                }

                // Either DebuggerDetected or SafeMode counts as a violation; Integrity is only
                // copied into the record.
                bool ihlalDurumu = durum.DebuggerDetected || durum.SafeMode;
                // Example: polls returning no, yes, yes, no, yes produce two records, on the
                // second and the fifth poll.
                if (ihlalDurumu && !_sonBilinenIhlalDurumu)
                {
                    OlayKaydi kayit = new OlayKaydi
                    {
                        OlayKimligi = Guid.NewGuid().ToString("N"),
                        Zaman = DateTime.UtcNow,
                        OlayTuru = OlayTuru.SistemButunlukIhlali.ToString(),
                        Onem = OnemSeviyesi.Yuksek.ToString(),
                        Taxonomy = "integrity.violation",
                        Status = "detected",
                        Risk = "critical",
                        CihazAdi = Environment.MachineName,
                        KullaniciAdi = Environment.UserName,
                        Actions = new List<string> { "safe_mode" }
                    };

                    kayit.EkAlanlar["DebuggerTespitEdildi"] = durum.DebuggerDetected ? "true" : "false";
                    kayit.EkAlanlar["GuvenliMod"] = durum.SafeMode ? "true" : "false";
                    kayit.EkAlanlar["Butunluk"] = durum.Integrity ?? "unknown";
                    kayit.EkAlanlar["Uyari"] = Localizer.Get("OlayMerkeziSystemIntegrityViolation");

                    OlayEkle(kayit);
                }

                // Updated only after a successful poll; a failed poll keeps the previous verdict.
                _sonBilinenIhlalDurumu = ihlalDurumu;
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug("AntiTamper durumu sorgulanamadi: " + ex.Message, "OlayToplayici");
            }
            finally
            {
                Interlocked.Exchange(ref _antiTamperSorgulamaDevam, 0);
            }
        }

        private DosyaDurumu DosyaDurumunuOku(string yol)
        {
            // Returns null for files that are missing or cannot be read; callers treat null as "no
            // new state" and keep what they remembered.
            try
            {
                FileInfo bilgi = new FileInfo(yol);
                if (!bilgi.Exists)
                {
                    return null;
                }

                return new DosyaDurumu
                {
                    SonYazim = bilgi.LastWriteTimeUtc,
                    Boyut = bilgi.Length
                };
            }
            catch
            {
                return null;
            }
        }

        private void DosyaOlayiniIsle(OlayTuru tur, string yol)
        {
            if (string.IsNullOrWhiteSpace(yol))
            {
                return;
            }

            // State is updated before throttling, so even a suppressed repeat keeps
            // _dosyaDurumlari current and the next rescan does not report the change again.
            if (tur == OlayTuru.DosyaSilindi)
            {
                _dosyaDurumlari.TryRemove(yol, out _);
            }
            else
            {
                // For a create or change the state is read now; if the file is already gone or
                // locked, the old state stays.
                DosyaDurumu guncelDurum = DosyaDurumunuOku(yol);
                if (guncelDurum != null)
                {
                    _dosyaDurumlari[yol] = guncelDurum;
                }
            }

            // The key joins event type and path, so a create and a change of one file within 500
            // ms give two records, but two changes give one.
            string anahtar = $"{tur}:{yol}";
            DateTime simdi = DateTime.UtcNow;
            if (OlayFazlaSik(anahtar, simdi))
            {
                return;
            }

            OlayKaydi kayit = DosyaOlayiOlustur(tur, yol);
            OlayEkle(kayit);
        }


        private void DosyaYenidenAdlandirildi(string eskiYol, string yeniYol)
        {
            // The old path's state is forgotten and, when the new file can be read, its state is
            // stored, so the next rescan reports neither a deletion of the old name nor a creation
            // of the new one.
            if (!string.IsNullOrWhiteSpace(eskiYol))
            {
                _dosyaDurumlari.TryRemove(eskiYol, out _);
            }

            DosyaDurumu yeniDurum = string.IsNullOrWhiteSpace(yeniYol) ? null : DosyaDurumunuOku(yeniYol);
            if (yeniDurum != null)
            {
                _dosyaDurumlari[yeniYol] = yeniDurum;
            }

            // The throttle key holds both paths, so renames of different files never suppress each
            // other.
            string anahtar = $"{OlayTuru.DosyaYenidenAdlandirildi}:{eskiYol}->{yeniYol}";
            DateTime simdi = DateTime.UtcNow;
            if (OlayFazlaSik(anahtar, simdi))
            {
                return;
            }

            // The record's file is the new path; the old path goes into EkAlanlar["EskiYol"].
            OlayKaydi kayit = DosyaOlayiOlustur(OlayTuru.DosyaYenidenAdlandirildi, yeniYol);
            kayit.EkAlanlar["EskiYol"] = eskiYol ?? string.Empty;
            OlayEkle(kayit);
        }

        private bool OlayFazlaSik(string anahtar, DateTime simdi)
        {
            // Example: a key is accepted at .000; a repeat at .300 returns true without refreshing
            // the time, and a repeat at .600 is accepted and becomes the new reference. A steady
            // stream every 300 ms is therefore recorded every other event.
            if (_sonOlaylar.TryGetValue(anahtar, out DateTime sonZaman) && simdi - sonZaman < OlayGecikmeSuresi)
            {
                return true;
            }

            _sonOlaylar[anahtar] = simdi;
            // Only accepted events are counted; pruning runs on the 512th, 1024th and later
            // accepted events, on the calling thread.
            if (Interlocked.Increment(ref _budamaSayaci) % BudamaAraligi == 0)
            {
                SonOlaylariBuda(simdi);
            }
            return false;
        }

        private void SonOlaylariBuda(DateTime simdi)
        {
            // A ConcurrentDictionary can be enumerated while entries are removed without throwing;
            // entries older than 5 seconds are removed.
            foreach (KeyValuePair<string, DateTime> kv in _sonOlaylar)
            {
                if (simdi - kv.Value > SonOlaylarBudamaYasi)
                {
                    _sonOlaylar.TryRemove(kv.Key, out _);
                }
            }
        }

        private OlayKaydi DosyaOlayiOlustur(OlayTuru tur, string yol)
        {
            // Deletions and renames are rated Orta, creations and changes Dusuk, and Risk is
            // derived from that rating.
            string onem = (tur == OlayTuru.DosyaSilindi || tur == OlayTuru.DosyaYenidenAdlandirildi)
                ? OnemSeviyesi.Orta.ToString()
                : OnemSeviyesi.Dusuk.ToString();

            return new OlayKaydi
            {
                OlayKimligi = Guid.NewGuid().ToString("N"),
                Zaman = DateTime.UtcNow,
                OlayTuru = tur.ToString(),
                Onem = onem,
                Taxonomy = SecurityEventTaxonomy.FromOlayTuru(tur.ToString()),
                Status = "detected",
                Risk = SecurityRiskLevel.FromOnem(onem),
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Dosya = DosyaBilgisiOlustur(yol),
                // The watched folders are the Peldano layer's, so every file event is one of its.
                EkAlanlar = { [SecurityEventFactory.KaynakAnahtari] = SecurityEventFactory.KaynakPeldanoKatman + "Dosya" }
            };
        }

        private static DosyaBilgisi DosyaBilgisiOlustur(string yol)
        {
            // A size is read only for an existing file, so for deletions or failed reads Boyut
            // stays null; Hash is always left empty.
            if (string.IsNullOrWhiteSpace(yol))
            {
                return null;
            }

            long? boyut = null;
            try
            {
                if (File.Exists(yol))
                {
                    boyut = new FileInfo(yol).Length;
                }
            }
            catch
            {
                boyut = null;
            }

            return new DosyaBilgisi
            {
                Yol = yol,
                Boyut = boyut,
                Hash = string.Empty
            };
        }

        private OlayKaydi SurecOlayiOlustur(OlayTuru tur, int pid, string ad, object ebeveynPid, string komutSatiri = null)
        {
            OlayKaydi kayit = new OlayKaydi
            {
                OlayKimligi = Guid.NewGuid().ToString("N"),
                Zaman = DateTime.UtcNow,
                OlayTuru = tur.ToString(),
                Onem = KomutKabuguMu(ad) ? OnemSeviyesi.Orta.ToString() : OnemSeviyesi.Dusuk.ToString(),
                Taxonomy = SecurityEventTaxonomy.FromOlayTuru(tur.ToString()),
                Status = "detected",
                Risk = "low",
                CihazAdi = Environment.MachineName,
                KullaniciAdi = Environment.UserName,
                Surec = new SurecBilgisi { Pid = pid, Ad = ad ?? string.Empty, EbeveynPid = ebeveynPid == null ? (int?)null : Convert.ToInt32(ebeveynPid) }
            };

            if (KomutKabuguMu(ad))
            {
                kayit.EkAlanlar["KomutKabugu"] = "true";
                // For shells with no command line, such as stop events or lookups over the budget,
                // the process name is stored instead.
                kayit.EkAlanlar["KomutSatiri"] = string.IsNullOrWhiteSpace(komutSatiri) ? (ad ?? string.Empty) : komutSatiri;
                kayit.EkAlanlar["Uyari"] = Localizer.Get("OlayMerkeziCommandShellAudited");
            }

            // Shells and these backup tools are separate name lists, so at most one of the two
            // branches applies; for the tools, the command line is stored only when one was read.
            if (ShadowAraciMi(ad) && !string.IsNullOrWhiteSpace(komutSatiri))
            {
                kayit.EkAlanlar["KomutSatiri"] = komutSatiri;
            }

            return kayit;
        }

        // Ransomware'in snapshot/yedek silmek icin cagirdigi LOLBin'ler. Ad uzantili
        // ("vssadmin.exe") ya da uzantisiz ("vssadmin") ayni sayilir.
        private static bool ShadowAraciMi(string ad)
        {
            if (string.IsNullOrWhiteSpace(ad))
            {
                return false;
            }
            // Trimming and lowercasing make " VSSADMIN.EXE " match, while a full path does not,
            // since only the bare name is compared.
            string norm = ad.Trim().ToLowerInvariant();
            return norm == "vssadmin.exe" || norm == "vssadmin"
                || norm == "wbadmin.exe" || norm == "wbadmin"
                || norm == "bcdedit.exe" || norm == "bcdedit"
                || norm == "wmic.exe" || norm == "wmic";
        }

        private static bool KomutKabuguMu(string ad)
        {
            if (string.IsNullOrWhiteSpace(ad))
            {
                return false;
            }

            // Same comparison as for the backup tools: "PowerShell.exe" matches,
            // "powershell_ise.exe" does not.
            string normalize = ad.Trim().ToLowerInvariant();
            return normalize == "cmd.exe" || normalize == "cmd" ||
                   normalize == "powershell.exe" || normalize == "powershell" ||
                   normalize == "pwsh.exe" || normalize == "pwsh";
        }

        // Her komut satiri sorgusu WMI'yi kisa sureli bloklar; saniye basina en
        // fazla MaksKomutSatiriSorgusuSn sorguya izin verilir, fazlasi bos doner.
        private static bool KomutSatiriSorguIzni()
        {
            // The window is the whole-second count of the current UTC ticks; with a budget of 20,
            // the 21st lookup in the same second gets false until the second changes.
            long pencere = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
            if (Interlocked.Read(ref _komutSatiriPencere) != pencere)
            {
                Interlocked.Exchange(ref _komutSatiriPencere, pencere);
                Interlocked.Exchange(ref _komutSatiriSayac, 0);
            }
            return Interlocked.Increment(ref _komutSatiriSayac) <= MaksKomutSatiriSorgusuSn;
        }

        internal static string KomutSatiriOku(int pid)
        {
            // Pid 0, which comes from a missing property, and negative values skip WMI entirely.
            if (pid <= 0)
            {
                return string.Empty;
            }
            if (!KomutSatiriSorguIzni())
            {
                return string.Empty;
            }

            try
            {
                // The pid is an int, so the text joined into the WQL query is only digits and an
                // optional sign.
                using (var arama = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid))
                using (var sonuc = arama.Get())
                {
                    foreach (ManagementObject o in sonuc)
                    {
                        // Returns the first row; Convert.ToString turns a null CommandLine into an
                        // empty string.
                        return Convert.ToString(o["CommandLine"]) ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            // Also reached when the process has already exited and the query returns no rows.
            return string.Empty;
        }

        public void Durdur()
        {
            BlockingCollection<OlayKaydi> kuyruk;
            CancellationTokenSource iptal;

            lock (_kilit)
            {
                // Watchers are switched off before disposal, so no new callbacks start during
                // teardown.
                foreach (FileSystemWatcher izleyici in _dosyaIzleyiciler)
                {
                    izleyici.EnableRaisingEvents = false;
                    izleyici.Dispose();
                }

                _dosyaIzleyiciler.Clear();
            }

            try
            {
                // Each WMI watcher is stopped and then disposed; if one throws, the finally still
                // clears both fields, so a later BaslatSurecIzleme builds fresh watchers.
                _surecBasladiIzleyici?.Stop();
                _surecBasladiIzleyici?.Dispose();
                _surecBittiIzleyici?.Stop();
                _surecBittiIzleyici?.Dispose();
            }
            catch
            {
            }
            finally
            {
                _surecBasladiIzleyici = null;
                _surecBittiIzleyici = null;
            }

            _periyodikTarama?.Dispose();
            _periyodikTarama = null;
            _agOlayIzleme?.Dispose();
            _agOlayIzleme = null;
            _containmentIzleme?.Dispose();
            _containmentIzleme = null;
            _antiTamperIzleme?.Dispose();
            _antiTamperIzleme = null;

            lock (_kilit)
            {
                // Queue and token source are detached under _kilit, so OlayEkle calls that come
                // later see null and return, and a later BaslatKuyruk builds a new pair.
                kuyruk = _kuyruk;
                iptal = _iptal;
                _kuyruk = null;
                _iptal = null;
            }

            if (kuyruk != null)
            {
                try
                {
                    // Marks the detached queue complete, so an OlayEkle still holding a reference
                    // sees IsAddingCompleted or an InvalidOperationException and drops its record.
                    kuyruk.CompleteAdding();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            try
            {
                iptal?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
            }

            // Tuketici gorevi iptalden sonra kendi cikar; gorevi beklemek UI
            // thread'ini kilitleyebildigi icin Dispose bloklamaz.
            iptal?.Dispose();
        }

        public void Dispose()
        {
            // Same as Durdur; because the instance is the shared Ornek, a later AyarlariUygula can
            // start it again after disposal.
            Durdur();
        }

        /// <summary>
        /// The snapshot TaramaYap compares: a file counts as changed when either value differs from
        /// the remembered one.
        /// </summary>
        private sealed class DosyaDurumu
        {
            public DateTime SonYazim { get; set; }

            public long Boyut { get; set; }
        }
    }
}
