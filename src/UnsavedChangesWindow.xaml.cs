/*
 * Modal prompt that records the pressed button in Choice; Save and No close with a true dialog
 * result, Cancel with false.
 */
using System.Windows;

namespace FuelMapTuner;

public partial class UnsavedChangesWindow : Window
{
    /// <summary>
    /// Stays Cancel if the window is closed without pressing any button.
    /// </summary>
    public UnsavedChangesChoice Choice { get; private set; } = UnsavedChangesChoice.Cancel;

    public UnsavedChangesWindow()
    {
        InitializeComponent();
    }

    private void Save_Click(object sender, RoutedEventArgs e) { Choice = UnsavedChangesChoice.Save;   DialogResult = true; }
    private void No_Click(object sender, RoutedEventArgs e)   { Choice = UnsavedChangesChoice.No;     DialogResult = true; }
    private void Cancel_Click(object sender, RoutedEventArgs e) { Choice = UnsavedChangesChoice.Cancel; DialogResult = false; }
}
