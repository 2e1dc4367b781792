namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// Options that control what a slide export includes.
    /// </summary>
    public class SlideExportOptions
    {
        /// <summary>
        /// Indicates whether unused layouts should be included in the export
        /// </summary>
        public bool IncludeUnusedLayouts { get; set; }
    }
}
