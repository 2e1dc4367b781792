/*
 * Reads and creates web extension parts. The reference id can be read or changed on the existing
 * we:reference element, and Create builds a new part document from scratch. Property values are
 * stored as JSON string literals produced by a local escaper.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BRIVIREN.PowerPoint
{
    class WebExtensionXml : EntryXml
    {
        public WebExtensionXml(DocumentEntry entry, DocumentEntry relsEntry) : base(entry, relsEntry) { }

        /// <summary>
        /// Looked up again on each access, so it always reflects the current document.
        /// </summary>
        XElement WeReference => Doc.Root.JumpDown("we:reference");

        public string ReferenceId
        {
            get { return WeReference.AttributeValue("id"); }
            set { WeReference.SetAttributeValue("id", value); }
        }

        private static string JsonWrapString(string prop)
        {
            var sb = new StringBuilder();
            sb.Append('"');
            foreach (var c in prop)
            {
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append(@"\\");
                        break;
                    case '\b':
                        sb.Append(@"\b");
                        break;
                    case '\f':
                        sb.Append(@"\f");
                        break;
                    case '\n':
                        sb.Append(@"\n");
                        break;
                    case '\r':
                        sb.Append(@"\r");
                        break;
                    case '\t':
                        sb.Append(@"\t");
                        break;
                    default:
                        int i = c;
                        if (i < ' ' || i > '~')
                        {
                            sb.Append("\\u").Append(i.ToString("X4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Each call gives the root a new id from Guid.NewGuid in the braced "B" format.
        /// alternateReferences and bindings are left empty, and each property becomes a we:property
        /// whose value is the JSON-wrapped string. The declaration marks the document as UTF-8 and
        /// standalone.
        /// </summary>
        public static XDocument Create(string referenceId, IEnumerable<KeyValuePair<string, string>> properties, string version = "1.0.0.0", string store = "developer", string storeType = "registry")
        {
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement(XNames.ResolveOoXName("we:webextension"),
                    new XAttribute("id", Guid.NewGuid().ToString("B")),
                    new XElement(XNames.ResolveOoXName("we:reference"),
                            new XAttribute("id", referenceId),
                            new XAttribute("version", version),
                            new XAttribute("store", store),
                            new XAttribute("storeType", storeType)),
                    new XElement(XNames.ResolveOoXName("we:alternateReferences")),
                    new XElement(XNames.ResolveOoXName("we:properties"),
                        properties.Select(p =>
                            new XElement(XNames.ResolveOoXName("we:property"),
                                new XAttribute("name", p.Key),
                                new XAttribute("value", JsonWrapString(p.Value))))),
                    new XElement(XNames.ResolveOoXName("we:bindings"))));
        }
    }
}
