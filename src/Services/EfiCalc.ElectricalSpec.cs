/*
 * Declares immutable data records nested in the partial EfiCalc class: an AirCompRow holding a
 * value with its multipliers and percent change, a speed result, and an electrical spec for
 * ignition, injector, fan and other loads.
 */
namespace FuelMapTuner.Services;

public static partial class EfiCalc
{
    public sealed record AirCompRow(double Value, double Multiplier, double AppliedMultiplier, double AppliedChangePct);

    /// <summary>
    /// RpmAtTargetSpeed and TargetSpeedMph are nullable, so a result can carry no target speed.
    /// </summary>
    public sealed record SpeedResult(
        double TireDiameterIn,
        double OverallRatio,
        double Mph,
        double Kmh,
        double? RpmAtTargetSpeed,
        double? TargetSpeedMph);

    /// <summary>
    /// Init-only properties are set in an object initializer and then stay fixed; any left out keep
    /// defaults such as 0 or false.
    /// </summary>
    public sealed record ElectricalSpec
    {
        public double DwellMs { get; init; }
        public double CoilAmps { get; init; }
        public bool CoilAmpsIsPeak { get; init; }
        public SparkMode Spark { get; init; }
        public int Cylinders { get; init; }
        public double Volts { get; init; }
        public int Injectors { get; init; }
        public InjectionMode Injection { get; init; }
        /// <summary>
        /// These three injector values may be null, unlike the non-nullable amps and times below,
        /// which default to zero.
        /// </summary>
        public double? InjPulseMs { get; init; }
        public double? InjDutyPct { get; init; }
        public double? InjOhms { get; init; }
        public double InjPeakAmps { get; init; }
        public double InjPeakMs { get; init; }
        public double InjHoldAmps { get; init; }
        public double FanAmps { get; init; }
        public double FanDutyPct { get; init; }
        public double OtherAmps { get; init; }
    }
}
