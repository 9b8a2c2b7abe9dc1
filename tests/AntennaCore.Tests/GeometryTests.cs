/*
 * Builds a hand-made project and the printed IFA template through GeometryBuilder, and the
 * template through MeshGenerator. For the hand-made project it checks evaluated layer heights,
 * rotated and meander shape bounds, the feed and via height spans, volume boxes and the simulation
 * extent. It also checks that each broken item in a project is reported, and that mesh lines are
 * ordered, smoothly graded and hit the feed and layer heights. Sample supplies the first two tests
 * with one item of each kind.
 */
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using Xunit;

namespace AntennaCore.Tests;

public class GeometryTests
{
    private static AntennaProject Sample()
    {
        // The stack thickness is the parameter T (defined next as 1.6), so the layer heights
        // depend on parameter evaluation.
        var p = new AntennaProject { Stackup = AntennaProject.TwoLayerStackup("T", "4.4", "0.02") };
        p.Parameters.Add(new Parameter { Name = "T", Expression = "1.6" });
        p.Parameters.Add(new Parameter { Name = "W", Expression = "0.5" });
        p.Shapes.Add(new ShapeDef { Name = "Board", Layer = "Board", Length = "40", Width = "30" });
        p.Shapes.Add(new ShapeDef { Name = "Ground", Layer = "Bottom", Y = "-5", Length = "40", Width = "20" });
        p.Shapes.Add(new ShapeDef { Name = "Arm", Layer = "Top", X = "5", Y = "10", Length = "10", Width = "W", Rotation = "90" });
        p.Shapes.Add(new ShapeDef { Name = "M", Kind = ShapeKind.Meander, Layer = "Top", X = "-10", Y = "6", Pitch = "2", Length = "4", Width = "W", Folds = "2" });
        p.Feeds.Add(new FeedDef { Name = "F", Mode = FeedMode.Vertical, X = "1", Y = "5" });
        p.Vias.Add(new ViaDef { Name = "V", X = "0", Y = "-2", Diameter = "0.4" });
        p.Volumes.Add(new VolumeDef { Name = "Case", Material = VolumeMaterial.Dielectric, Z = "2", Length = "10", Width = "4", Height = "6", Wall = "1" });
        return p;
    }

    [Fact]
    public void BuildEvaluatesStackShapesFeedViaAndVolume()
    {
        var result = GeometryBuilder.Build(Sample());
        Assert.True(result.Success, string.Join("; ", result.Errors));
        var m = result.Model;

        Assert.Equal(1.6, m.Layer("Top")!.Z);
        Assert.Equal(0, m.Layer("Top")!.MetalIndex);
        Assert.Equal(1, m.Layer("Bottom")!.MetalIndex);
        Assert.Equal(1.6, m.TotalThickness);

        var arm = m.Shapes.Single(s => s.Name == "Arm").Bounds;
        // Rotated by 90°, the arm's 10 mm length runs along Y around Y=10, giving 5..15. Its 0.5
        // width runs across X=5, giving 4.75..5.25. Rounding to nine places removes the residue
        // that the rotation leaves.
        Assert.Equal((4.75, 15.0), (Math.Round(arm.MinX, 9), Math.Round(arm.MaxY, 9)));
        var meander = m.Shapes.Where(s => s.Name.StartsWith("M[")).ToList();
        Assert.Equal(4, meander.Count);
        // The four meander pieces together reach 0.25 (half of W=0.5) beyond the centre lines at X
        // -10..-6 and Y 6..10, so they span -10.25..-5.75 and 5.75..10.25.
        Assert.Equal(new Bounds(-10.25, 5.75, -5.75, 10.25), Bounds.Of(meander.SelectMany(s => s.Polygon)));

        var feed = Assert.Single(m.Feeds);
        // A vertical feed runs from z 0 up to the top layer at 1.6 at a single plan position, so
        // Start equals Stop.
        Assert.Equal((0.0, 1.6), (feed.Z1, feed.Z2));
        Assert.Equal(feed.Start, feed.Stop);
        // HalfSide 0.2 is half of the via's 0.4 diameter, and the via spans the whole 1.6 stack.
        Assert.Equal((0.0, 1.6, 0.2), (m.Vias[0].Z1, m.Vias[0].Z2, m.Vias[0].HalfSide));

        var volume = Assert.Single(m.Volumes);
        Assert.Equal(6, volume.Boxes.Count);
        Assert.Equal(4, volume.Footprints!.Count);
        Assert.Equal(4.4, m.MaxEpsilonR);
        // The upper end comes from the volume: Z=2 plus Height 6 gives 8.
        Assert.Equal((0.0, 8.0), m.ZRange());
        // The 40 by 30 Board shape, centred on the origin, sets the simulation extent of ±20 by
        // ±15.
        Assert.Equal(new Bounds(-20, -15, 20, 15), m.SimulationBounds());
        // The arm's top edge at Y=15 is the highest metal.
        Assert.Equal(15, m.MetalBounds()!.MaxY, 9);
    }

    [Fact]
    public void BuildReportsEveryBrokenItem()
    {
        // Four faults are added at once, and the test expects all of them in Errors, so the
        // builder must keep going after the first failure.
        var p = Sample();
        p.Shapes.Add(new ShapeDef { Name = "Lost", Layer = "Inner" });
        p.Shapes.Add(new ShapeDef { Name = "Flat", Layer = "Top", Length = "0" });
        p.Parameters.Add(new Parameter { Name = "Bad", Expression = "1 +" });
        p.Feeds.Clear();

        var errors = GeometryBuilder.Build(p).Errors;

        Assert.Contains(errors, e => e.StartsWith("Lost: layer 'Inner'"));
        Assert.Contains("Flat: Length and Width must be > 0", errors);
        Assert.Contains(errors, e => e.StartsWith("Parameter Bad"));
        Assert.Contains("No feed defined", errors);
    }

    [Fact]
    public void MeshHoldsTheFeedAndLayersWithSmoothGrading()
    {
        var project = Templates.PrintedIfa();
        var model = GeometryBuilder.Build(project).Model;
        var mesh = MeshGenerator.Generate(model, project.Simulation);

        foreach (var axis in new[] { mesh.X, mesh.Y, mesh.Z })
        {
            var steps = axis.Zip(axis.Skip(1), (a, b) => b - a).ToList();
            Assert.All(steps, d => Assert.True(d > 0));
            // Each step must be positive, and the larger of two neighbouring steps may exceed the
            // smaller by at most MaxNeighbourRatio. For example, steps of 0.5 then 0.8 have a
            // ratio of 1.6. The extra 1e-6 absorbs floating-point error.
            Assert.All(steps.Zip(steps.Skip(1)), s => Assert.True(Math.Max(s.First, s.Second) / Math.Min(s.First, s.Second) <= MeshGenerator.MaxNeighbourRatio + 1e-6));
        }
        var feed = model.Feeds[0];
        Assert.Contains(feed.Start.X, mesh.X);
        Assert.Contains(0.0, mesh.Z);
        Assert.Contains(0.8, mesh.Z);
        Assert.True(mesh.X[0] < -15 - 20 && mesh.X[^1] > 15 + 20);
        // The cell count is the product of the intervals on the three axes. It is cast to long so
        // a fine mesh cannot overflow int.
        Assert.Equal((long)(mesh.X.Length - 1) * (mesh.Y.Length - 1) * (mesh.Z.Length - 1), mesh.CellCount);
        // The millimetre cell size times 1e-3 over the speed of light is the time light takes to
        // cross the smallest cell, in seconds. The estimated timestep must not exceed that.
        Assert.InRange(mesh.EstimatedTimestep(), 1e-14, mesh.MinCell * 1e-3 / 2.99792458e8);
    }
}
