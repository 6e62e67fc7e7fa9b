/*
 * Builds and refreshes the WPF DataGrid that shows the active map. Each row wraps one Y index of
 * _cells, and each map column is generated in code with heatmap colour bindings, timeline marker
 * overlays and a TextBox edit template. RefreshGridDisplay is the entry point. It captures the
 * selection in map coordinates, rebuilds rows and columns when the displayed grid or the column
 * layout key changes, and refreshes the items (deferring while an edit is open). It then restores
 * the selection and pushes the resolved map layer into every cell. Grid display indices map to map
 * X through GridXOffset and ReverseX, and _retainedGridSelection keeps the last non-empty
 * selection across rebuilds.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using FuelMapTuner.Converters;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>
    /// Returns true only when it rebuilt the columns, which tells the caller that item bindings
    /// changed. It returns false when there is no grid, or when columns exist and the layout key
    /// matches the one they were built for (ordinal compare).
    /// </summary>
    private bool EnsureGridColumns()
    {
        if (_grid == null) return false;
        var layoutKey = BuildGridColumnLayoutKey();
        if (_grid.Columns.Count > 0
            && string.Equals(_gridColumnLayoutKey, layoutKey, StringComparison.Ordinal))
            return false;
        _grid.Columns.Clear();
        _gridColumnLayoutKey = layoutKey;
        var yId = string.IsNullOrWhiteSpace(ActiveGrid.AxisY.ChannelId) ? "Y" : ActiveGrid.AxisY.ChannelId;
        var xId = string.IsNullOrWhiteSpace(ActiveGrid.AxisX.ChannelId) ? "X" : ActiveGrid.AxisX.ChannelId;
        // The first column shows the row label and is frozen so it stays visible during horizontal
        // scrolling. Its binding resolves against each GridRowViewModel item.
        var rowHeader = new DataGridTextColumn
        {
            Header = yId + " / " + xId,
            Binding = new Binding("RowHeader"),
            IsReadOnly = true,
            CanUserSort = false,
            CanUserReorder = false,
            Width = 90
        };
        var headerStyle = new Style(typeof(TextBlock));
        headerStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Black));
        headerStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        headerStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0)));
        headerStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        headerStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, "Double-click to edit the axes"));
        rowHeader.ElementStyle = headerStyle;
        var headerCellStyle = new Style(typeof(DataGridCell));
        headerCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.LightGray));
        headerCellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        rowHeader.CellStyle = headerCellStyle;
        _grid.Columns.Add(rowHeader);
        _grid.FrozenColumnCount = 1;
        // With zero map columns only the row header exists, but true is still returned because the
        // columns were cleared and rebuilt.
        var width = _cells.GetLength(1);
        if (width == 0) return true;
        for (var displayCol = 0; displayCol < width; displayCol++)
        {
            // Display columns bind to map X through XOfDisplayColumn, so reversal happens in the
            // binding path rather than in the data. For example, with width 4 and ReverseX,
            // display column 0 binds Cells[3].
            var x = XOfDisplayColumn(displayCol, width);
            var col = new DataGridTemplateColumn
            {
                Header = GetXHeader(x),
                CanUserSort = false,
                CanUserReorder = false
            };
            var cellStyle = new Style(typeof(DataGridCell));
            // The row is the DataContext of a cell, so the heatmap range values need Source =
            // this. A change to the cell value or to any range property re-runs the converter.
            var bg = new MultiBinding { Converter = new HeatmapValueToBrushConverter() };
            bg.Bindings.Add(new Binding($"Cells[{x}].{nameof(CellViewModel.DisplayValue)}"));
            bg.Bindings.Add(new Binding(nameof(HeatmapMin)) { Source = this });
            bg.Bindings.Add(new Binding(nameof(HeatmapMax)) { Source = this });
            bg.Bindings.Add(new Binding(nameof(HeatmapHasRange)) { Source = this });
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, bg));

            var fg = new MultiBinding { Converter = new HeatmapValueToForegroundConverter() };
            fg.Bindings.Add(new Binding($"Cells[{x}].{nameof(CellViewModel.DisplayValue)}"));
            fg.Bindings.Add(new Binding(nameof(HeatmapMin)) { Source = this });
            fg.Bindings.Add(new Binding(nameof(HeatmapMax)) { Source = this });
            fg.Bindings.Add(new Binding(nameof(HeatmapHasRange)) { Source = this });
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, fg));
            cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            cellStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
            cellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
                new Binding($"Cells[{x}].StatsTooltip")));
            // Selected cells get a blue border instead of the default fill, so the heatmap
            // background stays visible.
            var selTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.DodgerBlue));
            selTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            cellStyle.Triggers.Add(selTrigger);
            col.CellStyle = cellStyle;

            // Display template: grid value + timeline cursor/trail marks (IsHitTestVisible=false).
            var displayFactory = new FrameworkElementFactory(typeof(Grid));
            // All three TextBlocks share one Grid cell and are layered over each other. The marker
            // layers are not hit-test visible, so clicks still reach the cell.
            var valueText = new FrameworkElementFactory(typeof(TextBlock));
            valueText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            valueText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            valueText.SetValue(TextBlock.PaddingProperty, new Thickness(2, 1, 2, 1));
            valueText.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
            valueText.SetBinding(TextBlock.TextProperty,
                new Binding($"Cells[{x}].{nameof(CellViewModel.DisplayText)}"));
            var displayFg = new MultiBinding { Converter = new HeatmapValueToForegroundConverter() };
            displayFg.Bindings.Add(new Binding($"Cells[{x}].{nameof(CellViewModel.DisplayValue)}"));
            displayFg.Bindings.Add(new Binding(nameof(HeatmapMin)) { Source = this });
            displayFg.Bindings.Add(new Binding(nameof(HeatmapMax)) { Source = this });
            displayFg.Bindings.Add(new Binding(nameof(HeatmapHasRange)) { Source = this });
            valueText.SetBinding(TextBlock.ForegroundProperty, displayFg);
            displayFactory.AppendChild(valueText);

            var cursorMark = new FrameworkElementFactory(typeof(TextBlock));
            cursorMark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cursorMark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cursorMark.SetValue(TextBlock.FontSizeProperty, 16.0);
            cursorMark.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            cursorMark.SetValue(TextBlock.ForegroundProperty, Brushes.Red);
            cursorMark.SetValue(UIElement.IsHitTestVisibleProperty, false);
            cursorMark.SetBinding(TextBlock.TextProperty,
                new Binding($"Cells[{x}].{nameof(CellViewModel.TimelineCursorMarker)}"));
            displayFactory.AppendChild(cursorMark);

            var trailMark = new FrameworkElementFactory(typeof(TextBlock));
            trailMark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            trailMark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            trailMark.SetValue(TextBlock.FontSizeProperty, MapBaseFontSize);
            trailMark.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            trailMark.SetValue(TextBlock.ForegroundProperty, Brushes.Red);
            trailMark.SetValue(UIElement.OpacityProperty, 0.7);
            trailMark.SetValue(UIElement.IsHitTestVisibleProperty, false);
            trailMark.SetBinding(TextBlock.TextProperty,
                new Binding($"Cells[{x}].{nameof(CellViewModel.TimelineTrailMarker)}"));
            displayFactory.AppendChild(trailMark);

            col.CellTemplate = new DataTemplate { VisualTree = displayFactory };

            // Edit template: plain TextBox with NO hit-test trick.
            var editFactory = new FrameworkElementFactory(typeof(TextBox));
            editFactory.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            editFactory.SetValue(Control.PaddingProperty, new Thickness(2, 1, 2, 1));
            editFactory.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right);
            editFactory.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            editFactory.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            // The text is pushed to EditText only on LostFocus, so an open editor holds unsaved
            // text until the cell edit is committed. Validation feedback is turned off.
            editFactory.SetBinding(TextBox.TextProperty, new Binding($"Cells[{x}].{nameof(CellViewModel.EditText)}")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                ValidatesOnExceptions = false,
                NotifyOnValidationError = false
            });
            col.CellEditingTemplate = new DataTemplate { VisualTree = editFactory };
            // Columns are matched to map X later by DisplayIndex. That stays valid because
            // CanUserReorder is false, so DisplayIndex follows this add order.
            _grid.Columns.Add(col);
        }

        return true;
    }

    /// <summary>
    /// Uses the active grid's X breakpoints, or those parsed from the AxisX property when that list
    /// is null or empty. An index outside the list yields "X" plus the index, for example "X7".
    /// </summary>
    private string GetXHeader(int x)
    {
        var breaks = ActiveGrid.AxisX?.Breakpoints;
        if (breaks == null || breaks.Count == 0)
            breaks = AxisX.ParseBreakpoints(out _);
        if (x is >= 0 && x < breaks.Count)
        {
            return breaks[x].ToString(AxisLabelFormat(ActiveGrid.AxisX?.DecimalPlaces ?? 2), CultureInfo.InvariantCulture);
        }
        return $"X{x}";
    }

    /// <summary>
    /// Row objects are recreated only when their count differs from the height; otherwise the
    /// existing rows are kept and only their labels are rewritten. RefreshGridDisplay clears
    /// GridRows before calling this on a rebuild, so the count then differs.
    /// </summary>
    private void BuildGridRows(List<double> yBreakpoints)
    {
        var height = _cells.GetLength(0);
        var width = _cells.GetLength(1);
        if (height == 0 || width == 0) return;

        if (GridRows.Count != height)
        {
            GridRows.Clear();
            for (var y = 0; y < height; y++)
            {
                var row = new GridRowViewModel();
                for (var x = 0; x < width; x++)
                    row.Cells.Add(_cells[y, x]);
                GridRows.Add(row);
            }
        }

        for (var y = 0; y < height; y++)
        {
            // The row data keeps _cells order; only the label index is flipped under ReverseY.
            // With height 4, row 0 is labelled with yBreakpoints[3].
            var i = ActiveGrid.ReverseY ? height - 1 - y : y;
            var row = GridRows[y];
            row.RowHeader = i < yBreakpoints.Count
                ? yBreakpoints[i].ToString(AxisLabelFormat(ActiveGrid.AxisY?.DecimalPlaces ?? 2),
                    CultureInfo.InvariantCulture)
                : $"Y{i}";
        }
    }

    /// <summary>
    /// Trailing zeros are dropped. Decimals of 3 gives "0.###", so 1.5 prints as "1.5". Zero or
    /// negative decimals gives "0", an integer label.
    /// </summary>
    private static string AxisLabelFormat(int decimals) =>
        decimals > 0 ? "0." + new string('#', decimals) : "0";

    private void RefreshGridDisplay(bool rebuildRows = false, List<double>? yBreakpoints = null)
    {
        // Reentrancy guard: a refresh triggered while one is running is dropped, not queued.
        if (_isRefreshingGridDisplay)
            return;
        _isRefreshingGridDisplay = true;
        UpdateDisplayGrid();
        using (UseGrid(_displayGridId))
        {
            // Rows built for a different grid id (compared case-insensitively) are stale. This
            // forces a rebuild and discards the caller's breakpoints so they are read from the
            // displayed grid.
            if (!string.Equals(_gridRowsGridId, _displayGridId, StringComparison.OrdinalIgnoreCase))
            {
                rebuildRows = true;
                yBreakpoints = null;
            }
            try
            {
                // The selection is captured before rows or items change, because clearing them
                // drops the grid's SelectedCells.
                var selection = GetSelectionForRefresh();
                UpdateGridReadOnly();

                var bindingsChanged = false;
                if (rebuildRows)
                {
                    GridRows.Clear();
                    yBreakpoints ??= ActiveGrid.AxisY?.Breakpoints;
                    if (yBreakpoints == null || yBreakpoints.Count == 0)
                        yBreakpoints = AxisY.ParseBreakpoints(out _);
                    bindingsChanged = true;
                }

                // Columns are ensured before rows are built, so new rows bind against the final
                // column set.
                if (EnsureGridColumns()) bindingsChanged = true;
                if (rebuildRows && yBreakpoints != null)
                {
                    BuildGridRows(yBreakpoints);
                    _gridRowsGridId = _displayGridId;
                }

                if (bindingsChanged)
                {
                    // When the items cannot be refreshed because an edit is still open, the method
                    // stops here. The cell map update, size fit and heatmap step are skipped; a
                    // deferred retry may redo only part of this later.
                    if (!TryRefreshGridItems(selection))
                        return;
                    RestoreGridSelection(selection);
                }
                var mapLayer = GetResolvedDisplayedMapLayer();
                if (_cells != null)
                {
                    // Each cell is given the resolved map layer for its value and tooltip, then
                    // told to raise change notifications so the bound text and colours update.
                    foreach (var cell in _cells)
                    {
                        cell.SetDisplayMap(mapLayer);
                        cell.SetStatsTooltipMap(mapLayer);
                        cell.NotifyDisplayChanged();
                    }
                }
                FitGridCellSize();
                ScheduleHeatmapRecompute(0);
                MapDisplayRevision++;
            }
            finally
            {
                _isRefreshingGridDisplay = false;
            }
        }
    }

    /// <summary>
    /// Reports whether the grid's default collection view is in an add or edit transaction.
    /// Items.Refresh throws during such a transaction.
    /// </summary>
    private bool IsGridEditInProgress()
    {
        if (_grid == null)
            return false;

        var view = CollectionViewSource.GetDefaultView(_grid.ItemsSource) as IEditableCollectionView;
        return view is { IsAddingNew: true } or { IsEditingItem: true };
    }

    private void CommitPendingGridEdit()
    {
        if (_grid == null)
            return;

        // The cell is committed first so the LostFocus-bound editor text reaches EditText; the row
        // commit then closes the row transaction.
        _grid.CommitEdit(DataGridEditingUnit.Cell, true);
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// Returns true when the items were refreshed, or when there is no grid. It returns false when
    /// an edit still blocks the refresh, either after queuing a Background-priority retry or after
    /// giving up.
    /// </summary>
    private bool TryRefreshGridItems(IReadOnlyList<(int XCol, int Row)> selection)
    {
        if (_grid == null)
            return true;

        if (IsGridEditInProgress())
            CommitPendingGridEdit();

        if (IsGridEditInProgress())
        {
            // A retry is already queued; queuing another would stack callbacks for the same
            // refresh.
            if (_gridRefreshDeferred)
                return false;

            if (_gridRefreshDeferralCount < MaxGridRefreshDeferrals)
            {
                _gridRefreshDeferred = true;
                _gridRefreshDeferralCount++;
                // The retry reuses the selection captured by the caller. Because the caller
                // returned early, it also restores the selection, schedules the heatmap and bumps
                // the revision itself.
                _grid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    _gridRefreshDeferred = false;
                    if (!TryRefreshGridItems(selection))
                        return;
                    RestoreGridSelection(selection);
                    ScheduleHeatmapRecompute(0);
                    MapDisplayRevision++;
                }));
                return false;
            }

            // Once MaxGridRefreshDeferrals retries are used, the open edit is cancelled (its
            // uncommitted text is lost) so the refresh can go ahead. The counter resets either
            // way.
            _gridRefreshDeferralCount = 0;
            _grid.CancelEdit(DataGridEditingUnit.Cell);
            _grid.CancelEdit(DataGridEditingUnit.Row);
            if (IsGridEditInProgress())
                return false;
        }

        _gridRefreshDeferralCount = 0;
        _grid.Items.Refresh();
        return true;
    }

    private void UpdateGridReadOnly()
    {
        // The grid is read-only when no workspace map matches SelectedMapLayer, when that map is
        // not editable, or when editing is disallowed.
        var map = WorkspaceMaps.FirstOrDefault(x => x.MapId == SelectedMapLayer);
        IsGridReadOnly = map is not { IsEditable: true } || !IsEditingAllowed;
    }

    /// <summary>
    /// The mapping is its own inverse, so it converts both display column to X and X to display
    /// column. With width 5 reversed, 1 maps to 3 and 3 back to 1.
    /// </summary>
    private int XOfDisplayColumn(int displayCol, int width) =>
        ActiveGrid.ReverseX ? width - 1 - displayCol : displayCol;

    public int DisplayColumnX(int col) => XOfDisplayColumn(col, _cells.GetLength(1));

    private int? MapXFromGridDisplayIndex(int gridDisplayIndex)
    {
        // Indices below GridXOffset, such as the row header column, and indices past the map width
        // give null.
        var displayCol = gridDisplayIndex - GridXOffset;
        var width = _cells.GetLength(1);
        if (displayCol < 0 || displayCol >= width)
            return null;
        return XOfDisplayColumn(displayCol, width);
    }

    private DataGridColumn? GetGridColumnForMapX(int x)
    {
        if (_grid == null)
            return null;
        var width = _cells.GetLength(1);
        if (x < 0 || x >= width)
            return null;
        // Display index is the reversed X shifted by GridXOffset; the column is then found by
        // DisplayIndex, which relies on columns not being reorderable.
        var targetDisplayIndex = XOfDisplayColumn(x, width) + GridXOffset;
        return _grid.Columns.FirstOrDefault(c => c.DisplayIndex == targetDisplayIndex);
    }

    /// <summary>
    /// Converts the grid's selected cells into distinct (map X, row index) pairs. Row-header cells
    /// and items that are not rows are skipped, and duplicates are removed with a linear Contains.
    /// </summary>
    private List<(int XCol, int Row)> CaptureGridSelection()
    {
        var result = new List<(int XCol, int Row)>();
        if (_grid == null || _cells == null || _cells.Length == 0)
            return result;
        foreach (var info in _grid.SelectedCells)
        {
            if (info.Item is not GridRowViewModel row)
                continue;
            var y = GridRows.IndexOf(row);
            if (y < 0 || y >= _cells.GetLength(0))
                continue;
            if (MapXFromGridDisplayIndex(info.Column.DisplayIndex) is not { } xCol
                || xCol < 0 || xCol >= _cells.GetLength(1))
                continue;
            var entry = (xCol, y);
            if (!result.Contains(entry))
                result.Add(entry);
        }

        return result;
    }

    private List<(int XCol, int Row)> GetSelectionForRefresh()
    {
        var current = CaptureGridSelection();
        if (current.Count > 0)
        {
            _retainedGridSelection = current;
            return current;
        }
        // An empty current selection, such as after a rebuild cleared it, falls back to a copy of
        // the last remembered one. The copy keeps callers from holding the field's list.
        if (_retainedGridSelection.Count != 0)
            return new List<(int XCol, int Row)>(_retainedGridSelection);
        return current;
    }

    private void RestoreGridSelection(IReadOnlyList<(int XCol, int Row)> selection)
    {
        if (_grid == null || selection.Count == 0 || GridRows.Count == 0)
            return;
        // The flag is set while the selection is rewritten in code, so code that reads it can tell
        // these changes from user ones.
        _suppressGridSelectionTracking = true;
        try
        {
            _grid.SelectedCells.Clear();
            (int XCol, int Row)? first = null;
            foreach (var (xCol, row) in selection)
            {
                if (row < 0 || row >= GridRows.Count)
                    continue;
                var column = GetGridColumnForMapX(xCol);
                if (column == null)
                    continue;
                // Entries whose row or column no longer exists are skipped silently, for example
                // after the map shrank.
                _grid.SelectedCells.Add(new DataGridCellInfo(GridRows[row], column));
                first ??= (xCol, row);
            }

            // The first restored cell becomes CurrentCell and serves as the anchor for keyboard
            // navigation and range extension.
            if (first is { } anchor)
            {
                var anchorColumn = GetGridColumnForMapX(anchor.XCol);
                if (anchorColumn != null && anchor.Row >= 0 && anchor.Row < GridRows.Count)
                    _grid.CurrentCell = new DataGridCellInfo(GridRows[anchor.Row], anchorColumn);
            }
        }
        finally
        {
            _suppressGridSelectionTracking = false;
            // The selection is recaptured so the retained selection holds only the entries that
            // were actually restored.
            _retainedGridSelection = CaptureGridSelection();
        }
    }

    private (int x0, int x1, int y0, int y1)? GetSelectionRect()
    {
        // A tool region override takes precedence over the grid selection and is returned as-is.
        if (_toolRegionOverride.HasValue)
            return _toolRegionOverride.Value;
        if (_grid == null)
            return null;
        var selected = _grid.SelectedCells;
        if (selected == null || selected.Count == 0)
            return null;
        var height = _cells.GetLength(0);
        var width = _cells.GetLength(1);
        var minX = int.MaxValue;
        var maxX = int.MinValue;
        var minY = int.MaxValue;
        var maxY = int.MinValue;
        // Builds the bounding box in map coordinates, so a non-rectangular selection also covers
        // unselected cells inside it. Cells at (x 1, row 2) and (x 3, row 0) give (1, 3, 0, 2).
        foreach (DataGridCellInfo info in selected)
        {
            if (info.Item is not GridRowViewModel row)
                continue;
            var y = GridRows.IndexOf(row);
            if (y < 0)
                continue;
            var x = MapXFromGridDisplayIndex(info.Column.DisplayIndex);
            if (x is not { } xCol || xCol < 0 || xCol >= width || y < 0 || y >= height)
                continue;
            if (xCol < minX) minX = xCol;
            if (xCol > maxX) maxX = xCol;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }

        if (minX == int.MaxValue)
            return null;
        return (minX, maxX, minY, maxY);
    }

    /// <summary>
    /// A lazy iterator: the rectangle is read when enumeration starts. With no rectangle it yields
    /// every cell row by row, or nothing when onlySelected is set. Rectangle bounds are inclusive.
    /// </summary>
    private IEnumerable<CellViewModel> EnumerateSelectedOrAll(bool onlySelected = false)
    {
        var rect = GetSelectionRect();
        if (rect == null)
        {
            if (onlySelected)
                yield break;
            for (var y = 0; y < _cells.GetLength(0); y++)
            for (var x = 0; x < _cells.GetLength(1); x++)
                yield return _cells[y, x];
            yield break;
        }

        var (x0, x1, y0, y1) = rect.Value;
        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
                yield return _cells[y, x];
        }
    }
    /// <summary>
    /// Can be called repeatedly. Filters no longer in CustomFilters are unsubscribed and forgotten,
    /// matched by reference.
    /// </summary>
    private void HookCustomFilterEvents()
    {
        var filters = CustomFilters.ToList();
        foreach (var old in _hookedCustomFilters.Where(old => !filters.Any(current => ReferenceEquals(current, old))).ToList())
        {
            old.PropertyChanged -= CustomFilter_PropertyChanged;
            _hookedCustomFilters.Remove(old);
        }
        foreach (var filter in filters)
        {
            // Removing before adding leaves exactly one subscription even if this filter was
            // already hooked.
            filter.PropertyChanged -= CustomFilter_PropertyChanged;
            filter.PropertyChanged += CustomFilter_PropertyChanged;
            if (!_hookedCustomFilters.Any(old => ReferenceEquals(old, filter)))
                _hookedCustomFilters.Add(filter);
        }
    }
}
