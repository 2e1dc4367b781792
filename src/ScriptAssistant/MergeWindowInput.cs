using System.Collections.Generic;
using System.Threading.Tasks;
using ScriptAssistant.Documents;
using ScriptAssistant.Word;

namespace ScriptAssistant
{
    /// <summary>A Word file read for the merge window: its script and the slides its tracked changes edit.</summary>
    internal sealed record WordImport(PresentationScript Script, HashSet<int> ChangedSlideNumbers,
        Dictionary<int, WordSlideChange> WordChanges);

    /// <summary>
    /// The main window's Word export and import, through <see cref="Factories.WordScriptContainerFactory"/>
    /// so the export carries the Word settings and the confined logo.
    /// </summary>
    internal static class WordTransfer
    {
        public static async Task ExportAsync(PresentationScript script, string docxPath)
        {
            // Each export gets its own container from the factory. The cast throws if the factory
            // hands back any other container type.
            using (var container = (WordScriptContainer)Factories.WordScriptContainerFactory.Create())
            {
                await container.WriteScript(script, docxPath);
                // Saving follows the awaited write, so the saved file holds the whole script. The
                // using block disposes the container even if either step throws.
                container.Save(docxPath);
            }
        }

        /// <summary>
        /// Reads the file's script and its tracked changes; a slide whose accepted text differs
        /// from its original counts as changed in Word.
        /// </summary>
        public static async Task<WordImport> ImportAsync(string docxPath)
        {
            using (var container = (WordScriptContainer)Factories.WordScriptContainerFactory.Open(docxPath))
            {
                PresentationScript script = await container.ReadScript();
                var changes = new Dictionary<int, WordSlideChange>();
                // Slides whose accepted text equals the original are dropped. If a slide number
                // repeats, the later change replaces the earlier one.
                foreach (WordSlideChange change in container.ReadSlideChanges())
                    if (change.AcceptedText != change.OriginalText)
                        changes[change.SlideNumber] = change;
                // The set is built from the same keys, so ChangedSlideNumbers and WordChanges
                // always name the same slides.
                return new WordImport(script, new HashSet<int>(changes.Keys), changes);
            }
        }
    }
}
