/*
 * Immutable records for electrical-load figures. ElectricalRow holds per-RPM coil, injector, fan
 * and other currents, plus total amps, watts and a dwell flag; ElectricalResult gathers these rows
 * with coil count, spark energy and notes. LogInputs, LogSummary and ElectricalLogSeries describe
 * logged data. In ElectricalLogSeries only Times and Rpm are required, and the other channels
 * default to null.
 */
using System.Collections.Generic;

namespace FuelMapTuner.Services;

public static partial class EfiCalc
{
    public sealed record ElectricalRow(
        double Rpm,
        double SparkPeriodMs,
        double DwellDutyPct,
        double AmpsPerCoil,
        double CoilAmps,
        double InjDutyPct,
        double AmpsPerInjector,
        double InjectorAmps,
        double FanAmps,
        double OtherAmps,
        double TotalAmps,
        double Watts,
        bool DwellTooLong);

    public sealed record ElectricalResult(
        int Coils,
        double EnergyPerSparkJ,
        double CoilAvgDuringDwellA,
        List<ElectricalRow> Rows,
        string[] Notes);

    /// <summary>
    /// Each nullable field may be absent independently of the others, while Samples is always
    /// present.
    /// </summary>
    public sealed record LogInputs(
        int Samples,
        double? DwellMs,
        double? InjPulseMs,
        double? InjDutyPct,
        double? Volts,
        double? FanOnPct);

    public sealed record LogSummary(
        double AvgRunningRpm,
        double RunningSeconds,
        int RunningSamples);

    public sealed partial record ElectricalLogSeries(
        IReadOnlyList<double> Times,
        IReadOnlyList<double?> Rpm,
        IReadOnlyList<double?>? DwellMs = null,
        IReadOnlyList<double?>? InjPulseMs = null,
        IReadOnlyList<double?>? InjDutyPct = null,
        IReadOnlyList<double?>? Volts = null,
        IReadOnlyList<double?>? FanOn = null);
}
