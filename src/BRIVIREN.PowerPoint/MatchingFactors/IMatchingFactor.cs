/*
 * Computes one MatchingFactorResult from a given presentation.
 */
namespace BRIVIREN.PowerPoint.MatchingFactors;

public interface IMatchingFactor
{
    public MatchingFactorResult GetFactorValue(PowerPointPresentation presentation);
}
