/*
 * Handles workspace edits on the main view model: adding and removing maps, filters, math
 * channels, time channels and signal mappings, each gated by RequireEditingAllowed. It also reacts
 * to workspace and map property changes by raising dependent properties, marking the workspace
 * dirty and scheduling a delayed map recompute. When axes change, it rebuilds each grid's cell
 * arrays and carries user-entered map values across by MapId. The reentrancy flags
 * _isRebuildingGrid and _enforcingReportRole, together with _workspaceDesignerOpen, decide which
 * handlers act and which return early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    private void AddWorkspaceMap()
    {
        if (!RequireEditingAllowed()) return;
        // The new map's DisplayOrder is one past the current maximum, not the count. With orders 0
        // and 3 it gets 4, and with no maps it gets 0.
        var map = CreateWorkspaceMapDefinition(WorkspaceMaps.Count == 0 ? 0 : WorkspaceMaps.Max(m => m.DisplayOrder) + 1);
        WorkspaceMaps.Add(map);
        SelectedWorkspaceMap = map;
    }

    private void RemoveWorkspaceMap()
    {
        if (!RequireEditingAllowed()) return;
        if (SelectedWorkspaceMap == null)
        {
            return;
        }

        WorkspaceMaps.Remove(SelectedWorkspaceMap);
        SelectedWorkspaceMap = null;
    }

    public void RemoveSelectedFilter()
    {
        if (!RequireEditingAllowed()) return;
        if (SelectedCustomFilter == null)
        {
            return;
        }

        CustomFilters.Remove(SelectedCustomFilter);
        SelectedCustomFilter = null;
        // Unlike removing a map or signal mapping, removing a filter or math channel requests a
        // recompute.
        RequestRecomputeAfterEdit();
    }

    public void RemoveSelectedMathChannel()
    {
        if (!RequireEditingAllowed()) return;
        if (SelectedMathChannel == null)
        {
            return;
        }

        MathChannels.Remove(SelectedMathChannel);
        SelectedMathChannel = null;
        RequestRecomputeAfterEdit();
    }

    public void AddNewFilter()
    {
        if (!RequireEditingAllowed()) return;
        // The filter is created disabled with an empty expression. HookCustomFilterEvents runs
        // after the Add, so the new filter is already in CustomFilters when hooking happens.
        var f = new CustomFilterDefinition { Name = "New Filter", Description = "", Expression = "", Enabled = false };
        CustomFilters.Add(f);
        SelectedCustomFilter = f;
        HookCustomFilterEvents();
        ScheduleRecomputeMaps(50, "Filter added");
        MarkDirty();
    }

    public void AddNewMathChannel()
    {
        if (!RequireEditingAllowed()) return;
        // Math channels start enabled, unlike new filters and time channels.
        // RefreshAvailabilityState runs before the recompute is scheduled.
        var c = new MathChannelDefinition { Name = "NewChannel", Description = "", Expression = "", Enabled = true };
        MathChannels.Add(c);
        SelectedMathChannel = c;
        RefreshAvailabilityState();
        ScheduleRecomputeMaps(50, "Math channel added");
        MarkDirty();
    }

    public void AddNewTimeChannel()
    {
        if (!RequireEditingAllowed()) return;
        // The time channel is created disabled with no source. Unlike filters and math channels,
        // adding it neither schedules a recompute nor marks the workspace dirty.
        var t = new TimeChannelDefinition
        {
            OutputChannelName = "new_time_channel",
            Kind = TimeChannelKind.TimeDelay,
            SourceChannelId = "",
            Enabled = false
        };
        TimeChannels.Add(t);
        SelectedTimeChannel = t;
    }

    /// <summary>
    /// Plain-language description of what a time-based channel definition does, for the editor's
    /// preview box. For the RPM-based delay it also evaluates the velocity formula over the loaded
    /// log, so the actual delay range (in ms) shows up next to the numbers — which is the whole
    /// reason that mode exists: a fixed-ms delay is wrong by a wide margin across an RPM-swept
    /// pull, and this makes that concretely visible.
    /// </summary>
    public string GetTimeChannelPreview(TimeChannelDefinition tc)
    {
        // A null definition yields an empty string. A blank source yields a prompt whatever the
        // kind is.
        if (tc == null) return "";
        if (string.IsNullOrWhiteSpace(tc.SourceChannelId))
            return "Pick a source channel to preview.";

        switch (tc.Kind)
        {
            case TimeChannelKind.TimeDelay:
                if (tc.DelayMode == TimeDelayMode.FixedMilliseconds)
                    return $"Shifts [{tc.SourceChannelId}] forward by a fixed {tc.FixedDelayMs:0.#} ms.";
                return BuildRpmDelayPreview(tc);
            case TimeChannelKind.RateOfChange:
                return $"Change in [{tc.SourceChannelId}] per second over a {tc.WindowMs:0.#} ms window.";
            case TimeChannelKind.RollingAverage:
                return $"Mean of [{tc.SourceChannelId}] over a trailing {tc.WindowMs:0.#} ms window.";
            case TimeChannelKind.Difference:
                return $"[{tc.SourceChannelId}] now minus its value {tc.WindowMs:0.#} ms ago.";
            // Any kind not listed here gets an empty preview.
            default:
                return "";
        }
    }

    private string BuildRpmDelayPreview(TimeChannelDefinition tc)
    {
        // Velocity is rpm / VelocityConstant * 12, and the delay is SensorDistanceInches /
        // velocity * 1000. For example, with rpm 6000, constant 1000 and distance 36, velocity is
        // 72 and the delay is 500 ms. A velocity that is zero, negative or NaN gives 0.
        double DelayMs(double rpm)
        {
            double v = rpm / tc.VelocityConstant * 12.0;
            if (!(v > 0)) return 0;
            return tc.SensorDistanceInches / v * 1000.0;
        }

        string rpmKey = NormalizeKey(tc.RpmChannelId);
        double minRpm = double.PositiveInfinity, maxRpm = double.NegativeInfinity, sum = 0; int n = 0;
        // RPM statistics are gathered only when a log with rows is loaded and an RPM channel is
        // set. Rows come from the prepared log, looked up by the normalized key.
        if (_csvLog != null && _csvLog.Rows.Count > 0 && !string.IsNullOrWhiteSpace(rpmKey))
        {
            foreach (var row in EnsurePreparedLog().Rows)
            {
                // Rows where the channel is missing, null, NaN or infinite are skipped, so they
                // count neither toward the range nor toward the average.
                if (row.TryGetValue(rpmKey, out var r) && r.HasValue && double.IsFinite(r.Value))
                {
                    double v = r.Value;
                    if (v < minRpm) minRpm = v;
                    if (v > maxRpm) maxRpm = v;
                    sum += v; n++;
                }
            }
        }

        // If no usable RPM sample is found, the preview shows only the configured distance and
        // constant.
        if (n == 0)
        {
            return $"RPM-based delay: {tc.SensorDistanceInches:0.#} in @ const {tc.VelocityConstant:0.#} " +
                   $"(load a log to see ms range).";
        }

        double avgRpm = sum / n;
        // Higher RPM gives higher velocity and so a shorter delay. The maximum-RPM figure printed
        // first is therefore the smallest delay.
        return $"Delay ≈ {DelayMs(maxRpm):0.0} ms @ {maxRpm:0} rpm → {DelayMs(avgRpm):0.0} ms @ {avgRpm:0} avg → {DelayMs(minRpm):0.0} ms @ {minRpm:0} rpm.";
    }

    private void AddSignalMapping()
    {
        if (!RequireEditingAllowed()) return;
        var mapping = new SignalMapping { ChannelId = "", CsvColumn = "", Units = "" };
        WorkspaceSignalMappings.Add(mapping);
        SelectedSignalMapping = mapping;
    }

    private void RemoveSignalMapping()
    {
        if (!RequireEditingAllowed()) return;
        if (SelectedSignalMapping == null) return;
        WorkspaceSignalMappings.Remove(SelectedSignalMapping);
        SelectedSignalMapping = null;
    }

    private void Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While the workspace designer is open, workspace property changes are ignored entirely
        // and do not even mark the workspace dirty.
        if (_workspaceDesignerOpen)
        {
            return;
        }

        if (e.PropertyName == "ReverseYAxis")
        {
            // Rows are rebuilt using the Y breakpoints, so their order follows the new
            // ReverseYAxis setting.
            RefreshGridDisplay(rebuildRows: true, yBreakpoints: Workspace.AxisY.Breakpoints);
            MarkDirty();
        }
        else if (e.PropertyName == "TimelineTailLength")
        {
            Raise(nameof(TimelineTailLengthText));
            UpdateTimelineCursorCell();
            MarkDirty();
        }
        else if (e.PropertyName == "TimelineCursorEnabled")
        {
            Raise(nameof(TimelineCursorEnabled));
            UpdateTimelineCursorCell();
            MarkDirty();
        }
        else if (e.PropertyName == "TimeChannelId" ||
                 e.PropertyName == "TimeUnit")
        {
            Raise(nameof(TimeUnitDescription));
            InvalidatePreparedRows();
            ScheduleRecomputeMaps(50, "Time channel changed");
            MarkDirty();
        }
        else if (e.PropertyName == "Notes" ||
                 e.PropertyName == "AiSteps")
        {
            Raise(nameof(HasWorkspaceNotes));
            Raise(nameof(HasAiSteps));
            // The notes timestamp is not updated while dirty suppression is active, but MarkDirty
            // is still called.
            if (!_dirtySuppressed.IsActive)
            {
                // The timestamp is stored as a string in the "u" universal sortable pattern,
                // formatted with the invariant culture.
                Workspace.NotesUpdatedUtc = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
            }
            MarkDirty();
        }
        else if (e.PropertyName == "AxisX" ||
                 e.PropertyName == "AxisY")
        {
            // A changed axis reshapes the grids first, so the scheduled recompute runs against the
            // new cell layout.
            RebuildGridFromWorkspace();
            ScheduleRecomputeMaps(50, "Axis changed");
            MarkDirty();
        }
    }

    private void RebuildGridFromWorkspace()
    {
        // This guard makes nested calls made during a rebuild return immediately instead of
        // rebuilding again.
        if (_isRebuildingGrid)
            return;
        _isRebuildingGrid = true;
        try
        {
        EnsureDefaultWorkspace();
        RefreshWorkspaceCollectionsFromWorkspace();

        // Moved maps are captured before any cache is pruned or rebuilt, and restored only after
        // every grid has been rebuilt.
        var movedMaps = CaptureMovedMaps();

        // Remove stale grid cell caches for layouts that no longer exist.
        var validGridIds = Workspace.AllGrids.Select(g => g.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var staleKey in _gridCells.Keys.Where(k => !validGridIds.Contains(k)).ToList())
            _gridCells.Remove(staleKey);

        // Rebuild every layout (core + extensions) so per-layout cell caches stay in sync.
        foreach (var grid in Workspace.AllGrids.ToList())
        {
            // The capture, recreation and restore below all run inside the UseGrid scope for this
            // grid's id.
            using (UseGrid(grid.Id))
            {
                var breakpointsX = grid.AxisX?.Breakpoints;
                var breakpointsY = grid.AxisY?.Breakpoints;
                // The workspace axes set the size only when both have at least two breakpoints.
                // Otherwise the current size is kept, or 10x10 if there are no cells yet. For
                // example, 12 X breakpoints and 1 Y breakpoint keep the current size.
                var usedWorkspaceAxes = breakpointsX != null && breakpointsY != null &&
                    breakpointsX.Count >= 2 && breakpointsY.Count >= 2;

                // Dimension 1 of _cells is columns and dimension 0 is rows.
                var currentColumns = _cells != null && _cells.Length > 0 ? _cells.GetLength(1) : 10;
                var currentRows = _cells != null && _cells.Length > 0 ? _cells.GetLength(0) : 10;
                var cols = usedWorkspaceAxes ? breakpointsX!.Count : currentColumns;
                var rows = usedWorkspaceAxes ? breakpointsY!.Count : currentRows;

                // Values must be captured before CreateEmptyMaps replaces the cells, or they would
                // be lost.
                var capturedContents = CaptureUserEnteredMapContents();
                CreateEmptyMaps(cols, rows);
                RestoreMapContents(capturedContents);
            }
        }

        RestoreMovedMaps(movedMaps);
        RememberGridLayout();
        RefreshDesignerGrids();

        _gridRowsGridId = null;
        UpdateDisplayGrid();
        RefreshGridDisplay(true, null);
        RefreshTimelineForSelectedMap();
        }
        finally
        {
            // The guard is cleared even if the rebuild throws, so later rebuilds are not blocked
            // for good.
            _isRebuildingGrid = false;
        }
    }

    /// <summary>
    /// Records the in-flight contents of the user-entered maps in the active grid so the data
    /// survives a cell-by-cell rebuild when axis breakpoints change shape. Keyed by stable
    /// <c>MapId</c> rather than position, so layer order and CSV-mapping changes don't shuffle
    /// the recorded values onto the wrong layer.
    /// </summary>
    private Dictionary<string, double?[,]> CaptureUserEnteredMapContents()
    {
        var capturedContents = new Dictionary<string, double?[,]>(StringComparer.OrdinalIgnoreCase);
        // With no cells the result is an empty dictionary, which makes RestoreMapContents return
        // without doing anything.
        if (_cells == null || _cells.Length == 0) return capturedContents;
        foreach (MapDefinition map in MapsOnGrid(ActiveGrid.Id))
        {
            // Only user-entered maps with a MapId are captured. Because keys ignore case, MapIds
            // that differ only in case share one entry, and the later map in iteration order
            // overwrites the earlier one.
            if (map.SourceKind != MapSourceKind.UserEntered || string.IsNullOrWhiteSpace(map.MapId)) continue;
            capturedContents[map.MapId] = GetCellArray(cell => cell.GetLayerValue(map.MapId));
        }
        return capturedContents;
    }

    private void RestoreMapContents(Dictionary<string, double?[,]> captured)
    {
        // Values are reapplied by MapId onto the newly sized cells. ApplyArrayToCells is handed
        // the old array, which may have different dimensions than the new grid. notify keeps
        // restored values counted as user edits.
        if (_cells == null || _cells.Length == 0 || captured.Count == 0) return;
        foreach (MapDefinition map in MapsOnGrid(ActiveGrid.Id))
        {
            if (map.SourceKind != MapSourceKind.UserEntered || string.IsNullOrWhiteSpace(map.MapId)) continue;
            if (!captured.TryGetValue(map.MapId, out double?[,]? values)) continue;
            ApplyArrayToCells(values, (cell, value) => cell.SetLayerValue(map.MapId, value, notify: true));
        }
    }

    private bool TryUpdateWorkspaceAxisFromViewModel(bool updateStatusText)
    {
        // X is parsed first. On an X error, Y is never parsed and the designer grid is left
        // unchanged.
        var parsedX = AxisX.ParseBreakpoints(out string? xError);
        if (xError is not null)
        {
            if (updateStatusText) StatusText = xError;
            return false;
        }

        var parsedY = AxisY.ParseBreakpoints(out string? yError);
        if (yError is not null)
        {
            if (updateStatusText) StatusText = yError;
            return false;
        }

        // The designer breakpoints are assigned only after both axes parse, so they are never
        // half-updated.
        DesignerGrid.AxisX.Breakpoints = parsedX;
        DesignerGrid.AxisY.Breakpoints = parsedY;
        DesignerGrid.RefreshSummary();
        return true;
    }

    private void RefreshMapDependencies()
    {
        if (Workspace?.Maps == null) return;

        foreach (var map in Workspace.Maps)
        {
            // DependsOn is cleared on every refresh so that dropped references disappear. A blank
            // formula leaves it empty.
            map.DependsOn.Clear();
            if (string.IsNullOrWhiteSpace(map.Formula)) continue;

            foreach (var key in GetMapDependencies(map.Formula))
            {
                map.DependsOn.Add(key);
            }
        }
    }

    private void EnforceUniqueReportRole(MapDefinition? changed)
    {
        // Setting other maps' roles to None raises PropertyChanged back into Map_PropertyChanged,
        // which calls this method again. The flag and the None check both stop that recursion.
        if (_enforcingReportRole || changed == null || changed.ReportRole == MapReportRole.None) return;
        _enforcingReportRole = true;
        try
        {
            foreach (var m in WorkspaceMaps)
            {
                // Uniqueness holds per grid, and GridId is compared without regard to case. If a
                // map on grid "g1" takes a role already held by a map on "G1", that other map is
                // reset to None, while maps on other grids keep the role.
                if (!ReferenceEquals(m, changed) && m.ReportRole == changed.ReportRole &&
                    string.Equals(m.GridId, changed.GridId, StringComparison.OrdinalIgnoreCase))
                    m.ReportRole = MapReportRole.None;
            }
        }
        finally { _enforcingReportRole = false; }
    }

    private void HookMapEvents(IEnumerable<MapDefinition> maps)
    {
        List<MapDefinition> mapList = maps.ToList();
        // Maps are matched by reference. Any previously hooked map that is no longer in the list
        // is unsubscribed and dropped from _hookedMaps.
        foreach (MapDefinition old in _hookedMaps.Where(old => !mapList.Any(current => ReferenceEquals(current, old))).ToList())
        {
            old.PropertyChanged -= Map_PropertyChanged;
            _hookedMaps.Remove(old);
        }

        foreach (MapDefinition map in mapList)
        {
            // Removing the handler before adding it keeps a map from being subscribed twice when
            // HookMapEvents runs again.
            map.PropertyChanged -= Map_PropertyChanged;
            map.PropertyChanged += Map_PropertyChanged;
            if (!_hookedMaps.Any(old => ReferenceEquals(old, map))) _hookedMaps.Add(map);
            // Each hooked map is normalized with a null property name.
            NormalizeMapDefinition(map, null);
        }
    }

    private void Map_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While recompute is suppressed, map changes are ignored completely, including marking the
        // workspace dirty.
        if (_recomputeSuppressed.IsActive) return;

        if (e.PropertyName == nameof(MapDefinition.ReportRole))
        {
            // A report-role change only enforces uniqueness and marks the workspace dirty. It
            // skips the refreshes and the recompute below.
            EnforceUniqueReportRole(sender as MapDefinition);
            MarkDirty();
            return;
        }

        if (e.PropertyName == nameof(MapDefinition.GridId))
        {
            // Re-home changes which grid the role belongs to — re-check uniqueness there.
            EnforceUniqueReportRole(sender as MapDefinition);
        }

        // Changing Formula, LogValueChannelId or SourceKind renormalizes the map, passing the name
        // of the property that changed.
        if (sender is MapDefinition changedMap &&
            (e.PropertyName == nameof(MapDefinition.Formula) ||
             e.PropertyName == nameof(MapDefinition.LogValueChannelId) ||
             e.PropertyName == nameof(MapDefinition.SourceKind)))
        {
            NormalizeMapDefinition(changedMap, e.PropertyName);
        }

        if (e.PropertyName == nameof(MapDefinition.DecimalPlaces) && !_workspaceDesignerOpen)
        {
            RefreshGridDisplay(rebuildRows: false, yBreakpoints: null);
        }

        // The editable-map list is refreshed on every map change that gets this far.
        RefreshEditableWorkspaceMaps();
        if (e.PropertyName == nameof(MapDefinition.Formula) ||
            e.PropertyName == nameof(MapDefinition.MapId))
        {
            RefreshMapDependencies();
            RefreshActionTargetMapIds();
            RefreshMap3DMapOptions();
        }
        MarkDirty();
        // With the designer open, the change is marked dirty, but the timeline refresh and
        // recompute are deferred.
        if (_workspaceDesignerOpen) return;
        RefreshTimelineForSelectedMap();
        // Map edits use a 150 ms delay, while workspace-level changes in this file use 50 ms.
        ScheduleRecomputeMaps(150, "Map change: " + e.PropertyName);
    }
}
