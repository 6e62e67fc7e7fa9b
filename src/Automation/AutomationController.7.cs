namespace FuelMapTuner.Automation;

/// <summary>
/// Executes automation commands on the UI thread.
/// </summary>
public sealed partial class AutomationController
{
}
