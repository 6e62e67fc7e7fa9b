namespace FuelMapTuner.Models
{
    /// <summary>What a time channel computes from its source: a time shift, a per-second rate, a
    /// raw change over the window, or a rolling average.</summary>
    public enum TimeChannelKind { TimeDelay, RateOfChange, Difference, RollingAverage }

    /// <summary>How a TimeDelay channel's delay is set: a fixed time, or from RPM (sensor distance
    /// over exhaust velocity).</summary>
    public enum TimeDelayMode { FixedMilliseconds, RpmBased }
}
