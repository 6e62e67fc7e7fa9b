using System.Text.Json;
using System.Text.Json.Serialization;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>
    /// One rename per column whose right name isn't there yet — a log channel whose profile
    /// pick resolves to a known signal, or a name a filter/limit refers to that only an alias
    /// matches. Empty once everything resolves.
    /// </summary>
    public Dictionary<string, SignalRename> BuildSignalRenames()
    {
        // The map is keyed by the normalised column name and compared case-insensitively, so two
        // columns that differ only in case share one rename, and the later one wins.
        Dictionary<string, SignalRename> map = new(StringComparer.OrdinalIgnoreCase);
        // These are names the workspace defines itself: map ids, math channel names, and time
        // channel outputs that differ from their source. A rename keyed by one of these would
        // redirect the workspace's own output, so such names are never renamed.
        HashSet<string> reservedNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (MapDefinition workspaceMap in Workspace?.Maps ?? new())
            reservedNames.Add(NormalizeKey(workspaceMap.MapId));
        foreach (MathChannelDefinition mathChannel in MathChannels)
            reservedNames.Add(NormalizeKey(mathChannel.Name));
        foreach (TimeChannelDefinition time in TimeChannels)
            if (!time.OutputMatchesSource)
                reservedNames.Add(NormalizeKey(time.OutputChannelName));
        if (ActiveLogProfile != null)
            foreach (SignalMapping mapping in ActiveLogProfile.Mappings)
            {
                string key = NormalizeKey(mapping.CsvColumn);
                SignalDefinition? definition = FindSignal(mapping.ChannelId);
                // A mapping is skipped when its column is blank, its channel id does not resolve
                // in the effective library, or its column is a reserved name.
                if (key.Length > 0 && definition != null && !reservedNames.Contains(key))
                    map[key] = new SignalRename(key, definition.Id, mapping.Units, definition.Unit);
            }
        // Also any name a filter, health rule or limit refers to that's still unknown.
        foreach (string name in AllReferencedNames())
        {
            string key = NormalizeKey(name);
            // A reference is skipped when it is blank, already has a rename from a log mapping, is
            // reserved, or already resolves as a signal id. Only names that are still unknown fall
            // through to alias matching.
            if (key.Length == 0 || map.ContainsKey(key) || reservedNames.Contains(key) || FindSignal(key) != null)
                continue;
            string norm = SignalMatcher.NormalizeName(name);
            // Learned aliases are checked before declared ones, and the first effective signal
            // that matches wins. Aliases containing '@' never match here. Both sides go through
            // SignalMatcher.NormalizeName, so spelling variants that it folds together are treated
            // as equal.
            SignalDefinition? def = EffectiveSignals.FirstOrDefault(s => s.LearnedAliases.Concat(s.Aliases)
                .Any(a => !a.Contains('@') && SignalMatcher.NormalizeName(a) == norm));
            if (def != null)
                map[key] = new SignalRename(key, def.Id, "", def.Unit);
        }
        return map;
    }

    // ---- Workspace-wide signal migration (Convert workspace to FTT signals) ----

    private IEnumerable<string> AllReferencedNames(bool includeHealthRules = true)
    {
        // Bracketed names inside expressions and plain channel-id fields are both reported. A name
        // used in several places comes out once per use, and callers deduplicate through the
        // rename map.
        foreach (string expression in AllExpressions(includeHealthRules))
            foreach (string name in ExtractBracketNames(expression))
                yield return name;
        // Id fields can be null or blank when a plot has no Z axis or a time channel has no RPM
        // channel. Those are dropped here. Blank expressions, by contrast, are yielded as "" and
        // yield no bracket names.
        foreach (string channelId in AllChannelIdFields())
            if (!string.IsNullOrWhiteSpace(channelId))
                yield return channelId;
    }

    /// <summary>
    /// This method, AllChannelIdFields and BuildSignalMigrationPlan must cover the same fields. A
    /// field added to only one of them is either never renamed or never checked for unknown names.
    /// </summary>
    private IEnumerable<string> AllExpressions(bool includeHealthRules = true)
    {
        foreach (MapDefinition map in Workspace?.Maps ?? new())
        {
            yield return map.Formula ?? "";
            yield return map.InverseFormula ?? "";
        }
        foreach (GridDefinition grid in Workspace?.AllGrids ?? Enumerable.Empty<GridDefinition>())
            yield return grid.RowFilter ?? "";
        foreach (MapAction action in MapActions)
            yield return action.Formula ?? "";
        foreach (MathChannelDefinition channel in MathChannels)
            yield return channel.Expression ?? "";
        foreach (CustomFilterDefinition filter in CustomFilters)
            yield return filter.Expression ?? "";
        if (includeHealthRules)
            foreach (HealthRuleDefinition rule in HealthRules)
            {
                yield return rule.Condition ?? "";
                yield return rule.Measure ?? "";
            }
    }

    private IEnumerable<string?> AllChannelIdFields()
    {
        foreach (GridDefinition grid in Workspace?.AllGrids ?? Enumerable.Empty<GridDefinition>())
        {
            yield return grid.AxisX?.ChannelId;
            yield return grid.AxisY?.ChannelId;
        }
        foreach (MapDefinition map in Workspace?.Maps ?? new())
            yield return map.LogValueChannelId;
        foreach (TimeChannelDefinition time in TimeChannels)
        {
            yield return time.SourceChannelId;
            yield return time.RpmChannelId;
        }
        foreach (ScatterPlotDefinition plot in ScatterPlots)
        {
            yield return plot.XChannelId;
            yield return plot.YChannelId;
            yield return plot.ZChannelId;
        }
        foreach (ScatterPlot3DDefinition plot in ScatterPlots3D)
        {
            yield return plot.XChannelId;
            yield return plot.YChannelId;
            yield return plot.ZChannelId;
            yield return plot.ColorChannelId;
        }
    }

    /// <summary>The migration changes the conversion would make, without making them.</summary>
    public List<SignalMigrationItem> BuildSignalMigrationPlan()
        => BuildSignalMigrationPlan(BuildSignalRenames());

    /// <summary>
    /// The unit-change half of the plan: the changes ARE the rename map (each signal id onto
    /// itself, from its old unit to its new one), nothing else gets decided. Only items that
    /// change numbers are kept.
    /// </summary>
    public List<SignalMigrationItem> BuildUnitChangePlan(
        IEnumerable<(string SignalId, string FromUnit, string ToUnit)> changes)
    {
        Dictionary<string, SignalRename> renames = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string signalId, string fromUnit, string toUnit) in changes)
            renames[NormalizeKey(signalId)] = new SignalRename(NormalizeKey(signalId), signalId, fromUnit, toUnit);
        // Plan items that only rename, with no numeric conversion, are dropped. A unit edit
        // therefore reports only the places whose numbers change.
        return BuildSignalMigrationPlan(renames)
            .Where(plan => plan.Numbers.Count > 0).ToList();
    }

    private List<SignalMigrationItem> BuildSignalMigrationPlan(Dictionary<string, SignalRename> renames)
    {
        List<SignalMigrationItem> plan = new();
        // With no workspace or no renames, the result is an empty plan, and ApplySignalMigration
        // treats an empty plan as a no-op.
        if (Workspace == null || renames.Count == 0)
            return plan;

        WorkspaceDefinition workspace = Workspace;
        // ToList takes a snapshot, so the loop works over the grids as they were when planning
        // began.
        foreach (GridDefinition grid in workspace.AllGrids.ToList())
        {
            // The grid label prefixes the axis entries only when the workspace has extra grids.
            // With a single grid, the entry reads just "X axis channel".
            string where = workspace.Grids.Count == 0 ? "" : $"{grid.Label} ";
            Change($"{where}X axis channel", grid.AxisX.ChannelId, v => grid.AxisX.ChannelId = v);
            Change($"{where}Y axis channel", grid.AxisY.ChannelId, v => grid.AxisY.ChannelId = v);
            Change($"{grid.Label} row filter", grid.RowFilter, v => grid.RowFilter = v);
        }
        foreach (MapDefinition map in workspace.Maps)
        {
            Change($"Map \"{map.Name}\" log channel", map.LogValueChannelId, v => map.LogValueChannelId = v);
            Change($"Map \"{map.Name}\" formula", map.Formula, v => map.Formula = v);
            Change($"Map \"{map.Name}\" inverse formula", map.InverseFormula,
                v => map.InverseFormula = v);
        }
        foreach (MapAction action in MapActions)
        {
            Change($"Map action \"{action.Name}\"", action.Formula, v => action.Formula = v);
        }
        foreach (MathChannelDefinition channel in MathChannels)
        {
            Change($"Math channel \"{channel.Name}\"", channel.Expression, v => channel.Expression = v);
        }
        foreach (CustomFilterDefinition filter in CustomFilters)
        {
            Change($"Filter \"{filter.Name}\"", filter.Expression, v => filter.Expression = v);
        }
        foreach (HealthRuleDefinition rule in HealthRules)
        {
            Change($"Health rule \"{rule.Name}\" condition", rule.Condition, v => rule.Condition = v);
            Change($"Health rule \"{rule.Name}\" value", rule.Measure, v => rule.Measure = v);
        }
        foreach (TimeChannelDefinition time in TimeChannels)
        {
            string tag = $"Time channel \"{time.OutputChannelName}\"";
            Change($"{tag} source", time.SourceChannelId, v => time.SourceChannelId = v);
            Change($"{tag} RPM channel", time.RpmChannelId, v => time.RpmChannelId = v);
        }
        foreach (ScatterPlotDefinition plot in ScatterPlots)
        {
            Change($"Scatter plot \"{plot.Name}\" X", plot.XChannelId, v => plot.XChannelId = v);
            Change($"Scatter plot \"{plot.Name}\" Y", plot.YChannelId, v => plot.YChannelId = v);
            Change($"Scatter plot \"{plot.Name}\" Z", plot.ZChannelId, v => plot.ZChannelId = v);
        }
        foreach (ScatterPlot3DDefinition plot in ScatterPlots3D)
        {
            Change($"3D plot \"{plot.Name}\" X", plot.XChannelId, v => plot.XChannelId = v);
            Change($"3D plot \"{plot.Name}\" Y", plot.YChannelId, v => plot.YChannelId = v);
            Change($"3D plot \"{plot.Name}\" Z", plot.ZChannelId, v => plot.ZChannelId = v);
            Change($"3D plot \"{plot.Name}\" color", plot.ColorChannelId, v => plot.ColorChannelId = v);
        }
        foreach (GraphChannelSetting graph in workspace.GraphChannels)
        {
            // Graph channel ids are stored normalised, unlike every other field in this method, so
            // the new value is normalised before it is stored.
            Change($"Data Graph channel", graph.ChannelId, v => graph.ChannelId = NormalizeKey(v));
        }
        foreach (MacroDefinition macro in Macros)
            foreach (MacroStep step in macro.Steps.Where(s => s.Kind == "set_prop"))
            {
                string tag = $"Macro \"{macro.Name}\" step \"{step.Description}\"";
                // A time-channel step's key is rewritten only when it names a time channel that
                // reuses its source name. Otherwise the key is the channel's own output name,
                // which is reserved.
                if (step.Get("kind") == "time_channel"
                    && TimeChannels.FirstOrDefault(t => t.OutputMatchesSource
                        && NormalizeKey(t.SourceChannelId) == NormalizeKey(step.Get("key"))) != null)
                    Change($"{tag} (channel)", step.Get("key"), v => step.Set("key", v));
                string prop = step.Get("prop");
                // Expression-valued properties and id-valued properties take the same rewrite
                // here. PlanValue receives the raw step value either way.
                if (prop is "Expression" or "Condition" or "Measure" or "Formula" or "InverseFormula")
                    Change($"{tag} (value)", step.Get("value"), v => step.Set("value", v));
                else if (prop is "SourceChannelId" or "RpmChannelId" or "LogValueChannelId" or "ChannelId")
                    Change($"{tag} (value)", step.Get("value"), v => step.Set("value", v));
            }

        return plan;

        // The label argument is passed through to PlanValue unchanged. Every call in this method
        // leaves it null.
        void Change(string where, string? raw, Action<string> apply, string? label = null)
        {
            SignalMigrationItem? item = SignalMigration.ReferenceMigration.PlanValue(
                raw, renames, where, label, PickerHints);
            // A value that PlanValue returns unchanged, or does not plan at all, produces no plan
            // item. Nothing is written here: the item keeps the setter for ApplySignalMigration.
            if (item != null && item.Final != raw)
            {
                item.Set = apply;
                plan.Add(item);
            }
        }
    }

    /// <summary>Values the channel pickers store for "no channel"; they name no signal, so the
    /// conversion leaves them alone.</summary>
    private static readonly string[] PickerHints = { NoChannel };

    /// <summary>The picker's "none" entry as the E&amp;MI channel pickers hand it over: no name.</summary>
    private const string? PickerNoneName = null;

    /// <summary>True once the workspace was converted to FTT signal names; undo restores it.</summary>
    public bool AppliedSignalMigration { get; set; }

    /// <summary>The text the first apply writes for an item: its renames with the accepted number changes.</summary>
    private static string FirstApplyText(SignalMigrationItem item) => item.Final;

    /// <summary>
    /// Writes each item's text (chosen by <paramref name="value"/>) through its setter, then
    /// refreshes what reads those names. canonicalizeIds: the first apply also adopts the signals'
    /// own spellings for the ids it wrote; undo and redo replay only the stored texts.
    /// </summary>
    private void ApplyMigrationTexts(IReadOnlyList<SignalMigrationItem> plan, Func<SignalMigrationItem, string> value, bool canonicalizeIds)
    {
        foreach (SignalMigrationItem item in plan)
            item.Set(value(item));
        if (canonicalizeIds)
            CanonicalizeSignalIds();
        AfterChannelChange();
    }

    /// <summary>
    /// Runs a plan — from BuildSignalMigrationPlan (conversion) or BuildUnitChangePlan (a
    /// unit edit): rewrite, adopt, record, one undo entry.
    /// </summary>
    public void ApplySignalMigration(IReadOnlyList<SignalMigrationItem> plan,
        string label = "Convert workspace to FTT signals")
    {
        // An empty plan returns before anything changes, so it adds no undo entry and does not set
        // AppliedSignalMigration.
        if (plan.Count == 0)
            return;
        // The flag is captured before applying, so undo can restore the value it had before this
        // step; redo sets it again.
        bool converted = AppliedSignalMigration;
        // The first apply goes through FirstApplyText with id canonicalization enabled. Undo and
        // redo replay the stored Final or Original strings with id canonicalization disabled.
        ApplyMigrationTexts(plan, FirstApplyText, canonicalizeIds: true);
        AppliedSignalMigration = true;
        // The whole plan is pushed as a single undo entry, however many items it holds, so one
        // Undo reverts all of them.
        UndoHistory.Push(label,
            () => { ApplyMigrationTexts(plan, r => r.Original, canonicalizeIds: false); AppliedSignalMigration = converted; },
            () => { ApplyMigrationTexts(plan, r => r.Final, canonicalizeIds: false); AppliedSignalMigration = true; });
        StatusText = $"{label}: {plan.Count} changes (Edit → Undo reverts them all).";
    }

    /// <summary>Raised when loaded names resolve only to the wrong unit — the app asks once
    /// whether to convert the workspace to FTT signals (which imply one unit each).</summary>
    public event Action? SignalConversionSuggested;

    /// <summary>
    /// The loaded-log profile the workspace is currently set to, if any — the live object in
    /// Workspace.LogProfiles (or Workspace.SignalMappings for a legacy file). Null when no
    /// loaded log is mapped to the workspace (a brand-new workspace before its first log).
    /// </summary>
    public LogProfile? ActiveLogProfile { get; private set; }
    /// <summary><c>true</c> when the active profile is new and has never been saved.</summary>
    public bool ActiveLogProfileIsNew { get; private set; }
    /// <summary>
    /// The signal library — every shipped signal with this workspace's pins folded in, plus
    /// additions. The single source the pickers bind to, so the mapper, palette and grid
    /// header all see a signal's current unit the instant it changes.
    /// </summary>
    public IReadOnlyList<SignalDefinition> EffectiveSignals
    {
        get
        {
            // Pins are recomputed on every read and a new list is built, so callers get a snapshot
            // rather than a live view.
            Dictionary<string, SignalDefinition> pins = WorkspacePins();
            List<SignalDefinition> library = new(SignalLibrary.Signals.Count + 4);
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (SignalDefinition builtin in SignalLibrary.Signals)
            {
                string key = NormalizeKey(builtin.Id);
                seen.Add(key);
                // A pin that changes only the unit gets a cloned built-in with that unit, so the
                // shared built-in itself is never modified. The unit comparison is ordinal and
                // case-sensitive, so a pin whose unit differs only in case still produces a clone.
                if (pins.TryGetValue(key, out SignalDefinition? pin) && !string.Equals(
                        pin.Unit, builtin.Unit, StringComparison.Ordinal))
                {
                    SignalDefinition changed = builtin.Clone();
                    changed.Unit = pin.Unit;
                    library.Add(changed);
                }
                else
                    library.Add(builtin);
            }
            // Pins that match no built-in are appended after all built-ins, in dictionary order.
            library.AddRange(pins.Where(kv => !seen.Contains(kv.Key)).Select(kv => kv.Value));
            return library;
        }
    }

    /// <summary>this workspace's own signal definitions (which win over the library)</summary>
    private Dictionary<string, SignalDefinition> WorkspacePins()
        => (Workspace?.Signals ?? new())
            .Where(s => !string.IsNullOrWhiteSpace(s.Id))
            .GroupBy(s => NormalizeKey(s.Id))
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rewrites the workspace's wiring to canonical ids and points the axis pickers at the
    /// workspace's axis channels.
    /// </summary>
    private void CanonicalizeSignalIds()
    {
        if (Workspace == null)
            return;
        foreach (GridDefinition grid in Workspace.AllGrids)
        {
            // Axis and X/Y ids are always passed through CanonicalSignalId, even when blank. The
            // optional fields (log value, RPM, Z, color) are skipped when blank.
            grid.AxisX.ChannelId = CanonicalSignalId(grid.AxisX.ChannelId);
            grid.AxisY.ChannelId = CanonicalSignalId(grid.AxisY.ChannelId);
        }
        foreach (MapDefinition map in Workspace.Maps)
        {
            if (!string.IsNullOrWhiteSpace(map.LogValueChannelId))
                map.LogValueChannelId = CanonicalSignalId(map.LogValueChannelId);
        }
        foreach (TimeChannelDefinition time in TimeChannels)
        {
            time.SourceChannelId = CanonicalSignalId(time.SourceChannelId);
            if (!string.IsNullOrWhiteSpace(time.RpmChannelId))
                time.RpmChannelId = CanonicalSignalId(time.RpmChannelId);
        }
        foreach (ScatterPlotDefinition plot in ScatterPlots)
        {
            plot.XChannelId = CanonicalSignalId(plot.XChannelId);
            plot.YChannelId = CanonicalSignalId(plot.YChannelId);
            if (!string.IsNullOrWhiteSpace(plot.ZChannelId))
                plot.ZChannelId = CanonicalSignalId(plot.ZChannelId);
        }
        foreach (ScatterPlot3DDefinition plot in ScatterPlots3D)
        {
            plot.XChannelId = CanonicalSignalId(plot.XChannelId);
            plot.YChannelId = CanonicalSignalId(plot.YChannelId);
            plot.ZChannelId = CanonicalSignalId(plot.ZChannelId);
            if (!string.IsNullOrWhiteSpace(plot.ColorChannelId))
                plot.ColorChannelId = CanonicalSignalId(plot.ColorChannelId);
        }
        // The pickers follow the workspace's own axes, not those of any grid.
        AxisX.SelectedColumn = Workspace.AxisX.ChannelId;
        AxisY.SelectedColumn = Workspace.AxisY.ChannelId;
    }

    public bool IsTimeColumn(string? column) => NormalizeKey(column) == TimeChannelKey();

    /// <summary>
    /// This workspace's armed instances of a family — consumption readouts (TTL [gal]) and
    /// SAE numbers (AFR-3 17:1) — in instance order, wherever the workspace references them.
    /// </summary>
    public List<SignalDefinition> InstancesInUse(string baseId)
    {
        IEnumerable<string> mapped = MappedSignalIds();
        // Referenced keys are read only when a workspace is loaded. Mapped ids are always
        // included.
        IEnumerable<string> referenced = Workspace == null ? Enumerable.Empty<string>()
            : ReferencedSignalKeys();
        return mapped.Concat(referenced).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(FindSignal).Where(s => s != null && s.Instance > 0
                && string.Equals(s.BaseId, baseId, StringComparison.OrdinalIgnoreCase))
            .Select(s => s!).OrderBy(s => s.Instance).ToList();
    }

    /// <summary>
    /// Resolve over the EFFECTIVE library, where this workspace's own pins win — so AFR's
    /// pinned unit is what wins coverage/conflict decisions, and what the pickers show.
    /// </summary>
    public SignalDefinition? FindSignal(string id) =>
        SignalLibrary.Resolve(EffectiveSignals, id);

    /// <summary>
    /// Makes this workspace self-describing: every referenced signal's base definition that
    /// resolves and isn't already stored gets copied in, without learned aliases (and without
    /// any aliases for a built-in).
    /// </summary>
    private void PinWorkspaceSignals()
    {
        if (Workspace == null)
            return;
        Dictionary<string, SignalDefinition> stored = WorkspacePins();
        foreach (string reference in ReferencedSignalKeys())
        {
            SignalDefinition? resolved = FindSignal(reference);
            if (resolved == null)
                continue;
            // What gets pinned is the base definition of the resolved signal, not the instance
            // that was referenced.
            SignalDefinition? baseSignal = FindSignal(resolved.BaseId);
            // The stored set is updated as the loop goes, so a base shared by several references
            // is copied only once.
            if (baseSignal == null || stored.ContainsKey(NormalizeKey(baseSignal.Id)))
                continue;
            SignalDefinition copy = baseSignal.Clone();
            // Learned aliases are always stripped. A built-in loses all of its aliases, because
            // the library already supplies them.
            copy.LearnedAliases.Clear();
            if (copy.BuiltIn)
                copy.Aliases.Clear();
            Workspace.Signals.Add(copy);
            stored[NormalizeKey(copy.Id)] = copy;
        }
    }

    /// <summary>
    /// Makes this device's library know what this workspace names. Additions come over; a
    /// match with a different unit is left alone and reported.
    /// Returns a status fragment, or "" when there was nothing to say.
    /// </summary>
    private string AdoptWorkspaceSignals()
    {
        // The flag is reset even when no workspace is loaded.
        _conversionOffered = false;
        if (Workspace == null)
            return "";
        List<string> added = new();
        List<string> conflicts = new();
        foreach (SignalDefinition incoming in WorkspacePins().Values)
        {
            SignalDefinition? mine = SignalLibrary.Find(incoming.Id);
            if (mine == null)
            {
                // Built-in pins that are missing locally are not added to the library. A pin that
                // exists locally is never overwritten.
                if (!incoming.BuiltIn)
                {
                    SignalLibrary.AddOrReplace(incoming);
                    added.Add(incoming.Id);
                }
                continue;
            }
            // Units are compared in their canonical form, so different spellings of the same unit
            // are not reported as a conflict. A pin with an empty unit never conflicts.
            if (!string.IsNullOrEmpty(incoming.Unit)
                && UnitConversion.Canonical(incoming.Unit) != UnitConversion.Canonical(mine.Unit))
                conflicts.Add($"{mine.Id} in {incoming.Unit} (yours: {mine.Unit})");
        }
        // The library is saved only when something was added, because conflicts change nothing.
        if (added.Count > 0)
            SignalLibrary.Save();

        List<string> message = new();
        if (added.Count > 0)
            message.Add($"Added this workspace's own signal{(added.Count == 1 ? "" : "s")} to your " +
                $"library: {string.Join(", ", added)}.");
        if (conflicts.Count > 0)
            message.Add("This workspace uses " + string.Join(", ", conflicts) +
                " — Workspace → Log Setup can switch it.");
        return string.Join(" ", message);
    }

    /// <summary>
    /// The signal units the journal should record a prepared log against: each effective
    /// signal's unit, keyed by its normalised id.
    /// </summary>
    private Dictionary<string, string> SignalUnitsForPreparedLog() =>
        EffectiveSignals.Where(s => !string.IsNullOrWhiteSpace(s.Unit))
            .GroupBy(s => NormalizeKey(s.Id))
            .ToDictionary(g => g.Key, g => g.First().Unit, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The workspace's mappings for a prepared log, with every Time mapping given the log's
    /// effective time unit.
    /// </summary>
    private List<SignalMapping> MappingsForPreparedLog()
    {
        // Profile mappings come first, then legacy workspace mappings. Duplicates are kept.
        List<SignalMapping> mappings = RawSignalMappings();
        string timeKey = NormalizeKey(MainViewModel.TimeSignalId);
        for (int i = 0; i < mappings.Count; i++)
            if (NormalizeKey(mappings[i].ChannelId) == timeKey)
                mappings[i] = new SignalMapping
                {
                    ChannelId = mappings[i].ChannelId,
                    CsvColumn = mappings[i].CsvColumn,
                    Units = EffectiveTimeUnit(),
                };
        return mappings;
    }

    private List<SignalMapping> RawSignalMappings()
    {
        List<SignalMapping> mappings = new();
        if (ActiveLogProfile != null)
            mappings.AddRange(ActiveLogProfile.Mappings);
        if (Workspace?.SignalMappings != null)
            mappings.AddRange(Workspace.SignalMappings);
        return mappings;
    }
}
