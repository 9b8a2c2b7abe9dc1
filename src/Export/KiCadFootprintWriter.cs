using System.Globalization;
using System.Text;
using AntennaCore.Geometry;

namespace AntennaCore.Export;

/// <summary>
/// Native KiCad footprint (format 20221018).  Metal layers map to <c>F.Cu</c> / <c>In1.Cu</c>…
/// / <c>B.Cu</c>; copper shapes are filled polygons.  Ground vias are plated through-holes
/// spanning all copper layers with mask openings both sides.
/// </summary>
public static class KiCadFootprintWriter
{
    public static string Write(EvaluatedModel model, string name, string description = "")
    {
        var g = ExportGeometry.From(model);
        string fname = ExportGeometry.SafeName(name);
        var sb = new StringBuilder();

        sb.AppendLine($"(footprint \"{Esc(fname)}\" (version 20221018) (generator pcb_antenna_designer)");
        sb.AppendLine("  (layer \"F.Cu\")");
        sb.AppendLine($"  (descr \"{Esc(string.IsNullOrWhiteSpace(description) ? "PCB antenna exported from Kestrel Design Suite (PCB Antenna Lab)" : description)}\")");
        sb.AppendLine("  (tags \"antenna IFA MIFA RF\")");
        sb.AppendLine("  (attr smd)");
        // The net tie lets pad 1 (feed) and pad 2 (ground) share copper without a clearance error;
        // it is emitted only when ground pads exist.
        if (model.Vias.Count > 0)
            sb.AppendLine("  (net_tie_pad_groups \"1, 2\")");

        // Reference and value labels beside the antenna extent.
        var bnd = model.AllBounds() ?? new Bounds(0, 0, 0, 0);
        // KiCad's y grows downward, so y is negated; the reference sits 1.5 mm above the extent
        // and the value 1.5 mm below.
        var tl = g.Local(new Point2(bnd.MinX, bnd.MaxY));   // y flipped on output
        var bl = g.Local(new Point2(bnd.MinX, bnd.MinY));
        sb.AppendLine($"  (fp_text reference \"ANT**\" (at {F(tl.X)} {F(-tl.Y - 1.5)}) (layer \"F.SilkS\")");
        sb.AppendLine("    (effects (font (size 1 1) (thickness 0.15)) (justify left)))");
        sb.AppendLine($"  (fp_text value \"{Esc(fname)}\" (at {F(bl.X)} {F(-bl.Y + 1.5)}) (layer \"F.Fab\")");
        sb.AppendLine("    (effects (font (size 1 1) (thickness 0.15)) (justify left)))");

        // Board outline on F.Fab.
        const double outlineWidth = 0.1;
        foreach (var shape in model.On("Board"))
            sb.AppendLine($"  {Poly(g, shape.Polygon, "F.Fab", fill: false, width: outlineWidth)}");

        // Copper.
        int nm = g.MetalCount;
        foreach (var l in model.MetalLayers)
        {
            // Inner metals map by index, e.g. metal 2 of 4 gives In2.Cu; only the last gives B.Cu.
            string layer = LayerName(l.MetalIndex, nm);
            foreach (var shape in model.On(l.Name))
                sb.AppendLine($"  {Poly(g, shape.Polygon, layer, fill: true)}");
        }

        // Feed pad: SMD on the metal nearest the feed Z.
        if (model.Feeds.Count > 0)
        {
            var fp = g.Local(model.Feeds[0].Start);
            string feedLayer = g.FeedMetalIndex == nm - 1 && nm > 1 ? "B.Cu" : "F.Cu";
            double fs = ExportGeometry.FeedPadSize;
            sb.AppendLine($"  (pad \"1\" smd rect (at {F(fp.X)} {F(-fp.Y)}) (size {F(fs)} {F(fs)}) (layers \"{feedLayer}\"))");
        }

        // Ground vias: plated through-holes on all copper layers.
        foreach (var v in model.Vias)
        {
            var vp = g.Local(v.Position);
            double pd = ExportGeometry.PadDiameter(v);
            // All ground vias share pad number 2, which places them on one net.
            sb.AppendLine($"  (pad \"2\" thru_hole circle (at {F(vp.X)} {F(-vp.Y)}) (size {F(pd)} {F(pd)}) (drill {F(ExportGeometry.Drill(v))}) (layers \"*.Cu\" \"*.Mask\"))");
        }

        sb.AppendLine(")");
        return sb.ToString();
    }

    /// <summary>KiCad copper layer name for metal index <paramref name="metalIndex"/> of <paramref name="metalCount"/>.</summary>
    public static string LayerName(int metalIndex, int metalCount)
        => metalIndex > 0 ? (metalIndex < metalCount - 1 ? $"In{metalIndex}.Cu" : "B.Cu") : "F.Cu";

    private static string Poly(ExportGeometry g, IReadOnlyList<Point2> pts, string layer, bool fill, double width = 0)
    {
        var sb = new StringBuilder("(fp_poly (pts");
        foreach (var p in pts.Select(g.Local))
            sb.Append($" (xy {F(p.X)} {F(-p.Y)})");
        sb.Append($") (stroke (width {F(width)}) (type solid)) (fill {(fill ? "solid" : "none")}) (layer \"{layer}\"))");
        return sb.ToString();
    }

    /// <summary>
    /// Backslash is escaped before the quote so the quote's added backslash is not doubled.
    /// </summary>
    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static string F(double v)
    {
        double r = Math.Round(v, 6);      // no "-0" / float-noise in the file
        if (Math.Abs(r) < 1e-9) r = 0;
        return r.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
