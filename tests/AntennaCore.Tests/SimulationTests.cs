/*
 * Runs the real openEMS solver on the coarse test dipole. The tests check resonance, far field and
 * currents; acceptance of the prepared input files; pausing and cancelling the child process
 * through /proc; the GPU choice and a missing executable; and the tuner's first steps towards a
 * target frequency. Each run writes into a fresh temporary folder. The class is in the Sequential
 * collection because solver runs and environment changes must not overlap.
 */
using AntennaCore.Geometry;
using AntennaCore.OpenEms;
using AntennaCore.Model;
using Xunit;

namespace AntennaCore.Tests;

/// <summary>Tests that run openEMS or change the process environment run one at a time.</summary>
[CollectionDefinition("Sequential", DisableParallelization = true)]
public class SequentialCollection;

[Collection("Sequential")]
public class SimulationTests
{
    /// <summary>
    /// A static initialiser: if openEMS cannot be found, every test in the class fails when the
    /// class is first used.
    /// </summary>
    private static readonly string OpenEms = OpenEmsRunner.FindOpenEms() ?? throw new InvalidOperationException("openEMS is not installed");

    /// <summary>
    /// Each call makes a new folder; the folders are not deleted here.
    /// </summary>
    private static string WorkDir() => Directory.CreateTempSubdirectory("sim").FullName;

    [Fact]
    public async Task DipoleRunGivesResonanceFarFieldAndCurrents()
    {
        var project = Models.Dipole();
        var model = GeometryBuilder.Build(project).Model;
        var lines = new List<string>();
        // Progress callbacks can arrive on pool threads, so the list is locked both when adding
        // and when reading.
        var progress = new Progress<SimulationProgress>(p => { lock (lines) if (p.LogLine is { } l) lines.Add(l); });

        var output = await new OpenEmsRunner(OpenEms).RunAsync(model, project.Simulation, WorkDir(), progress);

        var (f0, minDb, _, _) = output.Results.Resonance();
        // A 50 mm dipole has c/2L = 3 GHz and resonates a little below it.
        Assert.InRange(f0, 2.4e9, 3.0e9);
        Assert.True(minDb < -10, $"S11 {minDb} dB");
        lock (lines) Assert.Contains(lines, l => l.Contains("Timestep:"));

        var ff = Assert.IsType<FarFieldResult>(output.FarField);
        var (peak, _, _) = ff.PeakGain();
        Assert.InRange(peak, 0, 4);
        var cut = ff.Cut(PatternPlane.XZ);
        // The XZ cut closes at 360°, repeating the 0° value.
        Assert.Equal(360, cut.AngleDeg[^1]);
        Assert.Equal(cut.TotalDbi[0], cut.TotalDbi[^1]);

        var currents = Assert.IsType<SurfaceCurrentResult>(output.Currents);
        Assert.Equal("Top", currents.Layers[0].Layer);
        // The left arm is 24 mm long and centred at -13 mm, so it spans x = -25 to -1 and x = -10
        // lies on it.
        Assert.True(currents.Layers[0].At(-10, 0) > 0);
    }

    [Fact]
    public void PreparedModelIsAcceptedByOpenEms()
    {
        var project = Models.Dipole();
        var dir = WorkDir();
        // Prepare writes antenna.xml into the folder and returns the mesh lines that openEMS
        // should report.
        var mesh = OpenEmsRunner.Prepare(GeometryBuilder.Build(project).Model, project.Simulation, dir);

        // --no-simulation makes openEMS read and mesh the model without stepping it.
        var check = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(OpenEms, "antenna.xml --no-simulation")
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        var output = check.StandardOutput.ReadToEnd() + check.StandardError.ReadToEnd();
        check.WaitForExit();

        // Debian's openEMS exits with 1 after preprocessing only; what it read is in its output.
        Assert.Contains($"FDTD simulation size: {mesh.X.Length}x{mesh.Y.Length}x{mesh.Z.Length}", output);
        Assert.Contains("Excitation signal length", output);
        // A shape that lands on no material would show up as an unused primitive.
        Assert.DoesNotContain("Unused primitive", output);
    }

    [Fact]
    public async Task PauseSuspendsTheSolverAndCancelStopsIt()
    {
        var project = Models.Dipole();
        // The end criterion is out of reach and the step limit very large, so the solver keeps
        // running until it is cancelled.
        project.Simulation.FineResolution = 0.3;
        project.Simulation.EndCriteriaDb = -200;
        project.Simulation.MaxTimesteps = 10_000_000;
        project.Simulation.FarField = project.Simulation.CurrentDistribution = false;
        var runner = new OpenEmsRunner(OpenEms);
        var started = new TaskCompletionSource();
        // The log line that starts with "> openEMS" marks the launch of the solver process.
        var progress = new Progress<SimulationProgress>(p => { if (p.LogLine?.StartsWith("> openEMS") == true) started.TrySetResult(); });
        using var cts = new CancellationTokenSource();

        var run = runner.RunAsync(GeometryBuilder.Build(project).Model, project.Simulation, WorkDir(), progress, cts.Token);
        await started.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The delay gives the child process time to appear under /proc.
        await Task.Delay(1000);
        // Single expects exactly one openEMS child of this process; an unreadable /proc entry maps
        // to pid 0.
        var solver = System.Diagnostics.Process.GetProcessById(Directory.EnumerateDirectories("/proc")
            .Select(d => int.TryParse(Path.GetFileName(d), out var pid) ? pid : 0).Single(IsOwnSolver));

        Assert.True(runner.SetPaused(true));
        await Task.Delay(500);
        // "T" is the stopped state in /proc.
        Assert.Equal("T", State(solver.Id));
        Assert.True(runner.SetPaused(false));
        await Task.Delay(500);
        Assert.NotEqual("T", State(solver.Id));

        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(solver.WaitForExit(5000));
        // After the run, there is no process left to pause.
        Assert.False(runner.SetPaused(true));
    }

    /// <summary>
    /// The command name sits in parentheses and may itself contain spaces, so the split is on ") ".
    /// The state letter comes right after it.
    /// </summary>
    private static string State(int pid) => File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][..1];

    /// <summary>Whether <paramref name="pid"/> is an openEMS started by this test process.</summary>
    private static bool IsOwnSolver(int pid)
    {
        try
        {
            // After the ") " split, the second part begins with the state and then the parent pid,
            // so index 1 is the parent.
            var stat = File.ReadAllText($"/proc/{pid}/stat").Split(") ");
            // IOException covers a process that exits between listing /proc and reading its stat.
            return stat[0].EndsWith("(openEMS") && stat[1].Split(' ')[1] == Environment.ProcessId.ToString();
        }
        catch (IOException) { return false; }
    }

    [Fact]
    public async Task UnrequestedGpuAndMissingExecutable()
    {
        // When no GPU is requested, the CPU is chosen whatever the executable.
        Assert.Equal((false, "GPU not requested"), GpuEngine.Choose(OpenEms, false));

        var project = Models.Dipole();
        var missing = new OpenEmsRunner("/nonexistent/openEMS");
        // The missing executable is reported as FileNotFoundException with its path.
        var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => missing.RunAsync(GeometryBuilder.Build(project).Model, project.Simulation, WorkDir()));
        Assert.Contains("openEMS executable not found: /nonexistent/openEMS", ex.Message);
    }

    [Fact]
    public async Task TunerMovesTheDipoleLengthTowardsTheTarget()
    {
        var project = Models.Dipole();
        var samples = new List<AntennaCore.Tuning.TuneSample>();
        var evaluator = AntennaCore.Tuning.ProjectTuning.Evaluator(project, OpenEms, WorkDir(), _ => { }, useGpu: false);
        var settings = new AntennaCore.Tuning.TuneSettings
        {
            LengthParameter = "L", LengthMin = 40, LengthMax = 70, TargetHz = 2.45e9, Tolerance = 20e6, MaxRuns = 3
        };
        // The bounds are ±20 % of the current value 50, giving 40 to 60.
        var (lo, hi) = AntennaCore.Tuning.ProjectTuning.Bounds(project, "L", 0.2);

        // The tuner starts from L's constant value in the project, 50.
        var outcome = await new AntennaCore.Tuning.AntennaTuner(settings, evaluator).RunAsync(
            new Dictionary<string, double> { ["L"] = AntennaCore.Tuning.ProjectTuning.ConstantValue(project, "L")!.Value },
            new Progress<AntennaCore.Tuning.TuneSample>(s => { lock (samples) samples.Add(s); }));

        Assert.Equal((40.0, 60.0), (lo, hi));
        Assert.InRange(outcome.Samples.Count, 2, 3);
        // At 50 mm the dipole resonates above 2.45 GHz, so the next try lengthens it.
        Assert.True(outcome.Samples[1].Values["L"] > 50);
        Assert.True(Math.Abs(outcome.Best!.Offset(2.45e9)) < Math.Abs(outcome.Samples[0].Offset(2.45e9)));
        // Progress posts its callbacks asynchronously, so the wait lets the last ones land before
        // counting.
        await Task.Delay(100);
        lock (samples) Assert.Equal(outcome.Samples.Count, samples.Count);
        // Tuning must leave the project's own expression untouched.
        Assert.Equal("50", project.Parameters[0].Expression);
    }
}
