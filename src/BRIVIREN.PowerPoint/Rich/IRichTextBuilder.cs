/*
 * Receives rich text as paired begin and end calls for paragraphs and styles, with text written
 * between them.
 */
namespace BRIVIREN.PowerPoint.Rich;

public interface IRichTextBuilder
{
    void BeginParagraph(ParagraphProperties paraProps);

    void EndParagraph();

    void BeginStyle(RichTextStyle style);

    void EndStyle(RichTextStyle style);

    void WriteText(string text);
}
