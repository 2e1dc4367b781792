/*
 * Tunes batching, retries, timeouts and logging for the thumbnailer; logging does nothing unless
 * Log is replaced.
 */
namespace BRIVIREN.PowerPointThumbnails
{
    public class ThumbnailerSettings
    {
        public bool RetryOnSilentErrorsOnly { get; set; }

        /// <summary>
        /// Largest number of jobs handled together in one batch.
        /// </summary>
        public int RenderBatchSize { get; set; } = 50;

        public int MaximumTriesToRender { get; set; } = 3;
        public TimeSpan PingTimeout { get; set; } = TimeSpan.FromSeconds(2);
        public TimeSpan BaseRenderTimeout { get; set; } = TimeSpan.FromSeconds(6);
        public TimeSpan RenderTimeoutPerSlide { get; set; } = TimeSpan.FromSeconds(.5);

        public Action<string> Log { get; set; } = static _ => { };
    }
}
