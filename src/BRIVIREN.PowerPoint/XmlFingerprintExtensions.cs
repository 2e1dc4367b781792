/*
 * Computes a SHA-1 digest over a compact text form of an XML tree. An IXmlFingerprinter decides
 * how names and attributes are described and which children are visited. ProcessNode writes that
 * text recursively into a writer, and GetFingerprint hashes the buffered bytes.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint;

/// <summary>
/// Builds a hash representing a subset of the structure of an XML file.
/// </summary>
public static class XmlFingerprintExtensions
{
    private static void ProcessNode(IXmlFingerprinter fingerprinter, XElement? node, TextWriter stream)
    {
        if (node == null) return;
        stream.Write("<");
        stream.Write(fingerprinter.DescribeElementName(node.Name));
        // Attributes are sorted by local name first, so their order in the source does not change
        // the digest.
        foreach (var attributeDescription in fingerprinter.DescribeElementAttributes(node, node.Attributes().OrderBy(a => a.Name.LocalName)))
        {
            stream.Write(' ');
            stream.Write(attributeDescription);
        }

        stream.Write(">");

        foreach (XElement child in fingerprinter.Children(node)) ProcessNode(fingerprinter, child, stream);

        // The closing marker carries no name; the nesting alone keeps structures distinct.
        stream.Write("</>");
    }

    public static byte[] GetFingerprint(this IXmlFingerprinter fingerprinter, XElement root)
    {
        using MemoryStream stream = new();
        using StreamWriter writer = new(stream);
        ProcessNode(fingerprinter, root, writer);
        // Flushing moves the buffered text into the stream, and the rewind lets the hash read it
        // from the start; a null root leaves the stream empty.
        writer.Flush();
        stream.Seek(0, SeekOrigin.Begin);
        using SHA1 hasher = SHA1.Create();
        return hasher.ComputeHash(stream);
    }

    public static byte[] GetFingerprint(this IXmlFingerprinter fingerprinter, XDocument doc) => GetFingerprint(fingerprinter, doc.Root!);
}
