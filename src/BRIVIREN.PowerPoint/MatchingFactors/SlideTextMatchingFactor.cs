/*
 * Fingerprints all text on the first slide: non-word characters are stripped, the rest is
 * upper-cased, and the UTF-8 bytes are hashed with SHA-1. Confidence rises with the length of what
 * remains. Slides without text, or with no word characters, give null.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BRIVIREN.PowerPoint.MatchingFactors;

public class SlideTextMatchingFactor : IMatchingFactor
{
    private static readonly Regex IgnoredCharacters = new(@"\W+");

    private static double Confidence(string normalizedText)
    {
        // Example: 100 characters give atan(1)·2/π = 0.5; 300 give about 0.8.
        return Math.Min(1.0, Math.Atan(normalizedText.Length / (double) 100) * 2 / Math.PI);
    }

    public MatchingFactorResult? GetFactorValue(PowerPointPresentation presentation)
    {
        var allText = presentation.Slides.FirstOrDefault()?.AllText();
        if (allText == null) return null;
        // Spacing, punctuation and case differences do not change the hash.
        var alphanumericText = IgnoredCharacters.Replace(allText, "").ToUpperInvariant();
        if (string.IsNullOrEmpty(alphanumericText)) return null;
        using var sha1 = SHA1.Create();
        var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(alphanumericText));
        return new MatchingFactorResult
        {
            Value = hash,
            Confidence = Confidence(alphanumericText)
        };
    }
}
