/*
 * Wraps one slide of a presentation's Document and reads its parts on demand: the slide XML, tags
 * part, notes slide and related layout and master paths are found through relationship entries and
 * cached in private fields. Tag and notes writes create the missing parts, relationships and
 * content-type overrides first. Export copies the entries the slide depends on into a new
 * Document, then prunes relationships to other slides, to unrelated masters and, unless asked to
 * keep them, to unused layouts. Reversible text replacement stores what it changed in a slide tag,
 * so ReverseTextReplacements can undo it later.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BRIVIREN.PowerPoint.Rich;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// Represents a slide.
    /// </summary>
    public class PowerPointSlide
    {
        /// <summary>
        /// Taken from Presentation in the constructor, so every lookup and addition here acts on
        /// the presentation's own document.
        /// </summary>
        internal readonly Document Doc;
        public readonly PowerPointPresentation Presentation;
        /// <summary>
        /// Zero-based position; SlideNumber adds it to FirstSlideNumber, so a first slide number of
        /// 1 and index 2 give slide number 3.
        /// </summary>
        public readonly int IndexInPresentation;
        /// <summary>
        /// Points to the relationship entry for this slide in the List of slides
        /// in the PresentationEntryXml part.
        /// </summary>
        readonly EntryXml.RelRef _refInPresentationXml;

        /// <summary>
        /// Lazy caches filled on first access. The two path lists are computed once and never
        /// refreshed, so layout or master relationships added later are not seen by them.
        /// </summary>
        TagsXml _tagsXml;
        SlideEntryXml _slideEntryXml;
        NotesSlideXml _notesSlideXml;
        List<CIString> _relatedMasterContentPaths;
        List<CIString> _relatedLayoutContentPaths;

        /// <summary>
        /// Null when no section lists this slide's IdInPresentation; if several do, the first one
        /// wins.
        /// </summary>
        public PowerPointSection Section => Presentation.PresentationXml.Sections.FirstOrDefault(s => s.SlideIds.Contains(IdInPresentation));

        public int SlideNumber => Presentation.PresentationXml.FirstSlideNumber + IndexInPresentation;

        internal PowerPointSlide(PowerPointPresentation presentation, EntryXml.RelRef relRefInPresentationXml, int indexInPresentation, IEnumerable<PowerPointSection> sections = null)
        {
            Presentation = presentation;
            Doc = Presentation.Doc;
            _refInPresentationXml = relRefInPresentationXml;
            IndexInPresentation = indexInPresentation;
        }

        internal SlideEntryXml SlideXml
        {
            get
            {
                // Built once from the target path of the presentation's relationship to this
                // slide, loading both the slide entry and its rels entry, then reused by every
                // member.
                return _slideEntryXml ??
                    (_slideEntryXml = new SlideEntryXml(Doc.FindEntry(_refInPresentationXml.Rel.TargetContentPath),
                                                   Doc.FindRelsEntryFor(_refInPresentationXml.Rel.TargetContentPath)));
            }
        }

        /// <summary>
        /// Gets the identifier of slides in the <see cref="Document"/>: it is
        /// an auto incremented number unique per PowerPoint, not the slide
        /// order (aka <see cref="IndexInPresentation"/>).
        /// </summary>
        public uint IdInPresentation => _refInPresentationXml.LocalId;

        //-------------- Function to work with Tags

        RelsXml SlideRelsXml => SlideXml.AssociatedRels;

        /// <summary>
        /// Follows a chain: the slide's TagsRelId, then that relationship in the slide rels, then
        /// its target entry. It returns null if any link is missing or the relationship is not of
        /// Tags type, and caches only a found part, so a null result is looked up again on the next
        /// call.
        /// </summary>
        TagsXml SlideTagsXml
        {
            get
            {
                if (_tagsXml != null) return _tagsXml;

                string tagsId = SlideXml.TagsRelId;
                if (tagsId == null) return null;

                RelsXml.Rel r = SlideRelsXml.FindRelById(tagsId);
                if (r == null || r.Type != RelType.Tags) return null;

                _tagsXml = new TagsXml(Doc.FindEntry(r.TargetContentPath));
                return _tagsXml;
            }

            // Used by SetTag to cache the tags part it has just created.
            set { _tagsXml = value; }
        }

        /// <summary>
        /// Returns the existing notes part or builds one. An existing notes master is reused;
        /// otherwise a notes master, its theme, the master-to-theme rels and a presentation
        /// relationship are created. A new notes slide then gets rels to the master and to this
        /// slide.
        /// </summary>
        NotesSlideXml EnsureNotes()
        {
            NotesSlideXml found = NotesSlideXml;
            if (found != null) return found;

            ContentPathPattern themePattern = new ContentPathPattern("ppt/theme/theme", ".xml");
            ContentPathPattern notesMasterPattern = new ContentPathPattern("ppt/notesMasters/notesMaster", ".xml");
            ContentPathPattern notesSlidePattern = new ContentPathPattern("ppt/notesSlides/notesSlide", ".xml");

            // Takes the first entry whose path fits the notes master pattern, whether or not the
            // presentation references it.
            CIString notesMaster = Doc.AllEntries().Select(e => e.ContentPath).FirstOrDefault(p => notesMasterPattern.IsMatch(p));
            if (notesMaster == null)
            {
                notesMaster = Doc.GetUnusedContentPath(notesMasterPattern);
                Doc.AddEntry(new DocumentEntry(notesMaster, Resources.DefaultNotesMaster()));
                Doc.ContentTypesXml.AddOverride(notesMaster, "application/vnd.openxmlformats-officedocument.presentationml.notesMaster+xml");

                CIString theme = Doc.GetUnusedContentPath(themePattern);
                if (theme == null) throw new System.Exception("Unable to get a new theme path.");
                Doc.AddEntry(new DocumentEntry(theme, Resources.DefaultTheme()));
                Doc.ContentTypesXml.AddOverride(theme, "application/vnd.openxmlformats-officedocument.theme+xml");

                RelsXml notesMasterRels = RelsXml.Create(Document.RelsContentPath(notesMaster));
                notesMasterRels.AddRel(theme, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/theme", false);
                Doc.AddEntry(notesMasterRels.Entry);

                RelsXml presRels = Presentation.PresentationXml.AssociatedRels;
                RelsXml.Rel presToNotesMaster = presRels.AddRel(notesMaster, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/notesMaster", false);
                // The relationship alone is not enough; the presentation XML must also list the
                // notes master by relationship id.
                Presentation.PresentationXml.AddNotesMasterId(presToNotesMaster.Id);
            }

            CIString notesSlide = Doc.GetUnusedContentPath(notesSlidePattern);
            Doc.AddEntry(new DocumentEntry(notesSlide, Resources.DefaultNotesSlide()));
            Doc.ContentTypesXml.AddOverride(notesSlide, "application/vnd.openxmlformats-officedocument.presentationml.notesSlide+xml");

            var notesSlideRels = RelsXml.Create(Document.RelsContentPath(notesSlide));
            notesSlideRels.AddRel(notesMaster, RelType.NotesMaster, false);
            // The notes slide points back to this slide, and the slide's rels point forward to the
            // notes slide.
            notesSlideRels.AddRel(SlideXml.Entry.ContentPath, RelType.Slide, false);
            Doc.AddEntry(notesSlideRels.Entry);

            // This is the relationship the NotesSlideXml getter searches for; without it the
            // return below would be null.
            SlideRelsXml.AddRel(notesSlide, RelType.NotesSlide, false);

            // The cache is still empty here, so the getter re-reads the slide rels and finds the
            // part just added.
            return NotesSlideXml;
        }

        NotesSlideXml NotesSlideXml
        {
            get
            {
                if (_notesSlideXml != null) return _notesSlideXml;

                // Uses the first NotesSlide relationship; null if there is none or its target
                // entry is missing, and only a found part is cached.
                var notesRel = SlideRelsXml.Rels.FirstOrDefault(
                    r => r.Type == RelType.NotesSlide);

                if (notesRel == null) return null;
                var e = Doc.FindEntry(notesRel.TargetContentPath);
                if (e == null) return null;

                _notesSlideXml = new NotesSlideXml(e);
                return _notesSlideXml;
            }
        }

        /// <summary>
        /// Retrieves a tag in the slide. Null if not existant.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public string GetTag(string tag)
        {
            // The second SlideTagsXml access is served from the cache filled by the first.
            if (SlideTagsXml == null) return null;
            return SlideTagsXml.TryGetValue(tag, out string value) ? value : null;
        }

        /// <summary>
        /// Sets the given tag with the given value in the slide,
        /// it adds the tags to the slide if it didn't already have it.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="value"></param>
        public bool SetTag(string tag, string value)
        {
            // Returns false only when the tag already holds exactly the given value (ordinal ==
            // comparison); a newly created tags part always takes the write and returns true.
            bool haveAdded = false;
            if (SlideTagsXml == null)
            {

                // A fresh tags part starts as an empty p:tagLst root under a new, unused ppt/tags
                // path.
                CIString tagsPath = Doc.GetUnusedContentPath(new ContentPathPattern("ppt/tags/tag", ".xml"));

                var tagsEntry = new DocumentEntry(
                    tagsPath,
                    new
                    XDocument(XNames.Element("p:tagLst", XNames.XmlnsP)));

                Doc.AddEntry(tagsEntry, SlideRelsXml.Entry);
                Presentation.ContentTypesXml.AddOverride(tagsPath, "application/vnd.openxmlformats-officedocument.presentationml.tags+xml");

                RelsXml.Rel tagsRel = SlideRelsXml.AddRel(tagsPath, RelType.Tags, false);
                // The slide XML records the relationship id, which is what the SlideTagsXml getter
                // reads back on later calls.
                SlideXml.TagsRelId = tagsRel.Id;

                SlideTagsXml = new TagsXml(tagsEntry);
                haveAdded = true;
            }
            else
            {
                SlideXml.FixTagOrdering();
            }

            // With tag "a" already "x", SetTag("a", "x") returns false without writing, while
            // SetTag("a", "y") overwrites and returns true.
            if (!haveAdded
                && SlideTagsXml.TryGetValue(tag, out string existing)
                && existing == value)
            {
                return false;
            }
            SlideTagsXml[tag] = value;
            return true;
        }

        /// <summary>
        /// Masters are reached through layouts: each layout's rels are read and their SlideMaster
        /// targets are deduplicated, so two layouts sharing one master yield one path.
        /// </summary>
        IEnumerable<CIString> RelatedMasterContentPaths => _relatedMasterContentPaths ??
                                                                (_relatedMasterContentPaths = RelatedLayoutContentPaths.Select(Doc.FindRelsXmlFor)
                                                                                             .SelectMany(rx => rx.Rels.Where(r => r.Type == RelType.SlideMaster))
                                                                                             .Select(r => r.TargetContentPath)
                                                                                             .Distinct()
                                                                                             .ToList());

        /// <summary>
        /// Taken from the slide's own SlideLayout relationships, without removing duplicates.
        /// </summary>
        IEnumerable<CIString> RelatedLayoutContentPaths => _relatedLayoutContentPaths ??
                                                                (_relatedLayoutContentPaths = SlideRelsXml.Rels.Where(r => r.Type == RelType.SlideLayout)
                                                                                             .Select(r => r.TargetContentPath)
                                                                                             .ToList());

        /// <summary>
        /// Removes all shapes (if any) that have a name that matches the given predicate.
        /// </summary>
        /// <param name="matchName">Determines whether the specified shape name should be removed.</param>
        /// <returns>True if a shape was removed.</returns>
        public bool RemoveShapes(System.Func<string, bool> matchName)
        {
            return SlideXml.RemoveShapes( s => matchName(s.Name) );
        }

        /// <summary>
        /// Finds all the (visible) text in shapes whose name matches the given predicate.
        /// </summary>
        /// <param name="matchName">Determines whether the specified shape should be selected.</param>
        /// <returns>The text of each matched shape (or empty if the matched shape don't contain text).</returns>
        public IEnumerable<string> ReadShapes(System.Func<string, bool> matchName)
        {
            // One string per matched shape, in the order FindShapes yields them.
            return SlideXml.FindShapes( s => matchName(s.Name) ).Select(x => x.Text);
        }

        /// <summary>
        /// Replaces every shape named name or accepted by searchExisting with one new shape built
        /// from options. It reports a change unless exactly one of them already matches. Two found
        /// shapes with the first matching give true; one matching shape gives false; none found
        /// gives true. The shapes are removed and re-added even when nothing changed.
        /// </summary>
        public bool SetText(string name, System.Func<string, bool> searchExisting, VidStyleOptions options, string text)
        {
            bool changed = false;
            var slideSize = Presentation.PresentationXml.SlideSize;
            TextBoxProperties newOptions = options.ToTextBoxProperties(slideSize, text, name);

            var existing = SlideXml.FindShapes(s => s.Name == name || searchExisting(s.Name)).ToList();

            bool seenSame = false;
            foreach (var s in existing)
            {
                if (!seenSame && s.Matches(newOptions))
                {
                    seenSame = true;
                }
                else
                {
                    changed = true;
                }
            }

            // if there were no remaining matches,
            // we also changed (by adding a new text box)
            if (!seenSame)
            {
                changed = true;
            }

            SlideXml.RemoveShapes(existing);

            LinkRid rid = null;
            // A URL becomes an external Hyperlink relationship. Otherwise LinkSlide is a
            // zero-based index into Presentation.Slides, and an index past the end leaves the
            // shape without a link.
            if (options.LinkUrl != null)
            {
                rid = new LinkRid(SlideXml.AssociatedRels.AddRel(options.LinkUrl, RelType.Hyperlink, true).Id, false);
            }
            else if (options.LinkSlide.HasValue)
            {
                var targetSlide = Presentation.Slides.Skip(options.LinkSlide.Value).FirstOrDefault();
                var targetSlidePath = targetSlide?.SlideXml.Entry.ContentPath;
                if (targetSlidePath != null)
                {
                    rid = new LinkRid(SlideXml.AssociatedRels.AddRel(targetSlidePath, RelType.Slide, false).Id, true);
                }
            }

            SlideXml.AddShape(newOptions, rid);

            return changed;
        }

        public bool SetVid(VidStyleOptions options, string text)
        {
            // Writes under the Ss2 name and also replaces any shape still carrying the Ss1 name.
            return SetText(VidStyleOptions.Ss2VidShapeName, n => n == VidStyleOptions.Ss1VidShapeName, options, text);
        }

        Document CopyRequiredEntries(SlideExportOptions options)
        {
            // By default only layouts the slide uses are kept. With IncludeUnusedLayouts, every
            // layout of the related masters is kept instead.
            System.Func<DocumentEntry, bool> dropLayout = d => !RelatedLayoutContentPaths.Contains(d.ContentPath);
            if (options.IncludeUnusedLayouts)
            {
                var keep = LayoutsOfMaster.Select(l => l.TargetContentPath)
                    .ToHashSet();

                dropLayout = d => !keep.Contains(d.ContentPath);
            }

            // && binds tighter than ||, so the predicate is true for other slides, for layouts
            // outside the kept set and for masters not reached through this slide's layouts. Each
            // resulting entry's cargo is copied into a fresh Document.
            var dependencies = Doc.Dependencies(d => d.EntryType == DocumentEntryType.Slide && d != SlideXml.Entry || (d.EntryType == DocumentEntryType.SlideLayout && dropLayout(d)) || (d.EntryType == DocumentEntryType.SlideMaster && !RelatedMasterContentPaths.Contains(d.ContentPath)));
            var newDoc = new Document();
            foreach (var d in dependencies)
            {
                newDoc.AddEntryCopy(d.Cargo);
            }
            return newDoc;
        }
        /// <summary>
        /// Counts distinct master paths, while CountLayoutsUsed counts layout relationships without
        /// removing duplicates.
        /// </summary>
        public int CountMasters => RelatedMasterContentPaths.Count();

        public int CountLayoutsUsed => RelatedLayoutContentPaths.Count();

        /// <summary>
        /// All SlideLayout relationships of each related master, whether or not this slide uses
        /// them.
        /// </summary>
        IEnumerable<RelsXml.Rel> LayoutsOfMaster =>
            RelatedMasterContentPaths.Select(Presentation.MasterXml)
                                .SelectMany(m => m.AssociatedRels.Rels.Where(r => r.Type == RelType.SlideLayout));

        public int CountLayoutsOfMaster => LayoutsOfMaster.Count();


        /// <summary>
        /// Pruning compares against the source slide's relationship id and content paths, so these
        /// must be the same in the copied document.
        /// </summary>
        void RemoveUnusedParts(PowerPointPresentation output, SlideExportOptions options)
        {
            PresentationEntryXml presXml = output.PresentationXml;
            // Drops presentation relationships to every other slide and to masters this slide does
            // not reach.
            presXml.RemoveRels(r => r.Type == RelType.Slide && r.Id != _refInPresentationXml.RelId || r.Type == RelType.SlideMaster && !RelatedMasterContentPaths.Contains(r.TargetContentPath));
            presXml.RemoveMultiSlideData();

            if (output.ViewPropsXml != null)
            {
                output.ViewPropsXml.RemoveRels(r => r.Type == RelType.Slide && r.TargetContentPath != _slideEntryXml.Entry.ContentPath);
            }

            // Only when unused layouts are excluded does each kept master lose relationships to
            // layouts the slide does not use.
            if (!options.IncludeUnusedLayouts)
            {
                foreach (CIString masterPath in RelatedMasterContentPaths)
                {
                    SlideMasterEntryXml masterXml = output.MasterXml(masterPath);
                    masterXml.RemoveRels(r => r.Type == RelType.SlideLayout && !RelatedLayoutContentPaths.Contains(r.TargetContentPath));
                }
            }

            // Runs after the relationships are pruned, so overrides are checked against the
            // reduced set.
            output.Doc.RemoveUnusedContentTypeOverrides();

            if (output.CommentAuthors2018Xml != null)
            {
                // Keeps only the author ids found in this source slide's 2018 comment parts.
                output.CommentAuthors2018Xml.RemoveExceptFor(ReferencedCommentAuthors2018());
            }
        }

        /// <summary>
        /// Exports the slide as PowerPoint; any unnecessary masters or layouts will be removed.
        /// </summary>
        public PowerPointPresentation Export()
        {
            return Export(new SlideExportOptions());
        }

        /// <summary>
        /// Exports the slide as PowerPoint; any unnecessary masters or layouts will be removed.
        /// </summary>
        public PowerPointPresentation Export(SlideExportOptions options)
        {
            // Copy first, then prune, so all removals act on the output presentation's document.
            var output = new PowerPointPresentation(CopyRequiredEntries(options));
            RemoveUnusedParts(output, options);
            return output;
        }

        public void ReplaceText(ICollection<KeyValuePair<string, string>> replacements)
        {
            // An empty collection returns before the slide XML is touched, so nothing is loaded.
            if (!replacements.Any()) return;

            SlideXml.ReplaceText(replacements);
        }

        /// <summary>
        /// Saved replacements live in a slide tag through GetTag and SetTag, so writing them
        /// creates the tags part if it is missing.
        /// </summary>
        IEnumerable<ReversibleTextReplacement> SavedTextReplacements
        {
            get
            {
                return ReversibleTextReplacement.TryParse(GetTag(ReverseTextTagName));
            }
            set
            {
                string tagValue = ReversibleTextReplacement.MakeTagValue(value);
                SetTag(ReverseTextTagName, tagValue);
            }
        }

        const string ReverseTextTagName = "ITIPPT_TEXT_REVERSE";

        public void ReplaceTextReversible(ICollection<KeyValuePair<string, string>> replacements)
        {
            ReplaceTextReversible(replacements, System.StringComparison.Ordinal);
        }

        public void ReplaceTextReversible(ICollection<KeyValuePair<string, string>> replacements, System.StringComparison stringComparison)
        {
            if (!replacements.Any()) return;

            List<ReversibleTextReplacement> saved = SlideXml.ReplaceTextReversible(replacements, stringComparison);
            if (saved.Count > 0)
            {
                // New replacements are appended after the earlier ones, so several rounds
                // accumulate in one tag.
                SavedTextReplacements = SavedTextReplacements.Concat(saved);
            }
        }

        /// <summary>
        /// Returns false when nothing is saved; otherwise it returns the slide XML's result and
        /// clears the saved list whether or not the reversal succeeded.
        /// </summary>
        public bool ReverseTextReplacements(bool forceReverseEvenIfEdited)
        {
            var saved = SavedTextReplacements.ToList();
            if (saved.Count == 0)
            {
                return false;
            }

            var reversed = SlideXml.ReverseTextReplacements(saved, forceReverseEvenIfEdited);
            SavedTextReplacements = new List<ReversibleTextReplacement>();
            return reversed;
        }

        public string AllText()
        {
            return SlideXml.AllText();
        }

        public TitleGuess TitleGuess()
        {
            var ss = Presentation.PresentationXml.SlideSize;
            // The title is searched within the full slide bounds, from 0 to Width and from 0 to
            // Height.
            return SlideXml.TitleGuess(0, ss.Width, 0, ss.Height);
        }

        public IEnumerable<WebExtensionUsage> WebExtensions
        {
            get
            {
                var refs = SlideXml.WebExtensionRefs();
                // Materialised at access time, so each property read builds a new list.
                return refs.Select(xelem => new WebExtensionUsage(this, xelem)).ToList();
            }
        }

        public void AddWebExtension(string referenceId, IEnumerable<KeyValuePair<string, string>> properties, int offsetX, int offsetY, int sizeX, int sizeY, string version, string store, string storeType)
        {
            WebExtensionUsage.Add(this, referenceId, properties, offsetX, offsetY, sizeX, sizeY, version, store, storeType);
        }

        public void AddPic(string imageUrl, string linkUrl, string name, int offsetX, int offsetY, int sizeX, int sizeY, bool locked = false)
        {
            // Both relationships are external and are added again on every call, even for URLs
            // already used.
            var linkRid = SlideXml.AssociatedRels.AddRel(linkUrl, RelType.Hyperlink, true);
            var imageRid = SlideXml.AssociatedRels.AddRel(imageUrl, RelType.Image, true);

            SlideXml.AddPic(imageRid.Id, linkRid.Id, name, offsetX, offsetY, sizeX, sizeY, locked, false);
        }

        public void AddPic(byte[] picContents, string extension, string name, int offsetX, int offsetY, int sizeX, int sizeY, bool locked = false)
        {
            // Normalises the extension, so "PNG" becomes ".png" before it is used for the path and
            // the content type.
            extension = extension.ToLowerInvariant();
            if (!extension.StartsWith(".")) extension = "." + extension;
            CIString xt = extension;

            var path = new ContentPathPattern("ppt/media/image", xt);

            // Identical image bytes reuse the existing entry found by fingerprint; only new
            // content gets a fresh ppt/media path.
            CIString imagePath = Doc.GetExistingContentPath(DocumentEntry.Fingerprint(picContents));
            if (imagePath == null)
            {
                imagePath = Doc.GetUnusedContentPath(path);
                if (imagePath == null) throw new System.Exception("Unable to get a new image path.");
                Doc.AddEntry(new DocumentEntry(imagePath, picContents));
            }

            // The default content type and a new Image relationship are added on every call, even
            // when the image entry was reused.
            Doc.ContentTypesXml.AddDefault(xt);
            RelsXml.Rel imageRid = SlideXml.AssociatedRels.AddRel(imagePath, RelType.Image, false);

            SlideXml.AddPic(imageRid.Id, null, name, offsetX, offsetY, sizeX, sizeY, locked, true);
        }

        public void RemovePics(System.Func<string, bool> namePredicate)
        {
            SlideXml.RemovePics(namePredicate);
        }

        public IRichText NotesText => NotesSlideXml;

        public IRichText NotesBody
        {
            get
            {
                // Null when the slide has no notes part.
                return NotesSlideXml?.NotesBody;
            }
            set
            {
                // Setting the body creates the notes slide, and if needed its master and theme,
                // before assigning.
                var notes = EnsureNotes();
                notes.NotesBody = value;
            }
        }

        public void Repair()
        {
            SlideXml.Repair();
        }

        public void Salvage()
        {
            SlideXml.Salvage();
        }

        public uint? CreationId => SlideXml.CreationId;

        /// <summary>
        /// Collects authorId values from every element of each Comments2018 part the slide
        /// references, ignoring case so "A" and "a" count once. Missing entries are skipped.
        /// </summary>
        public HashSet<string> ReferencedCommentAuthors2018()
        {
            HashSet<string> ids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            IEnumerable<RelsXml.Rel> commentRels = SlideRelsXml.Rels.Where(r => r.Type == RelType.Comments2018);
            XName name = XName.Get("authorId");
            foreach (var commentRel in commentRels)
            {
                DocumentEntry docEntry = Doc.FindEntry(commentRel.TargetContentPath);
                if (docEntry == null) continue;
                var commentDoc = docEntry.XDocument;
                foreach (var elem in commentDoc.Root.Descendants())
                {
                    var attr = elem.Attribute(name);
                    if (attr != null)
                    {
                        ids.Add(attr.Value);
                    }
                }
            }
            return ids;
        }
    }
}
