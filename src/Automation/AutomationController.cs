using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FuelMapTuner.Automation;

/// <summary>
/// The orchestration tools the AI drives: cell filters, the data timeline,
/// the Data Graph channels, loading/closing/checking the config, the tune
/// quality report, and the AI snapshot.
/// </summary>
public sealed partial class AutomationController
{
    private FilterManagerWindow? _mgr;

    /// <summary>
    /// Undo actions for the edits made through the open dialog; ui_cancel runs them, and OK
    /// (ui_commit) or closing the dialog clears them.
    /// </summary>
    private readonly List<Action> _rollback = new();

    private static Window? Main => Application.Current?.MainWindow;

    /// <summary>
    /// Bring a view forward by MainWindow header, showing the request on
    /// screen.
    /// </summary>
    private async Task<AutoResponse> ShowViewAsync(JsonElement a)
    {
        // Lower-cased with spaces, underscores and hyphens stripped, so "Data Graph", "data_graph"
        // and "data-graph" compare equal. Matching is a substring test in Views order, so a key
        // that is contained in another (such as scatter within scatter3d) wins only if it comes
        // first.
        var requested = (ArgStr(a, "view") ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        var match = Views.FirstOrDefault(v => requested.Contains(v.Key));
        // Views entries are value tuples; FirstOrDefault yields a default with a null Header when
        // nothing matched.
        if (match.Header == null)
            return AutoResponse.Fail("view must be one of: map | data_graph | scatter | scatter3d.");
        await SelectView(match.Header);
        return Ok($"Showing the {ActiveViewHeader()} view.", GetState());
    }

    /// <summary>
    /// The main views by the key ui_show_view matches and the AutoId of their tab. scatter3d comes
    /// before scatter, because "scatter3d" also contains "scatter".
    /// </summary>
    private static readonly (string Key, string Header)[] Views =
    {
        ("map", "View.MapView"),
        ("datagraph", "View.DataGraph"),
        ("scatter3d", "View.Scatter3D"),
        ("scatter", "View.Scatter"),
    };

    /// <summary>Brings the main-view tab with this AutoId forward, highlighting it first.</summary>
    private async Task SelectView(string autoId)
    {
        UiAutomationHelpers.BringToFront(Main);
        if (UiAutomationHelpers.FindByAutoId(Main, autoId) is not TabItem tab || tab.IsSelected) return;
        await UiAutomationHelpers.HighlightAsync(tab, engage: true);
        tab.IsSelected = true;
        // The pump lets the view lay itself out before the pause, so the person sees it.
        UiAutomationHelpers.Pump();
        await UiAutomationHelpers.StepPause();
    }

    private static string? ActiveViewHeader()
    {
        var tabs = Main?.FindName("MainViewTabs") as TabControl;
        return (tabs?.SelectedItem as TabItem)?.Header?.ToString();
    }

    /// <summary>
    /// Replace the cell filters — the performance floor that drops unstable
    /// cells before any tuning. The AI proposes a rule set in plain language;
    /// the user reviews it in MapView's Cell Filters card and can start over
    /// with Reset Recommended. Filters are persistent settings: maps
    /// recompute on their own, nothing to refresh.
    ///
    /// rules is the FULL list in run order (order matters — "first disable
    /// below limit wins", and a set/clamp on a cell may feed a later rule's
    /// [CellRpm] column). Each rule needs a kind (MinSampleCount |
    /// StdDevPercent | StdErr | Condition) and a value; a Condition takes a
    /// formula (ftt Map Tool syntax — see the cell-filter system prompt);
    /// map narrows a rule to one named map.
    /// </summary>
    private async Task<AutoResponse> SetCellFiltersAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        var cf = vm.CellFilters;
        if (!a.TryGetProperty("rules", out var rulesEl) || rulesEl.ValueKind == JsonValueKind.Null)
            return AutoResponse.Fail(
                "Pass rules: the full list of cell filters in run order (read the current list from "
                + "ui_get_state -> cellFilters.rules).");
        if (!TryParseCellFilterRules(vm, rulesEl, out var newRules, out var rulesError))
            return AutoResponse.Fail(rulesError);

        // Snapshot before any change; clones so the undo entry holds its own copies, not the live
        // rule objects that later edits may mutate.
        var rulesBefore = cf.Rules.Select(r => r.Clone()).ToList();
        var steps = new List<string>();
        await SelectView("View.MapView");
        // The whole list is swapped in only after every rule parsed; a single bad rule returns
        // before this point and leaves the current filters untouched.
        ReplaceRules(cf, newRules);
        steps.Add(newRules.Count == 0
            ? "Cell filters cleared."
            : "Cell filters → " + string.Join("; ", newRules.Select(r =>
                  r.Name + (r.Enabled ? "" : " (off)") + ": " + r.Summary)) + ".");
        // Snapshot taken after the replace so redo restores exactly what was applied. Both undo
        // and redo clone again on every run, so repeated undo/redo never shares rule instances
        // with the live list.
        var rulesAfter = cf.Rules.Select(r => r.Clone()).ToList();
        vm.UndoHistory.Push("edit cell filters",
            () => ReplaceRules(cf, rulesBefore.Select(r => r.Clone()).ToList()),
            () => ReplaceRules(cf, rulesAfter.Select(r => r.Clone()).ToList()));

        return new AutoResponse
        {
            Ok = true,
            Narration = "Updated the cell filters — maps recompute.",
            Steps = steps,
            Result = CellFilterState(vm),
            State = GetState()
        };
    }

    /// <summary>The current rule list (shared by set_cell_filters and the UI state).</summary>
    private static object CellFilterState(ViewModels.MainViewModel vm) => new
    {
        rules = vm.CellFilters.Rules
            .Select(r => new
            {
                name = r.Name,
                enabled = r.Enabled,
                kind = r.Kind.ToString(),
                value = r.Value,
                map = string.IsNullOrWhiteSpace(r.MapId) ? null : r.MapId,
                formula = r.Kind == Models.CellFilterKind.Condition ? r.Formula : null,
                description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description
            })
            .ToList()
    };

    private static void ReplaceRules(Models.CellFilterSettings cf, List<Models.CellFilterRule> rules)
    {
        // Clear then re-add, rather than assigning a new list, keeps the same Rules collection
        // instance that other code holds onto.
        cf.Rules.Clear();
        foreach (var r in rules)
            cf.Rules.Add(r);
    }

    /// <summary>Parse and validate a rules argument: {kind, name?, description?, enabled?,
    /// value | formula, map?}. Conditions are checked like Add Map formulas (known tokens,
    /// valid syntax). Returns false with a user-facing error.</summary>
    private static bool TryParseCellFilterRules(ViewModels.MainViewModel vm, JsonElement el,
        out List<Models.CellFilterRule> rules, out string error)
    {
        rules = new List<Models.CellFilterRule>();
        error = "";
        if (el.ValueKind != JsonValueKind.Array)
        {
            error = "rules must be a JSON array of cell filters.";
            return false;
        }
        var index = 0;
        foreach (var r in el.EnumerateArray())
        {
            // Index counts from 1 in error messages, so the first array entry reports as rules[1].
            index++;
            if (r.ValueKind != JsonValueKind.Object)
            {
                error = $"rules[{index}] must be an object.";
                return false;
            }
            var kindStr = r.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String
                ? kindEl.GetString() : null;
            // Enum.TryParse also accepts numeric strings such as "7", which parse to undefined
            // values; IsDefined rejects those. The parse ignores case, so "stderr" works.
            if (!Enum.TryParse<Models.CellFilterKind>(kindStr, true, out var kind)
                || !Enum.IsDefined(kind))
            {
                error = $"rules[{index}].kind must be one of: "
                        + string.Join(", ", Enum.GetNames<Models.CellFilterKind>()) + ".";
                return false;
            }
            // The kind text as passed is the default name; a non-blank name below overrides it.
            var rule = new Models.CellFilterRule { Kind = kind, Name = kindStr! };
            if (r.TryGetProperty("name", out var nameEl)
                && nameEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                rule.Name = nameEl.GetString()!;
            if (r.TryGetProperty("description", out var descEl)
                && descEl.ValueKind == JsonValueKind.String)
                rule.Description = descEl.GetString() ?? "";
            if (r.TryGetProperty("enabled", out var enEl)
                && enEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                rule.Enabled = enEl.GetBoolean();
            if (kind == Models.CellFilterKind.Condition)
            {
                var formula = r.TryGetProperty("formula", out var fEl) && fEl.ValueKind == JsonValueKind.String
                    ? fEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(formula))
                {
                    error = $"rules[{index}]: a Condition needs a formula, e.g. \"[StdErr] <= 0.01\".";
                    return false;
                }
                // Stat tokens first (a review's error_formula uses [FlaggedError]) —
                // ValidateMapFormula's own error for those says "unsupported function".
                var unknown = Services.FormulaEvaluator.ExtractTokens(formula)
                    .Where(t => !Services.CellFilterEngine.IsStatName(t)).ToList();
                if (unknown.Count > 0)
                {
                    error = $"rules[{index}].formula: unknown token(s) "
                            + string.Join(", ", unknown.Select(t => $"[{t}]"))
                            + ". Use: " + string.Join(" ", Services.CellFilterEngine.StatNames.Select(s => $"[{s}]"))
                            + ".";
                    return false;
                }
                if (!Models.Workspace.MapFormulaEvaluator.TryValidate(formula, out var problem))
                {
                    error = $"rules[{index}].formula: {problem}";
                    return false;
                }
                rule.Formula = formula;
            }
            else
            {
                // Non-Condition kinds need a finite, non-negative number; a missing value, a
                // string, NaN or a negative all fail with the same message.
                if (!r.TryGetProperty("value", out var valEl) || valEl.ValueKind != JsonValueKind.Number
                    || !double.IsFinite(valEl.GetDouble()) || valEl.GetDouble() < 0)
                {
                    error = $"rules[{index}].value must be a number ≥ 0.";
                    return false;
                }
                rule.Value = valEl.GetDouble();
            }
            if (r.TryGetProperty("map", out var mapEl)
                && mapEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(mapEl.GetString()))
            {
                // A map is matched by id or display name, ignoring case; the rule always stores
                // the id, so a rule given by name still follows its map.
                var match = vm.WorkspaceMaps.FirstOrDefault(x =>
                    string.Equals(x.MapId, mapEl.GetString(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.Name, mapEl.GetString(), StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    error = $"rules[{index}].map: no map '{mapEl.GetString()}'.";
                    return false;
                }
                rule.MapId = match.MapId;
            }
            rules.Add(rule);
        }
        return true;
    }

    // ------------------------------------------------------------------ timeline

    /// <summary>
    /// Set the data cursor and its rolling tail — MapView's "Timeline (data
    /// cursor)" card: off = the normal whole-log overlay; on = each 3D view
    /// animates data up to a cursor (Play automatic) with the N most recent
    /// samples shown as the tail, and Fit to trace drives the camera live
    /// (re-fit after orbiting to fit the orbited geometry). Both settings are
    /// sticky app preferences. enabled / tail_length change on:
    /// tail_length=0 is full cumulative.
    /// </summary>
    private async Task<AutoResponse> SetTimelineAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        var enabled = ArgBool(a, "enabled");
        var tail = ArgInt(a, "tail_length");
        // Range is checked before the nothing-to-change test, so an out-of-range tail fails even
        // when enabled is also passed.
        if (tail is < 0 or > 100000)
            return AutoResponse.Fail("tail_length must be between 0 and 100000 samples.");
        if (enabled == null && tail == null)
            return AutoResponse.Fail("Nothing to change — pass enabled and/or tail_length.");
        var steps = new List<string>();
        await SelectView("View.MapView");
        if (enabled != null)
            await SetMainField("Timeline.Enabled", () => vm.TimelineCursorEnabled = enabled.Value,
                steps, "Timeline cursor → " + (enabled.Value ? "on" : "off") + ".");
        if (tail != null)
            await SetMainField("Timeline.TailLength",
                () => vm.TimelineTailLengthText = tail.Value.ToString(CultureInfo.InvariantCulture),
                steps,
                $"Tail length → {tail.Value} samples.");
        return new AutoResponse
        {
            Ok = true,
            Narration = "Updated the timeline cursor.",
            Steps = steps,
            Result = TimelineState(vm),
            State = GetState()
        };
    }

    /// <summary>The timeline settings (shared by set_timeline and ui_get_state).</summary>
    private static object TimelineState(ViewModels.MainViewModel vm) => new
    {
        enabled = vm.TimelineCursorEnabled,
        tailLength = vm.TimelineTailLengthText
    };

    // ------------------------------------------------------------------ Data Graph channels

    /// <summary>
    /// Choose which Data Graph channels are graphed. show/hide match a
    /// channel NAME (the map/axis name: CellRPM, smLTFT, TargetAFR_Table, …)
    /// or the absolute ChannelKey ("csv::3") for telling apart earlier/later
    /// CRlog tables that share a name; only=true hides every channel not
    /// named in show. The Data Graph must be the visible view — switching
    /// happens here (and is the only way switching happens elsewhere), so
    /// follow with ui_screenshot or get_state to look at the graph.
    /// </summary>
    private async Task<AutoResponse> GraphChannelsAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        // ChannelKey is tried before display name, so an absolute key like "csv::3" picks one
        // table even when several share a name.
        ViewModels.GraphChannelRow? Resolve(string name) =>
            vm.GraphChannels.FirstOrDefault(r => string.Equals(r.ChannelKey, name, StringComparison.OrdinalIgnoreCase))
            ?? vm.GraphChannels.FirstOrDefault(r => string.Equals(r.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        var show = ArgStrArray(a, "show") ?? new List<string>();
        var hide = ArgStrArray(a, "hide") ?? new List<string>();
        var only = ArgBool(a, "only") ?? false;
        // With no show, hide or only, the call just lists channels and does not switch views.
        var changing = show.Count > 0 || hide.Count > 0 || only;
        if (changing)
        {
            if (vm.GraphChannels.Count == 0)
                return AutoResponse.Fail("The Data Graph has no channels yet — load a log first.");
            // All names are resolved up front; one unknown name fails the call before any channel
            // is changed.
            var unknown = show.Concat(hide).Where(n => Resolve(n) == null).ToList();
            if (unknown.Count > 0)
                return AutoResponse.Fail("Not a Data Graph channel: " + string.Join(", ", unknown)
                    + ". Call graph_channels with no arguments to list them.");
            await SelectView("View.DataGraph");
            var showRows = show.Select(n => Resolve(n)!).ToHashSet();
            // With only=true, everything not in show is switched off first, so only=true with an
            // empty show hides every channel.
            if (only)
                foreach (var r in vm.GraphChannels.Where(r => r.Enabled && !showRows.Contains(r)))
                    r.Enabled = false;
            foreach (var n in hide) Resolve(n)!.Enabled = false;
            // Show is applied after hide, so a name in both lists ends up graphed.
            foreach (var r in showRows) r.Enabled = true;
            // A render is requested and the dispatcher pumped so a following screenshot sees the
            // updated graph.
            vm.RequestGraphRender();
            UiAutomationHelpers.Pump();
        }
        var rows = vm.GraphChannels.Select(r => new
        {
            name = r.ChannelKey,
            displayName = r.DisplayName,
            graphed = r.Enabled,
            unit = r.DisplayUnit
        }).ToArray();
        var graphed = rows.Where(r => r.graphed).Select(r => r.name).ToArray();
        return Ok(changing
                ? "Data Graph now shows: " + (graphed.Length > 0 ? string.Join(", ", graphed) : "(nothing)") + "."
                : $"{rows.Length} Data Graph channels ({graphed.Length} graphed).",
            GetState(),
            new { graphed, channels = rows });
    }

    /// <summary>
    /// Load a .ftt/.xml config exactly as if the user picked the file from
    /// Configure & Log: workspace maps, metadata, and channel assignments
    /// restored (assignments match CSV header names later, at load_csv). An
    /// unsaved current config returns a prompt (discard_unsaved defaults
    /// false) — pass true only after the user agreed to lose it. Reads the
    /// XML and brings the main window forward; nothing is written to the
    /// file, and the log is unloaded — call load_csv afterwards to recompute
    /// the maps.
    /// </summary>
    private AutoResponse LoadConfigCmd(JsonElement a)
    {
        var vm = VmOrThrow();
        var path = ArgStr(a, "path");
        if (string.IsNullOrWhiteSpace(path))
            return AutoResponse.Fail("path is required (a .ftt or .xml config).");
        if (!File.Exists(path))
            return AutoResponse.Fail("File not found: " + path);
        if (!AppFile.IsConfigPath(path))
            return AutoResponse.Fail($"Not a config file: {path} (expects .ftt or .xml).");
        // The unsaved check only runs when there are changes; discard_unsaved is ignored
        // otherwise.
        if (vm.HasUnsavedConfigChanges())
        {
            var discard = ArgBool(a, "discard_unsaved") ?? false;
            if (!discard)
                return new AutoResponse
                {
                    Ok = true,
                    Narration = "The current config has UNSAVED changes. Ask the user: save first "
                                + "(prompt_user_save), or re-call with discard_unsaved:true to lose them.",
                    Result = new { unsavedChanges = true, confirmationRequired = true }
                };
        }
        vm.OpenConfigFile(path);
        // OpenConfigFile reports failure only through StatusText, so a "Failed" prefix is the
        // signal to return an error.
        if (vm.StatusText.StartsWith("Failed", StringComparison.OrdinalIgnoreCase))
            return AutoResponse.Fail(vm.StatusText);
        UiAutomationHelpers.BringToFront(Main);
        return Ok(vm.StatusText
            + " The log was unloaded — call load_csv to compute maps. Read get_workspace_notes before tuning.",
            GetState());
    }

    /// <summary>
    /// Unload the current log — same as MapView's Close Log button. Config,
    /// maps, and settings are untouched; load_csv reloads a log later.
    /// </summary>
    private AutoResponse CloseCsvCmd()
    {
        var vm = VmOrThrow();
        // CanExecute false is taken to mean no log is loaded; that is reported as success, not an
        // error.
        if (!vm.CloseCsvCommand.CanExecute(null))
            return Ok("No log is loaded — nothing to close.", GetState());
        vm.CloseCsvCommand.Execute(null);
        return Ok("Closed the log (CSV data unloaded; the config is unchanged).", GetState());
    }

    /// <summary>
    /// Structural self-check of the configured setup — the same pass as the
    /// Check My Setup button: grid divisibility, gridless formula
    /// maps/metadata slots, and known path problems (missing files, missing
    /// log sensors, time-based sampling, channel coverage). Shows the results
    /// (show defaults true); fix what it flags, then call again. Findings
    /// come back in `result` so the conversation can act on them without
    /// reopening the results.
    /// </summary>
    private AutoResponse CheckSetup(JsonElement a)
    {
        var vm = VmOrThrow();
        var findings = vm.RunConfigDiagnostics();
        var show = ArgBool(a, "show");
        // show defaults to true when omitted; findings are returned either way.
        if (show ?? true)
            ShowModeless(new ConfigCheckWindow(findings));
        return Ok($"Check My Setup: {findings.Count(f => f.Severity == ViewModels.DiagnosticSeverity.Problem)} problem(s), "
                  + $"{findings.Count(f => f.Severity == ViewModels.DiagnosticSeverity.Warning)} warning(s).",
            GetState(),
            findings.Select(f => new
            {
                severity = f.Severity.ToString(),
                title = f.Title,
                detail = f.Detail
                // f.Suggestion (the app's canned fix) is deliberately NOT
                // surfaced: the AI writes a concrete, first-person action.
            }).ToArray());
    }

    /// <summary>
    /// Compare maps as deviations from a base — the baked-VE / VE-only
    /// analysis. base_map, edited_map, data_map are the names shown on Map
    /// View cards (data_map is the telemetry scaling map Delta Smoothed is
    /// sized against). With no roles given, the config's report roles are
    /// used. Shows the results like the Report button (show defaults true)
    /// and puts the text in `result`.
    /// </summary>
    private AutoResponse TuneQualityReport(JsonElement a)
    {
        var vm = VmOrThrow();
        var choices = vm.ReportMapChoices().SelectMany(g => g.Maps).ToList();
        if (choices.Count == 0)
            return AutoResponse.Fail("Add some maps first — the report compares maps you've built.");
        string? Resolve(string? name, out bool bad)
        {
            bad = false;
            // A blank or missing name means "keep the config's role", not an error; bad is set
            // only for a name that matched nothing.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var match = choices.FirstOrDefault(c =>
                string.Equals(c.MapId, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            // choices holds value tuples, so a no-match gives a default with a null MapId.
            if (match.MapId == null) { bad = true; return null; }
            return match.MapId;
        }
        var baseId = Resolve(ArgStr(a, "base_map"), out var badBase);
        var editedId = Resolve(ArgStr(a, "edited_map"), out var badEdited);
        var dataId = Resolve(ArgStr(a, "data_map"), out var badData);
        // Any one unknown name fails the whole call before roles are applied.
        if (badBase || badEdited || badData)
            return AutoResponse.Fail("Unknown map. Enabled maps: "
                + string.Join(", ", choices.Select(c => c.Name)));
        // Roles are written before the validity check, so a failing ReportRolesValid still leaves
        // the passed roles applied.
        var problem = vm.ApplyReportRolesForMaps(baseId, editedId, dataId);
        if (problem != null) return AutoResponse.Fail(problem);
        if (!vm.ReportRolesValid())
            return AutoResponse.Fail("Pick the maps: pass base_map and edited_map (and optionally data_map), all on one grid; call once per grid for a workspace with several (e.g. Alpha-N and speed density). Enabled maps: "
                + string.Join(", ", choices.Select(c => c.Name)));
        var results = vm.BuildTuneReportsFromConfig();
        var text = Services.TuneChangeReport.FormatText(results);
        if (ArgBool(a, "show") ?? true)
            ShowModeless(new TuneReportWindow(results, text));
        return Ok("Built the Tune Quality Report.", GetState(), new { text });
    }

    /// <summary>Write the AI snapshot TSV — same format as the chat box's
    /// capture button, so the app's own snapshot syntax applies.</summary>
    private AutoResponse ExportSnapshotCmd(JsonElement a)
    {
        var vm = VmOrThrow();
        // A null path is passed through and the view model chooses the output; the path it returns
        // is what gets reported.
        var outPath = vm.ExportAiSnapshot(ArgStr(a, "path"));
        return Ok($"Exported the AI snapshot to {outPath}.", GetState(), new { path = outPath });
    }
}
