using System;
using System.Collections.Generic;
using System.Linq;
using FuelMapTuner.Models;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Services;

/// <summary>
/// Applies a workspace's <see cref="CellFilterSettings"/> to finished cell stats.
/// Built once per analysis run from the settings + formula engine, then applied per
/// cell. Condition formulas see the per-cell statistic variables listed in
/// <see cref="StatNames"/>. A rule may be restricted to one map (empty = every map).
/// </summary>
public sealed class CellFilterEngine
{
    /// <summary>
    /// These names are the variables a Condition formula can read; StatValue must handle each one,
    /// and StatKeys is built from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> StatNames =
        new[] { "N", "RawN", "Mean", "StdDev", "StdErr", "Min", "Max", "Confidence", "Rejected", "SampleCount" };

    /// <summary>
    /// Keys are stored normalized, so IsStatName matches "Std Dev" or "stddev." as well as
    /// "StdDev".
    /// </summary>
    private static readonly HashSet<string> StatKeys =
        new(StatNames.Select(ChannelKey.Normalize), StringComparer.OrdinalIgnoreCase);

    private readonly FormulaEvaluator _formulas;
    private readonly List<Step> _steps = new List<Step>();

    /// <summary>
    /// A filter step in execution form. <c>MapId</c> restricts the step to a
    /// single map; <c>null</c> applies to every map.
    /// </summary>
    private readonly record struct Step(string Name, CellFilterKind Kind, double Value, string? MapId, string? Formula);

    // Per-cell statistic lookup for formula conditions; rebuilt per evaluation.
    private readonly Dictionary<string, double?> _row = new(StringComparer.OrdinalIgnoreCase);

    public CellFilterEngine(CellFilterSettings? settings, FormulaEvaluator formulas)
    {
        _formulas = formulas;
        if (settings == null) return;
        foreach (var r in settings.Rules.Where(r => r.Enabled))
        {
            // A Condition rule with a blank formula is dropped here, so Passes can assume Formula
            // is non-null for every Condition step.
            if (r.Kind == CellFilterKind.Condition && string.IsNullOrWhiteSpace(r.Formula)) continue;
            // An unnamed rule is reported under its kind's name, and a blank MapId becomes null,
            // meaning the step applies to every map.
            _steps.Add(new Step(
                string.IsNullOrWhiteSpace(r.Name) ? r.Kind.ToString() : r.Name,
                r.Kind, r.Value,
                string.IsNullOrWhiteSpace(r.MapId) ? null : r.MapId.Trim(),
                r.Kind == CellFilterKind.Condition ? formulas.Normalize(r.Formula!) : null));
        }
    }

    /// <summary>Apply every rule to one cell's raw values; unchanged if nothing rejects.</summary>
    public MapCellStats Apply(string mapId, List<double> values, int binCount)
    {
        // The count before any filtering, kept as RawN even after outlier trimming shrinks the
        // list.
        var raw = values.Count;
        var current = values;
        // Steps run in rule order and each sees the list left by the steps before it, so a sigma
        // trim ahead of MinSamples can cause a rejection that the reverse order would not.
        foreach (var step in _steps)
        {
            // Scope: apply only to the map the rule covers (none = all).
            if (step.MapId != null && !string.Equals(step.MapId, mapId, StringComparison.OrdinalIgnoreCase))
                continue;
            switch (step.Kind)
            {
                case CellFilterKind.MinSamples:
                    // With a Value of 3, a cell left with 2 samples is rejected; a fractional
                    // Value is compared as it stands.
                    if (current.Count < step.Value) return Reject(current, raw, step.Name);
                    break;
                case CellFilterKind.SigmaOutlier:
                {
                    // With one sample or none, the spread is zero or undefined, so the trim is
                    // skipped.
                    if (current.Count > 1)
                    {
                        var mean = current.Average();
                        // This is the population deviation (divide by n, not n-1). Values 1, 2, 3
                        // give mean 2 and sd of about 0.816.
                        var sd = Math.Sqrt(current.Average(v => Math.Pow(v - mean, 2)));
                        var kept = current.Where(v => Math.Abs(v - mean) <= step.Value * sd).ToList();
                        // A cell whose values are all identical keeps everything, because each
                        // distance is 0 and 0 <= 0. This case can only be reached when sd is NaN.
                        if (kept.Count == 0) return Reject(current, raw, step.Name);
                        current = kept;
                    }
                    break;
                }
                default:
                {
                    // Stats are rebuilt for each stat-based step so that the check sees the
                    // current, already-trimmed values.
                    var provisional = MapCellStats.FromValues(current, true, raw, null);
                    if (!Passes(step, provisional, binCount))
                        return Reject(current, raw, step.Name);
                    break;
                }
            }
        }
        return MapCellStats.FromValues(current, true, raw, null);
    }

    private static MapCellStats Reject(List<double> values, int raw, string by)
        => MapCellStats.FromValues(values, false, raw, by);

    private bool Passes(Step step, MapCellStats st, int binCount)
    {
        switch (step.Kind)
        {
            case CellFilterKind.MaxStdError:
                return st.StdError is double se && se <= step.Value;
            case CellFilterKind.MaxStdErrorPct:
                if (st.StdError is not double se2 || st.Mean is not double m) return false;
                // When the mean is zero, the percentage cannot be computed, so the step passes
                // only if the error is also zero. Example: se 0.5 with mean 10 gives 5%.
                return m == 0 ? se2 == 0 : se2 / Math.Abs(m) * 100 <= step.Value;
            case CellFilterKind.MaxStdDev:
                return st.StdDev is double sd && sd <= step.Value;
            case CellFilterKind.MinConfidence:
                // Confidence is held as a fraction and the rule value as a percent, so 0.82 passes
                // a rule of 80.
                return st.ComputeConfidence() * 100 >= step.Value;
            case CellFilterKind.Condition:
            {
                // The lookup is shared across calls, so this engine must not evaluate two cells at
                // the same time.
                _row.Clear();
                foreach (var name in StatNames)
                    _row[ChannelKey.Normalize(name)] = StatValue(st, name, binCount);
                var result = _formulas.Evaluate(step.Formula!, _row, true, FuelMapTuner.Models.Workspace.FormulaNullHandling.TreatAsZero);
                // A null result counts as a failure. Any non-zero result passes, so a formula such
                // as "N > 5" acts as a boolean.
                return result.HasValue && result.Value != 0;
            }
            default:
                return true;
        }
    }

    public static bool IsStatName(string name) => StatKeys.Contains(ChannelKey.Normalize(name));

    /// <summary>
    /// The value of a named per-cell statistic. Null for an unknown name, or where
    /// the statistic is undefined for the cell (Mean/StdDev/...).
    /// </summary>
    public static double? StatValue(MapCellStats? st, string stat, int binCount)
    {
        switch (ChannelKey.Normalize(stat))
        {
            // N and RawN fall back to 0 when there are no stats, while Mean and the others stay
            // null.
            case "n": return st?.SampleCount ?? 0;
            case "rawn": return st?.RawCount ?? 0;
            case "mean": return st?.Mean;
            case "stddev": return st?.StdDev;
            case "stderr": return st?.StdError;
            case "min": return st?.Min;
            case "max": return st?.Max;
            case "confidence": return (st?.GetDefaultConfidence() ?? 0) * 100;
            // This is 1 only when stats exist and the output was not accepted; missing stats give
            // 0.
            case "rejected": return st?.OutputAccepted == false ? 1 : 0;
            // SampleCount comes from the caller's bin count, not from this cell.
            case "samplecount": return binCount;
            default: return null;
        }
    }

    /// <summary>
    /// Split a "&lt;map&gt;.&lt;statistic&gt;" token (a dotted map number, so the
    /// split is at the LAST dot) when the stat is a known statistic. Returns false
    /// otherwise.
    /// </summary>
    public static bool TrySplitStatToken(string token, out string mapPart, out string stat)
    {
        stat = "";
        mapPart = "";
        var idx = token.LastIndexOf('.');
        // A dot in the first or last position cannot separate a map part from a stat, so the token
        // is rejected.
        if (idx <= 0 || idx >= token.Length - 1) return false;
        var candidate = token[(idx + 1)..].Trim();
        if (!IsStatName(candidate)) return false;
        mapPart = token[..idx].Trim();
        stat = candidate;
        return true;
    }
}
