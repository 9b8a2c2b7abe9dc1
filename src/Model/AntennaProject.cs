using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AntennaCore.Model;

/// <summary>
/// The whole design: what a .antenna project file holds, and what the editor works on.
///
/// Everything the simulation generator produces is derived from this object. Nothing about
/// the generated files is stored in it, so a project file stays small and diffable.
/// </summary>
public class AntennaProject
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Name { get; set; } = "New antenna";
    public string Description { get; set; } = "";

    public LengthUnit Units { get; set; }

    public ObservableCollection<Parameter> Parameters { get; set; } = new();

    /// <summary>
    /// Stack-up, ordered top to bottom. Metal layers and dielectric layers interleave freely;
    /// two dielectric layers in a row are a multilayer board, and one dielectric layer between
    /// two metals is the usual printed antenna.
    /// </summary>
    public ObservableCollection<StackLayer> Stackup { get; set; } = TwoLayerStackup("0.8", "4.5", "0.02");

    public ObservableCollection<ShapeDef> Shapes { get; set; } = new();
    public ObservableCollection<FeedDef> Feeds { get; set; } = new();
    public ObservableCollection<ViaDef> Vias { get; set; } = new();

    /// <summary>Solid dielectric objects.</summary>
    public ObservableCollection<VolumeDef> Volumes { get; set; } = new();

    public ObservableCollection<HoleDef> Holes { get; set; } = new();

    public SimulationSettings Simulation { get; set; } = new();

    /// <summary>Editor grid pitch in millimetres. Purely a UI aid, not part of the simulation.</summary>
    public double GridSize { get; set; } = 1;

    /// <summary>A stable fingerprint of everything that determines the simulated model. Two
    /// designs with the same fingerprint have the same simulation data and may share results; a
    /// change to anything that geometry depends on changes it.</summary>
    public string DesignHash()
    {
        // Volumes and holes are left out when there are none, so designs saved before they existed
        // keep the same hash.
        var model = Volumes.Count == 0
            ? (object)new { Parameters, Stackup, Shapes, Feeds, Vias, Simulation }
            : new { Parameters, Stackup, Shapes, Feeds, Vias, Simulation, Volumes };
        if (Holes.Count > 0) model = new { model, Holes };
        // The first 16 hex characters of a SHA-256 of the indented JSON. The fingerprint depends
        // on property order and serializer options, so changing JsonOptions changes every hash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(model, JsonOptions))).Substring(0, 16);
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StoredResults? Results { get; set; }

    public static ObservableCollection<StackLayer> TwoLayerStackup(string thickness, string epsilonR, string lossTangent)
        => new()
        {
            new StackLayer { Name = "Top", Kind = StackKind.Metal },
            new StackLayer { Name = "Substrate", Kind = StackKind.Dielectric, Thickness = thickness, EpsilonR = epsilonR, LossTangent = lossTangent },
            new StackLayer { Name = "Bottom", Kind = StackKind.Metal },
        };

    public IEnumerable<string> MetalLayerNames => Stackup.Where(l => l.Kind == StackKind.Metal).Select(l => l.Name);

    // The old form: one board between two sheets. Converted to a stack-up the moment it is loaded
    // rather than read again, because everything downstream speaks one language.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BoardDef? Board { get; set; }

    public void Normalize()
    {
        if (Board is not null)
        {
            // The old board always becomes a two-metal stack, replacing whatever Stackup was
            // deserialized.
            Stackup = TwoLayerStackup(Board.Thickness, Board.EpsilonR, Board.LossTangent);
            // Set to null so the WhenWritingNull rule keeps it out of the next save.
            Board = null;
        }

        // In-plane feeds used to name their side in the mode; they now name their metal layer.
        // Anything saved by an earlier version is updated on open.
        var metalNames = MetalLayerNames.ToList();
        foreach (var f in Feeds)
        {
            // The top of the stack is the first metal layer, because Stackup is ordered top to
            // bottom. With no metal layers the feed gets an empty layer name.
            if (f.Mode == FeedMode.InPlaneTop) { f.Mode = FeedMode.InPlane; f.Layer = metalNames.FirstOrDefault() ?? ""; }
            else if (f.Mode == FeedMode.InPlaneBottom) { f.Mode = FeedMode.InPlane; f.Layer = metalNames.LastOrDefault() ?? ""; }
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static AntennaProject FromJson(string json)
    {
        var project = JsonSerializer.Deserialize<AntennaProject>(json, JsonOptions)
            ?? throw new InvalidDataException("Empty project file");
        project.Normalize();
        return project;
    }

    public void Save(string path) => File.WriteAllText(path, ToJson());
    public static AntennaProject Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>
    /// A deep copy made by round-tripping through JSON. It also runs Normalize, and drops Value
    /// because Value is not serialized.
    /// </summary>
    public AntennaProject Clone() => FromJson(ToJson());
}

public class Parameter : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = "";
    private string _expression = "0";
    /// <summary>
    /// Raises a change event only on a real change, so setting the same value again does not
    /// trigger any update that depends on it.
    /// </summary>
    public string Expression { get => _expression; set { if (_expression == value) return; _expression = value; PropertyChanged?.Invoke(this, new("Expression")); } }
    public string Description { get; set; } = "";
    public string Min { get; set; } = "";
    public string Max { get; set; } = "";

    private string _value = "";
    /// <summary>
    /// Value is not saved in the project file.
    /// </summary>
    [JsonIgnore]
    public string Value { get => _value; set { if (_value == value) return; _value = value; PropertyChanged?.Invoke(this, new("Value")); } }
}

/// <summary>
/// The old, fixed form of the dielectric: one layer between the two copper sheets. Kept only so
/// projects saved before the stack-up became editable still open; nothing writes it any more.
/// </summary>
public class BoardDef
{
    public string Thickness { get; set; } = "0.8";
    public string EpsilonR { get; set; } = "4.5";
    public string LossTangent { get; set; } = "0.02";
}

/// <summary>One row of the stack-up. Metal layers and dielectric layers interleave freely.</summary>
public class StackLayer
{
    public StackKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string Thickness { get; set; } = "";
    public string EpsilonR { get; set; } = "";
    public string LossTangent { get; set; } = "";
}

/// <summary>
/// A 2D shape on a named metal layer. The element used to draw it, and whether it adds or
/// subtracts, live in <see cref="Kind"/>.
/// </summary>
public class ShapeDef
{
    public const string BoardLayer = "Board";

    public ShapeKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string Layer { get; set; } = "Top";

    public bool Enabled { get; set; } = true;
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Length { get; set; } = "1";
    public string Width { get; set; } = "1";
    public string Radius { get; set; } = "1";
    public string Rotation { get; set; } = "0";
    /// <summary>Corners for a polygon, whitespace separated coordinate pairs.</summary>
    public string Points { get; set; } = "";

    /// <summary>Fold lines across the shape; empty for a flat one.</summary>
    public string Folds { get; set; } = "";
    /// <summary>Distance between hole centres along the fold line, in millimetres. Smaller removes
    /// more copper and makes the sheet easier to fold around a corner. Zero or empty picks one
    /// from the fold line's length so a long bend gets enough holes.</summary>
    public string Pitch { get; set; } = "";
}

/// <summary>A port and the line feeding it. Several ports give several S11 measurements in
/// one simulation; a two-port measures coupling.</summary>
public class FeedDef
{
    public FeedMode Mode { get; set; }
    public string Name { get; set; } = "Feed";
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";

    /// <summary>End point of <see cref="FeedMode.InPlane"/> only.</summary>
    public string X2 { get; set; } = "0";
    public string Y2 { get; set; } = "0";

    /// <summary>The metal layer the feed sits on.</summary>
    public string Layer { get; set; } = "";

    /// <summary>The metal layer at the far end of the feed.</summary>
    public string ToLayer { get; set; } = "";

    /// <summary>Port impedance in ohms.</summary>
    public string Impedance { get; set; } = "50";
}

/// <summary>A via between two metal layers. Assumed filled and conductive: it shorts its two
/// ends together at a point, a small PEC cylinder spanning the stack between them. The
/// diameter does not truly matter at the wavelengths simulated here for the resonance, only
/// the shorting point does.</summary>
public class ViaDef
{
    public string Name { get; set; } = "Via";
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string FromLayer { get; set; } = "";
    public string ToLayer { get; set; } = "";
    public string Diameter { get; set; } = "";
}

/// <summary>A hole through the board at a point.</summary>
public class HoleDef
{
    public string Name { get; set; } = "Hole";
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Diameter { get; set; } = "1";
}
