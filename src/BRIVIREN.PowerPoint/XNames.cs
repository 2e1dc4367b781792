/*
 * Holds the XML namespaces used in the package parts and turns short "prefix:local" strings into
 * namespaced XNames for building and querying elements. ResolveOoXName looks the prefix up in a
 * fixed table, and the Element and Attribute helpers and the cached ATName all go through it.
 * MarkItippIgnorable declares the internal namespace on a root element and lists it under the
 * Markup Compatibility Ignorable attribute. Consumers that follow that standard may then skip
 * markup in the internal namespace.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint;

internal static class XNames
{
    #region XML Namespaces and names

    public static void MarkItippIgnorable(XElement root)
    {
        // A null root is ignored.
        if (root is null) return;
        // Adds an xmlns declaration only when no prefix for the namespace is in scope, so repeated
        // calls add nothing.
        if (root.GetPrefixOfNamespace(Itipp) is null)
        {
            root.SetAttributeValue(XNamespace.Xmlns + "itipp", Itipp.NamespaceName);
        }

        if (root.GetPrefixOfNamespace(MarkupCompatibility) is null)
        {
            root.SetAttributeValue(XNamespace.Xmlns + "mc", MarkupCompatibility.NamespaceName);
        }

        // Ignorable holds a space-separated prefix list; "itipp" is appended once, e.g. "p14"
        // becomes "p14 itipp", and a second call returns at the Contains check.
        List<string> igs = (root.Attribute(McIgnorable)?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (igs.Contains("itipp")) return;
        igs.Add("itipp");
        root.SetAttributeValue(McIgnorable, string.Join(" ", igs));
    }

    /// <summary>
    /// Builds an element whose name goes through ResolveOoXName, so prefixed names such as "p:sp"
    /// map to their namespace.
    /// </summary>
    [SuppressMessage("ReSharper", "LocalVariableHidesMember")]
    public static XElement Element(string name, params object[] content) => new(ResolveOoXName(name), content);

    [SuppressMessage("ReSharper", "LocalVariableHidesMember")]
    public static XAttribute Attribute(string name, object value) => new XAttribute(ResolveOoXName(name), value);

    private static readonly XNamespace ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";
    public static readonly XName ContentTypeOverride = ContentTypesNamespace + "Override";
    public static readonly XName ContentTypeDefault = ContentTypesNamespace + "Default";

    public static readonly XNamespace RelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    public static readonly XName Relationship = RelationshipsNamespace.GetName("Relationship");

    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    public static readonly XNamespace We = "http://schemas.microsoft.com/office/webextensions/webextension/2010/11";
    private static readonly XNamespace P14 = "http://schemas.microsoft.com/office/powerpoint/2010/main";
    private static readonly XNamespace Itipp = "urn:briviren:powerpoint:internal";
    private static readonly XNamespace MarkupCompatibility = "http://schemas.openxmlformats.org/markup-compatibility/2006";
    public static readonly XName RelationshipId = R + "id";
    public static readonly XName REmbed = R + "embed";
    public static readonly XName ItippEmbedFingerprint = Itipp + "embedfingerprint";
    public static readonly XName McIgnorable = MarkupCompatibility + "Ignorable";
    private static readonly XNamespace ExtendedProperties = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
    public static readonly XName AppVersion = ExtendedProperties + "AppVersion";

    public static readonly XAttribute XmlnsP = new(XNamespace.Xmlns + "p", P.NamespaceName);

    /// <summary>
    /// Prefix table for ResolveOoXName; prefixes missing from it are not mapped.
    /// </summary>
    private static readonly Dictionary<string, XNamespace> Namespaces = new()
    {
        { "p", P },
        { "a", A },
        { "r", R },
        { "c", "http://schemas.openxmlformats.org/drawingml/2006/chart" },
        { "cp", "http://schemas.openxmlformats.org/package/2006/metadata/core-properties" },
        { "dc", "http://purl.org/dc/elements/1.1/" },
        { "dcterms", "http://purl.org/dc/terms/" },
        { "dcmitype", "http://purl.org/dc/dcmitype/" },
        { "we", We },
        { "p14", P14 },
        { "p188", "http://schemas.microsoft.com/office/powerpoint/2018/8/main" }
    };

    private static readonly char[] Colon = { ':' };

    public static XName ResolveOoXName(this string name)
    {
        // Strings without a colon, or shorter than two characters, go straight to XName's implicit
        // conversion as names with no namespace.
        if (name.Length < 2 || name.IndexOf(':') < 0) return name;
        // ReSharper disable once HeapView.BoxingAllocation
        var parts = name.Split(Colon, 2);
        if (parts.Length != 2) return name;
        // Decomposed OOX name, look it up and map it to an X-prefixed one
        if (!Namespaces.TryGetValue(parts[0], out var resolvedNamespace)) return name;
        // A known prefix is mapped, e.g. "a:t" becomes the DrawingML namespace plus "t"; an
        // unknown prefix returns the original string unresolved.
        return resolvedNamespace + parts[1];
    }

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below Namespaces; placed
    /// earlier, it would look up a null dictionary during type initialization.
    /// </summary>
    public static XName ATName = "a:t".ResolveOoXName();
    #endregion
}
