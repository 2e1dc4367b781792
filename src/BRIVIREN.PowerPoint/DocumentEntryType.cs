namespace BRIVIREN.PowerPoint;

/// <summary>
/// Categorizes the various types of entries in a <see cref="PowerPointPresentation"/>
/// </summary>
public enum DocumentEntryType
{
    /// <summary>
    /// The entry is a slide.
    /// </summary>
    Slide,

    /// <summary>
    /// The entry is a slide master.
    /// </summary>
    SlideMaster,

    /// <summary>
    /// The entry is a slide layout.
    /// </summary>
    SlideLayout,

    /// <summary>
    /// The entry is a rels entry.
    /// </summary>
    Rels,

    /// <summary>
    /// The entry is media.
    /// </summary>
    Media,

    /// <summary>
    /// The entry is a font.
    /// </summary>
    Fonts,

    /// <summary>
    /// The entry is a custom XML file.
    /// </summary>
    CustomXml,

    /// <summary>
    /// The entry is from an unrecognised content-type.
    /// </summary>
    Other
}
