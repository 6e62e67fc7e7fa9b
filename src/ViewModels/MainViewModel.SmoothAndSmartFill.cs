/*
 * Provides the map smoothing and Smart Fill editing tools. SmoothSelection and OpenSmartFill each
 * run their core step through RecordMapEdit and then record a tool step. Smoothing snapshots the
 * target layer across the grid, Gaussian-blurs each non-null cell in the selection from that
 * snapshot, and writes the results back. Smart Fill copies the displayed map into [col,row] arrays
 * and runs SmartFillEngine in either classic or confidence mode. Each result is then written to
 * the target map, either directly or by evaluating the target's formula with the filled value put
 * in place of the displayed map's value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using FuelMapTuner.Models.Workspace;
using Window = System.Windows.Window;
using Path = System.IO.Path;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>
    /// Builds a (2w+1)×(2w+1) Gaussian kernel centred at w with sigma fixed at 1, then scales it so
    /// its weights sum to 1. For w = 1 the raw values are about 0.159 at the centre, 0.097 at the
    /// edges and 0.059 at the corners, summing to about 0.779. After scaling, the centre weight is
    /// about 0.204, each edge about 0.124 and each corner about 0.075.
    /// </summary>
    private static double[,] CalculateGaussianKernel(int smoothWindow)
    {
        var size = smoothWindow * 2 + 1;
        var kernel = new double[size, size];
        var sigma = 1.0;
        var mean = smoothWindow;
        var sum = 0.0;

        for (var r = 0; r < size; r++)
        {
            for (var c = 0; c < size; c++)
            {
                var exponent = -0.5 * (Math.Pow((r - mean) / sigma, 2.0) + Math.Pow((c - mean) / sigma, 2.0));
                var value = Math.Exp(exponent) / (2.0 * Math.PI * sigma * sigma);
                kernel[r, c] = value;
                sum += value;
            }
        }

        // Scaling divides by the sum, so a sum that is not positive returns the raw weights
        // unchanged.
        if (sum <= 0.0)
            return kernel;

        for (var r = 0; r < size; r++)
        {
            for (var c = 0; c < size; c++)
                kernel[r, c] /= sum;
        }

        return kernel;
    }

    /// <summary>
    /// Returns the kernel-weighted average of the neighbourhood around (row, col). The weights of
    /// skipped cells are collected separately. Because the kernel sums to 1, 1 − skippedWeight is
    /// the total weight that was used, and dividing by it re-normalises the average. For a corner
    /// cell with w = 1 only about 0.204 + 2×0.124 + 0.075 ≈ 0.527 of the weight is used.
    /// </summary>
    private static double GaussianBlurCell(double?[,] values, int row, int col, int smoothWindow, double[,] kernel, bool ignoreZeros)
    {
        var weightedSum = 0.0;
        var skippedWeight = 0.0;

        for (var dr = -smoothWindow; dr <= smoothWindow; dr++)
        {
            for (var dc = -smoothWindow; dc <= smoothWindow; dc++)
            {
                var r = row + dr;
                var c = col + dc;
                // Positions outside the grid count as missing, so edge cells are averaged only
                // over the neighbours that exist.
                var value = r < 0 || r >= values.GetLength(0) || c < 0 || c >= values.GetLength(1)
                    ? null
                    : values[r, c];
                var weight = kernel[smoothWindow + dr, smoothWindow + dc];

                if (value is null || (ignoreZeros && value.Value == 0))
                    skippedWeight += weight;
                else
                    weightedSum += weight * value.Value;
            }
        }

        var effectiveWeight = 1.0 - skippedWeight;
        // When nothing contributed, the cell keeps its own value, or 0 if it has none.
        if (effectiveWeight <= 1e-12)
            return values[row, col].GetValueOrDefault();

        return weightedSum / effectiveWeight;
    }

    private void SmoothSelection()
    {
        // The core runs inside RecordMapEdit under the label "Smooth cells"; the tool step is
        // recorded after it returns.
        RecordMapEdit("Smooth cells", SmoothSelectionCore);
        RecordToolStep("smooth");
    }

    private void SmoothSelectionCore()
    {
        if (!RequireEditingAllowed()) return;
        
        var rect = GetSelectionRect();
        if (rect is null)
        {
            StatusText = "Select cells to smooth first.";
            return;
        }

        var targetMapId = GetMapToolTargetLayer();
        if (string.IsNullOrWhiteSpace(targetMapId))
        {
            StatusText = "Select an editable target map in Map Tools first.";
            return;
        }

        // The controller map is switched to the target before any checks on the values, so this
        // happens even when no cells are updated.
        _controllerMapId = targetMapId;

        var (left, right, top, bottom) = rect.Value;
        var rows = _cells.GetLength(0);
        var cols = _cells.GetLength(1);
        var kernel = CalculateGaussianKernel(SmoothWindow);

        // The whole grid is copied, not just the selection, so cells near the selection edge blend
        // with their neighbours outside it.
        var sourceValues = new double?[rows, cols];
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
                sourceValues[r, c] = _cells[r, c].GetLayerValue(targetMapId);
        }

        // Results go into a clone, so every blur reads the original snapshot and never a value
        // that was already smoothed in this pass.
        var updatedValues = (double?[,])sourceValues.Clone();

        for (var row = top; row <= bottom; row++)
        {
            for (var col = left; col <= right; col++)
            {
                // Empty cells stay empty and are neither blurred nor written.
                if (sourceValues[row, col] is null) continue;

                updatedValues[row, col] = GaussianBlurCell(
                    sourceValues,
                    row,
                    col,
                    SmoothWindow,
                    kernel,
                    ignoreZeros: SmoothIgnoreZeros);
            }
        }

        sourceValues = updatedValues;

        var updated = 0;
        for (var row = top; row <= bottom; row++)
        {
            for (var col = left; col <= right; col++)
            {
                if (sourceValues[row, col] is null) continue;

                _cells[row, col].SetLayerValue(targetMapId, sourceValues[row, col]!.Value, true);
                updated++;
            }
        }

        if (updated > 0)
        {
            ScheduleHeatmapRecompute();
            ScheduleRecomputeMaps(50, "Smooth");
        }

        var smoothInfo = $"Gaussian window {SmoothWindow}, ignore zeros: on";
        StatusText = $"Smoothed {updated} cells in {targetMapId} ({smoothInfo}).";
    }

    private void OpenSmartFill()
    {
        RecordMapEdit("Smart Fill", OpenSmartFillCore);
        RecordToolStep("smart_fill");
    }

    private void OpenSmartFillCore()
    {
        if (!RequireEditingAllowed()) return;
        
        var targetMapId = GetMapToolTargetLayer();
        if (string.IsNullOrWhiteSpace(targetMapId))
        {
            StatusText = "Select an editable target map in Map Tools first.";
            return;
        }

        if (_cells is null || _cells.Length == 0)
        {
            StatusText = "Load or configure a map before using Smart Fill.";
            return;
        }

        var sourceMapId = GetResolvedDisplayedMapLayer();
        if (string.IsNullOrWhiteSpace(sourceMapId))
        {
            StatusText = "Select a displayed map to use as the Smart Fill source.";
            return;
        }

        // ApplySmartFill does the work and also returns the status line, which is shown whether or
        // not anything was filled.
        var (filled, summary) = ApplySmartFill(sourceMapId, targetMapId);

        // The recompute, the grid refresh and the dirty flag happen only when at least one cell
        // changed.
        if (filled > 0)
        {
            ScheduleHeatmapRecompute();
            ScheduleRecomputeMaps(50, "Smart Fill");
            RefreshGridDisplay();
            MarkMapContentsDirty(targetMapId);
        }

        StatusText = summary;
    }

    /// <summary>
    /// Runs the Smart Fill engine over the displayed map's values and writes the
    /// engine's output into the target map.
    ///
    /// When the displayed map and the target map are the same, the filled values
    /// are written directly. Otherwise each filled value is substituted for the
    /// displayed map in the target map's formula and the result is written.
    ///
    /// When the target map's formula does not read the displayed map, nothing is
    /// written.
    /// </summary>
    private (int, string) ApplySmartFill(string sourceMapId, string targetMapId)
    {
        // Returns the current status text, so the caller shows whatever message
        // RequireEditingAllowed left there.
        if (!RequireEditingAllowed()) return (0, StatusText);
        
        if (_cells is null || _cells.Length == 0)
            return (0, "Load or configure a map before using Smart Fill.");

        var rows = _cells.GetLength(0);
        var cols = _cells.GetLength(1);

        var target = WorkspaceMaps.FirstOrDefault(m =>
            string.Equals(m.MapId, targetMapId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
            return (0, "Smart Fill: target map '" + targetMapId + "' not found.");

        var sourceMap = WorkspaceMaps.FirstOrDefault(m =>
            string.Equals(m.MapId, sourceMapId, StringComparison.OrdinalIgnoreCase));

        var sameMap = string.Equals(sourceMapId, targetMapId, StringComparison.OrdinalIgnoreCase);

        // Only a displayed map the Tune Map's expression actually reads can be
        // written back through it.
        var displayedMapDrives = !sameMap && FormulaUsesMap(target.Formula, sourceMapId);

        if (!sameMap && !displayedMapDrives)
        {
            return (0,
                $"Smart Fill fills the displayed map ({sourceMap?.Name ?? sourceMapId}) and writes it through the Tune Map's formula, " +
                $"but {target.Name}'s formula doesn't use {sourceMapId}. Display the change map its formula uses, or the Tune Map itself.");
        }

        // These arrays are indexed [col,row], which is transposed from _cells[row,col], to match
        // the width-first form passed to SmartFillEngine.
        var sourceValues = new double?[cols, rows];
        // With no selection the mask is null and is passed to the engine as it is.
        var selectionMask = BuildSmartFillSelectionMask(cols, rows);
        for (var row = 0; row < rows; row++)
        for (var col = 0; col < cols; col++)
            sourceValues[col, row] = _cells[row, col].GetLayerValue(sourceMapId);

        const int smoothWindow = 3;
        const double smoothSigma = 2.0;
        double?[,] filledValues;
        string mode;
        var s = SmartFill;
        // Classic mode uses a fixed window of 3 and a sigma of 2, and reads none of the SmartFill
        // settings except Method.
        if (s.Method == SmartFillMethod.Classic)
        {
            var smoothed = SmartFillEngine.FillMissingCells(sourceValues, cols, rows,
                selectionMask, smoothWindow, smoothSigma);
            filledValues = new double?[cols, rows];
            for (var row = 0; row < rows; row++)
            for (var col = 0; col < cols; col++)
            {
                var prior = sourceValues[col, row];
                var interpolated = smoothed[col, row];
                // Classic mode fills only cells that were empty or zero, so non-zero values are
                // never overwritten. For example, a prior of 0 with an interpolated 12.5 is
                // written, a prior of 0 with an interpolated 0 is skipped, and a prior of 8 is
                // left alone.
                if (prior is null || prior.Value == 0)
                {
                    if (interpolated is null) continue;
                    if (prior is not null && Math.Abs(prior.Value - interpolated.Value) <= 1e-9) continue;
                    filledValues[col, row] = interpolated;
                }
            }
            mode = "classic";
        }
        else
        {
            // Each cell's confidence is the lowest default confidence across all confidence maps,
            // starting from 1.0. A map with no stats for the cell counts as 0. For example, values
            // of 0.9 and 0.4 give 0.4.
            var confidenceMaps = ResolveSmartFillConfidenceMaps(sourceMapId);
            // When no confidence maps are found this stays null, and the status note reports that
            // 0 is treated as empty.
            double[,]? confidences = null;
            if (confidenceMaps.Count > 0)
            {
                confidences = new double[cols, rows];
                for (var row = 0; row < rows; row++)
                for (var col = 0; col < cols; col++)
                {
                    var low = 1.0;
                    foreach (var conf in confidenceMaps)
                        low = Math.Min(low, _cells[row, col].GetRuntimeStats(conf)?.GetDefaultConfidence() ?? 0.0);
                    confidences[col, row] = low;
                }
            }
            var result = SmartFillEngine.FillWithConfidence(sourceValues, confidences,
                selectionMask, s.Reach, s.TrustPct / 100.0, s.Fade, s.NoChangeValue, s.FollowTrend);
            filledValues = result.Output;
            var confNote = confidenceMaps.Count > 0
                ? "confidence from " + string.Join(", ", confidenceMaps)
                : "no confidence map, 0 = empty";
            mode = $"{result.Filled} holes filled, {result.Blended} low-confidence cells blended, {result.Trusted} trusted cells kept" +
                   (result.LeftEmpty > 0 ? $", {result.LeftEmpty} out of reach" : "") + $"; {confNote}";
        }

        var filled = 0;

        // The flag is reset in finally so that an exception thrown while evaluating or writing
        // cannot leave it set.
        _isComputing = true;
        try
        {
            for (var row = 0; row < rows; row++)
            for (var col = 0; col < cols; col++)
            {
                var f = filledValues[col, row];
                if (f is null) continue;

                var filledValue = f.Value;

                double? value;
                if (sameMap)
                {
                    value = filledValue;
                }
                else
                {
                    // The target's formula is re-evaluated for this cell with the filled value in
                    // place of the displayed map's value. A null result, for example from a target
                    // with no formula, skips the cell.
                    value = EvaluateTargetMapWithSourceValue(target, _cells[row, col], sourceMapId, filledValue);
                }

                if (value is null) continue;

                _cells[row, col].SetLayerValue(targetMapId, value, true);
                filled++;
            }
        }
        finally
        {
            _isComputing = false;
        }

        // Unlike smoothing, the controller map is switched only when something was actually
        // written.
        if (filled > 0)
            _controllerMapId = targetMapId;

        return filled == 0
            ? (0, $"Smart Fill did not find any cells to update ({mode}).")
            : (filled, $"Smart Fill used {sourceMap?.Name ?? sourceMapId} to update {filled} cells in {target.Name ?? targetMapId} ({mode}).");
    }

    /// <summary>
    /// The displayed map and the edit target, for the UI to show where a fill
    /// will be drawn from and where it will land.
    /// </summary>
    public (string Source, string Target) SmartFillMaps()
    {
        return (GetResolvedDisplayedMapLayer(), GetMapToolTargetLayer());
    }

    /// <summary>
    /// The confidence map(s) Smart Fill should read for a given source map.
    ///
    /// An explicitly configured confidence map is used as-is. Otherwise the source
    /// map and the maps its formula and map actions reference are walked (up to
    /// eight levels deep), collecting every log-derived map that is not itself
    /// computed by a formula.
    /// </summary>
    public List<string> ResolveSmartFillConfidenceMaps(string? sourceMapId)
    {
        // A null preference is treated the same as a blank one.
        var preference = SmartFill.ConfidenceMapId?.Trim() ?? "";

        // "-" means no confidence map is used at all.
        if (preference == "-")
            return new List<string>();
        if (preference.Length > 0)
        {
            // An explicit map that cannot be resolved gives an empty list; no search is made in
            // that case.
            var explicitMap = ResolveMap(preference);
            return explicitMap is null
                ? new List<string>()
                : new List<string> { explicitMap.MapId };
        }

        var located = new List<string>();
        var searched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<(MapDefinition Map, int Depth)>();

        // A breadth-first search starts from the source map at depth 0.
        var source = ResolveMap(sourceMapId);
        if (source is not null)
            queue.Enqueue((source, 0));

        while (queue.Count > 0)
        {
            var (map, depth) = queue.Dequeue();
            // Each map is processed once, at its shallowest depth. This also ends reference
            // cycles.
            if (!searched.Add(map.MapId))
                continue;

            // Log-derived maps without a formula are leaves: they are collected and their
            // references are not followed.
            if (map.SourceKind == MapSourceKind.LogDerived && !UsesFormula(map))
            {
                located.Add(map.MapId);
                continue;
            }

            // Maps at depth 8 are still checked as leaves, but their references are not queued.
            if (depth >= 8)
                continue;

            // References come from the map's own formula and from the formula of every map action
            // that targets it.
            var tokens = ExtractBracketNames(map.Formula).ToList();
            foreach (var action in MapActions.Where(a =>
                         string.Equals(a.TargetMap, map.MapId, StringComparison.OrdinalIgnoreCase)))
                tokens.AddRange(ExtractBracketNames(action.Formula));

            foreach (var token in tokens)
            {
                // A stat token is reduced to its map-name part before it is resolved.
                var mapName = CellFilterEngine.TrySplitStatToken(token, out var name, out _)
                    ? name
                    : token;
                var upstream = ResolveMap(mapName);
                if (upstream is not null)
                    queue.Enqueue((upstream, depth + 1));
            }
        }

        return located;
    }

    /// <summary>
    /// Returns a [width,height] mask that is true inside the selection rectangle, clamped to the
    /// grid, and null when nothing is selected.
    /// </summary>
    private bool[,] BuildSmartFillSelectionMask(int width, int height)
    {
        var rect = GetSelectionRect();
        if (rect is null)
            return null!;

        var mask = new bool[width, height];
        var (left, right, top, bottom) = rect.Value;
        for (var row = Math.Max(0, top); row <= Math.Min(height - 1, bottom); row++)
        for (var col = Math.Max(0, left); col <= Math.Min(width - 1, right); col++)
            mask[col, row] = true;

        return mask;
    }

    private bool FormulaUsesMap(string? formula, string? mapId)
    {
        if (string.IsNullOrWhiteSpace(formula) || string.IsNullOrWhiteSpace(mapId))
            return false;

        // Both sides are normalised before comparing, so this matches the key form that
        // EvaluateTargetMapWithSourceValue writes into its value dictionary.
        var normalizedMapId = NormalizeKey(mapId);
        // Any bracketed token whose normalised form equals the normalised map id counts as a use,
        // regardless of case.
        return ExtractBracketNames(formula).Any(token => string.Equals(NormalizeKey(token), normalizedMapId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the variable set for the formula from all of the cell's values, using normalised
    /// keys.
    /// </summary>
    private double? EvaluateTargetMapWithSourceValue(MapDefinition targetMap, CellViewModel cell, string sourceMapId, double sourceValue)
    {
        if (string.IsNullOrWhiteSpace(targetMap.Formula))
            return null;

        var values = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in cell.GetAllValues())
            values[NormalizeKey(pair.Key)] = pair.Value;

        // The source entry is set after the copy, so the filled value replaces the cell's stored
        // value for that map.
        values[NormalizeKey(sourceMapId)] = sourceValue;
        return EvaluateFormula(NormalizeFormula(targetMap.Formula), values, false, targetMap.NullHandling);
    }

    private string? GetResolvedDisplayedMapLayer()
    {
        if (!string.IsNullOrWhiteSpace(SelectedMapLayer))
            return SelectedMapLayer;

        // When no layer is selected, the first available workspace map is used as the displayed
        // map.
        return GetFirstAvailableWorkspaceMapId();
    }

    /// <summary>
    /// Builds a key from four parts joined by "||": the column count (with "R" appended when X is
    /// reversed), the grid id and X channel, the Y channel, and the column headers joined by "|".
    /// An empty channel is written as "X" or "Y". For example, three reversed columns on grid g1
    /// with no channels give "3R||g1:X||Y||a|b|c", where a, b and c are the headers.
    /// </summary>
    private string BuildGridColumnLayoutKey()
    {
        var cols = _cells.GetLength(1);
        var gridKey = ActiveGrid.Id + ":" + (string.IsNullOrWhiteSpace(ActiveGrid.AxisX.ChannelId) ? "X" : ActiveGrid.AxisX.ChannelId);
        var rowKey = string.IsNullOrWhiteSpace(ActiveGrid.AxisY.ChannelId) ? "Y" : ActiveGrid.AxisY.ChannelId;
        var colKey = string.Join("|", Enumerable.Range(0, cols).Select(GetXHeader));
        return string.Join("||", new[] { cols.ToString(CultureInfo.InvariantCulture) + (ActiveGrid.ReverseX ? "R" : ""), gridKey, rowKey, colKey });
    }
}
