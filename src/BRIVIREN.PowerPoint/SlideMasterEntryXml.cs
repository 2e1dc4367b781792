/*
 * Wraps a slide master part, which must come with a relationships part, and treats each
 * p:sldLayoutId in p:sldLayoutIdLst as a relationship reference. ReferenceSlideLayout links a
 * layout to the master, adding both the relationship and the matching list entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    class SlideMasterEntryXml : EntryXml
    {
        public SlideMasterEntryXml(DocumentEntry entry, DocumentEntry relsEntry)
            : base(entry, relsEntry)
        {
            if (relsEntry == null)
            {
                throw new System.Exception("Slide master must have rels");
            }
        }

        IEnumerable<XElement> SlideLayoutIdList => from n in Doc.LocalElements("sldMaster") from l in n.LocalElements("sldLayoutIdLst") select l;

        protected override IEnumerable<XElement> RelRefElements()
        {
            return from n in SlideLayoutIdList from l in n.LocalElements("sldLayoutId") select l;
        }

        public void ReferenceSlideLayout(CIString slideLayoutContentPath, uint id)
        {
            // A layout already linked by path is skipped, so repeated calls add nothing. Otherwise
            // the entry goes into the first existing list, or into a newly created one.
            if (AssociatedRels.Rels.Any(r => r.Type == RelType.SlideLayout && r.TargetContentPath == slideLayoutContentPath))
            {
                return;
            }

            var rel = AssociatedRels.AddRel(slideLayoutContentPath, RelType.SlideLayout, false);
            (SlideLayoutIdList.FirstOrDefault() ?? Doc.Root.CreateDown("p:sldLayoutIdLst"))
                .Add(new XElement(
                    XNames.ResolveOoXName("p:sldLayoutId"),
                    new XAttribute("id", id.ToString()),
                    new XAttribute(XNames.ResolveOoXName("r:id"), rel.Id)));
            InvalidateRelRefs();
            Save();
        }
    }
}
