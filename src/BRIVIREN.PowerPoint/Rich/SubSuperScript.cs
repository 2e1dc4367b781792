namespace BRIVIREN.PowerPoint.Rich;

/// <summary>
/// Specify subscript/superscript offset calculations.
/// </summary>
public enum SubSuperScript
{
    /// <summary>
    /// The text is subscript.
    /// </summary>
    SubScript,

    /// <summary>
    /// The text is superscript.
    /// </summary>
    SuperScript
}
