using BRIVIREN.PowerPoint.Rich;

namespace ScriptAssistant.Documents;

// Simple plain-text IRichText used when writing a script back.
public class PlainRichText(params string[] paragraphs) : IRichText
{
    private readonly string[] _paragraphs = paragraphs ?? [];

    // Plain text split into paragraphs at blank lines; single line breaks become spaces.
    public static PlainRichText FromText(string text)
    {
        // Null, empty or whitespace-only text gives one empty paragraph, never zero paragraphs.
        if (string.IsNullOrWhiteSpace(text)) return new PlainRichText([""]);
        string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n")
            .Split(["\n\n"], StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++)
            lines[i] = lines[i].Replace("\n", " ").Trim();
        return new PlainRichText(lines);
    }

    // Plain rich text straight from an editing surface: one paragraph per line, every line
    // trimmed, trailing blank lines dropped and inner blank lines written as the blank-line
    // sentinel so hand-written line breaks survive.
    public static PlainRichText FromEditedNotes(string text)
    {
        // Unlike FromText, whitespace-only input is kept line by line; only null short-circuits
        // here.
        if (text is null) return new PlainRichText([""]);
        List<string> lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').ToList();
        while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
        if (lines.Count == 0) return new PlainRichText([""]);
        // Blank inner lines become the sentinel so they read back as blank lines rather than being
        // collapsed.
        return new PlainRichText(lines.Select(l => l.Trim().Length == 0 ? BlankLinePreservingRichText.BlankLineText : l.Trim()).ToArray());
    }

    public void Write(IRichTextBuilder builder)
    {
        foreach (string line in _paragraphs)
        {
            // Every paragraph is written at default properties, so list levels and bullets are not
            // kept.
            builder.BeginParagraph(new ParagraphProperties());
            RichTextStyle style = new();
            builder.BeginStyle(style);
            builder.WriteText(line ?? "");
            builder.EndStyle(style);
            builder.EndParagraph();
        }
    }
}
