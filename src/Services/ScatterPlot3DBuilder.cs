/*
 * Turns a prepared log into normalized 3D scatter geometry in two passes over the rows. The first
 * pass applies the row filter and reads the display-scaled X, Y and Z values, plus the raw colour
 * value when a colour channel is set. It keeps only rows where every needed value is finite and
 * tracks per-axis extents, which Resolve turns into axis ranges unless a valid manual range wins.
 * The second pass strides over the kept rows to stay near MaxPoints, clips to the resolved ranges,
 * maps each axis to [-1, 1] and the colour to 0..1, and records each point's source row. Ticks
 * come from ScatterPlotRenderer.CalculateTicks, so 2D and 3D axes share spacing.
 */
using FuelMapTuner.Converters;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

// Builds the 3D scatter's point geometry on the CPU. The three channels are pulled, axis-scaled and range-clipped the same way the 2D scatters do it: channel keys are resolved once, auto or manual ranges apply, display scale/offset is applied, and an optional colour channel is mapped to a 0..1 value.
// Returns packed position floats, per-point colour t and the source row index as plain data.
public static class ScatterPlot3DBuilder
{
    // Display cap. Sub-sampling keeps the interactive view responsive on very large logs; the dropped count is reported so the UI can surface it.
    public const int MaxPoints = 300_000;

    /// <summary>
    /// Positions holds three floats per point in X, Y, Z order, and ColorT and RowIndex hold one
    /// entry per point, so index k of RowIndex matches positions 3k..3k+2.
    /// </summary>
    public static ScatterPlot3DData Build(PreparedLog log, ScatterPlot3DDefinition definition, RowFilterSet filters)
    {
        string xKey = ChannelKey.Normalize(definition.XChannelId);
        string yKey = ChannelKey.Normalize(definition.YChannelId);
        string zKey = ChannelKey.Normalize(definition.ZChannelId);
        // An empty colour key turns off every colour check below, so rows are then kept without a
        // colour value.
        string cKey = ChannelKey.Normalize(definition.ColorChannelId);
        bool hasColor = !string.IsNullOrEmpty(cKey);

        double xs = definition.XDisplayScale, xo = definition.XDisplayOffset;
        double ys = definition.YDisplayScale, yo = definition.YDisplayOffset;
        double zs = definition.ZDisplayScale, zo = definition.ZDisplayOffset;

        // Any missing position channel or an empty log gives empty geometry, but HasColor still
        // reflects the definition.
        if (string.IsNullOrEmpty(xKey) || string.IsNullOrEmpty(yKey) || string.IsNullOrEmpty(zKey) || log.Count == 0)
        {
            return Empty(hasColor);
        }

        // Source row indices of kept rows, in log order; the second pass re-reads values through
        // these instead of storing them.
        var included = new List<int>(log.Count);
        // Extents start inverted so the first kept value sets both ends; if no row survives they
        // stay infinite and Resolve falls back to (0, 1).
        double xMin = double.PositiveInfinity;
        double xMax = double.NegativeInfinity;
        double yMin = double.PositiveInfinity;
        double yMax = double.NegativeInfinity;
        double zMin = double.PositiveInfinity;
        double zMax = double.NegativeInfinity;
        double cMin = double.PositiveInfinity;
        double cMax = double.NegativeInfinity;

        for (int sourceIndex = 0; sourceIndex < log.Count; sourceIndex++)
        {
            Dictionary<string, double?> row = log.Rows[sourceIndex];
            if (filters != null && !filters.Passes(row))
            {
                continue;
            }

            // Short-circuit reads mean a row missing any finite axis value is dropped entirely, so
            // all three extents cover the same rows.
            if (!TryGetScaled(row, xKey, xs, xo, out double x) ||
                !TryGetScaled(row, yKey, ys, yo, out double y) ||
                !TryGetScaled(row, zKey, zs, zo, out double z))
            {
                continue;
            }

            // Colour is read raw, with no display scale or offset applied.
            double c = 0;
            if (hasColor && !TryGet(row, cKey, out c))
            {
                continue;
            }

            included.Add(sourceIndex);
            if (x < xMin)
            {
                xMin = x;
            }

            if (x > xMax)
            {
                xMax = x;
            }

            if (y < yMin)
            {
                yMin = y;
            }

            if (y > yMax)
            {
                yMax = y;
            }

            if (z < zMin)
            {
                zMin = z;
            }

            if (z > zMax)
            {
                zMax = z;
            }

            if (hasColor)
            {
                if (c < cMin)
                {
                    cMin = c;
                }

                if (c > cMax)
                {
                    cMax = c;
                }
            }
        }

        // A manual range wins only when auto is off and its bounds are finite and strictly
        // ordered; otherwise the data extents are used.
        AxisRange xRange = Resolve(definition.XAutoScale, definition.XMin, definition.XMax, xMin, xMax);
        AxisRange yRange = Resolve(definition.YAutoScale, definition.YMin, definition.YMax, yMin, yMax);
        AxisRange zRange = Resolve(definition.ZAutoScale, definition.ZMin, definition.ZMax, zMin, zMax);
        // Without a colour channel this (0, 1) range is a placeholder and gets no ticks.
        AxisRange colorRange = hasColor
            ? Resolve(definition.ColorAutoScale, definition.ColorMin, definition.ColorMax, cMin, cMax)
            : new AxisRange(0, 1);

        int total = included.Count;
        // Example: 750,000 kept rows gives stride ceil(2.5) = 3, so indices 0, 3, 6… are visited
        // (250,000 points) and dropped = 750,000 − 250,000 = 500,000. Points later clipped by
        // range are not counted in dropped.
        int stride = total > MaxPoints ? (int)Math.Ceiling(total / (double)MaxPoints) : 1;
        int dropped = stride > 1 ? total - ((total + stride - 1) / stride) : 0;

        var positions = new List<float>(Math.Min(total, MaxPoints) * 3);
        var colorTs = new List<float>(Math.Min(total, MaxPoints));
        var rowIndices = new List<int>(Math.Min(total, MaxPoints));

        for (int i = 0; i < total; i += stride)
        {
            int sourceIndex = included[i];
            Dictionary<string, double?> row = log.Rows[sourceIndex];
            // These reads cannot fail because every included row already passed them in the first
            // pass.
            TryGetScaled(row, xKey, xs, xo, out double x);
            TryGetScaled(row, yKey, ys, yo, out double y);
            TryGetScaled(row, zKey, zs, zo, out double z);

            // Manual ranges can be narrower than the data, so out-of-range points are discarded
            // rather than clamped.
            if (x < xRange.Min || x > xRange.Max || y < yRange.Min || y > yRange.Max || z < zRange.Min || z > zRange.Max)
            {
                continue;
            }

            positions.Add((float)ToUnit(x, xRange));
            positions.Add((float)ToUnit(y, yRange));
            positions.Add((float)ToUnit(z, zRange));

            float t = 0f;
            // Example: colour range 10..30 and value 25 give t = 15 / 20 = 0.75; values outside a
            // narrower manual range clamp to 0 or 1, and t stays 0 with no colour or a zero span.
            if (hasColor && TryGet(row, cKey, out double cValue) && colorRange.Span > 0)
            {
                t = (float)Math.Clamp((cValue - colorRange.Min) / colorRange.Span, 0, 1);
            }

            colorTs.Add(t);
            rowIndices.Add(sourceIndex);
        }

        return new ScatterPlot3DData
        {
            Positions = positions.ToArray(),
            ColorT = colorTs.ToArray(),
            RowIndex = rowIndices.ToArray(),
            Count = rowIndices.Count,
            HasColor = hasColor,
            X = xRange,
            Y = yRange,
            Z = zRange,
            Color = colorRange,
            XTicks = ScatterPlotRenderer.CalculateTicks(xRange),
            YTicks = ScatterPlotRenderer.CalculateTicks(yRange),
            ZTicks = ScatterPlotRenderer.CalculateTicks(zRange),
            ColorTicks = hasColor ? ScatterPlotRenderer.CalculateTicks(colorRange) : Array.Empty<double>(),
            PlottedCount = rowIndices.Count,
            DroppedForCap = dropped
        };
    }

    // Map a clipped, in-range value onto [-1, 1] for one axis.
    internal static double ToUnit(double value, AxisRange range)
    {
        // Example: range 2..6 and value 5 give (3 / 4 × 2) − 1 = 0.5; a zero or negative span puts
        // every value at the centre, 0.
        return range.Span <= 0 ? 0 : ((value - range.Min) / range.Span * 2) - 1;
    }

    /// <summary>
    /// Example: all data values equal to 4 gives (4, 4), which EnsureNonEmpty widens to (3.5, 4.5).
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
        // Missing keys, null, NaN and infinities all fail; the trailing assignment sets value and
        // compares true for any finite number.
        return row.TryGetValue(key, out double? candidate) && candidate is { } resolved && double.IsFinite(resolved) && (value = resolved) == resolved;
    }

    private static bool TryGetScaled(Dictionary<string, double?> row, string key, double scale, double offset, out double value)
    {
        if (!TryGet(row, key, out value))
        {
            return false;
        }

        // Scale is applied before offset: raw 100 with scale 0.01 and offset 1 gives 2.
        value = (value * scale) + offset;
        return true;
    }

    /// <summary>
    /// The empty result has no ticks on any axis, so nothing draws gridlines for it.
    /// </summary>
    private static ScatterPlot3DData Empty(bool hasColor)
    {
        return new ScatterPlot3DData
        {
            Positions = Array.Empty<float>(),
            ColorT = Array.Empty<float>(),
            RowIndex = Array.Empty<int>(),
            Count = 0,
            HasColor = hasColor,
            X = new AxisRange(0, 1),
            Y = new AxisRange(0, 1),
            Z = new AxisRange(0, 1),
            Color = new AxisRange(0, 1),
            XTicks = Array.Empty<double>(),
            YTicks = Array.Empty<double>(),
            ZTicks = Array.Empty<double>(),
            ColorTicks = Array.Empty<double>(),
            PlottedCount = 0,
            DroppedForCap = 0
        };
    }
}
