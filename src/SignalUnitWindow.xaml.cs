using System;
using System.Collections.Generic;
using System.Windows;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner;

/// <summary>
/// The unit a signal lives in *in FTT's workspace*: what its maps, cells and formulas are stored in.
/// </summary>
public partial class SignalUnitWindow : Window
{
    /// <summary>The unit the user wants, or "" for "no fixed unit" (pressures, angles, ratios: the ECU doesn't record a unit for them).</summary>
    public string Result { get; private set; }

    /// <summary>
    /// free makes the box editable so any typed unit is accepted. Otherwise only the listed units
    /// can be chosen.
    /// </summary>
    public SignalUnitWindow(SignalDefinition signal, string currentUnit, IReadOnlyList<string> units, bool free)
    {
        InitializeComponent();
        TitleText.Text = "Unit FTT uses for [" + signal.Id + "] " + signal.Name;
        ExplainText.Text = $"This is the unit {signal.Name} is shown and calculated in everywhere in FTT: maps, graphs, and the numbers "
            + $"typed in your formulas. Changing it converts those numbers (you'll see the list before anything changes). "
            + $"It also becomes your default for new workspaces.";
        LogHintText.Text = "Is the log just recorded in a different unit? Don't change this — set \"Unit in log\" instead. "
            + "FTT converts the log into this unit for you, and nothing else changes.";

        UnitBox.IsEditable = free;
        UnitBox.ItemsSource = units;
        UnitBox.Text = currentUnit;
        // A fixed list needs the matching item selected, or OK would read nothing from
        // SelectedItem.
        if (!free)
            UnitBox.SelectedItem = currentUnit;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An editable box is read from its text. A fixed list is read from the selection, falling
        // back to the text when nothing is selected.
        string unit = UnitBox.IsEditable ? UnitBox.Text : (UnitBox.SelectedItem as string ?? UnitBox.Text);
        // Trimmed, so whitespace-only input becomes "", meaning "no fixed unit". Result is only
        // set when OK is pressed.
        Result = (unit ?? "").Trim();
        DialogResult = true;
    }
}
