/*
 * Four boolean probes that each call GetSecurityStatus afresh and return a single flag, falling
 * back to false on a null status or any exception. Every call reloads settings and sends a service
 * query, so reading all four flags costs four queries.
 */
namespace SolleTec.Services
{
    public static class WindowsProtectionStatus
    {
        public static bool IsFirewallEnabled()
        {
            try { return WindowsSecurityService.GetSecurityStatus()?.FirewallEnabled ?? false; }
            catch { return false; }
        }
        public static bool IsRealTimeProtectionEnabled()
        {
            try { return WindowsSecurityService.GetSecurityStatus()?.RealTimeProtectionEnabled ?? false; }
            catch { return false; }
        }
        public static bool IsCloudProtectionEnabled()
        {
            try { return WindowsSecurityService.GetSecurityStatus()?.CloudProtectionEnabled ?? false; }
            catch { return false; }
        }
        public static bool IsAutomaticSampleSubmissionEnabled()
        {
            try { return WindowsSecurityService.GetSecurityStatus()?.SampleSubmissionEnabled ?? false; }
            catch { return false; }
        }
    }
}
