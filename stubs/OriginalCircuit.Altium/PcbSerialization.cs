// Stand-in for the OriginalCircuit Altium library (not served by any registry here): the binary
// .PcbDoc / .PcbLib formats are replaced by the same model written as JSON, read and written for real.
using System.Text.Json;
using System.Text.Json.Serialization;
using OriginalCircuit.Altium.Models.Pcb;

namespace OriginalCircuit.Altium.Serialization
{
    internal static class Json
    {
        public static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    }
}

namespace OriginalCircuit.Altium.Serialization.Readers
{
    public sealed class PcbDocReader
    {
        /// <summary>Reads a board document; throws when the stream does not hold one.</summary>
        public PcbDocument Read(Stream stream) =>
            JsonSerializer.Deserialize<PcbDocument>(stream, Json.Options) ?? throw new InvalidDataException("empty board document");
    }
}

namespace OriginalCircuit.Altium.Serialization.Writers
{
    public sealed class PcbLibWriter
    {
        public void Write(PcbLibrary library, Stream stream) => JsonSerializer.Serialize(stream, library, Json.Options);
    }
}
