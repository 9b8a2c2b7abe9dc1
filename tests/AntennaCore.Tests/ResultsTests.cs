/*
 * Checks stored results and reference traces. Port, far-field, surface-current and reference data
 * are captured into the project and sent through JSON, and must read back with equal values. A
 * broken stored field must be refused. Far-field cuts must map a half-turn phi grid onto 0 to 360
 * degrees. A sweep saved as Touchstone or CSV must load back as a reference. Hand-written
 * Touchstone and CSV files must be parsed with their units and comments.
 */
using System.Numerics;
using AntennaCore.Model;
using AntennaCore.OpenEms;
using Xunit;

namespace AntennaCore.Tests;

public class ResultsTests
{
    [Fact]
    public void StoredResultsRoundTripThroughTheProjectFile()
    {
        var port = new PortResults { FrequencyHz = [1e9, 2e9], Zin = [new(50, 5), new(20, -30)], Z0 = 50 };
        // A 2×3 theta-by-phi grid, so the complex value at [1, 2] can be traced through storage.
        var field = new FarFieldResult
        {
            FrequencyHz = 2e9, ThetaDeg = [0, 90], PhiDeg = [0, 180, 360],
            ETheta = new Complex[2, 3] { { 1, 2, 3 }, { 4, 5, new(6, -1) } }, EPhi = new Complex[2, 3],
            RadiatedPower = 0.5, Directivity = 1.6, AcceptedPower = 0.6, Radius = 1
        };
        var currents = new SurfaceCurrentResult
        {
            FrequencyHz = 2e9,
            Layers = [new CurrentLayer { Layer = "Top", MetalIndex = 0, Z = 1, X = [0, 1], Y = [0, 1, 2], J = new double[,] { { 1, 2, 3 }, { 4, 5, 6 } } }]
        };
        var reference = new ReferenceTrace { Name = "vna", FrequencyHz = [1e9], S11dB = [-3] };

        // With nothing to store and only blank matching text, Capture returns null.
        Assert.Null(StoredResults.Capture(null, null, null, null, " ", "h", DateTime.UnixEpoch));
        // The matching text is stored trimmed.
        var stored = StoredResults.Capture(port, field, currents, reference, " L 1nH ", "abc", DateTime.UnixEpoch)!;
        var project = new AntennaProject { Results = stored };
        var back = AntennaProject.FromJson(project.ToJson()).Results!;

        Assert.Equal(port.Zin, back.Port!.ToResults().Zin);
        Assert.Equal(new Complex(6, -1), back.FarField!.ToResult().ETheta[1, 2]);
        Assert.Equal(6, back.Currents!.ToResult().Layers[0].J[1, 2]);
        Assert.Equal([-3.0], back.Reference!.ToTrace().S11dB);
        Assert.Equal("L 1nH", back.Matching);

        // An empty stored real part cannot be parsed, so ToResults throws.
        back.Port.ZinReal = "";
        Assert.Throws<InvalidDataException>(() => back.Port.ToResults());
    }

    [Fact]
    public void XyCutOfAHalfTurnPhiGridRunsFromZeroToOneTurn()
    {
        var field = new FarFieldResult
        {
            FrequencyHz = 2e9, ThetaDeg = [90], PhiDeg = [-180, -90, 0, 90, 180],
            ETheta = new Complex[1, 5] { { 1, 2, 3, 4, 1 } }, EPhi = new Complex[1, 5],
            RadiatedPower = 0.5, Directivity = 1.6, AcceptedPower = 0.6
        };
        var cut = field.Cut(PatternPlane.XY);

        // Phi from -180 to 180 is moved onto 0..360: -180→180, -90→270, 0→0, 90→90, 180→180. The
        // 0° point is repeated at 360 to close the cut, so 180 appears twice.
        Assert.Equal([0.0, 90, 180, 180, 270, 360], cut.AngleDeg);
        // The cut's first point is phi index 2, the 0° column.
        Assert.Equal(field.GainTotalDbi(0, 2), cut.TotalDbi[0]);

        // The 0..360 grid that nf2ff is asked for keeps each angle once and closes at 360.
        var fullTurn = new FarFieldResult
        {
            FrequencyHz = 2e9, ThetaDeg = [90], PhiDeg = [0, 90, 180, 270, 360],
            ETheta = field.ETheta, EPhi = field.EPhi, RadiatedPower = 0.5, Directivity = 1.6, AcceptedPower = 0.6
        };
        // On a grid that already runs 0..360, no angle is added or doubled.
        Assert.Equal([0.0, 90, 180, 270, 360], fullTurn.Cut(PatternPlane.XY).AngleDeg);
    }

    [Fact]
    public void SavedSweepReadsBackAsAReference()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var port = new PortResults { FrequencyHz = [2.3e9, 2.4e9, 2.5e9, 2.6e9], Zin = [new(20, -30), new(45, -5), new(50, 2), new(70, 40)], Z0 = 50 };
        port.SaveTouchstone(Path.Combine(dir, "run.s1p"));
        port.SaveCsv(Path.Combine(dir, "run.csv"));

        var s1p = ReferenceTrace.Load(Path.Combine(dir, "run.s1p"));
        var csv = ReferenceTrace.Load(Path.Combine(dir, "run.csv"));
        Directory.Delete(dir, true);

        Assert.Equal(port.FrequencyHz, s1p.FrequencyHz);
        // A Touchstone file keeps the complex S11, while the CSV gives only dB.
        Assert.Equal(port.S11, s1p.S11!);
        Assert.Equal(port.FrequencyHz, csv.FrequencyHz);
        Assert.Equal(port.S11dB, csv.S11dB);
        var (f0, minDb, f1, f2) = port.Resonance();
        // Of the four points, 50 + j2 Ω is the closest to 50 Ω, about -34 dB at 2.5 GHz. The band
        // edges land on 2.4 and 2.5 GHz, since the points on either side reach only about -5 and
        // -9 dB.
        Assert.Equal((2.5e9, 2.4e9, 2.5e9), (f0, f1!.Value, f2!.Value));
        Assert.True(minDb < -30);
    }

    [Fact]
    public void ReferenceTraceReadsTouchstoneAndCsv()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var s1p = Path.Combine(dir, "meas.s1p");
        // The header gives MHz and dB/angle form; text after "!" is a comment.
        File.WriteAllText(s1p, "! VNA\n# MHz S DB R 50\n2400 -20 90 ! note\n2500 -6 0\n");
        var csv = Path.Combine(dir, "sim.csv");
        // CSV frequencies here are in GHz, S11 is taken from the S11_dB column, and the line
        // without commas is skipped.
        File.WriteAllText(csv, "f,Re,S11_dB\n2.4,1,-12\n2.5,1,-4\nbroken\n");

        var t = ReferenceTrace.Load(s1p);
        var c = ReferenceTrace.Load(csv);
        Directory.Delete(dir, true);

        Assert.Equal([2.4e9, 2.5e9], t.FrequencyHz);
        Assert.Equal(-20, t.S11dB[0], 9);
        // -20 dB at 90° is magnitude 0.1 on the imaginary axis.
        Assert.Equal(0.1, t.S11![0].Imaginary, 9);
        Assert.Equal([2.4e9, 2.5e9], c.FrequencyHz);
        Assert.Equal([-12.0, -4.0], c.S11dB);
        // A CSV with only dB gives no complex S11.
        Assert.Null(c.S11);
    }
}
