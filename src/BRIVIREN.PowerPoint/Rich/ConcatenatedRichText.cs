/*
 * Joins two rich texts by writing the left one fully, then the right one, into the same builder.
 */
namespace BRIVIREN.PowerPoint.Rich;

class ConcatenatedRichText : IRichText
{
    readonly IRichText _left;
    readonly IRichText _right;

    public ConcatenatedRichText(IRichText left, IRichText right)
    {
        _left = left;
        _right = right;
    }

    public void Write(IRichTextBuilder builder)
    {
        _left.Write(builder);
        _right.Write(builder);
    }
}
