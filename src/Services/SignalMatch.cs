using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

/// <summary>
/// One suggested binding of a catalog signal to a log column.
/// Confidence is 0..1; 0.85 and above counts as confident.
/// </summary>
public sealed record SignalMatch(
    SignalDefinition Signal,
    string Column,
    string SourceUnit,
    double Confidence,
    string Reason)
{
    /// <summary>
    /// The threshold is inclusive: exactly 0.85 counts as confident.
    /// </summary>
    public bool IsConfident => Confidence >= 0.85;
}

/// <summary>Per-column summary for the settings preview grid.</summary>
public sealed record ColumnStats(
    string Column,
    int Count,
    double Min,
    double Max,
    double Median,
    double P05,
    double P95,
    bool IsNumeric);
