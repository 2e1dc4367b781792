/*
 * Takes a one-time snapshot of a FlowDocument when constructed and replays it through
 * IRichTextBuilder. CaptureBlocks walks paragraphs, lists and sections recursively, passing down a
 * ListCtx so each paragraph gets a list level and bullet or numbering. CaptureInlines gathers runs
 * into styled spans, with styles from enclosing Spans added in. Write then replays the stored
 * paragraphs, so later edits to the document are not seen and Write can be called more than once.
 */
using System.Windows;
using System.Windows.Documents;
using BRIVIREN.PowerPoint.Rich;

namespace ScriptAssistant.Documents;

// An IRichText that replays a rich-text editor's FlowDocument back through the
// IRichTextBuilder contract, so what the user composed in the rich-text pane can be written back.
public sealed class FlowDocumentRichText : IRichText
{
    private readonly List<Para> _paras = [];
    public FlowDocumentRichText(FlowDocument doc) => CaptureBlocks(doc.Blocks, 0, null);

    /// <summary>
    /// Each span gets its own BeginStyle, WriteText and EndStyle. A paragraph with no spans
    /// produces only BeginParagraph and EndParagraph.
    /// </summary>
    public void Write(IRichTextBuilder builder)
    {
        foreach (Para p in _paras)
        {
            builder.BeginParagraph(p.Props);
            foreach (RunSpan span in p.Runs)
            {
                builder.BeginStyle(span.Style);
                builder.WriteText(span.Text);
                builder.EndStyle(span.Style);
            }
            builder.EndParagraph();
        }
    }

    private void CaptureBlocks(BlockCollection blocks, int depth, ListCtx? listCtx)
    {
        foreach (Block block in blocks)
            switch (block)
            {
                // Block types other than Paragraph, List and Section are skipped and produce no
                // output.
                case Paragraph p:
                    CaptureParagraph(p, listCtx);
                    break;
                case List list:
                {
                    // All items of a list share one context. Their blocks are captured at depth
                    // plus one, so a list nested in an item gets a deeper level.
                    ListCtx ctx = DescribeList(list, depth);
                    foreach (ListItem li in list.ListItems)
                        CaptureBlocks(li.Blocks, depth + 1, ctx);
                    break;
                }
                case Section section:
                    CaptureBlocks(section.Blocks, depth, listCtx);
                    break;
            }
    }

    private static ListCtx DescribeList(List list, int depth)
    {
        // A NestableList reports its PowerPoint level, not its depth. A level-2 list nested at
        // actual level 1 therefore comes back as level 2.
        if (list is NestableList nested)
            return new ListCtx
            {
                Level = nested.NominalLevel,
                Ordered = nested.ListType == DocumentListType.Ordered,
                HasBullet = nested.ListType == DocumentListType.Unordered,
                Marker = nested.MarkerStyle
            };

        // Other WPF lists count as ordered only with letter, Roman or decimal markers. Any other
        // marker except None is treated as a bullet, and None means indented only.
        bool ordered = list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerRoman
            or TextMarkerStyle.UpperRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin;
        return new ListCtx
        {
            Level = depth,
            Ordered = ordered,
            HasBullet = !ordered && list.MarkerStyle != TextMarkerStyle.None,
            Marker = list.MarkerStyle
        };
    }

    private void CaptureParagraph(Paragraph p, ListCtx? listCtx)
    {
        Para para = new() { Props = BuildProps(listCtx) };
        CaptureInlines(p.Inlines, para.Runs, new RichTextStyle());
        _paras.Add(para);
    }

    private static ParagraphProperties BuildProps(ListCtx? ctx)
    {
        // A paragraph outside any list is written at level 0 with no bullet or numbering.
        if (ctx is null) return new ParagraphProperties { Level = 0 };
        ParagraphProperties props = new() { Level = ctx.Level };
        // Numbered paragraphs take their style from the marker. Bulleted paragraphs always get
        // '•', whatever the WPF marker shape.
        if (ctx.Ordered)
            props.BulletNumberStyle = MarkerToNumberStyle(ctx.Marker);
        else if (ctx.HasBullet)
            props.BulletChar = '•';
        return props;
    }

    private static void CaptureInlines(InlineCollection inlines, List<RunSpan> runs, RichTextStyle ctx)
    {
        foreach (Inline inline in inlines)
            switch (inline)
            {
                case Run run:
                    // Empty runs are dropped, so an empty paragraph produces no spans.
                    if (!string.IsNullOrEmpty(run.Text))
                        runs.Add(new RunSpan { Style = Combine(ctx, run), Text = run.Text });
                    break;
                // Bold, Italic, Underline and Hyperlink are Spans, so their formatting is combined
                // into the style of every run inside them.
                case Span span:
                    CaptureInlines(span.Inlines, runs, Combine(ctx, span));
                    break;
                // A line break becomes "\n" text in the same paragraph, carrying the style of the
                // enclosing span.
                case LineBreak:
                    runs.Add(new RunSpan { Style = ctx, Text = "\n" });
                    break;
            }
    }

    // Derive the value to stream from the FlowDocument's own (possibly inherited) properties.
    private static RichTextStyle Combine(RichTextStyle ctx, Inline el) => new()
    {
        Bold = ctx.Bold || el.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight(),
        Italic = ctx.Italic || el.FontStyle == FontStyles.Italic,
        Underline = ctx.Underline || HasDecoration(el, TextDecorationLocation.Underline),
        Strikethrough = ctx.Strikethrough || HasDecoration(el, TextDecorationLocation.Strikethrough),
        SubSuperScript = ctx.SubSuperScript ?? BaselineToSubSuper(el.BaselineAlignment)
    };

    /// <summary>
    /// Only one of the given decoration location is needed. Underline and strikethrough are checked
    /// separately, so a run can carry both.
    /// </summary>
    private static bool HasDecoration(Inline el, TextDecorationLocation location)
        => el.TextDecorations is not null && el.TextDecorations.Any(d => d.Location == location);

    /// <summary>
    /// Baseline alignments other than sub- and superscript map to null. In Combine, an outer span's
    /// setting takes precedence over an inner one.
    /// </summary>
    private static SubSuperScript? BaselineToSubSuper(BaselineAlignment b) => b switch
    {
        BaselineAlignment.Subscript => SubSuperScript.SubScript,
        BaselineAlignment.Superscript => SubSuperScript.SuperScript,
        _ => null
    };

    /// <summary>
    /// Every result carries Period, and Upper is added only for uppercase markers. Any marker that
    /// is not a number marker, such as an ordered NestableList showing Disc or None, falls back to
    /// Arabic numbering.
    /// </summary>
    private static AutoNumberStyle MarkerToNumberStyle(TextMarkerStyle marker) => marker switch
    {
        TextMarkerStyle.Decimal => AutoNumberStyle.Arabic | AutoNumberStyle.Period,
        TextMarkerStyle.UpperRoman => AutoNumberStyle.Roman | AutoNumberStyle.Upper | AutoNumberStyle.Period,
        TextMarkerStyle.LowerRoman => AutoNumberStyle.Roman | AutoNumberStyle.Period,
        TextMarkerStyle.UpperLatin => AutoNumberStyle.Alpha | AutoNumberStyle.Upper | AutoNumberStyle.Period,
        TextMarkerStyle.LowerLatin => AutoNumberStyle.Alpha | AutoNumberStyle.Period,
        _ => AutoNumberStyle.Arabic | AutoNumberStyle.Period
    };

    // List context threaded down through nested Lists.
    private sealed class ListCtx
    {
        public int Level;
        public bool Ordered;
        public bool HasBullet;
        public TextMarkerStyle Marker;
    }

    private sealed class RunSpan
    {
        public RichTextStyle Style = null!;
        public string Text = "";
    }

    private sealed class Para
    {
        public ParagraphProperties Props = null!;
        public readonly List<RunSpan> Runs = [];
    }
}
