// Stand-in for WpfScreenHelper.Screen: the monitors as WinForms' Screen reports them, with their bounds in device
// pixels (Bounds) and in WPF's device-independent units (WpfBounds, scaled by the monitor's DPI).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace WpfScreenHelper
{
    public class Screen
    {
        private readonly System.Windows.Forms.Screen _screen;

        private Screen(System.Windows.Forms.Screen screen)
        {
            _screen = screen;
        }

        public static IEnumerable<Screen> AllScreens => System.Windows.Forms.Screen.AllScreens.Select(s => new Screen(s));

        public bool Primary => _screen.Primary;

        /// <summary>The monitor's bounds in device pixels.</summary>
        public Rect Bounds => ToRect(_screen.Bounds, 1.0);

        /// <summary>The monitor's bounds in device-independent units.</summary>
        public Rect WpfBounds => ToRect(_screen.Bounds, ScaleFactor);

        /// <summary>Device pixels per device-independent unit on this monitor (1.0 at 96 DPI).</summary>
        private double ScaleFactor
        {
            get
            {
                try
                {
                    var b = _screen.Bounds;
                    var monitor = MonitorFromPoint(new POINT { X = b.Left + b.Width / 2, Y = b.Top + b.Height / 2 }, 2 /* MONITOR_DEFAULTTONEAREST */);
                    if (GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out uint dpiX, out _) == 0 && dpiX > 0)
                        return dpiX / 96.0;
                }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
                return 1.0;
            }
        }

        private static Rect ToRect(System.Drawing.Rectangle r, double scale) =>
            new Rect(r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
    }
}
