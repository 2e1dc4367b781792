/*
 * Reads the a:p paragraphs under a text-body element, in document order, and on Write replays them
 * to a builder one after another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint.Rich;

internal class RichTextBody : IRichText
{
    public RichTextBody(XElement txBody)
    {
        // ToList parses every paragraph once, at construction.
        _paragraphs = txBody.JumpDownMany("a:p").Select(p => new RichTextParagraph(p)).ToList();
    }

    private readonly List<RichTextParagraph> _paragraphs;

    public void Write(IRichTextBuilder builder)
    {
        foreach (var paragraph in _paragraphs) paragraph.Write(builder);
    }
}
