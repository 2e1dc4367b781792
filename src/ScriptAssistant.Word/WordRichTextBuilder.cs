using System;
using System.Collections.Generic;
using System.Linq;
using BRIVIREN.PowerPoint.Rich;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.XWPF.UserModel;
using ScriptAssistant.Documents;
using Wordprocessing = NPOI.OpenXmlFormats.Wordprocessing;

namespace ScriptAssistant.Word;

/* Compare two paragraph properties, and hash for such. This is used for mapping ParagraphProperies
 * to universally compatible num ids in a .docx file.
 */
internal class ParagraphPropertiesEqualityComparer : IEqualityComparer<ParagraphProperties>
{
    /// <summary>
    /// Null equals only null. Two non-null values match when all four fields used for numbering
    /// match.
    /// </summary>
    public bool Equals(ParagraphProperties x, ParagraphProperties y)
    {
        if (x == null || y == null)
            return x == y;

        return x.Level == y.Level
            && x.BulletNumberStyle == y.BulletNumberStyle
            && x.BulletChar == y.BulletChar
            && x.BulletNumberStart == y.BulletNumberStart;
    }

    /// <summary>
    /// Hashes the same four fields that Equals compares, so equal properties always share a hash.
    /// Unlike Equals, this throws on a null argument.
    /// </summary>
    public int GetHashCode(ParagraphProperties obj) =>
        (obj.Level, obj.BulletNumberStyle, obj.BulletChar, obj.BulletNumberStart).GetHashCode();
}

/* A builder for abstractNum entries, by collecting ParagraphProperies for
 * each level that this abstract num specifies, if we detect any difference
 * between the level properties, we consider this incompatible to build for, and we
 * report that it's incompatible.
 */
internal class AbstractNumberingBuilder
{
    private static readonly IEqualityComparer<ParagraphProperties> Eq = new ParagraphPropertiesEqualityComparer();
    public AbstractNumberingBuilder(string pendingId)
    {
        Id = pendingId;
    }
    public string Id { get; }

    /// <summary>
    /// Returns false only when this level is already taken by different properties. Levels are
    /// padded with nulls, so adding level 2 first gives [null, null, props].
    /// </summary>
    public bool Add(ParagraphProperties props)
    {
        // A negative Level adds no padding and then fails on the index.
        int ilvl = props.Level;
        // Extend
        while (_levels.Count <= ilvl)
            _levels.Add(null);

        // An occupied level is never replaced; the first properties seen for a level stay fixed
        // for this abstract num.
        if (_levels[ilvl] is not null)
            return Eq.Equals(_levels[ilvl], props);

        _levels[ilvl] = props;

        return true;
    }

    private static ST_NumberFormat NumFmt(ParagraphProperties style)
    {
        // Arabic is tested before Alpha and Roman, so a value carrying its flags always
        // maps to decimal.
        if ((style.BulletNumberStyle & AutoNumberStyle.Arabic) == AutoNumberStyle.Arabic)
            return ST_NumberFormat.@decimal; // 1., 2., 3.
        if ((style.BulletNumberStyle & AutoNumberStyle.Alpha) == AutoNumberStyle.Alpha)
        {
            if ((style.BulletNumberStyle & AutoNumberStyle.Upper) == AutoNumberStyle.Upper)
                return ST_NumberFormat.upperLetter; // A., B., C.
            return ST_NumberFormat.lowerLetter; // a., b., c.
        }
        if ((style.BulletNumberStyle & AutoNumberStyle.Roman) == AutoNumberStyle.Roman)
        {
            if ((style.BulletNumberStyle & AutoNumberStyle.Upper) == AutoNumberStyle.Upper)
                return ST_NumberFormat.upperRoman; // I., II., III.
            return ST_NumberFormat.lowerRoman;
        }

        // Anything that matches no numbering flag, including a plain bullet, is written as a
        // bullet.
        return ST_NumberFormat.bullet;
    }
    // Decode PowerPoint's bullet/number format back into a Word lvlText template.
    // We store bullets as literal codepoints and numbering as split flags
    // (Period | LeftParen | RightParen), so reverse each independently.
    // Word substitutes the literal glyph and reproduces every other punctuation shape.
    private static string LevelText(ParagraphProperties style, int ilvl)
    {
        // A bullet character takes priority over any numbering flags. The level text is then the
        // single mapped glyph, with no %n placeholder.
        if (style.BulletChar.HasValue)
            return SymbolFontMap.UnicodeToSymbol(style.BulletChar.Value).ToString();

        // The placeholder number is 1-based, so level 0 with Period and RightParen gives "%1.)",
        // and LeftParen on level 1 gives "(%2".
        string s = "%" + (ilvl + 1);
        if ((style.BulletNumberStyle & AutoNumberStyle.Period) == AutoNumberStyle.Period)       s += ".";
        // Period is appended before the parentheses are added, so all three flags on level 0 give
        // "(%1.)".
        if ((style.BulletNumberStyle & AutoNumberStyle.LeftParen) == AutoNumberStyle.LeftParen) s = "(" + s;
        if ((style.BulletNumberStyle & AutoNumberStyle.RightParen) == AutoNumberStyle.RightParen) s += ")";
        return s;
    }

    // The font carries the fallback. Without it, Word substitutes the Unicode
    // codepoint with a lookalike because it has no cluster signal in the source
    // like PowerPoint's <a:buFont typeface="Wingdings">buChar.
    private static CT_Fonts Font(ParagraphProperties style)
    {
        var fonts = new CT_Fonts { hint = ST_Hint.@default };
        if (style.BulletChar.HasValue)
        {
            // Numbered levels get fonts with only the hint set. Only bullet levels set ascii and
            // hAnsi.
            var font = "Courier New";
            // A bullet that has a symbol-font codepoint gets the Symbol font. Any other bullet
            // keeps Courier New, including for complex scripts.
            if (SymbolFontMap.UnicodeToSymbol(style.BulletChar.Value) != style.BulletChar.Value)
                font = "Symbol";
            else
                fonts.cs = font;
            fonts.ascii = font;
            fonts.hAnsi = font;
        }
        return fonts;
    }

    public void SaveTo(XWPFNumbering numbering)
    {
        int abstractNumId;
        try
        {
            // Id must parse as an int, because nsid is built from its bytes.
            abstractNumId = int.Parse(Id);
        }
        catch (Exception ex)
        {
            throw new Exception($"abstractNumId must be a number.", ex);
        }
        // The name is a fresh 32-digit GUID on every save. nsid is the numeric id's four bytes in
        // machine byte order, so id 3 gives {3, 0, 0, 0} on a little-endian machine. Null levels
        // are skipped, so a builder that filled only level 2 writes a single lvl. Level n is
        // indented 720 × (n + 1) twips, so level 0 sits at 0.5" and level 2 at 1.5", with a 0.25"
        // hanging indent. A missing start value becomes 1.
        var abstractNum = new CT_AbstractNum
        {
            abstractNumId = Id,
            name = new CT_String { val = System.Guid.NewGuid().ToString("N")},
            nsid = new CT_LongHexNumber { val = System.BitConverter.GetBytes(abstractNumId) },
            multiLevelType = new Wordprocessing.CT_MultiLevelType
            {
                val = ST_MultiLevelType.hybridMultilevel
            },
            lvl = _levels
                .Where(s => s is not null)
                .Select
                (
                    style => new Wordprocessing.CT_Lvl
                    {
                        ilvl = style.Level.ToString(),
                        // Why Magic: rendering consistency, if we are hand-crafting anyway
                        //     then let's give a fake ID like what PowerPoint does, the
                        //     sentinel is [0,0,0,0]
                        tplc = new byte[] { 0, 0, 0, 0 },
                        start = new CT_DecimalNumber
                        {
                            val = (style.BulletNumberStart ?? 1).ToString(),
                        },
                        numFmt = new CT_NumFmt
                        {
                            val = NumFmt(style)
                        },
                        lvlText = new CT_LevelText
                        {
                            val = LevelText(style, style.Level)
                        },
                        lvlJc = new CT_Jc
                        {
                            val = ST_Jc.left
                        },
                        pPr = new CT_PPr()
                        {
                            ind = new CT_Ind {
                                left = (720 * (style.Level + 1)).ToString(),
                                hanging = 360,
                            }
                        },
                        rPr = new CT_RPr
                        {
                            rFonts = Font(style)
                        }
                    }
                )
                .ToList()
        };

        // Num entries already handed out refer to Id, so the numbering part must register the
        // abstract num under exactly that id.
        var id = numbering.AddAbstractNum(new XWPFAbstractNum(abstractNum, numbering));
        if (id != Id)
            throw new Exception("Ids did not match as expected");

    }
    private readonly List<ParagraphProperties> _levels = new List<ParagraphProperties>();
}

internal class NumberingManager : IDisposable
{
    public NumberingManager(XWPFNumbering numbering)
    {
        _numbering = numbering;
        // Starts at the first abstract num id not already present in the document, so ids never
        // collide with existing ones.
        _nextAbstractNumId = Enumerable.Range(0, int.MaxValue)
            .First(i => _numbering.GetAbstractNum(i.ToString()) == null);
    }

    /// <summary>
    /// The search is first-fit. A level-0 bullet followed by a level-0 decimal fails the first
    /// builder and opens a second. A later level-1 decimal then joins the first builder, because
    /// its level 1 is still empty.
    /// </summary>
    private string GetAbstractNumId(ParagraphProperties props)
    {
        // Add fills an empty level as a side effect. The first builder that accepts keeps the
        // properties, and builders that reject stay unchanged.
        var builder =  _abstractBuilders.FirstOrDefault(a => a.Add(props));
        if (builder is not null)
            return builder.Id;

        // A new abstract num is opened only when every existing one already holds different
        // properties at this level.
        var newBuilder = new AbstractNumberingBuilder((_nextAbstractNumId++).ToString());
        _abstractBuilders.Add(newBuilder);

        // A new builder has no levels, so this Add cannot meet an occupied level.
        if (!newBuilder.Add(props))
            throw new Exception("Unable to add abstract numbering level to empty abstract numbering -- should be impossible.");

        return newBuilder.Id;
    }
    public string GetNumId(ParagraphProperties props)
    {
        var id = GetAbstractNumId(props);
        // Consecutive list paragraphs that map to the same abstract num share one num id, so their
        // numbering continues. Any switch creates a new num, which restarts counting.
        if (_levels.Count > 0 && _levels.Peek().AbstractNumId == id)
            return _levels.Peek().NumId;

        // The stack never holds more than one entry, so it only remembers the previous list
        // paragraph.
        if (_levels.Count > 0) _levels.Pop();
        // The num points at an abstract num id that is written only when this manager is disposed.
        var numId = _numbering.AddNum(id);

        _levels.Push(new(abstractNumId: id, numId: numId, level: props.Level));
        return numId;
    }

    // Forgets the previous list paragraph, so the next list paragraph starts a new num.
    public void EndList() => _levels.Clear();

    /// <summary>
    /// Abstract nums are written only here. Call this after all paragraphs, because num ids added
    /// earlier point at abstract num ids that do not exist until now.
    /// </summary>
    public void Dispose()
    {
        // Abstract nums are saved in creation order. Clearing the list means a second Dispose
        // saves nothing again.
        foreach (var abstractNum in _abstractBuilders)
            abstractNum.SaveTo(_numbering);
        _abstractBuilders.Clear();
    }

    private class LevelContext
    {
        public LevelContext(string abstractNumId, string numId, int level)
        {
            AbstractNumId = abstractNumId;
            NumId = numId;
            Level = level;
        }

        public string AbstractNumId { get; }
        public string NumId { get; }
        public int Level { get; }
    }

    private readonly XWPFNumbering _numbering;
    private int _nextAbstractNumId;
    private readonly Stack<LevelContext> _levels = new Stack<LevelContext>();
    private readonly List<AbstractNumberingBuilder> _abstractBuilders = new List<AbstractNumberingBuilder>();
}

public class WordRichTextBuilder : IRichTextBuilder, IDisposable
{
    /* Use NPOI's API (not OOXML directly) to create a new Word Document
     */
    public WordRichTextBuilder(XWPFDocument document, FontProperties fontProperties = null)
    {
        // A null cell means paragraphs are created in the document body.
        _document = document;
        _tableCell = null;
        _fontProperties = fontProperties;
        // All numbering for this builder goes through one manager, which writes its definitions
        // when this builder is disposed.
        _numberingManager = new NumberingManager(_document.CreateNumbering());
    }

    public void BeginTableCell(XWPFTableCell tableCell)
    {
        _tableCell = tableCell;
        // Check assumption, this is a fresh cell -- if we do, remove it, so it doesn't duplicate upon adding a new
        //   paragraph.
        if (_tableCell.Paragraphs.Count > 1 || _tableCell.Paragraphs[0].Runs.Count > 0)
            throw new Exception("Table cell already has content.");

        // Remove the MS Word placeholder paragraph; setting it to hidden leaves an
        //   oddly large empty space followed by our new paragraph.
        if (_tableCell.Paragraphs.Count == 1)
            _tableCell.RemoveParagraph(0);
    }
    /// <summary>
    /// Without a preceding BeginTableCell this only resets a cell field that is already null.
    /// </summary>
    public void EndTableCell()
    {
        if (_tableCell != null)
        {
            // A cell left with no paragraph gets one empty paragraph, because a Word table cell
            // must contain one.
            if (_tableCell.Paragraphs.Count == 0)
            {
                // This must run while _tableCell is still set, so the empty paragraph lands in the
                // cell and not in the document body.
                BeginParagraph();
                EndParagraph();
            }
        }
        _tableCell = null;
    }

    public XWPFParagraph BeginParagraph()
    {
        // A list is consecutive paragraphs with a num id; any other paragraph before this one ends it.
        if (_lastPara?.GetNumID() == null)
            _numberingManager.EndList();
        if (_tableCell != null)
            _lastPara = _tableCell.AddParagraph();
        else
            _lastPara = _document.CreateParagraph();

        // Every new paragraph gets the "DefaultParagraph" style id, both in the body and in cells.
        _lastPara.Style = "DefaultParagraph";
        return _lastPara;
    }

    /// <summary>
    /// A paragraph without a bullet gets no num id, so the next BeginParagraph ends the current
    /// list.
    /// </summary>
    public void BeginParagraph(ParagraphProperties style)
    {
        BeginParagraph();
        if (style.HasBullet)
        {
            // Only bulleted or numbered paragraphs get a num id. Their level is passed as ilvl so
            // it lines up with the abstract num level.
            var numId = _numberingManager.GetNumId(style);
            _lastPara.SetNumID(numId, style.Level.ToString());
        }
    }

    public void EndParagraph()
    {
    }

    public void BeginStyle(RichTextStyle style)
    {
        // Each call starts a new run carrying only this style's flags. EndStyle creates nothing,
        // so text written after it still lands in this run.
        var runStyle = _lastPara.CreateRun();

        if (style.Bold)
            runStyle.IsBold = true;

        if (style.Italic)
            runStyle.IsItalic = true;

        if (style.Strikethrough)
            runStyle.IsStrikeThrough = true;

        // Vertical alignment is always set, and it resets to baseline when there is no sub- or
        // superscript.
        runStyle.Subscript = style.SubSuperScript == SubSuperScript.SubScript
            ? VerticalAlign.SUBSCRIPT
            : (style.SubSuperScript == SubSuperScript.SuperScript ? VerticalAlign.SUPERSCRIPT : VerticalAlign.BASELINE);

        if (style.Underline)
            runStyle.Underline = UnderlinePatterns.Single;
    }

    public void EndStyle(RichTextStyle style)
    {
    }

    public void WriteText(string text)
    {
        // Text goes into the run created by the latest BeginStyle, so BeginStyle must be called
        // before WriteText.
        var run = _lastPara.Runs[^1];

        if (string.IsNullOrEmpty(text))
        {
            // Null or empty text adds an empty text element and no break.
            run.AppendText(text ?? "");
            return;
        }

        // For example, "a\r\nb" splits into ["a", "b"] and gets one break, while "a\n\nb" gives
        // ["a", "", "b"] and two breaks.
        var lines = text
            .Replace("\r\n", "\n")   // PowerPoint + Windows used in LLM textarea
            .Replace('\r', '\n')     // classic Mac (CR alone)
            .Replace('\v', '\n')     // PowerPoint "<a:br/>" / Word SHIFT-ENTER export
            .Split('\n');

        // "\r\n" is replaced before a lone '\r', so a Windows line end counts as one break, not
        // two.
        for (int i = 0; i < lines.Length; i++)
        {
            // Why AddBreak: a raw '\n' inside DrawingTextBody crashes EvvaRex's splitter
            // (PowerPointTextTransformer — "At least one element expected in split"). Emit
            // <a:br> across the board so PowerPoint gets a soft line break it can reassemble.
            if (i > 0)
                run.AddBreak(BreakType.TEXTWRAPPING);

            // Why skip empty: blank input lines are valid breaks on their own (collapsed above).
            if (lines[i].Length > 0)
                run.AppendText(lines[i]);
        }
    }

    /// <summary>
    /// Dispose only after the last paragraph and before the document is saved, because this is
    /// where the numbering definitions that the paragraphs point at are written.
    /// </summary>
    public void Dispose()
    {
        _numberingManager.Dispose();
    }
    private readonly XWPFDocument _document;
    private readonly NumberingManager _numberingManager;
    private XWPFParagraph _lastPara;
    private FontProperties _fontProperties;

    private XWPFTableCell _tableCell;
}
