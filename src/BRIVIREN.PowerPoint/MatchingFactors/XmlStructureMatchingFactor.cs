/*
 * Fingerprints the element structure of the first slide's XML. A tree of element local names is
 * built, serialized in an XML-like form and hashed with SHA-1. Attributes, text and namespaces do
 * not affect the result. Confidence rises with the tree's TotalCount. A missing slide or XML root
 * gives null.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint.MatchingFactors;

public class XmlStructureMatchingFactor : IMatchingFactor
{
    private static TreeNode<string> XmlNodeNameTree(XElement root)
    {
        // Recurses over child elements only, keeping LocalName so that namespace prefixes make no
        // difference.
        return new TreeNode<string>(root.Name.LocalName, root.Elements().Select(XmlNodeNameTree));
    }

    /// <summary>
    /// Example: node sld with TotalCount above 1 and one child cSld with TotalCount 1 writes
    /// &lt;sld&gt;&lt;cSld/&gt;&lt;/&gt;.
    /// </summary>
    private static void WriteNode(System.IO.Stream stream, TreeNode<string> node)
    {
        var buffer = Encoding.ASCII.GetBytes(node.Cargo);
        stream.WriteByte((byte) '<');
        stream.Write(buffer, 0, buffer.Length);

        if (node.TotalCount > 1)
        {
            stream.WriteByte((byte) '>');
            foreach (var child in node.ChildNodes) WriteNode(stream, child);
            stream.WriteByte((byte) '<');
        }

        stream.WriteByte((byte) '/');
        stream.WriteByte((byte) '>');
    }

    private static double Confidence(int nodeCount)
    {
        // Example: TotalCount 150 gives 0.5; 450 gives about 0.8.
        return Math.Min(1.0, Math.Atan(nodeCount / (double) 150) * 2 / Math.PI);
    }

    public MatchingFactorResult? GetFactorValue(PowerPointPresentation presentation)
    {
        var slideXml = presentation.Slides.FirstOrDefault()?.SlideXml?.Entry?.XDocument?.Root;
        if (slideXml == null) return null;
        var xmlNodeNames = XmlNodeNameTree(slideXml);

        byte[] hash;
        using (var stream = new System.IO.MemoryStream())
        {
            WriteNode(stream, xmlNodeNames);
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            using var sha1 = SHA1.Create();
            hash = sha1.ComputeHash(stream);
        }

        return new MatchingFactorResult
        {
            Value = hash,
            Confidence = Confidence(xmlNodeNames.TotalCount)
        };
    }
}
