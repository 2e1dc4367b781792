/*
 * TestDeck writes each part of a small .pptx package as XML text into a dictionary keyed by part
 * path, lets a caller's tweak alter that dictionary, then zips it in memory. The tests open these
 * bytes as a PowerPointPresentation and act on slides, notes, sections, pictures and package
 * parts. Most then save and reopen, so the assertions see what was actually written. Validate and
 * IsValid check package integrity after changes, and Repair or Salvage clean up packages that
 * Tweaked and AddPart break on purpose. Rich, Para and Plain turn test text into IRichText and
 * back; DocumentsTests uses them too.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using BRIVIREN.PowerPoint;
using BRIVIREN.PowerPoint.MatchingFactors;
using BRIVIREN.PowerPoint.Rich;

namespace Program.Tests;

/// <summary>
/// Builds small, valid .pptx packages for the BRIVIREN.PowerPoint tests.
/// </summary>
internal static class TestDeck
{
    /// <summary>
    /// Declares the a, r and p prefixes that every slide, master, layout and notes part here uses.
    /// </summary>
    const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
    /// <summary>
    /// Relationship type prefix; Rels prepends it unless a type already starts with "http".
    /// </summary>
    const string Rt = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    const string Ct = "application/vnd.openxmlformats-officedocument.presentationml.";
    const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

    /// <summary>
    /// Null Notes means the slide gets no notes slide part, and an empty Body means no text box.
    /// </summary>
    public record Slide(string Title, string? Notes = null, string Body = "");

    /// <summary>
    /// Ids run rId1, rId2, … in argument order, so the order a caller passes decides each
    /// relationship's id.
    /// </summary>
    static string Rels(params (string type, string target)[] rels) =>
        Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
        string.Concat(rels.Select((r, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{(r.type.StartsWith("http") ? r.type : Rt + r.type)}\" Target=\"{r.target}\"/>")) + "</Relationships>";

    /// <summary>
    /// A shape with its own cNvPr id and name, a placeholder only when ph is non-empty, a fixed x
    /// offset and size, and one run of text. The text is inserted as-is, so it must already be
    /// valid XML content.
    /// </summary>
    static string Sp(int id, string name, string ph, string text, int y) =>
        $"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"{name}\"/><p:cNvSpPr/><p:nvPr>{(ph == "" ? "" : $"<p:ph type=\"{ph}\"/>")}</p:nvPr></p:nvSpPr>" +
        $"<p:spPr><a:xfrm><a:off x=\"838200\" y=\"{y}\"/><a:ext cx=\"10515600\" cy=\"1325563\"/></a:xfrm></p:spPr>" +
        $"<p:txBody><a:bodyPr/><a:lstStyle/><a:p><a:r><a:rPr lang=\"en-US\"/><a:t>{text}</a:t></a:r></a:p></p:txBody></p:sp>";

    /// <summary>
    /// Wraps shapes in cSld/spTree after the group-shape properties that the tree needs, with id 1
    /// and an empty name.
    /// </summary>
    static string Tree(string shapes) =>
        "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>" + shapes + "</p:spTree></p:cSld>";

    /// <summary>
    /// A minimal theme whose only typeface is Arial, which TypefacesSkipPartsThatAreNotXml expects
    /// back.
    /// </summary>
    const string Theme = Head + "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"T\"><a:themeElements><a:clrScheme name=\"C\"/><a:fontScheme name=\"F\"><a:majorFont><a:latin typeface=\"Arial\"/></a:majorFont><a:minorFont><a:latin typeface=\"Arial\"/></a:minorFont></a:fontScheme><a:fmtScheme name=\"S\"/></a:themeElements></a:theme>";

    /// <summary>
    /// A deck with one master, one layout and the given slides; sections as (name, slide indexes).
    /// </summary>
    public static byte[] Build(IEnumerable<Slide> slides, (string name, int[] slides)[]? sections = null, string layoutName = "Title", Action<Dictionary<string, string>>? tweak = null)
    {
        // Materialised once because the slides are counted and indexed more than once.
        var list = slides.ToList();
        var files = new Dictionary<string, string>();
        // Parts that every deck has; overrides for slides and notes parts are added as those parts
        // are made.
        var overrides = new List<(string, string)>
        {
            ("/ppt/presentation.xml", Ct + "presentation.main+xml"),
            ("/ppt/slideMasters/slideMaster1.xml", Ct + "slideMaster+xml"),
            ("/ppt/slideLayouts/slideLayout1.xml", Ct + "slideLayout+xml"),
            ("/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml"),
            ("/docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml"),
            ("/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml"),
        };
        // Root relationships: office document rId1, core properties rId2, extended properties
        // rId3. The core-properties type is given in full because it is not under Rt.
        files["_rels/.rels"] = Rels(("officeDocument", "ppt/presentation.xml"), ("http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "docProps/core.xml"), ("extended-properties", "docProps/app.xml"));
        files["docProps/app.xml"] = Head + "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Application>Test</Application><AppVersion>16.0000</AppVersion></Properties>";
        files["docProps/core.xml"] = Head + "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><dc:creator>Tester</dc:creator><dcterms:created xsi:type=\"dcterms:W3CDTF\">2024-01-02T03:04:05Z</dcterms:created></cp:coreProperties>";
        files["ppt/theme/theme1.xml"] = Theme;
        // The layout list's r:id rId1 matches the slide layout, which is the first relationship
        // written for the master on the next line.
        files["ppt/slideMasters/slideMaster1.xml"] = Head + $"<p:sldMaster {Ns}>{Tree(Sp(2, "Title Placeholder 1", "title", "Master title", 365125))}<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/><p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>";
        files["ppt/slideMasters/_rels/slideMaster1.xml.rels"] = Rels(("slideLayout", "../slideLayouts/slideLayout1.xml"), ("theme", "../theme/theme1.xml"));
        // layoutName lets a test build a layout that differs from "Title" and so cannot be shared
        // in a merge.
        files["ppt/slideLayouts/slideLayout1.xml"] = Head + $"<p:sldLayout {Ns}><p:cSld name=\"{layoutName}\"><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld></p:sldLayout>";
        files["ppt/slideLayouts/_rels/slideLayout1.xml.rels"] = Rels(("slideMaster", "../slideMasters/slideMaster1.xml"));

        var presRels = new List<(string, string)> { ("slideMaster", "slideMasters/slideMaster1.xml"), ("theme", "theme/theme1.xml") };
        var sldIds = new StringBuilder();
        // A notes master is made only when some slide has notes, so a deck of bare slides has
        // none, which NotesOnADeckWithoutNotesMasterCreatesOne needs.
        var anyNotes = list.Any(s => s.Notes != null);
        if (anyNotes)
        {
            files["ppt/notesMasters/notesMaster1.xml"] = Head + $"<p:notesMaster {Ns}>{Tree(Sp(2, "Notes Placeholder 1", "body", "", 4400550))}<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/></p:notesMaster>";
            files["ppt/notesMasters/_rels/notesMaster1.xml.rels"] = Rels(("theme", "../theme/theme1.xml"));
            overrides.Add(("/ppt/notesMasters/notesMaster1.xml", Ct + "notesMaster+xml"));
        }
        for (var i = 0; i < list.Count; i++)
        {
            var n = i + 1;
            // The title shape is id 2, "Title 1". The text box, id 3 "TextBox 2" with no
            // placeholder, is added only for a non-empty Body.
            var shapes = Sp(2, "Title 1", "title", list[i].Title, 365125) + (list[i].Body == "" ? "" : Sp(3, "TextBox 2", "", list[i].Body, 2000000));
            // Replaces the closing cSld tag, so the creation id extension becomes cSld's last
            // child. Its value is 1000 + n, so every built deck numbers its slides the same way.
            var creationId = $"<p:extLst><p:ext uri=\"{{BB962C8B-B14F-4D97-AF65-F5344CB8AC3E}}\"><p14:creationId xmlns:p14=\"http://schemas.microsoft.com/office/powerpoint/2010/main\" val=\"{1000 + n}\"/></p:ext></p:extLst></p:cSld>";
            files[$"ppt/slides/slide{n}.xml"] = Head + $"<p:sld {Ns}>{Tree(shapes).Replace("</p:cSld>", creationId)}<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>";
            // The layout is each slide's rId1; a notes slide, when present, becomes rId2.
            var slideRels = new List<(string, string)> { ("slideLayout", "../slideLayouts/slideLayout1.xml") };
            if (list[i].Notes is { } notes)
            {
                slideRels.Add(("notesSlide", $"../notesSlides/notesSlide{n}.xml"));
                // The notes text goes into a body placeholder, and the notes slide's rels point at
                // the notes master and back at its slide.
                files[$"ppt/notesSlides/notesSlide{n}.xml"] = Head + $"<p:notes {Ns}>{Tree(Sp(2, "Notes Placeholder 2", "body", notes, 4400550))}</p:notes>";
                files[$"ppt/notesSlides/_rels/notesSlide{n}.xml.rels"] = Rels(("notesMaster", "../notesMasters/notesMaster1.xml"), ("slide", $"../slides/slide{n}.xml"));
                overrides.Add(($"/ppt/notesSlides/notesSlide{n}.xml", Ct + "notesSlide+xml"));
            }
            files[$"ppt/slides/_rels/slide{n}.xml.rels"] = Rels(slideRels.ToArray());
            overrides.Add(($"/ppt/slides/slide{n}.xml", Ct + "slide+xml"));
            presRels.Add(("slide", $"slides/slide{n}.xml"));
            // presRels already holds the master (rId1) and the theme (rId2), and each slide is
            // appended before its sldId is written, so Count is that slide's id. Slide 1 gets id
            // 257 with rId3, and slide 2 gets id 258 with rId4.
            sldIds.Append($"<p:sldId id=\"{256 + n}\" r:id=\"rId{presRels.Count}\"/>");
        }
        var notesMasterId = "";
        if (anyNotes)
        {
            // Added after all the slides, so with two slides the notes master is rId5.
            presRels.Add(("notesMaster", "notesMasters/notesMaster1.xml"));
            notesMasterId = $"<p:notesMasterIdLst><p:notesMasterId r:id=\"rId{presRels.Count}\"/></p:notesMasterIdLst>";
        }
        // Sections name slides by 0-based index i, written as sldId 257 + i, the same id the slide
        // loop gave slide n = i + 1. Each section gets a new GUID as its id.
        var sectionXml = sections == null ? "" :
            "<p:extLst><p:ext uri=\"{521415D9-36F7-43E2-AB2F-B90AF26B5E84}\"><p14:sectionLst xmlns:p14=\"http://schemas.microsoft.com/office/powerpoint/2010/main\">" +
            string.Concat(sections.Select(s => $"<p14:section name=\"{s.name}\" id=\"{{{Guid.NewGuid().ToString().ToUpperInvariant()}}}\"><p14:sldIdLst>{string.Concat(s.slides.Select(i => $"<p14:sldId id=\"{257 + i}\"/>"))}</p14:sldIdLst></p14:section>")) +
            "</p14:sectionLst></p:ext></p:extLst>";
        // Children follow schema order: master list, notes master list, slide list, slide size,
        // notes size, then the extension list.
        files["ppt/presentation.xml"] = Head + $"<p:presentation {Ns}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>{notesMasterId}<p:sldIdLst>{sldIds}</p:sldIdLst><p:sldSz cx=\"12192000\" cy=\"6858000\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/>{sectionXml}</p:presentation>";
        files["ppt/_rels/presentation.xml.rels"] = Rels(presRels.ToArray());
        files["[Content_Types].xml"] = Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            string.Concat(overrides.Select(o => $"<Override PartName=\"{o.Item1}\" ContentType=\"{o.Item2}\"/>")) + "</Types>";
        // Runs last, so the tweak sees every part, content types and rels included, and can add,
        // rename or corrupt any of them.
        tweak?.Invoke(files);

        using var mem = new MemoryStream();
        // The inner block disposes the archive, which writes the zip's central directory. That
        // also closes mem, but ToArray still works on a closed MemoryStream.
        using (var zip = new ZipArchive(mem, ZipArchiveMode.Create))
        {
            foreach (var (path, text) in files)
            {
                // UTF8Encoding(false) writes no byte-order mark.
                using var w = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
                w.Write(text);
            }
        }
        return mem.ToArray();
    }

    public static byte[] Build(params Slide[] slides) => Build(slides, null);

    /// <summary>Rich text that its delegate writes.</summary>
    public sealed class Rich(Action<IRichTextBuilder> write) : IRichText
    {
        /// <summary>
        /// Calls the delegate on every Write, so the same rich text can be written more than once.
        /// </summary>
        public void Write(IRichTextBuilder builder) => write(builder);
    }

    /// <summary>One paragraph of styled runs.</summary>
    public static void Para(IRichTextBuilder b, ParagraphProperties p, params (string text, bool bold, bool italic)[] runs)
    {
        // Each run opens and closes its own style object, and EndStyle receives the same instance
        // that BeginStyle did.
        b.BeginParagraph(p);
        foreach (var (text, bold, italic) in runs)
        {
            RichTextStyle s = new() { Bold = bold, Italic = italic };
            b.BeginStyle(s);
            b.WriteText(text);
            b.EndStyle(s);
        }
        b.EndParagraph();
    }

    public static string Plain(IRichText? text)
    {
        // Null gives "", so a slide without notes compares equal to "" in the Compile tests.
        if (text == null) return "";
        var adapter = new RichTextAdapter(new PlainTextOutput());
        text.Write(adapter);
        // Trim drops the trailing line break that the plain output leaves.
        return adapter.ToMarkup()!.Trim();
    }

    public static string Text(byte[] pptx, string path)
    {
        using var zip = new ZipArchive(new MemoryStream(pptx));
        // GetEntry needs the exact entry name; a missing part yields null, and Open then throws
        // NullReferenceException.
        using var r = new StreamReader(zip.GetEntry(path)!.Open());
        return r.ReadToEnd();
    }

    /// <summary>
    /// Every file name in the saved package.
    /// </summary>
    public static List<string> Entries(byte[] pptx)
    {
        using var zip = new ZipArchive(new MemoryStream(pptx));
        // Names come in archive order, which OpenSaveRoundTripsThroughPathStreamAndBytes checks
        // for the first entry.
        return zip.Entries.Select(e => e.FullName).ToList();
    }
}

public class PowerPointTests
{
    static PowerPointPresentation Open(params TestDeck.Slide[] slides) => new(TestDeck.Build(slides));

    [Fact]
    public void OpenSaveRoundTripsThroughPathStreamAndBytes()
    {
        var bytes = TestDeck.Build(new TestDeck.Slide("One"), new TestDeck.Slide("Two"));
        var file = Path.Combine(Path.GetTempPath(), $"pp-{Guid.NewGuid()}.pptx");
        try
        {
            File.WriteAllText(file, "not a zip");
            Assert.ThrowsAny<InvalidDataException>(() => new PowerPointPresentation(file));
            // Opening with FileShare.None throws IOException if anything still holds the file, so
            // this checks that the failed constructor let go of it.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            // Overwrites the bad file with a good deck, which is then read back by path and, via a
            // stream, from the bytes of a second save.
            using (var fromBytes = new PowerPointPresentation(bytes)) fromBytes.Save(file);
            using var fromPath = new PowerPointPresentation(file);
            using var mem = new MemoryStream();
            fromPath.Save(mem);
            using var fromStream = new PowerPointPresentation(new MemoryStream(mem.ToArray()));
            Assert.Equal(new[] { "One", "Two" }, fromStream.Slides.Select(s => s.AllText()));
            // Save with no argument returns the package bytes, and the first zip entry must be
            // [Content_Types].xml.
            Assert.Equal("[Content_Types].xml", TestDeck.Entries(fromStream.Save())[0]);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void SlidesGiveTextTitleAndNotes()
    {
        using var pres = Open(new TestDeck.Slide("Hello", "Say hello", "Body text"), new TestDeck.Slide("Bye"));
        var slides = pres.Slides.ToList();
        Assert.Equal(2, slides.Count);
        // AllText joins the title and the text box with a space.
        Assert.Equal("Hello Body text", slides[0].AllText());
        Assert.Equal("Hello", slides[0].TitleGuess().Guess);
        Assert.Equal("Say hello", TestDeck.Plain(slides[0].NotesText));
        Assert.Equal("Say hello", TestDeck.Plain(slides[0].NotesBody));
        // A slide without notes gives a null NotesBody, not empty rich text.
        Assert.Null(slides[1].NotesBody);
        Assert.Equal(new[] { 1, 2 }, slides.Select(s => s.SlideNumber));
    }

    [Fact]
    public void NotesAreWrittenAlsoOnSlidesWithoutNotes()
    {
        using var pres = Open(new TestDeck.Slide("A", "old"), new TestDeck.Slide("B"));
        // Slide 2 has no notes part, so assigning NotesBody must create one, with its relationship
        // and content type, for the reopened package to validate.
        pres.Slides.ElementAt(0).NotesBody = new PlainTextInput("new A");
        pres.Slides.ElementAt(1).NotesBody = new PlainTextInput("new B");
        using var reopened = new PowerPointPresentation(pres.Save());
        Assert.Equal(new[] { "new A", "new B" }, reopened.Slides.Select(s => TestDeck.Plain(s.NotesBody)));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void NotesOnADeckWithoutNotesMasterCreatesOne()
    {
        using var pres = Open(new TestDeck.Slide("A"), new TestDeck.Slide("B"));
        // Neither slide has notes and the deck has no notes master; slide 2 is set first.
        pres.Slides.ElementAt(1).NotesBody = new PlainTextInput("notes B");
        pres.Slides.ElementAt(0).NotesBody = new PlainTextInput("notes A");
        var saved = pres.Save();
        // The save must have added a notes master part.
        Assert.Contains("ppt/notesMasters/notesMaster1.xml", TestDeck.Entries(saved));
        using var reopened = new PowerPointPresentation(saved);
        Assert.Equal(new[] { "notes A", "notes B" }, reopened.Slides.Select(s => TestDeck.Plain(s.NotesBody)));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void CompileMergesSlidesNotesSectionsAndReopensAfterNotesEdit()
    {
        // Deck a has both slides in section First, and b has one slide each in Second and Third.
        // Only A1 and B2 have notes.
        var a = TestDeck.Build(new[] { new TestDeck.Slide("A1", "n1"), new TestDeck.Slide("A2") }, new[] { ("First", new[] { 0, 1 }) });
        var b = TestDeck.Build(new[] { new TestDeck.Slide("B1"), new TestDeck.Slide("B2", "n4") }, new[] { ("Second", new[] { 0 }), ("Third", new[] { 1 }) });
        using var merged = PowerPointPresentation.Compile(new[] { a, b });
        // Index 2 is B1, which had no notes part before the merge.
        merged.Slides.ElementAt(2).NotesBody = new PlainTextInput("added");
        using var reopened = new PowerPointPresentation(merged.Save());
        var slides = reopened.Slides.ToList();
        Assert.Equal(new[] { "A1", "A2", "B1", "B2" }, slides.Select(s => s.AllText()));
        // A2 has no notes and reads as "" through TestDeck.Plain.
        Assert.Equal(new[] { "n1", "", "added", "n4" }, slides.Select(s => TestDeck.Plain(s.NotesBody)));
        Assert.Equal(new[] { "First", "Second", "Third" }, reopened.Sections.Select(s => s.Name));
        // Each slide keeps the section it had in its source deck, and the sections follow in deck
        // order.
        Assert.Equal(new[] { "First", "First", "Second", "Third" }, slides.Select(s => s.Section.Name));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void SectionsAreWrittenAndReadBackInSlideOrder()
    {
        using var pres = Open(new TestDeck.Slide("A"), new TestDeck.Slide("B"), new TestDeck.Slide("C"));
        var ids = pres.Slides.Select(s => s.IdInPresentation).ToList();
        // Sections are built from slide ids, not positions.
        pres.Sections = new[] { new PowerPointSection("Intro", ids.Take(1)), new PowerPointSection("Rest", ids.Skip(1)) };
        using var reopened = new PowerPointPresentation(pres.Save());
        Assert.Equal(new[] { "Intro", "Rest" }, reopened.Sections.Select(s => s.Name));
        Assert.Equal(ids.Skip(1), reopened.Sections.Last().SlideIds);
    }

    [Fact]
    public void MergeIntoDeckWithoutSectionsPutsItsSlidesFirstInOrder()
    {
        using var dest = Open(new TestDeck.Slide("A"), new TestDeck.Slide("B"));
        // src has one section S holding both of its slides, while dest has none.
        using var src = new PowerPointPresentation(TestDeck.Build(new[] { new TestDeck.Slide("C"), new TestDeck.Slide("D") }, new[] { ("S", new[] { 0, 1 }) }));
        dest.Merge(src);
        using var reopened = new PowerPointPresentation(dest.Save());
        // After the merge, dest has one section listing every slide, A and B as well as C and D,
        // in slide order.
        Assert.Equal(reopened.Slides.Select(s => s.IdInPresentation), reopened.Sections.Single().SlideIds);
        // A slideless Tweaked deck writes an empty sldIdLst. Removing it leaves a presentation.xml
        // with no slide list at all, which Merge must handle.
        using var empty = new PowerPointPresentation(Tweaked(f => f["ppt/presentation.xml"] = f["ppt/presentation.xml"].Replace("<p:sldIdLst></p:sldIdLst>", "")));
        empty.Merge(src);
        using var filled = new PowerPointPresentation(empty.Save());
        Assert.Equal(new[] { "C", "D" }, filled.Slides.Select(s => s.AllText()));
        Assert.Equal(filled.Slides.Select(s => s.IdInPresentation), filled.Sections.Single().SlideIds);
    }

    [Fact]
    public void AppVersionIsReadAndWrittenInvariantlyAndMergeKeepsTheHigher()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // A one-slide deck whose AppVersion text is replaced by the given version.
            byte[] Versioned(string version, string title) => Tweaked(f => f["docProps/app.xml"] = f["docProps/app.xml"].Replace("16.0000", version), new TestDeck.Slide(title));
            using var dest = Open(new TestDeck.Slide("A"));
            // Under de-DE, '.' is the group separator, so a culture-sensitive parse of "16.0000"
            // would give 160000; the invariant read gives 16.
            Assert.Equal(16m, dest.Properties.AppVersion);
            using var older = new PowerPointPresentation(Versioned("15.0000", "B"));
            using var newer = new PowerPointPresentation(Versioned("16.5000", "C"));
            dest.Merge(older);
            // Merging an older deck leaves the higher version in place.
            Assert.Equal(16m, dest.Properties.AppVersion);
            dest.Merge(newer);
            // The newer 16.5 wins and is written with a point and four decimals.
            Assert.Contains("<AppVersion>16.5000</AppVersion>", TestDeck.Text(dest.Save(), "docProps/app.xml"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void NotesRichTextGoesToHtmlAndPlainText()
    {
        using var pres = Open(new TestDeck.Slide("A", "old"));
        // Two paragraphs with '*' bullets; the first has bold text containing '<'.
        pres.Slides.First().NotesBody = new TestDeck.Rich(b =>
        {
            TestDeck.Para(b, new ParagraphProperties { BulletChar = '*' }, ("a < b", true, false));
            TestDeck.Para(b, new ParagraphProperties { BulletChar = '*' }, ("c", false, false));
        });
        using var reopened = new PowerPointPresentation(pres.Save());
        var notes = reopened.Slides.First().NotesBody!;
        var html = new RichTextAdapter(new HtmlOutput(false, System.Net.WebUtility.HtmlEncode));
        notes.Write(html);
        // Consecutive bullet paragraphs become one ul with an li each, and the encoder passed to
        // HtmlOutput escapes the '<'.
        Assert.Equal("<ul><li class=\"indent-level-0\"><span style=\"font-weight:bold;\">a &lt; b</span></li><li class=\"indent-level-0\">c</li></ul>", html.ToMarkup());
        // Plain text puts the bullet character and a space before each paragraph, joined by
        // Environment.NewLine.
        Assert.Equal("* a < b" + Environment.NewLine + "* c", TestDeck.Plain(notes));
        pres.Slides.First().NotesBody = new TestDeck.Rich(b => { b.BeginParagraph(new ParagraphProperties()); b.WriteText("unstyled"); b.EndParagraph(); });
        // Read straight from the unsaved presentation: a paragraph without style calls gives its
        // bare text.
        Assert.Equal("unstyled", TestDeck.Plain(pres.Slides.First().NotesBody));
        RichTextStyle bold = new() { Bold = true }, italic = new() { Italic = true };
        var nested = new RichTextAdapter(new HtmlOutput(false, System.Net.WebUtility.HtmlEncode));
        nested.BeginParagraph(new ParagraphProperties());
        // Styles begin bold then italic and end in reverse order; the spans nest in that same
        // order.
        nested.BeginStyle(bold); nested.BeginStyle(italic); nested.WriteText("x"); nested.EndStyle(italic); nested.EndStyle(bold);
        nested.EndParagraph();
        Assert.Equal("<p class=\"indent-level-0\"><span style=\"font-weight:bold;\"><span style=\"font-style:italic;\">x</span></span></p>", nested.ToMarkup());
        var title = pres.Slides.First().SlideXml.FindShapes(s => s.Name == "Title 1").Single();
        // The title run carries no size of its own, so PointSize is null until RichText is set,
        // after which it reads 12.
        Assert.Null(title.PointSize);
        title.RichText = new PlainTextInput("t");
        Assert.Equal(12, title.PointSize);
    }

    [Fact]
    public void MergeSharesIdenticalMastersLayoutsAndMedia()
    {
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        PowerPointPresentation WithPic(string title)
        {
            var p = Open(new TestDeck.Slide(title));
            // The same bytes go on both decks, so the merge can find the two images identical.
            p.Slides.First().AddPic(png, "png", "pic", 0, 0, 100, 100);
            return p;
        }
        using var a = WithPic("A");
        using var b = WithPic("B");
        // Same master content, but a layout named "Other", so it cannot share the "Title" layout.
        using var c = new PowerPointPresentation(TestDeck.Build(new[] { new TestDeck.Slide("C") }, layoutName: "Other"));
        // Compile also accepts open presentations, not only byte arrays.
        var merged = PowerPointPresentation.Compile(new[] { a, b, c });
        using var reopened = new PowerPointPresentation(merged.Save());
        var entries = TestDeck.Entries(reopened.Save());
        // All three decks share one master. The two layout names give two layouts, and the two
        // identical images give one media part.
        Assert.Equal(1, reopened.CountMasters);
        Assert.Equal(2, reopened.CountLayouts);
        Assert.Single(entries, e => e.StartsWith("ppt/media/"));
        Assert.Equal(new[] { "A", "B", "C" }, reopened.Slides.Select(s => s.AllText()));
        // Each merged slide uses exactly one layout.
        Assert.Equal(new[] { 1, 1, 1 }, reopened.Slides.Select(s => s.CountLayoutsUsed));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void ExportedSlideIsADeckOfItsOwn()
    {
        using var pres = Open(new TestDeck.Slide("A", "na"), new TestDeck.Slide("B", "nb"), new TestDeck.Slide("C"));
        // Exports slide 2 as a presentation of its own; the source keeps all three slides.
        using var one = pres.Slides.ElementAt(1).Export();
        using var reopened = new PowerPointPresentation(one.Save());
        Assert.Equal("B", reopened.Slides.Single().AllText());
        Assert.Equal("nb", TestDeck.Plain(reopened.Slides.Single().NotesBody));
        // No part or rels whose name contains slide1.xml or slide3.xml is carried into the export.
        Assert.DoesNotContain(TestDeck.Entries(one.Save()), e => e.Contains("slide1.xml") || e.Contains("slide3.xml"));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
        Assert.Equal(3, pres.Slides.Count());
    }

    [Fact]
    public void RemoveAllSlidesLeavesAnEmptyValidDeck()
    {
        using var pres = new PowerPointPresentation(TestDeck.Build(new[] { new TestDeck.Slide("A", "n"), new TestDeck.Slide("B") }, new[] { ("S", new[] { 0, 1 }) }));
        // Removes both slides, the notes slide and the slides' membership in section S.
        pres.RemoveAllSlides();
        Assert.Empty(pres.Slides);
        using var reopened = new PowerPointPresentation(pres.Save());
        Assert.Empty(reopened.Slides);
        // The section goes too, rather than remaining empty.
        Assert.Empty(reopened.Sections);
        // No slide or notes-slide parts remain in the package, yet it still validates.
        Assert.DoesNotContain(TestDeck.Entries(pres.Save()), e => e.StartsWith("ppt/slides/") || e.StartsWith("ppt/notesSlides/"));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void ReplaceTextChangesSlideText()
    {
        using var pres = Open(new TestDeck.Slide("Hello NAME", Body: "NAME again"));
        Assert.Equal(new[] { "NAME again" }, pres.Slides.First().ReadShapes(n => n == "TextBox 2"));
        // Replacement covers every shape on the slide, so both the title "Hello NAME" and the text
        // box change.
        pres.Slides.First().ReplaceText(new Dictionary<string, string> { ["NAME"] = "World" });
        Assert.Equal(new[] { "World again" }, pres.Slides.First().ReadShapes(n => n == "TextBox 2"));
        using var reopened = new PowerPointPresentation(pres.Save());
        // "Hello World" comes from the title and "World again" from the box.
        Assert.Equal("Hello World World again", reopened.Slides.First().AllText());
    }

    [Fact]
    public void ReversibleReplacementIsUndoneAfterReopening()
    {
        using var pres = Open(new TestDeck.Slide("Hello NAME"));
        // The reversible form records its replacements in the saved deck, so a reopened copy can
        // still undo them.
        pres.Slides.First().ReplaceTextReversible(new Dictionary<string, string> { ["NAME"] = "World" });
        Assert.Equal("Hello World", pres.Slides.First().AllText());
        using var reopened = new PowerPointPresentation(pres.Save());
        // Returns true when something was reversed, and the original text is back.
        Assert.True(reopened.Slides.First().ReverseTextReplacements(false));
        Assert.Equal("Hello NAME", reopened.Slides.First().AllText());
        // A second call finds nothing left to reverse.
        Assert.False(reopened.Slides.First().ReverseTextReplacements(false));
        var runs = new List<System.Xml.Linq.XElement> { new("t", "Hello NAME") };
        // Works on a plain list of run elements and edits their values in place.
        var replacer = new EvvaRex.PowerPoint.RichTextReplacer(1, runs);
        replacer.Replace("NAME", "World");
        // Applying the replacer's own recorded replacements returns true and restores "Hello
        // NAME", so the next Replace finds NAME again and writes "Hello Bob".
        Assert.True(replacer.ApplyReversals(replacer.GetReplacements()));
        replacer.Replace("NAME", "Bob");
        Assert.Equal("Hello Bob", runs[0].Value);
    }

    [Fact]
    public void TagsAreSetAndReadBack()
    {
        using var pres = Open(new TestDeck.Slide("A"));
        var slide = pres.Slides.First();
        Assert.Null(slide.GetTag("k"));
        // True when a value is stored for a tag that had none.
        Assert.True(slide.SetTag("k", "v1"));
        // After "k" holds "v1", setting "K" to "v1" returns false, and "k" still reads "v1" after
        // reopening.
        Assert.False(slide.SetTag("K", "v1"));
        Assert.True(slide.SetTag("other", "v2"));
        using var reopened = new PowerPointPresentation(pres.Save());
        Assert.Equal("v1", reopened.Slides.First().GetTag("k"));
        Assert.Equal("v2", reopened.Slides.First().GetTag("other"));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void VidAndTextBoxesAreSetReadAndRemoved()
    {
        using var pres = Open(new TestDeck.Slide("A"), new TestDeck.Slide("B"));
        var slide = pres.Slides.First();
        var options = new VidStyleOptions { Width = 0.2, Height = 0.1, LinkSlide = 1, HorizontalJustification = HorizontalJustification.Center, VerticalJustification = VerticalJustification.Center };
        // A second SetVid with different text succeeds; repeating the same text returns false.
        Assert.True(slide.SetVid(options, "VID-1"));
        Assert.True(slide.SetVid(options, "VID-2"));
        Assert.False(slide.SetVid(options, "VID-2"));
        Assert.True(slide.SetText("Caption", _ => false, new VidStyleOptions { LinkUrl = "https://example.com/" }, "cap"));
        using var reopened = new PowerPointPresentation(pres.Save());
        var again = reopened.Slides.First();
        // After saving, the slide holds one VID shape, with the last text set.
        Assert.Equal(new[] { "VID-2" }, again.ReadShapes(n => n == "EvvaRex_VID"));
        Assert.Equal(new[] { "cap" }, again.ReadShapes(n => n == "Caption"));
        // Reports true when it removed a shape.
        Assert.True(again.RemoveShapes(n => n == "EvvaRex_VID"));
        Assert.Empty(again.ReadShapes(n => n == "EvvaRex_VID"));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void PicturesAreAddedSharedAndRemoved()
    {
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 9, 9 };
        using var pres = Open(new TestDeck.Slide("A"), new TestDeck.Slide("B"));
        // The extension is given as "PNG" here, ".png" on the next line and "png" elsewhere, all
        // with the same bytes.
        pres.Slides.ElementAt(0).AddPic(png, "PNG", "logo", 0, 0, 10, 10);
        pres.Slides.ElementAt(1).AddPic(png, ".png", "logo", 0, 0, 10, 10);
        // A picture given by URL adds no media part.
        pres.Slides.ElementAt(1).AddPic("https://example.com/i.png", "https://example.com/", "web", 0, 0, 10, 10);
        var saved = pres.Save();
        // The two identical images share a single media part.
        Assert.Single(TestDeck.Entries(saved), e => e.StartsWith("ppt/media/"));
        using var reopened = new PowerPointPresentation(saved);
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
        reopened.Slides.ElementAt(0).SetText("Caption", _ => false, new VidStyleOptions(), "cap");
        // A shape added after reopening must take a cNvPr id not already on the slide, so the id
        // list equals its distinct list.
        var ids = Regex.Matches(TestDeck.Text(reopened.Save(), "ppt/slides/slide1.xml"), "<p:cNvPr id=\"(\\d+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(ids.Distinct(), ids);
        // Removes the logo from slide 2 only. Slide 2 keeps its web picture, so each slide ends
        // with one p:pic.
        reopened.Slides.ElementAt(1).RemovePics(n => n == "logo");
        using var again = new PowerPointPresentation(reopened.Save());
        Assert.Equal(new[] { 1, 1 }, new[] { 1, 2 }.Select(n => Regex.Matches(TestDeck.Text(again.Save(), $"ppt/slides/slide{n}.xml"), "<p:pic>").Count));
    }

    [Fact]
    public void WebExtensionsAreAddedListedAndRemoved()
    {
        using var pres = Open(new TestDeck.Slide("A"));
        pres.Slides.First().AddWebExtension("wa-1", new Dictionary<string, string> { ["k"] = "v" }, 0, 0, 100, 100, "1.0", "en-US", "OMEX");
        using var reopened = new PowerPointPresentation(pres.Save());
        var usage = Assert.Single(reopened.Slides.First().WebExtensions);
        Assert.Equal("wa-1", usage.ReferenceId);
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
        // Removing the usage deletes the webextension parts from the package as well.
        usage.Remove();
        var saved = reopened.Save();
        Assert.DoesNotContain(TestDeck.Entries(saved), e => e.Contains("webextension"));
        using var again = new PowerPointPresentation(saved);
        Assert.Empty(again.Slides.First().WebExtensions);
        Assert.True(again.IsValid(), string.Join("\n", again.Validate()));
    }

    [Fact]
    public void LinkedTextRunKeepsSchemaOrder()
    {
        using var pres = Open(new TestDeck.Slide("A"));
        pres.Slides.First().SetText("Link", _ => false, new VidStyleOptions { LinkUrl = "https://example.com/", OutlineColor = 0xFF0000 }, "go");
        var rPr = System.Xml.Linq.XDocument.Parse(TestDeck.Text(pres.Save(), "ppt/slides/slide1.xml")).Descendants().Last(e => e.Name.LocalName == "rPr");
        // Run properties must come in schema order: outline, fill, font, then hyperlink click.
        Assert.Equal(new[] { "ln", "solidFill", "latin", "hlinkClick" }, rPr.Elements().Select(e => e.Name.LocalName));
        pres.Slides.First().SetText("Clear", _ => false, new VidStyleOptions { TextColor = PowerPointColor.Transparent }, "c");
        // A transparent text colour is written as an alpha value of 0.
        var alpha = System.Xml.Linq.XDocument.Parse(TestDeck.Text(pres.Save(), "ppt/slides/slide1.xml")).Descendants().Last(e => e.Name.LocalName == "alpha");
        Assert.Equal("0", alpha.Attribute("val")!.Value);
    }

    static byte[] Tweaked(Action<Dictionary<string, string>> tweak, params TestDeck.Slide[] slides) => TestDeck.Build(slides, tweak: tweak);

    /// <summary>
    /// Adds a part and its content type override. presRel, when given, is a complete relationship
    /// element with its own id and is appended to the presentation rels as written.
    /// </summary>
    static void AddPart(Dictionary<string, string> files, string path, string contentType, string content, string? presRel = null)
    {
        files[path] = content;
        files["[Content_Types].xml"] = files["[Content_Types].xml"].Replace("</Types>", $"<Override PartName=\"/{path}\" ContentType=\"{contentType}\"/></Types>");
        if (presRel != null)
        {
            files["ppt/_rels/presentation.xml.rels"] = files["ppt/_rels/presentation.xml.rels"].Replace("</Relationships>", presRel + "</Relationships>");
        }
    }

    [Fact]
    public void IntegrityProblemsAreFoundAndRepaired()
    {
        var bytes = Tweaked(f =>
        {
            // An override for a slide9 that does not exist, and a second override for
            // presentation.xml that differs only in case.
            f["[Content_Types].xml"] = f["[Content_Types].xml"].Replace("</Types>", "<Override PartName=\"/ppt/slides/slide9.xml\" ContentType=\"x\"/><Override PartName=\"/PPT/presentation.xml\" ContentType=\"x\"/></Types>");
            // A rels file whose owning part, ppt/gone/gone.xml, does not exist.
            f["ppt/gone/_rels/gone.xml.rels"] = f["_rels/.rels"];
            // A png with neither a Default nor an Override content type.
            f["ppt/media/image7.png"] = "png";
        }, new TestDeck.Slide("A"));
        using var pres = new PowerPointPresentation(bytes);
        var problems = pres.Validate();
        // Part names compare without regard to case, so the upper-case override counts as a
        // duplicate.
        Assert.Contains(problems, p => p.StartsWith("[Content_Types].xml: duplicate override"));
        Assert.Contains("ppt/gone/_rels/gone.xml.rels: relationships of missing part ppt/gone/gone.xml", problems);
        Assert.Contains("ppt/media/image7.png: no content type", problems);
        // Repair clears all three problems and leaves the slide's text intact.
        pres.Repair();
        Assert.Empty(pres.Validate());
        using var reopened = new PowerPointPresentation(pres.Save());
        Assert.Empty(reopened.Validate());
        Assert.Equal("A", reopened.Slides.Single().AllText());
    }

    [Fact]
    public void SalvageDropsReferencedLinksToMissingParts()
    {
        var bytes = Tweaked(f =>
        {
            // An image relationship whose target part does not exist, used by the p:pic below.
            f["ppt/slides/_rels/slide1.xml.rels"] = f["ppt/slides/_rels/slide1.xml.rels"].Replace("</Relationships>", "<Relationship Id=\"rId9\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/missing.png\"/></Relationships>");
            f["ppt/slides/slide1.xml"] = f["ppt/slides/slide1.xml"].Replace("</p:spTree>", "<p:pic><p:nvPicPr><p:cNvPr id=\"9\" name=\"p\"/><p:cNvPicPr/><p:nvPr/></p:nvPicPr><p:blipFill><a:blip r:embed=\"rId9\"/></p:blipFill><p:spPr/></p:pic></p:spTree>");
            // A font relationship to a missing part, used by an embedded font list, with
            // embedTrueTypeFonts switched on.
            f["ppt/_rels/presentation.xml.rels"] = f["ppt/_rels/presentation.xml.rels"].Replace("</Relationships>", "<Relationship Id=\"rId77\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/font\" Target=\"fonts/font1.fntdata\"/></Relationships>");
            f["ppt/presentation.xml"] = f["ppt/presentation.xml"].Replace("<p:sldSz", "<p:embeddedFontLst><p:embeddedFont><p:font typeface=\"X\"/><p:regular r:id=\"rId77\"/></p:embeddedFont></p:embeddedFontLst><p:sldSz").Replace("<p:presentation ", "<p:presentation embedTrueTypeFonts=\"1\" ");
        }, new TestDeck.Slide("A"));
        using var pres = new PowerPointPresentation(bytes);
        // Exactly two problems: the missing image and the missing font.
        Assert.Equal(2, pres.Validate().Count);
        Assert.Contains("ppt/slides/_rels/slide1.xml.rels: rId9 targets missing part ppt/media/missing.png", pres.Validate());
        pres.Repair();
        // Repair alone leaves references to missing parts in place. Salvage drops them, including
        // the p:pic's rId9 link, and turns embedTrueTypeFonts off.
        Assert.False(pres.IsValid());
        pres.Salvage();
        using var reopened = new PowerPointPresentation(pres.Save());
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
        Assert.DoesNotContain("rId9", TestDeck.Text(reopened.Save(), "ppt/slides/slide1.xml"));
        Assert.False(reopened.EmbedTrueTypeFonts);
    }

    [Fact]
    public void GoogleMetadataIsRemoved()
    {
        var bytes = Tweaked(f =>
        {
            // A part with its content type and a presentation relationship of that custom type,
            // plus an extension whose URI the test plants in presentation.xml.
            AddPart(f, "ppt/metadata", "application/binary", "meta", "<Relationship Id=\"rId90\" Type=\"http://customschemas.google.com/relationships/presentationmetadata\" Target=\"metadata\"/>");
            f["ppt/presentation.xml"] = f["ppt/presentation.xml"].Replace("</p:presentation>", "<p:extLst><p:ext uri=\"http://customooxmlschemas.google.com/\"/></p:extLst></p:presentation>");
        }, new TestDeck.Slide("A"));
        using var pres = new PowerPointPresentation(bytes);
        // True when something was removed; the second call finds nothing.
        Assert.True(pres.RemoveGoogleMetadata());
        Assert.False(pres.RemoveGoogleMetadata());
        var saved = pres.Save();
        Assert.DoesNotContain("ppt/metadata", TestDeck.Entries(saved));
        Assert.DoesNotContain("google", TestDeck.Text(saved, "ppt/presentation.xml"));
        Assert.True(new PowerPointPresentation(saved).IsValid());
    }

    /// <summary>
    /// Item n gets presentation relationship id rId(80 + n), so item 1 is rId81, the id custData
    /// refers to below. Each item's own rels points at its itemProps part.
    /// </summary>
    static void AddCustomXml(Dictionary<string, string> f, int n, string content)
    {
        AddPart(f, $"customXml/item{n}.xml", "application/xml", content, $"<Relationship Id=\"rId{80 + n}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml\" Target=\"../customXml/item{n}.xml\"/>");
        AddPart(f, $"customXml/itemProps{n}.xml", "application/vnd.openxmlformats-officedocument.customXmlProperties+xml", $"<ds:datastoreItem ds:itemID=\"{{{n}}}\" xmlns:ds=\"http://schemas.openxmlformats.org/officeDocument/2006/customXml\"/>");
        f[$"customXml/_rels/item{n}.xml.rels"] = $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXmlProps\" Target=\"itemProps{n}.xml\"/></Relationships>";
    }

    [Fact]
    public void DuplicateCustomXmlIsRemovedAndNotMergedTwice()
    {
        // Items 1 and 2 have the same content, and item 3 differs.
        var bytes = Tweaked(f => { AddCustomXml(f, 1, "<a>same</a>"); AddCustomXml(f, 2, "<a>same</a>"); AddCustomXml(f, 3, "<a>other</a>"); }, new TestDeck.Slide("A"));
        using var pres = new PowerPointPresentation(bytes);
        pres.RemoveDuplicateCustomXml();
        var saved = pres.Save();
        // The first of the duplicates is kept, leaving item1 and item3.
        Assert.Equal(new[] { "customXml/item1.xml", "customXml/item3.xml" }, TestDeck.Entries(saved).Where(e => Regex.IsMatch(e, "^customXml/item\\d")).Order());
        Assert.True(new PowerPointPresentation(saved).IsValid(), string.Join("\n", new PowerPointPresentation(saved).Validate()));
        // Merges the cleaned deck with the original, whose items repeat its content; after
        // Salvage, two items remain.
        using var merged = PowerPointPresentation.Compile(new[] { saved, bytes });
        merged.Salvage();
        var mergedBytes = merged.Save();
        Assert.Equal(2, TestDeck.Entries(mergedBytes).Count(e => Regex.IsMatch(e, "^customXml/item\\d")));
        Assert.True(new PowerPointPresentation(mergedBytes).IsValid(), string.Join("\n", new PowerPointPresentation(mergedBytes).Validate()));
        // presentation.xml's custData points at items 1 and 2 through rId81 and rId82.
        var withCustData = Tweaked(f => { AddCustomXml(f, 1, "<a>same</a>"); AddCustomXml(f, 2, "<a>same</a>"); f["ppt/presentation.xml"] = f["ppt/presentation.xml"].Replace("</p:presentation>", "<p:custDataLst><p:custData r:id=\"rId81\"/><p:custData r:id=\"rId82\"/></p:custDataLst></p:presentation>"); }, new TestDeck.Slide("A"));
        using var custData = new PowerPointPresentation(withCustData);
        custData.RemoveDuplicateCustomXml();
        // Removing item 2 also removes the custData entry that pointed at it.
        Assert.DoesNotContain("rId82", TestDeck.Text(custData.Save(), "ppt/presentation.xml"));
        using var mergedCustData = PowerPointPresentation.Compile(new[] { TestDeck.Build(new TestDeck.Slide("B")), withCustData });
        // custData from the second deck lands right after notesSz in the merged presentation.xml,
        // in schema order; the saved XML writes " />" on the empty element before it.
        Assert.Contains("<p:notesSz cx=\"6858000\" cy=\"9144000\" /><p:custDataLst>", TestDeck.Text(mergedCustData.Save(), "ppt/presentation.xml"));
    }

    [Fact]
    public void MadeSafeToRender()
    {
        // A 76-byte font buffer: a 36-byte head followed by the 40 bytes copied below. The first
        // int holds the total length and the second holds 40; the values at offsets 32, 34 and 35
        // are used as given.
        var eot = new byte[36 + 12 + 16 + 12];
        BitConverter.GetBytes(eot.Length).CopyTo(eot, 0);
        BitConverter.GetBytes(12 + 16 + 12).CopyTo(eot, 4);
        eot[32] = 2; eot[34] = 0x4C; eot[35] = 0x50;
        byte[] sfnt = { 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, (byte)'O', (byte)'S', (byte)'/', (byte)'2', 0, 0, 0, 0, 0, 0, 0, 28, 0, 0, 0, 12, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2, 0, 0 };
        sfnt.CopyTo(eot, 36);
        var bytes = Tweaked(f =>
        {
            // Marks the main part with the macro-enabled content type.
            f["[Content_Types].xml"] = f["[Content_Types].xml"].Replace("application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml", "application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml");
            AddPart(f, "ppt/vbaProject.bin", "application/vnd.ms-office.vbaProject", "vba", "<Relationship Id=\"rId70\" Type=\"http://schemas.microsoft.com/office/2006/relationships/vbaProject\" Target=\"vbaProject.bin\"/>");
            AddPart(f, "docProps/custom.xml", "application/vnd.openxmlformats-officedocument.custom-properties+xml", "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\"><property name=\"_MarkAsFinal\"/><property name=\"keep\"/></Properties>");
            AddPart(f, "ppt/fonts/font1.fntdata", "application/x-fontdata", "font", "<Relationship Id=\"rId71\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/font\" Target=\"fonts/font1.fntdata\"/>");
        }, new TestDeck.Slide("A"));
        using var pres = new PowerPointPresentation(bytes);
        // The font part's content is replaced by the buffer after loading.
        pres.Doc.FindEntry("ppt/fonts/font1.fntdata")!.Content = eot;
        pres.RemoveMacros();
        pres.RemoveMarkAsFinal();
        // Afterwards, the bytes at offset 32 and at 36 + 37 = 73, both 2 before, must read 0.
        pres.ClearFontTypeFlags();
        var types = TestDeck.Text(pres.Save(), "[Content_Types].xml");
        // RemoveMacros already restores the plain presentation content type.
        Assert.Contains("presentationml.presentation.main+xml", types);
        // Then switches the main part to the slideshow content type.
        pres.ConvertToSlideShow();
        var saved = pres.Save();
        Assert.Contains("presentationml.slideshow.main+xml", TestDeck.Text(saved, "[Content_Types].xml"));
        Assert.DoesNotContain("ppt/vbaProject.bin", TestDeck.Entries(saved));
        Assert.DoesNotContain("_MarkAsFinal", TestDeck.Text(saved, "docProps/custom.xml"));
        Assert.Contains("keep", TestDeck.Text(saved, "docProps/custom.xml"));
        using var reopened = new PowerPointPresentation(saved);
        var font = reopened.Doc.FindEntry("ppt/fonts/font1.fntdata")!.Content;
        Assert.Equal(0, font[32]);
        Assert.Equal(0, font[36 + 28 + 8 + 1]);
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void TypefacesSkipPartsThatAreNotXml()
    {
        // A part named .xml that does not parse is skipped rather than failing the call; the only
        // typeface left is Arial from the theme.
        using var pres = new PowerPointPresentation(Tweaked(f => f["ppt/broken.xml"] = "not xml", new TestDeck.Slide("A")));
        Assert.Equal(new[] { "Arial" }, pres.Typefaces());
    }

    [Fact]
    public void MatchingFactorsTellDecksApart()
    {
        // Each factor gives a deck a value and a confidence.
        IMatchingFactor[] factors =
        {
            new CreationIdMatchingFactor(), new NotesMatchingFactor(),
            new SlideTextMatchingFactor(), new XmlStructureMatchingFactor(),
            new RelStructureMatchingFactor(), new EmbeddedContentMatchingFactor(),
        };
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 5 };
        PowerPointPresentation Deck(string title, string notes)
        {
            var p = Open(new TestDeck.Slide(title, notes));
            p.Slides.First().AddPic(png, "png", "pic", 0, 0, 10, 10);
            // Saved and reopened, so each factor reads a loaded deck.
            return new PowerPointPresentation(p.Save());
        }
        var a = factors.Select(f => f.GetFactorValue(Deck("Same title", "Same notes"))).ToList();
        var b = factors.Select(f => f.GetFactorValue(Deck("Same title", "Same notes"))).ToList();
        var c = factors.Select(f => f.GetFactorValue(Deck("Other title", "Other notes"))).ToList();
        // Every confidence must lie between 0.0001 and 1.
        Assert.All(a, r => Assert.InRange(r!.Confidence, 0.0001, 1.0));
        // Two decks built the same way give equal values for all six factors.
        Assert.Equal(a.Select(r => r.Value), b.Select(r => r.Value));
        // Changing the title and notes changes the notes factor and the slide-text factor.
        Assert.NotEqual(a[1].Value, c[1].Value);
        Assert.NotEqual(a[2].Value, c[2].Value);
    }

    [Fact]
    public void ContentPathsAreNumberedAndRelsPathsMapped()
    {
        // A part's rels file is in a _rels folder beside it, named after it plus ".rels". The
        // package root "" maps to _rels/.rels, and UnrelsContentPath inverts both.
        Assert.Equal("ppt/slides/_rels/slide1.xml.rels", (string)Document.RelsContentPath("ppt/slides/slide1.xml"));
        Assert.Equal("_rels/.rels", (string)Document.RelsContentPath(""));
        Assert.Equal("ppt/slides/slide1.xml", (string)Document.UnrelsContentPath("ppt/slides/_rels/slide1.xml.rels"));
        Assert.Equal("", (string)Document.UnrelsContentPath("_rels/.rels"));
        // The first argument counts as a folder, so from ppt/slide the path goes one level up,
        // then into slides.
        Assert.Equal("../slides/slide1.xml", (string)ZipPath.MakeRelativePath("ppt/slide", "ppt/slides/slide1.xml"));
        using var pres = Open(new TestDeck.Slide("A"), new TestDeck.Slide("B"));
        var doc = pres.Doc;
        // With slide1 and slide2 present, the pattern's next free number is 3.
        Assert.Equal("ppt/slides/slide3.xml", (string)doc.GetUnusedContentPath(new ContentPathPattern("ppt/slides/slide", ".xml")));
        // From a concrete path the number is replaced by the next free one. That is slide4,
        // because the slide3 handed out by the previous call now counts as taken.
        Assert.Equal("ppt/slides/slide4.xml", (string)doc.GetUnusedContentPath((CIString)"ppt/slides/slide1.xml"));
        // image1.png is free, so it comes back as given.
        Assert.Equal("ppt/media/image1.png", (string)doc.GetUnusedContentPath((CIString)"ppt/media/image1.png"));
        // Asked again, image1.png is taken by the first answer, so image2.png is returned.
        Assert.Equal("ppt/media/image2.png", (string)doc.GetUnusedContentPath((CIString)"ppt/media/image1.png"));
        // Lookup ignores case and returns the same entry object.
        Assert.Same(doc.FindEntry("PPT/Slides/Slide1.XML"), doc.FindEntry("ppt/slides/slide1.xml"));
        // slide2's rels holds only the layout relationship, with its target resolved to a package
        // path.
        Assert.Equal("ppt/slideLayouts/slideLayout1.xml", (string)doc.FindRelsXmlFor("ppt/slides/slide2.xml").Rels.Single().TargetContentPath);
        // A part without a rels file gives an empty Rels list, not null.
        Assert.Empty(doc.FindRelsXmlFor("ppt/theme/theme1.xml").Rels);
    }

    [Fact]
    public void AbsoluteRelationshipTargetsAreResolved()
    {
        // A target starting with "/" is resolved from the package root.
        var bytes = Tweaked(f => f["ppt/_rels/presentation.xml.rels"] = f["ppt/_rels/presentation.xml.rels"].Replace("Target=\"slides/slide1.xml\"", "Target=\"/ppt/slides/slide1.xml\""), new TestDeck.Slide("A"));
        using var pres = new PowerPointPresentation(bytes);
        Assert.Equal("A", pres.Slides.Single().AllText());
        Assert.True(pres.IsValid(), string.Join("\n", pres.Validate()));
    }

    [Fact]
    public void CompileTakesTheNotesMasterFromALaterDeckOnce()
    {
        var plain = TestDeck.Build(new TestDeck.Slide("A"));
        // Numbered 2, its notes master lands as number 1, where the later decks must find it.
        var withNotes = TestDeck.Build(new[] { new TestDeck.Slide("B", "nb") }, tweak: f =>
        {
            // The keys are copied first because the loop removes and adds entries.
            foreach (var path in f.Keys.ToList())
            {
                var text = f[path];
                f.Remove(path);
                f[path.Replace("notesMaster1", "notesMaster2")] = text.Replace("notesMaster1", "notesMaster2");
            }
        });
        // plain has no notes master, and withNotes comes twice.
        using var merged = PowerPointPresentation.Compile(new[] { plain, withNotes, withNotes });
        using var reopened = new PowerPointPresentation(merged.Save());
        // Slide A has no notes, while both copies of B keep theirs.
        Assert.Equal(new[] { "", "nb", "nb" }, reopened.Slides.Select(s => TestDeck.Plain(s.NotesBody)));
        // The result holds exactly one notes master.
        Assert.Single(TestDeck.Entries(reopened.Save()), e => e.StartsWith("ppt/notesMasters/notesMaster"));
        Assert.True(reopened.IsValid(), string.Join("\n", reopened.Validate()));
    }

    [Fact]
    public void NotesMasterAddedToASourceIsListedAfterMerge()
    {
        using var dest = Open(new TestDeck.Slide("A"));
        using var src = Open(new TestDeck.Slide("B"));
        // Setting the notes gives src a notes master in memory that was never saved before the
        // merge.
        src.Slides.First().NotesBody = new PlainTextInput("b");
        dest.Merge(src);
        var saved = dest.Save();
        // dest's presentation.xml must gain a notesMasterId entry for it.
        Assert.Contains("notesMasterId", TestDeck.Text(saved, "ppt/presentation.xml"));
        Assert.Equal("b", TestDeck.Plain(new PowerPointPresentation(saved).Slides.Last().NotesBody));
    }
}
