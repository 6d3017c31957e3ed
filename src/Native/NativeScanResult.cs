using Newtonsoft.Json;

namespace SolleTec.Native
{
    // The int that every export of the native library returns, numbered in this order from Success = 0.
    internal enum PeldanoErrorCode
    {
        Success,
        InvalidArgument,
        NotInitialized,
        IoError,
        ConfigError,
        InternalError,
        Timeout,
        YaraUnavailable,
        BufferTooSmall,
        NotFound,
        AccessDenied,
        AlreadyInitialized
    }

    // Tek bir dosya taramasının sonucu.
    internal sealed class NativeScanResult
    {
        #region Ozellikler

        // Kütüphane hata koduyla döner.
        public PeldanoErrorCode ErrorCode { get; set; }

        // Hata durumunda okunabilir açıklama.
        public string? ErrorMessage { get; set; }

        // Başarılı taramada tehdit var mı.
        public bool TehditVar { get; set; }

        // Motorun yapılandırılmış çıktısı.
        public NativeScanReport? Report { get; set; }

        // Native’ten dönen ham JSON.
        public string? RawJson { get; set; }
        /// <summary>
        /// Success holds only when the library code is exactly Success; a skipped file is not a
        /// success.
        /// </summary>
        public bool Success => ErrorCode == PeldanoErrorCode.Success;
        /// <summary>
        /// A missing or inaccessible file counts as skipped rather than failed, so callers can
        /// leave it out of error counts.
        /// </summary>
        public bool IsSkipped => ErrorCode == PeldanoErrorCode.NotFound || ErrorCode == PeldanoErrorCode.AccessDenied;

        /// <summary>
        /// Empty when no report was parsed, so callers can compare without a null check.
        /// </summary>
        public string Status => Report?.Verdict ?? string.Empty;

        /// <summary>
        /// Threat fields start empty rather than null, so they can be displayed directly.
        /// </summary>
        public string TehditSeviyesi { get; set; } = string.Empty;
        public string TehditAdi { get; set; } = string.Empty;
        public string TehditTuru { get; set; } = string.Empty;
        #endregion
    }
}
