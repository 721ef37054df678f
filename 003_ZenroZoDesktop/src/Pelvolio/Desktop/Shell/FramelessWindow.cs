using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Pelvolio.Desktop.Shell
{
    /// <summary>
    /// A window without a title bar still gets maximized to the whole monitor, so its
    /// bottom edge sits under the taskbar. Limiting the maximized window to the work
    /// area of its monitor keeps the taskbar clear.
    /// </summary>
    internal static class FramelessWindow
    {
        /// <summary>
        /// Hooks WM_GETMINMAXINFO so that the maximized window takes the position and
        /// size of the work area of the monitor it is on. Every other field of the
        /// message is left untouched, and a hook that finds no monitor steps aside.
        /// </summary>
        public static void KeepOffTheTaskbar(System.Windows.Window window)
        {
            HwndSource.FromHwnd(
                new WindowInteropHelper(window).EnsureHandle())!.AddHook(Hook);
        }

        /// <summary>
        /// How far a maximized window overhangs the work area of the screen it sits on,
        /// as a WPF thickness — measured from the window itself and the monitor it is on.
        /// Zero for anything but a window that is maximized.
        /// </summary>
        public static Thickness MaximizedOverhang(System.Windows.Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            var source = PresentationSource.FromVisual(window);
            if (window.WindowState != WindowState.Maximized || hwnd == IntPtr.Zero ||
                source?.CompositionTarget == null)
            {
                return new Thickness();
            }

            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            MONITORINFO info = new MONITORINFO
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            if (!GetWindowRect(hwnd, out RECT bounds) ||
                !GetMonitorInfo(monitor, ref info))
            {
                return new Thickness();
            }

            /* The gap is in device pixels; WPF lays out in device-independent pixels,
               so it is transformed before it is handed back. */
            var from = source.CompositionTarget.TransformFromDevice;
            var over = from.Transform(new Point(
                info.rcWork.Left - bounds.Left,
                info.rcWork.Top - bounds.Top));
            var past = from.Transform(new Point(
                bounds.Right - info.rcWork.Right,
                bounds.Bottom - info.rcWork.Bottom));

            return new Thickness(
                Math.Max(0, over.X), Math.Max(0, over.Y),
                Math.Max(0, past.X), Math.Max(0, past.Y));
        }

        private static IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
                                    ref bool handled)
        {
            if (msg != WM_GETMINMAXINFO)
            {
                return IntPtr.Zero;
            }

            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            MONITORINFO info = new MONITORINFO
            {
                cbSize = Marshal.SizeOf<MONITORINFO>()
            };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            {
                return IntPtr.Zero;
            }

            /* A maximized window is placed in monitor coordinates. Both the position the
               window is placed at and how far it may spread are made into what its
               screen's own working space is. */
            var minMax = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            minMax.ptMaxPosition.X = info.rcWork.Left - info.rcMonitor.Left;
            minMax.ptMaxPosition.Y = info.rcWork.Top - info.rcMonitor.Top;
            minMax.ptMaxSize.X = info.rcWork.Right - info.rcWork.Left;
            minMax.ptMaxSize.Y = info.rcWork.Bottom - info.rcWork.Top;
            Marshal.StructureToPtr(minMax, lParam, fDeleteOld: false);
            return IntPtr.Zero;
        }

        /* ── the message ───────────────────────────────────────────────────── */

        private const int WM_GETMINMAXINFO = 0x0024;

        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /* ── the window's and the screen's figures ─────────────────────────── */

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    }
}
