using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AntennaCore.Model;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// Turns a set of Gerber files into an Antenna board, whole: copper layers as metal layers (Top first, Bottom last),
/// the outline as the board, the dielectric from the job file, and the plated holes as vias.
/// Non-plated holes are shown in 3D but not cut out of the dielectric.
/// </summary>
public static class GerberBoardImporter
{
    /// <summary>Mouse bites are this little; a closed outline loop bigger than one is part of the board edge.</summary>
    private const double MaxMouseBite = 1.2;
    /// <summary>The limit for a line in an outline file to count as part of the edge (thicker ones do not).</summary>
    private const double MaxEdgeLineWidth = 0.3;

    /// <summary>A folder full of Gerbers, a single file, or a drawings zip.</summary>
    public static ImportResult ImportFile(string path)
    {
        // A zip or a folder is opened as it is; any other path imports every file in its folder, so
        // choosing one Gerber brings in its neighbours too.
        var dir = Directory.Exists(path) || Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? path : Path.GetDirectoryName(Path.GetFullPath(path))!;
        return Import(GerberSet.Load([dir]), SuggestedName([dir]));
    }

    /// <summary>The name an imported board should start with: the zip's own name, or the folder's, skipping
    /// generic output folders (gerber, fab, cam and the like).</summary>
    public static string SuggestedName(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return "Imported Gerber";
        var first = Path.GetFullPath(paths[0]);
        if (File.Exists(first) && Path.GetExtension(first).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return Path.GetFileNameWithoutExtension(first);
        var dir = new DirectoryInfo(Directory.Exists(first) ? first : Path.GetDirectoryName(first)!);
        // Walks up past generic output folders, e.g. MyBoard/gerbers/fab gives "MyBoard"; it stops
        // at the root, whose Parent is null.
        while (dir.Parent != null && Regex.IsMatch(dir.Name, @"^(gerbers?|outputs?|fab|fabrication|cam|production|manufacturing|plots?|gbr)$",
            RegexOptions.IgnoreCase))
            dir = dir.Parent;
        return dir.Name;
    }

    public static ImportResult Import(GerberSet set, string name = "Imported Gerber")
    {
        var project = new AntennaProject { Name = name, Description = "Imported from Gerber and drill files (copper, vias, outline)" };
        project.Feeds.Clear();
        var r = new ImportResult { Project = project };
        var warnings = r.Warnings;

        // Copper layers, outermost first, as Antenna orders them.
        var copperFiles = set.Files.Where(f => f.Role == GerberRole.Copper).OrderBy(f => f.Layer).ToList();
        if (copperFiles.Count == 0)
            throw new InvalidDataException("None of the files is a copper layer: set the role of the copper Gerber files.");
        // Names are given by position after sorting, so two files on one layer number would land
        // on different layers; they are rejected instead.
        var dup = copperFiles.GroupBy(f => f.Layer).FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
            throw new InvalidDataException($"Several files are copper layer {dup.Key}: {string.Join(", ", dup.Select(f => f.Name))}");
        // There are always at least two metal layers, so one copper file still gets a dielectric
        // and a Bottom; four files give Top, Inner1, Inner2, Bottom.
        int count = Math.Max(2, copperFiles.Count);
        var names = Enumerable.Range(0, count).Select(i => i == 0 ? "Top" : i == count - 1 ? "Bottom" : $"Inner{i}").ToList();
        if (copperFiles.Count == 1) warnings.Add("Only one copper layer: an empty Bottom layer is added under the dielectric");

        // Read every copper layer once, in parallel.
        var images = new GerberImage[copperFiles.Count];
        // Each task writes only its own slot of images, so no locking is needed.
        Parallel.For(0, copperFiles.Count,
            i => images[i] = GerberReader.Read(copperFiles[i].Text, true));
        var copper = new Dictionary<string, PathsD> (); // layer → copper (Gerber coordinates)
        for (int i = 0; i < copperFiles.Count; i++)
        {
            warnings.AddRange(images[i].Warnings.Select(w => copperFiles[i].Name + ": " + w));
            // A layer with no dark copper gets no entry, so no shapes are added for it later.
            if (images[i].Dark.Count > 0) copper[names[i]] = images[i].Dark;
            else warnings.Add(copperFiles[i].Name + " draws no copper");
        }

        // The holes: plated ones are vias; the rest are only drawn by the 3D.
        var vias = new List<(PointD p, double d, string from, string to)>();
        var viaCentres = new List<PointD>();
        var npth = new List<(PointD p, double d)>();
        int slots = 0;
        foreach (var f in set.Files.Where(f => f.Role is GerberRole.PlatedDrill or GerberRole.NonPlatedDrill))
        {
            var platedFile = f.Role == GerberRole.PlatedDrill;
            // FileFunction is "Plated,from,to" / "NonPlated,from,to" (1 = topmost copper); board layers are Top…Bottom.
            var fn = f.Function == null ? Match.Empty
                : Regex.Match(f.Function, @"^(?:Non)?Plated,(\d+),(\d+)");
            // Without a FileFunction span, a hole runs from Top to Bottom.
            int from = 0, to = count - 1;
            if (fn.Success)
            {
                // The file's layers count from 1 and are clamped to the stack: "Plated,1,4" on a
                // two-layer board gives Top to Bottom. A reversed span is swapped.
                from = Math.Clamp(int.Parse(fn.Groups[1].Value) - 1, 0, count - 1);
                to = Math.Clamp(int.Parse(fn.Groups[2].Value) - 1, 0, count - 1);
                if (from > to) (from, to) = (to, from);
            }
            List<(PointD at, double d, bool plated)> holes;
            if (f.IsExcellon)
            {
                var drill = ExcellonReader.Read(f.Text);
                slots += drill.Slots;
                warnings.AddRange(drill.Warnings.Select(w => f.Name + ": " + w));
                // A per-hole plated flag in the Excellon file wins over the file's role.
                holes = drill.Holes.Select(h => (h.At, h.Diameter, h.Plated ?? platedFile)).ToList();
            }
            else holes = GerberReader.Read(f.Text).Flashes.Select(h => (h.At, h.Diameter, platedFile)).ToList();
            foreach (var (centre, d, plated) in holes)
            {
                if (!plated) // drawn by the 3D, as a non-plated (NPTH) hole, never as a via
                {
                    npth.Add((centre, d));
                    continue;
                }
                vias.Add((centre, d, names[from], names[to]));
                viaCentres.Add(centre);
            }
        }
        if (slots > 0) warnings.Add($"{slots} slot(s) (routed or G85) were not imported");
        if (!set.Files.Any(f => f.Role == GerberRole.PlatedDrill))
            warnings.Add("No plated drill file: the board has no vias. Add the drill file if the antenna has ground vias.");

        Func<PointD, bool> onBoard = _ => true; // no panel yet, so everything counts

        // A panel of identical boards is told by its copper pads: the non-round ones, or all of them and the vias
        // when those are too few.
        var flashes = images.SelectMany(img => img.Flashes).Where(f => !f.Round).Select(f => (f.At, f.Diameter)).ToList();
        // With fewer than 10 non-round pads there is too little to find a repeat, so round pads
        // and vias are used as well.
        if (flashes.Count < 10)
            flashes = images.SelectMany(img => img.Flashes).Select(f => (f.At, f.Diameter))
                .Concat(vias.Select(v => (At: v.p, Diameter: v.d))).ToList();
        PathsD board;
        if (PanelDetector.Detect(flashes, copper.Values) is { } panel)
        {
            // Only the bottom-left board is imported.
            var (rect, columns, rows, columnPitch, rowPitch) = panel;
            // Left and top edges count and right and bottom do not, so a point on the line between
            // two boards belongs to only one.
            onBoard = p => p.x >= rect.left && p.x < rect.right && p.y >= rect.top && p.y < rect.bottom;
            var boardOnly = new PathsD { new PathD {
                new(rect.left, rect.top), new(rect.right, rect.top), new(rect.right, rect.bottom), new(rect.left, rect.bottom) } };
            foreach (var key in copper.Keys.ToList())
            {
                var part = PcbGeometry.Intersect(copper[key], boardOnly);
                // A layer with no copper inside the kept board is dropped.
                if (part.Count > 0) copper[key] = part; else copper.Remove(key);
            }
            vias.RemoveAll(v => !onBoard(v.p));
            viaCentres.RemoveAll(p => !onBoard(p));
            npth.RemoveAll(h => !onBoard(h.p));

            // In the outline files, a closed loop smaller than a mouse bite is one; thin lines mark the board's edge.
            var edge = new List<PointD>();
            var bites = new List<PointD>();
            foreach (var f in set.Files.Where(f => f.Role == GerberRole.Outline))
            {
                var image = GerberReader.Read(f.Text, false);
                for (int i = 0; i < image.Lines.Count; i++)
                {
                    var l = image.Lines[i];
                    var box = Clipper.GetBounds(new PathD(l));
                    var centre = new PointD((box.left + box.right) / 2, (box.top + box.bottom) / 2);
                    // A loop counts as closed when its ends are within 0.01, and as a mouse bite
                    // when it is under MaxMouseBite both ways.
                    if (Math.Abs(l[0].x - l[^1].x) < 0.01 && Math.Abs(l[0].y - l[^1].y) < 0.01
                        && box.Width < MaxMouseBite && box.Height < MaxMouseBite)
                    {
                        if (onBoard(centre)) bites.Add(centre);
                    }
                    else if (image.LineWidths[i] < MaxEdgeLineWidth) edge.AddRange(l.Where(onBoard));
                }
            }

            // A plated hole on a mouse bite has no board to land on.
            int onBites = vias.RemoveAll(v => bites.Any(b => Math.Abs(b.x - v.p.x) < 0.05 && Math.Abs(b.y - v.p.y) < 0.05));
            viaCentres.RemoveAll(p => bites.Any(b => Math.Abs(b.x - p.x) < 0.05 && Math.Abs(b.y - p.y) < 0.05));
            if (onBites > 0) warnings.Add($"{onBites} plated hole(s) on mouse bites of the panel were left out");

            // The board is the rectangle around its copper (without the pads of its holes), holes and mouse bites.
            var holeCentres = viaCentres.Concat(npth.Select(h => h.p)).ToList();
            // Pads flashed within 0.01 of a hole centre are cut out, 0.02 wider than the pad, so a
            // pad ring does not widen the rectangle. The hole centre itself is still added.
            var holePads = new PathsD(images.SelectMany(img => img.Flashes)
                .Where(fl => onBoard(fl.At) && holeCentres.Any(h => Math.Abs(h.x - fl.At.x) < 0.01 && Math.Abs(h.y - fl.At.y) < 0.01))
                .Select(fl => PcbGeometry.Rect(fl.At.x, fl.At.y, fl.Diameter + 0.02, fl.Diameter + 0.02, 0)));
            foreach (var paths in copper.Values)
                edge.AddRange((holePads.Count > 0 ? PcbGeometry.Difference(paths, holePads) : paths).SelectMany(p => p));
            edge.AddRange(holeCentres);
            edge.AddRange(bites);
            // Rectangle needs at least one point; the result never reaches past the panel cell.
            board = edge.Count >= 2 ? PcbGeometry.Intersect(new PathsD { Rectangle(edge) }, boardOnly) : new PathsD();
            var size = Clipper.GetBounds(board);
            warnings.Add($"The files hold a panel of {columns} × {rows} identical boards ({PcbGeometry.Num(columnPitch)} × {PcbGeometry.Num(rowPitch)} mm pitch): only the bottom-left one is imported. "
                + $"Its shape is taken as the rectangle around its copper, holes and outline marks, {PcbGeometry.Num(size.Width)} × {PcbGeometry.Num(size.Height)} mm: check it.");
        }
        else
        {
            var lines = new List<List<PointD>>();
            foreach (var f in set.Files.Where(f => f.Role == GerberRole.Outline))
            {
                var image = GerberReader.Read(f.Text, false);
                lines.AddRange(image.Lines);
                warnings.AddRange(image.Warnings.Select(w => f.Name + ": " + w));
            }
            // Lines that do not chain into a loop are counted and left out.
            var (outline, openLines) = PcbGeometry.ChainOutline(lines);
            board = PcbGeometry.BoardRegion(outline);
            if (board.Count > 0 && openLines > 0) warnings.Add($"{openLines} open line(s) in the outline file were left out");
            if (board.Count == 0)
            {
                board = PcbGeometry.FallbackBoard(lines, copper.Select(u => new CopperItem { Layer = u.Key, Paths = u.Value }), viaCentres);
                warnings.Add(board.Count > 0 ? PcbGeometry.FallbackBoardWarning(lines.Count > 0 ? "the outline file" : "any file (no outline file)", board) : "No board shape: the dielectric is missing");
            }
        }
        if (npth.Count > 0) warnings.Add($"{npth.Count} non-plated hole(s): shown in 3D, but not cut out of the dielectric in the simulation");

        // Copper is clipped before the bounds are taken, so the origin follows the board.
        PcbGeometry.ClipToBoard(copper, board, warnings);
        // Moved so the board corner is at (0,0); the Gerber's +y to the top is kept, so no mirroring.
        var bounds = Clipper.GetBounds(board.Count > 0 ? board
                : new PathsD(copper.Values.SelectMany(p => p)));
        // Clipper's top is the smallest y, so the origin is the lower-left corner. With no board
        // shape, the bounds of the copper are used.
        double ox = bounds.left, oy = bounds.top;
        PathsD at(PathsD p) => Clipper.TranslatePaths(p, -ox, -oy);
        warnings.Add($"Coordinates: x = Gerber x − {PcbGeometry.Num(ox)} mm, y = Gerber y − {PcbGeometry.Num(oy)} mm (board corner at 0, 0)");

        var dielectrics = set.Job?.Dielectrics(count);
        if (dielectrics == null)
        {
            double total = set.Job?.BoardThickness is double thickness and > 0 ? thickness : 1.6;
            // count is at least 2, so this never divides by zero; 1.6 mm over four layers gives
            // three layers of 0.5333 mm.
            double pitch = total / (count - 1);
            dielectrics = Enumerable.Repeat((pitch, 4.4, (double?)null, false), count - 1).ToList();
            warnings.Add($"Gerber files have no layer stack: {PcbGeometry.Num(total)} mm of FR-4 (εr 4.4, tanδ 0.02) split evenly between the copper layers. Set the real stackup.");
        }
        else
        {
            var missing = new List<string>();
            if (dielectrics.Any(d => !d.known)) missing.Add("εr (FR-4's 4.4 is used)");
            if (dielectrics.Any(d => d.lossTangent == null)) missing.Add("tanδ (0.02 is used)");
            warnings.Add("Stackup from the job file" + (missing.Count > 0 ? ", which does not give every " + string.Join(" or ", missing) : "") + ". Check it.");
        }
        project.Stackup.Clear();
        for (int i = 0; i < count; i++)
        {
            project.Stackup.Add(new StackLayer { Name = names[i], Kind = StackKind.Metal });
            // A dielectric follows metal layer i only when the list has an entry for it; with
            // count − 1 entries, Bottom gets none.
            if (i < dielectrics.Count)
                project.Stackup.Add(new StackLayer { Name = $"Dielectric{i + 1}", Kind = StackKind.Dielectric,
                    Thickness = PcbGeometry.Num(Math.Round(dielectrics[i].thickness, 4)),
                    EpsilonR = PcbGeometry.Num(Math.Round(dielectrics[i].epsilonR, 4)),
                    LossTangent = PcbGeometry.Num(Math.Round(dielectrics[i].lossTangent ?? 0.02, 5)) });
        }

        if (board.Count > 0) PcbGeometry.AddShapes(project, "Board", at(board), "Board");
        var shifted = new Dictionary<string, PathsD>(); // layer → copper (board coordinates)
        foreach (var l in names)
            if (copper.TryGetValue(l, out var paths))
            {
                shifted[l] = at(paths);
                PcbGeometry.AddShapes(project, l, shifted[l], l);
            }

        int viaIndex = 0;
        // Via positions are shifted by hand with the same ox, oy that at() uses.
        foreach (var v in vias)
            project.Vias.Add(new ViaDef { Name = $"Via{++viaIndex}",
                X = PcbGeometry.Num(v.p.x - ox), Y = PcbGeometry.Num(v.p.y - oy),
                FromLayer = v.from, ToLayer = v.to, Diameter = PcbGeometry.Num(v.d) });
        PcbGeometry.DropViasOutside(project, at(board), warnings);
        // Hole circles are passed in Gerber coordinates together with the offset.
        PcbGeometry.AddHoles(project, npth.Select(h => PcbGeometry.Circle(h.p.x, h.p.y, h.d / 2)), ox, oy);

        // Feeds: the RF connector pad, found by its pin name, its part (AE*/ANT*) or its net.
        var feedPads = new List<(string label, string layer, PointD position, int quality)>();
        bool hadNets = false;
        // How good a feed a pad is (0 best), or -1 if it is none.
        int padQuality(string? net, string? refdes, string? pad)
        {
            if (pad != null && PcbGeometry.IsFeedPadName(pad)) return 0;                   // named RF/FEED
            // An antenna part's ground pad is skipped, so its other pad is taken as the feed.
            if (refdes != null && Regex.IsMatch(refdes, @"^(AE|ANT)\d", RegexOptions.IgnoreCase)
                && !IsGround(net)) return 1;                                              // an antenna part's other pad
            // A leading '/' on a net name is removed before the name test.
            if (net is { } n && PcbGeometry.IsFeedPadName(n.TrimStart('/'))) return 2;     // an RF net
            return -1;
        }
        for (int i = 0; i < copperFiles.Count; i++)
            foreach (var f in images[i].Flashes)
                if (f.Net != null || f.RefDes != null) // pads and test points; vias and fiducials are not them
                {
                    // Pads on other boards of a panel neither count as feeds nor set hadNets.
                    if (!onBoard(f.At)) continue;
                    hadNets = true;
                    var label = (f.RefDes != null ? f.RefDes + "." + f.Pin : "pad") + (f.PinName != null ? " " + f.PinName : "")
                        + (f.Net != null ? " (net " + f.Net + ")" : "");
                    int q = padQuality(f.Net, f.RefDes, f.PinName ?? f.Pin);
                    if (q >= 0) feedPads.Add((label, names[i], f.At, q));
                }
        // Best first: a pad named RF/FEED, then an antenna part's other pad, then a pad on the RF net.
        if (feedPads.Count > 0)
        {
            // OrderBy is stable, so among equal qualities the order of the copper files, Top
            // first, is kept.
            var best = feedPads.OrderBy(p => p.quality).First();
            PcbGeometry.RegisterFeeds(r, feedPads.OrderBy(p => p.quality).Select(p => (p.label, p.layer, PcbGeometry.Snap(p.position.x - ox), PcbGeometry.Snap(p.position.y - oy))).ToList(),
                names, shifted, null);
            // Feed 0 is the best-ranked pad.
            r.PlaceFeed(0, warnings);
            // Only distinct labels of the best quality are compared; the warning names at most 8.
            var feedOffered = feedPads.Where(p => p.quality == best.quality).Select(p => p.label).Distinct().ToList();
            if (feedOffered.Count > 1) warnings.Add("Several feed-like pads (" + string.Join(", ", feedOffered.Take(8)) + "); the first one is used");
        }
        else warnings.Add(hadNets
            ? "No feed pad found (pin named ANT/RF/FEED, on an AE*/ANT* part, or on an ANT/RF net): add the feed port in 'Feeds & vias'"
            : "The Gerber files have no net or part attributes (X2), so the feed cannot be found: add the feed port in 'Feeds & vias'");

        project.Simulation = new SimulationSettings { FineResolution = 0.25, FarFieldGHz = 0 };
        return r;
    }

    private static PathD Rectangle(List<PointD> pts)
    {
        // Min and Max throw on an empty list; the only caller passes at least two points.
        double x0 = pts.Min(p => p.x), x1 = pts.Max(p => p.x), y0 = pts.Min(p => p.y), y1 = pts.Max(p => p.y);
        return new PathD { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };
    }

    /// <summary>A ground net name (GND, AGND, DGND, VSS, 0V).</summary>
    private static bool IsGround(string? net) => net != null
        && Regex.IsMatch(net, @"^/?(GND|AGND|DGND|VSS|0V)\b", RegexOptions.IgnoreCase);
}
