/*
 * Models the ordered cell filter rules and the container that reports their changes. Each
 * CellFilterRule raises PropertyChanged for the property that was set and for the display
 * properties derived from it, which are computed on read and left out of XML. CellFilterSettings
 * subscribes to its collection and to every rule in it, and turns relevant edits into a single
 * Rules notification. Migrate turns the legacy sigma and minimum-samples fields into the first two
 * rules, and EffectiveMinSamples reads the whole-map sample floor from the list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace FuelMapTuner.Models
{
    /// <summary>
    /// One cell filter rule: a filter kind with its parameter, a per-map scope and an
    /// enable toggle. All enabled rules run IN ORDER, top to bottom, each acting on the
    /// samples that survived the previous rule — so ordering decides what counts (e.g.
    /// minimum samples counts only the samples left by sigma rejection when it sits below it).
    /// </summary>
    public sealed class CellFilterRule : INotifyPropertyChanged
    {
        /// <summary>
        /// With these defaults a new rule is an enabled maximum-standard-error filter at 0.01 that
        /// applies to every map, because an empty map id means all maps.
        /// </summary>
        private string _name = "New cell filter";
        private bool _enabled = true;
        private CellFilterKind _kind = CellFilterKind.MaxStdError;
        private double _value = 0.01;
        private string _mapId = "";
        private string _formula = "";
        private string _description = "";

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                // Null is stored as an empty string, so readers never see null; the other string
                // setters follow the same rule.
                _name = value ?? "";
                OnChanged(nameof(Name));
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description == value) return;
                _description = value ?? "";
                OnChanged(nameof(Description));
                // Description is part of the tooltip text, so the tooltip is reported as changed
                // too.
                OnChanged(nameof(ToolTipText));
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                OnChanged(nameof(Enabled));
            }
        }

        public CellFilterKind Kind
        {
            get => _kind;
            set
            {
                if (_kind == value) return;
                _kind = value;
                // Kind drives the caption, the summary, the value flag and the help text, so each
                // of them is re-raised for bound views.
                OnChanged(nameof(Kind));
                OnChanged(nameof(Summary));
                OnChanged(nameof(ValueCaption));
                OnChanged(nameof(HasValue));
                OnChanged(nameof(ToolTipText));
            }
        }

        /// <summary>
        /// This property is computed from Kind on every read, so it is never stored and is correct
        /// again as soon as a loaded Kind is set.
        /// </summary>
        [XmlIgnore]
        public string ValueCaption => Kind switch
        {
            CellFilterKind.MinSamples => "Minimum:",
            CellFilterKind.SigmaOutlier => "Sigma K:",
            CellFilterKind.MaxStdError => "Max std error:",
            CellFilterKind.MaxStdErrorPct => "Max std error %:",
            CellFilterKind.MaxStdDev => "Max std dev:",
            CellFilterKind.MinConfidence => "Min confidence %:",
            _ => "",
        };

        /// <summary>
        /// Condition is the one kind without a numeric parameter; it is driven by Formula instead.
        /// </summary>
        [XmlIgnore]
        public bool HasValue => Kind != CellFilterKind.Condition;

        public double Value
        {
            get => _value;
            set
            {
                // The setter compares values exactly, so assigning the same number raises no
                // events.
                if (_value == value) return;
                _value = value;
                OnChanged(nameof(Value));
                OnChanged(nameof(Summary));
                OnChanged(nameof(ToolTipText));
            }
        }

        public string MapId
        {
            get => _mapId;
            set
            {
                if (_mapId == value) return;
                _mapId = value ?? "";
                OnChanged(nameof(MapId));
                OnChanged(nameof(Summary));
                OnChanged(nameof(ToolTipText));
            }
        }

        public string Formula
        {
            get => _formula;
            set
            {
                if (_formula == value) return;
                _formula = value ?? "";
                OnChanged(nameof(Formula));
                OnChanged(nameof(Summary));
                OnChanged(nameof(ToolTipText));
            }
        }

        [XmlIgnore]
        public string Summary
        {
            get
            {
                // The invariant culture always writes a dot as the decimal separator, and the
                // format keeps at most five decimals without trailing zeros: 2.0 gives "2" and
                // 0.0123456 gives "0.01235".
                var v = Value.ToString("0.#####", CultureInfo.InvariantCulture);
                // The default arm covers Condition, and it shows a placeholder when the formula is
                // blank.
                var text = Kind switch
                {
                    CellFilterKind.MinSamples => "at least " + v + " samples",
                    CellFilterKind.SigmaOutlier => "drop samples beyond " + v + " σ",
                    CellFilterKind.MaxStdError => "std error ≤ " + v,
                    CellFilterKind.MaxStdErrorPct => "std error ≤ " + v + "% of mean",
                    CellFilterKind.MaxStdDev => "std dev ≤ " + v,
                    CellFilterKind.MinConfidence => "confidence ≥ " + v + "%",
                    _ => string.IsNullOrWhiteSpace(Formula) ? "keep when (no formula)" : "keep when " + Formula,
                };
                // For example, MinSamples with value 5 and no map id gives "at least 5 samples  —
                // all log maps"; the double space before the dash is narrowed in ToolTipText.
                return text + (string.IsNullOrWhiteSpace(MapId) ? "  — all log maps" : "  — " + MapId + " only");
            }
        }

        /// <summary>
        /// This is fixed help text for each kind, and the default arm describes Condition.
        /// </summary>
        public static string KindHelp(CellFilterKind kind) => kind switch
        {
            CellFilterKind.MaxStdError => "Rejects a cell whose average is still uncertain: std error = std dev ÷ √n, so it shrinks as samples build up. A cell with fewer than 2 samples has no std error and is rejected.",
            CellFilterKind.MaxStdErrorPct => "Like maximum standard error but relative to the cell's value, so one filter works for maps in different units.",
            CellFilterKind.MaxStdDev => "Rejects a cell whose samples scatter too much, however many there are — e.g. transient or unstable data.",
            CellFilterKind.MinConfidence => "Confidence (shown when you hover a cell) grows with sample count (full at 10+) and falls with noise (std dev relative to the mean).",
            CellFilterKind.MinSamples => "Rejects a cell with fewer samples than this, counting what's left after the filters above it — so put it first to count every sample, or after sigma to count only the samples kept.",
            CellFilterKind.SigmaOutlier => "Drops samples more than K std devs from the cell's mean and keeps the cell with the rest. Rejects the cell only if nothing is left.",
            _ => "Keeps the cell only when the formula is true. A formula that can't be evaluated rejects the cell.",
        };

        /// <summary>
        /// The tooltip is built from the trimmed description followed by a blank line (omitted when
        /// the description is blank), then the single-spaced summary, the kind's help and a fixed
        /// footer on ordering.
        /// </summary>
        [XmlIgnore]
        public string ToolTipText =>
            (string.IsNullOrWhiteSpace(Description) ? "" : Description.Trim() + "\n\n")
            + Summary.Replace("  — ", " — ")
            + "\n\n" + KindHelp(Kind)
            + "\n\nFilters run top to bottom; a rejected cell is left empty. Edit, add or reorder them with ⚙ — click ? for the instructions.";

        /// <summary>
        /// The copy has no PropertyChanged subscribers, because the initializer only sets
        /// properties; a container hooks it when the copy is added to its Rules.
        /// </summary>
        public CellFilterRule Clone() => new CellFilterRule
        {
            Name = Name, Enabled = Enabled, Kind = Kind, Value = Value,
            MapId = MapId, Formula = Formula, Description = Description,
        };

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Container for cell-level filter rules for optimization. The ordered list drives the
    /// optimizer; the legacy fields remain as migration sources (see <see cref="Migrate"/>).
    /// </summary>
    public sealed class CellFilterSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// These names label the two rules that Migrate creates.
        /// </summary>
        public const string MinSamplesRuleName = "Minimum samples";
        public const string SigmaRuleName = "Sigma outlier rejection";

        /// <summary>
        /// Settings written before the rule list have no Version element and load as 0, which is
        /// what lets Migrate run on them.
        /// </summary>
        public int Version { get; set; }

        /// <summary>Legacy (from before the ordered rule list): migration source only — never serialized.</summary>
        public bool EnableSigma { get; set; }
        /// <summary>Legacy: migration source only — never serialized.</summary>
        public double SigmaK { get; set; } = 2.0;
        /// <summary>Legacy: migration source only — never serialized.</summary>
        public bool EnableMinSamples { get; set; }
        /// <summary>Legacy: migration source only — never serialized.</summary>
        public int MinSamples { get; set; } = 5;

        // Legacy fields are still read from older settings files but are never written back.
        public bool ShouldSerializeEnableSigma() => false;
        public bool ShouldSerializeSigmaK() => false;
        public bool ShouldSerializeEnableMinSamples() => false;
        public bool ShouldSerializeMinSamples() => false;

        /// <summary>Ordered rule list — evaluation order is list order.</summary>
        public ObservableCollection<CellFilterRule> Rules
        {
            get => _rules;
            set
            {
                // A null assignment becomes an empty collection, so Rules is never null.
                var next = value ?? new ObservableCollection<CellFilterRule>();
                // Returning on the same instance avoids unhooking and rehooking it, which would
                // otherwise leave nothing changed but still raise a notification.
                if (ReferenceEquals(_rules, next)) return;
                // The old collection is unhooked before the swap so its rules stop raising changes
                // into this object.
                Unhook(_rules);
                _rules = next;
                Hook(_rules);
                OnPropertyChanged(nameof(Rules));
            }
        }
        private ObservableCollection<CellFilterRule> _rules = new();

        /// <summary>
        /// A field initializer cannot subscribe instance handlers, so the initial collection is
        /// hooked here.
        /// </summary>
        public CellFilterSettings()
        {
            Hook(_rules);
        }

        /// <summary>
        /// Upgrades settings saved before the ordered rule list existed into it: the legacy values
        /// wrap into min-samples / sigma rules and the version is raised so the migration can
        /// never run twice.
        /// </summary>
        public void Migrate()
        {
            // Once Version reaches 2 this is a no-op, so repeated calls never insert the two rules
            // twice.
            if (Version >= 2) return;

            // Inserting at 0 and then at 1 puts minimum samples above sigma, ahead of any existing
            // rules, so it counts every sample. With the legacy defaults this gives two disabled
            // rules, with values 5 and 2.
            Rules.Insert(0, new CellFilterRule
            {
                Name = MinSamplesRuleName, Kind = CellFilterKind.MinSamples,
                Value = MinSamples, Enabled = EnableMinSamples,
            });
            Rules.Insert(1, new CellFilterRule
            {
                Name = SigmaRuleName, Kind = CellFilterKind.SigmaOutlier,
                Value = SigmaK, Enabled = EnableSigma,
            });
            // Version is raised only after both rules are in place.
            Version = 2;
        }

        /// <summary>The effective whole-map floor used for the data gate: the enabled
        /// whole-map (no map id) minimum-samples rule's count, or null when no such rule is
        /// enabled. Per-map overrides feed cell-level evaluation only.</summary>
        [XmlIgnore]
        public int? EffectiveMinSamples
        {
            get
            {
                // Only the first enabled whole-map minimum-samples rule in list order counts here;
                // rules with a map id and any later matches are ignored.
                var rule = Rules.FirstOrDefault(r => r.Enabled
                    && r.Kind == CellFilterKind.MinSamples
                    && string.IsNullOrWhiteSpace(r.MapId));
                // The count is rounded up, so a value of 4.2 requires 5 samples and 5 stays 5.
                return rule == null ? null : (int)Math.Ceiling(rule.Value);
            }
        }

        private void Hook(ObservableCollection<CellFilterRule> rules)
        {
            rules.CollectionChanged += Rules_CollectionChanged;
            // Every rule already in the collection is subscribed, because no CollectionChanged
            // event fires for items that were present before hooking.
            foreach (var r in rules) r.PropertyChanged += Rule_PropertyChanged;
        }

        private void Unhook(ObservableCollection<CellFilterRule> rules)
        {
            rules.CollectionChanged -= Rules_CollectionChanged;
            foreach (var r in rules) r.PropertyChanged -= Rule_PropertyChanged;
        }

        private void Rules_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Handlers move with the items: a removed rule is unsubscribed and an added one
            // subscribed. On a move the same rule is in both lists, so it ends with exactly one
            // handler.
            if (e.OldItems != null)
                foreach (CellFilterRule r in e.OldItems) r.PropertyChanged -= Rule_PropertyChanged;
            if (e.NewItems != null)
                foreach (CellFilterRule r in e.NewItems) r.PropertyChanged += Rule_PropertyChanged;
            // Any structural change raises Rules, including a reorder, because list order decides
            // how the filters combine.
            OnPropertyChanged(nameof(Rules));
        }

        private void Rule_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Derived display properties are skipped because every edit also raises its underlying
            // property. Setting Value raises Value, Summary and ToolTipText, but only Value is
            // forwarded.
            if (e.PropertyName is nameof(CellFilterRule.Summary) or nameof(CellFilterRule.ValueCaption) or nameof(CellFilterRule.ToolTipText)) return;
            // Edits to a disabled rule are not forwarded, since only enabled rules take part.
            // Toggling Enabled itself always passes through.
            if (sender is CellFilterRule rule && !rule.Enabled && e.PropertyName != nameof(CellFilterRule.Enabled)) return;
            OnPropertyChanged(nameof(Rules));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
