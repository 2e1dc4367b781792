/*
 * LINQ to XML helpers used across the library. They read and write an XDocument from bytes, walk
 * element paths and parse attributes with defaults. They also reorder children and concatenate
 * strings. Names given as strings are resolved through XNames.ResolveOoXName. CreateDown builds
 * any missing elements along a path, while JumpDown and JumpDownMany only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    static class Extensions
    {
        /// <summary>
        /// Matches direct children by local name, case-insensitively, in any namespace.
        /// </summary>
        public static IEnumerable<XElement> LocalElements(this XContainer container, string localName)
        {
            return container.Elements().Where(e => string.Equals(e.Name.LocalName, localName, StringComparison.InvariantCultureIgnoreCase));
        }

        public static XDocument ReadXDocument(this byte[] content)
        {
            using (var reader = XmlReader.Create(new MemoryStream(content)))
            {
                return XDocument.Load(reader);
            }
        }

        public static byte[] SaveBytes(this XDocument document)
        {
            using (var mem = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte-order mark. The writer is disposed before
                // ToArray so that its buffered output reaches the stream.
                using (var writer = XmlWriter.Create(mem, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    document.Save(writer);
                }
                return mem.ToArray();
            }
        }

        public static XElement CreateDown(this XElement element, params string[] names)
        {
            return CreateDown(element, names.Select(n => XNames.ResolveOoXName(n)));
        }

        public static XElement CreateDown(this XElement element, params XName[] names)
        {
            return CreateDown(element, names.AsEnumerable());
        }

        /// <summary>
        /// At each step it takes the first child with that name, appending a new one when none
        /// exists, and returns the deepest element. With no names it returns the element itself.
        /// New elements go at the end, so their order among siblings may need ForceChildOrder.
        /// </summary>
        public static XElement CreateDown(this XElement element, IEnumerable<XName>  names)
        {
            foreach (var name in names)
            {
                var child = element.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    element.Add(child);
                }
                element = child;
            }

            return element;
        }

        public static XElement? JumpDown(this XElement? element, params string[] names)
        {
            return JumpDown(element, names.Select(n => XNames.ResolveOoXName(n)));
        }

        public static XElement? JumpDown(this XElement? element, params XName[] names)
        {
            return JumpDown(element, names.AsEnumerable());
        }

        /// <summary>
        /// Follows the first matching child at each step. It returns null as soon as a step is
        /// missing or when the starting element is null. With no names it returns the element
        /// itself.
        /// </summary>
        public static XElement? JumpDown(this XElement? element, IEnumerable<XName> names)
        {
            if (element == null)
            {
                return null;
            }

            foreach (var name in names)
            {
                element = element.Element(name);

                if (element == null)
                {
                    break;
                }
            }
            return element;
        }

        public static IEnumerable<XElement> JumpDownMany(this XElement? element, params string[] names)
        {
            return JumpDownMany(element, names.Select(n => XNames.ResolveOoXName(n)));
        }

        public static IEnumerable<XElement> JumpDownMany(this XElement? element, params XName[] names)
        {
            return JumpDownMany(element, names.AsEnumerable());
        }

        /// <summary>
        /// Expands every match at each level. For example, two "a" children that each hold two "b"
        /// children give four results for ("a", "b"). It stops early once a level is empty.
        /// </summary>
        public static IEnumerable<XElement> JumpDownMany(this XElement? element, IEnumerable<XName> names)
        {
            if (element == null)
            {
                return Enumerable.Empty<XElement>();
            }

            var results = new List<XElement> { element };

            foreach (var name in names)
            {
                results = results.SelectMany(s => s.Elements(name)).ToList();
                if (results.Count == 0)
                {
                    return results;
                }
            }

            return results;
        }

        public static IEnumerable<XElement> JumpDownMany(this IEnumerable<XElement>? elements, params string[] names)
        {
            return JumpDownMany(elements, names.Select(n => XNames.ResolveOoXName(n)));
        }

        public static IEnumerable<XElement> JumpDownMany(this IEnumerable<XElement>? elements, params XName[] names)
        {
            return JumpDownMany(elements, names.AsEnumerable());
        }

        /// <summary>
        /// Flattened lazily, so each source element is walked only when the result is enumerated.
        /// </summary>
        public static IEnumerable<XElement> JumpDownMany(this IEnumerable<XElement>? elements, IEnumerable<XName> names)
        {
            if (elements == null)
            {
                return Enumerable.Empty<XElement>();
            }

            return elements.SelectMany(e => e.JumpDownMany(names));
        }

        public static string? AttributeValue(this XElement? element, XName name)
        {
            var att = element?.Attribute(name);
            return att == null ? null : att.Value;
        }

        /// <summary>
        /// Returns the default when the attribute is missing or empty, or when it does not parse as
        /// an int.
        /// </summary>
        public static int AttributeValue(this XElement? element, XName name, int defaultValue)
        {
            var strVal = element.AttributeValue(name);
            if (string.IsNullOrEmpty(strVal))
            {
                return defaultValue;
            }
            return int.TryParse(strVal, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Negative text such as "-1" fails to parse and gives the default.
        /// </summary>
        public static uint AttributeValue(this XElement? element, XName name, uint defaultValue)
        {
            var strVal = element.AttributeValue(name);
            if (string.IsNullOrEmpty(strVal))
            {
                return defaultValue;
            }
            return uint.TryParse(strVal, out var value) ? value : defaultValue;
        }

        public static string? ElementValue(this XElement? element)
        {
            return element?.Value;
        }

        public static void ForceChildOrder(this XElement? element, params string[] childElementNames)
        {
            // Resolves the names first, then reuses the XName overload.
            var orderedNames = childElementNames.Select(XNames.ResolveOoXName).ToArray();
            element.ForceChildOrder(orderedNames);
        }

        /// <summary>
        /// Reorders children by name. Each unlisted child travels with the nearest listed child
        /// before it, and unlisted children that come before any listed one stay first. For
        /// example, children [x, b, y, a] with order (a, b) become [x, a, b, y]. Duplicate names in
        /// the order throw from ToDictionary. ReplaceNodes also drops text and comment nodes,
        /// because only elements are collected.
        /// </summary>
        public static void ForceChildOrder(this XElement? element, params XName[] childElementNames)
        {
            if (element == null)
            {
                return;
            }
            var newChildren = new List<XElement>();
            var childrenIndexes = childElementNames.ToDictionary(k => k, k => new List<XElement>());
            // Starts as the output list itself, so leading unlisted children land at the front.
            var unindexedChildren = newChildren;

            foreach (var child in element.Elements())
            {
                if (childrenIndexes.TryGetValue(child.Name, out var childSet))
                {
                    unindexedChildren = childSet;
                }
                unindexedChildren.Add(child);
            }

            foreach (var name in childElementNames)
            {
                newChildren.AddRange(childrenIndexes[name]);
            }

            element.ReplaceNodes(newChildren);
        }

        public static string StringConcat(this IEnumerable<string> strings)
        {
            var result = new StringBuilder();
            foreach (var str in strings)
            {
                result.Append(str);
            }
            return result.ToString();
        }

        /// <summary>
        /// Null objects contribute an empty string.
        /// </summary>
        public static string StringConcat(this IEnumerable<object> objects)
        {
            return objects.Select(o => o?.ToString() ?? "").StringConcat();
        }

        public static string StringJoin(this string sep, IEnumerable<object> objects)
        {
            return sep.StringJoin(objects.Select(o => o?.ToString() ?? ""));
        }

        /// <summary>
        /// Puts the separator only between items, so "," with [a, b, c] gives "a,b,c" and an empty
        /// sequence gives "".
        /// </summary>
        public static string StringJoin(this string sep, IEnumerable<string> strings)
        {
            var result = new StringBuilder();
            var first = true;
            foreach (var str in strings)
            {
                if (!first)
                {
                    result.Append(sep);
                }
                result.Append(str);
                first = false;
            }

            return result.ToString();
        }
    }
}
