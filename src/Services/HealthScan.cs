using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

// Log health scan: runs a set of rules — the built-in standard set below plus any custom rules — over every row of a
// loaded log and reports what the log says is wrong: lean or rich running, knock retard, an oil-pressure sag, fuel pressure
// out of range, a battery that fell too low. Each rule condition is a formula evaluated by FormulaEvaluator ([] channels),
// so the thresholds can be edited without a rebuild.
// A rule matches a row when its condition computes non-zero. Matching rows merge into "events": an event is a run of
// consecutive matching rows (the gap between matches must be ≤ MergeGapSec plus half a sample interval) and it records where
// it starts and how long it lasted in log time. For each event the optional MEASURE formula is evaluated on every matching row
// and the extreme (per the rule's Worst direction) is kept, so the report reads as "3 event(s), 0.8 s total, worst 1.12".
// Rules whose channels aren't in the log are reported as SKIPPED with the missing names — never an error, never a false clear.
// The data-integrity rule (time gaps / dropped samples) is built in and compares the log's own sample interval.

public static class HealthScan
{
    /// <summary>
    /// Merging allows this gap plus half the median sample interval, so jitter in the sample timing
    /// does not split one event into two.
    /// </summary>
    public const double MergeGapSec = 0.25;     // consecutive matches closer together than this merge into one event

    public sealed class Event
    {
        public int StartRow { get; set; }
        public int EndRow { get; set; }
        public double StartTime { get; set; }                // log time (seconds from row 0) when the event starts
        public double DurationSec { get; set; }
        public double? Worst { get; set; }
        /// <summary>
        /// Without a Measure formula this stays at the row where the event started.
        /// </summary>
        public int WorstRow { get; set; }                    // row with the worst measured value (first one found on ties)
    }

    public sealed class RuleResult
    {
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public HealthSeverity Severity { get; set; }
        public string Condition { get; set; } = "";
        public string Measure { get; set; } = "";
        public string Advice { get; set; } = "";
        public HealthWorst WorstIs { get; set; }
        public bool BuiltIn { get; set; }
        /// <summary>
        /// Sorting and the summary counts compare these exact strings, so any new status must be
        /// handled in both places.
        /// </summary>
        public string Status { get; set; } = "clear";         // "found" | "clear" | "skipped"
        public string Message { get; set; } = "";             // the one-line finding or the reason for skipping
        public string[] MissingChannels { get; set; } = Array.Empty<string>();
        public List<Event> Events { get; set; } = new();
        public double TotalSec => Events.Sum(e => e.DurationSec);
        public double? Worst { get; set; }
        /// <summary>
        /// -1 means the rule has no events at all.
        /// </summary>
        public int WorstRow { get; set; } = -1;
    }

    public sealed class Result
    {
        public List<RuleResult> Rules { get; set; } = new();
        public int Rows { get; set; }
        public double LogSeconds { get; set; }
        public string Summary => Rows == 0 ? "No log loaded — load a CSV log, then run the scan."
            : $"{Critical} critical · {Warnings} warning · {Infos} info" + (Skipped > 0 ? $" · {Skipped} skipped (missing channels)" : "") + $"  —  {Rows:N0} rows, {FormatTime(LogSeconds)} of log";
        public int Critical => Rules.Count(r => r.Status == "found" && r.Severity == HealthSeverity.Critical);
        public int Warnings => Rules.Count(r => r.Status == "found" && r.Severity == HealthSeverity.Warning);
        public int Infos => Rules.Count(r => r.Status == "found" && r.Severity == HealthSeverity.Info);
        public int Skipped => Rules.Count(r => r.Status == "skipped");
    }

    private static readonly Regex Token = new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    public static Result Run(PreparedLog log, IEnumerable<HealthRuleDefinition> rules, FormulaEvaluator ev)
    {
        // Rows is set before the empty check so that Summary can show its "no log" text.
        var result = new Result { Rows = log.Count };
        if (log.Count == 0)
            return result;
        double[] t = Times(log);
        // Clamped at zero so a log whose time runs backwards never reports negative seconds.
        result.LogSeconds = Math.Max(0, t[^1] - t[0]);
        double dt = MedianDt(t);

        // All channel keys in the log, for the "missing channels" check on each rule.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in log.Rows)
            foreach (string k in row.Keys) keys.Add(k);

        // Disabled or null rules leave no result at all, unlike skipped ones, which still appear
        // in the report.
        foreach (var rule in rules)
        {
            if (rule is null || !rule.Enabled)
                continue;
            var rr = new RuleResult { Name = rule.Name, Category = rule.Category, Severity = rule.Severity, Condition = rule.Condition,
                                      Measure = rule.Measure, WorstIs = rule.WorstIs, Advice = rule.Advice };
            result.Rules.Add(rr);
            if (string.IsNullOrWhiteSpace(rule.Condition))
            {
                rr.Status = "skipped";
                rr.Message = "No condition set.";
                continue;
            }
            // Channels in both the condition and the measure are checked, because a measure on a
            // missing channel would give no worst value. The result is written back onto the rule
            // definition as IsAvailable.
            rr.MissingChannels = MissingTokens(rule.Condition + " " + rule.Measure, keys);
            rule.IsAvailable = rr.MissingChannels.Length == 0;
            if (rr.MissingChannels.Length > 0)
            {
                rr.Status = "skipped";
                rr.Message = $"Not in this log: {string.Join(", ", rr.MissingChannels)} — connect it in Log Setup if the log records it.";
                continue;
            }
            Event? cur = null;
            int lastMatchRow = -1;
            for (int r = 0; r < log.Count; r++)
            {
                var row = log.Rows[r];
                // A null result (a missing cell is ignored) counts the same as false, so gaps in a
                // channel never raise an event.
                if (ev.Evaluate(rule.Condition, row, true, FormulaNullHandling.IgnoreCell) is not { } cond || cond == 0)
                    continue;
                // Example: with dt = 0.1 s a match 0.3 s after the last one still extends the
                // event (0.3 ≤ 0.25 + 0.05 is false, so it starts a new event), while a match 0.28
                // s after it extends. Close runs before a new event starts so the previous one is
                // measured and filtered.
                if (cur is not null && t[r] - t[lastMatchRow] <= MergeGapSec + dt * 0.5) extend(cur, r); else { Close(cur, rr, t, dt, rule); cur = new Event { StartRow = r, EndRow = r, StartTime = t[r], WorstRow = r }; }
                lastMatchRow = r;
                if (string.IsNullOrWhiteSpace(rule.Measure))
                    continue;
                if (ev.Evaluate(rule.Measure, row, false, FormulaNullHandling.IgnoreCell) is not { } v)
                    continue;
                // The negated comparison also rejects NaN, so a NaN measure never replaces a real
                // worst value.
                if (cur.Worst is { } w && (rule.WorstIs == HealthWorst.Max ? !(v > w) : !(v < w)))
                    continue;                   // keep the first extreme on ties
                cur.Worst = v;
                cur.WorstRow = r;
            }
            // This closes an event that is still open at the end of the log.
            Close(cur, rr, t, dt, rule);
            rr.Status = rr.Events.Count > 0 ? "found" : "clear";
            // For Max rules the negated value sorts the largest first. OrderBy is stable, so on
            // ties the earliest event wins.
            var pick = rr.Events.Where(e => e.Worst is not null).OrderBy(e => rule.WorstIs == HealthWorst.Max ? -e.Worst!.Value : e.Worst!.Value).FirstOrDefault();
            rr.Worst = pick?.Worst;
            // When no event has a measured worst value, this points at the first event's start so
            // the report can still jump to it.
            rr.WorstRow = pick?.WorstRow ?? (rr.Events.Count > 0 ? rr.Events[0].StartRow : -1);
            rr.Message = rr.Events.Count == 0 ? "Never triggered." : $"{rr.Events.Count} event(s), {FormatTime(rr.TotalSec)} total" + (rr.Worst is { } wv ? $", worst {EfiCalc.Fmt(wv, 4)}" : "") + ".";
        }

        // Added after the user rules so it is always present whatever rules were passed, and it is
        // never skipped.
        result.Rules.Add(DataIntegrity(log, t, dt));

        // Sort: findings first, then skipped, then clear; within each, by severity, then longest total time first.
        result.Rules = result.Rules.OrderBy(r => r.Status == "found" ? 0 : r.Status == "skipped" ? 1 : 2).ThenBy(r => r.Severity).ThenByDescending(r => r.TotalSec).ToList();
        return result;

        static void extend(Event e, int r) => e.EndRow = r;
    }

    private static void Close(Event? e, RuleResult rr, double[] t, double dt, HealthRuleDefinition rule)
    {
        if (e is null)
            return;
        // The added dt counts the sample interval of the last row. Example: rows 0.0 s to 0.4 s at
        // dt 0.1 give 0.5 s.
        e.DurationSec = t[e.EndRow] - t[e.StartRow] + dt;       // a single-sample event lasted one sample interval
        // The 1e-9 tolerance keeps an event that exactly meets the minimum from being dropped by
        // floating-point rounding. When dt is 0 a single-row event lasts 0 s and only passes a 0
        // ms minimum.
        if (e.DurationSec * 1000 + 1e-9 >= rule.MinDurationMs)
            rr.Events.Add(e);       // a single in-range sample is noise — ignore events shorter than MinDurationMs
    }

    // Dropped-sample detection: any gap in the log's time column much longer than the typical sample interval means the logger
    // missed samples (SD write stall, CAN bus congestion, power glitch) and values across the gap must not be trusted and rates
    // computed across it are wrong.
    private static RuleResult DataIntegrity(PreparedLog log, double[] t, double dt)
    {
        var rr = new RuleResult { Name = "Log time gaps / dropped samples", Category = "Data", Severity = HealthSeverity.Info, BuiltIn = true,
            Advice = "Gaps mean the logger missed samples (SD card, CAN bus load, power dip). Values across a gap are unreliable, and rates/delays computed across it are wrong. Time running backwards usually means two logs were joined out of order." };
        // The threshold is five median intervals, but never under 0.5 s. Example: dt 20 ms gives
        // 0.5 s, and dt 200 ms gives 1 s.
        double threshold = Math.Max(dt * 5, 0.5);
        for (int r = 1; r < t.Length; r++)
        {
            double gap = t[r] - t[r - 1];
            // Negative steps (time running backwards) are also reported. Their duration is the
            // absolute value, and Worst keeps the sign.
            if (gap > threshold || gap < 0)
                rr.Events.Add(new Event { StartRow = r - 1, EndRow = r, StartTime = t[r - 1], DurationSec = Math.Abs(gap), Worst = gap, WorstRow = r });
        }
        rr.Status = rr.Events.Count > 0 ? "found" : "clear";
        rr.Measure = "time step (s)";
        // Worst is the largest forward gap; it is negative only when every event is a backwards
        // step.
        rr.Worst = rr.Events.Count > 0 ? rr.Events.Max(e => e.Worst) : null;
        rr.WorstRow = rr.Events.Count > 0 ? rr.Events.OrderByDescending(e => e.Worst).First().WorstRow : -1;
        rr.Message = rr.Events.Count == 0 ? $"No gaps (typical sample interval {EfiCalc.Fmt(dt * 1000, 4)} ms)." : $"{rr.Events.Count} gap(s) longer than {EfiCalc.Fmt(threshold * 1000, 4)} ms (typical interval {EfiCalc.Fmt(dt * 1000, 4)} ms).";
        return rr;
    }

    public static double[] Times(PreparedLog log)
    {
        var t = new double[log.Count];
        bool haveTime = log.Times is not null && log.Times.Count == log.Count;
        // Without a time column of matching length, the row index is used as seconds, so every
        // interval becomes 1.
        for (int i = 0; i < log.Count; i++)
            t[i] = haveTime ? log.Times![i] : i;
        return t;
    }

    public static double MedianDt(double[] t)
    {
        if (t.Length < 2)
            return 0;
        var d = new List<double>(t.Length);
        // Only positive steps count, so repeated timestamps or time running backwards cannot pull
        // the median to zero or below.
        for (int i = 1; i < t.Length; i++) { double dd = t[i] - t[i - 1]; if (dd > 0) d.Add(dd); }
        if (d.Count == 0) return 0;
        d.Sort();
        // For an even count this takes the upper middle value rather than averaging the two middle
        // values.
        return d[d.Count / 2];
    }

    private static string[] MissingTokens(string text, HashSet<string> keys) =>
        Token.Matches(text).Select(m => m.Groups[1].Value).Where(tok => !keys.Contains(ChannelKey.Normalize(tok))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static string FormatTime(double sec) => double.IsNaN(sec) ? "—"
        : sec < 60 ? $"{sec:0.0#} s" : TimeSpan.FromSeconds(sec) is var ts && ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes}:{ts.Seconds:00}.{ts.Milliseconds / 100}";

    // The built-in rule set. Thresholds are written in standard units and converted into the unit each signal is logged in
    // (unitOf gives that unit for a signal, or null/empty when unknown).
    public static List<HealthRuleDefinition> StandardRules(Func<string, string> unitOf)
    {
        string InLoggedUnit(double v, string unit, string signal)
        {
            // When the unit is unknown or cannot be converted, the threshold stays in the standard
            // unit it was written in.
            string logged = unitOf(signal) ?? "";
            if (logged.Length > 0 && UnitConversion.CanConvert(unit, logged))
                v = UnitConversion.Convert(v, unit, logged);
            double mag = Math.Abs(v);
            // Rounding follows magnitude, for example 1650 °F becomes "1650", 35.45 becomes "35.5"
            // and 0.923 becomes "0.92". Invariant culture keeps the decimal point as "." inside
            // the formula text.
            return Math.Round(v, mag >= 100 ? 0 : mag >= 10 ? 1 : 2).ToString(CultureInfo.InvariantCulture);
        }
        string Lam(double v) => InLoggedUnit(v, "λ", "LAMBDA");
        string Fuel(double psi) => InLoggedUnit(psi, "psi (gauge)", "FUEL_PRESS");
        string Oil(double psi) => InLoggedUnit(psi, "psi (gauge)", "OIL_PRESS");
        string Volts(double v) => InLoggedUnit(v, "V", "VBATT");
        string cruise = "[TPS] > 5 && [TPS] < 40 && [RPM] > 1200";
        // This excludes the sensor-dropout readings that the out-of-range rule reports, so they do
        // not also count as lean.
        string sensorValid = "[LAMBDA] < " + Lam(1.6);
        return new List<HealthRuleDefinition>
        {
            new() { Name = "Lean under load", Category = "Fueling", Severity = HealthSeverity.Critical,
                    Condition = $"[LAMBDA] > {Lam(0.92)} && {sensorValid} && [TPS] > 70 && [RPM] > 2000", MinDurationMs = 200,
                    Measure = "[LAMBDA]", WorstIs = HealthWorst.Max,
                    Advice = "Lean at high throttle risks detonation and piston damage. Check fuel pressure and injector duty at the same moment, then add fuel in those cells. 0.92 λ is a typical limit for gasoline; set yours a little leaner than your power target." },
            new() { Name = "Rich under load", Category = "Fueling", Severity = HealthSeverity.Warning,
                    Condition = "[LAMBDA] < " + Lam(0.72) + " && [TPS] > 70", MinDurationMs = 300,
                    Measure = "[LAMBDA]", WorstIs = HealthWorst.Min,
                    Advice = "Far richer than needed costs power and can wash cylinders and foul plugs. Check for a leaking injector, high fuel pressure, or an accel-enrichment tail." },
            new() { Name = "Leaner than target under load", Category = "Fueling", Severity = HealthSeverity.Warning,
                    Condition = $"[LAMBDA] > [LAMBDA_TARGET] + {Lam(0.05)} && {sensorValid} && [TPS] > 70", MinDurationMs = 300,
                    Measure = "[LAMBDA]", WorstIs = HealthWorst.Max,
                    Advice = "The engine ran more than 0.05 λ leaner than the ECU's own target at high throttle. Correct the fuel table in those cells (needs the lambda target in the log)." },
            new() { Name = "Lean at cruise", Category = "Fueling", Severity = HealthSeverity.Warning,
                    Condition = $"[LAMBDA] > {Lam(1.1)} && {sensorValid} && {cruise}", MinDurationMs = 1000,
                    Measure = "[LAMBDA]", WorstIs = HealthWorst.Max,
                    Advice = "Lean at part throttle causes surging, hesitation and hot running. Check for an intake or exhaust leak ahead of the sensor, then add fuel in those cells. Raise the limit if you cruise lean on purpose." },
            new() { Name = "Rich at cruise", Category = "Fueling", Severity = HealthSeverity.Warning,
                    Condition = $"[LAMBDA] < {Lam(0.88)} && {cruise} && [ECT] > {InLoggedUnit(160, "F", "ECT")}", MinDurationMs = 1000,
                    Measure = "[LAMBDA]", WorstIs = HealthWorst.Min,
                    Advice = "Rich at part throttle on a warm engine wastes fuel, fouls plugs and dilutes the oil. Take fuel out in those cells; check for high fuel pressure or a leaking injector." },
            new() { Name = "Wideband out of range / dropout", Category = "Fueling", Severity = HealthSeverity.Info,
                    Condition = "[LAMBDA] < " + Lam(0.55) + " || [LAMBDA] > " + Lam(1.6), MinDurationMs = 300,
                    Measure = "[LAMBDA]", WorstIs = HealthWorst.Max,
                    Advice = "Readings outside a real combustion range usually mean a cold, unplugged or free-air sensor, or decel fuel cut. Exclude these stretches (row filter) before tuning from lambda." },
            new() { Name = "Fuel pressure low", Category = "Fueling", Severity = HealthSeverity.Critical,
                    Condition = "[FUEL_PRESS] < " + Fuel(35) + " && [RPM] > 500", MinDurationMs = 500,
                    Measure = "[FUEL_PRESS]", WorstIs = HealthWorst.Min,
                    Advice = "Falling fuel pressure means the pump, filter, wiring or regulator can't keep up, and fueling goes lean where it matters. 35 psi suits 43.5 and 58 psi systems; set the limit a few psi below your base pressure." },
            new() { Name = "Fuel pressure high", Category = "Fueling", Severity = HealthSeverity.Warning,
                    Condition = "[FUEL_PRESS] > " + Fuel(75) + " && [RPM] > 500", MinDurationMs = 500,
                    Measure = "[FUEL_PRESS]", WorstIs = HealthWorst.Max,
                    Advice = "High fuel pressure makes every injector flow more and runs the engine rich. Check the regulator and its return line. A boost-referenced regulator adds the boost to the base pressure: raise the limit by your peak boost." },
            new() { Name = "Injector duty over 80%", Category = "Fueling", Severity = HealthSeverity.Warning,
                    Condition = "[INJ_PRI_DUTY] > 80", MinDurationMs = 200,
                    Measure = "[INJ_PRI_DUTY]", WorstIs = HealthWorst.Max,
                    Advice = "Injectors near their limit can't add fuel when asked. Plan bigger injectors or more fuel pressure (Tools → EFI Calculator)." },
            new() { Name = "Knock retard", Category = "Ignition", Severity = HealthSeverity.Critical,
                    Condition = "[KNOCK_RETARD] > 0", MinDurationMs = 0,
                    Measure = "[KNOCK_RETARD]", WorstIs = HealthWorst.Max,
                    Advice = "The ECU pulled timing for knock. Check where on the map it happens (timeline cursor and Map View trail), then fuel, octane and intake temperature, and rule out mechanical noise." },
            new() { Name = "Coolant too hot", Category = "Engine", Severity = HealthSeverity.Warning,
                    Condition = "[ECT] > " + InLoggedUnit(230, "F", "ECT"), MinDurationMs = 2000,
                    Measure = "[ECT]", WorstIs = HealthWorst.Max,
                    Advice = "Hot engines knock sooner. Check the cooling system, and the timing and fuel corrections the ECU makes for temperature." },
            new() { Name = "EGT too high", Category = "Engine", Severity = HealthSeverity.Critical,
                    Condition = "[EGT] > " + InLoggedUnit(1650, "F", "EGT"), MinDurationMs = 500,
                    Measure = "[EGT]", WorstIs = HealthWorst.Max,
                    Advice = "High exhaust temperature usually means lean or late timing. Check lambda and timing at the same moment." },
            new() { Name = "Oil pressure low under load", Category = "Engine", Severity = HealthSeverity.Critical,
                    Condition = "[OIL_PRESS] < " + Oil(20) + " && [RPM] > 3000", MinDurationMs = 300,
                    Measure = "[OIL_PRESS]", WorstIs = HealthWorst.Min,
                    Advice = "Low oil pressure at speed can destroy bearings. Check the oil level, surge in corners and under braking, and the sender. A common rule of thumb is 10 psi per 1000 rpm." },
            new() { Name = "Oil pressure low at idle", Category = "Engine", Severity = HealthSeverity.Warning,
                    Condition = "[OIL_PRESS] < " + Oil(7) + " && [RPM] > 500", MinDurationMs = 2000,
                    Measure = "[OIL_PRESS]", WorstIs = HealthWorst.Min,
                    Advice = "Very low oil pressure at idle points to worn bearings, a weak pump, thin hot oil or a failing sender." },
            new() { Name = "Battery voltage low while running", Category = "Electrical", Severity = HealthSeverity.Warning,
                    Condition = "[VBATT] < " + Volts(12) + " && [RPM] > 1500", MinDurationMs = 1000,
                    Measure = "[VBATT]", WorstIs = HealthWorst.Min,
                    Advice = "Low voltage lengthens injector dead time (leaner) and weakens spark. Check the charging system or, on total-loss systems, the battery size (Tools → EFI Calculator → Ignition & Electrical)." },
            new() { Name = "Battery voltage high", Category = "Electrical", Severity = HealthSeverity.Warning,
                    Condition = "[VBATT] > " + Volts(15.2), MinDurationMs = 1000,
                    Measure = "[VBATT]", WorstIs = HealthWorst.Max,
                    Advice = "Over 15 V usually means a failing voltage regulator. It overcharges the battery and can damage electronics." },
        };
    }
}
