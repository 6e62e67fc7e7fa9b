using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace FuelMapTuner.Automation;

/// <summary>
/// The small UI-side steps every automation command is built from: finding a control by its
/// AutoId, showing it being driven, reading what it holds, and letting the dispatcher catch up.
/// All of them run on the UI thread.
/// </summary>
public static class UiAutomationHelpers
{
    /// <summary>Raises a window above the others, restoring it first when it is minimized.</summary>
    public static void BringToFront(Window? window)
    {
        if (window is null) return;
        // Activate alone does not restore a minimized window, so its state is reset first.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        // Toggling Topmost lifts the window even when the request arrived while another app had
        // the focus, and leaves it an ordinary window afterwards.
        window.Topmost = true;
        window.Topmost = false;
    }

    /// <summary>
    /// The first element under root whose AutoId.Id is autoId, ignoring case. The logical tree is
    /// walked as well as the visual one, so controls on unselected tab pages are found too.
    /// </summary>
    public static FrameworkElement? FindByAutoId(DependencyObject? root, string autoId)
    {
        if (root is null || string.IsNullOrEmpty(autoId)) return null;
        var walked = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (!walked.Add(node)) continue;
            if (node is FrameworkElement fe && string.Equals(AutoId.GetId(fe), autoId, StringComparison.OrdinalIgnoreCase))
                return fe;
            foreach (var child in Children(node)) pending.Push(child);
        }
        return null;
    }

    /// <summary>The first visual descendant of type T, depth first; null when there is none.</summary>
    public static T? FindVisualChild<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is not (Visual or System.Windows.Media.Media3D.Visual3D)) return null;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit) return hit;
            if (FindVisualChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Frames the element with the accent glow for the dwell time, so a person sees what is being
    /// driven. When engaged the frame also shows a press, as a click on it would. Nothing is shown
    /// while highlighting is off or the element is not on screen.
    /// </summary>
    public static async Task HighlightAsync(FrameworkElement? element, bool engage)
    {
        if (element is null || !AutomationSettings.HighlightEnabled || !element.IsVisible) return;
        element.BringIntoView();
        Pump();
        var layer = AdornerLayer.GetAdornerLayer(element);
        // Elements in a pop-up have no adorner layer; the dwell still gives the person time to look.
        var glow = layer is null ? null : new GlowAdorner(element, AutomationSettings.Pointer);
        if (glow is not null) layer!.Add(glow);
        try
        {
            await Task.Delay(AutomationSettings.DwellMs);
            if (engage && glow is not null)
            {
                glow.Pressed = true;
                await Task.Delay(Math.Min(150, AutomationSettings.DwellMs));
            }
        }
        finally
        {
            if (glow is not null) layer!.Remove(glow);
        }
    }

    /// <summary>
    /// The text an entry of a list or dropdown shows: a container's content, the item's
    /// DisplayMemberPath value, else the text its item template draws, else its ToString().
    /// </summary>
    public static string ItemText(object? item, ItemsControl? owner)
    {
        if (item is null) return "";
        if (ShownText(item) is { } own) return own;
        if (!string.IsNullOrEmpty(owner?.DisplayMemberPath))
        {
            object? value = item;
            foreach (var part in owner.DisplayMemberPath.Split('.'))
                value = value?.GetType().GetProperty(part)?.GetValue(value);
            if (value is not null) return value.ToString() ?? "";
        }
        var text = item.ToString() ?? "";
        // A type name means ToString was not overridden, so the drawn text says more.
        if (text == item.GetType().ToString()
            && owner?.ItemContainerGenerator.ContainerFromItem(item) is DependencyObject container)
        {
            var words = Descendants(container).OfType<TextBlock>().Select(t => t.Text?.Trim())
                .Where(t => !string.IsNullOrEmpty(t)).ToList();
            if (words.Count > 0) return string.Join(" ", words);
        }
        return text;
    }

    /// <summary>Processes everything already queued on the dispatcher down to background priority.</summary>
    public static void Pump()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
            new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
        Dispatcher.PushFrame(frame);
    }

    /// <summary>What a control currently holds, in the form it shows it; null for controls without a value.</summary>
    public static object? ReadValue(FrameworkElement fe) => fe switch
    {
        TextBox tb => tb.Text,
        ToggleButton tgl => tgl.IsChecked,
        ComboBox cb => cb.SelectedItem is { } sel ? ItemText(sel, cb) : (cb.IsEditable ? cb.Text : null),
        Selector sel2 => sel2.SelectedItem is { } s ? ItemText(s, sel2) : null,
        RangeBase rb => rb.Value,
        TabItem ti => ti.IsSelected,
        Expander ex => ex.IsExpanded,
        TextBlock t => t.Text,
        _ => null,
    };

    /// <summary>The pause between visible steps, as set by set_pacing.</summary>
    public static Task StepPause()
        => AutomationSettings.StepPauseMs > 0 ? Task.Delay(AutomationSettings.StepPauseMs) : Task.CompletedTask;

    private static string? ShownText(object content) => content switch
    {
        string s => s,
        TextBlock tb => tb.Text,
        ContentControl cc when cc.Content is { } inner => ShownText(inner) ?? inner.ToString(),
        _ => null,
    };

    private static IEnumerable<DependencyObject> Children(DependencyObject node)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            yield return child;
        if (node is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++) yield return VisualTreeHelper.GetChild(node, i);
        }
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        yield return root;
        if (root is not Visual) yield break;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
            foreach (var d in Descendants(VisualTreeHelper.GetChild(root, i))) yield return d;
    }

    /// <summary>The glow frame drawn over a driven control, with an optional pointer dot at its centre.</summary>
    private sealed class GlowAdorner : Adorner
    {
        private readonly bool _pointer;
        private bool _pressed;

        public GlowAdorner(UIElement adorned, bool pointer) : base(adorned)
        {
            _pointer = pointer;
            IsHitTestVisible = false;
        }

        public bool Pressed
        {
            get => _pressed;
            set { _pressed = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Accent highlights are blue in Light mode and red in Dark mode.
            var accent = ThemeManager.Current == ThemeManager.AppTheme.Dark ? Colors.OrangeRed : Colors.DodgerBlue;
            var rect = new Rect(AdornedElement.RenderSize);
            rect.Inflate(3, 3);
            var fill = new SolidColorBrush(Color.FromArgb((byte)(_pressed ? 90 : 30), accent.R, accent.G, accent.B));
            dc.DrawRoundedRectangle(fill, new Pen(new SolidColorBrush(accent), 3), rect, 4, 4);
            if (_pointer)
            {
                var centre = new Point(AdornedElement.RenderSize.Width / 2, AdornedElement.RenderSize.Height / 2);
                dc.DrawEllipse(new SolidColorBrush(accent), new Pen(Brushes.White, 2), centre, _pressed ? 5 : 8, _pressed ? 5 : 8);
            }
        }
    }
}
