using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using WinClipboard = System.Windows.Clipboard;

namespace FuelMapTuner.ViewModels;

/// <summary>
/// One edited (or editing) axis at the copy prompt. Raises <see cref="Changed"/>
/// on user edits only — never when Change is cancelled or reloaded.
/// </summary>
public sealed class AxisDraftViewModel : NotifyBase
{
    /// <summary>
    /// This flag only picks the wording: the title, and "Rows" or "Columns" in Info.
    /// </summary>
    private readonly bool _isY;

    public AxisDraftViewModel(bool isY)
    {
        _isY = isY;
    }

    public string Title => _isY ? "Down the side — Y axis (rows)" : "Across the top — X axis (columns)";

    public string DisplayName { get; set; } = "";

    private string _channel = "";
    public string Channel { get => _channel; set { if (Set(ref _channel, value ?? "")) Changed?.Invoke(); } }

    private string _units = "";
    public string Units { get => _units; set { if (Set(ref _units, value ?? "")) Changed?.Invoke(); } }

    private int _decimals;
    public int Decimals
    {
        get => _decimals;
        // Values are clamped to 0–3, so setting 7 stores 3.
        set { if (Set(ref _decimals, Math.Clamp(value, 0, 3))) Changed?.Invoke(); }
    }

    private bool _isLoad;
    public bool IsLoad
    {
        get => _isLoad;
        set
        {
            if (Set(ref _isLoad, value))
            {
                Raise(nameof(HighLoadAtLowEnd));    // it depends on IsLoad
                Changed?.Invoke();
                LoadChanged?.Invoke(this);
            }
        }
    }

    private bool _highLoadAtLowEnd;
    public bool HighLoadAtLowEnd
    {
        // HighLoadAtLowEnd only applies to a load axis, and reads false otherwise. The stored flag
        // is kept, so turning IsLoad back on brings it back.
        get => _isLoad && _highLoadAtLowEnd;
        set { if (Set(ref _highLoadAtLowEnd, value)) Changed?.Invoke(); }
    }

    private string _breakpointsText = "";
    public string BreakpointsText
    {
        get => _breakpointsText;
        set
        {
            if (!Set(ref _breakpointsText, value ?? "")) return;
            Parse();
            // Raise on actual transitions only — not on every keystroke of a valid list.
            if (Breakpoints != null && EnteredHighestFirst != _lastHighestFirst)
            {
                _lastHighestFirst = EnteredHighestFirst;
                DirectionEntered?.Invoke(EnteredHighestFirst);
            }
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// The direction from the last valid parse, used to notice changes of direction.
    /// </summary>
    private bool _lastHighestFirst;

    public List<double>? Breakpoints { get; private set; }
    public bool EnteredHighestFirst { get; private set; }
    public string Error { get; private set; } = "";
    public string Info { get; private set; } = "";

    public event Action? Changed;
    public event Action<AxisDraftViewModel>? LoadChanged;
    public event Action<bool>? DirectionEntered;

    public bool HasError => Error.Length > 0;

    /// <summary>
    /// Fields are set directly so that loading never raises Changed or DirectionEntered.
    /// highestFirst shows the stored ascending list reversed, so [1, 2, 3] appears as "3, 2, 1".
    /// </summary>
    public void Load(AxisDefinition a, bool highestFirst = false)
    {
        DisplayName = a.DisplayName;
        _channel = a.ChannelId;
        _units = a.Units;
        _decimals = a.DecimalPlaces;
        _isLoad = a.IsLoadAxis;
        _highLoadAtLowEnd = a.HighLoadAtLowEnd;
        _breakpointsText = Format(highestFirst ? a.Breakpoints.AsEnumerable().Reverse() : a.Breakpoints);
        _lastHighestFirst = highestFirst;       // baseline — parsing the reloaded text must not fire
        Parse();
        RaiseAll();
    }

    public void CopyFrom(AxisDraftViewModel o)
    {
        DisplayName = o.DisplayName;
        _channel = o._channel;
        _units = o._units;
        _decimals = o._decimals;
        _isLoad = o._isLoad;
        _highLoadAtLowEnd = o._highLoadAtLowEnd;
        _breakpointsText = o._breakpointsText;
        Parse();
        // The baseline comes from this axis's own parse of the copied text, so the copy never
        // fires DirectionEntered.
        _lastHighestFirst = EnteredHighestFirst;    // share baseline, don't copy o's latched flag
        RaiseAll();
    }

    private void RaiseAll()
    {
        foreach (var p in new[] { nameof(Channel), nameof(Units), nameof(Decimals), nameof(IsLoad),
                                  nameof(HighLoadAtLowEnd), nameof(BreakpointsText) })
            Raise(p);
    }

    /// <summary>
    /// Falls back to an empty list while the text is invalid.
    /// </summary>
    public MainViewModel.AxisSpec Spec() => new(
        Channel.Trim(), Units.Trim(), DisplayName, Decimals,
        IsLoad, IsLoad && _highLoadAtLowEnd, Breakpoints ?? new List<double>());

    public void PasteFromClipboard()
    {
        string text;
        try
        {
            text = WinClipboard.GetText();
        }
        catch
        {
            text = "";
        }
        PasteText(text);
    }

    /// <summary>Separated out for testing — the clipboard itself is not fakeable here.</summary>
    public void PasteText(string text)
    {
        // A breakpoint axis is ONE row or ONE column. Multiple rows of multiple
        // numbers is a table — usually copying an entire grid from the ECU
        // software instead of its top row or left column.
        var clipRows = (text ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(l => l.Trim().Length > 0).ToList();
        // width is the longest row's token count. For example, "1 2\n3 4" gives two rows with
        // width 2, which is a table. "1\n2\n3" is one column, width 1, and is accepted.
        int width = clipRows.Count == 0 ? 0 : clipRows.Max(l => Tokens(l).Length);
        if (clipRows.Count > 1 && width > 1)
        {
            Error = "The clipboard holds a table, not one axis. In the ECU software, copy just the row or "
                  + "column of breakpoints.";
            // Breakpoints and the current text are left unchanged; only the error is shown.
            Raise(nameof(Error));
            Raise(nameof(HasError));
            return;
        }
        // Joined with ", " so the text follows one format however the numbers were pasted.
        BreakpointsText = string.Join(", ", clipRows.SelectMany(Tokens));
    }

    private static string[] Tokens(string s) =>
        s.Split(new[] { '\n', ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

    private void Parse()
    {
        Breakpoints = null;
        Error = "";
        Info = "";
        EnteredHighestFirst = false;
        var values = new List<double>();
        var text = BreakpointsText.Replace("\r", "");
        foreach (var t in Tokens(text))
        {
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            {
                Error = $"'{t}' isn't a number.";
                break;
            }
            values.Add(v);
        }
        if (Error.Length == 0)
        {
            // A repeated breakpoint is not just a copying accident: it can hide
            // a wrongly entered value. '1500, 2000, 2000' silently used to be
            // accepted, keeping a twice-listed breakpoint nobody noticed.
            var duplicated = values.GroupBy(v => v).FirstOrDefault(g => g.Count() > 1);
            // Going by its use below: positive means strictly rising, negative means strictly
            // falling, and 0 means neither.
            int direction = PasteCheck.Direction(values);

            if (values.Count < 2)
                Error = "Enter at least 2 breakpoints.";
            else if (duplicated != null)
                Error = $"{Fmt(duplicated.Key)} is in the list twice. Each breakpoint must be different.";
            else if (direction == 0)
            {
                // Name the offending value — "must be rising" made people guess
                // where, on a 16-long axis.
                int i = 1;
                // values has at least 2 items here. The first step sets the expected direction;
                // the loop stops at the first step that breaks it, so i always points at the value
                // to report. For example, "1, 3, 2" reports 2 coming after 3.
                bool rising = values[1] > values[0];
                while (i < values.Count && (values[i] > values[i - 1]) == rising) i++;
                Error = $"Breakpoints must go steadily up (or steadily down): {Fmt(values[i])} comes after "
                      + $"{Fmt(values[i - 1])}.";
            }
            else
            {
                // Breakpoints is always stored ascending. EnteredHighestFirst keeps the order as
                // typed, for display.
                EnteredHighestFirst = direction < 0;
                // The ECU wants ascending. A descending paste is accepted — a
                // wrongly-shaped map is the expensive mistake, a reordering is not.
                Breakpoints = direction > 0 ? values : values.AsEnumerable().Reverse().ToList();
                Info = $"{values.Count} breakpoints, {Fmt(Breakpoints[0])} to {Fmt(Breakpoints[^1])}"
                       + (EnteredHighestFirst
                           ? $" (entered highest first — {(_isY ? "Rows" : "Columns")} below sets which way the"
                             + " map shows them)."
                           : ".");
            }
        }
        Raise(nameof(Breakpoints));
        Raise(nameof(Error));
        Raise(nameof(HasError));
        Raise(nameof(Info));
    }

    /// <summary>
    /// The breakpoints as a comma-separated list, in the order given.
    /// </summary>
    public static string Format(IEnumerable<double> v) => string.Join(", ", v.Select(Fmt));

    /// <summary>
    /// Up to 6 decimal places, invariant culture, no trailing zeros: 2.50 shows as "2.5" and 1000
    /// as "1000".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}
