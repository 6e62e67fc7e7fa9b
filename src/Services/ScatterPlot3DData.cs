namespace FuelMapTuner.Services;

/// <summary>
/// The 3D scatter's point geometry from <see cref="ScatterPlot3DBuilder.Build"/>. Positions holds
/// x, y, z triplets in [-1, 1]; ColorT, RowIndex and the triplets are parallel, Count points long.
/// </summary>
public sealed class ScatterPlot3DData
{
    public required float[] Positions { get; init; }
    public required float[] ColorT { get; init; }
    public required int[] RowIndex { get; init; }
    public required int Count { get; init; }
    public required bool HasColor { get; init; }
    public required AxisRange X { get; init; }
    public required AxisRange Y { get; init; }
    public required AxisRange Z { get; init; }
    public required AxisRange Color { get; init; }
    public required double[] XTicks { get; init; }
    public required double[] YTicks { get; init; }
    public required double[] ZTicks { get; init; }
    public required double[] ColorTicks { get; init; }
    public required int PlottedCount { get; init; }
    /// <summary>Included rows left out by the <see cref="ScatterPlot3DBuilder.MaxPoints"/> cap.</summary>
    public required int DroppedForCap { get; init; }
}
