/*
 * Describes one thumbnail to make: source file, target image and optional height.
 */
namespace BRIVIREN.PowerPointThumbnails
{
    public class ThumbnailerJob
    {
        public string InputFileName { get; set; }

        public string OutputFileName { get; set; }

        public int? Height { get; set; }
    }
}
