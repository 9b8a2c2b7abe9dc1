using AntennaCore.Model;

namespace AntennaCore.Import;

/// <summary>
/// Outcome of an import, possibly awaiting user input about which copper pad
/// is the feed. The <see cref="Project"/> holds everything the importer could
/// map automatically; the feed content is added on top:
/// call <see cref="FindFeed"/> with a choice or an arbitrary net name, then
/// pass the resulting pad list to <see cref="PlaceFeed"/>.
/// </summary>
public class ImportResult
{
    /// <summary>The imported project.</summary>
    public required AntennaProject Project { get; init; }

    /// <summary>
    /// One-line notices for the host to show, in display order: what was mapped,
    /// dropped, hinted.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>Whether a warning is a topic the host singles out above the flat
    /// import-notices list (the feed notes, the dropped-tag note, and
    /// the stackup notes), so a host can render each set where it fits best.</summary>
    public static bool IsFormTopic(string warning)
        => warning.StartsWith("Feed placed at", StringComparison.Ordinal)
        || warning.StartsWith("Several feed-like", StringComparison.Ordinal)
        || warning.StartsWith("Eagle files do not store", StringComparison.Ordinal)
        || warning.StartsWith("No physical stackup", StringComparison.Ordinal)
        || warning.StartsWith("No layer stack", StringComparison.Ordinal)
        || warning.StartsWith("Gerber files have no layer stack", StringComparison.Ordinal);

    /// <summary>
    /// Net names offered as feed candidates.
    /// </summary>
    public List<string> FeedChoices { get; } = new();

    /// <summary>Further pad names offered after <see cref="FeedChoices"/>.</summary>
    public List<string> OtherPads { get; } = new();

    /// <summary>Index of <paramref name="text"/> in <see cref="FeedChoices"/> followed by
    /// <see cref="OtherPads"/>: an exact case-insensitive match first, else the first
    /// entry containing it; -1 when none does.</summary>
    public int FindFeed(string text)
    {
        // Indices span both lists as one sequence: an index below FeedChoices.Count is a feed
        // choice, anything above it falls in OtherPads, offset by that count. With 3 choices and 2
        // pads, index 4 is the second pad.
        var all = FeedChoices.Concat(OtherPads).ToList();
        // An exact match wins over an earlier partial one, so typing "GND" picks "GND" even when
        // "AGND" comes first.
        int i = all.FindIndex(n => n.Equals(text, StringComparison.OrdinalIgnoreCase));
        // The containment pass returns the first hit in list order, so feed choices always beat
        // other pads. An empty text is contained in every name and yields 0 whenever either list
        // has entries.
        return i < 0 ? all.FindIndex(n => n.Contains(text, StringComparison.OrdinalIgnoreCase)) : i;
    }

    /// <summary>Fills the feed of <see cref="Project"/> for a chosen index and pad list.
    /// Returns whether it placed anything.</summary>
    public Func<int, List<string>, bool>? PlaceFeed { get; set; }
}
