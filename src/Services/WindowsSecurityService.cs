/*
 * Builds a snapshot of security state by combining stored settings with the reply to a WSC_STATUS
 * JSON request, and also checks whether the process holds the administrator role. Query failures
 * are caught, so GetSecurityStatus returns a status even when the service cannot be reached.
 * StatusAvailable tells whether service data filled the engine flags. IsSystemSecure requires that
 * availability plus six reported flags; cloud protection and sample submission do not count toward
 * it.
 */
using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Windows;
using SolleTec.Base;

namespace SolleTec.Services
{
    public static class WindowsSecurityService
    {
        // Cloud protection and sample submission are not part of IpcWscDurum,
        // so they are mirrored from the user's stored settings.
        public static WindowsSecurityStatus GetSecurityStatus()
        {
            // This load sits outside the try block, so an exception from it propagates to the
            // caller instead of being recorded in StatusError.
            var settings = SettingsManager.Load();
            var status = new WindowsSecurityStatus
            {
                LastChecked = DateTime.Now,
                CloudProtectionEnabled = settings.CloudProtection,
                SampleSubmissionEnabled = settings.AutomaticSampleSubmission
            };

            try
            {
                // A null reply, Ok set to false, or a missing Veri leaves every service-backed
                // flag at false.
                var raw = KorumaServisiIstemci.GonderJson("{\"komut\":\"WSC_STATUS\"}");
                var yanit = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<IpcResponse<IpcWscDurum>>(raw);

                if (yanit != null && yanit.Ok && yanit.Veri != null)
                {
                    status.StatusAvailable = true;
                    status.FirewallEnabled = yanit.Veri.Firewall;
                    status.AvEnabled = yanit.Veri.Antivirus;
                    status.RealTimeProtectionEnabled = yanit.Veri.GercekZaman;
                    status.DefinitionsUpToDate = yanit.Veri.ImzaGuncel;
                    status.ServiceHealthy = yanit.Veri.ServisOk;
                    status.ProductFound = yanit.Veri.UrunVar;
                    if (!yanit.Veri.UrunVar)
                    {
                        // Security Center hasn't registered the product yet.
                        // Fall back to the stored settings for real-time
                        // protection and keep the reported engine state.
                        status.RealTimeProtectionEnabled = settings.RealTimeProtection;
                    }
                }
                else
                {
                    // StatusError stays null here, so a null error together with StatusAvailable
                    // false means the service replied without usable data.
                    status.StatusAvailable = false;
                }
            }
            catch (Exception ex)
            {
                status.StatusAvailable = false;
                // Only the exception message is kept on the status; the full exception goes to the
                // log.
                status.StatusError = ex.Message;
                LoggingService.LogError("Security status query failed", "WindowsSecurityService", ex);
            }

            return status;
        }

        /// <summary>
        /// Any exception yields false. Under UAC, a non-elevated process of an administrator
        /// account also reports false.
        /// </summary>
        public static bool IsRunningAsAdministrator()
        {
            try
            {
                var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Plain data holder; every flag defaults to false until GetSecurityStatus sets it.
    /// </summary>
    public class WindowsSecurityStatus
    {
        public bool StatusAvailable { get; set; }
        public string? StatusError { get; set; }
        public bool FirewallEnabled { get; set; }
        public bool AvEnabled { get; set; }
        public bool RealTimeProtectionEnabled { get; set; }
        public bool DefinitionsUpToDate { get; set; }
        public bool ServiceHealthy { get; set; }
        public bool ProductFound { get; set; }
        public bool CloudProtectionEnabled { get; set; }
        public bool SampleSubmissionEnabled { get; set; }
        public DateTime LastChecked { get; set; }

        /// <summary>
        /// Because all flags default to false, a status whose query failed is never considered
        /// secure.
        /// </summary>
        public bool IsSystemSecure =>
            StatusAvailable && FirewallEnabled && AvEnabled && RealTimeProtectionEnabled
            && DefinitionsUpToDate && ServiceHealthy && ProductFound;
    }
}
