/*
 * Fingerprints the shape of the relationship tree under the first slide's entry. Each node's
 * content path is turned into a pattern. The tree is then written as nested angle-bracket text and
 * hashed with SHA-1. Trees with two or fewer counted nodes give null, as do presentations with no
 * slide.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BRIVIREN.PowerPoint.MatchingFactors;

public class RelStructureMatchingFactor : IMatchingFactor
{
    /// <summary>
    /// Example: node A with TotalCount above 1 and children B and C, each with TotalCount 1, writes
    /// &lt;A(&lt;B&gt;&lt;C&gt;)&gt;. Non-ASCII characters become '?' in ASCII encoding.
    /// </summary>
    private static void WriteNode(System.IO.Stream stream, TreeNode<ContentPathPattern> node)
    {
        var buffer = Encoding.ASCII.GetBytes(node.Cargo.ToString());
        stream.WriteByte((byte) '<');
        stream.Write(buffer, 0, buffer.Length);
        if (node.TotalCount > 1)
        {
            stream.WriteByte((byte) '(');
            foreach (var child in node.ChildNodes) WriteNode(stream, child);
            stream.WriteByte((byte) ')');
        }

        stream.WriteByte((byte) '>');
    }

    public MatchingFactorResult? GetFactorValue(PowerPointPresentation presentation)
    {
        var slide = presentation.Slides.FirstOrDefault();
        if (slide == null) return null;
        var slideEntry = slide.SlideXml.Entry;
        var tree = presentation.Doc.TreeStructure(slideEntry).Map(ContentPathPattern.MakePattern);
        // A tree this small says too little about the slide to be worth matching.
        if (tree.TotalCount <= 2) return null;
        byte[] hash;
        using (var stream = new System.IO.MemoryStream())
        {
            WriteNode(stream, tree);
            // ComputeHash reads from the current position, so without rewinding it would hash an
            // empty remainder.
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            using var sha1 = SHA1.Create();
            hash = sha1.ComputeHash(stream);
        }

        return new MatchingFactorResult
        {
            Value = hash,
            Confidence = Math.Min(1.0, tree.TotalCount / (double) 50)
        };
    }
}
