/*
 * Gives a user control buttons that minimize or close whichever window hosts it. Both click
 * handlers find that window at click time, so the control holds no reference of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolleTec.Controls
{
    public partial class WindowControls : UserControl
    {
        public WindowControls()
        {
            InitializeComponent();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not hosted in a window, so both handlers
            // do nothing in that case.
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.WindowState = WindowState.Minimized;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.Close();
            }
        }
    }
}
