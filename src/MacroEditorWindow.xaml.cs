/*
 * Lets the user pick, rename, run, duplicate and delete macros and edit their steps. Only one
 * editor exists at a time: the static field holds it, ShowFor either creates it or restores and
 * activates it, and then applies the selection and banner text it was given. The selected macro
 * drives UpdateEditor, which binds the editor panel to that macro and the argument grid to the
 * selected step. Step edits change the macro's Steps collection directly, then reselect the
 * affected step and refresh the list. Starting a recording closes the window, and closing clears
 * the shared instance and refreshes the view model's macro buttons.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FuelMapTuner.Models;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>
/// Editor for the Macros: pick a macro, rename it, record or re-record its steps,
/// and delete / reorder / duplicate steps or insert pause steps. One instance at a
/// time; opening it again switches to that instance and brings it forward.
/// </summary>
public partial class MacroEditorWindow : Window
{
    /// <summary>
    /// Null whenever no editor is open; the Closed handler resets it so the next ShowFor builds a
    /// new window.
    /// </summary>
    private static MacroEditorWindow? _open;
    private readonly MainViewModel _vm;

    public static MacroEditorWindow ShowFor(Window owner, MainViewModel vm,
        MacroDefinition? select, bool justRecorded = false, int addedSteps = 0)
    {
        if (_open == null)
        {
            _open = new MacroEditorWindow(vm) { Owner = owner };
            // Refreshing the macro buttons on close lets the view model pick up renames, additions
            // and deletions made in the editor.
            _open.Closed += (_, _) => { _open = null; vm.RefreshMacroButtons(); };
            _open.Show();
        }
        else
        {
            // A minimized window is first restored to Normal so that it becomes visible again as
            // well as active.
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
        // An explicit macro always wins; otherwise the first macro is chosen only if nothing is
        // selected yet, so reopening keeps the earlier choice.
        if (select != null)
            _open.MacroList.SelectedItem = select;
        else if (_open.MacroList.SelectedItem == null && vm.Macros.Count > 0)
            _open.MacroList.SelectedIndex = 0;
        // Calls that neither recorded nor added steps hide the banner, so an old message does not
        // linger.
        _open.Banner.Visibility = justRecorded || addedSteps > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // The added-steps message takes priority: with addedSteps 3 and justRecorded both set, the
        // banner reads "Added 3 step(s)…" and the name box is not focused.
        if (addedSteps > 0 && select != null)
            _open.Banner.Text = $"Added {addedSteps} step(s) to \"{select.Name}\". Check them (untick or delete any you don't want) " +
                                "and move them with ▲ ▼ if needed. Save the config to keep the changes.";
        else if (justRecorded && select != null)
        {
            _open.Banner.Text = $"Recorded {select.Steps.Count} step(s). Give the macro a name, check the steps (untick or delete any you don't want), and it's ready — " +
                                "it's a button on the ribbon's Macros tab. Save the config to keep it.";
            _open.NameBox.Focus();
            _open.NameBox.SelectAll();
        }
        return _open;
    }

    /// <summary>
    /// UpdateEditor runs once here so the editor starts disabled until a macro is selected.
    /// </summary>
    public MacroEditorWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        UpdateEditor();
    }

    /// <summary>
    /// Null when nothing is selected or the selected item is not a MacroDefinition.
    /// </summary>
    private MacroDefinition? Selected => MacroList.SelectedItem as MacroDefinition;

    /// <summary>
    /// Every selection change in the macro list passes through here, keeping the editor panel, its
    /// enabled state and the argument grid in step with the current macro and step.
    /// </summary>
    private void UpdateEditor()
    {
        Editor.DataContext = Selected;
        Editor.IsEnabled = Selected != null;
        ArgGrid.ItemsSource = (StepList.SelectedItem as MacroStep)?.Args;
    }

    private void MacroList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEditor();

    private void StepList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ArgGrid.ItemsSource = (StepList.SelectedItem as MacroStep)?.Args;
    }

    private void NameOrButton_Changed(object sender, RoutedEventArgs e) => _vm.RefreshMacroButtons();

    /// <summary>
    /// After the await, the status line shows the result message; the warning dialog with the full
    /// log appears only for failures the user did not stop.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } m)
            return;
        StatusLine.Text = "Running '" + m.Name + "'…";
        MainViewModel.MacroRunResult r = await _vm.RunMacroAsync(m);
        StatusLine.Text = r.Message;
        if (!r.Ok && !r.StoppedByUser)
            MessageBox.Show(this, r.Message + "\n\n" + string.Join("\n", r.Log),
                "Macro '" + m.Name + "'", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void RecordNew_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a macro is recording or playing; a null macro with index -1 starts a new
        // recording, and the editor closes.
        if (_vm.IsRecordingMacro || _vm.IsPlayingMacro) return;
        _vm.StartMacroRecording(null, -1);
        Close();
    }

    private void NewEmpty_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.IsRecordingMacro || _vm.IsPlayingMacro) return;
        // Selecting the returned macro raises MacroList_SelectionChanged, which rebinds the editor
        // to it.
        MacroList.SelectedItem = _vm.NewEmptyMacro();
        Banner.Text = "New empty macro. Name it, then add steps: ● Record steps here records what you do in the " +
                      "app until you click Stop; Insert pause adds a step that waits for you.";
        Banner.Visibility = Visibility.Visible;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void DuplicateMacro_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } source)
            return;
        MacroDefinition copy = _vm.DuplicateMacro(source);
        MacroList.SelectedItem = copy;
        Banner.Text = $"Copied \"{source.Name}\" with all {copy.Steps.Count} step(s). Rename the copy and change " +
                      "its steps — the original is untouched.";
        Banner.Visibility = Visibility.Visible;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void RecordInto_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } macro || _vm.IsRecordingMacro || _vm.IsPlayingMacro)
            return;
        int insertAt;
        // New steps go right after the selected step, otherwise at the end: with 5 steps and index
        // 2 selected, insertAt is 3; with none selected it is 5.
        if (StepList.SelectedItem is MacroStep selected)
            insertAt = macro.Steps.IndexOf(selected) + 1;
        else
            insertAt = macro.Steps.Count;
        _vm.StartMacroRecording(macro, insertAt);
        Close();
    }

    private void DuplicateStep_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } macro || StepList.SelectedItem is not MacroStep step)
            return;
        // The clone goes directly after its source and becomes the selected step.
        MacroStep copy = step.Clone();
        macro.Steps.Insert(macro.Steps.IndexOf(step) + 1, copy);
        StepList.SelectedItem = copy;
        StepList.Items.Refresh();
    }

    private void DeleteMacro_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } macro)
            return;
        // Any answer other than OK leaves the macro in place.
        if (MessageBox.Show(this, "Delete the macro '" + macro.Name + "'? (Edit → Undo brings it back.)",
                "Delete macro", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        _vm.Macros.Remove(macro);
        // Selects the first remaining macro, or clears the selection when the list is now empty,
        // and then rebinds the editor.
        MacroList.SelectedIndex = _vm.Macros.Count > 0 ? 0 : -1;
        UpdateEditor();
    }

    /// <summary>
    /// Moves the selected step by delta (-1 or 1); moves past either end are ignored: with 4 steps,
    /// the last step (index 3) moved down gives to = 4, so nothing changes.
    /// </summary>
    private void Move(int delta)
    {
        if (Selected is not { } macro || StepList.SelectedItem is not MacroStep step)
            return;
        int from = macro.Steps.IndexOf(step);
        int to = from + delta;
        if (to < 0 || to >= macro.Steps.Count)
            return;
        macro.Steps.Move(from, to);
        StepList.SelectedItem = step;
        StepList.Items.Refresh();
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);

    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    private void InsertPause_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } macro)
            return;
        // A null answer cancels the insert; any other text, even empty, becomes the pause note.
        string? message = TextPromptWindow.Ask(this, "Insert pause",
            "When the macro reaches this step it stops and shows this note until you click Continue:",
            "Check the Actual Lambda map and adjust the filters, then click Continue.",
            "Anything you change while paused (filters, cells, settings) is used by the rest of the macro.");
        if (message == null)
            return;
        MacroStep step = MainViewModel.NewPauseStep(message);
        // Same placement rule as recording into a macro: after the selected step, otherwise at the
        // end.
        int insertAt;
        if (StepList.SelectedItem is MacroStep selected)
            insertAt = macro.Steps.IndexOf(selected) + 1;
        else
            insertAt = macro.Steps.Count;
        macro.Steps.Insert(insertAt, step);
        StepList.SelectedItem = step;
        StepList.Items.Refresh();
    }

    private void ArgGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Editing a pause's note in the step details re-reads its description once the edit commits.
        if (StepList.SelectedItem is not MacroStep { Kind: "pause" } step)
            return;
        // A step with no "message" argument gets the description built from an empty note.
        Dispatcher.BeginInvoke(new System.Action(() =>
            step.Description = MainViewModel.PauseDescription(step.Get("message") ?? "")),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void DeleteStep_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } macro || StepList.SelectedItem is not MacroStep step)
            return;
        // After the removal, the selection stays at the same position or falls back to the new
        // last step: deleting index 2 of 3 selects min(2, 1) = 1.
        int idx = macro.Steps.IndexOf(step);
        macro.Steps.Remove(step);
        if (macro.Steps.Count > 0)
            StepList.SelectedIndex = System.Math.Min(idx, macro.Steps.Count - 1);
        StepList.Items.Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
