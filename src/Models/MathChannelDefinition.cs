using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// A virtual log channel named Name, computed on every row from Expression.
    /// </summary>
    public sealed class MathChannelDefinition : INotifyPropertyChanged
    {
        private string _name = "";
        public string Name { get => _name; set => Set(ref _name, value ?? ""); }

        private string _description = "";
        public string Description { get => _description; set => Set(ref _description, value ?? ""); }

        private string _expression = "";
        public string Expression { get => _expression; set => Set(ref _expression, value ?? ""); }

        private bool _enabled = true;
        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

        private bool _isAvailable = true;
        /// <summary>Runtime-only: whether the channel can be calculated from the open log.</summary>
        [XmlIgnore]
        public bool IsAvailable { get => _isAvailable; set => Set(ref _isAvailable, value); }

        private string[] _missingInputs = Array.Empty<string>();
        /// <summary>Runtime-only: referenced inputs the open log lacks, which count as 0.</summary>
        [XmlIgnore]
        public string[] MissingInputs { get => _missingInputs; set => Set(ref _missingInputs, value ?? Array.Empty<string>()); }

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
