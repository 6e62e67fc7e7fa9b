/*
 * Builds time channels and row filters by driving the filter-manager window one visible step at a
 * time, and reports what it did. Arguments come from a JSON object through ArgStr, ArgBool and
 * ArgDouble, and all of them are checked before any window opens. Each edit goes through SetField,
 * which highlights and clicks a control by automation id, runs the setter, pumps the UI and
 * pauses. Every new item gets a removal action on _rollback, which EnsureManager and the window's
 * Closed handler clear. CommitOrPauseAsync then commits or waits, and the response bundles the
 * step log, a result object and a GetState snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Automation;

public sealed partial class AutomationController
{
    /// <summary>
    /// Every validation failure returns AutoResponse.Fail before EnsureManager runs, so a bad
    /// request opens no window and adds no channel. Only a missing view model throws instead of
    /// failing.
    /// </summary>
    private async Task<AutoResponse> GuidedCreateTimeChannelAsync(JsonElement a)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");
        var kindText = ArgStr(a, "kind") ?? "RateOfChange";
        // Parsing ignores case, so "timedelay" and "TimeDelay" both select TimeChannelKind.TimeDelay.
        // When kind is omitted, RateOfChange is used.
        if (!Enum.TryParse<TimeChannelKind>(kindText, true, out var kind))
            return AutoResponse.Fail($"Invalid kind '{kindText}'. Valid: {string.Join(", ", Enum.GetNames<TimeChannelKind>())}.");
        var source = ArgStr(a, "source");
        if (string.IsNullOrWhiteSpace(source)) return AutoResponse.Fail("source is required (the channel to derive from).");
        // ArgBool accepts only JSON true or false, so a string such as "true" counts as absent
        // here and gives false.
        var overwrite = ArgBool(a, "overwrite_source").GetValueOrDefault();
        var name = ArgStr(a, "name");
        if (!overwrite && string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required when overwrite_source is false.");
        // When window_ms or delay_ms is missing or not a JSON number, it falls back to 50 or 250.
        // delay_ms gets no range check at all.
        var window = ArgDouble(a, "window_ms").GetValueOrDefault(50d);
        var delay = ArgDouble(a, "delay_ms").GetValueOrDefault(250d);
        var isDelay = kind == TimeChannelKind.TimeDelay;
        // The window range is enforced only for non-delay kinds, because TimeDelay channels never use
        // window_ms. For example, kind=TimeDelay with window_ms=0 is accepted.
        if (!isDelay && (window < 1d || window > 60000d))
            return AutoResponse.Fail("window_ms must be between 1 and 60000.");
        var enable = ArgBool(a, "enable").GetValueOrDefault(true);
        var description = ArgStr(a, "description") ?? "";
        // Stays null when delay_mode is absent, so the channel keeps whatever DelayMode
        // AddNewTimeChannel gave it, and the DelayMode step is skipped.
        TimeDelayMode? delayMode = null;
        var delayModeText = ArgStr(a, "delay_mode");
        if (delayModeText != null)
        {
            if (!Enum.TryParse<TimeDelayMode>(delayModeText, true, out var parsedMode))
                return AutoResponse.Fail($"Invalid delay_mode '{delayModeText}'. Valid: {string.Join(", ", Enum.GetNames<TimeDelayMode>())}.");
            delayMode = parsedMode;
        }
        var rpmChannel = ArgStr(a, "rpm_channel");
        var sensorDist = ArgDouble(a, "sensor_distance_in");
        var velConst = ArgDouble(a, "velocity_constant");
        // When delay_mode is omitted, GetValueOrDefault gives the enum's zero value, so this check
        // then fires only if that value is RpmBased.
        if (isDelay && delayMode.GetValueOrDefault() == TimeDelayMode.RpmBased && string.IsNullOrWhiteSpace(rpmChannel))
            return AutoResponse.Fail("RpmBased delay needs an rpm_channel (else the Actual Lambda map comes out empty). Pass rpm_channel=..., or use delay_mode=FixedMilliseconds.");
        // An unknown source does not stop the build. It only adds a warning to the step text and
        // sets SourceKnown to false in the result.
        var sourceKnown = vm.AvailableFields.Any(f => string.Equals(f, source, StringComparison.OrdinalIgnoreCase))
                          || vm.CsvHeaders.Any(h => string.Equals(h, source, StringComparison.OrdinalIgnoreCase));

        var steps = new List<string>();
        // The window must exist before any Highlight call, because those calls look up controls
        // inside _mgr.
        EnsureManager("Channel Time/Delays");
        vm.BeginChannelEditSession();
        await HighlightTab("Channel Time/Delays");
        steps.Add("Opened Filters & Math Channels → Channel Time/Delays tab.");
        await Highlight("TimeChannel.Add", true);
        vm.AddNewTimeChannel();
        // The closure captures this instance rather than the selection, so the rollback removes
        // the channel added here even if the user selects another one later.
        var ch = vm.SelectedTimeChannel;
        _rollback.Add(() =>
        {
            // Any exception from the removal is swallowed, so a rollback of an item that is
            // already gone is silently ignored.
            try { vm.TimeChannels.Remove(ch); } catch { }
        });
        steps.Add("Clicked Add Time Channel — a new channel is selected.");
        await SetField("TimeChannel.Kind", () => ch.Kind = kind, steps, $"Set Calculation type = {kind}.");
        await SetField("TimeChannel.OutputMatchesSource", () => ch.OutputMatchesSource = overwrite, steps,
            overwrite ? "Left \"Output Name = Source\" CHECKED (in-place correction)." : "Unchecked \"Output Name = Source\" (creates a new channel).");
        await SetField("TimeChannel.Source", () => ch.SourceChannelId = source, steps,
            "Set Source channel = " + source + (sourceKnown ? "." : " (⚠ not found in the loaded log/workspace — check the name)."));
        // With overwrite_source true, the output name is not touched, and any name argument is
        // ignored here and in the result.
        if (!overwrite)
            await SetField("TimeChannel.Name", () => ch.OutputChannelName = name, steps, "Set Output channel name = " + name + ".");
        await SetField("TimeChannel.Description", () => ch.Description = description, steps, "Set Description.");
        if (isDelay)
        {
            if (delayMode.HasValue)
                await SetField("TimeChannel.DelayMode", () => ch.DelayMode = delayMode.Value, steps, $"Set Delay mode = {delayMode.Value}.");
            // FixedDelayMs is written for every TimeDelay channel whatever the mode, so an omitted
            // delay_ms writes 250.
            await SetField("TimeChannel.FixedDelay", () => ch.FixedDelayMs = delay, steps, $"Set Fixed delay = {delay:0} ms.");
            // This tests for null only, so an empty or blank rpm_channel is still written when the
            // mode is not RpmBased.
            if (rpmChannel != null)
                await SetField("TimeChannel.RpmChannel", () => ch.RpmChannelId = rpmChannel, steps, "Set RPM channel = " + rpmChannel + ".");
            if (sensorDist.HasValue)
                await SetField("TimeChannel.SensorDistance", () => ch.SensorDistanceInches = sensorDist.Value, steps, $"Set Sensor distance = {sensorDist.Value:0.#} in.");
            if (velConst.HasValue)
                await SetField("TimeChannel.VelocityConstant", () => ch.VelocityConstant = velConst.Value, steps, $"Set Velocity constant = {velConst.Value:0.#}.");
        }
        else
        {
            await SetField("TimeChannel.Window", () => ch.WindowMs = window, steps, $"Set Time window = {window:0} ms.");
        }
        // Enabling is done through the channel list control, so the highlight lands on the list
        // rather than on a form field.
        await SetField("TimeChannel.List", () => ch.Enabled = enable, steps,
            enable ? "Ticked the channel's Enable box." : "Left the channel disabled.");

        // Any outcome other than "committed" is reported as paused.
        var outcome = await CommitOrPauseAsync(steps);
        // DelayMode and RpmChannel are read back from the channel, so they show the values it
        // really holds, defaults included. WindowMs and DelayMs are null for whichever kind does
        // not use them.
        var result = new
        {
            Paused = outcome != "committed",
            Kind = kind.ToString(),
            Source = source,
            Output = overwrite ? source : name,
            OverwriteSource = overwrite,
            WindowMs = isDelay ? default(double?) : window,
            DelayMs = isDelay ? delay : default(double?),
            DelayMode = isDelay ? ch.DelayMode.ToString() : null,
            RpmChannel = isDelay ? ch.RpmChannelId : null,
            Enabled = enable,
            SourceKnown = sourceKnown,
            Note = outcome == "committed" ? "Committed and live." : "Commits when the user clicks OK or you call ui_commit."
        };
        return new AutoResponse
        {
            Ok = true,
            Narration = $"Built a {kind} channel '{(overwrite ? source : name)}' from {source} — {outcome}.",
            Steps = steps,
            Result = result,
            State = GetState()
        };
    }

    /// <summary>
    /// Follows the same add, record rollback, set fields, commit-or-pause sequence as the
    /// time-channel builder. Only the presence of the expression is checked here, not its syntax.
    /// </summary>
    private async Task<AutoResponse> GuidedCreateRowFilterAsync(JsonElement a)
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");
        var name = ArgStr(a, "name");
        if (string.IsNullOrWhiteSpace(name)) return AutoResponse.Fail("name is required.");
        var expression = ArgStr(a, "expression");
        if (string.IsNullOrWhiteSpace(expression)) return AutoResponse.Fail("expression is required (a boolean ƒx condition).");
        var enable = ArgBool(a, "enable").GetValueOrDefault(true);
        var description = ArgStr(a, "description") ?? "";

        var steps = new List<string>();
        EnsureManager("Filters");
        vm.BeginChannelEditSession();
        await HighlightTab("Filters");
        steps.Add("Opened Filters & Math Channels → Filters tab.");
        await Highlight("Filter.Add", true);
        vm.AddNewFilter();
        var f = vm.SelectedCustomFilter;
        _rollback.Add(() =>
        {
            try { vm.CustomFilters.Remove(f); } catch { }
        });
        steps.Add("Clicked Add Filter — a new filter is selected.");
        await SetField("Filter.Name", () => f.Name = name, steps, "Set Name = " + name + ".");
        await SetField("Filter.Description", () => f.Description = description, steps, "Set Description.");
        await SetField("Filter.Expression", () => f.Expression = expression, steps, "Set Condition = " + expression + ".");
        await SetField("Filter.List", () => f.Enabled = enable, steps, enable ? "Enabled the filter." : "Left the filter disabled.");

        var outcome = await CommitOrPauseAsync(steps);
        return new AutoResponse
        {
            Ok = true,
            Narration = $"Built row filter '{name}' ({expression}) — {outcome}.",
            Steps = steps,
            Result = new
            {
                Paused = outcome != "committed",
                Name = name,
                Expression = expression,
                Enabled = enable,
                Note = outcome == "committed" ? "Committed and live." : "Applies when the user clicks OK or you call ui_commit."
            },
            State = GetState()
        };
    }

    /// <summary>
    /// A window that is still loaded is reused and keeps its rollback list. Opening a fresh window
    /// first discards rollback actions recorded for an earlier one.
    /// </summary>
    private void EnsureManager(string? tab)
    {
        if (_mgr == null || !_mgr.IsLoaded)
        {
            _rollback.Clear();
            _mgr = new FilterManagerWindow { Owner = Application.Current?.MainWindow, DataContext = Vm };
            // Clearing _mgr on close makes the next EnsureManager call build a new window instead
            // of reusing a closed one.
            _mgr.Closed += (_, __) =>
            {
                _mgr = null;
                _rollback.Clear();
            };
            _mgr.Show();
        }
        UiAutomationHelpers.BringToFront(_mgr);
        if (tab != null) SelectTab(tab);
    }

    private void SelectTab(string tab)
    {
        if (_mgr == null) return;
        // Matching is by keyword after removing spaces and lowercasing. For example, "Channel
        // Time/Delays" becomes "channeltime/delays", which contains "time" and opens the time tab.
        // Any text without time, delay or math, including "Filters", falls through to the Filters
        // tab.
        var key = tab.Replace(" ", "").ToLowerInvariant();
        if (key.Contains("time") || key.Contains("delay")) { _mgr.ShowTimeChannelsTab(); return; }
        if (key.Contains("math")) { _mgr.ShowMathChannelsTab(); return; }
        _mgr.ShowFiltersTab();
    }

    private async Task HighlightTab(string? tab)
    {
        if (_mgr == null || tab == null) return;
        // Uses the same keyword order as SelectTab, so the highlighted tab agrees with the one
        // shown. For example, "Math Channels" maps to Tab.Math.
        var key = tab.ToLowerInvariant();
        string autoId;
        if (key.Contains("time") || key.Contains("delay")) autoId = "Tab.TimeDelays";
        else if (key.Contains("math")) autoId = "Tab.Math";
        else autoId = "Tab.Filters";
        await Highlight(autoId, true);
    }

    private async Task Highlight(string autoId, bool click = true)
    {
        // Controls are looked up only inside the manager window. HighlightMain is the counterpart
        // for the main window.
        await UiAutomationHelpers.HighlightAsync(UiAutomationHelpers.FindByAutoId(_mgr, autoId), click);
    }

    /// <summary>
    /// The order is highlight and click, run the setter, pump, then log and pause. If the setter
    /// throws, its step is never added to the log.
    /// </summary>
    private async Task SetField(string autoId, Action set, List<string> steps, string stepMessage)
    {
        await Highlight(autoId, true);
        set();
        UiAutomationHelpers.Pump();
        steps.Add(stepMessage);
        await UiAutomationHelpers.StepPause();
    }

    /// <summary>
    /// Every view-model part is null-guarded, so a snapshot can still be taken with no workspace
    /// loaded. WorkspaceNotesForState(800) is called twice, once for the text and once for the
    /// truncation flag.
    /// </summary>
    private object GetState()
    {
        var vm = Vm;
        var tc = vm?.SelectedTimeChannel;
        var filter = vm?.SelectedCustomFilter;
        var math = vm?.SelectedMathChannel;
        return new
        {
            WorkspaceLoaded = vm != null,
            ManagerOpen = _mgr != null && _mgr.IsLoaded,
            ActiveView = ActiveViewHeader(),
            OpenWindows = OpenWindows().Select(w => w.Title).ToArray(),
            Theme = ThemeManager.Current.ToString().ToLowerInvariant(),
            CellFilter = vm == null ? null : CellFilterState(vm),
            Timeline = vm == null ? null : TimelineState(vm),
            GraphChannels = vm != null ? vm.GraphChannels.Where(r => r.Enabled).Select(r => r.DisplayName).ToArray() : null,
            ManagerTab = _mgr?.ActiveTabHeader,
            Fields = vm == null ? Array.Empty<string>() : vm.AvailableFields.ToArray(),
            ChannelTypes = BuildChannelTypeInfo(vm),
            TimeChannels = vm != null ? vm.TimeChannels.Select(t => t.OutputChannelName).ToArray() : null,
            Filters = vm != null ? vm.CustomFilters.Select(x => x.Name).ToArray() : null,
            MathChannels = vm != null ? vm.MathChannels.Select(m => new { m.Name, m.Expression, m.Enabled, m.IsAvailable }).ToArray() : null,
            ScatterPlots = vm != null ? vm.ScatterPlots.Select(p => p.Name).ToArray() : null,
            ScatterPlots3D = vm != null ? vm.ScatterPlots3D.Select(p => p.Name).ToArray() : null,
            MapsAndActions = vm?.MapsAndActionsState(),
            AxesAndSignals = vm?.AxesAndSignalsState(),
            DelayAlign = vm?.DelayAlignState(),
            HasWorkspaceNotes = vm?.HasWorkspaceNotes ?? false,
            WorkspaceNotesDigest = vm?.WorkspaceNotesDigest(),
            HasAiSteps = vm?.HasAiSteps ?? false,
            WorkspaceNotes = vm != null ? vm.WorkspaceNotesForState(800).Item1 : null,
            WorkspaceNotesTruncated = vm != null && vm.WorkspaceNotesForState(800).Item2,
            SelectedTimeChannel = tc == null ? null : new
            {
                Name = tc.OutputChannelName,
                Kind = tc.Kind.ToString(),
                Source = tc.SourceChannelId,
                tc.OutputMatchesSource,
                tc.WindowMs,
                tc.Enabled
            },
            SelectedFilter = filter == null ? null : new { filter.Name, filter.Expression, filter.Enabled },
            SelectedMathChannel = math == null ? null : new { math.Name, math.Expression, math.Enabled, math.IsAvailable }
        };
    }

    private async Task HighlightMain(string autoId)
    {
        await UiAutomationHelpers.HighlightAsync(UiAutomationHelpers.FindByAutoId(Application.Current?.MainWindow, autoId), true);
    }

    /// <summary>
    /// Any exception from building the snapshot turns into a null state instead of propagating.
    /// </summary>
    private object? SafeState()
    {
        try { return GetState(); }
        catch { return null; }
    }

    /// <summary>
    /// Numeric channels report null for ValueMap and Labels. For other channels, the map and labels
    /// are copied into a new dictionary and array.
    /// </summary>
    private static object[] BuildChannelTypeInfo(MainViewModel? vm)
    {
        var meta = vm?.LoadedChannelMeta;
        if (meta == null) return Array.Empty<object>();
        return meta.Values.Select<ChannelMeta, object>(m => new
        {
            m.Header,
            Type = m.DataType.ToString().ToLowerInvariant(),
            ValueMap = m.IsNumeric ? null : m.ValueMap.ToDictionary(kv => kv.Key, kv => kv.Value),
            Labels = m.IsNumeric ? null : m.Labels.ToArray()
        }).ToArray();
    }

    private static bool IsFilterDialog(string t)
    {
        // Spaces and ampersands are removed before matching, so "Filters & Math Channels" becomes
        // "filtersmathchannels". Any title containing "channel" also matches.
        t = t.Replace(" ", "").Replace("&", "").ToLowerInvariant();
        return t.Contains("filter") || t.Contains("mathchannel") || t.Contains("timedelay") || t.Contains("channel");
    }

    private static AutoResponse Ok(string narration, object? state = null, object? result = null)
        => new AutoResponse { Ok = true, Narration = narration, State = state, Result = result };

    /// <summary>
    /// Returns null for a non-object argument, a missing property, or a value that is not a JSON
    /// string. For example, a number 5 or a JSON null both give null.
    /// </summary>
    private static string? ArgStr(JsonElement a, string name)
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static bool? ArgBool(JsonElement a, string name)
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(name, out var v)
            || (v.ValueKind != JsonValueKind.True && v.ValueKind != JsonValueKind.False))
            return null;
        return v.GetBoolean();
    }

    /// <summary>
    /// Only JSON numbers count, so a quoted "50" is treated as absent and the caller's default
    /// applies.
    /// </summary>
    private static double? ArgDouble(JsonElement a, string name)
    {
        if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
            return null;
        return v.GetDouble();
    }

    private static int? ArgInt(JsonElement a, string name)
    {
        // The double is cast directly, which truncates toward zero. For example, 2.9 gives 2 and
        // -2.9 gives -2.
        var d = ArgDouble(a, name);
        if (!d.HasValue) return null;
        return (int)d.Value;
    }
}
