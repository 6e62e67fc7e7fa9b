// Signal name/unit rename. Seeded per-PID from the pid-library .xsl next to the exe
// (MapDataService.BuildSignalMappings); the workspace .xml just stores overrides.
using System.ComponentModel;

namespace FuelMapTuner.Models.Workspace;

/// <summary>
/// All three properties are plain auto-properties defaulting to "". Edits to them raise no
/// PropertyChanged.
/// </summary>
public sealed class SignalMapping : INotifyPropertyChanged
{
    public string ChannelId { get; set; } = "";   // "Name|Unit" combo key (pid-library parity)
    public string CsvColumn { get; set; } = "";

    /// <summary>INFORMATION label: the unit as understood, shown wherever
    /// a value is displayed. One unit in CALCULATION — the channel's base unit.</summary>
    public string Units { get; set; } = "";

    public event PropertyChangedEventHandler PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
