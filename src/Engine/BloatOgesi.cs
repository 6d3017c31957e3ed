/*
 * Bindable row for one removable built-in app package; Secili and Durum raise PropertyChanged so a
 * bound list refreshes when selection or status changes.
 */
using System.ComponentModel;

namespace SolleTec.Engine
{
    /// <summary>
    /// Kaldırılabilir yerleşik uygulama paketi satırı (seçim ve durum bildirimli).
    /// </summary>
    public sealed class BloatOgesi : INotifyPropertyChanged
    {
        public string PaketAdi { get; set; }
        public string PaketTamAdi { get; set; }
        public string Ad { get; set; }
        public string Kategori { get; set; }
        public string Aciklama { get; set; }
        public long Boyut { get; set; }
        /// <summary>
        /// A Boyut of 0 or less shows a dash instead of a formatted size.
        /// </summary>
        public string BoyutMetni => Boyut > 0 ? AkilliOptimizasyon.BoyutYaz(Boyut) : "—";

        private bool _secili;
        /// <summary>
        /// Raises the event only on a real change, whereas Durum raises it on every set, even with
        /// the same text.
        /// </summary>
        public bool Secili { get => _secili; set { if (_secili != value) { _secili = value; Degisti(); } } }
        private string _durum = string.Empty;
        public string Durum { get => _durum; set { _durum = value; Degisti(); } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Degisti([System.Runtime.CompilerServices.CallerMemberName] string ad = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
    }
}
