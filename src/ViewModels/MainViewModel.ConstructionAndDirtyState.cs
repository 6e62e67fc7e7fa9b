/*
 * Holds the main view model's state fields and bindable lists, wires its commands and
 * collection-change handlers, and tracks whether the config has unsaved changes. Dirty tracking
 * has two layers. MarkDirty sets the IsDirty flag unless tracking is suppressed.
 * HasUnsavedConfigChanges compares an XML serialization of the full current config with the
 * signature stored when a config was last loaded or saved. CSV state flows from the loaded log:
 * RefreshCsvStateFromLog rebuilds the header map and header list, or clears all log state when
 * there is no log. EnsurePreparedLog hands the channels, mappings and time factor to a cache that
 * InvalidatePreparedRows resets.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using System.Xml.Serialization;
using System.Windows.Threading;
using Microsoft.Win32;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using WF = FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel : NotifyBase
    {
        /// <summary>Cell filter settings.</summary>
        private CellFilterSettings _cellFilters = NewCellFilters();

        /// <summary>Smart Fill tuning.</summary>
        private SmartFillSettings _smartFill = new SmartFillSettings();

        private string _busyText = "";
        private string _busyDetail = "";
        private double _mapAdjustStep = 1.0;
        /// <summary>
        /// Filled by RefreshCsvStateFromLog: maps each NormalizeKey(header) to the header text as
        /// it appears in the log, and when two headers normalize to the same key the earlier one is
        /// kept.
        /// </summary>
        private Dictionary<string, string> _csvHeaderMap = new();
        private string _gridColumnLayoutKey = "";
        private List<(int, int)> _retainedGridSelection = new();
        private readonly List<WF.MapDefinition> _hookedMaps = new();
        private readonly List<CustomFilterDefinition> _hookedCustomFilters = new();
        /// <summary>
        /// Records which map actions currently carry a MapAction_PropertyChanged subscription, so
        /// HookMapActionEvents can unsubscribe actions that have left MapActions.
        /// </summary>
        private readonly List<MapAction> _hookedMapActions = new();
        /// <summary>
        /// Runs as a field initializer, so the user settings are loaded before any line of the
        /// constructor body executes.
        /// </summary>
        private readonly UserSettings _userSettings = UserSettings.Load();
        private string _recomputeReason = "unknown";
        private readonly ScopedFlag _recomputeSuppressed = new();
        private readonly List<TimelineSeriesData> _timelineSeries = new();
        private readonly List<double> _timelineTimes = new();
        private readonly List<TimelineSnapshot> _timelineSnapshots = new();
        private readonly List<CellViewModel> _timelineTailCells = new();
        private readonly List<CellViewModel> _timelineCursorPath = new();
        /// <summary>
        /// Six brushes for timeline series.
        /// </summary>
        private readonly Brush[] _timelinePalette =
        {
            Brushes.DodgerBlue, Brushes.OrangeRed, Brushes.ForestGreen,
            Brushes.Goldenrod, Brushes.MediumPurple, Brushes.Teal
        };

        public ObservableCollection<string> CsvHeaders { get; } = new();
        public ObservableCollection<string> AvailableFields { get; } = new();
        /// <summary>Every field a log cell or condition values axis can read — the columns in the
        /// loaded log plus math channels.</summary>
        public ObservableCollection<string> LogColumnFields { get; } = new();
        /// <summary>Every map's <c>MapId</c>, for the Action Target combo box.</summary>
        public ObservableCollection<string> ActionTargetMapIds { get; } = new();
        /// <summary>Actions added this session.</summary>
        public ObservableCollection<MapAction> MapActions { get; } = new();

        public AxisConfigViewModel AxisX { get; } = new();
        public AxisConfigViewModel AxisY { get; } = new();
        public ObservableCollection<CustomFilterDefinition> CustomFilters { get; } = new();
        public ObservableCollection<MathChannelDefinition> MathChannels { get; } = new();
        public ObservableCollection<TimeChannelDefinition> TimeChannels { get; } = new();
        public ObservableCollection<TimeChannelDefinition> AlignmentChannels { get; } = new();
        /// <summary>
        /// Enum.GetValues returns every TimeChannelKind value as an Array, ready to bind as combo
        /// box items; the next line does the same for TimeDelayMode.
        /// </summary>
        public Array TimeChannelKinds { get; } = Enum.GetValues(typeof(TimeChannelKind));
        public Array TimeDelayModes { get; } = Enum.GetValues(typeof(TimeDelayMode));

        /// <summary>Pickable time units for the log's time column. "" = auto-detect.</summary>
        public List<TimeUnitOption> TimeUnitOptions { get; } = new()
        {
            new TimeUnitOption("", "Auto (from the log)"),
            new TimeUnitOption("s", "seconds"),
            new TimeUnitOption("ms", "milliseconds"),
            new TimeUnitOption("us", "microseconds")
        };
        public List<string> FormulaOperators { get; } = new() { "+", "-", "*", "/", "(", ")" };
        public List<string> FormulaFunctions { get; } = new()
        {
            "Abs(", "Sqrt(", "Round(", "Floor(", "Ceil(", "Sin(", "Cos(", "Log(", "Pow(", "IIF("
        };
        public ObservableCollection<WF.MapDefinition> WorkspaceMaps { get; } = new();
        public ObservableCollection<WF.MapDefinition> EditableWorkspaceMaps { get; } = new();
        /// <summary>Grouped map choices for the combo boxes in the Map Tools tab.</summary>
        public ObservableCollection<MapToolTargetOption> MapToolTargetOptions { get; } = new();
        /// <summary>One grouped list of every map. Used by the 3D map selector.</summary>
        public ObservableCollection<MapToolTargetOption> Map3DMapOptions { get; } = new();
        public ObservableCollection<WF.SignalMapping> WorkspaceSignalMappings { get; } = new();
        /// <summary>
        /// The enum values are cast into typed lists so bindings see MapSourceKind and
        /// MapReportRole items rather than an untyped Array.
        /// </summary>
        public List<WF.MapSourceKind> AllMapSources { get; } = Enum.GetValues(typeof(WF.MapSourceKind)).Cast<WF.MapSourceKind>().ToList();
        public List<WF.MapReportRole> AllMapReportRoles { get; } = Enum.GetValues(typeof(WF.MapReportRole)).Cast<WF.MapReportRole>().ToList();
        /// <summary>Symbol choices for the Workspace Designer's Symbol picker.</summary>
        public List<string> AvailableIcons { get; } = new()
        {
            "\uE8D4", "\uE74E", "\uE8A5", "\uE8C8", "\uE77F", "\uE759",
            "\uE7FD", "\uE8CB", "\uE9CE", "\uE946", "\uE70F", "\uE8B8"
        };
        /// <summary>Decimal-place choices for a map's Decimals combo box.</summary>
        public List<int> AvailableDecimalPlaces { get; } = new List<int> { 0, 1, 2, 3 };
        /// <summary>How a custom cell formula treats a null or missing result.</summary>
        public List<WF.FormulaNullHandling> AvailableFormulaNullHandling { get; } =
            Enum.GetValues<WF.FormulaNullHandling>().ToList();

        private WF.WorkspaceDefinition _workspace = new WF.WorkspaceDefinition();

        public ObservableCollection<TimelineReadoutItemViewModel> TimelineReadoutItems { get; } =
            new ObservableCollection<TimelineReadoutItemViewModel>();
        private string _timelineStatusText = "Load a CSV file to show timeline data.";
        private int _timelineCursorIndex = -1; // -1 = the log's end

        public ObservableCollection<GridRowViewModel> GridRows { get; } = new();
        private string _statusText = "";
        /// <summary>
        /// While this flag is active, MarkDirty and MarkMapContentsDirty return without touching
        /// IsDirty.
        /// </summary>
        private readonly ScopedFlag _dirtySuppressed = new();

        private readonly List<string> _loadedCsvPaths = new();
        public ObservableCollection<GraphChannelRow> GraphChannels { get; } = new();

        private readonly FormulaEvaluator _formulas = new();
        private double _deltaApplyGain = 1.0;
        private double _deltaApplyClampPositivePercent = 30;
        private double _deltaApplyClampNegativePercent = 30;

        /// <summary>
        /// Cell grids keyed by grid id with case-insensitive lookup, so "grid0" and "Grid0" find
        /// the same entry.
        /// </summary>
        private readonly Dictionary<string, CellViewModel[,]> _gridCells = new(StringComparer.OrdinalIgnoreCase);
        private string _displayGridId = "Grid0";
        private readonly Stack<string> _gridScope = new();
        public ObservableCollection<WF.GridDefinition> DesignerGrids { get; } = new();
        /// <summary>
        /// Keyed case-insensitively, like _gridCells. The next dictionary uses the same comparer.
        /// </summary>
        private readonly Dictionary<string, string> _mapGridAtBuild = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (string, string, List<double>, List<double>, bool)> _gridAxesAtBuild = new(StringComparer.OrdinalIgnoreCase);
        public double GridRowHeight { get; private set; } = 20;
        /// <summary>
        /// Starts at the index of the 1.0 entry in MapZoomSteps. Array.IndexOf gives -1 if no entry
        /// equals exactly 1.0.
        /// </summary>
        private int _mapZoomIndex = Array.IndexOf(MapZoomSteps, 1.0);
        public ObservableCollection<HealthRuleDefinition> HealthRules { get; } = new();

        private readonly Dictionary<HealthRuleDefinition, Dictionary<string, object>> _healthEditSnap = new();
        /// <summary>
        /// Captures the dispatcher of the thread that constructs this view model.
        /// </summary>
        private readonly Dispatcher _licenseDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Each new instance gets a fresh GUID in "D" format: 32 hex digits in hyphenated groups.
        /// </summary>
        private string _projectId = Guid.NewGuid().ToString("D");
        private string _projectName = "Untitled";
        private bool _isEditingAllowed = true;
        private string _licenseBannerText = "";
        private string _licenseBannerActionText = "";
        private string _licenseBannerSecondaryActionText = "";
        private string _renewalWallText = "";
        /// <summary>
        /// These start as no-op delegates, so invoking a banner action before one is assigned does
        /// nothing instead of needing a null check.
        /// </summary>
        private Action _licenseBannerAction = () => { };
        private Action _licenseBannerSecondaryAction = () => { };

        public ObservableCollection<MacroDefinition> Macros { get; } = new();
        /// <summary>Configurable macro buttons, next to Smart Fill.</summary>
        public ObservableCollection<MacroDefinition> MacroButtons { get; } = new();
        private readonly Dictionary<object, (string Group, string Prop)> _recObjects = new();
        private readonly List<INotifyPropertyChanged> _recHooked = new();
        /// <summary>
        /// A set of (Row, Col) pairs, so each map cell appears at most once however often it is
        /// selected.
        /// </summary>
        private readonly HashSet<(int Row, int Col)> _selectedMapCells = new();
        private PowerTorqueSettings _powerTorque = new PowerTorqueSettings();
        /// <summary>Scatter plots — user-defined Z fields for the Scatter tab.</summary>
        public ObservableCollection<WF.ScatterPlotDefinition> ScatterPlots { get; } = new();
        public ObservableCollection<string> ScatterZFields { get; } = new();
        private readonly List<WF.ScatterPlotDefinition> _hookedScatterPlots = new();
        private int _scatterPaneCount = 1;
        /// <summary>3D scatter plots — user-defined X/Y fields for the Scatter3D tab.</summary>
        public ObservableCollection<WF.ScatterPlot3DDefinition> ScatterPlots3D { get; } = new();
        private readonly List<WF.ScatterPlot3DDefinition> _hookedScatterPlots3D = new();
        /// <summary>Which module matched the loaded log. Empty before a log is loaded.</summary>
        public string ActiveLogProfileSummary { get; private set; } = "";
        public List<SignalMatch> UncertainSignalMatches { get; private set; } = new();

        public UndoManager UndoHistory { get; } = new(20);
        private readonly Dictionary<object, Dictionary<string, object>> _editSessionSnap = new();
        private readonly Dictionary<object, Dictionary<string, object>> _plotUndoSnap = new();

        /// <summary>
        /// The order matters. The prepared-log cache and commands are created first, then
        /// workspace, scatter and licensing setup, then the collection handlers, and only then the
        /// grid build, health rules, undo hooks, config auto-load and the first recompute.
        /// </summary>
        public MainViewModel()
        {
            // The cache shares this view model's FormulaEvaluator. It must exist before anything
            // calls EnsurePreparedLog or InvalidatePreparedRows.
            _preparedLogCache = new PreparedLogCache(_formulas);
            _smartFill.PropertyChanged += SmartFill_PropertyChanged;
            _cellFilters.PropertyChanged += CellFilters_PropertyChanged;

            // Most edit commands test IsEditingAllowed in CanExecute, so they turn off together
            // when editing is not allowed. The UI re-checks them only when RaiseCanExecuteChanged
            // is raised.
            RunActionCommand = new RelayCommand<MapAction>(RunAction, _ => IsEditingAllowed);
            AddActionCommand = new RelayCommand(AddAction, () => IsEditingAllowed);
            RemoveActionCommand = new RelayCommand(RemoveAction, () => IsEditingAllowed && SelectedAction != null);
            LoadCsvCommand = new RelayCommand(LoadCsv);
            // Closing a log is only offered while _csvLog holds a loaded log.
            CloseCsvCommand = new RelayCommand(CloseCsv, () => _csvLog != null);
            LoadConfigCommand = new RelayCommand(LoadConfig);
            SaveConfigCommand = new RelayCommand(SaveConfig);
            SaveConfigAsCommand = new RelayCommand(() => SaveConfig());
            RecomputeCommand = new RelayCommand(RecomputeMaps);
            SmoothSelectionCommand = new RelayCommand(SmoothSelection, () => IsEditingAllowed);
            InterpolateHorizontalCommand = new RelayCommand(() => InterpolateSelection(true), () => IsEditingAllowed);
            InterpolateVerticalCommand = new RelayCommand(() => InterpolateSelection(false), () => IsEditingAllowed);
            SmartFillCommand = new RelayCommand(OpenSmartFill, () => IsEditingAllowed);
            PasteMapCommand = new RelayCommand(PasteMapFromClipboard, () => IsEditingAllowed);
            InitCellMathCommands();
            CopyMapCommand = new RelayCommand(CopyMapToClipboard, () => IsEditingAllowed);
            InitializeLicensingCommands();
            OpenWorkspaceDesignerCommand = new RelayCommand(OpenWorkspaceDesigner);
            AddWorkspaceMapCommand = new RelayCommand(AddWorkspaceMap, () => IsEditingAllowed);
            RemoveWorkspaceMapCommand = new RelayCommand(RemoveWorkspaceMap, () => IsEditingAllowed && SelectedWorkspaceMap != null);
            AddSignalMappingCommand = new RelayCommand(AddSignalMapping, () => IsEditingAllowed);
            RemoveSignalMappingCommand = new RelayCommand(RemoveSignalMapping, () => IsEditingAllowed && SelectedSignalMapping != null);

            // The CollectionChanged handlers below are attached after these setup calls. Any
            // collection changes these calls make therefore do not mark the config dirty or
            // schedule refreshes.
            EnsureDefaultWorkspace();
            InitializeScatter();
            InitializeScatter3D();
            InitializeLicensing();
            AttachWorkspaceEventHandlers();
            // Adding or removing a custom filter re-hooks the filter events, marks the config
            // dirty and asks both scatter views to render again.
            CustomFilters.CollectionChanged += (_, _) =>
            {
                HookCustomFilterEvents();
                MarkDirty();
                RequestScatterRender();
                RequestScatter3DRender();
            };
            MathChannels.CollectionChanged += (_, _) =>
            {
                MarkDirty();
            };
            // A time channel change re-hooks the channel events, refreshes the alignment list and
            // marks the config dirty every time.
            TimeChannels.CollectionChanged += (_, _) =>
            {
                HookTimeChannelEvents();
                RefreshAlignmentChannels();
                MarkDirty();
                // While a channel edit session is active, the list refresh, prepared-row
                // invalidation and recompute are skipped here, so a burst of edits does not
                // trigger a rebuild for each step.
                if (!_channelEditSessionActive)
                {
                    ScheduleChannelListRefresh(400);
                    // Invalidation must come before the recompute, or the recompute could reuse
                    // prepared rows built with the old time channels.
                    InvalidatePreparedRows();
                    ScheduleRecomputeMaps(50, "Time channel collection changed");
                }
            };
            // A map list change re-hooks the map events, rebuilds every list derived from the maps
            // (action targets, editable maps, 3D options) and re-checks whether Remove can run.
            WorkspaceMaps.CollectionChanged += (_, _) =>
            {
                HookMapEvents(WorkspaceMaps);
                RefreshActionTargetMapIds();
                RefreshEditableWorkspaceMaps();
                RefreshMap3DMapOptions();
                RemoveWorkspaceMapCommand.RaiseCanExecuteChanged();
                MarkDirty();
            };
            WorkspaceSignalMappings.CollectionChanged += (_, _) => MarkDirty();
            // This handler re-hooks the actions and updates the Remove button but does not call
            // MarkDirty. Edits to a hooked action's properties mark the config dirty through
            // MapAction_PropertyChanged.
            MapActions.CollectionChanged += (_, _) =>
            {
                HookMapActionEvents();
                RemoveActionCommand.RaiseCanExecuteChanged();
            };
            // The grid is built after all handlers are attached and before the last config is
            // auto-loaded.
            RebuildGridFromWorkspace();
            AddStandardHealthRulesIfNone();
            HookUndoRecording();
            TryAutoLoadLastConfig();
            // Queues a map recompute with delay argument 50 and reason "unknown" once construction
            // has finished.
            ScheduleRecomputeMaps(50, "unknown");
        }

        /// <summary>
        /// Keeps exactly one MapAction_PropertyChanged subscription on each action in MapActions
        /// and none on removed ones. Identity is compared by reference, so two equal-looking
        /// actions are still tracked separately.
        /// </summary>
        private void HookMapActionEvents()
        {
            // Takes a snapshot so the loops below do not read the observable collection while
            // changing the hook list.
            var actions = MapActions.ToList();
            // Finds hooked actions that are no longer in MapActions, unsubscribes them and drops
            // them from the hook list. ToList lets the loop remove from _hookedMapActions safely.
            foreach (var old in _hookedMapActions.Where(old => !actions.Any(current => ReferenceEquals(current, old))).ToList())
            {
                old.PropertyChanged -= MapAction_PropertyChanged;
                _hookedMapActions.Remove(old);
            }
            foreach (var action in actions)
            {
                // Removing the handler before adding it means an action that was already hooked
                // still ends up with a single subscription.
                action.PropertyChanged -= MapAction_PropertyChanged;
                action.PropertyChanged += MapAction_PropertyChanged;
                // Example: MapActions is [A, B] and the hook list is [A, C]. C is unhooked and
                // removed, A keeps one handler, and B is hooked and added, leaving [A, B].
                if (!_hookedMapActions.Any(old => ReferenceEquals(old, action))) _hookedMapActions.Add(action);
            }
        }

        /// <summary>Editing an action marks the config dirty.</summary>
        private void MapAction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MarkDirty();
        }

        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value);
        }

        /// <summary>The config file the displayed maps were last loaded from or saved as, or null.</summary>
        public string CurrentConfigPath { get => _currentConfigPath; private set { _currentConfigPath = value; Raise(nameof(CurrentConfigPath)); Raise(nameof(ShowGetStarted)); } }

        /// <summary>Nothing loaded and nothing open: show the first-launch welcome.</summary>
        public bool ShowGetStarted => _csvLog == null && string.IsNullOrEmpty(_currentConfigPath);

        /// <summary>Sets the dirty flag unless dirty tracking is suppressed.</summary>
        private void MarkDirty()
        {
            if (_dirtySuppressed.IsActive) return;
            IsDirty = true;
        }

        /// <summary>Marks the config dirty for a map edit, but only when that map's contents are saved.</summary>
        private void MarkMapContentsDirty(string mapId)
        {
            // A map edit counts as a config change only when suppression is off and that map's
            // contents are saved with the config.
            if (_dirtySuppressed.IsActive || !MapContentsArePersisted(mapId)) return;
            MarkDirty();
        }

        private bool MapContentsArePersisted(string mapId)
        {
            // A blank map id means any map: the edit counts if at least one map in Workspace.Maps
            // has persisted contents.
            if (string.IsNullOrWhiteSpace(mapId))
            {
                // A null Workspace or a null Maps list gives false, so nothing is marked dirty.
                return Workspace?.Maps?.Any(ShouldPersistMapContents) ?? false;
            }

            // Lookup is case-insensitive and takes the first match. An id that matches no map in
            // WorkspaceMaps gives false.
            var map = WorkspaceMaps.FirstOrDefault(m => string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase));
            return map != null && ShouldPersistMapContents(map);
        }

        /// <summary>The unsaved-changes marker.</summary>
        public bool IsDirty
        {
            get => _isDirty;
            private set => Set(ref _isDirty, value);
        }

        /// <summary>Whether the current state differs from the last loaded/saved config — what the
        /// close/new/load prompts ask, so an open-and-close with nothing changed stays silent.</summary>
        public bool HasUnsavedConfigChanges()
        {
            // While the workspace designer is open, the answer comes from the IsDirty flag alone,
            // without building a signature.
            if (_workspaceDesignerOpen) return IsDirty;
            // Otherwise the state is unsaved when the serialized current config differs from the
            // saved signature. The comparison is ordinal, so any difference in the XML text
            // counts, and opening and closing without edits reports nothing.
            return TryBuildCurrentConfigSignature(out var signature)
                ? !string.Equals(signature, _savedConfigSignature, StringComparison.Ordinal)
                : IsDirty;
        }

        /// <summary>
        /// Rebuilds the signature from the live state, then clears the flag. IsDirty becomes false
        /// even if no signature could be built.
        /// </summary>
        private void ResetDirtyTrackingToCurrentConfig()
        {
            if (TryBuildCurrentConfigSignature(out var signature))
            {
                _savedConfigSignature = signature;
            }

            IsDirty = false;
        }

        /// <summary>Resets the saved baseline from a config that is already in hand.</summary>
        private void ResetDirtyTrackingToCurrentConfig(AppConfig cfg)
        {
            // Uses the config the caller already holds, such as one just loaded or saved, instead
            // of building a new one from live state.
            _savedConfigSignature = SerializeConfig(cfg);
            IsDirty = false;
        }

        private bool TryBuildCurrentConfigSignature(out string signature)
        {
            // Each call builds and serializes the whole config, so its cost grows with the size of
            // the workspace.
            signature = SerializeConfig(BuildFullConfig());
            return true;
        }

        private static string SerializeConfig(AppConfig cfg)
        {
            // Serializes the AppConfig to an XML string. That text is the signature that
            // HasUnsavedConfigChanges compares.
            var serializer = new XmlSerializer(typeof(AppConfig));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, cfg);
                return writer.ToString();
            }
        }

        public string LoadedCsvPath
        {
            get => _loadedCsvPath;
            set => Set(ref _loadedCsvPath, value);
        }

        public IReadOnlyList<string> LoadedCsvFilePaths => _loadedCsvPaths;

        public string LoadedLogNames { get => _loadedLogNames; set => Set(ref _loadedLogNames, value); }
        private void UpdateLoadedLogNames()
        {
            // With no log paths the label is null rather than an empty "Logs: " prefix.
            if (_loadedCsvPaths.Count == 0) { LoadedLogNames = null; return; }
            // Only file names without extensions are shown. For example, paths logs/run1.csv and
            // logs/run2.csv give "Logs: run1, run2".
            LoadedLogNames = "Logs: " + string.Join(", ", _loadedCsvPaths.Select(p => Path.GetFileNameWithoutExtension(p)));
        }

        private void RefreshCsvStateFromLog()
        {
            // Raised first on both paths, because ShowGetStarted reads _csvLog.
            Raise(nameof(ShowGetStarted));
            if (_csvLog == null)
            {
                // No log loaded: all CSV-derived state is cleared instead of being rebuilt.
                ClearCsvState();
                return;
            }

            // The prepared-log cache receives the new headers before the header map and list are
            // rebuilt.
            _preparedLogCache.SetHeaders(_csvLog.Headers);
            // The map is cleared first, so keys from a previous log do not survive.
            _csvHeaderMap.Clear();
            foreach (var header in _csvLog.Headers)
            {
                var key = NormalizeKey(header);
                if (!_csvHeaderMap.ContainsKey(key))
                {
                    _csvHeaderMap[key] = header;
                }
            }

            CsvHeaders.Clear();
            foreach (var h in _csvLog.Headers) CsvHeaders.Add(h);

            // Example: a log with 1200 rows shows "CSV loaded (1200 rows)".
            LoadedCsvPath = $"CSV loaded ({_csvLog.Rows.Count} rows)";
        }

        private void ClearCsvState()
        {
            Raise(nameof(ShowGetStarted));
            // Prepared rows are dropped so nothing computed from the closed log can be reused.
            InvalidatePreparedRows();
            ClearActiveLogProfile();
            _csvHeaderMap.Clear();
            CsvHeaders.Clear();
            LoadedCsvPath = null;
            // The path list is cleared before UpdateLoadedLogNames runs, so LoadedLogNames ends up
            // null.
            _loadedCsvPaths.Clear();
            UpdateLoadedLogNames();
        }

        private void InvalidatePreparedRows()
        {
            _preparedLogCache.Invalidate();
        }

        /// <summary>
        /// Passes every input that shapes prepared rows: the log, math channels, mappings, time
        /// channels, time column, seconds factor and signal units. The cache can reuse or rebuild
        /// its result, and InvalidatePreparedRows forces a rebuild.
        /// </summary>
        private PreparedLog EnsurePreparedLog()
        {
            return _preparedLogCache.Get(_csvLog, MathChannels, MappingsForPreparedLog(),
                                         TimeChannels, TimeColumn(), TimeToSecondsFactor(),
                                         SignalUnitsForPreparedLog());
        }

        private double TimeToSecondsFactor()
        {
            // Converts 1.0 of the log's time unit into seconds. Multiplying a raw time value by
            // this factor gives seconds.
            return UnitConversion.Convert(1.0, EffectiveTimeUnit(), "s");
        }

        /// <summary>The unit the log's time column is recorded in.</summary>
        public string EffectiveTimeUnit() => ResolveTimeUnit().Unit;

        /// <summary>Shown under the time-unit controls, so it is plain where the number above came from.</summary>
        public string TimeUnitDescription
        {
            get
            {
                var (unit, source) = ResolveTimeUnit();
                // Any unit other than "ms" or "us", including "s", is described as seconds.
                var name = unit switch { "ms" => "milliseconds", "us" => "microseconds", _ => "seconds" };
                // Example: a unit of "ms" gives "Time is in milliseconds (…)", with the source
                // that ResolveTimeUnit reports inside the parentheses.
                return $"Time is in {name} ({source}).";
            }
        }
    }
}
