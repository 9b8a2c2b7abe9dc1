using System.Globalization;
using System.Numerics;
using System.Threading.Tasks;

namespace AntennaCore.OpenEms;

/// <summary>
/// Converts the voltage and current probes of the feed port into the complex input
/// impedance of the feed and the reflection coefficient over a frequency sweep.
///
/// Each probe file holds a time column and a value column. The phasors are found by a direct
/// Fourier transform of the time signals, computed in parallel over the frequency points.
/// </summary>
public class PortResults
{
    /// <summary>The frequency points of the sweep in Hz.</summary>
    public required double[] FrequencyHz { get; init; }

    /// <summary>The input impedance of the feed in ohms.</summary>
    public required Complex[] Zin { get; init; }

    /// <summary>The reference impedance of the S parameters, 50 ohms in the antenna runs.</summary>
    public required double Z0 { get; init; }

    /// <summary>The reflection coefficient S11.</summary>
    public Complex[] S11 => Zin.Select(z => (z - Z0) / (z + Z0)).ToArray();

    /// <summary>The magnitude of S11 in dB, negative for a match.</summary>
    public double[] S11dB => S11.Select(s => 20 * Math.Log10(Math.Max(s.Magnitude, 1e-12))).ToArray();

    /// <summary>The standing-wave ratio at every frequency.</summary>
    public double[] Vswr => S11.Select(s =>
    {
        // The cap keeps the ratio finite on a total or greater reflection; at 0.999999 it is about
        // 2,000,000.
        var a = Math.Min(s.Magnitude, 0.999999);
        return (1 + a) / (1 - a);
    }).ToArray();

    /// <summary>
    /// Reads and transforms the two probe files.
    /// </summary>
    /// <param name="voltageFile">the voltage probe of the feed</param>
    /// <param name="currentFile">the current probe of the feed</param>
    /// <param name="z0">the reference impedance of the feed</param>
    /// <param name="fStart">the first frequency, Hz</param>
    /// <param name="fStop">the last frequency, Hz</param>
    /// <param name="points">the number of frequency points</param>
    public static PortResults FromProbeFiles(string voltageFile, string currentFile,
        double z0, double fStart, double fStop, int points)
    {
        // The two probes are transformed separately, so each uses its own time axis; only the
        // frequency list is shared.
        var (tv, v) = ReadProbe(voltageFile);
        var (ti, i) = ReadProbe(currentFile);
        // With points 3 over 1–2 GHz the sweep is 1, 1.5 and 2 GHz; a single point takes fStart
        // alone, avoiding a division by zero.
        var freqs = Enumerable.Range(0, points)
            .Select(k => points == 1 ? fStart : fStart + (fStop - fStart) * k / (points - 1))
            .ToArray();
        var voltage = Dft(tv, v, freqs);
        var current = Dft(ti, i, freqs);
        var zin = new Complex[freqs.Length];
        for (var k = 0; k < freqs.Length; k++)
            zin[k] = voltage[k] / current[k];
        return new PortResults { FrequencyHz = freqs, Zin = zin, Z0 = z0 };
    }

    /// <summary>Reads one probe file into time and value arrays.</summary>
    /// <remarks>
    /// Empty lines and lines starting with '%' are skipped, as is every line that does not
    /// begin with two numbers.
    /// </remarks>
    public static (double[] T, double[] V) ReadProbe(string path)
    {
        var t = new List<double>();
        var v = new List<double>();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // Comment lines of the probe file begin with '%', so they are dropped before any
            // parsing.
            if (line.Length == 0 || line[0] == '%')
                continue;
            // Space, tab and comma all separate columns, and runs of them count as one.
            var parts = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
            {
                t.Add(a);
                v.Add(b);
            }
        }
        // Fewer than two samples leave no time step for the transform, so the file is rejected
        // here.
        if (t.Count < 2)
            throw new InvalidDataException($"Probe file {Path.GetFileName(path)} has no data");
        return (t.ToArray(), v.ToArray());
    }

    /// <summary>
    /// The Fourier transform of <c>v(t)</c> at every frequency in the list,
    /// <c>INT (v(t) [cos(wt) - j sin(wt)] dt)</c>. The time step is taken from the first two
    /// time samples.
    /// </summary>
    public static Complex[] Dft(double[] t, double[] v, double[] freqs)
    {
        // The step is read once, so the samples are taken as evenly spaced; uneven steps would
        // scale the result wrongly.
        var dt = t[1] - t[0];
        var result = new Complex[freqs.Length];
        // Each frequency writes only its own slot of the result, so the loop can run in parallel
        // without locks.
        Parallel.For(0, freqs.Length, k =>
        {
            // The negative sign gives the cos − j sin kernel of the summary.
            var w = -2 * Math.PI * freqs[k];
            double re = 0, im = 0;
            for (var i = 0; i < t.Length; i++)
            {
                var angle = w * t[i];
                re += v[i] * Math.Cos(angle);
                im += v[i] * Math.Sin(angle);
            }
            // Multiplying by dt turns the sum into an approximation of the integral.
            result[k] = new Complex(re * dt, im * dt);
        });
        return result;
    }

    /// <summary>
    /// The frequency with the deepest S11, and the span around it below the threshold
    /// (−10 dB by default).
    /// </summary>
    public (double F0, double MinDb, double? F1, double? F2) Resonance(double thresholdDb = -10.0)
    {
        var s = S11dB;
        // The first point is the start, so a tie keeps the lowest frequency.
        var i = 0;
        for (var k = 1; k < s.Length; k++)
            if (s[k] < s[i])
                i = k;
        // When even the deepest point misses the threshold there is no band, and both edges are
        // null.
        if (s[i] > thresholdDb)
            return (FrequencyHz[i], s[i], null, null);
        var lo = i;
        while (lo > 0 && s[lo - 1] <= thresholdDb) lo--;
        var hi = i;
        while (hi < s.Length - 1 && s[hi + 1] <= thresholdDb) hi++;
        return (FrequencyHz[i], s[i], FrequencyHz[lo], FrequencyHz[hi]);
    }

    /// <summary>The sweep as comma separated values.</summary>
    public void SaveCsv(string path)
    {
        using var w = new StreamWriter(path);
        // Columns are frequency, real and imaginary impedance, S11 in dB and VSWR.
        w.WriteLine("f_Hz,Re_Zin,Im_Zin,S11_dB,VSWR");
        var db = S11dB;
        var vswr = Vswr;
        for (var k = 0; k < FrequencyHz.Length; k++)
            w.WriteLine(string.Join(',',
                FrequencyHz[k].ToString("R", CultureInfo.InvariantCulture),
                Zin[k].Real.ToString("R", CultureInfo.InvariantCulture),
                Zin[k].Imaginary.ToString("R", CultureInfo.InvariantCulture),
                db[k].ToString("R", CultureInfo.InvariantCulture),
                vswr[k].ToString("R", CultureInfo.InvariantCulture)));
    }

    /// <summary>A Touchstone file with the S parameters, ready for any RF tool.</summary>
    public void SaveTouchstone(string path)
    {
        using var w = new StreamWriter(path);
        w.WriteLine("! GARRETEC RF Studio - PCB Antenna Lab (openEMS)");
        // The option line declares Hz, S parameters, real and imaginary format and the reference
        // impedance; the data lines below must match it.
        w.WriteLine("# HZ S RI R " + Z0.ToString(CultureInfo.InvariantCulture));
        var s = S11;
        // Each line holds the frequency and the real and imaginary parts of S11, in that order.
        for (var k = 0; k < FrequencyHz.Length; k++)
            w.WriteLine(string.Join(' ',
                FrequencyHz[k].ToString("R", CultureInfo.InvariantCulture),
                s[k].Real.ToString("R", CultureInfo.InvariantCulture),
                s[k].Imaginary.ToString("R", CultureInfo.InvariantCulture)));
    }
}
