/*
 * Builds script containers in two ways: Create passes this factory's settings to a new
 * WordScriptContainer, and Open builds one from an existing path with none of them. Settings are
 * read only when Create runs, so they must be set first, and later changes leave containers
 * already made untouched. Unset fonts stay null, and width, spacing and page breaks stay zero or
 * false.
 */
using ScriptAssistant.Documents;

namespace ScriptAssistant.Word
{
    public class WordScriptContainerFactory : IScriptContainerFactory
    {
        public FontProperties SectionHeaderFontProperties { get; set; }
        public FontProperties SlideHeaderFontProperties { get; set; }
        public FontProperties NotesFontProperties { get; set; }
        public bool ShowThumbnails { get; set; }
        public float ThumbnailWidth { get; set; }
        public bool AddPageBreaks { get; set; }
        public PrimaryOutputFormatEnum PrimaryOutputFormat { get; set; } = PrimaryOutputFormatEnum.table;
        public ThumbnailLocationEnum ThumbnailLocation { get; set; } = ThumbnailLocationEnum.above;
        public ThumbnailAlignmentEnum ThumbnailAlignment { get; set; } = ThumbnailAlignmentEnum.left;
        public int ThumbnailSpacingPoints { get; set; }
        public bool IncludeLogo { get; set; } = true;
        public string? CustomLogoPath { get; set; }
        public string? AuthorName { get; set; }

        public IScriptContainer Create()
        {
            // The order is positional: the notes font comes before the section and slide header
            // fonts, unlike the property order above.
            return new WordScriptContainer(NotesFontProperties, SectionHeaderFontProperties, SlideHeaderFontProperties, ShowThumbnails, ThumbnailWidth, AddPageBreaks, PrimaryOutputFormat, ThumbnailLocation, ThumbnailAlignment, ThumbnailSpacingPoints, IncludeLogo, CustomLogoPath, AuthorName);
        }

        public IScriptContainer Open(string path)
        {
            // None of the factory's settings are passed here.
            return new WordScriptContainer(path);
        }
    }
}
