using System.Text;
using BRIVIREN.PowerPoint.Rich;

namespace ScriptAssistant.Documents;

// A comparison key for rich text: each paragraph's list level and bullet, and its text marked
// with the formatting every piece carries, so a bold or italic change alone changes the key.
// How the text is split into runs does not count, and a paragraph holding only whitespace (the
// blank-line sentinel included) counts as blank; blank paragraphs at either end are dropped, as
// the plain-text comparison trims.
public sealed class RichSignatureBuilder : IRichTextBuilder
{
    private readonly List<string> _paragraphs = new();
    private readonly List<RichTextStyle> _styles = new();
    private readonly StringBuilder _text = new();
    private string _paragraphKey = "";
    private string _lastStyle = "";
    private bool _open;
    private bool _hasText;

    public static string Of(IRichText text)
    {
        var builder = new RichSignatureBuilder();
        // Null text gives an empty key.
        text?.Write(builder);
        return builder.ToString();
    }

    public void BeginParagraph(ParagraphProperties paraProps)
    {
        Flush();
        _open = true;
        // Level, bullet character code, numbering style and start. Missing properties give an
        // empty key part.
        _paragraphKey = paraProps == null ? "" :
            $"{paraProps.Level},{(int?)paraProps.BulletChar},{(int)paraProps.BulletNumberStyle},{paraProps.BulletNumberStart}";
    }

    public void EndParagraph() => Flush();

    public void BeginStyle(RichTextStyle style) => _styles.Add(style);

    public void EndStyle(RichTextStyle style)
    {
        // The most recently opened equal style is closed; an EndStyle with no match is ignored.
        int i = _styles.LastIndexOf(style);
        if (i >= 0) _styles.RemoveAt(i);
    }

    public void WriteText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        _open = true;
        if (!string.IsNullOrWhiteSpace(text)) _hasText = true;
        string style = StyleKey();
        // A marker is written only when formatting changes. For example, bold "Hi" then plain "
        // there" gives "{b}Hi{} there", whether or not each part was one run or several.
        if (style != _lastStyle)
        {
            _text.Append('{').Append(style).Append('}');
            _lastStyle = style;
        }
        _text.Append(text);
    }

    // The formatting in force: every open style adds its own.
    private string StyleKey()
    {
        var key = new StringBuilder();
        if (_styles.Any(s => s.Bold)) key.Append('b');
        if (_styles.Any(s => s.Italic)) key.Append('i');
        if (_styles.Any(s => s.Underline)) key.Append('u');
        if (_styles.Any(s => s.Strikethrough)) key.Append('s');
        // Only the innermost open style's sub- or superscript counts.
        var subSuper = _styles.LastOrDefault(s => s.SubSuperScript != null)?.SubSuperScript;
        if (subSuper != null) key.Append(subSuper);
        return key.ToString();
    }

    private void Flush()
    {
        // A Flush with no open paragraph adds nothing, so EndParagraph followed by BeginParagraph
        // does not add an empty entry.
        if (!_open) return;
        // A blank paragraph is its key plus a bare '|'. That trailing '|' is how ToString finds
        // blank ends.
        _paragraphs.Add(_paragraphKey + "|" + (_hasText ? _text.ToString() : ""));
        _text.Clear();
        _lastStyle = "";
        _open = _hasText = false;
    }

    public override string ToString()
    {
        Flush();
        // When every paragraph is blank, the result is an empty string.
        int first = 0, last = _paragraphs.Count - 1;
        while (first <= last && _paragraphs[first].EndsWith('|')) first++;
        while (last >= first && _paragraphs[last].EndsWith('|')) last--;
        return string.Join("\n", _paragraphs.Skip(first).Take(last - first + 1));
    }
}
