/*
 * Exposes the main presentation part of a PowerPoint package and lets callers edit it. The edits
 * cover the slide, master, notes-master, handout-master and custom-data reference lists, the
 * section list, slide size and embedded-font markers. MergeInto copies one package's presentation
 * into another in three steps: relationship-backed references, then sections rebuilt from the
 * resulting slide-id map, then leftover custom XML relationships. Child lists are looked up lazily
 * and cached in private fields, and a lookup that finds nothing is retried on the next access.
 * Every mutator that touches relationships calls Save and then InvalidateRelRefs, so RelRefs is
 * recomputed from the new XML. Repair and Salvage put the root's children back into schema order
 * and can strip embedded-font data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BRIVIREN.PowerPoint.Compilation;

namespace BRIVIREN.PowerPoint;

internal class PresentationEntryXml : EntryXml, IMergeEntry, IRepairable
{
    private XElement? _sldIdLst;
    private XElement? _sldMasterIdLst;
    private XElement? _notesMasterIdLst;
    private XElement? _handoutMasterIdLst;
    private XElement? _custDataLst;
    private XElement? _sizeElement;
    private SlideSize? _size;

    /// <summary>
    /// The extension uri that marks the p:ext holding p14:sectionLst; lookups, creation and removal
    /// of sections all match on it.
    /// </summary>
    private const string SectionExtUri = "{521415D9-36F7-43E2-AB2F-B90AF26B5E84}";

    public PresentationEntryXml( DocumentEntry entry, DocumentEntry? relsEntry )
        : base( entry, relsEntry )
    {
    }

    /// <summary>
    /// The ??= caches only a found element, so a list added later, such as a new p:sldIdLst, is
    /// picked up on the next access.
    /// </summary>
    XElement? SldIdLst => _sldIdLst ??= Doc.Root?.JumpDown( "p:sldIdLst" );
    XElement? SldMasterIdLst => _sldMasterIdLst ??= Doc.Root?.JumpDown( "p:sldMasterIdLst" );

    #region Sections

    /// <summary>
    /// Returns the section list inside the first p:ext whose uri matches, or null when there is no
    /// such extension or list.
    /// </summary>
    XElement? SectionLstXml => Doc.Root?
                        .JumpDownMany( "p:extLst", "p:ext" )
                        .Where( e => e.AttributeValue( "uri" ) == SectionExtUri )
                        .FirstOrDefault()?
                        .JumpDown( "p14:sectionLst" );

    /// <summary>
    /// Ensures that the p14:sectionLst XML node exists, creating it and a p:ext node in extLst if missing.
    /// </summary>
    private XElement EnsureSectionLstExists()
    {
        // Each missing level is created with its namespace prefix declared, so that the built path
        // matches the prefixed lookups used by SectionLstXml. An existing level is reused.
        var extLst = Doc.Root!.JumpDown( "p:extLst" );
        if( extLst is null )
        {
            XNamespace ns = "http://schemas.openxmlformats.org/presentationml/2006/main";
            extLst = new XElement( ns + "extLst", new XAttribute( XNamespace.Xmlns + "p", ns ) );
            // The new extLst is appended last, which matches its final position in the order that
            // Repair enforces.
            Doc.Root.Add( extLst );
        }

        var ext = extLst.JumpDownMany( "p:ext" )
                        .Where( e => e.AttributeValue( "uri" ) == SectionExtUri )
                        .FirstOrDefault();
        if( ext is null )
        {
            ext = XNames.Element( "p:ext", new XAttribute( "uri", SectionExtUri ) );
            extLst.Add( ext );
        }

        var secLst = ext.JumpDown( "p14:sectionLst" );
        if( secLst is null )
        {
            XNamespace p14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";
            secLst = new XElement( p14 + "sectionLst", new XAttribute( XNamespace.Xmlns + "p14", p14 ) );
            ext.Add( secLst );
        }

        return secLst;
    }

    /// <summary>
    /// Gets the sections, if any.
    /// </summary>
    public IEnumerable<PowerPointSection> Sections
    {
        // The list is parsed from the XML on every read, so edits made through the setter show up
        // at once. The result is read-only and is empty when no section list exists.
        get
        {
            List<PowerPointSection> list = new List<PowerPointSection>();

            if( SectionLstXml != null )
            {
                var nodes = SectionLstXml.JumpDownMany( "p14:section" ).ToList();
                foreach( var el in nodes )
                {
                    list.Add( PowerPointSection.Parse( el ) );
                }
            }

            return list.AsReadOnly();
        }
        set
        {
            // The setter replaces all sections. If the new sequence is empty, the sectionLst
            // element is removed again, but the p:ext that held it is kept.
            var secLst = EnsureSectionLstExists();

            // Clear all
            foreach( var el in secLst.JumpDownMany( "p14:section" ).ToList() )
            {
                el.Remove();
            }

            // Add sections
            bool hasSections = false;
            foreach( var section in value )
            {
                secLst.Add( section.ToXml() );
                hasSections = true;
            }

            if( !hasSections ) secLst.Remove();
        }
    }

    /// <summary>
    /// Returns the cached or existing list when there is one. Otherwise it inserts a new list
    /// directly after the slide master list, which is where the schema places it.
    /// </summary>
    XElement CreateNotesMasterIdLst()
    {
        if( NotesMasterIdLst is not null ) return _notesMasterIdLst;

        var n = XNames.Element( "p:notesMasterIdLst" );

        // notesMasterIdLst comes after sldMasterIdLst (notes from examples show it right after master)
        SldMasterIdLst.AddAfterSelf( n );

        _notesMasterIdLst = n;
        return n;
    }

    /// <summary>
    /// Appends a notes master reference, creating the list if needed. It then saves and invalidates
    /// the cached references so RelRefs includes the new r:id.
    /// </summary>
    public void AddNotesMasterId( string rid )
    {
        var ridAttr = XNames.Attribute( "r:id", rid );
        var master = XNames.Element( "p:notesMasterId", ridAttr );
        CreateNotesMasterIdLst().Add( master );
        Save();
        InvalidateRelRefs();
    }

    XElement? NotesMasterIdLst => _notesMasterIdLst ??= Doc.Root?.JumpDown( "p:notesMasterIdLst" );

    /// <summary>
    /// Places the handout master list after the notes master list when that list exists, and
    /// otherwise after the slide master list, keeping schema order.
    /// </summary>
    XElement CreateHandoutMasterIdLst()
    {
        if( HandoutMasterIdLst is not null ) return _handoutMasterIdLst;

        var h = XNames.Element( "p:handoutMasterIdLst" );

        ( NotesMasterIdLst ?? SldMasterIdLst ).AddAfterSelf( h );

        _handoutMasterIdLst = h;
        return h;
    }

    XElement? HandoutMasterIdLst => _handoutMasterIdLst ??= Doc.Root?.JumpDown( "p:handoutMasterIdLst" );

    /// <summary>
    /// Creates the custom data list if it is missing and returns the cached or existing one
    /// otherwise.
    /// </summary>
    XElement CreateCustDataLst()
    {
        if( CustDataLst is not null ) return _custDataLst;

        var h = XNames.Element( "p:custDataLst" );
        // custDataLst comes after the slide sizes and before kinsoku, defaultTextStyle,
        // modifyVerifier and extLst.
        var next = Doc.Root!.Elements().FirstOrDefault( e => e.Name.LocalName is "kinsoku" or "defaultTextStyle" or "modifyVerifier" or "extLst" );
        // If none of those later siblings is present, the new list goes at the end of the root.
        if( next is null ) Doc.Root.Add( h ); else next.AddBeforeSelf( h );

        _custDataLst = h;
        return h;
    }

    XElement? CustDataLst => _custDataLst ??= Doc.Root?.JumpDown( "p:custDataLst" );

    /// <summary>
    /// Collects every element in the five reference lists that carries a relationship id. The base
    /// class uses them to build RelRefs.
    /// </summary>
    protected override IEnumerable<XElement> RelRefElements() => SldIdLst.JumpDownMany( "p:sldId" )
                                            .Concat( SldMasterIdLst.JumpDownMany( "p:sldMasterId" ) )
                                            .Concat( NotesMasterIdLst.JumpDownMany( "p:notesMasterId" ) )
                                            .Concat( HandoutMasterIdLst.JumpDownMany( "p:handoutMasterId" ) )
                                            .Concat( CustDataLst.JumpDownMany( "p:custData" ) );

    XElement SizeElement => _sizeElement ??= Doc.Root!.JumpDown( "p:sldSz" );

    public SlideSize SlideSize
    {
        get
        {
            // The size is read once from p:sldSz and cached. A missing cx or cy attribute gives 0.
            if( _size.HasValue ) return _size.Value;

            int width = SizeElement.AttributeValue( "cx", 0 );
            int height = SizeElement.AttributeValue( "cy", 0 );

            _size = new SlideSize( width, height );
            return _size.Value;
        }
        set
        {
            // Reading through the getter fills the cache first, so setting an equal size does not
            // write or save anything.
            if( this.SlideSize == value ) return;

            _size = value;
            SizeElement.SetAttributeValue( "cx", value.Width );
            SizeElement.SetAttributeValue( "cy", value.Height );
            Save();
        }
    }

    /// <summary>
    /// Falls back to 1 when the root has no firstSlideNum attribute.
    /// </summary>
    public int FirstSlideNumber => Doc.Root.AttributeValue( "firstSlideNum", 1 );

    /// <summary>
    /// Builds and appends the XML reference for a relationship that has just been added to this
    /// destination presentation. Slides get a destination id from GetDestinationLowId, and slide
    /// masters get one from GetDestinationHighId. Notes masters, handout masters and custom data
    /// carry only the r:id. For any other relationship type no element is added and null is
    /// returned, but the part is still saved.
    /// </summary>
    XElement? AddRelRef( RelsXml.Rel rel, EntryXml.RelRef relRef, IMergeStager tracker )
    {
        XElement? x = null;

        var ridAttr = XNames.Attribute( "r:id", rel.Id );

        switch( rel.Type )
        {
            case RelType.Slide:
                x = XNames.Element( "p:sldId",
                        new XAttribute( "id", tracker.GetDestinationLowId( relRef.LocalId ) ),
                        ridAttr
                        );
                // A deck without slides may have no slide id list; it is created in schema order.
                if( SldIdLst is null ) ( HandoutMasterIdLst ?? NotesMasterIdLst ?? SldMasterIdLst )!.AddAfterSelf( XNames.Element( "p:sldIdLst" ) );
                // SldIdLst is evaluated again here and finds the list inserted just above, because
                // the getter does not cache a null result.
                SldIdLst!.Add( x );
                break;
            case RelType.SlideMaster:
                x = XNames.Element( "p:sldMasterId",
                        new XAttribute( "id", tracker.GetDestinationHighId( relRef.LocalId ) ),
                        ridAttr
                     );
                SldMasterIdLst!.Add( x );
                break;
            case RelType.NotesMaster:
                x = XNames.Element( "p:notesMasterId",
                        ridAttr
                     );
                CreateNotesMasterIdLst().Add( x );
                break;
            case RelType.HandoutMaster:
                x = XNames.Element( "p:handoutMasterId",
                        ridAttr
                     );
                CreateHandoutMasterIdLst().Add( x );
                break;
            case RelType.CustomXml:
                x = XNames.Element( "p:custData",
                    ridAttr
                 );
                CreateCustDataLst().Add( x );
                break;
        }
        // Saving and then invalidating keeps RelRefs consistent with the element that was just
        // added.
        Save();
        InvalidateRelRefs();
        return x;
    }

    /// <summary>
    /// Removes every section extension and the custom show list. Both refer to slides by id, and
    /// those ids stop matching once slides are split out.
    /// </summary>
    public void RemoveMultiSlideData()
    {
        var sectionNodes = Doc.Root!.JumpDownMany( "p:extLst", "p:ext" )
                    .Where( e => e.AttributeValue( "uri" ) == SectionExtUri )
                    .ToList();
        foreach( var sectionNode in sectionNodes )
        {
            sectionNode.Remove();
        }

        // Remove Custom Show List
        var custShowLst = Doc.Root!.JumpDown( "p:custShowLst" );
        if( custShowLst != null )
        {
            custShowLst.Remove();
        }

        Save();
    }

    #endregion Sections

    /// <summary>
    /// Walks this source presentation's references and, for each one, adds a relationship and a
    /// reference element to the destination. It returns a map from source slide id to new
    /// destination slide id. For example, a source p:sldId id 256 that the tracker assigns 260
    /// produces the entry 256 → 260.
    /// </summary>
    private Dictionary<uint, uint> MergeRelRefsInto( IMergeStager tracker )
    {
        var destPresXml = tracker.Destination.PresentationXml;
        var slideRelRefs = new Dictionary<uint, uint>();

        // Merge slides, slidemasters and other stuff.
        foreach( var relRef in RelRefs )
        {
            // The target path is translated before the duplicate checks, because an existing slide
            // master is recognised by its destination path.
            var newTargetContentPath = tracker.GetDestinationContentPath( relRef.Rel.TargetContentPath );

            // Always include Notes and Handout master, we never merge more than one.
            if( ( relRef.Rel.Type == RelType.NotesMaster || relRef.Rel.Type == RelType.HandoutMaster )
                && destPresXml.AssociatedRels.Rels.Any( r => r.Type == relRef.Rel.Type ) )
            {
                continue;
            }

            // When the slide master already exists in the destination pptx, we don't merge it, as the slides 
            // that point to it use equal slidelayouts that, in turn, also point to it (as we check for equality
            // during the merging of the layouts).
            if( relRef.Rel.Type == RelType.SlideMaster
                && destPresXml.AssociatedRels.Rels.Any( r => r.Type == relRef.Rel.Type && r.TargetContentPath == newTargetContentPath ) )
            {
                continue;
            }

            var newRel = destPresXml.AssociatedRels.AddRel(
                newTargetContentPath,
                relRef.Rel.TypeUri,
                external: false );
            var relRefXml = destPresXml.AddRelRef( newRel, relRef, tracker );

            if( relRef.Rel.Type == RelType.Slide )
            {
                // The new destination id is read back from the element that AddRelRef created.
                // This works because only slide elements reach this branch, and they always carry
                // an id attribute.
                slideRelRefs.Add( relRef.LocalId, uint.Parse( relRefXml.AttributeValue( "id" )! ) );
            }
        }

        return slideRelRefs;
    }

    /// <summary>
    /// Removes relationships with the presentation-metadata type URI along with the parts they
    /// point to, then removes extension nodes with the matching uri. It returns true if anything
    /// was removed.
    /// </summary>
    internal bool RemoveGoogleMetadata( Document document )
    {
        // 1. Remove Google Slides Properties Part (Content + Relationship)
        var relationshipsToRemove = AssociatedRels.Rels
            .Where( r => r.TypeUri == "http://customschemas.google.com/relationships/presentationmetadata" )
            .ToList();

        if( relationshipsToRemove.Any() )
        {
            foreach( var rel in relationshipsToRemove )
            {
                // Delete the actual XML part from the package
                document.RemoveEntry( rel.TargetContentPath );
                // Unlink from relationships XML
                rel.Remove();
            }
        }

        // 2. Remove Google Slides Metadata Node (p:ext uri="http://customooxmlschemas.google.com/")
        var googleExtensions = Doc.Root!.JumpDownMany( "p:extLst", "p:ext" )
            .Where( e => e.AttributeValue( "uri" ) == "http://customooxmlschemas.google.com/" )
            .ToList();

        foreach( var ext in googleExtensions )
        {
            ext.Remove();
        }

        Entry.SaveXml();

        return relationshipsToRemove.Any() || googleExtensions.Any();
    }

    /// <summary>
    /// Keeps the first custom XML relationship for each distinct content fingerprint. Later ones
    /// whose content matches but whose path differs are deleted, along with their item-properties
    /// parts and their rels entry. Two relationships that point to the same path are both left
    /// alone.
    /// </summary>
    internal void RemoveDuplicateCustomXml( Document document )
    {
        // Fingerprints are byte arrays, so the comparer is needed to match them by content rather
        // than by reference.
        var seenContent = new Dictionary<byte[], string>( ByteArrayComparer.Instance );

        var customXmlRels = AssociatedRels.Rels
            .Where( r => r.Type == RelType.CustomXml )
            .ToList();

        foreach( var rel in customXmlRels )
        {
            var entry = document.FindEntry( rel.TargetContentPath );
            byte[] hash = entry.ContentFingerprint;

            if( seenContent.TryGetValue( hash, out string? existingPath ) )
            {
                if( existingPath != rel.TargetContentPath )
                {
                    var relsEntry = document.FindRelsEntryFor( rel.TargetContentPath );
                    if( relsEntry != null )
                    {
                        var relsXml = new RelsXml( relsEntry );
                        foreach( var innerRel in relsXml.Rels.Where( r => r.Type == RelType.ItemProps ).ToList() )
                        {
                            document.RemoveEntry( innerRel.TargetContentPath );
                            innerRel.Remove();
                        }
                        document.RemoveEntry( relsEntry.ContentPath );
                    }

                    document.RemoveEntry( rel.TargetContentPath );
                    // Removes the relationship together with any custData element that refers to it.
                    RemoveRels( r => r.Id == rel.Id );
                }
            }
            else
            {
                seenContent.Add( hash, rel.TargetContentPath );
            }
        }
    }

    /// <summary>
    /// Builds the destination section list as the destination's sections followed by the source's
    /// sections. The source sections are first remapped through slideRelRefs so they refer to
    /// destination slide ids.
    /// </summary>
    void MergeSectionsInto( Dictionary<uint, uint> slideRelRefs, IMergeStager tracker, List<uint>? originalTargetSlideListToInsertIntoFirstSection )
    {
        var sourcePresXml = tracker.Source.PresentationXml;
        var destPresXml = tracker.Destination.PresentationXml;

        var sourceSections = sourcePresXml.Sections.Select( s => s.RemapSlideIds( slideRelRefs ) ).ToList();
        var destSections = destPresXml.Sections.ToList();
        var composedSections = destSections.Concat( sourceSections ).ToList();

        // Example: a destination with no sections and slides 256 and 257, merged with a source
        // whose one section maps to slide 300, ends up with a single section holding 256, 257 and
        // 300.
        if( !destSections.Any() && sourceSections.Any() )
        {
            // Destination slides that had no section are put in front of the first source section
            // so no slide is left outside a section.
            composedSections[0] = composedSections[0].WithSlideIds( ( originalTargetSlideListToInsertIntoFirstSection ?? Enumerable.Empty<uint>() ).Concat( composedSections[0].SlideIds ) );
        }
        else if( destSections.Any() && !sourceSections.Any() && sourcePresXml.SldIdLst != null )
        {
            var newSlideIds = sourcePresXml.SldIdLst.JumpDownMany( "p:sldId" )
                .Select( x => uint.Parse( x.AttributeValue( "id" )! ) )
                .Select( oldId =>
                {
                    // An id missing from the map is kept unchanged.
                    if( slideRelRefs.TryGetValue( oldId, out var mappedId ) )
                        return mappedId;
                    return oldId;
                } );
            int last = composedSections.Count - 1;
            composedSections[last] = composedSections[last].WithSlideIds( composedSections[last].SlideIds.Concat( newSlideIds ) );
        }
        // Assigning the list rewrites the XML through the Sections setter.
        destPresXml.Sections = composedSections;
    }

    /// <summary>
    /// Adds custom XML relationships that are not referenced from the source's custData list,
    /// skipping content that the destination already has.
    /// </summary>
    void MergeMiscCustomRefsInto( IMergeStager tracker )
    {
        var sourceRels = tracker.Source.PresentationXml.AssociatedRels;
        var destRels = tracker.Destination.PresentationXml.AssociatedRels;
        if( sourceRels is null || destRels is null ) return;

        // Both loops share this set, so matching content in either presentation blocks a second
        // relationship.
        var seenContent = new HashSet<byte[]>( ByteArrayComparer.Instance );

        // 1. Populate database with destination content
        foreach( var rel in destRels.Rels.Where( r => r.Type == RelType.CustomXml ) )
        {
            var entry = tracker.Destination.Doc.FindEntry( rel.TargetContentPath );
            // A part that this merge linked through the custData list may not be copied yet.
            if( entry is null ) continue;
            byte[] hash = entry.ContentFingerprint;
            seenContent.Add( hash );
        }

        // 2. Process source relationships; those listed as custData were merged with the slide and
        // master references.
        foreach( var rel in sourceRels.Rels.Where( r => r.Type == RelType.CustomXml && !RelRefs.Any( rr => rr.RelId == r.Id ) ) )
        {
            var entry = tracker.Source.Doc.FindEntry( rel.TargetContentPath );
            byte[] hash = entry.ContentFingerprint;

            // 3. If we haven't seen this data yet, we add the relationship (without copying the file)
            if( !seenContent.Contains( hash ) )
            {
                var newTargetContentPath = tracker.GetDestinationContentPath( rel.TargetContentPath );

                destRels.AddRel(
                newTargetContentPath,
                RelType.CustomXml,
                external: false );

                // Mark as seen so duplicates within the source are added only once.
                seenContent.Add( hash );
            }
        }
    }

    /// <summary>
    /// Merges the presentation part of the source into the destination:
    /// slide and master references first, then sections, then custom XML references.
    /// </summary>
    /// <param name="tracker">The merge stager providing access to source and destination.</param>
    /// <returns>Always null.</returns>

    public Action MergeInto( IMergeStager tracker )
    {
        var sourcePresXml = tracker.Source.PresentationXml;
        var destPresXml = tracker.Destination.PresentationXml;

        // If the source has sections but the destination has none, we store the destination's
        // original slides so we can inject them into the first section when sections are composed.
        List<uint>? originalTargetSlideListToInsertIntoFirstSection = null;
        // The destination's own slide ids have to be captured before MergeRelRefsInto appends the
        // merged slides. Otherwise the source slides would be put into the first section twice.
        if( sourcePresXml.Sections.Count() > 0 && destPresXml.Sections.Count() == 0 && destPresXml.SldIdLst != null )
        {
            originalTargetSlideListToInsertIntoFirstSection = destPresXml.SldIdLst.JumpDownMany( "p:sldId" )
                .Select( x => uint.Parse( x.AttributeValue( "id" )! ) )
                .ToList();
        }

        // Merge slide reference ids first (so sections can use them).
        var slideRelRefs = MergeRelRefsInto( tracker );

        // Merge sections.
        MergeSectionsInto( slideRelRefs, tracker, originalTargetSlideListToInsertIntoFirstSection );

        MergeMiscCustomRefsInto( tracker );

        return null;
    }

    public void Repair()
    {
        // Reorders the root's children into the listed schema sequence, undoing any out-of-order
        // insertions.
        Doc.Root.ForceChildOrder(
            "p:sldMasterIdLst",
            "p:notesMasterIdLst",
            "p:handoutMasterIdLst",
            "p:sldIdLst",
            "p:custDataLst",
            "p:extLst"
        );
    }

    /// <summary>
    /// Runs Repair first, then strips all embedded-font data.
    /// </summary>
    public void Salvage()
    {
        Repair();
        RemoveEmbeddedFontReferences();
    }

    private void RemoveEmbeddedFontReferences()
    {
        if( Doc.Root == null ) return;

        // 1. Remove embedTrueTypeFonts attribute on <p:presentation>
        var embedTrueTypeFontsAttr = Doc.Root.Attribute( "embedTrueTypeFonts" );
        embedTrueTypeFontsAttr?.Remove();

        // 2. Remove saveSubsetFonts attribute on <p:presentation>
        var saveSubsetFontsAttr = Doc.Root.Attribute( "saveSubsetFonts" );
        saveSubsetFontsAttr?.Remove();

        // 3. Remove <p:embeddedFontLst> elements
        var embeddedFontLsts = Doc.Root.JumpDownMany( "p:embeddedFontLst" ).ToList();
        foreach( var embeddedFontLst in embeddedFontLsts )
        {
            embeddedFontLst.Remove();
        }

        // 4. Remove .fntdata relationship entries from presentation.xml.rels
        var fntdataRels = AssociatedRels.Rels.Where( r => r.TargetContentPath.EndsWith( ".fntdata" ) ).ToList();
        foreach( var rel in fntdataRels )
        {
            rel.Remove();
        }

        // 5. Save the XML changes
        Save();
    }

    /// <summary>
    /// Only the exact attribute text "1" counts as true. A missing attribute gives false.
    /// </summary>
    public bool EmbedTrueTypeFonts => Doc.Root!.AttributeValue( "embedTrueTypeFonts" ) == "1";
}
