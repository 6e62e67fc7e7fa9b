/*
 * A bindable rule definition whose setters all route through Set, which compares with Equals,
 * stores the value and raises PropertyChanged only on a real change. String setters turn null into
 * "", so they never hold null. DisplayName is computed from IsAvailable and Name, so setters that
 * affect it raise a second notification for it. IsAvailable and DisplayName are marked XmlIgnore,
 * so XmlSerializer skips them and every loaded rule starts as available.
 */
#nullable enable
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FuelMapTuner.Models
{
    public sealed class HealthRuleDefinition : INotifyPropertyChanged
    {
        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => Set(ref _enabled, value);
        }

        private string _name = "New Rule";
        public string Name
        {
            get => _name;
            // The DisplayName notification fires only when Set reports a real change, so assigning
            // the same name raises nothing at all.
            set { if (Set(ref _name, value ?? "")) OnPropertyChanged(nameof(DisplayName)); }
        }

        private string _category = "General";
        public string Category
        {
            get => _category;
            set => Set(ref _category, value ?? "");
        }

        private HealthSeverity _severity = HealthSeverity.Warning;
        public HealthSeverity Severity
        {
            get => _severity;
            // Severity also raises DisplayName, even though the label text is built only from
            // IsAvailable and Name.
            set { if (Set(ref _severity, value)) OnPropertyChanged(nameof(DisplayName)); }
        }

        private string _condition = "";
        public string Condition
        {
            get => _condition;
            set => Set(ref _condition, value ?? "");
        }

        private double _minDurationMs = 200;
        public double MinDurationMs
        {
            get => _minDurationMs;
            // Negative input is clamped before the compare, so -50 is stored as 0, and setting -5
            // when the value is already 0 raises no event.
            set => Set(ref _minDurationMs, value < 0 ? 0 : value);
        }

        private string _measure = "";
        public string Measure
        {
            get => _measure;
            set => Set(ref _measure, value ?? "");
        }

        /// <summary>
        /// Without an initializer this starts at the enum's zero value.
        /// </summary>
        private HealthWorst _worstIs;
        public HealthWorst WorstIs
        {
            get => _worstIs;
            set => Set(ref _worstIs, value);
        }

        private string _advice = "";
        public string Advice
        {
            get => _advice;
            set => Set(ref _advice, value ?? "");
        }

        // ---- Runtime-only state (not user-facing, not serialized to XML) ----

        private bool _isAvailable = true;
        /// <summary>Runtime-only: whether this rule can be evaluated against the open log.
        /// Never persisted.</summary>
        [XmlIgnore]
        public bool IsAvailable
        {
            get => _isAvailable;
            // Toggling availability adds or removes the glyph prefix, so DisplayName is notified
            // along with it.
            set { if (Set(ref _isAvailable, value)) OnPropertyChanged(nameof(DisplayName)); }
        }

        /// <summary>Editor-row label: a leading warning glyph when this rule can't match the
        /// open log, plain <see cref="Name"/> otherwise.</summary>
        [XmlIgnore]
        public string DisplayName => (IsAvailable ? "" : "⚠ ") + Name;

        #region INPC plumbing
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Returns whether anything changed, so callers can chain dependent notifications.
        /// CallerMemberName supplies the calling property's name, and the static Equals boxes value
        /// types before comparing them.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value; OnPropertyChanged(name); return true;
        }
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        #endregion
    }
}
