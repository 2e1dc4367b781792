/*
 * Enums for thumbnail placement, alignment and the primary output format.
 */
namespace ScriptAssistant.Word
{
    public enum ThumbnailLocationEnum { above, below }
    public enum ThumbnailAlignmentEnum { left, center, right }
    /// <summary>
    /// LegacyPlain and WordPages are aliases that share the values of exportSingleSlide and
    /// thumbnailLocation, so comparisons cannot tell them apart.
    /// </summary>
    public enum PrimaryOutputFormatEnum { table, thumbnailLocation, exportSingleSlide, LegacyPlain = exportSingleSlide, WordPages = thumbnailLocation }
}
