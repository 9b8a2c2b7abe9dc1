using AntennaCore.OpenEms;

namespace AntennaCore.Tuning;

/// <summary>
/// Tunes one length parameter until the resonance sits within tolerance of the target, then, if a
/// match parameter is set, alternates with tuning it; every evaluation is kept in Samples.
/// </summary>
public sealed class AntennaTuner
{
    private TuneSettings _settings;
    private TuneEvaluator _evaluate;
    private readonly List<TuneSample> _samples;
    private readonly Dictionary<string, double> _values;

    public AntennaTuner(TuneSettings settings, TuneEvaluator evaluate)
    {
        _settings = settings;
        _evaluate = evaluate;
        _samples = new List<TuneSample>();
        _values = new Dictionary<string, double>(StringComparer.Ordinal);
    }

    /// <summary>Every sample so far.</summary>
    public IReadOnlyList<TuneSample> Samples => _samples;

    public async Task<TuneOutcome> RunAsync(IReadOnlyDictionary<string, double> start,
                                            IProgress<TuneSample>? progress = null,
                                            CancellationToken ct = default)
    {
        // Start values overwrite any left from an earlier run; names not in start keep their last
        // value.
        foreach (var (name, value) in start) _values[name] = value;
        if (!_values.ContainsKey(_settings.LengthParameter))
            throw new ArgumentException($"no start value for {_settings.LengthParameter}");
        if (_settings.MatchParameter is not null && !_values.ContainsKey(_settings.MatchParameter))
            throw new ArgumentException($"no start value for {_settings.MatchParameter}");

        var message = "";
        try
        {
            var current = await Run("Start", progress, ct);
            double? lastMatchDb = null;
            // The first match search steps 15 % of the match range, halved after each round.
            var matchStep = 0.15 * (_settings.MatchMax - _settings.MatchMin);

            for (var round = 0; round < _settings.MaxRounds && HasRunsLeft; round++)
            {
                current = await TuneLength(current, progress, ct);
                if (_settings.MatchParameter is null)
                {
                    message = Tuned(current) ? "Tuned to the target." : message;
                    break;
                }
                // The length search may have used the last run, so the match search is skipped
                // rather than started with no budget.
                if (!HasRunsLeft) break;

                current = await TuneMatch(current, matchStep, progress, ct);
                matchStep /= 2;

                // Stop when a whole round does not improve the match: retuning the length would only
                // chase the same shift around.
                var improved = lastMatchDb is null || lastMatchDb.Value - current.S11DbAtTarget >= _settings.MatchImprovementDb;
                lastMatchDb = current.S11DbAtTarget;
                if (!improved && Tuned(current))
                {
                    message = "Tuned and matched: the last round improved the match by less than "
                              + Inv($"{_settings.MatchImprovementDb:0.#}") + " dB.";
                    break;
                }
            }

            // The final match search can shift the resonance out of tolerance, so the length is
            // brought back once more.
            if (_settings.MatchParameter is not null && HasRunsLeft && !Tuned(current))
                current = await TuneLength(current, progress, ct);

            if (message == "")
                message = HasRunsLeft ? "Done." : $"Stopped after {_settings.MaxRuns} runs (the run limit).";
        }
        catch (OperationCanceledException)
        {
            message = "Stopped.";
        }
        catch (TunerLimitException ex)
        {
            message = ex.Message;
        }

        // Cancellation and limits still return every sample so far; Best() is null when no run
        // finished.
        return new TuneOutcome(_samples, Best(), message);
    }

    private bool HasRunsLeft => _samples.Count < _settings.MaxRuns;

    private static string Inv(FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private bool Tuned(TuneSample s) => s.ResonanceInSweep
                                        && Math.Abs(s.Offset(_settings.TargetHz)) <= _settings.Tolerance;

    /// <summary>The best sample seen: without a match parameter the one with its resonance in the
    /// sweep closest to the target, otherwise the one with the best match at the target.</summary>
    public TuneSample Best()
    {
        if (_settings.MatchParameter is null)
            return _samples.OrderBy(s => s.ResonanceInSweep ? 0 : 1).ThenBy(s => Math.Abs(s.Offset(_settings.TargetHz))).FirstOrDefault()!;
        // Lower S11 in dB is a better match, so the most negative value comes first.
        return _samples.OrderBy(s => s.S11DbAtTarget).FirstOrDefault()!;
    }

    /// <summary>Bring the resonance to <see cref="TuneSettings.TargetHz"/>.</summary>
    private async Task<TuneSample> TuneLength(TuneSample current, IProgress<TuneSample>? progress, CancellationToken ct)
    {
        var p = _settings.LengthParameter;
        var history = new List<TuneSample> { current };

        while (!Tuned(current) && HasRunsLeft)
        {
            var x = current.Values[p];
            double x1;

            var inSweep = history.Where(s => s.ResonanceInSweep).ToList();
            // Only runs with the resonance inside the sweep count, since an edge minimum is not a
            // real resonance.
            var prev = inSweep.Count >= 2 ? inSweep[^2] : null;
            var last = inSweep.Count >= 1 ? inSweep[^1] : null;
            if (prev is not null && last is not null
                && Math.Abs(last.Values[p] - prev.Values[p]) > 1e-9                  // the value did move
                && Math.Abs(last.ResonanceHz - prev.ResonanceHz) > 1.0)              // and the resonance noticeably with it
            {
                // Secant through the last two usable runs: step by how much the value moves the
                // resonance per hertz.
                var sensitivity = (last.ResonanceHz - prev.ResonanceHz) / (last.Values[p] - prev.Values[p]);
                // Example: 10 mm gave 2.5 GHz and 11 mm gave 2.4 GHz, a slope of -0.1 GHz/mm, so a
                // 2.45 GHz target gives 10.5 mm.
                x1 = last.Values[p] + (_settings.TargetHz - last.ResonanceHz) / sensitivity;
            }
            else
            {
                // Without two usable runs, scale the value by how far the resonance sits from the target.
                var factor = Math.Clamp(current.ResonanceHz / _settings.TargetHz, 0.7, 1.3);
                x1 = x * factor;
            }

            // No step may move the value by more than 40 %.
            var maxStep = 0.4 * Math.Abs(x);
            x1 = Math.Clamp(x1, x - maxStep, x + maxStep);
            // The bounds are applied after the step limit, so they always win.
            x1 = Math.Clamp(x1, _settings.LengthMin, _settings.LengthMax);

            // No move is left once a bound stops the step, and retrying would repeat the same run
            // forever.
            if (Math.Abs(x1 - x) < 1e-6)
                throw new TunerLimitException(Inv($"{p} is at its {(x1 <= _settings.LengthMin ? "minimum" : "maximum")} ({x1:0.###}) and the resonance is still at ")
                    + Inv($"{current.ResonanceHz / 1e9:0.###} GHz: widen the bounds of {p}."));

            // Rounded to 4 decimals so repeated values compare equal and match the written
            // expressions.
            _values[p] = Math.Round(x1, 4);
            current = await Run("Frequency", progress, ct);
            history.Add(current);
        }
        return current;
    }

    /// <summary>Bring the match (|S11|) at the target frequency as low as the parameter's range allows.</summary>
    private async Task<TuneSample> TuneMatch(TuneSample current, double step, IProgress<TuneSample>? progress, CancellationToken ct)
    {
        var p = _settings.MatchParameter!;
        var x0 = current.Values[p];
        var lo = _settings.MatchMin;
        var hi = _settings.MatchMax;
        // The step never falls below 1 % of the range, however often it is halved.
        step = Math.Max(step, (hi - lo) * 0.01);

        var tried = new List<TuneSample> { current };

        async Task<TuneSample?> Try(double x)
        {
            x = Math.Round(Math.Clamp(x, lo, hi), 4);
            // A value already simulated is reused instead of run again.
            if (tried.FirstOrDefault(s => Math.Abs(s.Values[p] - x) < 1e-6) is { } done) return done;
            if (!HasRunsLeft) return null;
            _values[p] = x;
            var s = await Run("Match", progress, ct);
            tried.Add(s);
            return s;
        }

        // Look to either side of the start, towards whichever is better.
        var other = await Try(x0 + step);
        if (other is not null)
        {
            // A better match upward looks one more step up; otherwise the other side of the start
            // is tried.
            if (other.S11DbAtTarget < current.S11DbAtTarget) await Try(x0 + 2 * step);
            else await Try(x0 - step);
        }

        // Then estimate the minimum by fitting a parabola through the best tried value and its
        // neighbours.
        var sorted = tried.OrderBy(s => s.Values[p]).ToList();
        if (sorted.Count >= 3 && HasRunsLeft)
        {
            // The index is kept off the ends so the minimum always has a neighbour on each side.
            var i = Math.Clamp(sorted.IndexOf(sorted.MinBy(q => q.S11DbAtTarget)!), 1, sorted.Count - 2);
            var (x1, y1) = (sorted[i - 1].Values[p], sorted[i - 1].S11DbAtTarget);
            var (x2, y2) = (sorted[i].Values[p], sorted[i].S11DbAtTarget);
            var (x3, y3) = (sorted[i + 1].Values[p], sorted[i + 1].S11DbAtTarget);
            var denom = (x1 - x2) * (x1 - x3) * (x2 - x3);

            if (Math.Abs(denom) > 1e-12)
            {
                // a and b are the quadratic and linear coefficients of the parabola through the
                // three points; its vertex is at -b / 2a.
                var a = (x3 * (y2 - y1) + x2 * (y1 - y3) + x1 * (y3 - y2)) / denom;
                var b = (x3 * x3 * (y1 - y2) + x2 * x2 * (y3 - y1) + x1 * x1 * (y2 - y3)) / denom;
                double target;
                if (a > 0) target = -b / (2 * a);
                else
                {
                    // No minimum inside the bracket: keep probing towards the lower side.
                    target = y1 < y3 ? x1 - step : x3 + step;
                }
                // The estimate may land at most one step outside the bracket.
                target = Math.Clamp(target, x1 - step, x3 + step);

                // A target within 0.5 % of the range of a tried value is not worth another run.
                if (tried.All(s => Math.Abs(s.Values[p] - Math.Clamp(target, lo, hi)) > (hi - lo) * 0.005))
                    await Try(target);   // skips silently, and stops, at the run budget
            }
        }

        // Keep the best match, with the values it was run with.
        var best = tried.MinBy(s => s.S11DbAtTarget)!;
        _values[p] = best.Values[p];
        // All values come from the best run, so the length it was run with is restored too.
        foreach (var (name, value) in best.Values) _values[name] = value;
        return best;
    }

    private async Task<TuneSample> Run(string step, IProgress<TuneSample>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Each sample gets its own copy, so later changes to _values do not alter recorded runs.
        var values = new Dictionary<string, double>(_values, StringComparer.Ordinal);
        var run = _samples.Count + 1;
        var results = await _evaluate(values, run, ct);

        var (resonanceHz, inSweep) = Resonance(results);
        var db = S11DbAt(results, _settings.TargetHz);
        // |S11| is capped below 1 so the VSWR (1 + rho) / (1 - rho) stays finite; -6 dB gives rho
        // ≈ 0.5, VSWR ≈ 3.
        var rho = Math.Min(Math.Pow(10, db / 20), 0.999999);
        var sample = new TuneSample(run, step, values, resonanceHz, inSweep, db, (1 + rho) / (1 - rho));
        _samples.Add(sample);
        progress?.Report(sample);
        return sample;
    }

    /// <summary>The frequency of the lowest |S11| in a sweep, refined with a parabola through the
    /// lowest point and its two neighbours.</summary>
    public static (double Frequency, bool InSweep) Resonance(PortResults r)
    {
        var f = r.FrequencyHz;
        var db = r.S11dB;
        var i = Array.IndexOf(db, db.Min());
        // A minimum at either end of the sweep may lie outside it, so it is reported unrefined and
        // out of sweep.
        if (i == 0 || i == db.Length - 1) return (f[i], false);

        var y0 = db[i - 1];
        var y1 = db[i];
        var y2 = db[i + 1];
        var denom = y0 - 2 * y1 + y2;
        // A non-positive curvature gives no vertex, so the point is kept; the shift is clamped to
        // half a step either side.
        var shift = denom > 0 ? 0.5 * (y0 - y2) / denom : 0;
        var step = f[i + 1] - f[i];
        return (f[i] + Math.Clamp(shift, -0.5, 0.5) * step, true);
    }

    /// <summary>The match (S11, in dB) at an exact frequency, by interpolating between the sweep
    /// points on either side.</summary>
    public static double S11DbAt(PortResults r, double hz)
    {
        var f = r.FrequencyHz;
        var db = r.S11dB;
        // Outside the sweep the nearest end value is used, without extrapolation.
        if (hz <= f[0]) return db[0];
        if (hz >= f[^1]) return db[^1];

        var i = Array.FindIndex(f, x => x >= hz);
        // Example: target 2.45 GHz between points at 2.4 and 2.5 GHz gives t = 0.5, the mean of
        // their dB values.
        var t = (hz - f[i - 1]) / (f[i] - f[i - 1]);
        return db[i - 1] + t * (db[i] - db[i - 1]);
    }
}
