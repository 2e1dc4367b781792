// Stand-in for Microsoft.Office.Interop.PowerPoint (PowerPoint driven over COM): the members the thumbnail
// worker calls. It opens the .pptx it is given, counts its slides and writes one blank PNG per slide at the
// deck's aspect (p:sldSz) and the height asked for; a renderer is not rebuilt.
using Microsoft.Office.Core;
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAlertLevel
    {
        ppAlertsNone = 1,
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsPNG = 18,
    }

    public class Application
    {
        public PpAlertLevel DisplayAlerts { get; set; }

        public Presentations Presentations { get; } = new Presentations();
    }

    public class Presentations
    {
        static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";

        /// <summary>
        /// Throws on a file that is not a readable presentation, as PowerPoint does.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            // ReadOnly, Untitled and WithWindow are ignored; PowerPoint honours them, e.g. showing
            // a window when WithWindow is true.
            var archive = ZipFile.OpenRead(FileName);
            try
            {
                var entry = archive.GetEntry("ppt/presentation.xml") ?? throw new InvalidDataException("No presentation part in " + FileName);
                XElement root;
                using (var s = entry.Open())
                {
                    root = XElement.Load(s);
                }
                int count = root.Element(P + "sldIdLst")?.Elements(P + "sldId").Count() ?? 0;
                var size = root.Element(P + "sldSz");
                // The 16:9 size PowerPoint gives a new deck when the part names none.
                long cx = size is null ? 12192000 : (long)size.Attribute("cx");
                long cy = size is null ? 6858000 : (long)size.Attribute("cy");
                return new Presentation(archive, count, cx, cy);
            }
            catch
            {
                archive.Dispose();
                throw;
            }
        }
    }

    public class Presentation
    {
        // The file stays open, as in PowerPoint, until Close.
        readonly ZipArchive _archive;

        internal Presentation(ZipArchive archive, int slideCount, long widthEmu, long heightEmu)
        {
            _archive = archive;
            Slides = new Slides(slideCount, widthEmu, heightEmu);
        }

        public Slides Slides { get; }

        /// <summary>
        /// As PowerPoint does for an image type: FileName becomes a folder holding Slide1.PNG, Slide2.PNG...
        /// at the deck's own size (96 dpi).
        /// </summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            // FileFormat and EmbedTrueTypeFonts are ignored: PNGs are always written, whatever
            // format PowerPoint would save.
            Directory.CreateDirectory(FileName);
            for (int i = 1; i <= Slides.Count; i++)
            {
                Slides[i].Export(Path.Combine(FileName, "Slide" + i + ".PNG"), "PNG", 0, 0);
            }
        }

        public void Close()
        {
            _archive.Dispose();
        }
    }

    public class Slides
    {
        readonly long _widthEmu;
        readonly long _heightEmu;

        internal Slides(int count, long widthEmu, long heightEmu)
        {
            Count = count;
            _widthEmu = widthEmu;
            _heightEmu = heightEmu;
        }

        public int Count { get; }

        /// <summary>
        /// 1-based, as in PowerPoint.
        /// </summary>
        public Slide this[int index]
        {
            get
            {
                // PowerPoint reports a COM error for a bad index, not ArgumentOutOfRangeException.
                if (index < 1 || index > Count) throw new ArgumentOutOfRangeException(nameof(index));
                return new Slide(_widthEmu, _heightEmu);
            }
        }
    }

    public class Slide
    {
        const double EmuPerPixel = 914400 / 96.0;
        readonly long _widthEmu;
        readonly long _heightEmu;

        internal Slide(long widthEmu, long heightEmu)
        {
            _widthEmu = widthEmu;
            _heightEmu = heightEmu;
        }

        /// <summary>
        /// A blank PNG; a scale of 0 follows the slide's aspect from the other one, both 0 give the slide's
        /// size at 96 dpi.
        /// </summary>
        public void Export(string FileName, string FilterName, int ScaleWidth = 0, int ScaleHeight = 0)
        {
            int width = ScaleWidth, height = ScaleHeight;
            if (width == 0 && height == 0)
            {
                width = (int)Math.Round(_widthEmu / EmuPerPixel);
                height = (int)Math.Round(_heightEmu / EmuPerPixel);
            }
            else if (width == 0)
            {
                width = (int)Math.Round((double)height * _widthEmu / _heightEmu);
            }
            else if (height == 0)
            {
                height = (int)Math.Round((double)width * _heightEmu / _widthEmu);
            }
            // Always blank white; PowerPoint renders the slide's content.
            BlankPng.Write(FileName, width, height);
        }
    }

    static class BlankPng
    {
        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>
        /// An 8-bit greyscale PNG, all white.
        /// </summary>
        public static void Write(string path, int width, int height)
        {
            if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(height), $"Cannot export a {width}x{height} image");
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                var row = new byte[width + 1];
                Array.Fill(row, (byte)0xFF, 1, width);
                for (int y = 0; y < height; y++) z.Write(row);
            }
            var header = new byte[13];
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0), (uint)width);
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)height);
            header[8] = 8;
            using (var f = File.Create(path))
            {
                f.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
                WriteChunk(f, "IHDR", header);
                WriteChunk(f, "IDAT", pixels.ToArray());
                WriteChunk(f, "IEND", Array.Empty<byte>());
            }
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(0), (uint)data.Length);
            for (int i = 0; i < 4; i++) chunk[4 + i] = (byte)type[i];
            data.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < data.Length + 8; i++) crc = CrcTable[(crc ^ chunk[i]) & 0xFF] ^ (crc >> 8);
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), crc ^ 0xFFFFFFFF);
            s.Write(chunk);
        }
    }
}
