/*
 * Declares immutable positional records that bundle EFI calculator outputs for a fuel switch,
 * airflow, boost and air density. Each record carries a string array of notes, and the air density
 * result nests two AirCondition values.
 */
namespace FuelMapTuner.Services;

/// <summary>EFI calculator logic.</summary>
public static partial class EfiCalc
{
    /// <summary>
    /// Record equality compares the Notes array by reference, not element by element, so two
    /// results with the same notes text compare unequal.
    /// </summary>
    public sealed record FuelSwitchResult(
        string From,
        string To,
        double FromStoich,
        double ToStoich,
        double FuelMassChangePct,
        double FuelVolumeChangePct,
        double MapMultiplier,
        double MapChangePct,
        double TargetAfrOnNewFuel,
        string[] Notes);

    public sealed record AirflowResult(
        double AirDensityKgM3,
        double GramsPerSec,
        double LbPerMin,
        double Cfm,
        double FuelLbPerHr,
        double FuelCcPerMin,
        double EstimatedHp,
        string[] Notes);

    public sealed record BoostResult(
        double BaroKpa,
        double AbsoluteKpa,
        double GaugeKpa,
        double PressureRatio,
        string[] Notes);

    /// <summary>
    /// Describes one air state and appears twice in AirDensityResult, as Reference and Actual.
    /// </summary>
    public sealed record AirCondition(
        double TempC,
        double BaroKpa,
        double HumidityPct,
        double VaporKpa,
        double DryAirKpa,
        double DensityKgM3,
        double DryAirDensityKgM3,
        double DensityAltitudeM);

    /// <summary>
    /// ReferenceLambda and UncorrectedLambda are nullable, so readers must handle an absent value;
    /// every other number is always present.
    /// </summary>
    public sealed record AirDensityResult(
        AirCondition Reference,
        AirCondition Actual,
        double TempFactor,
        double PressureFactor,
        double HumidityFactor,
        double DensityRatio,
        double FuelMultiplier,
        double FuelChangePct,
        double PctOfTheory,
        double AppliedMultiplier,
        double AppliedChangePct,
        double UncorrectedLeanPct,
        double? ReferenceLambda,
        double? UncorrectedLambda,
        double PowerChangePct,
        string[] Warnings,
        string[] Notes);
}
