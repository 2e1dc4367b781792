/*
 * Provides generic graph and tree helpers, plus two wrappers that edit parts of a presentation
 * package in place. A LinkedDirectedNode graph is built by PointTo calls and turned into a
 * TreeNode tree by a depth-first walk that drops cycles and repeated nodes. TreeNode keeps its
 * children sorted by cargo and counts the nodes in its subtree. TableStylesXml merges a source
 * table-style list into a destination presentation and drops duplicate style ids. TagsXml presents
 * the p:tag elements of a tag list as a string dictionary. Both wrappers write each change to the
 * XML and then call SaveXml on their DocumentEntry.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// Directed graph node whose ToNodes list holds its outgoing edges; those edges may form
    /// cycles, which LinkTreeStructure cuts.
    /// </summary>
    public class LinkedDirectedNode<T>
    {
        public readonly T Cargo;
        public readonly List<LinkedDirectedNode<T>> ToNodes = new List<LinkedDirectedNode<T>>();

        public LinkedDirectedNode(T cargo)
        {
            Cargo = cargo;
        }

        /// <summary>
        /// Adds an edge only once, so repeated PointTo calls for the same target leave a single
        /// entry.
        /// </summary>
        internal void PointTo(LinkedDirectedNode<T> target)
        {
            if (!ToNodes.Contains(target))
                ToNodes.Add(target);
        }

        public override string ToString()
        {
            return Cargo?.ToString() ?? "";
        }

        /// <summary>
        /// Depth-first walk that shares one visited set across the whole call. The Where filter
        /// runs lazily while the TreeNode constructor enumerates the children, so a node already
        /// reached through an earlier sibling's subtree is skipped for later siblings. Each
        /// reachable node therefore appears once, and the parent it lands under depends on ToNodes
        /// order. For edges A to B, A to C and B to C, the result is A(B(C)), not A(B(C), C).
        /// </summary>
        private TreeNode<T2> LinkTreeStructure<T2>(Func<T, T2> mapping, HashSet<LinkedDirectedNode<T>> visited)
        {
            visited.Add(this);
            return new TreeNode<T2>(mapping(Cargo), ToNodes.Where(n => !visited.Contains(n)).Select(n => n.LinkTreeStructure(mapping, visited)));
        }

        /// <summary>
        /// Starts a fresh visited set, so separate calls do not affect each other, and maps each
        /// cargo through mapping as the tree is built.
        /// </summary>
        public TreeNode<T2> LinkTreeStructure<T2>(Func<T, T2> mapping)
        {
            return LinkTreeStructure(mapping, new HashSet<LinkedDirectedNode<T>>());
        }
    }

    /// <summary>
    /// Immutable tree whose children are ordered by their cargo using Comparer&lt;T&gt;.Default.
    /// </summary>
    public class TreeNode<T>
    {
        /// <summary>
        /// Keys are the children's cargos, but only the values are ever read, so the list acts as a
        /// sorted bag of children.
        /// </summary>
        readonly SortedList<T, TreeNode<T>> _children;

        public TreeNode(T cargo, IEnumerable<TreeNode<T>> children)
        {
            // TotalCount is this node plus every descendant: a root with two leaf children gets 1
            // + 1 + 1 = 3.
            TotalCount = 1;
            // The comparer never reports equality, so two children with equal cargo are both kept
            // instead of Add throwing a duplicate-key exception.
            var childMap = new SortedList<T, TreeNode<T>>(new IgnoredMatchComparer());
            foreach (var c in children)
            {
                childMap.Add(c.Cargo, c);
                TotalCount += c.TotalCount;
            }
            _children = childMap;
            Cargo = cargo;
        }

        public T Cargo { get; }
        public int TotalCount { get; }
        public IEnumerable<TreeNode<T>> ChildNodes => _children.Values;

        public TreeNode<T2> Map<T2>(Func<T, T2> transform)
        {
            // Builds a new tree whose children are re-sorted by their transformed cargo, so
            // sibling order can differ from the source tree.
            return new TreeNode<T2>(transform(Cargo), ChildNodes.Select(n => n.Map(transform)));
        }

        public override string ToString()
        {
            // Recursive: A with leaf children B and C prints "A (B (), C ())".
            return $"{Cargo} ({string.Join(", ", ChildNodes.Select(c => c.ToString()).ToArray())})";
        }

        class IgnoredMatchComparer : IComparer<T>
        {
            public int Compare(T x, T y)
            {
                var result = Comparer<T>.Default.Compare(x, y);
                if (result != 0) return result;

                // When the comparison returns zero matching on the only field the comparer knows about, we don't
                // want to treat the entries as identical since they might not actually be identical.
                return 1;
            }
        }
    }

    /// <summary>
    /// Wraps the root of a table-style list part; the root's child elements are the individual
    /// styles.
    /// </summary>
    internal class TableStylesXml : Compilation.IMergeEntry, IRepairable
    {
        readonly XElement _tblStyleLst;
        public readonly DocumentEntry Entry;

        public TableStylesXml(DocumentEntry entry)
        {
            Entry = entry;
            _tblStyleLst = entry.XDocument.Root;
        }

        void AddTableStyle(XElement tblStyle)
        {
            _tblStyleLst.Add(tblStyle);
            Entry.SaveXml();
        }

        /// <summary>
        /// If the destination has no table-style part, copies this entry across and returns a
        /// deferred action that the caller runs later to add the presentation relationship to it.
        /// Otherwise appends every local style to the existing list, deduplicates there, and
        /// returns null because nothing is left to do later.
        /// </summary>
        public Action MergeInto(Compilation.IMergeStager tracker)
        {
            var existing = tracker.Destination.TableStylesXml;
            if (existing == null)
            {
                tracker.Destination.Doc.AddEntryCopy(Entry);
                return () => tracker.Destination.PresentationXml.AssociatedRels.AddRel(Entry.ContentPath, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/tableStyles", false);
            }
            // XContainer.Add clones elements that already have a parent, so the source list stays
            // intact; each append also saves the destination entry.
            foreach (XElement tblStyle in _tblStyleLst.Elements())
                existing.AddTableStyle(tblStyle);
            existing.RemoveDuplicates();
            return null;
        }

        /// <summary>
        /// Keeps the first style seen for each styleId and removes later ones; styles without a
        /// styleId are never removed.
        /// </summary>
        void RemoveDuplicates()
        {
            HashSet<string> seenIds = new HashSet<string>();
            // ToList takes a snapshot so that removing elements does not disturb the enumeration.
            foreach (var tblStyle in _tblStyleLst.Elements().ToList())
            {
                var tblStyleId = tblStyle.AttributeValue("styleId");
                if (tblStyleId == null)
                    continue;

                if (seenIds.Contains(tblStyleId))
                {
                    tblStyle.Remove();
                    Entry.SaveXml();
                    continue;
                }

                seenIds.Add(tblStyleId);
            }
        }

        /// <summary>
        /// Both Repair and Salvage come down to this duplicate removal.
        /// </summary>
        public void Repair()
        {
            RemoveDuplicates();
        }

        public void Salvage()
        {
            Repair();
        }
    }

    /// <summary>
    /// Dictionary view over the p:tag elements of the root, keyed by the tag name and valued by the
    /// val attribute.
    /// </summary>
    internal class TagsXml : IDictionary<CIString, string>
    {
        readonly XElement _tagLst;
        readonly DocumentEntry _entry;
        /// <summary>
        /// Null until TagsCache first builds it; after that, every mutator keeps it in step with
        /// the XML.
        /// </summary>
        Dictionary<CIString, Tag> _tagsCache;

        // Wrapper on Tag's to allow updating text inplace
        class Tag
        {
            public readonly XElement Element;
            public readonly string Name;

            string _val;
            public string Val
            {
                get { return _val; }
                set
                {
                    if (_val == value) return;

                    Element.SetAttributeValue("val", value);
                    _val = value;
                }
            }

            public Tag(XElement element, string name, string val)
            {
                Element = element;
                Name = name;
                _val = val;
            }
            
            public Tag(XElement element) : this(element, element.AttributeValue("name"), element.AttributeValue("val"))
            {
            }
        }

        public TagsXml(DocumentEntry entry)
        {
            _entry = entry;
            _tagLst = entry.XDocument.Root;
        }

        Dictionary<CIString, Tag> TagsCache
        {
            get
            {
                if (_tagsCache != null)
                    return _tagsCache;

                // ToDictionary throws if two p:tag elements share a name under CIString equality,
                // so a list with duplicate names fails on first access.
                _tagsCache = _tagLst.JumpDownMany("p:tag").Select(t => new Tag(t)).ToDictionary(t => (CIString)t.Name);
                return _tagsCache;
            }
        }

        public IEnumerator<KeyValuePair<CIString, string>> GetEnumerator()
        {
            return TagsCache.Select(s => new KeyValuePair<CIString, string>(s.Key, s.Value.Val)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(KeyValuePair<CIString, string> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            // The cache and the XML are cleared together and saved, like the other mutators.
            TagsCache.Clear();

            _tagLst.RemoveAll();
            Save();
        }

        public bool Contains(KeyValuePair<CIString, string> item)
        {
            Tag tag;
            return
                TagsCache.TryGetValue(item.Key, out tag) &&
                tag.Val == item.Value;
        }

        /// <summary>
        /// Writes entries in cache order starting at arrayIndex; an array that is too short raises
        /// IndexOutOfRangeException from the element assignment.
        /// </summary>
        public void CopyTo(KeyValuePair<CIString, string>[] array, int arrayIndex)
        {
            int count = 0;
            foreach (var kvp in TagsCache)
            {
                array[arrayIndex + count] = new KeyValuePair<CIString, string>(kvp.Key, kvp.Value.Val);
                count++;
            }
        }

        public bool Remove(KeyValuePair<CIString, string> item)
        {
            return Remove(item.Key);
        }

        public int Count { get { return TagsCache.Count; } }

        public bool IsReadOnly { get { return false; } }

        public bool ContainsKey(CIString key)
        {
            return TagsCache.ContainsKey(key);
        }

        /// <summary>
        /// The cache Add runs before the element is appended, so adding an existing key throws
        /// ArgumentException and leaves the XML unchanged.
        /// </summary>
        public void Add(CIString key, string value)
        {
            var el = XNames.Element("p:tag",
                    new XAttribute("val", value),
                    new XAttribute("name", key));

            TagsCache.Add(key, new Tag(el, (string)key, value));
            _tagLst.Add(el);
            Save();
        }

        /// <summary>
        /// Removes the tag from both the cache and the XML, then saves; an absent key returns false
        /// without saving.
        /// </summary>
        public bool Remove(CIString key)
        {
            Tag tag;
            if (!TagsCache.TryGetValue(key, out tag))
                return false;

            TagsCache.Remove(key);
            tag.Element.Remove();
            Save();
            return true;
        }

        public bool TryGetValue(CIString key, out string value)
        {
            Tag tag;
            if (TagsCache.TryGetValue(key, out tag))
            {
                value = tag.Val;
                return true;
            }
            value = null;
            return false;
        }

        public string this[CIString key]
        {
            // A missing key throws KeyNotFoundException from the cache.
            get { return TagsCache[key].Val; }
            set
            {
                Tag tag;
                // An existing tag is updated in place and saved, with the val attribute rewritten
                // only if the value differs; an unknown key goes through Add, which does its own
                // save.
                if (TagsCache.TryGetValue(key, out tag))
                {
                    tag.Val = value;
                    Save();
                }
                else
                    Add(key, value);
            }
        }

        public ICollection<CIString> Keys
        {
            get { return TagsCache.Keys; }
        }

        public ICollection<string> Values
        {
            // Returns a new list, so later changes to the tags are not reflected in it.
            get { return TagsCache.Values.Select(s => s.Val).ToList(); }
        }

        void Save()
        {
            _entry.SaveXml();
        }
    }
}
