using System.Numerics;
using System.Runtime.InteropServices;
using AntennaCore.OpenEms;

namespace AntennaCore.Model;

/// <summary>
/// Last run's solver outputs as the project file remembers them, so a reader
/// with no openEMS behind them sees what the run computed. Each array crosses
/// as one base64 string of little-endian floats, so the file stays text.
/// Frequencies and S11 are doubles, exact; the field and current results are
/// single precision.
/// </summary>
public sealed class StoredResults
{
    /// <summary>
    /// Which geometry these results describe: the project's geometry hash at the
    /// moment the solve ran.
    /// </summary>
    public string DesignHash { get; set; } = "";

    public DateTime SimulatedAt { get; set; }
    public StoredPort? Port { get; set; }
    public StoredFarField? FarField { get; set; }
    public StoredCurrents? Currents { get; set; }

    /// <summary>A captured reference comparison, so a reader can see how much
    /// agreement the last run had.</summary>
    public StoredReference? Reference { get; set; }

    /// <summary>The Matching tab's paste-back line, verbatim.</summary>
    public string? Matching { get; set; }

    /// <summary>Null when a run produced no outputs (failed or not served).</summary>
    public static StoredResults? Capture(
        PortResults? port, FarFieldResult? farField,
        SurfaceCurrentResult? currents, ReferenceTrace? reference, string? matching,
        string designHash, DateTime simulatedAt) =>
        port == null && farField == null && currents == null && reference == null
        && string.IsNullOrWhiteSpace(matching)
            ? null
            : new StoredResults
            {
                SimulatedAt = simulatedAt,
                DesignHash = designHash,
                Port = port == null ? null : StoredPort.From(port),
                FarField = farField == null ? null : StoredFarField.From(farField),
                Currents = currents == null ? null : StoredCurrents.From(currents),
                Reference = reference == null ? null : StoredReference.From(reference),
                Matching = string.IsNullOrWhiteSpace(matching) ? null : matching.Trim()
            };

    /// <summary>
    /// The bytes are in the machine's native order, which is little-endian on the platforms .NET
    /// runs on; the string holds 8 bytes for each value.
    /// </summary>
    internal static string Pack(double[] values) =>
        Convert.ToBase64String(MemoryMarshal.AsBytes(values.AsSpan()));

    /// <summary>
    /// An empty or missing field reads as an empty array, and the caller's length checks then treat
    /// it as damage.
    /// </summary>
    internal static double[] Unpack(string text) => string.IsNullOrEmpty(text)
        ? Array.Empty<double>()
        : MemoryMarshal.Cast<byte, double>(Convert.FromBase64String(text)).ToArray();

    /// <summary>Single precision: the field and current samples are measured,
    /// noise-class quantities, and halving them keeps the project file small.</summary>
    internal static string Pack32(IEnumerable<double> values)
    {
        // Each value is narrowed to a float, so only about 7 significant digits survive the round
        // trip.
        var floats = values.Select(v => (float)v).ToArray();
        return Convert.ToBase64String(MemoryMarshal.AsBytes(floats.AsSpan()));
    }

    internal static float[] Unpack32(string text) => string.IsNullOrEmpty(text)
        ? Array.Empty<float>()
        : MemoryMarshal.Cast<byte, float>(Convert.FromBase64String(text)).ToArray();

    /// <summary>A results block whose array lengths disagree — a hand-edited or
    /// foreign-written file.</summary>
    internal static InvalidDataException Damaged(string what) =>
        new($"The stored {what} in the project file are damaged");
}

public sealed class StoredPort
{
    /// <summary>The port impedance reference in ohms.</summary>
    public double Z0 { get; set; } = 50;

    public string FrequencyHz { get; set; } = "";
    public string ZinReal { get; set; } = "";
    public string ZinImaginary { get; set; } = "";

    public static StoredPort From(PortResults r) => new()
    {
        Z0 = r.Z0,
        FrequencyHz = StoredResults.Pack(r.FrequencyHz),
        ZinReal = StoredResults.Pack(r.Zin.Select(z => z.Real).ToArray()),
        ZinImaginary = StoredResults.Pack(r.Zin.Select(z => z.Imaginary).ToArray())
    };

    /// <summary>Rebuilds the port results; throws on array lengths that disagree,
    /// which is damage here rather than a behaviour.</summary>
    public PortResults ToResults()
    {
        var frequency = StoredResults.Unpack(FrequencyHz);
        var re = StoredResults.Unpack(ZinReal);
        var im = StoredResults.Unpack(ZinImaginary);
        // All three arrays have to share one length, and it must not be zero; otherwise the
        // impedances could not be paired with frequencies.
        if (frequency.Length == 0 || re.Length != frequency.Length || im.Length != frequency.Length)
        {
            throw StoredResults.Damaged("S11 results");
        }

        return new PortResults
        {
            FrequencyHz = frequency,
            Zin = frequency.Select((_, k) => new Complex(re[k], im[k])).ToArray(),
            Z0 = Z0
        };
    }
}

public sealed class StoredFarField
{
    public double FrequencyHz { get; set; }

    /// <summary>Theta sample points in degrees (linear).</summary>
    public string ThetaDeg { get; set; } = "";

    /// <summary>Phi sample points in degrees (linear).</summary>
    public string PhiDeg { get; set; } = "";

    /// <summary>E_theta samples, interleaved Re then Im, theta-major.</summary>
    public string ETheta { get; set; } = "";

    /// <summary>E_phi samples, interleaved Re then Im, theta-major.</summary>
    public string EPhi { get; set; } = "";
    public double RadiatedPower { get; set; }
    public double Directivity { get; set; }
    public double AcceptedPower { get; set; }
    public double Radius { get; set; } = 1.0;

    public static StoredFarField From(FarFieldResult r) => new()
    {
        FrequencyHz = r.FrequencyHz,
        ThetaDeg = StoredResults.Pack(r.ThetaDeg),
        PhiDeg = StoredResults.Pack(r.PhiDeg),
        ETheta = StoredResults.Pack32(Interleave(r.ETheta)),
        EPhi = StoredResults.Pack32(Interleave(r.EPhi)),
        RadiatedPower = r.RadiatedPower,
        Directivity = r.Directivity,
        AcceptedPower = r.AcceptedPower,
        Radius = r.Radius
    };

    public FarFieldResult ToResult()
    {
        var theta = StoredResults.Unpack(ThetaDeg);
        var phi = StoredResults.Unpack(PhiDeg);
        return new FarFieldResult
        {
            FrequencyHz = FrequencyHz,
            ThetaDeg = theta,
            PhiDeg = phi,
            ETheta = Grid(StoredResults.Unpack32(ETheta), theta.Length, phi.Length),
            EPhi = Grid(StoredResults.Unpack32(EPhi), theta.Length, phi.Length),
            RadiatedPower = RadiatedPower,
            Directivity = Directivity,
            AcceptedPower = AcceptedPower,
            Radius = Radius
        };
    }

    /// <summary>
    /// Row-major order, with theta as the outer loop, must match the loop order in Grid, or the
    /// pattern comes back transposed.
    /// </summary>
    private static IEnumerable<double> Interleave(Complex[,] e)
    {
        for (int t = 0; t < e.GetLength(0); t++)
        {
            for (int p = 0; p < e.GetLength(1); p++)
            {
                yield return e[t, p].Real;
                yield return e[t, p].Imaginary;
            }
        }
    }

    private static Complex[,] Grid(float[] v, int nt, int np)
    {
        // Each sample takes two floats, Re and Im: with 90 theta and 180 phi points that is 32400
        // floats.
        if (nt == 0 || np == 0 || v.Length != 2 * nt * np)
        {
            throw StoredResults.Damaged("radiation pattern");
        }

        var grid = new Complex[nt, np];
        int k = 0;
        for (int t = 0; t < nt; t++)
        {
            for (int p = 0; p < np; p++, k += 2)
            {
                grid[t, p] = new Complex(v[k], v[k + 1]);
            }
        }

        return grid;
    }
}

public sealed class StoredCurrents
{
    public double FrequencyHz { get; set; }
    public List<StoredCurrentLayer> Layers { get; set; } = new();

    public static StoredCurrents From(SurfaceCurrentResult r) => new()
    {
        FrequencyHz = r.FrequencyHz,
        Layers = r.Layers.Select(l => new StoredCurrentLayer
        {
            Layer = l.Layer, MetalIndex = l.MetalIndex, Z = l.Z,
            X = StoredResults.Pack(l.X), Y = StoredResults.Pack(l.Y),
            // Single precision: the surface current is a measured quantity.
            J = StoredResults.Pack32(l.J.Cast<double>())
        }).ToList()
    };

    public SurfaceCurrentResult ToResult() => new()
    {
        FrequencyHz = FrequencyHz,
        Layers = Layers.Select(l =>
        {
            var x = StoredResults.Unpack(l.X);
            var y = StoredResults.Unpack(l.Y);
            var j = StoredResults.Unpack32(l.J);
            // An empty axis is damage as well, which keeps a layer from loading with no grid.
            if (x.Length == 0 || y.Length == 0 || j.Length != x.Length * y.Length)
            {
                throw StoredResults.Damaged("currents");
            }

            var grid = new double[x.Length, y.Length];
            int k = 0;
            for (int ix = 0; ix < x.Length; ix++)
            {
                for (int iy = 0; iy < y.Length; iy++, k++)
                {
                    grid[ix, iy] = j[k];
                }
            }

            return new CurrentLayer { Layer = l.Layer, MetalIndex = l.MetalIndex, Z = l.Z, X = x, Y = y, J = grid };
        }).ToList()
    };
}

public sealed class StoredCurrentLayer
{
    public string Layer { get; set; } = "";
    public int MetalIndex { get; set; }
    public double Z { get; set; }
    public string X { get; set; } = "";
    public string Y { get; set; } = "";
    public string J { get; set; } = "";
}

public sealed class StoredReference
{
    public string Name { get; set; } = "";
    public string FrequencyHz { get; set; } = "";
    public string S11dB { get; set; } = "";

    /// <summary>Projects saved before the phase column have a magnitude-only trace.</summary>
    public string? S11Real { get; set; }
    public string? S11Imaginary { get; set; }

    public static StoredReference From(ReferenceTrace r) => new()
    {
        Name = r.Name,
        FrequencyHz = StoredResults.Pack(r.FrequencyHz),
        S11dB = StoredResults.Pack(r.S11dB),
        S11Real = r.S11 == null ? null : StoredResults.Pack(r.S11.Select(s => s.Real).ToArray()),
        S11Imaginary = r.S11 == null ? null : StoredResults.Pack(r.S11.Select(s => s.Imaginary).ToArray())
    };

    public ReferenceTrace ToTrace()
    {
        var frequency = StoredResults.Unpack(FrequencyHz);
        var db = StoredResults.Unpack(S11dB);
        if (frequency.Length == 0 || db.Length != frequency.Length)
        {
            throw StoredResults.Damaged("reference trace");
        }

        Complex[]? s11 = null;
        // A missing or mismatched phase pair does not throw: the trace falls back to magnitude
        // only, as older files store it.
        if (S11Real != null && S11Imaginary != null)
        {
            var re = StoredResults.Unpack(S11Real);
            var im = StoredResults.Unpack(S11Imaginary);
            if (re.Length == frequency.Length && im.Length == frequency.Length)
            {
                s11 = frequency.Select((_, k) => new Complex(re[k], im[k])).ToArray();
            }
        }

        return new ReferenceTrace { Name = Name, FrequencyHz = frequency, S11dB = db, S11 = s11 };
    }
}
