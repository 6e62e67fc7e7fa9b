/*
 * Shows one modeless window for editing the view model's SmartFill settings and running the fill.
 * ShowFor either creates that shared instance or brings it forward. The constructor fills the
 * method list and subscribes to the view model, so both activation and SmartFill changes call
 * Refresh. Refresh rebuilds the choices, re-reads the bound numbers, enables the controls that fit
 * the method and rewrites the context text, while _loading stops the selection handlers from
 * writing its own changes back. User choices go straight into _vm.SmartFill, and Fill_Click
 * commits pending text before running the view model's command.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>
/// Settings + one-click buttons for the Smart fill in the log-derived correction layer.
/// It acts on whatever log-derived map is displayed in the viewer.
/// </summary>
public partial class SmartFillSettingsWindow : Window
{
    /// <summary>
    /// The single open window. A second request just brings this forward.
    /// </summary>
    private static SmartFillSettingsWindow _open;

    private readonly MainViewModel _vm;
    /// <summary>
    /// True only while Refresh sets combo selections, so the SelectionChanged handlers return early
    /// instead of writing those values back into the settings.
    /// </summary>
    private bool _loading;

    public static void ShowFor(Window owner, MainViewModel vm)
    {
        if (_open == null)
        {
            _open = new SmartFillSettingsWindow(vm) { Owner = owner };
            // Clearing _open on close lets the next ShowFor build a new window rather than
            // activate a closed one.
            _open.Closed += (_, _) => _open = null;
            _open.Show();
            return;
        }
        // Activate alone leaves a minimized window minimized, so it is restored first.
        if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
        _open.Activate();
    }

    public SmartFillSettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        MethodCombo.ItemsSource = new[]
        {
            new Choice("Confidence", "Confidence-weighted (fills holes from trusted data)"),
            new Choice("Classic",    "Classic (plain average of non-zero cells within 3)")
        };
        Refresh();
        Activated += (_, _) => Refresh();
        vm.PropertyChanged += Vm_PropertyChanged;
        // Unsubscribing on close stops a closed window from being refreshed by later view model
        // changes.
        Closed += (_, _) => vm.PropertyChanged -= Vm_PropertyChanged;
    }

    private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // BeginInvoke queues Refresh on this window's dispatcher instead of running it inside the
        // property-change notification.
        if (e.PropertyName == nameof(MainViewModel.SmartFill))
            Dispatcher.BeginInvoke(Refresh);
    }

    private void Refresh()
    {
        _loading = true;
        try
        {
            var sf = _vm.SmartFill;
            // First throws unless a Choice value equals sf.Method's name, so the values must match
            // SmartFillMethod names, which MethodCombo_SelectionChanged also parses back.
            MethodCombo.SelectedItem = ((System.Collections.Generic.IEnumerable<Choice>)MethodCombo.ItemsSource)
                .First(c => c.Value == sf.Method.ToString());

            // Confidence sources: the log-derived maps that are actually in the workspace.
            // "Automatic" (empty) means the log map(s) behind the change map.
            // An unknown id keeps its own entry so the choice isn't lost.
            var choices = new System.Collections.Generic.List<Choice>
            {
                new("", "Automatic (the log map(s) behind the change map)"),
                new("-", "None (any non-zero value is trusted)"),
            };
            // Only log-derived maps with no formula and a non-blank id are offered.
            choices.AddRange(_vm.WorkspaceMaps
                .Where(m => m.SourceKind == MapSourceKind.LogDerived
                            && string.IsNullOrWhiteSpace(m.Formula)
                            && !string.IsNullOrWhiteSpace(m.MapId))
                .Select(m => new Choice(m.MapId, $"{m.Name}  ({m.MapId})")));
            // If the stored id is, say, "ABC" and no listed map has it (compared ignoring case),
            // an extra entry is added so the First below still finds a match.
            if (sf.ConfidenceMapId.Length > 0
                && choices.All(c => !string.Equals(c.Value, sf.ConfidenceMapId, StringComparison.OrdinalIgnoreCase)))
                choices.Add(new Choice(sf.ConfidenceMapId, $"{sf.ConfidenceMapId}  (not a log-derived map)"));
            ConfCombo.ItemsSource = choices;
            ConfCombo.SelectedItem = choices.First(c =>
                string.Equals(c.Value, sf.ConfidenceMapId, StringComparison.OrdinalIgnoreCase));

            // Numbers refresh through their bindings (a clamped edit still shows).
            foreach (var box in new[] { TrustBox, ReachBox, FadeBox, NoChangeBox })
            {
                // A box holding typed text that has not been committed yet keeps it.
                var be = box.GetBindingExpression(TextBox.TextProperty);
                // UpdateTarget shows the model's current value, such as a clamped one, but dirty
                // boxes are skipped so uncommitted typing survives.
                if (be != null && !be.IsDirty) be.UpdateTarget();
            }

            var classic = sf.IsClassic;
            // Classic uses none of these settings, so the controls are disabled while it is
            // selected.
            foreach (var ctrl in new UIElement[] { ConfCombo, TrustBox, ReachBox, FadeBox, NoChangeBox, TrendCheck })
                ctrl.IsEnabled = !classic;

            UpdateContext();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Friendly name for an id, so "Automatic" shows which map actually applies.</summary>
    private string MapName(string id)
    {
        // A blank id gives "(none)"; an unknown map, or one whose name is blank or equals its id,
        // shows only the id.
        if (string.IsNullOrWhiteSpace(id)) return "(none)";
        var m = _vm.WorkspaceMaps.FirstOrDefault(x => string.Equals(x.MapId, id, StringComparison.OrdinalIgnoreCase));
        return m != null && !string.IsNullOrWhiteSpace(m.Name) && m.Name != m.MapId
            ? $"{m.Name} ({m.MapId})"
            : id;
    }

    private void UpdateContext()
    {
        var (displayed, target) = _vm.SmartFillMaps();
        var lines = new System.Collections.Generic.List<string>
        {
            $"Fills (displayed map): {MapName(displayed)}",
            $"Writes (Tune Map):     {MapName(target)}",
        };
        if (_vm.SmartFill.IsClassic)
            lines.Add("Confidence:            not used by Classic");
        else if (!string.IsNullOrWhiteSpace(displayed))
        {
            // The confidence line appears only for non-Classic methods when a displayed map
            // exists.
            var conf = _vm.ResolveSmartFillConfidenceMaps(displayed);
            lines.Add("Confidence:            " + (conf.Count == 0
                ? "none found — any non-zero value counts as trusted, 0 = hole"
                : string.Join(", ", conf.Select(MapName))));
        }
        ContextText.Text = string.Join(Environment.NewLine, lines);

        HelpText.Text = _vm.SmartFill.IsClassic
            ? "Classic: each empty or 0 cell gets the Gaussian average of the non-empty, non-zero cells within 3 cells. No confidence, no trend, no fade."
            : "Each hole gets a Gaussian-weighted estimate from the cells around it, each weighted by its " +
              "confidence, so solid data steers the fill and thin data barely does. Cells with some data " +
              "but below the trust level are blended: own value × (confidence ÷ trust) + fill × the rest. " +
              "A cell is only as confident as the weakest log map behind it; cells the cell filters " +
              "rejected count as holes.";
    }

    private void MethodCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || MethodCombo.SelectedItem is not Choice c) return;
        // Refresh follows so control enabling and help text match the new method.
        _vm.SmartFill.Method = Enum.Parse<SmartFillMethod>(c.Value);
        Refresh();
    }

    private void ConfCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || ConfCombo.SelectedItem is not Choice c) return;
        _vm.SmartFill.ConfidenceMapId = c.Value;
        // The choice list is unchanged, so only the context text needs redrawing.
        UpdateContext();
    }

    private void ApplyOnEnter(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || sender is not TextBox box) return;
        // Enter commits the text to its source at once rather than waiting for focus to leave.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }

    private void Fill_Click(object sender, RoutedEventArgs e)
    {
        // Use what's typed even if the box hasn't lost focus yet.
        if (Keyboard.FocusedElement is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The context is redrawn before running, so it shows the maps as the fill sees them.
        UpdateContext();
        _vm.SmartFillCommand.Execute(null);
        // Shows the view model's status text as it stands after the command runs.
        ResultText.Text = _vm.StatusText;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record Choice(string Value, string Label)
    {
        /// <summary>
        /// Combos display Label, while Value is what is stored in the settings.
        /// </summary>
        public override string ToString() => Label;
    }
}
