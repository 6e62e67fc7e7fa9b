using System;
using System.Collections.Generic;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

/// <summary>
/// One place a signal conversion rewrites: where it is, the text before and after the renames,
/// the numbers in a changed unit (each accepted or not), and how to write a value back.
/// </summary>
public sealed class SignalMigrationItem
{
    public string Where { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public List<NumberChange> Numbers { get; init; } = new();

    /// <summary>Writes a value into the field; given when the item is planned.</summary>
    public Action<string> Set { get; set; } = null!;

    /// <summary>The text as written: After with the accepted number changes.</summary>
    public string Final => SignalMigration.ApplyNumberChanges(After, Numbers);

    /// <summary>The text as it was, which undo writes back.</summary>
    public string Original => Before;

    public override string ToString() => $"{Where}: {Before} → {Final}";
}
