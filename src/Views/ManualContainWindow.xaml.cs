/*
 * Lists running processes on a background thread into a combo box and sends a containment request
 * for a chosen PID through RansomIpcIstemci. Picking a list entry only copies its PID into PidBox,
 * so Contain_Click reads the PID from the text box whether it was picked or typed. Contain_Click
 * validates the PID, asks for confirmation, disables the window for the call and then shows the
 * fields of the returned result. One CancellationTokenSource is cancelled by both the Closing
 * event and the close button.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SolleTec.Controls;
using SolleTec.Localization;
using SolleTec.Services;

namespace SolleTec.Views
{
    public partial class ManualContainWindow : Window
    {
        /// <summary>
        /// One combo row. ToString returns Display, or an empty string when Display is null, so the
        /// entry has text wherever its string form is used.
        /// </summary>
        private sealed class ProcEntry
        {
            public int Pid { get; set; }
            public string Ad { get; set; }
            public string Display { get; set; }

            public override string ToString() => Display ?? "";
        }

        /// <summary>
        /// Passed only to ContainProcessAsync; the process listing does not observe it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public ManualContainWindow()
        {
            InitializeComponent();
            Loaded += (_, __) => RefreshProcesses();
            Closing += (_, __) => _cts.Cancel();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Restricting the drag to single clicks keeps a double-click on the title bar from
            // starting DragMove.
            if (e.ClickCount == 1) DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            Close();
        }

        private void RefreshProcesses_Click(object sender, RoutedEventArgs e)
        {
            RefreshProcesses();
        }

        /// <summary>
        /// This is async void, so every failure must be caught here. The awaits resume on the UI
        /// thread, which the combo and footer updates need.
        /// </summary>
        private async void RefreshProcesses()
        {
            try
            {
                FooterStatus.Text = Localizer.Get("ManualContainProcessesLoading");
                var items = await Task.Run(() =>
                {
                    int self;
                    // The window's own process id is read once so that this process can be left
                    // out of the list.
                    using (var me = Process.GetCurrentProcess())
                        self = me.Id;

                    var list = new System.Collections.Generic.List<ProcEntry>();
                    foreach (var p in Process.GetProcesses())
                    {
                        // Each Process object is disposed right after it is read.
                        using (p)
                        {
                            // A process that exits or denies access while it is being read throws
                            // here; the exception is swallowed and that process is skipped.
                            try
                            {
                                // PIDs 0 to 4 are skipped, the same range Contain_Click rejects.
                                if (p.Id <= 4 || p.Id == self)
                                    continue;
                                string ad = p.ProcessName;
                                list.Add(new ProcEntry
                                {
                                    Pid = p.Id, Ad = ad, Display = string.Format("{0}.exe  (PID {1})", ad, p.Id)
                                });
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Entries are sorted by name ignoring case and capped at 500. With 620
                    // processes, the last 120 by name are not listed, but their PIDs can still be
                    // typed.
                    return list.OrderBy(x => x.Ad, StringComparer.OrdinalIgnoreCase).Take(500).ToArray();
                });

                // Clearing first keeps repeated refreshes from stacking duplicate entries.
                ProcessCombo.Items.Clear();
                foreach (var it in items)
                    ProcessCombo.Items.Add(it);
                // The count shown is taken after the 500 cap.
                FooterStatus.Text = Localizer.Format("ManualContainProcessesListedFormat", items.Length);
            }
            catch (Exception ex)
            {
                FooterStatus.Text = Localizer.Format("ManualContainProcessesErrorFormat", ex.Message);
            }
        }

        private void ProcessCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ProcessCombo.SelectedItem is ProcEntry sel)
                PidBox.Text = sel.Pid.ToString();
        }

        private async void Contain_Click(object sender, RoutedEventArgs e)
        {
            // Null text makes TryParse fail. Input like " 1234 " is trimmed and accepted, while
            // "4" or "abc" gets the warning.
            if (!int.TryParse(PidBox.Text?.Trim(), out int pid) || pid <= 4)
            {
                MessageBoxService.ShowWarning(
                    Localizer.Get("ManualContainInvalidPidMessage"),
                    Localizer.Get("ManualContainInvalidPidTitle"));
                return;
            }

            var onay = MessageBoxService.ShowConfirmation(
                Localizer.Format("ManualContainConfirmMessageFormat", pid),
                Localizer.Get("ManualContainConfirmTitle"));
            if (!onay) return;

            ResultText.Text = Localizer.Get("ManualContainProcessing");
            FooterStatus.Text = Localizer.Format("ManualContainCallingFormat", pid);
            // Disabling the whole window blocks a second click during the call. The finally block
            // turns it back on for every exit, including the null-result return.
            IsEnabled = false;

            try
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread for the text
                // updates. Cancellation from closing surfaces in the catch below.
                var r = await RansomIpcIstemci.ContainProcessAsync(pid, "manual_ui", _cts.Token).ConfigureAwait(true);
                // A null result means the service gave no answer, which is reported differently
                // from a result whose Ok is false.
                if (r == null)
                {
                    ResultText.Text = Localizer.Get("ManualContainServiceNoResponse");
                    FooterStatus.Text = Localizer.Get("ManualContainFailed");
                    return;
                }

                // Any BinaryQuarantined value above zero counts as a successful quarantine.
                string qb = r.BinaryQuarantined > 0
                    ? Localizer.Get("ManualContainBinaryQuarantinedOk")
                    : Localizer.Get("ManualContainBinaryQuarantinedFailed");
                ResultText.Text = Localizer.Format("ManualContainResultFormat", r.Ok, r.Pid, r.Terminated, r.Dumped, r.KeysExtracted, qb) + "\n\n" +
                                  Localizer.Get("ManualContainResultKeysHint");

                FooterStatus.Text = r.Ok
                    ? Localizer.Format("ManualContainCompletedFormat", r.KeysExtracted, r.Terminated, r.BinaryQuarantined > 0)
                    : Localizer.Get("ManualContainPartialFailure");
            }
            catch (Exception ex)
            {
                ResultText.Text = Localizer.Format("ManualContainExceptionFormat", ex.Message);
                FooterStatus.Text = Localizer.Get("ManualContainError");
            }
            finally
            {
                IsEnabled = true;
            }
        }
    }
}
