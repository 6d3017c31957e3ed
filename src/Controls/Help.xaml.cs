/*
 * Shows localized help text for seven categories and keeps the category buttons highlighted to
 * match. The constructor builds a dictionary of title and body strings from the localizer and
 * shows the first category. LoadHelpContent is the single path for displaying a section: the
 * category button handler, the refresh button and language changes all go through it. A language
 * change rebuilds the dictionary and reloads the remembered category. The remaining buttons open
 * modal windows or show messages, and any exception from them is logged and shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleTec.Controls
{
    /// <summary>
    /// Interaction logic for Help.xaml
    /// </summary>
    public partial class Help : UserControl
    {
        /// <summary>
        /// Keys must match the button Tag strings and the cases in UpdateButtonStates. The whole
        /// dictionary is replaced on a language change rather than edited.
        /// </summary>
        private Dictionary<string, HelpContent> helpContents;
        /// <summary>
        /// Updated only after a successful lookup, so a refresh or a language change reloads the
        /// last section that was actually shown.
        /// </summary>
        private string currentCategory = "GettingStarted";

        public Help()
        {
            InitializeComponent();
            // Must run before LoadHelpContent, because TryGetValue on a null dictionary would
            // throw.
            helpContents = InitializeHelpContent();
            LoadHelpContent("GettingStarted");
            // The static LanguageChanged event is subscribed on Loaded and released on Unloaded,
            // so the subscription exists only while the control is in the visual tree.
            this.Loaded += Help_Loaded;
            this.Unloaded += Help_Unloaded;
        }

        private void Help_Loaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged += OnLanguageChanged;
        }

        private void Help_Unloaded(object sender, RoutedEventArgs e)
        {
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // The localized strings are captured when the dictionary is built, so it has to be
            // rebuilt before reloading the section, or the old language would stay on screen.
            helpContents = InitializeHelpContent();
            LoadHelpContent(currentCategory);
        }

        private Dictionary<string, HelpContent> InitializeHelpContent()
        {
            // Every call reads the localizer afresh and returns a new dictionary.
            return new Dictionary<string, HelpContent>
            {
                ["GettingStarted"] = new HelpContent
                {
                    Title = Localization.Localizer.Get("HelpGettingStartedTitle"),
                    Content = Localization.Localizer.Get("HelpGettingStartedBody")
                },
                ["Scanning"] = new HelpContent
                {
                    Title = Localization.Localizer.Get("HelpScanningTitle"),
                    Content = Localization.Localizer.Get("HelpScanningBody")
                },
                ["Quarantine"] = new HelpContent
                {
                    Title = Localization.Localizer.Get("HelpQuarantineTitle"),
                    Content = Localization.Localizer.Get("HelpQuarantineBody")
                },
                ["Updates"] = new HelpContent
                {
                    Title = Localization.Localizer.Get("HelpUpdatesTitle"),
                    Content = Localization.Localizer.Get("HelpUpdatesBody")
                },
                ["Settings"] = new HelpContent
                {
                    Title = Localization.Localizer.Get("HelpSettingsTitle"),
                    Content = Localization.Localizer.Get("HelpSettingsBody")
                },
                ["Troubleshooting"] = new HelpContent
                {
                    Title = Localization.Localizer.Get("HelpTroubleshootingTitle"),
                    Content = Localization.Localizer.Get("HelpTroubleshootingBody")
                },
                ["FAQ"] = new HelpContent
                {
                    Title = Localization.Localizer.Get("HelpFaqTitle"),
                    Content = Localization.Localizer.Get("HelpFaqBody")
                }
            };
        }

        private void LoadHelpContent(string category)
        {
            // An unknown category changes nothing: title, body, highlight, scroll position and
            // currentCategory all stay as they were, and nothing is logged.
            if (helpContents.TryGetValue(category, out HelpContent content))
            {
                HelpTitle.Text = content.Title;
                // This resolves to the named element's Text, not to the HelpContent class below,
                // because a member name takes precedence in an expression.
                HelpContent.Text = content.Content;
                currentCategory = category;

                // The highlight is updated before the scroll reset and the log entry, and only for
                // a category that was found.
                UpdateButtonStates(category);
                HelpContentScroll.ScrollToTop();

                Services.LoggingService.LogUserAction($"Viewed help section: {category}", "Help", "UserAction");
            }
        }

        private void UpdateButtonStates(string activeCategory)
        {
            // All seven buttons are reset first, so exactly one stays highlighted. An unmatched
            // category leaves none highlighted.
            Button[] buttons = new[] { btnGettingStarted, btnScanning, btnQuarantine, btnUpdates, btnSettings, btnTroubleshooting, btnFAQ };

            foreach (var btn in buttons)
            {
                btn.Background = Brushes.Transparent;
                // If the theme key is not found, the fixed colour is used instead.
                btn.Foreground = ThemeBrush("AppTextPrimaryBrush", new SolidColorBrush(Color.FromRgb(51, 51, 51)));
            }

            Button activeButton = activeCategory switch
            {
                "GettingStarted" => btnGettingStarted,
                "Scanning" => btnScanning,
                "Quarantine" => btnQuarantine,
                "Updates" => btnUpdates,
                "Settings" => btnSettings,
                "Troubleshooting" => btnTroubleshooting,
                "FAQ" => btnFAQ,
                _ => null
            };

            if (activeButton != null)
            {
                activeButton.Background = ThemeBrush("AppSurfaceAltBrush", new SolidColorBrush(Color.FromRgb(240, 248, 255)));
                activeButton.Foreground = ThemeBrush("AppAccentTextBrush", new SolidColorBrush(Color.FromRgb(25, 118, 210)));
            }
        }

        private Brush ThemeBrush(string key, Brush fallback)
        {
            // TryFindResource returns null when the key is missing. A resource that is not a Brush
            // also fails the cast, so the fallback covers both cases.
            return TryFindResource(key) as Brush ?? fallback;
        }

        private void HelpCategory_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is a string is handled. Any other sender is ignored.
            if (sender is Button btn && btn.Tag is string category)
            {
                LoadHelpContent(category);
            }
        }

        private void ShowFeedback_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var feedbackWindow = new SolleTec.Views.FeedbackWindow();
                feedbackWindow.Owner = Window.GetWindow(this);
                feedbackWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Services.LoggingService.LogUserAction("Opened Feedback Form", "Help", "UserAction");
                // ShowDialog blocks until the window closes, and the owner set above lets
                // CenterOwner place the window over the host window.
                feedbackWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to open Feedback Form", "Help", ex);
                Services.MessageBoxService.ShowError(
                    Localization.Localizer.Format("HelpOpenFeedbackFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new SolleTec.Views.ContactSupportWindow();
                window.Owner = Window.GetWindow(this);
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                Services.LoggingService.LogUserAction("Opened Contact Support", "Help", "UserAction");
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to open Contact Support", "Help", ex);
                Services.MessageBoxService.ShowError(
                    Localization.Localizer.Format("HelpOpenContactSupportFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private void RefreshHelp_Click(object sender, RoutedEventArgs e)
        {
            // Re-reads the cached dictionary without rebuilding it, so the text and highlight are
            // reapplied and the view scrolls back to the top.
            LoadHelpContent(currentCategory);
            Services.LoggingService.LogUserAction("Refreshed help content", "Help", "UserAction");
            Services.MessageBoxService.ShowInfo(Localization.Localizer.Get("HelpRefreshSuccessMessage"), Localization.Localizer.Get("HelpDialogTitle"));
        }

        private void OpenUserManual_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path is resolved against the application's base directory, not the current
                // working directory.
                string manualPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserManual.pdf");

                if (System.IO.File.Exists(manualPath))
                {
                    // The file path is passed to Process.Start as is.
                    System.Diagnostics.Process.Start(manualPath);
                }
                else
                {
                    Services.MessageBoxService.ShowInfo(Localization.Localizer.Get("CommonNotAvailable"),
                        Localization.Localizer.Get("CommonInfoTitle"));
                }

                // This is logged both when the file was opened and when the not-available message
                // was shown.
                Services.LoggingService.LogUserAction("Opened User Manual", "Help", "UserAction");
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to open User Manual", "Help", ex);
                Services.MessageBoxService.ShowError(
                    Localization.Localizer.Format("HelpOpenUserManualFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }

        private void OpenOnlineHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // No navigation happens here. Only the not-available message is shown before the
                // action is logged.
                Services.MessageBoxService.ShowInfo(Localization.Localizer.Get("CommonNotAvailable"),
                    Localization.Localizer.Get("CommonInfoTitle"));
                Services.LoggingService.LogUserAction("Dis yardim talebi reddedildi", "Help", "UserAction");
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogError("Failed to open Online Help", "Help", ex);
                Services.MessageBoxService.ShowError(
                    Localization.Localizer.Format("HelpOpenOnlineHelpFailedMessageFormat", ex.Message),
                    Localization.Localizer.Get("CommonErrorTitle"));
            }
        }
    }

    /// <summary>
    /// A plain holder pairing a section title with its body text.
    /// </summary>
    public class HelpContent
    {
        public string Title { get; set; }
        public string Content { get; set; }
    }
}
