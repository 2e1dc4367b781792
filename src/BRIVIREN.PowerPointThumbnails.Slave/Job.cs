using System;

namespace BRIVIREN.PowerPointThumbnails.Slave
{
    public class Job
    {
        public string Id { get; set; }
        public string InputPath { get; set; }
        public string OutputFolderPath { get; set; }
        public int? Height { get; set; }

        public static Job TryParse(string line)
        {
            // Fields are split on '|' with no escaping, so a path containing '|' shifts the later
            // fields.
            var p = line.Split('|');
            if (p.Length < 3) return null;
            return new Job()
            {
                Id = p[0],
                InputPath = p[1],
                OutputFolderPath = p[2],
                Height = p.Length > 3 ? (int?)Int32.Parse(p[3]) : null,
            };
        }

        /// <summary>
        /// This yields the same '|' layout that TryParse reads, and it is echoed to report a
        /// finished job.
        /// </summary>
        public override string ToString()
        {
            return Id + "|" + InputPath + "|" + OutputFolderPath + (Height == null ? "" : "|" + Height.ToString());
        }
    }
}
