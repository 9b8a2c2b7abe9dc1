/*
 * Builds the openEMS XML model from an evaluated antenna model, a mesh and simulation settings.
 * Build walks the volumes, the board dielectrics, the metal layers, the vias and then the ports,
 * and may add far-field and surface-current dump boxes. One running ID counter is shared through
 * all of these, and passed by ref to the dump-box helpers, so every property gets its own
 * sequential ID. PortLine must run before SnapPort, which places the port ends on mesh lines.
 * Every number passes through F, which rounds small values to the mesh and always formats with a
 * dot as the decimal separator.
 */
using System.Globalization;
using System.Xml.Linq;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.OpenEms;

/// <summary>Writer for the openEMS XML model: the FDTD settings, materials, ports, probes and the
/// optional far-field and surface-current dump boxes.</summary>
public static class OpenEmsModelWriter
{
    public const string ModelFileName = "antenna.xml";

    /// <summary>Voltage probe for port n (1-based).</summary>
    public static string VoltageProbeName(int port) => $"port_ut_{port}";

    /// <summary>Current probe for port n (1-based).</summary>
    public static string CurrentProbeName(int port) => $"port_it_{port}";

    /// <summary>Build the structure file, with the far-field dump box when requested and the
    /// requested surface-current planes. <paramref name="excitedPort"/> selects which port
    /// carries the 1 V Gaussian pulse; the others stay terminated for the S-matrix.</summary>
    public static XDocument Build(EvaluatedModel model, Mesh mesh, SimulationSettings sim, int excitedPort = 1)
    {
        // Example: FStartGHz 1 and FStopGHz 3 give f0 = 2e9 and fc = max(1e9, 1e9) = 1e9, so f_max
        // below becomes 3e9.
        var (f0, fc) = ExcitationBand(sim);
        var properties = new XElement("Properties");
        // Conductivity is taken at the centre frequency, kappa = ω·ε0·εr·tanδ, so the written loss
        // matches the loss tangent exactly at f0 only.
        double omega = 2 * Math.PI * f0;
        // Incremented for every material, lumped element, excitation, probe and dump box, which
        // keeps the IDs unique across the whole document.
        int materialId = 0;

        // Volumes: metal ones at priority 10, dielectric ones at priority 0
        foreach (var volume in model.Volumes)
        {
            bool isMetal = volume.Material == VolumeMaterial.Metal;
            // Computed for every volume, but only the dielectric branch below writes it.
            double kappa = omega * Constants.Eps0 * volume.EpsilonR * volume.LossTangent;
            var material = isMetal
                ? new XElement("Metal", new XAttribute("ID", materialId++), new XAttribute("Name", "volume_" + volume.Name), Fill(150, 150, 160, 200))
                : new XElement("Material", new XAttribute("ID", materialId++), new XAttribute("Name", "volume_" + volume.Name), Fill(200, 190, 160, 70),
                    new XElement("Property", new XAttribute("Epsilon", F(volume.EpsilonR)), new XAttribute("Kappa", F(kappa))));

            // Metal at priority 10 overrides dielectric at 0 where boxes overlap, and ports sit at
            // 5, between the two.
            int priority = isMetal ? 10 : 0;
            material.Add(new XElement("Primitives", volume.Boxes.Select(b => Box(priority, b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxY, b.MaxZ))));
            properties.Add(material);
        }

        // Board shapes are extruded through each dielectric layer
        var boardShapes = model.On("Board").ToList();
        // Without any Board shapes no dielectric material is written at all, so substrate exists
        // only inside the board outline.
        if (boardShapes.Count > 0)
        {
            foreach (var dielectric in model.DielectricLayers)
            {
                double kappa = omega * Constants.Eps0 * dielectric.EpsilonR * dielectric.LossTangent;
                var material = new XElement("Material",
                    new XAttribute("ID", materialId++), new XAttribute("Name", "dielectric_" + dielectric.Name), Fill(30, 140, 60, 120),
                    new XElement("Property", new XAttribute("Epsilon", F(dielectric.EpsilonR)), new XAttribute("Kappa", F(kappa))));
                var primitives = new XElement("Primitives");
                foreach (var shape in boardShapes)
                {
                    // An axis-aligned rectangle becomes a box spanning ZBottom to ZTop, and any
                    // other outline becomes a LinPoly extruded upward from ZBottom by Thickness.
                    if (shape.IsAxisRect)
                    {
                        var bounds = shape.Bounds;
                        primitives.Add(Box(0, bounds.MinX, bounds.MinY, dielectric.ZBottom, bounds.MaxX, bounds.MaxY, dielectric.ZTop));
                    }
                    else
                        primitives.Add(LinPoly(0, shape.Polygon, dielectric.ZBottom, dielectric.Thickness));
                }
                material.Add(primitives);
                properties.Add(material);
            }
        }

        // One metal per metal layer, flat at the layer's elevation
        foreach (var layer in model.MetalLayers)
        {
            var shapes = model.On(layer.Name).ToList();
            // Empty layers are skipped before an ID is taken, so they leave no gap in the
            // numbering.
            if (shapes.Count == 0)
                continue;
            var (r, g, b) = MetalColor(layer.MetalIndex, model.MetalLayers.Count());
            var metal = new XElement("Metal", new XAttribute("ID", materialId++), new XAttribute("Name", "metal_" + layer.Name), Fill(r, g, b, 255));
            var primitives = new XElement("Primitives");
            foreach (var shape in shapes)
            {
                if (shape.IsAxisRect)
                {
                    var bounds = shape.Bounds;
                    // The box has zero thickness (both Z values are layer.Z), so the metal is
                    // modelled as a flat sheet.
                    primitives.Add(Box(10, bounds.MinX, bounds.MinY, layer.Z, bounds.MaxX, bounds.MaxY, layer.Z));
                }
                else
                    primitives.Add(Polygon(10, shape.Polygon, layer.Z));
            }
            metal.Add(primitives);
            properties.Add(metal);
        }

        // Via barrels, one box per via from Z1 to Z2
        if (model.Vias.Count > 0)
        {
            // All via barrels share this one metal property.
            var barrel = new XElement("Metal", new XAttribute("ID", materialId++), new XAttribute("Name", "vias"), Fill(20, 20, 20, 255));
            var primitives = new XElement("Primitives");
            foreach (var via in model.Vias)
            {
                // Each barrel is a square of side 2·HalfSide centred on the via position.
                double s = via.HalfSide;
                primitives.Add(Box(10, via.Position.X - s, via.Position.Y - s, via.Z1, via.Position.X + s, via.Position.Y + s, via.Z2));
            }
            barrel.Add(primitives);
            properties.Add(barrel);
        }

        // Ports: a lumped resistor per port snapped to grid lines, the excitation on the
        // excited port only, and a voltage and a current probe per port.
        for (int i = 0; i < model.Feeds.Count; i++)
        {
            // Port numbers are 1-based, so they match excitedPort and the probe names.
            int p = i + 1;
            var f = model.Feeds[i];
            var (start, stop, dir) = PortLine(f);
            var (p1, p2) = SnapPort(start, stop, dir, mesh);
            // After SnapPort the end p2 lies above p1 along dir whenever that axis has at least
            // two lines, so sign is normally +1.
            int sign = Math.Sign(p2[dir] - p1[dir]);

            // The resistor spans the snapped port box at priority 5 with R set to the feed
            // impedance, and it is written for every port, excited or not.
            properties.Add(new XElement("LumpedElement",
                new XAttribute("ID", materialId++), new XAttribute("Name", $"port_resist_{p}"),
                new XAttribute("Direction", dir), new XAttribute("Caps", 1),
                new XAttribute("R", F(f.Impedance)),
                new XElement("Primitives", Box(5, p1, p2))));

            // Only one port is driven, and the others remain plain resistors, so each run yields
            // one column of the S-matrix.
            if (p == excitedPort)
            {
                var excite = new double[3];
                // The excitation points against the port direction. With dir = 2 and sign +1 it is
                // written as "0,0,-1".
                excite[dir] = -1.0 * sign;
                properties.Add(new XElement("Excitation",
                    new XAttribute("ID", materialId++), new XAttribute("Name", $"port_excite_{p}"),
                    new XAttribute("Number", 0), new XAttribute("Type", 0),
                    new XAttribute("Frequency", 0), new XAttribute("Delay", 0),
                    new XAttribute("Excite", $"{F(excite[0])},{F(excite[1])},{F(excite[2])}"),
                    new XElement("Primitives", Box(5, p1, p2))));
            }

            // The voltage probe is a line through the port centre running from p1 to p2 along dir,
            // weighted by -sign to match the excitation polarity.
            var center = new double[3];
            for (int axis = 0; axis < 3; axis++)
                center[axis] = 0.5 * (p1[axis] + p2[axis]);
            var voltageLow = (double[])center.Clone();
            voltageLow[dir] = p1[dir];
            var voltageHigh = (double[])center.Clone();
            voltageHigh[dir] = p2[dir];
            properties.Add(new XElement("ProbeBox",
                new XAttribute("ID", materialId++), new XAttribute("Name", VoltageProbeName(p)),
                new XAttribute("Number", 0), new XAttribute("Type", 0), new XAttribute("Weight", F(-sign)),
                new XElement("Primitives", Box(0, voltageLow, voltageHigh))));

            // The current probe is the port cross-section collapsed onto the midpoint plane along
            // dir, with NormDir giving the flow direction and Type 1 marking it as a current
            // probe.
            var currentP1 = (double[])p1.Clone();
            currentP1[dir] = center[dir];
            var currentP2 = (double[])p2.Clone();
            currentP2[dir] = center[dir];
            properties.Add(new XElement("ProbeBox",
                new XAttribute("ID", materialId++), new XAttribute("Name", CurrentProbeName(p)),
                new XAttribute("Number", 0), new XAttribute("Type", 1), new XAttribute("Weight", F(sign)),
                new XAttribute("NormDir", dir),
                new XElement("Primitives", Box(0, currentP1, currentP2))));
        }

        if (sim.FarField)
            AddNf2ffBox(properties, mesh, sim, ref materialId);

        if (sim.CurrentDistribution)
            AddCurrentPlanes(properties, model, mesh, sim, ref materialId);

        // DeltaUnit 0.001 makes the model coordinates millimetres.
        var grid = new XElement("RectilinearGrid",
            new XAttribute("DeltaUnit", "0.001"), new XAttribute("CoordSystem", 0),
            new XElement("XLines", Lines(mesh.X)), new XElement("YLines", Lines(mesh.Y)), new XElement("ZLines", Lines(mesh.Z)));

        var structure = new XElement("ContinuousStructure",
            new XAttribute("CoordSystem", 0),
            properties, grid);

        var fdtd = new XElement("FDTD",
            new XAttribute("NumberOfTimesteps", sim.MaxTimesteps),
            new XAttribute("endCriteria", F(Math.Pow(10.0, sim.EndCriteriaDb / 10.0))),
            new XAttribute("f_max", F(f0 + fc)),
            new XElement("Excitation", new XAttribute("Type", 0), new XAttribute("f0", F(f0)), new XAttribute("fc", F(fc))),
            BoundaryElement(sim.Boundary));

        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement("openEMS", fdtd, structure));
    }

    /// <summary>Grid lines between the near-field dump box and the domain boundary.</summary>
    public static int Nf2ffInset(SimulationSettings sim) =>
        sim.Boundary == BoundaryType.PML_8 ? 8 + 2 : 4;

    private static void AddNf2ffBox(XElement properties, Mesh mesh, SimulationSettings sim, ref int id)
    {
        var dims = new[] { mesh.X.Length, mesh.Y.Length, mesh.Z.Length };
        int inset = Nf2ffInset(sim);
        // Each axis needs at least 2·inset + 3 lines, which is 23 for PML_8 and 11 otherwise. With
        // fewer, no far-field box is written and nothing signals it here.
        if (dims.Any(n => n < 2 * inset + 3))
            return;
        // The box corners sit inset lines in from each end. ^(inset + 1) is index Length - inset -
        // 1, so both sides are inset by the same count.
        var low = new[] { mesh.X[inset], mesh.Y[inset], mesh.Z[inset] };
        var high = new[] { mesh.X[^(inset + 1)], mesh.Y[^(inset + 1)], mesh.Z[^(inset + 1)] };
        string samples = F(sim.FarFieldFrequencyHz);
        // Each axis gives two faces: side 0 collapses the box onto its low plane and side 1 onto
        // its high plane. The face name is taken from index 2·axis + side.
        for (int axis = 0; axis < 3; axis++)
        {
            for (int side = 0; side < 2; side++)
            {
                var p1 = (double[])low.Clone();
                var p2 = (double[])high.Clone();
                if (side == 0)
                    p2[axis] = low[axis];
                else
                    p1[axis] = high[axis];
                string face = Nf2ff.Faces[2 * axis + side];
                // Dump type 10 records E and 11 records H, so the six faces give twelve dump
                // boxes, all sampled at FarFieldFrequencyHz.
                foreach (var (label, dumpType) in new[] { ("E", 10), ("H", 11) })
                {
                    properties.Add(new XElement("DumpBox",
                        new XAttribute("ID", id++), new XAttribute("Name", $"nf2ff_{label}_{face}"),
                        new XAttribute("DumpType", dumpType), new XAttribute("DumpMode", 1), new XAttribute("FileType", 1),
                        new XElement("FD_Samples", samples),
                        new XElement("Primitives", Box(0, p1, p2))));
                }
            }
        }
    }

    private static void AddCurrentPlanes(XElement properties, EvaluatedModel model, Mesh mesh, SimulationSettings sim, ref int id)
    {
        var metalBounds = model.MetalBounds();
        if (metalBounds is null)
            return;
        string samples = F(sim.FarFieldFrequencyHz);
        int plane = 0;
        foreach (var layer in model.MetalLayers)
        {
            int p = plane++;
            // The layer must lie on a mesh line within 1e-6 and have a line on each side. A
            // missing match (-1) or an edge line skips the layer. The plane counter still
            // advances, so the dump names stay tied to layer order.
            int k = Array.FindIndex(mesh.Z, z => Math.Abs(z - layer.Z) < 1e-6);
            if (k <= 0 || k + 1 >= mesh.Z.Length)
                continue;
            foreach (bool above in new[] { false, true })
            {
                // "above" picks the next higher index k+1 and the other side picks k-1.
                double z = mesh.Z[above ? k + 1 : k - 1];
                // H-field dumps sit one cell above and one cell below the metal, and the metal
                // bounds are padded by 0.5 in x and y.
                properties.Add(new XElement("DumpBox",
                    new XAttribute("ID", id++), new XAttribute("Name", SurfaceCurrents.DumpName(p, above)),
                    new XAttribute("DumpType", 11), new XAttribute("DumpMode", 1), new XAttribute("FileType", 1),
                    new XElement("FD_Samples", samples),
                    new XElement("Primitives", Box(0,
                        metalBounds.MinX - 0.5, metalBounds.MinY - 0.5, z,
                        metalBounds.MaxX + 0.5, metalBounds.MaxY + 0.5, z))));
            }
        }
    }

    /// <summary>RGB fill for a metal layer: fixed colors for the first and last layers, and a
    /// cycling palette for any inner layers.</summary>
    public static (byte R, byte G, byte B) MetalColor(int metalIndex, int metalCount)
    {
        // A single layer has index 0 and gets this first color. Example: index 5 of 8 is an inner
        // layer and picks inner[(5 - 1) % 4] = inner[0].
        if (metalIndex <= 0)
            return (224, 138, 43);
        if (metalIndex >= metalCount - 1)
            return (45, 95, 200);
        var inner = new[] { (150, 70, 190), (30, 150, 150), (150, 150, 40), (200, 70, 110) };
        var (r, g, b) = inner[(metalIndex - 1) % inner.Length];
        return ((byte)r, (byte)g, (byte)b);
    }

    /// <summary>Gaussian excitation centered at the midpoint between f_start and f_stop, with a
    /// bandwidth of at least half the center frequency.</summary>
    public static (double F0, double Fc) ExcitationBand(SimulationSettings sim)
    {
        double f0 = 0.5 * (sim.FStartGHz + sim.FStopGHz) * 1e9;
        // For a narrow band the floor of 0.5·f0 applies. Example: 2.4 to 2.5 GHz gives f0 = 2.45e9
        // and half span 5e7, so fc = 1.225e9.
        double fc = Math.Max(0.5 * (sim.FStopGHz - sim.FStartGHz) * 1e9, 0.5 * f0);
        return (f0, fc);
    }

    /// <summary>The port's ends ordered lower-end-first along its axis, and that axis: z for the
    /// vertical mode, otherwise x or y along the feed.</summary>
    public static (double[] Start, double[] Stop, int Direction) PortLine(EvaluatedFeed f)
    {
        double[] a, b;
        int dir;
        // Vertical feeds use only Start's x and y and run from Z1 to Z2.
        if (f.Mode == FeedMode.Vertical)
        {
            a = new[] { f.Start.X, f.Start.Y, f.Z1 };
            b = new[] { f.Start.X, f.Start.Y, f.Z2 };
            dir = 2;
        }
        else
        {
            a = new[] { f.Start.X, f.Start.Y, f.Z1 };
            b = new[] { f.Stop.X, f.Stop.Y, f.Z2 };
            // The axis is x whenever the x coordinates differ by more than 1e-9, so a diagonal
            // feed is treated as running along x.
            dir = Math.Abs(f.Stop.X - f.Start.X) > 1e-9 ? 0 : 1;
        }
        // Swapping the whole points keeps every coordinate of each end together while putting the
        // lower end first along dir.
        return a[dir] <= b[dir]
            ? (a, b, dir)
            : (b, a, dir);
    }

    /// <summary>Nearest grid line for each end on each axis; the port moves to the neighbouring
    /// line if snapping collapsed it.</summary>
    public static (double[] P1, double[] P2) SnapPort(double[] start, double[] stop, int dir, Mesh mesh)
    {
        double Nearest(double[] lines, double v)
        {
            // A linear scan where the strict < lets the earlier line win a tie. The line array
            // must not be empty.
            double best = lines[0];
            foreach (double c in lines)
                if (Math.Abs(c - v) < Math.Abs(best - v))
                    best = c;
            return best;
        }
        var lines = new[] { mesh.X, mesh.Y, mesh.Z };
        var p1 = new double[3];
        var p2 = new double[3];
        for (int axis = 0; axis < 3; axis++)
        {
            p1[axis] = Nearest(lines[axis], start[axis]);
            p2[axis] = Nearest(lines[axis], stop[axis]);
        }
        if (p2[dir] <= p1[dir])
        {
            var along = lines[dir];
            int i = Array.IndexOf(along, p1[dir]);
            if (i + 1 < along.Length)
                p2[dir] = along[i + 1];
            else
                p1[dir] = along[i - 1];
        }
        return (p1, p2);
    }

    private static XElement BoundaryElement(BoundaryType b)
    {
        // Mur is written as "2", and every other boundary type is written as PML_8.
        string kind = b == BoundaryType.MUR ? "2" : "PML_8";
        return new XElement("BoundaryCond", new XAttribute("xmin", kind), new XAttribute("xmax", kind), new XAttribute("ymin", kind), new XAttribute("ymax", kind), new XAttribute("zmin", kind), new XAttribute("zmax", kind));
    }

    private static XElement Fill(int r, int g, int b, int a) =>
        new("FillColor", new XAttribute("R", r), new XAttribute("G", g), new XAttribute("B", b), new XAttribute("a", a));

    private static XElement Box(int priority, double[] p1, double[] p2) =>
        Box(priority, p1[0], p1[1], p1[2], p2[0], p2[1], p2[2]);

    private static XElement Box(int priority, double x1, double y1, double z1, double x2, double y2, double z2) =>
        new("Box", new XAttribute("Priority", priority),
            new XElement("P1", new XAttribute("X", F(x1)), new XAttribute("Y", F(y1)), new XAttribute("Z", F(z1))),
            new XElement("P2", new XAttribute("X", F(x2)), new XAttribute("Y", F(y2)), new XAttribute("Z", F(z2))));

    private static XElement Polygon(int priority, IReadOnlyList<Point2> pts, double z)
    {
        // NormDir 2 sets the polygon normal to z, so X1 and X2 are the x and y of each vertex,
        // placed at Elevation.
        var polygon = new XElement("Polygon", new XAttribute("Priority", priority), new XAttribute("NormDir", 2), new XAttribute("Elevation", F(z)), new XAttribute("QtyVertices", pts.Count));
        foreach (var p in pts)
            polygon.Add(new XElement("Vertex", new XAttribute("X1", F(p.X)), new XAttribute("X2", F(p.Y))));
        return polygon;
    }

    private static XElement LinPoly(int priority, IReadOnlyList<Point2> pts, double z, double length)
    {
        // LinPoly extrudes the outline along z, from Elevation through Length.
        var poly = new XElement("LinPoly", new XAttribute("Priority", priority), new XAttribute("NormDir", 2), new XAttribute("Elevation", F(z)), new XAttribute("Length", F(length)), new XAttribute("QtyVertices", pts.Count));
        foreach (var p in pts)
            poly.Add(new XElement("Vertex", new XAttribute("X1", F(p.X)), new XAttribute("X2", F(p.Y))));
        return poly;
    }

    private static string Lines(double[] v) => string.Join(",", v.Select(F));

    /// <summary>Round-trip invariant formatting for model files; values below 1e6 in magnitude
    /// pass through the mesh rounding first.</summary>
    private static string F(double v)
    {
        // Magnitudes of 1e6 and above, such as frequencies in Hz, skip mesh rounding. The "R"
        // format with invariant culture writes a value that parses back to the same double.
        double snapped = Math.Abs(v) < 1e6 ? MeshGenerator.Round(v) : v;
        return snapped.ToString("R", CultureInfo.InvariantCulture);
    }
}
