using System.Text.RegularExpressions;
using FuelMapTuner.Models;
using FuelMapTuner.Models.Workspace;

namespace FuelMapTuner.Services;

/// Matches log columns to semantic signals from the header names, with value
/// checks deciding which unit each column's readings are in.
public static class SignalMatcher
{
    /// Lowercased letters + digits only, with any unit suffix split off first.
    public static string NormalizeName(string header)
        => new string(UnitConversion.ParseHeader(header).Name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// Per-column stats that the matcher and the inference both work from.
    /// Columns with no readable values produce empty stats rather than being dropped,
    /// so every header is answerable by <see cref="ComputeStats(CsvLog,IEnumerable{string})"/>.
    public static Dictionary<string, ColumnStats> ComputeStats(CsvLog log)
        => ComputeStats(log, log.Headers);

    /// Restricted to <paramref name="headers"/>; rows are sampled so at most
    /// about 5000 values per column are looked at.
    public static Dictionary<string, ColumnStats> ComputeStats(CsvLog log, IEnumerable<string> headers)
    {
        var stats = new Dictionary<string, ColumnStats>(StringComparer.OrdinalIgnoreCase);
        const int MaxSamples = 5000;
        // Integer division, so the sample count lands between about 5000 and 10000; e.g. 12000
        // rows gives step 2 and 6000 values, and fewer than 5000 rows gives step 1 and every row.
        int step = Math.Max(1, log.Rows.Count / MaxSamples);
        foreach (var key in headers)
        {
            // A column with no channel metadata is treated as numeric, so only columns declared
            // non-numeric are kept from non-"Other" signals.
            bool numeric = !log.Channels.TryGetValue(key, out var meta) || meta.IsNumeric;
            var vals = new List<double>();
            for (int i = 0; i < log.Rows.Count; i += step)
            {
                // Missing cells, nulls, NaN and infinities are skipped, so the quantiles come from
                // finite readings only.
                if (log.Rows[i].TryGetValue(key, out var v) && v is { } d && double.IsFinite(d)) vals.Add(d);
            }
            // An unreadable column still gets an entry with Count 0, so lookups by header never
            // miss; Match skips such columns.
            if (vals.Count == 0) { stats[key] = new ColumnStats(key, 0, 0, 0, 0, 0, 0, numeric); continue; }
            vals.Sort();
            // Nearest-rank quantile with truncation: with 101 values, Q(0.05) is vals[5] and
            // Q(0.95) is vals[95]; the clamp keeps tiny lists in bounds.
            double Q(double q) => vals[Math.Clamp((int)(q * (vals.Count - 1)), 0, vals.Count - 1)];
            stats[key] = new ColumnStats(key, vals.Count, vals[0], vals[^1], Q(0.5), Q(0.05), Q(0.95), numeric);
        }
        return stats;
    }

    /// Find the best column for each signal. Name is the main evidence: learned or known
    /// alias (0.9–1.0), same or numbered name (0.95), or fuzzy similarity (≤ 0.75). A unit
    /// the values don't bear out costs 40%; each signal and each column is used at most
    /// once, strongest first.
    public static List<SignalMatch> Match(CsvLog log, IEnumerable<SignalDefinition> signals)
    {
        var stats = ComputeStats(log);
        var candidates = new List<SignalMatch>();
        foreach (var sig in signals)
        {
            // Only template or single signals are matched here; numbered instances are created
            // from them via MakeInstance when a header carries a number.
            if (sig.Instance > 0) continue; // concrete instances are not match targets
            foreach (var col in log.Headers)
            {
                // Indexing cannot throw because ComputeStats(log) writes an entry for every
                // header.
                var st = stats[col];
                if (st.Count == 0) continue;
                var (nameScore, nameWhy, numbered) = NameScore(sig, col);
                if (nameScore <= 0) continue;
                if (!st.IsNumeric && sig.Quantity != "Other") continue; // never hand a temperature a flag column
                var concrete = numbered > 0 ? sig.MakeInstance(numbered) : sig;
                var headerUnit = UnitConversion.ParseHeader(col).Unit;
                if (string.IsNullOrEmpty(headerUnit) && log.Channels.TryGetValue(col, out var m))
                    headerUnit = m.Unit;
                var (unit, unitOk, why) = InferUnit(concrete, st, headerUnit);
                // A unit the values don't support costs 40%: a 0.95 name falls to 0.57, still over
                // the 0.55 cut, but a 0.9 alias falls to 0.54 and is dropped.
                double score = nameScore * (unitOk ? 1.0 : 0.6);
                candidates.Add(new SignalMatch(concrete, col, unit, score,
                    $"{nameWhy}; {why}"));
            }
        }
        // Greedy: best candidates first, reject anything under 0.55.
        var result = new List<SignalMatch>();
        var usedSig = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedCol = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in candidates.OrderByDescending(c => c.Confidence))
        {
            // Candidates are sorted descending, so the first one under the floor ends the loop.
            if (c.Confidence < 0.55) break;
            // Greedy one-to-one: a column claimed by a stronger signal is gone for the weaker one,
            // and ties keep their candidate order because OrderByDescending is stable.
            if (usedSig.Contains(c.Signal.Id) || usedCol.Contains(c.Column)) continue;
            usedSig.Add(c.Signal.Id);
            usedCol.Add(c.Column);
            result.Add(c);
        }
        // A log that names only the numbered variants (KNOCK1–6, say): each general
        // signal with no column yet takes its lowest-numbered instance's column. With
        // more than one instance in the log the confidence is capped at 0.7.
        foreach (var group in result.Where(r => r.Signal.Instance > 0).GroupBy(r => r.Signal.BaseId, StringComparer.OrdinalIgnoreCase).ToList())
        {
            // The general signal already won its own column directly, so its instances don't
            // override it.
            if (usedSig.Contains(group.Key)) continue;
            var approx = signals.FirstOrDefault(s => string.Equals(s.Id, group.Key, StringComparison.OrdinalIgnoreCase));
            if (approx == null) continue;
            // Lowest instance number, e.g. KNOCK1 out of KNOCK1–6.
            var pick = group.OrderBy(r => r.Signal.Instance).First(); // lowest instance
            int count = group.Count();
            // With several instances the general signal is only an approximation, so confidence is
            // capped at 0.7; a single instance keeps its own score.
            double confidence = count == 1 ? pick.Confidence : Math.Min(pick.Confidence, 0.7);
            result.Add(new SignalMatch(approx, pick.Column, pick.SourceUnit, confidence,
                count == 1 ? $"the only {approx.Name} in this log ({pick.Signal.Id})"
                           : $"{count} in this log — using {pick.Signal.Id} for the general {approx.Id}"));
            // Marks the general id so a later group with the same base id can't add it twice.
            usedSig.Add(approx.Id);
        }
        return result;
    }

    /// The instance number a column names, for template signals; 0 when it names
    /// none or the signal is single-instance.
    public static int InstanceNumber(SignalDefinition sig, string header)
        => sig.Numbered ? NameScore(sig, header).Numbered : 0;

    /// How strongly a column's header names a signal: aliases (including the ones
    /// the user taught), then the canonical name, then — for numbered signals — a
    /// familiar name plus a number at the end, then a near-miss (name similarity
    /// ≥ 0.85). Nonzero `Numbered` says which instance the header named.
    private static (double Score, string Why, int Numbered) NameScore(SignalDefinition sig, string header)
    {
        string name = NormalizeName(header);
        // A header made only of punctuation or just a unit suffix never matches anything.
        if (name.Length == 0) return (0, "", 0);
        // Confirmed names outrank the built-ins — the user saying exactly what
        // a column is beats a general pattern.
        foreach (var alias in sig.LearnedAliases)
        {
            var (norm, numbered) = AliasNumber(alias);
            if (norm.Length > 0 && norm == name) return (1.0, "you matched this name before", numbered);
        }
        for (int i = 0; i < sig.Aliases.Count; i++)
        {
            var (norm, numbered) = AliasNumber(sig.Aliases[i]);
            if (norm.Length > 0 && norm == name)
                return (Math.Max(0.9, 1.0 - 0.005 * i), "known name", numbered);
        }
        if (name == NormalizeName(sig.Id) || name == NormalizeName(sig.Name))
            return (0.95, "same name", 0);
        if (sig.Numbered)
        {
            // familiar name + a number at the very end — NAME1 … NAME99.
            var m = Regex.Match(name, @"(\d+)(?!.*\d)");
            if (m.Success && int.TryParse(m.Value, out int n2) && n2 is >= 1 and <= 99)
            {
                var stripped = name.Remove(m.Index, m.Length);
                // The remaining base must be at least two characters and equal the id or an
                // unnumbered alias, so a lone letter plus a number does not match.
                if (stripped.Length >= 2 && (stripped == NormalizeName(sig.Id)
                    || (sig.Aliases.Concat(sig.LearnedAliases).Select(AliasNumber).Any(a => a.Numbered == 0 && a.Norm == stripped))))
                    return (0.95, $"known name, number {n2}", n2);
            }
        }
        double best = 0;
        foreach (var alias in sig.Aliases.Concat(sig.LearnedAliases).Select(AliasNumber).Where(a => a.Numbered == 0).Select(a => a.Norm)
                 .Append(NormalizeName(sig.Name)))
        {
            // Short names are left out of fuzzy matching; one edit in a four-letter name already
            // costs 25% similarity.
            if (alias.Length < 5 || name.Length < 5) continue;
            double s = Similarity(alias, name);
            if (s > best) best = s;
        }
        // Similarity 0.85 maps to 0.64 and a perfect 1.0 to 0.75, so fuzzy matches always rank
        // below exact ones.
        if (best >= 0.85) return (0.75 * best, "similar name", 0);
        return (0, "", 0);
    }

    private static double Similarity(string a, string b)
    {
        // Levenshtein distance over normalized names, as a 0..1 ratio.
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        // Edit distance 1 between two 8-character names gives 1 − 1/8 = 0.875.
        return 1.0 - (double)d[a.Length, b.Length] / Math.Max(a.Length, b.Length);
    }

    /// What unit a column's readings are in: a unit suffix on the header wins; otherwise
    /// decide from the value range (°C vs °F, AFR vs λ, psi vs bar, …). Falls back to the
    /// signal's own unit when we can't tell — the result says whether the values look like
    /// the signal at all.
    public static (string Unit, bool Confident, string Reason) InferUnit(SignalDefinition sig, ColumnStats st, string? headerUnit)
    {
        double med = st.Median, low = st.P05, high = st.P95;
        // A suffix only wins if it's a unit the signal can use — otherwise the value
        // checks get the column.
        if (!string.IsNullOrWhiteSpace(headerUnit))
        {
            var canon = UnitConversion.Canonical(headerUnit);
            // A suffix for the wrong kind of quantity, e.g. "%" on a temperature, is ignored and
            // the value checks decide instead.
            if (UnitConversion.CanConvert(canon, sig.Unit) || UnitConversion.QuantityOf(canon) == sig.Quantity)
                return (canon, true, $"unit {canon} from the log");
        }
        switch (sig.Quantity)
        {
            case "Time":
                // Time columns are taken to be in the signal's own unit.
                return (sig.Unit, InRange(sig, low, high), $"assumed {sig.Unit}");
            case "Mixture":
                // λ values sit around 1; AFR values sit around 12–15.
                if (med is >= 0.4 and <= 3.0) return ("λ", true, "values look like lambda");
                if (med is >= 6 and <= 25) return (StoichUnitFor(med), true, "values look like AFR");
                // Only reached when the median is outside 6–25, so the low end already lies in
                // 6–25 but the median does not; the unit is a guess and is reported as not
                // confident.
                if (high >= 6 && low <= 25 && low >= 6)
                    return ("AFR", false, "mostly out of range (AFR?)");
                return (sig.Unit, false, "values don't look like a mixture reading");
            case "Temperature":
                // Readings above the split are taken as °F; EGT is judged by its high end.
                string baseId = sig.BaseId.ToUpperInvariant();
                double split = baseId switch
                {
                    "IAT" or "AMBIENT_TEMP" => 55,
                    "EGT" => 1100,
                    _ => 100
                };
                // For EGT the 95th percentile must exceed 1100; for other temperatures the median
                // is compared. Temperature is always reported as confident.
                string tempUnit = (baseId == "EGT" ? high > split : med > split) ? "F" : "C";
                return (tempUnit, true, $"values look like °{tempUnit}");
            case "Pressure":
                return InferPressure(sig, st);
            default:
                return (sig.Unit, InRange(sig, low, high), InRange(sig, low, high) ? "values in the usual range" : "values outside the usual range");
        }
    }

    /// Which fuel's AFR scale a median reading suggests: under 8 methanol, under 11.5
    /// E85, otherwise gasoline.
    private static string StoichUnitFor(double medianAfr)
        => medianAfr < 8 ? "AFR (methanol)" : medianAfr < 11.5 ? "AFR (E85)" : "AFR";

    private static (string, bool, string) InferPressure(SignalDefinition sig, ColumnStats st)
    {
        // Only MAP, BARO and the boost target can be told apart as gauge or absolute.
        bool gaugeCapable = sig.BaseId.ToUpperInvariant() is "MAP" or "BARO" or "BOOST_TARGET";
        double med = st.Median;
        // BARO is judged by the median against barometric ranges in each unit.
        if (gaugeCapable && sig.BaseId.ToUpperInvariant() == "BARO")
        {
            // These ranges don't overlap, so the first test that fits decides the unit.
            if (med is >= 70 and <= 110) return ("kPa", true, "values look like kPa");
            if (med is >= 10 and <= 16) return ("psi", true, "values look like psi");
            if (med is >= 0.7 and <= 1.1) return ("bar", true, "values look like bar");
            return (sig.Unit, false, "values don't look like barometric pressure");
        }
        if (gaugeCapable)
        {
            // The −0.2 allowance lets small negative sensor noise still count as absolute.
            if (st.Min < -0.2)
            {
                // A real negative (not just sensor noise) means gauge pressure; how deep
                // the vacuum goes tells which unit it is in.
                if (st.Min >= -1.05) return ("bar (gauge)", true, "negative values: gauge pressure, looks like bar");
                // Vacuum can't go below about −1 bar or −14.7 psi, so deeper readings are taken as
                // kPa.
                if (st.Min >= -15.5) return ("psi (gauge)", true, "negative values: gauge pressure, looks like psi");
                return ("kPa (gauge)", true, "negative values: gauge pressure, looks like kPa");
            }
            if (st.Max <= 4.5) return ("bar", true, "values look like bar (absolute)");
            if (st.Max >= 15) return ("kPa", true, "values look like kPa (absolute)");
            // A maximum between 4.5 and 15 could be bar with boost or psi, so no unit is claimed.
            return (sig.Unit, false, "unclear pressure unit");
        }
        // For other pressures (fuel, oil) the median alone decides; exactly 130 counts as psi
        // because that test comes first.
        if (med is >= 1 and <= 9) return ("bar (gauge)", true, "values look like bar");
        if (med is >= 10 and <= 130) return ("psi (gauge)", true, "values look like psi");
        if (med is >= 130 and <= 900) return ("kPa (gauge)", true, "values look like kPa");
        return (sig.Unit, false, "unclear pressure unit");
    }

    private static bool InRange(SignalDefinition sig, double lo, double hi)
    {
        // A signal without both typical ends passes any range.
        if (sig.TypicalMin is not { } min || sig.TypicalMax is not { } max) return true;
        // Typical 0–100 allows readings from −10 to 110.
        double margin = (max - min) * 0.1; // 10% slack past either typical end
        return lo >= min - margin && hi <= max + margin;
    }

    internal static (string Norm, int Numbered) AliasNumber(string alias)
    {
        // "name@3" names instance 3; an '@' at index 0, a non-number after it, or 0 leaves the
        // whole alias as an unnumbered name.
        int at = alias.LastIndexOf('@');
        return at > 0 && int.TryParse(alias[(at + 1)..], out int n) && n > 0 ? (NormalizeName(alias[..at]), n) : (NormalizeName(alias), 0);
    }
}

/// A log column coming back to a signal: records what to call it and what unit its
/// readings are actually in.
public sealed record SignalRename(string FromKey, string ToId, string? FromUnit, string? ToUnit)
{
    /// True when both units are given, differ, and convert into each other.
    public bool UnitChanges
        => !string.IsNullOrWhiteSpace(FromUnit) && !string.IsNullOrWhiteSpace(ToUnit)
        && UnitConversion.Canonical(FromUnit!) != UnitConversion.Canonical(ToUnit!)
        && UnitConversion.CanConvert(FromUnit!, ToUnit!);
}

/// A value change found by the import — shown in the preview, accepted or cut first.
public sealed record NumberChange(string SignalId, string OldText, string NewText,
    string? FromUnit, string? ToUnit, int Index)
{
    /// Whether the import applies it; on by default.
    public bool Accept { get; set; } = true;
}
