using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

// Log Setup: opening a log asks which config it belongs with, the log is checked
// for what the config needs, and the column choices are kept per log format
// (LogProfile).
public sealed partial class MainViewModel
{
    /// <summary>
    /// Builds the request that asks which config the log with <c>headers</c> belongs
    /// with; null when nothing is worth asking (a known log type whose only config is
    /// the open one, or that has none while no other config exists).
    /// </summary>
    public ConfigPickRequest? BuildConfigPickRequest(IReadOnlyList<string> headers,
        string logFile)
    {
        var profile = FindLogProfile(headers);
        var current = CurrentConfigPath ?? "";

        // "For this log" = configs saved for this log type, newest first.
        var forThis = (profile?.Configs ?? [])
            .Where(c => File.Exists(c.Path))
            .OrderByDescending(c => c.LastUsed)
            .Select(c => new ConfigChoice(c.Path, c.LastUsed, SamePath(c.Path, current), true))
            .ToList();

        // "Other configs you've saved" = everything else you've saved anywhere, each
        // file once, newest link first.
        var others = new List<ConfigChoice>();
        // The same file can be linked from several log profiles, so links are grouped by full
        // path, case-insensitively, and only the newest link per file is kept. Otherwise one
        // config would be listed once per profile.
        foreach (var c in SignalLibrary.LogProfiles
            .SelectMany(p => p.Configs)
            .Where(c => File.Exists(c.Path))
            .GroupBy(c => Path.GetFullPath(c.Path), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(c => c.LastUsed).First())
            .OrderByDescending(c => c.LastUsed))
        {
            // Files already listed under "For this log" are left out here, so no config appears in
            // both lists.
            if (forThis.Any(f => SamePath(f.Path, c.Path))) continue;
            // IsCurrent is worked out per entry, so the open config can still be marked here when
            // it belongs to a different log type.
            others.Add(new ConfigChoice(c.Path, c.LastUsed, SamePath(c.Path, current), false));
        }
        // Never show the open config twice — when it's of this log type it's already
        // in "For this log" — and show it even when it isn't recorded for anything.
        if (!forThis.Any(f => f.IsCurrent) && !others.Any(o => o.IsCurrent))
            others.Insert(0, new ConfigChoice(
                current.Length > 0 && File.Exists(current) ? current : "", null,
                true, false));

        // An unknown log type always asks.
        if (forThis.Count >= 2
            || (forThis.Count == 1 && !forThis[0].IsCurrent)
            || (forThis.Count == 0 && others.Any(o => !o.IsCurrent))
            || profile is null)
        {
            // An unknown log type has no profile name, so the heading falls back to the kind
            // detected from the headers.
            var kind = profile?.Name ?? LogKindDetector.DetectKind(headers);
            return new ConfigPickRequest
            {
                LogFile = logFile,
                LogKind = kind,
                KnownLogType = profile is not null,
                ForThisLog = forThis,
                Others = others,
                Suggested = forThis.FirstOrDefault(c => c.IsCurrent)
                    ?? forThis.FirstOrDefault() ?? others.FirstOrDefault(c => c.IsCurrent),
                BrowseDirectory = GetPreferredConfigDirectory(),
                Forget = profile is null ? null : p => ForgetConfigLink(profile, p),
            };
        }
        // Nothing is asked in two cases. Either the only config for this log type is the open one,
        // or there is none and no other saved config exists besides the open one.
        return null;
    }

    /// <summary>
    /// Opens logs picked by the user: asks which config they belong with (or makes a
    /// new one from a template), loads them and points at Log Setup when signals the
    /// config needs are missing. A log the caller has already read comes in as
    /// <paramref name="read"/>, with <paramref name="droppedBySelection"/> files left
    /// out of the selection. Returns false when the user cancels or the load fails.
    /// </summary>
    public bool OpenLogInteractive(string[] paths, CsvLog? read = null, int droppedBySelection = 0)
    {
        // With a log already open nothing is asked.
        if (paths.Length == 0) return false;
        // When a log is already open, this goes straight to loading. No config is picked and the
        // open config stays as it is.
        if (_csvLog is not null)
            return read is null
                ? LoadCsvFromPaths(paths)
                : LoadCsvLog(read, paths, droppedBySelection);

        // CapLogSelection may shorten the selection. The files it drops are added to
        // droppedBySelection so the load can report them.
        if (read is null)
        {
            (paths, droppedBySelection) = CapLogSelection(paths);
            try
            {
                // Both a false return and an exception end here with a status message and no
                // change to the open log or config.
                if (!CsvLog.TryLoadMany(paths, out read, out string? error, null))
                {
                    StatusText = "Failed to load CSV: " + error;
                    return false;
                }
            }
            catch (Exception ex)
            {
                StatusText = "Failed to load CSV: " + ex.Message;
                return false;
            }
        }

        // Pick (or create) the config before loading the log.
        bool madeNewConfig = false;
        // Without a picker delegate nothing is asked, and the log loads against the config already
        // open.
        var request = PickConfigForLog is null ? null : BuildConfigPickRequest(read.Headers, paths[0]);
        if (request is not null && PickConfigForLog is not null)
        {
            var choice = PickConfigForLog(request);
            if (choice is null)
            {
                StatusText = "Log not opened."; // the user cancelled
                return false;
            }
            if (choice == NewConfigChoice)
            {
                // This checks for == false, so a missing confirm delegate or a null answer lets
                // the switch go ahead.
                if (HasUnsavedConfigChanges() && ConfirmLeaveUnsavedConfig?.Invoke() == false)
                {
                    StatusText = "Log not opened: the open configuration has unsaved changes.";
                    return false;
                }
                // The suggested template is based on which known signals the log's columns already
                // match, plus the fuel model of any profile known for these headers.
                var suggested = SuggestTemplate(
                    SignalMatcher.Match(read, EffectiveSignals).Select(m => m.Signal.Id).ToList(),
                    FindLogProfile(read.Headers)?.FuelModel);
                // OpeningLog is true only while the template picker is shown. The finally block
                // resets it even if the picker throws.
                OpeningLog = true;
                TemplateChoice? template;
                try
                {
                    template = PickTemplate is null ? suggested : PickTemplate(suggested);
                }
                finally { OpeningLog = false; }
                if (template is null)
                {
                    StatusText = "Log not opened."; // the user cancelled; the config doesn't change
                    return false;
                }
                // The new config is created only after every cancel point has passed, so a cancel
                // never leaves a half-made config.
                NewConfigFromTemplate(template);
                madeNewConfig = true;
            }
            else if (choice.Length > 0 && !SamePath(choice, CurrentConfigPath))
            {
                if (HasUnsavedConfigChanges() && ConfirmLeaveUnsavedConfig?.Invoke() == false)
                {
                    StatusText = "Log not opened: the open configuration has unsaved changes.";
                    return false;
                }
                OpenConfigFile(choice);
                // OpenConfigFile reports its own failure. A failed open is detected by
                // CurrentConfigPath not changing to the chosen path.
                if (!SamePath(choice, CurrentConfigPath)) return false; // the open failed; it said so
            }
        }

        // The log is loaded only after the config is settled, so the missing-signal check below
        // runs against the chosen config.
        if (!LoadCsvLog(read, paths, droppedBySelection))
            return false;

        var missing = LogSetupMissingSignals();
        // For a new config, the missing signals are not shown here. Only whether any remain is
        // passed on, together with the grids.
        if (madeNewConfig)
        {
            // A new config hands on its grids and whether signals are still missing.
            AfterNewConfig?.Invoke(Workspace.AllGrids.ToList(), missing.Count > 0);
        }
        else if (missing.Count > 0)
        {
            if (ShowLogSetup is not null) ShowLogSetup();
            else StatusText += " Not found in this log: " + string.Join(", ", missing)
                               + " — Workspace → Log Setup connects them.";
        }
        return true;
    }

    /// <summary>
    /// The signals THIS config needs that Log Setup hasn't settled for the open log:
    /// not connected to a column and not declared missing. Configs reference signals
    /// by id as well as by FTT name, so both are tested through the normalized key.
    /// </summary>
    public List<string> LogSetupMissingSignals()
    {
        // Without a log, a profile or a workspace nothing can be settled, so the list is empty.
        if (_csvLog is null || ActiveLogProfile is null || Workspace is null) return new List<string>();
        var mapped = MappedSignalIds().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // NotInLog entries may be stored as ids or names. Normalizing them lets them compare with
        // the normalized keys of the needed signals.
        var notIn = ActiveLogProfile.NotInLog.Select(NormalizeKey)
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return SignalsThisConfigNeeds()
            .Where(k => !mapped.Contains(k) && !notIn.Contains(k))
            .Select(k => FindSignal(k)?.Id ?? k) // normalized key → the id LogSetupViewModel keys by
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Every known signal the open config references (ids and FTT names,
    /// normalized), without time. Empty when there is no workspace.</summary>
    public HashSet<string> SignalsThisConfigNeeds()
    {
        if (Workspace is null) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only names that resolve to a known signal count. Other referenced names never show up as
        // missing.
        var needed = AllReferencedNames(false)
            .Select(NormalizeKey)
            .Where(k => FindSignal(k) is not null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Time is never asked of a log.
        needed.Remove(NormalizeKey(TimeSignalId));
        return needed;
    }

    // ---------------------------------------------------------------- headless Log Setup

    /// <summary>The loaded log (for the log guide).</summary>
    public CsvLog? LoadedLog => _csvLog;

    /// <summary>The loaded log's format notes — how its columns were read. Empty
    /// when no log is loaded.</summary>
    public string LoadedLogFormatNotes => _csvLog is not null
        ? FormatNotes(_csvLog.Format).Trim()
        : "";

    /// <summary>The loaded log's column matches for the given signals — the same
    /// matcher Log Setup's guesses come from. Empty when no log is loaded.</summary>
    public List<SignalMatch> SuggestColumns(IEnumerable<SignalDefinition> signals)
        => _csvLog is null ? new() : SignalMatcher.Match(_csvLog, signals);

    /// <summary>Log Setup's answer for one signal's column: the unit the header
    /// (or the log's own unit table) declares when the column has no values, else
    /// the unit the values fit best. The signal's own unit when nothing speaks.</summary>
    public string GuessColumnUnit(SignalDefinition signal, string column)
    {
        // The unit written in the header wins. The log's channel table is used only when the
        // header gives none.
        string unit = UnitConversion.ParseHeader(column).Unit;
        if (string.IsNullOrEmpty(unit) && _csvLog is not null
            && _csvLog.Channels.TryGetValue(column, out var meta)) unit = meta.Unit;
        var s = ColumnStatsFor(column);
        // With no values to judge by, the declared unit is used in canonical form, or the signal's
        // own unit when none is declared.
        return s is null || s.Count == 0
            ? (string.IsNullOrEmpty(unit) ? signal.Unit : UnitConversion.Canonical(unit))
            : SignalMatcher.InferUnit(signal, s, unit).Unit;
    }

    /// <summary>Saves what the Log Setup window decided: unit changes (after the
    /// number confirmation), new signals when there is no log, and the log's
    /// mappings when there is one. One undo step. Returns false when the user
    /// refused the number confirmation.</summary>
    public bool FinishLogSetup(LogSetupViewModel setup, Func<List<SignalMigrationItem>, bool>? confirmNumbers)
    {
        var unitChanges = setup.UnitChanges;
        // Only unit changes that can be converted go into the number plan. The other unit changes
        // are still saved below, without any conversion of numbers.
        var plan = BuildUnitChangePlan(unitChanges
            .Where(i => UnitConversion.CanConvert(i.Signal.Unit, i.Unit))
            .Select(i => (i.Signal.Id, i.Signal.Unit, i.Unit)));
        // A refusal returns before the undo group opens, so nothing has changed. A null
        // confirmNumbers never asks.
        if (plan.Count > 0 && confirmNumbers is not null && !confirmNumbers(plan)) return false;

        // ApplySignalEdits and ApplyLogSetup both record history inside this group, so Edit → Undo
        // reverts them together.
        using (UndoHistory.BeginGroup("Log setup"))
        {
            // The unit changes, plus the new signals when there is no log.
            var edits = unitChanges
                .Select(i => new SignalEdit(i.Signal, i.Unit, i.Column?.Name ?? "", i.ColumnUnit, false))
                .ToList();
            if (!setup.HasLog) edits.AddRange(setup.NewSignals.Select(s => new SignalEdit(s, s.Unit, "", "", true)));
            if (edits.Count > 0) ApplySignalEdits(edits, plan);

            // With a log, its mappings go to the active log profile.
            if (setup.HasLog)
                ApplyLogSetup(setup.BuildResult());
        }
        // With a log, ApplyLogSetup has already written its own status, so only the case without a
        // log sets one here.
        if (!setup.HasLog)
        {
            StatusText = setup.UnitChanges.Count + setup.NewSignals.Count == 0
                ? "Log Setup: nothing changed."
                : $"Log Setup saved: {unitChanges.Count} unit change(s), {setup.NewSignals.Count} new signal(s). Edit → Undo reverts it.";
        }
        return true;
    }

    /// <summary>
    /// Edits the ACTIVE log profile's column mappings, NotInLog list and fuel
    /// model from the Log Setup window. The profile fields all change as one
    /// unit; one history entry.
    /// </summary>
    public void ApplyLogSetup(LogSetupResult r)
    {
        var profile = ActiveLogProfile;
        if (profile is null) return;
        // New signals and learned spellings go into the shared library first.
        foreach (var ns in r.NewSignals) SignalLibrary.AddOrReplace(ns);
        // The library additions are not part of the before/after state this history entry
        // restores.
        foreach (var (signalId, column) in r.Learn) SignalLibrary.LearnSpelling(signalId, column);
        // The lists are copied with ToList, so later edits to the profile's lists cannot change
        // the saved "before" state.
        var before = (profile.Name, profile.FuelModel,
            profile.Mappings.ToList(), profile.NotInLog.ToList());
        // A blank or whitespace-only name keeps the profile's current name.
        var after = (Name: r.Name.Trim().Length > 0 ? r.Name.Trim() : profile.Name,
            r.FuelModel, r.Mappings.ToList(), r.NotInLog.ToList());
        // The new state is applied first. The history entry then holds both directions, so undo
        // and redo replay whole snapshots.
        SetLogProfileState(after);
        UndoHistory.Push("Log setup", () => SetLogProfileState(before), () => SetLogProfileState(after));
        // This is computed after the new mappings are in place, so the status lists what is still
        // unconnected after the save.
        var missing = LogSetupMissingSignals();
        StatusText = $"Log setup saved for {profile.Name}: {profile.Mappings.Count} signals connected." +
            (missing.Count > 0 ? " Still not connected: " + string.Join(", ", missing) + "." : "")
            + " Edit → Undo reverts it.";
    }

    /// <summary>Puts a snapshot of the active log profile back (name, fuel model, mappings and
    /// NotInLog), saves the library and re-reads the log through the mappings.</summary>
    private void SetLogProfileState((string Name, string FuelModel, List<SignalMapping> Mappings, List<string> NotInLog) state)
    {
        var profile = ActiveLogProfile;
        if (profile is null) return;
        profile.Name = state.Name;
        profile.FuelModel = state.FuelModel;
        // Copies, so a later edit to the profile never changes the snapshot.
        profile.Mappings = state.Mappings.ToList();
        profile.NotInLog = state.NotInLog.ToList();
        SignalLibrary.Save();
        ResolveLogProfile();
        ApplySignalMappingChange();
    }

    /// <summary>
    /// The open Log Setup window's state. Null while no Log Setup window is open.
    /// </summary>
    public LogSetupViewModel? OpenLogSetup { get; set; }

    /// <summary>Shows the Log Setup window for the given state; set by the view.</summary>
    public Action<LogSetupViewModel>? ShowLogSetupFor { get; set; }

    /// <summary>A Log Setup state prepared but not yet shown in a window.</summary>
    public LogSetupViewModel? PendingLogSetup { get; private set; }

    /// <summary>
    /// A window that is open takes precedence, so log_setup_read reflects edits not yet saved. A
    /// new state is built only when none exists.
    /// </summary>
    private LogSetupViewModel CurrentOrNewLogSetup()
        => OpenLogSetup ?? PendingLogSetup ?? new LogSetupViewModel(this, 2);

    /// <summary>
    /// The getter for log_setup_read: the loaded log's columns (header, unit, range,
    /// traits, a few evenly spread values) and the configuration's signal list (name,
    /// FTT unit, quantity, current match), taken from the open Log Setup state (or a
    /// new one). "Unit in header" counts the header's own unit and the log's channel
    /// units.
    /// </summary>
    public MapOpResult LogSetupRead()
    {
        // Reading needs both a loaded log and an active profile, because the summary is labelled
        // with the profile's name.
        if (_csvLog is null || ActiveLogProfile is null)
            return Fail("No log loaded. Ask the user to load a log first (Load CSV).");
        var setup = CurrentOrNewLogSetup();

        var log = _csvLog;
        var stats = SignalMatcher.ComputeStats(log);
        var columns = new List<string>();
        foreach (var col in log.Headers)
        {
            var s = stats[col];
            string unit = UnitConversion.ParseHeader(col).Unit;
            if (unit.Length == 0 && log.Channels.TryGetValue(col, out var meta)) unit = meta.Unit;
            if (s.Count == 0) { columns.Add($"{col}|{unit}|empty"); continue; }
            if (!s.IsNumeric) { columns.Add($"{col}|{unit}|text"); continue; }
            var vals = new List<double>(log.Rows.Count);
            // Only finite values are kept. NaN and infinities would distort the traits and the
            // sample values.
            foreach (var row in log.Rows)
                if (row.TryGetValue(col, out var v) && v is { } d && !double.IsNaN(d) && !double.IsInfinity(d))
                    vals.Add(d);
            var traits = new List<string>();
            if (vals.All(v => v == Math.Floor(v))) traits.Add("int");
            // Counting stops at 9 distinct values. Nine means "more than 8", so a column with 8 or
            // fewer values gets a "levels" trait.
            int distinct = vals.Distinct().Take(9).Count();
            if (distinct == 1) traits.Add("constant");
            else if (distinct <= 8) traits.Add($"{distinct} levels");
            bool mono = true;
            // "Rising" means never decreasing, so repeated values still count. A constant column
            // is excluded by distinct > 1.
            for (int i = 1; i < vals.Count && mono; i++) mono = vals[i] >= vals[i - 1];
            if (mono && distinct > 1) traits.Add("always rising");
            // Example: 25 zeros in 100 values gives 0.25, reported as "25 % zero". Below 20 %
            // nothing is reported.
            double zeros = vals.Count(v => v == 0) / (double)vals.Count;
            if (zeros >= 0.2) traits.Add($"{zeros:P0} zero");
            // Eight indices are spread from first to last value. With 100 values, i*99/7 gives 0,
            // 14, 28, 42, 56, 70, 84, 99. The long cast keeps i*(Count-1) from overflowing int on
            // very long logs.
            var samples = Enumerable.Range(0, 8)
                .Select(i => FormatAxisValue(vals[(int)((long)i * (vals.Count - 1) / 7)]));
            columns.Add($"{col}|{unit}|{FormatAxisValue(s.Min)}..{FormatAxisValue(s.Max)} med {FormatAxisValue(s.Median)}"
                + $"|{string.Join(",", traits)}|{string.Join(" ", samples)}");
        }

        // Signals the config needs, connected or declared missing; missing and guessed first.
        var signals = setup.AllSignals
            .Where(i => i.IsNeeded || i.Column is not null || i.NotInLog)
            .OrderByDescending(i => i.IsMissing).ThenByDescending(i => i.IsGuess)
            .Select(i => $"{i.Token}|{i.Title}|{i.Unit}|{i.Signal.Quantity}|"
                + (i.Column is null ? i.NotInLog ? "not in this log" : i.IsMissing ? "MISSING" : "none"
                   : (i.IsGuess ? "guess" : "set") + $": {i.Column.Name}" + (i.ColumnUnit.Length > 0 ? $" ({i.ColumnUnit})" : ""))
                + (i.IsNeeded ? "" : "|not used by this config"))
            .ToList();

        // Missing and guessed signals are counted over all signals, including ones this config
        // does not use.
        int missing = setup.AllSignals.Count(i => i.IsMissing);
        int guessed = setup.AllSignals.Count(i => i.IsGuess);
        string have = $"{ActiveLogProfile.Name}: {log.Headers.Count} columns. "
            + $"This config needs {setup.AllSignals.Count(i => i.IsNeeded)} signals: "
            + $"{missing} missing, {guessed} guessed. "
            + $"Suggest with log_setup_suggest (the user checks them in Log Setup).";
        return OkResult(have, new
        {
            profile = ActiveLogProfile.Name,
            logKind = LogKindDetector.DetectKind(log.Headers),
            rowCount = log.Rows.Count,
            timeUnit = TimeUnitDescription,
            columnsTsv = "name|unit in header|min..max med median|traits|8 values spread through the log",
            exampleColumns = columns,
            rowsTsv = "TOKEN|name|FTT unit|quantity|status",
            exampleRows = signals,
            tips = "signals_list(search) lists every FTT signal (e.g. EGT_n, INJ_PRI_n, corners _LF/_RF).",
        });
    }
}
