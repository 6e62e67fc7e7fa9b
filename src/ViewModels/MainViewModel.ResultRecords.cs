/*
 * Declares two immutable records nested in the main view model: one carries a macro run's outcome
 * and log, the other groups four report identifiers.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FuelMapTuner.Models;
using FuelMapTuner.Services;

namespace FuelMapTuner.ViewModels;

public sealed partial class MainViewModel : NotifyBase
{
    /// <summary>Outcome of running a macro.</summary>
    public sealed record MacroRunResult(
        bool Ok, int StepsRun, int StepsTotal, string Message, List<string> Log, bool StoppedByUser);

    /// <summary>
    /// Being a record, two instances with the same four ids compare equal, since equality is by
    /// value rather than by reference.
    /// </summary>
    public sealed record ReportRoles(string GridId, string BaseId, string EditedId, string DataId);
}
