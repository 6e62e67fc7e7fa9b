/*
 * Code-behind for the workspace designer dialog. It passes grid add and delete, axis editing and
 * AI Steps drafting to the MainViewModel found in DataContext. With any other DataContext, every
 * handler returns without acting. It also fills the combo-box columns' item lists from that view
 * model. Before the axis dialog opens and before the window closes with DialogResult true, pending
 * edits in both data grids are committed.
 */
using System.Windows;
using System.Windows.Controls;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

public partial class WorkspaceDesignerWindow : Window
{
    public WorkspaceDesignerWindow()
    {
        InitializeComponent();
        Loaded += WorkspaceDesignerWindow_Loaded;
        DataContextChanged += WorkspaceDesignerWindow_DataContextChanged;
    }

    private void WorkspaceDesignerWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ApplyComboBoxItemsSources();
    }

    private void WorkspaceDesignerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyComboBoxItemsSources();
    }

    /// <summary>
    /// DataGrid columns do not inherit the window's DataContext, so their lists are set here. This
    /// runs on both Loaded and DataContextChanged so that whichever comes last gives the current
    /// view model's lists.
    /// </summary>
    private void ApplyComboBoxItemsSources()
    {
        if (DataContext is not MainViewModel viewModel) return;

        SourceColumn.ItemsSource = viewModel.AllMapSources;
        ReportRoleColumn.ItemsSource = viewModel.AllMapReportRoles;
        DecimalPlacesColumn.ItemsSource = viewModel.AvailableDecimalPlaces;
        NullHandlingColumn.ItemsSource = viewModel.AvailableFormulaNullHandling;
        LogValueColumn.ItemsSource = viewModel.AvailableFields;
    }

    private void AddGrid_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;
        // A blank answer still adds the grid. Only a null return, treated as cancel, stops it.
        var label = TextPromptWindow.Ask(this, "New grid",
            $"The new grid will be {viewModel.NewGridId()}. Optional description (e.g. Speed density, ECU size):", "", "");
        if (label == null) return;                 // cancelled
        viewModel.AddGrid(label);
    }

    private void DeleteGrid_Click(object sender, RoutedEventArgs e)
    {
        // The main grid cannot be deleted, so this handler does nothing while it is selected.
        if (DataContext is not MainViewModel viewModel || viewModel.DesignerGrid.IsMain) return;
        var grid = viewModel.DesignerGrid;
        if (MessageBox.Show(this,
                $"Delete {grid.Label}? Its maps move to Grid0, the main grid (their values are carried over).",
                "Delete grid", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        viewModel.DeleteGrid(grid);
    }

    private void EditAxes_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;
        CommitDesignerGridEdits();                 // don't lose a half-edited cell when the dialog opens over it
        viewModel.EditGridAxes(viewModel.DesignerGrid, this);
    }

    private void DraftAiSteps_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;
        // This replaces the owner's own text — never in silence.
        if (!string.IsNullOrWhiteSpace(viewModel.Workspace.AiSteps)
            && MessageBox.Show(this, "Replace the current AI Steps with a fresh draft from this config?",
                "Draft AI Steps", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        viewModel.Workspace.AiSteps = viewModel.DraftAiSteps();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CommitDesignerGridEdits();
        // Setting DialogResult closes the window. That works only when it was opened with
        // ShowDialog.
        DialogResult = true;
    }

    private void DesignerGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (sender is DataGrid grid)
        {
            // The commit is deferred through the dispatcher so that it runs after this edit-ending
            // event has returned.
            grid.Dispatcher.BeginInvoke(() => CommitGridEdits(grid), []);
        }
    }

    /// <summary>
    /// Moving to another cell commits the previous cell's and row's edits straight away.
    /// </summary>
    private void DesignerGrid_CurrentCellChanged(object sender, EventArgs e)
    {
        if (sender is DataGrid grid)
        {
            CommitGridEdits(grid);
        }
    }

    private void CommitDesignerGridEdits()
    {
        CommitGridEdits(MapsGrid);
        CommitGridEdits(ActionsGrid);
    }

    /// <summary>
    /// The cell is committed first, which pushes its value into the bound item. The row is
    /// committed next, which ends the row's edit. A null grid is skipped.
    /// </summary>
    private static void CommitGridEdits(DataGrid? grid)
    {
        grid?.CommitEdit(DataGridEditingUnit.Cell, true);
        grid?.CommitEdit(DataGridEditingUnit.Row, true);
    }
}
