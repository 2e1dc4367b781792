/*
 * Runs a line-based worker that drives one PowerPoint instance through COM. It reads standard
 * input until the input ends or a "quit" line arrives. It echoes "ping" and answers "???" to lines
 * that are not jobs. For each job it renders the slides to PNG in a shared export folder, then
 * moves them in slide order into the job's output folder. It echoes the job line back when the job
 * succeeds, and any exception ends the process.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.InteropServices;

namespace BRIVIREN.PowerPointThumbnails.Slave
{
    static class Program
    {
        static readonly Random GlobalRandom = new Random();

        [DllImport("kernel32.dll")]
        static extern ErrorModes SetErrorMode(ErrorModes uMode);

        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        static void SimulatePowerPointProblems()
        {
        }

        /// <summary>
        /// Ends every process named powerpnt. Each process is disposed, and an error on one is
        /// logged before moving on to the next.
        /// </summary>
        static void KillPowerPoint()
        {
            foreach (var p in Process.GetProcessesByName("powerpnt"))
            {
                using (p)
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            Console.Error.WriteLine($"Killing PowerPoint PID {p.Id}");
                            p.Kill();

                            // Kill returns before the process has ended, so this waits up to five
                            // seconds before checking.
                            p.WaitForExit(5000);
                            if (!p.HasExited)
                            {
                                Console.Error.WriteLine($"Unable to kill PID {p.Id} started at {p.StartTime.ToUniversalTime()}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        continue;
                    }
                }
            }
        }

        static void Main()
        {
            // SetErrorMode returns the previous mode, so the inner call reads the current flags
            // and the outer call adds SEM_NOGPFAULTERRORBOX to them.
            SetErrorMode(SetErrorMode(ErrorModes.SYSTEM_DEFAULT) | ErrorModes.SEM_NOGPFAULTERRORBOX);

            // Clears out any PowerPoint process that is running before the new instance is created
            // below.
            KillPowerPoint();
            try
            {
                var fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PPTXThumbnailer");
                Directory.CreateDirectory(fullPath);

                SimulatePowerPointProblems();
                var app = new Microsoft.Office.Interop.PowerPoint.Application()
                {
                    DisplayAlerts = PpAlertLevel.ppAlertsNone,
                };
                SimulatePowerPointProblems();
                var presentations = app.Presentations;

                for (; ; )
                {
                    var line = Console.ReadLine();
                    if (line == null)
                        break;

                    if (line == "ping")
                    {
                        Console.WriteLine(line);
                        continue;
                    }
                    else if (line == "quit")
                    {
                        break;
                    }
                    var job = Job.TryParse(line);
                    if (job == null)
                    {
                        Console.WriteLine("???");
                        continue;
                    }

                    var exportPath = Path.Combine(fullPath, "export");

                    // Removes PNGs left from the previous job so the file search below does not
                    // pick them up.
                    if (Directory.Exists(exportPath))
                    {
                        foreach (var file in Directory.GetFiles(exportPath, "*.PNG"))
                            File.Delete(file);
                    }

                    SimulatePowerPointProblems();
                    // The three flags are ReadOnly, Untitled and WithWindow, all false. If opening
                    // fails, the exception leaves the loop.
                    var presentation = presentations.Open(job.InputPath, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);

                    try
                    {
                        SimulatePowerPointProblems();
                        if (job.Height is null)
                        {
                            presentation.SaveAs(exportPath, PpSaveAsFileType.ppSaveAsPNG, MsoTriState.msoTriStateMixed);
                        }
                        else
                        {
                            Directory.CreateDirectory(exportPath);

                            // Slides are numbered from 1, and each is written as N.PNG with width
                            // 0 and the requested height.
                            for (int i = 1; i <= presentation.Slides.Count; i++)
                            {
                                var outputFileName = Path.Combine(exportPath, i.ToString() + ".PNG");
                                presentation.Slides[i].Export(outputFileName, "PNG", 0, job.Height.Value);
                            }
                        }

                        // Sorts by the last run of digits in the full path, so slide 10 comes
                        // after slide 9 rather than after slide 1. OrderBy is lazy, so the "not
                        // numbered" exception is only raised during the loop below.
                        var foundFiles = Directory.GetFiles(exportPath, "*.PNG")
                            .OrderBy(s =>
                            {
                                var numbers = Regex.Matches(s, "[0-9]+");
                                if (numbers.Count < 1) throw new Exception("Exported files not numbered");
                                return Int32.Parse(numbers[numbers.Count - 1].Value);
                            });

                        Directory.CreateDirectory(job.OutputFolderPath);

                        // Output names count from zero with four digits: the first sorted file
                        // becomes 0000.png and the twelfth becomes 0011.png. An existing file is
                        // deleted first because File.Move does not overwrite.
                        foreach (var found in foundFiles.Select((file, index) => new { file, index }))
                        {
                            var path = Path.Combine(job.OutputFolderPath, $"{found.index:D4}.png");
                            if (File.Exists(path)) File.Delete(path);
                            File.Move(found.file, path);
                        }

                        Console.WriteLine(job);
                    }
                    finally
                    {
                        SimulatePowerPointProblems();
                        // Runs even if the export fails, so the presentation is closed before the
                        // exception ends the process.
                        presentation.Close();
                    }
                }

                SimulatePowerPointProblems();
                // Reached only after the input ends or a "quit" line arrives.
                Marshal.FinalReleaseComObject(presentations);
                SimulatePowerPointProblems();
                Marshal.FinalReleaseComObject(app);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                // Rethrows after logging, so the process ends with the exception unhandled.
                throw;
            }
        }
    }
}
