/*
 * Turns a CSV log into derived rows and per-row times, caches that result, and tests rows against
 * user filters. PreparedLogCache.Get builds a string signature from every setting that shapes the
 * output and returns the cached PreparedLog while that signature and a cached log both hold.
 * Otherwise Build runs. It first works out the time column, then copies each row under normalised
 * header keys and applies unit-converting signal mappings in parallel. After that it runs time
 * channels and math channels sequentially. SetHeaders should be called when a new log arrives,
 * because the cache holds header keys by index. RowFilterSet evaluates enabled filter expressions
 * against one finished row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

/// <summary>
/// A log's rows and timestamps after every CSV-side derivation has run: header aliasing,
/// enabled math channels and time channels. This is the expensive part of loading a log,
/// and none of it depends on which histogram is being tuned, so it is computed once per
/// (log, channel configuration) and reused.
/// </summary>
public sealed class PreparedLog
{
    public PreparedLog(
        List<Dictionary<string, double?>> rows,
        List<double> times)
    {
        Rows = rows;
        Times = times;
    }

    public List<Dictionary<string, double?>> Rows { get; }

    /// <summary>Row timestamps in seconds since the start of the log.</summary>
    public List<double> Times { get; }

    /// <summary>
    /// Same as Rows.Count; Times is built with one entry per row.
    /// </summary>
    public int Count => Rows.Count;

    /// <summary>A channel's value in one of these rows (keys are normalised), or null when absent.</summary>
    public double? ValueOrNull(string channel, Dictionary<string, double?> row)
        => row.TryGetValue(ChannelKey.Normalize(channel), out var v) ? v : null;

    /// <summary>
    /// Build returns this for a null or rowless log, so every such call gets the same instance.
    /// </summary>
    public static readonly PreparedLog Empty = new(
        [],
        []);
}

/// <summary>
/// Holds the most recently prepared log and rebuilds it only when the inputs change: an edited
/// channel/mapping/time channel set (compared by signature), or a new log signalled through
/// <see cref="SetHeaders"/> or <see cref="Invalidate"/>. Not thread-safe.
/// </summary>
public sealed class PreparedLogCache
{
    // Separators for the signature. Control characters cannot appear in a channel name, an
    // expression or a units string, so the concatenation below is unambiguous.
    private const char UnitSeparator = '\u001F';
    private const char RecordSeparator = '\u001E';
    private const char GroupSeparator = '\u001D';

    private readonly FormulaEvaluator _evaluator;
    /// <summary>
    /// A log is reused only when this is non-null and _signature matches exactly; Invalidate resets
    /// both.
    /// </summary>
    private PreparedLog? _prepared;
    private string _signature = "";
    /// <summary>
    /// Entry i is the normalised form of the current log's header i; Build re-derives these only
    /// when the header count differs from this array's length.
    /// </summary>
    private string[] _normalizedHeaders = [];

    public PreparedLogCache(FormulaEvaluator evaluator)
    {
        _evaluator = evaluator;
    }

    /// <summary>Drop the cached log so the next <see cref="Get"/> rebuilds it.</summary>
    public void Invalidate()
    {
        _prepared = null;
        _signature = "";
    }

    /// <summary>
    /// Normalised header names for the current log. Setting them also drops the cached log.
    /// </summary>
    public void SetHeaders(IReadOnlyList<string> headers)
    {
        _normalizedHeaders = new string[headers.Count];
        for (var i = 0; i < headers.Count; i++)
        {
            _normalizedHeaders[i] = ChannelKey.Normalize(headers[i]);
        }

        // Dropping the cache here stops a new log with unchanged settings from receiving the
        // previous log's rows.
        Invalidate();
    }

    public PreparedLog Get(
        CsvLog? log,
        IReadOnlyList<MathChannelDefinition> mathChannels,
        IReadOnlyList<SignalMapping> signalMappings,
        IReadOnlyList<TimeChannelDefinition>? timeChannels = null,
        string? timeChannelId = null,
        double timeToSecondsFactor = 1.0,
        IReadOnlyDictionary<string, string>? signalUnits = null)
    {
        // The factor is formatted with "R" and the invariant culture, so 0.001 always becomes the
        // same text whatever the locale, and any change to it produces a new signature.
        var signature = BuildSignature(
                            mathChannels,
                            signalMappings,
                            timeChannels,
                            timeChannelId,
                            signalUnits) +
                        GroupSeparator +
                        timeToSecondsFactor.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        if (_prepared is not null && string.Equals(_signature, signature, StringComparison.Ordinal))
        {
            return _prepared;
        }

        // The signature is stored before Build runs, so the next Get with the same settings can
        // match it.
        _signature = signature;
        _prepared = Build(log, mathChannels, signalMappings, timeChannels, timeChannelId, timeToSecondsFactor, signalUnits);
        return _prepared;
    }

    private PreparedLog Build(
        CsvLog? log,
        IReadOnlyList<MathChannelDefinition> mathChannels,
        IReadOnlyList<SignalMapping> signalMappings,
        IReadOnlyList<TimeChannelDefinition>? timeChannels,
        string? timeChannelId,
        double timeToSecondsFactor,
        IReadOnlyDictionary<string, string>? signalUnits)
    {
        // A null log and a log with no rows both yield an empty result without touching headers or
        // settings.
        if (log is null || log.Rows.Count == 0)
        {
            return PreparedLog.Empty;
        }

        var headers = log.Headers;
        if (_normalizedHeaders.Length != headers.Count)
        {
            SetHeaders(headers);
        }

        var normalizedHeaders = _normalizedHeaders;
        string? timeKey = null;
        // An explicit time channel id wins. Otherwise the first header whose parsed name
        // normalises to "time" (ignoring case) is used, and with neither there is no time key.
        if (!string.IsNullOrWhiteSpace(timeChannelId))
        {
            timeKey = ChannelKey.Normalize(timeChannelId);
        }
        else
        {
            for (var i = 0; i < headers.Count; i++)
            {
                var parsed = UnitConversion.ParseHeader(headers[i]);
                if (string.Equals(ChannelKey.Normalize(parsed.Name), "time", StringComparison.OrdinalIgnoreCase))
                {
                    timeKey = normalizedHeaders[i];
                    break;
                }
            }
        }

        // This is -1 when the time key is not a raw header, for example the name of a mapped
        // channel; the loop then reads the time after mappings are applied.
        var timeIndex = timeKey is null ? -1 : Array.IndexOf(normalizedHeaders, timeKey);
        // Mappings, math channels and time channels are prepared once here and only read inside
        // the parallel loop.
        var preparedMath = BuildMathChannels(mathChannels);
        var preparedMappings = BuildSignalMappings(signalMappings, signalUnits);
        var preparedTimeChannels = TimeChannelProcessor.Prepare(timeChannels);

        var rowCount = log.Rows.Count;
        var rowArray = new Dictionary<string, double?>[rowCount];
        var timeArray = new double[rowCount];

        // Each iteration writes only slot r of rowArray and timeArray, so no locking is needed and
        // row order is kept.
        Parallel.For(0, rowCount, r =>
        {
            var row = log.Rows[r];
            // The capacity leaves room for mapped channels. The comparer ignores case, so lookups
            // by channel name ignore case in every prepared row.
            var withMappings = new Dictionary<string, double?>(
                headers.Count + preparedMappings.Count,
                StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Count; i++)
            {
                // A column missing from this row is left out of the dictionary rather than stored
                // as null.
                if (!row.TryGetValue(headers[i], out var value))
                {
                    continue;
                }

                withMappings[normalizedHeaders[i]] = value;
            }

            double? time = null;
            if (timeIndex >= 0)
            {
                // The source row is keyed by the original header text, not the normalised key.
                row.TryGetValue(headers[timeIndex], out time);
            }

            ApplySignalMappings(withMappings, preparedMappings);
            if (timeIndex < 0 && timeKey is not null)
            {
                withMappings.TryGetValue(timeKey, out time);
            }

            // The row index is the fallback, so row 5 with an empty or non-finite time gets 5
            // seconds. A finite raw time of 1500 with a factor of 0.001 becomes 1.5.
            double timeSeconds = r;
            if (FormulaEvaluator.IsFiniteNumber(time))
            {
                timeSeconds = time!.Value * timeToSecondsFactor;
            }

            rowArray[r] = withMappings;
            timeArray[r] = timeSeconds;
        });

        var rows = new List<Dictionary<string, double?>>(rowArray);
        var times = new List<double>(timeArray);

        // Time channels and order-dependent math channels stay sequential.
        TimeChannelProcessor.Apply(rows, times, preparedTimeChannels);

        // Math channels run last, on the rows as the time channel step left them.
        for (var i = 0; i < rows.Count; i++)
        {
            ApplyMathChannels(rows[i], preparedMath);
        }

        return new PreparedLog(rows, times);
    }

    /// <summary>
    /// Everything that can change what <see cref="Build"/> produces. <see cref="MathChannelDefinition"/>,
    /// <see cref="SignalMapping"/> and <see cref="TimeChannelDefinition"/> are mutable, editable
    /// classes, so reference equality alone would keep a stale log after any interactive edit.
    /// </summary>
    private static string BuildSignature(
        IReadOnlyList<MathChannelDefinition> mathChannels,
        IReadOnlyList<SignalMapping> signalMappings,
        IReadOnlyList<TimeChannelDefinition>? timeChannels,
        string? timeChannelId,
        IReadOnlyDictionary<string, string>? signalUnits)
    {
        var sb = new System.Text.StringBuilder();
        // Appending a null id adds nothing, and the separator still marks where the field ends.
        sb.Append(timeChannelId).Append(GroupSeparator);
        if (signalUnits is not null)
        {
            foreach (var unit in signalUnits)
            {
                sb.Append(unit.Key).Append(UnitSeparator).Append(unit.Value).Append(RecordSeparator);
            }
        }

        sb.Append(GroupSeparator);

        foreach (var math in mathChannels)
        {
            // Disabled channels stay in the signature with their Enabled flag, so toggling one
            // forces a rebuild.
            sb.Append(math?.Enabled).Append(UnitSeparator)
                .Append(math?.Name).Append(UnitSeparator)
                .Append(math?.Expression).Append(RecordSeparator);
        }

        sb.Append(GroupSeparator);
        if (signalMappings is not null)
        {
            foreach (var mapping in signalMappings)
            {
                sb.Append(mapping?.ChannelId).Append(UnitSeparator)
                    .Append(mapping?.CsvColumn).Append(UnitSeparator)
                    .Append(mapping?.Units).Append(RecordSeparator);
            }
        }

        sb.Append(GroupSeparator);
        if (timeChannels is not null)
        {
            foreach (var time in timeChannels)
            {
                // Every time channel setting is included, so editing any of them invalidates the
                // cached log.
                sb.Append(time?.Enabled).Append(UnitSeparator)
                    .Append(time?.OutputChannelName).Append(UnitSeparator)
                    .Append(time?.Kind).Append(UnitSeparator)
                    .Append(time?.SourceChannelId).Append(UnitSeparator)
                    .Append(time?.DelayMode).Append(UnitSeparator)
                    .Append(time?.FixedDelayMs).Append(UnitSeparator)
                    .Append(time?.RpmChannelId).Append(UnitSeparator)
                    .Append(time?.SensorDistanceInches).Append(UnitSeparator)
                    .Append(time?.VelocityConstant).Append(UnitSeparator)
                    .Append(time?.WindowMs).Append(RecordSeparator);
            }
        }

        return sb.ToString();
    }

    private static List<PreparedMathChannel> BuildMathChannels(
        IReadOnlyList<MathChannelDefinition> channels)
    {
        var result = new List<PreparedMathChannel>();
        foreach (var channel in channels)
        {
            // Null, disabled, unnamed and empty-expression channels never reach evaluation.
            if (channel is null || !channel.Enabled ||
                string.IsNullOrWhiteSpace(channel.Name) || string.IsNullOrWhiteSpace(channel.Expression))
            {
                continue;
            }

            result.Add(new PreparedMathChannel(ChannelKey.Normalize(channel.Name), channel.Expression));
        }

        return result;
    }

    private readonly record struct PreparedMathChannel(string Key, string Expression);

    private static List<PreparedSignalMapping> BuildSignalMappings(
        IReadOnlyList<SignalMapping>? mappings,
        IReadOnlyDictionary<string, string>? signalUnits)
    {
        var prepared = new List<PreparedSignalMapping>();
        if (mappings is null)
        {
            return prepared;
        }

        foreach (var mapping in mappings)
        {
            // Keys are compared after normalisation; a mapping whose channel or column normalises
            // to blank is dropped.
            var channelKey = ChannelKey.Normalize(mapping.ChannelId);
            var csvKey = ChannelKey.Normalize(mapping.CsvColumn);
            if (string.IsNullOrWhiteSpace(channelKey) || string.IsNullOrWhiteSpace(csvKey))
            {
                continue;
            }

            var factor = 1.0;
            var offset = 0.0;
            // Conversion is applied only when a target unit exists for this channel, both unit
            // strings are non-blank and the pair can be converted. Otherwise the mapping copies
            // values unchanged, with factor 1 and offset 0.
            if (signalUnits is not null &&
                signalUnits.TryGetValue(channelKey, out var targetUnit) &&
                !string.IsNullOrWhiteSpace(mapping.Units) &&
                !string.IsNullOrWhiteSpace(targetUnit) &&
                UnitConversion.CanConvert(mapping.Units, targetUnit!))
            {
                // The conversion is reduced to value * factor + offset. If converting 0 gives 32
                // and converting 1 gives 33.8, then offset is 32, factor is 1.8, and 100 maps to
                // 212.
                offset = UnitConversion.Convert(0, mapping.Units, targetUnit!);
                factor = UnitConversion.Convert(1, mapping.Units, targetUnit!) - offset;
            }

            prepared.Add(new PreparedSignalMapping(channelKey, csvKey, factor, offset));
        }

        return prepared;
    }

    private readonly record struct PreparedSignalMapping(
        string ChannelKey,
        string CsvKey,
        double Factor,
        double Offset);

    private static void ApplySignalMappings(
        Dictionary<string, double?> row,
        List<PreparedSignalMapping> mappings)
    {
        for (var i = 0; i < mappings.Count; i++)
        {
            var mapping = mappings[i];
            // A row without the source column leaves the target untouched. A null source value
            // writes null to the target. Mappings write into the same dictionary, so a later
            // mapping can read an earlier mapping's output.
            if (!row.TryGetValue(mapping.CsvKey, out var raw))
            {
                continue;
            }

            row[mapping.ChannelKey] = raw is { } value
                                          ? value * mapping.Factor + mapping.Offset
                                          : null;
        }
    }

    private void ApplyMathChannels(
        Dictionary<string, double?> row,
        List<PreparedMathChannel> channels)
    {
        if (channels.Count == 0)
        {
            return;
        }

        // The pass limit bounds the work when some expressions keep evaluating to null.
        var maxPasses = channels.Count + 2;
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var changed = false;
            for (var i = 0; i < channels.Count; i++)
            {
                var channel = channels[i];
                // A key already present wins, whether it came from a CSV column, a mapping or an
                // earlier pass, so the channel is not recomputed.
                if (row.ContainsKey(channel.Key))
                {
                    continue;
                }

                var value = _evaluator.Evaluate(
                    channel.Expression,
                    row,
                    expectBoolean: false,
                    nullHandling: FormulaNullHandling.TreatAsZero);
                // A null result leaves the key absent, so the channel is retried on the next pass
                // after other channels may have been added.
                if (value is null)
                {
                    continue;
                }

                row[channel.Key] = value;
                changed = true;
            }

            // Once a pass adds no channel, further passes would see the same row and add nothing
            // more.
            if (!changed)
            {
                break;
            }
        }
    }
}

/// <summary>
/// The compiled row filters. A row passes when no enabled filter rejects it.
/// </summary>
public sealed class RowFilterSet
{
    private readonly FormulaEvaluator _evaluator;
    private readonly List<PreparedFilter> _filters = [];

    /// <summary>
    /// Only enabled filters with a non-blank expression are kept, in their given order.
    /// </summary>
    public RowFilterSet(FormulaEvaluator evaluator, IEnumerable<CustomFilterDefinition> filters)
    {
        _evaluator = evaluator;
        foreach (var filter in filters)
        {
            if (filter is null || !filter.Enabled || string.IsNullOrWhiteSpace(filter.Expression))
            {
                continue;
            }

            _filters.Add(new PreparedFilter(filter.Expression, filter.ExcludeWhenTrue));
        }
    }

    /// <summary>
    /// Filters are tried in order, and the first one that rejects the row ends the check; with no
    /// filters every row passes.
    /// </summary>
    public bool Passes(Dictionary<string, double?> row)
    {
        for (var i = 0; i < _filters.Count; i++)
        {
            var filter = _filters[i];
            var value = _evaluator.Evaluate(
                filter.Expression,
                row,
                expectBoolean: true,
                nullHandling: FormulaNullHandling.TreatAsZero);
            // A filter that cannot produce a value rejects the row.
            if (value is null)
            {
                return false;
            }

            var isTrue = !(value.Value == 0);
            // Any non-zero value counts as true. An exclude filter rejects the row when true; any
            // other filter rejects it when false, so a value of 0 on an include filter drops the
            // row.
            if (filter.ExcludeWhenTrue ? isTrue : !isTrue)
            {
                return false;
            }
        }

        return true;
    }

    private readonly record struct PreparedFilter(string Expression, bool ExcludeWhenTrue);
}
