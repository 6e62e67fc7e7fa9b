/*
 * Holds one axis's chosen column, units and breakpoint text, and turns that text into a sorted
 * list of distinct breakpoints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FuelMapTuner.ViewModels;

public sealed class AxisConfigViewModel : NotifyBase
{
    private string? _selectedColumn;
    public string? SelectedColumn { get => _selectedColumn; set => Set(ref _selectedColumn, value); }

    private string _units = "";
    public string Units { get => _units; set => Set(ref _units, value ?? ""); }

    private string _breakpointsText = "";
    public string BreakpointsText { get => _breakpointsText; set => Set(ref _breakpointsText, value ?? ""); }

    /// <summary>
    /// Each token is tried in invariant culture first and then in the current culture. For example,
    /// "3000; 1000, 1000 2000" gives [1000, 2000, 3000].
    /// </summary>
    public List<double> ParseBreakpoints(out string? error)
    {
        error = null;
        var tokens = BreakpointsText
            .Replace("\r", "")
            .Split(new[] { '\n', ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var values = new List<double>();
        foreach (var t in tokens)
        {
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                error = $"Invalid breakpoint value: '{t}'";
                return new();
            }
            values.Add(v);
        }
        // Duplicates are removed before the count check, so "5, 5" fails as fewer than two
        // breakpoints.
        values = values.Distinct().OrderBy(x => x).ToList();
        if (values.Count < 2)
        {
            error = "Need at least 2 breakpoints per axis.";
            return new();
        }
        return values;
    }
}
