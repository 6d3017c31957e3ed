/*
 * Shows the blocked tracker domains held by TrackerBlockingService, along with total, this-month
 * and today counts, and lets the user add a custom domain or unblock the selected one. On load,
 * and again after each successful add or remove, LoadBlockedTrackers rebuilds the grid's
 * collection from the service and LoadStatistics refreshes the three counters. The view is
 * reloaded, not edited in place. The new-domain text box uses the localized placeholder string as
 * its empty state: the focus handlers swap it in and out, and AddNew_Click treats that text as no
 * input. BlockedTrackerDisplay is the row model bound to the grid and supplies preformatted date
 * strings.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolleTec.Services;
using SolleTec.Localization;
using SolleTec.Controls;
using SolleTec.Views;

namespace SolleTec.Views
{
    public partial class TrackersBlockedWindow : Window
    {
        /// <summary>
        /// A new collection is built on every load and handed to the grid as its ItemsSource; it
        /// stays null until the first load runs.
        /// </summary>
        private ObservableCollection<BlockedTrackerDisplay> blockedTrackers;

        public TrackersBlockedWindow()
        {
            InitializeComponent();
            // Loading waits for the Loaded event, so the service is queried only once the window
            // is being shown.
            this.Loaded += TrackersBlockedWindow_Loaded;
            this.StateChanged += TrackersBlockedWindow_StateChanged;
        }

        private void TrackersBlockedWindow_StateChanged(object sender, EventArgs e)
        {
        }

        private void TrackersBlockedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadBlockedTrackers catches its own exceptions, so a failure there still lets the
            // statistics load.
            LoadBlockedTrackers();
            LoadStatistics();
        }

        /// <summary>
        /// Newest blocks come first because rows are ordered by BlockedAt descending. On any
        /// exception the error is logged and shown, and the previous collection and visibility stay
        /// as they were.
        /// </summary>
        private void LoadBlockedTrackers()
        {
            try
            {
                // الحصول على قائمة المتتبعات المحمية
                var trackerList = TrackerBlockingService.Instance.LoadBlockedTrackers();
                
                // تحويلها إلى نموذج العرض
                blockedTrackers = new ObservableCollection<BlockedTrackerDisplay>(
                    trackerList.Trackers
                        .OrderByDescending(t => t.BlockedAt)
                        .Select(t => new BlockedTrackerDisplay
                        {
                            Domain = t.Domain,
                            Name = t.Name,
                            Category = t.Category,
                            BlockCount = t.BlockCount,
                            BlockedAt = t.BlockedAt,
                            LastBlockedAt = t.LastBlockedAt
                        })
                );

                // The grid and the no-data text are mutually exclusive, so an empty list shows the
                // message instead of an empty grid.
                dgTrackers.ItemsSource = blockedTrackers;
                
                // إظهار رسالة إذا لم توجد متتبعات
                if (!blockedTrackers.Any())
                {
                    txtNoData.Visibility = Visibility.Visible;
                    dgTrackers.Visibility = Visibility.Collapsed;
                }
                else
                {
                    txtNoData.Visibility = Visibility.Collapsed;
                    dgTrackers.Visibility = Visibility.Visible;
                }

                LoggingService.LogInfo($"Loaded {blockedTrackers.Count} blocked trackers", "TrackersBlockedWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load blocked trackers", "TrackersBlockedWindow", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("TrackersBlockedLoadErrorMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Failures here are only logged, with no message box, so the three labels keep whatever
        /// text they last had.
        /// </summary>
        private void LoadStatistics()
        {
            try
            {
                var stats = TrackerBlockingService.Instance.GetStatistics();

                lblTotal.Text = stats.TotalBlocked.ToString();
                lblThisMonth.Text = stats.BlockedThisMonth.ToString();
                lblToday.Text = stats.BlockedToday.ToString();

                LoggingService.LogInfo("Tracker statistics loaded", "TrackersBlockedWindow");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load tracker statistics", "TrackersBlockedWindow", ex);
            }
        }

        private void AddNew_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string domain = txtNewDomain.Text.Trim();
                // The text box holds this placeholder while it is empty and unfocused, so matching
                // it counts as no input, just like blank text.
                string placeholder = Localizer.Get("TrackersBlockedPlaceholder");

                // التحقق من صحة النطاق
                if (string.IsNullOrWhiteSpace(domain) || domain == placeholder)
                {
                    MessageBoxService.ShowWarning(
                        Localizer.Get("TrackersBlockedInvalidDomainMessage"),
                        Localizer.Get("TrackersBlockedInvalidDomainTitle"));
                    txtNewDomain.Focus();
                    return;
                }

                // إزالة البروتوكول و www إن وجدا
                domain = domain.Replace("https://", "").Replace("http://", "");
                if (domain.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                {
                    domain = domain.Substring(4);
                }

                // تأكيد الإضافة
                if (MessageBoxService.ShowQuestion(Localizer.Format("TrackersBlockedConfirmAddMessage", domain), Localizer.Get("TrackersBlockedConfirmAddTitle")) == MessageBoxResult.Yes)
                {
                    // إضافة المتتبع
                    TrackerBlockingService.Instance.AddTrackerToDatabase(domain, domain, "Custom", "Medium");
                    // The domain is written to the database first and then blocked, using the
                    // domain as its own name and "Custom" as the category. If either call throws,
                    // the catch below reports it and the list is not refreshed.
                    TrackerBlockingService.Instance.BlockTracker(domain, domain, "Custom");

                    // إعادة تعيين الحقل
                    txtNewDomain.Text = placeholder;
                    // Setting Text in code does not raise the focus handlers, so the placeholder
                    // and its muted brush are restored here by hand to match the LostFocus state.
                    txtNewDomain.Foreground = ThemeBrush("AppTextMutedBrush", Brushes.Gray);

                    // تحديث القائمة
                    LoadBlockedTrackers();
                    // Both reloads run only after a confirmed add, so the grid and the counters
                    // show the new entry before the success message appears.
                    LoadStatistics();

                    MessageBoxService.ShowInfo(
                        Localizer.Format("TrackersBlockedAddedMessage", domain),
                        Localizer.Get("TrackersBlockedAddedTitle"));

                    LoggingService.LogUserAction($"Added custom tracker: {domain}", "TrackersBlockedWindow", "UserAction");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to add tracker", "TrackersBlockedWindow", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("TrackersBlockedAddFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// A grid selection is required, and its Domain is the key passed to the service.
        /// </summary>
        private void Exclude_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedItem = dgTrackers.SelectedItem as BlockedTrackerDisplay;

                if (selectedItem != null)
                {
                    // تأكيد الإزالة
                    if (MessageBoxService.ShowQuestion(
                        Localizer.Format("TrackersBlockedConfirmRemoveMessage", selectedItem.Domain),
                        Localizer.Get("TrackersBlockedConfirmRemoveTitle")) == MessageBoxResult.Yes)
                    {
                        // إزالة المتتبع (إلغاء حظره)
                        TrackerBlockingService.Instance.RemoveTrackerFromDatabase(selectedItem.Domain);

                        // تحديث القائمة
                        LoadBlockedTrackers();
                        // selectedItem still refers to the row captured before the reload, so its
                        // Domain stays valid for the message and log after the collection is
                        // replaced.
                        LoadStatistics();

                        MessageBoxService.ShowInfo(
                            Localizer.Format("TrackersBlockedRemovedMessage", selectedItem.Domain),
                            Localizer.Get("TrackersBlockedRemovedTitle"));

                        LoggingService.LogUserAction($"Removed tracker: {selectedItem.Domain}", "TrackersBlockedWindow", "UserAction");
                    }
                }
                else
                {
                    MessageBoxService.ShowInfo(
                        Localizer.Get("TrackersBlockedSelectToExcludeMessage"),
                        Localizer.Get("CommonNoSelectionTitle"));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to exclude tracker", "TrackersBlockedWindow", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("TrackersBlockedExcludeFailedMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// The text is cleared only when it exactly equals the placeholder, so text the user typed
        /// survives refocusing.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            string placeholder = Localizer.Get("TrackersBlockedPlaceholder");
            if (sender is TextBox textBox && textBox.Text == placeholder)
            {
                textBox.Text = "";
                textBox.Foreground = ThemeBrush("AppTextPrimaryBrush", Brushes.Black);
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            string placeholder = Localizer.Get("TrackersBlockedPlaceholder");
            // Blank or whitespace-only text is treated as empty and replaced by the placeholder in
            // the muted brush.
            if (sender is TextBox textBox && string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = placeholder;
                textBox.Foreground = ThemeBrush("AppTextMutedBrush", Brushes.Gray);
            }
        }

        private Brush ThemeBrush(string key, Brush fallback)
        {
            // TryFindResource looks up the element tree and then the application resources. A
            // missing key, or a resource that is not a Brush, gives null, and the fallback is used
            // instead.
            return TryFindResource(key) as Brush ?? fallback;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is not pressed, so it is called only while the
            // button is down.
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }
    }

    /// <summary>
    /// نموذج البيانات لعرض المتتبعات المحظورة
    /// </summary>
    public class BlockedTrackerDisplay
    {
        public string Domain { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public int BlockCount { get; set; }
        public DateTime BlockedAt { get; set; }
        public DateTime LastBlockedAt { get; set; }

        /// <summary>
        /// Custom format with a 24-hour clock at minute precision.
        /// </summary>
        public string BlockedAtFormatted => BlockedAt.ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// DateTime.MinValue, the default for an unset DateTime, is shown as the localized
        /// not-available text instead of a date.
        /// </summary>
        public string LastBlockedFormatted => LastBlockedAt != DateTime.MinValue 
            ? LastBlockedAt.ToString("yyyy-MM-dd HH:mm")
            : Localizer.Get("CommonNotAvailable");
    }
}
