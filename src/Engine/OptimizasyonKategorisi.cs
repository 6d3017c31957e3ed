/*
 * Describes a cleanup category and the folders it covers, and holds the state a bound view shows
 * for it. KlasorHedefi is an immutable description of one folder: its minimum file age, its file
 * pattern and whether subfolders are walked. OptimizasyonKategorisi keeps its localized texts and
 * its target, action and measure delegates fixed after construction. Its selection, size, count,
 * measured flag and status raise PropertyChanged when set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolleTec.Localization;

namespace SolleTec.Engine
{
    // Temizlenecek bir klasör ve seçim kuralları.
    internal sealed class KlasorHedefi
    {
        /// <summary>
        /// The defaults "*" and true mean every file in the whole tree when only a path and an age
        /// are given, as the browser targets do.
        /// </summary>
        public KlasorHedefi(string yol, TimeSpan enAzYas, string desen = "*", bool altKlasorler = true)
        {
            Yol = yol;
            EnAzYas = enAzYas;
            Desen = desen;
            AltKlasorler = altKlasorler;
        }

        public string Yol { get; }

        public TimeSpan EnAzYas { get; }

        public string Desen { get; }

        public bool AltKlasorler { get; }
    }

    // Kategorilerin kullanıcıya gösterilen durumu.
    public sealed class OptimizasyonKategorisi : INotifyPropertyChanged
    {
        private bool _secili;
        private long _boyut;
        private long _adet;
        private bool _olculdu;
        private string _durum;

        // Bir kategori ya klasörlerden ölçülür ya da doğrudan bir işlemdir.
        internal OptimizasyonKategorisi(
            string kimlik,
            string adAnahtari,
            string aciklamaAnahtari,
            bool varsayilanSecili,
            Func<IEnumerable<KlasorHedefi>>? hedefler,
            Action? ozelIslem = null,
            Func<(long Boyut, long Adet)>? ozelOlcum = null)
        {
            Kimlik = kimlik;
            // Texts are resolved once here, so a later language change does not reach instances
            // that already exist.
            Ad = Localizer.Get(adAnahtari);
            Aciklama = Localizer.Get(aciklamaAnahtari);
            _secili = varsayilanSecili;
            Hedefler = hedefler;
            OzelIslem = ozelIslem;
            OzelOlcum = ozelOlcum;
            _durum = Localizer.Get("OptDurumBekliyor");
        }

        public string Kimlik { get; }

        public string Ad { get; }

        public string Aciklama { get; }

        internal Func<IEnumerable<KlasorHedefi>>? Hedefler { get; }

        internal Action? OzelIslem { get; }

        internal Func<(long Boyut, long Adet)>? OzelOlcum { get; }

        /// <summary>
        /// True only when there are neither targets nor a custom measure, as for dns. The recycle
        /// bin has a measure, so it is not action-only.
        /// </summary>
        public bool SadeceIslem => Hedefler == null && OzelOlcum == null;

        public bool Secili
        {
            get => _secili;
            set
            {
                // Raises the event only on a real change, whereas the size setters below always
                // raise it.
                if (_secili != value)
                {
                    _secili = value;
                    Degisti();
                }
            }
        }

        public long Boyut
        {
            get => _boyut;
            internal set
            {
                _boyut = value;
                Degisti();
                // BoyutMetni is derived from Boyut, Adet and Olculdu, so each of those setters
                // also announces it.
                Degisti(nameof(BoyutMetni));
            }
        }

        public long Adet
        {
            get => _adet;
            internal set
            {
                _adet = value;
                Degisti();
                Degisti(nameof(BoyutMetni));
            }
        }

        // "0 bayt bulundu" ile "henüz bakılmadı" ayrı gösterilir.
        public bool Olculdu
        {
            get => _olculdu;
            internal set
            {
                _olculdu = value;
                Degisti();
                Degisti(nameof(BoyutMetni));
            }
        }

        public string BoyutMetni
        {
            get
            {
                // Action-only categories show a fixed label; a category with no data yet shows a
                // dash.
                if (SadeceIslem)
                {
                    return Localizer.Get("OptIslem");
                }

                if (!Olculdu)
                {
                    return "—";
                }

                // A measured Boyut of 0 or less shows the clean label. Otherwise size and count
                // are joined: Boyut 1536 with Adet 1200 gives "1.5 KB · 1,200", with N0 grouping
                // digits by culture.
                return Boyut <= 0 ? Localizer.Get("OptTemiz") : $"{AkilliOptimizasyon.BoyutYaz(Boyut)} · {Adet:N0}";
            }
        }

        public string Durum
        {
            get => _durum;
            internal set { _durum = value; Degisti(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so Degisti() inside Secili
        /// reports "Secili".
        /// </summary>
        private void Degisti([CallerMemberName] string? ad = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
        }
    }
}
