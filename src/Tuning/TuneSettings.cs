namespace AntennaCore.Tuning;

/// <summary>What the tuner moves, within which bounds, and towards which target.</summary>
public sealed record TuneSettings
{
    /// <summary>The parameter that sets the resonance, with its bounds.</summary>
    public required string LengthParameter { get; init; }
    public required double LengthMin { get; init; }
    public required double LengthMax { get; init; }

    /// <summary>The resonance wanted, and how close counts as tuned, in Hz.</summary>
    public required double TargetHz { get; init; }
    public required double Tolerance { get; init; }

    /// <summary>The parameter that sets the match at the target, or null to tune the length only.</summary>
    public string? MatchParameter { get; init; }
    public double MatchMin { get; init; }
    public double MatchMax { get; init; }

    /// <summary>A round that improves the match by less than this, in dB, ends the tuning.</summary>
    public double MatchImprovementDb { get; init; } = 0.5;

    public int MaxRounds { get; init; } = 3;
    public int MaxRuns { get; init; } = 12;
}

/// <summary>One evaluation: the values it was run with and what came out.</summary>
public sealed record TuneSample(int Run, string Step, IReadOnlyDictionary<string, double> Values,
    double ResonanceHz, bool ResonanceInSweep, double S11DbAtTarget, double Vswr)
{
    /// <summary>How far the resonance sits from the target, in Hz (positive above it).</summary>
    public double Offset(double targetHz) => ResonanceHz - targetHz;
}

/// <summary>Every sample of a tuning, the best one (null when no run finished) and how it ended.</summary>
public sealed record TuneOutcome(IReadOnlyList<TuneSample> Samples, TuneSample? Best, string Message);
