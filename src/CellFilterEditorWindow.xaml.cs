using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>
/// Point-and-click editor for cell filtering: a list of filters with a form for
/// the selected one. The live impact panel at the top shows what the current
/// filters keep.
/// </summary>
public partial class CellFilterEditorWindow : Window
{
    /// <summary>One open window per main window — the editor drives the same model.</summary>
    private static CellFilterEditorWindow? _open;

    public static void ShowFor(Window owner, MainViewModel vm)
    {
        if (_open is null)
        {
            // Owner keeps the editor above the main window and centres it there via CenterOwner.
            _open = new(vm) { Owner = owner };
            // OwnedWindows can still hold a window mid-close and the ownership
            // closure closes those too — so closing the main window closes us there.
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        else
        {
            // Activate alone does not restore a minimized window, so its state is reset first.
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
    }

    /// <summary>Kinds offered in the form, in menu order, each with its help text.</summary>
    public sealed record KindItem(CellFilterKind Kind, string Label, string ValueLabel, string Help)
    {
        public override string ToString() => Label;
    }

    private static readonly KindItem[] Kinds =
    [
        new(CellFilterKind.MaxStdError, "Maximum standard error", "Largest std error allowed (map units, e.g. 0.01 lambda)",
            CellFilterRule.KindHelp(CellFilterKind.MaxStdError)),
        new(CellFilterKind.MaxStdErrorPct, "Maximum standard error, % of mean", "Largest std error allowed, % of the cell's mean (e.g. 1)",
            CellFilterRule.KindHelp(CellFilterKind.MaxStdErrorPct)),
        new(CellFilterKind.MaxStdDev, "Maximum standard deviation", "Largest std dev allowed (map units)",
            CellFilterRule.KindHelp(CellFilterKind.MaxStdDev)),
        new(CellFilterKind.MinConfidence, "Minimum confidence", "Lowest confidence allowed, % (0–100)",
            CellFilterRule.KindHelp(CellFilterKind.MinConfidence)),
        new(CellFilterKind.MinSamples, "Minimum samples", "Fewest samples allowed",
            CellFilterRule.KindHelp(CellFilterKind.MinSamples)),
        new(CellFilterKind.SigmaOutlier, "Sigma outlier rejection", "K (standard deviations)",
            CellFilterRule.KindHelp(CellFilterKind.SigmaOutlier)),
        new(CellFilterKind.Condition, "Custom condition (formula)", "",
            CellFilterRule.KindHelp(CellFilterKind.Condition)),
    ];

    private readonly MainViewModel _vm;

    public CellFilterEditorWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        KindCombo.ItemsSource = Kinds;
        RefreshMapChoices();
        vm.MapsRecomputed += Vm_MapsRecomputed;
        // Unsubscribes on close so the view model does not keep the closed window alive or refresh
        // it.
        Closed += (_, _) => vm.MapsRecomputed -= Vm_MapsRecomputed;
        // Preselects the first rule so the form is not blank when rules already exist.
        if (vm.CellFilters.Rules.Count > 0) RuleList.SelectedIndex = 0;
        UpdateEditor();
        UpdateResults();
    }

    private CellFilterRule? Selected => RuleList.SelectedItem as CellFilterRule;

    public sealed record MapItem(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>Log-derived workspace maps, the same set the data policies offer: that is
    /// where cell log values live, and what "filter THESE values" means.</summary>
    private void RefreshMapChoices()
    {
        // The empty id stands for every log-derived map and always comes first.
        var items = new List<MapItem> { new("", "(all log-derived maps)") };
        items.AddRange(_vm.WorkspaceMaps
            .Where(m => m.SourceKind == MapSourceKind.LogDerived
                        && !string.IsNullOrWhiteSpace(m.LogValueChannelId)
                        && string.IsNullOrWhiteSpace(m.Formula))
            .Select(m => new MapItem(m.MapId, string.IsNullOrWhiteSpace(m.Name) || m.Name == m.MapId
                ? m.MapId : $"{m.Name}  ({m.MapId})")));
        // A rule pointing at a map that is not (any more) in that set must still show
        // its value, or selecting it would silently re-target it to "all maps".
        foreach (var r in _vm.CellFilters.Rules)
        {
            // Map ids match case-insensitively, so a rule whose id differs from a listed map only
            // in case is not listed twice.
            if (!string.IsNullOrWhiteSpace(r.MapId)
                && items.All(i => !string.Equals(i.Id, r.MapId, StringComparison.OrdinalIgnoreCase)))
                items.Add(new(r.MapId, $"{r.MapId}  (not a log-derived map)"));
        }
        // Fixed when the window opens; maps added to the workspace later appear only in a newly
        // opened window.
        MapCombo.ItemsSource = items;
    }

    /// <summary>Shows the form for the selected rule (or none when the list is empty).</summary>
    private void UpdateEditor()
    {
        var r = Selected;
        Editor.DataContext = r;
        Editor.Visibility = r is null ? Visibility.Collapsed : Visibility.Visible;
        NoSelection.Visibility = r is null ? Visibility.Visible : Visibility.Collapsed;
        UpdateKindUi();
    }

    /// <summary>Swaps the value field / formula box and the help line for the rule's kind.</summary>
    private void UpdateKindUi()
    {
        if (Selected is not { } r) return;
        // First throws if a kind has no entry in Kinds, so every CellFilterKind the model can hold
        // needs one.
        var item = Kinds.First(x => x.Kind == r.Kind);
        var isFormula = r.Kind == CellFilterKind.Condition;
        ValuePanel.Visibility = isFormula ? Visibility.Collapsed : Visibility.Visible;
        FormulaPanel.Visibility = isFormula ? Visibility.Visible : Visibility.Collapsed;
        ValueLabel.Text = item.ValueLabel;
        KindHelp.Text = item.Help;
        // Switching to the formula kind re-checks the text already in the box, since TextChanged
        // does not fire for the new visibility.
        if (isFormula) CheckFormula(FormulaBox.Text);
    }

    private void RuleList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEditor();

    private void KindCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateKindUi();

    /// <summary>Pushes a text edit into the model on Enter, like commit-on-Enter everywhere else.</summary>
    private void ApplyOnEnter(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb) return;
        // Forces the binding to write now instead of waiting for focus loss, so the model and the
        // preview update at once.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Marked handled so Enter does not also reach a default button or other handler.
        e.Handled = true;
    }

    private void FormulaBox_TextChanged(object sender, TextChangedEventArgs e)
        => CheckFormula(FormulaBox.Text);

    /// <summary>
    /// The editor's version of <see cref="MapFormulaEvaluator.TryValidate"/>: tokens
    /// are region statistics, not map inputs, so the generic check would flag every one.
    /// </summary>
    private void CheckFormula(string? text)
    {
        // An empty or whitespace formula returns before any token or syntax check, so the rule
        // stays savable while blank.
        if (string.IsNullOrWhiteSpace(text)) { FormulaCheck.Text = "Enter a condition — until then this filter is skipped."; return; }
        // Tokens are checked against region statistic names before the generic validator runs,
        // because that validator would report every statistic as an unknown map input.
        List<string> unknown = [.. FormulaEvaluator.ExtractTokens(text)
            .Where(t => !CellFilterEngine.IsStatName(t))
            .Distinct().ToList()];
        if (unknown.Count > 0)
        {
            FormulaCheck.Text = "⚠ unknown: " + string.Join(", ", unknown.Select(u => $"[{u}]"))
                                + " — use the statistics listed below.";
            return;
        }
        // Reached only when every token is a known statistic, so any note here is about the
        // formula's syntax.
        if (!MapFormulaEvaluator.TryValidate(text, out var note)) { FormulaCheck.Text = "⚠ " + note; return; }
        FormulaCheck.Text = "✓ OK — press Enter or click elsewhere to apply.";
    }

    // ---- rule list ----

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = AddButton, Placement = PlacementMode.Bottom };
        void Add(string header, Func<CellFilterRule> make)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, _) => AddRule(make());
            menu.Items.Add(mi);
        }
        Add("Maximum standard error (map units)…", () => new() { Name = "Max std error", Kind = CellFilterKind.MaxStdError, Value = 0.01 });
        Add("Maximum standard error, % of mean…", () => new() { Name = "Max std error %", Kind = CellFilterKind.MaxStdErrorPct, Value = 1 });
        Add("Maximum standard deviation…", () => new() { Name = "Max std dev", Kind = CellFilterKind.MaxStdDev, Value = 0.05 });
        Add("Minimum confidence…", () => new() { Name = "Min confidence", Kind = CellFilterKind.MinConfidence, Value = 50 });
        Add("Minimum samples…", () => new() { Name = "Minimum samples", Kind = CellFilterKind.MinSamples, Value = 5 });
        Add("Sigma outlier rejection…", () => new() { Name = "Sigma outlier rejection", Kind = CellFilterKind.SigmaOutlier, Value = 2 });
        // The sample formula is valid as written, so a new custom rule passes the check straight
        // away.
        Add("Custom condition (formula)…", () => new() { Name = "Custom condition", Kind = CellFilterKind.Condition, Formula = "[StdErr] <= 0.01 or [N] >= 30" });
        menu.IsOpen = true;
    }

    private void AddRule(CellFilterRule rule)
    {
        // A new rule goes just below the selected one so it lands where the user is looking; with
        // nothing selected it is appended. Order matters because rules are evaluated in list
        // order.
        var insertAt = Selected is { } s ? _vm.CellFilters.Rules.IndexOf(s) + 1 : _vm.CellFilters.Rules.Count;
        _vm.CellFilters.Rules.Insert(insertAt, rule);
        // Selecting the new rule fires SelectionChanged, which shows its form without an explicit
        // UpdateEditor call.
        RuleList.SelectedItem = rule;
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is null) return;
        var copy = Selected.Clone();
        copy.Name = Selected.Name + " copy";
        AddRule(copy);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } r) return;
        var rules = _vm.CellFilters.Rules;
        var i = rules.IndexOf(r);
        rules.Remove(r);
        // Keeps the selection at the same position, or on the new last rule when the deleted one
        // was last. Example: deleting index 3 of 4 leaves 3 rules and selects index 2.
        if (rules.Count > 0) RuleList.SelectedIndex = Math.Min(i, rules.Count - 1);
        // Called explicitly because removing the last rule may leave the selection empty, and the
        // form must then collapse.
        UpdateEditor();
    }

    /// <summary>Moves the selected rule; rule order is evaluation order and shows in the summary.</summary>
    private void Move(int delta)
    {
        if (Selected is not { } r) return;
        var rules = _vm.CellFilters.Rules;
        var i = rules.IndexOf(r);
        var j = i + delta;
        // Moves past either end are ignored rather than wrapped.
        if (j < 0 || j >= rules.Count) return;
        rules.Move(i, j);
        // The selection is restored after Move so the same rule stays in the form and repeated
        // clicks keep moving it.
        RuleList.SelectedItem = r;
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);

    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    // ---- impact preview ----

    /// <summary>Refreshes the preview on the UI thread once the maps have been recomputed.</summary>
    private void Vm_MapsRecomputed()
        => Dispatcher.BeginInvoke(UpdateResults);

    /// <summary>
    /// The live "what would these filters keep" panel: one line per map with data,
    /// kept/total plus a per-rule rejection tally, largest first.
    /// </summary>
    private void UpdateResults()
    {
        List<(string Title, int Total, int Kept, List<(string Rule, int Count)> Rejections)> rows = _vm.CellFilterResults();
        // An empty result and an all-zero result get the same hint, since neither has any logged
        // cells to count.
        if (rows.Count == 0 || rows.All(r => r.Total == 0))
        {
            ResultsText.Text = "Load a log to see how many cells each filter keeps and rejects.";
            return;
        }
        var sb = new System.Text.StringBuilder();
        // Maps with nothing loaded are left out (a filter tab for a channel you never
        // recorded is noise).
        foreach (var (title, total, kept, rejections) in rows.Where(r => r.Total > 0))
        {
            sb.Append($"{title}: {kept} of {total} cells with data kept");
            if (rejections.Count > 0)
                sb.Append("  —  rejected: " + string.Join(", ", rejections
                    .OrderByDescending(b => b.Count)
                    .Select(b => $"{b.Rule} {b.Count.ToString(CultureInfo.InvariantCulture)}")));
            sb.AppendLine();
        }
        // TrimEnd drops the trailing line break left by the last AppendLine.
        ResultsText.Text = sb.ToString().TrimEnd();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
