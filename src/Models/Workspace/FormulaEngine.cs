/*
 * Evaluates user-written formulas against one row of named channel values and returns a number, a
 * 1/0 truth value, or null when the formula cannot apply to that row. The text is tokenized, then
 * parsed by recursive descent into a tree whose nodes know at parse time whether they yield a
 * boolean or a number, and that tree is cached by the exact formula text. Parsing gives each
 * bracketed channel name a slot index. At evaluation the row is copied into an array in slot
 * order, and the tree reads from that array. Any failure during evaluation, such as division by
 * zero or a non-finite result, passes up the tree and becomes a null result.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;

namespace FuelMapTuner.Models.Workspace;

/// <summary>
/// Security-safe evaluator for calculated columns and virtual channels.
/// This is intentionally not a scripting host: no reflection, no delegates,
/// no runtime code execution. Expressions are parsed into an immutable node
/// tree and cached by formula text.
/// </summary>
public static class FormulaEngine
{
    /// <summary>
    /// Keys compare with ordinal rules, so "[a]+1" and "[a] + 1" are compiled and stored
    /// separately. A null value records text that failed to compile, so bad text is not parsed
    /// again on every row.
    /// </summary>
    private static readonly Dictionary<string, CompiledFormula?> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns false only when the formula is blank or cannot be compiled. A formula that compiles
    /// but cannot produce a value for this row still returns true, with a null result, so callers
    /// need to check both.
    /// </summary>
    public static bool TryEvaluate(
        string formula,
        IReadOnlyDictionary<string, double?> row,
        bool expectBoolean,
        FormulaNullHandling nullHandling,
        out double? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(formula)) return false;
        var compiled = GetOrCompile(formula);
        if (compiled is null) return false;
        result = compiled.Evaluate(row, expectBoolean, nullHandling);
        return true;
    }

    /// <summary>
    /// Removes compiled formulas and remembered failures alike, so the next call for any text
    /// compiles it again.
    /// </summary>
    public static void ClearCache()
    {
        lock (Cache)
        {
            Cache.Clear();
        }
    }

    /// <summary>
    /// The lock is held only around lookup and store, not during parsing. Two threads asking for
    /// the same new text can therefore both compile it, and the later store replaces the earlier
    /// with an equivalent tree.
    /// </summary>
    private static CompiledFormula? GetOrCompile(string formula)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(formula, out var cached))
                return cached;
        }

        CompiledFormula? compiled;
        try
        {
            // Any exception from tokenizing or parsing is handled the same way as a null result:
            // the text is remembered as uncompilable.
            compiled = Parser.Compile(formula);
        }
        catch
        {
            compiled = null;
        }

        lock (Cache)
        {
            Cache[formula] = compiled;
        }
        return compiled;
    }

    /// <summary>
    /// Pairs a parsed tree with the variable names in slot order; each VarNode index refers to a
    /// position in _variables.
    /// </summary>
    private sealed class CompiledFormula
    {
        private readonly Node _root;
        private readonly string[] _variables;

        public CompiledFormula(Node root, string[] variables)
        {
            _root = root;
            _variables = variables;
        }

        /// <summary>
        /// Fills a value array in slot order from the row, then evaluates the tree once. For "[MAP]
        /// / [RPM]" with MAP 100 and RPM 2000, values is {100, 2000} and the result is 0.05. With
        /// RPM 0 the division fails and the result is null.
        /// </summary>
        public double? Evaluate(
            IReadOnlyDictionary<string, double?> row,
            bool expectBoolean,
            FormulaNullHandling nullHandling)
        {
            // A fresh array per call keeps evaluations independent of each other; the tree itself
            // holds no per-row state.
            var values = _variables.Length == 0 ? Array.Empty<double>() : new double[_variables.Length];
            for (int i = 0; i < _variables.Length; i++)
            {
                // An absent name and a present null both leave value null, and NaN or infinity is
                // handled below exactly like a missing value.
                row.TryGetValue(_variables[i], out double? value);
                if (value is double finite && double.IsFinite(finite))
                {
                    values[i] = finite;
                    continue;
                }

                // Boolean filters and conditions need a concrete TRUE/FALSE;
                // a missing channel means the predicate does not apply.
                // IgnoreCell means: if any referenced channel is missing,
                // suppress this cell even for arithmetic formulas.
                if (expectBoolean || nullHandling == FormulaNullHandling.IgnoreCell)
                    return null;
                // For arithmetic under any other null handling, a missing or non-finite channel
                // counts as 0. For example, "[a] + [b]" with b missing yields a.
                values[i] = 0;
            }

            // A formula of the wrong kind gives null: a comparison used where a number is
            // expected, or an arithmetic formula used as a filter.
            if (expectBoolean != _root.IsBoolean)
                return null;
            if (!_root.TryEval(values, out double result))
                return null;
            if (expectBoolean)
                return result != 0 ? 1 : 0;
            // Overflow such as 1e308 * 10 gives infinity, which is reported as null rather than
            // passed on.
            return double.IsFinite(result) ? result : null;
        }
    }

    /// <summary>
    /// Base of the expression tree. TryEval returns false when no value can be computed, and every
    /// composite node passes that failure straight up. IsBoolean depends only on the node's shape,
    /// not on row values, which lets the parser check types before any row is seen.
    /// </summary>
    private abstract class Node
    {
        public virtual bool IsBoolean => false;
        public abstract bool TryEval(double[] vars, out double result);
    }

    private sealed class ConstNode : Node
    {
        private readonly double _value;
        public ConstNode(double value) { _value = value; }
        public override bool TryEval(double[] vars, out double result) { result = _value; return true; }
    }

    private sealed class VarNode : Node
    {
        private readonly int _index;
        public VarNode(int index) { _index = index; }
        /// <summary>
        /// The parser assigns this index at the same moment it adds the name to the variable list,
        /// so it is always within the array built from that list.
        /// </summary>
        public override bool TryEval(double[] vars, out double result) { result = vars[_index]; return true; }
    }

    private sealed class NegateNode : Node
    {
        private readonly Node _operand;
        public NegateNode(Node operand) { _operand = operand; }
        public override bool TryEval(double[] vars, out double result)
        {
            if (!_operand.TryEval(vars, out double value)) { result = 0; return false; }
            result = -value;
            return true;
        }
    }

    private sealed class NotNode : Node
    {
        private readonly Node _operand;
        public NotNode(Node operand) { _operand = operand; }
        public override bool IsBoolean => true;
        public override bool TryEval(double[] vars, out double result)
        {
            if (!_operand.TryEval(vars, out double value)) { result = 0; return false; }
            // The parser only builds this over a boolean operand; any nonzero value counts as true
            // and yields 0.
            result = value == 0 ? 1 : 0;
            return true;
        }
    }

    private enum BinaryOp
    {
        Add,
        Subtract,
        Multiply,
        Divide,
        Modulo,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual,
        Equal,
        NotEqual,
        And,
        Or,
    }

    private sealed class BinaryNode : Node
    {
        private readonly BinaryOp _op;
        private readonly Node _left;
        private readonly Node _right;

        public BinaryNode(BinaryOp op, Node left, Node right)
        {
            _op = op;
            _left = left;
            _right = right;
        }

        /// <summary>
        /// Relies on enum order: every member from Less onward (comparisons, equality, And, Or)
        /// yields 1 or 0, and the arithmetic members before it do not.
        /// </summary>
        public static bool ProducesBoolean(BinaryOp op) => op >= BinaryOp.Less;

        public override bool IsBoolean => ProducesBoolean(_op);

        public override bool TryEval(double[] vars, out double result)
        {
            result = 0;
            // Both operands are evaluated before the operator is examined, so And and Or do not
            // short-circuit. "[b] != 0 && [a] / [b] > 1" fails when b is 0 even though the left
            // side is false; iif is the way to guard a division.
            if (!_left.TryEval(vars, out double a) || !_right.TryEval(vars, out double b))
                return false;
            switch (_op)
            {
                case BinaryOp.Add: result = a + b; return true;
                case BinaryOp.Subtract: result = a - b; return true;
                case BinaryOp.Multiply: result = a * b; return true;
                case BinaryOp.Divide:
                    // Division by zero fails the whole formula instead of producing infinity.
                    if (b == 0) return false;
                    result = a / b;
                    return true;
                case BinaryOp.Modulo:
                    if (b == 0) return false;
                    result = a % b;
                    return true;
                case BinaryOp.Less: result = a < b ? 1 : 0; return true;
                case BinaryOp.LessOrEqual: result = a <= b ? 1 : 0; return true;
                case BinaryOp.Greater: result = a > b ? 1 : 0; return true;
                case BinaryOp.GreaterOrEqual: result = a >= b ? 1 : 0; return true;
                case BinaryOp.Equal: result = a == b ? 1 : 0; return true;
                case BinaryOp.NotEqual: result = a != b ? 1 : 0; return true;
                case BinaryOp.And: result = a != 0 && b != 0 ? 1 : 0; return true;
                case BinaryOp.Or: result = a != 0 || b != 0 ? 1 : 0; return true;
                default: return false;
            }
        }
    }

    private sealed class ConditionalNode : Node
    {
        private readonly Node _condition;
        private readonly Node _whenTrue;
        private readonly Node _whenFalse;

        public ConditionalNode(Node condition, Node whenTrue, Node whenFalse)
        {
            _condition = condition;
            _whenTrue = whenTrue;
            _whenFalse = whenFalse;
        }

        // iif(condition, a, b) is boolean only when both branches are boolean.
        // With numeric branches it yields a number, so formulas can say:
        //   iif(ok, Observed/Expected, default) != 1
        public override bool IsBoolean => _whenTrue.IsBoolean && _whenFalse.IsBoolean;

        /// <summary>
        /// Only the chosen branch is evaluated, so a failure in the other branch does not matter.
        /// iif([b] != 0, [a] / [b], 0) gives 0 when b is 0.
        /// </summary>
        public override bool TryEval(double[] vars, out double result)
        {
            result = 0;
            if (!_condition.TryEval(vars, out double condition)) return false;
            return condition == 0 ? _whenFalse.TryEval(vars, out result)
                                  : _whenTrue.TryEval(vars, out result);
        }
    }

    /// <summary>
    /// Applies a built-in math function by its lowercased name. BuildCall has already checked the
    /// name and argument count, so values[0] is filled, and values[1] is filled for two-argument
    /// calls.
    /// </summary>
    private sealed class FunctionNode : Node
    {
        private readonly string _name;
        private readonly Node[] _args;

        public FunctionNode(string name, Node[] args)
        {
            _name = name;
            _args = args;
        }

        public override bool TryEval(double[] vars, out double result)
        {
            result = 0;
            // Small argument lists use a four-slot stack buffer, which avoids a heap allocation
            // for each row.
            Span<double> values = _args.Length <= 4 ? stackalloc double[4] : new double[_args.Length];
            for (int i = 0; i < _args.Length; i++)
            {
                if (!_args[i].TryEval(vars, out values[i])) return false;
            }

            switch (_name)
            {
                case "abs":
                    result = Math.Abs(values[0]);
                    break;
                case "sqrt":
                    // Domain errors, here a negative square root and below a non-positive
                    // logarithm input or a base of 1, fail the formula instead of yielding NaN.
                    if (values[0] < 0) return false;
                    result = Math.Sqrt(values[0]);
                    break;
                case "round":
                    // With one argument this rounds to an integer with halves away from zero, so
                    // round(2.5) is 3 and round(-2.5) is -3. With two, the digit count is itself
                    // rounded and clamped to 0..15: round(x, 1.5) uses 2 digits and round(x, 20)
                    // uses 15.
                    if (_args.Length == 1) result = Math.Round(values[0], MidpointRounding.AwayFromZero);
                    else result = Math.Round(values[0],
                        Math.Clamp((int)Math.Round(values[1], MidpointRounding.AwayFromZero), 0, 15),
                        MidpointRounding.AwayFromZero);
                    break;
                case "floor": result = Math.Floor(values[0]); break;
                case "ceil":
                case "ceiling": result = Math.Ceiling(values[0]); break;
                case "sin": result = Math.Sin(values[0]); break;
                case "cos": result = Math.Cos(values[0]); break;
                case "log":
                    if (_args.Length == 1)
                    {
                        if (values[0] <= 0) return false;
                        result = Math.Log(values[0]);
                    }
                    else
                    {
                        if (values[0] <= 0 || values[1] <= 0 || values[1] == 1) return false;
                        // Gives the logarithm of the first argument in the base given by the
                        // second; the one-argument form above is the natural logarithm.
                        result = Math.Log(values[0], values[1]);
                    }
                    break;
                case "pow": result = Math.Pow(values[0], values[1]); break;
                case "min": result = Math.Min(values[0], values[1]); break;
                case "max": result = Math.Max(values[0], values[1]); break;
                default: return false;
            }
            // pow and other functions can still overflow or produce NaN, as pow(-8, 0.5) does;
            // such results fail here instead of being returned.
            return double.IsFinite(result);
        }
    }

    /// <summary>
    /// Has one method per precedence level, from lowest to highest: or, and, equality, comparison,
    /// additive, multiplicative, unary, primary. Each binary level loops left to right, so "[a] -
    /// [b] - [c]" is ([a] - [b]) - [c]. Variables get slot numbers in order of first appearance
    /// while parsing.
    /// </summary>
    private static class Parser
    {
        /// <summary>
        /// Gives the fixed argument count for each function; -1 means one or two arguments are
        /// accepted. Lookup ignores case, so ABS and Abs are found. iif is not listed because
        /// BuildCall handles it before consulting this table.
        /// </summary>
        private static readonly Dictionary<string, int> FunctionArity = new(StringComparer.OrdinalIgnoreCase)
        {
            ["abs"] = 1,
            ["sqrt"] = 1,
            ["floor"] = 1,
            ["ceil"] = 1,
            ["ceiling"] = 1,
            ["sin"] = 1,
            ["cos"] = 1,
            ["pow"] = 2,
            ["min"] = 2,
            ["max"] = 2,
            ["round"] = -1,
            ["log"] = -1,
        };

        private enum TokenKind
        {
            Number,
            Variable,
            Identifier,
            Operator,
            OpenParen,
            CloseParen,
            Comma,
        }

        /// <summary>
        /// Text holds the operator spelling or the variable or identifier name; it is null for
        /// parentheses and commas.
        /// </summary>
        private sealed class Token
        {
            public TokenKind Kind;
            public double Number;
            public string? Text;
        }

        /// <summary>
        /// Compilation fails when tokenizing fails, when the text holds no tokens, when any level
        /// rejects its input, or when tokens remain after a complete expression, as in "[a] [b]".
        /// </summary>
        public static CompiledFormula? Compile(string formula)
        {
            var tokens = Tokenize(formula);
            if (tokens is null || tokens.Count == 0) return null;
            var variables = new List<string>();
            // Variable names match ignoring case, so [RPM] and [rpm] share one slot, and the
            // spelling seen first is the one looked up in the row.
            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int pos = 0;
            var root = ParseOr(tokens, ref pos, variables, index);
            if (root is null || pos != tokens.Count) return null;
            return new CompiledFormula(root, variables.ToArray());
        }

        /// <summary>
        /// And and Or need two boolean operands, and every other operator needs two numeric ones.
        /// "[a] &gt; 1 &amp;&amp; [b] &lt; 2" is accepted, while "([a] &gt; 1) + 1" and "([a] &gt;
        /// 1) == ([b] &gt; 1)" are rejected. A rejection here ends the whole parse.
        /// </summary>
        private static Node? MakeBinary(BinaryOp op, Node left, Node right)
        {
            bool expectBoolean = op is BinaryOp.And or BinaryOp.Or;
            if (left.IsBoolean != expectBoolean || right.IsBoolean != expectBoolean)
                return null;
            return new BinaryNode(op, left, right);
        }

        private static Node? ParseOr(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var left = ParseAnd(tokens, ref pos, vars, index);
            if (left is null) return null;
            // Peek returns null past the end of the list, which fails the pattern and ends the
            // loop; the same holds at every level below.
            while (Peek(tokens, pos) is { Kind: TokenKind.Operator, Text: "||" })
            {
                pos++;
                var right = ParseAnd(tokens, ref pos, vars, index);
                if (right is null) return null;
                left = MakeBinary(BinaryOp.Or, left, right);
                if (left is null) return null;
            }
            return left;
        }

        private static Node? ParseAnd(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var left = ParseEquality(tokens, ref pos, vars, index);
            if (left is null) return null;
            while (Peek(tokens, pos) is { Kind: TokenKind.Operator, Text: "&&" })
            {
                pos++;
                var right = ParseEquality(tokens, ref pos, vars, index);
                if (right is null) return null;
                left = MakeBinary(BinaryOp.And, left, right);
                if (left is null) return null;
            }
            return left;
        }

        private static Node? ParseEquality(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var left = ParseComparison(tokens, ref pos, vars, index);
            if (left is null) return null;
            while (Peek(tokens, pos) is { Kind: TokenKind.Operator, Text: { } op }
                   && (op == "==" || op == "!="))
            {
                pos++;
                var right = ParseComparison(tokens, ref pos, vars, index);
                if (right is null) return null;
                left = MakeBinary(op == "==" ? BinaryOp.Equal : BinaryOp.NotEqual, left, right);
                if (left is null) return null;
            }
            return left;
        }

        private static Node? ParseComparison(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var left = ParseAdditive(tokens, ref pos, vars, index);
            if (left is null) return null;
            // Because comparisons group leftward and produce booleans, a chain like "1 < [a] < 5"
            // is rejected: the second comparison gets a boolean left operand.
            while (Peek(tokens, pos) is { Kind: TokenKind.Operator, Text: { } op }
                   && (op == "<" || op == "<=" || op == ">" || op == ">="))
            {
                pos++;
                var right = ParseAdditive(tokens, ref pos, vars, index);
                if (right is null) return null;
                var binary = op switch
                {
                    "<" => BinaryOp.Less,
                    "<=" => BinaryOp.LessOrEqual,
                    ">" => BinaryOp.Greater,
                    _ => BinaryOp.GreaterOrEqual,
                };
                left = MakeBinary(binary, left, right);
                if (left is null) return null;
            }
            return left;
        }

        private static Node? ParseAdditive(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var left = ParseMultiplicative(tokens, ref pos, vars, index);
            if (left is null) return null;
            while (Peek(tokens, pos) is { Kind: TokenKind.Operator, Text: { } op }
                   && (op == "+" || op == "-"))
            {
                pos++;
                var right = ParseMultiplicative(tokens, ref pos, vars, index);
                if (right is null) return null;
                left = MakeBinary(op == "+" ? BinaryOp.Add : BinaryOp.Subtract, left, right);
                if (left is null) return null;
            }
            return left;
        }

        private static Node? ParseMultiplicative(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var left = ParseUnary(tokens, ref pos, vars, index);
            if (left is null) return null;
            while (Peek(tokens, pos) is { Kind: TokenKind.Operator, Text: { } op }
                   && (op == "*" || op == "/"))
            {
                pos++;
                var right = ParseUnary(tokens, ref pos, vars, index);
                if (right is null) return null;
                left = MakeBinary(op == "*" ? BinaryOp.Multiply : BinaryOp.Divide, left, right);
                if (left is null) return null;
            }
            return left;
        }

        /// <summary>
        /// Prefix operators may repeat, as in "--[a]" or "!![ok]". Minus needs a numeric operand
        /// and not needs a boolean one. Unary plus adds no node, so the operand keeps whatever kind
        /// it had.
        /// </summary>
        private static Node? ParseUnary(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var token = Peek(tokens, pos);
            if (token is null) return null;
            if (token.Kind == TokenKind.Operator && token.Text == "-")
            {
                pos++;
                var operand = ParseUnary(tokens, ref pos, vars, index);
                return operand is not null && !operand.IsBoolean
                    ? new NegateNode(operand)
                    : null;
            }
            if (token.Kind == TokenKind.Operator && token.Text == "+")
            {
                pos++;
                return ParseUnary(tokens, ref pos, vars, index);
            }
            if (token.Kind == TokenKind.Operator && token.Text == "!")
            {
                pos++;
                var operand = ParseUnary(tokens, ref pos, vars, index);
                return operand is not null && operand.IsBoolean
                    ? new NotNode(operand)
                    : null;
            }
            return ParsePrimary(tokens, ref pos, vars, index);
        }

        private static Node? ParsePrimary(List<Token> tokens, ref int pos,
            List<string> vars, Dictionary<string, int> index)
        {
            var token = Peek(tokens, pos);
            if (token is null) return null;

            switch (token.Kind)
            {
                case TokenKind.Number:
                    pos++;
                    return new ConstNode(token.Number);

                case TokenKind.Variable:
                {
                    pos++;
                    string name = token.Text!;
                    // The first appearance takes the next slot and later appearances reuse it, so
                    // "[a] * [a]" has one slot.
                    if (!index.TryGetValue(name, out int variableIndex))
                    {
                        variableIndex = vars.Count;
                        vars.Add(name);
                        index[name] = variableIndex;
                    }
                    return new VarNode(variableIndex);
                }

                // A bare identifier is valid only as a function name immediately followed by an
                // opening parenthesis; a lone word fails the parse.
                case TokenKind.Identifier:
                {
                    string name = token.Text!;
                    pos++;
                    var next = Peek(tokens, pos);
                    if (next is null || next.Kind != TokenKind.OpenParen) return null;
                    pos++;
                    var args = new List<Node>();
                    next = Peek(tokens, pos);
                    // "abs()" produces an empty argument list, which BuildCall rejects for every
                    // known name.
                    if (next is { Kind: TokenKind.CloseParen })
                    {
                        pos++;
                    }
                    else
                    {
                        while (true)
                        {
                            // Each argument is a full expression parsed from the lowest level, so
                            // "max([a] + 1, [b] * 2)" works; the loop ends only at ")", and any
                            // other token fails.
                            var arg = ParseOr(tokens, ref pos, vars, index);
                            if (arg is null) return null;
                            args.Add(arg);
                            next = Peek(tokens, pos);
                            if (next is { Kind: TokenKind.Comma })
                            {
                                pos++;
                                continue;
                            }
                            if (next is { Kind: TokenKind.CloseParen }) pos++;
                            else return null;
                            break;
                        }
                    }
                    return BuildCall(name, args);
                }

                // Parentheses only group and produce no node of their own.
                case TokenKind.OpenParen:
                {
                    pos++;
                    var inside = ParseOr(tokens, ref pos, vars, index);
                    if (inside is null) return null;
                    var close = Peek(tokens, pos);
                    if (close is null || close.Kind != TokenKind.CloseParen) return null;
                    pos++;
                    return inside;
                }

                default:
                    return null;
            }
        }

        private static Node? BuildCall(string name, List<Node> args)
        {
            // iif(condition, whenTrue, whenFalse) is parsed as a conditional
            // node rather than a function call; its condition must be boolean.
            if (string.Equals(name, "iif", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Count != 3 || !args[0].IsBoolean) return null;
                return new ConditionalNode(args[0], args[1], args[2]);
            }
            // Unknown names fail the parse; functions that take either one or two arguments are
            // marked -1 in the table.
            if (!FunctionArity.TryGetValue(name, out int expected)) return null;
            if (expected >= 0 && args.Count != expected) return null;
            if (expected < 0 && args.Count is not (1 or 2)) return null;
            foreach (var arg in args)
            {
                // Every function takes only numbers, so "abs([a] > 1)" is rejected.
                if (arg.IsBoolean) return null;
            }
            // FunctionNode's switch matches this lowercased name, so "ROUND(...)" reaches the
            // round case.
            return new FunctionNode(name.ToLowerInvariant(), args.ToArray());
        }

        private static Token? Peek(List<Token> tokens, int pos) =>
            pos >= 0 && pos < tokens.Count ? tokens[pos] : null;

        /// <summary>
        /// Turns the text into tokens in one left-to-right scan. An unrecognized character, a lone
        /// "&amp;" or "|", or an unclosed "[" makes it return null, which fails compilation.
        /// </summary>
        private static List<Token>? Tokenize(string expr)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < expr.Length)
            {
                char c = expr[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }

                // Channel names sit in square brackets and may contain any character except "]",
                // spaces included. Surrounding spaces are trimmed, so "[ RPM ]" names RPM and "[
                // ]" is rejected.
                if (c == '[')
                {
                    int end = expr.IndexOf(']', i + 1);
                    if (end < 0) return null;
                    string name = expr.Substring(i + 1, end - i - 1).Trim();
                    if (name.Length == 0) return null;
                    tokens.Add(new Token { Kind = TokenKind.Variable, Text = name });
                    i = end + 1;
                    continue;
                }

                // A number starts with a digit, or with a dot followed by a digit, so ".5" is
                // accepted and a lone "." fails.
                if (char.IsDigit(c) || c == '.' && i + 1 < expr.Length && char.IsDigit(expr[i + 1]))
                {
                    int start = i;
                    while (i < expr.Length && (char.IsDigit(expr[i]) || expr[i] == '.')) i++;
                    // An exponent is consumed only when digits follow it. "2.5e-3" is one token
                    // for 0.0025, while in "2e" the e is left for the identifier branch.
                    if (i < expr.Length && (expr[i] == 'e' || expr[i] == 'E'))
                    {
                        int save = i;
                        i++;
                        if (i < expr.Length && (expr[i] == '+' || expr[i] == '-')) i++;
                        if (i < expr.Length && char.IsDigit(expr[i]))
                        {
                            while (i < expr.Length && char.IsDigit(expr[i])) i++;
                        }
                        else
                        {
                            i = save;
                        }
                    }
                    // Digits and dots are collected greedily, so "1.2.3" reaches this parse as one
                    // piece and fails. Invariant culture makes the decimal separator "."
                    // regardless of the user's locale.
                    if (!double.TryParse(expr.AsSpan(start, i - start), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double value))
                    {
                        return null;
                    }
                    tokens.Add(new Token { Kind = TokenKind.Number, Number = value });
                    continue;
                }

                // The keywords and, or and not become the same operator tokens as &&, || and !,
                // ignoring case. true and false become the numeric constants 1 and 0, so the type
                // checks treat them as numbers, not booleans.
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < expr.Length && (char.IsLetterOrDigit(expr[i]) || expr[i] == '_')) i++;
                    var text = expr.Substring(start, i - start);
                    if (string.Equals(text, "and", StringComparison.OrdinalIgnoreCase))
                        tokens.Add(new Token { Kind = TokenKind.Operator, Text = "&&" });
                    else if (string.Equals(text, "or", StringComparison.OrdinalIgnoreCase))
                        tokens.Add(new Token { Kind = TokenKind.Operator, Text = "||" });
                    else if (string.Equals(text, "not", StringComparison.OrdinalIgnoreCase))
                        tokens.Add(new Token { Kind = TokenKind.Operator, Text = "!" });
                    else if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                        tokens.Add(new Token { Kind = TokenKind.Number, Number = 1 });
                    else if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
                        tokens.Add(new Token { Kind = TokenKind.Number, Number = 0 });
                    else
                        tokens.Add(new Token { Kind = TokenKind.Identifier, Text = text });
                    continue;
                }

                switch (c)
                {
                    case '(':
                    case ')':
                    case ',':
                    case '*':
                    case '+':
                    case '-':
                    case '/':
                        // Parentheses and commas carry no text; "*", "+", "-" and "/" become
                        // operator tokens with their own character as text.
                        tokens.Add(new Token
                        {
                            Kind = c switch
                            {
                                '(' => TokenKind.OpenParen,
                                ')' => TokenKind.CloseParen,
                                ',' => TokenKind.Comma,
                                _ => TokenKind.Operator,
                            },
                            Text = c == '(' || c == ')' || c == ',' ? null : c.ToString(),
                        });
                        i++;
                        break;
                    case '%':
                        return null;
                    case '<':
                    case '>':
                        if (i + 1 < expr.Length && expr[i + 1] == '=')
                        {
                            tokens.Add(new Token { Kind = TokenKind.Operator, Text = c == '<' ? "<=" : ">=" });
                            i += 2;
                        }
                        else if (c == '<' && i + 1 < expr.Length && expr[i + 1] == '>')
                        {
                            tokens.Add(new Token { Kind = TokenKind.Operator, Text = "!=" });
                            i += 2;
                        }
                        else
                        {
                            tokens.Add(new Token { Kind = TokenKind.Operator, Text = c.ToString() });
                            i++;
                        }
                        break;
                    case '=':
                        tokens.Add(new Token { Kind = TokenKind.Operator, Text = "==" });
                        // A single "=" is read as equality as well, so "[a] = 1" and "[a] == 1"
                        // give the same token.
                        i += i + 1 < expr.Length && expr[i + 1] == '=' ? 2 : 1;
                        break;
                    case '!':
                        if (i + 1 < expr.Length && expr[i + 1] == '=')
                        {
                            tokens.Add(new Token { Kind = TokenKind.Operator, Text = "!=" });
                            i += 2;
                        }
                        else
                        {
                            tokens.Add(new Token { Kind = TokenKind.Operator, Text = "!" });
                            i++;
                        }
                        break;
                    case '&':
                        if (i + 1 < expr.Length && expr[i + 1] == '&')
                        {
                            tokens.Add(new Token { Kind = TokenKind.Operator, Text = "&&" });
                            i += 2;
                        }
                        else return null;
                        break;
                    case '|':
                        if (i + 1 < expr.Length && expr[i + 1] == '|')
                        {
                            tokens.Add(new Token { Kind = TokenKind.Operator, Text = "||" });
                            i += 2;
                        }
                        else return null;
                        break;
                    default:
                        return null;
                }
            }
            return tokens;
        }
    }
}
