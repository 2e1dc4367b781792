namespace BRIVIREN.PowerPointThumbnails
{
    /// <summary>
    /// One render request for the worker process, sent as a single line and expected back unchanged
    /// as the reply.
    /// </summary>
    internal class Job
    {
        public string Id { get; set; }

        public string InputPath { get; set; }

        public string OutputFolderPath { get; set; }

        public int? Height { get; set; }

        /// <summary>
        /// Height is left off entirely when unset, so the line has three fields instead of four.
        /// </summary>
        public override string ToString()
        {
            // A | separated string that's quicker to parse on the other side
            return $"{Id}|{InputPath}|{OutputFolderPath}" +
                (!Height.HasValue ? "" : "|" + Height);
        }
    }
}
