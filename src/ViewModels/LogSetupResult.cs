using System.Collections.Generic;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.ViewModels;

/// <summary>
/// What the Log Setup window decided for the active log profile: its name and fuel model, the
/// column mappings, the signals not in this kind of log, the signals it made, and the new
/// (signal, column) links whose spellings the library learns.
/// </summary>
public sealed record LogSetupResult(
    string Name,
    string FuelModel,
    List<SignalMapping> Mappings,
    List<string> NotInLog,
    List<SignalDefinition> NewSignals,
    List<(string SignalId, string Column)> Learn);
