using System;

namespace BRIVIREN.PowerPoint.Rich;

/// <summary>
/// Representation of an ECMA supported numbering scheme.
/// Uses a bitmask to combine decorations and character (let/num) sequences.
/// </summary>
[Flags]
public enum AutoNumberStyle
{
    /// <summary>
    /// No auto-number style is in effect.
    /// </summary>
    None = 0,

    /// <summary>
    /// Numbers are arranged with a parenthesis on the left.
    /// </summary>
    LeftParen = 1,

    /// <summary>
    /// Numbers are arranged with a parenthesis on the right.
    /// </summary>
    RightParen = 2,

    /// <summary>
    /// Numbers have a period after the number.
    /// </summary>
    Period = 4,

    /// <summary>
    /// Characters are uppercase.
    /// </summary>
    Upper = 8,

    /// <summary>
    /// Alphabetic characters are used.
    /// </summary>
    Alpha = 16,

    /// <summary>
    /// Arabic numerals are used.
    /// </summary>
    Arabic = 32,

    /// <summary>
    /// Roman numerals are used.
    /// </summary>
    Roman = 64,

    /// <summary>
    /// This is a shorthand for both parentheses.
    /// </summary>
    BothParen = LeftParen | RightParen
}
