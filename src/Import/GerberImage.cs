using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>
/// What <see cref="GerberReader"/> reads from one file: the copper as resolved regions (image mode), or
/// the draws and contours as lines with their widths; the flashes; the file function and the warnings.
/// </summary>
internal sealed class GerberImage
{
    public PathsD Dark { get; set; } = [];
    public List<string> Warnings { get; } = [];
    public string? FileFunction { get; set; }
    public List<List<PointD>> Lines { get; } = [];
    public List<double> LineWidths { get; } = [];
    public List<GerberFlash> Flashes { get; } = [];
}

/// <summary>One flash: where, the aperture size and whether it is round, the <c>.N</c> net, the three
/// fields of the <c>.P</c> attribute (refdes, pin number, pin name) and the aperture function.</summary>
internal sealed record GerberFlash(PointD At, double Diameter, bool Round, string? Net,
    string? RefDes, string? Pin, string? PinName, string? Function);
