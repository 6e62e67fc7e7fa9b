/*
 * Draws one scatter plot of the view model's log into a reused bitmap, with axis tick labels, a Z
 * colour legend, a cursor marker and a hover readout. PaneIndex picks which of the view model's
 * two plot slots (PaneAPlot or PaneBPlot) the pane shows and edits. HookPlot keeps the pane
 * subscribed to that definition's changes. Control edits write into the definition, and its change
 * event resyncs the controls and asks for a render; _suppressControlEvents stops programmatic
 * control updates from writing back. RequestRender queues at most one Background-priority render,
 * and Render stores its result in _lastRender, which hover readout, click seeking and manual-range
 * pre-fill read afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FuelMapTuner.Converters;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Controls
{
    /// <summary>
    /// Single-channel scatter plot. The whole log is rendered every time a field, filter, scale or
    /// the cursor changes, so there is no pan window or zoom level to maintain: what you set is
    /// what you see. Up to two of these run side by side (PaneIndex 0 and 1).
    /// </summary>
    public sealed partial class ScatterPlotPane : UserControl
    {
        /// <summary>
        /// Shared by every tick label in every pane; frozen so the single static instance cannot be
        /// changed.
        /// </summary>
        private static readonly Brush AxisLabelBrush = MakeFrozenBrush(Color.FromRgb(0x00, 0xE5, 0xFF));

        private MainViewModel? _viewModel;
        /// <summary>
        /// The definition whose PropertyChanged this pane is subscribed to; HookPlot keeps it in
        /// step with CurrentPlot.
        /// </summary>
        private ScatterPlotDefinition? _plot;
        /// <summary>
        /// Result of the most recent drawn render; its ranges and per-pixel row map back the
        /// readout, clicks, Z tick redraws and manual-range pre-fill.
        /// </summary>
        private ScatterRenderResult? _lastRender;
        /// <summary>
        /// Reused across renders while the pixel size stays the same.
        /// </summary>
        private WriteableBitmap? _bitmap;
        /// <summary>
        /// True while code sets control values, so the selection and checkbox handlers return early
        /// instead of writing back into the plot.
        /// </summary>
        private bool _suppressControlEvents;
        /// <summary>
        /// Together with _isRendering, lets RequestRender drop requests while a render is queued or
        /// running.
        /// </summary>
        private bool _renderPending;
        private bool _isRendering;

        public ScatterPlotPane()
        {
            InitializeComponent();

            // Render reads the host's ActualWidth and ActualHeight, which are only meaningful once
            // the control has been laid out.
            Loaded += (_, _) =>
            {
                SyncControlsFromPlot();
                RequestRender();
            };
            // A new pixel size means a new bitmap and new tick positions, so the plot is redrawn.
            SizeChanged += (_, _) => RequestRender();
            LegendImage.SizeChanged += (_, _) =>
            {
                // Z tick positions depend on the legend's height, so they are redrawn when it changes.
                if (_lastRender != null)
                {
                    DrawZTicks(_lastRender, LegendImage.ActualHeight);
                }
            };
            MouseMove += ScatterPlotPane_MouseMove;
            // Passing null hides the readout.
            MouseLeave += (_, _) => UpdateReadout(null);
            MouseLeftButtonDown += ScatterPlotPane_MouseLeftButtonDown;
        }

        /// <summary>
        /// 0 binds the pane to PaneAPlot and any other value to PaneBPlot; only 1 can show the plot
        /// selector row.
        /// </summary>
        public int PaneIndex { get; set; }

        /// <summary>
        /// Returning on the same instance avoids a double subscription; otherwise the old view
        /// model is unsubscribed first, and null simply detaches.
        /// </summary>
        public void Attach(MainViewModel? viewModel)
        {
            if (ReferenceEquals(_viewModel, viewModel))
            {
                return;
            }

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            _viewModel = viewModel;
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }

            RefreshChannelLists();
            RefreshPlotSelector();
            RequestRender();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these property names are handled; every other change is ignored.
            switch (e.PropertyName)
            {
                case nameof(MainViewModel.ScatterRenderRevision):
                case nameof(MainViewModel.TimelineCursorIndex):
                case nameof(MainViewModel.TimelineHasData):
                    RequestRender();
                    break;
                case nameof(MainViewModel.PaneAPlot):
                case nameof(MainViewModel.PaneBPlot):
                    // The slot may now hold another definition, so the selector is refreshed and
                    // the new definition is hooked before rendering.
                    RefreshPlotSelector();
                    RequestRender();
                    break;
            }
        }

        /// <summary>
        /// Read fresh from the view model on each access, so it can differ briefly from the hooked
        /// _plot until HookPlot runs.
        /// </summary>
        private ScatterPlotDefinition? CurrentPlot => PaneIndex == 0 ? _viewModel?.PaneAPlot : _viewModel?.PaneBPlot;

        private void SetCurrentPlot(ScatterPlotDefinition? plot)
        {
            // Without a view model there is no slot to write, so the call does nothing.
            if (_viewModel == null)
            {
                return;
            }

            if (PaneIndex == 0)
            {
                _viewModel.PaneAPlot = plot;
            }
            else
            {
                _viewModel.PaneBPlot = plot;
            }
        }

        public void RefreshChannelLists()
        {
            if (_viewModel == null)
            {
                return;
            }

            // Replacing ItemsSource can clear a selection and raise SelectionChanged, which would
            // otherwise write a null channel into the plot.
            _suppressControlEvents = true;
            try
            {
                XChannelBox.ItemsSource = _viewModel.AvailableFields;
                YChannelBox.ItemsSource = _viewModel.AvailableFields;
                ZChannelBox.ItemsSource = _viewModel.ScatterZFields;
            }
            finally
            {
                _suppressControlEvents = false;
            }

            // Reselects the plot's channels in the newly assigned lists.
            SyncControlsFromPlot();
        }

        public void RefreshPlotSelector()
        {
            if (_viewModel == null)
            {
                return;
            }

            // The selector row only makes sense for the second pane once there are two of them.
            bool showSelector = PaneIndex == 1 && _viewModel.IsTwoPaneScatter;
            PlotSelectorPanel.Visibility = showSelector ? Visibility.Visible : Visibility.Collapsed;

            // Suppressed so that setting SelectedItem here does not run
            // PlotSelector_SelectionChanged and write the slot back.
            _suppressControlEvents = true;
            try
            {
                PlotSelector.ItemsSource = _viewModel.ScatterPlots;
                PlotSelector.SelectedItem = CurrentPlot;
            }
            finally
            {
                _suppressControlEvents = false;
            }

            // SyncControlsFromPlot hooks as well; the second call returns early because the
            // reference is unchanged.
            HookPlot(CurrentPlot);
            SyncControlsFromPlot();
        }

        /// <summary>
        /// The reference check keeps at most one subscription per definition, and unhooking the old
        /// one stops edits to a plot no longer shown from re-rendering this pane.
        /// </summary>
        private void HookPlot(ScatterPlotDefinition? plot)
        {
            if (ReferenceEquals(_plot, plot))
            {
                return;
            }

            if (_plot != null)
            {
                _plot.PropertyChanged -= Plot_PropertyChanged;
            }

            _plot = plot;
            if (_plot != null)
            {
                _plot.PropertyChanged += Plot_PropertyChanged;
            }
        }

        private void Plot_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any change to the definition, including one this pane just made from a control,
            // resyncs the controls and asks for a render.
            SyncControlsFromPlot();
            RequestRender();
        }

        private void SyncControlsFromPlot()
        {
            ScatterPlotDefinition? plot = CurrentPlot;
            HookPlot(plot);

            _suppressControlEvents = true;
            try
            {
                // The sizes 1 to 10 are added once, on the first sync.
                if (PointSizeBox.Items.Count == 0)
                {
                    for (int size = 1; size <= 10; size++)
                    {
                        PointSizeBox.Items.Add(size);
                    }
                }

                // With no plot, the selections and title are cleared; the checkboxes and bound
                // text keep their previous values.
                if (plot == null)
                {
                    XChannelBox.SelectedItem = null;
                    YChannelBox.SelectedItem = null;
                    ZChannelBox.SelectedItem = null;
                    PointSizeBox.SelectedItem = null;
                    TitleText.Text = "";
                    // Returning inside the try still runs the finally, so suppression is always
                    // switched off.
                    return;
                }

                PlotSelector.SelectedItem = plot;
                XChannelBox.SelectedItem = plot.XChannelId;
                YChannelBox.SelectedItem = plot.YChannelId;
                // A null or blank Z channel is shown as the "(none)" entry;
                // ZChannelBox_SelectionChanged maps that entry back to null.
                ZChannelBox.SelectedItem = string.IsNullOrWhiteSpace(plot.ZChannelId) ? "(none)" : plot.ZChannelId!;
                XAutoBox.IsChecked = plot.XAutoScale;
                YAutoBox.IsChecked = plot.YAutoScale;
                ZAutoBox.IsChecked = plot.ZAutoScale;
                XMinBox.Text = Format(plot.XMin);
                XMaxBox.Text = Format(plot.XMax);
                YMinBox.Text = Format(plot.YMin);
                YMaxBox.Text = Format(plot.YMax);
                ZMinBox.Text = Format(plot.ZMin);
                ZMaxBox.Text = Format(plot.ZMax);
                // The bound boxes are editable only while their axis is on manual scaling.
                XMinBox.IsEnabled = !plot.XAutoScale;
                XMaxBox.IsEnabled = !plot.XAutoScale;
                YMinBox.IsEnabled = !plot.YAutoScale;
                YMaxBox.IsEnabled = !plot.YAutoScale;
                ZMinBox.IsEnabled = !plot.ZAutoScale;
                ZMaxBox.IsEnabled = !plot.ZAutoScale;
                PointSizeBox.SelectedItem = plot.PointSize;
                TitleText.Text = plot.DisplayTitle;
                XAxisNameLabel.Text = plot.XChannelId ?? "";
            }
            finally
            {
                _suppressControlEvents = false;
            }
        }

        private void PlotSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressControlEvents)
            {
                return;
            }

            // The selector writes straight into the slot, then resyncs and renders itself rather
            // than waiting for a change event.
            SetCurrentPlot(PlotSelector.SelectedItem as ScatterPlotDefinition);
            SyncControlsFromPlot();
            RequestRender();
        }

        private void XChannelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressControlEvents || CurrentPlot == null)
            {
                return;
            }

            // No render is requested here; the edit reaches the pane through Plot_PropertyChanged
            // when the definition raises its change.
            CurrentPlot.XChannelId = XChannelBox.SelectedItem as string;
        }

        private void YChannelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressControlEvents || CurrentPlot == null)
            {
                return;
            }

            CurrentPlot.YChannelId = YChannelBox.SelectedItem as string;
        }

        private void ZChannelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressControlEvents || CurrentPlot == null)
            {
                return;
            }

            string? value = ZChannelBox.SelectedItem as string;
            // Ordinal match on the "(none)" entry stores null, which means "no Z channel".
            CurrentPlot.ZChannelId = string.Equals(value, "(none)", StringComparison.Ordinal) ? null : value;
        }

        private void PointSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressControlEvents || CurrentPlot == null)
            {
                return;
            }

            // The pattern test skips a cleared (null) selection.
            if (PointSizeBox.SelectedItem is int size)
            {
                CurrentPlot.PointSize = size;
            }
        }

        /// <summary>
        /// One handler serves all three checkboxes, so all three flags are rewritten on every
        /// click.
        /// </summary>
        private void AxisScale_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressControlEvents || CurrentPlot == null)
            {
                return;
            }

            // `== true` turns an unchecked or indeterminate box into false.
            CurrentPlot.XAutoScale = XAutoBox.IsChecked == true;
            CurrentPlot.YAutoScale = YAutoBox.IsChecked == true;
            CurrentPlot.ZAutoScale = ZAutoBox.IsChecked == true;

            // Switching an axis to manual pre-fills its numbers from the last render when they
            // don't form a valid range yet, so they can be edited without retyping everything.

            if (!CurrentPlot.XAutoScale && _lastRender != null && CurrentPlot.XMax <= CurrentPlot.XMin)
            {
                // Example: XMin 0 and XMax 0 form no valid range; if the last render spanned 500
                // to 6500, the boxes are pre-filled with 500 and 6500.
                CurrentPlot.XMin = _lastRender.X.Min;
                CurrentPlot.XMax = _lastRender.X.Max;
            }
            if (!CurrentPlot.YAutoScale && _lastRender != null && CurrentPlot.YMax <= CurrentPlot.YMin)
            {
                CurrentPlot.YMin = _lastRender.Y.Min;
                CurrentPlot.YMax = _lastRender.Y.Max;
            }
            if (!CurrentPlot.ZAutoScale && _lastRender != null && CurrentPlot.ZMax <= CurrentPlot.ZMin)
            {
                CurrentPlot.ZMin = _lastRender.Z.Min;
                CurrentPlot.ZMax = _lastRender.Z.Max;
            }

            // Shows the pre-filled numbers and updates which bound boxes are enabled.
            SyncControlsFromPlot();
        }

        /// <summary>
        /// Losing focus in any bound box re-reads all six boxes; text that fails to parse leaves
        /// that value unchanged, e.g. "1,5" is rejected under the invariant culture.
        /// </summary>
        private void AxisBound_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressControlEvents || CurrentPlot == null)
            {
                return;
            }

            if (TryParse(XMinBox.Text, out double xMin)) CurrentPlot.XMin = xMin;
            if (TryParse(XMaxBox.Text, out double xMax)) CurrentPlot.XMax = xMax;
            if (TryParse(YMinBox.Text, out double yMin)) CurrentPlot.YMin = yMin;
            if (TryParse(YMaxBox.Text, out double yMax)) CurrentPlot.YMax = yMax;
            if (TryParse(ZMinBox.Text, out double zMin)) CurrentPlot.ZMin = zMin;
            if (TryParse(ZMaxBox.Text, out double zMax)) CurrentPlot.ZMax = zMax;
        }

        // -------------------------------------------------------------------------
        // Render
        // -------------------------------------------------------------------------

        private void RequestRender()
        {
            // Coalesce the storm of triggers (cursor scrubbing, window resizing) into one render per
            // dispatcher pass. Background priority keeps the UI responsive while dragging the playback slider.
            if (_isRendering || _renderPending)
            {
                return;
            }

            // Set before queuing; it is cleared inside the callback, so later triggers can queue
            // the next render. Requests made while Render is running are dropped, not queued.
            _renderPending = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                _renderPending = false;
                _isRendering = true;
                try
                {
                    Render();
                }
                finally
                {
                    // Cleared in a finally so a failing render does not block all later renders.
                    _isRendering = false;
                }
            }));
        }

        private void Render()
        {
            ScatterPlotDefinition? plot = CurrentPlot;
            FrameworkElement? host = PlotImage.Parent as FrameworkElement;
            // The size is taken from the image's parent, floored to whole pixels.
            int width = (int)Math.Floor(host?.ActualWidth ?? 0);
            int height = (int)Math.Floor(host?.ActualHeight ?? 0);

            // Below 8 pixels in either direction, or with no view model or plot, the image and
            // overlay are cleared and the empty message is shown.
            if (_viewModel == null || plot == null || width < 8 || height < 8)
            {
                PlotImage.Source = null;
                OverlayCanvas.Children.Clear();
                EmptyText.Visibility = Visibility.Visible;
                return;
            }

            // The whole prepared log is passed on each render, together with the view model's
            // current row filters.
            PreparedLog log = _viewModel.GetScatterSource();
            RowFilterSet filters = _viewModel.GetScatterFilters();

            ScatterRenderResult render = ScatterPlotRenderer.Render(log, plot, filters, width, height);
            _lastRender = render;
            // The readout described the previous render, so it is hidden until the mouse moves
            // again.
            ReadoutBorder.Visibility = Visibility.Collapsed;

            bool hasPoints = render.PlottedCount > 0;
            EmptyText.Visibility = hasPoints ? Visibility.Collapsed : Visibility.Visible;
            if (!hasPoints)
            {
                // Messages in order of precedence: no rows loaded, then a missing X or Y channel,
                // otherwise nothing passed the filters and scales.
                EmptyText.Text = log.Count == 0
                    ? "Load a CSV to plot data."
                    : string.IsNullOrWhiteSpace(plot.XChannelId) || string.IsNullOrWhiteSpace(plot.YChannelId)
                        ? "Choose X and Y channels above."
                        : "No points matched the current filters and scales.";
            }

            // The bitmap is reused while the pixel size is unchanged and is rebuilt only on a
            // resize. It is set as the image source each time, since the empty state clears it.
            if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            {
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            }
            PlotImage.Source = _bitmap;

            // Bgra32 uses 4 bytes per pixel, so the stride is width × 4; a 400 × 300 plot needs
            // 120,000 pixel values at a stride of 1,600 bytes.
            _bitmap.WritePixels(new Int32Rect(0, 0, width, height), render.Pixels, width * 4, 0);

            UpdateAxisLabels(render, plot);
            UpdateLegend(render);
            // The overlay is drawn last so the cursor marker sits on top of the freshly written
            // bitmap.
            UpdateCursorOverlay(render, plot, width, height);
        }

        internal static Brush MakeFrozenBrush(Color color)
        {
            // A frozen brush cannot be modified afterwards and can be shared by many elements.
            SolidColorBrush brush = new(color);
            brush.Freeze();
            return brush;
        }

        private void UpdateAxisLabels(ScatterRenderResult render, ScatterPlotDefinition plot)
        {
            // Set again here because a render can follow changes that did not run
            // SyncControlsFromPlot.
            XAxisNameLabel.Text = plot.XChannelId ?? "";
            TitleText.Text = plot.DisplayTitle;
            DrawXTicks(render);
            DrawYTicks(render);
        }

        /// <summary>
        /// Metadata for the channel when the loaded log describes it as a non-numeric (category)
        /// channel, or null otherwise.
        /// </summary>
        private ChannelMeta? MetaFor(string? channelId)
        {
            IReadOnlyDictionary<string, ChannelMeta>? meta = _viewModel?.LoadedChannelMeta;
            if (meta == null || string.IsNullOrWhiteSpace(channelId))
            {
                return null;
            }

            // Both sides pass through ChannelKey.Normalize before comparing; the scan returns the
            // first non-numeric entry that matches.
            string normalized = ChannelKey.Normalize(channelId);
            foreach (KeyValuePair<string, ChannelMeta> entry in meta)
            {
                if (entry.Value.DataType != ChannelDataType.Numeric && ChannelKey.Normalize(entry.Key) == normalized)
                {
                    return entry.Value;
                }
            }

            return null;
        }

        /// <summary>The text to label a tick with, null to label it as a number, or empty to skip it. Only a tick sitting on a category's value gets the name.</summary>
        private static string? CategoryTickText(ChannelMeta? meta, double tick)
        {
            if (meta == null)
            {
                return null;
            }

            // Example: a tick of 2.0 gets Labels[2]; 2.5, -1, or a value at or past Labels.Count
            // returns "" and the tick is skipped.
            int value = (int)Math.Round(tick);
            if (Math.Abs(tick - value) > 1e-6 || value < 0 || value >= meta.Labels.Count)
            {
                return "";
            }

            return meta.Labels[value];
        }

        /// <summary>
        /// Ticks map linearly from X.Min to pixel 0 and X.Max to pixel Width-1, and each label is
        /// centred on its tick.
        /// </summary>
        private void DrawXTicks(ScatterRenderResult render)
        {
            XAxisLabels.Children.Clear();
            if (render.XTicks.Length == 0 || !render.X.IsValid)
            {
                return;
            }

            var meta = MetaFor(CurrentPlot?.XChannelId);

            // Skip ticks that would collide with the previous label rather than overlapping its numbers.
            double lastRight = double.NegativeInfinity;
            foreach (double tick in render.XTicks)
            {
                string? text = CategoryTickText(meta, tick);
                if (text == "") continue;
                // Example: X from 0 to 100 with Width 401 puts tick 50 at x = 50 × 400 / 100 =
                // 200.
                double x = (tick - render.X.Min) * (render.Width - 1) / render.X.Span;
                var label = new TextBlock
                {
                    Text = text ?? Format(tick),
                    Foreground = AxisLabelBrush,
                    FontSize = 10
                };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double left = x - label.DesiredSize.Width / 2;
                // Greedy left-to-right placement with a 6-pixel gap; a skipped tick does not move
                // lastRight.
                if (left < lastRight + 6)
                {
                    continue;
                }

                lastRight = left + label.DesiredSize.Width;
                Canvas.SetLeft(label, left);
                Canvas.SetTop(label, 0);
                XAxisLabels.Children.Add(label);
            }
        }

        /// <summary>
        /// Y is inverted: Y.Min lands on the bottom row (Height-1) and Y.Max on row 0.
        /// </summary>
        private void DrawYTicks(ScatterRenderResult render)
        {
            YAxisLabels.Children.Clear();
            if (render.YTicks.Length == 0 || !render.Y.IsValid)
            {
                return;
            }

            var meta = MetaFor(CurrentPlot?.YChannelId);
            // Each label is tested against the top of the last placed label, which keeps labels
            // apart when ticks arrive in ascending order and so move upward; the gap is 2 pixels.
            double lastTop = double.PositiveInfinity;
            foreach (double tick in render.YTicks)
            {
                string? text = CategoryTickText(meta, tick);
                if (text == "") continue;
                // Example: Height 301 with Y from 0 to 100 puts tick 25 at y = 300 − 25 × 300 /
                // 100 = 225.
                double y = render.Height - 1 - (tick - render.Y.Min) * (render.Height - 1) / render.Y.Span;
                var label = new TextBlock
                {
                    Text = text ?? Format(tick),
                    Foreground = AxisLabelBrush,
                    FontSize = 10
                };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double top = y - label.DesiredSize.Height / 2;
                if (top + label.DesiredSize.Height > lastTop - 2)
                {
                    continue;
                }

                lastTop = top;
                // Labels are right-aligned against the panel width with a 4-pixel margin, and
                // clamped so they never start left of 0.
                Canvas.SetLeft(label, Math.Max(0, YAxisLabels.Width - label.DesiredSize.Width - 4));
                Canvas.SetTop(label, top);
                YAxisLabels.Children.Add(label);
            }
        }

        /// <summary>
        /// Called from UpdateLegend and again when the legend image is resized, because the
        /// positions scale with the legend's height.
        /// </summary>
        private void DrawZTicks(ScatterRenderResult render, double legendHeight)
        {
            ZAxisLabels.Children.Clear();
            if (!render.HasZ || render.ZTicks.Length == 0 || !render.Z.IsValid || legendHeight <= 0)
            {
                return;
            }

            var meta = MetaFor(CurrentPlot?.ZChannelId);
            double lastTop = double.PositiveInfinity;
            foreach (double tick in render.ZTicks)
            {
                string? text = CategoryTickText(meta, tick);
                if (text == "") continue;
                // Unlike the plot axes there is no −1 here: Z.Max maps to 0 and Z.Min to
                // legendHeight, e.g. height 200 with Z from 0 to 10 puts tick 5 at y = 100.
                double y = legendHeight - (tick - render.Z.Min) * legendHeight / render.Z.Span;
                var label = new TextBlock
                {
                    Text = text ?? Format(tick),
                    Foreground = AxisLabelBrush,
                    FontSize = 10
                };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double top = y - label.DesiredSize.Height / 2;
                if (top + label.DesiredSize.Height > lastTop - 1)
                {
                    continue;
                }

                lastTop = top;
                Canvas.SetLeft(label, 2);
                Canvas.SetTop(label, top);
                ZAxisLabels.Children.Add(label);
            }
        }

        private void UpdateLegend(ScatterRenderResult render)
        {
            if (!render.HasZ)
            {
                LegendPanel.Visibility = Visibility.Collapsed;
                return;
            }

            LegendPanel.Visibility = Visibility.Visible;
            var meta = MetaFor(CurrentPlot?.ZChannelId);
            // An end value that lands on a category shows the category name; otherwise (null or
            // "") the number is shown.
            ZMinLabel.Text = CategoryTickText(meta, render.Z.Min) is { Length: > 0 } zMin ? zMin : Format(render.Z.Min);
            ZMaxLabel.Text = CategoryTickText(meta, render.Z.Max) is { Length: > 0 } zMax ? zMax : Format(render.Z.Max);
            DrawZTicks(render, LegendImage.ActualHeight);

            // Builds a vertical colour bar: row 0 gets fraction 1 (Z.Max) and row 127 gets
            // fraction 0 (Z.Min), so the top of the legend matches its top tick.
            const int steps = 128;
            int[] pixels = new int[steps];
            for (int i = 0; i < steps; i++)
            {
                double fraction = 1.0 - i / (double)(steps - 1);
                double value = render.Z.Min + fraction * render.Z.Span;
                // The int is packed as 0xAARRGGBB, whose little-endian bytes are B, G, R, A as
                // Bgra32 expects; values the converter rejects become opaque dark grey.
                pixels[i] = HeatmapValueToBrushConverter.TryCreateColor(value, render.Z.Min, render.Z.Max, out Color color)
                    ? unchecked((int)0xFF000000) | (color.R << 16) | (color.G << 8) | color.B
                    : unchecked((int)0xFF202020);
            }

            // A fresh 1-pixel-wide bitmap each time, with a stride of 4 bytes; it is frozen once
            // written.
            WriteableBitmap bar = new(1, steps, 96, 96, PixelFormats.Bgra32, null);
            bar.WritePixels(new Int32Rect(0, 0, 1, steps), pixels, 4, 0);
            bar.Freeze();
            LegendImage.Source = bar;
        }

        private void UpdateCursorOverlay(ScatterRenderResult render, ScatterPlotDefinition plot, int width, int height)
        {
            // The overlay is cleared first, so a render with no usable cursor row removes the old
            // marker.
            OverlayCanvas.Children.Clear();

            if (_viewModel == null)
            {
                return;
            }

            // A cursor index outside the log's rows, including a negative one, draws nothing.
            int cursor = _viewModel.ScatterCursorRowIndex;
            PreparedLog log = _viewModel.GetScatterSource();
            if (cursor < 0 || cursor >= log.Count)
            {
                return;
            }

            var row = log.Rows[cursor];
            string xKey = ChannelKey.Normalize(plot.XChannelId);
            string yKey = ChannelKey.Normalize(plot.YChannelId);
            // A missing channel, a null value, NaN or infinity in either X or Y leaves the plot
            // without a marker.
            if (!row.TryGetValue(xKey, out double? xRaw) || !row.TryGetValue(yKey, out double? yRaw) ||
                xRaw == null || yRaw == null || !double.IsFinite(xRaw.Value) || !double.IsFinite(yRaw.Value))
            {
                return;
            }

            // Apply the plot's display scale and offset before projecting the cursor row.
            double xValue = xRaw.Value * plot.XDisplayScale + plot.XDisplayOffset;
            double yValue = yRaw.Value * plot.YDisplayScale + plot.YDisplayOffset;

            // When TryProject declines the point, no marker is drawn.
            if (!ScatterPlotRenderer.TryProject(xValue, yValue, render.X, render.Y, width, height, out int px, out int py))
            {
                return;
            }

            Ellipse marker = new()
            {
                Width = 14,
                Height = 14,
                Stroke = Brushes.White,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            // Offsetting by half the 14-pixel size centres the ring on the projected pixel.
            Canvas.SetLeft(marker, px - 7);
            Canvas.SetTop(marker, py - 7);
            OverlayCanvas.Children.Add(marker);

            // The faint crosshair spans the full plot; like the ring, it is not hit-testable, so
            // mouse events still reach the pane.
            OverlayCanvas.Children.Add(new Line
            {
                X1 = 0, Y1 = py, X2 = width, Y2 = py,
                Stroke = Brushes.White, StrokeThickness = 0.5, Opacity = 0.45, IsHitTestVisible = false
            });
            OverlayCanvas.Children.Add(new Line
            {
                X1 = px, Y1 = 0, X2 = px, Y2 = height,
                Stroke = Brushes.White, StrokeThickness = 0.5, Opacity = 0.45, IsHitTestVisible = false
            });
        }

        // -------------------------------------------------------------------------
        // Readout / interaction
        // -------------------------------------------------------------------------

        private void ScatterPlotPane_MouseMove(object sender, MouseEventArgs e)
        {
            // Positions are taken relative to PlotImage so they line up with the bitmap's pixel
            // grid used by RowIndexAt.
            UpdateReadout(e.GetPosition(PlotImage));
        }

        private void ScatterPlotPane_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a pixel that belongs to a plotted row seeks; empty space is ignored.
            int index = RowIndexAt(e.GetPosition(PlotImage));
            if (index < 0 || _viewModel == null)
            {
                return;
            }

            // Clicking a point moves the shared timeline cursor to that row.
            _viewModel.SeekTimelineToRow(index);
        }

        /// <summary>
        /// RowIndexAt is a row-major per-pixel table; a negative entry means no row there.
        /// </summary>
        private int RowIndexAt(Point position)
        {
            ScatterRenderResult? render = _lastRender;
            if (render == null)
            {
                return -1;
            }

            // The int cast truncates toward zero, so a position such as −0.5 still counts as
            // column 0.
            int x = (int)position.X;
            int y = (int)position.Y;
            if (x < 0 || x >= render.Width || y < 0 || y >= render.Height)
            {
                return -1;
            }

            // Example: with Width 400, pixel (10, 2) reads entry 2 × 400 + 10 = 810.
            return render.RowIndexAt[(y * render.Width) + x];
        }

        /// <summary>
        /// The X and Y lines show the axis values under the mouse, not a row's values; row details
        /// are added only when the pixel belongs to a plotted row.
        /// </summary>
        private void UpdateReadout(Point? position)
        {
            ScatterPlotDefinition? plot = CurrentPlot;
            if (position == null || plot == null || _lastRender == null || _viewModel == null)
            {
                ReadoutBorder.Visibility = Visibility.Collapsed;
                return;
            }

            ScatterRenderResult render = _lastRender;
            // Inverse of the tick mapping; Math.Max(1, …) avoids division by zero for a 1-pixel
            // axis. Example: X from 0 to 100 with Width 401 turns mouse x 200 into 50.
            double xValue = render.X.Min + (position.Value.X / Math.Max(1, render.Width - 1)) * render.X.Span;
            // Measured down from Y.Max because row 0 is the top of the plot.
            double yValue = render.Y.Max - (position.Value.Y / Math.Max(1, render.Height - 1)) * render.Y.Span;

            string text = $"{plot.XChannelId}: {Format(xValue)}\n{plot.YChannelId}: {Format(yValue)}";
            int rowIndex = RowIndexAt(position.Value);
            if (rowIndex >= 0)
            {
                PreparedLog log = _viewModel.GetScatterSource();
                // Time is shown only when the row index is within the log's time list.
                if (rowIndex < log.Times.Count)
                {
                    text += "\ntime: " + Format(log.Times[rowIndex]);
                }
                // The Z line shows the row's stored value for the Z channel, looked up by
                // normalized key, without any display scale.
                if (!string.IsNullOrWhiteSpace(plot.ZChannelId) && log.Rows[rowIndex].TryGetValue(ChannelKey.Normalize(plot.ZChannelId!), out double? zAtRow) && zAtRow.HasValue)
                {
                    text += "\n" + plot.ZChannelId + ": " + Format(zAtRow.Value);
                }
            }

            // N0 adds digit grouping using the current culture, unlike Format, which is
            // culture-invariant.
            text += $"\npoints: {render.PlottedCount:N0}";
            ReadoutText.Text = text;
            ReadoutBorder.Visibility = Visibility.Visible;
        }

        internal static string Format(double value)
        {
            // Up to three decimals in the invariant culture, e.g. 1234.56789 → "1234.568" and 2.5
            // → "2.5"; NaN and infinities become "n/a".
            return double.IsFinite(value)
                ? value.ToString("0.###", CultureInfo.InvariantCulture)
                : "n/a";
        }

        internal static bool TryParse(string? text, out double value)
        {
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separators.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
