// Runs one antenna project through openEMS and prints what came out.
// dotnet run --project examples/Simulate -- <template id or .antenna file> [work folder]
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

// Exit codes: 2 for a usage error, 1 when the geometry fails or openEMS is missing, 0 after a
// completed run.
if (args.Length == 0)
{
    Console.WriteLine("usage: Simulate <template id or .antenna file> [work folder]");
    Console.WriteLine("templates: " + string.Join(", ", Templates.All.Select(t => t.Id)));
    return 2;
}

var template = Templates.All.FirstOrDefault(t => t.Id == args[0]);
// A template whose Make is null is not built; the argument is then read as a project file instead.
var project = template.Make is not null ? template.Make() : AntennaProject.Load(args[0]);
// Without a second argument the run goes to a fixed folder under the temp directory, which is
// reused by later runs.
var work = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "antenna-sim"));

var geometry = GeometryBuilder.Build(project);
if (!geometry.Success)
{
    foreach (var error in geometry.Errors) Console.WriteLine("error: " + error);
    return 1;
}

var openEms = OpenEmsRunner.FindOpenEms();
if (openEms is null)
{
    Console.WriteLine("openEMS not found (Debian: apt-get install openems)");
    return 1;
}

Console.WriteLine($"{project.Name}: {project.Simulation.FStartGHz}-{project.Simulation.FStopGHz} GHz with {openEms}, in {work}");
var runner = new OpenEmsRunner(openEms);
var progress = new Progress<SimulationProgress>(p => { if (p.LogLine is { } line) Console.WriteLine("  " + line); });
var output = await runner.RunAsync(geometry.Model, project.Simulation, work, progress);

var (f0, minDb, f1, f2) = output.Results.Resonance();
Console.WriteLine($"Resonance: {f0 / 1e9:F4} GHz, S11 {minDb:F1} dB");
// The band is printed only when Resonance found both -10 dB edges.
Console.WriteLine(f1 is { } lo && f2 is { } hi ? $"-10 dB band: {lo / 1e9:F4} - {hi / 1e9:F4} GHz" : "-10 dB band: none");
Console.WriteLine(output.FarField is { } ff ? $"Peak gain: {ff.PeakGain().Dbi:F2} dBi" : $"Peak gain: not available ({output.FarFieldError})");
Console.WriteLine(output.Currents is { } c ? $"Currents: read on {c.Layers.Count} layer(s)" : $"Currents: not read ({output.CurrentsError})");
var touchstone = Path.Combine(work, "s11.s1p");
// The Touchstone file goes into the work folder beside the simulation files.
output.Results.SaveTouchstone(touchstone);
Console.WriteLine("S11 written to " + touchstone);
return 0;
