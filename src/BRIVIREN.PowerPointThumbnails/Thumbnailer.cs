/*
 * Turns PowerPoint files into PNG thumbnails by sending job lines to a worker executable over a
 * standard input/output channel. If the worker is not already in the working directory, it is
 * first unpacked there from the assembly's resources. ExportSlides splits jobs into batches and
 * groups the files in a batch by slide size and requested height. Each group is merged into one
 * presentation so the worker renders it in one call. A lone job, a file that won't open, or a
 * failed merged render falls back to rendering files one at a time. Every render runs through the
 * private ExportPresentation and the one shared worker channel.
 */
using BRIVIREN.PowerPoint;
using BRIVIREN.StdIOControl;
using System.Reflection;

namespace BRIVIREN.PowerPointThumbnails
{
    public class Thumbnailer : IDisposable
    {


        /// <summary>
        /// Channel to the worker process; each render writes one line to it and awaits the reply,
        /// and Dispose releases it.
        /// </summary>
        readonly StdIOChannel _automation;
        readonly ThumbnailerSettings _settings;

        /// <summary>
        /// These calls clear mark-as-final, macros and font type flags on an opened presentation;
        /// callers then save it to a temporary path, so the input file on disk is not changed.
        /// </summary>
        static void MakeSafe(PowerPointPresentation preso)
        {
            preso.RemoveMarkAsFinal();
            preso.RemoveMacros();
            preso.ClearFontTypeFlags();
        }

        public Thumbnailer(ThumbnailerSettings settings)
        {
            _settings = settings;
            // The worker is written to the working directory once; later instances reuse the file
            // already there.
            if (!File.Exists("EvvaRex.PowerPointThumbnails.Worker.exe"))
            {
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvvaRex.PowerPointThumbnails.EvvaRex.PowerPointThumbnails.Worker.exe"))
                using (FileStream file = File.Create("EvvaRex.PowerPointThumbnails.Worker.exe"))
                {
                    resource.CopyTo(file);
                }
                // On Unix the copied file needs the owner execute bit before it can be started as
                // a process.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode("EvvaRex.PowerPointThumbnails.Worker.exe", File.GetUnixFileMode("EvvaRex.PowerPointThumbnails.Worker.exe") | UnixFileMode.UserExecute);
            }

            _automation = new StdIOChannel("EvvaRex.PowerPointThumbnails.Worker.exe");
        }

        public void Dispose()
        {
            _automation.Dispose();
        }

        public async Task CheckInstalled()
        {
            // Sends a ping line through the worker channel, bounded by PingTimeout, to check that
            // the worker answers.
            await _automation.SendLine("ping", _settings.PingTimeout);
        }

        /// <summary>
        /// Splits inputs lazily into lists of chunkSize items, the last possibly shorter: 5 items
        /// with size 2 give lists of 2, 2 and 1. A list is only yielded when another item arrives
        /// or input ends, so empty input yields nothing.
        /// </summary>
        static IEnumerable<List<T>> Chunks<T>(IEnumerable<T> inputs, int chunkSize)
        {
            List<T> current = new List<T>();

            foreach (T input in inputs)
            {
                if (current.Count >= chunkSize)
                {
                    yield return current;
                    current = new List<T>();
                }
                current.Add(input);
            }
            if (current.Count > 0)
            {
                yield return current;
            }
        }

        // The worker's images in a folder (".png" in any case), in name order, which is slide order.
        static string[] SortedFiles(string folder)
        {
            string[] paths = Directory.GetFiles(folder).Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)).ToArray();
            Array.Sort(paths);
            return paths;
        }

        /// <summary>
        /// Deletes a file without letting errors escape; after a failure it waits one second and
        /// tries once more. Callers do not await it, so their finally blocks finish before the
        /// retry runs.
        /// </summary>
        static async void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                //Error because it hasn't been released by ppt yet, try again in 1s
                await Task.Delay(TimeSpan.FromSeconds(1));
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    //Fine, rather this than crashing the process over it
                }
            }
        }

        /// <summary>
        /// Renders one presentation into folder through the worker. Unless knownSafe is set, the
        /// input is opened, passed through MakeSafe and saved as a temporary .pptx named by a fresh
        /// GUID; the worker reads that copy, which is deleted afterwards. timeoutScale is the
        /// expected slide count.
        /// </summary>
        async Task ExportPresentation(string inputFileName, string folder, double timeoutScale, bool knownSafe, int? height)
        {
            string guid = Guid.NewGuid().ToString("n");
            string? tempPptx = null;
            if (!knownSafe)
            {
                tempPptx = Path.Combine(Path.GetTempPath(), guid + ".pptx");
                using (PowerPointPresentation presentation = new PowerPointPresentation(inputFileName))
                {
                    MakeSafe(presentation);
                    presentation.Save(tempPptx);
                }
            }
            try
            {
                string job = new Job
                {
                    Id = guid,
                    InputPath = tempPptx is null ? inputFileName : tempPptx,
                    OutputFolderPath = folder,
                    Height = height
                }.ToString();

                // The timeout grows with slide count: with default settings and 5 slides, it is 6
                // s + 0.5 s × 5 = 8.5 s.
                TimeSpan timeout = _settings.BaseRenderTimeout + TimeSpan.FromSeconds(_settings.RenderTimeoutPerSlide.TotalSeconds * timeoutScale);

                int tries = 0;
                string? response = null;
                Exception? last = null;
                // Makes MaximumTriesToRender attempts, 3 by default. With zero, no attempt runs,
                // response stays null and the echo check below throws.
                while (tries++ < _settings.MaximumTriesToRender)
                {
                    try
                    {
                        response = await _automation.SendLine(job, timeout);
                        break;
                    }
                    catch (SubProcessDiedException died) when (_settings.RetryOnSilentErrorsOnly && !string.IsNullOrWhiteSpace(died.StdError))
                    {
                        // When RetryOnSilentErrorsOnly is set, a worker death that wrote to
                        // standard error is passed up at once; a death with empty standard error
                        // is still retried.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Other failures are logged and kept, and the loop tries again; only the
                        // last one is thrown, and only if every attempt fails.
                        _settings.Log("Thumbnailing slide attempt " + tries + " threw: " + ex);
                        last = ex;
                    }
                }

                if (response is null && last is not null)
                {
                    throw last;
                }

                // The worker answers with the job line it finished; any other reply means the
                // answer belongs to a different request.
                if (response != job)
                {
                    throw new Exception("Desynced with job processor");
                }
            }
            finally
            {
                if (tempPptx is not null)
                {
                    TryDelete(tempPptx);
                }
            }
        }

        /// <summary>
        /// Renders each job on its own into a fresh temp folder and moves the first image to
        /// OutputFileName, replacing any file there. Each job adds one result, carrying its
        /// exception if it failed, so one failure does not stop the rest. Progress values start at
        /// offset, one per job, and the temp folder is removed in every case.
        /// </summary>
        async Task ExportSlow(List<ThumbnailerJobResult> jobResults, int offset, IProgress<int> progress, IList<ThumbnailerJob> jobs)
        {
            int counter = offset;

            foreach (var job in jobs)
            {
                string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
                try
                {
                    await ExportPresentation(job.InputFileName, tempFolder, 1, false, job.Height);
                    if (File.Exists(job.OutputFileName))
                    {
                        File.Delete(job.OutputFileName);
                    }
                    //We create a folder for every presentation so this will always be the first file
                    File.Move(SortedFiles(tempFolder).First(), job.OutputFileName);
                    jobResults.Add(new ThumbnailerJobResult { Job = job });
                }
                catch (Exception ex)
                {
                    jobResults.Add(new ThumbnailerJobResult { Job = job, Exception = ex });
                }
                finally
                {
                    progress.Report(counter++);
                    if (Directory.Exists(tempFolder))
                    {
                        Directory.Delete(tempFolder, true);
                    }
                }
            }

        }

        /// <summary>
        /// Requests every slide of one file, with one entry in OutputPaths for each slide, in slide
        /// order.
        /// </summary>
        public class PresentationExport
        {
            public string Path { get; set; }

            public string[] OutputPaths { get; set; }

            public int? Height { get; set; }
        }

        /// <summary>
        /// Renders all slides of a file and moves image i to OutputPaths[i]. The number of targets
        /// also sets the timeout scale. A count mismatch throws UnexpectedNumberOfSlidesException
        /// before any file is moved.
        /// </summary>
        public async Task ExportPresentation(PresentationExport presentation)
        {
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
            try
            {
                await ExportPresentation(presentation.Path, tempFolder, presentation.OutputPaths.Length, false, presentation.Height);

                string[] results = SortedFiles(tempFolder);
                if (results.Length != presentation.OutputPaths.Length)
                {
                    throw new UnexpectedNumberOfSlidesException(presentation.OutputPaths.Length, results.Length);
                }
                for (int i = 0; i < results.Length; i++)
                {
                    string from = results[i];
                    string to = presentation.OutputPaths[i];

                    if (File.Exists(to))
                    {
                        File.Delete(to);
                    }
                    File.Move(from, to);
                }
            }
            finally
            {
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                }
            }
        }

        /// <summary>
        /// Renders a group of open presentations in one worker call. Each member's slides are
        /// appended to the first presentation, and the combined file is cleaned and saved to a temp
        /// path. The resulting images are then shared out in group order. Every presentation in the
        /// group is disposed here. The group must not be empty, or First throws.
        /// </summary>
        async Task ExportFast(int offset, IProgress<int> progress, IList<KeyValuePair<ThumbnailerJob, PowerPointPresentation>> group, int? height)
        {
            int counter = offset;
            Queue<KeyValuePair<string, int>> jobSlideCounts = new Queue<KeyValuePair<string, int>>();

            double totalSlides = 0;
            void CountSlides(KeyValuePair<ThumbnailerJob, PowerPointPresentation> pres)
            {
                // Slide counts are queued in merge order, which is the order the images come back
                // in.
                int slideCount = pres.Value.Slides.Count();
                jobSlideCounts.Enqueue(new KeyValuePair<string, int>(pres.Key.OutputFileName, slideCount));
                totalSlides += slideCount;
            }

            var target = group.First();
            totalSlides = 0;
            CountSlides(target);

            foreach (var g in group.Skip(1))
            {
                CountSlides(g);
                target.Value.Merge(g.Value);
                g.Value.Dispose();
            }

            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n") + ".pptx");
            MakeSafe(target.Value);
            target.Value.Save(temp);
            target.Value.Dispose();

            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));

            try
            {
                // knownSafe is true because MakeSafe already ran on the merged file above.
                await ExportPresentation(temp, tempFolder, totalSlides, true, height);
                Queue<string> paths = new Queue<string>(SortedFiles(tempFolder));

                // Example: members with 3 and 2 slides give 5 images. The first member takes image
                // 0 and the second takes image 3; images 1, 2 and 4 stay in the temp folder and
                // are deleted with it.
                while (jobSlideCounts.Count > 0)
                {
                    KeyValuePair<string, int> job = jobSlideCounts.Dequeue();
                    //Only the first slide of each job is kept, the rest are skipped
                    for (int i = 0; i < job.Value; i++)
                    {
                        string from = paths.Dequeue();
                        if (i == 0)
                        {
                            if (File.Exists(job.Key))
                            {
                                File.Delete(job.Key);
                            }
                            File.Move(from, job.Key);
                            progress.Report(counter++);
                        }
                    }
                }
            }
            finally
            {
                TryDelete(temp);
                if (Directory.Exists(tempFolder))
                {
                    Directory.Delete(tempFolder, true);
                }
            }
        }

        /// <summary>
        /// Returns one result per job. Jobs are batched by RenderBatchSize, and a batch of one goes
        /// to the one-by-one path without being opened. Other batches are opened and grouped by
        /// slide width, slide height and requested height, so a merged file holds only same-sized
        /// slides. Results follow group order within a batch, which need not match input order.
        /// </summary>
        public async Task<IList<ThumbnailerJobResult>> ExportSlides(IProgress<int> progress, IEnumerable<ThumbnailerJob> jobs)
        {
            List<ThumbnailerJobResult> jobResults = new List<ThumbnailerJobResult>();
            int progressCounter = 0;

            foreach (List<ThumbnailerJob> chunk in Chunks(jobs, _settings.RenderBatchSize))
            {
                if (chunk.Count == 1)
                {
                    await ExportSlow(jobResults, progressCounter, progress, chunk);
                    progressCounter += chunk.Count;
                    continue;
                }
                //Group by dimensions, to guarantee chunks are uniform
                var groups = chunk.Select(
                        j =>
                        {
                            // A file that does not open, or whose slide size can't be read, is kept without a
                            // presentation, so it fails on its own below.
                            PowerPointPresentation? opened = null;
                            try
                            {
                                opened = new PowerPointPresentation(j.InputFileName);
                                // Reading the width here makes a file whose size can't be read
                                // fail inside this try rather than later during grouping.
                                _ = opened.Properties.WidthEmu;
                            }
                            catch
                            {
                                opened?.Dispose();
                                opened = null;
                            }
                            return new KeyValuePair<ThumbnailerJob, PowerPointPresentation>(j, opened!);
                        }
                    ).GroupBy(
                        p => (p.Value?.Properties.WidthEmu, p.Value?.Properties.HeightEmu, p.Key.Height)
                    );
                foreach (var group in groups)
                {
                    List<KeyValuePair<ThumbnailerJob, PowerPointPresentation>> glist = group.ToList();
                    // Files that did not open have no size; the one-by-one path tries each and reports its error.
                    if (group.Key.WidthEmu is null)
                    {
                        await ExportSlow(jobResults, progressCounter, progress, glist.Select(g => g.Key).ToList());
                        progressCounter += glist.Count;
                        continue;
                    }
                    try
                    {
                        await ExportFast(progressCounter, progress, glist, group.Key.Height);
                        // A successful merged render marks every member of the group as
                        // successful.
                        jobResults.AddRange(glist.Select(member => new ThumbnailerJobResult { Job = member.Key }));
                    }
                    catch (Exception ex)
                    {
                        _settings.Log("Fast export didn't work for a group, falling back to slow mode");
                        _settings.Log("Fast export failed due to: " + ex);
                        // What the group opened is released, so its files are not held open.
                        foreach (var member in glist) member.Value.Dispose();
                        await ExportSlow(jobResults, progressCounter, progress, glist.Select(g => g.Key).ToList());
                    }
                    // The counter moves past the group on both paths, so the next group's progress
                    // values continue from here.
                    progressCounter += glist.Count;
                }
            }

            return jobResults;
        }

    }
}
