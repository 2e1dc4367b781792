/*
 * Renders rich text as an HTML fragment by appending tags and encoded text to one StringBuilder,
 * while a stack tracks the open tags. Callers drive it through paired Begin/End calls for lists,
 * bullets and styles, plus WriteText. Each End call must get properties that choose the same tag
 * as its Begin, or CloseTag throws. ToMarkup returns the markup only after every opened tag has
 * been closed.
 */
using System.Text;

namespace BRIVIREN.PowerPoint.Rich;

/// <summary>
/// Writes PowerPoint-flavored RichText to a subset of html.
/// </summary>
public class HtmlOutput : IRichTextOutput
{
    readonly bool _indent;
    readonly Func<string, string> _encoder;
    readonly StringBuilder _builder = new();
    /// <summary>
    /// Names of the open tags, innermost on top; the stack depth also sets the indentation.
    /// </summary>
    readonly Stack<string> _tags = new();

    public HtmlOutput(bool indent, Func<string, string> encoder)
    {
        _indent = indent;
        _encoder = encoder;
    }

    void OpenTag(string name, string attributes = null)
    {
        // Depth is read before the push here and after the pop in CloseTag, so an opening tag and
        // its closing tag get the same number of tabs.
        if (_indent)
        {
            _builder.AppendLine();
            _builder.Append(new string('\t', _tags.Count));
        }
        _builder.Append('<');
        _builder.Append(name);
        // Attributes are written verbatim and not encoded; callers pass preformatted text.
        if (attributes != null)
        {
            _builder.Append(' ');
            _builder.Append(attributes);
        }
        _builder.Append('>');
        _tags.Push(name);
    }

    void CloseTag(string name)
    {
        // Closing any tag other than the innermost open one throws, which keeps the output well
        // nested.
        var tag = _tags.Pop();
        if (tag != name) throw new Exception($"Mismatched tags: <{tag}></{name}>");
        if (_indent)
        {
            _builder.AppendLine();
            _builder.Append(new string('\t', _tags.Count));
        }
        _builder.Append('<');
        _builder.Append('/');
        _builder.Append(name);
        _builder.Append('>');
    }

    static string ListStyleType(AutoNumberStyle style)
    {
        // Punctuation and Arabic bits are masked off, so Upper | Roman | Period maps to
        // "upper-roman"; arabic and any other combination give null, and no list-style-type is
        // written.
        switch (style & (AutoNumberStyle.Upper | AutoNumberStyle.Alpha | AutoNumberStyle.Roman))
        {
            case AutoNumberStyle.Upper | AutoNumberStyle.Alpha:
                return "upper-alpha";
            case AutoNumberStyle.Alpha:
                return "lower-alpha";
            case AutoNumberStyle.Upper | AutoNumberStyle.Roman:
                return "upper-roman";
            case AutoNumberStyle.Roman:
                return "lower-roman";
        }
        return null;
    }

    public void BeginBulletList(ParagraphProperties style)
    {
        if (!style.HasBullet) return;
        // Character bullets become ul; any auto-number style becomes ol.
        if (style.BulletNumberStyle == default)
        {
            OpenTag("ul");
            return;
        }
        string attr = null;
        // Start is written only when it differs from 1, the ol default; e.g. start 3 with Alpha
        // gives start="3" style="list-style-type:lower-alpha".
        if (style.BulletNumberStart != null && style.BulletNumberStart != 1)
            attr = $"start=\"{style.BulletNumberStart}\"";
        var type = ListStyleType(style.BulletNumberStyle);
        if (type != null)
        {
            var typeAttr = $"style=\"list-style-type:{type}\"";
            attr = attr == null ? typeAttr : $"{attr} {typeAttr}";
        }

        OpenTag("ol", attr);
    }

    public void EndBulletList(ParagraphProperties style)
    {
        if (!style.HasBullet) return;
        // Must see the same HasBullet and numbering style as BeginBulletList so that the popped
        // tag matches.
        CloseTag(style.BulletNumberStyle == default ? "ul" : "ol");
    }

    public void BeginBullet(ParagraphProperties style, int number)
    {
        // Non-bullet paragraphs become p, and the level goes into a class name.
        OpenTag(style.HasBullet ? "li" : "p", $"class=\"indent-level-{style.Level}\"");
    }

    public void EndBullet(ParagraphProperties style)
    {
        CloseTag(style.HasBullet ? "li" : "p");
    }

    public void BeginStyle(RichTextStyle style)
    {
        if (!style.AnyStyling) return;

        var styleString = "style=\"";
        if (style.Bold) styleString += "font-weight:bold;";
        if (style.Italic) styleString += "font-style:italic;";
        // Only one text-decoration value is written, so underline hides strikethrough when both
        // are set.
        if (style.Underline) styleString += "text-decoration:underline;";
        else if (style.Strikethrough) styleString += "text-decoration:line-through;";

        if(style.SubSuperScript == SubSuperScript.SubScript) 
            styleString += "font-size:0.83em;vertical-align:sub;";
        else if(style.SubSuperScript == SubSuperScript.SuperScript)
            styleString += "font-size:0.83em;vertical-align:super;";

        styleString += "\"";

        OpenTag("span", styleString);
    }
    
    public void EndStyle(RichTextStyle style)
    {
        // Uses the same AnyStyling test as BeginStyle, so unstyled runs push and pop nothing.
        if (!style.AnyStyling) return;
        CloseTag("span");
    }

    public void WriteText(string text)
    {
        // Tabs are wrapped after encoding, so the inserted span markup is not itself encoded.
        _builder.Append(
            _encoder(text)
                .Replace("\t", "<span class=\"tab\">\t</span>"));
    }

    public string ToMarkup()
    {
        // Throws with the name of the innermost unclosed tag.
        if (_tags.Count > 0) throw new Exception("Unclosed tag: " + _tags.Peek());
        return _builder.ToString();
    }
}
