/*
 * Builds the timeline view of the loaded CSV log and keeps a cursor on it, along with helpers for
 * the time unit, log-format notes and clearing log-fed map layers. RefreshTimelineForSelectedMap
 * picks series tokens for whichever view is active, turns each prepared log row into a snapshot,
 * and resolves every token per row. A token can resolve to a raw channel, a log-derived map's
 * value channel, or the grid cell that the row's axis values fall into. _timelineTimes and
 * _timelineSnapshots are filled together, so TimelineCursorIndex indexes both. That index drives
 * the readout list, the highlighted cursor cell and the trail of recently visited cells.
 */
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>
    /// Picks the time unit in order of precedence: the workspace setting, then a unit parsed from
    /// the time column's name, then that channel's units-row unit, then detection from the sample
    /// spacing, and "s" as the fallback. The second value is a label telling the user where the
    /// unit came from.
    /// </summary>
    private (string Unit, string Source) ResolveTimeUnit()
    {
        if (!string.IsNullOrWhiteSpace(Workspace?.TimeUnit))
            return (UnitConversion.Canonical(Workspace.TimeUnit), "set by you");
        var header = ResolveTimeHeader();
        if (header != null && _csvLog is not null)
        {
            // Only a hint that IsTimeUnit accepts (s, ms or us after canonicalising) is used; any
            // other unit in the header falls through to the next source.
            var hint = UnitConversion.ParseHeader(header).Unit;
            if (IsTimeUnit(hint)) return (UnitConversion.Canonical(hint), "from the column name");
            if (_csvLog.Channels.TryGetValue(header, out var ch) && IsTimeUnit(ch.Unit)) return (UnitConversion.Canonical(ch.Unit), "from the log's units row");
            // Rows that lack the time column pass null into detection rather than being skipped.
            var detected = UnitConversion.DetectTimeUnit(_csvLog.Rows.Select(r => r.TryGetValue(header, out var v) ? v : null));
            // An empty result means detection found no unit, so control drops through to the
            // "assumed" seconds default.
            if (detected.Length > 0) return (detected, "detected from the log's sample spacing");
        }
        return ("s", "assumed");
    }

    /// <summary>Turns non-default CSV format facts into a short sentence for the Channels-page summary line.</summary>
    private static string FormatNotes(CsvFormatInfo f)
    {
        // Only facts that differ from a plain comma-separated log are listed; a comma delimiter
        // adds no note at all.
        var notes = new List<string>();
        if (f.Delimiter == ';') notes.Add(f.DecimalComma ? "semicolon-separated with decimal commas" : "semicolon-separated");
        else if (f.Delimiter == '\t') notes.Add("tab-separated");
        if (f.HasUnitsRow) notes.Add("units row read");
        if (f.NoDataValues > 0) notes.Add($"{f.NoDataValues:N0} 'no data' values left blank");
        if (f.RenamedDuplicates.Count > 0) notes.Add("duplicate column names renamed: " + string.Join(", ", f.RenamedDuplicates));
        if (f.TrailerLines > 0) notes.Add($"{f.TrailerLines:N0} lines of non-log data at the end of the file ignored");
        if (f.RaggedRows > 0) notes.Add($"{f.RaggedRows:N0} rows had a different number of values than the header — check the log");
        // The result is either empty or starts with a space, so it can be appended straight after
        // the summary sentence. For example, a tab-separated file with 3 trailer lines gives " Log
        // notes: tab-separated; 3 lines of non-log data at the end of the file ignored."
        return notes.Count == 0 ? "" : " Log notes: " + string.Join("; ", notes) + ".";
    }

    /// <summary>
    /// Units are canonicalised first so aliases are matched too, and null is treated as an empty
    /// unit, which yields false.
    /// </summary>
    private static bool IsTimeUnit(string unit) { var c = UnitConversion.Canonical(unit ?? ""); return c == "s" || c == "ms" || c == "us"; }

    private string ResolveTimeHeader() => TimeColumn();
    private void ClearCsvDrivenMapValues()
    {
        // Clears only the layers fed by the log, including formula maps that depend on them.
        // Accumulators are cleared on every cell whatever maps exist.
        if (_cells is null || _cells.Length == 0 || Workspace?.Maps is null) return;
        var csvDriven = GetCsvDrivenMapIds();

        foreach (var cell in _cells)
        {
            foreach (var mapId in csvDriven)
                cell.SetLayerValue(mapId, null, notify: true);

            cell.ClearAccumulators(notify: true);
        }
    }
    private HashSet<string> GetCsvDrivenMapIds()
    {
        // Computes the set of map ids whose values come from the log, directly or through
        // formulas. Ids are compared case-insensitively.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Workspace?.Maps is null) return result;

        // This is a lookup from normalised id to map. When ids collide after normalising, the
        // first map in workspace order wins.
        var mapById = Workspace.Maps
            .Where(m => !string.IsNullOrWhiteSpace(m.MapId))
            .GroupBy(m => NormalizeKey(m.MapId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Seeds the set with maps that are log-derived themselves.
        foreach (var map in Workspace.Maps)
        {
            if (map.SourceKind == MapSourceKind.LogDerived && !string.IsNullOrWhiteSpace(map.MapId))
                result.Add(map.MapId);
        }

        bool changed;
        // Repeats passes until one adds nothing, so chains of any depth are covered. Example: A is
        // log-derived, C's formula references [B], and B's references [A], with C listed before B.
        // Pass one adds B only, pass two adds C, and pass three changes nothing and ends the loop.
        // Each pass either grows the set or stops, so the loop is bounded by the map count.
        do
        {
            changed = false;
            foreach (var map in Workspace.Maps)
            {
                if (string.IsNullOrWhiteSpace(map.MapId)) continue;
                if (result.Contains(map.MapId)) continue;
                if (!UsesFormula(map)) continue;

                foreach (var token in ExtractBracketNames(map.Formula ?? string.Empty))
                {
                    var normalized = NormalizeKey(token);
                    if (!mapById.TryGetValue(normalized, out var referencedMap)) continue;
                    // The check uses the referenced map's stored id. This works because the set
                    // ignores case.
                    if (!result.Contains(referencedMap.MapId)) continue;

                    result.Add(map.MapId);
                    changed = true;
                    // One log-fed reference is enough to mark this map, so the remaining tokens
                    // are skipped.
                    break;
                }
            }
        } while (changed);

        return result;
    }
    /// <summary>Move the timeline cursor by <paramref name="delta"/> rows along the loaded log (clamped to its
    /// ends). Returns false when there's no timeline or no rows to move along.</summary>
    public bool MoveTimelineCursor(int delta)
    {
        if (!TimelineHasData || _timelineTimes.Count == 0) return false;
        // With no cursor yet (index -1), any move lands on the first row regardless of delta.
        // Otherwise the move is clamped: with 100 rows, cursor 98 and delta +5, the cursor ends at
        // 99.
        var idx = TimelineCursorIndex < 0 ? 0 : TimelineCursorIndex + delta;
        idx = Math.Clamp(idx, 0, _timelineTimes.Count - 1);
        TimelineCursorIndex = idx;
        return true;
    }

    /// <summary>Drag-scrub the timeline cursor: maps a horizontal position in the host timeline's plot area
    /// to the log row nearest that time. Returns false when there's no scrubbable timeline.</summary>
    public bool SetTimelineCursorFromCanvasPosition(double x, double width)
    {
        if (!TimelineHasData || _timelineTimes.Count == 0 || width <= 0) return false;
        // Min and Max are taken over all times, so the mapping still works if the times are not in
        // ascending order.
        var minTime = _timelineTimes.Min();
        var maxTime = _timelineTimes.Max();
        var fraction = Math.Clamp(x / width, 0, 1);
        // The position maps linearly onto the time range. For example, times from 0 to 10 with
        // x=30 and width=120 give a fraction of 0.25 and a target time of 2.5.
        var time = minTime + (maxTime - minTime) * fraction;
        var best = 0;
        var bestDistance = double.MaxValue;
        // A linear scan for the nearest time. The strict comparison means ties keep the earliest
        // row.
        for (var i = 0; i < _timelineTimes.Count; i++)
        {
            var distance = Math.Abs(_timelineTimes[i] - time);
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        TimelineCursorIndex = best;
        return true;
    }

    private void RefreshTimelineForSelectedMap()
    {
        // The flag blocks a nested refresh while one is running, and the finally block resets it
        // even on an exception.
        if (_isRefreshingTimeline) return;
        _isRefreshingTimeline = true;
        try
        {
            // The cursor is saved before the reset to -1 so it can be restored, clamped, once the
            // new series exist.
            var savedIndex = TimelineCursorIndex;
            _timelineSeries.Clear();
            _timelineTimes.Clear();
            _timelineSnapshots.Clear();
            TimelineReadoutItems.Clear();
            TimelineCursorIndex = -1;
            ClearTimelineCursorCell();

            if (_csvLog is null || _csvLog.Rows.Count == 0)
            {
                TimelineHasData = false;
                TimelineStatusText = "Load a CSV file to show timeline data.";
                Raise(nameof(TimelineSeries));
                Raise(nameof(TimelineTimes));
                return;
            }

            List<string> tokens;
            string emptyMessage;
            // Views are checked in a fixed priority order: data graph, then 3D scatter, then
            // scatter, then the map grid.
            if (IsDataGraphViewActive)
            {
                tokens = GetGraphTimelineTokens();
                emptyMessage = "Enable channels in the Data Graph to show timeline data.";
            }
            else if (IsScatter3DViewActive)
            {
                tokens = GetScatter3DTimelineTokens();
                emptyMessage = "Configure a 3D scatter plot's channels to show timeline data.";
            }
            else if (IsScatterViewActive)
            {
                tokens = GetScatterTimelineTokens();
                emptyMessage = "Configure a scatter plot's X, Y or Z channels to show timeline data.";
            }
            else
            {
                var selected = WorkspaceMaps.FirstOrDefault(m => m.MapId == SelectedMapLayer);
                if (selected is null)
                {
                    TimelineHasData = false;
                    TimelineStatusText = "Select a map to show timeline data.";
                    Raise(nameof(TimelineSeries));
                    Raise(nameof(TimelineTimes));
                    return;
                }

                tokens = GetMapViewTimelineTokens(selected);
                emptyMessage = "The workspace X/Y axis channels are not in the loaded CSV data.";
            }

            // The empty-rows case is checked before the empty-tokens case, so a log with no usable
            // rows reports that rather than the view-specific message.
            var snapshots = BuildTimelineSnapshots();
            if (snapshots.Count == 0)
            {
                TimelineHasData = false;
                TimelineStatusText = "No timeline rows are available from the loaded CSV data.";
                Raise(nameof(TimelineSeries));
                Raise(nameof(TimelineTimes));
                return;
            }

            if (tokens.Count == 0)
            {
                TimelineHasData = false;
                TimelineStatusText = emptyMessage;
                Raise(nameof(TimelineSeries));
                Raise(nameof(TimelineTimes));
                return;
            }

            // Colours cycle through the palette by token position. With a 3-colour palette, the
            // fifth token (index 4) gets palette entry 1.
            var seriesByToken = new Dictionary<string, TimelineSeriesData>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                seriesByToken[token] = new TimelineSeriesData
                {
                    Key = token,
                    Name = GetTimelineSeriesDisplayName(token),
                    Stroke = _timelinePalette[i % _timelinePalette.Length]
                };
            }

            // These collections are allocated once and reused for every row to avoid per-row
            // allocations.
            var rawCache = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var formulaCells = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            foreach (var snapshot in snapshots)
            {
                _timelineTimes.Add(snapshot.Time);
                // The per-row cache must be cleared because each row has different values. Within
                // a row, it lets a map referenced twice resolve only once.
                rawCache.Clear();
                active.Clear();

                foreach (var token in tokens)
                {
                    // Each series gets exactly one value per snapshot, so Values[i] lines up with
                    // _timelineTimes[i].
                    var value = ResolveTimelineTokenValue(token, snapshot.Row, rawCache, active, formulaCells);
                    seriesByToken[token].Values.Add(value);
                }
            }

            foreach (var token in tokens)
                _timelineSeries.Add(seriesByToken[token]);

            _timelineSnapshots.AddRange(snapshots);
            // The timeline counts as having data only if at least one series holds a finite
            // number. Series made entirely of nulls produce the "no valid timeline values" status.
            TimelineHasData = _timelineSeries.Any(s => s.Values.Any(IsFiniteNumber));
            var mapName = IsDataGraphViewActive
                ? "data graph"
                : IsScatter3DViewActive
                    ? "3D scatter plot"
                    : IsScatterViewActive
                        ? "scatter plot"
                        : WorkspaceMaps.FirstOrDefault(m => m.MapId == SelectedMapLayer)?.Name ?? "map";
            TimelineStatusText = TimelineHasData
                ? $"Timeline for {mapName}"
                : $"{mapName} has no valid timeline values.";
            // The cursor is restored only when there is data. The clamp keeps an old index valid
            // if the new log is shorter.
            if (TimelineHasData)
                TimelineCursorIndex = Math.Clamp(savedIndex < 0 ? 0 : savedIndex, 0, _timelineTimes.Count - 1);
            Raise(nameof(TimelineSeries));
            Raise(nameof(TimelineTimes));
        }
        finally
        {
            _isRefreshingTimeline = false;
        }
    }

    private List<TimelineSnapshot> BuildTimelineSnapshots()
    {
        var result = new List<TimelineSnapshot>();
        if (_csvLog is null) return result;

        // If the prepared log has fewer times than rows, the row index stands in as the time for
        // the missing entries.
        var prepared = EnsurePreparedLog();
        result.Capacity = prepared.Count;
        for (var i = 0; i < prepared.Count; i++)
        {
            result.Add(new TimelineSnapshot
            {
                Time = i < prepared.Times.Count ? prepared.Times[i] : (double)i,
                Row = prepared.Rows[i]
            });
        }

        return result;
    }

    private List<string> GetMapViewTimelineTokens(MapDefinition map)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Tokens are deduplicated after normalising and kept in the order X axis, Y axis, map. If
        // the map id equals an axis channel, only two tokens result.
        void Add(string? raw)
        {
            var normalized = NormalizeKey(raw);
            if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized))
                result.Add(normalized);
        }

        Add(ActiveGrid.AxisX?.ChannelId);
        Add(ActiveGrid.AxisY?.ChannelId);
        Add(map.MapId);

        return result;
    }

    private List<string> GetGraphTimelineTokens()
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only enabled graph rows are included, in their listed order, with duplicates and blank
        // keys dropped.
        foreach (var row in GraphChannels)
        {
            if (!row.Enabled) continue;
            var token = NormalizeKey(row.ChannelKey);
            if (string.IsNullOrWhiteSpace(token)) continue;
            if (seen.Add(token)) result.Add(token);
        }

        return result;
    }

    private double? ResolveTimelineTokenValue(
        string token,
        Dictionary<string, double?> row,
        Dictionary<string, double?> cache,
        HashSet<string> activeTokens,
        Dictionary<string, double?> formulaScratch)
    {
        // Resolution order is: the row cache, then the in-progress guard, then a raw column in the
        // row, then a workspace map. Every outcome is written to the cache.
        var normalized = NormalizeKey(token);
        if (cache.TryGetValue(normalized, out var cached)) return cached;
        // A token that is already being resolved returns null. This stops a map that refers back
        // to itself from recursing forever.
        if (activeTokens.Contains(normalized)) return null;

        // A raw column takes priority over a map with the same normalised key.
        if (row.TryGetValue(normalized, out var raw))
        {
            // Non-finite values such as NaN or infinity are stored as null, so every series holds
            // either finite numbers or null.
            cache[normalized] = IsFiniteNumber(raw) ? raw : null;
            return cache[normalized];
        }

        var map = WorkspaceMaps.FirstOrDefault(m => NormalizeKey(m.MapId) == normalized);
        if (map is null)
        {
            // Unknown tokens are cached as null so later lookups in the same row skip the map
            // search.
            cache[normalized] = null;
            return null;
        }

        activeTokens.Add(normalized);
        double? value;
        if (map.SourceKind == MapSourceKind.LogDerived && !string.IsNullOrWhiteSpace(map.LogValueChannelId))
        {
            // A log-derived map reads its value channel straight from the row. TryGetValue leaves
            // value null when the channel is absent.
            row.TryGetValue(NormalizeKey(map.LogValueChannelId), out value);
        }
        else
        {
            // Any other map is read from the grid cell that this row's axis values fall into.
            value = GetMapCellValueForRow(map, row);
        }

        activeTokens.Remove(normalized);
        // The active mark is removed before caching, so the guard applies only while this token's
        // resolution is in progress.
        cache[normalized] = IsFiniteNumber(value) ? value : null;
        return cache[normalized];
    }

    private double? GetMapCellValueForRow(MapDefinition map, Dictionary<string, double?> row)
    {
        if (_cells.Length == 0 || ActiveGrid.AxisX == null || ActiveGrid.AxisY == null) return null;
        var xAxis = ActiveGrid.AxisX.Breakpoints;
        var yAxis = ActiveGrid.AxisY.Breakpoints;
        if (xAxis is null || yAxis is null || xAxis.Count == 0 || yAxis.Count == 0) return null;

        var xCh = NormalizeKey(ActiveGrid.AxisX.ChannelId);
        var yCh = NormalizeKey(ActiveGrid.AxisY.ChannelId);
        if (!row.TryGetValue(xCh, out var xRaw) || !row.TryGetValue(yCh, out var yRaw)) return null;
        if (!IsFiniteNumber(xRaw) || !IsFiniteNumber(yRaw)) return null;

        // A negative bin means the value did not fall in any bin, and the row then yields no cell
        // value.
        var xIdx = FindBin(xRaw!.Value, xAxis);
        var yIdx = FindBin(yRaw!.Value, yAxis);
        if (xIdx < 0 || yIdx < 0) return null;

        // ReverseY flips the row order. With 16 Y breakpoints, bin 0 maps to cell row 15.
        var rowIndex = ActiveGrid.ReverseY ? yAxis.Count - 1 - yIdx : yIdx;
        // Breakpoint counts are not assumed to match the cell array's size, so the index is
        // bounds-checked against the array itself.
        if (rowIndex < 0 || rowIndex >= _cells.GetLength(0) || xIdx < 0 || xIdx >= _cells.GetLength(1)) return null;
        return _cells[rowIndex, xIdx].GetLayerValue(map.MapId);
    }

    private string GetTimelineSeriesDisplayName(string token)
    {
        // Names are looked up in order: workspace map name, then math channel name, then the
        // original CSV header. If none match, the token itself is returned.
        var normalized = NormalizeKey(token);
        var map = WorkspaceMaps.FirstOrDefault(m => NormalizeKey(m.MapId) == normalized);
        if (map is not null) return map.Name;
        var math = MathChannels.FirstOrDefault(m => NormalizeKey(m.Name) == normalized);
        if (math is not null) return math.Name;
        if (_csvHeaderMap.TryGetValue(normalized, out var header)) return header;
        return token;
    }

    private void UpdateTimelineReadout()
    {
        TimelineReadoutItems.Clear();
        // Both the times and the snapshots are bounds-checked before indexing, so a stale cursor
        // just leaves the readout empty.
        if (!TimelineHasData || TimelineCursorIndex < 0 || TimelineCursorIndex >= _timelineTimes.Count ||
            TimelineCursorIndex >= _timelineSnapshots.Count)
            return;

        var snapshot = _timelineSnapshots[TimelineCursorIndex];
        var map = WorkspaceMaps.FirstOrDefault(m => m.MapId == SelectedMapLayer);
        // One cache serves every readout entry, so a map that appears twice is resolved once for
        // the cursor row.
        var cache = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var formulaCells = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Entries are deduplicated by display name, so the first entry with a given name wins.
        // Values show up to three decimals in invariant culture, for example 12.34567 becomes
        // "12.346", and null becomes a dash.
        void Add(string name, double? value, Brush color)
        {
            if (seen.Add(name)) TimelineReadoutItems.Add(new TimelineReadoutItemViewModel { Name = name, ValueText = value?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "—", Foreground = color });
        }

        void AddChannel(string? name, string? channelId)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(channelId)) return;
            snapshot.Row.TryGetValue(NormalizeKey(channelId), out var value);
            Add(name, value, Brushes.Black);
        }

        Add("Time", snapshot.Time, Brushes.Black);
        AddChannel(ActiveGrid.AxisX?.DisplayName, ActiveGrid.AxisX?.ChannelId);
        AddChannel(ActiveGrid.AxisY?.DisplayName, ActiveGrid.AxisY?.ChannelId);
        if (map is not null)
        {
            var value = ResolveTimelineTokenValue(map.MapId, snapshot.Row, cache, active, formulaCells);
            Add(map.Name, value, Brushes.Black);
        }

        // Lists every simple log-derived map, meaning one with a value channel and no formula.
        // Each uses its plotted series colour if it has one, otherwise black.
        foreach (var derived in WorkspaceMaps.Where(m => m.SourceKind == MapSourceKind.LogDerived && !UsesFormula(m) && !string.IsNullOrWhiteSpace(m.LogValueChannelId)))
        {
            var value = ResolveTimelineTokenValue(derived.MapId, snapshot.Row, cache, active, formulaCells);
            var color = _timelineSeries.FirstOrDefault(s => string.Equals(s.Key, NormalizeKey(derived.MapId), StringComparison.OrdinalIgnoreCase))?.Stroke
                        ?? Brushes.Black;
            Add(derived.Name, value, color);
        }
    }

    private void UpdateTimelineCursorCell()
    {
        // Every failure path below clears the whole overlay, so the cursor cell, the trail and the
        // path never disagree with each other.
        if (!Workspace.TimelineCursorEnabled)
        {
            ClearTimelineCursorOverlay();
            return;
        }

        if (!TimelineHasData || TimelineCursorIndex < 0 || TimelineCursorIndex >= _timelineSnapshots.Count)
        {
            ClearTimelineCursorOverlay();
            return;
        }

        if (_cells.Length == 0 || ActiveGrid.AxisX == null || ActiveGrid.AxisY == null ||
            string.IsNullOrWhiteSpace(ActiveGrid.AxisX.ChannelId) ||
            string.IsNullOrWhiteSpace(ActiveGrid.AxisY.ChannelId))
        {
            ClearTimelineCursorOverlay();
            return;
        }

        var xAxis = ActiveGrid.AxisX.Breakpoints;
        var yAxis = ActiveGrid.AxisY.Breakpoints;
        if (xAxis is null || yAxis is null || xAxis.Count == 0 || yAxis.Count == 0) { ClearTimelineCursorOverlay(); return; }

        var snapshot = _timelineSnapshots[TimelineCursorIndex];
        var xCh = NormalizeKey(ActiveGrid.AxisX.ChannelId);
        var yCh = NormalizeKey(ActiveGrid.AxisY.ChannelId);
        if (!snapshot.Row.TryGetValue(xCh, out var xRaw) || !snapshot.Row.TryGetValue(yCh, out var yRaw)) { ClearTimelineCursorOverlay(); return; }
        if (!IsFiniteNumber(xRaw) || !IsFiniteNumber(yRaw)) { ClearTimelineCursorOverlay(); return; }

        var xIdx = FindBin(xRaw!.Value, xAxis);
        var yIdx = FindBin(yRaw!.Value, yAxis);
        if (xIdx < 0 || yIdx < 0) { ClearTimelineCursorOverlay(); return; }

        var rowIndex = ActiveGrid.ReverseY ? yAxis.Count - 1 - yIdx : yIdx;
        if (rowIndex < 0 || rowIndex >= _cells.GetLength(0) || xIdx < 0 || xIdx >= _cells.GetLength(1)) { ClearTimelineCursorOverlay(); return; }

        // The previous cursor cell, trail and path are cleared before the new ones are set, so no
        // stale highlight survives a move.
        ClearTimelineCursorCell();
        ClearTimelineTailCells();
        SetTimelineCursorPath(Array.Empty<CellViewModel>());
        var cell = _cells[rowIndex, xIdx];
        var orderedPath = GetTimelinePathSequence(TimelineCursorIndex);

        _timelineCursorCell = cell;
        // The stored column is the display column, which can differ from the array column xIdx.
        TimelineCursorCellAt = (rowIndex, DisplayColumnX(xIdx));
        _timelineCursorCell.IsTimelineCursorCell = true;

        // Every cell in the path except the last is marked as trail. Distinct prevents a cell from
        // being added twice, and the cursor cell is skipped if the path revisits it. All trail
        // cells get the same distance of 1.
        foreach (var previous in orderedPath.Take(Math.Max(0, orderedPath.Count - 1)).Distinct())
        {
            if (ReferenceEquals(previous, _timelineCursorCell)) continue;
            previous.TimelineTrailDistance = 1;
            _timelineTailCells.Add(previous);
        }

        SetTimelineCursorPath(orderedPath);
    }

    private void ClearTimelineCursorCell()
    {
        // The cursor cell's flag is reset before the reference is dropped, so the cell does not
        // stay highlighted.
        if (_timelineCursorCell is not null)
        {
            _timelineCursorCell.IsTimelineCursorCell = false;
            _timelineCursorCell = null;
        }
    }

    /// <summary>Position of the timeline cursor cell as (row, display column), or null when none.</summary>
    public (int Row, int Column)? TimelineCursorCellAt { get; private set; }

    private void ClearTimelineCursorOverlay()
    {
        TimelineCursorCellAt = null;
        ClearTimelineCursorCell();
        ClearTimelineTailCells();
        SetTimelineCursorPath(Array.Empty<CellViewModel>());
    }

    private void ClearTimelineTailCells()
    {
        foreach (var cell in _timelineTailCells)
            cell.TimelineTrailDistance = -1; // tail glow off
        _timelineTailCells.Clear();
    }

    private List<CellViewModel> GetTimelinePathSequence(int cursorIndex)
    {
        var result = new List<CellViewModel>();
        // Returns an empty path when there is no workspace, no cursor or no snapshots.
        if (Workspace is null || cursorIndex < 0 || _timelineSnapshots.Count == 0) return result;

        // Walk from TimelineTailLength samples before the cursor up to the cursor, collecting the
        // cells the log passed through, oldest first.
        var length = Math.Max(0, Workspace.TimelineTailLength);
        // The start is clamped at 0. With a cursor of 3 and a tail length of 10, the walk covers
        // rows 0 to 3.
        var start = Math.Max(0, cursorIndex - length);

        CellViewModel? lastCell = null;
        for (var i = start; i <= cursorIndex; i++)
        {
            var cell = GetTimelineCellForSnapshot(_timelineSnapshots[i]);
            if (cell is null) continue;
            // Only consecutive repeats are merged; a cell the log leaves and later returns to
            // appears again in the path.
            if (ReferenceEquals(lastCell, cell)) continue; // coalesce re-sampled cells
            result.Add(cell);
            lastCell = cell;
        }
        return result;
    }

    private void SetTimelineCursorPath(IEnumerable<CellViewModel> path)
    {
        // The path is copied into the backing list and then a single change notification is
        // raised.
        _timelineCursorPath.Clear();
        _timelineCursorPath.AddRange(path);
        Raise(nameof(TimelineCursorPath));
    }

    /// <summary>The grid cell a timeline snapshot lands in (by its axis channels), or null when the active
    /// map's axes aren't resolvable for it.</summary>
    private CellViewModel? GetTimelineCellForSnapshot(TimelineSnapshot snapshot)
    {
        if (_cells.Length == 0 || ActiveGrid.AxisX == null || ActiveGrid.AxisY == null ||
            string.IsNullOrWhiteSpace(ActiveGrid.AxisX.ChannelId) ||
            string.IsNullOrWhiteSpace(ActiveGrid.AxisY.ChannelId))
            return null;

        var xAxis = ActiveGrid.AxisX.Breakpoints;
        var yAxis = ActiveGrid.AxisY.Breakpoints;
        if (xAxis is null || yAxis is null || xAxis.Count == 0 || yAxis.Count == 0) return null;

        var xCh = NormalizeKey(ActiveGrid.AxisX.ChannelId);
        var yCh = NormalizeKey(ActiveGrid.AxisY.ChannelId);
        if (!snapshot.Row.TryGetValue(xCh, out var xRaw) || !snapshot.Row.TryGetValue(yCh, out var yRaw)) return null;
        if (!IsFiniteNumber(xRaw) || !IsFiniteNumber(yRaw)) return null;

        var xIdx = FindBin(xRaw!.Value, xAxis);
        var yIdx = FindBin(yRaw!.Value, yAxis);
        if (xIdx < 0 || yIdx < 0) return null;

        // Uses the same ReverseY flip and bounds check as GetMapCellValueForRow and
        // UpdateTimelineCursorCell, so all three resolve a row to the same cell.
        var rowIndex = ActiveGrid.ReverseY ? yAxis.Count - 1 - yIdx : yIdx;
        if (rowIndex < 0 || rowIndex >= _cells.GetLength(0) || xIdx < 0 || xIdx >= _cells.GetLength(1)) return null;
        return _cells[rowIndex, xIdx];
    }
}
