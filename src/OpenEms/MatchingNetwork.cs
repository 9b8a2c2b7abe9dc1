using System.Globalization;
using System.Numerics;

namespace AntennaCore.OpenEms;

/// <summary>One part of a matching network.</summary>
/// <param name="Kind">Where it sits and what it is.</param>
/// <param name="Value">In henries or farads, or ohms for the R kinds.</param>
public sealed record MatchElement(MatchElementKind Kind, double Value);

/// <summary>
/// A ladder of parts between the antenna and the port: the first element sits at the antenna,
/// the last at the port.
/// </summary>
public sealed class MatchingNetwork
{
    public List<MatchElement> Elements { get; } = new();

    /// <summary>The impedance the port sees at <paramref name="f"/> with the network in front of
    /// the load <paramref name="zl"/>.</summary>
    public Complex Apply(Complex zl, double f)
    {
        double w = 2 * Math.PI * f;
        var z = zl;
        foreach (var e in Elements)
        {
            z = e.Kind switch
            {
                MatchElementKind.SeriesL => z + new Complex(0, w * e.Value),
                MatchElementKind.SeriesC => z + new Complex(0, -1 / (w * e.Value)),
                MatchElementKind.SeriesR => z + e.Value,
                MatchElementKind.ShuntL => 1 / (1 / z + new Complex(0, -1 / (w * e.Value))),
                MatchElementKind.ShuntC => 1 / (1 / z + new Complex(0, w * e.Value)),
                _ => 1 / (1 / z + 1 / e.Value),
            };
        }
        return z;
    }

    /// <summary>The antenna's whole sweep as the port sees it through the network.</summary>
    public PortResults Apply(PortResults antenna) => new()
    {
        FrequencyHz = antenna.FrequencyHz,
        Zin = antenna.FrequencyHz.Select((f, k) => Apply(antenna.Zin[k], f)).ToArray(),
        Z0 = antenna.Z0
    };

    /// <summary>The network as one line, antenna side first, e.g. "shunt C 1.2 pF, series L 3.3 nH".</summary>
    public string ToLadder() => string.Join(", ", Elements.Select(e =>
    {
        var (place, part) = e.Kind switch
        {
            MatchElementKind.SeriesL => ("series", "L"),
            MatchElementKind.SeriesC => ("series", "C"),
            MatchElementKind.SeriesR => ("series", "R"),
            MatchElementKind.ShuntL => ("shunt", "L"),
            MatchElementKind.ShuntC => ("shunt", "C"),
            _ => ("shunt", "R"),
        };
        var (value, unit) = part switch { "L" => (e.Value * 1e9, "nH"), "C" => (e.Value * 1e12, "pF"), _ => (e.Value, "Ω") };
        return $"{place} {part} {value.ToString("0.###", CultureInfo.InvariantCulture)} {unit}";
    }));
}
