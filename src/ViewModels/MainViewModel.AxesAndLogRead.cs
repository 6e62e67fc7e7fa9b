using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels
{
    /// <summary>
    /// Workspace axes and reverse-Y, channel→log-column signal mappings (undoable),
    /// and the log read surface: log info, data-map analysis, inline series
    /// read-back and file export.
    /// </summary>
    public sealed partial class MainViewModel : NotifyBase
    {
        // ======================================================================
        //  AXES + re-grid + reverse-Y flip
        // ======================================================================

        /// <summary>
        /// Set one or both of a grid's axes: channel + breakpoints + reverse flag per
        /// axis (each via the matching sub-object). Any axis left null keeps its
        /// current values. <paramref name="regrid"/> is 'interpolate' (default),
        /// 'keep' (cell values copied across by index) or 'blank' (maps cleared).
        /// </summary>
        public MapOpResult SetAxes(AxisEdit? x, AxisEdit? y,
                                   string regrid = "interpolate",
                                   string? grid = null)
        {
            var g = FindGrid(grid);
            if (g is null) return Fail($"No grid '{grid}'. Grids: {GridIds()}");
            if (x is null && y is null) return Fail("Provide x and/or y.");
            regrid = (regrid ?? "interpolate").Trim().ToLowerInvariant();
            RegridMode mode = regrid switch
            {
                "interpolate" => RegridMode.Interpolate,
                "keep"        => RegridMode.KeepCells,
                "blank"       => RegridMode.Blank,
                _             => RegridMode.Interpolate,
            };
            // The check runs on the trimmed, lower-cased value, so " Keep " is accepted. It fails
            // before anything is written.
            if (regrid is not ("interpolate" or "keep" or "blank"))
                return Fail("regrid must be 'interpolate', 'keep' or 'blank'.");
            List<string> warnings = [];

            // A channel ref that doesn't resolve to a loaded-log column, or breakpoints
            // that aren't strictly ascending, are rejected before anything is written.
            foreach (var (a, label) in new[] { (x, "X"), (y, "Y") })
            {
                var ch = a?.Channel;
                if (ch != null && !ChannelResolves(ch))
                    return Fail($"{label}-axis channel '{ch}' isn't a loaded-log column. " +
                                $"Available: {string.Join(", ", AvailableFields)}");
                var bp = a?.Breakpoints;
                if (bp != null && !IsStrictlyAscending(bp))
                    return Fail($"{label}-axis breakpoints must be at least 2 values, strictly increasing.");
            }

            var axes = AxesOf(g);
            var nx = ApplyAxisEdit(axes.X, x);
            var ny = ApplyAxisEdit(axes.Y, y);
            // GridAxes takes ReverseY before ReverseX. An axis edit without a Reverse value keeps
            // the current flag.
            var ax = new GridAxes(nx, ny,
                                  y?.Reverse ?? axes.ReverseY,
                                  x?.Reverse ?? axes.ReverseX);
            // Stored maps are not recomputed here. The re-grid mode decides what happens to their
            // cell values.
            var res = ApplyGridAxes(g, ax, mode, label: "retarget axes");
            if (!res.Ok) return res;

            int newW, newH;
            // Dimensions are read after ApplyGridAxes because the re-grid can resize the cell
            // grid. UseGrid points _cells at this grid for the scope.
            using (UseGrid(g.Id)) { newW = _cells.GetLength(1); newH = _cells.GetLength(0); }
            string msg = $"{g.Id} axes set — X '{g.AxisX.ChannelId}' ({ax.X.Breakpoints.Count}), " +
                         $"Y '{g.AxisY.ChannelId}' ({ax.Y.Breakpoints.Count}); " +
                         $"grid {newW}×{newH}, maps re-gridded ({regrid}).";
            if (warnings.Count > 0) msg += " " + string.Join(" ", warnings);
            return OkResult(msg, AxesAndSignalsState());
        }

        // ----------------------------------------------------------------------
        //  Map classification: loaded and config-stored maps are re-gridded.
        // ----------------------------------------------------------------------
        private static bool IsResamplable(MapDefinition m) =>
            m.SourceKind == MapSourceKind.Loaded ||
            m.SourceKind == MapSourceKind.ConfigStored;

        /// <summary>
        /// Writes a re-grid result into _cells through each cell's SetLayerValue,
        /// as row-backed values.
        /// </summary>
        private void WriteMapCells(string mapId, double?[,] vals)
        {
            // Clamp to the smaller of the result and the current grid.
            int h = Math.Min(vals.GetLength(0), _cells.GetLength(0));
            // Both dimensions are clamped to the smaller of the result and the current grid, so a
            // size mismatch never indexes out of range.
            int w = Math.Min(vals.GetLength(1), _cells.GetLength(1));
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    _cells[y, x].SetLayerValue(mapId, vals[y, x], notify: true);
        }

        // ======================================================================
        //  channel-resolvability for SetAxes
        // ======================================================================

        private bool ChannelResolves(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel)) return false;
            // With no log loaded there is nothing to check against, so any non-blank name is
            // accepted.
            if (AvailableFields.Count == 0) return true; // nothing loaded — can't validate, pass
            string key = NormalizeKey(channel);
            return AvailableFields.Any(f => NormalizeKey(f) == key)
                || CsvHeaders.Any(h => NormalizeKey(h) == key)
                || WorkspaceSignalMappings.Any(m => NormalizeKey(m.ChannelId) == key ||
                                                    NormalizeKey(m.CsvColumn) == key);
        }

        private static bool IsStrictlyAscending(IReadOnlyList<double> b)
        {
            if (b.Count < 2) return false;
            // Equal neighbours count as not ascending. Fewer than two breakpoints are rejected as
            // well.
            for (int i = 1; i < b.Count; i++) if (b[i] <= b[i - 1]) return false;
            return true;
        }

        /// <summary>
        /// Reverse-Y — an axis-direction flag on the main grid. Applied through
        /// ApplyGridAxes with cells kept, so cell values stay attached to their
        /// axis coordinates.
        /// </summary>
        public MapOpResult SetReverseYAxis(bool reverse)
        {
            // Setting the same value returns early, without a re-grid or an undo entry.
            if (Workspace.ReverseYAxis == reverse)
                return OkResult($"Reverse-Y already {reverse}.", null);
            var res = ApplyGridAxes(Workspace.MainGrid,
                                    AxesOf(Workspace.MainGrid) with { ReverseY = reverse },
                                    RegridMode.KeepCells,
                                    label: $"reverse Y axis = {reverse}");
            if (!res.Ok) return res;
            return OkResult($"Reverse-Y set to {reverse}.", null);
        }

        // ----------------------------------------------------------------------
        //  Signal mapping
        //
        //  Every mutation ends with the shared apply: reapply the workspace
        //  designer state, mark the prepared-row cache dirty, refresh the
        //  availability state, and schedule a recompute of the maps.
        // ----------------------------------------------------------------------

        private void ApplySignalMappingChange()
        {
            ApplyWorkspaceDesignerChanges();
            InvalidatePreparedRows();   // prepared rows are keyed by channel resolver
            RefreshAvailabilityState();
            ScheduleRecomputeMaps(50, "Signal mapping change");
        }

        /// <summary>
        /// set_signal_mapping: edits the mapping for channelId if one exists,
        /// otherwise adds a new one.
        /// </summary>
        public MapOpResult SetSignalMapping(string channelId, string logColumn, string units)
        {
            if (string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(logColumn))
                return Fail("channelId and logColumn are required.");
            // The log column is checked before choosing between edit and add.
            if (!ChannelResolves(logColumn))
                return Fail($"Log column '{logColumn}' isn't in the loaded log. " +
                            $"Available: {string.Join(", ", AvailableFields)}");
            bool exists = WorkspaceSignalMappings.Any(m =>
                string.Equals(m.ChannelId, channelId, StringComparison.OrdinalIgnoreCase));
            // The existence check ignores case. The edit passes a null new id, so the channel id
            // keeps its current spelling.
            return exists ? EditSignalMapping(channelId, null, logColumn, units)
                          : AddSignalMapping(channelId, logColumn, units);
        }

        // ---- signal mapping listing/add/remove/edit --

        /// <summary>Channel→CSV-column mappings (reads the workspace's own list).</summary>
        public object SignalMappingList() =>
            WorkspaceSignalMappings
                .Select(s => new { channelId = s.ChannelId, csvColumn = s.CsvColumn, units = s.Units })
                .ToArray();

        /// <summary>
        /// Adds a channel→column mapping, applies it and records an undo step.
        /// </summary>
        public MapOpResult AddSignalMapping(string channelId, string csvColumn, string units)
        {
            if (string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(csvColumn))
                return Fail("channelId and csvColumn are required.");
            if (WorkspaceSignalMappings.Any(a => string.Equals(
                    a.ChannelId, channelId, StringComparison.OrdinalIgnoreCase)))
                return Fail($"A signal mapping for '{channelId}' already exists — edit it instead.");
            var m = new SignalMapping { ChannelId = channelId, CsvColumn = csvColumn, Units = units ?? "" };
            WorkspaceSignalMappings.Add(m);
            ApplySignalMappingChange();
            UndoHistory.Push($"add signal mapping '{channelId}'",
                () => { WorkspaceSignalMappings.Remove(m); ApplySignalMappingChange(); },
                () => { if (!WorkspaceSignalMappings.Contains(m)) WorkspaceSignalMappings.Add(m); ApplySignalMappingChange(); });
            return OkResult($"Mapped channel '{channelId}' ← CSV column '{csvColumn}'.", null);
        }

        public MapOpResult RemoveSignalMapping(string channelId)
        {
            var m = WorkspaceSignalMappings.FirstOrDefault(a =>
                string.Equals(a.ChannelId, channelId, StringComparison.OrdinalIgnoreCase));
            if (m is null) return Fail($"No signal mapping for '{channelId}'.");
            int idx = WorkspaceSignalMappings.IndexOf(m);
            WorkspaceSignalMappings.Remove(m);
            ApplySignalMappingChange();
            UndoHistory.Push($"remove signal mapping '{channelId}'",
                () => { if (!WorkspaceSignalMappings.Contains(m)) WorkspaceSignalMappings.Insert(Math.Clamp(idx < 0 ? WorkspaceSignalMappings.Count : idx, 0, WorkspaceSignalMappings.Count), m); ApplySignalMappingChange(); },
                () => { WorkspaceSignalMappings.Remove(m); ApplySignalMappingChange(); });
            return OkResult($"Removed signal mapping '{channelId}'.", null);
        }

        /// <summary>Edits a mapping's channel id, CSV column and/or units. Fails
        /// when nothing actually changes.</summary>
        public MapOpResult EditSignalMapping(string channelId, string? newChannelId, string? csvColumn, string? units)
        {
            var m = WorkspaceSignalMappings.FirstOrDefault(a =>
                string.Equals(a.ChannelId, channelId, StringComparison.OrdinalIgnoreCase));
            if (m is null) return Fail($"No signal mapping for '{channelId}'.");
            var beforeSig = StateSnapshot.Capture(m);
            if (newChannelId is not null) m.ChannelId = newChannelId;
            if (csvColumn   is not null) m.CsvColumn  = csvColumn;
            if (units       is not null) m.Units      = units;
            var afterSig = StateSnapshot.Capture(m);
            // When no field actually changed, nothing is applied and no undo step is recorded.
            if (StateSnapshot.ChangedNames(beforeSig, afterSig).Count == 0)
                return Fail("Nothing to change.");
            ApplySignalMappingChange();
            UndoHistory.Push($"edit signal mapping '{channelId}'",
                () => { StateSnapshot.Restore(m, beforeSig); ApplySignalMappingChange(); },
                () => { StateSnapshot.Restore(m, afterSig); ApplySignalMappingChange(); });
            return OkResult($"Edited signal mapping '{m.ChannelId}'.", null);
        }

        // ----------------------------------------------------------------------
        //  log READ surface
        // ----------------------------------------------------------------------

        /// <summary>
        /// Log summary: files, row count, duration, sample rate/step/uniformity and
        /// per-channel min/max/mean/stddev.
        /// </summary>
        public object LogInfo()
        {
            if (_csvLog is null) return new { available = false, reason = "No log is loaded." };

            var (sampleSource, times) = LogTimes();
            var (sampleRate, stepMs, regular) = ComputeRate(times);

            var channels = _csvLog.Headers.Select(ChannelStat);

            return new
            {
                available = true,
                logFile = _loadedCsvPaths.Select(Path.GetFileName).ToArray(),
                logPath = _loadedCsvPaths.ToArray(),
                rowCount = _csvLog.Rows.Count,
                durationSec = times.Count > 1 ? (double?)Round(times[^1] - times[0], 4) : null,
                sampleRateHz = sampleRate,
                stepMs = stepMs,
                sampleRateUniform = regular,
                sampleRateSource = sampleSource,
                channels = channels.ToArray()
            };
        }

        /// <summary>
        /// One channel's stats + declared data type (Numeric/Boolean/Enum) and
        /// the value→label map for Boolean/Enum channels.
        /// </summary>
        private object ChannelStat(string header)
        {
            _csvLog!.Channels.TryGetValue(header, out var meta);

            int populated = 0, blank = 0;
            // The min/max sentinels are only reported when at least one value was populated.
            double sum = 0, sumSq = 0, min = double.MaxValue, max = double.MinValue;
            foreach (var row in _csvLog.Rows)
            {
                if (row.TryGetValue(header, out var v) && v.HasValue)
                {
                    double n = v.Value;
                    populated++;
                    sum += n;
                    sumSq += n * n;
                    if (n < min) min = n;
                    if (n > max) max = n;
                }
                else blank++;
            }

            double mean = populated > 0 ? sum / populated : 0;
            // Population standard deviation from running sums, sqrt(sumSq/n − mean²). Math.Max(0,
            // …) stops rounding from giving a tiny negative under the root. For example, values 2
            // and 4 give mean 3 and sumSq/n = 10, so sd = sqrt(10 − 9) = 1. A single value gives
            // 0.
            double sd = populated > 1 ? Math.Sqrt(Math.Max(0, (sumSq / populated) - mean * mean)) : 0;

            return new
            {
                channel = header,
                dataType = (meta?.DataType ?? ChannelDataType.Numeric).ToString(),
                min      = populated > 0 ? (double?)Round(min, 4)  : null,
                max      = populated > 0 ? (double?)Round(max, 4)  : null,
                mean     = populated > 0 ? (double?)Round(mean, 4) : null,
                stddev   = populated > 0 ? (double?)Round(sd, 4)   : null,
                blanks   = blank,
                // Boolean/Enum only — 1:"Open", 0:"Closed" — so the agent can say
                // what a column means without a second call.
                valueMap = meta is not null && meta.DataType != ChannelDataType.Numeric ? meta.ValueMap : null
            };
        }

        /// <summary>
        /// Just the loaded log file paths and whether a log is loaded at all.
        /// </summary>
        public object LogPathInfo()
        {
            return new { files = _loadedCsvPaths.ToArray(), loaded = _csvLog is not null };
        }

        /// <summary>
        /// Analysis of one log channel binned onto the active grid's X/Y
        /// breakpoints, via DataMapAnalyzer, using the effective minimum sample
        /// count from <see cref="CellFilters"/>.
        /// </summary>
        public object AnalyzeDataMapLive(string channel)
        {
            if (_csvLog is null) return new { available = false, reason = "No log is loaded." };
            var xBp = ActiveGrid.AxisX?.Breakpoints;
            var yBp = ActiveGrid.AxisY?.Breakpoints;
            if (xBp is null || yBp is null || xBp.Count == 0 || yBp.Count == 0)
                return new { available = false, reason = "The workspace has no X/Y breakpoints to bin into." };

            string? xh = ResolveLogHeader(ActiveGrid.AxisX.ChannelId);
            string? yh = ResolveLogHeader(ActiveGrid.AxisY.ChannelId);
            string? vh = ResolveLogHeader(channel);
            string hdrs = string.Join(", ", _csvLog.Headers);
            if (xh is null) return new { available = false, reason = $"X axis channel '{ActiveGrid.AxisX.ChannelId}' isn't in the log. Channels: " + hdrs };
            if (yh is null) return new { available = false, reason = $"Y axis channel '{ActiveGrid.AxisY.ChannelId}' isn't in the log. Channels: " + hdrs };
            if (vh is null) return new { available = false, reason = $"Channel '{channel}' isn't in the log. Channels: " + hdrs };

            // The minimum sample count is never below 1. It is 2 when no cell filters are set.
            int minSamplesEff = Math.Max(1, CellFilters?.EffectiveMinSamples ?? 2);
            string analysis = DataMapAnalyzer.Analyze(
                PreparedRowsForLog(xh, yh, vh), xBp, yBp, xh, yh, vh, minSamplesEff, _csvLog.Rows.Count);
            return new { available = true, channel = vh, xChannel = xh, yChannel = yh, analysis };
        }

        /// <summary>The log rows as (X, Y, V) samples, read by the log headers ResolveLogHeader gave.</summary>
        private IEnumerable<(double? X, double? Y, double? V)> PreparedRowsForLog(string xHeader, string yHeader, string valueHeader)
            => _csvLog!.Rows.Select(r => (r.GetValueOrDefault(xHeader), r.GetValueOrDefault(yHeader), r.GetValueOrDefault(valueHeader)));

        /// <summary>
        /// Maps a channel reference (channelId or CSV column, any case) to the real
        /// log column header — header exactly, then the normalized header map, then
        /// the SignalMapping's CSV column — or null.
        /// </summary>
        private string? ResolveLogHeader(string name)
        {
            // Resolution order is exact header ignoring case, then the normalized header map, then
            // the mapping's CSV column. The first hit wins.
            if (string.IsNullOrWhiteSpace(name) || _csvLog is null) return null;
            string? exact = _csvLog.Headers
                .FirstOrDefault(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact;
            string key = NormalizeKey(name);
            if (_csvHeaderMap.TryGetValue(key, out var h)) return h;
            var sm = WorkspaceSignalMappings.FirstOrDefault(m => NormalizeKey(m.ChannelId) == key);
            if (sm is not null && !string.IsNullOrWhiteSpace(sm.CsvColumn))
            {
                // The mapped CSV column is looked up normalized first, then by a case-insensitive
                // exact match.
                if (_csvHeaderMap.TryGetValue(NormalizeKey(sm.CsvColumn), out var h2)) return h2;
                return _csvLog.Headers.FirstOrDefault(
                    h => string.Equals(h, sm.CsvColumn, StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        // ----------------------------------------------------------------------
        //  read-back — export the selected (windowed, optionally downsampled)
        //  rows to a CSV or JSON file under the local app-data folder, replying
        //  with the file path, row count, columns, sample rate and notes.
        // ----------------------------------------------------------------------
        public object ExportLogForAi(IReadOnlyList<string>? channels, double? tMinSec, double? tMaxSec,
                                     double? downsampleHz, bool includeDerived, bool applyFilters,
                                     string? format)
        {
            if (_csvLog is null) return new { available = false, reason = "No log is loaded." };

            var extract = BuildLogExtract(channels, tMinSec, tMaxSec, downsampleHz,
                                          includeDerived, applyFilters);

            var fmt = (format ?? "csv").Trim().ToLowerInvariant();
            // Any format other than csv or json falls back to csv.
            if (fmt != "csv" && fmt != "json") fmt = "csv";
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "TortarixTunerToolkit", "ai-exports", "ftt-log-export." + fmt);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            string payload = fmt == "json" ? BuildJson(extract) : BuildCsv(extract);
            // The payload is written to a temp file and then moved over the target, so the fixed
            // path is replaced whole. Each export overwrites the previous file of the same format.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, payload);
            File.Move(tmp, file, overwrite: true);

            return new { available = true, file, rowCount = extract.Rows.Count,
                         columns = extract.Columns.ToArray(), sampleRateHz = extract.SampleRateHz, note = extract.Note };
        }

        /// <summary>
        /// The inline slice of the read-back: the window's channel values returned
        /// directly in the reply, column-wise. Uses the same BuildLogExtract as
        /// export_log_for_ai; bounded by a hard cell cap, with a note when it trims.
        /// </summary>
        public object ReadLogSeries(IReadOnlyList<string>? channels, double? tMinSec, double? tMaxSec,
                                    double? downsampleHz)
        {
            if (_csvLog is null) return new { available = false, reason = "No log is loaded." };

            var extract = BuildLogExtract(channels, tMinSec, tMaxSec, downsampleHz);
            var rows = extract.Rows;
            var note = extract.Note;
            var sampleRate = extract.SampleRateHz;

            // Bound the reply. Trim ROWS (not columns) so the caller keeps the full
            // column set for whatever window it did get.
            long maxCells = 20000;
            // Math.Max(1, …) still counts rows toward the cap when no columns are selected.
            long totalCells = (long)rows.Count * Math.Max(1, extract.Columns.Count);
            if (totalCells > maxCells)
            {
                // Ceiling makes the trimmed row set fit under the cap. For example, 5000 rows × 10
                // columns = 50000 cells gives stride 3, which leaves 1667 rows (16670 cells). The
                // reported rate is divided by the same stride.
                int stride = (int)Math.Ceiling(totalCells / (double)maxCells);
                rows = rows.Where((_, k) => k % stride == 0).ToList();
                sampleRate = sampleRate.HasValue ? sampleRate.Value / stride : sampleRate;
                note = Append(note, $"auto-downsampled to {rows.Count} rows (every {stride}th) to fit the inline cap of {maxCells} cells — use provide_log_to_ai for the full data");
            }

            // Transpose into channel-keyed columns.
            var series = new Dictionary<string, double?[]>();
            for (int c = 0; c < extract.Columns.Count; c++)
            {
                var col = new double?[rows.Count];
                for (int k = 0; k < rows.Count; k++) col[k] = rows[k][c];
                series[extract.Columns[c]] = col;
            }

            return new { available = true, rowCount = rows.Count, columns = extract.Columns.ToArray(),
                         sampleRateHz = sampleRate, note, series };
        }

        // ====================================================================
        //  Shared log/series extraction
        // ====================================================================

        /// <summary>Window-filter + downsample a prepared log into a channel→row extract.</summary>
        private LogExtract BuildLogExtract(IReadOnlyList<string>? channels, double? tMin, double? tMax,
                                                  double? downsampleHz, bool includeDerived = false, bool applyFilters = false)
        {
            // 1) The row/time SOURCE. RAW stays the default; derived channels and
            // the row filters both need the prepared log.
            List<double> times;
            var notes = new List<string>();
            List<Dictionary<string, double?>> rawRows;
            List<string> columns;
            if (includeDerived || applyFilters)
            {
                var prepared = EnsurePreparedLog();
                // The prepared rows are copied to a list so row filtering can replace it without
                // touching the prepared log.
                rawRows = prepared.Rows.ToList();
                times = prepared.Times?.ToList() ?? new List<double>();
                // Columns are the union of keys across all prepared rows, in first-seen order,
                // with duplicates that differ only in case dropped.
                var header = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                columns = new List<string>();
                foreach (var r in rawRows)
                    foreach (var k in r.Keys)
                        if (header.Add(k)) columns.Add(k);
                if (applyFilters)
                {
                    var fs = new RowFilterSet(_formulas, CustomFilters);
                    var fr = new List<Dictionary<string, double?>>();
                    var ft = new List<double>();
                    for (int i = 0; i < rawRows.Count; i++)
                        if (fs.Passes(rawRows[i]))
                        {
                            fr.Add(rawRows[i]);
                            // Times must stay index-aligned with the filtered rows. A row past the
                            // end of the time list gets NaN, so any time window later drops it.
                            ft.Add(i < times.Count ? times[i] : double.NaN);
                        }
                    rawRows = fr;
                    times = ft;
                    notes.Add("only rows passing enabled row-filters");
                }
                if (includeDerived) notes.Add("includes derived time/math channels (normalized names)");
            }
            else
            {
                rawRows = _csvLog.Rows;
                columns = _csvLog.Headers.ToList();
                // The raw time column is the first header whose normalized name is "time". With
                // none, every time is NaN, so a time window keeps no rows and no rate is computed.
                string? timeKey = _csvLog.Headers.FirstOrDefault(h => NormalizeKey(h) == "time");
                times = new List<double>(rawRows.Count);
                foreach (var r in rawRows)
                    times.Add(timeKey != null && r.TryGetValue(timeKey, out var t) && t.HasValue ? t.Value : double.NaN);
            }

            // 2) Resolve the channel subset (every column when none given).
            List<string> selCols;
            if (channels != null && channels.Count > 0)
            {
                selCols = new List<string>();
                foreach (var req in channels)
                {
                    var match = columns.FirstOrDefault(c =>
                        string.Equals(c, req, StringComparison.OrdinalIgnoreCase) ||
                        NormalizeKey(c) == NormalizeKey(req));
                    // A channel requested twice, or under two spellings of the same column, is
                    // added once.
                    if (match is not null) { if (!selCols.Contains(match)) selCols.Add(match); }
                    else notes.Add($"channel '{req}' not found — skipped");
                }
                // When none of the requested channels match, all columns are returned rather than
                // an empty extract.
                if (selCols.Count == 0) { selCols = columns; notes.Add("no requested channels matched — returned all"); }
            }
            else selCols = columns;

            // 3) Time-window filter (seconds, relative to the Time column).
            var keepIdx = Enumerable.Range(0, rawRows.Count).ToList();
            if (tMin.HasValue || tMax.HasValue)
            {
                keepIdx = keepIdx.Where(i =>
                {
                    double t = i < times.Count ? times[i] : double.NaN;
                    // With a window bound set, rows without a time value are always excluded. With
                    // no bounds, every row is kept.
                    if (double.IsNaN(t)) return false;
                    if (tMin.HasValue && t < tMin.Value) return false;
                    if (tMax.HasValue && t > tMax.Value) return false;
                    return true;
                }).ToList();
                notes.Add($"time window [{tMin?.ToString(Inv) ?? "-inf"}, {tMax?.ToString(Inv) ?? "+inf"}] s");
            }

            // 4) Sample rate of the rows we have, then decimate to the
            // downsample cap.
            var (rate, _, _) = ComputeRate(keepIdx.Select(i => i < times.Count ? times[i] : double.NaN)
                                                  .Where(t => !double.IsNaN(t)).ToList());
            double? outRate = rate;
            if (downsampleHz is > 0 && rate is > 0 && rate.Value > downsampleHz.Value)
            {
                // Decimation only happens when the measured rate is above the requested one. The
                // stride is rounded, so the output rate is approximate. For example, 100 Hz capped
                // at 30 Hz gives stride 3 and about 33.3 Hz out.
                int stride = Math.Max(1, (int)Math.Round(rate.Value / downsampleHz.Value));
                keepIdx = keepIdx.Where((_, k) => k % stride == 0).ToList();
                outRate = rate.Value / stride;
                notes.Add($"downsampled ~{rate.Value.ToString("0.#", Inv)}Hz to ~{outRate.Value.ToString("0.#", Inv)}Hz (every {stride}th row)");
            }

            // 5) Materialize.
            var outRows = new List<double?[]>(keepIdx.Count);
            foreach (int i in keepIdx)
            {
                var r = rawRows[i];
                var vals = new double?[selCols.Count];
                // A channel absent from a row comes out as null, so every output row has one slot
                // per selected column.
                for (int c = 0; c < selCols.Count; c++) vals[c] = r.TryGetValue(selCols[c], out var v) ? v : null;
                outRows.Add(vals);
            }

            return new LogExtract(selCols, outRows, outRate, string.Join("; ", notes));
        }
    }
}
