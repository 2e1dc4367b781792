/*
 * Wraps a slide part and its relationships, reaching the shape tree through a lazily built
 * ShapeTreeXml. Most operations delegate to that tree or to its ShapeXml objects and then call
 * Save, several only when something changed. It also reads and repositions the slide's tag
 * relationship id, reads its creation id, and reorders or strips content in Repair and Salvage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    class SlideEntryXml : EntryXml

    {
        public SlideEntryXml(DocumentEntry entry, DocumentEntry relsEntry)
            : base(entry, relsEntry)
        {

        }

        /// <summary>
        /// Hyperlink-click elements anywhere in the shape tree are this slide's
        /// relationship-reference elements.
        /// </summary>
        protected override IEnumerable<XElement> RelRefElements()
        {
            XName hlinkClick = XNames.ResolveOoXName("a:hlinkClick");
            return ShapeTree.Element.Descendants().Where(x => x.Name == hlinkClick);
        }

        ShapeTreeXml _shapeTree;

        const string ChangeTrackingExtensionsUri = "{BB962C8B-B14F-4D97-AF65-F5344CB8AC3E}";

        ShapeTreeXml ShapeTree
        {
            get
            {
                // A slide without p:cSld/p:spTree yields null. Null is not cached, so the tree is
                // looked up again on the next read.
                if (_shapeTree != null) return _shapeTree;

                var spTree = Doc.Root.JumpDown("p:cSld", "p:spTree");
                if (spTree == null) return null;

                _shapeTree = new ShapeTreeXml(spTree);

                return _shapeTree;
            }
        }

        string _tagsRelId;
        public string TagsRelId
        {
            get
            {
                if (_tagsRelId != null) return _tagsRelId;

                var tagsElement = Doc.Root.JumpDown("p:cSld", "p:custDataLst", "p:tags");
                _tagsRelId = tagsElement.AttributeValue(XNames.RelationshipId);
                return _tagsRelId;
            }
            // Writes the tag reference under p:cSld/p:custDataLst, then places custDataLst
            // directly after the shape tree. AddAfterSelf inserts a copy of the already-parented
            // element there, and the original is then removed. The setter also updates the cached
            // id and saves.
            set
            {
                var cdl = Doc.Root.CreateDown("p:cSld", "p:custDataLst");
                cdl.CreateDown("p:tags").SetAttributeValue(XNames.RelationshipId, value);

                ShapeTree.Element.AddAfterSelf(cdl);
                cdl.Remove();

                _tagsRelId = value;
                Save();
            }
        }

        /// <summary>
        /// Assigns the existing tag id back to itself only for the setter's effect of moving
        /// custDataLst after the shape tree and saving; slides without tags are left untouched.
        /// </summary>
        public void FixTagOrdering()
        {
            if (TagsRelId != null)
            {
                TagsRelId = TagsRelId;
            }
        }

        public bool RemoveShapes(ICollection<ShapeXml> shapes)
        {
            return RemoveShapes(shapes.Contains);
        }
        public bool RemoveShapes(Func<ShapeXml, bool> predicate)
        {
            var changed = ShapeTree.RemoveShapes(predicate);
            if (changed)
            {
                Save();
            }

            return changed;
        }

        public void AddShape(TextBoxProperties props, LinkRid linkRid)
        {
            ShapeTree.AddShape(props, linkRid);
            Save();
        }

        public IEnumerable<ShapeXml> FindShapes(Func<ShapeXml, bool> predicate)
        {
            return ShapeTree.Shapes.Where(predicate);
        }

        public void ReplaceText(ICollection<KeyValuePair<string,string>> replacements)
        {
            // The non-short-circuit | makes every shape run its replacements even after one
            // reports a change; the slide saves once if any shape changed.
            if (ShapeTree.Shapes.Aggregate(false, (current, shape) => current | shape.ReplaceText(replacements)))
            {
                Save();
            }
        }

        public List<ReversibleTextReplacement> ReplaceTextReversible(ICollection<KeyValuePair<string, string>> replacements, System.StringComparison stringComparison)
        {
            // Gathers every shape's replacement records into one list and saves only when at least
            // one record exists.
            var all = ShapeTree.Shapes.Aggregate(
                new List<ReversibleTextReplacement>(),
                (current, shape) =>
                {
                    current.AddRange(shape.ReplaceTextReversible(replacements, stringComparison));
                    return current;
                });
            if (all.Count > 0)
            {
                Save();
            }
            return all;
        }

        public bool ReverseTextReplacements(List<ReversibleTextReplacement> replacements, bool forceReverseEvenIfEdited)
        {
            // As in ReplaceText, | keeps every shape reversing, and the slide saves only if one
            // changed.
            bool anyChanged = ShapeTree.Shapes.Aggregate(false, (current, shape) => current | shape.ReverseTextReplacements(replacements, forceReverseEvenIfEdited));
            if (anyChanged)
            {
                Save();
            }
            return anyChanged;
        }

        public string AllText()
        {
            return ShapeTree.AllText;
        }

        public TitleGuess TitleGuess(int lowX, int highX, int lowY, int highY)
        {
            return ShapeTree.TitleGuess(lowX, highX, lowY, highY);
        }

        public uint? CreationId
        {
            get
            {
                // Finds the p:ext under p:cSld/p:extLst with the matching uri and takes its first
                // child with local name creationId, in any namespace. It then parses val as an
                // unsigned integer; a missing element, a missing attribute or a non-numeric value
                // gives null.
                var extId = Doc.Root.JumpDownMany("p:cSld", "p:extLst", "p:ext").FirstOrDefault(e => e.AttributeValue("uri") ==  ChangeTrackingExtensionsUri);
                var id = extId?.Elements().FirstOrDefault(e => e.Name.LocalName=="creationId");
                var val = id?.AttributeValue("val");
                if (val == null)
                    return null;

                if (uint.TryParse(val, out uint result))
                    return result;

                return null;
            }
        }

        public IEnumerable<XElement> WebExtensionRefs()
        {
            return Doc.Descendants(XNames.ResolveOoXName("we:webextensionref"));
        }

        public void AddGraphicFrameForWebExtension(string rid, int offsetX, int offsetY, int sizeX, int sizeY)
        {
            ShapeTree.AddGraphicFrameForWebExtension(rid, offsetX, offsetY, sizeX, sizeY);
            Save();
        }

        public void AddPic(string blipRid, string linkRid, string name, int offsetX, int offsetY, int sizeX, int sizeY, bool locked, bool embedded)
        {
            ShapeTree.AddPic(blipRid, linkRid, name, offsetX, offsetY, sizeX, sizeY, locked, embedded);
            Save();
        }

        public void RemovePics(Func<string, bool> namePredicate)
        {
            if (ShapeTree.RemovePics(namePredicate))
            {
                Save();
            }
        }

        public void Repair()
        {
            // Puts p:cSld's children into the listed order before the shape tree repairs itself.
            Doc.Root.JumpDown("p:cSld").ForceChildOrder("p:bg", "p:spTree", "p:custDataLst", "p:controls", "p:extLst");
            ShapeTree.Repair();
            Save();
        }

        public void Salvage()
        {
            // Repair saves once; Salvage then drops internal hyperlink relationships, salvages the
            // shape tree and saves again.
            Repair();
            RemoveRels(r => r.Type == RelType.Hyperlink && r.Mode == RelMode.Internal);
            ShapeTree.Salvage();
            Save();
        }

    }
}
