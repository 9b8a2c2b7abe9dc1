/*
 * Async evaluator: named values and run number in, port results out.
 */
using AntennaCore.OpenEms;

namespace AntennaCore.Tuning;

public delegate Task<PortResults> TuneEvaluator(IReadOnlyDictionary<string, double> values, int run, CancellationToken ct);
