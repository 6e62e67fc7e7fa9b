/*
 * Connects the main window to the MainViewModel in its DataContext: it hands the view model
 * dialog, macro and render-flush callbacks, and redraws the timeline, the cursor path over the map
 * grid and two 3D map views when the view model's properties change. Redraw requests set flags
 * that one background dispatcher pass consumes, repeating up to three passes while rendering
 * raises new requests. Grid handlers turn shortcuts, numeric-only cell editing and type-then-Enter
 * bulk fill into view model calls, shifting column indexes past the row-axis column. Other
 * handlers open tool windows, gate licensed features and confirm closing with unsaved config
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using FuelMapTuner.Controls;
using FuelMapTuner.Converters;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Automation = FuelMapTuner.Automation;
using FuelMapTuner.ViewModels;
using Microsoft.Win32;

namespace FuelMapTuner;

public partial class MainWindow : Window
{
    // Column 0 of the map grid is the row-axis column; the table's first data column (i = 0)
    // lives in display column 1, so display/grid column indexes are offset by one.
    private const int MapGridDataColumnOffset = 1;
    /// <summary>
    /// Set when a digit, dot or sign is typed on the grid with cells selected and no cell editor
    /// open; while set, Enter applies _bulkEditBuffer to the selection and Escape discards it.
    /// Enter and Escape both clear the flag and the buffer.
    /// </summary>
    private bool _bulkEditArmed;
    private string _bulkEditBuffer = "";
    /// <summary>
    /// Width the right panel reopens at when toggled open. It is only overwritten when the panel is
    /// collapsed from a width above 50 px, so a nearly closed panel never becomes the remembered
    /// width.
    /// </summary>
    private double _rightPanelRestoreWidth = 360.0;
    /// <summary>
    /// The view model whose PropertyChanged is currently subscribed, kept so HookTimelineVm can
    /// detach from it before attaching to a new DataContext.
    /// </summary>
    private MainViewModel? _timelineVm;
    private bool _isTimelineDragging;
    private bool _isMap3DRotating;
    /// <summary>
    /// Orbit angles shared by both 3D cameras; dragging in either viewport changes them and
    /// UpdateMap3DCamera turns them into a camera position. Pitch is kept within -80..80 degrees.
    /// </summary>
    private double _map3DYawDegrees = 42.0;
    private double _map3DPitchDegrees = 28.0;
    /// <summary>
    /// Last mouse point seen during a 3D drag; each move computes its rotation from the offset to
    /// this point and then replaces it.
    /// </summary>
    private Point _map3DLastMousePosition;

    /// <summary>
    /// Every map is scaled into this fixed box whatever its size or value range: columns across X
    /// from +1 to -1, rows across Z from +1 to -1, values up Y from 0 to 1.8. Axis labels and the
    /// camera target (0, 0.9, 0), the box's vertical middle, rely on these fixed coordinates.
    /// </summary>
    private const double Map3DCubeMinX = -1.0;
    private const double Map3DCubeMaxX = 1.0;
    private const double Map3DCubeMinY = 0.0;
    private const double Map3DCubeMaxY = 1.8;
    private const double Map3DCubeMinZ = -1.0;
    private const double Map3DCubeMaxZ = 1.0;
    /// <summary>
    /// Label data for the surface last drawn in each 3D slot, kept so rotating the view can redraw
    /// the labels on the overlay without rebuilding the meshes. Null when the slot shows a status
    /// message instead of a surface.
    /// </summary>
    private Map3DAxisInfo? _map3DTopAxis;
    private Map3DAxisInfo? _map3DBottomAxis;

    /// <summary>
    /// Snapshot of one rendered 3D surface: its grid size, value range and label texts. XBreaks
    /// holds one value per column and ZLabels one text per row, so DrawMap3DAxes can index both by
    /// column or row number.
    /// </summary>
    private sealed class Map3DAxisInfo
    {
        public int RowCount;
        public int ColumnCount;
        public double MinValue;
        public double MaxValue;
        public List<double> XBreaks = new();
        public List<string> ZLabels = new();
        public string XName = "";
        public string YName = "";
        public string ZName = "";
    }
    /// <summary>
    /// Created on the first Loaded and stopped when the window starts closing.
    /// </summary>
    private Automation.AutomationServer? _automationServer;

    /// <summary>
    /// The plot panes exist for the window's whole life; InitializeScatterPanes places them into
    /// their XAML hosts and attaches them to the view model. PaneIndex tells the two 2D scatter
    /// panes apart.
    /// </summary>
    private readonly ScatterPlotPane _scatterPaneA = new() { PaneIndex = 0 };
    private readonly ScatterPlotPane _scatterPaneB = new() { PaneIndex = 1 };
    private readonly ScatterPlot3DPane _scatter3DPane = new();
    private readonly DataGraphPane _dataGraphPane = new();
    /// <summary>
    /// Only overwritten when the right panel is wider than 50 px at the moment a plot tab is
    /// selected.
    /// </summary>
    private double _rightPanelWidthBeforeScatter;  // remember what the user had set before we auto-collapsed
    // Map maximized hides both side panels and the timeline; the maximize button toggles it.
    private double _timelineHeightBeforeMax = 220.0;
    /// <summary>
    /// Current state of SetMapMaximized, used to ignore a request for the state already in effect.
    /// </summary>
    private bool _mapMaximized;
    /// <summary>
    /// True only when selecting the data-graph tab collapsed the left panel itself, so leaving that
    /// tab reopens the panel only in that case and leaves a panel the user closed alone.
    /// </summary>
    private bool _leftPanelCollapsedForGraph;
    /// <summary>
    /// Width the left panel reopens at; shared by the toggle button and the data-graph collapse,
    /// and only saved when the panel is wider than 50 px.
    /// </summary>
    private double _leftPanelRestoreWidth = 320.0;

    /// <summary>
    /// Time range and plot size captured by the last successful RenderTimeline, so
    /// RenderTimelineCursor can place the cursor line without redrawing the traces. _tlHasScale
    /// stays false until a render gets past its early returns.
    /// </summary>
    private bool _tlHasScale;
    private double _tlMinTime;
    private double _tlMaxTime;
    private double _tlPlotWidth;
    private double _tlPlotHeight;
    /// <summary>
    /// The single cursor line on the timeline canvas; RenderTimelineCursor removes it before adding
    /// a new one, and RenderTimeline drops the reference when it clears the canvas.
    /// </summary>
    private Line? _timelineCursorLine;
    /// <summary>
    /// Static and frozen so every cursor line can reuse one brush instance.
    /// </summary>
    private static readonly Brush _timelineCursorBrush = CreateFrozen(Color.FromRgb(225, 27, 34));

    /// <summary>
    /// Wiring happens in two stages: grid attachment and the DataContextChanged and size hooks are
    /// set up during construction, while the automation server, dialog callbacks, plot panes and
    /// first renders wait for Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // RenderNow lets the view model wait for pending rendering: invoking an empty action at
        // Render priority blocks until the dispatcher has worked through queued items at that
        // priority or higher. An InvalidOperationException from the invoke is ignored so the view
        // model's call does not throw.
        if (DataContext is MainViewModel vm)
        {
            // Let the view model flush pending rendering so the recalculated map shows up immediately.
            vm.RenderNow = () =>
            {
                try { Dispatcher.Invoke(DispatcherPriority.Render, () => { }); }
                catch (System.InvalidOperationException) { }
            };
        }
        // Closing may cancel the close for unsaved config changes; Closed runs only once the
        // window is really gone and then shuts the remote-tuning service down.
        Closing += MainWindow_Closing;
        Closed += (_, _) => RemoteTuning.Instance.Shutdown();
        Loaded += (_, _) =>
        {
            // Start the in-app automation API so the running app can be driven for end-to-end testing.
            if (_automationServer == null)
            {
                // The null check keeps a repeated Loaded event from starting a second server.
                _automationServer = new Automation.AutomationServer(Dispatcher);
                _automationServer.Start();
            }
            // Macro steps run through the shared automation controller; a pause step asks the
            // user before the macro continues.
            if (DataContext is MainViewModel macroVm)
            {
                // Each macro step is executed through a new AutomationController. A blank argument
                // string becomes "{}" so parsing never fails on empty input, and the root element
                // is cloned because the JsonDocument is disposed when the lambda returns. The
                // result is (true, narration or "") on success and (false, error or "failed")
                // otherwise.
                macroVm.MacroCommandRunner = async (command, argsJson) =>
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(
                        string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
                    var resp = await new Automation.AutomationController().ExecuteAsync(
                        new Automation.AutoRequest
                        {
                            Command = command,
                            Args = doc.RootElement.Clone(),
                        });
                    return (resp.Ok, resp.Ok ? (resp.Narration ?? "") : (resp.Error ?? "failed"));
                };
                // A pause step awaits MacroPauseWindow, owned by this window, before the macro
                // continues.
                macroVm.MacroPauseHandler = (name, step, note) =>
                    MacroPauseWindow.AskAsync(this, name, step, note);
            }

            // Initial arrow state
            if (LeftPanelArrow != null && LeftPanelColumn != null)
            {
                // A column width of 1 px or less counts as collapsed; the arrow then points the
                // way the panel would open. The same threshold is used by the toggle handlers.
                LeftPanelArrow.Text = LeftPanelColumn.Width.Value <= 1.0 ? "▶" : "◀";
            }
            if (RightPanelArrow != null && RightPanelColumn != null)
            {
                RightPanelArrow.Text = RightPanelColumn.Width.Value <= 1.0 ? "◀" : "▶";
            }
            // Theme menu sync
            if (DarkModeMenuItem != null)
                DarkModeMenuItem.IsChecked = ThemeManager.Current == ThemeManager.AppTheme.Dark;

            // Subscribing before the first renders means property changes raised during the rest
            // of startup already request redraws.
            HookTimelineVm();
            InitializeScatterPanes();

            // When the VM detects a signal-set conversion for a log, ask whether to convert it now.
            if (DataContext is MainViewModel conversionVm)
                conversionVm.SignalConversionSuggested += () =>
                    Dispatcher.BeginInvoke(new Action(() =>
                        SignalConversionWindow.ShowFor(this, conversionVm, offered: true)),
                        DispatcherPriority.ApplicationIdle);

            // The dialog callbacks posted with BeginInvoke at ApplicationIdle run after the
            // current work, so the view model's call returns before the window opens. ShowLogSetup
            // passes 0 to LogSetupWindow when the active log profile is new and 2 otherwise.
            if (DataContext is MainViewModel configVm)
            {
                configVm.PickConfigForLog = request => ConfigPickerWindow.Ask(this, request);
                configVm.ConfirmLeaveUnsavedConfig = AskSaveBeforeLeavingConfig;
                configVm.ShowLogSetup = () => Dispatcher.BeginInvoke(new Action(() =>
                    LogSetupWindow.Show(this, configVm,
                        configVm.ActiveLogProfileIsNew ? 0 : 2)),
                    DispatcherPriority.ApplicationIdle);
                // The template picker is told whether a log is loaded or currently opening.
                configVm.PickTemplate = suggested => NewConfigWindow.Ask(
                    this, suggested, configVm.LoadedLog != null || configVm.OpeningLog);
                // After a new config is created, the axis editor opens for each new grid in turn,
                // then the log setup window if requested, all in one idle-priority dispatcher
                // item.
                configVm.AfterNewConfig = (grids, setup) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var g in grids) configVm.EditGridAxes(g, this);
                    if (setup)
                        LogSetupWindow.Show(this, configVm,
                            configVm.ActiveLogProfileIsNew ? 0 : 2);
                }), DispatcherPriority.ApplicationIdle);
                configVm.ShowLogSetupFor = setup => Dispatcher.BeginInvoke(new Action(() =>
                    LogSetupWindow.Show(this, configVm, setup)),
                    DispatcherPriority.ApplicationIdle);
                // The switch callback from the view model runs only when the user answers Yes; No
                // leaves the current active workspace as it is.
                configVm.ProjectSwitchPromptRequested += (active, thisName, doSwitch) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var ask = MessageBox.Show(this,
                            $"Your plan includes one active workspace, currently \"{active}\".\n\n" +
                            $"Make \"{thisName}\" the active workspace instead? You can keep viewing either one, " +
                            "but only the active workspace can be edited. Upgrade to Pro for unlimited workspaces.",
                            "One workspace at a time", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (ask == MessageBoxResult.Yes) doSwitch();
                    }), DispatcherPriority.ApplicationIdle);
            }

            // Load the signal library now and show any note from loading it.
            _ = SignalLibrary.Current;
            // The discarded read above forces the signal library to load before LoadNote is
            // checked; any non-empty note is shown once as a warning.
            if (SignalLibrary.LoadNote.Length > 0)
                MessageBox.Show(this, SignalLibrary.LoadNote, "Signal library",
                    MessageBoxButton.OK, MessageBoxImage.Warning);

            // The first renders run directly rather than through RequestRender, so the window
            // shows content as soon as it loads.
            RenderTimeline();
            RenderMapCursorOverlay();
            RenderMap3D();
            // Runs in the background as an async void call; Loaded does not wait for it.
            CheckForUpdatesOnStartup();
        };

        if (DataContext is MainViewModel vmInit)
        {
            // Covers a view model set in XAML before construction finished; the DataContextChanged
            // handler below attaches any later view model to the grid.
            vmInit.AttachGrid(MapGrid);
        }

        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel newVm)
            {
                newVm.AttachGrid(MapGrid);
            }
            // A new DataContext needs its PropertyChanged re-hooked and everything redrawn, since
            // all three views read from the view model.
            HookTimelineVm();
            RenderTimeline();
            RenderMapCursorOverlay();
            RenderMap3D();
        };

        // Size changes go through RequestRender so a burst of layout passes collapses into one
        // redraw of the overlay or the 3D views.
        MapGrid.SizeChanged += (_, _) => RequestRender(overlay: true);
        if (Map3DTopViewport != null)
            Map3DTopViewport.SizeChanged += (_, _) => RequestRender(map3D: true);
        if (Map3DBottomViewport != null)
            Map3DBottomViewport.SizeChanged += (_, _) => RequestRender(map3D: true);
    }

    /// <summary>
    /// The panes are always placed into their hosts, but attached to the view model only when one
    /// exists; then the two layout updates show either the panes or the placeholder texts.
    /// </summary>
    private void InitializeScatterPanes()
    {
        ScatterPaneAHost.Content = _scatterPaneA;
        ScatterPaneBHost.Content = _scatterPaneB;
        Scatter3DHost.Content = _scatter3DPane;
        DataGraphHost.Content = _dataGraphPane;
        if (DataContext is MainViewModel vm)
        {
            _scatterPaneA.Attach(vm);
            _scatterPaneB.Attach(vm);
            _scatter3DPane.Attach(vm);
            _dataGraphPane.Attach(vm);
        }
        UpdateScatterPaneLayout();
        UpdateScatter3DLayout();
    }

    /// <summary>
    /// Shows the 3D scatter host when the view model has at least one 3D plot, otherwise the
    /// placeholder text.
    /// </summary>
    private void UpdateScatter3DLayout()
    {
        if (DataContext is not MainViewModel vm) return;
        bool any = vm.ScatterPlots3D.Count > 0;
        Scatter3DHost.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        NoScatter3DPlotsText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Switching main tabs tells the view model which plot view is active, collapses side panels
    /// for the plot views and restores them when leaving. Each of the three plot tabs collapses the
    /// right panel; only the data-graph tab also collapses the left one.
    /// </summary>
    private void MainViewTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only react to the tab control's own selection changes — not to ListBox events
        // (ScatterPlotTabs) that happen to bubble up through this handler.
        if (e.OriginalSource != MainViewTabs) return;
        if (DataContext is not MainViewModel vm) return;
        // Exactly one of these flags can be true, or none when a map tab is selected.
        bool isScatter = MainViewTabs.SelectedItem == ScatterTab;
        bool isScatter3D = MainViewTabs.SelectedItem == Scatter3DTab;
        bool isGraph = MainViewTabs.SelectedItem == DataGraphTab;
        vm.IsScatterViewActive = isScatter;
        vm.IsScatter3DViewActive = isScatter3D;
        vm.IsDataGraphViewActive = isGraph;
        bool anyScatter = isScatter || isScatter3D || isGraph;

        // Give the scatter plot room — collapse the Properties panel while it's shown. Keyed off
        // the actual grid width (not a flag) so manually dragging the splitter to a useful width sticks.
        if (anyScatter)
        {
            // The current width is saved only when it is over 50 px. Example: panel at 360 px,
            // plot tab selected: 360 is saved and the column set to 0. Leaving for a map tab
            // reopens it at 360 only if it is still collapsed (1 px or less), so a width the user
            // dragged in the meantime is kept.
            if (RightPanelColumn.ActualWidth > 50)
                _rightPanelWidthBeforeScatter = RightPanelColumn.ActualWidth;
            RightPanelColumn.Width = new GridLength(0, GridUnitType.Pixel);
            if (RightPanelArrow != null) RightPanelArrow.Text = "◀";
        }
        else if (_rightPanelWidthBeforeScatter > 50 && RightPanelColumn.Width.Value <= 1.0)
        {
            RightPanelColumn.Width = new GridLength(_rightPanelWidthBeforeScatter, GridUnitType.Pixel);
            if (RightPanelArrow != null) RightPanelArrow.Text = "▶";
        }

        // Give the data-graph its full width — the graph is the whole point, like the plot views.
        if (isGraph)
        {
            // Collapsed only if open, and the flag records that this handler did it.
            if (LeftPanelColumn.Width.Value > 1.0)
            {
                if (LeftPanelColumn.ActualWidth > 50) _leftPanelRestoreWidth = LeftPanelColumn.ActualWidth;
                LeftPanelColumn.Width = new GridLength(0, GridUnitType.Pixel);
                if (LeftPanelArrow != null) LeftPanelArrow.Text = "▶";
                _leftPanelCollapsedForGraph = true;
            }
        }
        else if (_leftPanelCollapsedForGraph)
        {
            _leftPanelCollapsedForGraph = false;
            // Reopened only while still collapsed; if the user already opened it by hand, that
            // width is left unchanged.
            if (LeftPanelColumn.Width.Value <= 1.0)
            {
                LeftPanelColumn.Width = new GridLength(_leftPanelRestoreWidth, GridUnitType.Pixel);
                if (LeftPanelArrow != null) LeftPanelArrow.Text = "◀";
            }
        }

        // The 3D map views are only requested when no plot tab is active; the timeline and grid
        // overlay are redrawn either way.
        RequestRender(timeline: true, overlay: true, map3D: !anyScatter);
        UpdateScatterPaneLayout();
        UpdateScatter3DLayout();
    }

    /// <summary>
    /// Pane B is shown only when there is at least one scatter plot and two-pane mode is on.
    /// Setting both its column and the 6 px splitter column to 0 otherwise lets pane A take the
    /// full width. Plot selectors are refreshed afterwards, pane B's only when it is shown.
    /// </summary>
    private void UpdateScatterPaneLayout()
    {
        if (DataContext is not MainViewModel vm) return;
        bool any = vm.ScatterPlots.Count > 0;
        ScatterPaneHost.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        NoScatterPlotsText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;

        bool wantsB = any && vm.IsTwoPaneScatter;
        ScatterSplitterColumn.Width = wantsB ? new GridLength(6) : new GridLength(0);
        ScatterPaneBColumn.Width = wantsB ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        _scatterPaneB.Visibility = wantsB ? Visibility.Visible : Visibility.Collapsed;

        // Refresh pane's plot selector to match the updated list
        _scatterPaneA.RefreshPlotSelector();
        if (wantsB) _scatterPaneB.RefreshPlotSelector();
    }

    /// <summary>
    /// Detaching from the previous view model first keeps an old one from still triggering redraws
    /// and keeps the handler from being attached twice to the same one.
    /// </summary>
    private void HookTimelineVm()
    {
        if (_timelineVm != null)
            _timelineVm.PropertyChanged -= TimelineVm_PropertyChanged;

        _timelineVm = DataContext as MainViewModel;
        if (_timelineVm != null)
            _timelineVm.PropertyChanged += TimelineVm_PropertyChanged;
    }

    /// <summary>
    /// A frozen brush is read-only and can be shared by many elements without change tracking.
    /// </summary>
    private static Brush CreateFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Coalesces redraws: each call ORs its targets into the request flags, and only one background
    /// dispatcher pass is queued at a time. The pass copies and clears the flags before drawing, so
    /// anything requested during drawing counts as new. A full timeline redraw includes the cursor,
    /// hence the else-if. Example: three size changes before the pass runs produce one overlay
    /// redraw.
    /// </summary>
    private void RequestRender(bool timeline = false, bool overlay = false, bool map3D = false,
        bool timelineCursor = false)
    {
        _timelineRenderRequested |= timeline;
        _timelineCursorRenderRequested |= timelineCursor;
        _overlayRenderRequested |= overlay;
        _map3DRenderRequested |= map3D;
        // During a pass (_isRendering) or with one already queued, the new flags simply wait; the
        // check after drawing picks up flags set during a pass.
        if (_isRendering || _renderPending) return;
        _renderPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _renderPending = false;
            bool doTimeline = _timelineRenderRequested;
            bool doCursor = _timelineCursorRenderRequested;
            bool doOverlay = _overlayRenderRequested;
            bool doMap3D = _map3DRenderRequested;
            _timelineRenderRequested = false;
            _timelineCursorRenderRequested = false;
            _overlayRenderRequested = false;
            _map3DRenderRequested = false;
            _isRendering = true;
            try
            {
                if (doTimeline) RenderTimeline();
                else if (doCursor) RenderTimelineCursor();
                // Set by a cursor-index change; the scroll happens after the timeline is drawn and
                // before the overlay, so the overlay sees the scrolled grid.
                if (_followCursorRequested)
                {
                    _followCursorRequested = false;
                    ScrollMapToTimelineCursor();
                }
                if (doOverlay) RenderMapCursorOverlay();
                if (doMap3D) RenderMap3D();
            }
            finally
            {
                _isRendering = false;
            }

            // Rendering can fire size/scroll changes that re-request a render; keep going until
            // things settle, up to a cap so a change that can't converge doesn't spin forever.
            if (_timelineRenderRequested || _timelineCursorRenderRequested || _overlayRenderRequested
                || _map3DRenderRequested)
            {
                // Counts passes in a row that ended with new requests. With the cap of 3: the
                // first and second such passes reschedule (counter 1, then 2); the third reaches
                // 3, stops and resets. Its leftover flags stay set and are drawn by the next
                // RequestRender call.
                if (++_consecutiveRenderPasses < MaxConsecutiveRenderPasses)
                {
                    // Called with no targets it only queues another pass, since _renderPending and
                    // _isRendering are both false at this point.
                    RequestRender(); // schedules the next pass (flags survive)
                    return;
                }
            }
            _consecutiveRenderPasses = 0;
        });
    }

    /// <summary>
    /// Shared state of RequestRender; the flags survive between passes until a pass copies and
    /// clears them.
    /// </summary>
    private const int MaxConsecutiveRenderPasses = 3;
    private int _consecutiveRenderPasses;
    private bool _renderPending;
    private bool _isRendering;
    private bool _timelineRenderRequested;
    private bool _timelineCursorRenderRequested;
    private bool _followCursorRequested; // ride along with an async cursor move so the map scrolls to the new cell
    private bool _overlayRenderRequested;
    private bool _map3DRenderRequested;

    /// <summary>
    /// Sets a Canvas's size only when it actually changed. The render cycle can fire on
    /// layout-size changes that the cycle itself causes; writing the same size back
    /// registers as a layout invalidation, so guarding keeps that feedback from ping-ponging.
    /// </summary>
    private static void SetCanvasSize(Canvas canvas, double width, double height)
    {
        // Negative sizes become 0. NaN means the size was never set, so it is always written;
        // otherwise differences of 0.5 px or less are ignored. Example: Width 300.2 and a new
        // 300.5 leave the canvas untouched.
        width = Math.Max(0, width);
        height = Math.Max(0, height);
        if (double.IsNaN(canvas.Width) || Math.Abs(canvas.Width - width) > 0.5) canvas.Width = width;
        if (double.IsNaN(canvas.Height) || Math.Abs(canvas.Height - height) > 0.5) canvas.Height = height;
    }

    /// <summary>
    /// Maps each view model property to the redraws it needs. Data changes redraw timeline, overlay
    /// and 3D; a cursor index change redraws only the cursor and asks the next pass to scroll the
    /// map to the cursor's cell; map display changes redraw overlay and 3D; map or layer choices
    /// redraw 3D only; plot revisions update pane layouts directly.
    /// </summary>
    private void TimelineVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.TimelineHasData):
            case nameof(MainViewModel.TimelineSeries):
            case nameof(MainViewModel.TimelineTimes):
                RequestRender(timeline: true, overlay: true, map3D: true);
                break;
            case nameof(MainViewModel.TimelineCursorIndex):
                _followCursorRequested = true;
                RequestRender(timelineCursor: true);
                break;
            case nameof(MainViewModel.TimelineCursorPath):
                RequestRender(overlay: true);
                break;
            case nameof(MainViewModel.MapDisplayRevision):
                RequestRender(overlay: true, map3D: true);
                break;
            case nameof(MainViewModel.Map3DTopMapId):
            case nameof(MainViewModel.SelectedMapLayer):
            case nameof(MainViewModel.Map3DBottomMapId):
                RequestRender(map3D: true);
                break;
            case nameof(MainViewModel.IsTwoPaneScatter):
            case nameof(MainViewModel.ScatterRenderRevision):
                UpdateScatterPaneLayout();
                break;
            case nameof(MainViewModel.Scatter3DRenderRevision):
                UpdateScatter3DLayout();
                break;
        }
    }

    /// <summary>
    /// Undo/Redo at the window level so they work wherever focus is: Ctrl+Z undoes,
    /// Ctrl+Y or Ctrl+Shift+Z redoes. While a text box has focus the keys fall through
    /// so it keeps its own text undo.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Runs in the preview phase, before the map grid's own key handling. Nothing happens
        // without a view model or while a TextBox has focus, and Ctrl must be held.
        if (DataContext is not MainViewModel vm) return;
        if (Keyboard.FocusedElement is TextBox) return;

        var mods = Keyboard.Modifiers;
        if ((mods & ModifierKeys.Control) != ModifierKeys.Control) return;
        bool shift = (mods & ModifierKeys.Shift) == ModifierKeys.Shift;

        if (e.Key == Key.Z && !shift)
        {
            // The key is marked handled even when undo can't run, so Ctrl+Z never reaches other
            // handlers here.
            if (vm.UndoCommand.CanExecute(null)) vm.UndoCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Y || (e.Key == Key.Z && shift))
        {
            if (vm.RedoCommand.CanExecute(null)) vm.RedoCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Left and Right step the timeline cursor; when MoveTimelineCursor returns false the key is
    /// passed on to the map grid shortcuts like every other key.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Left/Right step the timeline cursor one sample when focus isn't in a text box.
        if (DataContext is MainViewModel vm
            && e.OriginalSource is not TextBox
            && (e.Key == Key.Left || e.Key == Key.Right)
            && vm.MoveTimelineCursor(e.Key == Key.Left ? -1 : 1))
        {
            // A full timeline redraw, which also draws the moved cursor line.
            RequestRender(timeline: true);
            e.Handled = true;
            return; // consumed
        }

        // Anything else goes through the map grid's shortcuts.
        MapGrid_PreviewKeyDown(sender, e);
    }

    /// <summary>
    /// Blocks editing when the view model disallows it, otherwise opens a manual edit that
    /// CommitManualCellEdit closes in MapGrid_CellEditEnding, and fits the editor with numeric
    /// input checks.
    /// </summary>
    private void MapGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            if (!vm.IsEditingAllowed)
            {
                MapGrid.CancelEdit(DataGridEditingUnit.Cell);
                return;
            }
            vm.BeginManualCellEdit();
        }

        if (e.EditingElement is TextBox tb)
        {
            // Deferred so it runs after the editor TextBox has been shown, selecting the old value
            // so typing replaces it.
            tb.Dispatcher.BeginInvoke(() =>
            {
                tb.SelectAll();
                tb.Focus();
            });

            // Numeric-only cell editor: every keystroke and paste is checked against the text it
            // would produce, so the box never holds an invalid number. Space is blocked as well.
            tb.PreviewTextInput -= NumericCell_PreviewTextInput;
            DataObject.RemovePastingHandler(tb, NumericCell_Pasting);
            tb.PreviewTextInput += NumericCell_PreviewTextInput;
            DataObject.AddPastingHandler(tb, NumericCell_Pasting);
            tb.PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Space) ke.Handled = true; };
        }
    }

    private void MapGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Only commits need work; cancelled edits leave the map unchanged.
        if (e.EditAction != DataGridEditAction.Commit) return;

        if (DataContext is not MainViewModel vm) return;
        // When editing is not allowed the commit is cancelled and the cell stays in edit mode with
        // its old binding value.
        if (!vm.RequireEditingAllowed())
        {
            e.Cancel = true;
            return;
        }
        if (e.EditingElement is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        vm.CommitManualCellEdit();
        vm.RequestRecomputeAfterEdit();

        // Typing in the cell makes it wider, but the auto-size only ran before the
        // edit — re-measure the map's columns (BeginInvoke lets the VM's rebuild win
        // with fresh definitions first).
        if (e.Column is DataGridColumn col)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // Setting the width to 0 and then back to Auto makes the column measure itself
                // again for the new content.
                col.Width = new DataGridLength(0);
                col.Width = DataGridLength.Auto;
            });
    }

    /// <summary>
    /// Converts the grid's selected cells into (row, map column) pairs. Example: a cell in grid
    /// column 3 gives display index 2 after the row-axis offset, which DisplayColumnX turns into
    /// the map's own column. Cells in the row-axis column give -1 and are skipped.
    /// </summary>
    private void MapGrid_SelectedCellsChanged(object? sender, SelectedCellsChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        var selections = new List<(int rowIndex, int columnIndex)>();
        foreach (var info in MapGrid.SelectedCells)
        {
            if (info.Item is null || info.Column is null)
            {
                continue;
            }

            var rowIndex = MapGrid.Items.IndexOf(info.Item);
            var columnIndex = MapGrid.Columns.IndexOf(info.Column) - MapGridDataColumnOffset;
            if (rowIndex >= 0 && columnIndex >= 0)
                // Map the displayed column back to the map's own column index.
                selections.Add((rowIndex, vm.DisplayColumnX(columnIndex)));
        }

        vm.SetSelectedMapCells(selections);
        RequestRender(map3D: true);
    }

    /// <summary>
    /// Collects bulk-fill text when typing on the grid outside an editor. Only the first character
    /// is tested, and the whole input text is appended. Example: typing 1, 2, ., 5 with cells
    /// selected builds "12.5" and shows it in the status bar; Enter in MapGrid_PreviewKeyDown
    /// applies it.
    /// </summary>
    private void MapGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Text typed into the open cell editor belongs to its TextBox, not to the fill buffer.
        if (e.OriginalSource is TextBox) return;
        if (vm.IsGridReadOnly || !vm.IsEditingAllowed) return;
        int selCount = MapGrid.SelectedCells?.Count ?? 0;
        char ch = e.Text.Length > 0 ? e.Text[0] : '\0';
        if (!(char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+')) return;
        if (selCount <= 0) return;
        _bulkEditArmed = true;
        _bulkEditBuffer += e.Text;
        vm.StatusText = $"Fill value: {_bulkEditBuffer} (press Enter to apply)";
        e.Handled = true;
    }

    /// <summary>
    /// Whether <paramref name="newText"/> (an incoming keystroke or a paste) may be inserted into
    /// the edit box without making its full text invalid: digits, at most one '.', and at most
    /// one '-', which may only lead the number.
    /// </summary>
    private static bool WouldBeValidNumericText(TextBox tb, string newText)
    {
        // Work on the text as it would be after the insertion.
        string cur = tb.Text ?? "";
        // Builds the text the box would hold: the selection is removed and the new text inserted
        // at its start.
        int s = tb.SelectionStart, l = tb.SelectionLength;
        string t = cur.Remove(s, l).Insert(s, newText);
        if (t.Length == 0) return true; // empty is always allowed while typing

        // Digits, '.' and '-' only
        if (!Regex.IsMatch(t, @"^[0-9.\-]*$")) return false;

        int dots = 0, minuses = 0;
        foreach (char ch in t)
        {
            if (ch == '.') dots++;
            else if (ch == '-') minuses++;
        }

        if (dots > 1) return false;
        // Counted across the whole result, so a second dot or minus is refused even if it was
        // added by paste.
        if (minuses > 1) return false;
        // A minus sign is only allowed at the start.
        if (minuses == 1 && t[0] != '-') return false;
        return true;
    }

    /// <summary>Block illegal keystrokes before they reach the cell editor's TextBox.</summary>
    private void NumericCell_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox tb) return;
        // Handled = true swallows the keystroke, so rejected characters never reach the TextBox.
        e.Handled = !WouldBeValidNumericText(tb, e.Text);
    }

    /// <summary>Same check for pastes — the pasted text replaces the current selection.</summary>
    private void NumericCell_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox tb) return;

        // Pastes without text are cancelled outright.
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text, true))
        {
            e.CancelCommand();
            return;
        }

        // The pasted text is checked after trimming surrounding whitespace.
        string pasted = (e.SourceDataObject.GetData(DataFormats.Text) as string ?? "").Trim();
        if (!WouldBeValidNumericText(tb, pasted))
            e.CancelCommand();
    }

    private void MaximizeMap_Click(object sender, RoutedEventArgs e)
    {
        SetMapMaximized(!_mapMaximized);
    }

    /// <summary>
    /// Reuses the toggle handlers so panel widths are saved and arrows updated the same way as by
    /// hand. The timeline height is remembered only when it is over 40 px, otherwise the previous
    /// saved height is kept. Restoring reopens each side panel that is collapsed at that moment,
    /// and sets the timeline splitter back to 6 px.
    /// </summary>
    private void SetMapMaximized(bool on)
    {
        if (on == _mapMaximized) return;
        _mapMaximized = on;
        if (on)
        {
            // Remember & collapse the side panels + the timeline (restored on exit)
            if (LeftPanelColumn.Width.Value > 1.0) ToggleLeftPanel_Click(this, new RoutedEventArgs());
            if (RightPanelColumn.Width.Value > 1.0) ToggleRightPanel_Click(this, new RoutedEventArgs());
            if (TimelineRow.ActualHeight > 40) _timelineHeightBeforeMax = TimelineRow.ActualHeight;
            TimelineRow.Height = new GridLength(0);
            TimelineSplitterRow.Height = new GridLength(0);
            MaximizeMapButton.Content = "Restore panels";
        }
        else
        {
            if (LeftPanelColumn.Width.Value <= 1.0) ToggleLeftPanel_Click(this, new RoutedEventArgs());
            if (RightPanelColumn.Width.Value <= 1.0) ToggleRightPanel_Click(this, new RoutedEventArgs());
            TimelineRow.Height = new GridLength(_timelineHeightBeforeMax);
            TimelineSplitterRow.Height = new GridLength(6);
            MaximizeMapButton.Content = "Maximize map";
        }
    }

    /// <summary>
    /// Only Ctrl+wheel zooms; the wheel is then consumed so the grid does not scroll. Positive
    /// Delta (wheel away from the user) zooms in by one step.
    /// </summary>
    private void MapGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (DataContext is not MainViewModel vm) return;
        e.Handled = true;
        vm.ZoomMap(e.Delta > 0 ? +1 : -1);
    }

    /// <summary>
    /// Map grid shortcuts, also reached from Window_KeyDown for keys it does not take. Ctrl+0
    /// resets zoom before anything else. H, V, S and M inside a cell editor are left to the editor.
    /// Keys without Ctrl or Alt (Shift is allowed) run the selection tools; Ctrl+A, C and V follow;
    /// the last switch drives bulk fill.
    /// </summary>
    private void MapGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+0 resets the map zoom
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
            (e.Key == Key.D0 || e.Key == Key.NumPad0) &&
            DataContext is MainViewModel zoomVm)
        {
            e.Handled = true;
            zoomVm.ZoomMap(0);
            return;
        }

        if (e.OriginalSource is TextBox && (
            e.Key == Key.H || e.Key == Key.V ||
            e.Key == Key.S || e.Key == Key.M))
        {
            return; // typing in a cell editor, not a shortcut
        }

        // Grid keyboard shortcuts (no modifiers)
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == 0 &&
            DataContext is MainViewModel vm)
        {
            switch (e.Key)
            {
                case Key.H:
                    vm.InterpolateSelection(true); // interpolate horizontally
                    e.Handled = true;
                    return;
                case Key.V:
                    vm.InterpolateSelection(false); // interpolate vertically
                    e.Handled = true;
                    return;
                case Key.S:
                    if (vm.SmoothSelectionCommand?.CanExecute(null) == true)
                        vm.SmoothSelectionCommand.Execute(null);
                    e.Handled = true;
                    return;
                case Key.M:
                    OpenMultiplyForSelection();
                    e.Handled = true;
                    return;
                case Key.OemPlus:
                case Key.Add:
                    // In a cell editor, plus and minus break out of this switch and are left to
                    // the editor, since the later switches do not handle them.
                    if (e.OriginalSource is TextBox) break;
                    vm.IncrementSelectionCommand?.Execute(null);
                    e.Handled = true;
                    return;
                case Key.OemMinus:
                case Key.Subtract:
                    if (e.OriginalSource is TextBox) break;
                    vm.DecrementSelectionCommand?.Execute(null);
                    e.Handled = true;
                    return;
            }
        }

        // Grid keyboard shortcuts (Ctrl modifier)
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            switch (e.Key)
            {
                // Ctrl+A selects all grid cells even when a cell editor has focus.
                case Key.A:
                    MapGrid.SelectAllCells();
                    e.Handled = true;
                    return;
                case Key.C:
                    if (DataContext is MainViewModel vm1 && e.OriginalSource is not TextBox)
                    {
                        vm1.CopyMapToClipboard();
                        e.Handled = true;
                    }
                    return;
                case Key.V:
                    if (DataContext is MainViewModel vm2 && e.OriginalSource is not TextBox)
                    {
                        vm2.PasteMapCommand.Execute(null);
                        e.Handled = true;
                    }
                    return;
            }
        }

        // Keys that drive the bulk-fill buffer filled by MapGrid_PreviewTextInput.
        switch (e.Key)
        {
            case Key.Enter:
                // Bulk fill
                if (_bulkEditArmed && !string.IsNullOrWhiteSpace(_bulkEditBuffer))
                {
                    // Parsed with the invariant culture, so "." is always the decimal point;
                    // "+2.5" gives 2.5. A buffer that fails to parse, such as "-" alone or
                    // "1.2.3", fills nothing but is still cleared below.
                    if (double.TryParse(_bulkEditBuffer, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    {
                        // Editing permission is checked again here, since it may have changed
                        // after the first character was typed.
                        if (DataContext is MainViewModel fillVm && fillVm.IsEditingAllowed)
                        {
                            fillVm.FillSelectedCells(v);
                            fillVm.RequestRecomputeAfterEdit();
                            fillVm.StatusText = $"Filled {MapGrid.SelectedCells.Count} cells with {v.ToString(CultureInfo.InvariantCulture)}";
                        }
                    }
                    _bulkEditBuffer = "";
                    _bulkEditArmed = false;
                    e.Handled = true;
                }
                break;
            case Key.Back:
                // Removes the last character but stays armed even when the buffer becomes empty;
                // Enter on an empty buffer is then not handled and the flag stays set.
                if (_bulkEditArmed && _bulkEditBuffer.Length > 0)
                {
                    _bulkEditBuffer = _bulkEditBuffer[..^1];
                    if (DataContext is MainViewModel backVm)
                        backVm.StatusText = $"Bulk fill value: {_bulkEditBuffer} (press Enter to apply)";
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                if (_bulkEditArmed)
                {
                    _bulkEditBuffer = "";
                    _bulkEditArmed = false;
                    if (DataContext is MainViewModel escVm)
                        escVm.StatusText = "Bulk fill canceled.";
                    e.Handled = true;
                }
                break;
        }
    }

    private void OpenFilterManager_Click(object sender, RoutedEventArgs e)
    {
        ShowFilterManager();
    }

    private void MultiplyCells_Click(object sender, RoutedEventArgs e)
    {
        OpenMultiplyForSelection();
    }

    /// <summary>
    /// Asks for a factor in a modal dialog and multiplies the selected cells only when the dialog
    /// returns true with a factor set; cancelling changes nothing.
    /// </summary>
    private void OpenMultiplyForSelection()
    {
        if (DataContext is not MainViewModel vm) return;
        if (!vm.RequireEditingAllowed()) return;
        var win = new MultiplyCellsWindow { Owner = this };
        if (win.ShowDialog() == true && win.Factor is { } factor)
            vm.MultiplySelection(factor);
    }

    /// <summary>
    /// The filter window shares this window's DataContext, so it edits the same view model;
    /// showMathChannels chooses which tab it opens on.
    /// </summary>
    private void ShowFilterManager(bool showMathChannels = false)
    {
        var win = new FilterManagerWindow
        {
            Owner = this,
            DataContext = DataContext,
        };
        if (showMathChannels) win.ShowMathChannelsTab();
        else win.ShowFiltersTab();
        win.ShowDialog();
    }

    private void EditAxes_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.EditDisplayedGridAxes();
    }

    /// <summary>Double-clicking a map axis label opens the axis editor.</summary>
    private void MapAxisLabel_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        e.Handled = true;
        vm.EditDisplayedGridAxes();
    }

    /// <summary>
    /// Walks up from the clicked element to the nearest cell, stopping at the grid itself. A double
    /// click on display column 0, the row-axis column, opens the axis editor; clicks on data cells
    /// are left to the grid.
    /// </summary>
    private void MapGrid_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        var source = e.OriginalSource as DependencyObject;
        while (source != null && source is not DataGridCell && source is not DataGrid)
        {
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        if (source is DataGridCell cell)
        {
            if (cell.Column?.DisplayIndex == 0)
            {
                e.Handled = true;
                vm.EditDisplayedGridAxes();
            }
        }
    }

    /// <summary>
    /// Example: open at 320 px: the width is saved and the column set to 0; the next click restores
    /// 320. If the panel was dragged down to 40 px before collapsing, the earlier saved width is
    /// kept instead.
    /// </summary>
    private void ToggleLeftPanel_Click(object sender, RoutedEventArgs e)
    {
        if (LeftPanelColumn == null) return;

        // Collapse/expand using the set width (not ActualWidth). Expanding restores the last user
        // width (_leftPanelRestoreWidth, updated only while the panel is open).
        if (LeftPanelColumn.Width.Value <= 1.0)
        {
            LeftPanelColumn.Width = new GridLength(_leftPanelRestoreWidth, GridUnitType.Pixel);
            if (LeftPanelArrow != null) LeftPanelArrow.Text = "◀";
        }
        else
        {
            if (LeftPanelColumn.ActualWidth > 50) _leftPanelRestoreWidth = LeftPanelColumn.ActualWidth;
            LeftPanelColumn.Width = new GridLength(0, GridUnitType.Pixel);
            if (LeftPanelArrow != null) LeftPanelArrow.Text = "▶";
        }
    }

    /// <summary>
    /// Mirror of ToggleLeftPanel_Click for the right panel, with the arrows reversed because it
    /// sits on the other side.
    /// </summary>
    private void ToggleRightPanel_Click(object sender, RoutedEventArgs e)
    {
        if (RightPanelColumn == null) return;

        if (RightPanelColumn.Width.Value <= 1.0)
        {
            RightPanelColumn.Width = new GridLength(_rightPanelRestoreWidth, GridUnitType.Pixel);
            if (RightPanelArrow != null) RightPanelArrow.Text = "▶";
        }
        else
        {
            if (RightPanelColumn.ActualWidth > 50) _rightPanelRestoreWidth = RightPanelColumn.ActualWidth;
            RightPanelColumn.Width = new GridLength(0, GridUnitType.Pixel);
            if (RightPanelArrow != null) RightPanelArrow.Text = "◀";
        }
    }

    /// <summary>
    /// Redraws at once rather than through RequestRender, so the traces are rescaled to the new
    /// canvas size immediately.
    /// </summary>
    private void TimelineCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RenderTimeline();
    }

    /// <summary>
    /// Capturing the mouse keeps move and up events coming while the drag leaves the canvas, and
    /// focus on the canvas lets the arrow keys step the cursor afterwards.
    /// </summary>
    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (TimelinePlotCanvas == null) return;
        _isTimelineDragging = true;
        TimelinePlotCanvas.CaptureMouse();
        TimelinePlotCanvas.Focus(); // so the ← → keys (window-level KeyDown) step the cursor
        UpdateTimelineCursor(e.GetPosition(TimelinePlotCanvas).X);
    }

    private void TimelineCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (TimelinePlotCanvas == null) return;
        _isTimelineDragging = false;
        TimelinePlotCanvas.ReleaseMouseCapture();
    }

    private void TimelineCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (TimelinePlotCanvas == null || !_isTimelineDragging || e.LeftButton != MouseButtonState.Pressed) return;
        UpdateTimelineCursor(e.GetPosition(TimelinePlotCanvas).X);
    }

    /// <summary>
    /// The mouse X is clamped to the canvas before the view model picks the sample. Example: a 400
    /// px canvas with the mouse at -20 gives 0 and at 450 gives 400. Width is at least 1 so the
    /// view model never receives 0. The timeline is redrawn only when the view model reports a
    /// change.
    /// </summary>
    private void UpdateTimelineCursor(double canvasX)
    {
        if (DataContext is not MainViewModel vm || TimelinePlotCanvas == null) return;
        double width = Math.Max(1, TimelinePlotCanvas.ActualWidth);
        double clampedX = Math.Clamp(canvasX, 0, width);
        if (vm.SetTimelineCursorFromCanvasPosition(clampedX, width))
            RequestRender(timeline: true);
    }

    /// <summary>
    /// Clears the canvas, cursor line, scale and labels first, so any early return leaves an empty
    /// timeline. Times map linearly to X: times 0..10 on a 500 px canvas put t = 2 at x = 100. Each
    /// series gets its own vertical scale, so traces with very different units share the plot, and
    /// a legend line shows its unpadded range.
    /// </summary>
    private void RenderTimeline()
    {
        if (TimelinePlotCanvas == null) return;
        TimelinePlotCanvas.Children.Clear();
        _timelineCursorLine = null;
        _tlHasScale = false;
        SetTimelineAxisLabels("", "", "", "");
        UpdateTimelineReadoutPlacement(null, 0);

        if (DataContext is not MainViewModel vm || !vm.TimelineHasData || vm.TimelineSeries.Count == 0 || vm.TimelineTimes.Count == 0)
            return;

        double width = TimelinePlotCanvas.ActualWidth;
        double height = TimelinePlotCanvas.ActualHeight;
        // Canvases 20 px or smaller in either direction are left empty.
        if (width <= 20 || height <= 20) return;
        // Clip traces and labels to the canvas.
        TimelinePlotCanvas.Clip = new RectangleGeometry(new Rect(0, 0, width, height));

        double plotWidth = Math.Max(1, width);
        double plotHeight = Math.Max(1, height);

        double minTime = vm.TimelineTimes.Min();
        double maxTime = vm.TimelineTimes.Max();
        // Identical first and last times would divide by zero; widening the range to 1 puts every
        // sample at the left edge.
        if (Math.Abs(maxTime - minTime) < double.Epsilon)
            maxTime = minTime + 1.0;

        _tlMinTime = minTime;
        _tlMaxTime = maxTime;
        _tlPlotWidth = plotWidth;
        _tlPlotHeight = plotHeight;
        _tlHasScale = true;

        SetTimelineAxisLabels("", "",
            minTime.ToString("0.###", CultureInfo.InvariantCulture),
            maxTime.ToString("0.###", CultureInfo.InvariantCulture));

        double legendY = 2;
        foreach (var series in vm.TimelineSeries)
        {
            // Only finite values count toward the range; null, NaN and infinities are skipped.
            var values = series.Values.Where(v => v.HasValue && double.IsFinite(v!.Value)).Select(v => v!.Value);
            double minValue = double.PositiveInfinity;
            double maxValue = double.NegativeInfinity;
            foreach (double v in values)
            {
                if (v < minValue) minValue = v;
                if (v > maxValue) maxValue = v;
            }

            // A series with no finite value has no line and no legend entry.
            if (double.IsInfinity(minValue)) continue;
            double axisMin = minValue;
            double axisMax = maxValue;
            // A flat series is given a range of 1 around its value, so 5 becomes 4.5..5.5 and
            // draws mid-height. Otherwise 8% padding is added at both ends: 10..20 becomes
            // 9.2..20.8, keeping the trace off the canvas edges.
            if (Math.Abs(axisMax - axisMin) < double.Epsilon)
            {
                axisMin -= 0.5;
                axisMax += 0.5;
            }
            else
            {
                double pad = (axisMax - axisMin) * 0.08;
                axisMin -= pad;
                axisMax += pad;
            }
            double axisRange = axisMax - axisMin;

            Polyline? line = null;
            // Stops at the shorter of the time and value lists, so a series with fewer values
            // simply ends early.
            for (int i = 0; i < vm.TimelineTimes.Count && i < series.Values.Count; i++)
            {
                double? dv = series.Values[i];
                if (!dv.HasValue || !double.IsFinite(dv.Value))
                {
                    // A missing or non-finite value ends the current polyline; the next valid
                    // sample starts a new one, leaving a visible gap.
                    line = null;
                    continue;
                }

                double xPos = ((vm.TimelineTimes[i] - minTime) / (maxTime - minTime)) * plotWidth;
                double yFraction = ((dv.Value - axisMin) / axisRange);
                double y = (1.0 - yFraction) * plotHeight;
                // Points are clamped one pixel inside the canvas so the stroke is not clipped away
                // at the edges.
                xPos = Math.Clamp(xPos, 0, Math.Max(0, plotWidth - 1));
                y = Math.Clamp(y, 0, Math.Max(0, plotHeight - 1));

                if (line == null)
                {
                    line = new Polyline { Stroke = series.Stroke, StrokeThickness = 1.5 };
                    TimelinePlotCanvas.Children.Add(line);
                }

                line.Points.Add(new Point(xPos, y));
            }

            var txt = new TextBlock
            {
                Text = $"{series.Name}: {minValue.ToString("0.###", CultureInfo.InvariantCulture)} .. {maxValue.ToString("0.###", CultureInfo.InvariantCulture)}",
                Foreground = series.Stroke,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(txt, 4);
            // Legend lines stack 14 px apart from the top-left, one per drawn series.
            Canvas.SetTop(txt, legendY);
            TimelinePlotCanvas.Children.Add(txt);
            legendY += 14;
        }

        RenderTimelineCursor();
    }

    /// <summary>
    /// Replaces the cursor line using the scale saved by the last RenderTimeline. Example: times
    /// 0..10 on a 500 px plot put a cursor at t = 7.5 at x = 375. An index outside the time list
    /// draws no line and puts the readout back on the right.
    /// </summary>
    private void RenderTimelineCursor()
    {
        if (TimelinePlotCanvas == null) return;
        if (_timelineCursorLine != null)
        {
            TimelinePlotCanvas.Children.Remove(_timelineCursorLine);
            _timelineCursorLine = null;
        }
        if (!_tlHasScale || DataContext is not MainViewModel vm) { UpdateTimelineReadoutPlacement(null, 0); return; }
        int idx = vm.TimelineCursorIndex;
        if (idx < 0 || idx >= vm.TimelineTimes.Count) { UpdateTimelineReadoutPlacement(null, _tlPlotWidth); return; }
        double range = _tlMaxTime - _tlMinTime;
        if (range <= 0) range = 1.0;
        double x = ((vm.TimelineTimes[idx] - _tlMinTime) / range) * _tlPlotWidth;
        _timelineCursorLine = new Line
        {
            X1 = x, Y1 = 0,
            X2 = x, Y2 = _tlPlotHeight,
            Stroke = _timelineCursorBrush,
            StrokeThickness = 1.4,
            IsHitTestVisible = false,
        };
        TimelinePlotCanvas.Children.Add(_timelineCursorLine);
        UpdateTimelineReadoutPlacement(x, _tlPlotWidth);
    }

    /// <summary>
    /// Keeps the readout box from covering the cursor line. Example: plot 800 px, readout 220 px
    /// wide: the limit is 800 - 220 - 24 = 556, so a cursor at x = 600 moves the readout to the
    /// left side. Before the readout is measured its width is taken as 220.
    /// </summary>
    private void UpdateTimelineReadoutPlacement(double? cursorX, double plotWidth)
    {
        if (TimelineReadoutBorder == null) return;
        if (cursorX == null || plotWidth <= 0)
        {
            TimelineReadoutBorder.HorizontalAlignment = HorizontalAlignment.Right;
            return;
        }

        double borderWidth = TimelineReadoutBorder.ActualWidth > 0 ? TimelineReadoutBorder.ActualWidth : 220;
        double safeRightLimit = Math.Max(0, plotWidth - borderWidth - 24);
        TimelineReadoutBorder.HorizontalAlignment = cursorX.Value >= safeRightLimit
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
    }

    /// <summary>Scrolls the map so the cell under the timeline cursor is in view.</summary>
    private void ScrollMapToTimelineCursor()
    {
        // Nothing happens without a cursor cell or when its row or column is outside the grid.
        if (DataContext is not MainViewModel vm || vm.TimelineCursorCellAt is not { } cursorCell) return;
        // Nothing to scroll while the grid isn't shown.
        if (!MapGrid.IsVisible) return;
        var (row, col) = cursorCell;
        // The map column is moved past the row-axis column to get the grid column.
        int gridColumnIndex = col + MapGridDataColumnOffset;
        if (row < 0 || row >= MapGrid.Items.Count || gridColumnIndex < 0 || gridColumnIndex >= MapGrid.Columns.Count) return;
        MapGrid.ScrollIntoView(MapGrid.Items[row], MapGrid.Columns[gridColumnIndex]);
    }

    private void MapGrid_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // Any scroll moves the cells under the overlay, so the cursor path has to be redrawn in
        // its new place.
        if (e.HorizontalChange != 0 || e.VerticalChange != 0)
            RequestRender(overlay: true);
    }

    /// <summary>
    /// Draws the timeline cursor path as one red polyline through cell centres. Only cells with a
    /// realised container get a centre, so the line runs through the visible part of the path;
    /// fewer than two visible points draw nothing. The canvas is sized to the grid and clipped to
    /// the cell area.
    /// </summary>
    private void RenderMapCursorOverlay()
    {
        if (MapCursorOverlayCanvas == null)
            return;

        MapCursorOverlayCanvas.Children.Clear();
        if (DataContext is not MainViewModel vm)
            return;

        if (vm.TimelineCursorPath.Count < 2)
            return;

        SetCanvasSize(MapCursorOverlayCanvas, MapGrid.ActualWidth, MapGrid.ActualHeight);
        // Keep the path inside the cell area, off the headers.
        MapCursorOverlayCanvas.Clip = new System.Windows.Media.RectangleGeometry(MapCellsArea());
        var centers = new List<Point>();
        foreach (var item in vm.TimelineCursorPath)
            if (TryGetCellCenter(item.Y, item.X, out var p)) centers.Add(p);

        if (centers.Count < 2)
            return;

        // One polyline through the centers of the visible path cells.
        var overlay = new Polyline
        {
            Stroke = System.Windows.Media.Brushes.Red,
            StrokeThickness = 2.0,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        };
        foreach (var center in centers)
            overlay.Points.Add(center);

        MapCursorOverlayCanvas.Children.Add(overlay);
    }

    /// <summary>The map's cell area (scroll content minus the row-axis column) in overlay coordinates.</summary>
    private Rect MapCellsArea()
    {
        // Falls back to the whole canvas when the grid's scroll presenter cannot be found or has
        // not been laid out yet.
        var whole = new Rect(0, 0, MapCursorOverlayCanvas.Width, MapCursorOverlayCanvas.Height);
        var scroller = FindVisualChild<ScrollViewer>(MapGrid);
        if (scroller?.Template.FindName("PART_ScrollContentPresenter", scroller) is not FrameworkElement presenter
            || presenter.ActualWidth <= 0)
            return whole;
        try
        {
            Rect bounds = presenter.TransformToVisual(MapCursorOverlayCanvas)
                .TransformBounds(new Rect(0, 0, presenter.ActualWidth, presenter.ActualHeight));
            // The first grid column is the row-axis column; its width is cut from the left so the
            // path never draws over the row labels.
            double axisColumnWidth = MapGrid.Columns.Count > 0 ? MapGrid.Columns[0].ActualWidth : 0;
            return new Rect(bounds.Left + axisColumnWidth, bounds.Top,
                Math.Max(0, bounds.Width - axisColumnWidth), bounds.Height);
        }
        catch (InvalidOperationException)
        {
            return whole;
        }
    }

    /// <summary>
    /// Returns the centre of a cell in overlay coordinates, or false when the cell has no container
    /// or cannot be transformed to the overlay.
    /// </summary>
    private bool TryGetCellCenter(int rowIndex, int columnIndex, out Point center)
    {
        center = default;
        var cell = GetCell(rowIndex, columnIndex);
        if (cell == null || MapCursorOverlayCanvas == null) return false;
        try
        {
            center = cell.TransformToVisual(MapCursorOverlayCanvas)
                .Transform(new Point(cell.ActualWidth / 2, cell.ActualHeight / 2));
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Finds the realised cell for a map row and column. The column passes through DisplayColumnX
    /// and the row-axis offset. Rows scrolled out of a virtualised grid have no container and give
    /// null; a row whose template has not been applied yet gets ApplyTemplate once before its cells
    /// presenter is looked up again.
    /// </summary>
    private DataGridCell? GetCell(int rowIndex, int columnIndex)
    {
        if (DataContext is MainViewModel vm)
            columnIndex = vm.DisplayColumnX(columnIndex);
        int gridColumnIndex = columnIndex + MapGridDataColumnOffset;
        if (rowIndex < 0 || gridColumnIndex < 0 || rowIndex >= MapGrid.Items.Count || gridColumnIndex >= MapGrid.Columns.Count)
            return null;

        if (MapGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) is not DataGridRow row)
            return null;

        var presenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (presenter == null)
        {
            row.ApplyTemplate();
            presenter = FindVisualChild<DataGridCellsPresenter>(row);
        }
        if (presenter == null) return null;

        return presenter.ItemContainerGenerator.ContainerFromIndex(gridColumnIndex) as DataGridCell;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first descendant of type T, or null
    /// if there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindVisualChild<T>(child);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>
    /// RenderTimeline passes empty strings for both value labels and fills only the time labels.
    /// </summary>
    private void SetTimelineAxisLabels(string maxValue, string minValue, string minTime, string maxTime)
    {
        if (TimelineMaxValueText != null) TimelineMaxValueText.Text = maxValue;
        if (TimelineMinValueText != null) TimelineMinValueText.Text = minValue;
        if (TimelineMinTimeText != null) TimelineMinTimeText.Text = minTime;
        if (TimelineMaxTimeText != null) TimelineMaxTimeText.Text = maxTime;
    }

    // ----- 3D Map rendering -----

    private void RenderMap3D()
    {
        RenderMap3DSlot(Map3DTopViewport, Map3DTopCamera, Map3DTopOverlayCanvas, Map3DTopStatusText,
            (DataContext as MainViewModel)?.Map3DTopMapId);
        RenderMap3DSlot(Map3DBottomViewport, Map3DBottomCamera, Map3DBottomOverlayCanvas, Map3DBottomStatusText,
            (DataContext as MainViewModel)?.Map3DBottomMapId);
    }

    /// <summary>
    /// Rebuilds one 3D slot. Its stored axis info and overlay are cleared first, so rotating after
    /// an early return draws no stale labels. Missing or non-finite cells become null, and the rest
    /// set the value range. Row 0 goes to z = +1 and column 0 to x = +1; values scale from 0 to 1.8
    /// in height. Example: min 10, max 30, value 20 gives y = 0.9.
    /// </summary>
    private void RenderMap3DSlot(Viewport3D viewport, PerspectiveCamera camera, Canvas overlayCanvas,
        TextBlock statusText, string? configuredMapId)
    {
        if (viewport == null || statusText == null || overlayCanvas == null) return;
        SetMap3DAxisInfo(overlayCanvas, null);
        viewport.Children.Clear();
        ResetMap3DOverlay(viewport, overlayCanvas);

        if (DataContext is not MainViewModel vm || vm.GridRows.Count == 0)
        {
            statusText.Visibility = Visibility.Visible;
            statusText.Text = "Load a map to display the 3D surface.";
            return;
        }

        string? mapId = ResolveMap3DLayer(vm, configuredMapId);
        if (string.IsNullOrWhiteSpace(mapId))
        {
            statusText.Visibility = Visibility.Visible;
            statusText.Text = "Select a map to display the 3D surface.";
            return;
        }

        var map = vm.GetMapOnItsGrid(mapId);
        // A null map gives zero rows and columns, so both the null case and an empty grid reach
        // the same status message.
        int rowCount = map?.Values.GetLength(0) ?? 0;
        int columnCount = map?.Values.GetLength(1) ?? 0;
        if (map == null || rowCount == 0 || columnCount == 0)
        {
            statusText.Visibility = Visibility.Visible;
            statusText.Text = "The selected map does not have any grid cells to render.";
            return;
        }

        var values = new double?[rowCount, columnCount];
        double minValue = double.MaxValue;
        double maxValue = double.MinValue;
        bool anyValue = false;
        for (int r = 0; r < rowCount; r++)
        {
            for (int c = 0; c < columnCount; c++)
            {
                double? v = map.Values[r, c];
                if (v.HasValue && double.IsFinite(v.Value))
                {
                    values[r, c] = v.Value;
                    minValue = Math.Min(minValue, v.Value);
                    maxValue = Math.Max(maxValue, v.Value);
                    anyValue = true;
                }
            }
        }

        if (!anyValue)
        {
            statusText.Visibility = Visibility.Visible;
            statusText.Text = "The selected map has no numeric data to render in 3D.";
            return;
        }

        statusText.Visibility = Visibility.Collapsed;
        UpdateMap3DCamera(camera);
        viewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(Colors.White) });

        var wireMesh = new MeshGeometry3D();
        var cubeMesh = new MeshGeometry3D();
        var points = new Point3D[rowCount, columnCount];
        // The 1e-9 floor avoids dividing by zero on a flat map; every cell then sits at y = 0.
        double valueRange = Math.Max(1e-9, maxValue - minValue);
        for (int r = 0; r < rowCount; r++)
        {
            double rowT = rowCount == 1 ? 0 : (double)r / (rowCount - 1);
            double z = Map3DCubeMaxZ - rowT * (Map3DCubeMaxZ - Map3DCubeMinZ);
            for (int c = 0; c < columnCount; c++)
            {
                // Example: 5 columns put column 1 at colT = 0.25 and x = 1 - 0.25 * 2 = 0.5. A
                // single column or row is placed at colT or rowT 0, on the +1 edge.
                double colT = columnCount == 1 ? 0 : (double)c / (columnCount - 1);
                double x = Map3DCubeMaxX - colT * (Map3DCubeMaxX - Map3DCubeMinX);
                // Missing cells are drawn at the minimum height.
                double value = values[r, c] ?? minValue;
                double y = Map3DCubeMinY + (value - minValue) / valueRange * (Map3DCubeMaxY - Map3DCubeMinY);
                points[r, c] = new Point3D(x, y, z);
            }
        }

        // Wireframe: one thin segment between each pair of neighbours, first along rows, then
        // along columns.
        for (int r = 0; r < rowCount; r++)
            for (int c = 0; c < columnCount - 1; c++)
                AddLineSegment(wireMesh, points[r, c], points[r, c + 1], 0.012);
        for (int c = 0; c < columnCount; c++)
            for (int r = 0; r < rowCount - 1; r++)
                AddLineSegment(wireMesh, points[r, c], points[r + 1, c], 0.012);

        AddCubeOutline(cubeMesh, 0.018);
        AddSurface(viewport, points, values, rowCount, columnCount, minValue, maxValue);

        // The grid's X axis labels 3D X, its Y axis labels 3D Z, and the vertical title is the
        // map's workspace name, or its id when no workspace map matches.
        var info = new Map3DAxisInfo
        {
            RowCount = rowCount,
            ColumnCount = columnCount,
            MinValue = minValue,
            MaxValue = maxValue,
            XName = AxisDisplayName(map.Grid.AxisX, "X"),
            ZName = AxisDisplayName(map.Grid.AxisY, "Y"),
            YName = vm.WorkspaceMaps.FirstOrDefault(m => m.MapId == mapId)?.Name ?? mapId,
        };
        // Tick values fall back to the column index where the axis has no breakpoint for that
        // column, and row labels fall back to the row number.
        var breakpoints = map.Grid.AxisX.Breakpoints;
        for (int c = 0; c < columnCount; c++)
            info.XBreaks.Add(breakpoints != null && c < breakpoints.Count ? breakpoints[c] : c);
        for (int r = 0; r < rowCount; r++)
            info.ZLabels.Add(r < map.RowLabels.Count ? map.RowLabels[r] : r.ToString(CultureInfo.InvariantCulture));
        SetMap3DAxisInfo(overlayCanvas, info);

        var cubeBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90));
        viewport.Children.Add(new ModelVisual3D
        {
            Content = new GeometryModel3D
            {
                Geometry = cubeMesh,
                Material = new DiffuseMaterial(cubeBrush),
                BackMaterial = new DiffuseMaterial(cubeBrush),
            },
        });
        var wireBrush = new SolidColorBrush(Color.FromRgb(28, 28, 28));
        viewport.Children.Add(new ModelVisual3D
        {
            Content = new GeometryModel3D
            {
                Geometry = wireMesh,
                Material = new DiffuseMaterial(wireBrush),
                BackMaterial = new DiffuseMaterial(wireBrush),
            },
        });

        // Mark the selected cells of the displayed grid.
        var markerMesh = new MeshGeometry3D();
        for (int r = 0; r < rowCount; r++)
        {
            for (int c = 0; c < columnCount; c++)
            {
                // Selection is checked only when the map shown is the displayed grid; each
                // selected cell gets a marker 0.03 above its surface point.
                if (map.IsDisplayedGrid && vm.IsMapCellSelected(r, c))
                {
                    var p = points[r, c];
                    AddMap3DHighlightMarker(markerMesh, new Point3D(p.X, p.Y + 0.03, p.Z));
                }
            }
        }
        // The marker model is added only when at least one cell is selected.
        if (markerMesh.Positions.Count > 0)
        {
            var markerBrush = new SolidColorBrush(Color.FromRgb(30, 144, 255));
            viewport.Children.Add(new ModelVisual3D
            {
                Content = new GeometryModel3D
                {
                    Geometry = markerMesh,
                    Material = new DiffuseMaterial(markerBrush),
                    BackMaterial = new DiffuseMaterial(markerBrush),
                },
            });
        }

        // Labels are drawn last, after UpdateMap3DCamera has set the camera they are projected
        // with.
        DrawMap3DAxes(viewport, camera, overlayCanvas, info);
    }

    /// <summary>
    /// Uses DisplayName, then ChannelId, then the fallback, adding units in brackets when present.
    /// Example: DisplayName "Speed" with units "km/h" gives "Speed (km/h)"; a null axis gives the
    /// fallback alone.
    /// </summary>
    private static string AxisDisplayName(AxisDefinition? axis, string fallback)
    {
        if (axis == null) return fallback;
        string name = !string.IsNullOrWhiteSpace(axis.DisplayName) ? axis.DisplayName
            : !string.IsNullOrWhiteSpace(axis.ChannelId) ? axis.ChannelId
            : fallback;
        return !string.IsNullOrWhiteSpace(axis.Units) ? name + " (" + axis.Units + ")" : name;
    }

    /// <summary>
    /// The slot is identified by comparing the overlay canvas with the top and bottom canvases; any
    /// other canvas stores nothing.
    /// </summary>
    private void SetMap3DAxisInfo(Canvas overlayCanvas, Map3DAxisInfo? info)
    {
        if (overlayCanvas == Map3DTopOverlayCanvas) _map3DTopAxis = info;
        else if (overlayCanvas == Map3DBottomOverlayCanvas) _map3DBottomAxis = info;
    }

    /// <summary>
    /// Redraws the 2D labels over a 3D view by projecting points just outside the box with the
    /// camera's view and projection matrices. At most about eight labels per horizontal axis: 20
    /// columns give step 2 and 10 labels, 5 columns give step 1. A point that projects to null gets
    /// no label. Views under 8 px get only a cleared canvas.
    /// </summary>
    private static void DrawMap3DAxes(Viewport3D viewport, PerspectiveCamera camera, Canvas overlayCanvas, Map3DAxisInfo? info)
    {
        if (viewport == null || overlayCanvas == null) return;
        double w = viewport.ActualWidth;
        double h = viewport.ActualHeight;
        SetCanvasSize(overlayCanvas, w, h);
        overlayCanvas.Children.Clear();
        if (info == null || w < 8 || h < 8) return;

        Matrix3D view = Camera3DMath.GetViewMatrix(camera);
        Matrix3D proj = Camera3DMath.GetProjectionMatrix(camera, w / h);
        var tickBrush = new SolidColorBrush(Color.FromRgb(166, 216, 240));
        tickBrush.Freeze();
        Brush titleBrush = Brushes.White;

        Point? Project(double x, double y, double z) =>
            Camera3DMath.Project(new Point3D(x, y, z), view, proj, w, h);

        void AddLabel(Point? at, string text, Brush brush, bool bold, double dx = 2, double dy = -7)
        {
            if (at is not { } p) return;
            var label = new TextBlock
            {
                Text = text,
                Foreground = brush,
                FontSize = bold ? 11 : 9,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(label, p.X + dx);
            Canvas.SetTop(label, p.Y + dy);
            overlayCanvas.Children.Add(label);
        }

        int columnStep = Math.Max(1, info.ColumnCount / 8);
        for (int i = 0; i < info.ColumnCount; i += columnStep)
        {
            // Same column placement as the surface: column i of n sits at x = 1 - i / (n - 1) * 2.
            double x = info.ColumnCount == 1 ? 0 : 1 - (double)i / (info.ColumnCount - 1) * 2;
            AddLabel(Project(x, -0.1, -1.1), FmtAxis(info.XBreaks[i]), tickBrush, false, -8, 0);
        }

        int rowStep = Math.Max(1, info.RowCount / 8);
        for (int i = 0; i < info.RowCount; i += rowStep)
        {
            double z = info.RowCount == 1 ? 0 : 1 - (double)i / (info.RowCount - 1) * 2;
            AddLabel(Project(1.1, -0.05, z), info.ZLabels[i], tickBrush, false, 2, 0);
        }

        // Value ticks use the scatter plot's tick calculation and the same height scaling as the
        // surface, placed along the front-left edge at x = -1, z = +1.
        double[] ticks = ScatterPlotRenderer.CalculateTicks(new AxisRange(info.MinValue, info.MaxValue), ScatterPlotRenderer.TargetTickCount);
        double valueRange = Math.Max(1e-9, info.MaxValue - info.MinValue);
        foreach (double tick in ticks)
        {
            double y = Map3DCubeMinY + (tick - info.MinValue) / valueRange * (Map3DCubeMaxY - Map3DCubeMinY);
            AddLabel(Project(-1, y, 1), FmtAxis(tick), tickBrush, false, -34, -7);
        }

        // Axis titles sit just beyond the box ends; the vertical title is placed at height 1.92,
        // just above the box top of 1.8.
        AddLabel(Project(-1.18, 0, -1.1), info.XName, titleBrush, true, 2, -7);
        AddLabel(Project(1, 0, -1.18), info.ZName, titleBrush, true, 2, -7);
        AddLabel(Project(-1, 1.92, 1), info.YName, titleBrush, true, -34, -7);
    }

    /// <summary>
    /// Values of 100 or more are shown without decimals and smaller ones with up to two, so 1234.7
    /// gives "1235" and 3.14159 gives "3.14"; NaN and infinities give an empty label.
    /// </summary>
    private static string FmtAxis(double v)
    {
        if (!double.IsFinite(v)) return "";
        return Math.Abs(v) >= 100
            ? v.ToString("0", CultureInfo.InvariantCulture)
            : v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string? ResolveMap3DLayer(MainViewModel vm, string? configuredMapId)
    {
        return !string.IsNullOrWhiteSpace(configuredMapId) ? configuredMapId : vm.SelectedMapLayer;
    }

    /// <summary>
    /// Orbits at a fixed distance of 4.5 around the box's centre line point (0, 0.9, 0), always
    /// looking at it with Y up. Example: yaw 0, pitch 0 puts the camera at (4.5, 0.9, 0) looking
    /// along -X; larger pitch raises it above the map.
    /// </summary>
    private void UpdateMap3DCamera(PerspectiveCamera camera)
    {
        if (camera == null) return;
        double yaw = _map3DYawDegrees * Math.PI / 180.0;
        double pitch = _map3DPitchDegrees * Math.PI / 180.0;
        double distance = 4.5;
        var target = new Point3D(0, 0.9, 0);
        var position = new Point3D(
            target.X + distance * Math.Cos(pitch) * Math.Cos(yaw),
            target.Y + distance * Math.Sin(pitch),
            target.Z + distance * Math.Cos(pitch) * Math.Sin(yaw));
        Vector3D lookDirection = target - position;
        camera.Position = position;
        camera.LookDirection = lookDirection;
        camera.UpDirection = new Vector3D(0, 1, 0);
        camera.FieldOfView = 42;
    }

    /// <summary>
    /// Sizes the overlay to the viewport (0 when there is none) and removes every label.
    /// </summary>
    private static void ResetMap3DOverlay(Viewport3D? viewport, Canvas overlayCanvas)
    {
        if (overlayCanvas == null) return;
        SetCanvasSize(overlayCanvas, viewport?.ActualWidth ?? 0, viewport?.ActualHeight ?? 0);
        overlayCanvas.Children.Clear();
    }

    /// <summary>
    /// Colours each quad between four neighbouring points by the average of its corners, missing
    /// corners counted as the minimum. Colours go into a bitmap with one pixel per quad, and all
    /// four vertices of a quad share that pixel's centre as texture coordinate, so each quad is one
    /// flat colour. Example: a 3 by 4 map gives 2 by 3 quads, a 3 by 2 pixel image, 24 bytes,
    /// 12-byte stride.
    /// </summary>
    private static void AddSurface(Viewport3D viewport, Point3D[,] points, double?[,] values,
        int rowCount, int columnCount, double minValue, double maxValue)
    {
        int quadRows = rowCount - 1;
        int quadColumns = columnCount - 1;
        // A single row or column has no quads, so no surface is drawn; the wireframe still shows
        // the line.
        if (quadRows <= 0 || quadColumns <= 0) return;

        var mesh = new MeshGeometry3D();
        byte[] pixels = new byte[quadRows * quadColumns * 4];
        for (int r = 0; r < quadRows; r++)
        {
            for (int c = 0; c < quadColumns; c++)
            {
                double average = (values[r, c].GetValueOrDefault(minValue)
                    + values[r, c + 1].GetValueOrDefault(minValue)
                    + values[r + 1, c].GetValueOrDefault(minValue)
                    + values[r + 1, c + 1].GetValueOrDefault(minValue)) / 4;
                // A colour that cannot be made for the average falls back to light grey.
                if (!HeatmapValueToBrushConverter.TryCreateColor(average, minValue, maxValue, out Color color))
                    color = Colors.LightGray;

                int pixel = (r * quadColumns + c) * 4;
                // Bgra32 stores blue, green, red, then alpha, in that byte order; alpha 255 makes
                // each quad opaque.
                pixels[pixel] = color.B;
                pixels[pixel + 1] = color.G;
                pixels[pixel + 2] = color.R;
                pixels[pixel + 3] = 255;

                int start = mesh.Positions.Count;
                mesh.Positions.Add(points[r, c]);
                mesh.Positions.Add(points[r + 1, c]);
                mesh.Positions.Add(points[r, c + 1]);
                mesh.Positions.Add(points[r + 1, c + 1]);
                var uv = new Point((c + 0.5) / quadColumns, (r + 0.5) / quadRows);
                mesh.TextureCoordinates.Add(uv);
                mesh.TextureCoordinates.Add(uv);
                mesh.TextureCoordinates.Add(uv);
                mesh.TextureCoordinates.Add(uv);
                // Two triangles per quad, (0,1,2) and (2,1,3), over the corners added as (r,c),
                // (r+1,c), (r,c+1), (r+1,c+1).
                mesh.TriangleIndices.Add(start);
                mesh.TriangleIndices.Add(start + 1);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start + 2);
                mesh.TriangleIndices.Add(start + 1);
                mesh.TriangleIndices.Add(start + 3);
            }
        }

        // The bitmap, brush and material are frozen because none of them change after creation.
        var bitmap = BitmapSource.Create(quadColumns, quadRows, 96, 96, PixelFormats.Bgra32, null, pixels, quadColumns * 4);
        bitmap.Freeze();
        var brush = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
        brush.Freeze();
        var material = new DiffuseMaterial(brush);
        material.Freeze();
        viewport.Children.Add(new ModelVisual3D
        {
            Content = new GeometryModel3D { Geometry = mesh, Material = material, BackMaterial = material },
        });
    }

    /// <summary>
    /// Corner names give the min (0) or max (1) side on X, Y and Z in that order; the twelve
    /// segments are the bottom square, the top square and the four uprights.
    /// </summary>
    private static void AddCubeOutline(MeshGeometry3D mesh, double thickness)
    {
        var p000 = new Point3D(Map3DCubeMinX, Map3DCubeMinY, Map3DCubeMinZ);
        var p100 = new Point3D(Map3DCubeMaxX, Map3DCubeMinY, Map3DCubeMinZ);
        var p010 = new Point3D(Map3DCubeMinX, Map3DCubeMaxY, Map3DCubeMinZ);
        var p110 = new Point3D(Map3DCubeMaxX, Map3DCubeMaxY, Map3DCubeMinZ);
        var p001 = new Point3D(Map3DCubeMinX, Map3DCubeMinY, Map3DCubeMaxZ);
        var p101 = new Point3D(Map3DCubeMaxX, Map3DCubeMinY, Map3DCubeMaxZ);
        var p011 = new Point3D(Map3DCubeMinX, Map3DCubeMaxY, Map3DCubeMaxZ);
        var p111 = new Point3D(Map3DCubeMaxX, Map3DCubeMaxY, Map3DCubeMaxZ);
        AddLineSegment(mesh, p000, p100, thickness);
        AddLineSegment(mesh, p100, p110, thickness);
        AddLineSegment(mesh, p110, p010, thickness);
        AddLineSegment(mesh, p010, p000, thickness);
        AddLineSegment(mesh, p001, p101, thickness);
        AddLineSegment(mesh, p101, p111, thickness);
        AddLineSegment(mesh, p111, p011, thickness);
        AddLineSegment(mesh, p011, p001, thickness);
        AddLineSegment(mesh, p000, p001, thickness);
        AddLineSegment(mesh, p100, p101, thickness);
        AddLineSegment(mesh, p110, p111, thickness);
        AddLineSegment(mesh, p010, p011, thickness);
    }

    /// <summary>
    /// Starts a rotation drag; capturing the mouse keeps move events coming when the pointer leaves
    /// the viewport.
    /// </summary>
    private void Map3DViewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Viewport3D viewport) return;
        _isMap3DRotating = true;
        _map3DLastMousePosition = e.GetPosition(viewport);
        viewport.CaptureMouse();
    }

    private void Map3DViewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Viewport3D viewport) return;
        _isMap3DRotating = false;
        viewport.ReleaseMouseCapture();
    }

    /// <summary>
    /// Rotates both views together. Example: dragging 10 px right adds 6 degrees of yaw, 10 px down
    /// adds 4 degrees of pitch, clamped to ±80. Only the cameras and label overlays are updated;
    /// the meshes stay as they are because only the viewpoint changes.
    /// </summary>
    private void Map3DViewport_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isMap3DRotating || sender is not Viewport3D viewport || e.LeftButton != MouseButtonState.Pressed) return;
        Point position = e.GetPosition(viewport);
        Vector delta = position - _map3DLastMousePosition;
        _map3DLastMousePosition = position;
        _map3DYawDegrees += delta.X * 0.6;
        _map3DPitchDegrees += delta.Y * 0.4;
        _map3DPitchDegrees = Math.Clamp(_map3DPitchDegrees, -80, 80);
        UpdateMap3DCamera(Map3DTopCamera);
        UpdateMap3DCamera(Map3DBottomCamera);
        DrawMap3DAxes(Map3DTopViewport, Map3DTopCamera, Map3DTopOverlayCanvas, _map3DTopAxis);
        DrawMap3DAxes(Map3DBottomViewport, Map3DBottomCamera, Map3DBottomOverlayCanvas, _map3DBottomAxis);
    }

    /// <summary>
    /// A small three-axis cross, 0.1 long on each axis, centred on the marked point.
    /// </summary>
    private static void AddMap3DHighlightMarker(MeshGeometry3D mesh, Point3D c)
    {
        AddLineSegment(mesh, new Point3D(c.X - 0.05, c.Y, c.Z), new Point3D(c.X + 0.05, c.Y, c.Z), 0.022);
        AddLineSegment(mesh, new Point3D(c.X, c.Y - 0.05, c.Z), new Point3D(c.X, c.Y + 0.05, c.Z), 0.022);
        AddLineSegment(mesh, new Point3D(c.X, c.Y, c.Z - 0.05), new Point3D(c.X, c.Y, c.Z + 0.05), 0.022);
    }

    /// <summary>
    /// Draws a segment as a flat ribbon quad, 2 × thickness wide, built from a side vector
    /// perpendicular to both the segment and the Z axis, or to Y when the segment runs along Z.
    /// Zero-length segments are skipped. The models that use these meshes set BackMaterial, so
    /// ribbons show from both sides.
    /// </summary>
    private static void AddLineSegment(MeshGeometry3D mesh, Point3D start, Point3D end, double thickness)
    {
        Vector3D direction = end - start;
        if (direction.LengthSquared < 1e-12) return;
        direction.Normalize();
        Vector3D side = Vector3D.CrossProduct(direction, new Vector3D(0, 0, 1));
        if (side.LengthSquared < 1e-12)
            side = Vector3D.CrossProduct(direction, new Vector3D(0, 1, 0));
        side.Normalize();
        side *= thickness;

        int first = mesh.Positions.Count;
        mesh.Positions.Add(start - side);
        mesh.Positions.Add(start + side);
        mesh.Positions.Add(end + side);
        mesh.Positions.Add(end - side);
        mesh.TriangleIndices.Add(first);
        mesh.TriangleIndices.Add(first + 1);
        mesh.TriangleIndices.Add(first + 2);
        mesh.TriangleIndices.Add(first);
        mesh.TriangleIndices.Add(first + 2);
        mesh.TriangleIndices.Add(first + 3);
    }

    /// <summary>
    /// Without unsaved config changes the window closes at once. Otherwise a closed or cancelled
    /// dialog keeps it open, No closes without saving, and Save runs the save command and then
    /// checks again, staying open if changes remain.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        _automationServer?.Stop();
        if (DataContext is not MainViewModel vm) return;
        if (!vm.HasUnsavedConfigChanges()) return;

        var dlg = new UnsavedChangesWindow { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Choice == UnsavedChangesChoice.Cancel)
        {
            e.Cancel = true;
            return;
        }

        switch (dlg.Choice)
        {
            case UnsavedChangesChoice.Save:
                vm.SaveConfigCommand.Execute(null);
                break;
            case UnsavedChangesChoice.No:
                return;
        }

        // Saving failed or was declined in the save dialog — stay open.
        if (vm.HasUnsavedConfigChanges())
            e.Cancel = true;
    }

    /// <summary>
    /// Returns true when it is fine to leave the current config: nothing unsaved, the user chose
    /// No, or saving cleared the changes. A closed or cancelled dialog returns false.
    /// </summary>
    private bool AskSaveBeforeLeavingConfig()
    {
        if (DataContext is not MainViewModel vm || !vm.HasUnsavedConfigChanges()) return true;

        var dlg = new UnsavedChangesWindow { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Choice == UnsavedChangesChoice.Cancel) return false;
        if (dlg.Choice == UnsavedChangesChoice.Save)
            vm.SaveConfigCommand.Execute(null);
        return dlg.Choice == UnsavedChangesChoice.No || !vm.HasUnsavedConfigChanges();
    }

    private void LogSetup_Click(object sender, RoutedEventArgs e)
    {
        // Opens log setup with 2 as its page argument.
        if (DataContext is MainViewModel vm)
            LogSetupWindow.Show(this, vm, 2);
    }

    private void MenuExit_Click(object sender, RoutedEventArgs e)
    {
        // Closing goes through MainWindow_Closing, which offers to save unsaved config changes
        Close();
    }

    private void WorkspaceFilters_Click(object sender, RoutedEventArgs e)
    {
        ShowFilterManager();
    }

    private void WorkspaceMathChannels_Click(object sender, RoutedEventArgs e)
    {
        ShowFilterManager(showMathChannels: true);
    }

    private void WorkspaceTimeChannels_Click(object sender, RoutedEventArgs e)
    {
        var win = new FilterManagerWindow
        {
            Owner = this,
            DataContext = DataContext,
        };
        win.ShowTimeChannelsTab();
        win.ShowDialog();
    }

    private void PowerTorque_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            PowerTorqueWindow.ShowFor(this, vm);
    }

    /// <summary>● Record / ■ Stop — toggles macro recording. Stopping a continued macro
    /// opens the editor on what this session added; a new recording is added to the
    /// macro list and opened in the editor so it can be named.
    /// </summary>
    private void RecordMacro_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (!vm.IsRecordingMacro)
        {
            if (vm.IsPlayingMacro) return;          // recording while a macro plays would contaminate it
            if (!RequireFeature("macros", "Macros")) return;
            vm.StartMacroRecording();
            return;
        }
        int baselineSteps = vm.RecordingInto?.Steps.Count ?? 0;  // 0 = brand-new recording
        var stopped = vm.StopMacroRecording();
        if (stopped is not null && vm.Macros.Contains(stopped))
        {
            // Continuation of an existing macro — open the editor on just what this session added.
            int addedSteps = stopped.Steps.Count - baselineSteps;
            // Even when nothing was added the editor still opens, after the message.
            if (addedSteps == 0)
                System.Windows.MessageBox.Show(this, $"Nothing was recorded, so \"{stopped.Name}\" is unchanged.",
                    "Record macro", MessageBoxButton.OK, MessageBoxImage.Information);
            MacroEditorWindow.ShowFor(this, vm, stopped, justRecorded: false, addedSteps: addedSteps);
            return;
        }
        if (stopped is null || stopped.Steps.Count == 0)
        {
            System.Windows.MessageBox.Show(this,
                "Nothing was recorded. Click Record, do your routine (map actions, map tools on selected cells, edits, filter/delay changes, reports), then click Stop.",
                "Record macro", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only a new, non-empty recording is added to the macro list before its editor opens.
        vm.AddMacro(stopped);
        MacroEditorWindow.ShowFor(this, vm, stopped, justRecorded: true);
    }

    /// <summary>Macros → Add pause — drop a human checkpoint INTO the macro being
    /// recorded: when the macro reaches it, it stops, shows your note, and waits
    /// for you before continuing.
    /// </summary>
    private void AddMacroPause_Click(object sender, RoutedEventArgs e)
    {
        // A pause can only be recorded into a running recording; a null note means the prompt was
        // cancelled and nothing is recorded.
        if (DataContext is not MainViewModel vm) return;
        if (!vm.IsRecordingMacro)
        {
            System.Windows.MessageBox.Show(this,
                "Start recording first (● Record), then add a pause where the macro should wait for you. You can also insert pauses later in Tools → Macros….",
                "Add pause", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string? note = TextPromptWindow.Ask(this,
            "Add pause",
            "When the macro reaches this point it stops and shows this note until you click Continue:",
            "Check the Actual Lambda map and adjust the filters, then click Continue.",
            "Anything you change while paused (filters, cells, settings) is used by the rest of the macro.");
        if (note is null) return;
        vm.RecordPause(note);
    }

    /// <summary>
    /// Pressing Enter in a cell-filter value box pushes the typed value to the view model at once.
    /// </summary>
    private void CellFilterValue_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter pushes the filter value through its binding straight away and is consumed; other
        // keys are left to the TextBox.
        if (e.Key != Key.Enter) return;
        if (sender is not TextBox tb) return;
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }

    /// <summary>Opens the Smart Fill settings.</summary>
    private void SmartFillSettings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            SmartFillSettingsWindow.ShowFor(this, vm);
        e.Handled = true;
    }

    /// <summary>Toolbar ƒx button and Map menu → Cell Filter Editor.</summary>
    private void CellFilterEditor_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            CellFilterEditorWindow.ShowFor(this, vm);
    }

    /// <summary>Tools → Macros… (a Pro feature).</summary>
    private void MacroEditor_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (!RequireFeature("macros", "Macros")) return;
        MacroEditorWindow.ShowFor(this, vm, null);
    }

    /// <summary>The ▶ Run button beside each macro: runs that macro and reports a failure.</summary>
    private async void RunMacroButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if ((sender as FrameworkElement)?.Tag is not MacroDefinition m) return;
        if (!RequireFeature("macros", "Macros")) return;
        await RunMacroWithReportAsync(vm, m);
    }

    /// <summary>
    /// Awaits the run and shows a warning with the message and the run log when it failed; a run
    /// the user stopped counts as no failure and shows nothing.
    /// </summary>
    internal async System.Threading.Tasks.Task RunMacroWithReportAsync(MainViewModel vm, MacroDefinition m)
    {
        var r = await vm.RunMacroAsync(m);
        // A user-stopped play is NOT an error — don't throw an alert box over the app for that.
        if (!r.Ok && !r.StoppedByUser)
            System.Windows.MessageBox.Show(this, $"{r.Message}\n\n{string.Join("\n", r.Log)}",
                $"Macro '{m.Name}'", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Tools → Check My Setup… — a plain-English health check of the current
    /// config (<see cref="MainViewModel.RunConfigDiagnostics"/>).</summary>
    private void CheckSetup_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Records a check_setup command step before the diagnostics window opens modally.
        vm.RecordCommandStep("check_setup", "{\"show\":true}", "Run Check My Setup");
        new ConfigCheckWindow(vm.RunConfigDiagnostics()) { Owner = this }.ShowDialog();
    }

    /// <summary>Feature gate: Pro features show an upgrade note when not licensed.</summary>
    private bool RequireFeature(string feature, string name)
    {
        // Returns true at once when the feature is licensed; otherwise shows a message naming the
        // feature and returns false, and callers then stop.
        if (LicensingHost.HasFeatureNow(feature)) return true;
        System.Windows.MessageBox.Show(this, $"{name} is a Pro feature. Upgrade to Pro to use it.",
            name, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Tools → Tune Report… — per-cell before/after evidence with data support.
    /// Opens the setup window when needed, then the report.</summary>
    private void TuneReport_Click(object sender, RoutedEventArgs e)
    {
        // Refuses when there are no maps to choose from. Ctrl+click, or saved roles that are no
        // longer valid, opens the setup window first; cancelling it stops here. Any exception
        // while building or showing the report is shown as a warning instead of propagating.
        if (DataContext is not MainViewModel vm) return;
        if (!RequireFeature("tune_report", "Tune Report")) return;
        try
        {
            var choices = vm.ReportMapChoices();
            if (choices.Count == 0)
            {
                System.Windows.MessageBox.Show(this,
                    "Add some maps first — the report compares maps you've built.",
                    "Tune Report", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Ctrl+click always opens the setup window; a plain click reuses the saved choice
            // and only asks when there is no valid saved choice yet.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0
                || !vm.ReportRolesValid())
            {
                var setup = new TuneReportSetupWindow(choices, vm.SavedReportRoles())
                {
                    Owner = this,
                };
                if (setup.ShowDialog() != true) return;
                vm.ApplyReportRoles(setup.Roles);
            }

            vm.RecordCommandStep("tune_quality_report", "{\"show\":true}", "Run Tune Quality Report");

            var results = vm.BuildTuneReportsFromConfig();
            string summaries = TuneChangeReport.FormatText(results);
            var win = new TuneReportWindow(results, summaries)
            {
                Owner = this,
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Couldn't build the report",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Tools → Export Snapshot for AI… — writes the loaded maps + data coverage to files an AI can read.</summary>
    private void ExportAiSnapshot_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        try
        {
            // Any failure while exporting is shown as a warning; on success the message includes
            // the snapshot path.
            string path = vm.ExportAiSnapshot();
            System.Windows.MessageBox.Show(this,
                "Saved a snapshot of your current maps and data coverage for the AI.\n\n" +
                "Now ask your connected AI to evaluate the tune, e.g.:\n" +
                "  \"Compare my original fuel map with my edited fuel map and tell me which changes are backed by data.\"\n\n" +
                $"Snapshot: {path}",
                "Export Snapshot for AI", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Couldn't export snapshot",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Theme toggle button — flips the dark-mode check and applies it.</summary>
    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // Flips the menu check first because DarkMode_Click reads IsChecked to decide which theme
        // to apply.
        DarkModeMenuItem.IsChecked = !DarkModeMenuItem.IsChecked;
        DarkMode_Click(sender, e);
    }

    private void DarkMode_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.Apply(DarkModeMenuItem.IsChecked
            ? ThemeManager.AppTheme.Dark
            : ThemeManager.AppTheme.Light);
    }

    /// <summary>Workspace → Notes….</summary>
    private void WorkspaceNotes_Click(object sender, RoutedEventArgs e)
    {
        new WorkspaceNotesWindow { Owner = this, DataContext = DataContext }.ShowDialog();
    }

    /// <summary>Log → Health scan… — are the loaded channels actually changing?</summary>
    private void HealthScan_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            HealthScanWindow.ShowFor(this, vm);
    }

    /// <summary>Tools → EFI Injector Calculator….</summary>
    private void EfiCalculator_Click(object sender, RoutedEventArgs e)
    {
        EfiCalculatorWindow.ShowFor(this, DataContext as MainViewModel);
    }

    /// <summary>Tools → Connect AI….</summary>
    private void ConnectAi_Click(object sender, RoutedEventArgs e)
    {
        new ConnectAiWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Remote Tuning: "Allow remote tuning" on/off.</summary>
    private async void RemoteAllow_Click(object sender, RoutedEventArgs e)
    {
        await Services.RemoteTuning.Instance.ToggleAllowAsync(this);
    }

    /// <summary>Tools → Remote Tuning.. — jump to the dedicated tab.</summary>
    private void RemoteTuningMenu_Click(object sender, RoutedEventArgs e)
    {
        RemoteTuningTab.IsSelected = true;
    }
    /// <summary>Copy the access code.</summary>
    private void RemoteCopyCode_Click(object sender, RoutedEventArgs e)
    {
        Services.RemoteTuning.Instance.CopyCode();
    }

    /// <summary>Connect to the other computer (tuner side).</summary>
    private async void RemoteConnect_Click(object sender, RoutedEventArgs e)
    {
        // The licence check is skipped while IsConnecting is true, so an attempt already in
        // progress can be toggled without it.
        if (!Services.RemoteTuning.Instance.IsConnecting
            && !RequireFeature(LicensingHost.RemoteConnectFeature, "Remote tuning")) return;
        await Services.RemoteTuning.Instance.ToggleConnectAsync(this);
    }

    private async void RemoteTunerCode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Return triggers connecting; the key is consumed before the licence check.
        if (e.Key != System.Windows.Input.Key.Return) return;
        e.Handled = true;
        if (!Services.RemoteTuning.Instance.IsConnecting
            && !RequireFeature(LicensingHost.RemoteConnectFeature, "Remote tuning")) return;
        await Services.RemoteTuning.Instance.ToggleConnectAsync(this);
    }

    /// <summary>Tools → "Convert log to signals…".</summary>
    private void ConvertToSignals_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        SignalConversionWindow.ShowFor(this, vm);
    }

    /// <summary>Export signal library… — save what this machine has learned about logger
    /// signals as a portable file to carry to another machine.</summary>
    private void ExportSignalLibrary_Click(object sender, RoutedEventArgs e)
    {
        // After a successful export the status bar names only the file, not the full path.
        var dlg = new SaveFileDialog
        {
            Title = "Export signal library",
            FileName = "FTT signal library.xml",
            Filter = "FTT signal library (*.xml)|*.xml",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            SignalLibrary.ExportTo(dlg.FileName);
            if (DataContext is MainViewModel vm)
                vm.StatusText = $"Signal library exported to {System.IO.Path.GetFileName(dlg.FileName)}.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Export signal library",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Import signal library… — merge another machine's exported signal knowledge.</summary>
    private void ImportSignalLibrary_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from the import is reported as the file not being a signal library, with
        // the exception message added.
        var dlg = new OpenFileDialog
        {
            Title = "Import a signal library",
            Filter = "FTT signal library (*.xml)|*.xml",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            string summary = SignalLibrary.ImportFrom(dlg.FileName);
            if (DataContext is MainViewModel vm)
                vm.StatusText = summary;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this,
                $"That file isn't an FTT signal library ({ex.Message}).",
                "Import a signal library", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Open signal library folder… — shows the library file (or its folder) in Explorer.</summary>
    private void OpenSignalLibraryFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer always has something to open. When the library
        // file exists, /select opens its folder with the file highlighted; otherwise the folder
        // itself is opened.
        string folder = System.IO.Path.GetDirectoryName(SignalLibrary.FilePath)!;
        System.IO.Directory.CreateDirectory(folder);
        string args = System.IO.File.Exists(SignalLibrary.FilePath)
            ? $"/select,\"{SignalLibrary.FilePath}\""
            : $"\"{folder}\"";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", args) { UseShellExecute = true });
    }

    /// <summary>Help → Instructions… — the user manual.</summary>
    private void HelpInstructions_Click(object sender, RoutedEventArgs e)
    {
        HelpWindow.ShowTopic(this, null);
    }

    private void HelpAbout_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Help → Check for Updates… - an explicit, user-initiated check.</summary>
    private void HelpCheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        UpdateWindow.ShowChecking(this);
    }

    /// <summary>Help → Refresh Licence… — verify now (after subscribing/renewing) without waiting for
    /// the next automatic refresh.</summary>
    private async void RefreshLicense_Click(object sender, RoutedEventArgs e)
    {
        // The wait cursor is reset in finally, and any exception from the refresh counts as a
        // failure.
        Cursor = System.Windows.Input.Cursors.Wait;
        bool refreshed;
        try { refreshed = await Services.LicensingHost.RefreshNowAsync(); }
        catch { refreshed = false; }
        finally { Cursor = null; }

        if (refreshed)
        {
            var c = Services.LicensingHost.Live.Claims;
            // Without claims both parts are empty and only "Licence refreshed." remains after
            // Trim.
            string tier = c == null ? "" : (c.IsShopTier ? "Pro" : "Hobby") + " plan. ";
            string grace = c == null ? "" : $"This computer can now run offline through {c.GraceEndsAtUtc.ToLocalTime():MMMM d, yyyy}.";
            MessageBox.Show(this, ("Licence refreshed. " + tier + grace).Trim(),
                "Licence refreshed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(this,
                "Couldn't refresh the licence just now — either the licensing server wasn't reachable, or your licence is already current. Check your internet connection and try again.",
                "Licence not refreshed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// One check ~3 seconds after startup. An install-ready update gets the unobtrusive
    /// in-app prompt; anything else stays quiet.
    /// </summary>
    private async void CheckForUpdatesOnStartup()
    {
        // Waits three seconds after load, then checks; only a Ready outcome leads on, and every
        // other outcome ends silently.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(3));
        var check = await Services.UpdateService.CheckAndStageAsync();
        if (check.Outcome != Services.UpdateService.UpdateOutcome.Ready) return;
        // Skip quietly if the window is no longer showing.
        if (!IsLoaded || !IsVisible) return;
        UpdateWindow.ShowStaged(this, check.Version);
    }

}
