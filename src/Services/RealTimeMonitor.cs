/*
 * Keeps one process-wide instance that turns real-time protection on and off by sending JSON
 * commands through KorumaServisiIstemci.GonderJson and parsing each reply with DurumCoz. The
 * _isEnabled flag is a cached value updated by Start, Stop and GetStatus from the service's Durum
 * field. IsEnabled only reads this cache and sends nothing. Start and Stop fall back to a separate
 * status query when the command reply does not already show the expected state.
 */
using System;
using Newtonsoft.Json;

namespace SolleTec.Services;

/// <summary>
/// Gerçek zamanlı koruma — koruma servisine IPC üzerinden komut gönderir
/// ve servisin bildirdiği durumu izler.
/// </summary>
public class RealTimeMonitor
{
    public static RealTimeMonitor Instance { get; } = new();

    private bool _isEnabled;

    private RealTimeMonitor()
    {
    }

    public void Start()
    {
        // A null reply from DurumCoz becomes an empty status, which never matches ETKIN, so the
        // fallback query below runs.
        var response = DurumCoz(KorumaServisiIstemci.GonderJson("{\"komut\":\"BASLAT\"}"));
        var status = response?.Durum ?? string.Empty;
        _isEnabled = string.Equals(status, "ETKIN", StringComparison.OrdinalIgnoreCase);

        if (!_isEnabled)
        {
            // Yanıt etkin durumu hemen göstermeyebilir; durumu ayrıca sorgula.
            _isEnabled = string.Equals(GetStatus(), "ETKIN", StringComparison.OrdinalIgnoreCase);
        }

        if (!_isEnabled)
        {
            LoggingService.LogWarning("Koruma servisi baslatilamadi", "RealTimeMonitor");
        }
    }

    public void Stop()
    {
        var response = DurumCoz(KorumaServisiIstemci.GonderJson("{\"komut\":\"DURDUR\"}"));
        var status = response?.Durum ?? string.Empty;
        if (string.Equals(status, "KAPALI", StringComparison.OrdinalIgnoreCase))
        {
            _isEnabled = false;
            return;
        }

        var currentStatus = GetStatus();
        if (string.Equals(currentStatus, "KAPALI", StringComparison.OrdinalIgnoreCase))
        {
            _isEnabled = false;
            return;
        }

        // Any other status, including Bilinmiyor when no reply came, leaves _isEnabled unchanged.
        if (string.Equals(currentStatus, "ETKIN", StringComparison.OrdinalIgnoreCase))
        {
            _isEnabled = true;
            LoggingService.LogWarning("Koruma servisi durdurulamadi", "RealTimeMonitor");
        }
        else
        {
            LoggingService.LogWarning("Koruma servisi durdurulamadi (yanit yok)", "RealTimeMonitor");
        }
    }

    public bool IsEnabled()
    {
        return _isEnabled;
    }

    public string GetStatus()
    {
        var response = DurumCoz(KorumaServisiIstemci.GonderJson("{\"komut\":\"DURUM\"}"));
        var status = response?.Durum ?? string.Empty;
        // An empty or failed reply returns Bilinmiyor without touching _isEnabled. A status other
        // than ETKIN or KAPALI is returned as-is and also leaves the flag alone.
        if (string.IsNullOrWhiteSpace(status))
        {
            return "Bilinmiyor";
        }

        if (string.Equals(status, "ETKIN", StringComparison.OrdinalIgnoreCase))
        {
            _isEnabled = true;
        }
        else if (string.Equals(status, "KAPALI", StringComparison.OrdinalIgnoreCase))
        {
            _isEnabled = false;
        }

        return status;
    }

    private static IpcDurum DurumCoz(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var response = JsonConvert.DeserializeObject<IpcResponse<IpcDurum>>(json);
            // A reply whose Ok is not true, or that is not valid JSON, is treated the same as no
            // reply.
            return response?.Ok == true ? response.Veri : null;
        }
        catch
        {
            return null;
        }
    }
}
