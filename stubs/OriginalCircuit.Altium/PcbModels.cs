// Stand-in for the OriginalCircuit Altium library (not served by any registry here): the board and
// footprint-library model, with only the members AntennaCore's importer and writer use.
using OriginalCircuit.Eda.Primitives;

namespace OriginalCircuit.Altium.Models.Pcb;

public enum PadShape { Round, Rectangular, Octagonal, RoundedRectangle }

/// <summary>What a region of a board is; the importer takes copper and board cut-outs.</summary>
public enum PcbRegionKind { Copper, Other }

/// <summary>The kind a new library region is built as.</summary>
public enum RegionKind { Copper }

public sealed class PcbTrack
{
    public CoordPoint Start { get; set; }
    public CoordPoint End { get; set; }
    public Coord Width { get; set; }
    public int Layer { get; set; }
    public ushort NetIndex { get; set; }
    public bool IsKeepout { get; set; }
}

public sealed class PcbArc
{
    public CoordPoint Center { get; set; }
    public Coord Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public Coord Width { get; set; }
    public int Layer { get; set; }
    public ushort NetIndex { get; set; }
    public bool IsKeepout { get; set; }
}

public sealed class PcbFill
{
    public CoordPoint Corner1 { get; set; }
    public CoordPoint Corner2 { get; set; }
    public double Rotation { get; set; }
    public int Layer { get; set; }
    public ushort NetIndex { get; set; }
    public bool IsKeepout { get; set; }
}

public sealed class PcbRegion
{
    public List<CoordPoint> Outline { get; set; } = [];
    public List<List<CoordPoint>> Holes { get; set; } = [];
    public PcbRegionKind Kind { get; set; }
    public bool? IsBoardCutout { get; set; }
    public int Layer { get; set; }
    public ushort NetIndex { get; set; }
    public int PolygonIndex { get; set; } = -1;
    public bool IsKeepout { get; set; }

    public static PcbRegionBuilder Create() => new();
}

/// <summary>Builds a region point by point.</summary>
public sealed class PcbRegionBuilder
{
    private readonly PcbRegion _region = new();

    public PcbRegionBuilder OnLayer(int layer) { _region.Layer = layer; return this; }
    public PcbRegionBuilder Kind(RegionKind kind) { _region.Kind = kind == RegionKind.Copper ? PcbRegionKind.Copper : PcbRegionKind.Other; return this; }
    public PcbRegionBuilder AddPoint(Coord x, Coord y) { _region.Outline.Add(new CoordPoint(x, y)); return this; }

    public static explicit operator PcbRegion(PcbRegionBuilder builder) => builder._region;
}

public sealed class PcbPad
{
    public string? Designator { get; set; }
    public CoordPoint Location { get; set; }
    public int Layer { get; set; }
    /// <summary>0: the top size and shape on every layer; otherwise top, middle and bottom apart.</summary>
    public int Mode { get; set; }
    public CoordPoint SizeTop { get; set; }
    public CoordPoint SizeMiddle { get; set; }
    public CoordPoint SizeBottom { get; set; }
    public PadShape ShapeTop { get; set; }
    public PadShape ShapeMiddle { get; set; }
    public PadShape ShapeBottom { get; set; }
    public double Rotation { get; set; }
    public int CornerRadiusPercentage { get; set; }
    public Coord HoleSize { get; set; }
    public bool IsPlated { get; set; }
    public bool IsSurfaceMount { get; set; }
    public ushort NetIndex { get; set; }
    public int ComponentIndex { get; set; } = -1;
    public bool IsKeepout { get; set; }
}

public sealed class PcbVia
{
    public CoordPoint Location { get; set; }
    public Coord Diameter { get; set; }
    public Coord HoleSize { get; set; }
    public int StartLayer { get; set; }
    public int EndLayer { get; set; }
    public ushort NetIndex { get; set; }
}

public sealed class PcbPolygon
{
    public int Layer { get; set; }
}

public sealed class PcbBoardRegion
{
    public List<CoordPoint> Outline { get; set; } = [];
}

public sealed class PcbNet
{
    public string Name { get; set; } = "";
}

/// <summary>A placed component of a board, or a footprint of a library.</summary>
public sealed class PcbComponent
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string? SourceDesignator { get; set; }
    public List<PcbTrack> Tracks { get; set; } = [];
    public List<PcbRegion> Regions { get; set; } = [];
    public List<PcbPad> Pads { get; set; } = [];

    public void AddTrack(PcbTrack track) => Tracks.Add(track);
    public void AddRegion(PcbRegion region) => Regions.Add(region);
    public void AddPad(PcbPad pad) => Pads.Add(pad);
}

/// <summary>A board document: its parameters (layer stack, outline) and its primitives.</summary>
public sealed class PcbDocument
{
    public Dictionary<string, string>? BoardParameters { get; set; }
    public List<PcbTrack> Tracks { get; set; } = [];
    public List<PcbArc> Arcs { get; set; } = [];
    public List<PcbFill> Fills { get; set; } = [];
    public List<PcbRegion> Regions { get; set; } = [];
    public List<PcbPad> Pads { get; set; } = [];
    public List<PcbVia> Vias { get; set; } = [];
    public List<PcbPolygon> Polygons { get; set; } = [];
    public List<PcbBoardRegion> BoardRegions { get; set; } = [];
    public List<PcbNet> Nets { get; set; } = [];
    public List<PcbComponent> Components { get; set; } = [];
}

/// <summary>A footprint library.</summary>
public sealed class PcbLibrary
{
    public List<PcbComponent> Components { get; set; } = [];

    public void Add(PcbComponent component) => Components.Add(component);
}
