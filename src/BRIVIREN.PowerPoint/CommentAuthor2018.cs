/*
 * Wraps the 2018 comment-authors XML part of a presentation. Each p188:author element under the
 * root is read as a CommentAuthor2018 snapshot of its attributes, with the author id as the key
 * throughout. The part can be merged into another presentation, trimmed to a set of ids to keep,
 * or cleared of repeated ids. Changes are made to the in-memory XDocument and are written back
 * through Entry.SaveXml only when at least one element was added or removed.
 */
using BRIVIREN.PowerPoint.Compilation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    public class CommentAuthor2018
    {

        internal XElement Element { get; }

        //
        // Summary:
        //     Author id attribute value.
        //
        // Remarks:
        //     This attribute is used to store the author id. This attribute is used to identify
        //     the author of the comment.
        public string Id { get; }
        //
        // Summary:
        //     Comment author name attribute value.
        //
        // Remarks:
        //     Specifies the comment author name.
        public string Name { get; }
        //
        // Summary:
        //     Comment Author Initials Value (Part 5, §5.9.2.2).
        //
        // Remarks:
        //     This attribute specifies the initials of the author of this comment. The value
        //     of this attribute is typically specified by the application when the comment
        //     is created.
        public string Initials { get; }
        //
        // Summary:
        //     User id attribute value.
        public string UserId { get; }
        //
        // Summary:
        //     Provider id attribute value.
        public string ProviderId { get; }

        /// <summary>
        /// Attribute values are read once here, so later edits to the element do not show in these
        /// properties. Element keeps the live node so that callers can add it elsewhere or remove
        /// it.
        /// </summary>
        public CommentAuthor2018(XElement author)
        {
            Element = author;
            Id = author.AttributeValue("id");
            Name = author.AttributeValue("name");
            Initials = author.AttributeValue("initials");
            UserId = author.AttributeValue("userId");
            ProviderId = author.AttributeValue("providerId");
        }
    }

    // https://learn.microsoft.com/en-us/openspecs/office_standards/ms-pptx/aee69b83-2dc7-44ab-8993-ca301d8afd5b
    internal class CommentAuthors2018Xml: IMergeEntry, IRepairable
    {
        private readonly XElement _authorLst;

        public readonly DocumentEntry Entry;

        
        public CommentAuthors2018Xml(DocumentEntry entry)
        {
            Entry = entry;
            _authorLst = entry.XDocument.Root;
        }

        /// <summary>
        /// When the destination has no authors part, the whole entry is copied and a deferred
        /// action is returned that adds the presentation relationship. Otherwise the authors are
        /// merged into the existing part and null is returned.
        /// </summary>
        public Action MergeInto(IMergeStager tracker)
        {
            var comments = tracker.Destination.CommentAuthors2018Xml;
            if (comments == null)
            {
                tracker.Destination.Doc.AddEntryCopy(Entry);
                return () => tracker.Destination.PresentationXml.AssociatedRels.AddRel(Entry.ContentPath,
                    "http://schemas.microsoft.com/office/2018/10/relationships/authors", false);
            }

            comments.AddAuthors(Authors);
            return null;
        }


        public void AddAuthors(IEnumerable<CommentAuthor2018> newAuthors)
        {
            // ToDictionary throws if this part already holds duplicate ids. Incoming authors whose
            // id is already present are skipped, and so are repeats within newAuthors.
            var authorsById = Authors.ToDictionary(a => a.Id);
            var shouldSave = false;
            foreach (var author in newAuthors)
            {
                if (authorsById.ContainsKey(author.Id))
                    continue;
                // XElement.Add clones an element that already has a parent, so the source document
                // keeps its own node.
                _authorLst.Add(author.Element);
                authorsById[author.Id] = author;
                shouldSave = true;
            }

            if (shouldSave)
            {
                Entry.SaveXml();
            }
        }

        public IEnumerable<CommentAuthor2018> Authors => _authorLst.JumpDownMany("p188:author").Select(elem => new CommentAuthor2018(elem));


        public void RemoveDuplicates()
        {
            // The lazy Authors query is copied to a list before any element is removed. Only the
            // first author with each id is kept.
            var originalAuthors = Authors.ToList();
            var idSet = new HashSet<string>();
            var shouldSave = false;
            foreach (var author in originalAuthors)
            {
                if (!idSet.Add(author.Id))
                {
                    author.Element.Remove();
                    shouldSave = true;
                }
            }

            if (shouldSave)
            {
                Entry.SaveXml();
            }
        }

        /// <summary>
        /// Every author whose id is not in keepingIds is removed, so an empty set removes all
        /// authors.
        /// </summary>
        public void RemoveExceptFor(HashSet<string> keepingIds)
        {
            var originalAuthors = Authors.ToList();
            var shouldSave = false;
            foreach (var author in originalAuthors)
            {
                if (keepingIds.Contains(author.Id))
                {
                    continue;
                }
                author.Element.Remove();
                shouldSave = true;
            }

            if (shouldSave)
            {
                Entry.SaveXml();
            }
        }
        public void Repair()
        {
            RemoveDuplicates();
        }

        public void Salvage()
        {
            Repair();
        }
    }
}
