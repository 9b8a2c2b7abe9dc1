using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>
/// Proposes matching networks for a simulated antenna from its feedpoint
/// impedance at the match frequency. Elements either take the exact ideal
/// values or are realised from a stocked component series. Each proposal is
/// rated on the antenna's whole response with the network applied.
/// </summary>
public static class AutoMatch
{
    /// <param name="antenna">Simulated antenna response.</param>
    /// <param name="frequencyHz">Frequency to match at.</param>
    /// <param name="series">Stocked component family, or null for exact
    /// non-purchasable values.</param>
    /// <param name="max">How many alternatives to offer.</param>
    public static List<MatchProposal> Propose(
        PortResults antenna, double frequencyHz,
        ComponentSeries? series = null, int max = 8)
    {
        // Both the ideal solver and the stocked search work from this one interpolated impedance,
        // so a mismatch between sweep points is solved on a straight-line estimate.
        Complex ZL = ImpedanceAt(antenna, frequencyHz);
        List<MatchingNetwork> candidates = series is null
            ? Ideal(ZL, antenna.Z0, frequencyHz)
            : FromSeries(ZL, antenna.Z0, frequencyHz, series);

        // Networks with the same ladder are rated once; the first one produced is the one kept.
        var props = candidates
            .GroupBy(n => n.ToLadder())
            .Select(g => g.First())
            .Select(n => Rate(antenna, n, frequencyHz))
            .ToList();

        // With no single-element proposal the baseline is 0 dB, and then any two-element network
        // below -3 dB passes the next filter.
        double bestSingle = props.Where(p => p.Network.Elements.Count == 1)
                                 .Select(p => p.S11dB).DefaultIfEmpty(0).Min();
        // Reflection of the unmatched antenna; the 1e-6 floor caps a perfect load at -120 dB
        // instead of taking the log of zero.
        double bare = 20 * Math.Log10(Math.Max(Gamma(ZL, antenna.Z0), 1e-6));

        // A two-element network has to beat the best single part by more than 3 dB to be offered,
        // and every proposal has to improve on the bare antenna by more than 1 dB.
        return props
            .Where(p => p.Network.Elements.Count == 1 || p.S11dB < bestSingle - 3)
            .Where(p => p.S11dB < bare - 1)
            .OrderBy(p => p.S11dB)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// Input impedance at <paramref name="f"/>, linearly interpolated between
    /// simulated frequency points and clamped at the sweep's ends.
    /// </summary>
    public static Complex ImpedanceAt(PortResults r, double f)
    {
        double[] fs = r.FrequencyHz;
        // Outside the sweep the end sample is held rather than extrapolated, which also covers a
        // sweep with a single point.
        if (f <= fs[0]) return r.Zin[0];
        if (f >= fs[^1]) return r.Zin[^1];
        // This assumes the frequencies are ascending; the complement of a negative result is the
        // first index above f, and the checks above keep it between 1 and the last index.
        int i = Array.BinarySearch(fs, f);
        if (i >= 0) return r.Zin[i];
        i = ~i;
        // For example, f = 1.5 GHz between samples at 1 and 2 GHz gives t = 0.5, the midpoint of
        // the two impedances.
        double t = (f - fs[i - 1]) / (fs[i] - fs[i - 1]);
        return r.Zin[i - 1] + t * (r.Zin[i] - r.Zin[i - 1]);
    }

    /// <summary>
    /// The four L-section solutions at one frequency, minus any that end up
    /// with no elements at all.
    /// </summary>
    public static List<MatchingNetwork> Ideal(Complex zl, double z0, double f)
    {
        double w = 2 * Math.PI * f, r = zl.Real, x = zl.Imaginary;
        var found = new List<MatchingNetwork>();

        // Shunt at the antenna, series toward the port.
        if (r > 0)
        {
            // A negative d means the antenna's admittance circle never meets the unit-conductance
            // circle, so this topology has no real solution.
            double d = r * r + x * x - z0 * r;
            if (d >= 0)
                foreach (int s in new[] { +1, -1 })
                {
                    double B = (x + s * Math.Sqrt(r / z0) * Math.Sqrt(d)) / (r * r + x * x);
                    if (Math.Abs(B) < 1e-15)
                        // sits on the conductance circle: one series element
                        // suffices (or none, when z0 is already conjugate)
                        found.Add(Network(Reactance(-x, w)));
                    else
                    {
                        // With B next to zero this term divides by almost nothing, which is why
                        // that case takes the single-element branch above.
                        double X = 1 / B + x * z0 / r - z0 / (B * r);
                        found.Add(Network(Susceptance(B, w), Reactance(X, w)));
                    }
                }

            // Series at the antenna, shunt at the port (needs R <= Z0).
            if (r <= z0)
                foreach (int s in new[] { +1, -1 })
                {
                    // The square roots need 0 < r <= z0; at r == z0 both solutions reduce to
                    // cancelling x alone, and the two coinciding networks are merged later by the
                    // ladder grouping.
                    double X = s * Math.Sqrt(r * (z0 - r)) - x;
                    double B = s * Math.Sqrt((z0 - r) / r) / z0;
                    found.Add(Network(Reactance(X, w), Susceptance(B, w)));
                }
        }
        // A load that is already matched can produce empty networks, which are dropped here.
        return found.Where(n => n.Elements.Count > 0).ToList();
    }

    /// <summary>
    /// Single-element and two-element (one series, one shunt) topologies, with
    /// each element realised from a stocked part instead of an ideal reactance.
    /// </summary>
    /// <remarks>
    /// Every combination of stocked parts is tried for each topology, and the
    /// one with the smallest reflection at the match frequency is kept.
    /// </remarks>
    /// <param name="zl">Antenna impedance at the frequency matched.</param>
    /// <param name="z0">Port reference impedance.</param>
    /// <param name="f">Frequency, in hertz.</param>
    /// <param name="series">The stocked kits to realise elements from.</param>
    public static List<MatchingNetwork> FromSeries(
        Complex zl, double z0, double f, ComponentSeries series)
    {
        var kinds = new[] { MatchElementKind.SeriesL, MatchElementKind.SeriesC,
                            MatchElementKind.ShuntL, MatchElementKind.ShuntC };
        // Every single element, plus every ordered series/shunt pair in both orders, since element
        // order changes the network.
        var pairs = kinds.Select(k => new[] { k }).ToList();
        foreach (var a in kinds)
            foreach (var b in kinds)
                if (IsShunt(a) != IsShunt(b)) pairs.Add([a, b]);

        var matches = new List<(MatchingNetwork net, double gamma)>();
        foreach (var pair in pairs)
        {
            MatchingNetwork? bestNet = null;
            double bestG = double.MaxValue;
            // This is an exhaustive search: for the Würth kits a two-part topology tries 33 × 36 =
            // 1188 combinations.
            foreach (var picks in Combinations(pair.Select(series.For).ToList()))
            {
                var net = new MatchingNetwork();
                for (int i = 0; i < pair.Length; i++)
                    net.Elements.Add(new MatchElement(pair[i], picks[i].Value));
                double g = Gamma(net.Apply(zl, f), z0);
                // A strict less-than keeps the earliest combination on a tie.
                if (g < bestG) { bestG = g; bestNet = net; }
            }
            // Null only when a kind has no stocked parts, such as a resistor kind.
            if (bestNet is not null) matches.Add((bestNet, bestG));
        }

        // |Γ| < 0.316 is a -10 dB match. When no combination reaches it, the
        // three closest are returned instead of nothing.
        var good = matches.Where(b => b.gamma < 0.316).ToList();
        // Topologies that match to -10 dB are all returned, otherwise the three closest.
        return (good.Count > 0 ? good : matches.OrderBy(b => b.gamma).Take(3).ToList())
            .Select(b => b.net).ToList();
    }

    static IEnumerable<ComponentPart[]> Combinations(IReadOnlyList<IReadOnlyList<ComponentPart>> lists)
    {
        // An empty list would leave nothing to index, so the enumeration yields nothing.
        if (lists.Any(l => l.Count == 0)) yield break;
        var idx = new int[lists.Count];
        do
        {
            // A fresh array is built on each yield, so callers can keep earlier picks.
            yield return lists.Select((l, i) => l[idx[i]]).ToArray();
            // This is an odometer: the last index increments first, and any index that overflows
            // wraps to 0 and carries left.
            int i = lists.Count - 1;
            while (i >= 0 && ++idx[i] == lists[i].Count) idx[i--] = 0;
        } while (idx.Any(v => v > 0));
    }

    /// <summary>
    /// Scores one network: the reflection at <paramref name="f"/> with the
    /// network in place, and the contiguous -10 dB band around
    /// <paramref name="f"/> once the network is applied to the antenna's
    /// response (null when <paramref name="f"/> itself is not matched).
    /// </summary>
    public static MatchProposal Rate(PortResults antenna, MatchingNetwork net, double f)
    {
        Complex zin = net.Apply(ImpedanceAt(antenna, f), f);
        double gamma = 20 * Math.Log10(Math.Max(Gamma(zin, antenna.Z0), 1e-6));
        double[] s11 = net.Apply(antenna).S11dB;
        double[] fs = antenna.FrequencyHz;

        int k = Array.BinarySearch(fs, f);
        // Off-grid, the next sample above f is used for the band check, not the nearest one.
        if (k < 0) k = Math.Clamp(~k, 0, fs.Length - 1);

        double? lo = null, hi = null;
        // When the sample at f itself is not below -10 dB, both band edges stay null.
        if (s11[k] <= -10)
        {
            int a = k, b = k;
            while (a > 0 && s11[a - 1] <= -10) a--;
            while (b + 1 < fs.Length && s11[b + 1] <= -10) b++;
            lo = fs[a];
            hi = fs[b];
        }

        return new(net, gamma, lo, hi, Kind(net));
    }

    /// <summary>
    /// Classifies a ladder by the kinds of its elements. Networks with one
    /// element are reported as such rather than as a filter shape.
    /// </summary>
    static string Kind(MatchingNetwork n)
    {
        var ks = n.Elements.Select(e => e.Kind).ToList();
        if (ks.Count == 1) return "one part";
        // All series L and shunt C is a low-pass, and all series C and shunt L is a high-pass; any
        // mix counts as band-pass.
        if (ks.All(e => e is MatchElementKind.SeriesL or MatchElementKind.ShuntC))
            return "low-pass";
        if (ks.All(e => e is MatchElementKind.SeriesC or MatchElementKind.ShuntL))
            return "high-pass";
        return "band-pass";
    }

    static double Gamma(Complex z, double z0) => ((z - z0) / (z + z0)).Magnitude;
    static bool IsShunt(MatchElementKind k) =>
        k is MatchElementKind.ShuntL or MatchElementKind.ShuntC or MatchElementKind.ShuntR;

    static MatchingNetwork Network(params MatchElement?[] parts)
    {
        var n = new MatchingNetwork();
        foreach (var p in parts) if (p is MatchElement e) n.Elements.Add(e);
        return n;
    }

    /// <summary>
    /// A series reactance, as the inductor or capacitor that realises it, or
    /// null when it is zero — parts are realised outright, never rounded.
    /// </summary>
    static MatchElement? Reactance(double x, double w) =>
        Math.Abs(x) < 1e-9 ? null
        : new(x > 0 ? MatchElementKind.SeriesL : MatchElementKind.SeriesC,
              x > 0 ? x / w : -1 / (w * x));

    /// <summary>
    /// A shunt susceptance, as the capacitor or inductor that realises it.
    /// </summary>
    static MatchElement? Susceptance(double b, double w) =>
        Math.Abs(b) < 1e-12 ? null
        : new(b > 0 ? MatchElementKind.ShuntC : MatchElementKind.ShuntL,
              b > 0 ? b / w : -1 / (w * b));
}
