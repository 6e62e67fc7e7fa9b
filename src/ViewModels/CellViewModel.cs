/*
 * Holds one grid cell's values, one nullable number per map id, and shows the value of the current
 * display map as text that can also be edited. During a recording, AddSample collects raw values
 * per map and AddBinSample counts hits. FinalizeAverages turns each map's samples into
 * MapCellStats, through a CellFilterEngine when one is given, and writes the accepted mean back as
 * that map's value. StatsTooltip describes those stats for the map chosen with SetStatsTooltipMap,
 * and ClearAccumulators resets the recording state. The timeline properties only drive two marker
 * glyphs.
 */
using System.Globalization;
using System.Text;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels {

    public sealed class CellViewModel : NotifyBase {
        /// <summary>
        /// Asked for a map's decimals when its value is formatted. Without it, three decimals are
        /// used, and negative answers count as zero.
        /// </summary>
        public Func<string, int>? GetDecimalPlaces;

        private bool _isTimelineCursorCell;
        /// <summary>
        /// Starts at -1. The trail marker shows only at distance 1 or more, so both 0 and -1 show
        /// nothing.
        /// </summary>
        private int _timelineTrailDistance = -1;

        /// <summary>
        /// Keys here and in MapValues compare case-sensitively, while RuntimeStats ignores case.
        /// </summary>
        private Dictionary<string, List<double>> _accumulators = new();
        /// <summary>
        /// Counts bin hits separately from the per-map sample lists. It is passed to the filter
        /// engine and shown in the tooltip.
        /// </summary>
        private int _sampleCount;
        private string? _statsTooltipMapId;
        private string? _displayMapId;

        public int SampleCount { get => _sampleCount; set => Set(ref _sampleCount, value); }

        public int X { get; }
        public int Y { get; }

        public bool IsTimelineCursorCell {
            get => _isTimelineCursorCell;
            set { if (Set(ref _isTimelineCursorCell, value)) Raise(nameof(TimelineCursorMarker)); }
        }

        public string TimelineCursorMarker => IsTimelineCursorCell ? "◎" : "";

        public int TimelineTrailDistance {
            get => _timelineTrailDistance;
            set { if (Set(ref _timelineTrailDistance, value)) Raise(nameof(TimelineTrailMarker)); }
        }

        public string TimelineTrailMarker => TimelineTrailDistance >= 1 ? "•" : "";

        public Dictionary<string, double?> MapValues { get; } = new();

        public Dictionary<string, MapCellStats> RuntimeStats { get; }
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        ///     Set by the owner to be told when a layer value changes.
        /// </summary>
        public Action<string>? OnValueChanged;

        public CellViewModel(int x, int y) {
            X = x;
            Y = y;
        }

        public double? GetLayerValue(string mapId) {
            if (string.IsNullOrWhiteSpace(mapId))
                return null;

            return MapValues.TryGetValue(mapId, out var value) ? value : null;
        }

        /// <summary>
        /// Writing the same value again, null included, returns early with no notification. A null
        /// for an absent key is stored, so the key then exists.
        /// </summary>
        public void SetLayerValue(string mapId, double? value, bool notify = true) {
            if (string.IsNullOrWhiteSpace(mapId))
                return;

            if (MapValues.ContainsKey(mapId) && MapValues[mapId] == value)
                return;

            MapValues[mapId] = value;

            // With notify false the value is stored silently; FinalizeAverages passes its own
            // notify flag through to here.
            if (!notify)
                return;

            Raise(nameof(MapValues));

            // Display properties are refreshed only for the display map, matched ignoring case.
            if (IsDisplayMap(mapId))
                NotifyDisplayChanged();

            OnValueChanged?.Invoke(mapId);
        }

        private bool IsDisplayMap(string mapId) =>
              !string.IsNullOrEmpty(_displayMapId)
           && string.Equals(_displayMapId, mapId, StringComparison.OrdinalIgnoreCase);

        public void SetDisplayMap(string mapId) {
            // This comparison is case-sensitive, so the same id in a different case still
            // re-raises the display properties.
            if (string.Equals(_displayMapId, mapId, StringComparison.Ordinal))
                return;

            _displayMapId = mapId;
            NotifyDisplayChanged();
        }

        public void NotifyDisplayChanged() {
            Raise(nameof(DisplayValue));
            Raise(nameof(DisplayText));
            Raise(nameof(EditText));
            Raise(nameof(StatsTooltip));
        }

        public double? DisplayValue {
            get => _displayMapId is null ? null : GetLayerValue(_displayMapId);
            set {
                if (_displayMapId is null)
                    return;

                SetLayerValue(_displayMapId, value);
            }
        }

        public string DisplayText {
            get => _displayMapId is null ? "" : FormatValue(_displayMapId, GetLayerValue(_displayMapId));
        }

        public string EditText {
            get => DisplayText;
            set {
                if (_displayMapId is null)
                    return;

                var v = value?.Trim();

                // Blank input clears the display map's value rather than being rejected.
                if (string.IsNullOrEmpty(v)) {
                    DisplayValue = null;

                    return;
                }

                // Invariant culture is tried first, so "1.5" always parses. If that fails, the
                // current culture is tried with thousands separators allowed, so "1,5" reads as
                // 1.5 where the comma is the decimal separator. Text that neither attempt accepts
                // leaves the value unchanged.
                if (double.TryParse(v, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var d)
                    || double.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.CurrentCulture, out d))
                    DisplayValue = d;
            }
        }

        private string FormatValue(string mapId, double? value) {
            if (value is null)
                return "";

            // For example, with 2 decimals, 14.70 shows as "14.7" and 14.256 as "14.26".
            var d = Math.Max(0, GetDecimalPlaces?.Invoke(mapId) ?? 3);
            var format = d <= 0 ? "0" : "0." + new string('#', d);

            return value.Value.ToString(format, CultureInfo.InvariantCulture);
        }

        public void SetStatsTooltipMap(string mapId) {
            if (_statsTooltipMapId == mapId)
                return;

            _statsTooltipMapId = mapId;
            Raise(nameof(StatsTooltip));
        }

        /// <summary>
        /// Samples accumulate until FinalizeAverages or ClearAccumulators empties the list.
        /// </summary>
        public void AddSample(string mapId, double value) {
            if (!_accumulators.ContainsKey(mapId))
                _accumulators[mapId] = new List<double>();

            _accumulators[mapId].Add(value);
        }

        public void AddBinSample() => SampleCount++;

        /// <summary>
        ///     Empties the per-recording accumulators and count, set notify = false while the whole
        ///     grid is being cleared to avoid one change notification per cell.
        /// </summary>
        public void ClearAccumulators(bool notify = true) {
            _accumulators.Clear();
            // Stats are cleared too, so the tooltip falls back to the sample count, which is
            // zeroed next.
            RuntimeStats.Clear();

            // With notify false the field is written directly, skipping the SampleCount and
            // tooltip notifications while many cells are cleared.
            if (notify)
                SampleCount = 0;
            else
                _sampleCount = 0;

            if (notify)
                Raise(nameof(StatsTooltip));
        }

        /// <summary>
        ///     Turns the accumulated samples into stats and averages and discards the samples.
        /// </summary>
        public void FinalizeAverages(
              bool notify = true
            , CellFilterEngine? filters = null) {
            // Only maps that received samples since the last clear are touched; other maps keep
            // their values.
            foreach (var pair in _accumulators) {
                var mapId = pair.Key;
                var list = pair.Value;

                if (list.Count == 0) {
                    SetLayerValue(mapId, null, notify);

                    continue;
                }

                // Without a filter engine, every sample is used and the output is accepted.
                var stats = filters is not null
                    ? filters.Apply(mapId, list, SampleCount)
                    : MapCellStats.FromValues(list, true);

                RuntimeStats[mapId] = stats;

                // The mean becomes the value only when it is accepted and finite. A rejected cell
                // is set to null, not left at its old value.
                SetLayerValue(mapId, stats.OutputAccepted && stats.Mean is { } mean && double.IsFinite(mean) ? mean : null, notify);
            }

            // Clearing the samples keeps a second call from redoing this work. RuntimeStats and
            // SampleCount remain for the tooltip.
            _accumulators.Clear();

            if (notify)
                Raise(nameof(StatsTooltip));
        }

        /// <summary>
        /// Returns the live dictionary, so writes through it bypass SetLayerValue and its
        /// notifications.
        /// </summary>
        public Dictionary<string, double?> GetAllValues() => MapValues;

        public MapCellStats? GetRuntimeStats(string mapId) {
            if (string.IsNullOrWhiteSpace(mapId))
                return null;

            return RuntimeStats.TryGetValue(mapId, out var stats) ? stats : null;
        }

        public string? StatsTooltip {
            get {
                if (string.IsNullOrWhiteSpace(_statsTooltipMapId))
                    return null;

                var stats = GetRuntimeStats(_statsTooltipMapId);

                // Without stats, a cell that only had bins counted shows just its sample count; a
                // cell with neither shows no tooltip.
                if (stats is null) {
                    if (SampleCount <= 0)
                        return null;

                    return "Confidence: n/a"
                         + Environment.NewLine
                         + "Samples: " + SampleCount.ToString(CultureInfo.InvariantCulture);
                }

                var ci = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();

                if (!stats.OutputAccepted && !string.IsNullOrEmpty(stats.RejectedBy))
                    sb.AppendLine($"Rejected by: {stats.RejectedBy}");

                sb.AppendLine($"Confidence: {(stats.GetDefaultConfidence() * 100.0).ToString("0", ci)}%");

                // When filtering dropped samples, both counts are shown, for example "Samples: 8
                // used of 10".
                sb.AppendLine(stats.RawCount == stats.SampleCount
                    ? $"Samples: {stats.SampleCount.ToString(ci)}"
                    : $"Samples: {stats.SampleCount.ToString(ci)} used of {stats.RawCount.ToString(ci)}");

                if (stats.Mean.HasValue)
                    sb.AppendLine($"Mean: {stats.Mean.Value.ToString("0.###", ci)}");

                if (stats.Min.HasValue && stats.Max.HasValue)
                    sb.AppendLine($"Min / Max: {stats.Min.Value.ToString("0.###", ci)} / {stats.Max.Value.ToString("0.###", ci)}");

                if (stats.StdDev.HasValue)
                    sb.AppendLine($"Std Dev: {stats.StdDev.Value.ToString("0.####", ci)}");

                sb.AppendLine(stats.StdError.HasValue
                    ? "Std Error: " + stats.StdError.Value.ToString("0.####", ci)
                    : "Std Error: n/a (needs 2+ samples)");

                // TrimEnd drops the newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
        }
    }

    public sealed class MapCellStats {
        public int SampleCount { get; init; }

        public int RawCount { get; init; }

        public double? Mean { get; init; }

        public double? Min { get; init; }

        public double? Max { get; init; }

        public double? StdDev { get; init; }

        public double? StdError { get; init; }

        public bool OutputAccepted { get; init; }

        public string? RejectedBy { get; init; }

        public static MapCellStats FromValues(IReadOnlyList<double> values,
                                              bool outputAccepted,
                                              int rawCount = -1,
                                              string? rejectedBy = null) {
            // A negative rawCount means the caller gave none, so the raw count equals the number
            // of values given.
            var raw = rawCount < 0
                ? values.Count
                : rawCount;

            // An empty list leaves SampleCount at 0 and every statistic null.
            if (values.Count == 0)
                return new MapCellStats {
                    RawCount = raw,
                    OutputAccepted = outputAccepted,
                    RejectedBy = rejectedBy
                };

            double sum = 0;
            double min = double.MaxValue;
            double max = double.MinValue;

            foreach (var v in values) {
                sum += v;

                if (v < min)
                    min = v;

                if (v > max)
                    max = v;
            }

            var mean = sum / values.Count;

            double sumSq = 0;

            foreach (var v in values)
                sumSq += (v - mean) * (v - mean);

            var n = values.Count;

            // StdDev divides by n, while StdError takes the n - 1 deviation and divides it by the
            // square root of n. For 10 and 12, the mean is 11 and the squared deviations sum to 2,
            // so StdDev is 1 and StdError is sqrt(2)/sqrt(2) = 1. A single sample gives StdDev 0
            // and no StdError.
            return new MapCellStats {
                SampleCount = n,
                RawCount = raw,
                Mean = mean,
                Min = min,
                Max = max,
                StdDev = n > 1
                    ? Math.Sqrt(sumSq / n)
                    : 0.0,
                StdError = n > 1
                    ? Math.Sqrt(sumSq / (n - 1)) / Math.Sqrt(n)
                    : null,
                OutputAccepted = outputAccepted,
                RejectedBy = rejectedBy
            };
        }

        public double GetDefaultConfidence() {
            // A rejected result scores zero whatever its samples.
            if (!OutputAccepted)
                return 0.0;

            return ComputeConfidence();
        }

        public double ComputeConfidence() {
            if (SampleCount <= 0)
                return 0.0;

            // Full weight is reached at ten samples; fewer samples scale linearly.
            var sampleFactor = Math.Clamp(SampleCount / 10.0, 0.0, 1.0);

            var varianceFactor = 1.0;

            if (Mean is { } mean && StdDev is { } sd) {
                // The spread is taken relative to the mean's size, but never relative to less than
                // 1, so means near zero do not inflate it. For example, 5 samples with mean 14 and
                // StdDev 0.7 give 0.5 × 1/(1 + 0.05) ≈ 0.476, shown as 48%.
                var scale = Math.Max(1.0, Math.Abs(mean));

                varianceFactor = 1.0 / (1.0 + (sd / scale));
            }

            return Math.Clamp(sampleFactor * varianceFactor, 0.0, 1.0);
        }
    }
}
