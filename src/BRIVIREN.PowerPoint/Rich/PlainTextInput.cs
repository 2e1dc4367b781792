/*
 * Wraps a string as rich text: Write sends it to a builder as one paragraph with default
 * properties, holding one unstyled run.
 */
namespace BRIVIREN.PowerPoint.Rich;

public class PlainTextInput : IRichText
{
    public void Write(IRichTextBuilder builder)
    {
        builder.BeginParagraph(new ParagraphProperties());
        var run = new RichTextStyle();
        // The same style object is passed to Begin and EndStyle so the calls pair up.
        builder.BeginStyle(run);

        builder.WriteText(_text);

        builder.EndStyle(run);
        builder.EndParagraph();
    }

    public PlainTextInput(string text) => _text = text;

    private readonly string _text;
}
