/*
 * Builds every template project and checks that each has a feed and a board outline. Each
 * frequency written in its display name must fall inside its simulation sweep.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Xunit;

namespace AntennaCore.Tests;

public class TemplateTests
{
    [Fact]
    public void EveryTemplateBuildsWithAFeedAndSweepsItsNamedFrequencies()
    {
        // The count is fixed, so adding or removing a template needs this number changed too.
        Assert.Equal(17, Templates.All.Count);
        foreach (var (name, id, make) in Templates.All)
        {
            var project = make();
            var geometry = GeometryBuilder.Build(project);
            Assert.True(geometry.Success, id + ": " + string.Join("; ", geometry.Errors));
            Assert.NotEmpty(geometry.Model.Feeds);
            Assert.NotEmpty(geometry.Model.On("Board"));

            // "(868 / 915 MHz)", "(UWB 3-10 GHz)", "(2.4 GHz, 0.8 mm board)": every number before a unit.
            var frequencies = Regex.Matches(name, @"((?:[\d.]+\s*[/-]\s*)*[\d.]+)\s*(GHz|MHz)").SelectMany(m =>
                m.Groups[1].Value.Split('/', '-').Select(v => double.Parse(v, CultureInfo.InvariantCulture) * (m.Groups[2].Value == "GHz" ? 1 : 1e-3)));
            Assert.NotEmpty(frequencies);
            // Each named frequency has to lie between FStartGHz and FStopGHz.
            Assert.All(frequencies, f => Assert.InRange(f, project.Simulation.FStartGHz, project.Simulation.FStopGHz));
        }
    }
}
