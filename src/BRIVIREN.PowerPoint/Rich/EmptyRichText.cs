/*
 * Rich text that writes nothing; concatenation helpers use it as the empty result.
 */
namespace BRIVIREN.PowerPoint.Rich;

class EmptyRichText : IRichText
{
    public void Write(IRichTextBuilder builder)
    {
    }
}
