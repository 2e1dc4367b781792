/*
 * Rich text that writes itself as calls on a builder.
 */
namespace BRIVIREN.PowerPoint.Rich;

public interface IRichText
{
    void Write(IRichTextBuilder builder);
}
