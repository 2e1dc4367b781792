using Utilities;

namespace ScriptAssistant
{
    /// <summary>
    /// User's choices in the "Personal Style" page: the output document's
    /// image width, plus the formatting for the two kinds of text — header text
    /// and body text.
    /// </summary>
    public class StyleConfig : ConfigBase
    {
        public StyleConfig(string path) : base(path) { }

        /// <summary>
        /// Shared instance backed by the common style config file; every reader of Local sees the
        /// same settings.
        /// </summary>
        public static readonly StyleConfig Local = new StyleConfig(CommonFiles.StyleConfigFile);

        /// <summary>The width that embedded images are rendered at.</summary>
        public int ImageSize
        {
            // Stored under the key "ImageWidth", not "ImageSize"; renaming either key would stop
            // reading existing saved values.
            get => Get("ImageWidth", 600);
            set => Set("ImageWidth", value);
        }

        public int HeaderFontSize
        {
            get => Get("HeaderFontSize", 20);
            set => Set("HeaderFontSize", value);
        }

        public string HeaderFontFamily
        {
            get => Get("HeaderFontFamily", "Calibri");
            set => Set("HeaderFontFamily", value);
        }

        public string HeaderFontColor
        {
            // Colours are stored as six hex digits with no leading "#"; the default "000000" is
            // black.
            get => Get("HeaderFontColor", "000000");
            set => Set("HeaderFontColor", value);
        }

        public int BodyFontSize
        {
            get => Get("BodyFontSize", 12);
            set => Set("BodyFontSize", value);
        }

        public string BodyFontFamily
        {
            get => Get("BodyFontFamily", "Calibri");
            set => Set("BodyFontFamily", value);
        }

        public string BodyFontColor
        {
            get => Get("BodyFontColor", "000000");
            set => Set("BodyFontColor", value);
        }

        /// <summary>
        /// Whether a new section's script starts on its own page, not just under the header.
        /// </summary>
        public bool BreakIntoPages
        {
            // Off by default, so sections flow on under their headers unless the user turns this
            // on.
            get => Get("BreakIntoPages", false);
            set => Set("BreakIntoPages", value);
        }
    }
}
