/*
 * Implements the guided automation commands that change the workspace: deleting or clearing custom
 * channels, filters, math channels and scatter plots, running batches of commands, driving the EFI
 * Calculator, selecting map cells, and forwarding axis and signal-mapping edits to the view-model.
 * Each command reads its arguments from a JsonElement, rejects bad input with AutoResponse.Fail,
 * then visibly drives the UI (switching views, highlighting controls, pumping the dispatcher)
 * before changing view-model collections. Most successful results carry GetState(). Delete asks
 * for confirmation unless ConfirmDestructive is off, while clear always does. Clear and batch wrap
 * their work in one UndoHistory group, and the two dialog helpers share the _mgr and _rollback
 * fields, closing and resetting _mgr when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Automation;

public sealed partial class AutomationController
{
    // === Guided mode: delete ================================================

    /// <summary>
    /// Delete one custom channel / filter / math channel / scatter plot by name.
    /// The user sees the right dialog open with the item selected, then the item
    /// is removed and the dialog closed.
    /// Without confirm:true the call is a pure check (lists what it would do).
    /// </summary>
    private async Task<AutoResponse> GuidedDeleteAsync(JsonElement a)
    {
        // A missing view-model throws instead of returning a failed response, so the exception
        // reaches whoever dispatched the command.
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready.");
        var name = ArgStr(a, "name");
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required.");
        // ArgBool yields a nullable value, so an absent confirm counts as not confirmed; only when
        // ConfirmDestructive is off does the delete proceed without it.
        var confirmed = ArgBool(a, "confirm") == true || !AutomationSettings.ConfirmDestructive;
        // The loose type text is normalized first, so for example "Time Delay" and "time-channel"
        // both land in the time_channel case.
        switch (NormalizeType(ArgStr(a, "type")))
        {
            case "time_channel":
                {
                    // Names match case-insensitively and only the first match is taken, so of two
                    // items differing only by case the earlier one is deleted.
                    var match = vm.TimeChannels.FirstOrDefault(t => Eq(t.OutputChannelName, name));
                    // The lookup runs before the confirmation check, so even an unconfirmed call
                    // reports a wrong name and lists the names that do exist.
                    if (match is null) return NotFound("time channel", name, vm.TimeChannels.Select(t => t.OutputChannelName));
                    if (!confirmed) return NeedsConfirm("time channel", name);
                    // The lambda sets the view-model selection inside the open dialog so the item
                    // is visibly highlighted before it is removed.
                    return await DeleteFromDialog("Channel Time/Delays", vm.TimeChannels, match,
                        () => vm.SelectedTimeChannel = match, $"time channel '{name}'");
                }
            case "row_filter":
                {
                    var match = vm.CustomFilters.FirstOrDefault(f => Eq(f.Name, name));
                    if (match is null) return NotFound("filter", name, vm.CustomFilters.Select(f => f.Name));
                    if (!confirmed) return NeedsConfirm("filter", name);
                    return await DeleteFromDialog("Filters", vm.CustomFilters, match,
                        () => vm.SelectedCustomFilter = match, $"filter '{name}'");
                }
            case "math_channel":
                {
                    var match = vm.MathChannels.FirstOrDefault(m => Eq(m.Name, name));
                    if (match is null) return NotFound("math channel", name, vm.MathChannels.Select(m => m.Name));
                    if (!confirmed) return NeedsConfirm("math channel", name);
                    return await DeleteFromDialog("Math Channels", vm.MathChannels, match,
                        () => vm.SelectedMathChannel = match, $"math channel '{name}'");
                }
            case "scatter2d":
                {
                    var match = vm.ScatterPlots.FirstOrDefault(p => Eq(p.Name, name));
                    if (match is null) return NotFound("scatter plot", name, vm.ScatterPlots.Select(p => p.Name));
                    if (!confirmed) return NeedsConfirm("scatter plot", name);
                    // Scatter plots have no dialog here: the view is switched, the plot selected
                    // and then removed directly from the collection, without an edit session.
                    await SelectView("View.Scatter");              // user sees the plot being deleted
                    vm.SelectedScatterPlot = match;
                    vm.ScatterPlots.Remove(match);
                    return Ok($"Deleted scatter plot '{name}'.", GetState());
                }
            case "scatter3d":
                {
                    var match = vm.ScatterPlots3D.FirstOrDefault(p => Eq(p.Name, name));
                    if (match is null) return NotFound("3D scatter plot", name, vm.ScatterPlots3D.Select(p => p.Name));
                    if (!confirmed) return NeedsConfirm("3D scatter plot", name);
                    await SelectView("View.Scatter3D");
                    vm.SelectedScatterPlot3D = match;
                    vm.ScatterPlots3D.Remove(match);
                    return Ok($"Deleted 3D scatter plot '{name}'.", GetState());
                }
            default:
                // The message echoes the raw type argument, not its normalized form.
                return AutoResponse.Fail(
                    $"Unknown delete type '{ArgStr(a, "type")}'. Use time_channel | row_filter | math_channel | scatter2d | scatter3d.");
        }
    }

    /// <summary>
    /// Delete everything of one type as one undo step: plots from their view,
    /// custom items by emptying the dialog collections. Requires confirm:true.
    /// </summary>
    private async Task<AutoResponse> GuidedClearAsync(JsonElement a)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready.");
        // Unlike a single delete, clear ignores ConfirmDestructive and always needs an explicit
        // confirm:true; the reply is Ok with needsConfirm rather than an error.
        if (ArgBool(a, "confirm") != true)
            return new AutoResponse
            {
                Ok = true,
                Narration = "This removes ALL of that type. Re-call with confirm:true to proceed.",
                Result = new { needsConfirm = true }
            };
        // An unrecognized type comes back as the stripped lowercase text, which then hits the
        // default case below.
        var kind = NormalizeType(ArgStr(a, "type"));
        int removed;
        // The group is disposed when the block ends, including on the default branch's early
        // return, so every removal below falls into one undo step.
        using (vm.UndoHistory.BeginGroup($"clear all {kind}"))
        {
            switch (kind)
            {
                case "time_channel":
                    removed = await ClearFromDialog("Channel Time/Delays", vm.TimeChannels);
                    break;
                case "row_filter":
                    removed = await ClearFromDialog("Filters", vm.CustomFilters);
                    break;
                case "math_channel":
                    removed = await ClearFromDialog("Math Channels", vm.MathChannels);
                    break;
                case "scatter2d":
                    await SelectView("View.Scatter");
                    removed = ClearCollection(vm.ScatterPlots);
                    break;
                case "scatter3d":
                    await SelectView("View.Scatter3D");
                    removed = ClearCollection(vm.ScatterPlots3D);
                    break;
                default:
                    return AutoResponse.Fail($"Unknown clear type '{ArgStr(a, "type")}'.");
            }
        }
        // removed is the count taken before emptying, so clearing an empty collection reports
        // "Cleared 0 scatter2d(s)".
        return Ok($"Cleared {removed} {kind}(s) — one undo step reverts the whole clear.", GetState());
    }

    // === Guided mode: batch =================================================

    /// <summary>
    /// Run several actions in one undo group, stopping at the first failure.
    /// Each entry is {"tool": "...", "args": {...}}; entries are normal tool commands,
    /// including the guided_* ones, so an AI composes complex tasks in one call.
    /// </summary>
    private async Task<AutoResponse> GuidedBatchAsync(JsonElement a)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready.");
        // The arguments must be an object holding an array named actions; anything else fails
        // before AutoCommit or the undo group is touched.
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty("actions", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
            return AutoResponse.Fail("actions[] is required, e.g. [{\"tool\":\"guided_add_scatter\",\"args\":{...}}, ...].");
        var actions = arr.EnumerateArray().ToList();
        var results = new List<object>();
        // AutoCommit is forced on for the nested commands and the saved value is restored in the
        // finally block, whether the batch succeeds, stops on a failure or throws.
        var savedAuto = AutomationSettings.AutoCommit;
        AutomationSettings.AutoCommit = true;           // the batch is one undo group
        // The try/finally sits inside this using scope, so AutoCommit is restored first and the
        // undo group is disposed afterwards, when the method exits.
        using var group = vm.UndoHistory.BeginGroup($"batch: {actions.Count} actions");
        try
        {
            // Actions run strictly in order; at the first failure the loop returns, and the
            // actions already run are not undone here but stay applied inside the group.
            for (var i = 0; i < actions.Count; i++)
            {
                var el = actions[i];
                var tool = el.TryGetProperty("tool", out var tProp) ? tProp.GetString() : null;
                if (string.IsNullOrWhiteSpace(tool))
                {
                    results.Add(new { index = i, ok = false, error = "missing 'tool'" });
                    // The failure result carries every per-action result gathered so far plus the
                    // failing index.
                    return new AutoResponse { Ok = false, Error = $"Batch stopped at action {i}: missing 'tool'.", Result = new { failedIndex = i, actions = results }, State = GetState() };
                }
                // When args is absent a default JsonElement (kind Undefined) is passed on, and
                // each command's own argument reading decides how to treat it.
                var args = el.TryGetProperty("args", out var aProp) ? aProp : default;
                // Each entry is dispatched through the normal ExecuteAsync path, so it gets the
                // same handling as a standalone tool call.
                var r = await ExecuteAsync(new AutoRequest { Command = tool!, Args = args });
                results.Add(new { index = i, tool, ok = r.Ok, narration = r.Narration, error = r.Error });
                if (!r.Ok)
                    return new AutoResponse { Ok = false, Error = $"Batch stopped at action {i} ('{tool}'): {r.Error}", Result = new { failedIndex = i, actions = results }, State = GetState() };
            }
            // With three entries that all succeed the narration reads "Ran 3 actions as one
            // undoable batch."
            return new AutoResponse { Ok = true, Narration = $"Ran {actions.Count} actions as one undoable batch.", Result = new { actions = results }, State = GetState() };
        }
        finally { AutomationSettings.AutoCommit = savedAuto; }
    }

    // === Guided delete helpers (not part of the MCP surface) ================

    /// <summary>Opens the tab's dialog, highlights, removes the item, closes.</summary>
    private async Task<AutoResponse> DeleteFromDialog<T>(string tab, ObservableCollection<T> col, T item, Action select, string label) where T : class
    {
        // Order matters: the dialog is ensured and an edit session begun before highlighting, then
        // the selection is set and the dispatcher pumped so the highlighted item is rendered
        // before it disappears.
        EnsureManager(tab);
        Vm!.BeginChannelEditSession();          // own an undo snapshot for the close
        await HighlightTab(tab);                // user sees the deletion in the UI
        select();
        UiAutomationHelpers.Pump();
        col.Remove(item);
        // The rollback list is emptied and the dialog closed only when a manager exists; _mgr is
        // then reset to null.
        if (_mgr is not null) { _rollback.Clear(); _mgr.Close(); _mgr = null; }
        return Ok($"Deleted {label}.", GetState());
    }

    /// <summary>
    /// Same dialog sequence as DeleteFromDialog but without selecting an item; it returns how many
    /// items were removed.
    /// </summary>
    private async Task<int> ClearFromDialog<T>(string tab, ObservableCollection<T> col) where T : class
    {
        EnsureManager(tab);
        Vm!.BeginChannelEditSession();          // own snapshot for the final close
        await HighlightTab(tab);
        var n = ClearCollection(col);
        if (_mgr is not null) { _rollback.Clear(); _mgr.Close(); _mgr = null; }
        return n;
    }

    /// <summary>
    /// Removes items one at a time from the end instead of calling Clear, so each removal raises
    /// its own Remove change notification; the returned number is the count before removal.
    /// </summary>
    private static int ClearCollection<T>(ObservableCollection<T> col)
    {
        var count = col.Count;
        for (var i = col.Count - 1; i >= 0; i--)
            col.RemoveAt(i);
        return count;
    }

    private static string NormalizeType(string? type)
    {
        // Lowercases and strips spaces, underscores and hyphens, then tests substrings in a fixed
        // order: "3D Scatter" becomes "3dscatter" and hits scatter3d before the plain scatter
        // check, "Row Filter" reaches row_filter, and an unmatched "Foo-Bar" comes back as
        // "foobar".
        var t = (type ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
        if (t.Contains("scatter") && t.Contains("3d")) return "scatter3d";
        if (t.Contains("scatter")) return "scatter2d";
        if (t.Contains("time") || t.Contains("delay")) return "time_channel";
        if (t.Contains("math")) return "math_channel";
        if (t.Contains("filter") || t.Contains("row")) return "row_filter";
        return t;
    }

    /// <summary>
    /// Ordinal and case-insensitive; two nulls compare equal.
    /// </summary>
    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A confirmation prompt is a successful response, not an error, so the caller must read
    /// needsConfirm and call again.
    /// </summary>
    private static AutoResponse NeedsConfirm(string what, string name) => new AutoResponse
    {
        Ok = true,
        Narration = $"This will delete the {what} '{name}'. Re-call with confirm:true to proceed.",
        Result = new { needsConfirm = true, what, name }
    };

    /// <summary>
    /// With no items of that kind the list after "Existing:" is simply empty.
    /// </summary>
    private AutoResponse NotFound(string what, string name, IEnumerable<string> existing) =>
        AutoResponse.Fail($"No {what} named '{name}'. Existing: {string.Join(", ", existing)}");

    private async Task<AutoResponse> ShowEfiCalculatorAsync(JsonElement a)
    {
        var tab = ArgStr(a, "tab");
        // The tab name is checked case-insensitively against the window's tab ids before any
        // window is opened.
        if (tab is not null && !EfiCalculatorWindow.TabIds.Any(t => Eq(t, tab)))
            return AutoResponse.Fail($"Unknown tab '{tab}'. Tabs: {string.Join(", ", EfiCalculatorWindow.TabIds)}.");
        var calc = EfiCalculatorWindow.ShowFor(Main, Vm, tab);
        UiAutomationHelpers.BringToFront(calc);
        UiAutomationHelpers.Pump();
        var steps = new List<string> { $"Opened Tools → EFI Calculator{(tab is null ? "" : $" on the {tab} tab")}." };
        // values is only processed when it is a JSON object; any other kind is silently ignored.
        if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Object)
        {
            // At this point the calculator is already open, so this failure leaves the window on
            // screen.
            if (tab is null) return AutoResponse.Fail("Pass 'tab' when setting values.");
            foreach (var prop in vals.EnumerateObject())
            {
                // String values are taken unquoted; numbers, booleans and others use their raw
                // JSON text, so 14.7 becomes "14.7" and true becomes "true".
                var value = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.GetRawText();
                // The field's automation id is built as Calc.<tab>.<field>, using the tab text
                // exactly as the caller passed it.
                var box = UiAutomationHelpers.FindByAutoId(calc, "Calc." + tab + "." + prop.Name);
                await UiAutomationHelpers.HighlightAsync(box, true);
                // The first field that SetField rejects ends the command; fields set before it
                // keep their new values.
                var err = calc.SetField(tab, prop.Name, value);
                if (err is not null)
                    return AutoResponse.Fail(err);
                UiAutomationHelpers.Pump();
                steps.Add($"Set {prop.Name} = {value}.");
            }
        }
        // Field keys and current values are reported only when a tab was named.
        return new AutoResponse
        {
            Ok = true,
            Narration = "EFI Calculator is open" + (tab is null ? "" : $" on {tab}") + ".",
            Steps = steps,
            Result = new
            {
                tabs = EfiCalculatorWindow.TabIds,
                fields = tab is null ? null : calc.FieldKeys(tab),
                current = tab is null ? null : calc.Report(tab),
                note = "The tab's Apply button multiplies the user's selected map cells; to do it yourself use map_tool multiply on a region."
            }
        };
    }

    // === Cell selection =====================================================

    /// <summary>
    /// Select a rectangle of map cells the way the user would click/drag them:
    /// scroll the cell into view, highlight, and set the grid selection. x/y are
    /// grid INDICES (0 = first content cell), the same indices map_read uses;
    /// x1/y1 default to x0/y0. Selecting enables the ribbon tools (Smooth,
    /// Multiply, …); the highlight makes the user see exactly which cells a
    /// follow-up edit would affect.
    /// </summary>
    private async Task<AutoResponse> SelectCellsAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        if (Main?.FindName("MapGrid") is not DataGrid grid)
            return AutoResponse.Fail("The map grid isn't available.");
        UiAutomationHelpers.BringToFront(Main);
        // If the main tabs are not on the first tab, that tab is highlighted and selected, with a
        // 200 ms pause so the grid can load.
        if (Main.FindName("MainViewTabs") is TabControl tabs && tabs.SelectedIndex != 0 && tabs.Items[0] is TabItem mapTab)
        {
            await UiAutomationHelpers.HighlightAsync(mapTab, true); mapTab.IsSelected = true; UiAutomationHelpers.Pump();
            await Task.Delay(200);
        }

        // An optional map name switches the Displayed Map dropdown first, matching item text
        // trimmed and case-insensitively.
        var req = ArgStr(a, "map");
        if (!string.IsNullOrEmpty(req))
        {
            if (FindTarget("Map.DisplayedMap", null).fe is not ComboBox cb) return AutoResponse.Fail("The Displayed Map dropdown isn't on screen.");
            var match = cb.Items.Cast<object>().FirstOrDefault(o => Eq(UiAutomationHelpers.ItemText(o, cb), req.Trim()));
            if (match is null) return AutoResponse.Fail($"No map '{req}'. Maps: {string.Join(", ", cb.Items.Cast<object>().Select(o => UiAutomationHelpers.ItemText(o, cb)))}");
            // The pick is skipped when the requested map is already selected.
            if (!Equals(cb.SelectedItem, match))
            {
                await UiAutomationHelpers.HighlightAsync(cb, true);
                if (await PickVisiblyAsync(cb, match) is { } pickErr) return AutoResponse.Fail(pickErr);
                UiAutomationHelpers.Pump();
                await Task.Delay(200);
            }
        }

        var rows = grid.Items.Count;
        // Column 0 is the row-header column, so a grid with 17 columns has valid x indices 0 to
        // 15.
        var cols = grid.Columns.Count - 1;           // minus the row-header column
        if (rows <= 0 || cols <= 0) return AutoResponse.Fail("The map has no cells yet.");
        if (ArgInt(a, "x0") is not { } x0 || ArgInt(a, "y0") is not { } y0)
            return AutoResponse.Fail("x0 and y0 are required (grid indices as map_read gives them).");
        var x1 = ArgInt(a, "x1") ?? x0;
        var y1 = ArgInt(a, "y1") ?? y0;
        // Either end may be the larger one; only values outside the grid are rejected.
        if (new[] { x0, x1 }.Any(v => v < 0 || v >= cols) || new[] { y0, y1 }.Any(v => v < 0 || v >= rows))
            return AutoResponse.Fail($"Outside the map: x is 0-{cols - 1} and y is 0-{rows - 1}.");

        // Index x0 = 3 maps to grid column 4 because of the header column.
        var col0 = x0 + 1; var col1 = x1 + 1;        // grid column 0 is the row-header frame
        // The first cell is scrolled into view and realized before selection; virtualization can
        // leave it unavailable, which fails the call.
        var first = await CellAsync(grid, y0, col0);
        if (first is null) return AutoResponse.Fail("Couldn't bring that cell on screen.");
        await UiAutomationHelpers.HighlightAsync(first, true);
        grid.Focus(); grid.SelectedCells.Clear();
        // The first cell becomes the current cell and the sole selection, acting as the anchor of
        // a drag.
        grid.CurrentCell = new DataGridCellInfo(grid.Items[y0], grid.Columns[col0]);
        grid.SelectedCells.Add(grid.CurrentCell);
        UiAutomationHelpers.Pump();
        // For a range the far corner is brought on screen, then the selection is rebuilt from the
        // normalized rectangle: x0 = 5, x1 = 2 gives grid columns 3 to 6.
        if (x1 != x0 || y1 != y0)
        {
            await Task.Delay(250);
            var next = await CellAsync(grid, y1, col1);
            if (next is null) return AutoResponse.Fail("Couldn't bring the last cell on screen.");
            await UiAutomationHelpers.HighlightAsync(next, true);
            var top = Math.Min(y0, y1); var bottom = Math.Max(y0, y1);
            var left = Math.Min(col0, col1); var right = Math.Max(col0, col1);
            grid.SelectedCells.Clear();
            for (var r = top; r <= bottom; r++)
                for (var c = left; c <= right; c++)
                    grid.SelectedCells.Add(new DataGridCellInfo(grid.Items[r], grid.Columns[c]));
            UiAutomationHelpers.Pump();
        }
        // Cell count uses absolute spans, so x 2-5 and y 0-1 gives 4 × 2 = 8 cells.
        var count = (Math.Abs(x1 - x0) + 1) * (Math.Abs(y1 - y0) + 1);
        return Ok($"Selected {count} cell{(count == 1 ? "" : "s")} (x {Math.Min(x0, x1)}-{Math.Max(x0, x1)}, y {Math.Min(y0, y1)}-{Math.Max(y0, y1)}) " +
                  $"of {vm.WorkspaceMaps.FirstOrDefault(m => m.MapId == vm.ActiveMapId)?.Name ?? "the map"}. " +
                  "Click a ribbon tool (Ribbon.Smooth, Ribbon.Multiply, Copy…) to work on them.", GetState());
    }

    /// <summary>
    /// Scrolls, pumps and waits 60 ms so the row and cell containers can be generated, then finds
    /// the cell through the row's cells presenter; returns null when either container is not
    /// realized.
    /// </summary>
    private static async Task<DataGridCell?> CellAsync(DataGrid grid, int row, int col)
    {
        grid.ScrollIntoView(grid.Items[row], grid.Columns[col]);
        UiAutomationHelpers.Pump();
        await Task.Delay(60);
        if (grid.ItemContainerGenerator.ContainerFromIndex(row) is not DataGridRow dataRow)
            return null;
        return UiAutomationHelpers.FindVisualChild<DataGridCellsPresenter>(dataRow)
               ?.ItemContainerGenerator.ContainerFromIndex(col) as DataGridCell;
    }

    /// <summary>
    /// Only axis is validated here; channel, breakpoints and units are passed on as given, possibly
    /// null, and SetAxis decides what they mean.
    /// </summary>
    private async Task<AutoResponse> SetAxisAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        var axis = ArgStr(a, "axis");
        if (string.IsNullOrWhiteSpace(axis)) return AutoResponse.Fail("axis is required ('x' or 'y').");
        await ShowMapView();
        return ToResponse(vm.SetAxis(axis, ArgStr(a, "channel"), ArgStr(a, "breakpoints"), ArgStr(a, "units")), GetState());
    }

    private async Task<AutoResponse> SetAxesAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        // Each axis is parsed independently, and either may be missing as long as one is present.
        MainViewModel.AxisEdit? x = ParseAxisEdit(a, "x"), y = ParseAxisEdit(a, "y");
        if (x is null && y is null) return AutoResponse.Fail("Provide x and/or y (each: {channel, units, breakpoints:[...], reverse}).");
        // Regridding defaults to "interpolate" when not given.
        var regrid = ArgStr(a, "regrid") ?? "interpolate";
        await ShowMapView();
        return ToResponse(vm.SetAxes(x, y, regrid, ArgStr(a, "grid")), GetState());
    }

    /// <summary>
    /// Returns null when the key is absent or not an object; a breakpoints array yields a list with
    /// non-number entries dropped, while no array leaves breakpoints null.
    /// </summary>
    private static MainViewModel.AxisEdit? ParseAxisEdit(JsonElement a, string key)
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.Object)
            return null;
        IReadOnlyList<double>? bp = null;
        if (e.TryGetProperty("breakpoints", out var b) && b.ValueKind == JsonValueKind.Array)
        {
            var list = new List<double>();
            foreach (var x in b.EnumerateArray()) if (x.ValueKind == JsonValueKind.Number) list.Add(x.GetDouble());
            bp = list;
        }
        // Decimal places are read from the snake_case key first, then the camelCase one.
        return new MainViewModel.AxisEdit(ArgStr(e, "channel"), ArgStr(e, "units"), bp, ArgBool(e, "reverse"), ArgInt(e, "decimal_places") ?? ArgInt(e, "decimalPlaces"));
    }

    /// <summary>
    /// Both snake_case and camelCase keys are accepted, with snake_case taking priority.
    /// </summary>
    private AutoResponse SignalMappingSet(JsonElement a)
    {
        var vm = VmOrThrow();
        var channel = ArgStr(a, "channel_id") ?? ArgStr(a, "channelId");
        var log = ArgStr(a, "log_column") ?? ArgStr(a, "logColumn");
        if (string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(log))
            return AutoResponse.Fail("channel_id and log_column are required.");
        return ToResponse(vm.SetSignalMapping(channel, log, ArgStr(a, "units")), GetState());
    }

    private AutoResponse SignalMatchSet(JsonElement a)
    {
        var token = ArgStr(a, "signal");
        // Either an existing signal token or a new_name is enough; a missing token is passed on as
        // an empty string, and the response carries no state.
        if (string.IsNullOrWhiteSpace(token) && string.IsNullOrWhiteSpace(ArgStr(a, "new_name")))
            return AutoResponse.Fail("signal is required (a token from signals_list, or new_name to create one).");
        return ToResponse(VmOrThrow().SignalMatchSet(token ?? "", ArgStr(a, "column"), ArgStr(a, "column_unit"), ArgStr(a, "new_name"), ArgStr(a, "quantity"), ArgStr(a, "unit")), null);
    }

    private AutoResponse LogSetupSuggest(JsonElement a)
    {
        var links = new List<AiLinkSuggestion>();
        if (a.TryGetProperty("links", out var ls) && ls.ValueKind == JsonValueKind.Array)
            foreach (var el in ls.EnumerateArray())
            {
                // A single non-object entry fails the whole call; missing signal, column and
                // reason fields become empty strings.
                if (el.ValueKind != JsonValueKind.Object) return AutoResponse.Fail("Each link is an object: {\"signal\", \"column\", \"reason\", \"column_unit\"?}.");
                links.Add(new AiLinkSuggestion(ArgStr(el, "signal") ?? "", ArgStr(el, "column") ?? "", ArgStr(el, "column_unit"), ArgStr(el, "reason") ?? "",
                    ArgStr(el, "new_name"), ArgStr(el, "quantity"), ArgStr(el, "unit")));
            }
        var missing = new List<string>();
        if (a.TryGetProperty("not_in_log", out var miss) && miss.ValueKind == JsonValueKind.Array)
            foreach (var m in miss.EnumerateArray())
                if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s) missing.Add(s);
        // At least one link or one missing-signal name is required.
        if (links.Count == 0 && missing.Count == 0) return AutoResponse.Fail("Pass links (and/or not_in_log). Read log_setup_read first.");
        return ToResponse(VmOrThrow().LogSetupSuggest(links, missing), null);
    }
}
