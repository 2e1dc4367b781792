using System;
using System.Collections.Generic;
using System.Text;
using BRIVIREN.PowerPoint.Rich;

namespace ScriptAssistant.Documents
{
    public sealed class SlideEstimate
    {
        /// <summary>Time to speak this slide's words.</summary>
        public TimeSpan EstimatedTime { get; init; }

        /// <summary>Planned time from the start of the deck to the end of this slide.</summary>
        public TimeSpan Cumulative { get; init; }
    }

    public sealed class RehearsalEstimate
    {
        public IReadOnlyList<SlideEstimate> Slides { get; init; } = Array.Empty<SlideEstimate>();
        public TimeSpan Total { get; init; }
    }

    /// <summary>
    /// Planned speaking time per slide at a words-per-minute rate. Words are counted as the
    /// teleprompter counts spoken words: notes in [..] (to the end of their line) are not spoken.
    /// </summary>
    public static class RehearsalEstimator
    {
        public const int MinWpm = 60;
        public const int MaxWpm = 300;

        /// <summary>
        /// For example, 0 becomes 60 and 500 becomes 300, which also keeps the division in Estimate
        /// away from zero.
        /// </summary>
        public static int ClampWpm(int wpm) => Math.Max(MinWpm, Math.Min(MaxWpm, wpm));

        public static RehearsalEstimate Estimate(PresentationScript script, int wpm)
        {
            wpm = ClampWpm(wpm);
            var slides = new List<SlideEstimate>();
            TimeSpan total = TimeSpan.Zero;
            foreach (SlideScript slide in script.SlideScripts)
            {
                // Whole seconds per slide, so the per-slide figures add up to the shown total.
                var time = TimeSpan.FromSeconds(Math.Round(CountSpokenWords(slide.ScriptText) * 60.0 / wpm));
                // For example, 130 words at 150 wpm is 52 s. Math.Round rounds halves to even, so
                // 5 words at 120 wpm (2.5 s) gives 2 s.
                total += time;
                slides.Add(new SlideEstimate { EstimatedTime = time, Cumulative = total });
            }
            return new RehearsalEstimate { Slides = slides, Total = total };
        }

        /// <summary>m:ss, or h:mm:ss from an hour; the sign is dropped (callers say "ahead"/"over").</summary>
        public static string FormatTime(TimeSpan time)
        {
            time = time.Duration();
            // For example, 3725 s gives "1:02:05" and 65 s gives "1:05".
            return time.TotalHours >= 1
                ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
                : $"{time.Minutes}:{time.Seconds:00}";
        }

        /// <summary>
        /// Null text counts as zero words.
        /// </summary>
        internal static int CountSpokenWords(IRichText? text)
        {
            if (text == null) return 0;
            var collector = new TextCollector();
            text.Write(collector);
            int count = 0;
            // Note depth restarts on every line, so an unclosed '[' hides only the rest of its own
            // line, as in RichWordRunBuilder.
            foreach (string line in collector.ToString().Replace("\r", "").Split('\n'))
            {
                int noteDepth = 0;
                foreach (string word in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Any '[' in a word makes it a note. "go [pause] now" counts 2 words, and
                    // "fact[1]" counts none.
                    bool isNote = noteDepth > 0 || word.IndexOf('[') >= 0;
                    foreach (char c in word)
                    {
                        if (c == '[') noteDepth++;
                        else if (c == ']' && noteDepth > 0) noteDepth--;
                    }
                    if (!isNote) count++;
                }
            }
            return count;
        }

        private sealed class TextCollector : IRichTextBuilder
        {
            private readonly StringBuilder _text = new StringBuilder();
            public void BeginParagraph(ParagraphProperties paraProps) { }
            /// <summary>
            /// Each paragraph ends in '\n', so paragraphs become separate lines for the note rule.
            /// </summary>
            public void EndParagraph() => _text.Append('\n');
            public void BeginStyle(RichTextStyle style) { }
            public void EndStyle(RichTextStyle style) { }
            public void WriteText(string text) => _text.Append(text);
            public override string ToString() => _text.ToString();
        }
    }
}
