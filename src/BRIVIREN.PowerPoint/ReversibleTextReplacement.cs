/*
 * Records one text-run replacement and packs a list of them into a single tag string and back.
 * Fields are joined by '|' and records by '%'. The texts are Base64 of their UTF-8 bytes, and
 * because neither separator occurs in Base64, any text round-trips. Parsing skips malformed
 * records instead of failing the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BRIVIREN.PowerPoint
{
    public class ReversibleTextReplacement
    {
        public ReversibleTextReplacement(int shapeId, int textRunIndex, string oldText, string newText)
        {
            ShapeId = shapeId;
            TextRunIndex = textRunIndex;
            OldText = oldText;
            NewText = newText;
        }

        public int ShapeId { get; }
        public int TextRunIndex { get; }
        public string OldText { get; }
        public string NewText { get; }

        /// <summary>
        /// For example, shape 5, run 0, "Hi" to "Yo" gives "5|0|SGk=|WW8=". An empty text gives an
        /// empty field, which parses back to "".
        /// </summary>
        private string ToTagValue()
        {
            return ShapeId + "|" +
                   TextRunIndex + "|" +
                   Convert.ToBase64String(Encoding.UTF8.GetBytes(OldText)) + "|" +
                   Convert.ToBase64String(Encoding.UTF8.GetBytes(NewText));
        }

        /// <summary>
        /// Rejects an empty value, a count other than four fields, non-integer ids, and bad Base64.
        /// The FormatException from the last case is caught here.
        /// </summary>
        private static bool TryParseSingle(string tagValue, out ReversibleTextReplacement rep)
        {
            rep = null;
            if (string.IsNullOrEmpty(tagValue))
                return false;
            var parts = tagValue.Split('|');
            if (parts.Length != 4)
                return false;
            if (!int.TryParse(parts[0], out var shapeId) ||
                !int.TryParse(parts[1], out var textRunIndex))
                return false;
            string oldText;
            string newText;
            try
            {
                oldText = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                newText = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
            }
            catch
            {
                return false;
            }

            rep = new ReversibleTextReplacement(shapeId, textRunIndex, oldText, newText);
            return true;
        }

        private static ReversibleTextReplacement TryParseSingle(string tagValue)
        {
            if (!TryParseSingle(tagValue, out ReversibleTextReplacement result))
                return null;
            return result;
        }


        /// <summary>
        /// Records keep their input order. An empty sequence gives "", which TryParse turns back
        /// into an empty list.
        /// </summary>
        public static string MakeTagValue(IEnumerable<ReversibleTextReplacement> replacements)
        {
            return string.Join("%", replacements.Select(r => r.ToTagValue()));
        }

        public static List<ReversibleTextReplacement> TryParse(string tagValue)
        {
            if (string.IsNullOrEmpty(tagValue))
                return new List<ReversibleTextReplacement>();
            // A bad record is dropped and the rest are kept in order, so the result can be shorter
            // than the number of '%'-separated parts.
            return tagValue.Split('%').Select(s => TryParseSingle(s)).Where(r => r != null).ToList();
        }
    }
}
