/*
 * Dialog window that collects a customer email and license key, checks them locally and submits
 * them to the license service for activation. On load it fills both fields from the current
 * license, if there is one. Grey localized placeholder text stands in for empty fields, and the
 * focus handlers swap it in and out, so any code reading the fields must treat placeholder text as
 * empty, as Activate_Click does. A successful activation closes the dialog with DialogResult true.
 * A failure leaves it open with a red status line and the button enabled again. The "get a serial
 * key" link opens a pricing page whose address comes from configuration and the UI culture.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// SerialKeyActivation.xaml için etkileşim mantığı
    /// </summary>
    public partial class SerialKeyActivation : Window
    {
        /// <summary>
        /// Guards Activate_Click against re-entry while its await is pending. It is set just before
        /// the service call and cleared on every failure path. It stays set on success because the
        /// window closes.
        /// </summary>
        private bool _isActivating = false;

        /// <summary>
        /// Placeholder text'leri döndüren yardımcı metodlar
        /// </summary>
        private string EmailPlaceholder => Localizer.Get("SerialKeyActivationEmailPlaceholder");
        /// <summary>
        /// Both placeholders are looked up again on each access, so the text that counts as a
        /// placeholder follows the current localization rather than a value cached at construction.
        /// </summary>
        private string KeyPlaceholder => Localizer.Get("SerialKeyActivationKeyPlaceholder");

        public SerialKeyActivation()
        {
            InitializeComponent();
            StateChanged += SerialKeyActivation_StateChanged;
            Loaded += SerialKeyActivation_Loaded;
        }

        /// <summary>
        /// Pencere yüklendiğinde mevcut lisans bilgilerini doldur
        /// </summary>
        private void SerialKeyActivation_Loaded(object sender, RoutedEventArgs e)
        {
            // Any failure while reading the current license is ignored, and both text boxes keep
            // whatever text they already held.
            try
            {
                // WordPress api'dan gelen license endpointten mevcut lisans bilgilerini al
                var currentLicense = WordPressLicenseService.Instance.GetCurrentLicense();
                
                // Mevcut lisans varsa, email ve activation key alanlarını doldur
                if (currentLicense != null)
                {
                    // Email alanını doldur
                    if (!string.IsNullOrEmpty(currentLicense.CustomerEmail))
                    {
                        // Each field is filled only when its own value is non-empty, so a license
                        // with an email but no key fills just the email box.
                        txtEmail.Text = currentLicense.CustomerEmail;
                        txtEmail.Foreground = Brushes.Black; // Placeholder rengini normale çevir
                    }
                    
                    // Activation key alanını doldur
                    if (!string.IsNullOrEmpty(currentLicense.LicenseKey))
                    {
                        txtActivationKey.Text = currentLicense.LicenseKey;
                        txtActivationKey.Foreground = Brushes.Black; // Placeholder rengini normale çevir
                    }
                }
            }
            catch
            {
            }
        }

        private void SerialKeyActivation_StateChanged(object? sender, EventArgs e)
        {
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left button is down, so the
                // button state is checked first. The catch below still ignores that exception if
                // it occurs.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch (InvalidOperationException)
            {
                // DragMove already in progress, ignore
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error in window drag operation", nameof(SerialKeyActivation), ex);
            }
        }

        /// <summary>
        /// TextBox focus alındığında placeholder temizle
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                // Text is cleared only when it exactly equals the current placeholder, so
                // prefilled or typed values stay. The black foreground then marks the box as
                // holding real input.
                if (textBox == txtEmail && textBox.Text == EmailPlaceholder)
                {
                    textBox.Clear();
                    textBox.Foreground = Brushes.Black;
                }
                else if (textBox == txtActivationKey && textBox.Text == KeyPlaceholder)
                {
                    textBox.Clear();
                    textBox.Foreground = Brushes.Black;
                }
            }
        }

        /// <summary>
        /// TextBox focus kaybedildiğinde boşsa placeholder geri ekle
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                // Whitespace-only input counts as empty and is replaced by the placeholder in grey
                // (136,136,136), the same colour the box shows for placeholder text.
                if (string.IsNullOrWhiteSpace(textBox.Text))
                {
                    if (textBox == txtEmail)
                    {
                        textBox.Text = EmailPlaceholder;
                        textBox.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    }
                    else if (textBox == txtActivationKey)
                    {
                        textBox.Text = KeyPlaceholder;
                        textBox.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    }
                }
            }
        }

        /// <summary>
        /// "Get a serial key" linkine tıklandığında fiyatlandırma sayfasını aç
        /// </summary>
        private void GetSerialKey_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The address is opened with UseShellExecute, so the system's default handler for
                // the URL opens it. Any failure is logged and shown in a warning box instead of
                // leaving the event handler.
                var pricingUrl = FiyatlandirmaAdresi();
                LoggingService.LogUserAction($"Fiyatlandirma sayfasi acildi: {pricingUrl}", nameof(SerialKeyActivation), "UserAction");
                
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = pricingUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to open get serial key link", nameof(SerialKeyActivation), ex);
                MessageBoxService.ShowWarning(Localizer.Get("SerialKeyActivationOpenLinkErrorMessage"), Localizer.Get("CommonErrorTitle"));
            }
        }

        private static string FiyatlandirmaAdresi()
        {
            var website = (AppConfig.Get("WooCommerceStoreUrl", "https://vendor.example") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(website))
            {
                website = "https://vendor.example";
            }

            if (!website.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                website = "https://vendor.example";
            }

            website = website.TrimEnd('/');
            var root = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
            {
                "tr" => "/fiyatlandirma",
                "de" => "/de/preise",
                "ru" => "/ru/tseny",
                _ => "/en/pricing"
            };

            return $"{website}{root}";
        }

        /// <summary>
        /// Activate butonuna tıklandığında lisans key'ini doğrula ve aktifleştir
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // A second click during a pending activation is dropped, not queued.
            if (_isActivating)
                return;

            try
            {
                // Both values are trimmed before every check. The checks then run in a fixed
                // order: email present, key present, email format, key length. The first failing
                // check shows a red message, focuses the offending box and returns before the
                // button state changes.
                var email = txtEmail.Text.Trim();
                var activationKey = txtActivationKey.Text.Trim();

                // Placeholder kontrolü
                if (email == EmailPlaceholder || string.IsNullOrWhiteSpace(email))
                {
                    ShowStatusMessage(Localizer.Get("SerialKeyActivationEmailRequired"), false);
                    txtEmail.Focus();
                    return;
                }

                if (activationKey == KeyPlaceholder || string.IsNullOrWhiteSpace(activationKey))
                {
                    ShowStatusMessage(Localizer.Get("SerialKeyActivationKeyRequired"), false);
                    txtActivationKey.Focus();
                    return;
                }

                // Email validasyonu
                if (!IsValidEmail(email))
                {
                    ShowStatusMessage(Localizer.Get("SerialKeyActivationEmailInvalid"), false);
                    txtEmail.Focus();
                    return;
                }

                // Uzunluk kontrolü
                if (activationKey.Length < 10)
                {
                    // Only a minimum length of 10 characters is enforced locally. A 9-character
                    // key stops here, and anything longer goes to the service.
                    ShowStatusMessage(Localizer.Get("SerialKeyActivationKeyInvalid"), false);
                    txtActivationKey.Focus();
                    return;
                }

                // The button is disabled and relabelled before the await so the user sees
                // progress. Both failure paths below restore the label, the enabled state and the
                // guard.
                _isActivating = true;
                btnActivate.IsEnabled = false;
                btnActivate.Content = Localizer.Get("SerialKeyActivationActivating");
                ShowStatusMessage(Localizer.Get("SerialKeyActivationConnecting"), true);

                // WordPress API üzerinden aktifleştir
                var result = await WordPressLicenseService.Instance.ActivateLicenseAsync(activationKey, email);

                // Success needs a non-null result that is valid and whose status is exactly
                // "active", compared case-sensitively. Anything else, including a valid result
                // with another status, takes the failure branch.
                if (result != null && result.IsValid && result.Status == "active")
                {
                    // Başarılı aktifleştirme
                    ShowStatusMessage(Localizer.Format("SerialKeyActivationSuccessMessage", result.CustomerName ?? email), true);
                    
                    // Only the masked form of the key is written to this log entry.
                    LoggingService.LogUserAction($"License activated: {MaskLicenseKey(activationKey)}", nameof(SerialKeyActivation), "UserAction");

                    await Task.Delay(1500); // Kullanıcının mesajı okuması için bekle
                    
                    // DialogResult true tells a caller that opened the window with ShowDialog that
                    // activation succeeded.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // Aktifleştirme başarısız
                    var errorMessage = Localizer.Get("SerialKeyActivationFailedPrefix");
                    // The message is the localized prefix plus a reason. "expired" and "invalid"
                    // each have their own text, and any other status is inserted into a formatted
                    // message. For example, "suspended" yields the prefix plus the status text. A
                    // null result or an empty status asks the user to check the key.
                    if (result != null && !string.IsNullOrEmpty(result.Status))
                    {
                        if (result.Status == "expired")
                        {
                            errorMessage += Localizer.Get("SerialKeyActivationLicenseExpired");
                        }
                        else if (result.Status == "invalid")
                        {
                            errorMessage += Localizer.Get("SerialKeyActivationLicenseInvalid");
                        }
                        else
                        {
                            errorMessage += Localizer.Format("SerialKeyActivationLicenseStatus", result.Status);
                        }
                    }
                    else
                    {
                        errorMessage += Localizer.Get("SerialKeyActivationCheckKeyMessage");
                    }
                    
                    ShowStatusMessage(errorMessage, false);
                    btnActivate.IsEnabled = true;
                    btnActivate.Content = Localizer.Get("SerialKeyActivationActivateNow");
                    _isActivating = false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the service call or the UI are logged and their message is shown
                // to the user. The button and guard are then reset so another attempt is possible.
                LoggingService.LogError($"Error during license activation", nameof(SerialKeyActivation), ex);
                ShowStatusMessage(Localizer.Format("SerialKeyActivationErrorMessage", ex.Message), false);
                
                btnActivate.IsEnabled = true;
                btnActivate.Content = Localizer.Get("SerialKeyActivationActivateNow");
                _isActivating = false;
            }
        }

        /// <summary>
        /// Status mesajını göster
        /// </summary>
        private void ShowStatusMessage(string message, bool isSuccess)
        {
            // An empty or whitespace message hides the status line rather than showing a blank
            // one.
            if (string.IsNullOrWhiteSpace(message))
            {
                txtStatusMessage.Visibility = Visibility.Collapsed;
                return;
            }

            txtStatusMessage.Text = message;
            // Green is used for success and for the "connecting" progress message. Red is used for
            // every validation or activation failure.
            txtStatusMessage.Foreground = isSuccess
                ? new SolidColorBrush(Color.FromRgb(124, 255, 0)) // #7CFF00 - Success
                : new SolidColorBrush(Color.FromRgb(255, 87, 87)); // #FF5757 - Error
            txtStatusMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Email format validasyonu
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lisans key'ini maske et (log için)
        /// </summary>
        private static string MaskLicenseKey(string key)
        {
            // Keeps the first four and last two characters, so "ABCD-1234-XY" (12 characters)
            // becomes "ABCD***XY". Keys of six or fewer characters become just "***", and null or
            // empty gives an empty string.
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            if (key.Length <= 6)
                return "***";
            return key.Substring(0, 4) + "***" + key.Substring(key.Length - 2);
        }
    }
}
