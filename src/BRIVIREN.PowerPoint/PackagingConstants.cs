using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// Small helpers for reading package XML and classifying parts.
    /// </summary>
    internal static class PackagingConstants
    {
        /// <summary>
        /// Missing or unparsable values give default(T).
        /// </summary>
        public static T AttributeValue<T>(this XElement? element, XName name) where T : struct, IParsable<T>
        {
            var strVal = element?.Attribute(name)?.Value;
            // Parses with the invariant culture, so "1.5" reads the same whatever the thread
            // culture is. A null string fails TryParse and so gives default.
            return T.TryParse(strVal, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : default;
        }

        /// <summary>
        /// Parts that are shared between merged decks when their content is identical.
        /// </summary>
        public static bool IsContentFingerprinted(this DocumentEntryType type)
        {
            // Every other entry type returns false.
            return type is DocumentEntryType.Media or DocumentEntryType.Fonts or DocumentEntryType.CustomXml or DocumentEntryType.SlideMaster;
        }
    }
}
