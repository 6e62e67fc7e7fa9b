/*
 * Holds the editable settings of one synthetic time channel as a bindable model. Each setter
 * stores its value and raises PropertyChanged only when the value actually changes. Setters also
 * raise notices for the computed properties that read their field. OutputChannelName is derived:
 * while OutputMatchesSource is true it reports SourceChannelId, otherwise the stored explicit
 * name. DisplayName then adds a warning prefix when IsAvailable is false. XmlIgnore keeps
 * IsAvailable and DisplayName out of XML serialization.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FuelMapTuner.Models;

/// <summary>
/// A synthetic time channel computed against logged data.
/// </summary>
public sealed class TimeChannelDefinition : INotifyPropertyChanged
{
    public bool Enabled
    {
        get => _enabled;
        // The equality guard keeps bindings from getting a notice when a value is assigned
        // unchanged.
        set { if (_enabled != value) { _enabled = value; OnPropertyChanged(); } }
    }

    public string OutputChannelName
    {
        // The explicit name stays in its field while the source name is shown, so turning
        // OutputMatchesSource off brings back the last explicit name.
        get => _outputMatchesSource ? _sourceChannelId : _outputChannelName;
        set
        {
            // Null is stored as an empty string, so the getter never returns null from this field.
            string v = value ?? "";
            if (_outputChannelName != v)
            {
                // The value is stored even while OutputMatchesSource is true, but it is not
                // visible until that flag is turned off.
                _outputChannelName = v;
                OnPropertyChanged();
                // DisplayName is built from OutputChannelName, so it has to be refreshed with it.
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    /// <summary>
    /// When true (the default), the synthetic channel's output name IS the source name.
    /// When false, the user supplies an explicit output name.
    /// </summary>
    public bool OutputMatchesSource
    {
        get => _outputMatchesSource;
        set
        {
            if (_outputMatchesSource != value)
            {
                _outputMatchesSource = value;
                OnPropertyChanged();
                // Toggling the flag changes what OutputChannelName returns without touching either
                // name field, so both dependants are announced here.
                OnPropertyChanged(nameof(OutputChannelName));
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string Description
    {
        get => _description;
        set { if (_description != value) { _description = value; OnPropertyChanged(); } }
    }

    public TimeChannelKind Kind
    {
        get => _kind;
        set { if (_kind != value) { _kind = value; OnPropertyChanged(); } }
    }

    public string SourceChannelId
    {
        get => _sourceChannelId;
        set
        {
            // The value is compared after null is turned into an empty string, so assigning null
            // to an already empty id raises nothing.
            if (_sourceChannelId != (value ?? ""))
            {
                _sourceChannelId = value ?? "";
                OnPropertyChanged();
                // A new source id changes the visible output name only while the output mirrors
                // the source.
                if (_outputMatchesSource)
                {
                    OnPropertyChanged(nameof(OutputChannelName));
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }
    }

    public TimeDelayMode DelayMode
    {
        get => _delayMode;
        set { if (_delayMode != value) { _delayMode = value; OnPropertyChanged(); } }
    }

    public double FixedDelayMs
    {
        get => _fixedDelayMs;
        set { if (_fixedDelayMs != value) { _fixedDelayMs = value; OnPropertyChanged(); } }
    }

    public string RpmChannelId
    {
        get => _rpmChannelId;
        set { if (_rpmChannelId != value) { _rpmChannelId = value ?? ""; OnPropertyChanged(); } }
    }

    public double SensorDistanceInches
    {
        get => _sensorDistanceInches;
        set { if (_sensorDistanceInches != value) { _sensorDistanceInches = value; OnPropertyChanged(); } }
    }

    public double VelocityConstant
    {
        get => _velocityConstant;
        set { if (_velocityConstant != value) { _velocityConstant = value; OnPropertyChanged(); } }
    }

    public double WindowMs
    {
        get => _windowMs;
        set { if (_windowMs != value) { _windowMs = value; OnPropertyChanged(); } }
    }

    /// <summary>UI-only: whether the calibration panel is expanded on the card.</summary>
    public bool ShowAlignmentPanel
    {
        get => _showAlignmentPanel;
        set { if (_showAlignmentPanel != value) { _showAlignmentPanel = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Which map this synthetic channel is clipped to when computing the alignment
    /// offset. Empty means unconstrained.
    /// </summary>
    public string AlignmentMapId
    {
        get => _alignmentMapId;
        set { if (_alignmentMapId != value) { _alignmentMapId = value ?? ""; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Non-serialized: <c>false</c> when the channels this definition is built on are
    /// not available.
    /// </summary>
    [XmlIgnore]
    public bool IsAvailable
    {
        get => _isAvailable;
        // DisplayName's warning prefix depends on this flag.
        set { if (_isAvailable != value) { _isAvailable = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); } }
    }

    /// <summary>Output name with a leading <c>⚠ </c> marker when <see cref="IsAvailable"/> is <c>false</c>.</summary>
    [XmlIgnore]
    public string DisplayName => IsAvailable ? OutputChannelName : $"⚠ {OutputChannelName}";

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without an
    /// argument.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool _enabled = true;
    private string _outputChannelName = "NewTimeChannel";
    /// <summary>
    /// With this default and an empty source id, a new instance reports an empty OutputChannelName,
    /// not "NewTimeChannel".
    /// </summary>
    private bool _outputMatchesSource = true;
    private string _description = "";
    private TimeChannelKind _kind;
    private TimeDelayMode _delayMode = TimeDelayMode.RpmBased;
    private string _sourceChannelId = "";
    private string _rpmChannelId = "";
    private double _sensorDistanceInches = 34.0;
    private double _velocityConstant = 34.0;
    private double _fixedDelayMs = 0;
    private double _windowMs = 50.0;
    private bool _showAlignmentPanel;
    private string _alignmentMapId = "";
    private bool _isAvailable = true;
}
