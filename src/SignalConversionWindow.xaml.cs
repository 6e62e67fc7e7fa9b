using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>
/// One vote of "sorry, this workspace won't work on your car" offers the Convert.
/// If FTT saw your names from a log, the same conversion is safe and reversible.
/// </summary>
public partial class SignalConversionWindow : Window
{
    private readonly MainViewModel? _vm;
    private readonly List<SignalMigrationItem> _plan;

    /// <summary>
    /// Only this constructor sets _vm, so only a window built here (ShowFor) applies the plan
    /// itself when Convert is pressed.
    /// </summary>
    public SignalConversionWindow(MainViewModel vm, List<SignalMigrationItem> plan) : this(plan)
    {
        _vm = vm;
    }

    /// <summary>Same window, used for clean-up too ("use the same unit everywhere"): different words, no new code paths.</summary>
    public SignalConversionWindow(List<SignalMigrationItem> plan, string title, string intro, string button)
        : this(plan)
    {
        Title = title;
        TitleText.Text = title;
        IntroText.Text = intro;
        ConvertButton.Content = button;
    }

    /// <summary>
    /// Both public constructors chain here first, so the list and summary are built before any
    /// wording is replaced.
    /// </summary>
    private SignalConversionWindow(List<SignalMigrationItem> plan)
    {
        InitializeComponent();
        _plan = plan;
        ItemsList.ItemsSource = plan;
        // Counts the unit-converted numbers across all items. For example, 3 items with 2, 0 and 1
        // numbers give "3 changes, including 3 numbers in a different unit".
        int numbers = plan.Sum(p => p.Numbers.Count);
        SummaryText.Text = $"{plan.Count} change{(plan.Count == 1 ? "" : "s")}"
            + (numbers > 0 ? $", including {numbers} number{(numbers == 1 ? "" : "s")} in a different unit — untick any that shouldn't change." : ".");
    }

    /// <summary>Worth asking at all? (Something's missing AND the log speaks ECU-specific names.)</summary>
    public static void ShowFor(Window owner, MainViewModel vm, bool offered = false)
    {
        var plan = vm.BuildSignalMigrationPlan();
        if (plan.Count == 0)
        {
            // When offered automatically, an empty plan closes silently. A message is shown only
            // when the user asked directly.
            if (!offered)   // deliberately asked for: say why nothing is happening
                MessageBox.Show(owner, vm.ActiveLogProfile == null
                        ? "Nothing to convert. (Load a log first, so FTT can see which columns your workspace's names come from.)"
                        : "Nothing to convert: this workspace already uses FTT signal names.",
                    "Convert to FTT signals", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var win = new SignalConversionWindow(vm, plan) { Owner = owner };
        // The automatic offer replaces the intro text so it explains why the workspace only suits
        // this kind of ECU.
        if (offered)
            win.IntroText.Text = "This workspace refers to this log's column names (like o2_general), so it only works with logs from this kind of ECU. "
                + "Convert it to FTT's standard signal names (like LAMBDA) and it works with any log. Your maps don't change, "
                + "and Edit → Undo reverts the whole conversion. (Later: Workspace → Convert to FTT Signals.)";
        win.ShowDialog();
    }

    private void Convert_Click(object sender, RoutedEventArgs e)
    {
        // Applies the plan as it stands, so any numbers the user unticked are left unchanged.
        _vm?.ApplySignalMigration(_plan, "Convert workspace to FTT signals");
        DialogResult = true;
    }
}
