using BRIVIREN.PowerPoint;

namespace ScriptAssistant.Documents;

public class PowerPointScriptContainerFactory : IScriptContainerFactory
{
    /// <summary>
    /// A deck with no slides, made from the embedded blank slide; Merge fills it (WriteScript only
    /// writes notes to slides the deck already has).
    /// </summary>
    public IScriptContainer Create()
    {
        PowerPointPresentation presentation = ScriptGeneration.BlankSlide();
        presentation.RemoveAllSlides();
        // The path is left null. Thumbnail rendering copies from this path, so here only Merge,
        // WriteScript and Save avoid it.
        return new PowerPointScriptContainer(presentation, null!);
    }

    /// <summary>
    /// The deck is read into memory, so the file stays free to be saved over.
    /// </summary>
    public IScriptContainer Open(string path) =>
        new PowerPointScriptContainer(new PowerPointPresentation(File.ReadAllBytes(path)), path);
}
