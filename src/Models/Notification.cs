using System;

namespace SolleTec.Models
{
    /// <summary>
    /// Type picks TypeIcon and TypeColor; a type with no case of its own gets the default glyph and
    /// blue.
    /// </summary>
    public enum NotificationType
    {
        Info,
        Success,
        Error,
        SystemAlert,
        ThreatDetected,
        ScanComplete,
        UpdateAvailable,
        UsbDetected
    }

    public enum NotificationPriority
    {
        Low,
        Normal,
        High,
        Critical
    }

    /// <summary>One entry of the notification list, stored in notifications.json.</summary>
    public class Notification
    {
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public NotificationPriority Priority { get; set; } = NotificationPriority.Normal;
        /// <summary>
        /// Local time when the object is created; an entry read back from notifications.json gets
        /// the stored value.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public bool IsRead { get; set; }
        public string FilePath { get; set; }
        public string ThreatName { get; set; }
        public string ThreatLevel { get; set; }
        public string ActionTaken { get; set; }
        public string ProcessName { get; set; }
        /// <summary>
        /// Null when the notification concerns no process.
        /// </summary>
        public int? ProcessId { get; set; }
        public string Details { get; set; }

        /// <summary>The glyph shown in the toast's icon circle.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string TypeIcon
        {
            get
            {
                // Worked out from Type on each read and, being JsonIgnore, not written to
                // notifications.json.
                switch (Type)
                {
                    case NotificationType.ThreatDetected: return "\u26A0";
                    case NotificationType.Error: return "\u2716";
                    case NotificationType.Success:
                    case NotificationType.ScanComplete: return "\u2714";
                    case NotificationType.UpdateAvailable: return "\u21BB";
                    case NotificationType.UsbDetected: return "\u2301";
                    case NotificationType.SystemAlert: return "\u26A1";
                    default: return "\u2139";
                }
            }
        }

        /// <summary>The colour of the toast's icon circle, as a #RRGGBB string.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string TypeColor
        {
            get
            {
                switch (Type)
                {
                    case NotificationType.ThreatDetected:
                    // Threats and errors share the same red.
                    case NotificationType.Error: return "#DC2626";
                    case NotificationType.Success:
                    case NotificationType.ScanComplete: return "#16A34A";
                    case NotificationType.SystemAlert: return "#F59E0B";
                    case NotificationType.UpdateAvailable: return "#7C3AED";
                    // Info and UsbDetected fall through to blue.
                    default: return "#2563EB";
                }
            }
        }
    }
}
