/*
 * Modal editor for a formula string, built by typing or by double-clicking entries in a channel
 * list, a function list and operator buttons. Each of these inputs inserts text at the caret. The
 * scope passed in decides which tokens are offered (map names or the view model's formula channel
 * choices) and which preview method checks the text. Every text change re-runs that preview and
 * colours its message green when valid and red otherwise. Edit shows the window as a dialog and
 * returns the trimmed text when OK is pressed, or null when the dialog is closed any other way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

/// <summary>Modal formula editor with a double-click channel/function picker and live validation.</summary>
public partial class FormulaEditorWindow : Window
{
    /// <summary>
    /// Stays empty unless Ok_Click sets it.
    /// </summary>
    public string ResultExpression { get; private set; } = "";

    private readonly MainViewModel _vm;
    private readonly bool _expectBoolean;
    private readonly FormulaScope _scope;
    private readonly List<FormulaChannelChoice> _tokens;

    public FormulaEditorWindow(MainViewModel vm, string initialExpression, bool expectBoolean = false, FormulaScope scope = FormulaScope.Channels)
    {
        InitializeComponent();
        _vm = vm;
        _expectBoolean = expectBoolean;
        _scope = scope;
        // In Maps scope each map token name becomes a choice whose display text and token are the
        // same string.
        _tokens = scope == FormulaScope.Maps
            ? vm.MapTokenNames.Select(t => new FormulaChannelChoice(t, t, true)).ToList()
            : vm.FormulaChannelChoices();

        TokenHeader.Text = scope == FormulaScope.Maps ? "Maps" : "Signals & channels";
        TokenHelp.Topic = scope == FormulaScope.Maps ? "formulas#Scope" : "signals#Signals everywhere";

        if (expectBoolean)
        {
            Title = "Formula Editor — condition (true/false)";
        }
        else if (scope == FormulaScope.Maps)
        {
            Title = "Formula Editor — map formula";
        }

        foreach (var op in Operators)
        {
            var button = new Button
            {
                Content = op,
                MinWidth = 34,
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(4, 2, 4, 2)
            };
            // Single-character operators are inserted as they are, and longer ones are padded with
            // spaces: "(" inserts "(" while ">=" inserts " >= ".
            button.Click += (_, _) => Insert(op.Length == 1 ? op : $" {op} ");
            OperatorPanel.Children.Add(button);
        }

        FunctionList.ItemsSource = Functions;
        // An empty filter lists every token.
        RefreshChannelList("");

        // The fields are assigned above, so setting Text here can safely fire
        // ExpressionBox_TextChanged, which reads _vm and _scope; a null initial expression becomes
        // empty.
        ExpressionBox.Text = initialExpression ?? "";
        // Placing the caret at the end makes picker insertions append by default.
        ExpressionBox.CaretIndex = ExpressionBox.Text.Length;
        Loaded += (_, _) => ExpressionBox.Focus();
    }

    /// <summary>Shows the editor modally; returns the expression, or null when cancelled.</summary>
    public static string? Edit(Window owner, MainViewModel vm, string initialExpression, bool expectBoolean = false, FormulaScope scope = FormulaScope.Channels)
    {
        var window = new FormulaEditorWindow(vm, initialExpression, expectBoolean, scope) { Owner = owner };
        // ShowDialog returns a nullable bool, and only true, which Ok_Click sets, yields the
        // expression.
        return window.ShowDialog() == true ? window.ResultExpression : null;
    }

    private void RefreshChannelList(string filter)
    {
        IEnumerable<FormulaChannelChoice> shown = _tokens;
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // This is a case-insensitive substring match on the display text, not the token: "rpm"
            // matches "Engine RPM". A whitespace-only filter shows everything.
            shown = shown.Where(f => f.Display.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }
        ChannelList.ItemsSource = shown.ToList();
    }

    private void ChannelSearch_TextChanged(object sender, TextChangedEventArgs e) => RefreshChannelList(ChannelSearch.Text);

    private void ChannelList_DoubleClick(object sender, RoutedEventArgs e)
    {
        if (ChannelList.SelectedItem is FormulaChannelChoice channel)
        {
            // The token is wrapped in square brackets, so a token X is inserted as "[X]".
            Insert($"[{channel.Token}]");
        }
    }

    private void FunctionList_DoubleClick(object sender, RoutedEventArgs e)
    {
        if (FunctionList.SelectedItem is FunctionEntry function)
        {
            // Templates stop at the opening parenthesis, which leaves the arguments and closing
            // bracket for the user to type.
            Insert(function.Template);
        }
    }

    private void Insert(string text)
    {
        var caret = ExpressionBox.CaretIndex;
        // Changing Text fires ExpressionBox_TextChanged, so every insertion also refreshes the
        // validation preview.
        ExpressionBox.Text = ExpressionBox.Text.Insert(caret, text);
        // The caret moves past the inserted text: inserting "[X]" at caret 4 leaves the caret at
        // 7.
        ExpressionBox.CaretIndex = caret + text.Length;
        ExpressionBox.Focus();
    }

    private void ExpressionBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The boolean expectation is passed only in channel scope; the map preview ignores it.
        var preview = _scope == FormulaScope.Maps
            ? _vm.PreviewMapFormula(ExpressionBox.Text)
            : _vm.PreviewFormula(ExpressionBox.Text, _expectBoolean);
        PreviewText.Text = preview.Message;
        PreviewText.Foreground = preview.Valid
            ? new SolidColorBrush(Color.FromRgb(0x1b, 0x7f, 0x3b))
            : new SolidColorBrush(Color.FromRgb(0xb0, 0x30, 0x30));
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ResultExpression = ExpressionBox.Text?.Trim() ?? "";
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Calculator functions offered in the picker.</summary>
    private sealed record FunctionEntry(string Label, string Template, string Description);

    /// <summary>
    /// Label is shown in the list, Template is what gets inserted and Description explains usage.
    /// </summary>
    private static readonly FunctionEntry[] Functions =
    {
        new("IIF( , , )", "IIF(", "Conditional: IIF(condition, whenTrue, whenFalse)"),
        new("abs()", "abs(", "Absolute value"),
        new("sqrt()", "sqrt(", "Square root"),
        new("round( )", "round(", "Round; round(x) or round(x, decimals)"),
        new("floor()", "floor(", "Round down to a whole number"),
        new("ceil()", "ceil(", "Round up to a whole number"),
        new("min( , )", "min(", "Smaller of two values: min(a, b)"),
        new("max( , )", "max(", "Larger of two values: max(a, b)"),
        new("pow( , )", "pow(", "Power: pow(base, exponent)"),
        new("log()", "log(", "Natural log; log(x) or log(x, base)"),
        new("sin()", "sin(", "Sine (radians)"),
        new("cos()", "cos(", "Cosine (radians)")
    };

    /// <summary>
    /// The array order is the order in which the operator buttons appear.
    /// </summary>
    private static readonly string[] Operators = { "+", "-", "*", "/", "(", ")", ">", "<", ">=", "<=", "==", "!=", "&&", "||" };
}
