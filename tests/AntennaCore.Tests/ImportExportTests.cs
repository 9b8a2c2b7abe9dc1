/*
 * Covers the board importers for Eagle files and MATLAB pcbStack scripts, including moving the
 * feed to another candidate pad and refusing Eagle files with no board. It also covers the KiCad
 * and Eagle footprint writers on the printed IFA template, checking the same outline, copper, feed
 * and via counts as the Altium writer test.
 */
using System.Globalization;
using System.Xml.Linq;
using AntennaCore.Export;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using Xunit;

namespace AntennaCore.Tests;

public class ImportExportTests
{
    /// <summary>
    /// Parsing with the invariant culture reads "24.5" as 24.5 on every machine, whatever its
    /// locale.
    /// </summary>
    private static double N(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    [Fact]
    public void EagleBoardImports()
    {
        var result = EagleBoardImporter.ImportFile(Path.Combine("Data", "board.brd"));
        var p = result.Project;

        Assert.Equal(["Top", "Dielectric1", "Bottom"], p.Stackup.Select(l => l.Name));
        Assert.Equal("1.2", p.Stackup[1].Thickness);
        var geometry = GeometryBuilder.Build(p);
        Assert.True(geometry.Success, string.Join("; ", geometry.Errors));
        var m = geometry.Model;
        Assert.Equal(new Bounds(0, 0, 40, 30), m.On("Board").Single().Bounds);
        Assert.NotEmpty(m.On("Top"));
        Assert.NotEmpty(m.On("Bottom"));
        var via = Assert.Single(p.Vias);
        Assert.Equal(("30", "5", "0.4", "Top", "Bottom"), (via.X, via.Y, via.Diameter, via.FromLayer, via.ToLayer));
        var feed = Assert.Single(p.Feeds);
        // Unlike the via, the feed's coordinates are compared as parsed numbers, so any text form
        // of 20 and 25 passes.
        Assert.Equal((20.0, 25.0, "Top", "Bottom"), (N(feed.X), N(feed.Y), feed.Layer, feed.ToLayer));
    }

    [Fact]
    public void ChoosingAnotherPadMovesTheFeed()
    {
        var result = EagleBoardImporter.ImportFile(Path.Combine("Data", "board.brd"));

        // FindFeed returns the index of the matching choice, 1 here, or -1 when none matches.
        // PlaceFeed then moves the project's single feed to that pad and returns true.
        int rf = result.FindFeed("ae1.rf");
        Assert.Equal(1, rf);
        Assert.True(result.PlaceFeed!(rf, result.Warnings));

        var feed = Assert.Single(result.Project.Feeds);
        // The chosen pad is 4 mm to the right of the first feed at (20, 25).
        Assert.Equal((24.0, 25.0), (N(feed.X), N(feed.Y)));
        Assert.Equal(-1, result.FindFeed("nothing"));
    }

    [Fact]
    public void EagleFileWithoutBoardIsRefused()
    {
        // A valid Eagle document that holds only a schematic must be refused, because the importer
        // needs a <board> element.
        var doc = XDocument.Parse("<eagle><drawing><schematic/></drawing></eagle>");
        var ex = Assert.Throws<InvalidDataException>(() => EagleBoardImporter.Import(doc));
        Assert.Contains("has no <board>", ex.Message);
    }

    [Fact]
    public void MatlabScriptImports()
    {
        var result = MatlabPcbImporter.ImportFile(Path.Combine("Data", "antenna.m"));
        var p = result.Project;

        Assert.Equal(["top", "d", "ground"], p.Stackup.Select(l => l.Name));
        Assert.Equal(("1.6", "4.3", "0.02"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR, p.Stackup[1].LossTangent));
        var geometry = GeometryBuilder.Build(p);
        Assert.True(geometry.Success, string.Join("; ", geometry.Errors));
        var m = geometry.Model;
        Assert.Equal(new Bounds(0, 0, 40, 30), m.On("Board").Single().Bounds);
        // Three shapes end up on "top", among them arm and stub. The script's "bar" must not
        // become a shape.
        Assert.Equal(3, m.On("top").Count());
        var arm = m.Shapes.Single(s => s.Name == "arm").Bounds;
        // The arm is 2 wide and 25 long, at X 19..21 and Y 11..36. The stub below it fills Y
        // 10..11, and the feed sits at the stub's middle, Y 10.5, spanning the 1.6 stack.
        Assert.Equal((19, 11, 21, 36), (Math.Round(arm.MinX, 6), Math.Round(arm.MinY, 6), Math.Round(arm.MaxX, 6), Math.Round(arm.MaxY, 6)));
        var stub = m.Shapes.Single(s => s.Name == "stub").Bounds;
        Assert.Equal((19, 10, 21, 11), (Math.Round(stub.MinX, 6), Math.Round(stub.MinY, 6), Math.Round(stub.MaxX, 6), Math.Round(stub.MaxY, 6)));
        Assert.DoesNotContain(m.Shapes, s => s.Name == "bar");
        Assert.Equal(2, m.Vias.Count);
        Assert.Equal((5.0, 5.0, 0.4), (m.Vias[0].Position.X, m.Vias[0].Position.Y, m.Vias[0].Diameter));
        var feed = Assert.Single(m.Feeds);
        Assert.Equal((20.0, 10.5, 0.0, 1.6), (feed.Start.X, feed.Start.Y, feed.Z1, feed.Z2));
    }

    [Fact]
    public void MatlabScriptWithoutPcbStackIsReported()
    {
        // A script without a pcbStack gives a warning and an empty feed list instead of an
        // exception.
        var result = MatlabPcbImporter.Import("a = antenna.Rectangle;\na.Length = 0.01;");
        Assert.Contains("No pcbStack object found", result.Warnings);
        Assert.Empty(result.Project.Feeds);
    }

    [Fact]
    public void KiCadFootprintCarriesOutlineCopperFeedAndVias()
    {
        var model = GeometryBuilder.Build(Templates.PrintedIfa()).Model;
        // The KiCad writer returns the footprint as text. Splitting on '\n' lets each element be
        // matched on its own line.
        var lines = KiCadFootprintWriter.Write(model, "Printed IFA").Split('\n');

        Assert.StartsWith("(footprint \"Printed_IFA\"", lines[0]);
        Assert.Single(lines, l => l.Contains("(fp_poly") && l.Contains("\"F.Fab\""));
        // Copper is written as four solid F.Cu polygons and one B.Cu polygon, the same counts as
        // the Altium and Eagle writers.
        Assert.Equal(4, lines.Count(l => l.Contains("(fp_poly") && l.Contains("(fill solid) (layer \"F.Cu\")")));
        Assert.Equal(1, lines.Count(l => l.Contains("(fp_poly") && l.Contains("(layer \"B.Cu\")")));
        Assert.Single(lines, l => l.Contains("(pad \"1\" smd rect (at 0 0)"));
        // The five via pads share number "2" and a 0.3 drill.
        Assert.Equal(5, lines.Count(l => l.Contains("(pad \"2\" thru_hole circle") && l.Contains("(drill 0.3)")));
        // The ground stub via sits 3 mm left of the feed and 1 mm below the ground edge; KiCad's y grows downward.
        Assert.Contains(lines, l => l.Contains("(pad \"2\" thru_hole circle (at -3 1)"));
    }

    [Fact]
    public void EagleLibraryCarriesOutlineCopperFeedAndVias()
    {
        var model = GeometryBuilder.Build(Templates.PrintedIfa()).Model;
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ifa.lbr");
        // The writer returns an XDocument. Saving and reloading it checks the file as it stands on
        // disk.
        EagleLibraryWriter.Write(model, "Printed IFA").Save(path);

        var doc = XDocument.Load(path);
        Assert.Equal("eagle", doc.DocumentType!.Name);
        var pkg = doc.Descendants("package").Single();
        // The Eagle package name is the title in upper case with an underscore.
        Assert.Equal("PRINTED_IFA", (string?)pkg.Attribute("name"));
        Assert.Equal(4, pkg.Elements("wire").Count(w => (string?)w.Attribute("layer") == "51"));
        // Eagle's layer 1 is Top and 16 is Bottom, so four rectangles must be top copper and one
        // bottom copper.
        Assert.Equal(4, pkg.Elements("rectangle").Count(r => (string?)r.Attribute("layer") == "1"));
        Assert.Equal(1, pkg.Elements("rectangle").Count(r => (string?)r.Attribute("layer") == "16"));
        var feed = pkg.Elements("smd").Single();
        Assert.Equal(("FEED", "0", "0", "1"), ((string?)feed.Attribute("name"), (string?)feed.Attribute("x"), (string?)feed.Attribute("y"), (string?)feed.Attribute("layer")));
        Assert.Equal(5, pkg.Elements("pad").Count());
        // A single connect ties pin GND to all five via pads, listed space-separated as GND1 to
        // GND5.
        Assert.Equal("GND1 GND2 GND3 GND4 GND5", (string?)doc.Descendants("connect").Single(c => (string?)c.Attribute("pin") == "GND").Attribute("pad"));
    }
}
