using System;
using System.Collections.Generic;
using System.Linq;

namespace FuelMapTuner.Services;

/// <summary>
/// Fuel-system calculators for tuning: scaling a fuel map when you change injectors or their
/// pressure, duty cycle, injector and fuel-pump sizing, switching to a fuel with a different
/// stoichiometric AFR, airflow / horsepower at a map point, boost conversions, air-density
/// compensation, vehicle speed and the electrical load of ignition and injectors.
///
/// Everything here is arithmetic on numbers the tuner already has.
/// </summary>
public static partial class EfiCalc
{
    /// <summary>Specific gas constant of dry air, J/(kg·K) — pressure in pascals, temperature in kelvin.</summary>
    public const double RDryAir = 287.05;

    /// <summary>Specific gas constant of water vapour, J/(kg·K).</summary>
    public const double RWaterVapor = 461.495;

    /// <summary>Look up a fuel by name or short id (case-insensitive); an empty id gives the first fuel, an unknown one throws.</summary>
    public static Fuel FindFuel(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return Fuels[0];
        }

        // Input is trimmed, lower-cased and stripped of spaces. Ids are compared as stored, so an
        // Id only matches if it is itself lower-case with no spaces. Names are normalised the same
        // way before comparing.
        var key = id.Trim().ToLowerInvariant().Replace(" ", "");
        // With duplicate ids or names, the first fuel in the list wins.
        var found = Fuels.FirstOrDefault(f => f.Id == key || f.Name.ToLowerInvariant().Replace(" ", "") == key);

        return found ?? throw new ArgumentException(
            $"Unknown fuel '{id}'. Use one of: {string.Join(", ", Fuels.Select(f => f.Id))}.");
    }

    /// <summary>
    /// Stoichiometric AFR of a gasoline/ethanol blend. Blending is by volume, stoich is by mass:
    ///   mass fraction of ethanol: m = v·ρE ÷ (v·ρE + (1−v)·ρG)
    ///   stoich = 1 ÷ (m ÷ S_E + (1 − m) ÷ S_G)
    /// </summary>
    public static double BlendStoich(double ethanolPctByVolume)
    {
        // The first entry of Fuels is taken as gasoline here and in BlendDensity.
        var gasoline = Fuels[0];
        var ethanol = FindFuel("e100");
        // Percentages outside 0–100 are clamped, so the result always lies between the two fuels'
        // stoich values.
        var v = Math.Clamp(ethanolPctByVolume, 0, 100) / 100.0;
        var e = v * ethanol.Density;
        var g = (1 - v) * gasoline.Density;
        // Mass fraction of ethanol. At 0% ethanol e is 0, so m is 0 and the result is pure
        // gasoline stoich. At 100%, m is 1. This relies on both densities being above zero.
        var m = e / (e + g);
        return 1 / (m / ethanol.Stoich + (1 - m) / gasoline.Stoich);
    }

    /// <summary>Blend density, mixing gasoline and E100 by volume.</summary>
    public static double BlendDensity(double ethanolPctByVolume)
    {
        var v = Math.Clamp(ethanolPctByVolume, 0, 100) / 100.0;
        return v * FindFuel("e100").Density + (1 - v) * Fuels[0].Density;
    }

    // ------------------------------------------------------------------
    // Injector flow
    // ------------------------------------------------------------------

    /// <summary>
    /// Scale a fuel map for new injectors. The effective flow scales with rated flow × √(pressure
    /// across the injector), and the fuel map is multiplied by the inverse of that change.
    /// </summary>
    /// <param name="oldFlow">Rated flow of the injectors the map was tuned with (cc/min or lb/hr — must be the same on both sides).</param>
    /// <param name="newFlow">Rated flow of the new injectors (same units/test pressure as <paramref name="oldFlow"/>).</param>
    /// <param name="oldPressure">Fuel pressure the map was tuned at (same unit as <paramref name="manifoldGauge"/>); optional if you only want the flow ratio.</param>
    /// <param name="newPressure">Fuel pressure you will run with the new injectors.</param>
    /// <param name="manifoldGauge">Manifold pressure at that operating point, for a non-referenced regulator; the pressure across the injector is then fuel pressure − manifold pressure.</param>
    /// <param name="deadTimeMs">Injector dead time (latency), same for both sets — lets the new pulse width be computed.</param>
    /// <param name="pulseWidthMs">Pulse width to convert (total, includes dead time). Optional.</param>
    public static FlowChangeResult FlowChange(
        double oldFlow, double newFlow,
        double? oldPressure = null, double? newPressure = null,
        double? manifoldGauge = null,
        double? deadTimeMs = null, double? pulseWidthMs = null)
    {
        // Zero or negative flows would make the ratio and its inverse meaningless or infinite.
        if (oldFlow <= 0 || newFlow <= 0)
        {
            throw new ArgumentException("Injector flows must be greater than zero.");
        }

        var caveats = new List<string>();

        var flowFactor = newFlow / oldFlow;

        // Effective flow scales with √ΔP. With no pressure info the factor stays 1
        // and only the rated flows count.
        var pressureFactor = 1.0;
        double? oldDelta = null, newDelta = null;

        // A single pressure can't give a ratio, so supplying only one is rejected rather than
        // silently ignored.
        if (oldPressure.HasValue != newPressure.HasValue)
        {
            throw new ArgumentException("Give both the old and the new fuel pressure, or neither.");
        }

        if (oldPressure.HasValue && newPressure.HasValue)
        {
            // Without a manifold pressure both deltas are the raw fuel pressures, as for a
            // manifold-referenced regulator.
            var baseP = manifoldGauge ?? 0.0;
            oldDelta = oldPressure.Value - baseP;
            newDelta = newPressure.Value - baseP;

            if (oldDelta <= 0 || newDelta <= 0)
            {
                throw new ArgumentException("The pressure across the injector must be above zero (fuel pressure − manifold pressure).");
            }

            // Flow follows √ΔP. For example, going from 43.5 to 58 psi gives √(58 ÷ 43.5) ≈ 1.155.
            pressureFactor = Math.Sqrt(newDelta.Value / oldDelta.Value);

            if (manifoldGauge.HasValue)
            {
                caveats.Add("Non-referenced regulator: ΔP = fuel pressure − manifold pressure, so this answer is only true at that manifold pressure.");
            }
        }

        var totalFactor = flowFactor * pressureFactor;
        // For example, going from 550 to 1000 cc/min at the same pressure gives a flow factor of
        // 1.818 and a fuel multiplier of 0.55, a 45% cut.
        var fuelMultiplier = 1.0 / totalFactor; // more effective flow → less pulse width for the same fuel

        double? pwNew = null;

        if (pulseWidthMs.HasValue)
        {
            var deadMs = deadTimeMs ?? 0;
            var effective = pulseWidthMs.Value - deadMs;
            if (effective < 0)
            {
                caveats.Add("The pulse width is shorter than the dead time — no fuel is flowing at that point.");
            }

            // Only the part of the pulse past the dead time is scaled, and the dead time is added
            // back unchanged. For example, a 5 ms pulse with 1 ms dead time and a multiplier of
            // 0.5 gives 1 + 4 × 0.5 = 3 ms. A pulse shorter than the dead time scales as zero
            // fuel.
            pwNew = deadMs + Math.Max(0, effective) * fuelMultiplier;

            if (deadTimeMs.HasValue)
            {
                caveats.Add("Dead time (latency) doesn't scale with flow; only the effective part of the pulse is rescaled. The new injectors' dead time may differ — use their data sheet.");
            }
        }

        // This caveat is added only when the rated flows actually differ; a pure pressure change
        // skips it.
        if (Math.Abs(flowFactor - 1) > 1e-9)
        {
            caveats.Add("Rated flows must be at the same test pressure and in the same unit (cc/min or lb/hr).");
        }

        caveats.Add("If your ECU has injector-flow / dead-time tables, update those instead of (not as well as) scaling the fuel map.");

        return new FlowChangeResult(
            FlowRatio: totalFactor,
            FlowChangePct: (totalFactor - 1) * 100,
            MapMultiplier: fuelMultiplier,
            MapChangePct: (fuelMultiplier - 1) * 100,
            InjectorRatio: flowFactor,
            PressureRatio: pressureFactor,
            OldDeltaP: oldDelta,
            NewDeltaP: newDelta,
            NewPulseWidthMs: pwNew,
            Notes: caveats.ToArray());
    }

    /// <summary>Injector flow at a different pressure: Q₂ = Q₁ · √(P₂ ÷ P₁).</summary>
    public static double FlowAtPressure(double ratedFlow, double ratedPressure, double actualPressure)
    {
        // Both pressures must be positive to keep the square root real and the divisor non-zero.
        if (ratedPressure <= 0 || actualPressure <= 0)
        {
            throw new ArgumentException("Pressures must be above zero.");
        }

        return ratedFlow * Math.Sqrt(actualPressure / ratedPressure);
    }

    // ------------------------------------------------------------------
    // Pulse width and duty cycle
    // ------------------------------------------------------------------

    /// <summary>Parse an injection mode name (sequential, batch or 2stroke); empty means sequential.</summary>
    public static InjectionMode ParseMode(string s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "sequential" or "seq" or "4stroke" or "4-stroke" or "" => InjectionMode.Sequential,
        "batch-fire" or "batch" or "semi" or "semi-sequential" or "batchfire" => InjectionMode.Batch,
        "2stroke" or "2-stroke" or "twostroke" => InjectionMode.TwoStroke,
        _ => throw new ArgumentException("Unknown injection mode '" + s + "'. Use sequential, batch or 2stroke."),
    };

    /// <summary>One injector event per this many revolutions: 2 for sequential 4-stroke, 1 otherwise.</summary>
    public static double RevsPerInjection(InjectionMode m) => m == InjectionMode.Sequential ? 2 : 1;

    /// <summary>
    /// Injector duty cycle at a given RPM — convert a pulse width to duty (or back):
    /// duty % = pulse width × RPM ÷ (600 × revs per injection).
    /// Pass pulseWidthMs to get duty, or targetDutyPct to get the needed pulse width.
    /// </summary>
    public static DutyResult Duty(double rpm, double? pulseWidthMs, double? targetDutyPct, InjectionMode mode)
    {
        // RPM is a divisor in the period calculation.
        if (rpm <= 0)
        {
            throw new ArgumentException("RPM must be greater than zero.");
        }

        var revsPerInjection = RevsPerInjection(mode);
        // Period of one injector event. For example, at 6000 rpm sequential it is 60000 ÷ 6000 × 2
        // = 20 ms, so a 16 ms pulse is 80% duty.
        var msPerInjection = 60000.0 / rpm * revsPerInjection;

        var pw = pulseWidthMs;
        double? duty = null;

        // When both a pulse width and a target duty are given, the pulse width wins. With neither,
        // both results stay null and no duty caveat is added.
        if (pw is not null)
        {
            duty = pw.Value / msPerInjection * 100;
        }
        else if (targetDutyPct is not null)
        {
            duty = targetDutyPct;
            pw = msPerInjection * targetDutyPct.Value / 100;
        }

        var caveats = new List<string>();
        // A null duty matches neither pattern, so no duty warning is given.
        if (duty is > 100)
        {
            caveats.Add("Over 100% — the injector can't open that long. You need bigger injectors or more fuel pressure.");
        }
        else if (duty is > 85)
        {
            caveats.Add("Above ~85% the injector is close to static and fueling gets hard to control. Most tuners keep the peak under 80–85%.");
        }

        caveats.Add(mode switch
        {
            InjectionMode.Sequential => "Sequential, 4-stroke: one injection every 2 revolutions (DC% = PW × RPM ÷ 1200).",
            InjectionMode.Batch => "Batch / semi-sequential: one injection every revolution (DC% = PW × RPM ÷ 600).",
            _ => "2-stroke: one injection every revolution (DC% = PW × RPM ÷ 600).",
        });

        return new DutyResult(
            Rpm: rpm,
            PulseWidthMs: pw,
            DutyPct: duty,
            CycleTimeMs: msPerInjection,
            MaxPulseWidthMs: msPerInjection,
            Pw80Ms: msPerInjection * 0.80,
            Pw85Ms: msPerInjection * 0.85,
            Pw90Ms: msPerInjection * 0.90,
            Notes: caveats.ToArray());
    }

    // ------------------------------------------------------------------
    // Injector sizing and fuel pump sizing
    // ------------------------------------------------------------------

    /// <summary>
    /// Size new injectors from target power: fuel lb/hr = HP × BSFC (lb/hp·hr), per injector
    /// lb/hr ÷ (injectors × max duty), cc/min = lb/hr × 453.59237 ÷ 60 ÷ density,
    /// and — when the existing injectors' cc/min is given — the HP they can support at that duty.
    /// </summary>
    /// <param name="hp">Target engine horsepower.</param>
    /// <param name="bsfc">Brake-specific fuel consumption, lb/hp·hr.</param>
    /// <param name="injectors">Injector count.</param>
    /// <param name="maxDutyPct">Usable duty ceiling, typically 80–85.</param>
    /// <param name="density">Fuel density, g/cc (kg/L).</param>
    /// <param name="existingCcPerMin">Flow of one existing injector, cc/min — adds the "HP supported" number.</param>
    public static InjectorSizeResult InjectorSize(double hp, double bsfc, int injectors, double maxDutyPct, double density, double? existingCcPerMin = null)
    {
        // Every value here is a divisor or a scale, so zero or negative input is rejected up
        // front.
        if (hp <= 0 || bsfc <= 0 || injectors <= 0 || maxDutyPct <= 0 || density <= 0)
        {
            throw new ArgumentException("HP, BSFC, injector count, duty and density must all be greater than zero.");
        }

        var duty = maxDutyPct / 100.0;
        var fuelLbHr = hp * bsfc;
        // For example, 400 hp × 0.5 = 200 lb/hr of fuel; spread over 8 injectors at 80% duty that
        // is 31.25 lb/hr each.
        var lbHrEach = fuelLbHr / (injectors * duty);
        // At 0.74 g/cc, 31.25 lb/hr is about 31.25 × 453.59237 ÷ 60 ÷ 0.74 ≈ 319 cc/min.
        var ccEach = LbHrToCcMin(lbHrEach, density);

        double? hpSupported = existingCcPerMin is null
            ? null
            : CcMinToLbHr(existingCcPerMin.Value, density) * injectors * duty / bsfc;

        var caveats = new List<string>
        {
            "Flow is at the injector's rated pressure. If you run more pressure, the injector flows more (see the Fuel Pressure tab).",
            "BSFC rough guide (lb/hp·hr), N/A → boosted: gasoline 0.45–0.50 → 0.55–0.65, E85 0.58–0.66 → 0.68–0.85, methanol 0.90–1.10 → 1.05–1.40 (manual §19)."
        };

        return new InjectorSizeResult(lbHrEach, ccEach, fuelLbHr, hpSupported, caveats.ToArray());
    }

    /// <summary>
    /// Fuel pump demand from peak HP and a BSFC: fuel lb/hr = HP × BSFC, kg/hr = lb/hr × 0.45359237,
    /// L/hr = kg/hr ÷ density (kg/L), gal/hr = L/hr ÷ 3.785411784, plus an optional margin.
    /// </summary>
    public static PumpResult FuelPump(double hp, double bsfc, double density, double marginPct)
    {
        if (hp <= 0 || bsfc <= 0 || density <= 0)
        {
            throw new ArgumentException("HP, BSFC and density must be greater than zero.");
        }

        var fuelLbHr = hp * bsfc;        // lb/hr
        var kgHr = fuelLbHr * Units.KgPerLb;
        var lph = kgHr / density;        // kg/hr ÷ kg/L = L/hr
        var gph = lph / Units.LitersPerUsGal;

        // A negative margin is treated as none, so the margin columns are never below the bare
        // demand.
        var m = 1 + Math.Max(0, marginPct) / 100.0;

        return new PumpResult(
            fuelLbHr,
            kgHr,
            lph,
            gph,
            lph * m,
            gph * m,
            new[]
            {
                "Pump flow falls as pressure rises — read the pump's chart at your base fuel pressure PLUS peak boost, at your real system voltage.",
                "Return-style systems also need the pump to cover the fuel the regulator sends back at idle."
            });
    }

    /// <summary>lb/hr to cc/min at a density in g/cc: lb/hr × 453.59237 g/lb ÷ 60 ÷ density.</summary>
    public static double LbHrToCcMin(double lbPerHr, double density) => lbPerHr * Units.GramsPerLb / 60.0 / density;

    /// <summary>cc/min back to lb/hr at a given density.</summary>
    public static double CcMinToLbHr(double ccPerMin, double density) => ccPerMin * density * 60.0 / Units.GramsPerLb;

    /// <summary>
    /// Switch the fuel behind a fuel map at the same lambda: fuel mass per unit of air scales with
    /// S_from ÷ S_to; by volume it also scales with ρ_from ÷ ρ_to, and for a constant injector
    /// flow with √(ρ_from ÷ ρ_to).
    /// </summary>
    /// <param name="fromStoich">Stoichiometric AFR of the old fuel.</param>
    /// <param name="toStoich">Stoichiometric AFR of the new fuel.</param>
    /// <param name="currentAfr">The AFR the tune was set at; optional, used only to give the equivalent AFR on the new fuel.</param>
    public static FuelSwitchResult FuelSwitch(
        double fromStoich, double fromDensity, string fromName,
        double toStoich, double toDensity, string toName,
        double? currentAfr = null)
    {
        // Same lambda means fuel mass scales inversely with stoich. For example, going from 14.7
        // to 9.8 gives 1.5, or 50% more fuel by mass.
        var afrMultiplier = fromStoich / toStoich;                      // fuel mass for the same lambda
        var afrMultiplierVol = afrMultiplier * fromDensity / toDensity; // fuel volume
        // Injector flow scales with √density, so only the square-root part of the density change
        // applies to a fixed injector.
        var afrMultiplierFlow = afrMultiplier * Math.Sqrt(fromDensity / toDensity); // injector flow corrected for density

        // With no AFR given the tune is taken as stoichiometric, lambda 1.
        var lambdaNow = (currentAfr ?? fromStoich) / fromStoich;

        var caveats = new List<string>
        {
            "Lambda stays the same; the AFR number changes. Tune in lambda if your wideband allows it.",
            "Pump E85 is often 51–83% ethanol — measure it (flex sensor or test kit) and use the blend option for a real number.",
            "Cold start, accel enrichment and ignition timing also change with the fuel; this only covers the main fuel map."
        };

        return new FuelSwitchResult(
            fromName,
            toName,
            fromStoich,
            toStoich,
            (afrMultiplier - 1) * 100,
            (afrMultiplierVol - 1) * 100,
            afrMultiplierFlow,
            (afrMultiplierFlow - 1) * 100,
            lambdaNow * toStoich,
            caveats.ToArray());
    }

    /// <summary>
    /// Air and fuel flow at a map point (speed-density): air density from MAP and IAT, volume flow
    /// from displacement × RPM × VE (a four-stroke fills once every two revolutions), fuel lb/hr =
    /// air lb/min × 60 ÷ AFR, and a horsepower estimate of fuel lb/hr ÷ BSFC.
    /// </summary>
    public static AirflowResult Airflow(double displacementL, double rpm, double vePct, double mapKpaAbs, double iatC, double afr, double bsfc, double fuelDensity, bool twoStroke = false)
    {
        if (displacementL <= 0 || rpm <= 0 || vePct <= 0 || mapKpaAbs <= 0 || afr <= 0 || bsfc <= 0)
        {
            throw new ArgumentException("Displacement, RPM, VE, MAP, AFR and BSFC must be greater than zero.");
        }

        var tempK = iatC + 273.15;
        // Rejects temperatures at or below absolute zero, which would zero or flip the density
        // divisor.
        if (tempK <= 0)
        {
            throw new ArgumentException("Intake temperature is below absolute zero.");
        }

        // Ideal gas law. For example, 100 kPa at 25 °C gives 100000 ÷ (287.05 × 298.15) ≈ 1.168
        // kg/m³.
        var densityKgM3 = mapKpaAbs * 1000 / (RDryAir * tempK);

        // Swept volume per second × VE.
        var airM3PerS = displacementL / 1000 * rpm / 60 / (twoStroke ? 1 : 2) * vePct / 100;
        var airGPerS = airM3PerS * densityKgM3 * 1000;
        var airLbPerMin = airGPerS * 60 / Units.GramsPerLb;
        var cfmAtIntake = airM3PerS * 2118.88; // m³/s → ft³/min

        var fuelLbPerHr = airLbPerMin * 60 / afr;

        return new AirflowResult(
            densityKgM3,
            airGPerS,
            airLbPerMin,
            cfmAtIntake,
            fuelLbPerHr,
            LbHrToCcMin(fuelLbPerHr, fuelDensity),
            fuelLbPerHr / bsfc,
            new[]
            {
                "CFM is at intake-manifold conditions (not standard air).",
                "HP is an estimate (fuel flow ÷ BSFC). Rule of thumb: about 10 hp per lb/min of air on gasoline.",
                "Use MAP and VE from the same point on the map; at WOT on an N/A engine MAP ≈ barometric pressure."
            });
    }

    /// <summary>
    /// Barometric pressure (kPa, absolute) for the given altitude (m above sea level),
    /// using the ISA barometric formula P = 101.325·(1 − 2.25577e-5·H)^5.25588.
    /// </summary>
    public static double BaroAtAltitudeKpa(double altitudeM) => UnitConversion.StandardBaroKPa * Math.Pow(1 - 2.25577e-5 * altitudeM, 5.25588);

    /// <summary>
    /// Boost as absolute and gauge pressure plus the pressure ratio:
    /// absolute = gauge + barometric; gauge = absolute − barometric; ratio = absolute ÷ barometric.
    /// </summary>
    /// <param name="pressureKpa">The pressure value — absolute or gauge, whichever the tuner has.</param>
    /// <param name="isAbsolute">True if <paramref name="pressureKpa"/> is absolute; false if it's gauge.</param>
    /// <param name="baroKpa">Station barometric pressure, kPa absolute.</param>
    public static BoostResult Boost(double pressureKpa, bool isAbsolute, double baroKpa)
    {
        if (baroKpa <= 0)
        {
            throw new ArgumentException("Barometric pressure must be above zero.");
        }

        // Gauge input is converted to absolute first, so both outputs come from one value. For
        // example, 100 kPa gauge at 100 kPa baro is 200 kPa absolute, a ratio of 2.0.
        var absoluteKpa = isAbsolute ? pressureKpa : pressureKpa + baroKpa;
        var gaugeKpa = absoluteKpa - baroKpa;
        var ratio = absoluteKpa / baroKpa;

        return new BoostResult(
            BaroKpa: baroKpa,
            AbsoluteKpa: absoluteKpa,
            GaugeKpa: gaugeKpa,
            PressureRatio: ratio,
            Notes: new[]
            {
                "Pressure ratio ignores intake/intercooler losses; real compressor PR is a little higher.",
                "A MAP sensor reads absolute pressure. Boost gauges read gauge pressure (above the local barometer)."
            });
    }

    // ------------------------------------------------------------------
    // Air density
    // ------------------------------------------------------------------

    /// <summary>Saturation vapour pressure of water, kPa, for a temperature in °C.</summary>
    public static double SaturationVaporKpa(double tC)
    {
        // kPa = 0.61121 · exp((18.678 − T/234.5) · T / (257.14 + T)) — T in °C
        return 0.61121 * Math.Exp((18.678 - tC / 234.5) * (tC / (257.14 + tC)));
    }

    /// <summary>
    /// Density altitude in metres via the ISA troposphere inversion — the altitude at which the ISA
    /// standard day has this air density: H = (1 − (ρ/ρ₀)^(1/(n−1))) ÷ a, with ρ₀ = 1.225 kg/m³,
    /// a = 2.25577e-5 /m, n = 5.25588.
    /// </summary>
    public static double DensityAltitudeM(double rhoKgM3)
    {
        const double rho0 = 1.225, alpha = 2.25577e-5, n = 5.25588;
        // The ISA pressure formula inverted for density, with exponent 1 ÷ (n − 1). At 1.225 kg/m³
        // this gives 0 m, and lower densities give positive altitudes.
        return (1 - Math.Pow(rhoKgM3 / rho0, 1 / (n - 1))) / alpha;
    }

    /// <summary>
    /// Air condition from temperature, pressure and humidity: moist-air density with the ideal gas law
    /// (kg/m³ = kPa·1000 ÷ (287.05·T_K) for dry air plus kPa_vapour·1000 ÷ (461.495·T_K) for vapour)
    /// and the ISA density altitude.
    /// </summary>
    public static AirCondition Air(double tempC, double baroKpa, double humidityPct = 0)
    {
        // The temperature range is enforced before the saturation formula and the kelvin divisor
        // are used.
        if (tempC is < -60 or > 150)
        {
            throw new ArgumentException("Air temperature must be between −60 and 150 °C (−76 and 302 °F).");
        }

        if (baroKpa <= 0)
        {
            throw new ArgumentException("Barometric pressure must be above zero.");
        }

        if (humidityPct is < 0 or > 100)
        {
            throw new ArgumentException("Relative humidity must be 0–100%.");
        }

        var tempK = tempC + 273.15;
        // Vapour pressure is capped at the barometric pressure, so the dry-air pressure never goes
        // negative.
        var vapourKpa = Math.Min(humidityPct / 100 * SaturationVaporKpa(tempC), baroKpa);
        var dryKpa = baroKpa - vapourKpa;
        var dryDensity = dryKpa * 1000 / (RDryAir * tempK);
        var totalDensity = dryDensity + vapourKpa * 1000 / (RWaterVapor * tempK);

        return new AirCondition(
            TempC: tempC,
            BaroKpa: baroKpa,
            HumidityPct: humidityPct,
            VaporKpa: vapourKpa,
            DryAirKpa: dryKpa,
            DensityKgM3: totalDensity,
            DryAirDensityKgM3: dryDensity,
            DensityAltitudeM: DensityAltitudeM(totalDensity));
    }

    /// <summary>
    /// Air-density change between a reference tune and the current air. Fuel mass for the same
    /// lambda scales with the density of the dry (oxygen-carrying) air, T_ref·P_dry ÷ (T·P_dry,ref):
    /// denser than the reference → more fuel (lean if uncorrected); thinner → less fuel (rich).
    /// </summary>
    /// <param name="refTempC">Reference air temperature the tune was built at (°C).</param>
    /// <param name="refBaroKpa">Reference barometric pressure (kPa).</param>
    /// <param name="tempC">Current air temperature (°C, IAT).</param>
    /// <param name="baroKpa">Current barometric pressure (kPa).</param>
    /// <param name="refHumidityPct">Reference relative humidity (%).</param>
    /// <param name="humidityPct">Current relative humidity (%).</param>
    /// <param name="pctOfTheory">Share of the theoretical correction to apply, 0–150 %.</param>
    /// <param name="referenceLambda">Reference mixture, optional; if given, it is also scaled for the new air.</param>
    public static AirDensityResult AirDensity(
        double refTempC, double refBaroKpa,
        double tempC, double baroKpa,
        double refHumidityPct = 0, double humidityPct = 0,
        double pctOfTheory = 100,
        double? referenceLambda = null)
    {
        // SAE J1349 power correction factor (1.0 at 99 kPa dry air, 25 °C).
        double Cf(AirCondition l) => 1.18 * (99 / l.DryAirKpa) * Math.Sqrt((l.TempC + 273.15) / 298.0) - 0.18;

        if (pctOfTheory is < 0 or > 150)
        {
            throw new ArgumentException("% of theory must be 0–150.");
        }

        // A null reference lambda passes this check and simply yields a null scaled lambda.
        if (referenceLambda is <= 0)
        {
            throw new ArgumentException("The reference mixture must be greater than zero.");
        }

        // Air() does the range checks for both conditions, so invalid temperatures, pressures or
        // humidities throw from there.
        var reference = Air(refTempC, refBaroKpa, refHumidityPct);
        var current = Air(tempC, baroKpa, humidityPct);

        var tempRatio = (refTempC + 273.15) / (tempC + 273.15);          // density change from temperature alone
        var baroRatio = baroKpa / refBaroKpa;                             // density change from barometric pressure alone
        var dryRatio = current.DryAirKpa / current.BaroKpa
                       / (reference.DryAirKpa / reference.BaroKpa);       // dry-air share of the pressure
        // Only this ratio drives the fuel multiplier. The temperature, barometric and dry-share
        // ratios are reported for display only.
        var chemistryRatio = current.DryAirDensityKgM3 / reference.DryAirDensityKgM3; // dry-air density ratio — the fuel ratio for the same lambda

        // Partial correction scales only the deviation from 1. For example, a ratio of 1.10 at 70%
        // of theory gives 1.07.
        var appliedMultiplier = 1 + (chemistryRatio - 1) * pctOfTheory / 100;
        var theoryChangePct = (chemistryRatio - 1) * 100;
        var appliedChangePct = (appliedMultiplier - 1) * 100;
        // The ratio of reference to current correction factors gives the power change in the
        // current air.
        var powerChangePct = (Cf(reference) / Cf(current) - 1) * 100;

        var caveats = new List<string>();
        // Changes under 0.05% get no lean/rich warning.
        if (Math.Abs(theoryChangePct) >= 0.05)
        {
            caveats.Add(chemistryRatio > 1
                ? $"Denser air than the reference: the engine needs {Fmt(theoryChangePct, 3)}% MORE fuel. With no correction it runs about {Fmt(theoryChangePct, 3)}% LEAN — the dangerous direction under load. Make sure the comp tables cover this."
                : $"Thinner air than the reference: the engine needs {Fmt(-theoryChangePct, 3)}% LESS fuel. With no correction it runs about {Fmt(-theoryChangePct, 3)}% RICH — safe, but it loses power and can foul plugs.");
        }

        if (Math.Abs(theoryChangePct) >= 10)
        {
            caveats.Add("That's a big change (10% or more). Check that your ECU's comp tables reach this far, and confirm with a wideband before running hard.");
        }

        if (tempC >= 50)
        {
            caveats.Add("Hot intake air (50 °C / 122 °F or more) raises knock risk — consider less ignition timing (an IAT timing trim) and check for heat soak: where is the IAT sensor, and is the intercooler doing its job?");
        }

        if (tempC <= 0)
        {
            caveats.Add("Cold, dense air (0 °C / 32 °F or below) needs more fuel — a lean risk if the IAT comp doesn't reach this low. Cold-start and warm-up enrichment are separate from this.");
        }

        // This is an else-if chain. Out-of-range pressures on either side suppress the
        // low-barometer note, and that note looks only at the current pressure.
        if (baroKpa < 40 || refBaroKpa < 40)
        {
            caveats.Add("A barometric pressure under 40 kPa is not a real place to drive — check the unit (psi entered as kPa?) or that a gauge value wasn't used.");
        }
        else if (baroKpa > 110 || refBaroKpa > 110)
        {
            caveats.Add("A barometric pressure over 110 kPa is higher than any weather — is that a boost or MAP reading? Use the barometer (engine-off MAP) value.");
        }
        else if (baroKpa < 85)
        {
            caveats.Add($"Low barometer ({Fmt(baroKpa, 3)} kPa ≈ {Fmt(PressureAltitudeM(baroKpa) / 0.3048, 3)} ft of altitude): an N/A engine loses power; a turbo needs a higher pressure ratio (more shaft speed) for the same boost.");
        }

        if (humidityPct >= 70 && tempC >= 30)
        {
            caveats.Add("Hot and humid: water vapour displaces oxygen, so the engine needs a little less fuel than dry air would suggest — included above.");
        }

        // Both 0% and 100% or more are excluded, so the note appears only for partial correction.
        if (pctOfTheory is < 100 and > 0)
        {
            caveats.Add($"Using {Fmt(pctOfTheory, 3)}% of the theoretical correction: ×{Fmt(appliedMultiplier, 4)} instead of ×{Fmt(chemistryRatio, 4)}.");
        }

        var notes = new List<string>
        {
            "Fuel for the same lambda scales with the density of the dry (oxygen-carrying) air: (P_dry ÷ P_dry,ref) × (T_ref ÷ T), temperatures in kelvin (°C + 273.15).",
            "Check your ECU first. Speed-density (MAP-based) ECUs read manifold pressure already, and most also correct for IAT with this same ideal-gas math — the base map is then normalized, so a comp table is only a trim for what the math misses (a few %). Don't correct twice.",
            "Alpha-N / TPS-based fuel can't see air density: it needs both an IAT and a baro comp table — baro at ~100% of theory, IAT at ~70–100%.",
            "MAF ECUs measure air mass directly; no density correction should be needed. If fueling drifts with air temp, suspect the MAF calibration or heat soak.",
            "The real charge temperature sits between IAT and coolant temperature at low airflow (the intake heats the air), so many tunes use 60–80% of theory on IAT comp at idle and cruise and closer to 100% at wide-open throttle.",
            "Use station (actual) pressure — a weather report's barometer is corrected to sea level. The ECU's baro sensor, or MAP with the engine off, is the real value.",
            "Power change is the SAE J1349 correction-factor ratio for a naturally-aspirated engine; a turbo with boost control partly makes up for thin air."
        };

        return new AirDensityResult(
            reference,
            current,
            tempRatio,
            baroRatio,
            dryRatio,
            chemistryRatio,
            chemistryRatio,
            theoryChangePct,
            pctOfTheory,
            appliedMultiplier,
            appliedChangePct,
            theoryChangePct,
            referenceLambda,
            referenceLambda * chemistryRatio,
            powerChangePct,
            caveats.ToArray(),
            notes.ToArray());
    }

    /// <summary>Pressure altitude in metres from station pressure (ISA).</summary>
    public static double PressureAltitudeM(double baroKpa) => (1 - Math.Pow(baroKpa / UnitConversion.StandardBaroKPa, 0.1902630958088845)) / 2.25577e-05;

    /// <summary>
    /// IAT comp table: the air-density fuel correction at each temperature against the reference,
    /// at the reference barometric pressure and humidity.
    /// </summary>
    /// <param name="refTempC">Reference air temperature (°C).</param>
    /// <param name="refBaroKpa">Reference barometric pressure (kPa).</param>
    /// <param name="tempsC">Temperatures to tabulate (°C).</param>
    /// <param name="pctOfTheory">Share of the theoretical correction per row, 0–150 %.</param>
    /// <param name="refHumidityPct">Reference humidity %.</param>
    public static IReadOnlyList<AirCompRow> IatCompTable(double refTempC, double refBaroKpa, IEnumerable<double> tempsC, double pctOfTheory = 100, double refHumidityPct = 0)
    {
        return tempsC.Select(t =>
        {
            // Baro and humidity are the same on both sides, so only temperature varies across
            // rows. Each row throws if its temperature is outside Air()'s range.
            var r = AirDensity(refTempC, refBaroKpa, t, refBaroKpa, refHumidityPct, refHumidityPct, pctOfTheory);
            return new AirCompRow(t, r.FuelMultiplier, r.AppliedMultiplier, r.AppliedChangePct);
        }).ToList();
    }

    /// <summary>
    /// Barometric comp table: the air-density fuel correction at each pressure against the reference,
    /// at the reference temperature and humidity.
    /// </summary>
    /// <param name="refTempC">Reference air temperature (°C).</param>
    /// <param name="refBaroKpa">Reference barometric pressure (kPa).</param>
    /// <param name="baroKpa">Barometric pressures to tabulate (kPa).</param>
    /// <param name="pctOfTheory">Share of the theoretical correction per row, 0–150 %.</param>
    /// <param name="refHumidityPct">Reference humidity %.</param>
    public static IReadOnlyList<AirCompRow> BaroCompTable(double refTempC, double refBaroKpa, IEnumerable<double> baroKpa, double pctOfTheory = 100, double refHumidityPct = 0)
    {
        return baroKpa.Select(p =>
        {
            // Temperature and humidity are held at the reference, so only pressure varies across
            // rows. A pressure of zero or below throws.
            var r = AirDensity(refTempC, refBaroKpa, refTempC, p, refHumidityPct, refHumidityPct, pctOfTheory);
            return new AirCompRow(p, r.FuelMultiplier, r.AppliedMultiplier, r.AppliedChangePct);
        }).ToList();
    }

    // ------------------------------------------------------------------
    // Vehicle speed from RPM, gear and tire size
    // ------------------------------------------------------------------

    /// <summary>
    /// Tire diameter (in) from a size — either a bare inch value ("26.0", "26") or a metric/P-metric
    /// tire size ("245/40R18", "P245/40R18"): rim diameter + 2 × width (mm) × aspect % ÷ 25.4.
    /// </summary>
    public static double ParseTireDiameterIn(string spec)
    {
        var s = (spec ?? "").Trim();
        // A plain positive number is taken as the diameter in inches. Zero or a negative number
        // falls through to the tire-size pattern and fails there.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var diameter) && diameter > 0)
        {
            return diameter;
        }

        // The groups are width (mm), aspect (%) and rim (in). Any letter prefix such as P, and the
        // construction letters such as R or ZR, are skipped.
        var m = System.Text.RegularExpressions.Regex.Match(
            s, @"^\s*[A-Za-z]*\s*(\d{2,3})\s*/\s*(\d{2,3})\s*[A-Za-z\-]*\s*(\d{2}(?:\.\d)?)\s*$");
        if (!m.Success)
        {
            throw new ArgumentException("Can't read tire size '" + spec + "'. Use a diameter in inches (e.g. 26.0) or a metric size (e.g. 245/40R18).");
        }

        var width = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var aspect = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        // For example, 245/40R18 gives 18 + 2 × 245 × 40 ÷ 100 ÷ 25.4 ≈ 25.72 in.
        var rimIn = double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

        // width mm × profile % = sidewall mm; × 2 sides; ÷ 25.4 → inches; + rim diameter.
        return rimIn + 2 * width * aspect / 100.0 / 25.4;
    }

    /// <summary>
    /// Vehicle speed from engine RPM and the drivetrain ratios (gear × final drive × primary reduction),
    /// and optionally the RPM needed for a target speed.
    /// </summary>
    /// <param name="rpm">Engine speed, rev/min.</param>
    /// <param name="gearRatio">Transmission gear ratio.</param>
    /// <param name="finalRatio">Axle/differential ratio.</param>
    /// <param name="primaryRatio">Transfer-case / primary drive ratio (1.00 if none).</param>
    /// <param name="tireDiameterIn">Overall tire diameter in inches (see <see cref="ParseTireDiameterIn(string)"/>).</param>
    /// <param name="targetMph">Speed to solve RPM for, mph.</param>
    public static SpeedResult Speed(double rpm, double gearRatio, double finalRatio, double primaryRatio, double tireDiameterIn, double? targetMph = null)
    {
        // RPM itself is not checked; zero gives 0 mph and a negative RPM gives a negative speed.
        if (gearRatio <= 0 || finalRatio <= 0 || primaryRatio <= 0 || tireDiameterIn <= 0)
        {
            throw new ArgumentException("Ratios and tire diameter must be greater than zero.");
        }

        var totalRatio = gearRatio * finalRatio * primaryRatio;
        // For example, 3000 rpm through a total ratio of 3.0 on a 26 in tire: 1000 wheel rpm × π ×
        // 26 × 60 ÷ 63360 ≈ 77.3 mph.
        var mph = rpm / totalRatio * Math.PI * tireDiameterIn * 60 / 63360.0; // in/rev × 60 min/hr ÷ 63360 in/mile
        // The same formula solved for RPM at the target speed.
        double? rpmForTarget = targetMph is null
            ? null
            : targetMph.Value * 63360.0 / 60 / (Math.PI * tireDiameterIn) * totalRatio;

        return new SpeedResult(tireDiameterIn, totalRatio, mph, mph * 1.609344, rpmForTarget, targetMph);
    }

    // ------------------------------------------------------------------
    // Ignition and electrical load
    // ------------------------------------------------------------------

    /// <summary>Parse an ignition type name (cop, wasted, distributor or 2stroke); empty means coil-on-plug.</summary>
    public static SparkMode ParseSparkMode(string s) => (s ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "") switch
    {
        "cop" or "coilonplug" or "individual" or "coilnearplug" or "" => SparkMode.CoilOnPlug,
        "wasted" or "wastedspark" or "ws" => SparkMode.WastedSpark,
        "singlecoil" or "distributor" or "dist" => SparkMode.Distributor,
        "2stroke" or "twostroke" => SparkMode.TwoStroke,
        _ => throw new ArgumentException("Unknown ignition type '" + s + "'. Use cop, wasted, distributor or 2stroke."),
    };

    /// <summary>Number of coils fitted: one per cylinder, one per 2 cylinders (rounded up) for wasted spark, 1 for a distributor.</summary>
    public static int CoilCount(SparkMode m, int cylinders) => m switch
    {
        SparkMode.WastedSpark => Math.Max(1, (cylinders + 1) / 2),
        SparkMode.Distributor => 1,
        _ => Math.Max(1, cylinders),
    };

    /// <summary>
    /// Sparks each coil fires per crankshaft revolution: 0.5 for coil-on-plug, 1 for wasted spark
    /// (each coil fires on compression and on exhaust), cylinders ÷ 2 for a distributor (one coil
    /// fires every cylinder), 1 for 2-stroke.
    /// </summary>
    public static double SparksPerCoilPerRev(SparkMode m, int cylinders) => m switch
    {
        SparkMode.CoilOnPlug => 0.5,
        SparkMode.WastedSpark => 1.0,
        SparkMode.Distributor => Math.Max(1, cylinders) / 2.0,
        _ => 1.0,
    };

    /// <summary>
    /// Average fan current (A): the full current when on, 0 when off, or — when the state
    /// isn't given — peak current × duty ÷ 100.
    /// </summary>
    public static double FanAvgAmps(ElectricalSpec s, bool? fanOn = null)
    {
        if (fanOn is null)
        {
            // Duty is clamped to 0–100, so the average never exceeds the fan's full current.
            return s.FanAmps * Math.Clamp(s.FanDutyPct, 0, 100) / 100.0;
        }

        return fanOn.Value ? s.FanAmps : 0;
    }

    /// <summary>Average coil current while dwelling: half the given current when it is a peak value.</summary>
    public static double CoilAvgAmps(ElectricalSpec s) => s.CoilAmpsIsPeak ? s.CoilAmps / 2.0 : s.CoilAmps;

    /// <summary>
    /// One operating point of the electrical budget. Ignition: dwell fraction = min(1, dwell ÷ ms per
    /// coil firing), average coil current × fraction × coil count. Injectors: duty from the pulse width
    /// (clamped to 100%), average current from V ÷ Ω or the peak-and-hold currents over the injection
    /// period, × injector count. Total: ignition + injectors + fan + other. Watts = total amps × volts.
    /// </summary>
    /// <param name="rpm">Engine speed.</param>
    /// <param name="volts">System volts; default <c>s.Volts</c>.</param>
    /// <param name="injPulseMs">Injector pulse width (ms) at this point; takes precedence over <paramref name="injDutyPct"/> and the spec's values.</param>
    /// <param name="fanOn">True/false = fan on/off; null = fan duty from <paramref name="fanDutyPct"/> or the spec.</param>
    /// <param name="dwellMs">Coil dwell (ms) in place of the spec's.</param>
    /// <param name="injDutyPct">Injector duty (%) at this point, used when no pulse width is given.</param>
    /// <param name="fanDutyPct">Fan duty (%) in place of the spec's, used when <paramref name="fanOn"/> is null.</param>
    public static ElectricalRow ElectricalAt(
        ElectricalSpec s,
        double rpm,
        double? volts = null,
        double? injPulseMs = null,
        bool? fanOn = null,
        double? dwellMs = null,
        double? injDutyPct = null,
        double? fanDutyPct = null)
    {
        var v = volts ?? s.Volts;

        // An explicit fanOn wins. Otherwise a fanDutyPct override is used, and with neither,
        // FanAvgAmps applies the spec's duty. Duty is clamped to 0–100 either way.
        var fan = fanOn is not null || fanDutyPct is null
            ? FanAvgAmps(s, fanOn)
            : s.FanAmps * Math.Clamp(fanDutyPct.Value, 0, 100) / 100.0;

        var dwell = dwellMs ?? s.DwellMs;

        // Checked before any division by rpm. A stopped engine reports an infinite firing period
        // and zero ignition and injector current.
        if (rpm <= 0)
        {
            // Stopped engine: no ignition, no fuel — only fan + other.
            return new ElectricalRow(rpm, double.PositiveInfinity, 0, 0, 0, 0, 0, 0, fan, s.OtherAmps, fan + s.OtherAmps, (fan + s.OtherAmps) * v, false);
        }

        // Ignition
        var coils = CoilCount(s.Spark, s.Cylinders);
        var sparksPerCoilPerRev = SparksPerCoilPerRev(s.Spark, s.Cylinders);
        // Time between firings of one coil. For example, at 6000 rpm on coil-on-plug (0.5 sparks
        // per coil per revolution) this is 60000 ÷ 6000 ÷ 0.5 = 20 ms.
        var msPerCoilFiring = 60000.0 / rpm / sparksPerCoilPerRev;
        // Flags dwell that fills the whole firing period, so the coil never gets a rest between
        // sparks. It is reported as-is, and the fraction below is capped separately.
        var overlap = dwell >= msPerCoilFiring;
        // A negative dwell counts as 0 and the fraction is capped at 1, so the coil current can
        // never exceed its on-current. For example, 3 ms of dwell in a 20 ms period gives 0.15.
        var dwellFraction = Math.Min(1.0, Math.Max(0.0, dwell) / msPerCoilFiring);
        var coilAvg = CoilAvgAmps(s) * dwellFraction; // avg per coil
        var ignitionTotal = coilAvg * coils;

        // Injectors
        double dutyPct = 0, injAvg = 0;
        // With no injectors the injector fields stay 0 and no injection period is computed.
        if (s.Injectors > 0)
        {
            var revsPerInjection = RevsPerInjection(s.Injection);
            var msPerInjection = 60000.0 / rpm * revsPerInjection;

            double pw;
            // Precedence is: the pulse width argument, then the duty argument, then the spec's
            // pulse width, then the spec's duty. With none of them, the injectors draw nothing.
            if (injPulseMs is not null) { pw = injPulseMs.Value; }
            else if (injDutyPct is not null) { pw = msPerInjection * injDutyPct.Value / 100.0; }
            else if (s.InjPulseMs is not null) { pw = s.InjPulseMs.Value; }
            else if (s.InjDutyPct is not null) { pw = msPerInjection * s.InjDutyPct.Value / 100.0; }
            else { pw = 0; }

            // Clamped so a pulse longer than the injection period counts as 100% duty and a
            // negative one as 0. This keeps dutyPct within 0–100.
            pw = Math.Clamp(pw, 0, msPerInjection); // 100% duty cap

            dutyPct = pw / msPerInjection * 100.0;

            if (s.InjOhms is { } ohms && ohms > 0)
            {
                // Saturated injector: the current while open is V ÷ Ω, averaged over the period.
                // For example, 14 V ÷ 12 Ω × 5 ÷ 20 ≈ 0.29 A.
                injAvg = v / ohms * pw / msPerInjection; // V/Ω while open × share of the period open
            }
            else
            {
                // Peak-and-hold: the peak current flows for the first InjPeakMs of the pulse and
                // the hold current for the rest. For example, 4 A peak for 1 ms, 1 A hold and a 5
                // ms pulse in a 20 ms period give (4·1 + 1·4) ÷ 20 = 0.4 A.
                injAvg = (s.InjPeakAmps * Math.Min(s.InjPeakMs, pw) + s.InjHoldAmps * Math.Max(0, pw - s.InjPeakMs)) / msPerInjection;
            }
        }

        var total = ignitionTotal + injAvg * s.Injectors + fan + s.OtherAmps;
        return new ElectricalRow(rpm, msPerCoilFiring, dwellFraction * 100, coilAvg, ignitionTotal, dutyPct, injAvg, injAvg * s.Injectors, fan, s.OtherAmps, total, total * v, overlap);
    }
}
