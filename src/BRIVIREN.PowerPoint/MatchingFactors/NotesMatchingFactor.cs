/*
 * Fingerprints the first slide's speaker notes by their words alone. The notes are rendered to
 * plain text through RichTextAdapter and PlainTextOutput. Non-word characters are then stripped,
 * the rest is upper-cased, and the UTF-8 bytes are hashed with SHA-1. Confidence rises with text
 * length. Null is returned for no slide, no notes, or notes with no word characters.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BRIVIREN.PowerPoint.Rich;

namespace BRIVIREN.PowerPoint.MatchingFactors;

public class NotesMatchingFactor : IMatchingFactor
{
    private static readonly Regex IgnoredCharacters = new(@"\W+");

    /// <summary>
    /// Example: 75 characters give atan(1)·2/π = 0.5; 225 characters give about 0.8. The value
    /// approaches 1 but never reaches it.
    /// </summary>
    private static double Confidence(string normalizedText)
    {
        return Math.Min(1.0, Math.Atan(normalizedText.Length / (double) 75) * 2 / Math.PI);
    }

    public MatchingFactorResult? GetFactorValue(PowerPointPresentation presentation)
    {
        var notesText = presentation.Slides.FirstOrDefault()?.NotesText;
        if (notesText == null) return null;
        var adapter = new RichTextAdapter(new PlainTextOutput());
        notesText.Write(adapter);
        var markup = adapter.ToMarkup();
        if (markup == null) return null;
        // Drops the tabs, line breaks, bullet characters and punctuation added by the rendering,
        // so only letters, digits and underscores, in upper case, decide the hash.
        var alphanumericText = IgnoredCharacters.Replace(markup, "").ToUpperInvariant();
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
