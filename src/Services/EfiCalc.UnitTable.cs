/*
 * Defines the unit table behind the EFI calculator's converter: eleven categories, each holding
 * units with a scale factor to the category's base unit, an optional offset that only the
 * temperature units use, and lower-case lookup aliases. A conversion goes from the source unit
 * into the base unit and then out into the target unit, so one factor per unit serves every pair
 * within a category. The table is a static readonly array built once. Fuel flow mixes mass and
 * volume units and is the only category flagged as needing density. The pound and
 * standard-atmosphere factors reuse the shared GramsPerLb and StandardBaroKPa constants.
 */
namespace FuelMapTuner.Services;

/// <summary>
/// EFI calculator &amp; unit converter math.
/// Linear units convert via base units; temperature via affine conversion.
/// </summary>
public static partial class EfiCalc
{
    public enum InjectionMode { Sequential, Batch, TwoStroke }
    public enum SparkMode { CoilOnPlug, WastedSpark, Distributor, TwoStroke }

    public static partial class Units
    {
        /// <summary>
        /// Offset is added after scaling, so it is in base units. Fahrenheit's −17.777… equals −32
        /// × 5/9, which gives 212 °F → 212 × 5/9 − 17.78 = 100 °C, and 491.67 °R → 0 °C. The
        /// reverse step divides by Factor, so Factor must be non-zero, and every listed unit has a
        /// positive one. Aliases need not include Symbol, so °C is reached through c, degc or
        /// celsius. The same alias, such as g/s or kg/h, appears in two categories, so a lookup is
        /// unambiguous only within one category.
        /// </summary>
        public sealed record Unit(string Symbol, string Name, double Factor, double Offset = 0,
            bool IsMass = false, params string[] Aliases);

        /// <summary>
        /// Each category's base is a unit with Factor 1 and Offset 0, and converting between two
        /// units passes through it: 2 L is 2 × 1000 = 2000 cc, then 2000 / 16.387064 ≈ 122.05 ci.
        /// In fuel flow, cc/min and g/min both have Factor 1, because the IsMass units' factors
        /// give grams per minute while the others give cc per minute; for example, 1 g/s becomes 60
        /// g/min. NeedsDensity is set only on that category, since a mass unit and a volume unit
        /// land on the same number only at one gram per cc.
        /// </summary>
        public sealed record Category(string Id, string Name, Unit[] Units, bool NeedsDensity = false);

        // Factor/Offset convert a value in this unit to the category base (°C for temperature):
        // base = value * Factor + Offset, and value = (base - Offset) / Factor.
        public static readonly Category[] Categories =
        [
            new("temperature", "Temperature", new[]
            {
                new Unit("°C", "Celsius", 1.0, 0, false, "c", "degc", "celsius"),
                new Unit("°F", "Fahrenheit", 5.0 / 9.0, -17.77777777777778, false, "f", "degf", "fahrenheit"),
                new Unit("K", "Kelvin", 1.0, -273.15, false, "k", "kelvin"),
                new Unit("°R", "Rankine", 5.0 / 9.0, -273.15, false, "r", "degr", "rankine"),
            }),
            new("pressure", "Pressure", new[]
            {
                new Unit("kPa", "kilopascal", 1.0, 0, false, "kpa"),
                new Unit("psi", "pounds/sq in", 6.894757293, 0, false, "psi", "lb/in2"),
                new Unit("bar", "bar", 100.0, 0, false, "bar"),
                new Unit("mbar", "millibar", 0.1, 0, false, "mbar", "hpa"),
                new Unit("inHg", "inches of mercury", 3.386389, 0, false, "inhg", "\"hg"),
                new Unit("mmHg", "mm of mercury (torr)", 0.133322368, 0, false, "mmhg", "torr"),
                new Unit("inH₂O", "inches of water", 0.24908891, 0, false, "inh2o", "inwc", "inh\u2082o"),
                new Unit("atm", "atmosphere", UnitConversion.StandardBaroKPa, 0, false, "atm"),
                new Unit("kg/cm²", "kgf per sq cm", 98.0665, 0, false, "kg/cm2", "kgf/cm2", "kg/cm\u00B2"),
                new Unit("MPa", "megapascal", 1000.0, 0, false, "mpa"),
                new Unit("Pa", "pascal", 0.001, 0, false, "pa"),
            }),
            new("time", "Time", new[]
            {
                new Unit("s", "seconds", 1.0, 0, false, "s", "sec", "seconds"),
                new Unit("ms", "milliseconds", 1e-3, 0, false, "ms", "msec"),
                new Unit("µs", "microseconds", 1e-6, 0, false, "us", "µs", "usec"),
                new Unit("ns", "nanoseconds", 1e-9, 0, false, "ns"),
                new Unit("min", "minutes", 60.0, 0, false, "min", "minutes"),
                new Unit("h", "hours", 3600.0, 0, false, "h", "hr", "hours"),
            }),
            new("fuelflow", "Fuel flow", new[]
            {
                new Unit("cc/min", "cc per minute", 1.0, 0, false, "cc/min", "ccm", "ml/min", "cc"),
                new Unit("lb/hr", "pounds per hour", GramsPerLb / 60.0, 0, true, "lb/hr", "lb/h", "lbs/hr", "pph"),
                new Unit("g/s", "grams per second", 60.0, 0, true, "g/s", "gps"),
                new Unit("g/min", "grams per minute", 1.0, 0, true, "g/min"),
                new Unit("kg/h", "kilograms per hour", 1000.0 / 60.0, 0, true, "kg/h", "kg/hr"),
                new Unit("L/h", "litres per hour", 1000.0 / 60.0, 0, false, "l/h", "lph", "l/hr"),
                new Unit("gal/h", "US gallons per hour", 3785.411784 / 60.0, 0, false, "gal/h", "gph", "gal/hr"),
                new Unit("mL/s", "millilitres per second", 60.0, 0, false, "ml/s"),
            }, NeedsDensity: true),
            new("airflow", "Air mass flow", new[]
            {
                new Unit("g/s", "grams per second", 1.0, 0, false, "g/s"),
                new Unit("lb/min", "pounds per minute", GramsPerLb / 60.0, 0, false, "lb/min"),
                new Unit("kg/h", "kilograms per hour", 1000.0 / 3600.0, 0, false, "kg/h", "kg/hr"),
                new Unit("lb/hr", "pounds per hour", GramsPerLb / 3600.0, 0, false, "lb/hr", "lb/h"),
            }),
            new("volume", "Volume / displacement", new[]
            {
                new Unit("cc", "cubic centimetres (mL)", 1.0, 0, false, "cc", "ml", "cm3"),
                new Unit("L", "litres", 1000.0, 0, false, "l", "liter", "litre"),
                new Unit("ci", "cubic inches", 16.387064, 0, false, "ci", "cid", "in3"),
                new Unit("gal", "US gallons", 3785.411784, 0, false, "gal", "usgal"),
                new Unit("qt", "US quarts", 946.352946, 0, false, "qt"),
                new Unit("fl oz", "US fluid ounces", 29.5735295625, 0, false, "floz", "fl oz"),
            }),
            new("power", "Power", new[]
            {
                new Unit("hp", "horsepower (mech.)", 0.745699872, 0, false, "hp", "bhp", "whp"),
                new Unit("kW", "kilowatts", 1.0, 0, false, "kw"),
                new Unit("PS", "metric hp (PS/CV)", 0.73549875, 0, false, "ps", "cv", "metrichp"),
                new Unit("W", "watts", 0.001, 0, false, "w"),
            }),
            new("torque", "Torque", new[]
            {
                new Unit("N·m", "newton-metres", 1.0, 0, false, "nm", "n·m", "n-m", "n.m"),
                new Unit("lb·ft", "pound-feet", 1.3558179483, 0, false, "lbft", "lb·ft", "lb-ft", "ftlb", "ft-lb", "ft·lb"),
                new Unit("lb·in", "pound-inches", 0.112984829, 0, false, "lbin", "lb·in", "lb-in", "inlb", "in-lb"),
                new Unit("kgf·m", "kilogram-force metres", 9.80665, 0, false, "kgfm", "kgf·m", "kgm", "kg-m"),
            }),
            new("speed", "Speed", new[]
            {
                new Unit("mph", "miles per hour", 0.44704, 0, false, "mph"),
                new Unit("km/h", "kilometres per hour", 1000.0 / 3600.0, 0, false, "km/h", "kph", "kmh"),
                new Unit("m/s", "metres per second", 1.0, 0, false, "m/s"),
                new Unit("ft/s", "feet per second", 0.3048, 0, false, "ft/s", "fps"),
            }),
            new("mass", "Mass / weight", new[]
            {
                new Unit("g", "grams", 1.0, 0, false, "g", "gram"),
                new Unit("kg", "kilograms", 1000.0, 0, false, "kg"),
                new Unit("lb", "pounds", GramsPerLb, 0, false, "lb", "lbs"),
                new Unit("oz", "ounces", 28.349523125, 0, false, "oz"),
            }),
            new("length", "Length / distance", new[]
            {
                new Unit("mm", "millimetres", 1e-3, 0, false, "mm"),
                new Unit("cm", "centimetres", 1e-2, 0, false, "cm"),
                new Unit("m", "metres", 1.0, 0, false, "m"),
                new Unit("km", "kilometres", 1000.0, 0, false, "km"),
                new Unit("in", "inches", 0.0254, 0, false, "in", "\""),
                new Unit("ft", "feet", 0.3048, 0, false, "ft", "'"),
                new Unit("mi", "miles", 1609.344, 0, false, "mi", "mile"),
            }),
        ];
    }
}
