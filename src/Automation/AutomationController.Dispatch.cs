/*
 * Routes each automation request by command name to a handler, after three gates: an ended licence
 * blocks everything but ping, commands outside the read-only allow-list are refused when the main
 * view model will not allow editing, and two commands need a licensed feature. Most handlers read
 * their arguments from the request's JSON element, call the main view model found through the
 * application's main window, and wrap the result together with a UI state snapshot. The dialog
 * handlers share the open manager `_mgr` and the `_rollback` list. Committing clears the list and
 * closes the dialog. Cancelling replays the list and then closes the dialog. The pointer handler
 * sends real Windows input through user32, so surfaces that react to where they are pressed
 * receive ordinary clicks, drags and wheel turns. An exception thrown inside the dispatch switch
 * is returned as a failed response.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using FuelMapTuner;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;
using WpfMouse = System.Windows.Input.Mouse;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace FuelMapTuner.Automation;

/// <summary>
/// Executes the automation surface: marshals every command onto the WPF
/// dispatcher, drives real dialogs with a visible highlight, and returns
/// compact state.
///
/// Open dialogs are tracked so they can be Committed (clicked OK —
/// permanent) or Cancelled (closed, change rolled back).
/// </summary>
public sealed partial class AutomationController
{
    /// <summary>
    /// Missing arguments are turned into empty strings, so a null, empty or whitespace-only value
    /// hits the same required-argument failure before the view model is called.
    /// </summary>
    private AutoResponse SignalSetUnit(JsonElement a)
    {
        var signal = ArgStr(a, "signal") ?? "";
        var unit = ArgStr(a, "unit") ?? "";
        if (string.IsNullOrWhiteSpace(signal) || string.IsNullOrWhiteSpace(unit)) return AutoResponse.Fail("signal and unit are required.");
        // Unlike most handlers here, no state snapshot is passed to ToResponse.
        return ToResponse(VmOrThrow().SignalSetUnit(signal, unit));
    }

    private AutoResponse SignalMappingList()
    {
        var vm = VmOrThrow();
        // The list comes straight from the view model and goes out as the reply's result payload,
        // next to the current state.
        return Ok("Signal mappings.", GetState(), vm.SignalMappingList());
    }

    private AutoResponse PromptUserSave(JsonElement a)
    {
        var vm = VmOrThrow();
        // Both the snake_case and the camelCase argument names are accepted. When both are present
        // the snake_case one wins, and the value may stay null.
        var suggested = ArgStr(a, "suggested_name") ?? ArgStr(a, "suggestedName");
        vm.PromptUserSaveAs(suggested);
        // The handler only opens the dialog. Choosing the file and writing it is left to the user,
        // and the suggestion, possibly null, is echoed back.
        return Ok("Opened the Save-As dialog for the user to complete — the AI does not write the file.", GetState(), new { suggestedName = suggested });
    }

    private AutoResponse GetConfigPath()
    {
        var vm = VmOrThrow();
        return Ok("Current config path.", GetState(), new { configPath = vm.CurrentConfigPath });
    }

    /// <summary>
    /// Shared wrapper for the delay_align_* commands. The lambda built in ExecuteAsync reads its
    /// own arguments from a and calls the view model, and the MapOpResult it returns becomes a
    /// response with state.
    /// </summary>
    private AutoResponse DelayAlign(System.Func<JsonElement, MainViewModel.MapOpResult> op, JsonElement a)
    {
        // The lookup runs before op only for its effect; its value is not used.
        VmOrThrow();
        return ToResponse(op(a), GetState());
    }

    private AutoResponse GetWorkspaceNotes()
    {
        var vm = VmOrThrow();
        return Ok("Workspace notes.", GetState(), vm.WorkspaceNotesState());
    }

    private AutoResponse SetWorkspaceNotes(JsonElement a)
    {
        var vm = VmOrThrow();
        var text = ArgStr(a, "text");
        // Only a null from ArgStr fails here. Unlike the signal handlers, there is no whitespace
        // check on text.
        if (text == null) return AutoResponse.Fail("text is required.");
        // Only an explicit true counts as confirmation. A missing or false confirm returns the
        // needs-confirm reply and leaves the notes unchanged.
        var confirm = ArgBool(a, "confirm") == true;
        // Confirmation is required here whatever AutomationSettings.ConfirmDestructive says,
        // unlike signal mapping removal.
        if (!confirm) return NeedsConfirm("workspace notes edit", "the workspace notes");
        return ToResponse(vm.SetWorkspaceNotes(text), GetState());
    }

    private AutoResponse SetAiSteps(JsonElement a)
    {
        var vm = VmOrThrow();
        var text = ArgStr(a, "text");
        if (text == null) return AutoResponse.Fail("text is required.");
        var confirm = ArgBool(a, "confirm") == true;
        // As with workspace notes, the confirm flag is always required, independent of the
        // ConfirmDestructive setting.
        if (!confirm) return NeedsConfirm("AI steps edit", "the AI steps");
        return ToResponse(vm.SetAiSteps(text), GetState());
    }

    private AutoResponse DraftAiSteps()
    {
        var vm = VmOrThrow();
        // The state is passed as null, and both the draft and the current Workspace.AiSteps are
        // returned so they can be compared before set_ai_steps applies anything.
        return Ok("Draft AI Steps built from this config (not applied — show it to the user; set_ai_steps with confirm:true applies it).", null, new { draft = vm.DraftAiSteps(), current = vm.Workspace.AiSteps });
    }

    private async Task<AutoResponse> SetReverseYAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        var reverse = ArgBool(a, "reverse");
        // reverse is nullable. A missing value fails, while an explicit false is accepted and
        // passed on.
        if (reverse == null) return AutoResponse.Fail("reverse (true/false) is required.");
        // The map view is shown, and awaited, before the axis setting changes.
        await ShowMapView();
        return ToResponse(vm.SetReverseYAxis(reverse.Value), GetState());
    }

    // Workspace signal mappings — channel ids map to the log's CSV columns.
    private Task<AutoResponse> SignalMappingAddAsync(JsonElement a)
    {
        // The method returns a Task to fit the awaited arm in the dispatch switch, but all of its
        // work is synchronous and is wrapped with Task.FromResult.
        var vm = VmOrThrow();
        var channel = ArgStr(a, "channel_id") ?? "";
        var csv = ArgStr(a, "csv_column") ?? "";
        if (string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(csv)) return Task.FromResult(AutoResponse.Fail("channel_id and csv_column are required."));
        // units is optional and reaches AddSignalMapping as null when it is absent.
        return Task.FromResult(ToResponse(vm.AddSignalMapping(channel, csv, ArgStr(a, "units")), GetState()));
    }
    private Task<AutoResponse> SignalMappingRemoveAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        var channel = ArgStr(a, "channel_id") ?? "";
        if (string.IsNullOrWhiteSpace(channel)) return Task.FromResult(AutoResponse.Fail("channel_id is required."));
        // Removal asks for confirmation only while ConfirmDestructive is on. With the setting off,
        // the mapping is removed at once even without confirm.
        if (AutomationSettings.ConfirmDestructive && ArgBool(a, "confirm") != true) return Task.FromResult(NeedsConfirm("signal mapping", channel));
        return Task.FromResult(ToResponse(vm.RemoveSignalMapping(channel), GetState()));
    }
    private Task<AutoResponse> SignalMappingEditAsync(JsonElement a)
    {
        var vm = VmOrThrow();
        var channel = ArgStr(a, "channel_id") ?? "";
        if (string.IsNullOrWhiteSpace(channel)) return Task.FromResult(AutoResponse.Fail("channel_id is required."));
        // Only channel_id is required. new_channel_id, csv_column and units are each passed
        // through, and each is null when absent.
        return Task.FromResult(ToResponse(vm.EditSignalMapping(channel, ArgStr(a, "new_channel_id"), ArgStr(a, "csv_column"), ArgStr(a, "units")), GetState()));
    }

    // ---------- view-model plumbing ----------

    private static MainViewModel? Vm => (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel);

    /// <summary>The feature a gated command needs, or null when the command is free.</summary>
    private static string? ProFeature(string command) => command switch
    {
        "tune_quality_report" => "tune_report",
        "macro_run" => "macros",
        _ => null,
    };
    /// <summary>
    /// Must name the same commands as ProFeature so the upgrade message names the feature. For
    /// example, macro_run produces "Macros is a Pro feature. Upgrade to Pro to use it."
    /// </summary>
    private static string ProFeatureName(string command) => command switch
    {
        "tune_quality_report" => "The Tune Quality Report",
        "macro_run" => "Macros",
        _ => "This feature",
    };
    /// <summary>
    /// Commands that leave the workspace as it is (reads, reports, views, pacing, loading and
    /// saving files), so they stay available while editing is not allowed.
    /// </summary>
    private static readonly HashSet<string> AllowedWhileReadOnly = new(StringComparer.Ordinal)
    {
        "ping", "ui_get_state", "set_pacing", "set_ui_mode", "ui_open", "ui_select_tab", "ui_cancel",
        "ui_history", "map_read", "ui_select_cells", "list_signal_mappings", "signals_match_report",
        "signals_list", "log_setup_read", "grid_list", "prompt_user_save", "get_config_path",
        "get_workspace_notes", "draft_ai_steps", "macro_list", "delay_align_get", "load_csv",
        "get_log_info", "provide_log_to_ai", "read_log_series", "get_log_path", "analyze_data_map_loaded",
        "ui_show_view", "set_timeline", "graph_channels", "load_config", "close_csv", "check_setup",
        "export_ai_snapshot", "set_theme", "ui_show_efi_calculator", "log_electrical_usage",
        "health_scan", "health_rules_list", "ui_show_health_scan", "ui_list_targets", "ui_close_window",
    };

    /// <summary>Runs on the UI thread. Marshal every command here.</summary>
    public async Task<AutoResponse> ExecuteAsync(AutoRequest req)
    {
        // A licence that has ended stops everything but ping.
        if (req.Command != "ping" && Vm != null && !LicensingHost.IsOperable())
            return new AutoResponse { Ok = false, Error = "This licence has ended — renew in the app to continue.", State = SafeState() };
        // Read-only / diagnostic commands stay available while editing is not allowed.
        if (!AllowedWhileReadOnly.Contains(req.Command) && Vm is { } vmm && !vmm.RequireEditingAllowed())
            return new AutoResponse { Ok = false, Error = vmm.StatusText, State = SafeState() };
        // Third gate, reached only after the licence and read-only checks. For example,
        // tune_quality_report maps to tune_report and is refused when HasFeatureNow("tune_report")
        // is false. These gates run before the try block, so they are not covered by its catch.
        if (ProFeature(req.Command) is { } proFeat && !LicensingHost.HasFeatureNow(proFeat))
            return new AutoResponse { Ok = false, Error = ProFeatureName(req.Command) + " is a Pro feature. Upgrade to Pro to use it.", State = SafeState() };
        // The try covers the whole switch, including every awaited handler. An exception from a
        // handler or from a view-model call therefore comes back as a failed response instead of
        // escaping.
        try
        {
            // Command names are matched exactly, with ordinal case-sensitive string comparison.
            // Any other name falls to the last arm and fails with the name quoted.
            return req.Command switch
            {
                "ping" => Ok("Tortarix Tuner automation surface is live."),
                "ui_get_state" => Ok("Current UI state.", GetState()),
                "set_pacing" => SetPacing(req.Args),
                "ui_open" => await OpenDialogAsync(req.Args),
                "ui_select_tab" => await SelectTabAsync(req.Args),
                "ui_cancel" => Cancel(),
                "guided_create_time_channel" => await GuidedCreateTimeChannelAsync(req.Args),
                "guided_create_row_filter" => await GuidedCreateRowFilterAsync(req.Args),
                "guided_edit_time_channel" => await GuidedEditTimeChannelAsync(req.Args),
                "guided_edit_row_filter" => await GuidedEditRowFilterAsync(req.Args),
                "guided_create_math_channel" => await GuidedCreateMathChannelAsync(req.Args),
                "guided_edit_math_channel" => await GuidedEditMathChannelAsync(req.Args),
                "guided_add_scatter" => await GuidedScatterAsync(req.Args, edit: false),
                "guided_edit_scatter" => await GuidedScatterAsync(req.Args, edit: true),
                "guided_add_scatter3d" => await GuidedScatter3DAsync(req.Args, edit: false),
                "guided_edit_scatter3d" => await GuidedScatter3DAsync(req.Args, edit: true),
                "ui_undo" => UiUndoRedo(req.Args, redo: false),
                "ui_redo" => UiUndoRedo(req.Args, redo: true),
                "ui_history" => UiHistory(),
                "set_ui_mode" => SetUiMode(req.Args),
                "ui_commit" => await UiCommitAsync(),
                "guided_delete" => await GuidedDeleteAsync(req.Args),
                "guided_clear" => await GuidedClearAsync(req.Args),
                "guided_batch" => await GuidedBatchAsync(req.Args),
                "map_read" => MapRead(req.Args),
                "ui_select_cells" => await SelectCellsAsync(req.Args),
                "ui_mouse" => await MouseAsync(req.Args),
                "map_set_cells" => await MapSetCellsAsync(req.Args),
                "map_tool" => await MapToolAsync(req.Args),
                "map_add" => await MapAddAsync(req.Args),
                "map_delete" => await MapDeleteAsync(req.Args),
                "map_edit" => await MapEditAsync(req.Args),
                "map_action_run" => await MapActionRunAsync(req.Args),
                "map_action_add" => MapActionAdd(req.Args),
                "map_action_delete" => MapActionDelete(req.Args),
                "set_axis" => await SetAxisAsync(req.Args),
                "set_axes" => await SetAxesAsync(req.Args),
                "set_reverse_y" => await SetReverseYAsync(req.Args),
                "signal_mapping_add" => await SignalMappingAddAsync(req.Args),
                "signal_mapping_remove" => await SignalMappingRemoveAsync(req.Args),
                "signal_mapping_edit" => await SignalMappingEditAsync(req.Args),
                "set_signal_mapping" => SignalMappingSet(req.Args),
                "list_signal_mappings" => SignalMappingList(),
                "signals_match_report" => ToResponse(VmOrThrow().SignalMatchReport()),
                "signals_list" => ToResponse(VmOrThrow().SignalsList(ArgStr(req.Args, "search"))),
                "signal_match_set" => SignalMatchSet(req.Args),
                "signal_set_unit" => SignalSetUnit(req.Args),
                "signals_convert_workspace" => ToResponse(VmOrThrow().SignalsConvertWorkspace(ArgBool(req.Args, "apply") == true)),
                "log_setup_read" => ToResponse(VmOrThrow().LogSetupRead()),
                "log_setup_suggest" => LogSetupSuggest(req.Args),
                "grid_list" => ToResponse(VmOrThrow().GridList()),
                "new_config" => ToResponse(VmOrThrow().NewConfigFromTemplateAi(ArgStr(req.Args, "system"), ArgStr(req.Args, "correction"), ArgBool(req.Args, "secondary_injectors"), ArgBool(req.Args, "target_from_log"), ArgStr(req.Args, "name"), ArgBool(req.Args, "discard_unsaved") == true), GetState()),
                "grid_add" => ToResponse(VmOrThrow().GridAdd(ArgStr(req.Args, "description"), ArgStr(req.Args, "copy_from"), ArgStr(req.Args, "row_filter")), GetState()),
                "grid_edit" => string.IsNullOrWhiteSpace(ArgStr(req.Args, "grid")) ? AutoResponse.Fail("grid is required (e.g. Grid1).") : ToResponse(VmOrThrow().GridEdit(ArgStr(req.Args, "grid")!, ArgStr(req.Args, "description"), ArgStr(req.Args, "row_filter")), GetState()),
                "grid_delete" => string.IsNullOrWhiteSpace(ArgStr(req.Args, "grid")) ? AutoResponse.Fail("grid is required (e.g. Grid1).") : ToResponse(VmOrThrow().GridDelete(ArgStr(req.Args, "grid")!), GetState()),
                "prompt_user_save" => PromptUserSave(req.Args),
                "get_config_path" => GetConfigPath(),
                "get_workspace_notes" => GetWorkspaceNotes(),
                "set_workspace_notes" => SetWorkspaceNotes(req.Args),
                "set_ai_steps" => SetAiSteps(req.Args),
                "draft_ai_steps" => DraftAiSteps(),
                "macro_list" => MacroListCmd(),
                "macro_run" => await MacroRunCmdAsync(req.Args),
                "delay_align_show" => DelayAlign(a => VmOrThrow().DelayAlignShow(ArgBool(a, "show") ?? true, ArgStr(a, "channel")), req.Args),
                "delay_align_set" => DelayAlign(a => VmOrThrow().DelayAlignSet(ArgDouble(a, "ms") ?? 0, ArgStr(a, "channel")), req.Args),
                "delay_align_set_compare_map" => DelayAlign(a => VmOrThrow().DelayAlignSetCompareMap(ArgStr(a, "map") ?? "", ArgStr(a, "channel")), req.Args),
                "delay_align_autofit" => DelayAlign(a => VmOrThrow().DelayAlignAutofit(ArgStr(a, "map"), ArgStr(a, "channel")), req.Args),
                "delay_align_accept" => DelayAlign(a => VmOrThrow().DelayAlignAccept(ArgStr(a, "channel")), req.Args),
                "delay_align_get" => Ok("Delay tuner state.", GetState(), VmOrThrow().DelayAlignState()),
                "load_csv" => LoadCsvCmd(req.Args),
                "get_log_info" => GetLogInfo(),
                "provide_log_to_ai" => ProvideLogToAi(req.Args),
                "read_log_series" => ReadLogSeriesCmd(req.Args),
                "get_log_path" => GetLogPath(),
                "analyze_data_map_loaded" => AnalyzeDataMapLoaded(req.Args),
                "ui_show_view" => await ShowViewAsync(req.Args),
                "set_cell_filters" => await SetCellFiltersAsync(req.Args),
                "set_timeline" => await SetTimelineAsync(req.Args),
                "graph_channels" => await GraphChannelsAsync(req.Args),
                "load_config" => LoadConfigCmd(req.Args),
                "close_csv" => CloseCsvCmd(),
                "check_setup" => CheckSetup(req.Args),
                "tune_quality_report" => TuneQualityReport(req.Args),
                "export_ai_snapshot" => ExportSnapshotCmd(req.Args),
                "power_torque" => PowerTorqueCmd(req.Args),
                "set_theme" => SetTheme(req.Args),
                "ui_show_efi_calculator" => await ShowEfiCalculatorAsync(req.Args),
                "log_electrical_usage" => LogElectricalCmd(req.Args),
                "health_scan" => HealthScanCmd(req.Args),
                "health_rules_list" => HealthRulesList(),
                "health_rule_add" => HealthRuleAdd(req.Args),
                "health_rule_edit" => HealthRuleEdit(req.Args),
                "health_rule_delete" => HealthRuleDelete(req.Args),
                "health_add_standard" => HealthAddStandard(),
                "ui_show_health_scan" => ShowHealthScanCmd(req.Args),
                "ui_list_targets" => ListTargets(req.Args),
                "ui_set_field" => await SetFieldGenericAsync(req.Args),
                "ui_click" => await ClickGenericAsync(req.Args),
                "ui_click_menu" => await ClickMenuAsync(req.Args),
                "ui_close_window" => CloseWindow(req.Args),
                _ => AutoResponse.Fail($"Unknown command '{req.Command}'."),
            };
        }
        catch (Exception ex)
        {
            // The error reply also carries a snapshot from SafeState, as the gate replies above
            // do.
            return new AutoResponse { Ok = false, Error = ex.Message, State = SafeState() };
        }
    }

    // ---------- handlers ----------

    private AutoResponse SetPacing(JsonElement a)
    {
        // Each argument may be absent and is passed on as null. The message below reads the
        // settings back, so it reports the values now in force and not just the ones sent.
        AutomationSettings.SetPacing(
            ArgInt(a, "dwell_ms"),
            ArgInt(a, "step_pause_ms"),
            ArgBool(a, "highlight"),
            ArgBool(a, "pointer"));
        return Ok($"Pacing set: dwell {AutomationSettings.DwellMs} ms, step pause {AutomationSettings.StepPauseMs} ms, " +
                  $"highlight {(AutomationSettings.HighlightEnabled ? "on" : "off")}, pointer {(AutomationSettings.Pointer ? "on" : "off")}.", GetState());
    }

    private async Task<AutoResponse> OpenDialogAsync(JsonElement a)
    {
        // The target defaults to FiltersAndMathChannels. A target that IsFilterDialog rejects
        // fails before any dialog is opened.
        var target = ArgStr(a, "target") ?? "FiltersAndMathChannels";
        var tab = ArgStr(a, "tab");
        if (!IsFilterDialog(target))
            return AutoResponse.Fail($"Unknown dialog target '{target}'. Phase 1 supports 'FiltersAndMathChannels'.");
        // tab may be null here and is passed on as is. The reply mentions a tab only when one was
        // given.
        EnsureManager(tab);
        await HighlightTab(tab);
        return Ok("Opened Filters & Math Channels" + (tab != null ? " on the " + tab + " tab" : "") + ".", GetState());
    }

    private async Task<AutoResponse> SelectTabAsync(JsonElement a)
    {
        var tab = ArgStr(a, "tab");
        if (string.IsNullOrWhiteSpace(tab)) return AutoResponse.Fail("tab is required.");
        // With no dialog open, the dialog is opened on the requested tab. Otherwise the open
        // dialog just switches tab, so the command works in either state.
        if (_mgr == null) EnsureManager(tab);
        else SelectTab(tab);
        await HighlightTab(tab);
        return Ok("Selected the " + tab + " tab.", GetState());
    }

    private AutoResponse UiUndoRedo(JsonElement a, bool redo)
    {
        // This reads Vm directly. When no main view model exists the exception is thrown here, and
        // the catch in ExecuteAsync turns it into a failure reading "The app isn't ready."
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready.");
        // steps defaults to 1. The text returned by Undo or Redo becomes the reply message.
        var n = ArgInt(a, "steps") ?? 1;
        return Ok(redo ? vm.UndoHistory.Redo(n) : vm.UndoHistory.Undo(n), GetState());
    }

    private AutoResponse UiHistory()
    {
        var vm = Vm ?? throw new InvalidOperationException("The app isn't ready.");
        // The labels of both stacks are returned along with the CanUndo and CanRedo flags.
        return Ok("Undo/redo history.", GetState(),
            result: new { canUndo = vm.UndoHistory.CanUndo, canRedo = vm.UndoHistory.CanRedo,
                undo = vm.UndoHistory.UndoLabels, redo = vm.UndoHistory.RedoLabels });
    }

    private AutoResponse SetUiMode(JsonElement a)
    {
        // Both flags are optional and only the ones present change. For example,
        // {auto_commit:true} alone leaves ConfirmDestructive as it was, and the reply reports both
        // current values.
        var autoCommit = ArgBool(a, "auto_commit");
        var confirm = ArgBool(a, "confirm_destructive");
        if (autoCommit.HasValue) AutomationSettings.AutoCommit = autoCommit.Value;
        if (confirm.HasValue) AutomationSettings.ConfirmDestructive = confirm.Value;
        return Ok($"UI mode: auto-commit {(AutomationSettings.AutoCommit ? "ON" : "off")}, " +
                  $"confirm-destructive {(AutomationSettings.ConfirmDestructive ? "ON" : "off")}.", GetState());
    }

    private async Task<AutoResponse> UiCommitAsync()
    {
        // With no dialog open, nothing is clicked and the call still succeeds.
        if (_mgr == null)
            return Ok("No settings dialog is open to commit (scatter/map edits apply live).", GetState());
        // The OK button is highlighted and clicked first. Clearing _rollback afterwards is what
        // makes the edits permanent, because Cancel then has nothing to replay.
        await Highlight("Dialog.OK", click: true);
        _rollback.Clear();
        _mgr.Close();
        // Resetting _mgr means a later ui_cancel or ui_commit sees no dialog, and a later ui_open
        // builds a new manager.
        _mgr = null;
        return Ok("Committed — clicked OK.", GetState());
    }

    /// <summary>
    /// Ends a guided edit. OK is highlighted every time but clicked only while AutoCommit is on. A
    /// step line is appended to steps, and a short status is returned for the caller's reply.
    /// </summary>
    private async Task<string> CommitOrPauseAsync(List<string> steps)
    {
        await Highlight("Dialog.OK", click: AutomationSettings.AutoCommit);
        // With auto-commit on but no dialog open, this check fails, and the method reports a pause
        // rather than a commit.
        if (AutomationSettings.AutoCommit && _mgr != null)
        {
            _rollback.Clear();
            _mgr.Close();
            _mgr = null;
            steps.Add("Auto-committed — clicked OK.");
            return "committed";
        }
        // In the paused case _rollback and _mgr are kept, so a later ui_commit or ui_cancel can
        // finish or undo the edit.
        steps.Add("PAUSED at OK — review, then click OK (or call ui_commit).");
        return "paused at OK";
    }

    /// <summary>
    /// Works a control with the real pointer, for what ui_click can't reach: surfaces that react to
    /// where they are pressed (the timeline, the 3-D views, plots), a right-click, a double-click,
    /// a drag or the wheel. id is a ui_list_targets id or the control's name; x/y say where on it,
    /// 0-1 from its left/top (default the centre); action is click | right_click | double_click |
    /// move | drag (to to_x/to_y) | wheel (delta, +120 = one notch away from you); ctrl/shift hold
    /// that key down meanwhile (e.g. Ctrl+wheel zooms the map).
    /// </summary>
    private async Task<AutoResponse> MouseAsync(JsonElement a)
    {
        // id is checked first, so a missing id fails before any window is searched.
        string? id = ArgStr(a, "id");
        if (string.IsNullOrWhiteSpace(id)) return AutoResponse.Fail("id is required (see ui_list_targets, or the control's name).");
        // FindTarget looks the id up among the automation target ids, narrowed to the named window
        // when window is given.
        var (el, win) = FindTarget(id, ArgStr(a, "window"));
        // Drawing surfaces such as the timeline canvas have no target id, so they are found by name.
        if (el is null)
            foreach (var w in WindowsFor(ArgStr(a, "window")))
                if (w.FindName(id) is FrameworkElement named && named.IsVisible) { (el, win) = (named, w); break; }
        // The reply fails only when neither the target lookup nor the search by name found a
        // visible element.
        if (el is null) return AutoResponse.Fail($"No visible control '{id}'. Call ui_list_targets to see what's on screen.");
        // Disabled controls are refused before any key or button is pressed.
        if (!el.IsEnabled) return AutoResponse.Fail($"'{id}' is disabled right now.");

        // The action is normalised for case, spaces and hyphens. For example, "Right-Click"
        // becomes right_click.
        var action = (ArgStr(a, "action") ?? "click").Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        double x = ArgDouble(a, "x") ?? 0.5, y = ArgDouble(a, "y") ?? 0.5;
        // The drag end defaults to the start point, so a drag without to_x and to_y presses and
        // releases in place.
        double toX = ArgDouble(a, "to_x") ?? x, toY = ArgDouble(a, "to_y") ?? y;
        // All four fractions must lie in 0–1 inclusive. x = 1 is the right edge, and 1.2 is
        // refused before the pointer moves.
        if (new[] { x, y, toX, toY }.Any(v => v < 0 || v > 1))
            return AutoResponse.Fail("x, y, to_x and to_y are fractions of the control, 0 (left/top) to 1 (right/bottom).");
        // The action is checked before any input is sent, so an unknown action leaves no keys
        // held.
        if (action is not ("click" or "right_click" or "double_click" or "move" or "drag" or "wheel"))
            return AutoResponse.Fail($"Unknown action '{action}'. Use click | right_click | double_click | move | drag | wheel.");

        // The window is brought forward first, so that the system-level input below lands on it.
        UiAutomationHelpers.BringToFront(win);
        // The highlight is passed engage: false only for a plain move.
        await UiAutomationHelpers.HighlightAsync(el, engage: action != "move");
        var keys = new List<byte>();
        // Modifiers are collected in a fixed order, Ctrl before Shift, and pressed before the
        // pointer moves.
        if (ArgBool(a, "ctrl") == true) keys.Add(VkControl);
        if (ArgBool(a, "shift") == true) keys.Add(VkShift);

        // Real input, so the control sees it exactly as a person's: where the pointer is, which
        // button is down, a double-click's count and the keys held.
        foreach (var k in keys) keybd_event(k, 0, 0, UIntPtr.Zero);
        // The finally block releases every modifier pressed above, even if a pointer step throws.
        try
        {
            // Every action starts by putting the pointer on the point given by x and y.
            await PointerTo(el, x, y);
            switch (action)
            {
                case "click":
                    await Buttons(MouseLeftDown, MouseLeftUp, 1);
                    break;
                case "right_click":
                    await Buttons(MouseRightDown, MouseRightUp, 1);
                    break;
                case "double_click":
                    // Two down/up pairs 40 ms apart, close enough together to arrive as one
                    // double-click.
                    await Buttons(MouseLeftDown, MouseLeftUp, 2);
                    break;
                case "wheel":
                    // delta defaults to 120, one notch away from the user. A negative value turns
                    // the other way, so -240 is two notches towards the user.
                    mouse_event(MouseWheel, 0, 0, ArgInt(a, "delta") ?? 120, UIntPtr.Zero);
                    break;
                case "drag":
                    // The left button goes down at the start point before the pointer travels.
                    mouse_event(MouseLeftDown, 0, 0, 0, UIntPtr.Zero);
                    // Moved in steps, so a drag handler sees the pointer travel rather than jump.
                    for (int i = 1; i <= 10; i++)
                        await PointerTo(el, x + (toX - x) * i / 10, y + (toY - y) * i / 10);
                    // The button is released only after the last step, so the release happens at
                    // the end point.
                    mouse_event(MouseLeftUp, 0, 0, 0, UIntPtr.Zero);
                    break;
            }
        }
        finally
        {
            // Each modifier gets its key-up event, in the same order the keys were pressed.
            foreach (var k in keys) keybd_event(k, 0, KeyUp, UIntPtr.Zero);
        }
        // The delay lets the input queue reach the control before the state is read back.
        await Task.Delay(150);
        // Pumping lets queued input and its layout changes be processed before the position and
        // state are read.
        UiAutomationHelpers.Pump();
        // The position is read relative to el in WPF units and rounded. The pointer at the centre
        // of a 200×100 control reads as 100, 50.
        var at = WpfMouse.GetPosition(el);
        return Ok($"Mouse {action.Replace('_', ' ')} on '{id}'{(win != null ? $" in '{win.Title}'" : "")}. If it opened a window, call ui_list_targets.",
            GetState(), new { id, action, at = new { x = Math.Round(at.X), y = Math.Round(at.Y) } });
    }

    /// <summary>Puts the pointer on the point of el that lies fx/fy across it, and lets the move arrive.</summary>
    private static async Task PointerTo(FrameworkElement el, double fx, double fy)
    {
        // The fractions become element coordinates before conversion to screen pixels. For
        // example, fx = 0.5 on a 300-wide element gives 150 from its left edge.
        var screen = el.PointToScreen(new Point(el.ActualWidth * fx, el.ActualHeight * fy));
        // SetCursorPos takes whole screen pixels, so the converted point is rounded.
        SetCursorPos((int)Math.Round(screen.X), (int)Math.Round(screen.Y));
        // The short wait and the pump let the control handle the move before any button is
        // pressed.
        await Task.Delay(30);
        UiAutomationHelpers.Pump();
    }

    /// <summary>Presses and releases a button count times, quickly enough to count as one double-click.</summary>
    private static async Task Buttons(uint down, uint up, int count)
    {
        // Each round sends a full down/up pair and then waits 40 ms. A count of 1 is a click, and
        // a count of 2 a double-click.
        for (int i = 0; i < count; i++)
        {
            mouse_event(down, 0, 0, 0, UIntPtr.Zero);
            mouse_event(up, 0, 0, 0, UIntPtr.Zero);
            await Task.Delay(40);
        }
        // A single pump after all the rounds lets the control react before the caller continues.
        UiAutomationHelpers.Pump();
    }

    /// <summary>
    /// Flag values for mouse_event, used as the constant names give them.
    /// </summary>
    private const uint MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseRightDown = 0x0008, MouseRightUp = 0x0010, MouseWheel = 0x0800;
    /// <summary>
    /// Flag passed to keybd_event to release a key held by MouseAsync.
    /// </summary>
    private const uint KeyUp = 0x0002;
    /// <summary>
    /// Virtual-key codes for the two modifiers MouseAsync can hold.
    /// </summary>
    private const byte VkShift = 0x10, VkControl = 0x11;

    /// <summary>
    /// Moves the system cursor to a point in screen pixels.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Sends button and wheel events through the system input queue. data carries the wheel delta
    /// and is 0 for button events.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

    /// <summary>
    /// Sends key down and key up events for the modifiers held during a pointer action.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);

    /// <summary>
    /// Discards a dialog edit. With no dialog open it still succeeds, and it touches no settings.
    /// </summary>
    private AutoResponse Cancel()
    {
        if (_mgr == null)
        {
            return Ok("No automation dialog was open.");
        }

        // The count is taken before the replay and is used only in the reply text.
        var count = _rollback.Count;
        // Rollback actions run before the dialog is closed, so each one still sees the dialog's
        // state it was recorded against. They run newest first, so a field set twice ends at the
        // value it had before the first change.
        for (var i = _rollback.Count - 1; i >= 0; i--) _rollback[i]();
        // The list is cleared after the replay, so a later commit or cancel cannot run these
        // actions again.
        _rollback.Clear();
        _mgr.Close();
        _mgr = null;
        // The reply says how many pending changes were undone, or that the dialog simply closed
        // when there were none.
        return Ok(count > 0
            ? $"Discarded {count} pending change(s) and closed the dialog — nothing was committed."
            : "Closed the settings dialog without committing.");
    }
}
