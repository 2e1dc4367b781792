/*
 * Fingerprints a presentation's embedded content by hashing every entry whose path is not matched
 * by the format-part pattern. Each entry is hashed with SHA-1, the hashes are sorted, and the
 * sorted hashes are fed through one more SHA-1. Sorting makes the result independent of entry
 * order. Confidence grows with the number of hashed entries and distinct path patterns. The result
 * is null when no entry remains after filtering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BRIVIREN.PowerPoint.MatchingFactors;

public class EmbeddedContentMatchingFactor : IMatchingFactor
{
    /// <summary>
    /// Excludes thumbnail.jpeg and parts ending in .xml, .vml, .bin or .rels, in any case.
    /// </summary>
    private static readonly Regex PowerPointFormatPartRegex = new(@"thumbnail.jpeg$|\.([xv]ml|bin|rels)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Example: 4 entries over 2 distinct patterns give 0.2 + 0.2 = 0.4; 10 entries over 6 patterns
    /// would give 1.1, capped to 1.0.
    /// </summary>
    private static double Confidence(int numberOfDistinctPatterns, int numberOfFiles)
    {
        var fileScore = numberOfFiles * 0.05;
        var patternScore = numberOfDistinctPatterns * 0.1;
        return Math.Min(1.0, fileScore + patternScore);
    }

    public MatchingFactorResult? GetFactorValue(PowerPointPresentation presentation)
    {
        var hashList = new SortedList<byte[], byte[]>(new HashComparer());
        var patterns = new HashSet<ContentPathPattern>();
        foreach (var entry in presentation.Doc.AllEntries().Where(e => !PowerPointFormatPartRegex.IsMatch(e.ContentPath)))
        {
            using var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(entry.Content);
            hashList.Add(hash, hash);
            // Paths are reduced to patterns so that similar paths count once toward the
            // confidence.
            patterns.Add(ContentPathPattern.MakePattern(entry.ContentPath));
        }

        if (hashList.Count == 0) return null;

        using var combinedSha1 = SHA1.Create();
        // Writes each sorted hash into the combined digest, looping until TransformBlock reports
        // that all bytes are consumed; its output goes to the same bytes, so the key keeps its
        // contents.
        foreach (var key in hashList.Keys)
        {
            var index = 0;
            while (key.Length - index > 0) index += combinedSha1.TransformBlock(key, index, key.Length - index, key, index);
        }

        // Hash is only available after TransformFinalBlock, so an empty final block closes the
        // digest.
        combinedSha1.TransformFinalBlock(new byte[0], 0, 0);
        return new MatchingFactorResult
        {
            Value = combinedSha1.Hash,
            Confidence = Confidence(patterns.Count, hashList.Count)
        };
    }

    /// <summary>
    /// Orders hashes by length, then byte by byte; SHA-1 hashes are all 20 bytes long, so the loop
    /// decides.
    /// </summary>
    private class HashComparer : IComparer<byte[]>
    {
        public int Compare(byte[] x, byte[] y)
        {
            if (x.Length < y.Length) return -1; // x precedes y.
            if (x.Length > y.Length) return 1; // x follows y.
            // x.Length == y.Length: compare member by member.
            for (var i = 0; i < x.Length; i++)
            {
                if (x[i] < y[i]) return -1;
                if (x[i] > y[i]) return 1;
            }

            return 1;
        }
    }
}
