using System;
using System.Threading;
using System.Threading.Tasks;
using BRIVIREN.PowerPoint.Rich;
using ScriptAssistant.Documents;
using ScriptAssistant.Documents.Ai;

namespace ScriptAssistant.Ai
{
    /// <summary>
    /// "Write script for this slide": sends one slide's title, content and current notes to an AI
    /// client and puts the script it returns in place of the slide's notes.
    /// </summary>
    internal static class AiSlideScriptWriter
    {
        /// <summary>The tone and length the user chose as defaults in Options.</summary>
        public static ScriptOptions OptionsFromSettings() => new ScriptOptions
        {
            Tone = (ScriptTone)Properties.Settings.Default.Ai_DefaultTone,
            Length = (ScriptLength)Properties.Settings.Default.Ai_DefaultLength
        };

        /// <summary>
        /// Generates a script for the slide at <paramref name="index"/> and makes it that slide's
        /// notes; the script is marked dirty. Errors from the client propagate and leave the notes as
        /// they were.
        /// </summary>
        public static async Task WriteForSlideAsync(PresentationScript script, int index, IAiScriptClient client,
            ScriptOptions opts, CancellationToken ct = default)
        {
            SlideScript slide = script.SlideScripts[index];
            var notes = new RichTextAdapter(new PlainTextOutput());
            slide.ScriptText.Write(notes);
            var content = new SlideContent { Title = slide.Title, BodyText = slide.BodyText, ExistingNotes = notes.ToMarkup()?.Trim() };

            string text = await client.GenerateAsync(content, opts, ct);
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("The AI returned no script for this slide.");

            script.SlideScripts[index] = new SlideScript(slide.SlideNumber, slide.Thumbnail, PlainRichText.FromText(text), slide.SectionName)
            {
                FriendlyId = slide.FriendlyId,
                Title = slide.Title,
                BodyText = slide.BodyText
            };
            script.IsDirty = true;
        }
    }
}
