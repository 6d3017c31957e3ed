/*
 * Shows a modal message box with localized buttons and an icon and accent colour chosen from the
 * MessageBoxImage. The static Show overloads are the only way to build it. Each builds the window,
 * sets an owner, shows it modally, and returns the Result stored by whichever generated button was
 * clicked. If the window closes without a button click, Result keeps its default value,
 * MessageBoxResult.None.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SolleTec.Localization;

namespace SolleTec.Views
{
    public partial class CustomMessageBox : Window
    {
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// The constructor is private, so callers must go through Show and always get a modal
        /// window.
        /// </summary>
        private CustomMessageBox(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
        {
            InitializeComponent();
            
            txtMessage.Text = message ?? string.Empty;
            // This fallback only applies if the constructor gets a null title. Both Show overloads
            // already replace a null title before calling it.
            txtTitle.Text = title ?? Localizer.Get("CommonMessageTitle");
            
            SetIcon(icon);
            CreateButtons(buttons);
        }

        private void SetIcon(MessageBoxImage icon)
        {
            Color color;
            // Each case sets both the colour and the glyph. The shared brush below is applied to
            // the icon badge and the accent strip, and only Error also colours the title text.
            switch (icon)
            {
                case MessageBoxImage.Error:
                    color = (Color)ColorConverter.ConvertFromString("#DC2626"); // Kırmızı
                    IconText.Text = "!";
                    txtTitle.Foreground = new SolidColorBrush(color);
                    break;
                case MessageBoxImage.Warning:
                    color = (Color)ColorConverter.ConvertFromString("#FBB01C"); // Amber
                    IconText.Text = "!";
                    break;
                case MessageBoxImage.Information:
                    color = (Color)ColorConverter.ConvertFromString("#004380"); // Accent
                    IconText.Text = "i";
                    break;
                case MessageBoxImage.Question:
                    color = (Color)ColorConverter.ConvertFromString("#EFB957"); // Gold
                    IconText.Text = "?";
                    break;
                // MessageBoxImage.None and any other value fall here and get the gold colour with
                // a "!" glyph.
                default:
                    color = (Color)ColorConverter.ConvertFromString("#EFB957"); // Gold
                    IconText.Text = "!";
                    break;
            }

            var brush = new SolidColorBrush(color);
            IconBorder.Background = brush;
            AccentStrip.Background = brush;
        }

        private void CreateButtons(MessageBoxButton buttons)
        {
            // Clearing the panel first leaves only the buttons generated here. Any button in the
            // panel from the markup is removed.
            ButtonPanel.Children.Clear();

            // Within each case the secondary buttons are added first and the primary button last,
            // so the primary one ends up last in panel order. A MessageBoxButton value not listed
            // here adds no buttons, and the user can then only close the window some other way.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    AddButton(Localizer.Get("CommonOk"), MessageBoxResult.OK, "PrimaryButton");
                    break;
                
                case MessageBoxButton.OKCancel:
                    AddButton(Localizer.Get("CommonCancel"), MessageBoxResult.Cancel, "SecondaryButton");
                    AddButton(Localizer.Get("CommonOk"), MessageBoxResult.OK, "PrimaryButton");
                    break;
                
                case MessageBoxButton.YesNo:
                    AddButton(Localizer.Get("CommonNo"), MessageBoxResult.No, "SecondaryButton");
                    AddButton(Localizer.Get("CommonYes"), MessageBoxResult.Yes, "PrimaryButton");
                    break;
                
                case MessageBoxButton.YesNoCancel:
                    AddButton(Localizer.Get("CommonCancel"), MessageBoxResult.Cancel, "SecondaryButton");
                    AddButton(Localizer.Get("CommonNo"), MessageBoxResult.No, "SecondaryButton");
                    AddButton(Localizer.Get("CommonYes"), MessageBoxResult.Yes, "PrimaryButton");
                    break;
            }
        }

        private void AddButton(string content, MessageBoxResult result, string styleKey)
        {
            // FindResource throws if no style with this key can be found from this window.
            var button = new System.Windows.Controls.Button
            {
                Content = content,
                Style = (Style)FindResource(styleKey),
                Width = 100,
                Height = 40,
                Margin = new Thickness(8, 0, 0, 0),
                Tag = result
            };

            // The result travels in Tag, and the handler reads it back when the button is clicked.
            // DialogResult is true for every button, including No and Cancel, so callers must use
            // the returned Result rather than the ShowDialog value.
            button.Click += (s, e) =>
            {
                Result = (MessageBoxResult)button.Tag;
                DialogResult = true;
                Close();
            };

            ButtonPanel.Children.Add(button);
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException when the mouse button is no longer
                // pressed. The exception is swallowed so a quick click does not crash the dialog.
                try
                {
                    DragMove();
                }
                catch (System.InvalidOperationException)
                {
                    // Ignore
                }
            }
        }

        public static MessageBoxResult Show(string message, string title = null, 
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var msgBox = new CustomMessageBox(message, title ?? Localizer.Get("CommonMessageTitle"), buttons, icon);
            
            // Set owner only if there's a loaded main window
            var mainWindow = Application.Current.MainWindow;
            // WPF rejects as Owner a window that has not yet been shown, so the main window is
            // used only once it is loaded. Otherwise the box opens without an owner.
            if (mainWindow != null && mainWindow.IsLoaded)
            {
                msgBox.Owner = mainWindow;
            }
            
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        public static MessageBoxResult Show(Window owner, string message, string title = null, 
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var msgBox = new CustomMessageBox(message, title ?? Localizer.Get("CommonMessageTitle"), buttons, icon);
            
            // This overload sets the given owner without the loaded check the other overload
            // makes.
            msgBox.Owner = owner;
            
            msgBox.ShowDialog();
            return msgBox.Result;
        }
    }
}
