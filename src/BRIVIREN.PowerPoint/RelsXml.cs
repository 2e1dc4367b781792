/*
 * Reads and edits one package relationships part that is held as an XML document entry. The
 * Relationship children of the root are parsed on first use into Rel objects, kept in a dictionary
 * keyed by Id that ignores case. AddRel and Rel.Remove change that dictionary and the XML tree
 * together, and they call Entry.SaveXml after each change. Targets are stored relative to a base
 * directory taken from the entry's own path and are resolved back to absolute content paths on
 * demand. Each Rel holds its parent so it can convert paths and save through the same entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    internal class RelsXml
    {
        public readonly DocumentEntry Entry;
        private readonly XElement _relationships;
        private Dictionary<string, Rel> _rels;
        private CIString _currentPath;
        /// <summary>
        /// This is where the free-id search starts. It only grows, so an id freed below it by
        /// Remove is not handed out again by this instance. For example, with rId1 to rId3 present,
        /// the first AddRel returns rId4 and leaves this at 4.
        /// </summary>
        private int _lastRelId = 1;

        /// <summary>
        /// Other, ItemProps and Comments2018 reach the default branch and throw
        /// NotSupportedException, so AddRel(RelType) accepts only the types listed here.
        /// </summary>
        private static string TypeUrl(RelType type)
        {
            switch (type)
            {
                case RelType.Slide:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide";
                case RelType.SlideMaster:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideMaster";
                case RelType.SlideLayout:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/slideLayout";
                case RelType.NotesSlide:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/notesSlide";
                case RelType.Tags:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/tags";
                case RelType.NotesMaster:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/notesMaster";
                case RelType.HandoutMaster:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/handoutMaster";
                case RelType.Hyperlink:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink";
                case RelType.CustomXml:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml";
                case RelType.WebExtension:
                    return "http://schemas.microsoft.com/office/2011/relationships/webextension";
                case RelType.Image:
                    return "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";
                default:
                    throw new NotSupportedException("don't know how to get type url for \"other\" reltype");
            }
        }

        /// <summary>
        /// Keeps the root of the given document, so elements added to or removed from
        /// _relationships change that document itself. The public constructor passes
        /// entry.XDocument.
        /// </summary>
        private RelsXml(DocumentEntry entry, XDocument doc)
        {
            Entry = entry;
            _relationships = doc.Root;
        }

        public RelsXml(DocumentEntry entry) : this(entry, entry.XDocument)
        {
        }

        public static RelsXml Create(CIString contentPath)
        {
            var doc = XDocument.Parse("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\n</Relationships>");
            return new RelsXml(new DocumentEntry(contentPath, doc));
        }

        /// <summary>
        /// Built once and then cached. Elements without an Id are dropped because ParseRel returns
        /// null for them. Two ids that differ only in case make ToDictionary throw
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, Rel> RelsLookup => _rels ?? (_rels = RelElements()
                .Select(ParseRel)
                .Where(r => r != null)
                .ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase));

        public IEnumerable<Rel> Rels => RelsLookup.Values;

        /// <summary>
        /// An unknown id returns null rather than throwing, and the match ignores case, so "RID2"
        /// finds "rId2".
        /// </summary>
        public Rel FindRelById(string id)
        {
            if (!RelsLookup.TryGetValue(id, out var rel))
                return null;
            return rel;
        }

        private IEnumerable<XElement> RelElements()
        {
            return _relationships.Elements(XNames.Relationship);
        }

        /// <summary>
        /// Cached after first use. AbsoluteContentPath and RelativeContentPath both convert against
        /// this same base, so a path read and written back keeps the same form.
        /// </summary>
        private CIString CurrentPath => _currentPath ?? (_currentPath = ZipPath.GetDirectoryName(Entry.ContentPath, 2));

        private CIString AbsoluteContentPath(CIString relativeContentPath)
        {
            return ZipPath.ResolveRelativePath(CurrentPath, relativeContentPath);
        }

        private CIString RelativeContentPath(CIString absoluteContentPath)
        {
            return ZipPath.MakeRelativePath(CurrentPath, absoluteContentPath);
        }

        /// <summary>
        /// Only a TargetMode of exactly "External" gives RelMode.External. A missing or different
        /// value counts as Internal.
        /// </summary>
        private Rel ParseRel(XElement relationship)
        {
            var id = relationship.AttributeValue("Id");
            if (id == null)
                return null;
            var target = relationship.AttributeValue("Target");
            var type = relationship.AttributeValue("Type");
            var targetMode = relationship.AttributeValue("TargetMode");
            return new Rel(this, relationship, (CIString)target, id, type, targetMode == "External" ? RelMode.External : RelMode.Internal);
        }

        /// <summary>
        /// Calling RelsLookup here builds the dictionary before AddRel appends its element, so the
        /// new element is not parsed twice.
        /// </summary>
        private string AvailableRelId()
        {
            var lookup = RelsLookup;
            while (lookup.ContainsKey("rId" + _lastRelId))
                _lastRelId++;
            return "rId" + _lastRelId;
        }

        /// <summary>
        /// An external target is written as given, while an internal one is first made relative to
        /// CurrentPath. The null passed when external is false is ignored by the XElement
        /// constructor, so no TargetMode attribute appears. The element is added to the tree before
        /// ParseRel wraps it, so the returned Rel edits the live element.
        /// </summary>
        public Rel AddRel(CIString targetContentPath, string typeUrl, bool external = false)
        {
            var id = AvailableRelId();
            var element = new XElement(XNames.Relationship,
                new XAttribute("Target", external ? targetContentPath : RelativeContentPath(targetContentPath)),
                external ? new XAttribute("TargetMode", "External") : null,
                new XAttribute("Type", typeUrl),
                new XAttribute("Id", id));
            _relationships.Add(element);
            var rel = ParseRel(element);
            // The dictionary was already built by AvailableRelId, so the new Rel must be
            // registered here by hand.
            RelsLookup[id] = rel;
            Entry.SaveXml();
            return rel;
        }

        public Rel AddRel(CIString targetContentPath, RelType type, bool external = false)
        {
            return AddRel(targetContentPath, TypeUrl(type), external);
        }

        /// <summary>
        /// Wraps one Relationship element. It caches the resolved target path and the classified
        /// type, and it writes changes back through its parent.
        /// </summary>
        public class Rel
        {
            readonly RelsXml _parent;
            readonly XElement _element;
            CIString _target;
            public readonly RelMode Mode;

            CIString _targetContentPath;
            RelType? _relType;

            public Rel(RelsXml parent, XElement element, CIString target, string id, string type, RelMode mode)
            {
                _parent = parent;
                _element = element;
                _target = target;
                Id = id;
                TypeUri = type;
                Mode = mode;
            }

            /// <summary>
            /// The absolute path is resolved from the stored relative Target once and then cached.
            /// It is null when the element has no Target.
            /// </summary>
            public CIString TargetContentPath
            {
                get
                {
                    if (_targetContentPath != null)
                        return _targetContentPath;
                    if (_target == null)
                        return null;
                    _targetContentPath = _parent.AbsoluteContentPath(_target);
                    return _targetContentPath;
                }
                set
                {
                    // Setting a value equal to the current one writes nothing and does not save.
                    if (_targetContentPath == value)
                        return;
                    _targetContentPath = value;
                    // The relative form is rebuilt from the new absolute path, so the attribute
                    // stays relative to the parent's base directory. Mode is left unchanged.
                    _target = _parent.RelativeContentPath(_targetContentPath);
                    _element.SetAttributeValue("Target", _target);
                    _parent.Entry.SaveXml();
                }
            }

            public string Id { get; }

            public RelType Type
            {
                get
                {
                    if (_relType.HasValue)
                        return _relType.Value;
                    // The type is classified by the end of TypeUri and cached. The leading slash
                    // in "/slide" keeps ".../slideLayout" from matching Slide, and
                    // ".../slideMaster" becomes SlideMaster. A null or unmatched URI gives Other.
                    _relType = TypeUri == null ? RelType.Other
                        : TypeUri.EndsWith("/slide") ? RelType.Slide
                        : TypeUri.EndsWith("/slideLayout") ? RelType.SlideLayout
                        : TypeUri.EndsWith("/slideMaster") ? RelType.SlideMaster
                        : TypeUri.EndsWith("/tags") ? RelType.Tags
                        : TypeUri.EndsWith("/notesSlide") ? RelType.NotesSlide
                        : TypeUri.EndsWith("notesMaster") ? RelType.NotesMaster
                        : TypeUri.EndsWith("handoutMaster") ? RelType.HandoutMaster
                        : TypeUri.EndsWith("hyperlink") ? RelType.Hyperlink
                        : TypeUri.EndsWith("customXml") ? RelType.CustomXml
                        : TypeUri.EndsWith("webextension") ? RelType.WebExtension
                        : TypeUri.EndsWith("customXmlProps") ? RelType.ItemProps
                        : TypeUri.EndsWith("image") ? RelType.Image
                        : TypeUri.EndsWith("office/2018/10/relationships/comments") ? RelType.Comments2018
                        : RelType.Other;
                    return _relType.Value;
                }
            }

            public string TypeUri { get; }

            /// <summary>
            /// Removes the Rel from the lookup and from the tree, then saves. A second call throws
            /// InvalidOperationException, because the element no longer has a parent.
            /// </summary>
            public void Remove()
            {
                _parent.RelsLookup.Remove(Id);
                _element.Remove();
                _parent.Entry.SaveXml();
            }
        }
    }
}
