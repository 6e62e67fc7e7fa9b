/*
 * Shows the results of a log health scan run through the main view model, and hosts the rule
 * editor on a second tab. One static instance is reused. Opening it starts a health edit session
 * on the view model, and closing it ends that session. Each run turns the view model's rule
 * results into RuleRow items, and selecting a row fills the detail pane and its EventRow grid.
 * Selecting or double-clicking rows seeks the Log Analysis timeline to the matching log row, and a
 * plain-text report of the last scan can be copied to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>Run the log health scan: a rules table, each rule's events, and
/// the advice. Double-click a row to step the Log Analysis timeline to it.</summary>
public partial class HealthScanWindow : Window
{
    // One per app: re-opening just brings the open window forward instead of
    // stacking copies.
    private static HealthScanWindow? _open;

    /// <summary>
    /// The window keeps no scan state of its own: rules, the last result and timeline seeking all
    /// go through this view model.
    /// </summary>
    private readonly MainViewModel _vm;

    /// <summary>Open the window (or bring the open one forward). rulesTab
    /// opens it on the Rules tab.</summary>
    public static HealthScanWindow ShowFor(Window owner, MainViewModel vm,
        bool rulesTab = false)
    {
        // The tab index set below applies to both branches, so calling without rulesTab switches
        // an already open window back to the results tab.
        if (_open == null)
        {
            _open = new HealthScanWindow(vm) { Owner = owner };
            // Clearing the static on Closed lets the next ShowFor build a fresh window instead of
            // activating a closed one.
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        else
        {
            // A minimized window is restored before activation so that re-opening actually shows
            // it.
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
        _open.Tabs.SelectedIndex = rulesTab ? 1 : 0;
        return _open;
    }

    public HealthScanWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // The severity and worst-mode pickers list every value of their enums.
        SeverityCombo.ItemsSource = System.Enum.GetValues<HealthSeverity>();
        WorstCombo.ItemsSource = System.Enum.GetValues<HealthWorst>();
        // Tiny free-text fields: suggest the common categories without
        // trapping anyone with values a rules file might carry.
        CategoryCombo.ItemsSource = new[]
            { "Fueling", "Ignition", "Engine", "Electrical", "Data", "General" };
        // Each window pairs this Begin with the End in the Closed handler below.
        vm.BeginHealthEditSession();
        vm.RefreshHealthAvailability();
        if (vm.SelectedHealthRule == null && vm.HealthRules.Count > 0)
            vm.SelectedHealthRule = vm.HealthRules[0];
        // Closing the window ends the edit session.
        Closed += (_, _) => vm.EndHealthEditSession();

        // A previous result is shown straight away; with no rules the summary says how to add
        // some; with rules but no scan yet, the summary text is left unchanged.
        if (vm.LastHealthScan != null)
            ShowResult(vm.LastHealthScan);
        else if (vm.HealthRules.Count == 0)
            SummaryText.Text = "No health rules — open the Rules tab and click "
                + "Add Standard Rules, or Add Rule.";
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        // Only the button records a command step; calling RunAndShow directly runs the scan
        // without recording it.
        _vm.RecordCommandStep("health_scan", @"{""show"":true}", "Run Log Health Scan");
        RunAndShow();
    }

    /// <summary>Runs the scan and shows the result.</summary>
    public HealthScan.Result RunAndShow()
    {
        // Commit a numeric field mid-type so the run sees what's on screen.
        if (System.Windows.Input.Keyboard.FocusedElement is TextBox focused)
            focused.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        var result = _vm.RunHealthScan();
        ShowResult(result);
        Tabs.SelectedIndex = 0;   // the log just produced the scan: show it
        return result;
    }

    /// <summary>
    /// Display strings for the rule grid; Source keeps the underlying result for the selection and
    /// double-click handlers.
    /// </summary>
    public sealed record RuleRow(string Icon, string Severity, string Name, string Category,
        string Events, string Total, string Worst, string Message,
        HealthScan.RuleResult Source);

    private void ShowResult(HealthScan.Result r)
    {
        SummaryText.Text = r.Summary;
        // Icon: skipped gives ⚠ and clear gives ✓; otherwise severity decides, e.g. a found
        // Warning rule gives ▲, and any severity other than Critical or Warning gives ℹ. Skipped
        // rules show "—" events, and Total is blank when there are no events.
        RuleGrid.ItemsSource = r.Rules.Select(x => new RuleRow(
            Icon: x.Status == "skipped" ? "⚠" : x.Status == "clear" ? "✓" :
                x.Severity switch { HealthSeverity.Critical => "⛔",
                    HealthSeverity.Warning => "▲", _ => "ℹ" },
            Severity: x.Severity.ToString(),
            Name: x.Name,
            Category: x.Category,
            Events: x.Status == "skipped" ? "—" : x.Events.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Total: x.Events.Count > 0 ? HealthScan.FormatTime(x.TotalSec) : "",
            Worst: x.Worst.HasValue ? EfiCalc.Fmt(x.Worst.Value, 4) : "",
            Message: x.Message, Source: x)).ToList();
        // Clears the old rule's events; setting SelectedItem below raises SelectionChanged, which
        // refills the detail pane via ShowDetail.
        EventGrid.ItemsSource = null;
        // Select the first rule that found something.
        var firstFound = RuleGrid.Items.Cast<RuleRow>()
            .FirstOrDefault(x => x.Source.Status == "found");
        // With no found rule, nothing is selected, so the detail pane is reset explicitly.
        if (firstFound != null)
            RuleGrid.SelectedItem = firstFound;
        else
            ShowDetail(null);
    }

    /// <summary>
    /// Index is 1-based for display, from the position in the rule's event list.
    /// </summary>
    public sealed record EventRow(int Index, string Start, string Duration, string Worst,
        HealthScan.Event Source);

    private void ShowDetail(HealthScan.RuleResult? r)
    {
        if (r == null)
        {
            DetailTitle.Text = "Select a rule to see its events and advice.";
            DetailCondition.Text = DetailAdvice.Text = "";
            EventGrid.ItemsSource = null;
            WorstButton.IsEnabled = EditRuleButton.IsEnabled = false;
            return;
        }
        DetailTitle.Text = r.Name + "  —  " + r.Message;
        // For example, a rule with a measure shows a second line such as "Worst (max) of: …",
        // using the WorstIs value in lower case; with a blank measure only the condition line
        // appears.
        DetailCondition.Text = r.BuiltIn
            ? "Built-in check (always runs)."
            : "When: " + r.Condition
                + (string.IsNullOrWhiteSpace(r.Measure) ? ""
                    : "\nWorst (" + r.WorstIs.ToString().ToLowerInvariant()
                        + ") of: " + r.Measure);
        DetailAdvice.Text = r.Advice;
        // Start times use "0.0#", so 3 becomes "3.0 s" and 12.345 becomes "12.35 s".
        EventGrid.ItemsSource = r.Events.Select((e, i) => new EventRow(
            i + 1,
            e.StartTime.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " s",
            HealthScan.FormatTime(e.DurationSec),
            e.Worst.HasValue ? EfiCalc.Fmt(e.Worst.Value, 4) : "", e)).ToList();
        // Built-ins have no rule definition to edit.
        WorstButton.IsEnabled = r.WorstRow >= 0;
        // The Worst button depends only on WorstRow >= 0, so a built-in rule can still seek to its
        // worst moment while editing stays off.
        EditRuleButton.IsEnabled = !r.BuiltIn;
    }

    private void RuleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ShowDetail((RuleGrid.SelectedItem as RuleRow)?.Source);

    /// <summary>
    /// Double-click does nothing when the selected rule has no worst row, i.e. when WorstRow is
    /// negative.
    /// </summary>
    private void RuleGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The rule's worst moment.
        if (RuleGrid.SelectedItem is RuleRow { Source.WorstRow: >= 0 } row)
            _vm.SeekTimelineToRow(row.Source.WorstRow);
    }

    private void EventGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Uses WorstRow only when the event carries a worst value, since otherwise only StartRow
        // is meaningful.
        if (EventGrid.SelectedItem is EventRow row)
            // The event's worst moment, or its start when it has no value.
            _vm.SeekTimelineToRow(row.Source.Worst.HasValue
                ? row.Source.WorstRow : row.Source.StartRow);
    }

    private void Worst_Click(object sender, RoutedEventArgs e)
    {
        if (RuleGrid.SelectedItem is RuleRow { Source.WorstRow: >= 0 } row)
            _vm.SeekTimelineToRow(row.Source.WorstRow);
    }

    private void EditRule_Click(object sender, RoutedEventArgs e)
    {
        if (RuleGrid.SelectedItem is not RuleRow row) return;
        // Rule definitions are matched by name; with duplicate names the first one is chosen, and
        // with no match the click does nothing.
        var def = _vm.HealthRules.FirstOrDefault(x => x.Name == row.Source.Name);
        if (def == null) return;
        _vm.SelectedHealthRule = def;
        // Jump to the Rules tab for the editing.
        Tabs.SelectedIndex = 1;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.LastHealthScan == null) { SummaryText.Text = "Run the scan first."; return; }
        try
        {
            // Clipboard failures are reported in the summary line rather than propagated.
            System.Windows.Clipboard.SetText(Report(_vm.LastHealthScan));
            SummaryText.Text = "Report copied to the clipboard.";
        }
        catch (System.Exception ex) { SummaryText.Text = "Couldn't copy: " + ex.Message; }
    }

    public static string Report(HealthScan.Result r)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("LOG HEALTH SCAN — " + r.Summary);
        foreach (var x in r.Rules)
        {
            sb.AppendLine();
            // Found rules are tagged with their severity in upper case, e.g. "[WARNING]"; other
            // statuses use their own name, e.g. "[CLEAR]".
            sb.AppendLine($"[{(x.Status == "found" ? x.Severity.ToString().ToUpperInvariant() : x.Status.ToUpperInvariant())}] {x.Name} ({x.Category}) — {x.Message}");
            // At most 20 events per rule are listed; with 25 events the next line adds "… and 5
            // more".
            foreach (var e in x.Events.Take(20))
                sb.AppendLine("    at " + e.StartTime.ToString("0.0#",
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " s for " + HealthScan.FormatTime(e.DurationSec)
                    + (e.Worst.HasValue ? ", worst " + EfiCalc.Fmt(e.Worst.Value, 4) : ""));
            if (x.Events.Count > 20) sb.AppendLine($"    … and {x.Events.Count - 20} more");
            // Advice is written only for rules that found something and have non-empty advice.
            if (x.Status == "found" && x.Advice.Length > 0)
                sb.AppendLine("    Advice: " + x.Advice);
        }
        return sb.ToString();
    }

    // ----- rule editor -----

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        // Track the new rule in the edit session.
        _vm.BeginHealthEditSessionFor(_vm.AddNewHealthRule());
    }

    private void AddStandard_Click(object sender, RoutedEventArgs e)
    {
        // Every rule is passed to the session afterwards, not only the new ones, so all current
        // rules are tracked.
        int added = _vm.AddStandardHealthRules();
        foreach (var def in _vm.HealthRules)
            _vm.BeginHealthEditSessionFor(def);
        if (_vm.SelectedHealthRule == null && _vm.HealthRules.Count > 0)
            _vm.SelectedHealthRule = _vm.HealthRules[0];
        // A count of zero means every standard rule was already present, so only the short message
        // is shown.
        MessageBox.Show(this, added > 0
            ? $"Added {added} standard rule(s). They use FTT's signals, so they "
              + "work with any log those signals are connected in.\n\n"
              + "Rules marked ⚠ need a signal this log doesn't have; connect "
              + "it in Log Setup or leave the rule skipped. The limits are "
              + "typical values: check they suit your engine and fuel, and "
              + "untick rules you don't need."
            : "All the standard rules are already in this config.",
            "Standard health rules", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void DeleteRule_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedHealthRule is not { } def) return;
        if (MessageBox.Show(this,
            $"Delete the rule '{def.Name}'? (Edit → Undo brings it back.)",
            "Delete rule", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;
        // The index is taken before removal so the selection moves to the rule that took its
        // place, or to the new last rule: deleting index 2 of 3 rules selects index min(2, 1) = 1.
        int i = _vm.HealthRules.IndexOf(def);
        _vm.HealthRules.Remove(def);
        _vm.SelectedHealthRule = _vm.HealthRules.Count == 0 ? null
            : _vm.HealthRules[System.Math.Min(i, _vm.HealthRules.Count - 1)];
    }

    /// <summary>
    /// Closing raises Closed, which ends the edit session and clears the shared instance.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
