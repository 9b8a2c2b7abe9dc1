/*
 * Builds an Eagle XML library document from an evaluated antenna model, with every coordinate
 * shifted by ExportGeometry so the first feed's start point becomes the origin. Write assembles
 * one package (board outline wires, a copper rectangle or polygon per metal shape, a FEED SMD pad,
 * one round through pad per via, and NAME/VALUE text), one ANTENNA symbol, and one deviceset whose
 * connects tie the symbol pins to those pad names. LayerNumber maps metal indices to Eagle layer
 * numbers, and every layer number used is gathered in usedLayers for the layers element. A formats
 * every numeric attribute.
 */
using System.Globalization;
using System.Xml.Linq;
using AntennaCore.Geometry;

namespace AntennaCore.Export;

/// <summary>
/// Eagle 9.6 <c>.lbr</c> library with a single package, symbol and deviceset that together
/// reproduce the antenna footprint: one rectangle or polygon per metal shape, one round pad
/// per ground via, and a 0.5 mm feed pad.
/// </summary>
public static class EagleLibraryWriter
{
    /// <summary>
    /// Stroke width in mm for copper polygon outlines.
    /// </summary>
    public const double PolygonWidth = 0.0254; // 1 mil

    /// <summary>
    /// Returns the document without saving it; name is sanitised and upper-cased for both package
    /// and deviceset, and a blank description falls back to fixed texts.
    /// </summary>
    public static XDocument Write(EvaluatedModel model, string name, string description = "")
    {
        // Local subtracts the first feed's Start, or nothing when there are no feeds, so the FEED
        // pad always lands at 0,0.
        var g = ExportGeometry.From(model);
        string n = ExportGeometry.SafeName(name, upper: true);
        // Counts every metal layer, even empty ones, because LayerNumber picks Bottom by comparing
        // an index with this count.
        int nm = g.MetalCount;
        // Both the GND symbol pin and its connect depend on this flag, matching the pads, which
        // exist only when Vias is non-empty.
        bool hasVias = model.Vias.Count > 0;

        var pkg = new XElement("package",
            new XAttribute("name", n),
            new XElement("description", string.IsNullOrWhiteSpace(description)
                ? "PCB antenna exported from Kestrel Design Suite (PCB Antenna Lab)"
                : description));

        // --- board outline: wires on tDocu (lengths in mm).
        foreach (var shape in model.On("Board"))
            foreach (var (a, b) in Edges(shape.Polygon))
            {
                // Coordinates are written without mirroring y, unlike the KiCad writer.
                var la = g.Local(a); var lb = g.Local(b);
                pkg.Add(new XElement("wire", A("x1", la.X), A("y1", la.Y), A("x2", lb.X), A("y2", lb.Y),
                                     A("width", 0.1), new XAttribute("layer", 51)));
            }

        // --- copper ---
        var usedLayers = new SortedSet<int> { 1, 16, 25, 27, 51, 94, 95, 96 }; // Top/Bottom + tNames/tValues/tDocu + symbols/names/values
        // The SortedSet drops repeats, so a layer number already in the set (1 or 16) is listed
        // once, in ascending order.
        foreach (var l in model.MetalLayers)
        {
            // Example with four metals: indices 0, 1, 2, 3 map to 1, 2, 3, 16; from index 14
            // upward, inner metals are clamped to 15.
            int li = LayerNumber(l.MetalIndex, nm);
            usedLayers.Add(li);
            foreach (var shape in model.On(l.Name))
            {
                if (shape.IsAxisRect)
                {
                    // Local is a pure translation, so the min and max corners keep their order.
                    var r = shape.Bounds; var a = g.Local(new Point2(r.MinX, r.MinY)); var b = g.Local(new Point2(r.MaxX, r.MaxY));
                    pkg.Add(new XElement("rectangle", A("x1", a.X), A("y1", a.Y), A("x2", b.X), A("y2", b.Y), new XAttribute("layer", li)));
                }
                else
                {
                    var poly = new XElement("polygon", A("width", PolygonWidth), new XAttribute("layer", li));
                    // Each polygon point becomes one vertex, in the shape's own order.
                    foreach (var v in shape.Polygon.Select(g.Local))
                        poly.Add(new XElement("vertex", A("x", v.X), A("y", v.Y)));
                    pkg.Add(poly);
                }
            }
        }

        // --- pads: feed first (SMD on the feed's metal), then one round pad per via ---
        if (model.Feeds.Count > 0)
        {
            var fp = g.Local(model.Feeds[0].Start);
            // Bottom (16) only when the feed sits on the last of several metals; with a single
            // metal, index 0 equals nm - 1, and the nm > 1 test keeps the pad on Top. Inner-layer
            // feeds also go to Top.
            int lay = g.FeedMetalIndex == nm - 1 && nm > 1 ? 16 : 1;
            pkg.Add(new XElement("smd",
                new XAttribute("name", "FEED"),
                A("x", fp.X), A("y", fp.Y), A("dx", ExportGeometry.FeedPadSize), A("dy", ExportGeometry.FeedPadSize),
                new XAttribute("layer", lay)));
        }
        var padNames = new List<string>();
        for (int i = 0; i < model.Vias.Count; i++)
        {
            var v = model.Vias[i];
            var p = g.Local(v.Position);
            // One via gives the pad name GND; three give GND1, GND2 and GND3.
            string pn = model.Vias.Count == 1 ? "GND" : $"GND{i + 1}";
            padNames.Add(pn);
            // Drill is the via diameter, or 0.3 when it is not positive, and the pad diameter adds
            // 0.3, so a 0.4 mm via gives drill 0.4 and diameter 0.7.
            pkg.Add(new XElement("pad",
                new XAttribute("name", pn),
                A("x", p.X), A("y", p.Y),
                A("drill", ExportGeometry.Drill(v)), A("diameter", ExportGeometry.PadDiameter(v)),
                new XAttribute("shape", "round")));
        }

        // --- NAME / VALUE labels ---
        var ext = model.AllBounds() ?? new Bounds(0, 0, 0, 0);
        // With no shapes the bounds collapse to 0,0; NAME goes 0.5 mm above the top-left corner
        // and VALUE 1.8 mm below the bottom-left one.
        var tl = g.Local(new Point2(ext.MinX, ext.MaxY));
        var bl = g.Local(new Point2(ext.MinX, ext.MinY));
        pkg.Add(new XElement("text", A("x", tl.X), A("y", tl.Y + 0.5), A("size", 1.27), new XAttribute("layer", 25), ">NAME"));
        pkg.Add(new XElement("text", A("x", bl.X), A("y", bl.Y - 1.8), A("size", 1.27), new XAttribute("layer", 27), ">VALUE"));

        // --- symbol: antenna glyph with a FEED pin, plus a GND pin when there are vias ---
        var sym = new XElement("symbol", new XAttribute("name", "ANTENNA"),
            Wire(0, 0, 0, 5.08, layer: 94), Wire(0, 5.08, -2.54, 7.62, layer: 94),
            Wire(0, 5.08, 2.54, 7.62, layer: 94), Wire(-2.54, 7.62, 2.54, 7.62, layer: 94),
            new XElement("pin", new XAttribute("name", "FEED"), A("x", 0), A("y", -2.54),
                new XAttribute("visible", "pin"), new XAttribute("length", "short"), new XAttribute("direction", "pas"), new XAttribute("rot", "R90")),
            new XElement("text", A("x", 3.81), A("y", 5.08), A("size", 1.778), new XAttribute("layer", 95), ">NAME"),
            new XElement("text", A("x", 3.81), A("y", 2.54), A("size", 1.778), new XAttribute("layer", 96), ">VALUE"));
        if (hasVias)
        {
            // The wire links the glyph base at 0,0 to x 5.08, above the GND pin, which is placed
            // like FEED but offset by 5.08.
            sym.Add(Wire(0, 0, 5.08, 0, layer: 94));
            sym.Add(new XElement("pin", new XAttribute("name", "GND"), A("x", 5.08), A("y", -2.54),
                new XAttribute("visible", "pin"), new XAttribute("length", "short"), new XAttribute("direction", "pas"), new XAttribute("rot", "R90")));
        }

        // --- device: pins wired to pads ---
        var connects = new XElement("connects");
        // Connects name only pads that exist; a model with no feeds and no vias leaves connects
        // empty.
        if (model.Feeds.Count > 0)
            connects.Add(new XElement("connect", new XAttribute("gate", "G$1"), new XAttribute("pin", "FEED"), new XAttribute("pad", "FEED")));
        if (hasVias)
            connects.Add(new XElement("connect", new XAttribute("gate", "G$1"), new XAttribute("pin", "GND"), new XAttribute("pad", string.Join(" ", padNames))));

        // The device refers to the package by the same name n, so both must stay equal.
        var devset = new XElement("deviceset", new XAttribute("name", n), new XAttribute("prefix", "ANT"),
            new XElement("description", string.IsNullOrWhiteSpace(description) ? "PCB antenna" : description),
            new XElement("gates", new XElement("gate", new XAttribute("name", "G$1"), new XAttribute("symbol", "ANTENNA"), A("x", 0), A("y", 0))),
            new XElement("devices", new XElement("device", new XAttribute("name", ""), new XAttribute("package", n),
                connects, new XElement("technologies", new XElement("technology", new XAttribute("name", ""))))));

        // --- layer list ---
        var layers = new XElement("layers", usedLayers.Select(LayerElement));

        var drawing = new XElement("drawing",
            new XElement("settings",
                new XElement("setting", new XAttribute("alwaysvectorfont", "no")),
                new XElement("setting", new XAttribute("verticaltext", "up"))),
            new XElement("grid", new XAttribute("distance", "0.1"), new XAttribute("unitdist", "mm"), new XAttribute("unit", "mm"),
                new XAttribute("style", "lines"), new XAttribute("multiple", 1), new XAttribute("display", "no"),
                new XAttribute("altdistance", "0.01"), new XAttribute("altunitdist", "mm"), new XAttribute("altunit", "mm")),
            layers,
            new XElement("library",
                new XElement("description", "PCB antennas exported from Kestrel Design Suite (PCB Antenna Lab)"),
                new XElement("packages", pkg),
                new XElement("symbols", sym),
                new XElement("devicesets", devset)));

        return new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XDocumentType("eagle", null, "eagle.dtd", null),
            new XElement("eagle", new XAttribute("version", "9.6.2"), drawing));
    }

    /// <summary>Eagle layer number: first metal 1 (Top), inner metals 2..15, last metal 16 (Bottom).</summary>
    public static int LayerNumber(int metalIndex, int metalCount)
        => metalIndex > 0 ? (metalIndex < metalCount - 1 ? Math.Min(15, metalIndex + 1) : 16) : 1;

    /// <summary>
    /// Pairs each vertex with the next and wraps the last back to the first, so four points give
    /// four edges; an empty list gives none.
    /// </summary>
    private static IEnumerable<(Point2 A, Point2 B)> Edges(IReadOnlyList<Point2> pts)
        => pts.Select((p, i) => (p, pts[(i + 1) % pts.Count]));

    /// <summary>
    /// Symbol wires share a fixed 0.254 mm width.
    /// </summary>
    private static XElement Wire(double x1, double y1, double x2, double y2, int layer)
        => new("wire", A("x1", x1), A("y1", y1), A("x2", x2), A("y2", y2), A("width", 0.254), new XAttribute("layer", layer));

    /// <summary>Eagle layer (name, color); unknown layers get color 7.</summary>
    private static XElement LayerElement(int n)
    {
        // Inner route layers alternate colours by parity; numbers not listed become Layer{n} with
        // colour 7.
        var (name, color) = n switch
        {
            1 => ("Top", 4), 16 => ("Bottom", 1),
            >= 2 and <= 15 => ($"Route{n}", n % 2 == 0 ? 1 : 4),
            25 => ("tNames", 7), 27 => ("tValues", 7), 51 => ("tDocu", 7),
            94 => ("Symbols", 4), 95 => ("Names", 7), 96 => ("Values", 7),
            _ => ($"Layer{n}", 7)
        };
        return new XElement("layer",
            new XAttribute("number", n), new XAttribute("name", name), new XAttribute("color", color),
            new XAttribute("fill", 1), new XAttribute("visible", "yes"), new XAttribute("active", "yes"));
    }

    private static XAttribute A(string name, double v)
    {
        // Rounds to 6 decimals and clamps tiny results to 0, so -0.0000001 prints as "0"; the
        // invariant culture keeps a dot as the decimal separator.
        double r = Math.Round(v, 6);
        if (Math.Abs(r) < 1e-9) r = 0;
        return new XAttribute(name, r.ToString("0.######", CultureInfo.InvariantCulture));
    }
}
