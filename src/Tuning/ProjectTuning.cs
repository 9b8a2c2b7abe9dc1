/*
 * Connects a project to the tuner: reads a parameter's numeric value and search bounds, writes
 * tuned values back, and builds the evaluator called for each run. The evaluator clones the
 * project, applies the values and a simulation preset, builds the geometry and simulates it with
 * openEMS, returning the port results. A model that fails to build raises TunerLimitException,
 * which the tuner reports as its stopping message.
 */
using System.Globalization;
using AntennaCore.Geometry;
using AntennaCore.Model;
using AntennaCore.OpenEms;

namespace AntennaCore.Tuning;

public static class ProjectTuning
{
    public static double? ConstantValue(AntennaProject project, string name)
    {
        var parameter = project.Parameters.FirstOrDefault(p => p.Name == name);
        // Only an expression that parses as a plain number counts; anything else gives null.
        return parameter is not null
               && double.TryParse(parameter.Expression.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>A parameter's bounds when set explicitly, otherwise a fraction either side of its
    /// current value.</summary>
    public static (double Lo, double Hi) Bounds(AntennaProject project, string name, double fraction)
    {
        var p = project.Parameters.First(x => x.Name == name);
        var value = ConstantValue(project, name) ?? 0;
        // With no explicit bound, a value of 10 and a fraction of 0.2 give 8 to 12; a non-numeric
        // value counts as 0, giving 0 to 0.
        var lo = double.TryParse(p.Min, NumberStyles.Float, CultureInfo.InvariantCulture, out var ml) ? ml : value - fraction * Math.Abs(value);
        var hi = double.TryParse(p.Max, NumberStyles.Float, CultureInfo.InvariantCulture, out var mh) ? mh : value + fraction * Math.Abs(value);
        // Ordering keeps Lo at most Hi even if Min and Max are entered the wrong way round.
        return (Math.Min(lo, hi), Math.Max(lo, hi));
    }

    public static void Apply(AntennaProject project, IReadOnlyDictionary<string, double> values)
    {
        foreach (var (name, value) in values)
        {
            var p = project.Parameters.FirstOrDefault(p => p.Name == name);
            // Names without a matching parameter are skipped.
            if (p is not null) p.Expression = value.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>An evaluator that builds the model with the given values and
    /// <paramref name="preset"/> applied, and simulates it without far field or current
    /// distribution.</summary>
    public static TuneEvaluator Evaluator(AntennaProject project, string openEmsExe, string folder,
                                          Action<SimulationSettings> preset,
                                          IProgress<SimulationProgress>? progress = null, bool useGpu = true)
    {
        return async (values, run, ct) =>
        {
            var candidate = project.Clone();
            Apply(candidate, values);
            preset(candidate.Simulation);
            // This is set after the preset, so the preset cannot turn these outputs back on.
            candidate.Simulation.FarField = false;
            candidate.Simulation.CurrentDistribution = false;

            var geometry = GeometryBuilder.Build(candidate);
            if (!geometry.Success)
                throw new TunerLimitException("The model has errors with "
                    + string.Join(", ", values.Select(kv => $"{kv.Key} = {kv.Value:0.###}"))
                    + ": " + string.Join("; ", geometry.Errors.Take(3)));

            var runner = new OpenEmsRunner(openEmsExe) { UseGpu = useGpu };
            var result = await runner.RunAsync(geometry.Model, candidate.Simulation,
                Path.Combine(folder, $"run_{run:00}"), progress, ct);
            return result.Results;
        };
    }
}
