using System.IO.Compression;
using System.Text.RegularExpressions;

namespace AntennaCore.Import;

/// <summary>One file of a Gerber set and what it is taken for.</summary>
public sealed class GerberFile
{
    public required string Name { get; init; }
    public required string Text { get; init; }
    public GerberRole Role { get; set; }
    /// <summary>Copper order, 1 = top.</summary>
    public int Layer { get; set; }
    /// <summary>Its X2 file function, from the job file or the file itself.</summary>
    public string? Function { get; init; }
    public bool IsExcellon { get; init; }
}

/// <summary>The fabrication outputs of a board: Gerber and drill files, and the job file when there is one.</summary>
public sealed class GerberSet
{
    /// <summary>A copper layer number past every inner layer, for a bottom layer known by name only.</summary>
    private const int BottomLayer = 100;

    public List<GerberFile> Files { get; } = [];
    internal GerberJob? Job { get; private set; }

    /// <summary>Each path is a folder (every file in it), a single file, or a .zip of the outputs.</summary>
    public static GerberSet Load(IEnumerable<string> paths)
    {
        var texts = new List<(string Name, string Text)>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
                texts.AddRange(Directory.GetFiles(path).Order().Select(f => (Path.GetFileName(f), File.ReadAllText(f))));
            else if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(path);
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    using var reader = new StreamReader(entry.Open());
                    texts.Add((entry.Name, reader.ReadToEnd()));
                }
            }
            else texts.Add((Path.GetFileName(path), File.ReadAllText(path)));
        }

        var set = new GerberSet();
        var job = texts.FirstOrDefault(t => t.Name.EndsWith(".gbrjob", StringComparison.OrdinalIgnoreCase));
        if (job.Text is not null) set.Job = GerberJob.Parse(job.Text);
        foreach (var (name, text) in texts)
        {
            bool excellon = IsExcellon(text);
            var function = set.Job?.FunctionOf(name) ?? (excellon ? null : GerberReader.FileFunction(text));
            var file = new GerberFile { Name = name, Text = text, Function = function, IsExcellon = excellon };
            if (!excellon && !GerberReader.IsGerber(text)) file.Role = GerberRole.Ignore;
            else (file.Role, file.Layer) = function is not null ? FromFunction(function) : FromName(name, excellon);
            set.Files.Add(file);
        }
        return set;
    }

    private static bool IsExcellon(string text) =>
        Regex.IsMatch(text, @"^\s*(M48|T\d+C\d*\.?\d)", RegexOptions.Multiline) && !GerberReader.IsGerber(text);

    /// <summary>Role and copper layer from an X2 file function such as "Copper,L2,Bot" or "Plated,1,2,PTH".</summary>
    private static (GerberRole, int) FromFunction(string function)
    {
        var parts = function.Split(',');
        return parts[0].Trim() switch
        {
            "Copper" => (GerberRole.Copper, parts.Length > 1 && int.TryParse(parts[1].Trim().TrimStart('L'), out var l) ? l : 1),
            "Profile" => (GerberRole.Outline, 0),
            "Plated" => (GerberRole.PlatedDrill, 0),
            "NonPlated" => (GerberRole.NonPlatedDrill, 0),
            _ => (GerberRole.Ignore, 0),
        };
    }

    /// <summary>Role and copper layer from the usual file names of the CAD programs.</summary>
    private static (GerberRole, int) FromName(string name, bool excellon)
    {
        var lower = name.ToLowerInvariant();
        var ext = Path.GetExtension(lower);
        if (excellon)
            return (Regex.IsMatch(lower, @"npth|non[-_]?plated") ? GerberRole.NonPlatedDrill : GerberRole.PlatedDrill, 0);
        if (ext == ".gtl" || Regex.IsMatch(lower, @"f[._]cu|top[._-]?(copper|layer)|copper[._-]?top")) return (GerberRole.Copper, 1);
        if (ext == ".gbl" || Regex.IsMatch(lower, @"b[._]cu|bottom[._-]?(copper|layer)|copper[._-]?bottom")) return (GerberRole.Copper, BottomLayer);
        if (Regex.Match(lower, @"\.g(\d+)$|in(\d+)[._]cu") is { Success: true } inner)
            return (GerberRole.Copper, 1 + int.Parse(inner.Groups[1].Success ? inner.Groups[1].Value : inner.Groups[2].Value));
        if (ext is ".gko" or ".gm1" or ".gml" || Regex.IsMatch(lower, @"edge[._]cuts|outline|profile"))
            return (GerberRole.Outline, 0);
        return (GerberRole.Ignore, 0);
    }
}
