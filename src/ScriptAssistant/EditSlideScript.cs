using ScriptAssistant.Documents;
using ScriptAssistant.Word;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Utilities;

namespace ScriptAssistant
{
    /// <summary>
    /// Implementation of SlideScriptEditor using an installed version of 
    /// Microsoft Word.
    /// 
    /// 1. Write out a new .docx file into the user's temp directory
    /// 2. Open it in Word to let them edit the script
    /// 3. While it's opened by them, wait a little and re-check every once 
    ///    in awhile; sometimes .docx files are locked by Word but cannot be 
    ///    opened for edit by this program.
    /// 4. After the doc is closed in Word (such that we can open it for 
    ///    edit), read it in, then write the edited body back into the 
    ///    slide script.
    /// 
    /// This has the effect of allowing ScriptAssistant to have "native 
    /// editing" of slide scripts, including styling edits.
    /// </summary>
    class EditSlideScript : ISlideScriptEditor
    {
        public bool IsCancelled = false;

        public async Task Edit(PresentationScript presentationScript, int slideIndex)
        {
            // NOTE: We just edit the one slide's body, not the whole script!
            var singleSlideScript = presentationScript.SlideScripts
                .Where((s, i) => i == slideIndex)
                .ToList();

            // Section name and thumbnail are captured before editing because the Word round trip
            // only brings back the body.
            var origSlideSectionName = singleSlideScript[0].SectionName;
            var origSlideThumbnail = singleSlideScript[0].Thumbnail;

            var singleSlidePresentationScript =
                new PresentationScript(singleSlideScript, presentationScript.AspectRatio);

            // Write the .docx out
            var tempDocName = $"sa-{Guid.NewGuid():n}.docx";
            var docxPath = Path.Combine(Path.GetTempPath(), tempDocName);

            // A hash of the freshly written file; an unchanged hash after closing means the user
            // made no edits and the script stays clean.
            string origHash = "";

            using (var word = (WordScriptContainer)Factories.WordScriptContainerFactory.Create())
            {
                word.PrimaryOutputFormat = PrimaryOutputFormatEnum.LegacyPlain;

                await word.WriteScript(singleSlidePresentationScript, docxPath);
                // Saved before hashing so the comparison baseline is exactly the file Word opens.
                word.Save(docxPath);

                origHash = Cryptography.CalculateMD5(docxPath);

                // Launched inside the using block; the container is disposed right after, so Word
                // is the only process left holding the file.
                Process.Start(new ProcessStartInfo(docxPath) { UseShellExecute = true });
            }

            // Wait until the user closes the file
            var container = await WaitForEditedWordDoc(docxPath);
            try
            {
                if (container != null)
                {
                    var editedDocHash = Cryptography.CalculateMD5(docxPath);

                    if (origHash == editedDocHash)
                    {
                        return;
                    }

                    var slide = presentationScript.SlideScripts[slideIndex];

                    var richTextBody = ((WordScriptContainer)container).ReadSingleSlideBody();

                    // Title, BodyText and the slide id are carried over from the old slide; only the rich-text
                    // body is taken from Word.
                    presentationScript.SlideScripts[slideIndex] = new SlideScript(slide.SlideNumber, origSlideThumbnail, richTextBody, origSlideSectionName)
                    {
                        Title = slide.Title,
                        BodyText = slide.BodyText,
                        FriendlyId = slide.FriendlyId,
                    };

                    presentationScript.IsDirty = true;
                }
            }
            finally
            {
                // Disposed on every path, including the early return for an unchanged file.
                container?.Dispose();
            }
        }

        /// <summary>
        /// HRESULT 0x80070020 is the Win32 sharing violation, which is how Word's open handle shows
        /// up here.
        /// </summary>
        private static bool IsLockException(IOException ex) =>
            Marshal.GetHRForException(ex) == unchecked((int)0x80070020);

        private async Task<IScriptContainer> WaitForEditedWordDoc(string docxPath)
        {
            const int msDelay = 100;

            // Reset on each call so a cancel left over from a previous edit does not end this wait
            // immediately.
            IsCancelled = false;

            // NOTE: We first wait until Word holds its lock on the file, which 
            // shows up as a sharing violation when we try to open it.
            bool lockedByWord = false;
            do
            {
                await Task.Delay(msDelay);

                try
                {
                    using (File.OpenRead(docxPath))
                    {
                        // The file opened fine, so Word does not hold it yet; keep polling every
                        // 100 ms.
                        continue;
                    }
                }
                catch (IOException e)
                {
                    if (IsLockException(e))
                    {
                        lockedByWord = true;
                        break;
                    }
                }
            }
            while (!IsCancelled);

            // Without ever seeing the lock, the later "can open" test would succeed at once and
            // read an unedited file.
            if (!lockedByWord) return null;

            // Loop until we *can* open the doc, presumably because Word is 
            // done with the lock on the file.
            do
            {
                await Task.Delay(msDelay);

                try
                {
                    return Factories.WordScriptContainerFactory.Open(docxPath);
                }
                catch (IOException e) when (IsLockException(e))
                {
                    // Only sharing violations are retried; any other IOException propagates out of
                    // Edit.
                    continue;
                }
            }
            while (!IsCancelled);

            return null;

        }
    }
}
