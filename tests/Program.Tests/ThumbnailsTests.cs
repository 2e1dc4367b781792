/*
 * Drives the thumbnail worker end to end with small generated decks in a per-test temporary
 * folder: one whole-deck export, a batch of first-slide exports, error and retry handling, and the
 * worker's line protocol spoken to directly. Results are checked by reading each output PNG's
 * width and height, and progress by recording every reported value in order.
 */
using BRIVIREN.PowerPointThumbnails;
using BRIVIREN.StdIOControl;
using System.Buffers.Binary;

namespace Program.Tests;

/// <summary>
/// Through Thumbnailer and the real worker it unpacks, on the PowerPoint stand-in. Workers share one export
/// folder, so tests that start one run in this collection, one at a time.
/// </summary>
[Collection("Thumbnail worker")]
public class ThumbnailsTests : IDisposable
{
    /// <summary>
    /// Each request waits up to twenty seconds, since a render starts a worker process.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it with all its contents.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("thumbs").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds a deck with one titled slide per number, 1 to slides, and rewrites the slide size
    /// element in presentation.xml to cx by cy. The Replace only takes effect if the builder writes
    /// exactly the default size string; otherwise the deck keeps its default size silently.
    /// </summary>
    string Deck(string name, int slides, int cx = 12192000, int cy = 6858000)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, TestDeck.Build(Enumerable.Range(1, slides).Select(n => new TestDeck.Slide($"Slide {n}")),
            tweak: f => f["ppt/presentation.xml"] = f["ppt/presentation.xml"].Replace("<p:sldSz cx=\"12192000\" cy=\"6858000\"/>", $"<p:sldSz cx=\"{cx}\" cy=\"{cy}\"/>")));
        return path;
    }

    /// <summary>
    /// In a PNG the 8-byte signature and the IHDR chunk's length and type fields come first, so
    /// width and height are big-endian 32-bit values at bytes 16 and 20.
    /// </summary>
    static (int Width, int Height) PngSize(string path)
    {
        var header = File.ReadAllBytes(path).AsSpan(16, 8);
        return (BinaryPrimitives.ReadInt32BigEndian(header), BinaryPrimitives.ReadInt32BigEndian(header[4..]));
    }

    [Fact]
    public async Task ExportPresentationWritesEachSlideToItsPath()
    {
        using var thumbnailer = new Thumbnailer(new ThumbnailerSettings());
        string[] outputs = ["a.png", "b.png", "c.png"];
        outputs = outputs.Select(o => Path.Combine(_dir, o)).ToArray();

        // The deck is 9144000 by 6858000, a 4:3 ratio, so height 240 gives width 320 for every
        // slide.
        await thumbnailer.ExportPresentation(new Thumbnailer.PresentationExport { Path = Deck("three.pptx", 3, 9144000, 6858000), OutputPaths = outputs, Height = 240 });

        Assert.All(outputs, o => Assert.Equal((320, 240), PngSize(o)));
    }

    [Fact]
    public async Task ExportPresentationRefusesAnotherNumberOfSlides()
    {
        using var thumbnailer = new Thumbnailer(new ThumbnailerSettings());
        var export = new Thumbnailer.PresentationExport { Path = Deck("three.pptx", 3), OutputPaths = [Path.Combine(_dir, "a.png"), Path.Combine(_dir, "b.png")] };

        // Three slides against two output paths is refused, and the first path is still absent
        // afterwards, so the count is checked before anything is written.
        await Assert.ThrowsAsync<UnexpectedNumberOfSlidesException>(() => thumbnailer.ExportPresentation(export));
        Assert.False(File.Exists(export.OutputPaths[0]));
    }

    [Fact]
    public async Task ExportSlidesRendersTheFirstSlideOfEachDeck()
    {
        // A batch of four: two wide decks merged into one render, an unreadable one that fails on its own, a 4:3 deck on
        // its own; then the unreadable one alone.
        File.WriteAllText(Path.Combine(_dir, "broken.pptx"), "not a presentation");
        var jobs = new[] { Deck("two.pptx", 2), Deck("one.pptx", 1), Path.Combine(_dir, "broken.pptx"), Deck("square.pptx", 3, 9144000, 6858000), Path.Combine(_dir, "broken.pptx") }
            .Select(d => new ThumbnailerJob { InputFileName = d, OutputFileName = d + ".png" }).ToList();
        var progress = new Steps();
        using var thumbnailer = new Thumbnailer(new ThumbnailerSettings { RenderBatchSize = 4 });

        var results = await thumbnailer.ExportSlides(progress, jobs);

        // Five jobs give five progress values, 0 through 4, reported in job order.
        Assert.Equal([0, 1, 2, 3, 4], progress.Values);
        Assert.Equal(jobs, results.Select(r => r.Job));
        Assert.Equal([true, true, false, true, false], results.Select(r => r.IsSuccess));
        // Every rendered image is 720 high, so width follows the deck's ratio: 1280 for the
        // default 16:9 size and 960 for 4:3.
        Assert.Equal([(1280, 720), (1280, 720), (960, 720)], new[] { jobs[0], jobs[1], jobs[3] }.Select(j => PngSize(j.OutputFileName)));
        Assert.False(File.Exists(jobs[2].OutputFileName));
    }

    [Fact]
    public async Task AWorkerThatDiesIsRetriedUnlessItSaidWhy()
    {
        // PowerPoint refuses a negative size, so the worker dies with the error on its error output.
        var export = new Thumbnailer.PresentationExport { Path = Deck("one.pptx", 1), OutputPaths = [Path.Combine(_dir, "a.png")], Height = -1 };
        var log = new List<string>();
        using (var thumbnailer = new Thumbnailer(new ThumbnailerSettings { Log = log.Add }))
        {
            // With default settings the failure is retried and three lines reach the log before
            // the error is rethrown.
            var died = await Assert.ThrowsAsync<SubProcessDiedException>(() => thumbnailer.ExportPresentation(export));
            Assert.Contains("ArgumentOutOfRangeException", died.StdError);
            Assert.Equal(3, log.Count);
        }
        log.Clear();
        // Here the worker's non-empty error output stops any retry, so the log stays empty.
        using (var thumbnailer = new Thumbnailer(new ThumbnailerSettings { Log = log.Add, RetryOnSilentErrorsOnly = true }))
        {
            await Assert.ThrowsAsync<SubProcessDiedException>(() => thumbnailer.ExportPresentation(export));
            Assert.Empty(log);
        }
    }

    [Fact]
    public async Task WorkerAnswersPingJobsAndNothingElse()
    {
        // Thumbnailer unpacks the worker into the working folder.
        new Thumbnailer(new ThumbnailerSettings()).Dispose();
        // Talks to the unpacked worker directly, one line per request, with the same channel
        // Thumbnailer uses.
        using var worker = new StdIOChannel("EvvaRex.PowerPointThumbnails.Worker.exe");
        string deck = Deck("two.pptx", 2), output = Path.Combine(_dir, "out");

        // A ping is echoed, and a line that is not a job is answered with three question marks.
        Assert.Equal("ping", await worker.SendLine("ping", Wait));
        Assert.Equal("???", await worker.SendLine("two.pptx", Wait));
        Assert.Equal($"id|{deck}|{output}|90", await worker.SendLine($"id|{deck}|{output}|90", Wait));
        // A job writes one PNG per slide into the output folder, numbered from zero with four
        // digits.
        Assert.Equal(["0000.png", "0001.png"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
        // The echo is the job as the worker read it, so a line it reads otherwise does not come back as sent.
        Assert.Equal($"id|{deck}|{output}|90", await worker.SendLine($"id|{deck}|{output}|90|extra", Wait));
        // A missing deck kills the worker with the path in its error output; the following ping
        // starts a new process.
        var died = await Assert.ThrowsAsync<SubProcessDiedException>(() => worker.SendLine($"id|{_dir}/missing.pptx|{output}", Wait));
        Assert.Contains("missing.pptx", died.StdError);
        Assert.Equal("ping", await worker.SendLine("ping", Wait));
    }

    /// <summary>
    /// Keeps every reported progress value, in the order reported.
    /// </summary>
    sealed class Steps : IProgress<int>
    {
        public List<int> Values { get; } = [];

        public void Report(int value) => Values.Add(value);
    }
}
