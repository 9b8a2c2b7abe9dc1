/*
 * Checks that the quick and fast-estimate presets coarsen the simulation settings without
 * compounding when applied twice, and that the accurate preset restores the detailed values and
 * far-field output.
 */
using AntennaCore.Model;
using Xunit;

namespace AntennaCore.Tests;

public class SimulationSettingsTests
{
    [Fact]
    public void PresetsCoarsenOnceAndRestoreTheAccurateSetup()
    {
        var sim = new SimulationSettings();
        sim.ApplyQuick();
        // A second ApplyQuick must not coarsen again: the resolution stays 0.4.
        sim.ApplyQuick();
        Assert.True(sim.IsQuick);
        Assert.Equal(0.4, sim.FineResolution);
        Assert.False(sim.FarField);

        // The fast preset replaces the quick one rather than stacking on it.
        sim.ApplyFastEstimate();
        Assert.True(sim.IsFast);
        Assert.Equal(0.6, sim.FineResolution);
        Assert.Equal(2, sim.SubstrateCells);
        Assert.Equal(-20, sim.EndCriteriaDb);

        // Accurate clears both flags and brings back the fine mesh and far field.
        sim.ApplyAccurate();
        Assert.False(sim.IsQuick || sim.IsFast);
        Assert.Equal(0.25, sim.FineResolution);
        Assert.Equal(4, sim.SubstrateCells);
        Assert.True(sim.FarField);
    }
}
