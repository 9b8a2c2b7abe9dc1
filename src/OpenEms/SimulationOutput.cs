namespace AntennaCore.OpenEms;

/// <summary>Everything a finished simulation produced: the working directory, the mesh and
/// per-port results, plus any optional results (far field, currents) or their failure reason.</summary>
public record SimulationOutput
{
    public required string Directory { get; init; }
    public required Mesh Mesh { get; init; }
    public required PortResults Results { get; init; }
    /// <summary>
    /// When a far-field or current result is null, the matching Error field may say why; both may
    /// also be null when the result was never requested.
    /// </summary>
    public FarFieldResult? FarField { get; init; }
    public string? FarFieldError { get; init; }
    public SurfaceCurrentResult? Currents { get; init; }
    public string? CurrentsError { get; init; }
}
