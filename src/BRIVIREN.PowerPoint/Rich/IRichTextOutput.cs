/*
 * Receives bullet lists, numbered bullets and styles as begin and end pairs with text in between;
 * ToMarkup then returns the result as a markup string.
 */
namespace BRIVIREN.PowerPoint.Rich;

public interface IRichTextOutput
{
    void BeginBulletList(ParagraphProperties style);

    void EndBulletList(ParagraphProperties style);

    void BeginBullet(ParagraphProperties style, int number);

    void EndBullet(ParagraphProperties style);

    void BeginStyle(RichTextStyle style);

    void EndStyle(RichTextStyle style);

    void WriteText(string text);

    string ToMarkup();
}
