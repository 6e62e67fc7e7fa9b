using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FuelMapTuner.Services;

/// <summary>Rewrites formulas (and templates) when a signal is re-bound.</summary>
public static class SignalMigration
{
    private const string Num = @"-?\d+(?:\.\d+)?|-?\.\d+";
    private const string Op = @"<=|>=|==|!=|<|>|=";

    /// <summary>Rewrite every [Token] per the renames: a token is replaced by
    /// the rename's ToId when that differs from the token's own id.</summary>
    public static string RewriteTokens(string expr,
        IReadOnlyDictionary<string, SignalRename> renames)
    {
        // A null expr comes back as an empty string, not null, so callers can always use the
        // result as text.
        if (string.IsNullOrEmpty(expr) || renames.Count == 0) return expr ?? "";
        return Token.Replace(expr, m =>
        {
            var inner = ChannelKey.Normalize(m.Groups[1].Value);
            if (!renames.TryGetValue(inner, out var r)) return m.Value;
            // A rename whose target normalizes to the token's own id leaves the original spelling
            // in place, so case-only or spacing-only differences are not rewritten.
            return inner != ChannelKey.Normalize(r.ToId) ? $"[{r.ToId}]" : m.Value;
        });
    }

    /// <summary>Remap a single channel id field (hotkey target, mention…).</summary>
    public static string RewriteId(string id,
        IReadOnlyDictionary<string, SignalRename> renames)
    {
        if (string.IsNullOrWhiteSpace(id)) return id ?? "";
        return renames.TryGetValue(ChannelKey.Normalize(id), out var r) ? r.ToId : id;
    }

    /// <summary>Compares applied to renamed channels whose unit changes
    /// (°C ↔ °F): the numeric literal is converted between the channels' units.
    /// Returns proposed literal changes, for the user to Accept/Reject in the
    /// migration dialog — never applied silently.</summary>
    public static List<NumberChange> FindNumberChanges(string expr,
        IEnumerable<SignalRename> renames)
    {
        var changes = new List<NumberChange>();
        if (string.IsNullOrEmpty(expr)) return changes;
        foreach (var r in renames.Where(r => r.UnitChanges))
        {
            // The match is on the new id because this runs on an already token-rewritten formula;
            // the brackets are escaped so ids with regex characters match literally.
            var tok = Regex.Escape("[" + r.ToId + "]");
            foreach (Match m in Regex.Matches(expr,
                $@"{tok}\s*(?:{Op})\s*({Num})", RegexOptions.IgnoreCase))
                changes.Add(Change(r, m.Groups[1]));
            // The second pass catches the literal-first form, such as "100 < [X]"; both passes are
            // merged and sorted by position afterwards.
            foreach (Match m in Regex.Matches(expr,
                $@"({Num})\s*(?:{Op})\s*{tok}", RegexOptions.IgnoreCase))
                changes.Add(Change(r, m.Groups[1]));
        }
        return changes.OrderBy(c => c.Index).ToList();
    }

    private static NumberChange Change(SignalRename r, Group g)
    {
        // Num allows only digits, a dot and a leading minus, so invariant parsing cannot fail on a
        // match.
        var v = double.Parse(g.Value, CultureInfo.InvariantCulture);
        var converted = FormatLike(UnitConversion.Convert(v, r.FromUnit, r.ToUnit), g.Value);
        return new NumberChange(r.ToId, g.Value, converted,
            r.FromUnit, r.ToUnit, g.Index);
    }

    /// Rendering that keeps at least the original's decimals (and enough
    /// places for about three significant figures), at most four places,
    /// trailing zeros dropped: 0→32, 150→302.
    private static string FormatLike(double value, string original)
    {
        var dec = original.Contains('.')
            ? original.Length - original.IndexOf('.') - 1 : 0;
        // For example, 302 gives mag 2 and no extra places, while 0.5 gives mag -1 and 3 extra
        // places, for about three significant figures.
        double mag = value == 0 ? 0 : Math.Floor(Math.Log10(Math.Abs(value)));
        int extra = (int)Math.Max(0, 2 - mag);
        int places = Math.Clamp(Math.Max(dec, extra), 0, 4);
        return Math.Round(value, places)
            .ToString("0." + new string('#', Math.Max(places, 0)),
                      CultureInfo.InvariantCulture)
            .TrimEnd('.');
    }

    /// Apply the accepted literal changes (only where the original text is
    /// still in place) to an already token-rewritten formula.
    public static string ApplyNumberChanges(string expr,
        IEnumerable<NumberChange> changes)
    {
        var s = expr;
        // Applying from the highest index down keeps earlier indices valid when a replacement
        // changes length.
        foreach (var c in changes.Where(c => c.Accept).OrderByDescending(c => c.Index))
            if (c.Index >= 0 && c.Index + c.OldText.Length <= s.Length
                && s.Substring(c.Index, c.OldText.Length) == c.OldText)
                s = s[..c.Index] + c.NewText + s[(c.Index + c.OldText.Length)..];
        return s;
    }

    private static readonly Regex Token = new(@"\[([^\[\]]+)\]", RegexOptions.Compiled);

    /// <summary>Plans the rewrite of one stored value that refers to signals: a formula with
    /// [tokens], or a bare channel id.</summary>
    public static class ReferenceMigration
    {
        /// <summary>
        /// The planned change for <paramref name="raw"/>, or null when nothing changes. A value
        /// with [tokens] has its tokens renamed and its numbers compared with a renamed signal
        /// proposed in the new unit; any other value is renamed as a whole id, unless only its
        /// spelling would change. A picker's placeholder entry (pickerHints) names no channel and
        /// is left alone. The label, when given, is added to where.
        /// </summary>
        public static FuelMapTuner.ViewModels.SignalMigrationItem? PlanValue(string? raw,
            Dictionary<string, SignalRename> renames, string where, string? label,
            IReadOnlyCollection<string> pickerHints)
        {
            if (string.IsNullOrWhiteSpace(raw) || renames.Count == 0 || pickerHints.Contains(raw)) return null;
            string after;
            var numbers = new List<NumberChange>();
            if (Token.IsMatch(raw))
            {
                after = RewriteTokens(raw, renames);
                // Only renames whose old name the value itself uses can have numbers beside them.
                var used = Token.Matches(raw).Select(m => ChannelKey.Normalize(m.Groups[1].Value))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                numbers = FindNumberChanges(after, renames.Values.Where(r => used.Contains(r.FromKey)));
            }
            else
            {
                after = RewriteId(raw, renames);
                if (ChannelKey.Normalize(after) == ChannelKey.Normalize(raw)) return null;
            }
            if (after == raw && numbers.Count == 0) return null;
            return new FuelMapTuner.ViewModels.SignalMigrationItem
            {
                Where = label == null ? where : $"{where} ({label})",
                Before = raw, After = after, Numbers = numbers
            };
        }
    }
}
