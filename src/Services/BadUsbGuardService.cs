/*
 * Watches keystrokes from every keyboard through Raw Input on a hidden message-only window and
 * asks the user about devices that type too fast. Start creates the window and registers for raw
 * keyboard input and keyboard device-interface notifications. WndProc routes WM_INPUT to
 * HandleRawInput, which updates a per-device DeviceTrack under Sync and calls Evaluate, and routes
 * device changes to HandleDeviceChange. Evaluate posts ShowPrompt to the dispatcher, which holds
 * keystrokes during the dialog and then either unblocks (optionally storing trust) or blocks all
 * input. Shared statics are guarded by Sync, and Stop undoes what Start set up.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using SolleTec.Base;
using SolleTec.Localization;
using SolleTec.Models;
using SolleTec.Views;
using System.Windows;
using Application = System.Windows.Application;

namespace SolleTec.Services
{
    /// <summary>
    /// BadUSB / keystroke-injection guard. A hidden message-only window receives Raw Input for
    /// every keystroke on the system (RIDEV_INPUTSINK, without stealing them from the focused app)
    /// and measures the typing rate per keyboard device. When an untrusted device types faster
    /// than the threshold, the user is asked to allow or block the device, keyboard input is held while
    /// the question is open, and all input is blocked unless the device is allowed.
    /// </summary>
    public static class BadUsbGuardService
    {
        // Keyboard device-interface class GUID.
        private static readonly Guid KeyboardInterface = new Guid("884b96c3-56ef-11d1-bc8c-00a0c91405dd");

        // Keyboards first seen within this period after the service starts are treated as
        // boot devices and never flagged.
        private const int GraceMs = 30_000;

        // The rate check applies while a device is within this period after it was first seen;
        // afterwards only bursts are evaluated.
        private const int ObserveMs = 10_000;

        // Burst detector: N keystrokes inside this window are evaluated immediately,
        // long before the sustained-rate check would fire on a short attack.
        private const int BurstWindowMs = 3_000;

        /// <summary>
        /// Burst threshold: 40 presses inside one BurstWindowMs window, about 13 per second, make a
        /// device eligible for evaluation even after ObserveMs has passed.
        /// </summary>
        private const int BurstKeys = 40;

        // Sustained threshold, keystrokes per minute.
        private const double KeysPerMinuteThreshold = 300.0;

        /// <summary>
        /// Guards Devices, BootSeen, _inputBlocked and the started state; every BlockInput call in
        /// this class is made while it is held.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Per-device counters keyed by RAWINPUTHEADER.hDevice; an entry is added on a device's
        /// first key press and removed only by Stop.
        /// </summary>
        private static readonly Dictionary<IntPtr, DeviceTrack> Devices = new();

        // Instance paths of keyboards seen during the grace period.
        private static readonly HashSet<string> BootSeen = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counters for one keyboard handle, written by HandleRawInput under Sync and read by
        /// Evaluate and ShowPrompt.
        /// </summary>
        private sealed class DeviceTrack
        {
            public IntPtr Handle;
            public DateTime FirstUtc;
            public DateTime LastUtc;
            /// <summary>
            /// Start of the current fixed burst window; together with KeysInBurstWindow it restarts
            /// on the first press that arrives more than BurstWindowMs after this time.
            /// </summary>
            public DateTime BurstStartUtc;
            public int KeyCount;
            public int KeysInBurstWindow;
            public string? InstancePath;
            /// <summary>
            /// Set when the device is first seen within GraceMs of Start; Evaluate then ignores the
            /// device for as long as its entry exists.
            /// </summary>
            public bool BootDevice;
            /// <summary>
            /// True from when Evaluate queues a prompt until ShowPrompt finishes, so keystrokes
            /// arriving meanwhile do not queue a second prompt for the same device.
            /// </summary>
            public bool PromptOpen;
        }

        /// <summary>
        /// Dispatcher passed to Start; Evaluate posts prompts to it and falls back to the
        /// application's dispatcher when it is null.
        /// </summary>
        private static Dispatcher? _dispatcher;
        private static System.Windows.Interop.HwndSource? _hwnd;
        private static IntPtr _notify;
        private static bool _started;
        /// <summary>
        /// Mirrors whether BlockInput(true) is in effect, so UnblockInputLocked calls
        /// BlockInput(false) only once per block.
        /// </summary>
        private static bool _inputBlocked;
        /// <summary>
        /// Time Start ran; the boot-device grace period is measured from it.
        /// </summary>
        private static DateTime _startUtc;

        /// <summary>
        /// Read on every window message, so each keystroke loads settings; a null settings object
        /// or a load failure counts as enabled.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                try { return SettingsManager.Load()?.BadUsbGuardEnabled ?? true; }
                catch { return true; }
            }
        }

        /// <summary>
        /// A second call while already started returns without creating another window or
        /// registration.
        /// </summary>
        public static void Start(Dispatcher dispatcher)
        {
            lock (Sync)
            {
                if (_started)
                    return;

                _dispatcher = dispatcher;
                _startUtc = DateTime.UtcNow;

                // A zero-size window whose parent is HWND_MESSAGE is message-only: it is never
                // shown but still receives WM_INPUT and WM_DEVICECHANGE through WndProc.
                var pars = new System.Windows.Interop.HwndSourceParameters("PeldanoBadUsbGuard")
                {
                    Width = 0,
                    Height = 0,
                    ParentWindow = Native.HWND_MESSAGE
                };
                _hwnd = new System.Windows.Interop.HwndSource(pars);
                _hwnd.AddHook(WndProc);

                // RIDEV_INPUTSINK (0x100) — receive keystrokes from ALL processes even when this
                // message-only window is not the foreground/focus target.
                var rid = new RAWINPUTDEVICE
                {
                    usUsagePage = 0x01,
                    usUsage = 0x06, // generic keyboard
                    dwFlags = 0x00000100,
                    hwndTarget = _hwnd.Handle
                };
                // Registers usage page 1 / usage 6 so WM_INPUT for every keyboard arrives at the
                // hidden window.
                Native.RegisterRawInputDevices(new[] { rid }, 1, Marshal.SizeOf(typeof(RAWINPUTDEVICE)));

                // Filter limiting WM_DEVICECHANGE to device interfaces of the class in
                // KeyboardInterface.
                var filter = new DEV_BROADCAST_DEVICEINTERFACE
                {
                    dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
                    dbcc_devicetype = DbtDevtypDeviceInterface,
                    dbcc_classguid = KeyboardInterface
                };
                // RegisterDeviceNotification takes a pointer, so the filter is copied into
                // unmanaged memory, and that buffer is freed right after the call.
                IntPtr filterPtr = Marshal.AllocHGlobal(filter.dbcc_size);
                Marshal.StructureToPtr(filter, filterPtr, false);
                // DeviceNotifyWindowHandle (0) marks the recipient as a window handle; the
                // returned handle is kept so Stop can unregister it.
                _notify = Native.RegisterDeviceNotification(_hwnd.Handle, filterPtr, DeviceNotifyWindowHandle);
                Marshal.FreeHGlobal(filterPtr);

                // Set last and inside the lock, so a concurrent Start waits and then returns early
                // on the finished setup.
                _started = true;
            }

            LoggingService.LogInfo("BadUSB guard started", "BadUsbGuard");
        }

        /// <summary>
        /// Also runs when the guard was never started; in that case it only releases any active
        /// input block.
        /// </summary>
        public static void Stop()
        {
            lock (Sync)
            {
                if (!_started)
                {
                    UnblockInputLocked();
                    return;
                }

                try
                {
                    // Notification is unregistered before the window is disposed; each step
                    // swallows its own errors so later steps, including the unblock, still run.
                    if (_notify != IntPtr.Zero)
                    {
                        Native.UnregisterDeviceNotification(_notify);
                        _notify = IntPtr.Zero;
                    }
                }
                catch { /* best effort */ }

                try
                {
                    _hwnd?.RemoveHook(WndProc);
                    _hwnd?.Dispose();
                    _hwnd = null;
                }
                catch { /* best effort */ }

                UnblockInputLocked();
                // Clearing Devices makes every keyboard new again after a restart, and Start
                // resets _startUtc, so keyboards typing in the first GraceMs of the restart become
                // boot devices.
                Devices.Clear();
                _started = false;
            }
        }

        /// <summary>
        /// Never sets handled and always returns zero, so each message also goes on to default
        /// processing; exceptions are logged instead of escaping into the message loop.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                // While disabled nothing is tracked, and counters already recorded stay as they
                // are.
                if (!IsEnabled)
                    return IntPtr.Zero;

                if (msg == WmInput)
                    HandleRawInput(lParam);
                else if (msg == WmDeviceChange)
                    HandleDeviceChange(wParam.ToInt32(), lParam);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("BadUSB WndProc", "BadUsbGuard", ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Reads one WM_INPUT packet with two calls: the first, with a null buffer, reports the
        /// needed size; the second fills an unmanaged buffer of that size, and any other byte count
        /// aborts.
        /// </summary>
        private static void HandleRawInput(IntPtr lParam)
        {
            int size = 0;
            Native.GetRawInputData(lParam, RidInput, IntPtr.Zero, ref size, Marshal.SizeOf(typeof(RAWINPUTHEADER)));
            if (size <= 0)
                return;

            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (Native.GetRawInputData(lParam, RidInput, buffer, ref size, Marshal.SizeOf(typeof(RAWINPUTHEADER))) != size)
                    return;

                var header = (RAWINPUTHEADER)Marshal.PtrToStructure(buffer, typeof(RAWINPUTHEADER))!;
                // Packets without a device handle cannot be tied to a keyboard and are skipped.
                if (header.dwType != 1 /* RIM_TYPEKEYBOARD */ || header.hDevice == IntPtr.Zero)
                    return;

                // Only key presses are counted; RI_KEY_BREAK (0x01) in RAWKEYBOARD.Flags marks a release.
                int keyFlags = Marshal.ReadInt16(buffer, Marshal.SizeOf(typeof(RAWINPUTHEADER)) + 2);
                // The flags field sits two bytes into RAWKEYBOARD, after MakeCode, and RAWKEYBOARD
                // starts right after the header, hence the offset of header size plus 2.
                if ((keyFlags & 0x01) != 0)
                    return;

                DeviceTrack? track;
                lock (Sync)
                {
                    // The first press from an unseen handle creates its DeviceTrack and reads the
                    // device name once; trust and boot matching use that name.
                    if (!Devices.TryGetValue(header.hDevice, out track))
                    {
                        track = new DeviceTrack
                        {
                            Handle = header.hDevice,
                            FirstUtc = DateTime.UtcNow,
                            InstancePath = QueryDeviceName(header.hDevice)
                        };
                        Devices[header.hDevice] = track;

                        // Example: a keyboard first pressed 20 s after Start becomes a boot device
                        // and is never evaluated; one first pressed at 31 s is tracked and
                        // evaluated.
                        if ((DateTime.UtcNow - _startUtc).TotalMilliseconds < GraceMs)
                        {
                            track.BootDevice = true;
                            if (!string.IsNullOrEmpty(track.InstancePath))
                                BootSeen.Add(NormalizeInstance(track.InstancePath!));
                        }
                    }

                    track.KeyCount++;
                    track.LastUtc = DateTime.UtcNow;
                    // Burst windows are fixed, not sliding: with a window opened at 0 s, presses
                    // at 0.5 s and 2.9 s raise the count to 3, while a press at 3.1 s restarts the
                    // window with a count of 1.
                    if (track.KeysInBurstWindow == 0)
                        track.BurstStartUtc = DateTime.UtcNow;
                    if ((DateTime.UtcNow - track.BurstStartUtc).TotalMilliseconds <= BurstWindowMs)
                        track.KeysInBurstWindow++;
                    else
                    {
                        track.BurstStartUtc = DateTime.UtcNow;
                        track.KeysInBurstWindow = 1;
                    }
                }

                // Runs outside the lock, and Evaluate reads the track's counters without holding
                // Sync.
                Evaluate(track);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Only the complete-removal event acts. The interface name is used only for the log line,
        /// so removing any keyboard interface releases an active input block.
        /// </summary>
        private static void HandleDeviceChange(int eventType, IntPtr lParam)
        {
            if (lParam == IntPtr.Zero)
                return;

            // The common header is read first, and only when it reports a device interface is the
            // larger structure read from the same pointer.
            var hdr = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR))!;
            if (hdr.dbch_devicetype != DbtDevtypDeviceInterface)
                return;

            var iface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICEINTERFACE))!;
            string instance = iface.dbcc_name ?? string.Empty;

            if (eventType == DbtDeviceRemoveComplete)
            {
                // The device that was being blocked is gone — release the keyboard lock.
                lock (Sync)
                {
                    if (_inputBlocked)
                    {
                        UnblockInputLocked();
                        LoggingService.LogInfo("BadUSB: cihaz cikarildi, giris acildi " + instance, "BadUsbGuard");
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in this order: skip devices with a prompt open, boot devices and trusted
        /// devices; then require the first ObserveMs of the device's life or a full burst; then
        /// require a live burst or a rate at or above the threshold.
        /// </summary>
        private static void Evaluate(DeviceTrack? track)
        {
            if (track == null || track.PromptOpen || track.BootDevice)
                return;

            if (IsTrusted(track.InstancePath))
                return;

            bool promote =
                (DateTime.UtcNow - track.FirstUtc).TotalMilliseconds <= ObserveMs ||
                track.KeysInBurstWindow >= BurstKeys;
            if (!promote)
                return;

            // Elapsed time is floored at 0.05 minutes (3 s) so the first few keys do not give huge
            // rates. Example: 20 presses in 2 s give 20 / 0.05 = 400 per minute and prompt; 14
            // presses in 1 s give 280 and do not; 15 give exactly 300 and do.
            double minutes = Math.Max(0.05, (DateTime.UtcNow - track.FirstUtc).TotalMinutes);
            double ratePerMin = track.KeyCount / minutes;
            bool burstFire = track.KeysInBurstWindow >= BurstKeys &&
                             (DateTime.UtcNow - track.BurstStartUtc).TotalMilliseconds <= BurstWindowMs;

            if (!burstFire && ratePerMin < KeysPerMinuteThreshold)
                return;

            // Suppress further prompts for this device while one is pending.
            track.PromptOpen = true;
            // The figures are copied before posting, so the dialog shows the values that triggered
            // it even if later keystrokes change the track.
            double rateCopy = ratePerMin;
            int keysCopy = track.KeyCount;
            string pathCopy = track.InstancePath ?? string.Empty;

            var dispatcher = _dispatcher ?? System.Windows.Application.Current?.Dispatcher;
            // Without a dispatcher no prompt can be shown, so the flag is cleared and the next
            // qualifying keystroke tries again.
            if (dispatcher == null)
            {
                track.PromptOpen = false;
                return;
            }

            // BeginInvoke queues the prompt and returns at once, so the raw input handler is not
            // held up while the dialog is open.
            dispatcher.BeginInvoke(new Action(() => ShowPrompt(pathCopy, keysCopy, rateCopy, track)));
        }

        /// <summary>
        /// While the dialog is modal, keystrokes are swallowed by a low-level keyboard hook, so the
        /// device cannot answer it, and the mouse stays free for its buttons; all input is blocked
        /// once any decision other than Allow is made.
        /// </summary>
        private static void ShowPrompt(string instancePath, int keys, double rate, DeviceTrack? track)
        {
            try
            {
                // The dialog is owned by the main window only once that window is loaded.
                var window = new BadUsbPromptWindow(instancePath, keys, rate);
                var owner = Application.Current?.MainWindow;
                if (owner != null && owner.IsLoaded)
                    window.Owner = owner;
                // Global low-level hook (thread id 0) installed on the thread that shows the
                // dialog; ShowDialog's message loop lets it run. If installation fails the handle
                // is zero and the dialog opens without it.
                IntPtr klavyeKancasi = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, TuslariYut, Native.GetModuleHandle(null), 0);
                try
                {
                    window.ShowDialog();
                }
                finally
                {
                    // Removing the hook in finally ensures keystrokes are not left swallowed after
                    // the dialog closes, even if ShowDialog throws.
                    if (klavyeKancasi != IntPtr.Zero)
                        Native.UnhookWindowsHookEx(klavyeKancasi);
                }

                var decision = window.Decision;
                bool trust = window.TrustDevice;

                // Only Allow leaves input unblocked. After any other decision input is blocked
                // until a keyboard is removed or Stop runs.
                if (decision == BadUsbDecision.Allow)
                {
                    lock (Sync) { UnblockInputLocked(); }
                    // Trust is stored in normalized form, and only when no existing entry
                    // normalizes to the same value. Without trust, later keys that still meet the
                    // rate or burst rule can open another prompt.
                    if (trust && !string.IsNullOrWhiteSpace(instancePath))
                    {
                        SettingsManager.Update(s =>
                        {
                            s.BadUsbTrustedKeyboards ??= new List<string>();
                            string norm = NormalizeInstance(instancePath!);
                            if (!s.BadUsbTrustedKeyboards.Exists(x => string.Equals(NormalizeInstance(x), norm, StringComparison.OrdinalIgnoreCase)))
                                s.BadUsbTrustedKeyboards.Add(norm);
                        });
                    }
                    LoggingService.LogUserAction("BadUSB izin: " + instancePath, "BadUsbGuard");
                }
                else
                {
                    // Every result other than Allow ends here; the flag lets a keyboard removal or
                    // Stop release the block.
                    lock (Sync)
                    {
                        Native.BlockInput(true);
                        _inputBlocked = true;
                    }
                    LoggingService.LogWarning("BadUSB ENGEL: " + instancePath + " keys=" + keys + " rate=" + rate.ToString("0"), "BadUsbGuard");
                    NotificationService.Instance.AddNotification(
                        Localizer.Get("BadUsbBlockedTitle"),
                        Localizer.Format("BadUsbBlockedMessageFormat", instancePath),
                        NotificationType.ThreatDetected,
                        true,
                        NotificationPriority.Critical);

                    // The security event is best effort: a failure here leaves the block and the
                    // notification in place.
                    try
                    {
                        var ev = new EdrEdx.Altyapi.OlayKaydi
                        {
                            OlayKimligi = Guid.NewGuid().ToString("N"),
                            Zaman = DateTime.UtcNow,
                            OlayTuru = "badusb.blocked",
                            Taxonomy = "badusb.blocked",
                            Mitre = "T1200",
                            Status = "blocked",
                            Risk = "critical",
                            Onem = "Yuksek",
                            CihazAdi = Environment.MachineName,
                            KullaniciAdi = Environment.UserName,
                            Actions = new List<string> { "block_input" }
                        };
                        ev.EkAlanlar["BadUsbDevice"] = instancePath ?? string.Empty;
                        ev.EkAlanlar["KeyRate"] = rate.ToString("0.0");
                        ev.EkAlanlar["KeyCount"] = keys.ToString();
                        EdrEdx.Altyapi.OlayToplayici.Ornek.GuvenlikOlayiEkle(ev);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("BadUSB prompt", "BadUsbGuard", ex);
                // Any exception while prompting releases a block, so input is not left blocked by
                // an error.
                lock (Sync) { UnblockInputLocked(); }
            }
            finally
            {
                // Clearing PromptOpen lets the same device be prompted again on its next
                // qualifying keystroke.
                if (track != null)
                    track.PromptOpen = false;
            }
        }

        /// <summary>
        /// Loads settings on every call; a blank path, a missing list or a load error yields false.
        /// Stored entries are normalized before comparing, so entries saved in another form still
        /// match.
        /// </summary>
        private static bool IsTrusted(string? instancePath)
        {
            if (string.IsNullOrWhiteSpace(instancePath))
                return false;
            string norm = NormalizeInstance(instancePath!);
            try
            {
                var trusted = SettingsManager.Load()?.BadUsbTrustedKeyboards;
                if (trusted == null)
                    return false;
                foreach (var t in trusted)
                {
                    if (string.Equals(NormalizeInstance(t), norm, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Example: " \\?\hid#dev " trims to "\\?\hid#dev", loses the four-character prefix and
        /// becomes "HID#DEV".
        /// </summary>
        private static string NormalizeInstance(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            string p = path.Trim();
            if (p.StartsWith(@"\\?\", StringComparison.Ordinal))
                p = p.Substring(4);
            return p.ToUpperInvariant();
        }

        /// <summary>
        /// RIDI_DEVICENAME reports its size in characters, hence cch * 2 bytes for the UTF-16
        /// buffer; any failure returns an empty string, which IsTrusted treats as untrusted.
        /// </summary>
        private static string QueryDeviceName(IntPtr hDevice)
        {
            try
            {
                int cch = 0;
                Native.GetRawInputDeviceInfo(hDevice, 0x20000007 /* RIDI_DEVICENAME */, IntPtr.Zero, ref cch);
                if (cch <= 0)
                    return string.Empty;
                IntPtr buf = Marshal.AllocHGlobal(cch * 2);
                try
                {
                    int n = Native.GetRawInputDeviceInfo(hDevice, 0x20000007 /* RIDI_DEVICENAME */, buf, ref cch);
                    if (n > 0)
                        return Marshal.PtrToStringUni(buf) ?? string.Empty;
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch { }
            return string.Empty;
        }

        // Must be called with Sync held.
        private static void UnblockInputLocked()
        {
            // Does nothing unless a block is recorded, so callers can invoke it unconditionally.
            if (_inputBlocked)
            {
                Native.BlockInput(false);
                _inputBlocked = false;
            }
        }

        #region Win32 constants & structs

        private const int RidInputSink = 0x00000100;
        private const int WmInput = 0x00FF;
        private const int WmDeviceChange = 0x0219;
        private const int DbtDeviceArrival = 0x00008000;
        private const int DbtDeviceRemoveComplete = 0x00008004;
        private const int DbtDevtypDeviceInterface = 0x00000005;
        private const int RidInput = 0x10000003;
        private const int DeviceNotifyWindowHandle = 0x00000000;

        /// <summary>
        /// The name is a fixed 255-character inline buffer, so Marshal.SizeOf includes it and the
        /// size Start puts in dbcc_size describes the whole structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        /// <summary>
        /// Common prefix of every device broadcast; its type field decides which larger structure
        /// follows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_HDR
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public int dwFlags;
            public IntPtr hwndTarget;
        }

        /// <summary>
        /// Its marshalled size is passed as cbSizeHeader and used as the offset of the keyboard
        /// data that follows it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public int dwType;
            public int dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        /// <summary>
        /// Low-level keyboard hook that drops every keystroke; held in a field so the delegate is
        /// not collected while the hook is set.
        /// </summary>
        private static readonly Native.LowLevelKeyboardProc TuslariYut =
            (nCode, wParam, lParam) => nCode < 0 ? Native.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam) : new IntPtr(1);

        /// <summary>
        /// P/Invoke declarations for the user32 and kernel32 calls used above.
        /// </summary>
        private static class Native
        {
            public const int WH_KEYBOARD_LL = 13;

            public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll")]
            public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr GetModuleHandle(string lpModuleName);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] pRawInputDevices, int uiNumDevices, int cbSize);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern int GetRawInputData(IntPtr hRawInput, int uiCommand, IntPtr pData, ref int pcbSize, int cbSizeHeader);

            // Unicode entry point, so the device name is read back as UTF-16.
            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int GetRawInputDeviceInfo(IntPtr hDevice, int uiCommand, IntPtr pData, ref int pcbSize);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool UnregisterDeviceNotification(IntPtr handle);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool BlockInput(bool fBlockIt);

            public static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);
        }

        #endregion
    }
}
