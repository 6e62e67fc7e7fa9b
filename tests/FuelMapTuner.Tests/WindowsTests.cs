using FuelMapTuner.Services;
using Xunit;

namespace FuelMapTuner.Tests;

// The windows themselves are WPF and can't run here; these cover the EFI calculator tabs' calls
// into EfiCalc in the form the window makes them.
public class WindowsTests
{
    [Fact]
    public void PressureTab_ManifoldGauge_MeasuresPressureAcrossTheInjector()
    {
        // Non-referenced regulator at −10 psi manifold: 43.5 → 58 psi is √(68 ÷ 53.5), not √(58 ÷ 43.5).
        var r = EfiCalc.FlowChange(1, 1, 43.5, 58, manifoldGauge: -10, null, null);

        Assert.Equal(53.5, r.OldDeltaP!.Value, 9);
        Assert.Equal(68, r.NewDeltaP!.Value, 9);
        Assert.Equal(Math.Sqrt(68 / 53.5), r.PressureRatio, 9);
    }

    [Fact]
    public void ElectricalTab_LoggedFanOnPercent_ReplacesTheSpecsFanDuty()
    {
        var spec = new EfiCalc.ElectricalSpec
        {
            Spark = EfiCalc.SparkMode.CoilOnPlug, Cylinders = 4, Volts = 14,
            DwellMs = 3, CoilAmps = 6, FanAmps = 10, FanDutyPct = 100, OtherAmps = 2,
        };

        // A 25 % fan-on share from the log gives 2.5 A of fan instead of the spec's full 10 A.
        var row = EfiCalc.ElectricalAt(spec, 3000, volts: null, injPulseMs: null, fanOn: null,
            dwellMs: null, injDutyPct: null, fanDutyPct: 25);
        Assert.Equal(2.5, row.FanAmps, 9);

        // Without a logged share the spec's duty stands.
        Assert.Equal(10, EfiCalc.ElectricalAt(spec, 3000).FanAmps, 9);
    }
}
