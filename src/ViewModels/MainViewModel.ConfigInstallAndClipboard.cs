/*
 * Maintains the main view model's cell grid and moves map data between that grid, a loaded
 * AppConfig and the clipboard. Filter and map-value edits go through the _recomputeSuppressed and
 * busy-flag checks before they schedule a recompute, so bulk work wrapped in a suppression scope
 * never triggers recomputes. Installing a config resets runtime state, unhooks old objects, copies
 * the config's collections, rebuilds the grid and then restores persisted map tables into the
 * rebuilt cells. Formula maps are evaluated cell by cell from each cell's own layer values,
 * cross-grid inputs, sample counts and per-map stats. _cells is read inside UseGrid scopes for the
 * grid a map belongs to, and _controllerMapId marks the editable map the user last changed so
 * recomputes do not overwrite it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>
    /// Ignored while a suppression scope is open, such as during config install. Expression and
    /// Enabled changes recompute the maps after 150 ms and redraw both scatter views. A Name change
    /// only reschedules the map recompute.
    /// </summary>
    private void CustomFilter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_recomputeSuppressed.IsActive) return;
        if (e.PropertyName == nameof(CustomFilterDefinition.Expression) ||
            e.PropertyName == nameof(CustomFilterDefinition.Enabled))
        {
            ScheduleRecomputeMaps(150, "Filter change: " + e.PropertyName);
            RequestScatterRender();
            RequestScatter3DRender();
        }
        else if (e.PropertyName == nameof(CustomFilterDefinition.Name))
        {
            ScheduleRecomputeMaps(150, "Filter change: " + e.PropertyName);
        }
    }
    /// <summary>
    /// Builds a yCount by xCount array indexed [row, col]. Every cell starts with a null layer for
    /// each map on the active grid. The whole build runs under suppression, so this seeding does
    /// not reach OnMapValueChanged.
    /// </summary>
    private void CreateEmptyMaps(int xCount, int yCount)
    {
        using (_recomputeSuppressed.Enter())
        {
        _cells = new CellViewModel[yCount, xCount];
        for (int row = 0; row < yCount; row++)
        {
            for (int col = 0; col < xCount; col++)
            {
                var cell = new CellViewModel(col, row);
                // The lookup runs each time the cell asks, so later changes to a map's
                // DecimalPlaces are picked up. A map id with no matching map falls back to 3
                // places.
                cell.GetDecimalPlaces = mapId =>
                    WorkspaceMaps.FirstOrDefault(m => m.MapId == mapId)?.DecimalPlaces ?? 3;
                foreach (var map in MapsOnGrid(ActiveGrid.Id))
                {
                    cell.SetLayerValue(map.MapId, null, true);
                }

                // The flags are checked when each change fires, not when the cell is created.
                // Changes made during suppression or while _isComputing is set are therefore
                // dropped.
                cell.OnValueChanged = mapId =>
                {
                    if (_recomputeSuppressed.IsActive || _isComputing) return;
                    OnMapValueChanged(mapId);
                };

                HookHeatmapOnCell(cell);
                _cells[row, col] = cell;
            }
        }
        }
    }

    /// <summary>
    /// Only edits to an editable map trigger a recompute, and unknown ids are ignored. The edited
    /// map becomes the controller map, which the formula pass skips so the user's values stay as
    /// typed.
    /// </summary>
    private void OnMapValueChanged(string mapId)
    {
        if (_recomputeSuppressed.IsActive || _isComputing || _isRecomputingMaps) return;

        var def = WorkspaceMaps.FirstOrDefault(m => m.MapId == mapId);
        if (def == null) return;

        if (def.IsEditable)
        {
            _controllerMapId = mapId;
            RequestRecomputeAfterEdit();
        }
    }

    /// <summary>
    /// Returns false when every grid is empty or there are no maps. Otherwise it returns true as
    /// soon as any map passes ShouldPersistMapContents, even if no usable saved table is then found
    /// for it.
    /// </summary>
    private bool ApplyPersistedWorkspaceMapsFromConfig(FuelMapTuner.Models.AppConfig cfg)
    {
        if (_gridCells.Values.All(g => g.Length == 0)) return false;
        if (Workspace?.Maps == null) return false;

        bool anyStored = false;
        using (_recomputeSuppressed.Enter())
        {
            foreach (var md in Workspace.Maps)
            {
                if (!ShouldPersistMapContents(md)) continue;

                anyStored = true;
                var persistedKey = GetPersistedMapKey(md);
                var saved = GetPersistedMapTable(cfg, persistedKey);
                // Saved tables with a non-positive width or height, or with no rows, are skipped
                // and leave the cells as they are.
                if (saved == null || saved.Width <= 0 || saved.Height <= 0 || saved.Rows.Count == 0) continue;

                var arr = saved.ToArray();
                // A blank MapId falls back to the map's Name, the same key rule
                // PersistWorkspaceMapsToConfig uses when reading the values back out.
                var mapId = string.IsNullOrWhiteSpace(md.MapId) ? md.Name : md.MapId;
                var grid = Workspace.GridOf(md);
                using (UseGrid(grid.Id))
                    ApplyArrayToCells(arr, (c, v) => c.SetLayerValue(mapId, v));
            }
        }

        return anyStored;
    }

    /// <summary>
    /// cfg.WorkspaceMapTables is emptied before writing, so maps not written in this call drop out
    /// of the config. The result is true once any map passes ShouldPersistMapContents, even when
    /// the next check then skips writing it.
    /// </summary>
    private bool PersistWorkspaceMapsToConfig(FuelMapTuner.Models.AppConfig cfg)
    {
        if (_gridCells.Values.All(g => g.Length == 0)) return false;
        if (Workspace?.Maps == null) return false;

        bool anyStored = false;
        cfg.WorkspaceMapTables.Clear();
        foreach (var md in Workspace.Maps)
        {
            if (!ShouldPersistMapContents(md)) continue;

            anyStored = true;
            // Only editable maps and ConfigStored maps have their cell values written.
            if (!md.IsEditable && md.SourceKind != MapSourceKind.ConfigStored) continue;
            var persistedKey = GetPersistedMapKey(md);
            var grid = Workspace.GridOf(md);
            using (UseGrid(grid.Id))
            {
                var mapId = string.IsNullOrWhiteSpace(md.MapId) ? md.Name : md.MapId;
                var arr = GetCellArray(c => c.GetLayerValue(mapId));
                var table = FuelMapTuner.Models.MapTable.FromArray(arr, md.DecimalPlaces);
                SetPersistedMapTable(cfg, persistedKey, table);
            }
        }
        return anyStored;
    }

    /// <summary>
    /// Takes a snapshot of the current _cells in the same [row, col] shape, one selector call per
    /// cell.
    /// </summary>
    private double?[,] GetCellArray(Func<CellViewModel, double?> selector)
    {
        int rows = _cells.GetLength(0);
        int cols = _cells.GetLength(1);
        var arr = new double?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                arr[r, c] = selector(_cells[r, c]);
        return arr;
    }

    /// <summary>
    /// Writes only where the array and the grid overlap. For example, a 10x12 array applied to an
    /// 8x16 grid writes 8 rows by 12 columns and leaves the rest of the grid untouched.
    /// </summary>
    private void ApplyArrayToCells(double?[,] a, Action<CellViewModel, double?> assign)
    {
        int rows = Math.Min(a.GetLength(0), _cells.GetLength(0));
        int cols = Math.Min(a.GetLength(1), _cells.GetLength(1));
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                assign(_cells[r, c], a[r, c]);
    }

    // =========================
    // CONFIG LOAD / SAVE
    // =========================
    /// <summary>
    /// Auto-load the most recently used config file on startup, if it still exists on disk.
    /// Silent on any failure — a broken/recently-deleted last config must never block startup.
    /// </summary>
    public void TryAutoLoadLastConfig()
    {
        try
        {
            var last = _userSettings.LastConfigPath;
            if (string.IsNullOrWhiteSpace(last)) return;
            if (!File.Exists(last)) return;
            // The status text is set only after the load returns without throwing.
            LoadConfigFromPath(last);
            StatusText = "Auto-loaded last config: " + Path.GetFileName(last);
        }
        catch
        {
            // swallow — startup stays at the empty default state
        }
    }

    /// <summary>
    /// Directory to show in Save/Load dialogs by default: the current config's folder if there
    /// is one, else the last-used config directory, else the user's Documents folder.
    /// </summary>
    private string GetPreferredConfigDirectory()
    {
        if (!string.IsNullOrWhiteSpace(CurrentConfigPath))
        {
            var dir = Path.GetDirectoryName(CurrentConfigPath);
            // The current config's folder is used only if it still exists. Otherwise the
            // remembered directory is tried, and finally Documents.
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)) return dir!;
        }
        if (!string.IsNullOrWhiteSpace(_userSettings.LastConfigDirectory) &&
            Directory.Exists(_userSettings.LastConfigDirectory))
            return _userSettings.LastConfigDirectory;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Uses the remembered CSV folder if it still exists. The Downloads fallback path is built
    /// without checking that it exists.
    /// </summary>
    private string GetPreferredCsvDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_userSettings.LastCsvDirectory) &&
            Directory.Exists(_userSettings.LastCsvDirectory))
            return _userSettings.LastCsvDirectory;
        // sensible fallback: the user's Downloads folder, not System32 / the app folder
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>
    /// The in-memory settings are updated even when saving them to disk throws, and that exception
    /// is discarded.
    /// </summary>
    private void RememberLastConfig(string path)
    {
        _userSettings.LastConfigPath = path;
        _userSettings.LastConfigDirectory = Path.GetDirectoryName(path);
        try { _userSettings.Save(); } catch { }
    }

    /// <summary>
    /// Only the folder is kept, and a failed save is ignored in the same way.
    /// </summary>
    private void RememberLastCsvDirectory(string path)
    {
        _userSettings.LastCsvDirectory = Path.GetDirectoryName(path);
        try { _userSettings.Save(); } catch { }
    }

    #region Shadow Timeline

    /// <summary>
    /// Replay state is cleared before loading a new config so CSV/timeline/readout state cannot
    /// leak between configs.
    /// </summary>
    private void ResetRuntimeStateForConfigLoad()
    {
        // The timers are stopped first so a pending recompute or heatmap tick cannot run against
        // state that is being cleared.
        _recomputeTimer?.Stop();
        _heatmapTimer?.Stop();

        _csvLog = null;
        ClearCsvState();
        _controllerMapId = null;
        // The busy flags are reset here because OnMapValueChanged and the cell callbacks return
        // early while they are set. A stale true left over from the previous config would silence
        // edits.
        _isRecomputingMaps = false;
        _isComputing = false;

        _timelineSeries.Clear();
        _timelineTimes.Clear();
        _timelineSnapshots.Clear();
        TimelineReadoutItems.Clear();
        TimelineCursorIndex = -1;
        TimelineHasData = false;
        TimelineStatusText = "Load a CSV file to show timeline data.";
        ClearTimelineCursorOverlay();

        // Notifies bindings that the timeline series and times changed after their backing lists
        // were cleared.
        Raise(nameof(TimelineSeries));
        Raise(nameof(TimelineTimes));
        CloseCsvCommand.RaiseCanExecuteChanged();
    }
    #endregion

    /// <summary>
    /// Detaches the property-changed hooks on the live workspace maps / filters / actions so a
    /// new config install starts with clean event wiring (the old objects are about to be
    /// discarded, and their handlers must not fire against the new install).
    /// </summary>
    private void UnhookConfigObjectEvents()
    {
        // Each tracking list is emptied after unsubscribing, so the next hook pass starts empty
        // and never unsubscribes the same object twice.
        foreach (var map in _hookedMaps)
            map.PropertyChanged -= Map_PropertyChanged;
        _hookedMaps.Clear();

        foreach (var filter in _hookedCustomFilters)
            filter.PropertyChanged -= CustomFilter_PropertyChanged;
        _hookedCustomFilters.Clear();

        foreach (var action in _hookedMapActions)
            action.PropertyChanged -= MapAction_PropertyChanged;
        _hookedMapActions.Clear();
    }

    /// <summary>Load a config JSON from <paramref name="path"/> and record it as this tune's config file.</summary>
    private void LoadConfigFromPath(string path)
    {
        // Exceptions from AppConfig.Load propagate to the caller. TryAutoLoadLastConfig discards
        // them.
        LoadConfigFrom(FuelMapTuner.Models.AppConfig.Load(path), path: path);
    }

    /// <summary>Install an already-loaded AppConfig + the file path it came from.</summary>
    private void LoadConfigFrom(FuelMapTuner.Models.AppConfig cfg, string? path)
    {
        // Both dirty tracking and recompute are suppressed for the whole install. The dirty
        // baseline and the undo reset run after the scopes close, so they reflect the finished
        // install.
        using (_dirtySuppressed.Enter())
        using (_recomputeSuppressed.Enter())
        {
        ResetRuntimeStateForConfigLoad();
        UnhookConfigObjectEvents();

        // The map-tool target is read from the incoming config before the workspace is replaced.
        // It is cleared below and restored only after RebuildGridFromWorkspace, with selection
        // sync suppressed both times.
        var reqId = cfg.ProjectId;
        var prevMapTargetWorkspace = cfg.Workspace?.MapToolTargetMapId;
        CurrentConfigPath = path;
        AdoptProject(reqId, path);

        Workspace = cfg.Workspace ?? new FuelMapTuner.Models.Workspace.WorkspaceDefinition();
        // The try/finally makes sure an exception while setting these properties cannot leave
        // workspace selection sync switched off.
        _suppressWorkspaceSelectionSync = true;
        try
        {
            MapToolTargetMapId = null;
            Map3DTopMapId = Workspace.Map3DTopMapId;
            Map3DBottomMapId = Workspace.Map3DBottomMapId;
        }
        finally
        {
            _suppressWorkspaceSelectionSync = false;
        }

        // The axis editors take their channel, units and breakpoints from the config, with
        // breakpoints joined one per line. This happens before the ascending sort further down, so
        // the editor text keeps the config's order.
        if (cfg.Workspace?.AxisX != null)
        {
            AxisX.SelectedColumn = cfg.Workspace.AxisX.ChannelId;
            AxisX.Units = cfg.Workspace.AxisX.Units;
            AxisX.BreakpointsText = string.Join(Environment.NewLine, cfg.Workspace.AxisX.Breakpoints);
        }
        if (cfg.Workspace?.AxisY != null)
        {
            AxisY.SelectedColumn = cfg.Workspace.AxisY.ChannelId;
            AxisY.Units = cfg.Workspace.AxisY.Units;
            AxisY.BreakpointsText = string.Join(Environment.NewLine, cfg.Workspace.AxisY.Breakpoints);
        }

        Workspace.ReverseYAxis = cfg.Workspace?.ReverseYAxis ?? false;

        CustomFilters.Clear();
        foreach (var f in cfg.CustomFilters) CustomFilters.Add(f);
        MathChannels.Clear();
        foreach (var m in cfg.MathChannels) MathChannels.Add(m);
        TimeChannels.Clear();
        foreach (var tc in cfg.TimeChannels) TimeChannels.Add(tc);
        HookTimeChannelEvents();
        RefreshAlignmentChannels();
        HealthRules.Clear();
        // A null HealthRules or Macros list is treated as empty. CustomFilters, MathChannels and
        // TimeChannels are enumerated directly.
        foreach (var r in cfg.HealthRules ?? new List<HealthRuleDefinition>()) HealthRules.Add(r);
        AddStandardHealthRulesIfNone();
        Macros.Clear();
        foreach (var m in cfg.Macros ?? new List<MacroDefinition>()) Macros.Add(m);
        RefreshMacroButtons();
        LastHealthScan = null;  // stale — previous table/rules

        CellFilters = cfg.CellFilters ?? new CellFilterSettings();
        SmartFill = cfg.SmartFill ?? new SmartFillSettings();
        PowerSettings = cfg.PowerTorque ?? new PowerTorqueSettings();

        // Maps and SignalMappings are turned into ObservableCollections, copying their items when
        // deserialization produced another collection type.
        if (Workspace.Maps == null)
            Workspace.Maps = new System.Collections.ObjectModel.ObservableCollection<FuelMapTuner.Models.Workspace.MapDefinition>();
        else if (Workspace.Maps is not System.Collections.ObjectModel.ObservableCollection<FuelMapTuner.Models.Workspace.MapDefinition>)
            Workspace.Maps = new System.Collections.ObjectModel.ObservableCollection<FuelMapTuner.Models.Workspace.MapDefinition>(Workspace.Maps);

        if (Workspace.SignalMappings == null)
            Workspace.SignalMappings = new System.Collections.ObjectModel.ObservableCollection<FuelMapTuner.Models.Workspace.SignalMapping>();
        else if (Workspace.SignalMappings is not System.Collections.ObjectModel.ObservableCollection<FuelMapTuner.Models.Workspace.SignalMapping>)
            Workspace.SignalMappings = new System.Collections.ObjectModel.ObservableCollection<FuelMapTuner.Models.Workspace.SignalMapping>(Workspace.SignalMappings);

        // A config with no maps gets the default workspace maps.
        if (Workspace.Maps == null || Workspace.Maps.Count == 0)
            EnsureDefaultWorkspace();

        // Breakpoints are sorted ascending. For example, 3000, 1000, 2000 becomes 1000, 2000,
        // 3000.
        Workspace.AxisX.Breakpoints = Workspace.AxisX.Breakpoints
            .OrderBy(x => x)
            .ToList();
        Workspace.AxisY.Breakpoints = Workspace.AxisY.Breakpoints
            .OrderBy(x => x)
            .ToList();
        AttachWorkspaceEventHandlers();
        RefreshAvailabilityState();

        HookCustomFilterEvents();

        MapActions.Clear();
        if (cfg.MapActions != null)
            foreach (var ma in cfg.MapActions) MapActions.Add(ma);

        // The order matters: signal ids are canonicalized, the grid is rebuilt, the target map is
        // restored, and only then are persisted values applied.
        // ApplyPersistedWorkspaceMapsFromConfig returns early while every grid is still empty.
        CanonicalizeSignalIds();
        RebuildGridFromWorkspace();
        _suppressWorkspaceSelectionSync = true;
        try
        {
            MapToolTargetMapId = prevMapTargetWorkspace;
        }
        finally
        {
            _suppressWorkspaceSelectionSync = false;
        }
        ApplyPersistedWorkspaceMapsFromConfig(cfg);
        RefreshGridDisplay(false, null);
        // A config installed without a path, such as one already in memory, is not recorded as the
        // last config.
        if (path != null) RememberLastConfig(path);
        }

        ResetDirtyTrackingToCurrentConfig();
        UndoHistory.Clear();
    }

    /// <summary>
    /// Recomputes every formula map cell by cell. It returns early when every grid is empty, when
    /// there are no maps, or when no CSV is loaded and no cell holds any value.
    /// </summary>
    private void ApplyWorkspaceComputedMapFormulas()
    {
        if (_gridCells.Values.All(g => g.Length == 0)) return;
        if (Workspace?.Maps == null) return;

        if (_csvLog == null)
        {
            bool hasData = _gridCells.Values.Any(g => g.Cast<CellViewModel>().Any(c => c.GetAllValues().Values.Any(v => v.HasValue)));
            if (!hasData)
            {
                return;
            }
        }

        string? controllerMapId = _controllerMapId;

        // Non-editable formula maps are always recomputed. An editable formula map is skipped only
        // when its id matches the controller map, compared case-insensitively.
        var formulaMaps = Workspace.Maps
            .Where(UsesFormula)
            .Where(map => !map.IsEditable || string.IsNullOrWhiteSpace(controllerMapId) ||
                !string.Equals(map.MapId, controllerMapId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // One case-insensitive scratch dictionary is reused for every cell and cleared before each
        // one.
        var scratch = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);

        // [Map.Stat] pairs referenced by computed maps — stats come from the runtime (per cell
        // over its OWN recalculated formula cells), not from any CSV column.
        var statPairs = new List<(string Key, string MapId, string StatToken)>();
        // Stat tokens are collected once for all formula maps and deduplicated by their normalized
        // key. A token whose map part matches no workspace map is not added.
        foreach (var map in formulaMaps)
        {
            foreach (var tok in ExtractBracketNames(map.Formula))
            {
                if (CellFilterEngine.TrySplitStatToken(tok, out var mapPart, out var statToken))
                {
                    var source = WorkspaceMaps.FirstOrDefault(m =>
                        string.Equals(NormalizeKey(m.MapId), NormalizeKey(mapPart), StringComparison.OrdinalIgnoreCase));
                    var key = NormalizeKey(tok);
                    if (source != null && !statPairs.Any(t => t.Key == key))
                        statPairs.Add((key, source.MapId, statToken));
                }
            }
        }

        foreach (var map in formulaMaps)
        {
            // Maps whose normalized formula is blank are skipped and keep their current values.
            var expr = NormalizeFormula(map.Formula ?? string.Empty);
            if (string.IsNullOrWhiteSpace(expr)) continue;

            using (UseGrid(Workspace.GridOf(map).Id))
            {
                int rows = _cells.GetLength(0);
                int cols = _cells.GetLength(1);

                // Cross-grid inputs are fetched once per map and read at the same [r, c] as the
                // cell being computed. A null array gives a null input.
                var crossRaw = CrossGridInputs(map.Formula);

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        var cell = _cells[r, c];
                        double? value = null;
                        try
                        {
                            var raw = cell.GetAllValues();
                            // A cell with no values hits continue before SetLayerValue, so its
                            // previous value for this map stays in place.
                            if (raw == null || raw.Count == 0) continue;

                            // Later writes win on equal keys: the cell's own layers, then
                            // cross-grid inputs, then samplecount and samples, then the map stats.
                            scratch.Clear();
                            foreach (var kvp in raw)
                                scratch[NormalizeKey(kvp.Key)] = kvp.Value;

                            foreach (var (chKey, arr) in crossRaw)
                                scratch[chKey] = arr?[r, c];
                            // [MapId.samples] — THIS cell's own sample count.
                            scratch["samplecount"] = cell.SampleCount;
                            scratch["samples"] = cell.SampleCount;

                            foreach (var (key, mapId, statToken) in statPairs)
                                scratch[key] = CellFilterEngine.StatValue(cell.GetRuntimeStats(mapId), statToken, cell.SampleCount);

                            value = EvaluateFormula(expr, scratch, nullHandling: map.NullHandling);
                        }
                        catch (Exception ex)
                        {
                            // Any evaluation error writes null for that cell instead of stopping
                            // the pass.
                            value = null;
                        }

                        // The third argument is false while a map recompute pass is running.
                        cell.SetLayerValue(map.MapId, value, !_isRecomputingMaps);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Defaults to TreatAsZero for null inputs. The formula pass passes each map's own NullHandling
    /// instead.
    /// </summary>
    private double? EvaluateFormula(
        string formula,
        Dictionary<string, double?> row,
        bool expectBoolean = false,
        FuelMapTuner.Models.Workspace.FormulaNullHandling nullHandling = FuelMapTuner.Models.Workspace.FormulaNullHandling.TreatAsZero) =>
        _formulas.Evaluate(formula, row, expectBoolean, nullHandling);

    private string NormalizeFormula(string expr) => _formulas.Normalize(expr);

    private static List<string> ExtractBracketNames(string expression) =>
        FormulaEvaluator.ExtractTokens(expression);

    private static string NormalizeKey(string input) => ChannelKey.Normalize(input);

    private static bool IsFiniteNumber(double? value) => FormulaEvaluator.IsFiniteNumber(value);

    /// <summary>
    /// The flag is reset before the core runs, so a leftover true from an earlier paste cannot open
    /// the axis editor. The editor opens only after RecordMapEdit has returned.
    /// </summary>
    private void PasteMapFromClipboard()
    {
        RecordPasteStep();
        _editAxesAfterPaste = false;
        RecordMapEdit("Paste map", PasteMapFromClipboardCore);
        // "Edit axes" choice: the dialog has closed and the partial paste is undone by the edit
        // step above, so the user can fix the axes and then paste again.
        if (_editAxesAfterPaste)
        {
            _editAxesAfterPaste = false;
            EditDisplayedGridAxes();
        }
    }

    /// <summary>
    /// The guards run in a fixed order: editing allowed, grid present, then an editable selected
    /// layer. Each one stops with a status message before the clipboard is touched.
    /// </summary>
    private void PasteMapFromClipboardCore()
    {
        if (!RequireEditingAllowed())
        {
            return;
        }

        if (_cells.Length == 0)
        {
            StatusText = "No map grid yet.";
            return;
        }

        var mapDef = WorkspaceMaps.FirstOrDefault(m => m.MapId == SelectedMapLayer);
        if (!(mapDef?.IsEditable ?? false))
        {
            StatusText = "Paste is only allowed into editable maps.";
            return;
        }

        // Clipboard access can transiently throw if another process holds it open. Retry a few times.
        string? clipboardText = null;
        string? clipboardErr = null;
        // Makes up to 10 attempts, sleeping 50 ms after each COMException. Other exception types
        // are not caught here.
        for (int attempt = 0; attempt < 10 && clipboardText == null; attempt++)
        {
            try { clipboardText = System.Windows.Clipboard.GetText(); }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(50); }
        }

        if (clipboardText == null)
        {
            StatusText = "Unable to read clipboard text (another program is using the clipboard). Try again.";
            return;
        }

        // A null result means the clipboard could not be read, while an empty or whitespace result
        // means there is no text. Each gets its own message.
        if (string.IsNullOrWhiteSpace(clipboardText))
        {
            StatusText = "Clipboard is empty (no text).";
            return;
        }

        try
        {
            // The selected layer becomes the controller map before parsing, so it stays the
            // controller even if the paste is cancelled or fails.
            _controllerMapId = SelectedMapLayer;
            var parsed = GridPaste.Parse(clipboardText);

            // ---- Check the paste against the grid's axes (nothing is written until this passes).
            var selectionRect = GetSelectionRect();
            // Snapshots the selected layer. With ReverseX and 4 columns, the flipped array's
            // column 0 takes the snapshot's column 3.
            var target = GetCellArray(c => c.GetLayerValue(SelectedMapLayer));
            int targetCols = target.GetLength(1);
            if (ActiveGrid.ReverseX)
            {
                // Displayed columns are rightmost->leftmost; scratch stays left->right. Check against
                // that flip so the offer never loads data somewhere the tune doesn't have it.
                var flipped = new double?[target.GetLength(0), targetCols];
                for (int r = 0; r < target.GetLength(0); r++)
                for (int c = 0; c < targetCols; c++)
                    flipped[r, c] = target[r, targetCols - 1 - c];
                target = flipped;
            }

            // The selection anchor is (y0, column). Under ReverseX the column is mirrored, so with
            // 16 columns and x1 = 5 it becomes 10. With no selection the anchor is null.
            var result = PasteCheck.Analyze(parsed.Values,
                XByDisplayColumn(), YByDisplayRow(),
                target,
                selectionRect.HasValue ? (selectionRect.Value.y0, ActiveGrid.ReverseX ? targetCols - 1 - selectionRect.Value.x1 : selectionRect.Value.x0) : null,
                ActiveGrid.Id);

            // The user is asked only when the paste does not fit as is. The ConfirmPaste delegate
            // is used first, with the dialog as fallback.
            var choice = PasteChoice.Proposed;
            if (result.Outcome != PasteCheck.Outcome.Fits)
            {
                choice = ConfirmPaste?.Invoke(result, mapDef.Name) ??
                         PasteCheckWindow.Ask(System.Windows.Application.Current?.MainWindow, result, mapDef.Name);
            }

            // Cancel and EditAxes return before anything is written. AsCopied writes the untouched
            // clipboard values at their own position, and anything else writes the proposed
            // values.
            switch (choice)
            {
                case PasteChoice.Cancel:
                    StatusText = "Paste cancelled.";
                    return;
                case PasteChoice.EditAxes:
                    _editAxesAfterPaste = true;
                    StatusText = "Paste cancelled — edit the axes, then paste again.";
                    return;
                case PasteChoice.AsCopied:
                    WritePasted(result.AsCopied, result.AsCopiedRow, result.AsCopiedCol);
                    break;
                default: // Proposed
                    WritePasted(result.Values, result.Row, result.Col);
                    break;
            }

            // The display refreshes at once, and the recompute follows after 50 ms.
            RefreshGridDisplay(false, null);
            ScheduleRecomputeMaps(delayMs: 50, reason: "Paste");

            var wrote = choice == PasteChoice.AsCopied ? result.AsCopied : result.Values;
            // The full-map message is used only when the proposed paste fills the map. Otherwise
            // the size is given, for example "Pasted 3x4 into …". The first finding is appended
            // only for a Proposed paste.
            var note = result.FillsMap && choice != PasteChoice.AsCopied
                ? "Pasted into " + mapDef.Name
                : "Pasted " + wrote.GetLength(0) + "x" + wrote.GetLength(1) + " into " + mapDef.Name;
            if (result.HadAxisLabels && choice != PasteChoice.AsCopied) note += " (the table's axis labels were left out)";
            StatusText = note + (result.Findings.Count > 0 && choice == PasteChoice.Proposed
                ? ". " + result.Findings[0]
                : ".");
        }
        catch (System.Exception ex)
        {
            StatusText = "Paste failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies the inclusive selection, or the whole grid when nothing is selected, with tabs
    /// between columns and newlines between rows. The editing check runs before the copy step is
    /// recorded.
    /// </summary>
    public void CopyMapToClipboard()
    {
        if (!RequireEditingAllowed())
        {
            return;
        }

        RecordCopyStep();
        if (_cells.Length == 0)
        {
            StatusText = "No map grid yet.";
            return;
        }

        var rect = GetSelectionRect();
        int startR = rect?.y0 ?? 0;
        int endR = rect?.y1 ?? (_cells.GetLength(0) - 1);
        int startC = rect?.x0 ?? 0;
        int endC = rect?.x1 ?? (_cells.GetLength(1) - 1);

        var lines = new List<string>(Math.Max(1, (endR - startR) + 1));
        for (int r = startR; r <= endR; r++)
        {
            var parts = new string[Math.Max(1, (endC - startC) + 1)];
            for (int c = startC; c <= endC; c++)
            {
                var v = _cells[r, c].GetLayerValue(SelectedMapLayer);
                // Uses invariant culture with at most three decimals, so 12.34567 becomes
                // "12.346". Empty cells become empty fields.
                var s = v.HasValue ? v.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "";
                // Under ReverseX the columns are mirrored within the range. With startC = 2 and
                // endC = 5, column 2 goes to slot 3.
                parts[ActiveGrid.ReverseX ? (endC - c) : (c - startC)] = s;
            }

            lines.Add(string.Join("\t", parts));
        }

        try
        {
            System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, lines));
            StatusText = rect == null
                ? $"Copied {SelectedMapLayer} to clipboard (TAB-separated)."
                : $"Copied selected {SelectedMapLayer} cells to clipboard (TAB-separated).";
        }
        catch
        {
            // Any failure in Clipboard.SetText is reported only through the status text.
            StatusText = "Unable to write to clipboard.";
        }
    }

    /// <summary>
    /// Records the fill step and marks the selected layer as the controller map before writing.
    /// Every cell from EnumerateSelectedOrAll gets the same value on the selected layer, followed
    /// by one display refresh.
    /// </summary>
    public void FillSelectedCells(double value)
    {
        if (!RequireEditingAllowed())
        {
            return;
        }

        RecordFillStep(value);
        _controllerMapId = SelectedMapLayer;

        foreach (var c in EnumerateSelectedOrAll(onlySelected: false))
            c.SetLayerValue(SelectedMapLayer, value);

        RefreshGridDisplay(false, null);
    }
}
