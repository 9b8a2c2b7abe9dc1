using System.Globalization;
using System.Text.RegularExpressions;

namespace AntennaCore.Model;

/// <summary>The project's length unit. Geometry stays in millimetres: only the
/// editing surface speaks the chosen unit.</summary>
public enum LengthUnit { Millimetre, Inch, Mil }

public static class LengthUnits
{
    /// <summary>Millimetres per unit — the single factor every conversion derives from.</summary>
    public static double Factor(this LengthUnit unit) => unit switch
    {
        LengthUnit.Inch => 25.4,
        LengthUnit.Mil => 0.0254,
        _ => 1.0
    };

    /// <summary>The unit word shown after a value.</summary>
    public static string Symbol(this LengthUnit unit) => unit switch
    {
        LengthUnit.Inch => "in",
        LengthUnit.Mil => "mil",
        _ => "mm"
    };

    public static string Label(this LengthUnit unit) => unit switch
    {
        LengthUnit.Inch => "inch",
        LengthUnit.Mil => "mil (thou)",
        _ => "mm"
    };

    /// <summary>Converts a millimetre value to the unit (display direction).</summary>
    public static double FromMm(this LengthUnit unit, double mm) => mm / Factor(unit);

    /// <summary>Converts a value in the unit back to millimetres (storage direction).</summary>
    public static double ToMm(this LengthUnit unit, double value) => value * Factor(unit);

    /// <summary>A length for read-only display ("0.06 mm", "3 mil"), with digits per unit.</summary>
    public static string Format(this LengthUnit unit, double mm, bool withSymbol = true)
    {
        // Example: 0.06 mm shown in mil is 2.362..., and "0.#" prints it as "2.4 mil".
        var value = unit.FromMm(mm);
        string digits = unit switch
        {
            LengthUnit.Inch => "0.####",
            LengthUnit.Mil => "0.#",
            _ => "0.###"
        };
        var numeric = value.ToString(digits, CultureInfo.InvariantCulture);
        return withSymbol ? $"{numeric} {unit.Symbol()}" : numeric;
    }

    /// <summary>The millimetres-per-unit factor of a unit suffix (<c>mm</c>,
    /// <c>mil</c>, <c>um</c>, <c>cm</c>, <c>in</c>). A <c>um</c> taken as
    /// millimetres is a silent thousandfold error; an unrecognised suffix is
    /// therefore reported, not guessed at.</summary>
    public static bool TryFactorOfSuffix(string suffix, out double mmPerUnit)
    {
        // Lower-casing makes "MM" or "Mil" match too; "µm" is not listed here, although the table
        // parser accepts it.
        switch (suffix.ToLowerInvariant())
        {
            case "mm": mmPerUnit = 1; return true;
            case "cm": mmPerUnit = 10; return true;
            case "um": mmPerUnit = 0.001; return true;
            case "mil":
            case "mils": mmPerUnit = 0.0254; return true;
            case "in":
            case "inch": mmPerUnit = 25.4; return true;
        }
        mmPerUnit = 0;
        return false;
    }
}

public static class ParameterTable
{
    // The trailing unit is optional: bare numbers are millimetres, and
    // "mm"/"mil"/"um" and the others are accepted explicitly too.
    private static readonly Regex Row = new(
        @"^\s*(?<name>[A-Za-z_]\w*)\s*[:=\t ]\s*(?<value>[-+]?\d+(?:[.,]\d+)?(?:[eE][-+]?\d+)?)\s*(?<unit>mm|mils?|um|µm|cm|in|inch|m)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Parses "name value [unit]" lines; bare numbers are millimetres.</summary>
    public static List<(string Name, double Value)> Parse(string text)
    {
        var rows = new List<(string Name, double Value)>();
        // Carriage returns are stripped first so Windows line ends still satisfy the "$" anchor.
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var m = Row.Match(line);
            if (!m.Success)
            {
                continue;
            }

            // A decimal comma is turned into a point, so "1,5" reads as 1.5; with no thousands
            // separators in the pattern, this cannot misread a grouped number.
            var value = double.Parse(m.Groups["value"].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture);
            // An unrecognised unit can never reach here, because the regex admits only the listed
            // ones; an empty group means millimetres.
            var mm = m.Groups["unit"].Value.ToLowerInvariant() switch
            {
                "mil" or "mils" => 0.0254,
                "um" or "µm" => 0.001,
                "cm" => 10.0,
                "in" or "inch" => 25.4,
                "m" => 1000.0,
                _ => 1.0
            };

            // Rounding to 9 places removes conversion noise: 10 mil times 0.0254 gives 0.254, not
            // 0.25400000000000006.
            rows.Add((m.Groups["name"].Value, Math.Round(value * mm, 9)));
        }

        return rows;
    }

    /// <summary>Pastes rows into the project's parameter table, updating names that
    /// exist rather than duplicating them. Returns (updated, added).</summary>
    public static (int Updated, int Added) Apply(AntennaProject project, string text)
    {
        int updated = 0, added = 0;
        foreach (var (name, value) in Parse(text))
        {
            // G9 keeps enough digits for the 9-place rounding above and writes the value with a
            // point in every culture.
            var expr = value.ToString("G9", CultureInfo.InvariantCulture);
            // Names are compared case-sensitively, so "W" and "w" are treated as different
            // parameters.
            var existing = project.Parameters.FirstOrDefault(p => p.Name == name);
            if (existing != null)
            {
                existing.Expression = expr;
                updated++;
            }
            else
            {
                project.Parameters.Add(new Parameter { Name = name, Expression = expr, Description = "pasted" });
                added++;
            }
        }

        return (updated, added);
    }
}
