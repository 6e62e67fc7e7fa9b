/*
 * Implements the assistant's operations on the main view model: matching log columns to signals,
 * editing signals and their units, exporting a JSON snapshot of the enabled maps, and assigning
 * report roles to maps. Each public operation checks its input and returns a MapOpResult built by
 * OkResult or Fail, with a message and sometimes a payload. Signal edits go through
 * ApplySignalEdits, together with a migration plan of formula changes that may be empty. Snapshot
 * export is debounced by one shared timer. The report roles set here are read back when a snapshot
 * is built, and a tune report is added only when ReportRolesValid holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    #region Signals and unit conversion

    /// <summary>
    /// How the loaded log's columns line up with the signals the loaded maps use: matched with
    /// their unit conversion, the ones that need checking, the columns nothing is known about,
    /// and any holes that could be filled with 'signal_match_set'.
    /// </summary>
    public MapOpResult SignalMatchReport()
    {
        // Matching needs both the parsed CSV and the active log profile, so a missing one ends the
        // report before any mapping is read.
        if (_csvLog == null || ActiveLogProfile == null)
            return Fail("No log loaded. A log has to be loaded before its columns can be matched to signals.");

        // Mappings are grouped by normalized channel id and the last one wins, so a repeated
        // signal appears once. Example: a mapping in psi for a signal in kPa, if their canonical
        // forms differ, reads "ID ← col (psi→kPa)"; with no conversion it shows only the signal's
        // unit, or nothing if that unit is empty.
        var matched = MappingsForPreparedLog()
            .Where(m => !string.IsNullOrWhiteSpace(m.ChannelId) && !string.IsNullOrWhiteSpace(m.CsvColumn))
            .GroupBy(m => NormalizeKey(m.ChannelId)).Select(g => g.Last())
            .Select(m => (m, def: FindSignal(m.ChannelId)))
            .Where(x => x.def != null)
            .Select(x => x.Item2!.Id + " ← " + x.Item1.CsvColumn
                + (UnitConversion.Canonical(x.Item1.Units) != UnitConversion.Canonical(x.Item2!.Unit) && x.Item1.Units.Length > 0
                    ? $" ({x.Item1.Units}→{x.Item2.Unit})" : x.Item2!.Unit.Length > 0 ? " (" + x.Item2.Unit + ")" : ""))
            .ToList();
        var uncertain = UncertainSignalMatches
            .Select(m => new { column = m.Column, signal = m.Signal.Id, unit = m.SourceUnit, confidence = Math.Round(m.Confidence, 2), reason = m.Reason })
            .ToList();

        // Columns claimed by a mapping or by an uncertain match are collected here, so they are
        // not reported again as unused.
        var used = MappingsForPreparedLog().Select(m => NormalizeKey(m.CsvColumn))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var m in UncertainSignalMatches) used.Add(NormalizeKey(m.Column));
        // The time channel isn't a signal and isn't 'unused': tuning happens over it.
        string timeKey = TimeChannelKey();
        // Only the leftover headers are passed to ComputeStats, so statistics are not computed for
        // columns that are already placed.
        var others = _csvLog.Headers.Where(h => !used.Contains(NormalizeKey(h)) && NormalizeKey(h) != timeKey).ToList();
        var stats = SignalMatcher.ComputeStats(_csvLog, others);
        // A column is listed as unused only if it has samples and is numeric. The payload keeps 40
        // of them, but unusedTotal gives the full count.
        var unused = others.Where(h => stats[h].Count > 0 && stats[h].IsNumeric)
            .Select(h => $"{h} [{Round3(stats[h].Min)}..{Round3(stats[h].Max)}, median {Round3(stats[h].Median)}]").ToList();

        var provided = MappedSignalIds().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Signals that the workspace references but this log does not map. FindSignal's Id is used
        // when the key resolves, and the raw key is kept otherwise.
        var notPlanned = ReferencedSignalKeys()
            .Where(k => !provided.Contains(k))
            .Select(k => FindSignal(k)?.Id ?? k)
            .OrderBy(x => x).ToList();

        // A non-zero count from BuildSignalMigrationPlan means formulas still use log column
        // names, and the summary then points to signals_convert_workspace.
        int migration = BuildSignalMigrationPlan().Count;
        return OkResult(
            $"{ActiveLogProfile.Name}: {matched.Count} signals matched, {uncertain.Count} to check, {unused.Count} columns unused."
            + (notPlanned.Count > 0 ? $" The workspace uses {notPlanned.Count} signal(s) this log doesn't provide." : "")
            + (migration > 0 ? $" The workspace still uses log column names in {migration} place(s) — signals_convert_workspace fixes that." : ""),
            new
            {
                workspace = ActiveLogProfile.Name,
                fuelModel = ActiveLogProfile.FuelModel,
                matched,
                uncertain,
                unused = unused.Take(40).ToList(),
                unusedTotal = unused.Count,
                unmatchableNumeric = others.Count(h => stats[h].Count == 0),
                notPlanned,
                languagePasses = migration
            });
    }

    public MapOpResult SignalsList(string? search)
    {
        IEnumerable<SignalDefinition> list = EffectiveSignals;
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search is trimmed and matched case-insensitively as a substring of id, name,
            // category or quantity. A null or blank search lists every signal.
            string q = search.Trim();
            list = list.Where(s => s.Id.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || s.Category.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Quantity.Contains(q, StringComparison.OrdinalIgnoreCase));
        }
        // Numbered signals get the "[_n]" suffix, which the message explains (for example EGT_3).
        var lines = list.Select(s => $"{s.Id}{(s.Numbered ? "[_n]" : "")}|{s.Name}|{s.Unit}|{s.Quantity}").ToList();
        return OkResult($"{lines.Count} signal(s). Tokens are used in formulas as [TOKEN]; [_n] = numbered per bank/cylinder (EGT_3). "
            + "Format: TOKEN|Name|unit|quantity.", lines);
    }

    public MapOpResult SignalMatchSet(string? signal, string? column, string? columnUnit, string? newName, string? quantity, string? unit)
    {
        if (_csvLog == null || ActiveLogProfile == null) return Fail("No log loaded.");
        column = (column ?? "").Trim();
        // Passing "none" or an empty column removes the signal's mapping instead of setting one.
        if (column.Equals("none", StringComparison.OrdinalIgnoreCase)) column = "";
        if (column.Length > 0)
        {
            // Resolution tries progressively looser matches: exact text ignoring case, then
            // NormalizeKey, then SignalMatcher.NormalizeName. The first header found is stored, so
            // the mapping always names a real column.
            string? actual = _csvLog.Headers.FirstOrDefault(h => string.Equals(h, column, StringComparison.OrdinalIgnoreCase))
                ?? _csvLog.Headers.FirstOrDefault(h => NormalizeKey(h) == NormalizeKey(column))
                ?? _csvLog.Headers.FirstOrDefault(h => SignalMatcher.NormalizeName(h) == SignalMatcher.NormalizeName(column));
            if (actual == null) return Fail($"'{column}' isn't a column of the loaded log. See signals_match_report for the columns.");
            column = actual;
        }

        var def = FindSignal(signal);
        bool created = false;
        // An unknown signal is created only when new_name is given. Its quantity defaults to
        // "Other" and must be one of UnitConversion.Quantities.
        if (def == null)
        {
            if (string.IsNullOrWhiteSpace(newName))
                return Fail($"Unknown signal '{signal}'. Use signals_list to find the right token, or pass new_name (and quantity/unit) to create the user's own signal.");
            quantity = string.IsNullOrWhiteSpace(quantity) ? "Other" : quantity!.Trim();
            string? q = UnitConversion.Quantities.FirstOrDefault(x => x.Equals(quantity, StringComparison.OrdinalIgnoreCase));
            if (q == null) return Fail($"Unknown quantity '{quantity}'. One of: {string.Join(", ", UnitConversion.Quantities)}.");
            var us = UnitConversion.UnitsOf(q);
            // If no unit is given, the first unit listed for the quantity is used. A quantity with
            // no unit list accepts any unit.
            string u = !string.IsNullOrWhiteSpace(unit) ? UnitConversion.Canonical(unit!) : (us.FirstOrDefault() ?? "");
            if (us.Count > 0 && !us.Contains(u)) return Fail($"'{unit}' isn't a {q} unit. One of: {string.Join(", ", us)}.");
            def = new SignalDefinition
            {
                Id = NewSignalId(string.IsNullOrWhiteSpace(signal) ? newName! : signal),
                Name = newName!.Trim(), Quantity = q, Unit = u, Category = "My signals",
                Description = "Added by the AI assistant."
            };
            created = true;
        }

        string resolvedColumnUnit = "";
        if (column.Length > 0)
        {
            if (!string.IsNullOrWhiteSpace(columnUnit))
            {
                resolvedColumnUnit = UnitConversion.Canonical(columnUnit!);
                // The unit is checked only when the signal has a unit and its quantity has a unit
                // list. Otherwise any column unit is accepted.
                if (def.Unit.Length > 0 && UnitConversion.UnitsOf(def.Quantity).Count > 0 && !UnitConversion.CanConvert(resolvedColumnUnit, def.Unit))
                    return Fail($"A column in '{columnUnit}' can't feed {def.Id} ({def.Quantity}, {def.Unit}). Units it accepts: {string.Join(", ", UnitConversion.UnitsOf(def.Quantity))}.");
            }
            else
            {
                var columnStats = ColumnStatsFor(column);
                // Without column statistics, the column is taken to be in the signal's own unit.
                // Otherwise InferUnit also receives the unit parsed from the column header.
                resolvedColumnUnit = columnStats == null
                    ? def.Unit
                    : SignalMatcher.InferUnit(def, columnStats, UnitConversion.ParseHeader(column).Item2).Item1; // inferred from the signal and the log
            }
        }

        // The empty migration list means no formula numbers are rewritten. Only the mapping, and
        // the definition if it is new, change.
        ApplySignalEdits(new[] { new SignalEdit(def, def.Unit, column, resolvedColumnUnit, created) }, new List<SignalMigrationItem>());

        if (column.Length == 0) return OkResult($"{def.Id} no longer reads any column of this log type.");
        double? first = FirstValue(column);
        // The sample shows the first value converted into the signal's unit when the units can be
        // converted, and the raw value otherwise.
        string sample = first == null
            ? "" : $" First value {Round3(UnitConversion.CanConvert(resolvedColumnUnit, def.Unit) ? UnitConversion.Convert(first.Value, resolvedColumnUnit, def.Unit) : first.Value)} {def.Unit} (log: {Round3(first.Value)} {resolvedColumnUnit}).";
        return OkResult($"{(created ? "Created " : "")}[{def.Id}] ← {column}"
            + (resolvedColumnUnit.Length > 0 && UnitConversion.Canonical(resolvedColumnUnit) != UnitConversion.Canonical(def.Unit)
                ? $" ({resolvedColumnUnit} converted to {def.Unit})." : ".")
            + sample + " Learned for later logs. Undoable.");
    }

    /// <summary>Changes a signal's unit. Writes the user's default AND every formula whose numbers are in the old unit.</summary>
    public MapOpResult SignalSetUnit(string? signal, string? unit)
    {
        var def = FindSignal(signal);
        if (def == null) return Fail($"Unknown signal '{signal}'. Use signals_list.");
        var d = FindSignal(def.BaseId) ?? def;   // [RPM_3]'s unit is RPM's
        var us = UnitConversion.UnitsOf(d.Quantity);
        // The unit is compared in canonical form, so the "already in" check and the list check
        // both ignore spelling variants.
        string u = UnitConversion.Canonical(unit!);
        if (us.Count > 0 && !us.Contains(u)) return Fail($"'{unit}' isn't a unit for {d.Id}. One of: {string.Join(", ", us)}.");
        if (UnitConversion.Canonical(d.Unit) == u) return OkResult($"{d.Id} is already in {u}.");

        // When the old unit can't be converted to the new one, the plan is empty: the unit changes
        // but no formula numbers are rewritten.
        var plan = UnitConversion.CanConvert(d.Unit, u) ? BuildUnitChangePlan(new[] { (d.Id, d.Unit, u) }) : new List<SignalMigrationItem>();
        // The signal's current column and column unit are passed back unchanged, so changing the
        // unit does not remap the log.
        var (col, colUnit) = ColumnForSignal(d.Id);
        string oldUnit = d.Unit;
        ApplySignalEdits(new[] { new SignalEdit(d, u, col, colUnit, false) }, plan);
        var lines = plan.Select(p => $"{p.Where}: {p.Before} → {p.Final}").Take(15).ToList();
        return OkResult($"{d.Id}: {oldUnit} → {u}" + (lines.Count > 0 ? $"; {plan.Count} formula(s) had numbers converted." : ".")
            + " Also the user's default for new workspaces. Undoable.", lines.Count > 0 ? lines : null);
    }

    /// <summary>Renames old generic names in the workspace's formulas to FTT tokens. apply=false previews.</summary>
    public MapOpResult SignalsConvertWorkspace(bool apply)
    {
        if (ActiveLogProfile == null) return Fail("Load a log first, so FTT can see which columns the workspace's names come from.");
        // The same plan is built for preview and for apply, so the lines shown with apply=false
        // are the changes that apply=true makes.
        var plan = BuildSignalMigrationPlan();
        if (plan.Count == 0) return OkResult("Nothing to convert: the workspace already uses FTT signal names.");
        var lines = plan.Select(p => $"{p.Where}: {p.Before} → {p.Final}").ToList();
        // A preview returns at most 40 change lines but reports the full count.
        if (!apply) return OkResult($"{plan.Count} change(s) would be made (maps don't change). "
            + "Call again with apply=true to convert; undoable.", lines.Take(40).ToList());
        ApplySignalMigration(plan, "Convert workspace to FTT signals");
        return OkResult($"Converted: {plan.Count} change(s). The workspace now uses FTT signal names. Undoable.", lines.Take(40).ToList());
    }

    #endregion

    #region Snapshot and auto-export

    /// <summary>
    /// Exports the snapshot a little after the last change (debounced), so a stream of small
    /// edits doesn't rewrite the file every time; guarded, a failed export never disturbs the
    /// application's own operations.
    /// </summary>
    public void ScheduleSnapshotAutoExport()
    {
        // The timer and its handler are created once and reused, so repeated calls never attach
        // the handler twice.
        if (_snapshotTimer == null)
        {
            // DispatcherTimer ticks on the dispatcher thread, so the export reads view model state
            // on the thread that owns it.
            _snapshotTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _snapshotTimer.Tick += (_, _) =>
            {
                _snapshotTimer.Stop();
                try { ExportAiSnapshot(); } catch { /* never fails the operation it follows */ }
            };
        }
        _snapshotTimer.Stop();   // restart the debounce window
        _snapshotTimer.Start();
    }

    /// <summary>
    /// Creates the target directory if needed and serializes a full snapshot, report included when
    /// roles allow one. Returns the path written.
    /// </summary>
    public string ExportAiSnapshot(string? path = null)
    {
        path ??= AiSnapshot.DefaultPath;
        var dir = System.IO.Path.GetDirectoryName(path)!;
        System.IO.Directory.CreateDirectory(dir);
        var snap = BuildSnapshot();
        // The JSON goes to a .tmp file first and then replaces the target, so the file at path is
        // swapped only after the whole snapshot has been written.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(snap));
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    public AiSnapshot BuildSnapshot() => BuildSnapshot(withReport: true);

    /// <summary>
    /// The flag lets a snapshot be built without the tune report. The public overload always asks
    /// for one.
    /// </summary>
    private AiSnapshot BuildSnapshot(bool withReport)
    {
        var snap = new AiSnapshot
        {
            Workspace = Workspace.Name,
            LogPath = LoadedCsvPath,
            LogRows = _csvLog?.Rows.Count ?? 0,
            SavedUtc = DateTime.UtcNow.ToString("u")
        };
        foreach (var grid in Workspace.AllGrids)
        {
            // A grid with no enabled map is left out of the snapshot entirely.
            if (!MapsOnGrid(grid.Id).Any(m => m.Enabled)) continue;
            snap.Grids.Add(SnapGridOf(grid));
        }
        // ReportsFrom reads the snapshot just assembled, so the report covers the same grids and
        // values as the exported data.
        if (withReport && ReportRolesValid())
            snap.TuneReport = FuelMapTuner.Services.TuneChangeReport.FormatText(ReportsFrom(snap));
        return snap;
    }

    private SnapGrid SnapGridOf(GridDefinition g)
    {
        // The scope from UseGrid is held until the method returns, while _cells and GetCellArray
        // are read for grid g.
        using var _ = UseGrid(g.Id);
        int rows = _cells.GetLength(0), cols = _cells.GetLength(1);
        var by = g.AxisY.Breakpoints;
        var y = new double[rows];
        for (int r = 0; r < rows; r++)
        {
            int data = g.ReverseY ? by.Count - 1 - r : r;   // un-do the visual reversal
            // A row outside the breakpoint list gets its row index as its Y value. Example: 4
            // rows, 3 breakpoints, reversed: r=0 reads breakpoint 2, and r=3 gives data=-1, so Y
            // is 3.
            y[r] = data >= 0 && data < by.Count ? by[data] : r;
        }
        var snap = new SnapGrid
        {
            Id = g.Id,
            Label = g.Label,
            AxisX = new AxisInfo { Channel = g.AxisX.ChannelId, Breakpoints = g.AxisX.Breakpoints.Take(cols).ToArray() },
            AxisY = new AxisInfo { Channel = g.AxisY.ChannelId, Breakpoints = y },
            SampleCounts = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c => _cells[r, c].SampleCount).ToArray()).ToArray()
        };
        // Each enabled map contributes its layer values over the same rows × cols shape as
        // SampleCounts.
        foreach (var m in MapsOnGrid(g.Id).Where(m => m.Enabled))
        {
            var vals = GetCellArray(c => c.GetLayerValue(m.MapId));
            snap.Maps.Add(new SnapMap { Id = m.MapId, Name = m.Name, Role = m.ReportRole, Values = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c => vals[r, c]).ToArray()).ToArray() });
        }
        return snap;
    }

    #endregion

    #region Report roles

    /// <summary>Every map that can have roles assigned, by its grid, in workspace order.</summary>
    public IReadOnlyList<(GridDefinition Grid, IReadOnlyList<(string MapId, string Name)> Maps)> ReportMapChoices() =>
        Workspace.AllGrids
            .Select(g => (g, (IReadOnlyList<(string, string)>)MapsOnGrid(g.Id)
                .Where(m => m.Enabled).Select(m => (m.MapId, m.Name)).ToList()))
            .Where(p => p.Item2.Count > 0).ToList();

    /// <summary>
    /// Returns the first enabled map on the grid with that role. A disabled map holding a role is
    /// ignored.
    /// </summary>
    private MapDefinition? MapWithRole(MapReportRole role, GridDefinition grid) =>
        MapsOnGrid(grid.Id).FirstOrDefault(m => m.Enabled && m.ReportRole == role);

    /// <summary>The roles currently chosen on each grid, as workspace-level ids.</summary>
    public List<ReportRoles> SavedReportRoles() =>
        ReportMapChoices().Select(p => new ReportRoles(p.Grid.Id,
            MapWithRole(MapReportRole.Base, p.Grid)?.MapId,
            MapWithRole(MapReportRole.Edited, p.Grid)?.MapId,
            MapWithRole(MapReportRole.Data, p.Grid)?.MapId)).ToList();

    /// <summary>
    /// A grid counts toward the report only if it has an enabled base map and an enabled edited
    /// map. A data map is optional.
    /// </summary>
    private List<GridDefinition> ReportGrids() =>
        Workspace.AllGrids.Where(g => MapWithRole(MapReportRole.Base, g) != null
                                    && MapWithRole(MapReportRole.Edited, g) != null).ToList();

    /// <summary>A report needs at least one grid with both a base and an edited map.</summary>
    public bool ReportRolesValid() => ReportGrids().Count > 0;

    /// <summary>
    /// For each selection, roles are set only on maps of that grid. Ids not found on the grid leave
    /// the role empty.
    /// </summary>
    public void ApplyReportRoles(IEnumerable<ReportRoles> grids)
    {
        foreach (var sel in grids)
        {
            var onGrid = MapsOnGrid(sel.GridId).ToList();  // maps stay on their grid: one map per role
            void Assign(string? id, MapReportRole role)
            {
                // The role is first cleared from every map on the grid, so at most one map holds
                // it. If one id is given for both Base and Edited, the later Edited assignment
                // overwrites it and the grid ends up with no Base.
                foreach (var x in onGrid.Where(m => m.ReportRole == role)) x.ReportRole = MapReportRole.None;
                var pick = id == null ? null : onGrid.FirstOrDefault(m => m.MapId == id);
                if (pick != null) pick.ReportRole = role;
            }
            Assign(sel.BaseId, MapReportRole.Base);
            Assign(sel.EditedId, MapReportRole.Edited);
            Assign(sel.DataId, MapReportRole.Data);
        }
        // The workspace is marked dirty even when no selection changed any role.
        MarkDirty();
    }

    #endregion
}
