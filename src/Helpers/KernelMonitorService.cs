using System;
using Newtonsoft.Json;
using SolleTec.Services;

namespace SolleTec.Helpers
{
    /// <summary>
    /// Messages for the kernel driver, which the protection service fronts: the driver is reached
    /// through the service's pipe like every other request.
    /// </summary>
    public static class KernelMonitorService
    {
        /// <summary>
        /// Tells the driver that the file is about to be removed, so it lets the removal through.
        /// True only when the service answered "ok":true; no answer or an unknown command is false.
        /// </summary>
        public static bool SendNotificationWarning(string path, string level)
        {
            string response = KorumaServisiIstemci.GonderJson(
                JsonConvert.SerializeObject(new { komut = "DRIVER_WARNING", yol = path, seviye = level }));
            return response.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
