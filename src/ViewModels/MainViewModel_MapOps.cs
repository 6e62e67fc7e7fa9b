/*
 * Part of the main view model that reads and writes map cell values, runs map tools over cell
 * rectangles, turns axis-value bounds into cell indices, manages map definitions and map actions,
 * and checks formula references and dependency cycles; it also holds helpers for log timing and
 * CSV/JSON export. Public operations report back through MapOpResult, which carries a success
 * flag, a message and optional data. Methods that touch cells hold the disposable from UseGrid for
 * the map's grid while they read _cells and ActiveGrid. Map definition changes call
 * ApplyWorkspaceDesignerChanges and push undo/redo lambdas onto UndoHistory that act on the same
 * instance.
 */
namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel
{
    // The loaded CSV's Time column values.
    private (string? col, System.Collections.Generic.List<double> times) LogTimes()
    {
        // Returns a null column name with an empty list when no CSV log is loaded or no header
        // normalizes to "time"; otherwise the first such header wins.
        var times = new System.Collections.Generic.List<double>();
        if (_csvLog == null) return (null, times);
        var col = _csvLog.Headers.FirstOrDefault(h => NormalizeKey(h) == "time");
        if (col == null) return (null, times);
        // Rows with no value in the time column are skipped, so the list can be shorter than the
        // row count.
        foreach (var row in _csvLog.Rows)
            if (row.TryGetValue(col, out var v) && v.HasValue) times.Add(v.Value);
        return (col, times);
    }

    /// <summary>
    /// Estimates the sample rate from the median positive interval. Example: times 0, 0.01, 0.02,
    /// 0.06 give sorted deltas 0.01, 0.01, 0.04, so the median is 0.01, the rate is 100 Hz, the
    /// period is 10 ms, and the gap flag is true because 0.04 exceeds 3 × 0.01.
    /// </summary>
    private static (double? hz, double? periodMs, bool gap) ComputeRate(System.Collections.Generic.List<double> times)
    {
        if (times.Count < 2) return (null, null, false);
        var deltas = new System.Collections.Generic.List<double>(times.Count);
        // Zero or negative steps, from repeated or out-of-order timestamps, are dropped so they
        // can't pull the median to zero.
        for (int i = 1; i < times.Count; i++) { var dt = times[i] - times[i - 1]; if (dt > 0) deltas.Add(dt); }
        if (deltas.Count == 0) return (null, null, false);
        deltas.Sort();
        // With an even count this picks the upper middle, e.g. index 2 of four deltas.
        var median = deltas[deltas.Count / 2];
        var hz = median > 0 ? 1.0 / median : 0;
        // A gap is reported when the longest interval is more than three times the median.
        return (Round(hz, 3), Round(median * 1000, 3), deltas[^1] > median * 3);
    }

    // ===================== data extraction (formats) =====================
    private static string BuildCsv(LogExtract ex)
    {
        var sb = new System.Text.StringBuilder();
        // The header row goes through CsvField so column names with commas or quotes stay one
        // field.
        sb.Append(string.Join(",", ex.Columns.Select(CsvField))).Append('\n');
        foreach (var row in ex.Rows)
        {
            for (int i = 0; i < row.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // A missing value leaves the field empty between commas; present values use the
                // "R" format with the Inv formatter. Rows end with a bare '\n'.
                if (row[i].HasValue) sb.Append(row[i]!.Value.ToString("R", Inv));
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
    /// <summary>
    /// The JSON property names are fixed by the anonymous object: columns, sampleRateHz, note,
    /// rows.
    /// </summary>
    private static string BuildJson(LogExtract ex) =>
        System.Text.Json.JsonSerializer.Serialize(new { columns = ex.Columns.ToArray(), sampleRateHz = ex.SampleRateHz, note = ex.Note, rows = ex.Rows });
    /// <summary>
    /// Quotes a field only when it holds a comma or a double quote, doubling inner quotes: a"b
    /// becomes "a""b".
    /// </summary>
    private static string CsvField(string s) => s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    /// <summary>
    /// Joins note fragments with "; ", with no separator when the note is still empty.
    /// </summary>
    private static string Append(string note, string more) => note.Length == 0 ? more : note + "; " + more;
    /// <summary>
    /// NaN and infinities become 0 so rounded results stay finite.
    /// </summary>
    private static double Round(double v, int digits = 4) => double.IsFinite(v) ? Math.Round(v, digits) : 0;

    private static MapOpResult Fail(string msg) => new(false, msg, null);
    private static MapOpResult OkResult(string msg, object? data = null) => new(true, msg, data);

    /// <summary>
    /// Case-insensitive lookup that tries MapId first and then Name, so a map whose Name matches
    /// another map's MapId loses to that map; blank input gives null.
    /// </summary>
    private FuelMapTuner.Models.Workspace.MapDefinition? ResolveMap(string? idOrName) =>
        string.IsNullOrWhiteSpace(idOrName) ? null
            : (WorkspaceMaps.FirstOrDefault(m => string.Equals(m.MapId, idOrName, StringComparison.OrdinalIgnoreCase))
               ?? WorkspaceMaps.FirstOrDefault(m => string.Equals(m.Name, idOrName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Lists every map as id ('name'); used in the failure messages below.
    /// </summary>
    private string MapList() => string.Join(", ", WorkspaceMaps.Select(m => m.MapId + " ('" + m.Name + "')"));

    /// <summary>Show a map's overlay over the grid (agent setter — writes SelectedMapLayer).</summary>
    public bool ShowMapLayer(string idOrName)
    {
        var m = ResolveMap(idOrName);
        // Fails when the map is unknown or has a blank MapId, because SelectedMapLayer is keyed by
        // MapId.
        if (m == null || string.IsNullOrWhiteSpace(m.MapId)) return false;
        SelectedMapLayer = m.MapId;
        return true;
    }

    /// <summary>Snapshot of the map designer + actions.</summary>
    public object MapsAndActionsState() => new
    {
        maps = WorkspaceMaps.Select(m => new
        {
            id = m.MapId, name = m.Name, editable = m.IsEditable, kind = m.SourceKind.ToString(),
            formula = m.Formula, inverseFormula = m.InverseFormula, decimals = m.DecimalPlaces,
            grid = Workspace.GridOf(m).Summary
        }).ToArray(),
        actions = MapActions.Select(a => new { name = a.Name, targetMap = a.TargetMap, formula = a.Formula }).ToArray(),
        reverseY = Workspace?.ReverseYAxis ?? false
    };

    // ===================== map data operations =====================

    /// <summary>Read a map's grid size/axes + values (choosing the grid it's bound to).</summary>
    public MapOpResult ReadMapGrid(string mapId)
    {
        var map = ResolveMap(mapId);
        if (map == null) return Fail("No map '" + mapId + "'. Maps: " + MapList());
        // The grid the map is bound to stays selected for the rest of this method and is released
        // when the method returns.
        using var _ = UseGrid(Workspace.GridOf(map).Id);
        if (_cells == null || _cells.Length == 0) return Fail("No map grid is loaded.");
        int rows = _cells.GetLength(0), cols = _cells.GetLength(1);
        var xB = ActiveGrid.AxisX.Breakpoints; var yB = ActiveGrid.AxisY.Breakpoints;
        // Columns past the end of the X breakpoints get NaN instead of throwing.
        var xAxis = System.Linq.Enumerable.Range(0, cols).Select(x => x < xB.Count ? xB[x] : double.NaN).ToArray();
        // With ReverseY, row 0 reads the last breakpoint: for breakpoints [10, 20, 30], y = 0 uses
        // index 2, giving 30.
        var yAxis = System.Linq.Enumerable.Range(0, rows).Select(y => { int di = ActiveGrid.ReverseY ? (yB.Count - 1 - y) : y; return di >= 0 && di < yB.Count ? yB[di] : double.NaN; }).ToArray();
        // Indexed values[row][col]; an entry is null where the layer holds no value.
        var values = new double?[rows][];
        for (int y = 0; y < rows; y++)
        {
            values[y] = new double?[cols];
            for (int x = 0; x < cols; x++) values[y][x] = _cells[y, x].GetLayerValue(map.MapId);
        }
        return OkResult($"Read {map.MapId} ({cols}x{rows}).", new { id = map.MapId, name = map.Name, editable = map.IsEditable,
            kind = map.SourceKind.ToString(), formula = map.Formula, inverseFormula = map.InverseFormula,
            decimals = map.DecimalPlaces, cols, rows, grid = ActiveGrid.Summary, xAxis, yAxis, values });
    }

    /// <summary>Write a block of values into an editable map starting at cell (x0,y0).</summary>
    public MapOpResult SetMapRegion(string mapId, int x0, int y0, double?[][] values)
    {
        var map = ResolveMap(mapId);
        if (map == null) return Fail("No map '" + mapId + "'. Maps: " + MapList());
        // Only editable maps can be written; this is checked before any grid is selected.
        if (!map.IsEditable) return Fail("Map '" + map.MapId + "' isn't editable.");
        using var _ = UseGrid(Workspace.GridOf(map).Id);
        if (_cells == null || _cells.Length == 0) return Fail("No map grid is loaded.");
        if (values == null || values.Length == 0) return Fail("No values provided.");
        int rows = _cells.GetLength(0), cols = _cells.GetLength(1); int changed = 0;
        // changed is filled inside the lambda and read after RecordMapEdit returns, so the result
        // message relies on the lambda having run during that call.
        RecordMapEdit("Set " + map.MapId + " cells", () =>
        {
            _controllerMapId = map.MapId;
            for (int dy = 0; dy < values.Length; dy++)
            {
                // Null rows are skipped, and cells that fall outside the grid are dropped one by
                // one rather than failing the block.
                var row = values[dy]; if (row == null) continue;
                int yy = y0 + dy; if (yy < 0 || yy >= rows) continue;
                for (int dx = 0; dx < row.Length; dx++)
                {
                    // Example: in a 16-column grid, a 4-value row at x0 = 14 writes columns 14 and
                    // 15 and skips the other two.
                    int xx = x0 + dx; if (xx < 0 || xx >= cols) continue;
                    // Null entries in a row are also written and counted as changes.
                    _cells[yy, xx].SetLayerValue(map.MapId, row[dx], true); changed++;
                }
            }
            // Recomputes are scheduled only when at least one cell was written.
            if (changed > 0) { ScheduleHeatmapRecompute(0); ScheduleRecomputeMaps(50, "Set map cells"); }
        });
        // Returns a failure when every target cell fell outside the grid, even though values were
        // given.
        return changed > 0
            ? OkResult($"Set {changed} cells in {map.MapId} at ({x0},{y0}).")
            : Fail("Nothing written — the block fell outside the grid.");
    }

    /// <summary>Run a map tool over the cell rectangle (x0..x1, y0..y1). tool: smooth | interp_h | interp_v | smart_fill | increment | decrement | multiply. targetMapId defaults to the map tool's target layer.</summary>
    public MapOpResult RunMapToolRegion(string tool, string? targetMapId, (int X0, int X1, int Y0, int Y1) rect, double param)
    {
        // With no targetMapId, the target is the map tool's current target layer.
        var m = targetMapId != null ? ResolveMap(targetMapId) : ResolveMap(GetMapToolTargetLayer());
        if (m == null) return Fail("No target map '" + targetMapId + "'. Maps: " + MapList());
        if (!m.IsEditable) return Fail("Map '" + m.MapId + "' isn't editable.");
        // Spaces and underscores are removed and the text lowercased, so "interp_h" becomes
        // "interph" and "Smart Fill" becomes "smartfill".
        var t = tool.Replace(" ", "").Replace("_", "").ToLowerInvariant(); // smooth | interph/interp_horizontal | interpv/interp_vertical | smartfill/smart_fill | increment | decrement/subtract | multiply
        // These overrides point the selection tools at this map and rectangle; the finally below
        // clears them even for an unknown tool or an exception. The cell selection set on the next
        // line is not restored.
        _toolTargetOverride = m.MapId; _toolRegionOverride = rect;
        SetSelectedMapCells(RegionCells(rect));
        try
        {
            switch (t)
            {
                case "smooth": SmoothSelection(); break;
                case "interph": case "interpolatehorizontal": case "interphorizontal": InterpolateSelection(true); break;
                case "interpv": case "interpolatevertical": case "interpvertical": InterpolateSelection(false); break;
                // Smart fill only opens its UI, so the result reports StatusText rather than a
                // summary of the run.
                case "smartfill": OpenSmartFill(); break;
                case "increment": case "add": AdjustSelection(param); break;
                case "decrement": case "subtract": AdjustSelection(-param); break;
                case "multiply": MultiplySelection(param); break;
                // Returning from inside try still runs the finally, but the selection has already
                // been replaced.
                default: return Fail("Unknown tool '" + tool + "'. Use smooth | interp_h | interp_v | smart_fill | add | subtract | multiply.");
            }
        }
        finally { _toolRegionOverride = null; _toolTargetOverride = null; }
        return t == "smartfill" ? OkResult(StatusText)
            : OkResult($"Ran {t} on {m.MapId} region x[{rect.X0}-{rect.X1}] y[{rect.Y0}-{rect.Y1}].");
    }
    /// <summary>
    /// Bounds are inclusive and yield (row, col) pairs: (X0 0, X1 1, Y0 2, Y1 3) gives (2,0),
    /// (2,1), (3,0), (3,1). When X0 &gt; X1 or Y0 &gt; Y1, nothing is yielded.
    /// </summary>
    private static IEnumerable<(int r, int c)> RegionCells((int X0, int X1, int Y0, int Y1) r)
    {
        for (int y = r.Y0; y <= r.Y1; y++) for (int x = r.X0; x <= r.X1; x++) yield return (y, x);
    }

    /// <summary>
    /// Resolve a rectangle (in grid cell indices, or in axis-value bounds) to clamped cell indices.
    /// Axis bounds take precedence; value bounds snap to the enclosing bin; reverseY swaps vertical meaning.
    /// </summary>
    public (int X0, int X1, int Y0, int Y1)? ResolveRegion(
        int? x0, int? x1, int? y0, int? y1,
        double? xMin, double? xMax, double? yMin, double? yMax)
    {
        // Works on whichever grid is active when it is called, and returns null when no cells are
        // loaded.
        if (_cells == null || _cells.Length == 0) return null;
        int cols = _cells.GetLength(1), rows = _cells.GetLength(0);
        var xBp = ActiveGrid.AxisX.Breakpoints; var yBp = ActiveGrid.AxisY.Breakpoints;
        int cx0, cx1, cy0, cy1;
        // Value bounds win when either one is given and the axis has breakpoints; a missing bound
        // defaults to the first or last breakpoint, and FindBin snaps each bound to a bin index.
        if ((xMin != null || xMax != null) && xBp.Count > 0)
        {
            int a = FindBin(xMin ?? xBp[0], xBp), b = FindBin(xMax ?? xBp[^1], xBp);
            // Min/max ordering makes reversed value bounds give the same rectangle.
            cx0 = Math.Min(a, b); cx1 = Math.Max(a, b);
        }
        else { cx0 = x0 ?? 0; cx1 = x1 ?? (cols - 1); }
        if ((yMin != null || yMax != null) && yBp.Count > 0)
        {
            int a = FindBin(yMin ?? yBp[0], yBp), b = FindBin(yMax ?? yBp[^1], yBp);
            // Bin indices are flipped into row indices under ReverseY: with 8 breakpoints, bin 2
            // becomes row 5.
            int ia = ActiveGrid.ReverseY ? (yBp.Count - 1 - a) : a, ib = ActiveGrid.ReverseY ? (yBp.Count - 1 - b) : b;
            cy0 = Math.Min(ia, ib); cy1 = Math.Max(ia, ib);
        }
        else { cy0 = y0 ?? 0; cy1 = y1 ?? (rows - 1); }
        // Clamping keeps every index inside the grid, so out-of-range input shrinks to the edge
        // instead of failing.
        cx0 = Math.Clamp(cx0, 0, cols - 1); cx1 = Math.Clamp(cx1, 0, cols - 1);
        cy0 = Math.Clamp(cy0, 0, rows - 1); cy1 = Math.Clamp(cy1, 0, rows - 1);
        return (cx0, cx1, cy0, cy1);
    }

    // ===================== map management (add / edit / delete — validated + undoable) =====================

    /// <summary>Add a new map definition. grid (optional) binds it to that grid by its Name or Id; default = the main grid.</summary>
    public MapOpResult AddMap(string name, string? sourceKind, string? formula, string? inverseFormula, bool editable, int? decimalPlaces, string? logValueChannelId, bool saveContents, string? grid = null)
    {
        var target = FindGrid(grid);
        // FindGrid resolves the grid argument; on failure the message lists the known grid ids.
        if (target == null) return Fail("No grid '" + grid + "'. Grids: " + GridIds());
        // The new map goes one past the highest DisplayOrder: existing orders 0 and 3 give 4.
        int order = WorkspaceMaps.Count == 0 ? 0 : WorkspaceMaps.Max(a => a.DisplayOrder) + 1;
        var m = CreateWorkspaceMapDefinition(order);
        if (!string.IsNullOrWhiteSpace(name)) m.Name = name;
        // An unparseable sourceKind is ignored and the map keeps its created default.
        if (!string.IsNullOrWhiteSpace(sourceKind) && System.Enum.TryParse<FuelMapTuner.Models.Workspace.MapSourceKind>(sourceKind, true, out var sk)) m.SourceKind = sk;
        // Both formulas are checked; when only the inverse fails, its message replaces the empty
        // one in ferr. Tokens must name an existing MapId.
        if (!ValidateFormulaTokens(formula, out var ferr) || !ValidateFormulaTokens(inverseFormula, out ferr)) return Fail(ferr);
        if (formula != null) m.Formula = formula;
        if (inverseFormula != null) m.InverseFormula = inverseFormula;
        m.IsEditable = editable;
        // Decimal places are clamped to 0–3, so 5 becomes 3.
        if (decimalPlaces.HasValue) m.DecimalPlaces = Math.Clamp(decimalPlaces.Value, 0, 3);
        if (logValueChannelId != null) m.LogValueChannelId = logValueChannelId;
        m.SaveContentsToConfig = saveContents;
        // The main grid is stored as an empty GridId; other grids are stored by Id.
        m.GridId = target.IsMain ? "" : target.Id; // bind to the chosen grid (main → ungrouped/default)
        WorkspaceMaps.Add(m);
        ApplyWorkspaceDesignerChanges();
        // Undo removes this same instance and redo adds it back only if it is absent, so repeated
        // redo can't duplicate it.
        UndoHistory.Push("add map '" + m.Name + "'",
            () => { WorkspaceMaps.Remove(m); ApplyWorkspaceDesignerChanges(); },
            () => { if (!WorkspaceMaps.Contains(m)) WorkspaceMaps.Add(m); ApplyWorkspaceDesignerChanges(); });
        return OkResult($"Added map '{m.Name}' (MapId {m.MapId}) on {target.Id}.", new { mapId = m.MapId, name = m.Name, grid = target.Id });
    }

    /// <summary>Delete a map by MapId or Name.</summary>
    public MapOpResult DeleteMap(string mapId)
    {
        var map = ResolveMap(mapId);
        if (map == null) return Fail("No map '" + mapId + "'. Maps: " + MapList());
        // The old position is kept so undo can reinsert there, clamped to the list's count at undo
        // time.
        int idx = WorkspaceMaps.IndexOf(map);
        WorkspaceMaps.Remove(map);
        ApplyWorkspaceDesignerChanges();
        UndoHistory.Push("delete map '" + map.Name + "'",
            () => { if (!WorkspaceMaps.Contains(map)) WorkspaceMaps.Insert(Math.Clamp(idx < 0 ? WorkspaceMaps.Count : idx, 0, WorkspaceMaps.Count), map); ApplyWorkspaceDesignerChanges(); },
            () => { WorkspaceMaps.Remove(map); ApplyWorkspaceDesignerChanges(); });
        return OkResult($"Deleted map '{map.Name}' ({map.MapId}).");
    }

    /// <summary>Edit any part of a map definition. grid (optional) rebinds it to that grid by Name or Id; default = no change.</summary>
    public MapOpResult EditMap(string mapId, string? name, string? sourceKind, string? formula, string? inverseFormula,
        bool? editable, int? decimalPlaces, string? logValueChannelId, bool? saveContents, string? grid = null)
    {
        var map = ResolveMap(mapId);
        if (map == null) return Fail("No map '" + mapId + "'. Maps: " + MapList());
        // A null grid means no rebinding; a given but unknown grid fails before anything is
        // touched.
        var target = grid == null ? null : FindGrid(grid);
        if (grid != null && target == null) return Fail("No grid '" + grid + "'. Grids: " + GridIds());
        if (!ValidateFormulaTokens(formula, out var ferr) || !ValidateFormulaTokens(inverseFormula, out ferr)) return Fail(ferr);
        // The cycle check runs only when a new formula is given.
        if (formula != null && FormulaCreatesCycle(map.MapId, formula)) return Fail("That formula would create a dependency cycle involving [" + map.MapId + "].");
        // Snapshots before and after the edit decide whether anything changed and supply the undo
        // and redo states.
        var before = FuelMapTuner.Services.StateSnapshot.Capture(map);
        if (name != null) map.Name = name;
        if (!string.IsNullOrWhiteSpace(sourceKind) && System.Enum.TryParse<FuelMapTuner.Models.Workspace.MapSourceKind>(sourceKind, true, out var sk)) map.SourceKind = sk;
        if (formula != null) map.Formula = formula;
        if (inverseFormula != null) map.InverseFormula = inverseFormula;
        if (editable.HasValue) map.IsEditable = editable.Value;
        if (decimalPlaces.HasValue) map.DecimalPlaces = Math.Clamp(decimalPlaces.Value, 0, 3);
        if (logValueChannelId != null) map.LogValueChannelId = logValueChannelId;
        if (saveContents.HasValue) map.SaveContentsToConfig = saveContents.Value;
        if (target != null) map.GridId = target.IsMain ? "" : target.Id; // rebind (main → ungrouped/default)
        var after = FuelMapTuner.Services.StateSnapshot.Capture(map);
        // An edit that leaves every captured property unchanged fails and pushes no undo entry.
        if (FuelMapTuner.Services.StateSnapshot.ChangedNames(before, after).Count == 0) return Fail("Nothing to change.");
        ApplyWorkspaceDesignerChanges();
        UndoHistory.Push("edit map '" + map.Name + "'",
            () => { FuelMapTuner.Services.StateSnapshot.Restore(map, before); ApplyWorkspaceDesignerChanges(); },
            () => { FuelMapTuner.Services.StateSnapshot.Restore(map, after); ApplyWorkspaceDesignerChanges(); });
        return OkResult($"Edited map '{map.Name}' ({map.MapId}).");
    }

    // ===================== map actions =====================

    /// <summary>Run a map action by name.</summary>
    public MapOpResult RunMapActionByName(string name)
    {
        // Names match case-insensitively, and the first match wins when names repeat.
        var a = MapActions.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (a == null) return Fail("No map action '" + name + "'. Actions: " + string.Join(", ", MapActions.Select(x => x.Name)));
        RunAction(a);
        return OkResult($"Ran map action '{a.Name}' → {a.TargetMap}.");
    }

    /// <summary>Add a map action (name, target map, formula, optional icon).</summary>
    public MapOpResult AddMapAction(string name, string targetMap, string formula, string? icon)
    {
        if (string.IsNullOrWhiteSpace(name)) return Fail("name is required.");
        // Null target and formula become empty strings, and a blank icon gets a fixed default
        // string. Duplicate names are not rejected.
        var a = new MapAction { Name = name, TargetMap = targetMap ?? "", Formula = formula ?? "", Icon = string.IsNullOrWhiteSpace(icon) ? "\uE8D4" : icon };
        MapActions.Add(a);
        // Action list changes are not followed by ApplyWorkspaceDesignerChanges, unlike map
        // definition changes.
        UndoHistory.Push("add action '" + name + "'", () => MapActions.Remove(a), () => { if (!MapActions.Contains(a)) MapActions.Add(a); });
        return OkResult("Added map action '" + name + "'.");
    }

    /// <summary>Delete a map action by name.</summary>
    public MapOpResult DeleteMapAction(string name)
    {
        var a = MapActions.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (a == null) return Fail("No map action '" + name + "'.");
        int idx = MapActions.IndexOf(a);
        MapActions.Remove(a);
        UndoHistory.Push("delete action '" + name + "'", () => { if (!MapActions.Contains(a)) MapActions.Insert(Math.Clamp(idx < 0 ? MapActions.Count : idx, 0, MapActions.Count), a); }, () => MapActions.Remove(a));
        return OkResult("Deleted map action '" + name + "'.");
    }

    /// <summary>
    /// These token names are accepted in formulas without matching any map.
    /// </summary>
    private static bool IsSpecialFormulaToken(string tok) =>
        tok.Equals("SampleCount", StringComparison.OrdinalIgnoreCase) || tok.Equals("Samples", StringComparison.OrdinalIgnoreCase);

    // Every [token] must name a defined map (or a special formula/map token).
    private bool ValidateFormulaTokens(string? formula, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(formula)) return true;
        // Group 1 of each BracketToken match is the text inside the brackets, trimmed before
        // lookup.
        foreach (System.Text.RegularExpressions.Match m in BracketToken.Matches(formula))
        {
            var tok = m.Groups[1].Value.Trim();
            if (IsSpecialFormulaToken(tok) || IsSpecialMapToken(tok)) continue;
            // Only MapId is matched here, not Name, so a formula that names a map by its Name
            // fails.
            if (!WorkspaceMaps.Any(x => string.Equals(x.MapId, tok, StringComparison.OrdinalIgnoreCase)))
            {
                error = "Formula references unknown map [" + tok + "]. Maps: " + MapList();
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Collects the distinct MapIds a formula references, in the map's own casing; tokens that
    /// match no map are dropped.
    /// </summary>
    private System.Collections.Generic.List<string> MapRefsIn(string? formula)
    {
        var refs = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(formula)) return refs;
        foreach (System.Text.RegularExpressions.Match m in BracketToken.Matches(formula!))
        {
            var tok = m.Groups[1].Value.Trim();
            if (IsSpecialFormulaToken(tok)) continue;
            var d = WorkspaceMaps.FirstOrDefault(x => string.Equals(x.MapId, tok, StringComparison.OrdinalIgnoreCase));
            if (d != null && !refs.Contains(d.MapId, System.StringComparer.OrdinalIgnoreCase)) refs.Add(d.MapId);
        }
        return refs;
    }

    // DFS the proposed directed graph from mapId; true if following its dependencies comes back to mapId.
    private bool FormulaCreatesCycle(string mapId, string proposedFormula)
    {
        var graph = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.OrdinalIgnoreCase);
        // Builds the dependency graph from current formulas, then replaces the edited map's edges
        // with those of the proposed formula.
        foreach (var m in WorkspaceMaps) if (!string.IsNullOrWhiteSpace(m.MapId)) graph[m.MapId] = MapRefsIn(m.Formula);
        graph[mapId] = MapRefsIn(proposedFormula);
        // The visited set stops the search from looping on cycles that don't pass through mapId.
        var visiting = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        bool Dfs(string node)
        {
            if (!graph.TryGetValue(node, out var outs)) return false;
            foreach (var o in outs)
            {
                // Only a path back to mapId counts. Example: A uses B, B uses C, and C is proposed
                // to use A; the search from C reaches A, then B, then C, so it returns true.
                if (string.Equals(o, mapId, StringComparison.OrdinalIgnoreCase)) return true;
                if (visiting.Add(o) && Dfs(o)) return true;
            }
            return false;
        }
        return Dfs(mapId);
    }

    // ===================== grid axes =====================

    /// <summary>Snapshot of a grid's two axes and orientation.</summary>
    public static GridAxes AxesOf(FuelMapTuner.Models.Workspace.GridDefinition g)
    {
        // Breakpoints are copied with ToList, so the snapshot doesn't follow later edits to the
        // axis.
        AxisSpec Spec(FuelMapTuner.Models.Workspace.AxisDefinition a) =>
            new(a.ChannelId, a.Units, a.DisplayName, a.DecimalPlaces, a.IsLoadAxis, a.HighLoadAtLowEnd, a.Breakpoints.ToList());
        // GridAxes takes the Y reversal before the X reversal.
        return new GridAxes(Spec(g.AxisX), Spec(g.AxisY), g.ReverseY, g.ReverseX);
    }

    /// <summary>Names of the resamplable maps on a grid that hold at least one value.</summary>
    public System.Collections.Generic.List<string> MapsWithValuesOn(FuelMapTuner.Models.Workspace.GridDefinition g)
    {
        var names = new System.Collections.Generic.List<string>();
        using var _ = UseGrid(g.Id);
        // A grid with no cells gives an empty list.
        if (_cells.Length == 0) return names;
        // A map qualifies when IsResamplable accepts it, its MapId is not blank and at least one
        // cell holds a value; the method returns map Names, not MapIds.
        foreach (var m in MapsOnGrid(g.Id))
            if (IsResamplable(m) && !string.IsNullOrWhiteSpace(m.MapId) && _cells.Cast<CellViewModel>().Any(c => c.GetLayerValue(m.MapId).HasValue))
                names.Add(m.Name);
        return names;
    }
}
