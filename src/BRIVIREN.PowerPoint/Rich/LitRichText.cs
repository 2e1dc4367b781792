/*
 * Leaf rich text that hands one fixed string to the builder's WriteText.
 */
namespace BRIVIREN.PowerPoint.Rich;

class LitRichText : IRichText
{
    readonly string _text;

    public LitRichText(string text)
    {
        _text = text;
    }

    public void Write(IRichTextBuilder builder)
    {
        builder.WriteText(_text);
    }
}
