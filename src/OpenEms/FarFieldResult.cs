/*
 * Holds one frequency's far field as complex theta and phi field components on a grid indexed
 * [theta index, phi index], matching ThetaDeg and PhiDeg. Gain at each point comes from the field
 * magnitude, the radius and the accepted power. That per-point gain feeds the peak search, the
 * principal-plane cuts and the CSV export.
 */
using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>Principal-plane cut: angle rising from the positive axis, negative side reversed.</summary>
public sealed record PatternCut(
    PatternPlane Plane,
    double[] AngleDeg,
    double[] VerticalDbi,
    double[] HorizontalDbi,
    double[] TotalDbi);

public sealed class FarFieldResult
{
    public const double Eta0 = 376.730313668;
    public required double FrequencyHz { get; init; }
    public required double[] ThetaDeg { get; init; }
    public required double[] PhiDeg { get; init; }
    public required Complex[,] ETheta { get; init; }
    public required Complex[,] EPhi { get; init; }
    public double Radius { get; init; } = 1.0;
    public required double RadiatedPower { get; init; }
    public required double Directivity { get; init; }
    public required double AcceptedPower { get; init; }
    public double Efficiency => AcceptedPower > 0 ? RadiatedPower / AcceptedPower : double.NaN;
    public double DirectivityDbi => 10 * Math.Log10(Directivity);

    /// <summary>
    /// |E|²/(2·Eta0) is the time-averaged power density of a peak-amplitude phasor; times 4πr² and
    /// divided by accepted power it gives gain. For example, r = 1 m, |E|² = 2·Eta0 and 1 W
    /// accepted give 4π ≈ 12.57, about 11.0 dBi.
    /// </summary>
    private double GainLinear(double e2) => 4 * Math.PI * Radius * Radius * e2 / (2 * Eta0) / AcceptedPower;
    public double GainThetaDbi(int t, int p) => Db(GainLinear(ETheta[t, p].Magnitude * ETheta[t, p].Magnitude));
    public double GainPhiDbi(int t, int p) => Db(GainLinear(EPhi[t, p].Magnitude * EPhi[t, p].Magnitude));
    public double GainTotalDbi(int t, int p) =>
        Db(GainLinear(ETheta[t, p].Magnitude * ETheta[t, p].Magnitude + EPhi[t, p].Magnitude * EPhi[t, p].Magnitude));

    /// <summary>
    /// Scans every grid point; the strict comparison keeps the earliest point on ties.
    /// </summary>
    public (double Dbi, double ThetaDeg, double PhiDeg) PeakGain()
    {
        double max = double.NegativeInfinity;
        int ti = 0, pi = 0;
        for (int t = 0; t < ThetaDeg.Length; t++)
            for (int p = 0; p < PhiDeg.Length; p++)
            {
                double g = GainTotalDbi(t, p);
                if (g > max) { max = g; ti = t; pi = p; }
            }
        return (max, ThetaDeg[ti], PhiDeg[pi]);
    }

    /// <summary>
    /// Clamping keeps a zero field at -120 dB instead of negative infinity.
    /// </summary>
    static double Db(double lin) => 10 * Math.Log10(Math.Max(lin, 1e-12));

    /// <summary>
    /// Principal-plane cut, 0-360 deg. XY: θ=90 swept over φ. XZ: θ along φ=0,
    /// then φ=180 as 360-θ. YZ: the same with φ=90 and φ=270.
    /// </summary>
    public PatternCut Cut(PatternPlane plane)
    {
        var points = new List<(double Angle, int T, int P)>();
        if (plane == PatternPlane.XY)
        {
            int tHoriz = Nearest(ThetaDeg, 90);
            // Negative phi is shifted into 0-360, so -90 becomes 270.
            for (int p = 0; p < PhiDeg.Length; p++) points.Add((PhiDeg[p] < 0 ? PhiDeg[p] + 360 : PhiDeg[p], tHoriz, p));
        }
        else
        {
            // XZ pairs phi 0 with 180; YZ pairs phi 90 with 270.
            double phi0 = plane == PatternPlane.XZ ? 0 : 90;
            int pFront = Nearest(PhiDeg, phi0);
            int p180 = Nearest(PhiDeg, phi0 + 180);
            for (int t = 0; t < ThetaDeg.Length; t++) points.Add((ThetaDeg[t], t, pFront));
            // The back half runs theta downward so its angles rise: theta 30 at the back phi
            // becomes 330. Theta 0 and 180 are skipped because the front pass already covers them.
            for (int t = ThetaDeg.Length - 1; t >= 0; t--)
                if (ThetaDeg[t] is > 0 and < 180) points.Add((360 - ThetaDeg[t], t, p180));
        }
        // Drop any point at 360 and close the curve with a copy of the first
        // point, so both ends carry the same value.
        points = points.Where(x => x.Angle < 360 - 1e-9).OrderBy(x => x.Angle).ToList();
        // This needs at least one point to survive the filter.
        points.Add((360, points[0].T, points[0].P));
        return new(plane,
            points.Select(x => x.Angle).ToArray(),
            points.Select(x => GainThetaDbi(x.T, x.P)).ToArray(),
            points.Select(x => GainPhiDbi(x.T, x.P)).ToArray(),
            points.Select(x => GainTotalDbi(x.T, x.P)).ToArray());
    }

    /// <summary>
    /// Distances are wrapped, so for target 0 a value of 359 is 1 degree away. On ties the lower
    /// index wins.
    /// </summary>
    private static int Nearest(double[] values, double target)
    {
        int best = 0;
        for (int i = 1; i < values.Length; i++)
            if (Math.Abs(Wrap(values[i] - target)) < Math.Abs(Wrap(values[best] - target))) best = i;
        return best;
    }

    /// <summary>
    /// Maps any angle into [-180, 180); 350 gives (890 % 360) - 180 = -10.
    /// </summary>
    private static double Wrap(double deg) => (deg % 360 + 540) % 360 - 180;

    public void SaveCsv(string path)
    {
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        using var sw = new StreamWriter(path);
        // Efficiency prints as NaN when accepted power is not positive.
        sw.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"# f = {FrequencyHz:R} Hz, Dmax = {DirectivityDbi:F2} dBi, efficiency = {Efficiency:P1}"));
        sw.WriteLine("theta_deg,phi_deg,G_theta_dBi,G_phi_dBi,G_total_dBi");
        // Writes one row per grid point, theta in the outer loop.
        for (int t = 0; t < ThetaDeg.Length; t++)
            for (int p = 0; p < PhiDeg.Length; p++)
                sw.WriteLine(string.Join(",", F(ThetaDeg[t]), F(PhiDeg[p]),
                    F(GainThetaDbi(t, p)), F(GainPhiDbi(t, p)), F(GainTotalDbi(t, p))));
    }
}
