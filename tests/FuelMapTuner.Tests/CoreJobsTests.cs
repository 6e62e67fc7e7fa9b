using FuelMapTuner.Help;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;
using FuelMapTuner.Services;
using Xunit;

namespace FuelMapTuner.Tests;

// The jobs whose whole chain lives in the WPF-free core: the --export-docs manual, the help
// search, the EFI calculator (with its electrical tab), loading a CSV log and moving the signal
// library between machines.
public class CoreJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ftt-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteFile(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    // ---- Help ▸ export manual (--export-docs) ----

    [Fact]
    public void ExportDocs_WritesReadmeAndHtmlWithEverySection_AndSkipsThePdfWithoutABrowser()
    {
        ManualExport.WriteAll(_dir);

        var readme = File.ReadAllText(Path.Combine(_dir, "README.md"));
        var html = File.ReadAllText(Path.Combine(_dir, "docs", "manual.html"));
        Assert.NotEmpty(ManualContent.Sections);
        foreach (var s in ManualContent.Sections)
        {
            Assert.Contains($"## {s.Number}. {s.Title}", readme);
            Assert.Contains($"<section id=\"{s.Id}\">", html);
        }
        Assert.False(File.Exists(Path.Combine(_dir, "docs", "TortarixTunerToolkit-Manual.pdf")));
    }

    // ---- Help ▸ Instructions: the window's search box ----

    [Fact]
    public void HelpSearch_MatchesTitleOrBodyInAnyCase_AndBlankShowsEverySection()
    {
        // The window keeps the sections whose Matches(query) holds.
        var sections = ManualContent.Sections;

        Assert.True(sections[0].Matches(sections[0].Title.ToUpperInvariant()));
        Assert.Contains(sections, s => s.Matches("DISPLAY TRANSFORM")
            && !s.Title.Contains("display transform", StringComparison.OrdinalIgnoreCase));
        Assert.All(sections, s => Assert.True(s.Matches("  ")));
        Assert.DoesNotContain(sections, s => s.Matches("no such phrase in any section"));
    }

    // ---- EFI calculator (its tabs call EfiCalc in these forms) ----

    [Fact]
    public void FlowChange_DoubleFlowAndPressure36To64_ScalesTheMapAndPulseWidth()
    {
        // Flow ×2, √(64 ÷ 36) = 4/3, so 8/3 the effective flow: map × 0.375; a 9 ms pulse with
        // 1 ms dead time becomes 1 + 8 × 0.375 = 4 ms.
        var r = EfiCalc.FlowChange(500, 1000, 36, 64, null, 1, 9);

        Assert.Equal(2, r.InjectorRatio, 9);
        Assert.Equal(4.0 / 3, r.PressureRatio, 9);
        Assert.Equal(8.0 / 3, r.FlowRatio, 9);
        Assert.Equal(0.375, r.MapMultiplier, 9);
        Assert.Equal(-62.5, r.MapChangePct, 9);
        Assert.Equal(4, r.NewPulseWidthMs!.Value, 9);
    }

    [Fact]
    public void FlowChange_ManifoldGauge_MeasuresPressureAcrossTheInjector()
    {
        // As the calculator's pressure tab: a non-referenced regulator at −10 psi manifold makes
        // 43.5 → 58 psi a change of 53.5 → 68 psi across the injector.
        var r = EfiCalc.FlowChange(1, 1, 43.5, 58, manifoldGauge: -10, null, null);

        Assert.Equal(53.5, r.OldDeltaP!.Value, 9);
        Assert.Equal(68, r.NewDeltaP!.Value, 9);
        Assert.Equal(1.127399, r.PressureRatio, 6);   // √(68 ÷ 53.5), not √(58 ÷ 43.5)
    }

    [Fact]
    public void FuelSwitch_GasolineToE85_NeedsHalfAgainTheFuelAtTheSameLambda()
    {
        // 14.7 ÷ 9.8 = 1.5 at equal density; AFR 13.23 is λ 0.9, which is 8.82 on E85.
        var r = EfiCalc.FuelSwitch(14.7, 0.75, "Gasoline", 9.8, 0.75, "E85", 13.23);

        Assert.Equal(50, r.FuelMassChangePct, 9);
        Assert.Equal(1.5, r.MapMultiplier, 9);
        Assert.Equal(8.82, r.TargetAfrOnNewFuel, 9);
    }

    [Fact]
    public void Duty_PulseWidthGivesDuty_AndTargetDutyGivesPulseWidth()
    {
        // Sequential at 6000 rpm: one injection per 20 ms, so 16 ms is 80 %.
        var seq = EfiCalc.Duty(6000, 16, null, EfiCalc.InjectionMode.Sequential);
        Assert.Equal(20, seq.CycleTimeMs, 9);
        Assert.Equal(80, seq.DutyPct!.Value, 9);
        Assert.Equal(16, seq.Pw80Ms, 9);
        Assert.DoesNotContain(seq.Notes, n => n.StartsWith("Above"));

        // Batch fires every revolution: 10 ms per injection, 90 % is 9 ms and earns the warning.
        var batch = EfiCalc.Duty(6000, null, 90, EfiCalc.InjectionMode.Batch);
        Assert.Equal(10, batch.CycleTimeMs, 9);
        Assert.Equal(9, batch.PulseWidthMs!.Value, 9);
        Assert.Contains(batch.Notes, n => n.StartsWith("Above ~85%"));
    }

    [Fact]
    public void Efi_OnlyOnePressureOrZeroRpm_IsRejected()
    {
        var ex = Assert.Throws<ArgumentException>(() => EfiCalc.FlowChange(500, 1000, 43.5, null));
        Assert.Contains("both", ex.Message);
        Assert.Throws<ArgumentException>(() => EfiCalc.Duty(0, 5, null, EfiCalc.InjectionMode.Sequential));
    }

    [Fact]
    public void Electrical_LoggedFanOnPercent_ReplacesTheSpecsFanDuty()
    {
        var spec = new EfiCalc.ElectricalSpec
        {
            Spark = EfiCalc.SparkMode.CoilOnPlug, Cylinders = 4, Volts = 14,
            DwellMs = 3, CoilAmps = 6, FanAmps = 10, FanDutyPct = 100, OtherAmps = 2,
        };

        // A 25 % fan-on share from the log gives 2.5 A of fan instead of the spec's full 10 A;
        // without a logged share the spec's duty stands.
        Assert.Equal(2.5, EfiCalc.ElectricalAt(spec, 3000, volts: null, injPulseMs: null, fanOn: null,
            dwellMs: null, injDutyPct: null, fanDutyPct: 25).FanAmps, 9);
        Assert.Equal(10, EfiCalc.ElectricalAt(spec, 3000).FanAmps, 9);
    }

    // ---- Log ▸ load CSV ----

    [Fact]
    public void LoadCsv_ReadsNumbersNoDataFlagsAndNamedStates()
    {
        var path = WriteFile("run.csv",
            "Time,RPM,Lambda,Closed Loop,Mode\n" +
            "0.00,1000,0.98,OFF,Idle\n" +
            "0.04,2500,nan,ON,WOT\n" +
            "0.08,3000,0.85,ON,Cruise\n");

        Assert.True(CsvLog.TryLoadMany(new[] { path }, out var log, out var error));
        Assert.Null(error);
        Assert.Equal(new[] { "Time", "RPM", "Lambda", "Closed Loop", "Mode" }, log!.Headers);
        Assert.Equal(3, log.Rows.Count);
        Assert.Equal(2500, log.Rows[1]["RPM"]);
        Assert.Null(log.Rows[1]["Lambda"]);
        Assert.Equal(1, log.Format.NoDataValues);

        Assert.Equal(ChannelDataType.Boolean, log.Channels["Closed Loop"].DataType);
        Assert.Equal(new double?[] { 0, 1, 1 }, log.Rows.Select(r => r["Closed Loop"]));

        // Named states get codes in alphabetical order: Cruise 0, Idle 1, WOT 2.
        Assert.Equal(ChannelDataType.Enumeration, log.Channels["Mode"].DataType);
        Assert.Equal(new double?[] { 1, 2, 0 }, log.Rows.Select(r => r["Mode"]));
    }

    [Fact]
    public void LoadCsv_SemicolonFileWithUnitsRow_ReadsDecimalCommasAndUnits()
    {
        var path = WriteFile("eu.csv", "Time;AFR\ns;afr\n0,0;14,7\n0,1;12,5\n");

        Assert.True(CsvLog.TryLoadMany(new[] { path }, out var log, out _));
        Assert.Equal(';', log!.Format.Delimiter);
        Assert.True(log.Format.DecimalComma);
        Assert.True(log.Format.HasUnitsRow);
        Assert.Equal("afr", log.Channels["AFR"].Unit);
        Assert.Equal(new double?[] { 14.7, 12.5 }, log.Rows.Select(r => r["AFR"]));
    }

    [Fact]
    public void LoadCsv_TwoLogs_ContinueTheTimeAndJoinTheirColumns()
    {
        var a = WriteFile("a.csv", "Time,RPM\n0,1000\n1.5,1200\n");
        var b = WriteFile("b.csv", "time,rpm,Boost\n0,2000,5\n");

        Assert.True(CsvLog.TryLoadMany(new[] { a, b }, out var log, out _));
        Assert.Equal(new[] { "Time", "RPM", "Boost" }, log!.Headers);
        Assert.Equal(new double?[] { 0, 1.5, 1.5 }, log.Rows.Select(r => r["Time"]));
        Assert.Equal(2000, log.Rows[2]["RPM"]);
        Assert.Equal(5, log.Rows[2]["Boost"]);
    }

    [Fact]
    public void LoadCsv_EmptyOrMissingFile_FailsWithAMessage()
    {
        var empty = WriteFile("empty.csv", "\n\n");
        Assert.False(CsvLog.TryLoadMany(new[] { empty }, out var none, out var error));
        Assert.Null(none);
        Assert.Equal("Empty CSV file.", error);

        Assert.False(CsvLog.TryLoadMany(new[] { Path.Combine(_dir, "gone.csv") }, out _, out error));
        Assert.Contains("gone.csv", error);
    }

    // ---- Log ▸ export / import signal library ----

    [Fact]
    public void SignalLibrary_ExportThenImportOnAnotherMachine_AddsUserSignalsAndKeepsLocalOnes()
    {
        try
        {
            SignalLibrary.PathOverride = Path.Combine(_dir, "a", "signals.xml");
            SignalLibrary.Reload();
            SignalLibrary.AddOrReplace(new SignalDefinition { Id = "OIL_TEMP_2", Name = "Oil temp (sump)", Unit = "C" });
            var export = Path.Combine(_dir, "shared.xml");
            SignalLibrary.ExportTo(export);

            SignalLibrary.PathOverride = Path.Combine(_dir, "b", "signals.xml");
            SignalLibrary.Reload();
            Assert.Null(SignalLibrary.Find("OIL_TEMP_2"));

            Assert.Equal("Imported 1 signal, 0 learned spellings and 0 log types.", SignalLibrary.ImportFrom(export));
            Assert.Equal("Oil temp (sump)", SignalLibrary.Find("OIL_TEMP_2")!.Name);
            Assert.True(File.Exists(SignalLibrary.PathOverride));

            // A second import never replaces this machine's definition of a known id.
            SignalLibrary.Find("OIL_TEMP_2")!.Name = "Local name";
            Assert.StartsWith("Imported 0 signals", SignalLibrary.ImportFrom(export));
            Assert.Equal("Local name", SignalLibrary.Find("OIL_TEMP_2")!.Name);

            // An unreadable file throws for the caller to show, and changes nothing.
            var count = SignalLibrary.Signals.Count;
            Assert.ThrowsAny<InvalidOperationException>(() => SignalLibrary.ImportFrom(WriteFile("junk.xml", "not xml")));
            Assert.Equal(count, SignalLibrary.Signals.Count);
        }
        finally
        {
            SignalLibrary.PathOverride = null;
            SignalLibrary.Reload();
        }
    }
}
