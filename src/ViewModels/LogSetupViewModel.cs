using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

/// <summary>
/// The Log Setup wizard's view model, rebuilt as a link window: every
/// signal this workspace needs on the left, every column in the log on
/// the right, lines between them. Connecting is drag and drop. No log is
/// needed for the library's upkeep: signal units can be changed and new
/// signals added with nothing loaded.
/// </summary>
public sealed class LogSetupViewModel : NotifyBase
{
    public LogSetupViewModel(MainViewModel vm, int startStep = 0)
    {
        _vm = vm;
        // The profile is only used when a log is loaded, so HasLog depends on both. Without a log
        // every step-0/1 field is left empty and the wizard is limited to steps 2 and 3.
        _profile = vm.LoadedLog is null ? null : vm.ActiveLogProfile;
        var log = _profile is null ? null : vm.LoadedLog;

        if (log is null)
        {
            PreviewHeaders = Array.Empty<string>();
            PreviewRows = Array.Empty<string[]>();
            FileSummary = DetectedText = "";
            ConfigName = Path.GetFileNameWithoutExtension(vm.CurrentConfigPath ?? "") is { Length: > 0 } c
                ? c
                : "the open workspace";
            _fuelModel = "";

            // No log: the same links on the signal side (change a unit, add a
            // signal), none on the file side.
            var configAsks = vm.SignalsThisConfigNeeds();
            // Only instance 0 of each signal gets a row.
            foreach (var s in vm.EffectiveSignals.Where(s => s.Instance == 0))
                _all.Add(new(this, s, configAsks.Contains(ChannelKey.Normalize(s.Id)), false));
            _keptMappings = new();
            _original = new();
            ColumnNames = new[] { NoColumn };
            // With no log there are no columns to drag, so the list view is the only one that
            // makes sense.
            _listView = true; // nothing to drag between
            // Without a log only steps 2 and 3 exist. Any other start step opens on 2.
            _step = startStep == 3 ? 3 : 2;
            Refresh();
            return;
        }

        var headers = log.Headers.ToList();
        PreviewHeaders = headers;
        // The preview shows the first 12 rows, with empty cells where a row has no value.
        PreviewRows = log.Rows.Take(12)
            .Select(r => headers.Select(h =>
                r.TryGetValue(h, out var v) && v is { } n ? Fmt(n) : "").ToArray())
            .ToList();
        var combined = vm.LoadedLogFormatNotes;
        FileSummary = $"{log.Rows.Count:N0} rows, {headers.Count} columns. {vm.TimeUnitDescription}" +
                      (combined.Length > 0 ? " " + combined : "");
        KindName = _profile.Name;
        // A fuel model that isn't in FuelModels is stored as "", which the FuelModel property
        // shows as "Not sure".
        _fuelModel = FuelModels.Contains(_profile.FuelModel) ? _profile.FuelModel : "";

        var suggested = LogKindDetector.DetectKind(headers);
        DetectedText = suggested.Length > 0
            ? $"This looks like a {suggested} log{(_profile.FuelModel.Length > 0 ? $", from a {_profile.FuelModel} system." : ".")}"
            : "FTT doesn't recognise the ECU from the column names. " +
              "Give this kind of log a name you'll recognise.";
        ConfigName = Path.GetFileNameWithoutExtension(vm.CurrentConfigPath ?? "") is { Length: > 0 } n2
            ? n2
            : "the open workspace";

        // The connectable columns, with what each one samples like.
        var stats = SignalMatcher.ComputeStats(log);
        foreach (var h in headers)
        {
            var st = stats[h];
            var unit = UnitConversion.ParseHeader(h).Unit;
            // A unit written in the header takes priority; the channel metadata unit is only used
            // when the header has none.
            if (unit.Length == 0 && log.Channels.TryGetValue(h, out var meta))
                unit = meta.Unit;
            AllColumns.Add(new LogColumnItem
            {
                Name = h,
                HeaderUnit = unit,
                HasData = st.Count > 0,
                SampleText = vm.FirstValue(h) is { } f ? Fmt(f) : "—",
                RangeText = st.Count > 0 && st.IsNumeric
                    ? $"{Fmt(st.Min)} to {Fmt(st.Max)}"
                    : st.Count > 0 ? "text" : "no values",
                Spark = Sparkline(log, h),
            });
        }

        // Signals: those this workspace uses first, then whatever mappings
        // already brought in, then the rest of the catalogue.
        var configNeeds = vm.SignalsThisConfigNeeds();
        var pool = new List<SignalDefinition>();
        // Duplicates are detected on the normalised id, and the first one added wins. That keeps
        // the order: signals the config needs, then mapped signals, then the catalogue.
        void Add(SignalDefinition? s)
        { if (s is not null && !pool.Any(p => Same(p.Id, s.Id))) pool.Add(s); }
        foreach (var id in configNeeds) Add(vm.FindSignal(id));
        foreach (var m in _profile.Mappings) Add(vm.FindSignal(m.ChannelId));
        foreach (var s in vm.EffectiveSignals.Where(s => s.Instance == 0)) Add(s);
        foreach (var s in pool)
            _all.Add(new(this, s, configNeeds.Contains(ChannelKey.Normalize(s.Id)), false));

        // Existing mappings. Only the ones whose column this log still has are
        // shown connected; the rest ride along untouched.
        _keptMappings = new();
        foreach (var m in _profile.Mappings)
        {
            var item = _all.FirstOrDefault(i => Same(i.Signal.Id, m.ChannelId));
            var col = AllColumns.FirstOrDefault(c => c.Name == m.CsvColumn);
            // A mapping whose signal isn't in the list, or whose column this log lacks, is kept as
            // it is in _keptMappings so that saving doesn't drop it.
            if (item is null || col is null) { _keptMappings.Add(m); continue; }
            item.Column = col;
            item.ColumnUnit = m.Units;
            item.State = LinkState.Sure;
        }
        // Keyed on the normalised channel id, because BuildResult compares links with the same
        // normalisation.
        _original = _profile.Mappings
            .Select(m => (Channel: ChannelKey.Normalize(m.ChannelId), m.CsvColumn)).ToHashSet();
        foreach (var id in _profile.NotInLog)
        {
            var item = _all.FirstOrDefault(i => Same(i.Signal.Id, id));
            if (item is not null) item.NotInLog = true;
        }

        // Guesses for what is still missing, claimed in order so two signals
        // don't both point at one column.
        var taken = _all.Where(i => i.Column is not null).Select(i => i.Column!.Name).ToHashSet();
        var missing = _all.Where(i => i.IsMissing).Select(i => i.Signal).ToList();
        // Suggestions are taken in the order SuggestColumns returns them. A column taken by a
        // saved mapping or by an earlier guess is skipped, and a signal that already has a column
        // keeps it.
        foreach (var g in vm.SuggestColumns(missing))
        {
            var item = _all.FirstOrDefault(i => Same(i.Signal.Id, g.Signal.Id));
            var col = AllColumns.FirstOrDefault(c => c.Name == g.Column);
            // A guess is dropped if its signal or column can't be found, if the signal is already
            // linked, or if the column is already claimed.
            if (item is null || col is null || item.Column is not null || taken.Contains(col.Name))
                continue;
            item.Column = col;
            item.ColumnUnit = g.SourceUnit;
            item.State = LinkState.Guess;
            item.GuessBy = "FTT";
            item.Reason = g.Reason;
            taken.Add(col.Name);
        }

        ColumnNames = new[] { NoColumn }.Concat(headers).ToList();
        _step = Math.Clamp(startStep, 0, 3);
        Refresh();
    }

    public const string NoColumn = "(none)";
    private readonly MainViewModel _vm;
    private readonly LogProfile? _profile;
    private readonly List<SignalDefinition> _newSignals = new();
    private readonly List<SignalMapping> _keptMappings;
    private readonly HashSet<(string, string)> _original;
    private string _kindName = "";
    private int _step;
    private string _fuelModel;

    private static bool Same(string a, string b)
        => ChannelKey.Normalize(a) == ChannelKey.Normalize(b);

    /// <summary>
    /// Precision drops as magnitude grows: 1234.5 shows as "1235" (rounded), 12.34 as "12.3", and
    /// 1.23456 as "1.235". The invariant culture keeps the decimal point independent of locale.
    /// </summary>
    private static string Fmt(double v) => Math.Abs(v) >= 1000
        ? v.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        : Math.Abs(v) >= 10
            ? v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    // ------------ wizard frame ------------

    public int Step
    {
        get => _step;
        set
        {
            // The lower bound follows HasLog, so steps 0 and 1 can't be reached without a log.
            // Out-of-range values are clamped instead of rejected.
            value = Math.Clamp(value, HasLog ? 0 : 2, 3);
            if (!Set(ref _step, value)) return;
            Raise(nameof(CanBack));
            Raise(nameof(NextText));
            Raise(nameof(IsStep0)); Raise(nameof(IsStep1));
            Raise(nameof(IsStep2)); Raise(nameof(IsStep3));
            // The summary is rebuilt every time step 3 is entered, so it reflects whatever the
            // links are by then.
            if (value == 3) RefreshSummary();
        }
    }

    public bool IsStep0 { get => Step == 0; set { if (value) Step = 0; } }
    public bool IsStep1 { get => Step == 1; set { if (value) Step = 1; } }
    public bool IsStep2 { get => Step == 2; set { if (value) Step = 2; } }
    public bool IsStep3 { get => Step == 3; set { if (value) Step = 3; } }

    public bool CanBack => Step > (HasLog ? 0 : 2);

    public bool HasLog => _profile is not null;

    /// <summary>One place the wizard is empty of a log: no picker, no
    /// unlinking, the signal list is all that's left.</summary>
    public bool NoLog => !HasLog;

    public string Heading => HasLog ? "Set up this kind of log" : "Signals (no log loaded)";

    public string ConnectHint => HasLog
        ? "Drag a log column onto the signal it measures. Click a line to check or change its unit; right-click it to remove it."
        : "Click a signal's unit to change the unit FTT uses for it everywhere, or add your own signal. Load a log to connect its columns.";

    public string NextText => Step == 3 ? "Finish" : "Next";

    // ------------ step 1: the file ------------

    public IReadOnlyList<string> PreviewHeaders { get; }

    public IReadOnlyList<string[]> PreviewRows { get; }

    public string FileSummary { get; }

    public string DetectedText { get; }

    public string ConfigName { get; }

    public string KindName
    {
        get => _kindName;
        set => Set(ref _kindName, value ?? "");
    }

    // What made this log. "Not sure" means no model is recorded on the kind.
    public string FuelModel
    {
        // An empty model and "Not sure" are the same thing. Only real models are stored, so
        // BuildResult returns "" when no model was chosen.
        get => _fuelModel.Length == 0 ? FuelModels[0] : _fuelModel;
        set { _fuelModel = value == FuelModels[0] ? "" : value ?? ""; Raise(nameof(FuelModel)); }
    }

    public IReadOnlyList<string> FuelModelChoices => FuelModels;

    public static readonly string[] FuelModels =
    {
        "Not sure", "VE (volumetric efficiency)", "Alpha-N", "Speed density",
        "Alpha-N / speed density blend", "Mass air",
    };

    // ------------ step 2: the links ------------

    public List<LogColumnItem> AllColumns { get; } = new();

    public IReadOnlyList<SignalLinkItem> AllSignals => _all;
    private readonly List<SignalLinkItem> _all = new();

    /// <summary>The row-editor dropdowns: no column, then every header of
    /// the log.</summary>
    public IReadOnlyList<string> ColumnNames { get; }

    public ObservableCollection<SignalLinkItem> SignalRows { get; } = new();

    /// <summary>What the Links panel actually binds to: group headings and
    /// their signals, interleaved.</summary>
    public ObservableCollection<object> SignalDisplayRows { get; } = new();

    public ObservableCollection<LogColumnItem> ColumnRows { get; } = new();

    private bool _showAllSignals;
    private string _columnSearch = "";

    /// <summary>The whole catalogue, instead of the handful this
    /// configuration uses.</summary>
    public bool ShowAllSignals
    {
        get => _showAllSignals;
        set { if (Set(ref _showAllSignals, value)) Refresh(); }
    }

    /// <summary>Filters the right-hand column list by name, so a log with
    /// several hundred columns is workable. Connected columns stay put;
    /// this narrows the rest.</summary>
    public string ColumnSearch
    {
        get => _columnSearch;
        set { if (Set(ref _columnSearch, value ?? "")) Refresh(); }
    }

    private bool _listView;

    /// <summary>The point-and-click view, for when dragging isn't working
    /// out. The wizard opens it by itself only with no log loaded, where
    /// there is nothing to drag between.</summary>
    public bool ListView
    {
        get => _listView;
        set
        {
            if (!Set(ref _listView, value)) return;
            Raise(nameof(DragView));
            Raise(nameof(ShowColumnPickers));
        }
    }

    public bool ShowColumnPickers => _listView && HasLog;

    public bool DragView { get => !_listView; set => ListView = !value; }

    private SignalLinkItem? _selected;

    public SignalLinkItem? Selected
    {
        get => _selected;
        set { if (Set(ref _selected, value)) Raise(nameof(HasSelection)); }
    }

    public bool HasSelection => _selected?.Column is not null;

    public event Action? LinksChanged;

    public string ProgressText
    {
        get
        {
            if (!HasLog)
                return "No log loaded: you can change signal units and add signals. Load a log to connect its columns.";
            var asked = _all.Where(i => i.IsNeeded).ToList();
            var settled = asked.Count(i => i.Column is not null || i.NotInLog);
            var guesses = _all.Count(i => i.IsGuess);
            return asked.Count == 0
                ? "This configuration doesn't use any signals yet."
                : $"{settled} of {asked.Count} signals this configuration needs are settled" +
                  (guesses > 0 ? $" ({guesses} guess{(guesses == 1 ? "" : "es")} to check)." : ".");
        }
    }

    // ------------ link operations ------------

    public void Connect(SignalLinkItem item, LogColumnItem? column)
    {
        if (column is null) { Disconnect(item); return; }
        item.Column = column;
        // A manual link is treated as sure. It replaces any guess attribution and undoes "not in
        // log", and the unit is guessed again for the new column.
        item.ColumnUnit = _vm.GuessColumnUnit(item.Signal, column.Name);
        item.State = LinkState.Sure;
        item.GuessBy = item.Reason = "";
        item.NotInLog = false;
        Selected = item;
        OnLinksChanged();
    }

    public void Disconnect(SignalLinkItem item)
    {
        item.Column = null;
        item.ColumnUnit = "";
        item.State = LinkState.None;
        item.GuessBy = item.Reason = "";
        OnLinksChanged();
    }

    public void Confirm(SignalLinkItem item)
    {
        // Confirming an item that has no column does nothing, which leaves the state as None.
        if (item.Column is null) return;
        item.State = LinkState.Sure;
        item.GuessBy = item.Reason = "";
        OnLinksChanged();
    }

    /// <summary>A library signal added from the log: a catalogue signal or a
    /// new one. It lands on the left, connected, and is selected.</summary>
    public void AddSignalForColumn(
        SignalDefinition signal, bool isNew, LogColumnItem column, string columnUnit)
    {
        if (isNew) _newSignals.Add(signal);
        var item = _all.FirstOrDefault(i => Same(i.Signal.Id, signal.Id));
        // A signal already in the list is reused rather than added a second time. Its IsNew flag
        // stays as it was.
        if (item is null) { item = new(this, signal, false, isNew); _all.Add(item); }
        item.Column = column;
        item.ColumnUnit = columnUnit;
        item.State = LinkState.Sure;
        item.NotInLog = false;
        Selected = item;
        OnLinksChanged();
    }

    /// <summary>Adds a signal to the library with no column behind it yet,
    /// at the top of the list, and selects it.</summary>
    public SignalLinkItem AddNewSignal(SignalDefinition signal)
    {
        _newSignals.Add(signal);
        var item = new SignalLinkItem(this, signal, false, true);
        // Inserted at index 0, but Refresh decides the display order, and new signals appear under
        // the attention heading.
        _all.Insert(0, item);
        Selected = item;
        OnLinksChanged();
        return item;
    }

    /// <summary>A row for a catalogue signal the list doesn't show (one this
    /// configuration doesn't use), so its unit can be changed with the log in
    /// hand. Null for a signal the catalogue doesn't know.</summary>
    public SignalLinkItem? ItemFor(string signalId)
    {
        var item = _all.FirstOrDefault(i => Same(i.Signal.Id, signalId));
        if (item is not null) return item;
        var s = _vm.FindSignal(signalId);
        if (s is null) return null;
        // The new row is added to _all so it persists. Refresh only shows it once it has a column,
        // a unit change or a waiver, unless all signals are shown.
        item = new(this, s, false, false);
        _all.Add(item);
        return item;
    }

    /// <summary>The log's column with this name, ignoring case first, then
    /// comparing the names as the signal matcher normalises them.</summary>
    public LogColumnItem? ColumnNamed(string name)
        => AllColumns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
           ?? AllColumns.FirstOrDefault(c =>
               SignalMatcher.NormalizeName(c.Name) == SignalMatcher.NormalizeName(name));

    /// <summary>A suggestion from the AI.</summary>
    public void AiSuggest(SignalLinkItem item, LogColumnItem column, string columnUnit, string reason)
    {
        item.Column = column;
        item.ColumnUnit = columnUnit;
        item.State = LinkState.Guess;
        item.GuessBy = "AI";
        item.Reason = reason;
        item.NotInLog = false;
        // Step is clamped, so this is also safe with no log loaded.
        Step = 2; // bring the link window forward, in case it was behind
        OnLinksChanged();
    }

    public IReadOnlyList<SignalLinkItem> UnitChanges
        => _all.Where(i => i.UnitChanged && !i.IsNew).ToList();

    public IReadOnlyList<SignalDefinition> NewSignals => _newSignals;

    internal void OnLinksChanged()
    {
        Refresh();
        Raise(nameof(ProgressText));
        Raise(nameof(HasSelection));
    }

    private void Refresh()
    {
        // Rows this configuration doesn't use don't crowd the Links panel.
        // New signals, changed units and connected or waived links are always
        // shown, whatever "all signals" is set to.
        var rows = _all
            .Where(i => ShowAllSignals || i.IsNeeded || i.Column is not null ||
                        i.NotInLog || i.IsNew || i.UnitChanged)
            .ToList();

        // Their groups, in the order the catalogue lists them.
        if (_categoryOrder is null)
            _categoryOrder = _vm.EffectiveSignals.Select(x => x.Category)
                .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string Category(SignalLinkItem i) => i.Signal.Category.Length > 0 ? i.Signal.Category : "Other";
        int OrderOf(string c) =>
            _categoryOrder.FindIndex(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase)) is var i
            && i >= 0 ? i : int.MaxValue;

        var heads = rows.Where(i => NeedsScrollAttention(i)).ToList();
        // Within the attention group, new signals come first, then missing ones, then guesses,
        // each sorted by title.
        var headRows = heads
            .OrderByDescending(i => i.IsNew).ThenByDescending(i => i.IsMissing)
            .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var groups = rows.Where(i => !NeedsScrollAttention(i))
            .GroupBy(Category, StringComparer.OrdinalIgnoreCase).OrderBy(g => OrderOf(g.Key)).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, Items: g.OrderBy(i => i.Title, StringComparer.OrdinalIgnoreCase).ToList()))
            .ToList();

        // The flat list, in display order.
        var ordered = headRows.Concat(groups.SelectMany(g => g.Items)).ToList();
        Sync(SignalRows, ordered);

        // And the same rows as the panel shows them, with the headings woven in.
        var display = new List<object>();
        if (headRows.Count > 0) { display.Add(GroupHeading(AttentionHeading)); display.AddRange(headRows); }
        foreach (var (key, items) in groups) { display.Add(GroupHeading(key)); display.AddRange(items); }
        Sync(SignalDisplayRows, display);

        // The connected-to text is built from every link, including rows that are currently
        // filtered out of the panel.
        foreach (var c in AllColumns)
            c.ConnectedTo = string.Join(", ", _all.Where(i => ReferenceEquals(i.Column, c)).Select(i => i.Token));

        // Connected columns come first, in the order of their signals; the
        // unconnected ones are filtered by the search and sorted.
        var connected = ordered.Where(i => i.Column is not null)
            .Select(i => i.Column!).Distinct().ToList();
        var q = ColumnSearch.Trim();
        var cols = AllColumns.Where(c => !connected.Contains(c) &&
                (q.Length == 0 || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(c => c.IsConnected).ThenBy(c => !c.HasData).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Sync(ColumnRows, connected.Concat(cols).ToList());
        LinksChanged?.Invoke();
    }

    // What's asking for your attention: anything that is not a settled link,
    // shown first, so a long list doesn't leave you hunting for the few
    // that still need a decision.
    internal static bool NeedsScrollAttention(SignalLinkItem i) => i.IsNew || i.IsMissing || i.IsGuess;
    public const string AttentionHeading = "Needs your attention";

    // The catalogue's own categories, in the order they come in.
    private List<string>? _categoryOrder;

    private readonly Dictionary<string, SignalGroupHeader> _headings = new();

    /// <summary>A single object for a heading, so an unchanged list compares
    /// equal between refreshes and is left alone.</summary>
    private SignalGroupHeader GroupHeading(string title) =>
        _headings.TryGetValue(title, out var h) ? h : _headings[title] = new SignalGroupHeader(title);

    private static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        // Leaves the collection alone when nothing changed, so the bound list keeps its scroll
        // position and selection. Otherwise it is rebuilt in full.
        if (target.SequenceEqual(items)) return;
        target.Clear();
        foreach (var i in items) target.Add(i);
    }

    // ------------ step 3: summary ------------

    private string _summaryHeadline = "";
    public string SummaryHeadline
    {
        get => _summaryHeadline;
        private set => Set(ref _summaryHeadline, value);
    }

    public ObservableCollection<string> SummaryLines { get; } = new();

    private void RefreshSummary()
    {
        var connected = _all.Where(i => i.Column is not null).ToList();
        var converted = connected.Where(i => i.ConversionText.Length > 0)
            .Select(i => i.ConversionText).Distinct().ToList();
        var missing = _all.Where(i => i.IsMissing).ToList();

        SummaryHeadline = (missing.Count == 0 ? "✓ " : "") +
                          $"{connected.Count} signal{(connected.Count == 1 ? "" : "s")} connected" +
                          (converted.Count > 0 ? $", {converted.Count} converted ({string.Join(", ", converted)})" : "") +
                          (missing.Count == 0 ? ". Ready." : ".");
        SummaryLines.Clear();

        // With no log, the headline that was just built is replaced, because link counts mean
        // nothing without a log. Only unit changes and new signals are reported.
        if (!HasLog)
        {
            int unitChangesNow = UnitChanges.Count + _newSignals.Count;
            SummaryHeadline = unitChangesNow == 0
                ? "Nothing changed."
                : "No log loaded: signal units and new signals are saved.";
            AddUnitAndNewLines();
            SummaryLines.Add("Load a log to connect its columns to these signals.");
            return;
        }

        // A blank kind name falls back to the profile's name in the summary. BuildResult still
        // returns KindName as it is.
        SummaryLines.Add($"Saved as the log type \"{
            (KindName.Trim().Length > 0 ? KindName.Trim() : _profile!.Name)}\". " +
            $"Every later log of this kind opens with no questions.");
        if (missing.Count > 0)
            SummaryLines.Add("Still not connected: " + string.Join(", ", missing.Select(i => i.Token)) +
                             ". Maps and filters that use them stay empty — go back to Connect signals, " +
                             "or mark them \"Not in this log\".");
        var left = connected.Where(i => i.IsGuess).ToList();
        if (left.Count > 0)
            SummaryLines.Add("Guesses you're keeping: " + string.Join(", ", left.Select(i => i.Column!.Name + " → " + i.Token)) + ".");

        var waived = _all.Where(i => i.NotInLog).ToList();
        if (waived.Count > 0)
            SummaryLines.Add("Not in this kind of log: " + string.Join(", ", waived.Select(i => i.Token)) +
                             ". FTT won't ask for them again.");
        AddUnitAndNewLines();
        SummaryLines.Add("You can change any of this later: Workspace → Log Setup.");
    }

    private void AddUnitAndNewLines()
    {
        var units = UnitChanges;
        if (units.Count > 0)
            SummaryLines.Add("Units changed: " + string.Join(", ", units.Select(i => $"{i.Token} {i.Signal.Unit} → {i.Unit}")) +
                             ". Numbers compared with them in formulas are converted; you'll see which before anything changes.");
        if (_newSignals.Count > 0)
            SummaryLines.Add("New signals added to your library: " + string.Join(", ", _newSignals.Select(s => s.Id)) + ".");
    }

    public LogSetupResult BuildResult()
    {
        var links = _all.Where(i => i.Column is not null).ToList();
        var mappings = links.Select(i => new SignalMapping
        {
            ChannelId = i.Signal.Id,
            CsvColumn = i.Column!.Name,
            Units = i.ColumnUnit,
        }).ToList();
        // Kept mappings are added back only for signals that have no link now, so a signal never
        // ends up with two mappings.
        mappings.AddRange(_keptMappings.Where(k =>
            !links.Any(i => Same(i.Signal.Id, k.ChannelId))));

        // Only links that are not in the profile's original (signal, column) pairs are reported as
        // connections. A relinked signal counts as new, and a link that was already there does
        // not.
        var connections = links.Where(i =>
                !_original.Contains((ChannelKey.Normalize(i.Signal.Id), i.Column!.Name)))
            .Select(i => (i.Signal.Id, i.Column!.Name)).ToList();

        // Waived signals are returned whether or not they have a column, because a manual link
        // clears NotInLog.
        return new LogSetupResult(
            KindName, _fuelModel, mappings,
            _all.Where(i => i.NotInLog).Select(i => i.Signal.Id).ToList(),
            _newSignals.ToList(), connections);
    }

    public static readonly string[] StepTitles =
        { "Reading the file", "What made this log", "Connect signals", "Summary" };

    // ------------ sparklines ------------

    /// <summary>The column as a small trace of up to 64 points, scaled to
    /// y between 1 and 15. With fewer than two numbers it comes back empty.</summary>
    private static PointCollection Sparkline(CsvLog log, string column)
    {
        var pts = new PointCollection();
        int n = log.Rows.Count;
        if (n < 2) return pts;

        // Evenly spaced samples across the whole log, so a log with several
        // hundred thousand rows isn't read in full for every column.
        const int slots = 64;
        var values = new List<double?>();
        for (int k = 0; k < slots; k++)
        {
            // Spreads 64 reads over rows 0 to n-1 and always ends on the last row: with n = 1000,
            // slot 1 reads row 15 and slot 63 reads row 999. The long cast keeps k * (n - 1) from
            // overflowing int on very large logs, and with fewer than 64 rows some rows are read
            // more than once.
            var r = log.Rows[(int)((long)k * (n - 1) / (slots - 1))];
            values.Add(r.TryGetValue(column, out var v) ? v : null);
        }
        var nums = values.Where(v => v is { } x && double.IsFinite(x)).Select(v => v!.Value).ToList();
        // A single number, or none, has no shape.
        if (nums.Count < 2) return pts;
        double lo = nums.Min(), range = nums.Max() - lo;
        for (int i = 0; i < slots; i++)
        {
            var v = values[i];
            // Gaps and non-finite samples are skipped but keep their slot index as x, so the trace
            // leaves a hole rather than closing up.
            if (v is not { } value || !double.IsFinite(value)) continue;
            // Maps the lowest value to y = 15 and the highest to y = 1, so larger values draw
            // higher. Example: lo 0, range 100, value 25 gives 15 - 0.25 * 14 = 11.5. A flat
            // column (range 0) is drawn along the middle at 8, which also avoids dividing by zero.
            double y = range <= 0 ? 8 : 15 - (value - lo) / range * 14;
            pts.Add(new Point(i, y));
        }
        // Frozen so the finished points can't be changed afterwards and can be shared once they
        // are bound.
        pts.Freeze();
        return pts;
    }
}
