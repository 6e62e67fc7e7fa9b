using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// A row filter: a boolean Expression evaluated on every log row. A row is kept when it is
    /// true, or dropped when it is true if ExcludeWhenTrue is set.
    /// </summary>
    public sealed class CustomFilterDefinition : INotifyPropertyChanged
    {
        private string _name = "";
        public string Name { get => _name; set => Set(ref _name, value ?? ""); }

        private string _description = "";
        public string Description { get => _description; set => Set(ref _description, value ?? ""); }

        private string _expression = "";
        public string Expression { get => _expression; set => Set(ref _expression, value ?? ""); }

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

        private bool _excludeWhenTrue;
        public bool ExcludeWhenTrue { get => _excludeWhenTrue; set => Set(ref _excludeWhenTrue, value); }

        private bool _isAvailable = true;
        /// <summary>Runtime-only: false when the open log lacks the expression's inputs.</summary>
        [XmlIgnore]
        public bool IsAvailable { get => _isAvailable; set => Set(ref _isAvailable, value); }

        #region INPC plumbing
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
