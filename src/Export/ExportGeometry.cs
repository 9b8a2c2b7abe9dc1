using AntennaCore.Geometry;

namespace AntennaCore.Export;

/// <summary>
/// Shared geometry for the PCB library exports: coordinates relative to the first feed,
/// metal layer counts, via pad sizes and safe part names.  KiCad's footprint editor has
/// <c>y</c> increasing downward, so the KiCad writer mirrors <c>y</c>.
/// </summary>
public sealed class ExportGeometry
{
    public const double DefaultDrill = 0.3;  // mm, used when a via has no drill diameter
    public const double AnnularRing = 0.3;   // mm, added to the drill for the pad diameter
    public const double FeedPadSize = 0.5;   // mm, KiCad SMD pad / Eagle SMD

    /// <summary>
    /// Every export uses this origin, so both writers put the first feed at (0,0).
    /// </summary>
    public static ExportGeometry From(EvaluatedModel model) => new()
    {
        Model = model,
        Origin = model.Feeds.Count > 0 ? model.Feeds[0].Start : new Point2(0, 0),
    };

    public required EvaluatedModel Model { get; init; }
    public required Point2 Origin { get; init; }

    public Point2 Local(Point2 p) => new(p.X - Origin.X, p.Y - Origin.Y);

    /// <summary>
    /// Counts all metal layers, including empty ones, so layer mapping follows the full stack.
    /// </summary>
    public int MetalCount => Model.MetalLayers.Count();
    public IEnumerable<EvaluatedLayer> UsedMetalLayers => Model.MetalLayers.Where(l => Model.On(l.Name).Any());

    /// <summary>
    /// A diameter of zero or less falls back to 0.3 mm, giving a 0.6 mm pad.
    /// </summary>
    public static double Drill(EvaluatedVia v) => v.Diameter > 0 ? v.Diameter : DefaultDrill;
    public static double PadDiameter(EvaluatedVia v) => Drill(v) + AnnularRing;

    public int FeedMetalIndex
    {
        get
        {
            if (Model.Feeds.Count == 0) return 0;
            double z = Model.Feeds[0].Z2;
            // The feed layer is matched by exact Z within 1e-9; no match returns 0, the top metal.
            return Model.MetalLayers.FirstOrDefault(l => Math.Abs(l.Z - z) < 1e-9)?.MetalIndex ?? 0;
        }
    }

    public static string SafeName(string name, bool upper = false)
    {
        // Every character other than a letter, digit, '-', '.' or '_' becomes '_' and edge
        // underscores are trimmed, e.g. " my ant! " gives "my_ant".
        var s = new string(name.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()).Trim('_');
        // A name with nothing usable left becomes "ANTENNA".
        if (s.Length == 0) s = "ANTENNA";
        return upper ? s.ToUpperInvariant() : s;
    }
}
