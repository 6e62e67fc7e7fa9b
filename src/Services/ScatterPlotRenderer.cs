/*
 * Rasterises a 2D scatter into a row-major pixel buffer plus a parallel buffer recording which
 * source row was drawn at each pixel, or -1. Render filters and display-scales the X, Y and
 * optional Z channels in one pass to find extents, then resolves ranges and draws tick gridlines.
 * It then plots each in-range row as a square sized from PointSize, coloured by Z through the
 * heatmap converter or else a single point colour. In density mode with no Z, a further pass
 * recolours hit pixels by log-scaled counts. AxisRange and CalculateTicks are shared with the 3D
 * builder, and TryProject repeats Render's value-to-pixel mapping.
 */
using FuelMapTuner.Converters;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

/// <summary>
/// A closed interval in display units; it counts as valid only when both ends are finite and Max is
/// strictly greater than Min.
/// </summary>
public readonly record struct AxisRange(double Min, double Max)
{
    public bool IsValid => Max > Min && double.IsFinite(Min) && double.IsFinite(Max);
    /// <summary>
    /// Span can be zero or negative for an invalid range, so callers check it or IsValid before
    /// dividing.
    /// </summary>
    public double Span => Max - Min;

    /// <summary>
    /// Example: (4, 4) becomes (3.5, 4.5); a non-finite end becomes (0, 1).
    /// </summary>
    public AxisRange EnsureNonEmpty()
    {
        if (IsValid)
        {
            return this;
        }

        if (!double.IsFinite(Min) || !double.IsFinite(Max))
        {
            return new AxisRange(0, 1);
        }

        return new AxisRange(Min - 0.5, Max + 0.5);
    }
}

/// <summary>
/// Pixels and RowIndexAt both have Width × Height entries, indexed y × Width + x with y = 0 at the
/// top row.
/// </summary>
public sealed class ScatterRenderResult
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int[] Pixels { get; init; }
    /// <summary>
    /// Holds -1 where no point was drawn, including gridline-only pixels.
    /// </summary>
    public required int[] RowIndexAt { get; init; }
    public required AxisRange X { get; init; }
    public required AxisRange Y { get; init; }
    public required AxisRange Z { get; init; }
    public required bool HasZ { get; init; }
    public required double[] XTicks { get; init; }
    public required double[] YTicks { get; init; }
    public required double[] ZTicks { get; init; }
    public required int PlottedCount { get; init; }
    /// <summary>
    /// Counts only rows rejected by the filter set, not rows missing values or clipped by range.
    /// </summary>
    public required int FilteredCount { get; init; }
}

// In-house scatter pixel rasteriser: auto or manual range resolution, NaN-safe value-to-colour for an optional Z channel, optional point-count density mode, scaled-point plotting with per-pixel source-row index, and tick-calculated gridlines — no charting library.
public static class ScatterPlotRenderer
{
    /// <summary>
    /// Colours are packed ints with red, green and blue in bits 16-23, 8-15 and 0-7 (see ToPixel);
    /// unchecked lets these high-bit literals fit in int.
    /// </summary>
    private const int Background = unchecked((int)0xFF000000);
    private const int SolidPoint = unchecked((int)0xFFFFF000);
    private const int Gridline = unchecked((int)0xFF303030);

    /// <summary>
    /// A target only: the rounded step usually yields a few more or fewer ticks.
    /// </summary>
    public const int TargetTickCount = 7;

    /// <summary>
    /// Example: range 0..100 with target 7 gives rough 16.67, magnitude 10, normalized 1.667,
    /// rounded up to 2, so step 20 and ticks 0, 20, 40, 60, 80, 100.
    /// </summary>
    public static double[] CalculateTicks(AxisRange range, int targetCount = TargetTickCount)
    {
        // A target below 2 would divide by zero or a negative count in the step calculation.
        if (!range.IsValid || targetCount < 2)
        {
            return Array.Empty<double>();
        }

        double rough = range.Span / (targetCount - 1);
        if (rough <= 0 || !double.IsFinite(rough))
        {
            return Array.Empty<double>();
        }

        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        double normalized = rough / magnitude;
        double nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 2.5 ? 2.5 : normalized <= 5 ? 5 : 10;
        double step = nice * magnitude;

        var ticks = new List<double>();
        // Starts at the first multiple of step at or above Min; the 1e-9 step tolerance keeps Max
        // itself despite float drift, and at most 64 ticks are produced.
        for (double tick = Math.Ceiling(range.Min / step) * step; tick <= range.Max + (step * 1e-9) && ticks.Count < 64; tick += step)
        {
            // Repeated addition can land near zero with tiny error such as 1e-17, so such values
            // are snapped to exactly 0 for labels.
            ticks.Add(Math.Abs(tick) < step * 1e-9 ? 0 : tick);
        }

        return ticks.ToArray();
    }

    /// <summary>
    /// rowSubset, when given, restricts the pass to those log indices in that order; width and
    /// height are raised to at least 1.
    /// </summary>
    public static ScatterRenderResult Render(PreparedLog log, ScatterPlotDefinition definition, RowFilterSet filters, int width, int height, IReadOnlyList<int> rowSubset = null)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        int[] pixels = new int[width * height];
        int[] rowIndexAt = new int[width * height];
        // Every pixel starts as Background with row index -1, so hit-testing can tell empty pixels
        // apart.
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = Background;
            rowIndexAt[i] = -1;
        }

        string xKey = ChannelKey.Normalize(definition.XChannelId);
        string yKey = ChannelKey.Normalize(definition.YChannelId);
        string zKey = ChannelKey.Normalize(definition.ZChannelId);
        bool hasZ = !string.IsNullOrEmpty(zKey);
        double xs = definition.XDisplayScale, xo = definition.XDisplayOffset;
        double ys = definition.YDisplayScale, yo = definition.YDisplayOffset;
        double zs = definition.ZDisplayScale, zo = definition.ZDisplayOffset;

        // A missing X or Y channel or an empty log gives a blank image; a missing Z channel just
        // means solid colouring.
        if (string.IsNullOrEmpty(xKey) || string.IsNullOrEmpty(yKey) || log.Count == 0)
        {
            return new ScatterRenderResult
            {
                Width = width, Height = height, Pixels = pixels, RowIndexAt = rowIndexAt,
                X = new AxisRange(0, 1), Y = new AxisRange(0, 1), Z = new AxisRange(0, 1), HasZ = false,
                XTicks = Array.Empty<double>(), YTicks = Array.Empty<double>(), ZTicks = Array.Empty<double>(),
                PlottedCount = 0, FilteredCount = 0
            };
        }

        // Pass 1: channel extraction, filtering, and data range.
        var included = new List<int>(rowSubset is { } initialSubset ? initialSubset.Count : log.Count);
        int filtered = 0;
        double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
        double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        double zMin = double.PositiveInfinity, zMax = double.NegativeInfinity;

        // sub walks the subset or the whole log, and i is the log row it maps to.
        int total = rowSubset is { } subset ? subset.Count : log.Count;
        for (int sub = 0; sub < total; sub++)
        {
            int i = rowSubset is { } subset2 ? subset2[sub] : sub;
            // Out-of-range subset indices are skipped silently and count as neither filtered nor
            // plotted.
            if (i < 0 || i >= log.Count)
            {
                continue;
            }
            Dictionary<string, double?> row = log.Rows[i];
            if (filters != null && !filters.Passes(row))
            {
                filtered++;
                continue;
            }

            if (TryGetScaled(row, xKey, xs, xo, out double x) && TryGetScaled(row, yKey, ys, yo, out double y))
            {
                double z = 0;
                // With Z set, rows lacking a finite Z are excluded too, so the plot only shows
                // rows that have all three values.
                if (!hasZ || TryGetScaled(row, zKey, zs, zo, out z))
                {
                    included.Add(i);
                    if (x < xMin) { xMin = x; }
                    if (x > xMax) { xMax = x; }
                    if (y < yMin) { yMin = y; }
                    if (y > yMax) { yMax = y; }
                    if (hasZ)
                    {
                        if (z < zMin) { zMin = z; }
                        if (z > zMax) { zMax = z; }
                    }
                }
            }
        }

        AxisRange xRange = Resolve(definition.XAutoScale, definition.XMin, definition.XMax, xMin, xMax);
        AxisRange yRange = Resolve(definition.YAutoScale, definition.YMin, definition.YMax, yMin, yMax);
        // Without Z the (0, 1) range is a placeholder and gets no ticks.
        AxisRange zRange = hasZ ? Resolve(definition.ZAutoScale, definition.ZMin, definition.ZMax, zMin, zMax) : new AxisRange(0, 1);

        double[] xTicks = CalculateTicks(xRange);
        double[] yTicks = CalculateTicks(yRange);
        double[] zTicks = hasZ ? CalculateTicks(zRange) : Array.Empty<double>();

        // Background gridlines first so data plots on top.
        DrawGridlines(pixels, width, height, xRange, yRange, xTicks, yTicks);

        // PointSize is clamped to 1..10 and then halved: 1 and 2 give radius 0 (one pixel), 3
        // gives 1 (a 3×3 square), and 10 gives 4 (9×9).
        int radius = Math.Clamp((Math.Clamp(definition.PointSize, 1, 10) - 1) / 2, 0, 4);
        // Pixels per display unit: width 401 over range 0..200 gives 2.
        double xToPixel = (width - 1) / xRange.Span;
        double yToPixel = (height - 1) / yRange.Span;
        int plotted = 0;

        foreach (int i in included)
        {
            Dictionary<string, double?> row = log.Rows[i];
            TryGetScaled(row, xKey, xs, xo, out double x);
            TryGetScaled(row, yKey, ys, yo, out double y);
            // Manual ranges can exclude data, so points outside them are skipped here rather than
            // clamped to the edge.
            if (x < xRange.Min || x > xRange.Max || y < yRange.Min || y > yRange.Max)
            {
                continue;
            }

            // Truncation maps Max to the last column; y is flipped so larger values sit higher.
            // Height 101 over 0..50 puts y = 50 at row 0 and y = 0 at row 100.
            int px = (int)((x - xRange.Min) * xToPixel);
            int py = height - 1 - (int)((y - yRange.Min) * yToPixel);
            // Keeps the centre inside the buffer before Plot indexes it unclipped at radius 0.
            if (px < 0 || px >= width || py < 0 || py >= height)
            {
                continue;
            }

            // Without Z every point uses the single SolidPoint colour.
            int color = SolidPoint;
            if (hasZ)
            {
                TryGetScaled(row, zKey, zs, zo, out double z);
                color = ToPixel(z, zRange);
            }

            // Overlapping points each count, so plotted can exceed the number of distinct lit
            // pixels.
            plotted++;
            // Later rows overwrite earlier ones in both buffers, so hit-testing returns the last
            // row drawn at a pixel.
            Plot(pixels, rowIndexAt, width, height, px, py, radius, color, i);
        }

        // Density shading runs after normal plotting and recolours over it; a Z channel takes
        // precedence over density mode.
        if (definition.ColorMode == ScatterColorMode.Density && !hasZ)
        {
            ApplyDensityShading(pixels, rowIndexAt, width, height, included, log, xKey, yKey, xs, xo, ys, yo, xRange, yRange, radius);
        }

        return new ScatterRenderResult
        {
            Width = width, Height = height, Pixels = pixels, RowIndexAt = rowIndexAt,
            X = xRange, Y = yRange, Z = zRange, HasZ = hasZ,
            XTicks = xTicks, YTicks = yTicks, ZTicks = zTicks,
            PlottedCount = plotted, FilteredCount = filtered
        };
    }

    /// <summary>
    /// Returns false for invalid ranges or a point that maps outside the image; px and py still
    /// carry the computed position in the latter case.
    /// </summary>
    public static bool TryProject(double x, double y, AxisRange xRange, AxisRange yRange, int width, int height, out int px, out int py)
    {
        px = 0;
        py = 0;
        if (!xRange.IsValid || !yRange.IsValid)
        {
            return false;
        }

        // No range clipping happens first, so a value outside the range simply projects off-image
        // and returns false.
        px = (int)((x - xRange.Min) * (width - 1) / xRange.Span);
        py = height - 1 - (int)((y - yRange.Min) * (height - 1) / yRange.Span);
        return px >= 0 && px < width && py >= 0 && py < height;
    }

    /// <summary>
    /// Draws one full-height column per X tick and one full-width row per Y tick, writing only
    /// pixels so gridlines never register as hit targets.
    /// </summary>
    private static void DrawGridlines(int[] pixels, int width, int height, AxisRange xRange, AxisRange yRange, double[] xTicks, double[] yTicks)
    {
        foreach (double tick in xTicks)
        {
            int px = (int)((tick - xRange.Min) * (width - 1) / xRange.Span);
            if (px < 0 || px >= width)
            {
                continue;
            }

            for (int y = 0; y < height; y++)
            {
                pixels[(y * width) + px] = Gridline;
            }
        }

        foreach (double tick in yTicks)
        {
            int py = height - 1 - (int)((tick - yRange.Min) * (height - 1) / yRange.Span);
            if (py < 0 || py >= height)
            {
                continue;
            }

            int row = py * width;
            for (int x = 0; x < width; x++)
            {
                pixels[row + x] = Gridline;
            }
        }
    }

    /// <summary>
    /// Same precedence as the 3D builder: valid manual bounds first, then finite data extents
    /// widened if equal, else (0, 1).
    /// </summary>
    private static AxisRange Resolve(bool auto, double manualMin, double manualMax, double dataMin, double dataMax)
    {
        if (!auto && double.IsFinite(manualMin) && double.IsFinite(manualMax) && manualMax > manualMin)
        {
            return new AxisRange(manualMin, manualMax);
        }

        if (!double.IsFinite(dataMin) || !double.IsFinite(dataMax))
        {
            return new AxisRange(0, 1);
        }

        return new AxisRange(dataMin, dataMax).EnsureNonEmpty();
    }

    private static bool TryGet(Dictionary<string, double?> row, string key, out double value)
    {
        value = 0;
        // Null, missing, NaN and infinite values fail; the folded assignment compares true for any
        // finite number.
        return row.TryGetValue(key, out double? candidate) && candidate is { } resolved && double.IsFinite(resolved) && (value = resolved) == resolved;
    }

    private static bool TryGetScaled(Dictionary<string, double?> row, string key, double scale, double offset, out double value)
    {
        if (!TryGet(row, key, out value))
        {
            return false;
        }

        value = (value * scale) + offset;
        return true;
    }

    /// <summary>
    /// Values the heatmap converter cannot map fall back to SolidPoint.
    /// </summary>
    private static int ToPixel(double z, AxisRange range)
    {
        if (!HeatmapValueToBrushConverter.TryCreateColor(z, range.Min, range.Max, out System.Windows.Media.Color color))
        {
            return SolidPoint;
        }

        // ORing with Background supplies the top byte while the converter's RGB fills the low
        // three bytes.
        return Background | (color.R << 16) | (color.G << 8) | color.B;
    }

    /// <summary>
    /// Radius 0 writes the single centre pixel and relies on the caller's bounds check; larger
    /// radii draw a square clipped to the image, so radius 2 at (0, 0) covers x and y 0..2.
    /// </summary>
    private static void Plot(int[] pixels, int[] rowIndexAt, int width, int height, int px, int py, int radius, int color, int rowIndex)
    {
        if (radius <= 0)
        {
            int index = (py * width) + px;
            pixels[index] = color;
            rowIndexAt[index] = rowIndex;
            return;
        }

        int minX = Math.Max(0, px - radius);
        int maxX = Math.Min(width - 1, px + radius);
        int minY = Math.Max(0, py - radius);
        int maxY = Math.Min(height - 1, py + radius);
        for (int y = minY; y <= maxY; y++)
        {
            int row = y * width;
            for (int x = minX; x <= maxX; x++)
            {
                pixels[row + x] = color;
                rowIndexAt[row + x] = rowIndex;
            }
        }
    }

    /// <summary>
    /// Counts how many included rows land on each centre pixel, using the same mapping and clipping
    /// as Render, so the counts match the plotted points.
    /// </summary>
    private static void ApplyDensityShading(
        int[] pixels,
        int[] rowIndexAt,
        int width,
        int height,
        List<int> included,
        PreparedLog log,
        string xKey,
        string yKey,
        double xScale,
        double xOffset,
        double yScale,
        double yOffset,
        AxisRange xRange,
        AxisRange yRange,
        int radius)
    {
        int[] counts = new int[width * height];
        double xToPixel = (width - 1) / xRange.Span;
        double yToPixel = (height - 1) / yRange.Span;
        int maxCount = 0;

        foreach (int i in included)
        {
            Dictionary<string, double?> row = log.Rows[i];
            TryGetScaled(row, xKey, xScale, xOffset, out double x);
            TryGetScaled(row, yKey, yScale, yOffset, out double y);
            if (x < xRange.Min || x > xRange.Max || y < yRange.Min || y > yRange.Max)
            {
                continue;
            }

            int px = (int)((x - xRange.Min) * xToPixel);
            int py = height - 1 - (int)((y - yRange.Min) * yToPixel);
            if (px < 0 || px >= width || py < 0 || py >= height)
            {
                continue;
            }

            int index = (py * width) + px;
            int count = ++counts[index];
            if (count > maxCount)
            {
                maxCount = count;
            }
        }

        // If no pixel has two or more hits, shading would add nothing, so the normal plot stays as
        // drawn.
        if (maxCount <= 1)
        {
            return;
        }

        // Log scaling keeps sparse pixels visible: with maxCount 99 the denominator is ln 100, so
        // 9 hits give ln 10 / ln 100 = 0.5 and a single hit gives about 0.15.
        double denominator = Math.Log(maxCount + 1);
        for (int i = 0; i < counts.Length; i++)
        {
            if (counts[i] == 0)
            {
                continue;
            }

            double normalized = Math.Log(counts[i] + 1) / denominator;
            // The normalized density goes through the same heatmap colours on a fixed 0..1 range.
            int pixel = ToPixel(normalized, new AxisRange(0, 1));
            int px = i % width;
            int py = i / width;
            // Each recoloured square reuses the row index already stored at its centre pixel and
            // grows by the same radius, so later squares in buffer order overwrite neighbouring
            // ones.
            Plot(pixels, rowIndexAt, width, height, px, py, radius, pixel, rowIndexAt[i]);
        }
    }
}
