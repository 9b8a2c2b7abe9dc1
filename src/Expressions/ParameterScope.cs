namespace AntennaCore.Expressions;

/// <summary>
/// Named parameter expressions with memoized, cycle-checked evaluation.
/// Each distinct circular chain gets its own <see cref="ExpressionException"/>;
/// unrelated values remain available through <see cref="EvaluateAll"/>.
/// </summary>
public sealed class ParameterScope {
    private readonly Dictionary<string, string> _expressions;
    private readonly Dictionary<string, double> _values = new(StringComparer.Ordinal);
    private readonly HashSet<string> _evaluating = new(StringComparer.Ordinal);

    public ParameterScope(IEnumerable<KeyValuePair<string, string>> expressions) {
        _expressions = new Dictionary<string, string>(StringComparer.Ordinal);
        // If a name appears more than once, the last expression for it wins.
        foreach (var e in expressions) _expressions[e.Key] = e.Value;
    }

    public IReadOnlyDictionary<string, double> Values => _values;

    /// <summary>Value of a named parameter: literal or expression.</summary>
    public double Get(string name) {
        if (_values.TryGetValue(name, out double memo)) return memo;
        if (!_expressions.TryGetValue(name, out var expr))
            throw new ExpressionException($"Unknown parameter '{name}'");
        // The name is already being evaluated further up this call chain, which means the
        // expression reaches itself again.
        if (!_evaluating.Add(name))
            throw new ExpressionException($"Circular reference involving '{name}'");
        try {
            double value = ExpressionEvaluator.Evaluate(expr, Get);
            // Only successful values are memoized; failures are evaluated again on every request.
            _values[name] = value;
            return value;
        }
        catch (ExpressionException ex) when (!ex.Message.StartsWith(name + ":", StringComparison.Ordinal)) {
            throw new ExpressionException($"{name}: {ex.Message}");
        }
        finally {
            // This runs on both success and failure, so one failed evaluation does not cause a
            // later Get of the same name to report a false cycle.
            _evaluating.Remove(name);
        }
    }

    /// <summary>Evaluate everything; name -> error message for the ones that fail.</summary>
    public Dictionary<string, string> EvaluateAll() {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string name in _expressions.Keys) {
            // The whole evaluation continues past errors; values that succeed stay in Values.
            try { Get(name); }
            catch (ExpressionException ex) { errors[name] = ex.Message; }
        }
        return errors;
    }

    /// <summary>Evaluate a loose expression against the scope.</summary>
    public double Eval(string expression) => ExpressionEvaluator.Evaluate(expression, Get);
}
