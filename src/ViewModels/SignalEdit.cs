using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.ViewModels;

/// <summary>
/// One signal edit to save: the unit it is now in, the log column it reads (blank for none) and
/// that column's unit, and whether the signal is new to the library.
/// </summary>
public sealed record SignalEdit(SignalDefinition Signal, string Unit, string Column, string ColumnUnit, bool IsNew);
