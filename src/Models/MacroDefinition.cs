/*
 * Three bindable classes form a tree: a MacroDefinition holds ordered MacroSteps, and each step
 * holds MacroArg key/value pairs. Every setter normalises null to "" and raises PropertyChanged,
 * named through CallerMemberName, only when the raw value differs. The Clone methods copy down the
 * whole tree, building new step and arg objects, so edits to a copy leave the source's steps and
 * args untouched. XmlAttribute on MacroArg makes Key and Value serialise as attributes under
 * XmlSerializer.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace FuelMapTuner.Models
{
    /// <summary>One key/value argument for a <see cref="MacroStep"/>. String-valued so the editor
    /// stays generic.</summary>
    public sealed class MacroArg : INotifyPropertyChanged
    {
        private string _key  = "";
        private string _value = "";

        [XmlAttribute] public string Key
        {
            get => _key;
            // The compare runs against the raw value before null becomes "", so assigning null to
            // an empty key still stores "" and raises PropertyChanged.
            set { if (_key != value) { _key = value ?? ""; OnChanged(); } }
        }

        [XmlAttribute] public string Value
        {
            get => _value;
            set { if (_value != value) { _value = value ?? ""; OnChanged(); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>One step in a macro: an enable toggle, a kind name, a free-text
    /// description, and a key/value <see cref="Args"/> bag.</summary>
    public sealed class MacroStep : INotifyPropertyChanged
    {
        private bool   _enabled     = true;
        private string _kind        = "";
        private string _description = "";

        public bool Enabled
        {
            get => _enabled;
            set { if (_enabled != value) { _enabled = value; OnChanged(); } }
        }

        public string Kind
        {
            get => _kind;
            set { if (_kind != value) { _kind = value ?? ""; OnChanged(); } }
        }

        public string Description
        {
            get => _description;
            set { if (_description != value) { _description = value ?? ""; OnChanged(); } }
        }

        /// <summary>
        /// Replacing the whole collection raises no PropertyChanged. Adding or removing items is
        /// reported only through the collection's own CollectionChanged events.
        /// </summary>
        public ObservableCollection<MacroArg> Args { get; set; } = new();

        // Fluent helpers for code that builds or reads a step's arguments programmatically.
        public string? Get(string key) => Args.FirstOrDefault(a => a.Key == key)?.Value;
        /// <summary>
        /// Works as an upsert: it updates the first arg whose key matches with a case-sensitive ==,
        /// or appends a new one, then returns this. That allows chaining, as in
        /// step.Set("a","1").Set("b","2"). Get reads the same first match and returns null when
        /// none exists, so with duplicate keys only the first is ever read or updated.
        /// </summary>
        public MacroStep Set(string key, string value)
        {
            var arg = Args.FirstOrDefault(x => x.Key == key);
            if (arg == null) Args.Add(new MacroArg { Key = key, Value = value ?? "" });
            else arg.Value = value ?? "";
            return this;
        }

        public MacroStep Clone()
        {
            // Scalars are copied and a fresh MacroArg is built per arg, so the copy shares no arg
            // objects with the source. Event subscribers are not carried over.
            var copy = new MacroStep { Enabled = Enabled, Kind = Kind, Description = Description };
            foreach (var a in Args) copy.Args.Add(new MacroArg { Key = a.Key, Value = a.Value });
            return copy;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>A named, editable macro: an Icon, Name, Description, and an ordered <see cref="Steps"/> list.</summary>
    public sealed class MacroDefinition : INotifyPropertyChanged
    {
        private string _name        = "New Macro";
        private string _icon        = "▶";
        private string _description = "";
        private bool   _showAsButton = true;

        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value ?? ""; OnChanged(); } }
        }

        public string Icon
        {
            get => _icon;
            set { if (_icon != value) { _icon = value ?? ""; OnChanged(); } }
        }

        public string Description
        {
            get => _description;
            set { if (_description != value) { _description = value ?? ""; OnChanged(); } }
        }

        /// <summary>Whether the macro is shown as a button. Defaults to true.</summary>
        public bool ShowAsButton
        {
            get => _showAsButton;
            set { if (_showAsButton != value) { _showAsButton = value; OnChanged(); } }
        }

        public ObservableCollection<MacroStep> Steps { get; set; } = new();

        /// <summary>
        /// Name comes from the parameter instead of being copied, and each step is copied with
        /// MacroStep.Clone.
        /// </summary>
        public MacroDefinition Clone(string name)
        {
            var copy = new MacroDefinition { Name = name, Icon = Icon, Description = Description, ShowAsButton = ShowAsButton };
            foreach (var s in Steps) copy.Steps.Add(s.Clone());
            return copy;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
