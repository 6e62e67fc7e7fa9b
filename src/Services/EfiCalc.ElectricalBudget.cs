/*
 * Turns an engine's electrical spec and optional data logs into current, energy and battery
 * figures, plus a fuel table and default axis points. BinLogInputs reduces a log to per-RPM
 * averages of dwell, pulse, duty, voltage and fan on-share. Electrical feeds those averages into
 * ElectricalAt row by row. ElectricalFromLog instead walks the log step by step and integrates
 * ElectricalAt's currents into amp-hours and watt-hours. Battery turns an average current and a
 * duration into amp-hours and runtime. Fmt and Pct format the numbers in the note strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FuelMapTuner.Services
{
    public static partial class EfiCalc
    {
        /// <summary>
        /// Stoich is the stoichiometric air–fuel mass ratio, e.g. 14.7 for gasoline and 9.8 for
        /// E85.
        /// </summary>
        public sealed record Fuel(string Id, string Name, double Stoich, double Density, double TypicalBsfc);

        /// <summary>
        /// Evenly spaced axes: Celsius from -20 to 70 in steps of 10, Fahrenheit from 0 to 160 in
        /// steps of 20.
        /// </summary>
        public static readonly double[] DefaultIatPointsC = { -20, -10, 0, 10, 20, 30, 40, 50, 60, 70 };

        public static readonly double[] DefaultIatPointsF = { 0, 20, 40, 60, 80, 100, 120, 140, 160 };

        /// <summary>
        /// Eight barometric points from 70 to 105 kPa in steps of 5.
        /// </summary>
        public static readonly double[] DefaultBaroPointsKpa = { 70, 75, 80, 85, 90, 95, 100, 105 };

        public static readonly Fuel[] Fuels =
        {
            new Fuel("gasoline", "Gasoline (E0)", 14.7, 0.745, 0.50),
            new Fuel("e10", "Pump gas (E10)", 14.1, 0.749, 0.50),
            new Fuel("e85", "E85", 9.8, 0.783, 0.62),
            new Fuel("e100", "Ethanol (E100)", 9.0, 0.789, 0.66),
            new Fuel("methanol", "Methanol (M100)", 6.4, 0.792, 1.00),
            new Fuel("diesel", "Diesel", 14.5, 0.832, 0.40)
        };

        public sealed partial record FlowChangeResult(double FlowRatio, double FlowChangePct, double MapMultiplier,
            double MapChangePct, double InjectorRatio, double PressureRatio, double? OldDeltaP, double? NewDeltaP,
            double? NewPulseWidthMs, string[] Notes);

        /// <summary>
        /// Folds a log into one <see cref="LogInputs"/> per distinct RPM value, the whole log summarised once
        /// here. Only samples at or above <paramref name="runningRpm"/> count. Steps more than a second long,
        /// or going backwards in time, are left out of the total time — a data-logging gap would otherwise
        /// count as that much engine running.
        /// </summary>
        public static (Dictionary<double, LogInputs> byRpm, LogSummary summary) BinLogInputs(
            IEnumerable<double> rpms, ElectricalLogSeries log, double runningRpm = 300)
        {
            // Non-positive RPMs are dropped and duplicates merged; the sort matters because the
            // half-width below reads neighbouring bins.
            double[] bins = rpms.Where(r => r > 0).Distinct().OrderBy(r => r).ToArray();
            int n = bins.Length;
            // Each channel keeps its own sum and count, because any channel can be missing on a
            // given sample; each average then divides only by the samples that had that value.
            var acc = new (int n, double dwell, int nDwell, double pulse, int nPulse, double duty, int nDuty, (double v, int nV, int fanOn, int nFan) rest)[n];

            double rpmSum = 0.0, runningSeconds = 0.0;
            int runningSamples = 0;
            for (int r = 0; r < log.Count; r++)
            {
                // A null RPM reads as 0, so it falls below runningRpm and the sample is ignored
                // unless runningRpm is 0 or less.
                double rpm = log.Rpm[r].GetValueOrDefault();
                if (rpm < runningRpm) continue;
                rpmSum += rpm;
                ++runningSamples;
                // The last sample adds to the count and the RPM sum but no time, since it has no
                // following step.
                if (r + 1 < log.Count)
                {
                    double step = log.Times[r + 1] - log.Times[r];
                    if (step is > 0 and <= 1.0)
                        runningSeconds += step; // gaps and backwards steps don't count as engine time
                }

                // With no bins the loop still runs, so the summary covers the whole log.
                if (n == 0) continue;
                // Linear search for the closest bin; on a tie the strict < keeps the lower bin.
                int nearest = 0;
                for (int i = 1; i < n; i++)
                    if (Math.Abs(bins[i] - rpm) < Math.Abs(bins[nearest] - rpm)) nearest = i;
                // The half-width comes from the gap on the side the sample lies. With bins 1000,
                // 2000 and 4000, 2600 RPM gets (4000−2000)/2 = 1000 and is kept. 5200 RPM gets the
                // last gap, also 1000, is 1200 away and is dropped. A single 3000 bin accepts
                // 2700–3300.
                double halfWidth = n == 1 ? bins[0] * 0.1
                    : rpm < bins[nearest] ? (nearest > 0
                        ? (bins[nearest] - bins[nearest - 1]) / 2.0
                        : (bins[1] - bins[0]) / 2.0)
                    : nearest < n - 1
                        ? (bins[nearest + 1] - bins[nearest]) / 2.0
                        : (bins[n - 1] - bins[n - 2]) / 2.0;
                if (Math.Abs(rpm - bins[nearest]) > halfWidth) continue; // outside the axis's range

                // A ref is needed because the elements are value tuples; a plain local would
                // update a copy.
                ref var a = ref acc[nearest];
                ++a.n;
                if (log.Dwell(r) is double dwell) { a.dwell += dwell; ++a.nDwell; }
                if (log.Pulse(r) is double pulse) { a.pulse += pulse; ++a.nPulse; }
                if (log.Duty(r) is double duty) { a.duty += duty; ++a.nDuty; }
                if (log.Volt(r) is double v) { a.rest.v += v; ++a.rest.nV; }
                if (log.Fan(r) is bool f) { ++a.rest.nFan; if (f) ++a.rest.fanOn; }
            }

            // Every bin gets an entry, even with zero samples; each average stays null when no
            // sample carried that channel.
            var byRpm = new Dictionary<double, LogInputs>();
            for (int i = 0; i < n; i++)
            {
                var a = acc[i];
                byRpm[bins[i]] = new LogInputs(a.n,
                    a.nDwell > 0 ? a.dwell / a.nDwell : (double?)null,
                    a.nPulse > 0 ? a.pulse / a.nPulse : (double?)null,
                    a.nDuty > 0 ? a.duty / a.nDuty : (double?)null,
                    a.rest.nV > 0 ? a.rest.v / a.rest.nV : (double?)null,
                    a.rest.nFan > 0 ? 100.0 * a.rest.fanOn / a.rest.nFan : (double?)null);
            }

            // Mean RPM falls back to 0 when no sample was running.
            return (byRpm, new LogSummary(runningSamples > 0 ? rpmSum / runningSamples : 0.0, runningSeconds, runningSamples));
        }

        /// <summary>
        /// Per-RPM injector + ignition current. With <paramref name="fromLog"/> given the coil/wiring inputs are
        /// replaced per row by what the log measured at that RPM.
        /// </summary>
        public static ElectricalResult Electrical(ElectricalSpec s, IEnumerable<double> rpms,
            IReadOnlyDictionary<double, LogInputs> fromLog = null)
        {
            // Coil amps may be exactly 0, but dwell, cylinders and voltage must be positive.
            if (s.DwellMs <= 0 || s.CoilAmps < 0 || s.Cylinders <= 0 || s.Volts <= 0)
                throw new ArgumentException("Dwell, cylinders and voltage must be greater than zero (coil amps can't be negative).");
            // Peak/hold values are checked only in peak-and-hold mode, i.e. with injectors present
            // and no injector resistance given.
            if (s.Injectors > 0 && !s.InjOhms.HasValue && (s.InjPeakAmps < 0 || s.InjHoldAmps < 0 || s.InjPeakMs < 0))
                throw new ArgumentException("Injector peak/hold values can't be negative.");
            if (s.FanAmps < 0 || s.OtherAmps < 0 || s.FanDutyPct < 0 || s.FanDutyPct > 100)
                throw new ArgumentException("Fan and other currents can't be negative, and fan on-time must be 0–100%.");

            // The filtering matches BinLogInputs, so the same RPM list yields the same dictionary
            // keys.
            var rows = rpms.Where(r => r > 0).Distinct().OrderBy(r => r)
                .Select(r =>
                {
                    // A log entry is used only when it has samples; otherwise every measured
                    // argument is null. The fifth argument, the fan state, is always null here,
                    // and the binned fan on-share goes in the last slot instead.
                    var lg = fromLog != null && fromLog.TryGetValue(r, out var g) && g.Samples > 0 ? g : null;
                    return ElectricalAt(s, r, lg?.Volts, lg?.InjPulseMs, null, lg?.DwellMs, lg?.InjDutyPct, lg?.FanOnPct);
                })
                .ToList();
            // The check comes after filtering, because a list of only zero or negative RPMs also
            // ends up empty.
            if (rows.Count == 0) throw new ArgumentException("Enter at least one RPM.");

            var notes = new List<string>();
            // The long-dwell warning takes precedence, so the above-60% duty note appears only
            // when no row's dwell is too long.
            var longDwell = rows.Where(r => r.DwellTooLong).ToList();
            if (longDwell.Count > 0)
                notes.Add($"⚠ At {string.Join(", ", longDwell.Select(r => Fmt(r.Rpm)))} RPM the dwell is as long as the time between sparks — the coil can't fully charge and fire. Shorten dwell (most ECUs cap it) or use more coils (coil-on-plug instead of wasted spark/distributor).");
            else if (rows.Any(r => r.DwellDutyPct > 60))
                notes.Add("Dwell duty above ~60% leaves little off-time; coils run hot. Check the coil maker's limits.");
            notes.Add(s.CoilAmpsIsPeak
                ? "Coil current ramps from 0 to the peak during dwell, so the average while charging is half the peak."
                : "Coil current treated as constant for the whole dwell — a worst case. If your number is the PEAK at the end of dwell, tick 'peak' and the figures halve.");
            notes.Add("Real ECUs shorten dwell as battery voltage rises (a dwell-vs-voltage table), so current at high voltage is usually a little lower.");
            if (s.Injectors > 0)
                notes.Add(s.InjOhms.HasValue
                    ? $"Saturated (high-impedance) injectors draw V ÷ R = {Fmt(s.Volts / s.InjOhms.Value, 3)} A each while open."
                    : $"Peak-and-hold injectors: peak current for the peak time, then hold current for the rest of the pulse.");
            if (s.FanAmps > 0)
                notes.Add($"Fan: {Fmt(s.FanAmps, 3)} A while on × {Fmt(s.FanDutyPct, 3)}% on-time = {Fmt(FanAvgAmps(s, null), 3)} A average. A fan pulls several times its running current for a moment at switch-on; that inrush doesn't change the amp-hours noticeably.");

            // Joules are volts × average coil amps × dwell in seconds, e.g. 14 V × 4 A × 3 ms =
            // 0.168 J.
            double energyPerSparkJ = s.Volts * CoilAvgAmps(s) * s.DwellMs / 1000.0;
            return new ElectricalResult(CoilCount(s.Spark, s.Cylinders), energyPerSparkJ, CoilAvgAmps(s), rows, notes.ToArray());
        }

        public static BatteryBudget Battery(double avgAmps, double minutes, double volts, double? capacityAh, double usablePct)
        {
            // Amp-hours from average current and minutes, e.g. 20 A for 30 min = 10 Ah.
            double ah = avgAmps * minutes / 60.0;
            // Usable share is clamped to 1–100%, e.g. 60 Ah at 50% gives 30 Ah; no capacity leaves
            // it null.
            double? usable = capacityAh.HasValue ? capacityAh.Value * Math.Clamp(usablePct, 1, 100) / 100.0 : (double?)null;
            // With 10 Ah used from 30 Ah usable at 20 A, that is 33.3% used and 30/20×60 = 90
            // minutes of runtime. Percent is null unless usable is positive, runtime null unless
            // current is positive.
            return new BatteryBudget(ah, usable is > 0 ? ah / usable.Value * 100.0 : (double?)null,
                usable.HasValue && avgAmps > 0 ? usable.Value / avgAmps * 60.0 : (double?)null,
                avgAmps * volts);
        }

        /// <summary>
        /// Integrates a whole log instead of averaging it: each sample's state counts for the time until the
        /// next sample. Steps longer than <paramref name="maxStepSec"/> or going backwards in time are skipped.
        /// </summary>
        public static LogElectricalResult ElectricalFromLog(ElectricalSpec s, ElectricalLogSeries log,
            double runningRpm = 300, double maxStepSec = 1.0)
        {
            var t = log.Times;
            var rpm = log.Rpm;
            int n = log.Count;
            // One step needs two samples.
            if (n < 2) throw new ArgumentException("The log needs at least two samples.");

            double totalAh = 0, coilAh = 0, injAh = 0, fanAh = 0, otherAh = 0, wattHours = 0,
                   runSec = 0, peakAmps = 0, peakT = 0, fanOnSec = 0;
            double? minVolts = null, minVoltsT = null;
            int skipped = 0;
            for (int i = 0; i < n - 1; i++)
            {
                double dt = t[i + 1] - t[i];
                // A skipped step adds nothing at all, including to minimum voltage and fan time.
                if (dt <= 0 || dt > maxStepSec) { skipped++; continue; }
                double sampleRpm = rpm[i].GetValueOrDefault();

                var vs = log.Volt(i);
                // Strict < keeps the earliest time at which the lowest voltage was seen.
                if (vs.HasValue && (minVolts is null || vs < minVolts)) { minVolts = vs; minVoltsT = t[i]; }

                // This sample's state held for the NEXT sample's step, so the time left over between running
                // and stopping counts for the state you were in — what actually happens over that stretch.
                bool? fan = log.Fan(i);
                // Fan time counts whenever the logged fan is on, regardless of RPM.
                if (fan == true) fanOnSec += dt;

                double hours = dt / 3600.0;
                // Without a logged voltage the entered voltage is used for watt-hours.
                double volt = vs ?? s.Volts;
                // With the engine below running RPM, only a logged fan that is on draws current.
                // An unknown fan state adds nothing, and coils, injectors and other loads are not
                // counted.
                if (sampleRpm < runningRpm)
                {
                    if (fan == true)
                    {
                        double amps = s.FanAmps;
                        totalAh += amps * hours;
                        fanAh += amps * hours;
                        wattHours += amps * volt * hours;
                        if (amps > peakAmps) { peakAmps = amps; peakT = t[i]; }
                    }
                    continue;
                }

                // The actual fan state is passed, so the on-share argument is null.
                var row = ElectricalAt(s, sampleRpm, vs, log.Pulse(i), fan, log.Dwell(i), log.Duty(i), null);
                totalAh += row.TotalAmps * hours;
                coilAh += row.CoilAmps * hours;
                injAh += row.InjectorAmps * hours;
                fanAh += row.FanAmps * hours;
                otherAh += row.OtherAmps * hours;
                wattHours += row.Watts * hours;
                runSec += dt;
                // The peak is stamped with the start time of its step.
                if (row.TotalAmps > peakAmps) { peakAmps = row.TotalAmps; peakT = t[i]; }
            }

            var notes = new List<string>();
            notes.Add($"Coils, injectors and other loads count only while RPM ≥ {Fmt(runningRpm, 4)} (engine running).");
            notes.Add(log.DwellMs is not null ? "Coil current uses the logged dwell each sample." : "Coil current uses the dwell you entered.");
            notes.Add(log.InjPulseMs is not null ? "Injector current uses the logged pulse width each sample." : log.InjDutyPct is not null ? "Injector current uses the logged injector duty each sample." : "Injector current uses the fixed pulse width/duty you entered.");
            notes.Add(log.Volts is not null ? "Saturated-injector current and watts use the logged battery voltage." : "Watts use the fixed voltage you entered.");
            if (s.FanAmps > 0)
                notes.Add(log.FanOn is not null ? "Fan current counts whenever the logged fan channel is on (above 0), even with the engine off." : $"Fan current = {Fmt(s.FanAmps, 3)} A × {Fmt(s.FanDutyPct, 3)}% on-time while running (pick a fan channel to use the real on/off).");
            if (skipped > 0) notes.Add($"{skipped} time step(s) were skipped (gap longer than {Fmt(maxStepSec, 4)} s or time going backwards).");

            // Duration spans first to last sample, including skipped gaps. Average amps divide
            // total amp-hours, which include engine-off fan current, by running hours only, e.g.
            // 0.5 Ah over 900 s gives 2 A.
            return new LogElectricalResult(
                t[n - 1] - t[0], runSec, totalAh, coilAh, injAh, fanAh, otherAh,
                wattHours, runSec > 0 ? totalAh / (runSec / 3600.0) : 0,
                peakAmps, peakT, minVolts, minVoltsT,
                log.FanOn is not null ? fanOnSec : (double?)null,
                skipped, notes.ToArray());
        }

        public static string Fmt(double v, int sig = 4)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
            if (v == 0) return "0";
            double abs = Math.Abs(v);
            // Outside 1e-6 to 1e9 the value switches to scientific notation.
            if (abs >= 1e9 || abs < 1e-6)
                return v.ToString("0.###E+0", CultureInfo.InvariantCulture);
            // Decimals give sig significant digits. 123.456 has floor(log10) = 2, so 1 decimal and
            // 123.5. 0.0123456 gets 5 decimals and 0.01235. Large values get 0 decimals, so
            // 1234567 prints in full as 1,234,567.
            int decimals = Math.Max(0, sig - 1 - (int)Math.Floor(Math.Log10(abs)));
            // Decimals are capped at 10 to match the format, which also drops trailing zeros.
            return Math.Round(v, Math.Min(decimals, 10)).ToString("#,##0.##########", CultureInfo.InvariantCulture);
        }

        public static string Pct(double pct)
            => Math.Abs(pct) < 0.0005 ? "0%" : (pct >= 0 ? "+" : "") + Fmt(pct, 3) + "%";
    }
}
