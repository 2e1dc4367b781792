/*
 * Wraps a PowerPoint zip package opened from a stream, byte array or file, and exposes its parts
 * through wrappers over one shared Document. Each wrapper is built on first access and cached.
 * Merge and RemoveAllSlides clear the cached slide and slide-master lists; Salvage clears those
 * and the presentation.xml wrapper. Compile folds several presentations into the first one: it
 * stages each source's merge entries and runs the resulting deferred actions afterwards.
 * DispenseId hands out ids that are not used by relationship refs of presentation.xml or the slide
 * masters. PowerPointPresentationProperties reads package metadata and slide size live from the
 * same Document, and PowerPointSection converts section elements to and from XML.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    public class PowerPointPresentation : IDisposable, IRepairable
    {
        /// <summary>
        /// Set only by the stream-based constructor and null for instances built straight from a
        /// Document; Dispose closes it and sets it back to null.
        /// </summary>
        private Stream? _stream;
        private ZipArchive? _zipFile;

        /// <summary>
        /// The package model that every wrapper, Save, Validate and Repair read from and write to;
        /// PowerPointPresentationProperties reaches it too.
        /// </summary>
        internal readonly Document Doc;

        /// <summary>
        /// Lazily built part wrappers; each getter fills its field on first use, and a missing part
        /// leaves the field null so the next call checks again.
        /// </summary>
        private PresentationEntryXml? _presentationXml;
        private TableStylesXml? _tableStylesXml;
        private CommentAuthors2018Xml? _commentAuthors2018Xml;
        private ViewPropsEntryXml? _viewPropsXml;
        /// <summary>
        /// The slide and slide-master lists are dropped by InvalidateCachedMembers, so they are
        /// rebuilt from the package after structural changes.
        /// </summary>
        private List<PowerPointSlide>? _slides;
        private List<SlideMasterEntryXml>? _slideMasters;
        /// <summary>
        /// Cursor for DispenseId, starting at 0; it is shared by calls made with any range.
        /// </summary>
        private uint _lastDispensedId;


        /// <summary>
        /// Content paths of files that should be discarded when not used.
        /// </summary>
        private static readonly CIString[] DiscardedPaths = [
            new CIString("ppt/commentAuthors.xml"),
            new CIString("ppt/webextensions/taskpanes.xml")
        ];

        /// <summary>
        /// Content paths of zero-or-one files that should not be duplicated.
        /// </summary>
        private static readonly CIString[] SingletonPaths = [
            new CIString("[Content_Types].xml"),
            new CIString("ppt/presentation.xml"),
            new CIString("ppt/_rels/presentation.xml.rels"),
            new CIString("_rels/.rels"),
            new CIString("ppt/viewProps.xml"),
            new CIString("ppt/_rels/viewProps.xml.rels"),
            new CIString("ppt/tableStyles.xml"),
            new CIString("ppt/presProps.xml"),
            new CIString("docProps/core.xml"),
            new CIString("docProps/app.xml"),
            new CIString("docProps/custom.xml"),
            new CIString("docProps/thumbnail.jpeg"),
            new CIString("ppt/metadata"),
        ];

        /// <summary>
        /// Cache filled by GetSingleton on a hit and overwritten by SetSingleton; patterns that
        /// find no entry are not stored, so they are searched again on each call.
        /// </summary>
        private readonly Dictionary<ContentPathPattern, DocumentEntry> _singletons = new Dictionary<ContentPathPattern, DocumentEntry>();

        internal PowerPointPresentation(Document doc)
        {
            this.Doc = doc;
        }

        /// <summary>
        /// The chained constructor builds the Document first, so the stream and zip are stored only
        /// once parsing has succeeded.
        /// </summary>
        private PowerPointPresentation(Stream stream, ZipArchive zipFile) : this(DisposeOnFailure(zipFile, () => new Document(zipFile.Entries)))
        {
            _stream = stream;
            _zipFile = zipFile;
        }

        /// <summary>
        /// The zip is opened with the default read mode, and this instance owns the stream until
        /// Dispose.
        /// </summary>
        public PowerPointPresentation(Stream stream) : this(stream, DisposeOnFailure(stream, () => new ZipArchive(stream))) { }

        // When a constructor throws, its caller has nothing to dispose, so the stream or zip opened
        // for it is closed here (disposing the zip closes its stream).
        private static T DisposeOnFailure<T>(IDisposable opened, Func<T> make)
        {
            try
            {
                return make();
            }
            catch
            {
                opened.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The wrapping MemoryStream becomes owned by the new instance.
        /// </summary>
        public PowerPointPresentation(byte[] bytes) : this(new MemoryStream(bytes)) { }

        /// <summary>
        /// The file stays open until this instance is disposed.
        /// </summary>
        public PowerPointPresentation(string fileName) : this(File.OpenRead(fileName)) { }

        public static PowerPointPresentation Compile(IEnumerable<string> files)
        {
            // Each file is opened only when Compile reaches it in the sequence.
            return Compile(files.Select(f => (Func<PowerPointPresentation>)(() => new PowerPointPresentation(f))));
        }

        public static PowerPointPresentation Compile(IEnumerable<byte[]> files)
        {
            return Compile(files.Select(f => (Func<PowerPointPresentation>)(() => new PowerPointPresentation(f))));
        }

        /// <summary>
        /// Merge multiple presentations from the given sources. Note that each Func() should produce a separate and
        /// disposable instance of PowerPointPresentation.
        /// </summary>
        public static PowerPointPresentation Compile(IEnumerable<Func<PowerPointPresentation>> sources)
        {
            // The first source becomes the result and is kept open. Every later source is opened,
            // merged into it and disposed at the end of its iteration. If sources is empty, the
            // loop never runs and null is returned.
            PowerPointPresentation? result = null;
            try
            {
                foreach (var s in sources)
                {
                    if (result is null)
                    {
                        result = s();
                    }
                    else
                    {
                        using var resource = s();
                        result.Merge(resource);
                    }
                }
            }
            catch
            {
                // A failure in any factory or merge disposes the partial result before rethrowing;
                // a source that failed to build has nothing to dispose.
                result?.Dispose();
                throw;
            }

            return result!;
        }

        private void Save(ZipArchive outputFile)
        {
            // Writes every document entry into the new archive.
            Doc.DumpEntries(outputFile);
        }

        public void Save(Stream outputStream)
        {
            // Disposing the archive writes its central directory; the archive also closes
            // outputStream, because it is not opened with leaveOpen.
            using (ZipArchive zip = new(outputStream, ZipArchiveMode.Create))
            {
                Save(zip);
            }
        }

        public byte[] Save()
        {
            using MemoryStream mem = new();
            Save(mem);
            // ToArray still works after the archive has closed mem.
            return mem.ToArray();
        }

        public void Save(string fileName)
        {
            using var fileStream = File.Create(fileName);
            Save(fileStream);
        }

        internal PresentationEntryXml PresentationXml
        {
            get
            {
                if (_presentationXml != null)
                {
                    return _presentationXml;
                }

                // Assumes ppt/presentation.xml exists; the wrapper pairs the part with its
                // relationships entry.
                _presentationXml = new(Doc.FindEntry(new("ppt/presentation.xml"))!, Doc.FindRelsEntryFor(new("ppt/presentation.xml")));
                return _presentationXml;
            }
        }

        /// <summary>
        /// Assumes the content-types part is present.
        /// </summary>
        internal ContentTypesXml ContentTypesXml => Doc.ContentTypesXml!;

        private AppXml? AppXml => Doc.AppXml;

        internal TableStylesXml? TableStylesXml
        {
            get
            {
                if (_tableStylesXml != null)
                {
                    return _tableStylesXml;
                }
                var entry = Doc.FindEntry(new CIString("ppt/tableStyles.xml"));
                if (entry is null) return null;

                _tableStylesXml = new TableStylesXml(entry);
                return _tableStylesXml;
            }
        }

        internal CommentAuthors2018Xml? CommentAuthors2018Xml
        {
            get
            {
                if (_commentAuthors2018Xml != null)
                {
                    return _commentAuthors2018Xml;
                }
                // The 2018 comment-authors part is read from ppt/authors.xml; when it is absent
                // the property returns null and is checked again on the next call.
                var entry = Doc.FindEntry(new CIString("ppt/authors.xml"));
                if (entry is null) return null;

            _commentAuthors2018Xml = new CommentAuthors2018Xml(entry);
                return _commentAuthors2018Xml;
            }
        }

        internal ViewPropsEntryXml? ViewPropsXml
        {
            get
            {
                if (_viewPropsXml != null) return _viewPropsXml;
                var entry = Doc.FindEntry(new CIString("ppt/viewProps.xml"));
                if (entry == null)
                {
                    return null;
                }

                // The viewProps wrapper also takes the part's relationships, so RemoveRels can
                // drop slide links from it.
                _viewPropsXml = new(entry, Doc.FindRelsEntryFor(new("ppt/viewProps.xml")));
                return _viewPropsXml;
            }
        }

        public IEnumerable<PowerPointSlide> Slides
        {
            get
            {
                // Slides are the slide-type rel refs of presentation.xml in their listed order;
                // each index is the position among slide refs only, so other rel types do not
                // shift it.
                _slides ??= PresentationXml.RelRefs.Where(r => r.Rel.Type == RelType.Slide)
                    .Select((rr, index) => new PowerPointSlide(this, rr, index, null)).ToList();
                return _slides.AsReadOnly();
            }
        }

        public IEnumerable<PowerPointSection> Sections
        {
            // Passes through to the presentation.xml wrapper, so setting sections rewrites that
            // part.
            get => PresentationXml.Sections;
            set => PresentationXml.Sections = value;
        }
        private IEnumerable<SlideMasterEntryXml> SlideMasterXmls
        {
            get
            {
                if (_slideMasters != null)
                {
                    return _slideMasters.AsReadOnly();
                }

                // Every entry typed as a slide master is wrapped together with its own
                // relationships entry.
                var xmls = Doc.AllEntries()
                    .Where(e => e.EntryType == DocumentEntryType.SlideMaster)
                    .Select(c => new SlideMasterEntryXml(
                        c,
                        Doc.FindRelsEntryFor(c.ContentPath)));
                _slideMasters = xmls.ToList();
                return _slideMasters.AsReadOnly();
            }
        }

        internal DocumentEntry? GetSingleton(ContentPathPattern pattern)
        {
            // A cached hit is returned without checking whether the entry is still in the Doc.
            if (_singletons.TryGetValue(pattern, out var result))
            {
                return result;
            }

            // Takes the first entry, in AllEntries order, whose path matches the pattern.
            result = Doc.AllEntries().FirstOrDefault(e => pattern.IsMatch(e.ContentPath));
            if (result == null)
            {
                return null;
            }

            _singletons[pattern] = result;
            return result;
        }

        internal void SetSingleton(ContentPathPattern pattern, DocumentEntry entry)
        {
            _singletons[pattern] = entry;
        }

        internal SlideMasterEntryXml MasterXml(CIString masterPath)
        {
            // Builds a fresh, uncached wrapper on every call and assumes the master part exists.
            return new SlideMasterEntryXml(Doc.FindEntry(masterPath)!, Doc.FindRelsEntryFor(masterPath));
        }

        public void Dispose()
        {
            // The zip is closed before the stream, and both fields are set to null, so a repeated
            // Dispose does nothing. The Doc itself is not disposed.
            if (_zipFile != null)
            {
                _zipFile.Dispose();
                _zipFile = null;
            }
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }

        public void DumpGraph(string outputFileName)
        {
            Doc.DumpGraph(outputFileName);
        }

        public static bool IsDiscarded(CIString contentPath)
        {
            // Matches paths that begin with [trash], or with ppt/comments/comment followed by
            // digits and then xml, for example ppt/comments/comment3.xml.
            if (contentPath.IsMatch(@"^(\[trash]|ppt/comments/comment[0-9]*.xml)"))
            {
                return true;
            }
            return DiscardedPaths.Contains(contentPath);
        }

        public static bool IsSingleton(CIString contentPath)
        {
            // Handout and notes master parts count as singletons by prefix; the other singletons
            // must equal a listed path.
            return contentPath.IsMatch("^ppt/(handout|notes)Masters")
                || SingletonPaths.Contains(contentPath);
        }

        /// <summary>
        /// Lazily built set of taken local ids. After it is first built, it changes only when
        /// DispenseId adds to it; InvalidateCachedMembers leaves it intact.
        /// </summary>
        private HashSet<uint>? _usedIds;

        private HashSet<uint> UsedIds
        {
            get
            {
                if (_usedIds is not null) return _usedIds;
                // Takes the local ids of presentation.xml's rel refs together with those of every
                // slide master's rel refs.
                _usedIds = PresentationXml.RelRefs
                    .Concat(SlideMasterXmls.SelectMany(sm => sm.RelRefs))
                    .Select(rr => rr.LocalId)
                    .ToHashSet();
                return _usedIds;
            }
        }

        private bool IsIdUsed(uint id)
        {
            return UsedIds.Contains(id);
        }

        /// <summary>
        /// Dispenses the next unused id within the given range.
        /// </summary>
        public uint DispenseId(uint minimum, uint maximum)
        {
            // A cursor inside the range gets two passes: one from the cursor up to maximum, then
            // one wrapping around from minimum. A cursor outside the range, or equal to maximum,
            // restarts at minimum with a single pass.
            int maxTrials = 2;
            if (_lastDispensedId < minimum || _lastDispensedId >= maximum)
            {
                _lastDispensedId = minimum;
                maxTrials = 1;
            }
            for (int trial = 0; trial < maxTrials; trial++)
            {
                // The increment comes before the check, so minimum itself is never returned.
                // Example: range 256..300 with a cursor of 0 resets to 256 and tries 257 first.
                while (++_lastDispensedId <= maximum && IsIdUsed(_lastDispensedId))
                {
                }

                if (_lastDispensedId <= maximum) break;
                // Example: range 10..12 with 11 and 12 taken and a fresh cursor: the only pass
                // reaches 13 and the exception is thrown.
                if (trial == maxTrials - 1)
                {
                    throw new InvalidDocumentException($"Couldn't get any id in range {minimum},{maximum}");
                }

                _lastDispensedId = minimum;
            }

            // The id is recorded at once, so the next call skips it even before it appears in any
            // part.
            UsedIds.Add(_lastDispensedId);
            return _lastDispensedId;
        }

        private IEnumerable<Compilation.IMergeEntry> MergeEntries()
        {
            foreach (var entry in Doc.AllEntries())
            {
                // The order of these checks matters. Parts that have wrappers are matched before
                // the singleton test, so presentation.xml goes through its wrapper even though it
                // is listed as a singleton. The singleton test comes before the discard test.
                // Discarded parts yield nothing.
                if (entry == PresentationXml?.Entry)
                {
                    yield return PresentationXml;
                }
                else if (entry == ContentTypesXml?.Entry)
                {
                    yield return ContentTypesXml;
                }
                else if (entry == TableStylesXml?.Entry)
                {
                    yield return TableStylesXml;
                }
                else if (entry == CommentAuthors2018Xml?.Entry)
                {
                    yield return CommentAuthors2018Xml;
                }
                else if (entry == AppXml?.Entry)
                {
                    yield return AppXml;
                }
                else if (IsSingleton(entry.ContentPath))
                {
                    yield return new Compilation.SingletonMergeEntry(entry);
                }
                else if (!IsDiscarded(entry.ContentPath))
                {
                    yield return Compilation.CoexistentEntry.Create(entry);
                }
            }
        }

        /// <summary>
        /// Deleted all slides and related parts.
        /// Not including section list, and (?) media and embedded resources that are no longer referenced.
        /// </summary>
        public void RemoveAllSlides()
        {
            var removed = new HashSet<CIString>();
            // The list is copied first, so removing entries later cannot disturb the enumeration.
            foreach (var s in Slides.ToList())
            {
                var slideCP = s.SlideXml.Entry.ContentPath;
                var slideRelsCP = Document.RelsContentPath(slideCP);
                if (Doc.FindEntry(slideRelsCP) is { } slideRelsEntry)
                {
                    foreach (var r in new RelsXml(slideRelsEntry).Rels)
                    {
                        // External targets are not package parts, so only internal relationships
                        // can name parts to remove.
                        if (r.Mode != RelMode.Internal) continue;
                        if (r.Type == RelType.NotesSlide || r.Type == RelType.Tags || r.Type == RelType.Comments2018)
                        {
                            // The notes, tags and 2018-comment parts of the slide are removed
                            // together with their relationships parts.
                            removed.Add(r.TargetContentPath);
                            removed.Add(Document.RelsContentPath(r.TargetContentPath));
                        }
                    }
                    removed.Add(slideRelsCP);
                }
                removed.Add(slideCP);
            }

            // Paths are gathered into a set and removed afterwards, so a part shared by several
            // slides is removed once, and paths that no longer exist are skipped.
            foreach (var p in removed)
            {
                if (Doc.FindEntry(p) != null) Doc.RemoveEntry(p);
            }

            // After the parts are gone, the links to them are removed from presentation.xml and
            // viewProps, and content-type overrides left without a part are dropped.
            this.PresentationXml.RemoveRels(r => r.Type == RelType.Slide);
            this.PresentationXml.RemoveMultiSlideData();
            this.ViewPropsXml?.RemoveRels(r => r.Type == RelType.Slide);
            this.Doc.RemoveUnusedContentTypeOverrides();

            // Clears the cached slide list so Slides rebuilds from the updated presentation.xml.
            InvalidateCachedMembers();
        }

        public void Merge(PowerPointPresentation presentation)
        {
            // Both packages are prepared before staging. The source must stay undisposed until
            // Merge returns, because the deferred actions still read from it.
            Doc.PrepareForMerge();
            presentation.Doc.PrepareForMerge();

            var stager = new Compilation.MergeStager(presentation, this);
            var actions = new List<Action>();
            foreach (var entry in presentation.MergeEntries())
            {
                // Each entry stages its changes, and may return an action that is deferred until
                // every entry has been staged.
                if (entry.MergeInto(stager) is { } act)
                {
                    actions.Add(act);
                }
            }

            // The result keeps the larger of the two slide sizes, as decided by SlideSize.Max, and
            // the last view mode is removed before the deferred actions run.
            PresentationXml.SlideSize = SlideSize.Max(PresentationXml.SlideSize, presentation.PresentationXml.SlideSize);
            this.ViewPropsXml?.RemoveLastViewMode();

            foreach (var a in actions) a();

            InvalidateCachedMembers();
        }

        private void InvalidateCachedMembers()
        {
            _slides = null;
            _slideMasters = null;
        }

        /// <summary>
        /// Exposed just for unit tests.
        /// </summary>
        public static PowerPointPresentation Compile(IEnumerable<PowerPointPresentation> presentations)
        {
            PowerPointPresentation? result = null;
            foreach (var pres in presentations)
            {
                if (result is null)
                {
                    result = pres;
                }
                else
                {
                    result.Merge(pres);
                }
            }
            return result!;
        }

        public IReadOnlyList<string> Validate()
        {
            // Package integrity problems come first, followed by duplicate-id problems.
            return Doc.FindIntegrityProblems().Concat(FindDuplicateIdProblems()).ToList();
        }

        public bool IsValid()
        {
            return Validate().Count == 0;
        }

        private IEnumerable<string> FindDuplicateIdProblems()
        {
            // Groups the non-zero local ids of presentation.xml's rel refs. Example: ids 256, 257
            // and 256 give one message for 256; ids of 0 are ignored.
            return from problem in
                       (from rr in PresentationXml.RelRefs
                        select rr.LocalId into id
                        where id != 0
                        group id by id into grp
                        where grp.Count() > 1
                        select grp)
                   select $"ppt/presentation.xml: duplicate sldId/sldMasterId value {problem.Key}";
        }

        public void Repair()
        {
            // The package is repaired first, then table styles, comment authors, presentation.xml
            // and each slide.
            Doc.Repair();
            TableStylesXml?.Repair();
            CommentAuthors2018Xml?.Repair();
            PresentationXml.Repair();
            foreach (var s in Slides)
            {
                s.Repair();
            }
            // There is nothing to be done in slide masters or layouts. They're most safe as they are.
        }

        /// <summary>
        /// Google Slides might generate an invalid element which can be removed safely.
        /// Returns true if removed.
        /// </summary>
        public bool RemoveGoogleMetadata()
        {
            return PresentationXml.RemoveGoogleMetadata(Doc);
        }

        public void RemoveDuplicateCustomXml()
        {
            PresentationXml.RemoveDuplicateCustomXml(Doc);
            // Runs the same package-level salvage as Salvage, but without rebuilding the wrappers
            // or salvaging individual parts.
            Doc.Salvage();
        }

        public void Salvage()
        {
            // Duplicate custom XML is removed before the package-level salvage.
            PresentationXml.RemoveDuplicateCustomXml(Doc);
            Doc.Salvage();
            // The package-level salvage may drop relationships, so the part wrappers are read
            // again from the salvaged package.
            _presentationXml = null;
            InvalidateCachedMembers();
            // These getters now build fresh wrappers over the salvaged package before each wrapper
            // salvages its own part.
            TableStylesXml?.Salvage();
            CommentAuthors2018Xml?.Salvage();
            PresentationXml.Salvage();

            foreach (var s in Slides)
            {
                s.Salvage();
            }

            // Chart error bars are stripped last, after the slides have been salvaged.
            RemoveChartErrorBars();
        }

        private void RemoveChartErrorBars()
        {
            var chartXmlCP = new ContentPathPattern(new CIString("ppt/charts/chart"), new CIString(".xml"));
            // Only chart parts that hold parsed XML are visited.
            var chartParts = Doc.AllEntries().Where(e => chartXmlCP.IsMatch(e.ContentPath) && e.XDocument != null);
            foreach (var part in chartParts)
            {
                // The matches are collected into a list first, because removing elements while
                // Descendants is still being enumerated would cut the traversal short.
                var errBarElms = part.XDocument!.Descendants(XNames.ResolveOoXName("c:errBars")).ToList();
                if (errBarElms.Count > 0)
                {
                    foreach (var errBarElm in errBarElms)
                    {
                        errBarElm.Remove();
                    }

                    // A part is saved only when some error-bar element was removed from it.
                    part.SaveXml();
                }
            }
        }

        private static bool IgnoreTypeface(string typeface)
        {
            // Skips empty values and theme font references; for example +mn-lt and +mj-ea are
            // skipped, while Arial is kept.
            return string.IsNullOrEmpty(typeface) || typeface.StartsWith("+mn-") || typeface.StartsWith("+mj-");
        }

        public bool EmbedTrueTypeFonts => PresentationXml.EmbedTrueTypeFonts;

        /// <summary>
        /// Returns a distinct list of typeface names across the entire document.
        /// Doesn't return 'latin' typefaces altered by theme, such as +mn-lt, +mj-lt et al.
        /// Nor does it return empty typefaces.
        /// </summary>
        public IEnumerable<string> Typefaces()
        {
            // Scans every .xml entry with a parsed root, including the root element itself, for
            // latin elements in the XNames.A namespace. Distinct compares names case-sensitively.
            return (from part in Doc.AllEntries().Where(e => e.ContentPath.EndsWith(".xml"))
                    let xmlRoot = part.XDocument?.Root
                    where xmlRoot is not null
                    from descendant in xmlRoot.DescendantsAndSelf()
                    where descendant.Name.Namespace == XNames.A && descendant.Name.LocalName == "latin"
                    let tf = descendant.AttributeValue("typeface")
                    where !IgnoreTypeface(tf)
                    select tf).Distinct();
        }

        public void ConvertToSlideShow()
        {
            // Changes only the content-type override of presentation.xml; no part content is
            // modified.
            Doc.ChangeContentTypeOverride("ppt/presentation.xml",
                "application/vnd.openxmlformats-officedocument.presentationml.slideshow.main+xml");
        }

        public void ClearFontTypeFlags()
        {
            Doc.ClearFontTypeFlags();
        }

        public void RemoveMarkAsFinal()
        {
            Doc.CustomXml?.RemoveMarkAsFinal();
        }

        public void RemoveMacros()
        {
            var contentType = Doc.ContentTypesXml!.GetOverride(new CIString("ppt/presentation.xml"));
            // Returns without changes unless presentation.xml is declared with the macro-enabled
            // content type.
            if (contentType != "application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml")
            {
                return;
            }
            Doc.ContentTypesXml!.ChangeOverride(new CIString("ppt/presentation.xml"),
                "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml");
            var presRels = new RelsXml(Doc.FindRelsEntryFor(new CIString("ppt/presentation.xml")));
            // The matching relationships are copied to a list before each target part and its
            // relationship are removed, so the collection is not enumerated while it changes.
            foreach (var r in presRels.Rels.Where(r => r.TypeUri == "http://schemas.microsoft.com/office/2006/relationships/vbaProject").ToList())
            {
                Doc.RemoveEntry(r.TargetContentPath);
                r.Remove();
            }
            // Drops content-type overrides for the macro parts that were just removed.
            Doc.RemoveUnusedContentTypeOverrides();
        }

        /// <summary>
        /// A new view is created on each access, and it reads values live from the Doc.
        /// </summary>
        public PowerPointPresentationProperties Properties => new(this);

        /// <summary>
        /// Returns an empty sequence when the package has no authors part.
        /// </summary>
        public IEnumerable<CommentAuthor2018> CommentAuthors => CommentAuthors2018Xml?.Authors ?? Enumerable.Empty<CommentAuthor2018>();

        public int CountMasters => SlideMasterXmls.Count();

        /// <summary>
        /// Counts layout entries directly in the package, so it does not depend on the slide-master
        /// cache.
        /// </summary>
        public int CountLayouts => Doc.AllEntries().Count(e => e.EntryType == DocumentEntryType.SlideLayout);
    }

    /// <summary>
    /// Read-only package metadata plus slide dimensions; values missing from the core or app parts
    /// come back as null.
    /// </summary>
    public class PowerPointPresentationProperties
    {
        private readonly PowerPointPresentation _pres;

        public PowerPointPresentationProperties(PowerPointPresentation presentation)
        {
            _pres = presentation;
        }

        private CoreXml? Core => _pres.Doc.CoreXml;
        private AppXml? App => _pres.Doc.AppXml;

        public string? Creator => Core?.Creator;
        public string? LastModifiedBy => Core?.LastModifiedBy;
        public string? Revision => Core?.Revision;
        public DateTime? LastPrinted => Core?.LastPrinted;
        public DateTime? Created => Core?.Created;
        public DateTime? Modified => Core?.Modified;
        public decimal? AppVersion => App?.AppVersion;

        public int WidthEmu
        {
            get => _pres.PresentationXml.SlideSize.Width;
            // Keeps the current height and replaces the whole slide size.
            set => _pres.PresentationXml.SlideSize = new(value, HeightEmu);
        }

        public int HeightEmu
        {
            get => _pres.PresentationXml.SlideSize.Height;
            // Keeps the current width and replaces the whole slide size.
            set => _pres.PresentationXml.SlideSize = new(WidthEmu, value);
        }
    }

    public class PowerPointSection
    {
        public PowerPointSection(Guid id, string name, IEnumerable<uint> slideIds)
        {
            Id = id;
            Name = name;
            SlideIds = slideIds;
        }

        /// <summary>
        /// A section made this way gets a freshly generated id.
        /// </summary>
        public PowerPointSection(string name, IEnumerable<uint> slideIds) : this(Guid.NewGuid(), name, slideIds) { }

        public Guid Id { get; }
        public string Name { get; }
        public IEnumerable<uint> SlideIds { get; }

        public PowerPointSection WithSlideIds(IEnumerable<uint> slideIds)
        {
            // Keeps the section's id and name, and copies the given ids so later changes to the
            // source sequence do not leak in.
            return new PowerPointSection(Id, Name, slideIds.ToList());
        }

        internal PowerPointSection RemapSlideIds(Dictionary<uint, uint> updatedSlideIds)
        {
            // Ids found in the map are replaced and others are kept, for example {256→300} turns
            // [256, 257] into [300, 257]; the section also gets a new Guid.
            return new PowerPointSection(Guid.NewGuid(), Name,
                SlideIds.Select(s => updatedSlideIds.TryGetValue(s, out var s2) ? s2 : s).ToList());
        }

        internal static PowerPointSection Parse(XElement sectionXml)
        {
            // The name and id attributes are required; a missing attribute throws here.
            var name = sectionXml.Attribute("name")!.Value;
            var id = new Guid(sectionXml.Attribute("id")!.Value);
            List<uint> slideIds = new();
            foreach (var sldIdXml in sectionXml.JumpDownMany("p14:sldIdLst", "p14:sldId"))
            {
                // sldId values that do not parse as uint are skipped, not reported.
                if (uint.TryParse(sldIdXml.Attribute("id")!.Value, out var id2))
                {
                    slideIds.Add(id2);
                }
            }

            return new PowerPointSection(id, name, slideIds);
        }

        internal XElement ToXml()
        {
            XNamespace p14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";
            XElement sldIdLst = new(p14 + "sldIdLst");
            foreach (var id in SlideIds)
            {
                sldIdLst.Add(new XElement(p14 + "sldId", new XAttribute("id", (int)id)));
            }
            return new XElement(p14 + "section",
                new XAttribute("name", Name),
                new XAttribute("id", Id.ToString("B").ToUpperInvariant()),
                sldIdLst);
        }
    }
}
