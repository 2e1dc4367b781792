/*
 * Deletes every custom property named "_MarkAsFinal" from the entry's XML and saves the entry only
 * when at least one such property was removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// customProperties.xml entry file for OpenXML specification.
    /// The fixed path is docProps/custom.xml.
    /// </summary>
    class CustomXml
    {
        readonly DocumentEntry _entry;

        public CustomXml(DocumentEntry entry)
        {
            _entry = entry;
        }

        public void RemoveMarkAsFinal()
        {
            // The name comparison is exact and case-sensitive. ToList collects the matches before
            // any are removed from the tree.
            var markAsFinalXml = _entry.XDocument.Root.JumpDownMany(XName.Get("property", "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties"))
                                            .Where(p => p.AttributeValue("name") == "_MarkAsFinal")
                                            .ToList();

            // Returning early skips SaveXml when nothing changed.
            if (!markAsFinalXml.Any()) return;

            markAsFinalXml.Remove();
            _entry.SaveXml();
        }
    }
}
