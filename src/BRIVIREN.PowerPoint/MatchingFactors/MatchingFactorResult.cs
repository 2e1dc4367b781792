namespace BRIVIREN.PowerPoint.MatchingFactors;

public class MatchingFactorResult
{
    /// <summary>
    /// Gets or sets the value of the factor for the presentation.
    /// </summary>
    public byte[] Value { get; set; }

    /// <summary>
    /// Gets or sets a value between 0.0 and 1.0 indicating the confidence
    /// in the factor value.
    /// </summary>
    public double Confidence { get; set; }
}
