using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    // Sets the report roles (Base / Edited / Data) of the given maps, which must all be on one grid.
    // A null id keeps that grid's current map for the role. Returns an error message, or null.
    public string ApplyReportRolesForMaps(string baseId, string editedId, string dataId)
    {
        // Null ids are dropped, so only the roles actually given decide which grid is the target.
        var ids = new[] { baseId, editedId, dataId }.Where(id => id != null).Select(id => id).ToList();
        // When all three ids are null, nothing changes and no error is returned.
        if (ids.Count == 0) return null;
        // A change report works on ONE grid's Base/Edited/Data, so they must all live on the same grid
        var grids = ids.Select(GridIdOfMap).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (grids.Count > 1)
            return "The Base, Edited and Data maps of one report must be on the same grid (each grid has its own): " +
                   string.Join(", ", ids.Select(id => MapName(id) + " is on " + GridIdOfMap(id))) + ".";
        // After the check above, there is exactly one grid, so grids[0] is the target for every
        // role.
        var target = Workspace.GridById(grids[0]);
        ApplyReportRoles(new[] { new ReportRoles(target.Id,
            baseId ?? MapWithRole(MapReportRole.Base, target)?.MapId,
            editedId ?? MapWithRole(MapReportRole.Edited, target)?.MapId,
            dataId ?? MapWithRole(MapReportRole.Data, target)?.MapId) });
        return null;
    }

    // One change report per report grid, built from a snapshot of the current workspace.
    public List<TuneChangeReport.Result> BuildTuneReportsFromConfig()
    {
        return ReportsFrom(BuildSnapshot(false));
    }

    // One report per report grid that has both a Base and an Edited map in the snapshot; the
    // RPM-on-X check runs in that grid's own context
    private List<TuneChangeReport.Result> ReportsFrom(AiSnapshot snap)
    {
        var results = new List<TuneChangeReport.Result>();
        foreach (var g in ReportGrids())
        {
            SnapGrid sg = snap.Grids.FirstOrDefault(s => s.Id == g.Id);
            SnapMap b = sg?.MapOf(MapReportRole.Base), e = sg?.MapOf(MapReportRole.Edited), d = sg?.MapOf(MapReportRole.Data);
            // Data may be null here. Only Base and Edited are required for a report.
            if (sg == null || b == null || e == null) continue; // nothing configured for this grid
            var bv = Jagged2D(b.Values);
            int hh = bv.GetLength(0), ww = bv.GetLength(1);
            // When there are no sample counts, counts is passed as null. Otherwise they are sized
            // to the Base grid: extra rows and columns are dropped, and missing ones stay 0.
            int[,] counts = sg.SampleCounts.Length > 0 ? JaggedInt2D(sg.SampleCounts, hh, ww) : null;
            var xAxis = new TuneChangeReport.AxisSpec { Name = sg.AxisX.Channel, Breakpoints = sg.AxisX.Breakpoints };
            var yAxis = new TuneChangeReport.AxisSpec { Name = sg.AxisY.Channel, Breakpoints = sg.AxisY.Breakpoints };
            bool xIsRpm;
            // The RPM check reads the current grid, so it runs inside this grid's UseGrid scope.
            // The scope is disposed right after the call.
            using (UseGrid(g.Id)) xIsRpm = DetectRpmOnX();
            // Data is optional. Without it the report gets an all-null grid the size of Base, and
            // the label says only the applied change is shown.
            var r = TuneChangeReport.Analyze(snap.Workspace, b.Name, e.Name, d?.Name ?? "(none, applied change only)",
                bv, Jagged2D(e.Values), d != null ? Jagged2D(d.Values) : new double?[hh, ww], counts, xAxis, yAxis,
                2, 2, xIsRpm);
            r.Grid = g.Label;
            results.Add(r);
        }
        return results;
    }

    private static double?[,] Jagged2D(double?[][] j)
    {
        // The width comes from the first row. Longer rows are cut to it, and shorter rows leave
        // their trailing cells null. For example, rows of 3, 2 and 4 values give a 3×3 grid with
        // [1,2] null.
        int h = j.Length, w = h > 0 ? j[0].Length : 0;
        var o = new double?[h, w];
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w && c < j[r].Length; c++)
                o[r, c] = j[r][c];
        return o;
    }

    /// <summary>
    /// The caller fixes the size to the Base map's, so the counts line up cell for cell even if the
    /// jagged input is ragged.
    /// </summary>
    private static int[,] JaggedInt2D(int[][] j, int h, int w)
    {
        var o = new int[h, w];
        for (int r = 0; r < h && r < j.Length; r++)
            for (int c = 0; c < w && c < j[r].Length; c++)
                o[r, c] = j[r][c];
        return o;
    }

    // Lets the app show a template chooser seeded with the suggestion; returns the choice made, or
    // null to cancel. When unset, the suggestion is used as is
    public Func<TemplateChoice, TemplateChoice> PickTemplate { get; set; }
    // Raised after File ▸ New: the new grids, and whether the reloaded log misses signals the setup needs
    public Action<IReadOnlyList<GridDefinition>, bool> AfterNewConfig { get; set; }

    public RelayCommand NewConfigCommand => _newConfigCommand ??= new RelayCommand(() => { NewConfig(); }, null);

    public bool OpeningLog { get; private set; }

    // The template to suggest for a log: the fuel system from the fuel model, else the one detected
    // from the signals, else throttle-based when there's TPS but no MAP; correction, secondary
    // injectors and a logged lambda target when the log carries those signals.
    public static TemplateChoice SuggestTemplate(ICollection<string> signalIds, string fuelModel)
    {
        // Ids are normalized both when the set is built and in Has(), so "tps" and "TPS" match.
        var ids = new HashSet<string>(signalIds.Select(ChannelKey.Normalize), StringComparer.OrdinalIgnoreCase);
        bool Has(string id) => ids.Contains(ChannelKey.Normalize(id));
        // Priority order: the profile's fuel model, then the model detected from the signals, then
        // TPS without MAP means AlphaN, and anything else means SpeedDensity.
        FuelSystem system = WorkspaceTemplates.FromFuelModel(fuelModel)
                            ?? WorkspaceTemplates.FromFuelModel(LogKindDetector.DetectFuelModel(ids))
                            ?? (Has("TPS") && !Has("MAP") ? FuelSystem.AlphaN : FuelSystem.SpeedDensity);
        // Trims win over closed loop when a log has both STFT/LTFT and CL_CORR. Secondary
        // injectors are offered only if the chosen system allows them.
        return new TemplateChoice(
            System: system,
            Correction: Has("STFT") || Has("LTFT") ? FuelCorrection.Trims : Has("CL_CORR") ? FuelCorrection.ClosedLoop : FuelCorrection.None,
            SecondaryInjectors: Has("INJ_SEC") && WorkspaceTemplates.AllowsSecondary(system),
            TargetFromLog: Has("LAMBDA_TARGET"),
            "");
    }

    /// <summary>
    /// With no log open, the suggestion is plain SpeedDensity with nothing extra.
    /// </summary>
    public TemplateChoice SuggestTemplate() => _csvLog is { }
        ? SuggestTemplate(MappedSignalIds().ToList(), ActiveLogProfile?.FuelModel)
        : new TemplateChoice(FuelSystem.SpeedDensity, FuelCorrection.None, false, false, "");

    // Replaces the configuration with a template after asking about unsaved changes, then reloads
    // the open logs. Returns true when a new configuration was actually loaded (false on cancel)
    public bool NewConfig()
    {
        // The pending cell edit is committed first so it counts toward the unsaved-changes check.
        CommitPendingGridEdit();
        // Only an explicit "no" cancels. If no confirm handler is set, the new configuration goes
        // ahead.
        if (HasUnsavedConfigChanges() && ConfirmLeaveUnsavedConfig?.Invoke() == false)
            return false;
        TemplateChoice suggested = SuggestTemplate();
        TemplateChoice choice = PickTemplate != null ? PickTemplate(suggested) : suggested;
        if (choice == null) return false;          // cancelled
        // The log paths are copied before the workspace is replaced, so the same logs are reloaded
        // into the new configuration.
        var csvs = _loadedCsvPaths.ToArray();
        NewConfigFromTemplate(choice);
        bool missingSignals = false;
        // Missing signals are checked only when there were logs and they reloaded. Otherwise the
        // flag stays false.
        if (csvs.Length > 0 && LoadCsvFromPaths(csvs))
            missingSignals = LogSetupMissingSignals().Count > 0;
        AfterNewConfig?.Invoke(Workspace.AllGrids.ToList(), missingSignals);
        MaybePromptProjectSwitch();
        return true;
    }

    // File ▸ New for the assistant: options left unset take the suggested values. Nothing is written;
    // the configuration stays unsaved until the user saves. Refuses over unsaved work unless
    // discardUnsaved is given
    public MapOpResult NewConfigFromTemplateAi(string system, string correction, bool? secondary, bool? targetFromLog, string name, bool discardUnsaved)
    {
        if (HasUnsavedConfigChanges() && !discardUnsaved)
            return Fail("The open configuration has UNSAVED changes. Ask the user: save first (prompt_user_save), or call again with discard_unsaved:true to lose them.");
        TemplateChoice suggested = SuggestTemplate();
        FuelSystem sys = suggested.System;
        if (!string.IsNullOrWhiteSpace(system))
        {
            string s = NormalizeKey(system);
            // A prefix of a fuel system's id matches, as does its exact title. The first entry in
            // Systems order wins, so a short prefix can match more than one id.
            var match = WorkspaceTemplates.Systems.FirstOrDefault(x => NormalizeKey(x.System.ToString()).StartsWith(s) || NormalizeKey(x.Title) == s);
            // A tuple with a null title is the FirstOrDefault default, which means no match.
            if (match.Title == null) return Fail($"Unknown fuel system '{system}'. One of: {string.Join(", ", WorkspaceTemplates.Systems.Select(x => x.System))}.");
            sys = match.System;
        }
        FuelCorrection corr = suggested.Correction;
        // Matching is case-insensitive and ignores spaces and hyphens, so "closed-loop" gives
        // ClosedLoop. An empty value keeps the suggested correction.
        if (!string.IsNullOrWhiteSpace(correction) && !Enum.TryParse(correction.Replace(" ", "").Replace("-", ""), true, out corr))
            return Fail("Unknown correction '" + correction + "'. One of: None, ClosedLoop, Trims.");
        var choice = new TemplateChoice(sys, corr,
            (secondary ?? suggested.SecondaryInjectors) && WorkspaceTemplates.AllowsSecondary(sys),
            targetFromLog ?? suggested.TargetFromLog, name ?? "");
        var csvs = _loadedCsvPaths.ToArray();
        NewConfigFromTemplate(choice);
        // Unlike NewConfig, this ignores whether the reload succeeded and doesn't report missing
        // signals.
        if (csvs.Length > 0) LoadCsvFromPaths(csvs);
        var grids = Workspace.AllGrids.Select(g => $"{g.Id}{(g.Description.Length > 0 ? " (" + g.Description + ")" : "")}: {g.AxisX.ChannelId} × {g.AxisY.ChannelId}{(g.RowFilter.Length > 0 ? ", rows where " + g.RowFilter : "")}").ToList();
        return OkResult($"New {WorkspaceTemplates.Title(sys)} configuration (correction {corr}" +
                        $"{(choice.SecondaryInjectors ? ", secondary injectors" : "")}, " +
                        $"target {(choice.TargetFromLog ? "from the log" : "typed in")}). " +
                        "Its axes start with typical breakpoints: ask the user to check them against their ECU's and change them with set_axes(grid:…) if needed. " +
                        "Then the starting fuel table goes in with map_set_cells. It's unsaved until the user saves (prompt_user_save). Read get_workspace_notes.",
            new { grids, maps = WorkspaceMaps.Select(m => $"{m.MapId} {m.Name} [{m.SourceKind}]").ToList() });
    }

    // Loads a configuration built from the template and adopts the workspace signals; it stays
    // marked unsaved until it's saved.
    public void NewConfigFromTemplate(TemplateChoice choice)
    {
        var grids = WorkspaceTemplates.Build(choice, id => FindSignal(id)?.Unit ?? "");
        LoadConfigFrom(grids, null);
        CurrentConfigPath = null;                 // no file yet; Save As creates it
        string note = AdoptWorkspaceSignals();
        // An empty signature never equals a computed one, so the configuration stays unsaved until
        // a real save.
        _savedConfigSignature = "";               // mark "never saved"
        IsDirty = true;
        StatusText = "New " + WorkspaceTemplates.Title(choice.System) + " configuration. Set the axes to your ECU's table, paste in your fuel table, then Save As." +
                     (note.Length > 0 ? " " + note : "");
    }

    // Undo / redo of workspace edits

    public RelayCommand UndoCommand { get; private set; }
    public RelayCommand RedoCommand { get; private set; }

    private void HookUndoRecording()
    {
        UndoCommand = new RelayCommand(() => { if (RequireEditingAllowed()) UndoHistory.Undo(); }, () => IsEditingAllowed && UndoHistory.CanUndo);
        RedoCommand = new RelayCommand(() => { if (RequireEditingAllowed()) UndoHistory.Redo(); }, () => IsEditingAllowed && UndoHistory.CanRedo);
        UndoHistory.PropertyChanged += delegate { UndoCommand.RaiseCanExecuteChanged(); RedoCommand.RaiseCanExecuteChanged(); };

        RecordCollection(TimeChannels, t => "time channel '" + t.OutputChannelName + "'");
        RecordCollection(CustomFilters, f => "filter '" + f.Name + "'");
        RecordCollection(MathChannels, m => "math channel '" + m.Name + "'");
        RecordCollection(ScatterPlots, p => "scatter '" + p.Name + "'");
        RecordCollection(ScatterPlots3D, p => "3D scatter '" + p.Name + "'");
        RecordCollection(HealthRules, h => "health rule '" + h.Name + "'");
        RecordCollection(Macros, m => "macro '" + m.Name + "'");
        // any macro added or removed refreshes the macro buttons
        Macros.CollectionChanged += delegate { RefreshMacroButtons(); };
    }

    private void RecordCollection<T>(ObservableCollection<T> col, Func<T, string> describe) where T : class
    {
        col.CollectionChanged += (_, e) =>
        {
            // Undo and redo themselves add and remove items. Without this guard they would push
            // new entries and corrupt the history.
            if (UndoHistory.IsApplying) return; // undo/redo machinery, not a user edit
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is { Count: > 0 })
            {
                // Only the first item of a change is recorded, so a multi-item add or remove is
                // undone only in part.
                var item = (T)e.NewItems[0];
                int idx = e.NewStartingIndex;
                UndoHistory.Push("create " + describe(item),
                    () => col.Remove(item),
                    () => { if (!col.Contains(item)) col.Insert(Math.Clamp(idx < 0 ? col.Count : idx, 0, col.Count), item); });
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems is { Count: > 0 })
            {
                var item = (T)e.OldItems[0];
                int idx = e.OldStartingIndex;
                UndoHistory.Push("delete " + describe(item),
                    () => { if (!col.Contains(item)) col.Insert(Math.Clamp(idx < 0 ? col.Count : idx, 0, col.Count), item); },
                    () => col.Remove(item));
            }
        };
    }

    // Edit sessions: the time channels, filters and math channels are snapshotted before an editor
    // opens; afterwards each object that changed gets its own undo entry.
    private void CaptureEditSessionSnapshots()
    {
        _editSessionSnap.Clear();
        foreach (var x in TimeChannels) _editSessionSnap[x] = StateSnapshot.Capture(x);
        foreach (var x in CustomFilters) _editSessionSnap[x] = StateSnapshot.Capture(x);
        foreach (var x in MathChannels) _editSessionSnap[x] = StateSnapshot.Capture(x);
    }

    private void RecordEditSessionDiffs()
    {
        foreach (var (obj, snapBefore) in _editSessionSnap)
        {
            // An object removed during the session is skipped, because its removal already has its
            // own collection entry.
            if (!EditObjectStillPresent(obj)) continue; // deleted in the editor → the collection entry covers it
            var snapAfter = StateSnapshot.Capture(obj);
            // Objects whose captured state didn't change get no entry, so an editor closed without
            // edits adds nothing.
            if (StateSnapshot.ChangedNames(snapBefore, snapAfter).Count == 0) continue;
            UndoHistory.Push("edit " + DescribeEditObject(obj),
                () => StateSnapshot.Restore(obj, snapBefore),
                () => StateSnapshot.Restore(obj, snapAfter));
        }
        // Cleared so a later session never diffs against stale snapshots.
        _editSessionSnap.Clear();
    }

    private bool EditObjectStillPresent(object o) => o switch
    {
        TimeChannelDefinition t => TimeChannels.Contains(t),
        CustomFilterDefinition f => CustomFilters.Contains(f),
        MathChannelDefinition m => MathChannels.Contains(m),
        _ => false
    };

    private static string DescribeEditObject(object o) => o switch
    {
        TimeChannelDefinition t => "time channel '" + t.OutputChannelName + "'",
        CustomFilterDefinition f => "filter '" + f.Name + "'",
        MathChannelDefinition m => "math channel '" + m.Name + "'",
        _ => "item"
    };

    // Runs a map edit and records it as one undo entry covering the map values of every grid; an
    // edit that changes nothing records nothing
    public void RecordMapEdit(string label, Action edit)
    {
        // During undo/redo, or when no grid cells exist, the edit runs but isn't recorded.
        if (UndoHistory.IsApplying || _cells == null) { edit(); return; }
        var before = CaptureAllGrids();
        edit();
        var after = CaptureAllGrids();
        // A no-op edit leaves the history untouched, so Undo never steps over an empty entry.
        if (!AnyGridDiffers(before, after)) return;
        // restore every grid, then refresh
        UndoHistory.Push(label,
            () => { RestoreAllGrids(before); PostMapEditRefresh(); },
            () => { RestoreAllGrids(after); PostMapEditRefresh(); });
    }

    private Dictionary<string, Dictionary<string, double?>[,]> CaptureAllGrids()
    {
        var all = new Dictionary<string, Dictionary<string, double?>[,]>(StringComparer.OrdinalIgnoreCase);
        // Grids whose capture is null are left out, and restoring later leaves those grids as they
        // are.
        foreach (var id in _gridCells.Keys.ToList())
            using (UseGrid(id)) { var snap = CaptureGrid(); if (snap != null) all[id] = snap; }
        return all;
    }

    private void RestoreAllGrids(Dictionary<string, Dictionary<string, double?>[,]> all)
    {
        foreach (var (id, snap) in all)
            using (UseGrid(id)) RestoreGrid(snap);
    }

    /// <summary>
    /// This is true when any grid was added, removed, or differs cell by cell.
    /// </summary>
    private static bool AnyGridDiffers(Dictionary<string, Dictionary<string, double?>[,]> a, Dictionary<string, Dictionary<string, double?>[,]> b)
    {
        if (a.Count != b.Count) return true;
        foreach (var (id, sa) in a)
            if (!b.TryGetValue(id, out var sb) || GridDiffers(sa, sb)) return true;
        return false;
    }

    private Dictionary<string, double?>[,] CaptureGrid()
    {
        if (_cells == null) return null;
        int h = _cells.GetLength(0), w = _cells.GetLength(1);
        var snap = new Dictionary<string, double?>[h, w];
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
                snap[r, c] = new Dictionary<string, double?>(_cells[r, c].MapValues);
        return snap;
    }

    private void RestoreGrid(Dictionary<string, double?>[,] snap)
    {
        if (_cells == null) return;
        int h = _cells.GetLength(0), w = _cells.GetLength(1);
        // A snapshot of another size, for example one taken before the axes changed, is silently
        // not applied.
        if (snap.GetLength(0) != h || snap.GetLength(1) != w) return;
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
            {
                var cell = _cells[r, c];
                var want = snap[r, c];
                // Every map column is restored; a column missing from the snapshot is cleared
                var keys = new HashSet<string>(cell.MapValues.Keys);
                keys.UnionWith(want.Keys);
                foreach (var k in keys)
                    cell.SetLayerValue(k, want.TryGetValue(k, out var v) ? v : null, false);
            }
    }

    private static bool GridDiffers(Dictionary<string, double?>[,] a, Dictionary<string, double?>[,] b)
    {
        int h = a.GetLength(0), w = a.GetLength(1);
        if (b.GetLength(0) != h || b.GetLength(1) != w) return true;
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
            {
                var x = a[r, c]; var y = b[r, c];
                // Equal counts plus every key matching with Nullable.Equals make the comparison
                // exact, with null equal only to null.
                if (x.Count != y.Count) return true;
                foreach (var (k, v) in x)
                    if (!y.TryGetValue(k, out var w2) || !Nullable.Equals(v, w2)) return true;
            }
        return false;
    }

    // Snapshots every grid before a cell is changed by hand.
    public void BeginManualCellEdit()
    {
        if (UndoHistory.IsApplying) return;
        // This is kept for comparison once the hand edit ends. It is skipped while undo/redo is
        // applying.
        _manualEditSnap = CaptureAllGrids();
    }
}
