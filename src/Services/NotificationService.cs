/*
 * Keeps a capped, newest-first list of in-app notifications, persists it as indented JSON under
 * the user's local application data folder, and signals unread-count changes to listeners. One
 * lazily created instance loads the saved list on first access. Every public change to the list
 * goes through RunOnUi, so the collection is changed on the WPF dispatcher thread while one
 * exists, and each change is then written back to disk. Notification details are shown in a
 * dialog. When the notification's file matches a quarantine record, the user can choose to restore
 * it and allow it, or leave it blocked.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SolleTec.Base;
using SolleTec.Models;
using SolleTec.Localization;
using System.Windows;
using System.Windows.Threading;
using SolleTec.Views;
using System.Collections.Generic;

namespace SolleTec.Services
{
    /// <summary>
    /// Service for managing application notifications
    /// </summary>
    public class NotificationService
    {
        /// <summary>
        /// Created on the first read of Instance and shared by all callers after that.
        /// </summary>
        private static NotificationService _instance;
        /// <summary>
        /// Guards only the creation of _instance in Instance, so two threads reading it at the same
        /// time still build a single service.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Serialises the temp-file write and replace in SaveNotificationsSnapshot, because saves
        /// can run at once on the UI thread and on thread-pool threads.
        /// </summary>
        private static readonly object _saveLock = new object();
        
        /// <summary>
        /// The live list, newest entry at index 0 and never more than MaxNotifications long after
        /// an add or a load. Bindings observe this same object.
        /// </summary>
        private readonly ObservableCollection<Notification> _notifications;
        private readonly string _notificationsFilePath;
        /// <summary>
        /// Cap applied both when adding and when loading from disk. With 20 entries, one more add
        /// pushes the oldest one out.
        /// </summary>
        private const int MaxNotifications = 20;
        /// <summary>
        /// Toast switch read by AddNotification. It starts enabled and is only kept in memory, not
        /// saved with the notifications.
        /// </summary>
        private bool _notificationModeEnabled = true;
        /// <summary>
        /// When true, toasts are suppressed even if notification mode is on. Like the mode flag, it
        /// lasts only for this process.
        /// </summary>
        private bool _silentModeEnabled = false;

        public static NotificationService Instance
        {
            get
            {
                // The first check skips the lock on every call once the instance exists. The
                // second check inside the lock stops a thread that waited on the lock from
                // building a second instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new NotificationService();
                    }
                }
                return _instance;
            }
        }

        private NotificationService()
        {
            // The collection must exist before LoadNotifications runs, because loading fills it.
            _notifications = new ObservableCollection<Notification>();
            var notificationsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PeldanoAV", "Notifications");
            // CreateDirectory does nothing if the folder already exists, so the constructor can
            // run on every start.
            Directory.CreateDirectory(notificationsFolder);
            _notificationsFilePath = Path.Combine(notificationsFolder, "notifications.json");
            // Loading here means the first read of Instance also reads the JSON file from disk.
            LoadNotifications();
        }

        /// <summary>
        /// Gets all notifications
        /// </summary>
        public ObservableCollection<Notification> GetAllNotifications()
        {
            // Returns the live collection rather than a copy, so callers see later inserts and
            // removals. Changes made through this service are applied on the UI thread by RunOnUi.
            return _notifications;
        }

        /// <summary>
        /// Gets unread notification count
        /// </summary>
        public int GetUnreadCount()
        {
            // Counts over the whole list on each call. After an add it is at most MaxNotifications
            // items.
            return _notifications.Count(n => !n.IsRead);
        }

        /// <summary>
        /// Adds a new notification
        /// </summary>
        public void AddNotification(
            string title,
            string message,
            NotificationType type,
            bool showToast = true,
            NotificationPriority priority = NotificationPriority.Normal,
            string filePath = null,
            string threatName = null,
            string threatLevel = null,
            string actionTaken = null,
            string processName = null,
            int? processId = null,
            string details = null)
        {
            // Only covers building the item and scheduling the UI action. An exception thrown
            // later, when a deferred action runs through BeginInvoke, is raised on the dispatcher
            // and not caught by this block.
            try
            {
                var notification = new Notification
                {
                    Title = title,
                    Message = message,
                    Type = type,
                    Priority = priority,
                    Timestamp = DateTime.Now,
                    IsRead = false,
                    FilePath = filePath,
                    ThreatName = threatName,
                    ThreatLevel = threatLevel,
                    ActionTaken = actionTaken,
                    ProcessName = processName,
                    ProcessId = processId,
                    Details = details
                };

                // Threat notifications and High or Critical priorities are queued at Send, the
                // highest dispatcher priority, so they jump ahead of other queued UI work. For
                // example, NotifyScanComplete with 3 threats passes High and gets Send, while 0
                // threats passes Normal.
                var dispatcherPriority = type == NotificationType.ThreatDetected || priority == NotificationPriority.Critical || priority == NotificationPriority.High
                    ? DispatcherPriority.Send
                    : DispatcherPriority.Normal;

                RunOnUi(() =>
                {
                    // Inserting at index 0 keeps the newest item first. That same order is saved
                    // to disk and read back by LoadNotifications.
                    _notifications.Insert(0, notification);

                    // Trims from the end, where the oldest entries sit. A list of 20 becomes 21
                    // after the insert and drops back to 20 here.
                    while (_notifications.Count > MaxNotifications)
                        _notifications.RemoveAt(_notifications.Count - 1);

                    // A toast is shown only when the caller asked for one, notification mode is on
                    // and silent mode is off. The item is added to the list in every case.
                    if (showToast && _notificationModeEnabled && !_silentModeEnabled)
                        ShowToastNotification(notification);
                    OnNotificationCountChanged?.Invoke(this, GetUnreadCount());
                    LoggingService.LogInfo($"Notification added: {title}", "NotificationService");

                    // The copy is taken on the current thread before handing off, so the
                    // thread-pool save never enumerates the live collection while the UI changes
                    // it.
                    var snapshot = _notifications.ToList();
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => SaveNotificationsSnapshot(snapshot));
                }, dispatcherPriority);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to add notification", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Creates and shows the toast on the dispatcher thread. If no application dispatcher
        /// exists, it returns without showing anything.
        /// </summary>
        private void ShowToastNotification(Notification notification)
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                    return;

                // Covers the case where RunOnUi ran the action inline off the UI thread, for
                // example during dispatcher shutdown. The window is then built through BeginInvoke
                // instead of directly.
                if (dispatcher.CheckAccess())
                {
                    var toast = new ToastNotification(notification);
                    toast.Show();
                }
                else
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        var toast = new ToastNotification(notification);
                        toast.Show();
                    }), DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to show toast notification", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Runs the action at once when already on the dispatcher thread. Otherwise it queues the
        /// action asynchronously at the given priority, so callers on other threads return before
        /// the action has run.
        /// </summary>
        private static void RunOnUi(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no dispatcher, or one that is shutting down, the action runs inline on the
            // calling thread instead of being queued where it might never run.
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                action();
                return;
            }

            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action, priority);
        }

        /// <summary>
        /// Marks a notification as read
        /// </summary>
        public void MarkAsRead(string notificationId)
        {
            try
            {
                // Marking happens inside the UI action. When called from another thread, the
                // change and the count event occur after this method returns.
                RunOnUi(() =>
                {
                    var notification = _notifications.FirstOrDefault(n => n.Id == notificationId);
                    // An already-read or unknown Id changes nothing, so no save happens and no
                    // event is raised.
                    if (notification != null && !notification.IsRead)
                    {
                        notification.IsRead = true;
                        // Saves synchronously on the current thread, unlike AddNotification, which
                        // saves on the thread pool.
                        SaveNotifications();
                        OnNotificationCountChanged?.Invoke(this, GetUnreadCount());
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to mark notification as read", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Marks all notifications as read
        /// </summary>
        public void MarkAllAsRead()
        {
            try
            {
                RunOnUi(() =>
                {
                    int count = 0;
                    // ToList snapshots the unread items before setting IsRead, so the filter is
                    // not re-evaluated while the items change.
                    foreach (var notification in _notifications.Where(n => !n.IsRead).ToList())
                    {
                        notification.IsRead = true;
                        count++;
                    }
                    if (count > 0)
                    {
                        LoggingService.LogDebug($"Marking {count} notifications as read", "NotificationService");
                        SaveNotifications();
                        // Passes 0 directly rather than recounting, because every item in the list
                        // has just been marked read.
                        OnNotificationCountChanged?.Invoke(this, 0);
                        LoggingService.LogUserAction($"Marked {count} notifications as read", "NotificationService");
                    }
                    else
                    {
                        LoggingService.LogDebug("No unread notifications to mark as read", "NotificationService");
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to mark all as read", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Clears all notifications
        /// </summary>
        public void ClearAll()
        {
            try
            {
                RunOnUi(() =>
                {
                    var count = _notifications.Count;
                    // The empty list is still saved, so the JSON file becomes an empty array
                    // rather than being deleted.
                    _notifications.Clear();
                    SaveNotifications();
                    OnNotificationCountChanged?.Invoke(this, 0);
                    LoggingService.LogUserAction($"Cleared {count} notifications", "NotificationService");
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to clear notifications", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Removes a specific notification
        /// </summary>
        public void RemoveNotification(string notificationId)
        {
            try
            {
                RunOnUi(() =>
                {
                    var notification = _notifications.FirstOrDefault(n => n.Id == notificationId);
                    if (notification != null)
                    {
                        // Captured before removal. Dropping a read item leaves the unread count
                        // unchanged, so the event fires only when the removed item was unread.
                        bool wasUnread = !notification.IsRead;
                        _notifications.Remove(notification);
                        SaveNotifications();
                        if (wasUnread)
                            OnNotificationCountChanged?.Invoke(this, GetUnreadCount());
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to remove notification", "NotificationService", ex);
            }
        }

        public Notification GetNotification(string notificationId)
        {
            // Null or blank Ids return null without scanning. The lookup reads the collection on
            // the calling thread.
            if (string.IsNullOrWhiteSpace(notificationId))
                return null;

            return _notifications.FirstOrDefault(n => n.Id == notificationId);
        }

        /// <summary>
        /// Returns the first quarantine record whose original path matches the notification's file
        /// path, ignoring case. It returns null for a blank path, no match or a failing lookup, and
        /// any such null sends the caller to the plain details dialog.
        /// </summary>
        private static QuarantineLogEntry FindQuarantineEntry(string originalPath)
        {
            if (string.IsNullOrWhiteSpace(originalPath))
                return null;

            try
            {
                var all = QuarantineService.GetAllQuarantinedFiles();
                return all?.FirstOrDefault(q =>
                    !string.IsNullOrWhiteSpace(q.OriginalPath) &&
                    string.Equals(q.OriginalPath, originalPath, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                // Failure is only logged as a warning, so a broken quarantine lookup never stops
                // the details dialog from showing.
                LoggingService.LogWarning($"Karantina kaydi aranamadi: {ex.Message}", "NotificationService");
                return null;
            }
        }

        /// <summary>
        /// The user's Yes means restore and allow the file. Any other answer, including closing the
        /// dialog, leaves the file quarantined and is logged as a security event.
        /// </summary>
        private void ShowReversibleDecision(Notification notification, string title, string body, MessageBoxImage icon, QuarantineLogEntry entry)
        {
            var keepIt = MessageBoxService.Show(
                body + Environment.NewLine + Environment.NewLine + Localizer.Get("ThreatDecisionPrompt"),
                title,
                MessageBoxButton.YesNo,
                icon);

            if (keepIt != MessageBoxResult.Yes)
            {
                LoggingService.LogSecurity(
                    $"Kullanici karari: ENGELLI KALSIN | tehdit={notification.ThreatName} | dosya={notification.FilePath}",
                    "ThreatDecision");
                return;
            }

            try
            {
                // Restores using the record's stored file name and original path. A null result is
                // treated the same as a failed one.
                var result = QuarantineService.RestoreFile(entry.EncryptedFileName, entry.OriginalPath);

                if (result != null && result.Success)
                {
                    LoggingService.LogSecurity(
                        $"Kullanici karari: IZIN VER (geri yuklendi) | tehdit={notification.ThreatName} | dosya={entry.OriginalPath}",
                        "ThreatDecision");

                    // Uses the path reported by the restore when present, otherwise the original
                    // path. That path is added to AllowedThreatsStore together with the threat
                    // name.
                    var restoredPath = result.RestoredPath ?? entry.OriginalPath;
                    AllowedThreatsStore.Allow(restoredPath, notification.ThreatName);
                    MessageBoxService.ShowInfo(
                        Localizer.Format("ThreatDecisionRestored", restoredPath),
                        title);
                }
                else
                {
                    // Falls back to a localized generic text when the result is null or carries no
                    // error message.
                    var reason = result?.ErrorMessage ?? Localizer.Get("CommonUnknown");
                    LoggingService.LogWarning(
                        $"Izin Ver basarisiz | dosya={entry.OriginalPath} | hata={reason}",
                        "ThreatDecision");
                    MessageBoxService.ShowError(
                        Localizer.Format("ThreatDecisionRestoreFailed", reason),
                        title);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Izin Ver islemi basarisiz", "ThreatDecision", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("ThreatDecisionRestoreFailed", ex.Message),
                    title);
            }
        }

        public void ShowNotificationDetails(string notificationId)
        {
            try
            {
                var notification = GetNotification(notificationId);
                if (notification == null)
                    return;

                // Marks the item read before showing a modal dialog. When called off the UI
                // thread, the marking itself is queued.
                MarkAsRead(notificationId);

                // The message body starts with the UI-formatted text. Each labelled line after it
                // appears only when its value is non-blank, as AddDetailLine checks, so a
                // notification with no file or process shows just the message.
                var ui = ContainmentUiLocalizer.FormatNotificationForUi(notification);
                var lines = new List<string> { ui.Message };
                AddDetailLine(lines, Localizer.Get("NotificationDetailThreat"), ContainmentUiLocalizer.LocalizeThreatName(notification.ThreatName));
                AddDetailLine(lines, Localizer.Get("NotificationDetailLevel"), ContainmentUiLocalizer.LocalizeThreatLevel(notification.ThreatLevel));
                AddDetailLine(lines, Localizer.Get("NotificationDetailAction"), ContainmentUiLocalizer.LocalizeActionTaken(notification.ActionTaken));
                AddDetailLine(lines, Localizer.Get("NotificationDetailFile"), notification.FilePath);
                AddDetailLine(lines, Localizer.Get("NotificationDetailProcess"), notification.ProcessName);
                // The PID line is added only when an id was recorded.
                if (notification.ProcessId.HasValue)
                    AddDetailLine(lines, Localizer.Get("NotificationDetailPid"), notification.ProcessId.Value.ToString());

                var icon = notification.Type == NotificationType.ThreatDetected
                    ? MessageBoxImage.Error
                    : MessageBoxImage.Information;

                // A quarantine match replaces the plain OK dialog with the restore decision and
                // skips opening Explorer.
                var quarantineEntry = FindQuarantineEntry(notification.FilePath);
                if (quarantineEntry != null)
                {
                    ShowReversibleDecision(notification, ui.Title, string.Join(Environment.NewLine, lines), icon, quarantineEntry);
                    return;
                }

                MessageBoxService.Show(string.Join(Environment.NewLine, lines), ui.Title, MessageBoxButton.OK, icon);

                // Explorer is opened only after the OK dialog closes, and only if the file still
                // exists on disk.
                if (!string.IsNullOrWhiteSpace(notification.FilePath) && File.Exists(notification.FilePath))
                {
                    // Double quotes are removed so the path cannot end the quoted /select argument
                    // early.
                    var safeFilePath = notification.FilePath.Replace("\"", string.Empty);
                    var psi = new System.Diagnostics.ProcessStartInfo(
                        SistemAraci.Yol("explorer.exe"),
                        $"/select,\"{safeFilePath}\"")
                    {
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to show notification details", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Skips null, empty or whitespace values, so the dialog never shows a label with nothing
        /// after it.
        /// </summary>
        private static void AddDetailLine(List<string> lines, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                lines.Add($"{label}: {value}");
        }

        /// <summary>
        /// Loads notifications from disk
        /// </summary>
        private void LoadNotifications()
        {
            try
            {
                // A missing file leaves the list empty. That is the normal case on first run.
                if (File.Exists(_notificationsFilePath))
                {
                    var json = File.ReadAllText(_notificationsFilePath);
                    var notifications = JsonConvert.DeserializeObject<System.Collections.Generic.List<Notification>>(json);
                    // The JSON text "null" deserialises to a null list and is skipped, leaving the
                    // list as it was.
                    if (notifications != null)
                    {
                            // Add to ObservableCollection (load up to MaxNotifications)
                            _notifications.Clear();
                            // Takes the first MaxNotifications entries in file order. Because
                            // saves write newest first, these are the most recent ones.
                            foreach (var notification in notifications.Take(MaxNotifications))
                            {
                                // Null array elements are dropped, and entries without an Id get a
                                // new GUID, so the Id lookups in MarkAsRead and RemoveNotification
                                // can find them.
                                if (notification != null)
                                {
                                    // Ensure Id exists for old notifications
                                    if (string.IsNullOrEmpty(notification.Id))
                                        notification.Id = Guid.NewGuid().ToString();
                                    _notifications.Add(notification);
                                }
                            }
                            int unreadCount = _notifications.Count(n => !n.IsRead);
                            LoggingService.LogInfo($"Loaded {_notifications.Count} notifications ({unreadCount} unread) from {_notificationsFilePath}", "NotificationService");
                    }
                }
                else
                {
                    LoggingService.LogDebug($"Notifications file not found at {_notificationsFilePath}, starting with empty list", "NotificationService");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load notifications", "NotificationService", ex);
                // A corrupt or unreadable file leaves the service empty rather than half-filled.
                // The file is not rewritten until the next change is saved.
                _notifications.Clear();
            }
        }

        /// <summary>
        /// Saves notifications to disk
        /// </summary>
        private void SaveNotifications()
        {
            // UI thread'den çağrılırken snapshot al
            SaveNotificationsSnapshot(_notifications.ToList());
        }

        /// <summary>
        /// Serialises outside the lock, then writes to a .tmp file and swaps it in. File.Replace is
        /// used when the target exists and File.Move when it does not, because Replace needs an
        /// existing target. A crash during the write leaves the earlier JSON file in place.
        /// </summary>
        private void SaveNotificationsSnapshot(System.Collections.Generic.IList<Notification> snapshot)
        {
            try
            {
                // A null snapshot is ignored, so the file on disk is left unchanged.
                if (snapshot == null) return;
                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                lock (_saveLock)
                {
                    var tmp = _notificationsFilePath + ".tmp";
                    File.WriteAllText(tmp, json);
                    if (File.Exists(_notificationsFilePath))
                        File.Replace(tmp, _notificationsFilePath, null);
                    else
                        File.Move(tmp, _notificationsFilePath);
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save notifications", "NotificationService", ex);
            }
        }

        /// <summary>
        /// Event raised when notification count changes
        /// </summary>
        public event EventHandler<int> OnNotificationCountChanged;

        /// <summary>
        /// Helper method to create and show a threat notification
        /// </summary>
        public void NotifyThreatDetected(string fileName, string filePath = null, string threatName = null, string threatLevel = null)
        {
            // Marked Critical, so the add is dispatched at Send priority and a toast is requested.
            // Whether it appears still depends on the mode and silent flags.
            AddNotification(
                Localizer.Get("NotificationThreatDetectedTitle"),
                Localizer.Format("NotificationThreatDetectedMessageFormat", fileName),
                NotificationType.ThreatDetected,
                showToast: true,
                priority: NotificationPriority.Critical,
                filePath: filePath,
                threatName: threatName,
                threatLevel: threatLevel,
                actionTaken: Localizer.Get("NotificationActionDetected"));
        }

        /// <summary>
        /// Helper method to create and show a quarantined threat notification
        /// </summary>
        public void NotifyThreatQuarantined(string fileName, string filePath = null, string threatName = null, string threatLevel = null)
        {
            // Uses the same type and priority as a detection and differs only in title, message
            // and recorded action.
            AddNotification(
                Localizer.Get("NotificationThreatQuarantinedTitle"),
                Localizer.Format("NotificationThreatQuarantinedMessageFormat", fileName),
                NotificationType.ThreatDetected,
                showToast: true,
                priority: NotificationPriority.Critical,
                filePath: filePath,
                threatName: threatName,
                threatLevel: threatLevel,
                actionTaken: Localizer.Get("NotificationActionQuarantined"));
        }

        /// <summary>
        /// Helper method to create a scan complete notification
        /// </summary>
        public void NotifyScanComplete(int filesScanned, int threatsFound)
        {
            // Single is chosen only for exactly one threat. Both 0 and 2 or more use the plural
            // key.
            string messageKey = threatsFound == 1
                ? "NotificationScanCompleteMessageSingle"
                : "NotificationScanCompleteMessagePlural";
            var message = Localizer.Format(messageKey, filesScanned, threatsFound);
            AddNotification(
                Localizer.Get("NotificationScanCompleteTitle"),
                message,
                NotificationType.ScanComplete,
                showToast: true,
                priority: threatsFound > 0 ? NotificationPriority.High : NotificationPriority.Normal);
        }

        /// <summary>
        /// Helper method to create an update notification
        /// </summary>
        public void NotifyUpdateAvailable(string version)
        {
            AddNotification(
                Localizer.Get("NotificationUpdateAvailableTitle"),
                Localizer.Format("NotificationUpdateAvailableMessageFormat", version),
                NotificationType.UpdateAvailable,
                showToast: true,
                priority: NotificationPriority.Normal);
        }

        /// <summary>
        /// Helper method to create a USB detection notification
        /// </summary>
        public void NotifyUsbDetected(string driveLetter)
        {
            AddNotification(
                Localizer.Get("NotificationUsbDetectedTitle"),
                Localizer.Format("NotificationUsbDetectedMessageFormat", driveLetter),
                NotificationType.UsbDetected,
                showToast: true,
                priority: NotificationPriority.Normal);
        }

        /// <summary>
        /// Helper method to create a system alert notification
        /// </summary>
        public void NotifySystemAlert(string message)
        {
            // High priority means the add is queued at Send, ahead of other pending UI work.
            AddNotification(
                Localizer.Get("NotificationSystemAlertTitle"),
                message,
                NotificationType.SystemAlert,
                showToast: true,
                priority: NotificationPriority.High);
        }

        /// <summary>
        /// Helper method to create an info notification
        /// </summary>
        public void NotifyInfo(string title, string message)
        {
            // Low priority still dispatches at Normal, because only High, Critical or a threat
            // type map to Send.
            AddNotification(
                title,
                message,
                NotificationType.Info,
                showToast: true,
                priority: NotificationPriority.Low);
        }

        /// <summary>
        /// Sets notification mode enabled/disabled
        /// </summary>
        public void SetNotificationMode(bool enabled)
        {
            // Affects only notifications added after this call, and the flag is read without
            // locking.
            _notificationModeEnabled = enabled;
            LoggingService.LogInfo($"Notification mode set to: {enabled}", "NotificationService");
        }

        /// <summary>
        /// Sets silent mode enabled/disabled (suppresses toast notifications)
        /// </summary>
        public void SetSilentMode(bool enabled)
        {
            // Existing toasts stay open. Only later adds check this flag.
            _silentModeEnabled = enabled;
            LoggingService.LogInfo($"Silent mode set to: {enabled}", "NotificationService");
        }

        /// <summary>
        /// Gets whether notifications are enabled
        /// </summary>
        public bool IsNotificationModeEnabled => _notificationModeEnabled;

        /// <summary>
        /// Gets whether silent mode is enabled
        /// </summary>
        public bool IsSilentModeEnabled => _silentModeEnabled;
    }
}
