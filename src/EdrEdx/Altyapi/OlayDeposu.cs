/*
 * Keeps security event records as one JSON object per line in a single append-only file that
 * several processes can write to. OlayEkle serializes a record and takes a machine-wide named
 * mutex plus an in-process lock. It then appends the record after any critical lines that earlier
 * missed the lock, and on every 200th append it checks whether the file must be trimmed to its
 * newest lines. All read methods go through TumKayitlariGetir, which keeps an in-memory list and,
 * when the file has only grown, parses just the bytes appended since the last read. AyarlariUygula
 * picks the folder and drops that cache when the folder changes, and trimming resets the read
 * offsets so the next read starts from the beginning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using SolleTec.Base;
using Newtonsoft.Json;

namespace SolleTec.EdrEdx.Altyapi
{
    /// <summary>
    /// One shared instance through Ornek; the private constructor loads saved settings, and
    /// AyarlariUygula can apply new ones later.
    /// </summary>
    public sealed class OlayDeposu
    {
        /// <summary>
        /// Created when the type is initialized, so the constructor's settings load and folder
        /// creation happen at that point.
        /// </summary>
        public static OlayDeposu Ornek { get; } = new OlayDeposu();

        private const string DosyaAdi = "olaylar.jsonl";
        /// <summary>
        /// Orders appends, flushing of the pending-critical queue and trimming among threads of
        /// this process; the mutex does the same across processes.
        /// </summary>
        private readonly object _kilit = new object();
        /// <summary>
        /// First wait for the cross-process mutex; critical records then wait another
        /// KritikYazmaKilitZamani, up to 30 seconds in all.
        /// </summary>
        private static readonly TimeSpan YazmaKilitZamani = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Static and incremented atomically, so the trim check runs on every 200th successful
        /// append in this process.
        /// </summary>
        private static int _yazmaSayaci;

        /// <summary>
        /// Both are set together under _onbellekKilidi by AyarlariUygula; _depoDosyasi is the
        /// folder plus DosyaAdi.
        /// </summary>
        private string _depoKlasoru;
        private string _depoDosyasi;
        // Filtreleme/dışa-aktarma her seferinde diskten okumasın diye kayıtlar önbellekte.
        // İzlenen bilgiler: dosya boyutu + son değiştirme zamanı. İkisi de aynıysa cache
        // değiştirilmemiş sayılır ve aynı liste referansı döndürülür (pahalı kopya yok).
        // Dosya büyüdüyse yalnızca son önbellekten sonraki bayt aralığı okunup ekleniyor
        // (O(yazılan satırlar)); küçüldüyse/silindiyse baştan okunuyor.
        private List<OlayKaydi> _onbellek;
        /// <summary>
        /// Last-write time of the file when the cache was last brought up to date; a cache hit
        /// needs this and _onbellekBoyutu both unchanged.
        /// </summary>
        private DateTime _onbellekDamgasi;
        /// <summary>
        /// Counted from the start of the file and always just past the last '\n' read, so it can be
        /// smaller than _onbellekBoyutu when the file ended mid-line; 0 disables the incremental
        /// read.
        /// </summary>
        private long _onbellekKonum;     // dosyada en son hangi byta kadar okuduysak
        /// <summary>
        /// Upper bound on cached records; the oldest are removed first, so reads cover at most the
        /// newest 50000 parsed lines.
        /// </summary>
        private const int MaksBellekKayit = 50000;
        /// <summary>
        /// Guards the cache fields and the folder/file path pair.
        /// </summary>
        private readonly object _onbellekKilidi = new object();
        /// <summary>
        /// File length seen at the last cache refresh; -1 never equals a real length, so it forces
        /// the next read past the cache-hit check.
        /// </summary>
        private long _onbellekBoyutu = -1;
        /// <summary>
        /// Serialized lines of critical records whose append could not get the mutex; they are
        /// written ahead of the next successful append, under _kilit.
        /// </summary>
        private readonly Queue<string> _bekleyenKritikler = new Queue<string>();
        private static readonly TimeSpan KritikYazmaKilitZamani = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Static, so the once-a-minute throttle on drop warnings applies per process.
        /// </summary>
        private static DateTime _sonDusurmeUyarisi = DateTime.MinValue;
        /// <summary>
        /// Queue cap; when it is full, the oldest pending line is discarded to make room.
        /// </summary>
        private const int MaksBekleyenKritik = 500;
        /// <summary>
        /// Counts every lock failure, queued critical ones included, and is shown in the warning
        /// text.
        /// </summary>
        private static long _dusurulenOlaySayisi;
        /// <summary>
        /// Null properties are left out of each line; on reading they stay null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonAyarlar = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        // Dosya boyut durağı: eşik aşılınca baştaki satırlar atılır, son kısım kalır.
        private const long MaxDosyaBoyutuBayt = 30 * 1024 * 1024;
        /// <summary>
        /// Number of newest non-blank lines kept once the file passes 30 * 1024 * 1024 = 31,457,280
        /// bytes.
        /// </summary>
        private const int KorunacakSonSatirSayisi = 20000;
        /// <summary>
        /// Appends between size checks; OlaylariGetir also uses it as the default page size, 200 in
        /// both cases.
        /// </summary>
        private const int BoyutKontrolAraligi = 200;

        /// <summary>
        /// Reads saved settings once; folder creation failures are handled inside AyarlariUygula.
        /// </summary>
        private OlayDeposu()
        {
            AyarlariUygula(SettingsManager.Load());
        }

        public string DepoKlasoru => _depoKlasoru;

        /// <summary>
        /// Chooses the folder in three steps: the configured path, else the app data folder
        /// "OlayDeposu", else a folder under the temp path. Each of the first two is accepted only
        /// if creating it succeeds, and the temp one is used even if creating it fails.
        /// </summary>
        public void AyarlariUygula(UserSettings ayarlar)
        {
            // Null settings or a blank path both fall through to the default data folder.
            string istenen = ayarlar?.EdrEdxOlayDeposuYolu;
            if (string.IsNullOrWhiteSpace(istenen))
            {
                istenen = AppPaths.GetDataDirectoryPath("OlayDeposu");
            }

            try
            {
                Directory.CreateDirectory(istenen);
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Olay deposu klasoru olusturulamadi", "OlayDeposu", ex);
                istenen = AppPaths.GetDataDirectoryPath("OlayDeposu");
                try
                {
                    Directory.CreateDirectory(istenen);
                }
                catch (Exception ex2)
                {
                    Services.LoggingService.LogError("Olay deposu yedek klasoru de olusturulamadi", "OlayDeposu", ex2);
                    // Last resort; a failure here is swallowed and this path is used regardless.
                    istenen = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Peldano", "OlayDeposu");
                    try { Directory.CreateDirectory(istenen); } catch { }
                }
            }

            // The path change and the cache reset happen under the cache lock, so a concurrent
            // TumKayitlariGetir never pairs the new file with the old cache.
            lock (_onbellekKilidi)
            {
                // Compared case-insensitively, so re-applying the same path with different casing
                // keeps the cache; on the first call _depoKlasoru is null and the reset runs.
                if (!string.Equals(_depoKlasoru, istenen, StringComparison.OrdinalIgnoreCase))
                {
                    // Another folder: the records cached from the old file must not answer for it.
                    _onbellek = null;
                    _onbellekKonum = 0;
                    _onbellekBoyutu = -1;
                }

                _depoKlasoru = istenen;
                _depoDosyasi = System.IO.Path.Combine(_depoKlasoru, DosyaAdi);
            }
        }

        /// <summary>
        /// Tüm süreçler arasında paylaşılan mutex. Uygulamanın ayrı süreçleri aynı
        /// jsonl'e append ederken lock _kilit yalnızca tek süreç içinde etkili olduğu için
        /// yazımlar bu mutex ile serileştirilir.
        /// </summary>
        private static readonly Mutex YazmaMutex = MutexOlustur();

        // Global\ onekli mutex, kimligi dogrulanmis kullanicilara Modify + Synchronize
        // hakki veren acik bir ACL ile olusturulur; basarisizsa Local\ mutex'e dusulur.
        private static Mutex MutexOlustur()
        {
            try
            {
                // The Global\ name makes the mutex visible across sessions, and the access rule
                // lets processes under other authenticated accounts open and wait on the same
                // mutex.
                var sesAyarlari = new MutexSecurity();
                sesAyarlari.AddAccessRule(new MutexAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                    MutexRights.Modify | MutexRights.Synchronize,
                    AccessControlType.Allow));

                // initiallyOwned is false, so creating it takes no ownership; the created-new flag
                // is discarded because an existing mutex is used the same way.
                return new Mutex(false, @"Global\PeldanoOlayDeposu", out var _, sesAyarlari);
            }
            catch (Exception ex)
            {
                try { Services.LoggingService.LogWarning(
                    "Global olay deposu mutex'i acilamadi, Local'e dusuldu: " + ex.Message, "OlayDeposu"); }
                catch { }
                // Fallback order: a session-local named mutex, then an unnamed one that only
                // orders writers inside this process.
                try { return new Mutex(false, @"Local\PeldanoOlayDeposu"); }
                catch { return new Mutex(false); }
            }
        }

        /// <summary>
        /// Returns without writing for a null record. Otherwise the line is appended, unless the
        /// mutex can't be had; in that case KilitAlinamadi keeps critical lines for the next append
        /// and drops the rest. Errors while writing are logged, not thrown.
        /// </summary>
        public void OlayEkle(OlayKaydi kayit)
        {
            if (kayit == null) return;
            // Defaults are filled in before serializing and before KritikMi, so both see the
            // enriched record.
            SecurityEventFactory.EnrichDefaults(kayit);

            // Serialized before taking the mutex so the lock is held only for file I/O;
            // Formatting.None keeps the record on one line, which the line-based reader needs.
            var satir = JsonConvert.SerializeObject(kayit, Formatting.None, JsonAyarlar);
            var kritik = kayit.KritikMi();
            // Paylaşılan mutex ile tüm süreçlerin aynı jsonl'e yazması serileştirilir.
            // Kilit zaman aşımında kritik olaylar için daha uzun beklenir; yine alınamazsa
            // kritik olay bekleme kuyruğuna alınır, diğerleri düşürülür.
            bool alindi = false;
            try
            {
                try
                {
                    alindi = YazmaMutex.WaitOne(YazmaKilitZamani);
                }
                catch (AbandonedMutexException)
                {
                    alindi = true; // paylasilan mutex onceki sahip cokurken alindi; guvenle devam
                }
                // Example: a high-risk record that got no mutex in 10 s waits up to 20 s more,
                // while a normal record gives up after 10 s.
                if (!alindi && kritik)
                {
                    try { alindi = YazmaMutex.WaitOne(KritikYazmaKilitZamani); }
                    catch (AbandonedMutexException) { alindi = true; }
                }
                if (!alindi)
                {
                    // Diğer süreç kilidi bırakmadı. Sessiz kalma — log'la.
                    KilitAlinamadi(kritik, satir);
                    return;
                }
                // Inside the mutex, _kilit also orders this process's threads and protects
                // _bekleyenKritikler, which KilitAlinamadi fills under the same lock.
                lock (_kilit)
                {
                    // FileMode.Append creates the file if it is missing; FileShare.ReadWrite lets
                    // AralikOku read while this stream is open.
                    using (var fs = new FileStream(_depoDosyasi, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var yazici = new StreamWriter(fs))
                    {
                        // Pending lines go first, so they land in the file before the record that
                        // finally got the lock.
                        while (_bekleyenKritikler.Count > 0)
                        {
                            // Peek then Dequeue: a line leaves the queue only after its WriteLine
                            // call returned without throwing.
                            yazici.WriteLine(_bekleyenKritikler.Peek());
                            _bekleyenKritikler.Dequeue();
                        }
                        yazici.WriteLine(satir);
                    }

                    // Her 200 yazımda bir dosya boyutu kontrol edilir
                    if (Interlocked.Increment(ref _yazmaSayaci) % BoyutKontrolAraligi == 0)
                        KirpDosyayiGerekirse();
                }
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Olay deposu yazimi basarisiz", "OlayDeposu", ex);
            }
            finally
            {
                // Released only when acquired; ReleaseMutex on a thread that doesn't own it raises
                // ApplicationException, which is ignored here.
                if (alindi)
                    try { YazmaMutex.ReleaseMutex(); }
                    catch (ApplicationException) { /* sahip degilsek etkisiz */ }
            }
        }

        /// <summary>
        /// Runs without the mutex, so nothing is written here; critical lines are only queued in
        /// memory, and non-critical ones are gone.
        /// </summary>
        private void KilitAlinamadi(bool kritik, string satir)
        {
            // Incremented for every failure, whether the line is queued or dropped.
            long toplam = Interlocked.Increment(ref _dusurulenOlaySayisi);
            if (kritik)
            {
                lock (_kilit)
                {
                    // Example: with 500 lines pending, one is dequeued and the new one added,
                    // keeping the count at 500.
                    while (_bekleyenKritikler.Count >= MaksBekleyenKritik)
                    {
                        _bekleyenKritikler.Dequeue();
                    }
                    _bekleyenKritikler.Enqueue(satir);
                }
            }

            DateTime simdi = DateTime.UtcNow;
            // At most one warning per minute per process; failures in between are still counted
            // and appear in the next warning's total.
            if (simdi - _sonDusurmeUyarisi < TimeSpan.FromMinutes(1))
            {
                return;
            }

            _sonDusurmeUyarisi = simdi;
            Services.LoggingService.LogWarning(
                kritik
                    ? $"Olay deposu yazma kilidi alinmadi; kritik olay bekleme kuyruguna alindi (toplam dusurme: {toplam})"
                    : $"Olay deposu yazma kilidi alinmadi; olay dusuruldu (toplam dusurme: {toplam})",
                "OlayDeposu");
        }

        /// <summary>
        /// Called from OlayEkle while the mutex and _kilit are still held, so no other writer
        /// appends during the rewrite. Files of 30 MB or less are left alone, and any exception is
        /// logged, leaving the trim unfinished.
        /// </summary>
        private void KirpDosyayiGerekirse()
        {
            try
            {
                var bilgi = new FileInfo(_depoDosyasi);
                if (!bilgi.Exists || bilgi.Length <= MaxDosyaBoyutuBayt)
                    return;

                // Eşik aşıldı: yalnızca son N satır bellekte tutulur
                var kuyruk = new Queue<string>(KorunacakSonSatirSayisi + 1);
                // Streams the file line by line through a sliding window: when the queue reaches
                // 20001 lines the oldest is dropped, so memory stays at 20000 lines whatever the
                // file size.
                foreach (var satir in File.ReadLines(_depoDosyasi))
                {
                    if (string.IsNullOrWhiteSpace(satir)) continue;
                    kuyruk.Enqueue(satir);
                    if (kuyruk.Count > KorunacakSonSatirSayisi)
                        kuyruk.Dequeue();
                }

                // The trimmed copy is written completely to a side file before the store file is
                // touched.
                var tempYol = _depoDosyasi + ".tmp";
                using (var fs = new FileStream(tempYol, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var yazici = new StreamWriter(fs))
                {
                    foreach (var satir in kuyruk)
                        yazici.WriteLine(satir);
                }

                // File.Replace needs an existing target; File.Move covers a store file that is no
                // longer there.
                if (File.Exists(_depoDosyasi))
                    File.Replace(tempYol, _depoDosyasi, null);
                else
                    File.Move(tempYol, _depoDosyasi);

                // Önbellek dosyayla artık uyuşmuyor — sonraki okuma baştan alır.
                lock (_onbellekKilidi)
                {
                    // _onbellek itself is kept, but offset 0 skips the incremental branch and -1
                    // misses the cache-hit check, so the next TumKayitlariGetir does a full read.
                    _onbellekKonum = 0;
                    _onbellekBoyutu = -1;
                }

                // bilgi.Length is the size before trimming, in whole MB by integer division:
                // 31,500,000 bytes gives 30.
                Services.LoggingService.LogInfo(
                    $"Olay deposu kirpildi: {bilgi.Length/1048576}MB -> son {kuyruk.Count} olay tutuldu",
                    "OlayDeposu");
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Olay deposu kirpma basarisiz", "OlayDeposu", ex);
            }
        }

        /// <summary>
        /// Page number and size are clamped to at least 1, and the size defaults to 200; with no
        /// file yet, the page comes back empty with Toplam 0.
        /// </summary>
        public OlaySayfasi OlaylariGetir(OlayFiltre filtre)
        {
            var sayfa = new OlaySayfasi
            {
                Sayfa = Math.Max(1, filtre?.Sayfa ?? 1),
                SayfaBoyutu = Math.Max(1, filtre?.SayfaBoyutu ?? BoyutKontrolAraligi)
            };

            if (!File.Exists(_depoDosyasi))
            {
                return sayfa;
            }

            var sonuc = Filtrele(filtre);
            sayfa.Toplam = sonuc.Toplam;
            sayfa.Kayitlar = sonuc.Kayitlar;
            return sayfa;
        }

        /// <summary>
        /// A blank id returns an empty list, not all records; otherwise page 1 with an int.MaxValue
        /// size skips nothing and returns every match, newest first.
        /// </summary>
        public List<OlayKaydi> IliskiyeGoreGetir(string iliskiKimligi)
        {
            if (string.IsNullOrWhiteSpace(iliskiKimligi))
            {
                return new List<OlayKaydi>();
            }

            var filtre = new OlayFiltre
            {
                IliskiKimligi = iliskiKimligi,
                Sayfa = 1,
                SayfaBoyutu = int.MaxValue
            };

            var sonuc = Filtrele(filtre);
            return sonuc.Kayitlar;
        }

        /// <summary>
        /// Process etkinlik zaman çizelgesi için bir PID'e ait son olayları döndürür.
        /// PID'ler yeniden kullanıldığından yalnızca verilen pencere içindeki olaylar tutulur.
        /// </summary>
        public List<OlayKaydi> PidGoreGetir(int pid, TimeSpan pencere)
        {
            // Results follow cache (file) order, not time order; a pid of zero or less returns an
            // empty list.
            var sonuc = new List<OlayKaydi>();
            if (pid <= 0) return sonuc;
            // The threshold comes from UTC now, so Zaman is compared as UTC; a 5-minute window
            // keeps records no older than now minus 5 minutes.
            var esik = DateTime.UtcNow - pencere;
            foreach (var olay in TumKayitlariGetir())
            {
                if (olay?.Surec == null) continue;
                if (olay.Surec.Pid != pid) continue;
                if (olay.Zaman < esik) continue;
                sonuc.Add(olay);
            }
            return sonuc;
        }

        /// <summary>
        /// iliskiKimligi belirtilmişse o ilişkiye, boşsa tüm alanda geçerli olan DosyaOlustu
        /// kayıtlarını döndürür.
        /// </summary>
        public List<OlayKaydi> DosyaOlusturmaGetir(string iliskiKimligi, DateTime sinceUtc)
        {
            // A blank iliskiKimligi means no correlation filter; records match by legacy OlayTuru
            // "DosyaOlustu" or taxonomy "file.created", both case-insensitive, and come back in
            // file order.
            var sonuc = new List<OlayKaydi>();
            foreach (var olay in TumKayitlariGetir())
            {
                if (olay == null) continue;
                if (olay.Zaman < sinceUtc) continue;
                if (!string.IsNullOrWhiteSpace(iliskiKimligi) &&
                    !string.Equals(olay.IliskiKimligi, iliskiKimligi, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string tur = olay.OlayTuru ?? string.Empty;
                string taxonomy = olay.Taxonomy ?? string.Empty;
                if (string.Equals(tur, "DosyaOlustu", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(taxonomy, "file.created", StringComparison.OrdinalIgnoreCase))
                {
                    sonuc.Add(olay);
                }
            }

            return sonuc;
        }


        /// <summary>
        /// "Today" starts at midnight UTC. One record can raise several counters: a quarantined
        /// record counts as blocked and as quarantined, and also as critical if its risk is high or
        /// critical.
        /// </summary>
        public OlayOzetIstatistik BugunkuOzet()
        {
            var bugun = DateTime.UtcNow.Date;
            var istatistik = new OlayOzetIstatistik();

            foreach (var kayit in TumKayitlariGetir())
            {
                if (kayit == null || kayit.Zaman < bugun) continue;
                istatistik.BugunToplam++;

                // Status comes from the Status field, else from a "status" key in EkAlanlar; risk
                // comes from Risk, else from Onem. Filtrele uses the same fallbacks.
                string status = SecurityEventStatus.Normalize(
                    !string.IsNullOrWhiteSpace(kayit.Status) ? kayit.Status :
                    (kayit.EkAlanlar != null && kayit.EkAlanlar.TryGetValue("status", out var s) ? s : null));
                string risk = SecurityRiskLevel.Normalize(
                    !string.IsNullOrWhiteSpace(kayit.Risk) ? kayit.Risk : SecurityRiskLevel.FromOnem(kayit.Onem));

                if (status == "blocked" || status == "isolated" || status == "quarantined")
                {
                    istatistik.BugunEngellenen++;
                }
                if (status == "quarantined" ||
                    string.Equals(kayit.Taxonomy, "file.quarantined", StringComparison.OrdinalIgnoreCase))
                {
                    istatistik.BugunKarantina++;
                }
                if (risk == "critical" || risk == "high")
                {
                    istatistik.BugunKritik++;
                }
                // Only records still "detected" with high or critical risk count as active
                // threats; blocked or quarantined ones don't.
                if (status == "detected")
                {
                    if (risk == "critical" || risk == "high")
                    {
                        istatistik.AktifTehdit++;
                    }
                }
            }

            // True whenever no active threats were counted, including a day with no records.
            istatistik.GuvenliGorunuyor = istatistik.AktifTehdit == 0;
            return istatistik;
        }

        /// <summary>
        /// Son okunan byta kadar önbellek varsa değerlendirilir:
        ///  - Dosya boyutu AYNI ise (ve değiştirme damgası da aynı) sonuç YENİ liste DEĞİL,
        ///    cache referansıdır — filtreleyen çağrı zaten Filtrele() içinde yeni liste yaratır.
        ///  - Dosya büyüdüyse sadece bayt aralığı (son konum → yeni uzunluk) okunup yeni
        ///    kayıtlar cache'e eklenir.
        ///  - Dosya küçüldü/silindiyse ya da cache null ise baştan okunup cache yenilenir.
        /// </summary>
        private List<OlayKaydi> TumKayitlariGetir()
        {
            // Returns the cached list itself, and the same instance goes to other callers, so
            // callers should not modify it. Holding _onbellekKilidi for the whole refresh lets
            // only one thread parse at a time.
            lock (_onbellekKilidi)
            {
                DateTime damga;
                long boyut;
                try
                {
                    // FileInfo.Length throws when the file is missing, so a missing or unreadable
                    // file returns the last cache, or an empty list, without changing the cache
                    // fields.
                    var bilgi = new FileInfo(_depoDosyasi);
                    damga = bilgi.LastWriteTimeUtc;
                    boyut = bilgi.Length;
                }
                catch { return _onbellek ?? new List<OlayKaydi>(); }

                // Cache tam aynı boyutta + aynı damga
                if (_onbellek != null && _onbellekBoyutu == boyut && _onbellekDamgasi == damga)
                    return _onbellek;

                // Dosya büyüdüyse yalnızca [_onbellekKonum, boyut) aralığını oku ve ekle
                if (_onbellek != null && _onbellekKonum > 0 && boyut > _onbellekKonum)
                {
                    // Example: with offset 10,000 and a file now 10,600 bytes long, only those 600
                    // bytes are read; if the last complete line ends at 10,550, okunan is 550 and
                    // the next read starts there.
                    try
                    {
                        var yeniler = new List<OlayKaydi>();
                        long okunan = AralikOku(_onbellekKonum, boyut, yeniler);
                        if (yeniler.Count > 0)
                        {
                            // A new list is built instead of appending to _onbellek, so lists
                            // already returned to earlier callers never change under them.
                            var birlesik = new List<OlayKaydi>(_onbellek.Count + yeniler.Count);
                            birlesik.AddRange(_onbellek);
                            birlesik.AddRange(yeniler);
                            if (birlesik.Count > MaksBellekKayit)
                                birlesik.RemoveRange(0, birlesik.Count - MaksBellekKayit);
                            _onbellek = birlesik;
                        }
                        // Advances even when no records were added, e.g. when the new complete
                        // lines were blank or failed to parse, so they aren't read again.
                        _onbellekKonum += okunan;
                        _onbellekDamgasi = damga;
                        _onbellekBoyutu = boyut;
                        return _onbellek;
                    }
                    catch { /* artımlı okuma başarısız → tam okuma düş */ }
                }

                // Tam okuma: dosya küçüldü / silindi / cache null / hata
                var kayitlar = new List<OlayKaydi>();
                long tamOkunan;
                try
                {
                    // Also the path after a trim, a folder change, a shrunk file, or an
                    // incremental read that threw.
                    tamOkunan = AralikOku(0, boyut, kayitlar);
                }
                catch { return _onbellek ?? new List<OlayKaydi>(); }

                // Cache'in en fazla N kayit tutmasini garanti et.
                if (kayitlar.Count > MaksBellekKayit)
                {
                    Services.LoggingService.LogInfo(
                        $"Olay onbellegi ust sinirda kirpildi: {kayitlar.Count} -> {MaksBellekKayit}",
                        "OlayDeposu");
                    // The oldest records, at the front in file order, are removed.
                    kayitlar.RemoveRange(0, kayitlar.Count - MaksBellekKayit);
                }

                _onbellek = kayitlar;
                _onbellekKonum = tamOkunan;
                _onbellekDamgasi = damga;
                _onbellekBoyutu = boyut;
                return _onbellek;
            }
        }

        /// <summary>
        /// [bas, son) bayt aralığını okuyup her satırı OlayKaydi olarak hedefe ekler.
        /// Bozuk JSON satırları sessizce atlanır. Aralık satır ortasında biterse o kısım
        /// bir sonraki okumada yeniden alınır.
        /// </summary>
        /// <returns>bas'tan itibaren son tam satırın sonuna kadar okunan bayt sayısı.</returns>
        private long AralikOku(long bas, long son, List<OlayKaydi> hedef)
        {
            // Stays 0 if no '\n' is seen, so a range holding only a partial line returns 0 and the
            // caller's offset doesn't move. Example: a range holding {"a":1} then '\n' then {"b"
            // adds one record and returns 8.
            long okunacakSon = 0;
            using (var fs = new FileStream(_depoDosyasi, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
            {
                // Clamped to the current length in case the file shrank since it was measured; a
                // start past the end then returns 0.
                if (son > fs.Length) son = fs.Length; // dosya kirpildiysa sınırla
                if (bas < 0 || bas > son) return 0;
                fs.Seek(bas, SeekOrigin.Begin);

                var tampon = new byte[65536];
                using (var ms = new MemoryStream(4096))
                {
                    long kalan = son - bas;
                    long okunan = 0;
                    while (kalan > 0)
                    {
                        // The cast can't overflow, since the value is at most the 65536-byte
                        // buffer length.
                        int n = fs.Read(tampon, 0, (int)Math.Min(tampon.Length, kalan));
                        if (n <= 0) break;
                        kalan -= n;
                        for (int i = 0; i < n; i++)
                        {
                            byte b = tampon[i];
                            okunan++;
                            // Splitting on byte 0x0A works for UTF-8, which never uses that byte
                            // inside a multi-byte character; a '\r' that WriteLine put before it
                            // stays in the line as whitespace the JSON parser accepts.
                            if (b == (byte)'\n')
                            {
                                // Son okunan bayt: bir sonraki artımlı okuma buradan sonra başlamalı
                                okunacakSon = okunan;
                                if (ms.Length > 0)
                                {
                                    // GetBuffer avoids a copy, but only the first ms.Length bytes
                                    // are valid; SetLength(0) then reuses the buffer for the next
                                    // line.
                                    string satir = System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                                    ms.SetLength(0);
                                    if (!string.IsNullOrWhiteSpace(satir))
                                    {
                                        try
                                        {
                                            var kayit = JsonConvert.DeserializeObject<OlayKaydi>(satir);
                                            if (kayit != null) hedef.Add(kayit);
                                        }
                                        catch { /* bozuk satır -> atla */ }
                                    }
                                }
                            }
                            else
                            {
                                ms.WriteByte(b);
                            }
                        }
                    }
                }
            }
            // Yalnızca \n ile biten tam satırlar sayılır; yarım kalan son satır bir sonraki okumada alınır.
            return okunacakSon;
        }

        private OlaySayfasi Filtrele(OlayFiltre filtre)
        {
            // Same clamping as OlaylariGetir; the 200 default applies only when filtre is null.
            int sayfa = Math.Max(1, filtre?.Sayfa ?? 1);
            int boyut = Math.Max(1, filtre?.SayfaBoyutu ?? 200);
            DateTime? baslangic = filtre?.Baslangic;
            DateTime? bitis = filtre?.Bitis;
            string onem = filtre?.Onem;
            string olayTuru = filtre?.OlayTuru;
            string arama = filtre?.AramaMetni;
            string iliskiKimligi = filtre?.IliskiKimligi;
            string taxonomy = filtre?.Taxonomy;
            string status = filtre?.Status;
            string risk = filtre?.Risk;

            var liste = new List<OlayKaydi>();
            // Example: page 3 with a page size of 50 skips the first 100 sorted matches.
            int atla = (sayfa - 1) * boyut;

            foreach (var kayit in TumKayitlariGetir())
            {
                // Both date bounds are inclusive; every condition below must hold for a record to
                // be kept, and blank filter values are ignored.
                if (baslangic.HasValue && kayit.Zaman < baslangic.Value) continue;
                if (bitis.HasValue && kayit.Zaman > bitis.Value) continue;
                if (!string.IsNullOrWhiteSpace(onem) && !string.Equals(kayit.Onem, onem, StringComparison.OrdinalIgnoreCase)) continue;
                // OlayTuru eski alandir ama artik Taxonomy de ayni filtreyle eslesmeli
                if (!string.IsNullOrWhiteSpace(olayTuru) &&
                    !string.Equals(kayit.OlayTuru, olayTuru, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kayit.Taxonomy, olayTuru, StringComparison.OrdinalIgnoreCase)) continue;

                if (!string.IsNullOrWhiteSpace(taxonomy))
                {
                    // Records without Taxonomy get one derived from OlayTuru. A filter of
                    // "process" matches "process" exactly, "process.start" by the dot prefix, or
                    // any taxonomy whose category is "process".
                    string effTax = !string.IsNullOrWhiteSpace(kayit.Taxonomy)
                        ? kayit.Taxonomy : SecurityEventTaxonomy.FromOlayTuru(kayit.OlayTuru);
                    if (!string.Equals(effTax, taxonomy, StringComparison.OrdinalIgnoreCase) &&
                        !effTax.StartsWith(taxonomy + ".", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(SecurityEventTaxonomy.CategoryOf(effTax), taxonomy, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                if (!string.IsNullOrWhiteSpace(status))
                {
                    // The record's status is normalized, while the filter value is compared as
                    // given, case-insensitively.
                    string effStatus = SecurityEventStatus.Normalize(
                        !string.IsNullOrWhiteSpace(kayit.Status) ? kayit.Status :
                        (kayit.EkAlanlar != null && kayit.EkAlanlar.TryGetValue("status", out var ekStatus) ? ekStatus : null));
                    if (!string.Equals(effStatus, status, StringComparison.OrdinalIgnoreCase)) continue;
                }
                if (!string.IsNullOrWhiteSpace(risk))
                {
                    string effRisk = SecurityRiskLevel.Normalize(
                        !string.IsNullOrWhiteSpace(kayit.Risk) ? kayit.Risk : SecurityRiskLevel.FromOnem(kayit.Onem));
                    if (!string.Equals(effRisk, risk, StringComparison.OrdinalIgnoreCase)) continue;
                }

                if (!string.IsNullOrWhiteSpace(iliskiKimligi) &&
                    !string.Equals(kayit.IliskiKimligi, iliskiKimligi, StringComparison.OrdinalIgnoreCase)) continue;

                if (!string.IsNullOrWhiteSpace(arama) && !AramaEslesiyor(kayit, arama)) continue;

                liste.Add(kayit);
            }

            // Sorted newest first after filtering; OrderByDescending is stable, so records with
            // equal Zaman keep file order. Toplam counts every match, not just this page.
            var siraliListe = liste.OrderByDescending(k => k.Zaman).ToList();
            var sonuc = new OlaySayfasi
            {
                Kayitlar = siraliListe.Skip(atla).Take(boyut).ToList(),
                Toplam = siraliListe.Count,
                Sayfa = sayfa,
                SayfaBoyutu = boyut
            };

            return sonuc;
        }

        /// <summary>
        /// Case-insensitive substring match of the trimmed text against file path, process name,
        /// OlayTuru, Taxonomy, IliskiKimligi, then every EkAlanlar value; the first hit returns
        /// true.
        /// </summary>
        private static bool AramaEslesiyor(OlayKaydi kayit, string arama)
        {
            if (string.IsNullOrWhiteSpace(arama)) return true;

            string metin = arama.Trim();
            if (!string.IsNullOrWhiteSpace(kayit.Dosya?.Yol) && kayit.Dosya.Yol.IndexOf(metin, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrWhiteSpace(kayit.Surec?.Ad) && kayit.Surec.Ad.IndexOf(metin, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrWhiteSpace(kayit.OlayTuru) && kayit.OlayTuru.IndexOf(metin, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrWhiteSpace(kayit.Taxonomy) && kayit.Taxonomy.IndexOf(metin, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrWhiteSpace(kayit.IliskiKimligi) && kayit.IliskiKimligi.IndexOf(metin, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return kayit.EkAlanlar != null && kayit.EkAlanlar.Values.Any(value => !string.IsNullOrWhiteSpace(value) && value.IndexOf(metin, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
