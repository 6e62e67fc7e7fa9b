/*
 * Code-behind for a window whose only handler closes it.
 */
using System.Windows;

namespace FuelMapTuner;

public partial class WorkspaceNotesWindow : Window
{
    public WorkspaceNotesWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
