namespace FuelMapTuner.Services;

public static partial class EfiCalc
{
    /// <summary>
    /// One row of the air-density correction table; Multiplier is the raw factor and the Applied
    /// fields hold the factor and percent change actually used.
    /// </summary>
    public sealed record AirCompRow(double Value, double Multiplier, double AppliedMultiplier, double AppliedChangePct);

    /// <summary>
    /// RpmAtTargetSpeed and TargetSpeedMph are nullable, so they may be absent when no target speed
    /// is given.
    /// </summary>
    public sealed record SpeedResult(
        double TireDiameterIn,
        double OverallRatio,
        double Mph,
        double Kmh,
        double? RpmAtTargetSpeed,
        double? TargetSpeedMph);

    public sealed partial record AirDensityResult;

    public sealed partial record ElectricalSpec(
        double DwellMs,
        double CoilAmps,
        bool CoilAmpsIsPeak,
        SparkMode Spark,
        int Cylinders,
        double Volts,
        int Injectors,
        InjectionMode Injection,
        double? InjPulseMs,
        double? InjDutyPct,
        double? InjOhms,
        double InjPeakAmps,
        double InjPeakMs,
        double InjHoldAmps,
        double FanAmps,
        double FanDutyPct,
        double OtherAmps);
}
