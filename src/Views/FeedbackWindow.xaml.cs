/*
 * Collects user feedback through a form, validates it and hands it to the default mail client as a
 * prefilled mailto message; this code sends no mail itself. The three text boxes use localized
 * placeholder strings as in-box hints, restored on lost focus and cleared on focus, so validation
 * has to treat placeholder text as empty. A send click runs these steps in order: validate,
 * collect into FeedbackData, show a ProgressWindow, build and launch the mailto link, then close
 * or warn depending on the boolean result. ProgressWindow is a small indeterminate progress dialog
 * built in code.
 */
using System;
using System.Diagnostics;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleTec.Services;
using SolleTec.Localization;

namespace SolleTec.Views
{
    /// <summary>
    /// Interaction logic for FeedbackWindow.xaml
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        /// <summary>
        /// Recomputed on every access. The focus handlers and ValidateFeedback compare box text
        /// against these values, so a box holding exactly this text counts as empty.
        /// </summary>
        private string NamePlaceholder => Localizer.Get("FeedbackNamePlaceholder");
        private string EmailPlaceholder => Localizer.Get("FeedbackEmailPlaceholder");
        private string MessagePlaceholder => Localizer.Get("FeedbackMessagePlaceholder");

        public FeedbackWindow()
        {
            InitializeComponent();
            this.StateChanged += FeedbackWindow_StateChanged;
        }
        
        private void FeedbackWindow_StateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Clears the box only when it holds placeholder text. Any of the three placeholders
        /// triggers the clear, not only the box's own, and the text turns black for real input.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (textBox.Text == NamePlaceholder || textBox.Text == EmailPlaceholder || textBox.Text == MessagePlaceholder)
                {
                    textBox.Text = "";
                    textBox.Foreground = new SolidColorBrush(Colors.Black);
                }
            }
        }

        /// <summary>
        /// When a box is left empty or whitespace-only, it gets back its matching placeholder in
        /// gray. For example, a name box left holding spaces returns to the name placeholder.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && string.IsNullOrWhiteSpace(textBox.Text))
            {
                if (textBox == NameTextBox)
                    textBox.Text = NamePlaceholder;
                else if (textBox == EmailTextBox)
                    textBox.Text = EmailPlaceholder;
                else if (textBox == MessageTextBox)
                    textBox.Text = MessagePlaceholder;
                    
                textBox.Foreground = new SolidColorBrush(Colors.Gray);
            }
        }

        /// <summary>
        /// This is async void because it is an event handler. Exceptions from setup or the send are
        /// caught below, so they stay inside this handler.
        /// </summary>
        private async void SendFeedback_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ValidateFeedback has already shown a warning and focused the offending box, so
                // the handler just stops.
                if (!ValidateFeedback())
                    return;

                var feedback = CollectFeedbackData();
                
                // Show progress
                var progressWindow = new ProgressWindow(Localizer.Get("FeedbackSendingTitle"), Localizer.Get("FeedbackSendingMessage"))
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // Shown modeless with this window as owner, so it centers over the form while the
                // send runs.
                progressWindow.Show();

                // Send feedback via email
                bool success = await SendFeedbackEmailAsync(feedback);
                
                progressWindow.Close();

                // On success the form closes. On failure it stays open with its contents, so the
                // user can try again.
                if (success)
                {
                    MessageBoxService.ShowInfo(
                        Localizer.Get("FeedbackSentMessage"),
                        Localizer.Get("FeedbackSentTitle"));
                    
                    LoggingService.LogUserAction("Sent feedback via email", "FeedbackWindow");
                    this.Close();
                }
                else
                {
                    MessageBoxService.ShowWarning(
                        Localizer.Get("FeedbackSendFailedMessage"),
                        Localizer.Get("FeedbackSendFailedTitle"));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to send feedback", "FeedbackWindow", ex);
                MessageBoxService.ShowError(
                    Localizer.Format("FeedbackSendErrorMessage", ex.Message),
                    Localizer.Get("CommonErrorTitle"));
            }
        }

        /// <summary>
        /// Completes synchronously because the work is a single shell launch, so the result is
        /// wrapped with Task.FromResult. True means the mail client launch did not throw, not that
        /// a message was delivered.
        /// </summary>
        private Task<bool> SendFeedbackEmailAsync(FeedbackData feedback)
        {
            var recipientEmail = Localizer.Get("ContactSupportEmailAddress");

            // Simple approach: Open default email client with pre-filled content
            // This is secure as it doesn't require storing credentials
            try
            {
                // The body lists type, priority and timestamp, then the user info section, then
                // the message, each under a localized label.
                var bodyBuilder = new StringBuilder();
                bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelType")}: {feedback.FeedbackType}");
                bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelPriority")}: {feedback.Priority}");
                bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelTimestamp")}: {feedback.Timestamp:yyyy-MM-dd HH:mm:ss}");
                bodyBuilder.AppendLine();
                bodyBuilder.AppendLine(Localizer.Get("FeedbackEmailSectionUserInfo"));
                bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelName")}: {feedback.Name}");
                bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelEmail")}: {feedback.Email}");
                bodyBuilder.AppendLine();
                bodyBuilder.AppendLine(Localizer.Get("FeedbackEmailSectionMessage"));
                bodyBuilder.AppendLine(feedback.Message);
                bodyBuilder.AppendLine();

                // System details, including the machine and user names, are added only when the
                // user ticked the checkbox.
                if (feedback.IncludeSystemInfo)
                {
                    bodyBuilder.AppendLine(Localizer.Get("FeedbackEmailSectionSystemInfo"));
                    bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelOs")}: {System.Environment.OSVersion}");
                    bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelDotNet")}: {System.Environment.Version}");
                    bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelAppVersion")}: {feedback.ApplicationVersion}");
                    bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelMachineName")}: {System.Environment.MachineName}");
                    bodyBuilder.AppendLine($"{Localizer.Get("FeedbackEmailLabelUserName")}: {System.Environment.UserName}");
                }

                // Create mailto URL
                try
                {
                    // The inner catch returns false itself, so launch failures never reach the
                    // outer fallback. That fallback runs only when building the detailed body
                    // throws.
                    var subject = Uri.EscapeDataString(Localizer.Format(
                        "FeedbackEmailSubjectFormat",
                        feedback.FeedbackType, feedback.Priority, feedback.Name));
                    // Escaping turns the body's line breaks and any '&' or '?' in the message into
                    // percent codes, so the whole text stays inside the body parameter.
                    var body = Uri.EscapeDataString(bodyBuilder.ToString());
                    var mailtoUrl = $"mailto:{recipientEmail}?subject={subject}&body={body}";
                    
                    // Open default email client
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailtoUrl)
                    {
                        UseShellExecute = true
                    });
                    
                    LoggingService.LogInfo($"Opened email client for feedback from {feedback.Email}", "FeedbackWindow");
                    return Task.FromResult(true);
                }
                catch (Exception mailtoEx)
                {
                    LoggingService.LogError("Failed to open email client", "FeedbackWindow", mailtoEx);
                    return Task.FromResult(false);
                }
            }
            catch (Exception ex)
            {
                // The fallback uses a subject that carries only the name and a body with name,
                // email and message. It leaves out type, priority, timestamp and system info.
                LoggingService.LogError($"Error preparing feedback email: {ex.Message}", "FeedbackWindow", ex);
                
                // Last resort: Try simple mailto
                try
                {
                    var subject = Uri.EscapeDataString(Localizer.Format(
                        "FeedbackEmailSubjectFallbackFormat",
                        feedback.Name));
                    var body = Uri.EscapeDataString(
                        $"{Localizer.Get("FeedbackEmailLabelName")}: {feedback.Name}\n{Localizer.Get("FeedbackEmailLabelEmail")}: {feedback.Email}\n\n{feedback.Message}");
                    var mailtoUrl = $"mailto:{recipientEmail}?subject={subject}&body={body}";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailtoUrl)
                    {
                        UseShellExecute = true
                    });
                    return Task.FromResult(true);
                }
                catch
                {
                    // Any failure here yields false, so the caller shows its warning.
                    return Task.FromResult(false);
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            }
            catch (System.InvalidOperationException)
            {
                // Ignore - can happen if window is maximized or minimized
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error in window drag operation", "FeedbackWindow", ex);
            }
        }

        /// <summary>
        /// Checks fields in this order: name, email presence, email format, message. The first
        /// failure warns, focuses that box and returns false, so one click shows at most one
        /// warning. Values are trimmed first, so whitespace-only input counts as empty.
        /// </summary>
        private bool ValidateFeedback()
        {
            var name = NameTextBox.Text.Trim();
            var email = EmailTextBox.Text.Trim();
            var message = MessageTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(name) || name == NamePlaceholder)
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("FeedbackValidationNameMessage"),
                    Localizer.Get("ValidationErrorTitle"));
                NameTextBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(email) || email == EmailPlaceholder)
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("FeedbackValidationEmailMessage"),
                    Localizer.Get("ValidationErrorTitle"));
                EmailTextBox.Focus();
                return false;
            }

            if (!IsValidEmail(email))
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("FeedbackValidationEmailInvalidMessage"),
                    Localizer.Get("ValidationErrorTitle"));
                EmailTextBox.Focus();
                return false;
            }

            // The trimmed message must be at least 10 characters; for example, "too short" has 9
            // and is rejected.
            if (string.IsNullOrWhiteSpace(message) || message == MessagePlaceholder || message.Length < 10)
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("FeedbackValidationMessageDetail"),
                    Localizer.Get("ValidationErrorTitle"));
                MessageTextBox.Focus();
                return false;
            }

            return true;
        }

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
        /// Type and priority come from the Content of the selected ComboBoxItem. With no selection
        /// or an item of another type, the localized defaults are used instead. IsChecked is
        /// nullable, so only an explicit true includes system info. Text is trimmed the same way
        /// ValidateFeedback checked it.
        /// </summary>
        private FeedbackData CollectFeedbackData()
        {
            var feedbackType = (FeedbackTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                               ?? Localizer.Get("FeedbackTypeFeedback");
            var priority = (PriorityComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                           ?? Localizer.Get("FeedbackPriorityMedium");

            return new FeedbackData
            {
                Name = NameTextBox.Text.Trim(),
                Email = EmailTextBox.Text.Trim(),
                FeedbackType = feedbackType,
                Priority = priority,
                Message = MessageTextBox.Text.Trim(),
                IncludeSystemInfo = IncludeSystemInfoCheckBox.IsChecked == true,
                Timestamp = DateTime.Now,
                ApplicationVersion = "1.0.0"
            };
        }
    }

    public class FeedbackData
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string FeedbackType { get; set; }
        public string Priority { get; set; }
        public string Message { get; set; }
        public bool IncludeSystemInfo { get; set; }
        public DateTime Timestamp { get; set; }
        public string ApplicationVersion { get; set; }
    }

    /// <summary>
    /// Built entirely in code as a fixed 400 by 150 window that cannot be resized. An indeterminate
    /// bar, 200 wide, sits above the wrapped message, and both are centered in the star-sized first
    /// grid row.
    /// </summary>
    public class ProgressWindow : Window
    {
        public ProgressWindow(string title, string message)
        {
            Title = title;
            Width = 400;
            Height = 150;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            // Uses the AppSurfaceBrush resource when it is found and is a Brush, otherwise white.
            Background = TryFindResource("AppSurfaceBrush") as Brush
                         ?? new SolidColorBrush(Colors.White);

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var stackPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var progressBar = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 200,
                Height = 20,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var messageLabel = new TextBlock
            {
                Text = message,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };

            stackPanel.Children.Add(progressBar);
            stackPanel.Children.Add(messageLabel);
            grid.Children.Add(stackPanel);

            Content = grid;
        }
    }
}
