using AntennaCore.Model;

namespace AntennaCore.Expressions;

/// <summary>
/// Small expression language for parameterized designs.
///
/// Grammar / semantics:
///   number := digits [ '.' digits ] [ 'e' [+-] digits ] [ unit ]
///                                                   an adjacent unit suffix
///                                                   (`392mil`, `13.9 mil`) is
///                                                   converted to mm on the spot.
///   identifier  := letter (letter|digit|_)*          variable / constant
///   unary       := '-' unary | '+' unary | power
///   power       := primary ('^' unary)?              right-assoc, tighter than
///                                                    unary (-2^2 = -(2^2))
///   term        := unary (('*'|'/') unary)*           left-assoc
///   sum         := term (('+'|'-') term)*             left-assoc
///   parens      := '(' expr ')' | '[' expr ']'
///   call        := ident '(' expr (',' expr)* ')'    only known functions
/// Whitespace may appear anywhere between tokens.
///
/// Functions (trig are radians; 'd' variants take degrees):
///   sin cos tan sind cosd tand asin acos atan atan2 sqrt abs exp log log10
///   min max round mod floor ceil
/// Constants: pi, eps (double-precision machine epsilon), c0 (speed of light).
///
/// Malformed text raises <see cref="ExpressionException"/>; variables are
/// looked up through the caller-supplied resolver.
/// </summary>
public static class ExpressionEvaluator {
    internal static readonly Dictionary<string, double> Constants =
        new(StringComparer.Ordinal) {
            ["pi"] = Math.PI,
            ["eps"] = 2.220446049250313E-16, // double-precision
            ["c0"] = 299792458.0,
        };

    internal static readonly Dictionary<string, Func<double[], double>> Functions =
        new(StringComparer.Ordinal) {
            ["sin"] = a => Math.Sin(a[0]),
            ["cos"] = a => Math.Cos(a[0]),
            ["tan"] = a => Math.Tan(a[0]),
            ["sind"] = a => Math.Sin(a[0] * Math.PI / 180.0),
            ["cosd"] = a => Math.Cos(a[0] * Math.PI / 180.0),
            ["tand"] = a => Math.Tan(a[0] * Math.PI / 180.0),
            ["asin"] = a => Math.Asin(a[0]),
            ["acos"] = a => Math.Acos(a[0]),
            ["atan"] = a => Math.Atan(a[0]),
            ["atan2"] = a => Math.Atan2(a[0], a[1]),
            ["sqrt"] = a => Math.Sqrt(a[0]),
            ["abs"] = a => Math.Abs(a[0]),
            ["exp"] = a => Math.Exp(a[0]),
            ["log"] = a => Math.Log(a[0]),
            ["log10"] = a => Math.Log10(a[0]),
            ["round"] = a => Math.Round(a[0], MidpointRounding.AwayFromZero),
            ["floor"] = a => Math.Floor(a[0]),
            ["ceil"] = a => Math.Ceiling(a[0]),
            // MATLAB mod(): the result takes the sign of the divisor, unlike
            // C#/.NET's Math.IEEERemainder.
            ["mod"] = a => a[0] - Math.Floor(a[0] / a[1]) * a[1],
            ["min"] = a => a.Min(),
            ["max"] = a => a.Max(),
        };

    /// <summary>Evaluate `expression` with a caller-supplied variable resolver.</summary>
    public static double Evaluate(string expression, Func<string, double> resolveVariable) {
        // Null, empty and all-whitespace text are rejected up front, so the parser never sees an
        // input with no tokens.
        if (string.IsNullOrWhiteSpace(expression)) throw new ExpressionException("Empty expression");
        var p = new Parser(expression, resolveVariable);
        double v = p.ParseExpression();
        // Without this check, trailing text such as "2 3" or "a)" would be silently ignored after
        // the first complete expression.
        p.ExpectEnd();
        return v;
    }

    /// <summary>
    /// Lexically scan an expression for the variables it references, in order of
    /// first appearance, skipping known functions, constants, and number
    /// literals together with their unit suffixes.
    /// </summary>
    public static IReadOnlyList<string> GetVariables(string expression) {
        var vars = new List<string>();
        int pos = 0;
        while (pos < expression.Length) {
            char c = expression[pos];
            if (char.IsLetter(c) || c == '_') {
                int start = pos;
                while (pos < expression.Length && (char.IsLetterOrDigit(expression[pos]) || expression[pos] == '_')) pos++;
                string name = expression[start..pos];
                int after = pos;
                while (after < expression.Length && char.IsWhiteSpace(expression[after])) after++;
                // This must match the parser's rule: a function name not followed by '(' is a
                // variable reference.
                bool isFunction = after < expression.Length && expression[after] == '(' && Functions.ContainsKey(name);
                // Constants are skipped because the parser resolves them before asking for
                // variables; duplicates keep only their first position.
                if (!isFunction && !Constants.ContainsKey(name) && !vars.Contains(name)) vars.Add(name);
            }
            else if (char.IsDigit(c) || c == '.') {
                // This scan has to skip exactly what ParseNumber consumes, including the exponent
                // and unit, or a suffix like "mil" would be reported as a variable.
                pos++;
                while (pos < expression.Length && (char.IsDigit(expression[pos]) || expression[pos] == '.')) pos++;
                if (pos < expression.Length && (expression[pos] == 'e' || expression[pos] == 'E')) {
                    int q = pos + 1;
                    if (q < expression.Length && (expression[q] == '+' || expression[q] == '-')) q++;
                    if (q < expression.Length && char.IsDigit(expression[q])) {
                        pos = q;
                        while (pos < expression.Length && char.IsDigit(expression[pos])) pos++;
                    }
                }
                int next = UnitAfter(expression, pos, out _);
                if (next > 0) pos = next;
            }
            else pos++;
        }
        return vars;
    }

    private sealed class Parser {
        private readonly string _text;
        private readonly Func<string, double> _resolve;
        private int _pos;

        public Parser(string text, Func<string, double> resolve) {
            _text = text; _resolve = resolve;
        }

        public void ExpectEnd() {
            SkipWs();
            if (_pos < _text.Length)
                throw new ExpressionException($"Unexpected '{_text[_pos]}' at position {_pos + 1} in \"{_text}\"");
        }

        public double ParseExpression() {
            double value = ParseTerm();
            while (true) {
                SkipWs();
                if (Match('+')) value += ParseTerm();
                else if (Match('-')) value -= ParseTerm();
                else break;
            }
            return value;
        }

        private double ParseTerm() {
            double value = ParseUnary();
            while (true) {
                SkipWs();
                if (MatchOp('*')) value *= ParseUnary();
                else if (MatchOp('/')) value /= ParseUnary();
                else break;
            }
            return value;
        }

        private double ParseUnary() {
            SkipWs();
            // Unary minus binds looser than '^', because the power is parsed below it: "-2^2" =
            // -(2^2) = -4.
            if (Match('-')) return -ParseUnary();
            if (Match('+')) return ParseUnary();
            return ParsePower();
        }

        private double ParsePower() {
            double value = ParsePrimary();
            SkipWs();
            // The exponent is parsed as a unary so that "2^-1" works; because it recurses back
            // into power, "2^3^2" gives 2^(3^2) = 512.
            if (MatchOp('^')) {
                double exponent = ParseUnary();
                return Math.Pow(value, exponent);
            }
            return value;
        }

        private double ParsePrimary() {
            SkipWs();
            if (_pos >= _text.Length)
                throw new ExpressionException($"Unexpected end of \"{_text}\"");
            char c = _text[_pos];

            if (c == '(' || c == '[') {
                char close = c == '(' ? ')' : ']';
                _pos++;
                double inner = ParseExpression();
                SkipWs();
                if (!Match(close)) throw new ExpressionException($"Missing '{close}' in \"{_text}\"");
                return inner;
            }

            // A leading '.' starts a number only when a digit follows it, so ".5" parses but a
            // lone '.' does not.
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < _text.Length && char.IsDigit(_text[_pos + 1])))
                return ParseNumber();

            if (char.IsLetter(c) || c == '_') {
                int start = _pos;
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_')) _pos++;
                string name = _text[start.._pos];

                SkipWs();
                // A name is treated as a function only when it is a known function and a '('
                // follows it; otherwise "sin" falls through to constants and then to the resolver.
                if (_pos < _text.Length && _text[_pos] == '(' && Functions.TryGetValue(name, out var func)) {
                    _pos++;
                    var args = new List<double>();
                    SkipWs();
                    if (!Match(')')) {
                        do {
                            args.Add(ParseExpression());
                            SkipWs();
                        } while (Match(','));
                        if (!Match(')')) throw new ExpressionException($"Missing ')' after arguments of {name}");
                    }
                    // "f()" is rejected here, since the lambdas index a[0] and Min/Max would throw
                    // on an empty array.
                    if (args.Count == 0) throw new ExpressionException($"{name}() needs arguments");
                    // The argument count is not checked against each function: extra arguments are
                    // ignored, and atan2 or mod called with one argument is reported as too few.
                    try { return func(args.ToArray()); }
                    catch (IndexOutOfRangeException) { throw new ExpressionException($"{name}() needs more arguments"); }
                }

                // Constants shadow variables of the same name, so a parameter called "pi" is never
                // consulted.
                if (Constants.TryGetValue(name, out double constant)) return constant;
                return _resolve(name);
            }

            throw new ExpressionException($"Unexpected '{c}' at position {_pos + 1} in \"{_text}\"");
        }

        private double ParseNumber() {
            int start = _pos;
            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.')) {
                // Don't swallow a '.' that is really operator sugar ('.*' or '.^').
                if (_text[_pos] == '.' && _pos + 1 < _text.Length && "*/^".Contains(_text[_pos + 1])) break;
                _pos++;
            }
            // An 'e' is part of the exponent only when digits follow it, with an optional sign in
            // between; "2e" leaves the 'e' unread, and the next step then rejects it.
            if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E')) {
                int q = _pos + 1;
                if (q < _text.Length && (_text[q] == '+' || _text[q] == '-')) q++;
                if (q < _text.Length && char.IsDigit(_text[q])) {
                    _pos = q;
                    while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
                }
            }

            string literal = _text[start.._pos];
            if (!double.TryParse(literal, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double value))
                throw new ExpressionException($"Invalid number '{literal}'");

            // An adjacent unit suffix (`392mil`, `0.5 mm`) converts the number
            // to mm on the spot, before any surrounding operator applies.
            int unit = UnitAfter(_text, _pos, out double unitFactor);
            // The unit factor is applied to the literal alone, so "2^3mm" raises 2 to the power of
            // the converted 3 mm, not the whole power.
            if (unit > 0) {
                _pos = unit;
                value *= unitFactor;
            }
            return value;
        }

        private bool MatchOp(char op) {
            if (_pos < _text.Length && _text[_pos] == op) { _pos++; return true; }
            // MATLAB-style element-wise operators are accepted as plain ones: ".*", "./" and ".^"
            // act the same as "*", "/" and "^".
            if (_pos + 1 < _text.Length && _text[_pos] == '.' && _text[_pos + 1] == op) { _pos += 2; return true; }
            return false;
        }

        private bool Match(char c) {
            if (_pos < _text.Length && _text[_pos] == c) { _pos++; return true; }
            return false;
        }

        private void SkipWs() {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
        }
    }

    /// <summary>
    /// If `text[pos..]` (after optional spaces) starts a known unit suffix made
    /// of letters only and not followed by a digit or `_`, returns the end index
    /// of that suffix and writes its mm factor; otherwise 0.
    /// </summary>
    private static int UnitAfter(string text, int pos, out double mmPerUnit) {
        mmPerUnit = 0;
        int start = pos;
        while (start < text.Length && text[start] == ' ') start++; // spaces are insignificant
        int end = start;
        while (end < text.Length && char.IsLetter(text[end])) end++;
        // A suffix that runs into a digit or '_' (for example "3mm2" or "5mil_x") is an
        // identifier, not a unit, so 0 is returned.
        if (end == start || (end < text.Length && (char.IsDigit(text[end]) || text[end] == '_')))
            return 0;
        // A return value of 0 means "no unit", which is unambiguous because any suffix ends after
        // at least one letter past pos.
        return LengthUnits.TryFactorOfSuffix(text[start..end], out mmPerUnit) ? end : 0;
    }
}

/// <summary>Thrown for malformed expressions, unknown variables or bad arguments.</summary>
public class ExpressionException : Exception {
    public ExpressionException(string message) : base(message) { }
}
