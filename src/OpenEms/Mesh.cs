namespace AntennaCore.OpenEms;

/// <summary>The rectilinear FDTD grid: the coordinate lines of each axis, in mm.</summary>
public sealed class Mesh
{
    public double[] X { get; init; } = [];
    public double[] Y { get; init; } = [];
    public double[] Z { get; init; } = [];

    public long CellCount => (long)Math.Max(0, X.Length - 1) * Math.Max(0, Y.Length - 1) * Math.Max(0, Z.Length - 1);

    /// <summary>The smallest line spacing on any axis, in mm.</summary>
    public double MinCell => new[] { X, Y, Z }.Select(MinStep).Min();

    /// <summary>The FDTD (Courant) stability limit for this grid, in seconds.</summary>
    public double EstimatedTimestep()
    {
        double dx = MinStep(X) * 1e-3, dy = MinStep(Y) * 1e-3, dz = MinStep(Z) * 1e-3;
        return 1.0 / (Constants.C0 * Math.Sqrt(1 / (dx * dx) + 1 / (dy * dy) + 1 / (dz * dz)));
    }

    private static double MinStep(double[] lines) =>
        lines.Zip(lines.Skip(1), (a, b) => b - a).DefaultIfEmpty(double.PositiveInfinity).Min();
}
