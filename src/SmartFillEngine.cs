using System;
using System.Linq;

namespace FuelMapTuner
{
    public static class SmartFillEngine
    {
        /// <summary>
        /// Fills empty or zero-value cells in a 2D map (e.g., 17x17 VE or Ignition table) 
        /// using Gaussian distance weighting based on nearest available valid neighbors.
        /// </summary>
        /// <param name="map">The 2D map values array to fill.</param>
        /// <param name="width">Number of columns (usually 17).</param>
        /// <param name="height">Number of rows (usually 17).</param>
        /// <param name="neighborRadius">The bounding box radius to scan for neighbors (default 3).</param>
        /// <param name="distanceSigma">The controlling parameter that models how quickly differences blend with distance (default 2.0).</param>
        /// <returns>A copy of the map with every empty cell that has valid neighbors filled with their blend.</returns>
        public static double?[,] FillMissingCells(double?[,] map, int width, int height, int neighborRadius = 3, double distanceSigma = 2.0)
        {
            return FillMissingCells(map, width, height, null, neighborRadius, distanceSigma);
        }

        /// <summary>
        /// fillMask, when given, restricts which cells may be filled. map must be at least width by
        /// height, or indexing throws. A width or height of 0 returns an empty array.
        /// </summary>
        public static double?[,] FillMissingCells(double?[,] map, int width, int height, bool[,]? fillMask, int neighborRadius = 3, double distanceSigma = 2.0)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (width < 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height < 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (neighborRadius < 0) throw new ArgumentOutOfRangeException(nameof(neighborRadius));
            if (distanceSigma <= 0 || double.IsNaN(distanceSigma) || double.IsInfinity(distanceSigma)) throw new ArgumentOutOfRangeException(nameof(distanceSigma));

            // Cells are filled into a copy, so the caller's map is never modified.
            var result = new double?[width, height];

            // Copy original map to the result array first
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    result[x, y] = map[x, y];
                }
            }

            // With the default sigma 2.0 this is 8. A neighbour at distance 1 weighs exp(-1/8),
            // about 0.88. One at distance 3 weighs exp(-9/8), about 0.32.
            double twoSigmaSq = 2.0 * distanceSigma * distanceSigma;

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    if (fillMask != null && !fillMask[x, y])
                        continue;

                    // Both the tested cell and its neighbours are read from the original map,
                    // never from result. Cells filled in this pass therefore don't feed later
                    // ones, and scan order doesn't matter.
                    // Keep original values
                    if (!IsValidCell(map[x, y]))
                    {
                        double numerator = 0.0;
                        double denominator = 0.0;

                        // The search box is clipped at the table edges, so edge cells draw only
                        // from the inside.
                        int minX = Math.Max(0, x - neighborRadius);
                        int maxX = Math.Min(width - 1, x + neighborRadius);
                        int minY = Math.Max(0, y - neighborRadius);
                        int maxY = Math.Min(height - 1, y + neighborRadius);

                        for (int nx = minX; nx <= maxX; nx++)
                        {
                            int dx = nx - x;
                            for (int ny = minY; ny <= maxY; ny++)
                            {
                                var neighborVal = map[nx, ny];
                                if (!IsValidCell(neighborVal))
                                    continue;

                                int dy = ny - y;
                                double weight = Math.Exp(-(double)(dx * dx + dy * dy) / twoSigmaSq);
                                numerator += weight * neighborVal!.Value;
                                denominator += weight;
                            }
                        }

                        // If no valid neighbour lies within the radius, the cell keeps its
                        // original value (null or 0).
                        if (denominator > 1e-12)
                        {
                            result[x, y] = numerator / denominator;
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Zero counts as empty, so a genuine reading of 0 is overwritten and never used as a
        /// neighbour.
        /// </summary>
        private static bool IsValidCell(double? value)
        {
            return value.HasValue && value.Value != 0.0;
        }

        // ------------------------------------------------ CONFIDENCE-AWARE

        /// <summary>Result of a confidence-aware fill.</summary>
        public sealed record ConfidenceFillResult(
            double?[,] Output,
            int Filled,        // empty cells the ECU's neighbours suggest
            int Blended,       // touched, but thin support: the estimate joins in
            int Trusted,       // at or above our trust line: the ECU's own number stays untouched
            int LeftEmpty);    // nothing valid within the search radius: still genuinely empty

        /// <summary>
        /// Confidence-aware fill + smooth, for a 17x17 table (VE or Ignition).
        ///
        /// Cells whose confidence is below <paramref name="trust"/> are re-estimated from faint + real neighbours,
        /// blended toward the cell's own value by confidence/trust. Cells at or above the line are left exactly as the ECU has them.
        /// NOTE the deliberate split: a real-but-faint cell IS re-estimated even though "it has a value" — that is
        /// the whole point ("don't stop, fill the table and average the neighbours and the real logs to smooth it").
        ///
        /// <paramref name="followTrend"/>: true = plane fit (a cliff stays a cliff); false = blend (a cliff gets rounded).
        /// </summary>
        public static ConfidenceFillResult FillWithConfidence(
            double?[,] values, double[,]? confidence, bool[,]? fillMask,
            double sigma, double trust, double fade, double noChange, bool followTrend)
        {
            // The table size comes from the array itself, and the confidence and mask arrays are
            // indexed with the same bounds.
            int width = values.GetLength(0);
            int height = values.GetLength(1);
            // A sigma of 0.05 or below, or a non-finite one, falls back to 2.0. This keeps the
            // Gaussian denominator away from zero.
            sigma = sigma > 0.05 && double.IsFinite(sigma) ? sigma : 2.0;
            trust = Math.Clamp(double.IsFinite(trust) ? trust : 0.5, 0.0, 1.0);
            // fade must be positive and finite. Otherwise it is 0, which switches the no-change
            // term off.
            fade = double.IsFinite(fade) && fade > 0 ? fade : 0.0;

            // A non-finite cell is treated exactly like an empty one (never treated as a real reading).
            var c = new double[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    if (values[x, y] is double v && double.IsFinite(v))
                        c[x, y] = confidence == null ? (v != 0 ? 1.0 : 0.0)   // null map = legacy "empty is 0 / empty is blank"
                                                     : Math.Clamp(confidence[x, y], 0.0, 1.0);

            // Scans 3 sigma each way, at least 1 cell. For example, sigma 2 gives radius 6, and
            // sigma 0.3 gives ceil(0.9) = 1.
            int radius = Math.Max(1, (int)Math.Ceiling(3.0 * sigma));
            double twoSigmaSq = 2.0 * sigma * sigma;

            // The Gaussian-weighted estimate for one cell, from the map as it stood BEFORE this pass: a touched
            // cell's new value can't leak into the cells being filled at the same time, so the result doesn't
            // depend on which side of the table you scan from.
            double? Estimate(int x, int y)
            {
                // weighted sums over the neighbours with confidence above 0
                double W1 = 0, W2 = 0, W3x = 0, W3y = 0, W4x = 0, W4y = 0, W5xy = 0, W6x = 0, W7y = 0, wmax = 0;
                int x0 = Math.Max(0, x - radius), x1 = Math.Min(width - 1, x + radius);
                int y0 = Math.Max(0, y - radius), y1 = Math.Min(height - 1, y + radius);
                for (int xi = x0; xi <= x1; xi++)
                    for (int yi = y0; yi <= y1; yi++)
                    {
                        // The cell never supports its own estimate. A faint cell's own value comes
                        // back in only through the conf/trust blend.
                        if (xi == x && yi == y) continue;
                        if (c[xi, yi] <= 0) continue;
                        double dx = xi - x, dy = yi - y;
                        // The distance weight is scaled by confidence, so a half-confident
                        // neighbour counts half as much.
                        double w = Math.Exp(-(dx * dx + dy * dy) / twoSigmaSq) * c[xi, yi];
                        double val = values[xi, yi]!.Value;
                        W1 += w; W2 += w * val;
                        W3x += w * dx; W3y += w * dy;
                        W4x += w * dx * dx; W4y += w * dy * dy;
                        W5xy += w * dx * dy;
                        W6x += w * dx * val; W7y += w * dy * val;
                        if (w > wmax) wmax = w;
                    }
                // The estimate is null when no neighbour with confidence above 0 lies in range.
                if (W1 < 1e-9) return null;   // nothing valid and halfway confident in range: left empty

                // The no-change term adds fade weight at the noChange value.
                double c0 = W1 + fade;
                double weightedValueSum = W2 + fade * noChange;
                double v0 = weightedValueSum / c0;
                if (!followTrend) return v0;

                // Plane by least squares about the target cell, from the weighted sums, with ridge damping.
                double ridge = 0.25 * W1;                     // ridge damping on the slope terms
                // This is the determinant of the 3x3 weighted normal equations for value plus x
                // and y slopes, solved by Cramer's rule. ridge damps only the slope terms.
                double det = c0 * ((W4x + ridge) * (W4y + ridge) - W5xy * W5xy) - W3x * (W3x * (W4y + ridge) - W5xy * W3y) + W3y * (W3x * W5xy - (W4x + ridge) * W3y);
                if (Math.Abs(det) < 1e-12) return v0;        // singular system: blend only
                // v1 is the plane's value at the target cell (offset 0, 0), i.e. the intercept.
                double v1 = (weightedValueSum * ((W4x + ridge) * (W4y + ridge) - W5xy * W5xy) - W3x * (W6x * (W4y + ridge) - W5xy * W7y) + W3y * (W6x * W5xy - (W4x + ridge) * W7y)) / det;
                if (!double.IsFinite(v1)) return v0;

                // CLAMP: the refit value may over/undershoot the actual data, but it must never descend
                // or ascend values too much compared to the actual raw datasets. Clamp between min(actuals)-eps and max(actuals)+eps.
                double minAct = double.MaxValue, maxAct = double.MinValue;
                for (int xi = x0; xi <= x1; xi++)
                    for (int yi = y0; yi <= y1; yi++)
                    {
                        if (xi == x && yi == y) continue;
                        if (c[xi, yi] <= 0) continue;
                        double dx = xi - x, dy = yi - y;
                        // Neighbours below 5% of the strongest weight don't widen the clamp range,
                        // so one distant outlier can't loosen it.
                        if (Math.Exp(-(dx * dx + dy * dy) / twoSigmaSq) * c[xi, yi] < 0.05 * wmax) continue;   // support cutoff
                        double val = values[xi, yi]!.Value;
                        minAct = Math.Min(minAct, val);
                        maxAct = Math.Max(maxAct, val);
                    }
                if (fade > 0)
                {
                    // The no-change reference counts as an actual value too.
                    minAct = Math.Min(minAct, noChange);
                    maxAct = Math.Max(maxAct, noChange);
                }
                // The range is widened by a quarter of its span each way. For example, actuals of
                // 80 to 100 clamp v1 into 75 to 105.
                double epsilon = 0.25 * (maxAct - minAct);
                return Math.Clamp(v1, minAct - epsilon, maxAct + epsilon);
            }

            var output = new double?[width, height];
            int filled = 0, blended = 0, trusted = 0, left = 0;
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                {
                    double conf = c[x, y];
                    // A cell is trusted only if it has a reading. With trust 0, empty cells still
                    // get filled instead of counting as trusted.
                    if (conf > 0 && conf >= trust) { trusted++; continue; }              // the ECU's own number: never touched
                    // Trusted cells are counted before the mask is checked, so the trusted count
                    // includes cells outside the mask.
                    if (fillMask != null && !fillMask[x, y]) continue;                   // outside the alter space: never touched
                    double? est = Estimate(x, y);
                    if (conf <= 0)                                                        // empty (or non-finite)
                    {
                        if (est.HasValue) { output[x, y] = est; filled++; } else left++; // no valid neighbours in range: still empty
                        continue;
                    }
                    // A faint real cell with no support is skipped without being counted in any
                    // total.
                    if (est == null) continue;                                           // faint real, no neighbours: keep self
                    // How much of the ECU's own reading we keep: conf/trust, so a fainter cell leans more on
                    // its neighbours' estimate.
                    double w = trust > 0 ? conf / trust : 1.0;
                    output[x, y] = w * values[x, y]!.Value + (1.0 - w) * est.Value;
                    blended++;
                }
            return new ConfidenceFillResult(output, filled, blended, trusted, left);
        }
    }
}
