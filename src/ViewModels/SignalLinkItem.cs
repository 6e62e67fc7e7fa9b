using System.Collections.Generic;
using System.Linq;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

/// <summary>One signal as the auto-connect sees it: the log column the connector links it to, whether
/// that pairing was a guess, and which unit each is in.</summary>
public sealed class SignalLinkItem : NotifyBase
{
    private readonly LogSetupViewModel _owner;
    private string? _newUnit;
    private LogColumnItem? _column;
    private LinkState _state;
    private bool _notInLog;
    private string _guessBy = "";
    private string _reason = "";
    private string _columnUnit = "";

    public SignalLinkItem(LogSetupViewModel owner, SignalDefinition signal, bool needed, bool isNew = false)
    { _owner = owner; Signal = signal; IsNeeded = needed; IsNew = isNew; }

    public SignalDefinition Signal { get; }
    public bool IsNeeded { get; }
    public bool IsNew { get; }
    public string Title => Signal.Name;
    public string Token => Signal.Id;

    /// <summary>The unit this signal is in — its definition's, unless you pointed it at another. New
    /// signals have no definition to speak of, so they always carry the unit you gave them.</summary>
    public string Unit => _newUnit ?? Signal.Unit;
    public bool UnitChanged => _newUnit is not null && UnitConversion.Canonical(_newUnit) != UnitConversion.Canonical(Signal.Unit);

    /// <summary>The units to offer — the members of this signal's quantity. Empty for a free unit,
    /// where only text is offered.</summary>
    public IReadOnlyList<string> UnitChoices => UnitConversion.UnitsOf(Signal.Quantity).ToList();

    /// <summary>True when the unit is free text.</summary>
    public bool UnitIsFree => UnitChoices.Count == 0;

    /// <summary>Whether there's anything to do with the unit here: only a signal's first instance takes
    /// one, and only where its unit is free or its quantity offers more than one.</summary>
    public bool CanChangeUnit => Signal.Instance == 0 && (UnitIsFree || UnitChoices.Count > 1);
    // Temperatures are shown with the degree mark; every other unit is shown as it is.
    public string UnitText => (Unit.Length == 0 ? "unit…" : Label(Unit)) + (UnitChanged ? " (was " + Label(Signal.Unit) + ")" : "");

    /// <summary>
    /// Only the exact strings "F" and "C" get the degree mark, so other spellings show unchanged.
    /// </summary>
    private static string Label(string u) => u is "F" or "C" ? "°" + u : u;


    /// <summary>Point this signal at a different unit than its configuration says — engineers' logs are
    /// in whatever their gauges read, and a BoostPressure that is really in millibar converts like one.</summary>
    public void SetUnit(string unit)
    {
        unit = (unit ?? "").Trim();
        // A new signal's unit is its only unit — there's no definition elsewhere to fall back on.
        if (IsNew)
        {
            // New signals write the unit straight into their definition and keep no override, so
            // UnitChanged stays false for them.
            Signal.Unit = unit;
            _newUnit = null;
        }
        else
        {
            // A unit that canonicalises to the definition's own unit clears the override, so
            // picking the original unit back never leaves UnitChanged true.
            _newUnit = UnitConversion.Canonical(unit) == UnitConversion.Canonical(Signal.Unit) ? null : unit;
        }

        Raise(nameof(Unit));
        Raise(nameof(UnitText));
        Raise(nameof(UnitChanged));
        Changed();
        // The owner is told after the item's own notifications, so anything it recomputes from the
        // list sees the new unit.
        _owner.OnLinksChanged();
    }

    /// <summary>How this column came to be linked — FTT's rules, or the AI's judgment. Empty when
    /// nothing is linked.</summary>
    public string GuessBy
    {
        get => _guessBy;
        set { if (Set(ref _guessBy, value ?? "")) Changed(); }
    }

    /// <summary>Why it was linked — the rule's description, or the AI's one line of reasoning.</summary>
    public string Reason
    {
        get => _reason;
        set { if (Set(ref _reason, value ?? "")) Changed(); }
    }

    /// <summary>The log column linked to this signal — null while the signal is missing.</summary>
    public LogColumnItem? Column
    {
        get => _column;
        set { if (Set(ref _column, value)) Changed(); }
    }

    /// <summary>The column's own unit as the log says it.</summary>
    public string ColumnUnit
    {
        get => _columnUnit;
        set { if (Set(ref _columnUnit, value ?? "")) Changed(); }
    }

    public LinkState State
    {
        get => _state;
        set { if (Set(ref _state, value)) Changed(); }
    }

    /// <summary>You have decided this signal isn't going to be in this log at all — which clears its
    /// missing state.</summary>
    public bool NotInLog
    {
        get => _notInLog;
        // Only a real change notifies the owner, so setting the same value twice doesn't recount
        // missing signals.
        set { if (Set(ref _notInLog, value)) { Changed(); _owner.OnLinksChanged(); } }
    }

    /// <summary>
    /// Missing is only reported once a log is loaded, and only for needed signals with no column
    /// that the user hasn't marked as not in this log.
    /// </summary>
    public bool IsMissing => IsNeeded && Column is null && !NotInLog && _owner.HasLog;
    public bool IsGuess => Column is not null && State == LinkState.Guess;
    public bool IsAiGuess => IsGuess && GuessBy == "AI";
    public string Tip => IsGuess && Reason.Length > 0
        ? (GuessBy == "AI" ? "AI" : "FTT") + ": " + Reason
        : Signal.Description;
    public bool IsConnected => Column is not null;

    /// <summary>What the converter will do with this column's values when it writes --
    /// empty means it needs nothing, because the column is already where the configuration wants it.</summary>
    public string ConversionText => Column is not null && ColumnUnit.Length > 0 && Unit.Length > 0
        && UnitConversion.Canonical(ColumnUnit) != UnitConversion.Canonical(Unit)
        ? ColumnUnit + " → " + Unit : "";

    /// <summary>
    /// With a column linked only a guess shows text; without one, "not in this log" wins over
    /// missing, and needed signals say they're in use before any log is loaded.
    /// </summary>
    public string StatusText => Column is null
        ? NotInLog ? "Not in this log"
            : IsMissing ? "Needed — connect its log column"
            : IsNeeded && !_owner.HasLog ? "Used by this configuration" : ""
        : State != LinkState.Guess ? ""
            : GuessBy == "AI" ? "AI's guess — check it"
            : "Guess — check it";

    /// <summary>
    /// The units of this signal's quantity (or its own unit when the quantity has none), plus the
    /// column's unit in front when the log labels it with one not already among them.
    /// </summary>
    public IReadOnlyList<string> UnitOptions
    {
        get
        {
            var options = UnitConversion.UnitsOf(Signal.Quantity).ToList();
            // A free unit has no list of its own, so the signal's current unit is offered alone.
            if (options.Count == 0 && Unit.Length > 0) options.Add(Unit);
            // The column's unit goes first when the log uses one outside the quantity's list, e.g.
            // a column labelled "mbar" on a signal whose quantity offers only "kPa" and "psi"
            // gives "mbar", "kPa", "psi".
            if (ColumnUnit.Length > 0 && !options.Contains(ColumnUnit)) options.Insert(0, ColumnUnit);
            return options;
        }
    }

    public string ColumnChoice
    {
        get => Column?.Name ?? "(none)";
        // A name that matches no column connects null, which unlinks the signal; "(none)" does
        // this unless a column carries that very name.
        set => _owner.Connect(this, _owner.AllColumns.FirstOrDefault(c => c.Name == value));
    }

    /// <summary>
    /// Every derived property depends on several fields, so any field change raises them all rather
    /// than tracking which ones moved.
    /// </summary>
    private void Changed()
    {
        Raise(nameof(IsMissing));
        Raise(nameof(IsGuess));
        Raise(nameof(IsAiGuess));
        Raise(nameof(IsConnected));
        Raise(nameof(Tip));
        Raise(nameof(ConversionText));
        Raise(nameof(StatusText));
        Raise(nameof(UnitOptions));
        Raise(nameof(ColumnChoice));
    }
}
