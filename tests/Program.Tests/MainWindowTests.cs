/*
 * Calls MainWindowViewModel's static read and save helpers and the RecentFiles list directly,
 * against a folder unique to each test. The save test generates a two-slide deck, reads it, swaps
 * one SlideScript, marks the script dirty, saves, and reopens the file to see that only that
 * slide's notes changed.
 */
using ScriptAssistant;
using ScriptAssistant.Documents;

namespace Program.Tests;

// The main window's file work as its view model calls it; the window itself is WPF and does not
// run here.
public class MainWindowTests : IDisposable
{
    /// <summary>
    /// The "n" format writes the GUID as 32 hex digits without hyphens, giving each test instance a
    /// fresh folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"mw-{Guid.NewGuid():n}");

    public MainWindowTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ChangedNotesAreSavedIntoTheDeckAndReadBackOnReopen()
    {
        string path = Path.Combine(_folder, "deck.pptx");
        ScriptGeneration.GeneratePowerPoint(
        [
            new SlideScript(1, null, new PlainRichText("First slide notes")),
            new SlideScript(2, null, new PlainRichText("Second slide notes"))
        ], path);

        PresentationScript script = await MainWindowViewModel.ReadPowerPointScriptAsync(path);
        Assert.Equal(path, script.PptxFilePath);
        Assert.Equal(2, script.SlideScripts.Count);
        Assert.Contains("Second slide notes", script.SlideScripts[1].ToString());

        SlideScript slide = script.SlideScripts[1];
        // The slide is replaced by a new SlideScript that keeps its number, thumbnail delegate and
        // section. The test sets IsDirty itself and expects the save to clear it.
        script.SlideScripts[1] = new SlideScript(slide.SlideNumber, slide.Thumbnail, new PlainRichText("Rewritten notes"), slide.SectionName);
        script.IsDirty = true;
        await MainWindowViewModel.SavePowerPointScriptAsync(script);

        Assert.False(script.IsDirty);
        PresentationScript reopened = await MainWindowViewModel.ReadPowerPointScriptAsync(path);
        Assert.Contains("First slide notes", reopened.SlideScripts[0].ToString());
        Assert.Contains("Rewritten notes", reopened.SlideScripts[1].ToString());
        Assert.DoesNotContain("Second slide notes", reopened.SlideScripts[1].ToString());
    }

    [Fact]
    public void RecentFilesListTheNewestFirstOnceEachUpToTenAndClear()
    {
        // FilePath is static, so the list file is pointed into this test's folder before anything
        // is read or written.
        RecentFiles.FilePath = Path.Combine(_folder, "RecentFiles.txt");
        Assert.Empty(RecentFiles.Load());

        // Twelve adds leave the ten newest, deck11 down to deck2. Adding DECK5 then matches deck5
        // ignoring case, removes it, and puts the new spelling on top. The list becomes DECK5,
        // deck11, deck10, deck9, deck8, deck7, deck6, deck4, deck3, deck2: still ten, with deck1
        // and deck0 gone.
        for (int i = 0; i < 12; i++)
            RecentFiles.Add(Path.Combine(_folder, $"deck{i}.pptx"));
        // Opening a listed file again, spelled in another case, moves it to the top.
        RecentFiles.Add(Path.Combine(_folder, "DECK5.pptx"));

        List<string> files = RecentFiles.Load();
        Assert.Equal(RecentFiles.MaxCount, files.Count);
        Assert.Equal(Path.Combine(_folder, "DECK5.pptx"), files[0]);
        Assert.Equal(Path.Combine(_folder, "deck11.pptx"), files[1]);
        Assert.DoesNotContain(Path.Combine(_folder, "deck5.pptx"), files);
        Assert.DoesNotContain(Path.Combine(_folder, "deck1.pptx"), files);

        RecentFiles.Clear();
        Assert.Empty(RecentFiles.Load());
    }
}
