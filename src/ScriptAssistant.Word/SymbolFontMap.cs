namespace ScriptAssistant.Word;

/* SymbolFontMap.cs
 *
 * This file contains the Unicode-Symbol font lookup table and methods to
 * convert between Symbol font codepoints and their standard unicode equivalents.
 */

using System;
using System.Collections.Generic;
using System.Linq;

/* Symbol font map functions
 */
public static class SymbolFontMap
{
    /* Convert a unicode codepoint to it's Symbol font equivalent. If
     * no equivalent in the Symbol font is available, just pass through the
     * unicode character.
     */
    public static char UnicodeToSymbol(char c) =>
        UnicodeToSymbolTable.TryGetValue(c, out char w) ? w : c;

    /* Convert a Symbol font codepoint to its unicode equivalent. If no unicode
     * equivalent is available, just pass through the Symbol font codepoint.
     */
    public static char SymbolToUnicode(char w) =>
        SymbolToUnicodeTable.TryGetValue(w, out char c) ? c : w;

    // ----------------------------------------------------------------
    // TABLE START
    // ----------------------------------------------------------------

// Source: https://en.wikipedia.org/wiki/Symbol_(typeface)
// Downloaded HTML and selected first two columns, then saved as utf-8.
// Python was used to construct the C# Symbol font lookup table.
private static readonly Dictionary<char, char> SymbolToUnicodeTable = new Dictionary<char, char>
{
    { '\uF021', '!' },
    { '\uF022', '∀' },
    { '\uF023', '#' },
    { '\uF024', '∃' },
    { '\uF025', '%' },
    { '\uF026', '&' },
    { '\uF027', '∍' },
    { '\uF028', '(' },
    { '\uF029', ')' },
    { '\uF02A', '∗' },
    { '\uF02B', '+' },
    { '\uF02C', ',' },
    { '\uF02D', '−' },
    { '\uF02E', '.' },
    { '\uF02F', '/' },
    { '\uF030', '0' },
    { '\uF031', '1' },
    { '\uF032', '2' },
    { '\uF033', '3' },
    { '\uF034', '4' },
    { '\uF035', '5' },
    { '\uF036', '6' },
    { '\uF037', '7' },
    { '\uF038', '8' },
    { '\uF039', '9' },
    { '\uF03A', ':' },
    { '\uF03B', ';' },
    { '\uF03C', '<' },
    { '\uF03D', '=' },
    { '\uF03E', '>' },
    { '\uF03F', '?' },
    { '\uF040', '≅' },
    { '\uF041', 'Α' },
    { '\uF042', 'Β' },
    { '\uF043', 'Χ' },
    { '\uF044', 'Δ' },
    { '\uF045', 'Ε' },
    { '\uF046', 'Φ' },
    { '\uF047', 'Γ' },
    { '\uF048', 'Η' },
    { '\uF049', 'Ι' },
    { '\uF04A', 'ϑ' },
    { '\uF04B', 'Κ' },
    { '\uF04C', 'Λ' },
    { '\uF04D', 'Μ' },
    { '\uF04E', 'Ν' },
    { '\uF04F', 'Ο' },
    { '\uF050', 'Π' },
    { '\uF051', 'Θ' },
    { '\uF052', 'Ρ' },
    { '\uF053', 'Σ' },
    { '\uF054', 'Τ' },
    { '\uF055', 'Υ' },
    { '\uF056', 'ς' },
    { '\uF057', 'Ω' },
    { '\uF058', 'Ξ' },
    { '\uF059', 'Ψ' },
    { '\uF05A', 'Ζ' },
    { '\uF05B', '[' },
    { '\uF05C', '∴' },
    { '\uF05D', ']' },
    { '\uF05E', '⊥' },
    { '\uF05F', '_' },
    { '\uF060', '‾' },
    { '\uF061', 'α' },
    { '\uF062', 'β' },
    { '\uF063', 'χ' },
    { '\uF064', 'δ' },
    { '\uF065', 'ε' },
    { '\uF066', 'φ' },
    { '\uF067', 'γ' },
    { '\uF068', 'η' },
    { '\uF069', 'ι' },
    { '\uF06A', 'ϕ' },
    { '\uF06B', 'κ' },
    { '\uF06C', 'λ' },
    { '\uF06D', 'μ' },
    { '\uF06E', 'ν' },
    { '\uF06F', 'ο' },
    { '\uF070', 'π' },
    { '\uF071', 'θ' },
    { '\uF072', 'ρ' },
    { '\uF073', 'σ' },
    { '\uF074', 'τ' },
    { '\uF075', 'υ' },
    { '\uF076', 'ϖ' },
    { '\uF077', 'ω' },
    { '\uF078', 'ξ' },
    { '\uF079', 'ψ' },
    { '\uF07A', 'ζ' },
    { '\uF07B', '{' },
    { '\uF07C', '|' },
    { '\uF07D', '}' },
    { '\uF07E', '∼' },
    { '\uF0A1', 'ϒ' },
    { '\uF0A2', '′' },
    { '\uF0A3', '≤' },
    { '\uF0A4', '⁄' },
    { '\uF0A5', '∞' },
    { '\uF0A6', 'ƒ' },
    { '\uF0A7', '♣' },
    { '\uF0A8', '♦' },
    { '\uF0A9', '♥' },
    { '\uF0AA', '♠' },
    { '\uF0AB', '↔' },
    { '\uF0AC', '←' },
    { '\uF0AD', '↑' },
    { '\uF0AE', '→' },
    { '\uF0AF', '↓' },
    { '\uF0B0', '°' },
    { '\uF0B1', '±' },
    { '\uF0B2', '″' },
    { '\uF0B3', '≥' },
    { '\uF0B4', '×' },
    { '\uF0B5', '∝' },
    { '\uF0B6', '∂' },
    { '\uF0B7', '•' },
    { '\uF0B8', '÷' },
    { '\uF0B9', '≠' },
    { '\uF0BA', '≡' },
    { '\uF0BB', '≈' },
    { '\uF0BC', '…' },
    { '\uF0BD', '⏐' },
    { '\uF0BE', '⎯' },
    { '\uF0BF', '↵' },
    { '\uF0C0', 'ℵ' },
    { '\uF0C1', 'ℑ' },
    { '\uF0C2', 'ℜ' },
    { '\uF0C3', '℘' },
    { '\uF0C4', '⊗' },
    { '\uF0C5', '⊕' },
    { '\uF0C6', '∅' },
    { '\uF0C7', '∩' },
    { '\uF0C8', '∪' },
    { '\uF0C9', '⊃' },
    { '\uF0CA', '⊇' },
    { '\uF0CB', '⊄' },
    { '\uF0CC', '⊂' },
    { '\uF0CD', '⊆' },
    { '\uF0CE', '∈' },
    { '\uF0CF', '∉' },
    { '\uF0D0', '∠' },
    { '\uF0D1', '∇' },
    { '\uF0D2', '®' },
    { '\uF0D3', '©' },
    { '\uF0D4', '™' },
    { '\uF0D5', '∏' },
    { '\uF0D6', '√' },
    { '\uF0D7', '⋅' },
    { '\uF0D8', '¬' },
    { '\uF0D9', '∧' },
    { '\uF0DA', '∨' },
    { '\uF0DB', '⇔' },
    { '\uF0DC', '⇐' },
    { '\uF0DD', '⇑' },
    { '\uF0DE', '⇒' },
    { '\uF0DF', '⇓' },
    { '\uF0E0', '◊' },
    { '\uF0E1', '〈' },
    { '\uF0E2', '®' },
    { '\uF0E3', '©' },
    { '\uF0E4', '™' },
    { '\uF0E5', '∑' },
    { '\uF0E6', '⎛' },
    { '\uF0E7', '⎜' },
    { '\uF0E8', '⎝' },
    { '\uF0E9', '⎡' },
    { '\uF0EA', '⎢' },
    { '\uF0EB', '⎣' },
    { '\uF0EC', '⎧' },
    { '\uF0ED', '⎨' },
    { '\uF0EE', '⎩' },
    { '\uF0EF', '⎪' },
    { '\uF0F0', '€' },
    { '\uF0F1', '〉' },
    { '\uF0F2', '∫' },
    { '\uF0F3', '⌠' },
    { '\uF0F4', '⎮' },
    { '\uF0F5', '⌡' },
    { '\uF0F6', '⎞' },
    { '\uF0F7', '⎟' },
    { '\uF0F8', '⎠' },
    { '\uF0F9', '⎤' },
    { '\uF0FA', '⎥' },
    { '\uF0FB', '⎦' },
    { '\uF0FC', '⎫' },
    { '\uF0FD', '⎬' },
    { '\uF0FE', '⎭' }
};
// Invert the above dict, but handle duplicate values by only including first occurrence.
private static readonly Dictionary<char, char> UnicodeToSymbolTable = SymbolToUnicodeTable.Values.Distinct().ToDictionary(
    v => v,
    v => SymbolToUnicodeTable.First(kv => kv.Value == v).Key
);
    // ----------------------------------------------------------------
    // TABLE END
    // ----------------------------------------------------------------
}
