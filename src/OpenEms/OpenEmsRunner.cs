/*
 * Runs an openEMS simulation end to end: it meshes the model, writes the input file, starts
 * openEMS as a child process, and reads the port probes, and optionally the far field and surface
 * currents, back as a SimulationOutput. RunAsync parses the child's console output line by line to
 * feed a progress estimator and the log file, and it aborts early on known failure messages. While
 * a run is active, the process and its stopwatch are kept in fields so that SetPaused can suspend
 * or resume it from another caller. A failed GPU start is retried once on the CPU engine, and an
 * out-of-memory failure is turned into sizing advice.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AntennaCore.Geometry;
using AntennaCore.Model;

namespace AntennaCore.OpenEms;

/// <summary>Runs a prepared model through openEMS and returns the port results.</summary>
public class OpenEmsRunner
{
    /// <summary>
    /// Set by RunAsync after the child starts and cleared when it exits, so SetPaused only acts
    /// while a solve is running. The stopwatch is the same one the progress estimator reads, and it
    /// is stopped during a pause so that elapsed time and estimates leave out the paused span.
    /// </summary>
    private Process? _running;
    private Stopwatch? _runClock;

    public OpenEmsRunner(string openEmsExe) => OpenEmsExe = openEmsExe;

    public string OpenEmsExe { get; }

    /// <summary>Use GPU acceleration for the time stepping.</summary>
    public bool UseGpu { get; init; } = true;

    /// <summary>True while the running simulation's processes are suspended.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Returns true when the process ends up in the requested state. With no running process it
    /// returns false. If the process is already in the requested state, it returns true without
    /// sending anything. Any failure to signal returns false and leaves IsPaused unchanged.
    /// </summary>
    public bool SetPaused(bool paused)
    {
        var p = _running;
        if (p is null || paused == IsPaused)
        {
            return p is not null && paused == IsPaused;
        }

        try
        {
            // An exited process cannot be signalled, and its handle or id may no longer refer to
            // it.
            if (p.HasExited)
            {
                return false;
            }

            if (OperatingSystem.IsWindows())
            {
                // These ntdll calls return an NTSTATUS, where 0 means success.
                if ((paused ? NtSuspendProcess(p.Handle) : NtResumeProcess(p.Handle)) != 0)
                {
                    return false;
                }
            }
            else
            {
                // SIGSTOP / SIGCONT; the signal numbers differ between macOS and Linux.
                var signal = OperatingSystem.IsMacOS() ? (paused ? 17 : 19) : (paused ? 19 : 18);
                // kill returns 0 on success and -1 on error.
                if (kill(p.Id, signal) != 0)
                {
                    return false;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
            or DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }

        // The state and the clock change only after the signal has succeeded, so IsPaused never
        // claims a pause that did not happen.
        IsPaused = paused;
        if (paused)
        {
            _runClock?.Stop();
        }
        else
        {
            _runClock?.Start();
        }

        return true;
    }

    /// <summary>
    /// These are only reached on the matching platform branch. A missing library or entry point
    /// surfaces as the DllNotFound and EntryPointNotFound exceptions caught above.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtSuspendProcess(nint process);
    [DllImport("ntdll.dll")] private static extern int NtResumeProcess(nint process);
    [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int sig);

    /// <summary>Builds the mesh and writes the openEMS input file (no solve). Synchronous and fast.</summary>
    public static Mesh Prepare(EvaluatedModel model, SimulationSettings sim, string simDir)
    {
        Directory.CreateDirectory(simDir);
        // Output files left by a previous run are removed. Otherwise LoadResults, which only
        // checks that the probe files exist, or the far-field and current readers, could pick up
        // stale results if this run fails to write them.
        foreach (var stale in Directory.GetFiles(simDir, "port_*").Concat(Directory.GetFiles(simDir, "nf2ff*")).Concat(Directory.GetFiles(simDir, "current_*")))
        {
            File.Delete(stale);
        }

        var mesh = MeshGenerator.Generate(model, sim);
        // The file is saved under ModelFileName inside simDir. Solve passes that bare name to
        // openEMS with simDir as the working directory.
        OpenEmsModelWriter.Build(model, mesh, sim, 1).Save(Path.Combine(simDir, OpenEmsModelWriter.ModelFileName));
        return mesh;
    }

    /// <summary>
    /// Order of work: prepare the mesh and input file, choose the engine, solve (with at most one
    /// CPU retry), turn an abort or a non-zero exit into an exception, then load the port results
    /// and the optional extras. Caller cancellation kills the process tree and propagates
    /// OperationCanceledException.
    /// </summary>
    public async Task<SimulationOutput> RunAsync(EvaluatedModel model, SimulationSettings sim, string simDir,
        IProgress<SimulationProgress>? progress = null, CancellationToken ct = default)
    {
        if (!File.Exists(OpenEmsExe))
        {
            throw new FileNotFoundException($"openEMS executable not found: {OpenEmsExe}. Select it with Tools > Locate openEMS.exe.");
        }

        // This stopwatch drives every progress snapshot, and SetPaused stops and restarts it
        // through _runClock.
        var clock = Stopwatch.StartNew();
        var estimator = new ProgressEstimator(sim.EndCriteriaDb, sim.MaxTimesteps);
        // The stdout and stderr handlers run on separate threads, so the estimator and the log
        // writer are guarded by this lock. Progress reports are sent outside it.
        var logLock = new object();
        void Phase(SimulationPhase phase, string? line = null)
        {
            lock (logLock)
            {
                estimator.Enter(phase);
            }

            progress?.Report(new SimulationProgress { LogLine = line, State = estimator.Snapshot(clock.Elapsed.TotalSeconds) });
        }

        Phase(SimulationPhase.Preparing);

        var mesh = Prepare(model, sim, simDir);
        // EstimatedTimestep is in seconds, so it is multiplied by 1e12 to show picoseconds. A
        // CellCount of 2,500,000 prints as 2.50 M cells.
        progress?.Report(new SimulationProgress { LogLine = $"Mesh {mesh.X.Length}x{mesh.Y.Length}x{mesh.Z.Length} lines, {mesh.CellCount / 1e6:F2} M cells, " +
            $"min cell {mesh.MinCell:F3} mm, dt ≈ {mesh.EstimatedTimestep() * 1e12:F3} ps" });

        // A Threads value of zero or less means automatic, which uses the count of performance
        // cores.
        var threads = sim.Threads > 0 ? sim.Threads : CpuInfo.PerformanceCores;
        var cpuEngine = $"--engine=multithreaded --numThreads={threads}";
        var (gpu, engineNote) = GpuEngine.Choose(OpenEmsExe, UseGpu);
        progress?.Report(new SimulationProgress
        {
            LogLine = gpu ? $"Engine: GPU ({engineNote})" : $"Engine: CPU, {threads} threads ({engineNote})"
        });
        var logPath = Path.Combine(simDir, "openEMS.log");
        // AutoFlush writes each line straight to disk, so the log is complete even when the
        // process is killed mid-run. Both solve attempts write to this same file.
        var log = new StreamWriter(logPath) { AutoFlush = true };
        try
        {
            // Runs openEMS once with the given engine arguments. It returns the exit code, the
            // first abort reason raised by the output handler, and whether an allocation failure
            // was seen.
            async Task<(int Code, string? Abort, bool OutOfMemory)> Solve(string engine)
            {
                var arguments = $"\"{OpenEmsModelWriter.ModelFileName}\" {engine}";
                var startInfo = new ProcessStartInfo(OpenEmsExe, arguments)
                {
                    WorkingDirectory = simDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                var dllDir = Path.GetDirectoryName(OpenEmsExe)!;
                // The executable's folder is put first on PATH so that libraries shipped beside it
                // are found before other copies.
                startInfo.Environment["PATH"] = dllDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
                if (!OperatingSystem.IsWindows())
                {
                    // Add the colocated library folder ("../lib") to the library search path.
                    var libDir = Path.GetFullPath(Path.Combine(dllDir, "..", "lib"));
                    var loader = OperatingSystem.IsMacOS() ? "DYLD_LIBRARY_PATH" : "LD_LIBRARY_PATH";
                    if (Directory.Exists(libDir))
                    {
                        startInfo.Environment[loader] = libDir + Path.PathSeparator + Environment.GetEnvironmentVariable(loader);
                    }
                }

                progress?.Report(new SimulationProgress { LogLine = "> openEMS " + arguments });

                using var proc = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                string? abort = null;
                var outOfMemory = false;
                void Abort(string reason)
                {
                    // Only the first reason is kept, but every call tries to kill the process.
                    // Kill throws InvalidOperationException when the process has already exited,
                    // which is ignored.
                    abort ??= reason;
                    try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                }
                proc.OutputDataReceived += (_, e) => Handle(e.Data);
                proc.ErrorDataReceived += (_, e) => Handle(e.Data);
                void Handle(string? line)
                {
                    // A null line signals the end of that stream.
                    if (line is null)
                    {
                        return;
                    }

                    double? energy = null;
                    long? step = null;
                    // A line such as "Timestep: 1200 ... (-23.5 dB)" gives step 1200 and energy
                    // -23.5. The sign is dropped by the regex and restored by negation, so the
                    // reported energy is never positive.
                    var match = StatusRegex.Match(line);
                    if (match.Success)
                    {
                        // The invariant culture keeps '.' as the decimal separator whatever the
                        // user's locale.
                        step = long.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        energy = -double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    ProgressSnapshot? snapshot;
                    lock (logLock)
                    {
                        log.WriteLine(line);
                        // A new snapshot is taken only when the estimator reports that the line
                        // changed its state. Otherwise State is null.
                        snapshot = estimator.Line(line, clock.Elapsed.TotalSeconds) ? estimator.Snapshot(clock.Elapsed.TotalSeconds) : null;
                    }

                    progress?.Report(new SimulationProgress { LogLine = line, EnergyDb = energy, Timestep = step, State = snapshot });
                    // This flag alone does not fail the run. It only chooses the memory advice
                    // when the exit code is also non-zero.
                    if (line.Contains("Failed to allocate", StringComparison.Ordinal))
                    {
                        outOfMemory = true;
                    }

                    if (line.Contains("Unused primitive", StringComparison.Ordinal) && line.Contains("port_excite", StringComparison.Ordinal))
                    {
                        Abort("openEMS ignored the feed port: it does not touch the mesh (\"" + line.Trim() +
                              "\"). Check the feed in 'Feeds & vias'.");
                    }
                    else if (estimator.NoEnergyAfterPulse)
                    {
                        Abort($"No energy entered the model after the excitation pulse ({estimator.Timestep:N0} timesteps): the feed port is " +
                              "shorted or not connected to the antenna. Check the feed in 'Feeds & vias'.");
                    }
                }

                proc.Start();
                // The process is published only after Start, so SetPaused never signals a process
                // that has not started.
                _running = proc;
                _runClock = clock;
                // Asynchronous reading begins only after both handlers are attached, so no early
                // line is missed.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                var load = new SystemLoad();
                // The loop stops on caller cancellation, or when the finally block below cancels
                // it once the process exits.
                using var loadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                async Task ReportLoad()
                {
                    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
                    try
                    {
                        while (await timer.WaitForNextTickAsync(loadCts.Token))
                        {
                            // When the sampler yields no values, load reporting ends for this run.
                            if (load.Sample() is not var (cpu, ramPercent, usedGb, totalGb))
                            {
                                return;
                            }

                            long mb = 0;
                            // Refresh is needed because Process caches its counters. Shifting
                            // right by 20 converts bytes to MiB, so 3,221,225,472 bytes becomes
                            // 3072. If the process has exited, the value stays 0.
                            try { proc.Refresh(); mb = proc.WorkingSet64 >> 20; } catch (InvalidOperationException) { }
                            progress?.Report(new SimulationProgress
                            {
                                Load = $"CPU {cpu:F0} %, RAM {ramPercent:F0} % ({usedGb:F1} of {totalGb:F1} GB), openEMS {mb:N0} MB"
                            });
                        }
                    }
                    catch (OperationCanceledException) { }
                }
                var loadTask = ReportLoad();

                try
                {
                    // On cancellation the whole openEMS process tree is killed before the
                    // exception is rethrown.
                    await proc.WaitForExitAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    throw;
                }
                finally
                {
                    _running = null;
                    // If the process ended while suspended, the pause flag is cleared and the
                    // clock restarted. Otherwise a CPU retry and the later phases would be timed
                    // as paused.
                    if (IsPaused)
                    {
                        IsPaused = false;
                        clock.Start();
                    }

                    loadCts.Cancel();
                    // The loader task is awaited so that it never touches proc after the using
                    // block disposes it.
                    await loadTask;
                }

                return (proc.ExitCode, abort, outOfMemory);
            }

            var (exitCode, abortReason, outOfMemory) = await Solve(gpu ? "--engine=gpu" : cpuEngine);
            // The retry happens only when the GPU run failed without an abort reason and the
            // estimator never saw a timestep, so a failure partway through a solve is not rerun.
            if (gpu && exitCode != 0 && abortReason is null && estimator.Timestep == 0)
            {
                // The GPU engine failed before the first timestep: fall back to the CPU engine.
                progress?.Report(new SimulationProgress { LogLine = $"The GPU engine failed (exit code {exitCode}): running on the CPU, {threads} threads" });
                (exitCode, abortReason, outOfMemory) = await Solve(cpuEngine);
            }

            // Abort reasons take precedence over the exit code, which is non-zero after a kill
            // anyway.
            if (abortReason is not null)
            {
                throw new InvalidOperationException(abortReason);
            }

            if (exitCode != 0 && outOfMemory)
            {
                // The factor scales both mesh resolutions so that the cell count, falling roughly
                // with its cube, lands near 4 M cells, with a minimum of 1.2. For 32 M cells, the
                // cube root of 8 gives 2.0, and the estimate is 4.0 M cells. For 5 M cells, 1.077
                // rounds to 1.1 and is raised to 1.2.
                var suggest = Math.Max(1.2, Math.Round(Math.Pow(mesh.CellCount / 4e6, 1.0 / 3.0) * 10) / 10);
                throw new InvalidOperationException(
                    $"openEMS ran out of memory with a {mesh.CellCount / 1e6:F1} M cell mesh. To shrink it:\n" +
                    $"• select the Standard or Fast preset (several times fewer cells), or\n" +
                    $"• set 'Fine mesh on metal' to about {sim.FineResolution * suggest:F2} mm and 'Merge lines closer than' to about {sim.MinResolution * suggest:F2} mm " +
                    $"(roughly {mesh.CellCount / (suggest * suggest * suggest) / 1e6:F1} M cells), or\n" +
                    $"• lower 'Cells across substrate', and set a smaller air margin than λ/2 (e.g. 0.25 λ), or\n" +
                    $"• simplify the board: remove or crop large copper pours, ground fills and unused areas, and close other programs.\n" +
                    $"See {logPath}");
            }

            if (exitCode != 0)
            {
                throw new InvalidOperationException($"openEMS exited with code {exitCode}. See {logPath}");
            }

            // Port results are required, and a missing probe file throws here.
            Phase(SimulationPhase.PostProcessing);
            var results = LoadResults(model, sim, simDir, 1);

            FarFieldResult? farField = null;
            string? farFieldError = null;
            // A far-field failure does not fail the run. Its message is kept in the output, while
            // cancellation still propagates.
            if (sim.FarField)
            {
                Phase(SimulationPhase.FarField);
                try
                {
                    farField = await ComputeFarFieldAsync(OpenEmsExe, sim, simDir, progress, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    farFieldError = ex.Message;
                    progress?.Report(new SimulationProgress { LogLine = $"Far field not available: {ex.Message}" });
                }
            }

            SurfaceCurrentResult? currents = null;
            string? currentsError = null;
            // Only I/O, data-format and invalid-operation errors are downgraded to a message.
            // Other exceptions propagate.
            if (sim.CurrentDistribution)
            {
                try
                {
                    currents = SurfaceCurrents.Read(simDir, model, OpenEmsModelWriter.VoltageProbeName(1));
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
                {
                    currentsError = ex.Message;
                    progress?.Report(new SimulationProgress { LogLine = $"Current distribution not available: {ex.Message}" });
                }
            }

            Phase(SimulationPhase.Done);
            return new SimulationOutput { Directory = simDir, Mesh = mesh, Results = results, FarField = farField,
                FarFieldError = farFieldError, Currents = currents, CurrentsError = currentsError };
        }
        finally
        {
            // The log is closed in every outcome, after any retry has finished writing to it.
            await log.DisposeAsync();
        }
    }

    /// <summary>
    /// Computes the 3D radiation pattern from the near-field dumps already present in
    /// <paramref name="simDir"/> (by the simulation itself, if its far-field option was on). Needs no mesh:
    /// just the dumps and the port probes. Throws a <see cref="FileNotFoundException"/> when
    /// there are no dumps to work with.
    /// </summary>
    public static async Task<FarFieldResult> ComputeFarFieldAsync(string openEmsExe, SimulationSettings sim, string simDir,
        IProgress<SimulationProgress>? progress = null, CancellationToken ct = default)
    {
        if (!Nf2ff.HasDumps(simDir))
        {
            throw new FileNotFoundException("no near-field dumps in the simulation folder (far field was off, or the mesh is too small)");
        }

        var frequencies = Nf2ff.DumpFrequencies(simDir);
        var atHz = sim.FarFieldFrequencyHz;
        // The tolerance is relative: at 2.45 GHz it allows ±2450 Hz. When no dump frequencies can
        // be read, the check is skipped and the run proceeds.
        if (frequencies.Count > 0 && !frequencies.Any(f => Math.Abs(f - atHz) <= 1e-6 * atHz))
        {
            throw new InvalidOperationException($"the near fields were recorded at {string.Join(", ", frequencies.Select(f => $"{f / 1e9:0.####} GHz"))}, " +
                $"not {atHz / 1e9:0.####} GHz. Set the pattern frequency before running the simulation.");
        }

        await Nf2ff.RunAsync(openEmsExe, simDir, atHz, sim.FarFieldStepDeg, progress, ct);
        var farField = Nf2ff.Read(simDir, OpenEmsModelWriter.VoltageProbeName(1), OpenEmsModelWriter.CurrentProbeName(1));
        // PeakGain gives the peak gain in dBi together with the theta and phi angles where it
        // occurs.
        var (peak, atTheta, atPhi) = farField.PeakGain();
        progress?.Report(new SimulationProgress { LogLine = $"Far field {farField.FrequencyHz / 1e9:F4} GHz: Dmax {farField.DirectivityDbi:F2} dBi, " +
            $"efficiency {farField.Efficiency:P1}, peak gain {peak:F2} dBi at theta {atTheta:F0}°, phi {atPhi:F0}°" });
        return farField;
    }

    /// <summary>
    /// Both the voltage probe and the current probe must exist. The reference impedance comes from
    /// the feed at that port and falls back to 50 Ω when the model has fewer feeds. At least 2
    /// frequency points are always requested.
    /// </summary>
    public static PortResults LoadResults(EvaluatedModel model, SimulationSettings sim, string simDir, int port = 1)
    {
        var path = Path.Combine(simDir, OpenEmsModelWriter.VoltageProbeName(port));
        var currentPath = Path.Combine(simDir, OpenEmsModelWriter.CurrentProbeName(port));
        if (!File.Exists(path) || !File.Exists(currentPath))
        {
            throw new FileNotFoundException("openEMS did not write the port probe files", path);
        }

        var reference = model.Feeds.Count >= port ? model.Feeds[port - 1].Impedance : 50.0;
        return PortResults.FromProbeFiles(path, currentPath,
            reference, sim.FStartGHz * 1e9, sim.FStopGHz * 1e9, Math.Max(2, sim.FrequencyPoints));
    }

    /// <summary>
    /// The first group captures the timestep count. The second captures the energy in dB, without
    /// its sign.
    /// </summary>
    private static readonly Regex StatusRegex = new(@"Timestep:\s*(\d+).*?\(\s*-?\s*([\d.]+)\s*dB\)", RegexOptions.Compiled);

    public static string ExeName(string program) => OperatingSystem.IsWindows() ? program + ".exe" : program;

    /// <summary>
    /// Candidates are checked in order: the folder beside the application first, then the fixed
    /// locations for the platform, then each PATH entry. The first existing file wins, and null is
    /// returned when none exists.
    /// </summary>
    public static string? FindOpenEms()
    {
        var exe = ExeName("openEMS");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "openEMS", exe) };
        if (OperatingSystem.IsWindows())
        {
            candidates.AddRange(new[]
            {
                @"C:\openEMS\openEMS.exe", @"C:\opt\openEMS\openEMS.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "openEMS", exe),
                Path.Combine(home, "openEMS", exe),
            });
        }
        else
        {
            candidates.AddRange(new[]
            {
                Path.Combine(home, "opt", "openEMS", "bin", exe), Path.Combine(home, "openEMS", "bin", exe),
                Path.Combine(home, "openEMS", exe), "/opt/openEMS/bin/" + exe, "/usr/local/bin/" + exe,
                "/opt/homebrew/bin/" + exe, "/usr/bin/" + exe
            });
        }

        // Empty PATH entries are skipped and each entry is trimmed before the executable name is
        // appended.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            candidates.Add(Path.Combine(dir.Trim(), exe));
        }

        return candidates.FirstOrDefault(File.Exists);
    }
}
