/*
 * Checks AntennaTuner against a synthetic evaluator whose resonance is 2e9·36/L Hz, so the
 * frequency search, length bounds, match search and cancellation can be tested without running a
 * simulation. Each test copies the shared Settings, overrides what it needs, runs the tuner from a
 * starting L, and inspects the outcome's message, samples and best sample.
 */
using AntennaCore.OpenEms;
using AntennaCore.Tuning;
using Xunit;

namespace AntennaCore.Tests;

public class TuningTests
{
    /// <summary>An antenna whose resonance falls as its length L grows (2 GHz at 36 mm) and whose
    /// match at resonance is set by R.</summary>
    private static TuneEvaluator Model(Action<int>? onRun = null) => (values, run, _) =>
    {
        onRun?.Invoke(run);
        // R defaults to 50 when absent; for example, L = 34 gives 2e9·36/34 ≈ 2.118 GHz.
        return Task.FromResult(MatchingTests.SeriesRlc(values.GetValueOrDefault("R", 50), 2e9 * 36 / values["L"]));
    };

    private static TuneSettings Settings => new()
    {
        LengthParameter = "L", LengthMin = 20, LengthMax = 40, TargetHz = 2.45e9, Tolerance = 5e6, MaxRuns = 10
    };

    [Fact]
    public async Task SecantStepsBringTheResonanceToTheTarget()
    {
        var reported = new List<TuneSample>();
        var outcome = await new AntennaTuner(Settings, Model()).RunAsync(
            new Dictionary<string, double> { ["L"] = 34 }, new SyncProgress<TuneSample>(reported.Add));

        Assert.Equal("Tuned to the target.", outcome.Message);
        Assert.InRange(outcome.Best!.ResonanceHz, 2.445e9, 2.455e9);
        // Hitting 2.45 GHz needs L = 2e9·36/2.45e9 ≈ 29.39, hence this narrow range.
        Assert.InRange(outcome.Best.Values["L"], 29.3, 29.5);
        Assert.True(outcome.Samples.Count <= 5);
        Assert.Equal(outcome.Samples, reported);
        Assert.Equal(["Start", "Frequency"], outcome.Samples.Select(s => s.Step).Distinct());
    }

    [Fact]
    public async Task BoundsStopTheTuning()
    {
        var outcome = await new AntennaTuner(Settings with { LengthMin = 32 }, Model())
            .RunAsync(new Dictionary<string, double> { ["L"] = 34 });

        // With LengthMin 32, the highest reachable resonance is 2e9·36/32 = 2.25 GHz, still below
        // the target.
        Assert.StartsWith("L is at its minimum (32) and the resonance is still at 2.25 GHz", outcome.Message);
        Assert.Equal(2, outcome.Samples.Count);
    }

    [Fact]
    public async Task MatchSearchImprovesTheMatch()
    {
        var settings = Settings with { MatchParameter = "R", MatchMin = 10, MatchMax = 100, MaxRuns = 20 };
        // L = 29.388 already puts the resonance near 2.45 GHz, so most runs are left for tuning R.
        var outcome = await new AntennaTuner(settings, Model())
            .RunAsync(new Dictionary<string, double> { ["L"] = 29.388, ["R"] = 15 });

        Assert.Contains(outcome.Samples, s => s.Step == "Match");
        Assert.True(outcome.Best!.S11DbAtTarget < outcome.Samples[0].S11DbAtTarget - 10);
        Assert.InRange(outcome.Best.Values["R"], 35, 70);
    }

    [Fact]
    public async Task CancellingKeepsTheSamples()
    {
        using var cts = new CancellationTokenSource();
        // Cancelling inside the evaluator on run 1 leaves one recorded sample, and Best is still
        // set.
        var outcome = await new AntennaTuner(Settings, Model(run => { if (run == 1) cts.Cancel(); }))
            .RunAsync(new Dictionary<string, double> { ["L"] = 34 }, null, cts.Token);

        Assert.Equal("Stopped.", outcome.Message);
        Assert.Single(outcome.Samples);
        Assert.NotNull(outcome.Best);
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, so the list is complete when RunAsync
    /// returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
