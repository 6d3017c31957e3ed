/*
 * Pop-up windows that each show one Notification and stack upward from the bottom-right of the
 * work area. A static list holds the open toasts in the order they loaded. A new toast adds itself
 * to the list, sits above the combined height of the toasts before it, slides in from off-screen
 * and starts a one-shot auto-close timer. Hovering pauses closing, and leaving restarts a shorter
 * timer. On close a toast leaves the list and the remaining toasts are restacked so no gap
 * remains.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SolleTec.Models;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// ToastNotification.xaml için etkileşim mantığı
    /// </summary>
    public partial class ToastNotification : Window
    {
        /// <summary>
        /// Open toasts in load order, with index 0 lowest on screen. Both stacking methods depend
        /// on this order; entries are added on Loaded and removed on Closed.
        /// </summary>
        private static readonly List<ToastNotification> _openToasts = new();
        private const double ToastSpacing = 8;

        private readonly Notification _notification;
        /// <summary>
        /// Replaced with a new timer when the mouse leaves, and set to null once the window has
        /// closed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _autoCloseTimer;
        /// <summary>
        /// Set by the hover handlers; a timer tick while it is true leaves the toast open.
        /// </summary>
        private bool _isMouseOver;

        public ToastNotification(Notification notification)
        {
            InitializeComponent();

            // A null notification throws before any formatting reads it.
            _notification = notification ?? throw new ArgumentNullException(nameof(notification));

            var ui = ContainmentUiLocalizer.FormatNotificationForUi(notification);
            txtTitle.Text = ui.Title;
            txtMessage.Text = ui.Message;
            txtIcon.Text = notification.TypeIcon;

            // Renk uygula
            var typeColor = ColorConverter.ConvertFromString(notification.TypeColor) is Color color 
                ? color 
                : Colors.Gold;
            
            // The colour falls back to gold when the notification's colour string does not convert
            // to a Color. It tints the icon and, for toasts that are not high-risk, the accent
            // strip.
            IconBackground.Color = typeColor;
            ApplySeverityChrome(notification, typeColor);
        }

        /// <summary>
        /// Tehdit bildirimlerinde accent şeridi ve metin dolayı kırmızıya gelir.
        /// </summary>
        private void ApplySeverityChrome(Notification notification, Color typeColor)
        {
            // High risk means a threat-detected type or High or Critical priority. Only then do
            // the border, its thickness and the title change, so other toasts keep their XAML
            // defaults.
            var isHighRisk = notification.Type == NotificationType.ThreatDetected
                || notification.Priority == NotificationPriority.Critical
                || notification.Priority == NotificationPriority.High;

            AccentStrip.Background = new SolidColorBrush(isHighRisk
                ? (Color)ColorConverter.ConvertFromString("#DC2626")
                : typeColor);

            if (isHighRisk)
            {
                ToastRoot.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                ToastRoot.BorderThickness = new Thickness(1.5);
                txtTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lock (_openToasts)
            {
                // Registering before PositionWindow lets StackedOffsetBelow find this toast and
                // sum only the toasts loaded before it.
                _openToasts.Add(this);
            }
            // Closed is hooked on load, so the removal and restacking it triggers run only for
            // toasts that were registered.
            Closed += ToastNotification_Closed;

            PositionWindow();

            // Slide-in animasyonu - sağ taraftan
            // Ekranın sağ kenarına göre pozisyonla
            var screenWidth = SystemParameters.WorkArea.Right;
            var startX = screenWidth + 50; // Ekranın dışından başla
            // This overwrites the Left that PositionWindow set, so the slide starts off-screen and
            // runs to the same X that PositionWindow computes. Example: WorkArea.Right 1920 and
            // Width 360 give a start of 1970 and a target of 1540.
            Left = startX;

            var slideIn = (System.Windows.Media.Animation.Storyboard)FindResource("SlideIn");
            if (slideIn != null)
            {
                var targetX = screenWidth - Width - 20;

                // Animasyon değerlerini ayarla
                var animation = slideIn.Children[0] as System.Windows.Media.Animation.DoubleAnimation;
                // Only the first child animation is retargeted, so the storyboard's first child
                // must be the horizontal DoubleAnimation for From and To to take effect.
                if (animation != null)
                {
                    animation.From = startX;
                    animation.To = targetX;
                }

                slideIn.Begin(this);
            }

            // Auto-close timer (5 saniye normal, 7 saniye critical için)
            var closeSeconds = _notification.Priority == NotificationPriority.Critical ? 7 : 5;
            // Critical notifications stay 7 seconds and all others 5. The tick handler stops the
            // timer, so it fires only once.
            _autoCloseTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(closeSeconds)
            };
            _autoCloseTimer.Tick += AutoCloseTimer_Tick;
            _autoCloseTimer.Start();
        }

        private void PositionWindow()
        {
            try
            {
                Left = SystemParameters.WorkArea.Right - Width - 20;
                // ActualHeight can still be 0 before layout, so a value under 10 falls back to the
                // declared Height.
                var height = ActualHeight >= 10 ? ActualHeight : Height;
                // Example: WorkArea.Bottom 1040, height 100 and two earlier toasts 100 high give
                // an offset of 2 × (100 + 8) = 216, so Top = 1040 − 100 − 20 − 216 = 704.
                Top = SystemParameters.WorkArea.Bottom - height - 20
                    - StackedOffsetBelow(this);

                // Çalışma alanının dışına taşmasın
                if (Left < SystemParameters.WorkArea.Left)
                {
                    Left = SystemParameters.WorkArea.Left + 20;
                }
                // Once the stack reaches past the top of the work area, the toast is pinned 20
                // below that edge.
                if (Top < SystemParameters.WorkArea.Top)
                {
                    Top = SystemParameters.WorkArea.Top + 20;
                }
            }
            catch (Exception ex)
            {
                // Hata durumunda sağ alt köşede göster
                var workingArea = SystemParameters.WorkArea;
                // The fallback ignores stacking and puts the toast in the bottom-right corner.
                Left = workingArea.Right - Width - 20;
                Top = workingArea.Bottom - Height - 20;
                
                LoggingService.LogError($"Error positioning toast notification", nameof(ToastNotification), ex);
            }
        }

        /// <summary>
        /// Kendisinden önce açılan (hâlâ ekranda olan) toast'ların toplam panel yüksekliği + boşluk
        /// — yığılma yerine aşağı doğru sıralama.
        /// </summary>
        private static double StackedOffsetBelow(ToastNotification toast)
        {
            double offset = 0;
            lock (_openToasts)
            {
                // Walks the list in load order and stops at the given toast, so only earlier
                // toasts add height. A toast that is not in the list gets the sum of all of them.
                foreach (var other in _openToasts)
                {
                    if (ReferenceEquals(other, toast))
                        break;
                    var height = other.ActualHeight >= 10 ? other.ActualHeight : other.Height;
                    offset += height + ToastSpacing;
                }
            }
            return offset;
        }

        private void ToastNotification_Closed(object? sender, EventArgs e)
        {
            // The timer is stopped and dropped first, so no tick follows the close.
            _autoCloseTimer?.Stop();
            _autoCloseTimer = null;
            lock (_openToasts)
            {
                _openToasts.Remove(this);
            }
            // Restacking after removal closes the gap this toast leaves.
            ReflowOpenToasts();
        }

        private static void ReflowOpenToasts()
        {
            try
            {
                List<ToastNotification> snapshot;
                lock (_openToasts)
                {
                    // The list is copied under the lock so that Top can be set on each toast
                    // without holding the lock.
                    snapshot = new List<ToastNotification>(_openToasts);
                }

                var screen = SystemParameters.WorkArea;
                double offset = 0;
                foreach (var toast in snapshot)
                {
                    var height = toast.ActualHeight >= 10 ? toast.ActualHeight : toast.Height;
                    // Uses the same layout rule as PositionWindow, building bottom-up from index
                    // 0. Only Top is changed here; Left is kept.
                    toast.Top = screen.Bottom - height - 20 - offset;
                    offset += height + ToastSpacing;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogDebug($"Toast stack reflow skipped: {ex.Message}", nameof(ToastNotification));
            }
        }

        private void AutoCloseTimer_Tick(object? sender, EventArgs e)
        {
            // The timer is stopped on every tick, which makes it one-shot. If the mouse is over
            // the toast it stays open, and Border_MouseLeave starts the next timer.
            _autoCloseTimer?.Stop();
            
            if (!_isMouseOver)
            {
                CloseWithAnimation();
            }
        }

        private void CloseWithAnimation()
        {
            try
            {
                // Slide-out animasyonu - sağa kayarak kapat
                var slideOut = (System.Windows.Media.Animation.Storyboard)FindResource("SlideOut");
                // The slide-out target is 50 beyond the work area's right edge, and Close runs
                // when the storyboard completes. FindResource throws if the resource is missing,
                // and the catch then closes the toast immediately.
                if (slideOut != null)
                {
                    // Ekranın dışına çıkacak şekilde ayarla
                    var screenWidth = SystemParameters.WorkArea.Right;
                    var targetX = screenWidth + 50; // Ekranın dışına
                    
                    var animation = slideOut.Children[0] as System.Windows.Media.Animation.DoubleAnimation;
                    if (animation != null)
                    {
                        animation.To = targetX;
                    }
                    
                    slideOut.Completed += (s, e) => Close();
                    slideOut.Begin(this);
                }
                else
                {
                    Close();
                }
            }
            catch
            {
                Close();
            }
        }

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            _isMouseOver = true;
            // With the timer stopped, a hovered toast stays open for as long as the mouse remains
            // over it.
            _autoCloseTimer?.Stop();

            // Hover efekti - tam opaklık
            Opacity = 1.0;
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            _isMouseOver = false;
            // The old timer is stopped before it is replaced, so only one timer ticks. The new one
            // closes the toast 2 seconds after the mouse leaves.
            _autoCloseTimer?.Stop();
            
            // Hover bitince 2 saniye sonra otomatik kapat
            _autoCloseTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _autoCloseTimer.Tick += AutoCloseTimer_Tick;
            _autoCloseTimer.Start();
        }

        private void Border_Click(object sender, MouseButtonEventArgs e)
        {
            // Notification details'i göster
            NotificationService.Instance.ShowNotificationDetails(_notification.Id);
            
            // Details are requested by notification Id before the toast closes. Then the main
            // window, if there is one, is shown and brought to the front.
            CloseWithAnimation();
            
            // Ana pencereyi öne getir
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.Activate();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }
    }
}
