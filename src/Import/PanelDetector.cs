/*
 * Votes on offsets between pads of equal size, and for each axis picks a pitch. A pitch must be
 * among the 16 most voted offsets and must not be spanned by any copper or pad box that is under
 * 80% of the extent. At least 70% of pads must have a neighbour one step away. GapPhase then folds
 * the boxes by that pitch to place the cell edge. Pads on either lattice give the range of cell
 * indices, which sets the repeat counts and the first cell's rectangle. An axis without a pitch
 * gets the bounds ±1e6, a count of 1 and a pitch of 0.
 */
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>Step-and-repeat panel detection: finds the repeat pitch from the offsets between equal pads,
/// places the cell boundary in the widest free gap of the copper and returns one cell with its repeat counts.</summary>
internal static class PanelDetector
{
    public const double MinPitch = 3.0;
    public const double MinShare = 0.7;
    public const double MaxSkew = 0.05;
    const double Grid = 0.01;

    /// <summary>
    /// Quantises to 0.01 units, so x = 3.004 becomes 300.
    /// </summary>
    internal static (long x, long y, long s) GridKey(double x, double y, double s) => ((long)Math.Round(x / Grid), (long)Math.Round(y / Grid), (long)Math.Round(s / Grid));
    /// <summary>
    /// With phase 1.5 and pitch 10, v = 23 gives floor(2.15) = 2. A null pitch puts every value in
    /// cell 0.
    /// </summary>
    internal static int CellIndex(double v, double? phase, double? pitch) => pitch is null ? 0 : (int)Math.Floor((v - phase!.Value) / pitch.Value);

    public static (RectD panel, int nx, int ny, double dx, double dy)? Detect(List<(PointD c, double s)> pads, IEnumerable<PathsD> copper)
    {
        if (pads.Count < 10) return null;
        var set = pads.Select(p => GridKey(p.c.x, p.c.y, p.s)).ToHashSet();
        var votes = new Dictionary<(long, long), int>();
        // With 2000 pads the stride is 5, so about 400 base pads are each compared with every pad.
        int stride = Math.Max(1, pads.Count / 400);
        for (int i = 0; i < pads.Count; i += stride)
        {
            foreach (var q in pads)
            {
                if (Math.Abs(q.s - pads[i].s) > 0.005) continue;  // pads of the same size only
                double dxa = q.c.x - pads[i].c.x, dya = q.c.y - pads[i].c.y;
                // Only offsets pointing towards +x or +y, with at most 5% skew, are voted. For dx
                // = 10, |dy| may be up to 0.5. Each unordered pair therefore votes once.
                if (dxa >= MinPitch && Math.Abs(dya) <= MaxSkew * dxa || dya >= MinPitch && Math.Abs(dxa) <= MaxSkew * dya)
                    Vote(dxa, dya);
            }
        }

        // Bounds of positively oriented copper paths, plus the square of each pad.
        var boxes = copper.SelectMany(p => p).Where(Clipper.IsPositive).Select(p => Clipper.GetBounds(p))
            .Concat(pads.Select(p => new RectD(p.c.x - p.s / 2, p.c.y - p.s / 2, p.c.x + p.s / 2, p.c.y + p.s / 2))).ToList();
        var width = boxes.Max(b => b.right) - boxes.Min(b => b.left);
        var height = boxes.Max(b => b.bottom) - boxes.Min(b => b.top);

        bool HasNeighbour((PointD, double) p, double vx, double vy)
        {
            bool Occupied(double x, double y, double s)
            {
                var (x0, y0, s0) = GridKey(x, y, s);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        if (set.Contains((x0 + dx, y0 + dy, s0))) return true;
                return false;
            }

            // Either direction counts, so pads at the end of a row still qualify.
            return Occupied(p.Item1.x + vx, p.Item1.y + vy, p.Item2) || Occupied(p.Item1.x - vx, p.Item1.y - vy, p.Item2);
        }

        void Vote(double dx, double dy)
        {
            var key = ((long)Math.Round(dx / Grid), (long)Math.Round(dy / Grid));
            votes[key] = votes.GetValueOrDefault(key) + 1;
        }

        // a pitch is rejected when a single box spans it without spanning nearly the whole panel
        bool PitchClearsBoxes(PointD d, bool horizontal)
        {
            // With a width of 100 and a pitch of 20, a 30-wide box rejects the pitch. An 85-wide
            // box is at least 80% of the width, so it is ignored.
            return horizontal ? !boxes.Any(b => b.Width >= d.x && b.Width < 0.8 * width)
                              : !boxes.Any(b => b.Height >= d.y && b.Height < 0.8 * height);
        }

        (PointD? Step, double? Phase) FindPitch(bool horizontal)
        {
            // The share is rounded to two decimals. Ties go to the shorter offset, so a doubled
            // pitch with the same share loses. The first candidate whose boxes leave a gap wins.
            foreach (var z in votes.Where(v => horizontal ? v.Key.Item1 > 0 && Math.Abs(v.Key.Item2) <= MaxSkew * v.Key.Item1
                                                          : v.Key.Item2 > 0 && Math.Abs(v.Key.Item1) <= MaxSkew * v.Key.Item2)
                .OrderByDescending(v => v.Value).Take(16).Select(v => new PointD(v.Key.Item1 * Grid, v.Key.Item2 * Grid))
                .Where(d => PitchClearsBoxes(d, horizontal)).Select(d => (d, Math.Round(pads.Count(p => HasNeighbour(p, d.x, d.y)) / (double)pads.Count, 2)))
                .Where(c => c.Item2 >= MinShare)
                .OrderByDescending(c => c.Item2).ThenBy(c => c.Item1.x * c.Item1.x + c.Item1.y * c.Item1.y))
            {
                double? phase = GapPhase(boxes.Select(b => horizontal ? (b.left, b.right) : (b.top, b.bottom)), horizontal ? z.Item1.x : z.Item1.y);
                if (phase is double ph) return (z.Item1, ph);
            }
            return (null, null);
        }

        var (stepX, phaseX) = FindPitch(true);
        var (stepY, phaseY) = FindPitch(false);
        if (stepX is null && stepY is null) return null;
        double? px = stepX?.x, py = stepY?.y;

        bool OnLattice((PointD, double) p)
        {
            if (stepX is PointD a && HasNeighbour(p, a.x, a.y)) return true;
            if (stepY is PointD b) return HasNeighbour(p, b.x, b.y);
            return false;
        }

        var good = pads.Where(p => OnLattice(p)).ToList();
        // When an axis has no pitch, every index is 0 and that count is 1.
        int iMin = good.Min(p => CellIndex(p.c.x, phaseX, px)), iMax = good.Max(p => CellIndex(p.c.x, phaseX, px));
        int jMin = good.Min(p => CellIndex(p.c.y, phaseY, py)), jMax = good.Max(p => CellIndex(p.c.y, phaseY, py));
        // With phase 2, pitch 10 and iMin = -1, the cell spans x from -8 to 2.
        double? x0 = px is null ? null : phaseX!.Value + iMin * px.Value, y0 = py is null ? null : phaseY!.Value + jMin * py.Value;
        double? x1 = px is null ? null : phaseX!.Value + (iMin + 1) * px.Value, y1 = py is null ? null : phaseY!.Value + (jMin + 1) * py.Value;
        x0 ??= -1e6; x1 ??= 1e6; y0 ??= -1e6; y1 ??= 1e6;
        return (new RectD(x0.Value, y0.Value, x1.Value, y1.Value), iMax - iMin + 1, jMax - jMin + 1, px.GetValueOrDefault(), py.GetValueOrDefault());
    }

    // middle of the longest free gap between the intervals folded modulo the pitch
    static double? GapPhase(IEnumerable<(double a, double b)> intervals, double pitch)
    {
        var free = new List<(double a, double b)>();
        foreach (var iv in intervals)
        {
            // An interval at least one pitch long covers the whole period, so it is left out.
            if (iv.b - iv.a >= pitch) continue;
            // With a = -3, b = 2 and pitch 10, s = 7 and e = 12. The interval wraps into (7,10)
            // and (0,2).
            double s = ((iv.a % pitch) + pitch) % pitch, e = s + (iv.b - iv.a);
            if (e <= pitch) free.Add((s, e));
            else { free.Add((s, pitch)); free.Add((0, e - pitch)); }
        }
        if (free.Count == 0) return null;
        free.Sort();
        var merged = new List<(double a, double b)>();
        foreach (var f in free)
            // merge overlapping intervals
            if (merged.Count > 0 && f.a <= merged[^1].b) merged[^1] = (merged[^1].a, Math.Max(merged[^1].b, f.b));
            else merged.Add(f);
        double best = 0, bestStart = 0;
        for (int i = 0; i < merged.Count; i++)
        {
            double end = merged[i].b;
            // The last gap wraps around to the first start plus one pitch.
            double nextStart = i + 1 < merged.Count ? merged[i + 1].a : merged[0].a + pitch;
            if (nextStart - end > best)
            {
                // The wrapped midpoint is folded back. With end 9 and next start 11, the result is
                // 10 % 10 = 0.
                bestStart = (end + nextStart) / 2 % pitch;
                best = nextStart - end;
            }
        }
        // A gap under 0.1 gives null, which makes FindPitch move on to its next candidate.
        return best < 0.1 ? null : bestStart;
    }
}
