using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel
    {
        /// <summary>Applies new axis breakpoints to a table and regrids its maps' cells to match.</summary>
        /// <param name="mode">Options: keep cells (current default), interpolate, or blank cells.</param>
        public MapOpResult ApplyGridAxes(
            GridDefinition grid, GridAxes axes,
            RegridMode mode = RegridMode.KeepCells,
            bool swapped = false,
            string label = "edit axes")
        {
            // Editing may be locked; the status text set by the check is passed on as the failure
            // message.
            if (!RequireEditingAllowed()) return Fail(StatusText);
            if (!IsStrictlyAscending(axes.X.Breakpoints) || !IsStrictlyAscending(axes.Y.Breakpoints))
                return Fail("Each axis needs at least 2 breakpoints, each higher than the one before.");
            // The old axes and cells are captured before anything is written, so undo can restore
            // both exactly.
            var before = AxesOf(grid);
            var oldContents = CaptureGridContents(grid.Id);
            // Axes must be written and the designer changes applied before regridding writes
            // cells, so the cell arrays already have the new size.
            WriteAxes(grid, axes);
            ApplyWorkspaceDesignerChanges();
            var newContents = new Dictionary<string, double?[,]>(StringComparer.OrdinalIgnoreCase);
            // Interpolating only makes sense when the axes still measure the same channels;
            // otherwise the cells are kept where they are.
            bool sameChannels = swapped
                ? NormalizeKey(before.X.Channel) == NormalizeKey(axes.Y.Channel) && NormalizeKey(before.Y.Channel) == NormalizeKey(axes.X.Channel)
                : NormalizeKey(before.X.Channel) == NormalizeKey(axes.X.Channel) && NormalizeKey(before.Y.Channel) == NormalizeKey(axes.Y.Channel);
            // Interpolation is downgraded to KeepCells when the channels changed, since values
            // along one channel can't be placed on another's breakpoints.
            foreach (var (id, old) in oldContents)
                newContents[id] = Regrid(old, before, axes, mode == RegridMode.Interpolate && !sameChannels ? RegridMode.KeepCells : mode, swapped);
            WriteGridContents(grid.Id, newContents);
            // Undo and redo both go through RestoreGridAxes with full snapshots, so replaying is
            // independent of the mode used.
            UndoHistory.Push(label,
                () => { RestoreGridAxes(grid, before, oldContents); },
                () => { RestoreGridAxes(grid, axes, newContents); });
            return OkResult($"{grid.Label}: {axes.X.Channel} × {axes.Y.Channel}, {axes.X.Breakpoints.Count} × {axes.Y.Breakpoints.Count}.");
        }

        /// <summary>
        /// Copies each axis spec field by field; breakpoints are copied to a new list so later
        /// edits to the spec don't alter the grid.
        /// </summary>
        private void WriteAxes(GridDefinition g, GridAxes a)
        {
            void Set(AxisDefinition d, AxisSpec s)
            {
                d.ChannelId = s.Channel; d.Units = s.Units; d.DisplayName = s.DisplayName;
                d.DecimalPlaces = s.Decimals; d.IsLoadAxis = s.IsLoad;
                // High-load-at-low-end only applies to a load axis; it is forced off otherwise.
                d.HighLoadAtLowEnd = s.IsLoad && s.HighLoadAtLowEnd;
                d.Breakpoints = s.Breakpoints.ToList();
            }
            Set(g.AxisX, a.X); Set(g.AxisY, a.Y);
            g.ReverseY = a.ReverseY;
            g.ReverseX = a.ReverseX;
            g.RefreshSummary();
            // The axis forms are reloaded from DesignerGrid, not from g, so they follow whichever
            // table the designer shows.
            LoadAxisFormsFrom(DesignerGrid);
        }

        /// <summary>Used by undo/redo to restore a table's axes and cells.</summary>
        private void RestoreGridAxes(GridDefinition g, GridAxes a, Dictionary<string, double?[,]> contents)
        {
            WriteAxes(g, a);
            ApplyWorkspaceDesignerChanges();
            WriteGridContents(g.Id, contents);
        }

        /// <summary>The table's mapping cells, per map, as a snapshot for undo/redo.</summary>
        /// <param name="gridId">The table to snapshot</param>
        private Dictionary<string, double?[,]> CaptureGridContents(string gridId)
        {
            var result = new Dictionary<string, double?[,]>(StringComparer.OrdinalIgnoreCase);
            using (UseGrid(gridId))
            {
                // An empty cell array means no table is built yet; an empty snapshot is returned
                // and nothing is restored later.
                if (_cells.Length == 0) return result;
                foreach (var map in MapsOnGrid(gridId))
                    if (IsResamplable(map) && !string.IsNullOrWhiteSpace(map.MapId))
                        result[map.MapId] = GetCellArray(c => c.GetLayerValue(map.MapId));
            }
            return result;
        }

        /// <summary>Writes each map's contents back.</summary>
        private void WriteGridContents(string gridId, Dictionary<string, double?[,]> contents)
        {
            using (UseGrid(gridId))
            using (_recomputeSuppressed.Enter())
            {
                if (_cells.Length == 0) return;
                foreach (var map in MapsOnGrid(gridId))
                {
                    // A map missing from the snapshot is left untouched rather than cleared.
                    if (!IsResamplable(map) || string.IsNullOrWhiteSpace(map.MapId) || !contents.TryGetValue(map.MapId, out var values)) continue;
                    WriteMapCells(map.MapId, values);
                    MarkMapContentsDirty(map.MapId);
                }
            }
            // Prepared rows and the display are refreshed after the using block ends, so the grid
            // scope and suppression are released first.
            InvalidatePreparedRows();
            RefreshGridDisplay(false, null);
            ScheduleRecomputeMaps(0, "Axes changed");
        }

        /// <summary>old[i,j] is the value at the i-th breakpoint pair of the outgoing definition.
        /// Returns the same matrix at the incoming breakpoints; row 0 is the bottom whichever way the
        /// axis runs.</summary>
        /// <param name="old">The table's previous contents</param>
        /// <param name="from">The axes that map had.</param>
        /// <param name="to">The incoming axes.</param>
        /// <param name="mode">The type of interpolation.</param>
        /// <param name="swapped">whether the axes were swapped</param>
        private static double?[,] Regrid(double?[,] old, GridAxes from, GridAxes to, RegridMode mode, bool swapped)
        {
            int fy = to.Y.Breakpoints.Count, fx = to.X.Breakpoints.Count;
            // Blank mode ignores the old contents and returns a table of nulls at the new size.
            if (mode == RegridMode.Blank) return new double?[fy, fx];
            int oy = old.GetLength(0), ox = old.GetLength(1);
            // Rows are first put into bottom-up order so row 0 is the lowest breakpoint whatever
            // way the old axis ran.
            var inTable = new double?[oy, ox];
            for (int i = 0; i < oy; i++)
                for (int j = 0; j < ox; j++)
                    inTable[from.ReverseY ? oy - 1 - i : i, j] = old[i, j];
            var oldX = from.X.Breakpoints;
            var oldY = from.Y.Breakpoints;
            // With swapped axes the matrix is transposed and the source breakpoint lists
            // exchanged, so X and Y line up with the incoming axes.
            if (swapped)
            {
                var t = new double?[ox, oy];
                for (int i = 0; i < oy; i++)
                    for (int j = 0; j < ox; j++)
                        t[j, i] = inTable[i, j];
                inTable = t;
                (oy, ox) = (ox, oy);
                (oldX, oldY) = (oldY, oldX);
            }
            if (mode == RegridMode.Interpolate)
                return GridResample.Resample(
                    inTable, oldX, oldY, false,
                    to.X.Breakpoints, to.Y.Breakpoints, to.ReverseY, false);
            // KeepCells copies by index into the overlap only; e.g. a 10×10 table moved to 8×12
            // keeps rows 0–7 and columns 0–9, and the two extra columns are null.
            var outTable = new double?[fy, fx];
            for (int i = 0; i < Math.Min(oy, fy); i++)
                for (int j = 0; j < Math.Min(ox, fx); j++)
                    outTable[to.ReverseY ? fy - 1 - i : i, j] = inTable[i, j];
            return outTable;
        }

        /// <summary>Opens the axis editor for the displayed table.</summary>
        public void EditDisplayedGridAxes()
        {
            EditGridAxes(DisplayGrid, Application.Current?.MainWindow);
        }

        /// <summary>Axis editor: edit one mapping grid</summary>
        /// <param name="grid">the table to edit</param>
        public bool EditGridAxes(GridDefinition grid, Window owner)
        {
            var editor = new AxisEditorViewModel(this, grid);
            var window = new AxisEditorWindow { DataContext = editor };
            // The owner is set only if it is loaded; an unloaded owner is skipped and the dialog
            // opens without one.
            if (owner != null && owner.IsLoaded) window.Owner = owner;
            // Cancel or an unchanged editor leaves the table as it was and records no undo step.
            if (window.ShowDialog() != true || !editor.HasChanges) return false;
            var r = ApplyGridAxes(grid, editor.Result(), editor.Mode, editor.Swapped);
            StatusText = r.Message;
            RefreshDesignerGrids();
            Raise(nameof(DisplayGrid));
            return r.Ok;
        }

        public IReadOnlyList<string> AxisSignalChoices => AvailableFields;

        public Func<PasteCheck.Result, string, PasteChoice> ConfirmPaste { get; set; }

        /// <summary>Y breakpoint for each displayed row, i.e. top to bottom.</summary>
        private List<double> YByDisplayRow()
        {
            var yb = ActiveGrid.AxisY.Breakpoints;
            int h = yb.Count;
            // Reversed Y shows the last breakpoint on the top row; e.g. breakpoints 1,2,3 reversed
            // give 3,2,1.
            return Enumerable.Range(0, h).Select(r => yb[ActiveGrid.ReverseY ? h - 1 - r : r]).ToList();
        }

        /// <summary>X breakpoint for each displayed column, i.e. left to right.</summary>
        private List<double> XByDisplayColumn()
        {
            var xb = ActiveGrid.AxisX.Breakpoints;
            return Enumerable.Range(0, xb.Count).Select(c => xb[XOfDisplayColumn(c, xb.Count)]).ToList();
        }

        private void WritePasted(double[,] v, int row, int col)
        {
            int h = _cells.GetLength(0), w = _cells.GetLength(1);
            for (int r = 0; r < v.GetLength(0); r++)
                for (int c = 0; c < v.GetLength(1); c++)
                {
                    int yi = row + r, xi = col + c;
                    // Pasted cells falling outside the table or holding NaN are skipped, so a
                    // paste can overhang the edge or leave gaps.
                    if (yi < 0 || yi >= h || xi < 0 || xi >= w || double.IsNaN(v[r, c])) continue;
                    // The display column is mapped to the stored X index before writing, since X
                    // may be shown reversed.
                    int xCol = XOfDisplayColumn(xi, w);
                    _cells[yi, xCol].SetLayerValue(SelectedMapLayer, v[r, c], notify: true);
                }
        }
    }
}
