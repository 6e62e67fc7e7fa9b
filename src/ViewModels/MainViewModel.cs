/*
 * Handles the wideband time-delay alignment tools for the main view model: it watches time-channel
 * edits and builds the inputs the delay solver needs. GetAlignmentInputs takes one edge row or
 * column of the active grid's compare-map layer and walks the prepared log row by row for RPM,
 * load and lambda samples. BuildAlignmentCurves, AutoFitDelayMs and MedianRpmRate all start from
 * those inputs. The DelayAlign* commands pick a channel through ResolveDelayChannel, change it,
 * push an undo entry (except DelayAlignAccept) and return a MapOpResult with a state snapshot.
 * SetAxis edits an axis while keeping the form axes and the workspace axes in step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Microsoft.Win32;
using WorkspaceDefinition = FuelMapTuner.Models.Workspace.WorkspaceDefinition;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    private bool _editAxesAfterPaste;

    private bool _isBusy;

    private int _busyDepth;

    private const bool SmoothIgnoreZeros = true;

    private const int SmoothWindow = 2;

    /// <summary>
    /// Raw parsed log. Alignment needs it: GetAlignmentInputs returns null while it is unset. Its
    /// rows are read by the same index as the prepared log's rows when a CSV column is found for
    /// the lambda channel.
    /// </summary>
    private CsvLog _csvLog;

    private DataGrid? _grid;

    private bool _gridRefreshDeferred;

    private bool _suppressGridSelectionTracking;

    private bool _suppressDisplayedMapRefresh;

    private bool _suppressWorkspaceSelectionSync;

    private bool _workspaceDesignerOpen;

    private WorkspaceDefinition _attachedWorkspace;

    private bool _isRefreshingAvailability;

    private HashSet<string> _availableFieldsBuilder;

    private bool _isRefreshingGridDisplay;

    private bool _isRefreshingTimeline;

    private bool _isRebuildingGrid;

    private ObservableCollection<MapDefinition> _attachedWorkspaceMaps;

    private AxisDefinition _attachedAxisX;

    private AxisDefinition _attachedAxisY;

    private string _savedConfigSignature;

    private DispatcherTimer _recomputeTimer;

    private DispatcherTimer _channelListRefreshTimer;

    /// <summary>
    /// While true, time-channel edits still mark the project dirty but skip the channel-list
    /// refresh, prepared-row invalidation and map recompute.
    /// </summary>
    private bool _channelEditSessionActive;

    private string? _controllerMapId;

    private bool _isComputing;

    private bool _isRecomputingMaps;

    private bool _isNormalizingMapDefinition;

    private CellViewModel? _timelineCursorCell;

    private DispatcherTimer _heatmapTimer;

    private double _heatmapMin;

    private double _heatmapMax;

    private bool _heatmapHasRange;

    private MapAction _selectedAction;

    private bool _availableFieldsChangedDuringRefresh;

    private CustomFilterDefinition _selectedCustomFilter;

    private MathChannelDefinition _selectedMathChannel;

    private TimeChannelDefinition _selectedTimeChannel;

    private string _selectedMapLayer;

    private string _mapToolTargetMapId;

    private string _map3DTopMapId;

    private string _map3DBottomMapId;

    private bool _timelineHasData;

    private int _mapDisplayRevision;

    private bool _isGridReadOnly;

    private MapDefinition? _selectedWorkspaceMap;

    private SignalMapping? _selectedSignalMapping;

    private string? _currentConfigPath;

    private bool _isDirty;

    private string? _loadedCsvPath;

    private string? _loadedLogNames;

    private readonly PreparedLogCache _preparedLogCache;

    private const int MaxGridRefreshDeferrals = 5;

    private int _gridRefreshDeferralCount;

    private const int GridXOffset = 1;

    private (int x0, int x1, int y0, int y1)? _toolRegionOverride;

    private bool _enforcingLoadAxis;

    private bool _restoringToolTarget;

    private string? _toolTargetOverride;

    private bool _enforcingReportRole;

    private int _graphRenderRevision;

    private bool _isDataGraphViewActive;

    /// <summary>
    /// Uses the ordinal comparer, so channel names that differ only in case are kept as separate
    /// entries.
    /// </summary>
    private Dictionary<string, (string Units, string Transform)> _channelMeta =

        new(StringComparer.Ordinal);

    public const string OtherSignalsCategory = "Other signals";

    public const string MathCategory = "Math & delay channels";

    public const string LogColumnsCategory = "Other log columns";

    /// <summary>
    /// Cleared to null when a delay is accepted, just before a graph render is requested.
    /// </summary>
    private Dictionary<string, (double Min, double Max)> _graphStats;

    private string _gridRowsGridId;

    private GridDefinition? _designerGrid;

    private const double GridCellHorizontalPad = 9;

    private const double GridHeaderHorizontalPad = 9;

    private const double GridRowHeaderHorizontalPad = 13;

    private const double GridRowVerticalPad = 4;

    private double _gridCellWidth;

    private double _gridRowHeaderWidth;

    private const double MapBaseFontSize = 12;

    private HealthRuleDefinition _selectedHealthRule;

    private HealthScan.Result? _lastHealthScan;

    private bool _isLicenseBannerVisible;

    private bool _isRenewalWallVisible;

    private const string StorageFailureText =

        "We couldn't save your licence to this machine, so it will need activating again next launch. Check that %LocalAppData% is writable and that the disk isn't full.";

    private bool _pendingProjectSwitchPrompt;

    private MacroDefinition? _recording;

    private bool _macroPlaying;

    private MacroDefinition? _recordInto;

    private int _recordInsertAt;

    private int _mapSelectionRevision;

    public const string NoChannel = "(none)";
    private ScatterPlotDefinition _selectedScatterPlot;

    private ScatterPlotDefinition _paneAPlot;

    private ScatterPlotDefinition _paneBPlot;

    private bool _isScatterViewActive;

    private int _scatterRenderRevision;

    private ScatterPlot3DDefinition? _selectedScatterPlot3D;

    private bool _isScatter3DViewActive;

    private int _scatter3DRenderRevision;

    private string? _profileNamingPath;

    private string? _pendingLoadNote;

    private bool _conversionOffered;
    public const string TimeSignalId = "TIME";

    private DispatcherTimer? _snapshotTimer;
    public const string NewConfigChoice = "\u0001new";

    private RelayCommand? _newConfigCommand;
    private Dictionary<string, Dictionary<string, double?>[,]>? _manualEditSnap;


    /// <summary>
    /// Attaches the handler to each non-null channel in TimeChannels as it is now. Channels added
    /// later are only hooked when this is called again.
    /// </summary>
    public void HookTimeChannelEvents()
    {
        foreach (var t in TimeChannels)
        {
            if (t == null) continue;
            t.PropertyChanged -= TimeChannel_PropertyChanged; // No duplicate when called more than once
            t.PropertyChanged += TimeChannel_PropertyChanged;
        }
    }


    /// <summary>
    /// Kind is in both groups, so a kind change both rebuilds the alignment list and marks the
    /// project dirty. A ShowAlignmentPanel change only rebuilds the list; DelayAlignShow marks
    /// dirty itself.
    /// </summary>
    private void TimeChannel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TimeChannelDefinition.ShowAlignmentPanel) ||
            e.PropertyName == nameof(TimeChannelDefinition.Kind)) // Menu follows the panel
        {
            RefreshAlignmentChannels();
        }

        if (e.PropertyName == nameof(TimeChannelDefinition.OutputChannelName) ||
            e.PropertyName == nameof(TimeChannelDefinition.OutputMatchesSource) ||
            e.PropertyName == nameof(TimeChannelDefinition.SourceChannelId) ||
            e.PropertyName == nameof(TimeChannelDefinition.Enabled) ||
            e.PropertyName == nameof(TimeChannelDefinition.Kind))
        {
            MarkDirty();
            // While the editing session is open the row is put away; don't
            // rebuild it mid-edit (it re-joins on close). Skip the recompute
            // too — nothing should change map values while editing.
            if (!_channelEditSessionActive)
            {
                ScheduleChannelListRefresh(400);
                InvalidatePreparedRows();
                ScheduleRecomputeMaps(200, "unknown");
            }
        }
    }


    /// <summary>
    /// Rebuilt from scratch each call, in TimeChannels order. Only TimeDelay channels whose
    /// alignment panel is shown are listed.
    /// </summary>
    public void RefreshAlignmentChannels()
    {
        AlignmentChannels.Clear();
        foreach (var t in TimeChannels)
        {
            if (t == null || t.Kind != TimeChannelKind.TimeDelay || !t.ShowAlignmentPanel) continue;
            AlignmentChannels.Add(t);
        }
    }


    /// <summary>
    /// Returns null when any precondition fails: no channel, no compare map, no source channel or
    /// no log. It also returns null when either axis has fewer than two breakpoints, or when the
    /// grid has fewer rows than Y breakpoints or its first row has fewer cells than X breakpoints.
    /// </summary>
    private AlignmentInputs? GetAlignmentInputs(TimeChannelDefinition ch)
    {
        if (ch == null || string.IsNullOrWhiteSpace(ch.AlignmentMapId)
                       || string.IsNullOrWhiteSpace(ch.SourceChannelId) || _csvLog == null) return null;

        var axX = ActiveGrid.AxisX.Breakpoints;
        var axY = ActiveGrid.AxisY.Breakpoints;
        if (axX.Count < 2 || axY.Count < 2) return null;

        if (GridRows.Count == 0 || GridRows[0].Cells.Count < axX.Count) return null;

        if (GridRows.Count < axY.Count) return null;

        // Nothing pins RPM or load to a particular axis: detect which one the
        // map's rows (Y) carry, and whether a cell's load is high at its LOW
        // or HIGH end.
        bool rpmOnX = DetectRpmOnX();

        // RPM breakpoints become the solver's x values; the other axis is treated as load.
        var rpm = rpmOnX ? axX : axY;
        var load = rpmOnX ? axY : axX;
        var rpmKey = NormalizeKey(rpmOnX ? ActiveGrid.AxisX.ChannelId : ActiveGrid.AxisY.ChannelId);
        var loadKey = NormalizeKey(rpmOnX ? ActiveGrid.AxisY.ChannelId : ActiveGrid.AxisX.ChannelId);
        bool loadHighAtLowEnd = (rpmOnX ? ActiveGrid.AxisY : ActiveGrid.AxisX).HighLoadAtLowEnd;

        // The load range comes from the breakpoints. It is used to re-express each logged load as
        // its distance from the light-load end.
        double lmin = load.Min(), lmax = load.Max();
        double span = lmax - lmin;

        // One compare-map value per RPM breakpoint, taken along the high-load edge of the map.
        // Cells with no value in the layer become NaN.
        var values = new double[rpm.Count];
        if (rpmOnX)
        {
            // One row supplies the values; the top row is the last one when not reversed.
            var topRow = ActiveGrid.ReverseY ? 0 : GridRows.Count - 1;
            // Example: with ReverseY false and 10 rows, topRow is 9. If load is high at the low
            // end, row 0 is used instead.
            int row = loadHighAtLowEnd ? GridRows.Count - 1 - topRow : topRow;
            for (int ci = 0; ci < rpm.Count && ci < GridRows[row].Cells.Count; ci++)
                values[ci] = GridRows[row].Cells[ci].GetLayerValue(ch.AlignmentMapId) ?? double.NaN;
        }
        else
        {
            // With RPM on the rows, the high-load slice is a column: the first column when load is
            // high at the low end, otherwise the last.
            int col = loadHighAtLowEnd ? 0 : axX.Count - 1;
            for (int ri = 0; ri < rpm.Count; ri++)
            {
                // ri follows RPM breakpoint order; ReverseY flips which grid row holds breakpoint
                // ri. Rows out of range yield NaN.
                int row = ActiveGrid.ReverseY ? GridRows.Count - 1 - ri : ri;
                values[ri] = row >= 0 && row < GridRows.Count && col < GridRows[row].Cells.Count
                    ? GridRows[row].Cells[col].GetLayerValue(ch.AlignmentMapId) ?? double.NaN
                    : double.NaN;
            }
        }

        // RPM and load samples come from the prepared log, keyed by the normalized axis channel
        // ids.
        var log = EnsurePreparedLog();
        var delayKey = NormalizeKey(ch.SourceChannelId);
        var csvHeader = ResolveCsvHeader(ch.SourceChannelId); // the CSV's own column name (e.g. "Lambda")
        int n = log.Rows.Count;
        var rpmS = new double?[n];
        var loadS = new double?[n];
        var lam = new double?[n];
        for (int i = 0; i < n; i++)
        {
            var row = log.Rows[i];
            rpmS[i] = Finite(row.TryGetValue(rpmKey, out var r) ? r : null);
            var l = Finite(row.TryGetValue(loadKey, out var lv) ? lv : null);
            // Load is measured from the light-load end. Example: breakpoints 20..100 and a sample
            // of 90 give 70, or 10 when high load sits at the low end.
            loadS[i] = l == null ? null : (loadHighAtLowEnd ? lmax - l.Value : l.Value - lmin);
            // The lambda channel: use the log's own column via its signal
            // mapping when available, falling back to the parsed row.
            var v = csvHeader != null && i < _csvLog.Rows.Count
                    && _csvLog.Rows[i].TryGetValue(csvHeader, out var cv)
                ? cv
                : (row.TryGetValue(delayKey, out var rd) ? rd : null);
            // Finite turns missing, NaN, infinite or huge readings into null, so the solver sees
            // gaps rather than bad numbers.
            lam[i] = Finite(v);
        }
        // Example: a span of 80 gives 60, so only samples in the top quarter of the load range
        // count as high load.
        var loadMin = 0.75 * span; // well into the high-load band

        return new AlignmentInputs
        {
            RpmBreaks = rpm.ToArray(),
            MapFuel = values,
            Times = log.Times,
            Rpm = rpmS,
            Load = loadS,
            Lambda = lam,
            LoadMin = loadMin
        };
    }


    /// <summary>
    /// Normalized channel key of the signal mapping that stands for internalName ("rpm",
    /// "load"): its channel id, CSV column or library signal is that name. Null when none is.
    /// </summary>
    private string? FindMappedInternalName(string internalName)
    {
        // The first mapping wins. A mapping matches when its channel id, its CSV column or its
        // library signal's id normalizes to the requested name.
        var key = NormalizeKey(internalName);
        var mapping = WorkspaceSignalMappings.FirstOrDefault(m =>
            NormalizeKey(m.ChannelId) == key || NormalizeKey(m.CsvColumn) == key
            || NormalizeKey(FindSignal(m.ChannelId)?.Id ?? "") == key);
        return mapping == null ? null : NormalizeKey(mapping.ChannelId);
    }

    /// <summary>
    /// Checks run in order: the IsLoadAxis flags when exactly one axis has one, then the mapping
    /// that stands for rpm, then the one for load. Example: with no load flags, if the X channel is
    /// the rpm-mapped channel, the result is true. When nothing matches, RPM is assumed on X.
    /// </summary>
    private bool DetectRpmOnX()
    {
        var xLoad = ActiveGrid.AxisX.IsLoadAxis;
        var yLoad = ActiveGrid.AxisY.IsLoadAxis;
        if (xLoad && !yLoad) return false;
        if (yLoad && !xLoad) return true;
        var xKey = NormalizeKey(ActiveGrid.AxisX.ChannelId);
        var yKey = NormalizeKey(ActiveGrid.AxisY.ChannelId);
        var rpmKey = FindMappedInternalName("rpm");
        var loadKey = FindMappedInternalName("load");
        if (rpmKey != null && xKey == rpmKey) return true; // X is RPM
        if (rpmKey != null && yKey == rpmKey) return false; // Y is RPM
        if (loadKey != null && yKey == loadKey) return true; // Y is load
        if (loadKey != null && xKey == loadKey) return false; // X is load
        return true; // default orientation
    }


    /// <summary>
    /// Example: 1e31, NaN or infinity all give null; 14.7 passes through unchanged.
    /// </summary>
    private static double? Finite(double? v) =>
        (v is double d && double.IsFinite(d) && Math.Abs(d) < 1e30) ? d : (double?)null;


    /// <summary>
    /// A workspace mapping's CSV column overrides the channel id when it has one. Headers are
    /// compared after normalizing, ignoring case, and the header is returned in the log's own
    /// spelling. Returns null when no header matches.
    /// </summary>
    private string ResolveCsvHeader(string channelId)
    {
        if (_csvLog == null || string.IsNullOrWhiteSpace(channelId)) return null;
        // Prefer the workspace signal's own CSV column (e.g. "Lambda")
        var wanted = NormalizeKey(channelId);
        var mapping = Workspace.SignalMappings?.FirstOrDefault(m =>
            string.Equals(NormalizeKey(m.ChannelId), wanted, StringComparison.OrdinalIgnoreCase));
        if (mapping != null && !string.IsNullOrWhiteSpace(mapping.CsvColumn))
            wanted = NormalizeKey(mapping.CsvColumn);
        // Match against the log's headers in their normalized form.
        foreach (var h in _csvLog.Headers)
            if (string.Equals(NormalizeKey(h), wanted, StringComparison.OrdinalIgnoreCase))
                return h;
        return null;
    }


    /// <summary>
    /// The delay is passed to the solver in seconds. Example: 120 ms becomes 0.12. Returns null
    /// when the inputs cannot be built.
    /// </summary>
    public AlignmentCurves BuildAlignmentCurves(TimeChannelDefinition ch, double delayMs)
    {
        var a = GetAlignmentInputs(ch);
        return a == null
            ? null
            : DelayAlignmentSolver.Build(a.RpmBreaks, a.MapFuel, a.Times, a.Rpm, a.Load, a.Lambda, loadMin: a.LoadMin,
                delayMs / 1000.0);
    }


    /// <summary>
    /// Falls back to the channel's current fixed delay when no inputs exist. Otherwise the solver's
    /// result in seconds is turned into whole milliseconds. Example: 0.1234 s gives 123.
    /// </summary>
    public double AutoFitDelayMs(TimeChannelDefinition ch)
    {
        var a = GetAlignmentInputs(ch);
        return a == null
            ? ch.FixedDelayMs
            : Math.Round(DelayAlignmentSolver.AutoFitSec(a.RpmBreaks, a.MapFuel, a.Times, a.Rpm, a.Load, a.Lambda, a.LoadMin, 0.6, 0.01) *
                         1000.0);
    }


    /// <summary>
    /// Forces fixed mode and enables the channel, then rebuilds prepared rows, graph statistics and
    /// maps. No undo entry is pushed here.
    /// </summary>
    public void AcceptAlignmentDelay(TimeChannelDefinition ch, double delayMs)
    {
        if (ch == null) return;
        ch.DelayMode = TimeDelayMode.FixedMilliseconds;
        ch.FixedDelayMs = Math.Round(delayMs);
        ch.Enabled = true; // Accept is the commit; a visible-but-disabled channel changes nothing.
        InvalidatePreparedRows();
        _graphStats = null;
        RequestGraphRender();
        ScheduleRecomputeMaps(50, "Delay alignment accepted");
        MarkDirty();
    }


    /// <summary>
    /// Takes a central-difference RPM slope at each interior sample whose neighbours have RPM and
    /// whose own load is at least LoadMin. Only rising rates are kept. Example: 3000 then 3200 RPM
    /// across 0.2 time units gives 1000. Needs at least three samples, and returns 0 when no rate
    /// qualifies. For an even count, the upper middle value is returned.
    /// </summary>
    public double MedianRpmRate(TimeChannelDefinition ch)
    {
        var a = GetAlignmentInputs(ch);
        if (a == null) return 0;
        var rates = new List<double>();
        var times = a.Times;
        var rpm = a.Rpm;
        var load = a.Load;
        for (int i = 1; i < times.Count - 1; i++)
        {
            if (rpm[i - 1] == null || rpm[i + 1] == null || load[i] == null || load[i].Value < a.LoadMin) continue;
            var dt = times[i + 1] - times[i - 1];
            if (dt <= 0) continue;
            var rate = (rpm[i + 1].Value - rpm[i - 1].Value) / dt;
            if (rate > 0) rates.Add(rate);
        }
        if (rates.Count == 0) return 0;
        rates.Sort();
        return rates[rates.Count / 2];
    }


    // The one place the delay-align commands' targeting rule lives: a named
    // channel (output name or source id) / the selected TimeDelay channel /
    // the first TimeDelay channel in the project.
    private TimeChannelDefinition? ResolveDelayChannel(string? name)
    {
        // A named lookup matches any channel kind, and gives null when nothing matches instead of
        // falling back to the selection.
        if (!string.IsNullOrWhiteSpace(name))
            return TimeChannels.FirstOrDefault(t =>
                string.Equals(t.OutputChannelName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t.SourceChannelId, name, StringComparison.OrdinalIgnoreCase));
        if (SelectedTimeChannel?.Kind == TimeChannelKind.TimeDelay) return SelectedTimeChannel;
        return TimeChannels.FirstOrDefault(t => t.Kind == TimeChannelKind.TimeDelay);
    }


    /// <summary>
    /// A disabled channel counts as no delay. A non-fixed mode gives null because no single
    /// millisecond value applies.
    /// </summary>
    private double? EffectiveDelayMs(TimeChannelDefinition ch)
    {
        if (!ch.Enabled) return 0;
        return ch.DelayMode != TimeDelayMode.FixedMilliseconds ? null : ch.FixedDelayMs;
    }


    /// <summary>
    /// Any failure while building curves gives null, so a state query never throws. The correlation
    /// is rounded to three decimals.
    /// </summary>
    private double? AlignmentQuality(TimeChannelDefinition ch, double ms)
    {
        try
        {
            var curves = BuildAlignmentCurves(ch, ms);
            return curves == null || !double.IsFinite(curves.Correlation) ? null : Math.Round(curves.Correlation, 3);
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// The fit is always measured at the channel's fixed delay, whether or not the channel is
    /// enabled or in fixed mode.
    /// </summary>
    public object DelayAlignState()
    {
        var ch = ResolveDelayChannel(null);
        if (ch == null) return new { found = false };
        return new
        {
            found = true,
            panelVisible = ch.ShowAlignmentPanel,
            fixedMs = ch.FixedDelayMs,
            delayMs = EffectiveDelayMs(ch),
            control = ch.ShowAlignmentPanel ? "tuner-slider" : "fixed-field",
            mode = ch.DelayMode.ToString(),
            compareMapId = ch.AlignmentMapId,
            fit = AlignmentQuality(ch, ch.FixedDelayMs),
            sourceChannelId = ch.SourceChannelId,
            enabled = ch.Enabled
        };
    }


    /// <summary>
    /// A disabled channel contributes no delay (see EffectiveDelayMs), so its edits skip the
    /// recompute.
    /// </summary>
    private void RecomputeIfEnabled(TimeChannelDefinition ch, string reason)
    {
        if (!ch.Enabled) return;
        InvalidatePreparedRows();
        ScheduleRecomputeMaps(50, reason);
    }


    public MapOpResult DelayAlignShow(bool show, string? name = null)
    {
        var ch = ResolveDelayChannel(name);
        if (ch == null) return Fail("No TimeDelay channel to align — create a Wideband O2 delay channel first.");
        // Undo is only recorded when visibility actually changes; the project is marked dirty
        // either way.
        var before = ch.ShowAlignmentPanel;
        ch.ShowAlignmentPanel = show; // PropertyChanged rebuilds AlignmentChannels.
        RefreshAlignmentChannels();
        // Showing the tuner also selects the channel, so the panel opens on it.
        if (show) SelectedTimeChannel = ch;
        if (before != show)
        {
            UndoHistory.Push(show ? "show delay tuner" : "hide delay tuner",
                () => {
                    ch.ShowAlignmentPanel = before;
                    RefreshAlignmentChannels();
                },
                () => {
                    ch.ShowAlignmentPanel = show;
                    RefreshAlignmentChannels();
                });
        }
        MarkDirty();
        return OkResult($"Delay-alignment tuner {(show ? "shown" : "hidden")}.", DelayAlignState());
    }


    public MapOpResult DelayAlignSet(double ms, string? name = null)
    {
        var ch = ResolveDelayChannel(name);
        if (ch == null) return Fail("No TimeDelay channel to align.");
        // Example: 742.6 clamps to 600 and 123.4 rounds to 123; negative input gives 0.
        var v = Math.Round(Math.Clamp(ms, 0, 600));
        var before = ch.FixedDelayMs;
        // The mode is saved too, so undo restores the mode that was set before the slider forced
        // fixed mode.
        var beforeMode = ch.DelayMode;
        // A slider is FIXED evidence: force the mode (a mode left on RpmVariable
        // would silently ignore the send).
        ch.DelayMode = TimeDelayMode.FixedMilliseconds;
        ch.FixedDelayMs = v;
        RecomputeIfEnabled(ch, "Delay slider set");
        UndoHistory.Push("set delay",
            () => {
                ch.FixedDelayMs = before;
                ch.DelayMode = beforeMode;
                RecomputeIfEnabled(ch, "undo delay");
            },
            () => {
                ch.FixedDelayMs = v;
                ch.DelayMode = TimeDelayMode.FixedMilliseconds;
                RecomputeIfEnabled(ch,
                    "redo delay");
            });
        MarkDirty();
        return OkResult($"Delay slider → {v} ms{(ch.Enabled ? " (applied)" : " (accept to apply)")}.",
            DelayAlignState());
    }


    public MapOpResult DelayAlignSetCompareMap(string map, string? name = null)
    {
        var ch = ResolveDelayChannel(name);
        if (ch == null) return Fail("No TimeDelay channel to align.");
        // Only the compare map changes. Nothing is recomputed, since the map only feeds the
        // alignment curves.
        var m = ResolveMap(map);
        if (m == null) return Fail($"No map '{map}'. Maps: {MapList()}");
        var before = ch.AlignmentMapId;
        ch.AlignmentMapId = m.MapId;
        UndoHistory.Push("set delay compare map",
            () => { ch.AlignmentMapId = before; },
            () => { ch.AlignmentMapId = m.MapId; });
        MarkDirty();
        return OkResult($"Compare map → {m.Name}.", DelayAlignState());
    }


    public MapOpResult DelayAlignAutofit(string map, string? name = null)
    {
        var ch = ResolveDelayChannel(name);
        if (ch == null) return Fail("No TimeDelay channel to align.");
        if (!string.IsNullOrWhiteSpace(map))
        {
            var m = ResolveMap(map);
            if (m == null) return Fail($"No map '{map}'. Maps: {MapList()}");
            ch.AlignmentMapId = m.MapId; // else the channel's own compare map
        }
        // Either the map argument or the channel's existing compare map must be set, because
        // GetAlignmentInputs returns null without one.
        if (string.IsNullOrWhiteSpace(ch.AlignmentMapId))
            return Fail("Pick a compare map first (delay_align_set_compare_map or pass map).");
        var before = ch.FixedDelayMs;
            var beforeMode = ch.DelayMode;
        // The solver result is clamped to the same 0 to 600 ms range as the slider.
        var fitted = Math.Round(Math.Clamp(AutoFitDelayMs(ch), 0, 600));
        ch.DelayMode = TimeDelayMode.FixedMilliseconds;
        ch.FixedDelayMs = fitted;
        // Quality is measured at the fitted delay after it is stored, for the result message.
        var quality = AlignmentQuality(ch, fitted);
        RecomputeIfEnabled(ch, "Auto-fit delay");
        UndoHistory.Push("auto-fit delay",
            () => {
                ch.FixedDelayMs = before;
                ch.DelayMode = beforeMode;
                RecomputeIfEnabled(ch, "undo autofit");
            },
            () => {
                ch.FixedDelayMs = fitted;
                ch.DelayMode = TimeDelayMode.FixedMilliseconds;
                RecomputeIfEnabled(ch, "redo autofit");
            });
        MarkDirty();
        return OkResult($"Auto-fit → {fitted} ms (fit {quality?.ToString() ?? "n/a"}). Accept to apply.",
            new { fitMs = fitted, fit = quality });
    }


    public MapOpResult DelayAlignAccept(string? name = null)
    {
        var ch = ResolveDelayChannel(name);
        if (ch == null) return Fail("No TimeDelay channel to align.");
        // Uses whatever fixed delay is stored now, from the slider or auto-fit.
        // AcceptAlignmentDelay pushes no undo entry.
        AcceptAlignmentDelay(ch, ch.FixedDelayMs); // enables + recomputes + marks dirty
        return OkResult($"Accepted — {ch.FixedDelayMs:0} ms applied and channel enabled.",
            new { delayMs = EffectiveDelayMs(ch), enabled = ch.Enabled });
    }


    // ---- Axes & signal mappings ------------------------------------------------


    public object AxesAndSignalsState() => new
    {
        x = new { channelId = Workspace.AxisX.ChannelId, units = Workspace.AxisX.Units, decimalPlaces = Workspace.AxisX.DecimalPlaces, breakpoints = Workspace.AxisX.Breakpoints.ToArray() },
        y = new { channelId = Workspace.AxisY.ChannelId, units = Workspace.AxisY.Units, decimalPlaces = Workspace.AxisY.DecimalPlaces, breakpoints = Workspace.AxisY.Breakpoints.ToArray() },
        reverseY = Workspace.ReverseYAxis,
        signals = WorkspaceSignalMappings.Select(s => new { signalId = s.ChannelId, logColumn = s.CsvColumn, units = s.Units }).ToArray()
    };


    /// <summary>Set an axis's channel, units, and/or breakpoints — the same fields as the X/Y Columns &amp; Units tab. Breakpoints are comma/space separated numbers; bad input fails cleanly and changes nothing.</summary>
    public MapOpResult SetAxis(string axis, string? channel, string? breakpoints, string? units)
    {
        // The axis name is trimmed and case-insensitive: "x", "xaxis", "y" and "yaxis" are
        // accepted.
        var key = (axis ?? "").Trim().ToLowerInvariant();
        bool yAxis = key is "y" or "yaxis";
        if (!yAxis && key is not ("x" or "xaxis")) return Fail("axis must be 'x' or 'y'.");
        var form = yAxis ? AxisY : AxisX; // the axes the UI edits (one set)
        var ws = yAxis ? Workspace.AxisY : Workspace.AxisX; // ...and what the grid/workspace renders (another — keep in step)
        var beforeSel = form.SelectedColumn; var beforeBp = form.BreakpointsText; var beforeUnits = form.Units;
        var beforeChan = ws.ChannelId; var beforeWsUnits = ws.Units;
        // A null argument leaves that field as it was. Channel and units are written to both the
        // form axis and the workspace axis.
        if (channel != null) { form.SelectedColumn = channel; ws.ChannelId = channel; }
        if (units != null) { form.Units = units; ws.Units = units; }
        if (breakpoints != null) form.BreakpointsText = breakpoints;
        // The breakpoint text is parsed even when none was passed, so text that is already invalid
        // also fails here.
        var bps = form.ParseBreakpoints(out var err); // validates the breakpoint text
        if (err != null)
        {
            // Restores all five saved values, so nothing is applied to the workspace on failure.
            form.SelectedColumn = beforeSel; form.BreakpointsText = beforeBp; form.Units = beforeUnits; // nothing changed
            ws.ChannelId = beforeChan; ws.Units = beforeWsUnits;
            return Fail($"Axis breakpoints invalid: {err}");
        }
        ApplyWorkspaceDesignerChanges(); // propagate to the workspace the grid/axis tab read
        var afterSel = form.SelectedColumn; var afterBp = form.BreakpointsText; var afterUnits = form.Units;
        var afterChan = ws.ChannelId; var afterWsUnits = ws.Units;
        // Undo and redo each write back all five fields and re-apply the designer changes, so form
        // and workspace stay in step.
        void Apply(string sel, string bp, string un, string cid, string wu) { form.SelectedColumn = sel; form.BreakpointsText = bp; form.Units = un; ws.ChannelId = cid; ws.Units = wu; ApplyWorkspaceDesignerChanges(); }
        UndoHistory.Push($"edit {(yAxis ? "Y" : "X")} axis", () => Apply(beforeSel, beforeBp, beforeUnits, beforeChan, beforeWsUnits), () => Apply(afterSel, afterBp, afterUnits, afterChan, afterWsUnits));
        return OkResult($"Set {(yAxis ? "Y" : "X")} axis — channel '{ws.ChannelId}', {bps.Count} breakpoints.", null);
    }
}
