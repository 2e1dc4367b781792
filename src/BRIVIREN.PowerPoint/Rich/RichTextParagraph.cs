/*
 * Reads one a:p element into paragraph settings from a:pPr and a list of runs from a:r. Write
 * replays it as BeginParagraph, each run in order, then EndParagraph. A private
 * ParagraphProperties class holds the parsed a:pPr values, which are copied into the public
 * Rich.ParagraphProperties when written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint.Rich;

internal class RichTextParagraph : IRichText
{
    public RichTextParagraph(XElement p)
    {
        _properties = new ParagraphProperties(p.JumpDown("a:pPr"));
        _runs = p.JumpDownMany("a:r").Select(r => new RichTextRun(r)).ToList();
    }

    /// <summary>
    /// This nested class shadows Rich.ParagraphProperties inside RichTextParagraph, which is why
    /// Write names the other one in full.
    /// </summary>
    private class ParagraphProperties
    {
        public readonly int Level;
        public readonly char? BulletChar;
        public readonly AutoNumberStyle AutoNumberStyle;
        public readonly int? AutoNumberStartAt;

        public ParagraphProperties(XElement? pPr)
        {
            // With no a:pPr, every field keeps its default: level 0, no bullet character, the
            // default numbering style and no start number.
            if (pPr == null) return;
            Level = pPr.AttributeValue("lvl", 0);
            var bulletCharAttributeValue = pPr.JumpDown("a:buChar").AttributeValue("char");
            // Only the first character of the char attribute is used.
            if (!string.IsNullOrEmpty(bulletCharAttributeValue)) BulletChar = bulletCharAttributeValue[0];
            var buAutoNum = pPr.JumpDown("a:buAutoNum");
            if (buAutoNum != null)
            {
                var type = buAutoNum.AttributeValue("type");
                if (!string.IsNullOrEmpty(type)) AutoNumberStyle = AutoNumberStyleExtensions.Parse(type);
                // -1 is the fallback passed for a missing startAt, so only values of 0 or more are
                // stored; startAt="3" gives 3.
                var startAt = buAutoNum.AttributeValue("startAt", -1);
                if (startAt > -1) AutoNumberStartAt = startAt;
            }
        }
    }

    private readonly List<RichTextRun> _runs;
    private readonly ParagraphProperties _properties;

    public void Write(IRichTextBuilder builder)
    {
        // HasBullet is not copied here, so it keeps its default.
        builder.BeginParagraph(new Rich.ParagraphProperties { BulletChar = _properties.BulletChar, BulletNumberStart = _properties.AutoNumberStartAt, BulletNumberStyle = _properties.AutoNumberStyle, Level = _properties.Level });
        foreach (var run in _runs) run.Write(builder);
        builder.EndParagraph();
    }
}
