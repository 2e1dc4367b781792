// ============================================================================
// PowerPointShowController.cs
//
// Drives the native Microsoft PowerPoint slide show from Script Assistant via
// late-bound COM — no compile-time reference to PowerPoint.
//
// All PowerPoint members are reached through `dynamic`. The running instance is
// found in the running-object table (CLSIDFromProgID + GetActiveObject); when
// none is running, a new one is created from the PowerPoint.Application ProgID.
// ============================================================================
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace ScriptAssistant
{
    /// <summary>
    /// Thin late-bound controller for a running PowerPoint slide-show.
    /// All members swallow COM errors — callers get a plain success/failure bool.
    /// </summary>
    internal static class PowerPointShowController {
        // Resolves a ProgID to its CLSID; returns a negative HRESULT on failure.
        [DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID")]
        private static extern int CLSIDFromProgID(
            [MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, so "not running" surfaces
        /// as a throw, not a return code.
        /// </summary>
        [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject", PreserveSig = false)]
        private static extern void GetActiveObject(
            ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        /// <summary>
        /// Returns the COM object for PowerPoint's *application* if a PowerPoint
        /// instance is already running, otherwise <see langword="null"/>.
        /// </summary>
        private static dynamic GetRunningPowerPoint()
        {
            // Every failure below is reported as null, so callers cannot tell "not installed" from
            // "not running".
            try {
                Guid clsid;
                // A negative HRESULT means the ProgID is not registered, so PowerPoint is not
                // installed for this user.
                if (CLSIDFromProgID("PowerPoint.Application", out clsid) < 0) {
                    return null;
                }
                object running;
                // When no PowerPoint is registered in the running-object table this throws, and
                // the catch below maps it to null.
                GetActiveObject(ref clsid, IntPtr.Zero, out running);
                // The caller owns this proxy; IsShowRunning and GoToSlide release it in their
                // finally blocks, StartShow keeps it.
                return running;
            } catch {
                // Any exception, COM or not, ends up here and is treated as "PowerPoint not
                // running".
                return null;
            }
        }

        // Returns true when PowerPoint is running with at least one slide-show
        // window open, false otherwise.
        public static bool IsShowRunning() {
            // Each call looks the instance up again; no proxy is kept between calls.
            dynamic target = GetRunningPowerPoint();
            if (target == null) {
                return false;
            }

            try {
                // Reading SlideShowWindows can throw, which the catch reports as "no show" rather
                // than an error.
                dynamic show = target.SlideShowWindows;  // if out of range, we caught it.
                // Only the number of show windows is checked, not which presentation they show.
                return show.Count >= 1;
            }

            catch {
                return false;
            }
            finally {
                // Releases the application proxy in every path; the intermediate SlideShowWindows
                // object is left to the runtime.
                ReleaseCom(target);
            }
        }
        

        // Jumps the running show to the requested 1-based slide number, clamped to
        // the active presentation's slide count. Returns false when no show is running.
        public static bool GoToSlide(int slideNumber) {
            // Slide numbers are 1-based; zero or negative is rejected before any COM work.
            if (slideNumber < 1) {
                return false;
            }

            dynamic target = GetRunningPowerPoint();
            if (target == null) {
                return false;
            }

            try {
                dynamic showWin = target.SlideShowWindows;
                // With no show window there is no view to move, so nothing is opened or started
                // here.
                if (showWin.Count < 1) {
                    return false;
                }

                // COM collections are 1-based, so index 1 is the first slide-show window, not the
                // second.
                dynamic view    = showWin[1].View;

                // We also want to know how many slides the file is
                int slideCount = target.ActivePresentation.Slides.Count;

                // Only the upper bound needs clamping here; the lower bound was checked above.
                // Example: asking for slide 40 in a 25-slide file jumps to slide 25.
                if (slideNumber > slideCount) {
                    slideNumber = slideCount;
                }

                // The count comes from ActivePresentation, which may differ from the presentation
                // shown in window 1 when several are open.
                view.GoToSlide(slideNumber);
                // True means the jump was issued, possibly to the clamped last slide rather than
                // the one asked for.
                return true;
            }
            catch {
                return false;
            }
            finally {
                // Runs on every return path, including the early false when no show window exists.
                ReleaseCom(target);
            }
        }
        

        /// <summary>
        /// Starts a slide show for <paramref name="pptxPath"/> in PowerPoint.
        /// </summary>
        /// <remarks>
        /// Reuses a running PowerPoint or launches a new one and makes it visible.
        /// If a slide show is already running, nothing else is done. Otherwise the
        /// file is taken from the open presentations or opened, and its slide show
        /// is run via <c>SlideShowSettings.Run</c>.
        /// </remarks>
        public static bool StartShow(string pptxPath)
        {
            // A null or empty path fails before any PowerPoint instance is looked up or launched.
            if (string.IsNullOrEmpty(pptxPath))
            {
                return false;
            }

            // Unlike the other methods, the application object is not released here, so a launched
            // PowerPoint stays alive for the show.
            dynamic app = null;
            try
            {
                app = GetRunningPowerPoint();

                if (app == null) {
                    // Returns null when the ProgID is not registered, so a missing PowerPoint
                    // gives false instead of an exception.
                    Type appType = Type.GetTypeFromProgID("PowerPoint.Application");
                    if (appType == null)
                    {
                        return false;
                    }
                    // Starts a new PowerPoint process that this method never quits or releases, so
                    // it outlives the call.
                    app = Activator.CreateInstance(appType);
                }

                // Make the instance visible (msoTrue).
                try {
                    // msoTrue is -1, not 1. A failure here is ignored so an invisible instance can
                    // still run the show.
                    app.Visible = -1;
                }
                catch
                {
                }

                // Check if there are already running slideshows; if so, just go there.
                try
                {
                    // Any running show counts, even one for a different file; the requested file
                    // is not opened in that case.
                    if (app.SlideShowWindows.Count >= 1)
                    {
                        // The running show is left as it is: neither its slide nor its window is
                        // changed.
                        return true;
                    }
                }
                catch
                {
                    // SlideShowWindows throws when PowerPoint is in a weird state before
                    // any show has run in this session. Fall through to launch.
                }

                // Reusing an already open copy avoids opening the same file a second time.
                dynamic presentation = FindOpenPresentation(app, pptxPath);

                if (presentation == null)
                {
                    try
                    {
                        // The first attempt opens with PowerPoint's defaults; only if it throws is
                        // the explicit argument form tried.
                        presentation = app.Presentations.Open(pptxPath);
                    }
                    catch
                    {
                        // ReadOnly: msoTrue, Untitled: msoFalse, WithWindow: msoTrue
                        presentation = app.Presentations.Open(pptxPath, -1, 0, -1);
                    }
                }

                // Guards the late-bound result before Run is called on it.
                if (presentation == null)
                {
                    return false;
                }

                // Run starts the show for this presentation; any COM failure lands in the outer
                // catch and yields false.
                presentation.SlideShowSettings.Run();
                return true;
            }
            catch
            {
                return false;
            }
        }
        

        // Returns the open presentation whose full path matches path (ignoring case), or null.
        private static object FindOpenPresentation(object app, string path) {
            try {
                // The COM collection is cast to IEnumerable so foreach walks it through its
                // enumerator without dynamic dispatch.
                IEnumerable presentations = ((dynamic)app).Presentations;
                foreach (object presentation in presentations) {
                    // A presentation whose FullName cannot be read is skipped instead of ending
                    // the search.
                    try {
                        // FullName is the path PowerPoint holds for the file, compared as is
                        // against the caller's path.
                        string fileName = ((dynamic)presentation).FullName;
                        // The comparison is exact apart from case, so a relative path or different
                        // separators will not match and the file is opened again.
                        if (string.Equals(fileName, path, StringComparison.OrdinalIgnoreCase)) {
                            return presentation;
                        }
                    } catch {
                    }
                }
            } catch {
            }
            // Null covers both "no match" and "collection unreadable"; in both cases StartShow
            // opens the file.
            return null;
        }

        // Releases a COM object, ignoring any error.
        private static void ReleaseCom(object com) {
            try {
                // IsComObject filters out plain managed objects, for which FinalReleaseComObject
                // would throw.
                if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com)) {
                    // FinalReleaseComObject drops every reference this runtime holds on the proxy,
                    // so the object must not be used afterwards.
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(com);
                }
            } catch {
            }
        }
    }
}
