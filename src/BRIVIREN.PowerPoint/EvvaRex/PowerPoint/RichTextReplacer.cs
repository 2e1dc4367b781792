/*
 * Performs search and replace on a shape's text when that text is split across several run
 * elements, treating their concatenation as one string. A match may cross run boundaries: the
 * replacement goes into the first run touched, and the matched characters are deleted from the
 * later runs, so each run keeps its own element. The first time a run changes, its original value
 * is recorded, so GetReplacements can emit reversible records that ApplyReversals can undo. The
 * cached combined text is recomputed after each edit.
 */
using BRIVIREN.PowerPoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace EvvaRex.PowerPoint
{
    public class RichTextReplacer
    {

        public RichTextReplacer(int shapeId, List<XElement> runs)
        {
            ShapeId = shapeId;
            Runs = runs;
            _combinedText = CalculateText();
        }

        /// <summary>
        /// Only the first original value for each run is stored, so repeated edits still reverse
        /// back to the text from before any replacement.
        /// </summary>
        private void SetModified(int runIndex)
        {
            if (_originalRuns == null)
            {
                _originalRuns = new Dictionary<int, string>();
            }
            else if (_originalRuns.ContainsKey(runIndex))
            {
                return;
            }

            _originalRuns[runIndex] = Runs[runIndex].Value;
        }

        public int ShapeId { get;  }

        public List<XElement> Runs { get; } 

        private Dictionary<int, string> _originalRuns = null;

        private string _combinedText = null;

        public string CalculateText()
        {
            return String.Concat(Runs.Select(p => p.Value));
        }

        public List<BRIVIREN.PowerPoint.ReversibleTextReplacement> GetReplacements()
        {
            List<ReversibleTextReplacement> replacements = new List<ReversibleTextReplacement>();
            if (_originalRuns == null)
            {
                return replacements;
            }
            foreach (var original in _originalRuns)
            {
                string newText = Runs[original.Key].Value;
                replacements.Add(new ReversibleTextReplacement(ShapeId, original.Key, original.Value, newText));
            }
            return replacements;
        }

        public bool ApplyReversals(List<ReversibleTextReplacement> replacements, bool forceReverseEvenIfEdited = false)
        {
            bool didAnything = false;
            foreach (var reverse in replacements)
            {
                if (reverse.ShapeId != ShapeId)
                    continue;

                if (reverse.TextRunIndex < 0 || reverse.TextRunIndex >= Runs.Count)
                    continue;

                // Records whose text did not change are skipped. Unless forced, a run is restored
                // only while it still holds the replaced text, so later edits to that run are
                // kept.
                if (reverse.OldText == reverse.NewText) // Nothing to do
                    continue;

                var run = Runs[reverse.TextRunIndex];

                if (!forceReverseEvenIfEdited && run.Value != reverse.NewText)
                    continue;

                run.Value = reverse.OldText;
                didAnything = true;
            }
            _combinedText = CalculateText();
            return didAnything;
        }

        public void Replace(string oldText, string newText, StringComparison comparison = StringComparison.Ordinal)
        {
            Replace(new KeyValuePair<string, string>(oldText, newText), comparison);
        }

        public void Replace(KeyValuePair<string, string> replacement, StringComparison comparison)
        {
            if(string.IsNullOrEmpty(replacement.Key))
            {
                throw new ArgumentException("Cannot search and replace with empty search string", nameof(replacement));
            }

            var searchStart = 0;
            while (searchStart < _combinedText.Length)
            {
                var masterIndex = _combinedText.IndexOf(replacement.Key, searchStart, comparison);
                if (masterIndex < 0)
                {
                    break;
                }

                var replaceLenRemaining = replacement.Key.Length;

                var didInsert = false;
                var curIndex = 0;
                var runIndex = 0;
                foreach (var run in Runs)
                {
                    var elemText = run.Value;
                    var localIndex = masterIndex - curIndex;

                    // A run is touched only when the current match position falls inside it, so
                    // empty runs are never modified.
                    if (localIndex >= 0 && localIndex < elemText.Length)
                    {

                        var beforeText = elemText.Substring(0, localIndex);


                        // Example: searching "abcd" in runs "xab" and "cdy". The first run keeps
                        // "x" plus the replacement and consumes 2 characters. masterIndex then
                        // moves into the second run, which loses "cd" and keeps "y".
                        var replaceLocalLen = Math.Min(elemText.Length - localIndex, replaceLenRemaining);

                        var afterText = elemText.Substring(localIndex + replaceLocalLen);

                        var insertText = didInsert ? "" : replacement.Value;

                        SetModified(runIndex);

                        run.Value = beforeText + insertText +  afterText;

                        didInsert = true;
                        replaceLenRemaining -= replaceLocalLen;
                        masterIndex += replaceLocalLen;
                    }

                    curIndex += elemText.Length;
                    if(replaceLenRemaining< 0)
                    {
                        throw new Exception("Replacement removed excess text -- this should not happen and indicates a logic bug");
                    }
                    if(replaceLenRemaining == 0)
                    {
                        break;
                    }
                    ++runIndex;
                }

                _combinedText = CalculateText();
                // By now masterIndex has moved past the whole match. Subtracting the key length
                // and adding the replacement length restarts the search just after the inserted
                // text, so a replacement that contains the key is not matched again.
                searchStart = masterIndex - replacement.Key.Length + replacement.Value.Length;
            }
        }
    }
}
