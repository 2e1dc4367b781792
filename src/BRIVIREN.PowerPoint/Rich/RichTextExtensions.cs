/*
 * Builds composite rich text from pieces as left-nested chains of ConcatenatedRichText.
 */
namespace BRIVIREN.PowerPoint.Rich;

public static class RichTextExtensions
{
    public static IRichText Concat(this IRichText left, IRichText right) => new ConcatenatedRichText(left, right);
    /// <summary>
    /// Seeding with EmptyRichText makes an empty sequence valid.
    /// </summary>
    public static IRichText Concat(this IEnumerable<IRichText> texts) => texts.Aggregate((IRichText)new EmptyRichText(), (r1, r2) => r1.Concat(r2));

    public static IRichText Concat(this IEnumerable<IRichText> texts, IRichText separator)
    {
        IRichText ret = null;
        foreach (var richText in texts)
        {
            // The separator goes only between items: [a, b, c] gives a, s, b, s, c; a single item
            // is returned as is, and no items give EmptyRichText.
            ret = ret == null ? richText : new ConcatenatedRichText(new ConcatenatedRichText(ret, separator), richText);
        }

        return ret ?? new EmptyRichText();
    }
}
