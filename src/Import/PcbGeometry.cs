using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// Shared geometry helpers for the PCB-file importers (Eagle, KiCad, Gerber): Clipper2 polygon
/// unions/differences, arc/bulge tessellation on a fixed grid, outline chaining with tolerance,
/// board-region derivation, and shape/hole/feed emission.
/// </summary>
internal static class PcbGeometry {
    /// <summary>
    /// Passed to Clipper as decimal places, so coordinates are rounded to 0.0001 mm.
    /// </summary>
    public const int Precision = 4;          // 0.0001 mm
    public const double ArcStepDeg = 10;     // fixed grid for all importers
    public const int CircleSegments = 32;
    public const double MaxFeedShift = 3;    // mm: a feed under a ground edge may move onto the copper

    public static PathD Circle(double cx, double cy, double r, int n = CircleSegments) {
        var p = new PathD(n);
        for (int i = 0; i < n; i++) {
            double a = 2 * Math.PI * i / n;
            p.Add(new PointD(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }
        return p;
    }

    public static PathD Rect(double cx, double cy, double w, double h, double deg = 0) {
        var corners = new[] { (-w / 2, -h / 2), (w / 2, -h / 2), (w / 2, h / 2), (-w / 2, h / 2) };
        double rad = deg * Math.PI / 180, cr = Math.Cos(rad), sn = Math.Sin(rad);
        var p = new PathD(4);
        foreach (var (x, y) in corners)
            p.Add(new PointD(Snap(cx + x * cr - y * sn), Snap(cy + x * sn + y * cr)));
        return p;
    }

    /// <summary>Arc from (x1,y1) to (x2,y2) of <paramref name="angleDeg"/> (Eagle convention: positive = counter-clockwise), on the fixed grid.</summary>
    public static List<PointD> Arc(double x1, double y1, double x2, double y2, double angleDeg) {
        double a = angleDeg * Math.PI / 180;
        double dx = x2 - x1, dy = y2 - y1, chord = Math.Sqrt(dx * dx + dy * dy);
        if (chord < 1e-12 || Math.Abs(a) < 1e-9) return [new PointD(x1, y1), new PointD(x2, y2)];
        double r = chord / (2 * Math.Sin(Math.Abs(a) / 2));
        double mx = (x1 + x2) / 2, my = (y1 + y2) / 2;
        double h = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4));
        // Picks which side of the chord the centre lies on: the sign of the angle gives the
        // turning direction, and for arcs over 180° the centre flips to the other side. Example: a
        // 90° arc on a chord of length 2 has r = 2/(2·sin 45°) ≈ 1.414 and h = 1.
        double sgn = Math.Sign(a) * (Math.Abs(a) > Math.PI ? -1.0 : 1.0);
        double cx = mx - sgn * h * dy / chord, cy = my + sgn * h * dx / chord;
        double start = Math.Atan2(y1 - cy, x1 - cx);
        // At least two steps, so even a tiny arc gets a midpoint; a 95° arc gives ceil(9.5) = 10
        // steps on the 10° grid.
        int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(angleDeg) / ArcStepDeg));
        var pts = new List<PointD>(steps + 1);
        for (int i = 0; i <= steps; i++) {
            double t = start + a * i / steps;
            // The exact endpoints are kept rather than recomputed, so chained segments meet
            // without rounding drift.
            pts.Add(i == 0 ? new PointD(x1, y1) : i == steps ? new PointD(x2, y2) :
                new PointD(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
        }
        return pts;
    }

    /// <summary>The arc through (a, m, b) — start, a point it passes through, end (KiCad's arc thirdpoint form).</summary>
    public static List<PointD> Arc3(PointD a, PointD m, PointD b) {
        // Circumcentre.
        double d = 2 * (a.x * (m.y - b.y) + m.x * (b.y - a.y) + b.x * (a.y - m.y));
        if (Math.Abs(d) < 1e-12) return [a, b];  // collinear — degenerate, leave it as a line
        double ux = ((a.x * a.x + a.y * a.y) * (m.y - b.y) + (m.x * m.x + m.y * m.y) * (b.y - a.y) + (b.x * b.x + b.y * b.y) * (a.y - m.y)) / d;
        double uy = ((a.x * a.x + a.y * a.y) * (b.x - m.x) + (m.x * m.x + m.y * m.y) * (a.x - b.x) + (b.x * b.x + b.y * b.y) * (m.x - a.x)) / d;
        double startAngle = Math.Atan2(a.y - uy, a.x - ux);
        double midAngle = Math.Atan2(m.y - uy, m.x - ux);
        // Maps any angle into [0, 2π) so that negative Atan2 results compare correctly.
        double norm(double t) => ((t % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);
        double go = norm(Math.Atan2(b.y - uy, b.x - ux) - startAngle);
        // If the middle point lies within the counter-clockwise sweep from start to end, the arc
        // goes counter-clockwise; otherwise it takes the clockwise span, which is negative.
        double span = norm(midAngle - startAngle) <= go ? go : go - 2 * Math.PI;   // direction through the middle point
        return Arc(a.x, a.y, b.x, b.y, span * 180 / Math.PI);
    }

    /// <summary>Stroke a polyline into a polygon of the given width (round joins; round or flat ends).</summary>
    public static PathsD Stroke(List<PointD> polyline, double width, bool roundEnds = true) {
        if (width <= 0 || polyline.Count < 2) return [];
        var solid = new PathsD
        {
            new PathD(polyline)
        };
        // The 2.0 is Clipper's miter limit; it has no effect on round joins.
        return Clipper.InflatePaths(solid, width / 2, JoinType.Round, roundEnds ? EndType.Round : EndType.Butt,
            2.0, Precision);
    }

    /// <summary>Counter-clockwise (geometric) orientation, guaranteed.</summary>
    public static PathD Positive(PathD p) => Clipper.IsPositive(p) ? p : [.. Enumerable.Reverse(p)];

    /// <summary>
    /// Every Boolean operation uses NonZero filling at the same precision, so overlapping shapes
    /// merge instead of cancelling out.
    /// </summary>
    public static PathsD Union(PathsD paths) => Clipper.Union(paths, [], FillRule.NonZero, Precision);
    public static PathsD Intersect(PathsD a, PathsD b) => Clipper.Intersect(a, b, FillRule.NonZero, Precision);
    public static PathsD Difference(PathsD a, PathsD b) => Clipper.Difference(a, b, FillRule.NonZero, Precision);

    /// <summary>Grow (positive) or shrink (negative) a region by the given distance (round joins).</summary>
    public static PathsD Inflate(PathsD a, double delta) =>
        delta == 0 ? a : Clipper.InflatePaths(a, delta, JoinType.Round, EndType.Polygon, 2.0, Precision);

    /// <summary>Point-in-region test (winding by ring orientation across the outline rings); points on the boundary count as inside.</summary>
    public static bool Contains(PathsD region, double x, double y) {
        int winding = 0;
        foreach (var ring in region) {
            var r = Clipper.PointInPolygon(new PointD(x, y), ring);
            // A point on any ring's boundary counts as inside at once, before the winding of the
            // later rings is added.
            if (r == PointInPolygonResult.IsOn) return true;
            if (r == PointInPolygonResult.IsInside) winding += Clipper.IsPositive(ring) ? 1 : -1;
        }
        // Positive rings add and negative (hole) rings subtract, so a point inside a hole of a
        // shell has a winding of 0 and is outside.
        return winding > 0;   // shell + island by sign
    }

    // ── Outlines ───────────────────────────────────────────────────────────

    /// <summary>Split a (possibly self-intersecting) region into simple polygons: positively-signed boundary
    /// loops are the copper pieces, negatively-signed loops their holes. Holes are bridged in (a zero-width
    /// slit joining the nearest pair of vertices of the hole and the outer loop).</summary>
    public static List<PathD> SimplePolygons(PathsD region) {
        var tree = new PolyTreeD();
        var c = new ClipperD(Precision);
        c.AddSubject(region);
        c.Execute(ClipType.Union, FillRule.NonZero, tree);

        var result = new List<PathD>();
        Walk(tree);
        return result;

        void Walk(PolyPathD node) {
            for (int i = 0; i < node.Count; i++) {
                var outerNode = node[i];
                var path = new PathD(outerNode.Polygon);
                for (int j = 0; j < outerNode.Count; j++) {
                    var hole = outerNode[j];               // a loop with negative signed area: cut it away
                    path = Bridge(path, hole.Polygon);
                    // Recursing into the hole picks up islands nested inside it as separate outer
                    // polygons.
                    Walk(hole);
                }
                // Bridging can leave slivers of zero area; these are dropped.
                if (Math.Abs(Clipper.Area(path)) > 1e-9) result.Add(path);
            }
        }
    }

    /// <summary>Join a hole's loop to an outer loop at their nearest pair of vertices with a zero-width slit:
    /// going out along the outer loop to the pair, around the hole's loop, and back.</summary>
    static PathD Bridge(PathD outer, PathD hole) {
        int bi = 0, bj = 0;
        double best = double.MaxValue;
        for (int i = 0; i < outer.Count; i++)
            for (int j = 0; j < hole.Count; j++) {
                double dx = outer[i].x - hole[j].x, dy = outer[i].y - hole[j].y, d2 = dx * dx + dy * dy;
                if (d2 < best) { best = d2; bi = i; bj = j; }
            }
        var joined = new PathD(outer.Count + hole.Count + 2);
        for (int i = 0; i <= bi; i++) joined.Add(outer[i]);
        // Goes once round the hole and returns to its starting vertex (hence <=), so the slit is
        // traced in both directions.
        for (int j = 0; j <= hole.Count; j++) joined.Add(hole[(bj + j) % hole.Count]);
        // Revisits outer[bi] to close the slit and then finishes the outer loop.
        for (int i = bi; i < outer.Count; i++) joined.Add(outer[i]);
        return joined;
    }

    /// <summary>Chain open line segments into closed loops by matching endpoints within <paramref name="tol"/>.
    /// Returns the loops and the number of unmatched segments left over.</summary>
    public static (PathsD loops, int unmatched) ChainOutline(List<List<PointD>> segments, double tol = 0.01) {
        var loops = new PathsD();
        var rest = segments.Where(s => s.Count >= 2).Select(s => new List<PointD>(s)).ToList();
        bool Near(PointD a, PointD b) => Math.Abs(a.x - b.x) <= tol && Math.Abs(a.y - b.y) <= tol;
        int unmatched = 0;
        while (rest.Count > 0) {
            var loop = rest[0];
            rest.RemoveAt(0);
            bool grew = true;
            // Keeps extending until the loop closes or a full pass over the rest finds no segment
            // to attach.
            while (grew && !Near(loop[0], loop[^1])) {
                grew = false;
                for (int i = 0; i < rest.Count; i++) {
                    var s = rest[i];
                    // Segments may be drawn in either direction, so each end of the loop is tried
                    // against each end of the segment, reversing the segment where needed; the
                    // shared point is skipped so it is not duplicated.
                    if (Near(loop[^1], s[0])) loop.AddRange(s.Skip(1));
                    else if (Near(loop[^1], s[^1])) loop.AddRange(s.AsEnumerable().Reverse().Skip(1));
                    else if (Near(loop[0], s[^1])) loop.InsertRange(0, s.Take(s.Count - 1));
                    else if (Near(loop[0], s[0])) loop.InsertRange(0, s.AsEnumerable().Reverse().Take(s.Count - 1));
                    else continue;
                    rest.RemoveAt(i);
                    grew = true;
                    // After a segment is removed the indices shift, so the scan restarts from the
                    // beginning.
                    break;
                }
            }
            // The repeated closing point is dropped because PathD rings are closed implicitly.
            if (loop.Count >= 3 && Near(loop[0], loop[^1])) { loop.RemoveAt(loop.Count - 1); loops.Add(new PathD(loop)); }
            else if (loop.Count >= 3 && segments.Count == 1) loops.Add(new PathD(loop));  // a polygon drawn as one wire
            else unmatched++;   // open or dangling run — not a closed board edge
        }
        return (loops, unmatched);
    }

    /// <summary>Derive the board shape from closed outline loops: the largest loop is the board and the clearly
    /// smaller loops are cut out of it; loops of (nearly) the same size as the largest are taken as duplicates
    /// and ignored.</summary>
    public static PathsD BoardRegion(PathsD loops) {
        if (loops.Count == 0) return [];
        var byArea = loops.OrderByDescending(l => Math.Abs(Clipper.Area(l))).ToList();
        var outer = new PathsD { Positive(byArea[0]) };
        double area = Math.Abs(Clipper.Area(byArea[0]));
        // A loop within 0.1% of the largest area is taken as a duplicate drawing of the same edge,
        // not as a cutout.
        var cutouts = new PathsD(byArea.Skip(1).Where(l => Math.Abs(Clipper.Area(l)) < 0.999 * area).Select(Positive));
        if (cutouts.Count != 0) return Difference(outer, cutouts);
        // Union without cutouts still normalises the single loop through Clipper at the shared
        // precision.
        return Union(outer);
    }

    /// <summary>No closed outline: approximate the board by the rectangle around the outline segments, the
    /// unplated copper and the plated-hole centres.</summary>
    public static PathsD FallbackBoard(IEnumerable<List<PointD>> outlineSegments, IEnumerable<CopperItem> copper, IEnumerable<PointD> platedCentres) {
        var bounds = outlineSegments.SelectMany(s => s)
            .Concat(copper.Where(c => !c.Plated).SelectMany(c => c.Paths.SelectMany(p => p)))
            .Concat(platedCentres)
            .ToList();
        // Fewer than two points, or a zero-width or zero-height span, cannot form a board
        // rectangle, so an empty region is returned.
        if (bounds.Count < 2) return [];
        double minX = bounds.Min(p => p.x), maxX = bounds.Max(p => p.x);
        double minY = bounds.Min(p => p.y), maxY = bounds.Max(p => p.y);
        if (maxX - minX < 1e-6 || maxY - minY < 1e-6) return [];
        return [new PathD { new PointD(minX, minY), new PointD(maxX, minY), new PointD(maxX, maxY), new PointD(minX, maxY) }];
    }

    public static string FallbackBoardWarning(string where, PathsD board) {
        var b = Clipper.GetBounds(board);
        return $"No closed board outline on {where}: the board is taken as the rectangle around the copper, " +
               $"{Num(b.Width)} × {Num(b.Height)} mm (plated holes on the edge count by their centre, like castellated holes). " +
               $"Draw the outline for the exact board shape.";
    }

    /// <summary>Clip every copper region to the board and warn about copper that was outside it (the PCB outline
    /// is the authority). Prunes empty entries. No-ops without a real board outline.</summary>
    public static void ClipToBoard(Dictionary<string, PathsD> copper, PathsD board, List<string> warn) {
        if (board.Count == 0) return;
        double lost = 0;
        foreach (var layer in copper.Keys.ToList()) {
            var clipped = Intersect(copper[layer], board);
            // Lost area is measured per layer from absolute net areas, so it sums over all layers;
            // the warning only appears above 0.01 mm².
            lost += Math.Abs(Clipper.Area(copper[layer])) - Math.Abs(Clipper.Area(clipped));
            if (clipped.Count > 0) copper[layer] = clipped; else copper.Remove(layer);
        }
        if (lost > 0.01) warn.Add($"{lost:0.##} mm² of copper outside the board outline was left out");
    }

    /// <summary>Drop vias / plated holes whose centre is outside the board outline, as
    /// <see cref="ClipToBoard"/> does to copper. No-ops without a real board outline.</summary>
    public static void DropViasOutside(AntennaProject project, PathsD board, List<string> warn) {
        if (board.Count == 0) return;
        // Vias whose coordinates do not parse are kept, not dropped.
        var outside = project.Vias.Where(v => double.TryParse(v.X, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                                              && double.TryParse(v.Y, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
                                              && !Contains(board, x, y)).ToList();
        foreach (var v in outside) project.Vias.Remove(v);
        if (outside.Count > 0) warn.Add($"{outside.Count} via(s) / plated hole(s) with their centre outside the board outline were left out");
    }

    /// <summary>
    /// Values within 1e-9 of zero become exactly 0, so text never shows "-0"; the rest are rounded
    /// to 6 decimals, matching Num's "0.######" format.
    /// </summary>
    public static double Snap(double v) => Math.Abs(v) < 1e-9 ? 0 : Math.Round(v, 6);   // kill -0

    // ── Emission ───────────────────────────────────────────────────────────

    /// <summary>Add a round hole per drill hit, sized by the smaller side of its bounds.
    /// Coordinates shifted by (ox, oy).</summary>
    public static void AddHoles(AntennaProject project, IEnumerable<PathD> drills, double ox = 0, double oy = 0) {
        foreach (var d in drills) {
            // A drill with fewer than three points has no area to size a hole from.
            if (d.Count < 3) continue;
            double x0 = d.Min(p => p.x), x1 = d.Max(p => p.x), y0 = d.Min(p => p.y), y1 = d.Max(p => p.y);
            project.Holes.Add(new HoleDef {
                Name = $"Hole{project.Holes.Count + 1}",
                X = Num((x0 + x1) / 2 - ox), Y = Num((y0 + y1) / 2 - oy),
                Diameter = Num(Math.Min(x1 - x0, y1 - y0))
            });
        }
    }

    public static string Num(double v) => Snap(v).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Split a region into simple polygons and add each as a Polygon or Rectangle copper shape.
    /// Holes are bridged into the outline beforehand (<see cref="SimplePolygons"/>), so annular rings
    /// (ground pours, hatched planes) come out as one connected polygon with a zero-width slit instead of
    /// an outline and a disconnected ring.</summary>
    public static int AddShapes(AntennaProject project, string layer, PathsD region, string prefix) {
        int n = 0;
        foreach (var poly in SimplePolygons(region)) {
            n++;
            string name = $"{prefix}_{n}";
            if (IsAxisRect(poly, out double x0, out double y0, out double x1, out double y1)) {
                project.Shapes.Add(new ShapeDef {
                    Name = name, Layer = layer, Kind = ShapeKind.Rectangle,
                    X = Num((x0 + x1) / 2), Y = Num((y0 + y1) / 2), Length = Num(x1 - x0), Width = Num(y1 - y0)
                });
            } else {
                var pts = new StringBuilder();
                foreach (var p in poly) {
                    if (pts.Length > 0) pts.Append("; ");
                    pts.Append(Num(p.x)).Append(", ").Append(Num(p.y));
                }
                project.Shapes.Add(new ShapeDef {
                    Name = name, Layer = layer, Kind = ShapeKind.Polygon, Points = pts.ToString()
                });
            }
        }
        return n;
    }

    static bool IsAxisRect(PathD p, out double x0, out double y0, out double x1, out double y1) {
        x0 = p.Min(q => q.x); x1 = p.Max(q => q.x); y0 = p.Min(q => q.y); y1 = p.Max(q => q.y);
        // The bounds are always written before the count check, so callers get them even when the
        // path is not a 4-point rectangle.
        if (p.Count != 4) return false;
        double minX = x0, maxX = x1, minY = y0, maxY = y1;
        return p.All(q => (Math.Abs(q.x - minX) < 1e-6 || Math.Abs(q.x - maxX) < 1e-6) &&
                          (Math.Abs(q.y - minY) < 1e-6 || Math.Abs(q.y - maxY) < 1e-6));
    }

    /// <summary>Whether a pad name is one of the usual names of an antenna feed pad (ANT/ANTENNA/RF/RFIN/FEED/...).</summary>
    public static bool IsFeedPadName(string name) =>
        Regex.IsMatch(name.Trim(), @"^(ANT|ANT\d|ANTENNA|RF|RF_?IN|RF_?OUT|RFIO|FEED)$", RegexOptions.IgnoreCase);

    /// <summary>List the candidate pads as feed choices and register a placer that puts the project's single feed
    /// at the chosen pad. <paramref name="otherPads"/> are listed apart from the choices but can be placed too
    /// (indices after the candidates).</summary>
    public static void RegisterFeeds(ImportResult result,
        IReadOnlyList<(string Name, string Layer, double X, double Y)> candidates,
        IReadOnlyList<string> metalOrder, IReadOnlyDictionary<string, PathsD> copper,
        IReadOnlyList<(string Name, string Layer, double X, double Y)>? otherPads = null) {
        // The placer index refers to this combined list: candidates first, then other pads.
        var all = candidates.Concat(otherPads ?? []).ToList();
        result.FeedChoices.AddRange(candidates.Select(c => c.Name));
        result.OtherPads.AddRange((otherPads ?? []).Select(c => c.Name));
        result.PlaceFeed = (i, warn) => {
            // Clearing first keeps the project to a single feed when the placer is called again
            // with another choice.
            result.Project.Feeds.Clear();   // at most one feed per project; re-placing replaces
            var c = all[i];
            return AddFeedAtPad(result.Project, c.Name, c.Layer, c.X, c.Y, metalOrder, copper, warn);
        };
    }

    /// <summary>Add a vertical feed at the pad, from its layer to the nearest layer with copper under it. Without
    /// copper under the pad's centre the feed moves along the pad's copper (up to <see cref="MaxFeedShift"/>) to
    /// where another layer's copper starts; failing that it ends on the neighbouring layer.</summary>
    public static bool AddFeedAtPad(AntennaProject project, string padName, string padLayer, double x, double y,
        IReadOnlyList<string> metalOrder, IReadOnlyDictionary<string, PathsD> copper, List<string> warn) {
        // A pad on a layer not in the metal order cannot be placed.
        int at = metalOrder.ToList().IndexOf(padLayer);
        if (at < 0) return false;
        // The other layers, those after the pad's layer first, then those before it, nearest first.
        var others = metalOrder.Skip(at + 1).Concat(metalOrder.Take(at).Reverse()).ToList();
        // The first layer in this order with copper under the pad's centre wins.
        string? target = others.FirstOrDefault(l => copper.TryGetValue(l, out var r) && Contains(r, x, y));
        if (target == null && copper.TryGetValue(padLayer, out var signal)) {
            foreach (var layer in others) {
                if (!copper.TryGetValue(layer, out var other)) continue;
                if (NearestOverlap(signal, other, x, y) is not { } p) continue;
                double shift = Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
                warn.Add($"No copper under pad '{padName}' on the other layers: the feed is moved {Num(Math.Round(shift, 2))} mm " +
                         $"along the pad's copper, to where the copper of {layer} starts below it.");
                x = Snap(p.x);
                y = Snap(p.y);
                target = layer;
                break;
            }
        }
        if (target == null) {
            // As a last resort the feed goes to the next layer down, or the previous one if the
            // pad is on the last layer; with a single metal layer no feed can be placed.
            target = at + 1 < metalOrder.Count ? metalOrder[at + 1] : at > 0 ? metalOrder[at - 1] : null;
            if (target == null) return false;
            warn.Add($"No copper under pad '{padName}' on the other layers: the feed ends in the dielectric on {target}. " +
                     "Move it (or make it in-plane) so it ends on the ground.");
        }
        project.Feeds.Add(new FeedDef {
            Name = "Feed", Mode = FeedMode.Vertical, X = Num(x), Y = Num(y), Layer = padLayer, ToLayer = target
        });
        warn.Add($"Feed placed at pad '{padName}' ({Num(x)}, {Num(y)}) from {padLayer} to {target}. Check it matches how the antenna is fed.");
        return true;
    }

    /// <summary>The point nearest (x, y), within <see cref="MaxFeedShift"/>, where the signal copper at (x, y)
    /// overlaps <paramref name="other"/>; nudged a little into the overlap when it can be. Null if there is none.</summary>
    public static PointD? NearestOverlap(PathsD signal, PathsD other, double x, double y) {
        var at = new PointD(x, y);
        // Only positively oriented rings that contain or touch the pad centre count as the pad's
        // copper piece, so the feed can only slide along copper connected to the pad, not jump to
        // an unrelated trace.
        var pieces = signal.Where(p => Clipper.IsPositive(p) && Clipper.PointInPolygon(at, p) != PointInPolygonResult.IsOutside).ToList();
        if (pieces.Count == 0) return null;
        var overlap = Intersect(new PathsD(pieces), other);
        PointD? best = null;
        // Starting the best distance at MaxFeedShift means no candidate farther than 3 mm is ever
        // accepted; ties are kept by the later edge because the test is "<=".
        double bestDist = MaxFeedShift;
        foreach (var ring in overlap) {
            for (int i = 0; i < ring.Count; i++) {
                PointD a = ring[i], b = ring[(i + 1) % ring.Count];
                double dx = b.x - a.x, dy = b.y - a.y, len2 = dx * dx + dy * dy;
                // Projection of the pad centre onto the edge, clamped to the segment; a
                // zero-length edge falls back to its start point.
                double t = len2 > 0 ? Math.Clamp(((x - a.x) * dx + (y - a.y) * dy) / len2, 0, 1) : 0;
                var q = new PointD(a.x + t * dx, a.y + t * dy);
                double dist = Math.Sqrt((q.x - x) * (q.x - x) + (q.y - y) * (q.y - y));
                if (dist <= bestDist) { bestDist = dist; best = q; }
            }
        }
        // When the pad centre already lies on the overlap boundary (distance near zero) there is
        // no direction to nudge in, so the point is returned as it is; otherwise the nudge moves
        // further along the line from the pad centre past the boundary point, trying 0.1, then
        // 0.05, then 0.02 mm, and keeps the first one inside both the overlap and the other
        // layer's copper.
        if (best is not { } p || bestDist < 1e-9) return best;
        double ux = (p.x - x) / bestDist, uy = (p.y - y) / bestDist;
        foreach (double step in new[] { 0.1, 0.05, 0.02 }) {
            double px = p.x + ux * step, py = p.y + uy * step;
            if (Contains(overlap, px, py) && Contains(other, px, py)) return new PointD(px, py);
        }
        return p;
    }
}
