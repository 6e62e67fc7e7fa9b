/*
 * Tests ScatterPlot3DBuilder.Build, which turns prepared log rows into points inside the -1..1
 * cube, plus a 0..1 colour value for each point. Rows that fail the row filter, or that lack an
 * axis value, are left out before any auto range is measured. A manual range is given in display
 * units, and points outside it are clipped.
 */
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Xunit;

namespace FuelMapTuner.Tests;

public class ScatterPlot3DTests
{
    /// <summary>
    /// Builds a prepared log with lower-case keys; each row's time is just its index.
    /// </summary>
    private static PreparedLog Log(params (double? rpm, double? map, double? lambda, double? stft)[] rows) => new(
        rows.Select(r => new Dictionary<string, double?> { ["rpm"] = r.rpm, ["map"] = r.map, ["lambda"] = r.lambda, ["stft"] = r.stft }).ToList(),
        rows.Select((_, i) => (double)i).ToList());

    private static ScatterPlot3DDefinition Plot() => new()
    {
        XChannelId = "RPM", YChannelId = "MAP", ZChannelId = "Lambda", ColorChannelId = "STFT"
    };

    [Fact]
    public void Build_PutsFilteredRowsInTheUnitCubeWithTheirColourScale()
    {
        // Only rows 0 to 2 survive: the filter drops the 9000 rpm row, and the last row has no
        // lambda for Z.
        var log = Log(
            (1000, 20, 0.8, 0),
            (3000, 60, 1.0, 5),
            (5000, 100, 1.2, 10),
            (9000, 200, 1.5, 40),   // dropped by the filter
            (4000, 80, null, 3));   // no Z value
        var filters = new RowFilterSet(new FormulaEvaluator(),
            new[] { new CustomFilterDefinition { Expression = "[RPM] < 6000" } });

        var data = ScatterPlot3DBuilder.Build(log, Plot(), filters);

        // RowIndex maps each plotted point back to its row in the log.
        Assert.Equal(new[] { 0, 1, 2 }, data.RowIndex);
        Assert.Equal(3, data.PlottedCount);
        Assert.All(data.Positions, p => Assert.InRange(p, -1f, 1f));
        // The dropped row's 9000 rpm does not stretch the auto range.
        Assert.Equal(new AxisRange(1000, 5000), data.X);
        // Positions holds x, y, z for each point in turn, so indices 0, 3 and 6 are the X values:
        // 1000, 3000 and 5000 on the range 1000..5000 give -1, 0 and 1.
        Assert.Equal(new[] { -1f, 0f, 1f }, new[] { data.Positions[0], data.Positions[3], data.Positions[6] });
        Assert.True(data.HasColor);
        Assert.Equal(new AxisRange(0, 10), data.Color);
        // ColorT is (stft - 0) / (10 - 0), so 0, 5 and 10 become 0, 0.5 and 1.
        Assert.Equal(new[] { 0f, 0.5f, 1f }, data.ColorT);
    }

    [Fact]
    public void Build_ClipsToAManualRangeInDisplayUnits()
    {
        var log = Log((1000, 20, 0.8, 0), (3000, 60, 1.0, 5), (5000, 100, 1.2, 10));
        var plot = Plot();
        // Display values are raw times this scale, so 1000, 3000 and 5000 rpm are compared against
        // the manual range as 1, 3 and 5.
        plot.XDisplayScale = 0.001;   // rpm in thousands
        plot.XAutoScale = false;
        plot.XMin = 0;
        plot.XMax = 4;

        var data = ScatterPlot3DBuilder.Build(log, plot, new RowFilterSet(new FormulaEvaluator(), []));

        // 5.0 lies beyond the manual 0..4; 1.0 and 3.0 map to -0.5 and 0.5.
        Assert.Equal(new[] { 0, 1 }, data.RowIndex);
        // On the range 0..4, a display value of 1 lands at (1 - 0) / 4 * 2 - 1 = -0.5 and 3 lands
        // at 0.5.
        Assert.Equal(new[] { -0.5f, 0.5f }, new[] { data.Positions[0], data.Positions[3] });
    }
}
