using System.IO;
using System.Numerics;
using AntennaCore.Geometry;
using PureHDF;
using PureHDF.Selections;

namespace AntennaCore.OpenEms;

/// <summary>
/// The complex surface current density that the solver recorded just above and just below each
/// metal layer at one frequency, normalised to the feed voltage.
///
/// The current on a conductor is the difference of the two planes; it is divided by the amplitude
/// of the feed voltage at the same frequency.
/// </summary>
public sealed class CurrentLayer
{
    public required string Layer { get; init; }
    public required int MetalIndex { get; init; }
    public required double Z { get; init; }

    /// <summary>Plane node coordinates, in millimetres. Nodes are where the currents sit; cells are
    /// the gaps between them.</summary>
    public required double[] X { get; init; }
    public required double[] Y { get; init; }

    /// <summary>J[i, j] at the node (X[i], Y[j]), in A/m, for one volt at the feed.</summary>
    public required double[,] J { get; init; }

    /// <summary>
    /// Largest current density over all nodes of the layer; starts at zero, so an empty grid gives
    /// zero.
    /// </summary>
    public double Max
    {
        get
        {
            double m = 0;
            var a = J;
            for (int i = a.GetLowerBound(0); i <= a.GetUpperBound(0); i++)
                for (int j = a.GetLowerBound(1); j <= a.GetUpperBound(1); j++)
                    m = Math.Max(m, a[i, j]);
            return m;
        }
    }

    /// <summary>Bilinear interpolation of J at an arbitrary point, in millimetres; zero outside the
    /// recorded box.</summary>
    public double At(double x, double y)
    {
        // Upper gives the index of the first node at or beyond the coordinate, so the point lies
        // in the cell between nodes i-1 and i.
        int i = Upper(X, x), j = Upper(Y, y);
        // A point before the first node, past the last node, or on a grid with fewer than two
        // nodes in either direction falls outside every cell and reads as zero.
        if (i <= 0 || j <= 0 || i >= X.Length || j >= Y.Length) return 0;
        // u and v are the fractions across the cell: with X = [0, 2] and x = 0.5, u = 0.25.
        double u = (x - X[i - 1]) / (X[i] - X[i - 1]), v = (y - Y[j - 1]) / (Y[j] - Y[j - 1]);
        return (1 - u) * (1 - v) * J[i - 1, j - 1] + u * (1 - v) * J[i, j - 1] + (1 - u) * v * J[i - 1, j] + u * v * J[i, j];
    }

    private static int Upper(double[] a, double v)
    {
        int i = Array.BinarySearch(a, v);
        // A miss returns the complement of the insertion index. An exact hit on the first node is
        // raised to 1 so that the first cell still has a node on its left.
        return i < 0 ? ~i : Math.Max(i, 1);
    }
}

public sealed class SurfaceCurrentResult
{
    public required double FrequencyHz { get; init; }
    public required IReadOnlyList<CurrentLayer> Layers { get; init; }

    /// <summary>
    /// A result with no layers reports zero rather than throwing from Max over an empty sequence.
    /// </summary>
    public double Max => Layers.Count == 0 ? 0 : Layers.Max(l => l.Max);
}

public static class SurfaceCurrents
{
    public const string BoxName = "current";

    /// <summary>The two HDF5 files holding the current near metal layer <paramref name="metalIndex"/>,
    /// counting metal layers from the top of the stack the way the geometry code numbers them.</summary>
    public static string DumpName(int metalIndex, bool above) => $"{BoxName}_{metalIndex}_{(above ? "hi" : "lo")}";

    /// <summary>Whether a simulation folder was produced by a version of the simulation code that knows
    /// about current dumps. Older folders simply have none, so the current view is not offered for them.</summary>
    public static bool HasDumps(string simDir) =>
        Directory.Exists(simDir) && Directory.GetFiles(simDir, BoxName + "_*_hi.h5").Length > 0;

    public static SurfaceCurrentResult Read(string simDir, EvaluatedModel model, string voltageProbe)
    {
        var layers = new List<CurrentLayer>();

        double frequency = 0;
        // The feed voltage amplitude, at the same frequency, normalises every layer to one volt at the feed.
        double feedVoltage = 0;
        // Counts every metal layer in order, including those without dumps, so the dump file names
        // stay in line with the geometry's numbering.
        int metalIndex = 0;
        foreach (var layer in model.MetalLayers)
        {
            int n = metalIndex++;
            string above = Path.Combine(simDir, DumpName(n, true) + ".h5");
            string below = Path.Combine(simDir, DumpName(n, false) + ".h5");
            // A layer missing either plane is skipped, so the result may hold fewer layers than
            // the model.
            if (!File.Exists(below) || !File.Exists(above)) continue;

            var lo = ReadPlaneChecked(below);
            var hi = ReadPlaneChecked(above);
            // The two planes are subtracted node by node, so they must have the same grid.
            if (hi.X.Length != lo.X.Length || hi.Y.Length != lo.Y.Length)
                throw new InvalidDataException($"the field planes around {layer.Name} do not match");
            // All layers are taken as sharing a single frequency; the last layer read supplies the
            // value that gets reported.
            frequency = hi.Frequency;

            // The probe is read and transformed only once, at the frequency of the first layer
            // that has dumps.
            if (feedVoltage == 0)
            {
                var v = PortResults.ReadProbe(Path.Combine(simDir, voltageProbe));
                // The transform result is doubled to turn it into an amplitude.
                feedVoltage = (PortResults.Dft(v.T, v.V, [frequency])[0] * 2).Magnitude;
                // A zero amplitude would divide every current by zero.
                if (feedVoltage <= 0) throw new InvalidDataException("no voltage at the feed at this frequency");
            }

            int px = hi.X.Length, py = hi.Y.Length;
            var j = new double[px, py];
            for (int x = 0; x < px; x++)
                for (int y = 0; y < py; y++)
                {
                    // The planes are flattened with y varying fastest, which matches how ReadPlane
                    // fills them.
                    int k = x * py + y;
                    var jx = lo.Ex[k] - hi.Ex[k];
                    var jy = lo.Ey[k] - hi.Ey[k];
                    // Magnitude of the in-plane current vector: with |jx| = 3 and |jy| = 4 before
                    // scaling, the result is 5.
                    j[x, y] = Math.Sqrt(jx.Magnitude * jx.Magnitude + jy.Magnitude * jy.Magnitude) / feedVoltage;
                }

            layers.Add(new CurrentLayer
            {
                Layer = layer.Name,
                MetalIndex = layer.MetalIndex,
                Z = layer.Z,
                X = hi.X,
                Y = hi.Y,
                J = j,
            });
        }

        // Reached when no metal layer has both of its dumps.
        if (layers.Count == 0) throw new FileNotFoundException("no current dumps in the simulation folder");
        return new SurfaceCurrentResult { FrequencyHz = frequency, Layers = layers };
    }

    // A dump file with the right name can still be unusable: the solver may have been stopped before
    // it finished, and a truncated file must not reach the results panel as a raw stack trace.
    private static (double Frequency, double[] X, double[] Y, Complex[] Ex, Complex[] Ey) ReadPlaneChecked(string path)
    {
        try { return ReadPlane(path); }
        catch (Exception ex) when (ex is not (IOException or InvalidDataException or OutOfMemoryException))
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is incomplete (" + ex.Message + "); the simulation was probably stopped before it finished. Run it again.", ex);
        }
    }

    private static (double Frequency, double[] X, double[] Y, Complex[] Ex, Complex[] Ey) ReadPlane(string path)
    {
        using var file = H5File.OpenRead(path);

        // openEMS writes the mesh in metres, in single precision.
        static double[] Axis(IH5Group f, string name) =>
            f.Dataset($"/Mesh/{name}").Read<float[]>().Select(v => Math.Round(v * 1000.0, 6)).ToArray();

        var x = Axis(file, "x");
        var y = Axis(file, "y");

        double f = file.Group("/FieldData/FD").Attribute("frequency").Read<double[]>()[0];
        var fd = file.Dataset("/FieldData/FD/f0_real");
        ulong[] dim = fd.Space.Dimensions;
        // The expected layout is 3 components, then z (one plane), then y, then x.
        if (dim.Length != 4 || (int)dim[0] != 3 || (int)dim[1] != 1 || (int)dim[2] != y.Length || (int)dim[3] != x.Length)
            throw new InvalidDataException("unexpected field layout in " + Path.GetFileName(path));

        // The real and imaginary parts are two single-precision datasets of the same layout.
        float[] re = fd.Read<float[]>();
        float[] im = file.Dataset("/FieldData/FD/f0_imag").Read<float[]>();

        // The components follow one another, each a whole plane long, with x varying fastest in
        // the file. Take the x and the y component at each node, into x-major order.
        int count = x.Length * y.Length;
        var ex = new Complex[count];
        var ey = new Complex[count];
        for (int i = 0; i < count; i++)
        {
            // Node i is (i / y.Length, i % y.Length); in the file that node sits at y * Nx + x.
            int k = i % y.Length * x.Length + i / y.Length;
            ex[i] = new Complex(re[k], im[k]);
            // Component 1 starts one whole plane, count nodes, after component 0.
            ey[i] = new Complex(re[count + k], im[count + k]);
        }
        return (f, x, y, ex, ey);
    }
}
