/*
 * Shows the Windows firewall state and lets the user keep port and application rules in user
 * settings, then pushes them to the system firewall through WindowsFirewallRuleService. On load,
 * LoadRules fills the bound collections from SettingsManager, the firewall status pill is
 * refreshed off the UI thread, and a five-second traffic monitor starts. Every add or remove
 * builds new settings from the page collections through ApplyPageStateTo and then applies them,
 * either fire-and-forget or awaited with a result message. The traffic report reads the IPv4 TCP
 * and UDP tables through iphlpapi and lists only sockets whose local port appears in a port rule,
 * with any matching application rule's action attached.
 */
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolleTec.Controls
{
    public partial class FirewallPage : UserControl
    {
        /// <summary>
        /// Last settings loaded or returned by SettingsManager.Update; the traffic refresh reads it
        /// from a worker thread and loads from disk only while it is still null.
        /// </summary>
        private UserSettings _settings;
        /// <summary>
        /// Set while code changes togglePortControl itself, so PortControlToggleChanged does not
        /// save in the middle of a load or before an explicit save.
        /// </summary>
        private bool _suppressToggleAutoSave;
        /// <summary>
        /// These three collections stay the same instances for the page's lifetime; LoadRules
        /// clears and refills them and binds them once as ItemsSource.
        /// </summary>
        private readonly ObservableCollection<FirewallPortRuleView> _portRules = new ObservableCollection<FirewallPortRuleView>();
        private readonly ObservableCollection<FirewallAppRuleView> _appRules = new ObservableCollection<FirewallAppRuleView>();
        private readonly ObservableCollection<string> _trafficItems = new ObservableCollection<string>();
        private DispatcherTimer _trafficTimer;
        /// <summary>
        /// Holds 1 while a traffic refresh is running and 0 otherwise; it is switched only through
        /// Interlocked.Exchange.
        /// </summary>
        private int _trafficRefreshDevam;

        public FirewallPage()
        {
            InitializeComponent();
            Loaded += FirewallPage_Loaded;
            Unloaded += FirewallPage_Unloaded;
        }

        /// <summary>
        /// Stops the timer so no ticks fire after the page leaves the tree; a refresh already
        /// running on a worker still finishes and posts its lines.
        /// </summary>
        private void FirewallPage_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTrafficMonitor();
        }

        /// <summary>
        /// Nulling the timer lets a later StartTrafficMonitor create a fresh one when the page is
        /// loaded again.
        /// </summary>
        private void StopTrafficMonitor()
        {
            if (_trafficTimer == null)
            {
                return;
            }

            _trafficTimer.Stop();
            _trafficTimer = null;
        }

        /// <summary>
        /// LoadRules runs first so _settings and the list bindings exist before the status refresh
        /// and the traffic monitor use them. Any failure is only logged, so the page stays up.
        /// </summary>
        private async void FirewallPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadRules();
                await RefreshFirewallStatusAsync();
                StartTrafficMonitor();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Firewall sayfasi yuklenemedi", "FirewallPage", ex);
            }
        }

        private async Task RefreshFirewallStatusAsync()
        {
            try
            {
                // GetSecurityStatus runs on the thread pool, and the await resumes on the UI
                // thread, where the controls below can be touched.
                var firewallStatus = await Task.Run(() =>
                {
                    return WindowsSecurityService.GetSecurityStatus();
                });
                // A null status counts as off, so the pill shows the off text and the off colors.
                bool isOn = firewallStatus?.FirewallEnabled ?? false;

                if (txtFirewallStatus != null)
                {
                    txtFirewallStatus.Text = isOn ? Localizer.Get("StatusOn") : Localizer.Get("StatusOff");
                }

                if (FirewallStatusDot != null && FirewallStatusPill != null)
                {
                    if (isOn)
                    {
                        FirewallStatusDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                        FirewallStatusPill.Background = new SolidColorBrush(Color.FromRgb(24, 58, 43));
                        FirewallStatusPill.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 97, 68));
                    }
                    else
                    {
                        FirewallStatusDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                        FirewallStatusPill.Background = new SolidColorBrush(Color.FromRgb(64, 42, 26));
                        FirewallStatusPill.BorderBrush = new SolidColorBrush(Color.FromRgb(122, 81, 45));
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to refresh firewall status", "Firewall", ex);
            }
        }

        /// <summary>
        /// UseShellExecute is needed for the shell to open the control-panel file, because
        /// firewall.cpl is not an executable.
        /// </summary>
        private void OpenFirewallSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("firewall.cpl") { UseShellExecute = true });
                LoggingService.LogUserAction("Guvenlik duvari ayarlari acildi", "Firewall", "UserAction");
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open firewall settings", "Firewall", ex);
            }
        }

        /// <summary>
        /// Rebuilds the page from stored settings. Port rules with a port of 0 or less and app
        /// rules with a blank path are skipped, and null rule lists count as empty.
        /// </summary>
        private void LoadRules()
        {
            try
            {
                _settings = SettingsManager.Load();
                if (togglePortControl != null)
                {
                    _suppressToggleAutoSave = true;
                    try
                    {
                        togglePortControl.IsChecked = _settings.FirewallPortControlEnabled;
                    }
                    finally
                    {
                        _suppressToggleAutoSave = false;
                    }
                }

                _portRules.Clear();
                foreach (var rule in _settings.FirewallPortRules ?? new List<FirewallPortRule>())
                {
                    if (rule.Port > 0)
                    {
                        _portRules.Add(new FirewallPortRuleView
                        {
                            Protocol = rule.Protocol,
                            Port = rule.Port,
                            Action = rule.Action
                        });
                    }
                }

                _appRules.Clear();
                foreach (var rule in _settings.FirewallAppRules ?? new List<FirewallAppRule>())
                {
                    if (!string.IsNullOrWhiteSpace(rule.AppPath))
                    {
                        _appRules.Add(new FirewallAppRuleView
                        {
                            AppPath = rule.AppPath,
                            Action = rule.Action
                        });
                    }
                }

                if (PortRulesList != null)
                {
                    PortRulesList.ItemsSource = _portRules;
                }

                if (AppRulesList != null)
                {
                    AppRulesList.ItemsSource = _appRules;
                }

                if (TrafficList != null)
                {
                    TrafficList.ItemsSource = _trafficItems;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load firewall rules", "Firewall", ex);
            }
        }

        /// <summary>
        /// Copies page state into the settings object that SettingsManager.Update passes in. It
        /// filters out the same invalid rules that LoadRules skips, so saved lists never contain a
        /// port below 1 or a blank path.
        /// </summary>
        private void ApplyPageStateTo(UserSettings s)
        {
            s.FirewallPortControlEnabled = togglePortControl?.IsChecked == true;
            s.FirewallPortRules = _portRules
                .Select(r => new FirewallPortRule { Protocol = r.Protocol, Port = r.Port, Action = r.Action })
                .Where(r => r.Port > 0)
                .ToList();
            s.FirewallAppRules = _appRules
                .Select(r => new FirewallAppRule { AppPath = r.AppPath, Action = r.Action })
                .Where(r => !string.IsNullOrWhiteSpace(r.AppPath))
                .ToList();
        }

        /// <summary>
        /// Saves and applies without waiting, so the caller gets no result. Removals, app-rule
        /// additions and the toggle use this path.
        /// </summary>
        private void SaveRules()
        {
            var snapshot = SettingsManager.Update(ApplyPageStateTo);
            _settings = snapshot;

            // The settings snapshot is passed on explicitly, so the apply uses exactly what was
            // just saved even if _settings changes later.
            FireAndForgetApply(snapshot);
        }

        /// <summary>
        /// Same save as SaveRules, but the firewall apply is awaited and its boolean result is
        /// returned so the caller can report success or failure.
        /// </summary>
        private async Task<bool> SaveRulesAndReportAsync()
        {
            var snapshot = SettingsManager.Update(ApplyPageStateTo);
            _settings = snapshot;

            // Task.Run unwraps the async lambda's Task<bool>. ConfigureAwait(true) brings the
            // continuation back to the UI thread, where AddPortRule_Click re-enables its button
            // and shows a message.
            return await Task.Run(() => WindowsFirewallRuleService.ApplyRulesAsync(snapshot))
                .ConfigureAwait(true);
        }

        private static void FireAndForgetApply(UserSettings settings)
        {
            _ = Task.Run(() =>
            {
                WindowsFirewallRuleService.ApplyRules(settings);
            });
        }

        /// <summary>
        /// Fires on both check and uncheck; it saves only when the user flips the switch, not when
        /// code sets it under _suppressToggleAutoSave.
        /// </summary>
        private void PortControlToggleChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleAutoSave)
            {
                return;
            }

            try
            {
                SaveRules();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to update port control toggle", "Firewall", ex);
            }
        }

        private async void AddPortRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Protocol comes from the item's Content, while the action comes from its Tag.
                // Either one falls back to TCP or Allow when nothing is selected.
                string protocol = (cmbPortProtocol?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TCP";
                string action = (cmbPortAction?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Allow";
                // Accepts only 1 to 65535. For example, "0", "70000" or "abc" show the warning and
                // stop before anything is saved.
                if (!int.TryParse(txtPortNumber?.Text, out int port) || port < 1 || port > 65535)
                {
                    MessageBoxService.ShowWarning(Localizer.Get("ValidationInvalidPort"), Localizer.Get("SettingsErrorTitle"));
                    return;
                }

                // Duplicates need protocol, port and action all equal. TCP 80 Allow and TCP 80
                // Block can both exist, and a repeated entry is not added but is still saved and
                // reported.
                if (!_portRules.Any(r => r.Protocol == protocol && r.Port == port && r.Action == action))
                {
                    _portRules.Add(new FirewallPortRuleView
                    {
                        Protocol = protocol,
                        Port = port,
                        Action = action
                    });
                }

                // Adding a port turns port control on, because the traffic report and the rules do
                // nothing while it is off. Autosave is suppressed here so that only the awaited
                // save below runs.
                if (togglePortControl != null && togglePortControl.IsChecked != true)
                {
                    _suppressToggleAutoSave = true;
                    try
                    {
                        togglePortControl.IsChecked = true;
                    }
                    finally
                    {
                        _suppressToggleAutoSave = false;
                    }
                }

                if (AddPortButton != null)
                {
                    // The button stays disabled while the apply runs, so a second click cannot
                    // start a parallel save. The finally block enables it again even if the save
                    // throws.
                    AddPortButton.IsEnabled = false;
                }
                bool applied;
                try
                {
                    applied = await SaveRulesAndReportAsync();
                }
                finally
                {
                    if (AddPortButton != null)
                    {
                        AddPortButton.IsEnabled = true;
                    }
                }
                if (applied)
                {
                    MessageBoxService.ShowInfo(Localizer.Get("FirewallPortAddedSuccessMessage"), Localizer.Get("FirewallPortAddedSuccessTitle"));
                }
                else
                {
                    MessageBoxService.ShowWarning(Localizer.Get("FirewallPortAddedFailedMessage"), Localizer.Get("FirewallPortAddedFailedTitle"));
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to add port rule", "Firewall", ex);
            }
        }

        private void RemovePortRule_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's DataContext is the row's view object, so removal is by reference
            // to that exact item.
            if (sender is Button btn && btn.DataContext is FirewallPortRuleView rule)
            {
                _portRules.Remove(rule);
                SaveRules();
            }
        }

        private void AddAppRule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty or whitespace path returns silently, with no warning.
                string path = txtAppPath?.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                // Environment variables are expanded before the existence check, so a path such as
                // %ProgramFiles%\x\y.exe is checked in its resolved form.
                path = Environment.ExpandEnvironmentVariables(path);
                if (!File.Exists(path))
                {
                    MessageBoxService.ShowWarning(Localizer.Get("FirewallInvalidAppPathMessage"), Localizer.Get("SettingsErrorTitle"));
                    return;
                }

                // The full path is stored so it can be compared with a process's MainModule path
                // in MatchAppRule. Duplicates compare this path ignoring case plus the action.
                path = Path.GetFullPath(path);
                string action = (cmbAppAction?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Allow";
                if (!_appRules.Any(r => string.Equals(r.AppPath, path, StringComparison.OrdinalIgnoreCase) && r.Action == action))
                {
                    _appRules.Add(new FirewallAppRuleView
                    {
                        AppPath = path,
                        Action = action
                    });
                }

                SaveRules();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to add app rule", "Firewall", ex);
            }
        }

        private void RemoveAppRule_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is FirewallAppRuleView rule)
            {
                _appRules.Remove(rule);
                SaveRules();
            }
        }

        /// <summary>
        /// Does nothing if a timer already exists, because Loaded can fire again. The first refresh
        /// runs at once instead of waiting five seconds.
        /// </summary>
        private void StartTrafficMonitor()
        {
            if (_trafficTimer != null)
            {
                return;
            }

            _trafficTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // DispatcherTimer ticks on the UI thread, and RefreshTraffic moves the heavy work off
            // it.
            _trafficTimer.Tick += (s, e) => RefreshTraffic();
            _trafficTimer.Start();
            RefreshTraffic();
        }

        private void RefreshTraffic()
        {
            // Serialize refreshes: GetExtended{Tcp,Udp}Table + per-process queries are expensive
            // and the 5s tick can fire while the previous run is still in progress on slow hosts.
            if (Interlocked.Exchange(ref _trafficRefreshDevam, 1) == 1)
            {
                return;
            }

            _ = Task.Run(() =>
            {
                try
                {
                    // Only IPv4 sockets are read, because both table queries pass AF_INET.
                    var settings = _settings ?? SettingsManager.Load();
                    var lines = new List<string>();

                    if (!settings.FirewallPortControlEnabled)
                    {
                        lines.Add(Localizer.Get("FirewallTrafficDisabled"));
                    }
                    else
                    {
                        // The set holds every rule's port whatever its protocol or action. A TCP
                        // 443 rule therefore also lets UDP sockets on port 443 appear.
                        var allowedPorts = new HashSet<int>(settings.FirewallPortRules?.Select(r => r.Port) ?? Enumerable.Empty<int>());
                        var appRules = settings.FirewallAppRules ?? new List<FirewallAppRule>();
                        foreach (var row in GetTcpConnections())
                        {
                            // Only the local port is matched. A connection whose remote port
                            // matches a rule but whose local port does not is left out.
                            if (!allowedPorts.Contains(row.LocalPort))
                            {
                                continue;
                            }

                            var info = GetProcessInfo(row.ProcessId);
                            string matched = MatchAppRule(appRules, info.Path);
                            string appHint = string.IsNullOrWhiteSpace(matched)
                                ? ""
                                : " | " + Localizer.Get("FirewallAppRulesTitle") + ": " + LocalizeAction(matched);
                            lines.Add($"TCP {row.LocalPort} PID {row.ProcessId} {info.Name} -> {row.RemoteAddress}:{row.RemotePort} ({row.State}){appHint}");
                        }

                        foreach (var row in GetUdpListeners())
                        {
                            if (!allowedPorts.Contains(row.LocalPort))
                            {
                                continue;
                            }

                            var info = GetProcessInfo(row.ProcessId);
                            string matched = MatchAppRule(appRules, info.Path);
                            string appHint = string.IsNullOrWhiteSpace(matched)
                                ? ""
                                : " | " + Localizer.Get("FirewallAppRulesTitle") + ": " + LocalizeAction(matched);
                            lines.Add($"UDP {row.LocalPort} PID {row.ProcessId} {info.Name} (Listening){appHint}");
                        }

                        // The "empty" line appears only when port control is on and no socket
                        // matched.
                        if (lines.Count == 0)
                        {
                            lines.Add(Localizer.Get("FirewallTrafficEmpty"));
                        }
                    }

                    // The collection is bound to TrafficList, so it must be changed on the
                    // dispatcher thread. The whole list is replaced in one posted action.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _trafficItems.Clear();
                        foreach (var literalItem in lines)
                        {
                            _trafficItems.Add(literalItem);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to refresh traffic report", "Firewall", ex);
                }
                finally
                {
                    // Runs even when the query throws, so one failure does not block every later
                    // tick.
                    Interlocked.Exchange(ref _trafficRefreshDevam, 0);
                }
            });
        }

        /// <summary>
        /// Returns the action of the first rule whose path equals the process path, ignoring case,
        /// or an empty string. An empty string suppresses the hint, including for a rule whose
        /// action is null.
        /// </summary>
        private static string MatchAppRule(IEnumerable<FirewallAppRule> rules, string processPath)
        {
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return string.Empty;
            }

            foreach (var rule in rules)
            {
                if (string.IsNullOrWhiteSpace(rule.AppPath))
                {
                    continue;
                }

                if (string.Equals(rule.AppPath, processPath, StringComparison.OrdinalIgnoreCase))
                {
                    return rule.Action ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Each call may fail on its own: a process that has exited makes the outer catch return
        /// "Unknown". A module path that cannot be read, for example because access is denied,
        /// leaves the name but an empty path, so no app rule can match.
        /// </summary>
        private static (string Name, string Path) GetProcessInfo(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    string name = p.ProcessName;
                    string path = string.Empty;
                    try
                    {
                        path = p.MainModule?.FileName ?? string.Empty;
                    }
                    catch
                    {
                        path = string.Empty;
                    }

                    return (name, path);
                }
            }
            catch
            {
                return ("Unknown", string.Empty);
            }
        }

        /// <summary>
        /// Managed copy of one TCP table entry, with ports already in host order and the state as
        /// its TcpState name.
        /// </summary>
        private struct TcpRow
        {
            public string LocalAddress;
            public int LocalPort;
            public string RemoteAddress;
            public int RemotePort;
            public string State;
            public int ProcessId;
        }

        private struct UdpRow
        {
            public int LocalPort;
            public int ProcessId;
        }

        /// <summary>
        /// Member order matters because the native call takes the numeric value, which makes
        /// TCP_TABLE_OWNER_PID_ALL equal 5, the class that returns rows with owning process IDs for
        /// all states.
        /// </summary>
        private enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL
        }

        /// <summary>
        /// UDP_TABLE_OWNER_PID is 1, the class whose rows carry the owning process ID.
        /// </summary>
        private enum UDP_TABLE_CLASS
        {
            UDP_TABLE_BASIC,
            UDP_TABLE_OWNER_PID
        }

        /// <summary>
        /// Field order and 32-bit sizes follow the native row, six 4-byte fields or 24 bytes per
        /// row, which is the stride used to walk the table.
        /// </summary>
        private struct MIB_TCPROW_OWNER_PID
        {
            public int state;
            public uint localAddr;
            public int localPort;
            public uint remoteAddr;
            public int remotePort;
            public int owningPid;
        }

        /// <summary>
        /// Three 4-byte fields make 12 bytes per UDP row.
        /// </summary>
        private struct MIB_UDPROW_OWNER_PID
        {
            public uint localAddr;
            public int localPort;
            public int owningPid;
        }

        private const int AF_INET = 2;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetExtendedUdpTable(IntPtr pUdpTable, ref int dwOutBufLen, bool sort, int ipVersion, UDP_TABLE_CLASS tblClass, int reserved);

        /// <summary>
        /// The first call with a null buffer only reports the needed size in bufferSize, and the
        /// second call fills the buffer. If the second call fails for any reason, such as the table
        /// growing between calls, the result is an empty list for this tick.
        /// </summary>
        private static IEnumerable<TcpRow> GetTcpConnections()
        {
            var list = new List<TcpRow>();
            int bufferSize = 0;
            _ = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
            IntPtr ptr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                int result = GetExtendedTcpTable(ptr, ref bufferSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                if (result != 0)
                {
                    return list;
                }

                // The buffer starts with a 4-byte row count, and the rows follow right after it.
                int rows = Marshal.ReadInt32(ptr);
                IntPtr current = IntPtr.Add(ptr, 4);
                int size = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
                for (int i = 0; i < rows; i++)
                {
                    MIB_TCPROW_OWNER_PID row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(current);
                    list.Add(new TcpRow
                    {
                        LocalAddress = new System.Net.IPAddress(row.localAddr).ToString(),
                        LocalPort = ntohs((ushort)row.localPort),
                        RemoteAddress = new System.Net.IPAddress(row.remoteAddr).ToString(),
                        RemotePort = ntohs((ushort)row.remotePort),
                        State = ((TcpState)row.state).ToString(),
                        ProcessId = row.owningPid
                    });
                    current = IntPtr.Add(current, size);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return list;
        }

        /// <summary>
        /// Same two-call size-then-fill pattern as GetTcpConnections, but for UDP sockets, which
        /// have no remote end or state.
        /// </summary>
        private static IEnumerable<UdpRow> GetUdpListeners()
        {
            var list = new List<UdpRow>();
            int bufferSize = 0;
            _ = GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
            IntPtr ptr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                int result = GetExtendedUdpTable(ptr, ref bufferSize, true, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
                if (result != 0)
                {
                    return list;
                }

                int rows = Marshal.ReadInt32(ptr);
                IntPtr current = IntPtr.Add(ptr, 4);
                int size = Marshal.SizeOf<MIB_UDPROW_OWNER_PID>();
                for (int i = 0; i < rows; i++)
                {
                    MIB_UDPROW_OWNER_PID row = Marshal.PtrToStructure<MIB_UDPROW_OWNER_PID>(current);
                    list.Add(new UdpRow
                    {
                        LocalPort = ntohs((ushort)row.localPort),
                        ProcessId = row.owningPid
                    });
                    current = IntPtr.Add(current, size);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return list;
        }

        /// <summary>
        /// Swaps the two bytes of a 16-bit value. For example, port 80 read as 0x5000 becomes 0x50
        /// &gt;&gt; nothing lost: (0x5000 &gt;&gt; 8) | (0x00 &lt;&lt; 8) = 0x0050 = 80.
        /// </summary>
        private static int ntohs(ushort netshort)
        {
            return ((netshort >> 8) | ((netshort & 0xFF) << 8));
        }

        /// <summary>
        /// Row model for PortRulesList; the list shows Display, for example "TCP 80 - " followed by
        /// the localized action.
        /// </summary>
        private class FirewallPortRuleView
        {
            public string Protocol { get; set; }
            public int Port { get; set; }
            public string Action { get; set; }
            public string Display => $"{Protocol} {Port} - {LocalizeAction(Action)}";
        }

        /// <summary>
        /// Row model for AppRulesList; Display puts the localized action before the path.
        /// </summary>
        private class FirewallAppRuleView
        {
            public string AppPath { get; set; }
            public string Action { get; set; }
            public string Display => $"{LocalizeAction(Action)} - {AppPath}";
        }

        /// <summary>
        /// Only "Block" (ignoring case) maps to the block text; any other value, including null, is
        /// shown as Allow.
        /// </summary>
        private static string LocalizeAction(string action)
        {
            if (string.Equals(action, "Block", StringComparison.OrdinalIgnoreCase))
            {
                return Localizer.Get("FirewallActionBlock");
            }

            return Localizer.Get("FirewallActionAllow");
        }
    }
}
