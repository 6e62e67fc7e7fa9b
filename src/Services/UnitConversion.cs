using System.Text.Json;

namespace FuelMapTuner.Services;

/// <summary>The siblings' units contract: split a tagged header into (publicName, unitTag), and convert
/// values between compatible units. Convert goes THROUGH the family base so it's AFR→λ etc, not AFR→AFR.</summary>
public static class UnitConversion
{
    /// <summary>Standard atmosphere — gauge↔absolute pressure offset.</summary>
    public const double StandardBaroKPa = 101.325;

    /// <summary>A structured header's first line: a readable name plus an optional unit tag parsed from a
    /// trailing "(…)". "fuel_load_map_primary(bar)" → ("fuel_load_map_primary","bar");
    /// "Throttle Opening(%)" → ("Throttle Opening","%"); "Map(kPa)" → ("Map","kPa"). A bare
    /// internal name with no tag stays whole with unit "".</summary>
    public static (string Name, string Unit) ParseHeader(string? header)
    {
        // A null header comes back as an empty name; a blank one is returned untrimmed with no
        // unit.
        if (string.IsNullOrWhiteSpace(header)) return (header ?? "", "");

        var h = header.Trim();
        // last "(…)": the TAG is the trailing parenthetical; keep its canonical unit, drop it from the name.
        int close = h.LastIndexOf(')'), open = close;
        for (int depth = 0; open >= 0; open--)
        {
            if (h[open] == ')') depth++;
            else if (h[open] == '(' && --depth == 0) break;
        }
        // The tag must end the header and hold at least one character, so "Map()" and "Map(kPa)
        // raw" both stay whole names.
        if (open >= 0 && close > open + 1 && close == h.Length - 1)
        {
            // Only the last "(…)" counts: "Boost (wg)(psi)" gives name "Boost (wg)" and unit
            // "psi".
            var rawUnit = h.Substring(open + 1, close - open - 1).Trim();
            var name = h.Substring(0, open).Trim();

            // Only a tag if it is short (at most 8 characters). Otherwise
            // the whole thing is the name and there's no unit.
            if (name.Length > 0 && rawUnit.Length > 0 && rawUnit.Length <= 8)
                return (name, Canonical(rawUnit));
        }
        // Reached also when nothing precedes "(", so "(bar)" is kept whole as the name.
        return (h, "");
    }

    /// <summary>The quantity family a unit belongs to, or "" if unrecognized. Used for the guarded
    /// "Unit family…" dropdown so a user can't drag AFR onto a pressure column.</summary>
    public static string QuantityOf(string unit)
    {
        // Matching goes through Canonical, so spellings such as "psig" or "°C" land in the right
        // family.
        var c = Canonical(unit);
        foreach (var (quantity, defs) in Families)
            if (defs.Any(d => d.Canonical == c)) return quantity;
        // rpm is its own "quantity" (no family) — also recognize the % controller quantity.
        return c switch
        {
            "rpm" => "Speed (rotation)",
            "%" => "Percent",
            _ => "",
        };
    }

    /// <summary>The compatible units for a quantity (everything in it can convert to everything else).</summary>
    public static IReadOnlyList<string> UnitsOf(string quantity)
    {
        foreach (var (q, defs) in Families)
            if (q == quantity) return defs.Select(d => d.Canonical).ToList();
        // rpm and % sit outside Families, so they only ever list themselves as targets.
        return quantity switch
        {
            "Speed (rotation)" => new[] { "rpm" },
            "Percent" => new[] { "%" },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>True iff values can be converted between the two units — same unit, or both in the same family.</summary>
    public static bool CanConvert(string fromUnit, string toUnit)
    {
        var from = Canonical(fromUnit); var to = Canonical(toUnit);
        // Two unknown units with the same spelling count as convertible, because Convert returns
        // such values unchanged.
        if (from == to) return true;
        foreach (var (_, defs) in Families)
        {
            bool fromIn = defs.Any(d => d.Canonical == from);
            bool toIn = defs.Any(d => d.Canonical == to);
            // Both units must be in one family; a unit in one family never converts into another.
            if (fromIn && toIn) return true;
        }
        return false;
    }

    /// <summary>Normalize a unit spelling/alias to its canonical unit key.</summary>
    public static string Canonical(string unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return "";
        var u = unit.Trim();
        // Aliases are stored in lower case, so only the lowered key is tested against them, while
        // canonical names are matched ignoring case.
        var key = u.ToLowerInvariant();
        // Families are scanned in order, and the first family with a matching alias wins.
        foreach (var (_, defs) in Families)
            foreach (var d in defs)
                if (d.Aliases.Contains(key) || string.Equals(d.Canonical, u, StringComparison.OrdinalIgnoreCase))
                    return d.Canonical;
        // rpm / % recognized used for the controller quantity.
        if (key == "rpm" || key == "1/min" || key == "r/min") return "rpm";
        if (key == "%" || key == "pct" || key == "percent") return "%";
        // Unknown units keep their trimmed spelling, so CanConvert and Convert treat them as their
        // own unit only.
        return u; // unknown — preserve as-is (display only).
    }

    /// <summary>The unit names in the same family as <paramref name="unit"/> — the possible conversion targets.</summary>
    public static IReadOnlyList<string> FamilyUnits(string unit)
    {
        var c = Canonical(unit);
        foreach (var (_, defs) in Families)
            if (defs.Any(d => d.Canonical == c)) return defs.Select(d => d.Canonical).ToList();
        // An unknown unit is its own only target, and an empty one has none.
        return string.IsNullOrWhiteSpace(c) ? Array.Empty<string>() : new[] { c };
    }

    /// <summary>Pick a TIME unit for a run-time axis from its data: "s" when the typical step between
    /// samples is below 2, "ms" when it is below 2000, "us" otherwise. Uses the typical sample interval
    /// (the median of the positive deltas) rather than the endpoints, so one big gap can't flip the
    /// unit. Returns "" when there isn't enough data to call it.</summary>
    public static string DetectTimeUnit(IEnumerable<double?> values)
    {
        var deltas = new List<double>();
        double? prev = null;
        foreach (var v in values)
        {
            // Nulls, NaN and infinities are skipped without resetting prev, so a gap in the data
            // doesn't break the step.
            if (v is not { } x || !double.IsFinite(x)) continue;
            // Only rising steps are kept; after a drop, such as a timer reset, prev moves to the
            // lower value and counting goes on from there.
            if (prev is { } p && x > p) deltas.Add(x - p);
            prev = x;
            if (deltas.Count >= 2000) break; // a typical interval is all we need
        }
        // Fewer than 5 rising steps is too little to judge, so the caller gets "" rather than a
        // guess.
        if (deltas.Count < 5) return "";
        deltas.Sort();
        // For an even count this takes the upper middle; steps of 10 give 10, which is "ms".
        var typical = deltas[deltas.Count / 2]; // median interval
        if (typical < 2d) return "s";
        if (typical < 2000d) return "ms";
        return "us";
    }

    /// <summary>Convert a value (e.g. an axis BREAKPOINT) between two units. Convert goes
    /// THROUGH the family base (value·from.Factor + from.Offset, then − to.Offset ÷ to.Factor),
    /// so it DOES carry an offset — converting
    /// 20 °C → °F gives 68, not 36. Same unit / no family / unknown: returned unchanged.</summary>
    public static double Convert(double value, string fromUnit, string toUnit)
    {
        var from = Canonical(fromUnit); var to = Canonical(toUnit);
        if (from == to || string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return value;
        foreach (var (_, defs) in Families)
        {
            var f = defs.FirstOrDefault(d => d.Canonical == from);
            var t = defs.FirstOrDefault(d => d.Canonical == to);
            if (f is not null && t is not null)
                return (value * f.Factor + f.Offset - t.Offset) / t.Factor;
        }
        return value;
    }

    private sealed record UnitDef(string Canonical, string[] Aliases, double Factor, double Offset);

    /// <summary>
    /// Each Factor and Offset maps a unit into its family's base, the entry with factor 1 and
    /// offset 0: base = value·Factor + Offset.
    /// </summary>
    private static readonly (string Quantity, UnitDef[] Defs)[] Families =
    {
        ("Temperature", new[] {
            new UnitDef("C", new[]{"c","°c","degc","celsius"}, 1, 0),
            new UnitDef("F", new[]{"f","°f","degf","fahrenheit"}, 5.0/9.0, -32.0*5.0/9.0),
            new UnitDef("K", new[]{"k","kelvin"}, 1, -273.15),
        }),
        ("Pressure", new[] {
            new UnitDef("kPa", new[]{"kpa","kpa(a)","kpa abs","kpaa"}, 1, 0),
            new UnitDef("psi", new[]{"psi","psia","psi(a)"}, 6.894757, 0),
            new UnitDef("bar", new[]{"bar","bara","bar(a)"}, 100, 0),
            new UnitDef("inHg", new[]{"inhg","\"hg"}, 3.386389, 0),
            // Gauge variants: same scale as the absolute unit, offset by atmosphere (kPa_abs = kPa_gauge + 101.325).
            new UnitDef("kPa (gauge)", new[]{"kpa(g)","kpag","kpa gauge"}, 1, StandardBaroKPa),
            new UnitDef("psi (gauge)", new[]{"psi(g)","psig","psi gauge"}, 6.894757, StandardBaroKPa),
            new UnitDef("bar (gauge)", new[]{"bar(g)","barg","bar gauge"}, 100, StandardBaroKPa),
        }),
        ("Time", new[] { new UnitDef("s", new[]{"s","sec","secs","seconds"}, 1, 0),
                         new UnitDef("ms", new[]{"ms","msec","millisec"}, 1e-3, 0),
                         new UnitDef("us", new[]{"us","µs","usec","microsec"}, 1e-6, 0) }),
        ("Mixture", new[] {
            new UnitDef("λ", new[]{"lambda","lam","λ"}, 1, 0),
            new UnitDef("AFR", new[]{"afr","afr (gasoline)","a/f"}, 0.06802721088435375, 0),
            new UnitDef("AFR (E10)", new[]{"afr (e10)","afr e10"}, 0.07102272727272728, 0),
            new UnitDef("AFR (E85)", new[]{"afr (e85)","afr e85"}, 0.10240655401945724, 0),
            new UnitDef("AFR (ethanol)", new[]{"afr (ethanol)","afr e100"}, 0.1111111111111111, 0),
            new UnitDef("AFR (methanol)", new[]{"afr (methanol)","afr m100"}, 0.1545595054095827, 0),
            new UnitDef("AFR (diesel)", new[]{"afr (diesel)"}, 0.06896551724137931, 0),
        }),
        ("Speed", new[] { new UnitDef("km/h", new[]{"km/h","kph","kmh"}, 1, 0),
                          new UnitDef("mph", new[]{"mph"}, 1.609344, 0),
                          new UnitDef("m/s", new[]{"m/s"}, 3.6, 0) }),
        ("Distance", new[] { new UnitDef("mm", new[]{"mm"}, 1, 0),
                             new UnitDef("cm", new[]{"cm"}, 10, 0),
                             new UnitDef("m", new[]{"m","meter","metre"}, 1000, 0),
                             new UnitDef("in", new[]{"in","inch","inches","\""}, 25.4, 0),
                             new UnitDef("ft", new[]{"ft","feet"}, 304.8, 0) }),
        ("Mass flow", new[] {
            new UnitDef("g/s", new[]{"g/s","gps"}, 1, 0),
            new UnitDef("lb/hr", new[]{"lb/hr","lb/h","pph","lbs/hr"}, 0.12599788055555555, 0),
            new UnitDef("cc/min", new[]{"cc/min","ccm","ml/min","cc/min (gasoline)"}, 0.012, 0),
            new UnitDef("cc/min (E85)", new[]{"cc/min (e85)","ccm e85"}, 0.013016666666666668, 0),
            new UnitDef("cc/min (methanol)", new[]{"cc/min (methanol)","ccm methanol","cc/min (m100)"}, 0.0132, 0),
            new UnitDef("kg/h", new[]{"kg/h","kg/hr"}, 0.2777777777777778, 0),
        }),
        ("Voltage", new[] {
            new UnitDef("V", new[]{"v","volt","volts"}, 1, 0),
            new UnitDef("mV", new[]{"mv"}, 1e-3, 0),
        }),
        ("Angle", new[] {
            new UnitDef("°", new[]{"deg","degree","degrees","°","°btdc","deg btdc"}, 1, 0),
            new UnitDef("rad", new[]{"rad","radian","radians"}, 180.0/System.Math.PI, 0),
        }),
        ("Acceleration", new[] {
            new UnitDef("g", new[]{"g","gee"}, 1, 0),
            new UnitDef("m/s²", new[]{"m/s2","m/s²","m/s^2"}, 0.10197162129779283, 0),   // = 0.1019716...
        }),
    };

    /// <summary>All quantity names (for the unit-family dropdown).</summary>
    public static IReadOnlyList<string> Quantities { get; } =
        Families.Select(f => f.Quantity).Concat(new[] { "Speed (rotation)", "Percent", "Other" }).ToList();
}
