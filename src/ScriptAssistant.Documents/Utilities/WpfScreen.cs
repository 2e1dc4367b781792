using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Utilities
{
    /// <summary>The monitor a window is on, in WPF's device-independent units.</summary>
    public class WpfScreen
    {
        private WpfScreen(Rect workingArea)
        {
            WorkingArea = workingArea;
        }

        /// <summary>The monitor's area less the taskbar and docked bars.</summary>
        public Rect WorkingArea { get; }

        /// <summary>The monitor holding most of <paramref name="window"/>; the primary work area when it has no handle yet.</summary>
        public static WpfScreen GetScreenFrom(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            // cbSize must be set before the call. Without a handle, as before the window is shown,
            // or when the call fails, the primary work area is used. The nearest monitor is chosen
            // even for a window that is off every monitor.
            if (handle == IntPtr.Zero || !GetMonitorInfo(MonitorFromWindow(handle, 2 /* MONITOR_DEFAULTTONEAREST */), ref info))
                return new WpfScreen(SystemParameters.WorkArea);

            // Device pixels to device-independent units at the window's DPI.
            var source = PresentationSource.FromVisual(window);
            // At 150% scaling a 1920-pixel width becomes 1280 units. With no presentation source,
            // pixels are taken as units.
            var toDip = source?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
            return new WpfScreen(ToRect(info.rcWork, toDip));
        }

        private static Rect ToRect(RECT r, System.Windows.Media.Matrix toDip) =>
            new Rect(toDip.Transform(new Point(r.Left, r.Top)), toDip.Transform(new Point(r.Right, r.Bottom)));

        /// <summary>
        /// Field order and sizes follow the Win32 layout, because these structs pass by reference
        /// to GetMonitorInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
    }
}
