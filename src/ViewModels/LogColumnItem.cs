using System.Windows.Media;

namespace FuelMapTuner.ViewModels {

    /// <summary>
    ///     One column in the inspector's list of the log's basic signals.
    /// </summary>
    public sealed class LogColumnItem : NotifyBase {
        /// <summary>
        /// An empty string means not connected. IsConnected depends on this being non-null.
        /// </summary>
        private string _connectedTo = "";

        public string Name { get; init; } = "";

        public string HeaderUnit { get; init; } = "";

        public bool HasData { get; init; }

        public string SampleText { get; init; } = "";

        public string RangeText { get; init; } = "";

        public PointCollection Spark { get; init; } = [];

        /// <summary>
        /// IsConnected is raised with ConnectedTo because it is derived from it.
        /// </summary>
        public string ConnectedTo { get => _connectedTo; set { if (Set(ref _connectedTo, value)) Raise(nameof(IsConnected)); } }

        public bool IsConnected => ConnectedTo.Length > 0;
    }

    /// <summary>
    ///     The signal menu's group heading.
    /// </summary>
    public sealed record SignalGroupHeader(string Title);
}
