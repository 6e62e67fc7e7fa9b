using System;
using System.Collections.Generic;

namespace FuelMapTuner.Services;

// Re-bin a grid of per-cell values onto new breakpoint sets. Used when the target map moves to different axis breakpoints
// (per-importer bundled defaults, or your own working base map) so crowd overlays and channel defaults show the contributing
// logs' values for the GRID CELL instead of going blank — the curated target is still the authoritative editable surface.
// BILINEAR with holes: each new cell interpolates between the four surrounding old cells, weighting only the contributing
// corners (normalised by the contributing weight, so a cell next to a hole still gets a value from what's there). Only
// contributing corners are used as values; a new point outside the old axis range clamps to the edge cell. Y directions match
// XAxis axisPoints (index 0 = first lower breakpoint; reverse y = descending axis, highest breakpoint stored at index 0).

public static class GridResample
{
    public static double?[,] Resample(double?[,] old, IReadOnlyList<double> oldX, IReadOnlyList<double> oldY, bool oldReverseY,
                                      IReadOnlyList<double> newX, IReadOnlyList<double> newY, bool newReverseY, bool strict = false)
    {
        // Rows of old are y and columns are x; only x may exceed old's bounds, and Cell returns
        // null there rather than throwing.
        int oldH = old.GetLength(0), oldW = old.GetLength(1);
        double? Cell(int xi, int yi)
        {
            // Stored row o is flipped for a descending old axis so that yi always counts from the
            // lowest breakpoint, matching how Bracket indexes oldY.
            int o = oldReverseY ? oldH - 1 - yi : yi;
            return (o < 0 || o >= oldH || xi < 0 || xi >= oldW) ? null : old[o, xi];
        }
        int ny = newY.Count, nx = newX.Count;
        var result = new double?[ny, nx];
        // An empty old grid or axis leaves every new cell null instead of indexing into nothing.
        if (oldH == 0 || oldW == 0 || oldX.Count == 0 || oldY.Count == 0)
            return result;
        for (int yi = 0; yi < ny; yi++)
        {
            // Output row yi is flipped back for a descending new axis, so result row 0 holds the
            // highest newY breakpoint in that case.
            var (y0, y1, ty) = Bracket(oldY, newY[newReverseY ? ny - 1 - yi : yi]);
            for (int xi = 0; xi < nx; xi++)
            {
                var (x0, x1, tx) = Bracket(oldX, newX[xi]);
                result[yi, xi] = Bilerp(Cell(x0, y0), Cell(x1, y0), Cell(x0, y1), Cell(x1, y1), tx, ty, strict);
            }
        }
        return result;
    }

    // Lower bracket index, upper bracket index, and blend fraction for v within a breakpoint list (extrapolation clamps to the
    // nearest edge, so v beyond the range gets the edge cell's value).
    private static (int lo, int hi, double t) Bracket(IReadOnlyList<double> breaks, double v)
    {
        int n = breaks.Count;
        // A single breakpoint means every v maps to that one cell with no blend.
        if (n == 1) return (0, 0, 0);
        if (v <= breaks[0]) return (0, 0, 0);
        if (v >= breaks[n - 1]) return (n - 1, n - 1, 0);
        // Assumes ascending breakpoints; the first matching interval wins, so v equal to an inner
        // breakpoint takes t = 1 on the lower interval.
        for (int i = 0; i < n - 1; i++)
            if (v >= breaks[i] && v <= breaks[i + 1])
            {
                double span = breaks[i + 1] - breaks[i];
                // Duplicate breakpoints give a zero span, and t = 0 avoids dividing by zero.
                // Example: breaks 1000 and 2000 with v = 1250 give t = 0.25.
                return (i, i + 1, span > 0 ? (v - breaks[i]) / span : 0);
            }
        return (n - 1, n - 1, 0);
    }

    private static double? Bilerp(double? v00, double? v10, double? v01, double? v11, double tx, double ty, bool strict)
    {
        // The four weights sum to 1. Example: tx = 0.25 and ty = 0.5 give w00 = 0.375, w10 =
        // 0.125, w01 = 0.375 and w11 = 0.125.
        double w00 = (1 - tx) * (1 - ty), w10 = tx * (1 - ty), w01 = (1 - tx) * ty, w11 = tx * ty;
        // Strict mode (lambda): if any corner that carries weight is a hole the cell has no multi-log evidence — return null.
        // (Plain bilerp would normalise by the contributing weight and synthesise a value from one log, pretending the base
        // carried the grid from there.)
        if (strict && ((w00 > 0 && v00 is null) || (w10 > 0 && v10 is null) || (w01 > 0 && v01 is null) || (w11 > 0 && v11 is null)))
            return null;
        double sumW = 0, acc = 0;
        void Add(double w, double? v)
        {
            if (v is double value && w > 0) { sumW += w; acc += w * value; }
        }
        Add(w00, v00); Add(w10, v10); Add(w01, v01); Add(w11, v11);
        // With every weighted corner a hole, any non-null corner (even one with zero weight) is
        // used before giving up with null.
        return sumW > 0 ? acc / sumW : (v00 ?? v10 ?? v01 ?? v11);
    }
}
