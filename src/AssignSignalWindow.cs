/*
 * Runs a dialog that maps one log column either to an existing signal or to a new signal, and
 * records which unit the column's values are in. The constructor seeds the controls from the
 * column header's unit, the column's value statistics and the signal list. Each change handler
 * re-runs some of UpdateNumber, UpdateUnits and UpdateToken, and these read the current control
 * state rather than any cached choice. Ok_Click validates that state and fills Result, ResultIsNew
 * and ResultColumnUnit before closing with DialogResult true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>Assign a signal to a log column (or create one).</summary>
public partial class AssignSignalWindow : Window
{
    /// <summary>
    /// Stays null until OK passes validation, and is set back to null if the unit check fails.
    /// </summary>
    public SignalDefinition? Result { get; private set; }
    public bool ResultIsNew { get; private set; }

    /// <summary>
    /// Canonical unit of the column as it appears on this log, as picked in the dialog.
    /// </summary>
    public string ResultColumnUnit { get; private set; } = "";

    private readonly MainViewModel _vm;
    private readonly string _column;
    private readonly string _headerUnit;
    private readonly ColumnStats? _stats;

    public AssignSignalWindow(MainViewModel vm, string column, IEnumerable<SignalDefinition> signals)
    {
        InitializeComponent();
        _vm = vm;
        _column = column;
        _headerUnit = UnitConversion.ParseHeader(column).Unit;
        _stats = vm.ColumnStatsFor(column);

        ColumnText.Text = "Log column: " + column;
        // With stats present the text reads, for example, "Values 0 to 6500, typically 850 (header
        // says rpm)." using invariant formatting and at most three decimals.
        StatsText.Text = _stats is null or { Count: 0 }
            ? "No values in this log."
            : string.Format(CultureInfo.InvariantCulture,
                "Values {0:0.###} to {1:0.###}, typically {2:0.###}{3}.",
                _stats.Min, _stats.Max, _stats.Median,
                _headerUnit.Length > 0 ? $" (header says {_headerUnit})" : "");

        // Only signals with Instance 0 are offered; a numbered instance is derived later in Target
        // from the chosen base signal and the number box.
        SignalBox.ItemsSource = signals.Where(s => s.Instance == 0)
            .Select(s => new Choice(s, s.Id + " — " + s.Name + (s.Unit.Length > 0 ? $" ({s.Unit})" : "")))
            .ToList();

        QuantityBox.ItemsSource = UnitConversion.Quantities;
        string headerQuantity = UnitConversion.QuantityOf(_headerUnit);
        // Falls back to "Other" when the header unit belongs to no known quantity.
        QuantityBox.SelectedItem = headerQuantity.Length > 0 ? headerQuantity : "Other";
        string columnBase = UnitConversion.ParseHeader(column).Name;
        // Suggests a name from the header's base name, for example "coolant__temp." becomes
        // "coolant  temp." and then "coolant temp", because splitting drops empty entries.
        NameBox.Text = string.Join(" ", columnBase.Replace('_', ' ')
            .Trim(' ', '.').Split(' ', StringSplitOptions.RemoveEmptyEntries));

        NewRadio.IsChecked = true;
        UpdateNumber();
        UpdateToken();
    }

    private Choice? Chosen => SignalBox.SelectedItem as Choice;
    private bool IsNew => NewRadio.IsChecked == true;

    private void Kind_Changed(object sender, RoutedEventArgs e)
    {
        // Guards against the handler running while named elements are still null.
        if (ExistingPanel is null || NewPanel is null)
            return;
        ExistingPanel.IsEnabled = !IsNew;
        NewPanel.IsEnabled = IsNew;
        UpdateNumber();
        UpdateUnits();
        UpdateToken();
    }

    private void Signal_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateNumber();
        UpdateUnits();
        UpdateToken();
    }

    private void Number_Changed(object sender, TextChangedEventArgs e) => UpdateToken();
    private void Name_Changed(object sender, TextChangedEventArgs e) => UpdateToken();

    private void Quantity_Changed(object sender, SelectionChangedEventArgs e)
    {
        var units = UnitConversion.UnitsOf(QuantityBox.SelectedItem as string ?? "Other").ToList();
        NewUnitBox.ItemsSource = units;
        // Prefers the header unit in canonical form when the quantity lists it, then the first
        // listed unit, then the raw header unit.
        NewUnitBox.Text = units.Contains(UnitConversion.Canonical(_headerUnit))
            ? UnitConversion.Canonical(_headerUnit)
            : units.FirstOrDefault() ?? _headerUnit;
        UpdateUnits();
    }

    /// <summary>Only header-index signals track the column number; offer the box then.</summary>
    private void UpdateNumber()
    {
        if (NumberBox is null)
            return;
        // The number box appears only for an existing signal marked Numbered; it is prefilled from
        // the number SignalMatcher finds in the column name.
        bool show = !IsNew && Chosen?.Signal.Numbered == true;
        NumberBox.Visibility = NumberLabel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            NumberBox.Text = SignalMatcher.InstanceNumber(Chosen!.Signal, _column).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Refresh the unit list and suggest one that converts to the target's.</summary>
    private void UpdateUnits()
    {
        if (ColumnUnitBox is null)
            return;
        var target = Target();
        var units = UnitConversion.UnitsOf(target?.Quantity ?? QuantityBox.SelectedItem as string ?? "Other").ToList();
        ColumnUnitBox.ItemsSource = units;
        // For an existing signal with stats, the unit is inferred from the values. Otherwise the
        // canonical header unit is used, or the new-unit text when the header has none.
        string suggestion = target is not null && _stats is not null && !IsNew
            ? SignalMatcher.InferUnit(target, _stats, _headerUnit).Unit
            : _headerUnit.Length > 0 ? UnitConversion.Canonical(_headerUnit) : NewUnitBox.Text;
        ColumnUnitBox.Text = suggestion;
    }

    private int Number()
    {
        // Accepts only 0 to 99 after trimming, and anything else yields 0. For example " 3 " gives
        // 3, while "120" or "x" gives 0, which Target treats as the base signal.
        return int.TryParse(NumberBox.Text.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int n) && n is >= 0 and <= 99 ? n : 0;
    }

    /// <summary>The signal the whole column takes (an instance of a numbered one).</summary>
    private SignalDefinition? Target()
    {
        if (IsNew || Chosen is null)
            return null;
        var signal = Chosen.Signal;
        // A number of 0 keeps the base signal, and a positive one builds that instance.
        return signal.Numbered && Number() > 0 ? signal.MakeInstance(Number()) : signal;
    }

    private void UpdateToken()
    {
        if (TokenText is null)
            return;
        if (IsNew)
            TokenText.Text = string.IsNullOrWhiteSpace(NameBox.Text) ? ""
                : "In formulas: [" + _vm.NewSignalId(NameBox.Text) + "]";
        else
            TokenText.Text = Target() is { } t ? "In formulas: [" + t.Id + "]" : "Pick a signal (type to search).";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string columnUnit;
        if (IsNew)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                NameBox.Focus();
                return;
            }
            string quantity = QuantityBox.SelectedItem as string ?? "Other";
            var units = UnitConversion.UnitsOf(quantity);
            // When the quantity has a unit list the typed unit is canonicalized and must be in
            // that list; otherwise free text is kept, trimmed.
            string unit = units.Count > 0 ? UnitConversion.Canonical(NewUnitBox.Text) : NewUnitBox.Text.Trim();
            if (units.Count > 0 && !units.Contains(unit))
            {
                MessageBox.Show(this, $"Pick one of the {quantity} units: {string.Join(", ", units)}.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Result = new SignalDefinition
            {
                Id = _vm.NewSignalId(NameBox.Text),
                Name = NameBox.Text.Trim(),
                Quantity = quantity,
                Unit = unit,
                Category = "My signals",
                Description = "Added by you (from log column " + _column + ").",
            };
            ResultIsNew = true;
        }
        else
        {
            var t = Target();
            if (t is null)
            {
                SignalBox.Focus();
                return;
            }
            Result = t;
        }

        columnUnit = UnitConversion.Canonical(ColumnUnitBox.Text);
        var convertible = UnitConversion.UnitsOf(Result.Quantity);
        // Rejects the column unit only when the quantity has units, the unit is non-empty, and it
        // neither converts to nor equals the signal's unit. An empty column unit passes.
        if (convertible.Count > 0 && columnUnit.Length > 0
            && !UnitConversion.CanConvert(columnUnit, Result.Unit) && columnUnit != Result.Unit)
        {
            MessageBox.Show(this,
                $"A column in {columnUnit} can't feed {Result.Id} ({Result.Quantity}). Pick one of: {string.Join(", ", convertible)}.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            Result = null;
            return;
        }
        ResultColumnUnit = columnUnit;
        DialogResult = true;
    }

    /// <summary>Combo entry: a signal plus its label.</summary>
    public sealed record Choice(SignalDefinition Signal, string Display);
}
