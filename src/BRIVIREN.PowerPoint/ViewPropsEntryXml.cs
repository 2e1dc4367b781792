/*
 * Wraps the view properties part. Its slide entries under the outline view list are exposed to the
 * base class as relationship-referencing elements, and the root's lastView attribute can be
 * dropped, which does nothing if either is absent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    class ViewPropsEntryXml : EntryXml
    {
        public ViewPropsEntryXml(DocumentEntry entry, DocumentEntry relsEntry) : base(entry, relsEntry) { }
        protected override IEnumerable<XElement> RelRefElements()
        {
            return Doc.Root.JumpDownMany("p:outlineViewPr", "p:sldLst", "p:sld");
        }

        public void RemoveLastViewMode()
        {
            Doc.Root?.Attribute("lastView")?.Remove();
        }
    }
}
