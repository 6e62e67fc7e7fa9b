using System;
using System.Collections.Generic;
using System.Linq;

namespace FuelMapTuner.Services;

public static partial class EfiCalc
{
    public sealed partial record ElectricalLogSeries
    {
        /// <summary>
        /// The usable length is the shorter of Times and Rpm, so a longer channel is cut off at
        /// that length.
        /// </summary>
        public int Count => Math.Min(Times.Count, Rpm.Count);

        /// <summary>
        /// A missing channel or an index past its end reads as null rather than throwing.
        /// </summary>
        private static double? At(IReadOnlyList<double?>? s, int i)
            => s is null || i >= s.Count ? null : s[i];
        /// <summary>
        /// Negative dwell is treated as no reading; zero is kept.
        /// </summary>
        public double? Dwell(int i) { var v = At(DwellMs, i); return v is >= 0 ? v : null; }
        public double? Pulse(int i) { var v = At(InjPulseMs, i); return v is >= 0 ? v : null; }
        public double? Duty(int i)  { var v = At(InjDutyPct, i); return v is >= 0 ? v : null; }
        /// <summary>
        /// Voltage must be above 1 to count; 1 or less reads as null, like a missing sample.
        /// </summary>
        public double? Volt(int i)  { var v = At(Volts, i); return v is > 1 ? v : null; }   // ignore pegged-low volts
        /// <summary>
        /// Yields null only when the channel is absent; a short channel gives false, because a null
        /// compared with 0 is false.
        /// </summary>
        public bool?   Fan(int i)   => FanOn is null ? null : At(FanOn, i) > 0;
    }

    public sealed record BatteryBudget(double AmpHoursUsed, double? PercentOfUsable, double? RuntimeMinutes, double WattHours);

    public sealed record LogElectricalResult(
        double LogSeconds, double RunningSeconds, double AmpHours,
        double CoilAh, double InjectorAh, double FanAh, double OtherAh,
        double WattHours, double AvgAmpsRunning, double PeakAmps, double PeakAtSec,
        double? MinVolts, double? MinVoltsAtSec, double? FanOnSeconds,
        int GapsSkipped, string[] Notes);

    public static partial class Units
    {
        // ─── unit factors ─────────────────────────────────────────────────────
        public const double KgPerLb = 0.45359237;
        public const double GramsPerLb = 453.59237;
        public const double LitersPerUsGal = 3.785411784;

        /// <summary>
        /// Symbols and aliases match regardless of case and spaces, so "KG / H" and "kg/h" resolve
        /// to the same unit.
        /// </summary>
        private static string Key(string s) => s.Trim().ToLowerInvariant().Replace(" ", "");

        /// <summary>True if the typed/parsed string matches this unit — by symbol or alias,
        /// both normalized the same way (trim, lowercase, strip spaces).</summary>
        private static bool Matches(Unit u, string s)
        {
            var k = Key(s);
            return Key(u.Symbol) == k || u.Aliases.Any(a => Key(a) == k);
        }

        /// <summary>Resolve a unit string to its Unit, optionally scoped to one category by id or name (e.g. "kg/h" is in both fuelflow and airflow — passing categoryId disambiguates).</summary>
        public static (Category category, Unit unit) Find(string unit, string? categoryId = null)
        {
            IEnumerable<Category> pool = Categories;
            if (!string.IsNullOrWhiteSpace(categoryId))
            {
                // The category can be given by id or by name; an unknown one throws and lists the
                // valid ids.
                var cat = Categories.FirstOrDefault(x => Key(x.Id) == Key(categoryId) || Key(x.Name) == Key(categoryId))
                       ?? throw new ArgumentException($"Unknown category '{categoryId}'. Use one of: {string.Join(", ", Categories.Select(x => x.Id))}.");
                pool = new[] { cat };
            }

            // Without a category the first match in category order wins, so shared symbols resolve
            // to the earlier category.
            foreach (var cat in pool)
                foreach (var u in cat.Units)
                    if (Matches(u, unit))
                        return (cat, u);

            throw new ArgumentException($"Unknown unit '{unit}'." + (categoryId is null ? " Pass a category if the unit is ambiguous (e.g. kg/h is in fuelflow and airflow)." : ""));
        }

        /// <summary>Convert a value between two units in the same category. density (g/cc fuel SG) is used for mass↔volume pairs in categories that need it.</summary>
        public static double Convert(double value, Category cat, Unit from, Unit to, double density = 0.745)
        {
            // The base value is the source value times its factor plus its offset, and the target
            // is reached by the inverse, so offset units convert affinely; e.g. factor 1, offset 0
            // in both leaves the value unchanged.
            var baseVal = value * from.Factor + from.Offset;   // to the category's base
            if (cat.NeedsDensity)
            {
                // Dividing mass by density gives volume, then multiplying by density turns it back
                // into mass; for mass to mass the two cancel, and volume to volume ignores
                // density.
                if (from.IsMass) baseVal /= density;            // mass → volume
                if (to.IsMass)   baseVal *= density;            // volume → mass
            }
            return (baseVal - to.Offset) / to.Factor;           // base → target unit
        }

        /// <summary>Convert to every unit in a category at once.</summary>
        public static IReadOnlyList<(Unit Unit, double Value)> ConvertAll(double value, Category cat, Unit from, double density = 0.745)
            => cat.Units.Select(u => (u, Convert(value, cat, from, u, density))).ToList();
    }
}
