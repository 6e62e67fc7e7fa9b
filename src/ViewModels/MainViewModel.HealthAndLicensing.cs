using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using FuelMapTuner.Licensing;
using FuelMapTuner.Models;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>Pushes the rule being edited into its undo chain, if it changed.</summary>
    public void EndHealthEditSession()
    {
        foreach (var (rule, before) in _healthEditSnap)
        {
            // A rule deleted during the session has nothing left to restore into, so it is skipped
            // rather than pushed.
            if (!HealthRules.Contains(rule))
            {
                continue;
            }

            var now = StateSnapshot.Capture(rule);
            // A change to IsAvailable alone is not a user edit, since RefreshHealthAvailability
            // rewrites it whenever the log changes, so it never earns an undo entry.
            if (StateSnapshot.ChangedNames(before, now).Any(n => n != nameof(HealthRuleDefinition.IsAvailable)))
            {
                UndoHistory.Push($"edit health rule '{rule.Name}'",
                    () => StateSnapshot.Restore(rule, before),
                    () => StateSnapshot.Restore(rule, now));
                MarkDirty();
            }
        }

        // Cleared after every pass, so each session starts with no snapshots.
        _healthEditSnap.Clear();
    }
    public HealthRuleDefinition AddNewHealthRule()
    {
        var rule = new HealthRuleDefinition { Name = UniqueRuleName("New Rule") };
        HealthRules.Add(rule);
        SelectedHealthRule = rule;
        return rule;
    }

    private List<HealthRuleDefinition> StandardHealthRules()
        => HealthScan.StandardRules(id => FindSignal(id)?.Unit ?? "");

    private void AddStandardHealthRulesIfNone()
    {
        // Only seeds an empty rule list; any existing rule, even a single custom one, blocks the
        // whole standard set.
        if (HealthRules.Count > 0)
        {
            return;
        }

        foreach (var rule in StandardHealthRules())
        {
            HealthRules.Add(rule);
        }
    }

    public int AddStandardHealthRules()
    {
        var added = 0;
        // Grouped so a single undo removes every standard rule added here.
        using (UndoHistory.BeginGroup("add standard health rules"))
        {
            foreach (var rule in StandardHealthRules())
            {
                // Names are compared without case, so a user rule that shares a standard name
                // keeps that standard rule out.
                if (HealthRules.Any(x => string.Equals(x.Name, rule.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                HealthRules.Add(rule);
                added++;
            }
        }

        // With nothing added, availability, the dirty flag and the return value of 0 are all left
        // as they were.
        if (added > 0)
        {
            RefreshHealthAvailability();
            MarkDirty();
        }

        return added;
    }

    private string UniqueRuleName(string baseName)
    {
        var name = baseName;
        var n = 2;
        // Counting starts at 2, so the names run "New Rule", "New Rule 2", "New Rule 3", using the
        // first free name without regard to case.
        while (HealthRules.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{baseName} {n++}";
        }

        return name;
    }

    /// <summary>Arms snapshot-based undo around a rule editor mutation; the rule drawer's
    /// field changes are recurring micro-edits, so this stays cheap to call liberally.</summary>
    public void RecordHealthRuleEdit(HealthRuleDefinition rule, Action edit)
    {
        var before = StateSnapshot.Capture(rule);
        edit();
        var after = StateSnapshot.Capture(rule);
        // An edit that changed nothing leaves no undo entry and does not mark the workspace dirty.
        if (StateSnapshot.ChangedNames(before, after).Count == 0)
        {
            return;
        }

        // Only rules already armed for a session get their baseline moved forward, so the
        // session's final compare starts from this edit and does not push the same change twice.
        if (_healthEditSnap.ContainsKey(rule))
        {
            _healthEditSnap[rule] = after;
        }

        UndoHistory.Push($"edit health rule '{rule.Name}'",
            () => StateSnapshot.Restore(rule, before),
            () => StateSnapshot.Restore(rule, after));
        // Availability is recomputed because the edit may have changed which channels the
        // condition or measure refers to.
        RefreshHealthAvailability();
        MarkDirty();
    }

    public HealthScan.Result RunHealthScan()
    {
        // With no log the scan runs against an empty prepared log instead of failing.
        var result = HealthScan.Run(_csvLog == null ? PreparedLog.Empty : EnsurePreparedLog(),
            HealthRules, _formulas);
        LastHealthScan = result;
        StatusText = "Log Health Scan: " + result.Summary;
        return result;
    }

    /// <summary>A health rule is available if every channel it reads exists in the log, so the
    /// rules for channels this log never carries switch themselves off.</summary>
    public void RefreshHealthAvailability()
    {
        // With no log loaded every rule counts as available, so nothing is greyed out before a log
        // arrives.
        if (_csvLog == null)
        {
            foreach (var rule in HealthRules)
            {
                rule.IsAvailable = true;
            }

            return;
        }

        var prepared = EnsurePreparedLog();
        var logKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the first 2000 rows are scanned for keys, so a channel that first appears later in
        // the log leaves its rules unavailable.
        foreach (var row in prepared.Rows.Take(2000))
        {
            foreach (var k in row.Keys)
            {
                logKeys.Add(k);
            }
        }

        var bracket = new System.Text.RegularExpressions.Regex(@"\[([^\]]+)\]");
        foreach (var rule in HealthRules)
        {
            // Available only when every [bracketed] channel in both the condition and the measure
            // is found among the normalized log keys; a rule with no bracketed names matches
            // nothing and so stays available.
            rule.IsAvailable = bracket.Matches(rule.Condition + " " + rule.Measure)
                .All(m => logKeys.Contains(ChannelKey.Normalize(m.Groups[1].Value)));
        }
    }

    /// <summary>Every channel the loaded log carries — the E&MI tab's channel picker draws from
    /// this rather than the signal library, so a brand-new channel appears without registration.</summary>
    public IReadOnlyList<string> LogChannelNames() => AvailableFields.ToList();

    /// <summary>Pulls the E&MI tab's log channels out of the prepared log.</summary>
    public EfiCalc.ElectricalLogSeries ElectricalLogSeries(ElectricalChannels ch)
    {
        if (_csvLog == null)
        {
            throw new ArgumentException("No log is loaded — load a CSV first.");
        }

        var prepared = EnsurePreparedLog();
        // Choosing the picker's none entry yields null for an optional series; rows without a
        // value become null entries, so every series stays the same length as the rows.
        List<double?>? log (string name, bool ms) => name == PickerNoneName
            ? null
            : prepared.Rows.Select(r => prepared.ValueOrNull(name, r) is { } v
                ? (ms ? v * MsFactor(ChannelKey.Normalize(name)) : v)
                : (double?)null).ToList();

        // RPM is the one channel that must be picked; the other series may stay null.
        var rpm = log(ch.Rpm, false) ?? throw new ArgumentException("Pick the log's RPM channel.");
        return new EfiCalc.ElectricalLogSeries(
            HealthScan.Times(prepared), rpm,
            log(ch.DwellMs, true), log(ch.InjPulseMs, true), log(ch.InjDutyPct, false),
            log(ch.Volts, false), log(ch.Fan, false));
    }

    private double MsFactor(string normalizedKey)
    {
        // A header that cannot be found, has no unit, or has a unit that will not convert to ms
        // gives a factor of 1.0, so the values pass through unchanged.
        var header = CsvHeaders.FirstOrDefault(h => ChannelKey.Normalize(h) == normalizedKey);
        var unit = UnitConversion.ParseHeader(header).Unit;
        if (string.IsNullOrEmpty(unit))
        {
            return 1.0;
        }

        try
        {
            return UnitConversion.Convert(1.0, unit, "ms");
        }
        catch
        {
            return 1.0;
        }
    }

    public EfiCalc.LogElectricalResult ElectricalFromLog(
        EfiCalc.ElectricalSpec spec, ElectricalChannels ch, double runningRpm = 300)
        => EfiCalc.ElectricalFromLog(spec, ElectricalLogSeries(ch), runningRpm, 1.0);

    // ---- Licensing ---------------------------------------------------------

    private void InitializeLicensing()
    {
        var service = LicensingHost.Service;
        if (service != null)
        {
            service.StateChanged += OnLicenseStateChanged;
        }

        RefreshLicenseState();
    }

    private void OnLicenseStateChanged(object sender, EventArgs e)
    {
        // StateChanged may fire off the UI thread; every UI mirror must be raised on the UI thread.
        _licenseDispatcher.BeginInvoke(new Action(RefreshLicenseState));
    }

    /// <summary>Whether editing is allowed by both the licence state and this project's slot
    /// (see <see cref="RefreshLicenseState"/>).</summary>
    public bool IsEditingAllowed
    {
        get => _isEditingAllowed;
        private set
        {
            if (Set(ref _isEditingAllowed, value))
            {
                Raise(nameof(IsWorkspaceStructureReadOnly));
                Raise(nameof(DesignerGridCanDelete));
                UpdateGridReadOnly();
            }
        }
    }

    /// <summary>True when the working set is locked down for structural edits (read-only mode).</summary>
    public bool IsWorkspaceStructureReadOnly => !IsEditingAllowed;

    /// <summary>Text of the licence banner; empty when there is nothing to show.</summary>
    public string? LicenseBannerText
    {
        get => _licenseBannerText;
        private set => Set(ref _licenseBannerText, value);
    }

    public bool IsLicenseBannerVisible
    {
        get => _isLicenseBannerVisible;
        private set => Set(ref _isLicenseBannerVisible, value);
    }

    public string? LicenseBannerActionText
    {
        get => _licenseBannerActionText;
        private set
        {
            if (Set(ref _licenseBannerActionText, value))
            {
                Raise(nameof(HasLicenseBannerAction));
            }
        }
    }

    public bool HasLicenseBannerAction => LicenseBannerActionText.Length > 0;

    public string? LicenseBannerSecondaryActionText
    {
        get => _licenseBannerSecondaryActionText;
        private set
        {
            if (Set(ref _licenseBannerSecondaryActionText, value))
            {
                Raise(nameof(HasLicenseBannerSecondaryAction));
            }
        }
    }

    public bool HasLicenseBannerSecondaryAction => LicenseBannerSecondaryActionText.Length > 0;

    public bool IsRenewalWallVisible
    {
        get => _isRenewalWallVisible;
        private set => Set(ref _isRenewalWallVisible, value);
    }

    public string? RenewalWallText
    {
        get => _renewalWallText;
        private set => Set(ref _renewalWallText, value);
    }

    public RelayCommand RenewalWallRenewCommand { get; private set; }
    public RelayCommand RenewalWallExitCommand { get; private set; }

    /// <summary>Click targets for the banner's primary/secondary buttons.</summary>
    public RelayCommand LicenseBannerActionCommand { get; private set; }
    public RelayCommand LicenseBannerSecondaryActionCommand { get; private set; }
    public RelayCommand ShowActivationCommand { get; private set; }

    private void InitializeLicensingCommands()
    {
        LicenseBannerActionCommand    = new RelayCommand(() => _licenseBannerAction());
        LicenseBannerSecondaryActionCommand = new RelayCommand(() => _licenseBannerSecondaryAction());
        ShowActivationCommand = new RelayCommand(ShowActivationDialog);
        RenewalWallRenewCommand = new RelayCommand(() => LicensingHost.OpenUrl("https://tortarixtuner.example/app"));
        RenewalWallExitCommand = new RelayCommand(ExitFromRenewalWall);
    }

    private void RefreshLicenseState()
    {
        var state = LicensingHost.Live;
        bool projectAllowed = LicensingHost.IsProjectEditingAllowed(_projectId);
        // Editing needs both a usable licence and this project's slot; either one alone is not
        // enough.
        IsEditingAllowed = state.IsEditingAllowed && projectAllowed;
        UpdateRenewalWall(state);
        ApplyBanner(state, projectAllowed);
        RefreshEditingCommands();
    }

    /// <summary>Shows the full-window renewal wall when the licence state requires it — message
    /// from a fixed per-status map only, never from app-file content.</summary>
    private void UpdateRenewalWall(LicenseState state)
    {
        var wall = state.RequiresRenewalWall;
        if (wall)
        {
            // The wall text is only set while the wall is shown; once hidden, the last message
            // stays put.
            RenewalWallText = RenewalWallMessage(state);
        }

        IsRenewalWallVisible = wall;
    }

    private static string RenewalWallMessage(LicenseState state) => state.Status switch
    {
        LicenseStatus.Revoked => "This licence is no longer active. Renew to keep using Tortarix Tuner Toolkit. Your logs and configuration files stay on this computer, untouched.",
        LicenseStatus.Tampered => "The system clock is set earlier than the last licence check. Correct the clock, or reconnect to the internet, to continue. Your logs and configuration files are untouched.",
        _ => "Your subscription has ended, so editing, viewing and analysis are paused. Renew to continue — your logs and configuration files stay on this computer, untouched."
    };

    private static void ExitFromRenewalWall()
    {
        System.Windows.Application.Current?.MainWindow?.Close();
    }

    private void ApplyBanner(LicenseState state, bool projectAllowed)
    {
        // Actions are reset first so a button from an earlier state cannot outlive a status
        // change.
        ClearBannerActions();
        switch (state.Status)
        {
            // Case order matters: the project limit banner comes before the trial and past-due
            // banners, and the plain Valid case must stay after the guarded ones.
            case LicenseStatus.Valid when !projectAllowed:
                ApplyProjectLimitBanner();
                break;
            case LicenseStatus.Valid when state.Claims?.Status == "trialing":
                if (state.PeriodEndsAt is { } trialEnd)
                {
                    var endDate = trialEnd.LocalDateTime.ToString("d");
                    // Negative day counts are clamped to 0; three days or fewer switches to the
                    // charge-date wording.
                    var daysLeft = Math.Max(state.DaysUntilPeriodEnd ?? 0, 0);
                    LicenseBannerText = daysLeft <= 3
                        ? $"Trial ends {endDate}. We'll charge your card on file that day."
                        : $"Trial — {daysLeft} days left. Your card will be charged on {endDate}.";
                }
                else
                {
                    LicenseBannerText = "You're on a free trial.";
                }
                SetPrimaryAction("Manage subscription", () => LicensingHost.OpenUrl("https://tortarixtuner.example/app"));
                break;
            case LicenseStatus.Valid when state.Claims?.Status == "past_due":
                LicenseBannerText = "We couldn't process your last payment. Nothing is locked; we're retrying.";
                SetPrimaryAction("Update payment method", () => LicensingHost.OpenUrl("https://tortarixtuner.example/app"));
                break;
            case LicenseStatus.Valid:
                LicenseBannerText = "";
                break;
            case LicenseStatus.Stale:
                LicenseBannerText = "Couldn't reach the licence server. Everything still works — we'll keep trying. Reconnect when you can.";
                break;
            case LicenseStatus.Expired or LicenseStatus.Revoked:
                LicenseBannerText = "Read-only — subscription ended. You can open, view, and save existing work. Resubscribe to edit maps.";
                SetPrimaryAction("Resubscribe", () => LicensingHost.OpenUrl("https://tortarixtuner.example/app"));
                break;
            case LicenseStatus.Unlicensed:
                LicenseBannerText = state.Message;
                SetPrimaryAction("Enter licence key", ShowActivationDialog);
                SetSecondaryAction("Buy a licence", () => LicensingHost.OpenUrl("https://tortarixtuner.example/pricing"));
                break;
            default:
                LicenseBannerText = state.Message;
                break;
        }

        // A failed licence save is appended as a fixed sentence, so it is never silent.
        if (state.StorageWriteFailed)
        {
            // Two spaces separate the failure sentence from any existing text; with no text the
            // failure sentence stands alone.
            LicenseBannerText = LicenseBannerText.Length == 0
                ? StorageFailureText
                : LicenseBannerText + "  " + StorageFailureText;
        }

        IsLicenseBannerVisible = LicenseBannerText.Length > 0;
    }

    private void ShowActivationDialog()
    {
        var service = LicensingHost.Service;
        if (service == null)
        {
            return;
        }

        var dlg = new ActivationWindow(service)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        bool activated = dlg.ShowDialog() == true;
        // The state is refreshed whatever the dialog result, since a cancelled dialog may still
        // have changed the licence.
        RefreshLicenseState();
        StatusText = activated ? "Licence activated." : (IsEditingAllowed ? "Activation cancelled." : "Activation cancelled — the app stays read-only.");
    }

    /// <summary>Over the active-project limit: view-only, with two banner buttons (switch the
    /// active project to this file, or open the pricing page).</summary>
    private void ApplyProjectLimitBanner()
    {
        // With no projects limit given, a limit of 1 is assumed.
        int limit = LicensingHost.Current.Limit("projects") ?? 1;
        string activeName = LicensingHost.Projects.DisplayNameFor(LicensingHost.ActiveProjectId);
        string limitText = limit == 1 ? "one active project" : $"{limit} active projects";
        LicenseBannerText = string.IsNullOrWhiteSpace(activeName)
            ? $"Your plan covers {limitText}. You can open this file and view everything, but editing is off."
            : $"Your plan covers {limitText}, currently \"{activeName}\". You can open this file and view everything, but editing is off.";
        SetPrimaryAction("Switch active project", SwitchActiveProjectToCurrent);
        SetSecondaryAction("Upgrade", () => LicensingHost.OpenUrl("https://tortarixtuner.example/pricing"));
    }

    private void SwitchActiveProjectToCurrent()
    {
        LicensingHost.Projects.Remember(_projectId, _projectName);
        LicensingHost.SwitchActiveProject(_projectId);
        RefreshLicenseState();
        StatusText = $"\"{_projectName}\" is now the active project. Editing is enabled.";
    }

    /// <summary>Raised when a freshly-opened/created project is read-only because another project
    /// currently holds the active slot (see <see cref="MaybePromptProjectSwitch"/>). The view
    /// asks before switching — never silent. Carries (other active project name, this project name,
    /// the switch action).</summary>
    public event Action<string, string, Action>? ProjectSwitchPromptRequested;

    /// <summary>Fires <see cref="ProjectSwitchPromptRequested"/> once if the last adoption flagged one.</summary>
    public void MaybePromptProjectSwitch()
    {
        if (!_pendingProjectSwitchPrompt)
        {
            return;
        }
        // Cleared before invoking, so the prompt fires at most once for each adoption.
        _pendingProjectSwitchPrompt = false;

        string otherName = LicensingHost.Projects.DisplayNameFor(LicensingHost.ActiveProjectId);
        if (string.IsNullOrWhiteSpace(otherName))
        {
            otherName = "your current workspace";
        }

        ProjectSwitchPromptRequested?.Invoke(otherName, _projectName, SwitchActiveProjectToCurrent);
    }

    private void SetPrimaryAction(string label, Action action)
    {
        LicenseBannerActionText = label;
        _licenseBannerAction = action;
    }

    private void SetSecondaryAction(string label, Action action)
    {
        LicenseBannerSecondaryActionText = label;
        _licenseBannerSecondaryAction = action;
    }

    private void ClearBannerActions()
    {
        LicenseBannerActionText = "";
        LicenseBannerSecondaryActionText = "";
        _licenseBannerAction = () => { };
        _licenseBannerSecondaryAction = () => { };
    }

    private void HideBanner()
    {
        LicenseBannerText = "";
        IsLicenseBannerVisible = false;
    }

    private void RefreshEditingCommands()
    {
        SmoothSelectionCommand.RaiseCanExecuteChanged();
        InterpolateHorizontalCommand.RaiseCanExecuteChanged();
        InterpolateVerticalCommand.RaiseCanExecuteChanged();
        SmartFillCommand.RaiseCanExecuteChanged();
        PasteMapCommand.RaiseCanExecuteChanged();
        CopyMapCommand.RaiseCanExecuteChanged();
        RunActionCommand.RaiseCanExecuteChanged();
        IncrementSelectionCommand.RaiseCanExecuteChanged();
        DecrementSelectionCommand.RaiseCanExecuteChanged();
        UndoCommand?.RaiseCanExecuteChanged();
        RedoCommand?.RaiseCanExecuteChanged();
        AddWorkspaceMapCommand.RaiseCanExecuteChanged();
        RemoveWorkspaceMapCommand.RaiseCanExecuteChanged();
        AddSignalMappingCommand.RaiseCanExecuteChanged();
        RemoveSignalMappingCommand.RaiseCanExecuteChanged();
        AddActionCommand.RaiseCanExecuteChanged();
        RemoveActionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Returns whether editing is allowed right now; otherwise sets a status message
    /// explaining why.</summary>
    internal bool RequireEditingAllowed()
    {
        // A project locked out of its slot may get it back; retry the claim whenever editing is
        // otherwise permitted.
        if (LicensingHost.IsEditingPermittedNow())
        {
            // A successful claim returns at once without refreshing the UI state.
            if (LicensingHost.ClaimProjectSlot(_projectId))
            {
                return true;
            }

            // The claim failed although the licence permits editing, so the banner is refreshed to
            // show the project limit message read below.
            RefreshLicenseState();
        }
        else if (IsEditingAllowed)
        {
            RefreshLicenseState();
        }

        // The banner text, when there is any, doubles as the reason shown in the status bar.
        StatusText = LicenseBannerText.Length > 0
            ? LicenseBannerText
            : "Editing is disabled — the app is in read-only mode. Your work can still be saved.";
        return false;
    }

    /// <summary>An already-existing file binds itself to whichever project it first loads; a fresh
    /// tab (no file yet) is re-bound by <see cref="NoteProjectSavedAs"/> the first time it saves.</summary>
    private void AdoptProject(string projectId, string? path)
    {
        // A blank id gets a fresh GUID, so each untitled tab counts as its own project for slot
        // purposes.
        _projectId = string.IsNullOrWhiteSpace(projectId) ? Guid.NewGuid().ToString("D") : projectId;
        _projectName = string.IsNullOrWhiteSpace(path) ? "Untitled" : Path.GetFileNameWithoutExtension(path);
        LicensingHost.Projects.Remember(_projectId, _projectName);
        bool claimed = LicensingHost.ClaimProjectSlot(_projectId);
        // The switch prompt is only queued when the licence itself permits editing and just the
        // slot is taken; an expired licence gets no prompt.
        _pendingProjectSwitchPrompt = !claimed && LicensingHost.IsEditingPermittedNow();
        RefreshLicenseState();
    }

    private void NoteProjectSavedAs(string path)
    {
        _projectName = Path.GetFileNameWithoutExtension(path);
        LicensingHost.Projects.Remember(_projectId, _projectName);
        // A brand-new file has no identity until its first save; this is its chance to claim a slot.
        LicensingHost.ClaimProjectSlot(_projectId);
        RefreshLicenseState();
    }


    /// <summary>Supplied by the view to let the user pick a config for a log, since a picker
    /// dialog is a UI concern.</summary>
    public Func<ConfigPickRequest, string?>? PickConfigForLog { get; set; }

    /// <summary>Asked before Log Setup switches config on top of unsaved edits — the sibling of
    /// <see cref="PickConfigForLog"/>, returns true to proceed.</summary>
    public Func<bool>? ConfirmLeaveUnsavedConfig { get; set; }

    /// <summary>Brings the Log Setup card forward.</summary>
    public Action? ShowLogSetup { get; set; }

    private static bool SamePath(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
            && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Remembers the open config on the pairing profile's config row (deduped by full
    /// path) — so a matching log finds it already linked.</summary>
    private void LinkConfigToActiveProfile(string? configPath)
    {
        var profile = ActiveLogProfile;
        if (profile == null || string.IsNullOrWhiteSpace(configPath))
        {
            return;
        }

        var full = Path.GetFullPath(configPath);
        var link = profile.Configs.FirstOrDefault(c => SamePath(c.Path, full));
        if (link == null)
        {
            // A config path is stored only once per profile; linking it again just updates
            // LastUsed.
            profile.Configs.Add(link = new Models.Workspace.LogProfileConfig { Path = full });
        }

        link.LastUsed = DateTime.Now;
        SignalLibrary.Save();
    }

    /// <summary>Unlinks a config from a profile (the picker's remove-link button). Confirmation is
    /// the caller's business.</summary>
    public void ForgetConfigLink(Models.Workspace.LogProfile profile, string configPath)
    {
        // The library is saved only when a link was actually removed.
        if (profile.Configs.RemoveAll(c => SamePath(c.Path, configPath)) > 0)
        {
            SignalLibrary.Save();
        }
    }
}
