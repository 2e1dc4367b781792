using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ScriptAssistant
{
    /// <summary>
    /// Hides ScriptAssist windows from screen capture (Zoom / Teams / OBS) so the
    /// presenter can share their screen with confidence without the script showing.
    ///
    /// Uses SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE).
    ///
    /// Verified via a runtime read-back (GetWindowDisplayAffinity == 17) so the
    /// app never silently claims protection it doesn't have.
    /// </summary>
    internal static class CaptureGuard
    {
        /// <summary>
        /// 0x11 (17) is the WDA_EXCLUDEFROMCAPTURE display-affinity value, which the read-back
        /// below checks against.
        /// </summary>
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
        private static bool _registered;
        private static bool _warnedHideFailed;

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        [DllImport("user32.dll")]
        private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint dwAffinity);

        /// <summary>
        /// Attempts to exclude a window from capture. Returns false if the OS/driver
        /// does not confirm the flag was applied.
        /// </summary>
        public static bool TryHideFromCapture(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return false;
            // A successful Set call is not trusted on its own; the affinity is read back to
            // confirm the OS applied it.
            if (!SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE)) return false;
            return GetWindowDisplayAffinity(hWnd, out var aff)
                && aff == WDA_EXCLUDEFROMCAPTURE;
        }

        /// <summary>
        /// One-time visible warning when capture exclusion failed, so the
        /// presenter does not assume the script is hidden from a recording.
        /// </summary>
        public static void WarnHideFailed(Window owner)
        {
            // Static flag, so the warning appears at most once per process, whichever window
            // fails.
            if (_warnedHideFailed) return;
            _warnedHideFailed = true;

            MessageBox.Show(
                owner,
                "ScriptAssist could not confirm this window is hidden from screen capture " +
                "on this PC.\n\nYour script may be visible in a screen recording or screen share. " +
                "This can happen on older Windows 10 builds (before the 2004 update) or with certain graphics drivers.\n\nBefore you present, test exactly what your audience will see.",
                "Hide from capture not confirmed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Feature flag for revealing the windows to a recording. Always
        /// disabled.
        /// </summary>
        public static bool RevealForRecording => false;

        /// <summary>
        /// Pin the pill to the top center of the work area, 8 px below its top.
        /// Uses the actual width once the window is laid out, otherwise Width.
        /// </summary>
        public static void ParkPillTopCenter(Window w)
        {
            var work = SystemParameters.WorkArea;
            double pillWidth = w.ActualWidth > 0 ? w.ActualWidth : w.Width;
            // Max keeps the left edge inside the work area when the pill is wider than the screen.
            w.Left = work.Left + Math.Max(0, (work.Width - pillWidth) / 2);
            w.Top = work.Top + 8;
        }

        /// <summary>
        /// WDA_EXCLUDEFROMCAPTURE does not apply to popup tooltips, which are separate
        /// top-level HWNDs. Hook every tooltip Opened and exclude its HWND when
        /// its placement target belongs to a capture-hidden window.
        /// </summary>
        public static void EnsureToolTipExclusion()
        {
            // Registering a class handler twice would run the tooltip hook twice per open.
            if (_registered) return;
            _registered = true;
            EventManager.RegisterClassHandler(
                typeof(ToolTip), ToolTip.OpenedEvent,
                new RoutedEventHandler(OnAnyToolTipOpened));
        }

        private static void OnAnyToolTipOpened(object sender, RoutedEventArgs e)
        {
            if (sender is not ToolTip tip) return;

            if (tip.PlacementTarget is not DependencyObject target) return;
            var owner = Window.GetWindow(target);
            // Only tooltips of windows that report themselves hidden get excluded; others stay
            // visible to capture.
            if (owner is not ICaptureHidden ch || !ch.IsCaptureHidden) return;

            // The tooltip's own popup HWND must exist; it is only valid once Opened has fired.
            if (PresentationSource.FromVisual(tip) is not HwndSource hs
                || hs.Handle == IntPtr.Zero) return;

            // The result is not checked, so a tooltip can stay visible to capture without any
            // warning.
            SetWindowDisplayAffinity(hs.Handle, WDA_EXCLUDEFROMCAPTURE);
        }
    }
}
