using System.Globalization;
using System.Text;
using FuelMapTuner.Models;

namespace FuelMapTuner.Services;

/// <summary>Estimates horsepower and torque from a tune log.
/// Per cycle an injector delivers flow × (pulse width − dead time), so dividing that fuel flow by BSFC
/// gives the power the engine made. The numbers are estimates; check them against a dyno.</summary>
public static class PowerTorque
{
    // One horsepower is 745.7 W; one lb-ft is 1.356 N·m.
    public const double HpToKw = 0.7457, LbftToNm = 1.355818;

    // SAE J1349 correction factor to the reference day: 99 kPa dry air at 25 °C.
    // corrected power = observed power × factor.
    // Pressure in kPa, intake air temperature in °C, relative humidity in %.
    public static double SaeJ1349(double baroKpa, double airTempC, double humidityPct)
    {
        // Vapour pressure of the water in the air (kPa)
        double pv = Math.Clamp(humidityPct, 0, 100) / 100.0 * EfiCalc.SaturationVaporKpa(airTempC);
        // Dry-air pressure (kPa)
        double dry = Math.Max(1.0, baroKpa - pv);
        // The factor is 1 at 99 kPa dry air and 25 °C; thinner or hotter air raises it above 1.
        return 1.18 * (99.0 / dry) * Math.Sqrt((airTempC + 273.15) / 298.15) - 0.18;
    }

    // BSFC = fuel flow ÷ power (lb/hp·hr). Typical ranges per fuel: naturally aspirated, supercharged, turbocharged.
    public static (double min, double max) TypicalBsfc(string fuelId, Induction induction) => (fuelId ?? "").ToLowerInvariant() switch
    {
        "e10" => ((0.46, 0.52), (0.57, 0.67), (0.57, 0.64)),
        "e85" => ((0.58, 0.66), (0.70, 0.85), (0.68, 0.80)),
        "e100" => ((0.62, 0.70), (0.75, 0.90), (0.72, 0.85)),
        "methanol" => ((0.9, 1.1), (1.1, 1.4), (1.05, 1.35)),
        _ => ((0.45, 0.50), (0.55, 0.65), (0.55, 0.62)),
    } switch { var b when induction == Induction.Turbocharged => b.Item3, var b when induction == Induction.Supercharged => b.Item2, var b => b.Item1 };

    public static double TypicalBsfcMid(string fuelId, Induction induction)
    {
        var (lo, hi) = TypicalBsfc(fuelId, induction);
        // Midpoint of the typical range, rounded to three places. Example: 0.46 and 0.52 give
        // 0.49.
        return Math.Round((lo + hi) / 2.0, 3);
    }

    public static IEnumerable<EfiCalc.Fuel> Fuels => EfiCalc.Fuels.Where(f => f.Id != "diesel");

    // One log row: the channels the estimate reads.
    public sealed record Sample(double Time, double Rpm, double? Tps, double? PriPwMs, double? PriDutyPct,
        double? SecPwMs, double? SecDutyPct, double? Lambda, double? LambdaTarget, double? FuelPressPsi,
        double? MapKpa = null, double? BaroKpa = null, double? IatC = null);

    // Injector flow in lb/hr; any other unit is taken as cc/min and converted with the fuel's density.
    public static double InjectorLbHr(double flow, string unit, double density) =>
        string.Equals(unit, "lb/hr", StringComparison.OrdinalIgnoreCase) ? flow : flow * 60.0 * density / 453.592;

    public static Result Run(IReadOnlyList<Sample> rows, PowerTorqueSettings s, bool usePriDuty, bool useSecDuty)
    {
        var notes = new List<string>();
        // Every failure keeps the total row count and any notes collected so far, with Error set
        // to the reason.
        Result Fail(string why) => new(new(), new(), 0, rows.Count, 0, 0, 0, 0, 0, 0, false, 1, "", notes, why);

        if (s.PrimaryCount <= 0 || s.PrimaryFlow <= 0) return Fail("Enter the primary injectors' flow and how many there are (3  Injectors).");
        if (s.Staged && (s.SecondaryCount <= 0 || s.SecondaryFlow <= 0))
            return Fail("Enter the secondary injectors' flow and how many there are, or untick Staged injection.");
        if (s.Bsfc <= 0) return Fail("Enter a BSFC above 0 (2  Engine & fuel).");
        if (s.RatedPressurePsi <= 0) return Fail("Enter the fuel pressure the injector flow is rated at (3  Injectors): usually 3 bar (43.5 psi).");
        if (rows.Count == 0) return Fail("The log has no rows.");

        var fuel = EfiCalc.FindFuel(s.Fuel);
        var flowPri = InjectorLbHr(s.PrimaryFlow, s.FlowUnit, fuel.Density);
        var flowSec = s.Staged ? InjectorLbHr(s.SecondaryFlow, s.FlowUnit, fuel.Density) : 0;

        // perMin is milliseconds per minute divided by injections per rev: 60000 when the injector
        // fires every revolution, 120000 when once per two-revolution cycle.
        double perMin = s.FiresEveryRev ? 60000.0 : 120000.0, step = s.RpmStep > 0 ? s.RpmStep : 250;
        bool hasTps = rows.Any(r => r.Tps != null);
        bool hasPressure = rows.Any(r => r.FuelPressPsi is > 0);
        // Manifold-referenced rail: the gauge is relative to the boost, so the true pressure diff is gauge − boost (absolute MAP − absolute baro).
        bool boostRef = s.Induction != Induction.NaturallyAspirated;
        bool hasBaro = rows.Any(r => r.BaroKpa != null && r.BaroKpa >= 50);
        bool hasIat = rows.Any(r => r.IatC != null);

        // The log's logged baro/IAT win; the manual values fill the gaps. A logged baro below 50 kPa counts as a gap.
        double entBaroKpa = UnitConversion.Convert(s.Baro, s.BaroUnit, "kPa");
        double entIatC = UnitConversion.Convert(s.AirTemp, s.AirTempUnit, "C");
        bool sae = s.SaeCorrection;
        if (sae && !hasBaro && entBaroKpa < 50)
            return Fail("The log has no barometric pressure: enter it for the SAE correction (5  Weather correction), or untick the correction.");
        if (sae && !hasIat && (entIatC < -60 || entIatC > 150))
            return Fail("Enter an air temperature between −76 and 302 °F (−60 and 150 °C) for the SAE correction.");

        // No log pressure column: the running pressure entered here feeds every row.
        if (!hasPressure && s.RunningPressurePsi <= 0)
            return Fail("The log has no fuel pressure: enter the running fuel pressure (3  Injectors).");

        bool hasLambda = rows.Any(r => r.Lambda is > 0);
        bool logTarget = s.UseLogTarget && rows.Any(r => r.LambdaTarget is > 0.5);

        var sampled = new List<(double rpm, double hp, double torque, double dutyPct, double? dutySec, double? lambda)>();
        int skippedPart = 0, skippedRpm = 0, skippedNoFlow = 0, refIdx = 0;
        double maxDuty = 0, psiSum = 0, saeSum = 0, baroSum = 0, iatSum = 0;
        int nSae = 0;

        // One injection = one (pulse − deadtime), divided over the rev's injections: per rev on a wasted-spark engine, per cycle on a sequential one.
        double? Duty(double? pw, double? dutyPct, bool useDuty, double dead, double rpm)
        {
            // A logged duty is a percentage; a missing value returns null so the row is counted as
            // having no injector value.
            if (useDuty) return dutyPct is { } d ? Math.Clamp(d / 100.0, 0, 1) : null;
            // Duty from pulse width: (pw − dead) ms per injection × injections per minute.
            // Example: 10 ms pulse, 1 ms dead, 6000 rpm sequential gives 9 × 6000 / 120000 = 0.45.
            // A pulse shorter than the dead time counts as 0, and the result is clamped to 0..1.
            return pw is { } t ? Math.Clamp(Math.Max(0, t - dead) * rpm / perMin, 0, 1) : null;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (r.Rpm < 300) continue;
            if (hasTps && s.MinThrottlePct > 0 && !(r.Tps is { } tps && tps >= s.MinThrottlePct)) { skippedPart++; continue; }
            if (s.RpmRisingOnly)
            {
                // A pull, not a blip: compare with the row about 0.2 s back and ask whether RPM climbs by at least 100 rpm per second.
                while (r.Time < rows[refIdx].Time) refIdx = i;          // a log that runs backwards
                while (refIdx + 1 < i && r.Time - rows[refIdx + 1].Time >= 0.2) refIdx++;
                double dt = r.Time - rows[refIdx].Time;
                // The reference must be a distinct earlier row, between 0.1 and 2 s back. Example:
                // a 600 rpm rise over 0.25 s is 2400 rpm/s and passes; a 20 rpm rise over 0.25 s
                // is 80 rpm/s and is skipped.
                if (refIdx >= i || dt < 0.1 || dt > 2 || (r.Rpm - rows[refIdx].Rpm) / dt < 100) { skippedRpm++; continue; }
            }

            var duty1 = Duty(r.PriPwMs, r.PriDutyPct, usePriDuty, s.PrimaryDeadTimeMs, r.Rpm);
            if (duty1 is not { } d1) { skippedNoFlow++; continue; }
            // With staging on, a missing secondary value counts as 0 duty, so the row still uses
            // the primaries; with staging off, d2 stays null and no secondary duty is reported.
            double? d2 = s.Staged ? Duty(r.SecPwMs, r.SecDutyPct, useSecDuty, s.SecondaryDeadTimeMs, r.Rpm) ?? 0 : null;

            // Running pressure this row: fuel-rail gauge pressure (log, else entered), corrected for the manifold-referenced rail; a blank gauge falls back to the entered running pressure.
            double psi = s.RunningPressurePsi;
            if (hasPressure && r.FuelPressPsi is { } fp && fp > 0)
            {
                psi = fp; // gauge pressure
                // MAP below 20 kPa is treated as not logged and leaves the gauge reading
                // uncorrected.
                if (boostRef && r.MapKpa is { } map && map >= 20)
                {
                    // A missing or implausible logged baro falls back to one standard atmosphere,
                    // not the entered baro.
                    double baroKpa = r.BaroKpa is { } bp && bp >= 50 ? bp : UnitConversion.StandardBaroKPa; // no logged baro: standard atmosphere
                    // Boost in kPa is converted to psi (6.894757 kPa per psi) and subtracted.
                    // Example: 200 kPa MAP at 100 kPa baro takes about 14.5 psi off the gauge
                    // reading. A vacuum MAP adds pressure back.
                    psi -= (map - baroKpa) / 6.894757;   // true pressure diff = gauge − boost
                }
            }
            // Boost can exceed the gauge reading; such rows cannot flow fuel and are skipped
            // rather than fed to the square root.
            if (psi <= 0) { skippedNoFlow++; continue; }
            psiSum += psi;

            // Injector flow scales with the square root of the pressure ratio. Example: 58 psi
            // against a 43.5 psi rating gives √1.333 ≈ 1.155.
            double flowNeeded = (d1 * flowPri * s.PrimaryCount + (d2 ?? 0) * flowSec * s.SecondaryCount) * Math.Sqrt(psi / s.RatedPressurePsi);
            if (flowNeeded <= 0) { skippedNoFlow++; continue; }

            // lb/hr of fuel divided by BSFC in lb/hp·hr gives horsepower. Example: 300 lb/hr at
            // BSFC 0.5 is 600 hp.
            double hp = flowNeeded / s.Bsfc;
            if (sae)
            {
                // Correct to the SAE reference day with this row's logged baro and air temperature, else the entered ones.
                double baro = r.BaroKpa is { } bp && bp >= 50 ? bp : entBaroKpa;
                double tC = r.IatC ?? entIatC;
                double factor = SaeJ1349(baro, tC, s.HumidityPct);
                hp *= factor;
                saeSum += factor; baroSum += baro; iatSum += tC; nSae++;
            }
            if (s.MixtureCorrection && r.Lambda is { } lam && lam > 0)
            {
                // Richer than the target leaves fuel unburnt: power is scaled by λ ÷ target, capped at 1.
                double? tgt = logTarget && r.LambdaTarget is { } t && t > 0.5 ? t : null;
                double tg = tgt ?? s.BestPowerLambda;                       // measured target, or the entered assumption
                // A lean mixture (λ above target) gives a ratio over 1 and is capped, so the
                // correction only ever lowers power.
                if (tg > 0) hp *= Math.Min(lam / tg, 1.0);
            }

            maxDuty = Math.Max(maxDuty, Math.Max(d1, d2 ?? 0));
            // 5252 is the rpm where hp and lb-ft are equal, so torque = 5252 × hp ÷ rpm; rpm is at
            // least 300 here so the division is defined.
            sampled.Add((r.Rpm, hp, 5252 * hp / r.Rpm, d1 * 100, d2 is { } dd ? dd * 100 : null, r.Lambda is > 0 ? r.Lambda : null));
        }
        if (!hasTps && s.MinThrottlePct > 0)
            notes.Add("The log has no throttle (TPS), so every row counts, part throttle included. Connect TPS in Log Setup to use only wide-open throttle.");
        if (s.MixtureCorrection && !hasLambda)
            notes.Add("The log has no lambda (LAMBDA), so the mixture correction is off: a rich mixture reads as extra power.");
        if (sampled.Count == 0)
        {
            var why = new List<string>();
            if (skippedPart > 0) why.Add($"{skippedPart:N0} below {s.MinThrottlePct:0.#}% throttle");
            if (skippedRpm > 0) why.Add($"{skippedRpm:N0} with RPM not climbing");
            if (skippedNoFlow > 0) why.Add($"{skippedNoFlow:N0} with no injector value");
            return Fail("No rows to use" + (why.Count > 0 ? " (" + string.Join(", ", why) + ")" : "") + ". Lower the throttle limit or untick Only while RPM is climbing (6  Which data).");
        }


        // Average the rows in each RPM step; a step needs at least MinSamples rows.
        var bins = sampled.GroupBy(u => Math.Round(u.rpm / step) * step).Where(g => g.Count() >= Math.Max(1, s.MinSamples))
            .OrderBy(g => g.Key).Select(g => new Bin(g.Key, g.Count(),
                Hp: g.Average(x => x.hp), TorqueLbft: g.Average(x => x.torque),
                PriDutyPct: g.Average(x => x.dutyPct),
                SecDutyPct: g.Where(x => x.dutySec != null).Select(x => x.dutySec!.Value).Select(v => (double?)v).DefaultIfEmpty(null).Average(),
                Lambda: g.Where(x => x.lambda != null).Select(x => x.lambda!.Value).Select(v => (double?)v).DefaultIfEmpty(null).Average())).ToList();
        if (bins.Count == 0)
            return Fail($"{sampled.Count:N0} rows fit, but no {step:0} rpm step has {s.MinSamples} of them. Use a wider RPM step or fewer samples per step (6  Which data).");

        var peakHp = bins.MaxBy(b => b.Hp)!; var peakTq = bins.MaxBy(b => b.TorqueLbft)!;
        var psiAvg = psiSum / sampled.Count;
        double flowScale = Math.Sqrt(psiAvg / s.RatedPressurePsi);
        // Notes a mismatch when the average pressure differs from the rating by more than 25 %;
        // the per-row flow was already scaled by each row's own pressure.
        if (Math.Abs(psiAvg - s.RatedPressurePsi) / s.RatedPressurePsi > 0.25)
            notes.Add($"Fuel pressure averages {psiAvg:0.#} psi against the {s.RatedPressurePsi:0.#} psi the injectors are rated at, so their flow is scaled by {flowScale:0.00}. Check both numbers.");
        if (maxDuty >= 0.9)
            notes.Add($"The injectors reached {maxDuty * 100:0}% duty. Near 100% they can't flow more, so the estimate reads low where they're maxed out.");
        if (!usePriDuty && s.PrimaryDeadTimeMs <= 0)
            notes.Add("Injector dead time is 0: if your ECU logs the pulse width with the opening time included, enter the dead time so it isn't counted as fuel.");

        string saeText = "";
        double saeFactor = 1;
        if (nSae > 0)
        {
            // Each corrected row used its own factor; this average is only for the summary text.
            saeFactor = saeSum / nSae;                 // the average correction, for the peak readouts and the table
            saeText = $"SAE J1349 corrected × {saeFactor:0.000} ({baroSum / nSae:0.0} kPa {(hasBaro ? "from the log" : "entered")}, {iatSum / nSae:0} °C air {(hasIat ? "from the log (IAT)" : "entered")}, {s.HumidityPct:0}% humidity)";
            if (boostRef)
                notes.Add("SAE J1349 is meant for naturally aspirated engines: a turbo with boost control makes up some of the thin air itself, so the correction may overstate it.");
        }
        return new Result(bins, sampled.Select(u => (u.rpm, u.hp, u.torque)).ToList(), sampled.Count, rows.Count,
            peakHp.Hp, peakHp.Rpm, peakTq.TorqueLbft, peakTq.Rpm, maxDuty * 100, psiAvg, hasPressure, saeFactor, saeText, notes, null);
    }

    public sealed record Result(List<Bin> Bins, List<(double rpm, double hp, double torque)> Points, int RowsUsed, int RowsTotal,
        double PeakHp, double PeakHpRpm, double PeakTq, double PeakTqRpm, double MaxDutyPct, double PressurePsi, bool PressureFromLog,
        double SaeFactor, string SaeText, List<string> Notes, string Error);

    // Average over the rows landed in one RPM step.
    public sealed record Bin(double Rpm, int N, double Hp, double TorqueLbft, double PriDutyPct, double? SecDutyPct, double? Lambda);

    // The estimate as text, ready to copy into a message or a log entry.
    public static string FormatText(Result r, PowerTorqueSettings s, string title)
    {
        var sb = new StringBuilder();
        sb.AppendLine(title);
        if (r.Error != null) { sb.AppendLine(r.Error); return sb.ToString(); }
        var (pUnit, tUnit) = Units(s);
        sb.AppendLine($"Peak power  {ToDisplayPower(r.PeakHp, s):0.0} {pUnit} at {r.PeakHpRpm:0} rpm");
        sb.AppendLine($"Peak torque {ToDisplayTorque(r.PeakTq, s):0.0} {tUnit} at {r.PeakTqRpm:0} rpm");
        sb.AppendLine($"{r.RowsUsed:N0} of {r.RowsTotal:N0} rows used; BSFC {s.Bsfc:0.###}; {EfiCalc.FindFuel(s.Fuel).Name}");
        sb.AppendLine(r.SaeText.Length > 0 ? r.SaeText : "Not weather corrected (as measured)");
        sb.AppendLine($"Fuel pressure {r.PressurePsi:0.#} psi across the injectors ({(r.PressureFromLog ? "from the log" : "entered")}), flow rated at {s.RatedPressurePsi:0.#} psi");
        foreach (var n in r.Notes) sb.AppendLine("Note: " + n);
        sb.AppendLine();
        sb.AppendLine($"{"RPM",7} {pUnit,8} {tUnit,8} {"Duty %",7} {"λ",6} {"Rows",6}");
        // Table rows use the invariant culture so the decimal point stays a dot whatever the
        // machine's locale.
        foreach (var b in r.Bins)
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{b.Rpm,7:0} {ToDisplayPower(b.Hp, s),8:0.0} {ToDisplayTorque(b.TorqueLbft, s),8:0.0} {b.PriDutyPct,7:0.0} {(b.Lambda is { } l ? l.ToString("0.000", CultureInfo.InvariantCulture) : "-"),6} {b.N,6}"));
        return sb.ToString();
    }

    public static (string Power, string Torque) Units(PowerTorqueSettings s) => s.Metric ? ("kW", "N·m") : ("hp", "lb-ft");
    public static double ToDisplayPower(double hp, PowerTorqueSettings s) => s.Metric ? hp * HpToKw : hp;
    public static double ToDisplayTorque(double lbft, PowerTorqueSettings s) => s.Metric ? lbft * LbftToNm : lbft;
}
