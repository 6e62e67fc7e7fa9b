/*
 * Builds a power and torque estimate from the prepared log, and manages the 2D and 3D scatter plot
 * collections, their selection, panes and redraw requests. RunPowerTorque checks that the needed
 * signals are mapped. It then builds one reader per signal, which averages every mapped column in
 * a fixed unit, turns each row that has an RPM value into a sample, and hands the list to
 * PowerTorque.Run. CalibratePowerTorque reruns that estimate and rescales BSFC against a dyno
 * figure. On the scatter side, each collection change rehooks the per-plot change handlers,
 * repoints selections and panes that refer to removed plots, marks the document dirty and bumps a
 * render revision that views watch. InitializeScatter and InitializeScatter3D must run before any
 * selection setter, because those setters call the commands they create.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

/// <summary>Main window state: scatter plots, power/torque estimate and their commands.</summary>
public sealed partial class MainViewModel : NotifyBase
{
    // ───────────────────────────────────── power / torque ──────────────────────────────
    /// <summary>Estimates power and torque from the loaded log; the result carries an error text when inputs are missing.</summary>
    public PowerTorque.Result RunPowerTorque()
    {
        // Settings are read once, so the checks below and PowerTorque.Run see the same object.
        var settings = PowerSettings;
        // The checks run in a fixed order and return at the first missing input, so the user gets
        // one message at a time. Each failure result carries empty lists, zero figures and the
        // message as its last argument.
        if (!HasLog)
            return Fail("Load a log first (Home → Load CSV): the estimate is worked out from a log of a pull.");
        if (PowerKeys("RPM").Count == 0)
            return Fail("The log has no RPM. Connect it in Log Setup.");
        // When the primary injector is read as duty, the pulse-width check is skipped, so either
        // kind of mapping is enough.
        bool primaryUsesDuty = UsesDuty("INJ_PRI_DUTY");
        if (!primaryUsesDuty && PowerKeys("INJ_PRI").Count == 0)
            return Fail("This log has no injector pulse width or injector duty, so the fuel flow can't be worked out. Add injection time (or duty) to your ECU's logging, or connect the column in Log Setup if the log has it under another name.");
        bool secondaryUsesDuty = UsesDuty("INJ_SEC_DUTY");
        // A secondary injector signal is only required when Staged is set.
        if (settings.Staged && !secondaryUsesDuty && PowerKeys("INJ_SEC").Count == 0)
            return Fail("Staged injection is ticked, but the log has no secondary injector pulse width or duty. Connect it in Log Setup, or untick Staged injection.");

        var log = EnsurePreparedLog();
        // Each reader returns a value in the unit named here, or null when the signal has no
        // mapped column or no finite value in that row.
        var rpm = Reader("RPM", "rpm");
        var tps = Reader("TPS", "%");
        var injPri = Reader("INJ_PRI", "ms");
        var injPriDuty = Reader("INJ_PRI_DUTY", "%");
        var injSec = Reader("INJ_SEC", "ms");
        var injSecDuty = Reader("INJ_SEC_DUTY", "%");
        var lambda = Reader("LAMBDA", "λ");
        var lambdaTarget = Reader("LAMBDA_TARGET", "λ");
        var fuelPressure = Reader("FUEL_PRESS", "psi (gauge)");
        var manifoldPressure = Reader("MAP", "kPa");
        var baro = Reader("BARO", "kPa");
        var iat = Reader("IAT", "C");

        // The log count is only a capacity hint, because rows without RPM are dropped.
        var samples = new List<PowerTorque.Sample>(log.Count);
        for (int row = 0; row < log.Count; row++)
        {
            var values = log.Rows[row];
            // A row is skipped only when RPM comes back null. Any other signal may be null and is
            // passed into the sample as null.
            if (rpm(values) is not { } rpmValue)
                continue;
            // The time comes from log.Times when it has an entry for the row, otherwise from the
            // row index. For example, row 7 with only 5 times gets time 7.
            samples.Add(new PowerTorque.Sample(
                row < log.Times.Count ? log.Times[row] : row,
                rpmValue,
                tps(values),
                injPri(values),
                injPriDuty(values),
                injSec(values),
                injSecDuty(values),
                lambda(values),
                lambdaTarget(values),
                fuelPressure(values),
                manifoldPressure(values),
                baro(values),
                iat(values)));
        }
        // The duty flags tell Run which injector values, pulse width or duty, to use for fuel
        // flow.
        return PowerTorque.Run(samples, settings, primaryUsesDuty, secondaryUsesDuty);

        // The arguments are positional, so they must follow the order of the PowerTorque.Result
        // constructor. The reason text goes last.
        static PowerTorque.Result Fail(string why) =>
            new(new List<PowerTorque.Bin>(), new List<(double, double, double)>(), 0, 0, 0, 0, 0, 0, 0, 0, false, 1, "", new List<string>(), why);

        // Averages every log column mapped to the signal, each converted into the requested unit.
        Func<Dictionary<string, double?>, double?> Reader(string id, string unit)
        {
            // One signal id can map to several log columns, and the reader averages all of them.
            var keys = PowerKeys(id);
            if (keys.Count == 0)
                return _ => null;
            // Units are resolved once per key, outside the per-row closure. The order is the key's
            // own signal unit, then the signal id's unit, then the requested unit, which makes the
            // conversion a no-op.
            string[] units = keys.Select(key => FindSignal(key)?.Unit ?? FindSignal(id)?.Unit ?? unit).ToArray();
            return values =>
            {
                double sum = 0;
                int count = 0;
                for (int k = 0; k < keys.Count; k++)
                {
                    // Missing keys, null values, NaN and infinity are skipped, so they neither
                    // count toward the average nor poison it.
                    if (values.TryGetValue(keys[k], out var value) && value is { } v && double.IsFinite(v))
                    {
                        sum += UnitConversion.Convert(v, units[k], unit);
                        count++;
                    }
                }
                // For example, two MAP columns reading 98 and 102 kPa give 100. If one of them is
                // NaN the other is returned alone, and if none is usable the result is null.
                return count > 0 ? sum / count : null;
            };
        }
    }

    /// <summary>Scales the BSFC so the estimated peak matches the dyno peak; null when no estimate is available.</summary>
    public double? CalibratePowerTorque(double dynoPeak)
    {
        // The estimate is rerun with the current settings, so calibration always starts from the
        // BSFC now in use.
        var result = RunPowerTorque();
        // Null is returned when the estimate failed or either peak is not positive, which also
        // keeps the division below from dividing by zero.
        if (result.Error is not null || result.PeakHp <= 0 || dynoPeak <= 0)
            return null;
        // The raw peak is converted with the current settings before comparison, so dynoPeak is
        // taken in that display unit.
        double estimatedPeak = PowerTorque.ToDisplayPower(result.PeakHp, PowerSettings);
        // New BSFC equals old × estimated ÷ dyno, rounded to three decimals. For example, 0.5 ×
        // 330 ÷ 300 = 0.55. This changes PowerSettings in place.
        PowerSettings.Bsfc = Math.Round(PowerSettings.Bsfc * estimatedPeak / dynoPeak, 3);
        return PowerSettings.Bsfc;
    }

    // ───────────────────────────────────── scatter ─────────────────────────────────────
    public RelayCommand AddScatterPlotCommand { get; private set; } = null!;
    public RelayCommand RemoveScatterPlotCommand { get; private set; } = null!;
    public RelayCommand DuplicateScatterPlotCommand { get; private set; } = null!;

    /// <summary>
    /// Selecting a plot also shows it in pane A. Clearing the selection leaves pane A as it was.
    /// </summary>
    public ScatterPlotDefinition? SelectedScatterPlot
    {
        get => _selectedScatterPlot;
        set
        {
            // Set returns false when the value is unchanged, so command refresh and pane updates
            // only happen on a real change.
            if (!Set(ref _selectedScatterPlot, value)) return;
            RemoveScatterPlotCommand.RaiseCanExecuteChanged();
            DuplicateScatterPlotCommand.RaiseCanExecuteChanged();
            if (value is not null)
                PaneAPlot = value;
        }
    }

    /// <summary>
    /// The value is clamped to 1 or 2, so 5 becomes 2 and 0 becomes 1. Going back to one pane puts
    /// the selected plot in pane A.
    /// </summary>
    public int ScatterPaneCount
    {
        get => _scatterPaneCount;
        set
        {
            int n = Math.Clamp(value, 1, 2);
            if (!Set(ref _scatterPaneCount, n)) return;
            // IsTwoPaneScatter is derived from this value, so its change is raised by hand.
            Raise(nameof(IsTwoPaneScatter));
            if (n == 1 && SelectedScatterPlot is not null)
                PaneAPlot = SelectedScatterPlot;
            RequestScatterRender();
            RefreshScatterTimelineIfActive();
        }
    }

    public bool IsTwoPaneScatter
    {
        get => ScatterPaneCount == 2;
        set => ScatterPaneCount = value ? 2 : 1;
    }

    /// <summary>
    /// A change of either pane redraws the plots and, while the tab is open, rebuilds the timeline
    /// for the newly plotted channels.
    /// </summary>
    public ScatterPlotDefinition? PaneAPlot
    {
        get => _paneAPlot;
        set
        {
            if (!Set(ref _paneAPlot, value)) return;
            RequestScatterRender();
            RefreshScatterTimelineIfActive();
        }
    }

    public ScatterPlotDefinition? PaneBPlot
    {
        get => _paneBPlot;
        set
        {
            if (!Set(ref _paneBPlot, value)) return;
            RequestScatterRender();
            RefreshScatterTimelineIfActive();
        }
    }

    private void RefreshScatterTimelineIfActive()
    {
        // Only rebuild the timeline while the Scatter tab is shown.
        if (IsScatterViewActive)
            RefreshTimelineForSelectedMap();
    }

    /// <summary>True while the Scatter tab is open.</summary>
    public bool IsScatterViewActive
    {
        get => _isScatterViewActive;
        set
        {
            // The timeline is refreshed both when the tab opens and when it closes, but a redraw
            // is requested only on opening.
            if (!Set(ref _isScatterViewActive, value)) return;
            RefreshTimelineForSelectedMap();
            if (value)
                RequestScatterRender();
        }
    }

    /// <summary>Incremented when an open Scatter tab must redraw.</summary>
    public int ScatterRenderRevision
    {
        // Only changes to this value matter, not the value itself. Views redraw when the change is
        // notified.
        get => _scatterRenderRevision;
        private set => Set(ref _scatterRenderRevision, value);
    }

    /// <summary>
    /// Each call raises a change. If the int wraps past its maximum in unchecked arithmetic, the
    /// value still differs, so the notification still fires.
    /// </summary>
    public void RequestScatterRender() => ScatterRenderRevision++;

    /// <summary>Prepared log whose rows drive the scatter plots.</summary>
    public PreparedLog GetScatterSource() => EnsurePreparedLog();

    /// <summary>
    /// A new filter set is built on each call from the current formulas and custom filters.
    /// </summary>
    public RowFilterSet GetScatterFilters() => new(_formulas, CustomFilters);

    /// <summary>Prepared-log row the shared cursor currently sits on; -1 when no log/timeline is loaded.</summary>
    public int ScatterCursorRowIndex => TimelineHasData && TimelineCursorIndex >= 0 ? TimelineCursorIndex : -1;

    /// <summary>
    /// Pane A's channels come first, and pane B's are added only in two-pane mode. The
    /// case-insensitive seen set keeps a channel used by both panes from appearing twice.
    /// </summary>
    private List<string> GetScatterTimelineTokens()
    {
        var tokens = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddPlotChannels(PaneAPlot, seen, tokens);
        if (ScatterPaneCount == 2)
            AddPlotChannels(PaneBPlot, seen, tokens);
        return tokens;
    }

    /// <summary>
    /// Negative rows are ignored. Rows past the end are clamped to the last timeline index, so row
    /// 500 with 300 times lands on 299.
    /// </summary>
    public void SeekTimelineToRow(int rowIndex)
    {
        if (!TimelineHasData || rowIndex < 0)
            return;
        TimelineCursorIndex = Math.Clamp(rowIndex, 0, Math.Max(0, TimelineTimes.Count - 1));
    }

    /// <summary>
    /// A new plot takes its X and Y channels from the active grid's axes, or null when an axis is
    /// absent. The name uses count + 1, so names can repeat after removals.
    /// </summary>
    private void AddScatterPlot()
    {
        var plot = new ScatterPlotDefinition
        {
            Name = $"Plot {ScatterPlots.Count + 1}",
            XChannelId = ActiveGrid.AxisX?.ChannelId,
            YChannelId = ActiveGrid.AxisY?.ChannelId
        };
        // Add first fires the collection handler, which hooks, marks dirty and renders. Then the
        // workspace gets the list, and then selecting the plot also puts it in pane A.
        ScatterPlots.Add(plot);
        CommitScatterPlotsToWorkspace();
        SelectedScatterPlot = plot;
        StatusText = $"Added scatter plot: {plot.Name}";
    }

    private void DuplicateScatterPlot()
    {
        var current = SelectedScatterPlot;
        if (current is null)
            return;
        // Every setting is copied field by field, so the copy can be edited without touching the
        // original.
        var copy = new ScatterPlotDefinition
        {
            Name = current.Name + " copy",
            XChannelId = current.XChannelId,
            YChannelId = current.YChannelId,
            ZChannelId = current.ZChannelId,
            XAutoScale = current.XAutoScale,
            YAutoScale = current.YAutoScale,
            ZAutoScale = current.ZAutoScale,
            XMin = current.XMin,
            XMax = current.XMax,
            YMin = current.YMin,
            YMax = current.YMax,
            ZMin = current.ZMin,
            ZMax = current.ZMax,
            PointSize = current.PointSize,
            ColorMode = current.ColorMode,
            ShowMapBinGrid = current.ShowMapBinGrid
        };
        ScatterPlots.Add(copy);
        CommitScatterPlotsToWorkspace();
        SelectedScatterPlot = copy;
        StatusText = $"Duplicated scatter plot: {current.Name}";
    }

    private void RemoveScatterPlot()
    {
        var selected = SelectedScatterPlot;
        if (selected is null)
            return;
        // The collection handler moves the selection and any pane that showed the removed plot to
        // the first remaining plot.
        ScatterPlots.Remove(selected);
        CommitScatterPlotsToWorkspace();
        StatusText = $"Removed scatter plot: {selected.Name}";
    }

    /// <summary>
    /// The workspace receives a new collection holding the same plot objects. Later adds and
    /// removes reach it only through another commit, while edits to a plot are shared.
    /// </summary>
    private void CommitScatterPlotsToWorkspace()
    {
        if (Workspace is null)
            return;
        Workspace.ScatterPlots = new ObservableCollection<ScatterPlotDefinition>(ScatterPlots);
    }

    private void RefreshScatterPlotsFromWorkspace()
    {
        // The handler is detached so that Clear and each Add do not each mark the document dirty
        // and re-render. The finally block reattaches it even if loading throws.
        ScatterPlots.CollectionChanged -= ScatterPlots_CollectionChanged;
        try
        {
            ScatterPlots.Clear();
            if (Workspace?.ScatterPlots is { } plots)
            {
                foreach (var plot in plots)
                    ScatterPlots.Add(plot);
            }
        }
        finally
        {
            ScatterPlots.CollectionChanged += ScatterPlots_CollectionChanged;
        }

        // The handler's work is done once here instead, without MarkDirty, since loading plots
        // from the workspace is not an edit.
        HookScatterPlotEvents();
        PaneAPlot = ScatterPlots.FirstOrDefault();
        // Pane B gets the second plot when there is one, otherwise the same plot as pane A, or
        // null when the list is empty.
        PaneBPlot = ScatterPlots.Count > 1 ? ScatterPlots[1] : ScatterPlots.FirstOrDefault();
        SelectedScatterPlot = ScatterPlots.FirstOrDefault();
        RemoveScatterPlotCommand.RaiseCanExecuteChanged();
        DuplicateScatterPlotCommand.RaiseCanExecuteChanged();
        RequestScatterRender();
    }

    private void InitializeScatter()
    {
        // Commands are created here, before any selection change, since the SelectedScatterPlot
        // setter raises CanExecuteChanged on them.
        AddScatterPlotCommand = new RelayCommand(AddScatterPlot);
        RemoveScatterPlotCommand = new RelayCommand(RemoveScatterPlot, () => SelectedScatterPlot is not null);
        DuplicateScatterPlotCommand = new RelayCommand(DuplicateScatterPlot, () => SelectedScatterPlot is not null);
        // The shared field list changes as logs and maps load, so the field pickers must follow it.
        AvailableFields.CollectionChanged += (_, _) =>
        {
            if (_isRefreshingAvailability)
            {
                // Deferred until the availability refresh completes.
                _availableFieldsChangedDuringRefresh = true;
                return;
            }
            AvailableFieldsChanged();
        };
        ScatterPlots.CollectionChanged += ScatterPlots_CollectionChanged;
        // The Z field list is filled once at start from the fields already available.
        RefreshScatterZFields();
    }

    /// <summary>Display names for available channels, prefixed with "(none)" for the optional color channel.</summary>
    private void RefreshScatterZFields()
    {
        // The list is rebuilt from scratch, so NoChannel is always first and the rest follow
        // AvailableFields' order.
        ScatterZFields.Clear();
        ScatterZFields.Add(NoChannel);
        foreach (var name in AvailableFields)
            ScatterZFields.Add(name);
    }

    private void ScatterPlots_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // This runs on every add, remove or reset, so handler hooks are brought in line with the
        // current membership before the selections are repaired.
        HookScatterPlotEvents();
        RemoveScatterPlotCommand.RaiseCanExecuteChanged();
        DuplicateScatterPlotCommand.RaiseCanExecuteChanged();
        // Only references that are null or point at plots no longer in the list are replaced.
        // Valid choices are kept.
        if (PaneAPlot is null || !ScatterPlots.Contains(PaneAPlot))
            PaneAPlot = ScatterPlots.FirstOrDefault();
        if (PaneBPlot is null || !ScatterPlots.Contains(PaneBPlot))
            PaneBPlot = ScatterPlots.Count > 1 ? ScatterPlots[1] : ScatterPlots.FirstOrDefault();
        if (SelectedScatterPlot is null || !ScatterPlots.Contains(SelectedScatterPlot))
            SelectedScatterPlot = ScatterPlots.FirstOrDefault();
        // Any membership change counts as an unsaved edit.
        MarkDirty();
        RequestScatterRender();
    }

    /// <summary>
    /// The first pass detaches plots that have left the collection, so edits to them no longer mark
    /// the document dirty.
    /// </summary>
    private void HookScatterPlotEvents()
    {
        foreach (var old in _hookedScatterPlots.Where(p => !ScatterPlots.Contains(p)).ToList())
        {
            old.PropertyChanged -= ScatterPlot_PropertyChanged;
            _hookedScatterPlots.Remove(old);
        }

        foreach (var c in ScatterPlots)
        {
            // Removing before adding leaves exactly one subscription, even when a plot is hooked
            // again on a later pass.
            c.PropertyChanged -= ScatterPlot_PropertyChanged;
            c.PropertyChanged += ScatterPlot_PropertyChanged;
            if (!_hookedScatterPlots.Contains(c)) _hookedScatterPlots.Add(c);
            // A snapshot is captured for every current plot on every pass, not just for newly
            // added ones.
            CaptureScatterSnapshot(c);
        }
    }

    private void ScatterPlot_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every property edit is recorded, marks the document dirty and redraws. The timeline is
        // rebuilt only for channel changes.
        RecordScatterEdit(sender, e.PropertyName, "scatter");
        MarkDirty();
        RequestScatterRender();
        // Timeline availability depends on the plotted channels.
        if (e.PropertyName is nameof(ScatterPlotDefinition.XChannelId)
            or nameof(ScatterPlotDefinition.YChannelId)
            or nameof(ScatterPlotDefinition.ZChannelId))
            RefreshScatterTimelineIfActive();
    }

    // ───────────────────────────────────── scatter 3D ──────────────────────────────────
    public RelayCommand AddScatterPlot3DCommand { get; private set; } = null!;
    public RelayCommand RemoveScatterPlot3DCommand { get; private set; } = null!;
    public RelayCommand DuplicateScatterPlot3DCommand { get; private set; } = null!;

    /// <summary>
    /// Unlike the 2D selection, this also redraws, and it rebuilds the timeline only while the 3D
    /// tab is open.
    /// </summary>
    public ScatterPlot3DDefinition? SelectedScatterPlot3D
    {
        get => _selectedScatterPlot3D;
        set
        {
            if (!Set(ref _selectedScatterPlot3D, value)) return;
            RemoveScatterPlot3DCommand.RaiseCanExecuteChanged();
            DuplicateScatterPlot3DCommand.RaiseCanExecuteChanged();
            RequestScatter3DRender();
            if (IsScatter3DViewActive)
                RefreshTimelineForSelectedMap();
        }
    }

    /// <summary>True while the 3D Scatter tab is open.</summary>
    public bool IsScatter3DViewActive
    {
        get => _isScatter3DViewActive;
        set
        {
            // As with the 2D tab, the timeline is refreshed on both opening and closing, and a
            // redraw is requested only on opening.
            if (!Set(ref _isScatter3DViewActive, value)) return;
            RefreshTimelineForSelectedMap();
            if (value)
                RequestScatter3DRender();
        }
    }

    /// <summary>Incremented when an open 3D Scatter tab must redraw.</summary>
    public int Scatter3DRenderRevision
    {
        get => _scatter3DRenderRevision;
        private set => Set(ref _scatter3DRenderRevision, value);
    }

    public void RequestScatter3DRender() => Scatter3DRenderRevision++;

    /// <summary>
    /// This is the same object as SelectedScatterPlot3D. The 3D view has no panes.
    /// </summary>
    public ScatterPlot3DDefinition? ActiveScatterPlot3D => SelectedScatterPlot3D;

    private void InitializeScatter3D()
    {
        AddScatterPlot3DCommand = new RelayCommand(AddScatterPlot3D);
        RemoveScatterPlot3DCommand = new RelayCommand(RemoveScatterPlot3D, () => SelectedScatterPlot3D is not null);
        DuplicateScatterPlot3DCommand = new RelayCommand(DuplicateScatterPlot3D, () => SelectedScatterPlot3D is not null);
        // InitializeScatter3D must also run before SelectedScatterPlot3D is set, because its
        // setter uses these commands.
        ScatterPlots3D.CollectionChanged += ScatterPlots3D_CollectionChanged;
    }

    private void ScatterPlots3D_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        HookScatterPlot3DEvents();
        RemoveScatterPlot3DCommand.RaiseCanExecuteChanged();
        DuplicateScatterPlot3DCommand.RaiseCanExecuteChanged();
        // There are no panes here, so only the selection is repointed when it no longer refers to
        // a listed plot.
        if (SelectedScatterPlot3D is null || !ScatterPlots3D.Contains(SelectedScatterPlot3D))
            SelectedScatterPlot3D = ScatterPlots3D.FirstOrDefault();
        MarkDirty();
        RequestScatter3DRender();
    }

    private void HookScatterPlot3DEvents()
    {
        // Detaching and rehooking follow the same two-pass rule as the 2D plots.
        foreach (var old in _hookedScatterPlots3D.Where(p => !ScatterPlots3D.Contains(p)).ToList())
        {
            old.PropertyChanged -= ScatterPlot3D_PropertyChanged;
            _hookedScatterPlots3D.Remove(old);
        }

        foreach (var p in ScatterPlots3D)
        {
            p.PropertyChanged -= ScatterPlot3D_PropertyChanged;
            p.PropertyChanged += ScatterPlot3D_PropertyChanged;
            if (!_hookedScatterPlots3D.Contains(p)) _hookedScatterPlots3D.Add(p);
            CaptureScatterSnapshot(p);
        }
    }

    private void ScatterPlot3D_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RecordScatterEdit(sender, e.PropertyName, "3D scatter");
        MarkDirty();
        RequestScatter3DRender();
        // The is-pattern binds tighter than &&, so the timeline is rebuilt only for one of the
        // four channel properties and only while the 3D tab is open.
        if (e.PropertyName is nameof(ScatterPlot3DDefinition.XChannelId)
                or nameof(ScatterPlot3DDefinition.YChannelId)
                or nameof(ScatterPlot3DDefinition.ZChannelId)
                or nameof(ScatterPlot3DDefinition.ColorChannelId)
            && IsScatter3DViewActive)
            RefreshTimelineForSelectedMap();
    }

    private List<string> GetScatter3DTimelineTokens()
    {
        var tokens = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the selected 3D plot contributes channels, added in the order color, Z, Y, X.
        // Case-insensitive duplicates are dropped.
        var p = SelectedScatterPlot3D;
        if (p is not null)
        {
            AddUsedChannel(p.ColorChannelId, seen, tokens);
            AddUsedChannel(p.ZChannelId, seen, tokens);
            AddUsedChannel(p.YChannelId, seen, tokens);
            AddUsedChannel(p.XChannelId, seen, tokens);
        }
        return tokens;
    }

    private void AddScatterPlot3D()
    {
        // The defaults mirror the 2D case: axes from the active grid, and a name from count + 1.
        var plot = new ScatterPlot3DDefinition
        {
            Name = $"3D Plot {ScatterPlots3D.Count + 1}",
            XChannelId = ActiveGrid.AxisX?.ChannelId,
            YChannelId = ActiveGrid.AxisY?.ChannelId
        };
        ScatterPlots3D.Add(plot);
        CommitScatterPlots3DToWorkspace();
        SelectedScatterPlot3D = plot;
        StatusText = $"Added 3D scatter plot: {plot.Name}";
    }

    private void DuplicateScatterPlot3D()
    {
        var current = SelectedScatterPlot3D;
        if (current is null)
            return;
        // The color channel and its range are copied as well as the three axes.
        var copy = new ScatterPlot3DDefinition
        {
            Name = current.Name + " copy",
            XChannelId = current.XChannelId,
            YChannelId = current.YChannelId,
            ZChannelId = current.ZChannelId,
            ColorChannelId = current.ColorChannelId,
            XAutoScale = current.XAutoScale,
            YAutoScale = current.YAutoScale,
            ZAutoScale = current.ZAutoScale,
            ColorAutoScale = current.ColorAutoScale,
            XMin = current.XMin,
            XMax = current.XMax,
            YMin = current.YMin,
            YMax = current.YMax,
            ZMin = current.ZMin,
            ZMax = current.ZMax,
            ColorMin = current.ColorMin,
            ColorMax = current.ColorMax,
            PointSize = current.PointSize
        };
        ScatterPlots3D.Add(copy);
        CommitScatterPlots3DToWorkspace();
        SelectedScatterPlot3D = copy;
        StatusText = $"Duplicated 3D scatter plot: {current.Name}";
    }

    private void RemoveScatterPlot3D()
    {
        var selected = SelectedScatterPlot3D;
        if (selected is null)
            return;
        // The collection handler selects the first remaining 3D plot when the removed one was
        // selected.
        ScatterPlots3D.Remove(selected);
        CommitScatterPlots3DToWorkspace();
        StatusText = $"Removed 3D scatter plot: {selected.Name}";
    }

    private void CommitScatterPlots3DToWorkspace()
    {
        if (Workspace is null)
            return;
        // As in the 2D case, the workspace gets a new collection holding the same plot objects.
        Workspace.ScatterPlots3D = new ObservableCollection<ScatterPlot3DDefinition>(ScatterPlots3D);
    }

    private void RefreshScatterPlots3DFromWorkspace()
    {
        // This uses the same detach, reload and reattach pattern as the 2D plots, so loading is
        // not marked as an edit.
        ScatterPlots3D.CollectionChanged -= ScatterPlots3D_CollectionChanged;
        try
        {
            ScatterPlots3D.Clear();
            if (Workspace?.ScatterPlots3D is { } plots)
            {
                foreach (var plot in plots)
                    ScatterPlots3D.Add(plot);
            }
        }
        finally
        {
            ScatterPlots3D.CollectionChanged += ScatterPlots3D_CollectionChanged;
        }

        HookScatterPlot3DEvents();
        // After reload the selection is the first plot, or null when the workspace has none.
        SelectedScatterPlot3D = ScatterPlots3D.FirstOrDefault();
        RemoveScatterPlot3DCommand.RaiseCanExecuteChanged();
        DuplicateScatterPlot3DCommand.RaiseCanExecuteChanged();
        RequestScatter3DRender();
    }
}
