/*
 * Runs the Word round trip the merge window depends on: a generated three-slide deck is read as a
 * script, exported to a .docx, edited with a tracked change, imported back, and compared slide by
 * slide through rich-text signatures. A second test pins what those signatures treat as a change:
 * text and bold formatting, but not how text is split into runs or a trailing blank line.
 */
using System.IO.Compression;
using BRIVIREN.PowerPoint.Rich;
using ScriptAssistant;
using ScriptAssistant.Documents;

namespace Program.Tests;

// Export to Word and import back for the merge window, as the main window calls them.
[Collection("Thumbnail worker")]
public class WordMergeTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("merge-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds one paragraph from the given runs, each with its own bold flag; the last tuple field
    /// is always false.
    /// </summary>
    static IRichText Runs(params (string text, bool bold)[] runs) =>
        new TestDeck.Rich(b => TestDeck.Para(b, new ParagraphProperties(), runs.Select(r => (r.text, r.bold, false)).ToArray()));

    /// <summary>
    /// Reads word/document.xml with the archive open read-only, then reopens it for update and
    /// replaces the entry whole. The reader is closed before the update begins, and the old entry
    /// is deleted first so only one copy of the part remains.
    /// </summary>
    static void EditDocument(string docx, Func<string, string> edit)
    {
        string xml;
        using (ZipArchive zip = ZipFile.OpenRead(docx))
        using (var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open()))
            xml = reader.ReadToEnd();
        using (ZipArchive zip = ZipFile.Open(docx, ZipArchiveMode.Update))
        {
            zip.GetEntry("word/document.xml")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
            writer.Write(edit(xml));
        }
    }

    [Fact]
    public async Task ExportEditInWordImport_GivesTheSlidesWordChanged()
    {
        string pptx = Path.Combine(_dir, "deck.pptx");
        // FriendlyId values are what the import is matched on later, so each slide gets a distinct
        // one.
        ScriptGeneration.GeneratePowerPoint(
        [
            new SlideScript(1, null, new PlainRichText("Welcome everyone")) { FriendlyId = "Intro-1" },
            new SlideScript(2, null, new PlainRichText("Sales grew this year")) { FriendlyId = "Sales-2" },
            new SlideScript(3, null, new PlainRichText("Thank you")) { FriendlyId = "Close-3" }
        ], pptx);
        PresentationScript current = await MainWindowViewModel.ReadPowerPointScriptAsync(pptx);
        string docx = Path.Combine(_dir, "deck.docx");
        await WordTransfer.ExportAsync(current, docx);
        // The export records the path on the script it was given.
        Assert.Equal(docx, current.ExportedDocxFilePath);

        // A reviewer in Word, tracking changes, replaces "grew" with "doubled" on slide 2.
        EditDocument(docx, xml =>
        {
            // Finds the slide 2 text, steps back to the start of its run, and forward past the
            // run's end. This assumes the run opens with a bare <w:r>; a run written with
            // attributes would not be found this way.
            int text = xml.IndexOf(">Sales grew this year<");
            int run = xml.LastIndexOf("<w:r>", text);
            int end = xml.IndexOf("</w:r>", text) + "</w:r>".Length;
            // Replaces that run with plain text around a tracked deletion of "grew" and a tracked
            // insertion of "doubled", as Word writes them.
            return xml.Remove(run, end - run).Insert(run,
                "<w:r><w:t xml:space=\"preserve\">Sales </w:t></w:r>" +
                "<w:del w:id=\"91\" w:author=\"r\"><w:r><w:delText>grew</w:delText></w:r></w:del>" +
                "<w:ins w:id=\"92\" w:author=\"r\"><w:r><w:t>doubled</w:t></w:r></w:ins>" +
                "<w:r><w:t xml:space=\"preserve\"> this year</w:t></w:r>");
        });

        WordImport import = await WordTransfer.ImportAsync(docx);
        Assert.Equal([2], import.ChangedSlideNumbers);
        // The import keeps both readings: accepted text takes the insertion, and original text
        // keeps the deleted word.
        Assert.Contains("Sales doubled this year", import.WordChanges[2].AcceptedText);
        Assert.Contains("Sales grew this year", import.WordChanges[2].OriginalText);

        // As the merge window compares them: only slide 2 differs after the round trip.
        bool[] differs = current.SlideScripts.Select(s =>
            RichSignatureBuilder.Of(s.ScriptText) != RichSignatureBuilder.Of(import.Script.FindMatching(s.FriendlyId)!.ScriptText)).ToArray();
        Assert.Equal([false, true, false], differs);
    }

    [Fact]
    public void RichSignature_ChangesWithFormattingButNotWithRunSplitsOrBlankEnds()
    {
        string plain = RichSignatureBuilder.Of(Runs(("Sales grew this year", false)));
        // Splitting the same text across two runs leaves the signature unchanged, while bold on
        // one word or different wording changes it.
        Assert.Equal(plain, RichSignatureBuilder.Of(Runs(("Sales grew", false), (" this year", false))));
        Assert.NotEqual(plain, RichSignatureBuilder.Of(Runs(("Sales ", false), ("grew", true), (" this year", false))));
        Assert.NotEqual(plain, RichSignatureBuilder.Of(Runs(("Sales fell this year", false))));
        // A trailing blank line (read from Word as the blank-line sentinel) is no change.
        Assert.Equal(plain, RichSignatureBuilder.Of(new PlainRichText("Sales grew this year", "\u00A0")));
    }
}
