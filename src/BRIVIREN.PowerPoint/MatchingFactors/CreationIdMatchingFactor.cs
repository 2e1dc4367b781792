/*
 * Produces a matching value from the first slide's creation ID as four bytes, lowest byte first,
 * with full confidence; returns null when there are no slides or no ID.
 */
using System.Linq;

namespace BRIVIREN.PowerPoint.MatchingFactors;

public class CreationIdMatchingFactor : IMatchingFactor
{
    public MatchingFactorResult? GetFactorValue(PowerPointPresentation presentation)
    {
        var id = presentation.Slides.FirstOrDefault()?.CreationId;
        if (id == null) return null;
        // Example: 0x0A0B0C0D gives bytes 0D 0C 0B 0A; only the low 32 bits are kept.
        var value = new[]
        {
            (byte) (id & 0xff),
            (byte) ((id >> 8) & 0xff),
            (byte) ((id >> 16) & 0xff),
            (byte) ((id >> 24) & 0xff)
        };
        return new MatchingFactorResult
        {
            Value = value,
            Confidence = 1.0 // No matter what the slide is, its Creation ID can be trusted.
        };
    }
}
