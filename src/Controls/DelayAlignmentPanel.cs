/*
 * Overlays two curves for one TimeChannelDefinition taken from DataContext, so its delay can be
 * tuned by eye. Seed copies the channel's FixedDelayMs into the slider and subscribes to the
 * channel, so delay changes made elsewhere move the slider too. Slider moves, map changes and
 * resizes call Redraw, which asks the window's MainViewModel for both curves at the slider's
 * delay. DrawSeries then scales each curve to the canvas on its own. The _ready flag stops
 * handlers from reacting to the panel's own programmatic slider sets.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner.Controls
{
    /// <summary>
    /// The visible answer to "how do I line data up": it draws the map's ripple and the
    /// delay-shifted lambda trace, each normalised to 0–1, on the same axes, so the user can
    /// drag the delay until the two line up.
    /// </summary>
    public partial class DelayAlignmentPanel : UserControl
    {
        private bool _ready;                      // guards programmatic slider sets during seeding
        private TimeChannelDefinition _hooked;    // the channel PropertyChanged is subscribed to

        public DelayAlignmentPanel()
        {
            InitializeComponent();
            // Seed runs on both events because the channel may arrive before or after loading;
            // repeated calls are harmless.
            Loaded += (_, __) => Seed();
            DataContextChanged += (_, __) => Seed();
        }

        private TimeChannelDefinition Channel => DataContext as TimeChannelDefinition;
        /// <summary>
        /// Looked up on every use; it is null until the panel sits in a window whose DataContext is
        /// a MainViewModel, and the handlers check for that.
        /// </summary>
        private MainViewModel VM => (Window.GetWindow(this)?.DataContext as MainViewModel);

        // ---------- setup ----------

        private void Seed()
        {
            if (Channel == null) return;

            // Unsubscribing from the previous channel stops it from moving this slider. Checking
            // the reference first prevents a second subscription to the same channel.
            if (!ReferenceEquals(_hooked, Channel))
            {
                if (_hooked != null) _hooked.PropertyChanged -= Channel_PropertyChanged;
                _hooked = Channel;
                _hooked.PropertyChanged += Channel_PropertyChanged;
            }

            // While _ready is false, DelaySlider_ValueChanged returns early; Seed then updates the
            // text and redraws once itself.
            _ready = false;
            // A stored delay is clamped into the slider's range; with a range of 0–2000, a stored
            // 2500 would show as 2000.
            DelaySlider.Value = Math.Max(DelaySlider.Minimum, Math.Min(DelaySlider.Maximum, Channel.FixedDelayMs));
            _ready = true;

            UpdateDelayText();
            if (Root.IsExpanded) Redraw();
        }

        // the delay can move underneath us (Auto-fit / Accept anywhere) — follow it
        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(TimeChannelDefinition.FixedDelayMs) || Channel == null) return;
            var v = Math.Max(DelaySlider.Minimum, Math.Min(DelaySlider.Maximum, Channel.FixedDelayMs));
            // A difference under half a millisecond is ignored, since the shown value would not
            // change.
            if (Math.Abs(DelaySlider.Value - v) < 0.5) return;

            // Restoring the earlier flag, rather than setting true, keeps a change that arrives
            // during seeding from ending the suppression too soon.
            bool was = _ready; _ready = false;
            DelaySlider.Value = v;
            _ready = was;
            UpdateDelayText();
            if (Root.IsExpanded) Redraw();
        }

        // ---------- interaction ----------

        private void Root_Expanded(object sender, RoutedEventArgs e) => Redraw();

        private void MapCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_ready) Redraw();
        }

        private void OverlayCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_ready && Root.IsExpanded) Redraw();
        }

        // fires on every slider move: while dragging this is the live preview
        private void DelaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_ready) return;
            UpdateDelayText();
            if (Root.IsExpanded) Redraw();
        }

        private void AutoFit_Click(object sender, RoutedEventArgs e)
        {
            if (VM == null || Channel == null) return;
            var d = VM.AutoFitDelayMs(Channel);
            DelaySlider.Value = Math.Max(DelaySlider.Minimum, Math.Min(DelaySlider.Maximum, d));
            // Setting the slider already triggers a redraw if the panel is expanded; this call
            // draws even when it is collapsed.
            Redraw();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            if (VM == null || Channel == null) return;
            VM.AcceptAlignmentDelay(Channel, DelaySlider.Value);
            UpdateDelayText();
        }

        // ---------- rendering ----------

        private void UpdateDelayText()
        {
            var d = DelaySlider.Value;
            // Median rate times the delay in seconds: a rate of 3000 and 150 ms give about 450
            // rpm. If there is no view model or the rate is zero, only milliseconds are shown.
            var rpm = (VM?.MedianRpmRate(Channel) ?? 0) * d / 1000.0;
            DelayText.Text = rpm > 0 ? $"{d:0} ms (~{rpm:0} rpm)" : $"{d:0} ms";
            HeaderDelay.Text = $"{d:0} ms";
        }

        /// <summary>Draws both normalised traces.</summary>
        private void Redraw()
        {
            // Clearing first means every early return leaves an empty canvas, not stale lines.
            OverlayCanvas.Children.Clear();
            if (VM == null || Channel == null) { FitText.Text = ""; return; }

            var curves = VM.BuildAlignmentCurves(Channel, DelaySlider.Value);
            if (curves == null) { FitText.Text = "load a log and pick a map"; return; }

            var w = OverlayCanvas.ActualWidth; var h = OverlayCanvas.ActualHeight;
            // Before layout the canvas size is zero, so nothing is drawn; the SizeChanged handler
            // redraws later.
            if (w < 4 || h < 4) return;

            // Each series is scaled on its own, so only the shapes are compared, not their units.
            DrawSeries(curves.MapRipple, System.Windows.Media.Color.FromRgb(0xF5, 0xB7, 0x31), w, h);
            DrawSeries(curves.LambdaRipple, System.Windows.Media.Color.FromRgb(0x00, 0xE5, 0xFF), w, h);

            FitText.Text = double.IsNaN(curves.Correlation)
                ? "not enough data"
                : $"alignment {curves.Correlation:0.00}";
        }

        /// <summary>One normalised (min–max over the finite values) line; NaN breaks it.</summary>
        private void DrawSeries(double[] vals, System.Windows.Media.Color color, double w, double h)
        {
            int n = vals.Length;
            // A line needs at least two points.
            if (n < 2) return;

            // shared y-scale over finite values only
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (var v in vals)
            {
                if (double.IsNaN(v)) continue;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            // If every value is NaN, lo stays infinite; if the series is flat, the range is zero.
            // Either way nothing is drawn, avoiding a division by zero.
            if (double.IsInfinity(lo) || hi - lo < 1e-9) return;

            var brush = new SolidColorBrush(color);
            Polyline cur = null;
            for (int i = 0; i < n; i++)
            {
                // A NaN ends the current polyline, so the next finite value starts a new one and
                // leaves a gap.
                if (double.IsNaN(vals[i])) { cur = null; continue; }
                // Indexes are spread across the width: with n=5 and w=400, i=2 lands at x=200.
                double x = n > 1 ? (double)i / (n - 1) * w : 0;
                double ny = (vals[i] - lo) / (hi - lo);
                // An 8 px margin at top and bottom, with larger values drawn higher: for h=200,
                // ny=0.5 gives 8+0.5·184 = 100.
                double py = 8 + (1 - ny) * (h - 16);
                if (cur == null)
                {
                    cur = new Polyline { Stroke = brush, StrokeThickness = 1.6 };
                    OverlayCanvas.Children.Add(cur);
                }
                cur.Points.Add(new Point(x, py));
            }
        }
    }
}
