// Stand-in for the OriginalCircuit Altium library (not served by any registry here): Altium's
// coordinate type, only what AntennaCore's importer and writer call.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OriginalCircuit.Eda.Primitives;

/// <summary>A length in Altium's raw units, 10 000 per mil.</summary>
[JsonConverter(typeof(CoordJsonConverter))]
public readonly record struct Coord(int Raw)
{
    private const double RawPerMm = 10000 / 0.0254;

    public static Coord FromRaw(int raw) => new(raw);

    public double ToMm() => Raw / RawPerMm;
}

/// <summary>A point in raw units.</summary>
public readonly record struct CoordPoint(Coord X, Coord Y);

/// <summary>A coordinate is stored as its raw number.</summary>
public sealed class CoordJsonConverter : JsonConverter<Coord>
{
    public override Coord Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetInt32());
    public override void Write(Utf8JsonWriter writer, Coord value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Raw);
}
