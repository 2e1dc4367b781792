/*
 * Renders rich-text output as plain text and ignores styles. Each bullet is indented with one tab
 * per level. It then gets its bullet character or formatted number, and a line break ends it. Each
 * list adds one more line break when it ends. ToMarkup returns everything written so far.
 */
using System.Linq;
using System.Text;

namespace BRIVIREN.PowerPoint.Rich;

public class PlainTextOutput : IRichTextOutput
{
    public void BeginBulletList(ParagraphProperties style) { }

    public void EndBulletList(ParagraphProperties style) => _builder.AppendLine();

    public void BeginBullet(ParagraphProperties style, int number)
    {
        var indent = new string('\t', style.Level);
        _builder.Append(indent);

        // A bullet character wins over numbering. Example: level 2 with '•' writes two tabs, then
        // "• ". With neither a character nor numbering, only the tabs are written.
        if (style.BulletChar != null)
        {
            _builder.Append((char) style.BulletChar);
            _builder.Append(' ');
            return;
        }

        if (style.BulletNumberStyle != AutoNumberStyle.None)
        {
            _builder.Append(style.BulletNumberStyle.Format(number));
            _builder.Append(' ');
        }
    }

    public void EndBullet(ParagraphProperties style) => _builder.AppendLine();

    public void BeginStyle(RichTextStyle style) { }

    public void EndStyle(RichTextStyle style) { }

    public void WriteText(string text) => _builder.Append(text);

    public string ToMarkup() => _builder.ToString();

    private readonly StringBuilder _builder = new();
}
