/*
 * Hosts a set of engine-tuning calculators in one WPF window, one tab each, all built in code
 * rather than markup. NewTab lays out each page, and the Num and Choice helpers add inputs keyed
 * 'tabId.key' into the tab's Fields map. Every edit goes through Changed, then the tab's optional
 * OnChanged, then Recompute, which runs the tab's Compute closure and draws the returned Output
 * rows and notes. Recompute also shows an Apply button when a usable map factor comes back. Inputs
 * and the selected tab are copied into static storage on close and read back when the next window
 * is built. Public members let an automation tool open tabs, set fields and read text reports.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FuelMapTuner.Automation;
using FuelMapTuner.Services;
using static FuelMapTuner.Services.EfiCalc;
using FuelMapTuner.ViewModels;

namespace FuelMapTuner;

public partial class EfiCalculatorWindow : Window
{
    // One open copy; reopening focuses it (and jumps to the requested tab).
    private static EfiCalculatorWindow? _open;
    /// <summary>
    /// Null when the window is opened without a view model; ApplyFactor then returns at once, Apply
    /// buttons stay disabled, and the log channel lists hold only NoChannel.
    /// </summary>
    private readonly MainViewModel? _vm;
    /// <summary>
    /// True while controls are being created or rewritten in code. Changed returns straight away
    /// while it is set, so programmatic text and selection changes neither run OnChanged nor
    /// trigger a recompute.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Static, so typed values outlive the window: SaveFields copies every field into it on close,
    /// keyed 'tabId.key' (unit combos 'tabId.key.Unit'), and Num and MakeCombo read it back when
    /// the next window builds its tabs.
    /// </summary>
    private static readonly Dictionary<string, string> Saved = [];

    /// <summary>
    /// Keeps a single window per process: the first call creates and shows it, and later calls
    /// restore and activate the existing one. In both cases the requested tab is selected
    /// afterwards; an unknown id is ignored because SelectTab just returns false.
    /// </summary>
    public static EfiCalculatorWindow ShowFor(Window owner, MainViewModel? vm, string? tabId = null)
    {
        if (_open is null)
        {
            // With the main window as Owner, the calculator stays above it and is tied to it.
            _open = new EfiCalculatorWindow(vm) { Owner = owner };
            // Clearing the reference on close lets the next ShowFor build a fresh window, which
            // restores its inputs from Saved.
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        else
        {
            // A minimized window is put back to normal first so the activated copy is actually
            // visible.
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.Activate();
        }
        if (tabId != null)
            _open.SelectTab(tabId);
        return _open;
    }

    /// <summary>Ids of the tabs, as accepted by SelectTab.</summary>
    public static IReadOnlyList<string> TabIds => ["injector", "pressure", "duty", "sizing", "fuel",
        "airflow", "density", "boost", "speed", "ignition", "units"];

    /// <summary>
    /// Tabs in build order; id lookups, the first recompute pass and SaveFields all walk this list.
    /// </summary>
    private readonly List<CalcTab> _tabs = [];

    /// <summary>
    /// Builds every tab with change handling muted, computes each tab once, reopens the tab that
    /// was last selected, and hooks SaveFields to Closed so the inputs reach Saved.
    /// </summary>
    public EfiCalculatorWindow(MainViewModel? vm)
    {
        InitializeComponent();
        _vm = vm;
        // Raised around BuildTabs so any Changed raised while controls are filled returns early,
        // instead of running OnChanged or computing a tab whose later fields don't exist yet.
        _building = true;
        BuildTabs();
        _building = false;
        // One pass fills every results card; after this, tabs recompute individually through
        // Changed, or through the ignition tab's Activated handler.
        foreach (var tab in _tabs)
            Recompute(tab);
        // Set by SaveFields of an earlier window in this process; null on the first open, so the
        // first tab stays selected.
        if (_savedTab != null)
            SelectTab(_savedTab);
        Closed += (_, _) => SaveFields();
    }

    /// <summary>
    /// Case-insensitive match on the tab id; an unknown id leaves the selection unchanged and
    /// returns false.
    /// </summary>
    public bool SelectTab(string id)
    {
        var tab = _tabs.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        if (tab is null) return false;
        Tabs.SelectedItem = tab.Item;
        return true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Text boxes save their raw text, even when it doesn't parse, so a box reopens exactly as
    /// left. Combos save their selected string, or an empty string with nothing selected, which
    /// MakeCombo ignores unless it is one of the options.
    /// </summary>
    private void SaveFields()
    {
        foreach (var tab in _tabs)
            foreach (var (key, el) in tab.Fields)
                Saved[key] = el switch
                {
                    TextBox tb => tb.Text,
                    System.Windows.Controls.ComboBox cb => cb.SelectedItem as string ?? "",
                    _ => "",
                };
        // NewTab stores the id in the TabItem's Tag, which is the form SelectTab needs on the next
        // open.
        if (Tabs.SelectedItem is TabItem ti && ti.Tag is string id)
            _savedTab = id;
    }
    private static string? _savedTab;

    // ===== Shared vocabulary ==============================================

    private static readonly string[] PressureUnits = ["psi", "kPa", "bar", "inHg"];
    /// <summary>
    /// ModeOf maps these strings to InjectionMode by position, with Sequential for anything
    /// unmatched. Reordering the array therefore changes which mode each entry selects.
    /// </summary>
    private static readonly string[] ModeNames = ["Sequential (4-stroke)", "Batch / semi-sequential", "2-stroke"];

    /// <summary>Converts a value between two units of one category.</summary>
    private static double To(double v, string cat, string fromUnit, string toUnit)
    {
        // The category is resolved from the source unit within the named category, and the target
        // unit is looked up in the same category name; Units.Convert then does the arithmetic. The
        // tabs use this to bring display units into the fixed units EfiCalc takes (L, kPa, °C, m).
        var (category, u) = Units.Find(fromUnit, cat);
        var to = Units.Find(toUnit, cat).Item2;
        return Units.Convert(v, category, u, to);
    }

    /// <summary>
    /// Names come in Fuels order; the blend entry is appended last only when asked, for the fuel
    /// tab, where FuelSpec handles it.
    /// </summary>
    private static string[] FuelNames(bool withBlend)
        => Fuels.Select(f => f.Name)
                .Concat(withBlend ? new[] { Blend } : [])
                .ToArray();

    /// <summary>
    /// Falls back to the first fuel when the name isn't found, for example an empty selection or
    /// the blend entry, so callers always get a fuel.
    /// </summary>
    private static Fuel FuelByName(string name)
        => Fuels.FirstOrDefault(f => f.Name == name) ?? Fuels[0];

    /// <summary>Stoich AFR and density for a fuel combo selection, blend-aware.</summary>
    private static (string Name, double Stoich, double Density) FuelSpec(
        CalcTab t, string comboKey, string pctKey)
    {
        // The blend entry isn't a listed fuel. Its stoich and density come from the ethanol
        // percentage in the companion box, which must be present and within 0–100. Any other
        // selection is read from the fuel list.
        var sel = Sel(t, comboKey);
        if (sel == Blend)
        {
            var pct = Req(t, pctKey);
            if (pct is < 0 or > 100)
                throw new ArgumentException("Ethanol % must be 0–100.");
            // The display name is built from the typed percentage, so entering 70 gives a name
            // like 'E70 blend' in the result rows.
            return ($"E{Fmt(pct, 3)} blend", EfiCalc.BlendStoich(pct), EfiCalc.BlendDensity(pct));
        }
        var fuel = FuelByName(sel);
        return (fuel.Name, fuel.Stoich, fuel.Density);
    }

    /// <summary>
    /// Both strings are matched by exact equality against combo selections, so every comparison
    /// must go through these constants.
    /// </summary>
    private const string Blend = "Ethanol blend (enter E%)";
    private const string NoChannel = "(none — use the typed value)";

    // ===== Tab scaffolding ================================================

    private sealed class CalcTab
    {
        /// <summary>
        /// Per-tab state. Fields maps the full id 'tabId.key' (unit combos 'tabId.key.Unit') to its
        /// control, while Labels maps the short key to its row label; the readers, SetField and
        /// Report rely on both.
        /// </summary>
        public string Id = "";
        public string Header = "";
        public TabItem? Item;
        public Grid? Inputs;
        public Grid? Results;
        public TextBlock? Notes;
        public TextBlock? Error;
        public Button? Apply;
        /// <summary>
        /// The multiplier from the latest recompute, copied from Output by Recompute and read by
        /// ApplyFactor at click time.
        /// </summary>
        public double? Factor;
        public readonly Dictionary<string, FrameworkElement> Fields = [];
        public readonly Dictionary<string, string> Labels = [];
        /// <summary>
        /// Replaced by each Build*Tab method; the default yields an empty result. Bad input is
        /// signalled by throwing ArgumentException, which Recompute turns into the tab's error
        /// text.
        /// </summary>
        public Func<CalcTab, Output> Compute = _ => new Output();
        /// <summary>
        /// Runs before the recompute with the short key that changed (a unit combo reports
        /// 'key.Unit'), so a tab can rewrite other inputs first.
        /// </summary>
        public Action<CalcTab, string>? OnChanged;
    }

    /// <summary>The labelled rows the engine produced, for display / report / apply button.</summary>
    private sealed class Output
    {
        /// <summary>
        /// Big rows get a large bold accent value. A row with both label and value empty is drawn
        /// as a spacer.
        /// </summary>
        public readonly List<(string Label, string Value, bool Big)> Rows = [];
        public readonly List<string> Notes = [];
        /// <summary>
        /// Null, zero, negative, NaN or infinite all keep the Apply button hidden.
        /// </summary>
        public double? Factor;
        /// <summary>
        /// Appended in parentheses to the Apply button caption; an empty string adds nothing.
        /// </summary>
        public string ApplyWhat = "";
        public void Row(string label, string value, bool big = false) =>
            Rows.Add((label, value, big));
        /// <summary>
        /// Both parts empty is what Recompute reads as a 6-pixel spacer. A row with an empty label
        /// but a value, used for continuation lines, is drawn normally.
        /// </summary>
        public void Gap() => Rows.Add(("", "", false));
    }

    /// <summary>
    /// A new tab: input grid on top, a results panel the compute function fills, and a
    /// Copy-results button. Add controls with the helpers below (they wire recompute).
    /// </summary>
    private CalcTab NewTab(string id, string header, string intro)
    {
        var t = new CalcTab { Id = id, Header = header };

        var page = new StackPanel { Margin = new Thickness(14, 10, 14, 14) };
        var introText = new TextBlock
        {
            Text = intro, TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Margin = new Thickness(0, 0, 0, 12),
        };
        // Colours are set as resource references, so they follow the app's resources if those
        // change while the window is open.
        introText.SetResourceReference(TextBlock.ForegroundProperty, "App.TextDim");
        page.Children.Add(introText);

        // Three input columns: the label (230), the input itself (190), and a stretching column
        // for the unit choice or hint that Num and Choice place beside the input.
        t.Inputs = new Grid();
        t.Inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        t.Inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        t.Inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        page.Children.Add(t.Inputs);

        // Results card: the numbers the compute fills in
        var card = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 10),
            Margin = new Thickness(0, 14, 0, 0),
        };
        card.SetResourceReference(Border.BorderBrushProperty, "App.Border");
        card.SetResourceReference(Border.BackgroundProperty, "App.Surface2");
        var cardPanel = new StackPanel();
        cardPanel.Children.Add(new TextBlock
        {
            Text = "Results", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6),
        });
        // Hidden until a compute throws; it sits above the results grid inside the card so the
        // message shows where results would be.
        t.Error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
            FontSize = 12,
        };
        t.Error.SetResourceReference(TextBlock.ForegroundProperty, "App.Accent");
        cardPanel.Children.Add(t.Error);
        // Label column and value column; Report later pairs them back up by column and row.
        t.Results = new Grid();
        t.Results.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        t.Results.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cardPanel.Children.Add(t.Results);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // Starts collapsed; Recompute shows it only when the compute returns a usable factor, and
        // sets its caption then.
        t.Apply = new Button { Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
        // Automation ids follow 'Calc.<tab id>.<name>' so the automation tool can locate each
        // tab's buttons.
        AutoId.SetId(t.Apply, $"Calc.{id}.Apply");
        // The handler reads t.Factor when clicked, so it always applies the value from the latest
        // recompute.
        t.Apply.Click += (_, _) => ApplyFactor(t);
        var copy = new Button { Content = "Copy results" };
        AutoId.SetId(copy, $"Calc.{id}.Copy");
        copy.Click += (_, _) => CopyResults(t);
        buttons.Children.Add(t.Apply);
        buttons.Children.Add(copy);
        cardPanel.Children.Add(buttons);

        card.Child = cardPanel;
        page.Children.Add(card);

        t.Notes = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
            Margin = new Thickness(0, 10, 0, 0),
        };
        t.Notes.SetResourceReference(TextBlock.ForegroundProperty, "App.TextDim");
        page.Children.Add(t.Notes);

        var disclaimerText = new TextBlock
        {
            Text = "⚠ Starting point only. These results come from general formulas and rules of "
                 + "thumb — they are not a guarantee for your engine. Evaluate and adjust them for "
                 + "your engine and fuel, and verify with a wideband and knock detection, before "
                 + "running the engine. You use them at your own risk (Help → About → Terms of use).",
            TextWrapping = TextWrapping.Wrap, FontSize = 11, FontStyle = FontStyles.Italic,
        };
        disclaimerText.SetResourceReference(TextBlock.ForegroundProperty, "App.TextDim");
        var disclaimer = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(10, 4, 4, 4),
            Margin = new Thickness(0, 14, 0, 0),
            Child = disclaimerText,
        };
        disclaimer.SetResourceReference(Border.BorderBrushProperty, "App.Accent");
        // Every tab gets the same disclaimer block, each with its own automation id.
        AutoId.SetId(disclaimer, $"Calc.{id}.Disclaimer");
        page.Children.Add(disclaimer);

        // Tag carries the id so SaveFields can recover it from the selected TabItem; the page
        // scrolls vertically when inputs and results outgrow the window.
        t.Item = new TabItem
        {
            Header = header,
            Tag = id,
            Content = new ScrollViewer
            {
                Content = page,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            },
        };
        AutoId.SetId(t.Item, $"Calc.Tab.{id}");
        // The help topic anchor is built from the header text, so renaming a header changes the
        // topic it points to.
        Controls.HelpLink.SetTopic(t.Item, $"efi-calculator#{header} tab");
        // Items are added in build order, so BuildTabs decides the on-screen tab order as well as
        // the order of _tabs.
        Tabs.Items.Add(t.Item);
        _tabs.Add(t);
        return t;
    }

    /// <summary>
    /// Appends an auto-height row and puts the label in column 0; returns the row index so the
    /// caller can place its control beside the label.
    /// </summary>
    private int AddRow(CalcTab t, string label)
    {
        var row = t.Inputs!.RowDefinitions.Count;
        t.Inputs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = new TextBlock
        {
            Text = label, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 3, 8, 3), TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(l, row);
        t.Inputs.Children.Add(l);
        return row;
    }

    private void Place(CalcTab t, FrameworkElement el, int row, int col)
    {
        // Every input and side element gets the same margin and vertical centring as its label so
        // the rows line up.
        el.Margin = new Thickness(0, 3, 8, 3);
        el.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(el, row);
        Grid.SetColumn(el, col);
        t.Inputs!.Children.Add(el);
    }

    /// <summary>A labelled numeric box, with an optional fixed unit label or a unit choice beside it.</summary>
    private TextBox Num(CalcTab t, string key, string label, string def,
        string? unitText = null, string[]? unitChoices = null, string? unitDefault = null,
        string? hint = null)
    {
        var row = AddRow(t, label);
        // The full id keys both Saved and Fields and, prefixed with 'Calc.', becomes the
        // automation id.
        var id = $"{t.Id}.{key}";
        // A saved text wins over the default, including an empty or unparsable one.
        var box = new TextBox
        {
            Padding = new Thickness(4, 2, 4, 2),
            Text = Saved.TryGetValue(id, out var s) ? s : def,
        };
        AutoId.SetId(box, "Calc." + id);
        // Hooked after Text is set in the initializer, so the initial value doesn't raise Changed.
        box.TextChanged += (_, _) => Changed(t, key);
        Place(t, box, row, 1);
        t.Fields[id] = box;
        // Labels takes only the short key. The unit combo added below gets a field entry but no
        // label, so Report prints the unit after its value instead of as its own line.
        t.Labels[key] = label;

        FrameworkElement? side = null;
        if (unitChoices != null)
        {
            // The unit combo's key is the value's key plus '.Unit'; computes fetch it with Sel(c,
            // "OldPress.Unit") and the like, and Report finds it the same way.
            var combo = MakeCombo(t, key + ".Unit", unitChoices, unitDefault ?? unitChoices[0]);
            // Width is automatic when any choice is longer than 10 characters (for example the
            // coil current kinds) and a fixed 100 otherwise.
            combo.Width = unitChoices.Max(x => x.Length) > 10 ? double.NaN : 100;
            combo.HorizontalAlignment = HorizontalAlignment.Left;
            if (hint != null)
            {
                var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                p.Children.Add(combo);
                p.Children.Add(Hint(hint, new Thickness(8, 0, 0, 0)));
                side = p;
            }
            else side = combo;
        }
        else if (unitText != null || hint != null)
        {
            // Without a unit choice, a fixed unit text and/or a hint go beside the box; the hint
            // gets an 8-pixel left gap only when a unit text precedes it.
            var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            if (unitText != null)
                p.Children.Add(new TextBlock
                {
                    Text = unitText, VerticalAlignment = VerticalAlignment.Center,
                });
            if (hint != null)
                p.Children.Add(Hint(hint, new Thickness(unitText != null ? 8 : 0, 0, 0, 0)));
            side = p;
        }
        // Column 2 stays empty when there's neither a unit nor a hint.
        if (side != null)
            Place(t, side, row, 2);
        return box;
    }

    private static TextBlock Hint(string text, Thickness margin)
    {
        var hint = new TextBlock
        {
            Text = text, FontSize = 11, Margin = margin,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // Hints share the dim text colour used for the tab intro and notes.
        hint.SetResourceReference(TextBlock.ForegroundProperty, "App.TextDim");
        return hint;
    }

    /// <summary>A choice row (e.g. fuel selection).</summary>
    private System.Windows.Controls.ComboBox Choice(CalcTab t, string key, string label,
        string[] options, string def, string? hint = null)
    {
        var row = AddRow(t, label);
        // Choice rows share MakeCombo with Num's unit selectors, so saved selections are restored
        // the same way.
        var combo = MakeCombo(t, key, options, def);
        Place(t, combo, row, 1);
        if (hint != null)
            Place(t, Hint(hint, new Thickness(0)), row, 2);
        // Registering the label is what makes Report list this choice among the choice rows.
        t.Labels[key] = label;
        return combo;
    }

    private System.Windows.Controls.ComboBox MakeCombo(CalcTab t, string key, string[] options, string def)
    {
        var id = $"{t.Id}.{key}";
        var combo = new System.Windows.Controls.ComboBox();
        foreach (var o in options)
            combo.Items.Add(o);
        // A saved selection is used only if it is still among the options. For log channel lists
        // or the units tab's unit list, built for the first category, it may not be, and the
        // default is taken instead.
        var want = Saved.TryGetValue(id, out var s) && options.Contains(s)
            ? s : def;
        // Set before SelectionChanged is hooked, so construction doesn't raise Changed; an item
        // not in the list, such as an empty default, leaves nothing selected.
        combo.SelectedItem = want;
        AutoId.SetId(combo, "Calc." + id);
        combo.SelectionChanged += (_, _) => Changed(t, key);
        t.Fields[id] = combo;
        return combo;
    }

    private void Section(CalcTab t, string title)
    {
        // A bold heading spanning all three columns; it takes a grid row but adds no field or
        // label, so it never appears in Report.
        var row = t.Inputs!.RowDefinitions.Count;
        t.Inputs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 2),
        };
        Grid.SetRow(l, row);
        Grid.SetColumnSpan(l, 3);
        t.Inputs.Children.Add(l);
    }

    /// <summary>
    /// Every input funnels here: OnChanged may rewrite other inputs, then the tab is recomputed. If
    /// OnChanged sets a box without raising _building, that edit runs its own Changed and recompute
    /// first and this one runs after; the density tab raises _building to avoid that.
    /// </summary>
    private void Changed(CalcTab t, string key)
    {
        if (_building)
            return;
        t.OnChanged?.Invoke(t, key);
        Recompute(t);
    }

    // ===== Input readers (null when empty, throws a friendly message) =====

    private static double? Opt(CalcTab t, string key)
    {
        // Null when the key isn't a text box or the box is blank, so optional inputs read as
        // absent.
        if (t.Fields[$"{t.Id}.{key}"] is not TextBox tb)
            return null;
        var text = tb.Text.Trim();
        if (text.Length == 0)
            return null;
        // Invariant culture is tried first, then the user's culture. '1.5' parses invariantly,
        // while '1,5' fails invariantly because Float allows no thousands separator, and is then
        // read as 1.5 under a culture with a decimal comma.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            return v;
        // The message uses the row label when known, else the key; Recompute shows it as the tab's
        // error.
        throw new ArgumentException($"'{t.Labels.GetValueOrDefault(key, key)}' isn't a number.");
    }

    /// <summary>
    /// A blank box gives an 'Enter …' message and a non-number gives Opt's message; both are
    /// ArgumentException, so Recompute catches them.
    /// </summary>
    private static double Req(CalcTab t, string key)
        => Opt(t, key) ?? throw new ArgumentException(
            $"Enter '{t.Labels.GetValueOrDefault(key, key)}'.");

    /// <summary>
    /// Returns an empty string when the key isn't a combo or nothing is selected; the mapping
    /// helpers then fall to their defaults.
    /// </summary>
    private static string Sel(CalcTab t, string key)
        => t.Fields[$"{t.Id}.{key}"] is System.Windows.Controls.ComboBox cb
            ? cb.SelectedItem as string ?? "" : "";

    /// <summary>
    /// Raw trimmed text, for inputs that aren't plain numbers, such as tire sizes and number lists.
    /// </summary>
    private static string Txt(CalcTab t, string key)
        => t.Fields[$"{t.Id}.{key}"] is TextBox tb ? tb.Text.Trim() : "";

    /// <summary>
    /// Does nothing for non-text fields. Setting Text raises TextChanged, so unless _building is
    /// set the field's own Changed runs.
    /// </summary>
    private static void SetText(CalcTab t, string key, string value)
    {
        if (t.Fields[$"{t.Id}.{key}"] is TextBox tb)
            tb.Text = value;
    }

    // ===== Recompute / apply / copy / report =============================

    private void Recompute(CalcTab t)
    {
        Output output;
        try
        {
            // Only ArgumentException counts as an input error. On one, an empty Output replaces
            // the results, the message is shown, and Factor ends up null so the Apply button
            // hides.
            output = t.Compute(t);
            t.Error!.Visibility = Visibility.Collapsed;
        }
        catch (ArgumentException ex)
        {
            output = new Output();
            t.Error!.Text = ex.Message;
            t.Error.Visibility = Visibility.Visible;
        }

        // The results grid is rebuilt from scratch, row definitions included, so rows from a
        // longer earlier result don't linger.
        t.Results!.Children.Clear();
        t.Results.RowDefinitions.Clear();
        foreach (var (label, value, big) in output.Rows)
        {
            var row = t.Results.RowDefinitions.Count;
            t.Results.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A gap keeps its grid row at a fixed 6-pixel height but gets no text blocks, so
            // Report never prints it.
            if (label.Length == 0 && value.Length == 0)
            {
                t.Results.RowDefinitions[row].Height = new GridLength(6);
                continue;
            }
            var l = new TextBlock
            {
                Text = label, Margin = new Thickness(0, 2, 10, 2),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            };
            // Big rows pair a normal-colour label with a large bold accent value; other rows use a
            // dim label and a semi-bold value.
            l.SetResourceReference(TextBlock.ForegroundProperty, big ? "App.Text" : "App.TextDim");
            var v = new TextBlock
            {
                Text = value, Margin = new Thickness(0, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            };
            if (big)
            {
                v.FontSize = 18;
                v.FontWeight = FontWeights.Bold;
                v.SetResourceReference(TextBlock.ForegroundProperty, "App.AccentBlue");
            }
            else
                v.FontWeight = FontWeights.SemiBold;
            Grid.SetRow(l, row);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            t.Results.Children.Add(l);
            t.Results.Children.Add(v);
        }
        // Each note becomes a bulleted line; no notes leaves the block empty.
        t.Notes!.Text = string.Join("\n", output.Notes.Select(n => "• " + n));
        t.Factor = output.Factor;
        // Needs a finite, positive factor. A factor of 0.75 shows an 'Apply ×0.75…' caption, while
        // NaN, infinity, zero or a negative hides the button. Without a view model the button is
        // shown but disabled.
        if (output.Factor is { } f && !double.IsNaN(f) && !double.IsInfinity(f) && f > 0)
        {
            t.Apply!.Content = $"Apply ×{Fmt(f, 4)} to selected map cells"
                             + (output.ApplyWhat.Length > 0 ? $" ({output.ApplyWhat})" : "");
            t.Apply.IsEnabled = _vm != null;
            t.Apply.Visibility = Visibility.Visible;
        }
        else
            t.Apply!.Visibility = Visibility.Collapsed;
    }

    private void ApplyFactor(CalcTab t)
    {
        // Exits silently without a view model or factor. The confirmation shows the change as (f −
        // 1) × 100, so 0.75 is presented as −25.
        if (_vm is null || t.Factor is not { } f)
            return;
        if (MessageBox.Show(this,
                $"Multiply the cells you have selected on the Map View by {Fmt(f, 4)} "
              + $"({Pct((f - 1) * 100)})?\n\n"
              + "Only the selected cells of the editable map change. Edit → Undo reverses it.",
                "Apply to map",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The multiplication is delegated to the view model, which acts on whichever cells are
        // selected in the map view at the time of the click.
        _vm.MultiplySelection(f);
        // The view model's status text is mirrored into this window's status line.
        StatusLine.Text = _vm.StatusText;
    }

    private void CopyResults(CalcTab t)
    {
        try
        {
            // Clipboard access can throw, for instance when another process has the clipboard
            // open; the failure goes to the status line instead of propagating.
            Clipboard.SetText(Report(t));
            StatusLine.Text = "Results copied to the clipboard.";
        }
        catch (Exception ex) { StatusLine.Text = "Couldn't copy: " + ex.Message; }
    }

    /// <summary>Field keys of a tab (short form) — for the automation tool.</summary>
    public IReadOnlyList<string> FieldKeys(string tabId)
        => _tabs.FirstOrDefault(x => string.Equals(x.Id, tabId, StringComparison.OrdinalIgnoreCase))
                ?.Fields.Keys.Select(k => k[(k.IndexOf('.') + 1)..]).ToList() ?? [];

    /// <summary>Set one input of a tab (for the automation tool). Returns an error or null.</summary>
    public string? SetField(string tabId, string key, string value)
    {
        // Tab and field keys match case-insensitively; unknown ones return a message listing the
        // valid choices instead of throwing.
        var t = _tabs.FirstOrDefault(x => string.Equals(x.Id, tabId, StringComparison.OrdinalIgnoreCase));
        if (t is null)
            return $"No tab '{tabId}'. Tabs: {string.Join(", ", TabIds)}.";
        var fieldKey = t.Fields.Keys.FirstOrDefault(k =>
            string.Equals(k, $"{t.Id}.{key}", StringComparison.OrdinalIgnoreCase));
        if (fieldKey is null)
            return $"No field '{key}' on {t.Id}. Fields: {string.Join(", ", FieldKeys(t.Id))}.";
        switch (t.Fields[fieldKey])
        {
            // Setting Text raises TextChanged, so the tab recomputes just as for typed input; the
            // value isn't validated here, and a bad number surfaces as the tab's error.
            case TextBox tb: tb.Text = value; break;
            case System.Windows.Controls.ComboBox cb:
            {
                // Takes the first option equal to the value ignoring case, else the first option
                // that starts with it; 'abs' on the boost tab selects 'Absolute (MAP sensor)'.
                var item = cb.Items.OfType<string>().FirstOrDefault(o =>
                               string.Equals(o, value, StringComparison.OrdinalIgnoreCase))
                           ?? cb.Items.OfType<string>().FirstOrDefault(o =>
                               o.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                if (item is null)
                    return $"'{value}' isn't an option for {key}. Options: "
                         + string.Join(", ", cb.Items.OfType<string>()) + ".";
                cb.SelectedItem = item;
                break;
            }
            default:
                return $"Field '{key}' can't be set.";
        }
        // Null means the value was applied.
        return null;
    }

    /// <summary>A tab's inputs and results as text (for the automation tool).</summary>
    public string Report(string tabId)
    {
        var t = _tabs.FirstOrDefault(x => string.Equals(x.Id, tabId, StringComparison.OrdinalIgnoreCase));
        // An unknown tab id gives an empty report rather than an error.
        return t is null ? "" : Report(t);
    }

    private static string Report(CalcTab t)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"EFI Calculator — {t.Header}");
        // Labels is walked twice so filled-in numeric inputs come first, with their unit appended,
        // and choice rows second; blank boxes are left out.
        foreach (var key in t.Labels.Keys)
        {
            var id = $"{t.Id}.{key}";
            if (t.Fields.TryGetValue(id, out var el) && el is TextBox tb && tb.Text.Trim().Length > 0)
            {
                // The unit combo is found through the value's id plus '.Unit', for example
                // 'injector.OldFlow.Unit', so the defaults print as 'Old injector flow: 600
                // cc/min'.
                var unit = t.Fields.TryGetValue(id + ".Unit", out var u) && u is System.Windows.Controls.ComboBox ucb
                    ? " " + ucb.SelectedItem : "";
                sb.AppendLine($"  {t.Labels[key]}: {tb.Text.Trim()}{unit}");
            }
        }
        foreach (var key in t.Labels.Keys)
        {
            if (t.Fields.TryGetValue($"{t.Id}.{key}", out var el) && el is System.Windows.Controls.ComboBox cb)
                sb.AppendLine($"  {t.Labels[key]}: {cb.SelectedItem}");
        }
        sb.AppendLine("Results:");
        // Results are read back from the rendered grid: each column-0 label is paired with the
        // column-1 text in the same row, so the report matches the screen.
        foreach (var child in t.Results!.Children.OfType<TextBlock>())
        {
            if (Grid.GetColumn(child) != 0) continue;
            var value = t.Results.Children.OfType<TextBlock>()
                .FirstOrDefault(x => Grid.GetColumn(x) == 1 && Grid.GetRow(x) == Grid.GetRow(child));
            sb.AppendLine($"  {child.Text}: {value?.Text}");
        }
        // The current input error, if shown, ends the report.
        if (t.Error!.Visibility == Visibility.Visible)
            sb.AppendLine("  ⚠ " + t.Error.Text);
        return sb.ToString();
    }

    // ===== The tabs =======================================================

    private void BuildTabs()
    {
        // Tabs are built in the same order TabIds lists them; each builder adds its page through
        // NewTab.
        BuildInjectorTab();
        BuildPressureTab();
        BuildDutyTab();
        BuildSizingTab();
        BuildFuelTab();
        BuildAirflowTab();
        BuildDensityTab();
        BuildBoostTab();
        BuildSpeedTab();
        BuildIgnitionTab();
        BuildUnitsTab();
    }

    // --- Injector size -------------------------------------------------

    private void BuildInjectorTab()
    {
        var t = NewTab("injector", "Injector Size",
            "Swapping injectors? Enter the old and new flow ratings (same unit, same test "
          + "pressure). The fuel map multiplier is what keeps fueling the same — it's NOT "
          + "the same number as the flow increase (600 → 800 is +33% flow but −25% pulse width).");
        // Only the old flow has a unit choice. The new flow shares it, as its hint says, and the
        // compute doesn't read the unit selection itself.
        Num(t, "OldFlow", "Old injector flow", "600", null, ["cc/min", "lb/hr"]);
        Num(t, "NewFlow", "New injector flow", "800", null, null, null, "same unit as the old one");
        Section(t, "Fuel pressure also changing? (optional)");
        // Pressures are optional and go to FlowChange as typed; the pressure unit selection isn't
        // read by this compute.
        Num(t, "OldPress", "Old fuel pressure", "", null, PressureUnits);
        Num(t, "NewPress", "New fuel pressure", "", null, null, null, "leave both blank if unchanged");
        Section(t, "Translate one pulse width (optional)");
        Num(t, "DeadTime", "Injector dead time", "", "ms");
        Num(t, "Pw", "Current pulse width", "", "ms");
        t.Compute = c =>
        {
            // The manifold argument is null here; the pressure tab is the one that passes it.
            var result = EfiCalc.FlowChange(Req(c, "OldFlow"), Req(c, "NewFlow"),
                Opt(c, "OldPress"), Opt(c, "NewPress"),
                null, Opt(c, "DeadTime"), Opt(c, "Pw"));
            var o = new Output();
            o.Row("Fuel flow change", Pct(result.FlowChangePct), big: true);
            o.Row("Fuel map multiplier", "× " + Fmt(result.MapMultiplier, 4), big: true);
            o.Row("Fuel map change", Pct(result.MapChangePct));
            // The split into injector and pressure parts appears only when FlowChange returns an
            // old pressure difference.
            if (result.OldDeltaP is not null)
            {
                o.Row("  from injector size", Pct((result.InjectorRatio - 1) * 100));
                o.Row("  from fuel pressure", Pct((result.PressureRatio - 1) * 100));
            }
            if (result.NewPulseWidthMs is { } pw)
                o.Row("New pulse width", Fmt(pw, 4) + " ms  (was " + Fmt(Req(c, "Pw"), 4) + " ms)");
            o.Notes.AddRange(result.Notes);
            // The map multiplier becomes the Apply factor; per the tab's intro, 600 → 800 cc/min
            // means −25% pulse width, which is a factor of 0.75.
            o.Factor = result.MapMultiplier;
            o.ApplyWhat = Pct(result.MapChangePct);
            return o;
        };
    }

    // --- Pressure ------------------------------------------------------

    private void BuildPressureTab()
    {
        var t = NewTab("pressure", "Fuel Pressure",
            "Changing base fuel pressure? Injector flow changes with the SQUARE ROOT of the "
          + "pressure across it, so 43.5 → 58 psi is +15.5% flow, not +33%.");
        Num(t, "OldPress", "Old fuel pressure", "43.5", null, PressureUnits);
        Num(t, "NewPress", "New fuel pressure", "58");
        Num(t, "Manifold", "Manifold pressure (gauge)", "", null, null, null,
            "only for returnless / non-referenced regulators; vacuum is negative");
        Section(t, "Injector flow at these pressures (optional)");
        Num(t, "RatedFlow", "Injector rated flow", "", null, ["cc/min", "lb/hr"]);
        Num(t, "RatedPress", "Rated at pressure", "", null, null, null,
            "same unit as above (e.g. 43.5 psi / 3 bar)");
        t.Compute = c =>
        {
            var oldPress = Req(c, "OldPress");
            var newPress = Req(c, "NewPress");
            var manifold = Opt(c, "Manifold");
            // Passing 1 and 1 as injector flows keeps the injector ratio at 1, so the result
            // reflects the pressure change alone.
            var result = EfiCalc.FlowChange(1, 1, oldPress, newPress,
                manifoldGauge: manifold, null, null);
            // Pressures across the injector are shown in the old pressure's unit, since the new
            // pressure and manifold boxes have no unit choice.
            var unit = Sel(c, "OldPress.Unit");
            var o = new Output();
            o.Row("Fuel flow change", Pct(result.FlowChangePct), big: true);
            o.Row("Fuel map multiplier", "× " + Fmt(result.MapMultiplier, 4), big: true);
            o.Row("Fuel map change", Pct(result.MapChangePct));
            if (manifold is not null)
                o.Row("Pressure across injector",
                    $"{Fmt(result.OldDeltaP!.Value, 4)} → {Fmt(result.NewDeltaP!.Value, 4)} {unit}");
            // A rated flow makes the rated pressure required; flow at each operating point comes
            // from FlowAtPressure with the old and new pressure differences.
            if (Opt(c, "RatedFlow") is { } rated)
            {
                var ratedAt = Req(c, "RatedPress");
                var ratedUnit = Sel(c, "RatedFlow.Unit");
                o.Gap();
                o.Row("Injector flow at old pressure",
                    Fmt(EfiCalc.FlowAtPressure(rated, ratedAt, result.OldDeltaP!.Value), 4) + " " + ratedUnit);
                o.Row("Injector flow at new pressure",
                    Fmt(EfiCalc.FlowAtPressure(rated, ratedAt, result.NewDeltaP!.Value), 4) + " " + ratedUnit);
            }
            o.Notes.Add("A 1:1 manifold-referenced regulator keeps the pressure across the "
                     + "injector constant, so boost/vacuum doesn't matter. A returnless or "
                     + "static regulator doesn't — enter the manifold pressure to see the effect "
                     + "at that load.");
            // With a manifold pressure entered, the first of FlowChange's notes is dropped; all
            // the others are kept.
            o.Notes.AddRange(result.Notes.Skip(manifold is not null ? 1 : 0));
            o.Factor = result.MapMultiplier;
            o.ApplyWhat = Pct(result.MapChangePct);
            return o;
        };
    }

    // --- Duty cycle ----------------------------------------------------

    private static InjectionMode ModeOf(string s) => s switch
    {
        _ when s == ModeNames[1] => InjectionMode.Batch,
        _ when s == ModeNames[2] => InjectionMode.TwoStroke,
        _ => InjectionMode.Sequential,
    };

    private void BuildDutyTab()
    {
        var t = NewTab("duty", "Duty Cycle",
            "How hard are the injectors working? Duty cycle is the share of each engine cycle "
          + "the injector is open. Enter RPM and pulse width — or leave pulse width blank and "
          + "enter a target duty to get the longest usable pulse width.");
        Num(t, "Rpm", "Engine speed", "7000", "RPM");
        Num(t, "Pw", "Injector pulse width", "8", "ms");
        Choice(t, "Mode", "Injection", ModeNames, ModeNames[0]);
        Num(t, "Target", "…or target duty", "", "%", null, null, "used when pulse width is blank");
        t.Compute = c =>
        {
            // A typed pulse width takes priority: the target duty is read only when the pulse
            // width is blank, and with both blank the tab reports an error.
            var pw = Opt(c, "Pw");
            var target = pw is null ? Opt(c, "Target") : null;
            if (pw is null && target is null)
                throw new ArgumentException("Enter a pulse width or a target duty.");
            var result = EfiCalc.Duty(Req(c, "Rpm"), pw, target, ModeOf(Sel(c, "Mode")));
            var o = new Output();
            // The big row is the duty when a pulse width was given, otherwise the pulse width for
            // the target duty.
            if (pw is not null)
                o.Row("Injector duty cycle", Fmt(result.DutyPct!.Value, 3) + " %", big: true);
            else
                o.Row("Pulse width for that duty", Fmt(result.PulseWidthMs!.Value, 4) + " ms", big: true);
            o.Row("Time per injection cycle (100%)", Fmt(result.CycleTimeMs, 4) + " ms");
            o.Row("Pulse width at 80% / 85% / 90%",
                $"{Fmt(result.Pw80Ms, 4)} / {Fmt(result.Pw85Ms, 4)} / {Fmt(result.Pw90Ms, 4)} ms");
            o.Notes.AddRange(result.Notes);
            return o;
        };
    }

    // --- Injector & pump sizing ----------------------------------------

    private void BuildSizingTab()
    {
        var t = NewTab("sizing", "Injector & Pump Sizing",
            "What injectors and fuel pump does a power goal need? Uses crank HP and BSFC "
          + "(pounds of fuel per HP per hour). Picking a fuel fills in a typical BSFC — raise "
          + "it for boosted engines.");
        Num(t, "Hp", "Target power (crank)", "500", "hp");
        Choice(t, "Fuel", "Fuel", FuelNames(withBlend: false), Fuels[0].Name);
        Num(t, "Bsfc", "BSFC", "0.5", "lb/hp·hr");
        Num(t, "Count", "Number of injectors", "8");
        Num(t, "Duty", "Max injector duty", "80", "%");
        Num(t, "Margin", "Fuel pump safety margin", "20", "%");
        Section(t, "Check injectors you already have (optional)");
        Num(t, "Existing", "Existing injector flow", "", "cc/min");
        // Picking a fuel overwrites the BSFC box with that fuel's typical value; a typed BSFC
        // stays until the fuel changes again.
        t.OnChanged = (c, key) =>
        {
            if (key == "Fuel")
                SetText(c, "Bsfc", Fmt(FuelByName(Sel(c, "Fuel")).TypicalBsfc, 3));
        };
        t.Compute = c =>
        {
            var fuel = FuelByName(Sel(c, "Fuel"));
            // The injector count is rounded to a whole number, so 7.6 becomes 8; a blank pump
            // margin counts as 0, while the other inputs are required.
            var injector = EfiCalc.InjectorSize(
                Req(c, "Hp"), Req(c, "Bsfc"), (int)Math.Round(Req(c, "Count")),
                Req(c, "Duty"), fuel.Density, Opt(c, "Existing"));
            var pump = EfiCalc.FuelPump(Req(c, "Hp"), Req(c, "Bsfc"), fuel.Density,
                Opt(c, "Margin") ?? 0);
            var o = new Output();
            o.Row("Injector size needed (each)", Fmt(injector.CcPerMinEach, 3) + " cc/min", big: true);
            // An empty label makes this read as a continuation of the cc/min figure above.
            o.Row("", "= " + Fmt(injector.LbPerHrEach, 3) + " lb/hr");
            o.Row("Total fuel at full power", Fmt(injector.TotalLbPerHr, 3) + " lb/hr");
            if (injector.HpSupported is { } hp)
                o.Row("Power your existing injectors support", Fmt(hp, 3) + " hp", big: true);
            o.Gap();
            o.Row("Fuel pump flow needed",
                Fmt(pump.LitersPerHrWithMargin, 3) + " L/h  (" + Fmt(pump.GallonsPerHrWithMargin, 3) + " gal/h)", big: true);
            o.Row("  without margin",
                Fmt(pump.LitersPerHr, 3) + " L/h  (" + Fmt(pump.GallonsPerHr, 3) + " gal/h)");
            o.Notes.AddRange(injector.Notes);
            o.Notes.AddRange(pump.Notes);
            return o;
        };
    }

    // --- Fuel & AFR ----------------------------------------------------

    private void BuildFuelTab()
    {
        var t = NewTab("fuel", "Fuel & AFR",
            "Convert lambda ↔ AFR for any fuel, and see how much more (or less) fuel you need "
          + "when switching fuels. Lambda is the same mixture on every fuel; the AFR number isn't.");
        Num(t, "Value", "Mixture", "12.5", null, ["AFR", "Lambda"], null,
            "AFR is on the 'from' fuel");
        // The default from and to fuels are the second and third entries of Fuels; the blend entry
        // is offered on both sides.
        Choice(t, "From", "From fuel", FuelNames(withBlend: true), Fuels[1].Name);
        Num(t, "FromE", "  ethanol % (blend only)", "", null, null, null);
        Choice(t, "To", "To fuel", FuelNames(withBlend: true), Fuels[2].Name);
        Num(t, "ToE", "  ethanol % (blend only)", "", null, null, null, "e.g. 70 for a measured E70");
        t.Compute = c =>
        {
            // Both fuels are resolved before the mixture is read, so a bad blend percentage is the
            // error shown first.
            var from = FuelSpec(c, "From", "FromE");
            var to = FuelSpec(c, "To", "ToE");
            var value = Req(c, "Value");
            if (value <= 0)
                throw new ArgumentException("Mixture must be greater than zero.");
            var inLambda = Sel(c, "Value.Unit") == "Lambda";
            // Lambda is the common measure: an AFR is divided by the from-fuel's stoich, so 12.5
            // on a stoich of 14.7 gives lambda ≈ 0.850, and multiplying back gives the AFR passed
            // to FuelSwitch.
            var lambda = inLambda ? value : value / from.Stoich;
            var result = EfiCalc.FuelSwitch(
                from.Stoich, from.Density, from.Name,
                to.Stoich, to.Density, to.Name,
                currentAfr: lambda * from.Stoich);
            var o = new Output();
            o.Row("Lambda", Fmt(lambda, 3), big: true);
            o.Row($"AFR on {from.Name} (stoich {Fmt(from.Stoich, 3)})",
                Fmt(lambda * from.Stoich, 3));
            o.Row($"AFR on {to.Name} (stoich {Fmt(to.Stoich, 3)})",
                Fmt(result.TargetAfrOnNewFuel, 3), big: true);
            o.Gap();
            o.Row($"Switching {from.Name} → {to.Name}", "");
            o.Row("  fuel mass needed", Pct(result.FuelMassChangePct));
            o.Row("  fuel volume needed", Pct(result.FuelVolumeChangePct));
            o.Row("Fuel map multiplier", "× " + Fmt(result.MapMultiplier, 4), big: true);
            o.Gap();
            o.Row("Same lambda on other fuels",
                string.Join("   ", Fuels.Select(f => f.Id + ": " + Fmt(lambda * f.Stoich, 3))));
            o.Notes.AddRange(result.Notes);
            // A multiplier within 1e-9 of 1, as with the same fuel on both sides, leaves Factor
            // null so no Apply button appears.
            o.Factor = Math.Abs(result.MapMultiplier - 1) < 1e-9 ? null : result.MapMultiplier;
            o.ApplyWhat = Pct(result.MapChangePct);
            return o;
        };
    }

    // --- Airflow & VE --------------------------------------------------

    private void BuildAirflowTab()
    {
        var t = NewTab("airflow", "Airflow & VE",
            "How much air (and so fuel and power) an engine moves at a given RPM, VE and "
          + "manifold pressure. Handy for sanity-checking a VE map or a power goal.");
        Num(t, "Disp", "Displacement", "5.7", null, ["L", "cc", "ci"]);
        Choice(t, "Cycle", "Engine type", ["4-stroke", "2-stroke"], "4-stroke");
        Num(t, "Rpm", "Engine speed", "6000", "RPM");
        Num(t, "Ve", "Volumetric efficiency", "90", "%");
        Num(t, "Map", "Manifold pressure (absolute)", "100", null, ["kPa", "psi", "bar", "inHg"], null,
            "MAP sensor reading");
        Num(t, "Iat", "Intake air temperature", "30", null, ["°C", "°F"]);
        Choice(t, "Fuel", "Fuel", FuelNames(false), Fuels[0].Name);
        Num(t, "Afr", "Target AFR", "12.5");
        Num(t, "Bsfc", "BSFC", "0.5", "lb/hp·hr");
        Section(t, "Injector check (optional)");
        Num(t, "Count", "Number of injectors", "");
        Num(t, "Duty", "Max injector duty", "80", "%");
        // Picking a fuel fills its typical BSFC and an AFR of 85% of stoich; a stoich of 14.7
        // gives 12.495, the lambda 0.85 the default AFR stands for.
        t.OnChanged = (c, key) =>
        {
            if (key == "Fuel")
            {
                var fuel = FuelByName(Sel(c, "Fuel"));
                SetText(c, "Bsfc", Fmt(fuel.TypicalBsfc, 3));
                SetText(c, "Afr", Fmt(fuel.Stoich * 0.85, 3));
            }
        };
        t.Compute = c =>
        {
            var fuel = FuelByName(Sel(c, "Fuel"));
            // Displacement, manifold pressure and intake temperature are brought to litres, kPa
            // and °C before EfiCalc.Airflow, so any offered unit works.
            var disp = To(Req(c, "Disp"), "volume", Sel(c, "Disp.Unit"), "L");
            var map = To(Req(c, "Map"), "pressure", Sel(c, "Map.Unit"), "kPa");
            var iat = To(Req(c, "Iat"), "temperature", Sel(c, "Iat.Unit"), "°C");
            var result = EfiCalc.Airflow(disp, Req(c, "Rpm"), Req(c, "Ve"),
                map, iat, Req(c, "Afr"), Req(c, "Bsfc"), fuel.Density,
                twoStroke: Sel(c, "Cycle") == "2-stroke");
            var o = new Output();
            o.Row("Airflow", Fmt(result.LbPerMin, 3) + " lb/min", big: true);
            o.Row("", $"= {Fmt(result.GramsPerSec, 4)} g/s  ·  {Fmt(result.Cfm, 4)} CFM");
            o.Row("Air density in the manifold", Fmt(result.AirDensityKgM3, 3) + " kg/m³");
            o.Row("Fuel needed", Fmt(result.FuelLbPerHr, 4) + " lb/hr  ("
                  + Fmt(result.FuelCcPerMin, 4) + " cc/min total)");
            o.Row("Estimated power (crank)", Fmt(result.EstimatedHp, 3) + " hp", big: true);
            // The injector check runs only for a positive count. Duty is entered in percent, so
            // 480 cc/min total over 8 injectors at 80% needs 480 ÷ 8 ÷ 0.8 = 75 cc/min each.
            if (Opt(c, "Count") is { } count && count > 0)
            {
                var duty = Req(c, "Duty") / 100;
                // Zero or negative duty is rejected before it reaches the division.
                if (duty <= 0)
                    throw new ArgumentException("Max injector duty must be greater than zero.");
                o.Row("Injector size needed (each)",
                    Fmt(result.FuelCcPerMin / count / duty, 3) + " cc/min  ("
                    + Fmt(result.FuelLbPerHr / count / duty, 3) + " lb/hr)");
            }
            o.Notes.AddRange(result.Notes);
            return o;
        };
    }

    // --- Air density ----------------------------------------------------

    /// <summary>Numbers typed as a list (IAT comp table), any unit:
    /// "-20, -10, 0, 21.1, 37.8" or one per line.</summary>
    private static List<double> ParseNumberList(string text, string what)
    {
        var list = new List<double>();
        // Comma, semicolon, space and tab all separate values, and parsing is invariant-culture
        // only, so '21,1' reads as the two values 21 and 1 rather than 21.1. Empty text gives an
        // empty list.
        foreach (var piece in text.Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // The first piece that doesn't parse aborts the whole list with a message naming the
            // table.
            if (!double.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                throw new ArgumentException($"'{piece}' in the {what} isn't a number.");
            list.Add(v);
        }
        return list;
    }
    private void BuildDensityTab()
    {
        var t = NewTab("density", "Air Density",
            "How much fueling changes when the air gets hotter, colder, higher up (lower barometer) "
          + "or more humid than the day your tune was made on. The fuel needed for the same lambda "
          + "follows the density of the oxygen-carrying air. Use it to set up IAT and baro comp "
          + "tables, or to see whether a lean/rich problem is just the weather.");
        Section(t, "Reference day (what the base tune is made for)");
        Num(t, "RefTemp", "Reference air temperature", "20", null, ["°C", "°F"], null, "20 °C = 68 °F");
        // The reference barometer's unit also governs Baro and BaroBins, just as the reference
        // temperature's unit governs Temp and IatBins.
        Num(t, "RefBaro", "Reference barometer", "100", null, BaroUnits, null,
            "≈ sea level (standard is 101.3 kPa)");
        Num(t, "RefRh", "Reference humidity", "", "%", null, null, "blank = dry air");
        Section(t, "Actual conditions");
        Num(t, "Temp", "Air temperature (IAT)", "35", null, null, null, "same unit as the reference");
        Num(t, "Baro", "Barometer (station pressure)", "100", null, null, null,
            "same unit; NOT the weather report's sea-level value");
        Num(t, "Alt", "…or altitude", "", null, ["ft", "m"], null, "used when the barometer is blank");
        Num(t, "Rh", "Humidity", "", "%", null, null, "blank = same as the reference");
        Section(t, "Correction");
        Num(t, "Pct", "Use % of the theoretical correction", "100", "%", null, null,
            "IAT comp often 60–90% (charge heating)");
        Num(t, "Mix", "Mixture on the reference day (optional)", "", null, ["AFR", "Lambda"], null,
            "shows what it becomes uncorrected");
        Section(t, "Comp tables (optional — type your ECU's bins)");
        Num(t, "IatBins", "IAT table points", "", null, null, null,
            "blank = −20…70 °C / 0…160 °F; reference unit");
        Num(t, "BaroBins", "Baro table points", "", null, null, null,
            "blank = 70…105 kPa; reference unit");

        // Changing a reference unit converts the typed values to the new unit.
        var lastTu = Sel(t, "RefTemp.Unit");
        var lastPu = Sel(t, "RefBaro.Unit");
        t.OnChanged = (c, key) =>
        {
            // _building is raised so rewriting boxes doesn't recompute once per box; Changed
            // recomputes once afterwards, and the earlier value is restored rather than cleared.
            var building = _building;
            _building = true;
            if (key == "RefTemp.Unit" && Sel(c, key) is { } tu && tu != lastTu)
            {
                // Switching °C to °F rewrites 20 as 68 and 35 as 95 in place, and converts every
                // IAT table point as well.
                Conv(["RefTemp", "Temp", "IatBins"], "temperature", lastTu, tu, 4);
                lastTu = tu;
            }
            else if (key == "RefBaro.Unit" && Sel(c, key) is { } pu && pu != lastPu)
            {
                Conv(["RefBaro", "Baro", "BaroBins"], "pressure", lastPu, pu, 5);
                lastPu = pu;
            }
            _building = building;

            // Rewrites each box's numbers from one unit to another.
            void Conv(string[] keys, string cat, string from, string to, int sig)
            {
                foreach (var field in keys)
                {
                    var txt = Txt(c, field);
                    if (txt.Length == 0)
                        continue;
                    try
                    {
                        // Each converted value has any comma stripped because ParseNumberList
                        // treats a comma as a separator; the list is rejoined with ', ', and a box
                        // that doesn't parse is left as typed.
                        var vals = ParseNumberList(txt, field).Select(v => Fmt(To(v, cat, from, to), sig).Replace(",", ""));
                        SetText(c, field, string.Join(", ", vals));
                    }
                    catch (ArgumentException) { /* partial entry — leave it */ }
                }
            }
        };
        t.Compute = c =>
        {
            // All temperatures and pressures on this tab use the reference units. Tc and Kp
            // convert inputs to °C and kPa for EfiCalc, and Tr and Pr convert back for display,
            // with Pr adding kPa when another unit is picked.
            var tu = Sel(c, "RefTemp.Unit");
            var pu = Sel(c, "RefBaro.Unit");
            double Tc(double v) => To(v, "temperature", tu, "°C");
            double Kp(double v) => To(v, "pressure", pu, "kPa");
            string Tr(double tc) => Fmt(To(tc, "temperature", "°C", tu), 4) + " " + tu;
            string Pr(double kpa) => pu == "kPa"
                ? Fmt(kpa, 4) + " kPa"
                : $"{Fmt(To(kpa, "pressure", "kPa", pu), 4)} {pu} ({Fmt(kpa, 4)} kPa)";

            var refTemp = Tc(Req(c, "RefTemp"));
            var refBaro = Kp(Req(c, "RefBaro"));
            var refRh = Opt(c, "RefRh") ?? 0;
            var actTemp = Tc(Req(c, "Temp"));
            // The actual barometer comes from the typed value, else from the altitude converted to
            // metres (1000 ft becomes 304.8 m), else the tab reports an error.
            var actBaro = Opt(c, "Baro") is { } b ? Kp(b)
                : Opt(c, "Alt") is { } alt ? EfiCalc.BaroAtAltitudeKpa(To(alt, "length", Sel(c, "Alt.Unit"), "m"))
                : throw new ArgumentException("Enter the barometer or an altitude.");
            // A blank actual humidity means the same as the reference, a blank reference humidity
            // means dry (0), and a blank correction share means 100%.
            var actRh = Opt(c, "Rh") ?? refRh;
            var pct = Opt(c, "Pct") ?? 100;
            var mix = Opt(c, "Mix");
            // The pattern is false for null, so only an entered zero or negative mixture is
            // rejected.
            if (mix is <= 0)
                throw new ArgumentException("The reference mixture must be greater than zero.");

            var r = EfiCalc.AirDensity(refTemp, refBaro, actTemp, actBaro, refRh, actRh, pct, mix);
            var o = new Output();
            o.Row("Fuel multiplier (theory)", "× " + Fmt(r.FuelMultiplier, 4), big: true);
            o.Row("Fuel change (theory)", Pct(r.FuelChangePct), big: true);
            // The share-of-theory row appears only when the percentage isn't 100.
            if (Math.Abs(pct - 100) > 1e-9)
                o.Row($"Fuel multiplier at {Fmt(pct, 3)}% of theory",
                    $"× {Fmt(r.AppliedMultiplier, 4)}  ({Pct(r.AppliedChangePct)})", big: true);
            o.Row("  from temperature", Pct((r.TempFactor - 1) * 100));
            o.Row("  from barometer", Pct((r.PressureFactor - 1) * 100));
            // The humidity part is listed only when either humidity is above zero.
            if (refRh > 0 || actRh > 0)
                o.Row("  from humidity", Pct((r.HumidityFactor - 1) * 100));
            // Shifts under 0.05% read as 'no change'; otherwise the sign picks LEAN (positive) or
            // rich, and the row turns big from 3% lean.
            o.Row("If the ECU does NOT correct",
                Math.Abs(r.UncorrectedLeanPct) < 0.05
                    ? "no change"
                    : "runs " + Fmt(Math.Abs(r.UncorrectedLeanPct), 3) + "% " + (r.UncorrectedLeanPct > 0 ? "LEAN" : "rich"),
                big: r.UncorrectedLeanPct >= 3);
            if (mix is { } m)
            {
                var unit = Sel(c, "Mix.Unit");
                // The uncorrected mixture scales by DensityRatio, so lambda 0.85 with a ratio of
                // 1.05 becomes 0.8925.
                o.Row($"  mixture {Fmt(m, 4)} {unit} becomes", Fmt(m * r.DensityRatio, 4) + " " + unit);
            }
            o.Gap();
            o.Row("Air density", Fmt(r.Reference.DensityKgM3, 4) + " → " + Fmt(r.Actual.DensityKgM3, 4) + " kg/m³");
            // Density altitude arrives in metres; dividing by 0.3048 gives feet, so 1000 m shows
            // as about 3281 ft.
            o.Row("Density altitude", $"{Fmt(r.Reference.DensityAltitudeM / 0.3048, 4)} → "
                + $"{Fmt(r.Actual.DensityAltitudeM / 0.3048, 4)} ft  "
                + $"({Fmt(r.Reference.DensityAltitudeM, 4)} → {Fmt(r.Actual.DensityAltitudeM, 4)} m)");
            // The derived barometer is shown only when it came from the altitude.
            if (Opt(c, "Baro") is null)
                o.Row("Barometer from altitude", Pr(actBaro));
            o.Row("Expected N/A power change", Pct(r.PowerChangePct));

            // Typed IAT points are in the reference unit and converted to °C; blank uses the
            // default points for that unit, so the row labels come out as round numbers in the
            // unit shown.
            var iatBins = Txt(c, "IatBins").Length > 0
                ? ParseNumberList(Txt(c, "IatBins"), "IAT table points").Select(Tc).ToList()
                : (tu == "°F" ? EfiCalc.DefaultIatPointsF.Select(Tc).ToList()
                             : EfiCalc.DefaultIatPointsC.ToList());
            // Table cells show the applied multiplier, plus theory beside it when the share isn't
            // 100%, otherwise the theory multiplier alone.
            string AppliedText(AirCompRow x) => Math.Abs(pct - 100) > 1e-9
                ? $"× {Fmt(x.AppliedMultiplier, 4)}  ({Pct(x.AppliedChangePct)})   theory × {Fmt(x.Multiplier, 4)}"
                : $"× {Fmt(x.Multiplier, 4)}  ({Pct(x.AppliedChangePct)})";
            var iatRows = EfiCalc.IatCompTable(refTemp, refBaro, iatBins, pct, refRh);
            o.Gap();
            o.Row("IAT comp table — barometer " + Pr(refBaro), "");
            foreach (var row in iatRows)
                o.Row("  " + Tr(row.Value), AppliedText(row));

            // Baro points work the same way, in the reference pressure unit, with kPa defaults.
            var baroBins = Txt(c, "BaroBins").Length > 0
                ? ParseNumberList(Txt(c, "BaroBins"), "baro table points").Select(Kp).ToList()
                : EfiCalc.DefaultBaroPointsKpa.ToList();
            var baroRows = EfiCalc.BaroCompTable(refTemp, refBaro, baroBins, pct, refRh);
            o.Gap();
            o.Row("Baro comp table — air " + Tr(refTemp), "");
            foreach (var row in baroRows)
                o.Row("  " + Pr(row.Value), AppliedText(row));

            // Warnings come first, each prefixed with ⚠, then the general notes.
            o.Notes.AddRange(r.Warnings.Select(w => "⚠ " + w));
            o.Notes.AddRange(r.Notes);
            // The applied multiplier, not the theoretical one, is what Apply uses; a value within
            // 1e-9 of 1 hides the button.
            o.Factor = Math.Abs(r.AppliedMultiplier - 1) < 1e-9 ? null : r.AppliedMultiplier;
            o.ApplyWhat = Pct(r.AppliedChangePct);
            return o;
        };
    }

    // --- Boost & altitude ----------------------------------------------

    private void BuildBoostTab()
    {
        var t = NewTab("boost", "Boost & Altitude",
            "Convert boost-gauge pressure ↔ absolute (MAP sensor) pressure and get the "
          + "compressor pressure ratio. Barometric pressure comes from your altitude unless "
          + "you enter a measured one.");
        Num(t, "Press", "Pressure", "15", null, PressureUnits);
        Choice(t, "Kind", "That pressure is", ["Gauge (boost gauge)", "Absolute (MAP sensor)"],
            "Gauge (boost gauge)");
        Num(t, "Alt", "Altitude", "0", null, ["ft", "m"]);
        Num(t, "Baro", "…or measured barometer", "", null, null, null,
            "same unit as the pressure; overrides altitude");
        t.Compute = c =>
        {
            var pressUnit = Sel(c, "Press.Unit");
            var pressKpa = To(Req(c, "Press"), "pressure", pressUnit, "kPa");
            // A measured barometer is read in the pressure's own unit and overrides the altitude;
            // only without it is the altitude required.
            var baroKpa = Opt(c, "Baro") is { } baro
                ? To(baro, "pressure", pressUnit, "kPa")
                : EfiCalc.BaroAtAltitudeKpa(
                    To(Req(c, "Alt"), "length", Sel(c, "Alt.Unit"), "m"));
            // The choice is tested by its 'Absolute' prefix; anything else counts as gauge.
            var result = EfiCalc.Boost(pressKpa, Sel(c, "Kind").StartsWith("Absolute"), baroKpa);
            var o = new Output();
            o.Row("Pressure ratio", Fmt(result.PressureRatio, 3) + " : 1", big: true);
            o.Row("Absolute (MAP)", KpaAll(result.AbsoluteKpa), big: true);
            o.Row("Gauge (boost)", KpaAll(result.GaugeKpa));
            o.Row("Barometric", KpaAll(result.BaroKpa));
            o.Notes.AddRange(result.Notes);
            return o;
        };
    }

    /// <summary>
    /// Used for the density tab's reference barometer, which also offers mbar; PressureUnits serves
    /// the other tabs and KpaAll.
    /// </summary>
    private static readonly string[] BaroUnits = ["kPa", "inHg", "psi", "mbar", "bar"];

    /// <summary>One kPa value in every pressure unit, for the boost read-outs.</summary>
    internal static string KpaAll(double kpa)
        => string.Join("  ·  ", PressureUnits.Select(u =>
            Fmt(To(kpa, "pressure", "kPa", u), 4) + " " + u));

    // --- Speed & gearing -------------------------------------------------

    private void BuildSpeedTab()
    {
        var t = NewTab("speed", "Speed & Gearing",
            "Road speed from RPM and gearing — cars (gear × final drive) or bikes (primary × "
          + "gear × rear÷front sprocket). Tire size can be a diameter in inches or a size like "
          + "245/40R18 or 190/55ZR17.");
        Num(t, "Rpm", "Engine speed", "6000", "RPM");
        Num(t, "Gear", "Gear ratio", "1.00");
        Num(t, "Final", "Final drive ratio", "3.73");
        Num(t, "Front", "…or front sprocket", "", "teeth", null, null,
            "chain drive: with rear, replaces final drive");
        Num(t, "Rear", "   rear sprocket", "", "teeth");
        Num(t, "Primary", "Primary ratio", "1.00", null, null, null, "bikes; 1 for cars");
        Num(t, "Tire", "Tire", "26.0", null, null, null, "diameter in inches, or 245/40R18");
        Num(t, "Target", "RPM at speed (optional)", "", null, ["mph", "km/h"]);
        t.Compute = c =>
        {
            var final = Req(c, "Final");
            // With both sprockets entered, rear ÷ front replaces the final drive, so 42 ÷ 15 gives
            // 2.8; Final is still read first with Req, so it can't be blank even then.
            if (Opt(c, "Front") is { } front && Opt(c, "Rear") is { } rear)
            {
                if (front <= 0)
                    throw new ArgumentException("Front sprocket must be greater than zero.");
                final = rear / front;
            }
            // The tire text goes to ParseTireDiameterIn unconverted, so it may be a plain diameter
            // or a size string.
            var tire = EfiCalc.ParseTireDiameterIn(Txt(c, "Tire"));
            var target = Opt(c, "Target");
            var kmh = Sel(c, "Target.Unit") == "km/h";
            // The target speed is handed over in mph: km/h is divided by 1.609344, so 100 km/h
            // becomes about 62.14 mph, while the result row shows the speed as typed.
            var targetMph = target is null ? null
                : kmh ? target / 1.609344 : target;
            // A blank primary ratio counts as 1.
            var result = EfiCalc.Speed(Req(c, "Rpm"), Req(c, "Gear"), final,
                Opt(c, "Primary") ?? 1, tire, targetMph);
            var o = new Output();
            o.Row("Road speed",
                Fmt(result.Mph, 4) + " mph  ·  " + Fmt(result.Kmh, 4) + " km/h", big: true);
            o.Row("Overall ratio", Fmt(result.OverallRatio, 4) + " : 1");
            // Inches × 25.4 gives millimetres, so 26 in shows as 660.4 mm.
            o.Row("Tire diameter",
                Fmt(result.TireDiameterIn, 4) + " in  (" + Fmt(result.TireDiameterIn * 25.4, 4) + " mm)");
            if (result.RpmAtTargetSpeed is { } rpm)
                o.Row("RPM at " + Fmt(target!.Value, 4) + " " + (kmh ? "km/h" : "mph"),
                    Fmt(rpm, 4), big: true);
            o.Notes.Add("Ignores tire growth and slip — real speed at high RPM is usually a "
                      + "little higher (growth) on drag tires, lower under wheelspin.");
            return o;
        };
    }

    // --- Ignition & electrical -------------------------------------------

    private static SparkMode SparkOf(string s) => s switch
    {
        _ when s == SparkNames[1] => SparkMode.WastedSpark,
        _ when s == SparkNames[2] => SparkMode.Distributor,
        _ when s == SparkNames[3] => SparkMode.TwoStroke,
        _ => SparkMode.CoilOnPlug,
    };

    /// <summary>
    /// SparkOf maps these by position, with coil-on-plug for anything unmatched, so the order must
    /// stay in step with it.
    /// </summary>
    private static readonly string[] SparkNames =
        ["Coil-on-plug (4-stroke)", "Wasted spark", "Single coil + distributor", "2-stroke (coil per cylinder)"];
    /// <summary>
    /// The second entry sets CoilAmpsIsPeak in SpecOf; the first treats the typed current as
    /// constant while charging.
    /// </summary>
    private static readonly string[] CoilAmpKinds =
        ["Constant while charging (worst case)", "Peak at end of dwell (ramp)"];
    /// <summary>
    /// The first entry selects the saturated drive in SpecOf, which reads Ohms; the second reads
    /// the peak and hold currents instead.
    /// </summary>
    private static readonly string[] InjDrives =
        ["Saturated / high-impedance", "Peak & hold / low-impedance"];

    /// <summary>
    /// Uses the same separators as ParseNumberList, but every value must also be positive, so
    /// '3000, 0' fails at '0'.
    /// </summary>
    private static IEnumerable<double> ParseRpmList(string text)
    {
        var list = new List<double>();
        foreach (var piece in text.Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!double.TryParse(piece, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v <= 0)
                throw new ArgumentException($"'{piece}' in the RPM list isn't a positive number.");
            list.Add(v);
        }
        return list;
    }

    private ElectricalSpec SpecOf(CalcTab c)
    {
        // Cylinders and injector count are rounded to integers; a blank injector count means 0,
        // which leaves injectors out.
        var cyl = (int)Math.Round(Req(c, "Cyl"));
        var count = (int)Math.Round(Opt(c, "InjCount") ?? 0);
        var sat = Sel(c, "Drive") == InjDrives[0];
        var withInjectors = count > 0;
        // Injector inputs are required only when injectors are counted: saturated drives read Ohms
        // (12 when none are counted), peak & hold drives read PeakA, PeakMs and HoldA, and other
        // cases use 0. A typed pulse width makes the duty ignored; blank fan duty counts as 100%,
        // blank fan or other current as 0.
        return new ElectricalSpec
        {
            DwellMs = Req(c, "Dwell"),
            CoilAmps = Req(c, "CoilAmps"),
            CoilAmpsIsPeak = Sel(c, "CoilAmps.Unit") == CoilAmpKinds[1],
            Spark = SparkOf(Sel(c, "Spark")),
            Cylinders = cyl,
            Volts = Req(c, "Volts"),
            Injectors = count,
            Injection = ModeOf(Sel(c, "InjMode")),
            InjPulseMs = Opt(c, "InjPw"),
            InjDutyPct = Opt(c, "InjPw") is not null ? null : Opt(c, "InjDuty"),
            InjOhms = sat ? (withInjectors ? Req(c, "Ohms") : 12) : null,
            InjPeakAmps = sat || !withInjectors ? 0 : Req(c, "PeakA"),
            InjPeakMs = sat || !withInjectors ? 0 : Req(c, "PeakMs"),
            InjHoldAmps = sat || !withInjectors ? 0 : Req(c, "HoldA"),
            FanAmps = Opt(c, "FanA") ?? 0,
            FanDutyPct = Opt(c, "FanDuty") ?? 100,
            OtherAmps = Opt(c, "Other") ?? 0,
        };
    }

    /// <summary>Numeric log channels the tab's per-RPM binning could follow, None first.</summary>
    private string[] ChannelChoices()
        => [NoChannel, .. (_vm?.AvailableFields ?? []).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Bins without samples are skipped, and among the rest the RPM key closest to the request
    /// wins, so bins at 3000 and 6000 with 4000 asked give the 3000 bin.
    /// </summary>
    private static LogInputs? NearestBin(Dictionary<double, LogInputs> bins, double rpm)
        => bins.Where(kv => kv.Value.Samples > 0)
               .OrderBy(kv => Math.Abs(kv.Key - rpm))
               .FirstOrDefault().Value;  // null when the bins are empty

    private void BuildIgnitionTab()
    {
        var t = NewTab("ignition", "Ignition & Electrical",
            "How much current, power and battery the ignition coils (plus injectors, fan and "
          + "other loads) use at different RPM, for a run, and over the whole loaded log. A coil "
          + "only draws while it charges (the dwell): average current = charging current × dwell "
          + "÷ time between sparks. Anything your log records can come straight from it — pick the "
          + "channel under the value; typed values cover the rest.");
        Section(t, "Engine speed");
        Num(t, "Rpms", "RPMs to show", "3000, 6000, 10000, 14000, 17000", null, null, null,
            "comma-separated");
        // Each log channel combo lists NoChannel first and then the log's fields; a picked channel
        // feeds the value above it only when the RPM channel is picked too.
        Choice(t, "LogRpm", "   ↳ RPM channel in the log", ChannelChoices(), NoChannel,
            "pick it to use log values below");
        Section(t, "Ignition coils");
        Num(t, "Dwell", "Coil dwell (charge time)", "1.2", "ms");
        Choice(t, "LogDwell", "   ↳ or from log channel", ChannelChoices(), NoChannel, "ms (µs/s headers are converted)");
        Num(t, "CoilAmps", "Coil current while charging (A)", "8", null, CoilAmpKinds);
        Choice(t, "Spark", "Ignition type", SparkNames, SparkNames[0]);
        Num(t, "Cyl", "Cylinders", "4");
        Num(t, "Volts", "Battery / system voltage", "13.5", "V");
        Choice(t, "LogV", "   ↳ or from log channel", ChannelChoices(), NoChannel);
        Section(t, "Injectors (optional)");
        Num(t, "InjCount", "Number of injectors", "", null, null, null, "blank = leave injectors out");
        Choice(t, "InjMode", "Injection", ModeNames, ModeNames[0]);
        Num(t, "InjPw", "Injector pulse width (on-time)", "", "ms", null, null, "or a duty below");
        Choice(t, "LogPw", "   ↳ or from log channel", ChannelChoices(), NoChannel, "ms (µs/s headers are converted)");
        Num(t, "InjDuty", "…or injector duty", "", "%");
        Choice(t, "LogDuty", "   ↳ or from log channel", ChannelChoices(), NoChannel, "0–100%");
        Choice(t, "Drive", "Injector drive", InjDrives, InjDrives[0]);
        Num(t, "Ohms", "Injector resistance (saturated)", "12", "Ω");
        Num(t, "PeakA", "Peak current (peak & hold)", "4", "A");
        Num(t, "PeakMs", "Peak time (peak & hold)", "1", "ms");
        Num(t, "HoldA", "Hold current (peak & hold)", "1", "A");
        Section(t, "Fan (optional)");
        Num(t, "FanA", "Fan current while on", "", "A", null, null, "all fans together");
        Num(t, "FanDuty", "Fan on-time", "100", "%", null, null, "share of the time it's on");
        Choice(t, "LogFan", "   ↳ or fan on/off channel", ChannelChoices(), NoChannel, "on = above 0");
        Section(t, "Other loads (optional)");
        Num(t, "Other", "Other current draw", "", "A", null, null,
            "anything else: fuel pump, ECU, logger, lights, radio…");
        Section(t, "Battery budget (optional)");
        Num(t, "Minutes", "Run length", "", "min", null, null, "blank = the log's engine-running time");
        Num(t, "AvgRpm", "Average RPM over the run", "", "RPM", null, null,
            "blank = the log's average (or the highest RPM above)");
        Num(t, "BattAh", "Battery capacity", "", "Ah");
        Num(t, "Usable", "Usable share of the battery", "50", "%", null, null,
            "~50% lead-acid, ~80% lithium");

        // The first key is the RPM channel; the compute skips it when checking whether any other
        // channel was picked without one.
        string[] logKeys = ["LogRpm", "LogDwell", "LogV", "LogPw", "LogDuty", "LogFan"];
        // On every activation the channel lists are compared with the current log fields and
        // refilled only if they differ. A selection that still exists is kept, else NoChannel is
        // chosen; _building stops each refill from recomputing, and one recompute follows if
        // anything changed.
        Activated += (_, _) =>
        {
            var choices = ChannelChoices();
            var building = _building;
            _building = true;
            var changed = false;
            foreach (var key in logKeys)
            {
                if (t.Fields[$"{t.Id}.{key}"] is not System.Windows.Controls.ComboBox cb)
                    continue;
                if (cb.Items.Count != choices.Length
                    || !cb.Items.Cast<string>().SequenceEqual(choices))
                {
                    var keep = cb.SelectedItem as string;
                    cb.Items.Clear();
                    foreach (var ch in choices)
                        cb.Items.Add(ch);
                    cb.SelectedItem = keep is not null && choices.Contains(keep) ? keep : NoChannel;
                    changed = true;
                }
            }
            _building = building;
            if (changed)
                Recompute(t);
        };
        // Null for NoChannel or an empty selection, so only real channel names reach the view
        // model.
        static string? Ch(CalcTab c, string key) => Sel(c, key) is var s && s != NoChannel && s.Length > 0 ? s : null;
        const double BinRpm = 300;
        t.Compute = c =>
        {
            // SpecOf runs first, so missing typed inputs are reported even when log channels are
            // picked.
            var spec = SpecOf(c);
            var rpms = ParseRpmList(Txt(c, "Rpms")).ToList();
            var o = new Output();
            // With channels picked, the table follows the log's current averages.
            ElectricalLogSeries? series = null;
            Dictionary<double, LogInputs>? bins = null;
            LogSummary? summary = null;
            var rpmCh = Ch(c, "LogRpm");
            // Log data is used only with an RPM channel picked and a log loaded; otherwise a note
            // explains why, and bins, series and summary stay null.
            if (rpmCh != null && _vm != null && _vm.HasLogLoaded)
            {
                series = _vm.ElectricalLogSeries(new MainViewModel.ElectricalChannels(
                    rpmCh, Ch(c, "LogDwell"), Ch(c, "LogPw"), Ch(c, "LogDuty"),
                    Ch(c, "LogV"), Ch(c, "LogFan")));
                (bins, summary) = EfiCalc.BinLogInputs(rpms, series, BinRpm);
            }
            else if (rpmCh != null)
                o.Notes.Add("Load a log to use the picked channels — typed values are used until then.");
            else if (logKeys.Skip(1).Any(k => Ch(c, k) != null))
                o.Notes.Add("Pick the RPM channel too — log values are matched to RPM.");

            var electrical = EfiCalc.Electrical(spec, rpms, bins);
            o.Row("Coils", $"{electrical.Coils} × {Sel(c, "Spark").ToLowerInvariant()}");
            o.Row("Energy drawn per spark",
                $"{Fmt(electrical.EnergyPerSparkJ * 1000, 3)} mJ  (avg {Fmt(electrical.CoilAvgDuringDwellA, 3)} A × "
                + $"{Fmt(spec.Volts, 3)} V × {Fmt(spec.DwellMs, 3)} ms typed)");
            o.Gap();
            // The last row from Electrical is shown big and is the fallback load for the battery
            // budget.
            var topRow = electrical.Rows[^1];
            foreach (var row in electrical.Rows)
            {
                // A row uses log values only when its RPM has a bin with samples; with bins but no
                // samples, the row says typed values were used.
                var samples = bins != null && bins.TryGetValue(row.Rpm, out var lp) && lp.Samples > 0
                    ? lp : null;
                var inj = spec.Injectors > 0 ? $" · injectors {Fmt(row.InjectorAmps, 3)} A ({Fmt(row.InjDutyPct, 3)}% duty)" : "";
                var fanAndOther = (spec.FanAmps > 0 ? $" · fan {Fmt(row.FanAmps, 3)} A" : "")
                          + (spec.OtherAmps > 0 ? $" · other {Fmt(row.OtherAmps, 3)} A" : "");
                var from = "";
                if (samples != null)
                {
                    var parts = new List<string>();
                    if (samples.DwellMs != null) parts.Add($"dwell {Fmt(samples.DwellMs.Value, 3)} ms");
                    if (samples.Volts != null) parts.Add($"{Fmt(samples.Volts.Value, 3)} V");
                    // Pulse width is preferred over duty in the sample summary, as in SpecOf.
                    if (spec.Injectors > 0 && samples.InjPulseMs != null) parts.Add($"PW {Fmt(samples.InjPulseMs.Value, 3)} ms");
                    else if (spec.Injectors > 0 && samples.InjDutyPct != null) parts.Add($"inj duty {Fmt(samples.InjDutyPct.Value, 3)}%");
                    if (spec.FanAmps > 0 && samples.FanOnPct != null) parts.Add($"fan on {Fmt(samples.FanOnPct.Value, 3)}%");
                    from = $"\n   log: {samples.Samples:N0} samples"
                         + (parts.Count > 0 ? " — " + string.Join(", ", parts) : "");
                }
                else if (bins != null)
                    from = "\n   log: no samples near this RPM — typed values";
                // ⚠ marks rows that Electrical flags with DwellTooLong.
                o.Row(row.Rpm.ToString("N0", CultureInfo.InvariantCulture) + " RPM" + (row.DwellTooLong ? "  ⚠" : ""),
                    $"{Fmt(row.TotalAmps, 3)} A · {Fmt(row.Watts, 3)} W   (dwell {Fmt(row.DwellDutyPct, 3)}% of "
                    + $"{Fmt(row.SparkPeriodMs, 3)} ms · {Fmt(row.AmpsPerCoil, 3)} A/coil · coils {Fmt(row.CoilAmps, 3)} A{inj}{fanAndOther}){from}",
                    big: row == topRow);
            }

            // Whole-log numbers, when a log is loaded.
            LogElectricalResult? logRes = null;
            // Whole-log totals need the series, so they appear only on the log path, where summary
            // is set alongside it.
            if (series != null)
            {
                logRes = EfiCalc.ElectricalFromLog(spec, series);
                o.Gap();
                o.Row("Whole log", $"{Fmt(logRes.AmpHours, 3)} Ah · {Fmt(logRes.WattHours, 3)} Wh", big: true);
                o.Row("  coils / injectors / fan / other",
                    $"{Fmt(logRes.CoilAh, 3)} / {Fmt(logRes.InjectorAh, 3)} / {Fmt(logRes.FanAh, 3)} / {Fmt(logRes.OtherAh, 3)} Ah");
                o.Row("  engine running",
                    $"{HealthScan.FormatTime(logRes.RunningSeconds)} of {HealthScan.FormatTime(logRes.LogSeconds)} "
                    + $"· average {Fmt(summary!.AvgRunningRpm, 4)} RPM · {Fmt(logRes.AvgAmpsRunning, 3)} A");
                if (logRes.FanOnSeconds is { } fs)
                    o.Row("  fan on", HealthScan.FormatTime(fs));
                o.Row("  peak current",
                    $"{Fmt(logRes.PeakAmps, 3)} A at {logRes.PeakAtSec.ToString("0.0#", CultureInfo.InvariantCulture)} s");
                // The lowest voltage turns big below 12 V.
                if (logRes.MinVolts is { } mv)
                    o.Row("  lowest battery voltage",
                        $"{Fmt(mv, 3)} V at {logRes.MinVoltsAtSec!.Value.ToString("0.0#", CultureInfo.InvariantCulture)} s", big: mv < 12);
            }

            // Run length comes from the Minutes box, else from the log's running time (900 s gives
            // 15 min); with neither, the battery section is skipped.
            var minutes = Opt(c, "Minutes") ?? (logRes is { RunningSeconds: > 0 } ? logRes.RunningSeconds / 60 : (double?)null);
            if (minutes is > 0)
            {
                double amps;
                string forWhat;
                // The load for the budget is a typed average RPM (with log values from the nearest
                // bin when there are bins), else the log's average running current, else the last
                // table row.
                if (Opt(c, "AvgRpm") is { } avgRpm)
                {
                    var bin = bins?.Count > 0 ? NearestBin(bins, avgRpm) : null;
                    amps = EfiCalc.ElectricalAt(spec, avgRpm,
                        volts: bin?.Volts, injPulseMs: bin?.InjPulseMs, fanOn: null,
                        dwellMs: bin?.DwellMs, injDutyPct: bin?.InjDutyPct, fanDutyPct: bin?.FanOnPct).TotalAmps;
                    forWhat = $"at {avgRpm.ToString("N0", CultureInfo.InvariantCulture)} RPM";
                }
                else if (logRes != null)
                {
                    amps = logRes.AvgAmpsRunning;
                    forWhat = "at the log's average load";
                }
                else
                {
                    amps = topRow.TotalAmps;
                    forWhat = "at " + topRow.Rpm.ToString("N0", CultureInfo.InvariantCulture) + " RPM";
                }
                var b = EfiCalc.Battery(amps, minutes.Value, spec.Volts,
                    Opt(c, "BattAh"), Opt(c, "Usable") ?? 100);
                o.Gap();
                o.Row($"{Fmt(minutes.Value, 3)} min {forWhat}",
                    $"{Fmt(b.AmpHoursUsed, 3)} Ah  ({Fmt(b.WattHours, 3)} Wh, {Fmt(amps, 3)} A average)",
                    big: true);
                // The share turns big with a warning above 100%.
                if (b.PercentOfUsable is { } pct)
                    o.Row("Share of the usable battery", Fmt(pct, 3) + "%" + (pct > 100 ? "  ⚠ more than the battery can give" : ""),
                        big: pct > 100);
                if (b.RuntimeMinutes is { } runtime)
                    o.Row("Battery would last", Fmt(runtime, 3) + " min at that load");
            }

            // Electrical notes are inserted at the front, ahead of the log hints added earlier in
            // the compute.
            o.Notes.InsertRange(0, electrical.Notes);
            if (bins != null)
                o.Notes.Add("Per-RPM rows use the log's average of each picked channel among "
                          + "running samples nearest that RPM (up to halfway to the next listed "
                          + "RPM). Rows without samples use the typed values.");
            if (logRes != null)
                o.Notes.AddRange(logRes.Notes);
            return o;
        };
    }

    // --- Units ---------------------------------------------------------

    private void BuildUnitsTab()
    {
        var t = NewTab("units", "Unit Converter",
            "Type a value, pick its unit, and read it in every other unit of that kind. "
          + "Fuel-flow mass ↔ volume (lb/hr ↔ cc/min) uses the fuel's density.");
        var cats = Units.Categories.Select(c => c.Name).ToArray();
        Choice(t, "Cat", "Kind of unit", cats, cats[0]);
        Num(t, "Value", "Value", "100");
        // The unit list starts with the first category's units and an empty default; FillUnits
        // below sets the real selection.
        var unitCombo = Choice(t, "From", "Unit", UnitNames(Units.Categories[0]), "");
        var fuelCombo = Choice(t, "Fuel", "Fuel (for fuel flow)", FuelNames(false), Fuels[0].Name);

        // Refills the unit combo for the selected category under _building, so clearing and
        // refilling doesn't recompute. keepSaved is true only at construction, so a category
        // change selects the first unit; the fuel combo is enabled only for categories that need a
        // density.
        void FillUnits(bool keepSaved)
        {
            var cat = Units.Categories.First(c => c.Name == Sel(t, "Cat"));
            // Keep the saved unit when it belongs to this kind; otherwise take the first.
            var prev = keepSaved && Saved.TryGetValue("units.From", out var s) ? s : null;
            var building = _building;
            _building = true;
            unitCombo.Items.Clear();
            foreach (var n in UnitNames(cat))
                unitCombo.Items.Add(n);
            unitCombo.SelectedItem = prev is not null && unitCombo.Items.Contains(prev)
                ? prev : unitCombo.Items[0];
            _building = building;
            fuelCombo.IsEnabled = cat.NeedsDensity;
        }
        FillUnits(keepSaved: true);
        // Only a category change refills units; the recompute that follows in Changed then uses
        // the new unit.
        t.OnChanged = (c, key) => { if (key == "Cat") FillUnits(keepSaved: false); };
        t.Compute = c =>
        {
            var cat = Units.Categories.First(x => x.Name == Sel(c, "Cat"));
            // The selected unit is matched by its display text; no match gives the 'Pick a unit.'
            // error.
            var from = cat.Units.FirstOrDefault(u => UnitName(u) == Sel(c, "From"))
                       ?? throw new ArgumentException("Pick a unit.");
            var fuel = FuelByName(Sel(c, "Fuel"));
            var value = Req(c, "Value");
            var o = new Output();
            // Every unit of the category is listed with the source unit shown big; the fuel's
            // density is always passed along.
            foreach (var (u, v) in Units.ConvertAll(value, cat, from, fuel.Density))
                o.Row(UnitName(u), Fmt(v, 6), big: u == from);
            if (cat.NeedsDensity)
                o.Notes.Add($"Mass ↔ volume uses {fuel.Name} at {Fmt(fuel.Density, 3)} g/cc.");
            // Pressure units convert as plain quantities; the note points to the boost tab for
            // gauge versus absolute.
            if (cat.Id == "pressure")
                o.Notes.Add("Gauge vs absolute isn't converted here — use the Boost & Altitude tab for that.");
            return o;
        };
    }

    /// <summary>
    /// Display text is 'symbol — name'; Compute matches selections against exactly this text, so
    /// both sides must use this helper.
    /// </summary>
    private static string UnitName(Units.Unit u) => u.Symbol + " — " + u.Name;
    private static string[] UnitNames(Units.Category c) => c.Units.Select(UnitName).ToArray();
}
