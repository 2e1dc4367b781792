using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint.Rich;

/// <summary>
/// Builds DrawingML a:p elements from the builder callbacks; one paragraph is open at a time and
/// runs are appended to it as styles end.
/// </summary>
public class ParagraphsRichTextBuilder : IRichTextBuilder
{
    public void BeginParagraph(ParagraphProperties paraProps)
    {
        // Paragraphs are flat in DrawingML, so a second BeginParagraph before EndParagraph is
        // rejected rather than nested.
        if (_pendingPara != null) throw new InvalidOperationException("Nested paragraphs are not expected nor supported");
        _pendingPara = new XElement(XNames.ResolveOoXName("a:p"));
        // lvl is always written, even for level 0.
        var pPr = new XElement(XNames.ResolveOoXName("a:pPr"), new XAttribute("lvl", paraProps.Level.ToString()));
        if (paraProps.HasBullet)
        {
            // HasBullet only sets the bullet font; the bullet glyph or numbering comes from the
            // a:buChar and a:buAutoNum elements added below.
            pPr.Add(new XElement(XNames.ResolveOoXName("a:buFont"),
                new XAttribute("typeface", "Arial"),
                new XAttribute("panose", "020B0604020202020204"),
                new XAttribute("pitchFamily", "34"),
                new XAttribute("charset", "0")));
        }

        // Children go font first, then bullet, which is the order DrawingML expects. If both a
        // char and a number style are set, both elements are written.
        if (paraProps.BulletChar != null) pPr.Add(new XElement(XNames.ResolveOoXName("a:buChar"), new XAttribute("char", (char) paraProps.BulletChar)));

        // startAt is omitted when no start is given, so numbering begins at the format's default.
        if (paraProps.BulletNumberStyle != AutoNumberStyle.None)
        {
            pPr.Add(new XElement(XNames.ResolveOoXName("a:buAutoNum"),
                    new XAttribute("type", paraProps.BulletNumberStyle.ToAttr()),
                    paraProps.BulletNumberStart == null ? null : new XAttribute("startAt", ((int) paraProps.BulletNumberStart).ToString())
                )
            );
        }

        _pendingPara.Add(pPr);
    }

    public void EndParagraph()
    {
        if (_pendingPara == null) throw new InvalidOperationException("No paragraph to end");
        // The paragraph is only added to the output once it ends, so an unclosed paragraph never
        // appears in GetParagraphs. A run still open, such as text written with no style, ends
        // with it.
        EndRun();
        // Paragraphs keep the order in which they end.
        _paragraphs.Add(_pendingPara);
        _pendingPara = null;
    }

    private void EndRun()
    {
        // Nothing happens when no run is open, as after EndStyle or a paragraph with no text.
        if (_pendingRun == null) return;
        // Called only while a paragraph is open; BeginStyle checks this before creating a run.
        _pendingPara.Add(_pendingRun);
        _pendingRun = null;
    }

    public void BeginStyle(RichTextStyle style)
    {
        if (_pendingPara == null) throw new InvalidOperationException("No paragraph active");
        // A new style closes the open run, so nested styles become sibling runs rather than nested
        // ones.
        if (_pendingRun != null) EndRun();
        _pendingRun = new XElement(XNames.ResolveOoXName("a:r"));
        // Size, kerning and language are fixed for every run; baseline is -25000 for subscript and
        // 30000 for superscript, in thousandths of a percent.
        var rPr = new XElement(XNames.ResolveOoXName("a:rPr"), new XAttribute("lang", "en-US"), new XAttribute("sz", "1200"), new XAttribute("kern", "1200"), new XAttribute("dirty", "0"),
            style.Bold        ? new XAttribute("b", "1") : null,
            style.Italic      ? new XAttribute("i", "1") : null,
            style.Strikethrough ? new XAttribute("strike", "sngStrike") : null,
            style.Underline     ? new XAttribute("u", "sng") : null,
            style.SubSuperScript != null ? new XAttribute("baseline", style.SubSuperScript == SubSuperScript.SubScript ? "-25000" : "30000") : null
        );

        _pendingRun.Add(rPr);
        // The empty a:t is filled by WriteText, which appends text to it.
        _pendingRun.Add(new XElement(XNames.ResolveOoXName("a:t")));
    }

    public void EndStyle(RichTextStyle style)
    {
        // Writing the run itself doesn't need to wait until the end of the style, but it doesn't really work to write it at the beginning of the style, because not everything within has been determined.
        EndRun();
    }

    public void WriteText(string text)
    {
        // Text written without an open style gets a plain run, so it is never dropped.
        if (_pendingRun == null) BeginStyle(new RichTextStyle());
        // Repeated WriteText calls within one style join into the same a:t.
        _pendingRun.JumpDown("a:t").Value += text;
    }

    /// <summary>
    /// Returns a snapshot, so later paragraphs do not change an array already handed out.
    /// </summary>
    public IEnumerable<XElement> GetParagraphs() => _paragraphs.ToArray();

    private readonly List<XElement> _paragraphs = new();
    /// <summary>
    /// Set only between BeginParagraph and EndParagraph.
    /// </summary>
    private XElement? _pendingPara;
    private XElement? _pendingRun;
}
