using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FuelMapTuner.Automation;

/// <summary>
/// tortarix — executes commands against the live running app on behalf of an external agent.
/// </summary>
public sealed partial class AutomationController
{
    private AutoResponse LogElectricalCmd(JsonElement a)
    {
        var vm = VmOrThrow();
        EfiCalc.ElectricalSpec spec;
        // A bad spec is reported before the rpm_channel check, so a call that has both errors
        // returns only the spec error.
        try { spec = SpecFromArgs(a); } catch (ArgumentException ex) { return AutoResponse.Fail(ex.Message); }
        string rpm = ArgStr(a, "rpm_channel") ?? "";
        if (string.IsNullOrWhiteSpace(rpm))
            return AutoResponse.Fail("rpm_channel is required (the log's RPM channel).");
        try
        {
            var cols = new MainViewModel.ElectricalChannels(
                rpm, ArgStr(a, "dwell_channel"), ArgStr(a, "inj_pw_channel"),
                ArgStr(a, "inj_duty_channel"), ArgStr(a, "volts_channel"), ArgStr(a, "fan_channel"));
            // When running_rpm is not given, it defaults to 300.
            double runningRpm = ArgDouble(a, "running_rpm") ?? 300;
            var series = vm.ElectricalLogSeries(cols);
            var log = EfiCalc.ElectricalFromLog(spec, series, runningRpm, 1d);
            object? signature = null;
            // Each rpm arrives as a string and is parsed with the invariant culture, so "1500.5"
            // reads the same on every locale. A value that is not a number throws FormatException,
            // which the catch below turns into "rpms must be numbers."
            var rpms = ArgStrArray(a, "rpms")?.Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToList();
            if (rpms is { Count: > 0 })
            {
                // The per-rpm breakdown is built only when rpms are given. Otherwise the signature
                // stays null and only the whole-log total is returned.
                var (bins, logSummary) = EfiCalc.BinLogInputs(rpms, series, runningRpm);
                var rows = EfiCalc.Electrical(spec, rpms, bins).Rows;
                // Each row's inputs come from the bin that matches its exact rpm. A row whose rpm
                // has no bin gets null inputs instead of failing.
                signature = new { log = logSummary, rows = rows.Select(r => new { row = r, inputs = bins.TryGetValue(r.Rpm, out var x) ? x : null }) };
            }
            return Ok($"Electrical use over the log: {EfiCalc.Fmt(log.AmpHours, 4)} Ah.", null, new { log, signature });
        }
        catch (ArgumentException ex) { return AutoResponse.Fail(ex.Message); }
        catch (FormatException) { return AutoResponse.Fail("rpms must be numbers."); }
    }

    // ---------------- log loading + candidate-channel binning ----------------

    private AutoResponse LoadCsvCmd(JsonElement a)
    {
        var vm = VmOrThrow();
        // One path or many.
        var paths = ArgStrArray(a, "paths");
        string? path = ArgStr(a, "path");
        // A non-empty "paths" takes priority, and "path" is used only when "paths" is missing or
        // empty.
        if (paths is null || paths.Count == 0)
            if (!string.IsNullOrWhiteSpace(path)) paths = new List<string> { path };
        if (paths is null || paths.Count == 0)
            return AutoResponse.Fail("Provide 'path' (a CSV file) or 'paths' (a JSON array to append).");

        // Every file is checked before anything loads, so one missing file stops the whole call
        // rather than leaving part of the log appended.
        var missing = paths.FindAll(p => !File.Exists(p));
        if (missing.Count > 0)
            return AutoResponse.Fail("File(s) not found: " + string.Join(", ", missing));

        // A false result is turned into a failure here. The details are only in the app's status
        // text.
        if (!vm.LoadCsvFromPaths(paths.ToArray()))
            return AutoResponse.Fail("The app couldn't load that log (see the app's status text).");
        // Returns the log info along with the state so the agent gets both in one round trip.
        return Ok("Loaded the log.", GetState(), vm.LogInfo());
    }

    /// <summary>The loaded log's info. The AI follow-up: <c>read_log_series</c> for the actual values.</summary>
    private AutoResponse GetLogInfo() => Ok("Loaded-log info.", GetState(), VmOrThrow().LogInfo());

    private AutoResponse GetLogPath() => Ok("Loaded-log path(s).", GetState(), VmOrThrow().LogPathInfo());

    /// <summary>Bin a LOADED-LOG channel against the current grid on screen. Lets an agent evaluate what a logged channel WOULD do — look before touching.</summary>
    private AutoResponse AnalyzeDataMapLoaded(JsonElement a)
    {
        var vm = VmOrThrow();
        string channel = ArgStr(a, "channel") ?? "";
        if (string.IsNullOrWhiteSpace(channel))
            return AutoResponse.Fail("channel is required.");
        return Ok("Binned the channel on the current grid.", GetState(), vm.AnalyzeDataMapLive(channel));
    }

    /// <summary>Export the loaded log for the AI. `format` picks the shape; `t_min_sec`/`t_max_sec` window by time; `downsample_hz` caps the rate; `include_derived` adds derived channels; `apply_filters` honors the app's filters; `channels` (a JSON array) limits the export.</summary>
    private AutoResponse ProvideLogToAi(JsonElement a)
    {
        var vm = VmOrThrow();
        var channels = ArgStrArray(a, "channels");
        // Each option accepts a snake_case name first and a camelCase alias second. Both boolean
        // switches default to false.
        return Ok("Exported the loaded log for the AI.", GetState(), vm.ExportLogForAi(channels,
            ArgDouble(a, "t_min_sec") ?? ArgDouble(a, "tMinSec"),
            ArgDouble(a, "t_max_sec") ?? ArgDouble(a, "tMaxSec"),
            ArgDouble(a, "downsample_hz") ?? ArgDouble(a, "downsampleHz"),
            ArgBool(a, "include_derived") ?? ArgBool(a, "includeDerived") ?? false,
            ArgBool(a, "apply_filters") ?? ArgBool(a, "applyFilters") ?? false,
            ArgStr(a, "format")));
    }

    /// <summary>Read loaded-log series into the call. Window it with t_min_sec/t_max_sec and cap the rate with downsample_hz.</summary>
    private AutoResponse ReadLogSeriesCmd(JsonElement a)
    {
        var vm = VmOrThrow();
        var channels = ArgStrArray(a, "channels");
        return Ok("Inline log series.", GetState(), vm.ReadLogSeries(channels,
            ArgDouble(a, "t_min_sec") ?? ArgDouble(a, "tMinSec"),
            ArgDouble(a, "t_max_sec") ?? ArgDouble(a, "tMaxSec"),
            ArgDouble(a, "downsample_hz") ?? ArgDouble(a, "downsampleHz")));
    }

    // ---------------- small JSON helpers ----------------

    private static List<string>? ArgStrArray(JsonElement a, string name)
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array) return null;
        var list = new List<string>();
        foreach (var e in p.EnumerateArray()) if (e.ValueKind == JsonValueKind.String) list.Add(e.GetString()!);
        // An array that is empty, or that holds no strings, gives null. Callers therefore treat it
        // the same as a missing property, and non-string entries are dropped without notice.
        return list.Count > 0 ? list : null;
    }

    // ---------------- macros ----------------

    private AutoResponse MacroListCmd()
    {
        var vm = VmOrThrow();
        return Ok($"{vm.Macros.Count} macro(s).", null, vm.Macros.Select(m => new
        {
            name = m.Name,
            description = m.Description,
            showAsButton = m.ShowAsButton,
            stepsEnabled = m.Steps.Where(s => s.Enabled).Select(s => s.Description).ToList()
        }).ToList());
    }

    private async Task<AutoResponse> MacroRunCmdAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        string name = ArgStr(a, "name") ?? "";
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required (see macro list).");
        var macro = vm.FindMacro(name);
        if (macro is null) return NotFound("macro", name, vm.Macros.Select(x => x.Name));

        // The macro result is passed through as is. Error is set only when the run failed, and the
        // step counts are returned whether it failed or not.
        var r = await vm.RunMacroAsync(macro);
        return new AutoResponse
        {
            Ok = r.Ok, Narration = r.Message, Error = r.Ok ? null : r.Message,
            Steps = r.Log, Result = new { steps_run = r.StepsRun, steps_total = r.StepsTotal }
        };
    }

    private MainViewModel VmOrThrow()
        => Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");

    /// <summary>Convert a <see cref="MainViewModel.MapOpResult"/> MODEL result into a failed-or-passed response — a model failure is the agent's answer, never a transport error.</summary>
    private static AutoResponse ToResponse(MainViewModel.MapOpResult r, object? state = null)
        => r.Ok
            ? new AutoResponse { Ok = true, Narration = r.Message, Result = r.Data, State = state }
            : new AutoResponse { Ok = false, Error = r.Message, State = state };

    /// <summary>Read a map/table's values OUT of the model.</summary>
    private AutoResponse MapRead(JsonElement a)
    {
        var vm = VmOrThrow();
        string map = ArgStr(a, "map") ?? "";
        if (string.IsNullOrWhiteSpace(map)) return AutoResponse.Fail("map is required.");
        return ToResponse(vm.ReadMapGrid(map), GetState());
    }

    /// <summary>Patch a rectangle of a map/table: values[row][col] is the NEW number for the cell at (x0 + col, y0 + row); use null for a blank cell.</summary>
    private async Task<AutoResponse> MapSetCellsAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        string map = ArgStr(a, "map") ?? "";
        if (string.IsNullOrWhiteSpace(map)) return AutoResponse.Fail("map is required.");
        double?[][]? values = ParseGrid(a, "values");
        if (values is null) return AutoResponse.Fail("values is required — a 2D array of numbers (use null for a blank cell).");
        // A missing offset defaults to 0, which anchors the patch at the first row or column.
        int x0 = ArgInt(a, "x0") ?? 0, y0 = ArgInt(a, "y0") ?? 0;
        await ShowMap(map);
        return ToResponse(vm.SetMapRegion(map, x0, y0, values), GetState());
    }

    /// <summary>Run one built-in tool (add|subtract|multiply|smooth|interp_h|interp_v|smart_fill) on a rectangle: explicit x0/x1/y0/y1, or x_min/x_max/y_min/y_max (in the axes' units). Applies to `target`, else `map`.</summary>
    private async Task<AutoResponse> MapToolAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        string tool = ArgStr(a, "tool") ?? "";
        if (string.IsNullOrWhiteSpace(tool)) return AutoResponse.Fail("tool is required (smooth | interp_h | interp_v | smart_fill | add | subtract | multiply).");
        // With neither target nor map given, this is null. ShowMap then only brings up the map
        // tab, and the map tool receives the null.
        string target = ArgStr(a, "target") ?? ArgStr(a, "map")!;
        var rect = vm.ResolveRegion(ArgInt(a, "x0"), ArgInt(a, "x1"), ArgInt(a, "y0"), ArgInt(a, "y1"),
            ArgDouble(a, "x_min"), ArgDouble(a, "x_max"), ArgDouble(a, "y_min"), ArgDouble(a, "y_max"));
        // ResolveRegion gives null when there is no grid or when the region cannot be resolved,
        // and that is reported before the view changes.
        if (rect is null) return AutoResponse.Fail("No map grid, or the region could not be resolved.");
        // The amount is read from "value", then "factor", then "amount", and defaults to 0. Tools
        // such as smooth receive 0 even though they may not use it.
        double param = ArgDouble(a, "value") ?? ArgDouble(a, "factor") ?? ArgDouble(a, "amount") ?? 0;
        await ShowMap(target);
        return ToResponse(vm.RunMapToolRegion(tool, target, rect.Value, param), GetState());
    }

    /// <summary>Create a NEW user map/table layer headless: name, source kind, formulas, editable, decimal_places, log value channel, save_contents and an optional grid.</summary>
    private async Task<AutoResponse> MapAddAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        var r = vm.AddMap(ArgStr(a, "name"), ArgStr(a, "source_kind"), ArgStr(a, "formula"), ArgStr(a, "inverse_formula"),
            ArgBool(a, "editable") ?? false, ArgInt(a, "decimal_places"), ArgStr(a, "log_value_channel"),
            ArgBool(a, "save_contents") ?? false, ArgStr(a, "grid"));
        // The new layer is shown only when it was created. A failed add leaves the view alone.
        if (r.Ok) await ShowMap(ArgStr(a, "name"));
        return ToResponse(r, GetState());
    }

    /// <summary>Delete a user layer. Destructive: gated by the app's "confirm destructive actions" setting and by confirm:true per call.</summary>
    private async Task<AutoResponse> MapDeleteAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        string map = ArgStr(a, "map") ?? "";
        if (string.IsNullOrWhiteSpace(map)) return AutoResponse.Fail("map is required.");
        // The call needs confirm:true only when the setting is on. With the setting off, the
        // delete goes ahead without it.
        if (AutomationSettings.ConfirmDestructive && !(ArgBool(a, "confirm") ?? false))
            return NeedsConfirm("map", map);
        // This shows only the view and not the layer, because the layer is about to be removed.
        await ShowMapView();
        return ToResponse(vm.DeleteMap(map), GetState());
    }

    /// <summary>Edit a user layer's metadata — only the fields you pass change.</summary>
    private async Task<AutoResponse> MapEditAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        string map = ArgStr(a, "map") ?? "";
        if (string.IsNullOrWhiteSpace(map)) return AutoResponse.Fail("map is required.");
        await ShowMap(map);
        return ToResponse(vm.EditMap(map, ArgStr(a, "name"), ArgStr(a, "source_kind"), ArgStr(a, "formula"), ArgStr(a, "inverse_formula"),
            ArgBool(a, "editable"), ArgInt(a, "decimal_places"), ArgStr(a, "log_value_channel"), ArgBool(a, "save_contents"), ArgStr(a, "grid")), GetState());
    }

    /// <summary>Run a user action by name into its target map, with the map view on screen.</summary>
    private async Task<AutoResponse> MapActionRunAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        string name = ArgStr(a, "name") ?? "";
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required.");
        await ShowMapView();
        return ToResponse(vm.RunMapActionByName(name), GetState());
    }

    /// <summary>Create a user action in one shot: name (required), target_map, formula and icon.</summary>
    private AutoResponse MapActionAdd(JsonElement a)
    {
        var vm = VmOrThrow();
        string name = ArgStr(a, "name") ?? "";
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required.");
        return ToResponse(vm.AddMapAction(name, ArgStr(a, "target_map"), ArgStr(a, "formula"), ArgStr(a, "icon")), GetState());
    }

    /// <summary>Delete a user action by name — destructive: gated by the setting + per-call confirm:true, like the other delete paths.</summary>
    private AutoResponse MapActionDelete(JsonElement a)
    {
        var vm = VmOrThrow();
        string name = ArgStr(a, "name") ?? "";
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required.");
        // This uses the same gate as map delete, so both destructive paths behave the same.
        if (AutomationSettings.ConfirmDestructive && !(ArgBool(a, "confirm") ?? false))
            return NeedsConfirm("map action", name);
        return ToResponse(vm.DeleteMapAction(name), GetState());
    }

    /// <summary>Put the MAP VIEW on screen so an agent watches every map/table op run live — select the TabItem, pump, and lift the window.</summary>
    private async Task ShowMapView()
    {
        var win = Application.Current?.MainWindow;
        if (UiAutomationHelpers.FindByAutoId(win, "View.MapView") is TabItem tab)
        {
            tab.IsSelected = true;
            // The pump lets the tab switch render before the window is raised and the pause
            // begins.
            UiAutomationHelpers.Pump();
        }
        UiAutomationHelpers.BringToFront(win);
        await UiAutomationHelpers.StepPause();
    }

    /// <summary>Show the view AND a specific layer as the top layer, so a run on it is visible — a no-op beyond the tab when no map is named.</summary>
    private async Task ShowMap(string? mapIdOrName)
    {
        await ShowMapView();
        if (!string.IsNullOrWhiteSpace(mapIdOrName))
        {
            // With no workspace this does nothing. The map tab has already been shown either way.
            Vm?.ShowMapLayer(mapIdOrName);
            UiAutomationHelpers.Pump();
        }
    }

    private static double?[][]? ParseGrid(JsonElement a, string key)
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(key, out var p) || p.ValueKind != JsonValueKind.Array) return null;
        var rows = new List<double?[]>();
        foreach (JsonElement row in p.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Array) return null;
            var cells = new List<double?>();
            foreach (JsonElement c in row.EnumerateArray())
                cells.Add(c.ValueKind == JsonValueKind.Number ? c.GetDouble() : null);
            rows.Add(cells.ToArray());
        }
        return rows.ToArray();
    }

    /// <summary>Add a math channel through its guided dialog: name + ƒx formula + enable, committed on screen.</summary>
    private async Task<AutoResponse> GuidedCreateMathChannelAsync(JsonElement a)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");

        string name = ArgStr(a, "name") ?? "";
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required.");
        string expression = ArgStr(a, "expression") ?? "";
        if (string.IsNullOrWhiteSpace(expression)) return AutoResponse.Fail("expression is required (a per-row ƒx formula referencing channels in [brackets]).");
        // Names are matched with Eq, the same comparison the edit path uses, so create and edit
        // agree on what counts as a duplicate.
        if (vm.MathChannels.Any(b => Eq(b.Name, name)))
            return AutoResponse.Fail($"A math channel named '{name}' already exists — use guided_edit_math_channel to change it.");

        // Optional fields: enable defaults to true, description to empty.
        bool enable = ArgBool(a, "enable") ?? true;
        string description = ArgStr(a, "description") ?? "";

        // Referencing a channel that isn't loaded is legal — the channel just stays unavailable until the log has it.
        string[] unknown = UnknownMathRefs(expression, name);
        var steps = new List<string>();

        // The manager must be open and the edit session started before the first change, so that
        // ui_cancel can revert the added channel.
        EnsureManager("Math Channels");
        vm.BeginChannelEditSession();
        await HighlightTab("Math Channels");
        steps.Add("Opened Filters & Math Channels → Math Channels tab.");

        await Highlight("Math.Add", true);
        vm.AddNewMathChannel();
        // AddNewMathChannel selects the new channel, so it is read from the selection here.
        var created = vm.SelectedMathChannel!;
        // The rollback removes the channel this call created, so a later ui_cancel leaves the list
        // as it was. The catch keeps one failed undo from stopping the others.
        _rollback.Add(() => { try { vm.MathChannels.Remove(created); } catch { } });
        steps.Add("Clicked Add Channel — a new math channel is selected.");

        await SetField("Math.Name", () => created.Name = name, steps, $"Set Name = {name}.");
        await SetField("Math.Description", () => created.Description = description, steps, $"Set Description.");
        await SetField("Math.Expression", () => created.Expression = expression, steps, $"Set Expression = {expression}.");
        await SetField("Math.List", () => created.Enabled = enable, steps, enable ? "Enabled the channel." : "Left the channel disabled.");
        if (unknown.Length > 0)
            steps.Add("⚠ Not found in the loaded log/workspace: " + string.Join(", ", unknown) + " — the channel stays unavailable until these exist.");

        // Anything other than "committed" means the dialog is still open and waiting. For that
        // reason, availability is reported only after a commit.
        string state = await CommitOrPauseAsync(steps);
        return new AutoResponse
        {
            Ok = true,
            Narration = $"Built math channel '{name}' = {expression} — {state}.",
            Steps = steps,
            Result = new
            {
                pending = state != "committed",
                name,
                expression,
                enabled = enable,
                unknownReferences = unknown,
                available = state == "committed" ? created.IsAvailable : (bool?)null,
                note = state == "committed" ? "Committed and live." : "Applies when the user clicks OK or you call ui_commit."
            },
            State = GetState()
        };
    }

    /// <summary>Edit an existing math channel — rename, change the formula or description, toggle enable.</summary>
    private async Task<AutoResponse> GuidedEditMathChannelAsync(JsonElement a)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");

        string name = ArgStr(a, "name") ?? "";
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required (the existing math channel to edit).");
        var target = vm.MathChannels.FirstOrDefault(x => Eq(x.Name, name));
        if (target is null) return NotFound("math channel", name, vm.MathChannels.Select(x => x.Name));

        // Refuse a rename onto another channel's name before touching anything.
        string? newName = ArgStr(a, "new_name");
        // A rename that differs only in case from the current name is not checked against other
        // channels. The check runs before any session or UI change, so a refused rename leaves
        // nothing to undo.
        if (newName is not null && !Eq(newName, name)
            && vm.MathChannels.Any(x => Eq(x.Name, newName)))
            return AutoResponse.Fail($"A math channel named '{newName}' already exists.");

        var steps = new List<string>();
        EnsureManager("Math Channels");
        // Start the edit session before the first change, so ui_cancel can revert it.
        vm.BeginChannelEditSession();
        await HighlightTab("Math Channels");
        // Selecting the target first makes the fields that follow edit this channel on screen.
        vm.SelectedMathChannel = target;
        UiAutomationHelpers.Pump();
        steps.Add($"Selected math channel '{name}'.");

        if (newName is not null)
        {
            string old = target.Name;
            // The old value is captured before the change, so a rollback restores what the user
            // had, not what was in the request.
            _rollback.Add(() => target.Name = old);
            await SetField("Math.Name", () => target.Name = newName, steps, $"Renamed → {newName}.");
        }
        string[] unknown = Array.Empty<string>();
        string? expression = ArgStr(a, "expression");
        if (expression is not null)
        {
            // The self-name is the new name when renaming, so the channel's own name is left out
            // of the known set. A formula that refers to itself by the new name is then reported
            // as unknown.
            unknown = UnknownMathRefs(expression, newName ?? name);
            string old = target.Expression;
            _rollback.Add(() => target.Expression = old);
            await SetField("Math.Expression", () => target.Expression = expression, steps, $"Expression → {expression}.");
            if (unknown.Length > 0)
                steps.Add("⚠ Not found in the loaded log/workspace: " + string.Join(", ", unknown) + ".");
        }
        string? description = ArgStr(a, "description");
        if (description is not null)
        {
            string old = target.Description;
            _rollback.Add(() => target.Description = old);
            await SetField("Math.Description", () => target.Description = description, steps, "Updated description.");
        }
        bool? enable = ArgBool(a, "enable");
        if (enable is { } en)
        {
            bool old = target.Enabled;
            _rollback.Add(() => target.Enabled = old);
            await SetField("Math.List", () => target.Enabled = en, steps, en ? "Enabled." : "Disabled.");
        }

        // Selecting the channel always adds one step, so a count of exactly one means no field was
        // given and nothing changed.
        if (steps.Count == 1) return AutoResponse.Fail("Nothing to change — provide at least one field to edit.");
        string state = await CommitOrPauseAsync(steps);
        return new AutoResponse
        {
            Ok = true,
            Narration = $"Edited math channel '{name}' — {state}.",
            Steps = steps,
            State = GetState(),
            Result = new
            {
                pending = state != "committed",
                name,
                unknownReferences = unknown,
                note = state == "committed" ? "Committed." : "Applies when the user clicks OK; ui_cancel reverts every change."
            }
        };
    }

    /// <summary>Every bracketed reference in a formula that resolves to neither an available channel, a CSV
    /// header, a time-based channel, nor another math channel.</summary>
    private static string[] UnknownMathRefs(string expression, string selfName)
    {
        var vm = Vm!;
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string f in vm.AvailableFields) known.Add(ChannelKey.Normalize(f));
        foreach (string h in vm.CsvHeaders) known.Add(ChannelKey.Normalize(h));
        foreach (var t in vm.TimeChannels) known.Add(ChannelKey.Normalize(t.OutputChannelName));
        foreach (var m in vm.MathChannels)
            if (!Eq(m.Name, selfName)) known.Add(ChannelKey.Normalize(m.Name));
        // This picks up the text inside each pair of square brackets. For example,
        // "[RPM]*[MAP]/[RPM]" yields RPM, MAP and RPM. After the known names are filtered out,
        // Distinct collapses repeats without regard to case.
        return System.Text.RegularExpressions.Regex.Matches(expression, @"\[([^\]]+)\]")
            .Select(x => x.Groups[1].Value)
            .Where(r => !known.Contains(ChannelKey.Normalize(r)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
