/*
 * Checks the Altium path both ways. A board document under Data is imported, evaluated by
 * GeometryBuilder and compared with fixed values for its stack, outline, copper extent, via and
 * feed. A file of another format must be refused with InvalidDataException. The built printed IFA
 * template is written as a footprint library, once to disk and once in memory, where the track,
 * region, pad and via counts and the pad positions are checked.
 */
using System.Globalization;
using AntennaCore.Export;
using AntennaCore.Geometry;
using AntennaCore.Import;
using AntennaCore.Model;
using OriginalCircuit.Altium.Models.Pcb;
using Xunit;

namespace AntennaCore.Tests;

public class AltiumTests
{
    [Fact]
    public void BoardDocumentImports()
    {
        var result = AltiumBoardImporter.ImportFile(Path.Combine("Data", "board.PcbDoc"));
        var p = result.Project;

        // The importer names the dielectric between the two copper layers itself, so "Dielectric1"
        // is expected even though the board's copper layers keep Altium's names.
        Assert.Equal(["Top Layer", "Dielectric1", "Bottom Layer"], p.Stackup.Select(l => l.Name));
        // Stack values are held as text, so thickness and permittivity are compared as the strings
        // "1.2" and "4.3", not as numbers.
        Assert.Equal(("1.2", "4.3"), (p.Stackup[1].Thickness, p.Stackup[1].EpsilonR));
        var geometry = GeometryBuilder.Build(p);
        Assert.True(geometry.Success, string.Join("; ", geometry.Errors));
        Assert.Equal(new Bounds(0, 0, 40, 30), geometry.Model.On("Board").Single().Bounds);
        var top = Bounds.Of(geometry.Model.On("Top Layer").SelectMany(s => s.Polygon));
        // The copper bounds are rounded to three decimals so that floating-point residue from
        // converting the board's coordinates to millimetres does not fail the exact tuple
        // comparison.
        Assert.Equal((1, 1, 39, 25.5), (Math.Round(top.MinX, 3), Math.Round(top.MinY, 3), Math.Round(top.MaxX, 3), Math.Round(top.MaxY, 3)));
        Assert.NotEmpty(geometry.Model.On("Bottom Layer"));
        var via = Assert.Single(p.Vias);
        // The via's fields are strings, so the importer must write 30, 5 and 0.4 without trailing
        // zeros ("30", not "30.0").
        Assert.Equal(("30", "5", "0.4"), (via.X, via.Y, via.Diameter));
        var feed = Assert.Single(p.Feeds);
        Assert.Equal(("20", "25", "Top Layer", "Bottom Layer"), (feed.X, feed.Y, feed.Layer, feed.ToLayer));
    }

    [Fact]
    public void OtherFileIsRefused()
    {
        // Data/board.brd is the Eagle board that ImportExportTests imports; here it must be
        // refused. StartsWith leaves the importer free to add detail after the fixed opening of
        // the message.
        var ex = Assert.Throws<InvalidDataException>(() => AltiumBoardImporter.ImportFile(Path.Combine("Data", "board.brd")));
        Assert.StartsWith("not an Altium binary board (.PcbDoc), or a damaged one", ex.Message);
    }

    [Fact]
    public void FootprintLibraryCarriesOutlineCopperFeedAndVias()
    {
        var model = GeometryBuilder.Build(Templates.PrintedIfa()).Model;
        // Write only has to produce a non-empty file here. The content is checked through Build,
        // which returns the same library in memory.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ifa.PcbLib");
        AltiumFootprintWriter.Write(model, "Printed IFA", path);
        Assert.True(new FileInfo(path).Length > 0);

        // Build returns exactly one component, and the space in the name becomes an underscore:
        // "Printed IFA" gives "Printed_IFA".
        var component = Assert.Single(AltiumFootprintWriter.Build(model, "Printed IFA").Components);
        Assert.Equal("Printed_IFA", component.Name);
        // The expected counts match the KiCad and Eagle writer tests: four Mechanical1 tracks,
        // four top copper regions and one bottom region.
        Assert.Equal(4, component.Tracks.Count(t => t.Layer == AltiumFootprintWriter.Mechanical1));
        Assert.Equal(4, component.Regions.Count(r => r.Layer == AltiumFootprintWriter.TopLayer && r.Kind == PcbRegionKind.Copper));
        Assert.Equal(1, component.Regions.Count(r => r.Layer == AltiumFootprintWriter.BottomLayer));
        var feed = component.Pads.Single(pad => pad.Designator == "1");
        // The feed pad sits at the footprint's origin. Raw 0 converts to exactly 0.0 mm, so an
        // exact comparison is safe for this point.
        Assert.Equal((0.0, 0.0, AltiumFootprintWriter.TopLayer), (feed.Location.X.ToMm(), feed.Location.Y.ToMm(), feed.Layer));
        var vias = component.Pads.Where(pad => pad.Designator == "2").ToList();
        Assert.Equal(5, vias.Count);
        // Every via becomes a plated pad on the multi-layer, all sharing designator "2", so they
        // form one connection.
        Assert.All(vias, v => Assert.True(v.IsPlated && v.Layer == AltiumFootprintWriter.MultiLayer));
        // The ground stub via sits 3 mm left of the feed and 1 mm below it.
        Assert.Contains(vias, v => Math.Abs(v.Location.X.ToMm() + 3) < 1e-5 && Math.Abs(v.Location.Y.ToMm() + 1) < 1e-5);
    }
}
