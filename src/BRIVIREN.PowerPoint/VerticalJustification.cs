namespace BRIVIREN.PowerPoint;

/// <summary>
/// Specifies a vertical justification 
/// </summary>
public enum VerticalJustification
{
    /// <summary>
    /// The content is top-justified
    /// </summary>
    Top,

    /// <summary>
    /// The content is bottom-justified.
    /// </summary>
    Bottom,

    /// <summary>
    /// The content is centered.
    /// </summary>
    Center
}
