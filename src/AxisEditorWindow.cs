/*
 * Hosts the axis editor dialog and redraws a preview table whenever the bound AxisEditorViewModel
 * raises PreviewChanged. The subscription follows DataContext, and the preview is drawn again on
 * every change of context.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

public partial class AxisEditorWindow : Window
{
    public AxisEditorWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Unsubscribing the old view model stops it from redrawing this window after the
            // context has moved on.
            if (e.OldValue is AxisEditorViewModel oldVm)
                oldVm.PreviewChanged -= BuildPreview;
            if (e.NewValue is AxisEditorViewModel newVm)
                newVm.PreviewChanged += BuildPreview;
            BuildPreview();
        };
    }

    private AxisEditorViewModel? Editor => DataContext as AxisEditorViewModel;

    private void BuildPreview()
    {
        PreviewGrid.Children.Clear();
        if (Editor is null || !Editor.CanApply)
        {
            // Zero rows and columns empty the preview when the editor cannot apply.
            PreviewGrid.Rows = PreviewGrid.Columns = 0;
            return;
        }
        var (cols, rows) = Editor.Preview();
        // One extra row and column hold the headers. For example 3 columns and 2 rows give a 4 by
        // 3 grid with 12 cells, added in reading order: a corner cell, 3 column headers, then each
        // row header followed by its 3 blank cells.
        PreviewGrid.Columns = cols.Count + 1;
        PreviewGrid.Rows = rows.Count + 1;
        var header = new SolidColorBrush(Color.FromRgb(208, 208, 208));
        var line = new SolidColorBrush(Color.FromRgb(168, 168, 168));
        var cell = TryFindResource("App.ControlBackground") as Brush ?? Brushes.White;
        PreviewGrid.Children.Add(MakeCell(Short(Editor.Y.Channel) + " / " + Short(Editor.X.Channel), true, header, cell, line));
        foreach (var c in cols)
            PreviewGrid.Children.Add(MakeCell(c, true, header, cell, line));
        foreach (var r in rows)
        {
            PreviewGrid.Children.Add(MakeCell(r, true, header, cell, line));
            for (int i = 0; i < cols.Count; i++)
                PreviewGrid.Children.Add(MakeCell("", false, header, cell, line));
        }
    }

    /// <summary>
    /// Labels are cut to 10 characters, and a blank channel shows as "?".
    /// </summary>
    private static string Short(string s) => string.IsNullOrWhiteSpace(s) ? "?" : s.Length <= 10 ? s : s[..10];

    private void PasteAxis_Click(object sender, RoutedEventArgs e)
    {
        // Each paste button carries its own axis draft as DataContext.
        if ((sender as FrameworkElement)?.DataContext is AxisDraftViewModel draft)
            draft.PasteFromClipboard();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Editor?.CanApply != true)
            return;
        DialogResult = true;
    }
}
