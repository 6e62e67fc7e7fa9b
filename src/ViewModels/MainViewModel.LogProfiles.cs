using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    private string? TimeColumn()
    {
        if (_csvLog == null) return null;
        string? Column(string id)
        {
            string key = NormalizeKey(id);
            // The last matching mapping wins, so a mapping added later overrides an earlier one
            // for the same channel. It is used only if its column exists in this log.
            var m = RawSignalMappings().LastOrDefault(m => NormalizeKey(m.ChannelId) == key);
            if (m != null && _csvLog.Headers.Contains(m.CsvColumn)) return m.CsvColumn;
            // Falls back to an exact normalised header match, then to a match on the header's
            // parsed name, e.g. a header carrying a unit suffix.
            return _csvLog.Headers.FirstOrDefault(h => NormalizeKey(h) == key)
                ?? _csvLog.Headers.FirstOrDefault(h => NormalizeKey(UnitConversion.ParseHeader(h).Name) == key);
        }

        string? preferred = Workspace?.TimeChannelId;
        // A blank preferred time channel falls through to the default time signal.
        string? chosen = !string.IsNullOrWhiteSpace(preferred) ? Column(preferred!) : null;
        if (!string.IsNullOrEmpty(chosen)) return chosen;
        string? def = Column(TimeSignalId);
        return def != null && def.Length > 0 ? def : null;
    }

    /// <summary>Normalised channel keys the matched log maps. Internal keys, never shown to users.</summary>
    public IEnumerable<string> MappedSignalIds()
        => MappingsForPreparedLog().Select(m => NormalizeKey(m.ChannelId)).Where(k => k.Length > 0).Distinct();

    // ----- Per-log-profile signal mapping -----
    // A log profile names the columns a log's format is recognised by and keeps its
    // own signal → column mappings. Profiles carry the signal catalog version they were
    // matched against, so a profile saved against an older catalog can be completed.

    private void ClearActiveLogProfile()
    {
        ActiveLogProfile = null;
        ActiveLogProfileSummary = "";
        UncertainSignalMatches = new List<SignalMatch>();
        Raise(nameof(ActiveLogProfile));
        Raise(nameof(ActiveLogProfileSummary));
    }

    /// <summary>Returns the log profile that best matches <paramref name="headers"/> by column overlap
    /// (shared columns over all columns of both, at least 0.8), else null.</summary>
    public static FuelMapTuner.Models.Workspace.LogProfile? FindLogProfile(IEnumerable<string> headers)
    {
        var logColumns = new HashSet<string>(headers.Select(SignalMatcher.NormalizeName).Where(c => c.Length > 0));
        LogProfile? best = null;
        double bestScore = 0;
        foreach (var profile in SignalLibrary.LogProfiles)
        {
            // A profile with no columns is skipped; it would otherwise score 0 and could never
            // match.
            if (profile.Columns.Count == 0) continue;
            var profileColumns = new HashSet<string>(profile.Columns);
            // Jaccard overlap of normalised column names: e.g. 8 shared of 10 distinct across both
            // sets gives 0.8, which still matches. Only a strictly higher score replaces the best,
            // so on a tie the earlier profile wins.
            double score = (double)profileColumns.Count(logColumns.Contains) / profileColumns.Union(logColumns).Count();
            if (score > bestScore) { bestScore = score; best = profile; }
        }
        // With no profiles, or none reaching 0.8, bestScore stays below the threshold and null is
        // returned.
        return bestScore >= 0.8 ? best : null;
    }

    /// <summary>Finds (or saves) the open profile for this log: a recognised one keeps its mappings, else a new profile is created from the matched columns.</summary>
    private string ResolveLogProfile()
    {
        UncertainSignalMatches = new List<SignalMatch>();
        if (_csvLog == null || Workspace == null) { ClearActiveLogProfile(); return ""; }
        var cols = _csvLog.Headers.Select(SignalMatcher.NormalizeName).Where(c => c.Length > 0).ToList();
        var existing = FindLogProfile(_csvLog.Headers);
        if (existing != null)
        {
            ActiveLogProfile = existing;
            ActiveLogProfileIsNew = false;
            bool changed = false;
            // Column list is refreshed to this log's spelling and order; the profile is saved only
            // when something actually changed.
            if (!existing.Columns.SequenceEqual(cols)) { existing.Columns = cols; changed = true; }

            // A profile saved against an older signal catalog is completed with the signals
            // now understood. Only channels and columns the profile doesn't already map are
            // filled in; its own mappings are never overwritten.
            int added = 0;
            if (existing.CatalogVersion != SignalCatalog.Version)
            {
                var mapped = existing.Mappings.Select(m => NormalizeKey(m.ChannelId)).ToHashSet();
                var columns = existing.Mappings.Select(m => NormalizeKey(m.CsvColumn)).ToHashSet();
                foreach (var m in SignalMatcher.Match(_csvLog, EffectiveSignals).Where(m => m.IsConfident))
                {
                    // A catalog match is skipped when either its channel or its column is already
                    // taken, so a column never gets a second mapping here and the profile's own
                    // choices win.
                    if (mapped.Contains(NormalizeKey(m.Signal.Id)) || columns.Contains(NormalizeKey(m.Column))) continue;
                    existing.Mappings.Add(new SignalMapping { ChannelId = m.Signal.Id, CsvColumn = m.Column, Units = m.SourceUnit });
                    // The sets are updated inside the loop so two catalog matches for the same
                    // channel or column can't both be added.
                    mapped.Add(NormalizeKey(m.Signal.Id));
                    columns.Add(NormalizeKey(m.Column));
                    added++;
                }
                // The version is stamped even when nothing was added, so the completion runs once
                // per catalog version.
                existing.CatalogVersion = SignalCatalog.Version;
                changed = true;
            }
            if (changed) SignalLibrary.Save();
            ActiveLogProfileSummary = $"{existing.Name} — {existing.Mappings.Count} signals";
            Raise(nameof(ActiveLogProfile));
            Raise(nameof(ActiveLogProfileSummary));
            return $"Recognised as {existing.Name}: {existing.Mappings.Count} signals"
                   + (added > 0 ? $" ({added} newly matched with FTT's updated signal list)." : ".");
        }

        var matches = SignalMatcher.Match(_csvLog, EffectiveSignals);
        var confident = matches.Where(m => m.IsConfident).ToList();
        UncertainSignalMatches = matches.Where(m => !m.IsConfident).ToList();
        var kind = LogKindDetector.DetectKind(_csvLog.Headers);
        var p = new LogProfile
        {
            Name = kind.Length > 0 ? kind : "Log like " + Path.GetFileNameWithoutExtension(_profileNamingPath ?? "this one"),
            Columns = cols,
            FuelModel = LogKindDetector.DetectFuelModel(confident.Select(m => m.Signal.Id)),
            Mappings = confident.Select(m => new SignalMapping { ChannelId = m.Signal.Id, CsvColumn = m.Column, Units = m.SourceUnit }).ToList(),
            CatalogVersion = SignalCatalog.Version
        };
        // An unrecognised log always creates and saves a new profile; uncertain matches are left
        // out of it and only reported.
        SignalLibrary.LogProfiles.Add(p);
        SignalLibrary.Save();
        ActiveLogProfile = p;
        ActiveLogProfileIsNew = true;
        ActiveLogProfileSummary = $"{p.Name} — {p.Mappings.Count} signals";
        Raise(nameof(ActiveLogProfile));
        Raise(nameof(ActiveLogProfileSummary));
        // Lists only confident matches whose logged unit differs canonically from the signal's
        // unit, e.g. "Fuel Pressure kPa→bar".
        var converted = confident.Where(m => !string.IsNullOrEmpty(m.SourceUnit)
            && FindSignal(m.Signal.Id) is { } d && !string.IsNullOrEmpty(d.Unit)
            && UnitConversion.Canonical(m.SourceUnit) != UnitConversion.Canonical(d.Unit)).Select(m => $"{m.Signal.Name} {m.SourceUnit}→{FindSignal(m.Signal.Id)!.Unit}").ToList();
        var summary = new System.Text.StringBuilder();
        summary.Append(kind.Length > 0 ? "Looks like " + kind : "New log type");
        if (p.FuelModel.Length > 0) summary.Append($" ({p.FuelModel})");
        summary.Append($": {confident.Count} signals matched");
        if (converted.Count > 0) summary.Append($", converted: {string.Join(", ", converted)}");
        if (UncertainSignalMatches.Count > 0)
            summary.Append($"; {UncertainSignalMatches.Count} to check: {string.Join(", ", UncertainSignalMatches.Select(m => m.Column + "→" + m.Signal.Name + "?"))}");
        summary.Append('.');
        return summary.ToString();
    }

    /// <summary>Normalised keys of every referenced name that is a known signal.</summary>
    public HashSet<string> ReferencedSignalKeys() =>
        AllReferencedNames(true).Select(NormalizeKey).Where(k => FindSignal(k) != null).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public ColumnStats? ColumnStatsFor(string column) =>
        _csvLog != null && _csvLog.Headers.Contains(column)
            ? SignalMatcher.ComputeStats(_csvLog, new[] { column }).Values.FirstOrDefault() : null;

    /// <summary>Headers of the loaded log (original names; empty if none).</summary>
    public IReadOnlyList<string> LoadedColumnNames => _csvLog?.Headers ?? System.Array.Empty<string>();

    /// <summary>First finite value of the named (original) column.</summary>
    public double? FirstValue(string column)
    {
        if (_csvLog == null || string.IsNullOrEmpty(column)) return null;
        foreach (var row in _csvLog.Rows)
            if (row.TryGetValue(column, out var v) && v.HasValue) return v.Value;
        return null;
    }

    /// <summary>The (column, logged unit) currently assigned to a signal — the workspace mapping, else the open log profile's.</summary>
    public (string Column, string Unit) ColumnForSignal(string signalId)
    {
        string key = NormalizeKey(signalId);
        var m = Workspace?.SignalMappings?.LastOrDefault(m => NormalizeKey(m.ChannelId) == key)
                ?? ActiveLogProfile?.Mappings.LastOrDefault(m => NormalizeKey(m.ChannelId) == key);
        return m != null ? (m.CsvColumn, m.Units) : ("", "");
    }

    /// <summary>Saves each edited signal to the shared library, updates the open workspace/
    /// log profile's units + mapping, and records ONE undoable step (units live in the signal
    /// definition, so undo reverts the whole set).</summary>
    public void ApplySignalEdits(IReadOnlyList<SignalEdit> edits, IReadOnlyList<SignalMigrationItem> numberPlan)
    {
        if (Workspace == null) return;
        var ws = Workspace;
        // Two independent clone sets are built so undo and redo each restore their own snapshot
        // rather than share mutated objects.
        var oldSignals = ws.Signals.Select(s => s.Clone()).ToList();
        var newSignals = ws.Signals.Select(s => s.Clone()).ToList();
        var profile = ActiveLogProfile;
        // Both lists are copies; Apply hands out a further copy each time, so later edits to the
        // profile never alter the undo snapshots.
        List<SignalMapping>? oldMappings = profile?.Mappings.ToList();
        List<SignalMapping>? newMappings = profile?.Mappings.ToList();
        Dictionary<string, string> oldLibUnits = new(StringComparer.OrdinalIgnoreCase), newLibUnits = new(StringComparer.OrdinalIgnoreCase);

        // 1) Each edited signal: its unit, its aliases, and its column mapping in the open log profile.
        foreach (var e in edits)
        {
            string id = e.Signal.BaseId;

            if (e.IsNew)
            {
                var added = e.Signal.Clone();
                added.Unit = e.Unit;
                SignalLibrary.AddOrReplace(added);
            }
            // Remember which library channels change unit, and from what.
            else if (SignalLibrary.Find(id) is { } libBefore
                && UnitConversion.Canonical(libBefore.Unit) != UnitConversion.Canonical(e.Unit))
            {
                // TryAdd keeps the first unit seen for a channel, so if the same channel is edited
                // twice undo still restores its original library unit, while redo takes the last
                // one.
                oldLibUnits.TryAdd(id, libBefore.Unit);
                newLibUnits[id] = e.Unit;
            }

            var existingLib = newSignals.FirstOrDefault(s => NormalizeKey(s.Id) == NormalizeKey(id));
            // Prefers the workspace copy, then the known signal, then the edited one, and always
            // clones so the snapshots stay separate.
            var reconciled = (existingLib ?? FindSignal(id) ?? e.Signal).Clone();
            reconciled.Unit = e.Unit;
            // Learned aliases are dropped; a built-in signal also drops its extra aliases.
            reconciled.LearnedAliases.Clear();
            if (reconciled.BuiltIn) reconciled.Aliases.Clear();
            if (existingLib != null) newSignals[newSignals.IndexOf(existingLib)] = reconciled;
            else newSignals.Add(reconciled);

            if (newMappings != null)
            {
                // Any existing mapping for the channel is removed first; a blank column then
                // leaves the signal unmapped.
                newMappings.RemoveAll(m => NormalizeKey(m.ChannelId) == NormalizeKey(e.Signal.Id));
                if (!string.IsNullOrWhiteSpace(e.Column))
                {
                    newMappings.Add(new SignalMapping { ChannelId = e.Signal.Id, CsvColumn = e.Column, Units = e.ColumnUnit });

                    // The spelling is learned immediately and is not part of the undo step.
                    SignalLibrary.LearnSpelling(e.Signal.Id, e.Column);
                }
            }
        }

        void Apply(bool forward)
        {
            // Undo and redo both go through here, so library units, mappings and the profile
            // resolution stay consistent in either direction.
            ws.Signals = new(forward ? newSignals : oldSignals);
            foreach (var (libId, unit) in forward ? newLibUnits : oldLibUnits)
                if (SignalLibrary.Find(libId) is { } lib) lib.Unit = unit;
            if (profile != null) profile.Mappings = (forward ? newMappings : oldMappings)!.ToList();
            SignalLibrary.Save();
            // Re-resolving refreshes the active profile and its summary after the mapping change;
            // its returned message is ignored.
            ResolveLogProfile();
        }

        // 2) Signals and log-profile mapping as one undoable step; converting the logged
        // numbers to the new units is a separate step in the same group.
        using (UndoHistory.BeginGroup("Signals & log matching"))
        {
            // The change is applied before it is pushed, so the pushed redo repeats an
            // already-applied state.
            Apply(true);
            UndoHistory.Push("Signals & log matching", () => Apply(false), () => Apply(true));
            // The number conversion is pushed inside the same group so one undo reverts units and
            // converted values together.
            if (numberPlan.Count > 0)
                ApplySignalMigration(numberPlan, "Numbers converted for the new units");
        }
        StatusText = $"Signals updated ({edits.Count} change{(edits.Count == 1 ? "" : "s")}). Edit → Undo reverts them.";
    }

    /// <summary>An unused id derived from a channel name (Fuel Pressure → FUEL_PRESSURE).</summary>
    public string NewSignalId(string name)
    {
        string BaseId(string n)
        {
            // Non-alphanumerics become underscores, runs collapse and ends are trimmed: " Fuel
            // Pressure!" → "FUEL_PRESSURE". An empty result falls back to "SIGNAL".
            var s = new string(n.Trim().ToUpperInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
            while (s.Contains("__")) s = s.Replace("__", "_");
            return s.Length > 0 ? s : "SIGNAL";
        }
        var baseId = BaseId(name);
        string id = baseId;
        int n = 2;
        // Suffixes start at _2 and grow until the id clashes with neither a known signal nor a map
        // id in the workspace.
        while (FindSignal(id) != null || Workspace is { Maps: var maps }
            && maps.Any(m => NormalizeKey(m.MapId) == NormalizeKey(id))) id = $"{baseId}_{n++}";
        return id;
    }
    static double Round3(double v) => Math.Round(v, 3);

}
