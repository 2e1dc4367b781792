using BRIVIREN.PowerPoint.Rich;

namespace ScriptAssistant.Documents;

// Wraps rich text so that every paragraph without text is written with a lone
// non-breaking-space paragraph, which marks a blank line.
public sealed class BlankLinePreservingRichText : IRichText
{
    /// <summary>
    /// The sentinel is a single U+00A0 character, so a paragraph holding it has inline text while
    /// still reading as blank.
    /// </summary>
    internal static readonly string BlankLineText = char.ConvertFromUtf32(0xA0); // non-breaking space

    /// <summary>
    /// A null inner is returned unchanged instead of wrapped, so callers get null back rather than
    /// a wrapper that would fail on Write.
    /// </summary>
    public static IRichText Wrap(IRichText inner) => inner is null ? inner : new BlankLinePreservingRichText(inner);

    private readonly IRichText _inner;

    private BlankLinePreservingRichText(IRichText inner) => _inner = inner;

    public void Write(IRichTextBuilder builder)
        => _inner.Write(new EmptyParagraphFillingBuilder(builder));

    // Wraps the real builder and pads any paragraph the inner rich text left without inline
    // text with the sentinel.
    private sealed class EmptyParagraphFillingBuilder(IRichTextBuilder builder) : IRichTextBuilder
    {
        /// <summary>
        /// Reset at each BeginParagraph; only a non-empty WriteText sets it, so a paragraph written
        /// with just empty strings still counts as blank.
        /// </summary>
        private bool _paragraphHasText;

        public void BeginParagraph(ParagraphProperties style)
        {
            _paragraphHasText = false;
            builder.BeginParagraph(style);
        }

        public void WriteText(string text)
        {
            if (!string.IsNullOrEmpty(text))
                _paragraphHasText = true;
            builder.WriteText(text);
        }

        public void EndParagraph()
        {
            if (!_paragraphHasText)
            {
                // The sentinel goes in its own default-style run, so a blank line never carries
                // bold, italic or other styling from surrounding text.
                RichTextStyle style = new();
                builder.BeginStyle(style);
                builder.WriteText(BlankLineText);
                builder.EndStyle(style);
            }
            builder.EndParagraph();
        }

        public void BeginStyle(RichTextStyle style) => builder.BeginStyle(style);
        public void EndStyle(RichTextStyle style) => builder.EndStyle(style);
    }
}
