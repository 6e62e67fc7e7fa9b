// One tunable table inside a workspace.
// Two source kinds: ConfigMap — XML embeds the MapArray itself (SaveContentsToConfig=true)
// or references the ECU file's own calibration table by ConfigMapId; LogValue — a single
// logged channel per cell averaged by the time axis.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace FuelMapTuner.Models.Workspace;

/// <summary>
/// Only the properties whose setters call Raise notify listeners. DisplayOrder, Name, Enabled,
/// ConfigMapId and InverseFormula change silently.
/// </summary>
public sealed class MapDefinition : INotifyPropertyChanged
{
    // 0 = diagnostic / hidden (UiBins.MapView WILL NOT SURFACE); 1–9 = front, 10+ = back. See
    // PerUserLayout.RememberViewOrder.
    public int DisplayOrder { get; set; }

    // How the map reports its thumbnail — which scalar it takes and its direction. Lives on THIS
    // map and nowhere else, because a workspace always has more than one map that needs a thumbnail.
    // DefaultValue(None): a new map serialises
    // without the element, and an unset role is simply skipped by Reports.FindCandidate.
    private MapReportRole _reportRole;
    [System.ComponentModel.DefaultValue(MapReportRole.None)]
    public MapReportRole ReportRole
    {
        get => _reportRole;
        set { if (_reportRole != value) { _reportRole = value; Raise(nameof(ReportRole)); } }
    }
    /// <summary>
    /// Changing Name after MapId has first been read does not change MapId.
    /// </summary>
    public string Name { get; set; } = "";

    public bool Enabled { get; set; } = true;

    // 0–3 decimal places for the map's displayed VALUES — not its axes, which each carry their
    // own (AxisDefinition.DecimalPlaces). 3 = today's default.
    private int _decimalPlaces = 3;
    public int DecimalPlaces
    {
        get => _decimalPlaces;
        // Clamped like the axis setting: 7 becomes 3 and -2 becomes 0.
        set { var v = System.Math.Clamp(value, 0, 3); if (_decimalPlaces != v) { _decimalPlaces = v; Raise(nameof(DecimalPlaces)); } }
    }
    [XmlIgnore]
    public List<string> DependsOn { get; set; } = new(); // map names, for cascade on save
    private string _mapId = "";
    public string MapId
    {
        get
        {
            // Generated once, on the first read while blank, then kept. Reading MapId before Name
            // is set fixes a random GUID id.
            if (string.IsNullOrWhiteSpace(_mapId)) { _mapId = GenerateIdFromName(Name); }
            return _mapId;
        }
        // Any value is stored as given. A blank value is regenerated on the next read.
        set { _mapId = value; }
    }

    private static string GenerateIdFromName(string name)
    {
        // For empty names, fall back to a new guid.
        if (string.IsNullOrWhiteSpace(name)) { return System.Guid.NewGuid().ToString("N"); }
        // For existing names, strip spaces, hyphens and slashes.
        return name.Replace(" ", "")
                   .Replace("-", "")
                   .Replace("/", "")
                   .Trim();
    }
    private bool _isEditable;
    public bool IsEditable
    {
        get => _isEditable;
        set { if (_isEditable != value) { _isEditable = value; Raise(nameof(IsEditable)); } }
    }

    private bool _saveContentsToConfig;
    public bool SaveContentsToConfig
    {
        get => _saveContentsToConfig;
        set { if (_saveContentsToConfig != value) { _saveContentsToConfig = value; Raise(nameof(SaveContentsToConfig)); } }
    }

    // ConfigMap (calibration table) or LogValue (source channel) — which source this map's
    // values come from.
    private MapSourceKind _sourceKind = MapSourceKind.Computed;
    public MapSourceKind SourceKind
    {
        get => _sourceKind;
        set { if (_sourceKind != value) { _sourceKind = value; Raise(nameof(SourceKind)); } }
    }

    // Also the OverlayChannel for a ConfigMap with no Formula: diff = cell − interpolate(this
    // channel at the map's view axes). With a Formula the Formula wins. Kind-neutral in the enum
    // (MapSourceKind doc); WHERE the value lives — log column vs ECU table — is ECU identity data,
    // never on a signal (Models/Workspace/SignalMapping.cs). Key name kept (v2 ConfigLogValue
    // segment names map here; channel-id-is-one-type forward source).
    private string _logValueChannelId;
    public string LogValueChannelId
    {
        get => _logValueChannelId;
        set { if (_logValueChannelId != value) { _logValueChannelId = value; Raise(nameof(LogValueChannelId)); } }
    }

    // ECU map ID for ConfigMap maps — e.g. "AFRTarget". Blank for LogValue maps.
    public string ConfigMapId { get; set; }

    // Free-form formula — operands are LOGGED channel ids, resolved per column; same grammar as
    // the standalone equation editor.
    private string _formula;
    public string Formula
    {
        get => _formula;
        set { if (_formula != value) { _formula = value; Raise(nameof(Formula)); } }
    }

    // INVERSE (em-dash display) — optional companion formula evaluated on cell values and stored
    // alongside (e.g. a 1-D EGT mod whose numbers compute from AFR cells).
    public string InverseFormula { get; set; }

    // How the formula treats missing (null) operand values.
    private FormulaNullHandling _nullHandling;
    public FormulaNullHandling NullHandling
    {
        get => _nullHandling;
        set { if (_nullHandling != value) { _nullHandling = value; Raise(nameof(NullHandling)); } }
    }

    // Which grid (two-axis shape) this map lives on — "Grid0" is the main grid and the migration
    // default for every existing v2 map; extra grids carry their own ids. A map's two
    // axes are its grid's two axes, so switching the map to another grid adopts that grid's axes.
    private string _gridId = "Grid0";
    public string GridId
    {
        get => _gridId;
        // Null, empty or whitespace becomes "Grid0"; any other value is trimmed, so " Grid2 "
        // becomes "Grid2". This keeps GridById's fallback and matching consistent.
        set { var v = string.IsNullOrWhiteSpace(value) ? "Grid0" : value.Trim(); if (_gridId != v) { _gridId = v; Raise(nameof(GridId)); } }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
