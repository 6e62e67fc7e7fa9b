namespace FuelMapTuner.Automation;

/// <summary>
/// Live pacing/highlight switches, read at command time — so a running automation session
/// picks up changes immediately.
/// </summary>
public static class AutomationSettings
{
    public static int DwellMs { get; set; } = 650;
    public static int StepPauseMs { get; set; } = 300;
    public static bool HighlightEnabled { get; set; } = true;

    /// <summary>Pointer indicator overlay. Off by default.</summary>
    public static bool Pointer { get; set; } = false;

    /// <summary>Unattended commits. Off by default.</summary>
    public static bool AutoCommit { get; set; } = false;

    /// <summary>Confirmation before a destructive replace.</summary>
    public static bool ConfirmDestructive { get; set; } = true;

    public static void SetPacing(int? dwellMs, int? stepPauseMs, bool? highlight, bool? pointer = null)
    {
        // A null argument leaves that setting as it is, so callers can change one value alone.
        if (pointer is { } p) Pointer = p;
        // Both delays are held to the range 0 to 5000 ms; for example, 9000 is stored as 5000.
        if (dwellMs is not null) DwellMs = Math.Clamp(dwellMs.Value, 0, 5000);
        if (stepPauseMs is not null) StepPauseMs = Math.Clamp(stepPauseMs.Value, 0, 5000);
        if (highlight is not null) HighlightEnabled = highlight.Value;
    }
}
