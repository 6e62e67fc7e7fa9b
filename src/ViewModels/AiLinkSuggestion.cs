namespace FuelMapTuner.ViewModels;

/// <summary>
/// One link the chat assistant suggests for Log Setup: a signal and the log column to read it
/// from, the column's unit when known, and why. NewName (with Quantity and Unit) makes a new
/// signal when the vocabulary has none by that name.
/// </summary>
public sealed record AiLinkSuggestion(
    string Signal, string Column, string? ColumnUnit, string Reason,
    string? NewName, string? Quantity, string? Unit);
