namespace ScriptAssistant.Documents;

// The scripts of one deck's slides, in slide order, with where they came from and went to.
public class PresentationScript
{
    /// <summary>
    /// The list is stored as given, not copied, so later changes by the caller show here.
    /// </summary>
    public PresentationScript(List<SlideScript> slideScripts, double? aspectRatio)
    {
        SlideScripts = slideScripts;
        AspectRatio = aspectRatio;
    }

    public List<SlideScript> SlideScripts { get; }

    // Slide width over height; null when unknown (a script read from Word).
    public double? AspectRatio { get; }

    // Set when a slide's script changed since it was read or last saved.
    public bool IsDirty { get; set; }

    public string? PptxFilePath { get; set; }
    /// <summary>
    /// Path.GetFileName returns null for a null path, so the name stays null until the path is set.
    /// </summary>
    public string? PptxFileName => Path.GetFileName(PptxFilePath);

    public string? ExportedDocxFilePath { get; set; }
    public string? ExportedDocxFileName => Path.GetFileName(ExportedDocxFilePath);
    /// <summary>
    /// DateTime.MinValue until set.
    /// </summary>
    public DateTime ExportedTimestamp { get; set; }

    /// <summary>
    /// The slide script with the given friendly id, matched case-insensitively as WriteScript
    /// matches slides; null when there is none.
    /// </summary>
    public SlideScript? FindMatching(string friendlyId) =>
        SlideScripts.FirstOrDefault(ss => string.Equals(ss.FriendlyId, friendlyId, StringComparison.OrdinalIgnoreCase));
}
