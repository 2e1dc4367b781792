using System.Windows.Documents;
using System.Windows.Media;

namespace ScriptAssistant
{
    /// <summary>
    /// One heading in the section navigator.
    /// </summary>
    public class SlideNavItem
    {
        public string Label { get; set; }

        /// <summary>The section the speaker marked, or null where they marked none.</summary>
        public string Section { get; set; }

        /// <summary>The block a click scrolls to.</summary>
        public Block Anchor { get; set; }

        /// <summary>
        /// Whitespace-only counts as no section.
        /// </summary>
        public bool HasSection => !string.IsNullOrWhiteSpace(Section);

        /// <summary>This slide's words were changed.</summary>
        public bool IsChanged { get; set; }

        /// <summary>This slide's script has drifted from the deck.</summary>
        public bool IsDrifted { get; set; }

        /// <summary>
        /// A slide is flagged when it is changed, drifted, or both.
        /// </summary>
        public bool ShowFlag => IsChanged || IsDrifted;

        // Red for drift, orange for a change.
        public Brush FlagBrush => new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            IsDrifted ? "#D0342C" : "#F58220"));
    }
}
