using System.Text;

namespace Utilities
{
    /// <summary>
    /// The app's error log: one timestamped entry per call, appended to error.log in the app's
    /// local data folder. Writing never throws to the caller.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// This lock is static, so every Logger shares it, even those writing to different files.
        /// </summary>
        private static readonly object Sync = new object();

        public static Logger Default { get; } = new Logger(Path.Combine(CommonFiles.Folder, "error.log"));

        public Logger(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public void Write(Exception e, string context)
        {
            // An empty context leaves just the exception's ToString, stack trace included.
            Write(0, (string.IsNullOrEmpty(context) ? "" : context + ": ") + e);
        }

        public void Write(string message)
        {
            Write(0, message);
        }

        /// <summary>Level 0 is an error; higher levels are notes of lesser weight.</summary>
        public void Write(int level, string message)
        {
            try
            {
                // The line is built outside the lock. Its time is local, with milliseconds.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                lock (Sync)
                {
                    // The folder may not exist on first run. CreateDirectory does nothing when it
                    // already does.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.AppendAllText(FilePath, line, Encoding.UTF8);
                }
            }
            catch
            {
                // The log is best effort.
            }
        }
    }
}
