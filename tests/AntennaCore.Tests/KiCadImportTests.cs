/*
 * Checks the KiCad import path from both ends. A board file is turned into a project, and the
 * project is built into geometry. Its stackup, board outline, copper extent, via and feed are then
 * compared with known values. Non-board input is refused. The S-expression reader that the
 * importer rests on is checked on quoting, nesting, repeated children and numeric fallbacks.
 */
using AntennaCore.Geometry;
using AntennaCore.Import;
using Xunit;

namespace AntennaCore.Tests;

public class KiCadImportTests
{
    [Fact]
    public void BoardImportsWithStackupCopperViaAndFeed()
    {
        // The board file is read from the test output's Data folder, so it has to be copied there
        // with the tests.
        var result = KiCadBoardImporter.ImportFile(Path.Combine("Data", "board.kicad_pcb"));
        var p = result.Project;

        // The stackup comes back top to bottom: front copper, one dielectric layer, back copper.
        Assert.Equal(["F.Cu", "Dielectric1", "B.Cu"], p.Stackup.Select(l => l.Name));
        // The dielectric's thickness, permittivity and loss tangent stay as strings, as project
        // expressions do.
        Assert.Equal(("1.2", "4.3", "0.015"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR, p.Stackup[1].LossTangent));

        var geometry = GeometryBuilder.Build(p);
        // A failed build would otherwise show up only as a null model, so its errors are passed as
        // the assertion message.
        Assert.True(geometry.Success, string.Join("; ", geometry.Errors));
        var m = geometry.Model;
        Assert.Equal(new Bounds(0, 0, 40, 30), m.On("Board").Single().Bounds);
        // y is flipped: the track from KiCad y 105 to 115 runs from 25 down to 15, and the ground
        // fill at KiCad y 121..129 lies at 1..9.
        var top = Bounds.Of(m.On("F.Cu").SelectMany(s => s.Polygon));
        // Rounding to three decimals keeps floating-point noise from the coordinate conversion out
        // of the comparison.
        Assert.Equal((1, 1, 39, 25.5), (Math.Round(top.MinX, 3), Math.Round(top.MinY, 3), Math.Round(top.MaxX, 3), Math.Round(top.MaxY, 3)));

        var via = Assert.Single(p.Vias);
        Assert.Equal(("30", "5", "0.4"), (via.X, via.Y, via.Diameter));
        var feed = Assert.Single(p.Feeds);
        // The feed position is an expression string, so it is parsed with the invariant culture
        // and compared to six digits.
        Assert.Equal(20, double.Parse(feed.X, System.Globalization.CultureInfo.InvariantCulture), 6);
        Assert.Equal(25, double.Parse(feed.Y, System.Globalization.CultureInfo.InvariantCulture), 6);
    }

    [Fact]
    public void FootprintFileIsRefused()
    {
        // Import takes the file text directly, so a bare footprint expression is enough to reach
        // the refusal.
        var ex = Assert.Throws<InvalidDataException>(() => KiCadBoardImporter.Import("(footprint \"X\" (layer \"F.Cu\"))"));
        Assert.Equal("this is a KiCad footprint (.kicad_mod), not a board", ex.Message);
    }

    [Fact]
    public void ReaderHandlesStringsNestingAndFallbacks()
    {
        // The quoted string holds escaped quotes and parentheses, which must not open or close
        // lists.
        var e = SExpr.Parse("(a \"say \\\"hi\\\" (x)\" (b 1.5 (c 2)) (b 3) word)");

        Assert.Equal("a", e.Head);
        // Index 0 is the head, so index 1 is the first item after it.
        Assert.Equal("say \"hi\" (x)", e.S(1));
        // Atoms keeps the plain items after the head, both quoted and bare, and leaves out the
        // nested lists.
        Assert.Equal(["say \"hi\" (x)", "word"], e.Atoms);
        // When a head is repeated, the indexer returns the first match, (b 1.5 ...), and D() reads
        // its first value.
        Assert.Equal(1.5, e["b"]!.D());
        Assert.Equal(2, e["b"]!["c"]!.D(1));
        Assert.Equal([1.5, 3.0], e.All("b").Select(b => b.D()));
        // The first b has no item at index 5, so the fallback 7 is returned.
        Assert.Equal(7, e["b"]!.D(5, 7));
        // Item 4 of the outer list is the word "word", which is not a number, so the fallback is
        // used here too.
        Assert.Equal(7, e.D(4, 7));
        Assert.Null(e["nothing"]);
        // The five items are the head, the string, the two b lists and the word.
        Assert.Equal(5, e.Items.Count);
        // An unclosed list and a second top-level list are both refused.
        Assert.Throws<InvalidDataException>(() => SExpr.Parse("(a (b)"));
        Assert.Throws<InvalidDataException>(() => SExpr.Parse("(a) (b)"));
    }
}
