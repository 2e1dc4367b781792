namespace Utilities
{
    /// <summary>Files the apps keep in the user's local data folder.</summary>
    public static class CommonFiles
    {
        /// <summary>
        /// Read anew on each access. The error log and the style config both live in this folder.
        /// </summary>
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALMEMEX Script Assistant");

        /// <summary>The "Personal Style" config file that StyleConfig reads and writes.</summary>
        public static string StyleConfigFile => Path.Combine(Folder, "StyleConfig.config");
    }
}
