using System.IO;
using System.Reflection;

namespace AntennaCore.Model;

/// <summary>
/// Built-in starter projects. Each stores its geometry as math expressions referencing its own
/// parameter table, so the values can be looked up and changed independently.
/// </summary>
public static class Templates
{
    /// <summary>Loads an example from Templates/*.json; the files are the single source.</summary>
    private static AntennaProject FromFile(string file)
    {
        // The resource name is "Templates." plus the file name, so a file added to the list below
        // must also be embedded under that name or the factory throws FileNotFoundException when
        // picked.
        using var stream = typeof(Templates).Assembly.GetManifestResourceStream($"Templates.{file}")
            ?? throw new FileNotFoundException($"template file {file} is missing from the program");
        using var reader = new StreamReader(stream);
        // The whole file is read into memory before parsing; the stream and reader are disposed
        // once this returns.
        return AntennaProject.FromJson(reader.ReadToEnd());
    }

    /// <summary>
    /// TI DN007 design note (SWRU120), Figure 1-1 and Table 1-1: an inverted-F antenna for the
    /// 2.4 GHz band on 1 mm FR-4, fed by a 50 ohm microstrip. Every dimension from the table is a
    /// named parameter; derived values (block left edge, board width, ...) are expressions over
    /// them, so each can be looked up and changed. The cutouts left/right of the feed line without
    /// a table entry are dimensioned in the note&apos;s figure.
    /// </summary>
    public static AntennaProject TiDn007Ifa()
    {
        var p = new AntennaProject
        {
            Name = "TI DN007 IFA",
            Description = "TI DN007 (SWRU120) Figure 1-1 / Table 1-1 inverted-F antenna, CC2430DB, 1 mm FR-4. Dimensions in mm."
        };

        // Converts two corner expressions into the centre/size form a Rectangle needs, so x2 must
        // exceed x1 and y2 exceed y1 or the length or width goes negative. Each corner is wrapped
        // in parentheses so expressions such as "H1+W1-H4" keep their precedence.
        void Box(string name, string layer, string x1, string y1, string x2, string y2)
            => p.Shapes.Add(new ShapeDef
            {
                Name = name, Layer = layer, Kind = ShapeKind.Rectangle,
                X = $"(({x1})+({x2}))/2", Y = $"(({y1})+({y2}))/2",
                Length = $"({x2})-({x1})", Width = $"({y2})-({y1})"
            });

        // ---- Table 1-1 dimensions (mm) ----
        void P(string name, string expr, string desc)
            => p.Parameters.Add(new Parameter { Name = name, Expression = expr, Description = desc });

        P("H1", "5.70", "Ground edge to the bottom of the long arm");
        P("H2", "0.74", "Ground edge to the bottom bar (short legs)");
        P("H3", "1.29", "Bottom bar height");
        P("H4", "2.21", "Height of the thick left part of the arm");
        P("H5", "0.66", "Gap between bottom bar and block");
        P("H6", "1.21", "Block height");
        P("H7", "0.80", "Connector between block and thick arm part");
        P("H8", "1.80", "Block top to arm bottom");
        P("H9", "0.61", "Arm to board edge");
        P("W1", "1.21", "Long arm width");
        P("W2", "0.46", "Feed line width");
        P("L1", "25.58", "Total arm length");
        P("L2", "16.40", "Thin part of the arm");
        P("L3", "2.18", "Left bar width");
        P("L4", "4.80", "Left bar to block");
        P("L5", "1.00", "Block left edge to connector");
        P("L6", "1.00", "Connector width");
        P("L7", "3.20", "Block length");
        P("L8", "0.45", "Left ground edge to feed line");
        // ---- not in the table: margins and cutouts annotated in the note's figure ----
        P("XL", "1.5", "Board/ground margin left of the antenna (not in table)");
        P("XR", "27.0", "Board/ground right edge (not in table)");
        P("GR", "1.0", "Gap right of the feed line to the right ground (from figure)");
        P("GL", "30", "Ground plane length (not in table)");
        P("LEG1X", "6.8", "First short leg, left edge (from figure)");
        P("LEG1W", "1.35", "First short leg width (from figure)");
        P("LEG2X", "9.0", "Second short leg, left edge (from figure; ends at the block's right edge)");
        P("FEXT", "0.4", "Feed line extension below the ground edge, where the port sits");
        // ---- derived ----
        P("XB", "L3+L4", "Block left edge");
        P("XBR", "XB+L7", "Block right edge = left ground right edge");
        P("XF1", "XBR+L8", "Feed line left edge");
        // With the table values the block bottom is 5.70-1.80-1.21 = 2.69 mm.
        P("YBK", "H1-H8-H6", "Block bottom");
        // The feed top sits L8 below the block bottom, so the bend rises L8 while it runs L8 in x,
        // from XBR to XF1, which gives the 45 degree angle.
        P("YF", "YBK-L8", "Top of the vertical feed line (45 degree bend)");

        p.Stackup = AntennaProject.TwoLayerStackup("1.0", "4.4", "0.02");

        // Figure geometry, y up from ground edge = 0.
        Box("Board", "Board", "-XL", "-GL", "XR", "H1+W1+H9");
        Box("Arm", "Top", "0", "H1", "L1", "H1+W1");
        Box("ArmThick", "Top", "0", "H1+W1-H4", "L1-L2", "H1+W1");
        Box("LeftBar", "Top", "0", "H2", "L3", "H1+W1");
        Box("BottomBar", "Top", "0", "H2", "XBR", "H2+H3");
        Box("Block", "Top", "XB", "YBK", "XBR", "H1-H8");
        Box("Connector", "Top", "XB+L5", "H1-H8", "XB+L5+L6", "H1+W1-H4");
        Box("ShortLeg1", "Top", "LEG1X", "0", "LEG1X+LEG1W", "H2");
        Box("ShortLeg2", "Top", "LEG2X", "0", "XBR", "H2");
        // Feed line with the 45 degree bend: the note draws it clipped below the block's right edge.
        p.Shapes.Add(new ShapeDef
        {
            Name = "FeedBend", Layer = "Top", Kind = ShapeKind.Polygon,
            Points = "XBR, YBK; XF1, YF; XF1+W2, YF; XBR, YBK+W2"
        });
        Box("FeedLine", "Top", "XF1", "-FEXT", "XF1+W2", "YF");
        // The top ground stops at XBR and starts again GR past the feed line's right edge, which
        // leaves the cutouts on either side of the feed line.
        Box("GndTopLeft", "Top", "-XL", "-GL", "XBR", "0");
        Box("GndTopRight", "Top", "XF1+W2+GR", "-GL", "XR", "0");
        Box("GndBottom", "Bottom", "-XL", "-GL", "XR", "0");

        // The port spans the gap between the left ground's edge (XBR) and the feed line's left
        // edge (XF1), level with the middle of the FEXT extension below the ground edge.
        p.Feeds.Add(new FeedDef
        {
            Name = "Feed", Mode = FeedMode.InPlane, Layer = "Top",
            X = "XBR", Y = "-FEXT/2", X2 = "XF1", Y2 = "-FEXT/2"
        });
        // Stitching vias along the upper ground edge at the -1, 1, 3, 5, 7, 9, 13.5, 16, 18.5,
        // 21, 23.5 and 26 mm stations, 0.3 mm diameter, 0.6 mm below the edge.
        int v = 1;
        // The stations jump from 9 to 13.5 mm, which leaves a gap in the vias around the feed line
        // near x = 10.2-11.1 mm; the numbering runs on through both loops.
        foreach (string sx in new[] { "-1", "1", "3", "5", "7", "9" })
            p.Vias.Add(new ViaDef { Name = $"Stitch{v++}", X = sx, Y = "-0.6", Diameter = "0.3" });
        foreach (string sx in new[] { "13.5", "16", "18.5", "21", "23.5", "26" })
            p.Vias.Add(new ViaDef { Name = $"Stitch{v++}", X = sx, Y = "-0.6", Diameter = "0.3" });

        p.Simulation = new SimulationSettings
        {
            // The note targets the 2.4 GHz Wi-Fi band; sweep it with margin.
            FStartGHz = 2.0, FStopGHz = 3.0, FineResolution = 0.15, MinResolution = 0.04,
            FarFieldGHz = 2.45
        };
        return p;
    }

    /// <summary>
    /// TI AN043 design note (SWRA117), Figure 3 and Table 1: a meandered inverted-F antenna for the
    /// 2.4 GHz band on the CC2511 USB dongle (1.6 mm FR-4). Vertical board orientation, ground edge
    /// at the bottom. All dimensions from the table are named parameters; derived values are
    /// expressions over them.
    /// </summary>
    public static AntennaProject TiAn043Mifa()
    {
        var p = new AntennaProject
        {
            Name = "TI AN043 MIFA",
            Description = "TI AN043 (SWRA117) Figure 3 / Table 1 meandered IFA, CC2511 USB dongle. Dimensions in mm."
        };

        void Box(string name, string layer, string x1, string y1, string x2, string y2)
            => p.Shapes.Add(new ShapeDef
            {
                Name = name, Layer = layer, Kind = ShapeKind.Rectangle,
                X = $"(({x1})+({x2}))/2", Y = $"(({y1})+({y2}))/2",
                Length = $"({x2})-({x1})", Width = $"({y2})-({y1})"
            });

        // ---- Table 1 dimensions (mm) ----
        void P(string name, string expr, string desc)
            => p.Parameters.Add(new Parameter { Name = name, Expression = expr, Description = desc });

        P("L1", "3.94", "Last leg (tip) length");
        P("L2", "2.70", "Upper meander segment length");
        P("L3", "5.00", "Top arm length");
        P("L4", "2.64", "Meander leg length");
        P("L5", "2.00", "Gap inside the lower meander turns");
        P("L6", "4.90", "Feed element length (ground edge to top arm)");
        P("W1", "0.90", "Shorting element width");
        P("W2", "0.50", "Trace width");
        P("D1", "0.50", "Board edge to shorting element");
        P("D2", "0.30", "Top arm to board edge");
        P("D3", "0.30", "Last leg to board edge");
        P("D4", "0.50", "Shorting element overlap into the ground area (via)");
        P("D5", "1.40", "Gap between shorting and feed element");
        P("D6", "1.70", "Gap between feed element and first leg");
        // ---- not in the table: layout values annotated in the figure ----
        P("BWD", "D1+L3+2*L5+2*L2+D3", "Board width (15.2 mm)");
        // 4.90+0.50+0.30 = 5.7 mm.
        P("HA", "L6+W2+D2", "Antenna area height above the ground edge (5.7 mm)");
        P("GL", "30", "Ground plane length (not in figure)");
        P("DV", "0.3", "Shorting via diameter (not in figure)");
        // ---- derived ----
        P("XF", "D1+W1+D5+W2/2", "Feed element centre");
        // 4.90-2.64 = 2.26 mm, which is where the meander legs end at the bottom.
        P("YB", "L6-L4", "Bottom of the lower meander segments");
        P("XA", "D1+L3", "Right edge of the top arm / first leg");

        p.Stackup = AntennaProject.TwoLayerStackup("1.6", "4.4", "0.02");

        // Figure geometry, y up from the ground edge = 0; the feed sits below it at y < 0.
        Box("Board", "Board", "0", "-GL", "BWD", "HA");
        Box("Ground", "Bottom", "0", "-GL", "BWD", "0");

        // Shorting element: reaches from D4 inside the ground area (the via) up to the top arm.
        Box("ShortElement", "Top", "D1", "-D4", "D1+W1", "L6+W2");
        // Feed element: in line with the shorting one, separated by D5.
        Box("FeedElement", "Top", "XF-W2/2", "-D4", "XF+W2/2", "L6");
        // Top arm, legs, lower and upper meander segments and tip.
        Box("TopArm", "Top", "D1", "L6", "XA", "L6+W2");
        Box("Leg1", "Top", "XA-W2", "YB", "XA", "L6+W2");
        Box("Bottom1", "Top", "XA-W2", "YB", "XA+L5+W2", "YB+W2");
        Box("Leg2", "Top", "XA+L5", "YB", "XA+L5+W2", "L6+W2");
        Box("Top2", "Top", "XA+L5", "L6", "XA+L5+L2", "L6+W2");
        Box("Leg3", "Top", "XA+L5+L2-W2", "YB", "XA+L5+L2", "L6+W2");
        Box("Bottom2", "Top", "XA+L5+L2-W2", "YB", "XA+2*L5+L2+W2", "YB+W2");
        Box("Leg4", "Top", "XA+2*L5+L2", "YB", "XA+2*L5+L2+W2", "L6+W2");
        Box("Top3", "Top", "XA+2*L5+L2", "L6", "XA+2*L5+2*L2", "L6+W2");
        // The tip reaches down to L6-L1 = 0.96 mm, below the other legs' bottom at YB.
        Box("Tip", "Top", "XA+2*L5+2*L2-W2", "L6-L1", "XA+2*L5+2*L2", "L6+W2");

        // Vertical port from the feed element on the top layer down to the bottom ground.
        p.Feeds.Add(new FeedDef
        {
            Name = "Feed", Mode = FeedMode.Vertical, X = "XF", Y = "-D4/2",
            Layer = "Top", ToLayer = "Bottom"
        });
        // The via sits in the middle of the shorting element's overlap into the ground area, at
        // the same y as the feed.
        p.Vias.Add(new ViaDef { Name = "ShortingVia", X = "D1+W1/2", Y = "-D4/2", Diameter = "DV" });

        p.Simulation = new SimulationSettings
        {
            FStartGHz = 2.0, FStopGHz = 3.0, FineResolution = 0.15, MinResolution = 0.04,
            FarFieldGHz = 2.45
        };
        return p;
    }

    /// <summary>
    /// A meandered inverted-F antenna with a coplanar-waveguide feed and a shorting arm grounded
    /// by a via; all dimensions are expressions in named parameters. Drawn vertically (ground edge
    /// at the bottom); the mil drawing is mapped to this mm editor's y-up grid.
    /// </summary>
    public static AntennaProject ReferenceMifa()
    {
        var p = new AntennaProject
        {
            Name = "Reference MIFA",
            Description = "Mil-dimensioned 2.4 GHz meandered IFA with CPW feed and shorting via (all values in mils)."
        };

        // Here the corners are in mils and are scaled by the MIL parameter, so every shape
        // expression must keep the "*MIL" factor.
        void Box(string name, string layer, string x1, string y1, string x2, string y2)
            => p.Shapes.Add(new ShapeDef
            {
                Name = name, Layer = layer, Kind = ShapeKind.Rectangle,
                X = $"(({x1})+({x2}))/2*MIL", Y = $"(({y1})+({y2}))/2*MIL",
                Length = $"(({x2})-({x1}))*MIL", Width = $"(({y2})-({y1}))*MIL"
            });

        void P(string name, string expr, string desc)
            => p.Parameters.Add(new Parameter { Name = name, Expression = expr, Description = desc });

        // ---- the drawing's dimensions ----
        p.Parameters.Add(new Parameter { Name = "MIL", Expression = "0.0254", Description = "mm per mil" });
        foreach ((string name, string expr, string desc) in new[]
        {
            ("T", "20", "Trace width (mil)"),
            ("A", "65", "Meander segment length (mil)"),
            ("S", "25", "Meander gap (mil)"),
            ("H", "280", "Antenna height above the ground edge (mil)"),
            ("M", "150", "Meander leg length (mil)"),
            ("TIP", "165", "Tip length (mil)"),
            ("LS", "273", "Shorting arm length (mil)"),
            ("YS", "30", "Shorting arm gap above the ground edge (mil)"),
            ("GX", "60", "Bottom ground extension above the ground edge (mil)"),
            ("W", "60", "CPW feed width (mil, not in drawing)"),
            ("G", "12", "CPW gap (mil)"),
            ("TL", "40", "Feed taper length (mil)"),
            ("LF", "100", "Feed line length below the taper (mil)"),
            ("DV", "15", "Via drill diameter (mil)"),
            ("X0", "118", "Left edge of the vertical element (mil)"),
            ("BW", "610", "Board width (mil)"),
            ("GH", "1000", "Ground plane height (mil, drawing says > 200)")
        })
            P(name, expr, desc);

        P("N", "6", "Number of meander folds (legs)");
        // With the drawing's values, (65+25)/2 = 45 mil.
        P("PM", "(A+S)/2", "Leg pitch, centre to centre (mil)");
        P("XF", "X0+T/2", "Feed centre (mil)");
        // With N = 6 this is 118+10+6*45 = 398 mil.
        P("XE", "X0+T/2+N*PM", "Centre of the last meander leg (mil)");
        // mod(N,2) moves the tip's row down by one leg length M when N is odd. With N = 6 the row
        // is 280-10 = 270 mil.
        P("YE", "H-T/2-M*mod(N,2)", "Row where the meander ends: top for even N, bottom for odd N (mil)");

        p.Stackup = AntennaProject.TwoLayerStackup("1.6", "4.4", "0.02");

        // Figure geometry, y up from the ground edge = 0.
        Box("Board", "Board", "0", "-GH", "BW", "H+30");
        Box("Element", "Top", "X0", "0", "X0+T", "H");
        // The meander is one shape: N folds of leg length M hanging down from the top row at pitch PM.
        p.Shapes.Add(new ShapeDef
        {
            Name = "Meander", Layer = "Top", Kind = ShapeKind.Meander,
            X = "(X0+T/2)*MIL", Y = "(H-T/2)*MIL", Pitch = "PM*MIL", Length = "-M*MIL",
            Width = "T*MIL", Folds = "N"
        });
        // The tip runs TIP to the right from the last leg at row YE, so changing N moves it along
        // with the end of the meander.
        Box("Tip", "Top", "XE-T/2", "YE-T/2", "XE-T/2+TIP", "YE+T/2");
        // Shorting arm just above the ground edge, grounded by the via at its far end.
        Box("ShortArm", "Top", "X0", "YS", "X0+T+LS", "YS+T");
        // The taper narrows from the CPW width W at y = -TL to the trace width T at the ground
        // edge; the points are listed in order around its outline.
        p.Shapes.Add(new ShapeDef
        {
            Name = "FeedTaper", Layer = "Top", Kind = ShapeKind.Polygon,
            Points = "(XF-W/2)*MIL, -TL*MIL; (XF+W/2)*MIL, -TL*MIL; (XF+T/2)*MIL, 0; (XF-T/2)*MIL, 0"
        });
        Box("FeedLine", "Top", "XF-W/2", "-TL-LF", "XF+W/2", "-TL");
        // Top-layer ground around the CPW feed line with gap G, and the bottom ground plane.
        Box("GndTopLeft", "Top", "0", "-TL-LF-G", "XF-W/2-G", "0");
        Box("GndTopRight", "Top", "XF+W/2+G", "-TL-LF-G", "BW", "0");
        Box("GndTopBelow", "Top", "0", "-GH", "BW", "-TL-LF-G");
        Box("GndBottom", "Bottom", "0", "-GH", "BW", "0");
        // The bottom ground extends GX above the ground edge right of the feed.
        Box("GndBottomExt", "Bottom", "XF+W/2+G", "0", "BW", "GX");
        // The port crosses the CPW gap G below the end of the feed line, which closes it to
        // GndTopBelow.
        p.Feeds.Add(new FeedDef { Name = "Feed", Mode = FeedMode.InPlane, Layer = "Top",
            X = "XF*MIL", Y = "(-TL-LF)*MIL", X2 = "XF*MIL", Y2 = "(-TL-LF-G)*MIL" });
        p.Vias.Add(new ViaDef { Name = "ShortingPin", X = "(X0+T+LS-T/2)*MIL", Y = "(YS+T/2)*MIL", Diameter = "DV*MIL" });
        int i = 1;
        foreach (string sx in new[] { "15", "55" })
            p.Vias.Add(new ViaDef { Name = $"Stitch{i++}", X = sx + "*MIL", Y = "-15*MIL", Diameter = "DV*MIL" });
        // The nine vias start 30 mil right of the gap beside the feed and are spaced at 45 mil;
        // with the drawing's values the last one is at 180+30+8*45 = 570 mil, inside BW = 610.
        for (int k = 0; k < 9; k++)
            p.Vias.Add(new ViaDef { Name = $"Stitch{i++}", X = $"(XF+W/2+G+30+{k}*45)*MIL", Y = "-15*MIL", Diameter = "DV*MIL" });
        foreach (string sx in new[] { "15", "55" })
            p.Vias.Add(new ViaDef { Name = $"Stitch{i++}", X = sx + "*MIL", Y = "-60*MIL", Diameter = "DV*MIL" });
        // No increment is needed here, since this is the last via.
        p.Vias.Add(new ViaDef { Name = $"Stitch{i}", X = "(XF+W/2+G+30)*MIL", Y = "-60*MIL", Diameter = "DV*MIL" });

        p.Simulation = new SimulationSettings
        {
            FStartGHz = 2.0, FStopGHz = 3.0, FineResolution = 0.15, MinResolution = 0.04,
            FarFieldGHz = 2.45
        };
        return p;
    }

    /// <summary>
    /// An inverted-F antenna above the edge of a two-layer ground plane. A short stub connects
    /// the arm to the ground edge; the feed stub next to it is fed across a gap G above the
    /// ground edge.
    /// </summary>
    public static AntennaProject PrintedIfa()
    {
        var p = new AntennaProject
        {
            Name = "Printed IFA",
            Description = "Inverted-F antenna above a two-layer ground plane, fed across a gap in the top layer."
        };

        void P(string name, string expr, string desc)
            => p.Parameters.Add(new Parameter { Name = name, Expression = expr, Description = desc });

        P("BW", "30", "Board width (x)");
        P("GL", "40", "Ground length (y)");
        P("H", "4", "Arm height above ground edge");
        P("L", "17", "Radiating arm length");
        P("S", "3", "Short-to-feed spacing");
        P("W", "0.8", "Trace width");
        P("G", "0.5", "Feed gap");
        // These are centre positions measured from the board's centre line, not edge positions as
        // in the examples above.
        P("XS", "-BW/2+1.5", "Short stub x position");
        P("XF", "XS+S", "Feed stub x position");

        p.Stackup = AntennaProject.TwoLayerStackup("0.8", "4.4", "0.02");

        // Board spans y = -GL .. H+W+1; the ground edge is y = 0.
        R(p, "Board", "Board", "0", "(H+W+1-GL)/2", "BW", "GL+H+W+1");
        R(p, "GroundTop", "Top", "0", "-GL/2", "BW", "GL");
        R(p, "GroundBottom", "Bottom", "0", "-GL/2", "BW", "GL");
        // Vertical stubs rise from the ground edge; the horizontal arm tops the element.
        R(p, "Short", "Top", "XS", "(H+W)/2", "W", "H+W");
        R(p, "Arm", "Top", "XS-W/2+L/2", "H+W/2", "L", "W");
        // The feed stub starts at y = G, which leaves the gap between it and the ground edge where
        // the port sits.
        R(p, "FeedStub", "Top", "XF", "(G+H+W)/2", "W", "H+W-G");
        p.Feeds.Add(new FeedDef { Name = "Feed", Mode = FeedMode.InPlane, Layer = "Top",
            X = "XF", Y = "0", X2 = "XF", Y2 = "G" });
        foreach ((string sx, string sy, int n) in new (string, string, int)[]
        { ("XS", "-1", 1), ("XF+2", "-1", 2), ("BW/2-1", "-1", 3), ("-BW/2+1", "-GL+1", 4), ("BW/2-1", "-GL+1", 5) })
            p.Vias.Add(new ViaDef { Name = $"GndVia{n}", X = sx, Y = sy });

        p.Simulation = new SimulationSettings { FStartGHz = 1.8, FStopGHz = 3.2, FineResolution = 0.4, FarFieldGHz = 2.45 };
        return p;
    }

    /// <summary>
    /// Unlike Box, this takes a centre and size, not corner coordinates.
    /// </summary>
    private static void R(AntennaProject p, string name, string layer, string x, string y, string l, string w)
        => p.Shapes.Add(new ShapeDef { Name = name, Layer = layer, Kind = ShapeKind.Rectangle, X = x, Y = y, Length = l, Width = w });

    /// <summary>
    /// Every built-in example as a menu entry: display name, stable id and a factory.
    /// </summary>
    public static IReadOnlyList<(string Name, string Id, Func<AntennaProject> Make)> All { get; } =
    [
        ("Printed IFA (2.4 GHz)", "printed_ifa", PrintedIfa),
        ("Printed monopole (2.4 GHz)", "monopole_2450", () => FromFile("monopole_2450.json")),
        ("IFA with 5 GHz branch (2.4 GHz tuned)", "dualband_ifa_wifi", () => FromFile("dualband_ifa_wifi.json")),
        ("Stacked double-T monopole (Wi-Fi 2.4 / 5.2 GHz)", "double_t_wifi", () => FromFile("double_t_wifi.json")),
        ("Meandered monopole (868 MHz)", "meander_monopole_868", () => FromFile("meander_monopole_868.json")),
        ("Bow-tie (UWB 3-10 GHz)", "bowtie_uwb", () => FromFile("bowtie_uwb.json")),
        ("Rectangular patch (2.45 GHz, probe-fed)", "patch_2450", () => FromFile("patch_2450.json")),
        ("Reference MIFA, mil drawing (2.4 GHz)", "reference_mifa", ReferenceMifa),
        ("TI AN043 MIFA, CC2511 dongle (2.4 GHz)", "ti_an043_mifa", TiAn043Mifa),
        ("TI DN007 IFA, CC2430DB (2.4 GHz)", "ti_dn007_ifa", TiDn007Ifa),
        ("TI DN023 IFA (868 / 915 MHz)", "ti_dn023_ifa_868", () => FromFile("ti_dn023_ifa_868.json")),
        ("TI DN034 Yagi (2.4 GHz, directional)", "ti_dn034_yagi", () => FromFile("ti_dn034_yagi.json")),
        ("Silicon Labs AN1088 IFA (2.4 GHz, 0.8 mm board)", "silabs_an1088_ifa_08mm", () => FromFile("silabs_an1088_ifa_08mm.json")),
        ("Silicon Labs AN1088 IFA (2.4 GHz, 1.6 mm board)", "silabs_an1088_ifa_62mil", () => FromFile("silabs_an1088_ifa_62mil.json")),
        ("CC-Antenna-DK #5, L-shaped monopole (868 MHz)", "dk_5_l_monopole_868", () => FromFile("dk_5_l_monopole_868.json")),
        ("CC-Antenna-DK #6, meander monopole (868 / 2440 MHz)", "dk_6_meander_868_2440", () => FromFile("dk_6_meander_868_2440.json")),
        ("CC-Antenna-DK #10, small L-shaped monopole (868 MHz)", "dk_10_small_l_monopole_868", () => FromFile("dk_10_small_l_monopole_868.json")),
    ];
}
