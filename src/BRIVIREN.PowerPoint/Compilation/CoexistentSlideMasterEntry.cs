/*
 * Remaps slide layout ids when a slide master is merged. AdjustXml rewrites each sldLayoutId id in
 * the copied master through the stager's high-id mapping and rejects a zero id. AdjustExisting
 * makes a master already in the destination reference each source layout by its destination path
 * and its remapped id. Both methods use GetDestinationHighId, so the ids agree across the two
 * paths.
 */
using System.Linq;
using System.Xml.Linq;
using static BRIVIREN.PowerPoint.PackagingConstants;

namespace BRIVIREN.PowerPoint.Compilation;

class CoexistentSlideMasterEntry: CoexistentEntry
{
    public CoexistentSlideMasterEntry(DocumentEntry entry)
        : base(entry)
    {}

    protected override void AdjustXml(DocumentEntry copy, IMergeStager tracker)
    {
        var ids = copy.XDocument.Root
            .JumpDown("p:sldLayoutIdLst")
            .JumpDownMany("p:sldLayoutId");

        var changed = false;
        foreach (var id in ids)
        {
            var layoutId = id.AttributeValue<uint>("id");
            // A zero id counts as missing and stops the merge before any id is remapped.
            if (layoutId == 0)
            {
                throw new InvalidDocumentException("Missing valid id on sldLayoutId in " + copy.ContentPath);
            }

            var newLayoutId = tracker.GetDestinationHighId(layoutId);
            if (layoutId != newLayoutId)
            {
                id.SetAttributeValue("id", newLayoutId);
                changed = true;
            }
        }

        // The copy's XML is saved only when at least one id was rewritten.
        if (changed)
        {
            copy.SaveXml();
        }
    }

    protected override void AdjustExisting(DocumentEntry existing, IMergeStager tracker)
    {
        // Reference the slide layouts from the master

        var masterData = tracker.Source.MasterXml(Entry.ContentPath);
        var existingData = tracker.Destination.MasterXml(existing.ContentPath);

        foreach (var rel in masterData.RelRefs.Where(rr => rr.Rel.Type == RelType.SlideLayout))
        {
            var modifiedLayoutPath = tracker.GetDestinationContentPath(rel.Rel.TargetContentPath);
            // The rel's local id goes through the same high-id mapping AdjustXml applies.
            var layoutId = tracker.GetDestinationHighId(rel.LocalId);
            existingData.ReferenceSlideLayout(modifiedLayoutPath, layoutId);
        }
    }
}
