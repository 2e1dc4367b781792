using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScriptAssistant
{
    /// <summary>
    /// The presentations opened most recently, newest first, one path a line in a file beside the
    /// app's other per-user files.
    /// </summary>
    public static class RecentFiles
    {
        public const int MaxCount = 10;

        /// <summary>
        /// The setter is internal, so code in this assembly can point the list at another file.
        /// </summary>
        internal static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ScriptAssist", "RecentFiles.txt");

        public static List<string> Load()
        {
            if (!File.Exists(FilePath))
                return new List<string>();

            // Blank lines are dropped; entries are not de-duplicated or capped on load, only when
            // Add saves.
            return File.ReadAllLines(FilePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        }

        /// <summary>
        /// A file opened again moves to the top; past MaxCount the oldest drops off.
        /// </summary>
        public static void Add(string path)
        {
            var files = Load();
            // Matching ignores case, and the casing of the newly given path is the one stored.
            files.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            files.Insert(0, path);
            Save(files.Take(MaxCount));
        }

        public static void Clear()
        {
            Save(Enumerable.Empty<string>());
        }

        static void Save(IEnumerable<string> files)
        {
            // Creates the folder on the first save; WriteAllLines then replaces the whole file.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, files);
        }
    }
}
