/*
 * Reads one multiplier from a text box; OK stores it in Factor and closes the dialog, while text
 * that doesn't parse shows a hint and keeps the dialog open.
 */
using System.Windows;

namespace FuelMapTuner;

public partial class MultiplyCellsWindow : Window
{
    public double? Factor { get; private set; }

    public MultiplyCellsWindow()
    {
        InitializeComponent();
        Loaded += (_, __) => { FactorBox.SelectAll(); FactorBox.Focus(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Invariant culture is tried first so "1.10" works everywhere; current culture then
        // accepts a local form such as "1,10".
        if (double.TryParse(FactorBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            || double.TryParse(FactorBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value))
        {
            Factor = value;
            DialogResult = true;
        }
        else
        {
            MessageBox.Show(this, "Enter a number, e.g. 1.10 or 0.95.", "Multiply cells",
                MessageBoxButton.OK, MessageBoxImage.Information);
            FactorBox.SelectAll();
            FactorBox.Focus();
        }
    }
}
