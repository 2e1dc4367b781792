using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace ScriptAssistant;

// Shared, window-free renderer that turns (before, after) text into WPF
// Blocks coloured by the change, for the import-script review. Callers with
// nothing to compare against pass before="", so the whole text is an insertion.
//
// Built with a word-level diff (WordChunker over DiffPlex's InlineDiffBuilder)
// so a changed sentence shows only the words that differ, the rest stays
// plain.
internal static class ImportDiffRenderer
{
    // Colours: inserted words green, deleted words red (struck through),
    // modified words amber.
    public static List<Block> BuildMarkupBlocks(string before, string after,
        string fontName, double fontSize)
    {
        // Null before or after is treated as empty, so a null before renders the whole after text
        // as inserted. Whitespace and case are both significant here, so a change in spacing or
        // case alone still shows as a difference.
        var model = new InlineDiffBuilder(new Differ())
            .BuildDiffModel(before ?? "", after ?? "", false, false,
                DiffPlex.Chunkers.WordChunker.Instance);

        var blocks = new List<Block>();
        var para = NewPara(fontName, fontSize);
        foreach (var piece in model.Lines)
        {
            // Word chunks can contain newlines, so split a chunk into runs and
            // start a new paragraph where it holds newlines, keeping the
            // per-chunk colour.
            var parts = (piece.Text ?? "").Split('\n');
            // A chunk "ab\ncd" splits into "ab" and "cd", giving two paragraphs. A trailing "\n"
            // leaves an empty last part, which adds no run but still closes the paragraph.
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0) para.Inlines.Add(MakeDiffRun(parts[i], piece.Type));
                if (i < parts.Length - 1) { blocks.Add(para); para = NewPara(fontName, fontSize); }
            }
        }
        // The last paragraph is always added, so the result is never empty. Empty input yields one
        // blank paragraph.
        blocks.Add(para);
        return blocks;
    }

    /// <summary>
    /// Each paragraph gets its own FontFamily, so every block carries the caller's font and size.
    /// </summary>
    private static Paragraph NewPara(string fontName, double fontSize) => new Paragraph
    {
        Margin = new Thickness(0, 0, 0, 2),
        FontFamily = new System.Windows.Media.FontFamily(fontName),
        FontSize = fontSize,
    };

    // Builds a run styled by its change type.
    public static Run MakeDiffRun(string text, ChangeType type)
    {
        var r = new Run(text ?? string.Empty);
        // Unchanged and any other change type get a plain run with no background.
        switch (type)
        {
            case ChangeType.Inserted:
                r.Background = new SolidColorBrush(Color.FromRgb(205, 240, 205));
                break;
            case ChangeType.Deleted:
                r.Background = new SolidColorBrush(Color.FromRgb(250, 212, 212));
                r.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                break;
            case ChangeType.Modified:
                r.Background = new SolidColorBrush(Color.FromRgb(255, 239, 196));
                break;
        }
        return r;
    }
}
