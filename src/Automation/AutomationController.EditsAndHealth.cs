/*
 * Handles automation commands for guided edits of time channels and row filters, for Log Health
 * Scan rules and runs, and for turning request arguments into an electrical spec. Each guided edit
 * finds its item by name, checks the request, opens the manager tab and starts a channel edit
 * session, then selects the item. For each argument given, it records an undo closure holding the
 * old value, writes the new value through SetField, and finishes with CommitOrPauseAsync. The
 * health commands work directly on the view model's HealthRules list, and edits to an existing
 * rule go through RecordHealthRuleEdit. SpecFromArgs fills required electrical values or throws,
 * and uses fixed defaults for the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Automation;

public sealed partial class AutomationController
{
    // ---------------------------------------------------------------------
    // GUIDED EDITS: time channels and row filters
    //
    // Every field write goes through SetField and registers a rollback, so
    // ui_cancel can revert each change made in the session.

    private async Task<AutoResponse> GuidedEditTimeChannelAsync(JsonElement a)
    {
        // A missing view model throws instead of returning a Fail response, so the caller sees an
        // exception rather than a failed AutoResponse.
        MainViewModel vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");
        string? name = ArgStr(a, "name");
        if (string.IsNullOrWhiteSpace(name))
            return AutoResponse.Fail("name is required (the existing channel to edit).");
        // Names are matched case-insensitively and the first match wins, so "afr delay" finds "AFR
        // Delay".
        TimeChannelDefinition? ch = vm.TimeChannels.FirstOrDefault(t => string.Equals(t.OutputChannelName, name, StringComparison.OrdinalIgnoreCase));
        if (ch == null)
            return AutoResponse.Fail($"No time channel named '{name}'. Existing: {string.Join(", ", vm.TimeChannels.Select(t => t.OutputChannelName))}.");

        // Validate the request as a whole against the final values BEFORE starting the
        // session: a RpmBased channel with no RPM channel leaves the Actual Lambda map empty.
        FuelMapTuner.Models.TimeChannelKind resolvedKind = Enum.TryParse<FuelMapTuner.Models.TimeChannelKind>(ArgStr(a, "kind"), true, out FuelMapTuner.Models.TimeChannelKind kd) ? kd : ch.Kind;
        // If kind or delay_mode is missing or can't be parsed, the channel's current value is used
        // for this check. Invalid strings are only rejected further down, after the edit session
        // has begun and any earlier rollbacks have been recorded.
        TimeDelayMode resolvedMode = Enum.TryParse<TimeDelayMode>(ArgStr(a, "delay_mode"), true, out TimeDelayMode dm) ? dm : ch.DelayMode;
        // An rpm_channel of "" is not null, so it is used here and then caught by the whitespace
        // test. Example: the kind resolves to TimeDelay, the mode resolves to RpmBased, no
        // rpm_channel is passed, and the stored RpmChannelId is blank, so the request fails.
        string? resolvedRpm = ArgStr(a, "rpm_channel") ?? ch.RpmChannelId;
        // Only a TimeDelay channel is checked for the RPM channel.
        if (resolvedKind == FuelMapTuner.Models.TimeChannelKind.TimeDelay
            && resolvedMode == TimeDelayMode.RpmBased && string.IsNullOrWhiteSpace(resolvedRpm))
            return AutoResponse.Fail("RpmBased delay needs an rpm_channel (else the Actual Lambda map comes out empty). Pass rpm_channel=..., or use delay_mode=FixedMilliseconds.");

        // The list starts with the selection entry, so a Count of 1 after all the field blocks
        // means no editable argument was supplied.
        var steps = new List<string>();
        EnsureManager("Channel Time/Delays");
        // Every SetField and rollback below happens inside this session. Only the checks above run
        // before it starts.
        vm.BeginChannelEditSession();
        await HighlightTab("Channel Time/Delays");
        vm.SelectedTimeChannel = ch;
        UiAutomationHelpers.Pump();
        steps.Add($"Selected time channel '{name}'.");

        if (ArgStr(a, "kind") is string k)
        {
            if (!Enum.TryParse<FuelMapTuner.Models.TimeChannelKind>(k, true, out var kind))
                return AutoResponse.Fail($"Invalid kind '{k}'. Valid: {string.Join(", ", Enum.GetNames<FuelMapTuner.Models.TimeChannelKind>())}.");
            // The old value is copied into a local scoped to this block before the write, so the
            // undo closure restores the value from before the edit. Each block's closure captures
            // its own local.
            var old = ch.Kind;
            _rollback.Add(() => ch.Kind = old);
            await SetField(
                    "TimeChannel.Kind",
                    () => ch.Kind = kind,
                    steps,
                    $"Kind → {kind}.");
        }
        // overwrite_source maps to the "Output Name = Source" checkbox (OutputMatchesSource).
        if (ArgBool(a, "overwrite_source") is bool ow)
        {
            var old = ch.OutputMatchesSource;
            _rollback.Add(() => ch.OutputMatchesSource = old);
            await SetField(
                    "TimeChannel.OutputMatchesSource",
                    () => ch.OutputMatchesSource = ow,
                    steps,
                    $"\"Output Name = Source\" → {(ow ? "checked" : "unchecked")}.");
        }
        if (ArgStr(a, "source") is string source)
        {
            string old = ch.SourceChannelId;
            _rollback.Add(() => ch.SourceChannelId = old);
            await SetField(
                    "TimeChannel.Source",
                    () => ch.SourceChannelId = source,
                    steps,
                    $"Source → {source}.");
        }
        if (ArgStr(a, "new_name") is string newName)
        {
            string old = ch.OutputChannelName;
            _rollback.Add(() => ch.OutputChannelName = old);
            await SetField(
                    "TimeChannel.Name",
                    () => ch.OutputChannelName = newName,
                    steps,
                    $"Renamed output → {newName}.");
        }
        if (ArgStr(a, "description") is string description)
        {
            string old = ch.Description;
            _rollback.Add(() => ch.Description = old);
            await SetField(
                    "TimeChannel.Description",
                    () => ch.Description = description,
                    steps,
                    "Updated description.");
        }
        // The "0" format rounds only the narration text, so 12.6 is stored as 12.6 but reported as
        // "13 ms".
        if (ArgDouble(a, "window_ms") is double win)
        {
            double old = ch.WindowMs;
            _rollback.Add(() => ch.WindowMs = old);
            await SetField(
                    "TimeChannel.Window",
                    () => ch.WindowMs = win,
                    steps,
                    $"Time window → {win:0} ms.");
        }
        if (ArgDouble(a, "delay_ms") is double dly)
        {
            double old = ch.FixedDelayMs;
            _rollback.Add(() => ch.FixedDelayMs = old);
            await SetField(
                    "TimeChannel.FixedDelay",
                    () => ch.FixedDelayMs = dly,
                    steps,
                    $"Fixed delay → {dly:0} ms.");
        }
        // The mode was already parsed leniently for validation. This parse rejects a bad string
        // with the list of valid names.
        if (ArgStr(a, "delay_mode") is string mode)
        {
            if (!Enum.TryParse(mode, true, out TimeDelayMode dm2))
                return AutoResponse.Fail($"Invalid delay_mode '{mode}'. Valid: {string.Join(", ", Enum.GetNames<TimeDelayMode>())}.");
            var old = ch.DelayMode;
            _rollback.Add(() => ch.DelayMode = old);
            await SetField(
                    "TimeChannel.DelayMode",
                    () => ch.DelayMode = dm2,
                    steps,
                    $"Delay mode → {dm2}.");
        }
        if (ArgStr(a, "rpm_channel") is string rpmCh)
        {
            string old = ch.RpmChannelId;
            _rollback.Add(() => ch.RpmChannelId = old);
            await SetField(
                    "TimeChannel.RpmChannel",
                    () => ch.RpmChannelId = rpmCh,
                    steps,
                    $"RPM channel → {rpmCh}.");
        }
        // The "0.#" format shows at most one decimal in the narration, so 7.24 reads "7.2" and
        // 12.0 reads "12".
        if (ArgDouble(a, "sensor_distance_in") is double dist)
        {
            double old = ch.SensorDistanceInches;
            _rollback.Add(() => ch.SensorDistanceInches = old);
            await SetField(
                    "TimeChannel.SensorDistance",
                    () => ch.SensorDistanceInches = dist,
                    steps,
                    $"Sensor distance → {dist:0.#} in.");
        }
        if (ArgDouble(a, "velocity_constant") is double vc)
        {
            double old = ch.VelocityConstant;
            _rollback.Add(() => ch.VelocityConstant = old);
            await SetField(
                    "TimeChannel.VelocityConstant",
                    () => ch.VelocityConstant = vc,
                    steps,
                    $"Velocity constant → {vc:0.#}.");
        }
        // The enable flag is written under the field key "TimeChannel.List", not a per-field name.
        if (ArgBool(a, "enable") is bool en)
        {
            bool old = ch.Enabled;
            _rollback.Add(() => ch.Enabled = old);
            await SetField(
                    "TimeChannel.List",
                    () => ch.Enabled = en,
                    steps,
                    en ? "Enabled." : "Disabled.");
        }

        // Returning here leaves the session open and the tab highlighted, with nothing recorded in
        // the rollback list for this call.
        if (steps.Count == 1)
            return AutoResponse.Fail("Nothing to change — provide at least one field to edit.");
        // Only the exact string "committed" counts as committed. Any other disposition is reported
        // as pending, with the note that ui_cancel reverts the changes.
        string disposition = await CommitOrPauseAsync(steps);
        return new AutoResponse
        {
            Ok = true,
            Narration = $"Edited time channel '{name}' — {disposition}.",
            Steps = steps,
            State = GetState(),
            Result = new { not_committed = disposition != "committed", channel = name, note = disposition == "committed" ? "Committed." : "Applies when the user clicks OK; ui_cancel reverts every change." }
        };
    }

    private async Task<AutoResponse> GuidedEditRowFilterAsync(JsonElement a)
    {
        MainViewModel vm = Vm ?? throw new InvalidOperationException("The app isn't ready (no workspace loaded).");
        string? name = ArgStr(a, "name");
        if (string.IsNullOrWhiteSpace(name))
            return AutoResponse.Fail("name is required (the existing filter to edit).");
        // Filters are matched case-insensitively on Name, and the first match is used.
        CustomFilterDefinition? f = vm.CustomFilters.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (f == null)
            return AutoResponse.Fail($"No filter named '{name}'. Existing: {string.Join(", ", vm.CustomFilters.Select(x => x.Name))}.");
        var steps = new List<string>();
        // This follows the same order as the time-channel edit: open the Filters manager, begin
        // the session, highlight the tab, select the filter, then pump before any field writes.
        EnsureManager("Filters");
        vm.BeginChannelEditSession();
        await HighlightTab("Filters");
        vm.SelectedCustomFilter = f;
        UiAutomationHelpers.Pump();
        steps.Add($"Selected filter '{name}'.");
        // No combined validation is done here. Each supplied field is written independently, and
        // an empty expression string is accepted as given.
        if (ArgStr(a, "new_name") is string newName)
        {
            string old = f.Name;
            _rollback.Add(() => f.Name = old);
            await SetField(
                    "Filter.Name",
                    () => f.Name = newName,
                    steps,
                    $"Renamed → {newName}.");
        }
        if (ArgStr(a, "expression") is string expression)
        {
            string old = f.Expression;
            _rollback.Add(() => f.Expression = old);
            await SetField(
                    "Filter.Expression",
                    () => f.Expression = expression,
                    steps,
                    $"Condition → {expression}.");
        }
        if (ArgStr(a, "description") is string description)
        {
            string old = f.Description;
            _rollback.Add(() => f.Description = old);
            await SetField(
                    "Filter.Description",
                    () => f.Description = description,
                    steps,
                    "Updated description.");
        }
        if (ArgBool(a, "enable") is bool en)
        {
            bool old = f.Enabled;
            _rollback.Add(() => f.Enabled = old);
            await SetField(
                    "Filter.List",
                    () => f.Enabled = en,
                    steps,
                    en ? "Enabled." : "Disabled.");
        }
        // The selection entry is always present, so one step means none of new_name, expression,
        // description or enable was supplied.
        if (steps.Count == 1)
            return AutoResponse.Fail("Nothing to change — provide at least one field to edit.");
        string disposition = await CommitOrPauseAsync(steps);
        return new AutoResponse
        {
            Ok = true,
            Narration = $"Edited filter '{name}' — {disposition}.",
            Steps = steps,
            State = GetState(),
            Result = new { not_committed = disposition != "committed", filter = name, note = disposition == "committed" ? "Committed." : "Applies when the user clicks OK; ui_cancel reverts every change." }
        };
    }

    // ---------------------------------------------------------------------
    // LOG HEALTH SCAN

    private AutoResponse HealthScanCmd(JsonElement a)
    {
        MainViewModel vm = VmOrThrow();
        HealthScan.Result result;
        // show defaults to true when absent. With the window, the scan runs through it and the
        // results are displayed. Without it, the view model runs the scan directly.
        if (ArgBool(a, "show") ?? true)
        {
            // The third argument is false here, while ShowHealthScanCmd passes whether tab equals
            // "rules".
            HealthScanWindow win = HealthScanWindow.ShowFor(Main, vm, false);
            UiAutomationHelpers.BringToFront(win);
            result = win.RunAndShow();
            UiAutomationHelpers.Pump();
        }
        else
        {
            result = vm.RunHealthScan();
        }
        // An absent value gives 10, and the limit is clamped to 0–200, so 500 becomes 200 and -3
        // becomes 0. This caps only the events listed per rule, while event_count still reports
        // the full count.
        int maxEvents = Math.Clamp(ArgInt(a, "max_events") ?? 10, 0, 200);
        return Ok($"Log Health Scan: {result.Summary}", null, new
        {
            result.Summary, result.Rows, log_seconds = result.LogSeconds,
            result.Critical, result.Warnings, result.Infos, skipped = result.Skipped,
            rules = result.Rules.Select(x => new
            {
                x.Name, x.Category, severity = x.Severity.ToString(), x.Status, x.Message,
                x.Condition, x.Measure, worst_is = x.WorstIs.ToString(), x.Worst, x.WorstRow,
                event_count = x.Events.Count, total_sec = x.TotalSec, missing_channels = x.MissingChannels,
                x.Advice, builtIn = x.BuiltIn,
                events = x.Events.Take(maxEvents).Select(e => new { t = e.StartTime, duration_sec = e.DurationSec, worst = e.Worst, worstRow = e.WorstRow })
            }),
            note = "Rows are prepared-log row indices; the user can click an event in the Health Scan window to jump the timeline there. Read the data around an event with read_log_series (t_min_sec/t_max_sec)."
        });
    }

    // ---------------------------------------------------------------------
    // HEALTH RULES

    private AutoResponse HealthRulesList()
    {
        MainViewModel vm = VmOrThrow();
        // Availability is refreshed first, so each rule's available flag reflects the channels of
        // the current log.
        vm.RefreshHealthAvailability();
        return Ok($"{vm.HealthRules.Count} health rule(s).", null,
            vm.HealthRules.Select(RuleInfo).ToList());
    }

    /// <summary>
    /// The same projection is shared by the list, add, edit and add-standard responses, with enum
    /// values turned into strings.
    /// </summary>
    private static object RuleInfo(HealthRuleDefinition r) => new
    {
        r.Name, r.Enabled, r.Category, severity = r.Severity.ToString(), r.Condition,
        min_duration_ms = r.MinDurationMs, r.Measure, worst_is = r.WorstIs.ToString(), r.Advice,
        available = r.IsAvailable
    };

    private AutoResponse HealthRuleAdd(JsonElement a)
    {
        MainViewModel vm = VmOrThrow();
        // A missing, null or whitespace-only name fails before the duplicate check runs.
        if (ArgStr(a, "name") is not { } name || string.IsNullOrWhiteSpace(name))
            return AutoResponse.Fail("name is required.");
        if (vm.HealthRules.Any(x => Eq(x.Name, name)))
            return AutoResponse.Fail($"A health rule named '{name}' already exists — use health_rule_edit.");
        if (ArgStr(a, "condition") is not { } cond || string.IsNullOrWhiteSpace(cond))
            return AutoResponse.Fail("condition is required (a boolean ƒx formula, e.g. [Lambda] > 0.92 && [TPS] > 70).");
        // The rule is added to HealthRules only after ApplyRuleArgs succeeds, so an invalid
        // severity or a negative duration leaves the list unchanged.
        var rule = new HealthRuleDefinition { Name = name, Condition = cond };
        if (ApplyRuleArgs(rule, a) is { } err) return AutoResponse.Fail(err);
        vm.HealthRules.Add(rule);
        // This refresh computes IsAvailable for the new rule before the warning text is chosen.
        vm.RefreshHealthAvailability();
        return Ok($"Added health rule '{name}'." + (rule.IsAvailable ? "" : " ⚠ It references channels this log doesn't have."), null, RuleInfo(rule));
    }

    private AutoResponse HealthRuleEdit(JsonElement a)
    {
        MainViewModel vm = VmOrThrow();
        string? name = ArgStr(a, "name");
        // A missing name passes null to Eq, and NotFound then receives an empty string together
        // with the list of existing names.
        HealthRuleDefinition? rule = vm.HealthRules.FirstOrDefault(x => Eq(x.Name, name));
        if (rule == null) return NotFound("health rule", name ?? "", vm.HealthRules.Select(x => x.Name));
        string? newName = ArgStr(a, "new_name");
        // The duplicate check is skipped when newName equals the current name under Eq, so a rule
        // can be re-saved under its own name.
        if (newName != null && !Eq(newName, name) && vm.HealthRules.Any(x => Eq(x.Name, newName)))
            return AutoResponse.Fail($"A health rule named '{newName}' already exists.");
        string? err = null;
        // All changes run inside the RecordHealthRuleEdit closure, and the error is carried out
        // through the captured err.
        vm.RecordHealthRuleEdit(rule, () =>
        {
            if (newName != null) rule.Name = newName;
            if (ArgStr(a, "condition") is { } cond) rule.Condition = cond;
            err = ApplyRuleArgs(rule, a);
        });
        // When ApplyRuleArgs fails, the new name, condition and any fields it applied before the
        // failing one stay on the rule.
        if (err != null) return AutoResponse.Fail(err);
        return Ok($"Edited health rule '{rule.Name}'.", null, RuleInfo(rule));
    }

    /// <summary>Apply the shared field args for health_rule_add/edit. Returns an error message or null.</summary>
    private static string? ApplyRuleArgs(HealthRuleDefinition r, JsonElement a)
    {
        // Fields are applied in order, and the method returns at the first invalid value. Fields
        // assigned earlier in the call are not undone.
        if (ArgBool(a, "enabled") is bool en) r.Enabled = en;
        if (ArgStr(a, "category") is { } cat) r.Category = cat;
        if (ArgStr(a, "severity") is { } sev)
        {
            if (!Enum.TryParse(sev, true, out HealthSeverity s)) return "severity must be Critical, Warning or Info.";
            r.Severity = s;
        }
        if (ArgDouble(a, "min_duration_ms") is double mdur)
        {
            // Zero is accepted, and only negative durations are rejected.
            if (mdur < 0) return "min_duration_ms can't be negative.";
            r.MinDurationMs = mdur;
        }
        if (ArgStr(a, "measure") is { } measure) r.Measure = measure;
        if (ArgStr(a, "worst_is") is { } worst)
        {
            if (!Enum.TryParse(worst, true, out HealthWorst w)) return "worst_is must be Max or Min.";
            r.WorstIs = w;
        }
        if (ArgStr(a, "advice") is { } advice) r.Advice = advice;
        return null;
    }

    private AutoResponse HealthRuleDelete(JsonElement a)
    {
        MainViewModel vm = VmOrThrow();
        string? name = ArgStr(a, "name");
        HealthRuleDefinition? rule = vm.HealthRules.FirstOrDefault(x => Eq(x.Name, name));
        if (rule == null) return NotFound("health rule", name ?? "", vm.HealthRules.Select(x => x.Name));
        // The delete goes ahead when confirm is true or ConfirmDestructive is off. Otherwise it
        // returns a request for confirmation and nothing is removed.
        if ((ArgBool(a, "confirm") == true || !AutomationSettings.ConfirmDestructive) == false)
            return NeedsConfirm("health rule", rule.Name);
        vm.HealthRules.Remove(rule);
        // If the deleted rule was selected, the selection moves to the first remaining rule, or to
        // null when the list is now empty.
        if (ReferenceEquals(vm.SelectedHealthRule, rule))
            vm.SelectedHealthRule = vm.HealthRules.FirstOrDefault();
        return Ok($"Deleted health rule '{rule.Name}' (undoable).", null, null);
    }

    private AutoResponse HealthAddStandard()
    {
        MainViewModel vm = VmOrThrow();
        // A return of 0 means nothing was added, and the response reports that the standard rules
        // are already present.
        int added = vm.AddStandardHealthRules();
        return Ok(
            added > 0
                ? $"Added {added} standard health rule(s). They use FTT signals with limits in each signal's unit; rules with available=false need a signal this log doesn't have (connect it in Log Setup, or leave it skipped)."
                : "The standard rules are already present.",
            null, vm.HealthRules.Select(RuleInfo).ToList());
    }

    private AutoResponse ShowHealthScanCmd(JsonElement a)
    {
        MainViewModel vm = VmOrThrow();
        // The window opens on the rules tab only when tab equals "rules" under Eq. Any other
        // value, or none, passes false.
        HealthScanWindow win = HealthScanWindow.ShowFor(Main, vm, Eq(ArgStr(a, "tab"), "rules"));
        UiAutomationHelpers.BringToFront(win);
        return Ok("Log Health Scan window is open.", null, null);
    }

    // ---------------------------------------------------------------------
    // ELECTRICAL SPEC

    internal static EfiCalc.ElectricalSpec SpecFromArgs(JsonElement a)
    {
        double? injOhms = ArgDouble(a, "inj_ohms");
        // Both "peak_hold" and "peakhold" select peak-and-hold drive. Any other value, or none,
        // uses resistance-based drive.
        bool peakHold = Eq(ArgStr(a, "inj_drive"), "peak_hold") || Eq(ArgStr(a, "inj_drive"), "peakhold");
        // dwell_ms, coil_amps and cylinders throw ArgumentException when absent, and the other
        // values fall back to the defaults shown. InjPulseMs and InjDutyPct stay null when not
        // given. With peak-and-hold, InjOhms is null even if inj_ohms was passed. Otherwise it
        // defaults to 12, so inj_ohms=8 gives 8 and no value gives 12.
        return new EfiCalc.ElectricalSpec
        {
            DwellMs = ArgDouble(a, "dwell_ms") ?? throw new ArgumentException("dwell_ms is required."),
            CoilAmps = ArgDouble(a, "coil_amps") ?? throw new ArgumentException("coil_amps is required."),
            CoilAmpsIsPeak = ArgBool(a, "coil_amps_is_peak") ?? false,
            Spark = EfiCalc.ParseSparkMode(ArgStr(a, "ignition")),
            Cylinders = ArgInt(a, "cylinders") ?? throw new ArgumentException("cylinders is required."),
            Volts = ArgDouble(a, "volts") ?? 13.5,
            Injectors = ArgInt(a, "injectors") ?? 0,
            Injection = EfiCalc.ParseMode(ArgStr(a, "injection")),
            InjPulseMs = ArgDouble(a, "inj_pulse_ms"),
            InjDutyPct = ArgDouble(a, "inj_duty_pct"),
            InjOhms = peakHold ? null : (injOhms ?? 12),
            InjPeakAmps = ArgDouble(a, "inj_peak_amps") ?? 4,
            InjPeakMs = ArgDouble(a, "inj_peak_ms") ?? 1,
            InjHoldAmps = ArgDouble(a, "inj_hold_amps") ?? 1,
            FanAmps = ArgDouble(a, "fan_amps") ?? 0,
            FanDutyPct = ArgDouble(a, "fan_duty_pct") ?? 100,
            OtherAmps = ArgDouble(a, "other_amps") ?? 0
        };
    }
}
