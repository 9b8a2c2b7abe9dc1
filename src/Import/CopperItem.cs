using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// The relevant parts of a copper object on any layer. A single contour is turned into the positive fill
/// convention.
/// </summary>
internal sealed class CopperItem
{
	/// <summary>
	/// Layer, internal name.
	/// </summary>
	public required string Layer { get; init; }

	/// <summary>
	/// Contour list; a single contour is in the positive fill convention.
	/// </summary>
	public required PathsD Paths
	{
		get => _paths;
		// Only a lone contour is normalised; with two or more, winding stays as given because
		// contours may be holes. The incoming PathsD is kept as is, not copied.
		init => _paths = value.Count == 1 ? new PathsD { PcbGeometry.Positive(value[0]) } : value;
	}

	/// <summary>
	/// The net the copper belongs to.
	/// </summary>
	public string? Net { get; init; }

	/// <summary>
	/// True if the copper item is a plated, drilled hole.
	/// </summary>
	public bool Plated { get; init; }

	/// <summary>
	/// Initialised so Paths is never null before init runs.
	/// </summary>
	private readonly PathsD _paths = new();
}
