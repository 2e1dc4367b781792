/*
 * Replays Word paragraphs into an IRichTextBuilder. For each paragraph, ParseStyle turns its
 * numbering format, level, level text and start value into ParagraphProperties, which open the
 * paragraph. Each run that is not a tracked deletion then becomes a BeginStyle, WriteText and
 * EndStyle sequence, and EndParagraph closes the paragraph. The paragraphs are enumerated afresh
 * on every Write call.
 */
namespace ScriptAssistant.Word;

using BRIVIREN.PowerPoint.Rich;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.XWPF.UserModel;
using ScriptAssistant.Documents;
using System;
using System.Collections.Generic;
using System.Linq;


public class WordRichText : IRichText
{
    private readonly IEnumerable<XWPFParagraph> _paragraphs;

    /* Given source paragraphs, prepare this object
     * for proper reading of rich text and subsequent
     * writing to PowerPoint.
     */
    public WordRichText(IEnumerable<XWPFParagraph> paragraphs)
    {
        _paragraphs = paragraphs;
    }

    static ParagraphProperties ParseStyle(XWPFParagraph para)
    {

        var fmt = para.GetNumFmt();
        var ilvl = para.GetNumIlvl();
        var levelText = para.NumLevelText;
        var numStart = para.GetNumStartOverride();
        // Without an override, the start is the list level's own, where WordRichTextBuilder
        // writes it. That start is 1 when none was given, so 1 there reads as no start.
        if (numStart == null && fmt != null)
        {
            var numbering = para.Document.GetNumbering();
            // Follows the paragraph's num id to its abstract numbering and takes the start value
            // of the level whose ilvl matches; a missing level or start yields null.
            var levelStart = numbering.GetAbstractNum(numbering.GetAbstractNumID(para.GetNumID())).GetAbstractNum().lvl.FirstOrDefault(l => l.ilvl == ilvl)?.start?.val;
            numStart = levelStart == "1" ? null : levelStart;
        }

        int? bulletStart = null;
        char? bulletChar = null;

        // A bullet glyph is taken only from a one-character level text. Symbol-font private-use
        // codes such as U+F0B7 map back to '•', and other characters pass through.
        if ((fmt == "bullet") && (levelText.Length == 1))
            bulletChar = SymbolFontMap.SymbolToUnicode(levelText[0]);

        // A missing or non-numeric start leaves the start unset, and the writer then falls back
        // to 1.
        if (!string.IsNullOrEmpty(numStart) && int.TryParse(numStart, out int start))
            bulletStart = start;


        var autoNumberStyle = AutoNumberStyle.None;
        // Any format outside these five, including "bullet" and null, leaves the style None, so
        // the punctuation flags below are not added.
        switch (fmt)
        {
            case "decimal":
                autoNumberStyle = AutoNumberStyle.Arabic;
                break;
            case "lowerRoman":
                autoNumberStyle = AutoNumberStyle.Roman;
                break;
            case "lowerLetter":
                autoNumberStyle = AutoNumberStyle.Alpha;
                break;
            case "upperRoman":
                autoNumberStyle = AutoNumberStyle.Roman | AutoNumberStyle.Upper;
                break;
            case "upperLetter":
                autoNumberStyle = AutoNumberStyle.Alpha | AutoNumberStyle.Upper;
                break;
        }
        // Punctuation flags are read from the level text: "(%1)" gives LeftParen and RightParen,
        // and "%1." gives Period.
        if (levelText != null && autoNumberStyle != AutoNumberStyle.None)
        {
            if (levelText.EndsWith(")")) autoNumberStyle |= AutoNumberStyle.RightParen;
            if (levelText.StartsWith("(")) autoNumberStyle |= AutoNumberStyle.LeftParen;
            if (levelText.Contains(".")) autoNumberStyle |= AutoNumberStyle.Period;
        }

        // Level falls back to 0 when ilvl is missing or not numeric.
        return new ParagraphProperties()
        {
            BulletChar = bulletChar,
            BulletNumberStart = bulletStart,
            Level = int.TryParse(ilvl, out int level) ? level : 0,
            BulletNumberStyle = autoNumberStyle
        };
    }
    public void Write(IRichTextBuilder builder)
    {
        foreach (var para in _paragraphs)
        {
            var paraProps = ParseStyle(para);
            builder.BeginParagraph(paraProps);

            foreach (var run in para.Runs)
            {
                // Skip tracked deletions — POI exposes them via the same Runs iterator
                // as live content.
                if (run.GetCTR().GetDelTextList().Count > 0)
                    continue;

                var style = new RichTextStyle
                {
                    Bold = run.IsBold,
                    Italic = run.IsItalic,
                    Strikethrough = run.IsStrikeThrough,
                    Underline = run.Underline != UnderlinePatterns.None
                };

                // Any other alignment, such as baseline, leaves SubSuperScript null.
                style.SubSuperScript = run.Subscript switch
                {
                    VerticalAlign.SUPERSCRIPT => SubSuperScript.SuperScript,
                    VerticalAlign.SUBSCRIPT => SubSuperScript.SubScript,
                    _ => null
                };

                // Every kept run, even one with empty text, produces its own triple, so the run
                // boundaries are passed to the builder unchanged.
                builder.BeginStyle(style);
                builder.WriteText(run.Text);
                builder.EndStyle(style);
            }

            builder.EndParagraph();
        }
    }
}
