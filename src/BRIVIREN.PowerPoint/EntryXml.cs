/*
 * Wraps one XML part of the package together with its optional relationships part. It also tracks
 * the elements that point at those relationships through a relationship-id attribute. Subclasses
 * choose which elements count by overriding RelRefElements. RelRefs parses those elements lazily
 * into a cached list, and InvalidateRelRefs drops that cache after the tree changes. RemoveRels
 * deletes matching relationships and then every reference to them, and each removed reference
 * saves the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    abstract class EntryXml
    {
        public class RelRef
        {
            private readonly EntryXml _parent;
            private readonly XElement _element;

            private RelRef(XElement element, string relId, EntryXml parent)
            {
                _element = element;
                RelId = relId;
                _parent = parent;
            }

            public string RelId { get; }

            /// <summary>
            /// Gives 0 when the "id" attribute is missing, empty or not an unsigned integer.
            /// </summary>
            public uint LocalId => _element.AttributeValue((XName)"id", 0u);

            /// <summary>
            /// Removes the element from the XML and from the parent's cached list, so RelRefs stops
            /// reporting it. It then writes the entry back.
            /// </summary>
            public void Remove()
            {
                _element.Remove();
                _parent._relRefs.Remove(this);
                _parent.Save();
            }

            /// <summary>
            /// Returns null for elements without a relationship-id attribute.
            /// </summary>
            public static RelRef? Parse(EntryXml parent, XElement element)
            {
                var id = element.Attribute(XNames.RelationshipId);
                if (id != null)
                {
                    return new RelRef(element, id.Value, parent);
                }
                return null;
            }

            public RelsXml.Rel Rel
            {
                get
                {
                    // A RelRef obtained through RelRefs exists only when AssociatedRels is set,
                    // because RelRefs is empty otherwise. An id missing from the relationships
                    // part is reported as InvalidDocumentException.
                    var rel = _parent.AssociatedRels!.FindRelById(RelId);
                    if (rel == null)
                    {
                        throw new InvalidDocumentException("No rel " + RelId + " for entry: " + _parent.Entry.ContentPath);
                    }
                    return rel;
                }
            }
        }

        public readonly RelsXml? AssociatedRels;
        public readonly DocumentEntry Entry;
        protected readonly XDocument Doc;
        /// <summary>
        /// Cache of parsed references. Null means it must be rebuilt on the next read.
        /// </summary>
        private List<RelRef>? _relRefs;

        private EntryXml(DocumentEntry entry, XDocument doc, RelsXml? associatedRels)
        {
            Entry = entry;
            AssociatedRels = associatedRels;
            Doc = doc;
        }

        /// <summary>
        /// Loads the part's XDocument from the entry, and wraps relsEntry in a RelsXml only when
        /// one is given.
        /// </summary>
        protected EntryXml(DocumentEntry entry, DocumentEntry? relsEntry)
            : this(entry, entry.XDocument, relsEntry == null ? null : new RelsXml(relsEntry))
        {
        }

        /// <summary>
        /// By default the part has no references. Subclasses return the elements that may carry a
        /// relationship id.
        /// </summary>
        protected virtual IEnumerable<XElement> RelRefElements()
        {
            return Enumerable.Empty<XElement>();
        }

        /// <summary>
        /// Call this after adding or replacing reference elements so that the next RelRefs read
        /// rescans the tree.
        /// </summary>
        protected void InvalidateRelRefs()
        {
            _relRefs = null;
        }

        public IEnumerable<RelRef> RelRefs
        {
            get
            {
                if (AssociatedRels == null)
                {
                    return Enumerable.Empty<RelRef>();
                }
                if (_relRefs != null)
                {
                    return _relRefs;
                }
                // Elements without an id parse to null and are filtered out. ToList fixes the list
                // so the cache stays stable between reads.
                return (_relRefs = RelRefElements().Select(e => RelRef.Parse(this, e)!).Where(r => r != null).ToList());
            }
        }

        public void RemoveRels(Func<RelsXml.Rel, bool> match)
        {
            if (AssociatedRels == null)
            {
                return;
            }
            // ToDictionary throws if two matching relationships share an Id.
            var removedRels = AssociatedRels.Rels.Where(match).ToDictionary(r => r.Id);
            // Materialized first, because RelRef.Remove edits the cached list, and enumerating
            // that list while removing from it would throw.
            var relRefsToBeRemoved = RelRefs.Where(r => removedRels.ContainsKey(r.RelId)).ToList();
            // Relationships are removed before the elements that refer to them.
            foreach (var relToBeRemoved in removedRels.Values)
            {
                relToBeRemoved.Remove();
            }
            foreach (var relRefToBeRemoved in relRefsToBeRemoved)
            {
                relRefToBeRemoved.Remove();
            }
        }

        protected void Save()
        {
            Entry.SaveXml();
        }
    }
}
