namespace Utilities
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// "RRGGBB" hex without '#': the form Word's colour fields take, that CSS takes in the
        /// quirks-mode pages DefaultHtml starts, and that ToMediaBrush reads back.
        /// </summary>
        public static string ToRgbString(this System.Drawing.Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>
        /// Alpha is carried over in both directions. Only ToRgbString drops it.
        /// </summary>
        public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color color) =>
            System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

        public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color color) =>
            System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

        /// <summary>
        /// Reads "RRGGBB" (from ToRgbString) as well as "#RRGGBB" and "#AARRGGBB"; null or empty
        /// gives no brush.
        /// </summary>
        public static System.Windows.Media.Brush ToMediaBrush(this string color)
        {
            if (string.IsNullOrEmpty(color)) return null!;
            // ColorConverter needs the '#'. "FF0000" and "#FF0000" both give opaque red, and text
            // it cannot parse throws.
            var mediaColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color.StartsWith('#') ? color : "#" + color);
            var brush = new System.Windows.Media.SolidColorBrush(mediaColor);
            // A frozen brush is immutable and can be used from threads other than the one that
            // created it.
            brush.Freeze();
            return brush;
        }
    }
}
