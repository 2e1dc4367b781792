/*
 * Character formatting for one run; AnyStyling is true when any flag or a sub/superscript is set.
 */
namespace BRIVIREN.PowerPoint.Rich;

public class RichTextStyle
{
    public bool Bold;
    public bool Italic;
    public bool Strikethrough;
    public bool Underline;
    public SubSuperScript? SubSuperScript;

    public bool AnyStyling => Bold || Italic || Strikethrough || Underline || SubSuperScript != null;
}
