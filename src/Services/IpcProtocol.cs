/*
 * Defines JSON reply shapes that Newtonsoft.Json maps through JsonProperty attributes, each tying
 * a C# property to its wire key. IpcResponse<T> is the envelope, carrying a success flag, a typed
 * payload under veri, an error object under hata and an optional code. The other classes are the
 * payloads used as T, covering scan status and progress, security-center flags, shelter listings
 * and operation results, extracted keys and containment events. Value-type properties default to
 * zero or false when their key is missing, and nullable ones stay null.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Cryptography;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Models;
using SolleTec.Services;
using System;
using System.Windows;

namespace SolleTec.Services
{
    /// <summary>
    /// Veri and Hata are both nullable because a reply may carry only one of them; DenetimKod is
    /// null when its key is absent.
    /// </summary>
    internal sealed class IpcResponse<T>
    {
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("veri")] public T? Veri { get; set; }
        [JsonProperty("hata")] public IpcError? Hata { get; set; }
        [JsonProperty("denetim_kod")] public int? DenetimKod { get; set; }
    }

    internal sealed class IpcError
    {
        [JsonProperty("kod")] public string? Kod { get; set; }
        [JsonProperty("aciklama")] public string? Aciklama { get; set; }
    }

    internal sealed class IpcDurum
    {
        [JsonProperty("durum")] public string? Durum { get; set; }
    }

    internal sealed class IpcScanOturum
    {
        [JsonProperty("id")] public string? Id { get; set; }
    }

    /// <summary>
    /// Counters are longs and read 0 when a key is missing; the two active names stay null.
    /// </summary>
    internal sealed class IpcKlasorIlerleme
    {
        [JsonProperty("dosya_sayisi")] public long DosyaSayisi { get; set; }
        [JsonProperty("tarama_sayisi")] public long TaramaSayisi { get; set; }
        [JsonProperty("tehdit_sayisi")] public long TehditSayisi { get; set; }
        [JsonProperty("gecen_ms")] public long GecenMs { get; set; }
        [JsonProperty("aktif_klasor")] public string? AktifKlasor { get; set; }
        [JsonProperty("aktif_dosya")] public string? AktifDosya { get; set; }
    }

    /// <summary>
    /// Ilerleme and Raporlar are nullable, so status replies without progress or reports still
    /// deserialize.
    /// </summary>
    internal sealed class IpcKlasorDurum
    {
        [JsonProperty("tamamlandi")] public bool Tamamlandi { get; set; }
        [JsonProperty("sonuc_kodu")] public int SonucKodu { get; set; }
        [JsonProperty("ilerleme")] public IpcKlasorIlerleme? Ilerleme { get; set; }
        [JsonProperty("raporlar")] public List<Native.NativeScanReport>? Raporlar { get; set; }
    }

    /// <summary>
    /// Each flag reads false when its key is absent, the default for bool.
    /// </summary>
    internal sealed class IpcWscDurum
    {
        [JsonProperty("firewall")] public bool Firewall { get; set; }
        [JsonProperty("antivirus")] public bool Antivirus { get; set; }
        [JsonProperty("gercek_zaman")] public bool GercekZaman { get; set; }
        [JsonProperty("imza_guncel")] public bool ImzaGuncel { get; set; }
        [JsonProperty("servis_ok")] public bool ServisOk { get; set; }
        [JsonProperty("urun_var")] public bool UrunVar { get; set; }
    }

    /// <summary>
    /// Timestamps stay as the raw strings sent on the wire and are not parsed; VersiyonSayisi is
    /// nullable so a missing key can be told apart from zero.
    /// </summary>
    internal sealed class IpcShelterItem
    {
        [JsonProperty("id")] public string? Id { get; set; }
        [JsonProperty("original_path")] public string? OriginalPath { get; set; }
        [JsonProperty("timestamp")] public string? Timestamp { get; set; }
        [JsonProperty("original_size")] public long OriginalSize { get; set; }
        [JsonProperty("reason")] public string? Reason { get; set; }
        [JsonProperty("restored")] public bool Restored { get; set; }
        [JsonProperty("restored_timestamp")] public string? RestoredTimestamp { get; set; }
        [JsonProperty("versiyon_sayisi")] public int? VersiyonSayisi { get; set; }
    }

    /// <summary>
    /// Outcome counts of a bulk delete; LastError holds a single message, not one per failure.
    /// </summary>
    internal sealed class IpcShelterDeleteResult
    {
        [JsonProperty("total")] public int Total { get; set; }
        [JsonProperty("deleted")] public int Deleted { get; set; }
        [JsonProperty("failed")] public int Failed { get; set; }
        [JsonProperty("pending_reboot")] public int PendingReboot { get; set; }
        [JsonProperty("orphans_removed")] public int OrphansRemoved { get; set; }
        [JsonProperty("freed_bytes")] public long FreedBytes { get; set; }
        [JsonProperty("last_error")] public string? LastError { get; set; }
    }

    /// <summary>
    /// Both schemas deserialize into the same object: missing keys leave the older ints at 0 and
    /// the newer nullable values at null, and dosya_sayisi is read by both newer key sets.
    /// </summary>
    internal sealed class IpcShelterStatus
    {
        // Agent eski surumlerde: total/restored/pending/total_bytes
        // Yeni surumde daemon agent'tan gelen ham anahtarlari aynen yayar:
        // dosya_sayisi/toplam_bayut/kota.
        [JsonProperty("total")] public int Total { get; set; }
        [JsonProperty("restored")] public int Restored { get; set; }
        [JsonProperty("pending")] public int Pending { get; set; }
        [JsonProperty("total_bytes")] public long TotalBytes { get; set; }

        [JsonProperty("dosya_sayisi")] public int? DosyaSayisi { get; set; }
        [JsonProperty("toplam_bayut")] public long? ToplamBayut { get; set; }
        [JsonProperty("kota")] public long? Kota { get; set; }
        [JsonProperty("son_snapshot")] public string? SonSnapshot { get; set; }

        // Agent'in ozet haritasindaki anahtarlar:
        // korunan_kok_sayisi / dosya_sayisi / toplam_bayut / kota_bayut /
        // son_snapshot_ts.
        [JsonProperty("korunan_kok_sayisi")] public int? KorunanKokSayisi { get; set; }
        /// <summary>
        /// When both are sent, KotaEtkin takes kota_bayut and ignores kota.
        /// </summary>
        [JsonProperty("kota_bayut")] public long? KotaBayut { get; set; }
        [JsonProperty("son_snapshot_ts")] public string? SonSnapshotTs { get; set; }

        // Her iki schema'yi uyumlu okumak icin yardimci property'ler.
        [JsonIgnore] public long? KotaEtkin => KotaBayut ?? Kota;
        /// <summary>
        /// Falls back to son_snapshot only when son_snapshot_ts is null, empty or whitespace.
        /// </summary>
        [JsonIgnore] public string? SonSnapshotEtkin => string.IsNullOrWhiteSpace(SonSnapshotTs) ? SonSnapshot : SonSnapshotTs;
    }

    /// <summary>
    /// Outcome counts of a restore request.
    /// </summary>
    internal sealed class IpcRestoreResult
    {
        [JsonProperty("total")] public int Total { get; set; }
        [JsonProperty("restored")] public int Restored { get; set; }
        [JsonProperty("failed")] public int Failed { get; set; }
        [JsonProperty("skipped")] public int Skipped { get; set; }
    }

    /// <summary>
    /// KeyHex stays the hex string as sent; Confidence reads 0 when its key is absent.
    /// </summary>
    internal sealed class IpcExtractedKey
    {
        [JsonProperty("pid")] public int Pid { get; set; }
        [JsonProperty("type")] public string? Type { get; set; }
        [JsonProperty("key_hex")] public string? KeyHex { get; set; }
        [JsonProperty("family")] public string? Family { get; set; }
        [JsonProperty("family_hint")] public string? FamilyHint { get; set; }
        [JsonProperty("confidence")] public int Confidence { get; set; }
        [JsonProperty("timestamp")] public string? Timestamp { get; set; }
        [JsonProperty("note")] public string? Note { get; set; }
    }

    /// <summary>
    /// String properties have no initializers, so a key missing from the JSON leaves its property
    /// null.
    /// </summary>
    internal sealed class IpcContainmentEvent
    {
        [JsonProperty("ts")] public string Ts { get; set; }
        [JsonProperty("tip")] public string Tip { get; set; }
        [JsonProperty("pid")] public int Pid { get; set; }
        [JsonProperty("surec")] public string Surec { get; set; }
        [JsonProperty("dizin")] public string Dizin { get; set; }
        [JsonProperty("sayi")] public int Sayi { get; set; }
        [JsonProperty("detay")] public string Detay { get; set; }
        [JsonProperty("country")] public string Country { get; set; }
        [JsonProperty("org")] public string Org { get; set; }
        [JsonProperty("asn")] public string Asn { get; set; }
        [JsonProperty("trigger")] public string Trigger { get; set; }
        [JsonProperty("action")] public string Action { get; set; }
    }

    /// <summary>
    /// Event counters; IpcContainmentSummary carries them under the son_24saat key.
    /// </summary>
    internal sealed class IpcContainmentCounts
    {
        [JsonProperty("burst")] public int Burst { get; set; }
        [JsonProperty("terminated")] public int Terminated { get; set; }
        [JsonProperty("keys_extracted")] public int KeysExtracted { get; set; }
        [JsonProperty("restored")] public int Restored { get; set; }
        [JsonProperty("decrypted")] public int Decrypted { get; set; }
    }

    internal sealed class IpcContainmentSummary
    {
        [JsonProperty("son_24saat")] public IpcContainmentCounts? Son24Saat { get; set; }
    }

    /// <summary>
    /// Reply for containment events: the event list and the summary, each null when its key is
    /// absent.
    /// </summary>
    internal sealed class IpcContainmentEventsResponse
    {
        [JsonProperty("olaylar")] public List<IpcContainmentEvent>? Olaylar { get; set; }
        [JsonProperty("ozet")] public IpcContainmentSummary? Ozet { get; set; }
    }
}
