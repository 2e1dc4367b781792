using System.Collections.Generic;

namespace BRIVIREN.PowerPoint.Rich;

/// <summary>
/// Turns paragraph calls into nested bullet lists. The stack holds one level for each list still
/// open, the deepest on top.
/// </summary>
public class RichTextAdapter : IRichTextBuilder
{
    public RichTextAdapter(IRichTextOutput output) => _output = output;

    #region LevelContext class

    /// <summary>
    /// State for one open list level: the next number to show and whether a bullet line is still
    /// open.
    /// </summary>
    private class LevelContext
    {
        /// <summary>
        /// The number the next bullet at this level gets; it goes up once per paragraph that has
        /// text.
        /// </summary>
        public int CurrentNumber;
        public ParagraphProperties Style;
        public bool BulletBegun;
    }

    #endregion

    private readonly IRichTextOutput _output;

    private void EndLevel()
    {
        // Callers check Count first, since Pop throws on an empty stack. An open bullet ends
        // before its list so the output stays nested.
        var level = _levels.Pop();
        if (level.BulletBegun) _output.EndBullet(level.Style);
        _output.EndBulletList(level.Style);
    }

    public void BeginParagraph(ParagraphProperties paraProps)
    {
        // Deeper levels, and same-level lists with a different bullet style, are closed before
        // this paragraph starts.
        bool ShouldEndLevel(LevelContext level) => level.Style.Level > paraProps.Level || (level.Style.Level == paraProps.Level && !level.Style.SameBulletStyle(paraProps));

        while (_levels.Count > 0 && ShouldEndLevel(_levels.Peek())) EndLevel();

        // Any level left on top is at or below this paragraph's level and has a matching bullet
        // style.
        if (_levels.Count > 0)
        {
            var peek = _levels.Peek();
            if (peek.Style.Level == paraProps.Level)
            {
                // A paragraph continuing the current list keeps its numbering, so numbers run on
                // across paragraphs.
                if (peek.Style.BulletNumberStyle == paraProps.BulletNumberStyle) return; // This is the same level, perhaps the style changed, but we don't really care about style yet.
                EndLevel(); // We're on the same level, but the style switched:
            }
        }

        // Numbering starts at startAt when given, otherwise at 1.
        _levels.Push(new LevelContext {Style = paraProps, CurrentNumber = paraProps.BulletNumberStart ?? 1});
        // Each new level opens its own list, nested inside any list still on the stack.
        _output.BeginBulletList(paraProps);
    }

    public void EndParagraph()
    {
        // Assumes BeginParagraph has pushed a level; a paragraph with no text never began a
        // bullet, so nothing is ended.
        var level = _levels.Peek();
        if (!level.BulletBegun) return;
        _output.EndBullet(level.Style);
        level.BulletBegun = false;
    }

    /// <summary>
    /// Styles are held back until text arrives so that empty styled runs produce no output.
    /// </summary>
    private void CheckStyle()
    {
        if (_waitingStyle == null) return;
        _output.BeginStyle(_waitingStyle);
        _waitingStyle = null;
    }

    public void BeginStyle(RichTextStyle style)
    {
        // A style begun with no text before a nested one is begun now, after the paragraph's
        // bullet, and ended by its own EndStyle, so the calls stay balanced.
        if (_waitingStyle != null)
        {
            // This also begins the paragraph's bullet if no text came yet, so the waiting style
            // opens after it.
            WriteText("");
        }

        _waitingStyle = style;
    }

    public void EndStyle(RichTextStyle style)
    {
        // A style that never got text is begun here, so its EndStyle still has a matching
        // BeginStyle.
        CheckStyle();
        _output.EndStyle(style);
    }

    private readonly Stack<LevelContext> _levels = new();
    private RichTextStyle? _waitingStyle;

    public void WriteText(string text)
    {
        // Needs an open level; text before any BeginParagraph makes Peek throw.
        var level = _levels.Peek();
        if (!level.BulletBegun)
        {
            // The bullet is only emitted on the first text of a paragraph, and only then is the
            // level's number used and advanced.
            _output.BeginBullet(level.Style, level.CurrentNumber++);
            level.BulletBegun = true;
        }

        CheckStyle();
        _output.WriteText(text);
    }

    public string? ToMarkup()
    {
        while (_levels.Count > 0) EndLevel();
        // Every list is closed first, so the markup always has balanced bullet and list ends.
        return _output.ToMarkup();
    }
}
