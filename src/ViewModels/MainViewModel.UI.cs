/*
 * Provides the UI-facing side of the view model. A nesting busy indicator with a wait cursor wraps
 * background log loading, which reports progress. The map-adjust step is held as a number and as
 * culture-tolerant text, and feeds the add/subtract and multiply tools applied to the selected
 * cells of one editable map. Hover descriptions resolve a name by searching signals, math
 * channels, time channels, maps and raw log columns in turn. The data grid is attached with its
 * selection tracked so it can be restored later.
 */
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel
    {
        public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
        public string BusyText { get => _busyText; private set => Set(ref _busyText, value); }
        public string BusyDetail { get => _busyDetail; private set => Set(ref _busyDetail, value); }
        public Action RenderNow { get; set; }

        /// <summary>Shows the busy indicator until the returned scope is disposed. Scopes may nest.</summary>
        /// <param name="text">The status text during loading.</param>
        /// <param name="detail">More detail shown under the text.</param>
        private IDisposable Busy(string text, string detail = "")
        {
            // Nested calls only increase the depth and replace the text. IsBusy and the wait
            // cursor switch on only when going from idle to busy.
            _busyDepth++;
            BusyText = text;
            BusyDetail = detail;
            if (!IsBusy)
            {
                IsBusy = true;
                Mouse.OverrideCursor = Cursors.Wait;
            }
            // Lets the host repaint so the indicator appears before the caller's work occupies the
            // UI thread.
            RenderNow?.Invoke();
            return new BusyScope(this);
        }

        // --- Log loading ---

        // Several logs get the "N logs" label instead of a file name.
        private static string LogFilesLabel(string[] paths)
        {
            // A file that cannot be read counts as 0 bytes instead of failing the label.
            long bytes = paths.Sum(p => { try { return new FileInfo(p).Length; } catch { return 0L; } });
            // For example, 3 files totalling 2,500,000 bytes give "3 logs (2 MB)". A single
            // 500,000-byte file gives "name.csv (488 KB)".
            string size = bytes >= 1_048_576 ? $"{bytes / 1_048_576.0:0} MB" : $"{bytes / 1024.0:0} KB";
            return paths.Length == 1 ? Path.GetFileName(paths[0]) + " (" + size + ")" : $"{paths.Length} logs ({size})";
        }

        /// <summary>Reads one or more log CSVs in the background, then opens them.</summary>
        public async Task<bool> OpenLogInteractiveAsync(string[] paths)
        {
            // Rejects an empty selection and any load started while something else holds the busy
            // indicator.
            if (paths.Length == 0 || IsBusy) return false;
            // The selection may be trimmed here. The dropped count is passed on to the open step.
            var (files, droppedBySelection) = CapLogSelection(paths);
            CsvLog log;
            string warning;
            using (Busy("Reading " + LogFilesLabel(files), "0%"))
            {
                try
                {
                    // Progress<T> posts its callbacks to the captured context asynchronously, so
                    // reports can arrive after the load has finished. This flag stops those late
                    // reports from overwriting the detail text.
                    bool reading = true;
                    IProgress<double> progress = new Progress<double>(f =>
                    {
                        // The fraction is clamped to 0..1 and shown as a whole percent, for
                        // example 0.374 shows as 37%.
                        if (reading) BusyDetail = $"{Math.Clamp(f, 0, 1):P0}";
                    });
                    (log, warning) = await Task.Run(() =>
                        (CsvLog.TryLoadMany(files, out var parsed, out var w, f => progress.Report(f)) ? parsed : null, w));
                    reading = false;
                }
                catch (Exception ex)
                {
                    // A thrown exception is treated like a failed load, and its message becomes
                    // the status text.
                    log = null;
                    warning = ex.Message;
                }
            }
            // A false return from TryLoadMany also lands here, with its warning as the reason.
            if (log == null)
            {
                StatusText = "Failed to load CSV: " + warning;
                return false;
            }
            // Opening runs only after the busy scope has been disposed.
            return OpenLogInteractive(files, log, droppedBySelection);
        }

        public double MapAdjustStep { get => _mapAdjustStep; set { if (Set(ref _mapAdjustStep, value)) Raise(nameof(MapAdjustStepText)); } }
        public string MapAdjustStepText
        {
            // Formatted with the invariant culture and at most four decimals, for example 2.5
            // becomes "2.5".
            get => _mapAdjustStep.ToString("0.####", CultureInfo.InvariantCulture);
            set
            {
                // Tries invariant first, then the current culture, so "0.5" parses everywhere and
                // "0,5" parses under a comma-decimal culture. Text that parses in neither leaves
                // the step unchanged.
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                {
                    // Only MapAdjustStep is raised, not the text property, so the text being typed
                    // is not reformatted under the user.
                    _mapAdjustStep = v;
                    Raise(nameof(MapAdjustStep));
                }
            }
        }
        public RelayCommand IncrementSelectionCommand { get; private set; }
        public RelayCommand DecrementSelectionCommand { get; private set; }

        private void InitCellMathCommands()
        {
            // MapAdjustStep is read when the command runs, so changing the step needs no rebuild.
            // Both commands are enabled only while editing is allowed.
            IncrementSelectionCommand = new RelayCommand(() => AdjustSelection(MapAdjustStep), () => IsEditingAllowed);
            DecrementSelectionCommand = new RelayCommand(() => AdjustSelection(-MapAdjustStep), () => IsEditingAllowed);
        }

        /// <summary>Adds delta to the selected cells.</summary>  
        public void AdjustSelection(double delta)
        {
            // A zero or NaN delta returns before anything is recorded.
            if (delta == 0 || double.IsNaN(delta)) return;
            string label = (delta >= 0 ? "Add " : "Subtract ") + Math.Abs(delta).ToString(CultureInfo.InvariantCulture) + " to cells";
            RecordMapEdit(label, () => AdjustSelectionCore(delta));
            // Records the operation name and its amount.
            RecordToolStep("add", delta);
        }

        private void AdjustSelectionCore(double delta)
        {
            // The rectangle bounds are inclusive on both ends.
            if (!TryGetEditableSelection(out var rect, out var mapId)) return;
            var (minC, maxC, minR, maxR) = rect;
            _controllerMapId = mapId;
            int count = 0;
            for (int r = minR; r <= maxR; r++)
                for (int c = minC; c <= maxC; c++)
                {
                    var val = _cells[r, c].GetLayerValue(mapId);
                    // Empty cells stay empty and are left out of the count.
                    if (!val.HasValue) continue;
                    _cells[r, c].SetLayerValue(mapId, val.Value + delta, notify: true);
                    count++;
                }
            // Recompute runs only if a cell changed: the heatmap right away, and the maps after 50
            // ms.
            if (count > 0) { ScheduleHeatmapRecompute(0); ScheduleRecomputeMaps(50, "Adjust cells"); }
            // For example, a delta of -2 over 6 filled cells in map VE gives "Subtracted 2 from 6
            // cells in VE."
            StatusText = $"{(delta >= 0 ? "Added" : "Subtracted")} {Math.Abs(delta).ToString(CultureInfo.InvariantCulture)} {(delta >= 0 ? "to" : "from")} {count} cells in {mapId}.";
        }

        /// <summary>Multiplies the selected cells by factor.</summary>
        public void MultiplySelection(double factor)
        {
            // Only NaN is rejected, so factors of 1 or 0 still create an edit entry.
            if (double.IsNaN(factor)) return;
            RecordMapEdit("Multiply cells ×" + factor.ToString(CultureInfo.InvariantCulture), () => MultiplySelectionCore(factor));
            RecordToolStep("multiply", factor);
        }

        private void MultiplySelectionCore(double factor)
        {
            if (!TryGetEditableSelection(out var rect, out var mapId)) return;
            var (minC, maxC, minR, maxR) = rect;
            _controllerMapId = mapId;
            int count = 0;
            for (int r = minR; r <= maxR; r++)
                for (int c = minC; c <= maxC; c++)
                {
                    var val = _cells[r, c].GetLayerValue(mapId);
                    if (!val.HasValue) continue;
                    _cells[r, c].SetLayerValue(mapId, val.Value * factor, notify: true);
                    count++;
                }
            if (count > 0) { ScheduleHeatmapRecompute(0); ScheduleRecomputeMaps(50, "Multiply cells"); }
            StatusText = $"Multiplied {count} cells in {mapId} by {factor.ToString(CultureInfo.InvariantCulture)}.";
        }

        /// <summary>The selection rectangle and its target map, for the ± / × tool.</summary>
        /// <param name="rect">returns the rect</param>
        /// <param name="mapId">returns the target map</param>
        private bool TryGetEditableSelection(out (int c1, int c2, int r1, int r2) rect, out string mapId)
        {
            // The out values are set first, so callers get defined values when this returns false.
            rect = default;
            mapId = "";
            if (!RequireEditingAllowed()) return false;
            if (_cells == null) return false;
            var sel = GetSelectionRect();
            if (sel == null) { StatusText = "Select cells first, then use +/- or Multiply."; return false; }
            var target = GetMapToolTargetLayer();
            // The target must be one of EditableWorkspaceMaps, compared case-insensitively.
            // Otherwise the user is told to pick one.
            if (string.IsNullOrWhiteSpace(target) || !EditableWorkspaceMaps.Any(m => string.Equals(m.MapId, target, StringComparison.OrdinalIgnoreCase)))
            { StatusText = "Pick an editable target map in Map Tools (Tune Map) first — +/- and Multiply only work on editable maps."; return false; }
            rect = sel.Value; mapId = target;
            return true;
        }

        /// <summary>
        /// Hover text for a signal, math channel, time channel, map or log column name.
        /// </summary>
        /// <param name="token">the name to describe, with or without brackets</param>
        /// <returns>the description, or null if the name is unknown.</returns>
        public string DescribeChannel(string token, int depth = 0)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            // Whitespace and surrounding brackets are removed before normalizing, for example "
            // [RPM] " becomes "RPM".
            string t = token.Trim().TrimStart('[').TrimEnd(']').Trim();
            string key = NormalizeKey(t);
            if (key.Length == 0) return null;

            // Lookup order is signal, math channel, time channel, map, then raw log column. The
            // first match wins.
            var sb = new StringBuilder();
            var sig = FindSignal(key);
            if (sig != null)
            {
                sb.Append($"[{sig.Id}] {sig.Name}");
                if (sig.Unit.Length > 0) sb.Append($" — in {UnitLabel(sig.Unit)}");
                sb.AppendLine();
                if (_csvLog == null) sb.Append("No log loaded.");
                else
                {
                    var (col, cu) = ColumnForSignal(sig.Id);
                    if (col.Length == 0) sb.Append("Not in the loaded log. Workspace → Log Setup to connect its column.");
                    else
                    {
                        sb.Append($"From log column: {col}");
                        // The conversion note appears only when the signal has a unit and the
                        // canonical units differ, for example "(°C, converted to °F)".
                        if (cu.Length > 0) sb.Append(UnitConversion.Canonical(cu) != UnitConversion.Canonical(sig.Unit) && sig.Unit.Length > 0
                            ? $" ({UnitLabel(cu)}, converted to {UnitLabel(sig.Unit)})" : " (" + UnitLabel(cu) + ")");
                        if (ActiveLogProfile != null) sb.Append($"\nLog type: {ActiveLogProfile.Name}");
                    }
                }
                return sb.ToString();
            }

            var mc = MathChannels.FirstOrDefault(m => NormalizeKey(m.Name) == key);
            if (mc != null)
            {
                sb.Append($"Math channel {mc.Name} = {mc.Expression}");
                // The cannot-calculate warning takes precedence over the missing-inputs note.
                // Neither appears without a loaded log.
                if (!mc.IsAvailable && _csvLog != null) sb.Append("\n⚠ Can't be calculated from the loaded log.");
                else if (mc.MissingInputs.Length > 0 && _csvLog != null)
                    sb.Append($"\nNot in the loaded log, counted as 0: {string.Join(", ", mc.MissingInputs.Select(x => "[" + x + "]"))}");
                // Inputs are listed only at the top level. Nested calls pass depth 1, which stops
                // further expansion.
                if (depth == 0) AppendInputs(sb, mc.Expression);
                return sb.ToString();
            }

            var tc = TimeChannels.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.OutputChannelName) && NormalizeKey(x.OutputChannelName) == key);
            if (tc != null)
            {
                // Inserts a space before each capital letter that follows a lowercase one, for
                // example "RollingAverage" becomes "Rolling Average".
                string kind = Regex.Replace(tc.Kind.ToString(), "(?<=[a-z])([A-Z])", " $1");
                sb.Append($"{kind} channel {tc.OutputChannelName}, from [{FindSignal(tc.SourceChannelId)?.Id ?? tc.SourceChannelId}]");
                // Describes the source at depth 1 so it does not recurse again, and indents each
                // of its lines by two spaces.
                if (depth == 0) { var src = DescribeChannel(tc.SourceChannelId, 1); if (src != null) sb.Append("\n  ").Append(src.Replace("\n", "\n  ")); }
                return sb.ToString();
            }

            // Maps
            var map = WorkspaceMaps.FirstOrDefault(x => NormalizeKey(x.MapId) == key);
            if (map != null) return "Map: " + map.Name + (string.IsNullOrWhiteSpace(map.Formula) ? "" : " = " + map.Formula);

            // Raw log column (either an unassigned signal or one the log setup never saw)
            if (_csvLog != null)
            {
                var hdr = _csvLog.Headers.FirstOrDefault(h => NormalizeKey(h) == key);
                if (hdr != null)
                {
                    sb.Append($"Log column: {hdr}");
                    // Collects the distinct signal ids whose mapping reads this column, dropping
                    // mappings whose channel is not a known signal.
                    var feeders = MappingsForPreparedLog().Where(m => NormalizeKey(m.CsvColumn) == key)
                                                          .Select(m => FindSignal(m.ChannelId)?.Id).Where(id => id != null).Distinct().ToList();
                    // The time-column note takes precedence over listing feeders.
                    if (key == TimeChannelKey()) sb.Append("\nThe log's time column.");
                    else if (feeders.Count > 0) sb.Append($"\nFeeds signal {string.Join(", ", feeders.Select(f => "[" + f + "]"))}.");
                    else sb.Append("\nNo signal uses it. Workspace → Log Setup to give it one.");
                    return sb.ToString();
                }
            }
            // Returns null when no kind of name matches.
            return null;
        }

        private void AppendInputs(StringBuilder sb, string expression)
        {
            if (string.IsNullOrWhiteSpace(expression)) return;
            // Names are de-duplicated case-insensitively and capped at 8. Names that are not
            // signals are skipped.
            foreach (var name in ExtractBracketNames(expression).Distinct(StringComparer.OrdinalIgnoreCase).Take(8))
            {
                var sig = FindSignal(name);
                if (sig == null) continue;
                string col = ColumnForSignal(sig.Id).Column;
                sb.Append($"\n  [{sig.Id}] ← {(col.Length > 0 ? col : "not in the loaded log")}");
            }
        }

        /// <summary>
        /// Only "F" and "C" get a degree sign, for example "F" becomes "°F" while "kPa" is
        /// unchanged.
        /// </summary>
        private static string UnitLabel(string unit) => unit == "F" || unit == "C" ? "°" + unit : unit;

        // --- Math channels ---

        public IReadOnlyDictionary<string, ChannelMeta> LoadedChannelMeta => _csvLog?.Channels;

        // --- Actions ---
        public RelayCommand<MapAction> RunActionCommand { get; }
        public RelayCommand AddActionCommand { get; }
        public RelayCommand RemoveActionCommand { get; }

        // --- Grid ---
        public void AttachGrid(DataGrid grid)
        {
            // Unhooks the previous grid so its selection events stop reaching this view model.
            if (_grid != null) _grid.SelectedCellsChanged -= Grid_SelectedCellsChanged;
            _grid = grid;
            _grid.SelectedCellsChanged += Grid_SelectedCellsChanged;

            ApplySavedMapZoom();
            // If no cells exist yet, it creates 10 × 10 empty maps before the first display.
            if (_cells.Length == 0) CreateEmptyMaps(10, 10);
            // Y breakpoints are parsed from the axis input as a preview. Parse errors are
            // discarded here.
            var yPreview = AxisY.ParseBreakpoints(out _);
            RefreshGridDisplay(true, yPreview);
        }

        private void Grid_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            // Don't treat our own programmatic selection restore as new user interaction.
            if (_suppressGridSelectionTracking) return;
            // Keeps the latest user selection so it can be restored after the grid is rebuilt.
            _retainedGridSelection = CaptureGridSelection();
        }
    }
}
