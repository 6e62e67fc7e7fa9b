using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// Layout-aware parser for pasted grid data. Auto-detects the separator (TAB / comma /
    /// semicolon / whitespace) from the clipboard TEXT itself, because the clipboard's
    /// declared format cannot be trusted.
    /// Detection uses a consistency score.
    /// </summary>
    public static class GridPaste
    {
        public sealed class ParseResult
        {
            /// <summary>
            /// Row 0, column 0 holds NaN only when that corner cell was blank or non-numeric; every
            /// other cell is a parsed number, because any other failure throws.
            /// </summary>
            public required double[,] Values { get; init; }   // [rows, cols], NaN for a non-numeric top-left corner cell
            public required int Rows { get; init; }
            public required int Cols { get; init; }
            public required string DetectedDelimiter { get; init; }
            /// <summary>True when the very first row/column cell is blank or non-numeric
            /// (the Excel/TunerStudio axis-corner case).</summary>
            public bool CornerBlank => Rows > 0 && Cols > 0 && double.IsNaN(Values[0, 0]);
        }

        /// <summary>
        /// Line endings are normalised to "\n" before splitting, so splitting on "\n" alone also
        /// covers "\r\n" and lone "\r" input.
        /// </summary>
        private static readonly string[] LineSplit = new[] { "\n" };

        public static ParseResult Parse(string? text)
        {
            // Null, empty and whitespace-only input all throw the same FormatException, so callers
            // only need to handle one exception type.
            if (string.IsNullOrWhiteSpace(text))
                throw new FormatException("Clipboard is empty.");

            // Trailing empty/whitespace lines created by trailing "\n" in the clipboard are dropped.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            // Blank lines anywhere are removed, not just trailing ones, so a blank line between
            // rows never counts as a row.
            var lines = text.Split(LineSplit, StringSplitOptions.None)
                            .Select(l => l.TrimEnd())                  // preserve leading spaces (ragged rows),
                            .Where(l => !string.IsNullOrWhiteSpace(l)) // strip only trailing whitespace
                            .ToList();

            // Drop leading non-numeric junk (headers / column-name rows).
            while (lines.Count > 0 && !Regex.IsMatch(lines[0], @"\d"))
                lines.RemoveAt(0);
            // This throws when no line contains a digit at all, because the header-skipping loop
            // above consumed every line.
            if (lines.Count == 0)
                throw new FormatException("Clipboard contains no data rows.");

            // Each candidate must return only cells, without empty strings caused by a trailing
            // separator, or the column counts would differ between candidates.
            var candidates = new List<(string Name, Func<string, string[]> Split)>
            {
                ("TAB",        line => SplitTrimmed(line, '\t')),
                ("COMMA",      line => SplitTrimmed(line, ',')),
                ("SEMICOLON",  line => SplitTrimmed(line, ';')),
                ("WHITESPACE", line => Regex.Split(line.Trim(), @"\s+").Where(s => s.Length > 0).ToArray()),
            };

            // Score each candidate: column-count consistency dominates, then how many cells
            // parse as numbers, then a small bonus for splitting into more than one column.
            int sampleLines = Math.Min(lines.Count, 20);
            var scored = candidates.Select(c =>
            {
                // Only the first 20 lines are sampled, so a differing row further down is not seen
                // here and is caught by the rectangular check.
                var colCounts = Enumerable.Range(0, sampleLines)
                    .Select(i => c.Split(lines[i]).Length).ToList();
                // On a tie in frequency, the larger column count becomes the mode. For example,
                // counts {3,3,4,4} give a mode of 4.
                int mode = colCounts.GroupBy(n => n).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
                double consistency = 0;
                int numCells = 0, numParsed = 0, nRows = 0;
                bool multiCol = false;
                for (int i = 0; i < sampleLines; i++)
                {
                    var cells = c.Split(lines[i]);
                    if (cells.Length == 0) continue;
                    multiCol = true;
                    nRows++;
                    // The first row may be one cell short and still count as consistent, which
                    // allows for a header row missing its blank corner cell.
                    if (cells.Length == mode || (i == 0 && cells.Length == mode - 1)) consistency++;
                    foreach (var cell in cells)
                    {
                        numCells++;
                        if (TryParseDouble(cell, out _)) numParsed++;
                    }
                }
                double parsability = numCells == 0 ? 0 : (double)numParsed / numCells;
                // Consistency counts 10 points per row and full parsability only 5 points in
                // total, so one extra consistent row outweighs every parsing difference. Example:
                // 20 consistent rows, 90% numeric and a mode of 3 give 200 + 4.5 + 3 = 207.5.
                double score = consistency * 10 + parsability * 5 + (mode > 1 ? 3 : 0);
                return (c.Name, c.Split, Score: score, MultiCol: multiCol);
            }).Where(s => s.MultiCol).OrderByDescending(s => s.Score).ToList();
            // A candidate is dropped only if every sampled line split into zero cells.
            if (scored.Count == 0)
                throw new FormatException("Unable to detect delimiter.");
            var best = scored[0];

            var rowsSplit = lines.Select(best.Split).ToList();
            // The column count is the widest row across all lines, not just the sampled ones.
            // Narrower rows fail the check below unless the short-first-row case applies.
            int cols = rowsSplit.Max(r => r.Length);
            if (cols == 0)
                throw new FormatException("No numeric columns detected.");

            // Sometimes Excel strips the top-left blank cell, leaving the first row one cell short.
            if (rowsSplit.Count > 1 && rowsSplit[0].Length == cols - 1 && rowsSplit.Skip(1).All(r => r.Length == cols))
                rowsSplit[0] = (new[] { "" }).Concat(rowsSplit[0]).ToArray();
            // A blank corner cell is restored above this check, so the check only sees rows that
            // are still ragged.
            if (rowsSplit.Any(r => r.Length != cols))
                throw new FormatException("Non-rectangular paste detected. Some rows have different column counts. Detected delimiter: " + best.Name);

            int rows = rowsSplit.Count;
            var values = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    string cell = rowsSplit[r][c];
                    // The invariant culture is tried first, so "1,5" under a comma-decimal culture
                    // parses as 15 through the group separator before the current culture gets a
                    // chance.
                    if (!TryParseDouble(cell, out double v))
                    {
                        // A non-numeric top-left corner cell becomes NaN; any other cell that
                        // can't be parsed is a real error.
                        if (r == 0 && c == 0)
                        {
                            values[0, 0] = double.NaN;
                            continue;
                        }
                        throw new FormatException(
                            $"Failed to parse number at row {r + 1}, col {c + 1}: '{cell}' (delimiter: {best.Name})");
                    }
                    values[r, c] = v;
                }

            return new ParseResult { Values = values, Rows = rows, Cols = cols, DetectedDelimiter = best.Name };
        }

        // Try the invariant culture first, then fall back to the current culture.
        private static bool TryParseDouble(string? token, out double value)
        {
            // NumberStyles.Float allows a leading or trailing sign, a decimal point and an
            // exponent, but not thousands separators.
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
            value = 0;
            return false;
        }

        // Split a line on a single-char delimiter and trim each cell. A TRAILING delimiter on a
        // row makes string.Split produce a spurious trailing "" cell, so trailing empties are
        // dropped here; LEADING empties are deliberately preserved, since a genuine paste can
        // legitimately lead with a blank corner/cell that must keep its position.
        internal static string[] SplitTrimmed(string line, char d)
        {
            // A line with no delimiter produces one cell, so a single-column paste still counts as
            // splitting.
            var cells = line.Split(d).Select(s => s.Trim()).ToList();
            while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
            return cells.ToArray();
        }
    }
}
