/*
 * Wraps the Win32 calls the app uses to poll keys, check which window is in front, recentre the
 * cursor, theme window chrome and read raw mouse movement. Every wrapper except the two timer
 * imports catches exceptions and returns a neutral value (false, zero, IntPtr.Zero or an empty
 * string), so callers never see interop failures. Raw mouse input takes two steps: RegisterMouse
 * subscribes a window, then ReadRawMouse decodes each WM_INPUT it receives in one shared unmanaged
 * buffer. Key polling goes through a latch that switches KeyDown off for good after its first
 * failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AzimuthMapper
{
    /// <summary>
    /// The keyboard/window layer, kept out of the UI code: polled key state, foreground checks, cursor
    /// recentring, window theming, and raw mouse input.
    /// </summary>
    internal static class Native
    {
        public const int WM_INPUT = 0x00FF;
        /// <summary>
        /// Win32 raw-input values: INPUTSINK for delivery in the background, RID_INPUT to fetch
        /// header plus data, type 0 for mouse, and the RAWMOUSE bits for absolute position and
        /// wheel.
        /// </summary>
        const uint RIDEV_INPUTSINK = 0x00000100;
        const uint RID_INPUT = 0x10000003;
        const uint RIM_TYPEMOUSE = 0;
        const ushort MOUSE_MOVE_ABSOLUTE = 0x01;
        const ushort RI_MOUSE_WHEEL = 0x0400;
        public static void DarkScrollbars(IntPtr hwnd)
        {
            // The light system scrollbars are the loudest light-theme surface on the window.
            try { SetWindowTheme(hwnd, "DarkMode_Explorer", null); } catch (Exception) { }
        }

        public static void DarkTitleBar(IntPtr hwnd, bool dark)
        {
            // Falls back to the older attribute number when the current one is refused.
            try
            {
                // DWM reads the value as a 4-byte BOOL, hence an int passed by reference with
                // sizeof(int).
                int v = dark ? 1 : 0;
                int r = DwmSetWindowAttribute(hwnd, 20, ref v, sizeof(int)); // IMMERSIVE_DARK_MODE
                // DwmSetWindowAttribute returns an HRESULT, so any non-zero result counts as a
                // refusal.
                if (r != 0) DwmSetWindowAttribute(hwnd, 19, ref v, sizeof(int));
            }
            catch (Exception) { }
        }

        /// <summary>System timer resolution; paired calls to timeBeginPeriod and timeEndPeriod.</summary>
        [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")] public static extern uint timeEndPeriod(uint ms);

        /// <summary>
        /// Cleared after the first failed GetAsyncKeyState call and never set again. From then on
        /// every key reads as up without calling into user32.
        /// </summary>
        static bool keysOk = true;

        public static bool KeyDown(int vk)
        {
            if (!keysOk) return false;
            // The high bit of the result is set while the key is physically down, whichever window
            // has focus.
            try { return (GetAsyncKeyState(vk) & 0x8000) != 0; }
            catch (Exception) { keysOk = false; return false; }
        }

        public static IntPtr Foreground()
        {
            try { return GetForegroundWindow(); }
            catch (Exception) { return IntPtr.Zero; }
        }

        /// <summary>
        /// Returns 0 when the call throws.
        /// </summary>
        public static uint ProcessIdOf(IntPtr hwnd)
        {
            try { uint pid; GetWindowThreadProcessId(hwnd, out pid); return pid; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Read once when the class is first used, then compared with the owner process of each
        /// foreground window.
        /// </summary>
        static readonly uint ourPid = (uint)Process.GetCurrentProcess().Id;

        /// <summary>True when a window of this process is in the foreground.</summary>
        public static bool OurWindowInFront()
        {
            IntPtr h = Foreground();
            // No foreground window, or a failed query, counts as not ours.
            if (h == IntPtr.Zero) return false;
            return ProcessIdOf(h) == ourPid;
        }

        public static string ClassOf(IntPtr hwnd)
        {
            // Names longer than the 256-character buffer come back truncated.
            try { var sb = new System.Text.StringBuilder(256); GetClassName(hwnd, sb, sb.Capacity); return sb.ToString(); }
            catch (Exception) { return ""; }
        }

        public static string TitleOf(IntPtr hwnd)
        {
            try { var sb = new System.Text.StringBuilder(256); GetWindowText(hwnd, sb, sb.Capacity); return sb.ToString(); }
            catch (Exception) { return ""; }
        }

        /// <summary>True when the window fills its whole monitor – the fullscreen-game case.</summary>
        public static bool CoversMonitor(IntPtr hwnd)
        {
            try
            {
                RECT r;
                // Compared in screen coordinates: the window counts only if it reaches or passes
                // every edge of its nearest monitor.
                if (!GetWindowRect(hwnd, out r)) return false;
                IntPtr mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                // cbSize must be filled in before GetMonitorInfo, which checks it against the
                // structure size.
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (!GetMonitorInfo(mon, ref mi)) return false;
                return r.Left <= mi.rcMonitor.Left && r.Top <= mi.rcMonitor.Top
                    && r.Right >= mi.rcMonitor.Right && r.Bottom >= mi.rcMonitor.Bottom;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Moves the cursor to the middle of the window's client area. A no-op when the cursor is
        /// already there.</summary>
        public static void CenterCursorIn(IntPtr hwnd)
        {
            try
            {
                RECT c;
                if (!GetClientRect(hwnd, out c)) return;
                // Client areas narrower or shorter than 4 px are left alone.
                if (c.Right - c.Left < 4 || c.Bottom - c.Top < 4) return;
                // The centre is found in client coordinates and then converted to screen ones: an
                // 800 by 600 client area gives (400, 300) from its top-left corner.
                POINT p = new POINT { X = (c.Right - c.Left) / 2, Y = (c.Bottom - c.Top) / 2 };
                if (!ClientToScreen(hwnd, ref p)) return;
                POINT now;
                // Within 1 px of the target on both axes counts as already centred, so no
                // SetCursorPos call is made.
                if (GetCursorPos(out now) && Math.Abs(now.X - p.X) <= 1 && Math.Abs(now.Y - p.Y) <= 1) return;
                SetCursorPos(p.X, p.Y);
            }
            catch (Exception) { }
        }

        public struct POINT { public int X, Y; }

        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder sb, int max);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hWnd, ref POINT p);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);

        const uint MONITOR_DEFAULTTONEAREST = 2;
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr hMon, ref MONITORINFO mi);
        [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] devices, uint count, uint size);
        [DllImport("user32.dll")] static extern uint GetRawInputData(IntPtr hRawInput, uint command, IntPtr data, ref uint size, uint headerSize);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [StructLayout(LayoutKind.Sequential)]
        public struct RAWINPUTDEVICE
        {
            public ushort usUsagePage, usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        /// <summary>
        /// Subscribes the window to raw generic-desktop mouse input. INPUTSINK keeps it delivering while the
        /// window is not in the foreground.
        /// </summary>
        public static bool RegisterMouse(IntPtr hwnd)
        {
            try
            {
                var d = new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x02, dwFlags = RIDEV_INPUTSINK, hwndTarget = hwnd };
                // Passed as a one-element array along with its marshalled size, which the API
                // checks.
                return RegisterRawInputDevices(new[] { d }, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A 128-byte buffer, allocated on first use and reused. Header plus RAWMOUSE needs 40
        /// bytes on x86 and 48 on x64.
        /// </summary>
        const int RawBufSize = 128;
        static IntPtr rawBuf = IntPtr.Zero;

        /// <summary>
        /// Reads the movement and wheel delta out of one WM_INPUT message. Absolute reports give no movement.
        /// Assumes the RAWINPUTHEADER layout, which is 16 bytes on x86 and 24 on x64.
        /// </summary>
        public static bool ReadRawMouse(IntPtr lParam, out int dx, out int dy, out int wheel)
        {
            dx = dy = wheel = 0;
            try
            {
                // One buffer reused for every message, so nothing is allocated per mouse report.
                if (rawBuf == IntPtr.Zero) rawBuf = Marshal.AllocHGlobal(RawBufSize);

                // RAWINPUTHEADER is two DWORDs followed by two pointer-sized handles: 8 + 2 × 4 =
                // 16 on x86, 8 + 2 × 8 = 24 on x64.
                int headerSize = 8 + 2 * IntPtr.Size;
                uint cb = RawBufSize;
                // cb passes the buffer size in. The return is the number of bytes copied, or
                // uint.MaxValue on error.
                uint read = GetRawInputData(lParam, RID_INPUT, rawBuf, ref cb, (uint)headerSize);
                // The header and the 24-byte RAWMOUSE must both have arrived before any field is
                // read.
                if (read == uint.MaxValue || read < headerSize + 24) return false;
                // The first header field is the device type, so keyboard and other HID reports are
                // rejected here.
                if (Marshal.ReadInt32(rawBuf, 0) != (int)RIM_TYPEMOUSE) return false;

                int mouse = headerSize;                      // RAWMOUSE follows the header
                // RAWMOUSE offsets: flags at 0, button flags at 4, wheel data at 6, relative X at
                // 12 and Y at 16.
                ushort flags = (ushort)Marshal.ReadInt16(rawBuf, mouse);
                ushort buttonFlags = (ushort)Marshal.ReadInt16(rawBuf, mouse + 4);
                // Read as signed: a turn away from the user is positive and one towards the user
                // is negative, usually in steps of 120.
                short wheelDelta = Marshal.ReadInt16(rawBuf, mouse + 6);
                int lx = Marshal.ReadInt32(rawBuf, mouse + 12);
                int ly = Marshal.ReadInt32(rawBuf, mouse + 16);

                // Absolute-position devices report coordinates rather than deltas, so their
                // movement stays 0.
                if ((flags & MOUSE_MOVE_ABSOLUTE) == 0) { dx = lx; dy = ly; }
                // Wheel data counts only when the wheel bit is set; otherwise wheel stays 0.
                if ((buttonFlags & RI_MOUSE_WHEEL) != 0) wheel = wheelDelta;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
