/*
 * Manages the workspace's grids and how map values travel between them. It adds, edits and deletes
 * grids with undo, and moves each map on a deleted grid to Grid0. RememberGridLayout records each
 * map's grid and each grid's axis layout. CaptureMovedMaps compares against that record to
 * snapshot maps that have since changed grid, and RestoreMovedMaps writes those snapshots onto the
 * new grid. Reads that cross grids switch the shared _cells with UseGrid, then resample or
 * transpose when the two grids use the same pair of axis signals. The rest sets map zoom, fits
 * cell sizes to measured text, and snapshots health rules for an edit session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FuelMapTuner.Models;
using FuelMapTuner.Services;
using GridDefinition = FuelMapTuner.Models.Workspace.GridDefinition;
using MapDefinition = FuelMapTuner.Models.Workspace.MapDefinition;
using MapSourceKind = FuelMapTuner.Models.Workspace.MapSourceKind;
using AxisDefinition = FuelMapTuner.Models.Workspace.AxisDefinition;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel : NotifyBase
    {
        /// <summary>Removes a grid. Maps on it move to Grid0.</summary>
        public void DeleteGrid(GridDefinition g)
        {
            // Stops when editing isn't allowed, and never removes the main grid.
            if (!RequireEditingAllowed()) return;
            if (g.IsMain) return;
            // Matches GridId without regard to case. Unlike GridDelete, this path pushes no undo
            // entry.
            foreach (MapDefinition m in WorkspaceMaps.Where(m => string.Equals(m.GridId, g.Id, StringComparison.OrdinalIgnoreCase)))
                m.GridId = "Grid0";
            // Clears the designer's reference before removal, so LoadAxisFormsFrom reads whatever
            // DesignerGrid yields once the removed grid is gone.
            if (ReferenceEquals(_designerGrid, g)) _designerGrid = null;
            Workspace.Grids.Remove(g);
            RefreshDesignerGrids();
            LoadAxisFormsFrom(DesignerGrid);
            MarkDirty();
        }

        /// <summary>
        /// Snapshots each moved map's cell array in the grid it was on when the grids were last
        /// laid out, together with that grid's recorded layout, keyed by MapId.
        /// </summary>
        private List<(MapDefinition Map, double?[,] Array, (string X, string Y, List<double> Bx, List<double> By, bool RevY) Old)> CaptureMovedMaps()
        {
            // Each entry holds the map, its cell values from the old grid, and that grid's
            // recorded layout: X and Y channel ids, X and Y breakpoints, and the ReverseY flag.
            var saved = new List<(MapDefinition Map, double?[,] Array, (string X, string Y, List<double> Bx, List<double> By, bool RevY) Old)>();
            foreach (var map in WorkspaceMaps)
            {
                // Only BuiltIn and ConfigStored maps that have a MapId and were recorded by
                // RememberGridLayout qualify.
                if ((map.SourceKind != MapSourceKind.BuiltIn && map.SourceKind != MapSourceKind.ConfigStored)
                    || string.IsNullOrWhiteSpace(map.MapId)
                    || !_mapGridAtBuild.TryGetValue(map.MapId, out var oldGridId))
                    continue;
                var newGridId = Workspace.GridOf(map).Id;
                // A map still on its recorded grid needs nothing carried over.
                if (string.Equals(oldGridId, newGridId, StringComparison.OrdinalIgnoreCase)) continue;
                if (!_gridCells.ContainsKey(oldGridId)
                    || !_gridAxesAtBuild.TryGetValue(oldGridId, out var old))
                    continue; // no recorded layout for that grid - nothing to carry the cells back onto
                // UseGrid points _cells at the old grid for the block. A continue inside the block
                // still disposes the scope.
                using (UseGrid(oldGridId))
                {
                    if (_cells.Length == 0) continue;
                    // The cells come straight from _gridCells for the old grid, so the array keeps
                    // that grid's rows × columns.
                    var cells = _gridCells[oldGridId];
                    int rows = cells.GetLength(0), cols = cells.GetLength(1);
                    var arr = new double?[rows, cols];
                    for (int i = 0; i < rows; i++)
                        for (int j = 0; j < cols; j++)
                            arr[i, j] = cells[i, j].GetLayerValue(map.MapId); // raw model value, not just numeric text
                    saved.Add((map, arr, old));
                }
            }
            return saved;
        }

        /// <summary>
        /// Writes each captured map onto the grid it sits on now. When that grid still uses the
        /// same two axis signals and the captured layout matches the array's size, the values are
        /// resampled from the old breakpoints onto the new ones; otherwise they are written as captured.
        /// </summary>
        private void RestoreMovedMaps(List<(MapDefinition Map, double?[,] Array, (string X, string Y, List<double> Bx, List<double> By, bool RevY) Old)> moved)
        {
            foreach (var (map, arr, old) in moved)
            {
                // The captured layout in old describes the grid the map came from.
                var currentGrid = Workspace.GridOf(map);
                // Restoration targets the map's current grid, not the one in the captured layout.
                using (UseGrid(currentGrid.Id))
                {
                    if (_cells.Length == 0) continue; // same guard as the capture
                    var toWrite = arr;
                    // Resampling needs matching normalized channel keys, X breakpoint count equal
                    // to the array's columns, and Y count equal to its rows. Example: a 12×16
                    // capture with 16 X and 12 Y breakpoints on the same two signals is resampled
                    // onto the new breakpoints. Any mismatch writes the array unchanged.
                    if (NormalizeKey(old.X) == NormalizeKey(currentGrid.AxisX.ChannelId)
                        && NormalizeKey(old.Y) == NormalizeKey(currentGrid.AxisY.ChannelId)
                        && old.Bx.Count == arr.GetLength(1) && old.By.Count == arr.GetLength(0))
                        toWrite = GridResample.Resample(arr, old.Bx, old.By, old.RevY,
                            currentGrid.AxisX.Breakpoints, currentGrid.AxisY.Breakpoints, currentGrid.ReverseY, false);
                    ApplyArrayToCells(toWrite, (c, v) => c.SetLayerValue(map.MapId, v, true));
                }
            }
        }

        // Records which grid each map sits on and the axis layout of every grid.
        private void RememberGridLayout()
        {
            // Clearing first drops maps that no longer exist. Maps without a MapId are never
            // recorded, so CaptureMovedMaps skips them.
            _mapGridAtBuild.Clear();
            foreach (MapDefinition map in WorkspaceMaps)
            {
                if (!string.IsNullOrWhiteSpace(map.MapId))
                    _mapGridAtBuild[map.MapId] = Workspace.GridOf(map).Id;
            }
            _gridAxesAtBuild.Clear();
            foreach (GridDefinition grid in Workspace.AllGrids)
            {
                // ToList copies the breakpoint lists, so later axis edits on the grid leave the
                // recorded layout unchanged.
                _gridAxesAtBuild[grid.Id] = (grid.AxisX.ChannelId, grid.AxisY.ChannelId,
                    grid.AxisX.Breakpoints.ToList(), grid.AxisY.Breakpoints.ToList(), grid.ReverseY);
            }
        }

        public string NewGridId()
        {
            // Finds the lowest free number from 1 upward, ignoring case. With Grid0, Grid1 and
            // Grid3 present it returns Grid2. Grid0 is never produced.
            int n = 1;
            while (Workspace.AllGrids.Any(g => string.Equals(g.Id, $"Grid{n}", StringComparison.OrdinalIgnoreCase)))
                n++;
            return $"Grid{n}";
        }

        public MapOnGrid? GetMapOnItsGrid(string mapId)
        {
            // Returns null for a blank id, an unknown map, or a grid with no cells.
            if (string.IsNullOrWhiteSpace(mapId)) return null;
            MapDefinition? map = WorkspaceMaps.FirstOrDefault(m => string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase));
            if (map == null) return null;
            GridDefinition grid = Workspace.GridOf(map);
            using (UseGrid(grid.Id))
            {
                if (_cells.Length == 0) return null;
                double?[,] values = GetCellArray(c => c.GetLayerValue(map.MapId));
                int rows = values.GetLength(0);
                List<double> breakpoints = grid.AxisY.Breakpoints;
                var rowLabels = new List<string>(rows);
                for (int i = 0; i < rows; i++)
                {
                    // With ReverseY the labels run backwards. For 4 rows, row 0 is labelled with
                    // breakpoint 3. A row with no breakpoint gets "Y" plus its index.
                    int index = grid.ReverseY ? rows - 1 - i : i;
                    rowLabels.Add(index < breakpoints.Count
                        ? breakpoints[index].ToString(AxisLabelFormat(grid.AxisY.DecimalPlaces), CultureInfo.InvariantCulture)
                        : $"Y{index}");
                }
                // The final flag is true when the map's grid is the one currently displayed.
                return new MapOnGrid(values, grid, rowLabels, string.Equals(grid.Id, _displayGridId, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Reads a map's values as they fall on the active grid: directly when it is on that grid,
        // resampled when its grid uses the same two axis signals (in either order), null otherwise.
        private double?[,]? ReadMapOnCurrentGrid(MapDefinition source)
        {
            // ActiveGrid is read before any UseGrid switch, so it stays the grid the caller is
            // working on.
            GridDefinition current = ActiveGrid;
            GridDefinition own = Workspace.GridOf(source);
            if (ReferenceEquals(own, current))
                return GetCellArray(c => c.GetLayerValue(source.MapId));

            string ownX = NormalizeKey(own.AxisX.ChannelId);
            string ownY = NormalizeKey(own.AxisY.ChannelId);
            string currentX = NormalizeKey(current.AxisX.ChannelId);
            string currentY = NormalizeKey(current.AxisY.ChannelId);
            // A grid with a blank axis channel can't be matched. A blank on the current grid falls
            // through both comparisons to null.
            if (ownX.Length == 0 || ownY.Length == 0) return null;

            double?[,] values;
            using (UseGrid(own.Id))
            {
                if (_cells.Length == 0) return null;
                values = GetCellArray(c => c.GetLayerValue(source.MapId));
            }

            // Same signals in the same order means a direct resample from own breakpoints and
            // direction onto the current grid's.
            if (ownX == currentX && ownY == currentY)
                return GridResample.Resample(values, own.AxisX.Breakpoints, own.AxisY.Breakpoints, own.ReverseY,
                    current.AxisX.Breakpoints, current.AxisY.Breakpoints, current.ReverseY, true);

            // The signals are swapped. Rows are first put into ascending Y order by undoing
            // ReverseY, which is why the resample is told the transposed rows aren't reversed.
            // Example: with 3 reversed rows, stored row 0 lands in column 2.
            if (ownX == currentY && ownY == currentX)
            {
                int rows = values.GetLength(0);
                int cols = values.GetLength(1);
                var transposed = new double?[cols, rows];
                for (int i = 0; i < rows; i++)
                {
                    int row = own.ReverseY ? rows - 1 - i : i;
                    for (int j = 0; j < cols; j++)
                        transposed[j, row] = values[i, j];
                }
                // After transposing, own Y breakpoints serve as the X axis and own X breakpoints
                // as the Y axis.
                return GridResample.Resample(transposed, own.AxisY.Breakpoints, own.AxisX.Breakpoints, false,
                    current.AxisX.Breakpoints, current.AxisY.Breakpoints, current.ReverseY, true);
            }
            return null;
        }

        private List<(string Key, double?[,]? Values)> CrossGridInputs(string formula)
        {
            var inputs = new List<(string Key, double?[,]? Values)>();
            // Each distinct bracketed name counts once, ignoring case. Only maps living on another
            // grid are added, keyed by normalized MapId. Their values are null when the grids
            // can't be matched.
            foreach (string tok in ExtractBracketNames(formula).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                MapDefinition? map = WorkspaceMaps.FirstOrDefault(m => NormalizeKey(m.MapId) == NormalizeKey(tok));
                if (map != null && !ReferenceEquals(Workspace.GridOf(map), ActiveGrid))
                    inputs.Add((NormalizeKey(map.MapId), ReadMapOnCurrentGrid(map)));
            }
            return inputs;
        }

        public string? CrossGridProblem(MapDefinition reader, MapDefinition source)
        {
            GridDefinition readerGrid = Workspace.GridOf(reader);
            GridDefinition sourceGrid = Workspace.GridOf(source);
            if (ReferenceEquals(readerGrid, sourceGrid)) return null;
            // Sorting the two keys makes axis order irrelevant. Reader (RPM, MAP) and source (MAP,
            // RPM) compare equal, matching the transpose path in ReadMapOnCurrentGrid.
            string[] readerKeys = new[] { NormalizeKey(readerGrid.AxisX.ChannelId), NormalizeKey(readerGrid.AxisY.ChannelId) }.OrderBy(k => k).ToArray();
            string[] sourceKeys = new[] { NormalizeKey(sourceGrid.AxisX.ChannelId), NormalizeKey(sourceGrid.AxisY.ChannelId) }.OrderBy(k => k).ToArray();
            // Both keys must be non-blank, so two grids with blank channels still report a
            // problem.
            if (readerKeys.SequenceEqual(sourceKeys) && readerKeys.All(k => k.Length > 0))
                return null;
            return $"'{reader.Name}' ({readerGrid.Summary}) reads '{source.Name}' ({sourceGrid.Summary}). Their grids use different signals, "
                + "so FTT can't look one up in the other. Put them on the same grid, or on grids with the same two axis signals.";
        }

        public GridDefinition? FindGrid(string id)
        {
            // A blank id means the main grid. Otherwise the first grid whose Id or Description
            // equals the trimmed id, ignoring case, wins.
            if (string.IsNullOrWhiteSpace(id)) return Workspace.MainGrid;
            return Workspace.AllGrids.FirstOrDefault(g =>
                string.Equals(g.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(g.Description, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private string? RowFilterProblem(string rowFilter)
        {
            if (string.IsNullOrWhiteSpace(rowFilter)) return null;
            // A bracketed name is unknown only when it is neither a signal, nor a resolvable
            // channel, nor a math channel with the same normalized name.
            List<string> unknown = ExtractBracketNames(rowFilter)
                .Where(t => FindSignal(t) == null && !ChannelResolves(t)
                    && !MathChannels.Any(m => NormalizeKey(m.Name) == NormalizeKey(t)))
                .ToList();
            if (unknown.Count != 0)
                return "Row filter uses " + string.Join(", ", unknown.Select(n => "[" + n + "]")) + ", which isn't a signal or channel. Signals: signals_list.";
            return null;
        }

        private string GridIds()
        {
            return string.Join(", ", Workspace.AllGrids.Select(g => g.Label));
        }

        public MapOpResult GridList()
        {
            // Builds one summary per grid. The reverse flags become notes on the axis text, and
            // maps are assigned by the grid reference GridOf returns.
            var grids = Workspace.AllGrids.Select(g => new
            {
                id = g.Id,
                description = g.Description,
                x = $"{g.AxisX.ChannelId} ({g.AxisX.Units}) {g.Width}: {string.Join(",", g.AxisX.Breakpoints)}" + (g.ReverseX ? " (highest at left)" : ""),
                y = $"{g.AxisY.ChannelId} ({g.AxisY.Units}) {g.Height}: {string.Join(",", g.AxisY.Breakpoints)}" + (g.ReverseY ? " (highest at top)" : ""),
                rowFilter = g.RowFilter,
                maps = WorkspaceMaps.Where(m => ReferenceEquals(Workspace.GridOf(m), g)).Select(m => m.MapId + " " + m.Name).ToList()
            }).ToList();
            return OkResult($"{grids.Count} grid(s). Grid0 is the main grid. A grid's row filter keeps only log rows where it's true for its log maps.", grids);
        }

        public MapOpResult GridAdd(string description, string copyFrom, string rowFilter)
        {
            // Copies the breakpoint list, so editing the new grid's axes leaves the source grid's
            // unchanged.
            static AxisDefinition Copy(AxisDefinition d) => new AxisDefinition
            {
                AxisRole = d.AxisRole,
                ChannelId = d.ChannelId,
                DisplayName = d.DisplayName,
                Units = d.Units,
                DecimalPlaces = d.DecimalPlaces,
                IsLoadAxis = d.IsLoadAxis,
                HighLoadAtLowEnd = d.HighLoadAtLowEnd,
                Breakpoints = d.Breakpoints.ToList()
            };

            // A blank copyFrom resolves to the main grid through FindGrid.
            GridDefinition? from = FindGrid(copyFrom);
            if (from == null) return Fail("No grid '" + copyFrom + "'. Grids: " + GridIds());
            string? problem = RowFilterProblem(rowFilter);
            if (problem != null) return Fail(problem);

            var g = new GridDefinition
            {
                Id = NewGridId(),
                Description = description?.Trim() ?? "",
                RowFilter = rowFilter?.Trim() ?? "",
                AxisX = Copy(from.AxisX),
                AxisY = Copy(from.AxisY),
                ReverseY = from.ReverseY,
                ReverseX = from.ReverseX
            };

            void Add()
            {
                Workspace.Grids.Add(g);
                RefreshDesignerGrids();
                MarkDirty();
            }
            void Remove()
            {
                Workspace.Grids.Remove(g);
                RefreshDesignerGrids();
                MarkDirty();
            }

            // The same instance is added now, removed on undo and re-added on redo, so its Id
            // holds across both.
            Add();
            UndoHistory.Push("add grid " + g.Id, Remove, Add);
            return OkResult($"Added {g.Label} ({g.Summary}), axes copied from {from.Id}. Set its axes with set_axes(grid:\"{g.Id}\", …) and put maps on it with map_add/map_edit(grid:\"{g.Id}\").", new { id = g.Id });
        }

        public MapOpResult GridEdit(string grid, string description, string rowFilter)
        {
            GridDefinition? g = FindGrid(grid);
            if (g == null) return Fail("No grid '" + grid + "'. Grids: " + GridIds());
            string? problem = RowFilterProblem(rowFilter);
            if (problem != null) return Fail(problem);

            (string Description, string RowFilter) before = (g.Description, g.RowFilter);
            (string Description, string RowFilter) after = (description != null ? description.Trim() : g.Description,
                                                             rowFilter != null ? rowFilter.Trim() : g.RowFilter);
            // Fails when both trimmed values equal the current ones, so no empty undo step is
            // pushed.
            if (before.Description == after.Description && before.RowFilter == after.RowFilter)
                return Fail("Nothing to change.");

            void Apply((string Description, string RowFilter) v)
            {
                g.Description = v.Description;
                g.RowFilter = v.RowFilter;
                MarkDirty();
            }

            Apply(after);
            // Undo and redo reapply the captured tuples rather than re-reading the grid.
            UndoHistory.Push("edit " + g.Id, () => Apply(before), () => Apply(after));
            return OkResult(g.Label + ": " + (after.RowFilter.Length > 0 ? "log maps keep only rows where " + after.RowFilter + "." : "no row filter."), null);
        }

        public MapOpResult GridDelete(string grid)
        {
            GridDefinition? g = FindGrid(grid);
            if (g == null) return Fail("No grid '" + grid + "'. Grids: " + GridIds());
            if (g.IsMain) return Fail("Grid0 is the main grid and can't be deleted.");

            // Saves the position so Restore reinserts the grid where it was. The map list is fixed
            // here, so undo returns exactly these maps to the grid.
            int index = Workspace.Grids.IndexOf(g);
            List<MapDefinition> maps = WorkspaceMaps.Where(m => string.Equals(m.GridId, g.Id, StringComparison.OrdinalIgnoreCase)).ToList();

            void Delete()
            {
                foreach (MapDefinition m in maps) m.GridId = "Grid0";
                if (ReferenceEquals(_designerGrid, g)) _designerGrid = null;
                Workspace.Grids.Remove(g);
                RefreshDesignerGrids();
                MarkDirty();
            }
            // Restore puts back the grid and its maps' GridId. The designer's reference cleared by
            // Delete stays cleared.
            void Restore()
            {
                Workspace.Grids.Insert(index, g);
                foreach (MapDefinition m in maps) m.GridId = g.Id;
                RefreshDesignerGrids();
                MarkDirty();
            }

            Delete();
            UndoHistory.Push("delete grid " + g.Id, Restore, Delete);
            return OkResult("Deleted " + g.Label + "." + (maps.Count > 0 ? " Moved to Grid0: " + string.Join(", ", maps.Select(m => m.Name)) + "." : ""), null);
        }

        /// <summary>
        /// Reads the current tier from MapZoomSteps by index.
        /// </summary>
        public double MapZoom { get { return MapZoomSteps[_mapZoomIndex]; } }

        // Direction 0 resets to 100%; otherwise steps one zoom tier up or down.
        public void ZoomMap(int direction)
        {
            // Only the sign of direction counts. Direction 3 moves one tier up, and the index is
            // clamped at both ends of MapZoomSteps.
            _mapZoomIndex = direction == 0
                ? Array.IndexOf(MapZoomSteps, 1d)
                : Math.Clamp(_mapZoomIndex + Math.Sign(direction), 0, MapZoomSteps.Length - 1);
            if (_grid != null)
            {
                // Scales the font first, since FitGridCellSize measures text at the grid's current
                // font size.
                _grid.FontSize = MapBaseFontSize * MapZoom;
                FitGridCellSize();
            }
            // The zoom is saved to user settings on every step.
            _userSettings.MapZoom = MapZoom;
            _userSettings.Save();
            StatusText = $"Map zoom {MapZoom:P0} (Ctrl + mouse wheel over the map; Ctrl+0 for 100%).";
        }

        private void ApplySavedMapZoom()
        {
            // Matches the saved zoom within 0.01 to a tier. With no match it falls back to the
            // 100% tier.
            int saved = Array.FindIndex(MapZoomSteps, z => Math.Abs(z - _userSettings.MapZoom) < 0.01);
            _mapZoomIndex = saved >= 0 ? saved : Array.IndexOf(MapZoomSteps, 1d);
            if (_grid != null)
                _grid.FontSize = MapBaseFontSize * MapZoom;
        }

        // Sizes the map columns, row header and row height to fit every displayed text at the current font size.
        private void FitGridCellSize()
        {
            if (_grid == null || _grid.Columns.Count == 0 || _cells == null) return;

            var typeface = new Typeface(_grid.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var bold = new Typeface(_grid.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            double size = _grid.FontSize;
            // Uses the grid's DPI so measured widths match what is drawn.
            double pixelsPerDip = VisualTreeHelper.GetDpi(_grid).PixelsPerDip;

            double Measure(string text, Typeface face) =>
                new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace;

            var texts = new List<string>(_cells.Length);
            foreach (CellViewModel cell in _cells)
                texts.Add(cell.DisplayText);

            // The GridCellHorizontalPad and GridHeaderHorizontalPad pixels added to each measured
            // width leave padding around the text; cells are never narrower than 24.
            double valueWidth = Widest(texts, s => Measure(s, typeface)) + GridCellHorizontalPad;
            int columns = _cells.GetLength(1);
            double headerWidth = Widest(Enumerable.Range(0, columns).Select(i => GetXHeader(i)), s => Measure(s, bold)) + GridHeaderHorizontalPad;
            // Cell width is the wider of the widest value and the widest column header, at least
            // 24, rounded up. A 37.2 value and a 41.6 header give 42.
            double cellWidth = Math.Ceiling(Math.Max(Math.Max(valueWidth, headerWidth), 24));
            // Column 0 must fit both every row header and its own header text.
            double rowHeaderWidth = Math.Ceiling(Math.Max(
                Widest(GridRows.Select(r => r.RowHeader ?? ""), s => Measure(s, bold)) + GridRowHeaderHorizontalPad,
                Measure(_grid.Columns[0].Header as string ?? "", bold) + GridHeaderHorizontalPad));
            // Row height is the font's line spacing times the font size, plus vertical padding,
            // rounded up.
            double rowHeight = Math.Ceiling(_grid.FontFamily.LineSpacing * size + GridRowVerticalPad);

            // Updates only when the height moves by more than half a pixel or the grid has no
            // positive row height yet. !(x > 0) also catches NaN.
            if (Math.Abs(rowHeight - GridRowHeight) > 0.5 || !(_grid.RowHeight > 0))
            {
                GridRowHeight = rowHeight;
                _grid.RowHeight = rowHeight;
            }
            if (Math.Abs(rowHeaderWidth - _gridRowHeaderWidth) > 0.5 || _grid.Columns[0].Width.Value != rowHeaderWidth)
            {
                _gridRowHeaderWidth = rowHeaderWidth;
                _grid.Columns[0].Width = new DataGridLength(rowHeaderWidth);
            }

            // Value columns start at GridXOffset. When all already have this absolute width and
            // the cached width agrees, nothing is reassigned.
            bool allMatch = true;
            for (int i = GridXOffset; i < _grid.Columns.Count && allMatch; i++)
                allMatch = _grid.Columns[i].Width.IsAbsolute && _grid.Columns[i].Width.Value == cellWidth;
            if (allMatch && Math.Abs(cellWidth - _gridCellWidth) < 0.5) return;

            _gridCellWidth = cellWidth;
            for (int i = GridXOffset; i < _grid.Columns.Count; i++)
                _grid.Columns[i].Width = new DataGridLength(cellWidth);
        }

        // Measures only the longest few distinct strings, since width follows length closely.
        private static double Widest(IEnumerable<string> strings, Func<string, double> measure)
        {
            // Empty strings and duplicates are dropped. With no strings left the width is 0.
            List<string> distinct = strings.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            if (distinct.Count == 0) return 0;
            int longest = distinct.Max(s => s.Length);
            // Measures at most 40 strings within one character of the longest. With lengths 4, 5,
            // 6 and 6, only those of length 5 and 6 are measured.
            return distinct.Where(s => s.Length >= longest - 1).Take(40).Max(measure);
        }

        /// <summary>
        /// Raises a change only when a different rule instance is set.
        /// </summary>
        public HealthRuleDefinition? SelectedHealthRule { get { return _selectedHealthRule; } set { if (!ReferenceEquals(_selectedHealthRule, value)) { _selectedHealthRule = value; Raise(nameof(SelectedHealthRule)); } } }

        public HealthScan.Result LastHealthScan { get { return _lastHealthScan; } private set { _lastHealthScan = value; Raise(nameof(LastHealthScan)); } }

        public bool HasLogLoaded { get { return _csvLog != null; } }

        public void BeginHealthEditSession()
        {
            // Starts the session with a fresh snapshot of every current rule.
            _healthEditSnap.Clear();
            foreach (HealthRuleDefinition rule in HealthRules)
                _healthEditSnap[rule] = StateSnapshot.Capture(rule);
        }

        public void BeginHealthEditSessionFor(HealthRuleDefinition r)
        {
            // A rule already snapshotted keeps its first snapshot, so the state from the session's
            // start is preserved.
            if (!_healthEditSnap.ContainsKey(r))
                _healthEditSnap[r] = StateSnapshot.Capture(r);
        }
    }
}
