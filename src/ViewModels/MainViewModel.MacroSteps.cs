using FuelMapTuner.Models;
using FuelMapTuner.Services;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>
    /// Runs one structured step through the app's own operations: a map action (write/combine/accumulate), a map
    /// tool via its API (smooth/interpolate/fill/copy/paste/smart-fill/adjust/multiply), a direct cell edit, or any
    /// registered model command (time channel / filter / math channel ops, set_prop, view). Returns whatever the
    /// app reported, so a failed step stops the macro with a reason.
    /// </summary>
    private async Task<(bool ok, string message)> RunStepAsync(MacroStep s)
    {
        try
        {
            switch (s.Kind)
            {
                case "map_action":
                {
                    var name = s.Get("name");
                    var a = MapActions.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (a is null)
                        return (false, $"Map action '{name}' no longer exists.");
                    RunAction(a);
                    return (true, "");
                }

                case "map_tool":
                case "fill":
                case "copy":
                case "paste":
                {
                    // Select the map (and a computed region if given), then run the tool or copy/paste — applying it
                    // to that selection and re-syncing the map view the same way the toolbar buttons do.
                    if (!TrySelectMap(s.Get("view"), out var err))
                        return (false, err!);
                    (int x0, int x1, int y0, int y1)? region = null;
                    // The region is parsed only when x0 is present; without it the tool acts on
                    // whatever selection is already there.
                    if (s.Get("x0") is not null)
                    {
                        if (!TryRect(s, out var rect, out err))
                            return (false, err!);
                        region = rect;
                    }
                    // Target map for an operation that writes cells (fill/smooth/interp/smart-fill/manual edit): it
                    // defaults to the view map — the one under Map Navigation, the map the user is looking at — so
                    // "select a region and fill" writes where that region is. An explicit `target` that no longer
                    // exists fails, matching `map_action`.
                    var target = s.Get("target");
                    // Only an explicit target is checked; without one the tools write to the view
                    // map that was just selected.
                    if (target is not null && !WorkspaceMaps.Any(m => string.Equals(m.Name, target, StringComparison.OrdinalIgnoreCase)))
                        return (false, $"Target map '{target}' no longer exists in this config.");

                    // The overrides carry the region and target into the tool methods for this one
                    // step; the finally block below clears them even when a tool throws or returns
                    // early, so later toolbar use is not redirected.
                    _toolRegionOverride = region;
                    _toolTargetOverride = target;
                    try
                    {
                        // Selecting the region first makes tools that act on the selection use it,
                        // and leaves it highlighted once the step is done.
                        if (region.HasValue)
                            SetSelectedMapCells(RegionCells(region.Value));
                        switch (s.Kind)
                        {
                            case "fill":
                                // One discrete, undoable edit (typing into cells registers one each time).
                                RecordMapEdit("Fill cells", () => FillSelection(ParseNumberOrZero(s.Get("value")), additive: s.Get("additive") == "true"));
                                RequestRecomputeAfterEdit();
                                break;
                            case "copy":
                                CopyMapToClipboard();
                                break;
                            case "paste":
                                PasteMapFromClipboard();
                                break;
                            default:
                                switch (s.Get("tool"))
                                {
                                    case "smooth":
                                        SmoothSelection();
                                        break;
                                    case "interp_h":
                                        InterpolateSelection(horizontal: true);
                                        break;
                                    case "interp_v":
                                        InterpolateSelection(horizontal: false);
                                        break;
                                    case "smart_fill":
                                        OpenSmartFill(); // modal: runs the adjacent-cell fill on its Fill button, then closes
                                        break;
                                    case "add":
                                        AdjustSelection(ParseNumberOrZero(s.Get("value")));
                                        break;
                                    case "multiply":
                                        MultiplySelection(ParseNumberOrZero(s.Get("value")));
                                        break;
                                    default:
                                        // An unknown tool returns from inside the try, and the
                                        // finally block still clears the overrides.
                                        return (false, $"Unknown map tool '{s.Get("tool")}'.");
                                }
                                break;
                        }
                    }
                    finally
                    {
                        _toolRegionOverride = null;
                        _toolTargetOverride = null;
                    }
                    return (true, "");
                }

                case "set_cells":
                {
                    if (!TrySelectMap(s.Get("view"), out var err))
                        return (false, err!);
                    if (_cells is null)
                        return (false, "No map grid.");
                    var h = _cells.GetLength(0); var w = _cells.GetLength(1);
                    // The layer is read once, before the edit is recorded, so redoing the edit
                    // writes to this layer even if the selection has moved on.
                    var layer = SelectedMapLayer;
                    // A cell is "row,col,value" and cells are split by ';'. Entries without
                    // exactly three parts are dropped silently and are never reported as errors.
                    var cells = (s.Get("cells") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split(','))
                        .Where(p => p.Length == 3)
                        .ToList();
                    // Every recorded position is checked against the current grid before anything
                    // is written, so a step from a map with more rows or columns fails whole and
                    // never half-applies. Negative indexes pass this check.
                    if (cells.Any(p => !(int.TryParse(p[0], out var r) && r < h && int.TryParse(p[1], out var c) && c < w)))
                        return (false, "A recorded cell is outside this map grid — the axes may have changed.");
                    RecordMapEdit("Edit cells", () =>
                    {
                        foreach (var p in cells)
                            _cells![int.Parse(p[0]), int.Parse(p[1])].SetLayerValue(layer, ParseNumberOrZero(p[2]));
                        RefreshGridDisplay();
                    });
                    // Manual grid edits feed the decoded tables like every other map edit does — a macro that writes
                    // a correction has changed the map, and anything downstream recomputed from the OLD values would
                    // be stale. Coalesced (the recompute waits out the trickle of steps).
                    RequestRecomputeAfterEdit();
                    return (true, "");
                }

                case "set_prop":
                    return SetPropStep(s);

                case "command":
                    if (MacroCommandRunner is null)
                        return (false, "Reports can't run here.");
                    return await MacroCommandRunner(s.Get("command") ?? "", s.Get("args") ?? "{}");

                default:
                    return (false, $"Unknown step kind '{s.Kind}'.");
            }
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Changes one property of an existing time channel / filter / math channel / cell filter, undoably, and
    /// refreshes what depends on it.
    /// Kinds: time_channel, filter, math, cell_filter, cell_filters (the legacy global sigma / min-samples
    /// settings).
    /// </summary>
    private (bool ok, string message) SetPropStep(MacroStep s)
    {
        var kind = s.Get("kind") ?? "";
        var name = s.Get("key") ?? "";
        var prop = s.Get("prop") ?? "";
        var text = s.Get("value") ?? "";

        object? target = kind switch
        {
            "time_channel" => TimeChannels.FirstOrDefault(t => string.Equals(t.OutputChannelName, name, StringComparison.OrdinalIgnoreCase)),
            "filter" => CustomFilters.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)),
            "math" => MathChannels.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)),
            "cell_filter" => CellFilters.Rules.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)),
            "cell_filters" => LegacyCellFilterTarget(ref prop),
            _ => null,
        };
        if (target is null)
            return (false, $"No {kind.Replace('_', ' ')} named '{name}' in this config.");

        // The lookup is by exact, case-sensitive public instance property name. Read-only
        // properties are refused below.
        var pi = target.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (pi is null || !pi.CanWrite)
            return (false, $"'{prop}' can't be set.");

        object? value;
        // A conversion failure is reported against the text and property; any exception type
        // counts as an invalid value.
        try { value = ConvertTo(text, pi.PropertyType); }
        catch { return (false, $"'{text}' isn't a valid value for {prop}."); }

        // The old value is read before the set, so undo can restore it; pushing undo only after a
        // successful set means a rejected value leaves no history entry.
        var before = pi.GetValue(target);
        pi.SetValue(target, value);

        // Undo and redo capture the PropertyInfo, the target and both values, so they restore this
        // exact object even after the collection is reordered. Each one re-runs the same refresh
        // as the first apply.
        UndoHistory.Push($"{kind} {name}: {prop}", () => { pi.SetValue(target, before); AfterChannelChange(); },
                                                   () => { pi.SetValue(target, value); AfterChannelChange(); });
        AfterChannelChange();
        return (true, "");
    }

    private object? LegacyCellFilterTarget(ref string prop)
    {
        (CellFilterKind Kind, string Prop)? map = prop switch
        {
            "EnableSigma" => (CellFilterKind.SigmaOutlier, "Enabled"),
            "SigmaK" => (CellFilterKind.SigmaOutlier, "Value"),
            "EnableMinSamples" => (CellFilterKind.MinSamples, "Enabled"),
            "MinSamples" => (CellFilterKind.MinSamples, "Value"),
            _ => null,
        };
        if (map is null)
            return null;
        // This rewrites the caller's prop to the rule's own property name, so the reflection
        // lookup in SetPropStep finds Enabled or Value on the rule.
        prop = map.Value.Prop;
        // The legacy properties belong to the built-in rule of that kind that isn't tied to a map.
        return CellFilters.Rules.FirstOrDefault(r => r.Kind == map.Value.Kind && string.IsNullOrWhiteSpace(r.MapId));
    }

    private void AfterChannelChange()
    {
        RefreshAvailabilityState();
        InvalidatePreparedRows();
        ScheduleRecomputeMaps(0, "Macro changed a channel/filter");
        MarkDirty();
    }

    private static object? ConvertTo(string text, Type type)
    {
        var u = Nullable.GetUnderlyingType(type);
        if (u is not null)
        {
            // For a nullable property an empty string clears the value; a non-nullable type gets
            // the empty text and fails to parse.
            if (text.Length == 0) return null;
            type = u;
        }
        if (type == typeof(string)) return text;
        // Enum names match case-insensitively; a numeric string is accepted as well, and
        // Enum.Parse does not check it is a defined member.
        if (type.IsEnum) return Enum.Parse(type, text, ignoreCase: true);
        if (type == typeof(bool)) return bool.Parse(text);
        // Numbers parse with the invariant culture, so "1.5" means one and a half whatever the
        // machine's locale.
        return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A drag-selected cell in the active map grid (FuelTablesView positions).</summary>
    public bool IsMapCellSelected(int row, int col) => _selectedMapCells.Contains((row, col));

    /// <summary>Count of distinct selected cells.</summary>
    public int SelectedMapCellCount => _selectedMapCells.Count;

    /// <summary>Bumps on every selection change (including clears) so cell controls can redraw their highlight
    /// cheaply.</summary>
    public int MapSelectionRevision
    {
        get => _mapSelectionRevision;
        private set { if (_mapSelectionRevision != value) { _mapSelectionRevision = value; Raise(); } }
    }

    /// <summary>
    /// Replaces the selection with the given map cells (negative positions are skipped), so "view a map, run a
    /// tool with a computed region" leaves the acted-on area highlighted — exactly where a user dragging that
    /// region would have it. Callers pass the same indexing the hand-drag path uses — see
    /// <see cref="RegionCells"/>.
    /// </summary>
    public void SetSelectedMapCells(IEnumerable<(int, int)> cells)
    {
        _selectedMapCells.Clear();
        foreach (var cell in cells)
        {
            // Positions with a negative row or column are dropped, so a clamped or missing axis
            // index never lands in the selection.
            if (cell.Item1 >= 0 && cell.Item2 >= 0)
                _selectedMapCells.Add(cell);
        }
        // The revision is bumped even when the new selection equals the old one, so the cells
        // always redraw.
        MapSelectionRevision++;
    }

    /// <summary>True when the workspace notebook holds anything — notes and/or AI steps.</summary>
    public bool HasWorkspaceNotes =>
        !string.IsNullOrWhiteSpace(Workspace?.Notes) || !string.IsNullOrWhiteSpace(Workspace?.AiSteps);

    /// <summary>True when the notebook holds AI steps — the structured, ordered round the tuning AI follows.</summary>
    public bool HasAiSteps => !string.IsNullOrWhiteSpace(Workspace?.AiSteps);

    /// <summary>Stable fingerprint of the notebook text (notes + AI steps); clients reuse their last fetch on a match.</summary>
    public string WorkspaceNotesDigest()
    {
        var joined = Workspace?.Notes + "\u001E" + Workspace?.AiSteps;
        // Notes and steps both empty leave only the separator, length 1, so an empty notebook
        // digests to "" and not to a hash.
        if (joined.Length == 1) return "";
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Only the first 8 bytes of the SHA-256 go to hex, giving a 16-character lowercase
        // fingerprint; the separator keeps "ab"+"c" and "a"+"bc" from matching.
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(joined)), 0, 8).ToLowerInvariant();
    }

    /// <summary>The notebook's current text plus its timestamp, for the <c>workspace_notes</c> command. AI steps lead and say to follow them exactly; notes follow as background.</summary>
    public object WorkspaceNotesState()
    {
        var text = Workspace?.Notes ?? "";
        var steps = Workspace?.AiSteps ?? "";
        var hasSteps = !string.IsNullOrWhiteSpace(steps);
        var usage = hasSteps
            ? "Follow aiSteps EXACTLY, in order, one step at a time — they are the user's procedure for this config. Use the notes text only as background. Don't add steps or re-read things the steps don't ask for; if a step fails or doesn't fit what you see, stop and ask the user."
            : "No AI Steps are set for this config. Follow the notes text as the workflow; keep it economical.";
        return new
        {
            exists = HasWorkspaceNotes,
            usage,
            aiSteps = hasSteps ? steps : null,
            text,
            chars = text.Length,
            digest = WorkspaceNotesDigest(),
            updatedUtc = string.IsNullOrWhiteSpace(Workspace?.NotesUpdatedUtc) ? null : Workspace!.NotesUpdatedUtc,
        };
    }

    /// <summary>The notebook for <c>config_context</c> / <c>state</c>: the whole text, but capped so a long scratchpad doesn't bloat every context read.</summary>
    public (string text, bool truncated) WorkspaceNotesForState(int max = 800)
    {
        var text = Workspace?.Notes ?? "";
        // The cap counts UTF-16 chars, so a cut at max can split a surrogate pair. AI steps are
        // not included here.
        return text.Length > max ? (text[..max], true) : (text, false);
    }

    /// <summary>Replaces the notebook's notes with the exact string given — the <c>set_workspace_notes</c> command. Undoable like any workspace edit; saved when the config is saved.</summary>
    public MapOpResult SetWorkspaceNotes(string? text)
    {
        var before = Workspace!.Notes;
        var after = text ?? "";
        // An unchanged text returns early, so no empty undo entry is pushed.
        if (before == after)
            return OkResult("Workspace Notes unchanged.");
        Workspace.Notes = after;
        UndoHistory.Push("edit workspace notes", () => Workspace.Notes = before, () => Workspace.Notes = after);
        return OkResult($"Workspace Notes updated ({after.Length} chars). Save the config (Save As) to keep them.");
    }

    /// <summary>Replaces the AI Steps — the <c>set_ai_steps</c> command. The steps lead the notebook: the tuning AI treats them as the user's exact procedure and follows them in order, using the notes as background. Undoable; saved with the config (Save As).</summary>
    public MapOpResult SetAiSteps(string? text)
    {
        var before = Workspace!.AiSteps;
        var after = text ?? "";
        // A null text clears the steps like an empty one; setting the same text again returns
        // early with no undo entry.
        if (before == after)
            return OkResult("AI Steps unchanged.");
        Workspace.AiSteps = after;
        UndoHistory.Push("edit AI steps", () => Workspace.AiSteps = before, () => Workspace.AiSteps = after);
        return OkResult($"AI Steps updated ({after.Length} chars). Save the config (Save As) to keep them.");
    }

    /// <summary>Drafts ready-to-run AI Steps from what's configured: the read → smooth-only-the-block → quality report
    /// loop, with this config's real action names, the maps that need smoothing (taken from each action's write
    /// target) and its enabled row filters. A starting point — the user adjusts.</summary>
    public string DraftAiSteps()
    {
        var actions = MapActions.Where(a => !string.IsNullOrWhiteSpace(a.Name)).ToList();
        // Smoothing targets come from each action's write map, limited to maps that still exist
        // and are editable. Distinct keeps a map shared by several actions from being smoothed
        // twice.
        var targets = actions.Select(a => WorkspaceMaps.FirstOrDefault(m => string.Equals(m.Name, a.TargetMap, StringComparison.OrdinalIgnoreCase)))
            .Where(m => m?.IsEditable == true).Distinct().ToList();
        if (targets.Count == 0)
        {
            // With no usable action target, the draft falls back to the Edited-role map, then to
            // any editable map. If neither exists, no smoothing steps are written.
            var fallback = WorkspaceMaps.FirstOrDefault(m => m.ReportRole == Models.Workspace.MapReportRole.Edited) ?? WorkspaceMaps.FirstOrDefault(m => m.IsEditable);
            if (fallback is not null) targets.Add(fallback);
        }
        var filters = CustomFilters.Where(f => f.Enabled).Select(f => f.Name).ToList();

        var sb = new System.Text.StringBuilder();
        var n = 1;
        // Each step's number comes from n, so a step that refers back to an earlier one uses n -
        // 1, the number of the read_map step just written.
        void AddNumberedStep(string text) => sb.AppendLine($"{n++}. {text}");
        sb.AppendLine("ONE TUNING ROUND — follow in order, one step at a time. After each step, tell me in one line what happened.");
        sb.AppendLine("Stop and ask me if a step fails or the result looks wrong. Don't do anything that isn't listed.");
        sb.AppendLine();
        if (Macros.Count > 0)
            sb.AppendLine("(Recorded macros exist: " + string.Join(", ", Macros.Select(m => $"\"{m.Name}\"")) + ". If one is the whole round, just do macro(action:\"run\", name:\"…\") and report the result instead of the steps below.)").AppendLine();
        AddNumberedStep("health_scan(show:false). If any Critical rule found events, list the worst 3 (time and value) and ask me whether to continue.");
        AddNumberedStep("check_setup(show:false). If it reports any Problem, stop and tell me.");
        AddNumberedStep(filters.Count > 0
            ? "Row filters that should be ON: " + string.Join(", ", filters.Select(f => $"\"{f}\"")) + ". Don't change filters."
            : "No row filters are enabled. Don't add any unless I ask.");
        if (actions.Count > 0)
            foreach (var a in actions)
                AddNumberedStep($"map_action_run(name:\"{a.Name}\")  — writes to \"{RoleLabel(a.TargetMap)}\".");
        else
            AddNumberedStep("(No map actions in this config — add the step that creates the correction here.)");
        foreach (var target in targets)
        {
            AddNumberedStep($"read_map(\"{target.Name}\") once.");
            // The smooth is limited to the block with data so that no-data zero cells are not
            // blended into the corrections.
            AddNumberedStep($"Smooth only the block that has data: from step {n - 1}, find the lowest/highest X and Y values with non-zero cells, then " +
                $"map_tool(tool:\"smooth\", target:\"{target.Name}\", xMin:<low X>, xMax:<high X>, yMin:<low Y>, yMax:<high Y>). " +
                "One call. Never smooth the whole map (it would blend the no-data zeros into the corrections) and don't edit cells by hand.");
        }
        if (ReportRolesValid())
            AddNumberedStep("tune_quality_report(show:true). Summarize it in 3 lines" + (ReportGrids().Count > 1 ? " per grid, and one line for all grids together." : "."));
        else
            AddNumberedStep("tune_quality_report(show:true) — set the Base/Edited/Data maps first (Workspace Designer → Maps → Report role, on each grid). Summarize it in 3 lines.");
        AddNumberedStep("Tell me what changed and what to copy back to the ECU, then prompt_user_save(). Stop there.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>The name of the map an action writes to (its target may be the id or the name).</summary>
    private string RoleLabel(string targetMap) => ResolveMapByActionTarget(targetMap)?.Name ?? targetMap;

    /// <summary>A macro's fill step: sets the selected cells (all cells when none are selected) to
    /// value, or with additive adds value to the selected cells that have one.</summary>
    private void FillSelection(double value, bool additive)
    {
        if (additive) AdjustSelectionCore(value);
        else FillSelectedCells(value);
    }

    /// <summary>Settings for the power/torque estimate; any change to them marks the config dirty.</summary>
    public PowerTorqueSettings PowerSettings
    {
        get => _powerTorque;
        set
        {
            // Handlers move from the old settings object to the new one, so edits to a replaced
            // object stop marking the config dirty. A null value is swapped for fresh defaults.
            if (ReferenceEquals(_powerTorque, value)) return;
            _powerTorque.PropertyChanged -= PowerTorque_PropertyChanged;
            _powerTorque = value ?? new PowerTorqueSettings();
            _powerTorque.PropertyChanged += PowerTorque_PropertyChanged;
            Raise();
        }
    }

    private void PowerTorque_PropertyChanged(object? sender, PropertyChangedEventArgs e) => MarkDirty();

    /// <summary>
    /// The normalized row keys a signal reads from: its own key if the mapped signals include it, otherwise
    /// every instance (above 0) with the same base ID.
    /// </summary>
    private List<string> PowerKeys(string id)
    {
        var all = new HashSet<string>(MappedSignalIds(), StringComparer.OrdinalIgnoreCase);
        var key = NormalizeKey(id);
        if (all.Contains(key))
            return new List<string> { key };
        // The instance check (above 0) with a matching base ID lets "INJ_PRI_DUTY" resolve to its
        // numbered instances when the plain key isn't mapped. An empty list means the signal isn't
        // available.
        return all.Where(k => FindSignal(k) is { Instance: > 0 } sig && string.Equals(sig.BaseId, id, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private bool HasLog => _csvLog is { Rows.Count: > 0 };

    private bool UsesDuty(string dutyId) => PowerKeys(dutyId).Count > 0;

    /// <summary>
    /// The signals the power/torque estimate reads, each with what it's for, whether the calculation needs it
    /// and whether the current settings use it.
    /// </summary>
    public List<PowerSignalCheck> PowerSignalChecks()
    {
        var s = PowerSettings;
        var list = new List<PowerSignalCheck>();
        void Add(string id, string what, bool required, bool used)
            => AddPowerSignalCheck(list, id, what, required, used);

        Add("RPM", "Engine speed: turns injector pulse width into fuel per minute, places each row on the curve " +
                   "and turns power into torque.", required: true, used: true);
        // With a duty signal mapped the estimate uses it and the pulse width is unused; without
        // one the duty is optional and the pulse width is what's read.
        var primaryDuty = UsesDuty("INJ_PRI_DUTY");
        Add("INJ_PRI", "How long the primary injectors are open each time (ms). With the injector flow and RPM " +
                       "this gives the fuel flow." + (primaryDuty ? " Not used: the log has the injector duty, which is used instead." : " Or connect the injector duty instead."),
            required: true, used: !primaryDuty);
        Add("INJ_PRI_DUTY", "How much of the time the primary injectors are open (%). Used instead of the pulse " +
                            "width when the log has it.",
            required: primaryDuty, used: true);
        var secondaryDuty = UsesDuty("INJ_SEC_DUTY");
        // INJ_SEC is flagged required no matter the staging setting, but it is used only with
        // staged injection and no secondary duty.
        Add("INJ_SEC", "Secondary injector pulse width (staged injection)." + (secondaryDuty ? " Not used: the log has the secondary duty." : ""), required: true, used: s.Staged && !secondaryDuty);
        Add("INJ_SEC_DUTY", "Secondary injector duty (staged injection), used instead of the pulse width when the " +
                            "log has it.",
            required: secondaryDuty, used: s.Staged);
        Add("TPS", "Throttle: only rows at wide-open throttle are used, so the curve is full power.", required: false, used: s.MinThrottlePct > 0);
        Add("LAMBDA", "Measured mixture: fuel richer than best power makes no extra power, so it's taken off.", required: false, used: s.MixtureCorrection);
        Add("LAMBDA_TARGET", "The ECU's target mixture, used as best power when Use the log's λ target is ticked.", required: false, used: s.MixtureCorrection && s.UseLogTarget);
        Add("FUEL_PRESS", "Fuel pressure: injectors flow more at higher pressure, so the rated flow is scaled by " +
                          "√(fuel pressure ÷ rated pressure), row by row. Without it, the running pressure you " +
                          "enter is used.",
            required: false, used: true);
        Add("MAP", "Manifold pressure: with boost, the boost is taken off the logged fuel pressure to get the " +
                   "pressure across the injectors.",
            required: false, used: s.Induction != Induction.NaturallyAspirated && PowerKeys("FUEL_PRESS").Count > 0);
        Add("BARO", "Barometric pressure: the SAE weather correction (without it, the pressure you enter is " +
                    "used), and the boost (MAP − BARO) with a boosted engine.",
            required: false, used: s.SaeCorrection || (s.Induction != Induction.NaturallyAspirated && PowerKeys("FUEL_PRESS").Count > 0));
        Add("IAT", "Intake air temperature: the SAE weather correction (without it, the temperature you enter is " +
                   "used).",
            required: false, used: s.SaeCorrection);
        return list;
    }
}
