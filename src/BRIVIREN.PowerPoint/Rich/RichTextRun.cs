/*
 * Reads one a:r element: formatting flags from a:rPr and the text from a:t. Write wraps that text
 * in BeginStyle, WriteText and EndStyle, using a style built from the flags. A run with null text
 * writes nothing.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint.Rich;

internal class RichTextRun : IRichText
{
    public RichTextRun(XElement r)
    {
        _properties = new RunProperties(r.JumpDown("a:rPr"));
        Text = r.JumpDown("a:t").ElementValue();
    }

    private class RunProperties
    {
        public readonly bool Bold;
        public readonly bool Italic;
        public readonly bool Underline;
        public readonly bool Strike;
        public readonly SubSuperScript? SubSuperScript;

        #region Static Fields

        /// <summary>
        /// Only these strike and underline values set the flags; any other value leaves them false.
        /// </summary>
        private static readonly string[] StrikeTypes = { "sngStrike", "dblStrike" };
        private static readonly string[] UnderlineTypes = { "sng", "dbl" };

        #endregion

        #region Instance Constructors

        public RunProperties(XElement rPr)
        {
            // With no a:rPr, every flag stays false and SubSuperScript stays null.
            if (rPr == null) return;
            // Only the literal "1" sets Bold or Italic.
            Bold = rPr.AttributeValue("b") == "1";
            Italic = rPr.AttributeValue("i") == "1";
            Underline = UnderlineTypes.Contains(rPr.AttributeValue("u"));
            Strike = StrikeTypes.Contains(rPr.AttributeValue("strike"));
            // An unparseable baseline is ignored.
            var sub = rPr.AttributeValue("baseline");
            if (sub != null && int.TryParse(sub, out var baselineValue))
            {
                // Example: 30000 gives superscript and -25000 gives subscript, the values
                // ParagraphsRichTextBuilder writes. 10000 leaves it null.
                if (baselineValue > 20000) SubSuperScript = Rich.SubSuperScript.SuperScript;
                if (baselineValue < -20000) SubSuperScript = Rich.SubSuperScript.SubScript;
            }
        }

        #endregion
    }

    public string? Text { get; private set; }

    private readonly RunProperties _properties;

    public void Write(IRichTextBuilder builder)
    {
        // Skipping here also keeps RichTextAdapter from starting a bullet for a run with no text.
        if (Text == null) return;
        var run = new RichTextStyle { Bold = _properties.Bold, Italic = _properties.Italic, Strikethrough = _properties.Strike, Underline = _properties.Underline, SubSuperScript = _properties.SubSuperScript };
        builder.BeginStyle(run);
        builder.WriteText(Text);
        builder.EndStyle(run);
    }
}
