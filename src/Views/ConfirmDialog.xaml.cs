/*
 * Shows a yes/no confirmation window that the user can drag with the left mouse button. Yes sets
 * DialogResult to true and No sets it to false, so ShowDialog returns the choice to the caller.
 */
using System.Windows;
using System.Windows.Input;

namespace SolleTec.Views
{
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog()
        {
            InitializeComponent();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove must run only while the left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
