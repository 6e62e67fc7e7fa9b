/*
 * Default electrical settings as an init-only record. A caller can change single values with an
 * object initializer or a with-expression, and the rest keep these defaults.
 */
namespace FuelMapTuner.Services;

public static partial class EfiCalc
{
    public sealed record ElectricalSpec
    {
        public double IgnVoltage        { get; init; } = 3;
        public double MaxCoilCurrentA   { get; init; } = 8;
        public int Coils                { get; init; } = 4;
        public double BatteryVolts      { get; init; } = 13.5;
        /// <summary>
        /// Unlike BatteryVolts, this value is nullable, so it can be set to null.
        /// </summary>
        public double? AltVolts         { get; init; } = 12;
        public double OtherSystemsAmps  { get; init; } = 4;
        public double FanAmps           { get; init; } = 1;
        public double FanDutyPct        { get; init; } = 1;
        public double InjDutyMaxPct     { get; init; } = 100;
    }
}
