using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FuelMapTuner.Services;

/// <summary>
/// Bins a log channel onto a table's X/Y breakpoints and reports which operating
/// region the engine visited, where the coverage is sparse, and a smoothness score
/// for the measured value. Pure (no UI).
/// </summary>
public static class DataMapAnalyzer
{
    // Bin = argmin |value - breakpoint| over the breakpoint list (ties -> lower index).
    private static int FindBin(double value, IReadOnlyList<double> breaks)
    {
        if (breaks == null || breaks.Count == 0) return -1;
        int best = 0;
        // Samples outside the axis clamp to the nearest edge bin and are never dropped. With
        // breaks 500 and 1000, a value of 750 ties and goes to 500.
        double bd = Math.Abs(value - breaks[0]);
        for (int i = 1; i < breaks.Count; i++)
        {
            double d = Math.Abs(value - breaks[i]);
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    // Lower value = smoother. Mean absolute 2nd difference (discrete Laplacian) along both table axes,
    // relative to the measured range; a cell triple above 0.15 of the range counts as rough.
    private static (double Roughness, int RoughCells) Smoothness(double?[,] g)
    {
        int ny = g.GetLength(0), nx = g.GetLength(1);
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        foreach (var v in g)
            if (v.HasValue && double.IsFinite(v.Value))
            { if (v.Value < min) min = v.Value; if (v.Value > max) max = v.Value; }

        // A flat or empty surface has no range to scale by; report it as perfectly smooth.
        double range = max - min;
        // If no finite value exists, min and max are still the infinities and range is NaN; this
        // guard also covers that case.
        if (!double.IsFinite(range) || range <= 0) return (0, 0);

        var rough = new List<double>();
        int rough_cells = 0;

        for (int y = 0; y < ny; y++)
            for (int x = 1; x < nx - 1; x++)
                if (g[y, x - 1].HasValue && g[y, x].HasValue && g[y, x + 1].HasValue)
                {
                    // Example: 10, 20, 40 with a range of 100 gives |10 - 40 + 40| / 100 = 0.1.
                    double r = Math.Abs((g[y, x - 1]!.Value) - 2 * g[y, x]!.Value + g[y, x + 1]!.Value) / range;
                    rough.Add(r);
                    if (r > 0.15) rough_cells++;
                }
        // A cell can be counted twice, once along each axis, so RoughCells counts triples, not
        // distinct cells.
        for (int x = 0; x < nx; x++)
            for (int y = 1; y < ny - 1; y++)
                if (g[y - 1, x].HasValue && g[y, x].HasValue && g[y + 1, x].HasValue)
                {
                    double r = Math.Abs((g[y - 1, x]!.Value) - 2 * g[y, x]!.Value + g[y + 1, x]!.Value) / range;
                    rough.Add(r);
                    if (r > 0.15) rough_cells++;
                }

        return (rough.Count > 0 ? rough.Average() : 0, rough_cells);
    }

    // A grid with the breakpoint labels on the axes, blank where there are no samples,
    // so the operating region and any uncovered cells read at a glance.
    private static string RenderGrid(double?[,] g, IReadOnlyList<double> xB, IReadOnlyList<double> yB, int decimals)
    {
        int ny = g.GetLength(0), nx = g.GetLength(1);
        string f = decimals <= 0 ? "0" : "0." + new string('#', decimals);
        var sb = new StringBuilder();
        sb.Append("      ");
        // Axis labels are rounded to whole numbers, so breakpoints closer together than 1 print
        // the same label.
        for (int x = 0; x < nx; x++) sb.Append((x < xB.Count ? xB[x] : x).ToString("0", CultureInfo.InvariantCulture).PadLeft(8));
        sb.AppendLine();
        for (int y = 0; y < ny; y++)
        {
            sb.Append((y < yB.Count ? yB[y] : y).ToString("0.#", CultureInfo.InvariantCulture).PadLeft(6));
            for (int x = 0; x < nx; x++)
                sb.Append((g[y, x].HasValue ? g[y, x]!.Value.ToString(f, CultureInfo.InvariantCulture) : "-").PadLeft(8));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string RenderCoverage(int[,] cnt, IReadOnlyList<double> xB, IReadOnlyList<double> yB, int minSamples)
    {
        int ny = cnt.GetLength(0), nx = cnt.GetLength(1);
        var sb = new StringBuilder();
        for (int y = 0; y < ny; y++)
        {
            sb.Append((y < yB.Count ? yB[y] : y).ToString("0.#", CultureInfo.InvariantCulture).PadLeft(6)).Append(' ');
            for (int x = 0; x < nx; x++)
                sb.Append(cnt[y, x] == 0 ? ' ' : (cnt[y, x] >= minSamples ? '#' : '.'));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string FormatRange(double min, double max)
        => double.IsFinite(min) && double.IsFinite(max)
            ? min.ToString("0.###", CultureInfo.InvariantCulture) + " .. " + max.ToString("0.###", CultureInfo.InvariantCulture)
            : "(no data)";

    /// <summary>
    /// Bin the sample frame onto the mapped table axes and build the report. Samples with a value
    /// that is missing or non-finite (NaN / infinity), or a missing X or Y, are skipped.
    /// </summary>
    public static string Analyze(IEnumerable<(double? X, double? Y, double? V)> samples,
        IReadOnlyList<double> xB, IReadOnlyList<double> yB, string xName, string yName,
        string channelName, int minSamples, int rowsTotal)
    {
        int nx = xB.Count, ny = yB.Count;
        // This return also keeps the nx * ny divisor below from being zero.
        if (nx == 0 || ny == 0) return "The workspace has no X/Y breakpoints to bin into.";

        var sum = new double[ny, nx];
        var cnt = new int[ny, nx];
        double vmin = double.PositiveInfinity, vmax = double.NegativeInfinity;
        foreach (var s in samples)
        {
            // X and Y values that are NaN are not filtered out here.
            if (s.X is not { } xv || s.Y is not { } yv || s.V is not { } v || !double.IsFinite(v)) continue;
            int xi = FindBin(xv, xB), yi = FindBin(yv, yB);
            if (xi < 0 || yi < 0) continue;
            // vmin and vmax cover only the binned samples, so with no usable samples FormatRange prints
            // "(no data)".
            sum[yi, xi] += v; cnt[yi, xi]++;
            if (v < vmin) vmin = v;
            if (v > vmax) vmax = v;
        }

        // Mean per cell (null = no data) for the display and smoothness pass.
        var g = new double?[ny, nx];
        int solid = 0, sparse = 0, empty = 0, nonEmpty = 0;
        int rMin = int.MaxValue, rMax = -1, cMin = int.MaxValue, cMax = -1;
        for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
            {
                int c = cnt[y, x];
                if (c > 0)
                {
                    g[y, x] = sum[y, x] / c;
                    if (y < rMin) rMin = y;
                    if (y > rMax) rMax = y;
                    if (x < cMin) cMin = x;
                    if (x > cMax) cMax = x;
                }
                if (c == 0) empty++;
                else if (c >= minSamples) solid++;
                else sparse++;
            }

        var (rough, rcells) = Smoothness(g);

        var report = new StringBuilder();
        report.AppendLine($"Data map: '{channelName}' binned over {xName} x {yName}  ({nx} x {ny} cells)");
        report.AppendLine($"Rows used: {rowsTotal}   {channelName} range: {FormatRange(vmin, vmax)}");
        report.AppendLine($"Coverage: {solid} well-sampled (>= {minSamples}), {sparse} sparse, {empty} empty  " +
                          $"({solid * 100.0 / (nx * ny):0}% solid of {nx * ny} cells).");
        // rMax stays -1 when no cell has samples, and then the region line is left out.
        if (rMax >= 0)
            report.AppendLine($"Operating region: {xName} {xB[cMin]:0}..{xB[cMax]:0}, {yName} {yB[rMin]:0.#}..{yB[rMax]:0.#}.");
        // The P0 format multiplies by 100, so a roughness of 0.05 prints as 5%.
        report.AppendLine($"Smoothness of measured surface: roughness {rough:P0} of range, {rcells} rough cell(s).");
        report.AppendLine();

        report.AppendLine($"Average value per cell ({xName} across top, {yName} down the side):");
        report.AppendLine(RenderGrid(g, xB, yB, 3));
        report.AppendLine("Coverage map ( # = well sampled, . = sparse, blank = no data ):");
        report.Append(RenderCoverage(cnt, xB, yB, minSamples));

        // TrimEnd removes the trailing newline left by the coverage map.
        return report.ToString().TrimEnd();
    }
}
