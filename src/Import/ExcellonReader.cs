/*
 * Turns the text of an Excellon drill file into holes with diameters in mm and an optional plating
 * flag, counts slots and records a warning for each undefined tool it selects. The text is read
 * line by line, and state carries from one line to the next. Header lines set the unit, the zero
 * mode and the digit format. Tool definitions fill a table, and a tool selection picks the current
 * tool. A coordinate line updates the modal X and Y and adds a hole only when a tool is selected
 * and routing is off.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Clipper2Lib;

namespace AntennaCore.Import;

/// <summary>One drilled hole: where, how wide (mm), and whether the file says it is plated (null when it does not).</summary>
internal sealed record ExcellonHole(PointD At, double Diameter, bool? Plated);

/// <summary>The holes of a drill file; slots are counted, not imported.</summary>
internal sealed class ExcellonDrill
{
    public List<ExcellonHole> Holes { get; } = [];
    public int Slots { get; set; }
    public List<string> Warnings { get; } = [];
}

/// <summary>Reads an Excellon drill file: header units and number format, the tool table, tool changes and
/// coordinates (modal X and Y).</summary>
internal static class ExcellonReader
{
    public static ExcellonDrill Read(string text)
    {
        var drill = new ExcellonDrill();
        var tools = new Dictionary<int, (double Diameter, bool? Plated)>();
        // Inch is assumed until a METRIC header or M71 switches the unit.
        double unit = 25.4;            // mm per file unit
        bool leadingZeros = false;     // LZ: leading zeros kept, trailing ones left out
        // These stay null until a header gives a format such as 000.000, and Coordinate then falls
        // back to its defaults.
        int? integers = null, decimals = null;
        bool? nextPlated = null;
        (double Diameter, bool? Plated)? tool = null;
        double x = 0, y = 0;
        bool routing = false;

        // A number with a point is read as is, so "1.5" in inch gives 38.1 mm. Without a point,
        // the default metric format has three decimals, so "12345" gives 12.345 mm. In LZ mode the
        // digits are first padded on the right to the full width: metric "0125" becomes "012500",
        // which is 12.5 mm.
        double Coordinate(string digits)
        {
            if (digits.Contains('.')) return double.Parse(digits, CultureInfo.InvariantCulture) * unit;
            // The sign is removed before padding so that only digits count toward the width.
            bool negative = digits.StartsWith('-');
            digits = digits.TrimStart('+', '-');
            int dec = decimals ?? (unit == 1 ? 3 : 4);
            if (leadingZeros) digits = digits.PadRight((integers ?? (unit == 1 ? 3 : 2)) + dec, '0');
            double v = long.Parse(digits, CultureInfo.InvariantCulture) / Math.Pow(10, dec) * unit;
            return negative ? -v : v;
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith(';'))
            {
                // Plating as an X2 attribute comment before a tool definition
                if (Regex.Match(line, @"TA\.AperFunction,(Plated|NonPlated)") is { Success: true } f)
                    nextPlated = f.Groups[1].Value == "Plated";
                continue;
            }
            // For example, "METRIC,LZ,000.000" sets mm, LZ mode, three integer digits and three
            // decimal digits. A header without a format keeps the earlier one.
            if (Regex.Match(line, @"^(METRIC|INCH)\b(?:,(LZ|TZ))?(?:,(0+)\.(0+))?") is { Success: true } units)
            {
                unit = units.Groups[1].Value == "METRIC" ? 1 : 25.4;
                leadingZeros = units.Groups[2].Value == "LZ";
                if (units.Groups[3].Success) (integers, decimals) = (units.Groups[3].Length, units.Groups[4].Length);
                continue;
            }
            if (line is "M71") { unit = 1; continue; }
            if (line is "M72") { unit = 25.4; continue; }
            if (Regex.Match(line, @"^T(\d+)(?:[FSBHZ][\d.]*)*C([\d.]+)") is { Success: true } def)
            {
                // The diameter is scaled by the unit in force at this line, so a unit change must
                // come before the tool table. Any pending plating attribute is used here and then
                // cleared.
                tools[int.Parse(def.Groups[1].Value)] = (double.Parse(def.Groups[2].Value, CultureInfo.InvariantCulture) * unit, nextPlated);
                nextPlated = null;
                continue;
            }
            if (Regex.Match(line, @"^T(\d+)$") is { Success: true } select)
            {
                int n = int.Parse(select.Groups[1].Value);
                tool = tools.TryGetValue(n, out var t) ? t : null;
                // T0 deselects the tool without a warning.
                if (tool is null && n != 0) drill.Warnings.Add($"Tool T{n} is not defined: its holes are skipped");
                continue;
            }
            // There is no continue here, so a line like "G00X1Y2" still moves the position but
            // adds no hole.
            if (line.StartsWith("G00") || line.StartsWith("G01")) routing = true;
            else if (line.StartsWith("G05")) routing = false;
            // Slot lines are counted and skipped, so their coordinates do not move the modal
            // position.
            if (line.StartsWith("M15")) { drill.Slots++; continue; }
            if (line.Contains("G85")) { drill.Slots++; continue; }

            var xy = Regex.Match(line, @"^(?:G0[0-5])?(?:X([+-]?[\d.]+))?(?:Y([+-]?[\d.]+))?");
            if (!xy.Groups[1].Success && !xy.Groups[2].Success) continue;
            if (xy.Groups[1].Success) x = Coordinate(xy.Groups[1].Value);
            if (xy.Groups[2].Success) y = Coordinate(xy.Groups[2].Value);
            if (routing || tool is not { } current) continue;
            drill.Holes.Add(new ExcellonHole(new PointD(PcbGeometry.Snap(x), PcbGeometry.Snap(y)), PcbGeometry.Snap(current.Diameter), current.Plated));
        }
        return drill;
    }
}
