using System.Globalization;
using System.IO;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>
/// A single-port S-parameter trace to show alongside a simulation's own S11: a VNA measurement, or any
/// other simulator's result, both usually in Touchstone form.
/// </summary>
public class ReferenceTrace
{
    public required string Name { get; init; }
    public required double[] FrequencyHz { get; init; }

    /// <summary>S11 in dB, the quantity actually graphed by default.</summary>
    public required double[] S11dB { get; init; }

    /// <summary>The complex S11 where the source file has the phase as well as the magnitude.</summary>
    public Complex[]? S11 { get; init; }

    /// <summary>
    /// Any file that is not .s1p is parsed as CSV, whatever its extension.
    /// </summary>
    public static ReferenceTrace Load(string path) =>
        Path.GetExtension(path).Equals(".s1p", StringComparison.OrdinalIgnoreCase) ? ReadS1p(path) : ReadCsv(path);

    /// <summary>
    /// A Touchstone single-port file: option line first (#), then points of frequency and the two
    /// numbers chosen in it.
    /// </summary>
    private static ReferenceTrace ReadS1p(string path)
    {
        // When the option line gives no unit or format, frequencies are in GHz and points are
        // magnitude and angle.
        double toHz = 1e9;
        string format = "MA";
        var hz = new List<double>();
        var s = new List<Complex>();

        foreach (var raw in File.ReadLines(path))
        {
            // Comments may carry what would otherwise be blank columns, so drop them before anything else.
            var line = raw.Split('!')[0].Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith('#'))
            {
                // Option tokens are not case-sensitive. Tokens not listed here are ignored, so for
                // example the parameter type and reference impedance have no effect.
                foreach (var token in line[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => t.ToUpperInvariant()))
                    switch (token)
                    {
                        case "HZ": toHz = 1; break;
                        case "KHZ": toHz = 1e3; break;
                        case "MHZ": toHz = 1e6; break;
                        case "GHZ": toHz = 1e9; break;
                        case "RI": case "MA": case "DB": format = token; break;
                    }
                continue;
            }

            // Uses invariant culture so a decimal point parses the same way on every locale. A
            // token that is not a number throws.
            var columns = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            // Rows with fewer than three numbers are skipped.
            if (columns.Length < 3) continue;

            hz.Add(columns[0] * toHz);
            s.Add(format switch
            {
                "RI" => new Complex(columns[1], columns[2]),
                "DB" => Complex.FromPolarCoordinates(Math.Pow(10, columns[1] / 20), columns[2] * Math.PI / 180),
                _ => Complex.FromPolarCoordinates(columns[1], columns[2] * Math.PI / 180),
            });
        }

        return new ReferenceTrace
        {
            Name = Path.GetFileNameWithoutExtension(path),
            FrequencyHz = hz.ToArray(),
            S11 = s.ToArray(),
            S11dB = s.Select(c => 20 * Math.Log10(Math.Max(c.Magnitude, 1e-12))).ToArray(),
        };
    }

    /// <summary>
    /// A comma separated file: a header line naming the columns unless it starts with a number, then rows.
    /// Frequency is in Hz, or in GHz when every value is below 1000; the column holding S11 is found by
    /// name when there is a header, so a file carrying several measurements still gives the right one.
    /// </summary>
    private static ReferenceTrace ReadCsv(string path)
    {
        var text = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        int row = 0, dataColumn = 1;
        // An empty file, or one with only blank lines, throws here.
        var first = text[0].Split([',', ';', '\t']);
        if (!double.TryParse(first[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            row = 1;
            // The S11 column is used only when found past index 0; otherwise column 1 is used. A
            // header with no S11_dB column falls back to that as well.
            int c = Array.FindIndex(first, h => h.Trim().Equals("S11_dB", StringComparison.OrdinalIgnoreCase));
            if (c > 0) dataColumn = c;
        }

        var f = new List<double>();
        var v = new List<double>();
        foreach (var line in text.Skip(row))
        {
            var columns = line.Split([',', ';', '\t']);
            // Rows that are too short, or whose values do not parse, are dropped without an error.
            if (columns.Length <= dataColumn) continue;
            if (double.TryParse(columns[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var freq)
                && double.TryParse(columns[dataColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out var db))
            {
                f.Add(freq);
                v.Add(db);
            }
        }
        // A value this small is a frequency in GHz, whatever the header said.
        if (f.Count > 0 && f.Max() < 1000) f = f.Select(x => x * 1e9).ToList();

        // A file with no usable rows gives empty arrays. S11 stays null because CSV carries only
        // dB.
        return new ReferenceTrace { Name = Path.GetFileNameWithoutExtension(path), FrequencyHz = [.. f], S11dB = [.. v] };
    }
}
