using AntennaCore.Model;

namespace AntennaCore.Tests;

/// <summary>Small, coarse projects that openEMS solves in seconds.</summary>
public static class Models
{
    /// <summary>A strip dipole of total length L (mm) in air, fed across a 2 mm gap in its middle;
    /// it resonates a little below c / 2L.</summary>
    public static AntennaProject Dipole(double length = 50)
    {
        var p = new AntennaProject { Name = "Dipole", Stackup = AntennaProject.TwoLayerStackup("1", "1", "0") };
        p.Parameters.Add(new Parameter { Name = "L", Expression = length.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        p.Parameters.Add(new Parameter { Name = "G", Expression = "2" });
        p.Shapes.Add(new ShapeDef { Name = "Left", Layer = "Top", X = "-(L/2+G/2)/2", Length = "L/2-G/2", Width = "2" });
        p.Shapes.Add(new ShapeDef { Name = "Right", Layer = "Top", X = "(L/2+G/2)/2", Length = "L/2-G/2", Width = "2" });
        p.Feeds.Add(new FeedDef { Name = "Feed", Mode = FeedMode.InPlane, Layer = "Top", X = "-G/2", X2 = "G/2" });
        p.Simulation = new SimulationSettings
        {
            FStartGHz = 1.5, FStopGHz = 4.5, FrequencyPoints = 301, FineResolution = 1, MinResolution = 0.2,
            SubstrateCells = 2, AirMargin = 25, Boundary = BoundaryType.MUR, MaxTimesteps = 20000, EndCriteriaDb = -30,
            FarFieldGHz = 2.8, FarFieldStepDeg = 10
        };
        return p;
    }
}
