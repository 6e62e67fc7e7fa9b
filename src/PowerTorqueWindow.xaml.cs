/*
 * Shows an engine power and torque estimate that the view-model computes, and keeps it current as
 * the inputs change. Edits to the shared settings, view-model notifications and window activation
 * all go to QueueRefresh, which merges them into one background-priority Refresh. Refresh fills
 * the texts, signal list, notes and bin grid, and caches the result in _result. The chart is then
 * rebuilt on the canvas from that cached result and the cursor RPM, which persists between
 * redraws. The export buttons write the cached bins to CSV or the rendered chart to PNG, and a
 * static field lets ShowFor keep one instance open.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FuelMapTuner.Automation;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>
/// A power and torque estimate from the open log and the setup entered here:
/// curves against RPM, the peaks, and a table by RPM bin.
///
/// This is an estimate from fuel flow, not a dyno measurement, and - unless a
/// weather correction is chosen - what the engine made instead of what it would
/// make at the SAE standard conditions. This window draws what
/// `PowerTorque` returns.
/// </summary>
public partial class PowerTorqueWindow : Window
{
    /// <summary>
    /// The instance ShowFor opened, or null once it has closed; the Closed handler in ShowFor
    /// clears it so the next call builds a new window.
    /// </summary>
    static PowerTorqueWindow? _open;

    /// <summary>
    /// Frozen brushes cannot be modified, so these statics can be reused by every redraw and every
    /// instance without being copied.
    /// </summary>
    static readonly Brush PowerBrush = Frozen(Color.FromRgb(0xFF, 0x5A, 0x4F));
    static readonly Brush TorqueBrush = Frozen(Color.FromRgb(0x4F, 0xC3, 0xF7));
    /// <summary>
    /// The 0x40 alpha makes the raw-point dots translucent, so thousands of them stay faint behind
    /// the solid curves.
    /// </summary>
    static readonly Brush PowerDots = Frozen(Color.FromArgb(0x40, 0xFF, 0x5A, 0x4F));
    static readonly Brush TorqueDots = Frozen(Color.FromArgb(0x40, 0x4F, 0xC3, 0xF7));
    static readonly Brush GridBrush = Frozen(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF));
    static readonly Brush LabelBrush = Frozen(Color.FromRgb(0xB8, 0xB8, 0xBE));
    static readonly Brush CursorBrush = Frozen(Color.FromRgb(0xE8, 0xE8, 0xEC));
    static readonly Brush PillBrush = Frozen(Color.FromArgb(0xE0, 0x0B, 0x0B, 0x0D));

    /// <summary>
    /// Supplies the signal checks, the estimate runs and calibration; its events are unsubscribed
    /// when the window closes.
    /// </summary>
    readonly MainViewModel _vm;
    /// <summary>
    /// The settings object currently listened to; it changes only through Attach.
    /// </summary>
    PowerTorqueSettings _settings;
    /// <summary>
    /// Last result Refresh produced; the chart, the cursor and the exports all read this rather
    /// than rerunning the estimate.
    /// </summary>
    PowerTorque.Result? _result;
    /// <summary>
    /// True from the moment a background refresh is queued until it starts, so a burst of
    /// notifications produces a single Refresh.
    /// </summary>
    bool _refreshQueued;
    // The crosshair's place, as an engine RPM: where it was last put.
    double? _cursorRpm;

    /// <summary>
    /// Creates a solid brush and freezes it before it is shared.
    /// </summary>
    static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// The estimate is one window at a time: asking for it while it is open
    /// raises the open one (restoring it if minimized) instead of opening another.
    /// </summary>
    public static PowerTorqueWindow ShowFor(Window owner, MainViewModel vm)
    {
        // Opening path: the new window is owned by the caller's window and forgets itself when
        // closed.
        if (_open is null)
        {
            _open = new PowerTorqueWindow(vm) { Owner = owner };
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        else
        {
            // Activate alone would leave a minimized window minimized, so the window is restored
            // first.
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
        return _open;
    }

    public PowerTorqueWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        // Set before Attach, which unsubscribes from _settings first; here that is the same
        // object, so the unsubscribe does nothing.
        _settings = vm.PowerSettings;

        // Each Choice carries the value in Key and the label in Text; ToString returns Text, so
        // the combos display the label.
        FuelCombo.ItemsSource = PowerTorque.Fuels.Select(f => new Choice(f.Id, f.Name)).ToList();
        InductionCombo.ItemsSource = new[]
        {
            new Choice(Induction.NaturallyAspirated, "Naturally aspirated"),
            new Choice(Induction.Turbocharged, "Turbocharged"),
            new Choice(Induction.Supercharged, "Supercharged"),
        };
        FiresCombo.ItemsSource = new[]
        {
            new Choice(false, "Once every 2 revs (sequential, 4-stroke)"),
            new Choice(true, "Every rev (batch fire or 2-stroke)"),
        };
        FlowUnitCombo.ItemsSource = new[] { "cc/min", "lb/hr" };
        AirTempUnitCombo.ItemsSource = new[] { "F", "C" };
        BaroUnitCombo.ItemsSource = new[] { "inHg", "kPa", "psi" };

        // The window follows the main window's settings object, because the
        // view-model may swap it for another. Both windows edit the same
        // numbers rather than a copy.
        Attach(_settings);

        // Kept in a variable so exactly this delegate is removed again when the window closes.
        Action recompute = QueueRefresh;
        vm.PropertyChanged += Vm_PropertyChanged;
        vm.MapsRecomputed += recompute;
        // Reruns the estimate whenever the window regains focus, so changes made while another
        // window had focus show up even if no notification reached this window.
        Activated += (_, _) => QueueRefresh();
        // Unhooks every handler added here so the view-model and the settings stop holding and
        // refreshing a closed window.
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= Vm_PropertyChanged;
            vm.MapsRecomputed -= recompute;
            _settings.PropertyChanged -= Settings_PropertyChanged;
        };

        // A typed value reaches the settings when its field loses focus, so
        // Enter pushes it through as well.
        PreviewKeyDown += (_, e) =>
        {
            // Only a TextBox with focus is pushed; Enter elsewhere passes through untouched.
            if (e.Key != Key.Enter || Keyboard.FocusedElement is not TextBox tb) return;
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        };

        // Runs synchronously rather than queued so the window first appears already filled.
        Refresh();
    }

    void Attach(PowerTorqueSettings s)
    {
        // Dropping the old subscription first means attaching the same object twice never doubles
        // the handler.
        _settings.PropertyChanged -= Settings_PropertyChanged;
        _settings = s;
        DataContext = s;
        s.PropertyChanged += Settings_PropertyChanged;
    }

    void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replaced settings object matters here; other view-model changes reach the window
        // through MapsRecomputed or activation.
        if (e.PropertyName == nameof(MainViewModel.PowerSettings))
        {
            Attach(_vm.PowerSettings);
            QueueRefresh();
        }
    }

    /// <summary>
    /// If assigning Bsfc raises its own notification, it comes back through this handler and only
    /// queues a refresh, which the flag absorbs.
    /// </summary>
    void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Fuel and induction imply the efficiency, so follow them.
        if (e.PropertyName is nameof(PowerTorqueSettings.Fuel)
            or nameof(PowerTorqueSettings.Induction))
            _settings.Bsfc = PowerTorque.TypicalBsfcMid(_settings.Fuel, _settings.Induction);
        // Every settings change, whatever its name, schedules a recompute.
        QueueRefresh();
    }

    void QueueRefresh()
    {
        // A refresh is already pending and will see this change too.
        if (_refreshQueued) return;
        // The flag is cleared inside the callback before Refresh runs, so a change made during
        // Refresh queues a fresh one instead of being lost.
        _refreshQueued = true;
        // Background priority lets input and layout work that is already queued finish first, so
        // rapid edits settle before the estimate reruns.
        Dispatcher.BeginInvoke(new Action(() => { _refreshQueued = false; Refresh(); }),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Recomputes the estimate and rebuilds every visible part from it; also returns the result to
    /// callers outside the window.
    /// </summary>
    public PowerTorque.Result Refresh()
    {
        // The signal checks drive several decisions below: which entries are enabled and which
        // hint texts appear.
        SignalList.ItemsSource = _vm.PowerSignalChecks();

        var (lo, hi) = PowerTorque.TypicalBsfc(_settings.Fuel, _settings.Induction);
        TypicalText.Text = $"Typical for this fuel and induction: {lo:0.00}–{hi:0.00}.";

        var (powerUnit, torqueUnit) = PowerTorque.Units(_settings);
        DynoLabel.Text = $"Dyno peak ({powerUnit})";
        PowerCol.Header = powerUnit;
        TorqueCol.Header = torqueUnit;
        // The secondary duty column is shown only for a staged setup.
        SecDutyCol.Visibility = _settings.Staged ? Visibility.Visible : Visibility.Collapsed;

        // When the log has fuel pressure it replaces the running pressure entry
        // and is applied row by row, with the boost taken off it for forced
        // induction.
        bool pressureLogged = _vm.PowerSignalChecks().Any(c => c.Id == "FUEL_PRESS" && c.Present);
        // The entered running pressure is disabled while the log supplies its own.
        RunningPanel.IsEnabled = !pressureLogged;
        PressureHint.Text = pressureLogged
            ? "The log has fuel pressure (FUEL_PRESS): flow is scaled by √(logged ÷ rated) row by row"
              + (_settings.Induction == Induction.NaturallyAspirated ? "." : ", with the boost (MAP − BARO) taken off the logged pressure.")
            : "The log has no fuel pressure: enter the running pressure. Flow is scaled by √(running ÷ rated).";

        var signals = _vm.PowerSignalChecks();
        bool logBaro = signals.Any(c => c.Id == "BARO" && c.Present);
        bool logAit = signals.Any(c => c.Id == "IAT" && c.Present);
        // Each entry panel and its label are disabled when the log supplies that value, so the
        // user cannot enter a number that is then ignored.
        AirTempPanel.IsEnabled = AirTempLabel.IsEnabled = !logAit;
        BaroPanel.IsEnabled = BaroLabel.IsEnabled = !logBaro;

        SaeHint.Text = "To 25 °C and 99 kPa of dry air: power × 1.18 × (99 ÷ dry-air kPa) × √(K ÷ 298) − 0.18. "
            + (logBaro && logAit ? "Barometer and air temperature come from the log (BARO, IAT), row by row."
                : logBaro ? "Barometer from the log (BARO); the log has no air temperature, so the one entered is used."
                : logAit ? "Air temperature from the log (IAT); the log has no barometer, so the one entered is used."
                : "The log has no barometer or air temperature, so the ones entered are used.");

        // Cached before anything reads it, so DrawChart, MoveCursor and the exports see this same
        // run.
        var result = _result = _vm.RunPowerTorque();
        NotesList.ItemsSource = result.Notes;

        // On an error the grid is cleared; DrawChart below then draws nothing, because RenderChart
        // returns early on any Error.
        if (result.Error is not null)
        {
            PeakText.Text = "No estimate yet";
            SubText.Text = "";
            ErrorText.Text = result.Error;
            BinGrid.ItemsSource = null;
        }
        else
        {
            // Peaks are stored in hp and lb·ft and converted to the chosen display units only for
            // showing.
            PeakText.Text = $"{PowerTorque.ToDisplayPower(result.PeakHp, _settings):0.0} {powerUnit} at {result.PeakHpRpm:N0} rpm"
                + $"     {PowerTorque.ToDisplayTorque(result.PeakTq, _settings):0.0} {torqueUnit} at {result.PeakTqRpm:N0} rpm";
            SubText.Text = $"{result.RowsUsed:N0} of {result.RowsTotal:N0} log rows used, averaged every {_settings.RpmStep:0} rpm. "
                + $"{EfiCalc.FindFuel(_settings.Fuel).Name}, BSFC {_settings.Bsfc:0.###}, "
                + $"fuel pressure {result.PressurePsi:0.#} psi "
                + $"({(result.PressureFromLog ? "from the log" : "entered")}; flow rated at {_settings.RatedPressurePsi:0.#}). "
                + (result.SaeText.Length > 0 ? result.SaeText + "." : "Not weather corrected (as measured).");
            ErrorText.Text = "";
            // Rows are formatted to strings here; a missing secondary duty or lambda becomes a
            // blank cell rather than zero.
            BinGrid.ItemsSource = result.Bins.Select(b => new BinRow(
                $"{b.Rpm:N0}", $"{PowerTorque.ToDisplayPower(b.Hp, _settings):0.0}", $"{PowerTorque.ToDisplayTorque(b.TorqueLbft, _settings):0.0}",
                $"{b.PriDutyPct:0.0}", b.SecDutyPct is { } s ? $"{s:0.0}" : "",
                b.Lambda is { } l ? $"{l:0.000}" : "", b.N)).ToList();
        }

        // Redrawn last, so the chart reflects the result just cached.
        DrawChart();
        return result;
    }

    // --- chart -------------------------------------------------------------

    // Plot margins; left and right leave room for the power and torque scales.
    const double ChartL = 58, ChartR = 62, ChartT = 16, ChartB = 36;

    /// <summary>
    /// The layout depends on ActualWidth and ActualHeight, so every resize redraws.
    /// </summary>
    void Chart_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();
    void DrawChart() => RenderChart(Chart, _result, _settings, _cursorRpm);

    // Reading the curves: a click, or dragging, puts the cursor where the mouse
    // is, and the chart reports both curves there. The crosshair stays where it
    // was put while other settings change, so the point being compared does not
    // move out from under the reading.
    void Chart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Capturing the mouse keeps move events coming while a drag leaves the canvas, so the
        // cursor follows to the clamped edge.
        MoveCursor(e.GetPosition(Chart).X);
        Chart.CaptureMouse();
    }

    void Chart_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves only while dragging with the capture taken at mouse down.
        if (e.LeftButton == MouseButtonState.Pressed && Chart.IsMouseCaptured)
            MoveCursor(e.GetPosition(Chart).X);
    }

    void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Chart.ReleaseMouseCapture();

    void MoveCursor(double x)
    {
        var r = _result;
        // No cursor is set without a usable result; XScale and the clamp below both need at least
        // one bin.
        if (r?.Error != null || r is null || r.Bins.Count == 0) return;
        var (x0, x1, l, pw) = XScale(r, _settings, Chart.ActualWidth);
        // Inverse of Xr. Example: bins 1000 to 6000 at step 250 give x0 750 and x1 6250; on a
        // 620-wide canvas pw is 500, so x 308 maps to 750 + 250/500 × 5500 = 3500 rpm.
        double rpm = x0 + (x - l) / pw * (x1 - x0);
        // A click in the padding outside the bins snaps to the nearest end bin, e.g. 1000 rpm.
        _cursorRpm = Math.Clamp(rpm, r.Bins[0].Rpm, r.Bins[^1].Rpm);
        DrawChart();
    }

    /// <summary>The RPM range the curves cover, padded a step each way so the
    /// lines do not sit on the edges.</summary>
    static (double x0, double x1, double l, double pw) XScale(PowerTorque.Result r, PowerTorqueSettings s, double w)
    {
        // A step of zero or less falls back to 250 rpm of padding.
        double step = s.RpmStep > 0 ? s.RpmStep : 250;
        // Uses the first and last bins as the low and high ends, so it relies on Bins being in
        // ascending RPM order and non-empty.
        return (r.Bins.First().Rpm - step, r.Bins.Last().Rpm + step, ChartL, w - ChartL - ChartR);
    }

    /// <summary>Each curve's value at an RPM between two bins, interpolated.</summary>
    static (double hp, double tq) CurveAt(PowerTorque.Result r, double rpm)
    {
        var bins = r.Bins;
        // Linear between neighbouring bins. Example: 100 hp at 3000 and 110 hp at 3250, read at
        // 3100, gives f 0.4 and 104 hp.
        if (rpm <= bins[0].Rpm) return (bins[0].Hp, bins[0].TorqueLbft);
        for (int i = 1; i < bins.Count; i++)
        {
            if (rpm <= bins[i].Rpm)
            {
                // Equal neighbouring RPMs never reach this division, because the earlier bin
                // already satisfied the test and returned.
                double f = (rpm - bins[i - 1].Rpm) / (bins[i].Rpm - bins[i - 1].Rpm);
                return (bins[i - 1].Hp + f * (bins[i].Hp - bins[i - 1].Hp),
                        bins[i - 1].TorqueLbft + f * (bins[i].TorqueLbft - bins[i - 1].TorqueLbft));
            }
        }
        // Past the last bin the last values are held.
        return (bins[^1].Hp, bins[^1].TorqueLbft);
    }

    static void RenderChart(Canvas c, PowerTorque.Result? r, PowerTorqueSettings s, double? cursorRpm = null)
    {
        // Every draw starts from an empty canvas, so nothing from a previous result or cursor
        // lingers.
        c.Children.Clear();
        double w = c.ActualWidth, h = c.ActualHeight;
        // A missing or failed result, or a canvas under 120 × 80, draws nothing at all.
        if (r is null || r.Error != null || r.Bins.Count == 0 || w < 120 || h < 80) return;
        var (x0, x1, l, pw) = XScale(r, s, w);
        double ph = h - ChartT - ChartB;
        // 15 % headroom, then rounded up by Nice. Example: 312 hp becomes 358.8, which rounds up
        // to 500, giving scale labels of 0, 100 … 500.
        double pMax = Nice(PowerTorque.ToDisplayPower(r.Bins.Max(b => b.Hp), s) * 1.15);
        double tMax = Nice(PowerTorque.ToDisplayTorque(r.Bins.Max(b => b.TorqueLbft), s) * 1.15);
        var (unit, tUnit) = PowerTorque.Units(s);
        // Six lines, at each fifth of the height, share both scales: power labels on the left,
        // torque on the right.
        for (int i = 0; i <= 5; i++)
        {
            double y = ChartT + ph - i * ph / 5;
            c.Children.Add(new Line { X1 = l, X2 = l + pw, Y1 = y, Y2 = y, Stroke = GridBrush, StrokeThickness = 1 });
            Put(c, (pMax * i / 5).ToString("0"), l - 6, y, PowerBrush, right: true);
            Put(c, (tMax * i / 5).ToString("0"), l + pw + 6, y, TorqueBrush);
        }
        // Gridlines every 1000, 500 or 250 rpm, by how wide the range is.
        int gstep = x1 - x0 > 6000 ? 1000 : x1 - x0 > 2500 ? 500 : 250;
        // Starts at the first multiple of the step at or above x0; for 750 to 6250 (5500 wide,
        // step 500) that is 1000, 1500 … 6000.
        for (double g = Math.Ceiling(x0 / gstep) * gstep; g <= x1; g += gstep)
        {
            double x = Xr(g, x0, x1, l, pw);
            c.Children.Add(new Line { X1 = x, X2 = x, Y1 = ChartT, Y2 = ChartT + ph, Stroke = GridBrush, StrokeThickness = 1 });
            Put(c, g.ToString("N0"), x, ChartT + ph + 12, LabelBrush, center: true, size: 10);
        }
        Put(c, "RPM", l + pw / 2, h - 8, LabelBrush, center: true, size: 10);
        Put(c, unit, 6, 14, PowerBrush, size: 11);
        Put(c, tUnit, w - 6, 14, TorqueBrush, right: true, size: 11);

        // The points the curves were averaged from, faint behind them.
        int pstep = Math.Max(1, r.Points.Count / 3000);
        for (int i = 0; i < r.Points.Count; i += pstep)
        {
            var (pointRpm, pointHp, pointTq) = r.Points[i];
            // Points outside the padded range would fall in the margins, so they are skipped.
            if (pointRpm < x0 || pointRpm > x1) continue;
            Dot(c, Xr(pointRpm, x0, x1, l, pw), Yr(PowerTorque.ToDisplayPower(pointHp, s), pMax, tMax, true, ph), PowerDots, 2.5);
            Dot(c, Xr(pointRpm, x0, x1, l, pw), Yr(PowerTorque.ToDisplayTorque(pointTq, s), pMax, tMax, false, ph), TorqueDots, 2.5);
        }
        var pPower = new Polyline { Stroke = PowerBrush, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round };
        var pTorque = new Polyline { Stroke = TorqueBrush, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round };
        foreach (var b in r.Bins)
        {
            pPower.Points.Add(new Point(Xr(b.Rpm, x0, x1, l, pw), Yr(PowerTorque.ToDisplayPower(b.Hp, s), pMax, tMax, true, ph)));
            pTorque.Points.Add(new Point(Xr(b.Rpm, x0, x1, l, pw), Yr(PowerTorque.ToDisplayTorque(b.TorqueLbft, s), pMax, tMax, false, ph)));
        }
        c.Children.Add(pPower);
        c.Children.Add(pTorque);

        // Each peak gets a larger dot with its value and RPM centred 14 px above it.
        double px = Xr(r.PeakHpRpm, x0, x1, l, pw), py = Yr(PowerTorque.ToDisplayPower(r.PeakHp, s), pMax, tMax, true, ph);
        Dot(c, px, py, PowerBrush, 8);
        Put(c, $"{(PowerTorque.ToDisplayPower(r.PeakHp, s)):0.0} {unit} @ {r.PeakHpRpm:N0}", px, py - 14, PowerBrush, size: 12, center: true);
        double qx = Xr(r.PeakTqRpm, x0, x1, l, pw), qy = Yr(PowerTorque.ToDisplayTorque(r.PeakTq, s), pMax, tMax, false, ph);
        Dot(c, qx, qy, TorqueBrush, 8);
        Put(c, $"{(PowerTorque.ToDisplayTorque(r.PeakTq, s)):0.0} {tUnit} @ {r.PeakTqRpm:N0}", qx, qy - 14, TorqueBrush, size: 12, center: true);

        // With no cursor set, a hint replaces the crosshair readout.
        if (cursorRpm is not double cr)
        {
            Put(c, "Click the chart to read HP and torque at any RPM", l + pw - 6, ChartT + 8, LabelBrush, right: true);
            return;
        }
        // The crosshair is kept within the binned range, where the curves are
        // drawn.
        double rpm = Math.Clamp(cr, r.Bins[0].Rpm, r.Bins[^1].Rpm);
        // Dashed vertical line at the cursor; the value dots sit where it crosses each curve.
        double cx = Xr(rpm, x0, x1, l, pw);
        c.Children.Add(new Line { X1 = cx, X2 = cx, Y1 = ChartT, Y2 = ChartT + ph,
            Stroke = CursorBrush, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 } });
        var (hp, tq) = CurveAt(r, rpm);
        double uHp = PowerTorque.ToDisplayPower(hp, s), uTq = PowerTorque.ToDisplayTorque(tq, s);
        double hy = Yr(uHp, pMax, tMax, true, ph), ty = Yr(uTq, pMax, tMax, false, ph);
        Dot(c, cx, hy, PowerBrush, 9);
        Dot(c, cx, ty, TorqueBrush, 9);
        // The pills go left of the line in the right quarter of the plot, so
        // they stay inside it.
        bool toLeft = cx > l + pw * 0.75;
        // Pills closer than their height are pushed apart so they don't overlap.
        double hy2 = hy, ty2 = ty;
        // Two labels closer than 22 px are each moved 11 px away from the other, e.g. 100 and 110
        // become 89 and 121.
        if (Math.Abs(hy2 - ty2) < 22) { if (hy2 <= ty2) { hy2 -= 11; ty2 += 11; } else { hy2 += 11; ty2 -= 11; } }
        Pill($"{uHp:0.0} {unit}", cx, hy2, PowerBrush, toLeft, c, ph);
        Pill($"{uTq:0.0} {tUnit}", cx, ty2, TorqueBrush, toLeft, c, ph);
        // The RPM label sits near the bottom of the plot, below the value labels.
        Pill($"{rpm:N0} rpm", cx, ChartT + ph - 12, CursorBrush, toLeft, c, ph);
    }

    /// <summary>
    /// Maps RPM to canvas x across the padded range: with the numbers above, 3500 rpm lands at 58 +
    /// 2750/5500 × 500 = 308.
    /// </summary>
    static double Xr(double rpm, double x0, double x1, double l, double pw) => l + (rpm - x0) / (x1 - x0) * pw;
    // Clamped at the bottom as well as the top, so out-of-range values stay
    // on the plot.
    static double Yr(double v, double pMax, double tMax, bool power, double ph)
        => ChartT + ph - Math.Clamp((power ? v / pMax : v / tMax), 0, 1.02) * ph;

    /// <summary>
    /// Measures the text first so it can be right-aligned or centred on x; it is always vertically
    /// centred on y.
    /// </summary>
    static void Put(Canvas c, string t, double x, double y, Brush b, bool right = false, double size = 10, bool center = false)
    {
        var tb = new TextBlock { Text = t, Foreground = b, FontSize = size };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(tb, right ? x - tb.DesiredSize.Width : center ? x - tb.DesiredSize.Width / 2 : x);
        Canvas.SetTop(tb, y - tb.DesiredSize.Height / 2);
        c.Children.Add(tb);
    }

    /// <summary>A value labelled in its own colour, on a dark pill so it stays
    /// legible over the grid and the other curve.</summary>
    static void Pill(string t, double x, double y, Brush fg, bool toLeft, Canvas c, double ph)
    {
        // Offset 8 px beside the line on the chosen side; the vertical clamp keeps the whole pill
        // inside the plot even when pushed apart.
        var border = new Border { Background = PillBrush, BorderBrush = fg, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 1, 5, 1), Child = new TextBlock { Text = t, Foreground = fg, FontSize = 12, FontWeight = FontWeights.SemiBold } };
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(border, toLeft ? x - 8 - border.DesiredSize.Width : x + 8);
        Canvas.SetTop(border, Math.Clamp(y - border.DesiredSize.Height / 2, ChartT, ChartT + ph - border.DesiredSize.Height));
        c.Children.Add(border);
    }

    /// <summary>
    /// Centres a filled circle of the given diameter on the point.
    /// </summary>
    static void Dot(Canvas c, double x, double y, Brush b, double size)
    {
        var e = new Ellipse { Width = size, Height = size, Fill = b };
        Canvas.SetLeft(e, x - size / 2); Canvas.SetTop(e, y - size / 2);
        c.Children.Add(e);
    }

    /// <summary>
    /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten, so axis labels at fifths come out
    /// round; zero or negative gives 1, which keeps Log10 away from non-positive input.
    /// </summary>
    static double Nice(double v)
    {
        if (v <= 0) return 1;
        double m = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (double n in new[] { 1.0, 2, 2.5, 5, 10 })
            if (n * m >= v) return n * m;
        // Reached only if floating-point rounding beats every candidate.
        return 10 * m;
    }

    // --- events ------------------------------------------------------------

    /// <summary>
    /// Opens the log setup on its third tab, then re-reads the estimate.
    /// </summary>
    void LogSetup_Click(object sender, RoutedEventArgs e)
    {
        // Index 2 selects the third tab; the Activated handler also refreshes when focus comes
        // back here.
        LogSetupWindow.Show(this, _vm, 2);
        Refresh();
    }

    /// <summary>
    /// 43.5 psi is 3 bar and 58 psi is 4 bar, at 14.5 psi per bar; the settings change notification
    /// triggers the recompute.
    /// </summary>
    void Rated3Bar_Click(object sender, RoutedEventArgs e) => _settings.RatedPressurePsi = 43.5;
    void Rated4Bar_Click(object sender, RoutedEventArgs e) => _settings.RatedPressurePsi = 58;
    void TypicalBsfc_Click(object sender, RoutedEventArgs e)
        => _settings.Bsfc = PowerTorque.TypicalBsfcMid(_settings.Fuel, _settings.Induction);

    void Calibrate_Click(object sender, RoutedEventArgs e)
    {
        // Parsed in the user's culture, as typed; empty, unparsable, zero and negative entries are
        // all refused.
        if (!double.TryParse(DynoBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double dyno) || dyno <= 0)
        {
            CalibrateText.Text = "Enter the dyno's peak power first.";
            return;
        }
        // A null result means there was no estimate to scale against.
        var bsfc = _vm.CalibratePowerTorque(dyno);
        CalibrateText.Text = bsfc is null
            ? "There's no estimate to match yet (see the message on the right)."
            : $"BSFC set to {bsfc:0.###}: the estimate now peaks at {dyno:0.#} {PowerTorque.Units(_settings).Item1}.";
    }

    /// <summary>
    /// Falls back to a fresh run only if no result has been cached.
    /// </summary>
    string ReportText() => PowerTorque.FormatText(_result ?? _vm.RunPowerTorque(), _settings,
        "Power / Torque estimate" + (_vm.LoadedLogNames is { } n ? " — " + n : ""));

    /// <summary>
    /// Any exception from the clipboard is swallowed, so a failed copy shows nothing.
    /// </summary>
    void Copy_Click(object sender, RoutedEventArgs e) { try { Clipboard.SetText(ReportText()); } catch { } }

    void SaveCsv_Click(object sender, RoutedEventArgs e)
    {
        var result = _result;
        // Nothing to export without a successful estimate.
        if (result is null || result.Error != null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "PowerTorque.csv" };
        // Nothing is written unless SaveAs.Ask returns true.
        if (!SaveAs.Ask(dlg, this)) return;
        var (powerUnit, torqueUnit) = PowerTorque.Units(_settings);
        // Invariant formatting keeps a dot as the decimal separator, so commas in locales that use
        // them for decimals cannot split the CSV columns.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine($"RPM,{powerUnit},{torqueUnit},Primary duty %,Secondary duty %,Lambda,Rows");
        // One row per bin in display units; a null secondary duty or lambda leaves its field
        // empty.
        foreach (var b in result.Bins)
            sb.AppendLine(
                $"{b.Rpm.ToString("0", inv)},{PowerTorque.ToDisplayPower(b.Hp, _settings).ToString("0.0", inv)},{PowerTorque.ToDisplayTorque(b.TorqueLbft, _settings).ToString("0.0", inv)},{b.PriDutyPct.ToString("0.0", inv)},{b.SecDutyPct?.ToString("0.0", inv)},{b.Lambda?.ToString("0.000", inv)},{b.N}");
        // Only I/O and access errors are reported; any other exception propagates.
        try { File.WriteAllText(dlg.FileName, sb.ToString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Couldn't save the CSV file: " + ex.Message,
                            "CSV export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void SavePng_Click(object sender, RoutedEventArgs e)
    {
        // A chart border narrower than 10 units is not exported.
        if (ChartBorder.ActualWidth < 10) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PNG image (*.png)|*.png", FileName = "PowerTorque.png" };
        if (!SaveAs.Ask(dlg, this)) return;
        // At 96 DPI one pixel equals one device-independent unit, so the image matches the
        // border's layout size whatever the screen scaling.
        var rtb = new RenderTargetBitmap((int)ChartBorder.ActualWidth, (int)ChartBorder.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        // Captures the border and everything inside it, including the cursor and labels as
        // currently drawn.
        rtb.Render(ChartBorder);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(rtb));
        try
        {
            using var fs = File.Create(dlg.FileName);
            png.Save(fs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Couldn't save the image: " + ex.Message,
                            "PNG export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Combo item: Key holds the setting value, and ToString returns the label that the combo
    /// displays.
    /// </summary>
    public sealed record Choice(object Key, string Text)
    {
        public override string ToString() => Text;
    }
    /// <summary>
    /// One bin-grid row, already formatted; N is the number of log rows in the bin.
    /// </summary>
    public sealed record BinRow(string Rpm, string Power, string Torque, string PriDuty, string SecDuty, string Lambda, int N);
}
