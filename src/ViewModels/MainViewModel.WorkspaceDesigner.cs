using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Controls;
using Microsoft.Win32;

namespace FuelMapTuner.ViewModels
{
    public sealed partial class MainViewModel : NotifyBase
    {
    /// <summary>
    /// Resolves a user-entered calculation target to the workspace map a Load- or Set-type signal
    /// should compute: match by map Id first, then by name, both case-insensitive. The task-detail
    /// choices are the Session Maps map Ids themselves, but users write map names in these fields
    /// too, and "that map matched nothing" reads as a silent skip.
    /// </summary>
        private FuelMapTuner.Models.Workspace.MapDefinition ResolveMapByActionTarget(string target)
        {
            // Returns null for a blank target or an empty workspace; callers must treat null as
            // "no target".
            if (string.IsNullOrWhiteSpace(target) || WorkspaceMaps.Count == 0)
            {
                return null;
            }

            // The id match is tried first for the whole list, so a map whose name equals another
            // map's id loses to that map.
            var byId = WorkspaceMaps.FirstOrDefault(m => string.Equals(m.MapId, target, StringComparison.OrdinalIgnoreCase));
            if (byId != null)
            {
                return byId;
            }

            return WorkspaceMaps.FirstOrDefault(m => string.Equals(m.Name, target, StringComparison.OrdinalIgnoreCase));
        }
    /// <summary>
    /// Ensures the workspace model exists in a usable state for standalone `MainViewModel` usage.
    /// </summary>

        private void EnsureDefaultWorkspace()
        {
            if (Workspace == null)
            {
                Workspace = new WorkspaceDefinition();
            }

            if (Workspace.Maps == null)
            {
                Workspace.Maps = new ObservableCollection<MapDefinition>();
            }

            if (Workspace.SignalMappings == null)
            {
                Workspace.SignalMappings = new ObservableCollection<SignalMapping>();
            }

            if (Workspace.ScatterPlots == null)
            {
                Workspace.ScatterPlots = new ObservableCollection<ScatterPlotDefinition>();
            }

            if (Workspace.ScatterPlots3D == null)
            {
                Workspace.ScatterPlots3D = new ObservableCollection<ScatterPlot3DDefinition>();
            }

            if (Workspace.AxisX == null)
            {
                Workspace.AxisX = new AxisDefinition { AxisRole = AxisRole.X };
            }

            if (Workspace.AxisY == null)
            {
                Workspace.AxisY = new AxisDefinition { AxisRole = AxisRole.Y };
            }

            // A workspace always ends with at least one map, so code that reads the first map
            // never sees an empty list here.
            if (Workspace.Maps.Count == 0)
            {
                Workspace.Maps.Add(CreateWorkspaceMapDefinition(0));
            }
        }
    /// <summary>
    /// Subscribes to workspace and axis change events exactly once.
    /// </summary>

        private void AttachWorkspaceEventHandlers()
        {
            EnsureDefaultWorkspace();

            // Handlers are swapped only when the instance changes, so calling this repeatedly
            // never double-subscribes; the old instance is unhooked first so it stops marking this
            // model dirty.
            if (!ReferenceEquals(_attachedWorkspace, Workspace))
            {
                if (_attachedWorkspace != null)
                {
                    _attachedWorkspace.PropertyChanged -= Workspace_PropertyChanged;
                }

                _attachedWorkspace = Workspace;
                if (_attachedWorkspace != null)
                {
                    _attachedWorkspace.PropertyChanged += Workspace_PropertyChanged;
                }

                // Notes belong to the workspace instance, so the flag must be re-read when the
                // instance changes.
                Raise(nameof(HasWorkspaceNotes));
            }

            AttachAxisEventHandlers();

            // Replacing Workspace.Maps with a new collection (as the commit does) requires moving
            // the CollectionChanged hook to it, or later adds and removes would go unseen.
            if (!ReferenceEquals(_attachedWorkspaceMaps, Workspace.Maps))
            {
                if (_attachedWorkspaceMaps != null)
                {
                    _attachedWorkspaceMaps.CollectionChanged -= WorkspaceMaps_CollectionChanged;
                }

                _attachedWorkspaceMaps = Workspace.Maps;
                if (_attachedWorkspaceMaps != null)
                {
                    _attachedWorkspaceMaps.CollectionChanged += WorkspaceMaps_CollectionChanged;
                }
            }
        }
    /// <summary>
    /// Subscribes to axis updates so the UI can react to breakpoint or channel changes.
    /// </summary>

        private void AttachAxisEventHandlers()
        {
            if (!ReferenceEquals(_attachedAxisX, Workspace.AxisX))
            {
                if (_attachedAxisX != null)
                {
                    _attachedAxisX.PropertyChanged -= Axis_PropertyChanged;
                }

                _attachedAxisX = Workspace.AxisX;
                if (_attachedAxisX != null)
                {
                    _attachedAxisX.PropertyChanged += Axis_PropertyChanged;
                }
            }

            if (!ReferenceEquals(_attachedAxisY, Workspace.AxisY))
            {
                if (_attachedAxisY != null)
                {
                    _attachedAxisY.PropertyChanged -= Axis_PropertyChanged;
                }

                _attachedAxisY = Workspace.AxisY;
                if (_attachedAxisY != null)
                {
                    _attachedAxisY.PropertyChanged += Axis_PropertyChanged;
                }
            }
        }
    /// <summary>
    /// Applies actions that depend on axis settings to refresh source detection and dirty state.
    /// </summary>

        private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AxisDefinition.ChannelId))
            {
                RefreshAvailabilityState();
            }

            // At most one axis may be the load axis. The guard flag stops the resets below from
            // re-entering this rule through their own change events.
            if (e.PropertyName == nameof(AxisDefinition.IsLoadAxis) && !_enforcingLoadAxis)
            {
                // Only turning the flag on is enforced; clearing it leaves both axes off, which is
                // allowed.
                if (sender is AxisDefinition changedAxis && changedAxis.IsLoadAxis)
                {
                    _enforcingLoadAxis = true;
                    try
                    {
                        if (!ReferenceEquals(changedAxis, Workspace.AxisX))
                        {
                            Workspace.AxisX.IsLoadAxis = false;
                        }

                        if (!ReferenceEquals(changedAxis, Workspace.AxisY))
                        {
                            Workspace.AxisY.IsLoadAxis = false;
                        }
                    }
                    finally
                    {
                        _enforcingLoadAxis = false;
                    }
                }
            }

            // Runs for every axis property, including the resets made while enforcing the load
            // axis.
            MarkDirty();
        }
    /// <summary>
    /// Updates the workspace and dependent calculated maps when the map collection changes.
    /// </summary>

        private void WorkspaceMaps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshMapDependencies();
            // Called on each change so newly added maps get their event hooks; HookMapEvents is
            // relied on not to stack duplicate handlers.
            HookMapEvents(Workspace.Maps);
            MarkDirty();

            // While the designer is modal the grid is not rebuilt or recomputed;
            // ApplyWorkspaceDesignerChanges does both once the dialog closes.
            if (_workspaceDesignerOpen)
            {
                return;
            }

            // Adding/removing a map changes the grid layout (selector, 3D dropdowns), not just the compute.
            RebuildGridFromWorkspace();

            ScheduleRecomputeMaps(150, "Map collection changed");
        }
    /// <summary>
    /// Creates a new editable workspace map definition for the designer.
    /// </summary>

        private static MapDefinition CreateWorkspaceMapDefinition(int displayOrder)
        {
            return new MapDefinition
            {
                DisplayOrder = displayOrder,
                Name = "New Map",
                MapId = $"NewMap{displayOrder.ToString(CultureInfo.InvariantCulture)}",
                Enabled = true,
                IsEditable = false,
                SourceKind = MapSourceKind.Computed,
            };
        }

        private string GetFirstAvailableWorkspaceMapId()
        {
            foreach (var map in WorkspaceMaps)
            {
                var id = map.MapId;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }
            }

            return null;
        }
    /// <summary>
    /// Refreshes the observable workspace collections used by binding and tabs.
    /// </summary>

        private void RefreshWorkspaceCollectionsFromWorkspace()
        {
            EnsureDefaultWorkspace();
            RefreshMapDependencies();

            // Both flags quiet selection and display handlers while the collections are cleared
            // and refilled, since the empty intermediate state would otherwise reset the user's
            // selection; the finally restores them even on failure.
            _suppressDisplayedMapRefresh = true;
            _suppressWorkspaceSelectionSync = true;
            try
            {
                WorkspaceMaps.Clear();
                foreach (var map in Workspace.Maps.OrderBy(m => m.DisplayOrder))
                {
                    WorkspaceMaps.Add(map);
                }
                RefreshActionTargetMapIds();
                RefreshEditableWorkspaceMaps();
                RefreshMap3DMapOptions();

                WorkspaceSignalMappings.Clear();
                foreach (var mapping in Workspace.SignalMappings)
                {
                    WorkspaceSignalMappings.Add(mapping);
                }

                RefreshScatterPlotsFromWorkspace();
                RefreshScatterPlots3DFromWorkspace();

                var firstMap = GetFirstAvailableWorkspaceMapId();
                // With no usable map id the layer is set to an empty string, not null.
                if (string.IsNullOrWhiteSpace(firstMap))
                {
                    SelectedMapLayer = "";
                }
                else if (!WorkspaceMaps.Any(x => string.Equals(x.MapId, SelectedMapLayer, StringComparison.OrdinalIgnoreCase)))
                {
                    SelectedMapLayer = firstMap;
                }

                if (SelectedWorkspaceMap != null && !WorkspaceMaps.Contains(SelectedWorkspaceMap))
                {
                    SelectedWorkspaceMap = WorkspaceMaps.FirstOrDefault();
                }
            }
            finally
            {
                _suppressDisplayedMapRefresh = false;
                _suppressWorkspaceSelectionSync = false;
            }

            Raise(nameof(Workspace));
            // Hooks the bound copy after the flags are cleared, so events raised by hooking reach
            // the normal handlers.
            HookMapEvents(WorkspaceMaps);
        }
    /// <summary>
    /// Rebuilds the subset of maps that can be hand-edited in the grid and 3D view.
    /// </summary>

        private void RefreshEditableWorkspaceMaps()
        {
            EditableWorkspaceMaps.Clear();
            foreach (var map in WorkspaceMaps.Where(m => m.IsEditable).OrderBy(m => m.DisplayOrder))
            {
                EditableWorkspaceMaps.Add(map);
            }

            // The tool target combobox lists every enabled map; the ones that can't be edited carry
            // the reason why.
            MapToolTargetOptions.Clear();
            // The null entry stands for the map on screen, and is always listed first.
            MapToolTargetOptions.Add(new MapToolTargetOption { MapId = null, DisplayName = "View" });
            // Maps with a blank id are left out because a target is stored by id alone.
            foreach (var map in WorkspaceMaps.Where(m => m.Enabled && !string.IsNullOrWhiteSpace(m.MapId)).OrderBy(m => m.DisplayOrder))
            {
                MapToolTargetOptions.Add(new MapToolTargetOption
                {
                    MapId = map.MapId,
                    DisplayName = map.Name,
                    CanEdit = map.IsEditable,
                    Why = map.IsEditable ? "" : WhyNotToolTarget(map),
                });
            }

            // The live selection is preferred; the value saved in the workspace is used only when
            // nothing is selected yet.
            var desiredTargetMapId = !string.IsNullOrWhiteSpace(MapToolTargetMapId)
                ? MapToolTargetMapId
                : Workspace?.MapToolTargetMapId;

            if (EditableWorkspaceMaps.Count == 0)
            {
                MapToolTargetMapId = null;
                return;
            }

            if (string.IsNullOrWhiteSpace(desiredTargetMapId))
            {
                MapToolTargetMapId = null;
                return;
            }

            var match = EditableWorkspaceMaps.FirstOrDefault(m =>
                string.Equals(m.MapId, desiredTargetMapId, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                // Marks the assignment as a restore so its change handler can tell it apart from a
                // user pick.
                _restoringToolTarget = true;
                try
                {
                    MapToolTargetMapId = match.MapId;
                }
                finally
                {
                    _restoringToolTarget = false;
                }
            }
            else
            {
                MapToolTargetMapId = null;
            }
        }

        private static string WhyNotToolTarget(MapDefinition m)
        {
            switch (m.SourceKind)
            {
                case MapSourceKind.LogDerived:
                    return "Comes from the log: it's binned again whenever the log or the filters change, so edits wouldn't stay.";
                case MapSourceKind.Computed:
                    // A computed map that has an inverse formula but is not ticked Editable falls
                    // through to the generic message.
                    if (string.IsNullOrWhiteSpace(m.InverseFormula))
                    {
                        return "Computed from its formula, so edits would be recalculated away. To edit it, tick Editable and give it an Inverse Formula in Workspace Designer → Maps (e.g. an edited-fuel map writes back into Percent Change).";
                    }
                    break;
            }

            return "Not editable: tick Editable for it in Workspace Designer → Maps.";
        }
    /// <summary>
    /// Populates the 3D view's preset top/bottom map comboboxes from the enabled workspace maps.
    /// </summary>

        private void RefreshMap3DMapOptions()
        {
            Map3DMapOptions.Clear();
            Map3DMapOptions.Add(new MapToolTargetOption { MapId = null, DisplayName = "View" });
            foreach (var map in WorkspaceMaps.Where(m => m.Enabled).OrderBy(m => m.DisplayOrder))
            {
                Map3DMapOptions.Add(new MapToolTargetOption
                {
                    MapId = map.MapId,
                    DisplayName = string.IsNullOrWhiteSpace(map.Name) ? map.MapId : map.Name,
                });
            }

            // The null-coalescing keeps an empty-string selection as is instead of falling back to
            // the saved value; NormalizeMap3DSelection then turns blank into null.
            var desiredTop = Map3DTopMapId ?? Workspace?.Map3DTopMapId;
            var desiredBottom = Map3DBottomMapId ?? Workspace?.Map3DBottomMapId;
            Map3DTopMapId = NormalizeMap3DSelection(desiredTop);
            Map3DBottomMapId = NormalizeMap3DSelection(desiredBottom);
        }
    /// <summary>
    /// Falls back to the Learned → Correction → Stock stack when a saved 3D preset map no longer
    /// exists.
    /// </summary>

        private string NormalizeMap3DSelection(string mapId)
        {
            // Blank or unknown ids both become null, which the combobox shows as the "View" entry.
            if (string.IsNullOrWhiteSpace(mapId))
            {
                return null;
            }

            if (!WorkspaceMaps.Any(m =>
                string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            return mapId;
        }
    /// <summary>
    /// Rebuilds the selectable map IDs used by signal action target dropdowns.
    /// </summary>

        private void RefreshActionTargetMapIds()
        {
            var targetMapIds = WorkspaceMaps
                .Select(m => m.MapId?.Trim())
                .Where(mapId => !string.IsNullOrWhiteSpace(mapId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            ActionTargetMapIds.Clear();
            foreach (var mapId in targetMapIds)
            {
                ActionTargetMapIds.Add(mapId);
            }
        }

        // The layer the tuning tools (paint, fill, undo/redo) act on. Normally the map on screen
        // (SelectedMapLayer); when a different map is picked in the map toolbar the tools act on that
        // map instead. Either way the cells behind both are the same objects with one shared undo/redo
        // history — this picks the target, it doesn't duplicate any editing machinery. Read fresh from
        // tools: a user switching the displayed map mid-slide must retarget the tool, not drag the map
        // the drag started on along with it.
        private string GetMapToolTargetLayer()
        {
            // A signal can nominate its own compute target for the duration of its tasks.
            if (!string.IsNullOrWhiteSpace(_toolTargetOverride))
            {
                return _toolTargetOverride;
            }

            // The toolbar choice applies only while it is still an editable map; a stale id falls
            // through to the displayed map.
            if (!string.IsNullOrWhiteSpace(MapToolTargetMapId)
                && EditableWorkspaceMaps.Any(m => string.Equals(m.MapId, MapToolTargetMapId, StringComparison.OrdinalIgnoreCase)))
            {
                // Edits live in the shared _cells grid, so the display must be a map on that grid: a tool
                // targeting a map on another grid can only edit what's on screen.
                if (string.Equals(GridIdOfMap(MapToolTargetMapId), CurrentGridId, StringComparison.OrdinalIgnoreCase))
                {
                    return MapToolTargetMapId;
                }

                // This status is set on every call that falls back, so tools reading the target
                // repeatedly keep reasserting it.
                StatusText = "The tool target map is on a different grid than the map on screen, so the tool edits the map on screen instead.";
            }

            // An empty string here means no map is displayed.
            return SelectedMapLayer;
        }
    /// <summary>
    /// Copies staged designer collections back into workspace-backed collections.
    /// </summary>

        private void CommitWorkspaceCollectionsToWorkspace()
        {
            CommitWorkspaceCollectionsToWorkspace(WorkspaceMaps.ToList(), WorkspaceSignalMappings.ToList());
        }

        /// <summary>
        /// Trusted-controller step, run after every map recompute. If the map most recently computed
        /// (_controllerMapId) is an editable map with an InverseFormula, the cells just computed are its
        /// already-edited values. Write them back through that map's InverseFormula into the target map.
        /// </summary>
        private void ApplyInverseFormulaForControllerMap()
        {
            // An empty or null grid means there are no computed cells to invert, so nothing is
            // written.
            if (string.IsNullOrWhiteSpace(_controllerMapId) || _cells == null || _cells.Length == 0)
            {
                return;
            }

            var controller = WorkspaceMaps.FirstOrDefault(m =>
                string.Equals(m.MapId, _controllerMapId, StringComparison.OrdinalIgnoreCase));
            // Both formulas are required: the forward formula identifies the target and the
            // inverse produces the values.
            if (controller == null
                || !controller.IsEditable
                || string.IsNullOrWhiteSpace(controller.InverseFormula)
                || string.IsNullOrWhiteSpace(controller.Formula))
            {
                return;
            }

            // Resolve the target map from what the formulas mention: if exactly one dependency of the
            // forward formula is itself editable (the other input, e.g. Target AF%, is not), that one is
            // unambiguously what the inverse assigns back. If more than one is editable, the target is
            // the single one the inverse formula doesn't read.
            var targetMap = ResolveInverseTargetMap(controller);

            if (targetMap == null || string.IsNullOrWhiteSpace(targetMap.MapId))
            {
                return;
            }

            // The inverse formula runs on each cell of the shared _cells grid, so the target has to be a map
            // on THIS grid. Writing back across a grid boundary would stamp the raw result straight into the
            // target's cells and misalign the array if the other grid is a different shape. Refuse instead
            // of corrupting.
            if (!ReferenceEquals(Workspace.GridOf(controller), Workspace.GridOf(targetMap)))
            {
                StatusText = $"'{controller.Name}' and '{targetMap.Name}' are on different grids, so editing one can't update the other. Put them on the same grid.";
                return;
            }

            // Every cell read and write below runs against the controller's grid, so switch to it
            // for the loop; disposing the handle at method exit restores the grid that was current
            // before.
            using var _ = UseGrid(Workspace.GridOf(controller).Id);

            // Held true for the whole write-back so the layer writes below are marked as
            // computation rather than user edits; the finally clears it even if a formula throws
            // partway through the grid.
            _isComputing = true;
            try
            {
                var inverseExpression = NormalizeFormula(controller.InverseFormula);

                // Reused across every (row, col) cell so the hot loop doesn't allocate a dictionary per cell.
                var cellValues = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);

                // The inverse formula can reference maps on other grids. The shared _cells grid only holds
                // the current grid's maps, so read those from their stored arrays, indexed by position.
                var externalInputs = CrossGridInputs(controller.InverseFormula);

                for (int row = 0; row < _cells.GetLength(0); row++)
                {
                    for (int col = 0; col < _cells.GetLength(1); col++)
                    {
                        var cell = _cells[row, col];
                        // The dictionary is reused, so it must be cleared per cell or the previous
                        // cell's values would leak into inputs this cell lacks.
                        cellValues.Clear();
                        foreach (var kvp in cell.GetAllValues())
                        {
                            // Keys are normalized the same way formula bracket names are, so a
                            // layer id and a formula reference match regardless of spacing or case
                            // differences that NormalizeKey removes.
                            cellValues[NormalizeKey(kvp.Key)] = kvp.Value;
                        }

                        // Cross-grid values overwrite any same-named key from the cell, and they
                        // are indexed by this grid's row and column. A null array yields a null
                        // input for every cell rather than an exception.
                        foreach (var (key, data) in externalInputs)
                        {
                            cellValues[key] = data?[row, col];
                        }

                        // The target map's NullHandling decides how a missing input is treated,
                        // because the result is stored in the target, not the controller.
                        var result = EvaluateFormula(inverseExpression, cellValues, false, targetMap.NullHandling);
                        // Stored as an edit on the target layer, so the value is kept as the
                        // user's change and the forward formula sees it on the next recompute.
                        cell.SetLayerValue(targetMap.MapId, result, notify: true);
                    }
                }
            }
            finally
            {
                _isComputing = false;
            }
        }

        private MapDefinition ResolveInverseTargetMap(MapDefinition changedMap)
        {
            if (string.IsNullOrWhiteSpace(changedMap.Formula))
            {
                return null;
            }

            var dependencyMapIds = ExtractBracketNames(changedMap.Formula)
                .Select(NormalizeKey)
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .ToList();
            // The map itself is excluded, so a formula that mentions its own id can never make a
            // map its own inverse target.
            var dependencyEditable = WorkspaceMaps
                .Where(map =>
                    !string.IsNullOrWhiteSpace(map.MapId)
                    && !string.Equals(map.MapId, changedMap.MapId, StringComparison.OrdinalIgnoreCase)
                    && dependencyMapIds.Contains(NormalizeKey(map.MapId))
                    && map.IsEditable)
                .ToList();

            // One editable dependency is taken as the target. For example, with Formula "[Stock] *
            // (1 + [PercentChange] / 100)" where only PercentChange is editable, PercentChange is
            // returned.
            if (dependencyEditable.Count == 1)
            {
                return dependencyEditable[0];
            }

            // With several editable dependencies the target is the one the inverse does not read,
            // because an inverse that reads a map is using it as an input, not assigning it.
            if (dependencyEditable.Count > 1 && !string.IsNullOrWhiteSpace(changedMap.InverseFormula))
            {
                var inverseInputs = ExtractBracketNames(changedMap.InverseFormula)
                    .Select(NormalizeKey)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var notInItsOwnInverse = dependencyEditable
                    .Where(m => !inverseInputs.Contains(NormalizeKey(m.MapId)))
                    .ToList();
                // Zero or several candidates leave the target ambiguous, so null is returned and
                // the write-back is skipped.
                if (notInItsOwnInverse.Count == 1)
                {
                    return notInItsOwnInverse[0];
                }
            }

            return null;
        }

        private void CommitWorkspaceCollectionsToWorkspace(
            IReadOnlyList<MapDefinition> stagedMaps,
            IReadOnlyList<SignalMapping> stagedSignalMappings)
        {
            if (Workspace == null)
            {
                return;
            }

            // New collections are created rather than edited in place, so the bound copies and the
            // workspace never share a list instance; the re-attach below moves the hooks to the
            // new collections.
            Workspace.Maps = new ObservableCollection<MapDefinition>(stagedMaps);
            Workspace.SignalMappings = new ObservableCollection<SignalMapping>(stagedSignalMappings);

            AttachWorkspaceEventHandlers();
            RefreshMapDependencies();
            HookMapEvents(Workspace.Maps);
        }
    /// <summary>
    /// Applies designer-side edits to workspace collections and refreshes computed views.
    /// </summary>

        private void ApplyWorkspaceDesignerChanges()
        {
            var stagedMaps = WorkspaceMaps.ToList();
            var stagedSignalMappings = WorkspaceSignalMappings.ToList();
            // Selections are captured before the rebuild because rebuilding can reset them.
            var selectedLayer = SelectedMapLayer;
            var selectedWorkspaceMapId = SelectedWorkspaceMap?.MapId;
            // An empty staged list with a populated workspace is treated as nothing staged, and
            // the workspace's own maps are kept instead of wiping them.
            if (stagedMaps.Count == 0 && Workspace.Maps.Count > 0)
            {
                stagedMaps = Workspace.Maps.OrderBy(m => m.DisplayOrder).ToList();
                stagedSignalMappings = Workspace.SignalMappings.ToList();
            }

            CommitWorkspaceCollectionsToWorkspace(stagedMaps, stagedSignalMappings);
            // The status text is not set here; an invalid axis gets the designer message below.
            var axisApplied = TryUpdateWorkspaceAxisFromViewModel(updateStatusText: false);
            // The grid's map set can have changed (maps added/removed/renamed, etc.), so rebuild the cell
            // arrays and the tab layout, then schedule the compute to fill in the new layer values.
            RebuildGridFromWorkspace();
            if (!string.IsNullOrWhiteSpace(selectedLayer)
                && WorkspaceMaps.Any(m => string.Equals(m.MapId, selectedLayer, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedMapLayer = selectedLayer;
            }

            if (!string.IsNullOrWhiteSpace(selectedWorkspaceMapId))
            {
                SelectedWorkspaceMap = WorkspaceMaps.FirstOrDefault(m => string.Equals(m.MapId, selectedWorkspaceMapId, StringComparison.OrdinalIgnoreCase));
            }

            // Invalid axis breakpoints skip the recompute but the other changes are still applied
            // and marked dirty.
            if (axisApplied)
            {
                ScheduleRecomputeMaps(50, "WorkspaceDesignerChanged");
            }
            else
            {
                StatusText = "Workspace designer has invalid axis breakpoints. Fix them before saving.";
            }

            RefreshActionTargetMapIds();
            RefreshEditableWorkspaceMaps();
            RefreshTimelineForSelectedMap();
            MarkDirty();
        }
    /// <summary>
    /// Opens the Workspace Designer dialog and applies approved changes.
    /// </summary>

        private void OpenWorkspaceDesigner()
        {
            RefreshDesignerGrids();
            DesignerGrid = Workspace.MainGrid;
            var stagedMapsBeforeOpen = WorkspaceMaps.ToList();
            var stagedSignalMappingsBeforeOpen = WorkspaceSignalMappings.ToList();

            var dlg = new WorkspaceDesignerWindow
            {
                DataContext = this,
                Owner = Application.Current?.MainWindow,
            };

            _workspaceDesignerOpen = true;
            bool? result;
            try
            {
                // The timers are stopped so no scheduled recompute or heatmap refresh runs against
                // half-edited designer state.
                _recomputeTimer?.Stop();
                _heatmapTimer?.Stop();
                result = dlg.ShowDialog();
            }
            finally
            {
                _workspaceDesignerOpen = false;
            }
            // Both OK and a dialog closed without a result (null) apply changes; only an explicit
            // false discards them.
            if (result != false)
            {
                // If the dialog left the map list empty, the lists captured at open are put back
                // before applying, so an emptied designer never deletes every map.
                if (WorkspaceMaps.Count == 0 && stagedMapsBeforeOpen.Count > 0)
                {
                    WorkspaceMaps.Clear();
                    foreach (var map in stagedMapsBeforeOpen)
                    {
                        WorkspaceMaps.Add(map);
                    }

                    WorkspaceSignalMappings.Clear();
                    foreach (var mapping in stagedSignalMappingsBeforeOpen)
                    {
                        WorkspaceSignalMappings.Add(mapping);
                    }
                }

                ApplyWorkspaceDesignerChanges();
            }
        }
    }
}
