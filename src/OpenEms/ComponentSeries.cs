namespace AntennaCore.OpenEms;

/// <summary>
/// One part: exact value, supplier part number.
/// </summary>
/// <param name="Value">Component value, in henries or farads.</param>
/// <param name="PartNumber">Supplier part number.</param>
public sealed record ComponentPart(double Value, string PartNumber);

/// <summary>
/// A vendor's stocked inductors and capacitors. Matching tools assume
/// continuous values, but stocked parts come in discrete steps.
/// </summary>
public sealed class ComponentSeries
{
    /// <summary>
    /// Shown to the user as the kit name.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// Values are in henries; the nH figures in the table are scaled by 1e-9.
    /// </summary>
    public required IReadOnlyList<ComponentPart> Inductors { get; init; }
    /// <summary>
    /// Values are in farads, scaled from pF by 1e-12.
    /// </summary>
    public required IReadOnlyList<ComponentPart> Capacitors { get; init; }

    /// <summary>
    /// Kinds not listed, such as resistors, map to an empty list, which leaves those topologies
    /// with no candidates.
    /// </summary>
    public IReadOnlyList<ComponentPart> For(MatchElementKind kind) => kind switch
    {
        MatchElementKind.SeriesL or MatchElementKind.ShuntL => Inductors,
        MatchElementKind.SeriesC or MatchElementKind.ShuntC => Capacitors,
        _ => [],
    };

    /// <summary>The part of exactly this value, or null.</summary>
    public ComponentPart? Find(MatchElementKind kind, double value) =>
        For(kind).FirstOrDefault(
            p => Math.Abs(p.Value / value - 1) < 1e-6);

    /// <summary>The nearest part by ratio, in either direction.</summary>
    public ComponentPart? Nearest(MatchElementKind kind, double value) =>
        !(value > 0) ? null
        : For(kind).OrderBy(p => Math.Abs(Math.Log(p.Value / value))).FirstOrDefault();

    /// <summary>
    /// Würth WE-MK 0402 wirewound inductors and WCAP-CSRF 0402 RF capacitors,
    /// as supplied in their design kits.
    /// </summary>
    public static ComponentSeries WurthKits { get; } = new()
    {
        Name = "Würth design kits (WE-MK 0402, WCAP-CSRF 0402)",
        Inductors = new (double nH, string number)[]
        {
            (1, "7447840010"), (1.2, "7447840012"), (1.5, "7447840015"),
            (1.8, "7447840018"), (2, "7447840020"), (2.2, "7447840022"),
            (2.7, "7447840027"), (3, "7447840030"), (3.3, "7447840033"),
            (3.9, "7447840039"), (4.7, "7447840047"), (5.6, "7447840056"),
            (6.8, "7447840068"), (7.5, "7447840075"), (8.2, "7447840082"),
            (10, "7447840110"), (12, "7447840112"), (15, "7447840115"),
            (18, "7447840118"), (22, "7447840122"), (27, "7447840127"),
            (33, "7447840133"), (39, "7447840139"), (47, "7447840147"),
            (56, "7447840156"), (68, "7447840168"), (82, "7447840182"),
            (100, "7447840210"), (120, "7447840212"), (150, "7447840215"),
            (180, "7447840218"), (220, "7447840222"), (270, "7447840227"),
        }.Select(p => new ComponentPart(p.nH * 1e-9, p.number)).ToList(),
        Capacitors = new (double pF, string number)[]
        {
            (0.2, "885392005146"), (0.3, "885392005001"), (0.4, "885392005002"),
            (0.5, "885392005004"), (0.7, "885392005019"), (0.8, "885392005130"),
            (0.9, "885392005022"), (1, "885392005005"), (1.2, "885392005024"),
            (1.5, "885392005007"), (1.8, "885392005008"), (2, "885392005030"),
            (2.2, "885392005032"), (2.3, "885392005009"), (2.4, "885392005034"),
            (2.7, "885392005037"), (3, "885392005010"), (3.3, "885392005011"),
            (3.6, "885392005044"), (3.9, "885392005047"), (4.3, "885392005051"),
            (4.7, "885392005012"), (5.1, "885392005058"), (5.6, "885392005013"),
            (6.2, "885392005068"), (6.8, "885392005074"), (7.5, "885392005081"),
            (8.2, "885392005088"), (9.1, "885392005097"), (10, "885392005106"),
            (12, "885392005127"), (15, "885392005110"), (18, "885392005147"),
            (20, "885392005131"), (22, "885392005114"), (27, "885392005116"),
        }.Select(p => new ComponentPart(p.pF * 1e-12, p.number)).ToList(),
    };
}
