using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Xml.Linq;
using PureHDF;

namespace AntennaCore.OpenEms;

/// <summary>
/// The near-field to far-field transformation: the six faces of the box the model writer dumps,
/// the input file for openEMS's own <c>nf2ff</c> program, and its result read back.
/// </summary>
public static class Nf2ff
{
    /// <summary>The faces of the near-field box, low then high face of x, y and z.</summary>
    public static readonly string[] Faces = ["xmin", "xmax", "ymin", "ymax", "zmin", "zmax"];

    private const string InputFile = "nf2ff.xml";
    private const string OutputFile = "nf2ff.h5";

    private static string Dump(string simDir, string field, string face) => Path.Combine(simDir, $"nf2ff_{field}_{face}.h5");

    /// <summary>The faces whose E and H dumps are both in the folder.</summary>
    private static IEnumerable<string> Recorded(string simDir) =>
        Faces.Where(f => File.Exists(Dump(simDir, "E", f)) && File.Exists(Dump(simDir, "H", f)));

    public static bool HasDumps(string simDir) => Directory.Exists(simDir) && Recorded(simDir).Any();

    /// <summary>The frequencies the near fields were recorded at, in Hz.</summary>
    public static IReadOnlyList<double> DumpFrequencies(string simDir)
    {
        using var file = H5File.OpenRead(Dump(simDir, "E", Recorded(simDir).First()));
        return Numbers(file.Group("/FieldData/FD").Attribute("frequency"));
    }

    // nf2ff writes the mesh and some attributes in single precision, others in double.
    private static double[] Numbers(IH5Dataset d) => d.Type.Size == 4 ? d.Read<float[]>().Select(v => (double)v).ToArray() : d.Read<double[]>();
    private static double[] Numbers(IH5Attribute a) => a.Type.Size == 4 ? a.Read<float[]>().Select(v => (double)v).ToArray() : a.Read<double[]>();

    /// <summary>Writes the nf2ff input for every recorded face and runs the nf2ff program that lies
    /// beside openEMS; its output lines are reported as progress.</summary>
    public static async Task RunAsync(string openEmsExe, string simDir, double frequencyHz, double stepDeg,
        IProgress<SimulationProgress>? progress = null, CancellationToken ct = default)
    {
        static string Radians(double from, double to, double step) => string.Join(",",
            Enumerable.Range(0, (int)Math.Round((to - from) / step) + 1)
                .Select(i => (Math.Min(to, from + i * step) * Math.PI / 180).ToString("R", CultureInfo.InvariantCulture)));
        var input = new XElement("nf2ff",
            new XAttribute("freq", frequencyHz.ToString("R", CultureInfo.InvariantCulture)),
            new XAttribute("Outfile", OutputFile),
            new XElement("theta", Radians(0, 180, stepDeg)),
            new XElement("phi", Radians(0, 360, stepDeg)),
            Recorded(simDir).Select(f => new XElement("Planes",
                new XAttribute("E_Field", Path.GetFileName(Dump(simDir, "E", f))),
                new XAttribute("H_Field", Path.GetFileName(Dump(simDir, "H", f))))));
        new XDocument(input).Save(Path.Combine(simDir, InputFile));
        File.Delete(Path.Combine(simDir, OutputFile));

        var exe = Path.Combine(Path.GetDirectoryName(openEmsExe)!, OpenEmsRunner.ExeName("nf2ff"));
        using var proc = new Process
        {
            StartInfo = new ProcessStartInfo(exe, InputFile)
            {
                WorkingDirectory = simDir, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            }
        };
        proc.OutputDataReceived += (_, e) => { if (e.Data is not null) progress?.Report(new SimulationProgress { LogLine = e.Data }); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data is not null) progress?.Report(new SimulationProgress { LogLine = e.Data }); };
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        try
        {
            await proc.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"nf2ff exited with code {proc.ExitCode}");
    }

    /// <summary>The far field nf2ff computed, with the power the port accepted at that frequency
    /// from its voltage and current probes.</summary>
    public static FarFieldResult Read(string simDir, string voltageProbe, string currentProbe)
    {
        using var file = H5File.OpenRead(Path.Combine(simDir, OutputFile));
        static double[] Degrees(double[] radians) => radians.Select(r => Math.Round(r * 180 / Math.PI, 4)).ToArray();
        var theta = Degrees(Numbers(file.Dataset("/Mesh/theta")));
        var phi = Degrees(Numbers(file.Dataset("/Mesh/phi")));
        var result = file.Group("/nf2ff");
        double f = Numbers(result.Attribute("Frequency"))[0];

        // nf2ff stores each component phi-major; the result is indexed [theta, phi].
        Complex[,] Field(string name)
        {
            var re = result.Dataset($"{name}/FD/f0_real").Read<double[,]>();
            var im = result.Dataset($"{name}/FD/f0_imag").Read<double[,]>();
            var e = new Complex[theta.Length, phi.Length];
            for (int t = 0; t < theta.Length; t++)
                for (int p = 0; p < phi.Length; p++)
                    e[t, p] = new Complex(re[p, t], im[p, t]);
            return e;
        }

        // The probe transforms are doubled into amplitudes, as the field dumps are.
        var (tv, v) = PortResults.ReadProbe(Path.Combine(simDir, voltageProbe));
        var (ti, i) = PortResults.ReadProbe(Path.Combine(simDir, currentProbe));
        var u = PortResults.Dft(tv, v, [f])[0] * 2;
        var current = PortResults.Dft(ti, i, [f])[0] * 2;

        return new FarFieldResult
        {
            FrequencyHz = f,
            ThetaDeg = theta,
            PhiDeg = phi,
            ETheta = Field("E_theta"),
            EPhi = Field("E_phi"),
            Radius = Numbers(file.Dataset("/Mesh/r"))[0],
            RadiatedPower = Numbers(result.Attribute("Prad"))[0],
            Directivity = Numbers(result.Attribute("Dmax"))[0],
            AcceptedPower = 0.5 * (u * Complex.Conjugate(current)).Real
        };
    }
}
