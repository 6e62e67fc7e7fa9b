// The per-tune workspace: what to log (signal mappings), the main grid plus any extra grids,
// every map that the tuner works with, and the report layout. Serialised as one .xml per tune.
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace FuelMapTuner.Models.Workspace;

/// <summary>
/// Every string setter here except Name and the three map ids turns null into "". Setters raise
/// PropertyChanged only when the stored value actually changes.
/// </summary>
public sealed class WorkspaceDefinition : INotifyPropertyChanged
{
    private string _name = "Default Workspace";

    /// <summary>
    /// The main grid always exists, is never replaced and is not serialised. Its state round-trips
    /// only through AxisX, AxisY and the MainGrid* properties, so Grids holds the extra grids only.
    /// </summary>
    [XmlIgnore] public GridDefinition MainGrid { get; } = new GridDefinition { Id = "Grid0" };
    [XmlArray]
    public ObservableCollection<GridDefinition> Grids { get; set; } = new();

    // The main grid's axes and settings, surfaced on the workspace so they persist with it
    // (MainGrid itself is not serialised).
    public AxisDefinition AxisX
    {
        // This wrapper raises no PropertyChanged of its own; a replaced axis object is visible
        // only by reading MainGrid.
        get => MainGrid.AxisX;
        set => MainGrid.AxisX = value;
    }
    public AxisDefinition AxisY
    {
        get => MainGrid.AxisY;
        set => MainGrid.AxisY = value;
    }
    [System.ComponentModel.DefaultValue("")] public string MainGridDescription
    {
        get => MainGrid.Description;
        set => MainGrid.Description = value;
    }
    [System.ComponentModel.DefaultValue("")] public string MainGridRowFilter
    {
        get => MainGrid.RowFilter;
        set => MainGrid.RowFilter = value;
    }
    [System.ComponentModel.DefaultValue(false)] public bool MainGridReverseX
    {
        get => MainGrid.ReverseX;
        set => MainGrid.ReverseX = value;
    }

    /// <summary>Main grid first, then the extras — for anything that must know every grid exists
    /// (signal-change detection) without special-casing the main grid.</summary>
    [XmlIgnore]
    public IEnumerable<GridDefinition> AllGrids
    {
        get
        {
            // Lazily evaluated: adding to or removing from Grids while this is being enumerated
            // makes the ObservableCollection enumerator throw.
            yield return MainGrid;
            foreach (var grid in Grids) yield return grid;
        }
    }

    /// <summary>Grid lookup by id; an unknown or empty id falls back to the main grid (Grid0), the
    /// same way an unknown channel id resolves gracefully elsewhere.</summary>
    public GridDefinition GridById(string id)
    {
        // Only the extra grids are searched, ignoring case, and the first match wins. "Grid0"
        // reaches the main grid through the fallback, not by matching.
        if (!string.IsNullOrEmpty(id))
            foreach (var grid in Grids)
                if (string.Equals(grid.Id, id, System.StringComparison.OrdinalIgnoreCase))
                    return grid;
        return MainGrid;
    }

    /// <summary>
    /// A null map gives a null id and so the main grid.
    /// </summary>
    public GridDefinition GridOf(MapDefinition map) => GridById(map?.GridId);

    // Which channel the derived-map timeline is plotted against, and how it's unit-displayed.
    // Blank = the workspace's default time channel (UiBins.MapToolTimeChannelId).
    private string _timeChannelId = "";
    public string TimeChannelId
    {
        get => _timeChannelId;
        // Null is stored as "", so comparisons and the saved XML never see null.
        set { var v = value ?? ""; if (_timeChannelId != v) { _timeChannelId = v; Raise(nameof(TimeChannelId)); } }
    }
    private string _timeUnit = "";
    [System.ComponentModel.DefaultValue("")] public string TimeUnit
    {
        get => _timeUnit;
        set { var v = value ?? ""; if (_timeUnit != v) { _timeUnit = v; Raise(nameof(TimeUnit)); } }
    }
    /// <summary>Workspace free text.</summary>
    private string _notes = "";
    public string Notes
    {
        get => _notes;
        set { var v = value ?? ""; if (_notes != v) { _notes = v; Raise(nameof(Notes)); } }
    }

    // Per-workspace Tuner AI state: the steps checklist and the timestamp of the last notes update.
    private string _aiSteps = "";
    /// <summary>
    /// "" means no steps saved; anything else is JSON text.
    /// </summary>
    [System.ComponentModel.DefaultValue("")] public string AiSteps // ""|JSON
    {
        get => _aiSteps;
        set { var v = value ?? ""; if (_aiSteps != v) { _aiSteps = v; Raise(nameof(AiSteps)); } }
    }
    private string _notesUpdatedUtc = "";
    [System.ComponentModel.DefaultValue("")] public string NotesUpdatedUtc
    {
        get => _notesUpdatedUtc;
        set { var v = value ?? ""; if (_notesUpdatedUtc != v) { _notesUpdatedUtc = v; Raise(nameof(NotesUpdatedUtc)); } }
    }

    // Plot Y axis: true = high load at the bottom (mirrored).
    public bool ReverseYAxis
    {
        // Stored on the main grid, so it persists through MainGridReverseX's sibling fields rather
        // than a field of its own.
        get => MainGrid.ReverseY;
        set
        {
            if (MainGrid.ReverseY != value)
            {
                MainGrid.ReverseY = value;
                Raise(nameof(ReverseYAxis));
            }
        }
    }
    // Timeline tail length (points behind the cursor shown as trail).
    private int _timelineTailLength = 50;
    public int TimelineTailLength
    {
        get => _timelineTailLength;
        // Negative lengths clamp to 0; for example -5 becomes 0, which shows no trail.
        set { var v = System.Math.Max(0, value); if (_timelineTailLength != v) { _timelineTailLength = v; Raise(nameof(TimelineTailLength)); } }
    }
    // Timeline cursor — when on, the map opens positioned at the table's Time cell and the
    // cursor-window button appears. Per-workspace, like trail length.
    private bool _timelineCursorEnabled = true;
    public bool TimelineCursorEnabled
    {
        get => _timelineCursorEnabled;
        set { if (_timelineCursorEnabled != value) { _timelineCursorEnabled = value; Raise(nameof(TimelineCursorEnabled)); } }
    }

    // Per-channel graph settings. Channel style assignment lives here.
    [XmlArray]
    public ObservableCollection<GraphChannelSetting> GraphChannels { get; set; } = new();

    // Map ids — the workspace's picks for the map tool target and the 3D top/bottom maps.
    private string _mapToolTargetMapId;
    public string MapToolTargetMapId
    {
        get => _mapToolTargetMapId;
        // Unlike the string properties above, the map ids keep null as given.
        set { if (_mapToolTargetMapId != value) { _mapToolTargetMapId = value; Raise(nameof(MapToolTargetMapId)); } }
    }
    private string _map3DTopMapId;
    public string Map3DTopMapId
    {
        get => _map3DTopMapId;
        set { if (_map3DTopMapId != value) { _map3DTopMapId = value; Raise(nameof(Map3DTopMapId)); } }
    }
    private string _map3DBottomMapId;
    public string Map3DBottomMapId
    {
        get => _map3DBottomMapId;
        set { if (_map3DBottomMapId != value) { _map3DBottomMapId = value; Raise(nameof(Map3DBottomMapId)); } }
    }
    /// <summary>
    /// Null is accepted and stored unchanged.
    /// </summary>
    public string Name { get => _name; set { if (_name != value) { _name = value; Raise(nameof(Name)); } } }

    [XmlArray]
    public ObservableCollection<MapDefinition> Maps { get; set; } = new();

    [XmlArray]
    public ObservableCollection<SignalMapping> SignalMappings { get; set; } = new();

    // Defined signals — auto-added when expressions are saved
    [XmlArray]
    public ObservableCollection<SignalDefinition> Signals { get; set; } = new();

    // Scatter plots — x/y/color channels for 2D plots, independent of maps/axes
    [XmlArray]
    public ObservableCollection<ScatterPlotDefinition> ScatterPlots { get; set; } = new();

    // 3D scatter plots — additive sibling collection, own nav slot after Scatter. Channel ids
    // are MapDataService ids, same namespace as 2D scatter / graph channels / dashboard.
    [XmlArray]
    public ObservableCollection<ScatterPlot3DDefinition> ScatterPlots3D { get; set; } = new();

    public event PropertyChangedEventHandler PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class GraphChannelSetting
{
    public string ChannelId { get; set; } = "";
    // -1 = route by channel role to the canonical style slot (UiBins.GraphStyleSlot);
    // set explicitly only to force a slot.
    public int StyleSlot { get; set; } = -1;
    /// <summary>"" = sensible default (Temperature → C, Lambda/Knock → their own unit, else Auto),
    /// or "Auto" / a preferred unit name (degC, degF, kPa, bar, psi, %, λ) for the channel's kind.</summary>
    public string DisplayUnit { get; set; } = "";
    public bool Enabled { get; set; }
    // "" = own axis (the long-standing default), or the id of a workspace GraphAxisGroup
    // that binds κ shaping and Auto storage for this channel.
    public string AxisGroupId { get; set; } = "";
    // "" = auto-colour from StyleSlot; else a "#RRGGBB" the user picked — drawn everywhere
    // the channel appears (graph ink, tom-select tint).
    public string ColorHex { get; set; } = "";
}
