/*
 * Loads CSV logs, either picked in a dialog or given as paths, into one in-memory log. It applies
 * the plan limits on how many logs load at once and how many minutes are kept, then refreshes the
 * dependent state and schedules a map recompute. It also unloads the log, opens and saves config
 * files, applies formula-based map actions, and interpolates rectangular cell selections.
 * Recomputing bins the prepared log rows onto every grid's cells, each row going to its nearest
 * breakpoints, and then finalizes the cell averages. Most steps share `_csvLog`, the active grid's
 * `_cells` (switched with `UseGrid`), the `_isComputing` flag and the `_recomputeSuppressed`
 * scope, and they defer recomputes to scheduled calls made outside that scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel : NotifyBase
    {
        /// <summary>
        /// Exposes the gain as text for binding. `double.TryParse` without a culture argument uses
        /// the current culture, and text that doesn't parse is ignored, so the previous gain is
        /// kept.
        /// </summary>
        public string DeltaApplyGain
        {
            get => _deltaApplyGain.ToString();
            set { if (double.TryParse(value, out var d)) _deltaApplyGain = d; }
        }

        /// <summary>
        /// Negative input is clamped to zero, so "-5" is stored as 0. The stored value is therefore
        /// a non-negative magnitude.
        /// </summary>
        public string DeltaApplyClampPositivePercent
        {
            get => _deltaApplyClampPositivePercent.ToString();
            set { if (double.TryParse(value, out var d)) _deltaApplyClampPositivePercent = Math.Max(0, d); }
        }

        /// <summary>
        /// Clamped to zero like the positive clamp, so the negative limit is also kept as a
        /// non-negative magnitude and "-3" becomes 0.
        /// </summary>
        public string DeltaApplyClampNegativePercent
        {
            get => _deltaApplyClampNegativePercent.ToString();
            set { if (double.TryParse(value, out var d)) _deltaApplyClampNegativePercent = Math.Max(0, d); }
        }

        /// <summary>
        /// Unlike the delta settings, this property parses and formats with the invariant culture,
        /// and it shows 50 while no workspace exists.
        /// </summary>
        public string TimelineTailLengthText
        {
            get => (Workspace?.TimelineTailLength ?? 50).ToString(CultureInfo.InvariantCulture);
            set
            {
                // Without a workspace there is nowhere to store the value, so the input is
                // dropped.
                if (Workspace == null) return;
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return;

                // A negative length is clamped, so "-10" is stored as 0.
                parsed = Math.Max(0, parsed);
                // An unchanged value skips both the property notification and the cursor redraw.
                if (Workspace.TimelineTailLength == parsed) return;

                Workspace.TimelineTailLength = parsed;
                Raise(nameof(TimelineTailLengthText));
                // Redraws the timeline cursor so the new tail length is visible immediately.
                UpdateTimelineCursorCell();
            }
        }

        /// <summary>
        /// The catch here is the only place load failures get reported, because an async void
        /// method gives its caller no task to observe.
        /// </summary>
        private async void LoadCsv()
        {
            try
            {
                // Stops the pending timers so that a queued recompute or heatmap pass can't run
                // while the log is being replaced.
                _recomputeTimer?.Stop();
                _heatmapTimer?.Stop();
                // Commits the cell edit before the row edit so that a value still being typed
                // lands in the grid before the log changes.
                _grid?.CommitEdit(DataGridEditingUnit.Cell, true);
                _grid?.CommitEdit(DataGridEditingUnit.Row, true);

                var dlg = new OpenFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    Multiselect = true,
                    InitialDirectory = GetPreferredCsvDirectory()
                };

                if (dlg.ShowDialog() != true)
                    return;

                // With `Multiselect`, `FileNames` holds every pick; `FileName` is only a fallback
                // for an empty array.
                await OpenLogInteractiveAsync(dlg.FileNames.Length > 0 ? dlg.FileNames : new[] { dlg.FileName });
            }
            catch
                (Exception ex)
            {
                StatusText = "Failed to load CSV: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the paths to load and how many were cut. With a limit of 1 and three paths, it
        /// keeps the first path and reports 2 dropped. A missing, non-integer or sub-1 limit leaves
        /// the list uncapped.
        /// </summary>
        private (string[] Paths, int Dropped) CapLogSelection(string[] paths)
        {
            // Plans may cap how many logs load at once — a larger drop/pick loads only the allowed ones and counts the rest.
            if (LicensingHost.LimitNow("logs_at_once") is int max and >= 1 && paths.Length > max)
                return (paths.Take(max).ToArray(), paths.Length - max);
            return (paths, 0);
        }

        /// <summary>
        /// `TryLoadMany` merges all the capped files into one `CsvLog`. A reported error and a
        /// thrown exception both end as a status message and false, and only a successful merge
        /// reaches `LoadCsvLog`.
        /// </summary>
        public bool LoadCsvFromPaths(string[] loadedFiles)
        {
            var (loadedFiles2, droppedBySelection) = CapLogSelection(loadedFiles);
            loadedFiles = loadedFiles2;

            CsvLog appendedLog;
            try
            {
                if (!CsvLog.TryLoadMany(loadedFiles, out appendedLog, out var loadError))
                {
                    StatusText = "Failed to load CSV: " + loadError;
                    return false;
                }
            }
            catch (Exception ex)
            {
                StatusText = "Failed to load CSV: " + ex.Message;
                return false;
            }

            return LoadCsvLog(appendedLog, loadedFiles, droppedBySelection);
        }

        /// <summary>
        /// Merges a parsed log into the current one, or adopts it, under recompute suppression. It
        /// then rebuilds the log-driven state and the status text. Rendering and the recompute are
        /// triggered only after the scope ends, and only on success.
        /// </summary>
        private bool LoadCsvLog(CsvLog appendedLog, string[] loadedFiles, int droppedBySelection = 0)
        {
            var planNotes = new List<string>();
            if (droppedBySelection > 0)
                planNotes.Add($"Your plan loads one log at a time, so {droppedBySelection:N0} other selected file(s) weren't loaded.");

            // When the plan allows at most one log and one is already open, the old log is closed
            // first. The new log therefore replaces it instead of being appended.
            if (LicensingHost.LimitNow("logs_at_once") is int maxLogs && maxLogs <= 1
                && _csvLog != null)
            {
                CloseCsv(); // free plan: this loads a new log in place of the current one, not on top of it
                planNotes.Add("Your plan loads one log at a time, so this replaced the previous log.");
            }

            bool computedCsvState = false;
            // Captured before `_csvLog` is assigned. After the replacement above this is also
            // true, because `CloseCsv` nulls the log.
            bool logFirstLoaded = _csvLog == null;
            // The busy indicator is disposed when the method returns, including on the early
            // failure returns.
            using var busy = this.Busy("Preparing " + LogFilesLabel(loadedFiles),
                $"{appendedLog.Rows.Count:N0} rows");
            // Suppresses recomputes while the log and its state change piecemeal; the single
            // scheduled recompute follows once this scope is disposed.
            using (_recomputeSuppressed.Enter())
            {
                try
                {
                    if (_csvLog == null)
                    {
                        // The first log is taken as-is. Later logs go through `TryAppend`, and an
                        // append error ends the load with false.
                        _csvLog = appendedLog;
                    }
                    else if (!_csvLog.TryAppend(appendedLog, out var appendError))
                    {
                        StatusText = "Failed to append CSV: " + appendError;
                        return false;
                    }

                    // The minutes limit is applied to the whole merged log, so the appended rows
                    // count against the same time window as the rows already loaded.
                    if (LicensingHost.LimitNow("log_minutes") is int maxMinutes && maxMinutes > 0)
                    {
                        var dropped = TruncateLogToMinutes(_csvLog, maxMinutes, ResolveTimeHeader(), TimeToSecondsFactor());
                        if (dropped > 0)
                            planNotes.Add($"Your plan uses the first {maxMinutes} minutes of a log, so {dropped:N0} later row(s) weren't loaded. The original file is unchanged.");
                    }

                    // The log state is refreshed before the profile is resolved and before the
                    // axes are defaulted, since both of those read the loaded log.
                    RefreshCsvStateFromLog();
                    // The first path alone determines profile naming when several files are loaded
                    // together.
                    _profileNamingPath = loadedFiles[0];
                    var profileNote = " " + ResolveLogProfile();
                    // Linking the config to the profile happens only when this call brought in the
                    // first log, not on appends.
                    if (logFirstLoaded)
                        LinkConfigToActiveProfile(CurrentConfigPath);  // a log adopted by an already-linked config

                    // The path list is reset only for a fresh log, so appended files accumulate
                    // after the earlier ones.
                    if (logFirstLoaded)
                        _loadedCsvPaths.Clear();
                    _loadedCsvPaths.AddRange(loadedFiles);
                    UpdateLoadedLogNames();
                    RememberLastCsvDirectory(loadedFiles[0]);

                    // Unset axes default to the first and second log headers. For example, headers
                    // "Time, RPM, MAP" give X = Time and Y = RPM, each passed through
                    // `NormalizeKey`.
                    if (string.IsNullOrWhiteSpace(Workspace.AxisX.ChannelId) && _csvLog.Headers.Count > 0)
                        Workspace.AxisX.ChannelId = NormalizeKey(_csvLog.Headers[0]);

                    if (string.IsNullOrWhiteSpace(Workspace.AxisY.ChannelId) && _csvLog.Headers.Count > 1)
                        Workspace.AxisY.ChannelId = NormalizeKey(_csvLog.Headers[1]);

                    RefreshAvailabilityState();
                    var sourceLabel = loadedFiles.Length == 1
                        ? Path.GetFileName(loadedFiles[0])
                        : $"{loadedFiles.Length} files appended";
                    Raise(nameof(TimeUnitDescription));
                    // A non-empty signal migration plan adds a hint to the status text. The
                    // suggestion event fires only once, because `_conversionOffered` stays set
                    // afterwards.
                    var migrationAvailable = BuildSignalMigrationPlan().Count > 0;
                    var friendly = migrationAvailable
                        ? " This workspace uses the log's column names — Workspace → Convert to FTT Signals makes it work with any log."
                        : "";
                    if (migrationAvailable && !_conversionOffered)
                    {
                        _conversionOffered = true;
                        SignalConversionSuggested?.Invoke();
                    }
                    var planNote = planNotes.Count > 0 ? " " + string.Join(" ", planNotes) : "";
                    StatusText =
                        $"Loaded CSV: {sourceLabel}. Total rows: {_csvLog.Rows.Count}.{profileNote} {TimeUnitDescription}{FormatNotes(appendedLog.Format)}{friendly}{planNote}";
                    // Kept so that the next `RecomputeMaps` shows this load summary instead of its
                    // generic message, which would otherwise overwrite it.
                    _pendingLoadNote = StatusText;
                    computedCsvState = true;
                }
                catch (Exception ex)
                {
                    StatusText = "Failed to load CSV: " + ex.Message;
                }
                finally
                {
                    // Runs on success and failure alike, so the Close command's enabled state
                    // follows whether `_csvLog` is now set.
                    CloseCsvCommand.RaiseCanExecuteChanged();
                }
            }

            // A failed load skips the timeline, scatter and recompute refreshes.
            if (!computedCsvState)
                return false;

            RefreshTimelineForSelectedMap();
            RequestScatterRender();
            ScheduleRecomputeMaps(50, "LoadCsv");
            return true;
        }

        /// <summary>
        /// Free plans load the first N minutes of a log. Drops rows past the cutoff from the
        /// in-memory copy (the source file is never touched) and returns how many were dropped.
        /// </summary>
        private int TruncateLogToMinutes(CsvLog log, int maxMinutes, string timeHeader, double timeToSeconds)
        {
            // Nothing is cut for an empty log, a missing time header, or a time factor that isn't
            // positive and finite. `!(timeToSeconds > 0)` also rejects NaN.
            if (maxMinutes <= 0 || log.Rows.Count == 0 || string.IsNullOrEmpty(timeHeader)
                || !(timeToSeconds > 0) || double.IsNaN(timeToSeconds)) return 0;
            // The limit is in seconds, so `maxMinutes = 10` gives 600.
            double limit = maxMinutes * 60.0;
            double? firstTime = null;
            int cutoffIndex = log.Rows.Count;
            for (int i = 0; i < log.Rows.Count; i++)
            {
                // Rows without a numeric, non-NaN time are neither the origin nor a cutoff; the
                // scan passes over them.
                if (log.Rows[i].TryGetValue(timeHeader, out var time) && time is double t && !double.IsNaN(t))
                {
                    // The first valid time is the origin, so the window is measured from the start
                    // of the log and not from zero.
                    firstTime ??= t;
                    // With times in milliseconds (factor 0.001) and a first time of 1000, the row
                    // at t = 601500 gives 600.5 s, which exceeds 600, so that row and every row
                    // after it are cut.
                    if ((t - firstTime.Value) * timeToSeconds > limit) { cutoffIndex = i; break; }
                }
            }
            // Returns 0 if no row had a valid time or no row passed the limit.
            if (firstTime == null || cutoffIndex >= log.Rows.Count) return 0;
            int dropped = log.Rows.Count - cutoffIndex;
            log.Rows.RemoveRange(cutoffIndex, dropped);
            return dropped;
        }

        /// <summary>
        /// Unloads the log and clears everything derived from it while recomputes are suppressed.
        /// The heatmap, timeline, command and scatter refreshes run after the scope.
        /// </summary>
        private void CloseCsv()
        {
            CommitPendingGridEdit();
            _recomputeTimer?.Stop();
            _heatmapTimer?.Stop();
            using (_recomputeSuppressed.Enter())
            {
                try
                {
                    // `_isComputing` stays set while the state is cleared, and the finally block
                    // resets it even if a clearing step throws.
                    _isComputing = true;
                    _csvLog = null;
                    _controllerMapId = null;
                    ClearCsvState();
                    ClearCsvDrivenMapValues();
                    ClearTimelineState();
                    RefreshAvailabilityState();
                    RefreshGridDisplay();
                }
                finally
                {
                    _isComputing = false;
                }
            }

            // Runs outside the suppression scope so the scheduled heatmap pass isn't swallowed by
            // it.
            ScheduleHeatmapRecompute();
            RefreshTimelineForSelectedMap();
            CloseCsvCommand.RaiseCanExecuteChanged();
            RequestScatterRender();
            StatusText = "CSV data unloaded. Load a CSV to start a new data set.";
        }

        /// <summary>
        /// A cursor index of -1 means no cursor position; `TimelineHasData` is set false to match
        /// the emptied series.
        /// </summary>
        private void ClearTimelineState()
        {
            _timelineSeries.Clear();
            _timelineTimes.Clear();
            _timelineSnapshots.Clear();
            TimelineReadoutItems.Clear();
            TimelineCursorIndex = -1;
            TimelineHasData = false;
            ClearTimelineCursorOverlay();
        }

        private void LoadConfig()
        {
            CommitPendingGridEdit();
            // A null confirmation delegate lets the load go ahead; only an explicit false from the
            // delegate cancels it.
            if (HasUnsavedConfigChanges() && ConfirmLeaveUnsavedConfig?.Invoke() == false)
                return;

            var dlg = new OpenFileDialog
            {
                Filter = AppFile.OpenFilter,
                InitialDirectory = GetPreferredConfigDirectory()
            };
            if (dlg.ShowDialog() != true)
                return;

            // The dialog filter can be switched to other file types, so the chosen path is checked
            // again here.
            if (!AppFile.IsConfigPath(dlg.FileName))
            {
                StatusText = "Load Config expects a .ftt or .xml file.";
                return;
            }

            OpenConfigFile(dlg.FileName);
        }

        // Loads an .ftt/.xml config from a known path — used by the dialog and by drag & drop.
        public void OpenConfigFile(string path)
        {
            // `CurrentConfigPath` is set only after `LoadConfigFromPath` returns without throwing,
            // so a failed load leaves the old path in place.
            try
            {
                LoadConfigFromPath(path);
                CurrentConfigPath = path;
                var migrated = AdoptWorkspaceSignals();   // a project config adopts its referenced signals
                StatusText = "Loaded config: " + Path.GetFileName(path)
                    + ". (Load CSV to compute maps.)" + (migrated.Length > 0 ? " " + migrated : "");
            }
            catch (Exception ex)
            {
                StatusText = "Failed to load config: " + ex.Message;
            }
            // Runs after both success and failure, outside the try block.
            MaybePromptProjectSwitch();
        }

        /// <summary>
        /// The list-typed collections are copied with `ToList`. `Workspace`, `CellFilters`,
        /// `SmartFill` and `PowerSettings` are assigned as the same objects the view model holds.
        /// </summary>
        private AppConfig BuildFullConfig()
        {
            var cfg = new AppConfig
            {
                ProjectId = _projectId,
                Workspace = Workspace,
                ReverseYAxis = Workspace.ReverseYAxis,
                CustomFilters = CustomFilters.ToList(),
                MathChannels = MathChannels.ToList(),
                TimeChannels = TimeChannels.ToList(),
                CellFilters = CellFilters,
                SmartFill = SmartFill,
                PowerTorque = PowerSettings,
                HealthRules = HealthRules.ToList(),
                Macros = Macros.ToList(),
                MapActions = MapActions.ToList()
            };

            // The workspace's map definitions are written into the config before it is returned.
            PersistWorkspaceMapsToConfig(cfg);

            return cfg;
        }

        private void SaveConfig()
        {
            ShowConfigSaveDialog();
        }

        /// <summary>
        /// `BeginInvoke` queues the dialog, so this returns before the user answers it. Without a
        /// dispatcher, the dialog is shown inline.
        /// </summary>
        public void PromptUserSaveAs(string? suggestedName = null)
        {
            // The modal dialog must open on the UI thread.
            if (Application.Current?.Dispatcher is { } dispatcher)
                dispatcher.BeginInvoke(() => ShowConfigSaveDialog(suggestedName));
            else
                ShowConfigSaveDialog(suggestedName);
        }

        private void ShowConfigSaveDialog(string? suggestedName = null)
        {
            // The default name comes from the suggested name if given, then the current config's
            // file name, then `AppFile.DefaultFileName`.
            var baseName = Path.GetFileName(CurrentConfigPath);
            var defaultName = string.IsNullOrWhiteSpace(suggestedName)
                ? (baseName?.Length > 0 ? baseName : AppFile.DefaultFileName)
                : suggestedName;

            var dlg = new SaveFileDialog
            {
                Filter = AppFile.SaveFilter,
                InitialDirectory = GetPreferredConfigDirectory(),
                FileName = defaultName,
                OverwritePrompt = true,
                AddExtension = true,
                DefaultExt = ".ftt"
            };

            dlg.Title = "Save Configuration As";

            if (dlg.ShowDialog() != true)
            {
                StatusText = "Config save canceled.";
                return;
            }

            // `SaveConfigToPath` returns false only when the axis update fails, which this reports
            // with its own message.
            if (!SaveConfigToPath(dlg.FileName))
                StatusText = "Config save was canceled or blocked by invalid workspace settings.";
        }

        public bool SaveConfigToPath(string path)
        {
            // Axis settings are validated first; on failure nothing is written and no state
            // changes.
            if (!TryUpdateWorkspaceAxisFromViewModel(true))
                return false;

            // The workspace collections are committed and the signals pinned before
            // `BuildFullConfig`, so the saved config includes them.
            CommitWorkspaceCollectionsToWorkspace();
            PinWorkspaceSignals();   // the .ftt names the logged signals it references
            var cfg = BuildFullConfig();
            AppConfig.Save(path, cfg);
            CurrentConfigPath = path;
            RememberLastConfig(path);
            NoteProjectSavedAs(path);            // a save As rebases the project folder here
            // Dirty tracking is reset against the exact config object that was written, so the
            // saved state becomes the new baseline.
            ResetDirtyTrackingToCurrentConfig(cfg);
            LinkConfigToActiveProfile(path);
            StatusText = "Saved config: " + Path.GetFileName(path);
            return true;
        }

        /// <summary>
        /// A null action records nothing. Otherwise the core runs inside one undo record, and then
        /// a macro step is recorded for the action.
        /// </summary>
        private void RunAction(MapAction? action)
        {
            if (action == null)
                return;

            // One undo step per action application; macros group the steps they run.
            RecordMapEdit("Map action", () => RunActionCore(action));
            RecordMapActionStep(action);
        }

        /// <summary>
        /// The guards run in order: editing permission, action, cells, target map, formula,
        /// resolved map and `MapId`. Each failure returns before any cell changes, and most of them
        /// explain why in the status text.
        /// </summary>
        private void RunActionCore(MapAction? action)
        {
            if (!RequireEditingAllowed())
                return;
            if (action == null) return;
            if (_cells == null)
                return;

            if (string.IsNullOrWhiteSpace(action.TargetMap))
            {
                StatusText = "Action has no target map.";
                return;
            }

            if (string.IsNullOrWhiteSpace(action.Formula))
            {
                StatusText = "Action has no formula.";
                return;
            }

            var targetMap = ResolveMapByActionTarget(action.TargetMap);
            if (targetMap == null)
            {
                StatusText = "Action target map not found: " + action.TargetMap;
                return;
            }

            if (string.IsNullOrWhiteSpace(targetMap.MapId))
            {
                StatusText = "Action target map has no MapId: " + targetMap.Name;
                return;
            }

            // An action targets a map on one specific grid: apply it there. Cross-grid inputs
            // come from the grid where each referenced map is bound.
            var targetGridId = Workspace.GridOf(targetMap).Id;
            // While the scope is held, `_cells` refers to the target grid's cells.
            using var _ = UseGrid(targetGridId);
            {
                _isComputing = true;
                try
                {
                    int rows = _cells.GetLength(0);
                    int cols = _cells.GetLength(1);

                    var normalized = NormalizeFormula(action.Formula);
                    // The values dictionary is created once and cleared per cell, and its
                    // case-insensitive keys match the normalized formula symbols.
                    var values = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
                    // Cross-grid inputs are resolved once per action; each entry gives a key and a
                    // grid that is read at the same row and column.
                    var crossGrid = CrossGridInputs(action.Formula);

                    for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        var cell = _cells[r, c];
                        values.Clear();

                        foreach (var kv in cell.GetAllValues())
                            values[NormalizeKey(kv.Key)] = kv.Value;

                        foreach (var (key, grid) in crossGrid)
                        {
                            // Written after the cell's own values, so a cross-grid input overrides
                            // a same-named cell value. A null grid supplies null for its key.
                            values[key] = grid != null ? grid[r, c] : null;
                        }

                        // Evaluated as a number, unlike row filters, so a missing input
                        // propagates through the target map's NullHandling.
                        var computed = EvaluateFormula(normalized, values, expectBoolean: false, nullHandling: targetMap.NullHandling);
                        cell.SetLayerValue(targetMap.MapId, computed, true);
                    }

                    StatusText = "Action applied: " + action.Name + " -> " + targetMap.Name;
                }
                finally
                {
                    _isComputing = false;
                }

                // Marks the edited map as the controller for the scheduled recompute, whose
                // `ApplyInverseFormulaForControllerMap` runs first. `RecomputeMaps` clears this
                // again in its finally block.
                _controllerMapId = targetMap.MapId;
                ScheduleRecomputeMaps(50, "Action: " + action.Name);
                ScheduleHeatmapRecompute();
                RefreshTimelineForSelectedMap();
                MarkMapContentsDirty(targetMap.MapId);
                RefreshGridDisplay();
            }
        }

        /// <summary>
        /// Creates an empty action and makes it the selection. The redo checks `Contains` so that a
        /// repeated redo can't add the action twice.
        /// </summary>
        private void AddAction()
        {
            if (!RequireEditingAllowed())
                return;
            var created = new MapAction
            {
                Name = "New Action",
                Icon = "\uE8D4",
                TargetMap = "",
                Formula = ""
            };
            MapActions.Add(created);
            SelectedAction = created;
            UndoHistory.Push("create map action '" + created.Name + "'",
                () => MapActions.Remove(created),
                () => { if (!MapActions.Contains(created)) MapActions.Add(created); });
        }

        private void RemoveAction()
        {
            if (!RequireEditingAllowed())
                return;
            if (SelectedAction == null)
                return;

            // The index is saved so undo can reinsert the action where it was. If the list has
            // since shrunk, the index is clamped; for example, index 3 in a two-item list inserts
            // at 2.
            var removed = SelectedAction;
            var idx = MapActions.IndexOf(removed);
            MapActions.Remove(removed);
            SelectedAction = null;
            UndoHistory.Push("delete map action '" + removed.Name + "'",
                () =>
                {
                    if (!MapActions.Contains(removed))
                        MapActions.Insert(Math.Clamp(idx, 0, MapActions.Count), removed);
                },
                () => MapActions.Remove(removed));
        }

        /// <summary>
        /// `_isRecomputingMaps` makes a nested call return immediately instead of re-entering. The
        /// flag is reset in the finally block.
        /// </summary>
        private void RecomputeMaps()
        {
            if (_isRecomputingMaps) return;
            _isRecomputingMaps = true;
            using (_recomputeSuppressed.Enter())
            {
                try
                {
                    ApplyInverseFormulaForControllerMap();

                    // Without log rows, only the formula-computed maps are re-evaluated. The early
                    // return also skips `MapsRecomputed` and the snapshot auto-export.
                    if (_csvLog == null || _csvLog.Rows.Count == 0)
                    {
                        ApplyWorkspaceComputedMapFormulas();
                        RefreshGridDisplay();
                        RefreshTimelineForSelectedMap();
                        StatusText = "Recomputed computed maps.";
                        return;
                    }

                    // Log-derived maps bin wherever the log signals behind them are plotted; each grid
                    // pass fills only the cells of that grid, and all grids' filled cells finalize together.
                    var logDerivedMaps = new List<(string MapId, string LogChannelId)>();
                    // Only log-derived maps that aren't formula-driven and have both a value
                    // channel and a `MapId` are binned; the channel key is normalized to match the
                    // prepared rows.
                    foreach (var m in WorkspaceMaps)
                    {
                        if (m.SourceKind == MapSourceKind.LogDerived
                            && !UsesFormula(m)
                            && !string.IsNullOrWhiteSpace(m.LogValueChannelId)
                            && !string.IsNullOrWhiteSpace(m.MapId))
                            logDerivedMaps.Add((m.MapId!, NormalizeKey(m.LogValueChannelId!)));
                    }

                    if (_csvLog == null)
                        return;

                    // The prepared log and both filter engines are built once and shared by every
                    // grid pass.
                    var preparedLog = EnsurePreparedLog();
                    var filters = new RowFilterSet(_formulas, CustomFilters);
                    var cellFilters = new CellFilterEngine(CellFilters, _formulas);

                    // Bin the log onto every grid.
                    foreach (var grid in Workspace.AllGrids.ToList())
                    {
                        using var _g = UseGrid(grid.Id);
                        // Each grid pass receives only the maps bound to that grid, so a map's
                        // samples never land in another grid's cells.
                        BinLogIntoCurrentGrid(preparedLog, filters, cellFilters,
                            logDerivedMaps.Where(m =>
                                string.Equals(GridIdOfMap(m.MapId), grid.Id, StringComparison.OrdinalIgnoreCase)).ToList());
                    }

                    ApplyWorkspaceComputedMapFormulas();
                    RefreshGridDisplay();
                    RefreshTimelineForSelectedMap();

                    // The load summary is shown once; clearing it makes later recomputes show the
                    // generic message.
                    StatusText = _pendingLoadNote ?? "Recomputed maps (dynamic engine)";
                    _pendingLoadNote = null;
                    MapsRecomputed?.Invoke();
                }
                finally
                {
                    // Runs on every exit, including the no-log return, so a controller map set by
                    // an action or interpolation applies to one recompute only.
                    _controllerMapId = null;
                    _isRecomputingMaps = false;
                }
            }

            ScheduleSnapshotAutoExport();
        }

        /// <summary>
        /// Clears the log-derived layers of the maps on the active grid, bins the filtered log
        /// rows into its cells and finalizes the cell averages.
        /// </summary>
        private void BinLogIntoCurrentGrid(
            PreparedLog preparedLog,
            RowFilterSet filters,
            CellFilterEngine cellFilters,
            List<(string MapId, string LogChannelId)> logDerivedMaps)
        {
            // A grid with no cells has nothing to clear or fill.
            if (_cells.Length == 0)
                return;

            // This set holds every map on the active grid; the loop below narrows it to
            // log-derived maps that aren't formula-driven.
            var logDerivedMapIds = MapsOnGrid(ActiveGrid.Id).Select(m => m.MapId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var cell in _cells)
            {
                foreach (var m in WorkspaceMaps)
                    if (m.SourceKind == MapSourceKind.LogDerived && !UsesFormula(m) && logDerivedMapIds.Contains(m.MapId))
                        cell.SetLayerValue(m.MapId!, null, false);

                cell.ClearAccumulators(false);
            }

            var xChannel = NormalizeKey(ActiveGrid.AxisX.ChannelId!);
            var yChannel = NormalizeKey(ActiveGrid.AxisY.ChannelId!);

            // With an unset axis channel, or fewer than two breakpoints on either axis below, the
            // method returns after clearing and before finalizing, so those layers stay empty.
            if (string.IsNullOrWhiteSpace(xChannel) || string.IsNullOrWhiteSpace(yChannel))
                return;

            var xBreaks = ActiveGrid.AxisX.Breakpoints;
            var yBreaks = ActiveGrid.AxisY.Breakpoints;

            if (xBreaks.Count < 2 || yBreaks.Count < 2)
                return;

            // The grid's row filter is normalized once, outside the row loop.
            var rowFilter = string.IsNullOrWhiteSpace(ActiveGrid.RowFilter) ? null : NormalizeFormula(ActiveGrid.RowFilter!);

            foreach (var dict in preparedLog.Rows)
            {
                if (!filters.Passes(dict))
                    continue;

                if (rowFilter != null)
                {
                    // For example, a filter "RPM > 2000" on a row with RPM 1500 evaluates to 0 and
                    // the row is skipped.
                    var flag = EvaluateFormula(rowFilter, dict, expectBoolean: true, nullHandling: FormulaNullHandling.TreatAsZero);
                    // A row passes the grid filter only when it evaluates true. A missing symbol
                    // leaves no result, so such rows are excluded.
                    if (!flag.HasValue || flag.Value <= 0) continue;
                }

                double? xVal = null, yVal = null;

                if (dict.TryGetValue(xChannel, out var xRaw) && xRaw.HasValue)
                    xVal = xRaw.Value;

                if (dict.TryGetValue(yChannel, out var yRaw) && yRaw.HasValue)
                    yVal = yRaw.Value;

                // Rows missing either axis value are skipped, and they don't count toward the bin.
                if (!xVal.HasValue || !yVal.HasValue)
                    continue;

                // `FindBin` only returns -1 for an empty breakpoint list, which the count check
                // above already rules out, so every row here lands in a cell.
                var xi = FindBin(xVal.Value, xBreaks);
                var yi = FindBin(yVal.Value, yBreaks);

                if (xi < 0 || yi < 0)
                    continue;

                // With `ReverseY`, the row index is flipped: with 5 breakpoints, `yi` 0 maps to
                // row 4.
                var binRow = ActiveGrid.ReverseY ? yBreaks.Count - 1 - yi : yi;

                var cell = _cells[binRow, xi];
                // Each map gets a sample only when its channel has a value in this row, while
                // `AddBinSample` counts the row once for the cell regardless.
                for (int i = 0; i < logDerivedMaps.Count; i++)
                {
                    var (mapId, logChannelId) = logDerivedMaps[i];
                    if (dict.TryGetValue(logChannelId, out var measured) && measured.HasValue)
                        cell.AddSample(mapId, measured.Value);
                }

                cell.AddBinSample();
            }

            // Averages are finalized after all rows are added, and the cell filters take part in
            // the finalizing.
            foreach (var cell in _cells)
                cell.FinalizeAverages(false, cellFilters);
        }

        /// <summary>
        /// Returns the index of the nearest breakpoint, so values outside the axis land in the edge
        /// bins instead of being dropped. Ties go to the lower index because of the strict
        /// less-than; with breaks 1000, 2000 and 3000, the value 1500 returns 0.
        /// </summary>
        private int FindBin(double value, List<double> breaks)
        {
            if (breaks == null || breaks.Count == 0)
                return -1;

            // nearest bin center
            var nearestIndex = 0;
            var bestDist = Math.Abs(value - breaks[0]);

            for (int i = 1; i < breaks.Count; i++)
            {
                var dist = Math.Abs(value - breaks[i]);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    nearestIndex = i;
                }
            }

            return nearestIndex;
        }

        /// <summary>
        /// The interpolation forms one undo step; the recorded tool step carries 0 as its value.
        /// </summary>
        public void InterpolateSelection(bool horizontal)
        {
            // One undo step for the whole interpolation; the macro recorder gets an exact step.
            RecordMapEdit(horizontal ? "Interpolate horizontal" : "Interpolate vertical",
                () => InterpolateSelectionCore(horizontal));
            RecordToolStep(horizontal ? "interp_h" : "interp_v", 0d);
        }

        private void InterpolateSelectionCore(bool horizontal)
        {
            if (!RequireEditingAllowed())
                return;
            // The selection is an inclusive rectangle given as column and row bounds.
            var sel = GetSelectionRect();
            if (sel == null)
            {
                StatusText = "Select a rectangle of cells first.";
                return;
            }

            // The local functions capture this layer id; an empty id is rejected just below,
            // before either function is called.
            var targetMapId = GetMapToolTargetLayer();

            double? GetCellValue(CellViewModel cell) => cell.GetLayerValue(targetMapId);
            void SetCellValue(CellViewModel cell, double v) => cell.SetLayerValue(targetMapId!, v, true);

            if (string.IsNullOrWhiteSpace(targetMapId))
            {
                StatusText = "Select an editable target map in Map Tools first.";
                return;
            }

            var (minC, maxC, minR, maxR) = sel.Value;

            // Interpolation anchors on the tool's target map.
            _controllerMapId = targetMapId;
            var changed = 0;

            if (horizontal)
            {
                // For each row, find first non-null (left) and last non-null (right)
                for (int r = minR; r <= maxR; r++)
                {
                    // In each row, the first and last non-null cells in the selection are the
                    // anchors; a row with fewer than two distinct anchors is left unchanged.
                    int leftIdx = -1;
                    int rightIdx = -1;
                    double leftVal = 0;
                    double rightVal = 0;

                    for (int c = minC; c <= maxC; c++)
                    {
                        var v = GetCellValue(_cells[r, c]);
                        if (v != null)
                        {
                            leftIdx = c;
                            leftVal = v.Value;
                            break;
                        }
                    }

                    for (int c = maxC; c >= minC; c--)
                    {
                        var v = GetCellValue(_cells[r, c]);
                        if (v != null)
                        {
                            rightIdx = c;
                            rightVal = v.Value;
                            break;
                        }
                    }

                    if (leftIdx < 0 || rightIdx < 0 || leftIdx == rightIdx)
                        continue;

                    // Every cell strictly between the anchors is overwritten, including cells that
                    // already had values. For 10, null, 25, 40, the span is 3 and the middle cells
                    // become 20 and 30.
                    int span = rightIdx - leftIdx;
                    for (int c = leftIdx + 1; c < rightIdx; c++)
                    {
                        double t = (double)(c - leftIdx) / span;
                        double val = leftVal + (rightVal - leftVal) * t;
                        SetCellValue(_cells[r, c], val);
                        changed++;
                    }
                }

                StatusText = $"Horizontal interpolation applied to {targetMapId} ({changed} cells).";
            }
            else
            {
                // For each column, find first non-null (top) and last non-null (bottom)
                for (int c = minC; c <= maxC; c++)
                {
                    // The column case mirrors the row case, with the anchors at the topmost and
                    // bottommost non-null rows of the selection.
                    int topIdx = -1;
                    int bottomIdx = -1;
                    double topVal = 0;
                    double bottomVal = 0;

                    for (int r = minR; r <= maxR; r++)
                    {
                        var v = GetCellValue(_cells[r, c]);
                        if (v != null)
                        {
                            topIdx = r;
                            topVal = v.Value;
                            break;
                        }
                    }

                    for (int r = maxR; r >= minR; r--)
                    {
                        var v = GetCellValue(_cells[r, c]);
                        if (v != null)
                        {
                            bottomIdx = r;
                            bottomVal = v.Value;
                            break;
                        }
                    }

                    if (topIdx < 0 || bottomIdx < 0 || topIdx == bottomIdx)
                        continue;

                    int span = bottomIdx - topIdx;
                    for (int r = topIdx + 1; r < bottomIdx; r++)
                    {
                        // For example, a top value of 100 at row 2 and a bottom value of 160 at
                        // row 5 give 120 at row 3 and 140 at row 4.
                        double t = (double)(r - topIdx) / span;
                        double val = topVal + (bottomVal - topVal) * t;
                        SetCellValue(_cells[r, c], val);
                        changed++;
                    }
                }

                StatusText = $"Vertical interpolation applied to {targetMapId} ({changed} cells).";
            }

            // The recompute and heatmap refresh are scheduled only when at least one cell was
            // written.
            if (changed > 0)
            {
                ScheduleHeatmapRecompute();
                ScheduleRecomputeMaps(50, "Interpolation");
            }
        }

    }
}
