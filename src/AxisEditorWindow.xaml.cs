/*
 * Builds one preview cell as a bordered, centred label, with header cells shaded and bold. Borders
 * are drawn only on the right and bottom, so neighbouring cells show a single dividing line.
 */
using System.Windows;
using System.Windows.Controls;

namespace FuelMapTuner;

public partial class AxisEditorWindow
{
    private static Border MakeCell(string text, bool isHeader,
        System.Windows.Media.Brush header, System.Windows.Media.Brush cell, System.Windows.Media.Brush line)
    {
        return new Border
        {
            Background = isHeader ? header : cell,
            BorderBrush = line,
            BorderThickness = new Thickness(0, 0, 1, 1),
            MinWidth = 44,
            MinHeight = 20,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Margin = new Thickness(4, 1, 4, 1),
                Foreground = System.Windows.Media.Brushes.Black,
                FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
    }
}
