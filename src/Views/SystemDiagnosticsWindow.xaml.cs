using System.Linq;
using System.Windows;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    /// <summary>
    /// Lists the native library checks of <see cref="DllDiagnosticsService"/>, one row per library.
    /// </summary>
    public partial class SystemDiagnosticsWindow : Window
    {
        /// <summary>
        /// The summary and the rows each call the service once; a library that is not available
        /// shows its error message and Error status.
        /// </summary>
        public SystemDiagnosticsWindow()
        {
            InitializeComponent();
            txtSummary.Text = DllDiagnosticsService.GetDiagnosticsSummary();
            // ToList builds the rows now, so later changes in the service do not alter the list
            // shown.
            lstResults.ItemsSource = DllDiagnosticsService.GetDllStatuses()
                .Select(d => new DiagnosticResult
                {
                    Title = d.DllName,
                    Content = d.IsAvailable
                        ? Localizer.Get("DllDiagnosticsStatusAvailable")
                        : Localizer.Format("DllDiagnosticsStatusNotAvailableFormat", d.ErrorMessage),
                    Status = d.IsAvailable ? DiagnosticStatus.Ok : DiagnosticStatus.Error
                })
                .ToList();
        }

        private void Repair_Click(object sender, RoutedEventArgs e)
        {
            DllDiagnosticsService.ShowRepairInstructions();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
