using System;
using System.Collections.Generic;
using FuelMapTuner.Models;

namespace FuelMapTuner.Services;

/// <summary>
/// Runtime computation of the built-in "time channels" (time delay, RoC,
/// difference, rolling average) added by the file-open Analyze dialog. Runs
/// once per open over a captured log's normalized rows and sample times.
/// </summary>
public static class TimeChannelProcessor
{
    /// <summary>One enabled channel, pre-normalized so the per-row path does
    /// no string work beyond dictionary lookups.</summary>
    public readonly record struct PreparedTimeChannel(
        string OutputKey, string SourceKey, TimeChannelKind Kind,
        TimeDelayMode DelayMode, double FixedDelayMs, string RpmKey,
        double SensorDistanceInches, double VelocityConstant, double WindowMs);

    /// <summary>Normalize + filter the configured channels down to the
    /// enabled, complete ones (a channel with no source or output name is
    /// skipped rather than throwing mid-Open).</summary>
    public static List<PreparedTimeChannel> Prepare(
        IReadOnlyList<TimeChannelDefinition>? channels)
    {
        var prepared = new List<PreparedTimeChannel>();
        if (channels == null) return prepared;
        foreach (var raw in channels)
        {
            if (raw == null || !raw.Enabled) continue;
            var outputKey = ChannelKey.Normalize(raw.OutputChannelName);
            var sourceKey = ChannelKey.Normalize(raw.SourceChannelId);
            // A source or output that is missing after normalizing skips the channel, so a partly
            // filled definition never stops Open.
            if (string.IsNullOrWhiteSpace(outputKey) || string.IsNullOrWhiteSpace(sourceKey)) continue;
            prepared.Add(new PreparedTimeChannel(
                outputKey, sourceKey, raw.Kind, raw.DelayMode, raw.FixedDelayMs,
                ChannelKey.Normalize(raw.RpmChannelId), raw.SensorDistanceInches,
                raw.VelocityConstant, raw.WindowMs));
        }
        return prepared;
    }

    /// <summary>Append the computed channels to every row (keyed by the
    /// prepared <see cref="PreparedTimeChannel.OutputKey"/>), in the order
    /// given. <paramref name="times"/> is exactly parallel to
    /// <paramref name="rows"/> (caller guarantees); a row whose value can't
    /// be computed gets null for that channel.</summary>
    public static void Apply(
        List<Dictionary<string, double?>> rows, List<double> times,
        List<PreparedTimeChannel> channels)
    {
        // A single scratch buffer is reused for every channel and fully overwritten for each one.
        // Channels run in list order, so a later channel can use an earlier channel's output as
        // its source.
        if (rows.Count == 0 || channels.Count == 0) return;
        int n = rows.Count;
        var src = new double?[n];
        foreach (var ch in channels)
        {
            for (int i = 0; i < n; i++)
                src[i] = rows[i].TryGetValue(ch.SourceKey, out var v) ? v : null;
            double[] computed = ch.Kind switch
            {
                TimeChannelKind.TimeDelay    => ComputeTimeDelay(rows, times, src, ch),
                TimeChannelKind.RateOfChange => ComputeWindowed(times, src, ch.WindowMs, perSecond: true),
                TimeChannelKind.Difference   => ComputeWindowed(times, src, ch.WindowMs, perSecond: false),
                TimeChannelKind.RollingAverage => ComputeRollingAverage(times, src, ch.WindowMs),
                _ => FilledWithNaN(n),
            };
            for (int i = 0; i < n; i++)
                rows[i][ch.OutputKey] = double.IsNaN(computed[i]) ? null : computed[i];
        }
    }

    private static double[] ComputeTimeDelay(
        List<Dictionary<string, double?>> rows, List<double> times, double?[] src,
        PreparedTimeChannel ch)
    {
        int n = src.Length;
        var output = new double[n];
        bool rpmBased = ch.DelayMode == TimeDelayMode.RpmBased;
        double fixedDelaySeconds = ch.FixedDelayMs / 1000.0;
        for (int i = 0; i < n; i++)
        {
            double delaySeconds;
            if (rpmBased)
            {
                // An RPM key that is missing or non-finite, a zero velocity constant or a
                // non-positive distance makes the row NaN rather than dividing by zero.
                double? rpm = rows[i].TryGetValue(ch.RpmKey, out var r) ? r : null;
                if (rpm is not { } rpmValue || !double.IsFinite(rpmValue)
                    || ch.VelocityConstant == 0 || ch.SensorDistanceInches <= 0)
                { output[i] = double.NaN; continue; }
                // For example, rpm 3000 with constant 50 gives wheelRpm 720, and a distance of 36
                // gives a delay of 0.05 s.
                double wheelRpm = (rpmValue / ch.VelocityConstant) * 12.0;
                if (wheelRpm <= 0) { output[i] = double.NaN; continue; }
                delaySeconds = ch.SensorDistanceInches / wheelRpm;
            }
            else
            {
                delaySeconds = fixedDelaySeconds;
            }
            // Forward lookup: the value logged one delay later is what
            // belongs to this row's sample time (output[i] ≈ src[i + delay]).
            double targetTime = times[i] + delaySeconds;
            // The search starts at i, so a lookup never lands before the current row, even with a
            // negative delay.
            int bestIdx = NearestByTime(times, targetTime, i);
            var v = src[bestIdx];
            output[i] = v is { } x && double.IsFinite(x) ? x : double.NaN;
        }
        return output;
    }

    /// <summary>RoC /s and difference — differ only by the per-row scale
    /// factor (divide by the actual Δt) — share the "value now minus value
    /// <c>windowMs</c> ago" core.</summary>
    private static double[] ComputeWindowed(
        List<double> times, double?[] src, double windowMs, bool perSecond)
    {
        int n = src.Length;
        var output = new double[n];
        double windowSeconds = windowMs / 1000.0;
        for (int i = 0; i < n; i++)
        {
            if (src[i] is not { } cur || !double.IsFinite(cur)) { output[i] = double.NaN; continue; }
            // With a window of 100 ms and rows at 0, 0.05, 0.1 and 0.15 s, row 3 reaches back to
            // 0.05 s (row 1).
            int prevIdx = NearestByTime(times, times[i] - windowSeconds);
            // Short window relative to the sample rate can resolve back to
            // this row itself (or ahead of it) — use the previous row then.
            if (prevIdx >= i) prevIdx = i - 1;
            // The first row has no earlier sample, so it is always NaN.
            if (prevIdx < 0) { output[i] = double.NaN; continue; }
            if (src[prevIdx] is not { } prev || !double.IsFinite(prev))
            { output[i] = double.NaN; continue; }
            double delta = cur - prev;
            if (!perSecond) { output[i] = delta; continue; }
            double dt = times[i] - times[prevIdx];
            // Duplicate timestamps give dt 0, and the result is NaN instead of infinity.
            output[i] = dt > 0 ? delta / dt : double.NaN;
        }
        return output;
    }

    /// Incremental sliding-window mean — a running sum (plus count of finite
    /// values inside the window) as the two pointers advance, NaN when the
    /// whole window is empty.
    private static double[] ComputeRollingAverage(
        List<double> times, double?[] src, double windowMs)
    {
        int n = src.Length;
        var output = new double[n];
        double windowSeconds = windowMs / 1000.0;
        int windowStart = 0; // oldest row still inside the window
        double sum = 0;
        int count = 0;
        for (int i = 0; i < n; i++)
        {
            // The current row is added before the trim, so a window of zero or a negative window
            // still averages at least the row itself when it is finite.
            if (src[i] is { } add && double.IsFinite(add)) { sum += add; count++; }
            double threshold = times[i] - windowSeconds;
            // windowStart < i keeps row i in the window. A row is dropped only when it is strictly
            // older than the threshold, so a row exactly windowMs back stays in.
            while (windowStart < i && times[windowStart] < threshold)
            {
                // Only finite values were added, so the drop applies the same test to keep sum and
                // count in step.
                if (src[windowStart] is { } drop && double.IsFinite(drop)) { sum -= drop; count--; }
                windowStart++;
            }
            output[i] = count > 0 ? sum / count : double.NaN;
        }
        return output;
    }

    /// Binary search for the row index whose time is closest to
    /// <paramref name="targetTime"/> — times is sorted ascending.
    private static int NearestByTime(List<double> times, double targetTime, int lowerBound = 0)
    {
        int lo = Math.Max(0, lowerBound);
        int hi = times.Count - 1;
        // An empty times list throws here; Apply returns early on zero rows, and times must match
        // rows in length.
        if (targetTime <= times[lo]) return lo;
        if (targetTime >= times[hi]) return hi;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (times[mid] < targetTime) lo = mid + 1; else hi = mid;
        }
        // times[lo-1] < targetTime <= times[lo] — pick the closer of the two
        // bracketing samples (ties go to the later row).
        if (lo > 0 && Math.Abs(times[lo - 1] - targetTime) < Math.Abs(times[lo] - targetTime))
            return lo - 1;
        return lo;
    }

    private static double[] FilledWithNaN(int n)
    {
        var a = new double[n];
        for (int i = 0; i < n; i++) a[i] = double.NaN;
        return a;
    }
}
