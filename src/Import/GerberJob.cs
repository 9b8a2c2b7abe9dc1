using System.Globalization;
using System.Text.Json;

namespace AntennaCore.Import;

/// <summary>
/// Reader for a Gerber X2 job file (<c>.gbrjob</c>, JSON): the file function of each listed file, the board thickness
/// from <c>GeneralSpecs</c> and the layer stack from <c>MaterialStackup</c>.
/// Every section is optional; missing values stay null or empty.
/// </summary>
internal sealed class GerberJob
{
    /// <summary>
    /// The nominal board thickness, in millimetres.
    /// </summary>
    public double? BoardThickness { get; private set; }

    /// <summary>
    /// The X2 Material Stackup from top to bottom. Type is Copper, Dielectric and so on, Thickness in millimetres, Er and LossTangent as the file gives them.
    /// </summary>
    public List<(string Type, double Thickness, double? Er, double? LossTangent)> Stack { get; } = new();

    /// <summary>
    /// The file function recorded for the file of this name, or null when the job file lists none.
    /// </summary>
    public string? FunctionOf(string path)
    {
        // Lookup uses only the file name, case-insensitively, so the same name in different
        // directories resolves to one entry.
        return _functions.GetValueOrDefault(Path.GetFileName(path));
    }

    /// <summary>
    /// Parses <paramref name="json"/> as a job file, or returns null when it is not valid JSON.
    /// </summary>
    public static GerberJob? Parse(string json)
    {
        try
        {
            // Trailing commas and comments are tolerated because job files are not always strict
            // JSON.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;
            var job = new GerberJob();

            if (root.TryGetProperty("FilesAttributes", out var files) && files.ValueKind == JsonValueKind.Array)
            {
                foreach (var f in files.EnumerateArray())
                {
                    // Entries without a string Path are skipped even if they carry a function.
                    if (Str(f, "Path") is not { } path)
                    {
                        continue;
                    }

                    if (Str(f, "FileFunction") is { } function)
                    {
                        // A later entry with the same file name overwrites an earlier one.
                        job._functions[Path.GetFileName(path)] = function;
                    }
                }
            }

            if (root.TryGetProperty("GeneralSpecs", out var specs))
            {
                job.BoardThickness = Number(specs, "BoardThickness");
            }

            if (root.TryGetProperty("MaterialStackup", out var stack) && stack.ValueKind == JsonValueKind.Array)
            {
                foreach (var layer in stack.EnumerateArray())
                {
                    // A missing Type becomes empty, so it never matches Copper or Dielectric. A
                    // missing Thickness becomes 0, which keeps the layer out of every gap.
                    job.Stack.Add((Str(layer, "Type") ?? "", Number(layer, "Thickness") ?? 0, Number(layer, "DielectricConstant"), Number(layer, "LossTangent")));
                }
            }

            return job;
        }
        catch (JsonException)
        {
            // Only malformed JSON yields null; a well-formed file with no known sections still
            // returns an empty job.
            return null;
        }
    }

    readonly Dictionary<string, string> _functions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For each pair of adjacent copper layers in the stack, the dielectric between them: the summed thickness,
    /// the series-combined permittivity (sum of h over sum of h/er), and the loss tangent weighted by h/er,
    /// which is null unless every layer in the gap gives one. A layer without a positive permittivity counts as 4.4.
    /// The flag is true when every layer in the gap gives its own positive permittivity.
    /// Returns null when the stack does not hold exactly <paramref name="copperCount"/> copper layers, when there are fewer than two,
    /// or when a gap holds no dielectric of positive thickness.
    /// </summary>
    public List<(double thickness, double epsilonR, double? lossTangent, bool known)>? Dielectrics(int copperCount)
    {
        // Indices of the copper layers in the stack, top to bottom.
        var between = Stack.Select((l, i) => (l, i)).Where(x => x.l.Type.Equals("Copper", StringComparison.OrdinalIgnoreCase)).Select(x => x.i).ToList();
        // Any mismatch with the caller's copper count rejects the whole stack rather than guessing
        // which layers pair up.
        if (between.Count != copperCount || copperCount < 2)
        {
            return null;
        }

        var result = new List<(double thickness, double epsilonR, double? lossTangent, bool known)>();
        for (var i = 0; i + 1 < between.Count; i++)
        {
            // Only layers typed Dielectric with positive thickness count toward a gap. Any other
            // layer type between two coppers is ignored, and a missing or non-positive Er falls
            // back to 4.4.
            var middle = Stack.Skip(between[i] + 1).Take(between[i + 1] - between[i] - 1).Where(l => l.Type.Equals("Dielectric", StringComparison.OrdinalIgnoreCase) && l.Thickness > 0).Select(l => (l.Thickness, Er: l.Er is > 0 ? l.Er.Value : 4.4, l.LossTangent, Given: l.Er is > 0)).ToList();
            if (middle.Count == 0)
            {
                return null;
            }

            // The total dielectric thickness in this gap and the sum of h/er for the series combination.
            var t = middle.Sum(l => l.Thickness);
            // Series combination: 0.2 mm at Er 4 plus 0.1 mm at Er 2 gives sumH = 0.05 + 0.05 =
            // 0.1, so Er = 0.3 / 0.1 = 3.
            var sumH = middle.Sum(l => l.Thickness / l.Er);
            // Df weights each layer by h/er. With Df 0.02 and 0.01 on the layers above, (0.001 +
            // 0.0005) / 0.1 = 0.015. One missing loss tangent makes the whole gap's Df null.
            result.Add((t, t / sumH, middle.All(l => l.LossTangent is not null) ? middle.Sum(l => l.Thickness * l.LossTangent!.Value / l.Er) / sumH : null, middle.All(l => l.Given)));
        }

        return result;
    }

    static string? Str(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    static double? Number(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v))
        {
            return null;
        }

        if (v.ValueKind == JsonValueKind.Number)
        {
            return v.GetDouble();
        }

        // Numbers written as strings are accepted and parsed with the invariant culture, so "1.6"
        // reads the same on every machine.
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}
