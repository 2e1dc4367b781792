/*
 * Copies one document entry into a destination document during a merge, or defers work on an entry
 * already at the mapped path. When the destination already has that path, nothing is copied and a
 * callback that adjusts the existing entry is returned. Otherwise a copy is made, passed to
 * AdjustXml, added, and null is returned. Create picks the subclass by entry type.
 */
using System;

namespace BRIVIREN.PowerPoint.Compilation;

internal class CoexistentEntry : IMergeEntry
{
    private readonly DocumentEntry _entry;

    protected DocumentEntry Entry => _entry;

    protected CoexistentEntry(DocumentEntry entry) => _entry = entry;

    public Action? MergeInto(IMergeStager tracker)
    {
        // Are we using the destination instead of copying?
        var destContentPath = tracker.GetDestinationContentPath(_entry.ContentPath);
        var existing = tracker.Destination.Doc.FindEntry(destContentPath);
        // The adjustment is handed back rather than run, so the caller chooses when it happens; a
        // null return tells it the copy is already complete.
        if (existing != null)
            return () => AdjustExisting(existing, tracker);

        var copy = _entry.Copy(destContentPath);
        // Subclasses rewrite the copy before it joins the destination document, so it is never
        // present there unadjusted.
        AdjustXml(copy, tracker);
        tracker.Destination.Doc.AddEntry(copy);
        return null;
    }

    protected virtual void AdjustXml(DocumentEntry copy, IMergeStager tracker)
    { }

    protected virtual void AdjustExisting(DocumentEntry existing, IMergeStager tracker)
    { }

    public static CoexistentEntry Create(DocumentEntry entry)
    {
        switch (entry.EntryType)
        {
            case DocumentEntryType.SlideMaster:
                return new CoexistentSlideMasterEntry(entry);

            case DocumentEntryType.Rels:
                return new CoexistentRelsEntry(entry);
        }

        return new CoexistentEntry(entry);
    }
}
