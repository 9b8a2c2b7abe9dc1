/*
 * Imports the Gerber and drill set under Data/gerber from a single file, from the folder and from
 * a zip, and checks each result with the same board assertions. A set without copper must be
 * refused. Further cases feed text straight to GerberReader, for aperture blocks and
 * step-and-repeat, and to ExcellonReader, for units, zero formats and slots.
 */
using System.Globalization;
using System.IO.Compression;
using AntennaCore.Geometry;
using AntennaCore.Import;
using Xunit;

namespace AntennaCore.Tests;

public class GerberImportTests
{
    private static readonly string Set = Path.Combine("Data", "gerber");

    private static void AssertBoard(ImportResult result)
    {
        var p = result.Project;
        Assert.Equal(["Top", "Dielectric1", "Bottom"], p.Stackup.Select(l => l.Name));
        // Besides thickness and permittivity, the loss tangent must be carried into the stack as
        // "0.015".
        Assert.Equal(("1.2", "4.3", "0.015"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR, p.Stackup[1].LossTangent));
        var geometry = GeometryBuilder.Build(p);
        Assert.True(geometry.Success, string.Join("; ", geometry.Errors));
        Assert.Equal(new Bounds(0, 0, 50, 40), geometry.Model.On("Board").Single().Bounds);
        Assert.NotEmpty(geometry.Model.On("Top"));
        Assert.NotEmpty(geometry.Model.On("Bottom"));
        var via = Assert.Single(p.Vias);
        Assert.Equal(("30", "5", "0.4", "Top", "Bottom"), (via.X, via.Y, via.Diameter, via.FromLayer, via.ToLayer));
        var feed = Assert.Single(p.Feeds);
        Assert.Equal(("20", "25", "Top", "Bottom"), (feed.X, feed.Y, feed.Layer, feed.ToLayer));
        // The feed choices list each candidate pad as text, and the test expects this exact
        // wording for the antenna pad.
        Assert.Contains("AE1.1 ANT (net ANT)", result.FeedChoices);
    }

    [Fact]
    public void FolderImports()
    {
        AssertBoard(GerberBoardImporter.ImportFile(Path.Combine(Set, "board-F_Cu.gbr")));
        // Both one file of the set and the folder's full path must pull in the whole set, since
        // AssertBoard needs the copper, the outline and the drills.
        AssertBoard(GerberBoardImporter.ImportFile(Path.GetFullPath(Set)));
    }

    [Fact]
    public void ZipImports()
    {
        var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "board.zip");
        ZipFile.CreateFromDirectory(Set, zip);
        var result = GerberBoardImporter.ImportFile(zip);
        // The project name comes from the zip's file name without its extension.
        Assert.Equal("board", result.Project.Name);
        AssertBoard(result);
    }

    [Fact]
    public void SetWithoutCopperIsRefused()
    {
        // The roles are detected from these two files, an outline and a plated drill file. Neither
        // is copper, so Import throws.
        var set = GerberSet.Load([Path.Combine(Set, "board-Edge_Cuts.gbr"), Path.Combine(Set, "board-PTH.drl")]);
        Assert.Equal([GerberRole.Outline, GerberRole.PlatedDrill], set.Files.Select(f => f.Role));
        var ex = Assert.Throws<InvalidDataException>(() => GerberBoardImporter.Import(set));
        Assert.StartsWith("None of the files is a copper layer", ex.Message);
    }

    [Fact]
    public void BlockAndRepeatedFlashesStandWhereTheyArePlaced()
    {
        // FSLAX46 with MOMM means six decimals in mm, so X1000000 is 1 mm. Block D20 holds a 1x1
        // flash at (1,0); flashing D20 at (10,10) and (20,10) places it at (11,10) and (21,10).
        // SRX2Y1I30J0 repeats its contents twice, 30 mm apart in X, so the flash lands at (0,0)
        // and (30,0).
        const string text = "%FSLAX46Y46*%\n%MOMM*%\n%ADD10R,1X1*%\n%ADD11C,0.5*%\n%ABD20*%\nD10*\nX1000000Y0D03*\n%AB*%\n"
            + "D20*\nX10000000Y10000000D03*\nX20000000Y10000000D03*\n"
            + "%SRX2Y1I30J0*%\nD10*\nX0Y0D03*\nD11*\nX0Y0D02*\nX5000000Y0D01*\n%SR*%\nM02*\n";
        static (double, double) At(GerberFlash f) => (Math.Round(f.At.x, 6), Math.Round(f.At.y, 6));

        var image = GerberReader.Read(text);
        Assert.Equal([(11.0, 10.0), (21.0, 10.0), (0.0, 0.0), (30.0, 0.0)], image.Flashes.Select(At));
        Assert.All(image.Flashes, f => Assert.Equal(1, f.Diameter, 9));

        var lines = GerberReader.Read(text, false);
        // The 0.5 mm line from x 0 to 5 inside the step-and-repeat is also drawn twice, starting
        // at x 0 and at x 30.
        Assert.Equal([0.0, 30.0], lines.Lines.Select(l => Math.Round(l[0].x, 6)));
        Assert.Equal([0.5, 0.5], lines.LineWidths);
    }

    [Fact]
    public void ExcellonUnitsZerosAndSlots()
    {
        // INCH,TZ keeps trailing zeros, so digits are read with four decimals: X015 is 0.0015 in,
        // or 0.0381 mm, and Y-01 is -0.0001 in, or -0.00254 mm. Y002 keeps the previous X. The
        // 0.020 in tool gives 0.508 mm. The hit under T2, which the header never defines, adds no
        // hole, and exactly one warning is expected.
        var inch = ExcellonReader.Read("M48\nINCH,TZ\nT1C0.020\n%\nT1\nX015Y-01\nY002\nT2\nX1Y1\nM30\n");
        Assert.Equal([(0.0381, -0.00254), (0.0381, 0.00508)], inch.Holes.Select(h => (Math.Round(h.At.x, 6), Math.Round(h.At.y, 6))));
        Assert.Equal(0.508, inch.Holes[0].Diameter, 9);
        // The header states no plating, so Plated stays null rather than true or false.
        Assert.Null(inch.Holes[0].Plated);
        Assert.Single(inch.Warnings);

        // METRIC,LZ,000.000 keeps leading zeros in a 3.3 format, so X0125 is 12.5 and Y005 is 5.
        // The G85 hit and the routed G00..M15..G01..M16 path both count as slots, not holes. The
        // NonPlated attribute makes the one hole unplated.
        var metric = ExcellonReader.Read("M48\nMETRIC,LZ,000.000\n; #@! TA.AperFunction,NonPlated,NPTH,ComponentDrill\nT3C1.0\n%\nT3\nX0125Y005\nX10.5Y2.25G85X12.5Y2.25\nG00X1Y1\nM15\nG01X5Y1\nM16\nG05\nM30\n");
        var hole = Assert.Single(metric.Holes);
        Assert.Equal((12.5, 5.0, 1.0, false), (hole.At.x, hole.At.y, hole.Diameter, hole.Plated));
        Assert.Equal(2, metric.Slots);
    }
}
