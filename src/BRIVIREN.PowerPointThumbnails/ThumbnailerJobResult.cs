/*
 * Outcome of one job; it counts as a success when no exception was recorded.
 */
namespace BRIVIREN.PowerPointThumbnails
{
    public class ThumbnailerJobResult
    {
        public ThumbnailerJob Job { get; set; } = null!;

        public Exception? Exception { get; set; }

        public bool IsSuccess => Exception is null;
    }
}
