// Stand-in for WPF-UI's Wpf.Ui.Appearance (ApplicationTheme, ApplicationThemeManager, ApplicationAccentColorManager):
// the theme and accent calls ScriptAssistant makes. The theme sets the application's window and text brushes; the
// accent colour is kept and, when applied, written to the application's resources; ui:Button Appearance="Primary" paints with it.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast,
    }

    public static class ApplicationThemeManager
    {
        public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        {
            var resources = Application.Current?.Resources;
            if (resources != null)
            {
                bool dark = applicationTheme == ApplicationTheme.Dark;
                // Only these two brushes are set here; WPF-UI's own Apply swaps in a whole theme
                // resource dictionary.
                resources["ApplicationBackgroundBrush"] = Frozen(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
                resources["TextFillColorPrimaryBrush"] = Frozen(dark ? Colors.White : Color.FromRgb(0x1B, 0x1B, 0x1B));
            }
            if (updateAccent)
                ApplicationAccentColorManager.Apply(ApplicationAccentColorManager.SystemAccent, applicationTheme, apply: true, updateAccent: true);
        }

        internal static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }

    public static class ApplicationAccentColorManager
    {
        /// <summary>Windows' default accent blue until an accent is given.</summary>
        public static Color SystemAccent { get; private set; } = Color.FromRgb(0x00, 0x78, 0xD4);

        public static Color PrimaryAccent { get; private set; } = Color.FromRgb(0x00, 0x78, 0xD4);

        public static Brush PrimaryAccentBrush => ApplicationThemeManager.Frozen(PrimaryAccent);

        /// <summary>
        /// Takes <paramref name="systemAccent"/> as the accent. <paramref name="updateAccent"/> also makes it the system accent
        /// the theme manager reapplies; <paramref name="apply"/> writes the accent brushes into the application's resources now.
        /// </summary>
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool apply = true, bool updateAccent = true)
        {
            PrimaryAccent = systemAccent;
            if (updateAccent) SystemAccent = systemAccent;
            if (!apply) return;
            var resources = Application.Current?.Resources;
            if (resources == null) return;
            resources["SystemAccentColor"] = systemAccent;
            resources["AccentFillColorDefaultBrush"] = PrimaryAccentBrush;
        }
    }
}
