using System.Globalization;
using System.Text.RegularExpressions;

namespace AntennaCore.OpenEms;

/// <summary>One progress reading for the user.</summary>
public sealed record ProgressSnapshot(
    SimulationPhase Phase,
    double Fraction,
    double? RemainingSeconds,
    double ElapsedSeconds,
    long Timestep,
    long ExcitationTimesteps,
    double DecayDb,
    double TargetDb,
    double SpeedMCellsPerSecond)
{
    public string PhaseText =>
        Phase switch
        {
            SimulationPhase.Preparing => "Writing the model and mesh",
            SimulationPhase.Setup => "Setting up the FDTD operator",
            SimulationPhase.Excitation => "Exciting the antenna",
            SimulationPhase.Decay => "Waiting for the energy to decay",
            SimulationPhase.PostProcessing => "Reading the port results",
            SimulationPhase.FarField => "Computing the far field (nf2ff)",
            _ => "Finished",
        };
}

/// <summary>
/// Reads the openEMS run log and says how far the FDTD loop has got.
///
/// openEMS prints a status line with the timestep and the energy decay while the loop runs.
/// Once the energy has started to decay, the remaining time is extrapolated from a linear fit of
/// the decay in dB over the recent log lines.
/// </summary>
public sealed class ProgressEstimator(double endCriteriaDb, long maxTimesteps)
{
    /// <summary>The end condition, dB below the full scale.</summary>
    public double TargetDb { get; } = Math.Max(1.0, Math.Abs(endCriteriaDb));

    /// <summary>Where openEMS is now.</summary>
    public SimulationPhase Phase { get; private set; }

    /// <summary>The number of the last printed timestep.</summary>
    public long Timestep { get; private set; }

    /// <summary>How long the excitation pulse is, in timesteps; 0 until openEMS says so.</summary>
    public long ExcitationTimesteps { get; private set; }

    /// <summary>The energy left, in dB below the full scale.</summary>
    public double DecayDb { get; private set; }

    /// <summary>The solver speed in millions of cells per second.</summary>
    public double SpeedMCellsPerSecond { get; private set; }

    /// <summary>The share of the run in 0–1.</summary>
    public double Fraction { get; private set; }

    /// <summary>The estimated time left; null until the log gives an estimate.</summary>
    public double? RemainingSeconds { get; private set; }

    /// <summary>The energy samples of the log: the time in seconds and the decay in dB.</summary>
    public IReadOnlyList<(double Seconds, double Db)> Energy => _energy;

    /// <summary>The absolute field energy in J as reported by the log; NaN until it is reported.</summary>
    public double FieldEnergy { get; private set; } = double.NaN;

    /// <summary>
    /// True once the run is well past the excitation pulse and the log reports a field energy
    /// of zero.
    /// </summary>
    public bool NoEnergyAfterPulse =>
        ExcitationTimesteps > 0
        && Timestep > 2 * ExcitationTimesteps
        && FieldEnergy == 0.0;

    /// <summary>Marks that one phase has given way to the next.</summary>
    public void Enter(SimulationPhase phase)
    {
        // Phases are compared by order, so the enum values must stay in run order.
        Phase = phase;
        // From post-processing on, the solver loop is over, so progress is full and no time is
        // left.
        if (phase >= SimulationPhase.PostProcessing)
        {
            Fraction = 1;
            RemainingSeconds = 0;
        }
    }

    /// <summary>
    /// Feeds one line of the run log.
    /// </summary>
    /// <returns>True when the line was recognised as a phase or status line.</returns>
    public bool Line(string line, double seconds)
    {
        // The excitation length is checked first; it sets the scale for the progress of the
        // excitation phase.
        var excitation = ExcitationRegex.Match(line);
        if (excitation.Success)
        {
            ExcitationTimesteps = long.Parse(excitation.Groups[1].Value, CultureInfo.InvariantCulture);
            return true;
        }
        if (line.StartsWith("Create FDTD operator", StringComparison.Ordinal))
        {
            Enter(SimulationPhase.Setup);
            return true;
        }
        if (line.StartsWith("Running FDTD engine", StringComparison.Ordinal))
        {
            Enter(SimulationPhase.Excitation);
            return true;
        }
        if (line.StartsWith("RunFDTD:", StringComparison.Ordinal))
        {
            Enter(SimulationPhase.PostProcessing);
            return true;
        }
        var m = StatusRegex.Match(line);
        if (!m.Success)
            return false;
        // Group 1 is the timestep, group 2 the optional speed, group 3 the decay in dB with its
        // sign dropped.
        Timestep = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        if (m.Groups[2].Success)
            SpeedMCellsPerSecond = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        DecayDb = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        var energy = EnergyRegex.Match(line);
        if (energy.Success)
            FieldEnergy = double.Parse(energy.Groups[1].Value, CultureInfo.InvariantCulture);
        // The decay is stored negated, so samples lie below zero as the energy falls.
        _energy.Add((seconds, -DecayDb));
        double fraction;
        // Once at least 1 dB down the run counts as decaying and a remaining time can be fitted.
        if (DecayDb >= 1)
        {
            Phase = SimulationPhase.Decay;
            // A flat or rising fit gives no finite time, so the previous fraction is kept.
            if (DecayRate() is { } rate and > 1e-9)
            {
                // With a target of 50 dB, 20 dB reached and a fit of 2 dB/s, 15 s remain.
                RemainingSeconds = Math.Max(0, (TargetDb - DecayDb) / rate);
                fraction = seconds / (seconds + RemainingSeconds.Value);
            }
            else
                fraction = Fraction;
        }
        else
        {
            if (Phase < SimulationPhase.Excitation)
                Phase = SimulationPhase.Excitation;
            RemainingSeconds = null;
            // Excitation fills at most 40% of the bar, reaching it at 60% of the pulse length.
            fraction = ExcitationTimesteps > 0
                ? ExcitationShare * Math.Min(1, Timestep / (0.6 * ExcitationTimesteps))
                : 0;
        }
        if (maxTimesteps > 0)
            fraction = Math.Max(fraction, Timestep / (double)maxTimesteps);
        // The fraction never moves backward and stays below 1 until post-processing sets it.
        Fraction = Math.Clamp(Math.Max(Fraction, fraction), 0, 0.99);
        return true;
    }

    /// <summary>The decay in dB per second, fitted over the last samples that are at least 1 dB down.</summary>
    private double? DecayRate()
    {
        // Only samples at least 1 dB down are fitted, and only the last 12, so early transients do
        // not skew the slope.
        var recent = _energy.Where(e => e.Db <= -1).TakeLast(FitSamples).ToList();
        if (recent.Count < 2)
            return null;
        var mt = recent.Average(p => p.Seconds);
        var md = recent.Average(p => p.Db);
        var variance = recent.Sum(p => (p.Seconds - mt) * (p.Seconds - mt));
        // All samples at the same time give no slope.
        if (variance <= 0)
            return null;
        // This is the least-squares slope of dB against time, negated so decay is a positive rate.
        return -(recent.Sum(p => (p.Seconds - mt) * (p.Db - md)) / variance);
    }

    public ProgressSnapshot Snapshot(double elapsedSeconds) =>
        new(Phase, Fraction, RemainingSeconds, elapsedSeconds,
            Timestep, ExcitationTimesteps, DecayDb, TargetDb, SpeedMCellsPerSecond);


    private const double ExcitationShare = 0.4;
    private const int FitSamples = 12;

    private static readonly Regex StatusRegex = new(
        @"Timestep:\s*(\d+)(?:.*?Speed:\s*([\d.]+)\s*MC/s)?.*?\(\s*-?\s*([\d.]+)\s*dB\)",
        RegexOptions.Compiled);
    private static readonly Regex ExcitationRegex = new(
        @"Excitation signal length is:\s*(\d+)\s*timesteps",
        RegexOptions.Compiled);
    private static readonly Regex EnergyRegex = new(
        @"Energy:\s*~?\s*([\d.]+(?:[eE][-+]?\d+)?)",
        RegexOptions.Compiled);

    private readonly List<(double Seconds, double Db)> _energy = [];
}
