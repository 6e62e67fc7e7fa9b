namespace FuelMapTuner.Services;

/// <summary>
/// One row of the power/torque signal list: whether the log carries the signal, and whether the
/// estimate needs it. Need is "Not used", "Needed" or "Optional"; Status says where it was found.
/// </summary>
public sealed record PowerSignalCheck(string Id, string Name, string Need, string Why, string Status, bool Present, bool Required)
{
    /// <summary>✓ when logged, ✗ when needed but missing, – otherwise.</summary>
    public string Icon => Present ? "✓" : Required ? "✗" : "–";
}
