/*
 * Turns KiCad board text, parsed into an S-expression tree, into an AntennaProject with a
 * metal/dielectric stack, per-layer copper shapes, via definitions, non-plated holes and feed
 * ports, and records warnings on the returned ImportResult. Import walks the tree once and gathers
 * geometry into local lists that its nested helpers (NetName, AddGraphic, AddPad) write to. Zones
 * are handled only after every track, pad, via and graphic is gathered, because unfilled zones
 * subtract the copper of other nets collected so far. Copper is then merged per layer, clipped to
 * the board region and shifted so the bounding-box corner lands at the origin. Static helpers
 * merge the stackup, map coordinates and build arcs, curves, graphics and pad shapes.
 */
using System.Text.RegularExpressions;
using Clipper2Lib;
using AntennaCore.Model;

namespace AntennaCore.Import;

/// <summary>
/// Imports a KiCad board (.kicad_pcb).
///
/// KiCad coordinates are in mm with y DOWN; y is flipped here (the clockwise rotations
/// with it). Outline = chain of segments/arcs/rect/polygon on Edge.Cuts; copper = track
/// segments/arcs, zone fills, pad shapes and graphics on copper layers; vias = via
/// elements (From/To) and plated through-hole pads; non-plated holes are collected as
/// cut-outs. Coordinates are translated so the board corner is (0, 0) (the offset is
/// reported).
/// The 'setup' stackup is converted: dielectric sub-layers between two copper layers
/// merge into one (ε as layers in series, tanδ thickness-weighted); without a usable
/// stackup the overall thickness in 'general' is split evenly.
/// </summary>
public static class KiCadBoardImporter
{
	/// <summary>
	/// One merged dielectric for one gap between adjacent copper layers: thickness T in mm,
	/// relative permittivity Er and loss tangent TanD.
	/// </summary>
	private readonly record struct Dielectric(double T, double Er, double TanD);

	/// <summary>
	/// The file name without its extension becomes the project name.
	/// </summary>
	public static ImportResult ImportFile(string path) => Import(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

	public static ImportResult Import(string text, string name = "Imported board")
	{
		var root = SExpr.Parse(text);
		switch (root.Head)
		{
			case "kicad_pcb":
				break;
			// Footprint files get their own message, so a .kicad_mod passed by mistake is named as
			// such instead of rejected as unknown text.
			case "footprint" or "module":
				throw new InvalidDataException("this is a KiCad footprint (.kicad_mod), not a board");
			default:
				throw new InvalidDataException("not a KiCad board (.kicad_pcb) file");
		}

		// A missing version reads as 0, so the zone code below treats such a file as the older
		// format (below 20200000).
		var version = (int)(root["version"]?.D(1) ?? 0);
		var project = new AntennaProject
		{
			Name = name,
			Description = "Imported from a KiCad board (copper, vias, holes, outline)"
		};
		// Any feeds the new project starts with are removed, so the only feeds are the ones
		// registered from pads in step 8.
		project.Feeds.Clear();
		var result = new ImportResult { Project = project };
		var warnings = result.Warnings;

		// --- 1. Layers: copper (F.Cu, In1.Cu, B.Cu in signal order) ---
		var copperLayers = (root["layers"]?.Items.Skip(1) ?? Array.Empty<SExpr>())
			.Select(l => l.S(1))
			.OfType<string>()
			.Where(IsCopperName)
			.Distinct()
			.OrderBy(CopperOrder)
			.ToList();
		// With fewer than two copper names the board is taken as two-layer, which keeps
		// copperLayers.Count - 1 at least 1 for the division and the indexing below.
		if (copperLayers.Count < 2) copperLayers = ["F.Cu", "B.Cu"];
		var copperSet = copperLayers.ToHashSet();

		// --- 2. Stackup: dielectrics between the copper pairs ---
		var dielectrics = ReadStackup(root["setup"]?["stackup"], copperSet);
		// The stackup is used only when it gives exactly one dielectric per adjacent copper pair,
		// all with positive thickness. For example, four copper layers need three.
		if (dielectrics.Count != copperLayers.Count - 1 || dielectrics.Any(d => d.T <= 0))
		{
			var thickness = root["general"]?["thickness"]?.D(1, 1.6) ?? 1.6;
			// Example: 1.6 mm over four copper layers gives three dielectrics of about 0.5333 mm,
			// each with εr 4.5 and tanδ 0.02.
			dielectrics = Enumerable.Repeat(
				new Dielectric(thickness / (copperLayers.Count - 1), 4.5, 0.02), copperLayers.Count - 1).ToList();
			warnings.Add($"No physical stackup in the board setup: {PcbGeometry.Num(thickness)} mm of FR-4 (4.5 / 0.02) split evenly between the copper layers. Check the stackup.");
		}
		project.Stackup.Clear();
		// The stack alternates metal and dielectric and ends on the last copper layer, which has
		// no dielectric after it.
		for (int i = 0; i < copperLayers.Count; i++)
		{
			project.Stackup.Add(new StackLayer { Name = copperLayers[i], Kind = StackKind.Metal });
			if (i < dielectrics.Count)
			{
				var d = dielectrics[i];
				project.Stackup.Add(new StackLayer
				{
					Name = $"Dielectric{i + 1}",
					Kind = StackKind.Dielectric,
					Thickness = PcbGeometry.Num(d.T),
					EpsilonR = PcbGeometry.Num(Math.Round(d.Er, 4)),
					LossTangent = PcbGeometry.Num(Math.Round(d.TanD, 5))
				});
			}
		}

		// --- 3. Nets ---
		var netNames = new Dictionary<string, string>();
		// Only entries with an id and a name are kept; a repeated id keeps the later name.
		foreach (var n in root.All("net"))
			if (n.Items.Count >= 3 && n.S(1) is { } id && n.S(2) is { } nm)
				netNames[id] = nm;

		// --- 4. Collection of geometry ---
		var copper = new List<CopperItem>();
		// Edge.Cuts fragments as polylines; closed shapes repeat their first point.
		var outline = new List<List<PointD>>();
		// Non-plated hole cut-outs, kept in unshifted coordinates.
		var npth = new PathsD();
		var zones = new List<SExpr>();
		// Both real vias (named Via1, Via2, …) and plated pads (named REF.pad) go here; Diameter
		// is the drill size, not the copper ring.
		var vias = new List<(string Name, PointD At, string From, string To, double Diameter)>();
		// Pri ranks feed candidates: 0 beats 1 beats 2.
		var feedPads = new List<(string Name, string Layer, PointD At, int Pri)>();
		var allPads = new List<(string Name, string Layer, PointD At)>();
		int holes = 0;
		int tracksOffCopper = 0, textOnCopper = 0;
		// Top-level items only negate y; footprint children go through Place, which flips and
		// rotates.
		Func<double, double, PointD> flip = (x, y) => new PointD(x, -y);

		// Top-level items
		foreach (var it in root.Items)
			switch (it.Head)
			{
				case "segment" or "arc":
					var layer = it["layer"]?.S(1) ?? "";
					// Tracks on layers outside the stack are counted for a warning, not imported.
					if (!copperSet.Contains(layer)) { tracksOffCopper++; break; }
					// A segment is a two-point centerline and an arc is a polyline; either is
					// stroked with the track width, 0.25 mm when absent.
					List<PointD> centerline = it.Head == "segment"
						? [Pt(it, "start", flip), Pt(it, "end", flip)]
						: ArcPoints(it, flip);
					copper.Add(new CopperItem
					{
						Layer = layer,
						Net = NetName(it),
						Paths = PcbGeometry.Stroke(centerline, it["width"]?.D() ?? 0.25)
					});
					break;
				case "via":
					var at = Pt(it, "at", flip);
					var vsize = it["size"]?.D() ?? 0.6;
					var vdrill = it["drill"]?.D() ?? 0.3;
					// copper layers in signal order (F.Cu, In1..., B.Cu) -> indices in
					// the stack: the span From..To may contact copper in between
					var pair = it["layers"]?.Atoms.Select(l => copperLayers.IndexOf(l)).Where(i => i >= 0).ToList() ?? [];
					// With no recognised layer the span is the whole stack; with one it runs from
					// that layer to the bottom. Example: (layers In1.Cu) on four layers gives
					// indices 1..3.
					var viaFrom = pair.Count > 0 ? pair.Min() : 0;
					var viaTo = pair.Count > 1 ? pair.Max() : copperLayers.Count - 1;
					// A span that collapses to a single layer, e.g. only B.Cu named, is widened to
					// the full stack.
					if (viaTo == viaFrom) { viaTo = copperLayers.Count - 1; viaFrom = 0; }
					// A disc of the via's pad size is added on every copper layer in the span, so
					// the via joins copper on the inner layers it passes.
					for (int cv = viaFrom; cv <= viaTo; cv++)
						copper.Add(new CopperItem
						{
							Layer = copperLayers[cv],
							Net = NetName(it),
							Paths = [PcbGeometry.Circle(at.x, at.y, vsize / 2)]
						});
					// The number counts only entries named Via*, so plated pads in the same list
					// do not shift the numbering.
					vias.Add(($"Via{vias.Count(v => v.Name.StartsWith("Via")) + 1}", at,
						copperLayers[viaFrom], copperLayers[viaTo], vdrill));
					break;
				case "gr_line" or "gr_rect" or "gr_poly" or "gr_arc" or "gr_circle"
					or "gr_curve":
					AddGraphic(it, flip);
					break;
				case "gr_text" or "gr_text_box":
					if (copperSet.Contains(it["layer"]?.S(1) ?? "")) textOnCopper++;
					break;
				case "zone":
					zones.Add(it);
					break;
				case "module" or "footprint":
					var fpAt = it["at"];
					// The footprint y is negated here; Place flips local y as well, so pads and
					// graphics end up in the same flipped frame as top-level items.
					var place = Place(fpAt?.D(1) ?? 0, -(fpAt?.D(2) ?? 0), fpAt?.D(3) ?? 0);
					var reference = it.All("property").FirstOrDefault(p => p.S(1) == "Reference")?.S(2)
						?? it.All("fp_text").FirstOrDefault(p => p.S(1) == "reference")?.S(2);
					// Matches references such as "AE1" or "ANT2" in any case; "ANTENNA" does not
					// match, because a digit must follow the prefix.
					bool isAntenna = reference != null && Regex.IsMatch(reference, @"^(AE|ANT)\d", RegexOptions.IgnoreCase);
					foreach (var fi in it.Items)
						switch (fi.Head)
						{
							case "fp_line" or "fp_rect" or "fp_poly" or "fp_arc" or "fp_circle"
								or "fp_curve":
								AddGraphic(fi, place);
								break;
							case "fp_text" or "fp_text_box":
								if (copperSet.Contains(fi["layer"]?.S(1) ?? "")) textOnCopper++;
								break;
							case "pad":
								AddPad(fi, place, reference, isAntenna);
								break;
							case "zone":
								zones.Add(fi);
								break;
						}
					break;
			}

		if (tracksOffCopper > 0)
			warnings.Add($"{tracksOffCopper} track(s) on copper layers that are not in the stack were skipped");
		if (textOnCopper > 0)
			warnings.Add($"{textOnCopper} text(s) on copper layers were not imported");

		// Board contour: chain of the Edge.Cuts fragments
		var (chained, danglers) = PcbGeometry.ChainOutline(outline);
		var board = PcbGeometry.BoardRegion(chained);
		if (danglers > 0)
			warnings.Add($"{danglers} open segment chain(s) on Edge.Cuts were ignored");
		if (board.Count == 0)
		{
			// With no closed outline, a board is derived from the fragments, the copper and the
			// plated-pad positions (entries not named Via*).
			board = PcbGeometry.FallbackBoard(outline, copper,
				vias.Where(v => !v.Name.StartsWith("Via")).Select(v => v.At));
			warnings.Add(board.Count > 0
				? PcbGeometry.FallbackBoardWarning("Edge.Cuts", board)
				: "No closed board outline on Edge.Cuts: the dielectric is missing");
		}

		// --- 5. Zone fills (prefer ready fills stored in the file) ---
		int unfilled = 0, keepouts = 0;
		// Approximated zone copper is held apart and appended only after the loop, so one unfilled
		// zone is not cut out of another. Stored fills go straight into copper and are subtracted
		// by later unfilled zones.
		var zoneCopper = new List<CopperItem>();
		foreach (var z in zones)
		{
			if (z["keepout"] != null) { keepouts++; continue; }
			// A zone can name its layers through (layers …) or (layer …); both are read and
			// expanded to stack names.
			var zlayers = ExpandLayers((z["layers"]?.Atoms ?? []).Concat(z["layer"]?.Atoms ?? [])).ToList();
			var net = NetName(z);
			var fills = z.All("filled_polygon").ToList();
			if (fills.Count > 0)
			{
				// filled_areas_thickness yes (and older files without the flag): the fill
				// outline is stroked with min_thickness
				bool thick = z["filled_areas_thickness"] is { } fa ? fa.S(1) == "yes"
					: version < 20200000;
				double zmin = z["min_thickness"]?.D() ?? 0.25;
				foreach (var f in fills)
				{
					// A fill polygon's own layer wins; otherwise the zone's first expanded layer
					// is used.
					string flayer = f["layer"]?.S(1) ?? (zlayers.Count > 0 ? zlayers[0] : "");
					if (!copperSet.Contains(flayer)) continue;
					// Fewer than three points cannot enclose an area, so such fills are skipped.
					var poly = new PathD(PtsPoints(f["pts"], flip));
					if (poly.Count < 3) continue;
					copper.Add(new CopperItem
					{
						Layer = flayer,
						Net = net,
						Paths = thick
							? PcbGeometry.Inflate(PcbGeometry.Union([poly]), zmin / 2)
							: [poly]
					});
				}
			}
			else
			{
				// Without stored fills the zone outline is approximated: clipped to the board
				// inset by the pad clearance (0.5 mm by default), then reduced per layer below.
				var poly = new PathD(PtsPoints(z["polygon"]?["pts"], flip));
				if (poly.Count < 3 || zlayers.Count == 0) continue;
				unfilled++;
				double zmargin = z["connect_pads"]?["clearance"]?.D() ?? 0.5;
				PathsD rest = board.Count > 0
					? PcbGeometry.Intersect([poly], PcbGeometry.Inflate(board, -zmargin))
					: PcbGeometry.Union([poly]);
				// subtract the copper of other nets on each layer
				foreach (var layer in zlayers)
				{
					var layerRest = rest;
					// Every item whose net differs is removed, including items without a net
					// (copper graphics) when the zone has one; each is grown by the clearance
					// first.
					var others = new PathsD(copper.Where(c => c.Layer == layer && c.Net != net).SelectMany(c => c.Paths));
					if (others.Count > 0) layerRest = PcbGeometry.Difference(layerRest, PcbGeometry.Inflate(PcbGeometry.Union(others), zmargin));
					if (npth.Count > 0) layerRest = PcbGeometry.Difference(layerRest, PcbGeometry.Inflate(npth, zmargin));
					zoneCopper.Add(new CopperItem { Layer = layer, Net = net, Paths = layerRest });
				}
			}
		}
		// Zone copper joins the rest only now, so the per-layer union below includes it.
		copper.AddRange(zoneCopper);
		if (unfilled > 0)
			warnings.Add($"{unfilled} zone(s) are not filled in the file: their copper is approximated. Fill all zones in KiCad (B) and save for the exact copper.");
		if (keepouts > 0) warnings.Add($"{keepouts} keep-out zone(s) ignored");
		if (holes > 0)
			warnings.Add($"{holes} non-plated hole(s): shown in 3D, but not cut out of the dielectric in the simulation");

		// --- 6. Layers of each copper: union, clip to board ---
		var perLayer = new Dictionary<string, PathsD>();
		foreach (var l in copperLayers)
		{
			// Each layer's pieces are merged into one polygon set; layers with no copper get no
			// entry.
			var ps = new PathsD(copper.Where(c => c.Layer == l).SelectMany(c => c.Paths));
			if (ps.Count > 0) perLayer[l] = PcbGeometry.Union(ps);
		}
		PcbGeometry.ClipToBoard(perLayer, board, warnings);

		// Without a board region, the copper itself sets the origin.
		var refPaths = board.Count > 0 ? board : new PathsD(perLayer.Values.SelectMany(p => p));
		var rect = Clipper.GetBounds(refPaths);
		// board corner to (0, 0)
		double ox = refPaths.Count > 0 ? rect.left : 0;
		double oy = refPaths.Count > 0 ? rect.top : 0;
		if (Math.Abs(ox) > 1e-9 || Math.Abs(oy) > 1e-9)
			warnings.Add($"Coordinates: x = KiCad x − {PcbGeometry.Num(ox)}, y = {PcbGeometry.Num(-oy)} − KiCad y (y flipped, board corner at 0, 0)");

		// --- 7. Into the project: Board + layers ---
		if (board.Count > 0) PcbGeometry.AddShapes(project, "Board", Shift(board), "Board");
		var shifted = new Dictionary<string, PathsD>();
		foreach (var l in copperLayers)
			if (perLayer.TryGetValue(l, out var ps))
			{
				shifted[l] = Shift(ps);
				// The copper shape name replaces dots with underscores, e.g. F.Cu becomes F_Cu.
				PcbGeometry.AddShapes(project, l, shifted[l], l.Replace('.', '_'));
			}
		foreach (var v in vias)
			project.Vias.Add(new ViaDef
			{
				Name = v.Name,
				X = PcbGeometry.Num(v.At.x - ox),
				Y = PcbGeometry.Num(v.At.y - oy),
				FromLayer = v.From,
				ToLayer = v.To,
				Diameter = PcbGeometry.Num(v.Diameter)
			});
		// Vias are checked against the shifted board, the same frame the via coordinates were just
		// moved into.
		PcbGeometry.DropViasOutside(project, Shift(board), warnings);
		// Holes are passed unshifted, together with the offset.
		PcbGeometry.AddHoles(project, npth, ox, oy);

		// --- 8. Feed port ---
		var feedNames = feedPads.Select(p => p.Name).ToHashSet();
		// Feed candidates go in sorted by priority, and every other pad is offered as an
		// alternative; all positions are shifted by the origin.
		PcbGeometry.RegisterFeeds(result,
			feedPads.OrderBy(p => p.Pri).Select(p => (p.Name, p.Layer, p.At.x - ox, p.At.y - oy)).ToList(),
			copperLayers, shifted,
			allPads.Where(p => !feedNames.Contains(p.Name)).Select(p => (p.Name, p.Layer, p.At.x - ox, p.At.y - oy))
				.ToList());
		// Default: the first (highest priority) feed-like pad
		if (feedPads.Count > 0)
		{
			var best = feedPads.OrderBy(p => p.Pri).First();
			// Feed index 0 matches the entry with the lowest Pri, since RegisterFeeds receives the
			// pads already sorted by Pri.
			result.PlaceFeed(0, warnings);
			// Pads tied at the best priority are listed in the warning, so a choice between them
			// stays visible.
			var dup = feedPads.Where(p => p.Pri == best.Pri)
				.Select(p => p.Name).Distinct().ToList();
			if (dup.Count > 1)
				warnings.Add($"Several feed-like pads ({string.Join(", ", dup)}); the first one is used");
		}
		else warnings.Add("No feed pad found (named ANT/RF/FEED, or on an AE*/ANT* footprint): choose the feed pad (REF.pad) or add the feed port in 'Feeds & vias'");

		// Solver: finer grid (cells ~0.25 mm)
		project.Simulation = new SimulationSettings { FineResolution = 0.25, FarFieldGHz = 0 };

		return result;

		// Expands layer atoms (*.Cu, F&B.Cu) into concrete copper names.
		IEnumerable<string> ExpandLayers(IEnumerable<string> names) => names.SelectMany(l =>
			l == "*.Cu" ? copperLayers :
			l == "F&B.Cu" ? ["F.Cu", "B.Cu"] :
			copperSet.Contains(l) ? [l] : []).Distinct();

		// Net name: (net_name "x"), (net 3 "x") or (net 3) looked up in the net table
		string? NetName(SExpr item)
		{
			// Three forms: (net_name "x"), (net id "x"), or (net id) looked up in the net table.
			// An unknown id is used as the name, e.g. (net 7) with no entry 7 gives "7"; an empty
			// name gives null.
			var netName = item["net_name"]?.S(1);
			if (netName == null && item["net"] is { } ne)
				netName = ne.Items.Count < 3
					? (ne.S(1) is { } nid && netNames.TryGetValue(nid, out var known) ? known : ne.S(1))
					: ne.S(2);
			return string.IsNullOrEmpty(netName) ? null : netName;
		}

		void AddGraphic(SExpr e, Func<double, double, PointD> transform)
		{
			// Only Edge.Cuts and stack copper layers are used; graphics on any other layer are
			// dropped.
			var graphicLayer = e["layer"]?.S(1) ?? "";
			bool edge = graphicLayer == "Edge.Cuts";
			if (!edge && !copperSet.Contains(graphicLayer)) return;
			// Removing the first three characters strips the "gr_" or "fp_" prefix, leaving line,
			// arc, circle, rect, poly or curve.
			var g = Graphic(e, e.Head[3..], transform);
			if (g.Points.Count < 2) return;
			if (edge)
			{
				// Closed shapes repeat their first point, so the outline chaining sees a closed
				// loop.
				outline.Add(g.Closed ? [.. g.Points, g.Points[0]] : g.Points);
				return;
			}
			// Copper graphics default to unfilled when no fill flag is given, and carry no net.
			copper.Add(new CopperItem { Layer = graphicLayer, Paths = CopperOf(g, false) });
		}

		void AddPad(SExpr pad, Func<double, double, PointD> fp, string? padRef, bool antenna)
		{
			var number = pad.S(1) ?? "";
			var type = pad.S(2) ?? "smd";
			var shape = pad.S(3) ?? "rect";
			var padAt = pad["at"];
			// The centre is placed by the footprint transform; local then maps pad-frame
			// coordinates around that centre, rotated by the pad's own angle.
			var center = fp(padAt?.D(1) ?? 0, padAt?.D(2) ?? 0);
			var local = Place(center.x, center.y, padAt?.D(3) ?? 0);
			var size = pad["size"];
			double w = size?.D(1) ?? 0;
			// A single size value makes a square or round pad: height defaults to width.
			double h = size == null ? w : size.D(2, w);
			var drill = pad["drill"];
			bool ovalDrill = drill?.S(1) == "oval";
			double dw = drill?.D(ovalDrill ? 2 : 1) ?? 0;
			// Drill is either (drill d) or (drill oval w h); a missing height copies the width.
			double dh = ovalDrill ? drill!.D(3, dw) : dw;
			var offset = drill?["offset"];
			// A drill offset moves the hole from the pad centre within the pad frame.
			var holeAt = offset != null ? local(offset.D(1), offset.D(2)) : center;

			if (type == "np_thru_hole")
			{
				if (dw <= 0) return;
				holes++;
				var hole = Place(holeAt.x, holeAt.y, padAt?.D(3) ?? 0);
				PathsD cut;
				if (Math.Abs(dw - dh) < 1e-9)
					cut = [PcbGeometry.Circle(holeAt.x, holeAt.y, dw / 2)];
				else
				{
					// A slot is a centre segment stroked with the smaller size. Example: 2 × 1 mm
					// gives a segment from −0.5 to 0.5 stroked 1 mm wide, a 2 × 1 obround.
					List<PointD> slot = dw > dh
						? [hole(-(dw - dh) / 2, 0), hole((dw - dh) / 2, 0)]
						: [hole(0, -(dh - dw) / 2), hole(0, (dh - dw) / 2)];
					cut = PcbGeometry.Stroke(slot, Math.Min(dw, dh));
				}
				npth.AddRange(cut);
				return;
			}

			var padLayers = ExpandLayers(pad["layers"]?.Atoms ?? []).ToList();
			if (padLayers.Count == 0) return;
			var padNet = NetName(pad);
			var padPaths = PadShape(pad, shape, w, h, local);
			// Only through-hole pads with a real drill count as plated; they become vias spanning
			// the whole stack, sized by the smaller drill dimension.
			bool plated = type == "thru_hole" && dw > 0;
			foreach (var pl in padLayers)
				copper.Add(new CopperItem { Layer = pl, Net = padNet, Paths = padPaths, Plated = plated });
			if (plated)
				vias.Add(($"{padRef ?? "FP"}.{number}", holeAt, copperLayers[0], copperLayers[^1], Math.Min(dw, dh)));

			// The feed layer is the top copper when the pad is on it, otherwise the pad's first
			// layer.
			var padLayer = padLayers.Contains(copperLayers[0]) ? copperLayers[0] : padLayers[0];
			allPads.Add(($"{padRef ?? "FP"}.{number}", padLayer, center));
			var pinFunction = pad["pinfunction"]?.S(1);
			// Priority 0: the pad number itself looks like a feed name. Priority 1: a non-ground
			// pad on an antenna footprint. Priority 2: the pin function looks like a feed name.
			if (PcbGeometry.IsFeedPadName(number))
				feedPads.Add(($"{padRef ?? "FP"}.{number}", padLayer, center, 0));
			else if (antenna && !IsGround(padNet))
				feedPads.Add(($"{padRef}.{number}", padLayer, center, 1));
			else if (pinFunction != null && PcbGeometry.IsFeedPadName(pinFunction))
				feedPads.Add(($"{padRef}.{number} ({pinFunction})", padLayer, center, 2));
		}

		// Captures ox and oy, so it only gives correct results after the origin has been computed.
		PathsD Shift(PathsD p) => Clipper.TranslatePaths(p, -ox, -oy);
	}

	// --- stackup ---

	private static List<Dielectric> ReadStackup(SExpr? stackup, HashSet<string> copper)
	{
		// Layers are read in file order: each copper layer closes the dielectric group collected
		// since the previous one. Dielectrics before the first copper layer or after the last are
		// never added.
		var result = new List<Dielectric>();
		if (stackup == null) return result;
		var sub = new List<Dielectric>();
		bool after = false;
		foreach (var l in stackup.All("layer"))
		{
			var name = l.S(1) ?? "";
			var type = l["type"]?.S(1) ?? "";
			// A copper layer missing from the stack closes no group; unless it is a core or
			// prepreg, it is ignored.
			if (copper.Contains(name))
			{
				if (after) result.Add(Combine(sub));
				sub.Clear();
				after = true;
			}
			else if (after && type is "core" or "prepreg" || (after && name.StartsWith("dielectric", StringComparison.OrdinalIgnoreCase)))
			{
				// Each thickness starts a new sub-layer with FR-4 defaults; the epsilon_r and
				// loss_tangent that follow refine that sub-layer.
				foreach (var k in l.Items.Skip(2))
					switch (k.Head)
					{
						case "thickness":
							sub.Add(new Dielectric(k.D(), 4.5, 0.02));
							break;
						case "epsilon_r" when sub.Count > 0:
							sub[^1] = sub[^1] with { Er = k.D(1, 4.5) };
							break;
						case "loss_tangent" when sub.Count > 0:
							sub[^1] = sub[^1] with { TanD = k.D(1, 0.02) };
							break;
					}
			}
		}
		return result;
	}

	private static Dielectric Combine(List<Dielectric> subs)
	{
		double total = subs.Sum(s => s.T);
		// An empty group returns zero thickness, which makes the caller fall back to the even
		// split.
		if (total <= 0) return new Dielectric(0, 4.5, 0.02);
		// The layers act as capacitors in series. Example: 0.2 mm at εr 4 plus 0.2 mm at εr 2
		// gives 0.4 / (0.05 + 0.1) ≈ 2.667, and tanδ is the thickness-weighted mean.
		double er = total / subs.Sum(s => s.T / s.Er);
		double tanD = subs.Sum(s => s.T * s.TanD) / total;
		return new Dielectric(total, er, tanD);
	}

	// --- coordinates ---

	private static Func<double, double, PointD> Place(double ox, double oy, double deg)
	{
		// Example at 0°: a local point (x, y) maps to (ox + x, oy − y), so local y-down is
		// flipped. Results pass through PcbGeometry.Snap.
		double a = deg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
		// footprint-local: x right, y DOWN; KiCad display frame: Y_d = −Y_file,
		// rotation clockwise on screen = standard CCW in file coordinates
		return (x, y) => new PointD(PcbGeometry.Snap(ox + x * c + y * s), PcbGeometry.Snap(oy + x * s - y * c));
	}

	private static PointD Pt(SExpr e, string key, Func<double, double, PointD> transform)
	{
		var t = e[key];
		// A missing key maps the local origin instead of failing.
		return t == null ? transform(0, 0) : transform(t.D(1), t.D(2));
	}

	private static List<PointD> ArcPoints(SExpr e, Func<double, double, PointD> transform)
	{
		// arc: (start) (mid) (end), or the older form with (angle)
		var mid = e["mid"];
		if (mid != null)
			return PcbGeometry.Arc3(Pt(e, "start", transform), transform(mid.D(1), mid.D(2)), Pt(e, "end", transform));
		// In the older form the start acts as the centre of rotation, and the end is the arc's
		// first point.
		var s = Pt(e, "start", transform);
		var en = Pt(e, "end", transform);
		// The file angle is negated because y is flipped, so a clockwise screen angle becomes a
		// counter-clockwise one here; the other end is the end rotated about the start by that
		// angle.
		double deg = -(e["angle"]?.D() ?? 0);  // KiCad angles - clockwise (screen); Y_d = −Y
		double rad = deg * Math.PI / 180;
		double dx = en.x - s.x, dy = en.y - s.y;
		var otherEnd = new PointD(s.x + dx * Math.Cos(rad) - dy * Math.Sin(rad), s.y + dx * Math.Sin(rad) + dy * Math.Cos(rad));
		return PcbGeometry.Arc(en.x, en.y, otherEnd.x, otherEnd.y, deg);
	}

	private static List<PointD> PtsPoints(SExpr? pts, Func<double, double, PointD> transform)
	{
		var r = new List<PointD>();
		// Only xy and arc entries are read; any other entry is ignored.
		foreach (var p in pts?.Items.Skip(1) ?? Array.Empty<SExpr>())
		{
			if (p.Head == "xy") r.Add(transform(p.D(1), p.D(2)));
			else if (p.Head == "arc")
			{
				// arc inside a point list: its first point is dropped when it repeats the last one
				var arc = ArcPoints(p, transform);
				// This prevents a zero-length edge where an arc continues from the point just
				// before it.
				bool dup = r.Count > 0 && Math.Abs(r[^1].x - arc[0].x) < 1e-6 && Math.Abs(r[^1].y - arc[0].y) < 1e-6;
				r.AddRange(dup ? arc.Skip(1) : arc);
			}
		}
		return r;
	}

	private static List<PointD> Bezier(List<PointD> p)
	{
		// Only a four-point cubic curve is sampled; any other point count is returned unchanged.
		if (p.Count != 4) return p;
		var r = new List<PointD>();
		const int seg = 16;
		// Seventeen samples at t = 0, 1/16, …, 1; the first and last equal the end control points
		// exactly.
		for (int i = 0; i <= seg; i++)
		{
			double t = (double)i / seg;
			double u = 1 - t;
			double b0 = u * u * u, b1 = 3 * t * u * u, b2 = 3 * t * t * u, b3 = t * t * t;
			r.Add(new PointD(b0 * p[0].x + b1 * p[1].x + b2 * p[2].x + b3 * p[3].x,
				b0 * p[0].y + b1 * p[1].y + b2 * p[2].y + b3 * p[3].y));
		}
		return r;
	}

	/// <summary>
	/// Element gr_*/fp_* → (points, closed (filled region), stroke width, fill flag).
	/// </summary>
	private static (List<PointD> Points, bool Closed, double Width, bool? Fill) Graphic(
		SExpr e, string kind, Func<double, double, PointD> transform)
	{
		// The width is read from (stroke (width)) or the older (width); a fill of "solid" or "yes"
		// is true, any other value false, and absence null.
		double width = e["stroke"]?["width"]?.D() ?? e["width"]?.D() ?? 0;
		bool? fill = e["fill"]?.S(1) is { } f ? f is "solid" or "yes" : null;
		switch (kind)
		{
			case "line":
				return ([Pt(e, "start", transform), Pt(e, "end", transform)], false, width, fill);
			case "arc":
				return (ArcPoints(e, transform), false, width, fill);
			case "circle":
			{
				var c = Pt(e, "center", transform);
				var end = Pt(e, "end", transform);
				// The radius is the distance from the centre to the given end point.
				double r = Math.Sqrt((end.x - c.x) * (end.x - c.x) + (end.y - c.y) * (end.y - c.y));
				return (PcbGeometry.Circle(c.x, c.y, r, 64).ToList(), true, width, fill);
			}
			case "rect":
			{
				var s = e["start"];
				var en = e["end"];
				double x1 = s?.D(1) ?? 0, y1 = s?.D(2) ?? 0, x2 = en?.D(1) ?? 0, y2 = en?.D(2) ?? 0;
				// Corners are built in the source frame before transforming, so rectangles in
				// rotated footprints rotate with them.
				return ([transform(x1, y1), transform(x2, y1), transform(x2, y2), transform(x1, y2)],
					true, width, fill);
			}
			case "poly":
				// Polygons default to filled when no fill flag is given.
				return (PtsPoints(e["pts"], transform), true, width, fill ?? true);
			case "curve":
				return (Bezier(PtsPoints(e["pts"], transform)), false, width, fill);
		}
		return ([], false, 0, null);
	}

	private static PathsD CopperOf((List<PointD> Points, bool Closed, double Width, bool? Fill) g, bool filledDefault)
	{
		if (g.Points.Count < 2) return new PathsD();
		// Open shapes become a stroke of their width.
		if (!g.Closed)
			return PcbGeometry.Stroke(g.Points, g.Width);
		var ring = new PathD(g.Points);
		// Filled closed shapes are the area grown by half the outline width.
		if (g.Fill ?? filledDefault)
			return g.Width > 0
				? PcbGeometry.Inflate(PcbGeometry.Union([ring]), g.Width / 2)
				: PcbGeometry.Union([ring]);
		// Unfilled closed shapes are only their outline ring; with zero width they add no copper.
		return g.Width > 0
			? Clipper.InflatePaths([ring], g.Width / 2, JoinType.Round, EndType.Joined)
			: new PathsD();
	}

	// --- pads ---

	private static PathsD PadShape(SExpr pad, string shape, double w, double h, Func<double, double, PointD> local)
	{
		// R maps pad-frame points through local, and Box builds a rectangle centred on the pad.
		PathD R(params (double x, double y)[] pts) => new(pts.Select(p => local(p.x, p.y)));
		PathD Box(double bw, double bh) =>
			R((-bw / 2, -bh / 2), (bw / 2, -bh / 2), (bw / 2, bh / 2), (-bw / 2, bh / 2));

		switch (shape)
		{
			case "circle":
				return [PcbGeometry.Circle(local(0, 0).x, local(0, 0).y, w / 2)];
			case "oval":
			{
				double segLen = Math.Abs(w - h) / 2;
				if (segLen < 1e-9) return [PcbGeometry.Circle(local(0, 0).x, local(0, 0).y, w / 2)];
				// An oval is a stadium: the straight part along the longer side, stroked with the
				// shorter size.
				var line = w > h ? new List<PointD> { local(-segLen, 0), local(segLen, 0) }
					 : [local(0, -segLen), local(0, segLen)];
				return PcbGeometry.Stroke(line, Math.Min(w, h));
			}
			case "roundrect":
			{
				// Example: 2 × 1 mm with ratio 0.25 gives a radius of 0.25; a 1.5 × 0.5 box grown
				// by 0.25 restores the full size with rounded corners.
				double rr = Math.Min(w, h) * Math.Clamp(pad["roundrect_rratio"]?.D(1, 0.25) ?? 0.25, 0, 0.5);
				if (rr < 1e-6) return [Box(w, h)];
				return PcbGeometry.Inflate([Box(Math.Max(w - 2 * rr, 1e-6), Math.Max(h - 2 * rr, 1e-6))], rr);
			}
			case "trapezoid":
			{
				double delta = pad["rect_delta"]?.D(1) ?? 0;
				// Each corner moves by half of a rect_delta component; a zero delta gives the
				// plain rectangle.
				double dx = delta / 2, dy = (pad["rect_delta"]?.D(2) ?? 0) / 2;
				double x = w / 2, y = h / 2;
				return [R((-x - dy, y + dx), (x + dy, y - dx), (x - dy, -y + dx), (-x + dy, -y - dx))];
			}
			case "custom":
			{
				// gr_* primitives in the pad frame; anchor: rect (default) or circle
				var paths = new PathsD();
				string? anchor = pad["options"]?["anchor"]?.S(1);
				if (anchor == "circle")
					paths.Add(PcbGeometry.Circle(local(0, 0).x, local(0, 0).y, w / 2));
				else
					paths.Add(PcbGeometry.Positive(Box(w, h)));
				foreach (var prim in pad["primitives"]?.Items.Skip(1) ?? Array.Empty<SExpr>())
				{
					if (!prim.Head.StartsWith("gr_")) continue;
					var gr = Graphic(prim, prim.Head[3..], local);
					// Primitives with no stroke width are treated as filled; stroked ones keep
					// their own fill flag.
					paths.AddRange(CopperOf(gr, gr.Width <= 0));
				}
				return PcbGeometry.Union(paths);
			}
		}
		// The plain rectangle covers "rect" and any shape name not handled above.
		return [Box(w, h)];
	}

	// --- layers and nets ---

	private static bool IsCopperName(string layer) => Regex.IsMatch(layer, @"^(F|B|In\d+)\.Cu$");
	/// <summary>
	/// F.Cu sorts first, B.Cu last, and inner layers by number: "In12.Cu"[2..^3] gives "12".
	/// </summary>
	private static int CopperOrder(string layer) => layer == "F.Cu" ? 0 : layer == "B.Cu" ? int.MaxValue : int.Parse(layer[2..^3]);
	/// <summary>
	/// A net counts as ground when it contains GND anywhere, starts with VSS, or is exactly 0V,
	/// each optionally after a leading slash, in any case.
	/// </summary>
	private static bool IsGround(string? net) => net != null && Regex.IsMatch(net, @"GND|^/?VSS|^/?0V$", RegexOptions.IgnoreCase);
}
