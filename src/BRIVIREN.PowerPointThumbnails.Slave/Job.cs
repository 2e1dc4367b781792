/*
 * Represents one thumbnail job as a pipe-separated line. It parses the job from input and writes
 * it back with the fields in the same order.
 */
using System;

namespace BRIVIREN.PowerPointThumbnails.Slave
{
    public class Job
    {
        public string Id { get; set; }
        public string InputPath { get; set; }
        public string OutputFolderPath { get; set; }
        public int? Height { get; set; }

        /// <summary>
        /// Returns null if there are fewer than three fields. A fourth field that is empty or not a
        /// number throws instead, and any fields after the fourth are ignored.
        /// </summary>
        public static Job TryParse(string line)
        {
            var parts = line.Split('|');
            if (parts.Length < 3) return null;
            return new Job()
            {
                Id = parts[0],
                InputPath = parts[1],
                OutputFolderPath = parts[2],
                Height = parts.Length > 3 ? Int32.Parse(parts[3]) : null,
            };
        }

        public override string ToString()
        {
            return Id + "|" + InputPath + "|" + OutputFolderPath + (Height == null ? "" : "|" + Height.ToString());
        }
    }
}
