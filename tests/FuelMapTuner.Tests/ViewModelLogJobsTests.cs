/*
 * Calls the services that the main view model uses for its log jobs: time channels, health scan,
 * power and torque, delay alignment and signal matching. Each test builds a small log by hand,
 * either as rows of a case-insensitive dictionary or as a CSV file written to a temp directory,
 * and checks the exact values that come back. Time channels are first resolved by Prepare and then
 * written into the rows by Apply. HealthScan.Run also sets IsAvailable on the rule objects it is
 * given.
 */
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Xunit;

namespace FuelMapTuner.Tests;

/// <summary>
/// Log jobs of the main view model, through the services it hands them to: time channels,
/// health scan, power and torque, delay alignment and matching log columns to signals.
/// </summary>
public class ViewModelLogJobsTests
{
    /// <summary>
    /// One row per value, each holding a single key with case-insensitive lookup.
    /// </summary>
    private static List<Dictionary<string, double?>> Rows(string key, params double?[] values)
        => values.Select(v => new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase) { [key] = v }).ToList();

    // ---------------------------------------------------------------- time channels

    [Fact]
    public void TimeChannels_FixedDelayShiftsInPlace_RateIsPerSecondOverTheWindow()
    {
        var rows = Rows("lambda", 1.0, 0.9, 0.8, 0.7, 0.6);
        double[] tps = { 0, 10, 30, 60, 100 };
        for (int i = 0; i < rows.Count; i++) rows[i]["tps"] = tps[i];
        var times = new List<double> { 0, 0.1, 0.2, 0.3, 0.4 };

        // Prepare drops the disabled definition and the one with a blank source, leaving two
        // channels.
        var channels = TimeChannelProcessor.Prepare(new[]
        {
            // as the template: the delayed channel replaces its source
            new TimeChannelDefinition { Kind = TimeChannelKind.TimeDelay, SourceChannelId = "Lambda", DelayMode = TimeDelayMode.FixedMilliseconds, FixedDelayMs = 200 },
            new TimeChannelDefinition { Kind = TimeChannelKind.RateOfChange, SourceChannelId = "TPS", OutputMatchesSource = false, OutputChannelName = "TPS ROC", WindowMs = 100 },
            new TimeChannelDefinition { Kind = TimeChannelKind.RateOfChange, SourceChannelId = "TPS", Enabled = false },
            new TimeChannelDefinition { Kind = TimeChannelKind.RateOfChange, SourceChannelId = " " },
        });
        // A delayed channel that matches its source writes back under the source's key; the named
        // rate channel uses "TPS ROC" normalized to "tpsroc".
        Assert.Equal(new[] { "lambda", "tpsroc" }, channels.Select(c => c.OutputKey));

        // Apply changes the rows in place.
        TimeChannelProcessor.Apply(rows, times, channels);

        // each row takes the value logged 200 ms later; the end holds the last value
        Assert.Equal(new double?[] { 0.8, 0.7, 0.6, 0.6, 0.6 }, rows.Select(r => r["lambda"]));
        // Row 0 has no earlier sample inside the 100 ms window, so its rate is null.
        Assert.Null(rows[0]["tpsroc"]);
        double[] rate = { 100, 200, 300, 400 };
        // TPS rises 10, 20, 30 and 40 over each 0.1 s step, giving 100, 200, 300 and 400 per
        // second.
        for (int i = 1; i < rows.Count; i++) Assert.Equal(rate[i - 1], rows[i]["tpsroc"]!.Value, 6);
    }

    [Fact]
    public void TimeChannels_RpmBasedDelay_NeedsRpmAndDistance()
    {
        // 3000 rpm with velocity constant 50: 720 wheel rpm, 36 in gives 0.05 s
        var rows = Rows("lambda", 1.0, 0.9, 0.8);
        rows[0]["rpm"] = 3000;
        rows[1]["rpm"] = null;
        rows[2]["rpm"] = 3000;
        var channels = TimeChannelProcessor.Prepare(new[]
        {
            new TimeChannelDefinition { Kind = TimeChannelKind.TimeDelay, SourceChannelId = "LAMBDA", OutputMatchesSource = false,
                OutputChannelName = "LAMBDA_DLY", DelayMode = TimeDelayMode.RpmBased, RpmChannelId = "RPM", VelocityConstant = 50, SensorDistanceInches = 36 },
        });

        // A 0.05 s delay makes each row take the next row's lambda.
        TimeChannelProcessor.Apply(rows, new List<double> { 0, 0.05, 0.1 }, channels);

        // Row 0 takes row 1's 0.9; row 1 has no rpm, so its value is null; row 2, at the end,
        // keeps its own 0.8.
        Assert.Equal(new double?[] { 0.9, null, 0.8 }, rows.Select(r => r["lambda_dly"]));
    }

    // ---------------------------------------------------------------- health scan

    [Fact]
    public void HealthScan_RuleThatTrips_MergesEventsDropsShortOnesAndSkipsMissingChannels()
    {
        // Lambda is above 0.95 in rows 2 to 4 (0.97, 1.02, 0.99) and in row 8 alone (0.96).
        var lambda = new double?[] { 0.85, 0.85, 0.97, 1.02, 0.99, 0.85, 0.85, 0.85, 0.96, 0.85, 0.85 };
        var log = new PreparedLog(Rows("lambda", lambda), Enumerable.Range(0, lambda.Length).Select(i => i / 10.0).ToList());
        var egt = new HealthRuleDefinition { Name = "EGT", Condition = "[EGT] > 1650" };
        var rules = new[]
        {
            new HealthRuleDefinition { Name = "Lean", Severity = HealthSeverity.Critical, Condition = "[LAMBDA] > 0.95",
                Measure = "[LAMBDA]", WorstIs = HealthWorst.Max, MinDurationMs = 150 },
            egt,
            new HealthRuleDefinition { Name = "Off", Condition = "[LAMBDA] > 0", Enabled = false },
        };

        // The result leaves out the disabled rule and adds the built-in log time gap check at the
        // end.
        var result = HealthScan.Run(log, rules, new FormulaEvaluator());

        Assert.Equal(new[] { "Lean", "EGT", "Log time gaps / dropped samples" }, result.Rules.Select(r => r.Name));
        var lean = result.Rules[0];
        Assert.Equal("found", lean.Status);
        // rows 2-4 are one 0.3 s event; row 8 alone lasts 0.1 s, under the 150 ms minimum
        var ev = Assert.Single(lean.Events);
        Assert.Equal((2, 4), (ev.StartRow, ev.EndRow));
        Assert.Equal(0.3, ev.DurationSec, 9);
        // With WorstIs.Max the worst Measure value is 1.02, in row 3.
        Assert.Equal((1.02, 3), (lean.Worst, lean.WorstRow));
        Assert.Equal("skipped", result.Rules[1].Status);
        Assert.Equal(new[] { "EGT" }, result.Rules[1].MissingChannels);
        // The scan marks the rule object itself as unavailable because EGT is not in the log.
        Assert.False(egt.IsAvailable);
        Assert.Equal("clear", result.Rules[2].Status);
        // Only the found Lean rule is Critical; only EGT is skipped.
        Assert.Equal((1, 1), (result.Critical, result.Skipped));
    }

    [Fact]
    public void HealthScan_NoLogAndLogTimeGaps()
    {
        // An empty log gives no rule results at all, not even the time gap check.
        var none = HealthScan.Run(PreparedLog.Empty, HealthScan.StandardRules(_ => ""), new FormulaEvaluator());
        Assert.Empty(none.Rules);
        Assert.StartsWith("No log loaded", none.Summary);

        // 0.1 s samples with a 2 s hole: longer than 5 intervals (and 0.5 s)
        var log = new PreparedLog(Rows("rpm", 1, 1, 1, 1), new List<double> { 0, 0.1, 0.2, 2.2 });
        // The gap check runs even with no rules; the 2 s hole ends at row 3.
        var gaps = Assert.Single(HealthScan.Run(log, Array.Empty<HealthRuleDefinition>(), new FormulaEvaluator()).Rules);
        Assert.Equal("found", gaps.Status);
        Assert.Equal(2.0, gaps.Worst!.Value, 9);
        Assert.Equal(3, gaps.WorstRow);
    }

    [Fact]
    public void HealthScan_StandardRules_ThresholdsInTheLogsUnits()
    {
        // With ECT logged in °C its limit is 110; oil pressure gets no unit from the lookup, and
        // its threshold reads 20.
        var rules = HealthScan.StandardRules(id => id == "ECT" ? "C" : "");
        Assert.Equal("[ECT] > 110", rules.Single(r => r.Name == "Coolant too hot").Condition);
        Assert.Equal("[OIL_PRESS] < 20 && [RPM] > 3000", rules.Single(r => r.Name == "Oil pressure low under load").Condition);
    }

    // ---------------------------------------------------------------- power and torque

    private static PowerTorqueSettings Injectors() => new()
    {
        FlowUnit = "lb/hr", PrimaryFlow = 30, PrimaryCount = 4, Bsfc = 0.5,
        SaeCorrection = false, MixtureCorrection = false, RpmStep = 500, MinSamples = 1,
    };

    // a 1 s pull, 2000 rpm/s at full throttle and 50 % duty
    private static List<PowerTorque.Sample> Pull(double? tps = 100, double? fuelPsi = null, double? mapKpa = null, double? baroKpa = null)
        => Enumerable.Range(0, 5).Select(i => new PowerTorque.Sample(i * 0.25, 3000 + 500 * i, tps, null, 50, null, null,
            null, null, fuelPsi, mapKpa, baroKpa)).ToList();

    [Fact]
    public void PowerTorque_ShortPull_FuelFlowOverBsfcByRpmStep()
    {
        // Only primary duty is used; row 0 has no earlier rpm to rise from, so 4 of the 5 rows
        // count.
        var r = PowerTorque.Run(Pull(), Injectors(), usePriDuty: true, useSecDuty: false);

        // 0.5 duty × 30 lb/hr × 4 ÷ 0.5 BSFC = 120 hp; the first row has nothing to rise from
        Assert.Null(r.Error);
        Assert.Equal((4, 5), (r.RowsUsed, r.RowsTotal));
        // Bins sit at RpmStep 500, from 3500 to 5000.
        Assert.Equal(new[] { 3500.0, 4000, 4500, 5000 }, r.Bins.Select(b => b.Rpm));
        Assert.All(r.Bins, b => Assert.Equal(120, b.Hp, 9));
        Assert.Equal((120, 3500), (Math.Round(r.PeakHp, 9), r.PeakHpRpm));
        // Torque = hp * 5252 / rpm = 120 * 5252 / 3500 ≈ 180.069.
        Assert.Equal(180.069, r.PeakTq, 3);   // lb·ft at 3500 rpm
        // With no fuel pressure in the log, 43.5 psi is used.
        Assert.Equal(43.5, r.PressurePsi, 9);
        Assert.False(r.PressureFromLog);
        Assert.Empty(r.Notes);
        Assert.Contains(" hp at 3500 rpm", PowerTorque.FormatText(r, Injectors(), "Pull"));
    }

    [Fact]
    public void PowerTorque_BoostReferencedRailAndSaeNote_OnlyOnBoostedEngines()
    {
        // 58 psi gauge at 200 kPa MAP, 100 kPa baro: 100 kPa (14.5 psi) of boost comes off a boosted rail
        var na = Injectors();
        na.SaeCorrection = true;
        var turbo = Injectors();
        turbo.SaeCorrection = true;
        turbo.Induction = Induction.Turbocharged;

        // Without boost induction the logged 58 psi is used as it stands.
        var rNa = PowerTorque.Run(Pull(fuelPsi: 58, mapKpa: 200, baroKpa: 100), na, true, false);
        var rTurbo = PowerTorque.Run(Pull(fuelPsi: 58, mapKpa: 200, baroKpa: 100), turbo, true, false);

        Assert.Equal(58, rNa.PressurePsi, 9);
        // The turbo subtracts the 100 kPa (about 14.504 psi) of boost: 58 - 14.504 = 43.496.
        Assert.Equal(43.496, rTurbo.PressurePsi, 3);
        Assert.DoesNotContain(rNa.Notes, n => n.Contains("SAE J1349 is meant for naturally aspirated"));
        Assert.Contains(rTurbo.Notes, n => n.Contains("SAE J1349 is meant for naturally aspirated"));
        // the SAE factor is 1 on the reference day: 99 kPa dry air at 25 °C
        Assert.Equal(1.0, PowerTorque.SaeJ1349(99, 25, 0), 9);
    }

    [Fact]
    public void PowerTorque_MissingInputsOrNoUsableRows_ReportAnError()
    {
        var noFlow = Injectors();
        noFlow.PrimaryFlow = 0;
        // A primary flow of 0 stops the run with an error message.
        Assert.StartsWith("Enter the primary injectors' flow", PowerTorque.Run(Pull(), noFlow, true, false).Error);

        var partThrottle = PowerTorque.Run(Pull(tps: 40), Injectors(), true, false);
        // All five rows sit at 40 % throttle, below the 90 % cut, yet RowsTotal still counts them.
        Assert.StartsWith("No rows to use (5 below 90% throttle)", partThrottle.Error);
        Assert.Equal(5, partThrottle.RowsTotal);

        // An empty sample list gives its own error.
        Assert.Equal("The log has no rows.", PowerTorque.Run(new List<PowerTorque.Sample>(), Injectors(), true, false).Error);
    }

    // ---------------------------------------------------------------- delay alignment

    [Fact]
    public void DelayAlignment_AutoFit_FindsTheLambdaDelay()
    {
        // rpm ramps 1000 rpm/s through 12 bins of 500 rpm; lambda shows each bin's fuel 0.25 s late
        double[] breaks = Enumerable.Range(0, 12).Select(i => 1000.0 + 500 * i).ToArray();
        double[] fuel = { 3, 7, 1, 8, 2, 9, 4, 6, 0, 5, 2, 8 };
        const double delay = 0.25;
        // 571 samples at 10 ms apart cover 0 to 5.7 s.
        var times = Enumerable.Range(0, 571).Select(k => k * 0.01).ToList();
        // Starting at 1001, just past a breakpoint, the rpm rises 1000 per second.
        double Rpm(double t) => 1001 + 1000 * t;
        int Bin(double rpm) => Math.Clamp((int)Math.Round((rpm - 1000) / 500), 0, 11);
        var rpm = times.Select(t => (double?)Rpm(t)).ToList();
        var load = times.Select(_ => (double?)100).ToList();
        // Each lambda sample reflects the fuel of the bin the rpm was in 0.25 s earlier.
        var lambda = times.Select(t => (double?)(1 + 0.01 * fuel[Bin(Rpm(t - delay))])).ToList();

        // The fit recovers the 0.25 s delay to within 1e-6; the 50 is the load floor, below the
        // logged load of 100.
        Assert.Equal(delay, DelayAlignmentSolver.AutoFitSec(breaks, fuel, times, rpm, load, lambda, 50, 0.6, 0.01), 6);
        Assert.True(DelayAlignmentSolver.Build(breaks, fuel, times, rpm, load, lambda, 50, delay).Correlation > 0.99);

        // below the load floor nothing bins, so there is nothing to fit
        Assert.True(double.IsNaN(DelayAlignmentSolver.Build(breaks, fuel, times, rpm, load, lambda, 150, delay).Correlation));
        // With a load floor of 150 no sample bins, so the correlation is NaN and the fit returns
        // 0.
        Assert.Equal(0, DelayAlignmentSolver.AutoFitSec(breaks, fuel, times, rpm, load, lambda, 150, 0.6, 0.01));
    }

    // ---------------------------------------------------------------- signal matching (log setup)

    private static CsvLog WriteLog(string text)
    {
        // The log is loaded before finally deletes the directory, and the tests use it after that,
        // so its data is held in memory.
        var dir = Directory.CreateTempSubdirectory("ftt-jobs-");
        try
        {
            var path = Path.Combine(dir.FullName, "log.csv");
            File.WriteAllText(path, text);
            return CsvLog.Load(path);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void SignalMatching_KnownNamesMatchWithTheirUnits()
    {
        var log = WriteLog("Time (s),Engine Speed,Throttle Pos,Lambda 1,Coolant Temp (C),Mystery\n"
                         + "0,900,2,0.98,85,7\n0.1,950,3,0.97,86,7\n0.2,1000,5,1.01,86,8\n");

        // The log's columns are matched against the default signal catalog.
        var matches = SignalMatcher.Match(log, SignalCatalog.Defaults);
        SignalMatch For(string id) => matches.Single(m => m.Signal.Id == id);

        // The unit is read from the name: "rpm" for Engine Speed, and "C" and "s" from the
        // brackets further down.
        Assert.Equal(("Engine Speed", "rpm"), (For("RPM").Column, For("RPM").SourceUnit));
        Assert.True(For("RPM").IsConfident);
        Assert.Equal("Throttle Pos", For("TPS").Column);
        Assert.Equal(("Coolant Temp (C)", "C"), (For("ECT").Column, For("ECT").SourceUnit));
        Assert.Equal(("Time (s)", "s"), (For("TIME").Column, For("TIME").SourceUnit));
        // a numbered column: its instance, and the general signal through it
        Assert.Equal(("Lambda 1", "λ", 0.95), (For("LAMBDA_1").Column, For("LAMBDA_1").SourceUnit, For("LAMBDA_1").Confidence));
        Assert.Equal("Lambda 1", For("LAMBDA").Column);
        // A column that matches no known name gets no match at all.
        Assert.DoesNotContain(matches, m => m.Column == "Mystery");
    }

    [Fact]
    public void SignalMatching_NearMissNames_AreNotConfident_AndDroppedWhenTheValuesDontFit()
    {
        // "Engine Sped" is one edit from "enginespeed"; "Throtle Position" one from "throttleposition"
        var log = WriteLog("Engine Sped,Throtle Position\n900,5000\n950,6000\n1000,7000\n");

        var matches = SignalMatcher.Match(log, SignalCatalog.Defaults);

        // Only the RPM match survives: the throttle column's 5000 to 7000 don't fit a throttle
        // signal, so that match is dropped.
        var rpm = Assert.Single(matches);
        Assert.Equal(("RPM", "Engine Sped"), (rpm.Signal.Id, rpm.Column));
        // A match from a near-miss name is kept but marked not confident.
        Assert.False(rpm.IsConfident);
    }
}
