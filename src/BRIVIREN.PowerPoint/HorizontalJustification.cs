namespace BRIVIREN.PowerPoint;

/// <summary>
/// Specifies a horizontal justification 
/// </summary>
public enum HorizontalJustification
{
    /// <summary>
    /// The content is justified at the left.
    /// </summary>
    Left,

    /// <summary>
    /// The content is justified at the right.
    /// </summary>
    Right,

    /// <summary>
    /// The content is horizontally centered.
    /// </summary>
    Center
}
