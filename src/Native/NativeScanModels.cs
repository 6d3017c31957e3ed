/*
 * Holds the data types that carry native scan and update results into managed code.
 * NativeScanReport, NativeDurumRaporu and their nested types map snake_case JSON keys to
 * properties through Json.NET attributes. A key missing from the JSON leaves the property null,
 * zero or false. NativeFolderProgress has no JSON mapping and is filled in by code as a folder
 * scan advances. NativeGuncellemeSonuc pairs the library's error code with the parsed report and
 * the raw JSON text.
 */
using System;
using System.Collections.Generic;
using SolleTec.Localization;
using Newtonsoft.Json;

namespace SolleTec.Native
{

    // Klasör tarama ilerleme bilgisi.
    internal sealed class NativeFolderProgress
    {
        #region Ozellikler

        // Enumeration sırasında bulunan toplam dosya sayısı.
        public long FilesEnumerated { get; set; }

        // Şimdiye kadar tamamlanan dosya sayısı.
        public long FilesScanned { get; set; }

        // Şimdiye kadar tespit edilen tehdit sayısı.
        public long ThreatsFound { get; set; }

        // Taramadan geçen toplam süre.
        public TimeSpan Elapsed { get; set; }

        // İşlenmekte olan klasör.
        public string? CurrentDirectory { get; set; }

        // İşlenmekte olan dosya.
        public string? CurrentFile { get; set; }

        #endregion
    }

    /// <summary>
    /// One report per file. StreamingFolderScanner reads its verdict, threat fields and target
    /// path, and passes the whole report to the NativeScanner describe helpers.
    /// </summary>
    internal sealed class NativeScanReport
    {
        #region Ozellikler

        [JsonProperty("urun")]
        public string? Urun { get; set; }

        [JsonProperty("kaynak")]
        public string? Kaynak { get; set; }

        [JsonProperty("verdict")]
        public string? Verdict { get; set; }

        [JsonProperty("tehdit_seviyesi")]
        public string? TehditSeviyesi { get; set; }

        [JsonProperty("tehdit_adi")]
        public string? TehditAdi { get; set; }

        [JsonProperty("tehdit_turu")]
        public string? TehditTuru { get; set; }

        [JsonProperty("hedef")]
        public NativeHedef? Hedef { get; set; }

        [JsonProperty("skorlar")]
        public NativeSkorlar? Skorlar { get; set; }

        [JsonProperty("indikatorler")]
        public string[]? Indikatorler { get; set; }

        [JsonProperty("nedenler")]
        public string[]? Nedenler { get; set; }

        [JsonProperty("zamanlama_ms")]
        public Dictionary<string, long>? ZamanlamaMs { get; set; }

        [JsonProperty("veritabani")]
        public NativeVeritabani? Veritabani { get; set; }

        [JsonProperty("hata")]
        public NativeHata? Hata { get; set; }

        /// <summary>
        /// A plain bool, so an absent key reads as false.
        /// </summary>
        [JsonProperty("kismi_tarama")]
        public bool KismiTarama { get; set; }

        /// <summary>
        /// Only two verdicts count as threats, compared ignoring case: "karantina" or "Block" give
        /// true. A null or blank verdict, or any other text, gives false.
        /// </summary>
        public bool IsThreat
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Verdict))
                {
                    return false;
                }

                return Verdict.Equals("KARANTINA", StringComparison.OrdinalIgnoreCase)
                    || Verdict.Equals("BLOCK", StringComparison.OrdinalIgnoreCase);
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries the verdict, threat and error fields of a scan report but no target, scores,
    /// indicators or timings.
    /// </summary>
    internal sealed class NativeDurumRaporu
    {
        #region Ozellikler

        [JsonProperty("urun")]
        public string? Urun { get; set; }

        [JsonProperty("kaynak")]
        public string? Kaynak { get; set; }

        [JsonProperty("verdict")]
        public string? Verdict { get; set; }

        [JsonProperty("tehdit_seviyesi")]
        public string? TehditSeviyesi { get; set; }

        [JsonProperty("tehdit_adi")]
        public string? TehditAdi { get; set; }

        [JsonProperty("tehdit_turu")]
        public string? TehditTuru { get; set; }

        [JsonProperty("hata")]
        public NativeHata? Hata { get; set; }

        #endregion
    }

    /// <summary>
    /// Pid is a plain int, so a report without a process reads as 0.
    /// </summary>
    internal sealed class NativeHedef
    {
        #region Ozellikler

        [JsonProperty("dosya_yolu")]
        public string? DosyaYolu { get; set; }

        [JsonProperty("pid")]
        public int Pid { get; set; }

        [JsonProperty("process_adi")]
        public string? ProcessAdi { get; set; }

        #endregion
    }

    /// <summary>
    /// Each score is an int and reads as 0 when its key is absent.
    /// </summary>
    internal sealed class NativeSkorlar
    {
        #region Ozellikler

        [JsonProperty("imza")]
        public int Imza { get; set; }

        [JsonProperty("yara")]
        public int Yara { get; set; }

        [JsonProperty("heuristik")]
        public int Heuristik { get; set; }

        [JsonProperty("davranis")]
        public int Davranis { get; set; }

        [JsonProperty("bellek")]
        public int Bellek { get; set; }

        [JsonProperty("sandbox")]
        public int Sandbox { get; set; }

        #endregion
    }

    internal sealed class NativeVeritabani
    {
        #region Ozellikler

        [JsonProperty("surum")]
        public string? Surum { get; set; }

        [JsonProperty("icerik_hash")]
        public string? IcerikHash { get; set; }

        [JsonProperty("kaynak_id")]
        public string? KaynakId { get; set; }

        #endregion
    }

    /// <summary>
    /// The error code here is free text, separate from the numeric error-code enum used for return
    /// values.
    /// </summary>
    internal sealed class NativeHata
    {
        #region Ozellikler

        [JsonProperty("kod")]
        public string? Kod { get; set; }

        [JsonProperty("aciklama")]
        public string? Aciklama { get; set; }

        #endregion
    }

    // Güncelleme işleminin sonucu.
    internal sealed class NativeGuncellemeSonuc
    {
        #region Ozellikler

        // Kütüphane hata koduyla döner.
        public PeldanoErrorCode ErrorCode { get; set; }

        // Hata durumunda okunabilir açıklama.
        public string? ErrorMessage { get; set; }

        // Ayrıştırılan durum raporu.
        public NativeDurumRaporu? Rapor { get; set; }

        // Native’ten dönen ham JSON.
        public string? RawJson { get; set; }
        /// <summary>
        /// Depends only on the error code, whether or not Rapor was parsed.
        /// </summary>
        public bool Success => ErrorCode == PeldanoErrorCode.Success;

        #endregion
    }
}
