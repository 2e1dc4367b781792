/*
 * Reads the document's core properties from the root element of the entry's XML and exposes the
 * author, revision and date fields as read-only values. Each property looks up its element again
 * on every access. Dates pass through ParseDateTime, so a missing element and text that does not
 * parse both give null.
 */
using System;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// ECMA-376 Part 2 4.2.1.2
    /// CoreXml entry file for OpenXML specification.
    /// </summary>
    class CoreXml
    {
        public readonly DocumentEntry Entry;
        private readonly XElement _coreProperties;

        public CoreXml( DocumentEntry entry )
        {
            Entry = entry;
            _coreProperties = Entry.XDocument.Root;
        }

        /// <summary>
        /// RoundtripKind keeps the kind that the text states, so a value ending in Z parses as UTC
        /// rather than being converted to local time.
        /// </summary>
        static DateTime? ParseDateTime(string value)
        {
            if (value == null)
            {
                return null;
            }
            else if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var result))
            {
                return result;
            }
            return null;
        }

        public string Creator => _coreProperties.JumpDown("dc:creator")?.Value;
        public string LastModifiedBy => _coreProperties.JumpDown("cp:lastModifiedBy" )?.Value;
        public string Revision => _coreProperties.JumpDown( "cp:revision" )?.Value;
        public DateTime? LastPrinted => ParseDateTime(_coreProperties.JumpDown( "cp:lastPrinted" )?.Value);
        public DateTime? Created => ParseDateTime(_coreProperties.JumpDown("dcterms:created")?.Value);
        public DateTime? Modified => ParseDateTime(_coreProperties.JumpDown("dcterms:modified")?.Value);
    }
}
