namespace FuelMapTuner.Services;

/// <summary>
/// Curves for the alignment plot: the map fuel value and the binned lambda over the
/// sweep rpm, the ripple of each, and a correlation value. All arrays are the same
/// length as the sweep rpm.
/// </summary>
public sealed class AlignmentCurves
{
    /// <summary>
    /// All arrays start empty rather than null, so a reader can take Length before the arrays are
    /// filled.
    /// </summary>
    public double[] Rpm = System.Array.Empty<double>();
    public double[] MapFuel = System.Array.Empty<double>();
    public double[] LambdaBinned = System.Array.Empty<double>();
    public double[] MapRipple = System.Array.Empty<double>();
    public double[] LambdaRipple = System.Array.Empty<double>();
    public double Correlation;
}
