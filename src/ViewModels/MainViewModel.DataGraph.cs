using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    // ======================================================================
    //  Multi-channel graph
    //
    //  The CSV viewer draws every enabled channel on ONE shared time axis.
    //  Per-channel state lives in GraphChannels (the column-list rows) and is
    //  persisted in the workspace's graph channel settings.
    // ======================================================================

    /// <summary>
    /// Increments whenever the CSV graph's drawing changes (the row-list edits
    /// themselves aren't observable). The view observes this and refreshes
    /// the graph.
    /// </summary>
    public int GraphRenderRevision
    {
        get { return _graphRenderRevision; }
        private set
        {
            if (_graphRenderRevision != value)
            {
                _graphRenderRevision = value;
                Raise(nameof(GraphRenderRevision));
            }
        }
    }

    /// <summary>Forces a graph redraw — for when the DATA behind the drawing changed
    /// while the drawing-affecting properties didn't.</summary>
    public void RequestGraphRender()
    {
        GraphRenderRevision++;
    }


    /// <summary>True while the log-data graph view is shown; toggling it
    /// refreshes the timeline for the selected map.</summary>
    public bool IsDataGraphViewActive
    {
        get { return _isDataGraphViewActive; }
        set
        {
            if (!Set(ref _isDataGraphViewActive, value)) return;
            RefreshTimelineForSelectedMap();
        }
    }

    /// <summary>Drops the cached channel metadata and statistics.</summary>
    private void InvalidateChannelMeta()
    {
        _channelMeta = null;
        _graphStats = null;
    }

    /// <summary>Caches the channel header parse ("Name (unit)" → name, unit)
    /// over the log headers plus every mapped signal; built once per load.</summary>
    private Dictionary<string, (string name, string unit)> ChannelMeta()
    {
        // The cache is rebuilt only after InvalidateChannelMeta. When no log is loaded, an empty
        // dictionary is cached.
        if (_channelMeta != null) return _channelMeta;
        var dict = new Dictionary<string, (string name, string unit)>(StringComparer.OrdinalIgnoreCase);
        if (_csvLog != null)
        {
            foreach (var header in _csvLog.Headers)
            {
                var (baseName, unit) = UnitConversion.ParseHeader(header);
                dict[NormalizeKey(header)] = (baseName, unit);
            }

            foreach (var id in MappedSignalIds())
            {
                var sig = FindSignal(id);
                // A mapped signal's id and unit override any entry parsed from a log header with
                // the same key.
                if (sig != null) dict[id] = (sig.Id, sig.Unit);
            }
        }

        _channelMeta = dict;
        return dict;
    }

    /// <summary>Normalized key of the log's time column.</summary>
    private string TimeChannelKey()
    {
        return NormalizeKey(TimeColumn() ?? "");
    }

    /// <summary>Raw log columns the mapping table doesn't already show.</summary>
    public IEnumerable<string> UnmatchedLogColumns()
    {
        var used = new HashSet<string>(MappingsForPreparedLog().Select(m => NormalizeKey(m.CsvColumn)),
            StringComparer.OrdinalIgnoreCase);
        return LogColumnFields.Where(c => !used.Contains(c) && !AvailableFields.Contains(c, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Rebuilds <see cref="GraphChannels"/> from the current channel
    /// set (available fields plus unmatched log columns), reusing existing
    /// rows by channel key and restoring the user's Enabled/DisplayUnit/AxisGroup
    /// choices from the workspace's <c>GraphChannels</c>. The time column gets
    /// no row.</summary>
    public void RefreshGraphChannels()
    {
        var meta = ChannelMeta();
        var existingRows = GraphChannels.ToDictionary(r => r.ChannelKey, r => r, StringComparer.OrdinalIgnoreCase);
        var settings = Workspace.GraphChannels
            .ToDictionary(g => NormalizeKey(g.ChannelId), g => g, StringComparer.OrdinalIgnoreCase);
        var timeKey = TimeChannelKey();

        /* Category order follows the workspace's signals; math and time
           channels are flagged as derived. */
        var categoryOrder = EffectiveSignals.Select(s => s.Category).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var derived = MathChannels.Select(m => NormalizeKey(m.Name))
            .Concat(TimeChannels.Select(c => NormalizeKey(c.OutputChannelName)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        /* Log columns no signal mapping reads are shown as RAW. */
        var rawColumns = UnmatchedLogColumns().Select(NormalizeKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

        /* TIME sorts first, then the signal categories in order, then
           derived, RAW and anything else. */
        int rank(string cat)
        {
            if (cat == "TIME") return 0;
            var orderIndex = categoryOrder.IndexOf(cat);
            if (orderIndex >= 0) return 1 + orderIndex;
            if (cat == "DERIVED") return categoryOrder.Count + 1;
            if (cat == "RAW") return categoryOrder.Count + 2;
            // This ranks unknown categories such as "CSV" last. Ties within a rank are broken by
            // name, ignoring case.
            return categoryOrder.Count + 3;
        }

        var eligible = AvailableFields.Concat(UnmatchedLogColumns())
            .Select(f =>
            {
                var k = NormalizeKey(f);
                var name = meta.TryGetValue(k, out var m) && !string.IsNullOrWhiteSpace(m.name)
                    ? m.name
                    : UnitConversion.ParseHeader(f).Item1;
                return (field: f, key: k, name);
            })
            .GroupBy(f => f.key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(f =>
            {
                string category;
                // Derived wins over RAW, which wins over TIME, which wins over the signal's own
                // category. A channel without a signal category falls into "CSV".
                if (derived.Contains(f.key)) category = "DERIVED";
                else if (rawColumns.Contains(f.key)) category = "RAW";
                else if (f.key == NormalizeKey(TimeSignalId)) category = "TIME";
                else
                {
                    var signalCategory = EffectiveSignals
                        .FirstOrDefault(s => string.Equals(NormalizeKey(s.Id), f.key, StringComparison.OrdinalIgnoreCase))?.Category;
                    category = string.IsNullOrEmpty(signalCategory) ? "CSV" : signalCategory;
                }

                return (f.field, f.name, ordered: f.name, category);
            })
            .OrderBy(f => rank(f.category)).ThenBy(f => f.ordered, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The list is cleared before rebuilding, which is why reused rows come from the snapshot
        // taken into "existingRows" above.
        GraphChannels.Clear();
        foreach (var (field, _, _, category) in eligible)
        {
            var key = NormalizeKey(field);
            // The log's own time column is the shared X axis, so it never becomes a plotted
            // channel. An empty time key matches nothing here.
            if (!string.IsNullOrEmpty(timeKey) && string.Equals(key, timeKey, StringComparison.OrdinalIgnoreCase)) continue;
            if (key == NormalizeKey(TimeSignalId)) continue;
            /* display name: the channel's known name, else the log's own field name */
            var displayName = meta.TryGetValue(key, out var cur) && !string.IsNullOrWhiteSpace(cur.name) ? cur.name : field;
            // A row is reused only while its display name is unchanged. If the name changed, the
            // row is rebuilt from the workspace settings, so a renamed channel picks up fresh
            // units and unit options.
            if (existingRows.TryGetValue(key, out var existing) && existing.DisplayName == displayName)
            {
                /* Keep the existing row object; only its category is
                   refreshed in place. */
                existing.Category = category;
                GraphChannels.Add(existing);
            }
            else
            {
                var sourceUnit = meta.TryGetValue(key, out var src) ? src.unit : "";
                var row = new GraphChannelRow
                {
                    ChannelKey = key, DisplayName = displayName,
                    SourceUnit = sourceUnit, DisplayUnit = sourceUnit,
                    UnitOptions = UnitConversion.FamilyUnits(sourceUnit),
                    Category = category,
                };
                // Rows with no saved setting keep their defaults and are never styled here. Their
                // slot is taken later, when the user checks them.
                if (settings.TryGetValue(key, out var setting))
                {
                    if (!string.IsNullOrWhiteSpace(setting.DisplayUnit)) row.DisplayUnit = setting.DisplayUnit;
                    row.AxisGroupId = setting.AxisGroupId ?? "";
                    row.Enabled = setting.Enabled;
                    // A saved slot is honoured only for enabled channels. Slot -1 marks
                    // "unassigned", so an enabled channel with no saved slot draws the lowest free
                    // slot now. That lookup sees only the rows added so far in this loop.
                    row.StyleSlot = setting.Enabled ? (setting.StyleSlot >= 0 ? setting.StyleSlot : NextStyleSlot()) : -1;
                    ApplyStyle(row);
                }
                row.PropertyChanged += GraphRow_PropertyChanged;
                GraphChannels.Add(row);
            }
        }
        RequestGraphRender();
    }

    private void GraphRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (!(sender is GraphChannelRow row)) return;
        if (e.PropertyName == nameof(GraphChannelRow.Enabled))
        {
            /* A newly checked channel takes the LOWEST free slot; unchecking
               frees its slot. */
            if (row.Enabled)
            {
                // A row that still holds a slot keeps it, so re-raising Enabled does not reshuffle
                // colours.
                if (row.StyleSlot < 0) row.StyleSlot = NextStyleSlot();
            }
            else
            {
                // Freeing the slot on uncheck is what lets NextStyleSlot hand the gap to the next
                // channel that gets checked.
                row.StyleSlot = -1;
            }
            // The style must be applied before persisting, because the saved ColorHex is read from
            // the row's brush.
            ApplyStyle(row);
            PersistGraphRow(row);
            MarkDirty();
            RequestGraphRender();
            if (IsDataGraphViewActive) RefreshTimelineForSelectedMap();
        }
        else if (e.PropertyName == nameof(GraphChannelRow.DisplayUnit) ||
                 e.PropertyName == nameof(GraphChannelRow.AxisGroupId))
        {
            PersistGraphRow(row);
            MarkDirty();
            RequestGraphRender();
        }
    }

    private void ApplyStyle(GraphChannelRow row)
    {
        var (brush, dash) = StyleForSlot(row.StyleSlot);
        row.Color = brush;
        row.DashArray = dash;
    }

    /// <summary>Single source of truth for channel styling: the palette
    /// colour for the slot, with a dash tier per extra pass through the
    /// palette; slot -1 = unassigned.</summary>
    public static (Brush brush, DoubleCollection dash) StyleForSlot(int slot)
    {
        if (slot < 0) return (Brushes.Transparent, null);
        // Slots beyond the palette length cycle the colours again with the next dash tier, and
        // every slot past the last tier reuses that tier. For example, with an eight-colour
        // palette, slot 10 gets colour 2 in dash tier 1.
        return (GraphPalette[slot % GraphPalette.Length], GraphDashTiers[Math.Min(slot / GraphPalette.Length, GraphDashTiers.Length - 1)]);
    }

    /// <summary>Lowest free slot across currently-enabled rows, starting at 0:
    /// gaps the operator made when unchecking stay free for the next check.</summary>
    private int NextStyleSlot()
    {
        // Only enabled rows count as occupying a slot. For example, with slots 0, 1 and 3 in use,
        // the result is 2.
        var used = new HashSet<int>(GraphChannels.Where(r => r.Enabled && r.StyleSlot >= 0).Select(r => r.StyleSlot));
        int slot = 0;
        while (used.Contains(slot)) slot++;
        return slot;
    }

    private static Brush BrushFromHex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is immutable and can be shared across the palette and the rows.
        b.Freeze();
        return b;
    }

    private void PersistGraphRow(GraphChannelRow row)
    {
        var key = NormalizeKey(row.ChannelKey);
        // A linear search is used so that lookups match however the stored id was cased or spelled
        // before normalising. A missing setting is created from the row's raw key.
        var setting = Workspace.GraphChannels.FirstOrDefault(g => NormalizeKey(g.ChannelId) == key);
        if (setting == null)
        {
            setting = new GraphChannelSetting { ChannelId = row.ChannelKey };
            Workspace.GraphChannels.Add(setting);
        }
        setting.Enabled = row.Enabled;
        setting.StyleSlot = row.StyleSlot;
        setting.DisplayUnit = row.DisplayUnit ?? "";
        setting.AxisGroupId = row.AxisGroupId ?? "";
        // Only solid brushes have a hex colour. Any other brush saves an empty string.
        setting.ColorHex = row.Color is SolidColorBrush b ? b.Color.ToString() : "";
    }

    /// <summary>Full time series + per-row values for one channel from the
    /// prepared log; missing cells are null.</summary>
    public (IReadOnlyList<double> xs, double?[] ys) GetGraphSeries(string channelKey)
    {
        var pl = EnsurePreparedLog();
        var key = NormalizeKey(channelKey);
        int rowCount = pl.Rows.Count;
        var ys = new double?[rowCount];
        for (int i = 0; i < rowCount; i++)
        {
            // Channels missing from a row yield null, so ys always has exactly one entry per
            // prepared-log row, aligned with Times.
            ys[i] = pl.Rows[i].TryGetValue(key, out var val) ? val : null;
        }

        return (pl.Times, ys);
    }

    /// <summary>Channel min/max for row pre-selection without extraction.</summary>
    public (double? min, double? max) GetChannelStats(string channelKey)
    {
        return GraphStats().TryGetValue(NormalizeKey(channelKey), out var s) ? ((double?)s.min, (double?)s.max) : (null, null);
    }

    /// <summary>Per-channel min/max over the prepared log, computed ONCE per
    /// load (Parallel.ForEach over row ranges, each task folding into a
    /// thread-local dictionary merged under a lock).</summary>
    private Dictionary<string, (double min, double max)> GraphStats()
    {
        if (_graphStats != null) return _graphStats;
        var stats = new Dictionary<string, (double min, double max)>(StringComparer.OrdinalIgnoreCase);
        var pl = EnsurePreparedLog();
        // The row range is split into chunks of 4096, and each task folds its chunks into its own
        // dictionary. Only the final merge takes the lock, so the per-row work never contends.
        if (pl.Rows.Count > 0)
        Parallel.ForEach(Partitioner.Create(0, pl.Rows.Count, 4096),
            () => new Dictionary<string, (double min, double max)>(StringComparer.OrdinalIgnoreCase),
            (range, _, local) =>
            {
                for (int r = range.Item1; r < range.Item2; r++)
                foreach (var kv in pl.Rows[r])
                {
                    // Null cells, NaN and infinities are skipped, so they cannot poison the
                    // min/max.
                    if (!kv.Value.HasValue || !double.IsFinite(kv.Value.Value)) continue;
                    double v = kv.Value.Value;
                    // This updates the tuple in place through a ref into the dictionary slot,
                    // which avoids a second lookup per cell. The ref is only valid until the next
                    // add to this same dictionary.
                    ref var cell = ref CollectionsMarshal.GetValueRefOrAddDefault(local, kv.Key, out bool exists);
                    // The first finite value seen for a key seeds both min and max. A channel with
                    // no finite values therefore never gets an entry, and GetChannelStats returns
                    // (null, null) for it.
                    if (!exists) cell = (v, v);
                    else
                    {
                        if (v < cell.min) cell.min = v;
                        if (v > cell.max) cell.max = v;
                    }
                }
                return local;
            },
            local =>
            {
                lock (stats)
                {
                    foreach (var kv in local)
                    {
                        // Each thread-local result is folded into the shared result by taking the
                        // min of mins and the max of maxes. This gives the same answer regardless
                        // of the order in which the chunks finish.
                        stats[kv.Key] = stats.TryGetValue(kv.Key, out var cur)
                            ? (Math.Min(cur.min, kv.Value.min), Math.Max(cur.max, kv.Value.max))
                            : kv.Value;
                    }
                }
            });
        _graphStats = stats;
        return stats;
    }

    /// <summary>Row index of a channel's extreme over the prepared log,
    /// else -1.</summary>
    public int GetChannelExtremumIndex(string channelKey, bool wantMax)
    {
        var pl = EnsurePreparedLog();
        var key = NormalizeKey(channelKey);
        int best = -1;
        // Starting from the infinity of the opposite sign means any finite value wins. Because the
        // comparison is strict, the earliest row is kept on ties.
        double bestV = wantMax ? double.NegativeInfinity : double.PositiveInfinity;
        for (int r = 0; r < pl.Rows.Count; r++)
        {
            if (!pl.Rows[r].TryGetValue(key, out var v) || !v.HasValue || !double.IsFinite(v.Value)) continue;
            bool better = wantMax ? v.Value > bestV : v.Value < bestV;
            if (better) { bestV = v.Value; best = r; }
        }

        return best;
    }

    /// <summary>A channel's value at one row of the prepared log, else null;
    /// no unit conversion.</summary>
    public double? GetChannelValueAt(string channelKey, int rowIndex)
    {
        var pl = EnsurePreparedLog();
        // An out-of-range index returns null rather than throwing.
        if (rowIndex < 0 || rowIndex >= pl.Rows.Count) return null;
        return pl.Rows[rowIndex].TryGetValue(NormalizeKey(channelKey), out var v) ? v : null;
    }

    // --- per-grid cell matrices ---

    /// <summary>The ACTIVE grid's cell matrix; an empty matrix while that grid
    /// has none yet.</summary>
    private CellViewModel[,] _cells
    {
        // An unknown grid id yields NoCells rather than adding an entry to the dictionary.
        // Assigning null also stores NoCells.
        get => _gridCells.TryGetValue(CurrentGridId, out var cells) ? cells : NoCells;
        set => _gridCells[CurrentGridId] = value ?? NoCells;
    }

    /// <summary>Grid id the ACTIVE grid is bound against: the top of the
    /// grid scope stack, else the display grid.</summary>
    private string CurrentGridId => _gridScope.Count > 0 ? _gridScope.Peek() : _displayGridId;

    /// <summary>The ACTIVE grid (the scoped grid while scoped, else the
    /// display grid).</summary>
    public GridDefinition ActiveGrid => Workspace.GridById(CurrentGridId);

    /// <summary>The grid the Tune-Tables display shows.</summary>
    public GridDefinition DisplayGrid => Workspace.GridById(_displayGridId);

    /// <summary>Temporarily make <paramref name="gridId"/> the active grid
    /// until the returned scope is disposed.</summary>
    private IDisposable UseGrid(string gridId)
    {
        // The pushed id is the resolved grid's own Id, not the argument, so lookups by
        // CurrentGridId use the workspace's spelling.
        _gridScope.Push(Workspace.GridById(gridId).Id);
        return new GridScope(this);
    }

    /// <summary>The id of the grid a map is cataloged on.</summary>
    private string GridIdOfMap(string mapId)
        => string.IsNullOrWhiteSpace(mapId) ? "Grid0"
            : Workspace?.GridOf(Workspace.Maps.FirstOrDefault(m => string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase))).Id
              ?? "Grid0";

    /// <summary>Scope to the grid a map lives on.</summary>
    private IDisposable UseGridOfMap(string mapId) => UseGrid(GridIdOfMap(mapId));

    /// <summary>Maps cataloged on the <paramref name="gridId"/> grid.</summary>
    private IEnumerable<MapDefinition> MapsOnGrid(string gridId)
        => WorkspaceMaps.Where(m => string.Equals(Workspace.GridOf(m).Id, gridId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Re-point the display grid at the layer being shown; true when
    /// it switched (the grid display — its headers and cells — must follow).
    /// Raises DisplayGrid so the widget re-binds its grid-typed properties.</summary>
    private bool UpdateDisplayGrid()
    {
        if (Workspace == null) return false;
        string gridId = GridIdOfMap(GetResolvedDisplayedMapLayer());
        // Comparing while ignoring case avoids a spurious switch, and the re-bind it would
        // trigger, when only the casing differs.
        if (string.Equals(gridId, _displayGridId, StringComparison.OrdinalIgnoreCase)) return false;
        _displayGridId = gridId;
        Raise(nameof(DisplayGrid));
        return true;
    }

    // --- grid designer ---

    /// <summary>Grid currently loaded into the designer editor; edits adopt
    /// the grid in place. SETTING null reverts to the main grid. Switching
    /// away applies the current axis text to the grid being left.</summary>
    public GridDefinition DesignerGrid
    {
        get => _designerGrid ?? Workspace.MainGrid;
        set
        {
            var target = value ?? Workspace.MainGrid;
            var currentGrid = DesignerGrid;
            // The current grid's forms are committed only when actually switching grids.
            // Re-selecting the same grid reloads its forms and drops any unapplied text. A failed
            // parse still switches, and the bad text is lost.
            if (!ReferenceEquals(currentGrid, target))
            {
                // apply the current grid's text fields BEFORE switching away from it
                CommitAxisFormsTo(currentGrid, updateStatusText: true);
            }
            _designerGrid = target;
            LoadAxisFormsFrom(target);
            Raise(nameof(DesignerGrid));
            Raise(nameof(DesignerGridIsMain));
            Raise(nameof(DesignerGridCanDelete));
            Raise(nameof(DesignerGridMaps));
            Raise(nameof(DesignerGridAxes));
        }
    }

    /// <summary>Designer header text — current axes + breakpoints per grid.</summary>
    public string DesignerGridAxes
    {
        get
        {
            static string Bps(List<double> bps) => bps.Count == 0 ? "none"
                : bps.Count <= 8 ? string.Join(", ", bps)
                : string.Join(", ", bps.Take(4)) + " … " + string.Join(", ", bps.Skip(bps.Count - 2));
            static string Axis(AxisDefinition d) => (string.IsNullOrWhiteSpace(d.ChannelId) ? "(no signal)" : d.ChannelId)
                + (d.Units.Length > 0 ? " " + d.Units : "")
                + (d.IsLoadAxis ? " (load)" : "") + ", " + d.Breakpoints.Count + ": " + Bps(d.Breakpoints);
            var g = DesignerGrid;
            return "X (columns): " + Axis(g.AxisX) + ", " + (g.ReverseX ? "highest" : "lowest") + " at the left\n"
                 + "Y (rows):    " + Axis(g.AxisY) + ", " + (g.ReverseY ? "highest" : "lowest") + " at the top";
        }
    }

    public bool DesignerGridIsMain => DesignerGrid.IsMain;
    public bool DesignerGridCanDelete => !DesignerGrid.IsMain && IsEditingAllowed;

    /// <summary>Cataloged maps that ride the designer grid.</summary>
    public string DesignerGridMaps
    {
        get
        {
            var assigned = WorkspaceMaps.Where(m => ReferenceEquals(Workspace.GridOf(m), DesignerGrid)).Select(m => m.Name).ToList();
            return assigned.Count == 0
                ? "No maps on this grid yet — pick it in the Maps tab's Grid column."
                : "Maps on this grid: " + string.Join(", ", assigned);
        }
    }

    /// <summary>Rebind the fly-out LIST from the workspace (after add/delete/rename).</summary>
    public void RefreshDesignerGrids()
    {
        DesignerGrids.Clear();
        foreach (var g in Workspace.AllGrids) { g.RefreshSummary(); DesignerGrids.Add(g); }
        // If the selected designer grid was deleted, the selection falls back to the main grid.
        if (_designerGrid != null && !DesignerGrids.Contains(_designerGrid)) _designerGrid = null;
        Raise(nameof(DesignerGrid));
        Raise(nameof(DesignerGridMaps));
        Raise(nameof(DesignerGridAxes));
    }

    private void LoadAxisFormsFrom(GridDefinition g)
    {
        AxisX.SelectedColumn = g.AxisX.ChannelId;
        AxisX.Units = g.AxisX.Units;
        AxisX.BreakpointsText = string.Join(Environment.NewLine, g.AxisX.Breakpoints);
        AxisY.SelectedColumn = g.AxisY.ChannelId;
        AxisY.Units = g.AxisY.Units;
        AxisY.BreakpointsText = string.Join(Environment.NewLine, g.AxisY.Breakpoints);
    }

    /// <summary>Parse the two AxisEditors into <paramref name="g"/>; a parse
    /// error blocks the apply and is reported. Returns false on a validation
    /// error.</summary>
    private bool CommitAxisFormsTo(GridDefinition g, bool updateStatusText)
    {
        var bX = AxisX.ParseBreakpoints(out var errX);
        var bY = AxisY.ParseBreakpoints(out var errY);
        // Neither axis is written unless both parse, so a grid is never left with one axis updated
        // and the other not.
        if (errX != null || errY != null)
        {
            if (updateStatusText) StatusText = g.Label + ": " + (errX ?? errY);
            return false;
        }
        g.AxisX.Breakpoints = bX;
        g.AxisY.Breakpoints = bY;
        g.RefreshSummary();
        return true;
    }

    /// <summary>Add a new catalog grid, seeded as a working copy of the
    /// DESIGNER grid (same ids/units/breakpoints — the operator edits from
    /// there, never a blank grid), and select it.</summary>
    public GridDefinition AddGrid(string description = null)
    {
        if (!RequireEditingAllowed()) return null;
        // Breakpoints are copied with ToList, so the new axis owns its own list.
        static AxisDefinition Copy(AxisDefinition c) => new AxisDefinition
        {
            AxisRole = c.AxisRole, ChannelId = c.ChannelId, DisplayName = c.DisplayName,
            Units = c.Units, DecimalPlaces = c.DecimalPlaces, IsLoadAxis = c.IsLoadAxis,
            HighLoadAtLowEnd = c.HighLoadAtLowEnd, Breakpoints = c.Breakpoints.ToList(),
        };
        var source = DesignerGrid;
        // The NEW grid gets its OWN axes (deep copies): it must never
        // share one mutable axis object with the opened grid, or editing
        // the new grid's breakpoints would silently change the breakpoints
        // of the grid it was copied from.
        CommitAxisFormsTo(source, updateStatusText: false); // carry unsaved edits to the opened grid first
        var g = new GridDefinition { Id = NewGridId(), Description = description?.Trim() ?? "",
            AxisX = Copy(source.AxisX), AxisY = Copy(source.AxisY),
            ReverseY = source.ReverseY, ReverseX = source.ReverseX };
        Workspace.Grids.Add(g);
        RefreshDesignerGrids();
        // Setting DesignerGrid commits the forms back into the source grid, which is unchanged
        // after the commit above. It then loads the new grid into the forms.
        DesignerGrid = g;
        MarkDirty();
        return g;
    }
}
