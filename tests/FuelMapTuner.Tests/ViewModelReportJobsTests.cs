/*
 * Tests feed small fuel grids into the tune change report's Analyze, Combined and FormatText, then
 * check both the figures and the text lines a user reads. In each grid the base, edited and
 * asked-for data values are given cell by cell. Every report shares one two-column RPM axis on X,
 * and each test supplies its own MAP loads, one per row. When several results are formatted
 * together, their changes are merged as fuel-weighted totals. The AI snapshot test writes an
 * AiSnapshot as JSON to a temporary folder, reads it back, and checks that roles, axes, counts and
 * empty cells survive.
 */
using System.Text.Json;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Xunit;

namespace FuelMapTuner.Tests;

/// <summary>
/// Report jobs of the main view model, through the services it hands them to: the tune change
/// report and the snapshot exported for the AI assistant.
/// </summary>
public class ViewModelReportJobsTests
{
    /// <summary>
    /// Two breakpoints, so every grid built by Report has two columns, which the per-load rows show
    /// as the 2000 to 3000 RPM span.
    /// </summary>
    private static readonly TuneChangeReport.AxisSpec Rpm = new() { Name = "RPM", Breakpoints = new[] { 2000.0, 3000 } };

    /// <summary>
    /// Wraps Analyze with fixed names and the shared RPM axis on X. The loads passed in become the
    /// MAP breakpoints, one per grid row, so a test passes as many loads as its arrays have rows.
    /// </summary>
    private static TuneChangeReport.Result Report(double?[,] @base, double?[,] edited, double?[,] data,
        int[,]? counts = null, params double[] loads)
        => TuneChangeReport.Analyze("WS", "Starting fuel", "Edited fuel", "Diff", @base, edited, data, counts,
            Rpm, new TuneChangeReport.AxisSpec { Name = "MAP", Breakpoints = loads }, 2, 2, rpmIsX: true);

    // ---------------------------------------------------------------- tune change report

    [Fact]
    public void TuneReport_PassThatFollowedTheData_HasNoBiasOrScatter()
    {
        // bases 10 and 30, edited 11 and 30, asked +10 % and 0 %: net (41 - 40) / 40 = +2.5 %,
        // asked (100 + 0) / 40 = +2.5 %
        var r = Report(new double?[,] { { 10, 30 } }, new double?[,] { { 11, 30 } }, new double?[,] { { 10, 0 } }, null, 50);

        Assert.Null(r.Error);
        Assert.Equal(2.5, r.NetAppliedPct!.Value, 9);
        Assert.Equal(2.5, r.AskedFwPct!.Value, 9);
        // Bias is net minus asked, 2.5 - 2.5 = 0. The cell changes of +10 % and 0 % match the
        // asked values exactly, which the test checks as a Pearson r of 1.
        Assert.Equal(0, r.BiasPts!.Value, 9);
        Assert.Equal(0, r.ScatterPts!.Value, 9);
        Assert.Equal(1, r.PearsonR!.Value, 9);
        var row = Assert.Single(r.PerLoad);
        Assert.Equal((50.0, 2, 2000.0, 3000.0, false), (row.Load, row.N, row.RpmLo, row.RpmHi, row.Flagged));

        var text = TuneChangeReport.FormatText(new[] { r });
        Assert.StartsWith("FUEL TUNE CHANGE REPORT — WS" + Environment.NewLine, text);
        // With no counts supplied, no cell is reported as sampled, yet both cells still enter the
        // band.
        Assert.Contains("In-band cells: 2   (of 0 sampled, 2 total)", text);
        Assert.Contains("Fuel actually added (net, fuel-weighted):  +2.50%", text);
        Assert.Contains("Tracking bias (added - asked):             +0.00 pts", text);
        Assert.Contains("Cell-level tracking (Pearson r):           1.000", text);
        Assert.Contains("the tune added about the same amount of fuel the data asked for", text);
        Assert.Contains("No load rows exceeded the gap threshold.", text);
    }

    [Fact]
    public void TuneReport_RowThatFellShort_IsFlagged_AndGridsCombineFuelWeighted()
    {
        // Four base cells of 10, and the data asks +10 % in each. Only the load 40 row is raised
        // to 11, so net = (42 - 40) / 40 = +5 %, asked is +10 %, and bias is 5 - 10 = -5 points.
        var ten = new double?[,] { { 10, 10 }, { 10, 10 } };
        var r2 = Report(ten, new double?[,] { { 11, 11 }, { 10, 10 } }, ten, null, 40, 80);
        r2.Grid = "Grid1";

        Assert.Equal(-5, r2.BiasPts!.Value, 9);
        var flag = Assert.Single(r2.Flags);
        // Only the load 80 row is flagged, with asked +10, applied 0 and a gap of -10. The load 40
        // row applied what it asked.
        Assert.Equal((80.0, -10.0), (flag.Load, Math.Round(flag.Gap, 9)));
        var text = TuneChangeReport.FormatText(r2);
        Assert.Contains("MAP 80 : asked +10.00, applied +0.00 (gap -10.00) — added less than the data asked", text);
        Assert.Contains("a different amount of fuel", text);

        var r1 = Report(new double?[,] { { 10, 30 } }, new double?[,] { { 11, 30 } }, new double?[,] { { 10, 0 } }, null, 50);
        r1.Grid = "Grid0";
        // base 80, edited 83, asked 100 + 400: net +3.75 %, asked +6.25 %
        var both = TuneChangeReport.FormatText(new[] { r1, r2 });
        Assert.Contains("2 tables, one per grid: Grid0, Grid1", both);
        // Two in-band cells from r1 plus four from r2.
        Assert.Contains("In-band cells: 6", both);
        Assert.Contains("Fuel actually added (net):  +3.75%", both);
        Assert.Contains("Tracking bias (added - asked): -2.50 pts", both);
    }

    [Fact]
    public void TuneReport_UnderSampledCellsLeftOut_MismatchedMapsRefused()
    {
        // The second cell has one sample, below the well-sampled threshold of 2 shown in the text,
        // so it counts as sparse and is left out. Only the 10 to 11 cell remains, giving net +10 %
        // and 1 of 2 cells solid (50 %).
        var counts = new int[,] { { 5, 1 } };
        var r = Report(new double?[,] { { 10, 30 } }, new double?[,] { { 11, 30 } }, new double?[,] { { 10, 0 } }, counts, 50);
        Assert.Equal((1, 1, 1, 0, 50), (r.BandCells, r.WellSampled, r.Sparse, r.Empty, r.PctSolid));
        Assert.Equal(10, r.NetAppliedPct!.Value, 9);
        Assert.Contains("well-sampled(>= 2): 1    sparse: 1    empty: 0    (50% solid)", TuneChangeReport.FormatText(r));

        // Edited is 2 by 1 against a 1 by 2 base, so the result carries an error, which FormatText
        // prints in place of figures.
        var bad = Report(new double?[,] { { 10, 30 } }, new double?[,] { { 11 }, { 30 } }, new double?[,] { { 10, 0 } }, null, 50);
        Assert.Contains("Could not produce the report: The maps being compared do not share the same dimensions.",
            TuneChangeReport.FormatText(bad));
        // A base of 0 and an empty base cell together leave no usable cell in the band.
        var none = Report(new double?[,] { { 0, null } }, new double?[,] { { 11, 30 } }, new double?[,] { { 10, 0 } }, null, 50);
        Assert.Equal("No cells with usable data in the operating band, so there is nothing to compare.", none.Error);
        // With no result holding usable figures, as with these two, Combined returns null.
        Assert.Null(TuneChangeReport.Combined(new[] { bad, none }));
        Assert.Contains("No grid has a Base and an Edited map to compare.", TuneChangeReport.FormatText(Array.Empty<TuneChangeReport.Result>()));
    }

    // ---------------------------------------------------------------- AI snapshot

    [Fact]
    public void AiSnapshot_WrittenAsJson_ReadsBackWithRolesAndEmptyCells()
    {
        // One grid with two RPM columns and one MAP row, holding a Base and an Edited map but no
        // Data map.
        var snap = new AiSnapshot
        {
            Workspace = "WS", LogRows = 3, SavedUtc = "2024-01-02 03:04:05Z",
            Grids =
            {
                new SnapGrid
                {
                    Id = "Grid0", Label = "Main",
                    AxisX = new AxisInfo { Channel = "RPM", Breakpoints = new[] { 2000.0, 3000 } },
                    AxisY = new AxisInfo { Channel = "MAP", Breakpoints = new[] { 50.0 } },
                    SampleCounts = new[] { new[] { 5, 0 } },
                    Maps =
                    {
                        new SnapMap { Id = "NewMap0", Name = "Starting fuel", Role = MapReportRole.Base, Values = new[] { new double?[] { 10, 0 } } },
                        new SnapMap { Id = "NewMap5", Name = "Edited fuel", Role = MapReportRole.Edited, Values = new[] { new double?[] { 11, null } } },
                    },
                },
            },
        };
        // A fresh subdirectory with this prefix, removed with its contents in the finally block
        // even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory("ftt-jobs-");
        try
        {
            var path = Path.Combine(dir.FullName, "ai-snapshot.json");
            // Round trip through a real file, using default JsonSerializer options on both sides.
            File.WriteAllText(path, JsonSerializer.Serialize(snap));
            var back = JsonSerializer.Deserialize<AiSnapshot>(File.ReadAllText(path))!;

            var grid = Assert.Single(back.Grids);
            Assert.Equal(("WS", 3, "2024-01-02 03:04:05Z"), (back.Workspace, back.LogRows, back.SavedUtc));
            Assert.Equal(new[] { 2000.0, 3000 }, grid.AxisX.Breakpoints);
            Assert.Equal(new[] { 5, 0 }, grid.SampleCounts[0]);
            Assert.Equal("NewMap0", grid.MapOf(MapReportRole.Base)!.Id);
            // an empty cell stays empty, a zero stays zero
            Assert.Equal(new double?[] { 11, null }, grid.MapOf(MapReportRole.Edited)!.Values[0]);
            Assert.Equal(new double?[] { 10, 0 }, grid.MapOf(MapReportRole.Base)!.Values[0]);
            // MapOf gives null for a role that no map holds.
            Assert.Null(grid.MapOf(MapReportRole.Data));
        }
        finally { dir.Delete(true); }
    }
}
