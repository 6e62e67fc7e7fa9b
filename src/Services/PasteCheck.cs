using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FuelMapTuner.Services
{
    /// <summary>
    /// Decides what a paste into a result table is allowed to become.
    ///
    /// The whole of this class is a pure function of its arguments — nothing is written.
    /// </summary>
    public static class PasteCheck
    {
        public sealed class Result
        {
            public Outcome Outcome { get; init; }
            /// <summary>
            /// The values to place — transposed, flipped and de-labelled as the checks decided.
            /// </summary>
            public required double[,] Values { get; init; }
            /// <summary>Where <see cref="Values"/> begins in the grid.</summary>
            public int Row { get; init; }
            public int Col { get; init; }
            public List<string> Findings { get; } = new();
            /// <summary>
            /// The table exactly as it arrived — no transposition, no flip, no de-labelling.
            /// </summary>
            public required double[,] AsCopied { get; init; }
            /// <summary>Where <see cref="AsCopied"/> begins in the grid.</summary>
            public int AsCopiedRow { get; init; }
            public int AsCopiedCol { get; init; }
            /// <summary>
            /// Whether the pasted table carried axis labels along the top and/or left.
            /// </summary>
            public bool HadAxisLabels { get; init; }
            /// <summary>Whether the values fill the map exactly — the paste REPLACES, and says so. False for a partial tune.</summary>
            public bool FillsMap { get; init; }
        }

        public enum Outcome
        {
            /// <summary>Fits the grid's own shape — write as pasted.</summary>
            Fits,
            /// <summary>
            /// Needed a repair and was given one: transposed or reorientated.
            /// <see cref="Result.Findings"/> says which.
            /// </summary>
            Fixed,
            /// <summary>Doesn't fit — refuse, and write nothing.</summary>
            Mismatch,
        }

        /// <summary>
        /// Analyse a pasted 2D table against the grid it was pasted into.
        ///
        /// <paramref name="yByRow"/> / <paramref name="xByCol"/> are the grid's breakpoints **in the
        /// grid's own row/column order**; the caller does not reorder them. Nothing here assumes
        /// which way round either axis is.
        ///
        /// <paramref name="existing"/> is what the grid holds now, used to tell a flipped or
        /// transposed table from one that fits as pasted; null cells are not compared.
        /// </summary>
        public static Result Analyze(
            double[,] table,
            IReadOnlyList<double> xByCol,
            IReadOnlyList<double> yByRow,
            double?[,] existing,
            (int row, int col)? selection,
            string gridLabel = "this grid")
        {
            // The grid's size comes from its breakpoints; the table's own shape (tr × tc) is
            // judged against it.
            int rows = yByRow.Count, cols = xByCol.Count;
            int tr = table.GetLength(0), tc = table.GetLength(1);

            // Direction is measured on the grid, and then asked of the table — never the other way round.
            var yAsc = yByRow.OrderBy(v => v).ToList();
            var xAsc = xByCol.OrderBy(v => v).ToList();
            // A single breakpoint has no direction, so it counts as ascending.
            bool yDescOnGrid = rows > 1 && yByRow[0] > yByRow[rows - 1];
            bool xDescOnGrid = cols > 1 && xByCol[0] > xByCol[cols - 1];

            var notes = new List<string>();

            // ---------- Separate axis labels from cells: strip them BEFORE judging the shape.
            double[]? rowLabels = null, colLabels = null;

            double[,] values = table;
            // A NaN in the top-left cell stands for a blank corner: the mark of a table copied
            // with both label strips.
            bool labelled = tr > 0 && tc > 0 && double.IsNaN(table[0, 0]);
            // Taken up front, whether labels are stripped or not; an empty array when the table
            // has one column, which Direction treats as 0 and so rejects.
            double[] labelledColLabels = Enumerable.Range(1, Math.Max(0, tc - 1))
                                                   .Select(c => table[0, c]).ToArray();
            double[] labelledRowLabels = Enumerable.Range(1, Math.Max(0, tr - 1))
                                                   .Select(r => table[r, 0]).ToArray();
            // No blank corner needed when the dimensions say so outright: one more row and one
            // more column than the grid, in either orientation.
            bool sizeFitsBothLabelStrips = tr == rows + 1 && tc == cols + 1 || tr == cols + 1 && tc == rows + 1;
            // Both labelled strips must run in one direction before they are stripped.
            if ((labelled || sizeFitsBothLabelStrips)
                && tr >= 3 && tc >= 3
                && Direction(labelledColLabels) != 0 && Direction(labelledRowLabels) != 0)
            {
                colLabels = labelledColLabels;
                rowLabels = labelledRowLabels;
                values = Sub(table, 1, 1);
            }
            else
            {
                var topRow = Enumerable.Range(0, tc).Select(c => table[0, c]).ToArray(); // the top row
                var leftColumn = Enumerable.Range(0, tr).Select(r => table[r, 0]).ToArray(); // the left column
                if (tr >= 3)
                {
                    // A single strip along the top is accepted only if the shape leaves exactly
                    // the grid's cells (either way round) and the strip equals the matching axis
                    // in either direction.
                    if (tr == rows + 1 && tc == cols && Matches(topRow, xAsc)
                     || tr == cols + 1 && tc == rows && Matches(topRow, yAsc))
                    {
                        colLabels = topRow;
                        values = Sub(table, 1, 0);
                    }
                }
                // Only one single strip is taken: a left column is tried only when no top row was
                // found.
                if (colLabels == null && tc >= 3)
                {
                    if (tc == cols + 1 && tr == rows && Matches(leftColumn, yAsc)
                     || tc == rows + 1 && tr == cols && Matches(leftColumn, xAsc))
                    {
                        rowLabels = leftColumn;
                        values = Sub(table, 0, 1);
                    }
                }
            }
            bool hadLabels = colLabels != null || rowLabels != null;

            // A blank corner with no usable labels is refused. Keeping the NaN row and column as
            // values would write NaN into the map.
            if (labelled && !hadLabels)
                return Fail(table, selection, "The table's top-left cell is blank, but the rest "
                    + "doesn't look like axis labels around a table. Copy just the numbers, or "
                    + "the whole table with its labels.");

            // This is the shape after labels are removed; every later size check uses it, not tr ×
            // tc.
            int vr = values.GetLength(0), vc = values.GetLength(1);

            // Labels that match the grid's own axes as they stand, or swapped.
            bool colsAreXAsc = colLabels != null && Matches(colLabels, xAsc)
                            || rowLabels != null && Matches(rowLabels, yAsc);
            // On a square grid with equal X and Y breakpoints both flags can be true; the branch
            // below then keeps the table as it is.
            bool colsAreYAsc = colLabels != null && Matches(colLabels, yAsc)
                            || rowLabels != null && Matches(rowLabels, xAsc);

            // X and Y travel together. Labels decide the swap when they can; otherwise the
            // dimensions do.
            bool transposed;
            // Labels win over shape. Only with no labels that decide does a cols×rows shape count
            // as a swap, and only when it is not also rows×cols, so a square table is never turned
            // on shape alone.
            if (colsAreYAsc && !colsAreXAsc)
                transposed = true;
            else if (colsAreXAsc)
                transposed = false;
            else
                transposed = vr == cols && vc == rows && (vr != rows || vc != cols);

            // The labels and sizes are swapped with the values, so the direction checks below
            // compare the right strip against the right axis.
            if (transposed)
            {
                values = Transpose(values);
                (colLabels, rowLabels) = (rowLabels, colLabels);
                (vr, vc) = (vc, vr);
                notes.Add(hadLabels
                    ? "The table's axis labels show X and Y swapped (it is turned compared with this map), so FTT turns it back."
                    : $"The table is {tr} rows × {tc} columns but this map is {rows} rows × {cols} columns: X and Y look swapped, so FTT turns it.");
            }

            // ---------- Put each labelled axis into the grid's own order.
            bool colsKnown = false, rowsKnown = false;
            // The length check skips labels that don't fit the values; colsKnown then stays false
            // and the correlation step may decide that axis.
            if (colLabels != null && colLabels.Length == vc)
            {
                colsKnown = true;
                int colDirection = Direction(colLabels);
                // The values are flipped only when their direction differs from the grid's:
                // ascending labels on a descending grid, or the other way round.
                if (colDirection != 0 && (colDirection < 0) != xDescOnGrid)
                {
                    values = FlipCols(values);
                    colLabels = colLabels.Reverse().ToArray();
                    notes.Add(xDescOnGrid
                        ? "The table's columns run lowest to highest; this map shows the highest at the left, so FTT reverses them."
                        : "The table's columns run highest to lowest; this map's run lowest to highest, so FTT reverses them.");
                }
            }
            if (rowLabels != null && rowLabels.Length == vr)
            {
                rowsKnown = true;
                int rowDirection = Direction(rowLabels);
                if (rowDirection != 0 && (rowDirection < 0) != yDescOnGrid)
                {
                    values = FlipRows(values);
                    rowLabels = rowLabels.Reverse().ToArray();
                    notes.Add(yDescOnGrid
                        ? "The table's rows run lowest first; this map shows the highest at the top, so FTT flips them."
                        : "The table's rows run highest first; this map shows the lowest at the top, so FTT flips them.");
                }
            }

            // ---------- Labels that are not this grid's breakpoints refuse the paste.
            bool mislabeled = false;
            // The labels are sorted before comparing, so only the set of breakpoints is checked
            // here, and a partial table's labels may be any unbroken run of them; the order was
            // already repaired above.
            if (colLabels != null && !SameRun(colLabels.OrderBy(v => v).ToArray(), xAsc))
            {
                mislabeled = true;
                notes.Add($"The table's column labels ({Range(colLabels)}, {colLabels.Length}) are not {gridLabel}'s X breakpoints ({Range(xAsc)}, {cols}).");
            }
            if (rowLabels != null)
            {
                var sortedRowLabels = rowLabels.OrderBy(v => v).ToArray();
                if (!SameRun(sortedRowLabels, yAsc))
                {
                    mislabeled = true;
                    notes.Add($"The table's row labels ({Range(sortedRowLabels)}, {rowLabels.Length}) are not {gridLabel}'s Y breakpoints ({Range(yAsc)}, {rows}).");
                }
            }

            // A paste fills the grid only when its shape is exactly rows × cols after any
            // transpose; otherwise it is placed from the selection.
            bool fillsGrid = vr == rows && vc == cols;

            int dstRow = 0, dstCol = 0;
            if (!fillsGrid && selection is not null)
                (dstRow, dstCol) = selection.Value;

            int copiedRow = 0, copiedCol = 0;
            // The as-copied position follows the raw table's shape, so a labelled table that fills
            // the grid after stripping is still placed at the selection when kept as copied.
            if (selection is not null && (tr != rows || tc != cols))
                (copiedRow, copiedCol) = selection.Value;

            // ---------- A partial table: placed from the selected cell, if it fits there.
            if (!fillsGrid)
            {
                // With no selection a partial table always fails to fit, so it is refused instead
                // of being placed at 0,0.
                bool fitsAtSelection = selection is not null && dstRow + vr <= rows && dstCol + vc <= cols;
                // An unlabelled, unturned partial table needs no repair, so it comes back as Fits
                // with no findings.
                if (fitsAtSelection && !hadLabels && !transposed)
                    return new Result
                    {
                        Outcome = Outcome.Fits,
                        Values = values,
                        Row = dstRow, Col = dstCol,
                        AsCopied = table,
                        AsCopiedRow = copiedRow, AsCopiedCol = copiedCol,
                    };
                // A repaired partial table is Fixed unless its labels failed to match, and a label
                // mismatch always wins.
                if (fitsAtSelection)
                    return new Result
                    {
                        Outcome = mislabeled ? Outcome.Mismatch : Outcome.Fixed,
                        Values = values,
                        Row = dstRow, Col = dstCol,
                        AsCopied = table,
                        AsCopiedRow = copiedRow, AsCopiedCol = copiedCol,
                        HadAxisLabels = hadLabels,
                    }.With(notes);

                string from = selection is not null ? "the selected cell" : "the top-left cell";
                // The "leave out" sentence is added only when the table runs past the grid's edge
                // from the start cell. Without a selection the start is 0,0.
                notes.Add($"The table is {vr} rows × {vc} columns; {gridLabel} is {rows} rows × {cols} columns."
                    + (vr > rows - dstRow || vc > cols - dstCol
                        ? " Pasting from " + from + " would leave out what doesn't fit."
                        : ""));
                return new Result
                {
                    Outcome = Outcome.Mismatch,
                    Values = values,
                    Row = dstRow, Col = dstCol,
                    AsCopied = table,
                    AsCopiedRow = copiedRow, AsCopiedCol = copiedCol,
                    HadAxisLabels = hadLabels,
                }.With(notes);
            }

            // ---------- A full table with an axis no label settled: compare each orientation
            //            with what the grid holds now, and only repair on a clear win.
            if (existing != null && existing.GetLength(0) == rows && existing.GetLength(1) == cols
                && (!rowsKnown || !colsKnown))
            {
                // The as-pasted candidate goes first with an empty How, so scored[0] is the
                // baseline and an empty How means "no change".
                var candidates = new List<(double[,] Values, string How)> { (values, "") };
                if (!rowsKnown)
                    candidates.Add((FlipRows(values), "rows upside down (top and bottom swapped)"));
                if (!colsKnown)
                    candidates.Add((FlipCols(values), "columns reversed (left and right swapped)"));
                if (!rowsKnown && !colsKnown)
                    candidates.Add((FlipRows(FlipCols(values)), "rows and columns both reversed"));
                // A swap of X and Y is tried only on a square grid, where shape alone cannot show
                // it, and only when labels or an earlier transpose have not settled it.
                if (!hadLabels && !transposed && rows == cols)
                    candidates.Add((Transpose(values), "X and Y swapped"));

                var scored = candidates
                    .Select(o => (o.Values, o.How, Fit: Correlation(o.Values, existing)))
                    .ToList();
                var asPasted = scored[0];
                // A null fit (too few pairs or flat values) sorts last, so it can never be picked.
                var best = scored.OrderByDescending(o => o.Fit ?? double.MinValue).First();
                // A repair needs a strong fit (r ≥ 0.8) that beats as-pasted by at least 0.4, with
                // a null as-pasted fit counted as 0. For example, 0.9 against 0.45 repairs, but
                // 0.9 against 0.6 does not.
                if (best.How.Length > 0
                    && best.Fit is double fit
                    && fit >= 0.8
                    && (asPasted.Fit ?? 0) <= fit - 0.4)
                {
                    values = best.Values;
                    notes.Add("Compared with the values in this map now, the table looks " + best.How
                        + ", so FTT fixes that. If the map held something unrelated, paste as copied instead.");
                }
            }

            // Any note at all, whether from a transpose, a flip or a correlation repair, makes the
            // outcome Fixed.
            var outcome = mislabeled ? Outcome.Mismatch
                        : notes.Count > 0 ? Outcome.Fixed
                        : Outcome.Fits;
            return new Result
            {
                Outcome = outcome,
                Values = values,
                Row = 0, Col = 0,
                AsCopied = table,
                AsCopiedRow = copiedRow, AsCopiedCol = copiedCol,
                HadAxisLabels = hadLabels,
                FillsMap = true,
            }.With(notes);
        }

        /// <summary>
        /// Findings has only a getter, so notes are added after the object initializer has run.
        /// </summary>
        private static Result With(this Result result, List<string> findings)
        {
            result.Findings.AddRange(findings);
            return result;
        }

        /// <summary>
        /// The raw table is returned with its labels, and the given reason becomes the only
        /// finding.
        /// </summary>
        private static Result Fail(double[,] table, (int row, int col)? selection, string why)
            => new Result
            {
                Outcome = Outcome.Mismatch,
                Values = table,
                Row = selection?.row ?? 0,
                Col = selection?.col ?? 0,
                AsCopied = table,
                AsCopiedRow = selection?.row ?? 0,
                AsCopiedCol = selection?.col ?? 0,
                Findings = { why },
            };

        /// <summary>1 when strictly ascending, -1 when strictly descending, else 0.</summary>
        public static int Direction(IReadOnlyList<double> values)
        {
            // Any NaN, such as a blank label, makes the direction 0, so a strip with a blank is
            // never taken as an axis.
            if (values.Count < 2 || values.Any(double.IsNaN)) return 0;
            bool ascending = true, descending = true;
            for (int i = 1; i < values.Count; i++)
            {
                // Strict order: any two equal neighbours make a strip neither ascending nor
                // descending.
                if (values[i] <= values[i - 1]) ascending = false;
                if (values[i] >= values[i - 1]) descending = false;
            }
            if (ascending) return 1;
            return descending ? -1 : 0;
        }

        private static bool Close(double a, double b)
            => Math.Abs(a - b) <= Math.Max(1e-6, 0.005 * Math.Max(Math.Abs(a), Math.Abs(b)));

        private static bool Same(IReadOnlyList<double> a, IReadOnlyList<double> b)
            => a.Count == b.Count && a.Zip(b).All(p => Close(p.First, p.Second));

        /// <summary>Whether the sorted labels equal some unbroken run of the ascending axis.</summary>
        private static bool SameRun(IReadOnlyList<double> sorted, IReadOnlyList<double> ascending)
            => Enumerable.Range(0, Math.Max(0, ascending.Count - sorted.Count + 1))
                         .Any(i => Same(sorted, ascending.Skip(i).Take(sorted.Count).ToList()));

        /// <summary>
        /// Accepts labels in either direction against the ascending list, since the flip step
        /// handles order later.
        /// </summary>
        private static bool Matches(IReadOnlyList<double> labels, IReadOnlyList<double> ascending)
            => Same(labels, ascending) || Same(labels.Reverse().ToList(), ascending);

        private static string Range(IReadOnlyList<double> values)
            => values.Count == 0 ? "none" : Fmt(values.Min()) + " to " + Fmt(values.Max());

        private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        private static double[,] Sub(double[,] source, int rowOffset, int colOffset)
        {
            int rowCount = source.GetLength(0) - rowOffset;
            int colCount = source.GetLength(1) - colOffset;
            var result = new double[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
                for (int c = 0; c < colCount; c++)
                    result[r, c] = source[r + rowOffset, c + colOffset];
            return result;
        }

        public static double[,] Transpose(double[,] source)
        {
            int rowCount = source.GetLength(0), colCount = source.GetLength(1);
            var result = new double[colCount, rowCount];
            for (int r = 0; r < rowCount; r++)
                for (int c = 0; c < colCount; c++)
                    result[c, r] = source[r, c];
            return result;
        }

        public static double[,] FlipRows(double[,] source)
        {
            int rowCount = source.GetLength(0), colCount = source.GetLength(1);
            var result = new double[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
                for (int c = 0; c < colCount; c++)
                    result[r, c] = source[rowCount - 1 - r, c];
            return result;
        }

        public static double[,] FlipCols(double[,] source)
        {
            int rowCount = source.GetLength(0), colCount = source.GetLength(1);
            var result = new double[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
                for (int c = 0; c < colCount; c++)
                    result[r, c] = source[r, colCount - 1 - c];
            return result;
        }

        /// <summary>
        /// Pearson correlation of the pasted values with the grid's current ones, over the cells
        /// both hold; null when fewer than four pairs, or either side is flat.
        /// </summary>
        private static double? Correlation(double[,] pasted, double?[,] existing)
        {
            var pairs = new List<(double Pasted, double Existing)>();
            for (int r = 0; r < pasted.GetLength(0); r++)
            {
                for (int c = 0; c < pasted.GetLength(1); c++)
                {
                    // Empty or non-finite grid cells and NaN pasted cells are skipped, so blanks
                    // on either side do not count as data.
                    if (existing[r, c] is double current
                        && !double.IsNaN(pasted[r, c]) && double.IsFinite(current))
                        pairs.Add((pasted[r, c], current));
                }
            }
            if (pairs.Count < 4) return null;

            double meanPasted = pairs.Average(p => p.Pasted);
            double meanExisting = pairs.Average(p => p.Existing);
            double covariance = 0, varPasted = 0, varExisting = 0;
            foreach (var (p, e) in pairs)
            {
                covariance += (p - meanPasted) * (e - meanExisting);
                varPasted += (p - meanPasted) * (p - meanPasted);
                varExisting += (e - meanExisting) * (e - meanExisting);
            }
            // A near-zero variance means one side is flat, and dividing by it would give a
            // meaningless or infinite correlation.
            if (varPasted < 1e-12 || varExisting < 1e-12) return null;
            return covariance / Math.Sqrt(varPasted * varExisting);
        }
    }
}
