using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BRIVIREN.PowerPoint.Rich;

namespace ScriptAssistant.Documents
{
    /// <summary>
    /// An <see cref="IRichTextBuilder"/> that lays the rich text out into a <see cref="TextBlock"/> word by
    /// word, splitting on whitespace, while recording each emitted word's <see cref="Run"/> (and original
    /// text) into caller-owned lists, in script order, so the caller's highlight/reveal index maps 1:1 onto
    /// the script's word sequence.
    ///
    /// <para>Words inside a citation (<c>[..]</c>) — i.e. inside any <c>[</c> seen since the enclosing line
    /// started — are added to the TextBlock in italics but NOT to <c>wordRuns</c>/<c>wordTexts</c>.</para>
    ///
    /// <para>Lines are joined by <see cref="LineBreak"/> — one per line end since the last word, or just 1
    /// when blank lines collapse (the user setting).</para>
    /// </summary>
    public sealed class RichWordRunBuilder : IRichTextBuilder
    {
        private readonly TextBlock _body;
        private readonly List<Run> _wordRuns;
        private readonly List<string> _wordTexts;
        private readonly double _defaultFontSize;
        private readonly bool _collapseBlankLines;

        private readonly StringBuilder _buf = new StringBuilder();
        /// <summary>
        /// Text outside any style uses a default style, so ApplyStyle sets nothing for it.
        /// </summary>
        private RichTextStyle _bufStyle = new RichTextStyle();

        private bool _contentEmitted;   // any visible word emitted yet on the TextBlock
        private int _pendingBreaks;     // line breaks owed before the next word
        private bool _pendingSpace;     // a space owed before the next word
        private int _noteDepth;         // open `[` spans carrying the current line

        private const double SubSuperScriptSizeMultiplier = 0.65;

        /// <summary>
        /// Both lists are only appended to, never cleared here; their indexes stay in step, one
        /// entry per spoken word.
        /// </summary>
        public RichWordRunBuilder(TextBlock body, List<Run> wordRuns, List<string> wordTexts,
                                  double defaultFontSize, bool collapseBlankLines)
        {
            _body = body ?? throw new ArgumentNullException(nameof(body));
            _wordRuns = wordRuns ?? throw new ArgumentNullException(nameof(wordRuns));
            _wordTexts = wordTexts ?? throw new ArgumentNullException(nameof(wordTexts));
            _defaultFontSize = defaultFontSize;
            _collapseBlankLines = collapseBlankLines;
        }

        /// <summary>
        /// Only the pending space is cleared here. Pending breaks come from EndParagraph, so
        /// consecutive paragraphs stack breaks.
        /// </summary>
        public void BeginParagraph(ParagraphProperties style) { _pendingSpace = false; }

        public void BeginStyle(RichTextStyle style)
        {
            // Buffered text is flushed under the style it was written in before the new style
            // takes over.
            Flush();
            _bufStyle = style ?? new RichTextStyle();
        }

        /// <summary>
        /// Text only reaches the TextBlock at the next BeginStyle, EndStyle or EndParagraph.
        /// </summary>
        public void WriteText(string text) => _buf.Append(text);

        public void EndStyle(RichTextStyle style)
        {
            Flush();
            _bufStyle = new RichTextStyle();
        }

        public void EndParagraph()
        {
            Flush();
            // Flushing first keeps buffered words on the line they were written on, before the
            // break is owed.
            LineEnd();
        }

        private void Flush()
        {
            if (_buf.Length == 0) return;
            // Carriage returns are dropped first, so "\r\n" and a lone "\n" each count as a single
            // line end.
            var text = _buf.ToString().Replace("\r", "");
            _buf.Clear();

            int start = 0;
            // A trailing sentinel pass at i == text.Length emits the last segment. Only a real
            // '\n' calls LineEnd, so a buffer ending in '\n' owes one break and a buffer with no
            // '\n' owes none.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '\n')
                {
                    EmitSegment(text.Substring(start, i - start), _bufStyle);   // hard break → line end
                    if (i < text.Length) LineEnd();
                    start = i + 1;
                }
            }
        }

        private void EmitSegment(string seg, RichTextStyle style)
        {
            if (seg.Length == 0) return;

            // Edge whitespace is checked before Split removes it. It decides whether a space joins
            // this segment to its neighbours.
            bool leadWs = char.IsWhiteSpace(seg[0]);
            bool trailWs = char.IsWhiteSpace(seg[seg.Length - 1]);
            var words = seg.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            // The space is kept pending rather than written, so whitespace spread across style
            // boundaries still yields at most one " " run between words.
            if (words.Length == 0) { _pendingSpace = true; return; } // a whitespace-only segment is just a space

            if (leadWs) _pendingSpace = true;
            for (int i = 0; i < words.Length; i++)
            {
                EmitWord(words[i], style);
                // Every word but the last owes a space to the next. The last owes one only when
                // the segment ended in whitespace, so "foo" and "bar" in two adjacent styles stay
                // joined as "foobar".
                _pendingSpace = (i < words.Length - 1) || trailWs;
            }
        }

        private void LineEnd()
        {
            // Breaks before the first visible word are never counted, so leading blank paragraphs
            // add no empty lines at the top.
            if (_contentEmitted) _pendingBreaks++;
            _pendingSpace = false;
            // Citation depth resets at every line end, so an unclosed '[' italicises only the rest
            // of its own line.
            _noteDepth = 0;
        }

        private void EmitWord(string word, RichTextStyle style)
        {
            // Pending breaks win over a pending space, so a word starting a new line never gets a
            // leading " " run.
            if (_pendingBreaks > 0 && _contentEmitted)
            {
                // With collapsing on, any run of blank lines becomes a single LineBreak. For
                // example, three owed breaks give 1 instead of 3.
                int n = _collapseBlankLines ? 1 : _pendingBreaks;
                for (int k = 0; k < n; k++) _body.Inlines.Add(new LineBreak());
            }
            else if (_pendingSpace && _contentEmitted)
            {
                _body.Inlines.Add(new Run(" "));
            }
            // Both are cleared even for the first visible word, so breaks or a space owed before
            // any content are dropped.
            _pendingBreaks = 0;
            _pendingSpace = false;

            // The note flag is taken before this word's brackets are counted, so a word that both
            // opens and closes "[x]" is still a note, while the word after a closing ']' is not.
            bool isNote = _noteDepth > 0 || word.IndexOf('[') >= 0;
            foreach (char c in word)
            {
                if (c == '[') _noteDepth++;
                else if (c == ']' && _noteDepth > 0) _noteDepth--;
            }

            var run = new Run(word);
            ApplyStyle(run, style);
            _body.Inlines.Add(run);
            // Note words skip the word lists, so highlight indices count only spoken words. Italic
            // is set after ApplyStyle so it wins over the run's own style.
            if (isNote) run.FontStyle = FontStyles.Italic;
            else
            {
                _wordRuns.Add(run);
                _wordTexts.Add(word);
            }
            // Note words count as content too, so a line holding only a citation still owes a
            // break to the next line.
            _contentEmitted = true;
        }

        private void ApplyStyle(Run run, RichTextStyle s)
        {
            if (s == null) return;
            if (s.Bold) run.FontWeight = FontWeights.Bold;
            if (s.Italic) run.FontStyle = FontStyles.Italic;
            // A new collection replaces the run's decorations, so underline and strikethrough can
            // both apply.
            if (s.Underline || s.Strikethrough)
            {
                var decorations = new TextDecorationCollection();
                if (s.Underline) foreach (var d in TextDecorations.Underline) decorations.Add(d);
                if (s.Strikethrough) foreach (var d in TextDecorations.Strikethrough) decorations.Add(d);
                run.TextDecorations = decorations;
            }
            if (s.SubSuperScript == SubSuperScript.SubScript)
            {
                run.BaselineAlignment = BaselineAlignment.Subscript;
                // Sub- and superscript size comes from the default font size, not the surrounding
                // run's. For example, 20 × 0.65 = 13.
                run.FontSize = _defaultFontSize * SubSuperScriptSizeMultiplier;
            }
            else if (s.SubSuperScript == SubSuperScript.SuperScript)
            {
                run.BaselineAlignment = BaselineAlignment.Superscript;
                run.FontSize = _defaultFontSize * SubSuperScriptSizeMultiplier;
            }
        }
    }
}
