/*
 * Supporting types for MainViewModel: two nested enums, plain data holders for timeline series,
 * readouts, snapshots, map tool targets and diagnostic findings, and the ConfigChoice and
 * ConfigPickRequest types for choosing a config. MapAction and GraphChannelRow derive from
 * NotifyBase and report property changes through its Set and Raise helpers. GraphChannelRow's
 * setters compare first and raise only when the stored value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>
    /// Nested inside MainViewModel, so code outside the class names it MainViewModel.PasteChoice.
    /// </summary>
    public enum PasteChoice
    {
        Proposed,
        AsCopied,
        EditAxes,
        Cancel
    }

    /// <summary>
    /// Also nested, so outside code names it MainViewModel.RegridMode.
    /// </summary>
    public enum RegridMode
    {
        KeepCells,
        Interpolate,
        Blank
    }
}

public sealed class TimelineSeriesData
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public Brush Stroke { get; set; } = Brushes.DodgerBlue;
    /// <summary>
    /// Get-only and created empty, so callers fill this list in place; entries are nullable
    /// doubles, so a null can sit between numbers.
    /// </summary>
    public List<double?> Values { get; } = [];
}

public sealed class MapToolTargetOption
{
    /// <summary>
    /// Unlike the other strings here, MapId has no initializer and stays null until it is set.
    /// </summary>
    public string MapId { get; set; }
    public string DisplayName { get; set; } = "";
    public bool CanEdit { get; set; } = true;
    public string Why { get; set; } = "";
}

public sealed class TimelineReadoutItemViewModel
{
    public string Name { get; set; } = "";
    public string ValueText { get; set; } = "";
    public Brush Foreground { get; set; } = Brushes.Black;
}

// Signal values of a logged sample, keyed by NormalizeKey(channel name).
internal sealed class TimelineSnapshot
{
    public double Time { get; set; }
    /// <summary>
    /// The comparer ignores case, so "RPM" and "rpm" reach the same entry rather than adding a
    /// second key.
    /// </summary>
    public Dictionary<string, double?> Row { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

// ---------- supporting models ----------

public sealed class MapAction : NotifyBase
{
    private string _name = "";
    private string _icon = "";
    private string _targetMap = "";
    private string _formula = "";

    public string Name
    {
        get => _name;
        // Null is turned into "" before it reaches Set, so the string properties of MapAction
        // never return null.
        set => Set(ref _name, value ?? "", nameof(Name));
    }

    public string Icon
    {
        get => _icon;
        set => Set(ref _icon, value ?? "", nameof(Icon));
    }

    public string TargetMap
    {
        get => _targetMap;
        set => Set(ref _targetMap, value ?? "", nameof(TargetMap));
    }

    public string Formula
    {
        get => _formula;
        set => Set(ref _formula, value ?? "", nameof(Formula));
    }
}

public sealed class DiagnosticFinding
{
    public DiagnosticSeverity Severity { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
}

public sealed class GraphChannelRow : NotifyBase
{
    private bool _enabled;
    private DoubleCollection? _dashArray;
    private bool _isHighlighted;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Each setter returns early when the value is unchanged, so Raise fires only on a real
            // change and bound views are not refreshed needlessly.
            if (_enabled == value) return;
            _enabled = value;
            Raise(nameof(Enabled));
        }
    }

    public int StyleSlot
    {
        get => _styleSlot;
        set
        {
            if (_styleSlot == value) return;
            _styleSlot = value;
            Raise(nameof(StyleSlot));
        }
    }

    public Brush Color
    {
        get => _color;
        set
        {
            // Brushes are compared by reference, so a different brush object with the same colour
            // still counts as a change and raises.
            if (ReferenceEquals(_color, value)) return;
            _color = value;
            Raise(nameof(Color));
        }
    }

    public DoubleCollection? DashArray
    {
        get => _dashArray;
        set
        {
            // Also compared by reference, so a new collection with equal dashes still raises.
            if (ReferenceEquals(_dashArray, value)) return;
            _dashArray = value;
            Raise(nameof(DashArray));
        }
    }

    public string ChannelKey { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string SourceUnit { get; init; } = "";
    public string DisplayUnit
    {
        get => _displayUnit;
        set
        {
            // Null becomes "" before the comparison, so setting null while the value is already ""
            // raises nothing.
            var next = value ?? "";
            if (_displayUnit == next) return;
            _displayUnit = next;
            Raise(nameof(DisplayUnit));
        }
    }

    public IReadOnlyList<string> UnitOptions { get; init; } = Array.Empty<string>();
    public string AxisGroupId
    {
        get => _axisGroupId;
        set
        {
            var next = value ?? "";
            if (_axisGroupId == next) return;
            _axisGroupId = next;
            Raise(nameof(AxisGroupId));
        }
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            if (_isHighlighted == value) return;
            _isHighlighted = value;
            Raise(nameof(IsHighlighted));
        }
    }

    /// <summary>
    /// A new row starts with StyleSlot -1 and a transparent colour until a slot and brush are
    /// assigned.
    /// </summary>
    private int _styleSlot = -1;
    private Brush _color = Brushes.Transparent;
    private string _displayUnit = "";
    private string _axisGroupId = "";
    /// <summary>
    /// Recomputed from UnitOptions on every read and never raised; one option gives false, two or
    /// more give true.
    /// </summary>
    public bool HasUnitChoice => UnitOptions.Count > 1;
    public string Category { get; set; } = "";
    private string _cursorValue = "";
    private string _minText = "";
    private string _maxText = "";
    public string CursorValue
    {
        get => _cursorValue;
        set
        {
            // Unlike DisplayUnit and AxisGroupId, this setter and the two below it store null
            // exactly as given.
            if (_cursorValue == value) return;
            _cursorValue = value;
            Raise(nameof(CursorValue));
        }
    }

    public string MinText
    {
        get => _minText;
        set
        {
            if (_minText == value) return;
            _minText = value;
            Raise(nameof(MinText));
        }
    }

    public string MaxText
    {
        get => _maxText;
        set
        {
            if (_maxText == value) return;
            _maxText = value;
            Raise(nameof(MaxText));
        }
    }
}

public sealed record ConfigChoice(
    string Path,
    DateTime? LastUsed,
    bool IsCurrent,
    bool UsedWithThisLog)
{
    /// <summary>
    /// An empty Path is this record's sign for the unsaved workspace; otherwise the file name is
    /// shown without its extension, so a path ending in "car.json" gives "car".
    /// </summary>
    public string Name => Path.Length == 0 ? "The workspace open now (not saved)" : System.IO.Path.GetFileNameWithoutExtension(Path);
    /// <summary>
    /// An empty path gives an empty folder, and a path with no directory part also falls back to
    /// "".
    /// </summary>
    public string Folder => Path.Length == 0 ? "" : System.IO.Path.GetDirectoryName(Path) ?? "";
}

public sealed class ConfigPickRequest
{
    public string LogFile { get; init; } = "";
    public string LogKind { get; init; } = "";
    public bool KnownLogType { get; init; }
    /// <summary>
    /// May be null when there is no suggestion; ForThisLog and Others default to empty lists rather
    /// than null.
    /// </summary>
    public ConfigChoice? Suggested { get; init; }
    public IReadOnlyList<ConfigChoice> ForThisLog { get; init; } = Array.Empty<ConfigChoice>();
    public IReadOnlyList<ConfigChoice> Others { get; init; } = Array.Empty<ConfigChoice>();
    public string BrowseDirectory { get; init; } = "";

    /// <summary>
    /// Optional callback that takes a string; it stays null unless it is set when the request is
    /// created.
    /// </summary>
    public Action<string>? Forget { get; init; }
}
