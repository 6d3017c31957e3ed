/*
 * Shows the notifications and unread count held by the NotificationService singleton, and lets the
 * user open one, mark all as read or clear them all. After every change made here,
 * LoadNotifications re-reads the whole list and count from the service instead of editing the
 * bound items. Service and language events are subscribed only while the control is loaded and are
 * removed on unload, so the singleton's handler lists do not keep an unloaded dropdown alive.
 * Closing is only signalled through OnClose, and the host decides how to dismiss the control.
 */
using System;
using System.Windows;
using SolleTec.Models;
using SolleTec.Services;
using SolleTec.Localization;
using System.Windows.Input;
using System.Windows.Controls;

namespace SolleTec.Views
{
    public partial class NotificationDropdown : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Raised by the close button. The control does not hide or remove itself, so a host must
        /// handle this event to dismiss it.
        /// </summary>
        public event EventHandler OnClose;

        public NotificationDropdown()
        {
            InitializeComponent();

            // Load notifications
            Loaded += NotificationDropdown_Loaded;
            // Loaded and Unloaded can fire more than once as the control enters and leaves the
            // visual tree. Each Loaded subscription is paired with an unsubscribe here, so at most
            // one copy of each handler stays attached.
            Unloaded += NotificationDropdown_Unloaded;
        }

        private void NotificationDropdown_Loaded(object sender, RoutedEventArgs e)
        {
            LoadNotifications();

            // Subscribe to notification count changes
            NotificationService.Instance.OnNotificationCountChanged += OnNotificationCountChanged;
            LanguageManager.LanguageChanged += OnLanguageChanged;
        }

        private void NotificationDropdown_Unloaded(object sender, RoutedEventArgs e)
        {
            NotificationService.Instance.OnNotificationCountChanged -= OnNotificationCountChanged;
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Rebinds ItemsSource to a fresh list from the service on each call. On failure the error
        /// is only logged, and the previous list, count text and empty state are left as they were.
        /// </summary>
        private void LoadNotifications()
        {
            try
            {
                var notifications = NotificationService.Instance.GetAllNotifications();
                NotificationsList.ItemsSource = notifications;

                var unreadCount = NotificationService.Instance.GetUnreadCount();
                // A count of zero uses a separate "none" text. Any other value, such as 3, is
                // passed into the formatted count string.
                txtUnreadCount.Text = unreadCount == 0
                    ? Localizer.Get("NotificationUnreadNone")
                    : Localizer.Format("NotificationUnreadCount", unreadCount);

                // Show/hide empty state
                EmptyState.Visibility = notifications.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load notifications", "NotificationDropdown", ex);
            }
        }

        /// <summary>
        /// The count passed in is not used, because both the count and the list are re-read from
        /// the service. BeginInvoke queues the work on the control's dispatcher, so the UI is
        /// touched on its own thread whichever thread raised the event.
        /// </summary>
        private void OnNotificationCountChanged(object sender, int unreadCount)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateUnreadCount();
                LoadNotifications();
            }));
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Only the count text is re-localized here. The list items are not rebound.
            Dispatcher.BeginInvoke(new Action(UpdateUnreadCount));
        }

        private void UpdateUnreadCount()
        {
            var unreadCount = NotificationService.Instance.GetUnreadCount();
            txtUnreadCount.Text = unreadCount == 0
                ? Localizer.Get("NotificationUnreadNone")
                : Localizer.Format("NotificationUnreadCount", unreadCount);
        }

        private void NotificationItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a Border whose Tag holds a string id is handled. Clicks from any other sender
            // are ignored.
            if (sender is Border border && border.Tag is string notificationId)
            {
                try
                {
                    NotificationService.Instance.ShowNotificationDetails(notificationId);
                    // Reloads after showing the details so that the list and count reflect
                    // whatever the service changed.
                    LoadNotifications();

                    LoggingService.LogUserAction($"Notification clicked: {notificationId}", "NotificationDropdown", "UserAction");
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to handle notification click", "NotificationDropdown", ex);
                }
            }
        }

        private void MarkAllAsRead_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NotificationService.Instance.MarkAllAsRead();
                LoadNotifications();
                LoggingService.LogUserAction("Marked all notifications as read", "NotificationDropdown", "UserAction");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to mark all as read", "NotificationDropdown", ex);
                MessageBoxService.ShowError(Localizer.Format("NotificationMarkAllReadErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is cleared unless the user confirms. Declining leaves the list untouched
                // and logs nothing.
                var result = MessageBoxService.ShowConfirmation(
                    Localizer.Get("NotificationClearAllConfirmMessage"), Localizer.Get("NotificationClearAllConfirmTitle"));

                if (result)
                {
                    NotificationService.Instance.ClearAll();
                    LoadNotifications();
                    LoggingService.LogUserAction("Cleared all notifications", "NotificationDropdown", "UserAction");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to clear notifications", "NotificationDropdown", ex);
                MessageBoxService.ShowError(Localizer.Format("NotificationClearAllErrorMessage", ex.Message), Localizer.Get("CommonErrorTitle"));
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            OnClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
