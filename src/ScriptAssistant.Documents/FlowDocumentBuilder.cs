/*
 * Turns a stream of paragraph, style and text calls into WPF blocks on a FlowDocument. Plain
 * paragraphs go straight into the document. Bulleted or indented paragraphs go into a chain of
 * NestableList objects, with _currentList marking the list that receives the next item.
 * BeginParagraph must come before BeginStyle or WriteText, because both add inlines to
 * _currentParagraph. BeginStyle or the first unstyled WriteText opens a Run, and later text is
 * appended to it. EndParagraph turns an empty list paragraph into a plain spacer paragraph.
 */
using System.Windows;
using System.Windows.Documents;
using BRIVIREN.PowerPoint.Rich;

namespace ScriptAssistant.Documents;

// A WPF List that remembers its nominal (PowerPoint) level and the level at which it is
// actually nested inside the document.
public class NestableList : List
{
    public int NominalLevel { get; }
    public int ActualLevel { get; }
    public DocumentListType ListType { get; }

    public NestableList(ParagraphProperties style, int actualLevel)
    {
        Margin = new Thickness(0);
        Padding = new Thickness(50, 0, 0, 0);
        NominalLevel = style.Level;
        ActualLevel = actualLevel;
        ListType = GetListType(style);

        // Number flags are checked in the order Arabic, Alpha, Roman. Bullet shapes follow the
        // actual nesting depth, not the PowerPoint level: depth 0 gives Disc, depth 1 gives
        // Circle, and depth 2 or more gives Box.
        if (style.BulletNumberStyle.HasFlag(AutoNumberStyle.Arabic))
            MarkerStyle = TextMarkerStyle.Decimal;
        else if (style.BulletNumberStyle.HasFlag(AutoNumberStyle.Alpha))
            MarkerStyle = style.BulletNumberStyle.HasFlag(AutoNumberStyle.Upper) ? TextMarkerStyle.UpperLatin : TextMarkerStyle.LowerLatin;
        else if (style.BulletNumberStyle.HasFlag(AutoNumberStyle.Roman))
            MarkerStyle = style.BulletNumberStyle.HasFlag(AutoNumberStyle.Upper) ? TextMarkerStyle.UpperRoman : TextMarkerStyle.LowerRoman;
        else if (style.HasBullet)
        {
            if (actualLevel == 0)
                MarkerStyle = TextMarkerStyle.Disc;
            else if (actualLevel == 1)
                MarkerStyle = TextMarkerStyle.Circle;
            else if (actualLevel >= 2)
                MarkerStyle = TextMarkerStyle.Box;
        }
        else
            MarkerStyle = TextMarkerStyle.None;
    }

    /// <summary>
    /// Any positive BulletNumberStyle makes the list Ordered, even when HasBullet is also set.
    /// </summary>
    public static DocumentListType GetListType(ParagraphProperties style) => style switch
    {
        { BulletNumberStyle: > 0 } => DocumentListType.Ordered,
        { HasBullet: true } => DocumentListType.Unordered,
        _ => DocumentListType.IndentedOnly
    };
}

// Builds a System.Windows.Documents.FlowDocument from an IRichTextBuilder stream, so the
// editor's rich-text pane can show and edit a notes script.
internal class FlowDocumentBuilder : IRichTextBuilder
{
    /// <summary>
    /// Sub- and superscript text is sized from the default font size, so a default of 20 gives 13.
    /// </summary>
    public const float SubSuperScriptSizeMultiplier = 0.65f;

    private readonly FlowDocument _document;
    private readonly int _defaultFontSize;
    private readonly bool _isKeepParagraphsTogether;

    private Paragraph? _currentParagraph;
    private NestableList? _currentList;
    private Run? _currentStyleRun;

    public FlowDocumentBuilder(FlowDocument document, int defaultFontSize, bool isKeepParagraphsTogether)
    {
        _document = document;
        _defaultFontSize = defaultFontSize;
        _isKeepParagraphsTogether = isKeepParagraphsTogether;
        _document.TextAlignment = TextAlignment.Left;
    }

    /// <summary>
    /// The zero margin removes paragraph spacing, so consecutive lines sit single-spaced.
    /// </summary>
    private Paragraph CreateSingleSpaceParagraph() => new()
    {
        Margin = new Thickness(0),
        KeepTogether = _isKeepParagraphsTogether
    };

    public void BeginParagraph(ParagraphProperties style)
    {
        // A run never carries over from the previous paragraph.
        _currentStyleRun = null;
        // A paragraph joins a list if it has a bullet, or if a list is open and the paragraph is
        // indented (level above 0) no shallower than that list. A level-0 paragraph without a
        // bullet therefore ends the list.
        if (style.HasBullet || (_currentList is not null && style.Level >= _currentList.NominalLevel && style.Level > 0))
        {
            if (_currentList is null)
            {
                _currentList = new NestableList(style, 0);
                _document.Blocks.Add(_currentList);
            }
            else if (style.Level > _currentList.NominalLevel && _currentList.ListItems.Count > 0)
            {
                // A deeper level nests under the last item, one actual level down. For example,
                // nominal levels 0 then 2 give a sublist at actual level 1, which gets Circle
                // markers. With no items yet, this branch is skipped.
                NestableList sublist = new(style, _currentList.ActualLevel + 1);
                _currentList.ListItems.Last().Blocks.Add(sublist);
                _currentList = sublist;
            }
            else if (_currentList.ActualLevel == 0 && style.Level == _currentList.NominalLevel)
            {
                // Switching between bulleted and numbered at the top level starts a new sibling
                // list, so marker types are never mixed.
                if (_currentList.ListType != NestableList.GetListType(style))
                {
                    _currentList = new NestableList(style, 0);
                    _document.Blocks.Add(_currentList);
                }
            }
            else
            {
                // Climbs out through ListItem parents until a list is no deeper than the
                // paragraph. For example, from nominal 2 a level-1 paragraph climbs to the level-1
                // list. If it reaches a top-level list that is still deeper, a new top-level list
                // is started. An equal level simply adds to the current list.
                while (style.Level < _currentList.NominalLevel)
                {
                    if (_currentList.Parent is ListItem listItem)
                    {
                        _currentList = (NestableList)listItem.Parent;
                        continue;
                    }
                    if (_currentList.Parent is FlowDocument)
                    {
                        _currentList = new NestableList(style, 0);
                        _document.Blocks.Add(_currentList);
                    }

                    break;
                }
            }

            _currentParagraph = CreateSingleSpaceParagraph();

            // Every list paragraph gets its own ListItem.
            _currentList?.ListItems.Add(new ListItem(_currentParagraph));
        }
        else
        {
            _currentParagraph = CreateSingleSpaceParagraph();
            _document.Blocks.Add(_currentParagraph);
            // Clearing the list means the next bulleted paragraph starts a fresh top-level list
            // instead of continuing the old one.
            _currentList = null;
        }
    }

    public void BeginStyle(RichTextStyle style)
    {
        _currentStyleRun = new();
        // Each style opens a separate Run, so styles never leak between spans.
        _currentParagraph!.Inlines.Add(_currentStyleRun);

        if (style.Bold) _currentStyleRun.FontWeight = FontWeights.Bold;
        if (style.Italic) _currentStyleRun.FontStyle = FontStyles.Italic;
        if (style.Strikethrough) _currentStyleRun.TextDecorations = TextDecorations.Strikethrough;
        if (style.SubSuperScript == SubSuperScript.SubScript)
        {
            _currentStyleRun.BaselineAlignment = BaselineAlignment.Subscript;
            _currentStyleRun.FontSize = _defaultFontSize * SubSuperScriptSizeMultiplier;
        }
        if (style.SubSuperScript == SubSuperScript.SuperScript)
        {
            _currentStyleRun.BaselineAlignment = BaselineAlignment.Superscript;
            _currentStyleRun.FontSize = _defaultFontSize * SubSuperScriptSizeMultiplier;
        }
        // Underline is applied after strikethrough and joins it, so a run with both keeps both.
        if (style.Underline) _currentStyleRun.TextDecorations = style.Strikethrough
            ? new TextDecorationCollection(TextDecorations.Strikethrough.Concat(TextDecorations.Underline))
            : TextDecorations.Underline;
    }

    public void WriteText(string text)
    {
        // Text without a surrounding BeginStyle starts an unstyled run, and later text is appended
        // to it until EndStyle or the next paragraph.
        if (_currentStyleRun is not null)
            _currentStyleRun.Text += text;
        else
        {
            _currentStyleRun = new(text);
            _currentParagraph!.Inlines.Add(_currentStyleRun);
        }
    }

    /// <summary>
    /// The style argument is ignored. Closing the run makes the next text start a new unstyled run.
    /// </summary>
    public void EndStyle(RichTextStyle style)
        => _currentStyleRun = null;

    public void EndParagraph()
    {
        // Only empty paragraphs inside a list are reworked. An empty paragraph outside a list
        // stays as a blank line.
        if (_currentParagraph!.Inlines.Count == 0 && _currentList is not null)
        {
            ListItem lastListItem = _currentList.ListItems.Last();
            // The item is removed only if this paragraph is its sole block, so an item that
            // already holds a sublist is kept.
            if (lastListItem.Blocks.Count == 1 && ReferenceEquals(lastListItem.Blocks.FirstBlock, _currentParagraph))
                _currentList.ListItems.Remove(lastListItem);

            // The blank line is added as a spacer paragraph: inside the previous item if one is
            // left, otherwise before the emptied list in its parent item or in the document.
            if (_currentList.ListItems.Count > 0)
            {
                lastListItem = _currentList.ListItems.Last();
                lastListItem.Blocks.Add(CreateSingleSpaceParagraph());
            }
            else if (_currentList.Parent is ListItem currentListItem)
                currentListItem.Blocks.InsertBefore(_currentList, CreateSingleSpaceParagraph());
            else if (_currentList.Parent is FlowDocument)
                _document.Blocks.InsertBefore(_currentList, CreateSingleSpaceParagraph());
        }
    }
}
