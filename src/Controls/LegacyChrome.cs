using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FuelMapTuner.Controls;

/// <summary>
/// Gives a control with a flat custom template the hover and focus cue the classic button chrome
/// had: while the pointer is over it or it has keyboard focus, its border shows (1 px); otherwise
/// the border is back to what its style says.
/// </summary>
public static class LegacyChrome
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(LegacyChrome), new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control c) return;
        c.MouseEnter -= Update;
        c.MouseLeave -= Update;
        c.IsKeyboardFocusedChanged -= Update;
        if ((bool)e.NewValue)
        {
            c.MouseEnter += Update;
            c.MouseLeave += Update;
            c.IsKeyboardFocusedChanged += Update;
        }
        Apply(c);
    }

    private static void Update(object sender, MouseEventArgs e) => Apply((Control)sender);
    private static void Update(object sender, DependencyPropertyChangedEventArgs e) => Apply((Control)sender);

    private static void Apply(Control c)
    {
        if (GetEnabled(c) && (c.IsMouseOver || c.IsKeyboardFocused))
            c.SetCurrentValue(Control.BorderThicknessProperty, new Thickness(1));
        else
            // Drops the current value, so the border falls back to its style or local value.
            c.InvalidateProperty(Control.BorderThicknessProperty);
    }
}
