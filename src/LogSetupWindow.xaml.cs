using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

public partial class LogSetupWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly LogSetupViewModel _setup;
    private bool _redrawQueued;

    // Dragging to a row near the top or bottom of the window scrolls it, so a signal far down the list can be reached.
    private const double DragScrollEdge = 48;
    private DispatcherTimer? _dragScrollTimer;
    private double _dragScrollSpeed;

    // Where a list item was pressed, to tell a drag from a click without stopping the drag from starting.
    private Point _dragStart;
    private object? _dragItem;

    /// <summary>
    /// Opens the wizard at a given step (0-3).
    /// </summary>
    public LogSetupWindow(MainViewModel vm, int startStep)
        : this(vm, new LogSetupViewModel(vm, startStep)) { }

    /// <summary>
    /// The wizard over a setup that was already built, which may open straight into a step
    /// rather than the first one.
    /// </summary>
    public LogSetupWindow(MainViewModel vm, LogSetupViewModel setup)
    {
        InitializeComponent();
        _vm = vm;
        _setup = setup;
        DataContext = _setup;
        // A second wizard would rebuild over this one's state and leave it pointing at a setup
        // that is no longer on screen.
        Loaded += (_, _) => _vm.OpenLogSetup = _setup;
        // Runs on every close, whether or not Finish succeeded, so the open setup is always handed
        // back.
        Closed += (_, _) => _vm.LogSetupClosed(_setup);

        // Each preview row is indexed by column position, so header c binds to "[c]" in the row.
        for (int c = 0; c < _setup.PreviewHeaders.Count; c++)
        {
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = _setup.PreviewHeaders[c],
                Binding = new System.Windows.Data.Binding($"[{c}]")
            });
        }
        PreviewGrid.ItemsSource = _setup.PreviewRows;

        _setup.LinksChanged += QueueRedraw;
        _setup.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LogSetupViewModel.ListView)) ApplyViewMode();
            if (e.PropertyName == nameof(LogSetupViewModel.Selected) ||
                e.PropertyName == nameof(LogSetupViewModel.Step)) QueueRedraw();
        };
        // The lines cache where each end lands; the two sides scroll independently and the wizard
        // can be resized, so all three have to redraw them.
        LinkGrid.SizeChanged += (_, _) => QueueRedraw();
        ContentRendered += (_, _) => QueueRedraw();

        // PropertyChanged does not fire for the starting value, so a setup that opens in list view
        // is applied here.
        if (_setup.ListView) ApplyViewMode();
    }

    /// <summary>true when the user went through and clicked Finish.</summary>
    public static bool Show(Window owner, MainViewModel vm, int startStep)
    {
        return Show(owner, vm, new LogSetupViewModel(vm, startStep));
    }

    /// <summary>
    /// Shows a wizard already built over this setup. Only one wizard is open at a time.
    /// </summary>
    public static bool Show(Window owner, MainViewModel vm, LogSetupViewModel setup)
    {
        // One setup to build on: a second wizard would rebuild over the first one's state.
        if (vm.OpenLogSetup != null) return false;
        var win = new LogSetupWindow(vm, setup);
        // An owner that is not loaded yet cannot host a dialog, so the wizard then opens without
        // an owner.
        if (owner != null && owner.IsLoaded) win.Owner = owner;
        return win.ShowDialog() == true;
    }

    public LogSetupViewModel Setup => _setup;

    // ---------------------------------------------------------------- Navigation

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _setup.Step--;
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Step 3 is the last step. Next on it tries to finish instead of advancing.
        if (_setup.Step < 3)
        {
            _setup.Step++;
        }
        else if (_vm.FinishLogSetup(_setup, plan => new SignalConversionWindow(plan,
                     "Numbers in your formulas",
                     "These numbers are compared with a signal whose unit you changed, so they're converted to the new unit. " +
                     "Untick any that shouldn't change (FTT never touches numbers used any other way, like ÷ 2).",
                     "Finish") { Owner = this }.ShowDialog() == true))
        {
            // The dialog closes as accepted only when FinishLogSetup returns true. That includes
            // the conversion window being confirmed when it is shown.
            DialogResult = true;
        }
    }

    // ---------------------------------------------------------------- View mode

    /// <summary>
    /// The list view switches the signals column from the two-column table to a list on
    /// its own - the pairing table is hidden, not removed.
    /// </summary>
    private void ApplyViewMode()
    {
        bool list = _setup.ListView;
        ColumnList.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
        LinkCanvas.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
        LeftHeader.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
        // In list mode the signals list takes over all three columns, including where the log
        // columns and the lines were.
        Grid.SetColumn(SignalList, list ? 0 : 2);
        Grid.SetColumnSpan(SignalList, list ? 3 : 1);
        Grid.SetColumn(RightHeader, list ? 0 : 2);
        Grid.SetColumnSpan(RightHeader, list ? 3 : 1);
        QueueRedraw();
    }

    // ---------------------------------------------------------------- Links

    private void LinkScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        QueueRedraw();
    }

    private void QueueRedraw()
    {
        // Many triggers can fire in one pass (scroll, resize, selection, step). This coalesces
        // them into a single DrawLinks call.
        if (_redrawQueued) return;
        _redrawQueued = true;
        // Loaded priority runs after layout, so row positions are settled before lines are drawn
        // to them.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            _redrawQueued = false;
            DrawLinks();
        }), DispatcherPriority.Loaded);
    }

    private Brush Res(string key) => (Brush)FindResource(key);

    /// <summary>
    /// One line per linked signal, from the right edge of its log column's row to the left edge of
    /// its signal row: green when set, amber while still a guess, and heavier in the selection
    /// colour for the highlighted signal. Unlinked signals and rows out of view get none.
    /// </summary>
    private void DrawLinks()
    {
        LinkCanvas.Children.Clear();
        // The list view has no column side to draw from.
        if (_setup.ListView) return;
        foreach (var item in _setup.SignalRows)
        {
            if (item.Column is null || item.State == LinkState.None) continue;
            if (ColumnList.ItemContainerGenerator.ContainerFromItem(item.Column) is not FrameworkElement from ||
                SignalList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement to ||
                !from.IsVisible || !to.IsVisible) continue;
            var a = from.TranslatePoint(new Point(from.ActualWidth, from.ActualHeight / 2), LinkCanvas);
            var b = to.TranslatePoint(new Point(0, to.ActualHeight / 2), LinkCanvas);
            bool selected = ReferenceEquals(item, _setup.Selected);
            LinkCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                Stroke = Res(selected ? "App.LinkSelected" : "App.Link" + item.State),
                StrokeThickness = selected ? 3 : 1.5,
            });
        }
    }

    /// <summary>
    /// While a row is dragged near the top or bottom edge of the connections area, that area
    /// scrolls, faster the closer the pointer is to the edge.
    /// </summary>
    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(LogColumnItem)) &&
            !e.Data.GetDataPresent(typeof(SignalLinkItem))) return;

        var pos = e.GetPosition(LinkScroll);
        double height = LinkScroll.ActualHeight;
        // Speed grows linearly inside the 48-pixel edge band and is capped at 48. With a height of
        // 400, pos.Y = 10 gives -38, and pos.Y = 380 gives 28. A pointer outside the area (pos.Y =
        // -20) stays capped at -48.
        _dragScrollSpeed = pos.Y < DragScrollEdge
            ? -Math.Min(DragScrollEdge, DragScrollEdge - pos.Y)
            : pos.Y > height - DragScrollEdge
                ? Math.Min(DragScrollEdge, pos.Y - (height - DragScrollEdge))
                : 0;

        // The timer is left running when the pointer moves back out of the band. The tick checks
        // for zero, so it idles until StopDragScroll ends the drag.
        if (_dragScrollSpeed == 0) return;
        if (_dragScrollTimer == null)
        {
            _dragScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            _dragScrollTimer.Tick += (_, _) =>
            {
                if (_dragScrollSpeed == 0) return;
                // Each 25 ms tick moves half the speed, so the fastest scroll is 24 pixels per
                // tick, about 960 pixels a second. ScrollToVerticalOffset clamps to the content,
                // so overshoot at either end is harmless.
                LinkScroll.ScrollToVerticalOffset(LinkScroll.VerticalOffset + _dragScrollSpeed * 0.5);
            };
        }
        // The timer is created once and reused across drags.
        if (!_dragScrollTimer.IsEnabled) _dragScrollTimer.Start();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Anywhere that is not a matching row accepts no drop.
        e.Effects = DragDropEffects.None;
        // Row handlers set Handled themselves, so this only decides drags over everything else.
        e.Handled = true;
    }

    private void StopDragScroll()
    {
        _dragScrollSpeed = 0;
        _dragScrollTimer?.Stop();
    }

    private void Row_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _dragItem = (sender as FrameworkElement)?.DataContext;
    }

    private bool DragStarted(MouseEventArgs e)
    {
        // _dragItem is set only by a press on a row, so moves with the button held that did not
        // start on a row never start a drag.
        if (e.LeftButton != MouseButtonState.Pressed || _dragItem == null) return false;
        var p = e.GetPosition(this);
        return Math.Abs(p.X - _dragStart.X) >= SystemParameters.MinimumHorizontalDragDistance ||
               Math.Abs(p.Y - _dragStart.Y) >= SystemParameters.MinimumVerticalDragDistance;
    }

    private void ColumnRow_MouseMove(object sender, MouseEventArgs e)
    {
        if (!DragStarted(e) || _dragItem is not LogColumnItem col) return;
        // Cleared before DoDragDrop so the mouse-up that ends a drag does not also select the row.
        // DoDragDrop blocks until the drop finishes or is cancelled.
        _dragItem = null;
        try { DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(LogColumnItem), col), DragDropEffects.Link); }
        catch { }
        finally { StopDragScroll(); }
    }

    private void SignalRow_MouseMove(object sender, MouseEventArgs e)
    {
        if (!DragStarted(e) || _dragItem is not SignalLinkItem sig) return;
        _dragItem = null;
        try { DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(SignalLinkItem), sig), DragDropEffects.Link); }
        catch { }
        finally { StopDragScroll(); }
    }

    private void SignalRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A press and release on the same row, with no drag in between, selects it to highlight its
        // connection. A drag is a drop on a column instead and never reaches this.
        if ((sender as FrameworkElement)?.DataContext is SignalLinkItem item && ReferenceEquals(item, _dragItem))
            _setup.Selected = item;
        // Reset even when nothing was selected, so a later mouse move cannot start a drag from a
        // stale press.
        _dragItem = null;
    }

    private void Row_DragOver(object sender, DragEventArgs e)
    {
        // Only the opposite kind of row can be a link target: signal onto a column, column onto a signal.
        var row = (sender as FrameworkElement)?.DataContext;
        bool ok = (row is SignalLinkItem && e.Data.GetDataPresent(typeof(LogColumnItem)))
               || (row is LogColumnItem && e.Data.GetDataPresent(typeof(SignalLinkItem)));
        e.Effects = ok ? DragDropEffects.Link : DragDropEffects.None;
        e.Handled = true;
    }

    private void SignalRow_Drop(object sender, DragEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SignalLinkItem sig &&
            e.Data.GetData(typeof(LogColumnItem)) is LogColumnItem col)
            _setup.Connect(sig, col);
        e.Handled = true;
    }

    private void ColumnRow_Drop(object sender, DragEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is LogColumnItem col &&
            e.Data.GetData(typeof(SignalLinkItem)) is SignalLinkItem sig)
            _setup.Connect(sig, col);
        e.Handled = true;
    }

    private static SignalLinkItem? ItemOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as SignalLinkItem;

    /// <summary>
    /// The per-row button marks a signal as not recorded in this log; "Record it anyway"
    /// reverses that.
    /// </summary>
    private void NotInLog_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) item.NotInLog = true;
    }

    private void UndoNotInLog_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) item.NotInLog = false;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) _setup.Confirm(item);
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) _setup.Disconnect(item);
    }

    /// <summary>
    /// Works on the highlighted signal.
    /// </summary>
    private void ConfirmSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_setup.Selected is { } item) _setup.Confirm(item);
    }

    private void DisconnectSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_setup.Selected is { } item) _setup.Disconnect(item);
    }

    private void ChangeUnit_Click(object sender, RoutedEventArgs e)
    {
        // A disabled Unit button can still reach here through a stale container, so CanChangeUnit
        // is checked again.
        if (ItemOf(sender) is not { CanChangeUnit: true } item) return;
        // The unit of the signal this column holds.
        var win = new SignalUnitWindow(item.Signal, item.Unit, item.UnitChoices, item.UnitIsFree) { Owner = this };
        // Cancelling, or a dialog that returns no unit, leaves the current unit as it is.
        if (win.ShowDialog() == true && win.Result != null)
            item.SetUnit(win.Result);
    }

    /// <summary>
    /// Adds a signal of your own and scrolls to it, ready to be wired to a log column.
    /// </summary>
    private void NewSignal_Click(object sender, RoutedEventArgs e)
    {
        string? name = TextPromptWindow.Ask(this, "New signal",
            "Name of the new signal (e.g. Front shock travel):", "", "");
        // A blank or cancelled prompt adds nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        var newSignal = _setup.AddNewSignal(new SignalDefinition
        {
            Id = _vm.NewSignalId(name),
            Name = name.Trim(),
            Quantity = "Other",
            Unit = "",
            Category = "My signals",
            Description = "Added by you."
        });

        // The new row's container does not exist until the list lays out again, so scrolling to it
        // waits for Loaded priority.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (SignalList.ItemContainerGenerator.ContainerFromItem(newSignal) is FrameworkElement fe)
                fe.BringIntoView();
        }), DispatcherPriority.Loaded);
    }

    // ---------------------------------------------------------------- Ask AI

    private void AskAi_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw when another process holds it. The message box still shows,
        // and the request is simply not copied.
        try { Clipboard.SetText("Help me set up the log loaded in Tortarix Tuner Toolkit. Call log_setup_read, " +
            "work out which FTT signal each column is from its name, its unit and how its values behave, then put " +
            "your suggestions in Log Setup with log_setup_suggest, each with a short reason. Mark signals this " +
            "log doesn't record as not in this log. Don't guess when you aren't fairly sure; tell me which ones " +
            "you left for me."); } catch { }

        var go = MessageBox.Show(this,
            "A request for your AI assistant is on the clipboard. Paste it into your AI app " +
            "(Claude Desktop, Codex or Gemini).\n\n" +
            "It reads this log's column names, units and values, and its suggestions appear here " +
            "in amber with its reason (hover a signal to see it). Click ✓ on the ones that are " +
            "right, then Finish. Nothing changes until you do.\n\n" +
            "No AI app connected yet? Click Yes to set one up (free accounts work).",
            "Ask AI to help", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
        // The message box defaults to No, so pressing Enter does not open the connection window.
        if (go == MessageBoxResult.Yes) new ConnectAiWindow { Owner = this }.ShowDialog();
    }

    // ---------------------------------------------------------------- Column-side picker

    private void ColumnChooseSignal_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not LogColumnItem col) return;
        // The signals are copied into a list first, so the picker works on a fixed snapshot while
        // it is open.
        var win = new AssignSignalWindow(_vm, col.Name, _vm.EffectiveSignals.ToList()) { Owner = this };
        // A cancel, or a pick with no result, leaves the column unlinked.
        if (win.ShowDialog() != true || win.Result == null) return;
        _setup.AddSignalForColumn(win.Result, win.ResultIsNew, col, win.ResultColumnUnit);
    }
}
