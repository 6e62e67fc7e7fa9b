/*
 * Calls the services that the main view model uses for its map jobs, each with small hand-built
 * inputs, and checks the exact numbers, flags and messages they return. Except for the
 * case-insensitive Row helper and the shared X/Y breakpoint arrays, each test builds its own
 * inputs. The culture test swaps the thread's CurrentCulture and puts it back in a finally block.
 * The map-action test writes a CSV file into a temp directory and deletes that directory
 * afterwards.
 */
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;
using Xunit;

namespace FuelMapTuner.Tests;

/// <summary>
/// Map jobs of the main view model, through the services it hands them to: cell filters, map
/// formulas, smart fill, paste check, undo/redo, map actions and new config from a template.
/// Row and cell keys are normalized channel/map ids, as the view model builds them.
/// </summary>
public class ViewModelJobsTests
{
    /// <summary>
    /// Rules go into the settings in argument order, and the engine applies them in that order,
    /// which the ordering test depends on.
    /// </summary>
    private static CellFilterEngine Filters(params CellFilterRule[] rules)
    {
        var settings = new CellFilterSettings();
        foreach (var r in rules) settings.Rules.Add(r);
        return new CellFilterEngine(settings, new FormulaEvaluator());
    }

    private static Dictionary<string, double?> Row(params (string Key, double? Value)[] cells)
    {
        // Case-insensitive keys, so a lookup by an id in any casing still finds the cell.
        var row = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in cells) row[k] = v;
        return row;
    }

    // ---------------------------------------------------------------- cell filters

    [Fact]
    public void CellFilters_RunInListOrder_SigmaTrimBeforeMinSamplesCountsOnlyKeptSamples()
    {
        // mean 12, population sd 4: with K = 1 the 20 (8 away) is dropped, the four 10s stay.
        var values = new List<double> { 10, 10, 10, 10, 20 };
        // Both rules have an empty Name, so RejectedBy reports the kind name instead.
        var sigma = new CellFilterRule { Name = "", Kind = CellFilterKind.SigmaOutlier, Value = 1 };
        var min = new CellFilterRule { Name = "", Kind = CellFilterKind.MinSamples, Value = 5 };

        // Sigma first: the 20 is trimmed, leaving four samples, and MinSamples 5 then rejects the
        // cell.
        var sigmaFirst = Filters(sigma, min).Apply("m", new List<double>(values), 5);
        Assert.False(sigmaFirst.OutputAccepted);
        Assert.Equal("MinSamples", sigmaFirst.RejectedBy);

        // MinSamples first sees all five raw samples and passes; the sigma trim then drops the 20,
        // so 4 samples remain with a mean of 10. Clone gives this engine separate rule objects.
        var minFirst = Filters(min.Clone(), sigma.Clone()).Apply("m", new List<double>(values), 5);
        Assert.True(minFirst.OutputAccepted);
        Assert.Equal(4, minFirst.SampleCount);
        Assert.Equal(5, minFirst.RawCount);
        Assert.Equal(10, minFirst.Mean);
    }

    [Theory]
    // std error of {10, 12} is 1: above a 0.5 limit
    [InlineData(CellFilterKind.MaxStdError, 0.5, new double[] { 10, 12 }, false)]
    // a single sample has no std error, so the rule rejects it
    [InlineData(CellFilterKind.MaxStdError, 5, new double[] { 10 }, false)]
    // std error 1 on mean 11 is 9.1 %
    [InlineData(CellFilterKind.MaxStdErrorPct, 10, new double[] { 10, 12 }, true)]
    // population std dev of {10, 12} is 1
    [InlineData(CellFilterKind.MaxStdDev, 0.5, new double[] { 10, 12 }, false)]
    // five equal samples: confidence 50 %
    [InlineData(CellFilterKind.MinConfidence, 80, new double[] { 20, 20, 20, 20, 20 }, false)]
    public void CellFilters_StatKindsDecideFromTheCellStats(CellFilterKind kind, double value, double[] values, bool accepted)
    {
        // A rejected cell names the rule that rejected it ("rule"); an accepted cell leaves
        // RejectedBy null.
        var stats = Filters(new CellFilterRule { Name = "rule", Kind = kind, Value = value })
            .Apply("m", values.ToList(), values.Length);

        Assert.Equal(accepted, stats.OutputAccepted);
        Assert.Equal(accepted ? null : "rule", stats.RejectedBy);
    }

    [Fact]
    public void CellFilters_ConditionRuleReadsStatsAndAppliesOnlyToItsMap()
    {
        // The MapId " AFR " still matches "afr" below, so map ids are compared without padding or
        // case. The formula reads cell statistics such as [N] and [Std Dev] instead of log
        // channels.
        var engine = Filters(
            new CellFilterRule { Name = "", Kind = CellFilterKind.Condition, Formula = "[N] >= 3 && [Std Dev] < 1", MapId = " AFR " },
            // blank formula: dropped; disabled: skipped
            new CellFilterRule { Kind = CellFilterKind.Condition, Formula = " " },
            new CellFilterRule { Kind = CellFilterKind.MinSamples, Value = 99, Enabled = false });

        // {1, 1, 1} has N = 3 and a std dev of 0, so the condition holds.
        Assert.True(engine.Apply("afr", new List<double> { 1, 1, 1 }, 3).OutputAccepted);
        // {1, 3} has N = 2, which fails [N] >= 3; the unnamed rule is reported by its kind,
        // "Condition".
        var rejected = engine.Apply("afr", new List<double> { 1, 3 }, 2);
        Assert.False(rejected.OutputAccepted);
        Assert.Equal("Condition", rejected.RejectedBy);
        // The rule is bound to AFR, so a cell of another map with the same weak samples is
        // accepted.
        Assert.True(engine.Apply("other", new List<double> { 1, 3 }, 2).OutputAccepted);
    }

    // ---------------------------------------------------------------- map formulas

    [Fact]
    public void MapFormula_NullHandling_TreatAsZeroCountsMissingAsZero_IgnoreCellLeavesNoValue()
    {
        var ev = new FormulaEvaluator();
        // VM: cell map values keyed by normalized map id, the map's own NullHandling.
        var cell = Row(("newmap0", 3), ("newmap1", null));

        // Under TreatAsZero the null NewMap1 counts as 0: 3 * 2 + 0 = 6.
        Assert.Equal(6, ev.Evaluate("[NewMap0] * 2 + [NewMap1]", cell, false, FormulaNullHandling.TreatAsZero));
        // Under IgnoreCell any null input makes the whole cell result null.
        Assert.Null(ev.Evaluate("[NewMap0] * 2 + [NewMap1]", cell, false, FormulaNullHandling.IgnoreCell));
        // a symbol with no entry at all is missing too
        Assert.Equal(3, ev.Evaluate("[NewMap0] + [Nowhere]", cell, false, FormulaNullHandling.TreatAsZero));
        Assert.Null(ev.Evaluate("[NewMap0] + [Nowhere]", cell, false, FormulaNullHandling.IgnoreCell));
    }

    [Fact]
    public void MapFormula_EngineRules_PrecedenceIifBooleansAndFailures()
    {
        var ev = new FormulaEvaluator();
        var row = Row(("rpm", 3000), ("tps", null));

        // 8 - 2 - 1 gives 5, so subtraction groups from the left; grouping from the right would
        // give 7.
        Assert.Equal(5, ev.Evaluate("8 - 2 - 1", row));
        // Multiplication binds tighter than addition: 14, not 20.
        Assert.Equal(14, ev.Evaluate("2 + 3 * 4", row));
        Assert.Equal(10, ev.Evaluate("iif([RPM] > 2000, 10, 20)", row));
        // a filter-style formula: 1/0, and a missing channel leaves no answer even under TreatAsZero
        Assert.Equal(1, ev.Evaluate("[RPM] > 2000 and [RPM] < 4000", row, expectBoolean: true));
        Assert.Null(ev.Evaluate("[TPS] > 5", row, expectBoolean: true));
        // a number asked for as a filter, and a failed function, give no value
        Assert.Null(ev.Evaluate("[RPM] + 1", row, expectBoolean: true));
        // A function with no real result (sqrt of -1) gives null, and so does a blank formula.
        Assert.Null(ev.Evaluate("sqrt(-1)", row));
        Assert.Null(ev.Evaluate("   ", row));
    }

    // ---------------------------------------------------------------- smart fill

    [Fact]
    public void SmartFill_Classic_FillsEmptyAndZeroCellsFromNeighbours_MaskLimitsIt()
    {
        // arrays are [col, row], as the view model builds them
        var map = new double?[3, 1] { { 10 }, { null }, { 20 } };
        // Classic fill puts 15, midway between 10 and 20, into the null middle cell.
        Assert.Equal(15, SmartFillEngine.FillMissingCells(map, 3, 1)[1, 0]!.Value, 9);

        var zero = new double?[3, 1] { { 10 }, { 0 }, { 20 } };
        // A stored 0 counts as missing too and is filled the same way.
        Assert.Equal(15, SmartFillEngine.FillMissingCells(zero, 3, 1)[1, 0]!.Value, 9);

        var mask = new bool[3, 1];
        // An all-false mask allows no cell to be filled, so the gap stays null.
        Assert.Null(SmartFillEngine.FillMissingCells(map, 3, 1, mask)[1, 0]);
        // The call that adds 3, 0 after the 3 x 1 size throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => SmartFillEngine.FillMissingCells(map, 3, 1, 3, 0));
    }

    [Fact]
    public void SmartFill_Confidence_KeepsTrustedCells_BlendsOrFollowsTheTrend()
    {
        var gap = new double?[3, 1] { { 10 }, { null }, { 20 } };
        // The two known cells count as trusted and the gap as filled, with nothing blended and
        // nothing left empty.
        var blend = SmartFillEngine.FillWithConfidence(gap, null, null, 2, 0.5, 0, 0, followTrend: false);
        Assert.Equal((1, 0, 2, 0), (blend.Filled, blend.Blended, blend.Trusted, blend.LeftEmpty));
        Assert.Equal(15, blend.Output[1, 0]!.Value, 9);
        Assert.Null(blend.Output[0, 0]);   // a trusted cell is left untouched

        // a rising edge: the plane carries on past 20 and is held at max + a quarter of the span
        var edge = new double?[3, 1] { { 10 }, { 20 }, { null } };
        var trend = SmartFillEngine.FillWithConfidence(edge, null, null, 2, 0.5, 0, 0, followTrend: true);
        // The trend would reach 30; the span is 20 - 10 = 10, so the cap is 20 + 10 / 4 = 22.5.
        Assert.Equal(22.5, trend.Output[2, 0]!.Value, 9);

        // A map with no values has nothing to fill from, so both cells are counted as left empty.
        var empty = SmartFillEngine.FillWithConfidence(new double?[2, 1], null, null, 2, 0.5, 0, 0, true);
        Assert.Equal(2, empty.LeftEmpty);
    }

    // ---------------------------------------------------------------- paste check

    private static readonly double[] X = { 1000, 2000, 3000 };
    /// <summary>
    /// Paste tables here are [row, col]: the 2 Y rows by the 3 X columns, which is why the target
    /// maps are double?[2, 3].
    /// </summary>
    private static readonly double[] Y = { 20, 40 };

    [Fact]
    public void PasteCheck_TableOfTheGridsShape_Fits()
    {
        var table = new double[,] { { 1, 2, 3 }, { 4, 5, 6 } };
        // A null selection means the paste targets the whole map; "Grid0" is the grid name used in
        // findings.
        var r = PasteCheck.Analyze(table, X, Y, new double?[2, 3], null, "Grid0");

        Assert.Equal(PasteCheck.Outcome.Fits, r.Outcome);
        Assert.True(r.FillsMap);
        Assert.Empty(r.Findings);
        // A table that already matches the map's shape comes back unchanged and fully covers the
        // map.
        Assert.Equal(table, r.Values);
    }

    [Fact]
    public void PasteCheck_TurnedOrFlippedTable_IsFixed()
    {
        // 3 x 2 into a 2 x 3 map: turned back
        var turned = PasteCheck.Analyze(new double[,] { { 1, 4 }, { 2, 5 }, { 3, 6 } }, X, Y, new double?[2, 3], null, "Grid0");
        Assert.Equal(PasteCheck.Outcome.Fixed, turned.Outcome);
        Assert.Equal(new double[,] { { 1, 2, 3 }, { 4, 5, 6 } }, turned.Values);
        // The turn is reported as exactly one finding.
        Assert.Single(turned.Findings);

        // labelled table with its rows highest first: labels stripped, rows flipped
        var labelled = new double[,] { { double.NaN, 1000, 2000, 3000 }, { 40, 4, 5, 6 }, { 20, 1, 2, 3 } };
        var flipped = PasteCheck.Analyze(labelled, X, Y, new double?[2, 3], null, "Grid0");
        Assert.Equal(PasteCheck.Outcome.Fixed, flipped.Outcome);
        Assert.True(flipped.HadAxisLabels);
        Assert.Equal(new double[,] { { 1, 2, 3 }, { 4, 5, 6 } }, flipped.Values);
        // AsCopied keeps the table exactly as pasted, labels and row order included.
        Assert.Equal(labelled, flipped.AsCopied);

        // a labelled partial table whose labels are a run of the axis is placed from the selection
        var partial = new double[,] { { double.NaN, 2000, 3000 }, { 20, 2, 3 }, { 40, 5, 6 } };
        // The X labels 2000 and 3000 are the axis's last two breakpoints, so with selection (0, 1)
        // the 2 x 2 values start at row 0, column 1.
        var placed = PasteCheck.Analyze(partial, X, Y, new double?[2, 3], (0, 1), "Grid0");
        Assert.Equal(PasteCheck.Outcome.Fixed, placed.Outcome);
        Assert.Equal(new double[,] { { 2, 3 }, { 5, 6 } }, placed.Values);
        Assert.Equal((0, 1), (placed.Row, placed.Col));
    }

    [Fact]
    public void PasteCheck_WrongLabelsOrNoRoom_IsMismatch()
    {
        // 4000 is not an X breakpoint, so the labels can't be matched to the axis.
        var wrongX = new double[,] { { double.NaN, 1000, 2000, 4000 }, { 20, 1, 2, 3 }, { 40, 4, 5, 6 } };
        var r = PasteCheck.Analyze(wrongX, X, Y, new double?[2, 3], null, "Grid0");
        Assert.Equal(PasteCheck.Outcome.Mismatch, r.Outcome);
        // The finding names the grid passed in.
        Assert.Contains(r.Findings, f => f.Contains("Grid0's X breakpoints"));

        // a partial table needs a selected cell to start from, and room there
        var part = new double[,] { { 7, 8 } };
        // Without a selection an unlabelled partial table has nowhere to go; at (1, 2) a two-wide
        // row would run past the last column.
        Assert.Equal(PasteCheck.Outcome.Mismatch, PasteCheck.Analyze(part, X, Y, new double?[2, 3], null).Outcome);
        Assert.Equal(PasteCheck.Outcome.Mismatch, PasteCheck.Analyze(part, X, Y, new double?[2, 3], (1, 2)).Outcome);
        // At (1, 1) the row fills columns 1 and 2, which fits but does not cover the whole map.
        var placed = PasteCheck.Analyze(part, X, Y, new double?[2, 3], (1, 1));
        Assert.Equal(PasteCheck.Outcome.Fits, placed.Outcome);
        Assert.Equal((1, 1), (placed.Row, placed.Col));
        Assert.False(placed.FillsMap);
    }

    // ---------------------------------------------------------------- edit map cells by hand

    [Fact]
    public void CellEdit_DecimalCommaInACommaCulture_IsTheDecimalMark()
    {
        // The current culture is saved here and restored in finally, so the de-DE setting can't
        // affect later tests on the thread.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var cell = new CellViewModel(0, 0);
            cell.SetDisplayMap("VE");
            // In de-DE the comma is the decimal mark, so "1,5" parses as 1.5 and not 15.
            cell.EditText = "1,5";
            Assert.Equal(1.5, cell.GetLayerValue("VE"));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    // ---------------------------------------------------------------- undo / redo

    [Fact]
    public void Undo_RuleEditRecordedAsSnapshots_UndoesAndRedoes()
    {
        // as RecordHealthRuleEdit: snapshot, edit, snapshot, push restore actions
        var undo = new UndoManager();
        var rule = new HealthRuleDefinition { Name = "Lean", Condition = "[LAMBDA] > 1", MinDurationMs = 200 };
        // The snapshots are taken before and after the edit; the undo and redo actions restore
        // from them.
        var before = StateSnapshot.Capture(rule);
        rule.Condition = "[LAMBDA] > 1.05";
        rule.MinDurationMs = 500;
        var after = StateSnapshot.Capture(rule);
        // Only the two properties that were edited differ between the snapshots; the sort removes
        // the order from the check.
        Assert.Equal(new[] { "Condition", "MinDurationMs" }, StateSnapshot.ChangedNames(before, after).OrderBy(n => n));
        undo.Push("edit health rule 'Lean'", () => StateSnapshot.Restore(rule, before), () => StateSnapshot.Restore(rule, after));

        // Undo returns a message made from "Undid: " and the label.
        Assert.Equal("Undid: edit health rule 'Lean'", undo.Undo());
        Assert.Equal(("[LAMBDA] > 1", 200.0), (rule.Condition, rule.MinDurationMs));
        Assert.False(undo.CanUndo);
        // With the stack empty, Undo returns a message and makes no change.
        Assert.Equal("Nothing to undo.", undo.Undo());

        Assert.Equal("Redid: edit health rule 'Lean'", undo.Redo());
        Assert.Equal(("[LAMBDA] > 1.05", 500.0), (rule.Condition, rule.MinDurationMs));
        Assert.Equal("Nothing to redo.", undo.Redo());
    }

    [Fact]
    public void Undo_GroupIsOneStep_NewChangeClearsRedo_CapacityDropsOldest()
    {
        // Capacity 2 keeps only the two newest steps.
        var undo = new UndoManager(capacity: 2);
        var log = new List<string>();
        // The inner group is folded into the outer one, so both pushes become a single step under
        // the outer label.
        using (undo.BeginGroup("add standard health rules"))
        {
            undo.Push("a", () => log.Add("undo a"), () => log.Add("redo a"));
            using (undo.BeginGroup("inner"))
                undo.Push("b", () => log.Add("undo b"), () => log.Add("redo b"));
        }
        Assert.Equal(new[] { "add standard health rules" }, undo.UndoLabels);
        undo.Undo();
        // Undoing the group runs its actions newest first: b, then a.
        Assert.Equal(new[] { "undo b", "undo a" }, log);

        // A new push after an undo clears the redo stack.
        undo.Push("c", () => { }, () => { });
        Assert.False(undo.CanRedo);

        undo.Push("d", () => { }, () => { });
        undo.Push("e", () => { }, () => { });
        // After c, d and e, only two steps are kept, so c is gone; labels are listed newest first.
        Assert.Equal(new[] { "e", "d" }, undo.UndoLabels);
        // Three undos are asked for but only two steps exist; the message lists both and adds the
        // limit note.
        Assert.Equal("Undid: e; d  (history limit reached)", undo.Undo(3));
    }

    // ---------------------------------------------------------------- map actions / recompute

    [Fact]
    public void MapActions_PreparedLogGetsMappedSignalsAndMathChannels_RowFiltersDropRows()
    {
        // The temp directory is deleted in finally even when an assert fails.
        var dir = Directory.CreateTempSubdirectory("ftt-jobs-");
        try
        {
            var csv = Path.Combine(dir.FullName, "log.csv");
            // AFR 14.7, 13.23 and 22.05 become lambda 1.0, 0.9 and 1.5 once the AFR column is
            // mapped to LAMBDA with λ units; CL Corr is 5, 0 and 0.
            File.WriteAllText(csv, "Time,RPM,AFR,CL Corr\n0,2000,14.7,5\n0.1,2100,13.23,0\n0.2,2200,22.05,0\n");
            var log = CsvLog.Load(csv);
            var cache = new PreparedLogCache(new FormulaEvaluator());
            cache.SetHeaders(log.Headers);   // as the view model does on opening a log
            var lambdaBase = new MathChannelDefinition { Enabled = true, Name = "LAMBDA_BASE", Expression = "[LAMBDA] * (1 + [CL Corr] / 100)" };
            var mapping = new SignalMapping { ChannelId = "LAMBDA", CsvColumn = "AFR", Units = "AFR" };
            var units = new Dictionary<string, string> { ["lambda"] = "λ" };

            // Prepared row keys are the normalized ids ("lambda", "lambda_base"), and the math
            // channel reads the already converted lambda.
            var prepared = cache.Get(log, new[] { lambdaBase }, new[] { mapping }, signalUnits: units);

            Assert.Equal(new[] { 0, 0.1, 0.2 }, prepared.Times);
            Assert.Equal(1.0, prepared.Rows[0]["lambda"]!.Value, 6);
            // LAMBDA_BASE = 1.0 * (1 + 5 / 100) = 1.05 in row 0, and 0.9 * (1 + 0) = 0.9 in row 1.
            Assert.Equal(1.05, prepared.Rows[0]["lambda_base"]!.Value, 6);
            Assert.Equal(0.9, prepared.Rows[1]["lambda_base"]!.Value, 6);
            // The same log, channels, mapping and units return the same cached instance.
            Assert.Same(prepared, cache.Get(log, new[] { lambdaBase }, new[] { mapping }, signalUnits: units));

            var filters = new RowFilterSet(new FormulaEvaluator(), new[]
            {
                new CustomFilterDefinition { Enabled = true, ExcludeWhenTrue = true, Expression = "[LAMBDA] < 0.6 || [LAMBDA] > 1.3" },
            });
            // Row 2 has a lambda of 1.5, above 1.3, so ExcludeWhenTrue drops it.
            Assert.Equal(new[] { true, true, false }, prepared.Rows.Select(filters.Passes));
            // a row the filter can't be evaluated on is dropped
            Assert.False(filters.Passes(Row(("rpm", 2000))));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void MapActions_DataMapAnalyzer_BinsRowsAndReportsCoverage()
    {
        // Each tuple is an X, Y and value sample; rows with a null in any part are not binned.
        var samples = new (double? X, double? Y, double? V)[]
        {
            (1000, 20, 10), (1100, 20, 12),     // cell 1000/20: 2 samples, mean 11
            (2000, 40, 30),                     // cell 2000/40: 1 sample
            (2000, 40, null), (null, 40, 5),    // skipped
        };
        // The 2 is the well-sampled threshold, shown as ">= 2" in the coverage line.
        var text = DataMapAnalyzer.Analyze(samples, new[] { 1000.0, 2000 }, new[] { 20.0, 40 }, "RPM", "MAP", "LAMBDA", 2, 5);

        // The rows-used count is 5 here, the skipped rows included, while the range covers only
        // binned values, 10 to 30.
        Assert.Contains("Rows used: 5   LAMBDA range: 10 .. 30", text);
        // Four cells in all: 1000/20 has two samples, 2000/40 has one, and the other two are
        // empty.
        Assert.Contains("Coverage: 1 well-sampled (>= 2), 1 sparse, 2 empty", text);
        Assert.Contains("Operating region: RPM 1000..2000, MAP 20..40.", text);
        // The row for MAP 20 shows the mean 11 under 1000 rpm and "-" for the empty 2000 cell.
        Assert.Contains("    20      11       -", text);
        // Without X breakpoints the analyzer returns only this message.
        Assert.Equal("The workspace has no X/Y breakpoints to bin into.",
            DataMapAnalyzer.Analyze(samples, Array.Empty<double>(), new[] { 20.0 }, "RPM", "MAP", "LAMBDA", 2, 5));
    }

    // ---------------------------------------------------------------- new config from a template

    [Fact]
    public void NewConfig_SpeedDensityClosedLoop_BuildsLinkedMapsFiltersAndChannels()
    {
        // The blank name "  " falls back to a default workspace name; the unit lookup reports °C
        // only for ECT.
        var cfg = WorkspaceTemplates.Build(
            new TemplateChoice(FuelSystem.SpeedDensity, FuelCorrection.ClosedLoop, false, true, "  "),
            id => id == "ECT" ? "C" : "");
        var ws = cfg.Workspace;
        MapDefinition M(string name) => ws.Maps.Single(m => m.Name == name);

        Assert.Equal("Speed density workspace", ws.Name);
        Assert.Equal(("RPM", "MAP"), (ws.MainGrid.AxisX.ChannelId, ws.MainGrid.AxisY.ChannelId));
        Assert.Equal(19, ws.MainGrid.AxisY.Breakpoints.Count);
        // Closed loop adds one math channel that applies the correction to lambda.
        Assert.Equal("[LAMBDA] * (1 + [CL_CORR] / 100)", Assert.Single(cfg.MathChannels).Expression);
        Assert.Equal("LAMBDA_BASE", M("Actual Lambda").LogValueChannelId);
        Assert.Equal(MapReportRole.Base, M("Starting fuel").ReportRole);
        Assert.Equal(MapReportRole.Edited, M("Edited fuel").ReportRole);
        Assert.Equal(MapReportRole.Data, M("Difference Actual vs Target").ReportRole);
        // The map tool writes to the edited fuel map.
        Assert.Equal(M("Edited fuel").MapId, ws.MapToolTargetMapId);
        // 160 °F in the log's °C, rounded
        Assert.Contains(cfg.CustomFilters, f => f.Expression == "[ECT] < 71");
        // The template adds four custom filters in all, the ECT cut-off among them.
        Assert.Equal(4, cfg.CustomFilters.Count);
        Assert.Equal(new[] { TimeChannelKind.TimeDelay, TimeChannelKind.RateOfChange }, cfg.TimeChannels.Select(t => t.Kind));
        Assert.Equal(new[] { CellFilterKind.MinSamples, CellFilterKind.SigmaOutlier }, cfg.CellFilters.Rules.Select(r => r.Kind));

        // the edited fuel and its inverse, through the formula engine the recompute uses
        var ev = new FormulaEvaluator();
        // Cell keys are normalized map ids, the same keys the recompute uses.
        string Key(string name) => ChannelKey.Normalize(M(name).MapId);
        var cell = Row((Key("Starting fuel"), 10), (Key("Percent Change"), 5), (Key("Edited fuel"), 11));
        // Starting fuel 10 with a 5 % change gives 10 * 1.05 = 10.5.
        Assert.Equal(10.5, ev.Evaluate(M("Edited fuel").Formula, cell, false, M("Edited fuel").NullHandling)!.Value, 9);
        // The inverse gives 10, the percent change that takes 10 to the edited 11.
        Assert.Equal(10, ev.Evaluate(M("Edited fuel").InverseFormula, cell, false, M("Percent Change").NullHandling)!.Value, 9);
    }

    [Fact]
    public void NewConfig_EverySystem_FormulasNameOnlyMapsThatExist()
    {
        // Every FuelSystem value is built and checked with the same rules.
        foreach (var system in Enum.GetValues<FuelSystem>())
        {
            var cfg = WorkspaceTemplates.Build(new TemplateChoice(system, FuelCorrection.Trims, true, false, "Mine"), _ => "");
            var ws = cfg.Workspace;
            var ids = ws.Maps.Select(m => m.MapId).ToHashSet();
            var grids = ws.AllGrids.Select(g => g.Id).ToHashSet();

            Assert.Equal("Mine", ws.Name);
            foreach (var m in ws.Maps)
            {
                // Tokens come from the formula and inverse together and must each name a map id,
                // or SampleCount.
                foreach (var token in FormulaEvaluator.ExtractTokens((m.Formula ?? "") + (m.InverseFormula ?? "")))
                    Assert.True(ids.Contains(token) || token == "SampleCount", $"{system}: {m.Name} names {token}");
                // An empty GridId stands for the main grid, "Grid0".
                Assert.Contains(string.IsNullOrEmpty(m.GridId) ? "Grid0" : m.GridId, grids);
            }
            Assert.Contains(ws.MapToolTargetMapId, ids);
            Assert.All(cfg.MapActions, a => Assert.Contains(a.TargetMap, ids));
            // Only Blend builds a second grid and a second map action.
            Assert.Equal(system == FuelSystem.Blend ? 2 : 1, cfg.MapActions.Count);
            Assert.Equal(system == FuelSystem.Blend ? 2 : 1, grids.Count);
        }
    }
}
