/*
 * Result records for the EfiCalc partial class, holding duty-cycle, injector-size and fuel-pump
 * outputs, each alongside a Notes string array.
 */
namespace FuelMapTuner.Services;

/// <summary>
/// Pure-math EFI calculators.
/// </summary>
public static partial class EfiCalc
{
    /// <summary>
    /// PulseWidthMs and DutyPct are nullable, so a result can omit them while the cycle-time and
    /// pulse-width figures still carry values.
    /// </summary>
    public sealed record DutyResult(
        double Rpm,
        double? PulseWidthMs,
        double? DutyPct,
        double CycleTimeMs,
        double MaxPulseWidthMs,
        double Pw80Ms,
        double Pw85Ms,
        double Pw90Ms,
        string[] Notes);

    /// <summary>
    /// HpSupported is nullable, so this result may leave it empty.
    /// </summary>
    public sealed record InjectorSizeResult(
        double LbPerHrEach,
        double CcPerMinEach,
        double TotalLbPerHr,
        double? HpSupported,
        string[] Notes);

    public sealed record PumpResult(
        double FuelLbPerHr,
        double KgPerHr,
        double LitersPerHr,
        double GallonsPerHr,
        double LitersPerHrWithMargin,
        double GallonsPerHrWithMargin,
        string[] Notes);
}
