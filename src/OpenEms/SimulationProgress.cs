namespace AntennaCore.OpenEms;

/// <summary>One observation of a running simulation. <see cref="LogLine"/> carries the raw line
/// verbatim; the other fields are whatever could be extracted from it, so consumers must treat
/// each one as optional.</summary>
public record SimulationProgress
{
    public string? LogLine { get; init; }
    /// <summary>
    /// Each of these fields stays null when the log line did not contain it.
    /// </summary>
    public double? EnergyDb { get; init; }
    public long? Timestep { get; init; }
    public ProgressSnapshot? State { get; init; }
    public string? Load { get; init; }
}
