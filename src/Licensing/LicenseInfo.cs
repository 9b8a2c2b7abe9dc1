/*
 * Holds a license's fields in an init-only record whose product and edition have defaults, plus an
 * exception type that carries only a message.
 */
namespace AntennaCore.Licensing;

/// <summary>The fields read from a license file.</summary>
public sealed record LicenseInfo
{
    public string Product { get; init; } = "LWRFStudio";
    public string Edition { get; init; } = "Full";
    public required string Name { get; init; }
    public required string Email { get; init; }
    public required string MachineId { get; init; }
    public required DateOnly Issued { get; init; }
    /// <summary>
    /// Optional, unlike Issued; it stays null when no expiry is set.
    /// </summary>
    public DateOnly? Expires { get; init; }
}

public sealed class LicenseException(string message) : Exception(message);
