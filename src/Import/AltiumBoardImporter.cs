/*
 * Converts a parsed Altium PCB document into an AntennaProject and a list of warnings. Import runs
 * in a fixed order: it builds the copper layer order and dielectrics from the board parameters,
 * turns tracks, arcs, fills, regions, pads and vias into per-layer copper paths, then derives the
 * board outline and subtracts cut-outs. After that it merges each layer's copper, clips it to the
 * board and shifts all geometry so the board's bounding corner sits at 0, 0. Last, it ranks
 * feed-like pads and places the best one. The local functions at the end of Import capture the
 * layer map (byLayer, order), the document and the shift origin, so they are valid only inside
 * that call.
 */
namespace AntennaCore.Import;

using System.Text.RegularExpressions;

using AntennaCore.Model;

using Clipper2Lib;

using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Altium.Serialization.Readers;
using OriginalCircuit.Eda.Primitives;

/// <summary>Reads an Altium binary board (.PcbDoc) into the app's model: the layer stack, every copper item, vias, holes and the board outline.</summary>
public static class AltiumBoardImporter
{
    /// <summary>
    /// Altium layer numbers: 1 is the top copper layer, 2 to 31 are mid-layers, 32 is the bottom
    /// layer, and 39 to 54 are the sixteen internal planes.
    /// </summary>
    private const int TopLayer = 1;
    private const int BottomLayer = 32;
    private const int FirstPlane = 39;          // Internal Plane 1
    private const int LastPlane = 54;            // Internal Plane 16
    private const int MultiLayer = 74;           // holes and through-pads exist on all copper layers
    /// <summary>
    /// Net index meaning "no net": NetName returns null for it.
    /// </summary>
    private const ushort NoIndex = 0xFFFF;

    public static ImportResult ImportFile(string path)
    {
        using var stream = File.OpenRead(path);
        PcbDocument doc;
        // Any reader failure other than an I/O error is rewrapped as InvalidDataException, keeping
        // the reader's message; IOException propagates unchanged.
        try { doc = new PcbDocReader().Read(stream); }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new InvalidDataException("not an Altium binary board (.PcbDoc), or a damaged one: " + ex.Message, ex);
        }
        return Import(doc, Path.GetFileNameWithoutExtension(path));
    }

    public static ImportResult Import(PcbDocument doc, string name = "Imported board")
    {
        var project = new AntennaProject { Name = name, Description = "Imported from an Altium board (copper, vias, holes, outline)" };
        project.Feeds.Clear();
        var result = new ImportResult { Project = project };
        var warnings = result.Warnings;
        // BoardParameters can be null, so an empty dictionary stands in and every later lookup
        // simply misses.
        var parameters = doc.BoardParameters ?? new Dictionary<string, string>();

        // ---------------------------------------------------------------- stackup
        var stack = ReadStack(parameters);
        var copperStack = stack.Where(s => s.Copper).ToList();
        var layersUsed = UsedCopperLayers(doc);
        // With fewer than two copper entries in the stack, the copper layers the items actually
        // use become the stack. If that still gives fewer than two, a plain two-layer top/bottom
        // board is assumed.
        if (copperStack.Count < 2)                       // old documents store no layer stack
        {
            copperStack = layersUsed.Select(l => new StackEntry(DefaultName(l), l, true, 0, 0)).ToList();
            if (copperStack.Count < 2) copperStack = [new StackEntry("Top Layer", TopLayer, true, 0, 0), new StackEntry("Bottom Layer", BottomLayer, true, 0, 0)];
        }
        var byLayer = new Dictionary<int, string>();   // Altium layer -> unique layer name
        // Names are made unique in stack order, so a second "Signal" becomes "Signal 2". These
        // names are the layer keys used everywhere below.
        foreach (var c in copperStack) byLayer[c.Layer] = UniqueName(c.Name, byLayer.Values);
        var order = copperStack.Select(c => c.Layer).ToList();     // top -> bottom

        var dielectrics = Dielectrics(stack, order);
        if (dielectrics is null)
        {
            var td = ParseLength(parameters.GetValueOrDefault("BOARDTHICKNESS")) is { } d && d > 0 ? d : 1.6;
            // Even split when no usable dielectric data exists: 4 copper layers on a 1.6 mm board
            // give three dielectrics of 0.5333 mm each, all with εr 4.4.
            dielectrics = Enumerable.Repeat((td / (order.Count - 1), 4.4), order.Count - 1).ToList();
            warnings.Add($"No layer stack with dielectric thicknesses in the board: {PcbGeometry.Num(td)} mm of FR-4 (4.4) split evenly between the copper layers. Check the stackup.");
        }
        warnings.Add("Altium boards do not give the loss tangent: the dielectrics are set to tanδ 0.02. Check the stackup.");
        project.Stackup.Clear();
        for (var k = 0; k < order.Count; k++)
        {
            project.Stackup.Add(new StackLayer { Name = byLayer[order[k]], Kind = StackKind.Metal });
            // A dielectric follows each metal layer except the last, so the stackup alternates
            // metal and dielectric from top to bottom. Thickness and εr are rounded to 4 decimals
            // before formatting.
            if (k < dielectrics.Count) project.Stackup.Add(new StackLayer { Name = "Dielectric" + (k + 1), Kind = StackKind.Dielectric, Thickness = PcbGeometry.Num(Math.Round(dielectrics[k].Thickness, 4)), EpsilonR = PcbGeometry.Num(Math.Round(dielectrics[k].EpsilonR, 4)), LossTangent = "0.02" });
        }

        // ---------------------------------------------------------------- copper
        var items = new List<CopperItem>();
        var viaCenters = new List<PointD>();
        var viaInfo = new List<(string Name, PointD Xy, string From, string To, double Diameter)>();
        var feedCandidates = new List<(string Name, string Layer, PointD Xy, int Rank)>();
        int skipped = 0, holesInDielectric = 0;
        var holes = new PathsD();
        foreach (var t in doc.Tracks.OfType<PcbTrack>())
        {
            if (t.IsKeepout) continue;
            // The stroke is built once and the same paths are shared by every layer the track maps
            // to, which is more than one only for MultiLayer.
            PathsD copper = PcbGeometry.Stroke([P(t.Start), P(t.End)], Mm(t.Width), roundEnds: true);
            foreach (var layer in Layers(t.Layer)) items.Add(new CopperItem { Layer = layer, Net = NetName(t.NetIndex), Paths = copper });
            // A track on a real copper layer (1–32, 39–54) that has no stack layer is counted for
            // the warning; non-copper layers are ignored silently.
            if (!Layers(t.Layer).Any() && IsCopperLayer(t.Layer)) skipped++;
        }
        foreach (var a in doc.Arcs.OfType<PcbArc>())
        {
            if (a.IsKeepout) continue;
            var pts = ArcPoints(P(a.Center), Mm(a.Radius), a.StartAngle, a.EndAngle);
            var copper = PcbGeometry.Stroke(pts, Mm(a.Width), roundEnds: true);
            foreach (var layer in Layers(a.Layer)) items.Add(new CopperItem { Layer = layer, Net = NetName(a.NetIndex), Paths = copper });
        }
        foreach (var f in doc.Fills.OfType<PcbFill>())
        {
            if (f.IsKeepout) continue;
            var a = P(f.Corner1); var b = P(f.Corner2);
            // The two corners give the rectangle's centre (their midpoint) and size (absolute
            // differences); the rectangle is then rotated by the fill's rotation.
            var rect = PcbGeometry.Rect((a.x + b.x) / 2, (a.y + b.y) / 2, Math.Abs(b.x - a.x), Math.Abs(b.y - a.y), f.Rotation);
            foreach (var layer in Layers(f.Layer)) items.Add(new CopperItem { Layer = layer, Net = NetName(f.NetIndex), Paths = [rect] });
        }
        // copper regions: outline minus their holes; board cut-outs are collected for the outline
        var regions = new PathsD();
        foreach (var r in doc.Regions.OfType<PcbRegion>())
        {
            if (r.IsKeepout || r.Outline.Count < 3) continue;
            // Board cut-outs go into `regions` and are subtracted from the board outline later;
            // they never become copper.
            if (r.IsBoardCutout == true) { regions.Add(PcbGeometry.Positive(new PathD(r.Outline.Select(P)))); continue; }
            if (r.Kind != PcbRegionKind.Copper) continue;
            var island = new PathsD { PcbGeometry.Positive(new PathD(r.Outline.Select(P))) };
            var cut = new PathsD(r.Holes.Where(h => h.Count >= 3).Select(h => PcbGeometry.Positive(new PathD(h.Select(P)))));
            // Region holes with at least three points are cut from the region outline. When there
            // are none the outline is used unchanged.
            var copper = cut.Count > 0 ? PcbGeometry.Difference(island, cut) : island;
            foreach (var layer in Layers(r.Layer)) items.Add(new CopperItem { Layer = layer, Net = NetName(r.NetIndex), Paths = copper });
        }
        foreach (var pad in doc.Pads.OfType<PcbPad>())
        {
            if (pad.IsKeepout) continue;
            var at = P(pad.Location);
            var layers = Layers(pad.Layer).ToList();
            foreach (var layer in layers)
            {
                // Top and bottom are found by comparing names with the first and last stack
                // layers. On a one-sided map these can be the same layer.
                bool onTop = layer == byLayer[order[0]], onBottom = layer == byLayer[order[^1]];
                // Mode 0 uses the top size and shape on every layer. Otherwise the top layer uses
                // the top size, inner layers the middle size and the bottom layer the bottom size.
                var (size, shape) = pad.Mode == 0 || onTop ? (pad.SizeTop, pad.ShapeTop)
                    : !onBottom ? (pad.SizeMiddle, pad.ShapeMiddle)
                    : (pad.SizeBottom, pad.ShapeBottom);
                var copper = PadCopper(at, size, shape, pad.Rotation, pad.CornerRadiusPercentage);
                // Plated is set only when the hole has a positive diameter and the pad is marked
                // plated.
                items.Add(new CopperItem { Layer = layer, Net = NetName(pad.NetIndex), Paths = copper, Plated = Mm(pad.HoleSize) > 0 && pad.IsPlated });
            }
            var component = ComponentName(pad.ComponentIndex);
            var designator = component is null ? (pad.Designator ?? "") : component + "." + pad.Designator;
            if (Mm(pad.HoleSize) > 0)
            {
                // A plated pad hole becomes a via record from the top to the bottom stack layer,
                // named by its designator. A non-plated hole becomes a circle in `holes` and is
                // counted for the dielectric warning.
                if (pad.IsPlated) { viaInfo.Add((designator, at, byLayer[order[0]], byLayer[order[^1]], Mm(pad.HoleSize))); viaCenters.Add(at); }
                else { holesInDielectric++; holes.Add(PcbGeometry.Circle(at.x, at.y, Mm(pad.HoleSize) / 2)); }
            }
            if (layers.Count > 0)
            {
                string? net = NetName(pad.NetIndex), des = pad.Designator;
                // Rank 0 is a pad whose own designator looks like a feed name. Rank 1 is a pad on
                // a component named AE or ANT followed by a digit, on a net that is not ground.
                // Rank 2 is a pad on a net whose name, after a leading '/' is trimmed, looks like
                // a feed name.
                if (des is not null && PcbGeometry.IsFeedPadName(des)) feedCandidates.Add((designator, layers[0], at, 0));
                else if (component is not null && Regex.IsMatch(component, "^(AE|ANT)\\d", RegexOptions.IgnoreCase) && !IsGround(net)) feedCandidates.Add((designator, layers[0], at, 1));
                else if (net is not null && PcbGeometry.IsFeedPadName(net.TrimStart('/'))) feedCandidates.Add((designator + " (net " + net + ")", layers[0], at, 2));
            }
        }
        foreach (var via in doc.Vias.OfType<PcbVia>())
        {
            var at = P(via.Location);
            // A via's extent is found from its start and end layers' positions in the stack order.
            // If either is not in the stack, the via spans the whole stack.
            int from = order.IndexOf(via.StartLayer), to = order.IndexOf(via.EndLayer);
            if (from < 0 || to < 0) { to = order.Count - 1; from = 0; }
            // The span is swapped into top-to-bottom order so the loop below adds a copper disc on
            // each layer from `from` to `to`.
            if (from > to) (from, to) = (to, from);
            for (int L = from; L <= to; L++)
                items.Add(new CopperItem { Layer = byLayer[order[L]], Net = NetName(via.NetIndex), Paths = [PcbGeometry.Circle(at.x, at.y, Mm(via.Diameter) / 2)] });
            // Vias are numbered Via1, Via2… by counting entries already in viaInfo whose names
            // start with "Via".
            viaInfo.Add(($"Via{viaInfo.Count(x => x.Name.StartsWith("Via")) + 1}", at, byLayer[order[from]], byLayer[order[to]], Mm(via.HoleSize)));
        }
        if (skipped > 0) warnings.Add($"{skipped} track(s) on copper layers that are not in the layer stack were skipped");
        if (holesInDielectric > 0) warnings.Add($"{holesInDielectric} non-plated hole(s): shown in 3D, but not cut out of the dielectric in the simulation");
        // polygon pours on a stack layer that have no poured region in the file
        var poured = doc.Regions.OfType<PcbRegion>().Select(r => r.PolygonIndex).ToHashSet();
        // A pour counts as shapeless when it is on a stack layer and no region's PolygonIndex
        // equals the pour's position in doc.Polygons.
        var shapeless = doc.Polygons.Select((poly, i) => (poly, i)).Count(x => Layers(x.poly.Layer).Any() && !poured.Contains(x.i));
        if (shapeless > 0) warnings.Add($"{shapeless} polygon pour(s) have no solid poured copper in the file (hatched, or not poured): if copper is missing, repour them as solid in Altium (Tools > Polygon Pours > Repour All) and save.");

        // ---------------------------------------------------------------- outline
        var boards = new List<List<PointD>>();
        var board = new PathsD();
        // The first board region with at least three points wins. Otherwise the VX/VY board
        // parameters are tried.
        if (doc.BoardRegions.FirstOrDefault(b => b.Outline.Count >= 3) is { } outline)
            board = PcbGeometry.Union([PcbGeometry.Positive(new PathD(outline.Outline.Select(P)))]);
        else if (OutlineFromParameters(parameters) is { Count: >= 3 } pr)
            board = PcbGeometry.Union([PcbGeometry.Positive(pr)]);
        // Cut-outs are subtracted only when an outline was found; without one they are dropped.
        if (regions.Count > 0 && board.Count > 0) board = PcbGeometry.Difference(board, PcbGeometry.Union(regions));
        // With no outline, FallbackBoard derives a board from the collected copper items and via
        // centres, and a warning describes it or reports that none could be made.
        if (board.Count == 0) { board = PcbGeometry.FallbackBoard(boards, items, viaCenters); warnings.Add(board.Count > 0 ? PcbGeometry.FallbackBoardWarning("the board", board) : "No board shape in the file: the dielectric is missing"); }

        // ---------------------------------------------------------------- project
        var perLayer = new Dictionary<string, PathsD>();
        var layerOf = order.Select(l => byLayer[l]).ToList();
        foreach (var l in layerOf)
        {
            var copper = new PathsD(items.Where(c => c.Layer == l).SelectMany(c => c.Paths));
            // All items of a layer are unioned into one path set, so overlapping tracks, pads and
            // pours merge into one copper region.
            if (copper.Count > 0) perLayer[l] = PcbGeometry.Union(copper);
        }
        PcbGeometry.ClipToBoard(perLayer, board, warnings);
        // The shift origin is the bounding box of the board, or of all copper when there is no
        // board. left and top are the smallest x and y, so every shifted coordinate is zero or
        // more.
        var ext = Clipper.GetBounds(board.Count > 0 ? board : new PathsD(perLayer.Values.SelectMany(p => p)));
        double ox = ext.left, oy = ext.top;
        warnings.Add($"Coordinates: x = Altium x − {PcbGeometry.Num(ox)} mm, y = Altium y − {PcbGeometry.Num(oy)} mm (board corner at 0, 0)");

        if (board.Count > 0) PcbGeometry.AddShapes(project, "Board", Shift(board), "Board");
        var shifted = new Dictionary<string, PathsD>();
        foreach (var l in layerOf)
            if (perLayer.TryGetValue(l, out var paths)) { shifted[l] = Shift(paths); PcbGeometry.AddShapes(project, l, shifted[l], ShapePrefix(l)); }
        foreach (var (designator, xy, from, to, d) in viaInfo)
            project.Vias.Add(new ViaDef { Name = designator, X = PcbGeometry.Num(xy.x - ox), Y = PcbGeometry.Num(xy.y - oy), FromLayer = from, ToLayer = to, Diameter = PcbGeometry.Num(d) });
        // The board is shifted here because the via coordinates were already shifted by ox, oy
        // when added above.
        PcbGeometry.DropViasOutside(project, Shift(board), warnings);
        PcbGeometry.AddHoles(project, holes, ox, oy);

        if (feedCandidates.Count > 0)
        {
            var best = feedCandidates.OrderBy(p => p.Rank).First();
            // All candidates are registered in rank order. OrderBy is stable, so candidates of
            // equal rank keep the order of the pads in the file, and index 0 is the candidate in
            // `best`.
            PcbGeometry.RegisterFeeds(result, feedCandidates.OrderBy(p => p.Rank).Select(p => (p.Name, p.Layer, p.Xy.x - ox, p.Xy.y - oy)).ToList(), layerOf, shifted);
            result.PlaceFeed(0, warnings);
            var sameRank = feedCandidates.Where(p => p.Rank == best.Rank).Select(p => p.Name).Distinct().ToList();
            // The warning lists only the candidates that share the winning rank, without duplicate
            // names.
            if (sameRank.Count > 1) warnings.Add("Several feed-like pads (" + string.Join(", ", sameRank) + "); the first one is used");
        }
        else warnings.Add("No feed pad found (named ANT/RF/FEED, on an AE*/ANT* part, or on an ANT/RF net): add the feed port in 'Feeds & vias'");
        project.Simulation = new SimulationSettings { FineResolution = 0.25, FarFieldGHz = 0 };
        return result;

        IEnumerable<string> Layers(int layer)
        {
            // A MultiLayer item (through-pad or hole) maps onto every copper layer of the stack,
            // top to bottom.
            if (layer == MultiLayer) return order.Select(l => byLayer[l]);
            // Items on layers outside the stack map to no layer and are therefore dropped.
            if (!byLayer.TryGetValue(layer, out var layerName)) return [];
            return [layerName];
        }

        string? NetName(ushort index)
        {
            if (index >= doc.Nets.Count || index == NoIndex) return null;
            return NullIfEmpty(doc.Nets[index].Name);
        }

        string? ComponentName(int component)
        {
            if (component < 0 || component >= doc.Components.Count) return null;
            // A component that is not a PcbComponent, or that has a blank SourceDesignator, gives
            // null. The pad designator is then used without a prefix.
            return NullIfEmpty((doc.Components[component] as PcbComponent)?.SourceDesignator);
        }

        PathsD Shift(PathsD p) => Clipper.TranslatePaths(p, -ox, -oy);
    }

    // ------------------------------------------------------------------ stack

    private sealed record StackEntry(string Name, int Layer, bool Copper, double Thickness, double EpsilonR);

    /// <summary>The layer stack entries of the board parameters: copper layers and substrate-type dielectric layers, top to bottom.</summary>
    private static List<StackEntry> ReadStack(IReadOnlyDictionary<string, string> bp)
    {
        var stack = new List<StackEntry>();
        // Entries are read from index 0 upward until the first missing NAME key, so a gap in the
        // numbering ends the stack.
        for (int i = 0; ; i++)
        {
            if (!bp.TryGetValue($"V9_STACK_LAYER{i}_NAME", out var name)) break;
            var p = $"V9_STACK_LAYER{i}_";
            // An entry whose LAYERID decodes to a copper layer is taken as copper and needs no
            // other keys; a missing or unparsable id gives 0, which is not copper.
            if (LegacyCopperLayer(int.TryParse(bp.GetValueOrDefault(p + "LAYERID"), out var id) ? id : 0) is { } copper)
            {
                stack.Add(new StackEntry(name, copper, true, 0, 0));
                continue;
            }
            // Any other entry is kept only with DIELTYPE "1" or "2", a positive height and εr of
            // at least 1. Other entries, such as layers without thickness, are skipped.
            if (bp.GetValueOrDefault(p + "DIELTYPE") is "1" or "2"
                && ParseLength(bp.GetValueOrDefault(p + "DIELHEIGHT")) is { } height and > 0
                && double.TryParse(bp.GetValueOrDefault(p + "DIELCONST"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var eps) && eps >= 1)
                stack.Add(new StackEntry(name, 0, false, height, eps));
        }
        return stack;
    }

    /// <summary>The copper layer of an entry id stored by the legacy binary writer, or null when it is not a copper layer.</summary>
    private static int? LegacyCopperLayer(int id)
    {
        // The high 16 bits select the group and the low 16 bits the index. For example, with the
        // high part 257 and the low part 3, the result is plane layer 41, the third internal
        // plane.
        int kind = id >> 16;
        if (kind == 256 && (id & 0xFFFF) == 0xFFFF) return BottomLayer;
        if (kind == 256 && (id & 0xFFFF) is >= 1 and <= 31) return id & 0xFFFF;
        if (kind == 257 && (id & 0xFFFF) is >= 1 and <= 16) return FirstPlane - 1 + (id & 0xFFFF);
        return null;
    }

    /// <summary>Between-layer dielectrics as (thickness, relative permittivity), in stack order. Null when the board lacks a consistent stack.</summary>
    private static List<(double Thickness, double EpsilonR)>? Dielectrics(List<StackEntry> stack, List<int> order)
    {
        // Each copper layer in `order` is looked up by its position in the stack. Null is returned
        // if any of them is absent, as happens after the used-layer fallback.
        var byLayer = order.Select(l => stack.FindIndex(s => s.Copper && s.Layer == l)).ToList();
        if (byLayer.Any(p => p < 0)) return null;
        var result = new List<(double, double)>();
        for (int k = 0; k + 1 < byLayer.Count; k++)
        {
            var between = stack.Skip(byLayer[k] + 1).Take(byLayer[k + 1] - byLayer[k] - 1).Where(s => !s.Copper).ToList();
            // Dielectrics between two copper layers are combined as capacitors in series. For 0.2
            // mm of εr 4 plus 0.2 mm of εr 2, total is 0.4 and c is 0.05 + 0.1 = 0.15, giving εr
            // 0.4 / 0.15 ≈ 2.667.
            double total = between.Sum(s => s.Thickness), c = between.Sum(s => s.Thickness / s.EpsilonR);
            // Two adjacent copper layers with no dielectric entry between them make the whole
            // stack unusable, and Import falls back to the even split.
            if (total <= 0) return null;
            result.Add((total, total / c));
        }
        return result;
    }

    private static List<int> UsedCopperLayers(PcbDocument doc)
    {
        var used = new HashSet<int>(doc.Tracks.OfType<PcbTrack>().Select(t => t.Layer));
        used.UnionWith(doc.Regions.OfType<PcbRegion>().Select(r => r.Layer));
        used.UnionWith(doc.Pads.OfType<PcbPad>().Select(p => p.Layer));
        // The sort key keeps top first and bottom last and places planes among the mid-layers:
        // bottom gets 100 and plane l gets l − 20. Layers 1, 39, 2 and 32 get keys 1, 19, 2 and
        // 100 and are ordered 1, 2, 39, 32.
        return used.Where(IsCopperLayer).Where(l => l != MultiLayer).OrderBy(l => l == BottomLayer ? 100 : l is >= FirstPlane and <= LastPlane ? l - 20 : l).ToList();
    }

    private static bool IsCopperLayer(int l) => l is >= FirstPlane and <= LastPlane || l is >= TopLayer and <= BottomLayer;

    private static string DefaultName(int l) => l is >= FirstPlane and <= LastPlane ? "Internal Plane " + (l - FirstPlane + 1) : l == TopLayer ? "Top Layer" : l == BottomLayer ? "Bottom Layer" : "Mid-Layer " + (l - 1);

    private static string UniqueName(string name, IEnumerable<string> taken)
    {
        // Blank names and "Board" are replaced by "Layer", because "Board" is also the shape name
        // of the outline. The loop then tries "name 2", "name 3"… until the result is not taken.
        string basis = string.IsNullOrWhiteSpace(name) || name == "Board" ? "Layer" : name.Trim(), result = basis;
        for (int n = 2; taken.Contains(result); n++) result = basis + " " + n;
        return result;
    }

    /// <summary>Shape-id prefix of one copper layer.</summary>
    private static string ShapePrefix(string layer) => Regex.Replace(layer, "[^A-Za-z0-9]+", "_").Trim('_');

    // ------------------------------------------------------------------ units

    /// <summary>Altium numeric board parameters carry a unit suffix: '0.1234mm', '12.5mil', '0.5in'.</summary>
    internal static double? ParseLength(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Accepts a signed decimal with an optional exponent and an optional unit; anything else,
        // such as "12 cm" or "1,5mm", gives null.
        var m = Regex.Match(s.Trim(), @"^([-+]?\d*\.?\d+(?:[eE][-+]?\d+)?)\s*(mil|mm|in|um)?$", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        double v = double.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        // With no unit, or "mil", the value is taken as mils: "100" becomes 2.54 mm.
        return m.Groups[2].Value.ToLowerInvariant() switch { "mm" => v, "in" => v * 25.4, "um" => v / 1000, _ => v * 0.0254 };
    }

    private static PathD? OutlineFromParameters(IReadOnlyDictionary<string, string> bp)
    {
        var pts = new PathD();
        for (int i = 0; ; i++)
        {
            // Vertices are read as VX0/VY0, VX1/VY1… until either key of a pair is missing. Pairs
            // that fail to parse are skipped but do not stop the loop.
            if (!bp.TryGetValue($"VX{i}", out var xs) || !bp.TryGetValue($"VY{i}", out var ys)) break;
            if (ParseLength(xs) is { } x && ParseLength(ys) is { } y) pts.Add(new PointD(x, y));
        }
        return pts.Count >= 3 ? pts : null;
    }

    private static PointD P(CoordPoint c) => new(Mm(c.X), Mm(c.Y));
    /// <summary>
    /// Rounding to 5 decimals (10 nm) makes coordinates of shared endpoints compare equal after
    /// conversion.
    /// </summary>
    private static double Mm(Coord c) => Math.Round(c.ToMm(), 5);

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
    /// <summary>
    /// An optional leading '/' and a word boundary after the ground name are allowed, so "/GND" and
    /// "GND-1" match but "GNDA" does not.
    /// </summary>
    private static bool IsGround(string? net) => net is not null && Regex.IsMatch(net, @"^/?(GND|AGND|DGND|VSS|0V)\b", RegexOptions.IgnoreCase);

    /// <summary>A circular arc (CCW from StartAngle, Altium convention) as a polyline.</summary>
    private static List<PointD> ArcPoints(PointD c, double r, double startDeg, double endDeg)
    {
        var sweep = endDeg - startDeg;
        while (sweep <= 0) sweep += 360;
        if (sweep > 360) sweep = 360;
        // One segment per started 10°, at least two: a 90° arc gives 9 segments and 10 points,
        // with both end points included.
        int n = Math.Max(2, (int)Math.Ceiling(sweep / 10.0));
        var pts = new List<PointD>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double t = (startDeg + sweep * i / n) * Math.PI / 180;
            pts.Add(new PointD(c.x + r * Math.Cos(t), c.y + r * Math.Sin(t)));
        }
        return pts;
    }

    /// <summary>A pad's copper on one layer at its position and rotation; the hole is not cut out.</summary>
    private static PathsD PadCopper(PointD at, CoordPoint size, PadShape shape, double rotationDeg, int cornerPercent)
    {
        double w = Mm(size.X), h = Mm(size.Y);
        // A zero or negative size yields no copper on that layer.
        if (w <= 0 || h <= 0) return [];
        var local = shape switch
        {
            PadShape.Rectangular => PcbGeometry.Rect(0, 0, w, h, 0),
            PadShape.Octagonal => Octagon(w, h),
            PadShape.RoundedRectangle => RoundedRect(w, h, Math.Clamp(cornerPercent, 0, 100) / 100.0 * Math.Min(w, h) / 2),
            _ => RoundedRect(w, h, Math.Min(w, h) / 2),         // round and all other shapes
        };
        double t = rotationDeg * Math.PI / 180, cs = Math.Cos(t), sn = Math.Sin(t);
        // The local outline, centred on the origin, is rotated counter-clockwise by the pad
        // rotation and then moved to the pad position.
        return [new PathD(local.Select(p => new PointD(at.x + p.x * cs - p.y * sn, at.y + p.x * sn + p.y * cs)))];
    }

    private static PathD Octagon(double w, double h)
    {
        // Each corner is cut by a quarter of the smaller side: a 2 × 1 mm pad loses 0.25 mm along
        // both edges at every corner.
        double chamfer = Math.Min(w, h) / 4;
        double hw = w / 2, hh = h / 2;
        return
        [
            new PointD(-hw + chamfer, -hh), new PointD(hw - chamfer, -hh),
            new PointD(hw, -hh + chamfer), new PointD(hw, hh - chamfer),
            new PointD(hw - chamfer, hh), new PointD(-hw + chamfer, hh),
            new PointD(-hw, hh - chamfer), new PointD(-hw, -hh + chamfer),
        ];
    }

    private static PathD RoundedRect(double w, double h, double r)
    {
        // A radius of almost zero gives a plain rectangle rather than corners that collapse onto
        // single points.
        if (r <= 1e-9) return PcbGeometry.Rect(0, 0, w, h, 0);
        // hw and hh are the half-sizes reduced by the radius, so they locate the corner circle
        // centres. A 2 × 1 mm pad at 50% has r 0.25, and its corner centres lie at ±0.75, ±0.25.
        double hw = w / 2 - r, hh = h / 2 - r;
        var pts = new PathD();
        // four corners, CCW (y-up), each a quarter circle
        foreach (var (cx, cy, a0) in new[] { (hw, -hh, -90.0), (hw, hh, 0.0), (-hw, hh, 90.0), (-hw, -hh, 180.0) })
            for (int i = 0; i <= 6; i++)
            {
                // Each corner adds 7 points over 90°, 28 points in all. Each corner's last point
                // and the next corner's first point span a straight edge.
                double t = (a0 + 90.0 * i / 6) * Math.PI / 180;
                pts.Add(new PointD(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
            }
        return pts;
    }
}
