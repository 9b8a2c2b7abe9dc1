/*
 * Builds an Altium PcbLib footprint library from an evaluated antenna model and can save it to
 * disk. Build derives export geometry once, then adds outline tracks, copper regions, a feed pad
 * and via pads to a single component. Every coordinate goes through the geometry's Local transform
 * and then Mm before it reaches an Altium primitive. Write only wraps Build and serializes the
 * result.
 */
using AntennaCore.Geometry;
using OriginalCircuit.Altium.Models.Pcb;
using OriginalCircuit.Altium.Serialization.Writers;
using OriginalCircuit.Eda.Primitives;

namespace AntennaCore.Export;

/// <summary>
/// Whole-model PcbLib footprint export.  Metal layers map to real Altium signal
/// layers (MultiLayer for vias), the board boundary to Mechanical 1 tracks, the
/// first feed to one TOP/BOTTOM pad, and every via to a MULTI_LAYER pad.
/// </summary>
public static class AltiumFootprintWriter {
    public const int TopLayer = 1; // Altium Layer enum values
    public const int BottomLayer = 32;
    public const int Mechanical1 = 57;
    public const int MultiLayer = 74;
    public const double OutlineWidth = 0.1;

    public static PcbLibrary Build(EvaluatedModel model, string name, string description = "") {
        var g = ExportGeometry.From(model);
        var component = new PcbComponent {
            Name = ExportGeometry.SafeName(name, false),
            Description = string.IsNullOrWhiteSpace(description) ? "PCB antenna exported from GARRETEC RF Studio (PCB Antenna Lab)" : description,
        };

        foreach (var board in model.On("Board")) {
            // The modulo joins the last vertex back to the first, so an n-point polygon gives n
            // tracks and a closed outline. An empty polygon adds none.
            for (int i = 0; i < board.Polygon.Count; i++)
                component.AddTrack(new PcbTrack {
                    Start = Pt(g, board.Polygon[i]),
                    End = Pt(g, board.Polygon[(i + 1) % board.Polygon.Count]),
                    Width = Mm(OutlineWidth), Layer = Mechanical1,
                });
        }

        int metalCount = g.MetalCount;
        foreach (var metal in model.MetalLayers) {
            // With four metal layers, indices 0..3 map to 1, 2, 3 and 32.
            int layer = LayerNumber(metal.MetalIndex, metalCount);
            foreach (var shape in model.On(metal.Name)) {
                var region = PcbRegion.Create().OnLayer(layer).Kind(RegionKind.Copper);
                foreach (var p in shape.Polygon.Select(g.Local)) region.AddPoint(Mm(p.X), Mm(p.Y));
                component.AddRegion((PcbRegion)region);
            }
        }

        // Only the first feed becomes a pad. Its layer is BottomLayer only when its metal maps
        // there; a feed on a middle layer falls back to TopLayer.
        if (model.Feeds.Count > 0) {
            var feed = model.Feeds[0];
            var size = Mm(ExportGeometry.FeedPadSize);
            component.AddPad(new PcbPad {
                Designator = "1",
                Location = Pt(g, feed.Start),
                Layer = LayerNumber(g.FeedMetalIndex, metalCount) == BottomLayer ? BottomLayer : TopLayer,
                SizeTop = new CoordPoint(size, size), SizeMiddle = new CoordPoint(size, size), SizeBottom = new CoordPoint(size, size),
                ShapeTop = PadShape.Rectangular, ShapeMiddle = PadShape.Rectangular, ShapeBottom = PadShape.Rectangular,
                IsSurfaceMount = true,
            });
        }
        // Every via pad shares designator "2".
        foreach (var via in model.Vias) {
            var pad = Mm(ExportGeometry.PadDiameter(via));
            component.AddPad(new PcbPad {
                Designator = "2", Location = Pt(g, via.Position), Layer = MultiLayer,
                SizeTop = new CoordPoint(pad, pad), SizeMiddle = new CoordPoint(pad, pad), SizeBottom = new CoordPoint(pad, pad),
                HoleSize = Mm(ExportGeometry.Drill(via)), IsPlated = true,
            });
        }

        var library = new PcbLibrary();
        library.Add(component);
        return library;
    }

    public static void Write(EvaluatedModel model, string name, string path, string description = "") {
        var library = Build(model, name, description);
        // File.Create overwrites an existing file, and the using declaration disposes the stream
        // after writing, even if the writer throws.
        using var stream = File.Create(path);
        new PcbLibWriter().Write(library, stream);
    }

    /// <summary>
    /// Index 0 or below always gives TopLayer, even when there is a single layer. A middle index is
    /// clamped to 31, the MidLayer30 value.
    /// </summary>
    public static int LayerNumber(int metalIndex, int metalCount) =>
        metalIndex <= 0 ? TopLayer
        : metalIndex >= metalCount - 1 ? BottomLayer
        : 1 + Math.Min(metalIndex, 30); // MidLayer1..30

    private static CoordPoint Pt(ExportGeometry g, Point2 p) {
        Point2 local = g.Local(p);
        return new CoordPoint(Mm(local.X), Mm(local.Y));
    }
    /// <summary>
    /// For example, 0.1 mm scales to 39370.08 and rounds to a raw value of 39370. The checked cast
    /// throws OverflowException if the scaled value does not fit in an int.
    /// </summary>
    private static Coord Mm(double mm) => Coord.FromRaw(checked((int)Math.Round(mm * 393700.78740157484)));
}
