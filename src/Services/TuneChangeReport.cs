using System.Globalization;
using System.Text;

namespace FuelMapTuner.Services;

/// <summary>Tune-change report: what one automated fuel-tuning pass actually changed, measured against the
/// fuel correction the log data said it should make.
///
/// WHAT IT MEASURES (per grid supplied — one table per engine table):
/// bias (tune change vs. data-asked change; near 0 = tuned exactly to the data),
/// operating-band frame (cells whose data is usable), a per-load-row profile,
/// cell-level scatter and Pearson tracking, coverage counts, and flagging of diverging rows.
///
/// THE CORE IDEA: for each cell we have:
/// base = what the tune had, edited = what the automated pass wrote, d = the data-asked
/// % change. The actual tune change is (edited/base - 1) * 100.
/// When the pass did its job the actual change ~= the asked change, so the per-cell scatter
/// of (actual - asked) measures how well the tune followed the data.
///
/// CELLS USED are the operating-band frame: cells with a non-zero base, data present and an edited
/// value. When sample counts are supplied, cells with fewer than minSamples samples are left out
/// as well (minSamples defaults to 2).
///
/// Pure computation only — no WPF, no I/O. The caller supplies the matched grids and axes. Orientation: which
/// axis is RPM is stated explicitly by the caller via rpmIsX, nothing is guessed.
/// </summary>
public static class TuneChangeReport
{
    public sealed class AxisSpec
    {
        public string Name { get; init; } = "";
        /// <summary>Axis points as doubles: Breakpoints[i] corresponds to grid index i.</summary>
        public double[] Breakpoints { get; init; } = Array.Empty<double>();
    }

    public sealed class LoadRow
    {
        public double Load { get; set; }
        public int N { get; set; }              // cells in this row with usable data
        public double RpmLo { get; set; }
        public double RpmHi { get; set; }
        public double AppliedPct { get; set; }  // fuel-weighted % change the pass wrote
        public double AskedFwPct { get; set; }  // fuel-weighted % change the data asked for
        public double GapPts { get; set; }      // applied - asked
        public bool Flagged { get; set; }

        // Display helpers for the result grid — value plus the sign ("+2.30", "-1.00").
        public string RpmBand => $"{RpmLo:0}-{RpmHi:0}";
        public string AppliedText => Signed(AppliedPct);
        public string AskedText => Signed(AskedFwPct);
        public string GapText => Signed(GapPts);
    }

    public sealed class Flag
    {
        public double Load;
        public double Asked;
        public double Applied;
        public double Gap;
        public string Note = "";
    }

    public sealed class Result
    {
        public string Workspace = "";
        public string BaseMap = "";
        public string EditedMap = "";
        public string DataMap = "";
        public string Grid = "";     // label for combined/per-grid reports ("" when a single grid is reported alone)

        // Summary
        public double SumBase;                 // fuel-weighting sum (the base map's own values)
        public double SumEdited;               // sum of edited; SumEdited/SumBase = applied fw ratio
        public double SumBaseAsked;            // sum of base*d; SumBaseAsked/SumBase = asked fw %
        public double? NetAppliedPct;          // fuel-weighted % change the tune actually applied
        public double? AskedFwPct;             // fuel-weighted % change the data asked for
        public double? AskedSimplePct;         // simple (unweighted) average asked, for reference
        public double? BiasPts;                // NetAppliedPct - AskedFwPct; near 0 = tuned exactly to the data
        public double? ScatterPts;             // fuel-weighted RMS of (actual - asked); the primary metric
        public double? PearsonR;               // cell-level tracking r
        public int BandCells;                  // cells in the operating band
        public int SampledCells;               // cells with any sampled data
        public int TotalCells;
        public AxisSpec RpmAxis = new();
        public AxisSpec LoadAxis = new();
        public string Orientation = "";

        // Diagnostics
        public List<LoadRow> PerLoad = new(); // "per load band": which load areas the pass changed,
                                              // and whether it moved them the way the data asked
        public List<Flag> Flags = new();
        public List<string> Notes = new();
        public bool RolesInferred;            // always false now; kept for existing callers

        // Coverage frame (only filled when sample counts are supplied).
        public bool HasCoverage;
        public int WellSampled;
        public int Sparse;
        public int Empty;
        public int PctSolid;
        public double MinSamples;
        public double GapFlagPts;

        public string? Error;                 // null = the report ran
    }

    // ------------------------------------------------------------------ analysis

    /// <summary>Compare one pass's Base and Edited grids of one table against the Data (asked) grid.
    /// rpmIsX: true when the X axis is RPM (engine speed) and the Y axis is load; false for the reverse.
    /// minSamples: when sample counts are supplied, cells with fewer samples are left out of every metric.
    /// gapFlagPts: how far the tune may diverge from the data-asked change, in points, before it's flagged.</summary>
    public static Result Analyze(string workspace,
                                 string baseName, string editedName, string dataName,
                                 double?[,] baseGrid, double?[,] editedGrid, double?[,] dataGrid,
                                 int[,]? sampleCounts,
                                 AxisSpec axisX, AxisSpec axisY,
                                 double minSamples = 2.0, double gapFlagPts = 2.0,
                                 bool rpmIsX = true)
    {
        var r = new Result
        {
            Workspace = workspace, BaseMap = baseName, EditedMap = editedName,
            DataMap = dataName, MinSamples = minSamples, GapFlagPts = gapFlagPts
        };

        // All three grids are indexed by the same [row, col] in every pass below, so any size
        // mismatch stops the report before any cell is read.
        int rows = baseGrid.GetLength(0), cols = baseGrid.GetLength(1);
        if (editedGrid.GetLength(0) != rows || editedGrid.GetLength(1) != cols ||
            dataGrid.GetLength(0) != rows || dataGrid.GetLength(1) != cols)
        {
            r.Error = "The maps being compared do not share the same dimensions. They must use identical axes.";
            return r;
        }
        r.TotalCells = rows * cols;

        // Orientation from the caller (UI choice). RPM is the axis each load row spans.
        r.RolesInferred = false;
        // Only the names and breakpoints follow rpmIsX; the grids themselves are never transposed.
        var rpmAxis = rpmIsX ? axisX : axisY;
        var loadAxis = rpmIsX ? axisY : axisX;
        r.RpmAxis = rpmAxis;
        r.LoadAxis = loadAxis;

        r.Orientation = $"rpm = {rpmAxis.Name} ({(rpmIsX ? "X" : "Y")}), load = {loadAxis.Name} ({(rpmIsX ? "Y" : "X")})";

        // ---------- Operating-band frame: cells whose lambda data is usable ----------
        double sumB = 0, sumE = 0, sumBA = 0, sumA = 0;
        int band = 0, sampled = 0;
        var pApplied = new List<double>();
        var pAsked = new List<double>();
        int wellSampled = 0, sparse = 0, empty = 0;

        for (int ri = 0; ri < rows; ri++)
        {
            for (int ci = 0; ci < cols; ci++)
            {
                // -1 means no counts were supplied. It is never compared to minSamples, because
                // every sample gate first checks sampleCounts != null.
                int n = sampleCounts != null ? sampleCounts[ri, ci] : -1;
                if (sampleCounts != null)
                {
                    // Coverage is tallied for every cell before the usability checks, so the
                    // counts describe the whole table, not just the band.
                    if (n == 0) empty++;
                    else if (n >= minSamples) wellSampled++;
                    else sparse++;
                    if (n > 0) sampled++;
                }
                // A zero base would divide by zero in e / b, so such cells never enter any metric.
                if (baseGrid[ri, ci] is not double b || b == 0) continue;
                if (dataGrid[ri, ci] is not double d) continue;
                if (sampleCounts != null && n < minSamples) continue;   // under-sampled is not evidence
                if (editedGrid[ri, ci] is not double e) continue;
                // Example: base 10, edited 11 gives +10.0, on the same percent scale as d.
                double applied = (e / b - 1.0) * 100.0;
                band++;
                // Base values are the fuel weights: sumBA accumulates b * d so the asked change is
                // weighted by the same fuel as the applied change.
                sumB += b; sumE += e; sumBA += b * d; sumA += d;
                pApplied.Add(applied);
                pAsked.Add(d);
            }
        }
        r.BandCells = band;
        r.SampledCells = sampleCounts != null ? sampled : 0;
        r.HasCoverage = sampleCounts != null;
        r.WellSampled = wellSampled;
        r.Sparse = sparse;
        r.Empty = empty;
        // Math.Round uses banker's rounding, so 1 well-sampled of 8 (12.5) shows as 12.
        r.PctSolid = r.TotalCells > 0 ? (int)Math.Round(wellSampled * 100.0 / r.TotalCells) : 0;
        // Also covers all-negative or cancelling base values, which would make the weighted ratios
        // meaningless.
        if (band == 0 || sumB <= 0)
        {
            r.Error = "No cells with usable data in the operating band, so there is nothing to compare.";
            return r;
        }
        r.SumBase = sumB; r.SumEdited = sumE; r.SumBaseAsked = sumBA;

        // Example: bases 10 and 30, edited 11 and 30, asked 10 and 0. Net is (41 - 40) / 40 * 100
        // = +2.5, asked is (100 + 0) / 40 = +2.5, and the bias is 0.
        double netPct = (sumE - sumB) / sumB * 100.0;
        // d is already a percent, so this ratio needs no * 100.
        double askedPct = sumBA / sumB;
        double scatter = 0;
        // This repeats the first loop's filters exactly, so scatter covers the same cells and uses
        // the same sumB weights as the bias. The means must be known before the squared deviations
        // can be summed.
        for (int ri = 0; ri < rows; ri++)
            for (int ci = 0; ci < cols; ci++)
            {
                if (baseGrid[ri, ci] is not double b || b == 0) continue;
                if (dataGrid[ri, ci] is not double d) continue;
                if (sampleCounts != null && sampleCounts[ri, ci] < minSamples) continue;
                if (editedGrid[ri, ci] is not double e) continue;
                double applied = (e / b - 1.0) * 100.0;
                // In the worked example both cells hit their asked value (10 vs 10, 0 vs 0), so
                // the scatter is 0 even though the bias alone could not show that.
                scatter += b * (applied - d) * (applied - d);
            }

        r.NetAppliedPct = netPct;
        r.AskedFwPct = askedPct;
        // Unweighted, so small-fuel cells count as much as large ones; it is for reference next to
        // the weighted figure.
        r.AskedSimplePct = sumA / band;
        r.BiasPts = netPct - askedPct;
        r.ScatterPts = Math.Sqrt(scatter / sumB);
        r.PearsonR = Pearson(pApplied, pAsked);

        // ---------- Per-load-row profile ----------
        int loadRowCount = rpmIsX ? rows : cols;
        int rpmCount = rpmIsX ? cols : rows;
        // Each outer index yields at most one LoadRow. Its load value and RPM range come from the
        // axis breakpoints, or from the index itself when the axis has fewer breakpoints.
        for (int loadIdx = 0; loadIdx < loadRowCount; loadIdx++)
        {
            double bs = 0, es = 0, ps = 0;
            int nn = 0;
            double rpmLo = double.NaN, rpmHi = double.NaN;
            for (int rpmIdx = 0; rpmIdx < rpmCount; rpmIdx++)
            {
                int row = rpmIsX ? loadIdx : rpmIdx;
                int col = rpmIsX ? rpmIdx : loadIdx;
                if (baseGrid[row, col] is not double b || b == 0) continue;
                if (dataGrid[row, col] is not double d) continue;
                // Same gates as the band frame, so the rows add up to the band's cells.
                if (sampleCounts != null && sampleCounts[row, col] < minSamples) continue;
                if (editedGrid[row, col] is not double e) continue;
                nn++;
                bs += b; es += e; ps += b * d;
                double rpmVal = rpmIdx < rpmAxis.Breakpoints.Length ? rpmAxis.Breakpoints[rpmIdx] : rpmIdx;
                if (double.IsNaN(rpmLo) || rpmVal < rpmLo) rpmLo = rpmVal;
                if (double.IsNaN(rpmHi) || rpmVal > rpmHi) rpmHi = rpmVal;
            }
            // Rows with no usable cells are left out of PerLoad entirely, not listed as zero.
            if (nn == 0 || bs <= 0) continue;
            double loadVal = loadIdx < loadAxis.Breakpoints.Length ? loadAxis.Breakpoints[loadIdx] : loadIdx;
            double appl = (es - bs) / bs * 100.0;
            double asked = ps / bs;
            double gap = appl - asked;
            // Strictly greater: a gap exactly equal to gapFlagPts is not flagged.
            bool isFlag = Math.Abs(gap) > gapFlagPts;
            r.PerLoad.Add(new LoadRow
            {
                Load = loadVal, N = nn, RpmLo = rpmLo, RpmHi = rpmHi,
                AppliedPct = appl, AskedFwPct = asked, GapPts = gap,
                Flagged = isFlag
            });
            if (isFlag)
            {
                r.Flags.Add(new Flag
                {
                    Load = loadVal,
                    Asked = asked, Applied = appl, Gap = gap,
                    Note = gap < 0
                        ? "added less than the data asked (the data still wanted more fuel here)"
                        : "added more than the data asked (leaned less / left richer than the data suggested)"
                });
            }
        }

        // ---------- Cluster-shape notes ----------
        AddClusterNote(r);

        return r;
    }

    static double? Pearson(List<double> a, List<double> b)
    {
        int n = a.Count;
        // With fewer than two cells there is no correlation; the report prints "n/a".
        if (n < 2) return null;
        double ma = a.Average(), mb = b.Average();
        double num = 0, va = 0, vb = 0;
        for (int i = 0; i < n; i++)
        {
            double da = a[i] - ma, db = b[i] - mb;
            num += da * db; va += da * da; vb += db * db;
        }
        // A constant series (for example every cell asking the same change) has zero variance, so
        // r is undefined and null is returned.
        if (va <= 0 || vb <= 0) return null;
        return num / Math.Sqrt(va * vb);
    }

    static string SignedOrNa(double? v) => v is null ? "n/a" : Signed(v.Value);

    public static string Signed(double v)
    {
        double r = Math.Round(v, 2);
        // Turns -0 into +0 so that values which round to zero print "+0.00", never "-0.00".
        if (r == 0) r = 0;
        return (r >= 0 ? "+" : "") + r.ToString("0.00", CultureInfo.InvariantCulture);
    }

    static string ThreeDecimalsOrNa(double? v) => v is null ? "n/a" : v.Value.ToString("0.000", CultureInfo.InvariantCulture);
    static string UpToThreeDecimals(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Weighted summary across every grid — all cells in all grids' operating bands,
    /// fuel-weighted together by each grid's own base values.
    /// NetApplied = (total(edited) − total(base))/total(base) · 100; Asked = total(base·d)/total(base); bias = net − asked.
    /// Null when fewer than two valid per-grid results exist.</summary>
    public static (double netAppliedPct, double askedFwPct, double biasPts, int bandCells)? Combined(IReadOnlyList<Result> results)
    {
        // Errored results keep SumBase at 0, so they drop out here. Grids are pooled by summing
        // raw weights, not by averaging their biases, so a grid with larger base values counts for
        // more.
        var valid = results.Where(r => r.Error == null && r.SumBase > 0).ToList();
        if (valid.Count < 2) return null;
        double totalBase = valid.Sum(r => r.SumBase);
        double totalEdited = valid.Sum(r => r.SumEdited);
        double totalBaseAsked = valid.Sum(r => r.SumBaseAsked);
        double net = (totalEdited - totalBase) / totalBase * 100.0;
        // As in Analyze, the asked sum is already in percent.
        double asked = totalBaseAsked / totalBase;
        return (net, asked, net - asked, valid.Sum(r => r.BandCells));
    }

    /// <summary>Render the report for every grid, with a combined summary when there are several.</summary>
    public static string FormatText(IReadOnlyList<Result> results)
    {
        if (results.Count == 0) return "FUEL TUNE CHANGE REPORT\nNo grid has a Base and an Edited map to compare.\n";
        // A single grid gets no combined section and no separator.
        if (results.Count == 1) return FormatText(results[0]);

        var sb = new StringBuilder();
        sb.AppendLine($"FUEL TUNE CHANGE REPORT — {results[0].Workspace}");
        sb.AppendLine($"{results.Count} tables, one per grid: {string.Join(", ", results.Select(r => r.Grid))}");
        sb.AppendLine();

        var combined = Combined(results);
        // Null when fewer than two grids are valid, and the section is then omitted.
        if (combined is { } cb)
        {
            sb.AppendLine($"ALL GRIDS TOGETHER  (fuel-weighted over every grid's in-band cells)");
            sb.AppendLine($"  In-band cells: {cb.bandCells}");
            sb.AppendLine($"  Fuel actually added (net):  {SignedOrNa(cb.netAppliedPct)}%");
            sb.AppendLine($"  Data asked for:             {SignedOrNa(cb.askedFwPct)}%");
            sb.AppendLine($"  Tracking bias (added - asked): {SignedOrNa(cb.biasPts)} pts");
            sb.AppendLine();
        }

        foreach (var r in results)
        {
            sb.AppendLine(new string('=', 72));
            sb.Append(FormatText(r));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public static string FormatText(Result r)
    {
        var sb = new StringBuilder();
        // Grid is empty when a single grid is reported, so no separator is added.
        sb.AppendLine("FUEL TUNE CHANGE REPORT — " + r.Workspace + (r.Grid.Length > 0 ? " — " + r.Grid : ""));
        sb.AppendLine($"Base:  {r.BaseMap}      Edited: {r.EditedMap}");
        sb.AppendLine($"Data:  {r.DataMap}     min_samples={UpToThreeDecimals(r.MinSamples)}");
        sb.AppendLine($"Axes:  {r.Orientation}");
        sb.AppendLine();

        // The header lines above still print, so an error report names the maps and axes it failed
        // on.
        if (r.Error != null)
        {
            sb.AppendLine("Could not produce the report: " + r.Error);
            return sb.ToString();
        }

        sb.AppendLine("OPERATING BAND  (cells with usable lambda data)");
        sb.AppendLine($"  In-band cells: {r.BandCells}   (of {r.SampledCells} sampled, {r.TotalCells} total)");
        sb.AppendLine($"  Fuel actually added (net, fuel-weighted):  {SignedOrNa(r.NetAppliedPct)}%");
        sb.AppendLine($"  Data asked for      (fuel-weighted):       {SignedOrNa(r.AskedFwPct)}%");
        sb.AppendLine($"  Data asked for      (simple average):      {SignedOrNa(r.AskedSimplePct)}%");
        sb.AppendLine($"  Tracking bias (added - asked):             {SignedOrNa(r.BiasPts)} pts");
        sb.AppendLine($"  Per-cell scatter (fuel-wtd RMS):           {SignedOrNa(r.ScatterPts)} pts");
        sb.AppendLine($"  Cell-level tracking (Pearson r):           {ThreeDecimalsOrNa(r.PearsonR)}");
        sb.AppendLine();

        if (r.HasCoverage)
        {
            sb.AppendLine("COVERAGE");
            sb.AppendLine($"  well-sampled(>= {UpToThreeDecimals(r.MinSamples)}): {r.WellSampled}    sparse: {r.Sparse}    empty: {r.Empty}    ({r.PctSolid}% solid)");
            sb.AppendLine();
        }

        sb.AppendLine($"PER LOAD ROW  (load = {r.LoadAxis.Name}; usable-data cells only)");
        sb.AppendLine($"  {"load",-6} {"n",3}   {"rpm band",-14} {"added%",8} {"asked%",8} {"gap",8}");
        foreach (var p in r.PerLoad)
        {
            sb.AppendLine($"  {UpToThreeDecimals(p.Load),-6} {p.N,3}   {UpToThreeDecimals(p.RpmLo) + "-" + UpToThreeDecimals(p.RpmHi),-14} {SignedOrNa(p.AppliedPct),8} {SignedOrNa(p.AskedFwPct),8} {SignedOrNa(p.GapPts),8}"
                          + (p.Flagged ? "  <FLAG" : ""));
        }
        sb.AppendLine();

        if (r.Flags.Count > 0)
        {
            sb.AppendLine($"FLAGS  (|gap| > {UpToThreeDecimals(r.GapFlagPts)} pts)");
            foreach (var f in r.Flags)
                sb.AppendLine($"  {r.LoadAxis.Name} {UpToThreeDecimals(f.Load)} : asked {SignedOrNa(f.Asked)}, applied {SignedOrNa(f.Applied)} (gap {SignedOrNa(f.Gap)}) — {f.Note}.");
            sb.AppendLine();
        }

        foreach (var note in r.Notes) sb.AppendLine("NOTE: " + note);
        if (r.Notes.Count > 0) sb.AppendLine();

        sb.AppendLine("IN PLAIN TERMS");
        foreach (var line in PlainTerms(r))
            sb.AppendLine("  " + line);

        return sb.ToString();
    }

    /// <summary>Plain-language summary appended to the report and shown in its dialog.</summary>
    public static List<string> PlainTerms(Result r)
    {
        var lines = new List<string>();

        if (r.Error != null) { lines.Add(r.Error); return lines; }

        // A missing bias counts as 0. The per-row flag threshold also decides whether the overall
        // result reads as "about the same".
        string biasWord = Math.Abs(r.BiasPts ?? 0) <= r.GapFlagPts ? "about the same amount of" : "a different amount of";
        lines.Add($"Across the region the engine actually runs, the tune added {biasWord} fuel the data asked for " +
            $"(net {SignedOrNa(r.NetAppliedPct)}% added vs {SignedOrNa(r.AskedFwPct)}% asked — a {SignedOrNa(r.BiasPts)} pt difference).");

        // An asked change under 0.05% in magnitude matches either direction. An applied change of
        // exactly 0 counts as positive.
        if (r.PerLoad.Count > 0 && r.PerLoad.All(p => (p.AppliedPct >= 0) == (p.AskedFwPct >= 0) || Math.Abs(p.AskedFwPct) < 0.05))
            lines.Add($"Every load area was changed in the same direction the data suggested.");

        // Only said when the overall bias is within threshold but the per-cell scatter exceeds it.
        if (r.ScatterPts is double s && Math.Abs(r.BiasPts ?? 0) <= r.GapFlagPts && s > r.GapFlagPts)
            lines.Add($"Cell to cell the changes vary quite a bit but average out to the asked amount — typical when smoothing through O2-sensor delay.");

        if (r.Flags.Count == 0)
        {
            lines.Add("No load rows exceeded the gap threshold.");
        }
        else
        {
            lines.Add($"{r.Flags.Count} load row(s) differ from the data by more than {UpToThreeDecimals(r.GapFlagPts)} points:");
            foreach (var f in r.Flags)
                lines.Add($"  - At {r.LoadAxis.Name} {UpToThreeDecimals(f.Load)}: " +
                          $"{(f.Gap < 0 ? "less fuel added than asked; the data still wanted more here" : "more fuel added than asked; left richer than the data suggested")}" +
                          $" (gap {SignedOrNa(f.Gap)} pts).");
        }

        lines.Add("These are the numbers — you decide whether the tune is where you want it or needs another look.");
        return lines;
    }

    static void AddClusterNote(Result r)
    {
        var flags = r.Flags;
        // A cluster needs at least three flags on one side, so fewer flags can never produce a
        // note.
        if (flags.Count < 3) return;
        var loads = r.PerLoad.Select(p => p.Load).OrderBy(v => v).ToList();
        if (loads.Count == 0) return;
        double lo = loads.First(), hi = loads.Last();
        // Thirds of the loaded range, taken from rows present in PerLoad. Example: loads 20 to 100
        // give low ≤ 46.67 and high ≥ 73.33.
        double third = (hi - lo) / 3.0;
        // Only rich-side gaps count at low load, and only lean-side gaps count at high load.
        int lowCount = flags.Count(f => f.Gap > 0 && f.Load <= lo + third);
        int highCount = flags.Count(f => f.Gap < 0 && f.Load >= hi - third);
        if (lowCount >= 3)
            r.Notes.Add("Several low-load rows were left richer than the data asked — this reads as one systematic low-load richness bias, not separate faults.");
        if (highCount >= 3)
            r.Notes.Add("Several high-load rows added less than the data asked — this reads as one systematic high-load lean bias, not separate faults.");
    }
}
