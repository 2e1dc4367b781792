namespace BRIVIREN.PowerPoint;

/// <summary>
/// Distinguishes the relevant relationship types within a PowerPoint document.
/// </summary>
enum RelType
{
    /// <summary>
    /// The target of the relationship is a slide.
    /// </summary>
    Slide,

    /// <summary>
    /// The target of the relationship is a slide master.
    /// </summary>
    SlideMaster,

    /// <summary>
    /// The target of the relationship is a slide layout.
    /// </summary>
    SlideLayout,

    /// <summary>
    /// The target of the relationship is a notes slide.
    /// </summary>
    NotesSlide,

    /// <summary>
    /// The target of the relationship is a slide tags.
    /// </summary>
    Tags,

    /// <summary>
    /// The target of the relationship is a notes master.
    /// </summary>
    NotesMaster,

    /// <summary>
    /// The target of the relationship is a handout master.
    /// </summary>
    HandoutMaster,

    /// <summary>
    /// The target of the relationship is a hyperlink.
    /// </summary>
    Hyperlink,

    /// <summary>
    /// The target of the relationship is a custom XML.
    /// </summary>
    CustomXml,

    /// <summary>
    /// The target of the relationship is a web extension.
    /// </summary>
    WebExtension,

    /// <summary>
    /// The target of the relationship is an item properties.
    /// </summary>
    ItemProps,

    /// <summary>
    /// The target of the relationship is an image.
    /// </summary>
    Image,

    /// <summary>
    /// The target of the relationship is a comment2018 document.
    /// </summary>
    Comments2018,

    /// <summary>
    /// The target of the relationship is of an unrecognised type.
    /// </summary>
    Other
}
