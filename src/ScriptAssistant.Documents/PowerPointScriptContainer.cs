/*
 * Wraps an opened presentation together with the path of its file, and converts between slides and
 * the editor's script model. ReadScript builds one SlideScript per slide, with notes, a friendly
 * id, a title, body text and a thumbnail callback. All thumbnail callbacks share a single
 * rendering of the file on disk, made when the first thumbnail is requested. WriteScript matches
 * script entries to slides by friendly id and replaces their notes in memory, and Save persists
 * them. The container owns the presentation and disposes it.
 */
using BRIVIREN.PowerPoint;
using BRIVIREN.PowerPointThumbnails;
using Utilities;

namespace ScriptAssistant.Documents;

public class PowerPointScriptContainer : IScriptContainer, IDisposable
{
    /// <summary>
    /// This is internal so that Merge can reach another container's presentation.
    /// </summary>
    internal readonly PowerPointPresentation Presentation;
    /// <summary>
    /// This path is used for thumbnail rendering and is reported as PptxFilePath. Thumbnails
    /// therefore show the file on disk, not unsaved changes in memory.
    /// </summary>
    private string _powerPointPath;

    public PowerPointScriptContainer(PowerPointPresentation presentation, string powerPointPath)
    {
        Presentation = presentation;
        _powerPointPath = powerPointPath;
    }

    public void Dispose()
    {
        Presentation.Dispose();
    }

    public void Save(string path)
    {
        Presentation.Save(path);
    }

    public void Merge(PowerPointScriptContainer container)
    {
        Presentation.Merge(container.Presentation);
    }

    // Per-slide identifier: the 'EvvaRex_VID' shape text when present, otherwise the
    // slide number.
    private static string GetSlideFriendlyId(PowerPointSlide slide)
    {
        // The shape name must match exactly, case included. Among matching shapes, the first
        // non-blank text is used.
        string? vid = slide.ReadShapes(name => name == "EvvaRex_VID")
            .Where(s => !string.IsNullOrWhiteSpace(s)).FirstOrDefault();
        // "EvvaRex_VID" text wins over the number; blank shape text is ignored, and then the
        // fallback is for example "Slide 3".
        return vid ?? $"Slide {slide.SlideNumber}";
    }

    /// <summary>
    /// The title is the first non-blank shape whose name contains "title" but not "subtitle",
    /// ignoring case. Line breaks become spaces. A shape named "Title 1" counts; "Subtitle 2" does
    /// not. The result is null if no shape matches.
    /// </summary>
    private static string? GetSlideTitle(PowerPointSlide slide) =>
        slide.ReadShapes(name => name is not null && name.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0
                                 && name.IndexOf("subtitle", StringComparison.OrdinalIgnoreCase) < 0)
            .Where(s => !string.IsNullOrWhiteSpace(s)).FirstOrDefault()?.Replace("\r", " ").Replace("\n", " ").Trim();

    private static bool IsTitleShape(string? name) =>
        name is not null && name.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0
                         && name.IndexOf("subtitle", StringComparison.OrdinalIgnoreCase) < 0;

    private static string GetSlideBodyText(PowerPointSlide slide)
    {
        // Subtitles and other non-title shapes go into the body. Converting every CR to LF turns a
        // CRLF into two newlines, so "A\r\nB" becomes "A\n\nB".
        IEnumerable<string> pieces = slide
            .ReadShapes(name => !IsTitleShape(name) && !string.Equals(name, "EvvaRex_VID", StringComparison.OrdinalIgnoreCase))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Replace("\r", "\n").Trim());
        return string.Join("\n", pieces).Trim();
    }

    // Thumbnail source: render a copy of the .pptx once via Thumbnailer on the first request,
    // then serve from the cached result.
    private Func<int, Task<byte[]>> ThumbnailPowerPointAutomation()
    {
        // Shared by all calls to the returned lambda. The first call starts rendering, and later
        // calls await the same task.
        Task<List<byte[]>>? generate = null;

        return async (int index) =>
        {
            generate ??= GenerateThumbnails();
            List<byte[]> thumbnailBytes = await generate;
            // Output follows slide order, so index is the zero-based slide position. An empty
            // image for that slide is reported as a failure.
            if (thumbnailBytes[index].Length == 0)
                throw new Exception("Thumbnailing failed");

            return thumbnailBytes[index];
        };

        async Task<List<byte[]>> GenerateThumbnails()
        {
            // The GUID-based temporary names keep concurrent renders from colliding. Rendering
            // reads the copy, not the original file.
            string tempPptxPath = Path.Combine(Path.GetTempPath(), $"sa-{Guid.NewGuid():n}.pptx");
            File.Copy(_powerPointPath, tempPptxPath);
            // One PNG path per slide, in slide order, so results line up with the indices.
            var outputPaths = Presentation.Slides.Select(s => Path.Combine(Path.GetTempPath(), $"sa-{Guid.NewGuid():n}.png")).ToArray();
            using Thumbnailer thumbnailer = new(new ThumbnailerSettings());
            await thumbnailer.ExportPresentation(new Thumbnailer.PresentationExport
            {
                Path = tempPptxPath,
                OutputPaths = outputPaths
            });

            List<byte[]> imageBytes = [];
            foreach (string outputPath in outputPaths)
            {
                // Each image is loaded into memory before its file is deleted. A failed delete is
                // only logged to the console.
                imageBytes.Add(File.ReadAllBytes(outputPath));
                try
                {
                    File.Delete(outputPath);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            var tries = 0;
            var baseSleep = 20;
            // Up to five delete attempts, sleeping 20, 30, 40, 50 and then 60 ms before each. The
            // loop stops as soon as the file is gone, and failures are only logged.
            while (File.Exists(tempPptxPath) && tries < 5)
            {
                try
                {
                    Thread.Sleep(baseSleep + tries * 10);
                    File.Delete(tempPptxPath);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                tries++;
            }

            return imageBytes;
        }
    }

    public Task<PresentationScript> ReadScript()
    {
        // A single thumbnailer serves every slide, so rendering happens at most once per
        // ReadScript call.
        Func<int, Task<byte[]>> thumbnailer = ThumbnailPowerPointAutomation();

        List<SlideScript> slideScripts = [];
        int i = 0;
        foreach (PowerPointSlide slide in Presentation.Slides)
        {
            // Captured per iteration so each slide's thumbnail lambda uses its own index.
            int index = i;
            // Empty notes paragraphs are filled with the blank-line sentinel.
            SlideScript slideScript = new(slide.SlideNumber, () => thumbnailer(index), BlankLinePreservingRichText.Wrap(slide.NotesBody), slide.Section?.Name)
            {
                FriendlyId = GetSlideFriendlyId(slide),
                Title = GetSlideTitle(slide),
                BodyText = GetSlideBodyText(slide)
            };
            slideScripts.Add(slideScript);
            i++;
        }

        double? aspectRatio = null;
        PowerPointPresentationProperties properties = Presentation.Properties;
        // The aspect ratio is width over height in EMU. For example, 12192000 / 6858000 gives
        // about 1.778.
        aspectRatio = (double)properties.WidthEmu / properties.HeightEmu;

        return Task.FromResult(new PresentationScript(slideScripts, aspectRatio) { PptxFilePath = _powerPointPath });
    }

    public Task WriteScript(PresentationScript script)
    {
        foreach (PowerPointSlide slide in Presentation.Slides)
        {
            string friendlyId = GetSlideFriendlyId(slide);
            // Ids are compared ignoring case, and the first matching script entry wins. Slides
            // that share an id all receive the same notes.
            SlideScript? foundSlideScript = script.SlideScripts.FirstOrDefault(
                ss => string.Equals(ss.FriendlyId, friendlyId, StringComparison.OrdinalIgnoreCase));

            if (foundSlideScript != null)
            {
                // Slides with no matching entry keep their notes. The change stays in memory until
                // Save.
                slide.NotesBody = foundSlideScript.ScriptText;
            }
        }

        return Task.CompletedTask;
    }
}
