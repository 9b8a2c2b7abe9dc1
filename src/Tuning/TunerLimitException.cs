/*
 * Stops tuning; its message becomes the tuner's final message.
 */
namespace AntennaCore.Tuning;

/// <summary>Tuning cannot continue.</summary>
public sealed class TunerLimitException : Exception
{
    public TunerLimitException(string message) : base(message) { }
}
