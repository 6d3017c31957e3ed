using System.Windows.Controls;

namespace SolleTec.Views.Controls
{
    /// <summary>
    /// Interaction logic for ScanSpinner.xaml.
    /// </summary>
    public partial class ScanSpinner : UserControl
    {
        /// <summary>
        /// Holds no code-behind logic; everything it shows is defined in its XAML.
        /// </summary>
        public ScanSpinner()
        {
            InitializeComponent();
        }
    }
}
