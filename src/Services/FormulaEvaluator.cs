/*
 * Evaluates formulas whose channel references sit in square brackets against one row of channel
 * values. Evaluate normalises the bracketed names through ChannelKey and tries FormulaEngine
 * first. Only when FormulaEngine declines does it write the row's values into the text and pass it
 * to DataTable.Compute. Normalised text is cached per raw formula, and expressions that DataTable
 * rejects as bad syntax are remembered so later rows return null without another attempt.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FuelMapTuner.Services;

public sealed class FormulaEvaluator
{
    /// <summary>
    /// The lazy .*? stops at the first closing bracket, so "[a]+[b]" gives two tokens, a and b,
    /// rather than one spanning both.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"\[(.*?)\]", RegexOptions.Compiled);
    private readonly Dictionary<string, string> _normalizedCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the normalised text before values are substituted, so one syntax error marks that
    /// formula bad for every row.
    /// </summary>
    private readonly HashSet<string> _unparseable = new(StringComparer.Ordinal);

    public string Normalize(string formula)
    {
        if (string.IsNullOrWhiteSpace(formula)) return formula ?? "";
        if (_normalizedCache.TryGetValue(formula, out var cached)) return cached;

        var normalized = TokenRegex.Replace(
            formula,
            m => "[" + ChannelKey.Normalize(m.Groups[1].Value) + "]");
        _normalizedCache[formula] = normalized;
        return normalized;
    }

    public double? Evaluate(
        string formula,
        Dictionary<string, double?> row,
        bool expectBoolean = false,
        Models.Workspace.FormulaNullHandling nullHandling = Models.Workspace.FormulaNullHandling.TreatAsZero)
    {
        if (string.IsNullOrWhiteSpace(formula))
            return null;

        var expr = Normalize(formula);

        if (Models.Workspace.FormulaEngine.TryEvaluate(expr, row, expectBoolean, nullHandling, out var engineValue))
            return engineValue;

        // Checked only after the engine declines, so a formula listed here still reaches
        // FormulaEngine on each call.
        if (_unparseable.Contains(expr))
            return null;

        return EvaluateWithDataTable(expr, row, expectBoolean, nullHandling);
    }

    private double? EvaluateWithDataTable(
        string normalizedExpr,
        Dictionary<string, double?> row,
        bool expectBoolean,
        Models.Workspace.FormulaNullHandling nullHandling)
    {
        var expr = normalizedExpr;

        foreach (var kvp in row)
        {
            var token = "[" + ChannelKey.Normalize(kvp.Key) + "]";
            if (!expr.Contains(token))
                continue;

            if (!IsFiniteNumber(kvp.Value))
            {
                // A missing or non-finite value voids the whole result for boolean formulas and
                // under IgnoreCell; otherwise it counts as zero, so "[a]*2" with a null becomes
                // "0*2" and returns 0.
                if (expectBoolean || nullHandling == Models.Workspace.FormulaNullHandling.IgnoreCell)
                    return null;

                expr = expr.Replace(token, "0");
            }
            else
            {
                expr = expr.Replace(token, kvp.Value!.Value.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Bracketed names with no key in the row are still present here. Numeric formulas turn
        // them into zero unless IgnoreCell applies, while boolean formulas keep them and return
        // null at the check just below.
        if (!expectBoolean && (expr.Contains('[') || expr.Contains(']')))
        {
            if (nullHandling == Models.Workspace.FormulaNullHandling.IgnoreCell)
                return null;

            expr = System.Text.RegularExpressions.Regex.Replace(expr, @"\[[^\]]+\]", "0");
        }

        if (expr.Contains('[') || expr.Contains(']'))
            return null;

        if (expr.Contains("Infinity", StringComparison.OrdinalIgnoreCase) ||
            expr.Contains("NaN", StringComparison.OrdinalIgnoreCase))
            return null;

        expr = Models.Workspace.MapFormulaEvaluator.PrepareExpressionForDataTable(expr);

        try
        {
            // IIF turns the condition into 1 or 0, so a boolean formula still yields a number.
            if (expectBoolean)
                expr = $"IIF({expr}, 1, 0)";
            var result = new DataTable().Compute(expr, null);
            if (result is double d) return d;
            if (double.TryParse(result.ToString(), out var parsed))
                return double.IsFinite(parsed) ? parsed : null;
        }
        catch (SyntaxErrorException)
        {
            _unparseable.Add(normalizedExpr);
            return null;
        }
        catch (Exception)
        {
            return null;
        }

        return null;
    }

    public static List<string> ExtractTokens(string expression)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(expression)) return list;
        var i = 0;
        while (i < expression.Length)
        {
            if (expression[i] == '[')
            {
                var end = expression.IndexOf(']', i + 1);
                // A '[' with no later ']' is stepped over one character at a time, and "[ rpm ] +
                // []" gives just "rpm".
                if (end > i)
                {
                    var token = expression.Substring(i + 1, end - i - 1).Trim();
                    if (!string.IsNullOrWhiteSpace(token))
                        list.Add(token);
                    i = end + 1;
                    continue;
                }
            }
            i++;
        }

        return list;
    }

    public static bool IsFiniteNumber(double? value) =>
        value.HasValue && double.IsFinite(value.Value);
}
