/*
 * Keeps map definitions consistent with their data source. Debounces map and heatmap recomputation
 * through two dispatcher timers, and derives the heatmap colour range from every grid cell.
 * Rebuilds the set of usable channel fields from log headers, workspace configuration, signal
 * mappings, time channels and maths channels. During a refresh, RefreshAvailabilityState records
 * each field passed to AddAvailableField in _availableFieldsBuilder while AddAvailableField also
 * edits AvailableFields in place; the finally block then prunes whatever was not re-added.
 * Selection properties mirror into the workspace, and changes to the filter and smart-fill
 * settings objects mark the configuration dirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel : NotifyBase
    {
        /// <summary>
        /// The flag turns any nested call made while it is set into a no-op, so property
        /// assignments below that raise notifications cannot re-enter and fight over the fields.
        /// </summary>
        private void NormalizeMapDefinition(MapDefinition map, string? changedPropertyName = null)
        {
            if (_isNormalizingMapDefinition) return;
            _isNormalizingMapDefinition = true;
            try
            {
                // Data-source change is the authoritative switch: reset the
                // unused source state and let UsesFormula keep SourceKind in
                // sync for the other direction.
                if (changedPropertyName == nameof(MapDefinition.SourceKind))
                {
                    // The chosen kind decides what survives. LogDerived keeps the log channel and
                    // drops the formula and config saving; Computed keeps the formula; UserEntered
                    // keeps SaveContentsToConfig as the user set it; any other kind clears all
                    // three.
                    switch (map.SourceKind)
                    {
                        case MapSourceKind.LogDerived:
                            map.Formula = null;
                            map.SaveContentsToConfig = false;
                            break;
                        case MapSourceKind.Computed:
                            map.LogValueChannelId = null;
                            map.SaveContentsToConfig = false;
                            break;
                        case MapSourceKind.UserEntered:
                            map.LogValueChannelId = null;
                            map.Formula = null;
                            break;
                        default:
                            map.LogValueChannelId = null;
                            map.Formula = null;
                            map.SaveContentsToConfig = false;
                            break;
                    }
                    // Returning skips the inference below, so the kind just picked stands for this
                    // call even if a source field still implies another kind.
                    return;
                }

                // Otherwise the source still implies the kind: a formula is a
                // computed value; a log channel with no formula is a log-
                // derived value. A user-entered source is left as chosen.
                if (UsesFormula(map))
                {
                    // A formula wins over a log channel: a map with both becomes Computed and
                    // loses its channel. Each write is guarded so values that already match are
                    // not assigned again.
                    if (map.SourceKind != MapSourceKind.Computed)
                        map.SourceKind = MapSourceKind.Computed;
                    if (!string.IsNullOrWhiteSpace(map.LogValueChannelId))
                        map.LogValueChannelId = null;
                    if (map.SaveContentsToConfig)
                        map.SaveContentsToConfig = false;
                }
                else if (!string.IsNullOrWhiteSpace(map.LogValueChannelId))
                {
                    // Reached only without a formula: a non-blank log channel makes the map
                    // LogDerived.
                    if (map.SourceKind != MapSourceKind.LogDerived)
                        map.SourceKind = MapSourceKind.LogDerived;
                    if (!string.IsNullOrWhiteSpace(map.Formula))
                        map.Formula = null;
                    if (map.SaveContentsToConfig)
                        map.SaveContentsToConfig = false;
                }
            }
            finally
            {
                // Cleared in finally so an exception from a setter cannot leave every later
                // normalization silently skipped.
                _isNormalizingMapDefinition = false;
            }
        }

        /// <summary>
        /// Debounce: each call restarts the countdown, so a burst of calls within delayMs gives one
        /// RecomputeMaps with the last reason. Calls are dropped while recomputation is suppressed
        /// or already running, and a negative delay is clamped to 0.
        /// </summary>
        private void ScheduleRecomputeMaps(int delayMs = 200, string reason = "unknown")
        {
            if (_recomputeSuppressed.IsActive || _isRecomputingMaps) return;
            _recomputeReason = reason;
            _recomputeTimer ??= new DispatcherTimer();
            // Removing before adding keeps exactly one Tick handler attached however often this
            // runs.
            _recomputeTimer.Tick -= RecomputeTimer_OnTick;
            _recomputeTimer.Tick += RecomputeTimer_OnTick;
            // Stopping first makes the new Interval take effect and restarts the countdown from
            // zero.
            _recomputeTimer.Stop();
            _recomputeTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(0, delayMs));
            _recomputeTimer.Start();
        }

        private void RecomputeTimer_OnTick(object? sender, EventArgs e)
        {
            // Stopping first makes each schedule fire once. The timer is known to exist because
            // this handler is attached only after it is created.
            _recomputeTimer!.Stop();
            RecomputeMaps();
        }

        public void RequestRecomputeAfterEdit()
        {
            // The heatmap pass is queued with no delay and the map recompute after 50 ms; both run
            // on the dispatcher after the current handler returns. The controller's map is marked
            // dirty when set, otherwise the displayed layer.
            ScheduleHeatmapRecompute(0);
            ScheduleRecomputeMaps(50, "unknown");
            MarkMapContentsDirty(_controllerMapId ?? SelectedMapLayer);
        }

        public double HeatmapMin
        {
            // HeatmapMin and HeatmapMax are both 0 whenever HeatmapHasRange is false. Otherwise
            // they hold the finite extremes found by the last range pass.
            get => _heatmapMin;
            private set => Set(ref _heatmapMin, value);
        }

        public double HeatmapMax
        {
            get => _heatmapMax;
            private set => Set(ref _heatmapMax, value);
        }

        public bool HeatmapHasRange
        {
            get => _heatmapHasRange;
            private set => Set(ref _heatmapHasRange, value);
        }

        private void ScheduleHeatmapRecompute(int delayMs = 50)
        {
            // Same restart-the-countdown debounce as the map timer, but with no suppression check
            // here; the cell hook applies those checks itself.
            _heatmapTimer ??= new DispatcherTimer();
            _heatmapTimer.Tick -= HeatmapTimer_OnTick;
            _heatmapTimer.Tick += HeatmapTimer_OnTick;
            _heatmapTimer.Stop();
            _heatmapTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(0, delayMs));
            _heatmapTimer.Start();
        }

        private void HeatmapTimer_OnTick(object? sender, EventArgs e)
        {
            _heatmapTimer!.Stop();
            RecomputeHeatmapRangeForCurrentLayer();
        }

        // Walk every cell in _cells (entire grid, not just the visible
        // viewport) and produce a min/max range over the displayed values.
        private void RecomputeHeatmapRangeForCurrentLayer()
        {
            // An empty or missing grid reports no range and returns before FitGridCellSize.
            if (_cells == null || _cells.Length == 0)
            {
                HeatmapHasRange = false;
                HeatmapMin = 0;
                HeatmapMax = 0;
                return;
            }
            int rows = _cells.GetLength(0);
            int cols = _cells.GetLength(1);
            if (rows <= 0 || cols <= 0)
            {
                HeatmapHasRange = false;
                HeatmapMin = 0;
                HeatmapMax = 0;
                return;
            }

            // Infinite seeds let the first finite value replace both bounds.
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            bool any = false;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    var cell = _cells[r, c];
                    var v = GetHeatmapValueForCurrentLayer(cell);
                    if (v == null) continue;
                    // NaN and infinite values are skipped so they cannot widen or poison the
                    // range.
                    if (double.IsNaN(v.Value) || double.IsInfinity(v.Value)) continue;
                    any = true;
                    if (v.Value < min) min = v.Value;
                    if (v.Value > max) max = v.Value;
                }
            }

            // A zero span is reported as no range, like a grid with no values. Example: values
            // {10, 14, null, NaN} give min 10 and max 14 with a range; values {12.5, 12.5} give no
            // range.
            if (!any || min == max)
            {
                HeatmapHasRange = false;
                HeatmapMin = 0;
                HeatmapMax = 0;
            }
            else
            {
                HeatmapHasRange = true;
                HeatmapMin = min;
                HeatmapMax = max;
            }
            // Runs after every completed pass, including the no-range outcome, but not after the
            // early returns for an empty grid.
            FitGridCellSize();
        }

        private double? GetHeatmapValueForCurrentLayer(CellViewModel c)
        {
            // Null marks a cell with nothing to show, and the range pass skips it.
            return c.DisplayValue;
        }

        private void HookHeatmapOnCell(CellViewModel cell)
        {
            // Only MapValues changes reschedule the heatmap. Notifications raised during
            // suppression, computation or recompute are dropped. The handler captures this view
            // model and is not removed here.
            cell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(CellViewModel.MapValues)) return;
                if (_recomputeSuppressed.IsActive || _isComputing || _isRecomputingMaps) return;
                ScheduleHeatmapRecompute();
            };
        }

        public MapAction? SelectedAction
        {
            get => _selectedAction;
            set
            {
                // CanExecute is re-evaluated only when the selection actually changes.
                if (Set(ref _selectedAction, value))
                    RemoveActionCommand.RaiseCanExecuteChanged();
            }
        }

        void AvailableFieldsChanged()
        {
            // Notifies the views and caches that depend on AvailableFields.
            RefreshScatterZFields();
            InvalidateChannelMeta();
            RefreshGraphChannels();
        }

        void RefreshAvailabilityState()
        {
            // Reentrancy guard: a refresh started from inside a refresh is ignored.
            if (_isRefreshingAvailability)
                return;

            _isRefreshingAvailability = true;
            // The builder collects every field added during this refresh, ignoring case; the
            // finally block uses it to prune stale entries.
            _availableFieldsBuilder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                _channelMeta = null;

                // Normalized header keys, with blanks dropped and case-insensitive duplicates
                // removed, keeping the first spelling in header order.
                var csvFields = CsvHeaders
                    .Select(NormalizeKey)
                    .Where(k => k.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The comparison is order-sensitive and exact-case, so the collection is left
                // untouched when the headers produce the same list.
                if (!LogColumnFields.SequenceEqual(csvFields))
                {
                    LogColumnFields.Clear();
                    foreach (string field in csvFields)
                        LogColumnFields.Add(field);
                }

                AddConfiguredWorkspaceChannelsToAvailableFields();

                // Without a loaded log, a maths channel counts as available only when enabled,
                // named and with an expression; inputs are not checked.
                if (_csvLog == null)
                {
                    foreach (var m in MathChannels)
                    {
                        // ok can be true only when m is not null, which is what the m! below
                        // relies on.
                        bool ok = m?.Enabled == true &&
                                  !string.IsNullOrWhiteSpace(m.Name) &&
                                  !string.IsNullOrWhiteSpace(m.Expression);
                        if (m != null)
                            m.IsAvailable = ok;
                        if (ok)
                            AddAvailableField(NormalizeKey(m!.Name));
                    }

                    foreach (var f in CustomFilters)
                        f.IsAvailable = false;

                    // The return still runs the finally block, so AvailableFields is pruned to the
                    // workspace fields and the maths channels added above.
                    return;
                }

                // The working set of names the log can supply. It grows with mapped channel ids
                // and time channel outputs, and both the maths resolution and the filter checks
                // read it.
                var csvFieldSet = new HashSet<string>(
                    CsvHeaders.Select(NormalizeKey),
                    StringComparer.OrdinalIgnoreCase);

                // Log columns bound through signal mappings are available
                // under their channel id as well.
                AddConfiguredSignalMappingFields(csvFieldSet);
                // A mapped signal id becomes a field only when the set above already holds it.
                foreach (string mappedId in MappedSignalIds())
                    if (csvFieldSet.Contains(mappedId))
                        AddAvailableField(mappedId);

                // Enabled time channel outputs count as log fields, so maths channels and filters
                // may reference them.
                foreach (var t in TimeChannels)
                {
                    if (t?.Enabled == true && !string.IsNullOrWhiteSpace(t.OutputChannelName))
                    {
                        string name = NormalizeKey(t.OutputChannelName);
                        csvFieldSet.Add(name);
                        AddAvailableField(name);
                    }
                }

                // Output names of the maths channels resolved so far in this refresh.
                var availableChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var m in MathChannels)
                {
                    // Every channel starts unresolved with no missing inputs; a channel never
                    // resolved below keeps this state.
                    m.IsAvailable = false;
                    m.MissingInputs = Array.Empty<string>();
                }

                // Lets the lenient rule tell an absent log column from another maths channel that
                // has not resolved yet.
                var mathChannelNames = new HashSet<string>(
                    MathChannels.Select(m => NormalizeKey(m.Name)),
                    StringComparer.OrdinalIgnoreCase);

                // Each pass either resolves at least one channel or ends the loop; the count plus
                // 2 bounds it. Example: B = [A]+1 listed before A = [rpm]*2. Pass 0 skips B and
                // resolves A; pass 1 resolves B; pass 2 changes nothing and exits.
                int maxPasses = MathChannels.Count + 2;
                for (int pass = 0; pass < maxPasses; pass++)
                {
                    bool changed = false;

                    // A strict sweep needs every input present. The lenient sweep runs only when
                    // the strict one resolved nothing in this pass.
                    foreach (bool ignoreChainDependencies in new[] { false, true })
                    {
                        foreach (var m in MathChannels)
                        {
                            // Unnamed channels and channels with no expression are never resolved.
                            if (string.IsNullOrWhiteSpace(m.Expression) || string.IsNullOrWhiteSpace(m.Name))
                                continue;

                            string outputName = NormalizeKey(m.Name);

                            if (availableChannels.Contains(outputName))
                                continue;

                            var requiredInputs = ExtractBracketNames(m.Expression)
                                .Select(NormalizeKey)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            var missing = requiredInputs
                                .Where(r =>
                                    !csvFieldSet.Contains(r) &&
                                    !availableChannels.Contains(r))
                                .ToList();

                            if (missing.Count > 0)
                            {
                                // Leniently, a channel is accepted when at least one input is
                                // present and no missing input names a maths channel. Example:
                                // [rpm]+[lambda] with rpm logged, lambda absent and no maths
                                // channel named lambda is accepted, with lambda listed as missing.
                                // An expression with no bracket references has nothing missing and
                                // resolves in the strict sweep.
                                if (!ignoreChainDependencies ||
                                    missing.Count == requiredInputs.Count ||
                                    missing.Any(mathChannelNames.Contains))
                                {
                                    continue;
                                }
                            }

                            availableChannels.Add(outputName);
                            m.IsAvailable = true;
                            // Missing inputs keep the expression's own bracket spelling,
                            // deduplicated ignoring case.
                            m.MissingInputs = ExtractBracketNames(m.Expression)
                                .Where(t => missing.Contains(NormalizeKey(t), StringComparer.OrdinalIgnoreCase))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToArray();
                            changed = true;

                            // A disabled channel still satisfies other channels' dependencies but
                            // is not offered as a field.
                            if (m.Enabled)
                                AddAvailableField(outputName);
                        }

                        // After a sweep that resolved something, the next pass starts strict
                        // again, so new outputs are used before falling back to lenient
                        // acceptance.
                        if (changed)
                            break;
                    }

                    if (!changed)
                        break;
                }

                // A filter is available when every bracket input is a log-derived field or a
                // resolved maths channel, including partially resolved or disabled ones. A filter
                // with no bracket references is available because All on an empty sequence is
                // true; a blank expression never is.
                foreach (var f in CustomFilters)
                {
                    if (string.IsNullOrWhiteSpace(f.Expression))
                    {
                        f.IsAvailable = false;
                        continue;
                    }

                    var inputs = ExtractBracketNames(f.Expression)
                        .Select(NormalizeKey);

                    f.IsAvailable = inputs.All(i =>
                        csvFieldSet.Contains(i) ||
                        availableChannels.Contains(i));
                }
            }
            finally
            {
                // The builder is detached before pruning so that later AddAvailableField calls
                // outside a refresh do not record into it.
                var availableFields = _availableFieldsBuilder;
                _availableFieldsBuilder = null;

                if (availableFields != null)
                {
                    // Walks backwards so each RemoveAt leaves the indices still to visit
                    // unchanged. An entry survives only if it was re-added during this refresh,
                    // compared ignoring case.
                    for (int i = AvailableFields.Count - 1; i >= 0; i--)
                    {
                        if (!availableFields.Contains(AvailableFields[i]))
                            AvailableFields.RemoveAt(i);
                    }
                }

                // The guard is cleared before dependents are notified, so a refresh they request
                // is not ignored.
                _isRefreshingAvailability = false;

                // When the flag is set, dependents are notified once, after pruning has finished.
                if (_availableFieldsChangedDuringRefresh)
                {
                    _availableFieldsChangedDuringRefresh = false;
                    AvailableFieldsChanged();
                }
            }
        }

        private void AddConfiguredWorkspaceChannelsToAvailableFields()
        {
            // Workspace axes are global channel names; make configured axes
            // available even if their log CSV column was not named X/Y.
            foreach (var grid in Workspace?.AllGrids ?? Enumerable.Empty<GridDefinition>())
            {
                AddAvailableField(grid.AxisX?.ChannelId);
                AddAvailableField(grid.AxisY?.ChannelId);
            }

            // Signal mappings and log-column map bindings are available even
            // though their exact spelling lives in CSV or workspace JSON.
            if (Workspace?.SignalMappings != null)
            {
                foreach (var mapping in Workspace.SignalMappings)
                    AddAvailableField(mapping.ChannelId);
            }
            if (Workspace?.Maps != null)
            {
                foreach (var map in Workspace.Maps)
                    AddAvailableField(map.LogValueChannelId);
            }
        }

        /// <summary>
        /// Adds a mapping's channel id to the given set when its mapped log column is already in
        /// the set. Example: a channel id rpm mapped to a column named Engine Speed, with that
        /// column in the log headers, adds the normalized rpm key. Mappings with a blank id or
        /// column are skipped.
        /// </summary>
        private void AddConfiguredSignalMappingFields(ISet<string> fields)
        {
            // The workspace can bind log columns with different CSV/channel
            // spellings. Resolve those in terms of the exact CSV headers.
            foreach (var mapping in MappingsForPreparedLog())
            {
                string channel = NormalizeKey(mapping.ChannelId);
                string csvColumn = NormalizeKey(mapping.CsvColumn);
                if (!string.IsNullOrWhiteSpace(channel) &&
                    !string.IsNullOrWhiteSpace(csvColumn) &&
                    fields.Contains(csvColumn))
                {
                    fields.Add(channel);
                }
            }
        }

        private void AddAvailableField(string? field)
        {
            // Blank names are ignored, so callers may pass nullable ids directly.
            if (string.IsNullOrWhiteSpace(field))
                return;

            string normalized = NormalizeKey(field);

            // Prefer the configured signal spelling, then a maths/time
            // channel's own spelling, over the normalized key.
            string display = FindSignal(normalized)?.Id ?? NamedSpelling(normalized) ?? normalized;

            // Recorded only while a refresh is running; otherwise the builder is null and only
            // AvailableFields changes.
            _availableFieldsBuilder?.Add(display);

            // A linear case-insensitive search keeps at most one entry per name, ignoring case.
            int identicalIndex = -1;
            for (int i = 0; i < AvailableFields.Count; i++)
            {
                if (string.Equals(AvailableFields[i], display, StringComparison.OrdinalIgnoreCase))
                {
                    identicalIndex = i;
                    break;
                }
            }

            if (identicalIndex < 0)
            {
                AvailableFields.Add(display);
            }
            else if (AvailableFields[identicalIndex] != display)
            {
                // An entry that differs only in case is replaced by the preferred spelling.
                // Example: an existing RPM entry becomes rpm when the configured signal id is
                // spelled rpm.
                AvailableFields[identicalIndex] = display;
            }
        }

        // The trimmed math/time channel name that equals `key` ignoring case,
        // or null when there is none.
        private string? NamedSpelling(string key)
        {
            // Maths channel names are searched before time channel outputs, and the first match
            // wins. Null names stay null after the trim and never match.
            return MathChannels.Select(m => m.Name)
                .Concat(TimeChannels.Select(t => t.OutputChannelName))
                .Select(n => n?.Trim())
                .FirstOrDefault(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase));
        }

        // Assigning null installs a fresh settings object.
        public CellFilterSettings CellFilters
        {
            get => _cellFilters;
            set
            {
                // Reassigning the same instance does nothing. The old object's handler is detached
                // so it no longer triggers recomputes.
                if (ReferenceEquals(_cellFilters, value)) return;
                if (_cellFilters != null)
                    _cellFilters.PropertyChanged -= CellFilters_PropertyChanged;
                _cellFilters = value ?? new CellFilterSettings();
                // Every object installed through this setter, including the fresh default, is
                // migrated before use.
                _cellFilters.Migrate();
                _cellFilters.PropertyChanged += CellFilters_PropertyChanged;
                Raise(nameof(CellFilters));
            }
        }

        public SmartFillSettings SmartFill
        {
            get => _smartFill;
            set
            {
                if (ReferenceEquals(_smartFill, value)) return;
                // The field is dereferenced without a null check, so it must already hold an
                // object before the first assignment.
                _smartFill.PropertyChanged -= SmartFill_PropertyChanged;
                _smartFill = value ?? new SmartFillSettings();
                _smartFill.PropertyChanged += SmartFill_PropertyChanged;
                Raise(nameof(SmartFill));
            }
        }

        // Smart fill changes affect map values and therefore must participate
        // in config dirty-state tracking.
        private void SmartFill_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            MarkDirty();
        }

        public event Action? MapsRecomputed;

        /// <summary>
        /// Per log-derived map: the number of cells with raw samples, the
        /// number whose output was accepted, and the rejection reasons with
        /// their counts.
        /// </summary>
        public List<(string MapId, int Raw, int Kept, List<(string Reason, int Count)> Top)> CellFilterResults()
        {
            // Only log-derived maps without a formula and with a non-blank id are reported, each
            // scanning the whole grid. A cell counts only when its stats exist with RawCount above
            // 0, and a rejection without a reason is counted under ?. Example: 5 sampled cells, 3
            // accepted and 2 rejected with no reason give (id, 5, 3, [(?, 2)]). Reasons are in
            // dictionary order, not sorted by count.
            var result = new List<(string MapId, int Raw, int Kept, List<(string Reason, int Count)> Top)>();
            if (_cells == null || _cells.Length == 0) return result;
            foreach (var map in WorkspaceMaps.Where(m => m.SourceKind == MapSourceKind.LogDerived &&
                                                      !UsesFormula(m) && !string.IsNullOrWhiteSpace(m.MapId)))
            {
                int raw = 0, kept = 0;
                var reasons = new Dictionary<string, int>(StringComparer.Ordinal);
                var cells = _cells;
                // Iterating from lower to upper bounds works for arrays with any index base.
                int lastRow = cells.GetUpperBound(0);
                int lastCol = cells.GetUpperBound(1);
                for (int r = cells.GetLowerBound(0); r <= lastRow; r++)
                    for (int c = cells.GetLowerBound(1); c <= lastCol; c++)
                    {
                        var stats = cells[r, c].GetRuntimeStats(map.MapId);
                        if (stats != null && stats.RawCount > 0)
                        {
                            raw++;
                            if (stats.OutputAccepted) kept++;
                            else
                            {
                                string reason = stats.RejectedBy ?? "?";
                                reasons[reason] = reasons.TryGetValue(reason, out int n) ? n + 1 : 1;
                            }
                        }
                    }
                result.Add((map.MapId, raw, kept,
                    reasons.Select(kv => (kv.Key, kv.Value)).ToList()));
            }
            return result;
        }

        private void CellFilters_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A filter change restarts both debounced recomputes and marks the configuration
            // dirty.
            RequestRecomputeAfterEdit();
            MarkDirty();
        }
        private static CellFilterSettings NewCellFilters()
        {
            // Built the same way the CellFilters setter builds its default: a new object, then
            // migrated.
            var settings = new CellFilterSettings();
            settings.Migrate();
            return settings;
        }

        // ----- custom filters -------------------------------------------

        public CustomFilterDefinition? SelectedCustomFilter
        {
            get => _selectedCustomFilter;
            set => Set(ref _selectedCustomFilter, value);
        }

        // ----- maths channels -------------------------------------------

        public MathChannelDefinition? SelectedMathChannel
        {
            get => _selectedMathChannel;
            set => Set(ref _selectedMathChannel, value);
        }

        // ----- time channels --------------------------------------------

        public TimeChannelDefinition? SelectedTimeChannel
        {
            get => _selectedTimeChannel;
            set => Set(ref _selectedTimeChannel, value);
        }
        /// <summary>
        /// A new list on every read: a map id A gives [A].
        /// </summary>
        public List<string> FormulaMapTokens => WorkspaceMaps.Select(m => $"[{m.MapId}]").ToList();

        public WorkspaceDefinition? Workspace
        {
            get => _workspace;
            private set => Set(ref _workspace, value);
        }

        /// <summary>
        /// The logical map currently displayed in the editor.
        /// </summary>
        public string SelectedMapLayer
        {
            // An unset layer reads as an empty string. The setter refreshes the grid and timeline
            // only on a real change while refresh is not suppressed.
            get => _selectedMapLayer ?? "";
            set
            {
                if (Set(ref _selectedMapLayer, value) && !_suppressDisplayedMapRefresh)
                {
                    RefreshGridDisplay(false, null);
                    RefreshTimelineForSelectedMap();
                }
            }
        }

        /// <summary>Id of the displayed map (<see cref="SelectedMapLayer"/>).</summary>
        public string? ActiveMapId => SelectedMapLayer;

        public string? MapToolTargetMapId
        {
            get => _mapToolTargetMapId;
            set
            {
                // Nothing below runs unless the value actually changed.
                if (!Set(ref _mapToolTargetMapId, value))
                    return;

                // The selection is mirrored into the workspace unless syncing is suppressed.
                if (!_suppressWorkspaceSelectionSync && Workspace != null)
                    Workspace.MapToolTargetMapId = value;

                // Selecting a target map that belongs to another grid
                // switches the displayed layer to that map.
                if (!_restoringToolTarget && !_suppressWorkspaceSelectionSync
                    && value != null
                    && !string.Equals(GridIdOfMap(value), CurrentGridId, StringComparison.OrdinalIgnoreCase))
                {
                    // Assigning SelectedMapLayer triggers its own grid and timeline refresh. This
                    // switch is skipped while a tool target is being restored, while syncing is
                    // suppressed, or when the target is on the current grid, compared ignoring
                    // case.
                    SelectedMapLayer = value;
                }
            }
        }

        public string? Map3DTopMapId
        {
            get => _map3DTopMapId;
            set
            {
                if (!Set(ref _map3DTopMapId, value))
                    return;
                // Mirrored into the workspace the same way as the tool target, with no layer
                // switch.
                if (!_suppressWorkspaceSelectionSync && Workspace != null)
                    Workspace.Map3DTopMapId = value;
            }
        }

        public string? Map3DBottomMapId
        {
            get => _map3DBottomMapId;
            set
            {
                if (!Set(ref _map3DBottomMapId, value))
                    return;
                // Mirrored like the top map.
                if (!_suppressWorkspaceSelectionSync && Workspace != null)
                    Workspace.Map3DBottomMapId = value;
            }
        }

        public IReadOnlyList<TimelineSeriesData> TimelineSeries => _timelineSeries;
        public IReadOnlyList<double> TimelineTimes => _timelineTimes;
        public bool TimelineHasData
        {
            get => _timelineHasData;
            private set => Set(ref _timelineHasData, value);
        }
        public int MapDisplayRevision
        {
            get => _mapDisplayRevision;
            private set => Set(ref _mapDisplayRevision, value);
        }
        public IReadOnlyList<CellViewModel> TimelineCursorPath => _timelineCursorPath;
        public bool TimelineCursorEnabled
        {
            // Reads true without a workspace. The value lives on the workspace, so the setter does
            // nothing without one and raises the change itself.
            get => Workspace?.TimelineCursorEnabled ?? true;
            set
            {
                if (Workspace == null || Workspace.TimelineCursorEnabled == value) return;
                Workspace.TimelineCursorEnabled = value;
                Raise(nameof(TimelineCursorEnabled));
                UpdateTimelineCursorCell();
            }
        }

        public string TimelineStatusText
        {
            get => _timelineStatusText;
            private set => Set(ref _timelineStatusText, value);
        }

        public int TimelineCursorIndex
        {
            get => _timelineCursorIndex;
            private set
            {
                // The readout and cursor cell update only when the index actually changes.
                if (Set(ref _timelineCursorIndex, value))
                {
                    UpdateTimelineReadout();
                    UpdateTimelineCursorCell();
                }
            }
        }

        public bool IsGridReadOnly
        {
            get => _isGridReadOnly;
            private set => Set(ref _isGridReadOnly, value);
        }


        /// <summary>
        /// Get-only, so each command can be assigned only during construction.
        /// </summary>
        public RelayCommand LoadCsvCommand { get; }
        public RelayCommand CloseCsvCommand { get; }
        public RelayCommand LoadConfigCommand { get; }
        public RelayCommand SaveConfigCommand { get; }
        public RelayCommand SaveConfigAsCommand { get; }
        public RelayCommand RecomputeCommand { get; }
        public RelayCommand SmoothSelectionCommand { get; }
        public RelayCommand InterpolateHorizontalCommand { get; }
        public RelayCommand InterpolateVerticalCommand { get; }
        public RelayCommand SmartFillCommand { get; }
        public RelayCommand PasteMapCommand { get; }
        public RelayCommand CopyMapCommand { get; }
        public RelayCommand OpenWorkspaceDesignerCommand { get; }
        public RelayCommand AddWorkspaceMapCommand { get; }
        public RelayCommand RemoveWorkspaceMapCommand { get; }
        public RelayCommand AddSignalMappingCommand { get; }
        public RelayCommand RemoveSignalMappingCommand { get; }
        public MapDefinition? SelectedWorkspaceMap
        {
            get => _selectedWorkspaceMap;
            set
            {
                // The remove command's CanExecute is refreshed only when the selection changes.
                if (Set(ref _selectedWorkspaceMap, value))
                    RemoveWorkspaceMapCommand.RaiseCanExecuteChanged();
            }
        }

        public SignalMapping? SelectedSignalMapping
        {
            get => _selectedSignalMapping;
            set
            {
                // Same pattern as the workspace map selection.
                if (Set(ref _selectedSignalMapping, value))
                    RemoveSignalMappingCommand.RaiseCanExecuteChanged();
            }
        }

        // Keys under which per-map table overrides live in AppConfig.WorkspaceMapTables.
        private static void SetPersistedMapTable(AppConfig cfg, string key, MapTable? table)
        {
            // Upsert matching MapId ignoring case. An existing entry is rewritten to the given
            // key's spelling, and a null table is stored as null.
            var entry = cfg.WorkspaceMapTables.FirstOrDefault(m => string.Equals(m.MapId, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                cfg.WorkspaceMapTables.Add(new NamedMapTable { MapId = key, Table = table! });
            else
            {
                entry.MapId = key;
                entry.Table = table!;
            }
        }
    }
}
