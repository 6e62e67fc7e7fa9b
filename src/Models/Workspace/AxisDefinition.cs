// Workspace axis configuration — channel, labels, units and breakpoints.
using System.ComponentModel;
using System.Xml.Serialization;

namespace FuelMapTuner.Models.Workspace;

/// <summary>
/// Each setter raises PropertyChanged only when the stored value changes, and the string setters
/// store null as an empty string.
/// </summary>
public sealed class AxisDefinition : INotifyPropertyChanged
{
    /// <summary>
    /// Marked XmlIgnore, so it is not saved, and after loading it keeps its default until code
    /// assigns it.
    /// </summary>
    [XmlIgnore]
    public AxisRole AxisRole { get; set; }
    private string _channelId = "";
    public string ChannelId { get => _channelId; set { if (_channelId != value) { _channelId = value ?? ""; Raise(nameof(ChannelId)); } } }

    private string _displayName = "";
    public string DisplayName { get => _displayName; set { if (_displayName != value) { _displayName = value ?? ""; Raise(nameof(DisplayName)); } } }

    private string _units = "";
    public string Units { get => _units; set { if (_units != value) { _units = value ?? ""; Raise(nameof(Units)); } } }

    private int _decimalPlaces = 3;
    /// <summary>
    /// The setter clamps to 0–3 before comparing: 5 stores 3 and -2 stores 0, and no event fires if
    /// the clamped value matches the current one.
    /// </summary>
    [System.ComponentModel.DefaultValue(3)] // explicit: a bare int property serialises unconditionally
    public int DecimalPlaces { get => _decimalPlaces; set { var v = System.Math.Clamp(value, 0, 3); if (_decimalPlaces != v) { _decimalPlaces = v; Raise(nameof(DecimalPlaces)); } } }

    /// <summary>
    /// A plain list with no change notification: replacing it or editing its items raises no
    /// PropertyChanged.
    /// </summary>
    [XmlArray]
    public System.Collections.Generic.List<double> Breakpoints { get; set; } = new();

    private bool _isLoadAxis;
    [System.ComponentModel.DefaultValue(false)] // explicit like DecimalPlaces: a bare bool serialises unconditionally
    public bool IsLoadAxis { get => _isLoadAxis; set { if (_isLoadAxis != value) { _isLoadAxis = value; Raise(nameof(IsLoadAxis)); } } }

    private bool _highLoadAtLowEnd;
    [System.ComponentModel.DefaultValue(false)]
    public bool HighLoadAtLowEnd { get => _highLoadAtLowEnd; set { if (_highLoadAtLowEnd != value) { _highLoadAtLowEnd = value; Raise(nameof(HighLoadAtLowEnd)); } } }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Callers pass nameof explicitly, so CallerMemberName only supplies the name when the argument
    /// is omitted.
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
