using System;
using System.Collections.Generic;
using System.Linq;
using AntennaCore.Model;

namespace AntennaCore.Geometry
{
    /// <summary>A point in the board plane, in mm.</summary>
    public readonly record struct Point2(double X, double Y)
    {
        /// <summary>This point turned counter-clockwise about <paramref name="origin"/>.</summary>
        public Point2 Rotate(Point2 origin, double degrees)
        {
            if (degrees == 0) return this;
            var a = degrees * Math.PI / 180;
            double dx = X - origin.X, dy = Y - origin.Y;
            return new Point2(origin.X + dx * Math.Cos(a) - dy * Math.Sin(a), origin.Y + dx * Math.Sin(a) + dy * Math.Cos(a));
        }
    }

    /// <summary>An axis-aligned rectangle in the board plane, in mm.</summary>
    public sealed record Bounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;

        public Bounds Union(Bounds other) =>
            new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY), Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));

        public static Bounds Of(IEnumerable<Point2> points)
        {
            var list = points.ToList();
            return new Bounds(list.Min(p => p.X), list.Min(p => p.Y), list.Max(p => p.X), list.Max(p => p.Y));
        }
    }

    /// <summary>An axis-aligned box, in mm.</summary>
    public sealed record Box3(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ);

    public sealed class GeometryResult
    {
        public List<string> Errors { get; } = new();
        public EvaluatedModel Model { get; set; } = new();
        public bool Success => Errors.Count == 0;
    }

    /// <summary>One stack-up entry with its heights; z is 0 at the bottom of the stack.</summary>
    public sealed class EvaluatedLayer
    {
        public string Name { get; init; } = "";
        public StackKind Kind { get; init; }
        public double ZBottom { get; init; }
        public double ZTop { get; init; }
        /// <summary>The height of a metal layer, which has no thickness.</summary>
        public double Z => ZTop;
        public double Thickness => ZTop - ZBottom;
        /// <summary>Metal layers only: 0 is the top metal.</summary>
        public int MetalIndex { get; init; }
        public double EpsilonR { get; init; } = 1;
        public double LossTangent { get; init; }
    }

    public sealed class EvaluatedShape
    {
        public string Name { get; init; } = "";
        public string Layer { get; init; } = "";
        public ShapeKind Kind { get; init; }
        public IReadOnlyList<Point2> Polygon { get; init; } = [];
        public bool IsAxisRect { get; init; }
        public Point2 Origin { get; init; }
        public Bounds Bounds => Bounds.Of(Polygon);
    }

    public sealed class EvaluatedFeed
    {
        public string Name { get; init; } = "";
        public FeedMode Mode { get; init; }
        public Point2 Start { get; init; }
        public Point2 Stop { get; init; }
        public double Z1 { get; init; }
        public double Z2 { get; init; }
        public double Impedance { get; init; }
    }

    public sealed class EvaluatedVia
    {
        public string Name { get; init; } = "";
        public Point2 Position { get; init; }
        public double Z1 { get; init; }
        public double Z2 { get; init; }
        public double Diameter { get; init; }
        /// <summary>Half the side of the square barrel that stands in for the round one.</summary>
        public double HalfSide => Diameter / 2;
    }

    public sealed class EvaluatedHole
    {
        public string Name { get; init; } = "";
        public Point2 Position { get; init; }
        public double Diameter { get; init; }
    }

    public sealed class EvaluatedVolume
    {
        public string Name { get; init; } = "";
        public VolumeMaterial? Material { get; init; }
        public double EpsilonR { get; init; } = 1;
        public double LossTangent { get; init; }
        public List<Box3> Boxes { get; init; } = new();
        public List<Box3>? Footprints { get; init; }
    }

    /// <summary>The project with every expression evaluated, in mm.</summary>
    public sealed class EvaluatedModel
    {
        public IReadOnlyDictionary<string, double> ParameterValues { get; init; } = new Dictionary<string, double>();
        /// <summary>The stack-up in project order, top first.</summary>
        public List<EvaluatedLayer> Layers { get; } = new();
        public List<EvaluatedShape> Shapes { get; } = new();
        public List<EvaluatedFeed> Feeds { get; } = new();
        public List<EvaluatedVia> Vias { get; } = new();
        public List<EvaluatedHole> Holes { get; } = new();
        public List<EvaluatedVolume> Volumes { get; } = new();

        public EvaluatedLayer? Layer(string name) => Layers.FirstOrDefault(l => l.Name == name);
        public IEnumerable<EvaluatedLayer> MetalLayers => Layers.Where(l => l.Kind == StackKind.Metal);
        public IEnumerable<EvaluatedLayer> DielectricLayers => Layers.Where(l => l.Kind == StackKind.Dielectric);
        public IEnumerable<EvaluatedShape> On(string layer) => Shapes.Where(s => s.Layer == layer);

        public double MaxEpsilonR => DielectricLayers.Select(l => l.EpsilonR)
            .Concat(Volumes.Where(v => v.Material == VolumeMaterial.Dielectric).Select(v => v.EpsilonR))
            .DefaultIfEmpty(1).Max();

        public double TotalThickness => Layers.Select(l => l.ZTop).DefaultIfEmpty(0).Max();

        /// <summary>Extent of the copper shapes (the board outline left out), or null when there is none.</summary>
        public Bounds? MetalBounds() => Of(Shapes.Where(s => s.Layer != "Board").SelectMany(s => s.Polygon));

        /// <summary>Extent of every shape, feed and via, or null for an empty model.</summary>
        public Bounds? AllBounds() => Of(AllPoints());

        /// <summary>Extent of everything the solver sees: <see cref="AllBounds"/> and the volumes.</summary>
        public Bounds? SimulationBounds() => Of(AllPoints()
            .Concat(Volumes.SelectMany(v => v.Boxes).SelectMany(b => new[] { new Point2(b.MinX, b.MinY), new Point2(b.MaxX, b.MaxY) })));

        private IEnumerable<Point2> AllPoints() => Shapes.SelectMany(s => s.Polygon)
            .Concat(Feeds.SelectMany(f => new[] { f.Start, f.Stop }))
            .Concat(Vias.Select(v => v.Position));

        /// <summary>Lowest and highest z of the stack and the volumes.</summary>
        public (double Min, double Max) ZRange()
        {
            var boxes = Volumes.SelectMany(v => v.Boxes).ToList();
            return (boxes.Select(b => b.MinZ).Append(0).Min(), boxes.Select(b => b.MaxZ).Append(TotalThickness).Max());
        }

        private static Bounds? Of(IEnumerable<Point2> points)
        {
            var list = points.ToList();
            return list.Count == 0 ? null : Bounds.Of(list);
        }
    }
}
