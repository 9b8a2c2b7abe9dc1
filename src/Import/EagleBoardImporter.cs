/*
 * Converts an Eagle board XML document into an AntennaProject, with import warnings and feed
 * candidates. Import runs in a fixed order. First, the design rules give the copper layer list and
 * the stackup. Then plain primitives, package copper, pads, signal wires and vias are gathered as
 * net-tagged CopperItems, and the Dimension outline decides the board region. Pours come next
 * because each one subtracts the other nets' copper already collected on its layer, plus cutouts
 * and holes. Per-layer copper is then merged into sheets, clipped to the board and only then added
 * to the project, before feed-like pads are registered as feeds.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Clipper2Lib;
using AntennaCore.Model;
using static AntennaCore.Import.PcbGeometry;

namespace AntennaCore.Import;

/// <summary>
/// Imports an Eagle board (.brd XML). Copper on the layers of the layer setup,
/// pads, vias and holes are read as drawn; the Dimension layer gives the board
/// outline. Pads with a feed-like name (ANT/RF/FEED) become feed candidates,
/// otherwise the port must be set by hand. Pad and via rings follow the design
/// rules; copper is clipped to the board like every other import.
/// </summary>
public static class EagleBoardImporter
{
    /// <summary>
    /// The project name is the file name without its extension; XDocument.Load throws on a missing
    /// or malformed file before any parsing here.
    /// </summary>
    public static ImportResult ImportFile(string path)
        => Import(XDocument.Load(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Throws InvalidDataException only when the root has no drawing or board element; every other
    /// gap in the file becomes a default value plus a text in result.Warnings.
    /// </summary>
    public static ImportResult Import(XDocument doc, string name = "Imported board")
    {
        var project = new AntennaProject { Name = name, Description = "Imported from an Eagle board (copper, vias, holes, outline)" };
        // Clears whatever feeds the new project starts with, so the only feeds are the ones
        // registered from feed-like pads at the end.
        project.Feeds.Clear();
        var result = new ImportResult { Project = project };
        var warnings = result.Warnings;

        var drawing = doc.Root?.Element("drawing") ?? throw new InvalidDataException("not an Eagle XML file");
        var board = drawing.Element("board") ?? throw new InvalidDataException("the file has no <board> (is it a schematic or library?)");

        // ---- layer names and design rules ----
        var layerNames = drawing.Element("layers")?.Elements("layer")
            .ToDictionary(l => (int)l.Attribute("number")!, l => (string?)l.Attribute("name") ?? $"Layer{(int)l.Attribute("number")!}") ?? [];
        // Layers 1 and 16 always get the fixed names Top and Bottom whatever the layers table
        // says; other numbers use the table name, or RouteN if it has none. These strings are the
        // keys that match copper items to sheets and stack layers, so every layer lookup must go
        // through this function.
        string LayerName(int n) => n == 16 ? "Bottom" : n == 1 ? "Top" : layerNames.GetValueOrDefault(n, $"Route{n}");

        var rules = new Rules(board.Element("designrules")?.Elements("param")
            .ToDictionary(p => (string)p.Attribute("name")!, p => (string)p.Attribute("value")!) ?? []);
        var stackLayers = ParseLayerSetup(rules.Raw("layerSetup"));
        // A missing or unparsable layerSetup yields fewer than two layers, which falls back to Top
        // and Bottom.
        if (stackLayers.Count < 2)
        {
            stackLayers = [1, 16];
            warnings.Add("No layer setup in the design rules: assuming a 2-layer 1.6 mm board");
        }

        // ---- stackup and substrate ----
        project.Stackup.Clear();
        // mtIsolate holds space-separated lengths, one per gap between copper layers; entries
        // ParseLength cannot read become null and get the default below.
        var thickness = (rules.Raw("mtIsolate") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(ParseLength).ToList();
        // The stack alternates metal and dielectric in stackLayers order, so n copper layers give
        // n metal entries and n-1 dielectrics.
        for (var i = 0; i < stackLayers.Count; i++)
        {
            project.Stackup.Add(new StackLayer { Name = LayerName(stackLayers[i]), Kind = StackKind.Metal });
            if (i + 1 < stackLayers.Count)
            {
                // Gap i takes the i-th mtIsolate value when it is positive; otherwise 1.5 on a
                // two-layer board and 0.2 per gap on multilayer boards. Example: layers
                // [1,2,15,16] with mtIsolate "0.3mm" give gaps 0.3, 0.2, 0.2.
                var t = i < thickness.Count && thickness[i] is > 0 ? thickness[i]!.Value
                      : stackLayers.Count == 2 ? 1.5 : 0.2;
                project.Stackup.Add(new StackLayer
                {
                    Name = $"Dielectric{i + 1}", Kind = StackKind.Dielectric, Thickness = Num(t),
                    EpsilonR = "4.4", LossTangent = "0.02",
                });
            }
        }
        warnings.Add("Eagle files do not store εr or tanδ: the dielectrics are set to FR-4 (4.4 / 0.02). Check the stackup.");

        // ---- copper items, each tagged with its net ----
        var copper = new List<CopperItem>();
        // Pours are held back with their net until all other copper is known, because they are cut
        // against it.
        var pours = new List<(XElement Polygon, string Net)>();
        var outline = new List<List<PointD>>();
        // npth collects the circles of non-plated holes, holes counts them, and skipped counts
        // signal wires on copper layers outside the setup.
        PathsD npth = [];
        int holes = 0, skipped = 0;
        var contacts = new List<(string Connector, string Layer, PointD At)>();
        // Through-hole pad centres feed FallbackBoard when there is no closed outline.
        var padCenters = new List<PointD>();
        // Returns null for layers outside the setup, which makes ReadPrimitives drop that copper.
        string? LayerOf(int l) => stackLayers.Contains(l) ? LayerName(l) : null;

        var plain = board.Element("plain");
        // Plain items are already in board coordinates, so they use Identity and no layer mapping;
        // their copper carries no net.
        if (plain != null)
            ReadPrimitives(plain.Elements(), Identity, null, LayerOf, copper, outline, ref holes, npth);

        // Maps (element, pad) to its signal name; a pad listed in no contactref gets no entry, and
        // its copper gets a null net.
        var netOf = new Dictionary<(string el, string pad), string?>();
        foreach (var n in board.Element("signals")?.Elements("signal") ?? [])
            foreach (var c in n.Elements("contactref"))
                netOf[((string)c.Attribute("element")!, (string)c.Attribute("pad")!)] = (string?)n.Attribute("name");

        // Packages are keyed by (library name, package name); if the same key appears twice, the
        // first one wins.
        var libraries = board.Element("libraries")?.Elements("library")
            .SelectMany(lib => (lib.Element("packages")?.Elements("package") ?? []).Select(p => ((lib: (string?)lib.Attribute("name")!, p.Attribute("name")?.Value!), p)))
            .GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First().p) ?? [];

        // components: package copper, pads and holes; feed-like pads become feed candidates
        foreach (var el in board.Element("elements")?.Elements("element") ?? [])
        {
            string elName = (string)el.Attribute("name")!;
            if (!libraries.TryGetValue(((string)el.Attribute("library")!, (string)el.Attribute("package")!), out var pkg))
            { warnings.Add($"{elName}: package {(string)el.Attribute("package")!} not found in the board's libraries"); continue; }
            var (mirror, angle) = ParseRot((string?)el.Attribute("rot"));
            double ex = D(el, "x"), ey = D(el, "y");
            // Rotates a package point about the package origin, negates x when the element is
            // mirrored, then moves it to the element position and snaps it. Example: angle 90,
            // mirrored, element at (10,5): (0,1) rotates to (-1,0), the mirror gives (1,0), and
            // the result is (11,5).
            PointD T(double x, double y)
            {
                var r = angle * Math.PI / 180; double c = Math.Cos(r), s = Math.Sin(r);
                double px = x * c - y * s, py = x * s + y * c;
                if (mirror) px = -px;
                return new PointD(Snap(ex + px), Snap(ey + py));
            }
            // A mirrored element sits on the other side, so Top (1) and Bottom (16) swap; inner
            // layers keep their number.
            int Layer(int l)
            {
                if (!mirror) return l;
                return l == 1 ? 16 : l == 16 ? 1 : l;
            }

            // smd and pad elements are left out here because they are read below with their nets.
            ReadPrimitives(pkg.Elements().Where(e => e.Name.LocalName is "wire" or "polygon" or "rectangle" or "circle" or "hole"),
                           T, Layer, LayerOf, copper, outline, ref holes, npth);

            foreach (var s in pkg.Elements("smd"))
            {
                // The layer is checked after mirroring, so a top SMD on a mirrored element lands
                // on Bottom.
                int layer = Layer((int)s.Attribute("layer")!);
                if (!stackLayers.Contains(layer)) continue;
                double rot = ParseRot((string?)s.Attribute("rot")).Angle;
                var cen = T(D(s, "x"), D(s, "y"));
                // The rectangle is built in package coordinates with the pad's own rotation, then
                // every corner goes through T, so the element's rotation and mirror act on top of
                // it.
                var path = Rect(D(s, "x"), D(s, "y"), D(s, "dx"), D(s, "dy"), rot);
                string pad = (string)s.Attribute("name")!;
                string? net = netOf.GetValueOrDefault((elName, pad));
                copper.Add(new CopperItem { Layer = LayerName(layer), Net = net,
                        Paths = [new PathD([.. path.Select(q => T(q.x, q.y))])] });
                if (IsFeedPadName(pad))
                    contacts.Add(($"{elName}.{pad}", LayerName(layer), cen));
            }

            foreach (var p in pkg.Elements("pad"))
            {
                // pad diameter = drill + 2 × restring unless the pad states its own diameter
                double drill = D(p, "drill");
                // A positive diameter attribute wins; otherwise the ring is drill plus twice the
                // PadTop restring. Example with no restring params: drill 1.0 gives 0.25 × 1.0 =
                // 0.25, inside [0.2, 0.5], so outer is 1.5.
                double outer = p.Attribute("diameter") is { Value: var d } && double.Parse(d, CultureInfo.InvariantCulture) > 0
                    ? double.Parse(d, CultureInfo.InvariantCulture)
                    : drill + 2 * rules.Restring("PadTop", drill);
                double x = D(p, "x"), y = D(p, "y");
                var pc = T(x, y);
                string shape = (string?)p.Attribute("shape") ?? "round";
                double rot = ParseRot((string?)p.Attribute("rot")).Angle;
                // cr and sr are half of outer along the pad angle, so a "long" pad is a stroke of
                // width outer between the centre ± (cr, sr).
                double cr = Math.Cos(rot * Math.PI / 180) * outer / 2, sr = Math.Sin(rot * Math.PI / 180) * outer / 2;
                var pad = shape switch
                {
                    "square" => new PathsD { new PathD([.. Rect(x, y, outer, outer, rot).Select(q => T(q.x, q.y))]) },
                    "long" => Stroke([T(x - cr, y - sr), T(x + cr, y + sr)], outer, true),
                    _ => new PathsD { Circle(pc.x, pc.y, outer / 2) },
                };
                string pname = (string)p.Attribute("name")!;
                string? net = netOf.GetValueOrDefault((elName, pname));
                // Every pad path is added on each stack layer, tagged with the pad's net and
                // marked plated.
                foreach (var l in stackLayers)                  // through-hole pads span the whole stackup
                    copper.Add(new CopperItem { Layer = LayerName(l), Net = net, Paths = pad, Plated = true });
                padCenters.Add(pc);
                // The pad's drill is also recorded as a via from the first to the last stack
                // layer, with the drill as Diameter, so the hole itself is modelled.
                project.Vias.Add(new ViaDef
                {
                    Name = $"{elName}.{pname}", X = Num(pc.x), Y = Num(pc.y),
                    FromLayer = LayerName(stackLayers[0]), ToLayer = LayerName(stackLayers[^1]),
                    Diameter = Num(drill),
                });
                // A through-hole feed contact is placed on the first stack layer.
                if (IsFeedPadName(pname))
                    contacts.Add(($"{elName}.{pname}", LayerName(stackLayers[0]), pc));
            }
        }

        // ---- signals: wires, polygons and vias ----
        foreach (var n in board.Element("signals")?.Elements("signal") ?? [])
        {
            string netName = (string)n.Attribute("name")!;
            foreach (var w in n.Elements("wire"))
            {
                int layer = (int)w.Attribute("layer")!;
                // Only copper layer numbers (up to 16) count as skipped; wires on higher layers
                // are dropped without a warning.
                if (!stackLayers.Contains(layer)) { if (layer <= 16) skipped++; continue; }
                var path = WirePath(w, Identity);
                copper.Add(new CopperItem { Layer = LayerName(layer), Net = netName,
                    Paths = Stroke(path, D(w, "width"), (string?)w.Attribute("cap") != "flat") });
            }
            // polygons are collected and cut against everything else below
            foreach (var p in n.Elements("polygon"))
                if (stackLayers.Contains((int)p.Attribute("layer")!))
                    pours.Add((p, netName));
            foreach (var v in n.Elements("via"))
            {
                double drill = D(v, "drill");
                // extent "a-b" gives the via's end layers and defaults to the full 1-16 span.
                var ext = ((string?)v.Attribute("extent") ?? "1-16").Split('-').Select(int.Parse).ToArray();
                // Keeps the stack layers whose position lies between the positions of the two
                // extent ends. An end missing from the stack has index -1, so a missing start lets
                // every layer pass and a missing end lets none pass.
                var span = stackLayers.Where(l => stackLayers.IndexOf(l) >= stackLayers.IndexOf(ext[0])
                                               && stackLayers.IndexOf(l) <= stackLayers.IndexOf(ext[^1])).ToList();
                // A span of fewer than two layers falls back to the whole stack.
                if (span.Count < 2) span = stackLayers;
                foreach (var layer in span)
                {
                    // vias on the outer layers use the outer restring, inner layers the inner one
                    bool outer = layer == stackLayers[0] || layer == stackLayers[^1];
                    // Example with no rules: drill 0.3 gives 0.25 × 0.3 = 0.075, which clamps up
                    // to 0.2, so the ring diameter is 0.7.
                    double dia = v.Attribute("diameter") is { Value: var d } && double.Parse(d, CultureInfo.InvariantCulture) > 0
                        ? double.Parse(d, CultureInfo.InvariantCulture)
                        : drill + 2 * rules.Restring(outer ? "ViaOuter" : "ViaInner", drill);
                    copper.Add(new CopperItem { Layer = LayerName(layer), Net = netName, Paths = [Circle(D(v, "x"), D(v, "y"), dia / 2)] });
                }
                // Names count every via so far, pad vias included, so the first signal via after
                // two through-hole pads is Via3.
                project.Vias.Add(new ViaDef
                {
                    Name = $"Via{project.Vias.Count + 1}", X = Num(D(v, "x")), Y = Num(D(v, "y")),
                    FromLayer = LayerName(span[0]), ToLayer = LayerName(span[^1]), Diameter = Num(drill),
                });
            }
        }
        if (skipped > 0) warnings.Add($"{skipped} copper wire(s) on layers that are not in the layer setup were skipped");

        // ---- board outline; a missing dimension forfeits the substrate ----
        var (outlines, dimSegments) = ChainOutline(outline, 0.01);
        var region = BoardRegion(outlines);
        if (dimSegments > 0) warnings.Add($"{dimSegments} open segment chain(s) on the Dimension layer were ignored");
        if (region.Count == 0)
        {
            // Without a closed outline, a board is guessed from the open segments, the copper and
            // the pad centres; an empty result leaves the project without a dielectric.
            region = FallbackBoard(outline, copper, padCenters);
            warnings.Add(region.Count > 0 ? FallbackBoardWarning("the Dimension layer (20)", region)
                : "No closed board outline on the Dimension layer (20): the dielectric is missing");
        }
        if (region.Count > 0) AddShapes(project, "Board", region, "Board");

        // ---- signal pours, kept clear of the board edge ----
        double restrict = rules.Mm("mdCopperDimension", 0.3);
        PathsD? insetBoard = region.Count > 0 ? Inflate(region, -restrict) : null;
        var signalCopper = new List<CopperItem>();
        foreach (var (poly, net) in pours)
        {
            int layer = (int)poly.Attribute("layer")!;
            string ln = LayerName(layer);
            string? cutout = (string?)poly.Attribute("pour");
            if (cutout == "cutout") continue;                 // cutout polygons only cut the other pours
            var isolate = poly.Attribute("isolate");
            // An isolate attribute overrides mdWireWire; an unreadable value becomes 0.
            double isolation = isolate == null ? rules.Mm("mdWireWire", 0.2)
                       : ParseLength(isolate.Value).GetValueOrDefault();
            var shape = PolygonPath(poly, Identity);
            // Without a board region, the pour is only normalised with Union, not clipped.
            PathsD poured = insetBoard != null ? Intersect([shape], insetBoard) : Union([shape]);
            // the other nets on this layer, inflated by the isolation distance
            var others = new PathsD(copper.Where(c => c.Layer == ln && c.Net != net).SelectMany(c => c.Paths));
            // Cutouts on the same layer cut every pour there, whatever their net.
            var cuts = new PathsD(pours.Where(p => (string?)p.Polygon.Attribute("pour") == "cutout" && (int)p.Polygon.Attribute("layer")! == layer)
                .Select(p => Positive(PolygonPath(p.Polygon, Identity))));
            if (others.Count > 0) poured = Difference(poured, Inflate(Union(others), isolation));
            if (cuts.Count > 0) poured = Difference(poured, cuts);
            // Non-plated holes get the same isolation clearance as foreign copper.
            if (npth.Count > 0) poured = Difference(poured, Inflate(npth, isolation));
            signalCopper.Add(new CopperItem { Layer = ln, Net = net, Paths = poured });
        }
        copper.AddRange(signalCopper);

        // Holes are added without an offset because their coordinates are already board
        // coordinates.
        AddHoles(project, npth, 0, 0);
        if (holes > 0) warnings.Add($"{holes} non-plated hole(s): kept clear in pours and shown in 3D, but not cut out of the dielectric in the simulation");
        // the copper sheets; everything (pads, wires, polygons, vias) is clipped to the board ...
        var sheets = new Dictionary<string, PathsD>();
        foreach (var layer in stackLayers)
        {
            string ln = LayerName(layer);
            var paths = new PathsD(copper.Where(c => c.Layer == ln)
                .SelectMany(c => c.Paths));
            // Only layers that have copper get a sheet; later lookups use TryGetValue for that
            // reason.
            if (paths.Count > 0) sheets[ln] = Union(paths);
        }
        // Sheets are clipped and vias outside the board dropped before any copper shape is added
        // to the project.
        ClipToBoard(sheets, region, warnings);
        DropViasOutside(project, region, warnings);
        // ... and only then added to the project
        foreach (var layer in stackLayers)
            if (sheets.TryGetValue(LayerName(layer), out var sheet))
                AddShapes(project, LayerName(layer), sheet, LayerName(layer));

        // ---- feed candidates ----
        var stack = stackLayers.Select(LayerName).ToList();
        if (contacts.Count > 0)
        {
            // Contacts are in element order, with SMD pads before through-hole pads within each
            // element; PlaceFeed(0) places the first one.
            RegisterFeeds(result, contacts.ConvertAll(c => (c.Connector, c.Layer, c.At.x, c.At.y)), stack, sheets, null);
            result.PlaceFeed.Invoke(0, warnings);
            if (contacts.Count > 1)
                warnings.Add($"Several feed-like pads ({string.Join(", ", contacts.Select(c => c.Connector))}); the first one is used");
        }
        else warnings.Add("No pad named ANT/RF/FEED found: add the feed port in 'Feeds & vias'");

        project.Simulation = new SimulationSettings { FineResolution = 0.25, FarFieldGHz = 0 };
        return result;
    }


    // ---------- primitives ----------

    static PointD Identity(double x, double y) => new(x, y);

    /// <summary>
    /// Holes are taken from any item whatever its layer. Other items keep their layer after
    /// mapLayer, or -1 without one, and are read only on copper layers in the setup or on the
    /// Dimension layer (20), where they become outline chains.
    /// </summary>
    static void ReadPrimitives(IEnumerable<XElement> items, Func<double, double, PointD> t, Func<int, int>? mapLayer,
        Func<int, string?> copperName, List<CopperItem> copper, List<List<PointD>> outline, ref int holes, PathsD npth)
    {
        foreach (var c in items)
        {
            if (c.Name.LocalName == "hole") { holes++; var p = t(D(c, "x"), D(c, "y")); npth.Add(Circle(p.x, p.y, D(c, "drill") / 2)); continue; }
            int layer = c.Attribute("layer") is { } la ? (int)la : -1;
            if (mapLayer != null) layer = mapLayer(layer);
            string? name = layer is >= 1 and <= 16 ? copperName(layer) : null;
            bool dimension = layer == 20;
            if (name == null && !dimension) continue;
            switch (c.Name.LocalName)
            {
                case "wire":
                    var pw = WirePath(c, t);
                    if (dimension) outline.Add(pw);
                    else copper.Add(new CopperItem { Layer = name!, Paths = Stroke(pw, D(c, "width"), (string?)c.Attribute("cap") != "flat") });
                    break;
                case "polygon":
                    var pp = PolygonPath(c, t);
                    // Repeats the first point so the closed shape joins the outline as a closed
                    // chain.
                    if (dimension) outline.Add([.. pp, pp[0]]);
                    else copper.Add(new CopperItem { Layer = name!, Paths = [pp] });
                    break;
                case "rectangle":
                    var r = Rect((D(c, "x1") + D(c, "x2")) / 2, (D(c, "y1") + D(c, "y2")) / 2,
                                 Math.Abs(D(c, "x2") - D(c, "x1")), Math.Abs(D(c, "y2") - D(c, "y1")),
                                 ParseRot((string?)c.Attribute("rot")).Angle);
                    var pr = new PathD([.. r.Select(q => t(q.x, q.y))]);
                    if (dimension) outline.Add([.. pr, pr[0]]);
                    else copper.Add(new CopperItem { Layer = name!, Paths = [pr] });
                    break;
                case "circle":
                    var ct = t(D(c, "x"), D(c, "y"));
                    double rad = D(c, "radius"), w = D(c, "width");
                    var pc = Circle(ct.x, ct.y, rad, 64);
                    if (dimension) outline.Add([.. pc, pc[0]]);
                    else copper.Add(new CopperItem { Layer = name!, Paths = w > 0 ? Clipper.InflatePaths(new PathsD { pc }, w / 2, JoinType.Round, EndType.Joined, 2, Precision) : [pc] });
                    break;
            }
        }
    }

    static List<PointD> WirePath(XElement w, Func<double, double, PointD> t)
    {
        double x1 = D(w, "x1"), y1 = D(w, "y1"), x2 = D(w, "x2"), y2 = D(w, "y2");
        // curve is the arc angle in degrees; 0 or a missing attribute is a straight segment.
        double curve = w.Attribute("curve") is { Value: var v } ? double.Parse(v, CultureInfo.InvariantCulture) : 0;
        return [.. Arc(x1, y1, x2, y2, curve).Select(p => t(p.x, p.y))];
    }

    /// <summary>
    /// Each vertex's curve shapes the edge to the next vertex, and the last vertex wraps to the
    /// first. The final point of each segment is dropped because it starts the next segment, so the
    /// path is returned unclosed.
    /// </summary>
    static PathD PolygonPath(XElement poly, Func<double, double, PointD> t)
    {
        var verts = poly.Elements("vertex").ToList();
        var path = new PathD();
        for (int i = 0; i < verts.Count; i++)
        {
            var a = verts[i]; var b = verts[(i + 1) % verts.Count];
            double curve = a.Attribute("curve") is { Value: var v } ? double.Parse(v, CultureInfo.InvariantCulture) : 0;
            var seg = Arc(D(a, "x"), D(a, "y"), D(b, "x"), D(b, "y"), curve);
            foreach (var q in seg.Take(seg.Count - 1)) path.Add(t(q.x, q.y));
        }
        return path;
    }

    /// <summary>
    /// A missing attribute reads as 0; a malformed number throws FormatException.
    /// </summary>
    static double D(XElement e, string attr) => e.Attribute(attr) is { Value: var v }
        ? double.Parse(v, CultureInfo.InvariantCulture) : 0;

    // -------- design rules --------

    /// <summary>Parameters from the board's design rules, looked up by name.</summary>
    sealed class Rules(Dictionary<string, string> p)
    {
        public double Mm(string name, double fallback)
            => p.TryGetValue(name, out var v) && ParseLength(v) is { } mm ? mm : fallback;
        public double Num(string name, double fallback)
            => p.TryGetValue(name, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;
        public string? Raw(string name) => p.TryGetValue(name, out var v) ? v : null;
        /// <summary>
        /// The ring is rv&lt;kind&gt; times the drill, clamped between rlMin&lt;kind&gt; and
        /// rlMax&lt;kind&gt;, with defaults 0.25, 0.2 and 0.5.
        /// </summary>
        public double Restring(string kind, double drill)
            => Math.Clamp(Num("rv" + kind, 0.25) * drill, Mm("rlMin" + kind, 0.2), Mm("rlMax" + kind, 0.5));
    }

    /// <summary>rotation: "R90", "MR90", "SR0", "SMR270"; returns the mirror flag and the angle in degrees</summary>
    internal static (bool Mirror, double Angle) ParseRot(string? rot)
    {
        if (string.IsNullOrEmpty(rot)) return (false, 0);
        // An optional S and an optional M come before R and the angle: "MR90" gives (true, 90),
        // and any text that does not match gives (false, 0).
        var m = Regex.Match(rot, @"^S?(M?)R(-?[\d.]+)$");
        return m.Success ? (m.Groups[1].Value == "M",
                            double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : (false, 0);
    }

    /// <summary>The copper layer numbers (1-16) named in a layer setup string, each once, in order.</summary>
    internal static List<int> ParseLayerSetup(string? setup)
    {
        if (string.IsNullOrWhiteSpace(setup)) return [];
        // Removes the "[n:" and ":n]" via-span markers so only layer numbers remain. Example:
        // "[2:1+2*15:15]" becomes "1+2*15", giving 1, 2, 15.
        var stripped = Regex.Replace(setup, @"\[\d+:|:\d+\]", "");
        var result = new List<int>();
        foreach (Match m in Regex.Matches(stripped, @"\d+"))
        {
            int v = int.Parse(m.Value, CultureInfo.InvariantCulture);
            if (v is >= 1 and <= 16 && !result.Contains(v)) result.Add(v);
        }
        return result;
    }

    internal static double? ParseLength(string s)
    {
        // A number with an optional unit; no unit means millimetres. Example: "10mil" gives 0.254
        // and "0.5mm" gives 0.5. Any other text gives null.
        var m = Regex.Match(s.Trim(),
            @"^([-+]?\d*\.?\d+(?:[eE][-+]?\d+)?)\s*(mm|mil|in|inch|mic|um)?$", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        double v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return m.Groups[2].Value.ToLowerInvariant() switch
        {
            "mil" => v * 0.0254, "in" or "inch" => v * 25.4, "mic" or "um" => v / 1000, _ => v,
        };
    }
}
