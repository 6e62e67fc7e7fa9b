using System.Text;

namespace FuelMapTuner.Help;

/// <summary>
/// Plain-text search across the whole in-app manual.
/// </summary>
public static class ManualSearch
{
    /// <summary>
    /// Score is always positive for a returned hit.
    /// </summary>
    public sealed record Hit(ManualSection Section, int Score);

    // Synonyms broaden recall: when any term of a row appears in the question, the
    // whole row is added as extra terms, which score less than the question's own words.
    private static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rate"]          = new[]{ "rate", "rate of change", "roc", "derivative", "delta", "per second", "%/s", "%/second", "percent per second", "rpm/s", "slope", "how fast", "throttle rate", "tps rate", "throttle delta", "rpm rate", "changing" },
        ["time channel"]  = new[]{ "time channel", "delay channel", "time/delay", "time delay", "rolling average", "difference", "transport delay", "alignment" },
        ["math channel"]  = new[]{ "math channel", "formula", "expression", "computed channel", "derived channel" },
        ["filter"]        = new[]{ "filter", "row filter", "cell filter", "exclude", "condition", "sigma", "outlier" },
        ["map"]           = new[]{ "map", "fuel map", "target", "distribution", "total combined", "table", "3d map" },
        ["axis"]          = new[]{ "axis", "axes", "breakpoint", "rpm axis", "load axis", "reverse y" },
        ["scatter"]       = new[]{ "scatter", "scatter plot", "xy plot", "3d scatter" },
        ["power"]         = new[]{ "power", "horsepower", "hp", "torque", "bsfc", "dyno", "injector flow" },
        ["lambda"]        = new[]{ "lambda", "afr", "wideband", "o2", "mixture", "rich", "lean", "target lambda" },
        ["config"]        = new[]{ "config", "workspace", "save", "ftt", "settings file" },
        ["calculator"]    = new[]{ "calculator", "efi calculator", "injector size", "injector change", "bigger injectors", "fuel pressure", "duty cycle", "pulse width", "injector sizing", "fuel pump", "e85", "ethanol", "stoich", "airflow", "cfm", "boost", "altitude", "pressure ratio", "gearing", "gear ratio", "tire size", "mph", "convert", "conversion", "units" },
        ["density"]       = new[]{ "air density", "density", "iat", "air temp", "intake air temperature", "baro", "barometer", "barometric", "humidity", "density altitude", "iat comp", "baro comp", "comp table", "weather" },
        ["report"]        = new[]{ "report", "tune quality", "tune report", "check my setup", "diagnostics", "snapshot", "evaluate", "bias", "scatter pts", "coverage" },
        ["health"]        = new[]{ "health", "health scan", "problem", "problems", "warning", "alarm", "limit", "lean", "knock", "over-rev", "overrev", "oil pressure", "egt", "coolant", "dropout", "dropped samples", "gap" },
        ["electrical"]    = new[]{ "electrical", "coil", "dwell", "spark", "ignition", "amp", "amps", "current", "amp hour", "ah", "battery", "total loss", "voltage", "watts", "power draw" },
        ["ai"]            = new[]{ "ai", "mcp", "claude", "codex", "copilot", "chatgpt", "gemini", "ai assistant" },
    };

    // Words that carry a question's shape but nothing about the software.
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "how", "does", "what", "with", "can", "you", "are", "this",
        "that", "use", "work", "works", "make", "into", "from", "when", "where", "why",
        "which", "should", "my", "do", "get",
    };

    /// <summary>
    /// Search the manual. A title hit outranks a body hit, a heading hit adds to either,
    /// and synonyms add a little. Results are ranked by score, then section number.
    /// </summary>
    public static List<Hit> Search(string query, int max = 5)
    {
        // A blank query returns no hits, unlike ManualSection.Matches, which accepts everything.
        if (string.IsNullOrWhiteSpace(query)) return new();
        var (required, synonymTerms) = ExpandTerms(query);
        var hits = new List<Hit>();

        foreach (var s in ManualContent.Sections)
        {
            // Everything is lower-cased, because Has matches case-sensitively and the terms are
            // already lower case.
            var text  = s.SearchText.ToLowerInvariant();
            var title = s.Title.ToLowerInvariant();
            // Headings are joined with " | " so a whole-word term cannot straddle two headings.
            var heads = string.Join(" | ", s.Blocks.Where(b => b.Kind == BlockKind.Head).Select(b => b.Text)).ToLowerInvariant();

            var score = 0;
            // Per term: title 6, else body 2, plus heading 4, plus repeats. Example: "lambda" in
            // the title, in one heading and four times in the body gives 6+4+min(3,4-1) = 13.
            foreach (var t in required)
            {
                if (Has(title, t)) score += 6;
                else if (Has(text, t)) score += 2;
                if (Has(heads, t)) score += 4;
                // The first occurrence is already counted, so only repeats add, capped at 3. Terms
                // of 3 letters or fewer never get this bonus.
                if (t.Length > 3) score += Math.Clamp(Count(text, t) - 1, 0, 3);
            }
            foreach (var t in synonymTerms)
                if (Has(title, t)) score += 3; else if (Has(text, t)) score += 1;

            if (score > 0) hits.Add(new Hit(s, score));
        }
        // Ties go to the lower section number; unnumbered sections sort last.
        return hits.OrderByDescending(h => h.Score)
                   .ThenBy(h => int.TryParse(h.Section.Number, out var n) ? n : int.MaxValue)
                   .Take(max).ToList();
    }

    /// <summary>
    /// The query's own words (required) plus any synonyms its concepts bring in.
    /// Single letters and short words are dropped, but a two-character token that
    /// contains a digit ("i1", "%2") is kept. Stop words are never required terms.
    /// </summary>
    private static (HashSet<string> required, HashSet<string> synonymTerms) ExpandTerms(string query)
    {
        var q = query.ToLowerInvariant();
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Hyphens and '%' are not separators, so "over-rev" and "%2" each stay one token.
        foreach (var raw in q.Split(new[] { ' ', ',', ';', '.', '/', '(', ')', '"', '\'', '?', '!' },
                                    StringSplitOptions.RemoveEmptyEntries))
        {
            // "ai" is too short to be required, yet it can still pull in its synonym row below.
            var keep = raw.Length >= 3
                  || (raw.Length == 2 && raw.Any(char.IsDigit));   // %2, i1, i2
            if (keep && !StopWords.Contains(raw)) required.Add(raw);
        }

        var synonymTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A row fires when any of its entries appears in the whole lowered query, so phrases such
        // as "rate of change" count.
        foreach (var (_, terms) in Synonyms)
        {
            if (terms.Any(s => Has(q, s) && (s.Length > 3 || Has(q, s))))
                foreach (var t in terms)
                    if (!required.Contains(t)) synonymTerms.Add(t);
        }

        return (required, synonymTerms);
    }

    // Short words hide inside longer ones: rpm ~ gp[rpm], kpa ~ lp[kpa]. Only match
    // terms of up to 3 letters as whole words; longer terms match as substrings.
    private static bool Has(string text, string term) =>
        term.Length <= 3
            ? System.Text.RegularExpressions.Regex.IsMatch(
                  text, @"(?<![a-z0-9])" + System.Text.RegularExpressions.Regex.Escape(term) + @"(?![a-z0-9])")
            : text.Contains(term);

    private static int Count(string text, string term)
    {
        int c = 0, i = 0;
        // Counts non-overlapping occurrences: "aa" in "aaaa" counts 2.
        while ((i = text.IndexOf(term, i, StringComparison.Ordinal)) >= 0) { c++; i += term.Length; }
        return c;
    }

    /// <summary>
    /// A question becomes 'how do I ...' by searching — ask it, get the best
    /// section's overview + steps.
    /// </summary>
    public static string HowDoI(string question)
    {
        // Only three hits are fetched: one best match plus up to two related sections.
        var hits = Search(question, 3);
        if (hits.Count == 0)
            return $"No manual section clearly matches \"{question}\". Try list_manual_sections, or rephrase.";

        var top = hits[0].Section;
        var sb = new StringBuilder();
        sb.AppendLine($"Best match: section {top.Number} — {top.Title}  (id: {top.Id})");
        sb.AppendLine();
        // Only the first paragraph is shown. Steps from every Steps block are merged and numbered
        // continuously.
        var para = top.Blocks.FirstOrDefault(b => b.Kind == BlockKind.Para)?.Text;
        if (para != null) sb.AppendLine(para).AppendLine();
        var steps = top.Blocks.Where(b => b.Kind == BlockKind.Steps && b.Items != null)
                              .SelectMany(b => b.Items!).ToList();
        if (steps.Count > 0)
        {
            sb.AppendLine("Steps:");
            for (int i = 0; i < steps.Count; i++) sb.AppendLine($"  {i + 1}. {steps[i]}");
            sb.AppendLine();
        }
        sb.AppendLine($"Read the full section with get_manual_section(\"{top.Id}\").");
        if (hits.Count > 1)
            sb.AppendLine("Related: " + string.Join(", ",
                hits.Skip(1).Select(h => $"{h.Section.Number} {h.Section.Title} ({h.Section.Id})")));
        return sb.ToString().TrimEnd();
    }
}
