using System.Security.Cryptography;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// One part of the package: its path, its bytes and, for XML parts, the parsed document that
    /// every wrapper of this part edits.
    /// </summary>
    internal class DocumentEntry
    {
        private byte[] _content;
        private XDocument? _xDocument;
        private bool _parsed;

        public DocumentEntry(CIString contentPath, XDocument xDocument)
        {
            ContentPath = contentPath;
            EntryType = Type(contentPath);
            _xDocument = xDocument;
            _parsed = true;
            _content = xDocument.SaveBytes();
        }

        public DocumentEntry(CIString contentPath, byte[] content)
        {
            ContentPath = contentPath;
            EntryType = Type(contentPath);
            _content = content;
        }

        public CIString ContentPath { get; }

        public DocumentEntryType EntryType { get; }

        /// <summary>
        /// The current bytes: a loaded XML part is written out again, since some edits change the
        /// XML without calling SaveXml.
        /// </summary>
        public byte[] Content
        {
            get => _xDocument != null ? _xDocument.SaveBytes() : _content;
            set
            {
                _content = value;
                // Dropping the parsed document makes the next XDocument read parse the new bytes;
                // a document obtained earlier no longer affects Content.
                _xDocument = null;
                _parsed = false;
            }
        }

        /// <summary>
        /// Parsed once and shared; null when the part is not XML.
        /// </summary>
        public XDocument? XDocument
        {
            get
            {
                if (!_parsed)
                {
                    // Marked as parsed before the attempt, so bytes that are not XML are parsed at
                    // most once; later reads return null without trying again.
                    _parsed = true;
                    try
                    {
                        _xDocument = _content.ReadXDocument();
                    }
                    catch (Exception)
                    {
                        _xDocument = null;
                    }
                }
                return _xDocument;
            }
        }

        public void SaveXml()
        {
            if (_xDocument != null)
            {
                _content = _xDocument.SaveBytes();
            }
        }

        /// <summary>
        /// XML parts are fingerprinted as written by SaveBytes, so a loaded and an unloaded copy
        /// of the same part match.
        /// </summary>
        public byte[] ContentFingerprint => Fingerprint(XDocument is { } xml ? xml.SaveBytes() : _content);

        public static byte[] Fingerprint(byte[] content)
        {
            // SHA-256 gives 32 bytes whatever the content length, so parts can be compared by
            // fingerprint instead of by their full bytes.
            return SHA256.HashData(content);
        }

        /// <summary>
        /// An independent copy: the copy has its own bytes and its own parsed XML.
        /// </summary>
        public DocumentEntry Copy(CIString newPath)
        {
            // Reading Content includes XML edits that were never saved; the copy parses its own
            // document the first time it is read.
            return new DocumentEntry(newPath, (byte[])Content.Clone());
        }

        public static DocumentEntryType Type(CIString contentPath)
        {
            // Checked first, so relationship parts inside the folders below, e.g.
            // ppt/slides/_rels/slide1.xml.rels, are typed Rels rather than Slide.
            if (contentPath.EndsWith(".rels")) return DocumentEntryType.Rels;
            if (contentPath.StartsWith("ppt/slides/")) return DocumentEntryType.Slide;
            if (contentPath.StartsWith("ppt/slideMasters/")) return DocumentEntryType.SlideMaster;
            if (contentPath.StartsWith("ppt/slideLayouts/")) return DocumentEntryType.SlideLayout;
            if (contentPath.StartsWith("ppt/media/")) return DocumentEntryType.Media;
            if (contentPath.StartsWith("ppt/fonts/")) return DocumentEntryType.Fonts;
            if (contentPath.StartsWith("customXml/")) return DocumentEntryType.CustomXml;
            return DocumentEntryType.Other;
        }

        public override string ToString() => ContentPath;
    }
}
