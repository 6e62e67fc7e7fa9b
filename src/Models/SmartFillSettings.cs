using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// SmartFill settings: the fill method, reach, Trust % and the geometric Fade factor,
    /// the no-change value, trend following and the confidence map to read from.
    /// </summary>
    public sealed class SmartFillSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// This is a sentinel value stored in ConfidenceMapId. It is distinct from the default "",
        /// which is what the property starts as.
        /// </summary>
        public const string NoConfidence = "-";

        private SmartFillMethod _method = SmartFillMethod.Confidence;
        public SmartFillMethod Method
        {
            get => _method;
            set => Set(ref _method, value);
        }

        private double _reach = 2;
        public double Reach
        {
            get => _reach;
            set => Set(ref _reach, value);
        }

        private double _trustPct = 50;
        public double TrustPct
        {
            get => _trustPct;
            set => Set(ref _trustPct, value);
        }

        /// <summary>Geometric decay factor per cell of distance from a known value.</summary>
        private double _fade = 0.10;
        /// <summary>
        /// The default is 0.10. It is not clamped, so values outside 0 to 1 are stored as given.
        /// </summary>
        public double Fade
        {
            get => _fade;
            set => Set(ref _fade, value);
        }

        private double _noChangeValue = 0;
        public double NoChangeValue
        {
            get => _noChangeValue;
            set => Set(ref _noChangeValue, value);
        }

        private bool _followTrend = true;
        public bool FollowTrend
        {
            get => _followTrend;
            set => Set(ref _followTrend, value);
        }

        // ---- Confidence-method neighbour source ----------------------------

        /// <summary>
        /// Which confidence map the Confidence method reads from; empty by default.
        /// </summary>
        private string _confidenceMapId = "";
        public string ConfidenceMapId
        {
            get => _confidenceMapId;
            // Null becomes "", which is the default and is not equal to NoConfidence.
            set => Set(ref _confidenceMapId, value ?? "");
        }

        /// <summary>True when the classic method is selected.</summary>
        [XmlIgnore]
        public bool IsClassic => Method == SmartFillMethod.Classic;

        #region INPC plumbing
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // IsClassic is computed from Method, so bindings to it refresh only through this extra
            // notification. A new property derived from Method needs the same treatment here.
            if (name == nameof(Method)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsClassic)));
        }
        #endregion
    }
}
