/*
 * Records undo steps for manual grid edits and scatter-plot property edits, resolves channels, CSV
 * columns and maps by normalized keys, and plans text and id rewrites when signals are renamed.
 * Manual edits depend on _manualEditSnap holding a capture of every grid when CommitManualCellEdit
 * runs. Scatter edits depend on CaptureScatterSnapshot having stored a per-plot baseline in
 * _plotUndoSnap before RecordScatterEdit compares against it. Both paths push paired undo and redo
 * closures onto UndoHistory. Neither path records anything while UndoHistory is applying a step.
 */
namespace FuelMapTuner.ViewModels;

using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Media;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

public sealed partial class MainViewModel : NotifyBase
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Captures the text between square brackets, which must be at least one character and contain
    /// no closing bracket; "[Rpm]*2" yields "Rpm".
    /// </summary>
    private static readonly Regex BracketToken = new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Ten brushes built once from ARGB hex strings and shared by every instance.
    /// </summary>
    private static readonly Brush[] GraphPalette = new[]
    {
        "#FF4FC3F7", "#FFFF7043", "#FF81C784", "#FFFFD54F", "#FFBA68C8",
        "#FF4DD0E1", "#FFF06292", "#FFAED581", "#FF9575CD", "#FFE57373",
    }.Select<string, Brush>(BrushFromHex).ToArray();

    /// <summary>
    /// Index 0 is null, which WPF draws as a solid line; the other four entries are dash and gap
    /// lengths measured in stroke thicknesses.
    /// </summary>
    private static readonly DoubleCollection?[] GraphDashTiers =
    {
        null,
        FrozenDashes(new[] { 4d, 2d }),
        FrozenDashes(new[] { 4d, 2d, 1d, 2d }),
        FrozenDashes(new[] { 4d, 2d, 4d, 2d, 1d, 2d, 1d, 2d }),
        FrozenDashes(new[] { 1d, 2d }),
    };

    /// <summary>
    /// A shared 0×0 array that stands in for "no cells" without allocating a new one each time.
    /// </summary>
    private static readonly CellViewModel[,] NoCells = new CellViewModel[0, 0];
    /// <summary>
    /// Nine ascending zoom factors, with 1.0 at index 3.
    /// </summary>
    private static readonly double[] MapZoomSteps = { 0.7, 0.8, 0.9, 1.0, 1.1, 1.25, 1.4, 1.6, 1.8 };
    private static readonly HashSet<string> NameProps = new() { "Name", "OutputChannelName" };

    // ----- undo for manual cell edits and scatter-plot edits ---------------------------

    public void CommitManualCellEdit()
    {
        // Restoring a step changes the cells itself, so the pending snapshot is dropped rather
        // than recorded as a new edit.
        if (UndoHistory.IsApplying)
        {
            _manualEditSnap = null;
            return;
        }
        _controllerMapId = SelectedMapLayer;
        var before = _manualEditSnap;
        // Cleared before the checks below, so a later commit with no fresh capture records
        // nothing.
        _manualEditSnap = null;
        if (before == null)
            return;
        var after = CaptureAllGrids();
        // An edit that left every grid unchanged produces no undo entry.
        if (!AnyGridDiffers(before, after))
            return;
        // Only the current grid's cell changes go to RecordCellEdits, while undo and redo restore
        // all captured grids.
        if (before.TryGetValue(CurrentGridId, out var oldCells) && after.TryGetValue(CurrentGridId, out var newCells))
            RecordCellEdits(oldCells, newCells);
        UndoHistory.Push("Edit cell",
            () => { RestoreAllGrids(before); PostMapEditRefresh(); },
            () => { RestoreAllGrids(after); PostMapEditRefresh(); });
    }

    /// <summary>
    /// Redraws the grid at once, recomputes the heatmap with no delay and recomputes maps after a
    /// delay of 50, then marks the workspace dirty.
    /// </summary>
    private void PostMapEditRefresh()
    {
        RefreshGridDisplay(false, null);
        ScheduleHeatmapRecompute(0);
        ScheduleRecomputeMaps(50, "Undo/redo map edit");
        MarkDirty();
    }

    private void CaptureScatterSnapshot(object plot)
    {
        // Replaces any earlier baseline for the same plot, so comparisons start from the latest
        // capture.
        _plotUndoSnap[plot] = StateSnapshot.Capture(plot);
    }

    private void RecordScatterEdit(object? plot, string? prop, string kind)
    {
        if (plot == null || string.IsNullOrEmpty(prop))
            return;
        // Nothing is recorded for a plot that has no baseline or for a property the baseline does
        // not contain.
        if (!_plotUndoSnap.TryGetValue(plot, out var snap) || !snap.TryGetValue(prop, out var old))
            return;
        object? cur = StateSnapshot.Get(plot, prop);
        if (object.Equals(old, cur))
            return;
        // The baseline advances even while undo is applying, so the next change to this property
        // is measured from the current value. Successive edits therefore chain into separate
        // steps.
        snap[prop] = cur!;
        if (UndoHistory.IsApplying)
            return;
        // Falls back to "plot" when the object has no Name value.
        string name = StateSnapshot.Get(plot, "Name")?.ToString() ?? "plot";
        UndoHistory.Push($"edit {kind} '{name}': {prop}",
            () => StateSnapshot.Set(plot, prop, old),
            () => StateSnapshot.Set(plot, prop, cur));
    }

    // ----- signal / map lookups ----------------------------------------------------------

    /// <summary>The normalized CSV column mapped to a channel, or null when none is mapped.</summary>
    private string? MappedColumnFor(string id)
    {
        // Only the channel side is normalized, so id must already be a normalized key; the first
        // match in case-insensitive order wins.
        var mapping = Workspace.SignalMappings?.FirstOrDefault(s =>
            string.Equals(NormalizeKey(s.ChannelId), id, StringComparison.OrdinalIgnoreCase));
        if (mapping == null || string.IsNullOrWhiteSpace(mapping.CsvColumn))
            return null;
        return NormalizeKey(mapping.CsvColumn);
    }

    internal static AxisSpec ApplyAxisEdit(AxisSpec spec, AxisEdit? edit)
    {
        if (edit == null)
            return spec;
        // A new channel blanks DisplayName. Each other field is replaced only when the edit
        // supplies it. For example, Units "kPa" with everything else null changes only Units.
        return spec with
        {
            Channel = edit.Channel ?? spec.Channel,
            DisplayName = edit.Channel != null ? "" : spec.DisplayName,
            Units = edit.Units ?? spec.Units,
            Decimals = edit.DecimalPlaces ?? spec.Decimals,
            Breakpoints = edit.Breakpoints?.ToList() ?? spec.Breakpoints,
        };
    }

    /// <summary>
    /// A missing header and a stored null both give null.
    /// </summary>
    internal static double? CellValue(Dictionary<string, double?> row, string header)
        => row.TryGetValue(header, out var value) ? value : null;

    private static void AddToken(string token, HashSet<string> seen, List<string> tokens)
    {
        // Blank keys are skipped, and the seen set keeps only the first occurrence while
        // preserving insertion order.
        string key = NormalizeKey(token);
        if (!string.IsNullOrWhiteSpace(key) && seen.Add(key))
            tokens.Add(key);
    }

    private MapDefinition? FindMapByToken(string token)
        => WorkspaceMaps.FirstOrDefault(m =>
            string.Equals(NormalizeKey(m.MapId), NormalizeKey(token), StringComparison.OrdinalIgnoreCase));

    /// <summary>One value per log row for the named channel (optionally scaled to ms); null when no name is given.</summary>
    private List<double?>? ChannelSeries(string? name, bool toMs, IReadOnlyList<Dictionary<string, double?>> rows)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        string key = ChannelKey.Normalize(name);
        // Throws when no row carries the key at all; rows that merely lack it give null entries.
        if (!rows.Any(r => r.ContainsKey(key)))
            throw new ArgumentException("Channel '" + name + "' isn't in the loaded log (pick another, or none to use the typed value).");
        // Scaling applies only when toMs is set, using the factor MsFactor returns for that key.
        double factor = toMs ? MsFactor(key) : 1.0;
        return rows.Select(r => r.TryGetValue(key, out var v) && v.HasValue ? v.Value * factor : (double?)null).ToList();
    }

    /// <summary>
    /// Values of magnitude 100 or more are rounded to whole numbers with banker's rounding, so
    /// 1234.56 gives "1235" and 100.5 gives "100". Smaller values keep up to three decimals, so
    /// 12.34567 gives "12.346".
    /// </summary>
    internal static string FormatAxisValue(double v)
        => Math.Abs(v) >= 100
            ? Math.Round(v).ToString(CultureInfo.InvariantCulture)
            : v.ToString("0.###", CultureInfo.InvariantCulture);

    private void AddPowerSignalCheck(List<PowerSignalCheck> list, string id, string why, bool required, bool used = true)
    {
        List<string> keys = PowerKeys(id);
        bool inLog = keys.Count > 0;
        string name = FindSignal(id)?.Name ?? id;
        string status;
        // The status checks run in order: no log, then no matching keys, then one key, then
        // several. Three keys give "3 columns (averaged)".
        if (!HasLog)
            status = "No log loaded";
        else if (!inLog)
            status = "Not in this log";
        else if (keys.Count <= 1)
        {
            // Here exactly one key exists, because an empty list was already handled above.
            string? column = ColumnForSignal(FindSignal(keys[0])?.Id ?? id).Item1;
            status = !string.IsNullOrEmpty(column) ? "Log column: " + column : "In the log";
        }
        else
            status = $"{keys.Count} columns (averaged)";
        // "Not used" overrides "Needed". The found flag needs both a log and keys, and the
        // required flag needs both required and used.
        list.Add(new PowerSignalCheck(id, name, !used ? "Not used" : required ? "Needed" : "Optional",
            why, status, inLog && HasLog, required && used));
    }

    private static void AddReferencedChannel(string channelId, HashSet<string> seen, List<string> tokens)
    {
        string key = NormalizeKey(channelId);
        if (!string.IsNullOrWhiteSpace(key) && seen.Add(key))
            tokens.Add(key);
    }

    private static void AddPlotChannels(ScatterPlotDefinition? plot, HashSet<string> seen, List<string> tokens)
    {
        if (plot == null)
            return;
        // Channels are added in Y, X, Z order.
        AddReferencedChannel(plot.YChannelId, seen, tokens);
        AddReferencedChannel(plot.XChannelId, seen, tokens);
        AddReferencedChannel(plot.ZChannelId, seen, tokens);
    }

    private static void AddUsedChannel(string channelId, HashSet<string> seen, List<string> tokens)
    {
        string key = NormalizeKey(channelId);
        if (!string.IsNullOrWhiteSpace(key) && seen.Add(key))
            tokens.Add(key);
    }

    // ----- signal-rename migration planning ----------------------------------------------

    private static void PlanExpressionMigration(string where, string? before, Action<string> set,
        Dictionary<string, SignalRename> renames, List<SignalMigrationItem> plan)
    {
        if (string.IsNullOrWhiteSpace(before))
            return;
        string after = SignalMigration.RewriteTokens(before, renames);
        // Only renames whose source key appears in brackets in the original text are checked for
        // number changes.
        var used = ExtractBracketNames(before).Select(NormalizeKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<NumberChange> numbers = SignalMigration.FindNumberChanges(after, renames.Values.Where(r => used.Contains(r.FromKey)));
        // A plan item is produced when the text changed or number changes were found, even if the
        // text itself stayed the same.
        if (after != before || numbers.Count > 0)
            plan.Add(new SignalMigrationItem { Where = where, Before = before, After = after, Numbers = numbers, Set = set });
    }

    private static void PlanIdMigration(string where, string? before, Action<string> set,
        Dictionary<string, SignalRename> renames, List<SignalMigrationItem> plan)
    {
        if (string.IsNullOrWhiteSpace(before))
            return;
        string after = SignalMigration.RewriteId(before, renames);
        // A rewrite that differs only in spelling and leaves the normalized key unchanged is not
        // planned.
        if (!string.Equals(after, before, StringComparison.Ordinal) && NormalizeKey(after) != NormalizeKey(before))
            plan.Add(new SignalMigrationItem { Where = where, Before = before, After = after, Set = set });
    }

    /// <summary>The signal's own spelling of an id when it names a known signal, else the id unchanged.</summary>
    private string CanonicalSignalId(string? id)
    {
        // Blank input is returned as is, and null becomes "".
        if (string.IsNullOrWhiteSpace(id))
            return id ?? "";
        var signal = FindSignal(id);
        // FindSignal may return a signal whose Id does not normalize to the input; in that case
        // the input is kept.
        if (signal == null || NormalizeKey(signal.Id) != NormalizeKey(id))
            return id;
        return signal.Id;
    }

    /// <summary>Gives the role to the named map and takes it from every other map that had it.</summary>
    private static void AssignReportRole(string? mapId, MapReportRole role, IEnumerable<MapDefinition> onGrid)
    {
        // A null mapId removes the role from every map that holds it and assigns it to none. Given
        // A and B with B holding the role, assigning it to "a" moves it to A and sets B to None.
        foreach (var map in onGrid)
        {
            if (mapId != null && string.Equals(map.MapId, mapId, StringComparison.OrdinalIgnoreCase))
                map.ReportRole = role;
            else if (map.ReportRole == role)
                map.ReportRole = MapReportRole.None;
        }
    }

    private string MapDisplayName(string id)
        => WorkspaceMaps.FirstOrDefault(m => string.Equals(m.MapId, id, StringComparison.OrdinalIgnoreCase))?.Name ?? id;

    /// <summary>
    /// Keeps Unicode letters only and lowercases them, so "Rpm_2" gives "rpm".
    /// </summary>
    internal static string LettersOnly(string x)
        => new string(x.Where(char.IsLetter).ToArray()).ToLowerInvariant();

    // ----- nested types ------------------------------------------------------------------

    private sealed class AlignmentInputs
    {
        public double LoadMin;
        /// <summary>
        /// Array fields start empty instead of null, so readers can index or iterate them without
        /// null checks.
        /// </summary>
        public double[] RpmBreaks = Array.Empty<double>();
        public double[] MapFuel = Array.Empty<double>();
        public IReadOnlyList<double> Times = Array.Empty<double>();
        public double?[] Rpm = Array.Empty<double?>();
        public double?[] Load = Array.Empty<double?>();
        public double?[] Lambda = Array.Empty<double?>();
    }

    /// <summary>
    /// In ApplyAxisEdit, a null member means "leave that field unchanged".
    /// </summary>
    public sealed record AxisEdit(
        string? Channel, string? Units, IReadOnlyList<double>? Breakpoints, bool? Reverse, int? DecimalPlaces = null);

    private sealed record LogExtract(List<string> Columns, List<double?[]> Rows, double? SampleRateHz, string Note);

    public readonly record struct MapOpResult(bool Ok, string Message, object? Data = null);
}
