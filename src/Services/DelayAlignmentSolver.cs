/*
 * Finds the lag between fuel-map and lambda logs. Build averages delayed lambda samples into the
 * nearest rpm break, strips a degree-5 polynomial trend from both the map fuel curve and the
 * binned lambda, and scores how well the leftover ripples match. AutoFitSec calls Build once per
 * candidate delay and keeps the best score. The class is static and holds no state. Times must be
 * ascending, and rpm, load and lambda must be index-aligned with times.
 */
namespace FuelMapTuner.Services;

public static class DelayAlignmentSolver
{
    public static AlignmentCurves Build(double[] rpmBreaks, double[] mapFuel,
        IReadOnlyList<double> times, IReadOnlyList<double?> rpm, IReadOnlyList<double?> load,
        IReadOnlyList<double?> lambda, double loadMin, double delaySec)
    {
        // sum and cntI are per-break accumulators, indexed like rpmBreaks.
        int n = rpmBreaks.Length;
        double[] sum = new double[n];
        int[] cntI = new int[n];

        for (int i = 0; i < times.Count; i++)
        {
            // Rows missing rpm or load are skipped, as are rows whose load is below loadMin; a
            // load equal to loadMin is kept.
            if (rpm[i] is not double r || load[i] is not double l || l < loadMin) continue;
            // Lambda is read delaySec after the rpm/load sample: a row at t=10.0 with a delay of
            // 0.3 uses lambda interpolated at 10.3.
            double y = LambdaAt(times, lambda, times[i] + delaySec);
            if (double.IsNaN(y)) continue;
            int bin = NearestBin(rpmBreaks, r);
            // A negative bin only happens when rpmBreaks is empty.
            if (bin < 0) continue;
            sum[bin] += y; cntI[bin]++;
        }

        double[] binned = new double[n];
        // Breaks that got no samples become NaN, which Detrend and Correlate skip.
        for (int i = 0; i < n; i++) binned[i] = cntI[i] > 0 ? sum[i] / cntI[i] : double.NaN;

        // Degree 5 needs at least six non-NaN points, or the ripple is all NaN and the correlation
        // becomes NaN.
        double[] mapRip = Detrend(mapFuel, 5);
        double[] lamRip = Detrend(binned, 5);
        // The absolute value makes an inverse match score the same as a direct one.
        double corr = Math.Abs(Correlate(mapRip, lamRip));

        return new AlignmentCurves
        {
            Rpm = rpmBreaks,
            MapFuel = mapFuel,
            LambdaBinned = binned,
            MapRipple = mapRip,
            LambdaRipple = lamRip,
            Correlation = corr,
        };
    }

    /// <summary>Find the delay (0..maxSec in stepSec steps) that maximizes correlation.</summary>
    public static double AutoFitSec(double[] rpmBreaks, double[] mapFuel,
        IReadOnlyList<double> times, IReadOnlyList<double?> rpm, IReadOnlyList<double?> load,
        IReadOnlyList<double?> lambda, double loadMin, double maxSec, double stepSec)
    {
        // bestC starts below any possible score (0 to 1 after Abs). If every delay gives NaN, the
        // result is 0.
        double best = 0; double bestC = -1;
        // The 1e-9 slack keeps the last step (for example 1.0 with a step of 0.1) despite
        // floating-point drift. stepSec must be positive for the loop to end. Because the test is
        // strict, ties keep the smaller delay.
        for (double d = 0; d <= maxSec + 1e-9; d += stepSec)
        {
            var curves = Build(rpmBreaks, mapFuel, times, rpm, load, lambda, loadMin, d);
            if (!double.IsNaN(curves.Correlation) && curves.Correlation > bestC)
            {
                bestC = curves.Correlation;
                best = d;
            }
        }
        return best;
    }

    /// <summary>Linear interpolation of lambda at absolute time t (clamped to endpoints).</summary>
    private static double LambdaAt(IReadOnlyList<double> times, IReadOnlyList<double?> lambda, double t)
    {
        int n = times.Count;
        if (n == 0) return double.NaN;
        // Times outside the log take the first or last lambda. A null endpoint gives NaN.
        if (t <= times[0]) return lambda[0] ?? double.NaN;
        if (t >= times[n - 1]) return lambda[n - 1] ?? double.NaN;
        // binary search
        int lo = 0, hi = n - 1;
        // This finds the first index whose time is at least t.
        while (lo < hi) { int mid = (lo + hi) / 2; if (times[mid] < t) lo = mid + 1; else hi = mid; }
        // t > times[0] here, so lo is at least 1; the guard keeps k-1 valid anyway.
        int k = lo == 0 ? 1 : lo;
        double x0 = times[k - 1], x1 = times[k];
        double? y0 = lambda[k - 1], y1 = lambda[k];
        // If one neighbour is null, the other is returned. Duplicate timestamps also skip
        // interpolation.
        if (y0 is null || y1 is null || x1 <= x0) return y1 ?? y0 ?? double.NaN;
        // With times 1.0 and 2.0, lambdas 0.90 and 1.00, and t=1.25, tt is 0.25 and the result is
        // 0.925.
        double tt = (t - x0) / (x1 - x0);
        return y0.Value + tt * (y1.Value - y0.Value);
    }

    private static int NearestBin(double[] breaks, double v)
    {
        if (breaks.Length == 0) return -1;
        // On equal distance, the lower break wins.
        int best = 0; double bd = Math.Abs(v - breaks[0]);
        for (int i = 1; i < breaks.Length; i++)
        {
            double d = Math.Abs(v - breaks[i]);
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    /// <summary>Least-squares polynomial detrend of the given degree.</summary>
    public static double[] Detrend(double[] y, int degree)
    {
        int n = y.Length;
        int p = degree + 1;
        var valid = new List<int>();
        for (int i = 0; i < n; i++) if (!double.IsNaN(y[i])) valid.Add(i);
        var result = new double[n];
        for (int i = 0; i < n; i++) result[i] = double.NaN;
        // Fewer valid points than coefficients cannot fix the fit, so everything stays NaN.
        if (valid.Count < p) return result;

        var A = new double[p, p];
        var b = new double[p];
        foreach (int i in valid)
        {
            // Indices are mapped onto [-1,1] (n=5: 0→-1, 2→0, 4→1), so the powers up to x^10 stay
            // bounded.
            double x = n > 1 ? 2.0 * i / (n - 1) - 1.0 : 0;
            var pow = new double[2 * p];
            pow[0] = 1;
            // Powers go up to 2p-1 because normal-matrix entry A[a,c] sums x^(a+c).
            for (int k = 1; k < 2 * p; k++) pow[k] = pow[k - 1] * x;
            for (int a = 0; a < p; a++)
            {
                b[a] += pow[a] * y[i];
                for (int c = 0; c < p; c++) A[a, c] += pow[a + c];
            }
        }

        // coefs[a] multiplies x^a in the fitted trend.
        var coefs = Solve(A, b, p);
        foreach (int i in valid)
        {
            double x = n > 1 ? 2.0 * i / (n - 1) - 1.0 : 0;
            double fit = 0, xp = 1;
            for (int a = 0; a < p; a++) { fit += coefs[a] * xp; xp *= x; }
            result[i] = y[i] - fit;
        }
        return result;
    }

    /// <summary>Gauss–Jordan solve for a small matrix.</summary>
    private static double[] Solve(double[,] A, double[] b, int m)
    {
        for (int col = 0; col < m; col++)
        {
            int piv = col;
            for (int r = col + 1; r < m; r++)
                if (Math.Abs(A[r, col]) > Math.Abs(A[piv, col])) piv = r;
            // Partial pivoting: the row with the largest value in this column is swapped up.
            for (int c = 0; c < m; c++) (A[col, c], A[piv, c]) = (A[piv, c], A[col, c]);
            (b[col], b[piv]) = (b[piv], b[col]);
            double pv = A[col, col];
            // A near-zero pivot leaves its column unreduced. A and b are changed in place, and the
            // returned array is b itself.
            if (Math.Abs(pv) < 1e-12) continue;
            for (int c = 0; c < m; c++) A[col, c] /= pv;
            b[col] /= pv;
            for (int r = 0; r < m; r++)
            {
                if (r == col) continue;
                double f = A[r, col];
                for (int c = 0; c < m; c++) A[r, c] -= f * A[col, c];
                b[r] -= f * b[col];
            }
        }
        return b;
    }

    /// <summary>Pearson correlation over paired, non-NaN samples.</summary>
    private static double Correlate(double[] a, double[] b)
    {
        double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0; int n = 0;
        for (int i = 0; i < a.Length && i < b.Length; i++)
        {
            if (double.IsNaN(a[i]) || double.IsNaN(b[i])) continue;
            sa += a[i]; sb += b[i]; saa += a[i] * a[i]; sbb += b[i] * b[i]; sab += a[i] * b[i]; n++;
        }
        if (n < 3) return double.NaN;
        // Population moments: cov = E[ab] - E[a]E[b].
        double cov = sab / n - sa / n * (sb / n);
        double va = saa / n - sa / n * (sa / n);
        double vb = sbb / n - sb / n * (sb / n);
        // The negated tests also catch NaN. A nearly constant series yields NaN rather than a
        // division blow-up.
        if (!(va > 1e-12) || !(vb > 1e-12)) return double.NaN;
        return cov / Math.Sqrt(va * vb);
    }
}
