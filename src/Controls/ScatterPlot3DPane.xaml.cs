using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using FuelMapTuner.Converters;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Controls
{
    /// <summary>
    /// The 3D scatter view: the selected 3D plot's points from <see cref="ScatterPlot3DBuilder"/>
    /// drawn in a Viewport3D, turned with a left-drag the way the 3D map view turns. Axis labels,
    /// the cube outline and the timeline cursor are drawn flat on an overlay through
    /// <see cref="Camera3DMath"/>, so a drag only moves the camera and redraws the overlay.
    /// </summary>
    public sealed partial class ScatterPlot3DPane : UserControl
    {
        private static readonly Brush AxisLabelBrush = ScatterPlotPane.MakeFrozenBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
        private static readonly Brush EdgeBrush = ScatterPlotPane.MakeFrozenBrush(Color.FromRgb(0x5A, 0x5A, 0x5A));
        // Points without a colour channel get the axis-label cyan.

        private MainViewModel? _viewModel;
        private ScatterPlot3DDefinition? _plot;
        private ScatterPlot3DData? _lastData;
        private bool _suppressControlEvents;
        private bool _renderPending;
        private bool _isRendering;

        // The same start angles, drag rates and pitch limit as the 3D map view.
        private double _yawDegrees = 42.0;
        private double _pitchDegrees = 28.0;
        private bool _isRotating;
        private Point _lastMousePosition;

        public ScatterPlot3DPane()
        {
            InitializeComponent();

            Loaded += (_, _) =>
            {
                SyncControlsFromPlot();
                RequestRender();
            };
            PlotHost.SizeChanged += (_, _) => DrawOverlay();
        }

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

            _suppressControlEvents = true;
            try
            {
                PlotSelector.ItemsSource = _viewModel?.ScatterPlots3D;
                XChannelBox.ItemsSource = _viewModel?.AvailableFields;
                YChannelBox.ItemsSource = _viewModel?.AvailableFields;
                ZChannelBox.ItemsSource = _viewModel?.AvailableFields;
                ColorChannelBox.ItemsSource = _viewModel?.ScatterZFields;
            }
            finally
            {
                _suppressControlEvents = false;
            }

            SyncControlsFromPlot();
            RequestRender();
        }

        /// <summary>
        /// Scatter3DRenderRevision covers the plot, its settings and the filters; a newly loaded or
        /// closed log only bumps ScatterRenderRevision, so that one redraws this view too.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainViewModel.Scatter3DRenderRevision):
                case nameof(MainViewModel.ScatterRenderRevision):
                    SyncControlsFromPlot();
                    RequestRender();
                    break;
                case nameof(MainViewModel.TimelineCursorIndex):
                case nameof(MainViewModel.TimelineHasData):
                    DrawOverlay();
                    break;
            }
        }

        private ScatterPlot3DDefinition? CurrentPlot => _viewModel?.SelectedScatterPlot3D;

        /// <summary>
        /// Copies plot state into the controls while suppression is on, so the assignments don't
        /// feed back through the change handlers into the plot.
        /// </summary>
        private void SyncControlsFromPlot()
        {
            ScatterPlot3DDefinition? plot = CurrentPlot;
            _plot = plot;

            _suppressControlEvents = true;
            try
            {
                if (PointSizeBox.Items.Count == 0)
                {
                    for (int size = 1; size <= 10; size++)
                    {
                        PointSizeBox.Items.Add(size);
                    }
                }

                PlotSelector.SelectedItem = plot;
                if (plot == null)
                {
                    XChannelBox.SelectedItem = null;
                    YChannelBox.SelectedItem = null;
                    ZChannelBox.SelectedItem = null;
                    ColorChannelBox.SelectedItem = null;
                    PointSizeBox.SelectedItem = null;
                    TitleText.Text = "";
                    return;
                }

                XChannelBox.SelectedItem = plot.XChannelId;
                YChannelBox.SelectedItem = plot.YChannelId;
                ZChannelBox.SelectedItem = plot.ZChannelId;
                // "(none)" stands for no colour channel, as in the 2D pane's colour box.
                ColorChannelBox.SelectedItem = string.IsNullOrWhiteSpace(plot.ColorChannelId) ? MainViewModel.NoChannel : plot.ColorChannelId;
                XAutoBox.IsChecked = plot.XAutoScale;
                YAutoBox.IsChecked = plot.YAutoScale;
                ZAutoBox.IsChecked = plot.ZAutoScale;
                ColorAutoBox.IsChecked = plot.ColorAutoScale;
                XMinBox.Text = ScatterPlotPane.Format(plot.XMin);
                XMaxBox.Text = ScatterPlotPane.Format(plot.XMax);
                YMinBox.Text = ScatterPlotPane.Format(plot.YMin);
                YMaxBox.Text = ScatterPlotPane.Format(plot.YMax);
                ZMinBox.Text = ScatterPlotPane.Format(plot.ZMin);
                ZMaxBox.Text = ScatterPlotPane.Format(plot.ZMax);
                ColorMinBox.Text = ScatterPlotPane.Format(plot.ColorMin);
                ColorMaxBox.Text = ScatterPlotPane.Format(plot.ColorMax);
                XMinBox.IsEnabled = XMaxBox.IsEnabled = !plot.XAutoScale;
                YMinBox.IsEnabled = YMaxBox.IsEnabled = !plot.YAutoScale;
                ZMinBox.IsEnabled = ZMaxBox.IsEnabled = !plot.ZAutoScale;
                ColorMinBox.IsEnabled = ColorMaxBox.IsEnabled = !plot.ColorAutoScale;
                PointSizeBox.SelectedItem = plot.PointSize;
                TitleText.Text = plot.DisplayTitle;
            }
            finally
            {
                _suppressControlEvents = false;
            }
        }

        private void PlotSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressControlEvents || _viewModel == null)
            {
                return;
            }

            // The view model redraws on a new selection.
            _viewModel.SelectedScatterPlot3D = PlotSelector.SelectedItem as ScatterPlot3DDefinition;
        }

        private void ChannelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ScatterPlot3DDefinition? plot = CurrentPlot;
            if (_suppressControlEvents || plot == null)
            {
                return;
            }

            string? value = ((ComboBox)sender).SelectedItem as string;
            // No selection is never a choice here ("(none)" is an item); it comes from the
            // channel list being rebuilt under the box, and must not clear the plot's channel.
            if (value == null) return;
            if (sender == XChannelBox) plot.XChannelId = value;
            else if (sender == YChannelBox) plot.YChannelId = value;
            else if (sender == ZChannelBox) plot.ZChannelId = value;
            else plot.ColorChannelId = string.Equals(value, MainViewModel.NoChannel, StringComparison.Ordinal) ? null : value;
        }

        private void PointSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressControlEvents || CurrentPlot == null)
            {
                return;
            }

            if (PointSizeBox.SelectedItem is int size)
            {
                CurrentPlot.PointSize = size;
            }
        }

        private void AxisScale_Changed(object sender, RoutedEventArgs e)
        {
            ScatterPlot3DDefinition? plot = CurrentPlot;
            if (_suppressControlEvents || plot == null)
            {
                return;
            }

            plot.XAutoScale = XAutoBox.IsChecked == true;
            plot.YAutoScale = YAutoBox.IsChecked == true;
            plot.ZAutoScale = ZAutoBox.IsChecked == true;
            plot.ColorAutoScale = ColorAutoBox.IsChecked == true;

            // As in the 2D pane, an axis switched to manual takes the last drawn range when its
            // numbers don't form a valid range yet.
            ScatterPlot3DData? last = _lastData;
            if (last != null)
            {
                if (!plot.XAutoScale && plot.XMax <= plot.XMin) { plot.XMin = last.X.Min; plot.XMax = last.X.Max; }
                if (!plot.YAutoScale && plot.YMax <= plot.YMin) { plot.YMin = last.Y.Min; plot.YMax = last.Y.Max; }
                if (!plot.ZAutoScale && plot.ZMax <= plot.ZMin) { plot.ZMin = last.Z.Min; plot.ZMax = last.Z.Max; }
                if (!plot.ColorAutoScale && plot.ColorMax <= plot.ColorMin) { plot.ColorMin = last.Color.Min; plot.ColorMax = last.Color.Max; }
            }

            SyncControlsFromPlot();
        }

        private void AxisBound_LostFocus(object sender, RoutedEventArgs e)
        {
            ScatterPlot3DDefinition? plot = CurrentPlot;
            if (_suppressControlEvents || plot == null)
            {
                return;
            }

            if (ScatterPlotPane.TryParse(XMinBox.Text, out double xMin)) plot.XMin = xMin;
            if (ScatterPlotPane.TryParse(XMaxBox.Text, out double xMax)) plot.XMax = xMax;
            if (ScatterPlotPane.TryParse(YMinBox.Text, out double yMin)) plot.YMin = yMin;
            if (ScatterPlotPane.TryParse(YMaxBox.Text, out double yMax)) plot.YMax = yMax;
            if (ScatterPlotPane.TryParse(ZMinBox.Text, out double zMin)) plot.ZMin = zMin;
            if (ScatterPlotPane.TryParse(ZMaxBox.Text, out double zMax)) plot.ZMax = zMax;
            if (ScatterPlotPane.TryParse(ColorMinBox.Text, out double cMin)) plot.ColorMin = cMin;
            if (ScatterPlotPane.TryParse(ColorMaxBox.Text, out double cMax)) plot.ColorMax = cMax;
        }

        // -------------------------------------------------------------------------
        // Render
        // -------------------------------------------------------------------------

        private void RequestRender()
        {
            // One render per dispatcher pass, as in the 2D pane.
            if (_isRendering || _renderPending)
            {
                return;
            }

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
                    _isRendering = false;
                }
            }));
        }

        private void Render()
        {
            ScatterPlot3DDefinition? plot = CurrentPlot;
            // A hidden tab is not built; opening it asks for a render.
            if (_viewModel == null || !_viewModel.IsScatter3DViewActive)
            {
                return;
            }

            PlotViewport.Children.Clear();
            _lastData = null;
            LegendPanel.Visibility = Visibility.Collapsed;
            InfoText.Text = "";
            if (plot == null)
            {
                EmptyText.Text = "Add a 3D scatter plot to view it here.";
                EmptyText.Visibility = Visibility.Visible;
                DrawOverlay();
                return;
            }

            PreparedLog log = _viewModel.GetScatterSource();
            ScatterPlot3DData data = ScatterPlot3DBuilder.Build(log, plot, _viewModel.GetScatterFilters());
            _lastData = data;

            bool hasPoints = data.PlottedCount > 0;
            EmptyText.Visibility = hasPoints ? Visibility.Collapsed : Visibility.Visible;
            if (!hasPoints)
            {
                EmptyText.Text = log.Count == 0
                    ? "Load a CSV to plot data."
                    : string.IsNullOrWhiteSpace(plot.XChannelId) || string.IsNullOrWhiteSpace(plot.YChannelId) || string.IsNullOrWhiteSpace(plot.ZChannelId)
                        ? "Choose X, Y and Z channels above."
                        : "No points matched the current filters and scales.";
            }
            else
            {
                InfoText.Text = data.DroppedForCap > 0
                    ? $"points: {data.PlottedCount:N0} ({data.DroppedForCap:N0} more not drawn, display limit {ScatterPlot3DBuilder.MaxPoints:N0})"
                    : $"points: {data.PlottedCount:N0}";
                PlotViewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(Colors.White) });
                PlotViewport.Children.Add(new ModelVisual3D { Content = BuildPoints(data, plot.PointSize) });
            }

            UpdateLegend(data, plot);
            UpdateCamera();
            DrawOverlay();
        }

        /// <summary>
        /// One mesh for the whole cloud: each point is a small tetrahedron, seen from any angle.
        /// Colour comes from a heat-ramp texture indexed by the point's colour t.
        /// </summary>
        private static GeometryModel3D BuildPoints(ScatterPlot3DData data, int pointSize)
        {
            // Point size 1..10 gives half-widths 0.004..0.04 inside the 2-unit cube.
            double s = pointSize * 0.004;
            var positions = new Point3DCollection(data.Count * 4);
            var texture = new PointCollection(data.Count * 4);
            var indices = new Int32Collection(data.Count * 12);
            for (int i = 0; i < data.Count; i++)
            {
                Point3D c = ToWorld(data.Positions[i * 3], data.Positions[i * 3 + 1], data.Positions[i * 3 + 2]);
                int start = positions.Count;
                positions.Add(new Point3D(c.X + s, c.Y + s, c.Z + s));
                positions.Add(new Point3D(c.X + s, c.Y - s, c.Z - s));
                positions.Add(new Point3D(c.X - s, c.Y + s, c.Z - s));
                positions.Add(new Point3D(c.X - s, c.Y - s, c.Z + s));
                // The texel centre for t, kept inside the 256-texel ramp.
                var uv = new Point((Math.Clamp(data.ColorT[i], 0f, 1f) * 255 + 0.5) / 256, 0.5);
                texture.Add(uv);
                texture.Add(uv);
                texture.Add(uv);
                texture.Add(uv);
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                indices.Add(start); indices.Add(start + 3); indices.Add(start + 1);
                indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
                indices.Add(start + 1); indices.Add(start + 3); indices.Add(start + 2);
            }

            var mesh = new MeshGeometry3D { Positions = positions, TextureCoordinates = texture, TriangleIndices = indices };
            mesh.Freeze();

            Brush brush = AxisLabelBrush;
            if (data.HasColor)
            {
                // Absolute 0..1 mapping: by default a brush is stretched over the bounding box of
                // the texture coordinates, which would shift the colours when t spans less than 0..1.
                var ramp = new ImageBrush(ColorRamp(256, topIsMax: false))
                {
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, 1, 1),
                    Stretch = Stretch.Fill
                };
                ramp.Freeze();
                brush = ramp;
            }

            var material = new DiffuseMaterial(brush);
            material.Freeze();
            return new GeometryModel3D { Geometry = mesh, Material = material, BackMaterial = material };
        }

        // Plot X runs along the world X, plot Z is the height and plot Y the depth, as the 3D map
        // view lays out columns, values and rows.
        private static Point3D ToWorld(double x, double y, double z) => new(x, z, y);

        /// <summary>
        /// The heat ramp from <see cref="HeatmapValueToBrushConverter.TryCreateColor"/>, t = 0 to 1.
        /// Horizontal for the point texture, vertical with the maximum on top for the legend.
        /// </summary>
        private static BitmapSource ColorRamp(int steps, bool topIsMax)
        {
            int[] pixels = new int[steps];
            for (int i = 0; i < steps; i++)
            {
                double t = topIsMax ? 1.0 - i / (double)(steps - 1) : i / (double)(steps - 1);
                HeatmapValueToBrushConverter.TryCreateColor(t, 0, 1, out Color color);
                pixels[i] = unchecked((int)0xFF000000) | (color.R << 16) | (color.G << 8) | color.B;
            }

            int width = topIsMax ? 1 : steps;
            int height = topIsMax ? steps : 1;
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            bitmap.Freeze();
            return bitmap;
        }

        private void UpdateLegend(ScatterPlot3DData data, ScatterPlot3DDefinition plot)
        {
            if (!data.HasColor || data.PlottedCount == 0)
            {
                LegendPanel.Visibility = Visibility.Collapsed;
                return;
            }

            LegendPanel.Visibility = Visibility.Visible;
            ColorMaxLabel.Text = ScatterPlotPane.Format(data.Color.Max);
            ColorMinLabel.Text = ScatterPlotPane.Format(data.Color.Min);
            LegendImage.Source = ColorRamp(128, topIsMax: true);
            LegendImage.ToolTip = plot.ColorChannelId;
        }

        // -------------------------------------------------------------------------
        // Camera and overlay
        // -------------------------------------------------------------------------

        private void UpdateCamera()
        {
            double yaw = _yawDegrees * Math.PI / 180.0;
            double pitch = _pitchDegrees * Math.PI / 180.0;
            // The camera orbits the cube's centre at a fixed distance, so turning keeps it centred.
            const double distance = 4.5;
            var target = new Point3D(0, 0, 0);
            var position = new Point3D(
                target.X + distance * Math.Cos(pitch) * Math.Cos(yaw),
                target.Y + distance * Math.Sin(pitch),
                target.Z + distance * Math.Cos(pitch) * Math.Sin(yaw));
            PlotCamera.Position = position;
            PlotCamera.LookDirection = target - position;
            PlotCamera.UpDirection = new Vector3D(0, 1, 0);
            PlotCamera.FieldOfView = 42;
        }

        private void DrawOverlay()
        {
            OverlayCanvas.Children.Clear();
            ScatterPlot3DData? data = _lastData;
            ScatterPlot3DDefinition? plot = _plot;
            double w = PlotHost.ActualWidth;
            double h = PlotHost.ActualHeight;
            if (data == null || plot == null || data.PlottedCount == 0 || w < 8 || h < 8)
            {
                return;
            }

            Matrix3D view = Camera3DMath.GetViewMatrix(PlotCamera);
            Matrix3D proj = Camera3DMath.GetProjectionMatrix(PlotCamera, w / h);
            Point? Project(double x, double y, double z) => Camera3DMath.Project(ToWorld(x, y, z), view, proj, w, h);

            // The cube outline: the 12 edges between corners that differ in one coordinate.
            for (int a = 0; a < 8; a++)
            {
                for (int bit = 1; bit < 8; bit <<= 1)
                {
                    int b = a | bit;
                    if (b == a) continue;
                    Point? p = Project(Corner(a, 1), Corner(a, 2), Corner(a, 4));
                    Point? q = Project(Corner(b, 1), Corner(b, 2), Corner(b, 4));
                    if (p is { } p1 && q is { } q1)
                    {
                        OverlayCanvas.Children.Add(new Line { X1 = p1.X, Y1 = p1.Y, X2 = q1.X, Y2 = q1.Y, Stroke = EdgeBrush, StrokeThickness = 1 });
                    }
                }
            }

            // Ticks sit just outside three cube edges: X along the front floor edge, Y along the
            // right floor edge and Z up the left front post.
            foreach (double tick in data.XTicks)
                AddLabel(Project(ScatterPlot3DBuilder.ToUnit(tick, data.X), -1.1, -1), ScatterPlotPane.Format(tick), AxisLabelBrush, false);
            foreach (double tick in data.YTicks)
                AddLabel(Project(1.1, ScatterPlot3DBuilder.ToUnit(tick, data.Y), -1), ScatterPlotPane.Format(tick), AxisLabelBrush, false);
            foreach (double tick in data.ZTicks)
                AddLabel(Project(-1.1, -1, ScatterPlot3DBuilder.ToUnit(tick, data.Z)), ScatterPlotPane.Format(tick), AxisLabelBrush, false);
            AddLabel(Project(0, -1.35, -1), plot.XChannelId ?? "X", Brushes.White, true);
            AddLabel(Project(1.35, 0, -1), plot.YChannelId ?? "Y", Brushes.White, true);
            AddLabel(Project(-1, -1, 1.2), plot.ZChannelId ?? "Z", Brushes.White, true);

            DrawCursor(data, plot, Project);
        }

        // Corner a of the cube: bit 1 sets x, bit 2 y and bit 4 z to +1, otherwise -1.
        private static double Corner(int a, int bit) => (a & bit) != 0 ? 1 : -1;

        private void AddLabel(Point? at, string text, Brush brush, bool bold)
        {
            if (at is not { } p) return;
            var label = new TextBlock
            {
                Text = text,
                Foreground = brush,
                FontSize = bold ? 11 : 9,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, p.X - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, p.Y - label.DesiredSize.Height / 2);
            OverlayCanvas.Children.Add(label);
        }

        /// <summary>
        /// A ring on the shared timeline cursor's row, when that row is among the drawn points.
        /// </summary>
        private void DrawCursor(ScatterPlot3DData data, ScatterPlot3DDefinition plot, Func<double, double, double, Point?> project)
        {
            int cursor = _viewModel?.ScatterCursorRowIndex ?? -1;
            // RowIndex is in log order, so a binary search finds the cursor row.
            int i = cursor < 0 ? -1 : Array.BinarySearch(data.RowIndex, 0, data.Count, cursor);
            if (i < 0 || project(data.Positions[i * 3], data.Positions[i * 3 + 1], data.Positions[i * 3 + 2]) is not { } p)
            {
                return;
            }

            var marker = new Ellipse { Width = 14, Height = 14, Stroke = Brushes.White, StrokeThickness = 2 };
            Canvas.SetLeft(marker, p.X - 7);
            Canvas.SetTop(marker, p.Y - 7);
            OverlayCanvas.Children.Add(marker);
        }

        private void PlotHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isRotating = true;
            _lastMousePosition = e.GetPosition(PlotHost);
            PlotHost.CaptureMouse();
        }

        private void PlotHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isRotating = false;
            PlotHost.ReleaseMouseCapture();
        }

        private void PlotHost_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isRotating || e.LeftButton != MouseButtonState.Pressed) return;
            Point position = e.GetPosition(PlotHost);
            Vector delta = position - _lastMousePosition;
            _lastMousePosition = position;
            _yawDegrees += delta.X * 0.6;
            // Pitch stays within ±80° so the fixed up vector never lines up with the view.
            _pitchDegrees = Math.Clamp(_pitchDegrees + delta.Y * 0.4, -80, 80);
            // A drag moves the camera and redraws only the overlay; the mesh stays as it is.
            UpdateCamera();
            DrawOverlay();
        }
    }
}
