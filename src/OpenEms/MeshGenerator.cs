using AntennaCore.Geometry;
using AntennaCore.Model;
using static System.Math;

namespace AntennaCore.OpenEms;

/// <summary>
/// Adaptive, substrate-aware FDTD mesh.
///
/// The fine cell is tied to 20 cells per wavelength in the densest substrate,
/// geometry edges are added as fixed lines so no trace rounds to a step, and
/// graded cells outside the fine zone are capped per material.
/// </summary>
public static class MeshGenerator
{
    /// <summary>
    /// Largest allowed ratio between adjacent coordinate-line spacings. A larger
    /// jump is a source of spurious reflections at the boundary between the fine
    /// region and the grading around it.
    /// </summary>
    public const double MaxNeighbourRatio = 2.5;

    public static Mesh Generate(EvaluatedModel model, SimulationSettings sim)
    {
        double fStop = sim.FStopGHz * 1e9;
        double fMid = 0.5 * (sim.FStartGHz + sim.FStopGHz) * 1e9;

        // lambda0 is in mm. Example: fStop 10 GHz gives lambda0 ≈ 29.98 mm and cellPerWave ≈ 1.50
        // mm.
        double lambda0 = Constants.C0 / fStop * 1e3;   // mm, in free space
        double cellPerWave = lambda0 / 20.0;           // 20 cells per wavelength

        // Fine in-plane cell: wavelength/20 in the densest dielectric, at most
        // sim.FineResolution.
        double dielectricCell = lambda0 / (20.0 * Math.Sqrt(Math.Max(1.0, model.MaxEpsilonR)));
        // Example: eps_r 4.4 at 10 GHz gives dielectricCell ≈ 29.98 / (20·2.098) ≈ 0.714 mm.
        // Values of eps_r below 1 are treated as 1.
        double fine = Math.Min(sim.FineResolution, dielectricCell);
        // Vertical minimum: at most half the fine cell.
        double vertMin = Math.Min(sim.MinResolution, fine / 2.0);
        // Ratio is forced into [1.05, 2.0]. Below that, GradedFill would need very many cells;
        // above it, SmoothRatios would have to split heavily.
        double ratio = Math.Clamp(sim.GradingRatio, 1.05, 2.0);

        var board = model.SimulationBounds() ?? new Bounds(-1, -1, 1, 1);
        // The fine zone is the feed, via and small-metal cluster, not the board-wide
        // planes. Falls back to the whole-metal extent, then to the board.
        var fineBox = FineRegion(model, fine, 2.0 * dielectricCell) ?? model.MetalBounds() ?? board;

        // Air margin: sim.AirMargin if set, otherwise AutoAirWavelengths (default 0.5)
        // wavelengths at the mid frequency, with a 20 mm floor.
        double lambda0Mid = Constants.C0 / fMid * 1e3;
        double airWavelengths = sim.AutoAirWavelengths > 0 ? sim.AutoAirWavelengths : SimulationSettings.DefaultAutoAirWavelengths;
        // Example: 1–3 GHz gives lambda0Mid ≈ 149.9 mm, so the default margin is ≈ 75 mm. The 20
        // mm floor only matters above ≈ 7.5 GHz.
        double margin = sim.AirMargin > 0 ? sim.AirMargin : Math.Max(20.0, lambda0Mid * airWavelengths);

        // ---------------- x / y lines ------------------------------------
        var xFixed = new List<(double v, bool fine)>();
        var yFixed = new List<(double v, bool fine)>();

        // Shape outlines: the bounding box always; every vertex of rectangles and
        // small polygons; only the axis-aligned edges of larger polygons. Circles
        // contribute their bounding box only.
        foreach (var s in model.Shapes)
        {
            var b = s.Bounds;
            xFixed.Add((b.MinX, false));
            xFixed.Add((b.MaxX, false));
            yFixed.Add((b.MinY, false));
            yFixed.Add((b.MaxY, false));
            if (s.Kind == ShapeKind.Circle)
            {
                continue;
            }
            // Polygons of up to 8 points contribute all vertices. Larger ones contribute only
            // axis-aligned edges, so curved outlines do not flood the axis with lines.
            if (s.IsAxisRect || s.Polygon.Count <= 8)
            {
                foreach (var p in s.Polygon)
                {
                    xFixed.Add((p.X, false));
                    yFixed.Add((p.Y, false));
                }
                continue;
            }
            for (int i = 0; i < s.Polygon.Count; i++)
            {
                var a = s.Polygon[i];
                var c = s.Polygon[(i + 1) % s.Polygon.Count];
                // Zero-length edges are skipped; otherwise they would register as both vertical
                // and horizontal.
                if (Math.Abs(a.X - c.X) + Math.Abs(a.Y - c.Y) < 1e-9) continue;
                if (Math.Abs(a.X - c.X) < 1e-9)
                {
                    xFixed.Add((a.X, false));
                }
                else if (Math.Abs(a.Y - c.Y) < 1e-9)
                {
                    yFixed.Add((a.Y, false));
                }
            }
        }
        foreach (var f in model.Feeds)
        {
            xFixed.Add((f.Start.X, true)); yFixed.Add((f.Start.Y, true));
            xFixed.Add((f.Stop.X, true)); yFixed.Add((f.Stop.Y, true));
        }
        foreach (var v in model.Vias)
        {
            // A via with a diameter adds both faces of its square at ±HalfSide. Otherwise only its
            // centre is added.
            if (v.Diameter > 0)
            {
                double hs = v.HalfSide;
                xFixed.Add((v.Position.X - hs, true)); xFixed.Add((v.Position.X + hs, true));
                yFixed.Add((v.Position.Y - hs, true)); yFixed.Add((v.Position.Y + hs, true));
            }
            else
            {
                xFixed.Add((v.Position.X, true)); yFixed.Add((v.Position.Y, true));
            }
        }

        // cap_k: the largest graded cell allowed inside each 3D box, by its material --
        // free-space wavelength/20 for air, wavelength/(20 sqrt(eps_r)) for a dielectric.
        var xBoxCaps = new List<(double a, double b, double cap)>();
        var yBoxCaps = new List<(double a, double b, double cap)>();
        var zFixedCap = new List<(double a, double b, double cap)>();
        foreach (var vol in model.Volumes)
        {
            // Non-dielectric volumes get the free-space cap.
            double cap = vol.Material == VolumeMaterial.Dielectric
                ? lambda0 / (20.0 * Math.Sqrt(Math.Max(1.0, vol.EpsilonR)))
                : cellPerWave;
            foreach (var b in vol.Boxes)
            {
                xFixed.Add((b.MinX, true));
                xFixed.Add((b.MaxX, true));
                yFixed.Add((b.MinY, true));
                yFixed.Add((b.MaxY, true));
                xBoxCaps.Add((b.MinX, b.MaxX, cap));
                yBoxCaps.Add((b.MinY, b.MaxY, cap));
                zFixedCap.Add((b.MinZ, b.MaxZ, cap));
            }
        }

        // air margin
        xFixed.Add((board.MinX - margin, true));
        xFixed.Add((board.MaxX + margin, true));
        yFixed.Add((board.MinY - margin, true));
        yFixed.Add((board.MaxY + margin, true));

        // The board outline (union of the "Board" shapes) caps graded cells at the
        // substrate wavelength/20; fine spacing is confined to the fine region.
        var boardOutline = model.On("Board").Select(s => s.Bounds)
            .Aggregate((Bounds?)null, (acc, box) => acc == null ? box : acc.Union(box)) ?? board;

        double[] xLines = BuildAxis(xFixed, fineBox.MinX, fineBox.MaxX, fine, minRes: vertMin, coarse: cellPerWave, ratio,
            [(boardOutline.MinX, boardOutline.MaxX, dielectricCell), .. xBoxCaps]);
        double[] yLines = BuildAxis(yFixed, fineBox.MinY, fineBox.MaxY, fine, minRes: vertMin, coarse: cellPerWave, ratio,
            [(boardOutline.MinY, boardOutline.MaxY, dielectricCell), .. yBoxCaps]);

        // ---------------- z lines ------------------------------------------
        // Each dielectric layer is split into SubstrateCells cells, scaled by its
        // thickness against the thickest layer; metal layers, volume box faces and
        // the air margin add fixed lines.
        double thickest = model.DielectricLayers.Where(l => l.Thickness > 0).Select(l => l.Thickness).DefaultIfEmpty(model.TotalThickness).Max();
        var zFixed = new List<(double v, bool fine)>();
        double minDz = double.MaxValue;
        double maxDz = 0;
        var layers = model.DielectricLayers.Where(l => l.Thickness > 0).ToList();
        foreach (var l in layers)
        {
            // Layers are scaled against the thickest positive layer, with at least 2 cells each.
            // Example: SubstrateCells 4 with layers of 1.6 and 0.4 gives 4 and 2 cells.
            int n = Math.Max(2, (int)Math.Round(Math.Max(2, sim.SubstrateCells) * l.Thickness / thickest));
            for (int i = 0; i <= n; i++) zFixed.Add((l.ZBottom + l.Thickness * i / n, true));
            maxDz = Math.Max(maxDz, l.Thickness / n);
            minDz = Math.Min(minDz, l.Thickness / n);
        }
        foreach (var l in model.MetalLayers) zFixed.Add((l.Z, true));
        // With no dielectric layer of positive thickness, a single step of the total thickness (at
        // least the fine cell) is used.
        if (maxDz == 0)
        {
            maxDz = Math.Max(model.TotalThickness, fine);
            minDz = maxDz;
        }
        // Volume box faces
        foreach (var b in model.Volumes.SelectMany(v => v.Boxes))
        {
            zFixed.Add((b.MinZ, true));
            zFixed.Add((b.MaxZ, true));
        }
        var (zMin, zMax) = model.ZRange();
        zFixed.Add((zMin - margin, true)); zFixed.Add((zMax + margin, true));

        // The fine span on z is the stack itself from 0 to TotalThickness, and layer lines there
        // are subdivided at maxDz. minRes is at most half the thinnest layer cell, so Merge cannot
        // collapse layer subdivisions.
        var zLines = BuildAxis(zFixed, 0.0, model.TotalThickness, maxDz, minRes: Math.Min(vertMin, minDz / 2.0), coarse: cellPerWave, ratio, zFixedCap);

        return new Mesh { X = xLines, Y = yLines, Z = zLines };
    }

    /// <summary>
    /// Lines along one axis. Fine spacing applies only inside [<paramref name="fineMin"/>,
    /// <paramref name="fineMax"/>]; between fixed lines outside that span a graded fill
    /// is placed, its cells capped by <paramref name="coarse"/> and lowered further by
    /// every <paramref name="dielectrics"/> entry whose span contains the stretch.
    /// </summary>
    internal static double[] BuildAxis(List<(double v, bool fine)> fixedLines,
        double fineMin, double fineMax, double fine, double minRes, double coarse, double ratio,
        IReadOnlyList<(double a, double b, double cap)>? dielectrics = null)
    {
        // A cap applies only when the whole stretch lies inside that entry's span. A stretch
        // crossing a material boundary keeps the looser cap.
        double CapOf(double a, double b)
        {
            double coarseNow = coarse;
            if (dielectrics != null)
            {
                foreach (var (lo, hi, cap) in dielectrics)
                {
                    if (a >= lo - 1e-9 && b <= hi + 1e-9)
                    {
                        coarseNow = Math.Min(coarseNow, cap);
                    }
                }
            }
            return coarseNow;
        }
        var lines = Merge(fixedLines, minRes);
        var result = new List<double> { lines[0] };
        for (int i = 0; i + 1 < lines.Count; i++)
        {
            double a = lines[i], b = lines[i + 1], span = b - a;
            // The 1e-9 tolerance lets a stretch that touches the fine bounds count as inside
            // despite rounding.
            bool inFine = a >= fineMin - 1e-9 && b <= fineMax + 1e-9;
            if (inFine)
            {
                // The 1e-9 stops an exact multiple, such as span 1.0 with fine 0.5, from rounding
                // up to an extra cell.
                int n = (int)Math.Ceiling(span / fine - 1e-9);
                for (int k = 1; k < n; k++) result.Add(a + span * k / n);
            }
            else
            {
                // Graded fill, capped by the largest cell this stretch's materials allow.
                double maxDl = CapOf(a, b);
                // i-1 or i+1 may fall off the ends of the axis. NeighbourSize then falls back to
                // the cap over the whole axis.
                double dl = NeighbourSize(lines, i - 1, fineMin, fineMax, fine, CapOf);
                double dr = NeighbourSize(lines, i + 1, fineMin, fineMax, fine, CapOf);
                result.AddRange(GradedFill(a, b, dl, dr, maxDl, ratio));
            }
            result.Add(b);
        }
        SmoothRatios(result, MaxNeighbourRatio);
        // Drop duplicates created by fixed-line rounding.
        return result.Select(Round).Distinct().ToArray();
    }

    /// <summary>Region a fine mesh is confined to: the feed, via and small-metal cluster
    /// plus a margin. None when the board has no metal (free-space evaluation).</summary>
    internal static Bounds? FineRegion(EvaluatedModel model, double fine, double planeSize)
    {
        // The board outline and "planes" (near-whole-board pours) must not leak into
        // the fine zone.
        var metal = model.MetalBounds();
        if (metal == null) return null;
        // A shape is a plane only if its narrow side is at least planeSize and it fills at least
        // half its bounding box. This keeps long thin traces in the fine region.
        var pts = model.Shapes.Where(s =>
                s.Layer != "Board"
                && !(Math.Min(s.Bounds.Width, s.Bounds.Height) >= planeSize
                     && Area(s.Polygon) >= 0.5 * s.Bounds.Width * s.Bounds.Height))
            .SelectMany(s => s.Polygon)
            .Concat(model.Feeds.SelectMany(f => new[] { f.Start, f.Stop }))
            .Concat(model.Vias.Select(v => v.Position))
            .ToList();
        // When every shape is a plane or board and there are no feeds or vias, the full metal
        // extent is used.
        if (pts.Count == 0) return metal;
        var b = Bounds.Of(pts);
        // The pad of two fine cells keeps fields right at the feed and metal edges inside the
        // uniform zone.
        double pad = 2.0 * fine;
        return new Bounds(b.MinX - pad, b.MinY - pad, b.MaxX + pad, b.MaxY + pad);
    }

    private static double Area(IReadOnlyList<Point2> p)
    {
        double s = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var q = p[(i + 1) % p.Count];
            s += p[i].X * q.Y - q.X * p[i].Y;
        }
        // Shoelace formula; the absolute value makes the result independent of winding direction.
        return Math.Abs(s / 2.0);
    }

    /// <summary>
    /// No two adjacent spacings may differ by more than <paramref name="maxRatio"/>:
    /// splits the larger of any violating neighbour pair and repeats until stable.
    /// </summary>
    internal static void SmoothRatios(List<double> lines, double maxRatio)
    {
        // A generous bound; the net stops changing as soon as every pair passes.
        for (int pass = 0; pass < 200; pass++)
        {
            bool changed = false;
            for (int i = 0; i + 2 < lines.Count; i++)
            {
                double dl = lines[i + 1] - lines[i];
                double dr = lines[i + 2] - lines[i + 1];
                // Splitting the larger gap in half can itself create a new violation against the
                // gap on its other side, so passes repeat. Example: gaps 3 and 1 with maxRatio 2.5
                // become 1.5, 1.5 and 1.
                if (dl > maxRatio * dr)
                {
                    lines.Insert(i + 1, 0.5 * (lines[i] + lines[i + 1]));
                    changed = true;
                    // Skips past the inserted line so the same pair is not re-tested within this
                    // pass.
                    i++;
                }
                else if (dr > maxRatio * dl)
                {
                    lines.Insert(i + 2, 0.5 * (lines[i + 1] + lines[i + 2]));
                    changed = true;
                    i++;
                }
            }
            if (!changed) return;
        }
    }

    public static double Round(double v) => Math.Round(v, 9);

    /// <summary>Spacing next to a graded stretch: the neighbouring gap, capped by the fine
    /// cell inside the fine zone and by <paramref name="cap"/> elsewhere. A missing
    /// neighbour yields the cap over the whole axis.</summary>
    private static double NeighbourSize(List<double> lines, int i, double fineMin, double fineMax, double fine,
        Func<double, double, double> cap)
    {
        // With no neighbour, the cap is taken over the full axis extent. Only caps whose span
        // covers the entire axis can lower it.
        if (i < 0 || i + 1 >= lines.Count) return cap(lines[0], lines[lines.Count - 1]);
        double a = lines[i], b = lines[i + 1];
        bool inFine = a >= fineMin - 1e-9 && b <= fineMax + 1e-9;
        return Math.Min(b - a, inFine ? fine : cap(a, b));
    }

    /// <summary>
    /// Graded cells from two ends. Each side starts at its neighbouring spacing
    /// (<paramref name="dl"/>, <paramref name="dr"/>) times <paramref name="ratio"/>
    /// and grows by <paramref name="ratio"/> up to <paramref name="maxCell"/>.
    /// </summary>
    internal static List<double> GradedFill(double a, double b, double dl, double dr, double maxCell, double ratio)
    {
        var left = new List<double>();
        var right = new List<double>();
        double l = a, r = b;
        double wantL = Math.Min(dl * ratio, maxCell);
        double wantR = Math.Min(dr * ratio, maxCell);
        // Steps are taken from whichever side currently wants the smaller cell, so both ends grow
        // outward from their own neighbour spacing. The loop stops once the remaining gap fits a
        // single cell of the larger step. Example: a=0, b=10, dl=dr=0.5, ratio 1.5, maxCell 2
        // gives steps of 0.75, 1.125, 1.6875 and then 2 from each end until the middle is used up.
        while (r - l > Math.Max(wantL, wantR) * 1.0001)
        {
            if (wantL <= wantR)
            {
                l += wantL;
                left.Add(l);
                wantL = Math.Min(wantL * ratio, maxCell);
            }
            else
            {
                r -= wantR;
                right.Add(r);
                wantR = Math.Min(wantR * ratio, maxCell);
            }
        }
        // A leftover sliver narrower than half the smaller step over the ratio:
        // drop the last point of one side so no near-duplicate line remains.
        if (r - l < 0.5 * Math.Min(wantL, wantR) / ratio)
        {
            if (left.Count > 0 && (right.Count == 0 || wantL <= wantR)) left.RemoveAt(left.Count - 1);
            else if (right.Count > 0) right.RemoveAt(right.Count - 1);
        }
        right.Reverse();
        left.AddRange(right);
        return left;
    }

    /// <summary>Collapse near-duplicate fixed lines (within minRes of a cluster's first
    /// line). A cluster sits at the average of its fine lines if it has any, otherwise
    /// at the average of all its lines.</summary>
    internal static List<double> Merge(List<(double v, bool fine)> raw, double minRes)
    {
        // NaN coordinates are discarded here; they would otherwise break the ordering.
        var sorted = raw.Where(l => !double.IsNaN(l.v)).OrderBy(l => l.v).ToList();
        var clusters = new List<List<(double v, bool fine)>>();
        foreach (var p in sorted)
        {
            // Clusters are measured from their first line, not the last added, so a chain of lines
            // each just under minRes apart cannot grow one cluster without bound. Example: minRes
            // 0.1 with 1.00 coarse, 1.05 fine and 1.08 coarse gives one cluster placed at 1.05.
            if (clusters.Count > 0 && p.v - clusters[clusters.Count - 1][0].v < minRes)
                clusters[clusters.Count - 1].Add(p);
            else
                clusters.Add(new List<(double v, bool fine)> { p });
        }
        // Fine lines (feeds, vias, box faces, margin) win the position, so a fine edge is never
        // moved toward a nearby coarse outline vertex.
        var merged = clusters.Select(g =>
        {
            var fines = g.Where(l => l.fine).ToList();
            return (v: fines.Count > 0 ? fines.Average(l => l.v) : g.Average(l => l.v), fine: fines.Count > 0);
        }).ToList();
        // Two merged lines still closer than minRes: keep the fine one over a
        // coarse one, otherwise keep the earlier one.
        for (int i = merged.Count - 1; i > 0; i--)
            if (merged[i].v - merged[i - 1].v < minRes)
            {
                if (merged[i].fine && !merged[i - 1].fine) merged.RemoveAt(i - 1);
                else merged.RemoveAt(i);
            }
        return merged.Select(m => m.v).ToList();
    }
}
