/*
 * Runs the Simulate example as a separate dotnet process on a printed IFA project saved to a
 * temporary folder, then checks its console lines and the s11.s1p file it writes there. The
 * "Sequential" collection keeps it from running alongside the other tests in that collection.
 */
using System.Diagnostics;
using AntennaCore.Model;
using Xunit;

namespace AntennaCore.Tests;

[Collection("Sequential")]
public class ExampleTests
{
    [Fact]
    public async Task SimulateExamplePrintsResonanceAndPeakGain()
    {
        // The built-in printed IFA, saved with the fast-estimate preset so the run takes seconds.
        var project = Templates.PrintedIfa();
        project.Simulation.ApplyFastEstimate();
        project.Simulation.FarField = true;
        var work = Directory.CreateTempSubdirectory("example").FullName;
        var file = Path.Combine(work, "ifa.antenna");
        project.Save(file);

        // The test runs from tests/AntennaCore.Tests/bin/<configuration>/net10.0/.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // TrimEnd makes the path end in the net10.0 folder itself. From there, five Parent steps
        // climb through the configuration, bin, AntennaCore.Tests and tests folders to the
        // repository root.
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // --no-build with the test's own configuration name reuses the example built with the
        // tests. After "--" come the project file and the output folder.
        var start = new ProcessStartInfo("dotnet", ["run", "--no-build", "-c", bin.Parent!.Name,
            "--project", Path.Combine(root, "examples", "Simulate"), "--", file, work]) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var example = Process.Start(start)!;
        // Standard error starts being read before standard output is awaited, so neither pipe can
        // fill up and stall the child process.
        var errors = example.StandardError.ReadToEndAsync();
        var output = await example.StandardOutput.ReadToEndAsync() + await errors;
        await example.WaitForExitAsync();

        Assert.True(example.ExitCode == 0, output);
        Assert.Matches(@"Resonance: \d\.\d{4} GHz, S11 -\d+\.\d dB", output);
        Assert.Matches(@"Peak gain: -?\d+\.\d\d dBi", output);
        Assert.True(File.Exists(Path.Combine(work, "s11.s1p")));
    }
}
