using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Controls
{
    /// <summary>
    /// Graph tab: scope-style plot. The left legend lists the channels grouped by axis (unit), with the
    /// ungraphed channels below and a drop target for a new group. The plot fills the rest of the pane;
    /// channels are plotted with a per-axis y scale, time along x. Mouse-wheel zooms time or a single axis,
    /// right-drag pans, double-click resets, and clicking the plot moves the cursor, which syncs the Data table.
    /// </summary>
    public partial class DataGraphPane : UserControl
    {
        private MainViewModel? _vm;

        /// <summary>Magnitude ratio at which channels of one category split onto a new axis cluster.</summary>
        private const double SplitRatio = 10.0;

        // ---- plot geometry / cached series ----
        private bool _hasScale;
        private double _plotLeft, _plotW, _topPad, _plotH;
        private IReadOnlyList<double>? _times;
        private Line? _cursorLine;
        private bool _selfCursorChange;

        private double _dataMin, _dataMax;     // full record time range
        private double _viewMin, _viewMax;     // shown time range (zoomable)
        private bool _viewValid;
        private bool _panning;
        private double _panStartX, _panStartMin, _panStartMax;
        private const double AxisW = 54;
        private const double TopPad = 12, BotPad = 24, RightPad = 12;

        private static readonly Brush UngraphedBrush = Frozen(Color.FromRgb(0x88, 0x88, 0x90));
        private static readonly Brush NewGroupBrush = Frozen(Color.FromRgb(0x6b, 0xa5, 0xff));
        /// <summary>Width of the "unit" column; also what the picker headers pad by so they line up over
        /// the unit controls on the group rows.</summary>
        public static readonly GridLength UnitColumnWidth = new GridLength(86);
        private static readonly Brush CursorBrush = Frozen(Color.FromRgb(0xe1, 0x1b, 0x22));
        private static readonly Brush AxisTextBrush = Frozen(Color.FromRgb(0xb8, 0xb8, 0xbe));
        private static readonly Brush GridBrush = Frozen(Color.FromArgb(0x22, 255, 255, 255));
        private static readonly Brush GridBrushFaint = Frozen(Color.FromArgb(0x14, 255, 255, 255));
        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        private bool _renderWhenShown;
        private Point _dragStart;
        private GraphChannelRow? _dragRow;

        /// <summary>Legend items bound in XAML: one per axis group, then the ungraphed channels by
        /// category, plus a final "+ New axis group" drop target.</summary>
        public ObservableCollection<LegendGroupVM> LegendGroups { get; } = new();
        private string _legendSig = "";
        private const int MinorPerMajor = 10;

        private sealed class AxisGroup
        {
            public string Key = "", Unit = "";
            public Brush Color = Brushes.Gray;
            /// <summary>Data-space y range currently shown by this group's axis (after wheel zoom).</summary>
            public double Min, Max;
            public double X0, X1;
            public readonly List<(GraphChannelRow row, double?[] cv)> Members = new();
        }
        private readonly List<AxisGroup> _groups = new();
        private int _cursorIdx = -1;

        /// <summary>Per-axis (by axis key) displayed value range while vertically zoomed/panned; cleared on
        /// a new record, on toggling smart grouping, or on reset zoom.</summary>
        private readonly Dictionary<string, (double min, double max)> _yView =
            new Dictionary<string, (double, double)>();

        /// <summary>Grouping switch, driven by the smart grouping checkbox.</summary>
        private bool _smartGroup = true;

        private sealed class GraphItem
        {
            public GraphChannelRow Row = null!;
            /// <summary>Non-null when a stored manual assignment says exactly which group it belongs to.</summary>
            public string? Fixed;
            public double Rep;                  // representative magnitude for auto-clustering
            public double?[] Cv = Array.Empty<double?>();   // display-unit converted series, by row index
            public string Cat = "";
        }

        public DataGraphPane()
        {
            InitializeComponent();
            IsVisibleChanged += (_, _) => { if (IsVisible && _renderWhenShown) RenderGraph(); };
            Loaded += (_, _) =>
            {
                // Legend header row as wide as the list, leaving room for its scrollbar.
                ColumnHeaderGrid.Margin = new Thickness(0, 0, SystemParameters.VerticalScrollBarWidth, 3);
                RenderGraph();
            };
        }

        public void Attach(MainViewModel viewModel)
        {
            if (ReferenceEquals(_vm, viewModel)) return;
            // Detaching first avoids receiving change notifications twice after re-attaching.
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = viewModel;
            if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
            GroupList.ItemsSource = LegendGroups;
            // Clearing the signature makes the next RefreshLegendStructure rebuild even if the new
            // record's layout matches.
            _legendSig = "";     // force structure rebuild against the new record's channel set
            RenderGraph();
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainViewModel.GraphRenderRevision):
                    RenderGraph(); break;
                case nameof(MainViewModel.TimelineCursorIndex):
                    // A negative index from the view model is ignored, so the last valid cursor
                    // stays.
                    if (_vm != null && _vm.TimelineCursorIndex >= 0) _cursorIdx = _vm.TimelineCursorIndex;
                    // Cursor driven from outside the plot (e.g. Max/Min buttons): scroll the view to it
                    // (may change the zoom → re-render), otherwise just move the cursor line/time.
                    if (!_selfCursorChange && CenterViewOnCursor()) RenderGraph();
                    else RenderCursor();
                    break;
                case nameof(MainViewModel.TimelineHasData):
                    RenderCursor(); break;
            }
        }

        private void PlotCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RenderGraph();

        private void SmartGroup_Changed(object sender, RoutedEventArgs e)
        {
            _smartGroup = SmartGroupCheck.IsChecked == true;
            // Grouping keys change with the mode, so stored y zooms no longer match any axis.
            _yView.Clear();
            RenderGraph();
        }

        private void RenderGraph()
        {
            if (PlotCanvas == null) return;
            // While hidden, rendering is only flagged; IsVisibleChanged runs it once the pane is
            // shown.
            _renderWhenShown = !IsVisible;
            if (_renderWhenShown) return;
            PlotCanvas.Children.Clear();
            _cursorLine = null;
            _hasScale = false;
            _groups.Clear();

            var vm = _vm;
            if (vm == null) { ShowHint(true); RefreshLegendStructure(); UpdateLegend(); return; }

            double w = PlotCanvas.ActualWidth, h = PlotCanvas.ActualHeight;
            var enabled = vm.GraphChannels.Where(r => r.Enabled).ToList();
            ShowHint(enabled.Count == 0);
            if (enabled.Count == 0 || w < 40 || h < 40) { RefreshLegendStructure(); UpdateLegend(); return; }

            IReadOnlyList<double>? times = null;

            // Channels own axis groups over time (only enabled ones get an axis) — except any the
            // user has already assigned to a specific named axis, which take precedence over the
            // auto-cluster below. Each group gets its own y axis.
            var items = new List<GraphItem>();
            foreach (var row in enabled)
            {
                // Every enabled channel's series is assumed to share one timeline, so the last one
                // fetched supplies the time axis.
                var (t, vals) = vm.GetGraphSeries(row.ChannelKey);
                times = t;
                var cv = new double?[vals.Length];
                for (int i = 0; i < vals.Length; i++)
                    cv[i] = vals[i].HasValue ? UnitConversion.Convert(vals[i]!.Value, row.SourceUnit, row.DisplayUnit) : (double?)null;
                var item = new GraphItem { Row = row, Cv = cv };
                // Precedence: a stored AxisGroupId first, then one axis per channel when smart
                // grouping is off, then one axis per display unit. Only channels with none of
                // these go to magnitude clustering.
                if (!string.IsNullOrEmpty(row.AxisGroupId))
                    item.Fixed = row.AxisGroupId;                                   // stored (manual or preset) grouping wins outright
                else if (!_smartGroup)
                    item.Fixed = "@" + row.ChannelKey;
                else if (!string.IsNullOrEmpty(row.DisplayUnit))
                    item.Fixed = "u:" + row.DisplayUnit;                            // one virtual axis per display unit
                else
                {
                    item.Cat = ChannelGrouping.Classify(row.DisplayName).Id;
                    var (smin, smax) = vm.GetChannelStats(row.ChannelKey);
                    // Rep is the larger absolute record extreme, taken from the channel stats
                    // before unit conversion. A missing min or max counts as 0.
                    item.Rep = Math.Max(Math.Abs(smin ?? 0), Math.Abs(smax ?? 0));
                }
                items.Add(item);
            }
            // At least two samples are needed for a non-zero time span; with fewer, only the
            // legend is refreshed.
            if (times == null || times.Count < 2) { RefreshLegendStructure(); UpdateLegend(); return; }

            // Axis groups. A channel the user explicitly added to a specific named axis (AxisGroupId)
            // wins over everything below — the channel keeps that axis number for as long as it's
            // enabled — and is otherwise left out of clustering (which only applies to non-fixed rows).
            var fixedOf = new Dictionary<GraphChannelRow, string>();
            foreach (var it in items.Where(i => i.Fixed != null)) fixedOf[it.Row] = it.Fixed!;
            foreach (var catGrp in items.Where(i => i.Fixed == null).GroupBy(i => i.Cat))
            {
                // The cluster counter restarts for each category, so keys read "<category>#1",
                // "<category>#2" and so on. AssignAxisLabels later splits these keys back apart on
                // '#'.
                int cluster = 0; double prevHigh = -1;
                var sorted = catGrp
                    .OrderBy(i => i.Rep)
                    .ToList();
                foreach (var it in sorted)
                {
                    // Clamping to 1e-9 keeps a zero magnitude from becoming a zero divisor in the
                    // next ratio test. A run of all-zero channels therefore stays in one cluster.
                    double r = Math.Max(it.Rep, 1e-9);
                    // Items arrive sorted by ascending magnitude, and prevHigh is the first
                    // (smallest) magnitude of the current cluster. A new cluster opens once a
                    // channel is at least SplitRatio times that value. Example: reps 2, 15, 25
                    // give 2→#1; 15/2 = 7.5 stays in #1; 25/2 = 12.5 opens #2, whose base is then
                    // 25.
                    if (prevHigh < 0 || r / prevHigh >= SplitRatio) { cluster++; prevHigh = r; }
                    fixedOf[it.Row] = catGrp.Key + "#" + cluster;
                }
            }

            var byKey = new Dictionary<string, AxisGroup>();
            foreach (var it in items)
            {
                // Every item has a key by now: fixed items from the loop above, the rest from
                // clustering.
                string key = fixedOf[it.Row];
                if (!byKey.TryGetValue(key, out var g))
                {
                    // A group takes the colour of its first member, in enabled-channel order.
                    g = new AxisGroup { Key = key, Color = it.Row.Color };
                    byKey[key] = g;
                    _groups.Add(g);
                }
                g.Members.Add((it.Row, it.Cv));
            }
            AssignAxisLabels();

            // X = full record time range. The view (_viewMin.._viewMax) is zoomable with the wheel and panned
            // by right-dragging, so a fast long recording can be inspected up close.
            double first = times[0], last = times[times.Count - 1];
            // A record whose samples all share one time gets a 1 s span, so the x mapping never
            // divides by zero.
            if (last <= first) last = first + 1;

            // A different record (import/export) resets the horizontal view; a mere re-render (graph
            // refresh) keeps the user's zoom/pan, clamped into the new range.
            bool dataChanged = !_viewValid || Math.Abs(first - _dataMin) > 1e-9 || Math.Abs(last - _dataMax) > 1e-9;
            _dataMin = first; _dataMax = last;
            if (dataChanged) { _viewMin = first; _viewMax = last; _viewValid = true; _yView.Clear(); }
            // A kept zoom is clamped into the new record's bounds.
            _viewMin = Math.Max(_viewMin, first); _viewMax = Math.Min(_viewMax, last);
            // Clamping can leave an empty or inverted window when the new range no longer overlaps
            // the old view; fall back to the full record then.
            if (_viewMax <= _viewMin) { _viewMin = first; _viewMax = last; }
            double vis0 = _viewMin, vis1 = _viewMax; // visible time range

            // Per-axis vertical view: auto-fit to the visible data unless the user has zoomed/panned this axis.
            foreach (var g in _groups)
            {
                // A manually zoomed axis keeps its range as stored. Auto-fit only looks at samples
                // inside the visible time window.
                if (_yView.TryGetValue(g.Key, out var ft)) { g.Min = ft.min; g.Max = ft.max; continue; }
                double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                foreach (var (_, cv) in g.Members)
                {
                    for (int ii = 0; ii < cv.Length && ii < times.Count; ii++)
                    {
                        if (times[ii] < vis0 || times[ii] > vis1) continue;
                        var v = cv[ii];
                        if (v is null || !double.IsFinite(v.Value)) continue;
                        if (v.Value < lo) lo = v.Value;
                        if (v.Value > hi) hi = v.Value;
                    }
                }
                // No finite sample in view gives a default 0..1 range instead of infinities.
                if (!double.IsFinite(lo) || !double.IsFinite(hi)) { lo = 0; hi = 1; }
                double sp = hi - lo;
                // A flat series is widened by ±0.5; otherwise 8% of the span is added to each
                // side. Example: data 10..20 is shown as 9.2..20.8.
                if (sp <= 0) { lo -= 0.5; hi += 0.5; } else { double pad = sp * 0.08; lo -= pad; hi += pad; }
                g.Min = lo; g.Max = hi;
            }

            // Y axes stack left to right, each AxisW wide, plus a 6 px gap before the plot. Three
            // groups put the plot's left edge at 168 px.
            double plotLeft = _groups.Count * AxisW + 6;
            double plotW = w - plotLeft - RightPad;
            double plotH = (h - TopPad - BotPad);
            // Too many axes for the width leave no room for a plot, so nothing beyond the legend
            // is drawn.
            if (plotW < 20 || plotH < 20) { RefreshLegendStructure(); UpdateLegend(); return; }

            // frame
            AddLine(plotLeft, TopPad, plotLeft, TopPad + plotH, GridBrush, 1);       // left frame
            AddLine(plotLeft, TopPad + plotH, plotLeft + plotW, TopPad + plotH, GridBrush, 1); // bottom frame

            double majorX = MajorStep(vis0, vis1, 6);
            DrawMinorTicksX(vis0, vis1, majorX, plotLeft, plotW, yBottom: TopPad + plotH);

            // time grid (visible range)
            foreach (var ts in NiceTicks(vis0, vis1, 6))
            {
                double x = plotLeft + (ts - vis0) / (vis1 - vis0) * plotW;
                AddLine(x, TopPad, x, TopPad + plotH, GridBrushFaint, 1);
                AddLine(x, TopPad + plotH - 5, x, TopPad + plotH, AxisTextBrush, 1);
                AddText(FormatTime(ts), x - 16, TopPad + plotH + 4, AxisTextBrush, 9);
            }

            // per-group axes (y) + unit caption + its channels
            for (int gi = 0; gi < _groups.Count; gi++)
            {
                var g = _groups[gi];
                // X0..X1 is recorded per group so the mouse wheel can tell which axis strip it is
                // over.
                g.X0 = gi * AxisW; g.X1 = g.X0 + AxisW;
                double axisLineX = g.X1 - 2;
                AddLine(axisLineX, TopPad, axisLineX, TopPad + plotH, g.Color, 1);
                // The span guard keeps the value-to-y mapping finite.
                double gspan = g.Max - g.Min; if (gspan <= 0) gspan = 1;
                double majorGY = MajorStep(g.Min, g.Max, 6);
                DrawMinorTicksY(g.Min, g.Max, majorGY, axisLineX, plotTop: TopPad, plotH: plotH);
                foreach (var vs in NiceTicks(g.Min, g.Max, 6))
                {
                    // Screen y grows downward, so the fraction is inverted: g.Min sits at the
                    // bottom edge, g.Max at the top.
                    double y = TopPad + (1 - (vs - g.Min) / gspan) * plotH;
                    AddLine(axisLineX - 4, y, axisLineX, y, g.Color, 1);
                    // Only the first axis draws full-width grid lines. Grids from several axes
                    // with different scales would not line up.
                    if (gi == 0) AddLine(plotLeft, y, plotLeft + plotW, y, GridBrushFaint, 1);
                    AddTextRight(FormatAxis(vs), axisLineX - 5, y - 7, g.Color, 9);
                }
                if (!string.IsNullOrEmpty(g.Unit))
                    AddText(g.Unit, g.X0 + 2, 1, g.Color, 9);
            }

            // plot channels (per-group scale); break polyline where data is null.
            foreach (var g in _groups)
            {
                double gspan = g.Max - g.Min; if (gspan <= 0) gspan = 1;
                foreach (var (row, cv) in g.Members)
                {
                    var seg = NewTrace(row);
                    int lastPix = int.MinValue;
                    for (int i = 0; i < times.Count && i < cv.Length; i++)
                    {
                        if (times[i] < vis0 || times[i] > vis1) continue;
                        var v = cv[i];
                        // A null or non-finite sample ends the current polyline and starts a new
                        // one, leaving a visible gap. The pixel memory is reset so the next valid
                        // point is always kept.
                        if (v is null || !double.IsFinite(v.Value)) { if (seg.Points.Count > 0) { PlotCanvas.Children.Add(seg); seg = NewTrace(row); } lastPix = int.MinValue; continue; }
                        double x = plotLeft + (times[i] - vis0) / (vis1 - vis0) * plotW;
                        int pix = (int)x;
                        // Only the first sample in each pixel column is drawn. This bounds the
                        // point count by plot width for long recordings, at the cost of hiding
                        // spikes within one column.
                        if (pix == lastPix) continue; // batch multiple values in the same pixel
                        double yv = TopPad + (1 - (v.Value - g.Min) / gspan) * plotH;
                        seg.Points.Add(new Point(x, yv));
                        lastPix = pix;
                    }
                    if (seg.Points.Count > 0) PlotCanvas.Children.Add(seg);
                }
            }
            // The zoom/pan help text appears only while the time view is narrower than the record
            // or any axis has a manual y range.
            if (_viewMin > _dataMin + 1e-6 || _viewMax < _dataMax - 1e-6 || _yView.Count > 0)
                AddText("zoomed — wheel over plot: time · wheel over an axis: that axis · right-drag: pan · dbl-click: reset",
                        plotLeft + 4, TopPad + plotH + 12, AxisTextBrush, 9);

            // These cached values are what RenderCursor, mouse hit-testing and zoom use between
            // renders. They are valid only when _hasScale is true.
            _hasScale = true; _times = times; _plotLeft = plotLeft; _plotW = plotW; _topPad = TopPad; _plotH = plotH;
            RefreshLegendStructure();
            RenderCursor();
        }

        private void ShowHint(bool show) => EmptyHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        // =====================================================================
        // Legend ⇄ plot: drag & drop re-assignment, click to highlight
        // =====================================================================

        /// <summary>VM representing one legend group — one per axis (unit), plus a final drop target
        /// used to create a new, manually-assigned axis group on demand.</summary>
        public sealed class LegendGroupVM
        {
            public string GroupKey { get; init; } = "";
            /// <summary>Unit (axis) name. Always shown — channels on the same unit are grouped, with the
            /// unit as a single header.</summary>
            public string Label { get; init; } = "";
            public Brush HeaderBrush { get; init; } = Brushes.Gray;   // the group's axis color
            public string Caption { get; init; } = "";
            public bool IsNewTarget { get; init; }                    // the "+ New axis group" drop target
            public bool IsUngraphed { get; init; }                    // the ungraphed-channels section
            public bool HasCaption => Caption.Length > 0;
            public ObservableCollection<GraphChannelRow> Rows { get; } = new();
        }

        private void RefreshLegendStructure()
        {
            var vm = _vm;
            if (vm == null) { if (LegendGroups.Count > 0) { LegendGroups.Clear(); _legendSig = ""; } return; }

            // Grouped channels: from the current plot grouping.
            var grouped = new HashSet<GraphChannelRow>();
            foreach (var g in _groups)
                foreach (var (row, _) in g.Members)
                    grouped.Add(row);

            // Ungraphed: every channel that isn't grouped this frame.
            var ungraphed = vm.GraphChannels.Where(r => !grouped.Contains(r)).ToList();

            var sb = new StringBuilder();
            foreach (var g in _groups)
            {
                // The signature covers key, unit and member order per group, plus the ungraphed
                // list. Any change to these rebuilds the legend.
                sb.Append(g.Key).Append('~').Append(g.Unit).Append('{');
                foreach (var (row, _) in g.Members) sb.Append(row.ChannelKey).Append(',');
                sb.Append('}');
            }
            sb.Append("UG{"); foreach (var r in ungraphed) sb.Append(r.ChannelKey).Append(','); sb.Append('}');
            string sig = sb.ToString();
            // An unchanged signature means the same groups, units and members in the same order.
            // Skipping the rebuild keeps legend item containers, and any drag in progress, intact
            // across re-renders.
            if (sig == _legendSig) return;
            _legendSig = sig;

            LegendGroups.Clear();
            foreach (var g in _groups)
            {
                // One header per unit (axis). Use the explicit unit if we have one; fall back to the
                // first member's display name.
                string lbl = !string.IsNullOrEmpty(g.Unit) ? g.Unit
                           : g.Members.Count > 0 ? Short(g.Members[0].row.DisplayName)
                           : "axis";
                var vmG = new LegendGroupVM { GroupKey = g.Key, Label = lbl, HeaderBrush = g.Color };
                // Legend rows are sorted by name, case-insensitively; plot draw order is
                // unaffected.
                foreach (var (row, _) in g.Members.Select(m => m).OrderBy(m => m.row.DisplayName, StringComparer.OrdinalIgnoreCase))
                    vmG.Rows.Add(row);
                LegendGroups.Add(vmG);
            }

            // Ungraphed channels (not visible), kept separate from axis sections, with
            // sub-headers grouped by category.
            bool first = true;
            // Channels without a category are listed under "Other".
            foreach (var catGrp in ungraphed.GroupBy(r => r.Category.Length > 0 ? r.Category : "Other"))
            {
                var sec = new LegendGroupVM
                {
                    IsUngraphed = true,
                    Label = catGrp.Key,
                    HeaderBrush = UngraphedBrush,
                    Caption = first ? "NOT GRAPHED" : "",
                };
                foreach (var r in catGrp) sec.Rows.Add(r);
                LegendGroups.Add(sec);
                first = false;
            }

            LegendGroups.Add(new LegendGroupVM
            {
                IsNewTarget = true,
                Label = "➕  New group (drop here)",
                HeaderBrush = NewGroupBrush,
            });
        }

        private void Row_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The drag start is in window coordinates so the threshold test in MouseMove uses the
            // same frame.
            _dragStart = e.GetPosition(null);
            _dragRow = (sender as FrameworkElement)?.DataContext as GraphChannelRow;
        }

        private void Row_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragRow == null) return;
            var pos = e.GetPosition(null);
            if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var row = _dragRow;
            // Clearing _dragRow once a drag starts means the following button-up is not taken as a
            // highlight click.
            _dragRow = null;
            try { DragDrop.DoDragDrop((DependencyObject)sender, row, DragDropEffects.Move); } catch { }
        }

        private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A short click (no drag): toggle highlight of this channel — bold trace drawn on top.
            var row = (sender as FrameworkElement)?.DataContext as GraphChannelRow;
            // A click counts only when mouse-down happened on this same row and no drag cleared
            // it.
            if (row == null || row != _dragRow) return;   // the last mouse-down wasn't on this row
            _dragRow = null;
            if (!row.Enabled || _vm == null) return; // disabled channels have no trace to highlight
            bool willHighlight = !row.IsHighlighted;
            // Highlight is a single selection: only this channel; clicking it again clears.
            foreach (var r in _vm.GraphChannels) r.IsHighlighted = willHighlight && r == row;
            RenderGraph();
        }

        private void Group_DragOver(object? sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(GraphChannelRow)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void Group_Drop(object? sender, DragEventArgs e)
        {
            var row = e.Data.GetData(typeof(GraphChannelRow)) as GraphChannelRow;
            var gvm = (sender as FrameworkElement)?.DataContext as LegendGroupVM;

            if (row == null) return;
            if (gvm == null) return;   // never drop outside of a section

            if (gvm.IsNewTarget)
            {
                // Dropped onto the "+ New axis group" strip → a fresh unique axis id, and make sure
                // it's charted.
                row.AxisGroupId = "manual:" + Guid.NewGuid().ToString("N");
                if (!row.Enabled) row.Enabled = true;
            }
            else if (gvm.IsUngraphed)
            {
                // Dropped onto the ungraphed band → hide the channel and clear its axis assignment.
                row.Enabled = false;
                // An empty id returns the channel to automatic grouping when it is enabled again.
                row.AxisGroupId = "";
            }
            else
            {
                // Dropped onto an existing group → join it. A disabled channel that's dropped into
                // a group is enabled again.
                row.AxisGroupId = gvm.GroupKey;
                if (!row.Enabled) row.Enabled = true;
            }
            e.Handled = true;
        }

        /// <summary>One axis per unit (after smart clustering). Axis labels show only the unit;
        /// a trailing cluster number appears only when two axes share the same unit (e.g. two
        /// temperature-ish channels that didn't cluster together).</summary>
        private void AssignAxisLabels()
        {
            var trailCount = new Dictionary<string, int>();
            foreach (var g in _groups)
            {
                string? cat = CategoryOf(g.Key);
                // Counts axes per category so that a cluster number is appended only when a
                // category has more than one axis.
                if (cat != null) trailCount[cat] = trailCount.GetValueOrDefault(cat) + 1;
            }

            // Custom axes are numbered only when more than one exists; a single one is just
            // "custom".
            int manualAxes = _groups.Count(g => g.Key.StartsWith("manual:"));
            int manualOrdinal = 0;

            foreach (var g in _groups)
            {
                string k = g.Key;
                // Keys "u:rpm" and similar show the unit text after the prefix.
                if (k.StartsWith("u:")) g.Unit = k[2..];                                          // chosen unit
                else if (k.StartsWith("@")) g.Unit = g.Members.Count > 0 ? Short(g.Members[0].row.DisplayName) : "";  // smart grouping off: one axis per channel
                else if (k.StartsWith("manual:"))
                    g.Unit = manualAxes <= 1 ? "custom" : $"custom {++manualOrdinal}";           // user-created axis (name is in the legend)
                else if (k.StartsWith("cat:"))
                {
                    string cat = CategoryOf(k);
                    string unit = ChannelGrouping.LabelForCategory(cat);
                    g.Unit = trailCount.GetValueOrDefault(cat) > 1 ? unit + " " + ClusterOf(k) : unit;
                }
                else g.Unit = "";
            }
        }

        private static string CategoryOf(string key)
        {
            if (!key.StartsWith("cat:")) return null!;
            int hash = key.IndexOf('#');
            return hash < 0 ? key[4..] : key[4..hash];
        }

        private static string ClusterOf(string key)
        {
            int hash = key.LastIndexOf('#');
            return hash < 0 ? "" : key[(hash + 1)..];
        }

        /// <summary>
        /// Names over 12 characters are cut to 11 plus an ellipsis, so "IntakeAirTemperature" shows
        /// as "IntakeAirTe…".
        /// </summary>
        private static string Short(string s) => s.Length > 12 ? s[..11] + "…" : s;

        private Polyline NewTrace(GraphChannelRow row)
        {
            var p = new Polyline { Stroke = row.Color, StrokeThickness = row.IsHighlighted ? 3.2 : 1.3, StrokeDashArray = row.DashArray };
            // A highlighted trace is drawn above the others. The cursor line uses z 2 and stays on
            // top of both.
            if (row.IsHighlighted) Canvas.SetZIndex(p, 1);
            return p;
        }

        private void AddLine(double x1, double y1, double x2, double y2, Brush brush, double th)
            => PlotCanvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = th });

        private void AddText(string text, double x, double y, Brush brush, double size)
        {
            var tb = new TextBlock { Text = text, Foreground = brush, FontSize = size, FontFamily = new FontFamily("Consolas") };
            Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
            PlotCanvas.Children.Add(tb);
        }

        private void AddTextRight(string text, double x, double y, Brush brush, double size)
        {
            var tb = new TextBlock { Text = text, Foreground = brush, FontSize = size, FontFamily = new FontFamily("Consolas") };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, x - tb.DesiredSize.Width); Canvas.SetTop(tb, y);
            PlotCanvas.Children.Add(tb);
        }

        private void RenderCursor()
        {
            if (!IsVisible) { _renderWhenShown = true; return; }
            if (_cursorLine != null) { PlotCanvas.Children.Remove(_cursorLine); _cursorLine = null; }
            if (_vm != null && _hasScale && _times != null)
            {
                // The cursor index is clamped when a shorter record arrives.
                if (_cursorIdx >= _times.Count) _cursorIdx = _times.Count - 1;
                if (_cursorIdx >= 0 && _cursorIdx < _times.Count)
                {
                    double t = _times[_cursorIdx];                           // visible window only
                    // A cursor outside the visible time window draws no line, but the legend
                    // values still update.
                    if (t >= _viewMin && t <= _viewMax)
                    {
                        double x = _plotLeft + (t - _viewMin) / (_viewMax - _viewMin) * _plotW;
                        _cursorLine = new Line { X1 = x, X2 = x, Y1 = _topPad, Y2 = _topPad + _plotH,
                                                 Stroke = CursorBrush, StrokeThickness = 1 };
                        Panel.SetZIndex(_cursorLine, 2);
                        PlotCanvas.Children.Add(_cursorLine);
                    }
                }
            }
            UpdateLegend();
        }

        /// <summary>Cursor time, per-channel cursor values and record min/max, in each channel's display unit.</summary>
        private void UpdateLegend()
        {
            var vm = _vm;
            if (vm == null) return;
            int idx = _cursorIdx;
            if (CursorTimeText != null)
                CursorTimeText.Text = _hasScale && _times != null && idx >= 0 && idx < _times.Count
                    ? "Cursor:  " + _times[idx].ToString("0.###", CultureInfo.InvariantCulture) + " s"
                    : "Cursor:  —";
            foreach (var row in vm.GraphChannels)
            {
                var (lo, hi) = vm.GetChannelStats(row.ChannelKey);
                row.MinText = lo.HasValue ? FormatValue(UnitConversion.Convert(lo.Value, row.SourceUnit, row.DisplayUnit)) : "";
                row.MaxText = hi.HasValue ? FormatValue(UnitConversion.Convert(hi.Value, row.SourceUnit, row.DisplayUnit)) : "";
                if (idx >= 0)
                {
                    var v = vm.GetChannelValueAt(row.ChannelKey, idx);
                    row.CursorValue = v.HasValue && double.IsFinite(v.Value)
                        ? FormatValue(UnitConversion.Convert(v.Value, row.SourceUnit, row.DisplayUnit)) : "—";
                }
                else row.CursorValue = "";
            }
        }

        private void PlotCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click resets zoom and does not move the cursor.
            if (e.ClickCount == 2) { ResetZoom(); e.Handled = true; return; }
            SetCursorFromMouse(e);
        }
        private void PlotCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_panning) { PanTo(e.GetPosition(PlotCanvas).X); return; }
            // Holding the left button while moving drags the cursor continuously.
            if (e.LeftButton == MouseButtonState.Pressed) SetCursorFromMouse(e);
        }

        private void SetCursorFromMouse(MouseEventArgs e)
        {
            var vm = _vm;
            if (vm == null || !_hasScale || _times == null) return;
            double x = e.GetPosition(PlotCanvas).X;
            // Clicks on the axis strips are ignored so they don't move the cursor.
            if (x < _plotLeft) return; // over the y-axis labels
            double frac = Math.Clamp((x - _plotLeft) / _plotW, 0, 1);
            double wantTime = _viewMin + frac * (_viewMax - _viewMin);
            int best = 0; double bestDiff = double.PositiveInfinity;
            // Linear nearest-sample search over the whole record; on ties the earlier sample wins.
            for (int i = 0; i < _times.Count; i++)
            {
                double d = Math.Abs(_times[i] - wantTime);
                if (d < bestDiff) { bestDiff = d; best = i; }
            }
            _cursorIdx = best;
            _selfCursorChange = true;
            // The flag brackets only the synchronous notification raised by this call.
            vm.SeekTimelineToRow(best);   // syncs grid scroll/focus, handler only updates cursor → no re-render
            _selfCursorChange = false;
            RenderCursor();
        }

        /// <summary>Scroll the time view so the cursor is centred (e.g. after clicking Max/Min), clamped to
        /// the recording. The view width stays the same.</summary>
        private bool CenterViewOnCursor()
        {
            if (!_hasScale || _times == null) return false;
            int i = _cursorIdx;
            if (i < 0 || i >= _times.Count) return false;
            // The view width is kept; only its position moves.
            double span = _viewMax - _viewMin; if (span <= 0) return false;
            double t = _times[i];
            double newMin = t - span / 2, newMax = t + span / 2;
            // Shift right when the centred window would start before the record.
            if (newMin < _dataMin) { newMin = _dataMin; newMax = newMin + span; }
            // Shift left when it would end after it. Math.Max stops the start from going before
            // the record when the view is as wide as the data.
            if (newMax > _dataMax) { newMax = _dataMax; newMin = Math.Max(_dataMin, newMax - span); }
            // Returning false when nothing moved lets callers redraw only the cursor instead of
            // the whole graph.
            if (Math.Abs(newMin - _viewMin) < 1e-9 && Math.Abs(newMax - _viewMax) < 1e-9) return false;
            _viewMin = newMin; _viewMax = newMax; _viewValid = true;
            return true;
        }

        /// <summary>Operate on the channel whose Min/Max label was clicked: select its row (so the data
        /// table picks the same channel), jump the cursor there, and — if that moved the view — re-render.</summary>
        private void MinValue_Click(object sender, MouseButtonEventArgs e) => SeekToExtremum(sender, wantMax: false, e);
        private void MaxValue_Click(object sender, MouseButtonEventArgs e) => SeekToExtremum(sender, wantMax: true, e);

        private void SeekToExtremum(object sender, bool wantMax, MouseButtonEventArgs e)
        {
            // Marking the click handled keeps it from reaching the row, which would start a drag
            // or highlight.
            e.Handled = true;                 // don't start a legend drag / channel highlight
            _dragRow = null;                  // no stray click-to-highlight on release
            var vm = _vm;
            if (vm is null || sender is not FrameworkElement fe || fe.DataContext is not GraphChannelRow row) return;
            int ix = vm.GetChannelExtremumIndex(row.ChannelKey, wantMax);
            // A negative index means the channel has no extremum to jump to.
            if (ix < 0) return;
            _cursorIdx = ix;
            _selfCursorChange = true;
            vm.SeekTimelineToRow(ix);         // syncs the data-table selection/scroll to this channel
            _selfCursorChange = false;
            if (CenterViewOnCursor()) RenderGraph();
            else RenderCursor();
        }

        private void PlotCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_hasScale) return;
            var pos = e.GetPosition(PlotCanvas);
            // Each notch scales the span by 0.8 or 1.25. Two notches in and one out return to the
            // original width.
            double factor = e.Delta > 0 ? 0.8 : 1 / 0.8;   // scroll up = zoom in
            e.Handled = true;

            // Over a channel's y-axis strip → zoom that axis (vertical).
            var ax = _groups.FirstOrDefault(g => pos.X >= g.X0 && pos.X < g.X1);
            // Y zoom applies only when the pointer is inside an axis strip and within the plot's
            // vertical extent; elsewhere the wheel zooms time.
            if (ax != null && pos.Y >= _topPad && pos.Y <= _topPad + _plotH)
            {
                double ySpan = ax.Max - ax.Min; if (ySpan <= 0) ySpan = 1;
                double fracY = 1 - Math.Clamp((pos.Y - _topPad) / _plotH, 0, 1);
                double valueAtMouse = ax.Min + fracY * ySpan;
                double newSpan = ySpan * factor;
                // The value under the pointer stays at the same height. Example: axis 0..100 and
                // pointer halfway give value 50; zooming in makes the span 80 and the range
                // 10..90.
                double newMin = valueAtMouse - fracY * newSpan;
                _yView[ax.Key] = (newMin, newMin + newSpan);
                RenderGraph();
                return;
            }

            // Otherwise → zoom time, keeping the point under the cursor fixed.
            double f = Math.Clamp((pos.X - _plotLeft) / _plotW, 0, 1);      // 0 = left edge, 1 = right edge
            double tAtMouse = _viewMin + f * (_viewMax - _viewMin);
            // The time zoom floor is 1/10000 of the record but not below 1e-6 s. A 600 s log can
            // be zoomed down to 0.06 s.
            double full = _dataMax - _dataMin, minSpan = Math.Max(full * 1e-4, 1e-6);
            double span = Math.Clamp((_viewMax - _viewMin) * factor, minSpan, full);
            // The time under the pointer keeps its screen fraction. The window is then shifted
            // back inside the record without changing its width.
            double nmin = tAtMouse - f * span, nmax = nmin + span;
            if (nmin < _dataMin) { nmin = _dataMin; nmax = nmin + span; }
            if (nmax > _dataMax) { nmax = _dataMax; nmin = Math.Max(_dataMin, nmax - span); }
            _viewMin = nmin; _viewMax = nmax; _viewValid = true;
            RenderGraph();
        }

        // ---- right-drag pan (horizontal) ----
        private void PlotCanvas_RightDown(object sender, MouseButtonEventArgs e)
        {
            if (!_hasScale) return;
            _panning = true; _panStartX = e.GetPosition(PlotCanvas).X; _panStartMin = _viewMin; _panStartMax = _viewMax;
            // Capturing the mouse keeps the pan following the pointer even outside the canvas
            // until the button is released.
            PlotCanvas.CaptureMouse(); e.Handled = true;
        }
        private void PlotCanvas_RightUp(object sender, MouseButtonEventArgs e)
        {
            if (!_panning) return;
            _panning = false; PlotCanvas.ReleaseMouseCapture(); e.Handled = true;
        }
        private void PanTo(double x)
        {
            double span = _panStartMax - _panStartMin;
            // dt is measured from the pan start, not the last move, so it does not accumulate
            // drift. Dragging right by a quarter of the plot width moves the view a quarter span
            // earlier.
            double dt = -(x - _panStartX) / _plotW * span;          // drag right → earlier time
            double nmin = _panStartMin + dt, nmax = _panStartMax + dt;
            if (nmin < _dataMin) { nmin = _dataMin; nmax = nmin + span; }
            if (nmax > _dataMax) { nmax = _dataMax; nmin = nmax - span; }
            _viewMin = nmin; _viewMax = nmax;
            RenderGraph();
        }

        /// <summary>Reset to the full recording, all axis scales to auto-fit.</summary>
        private void ResetZoom()
        {
            if (!_hasScale) return;
            _viewMin = _dataMin; _viewMax = _dataMax; _viewValid = true;
            _yView.Clear();
            RenderGraph();
        }

        // =====================================================================
        // Graphing helpers — Major/Minor style ticks (Major density = `~target` per-span)
        // =====================================================================

        /// <summary>Round-number "major" tick values in [min,max]. `target` is a soft target count
        /// (e.g. 6 → around 6 major ticks per axis).</summary>
        private static IEnumerable<double> NiceTicks(double min, double max, int target)
        {
            // Guard degenerate input (NaN / Inf / min>=max / target<2 → single value).
            if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min || target < 2) { yield return min; yield break; }
            // Example: min 0, max 37, target 6. The range rounds up to 50, the step is NiceNum(10,
            // true) = 10, and the ticks are 0, 10, 20, 30; 40 exceeds max and is dropped.
            double range = NiceNum(max - min, false);
            double step = NiceNum(range / (target - 1), true);
            double first = Math.Ceiling(min / step) * step;
            for (double v = first; v <= max + step * 0.5; v += step)
            {
                // Snaps floating-point residue near zero to an exact 0 so its label does not show
                // as "-0.000".
                double r = Math.Abs(v) < step * 1e-6 ? 0 : v;
                // The loop runs half a step past max; this test keeps only values within the
                // range, allowing a tiny tolerance.
                if (r >= min - step * 1e-6 && r <= max + step * 1e-6) yield return r;
            }
        }

        /// <summary>The "major" tick step for an axis spanning [min,max] with the given soft target count.</summary>
        private static double MajorStep(double min, double max, int target)
        {
            if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min || target < 2) return max > min ? max - min : 1;
            // The same computation as NiceTicks, so minor ticks subdivide exactly the labelled
            // major steps.
            return NiceNum(NiceNum(max - min, false) / (target - 1), true);
        }

        /// <summary>Minor-tick (sub-division) marks for a horizontal axis: every <c>major/MinorPerMajor</c>.</summary>
        private void DrawMinorTicksX(double min, double max, double step, double plotLeft, double plotW, double yBottom)
        {
            double minor = step / MinorPerMajor;
            // A degenerate step or range draws nothing, which also prevents an endless loop.
            if (minor <= 1e-12 || max <= min) return;
            for (double v = Math.Ceiling(min / minor) * minor; v <= max + minor * 0.5; v += minor)
            {
                double x = plotLeft + (v - min) / (max - min) * plotW;
                AddLine(x, yBottom - 3, x, yBottom, GridBrush, 1); // thin tick only; full grid on labelled lines
            }
        }

        /// <summary>Minor-tick marks for a vertical axis (per-group y-axis).</summary>
        private void DrawMinorTicksY(double gMin, double gMax, double step, double axisLineX, double plotTop, double plotH)
        {
            double span = gMax - gMin, minor = step / MinorPerMajor;
            if (minor <= 1e-12 || span <= 0) return;
            for (double v = Math.Ceiling(gMin / minor) * minor; v <= gMax + minor * 0.5; v += minor)
            {
                double y = plotTop + (1 - (v - gMin) / span) * plotH;
                AddLine(axisLineX - 2, y, axisLineX, y, GridBrush, 1); // thin tick only; full grid on labelled lines
            }
        }

        /// <summary>"Round up" to a nice step size: 1, 2, or 5 times a power of 10. Used for
        /// ticks (which want a clean grid), not for range bounds.</summary>
        private static double NiceNum(double range, bool round)
        {
            if (range <= 0) return 1;
            double exp = Math.Floor(Math.Log10(range));
            // f is the mantissa in [1, 10).
            double f = range / Math.Pow(10, exp);
            // With round set, the mantissa goes to the nearest of 1/2/5/10 (4.2 → 5); without it,
            // it goes up to the next one (2.1 → 5). Example: 0.34 gives exp −1 and f 3.4, so 0.5
            // when rounding up.
            double nf = round
                ? (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10)
                : (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10);
            return nf * Math.Pow(10, exp);
        }

        private static string FormatValue(double v)
        {
            // Legend values: more decimal detail (up to 3 dp) so small-unit streams stay readable.
            double a = Math.Abs(v);
            // Fewer decimals as magnitude grows: 1234.5 → "1235", 12.345 → "12.35", 0.01234 →
            // "0.012".
            string fmt = a >= 1000 ? "0" : a >= 100 ? "0.0" : a >= 10 ? "0.00" : "0.000";
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>Format suitable for axis labels: fewer decimals as the magnitude grows.</summary>
        private static string FormatAxis(double v)
        {
            double a = Math.Abs(v);
            // Axis labels use one decimal fewer than legend values below 100, and none from 100
            // up.
            string fmt = a >= 1000 ? "0" : a >= 100 ? "0" : a >= 10 ? "0.0" : a >= 1 ? "0.00" : "0.000";
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        private static string FormatTime(double seconds)
            => seconds.ToString(Math.Abs(seconds) >= 100 ? "0.0" : "0.00", CultureInfo.InvariantCulture) + "s";
    }
}
