namespace AntennaCore.OpenEms;

/// <summary>
/// The ways the antenna lab measures a match: the return loss in dB, the VSWR a feed imposes
/// on the transmitter, and the reflected and transmitted power shares with the mismatch loss.
/// All are functions of the magnitude of the reflection coefficient.
/// </summary>
public sealed record Mismatch(double Reflection)
{
    /// <summary>
    /// The floor keeps a perfect match at a finite 240 dB instead of infinity.
    /// </summary>
    public double ReturnLossDb => -20 * Math.Log10(Math.Max(Reflection, 1e-12));

    /// <summary>Infinity on a total reflection.</summary>
    public double Vswr => Reflection < 1 ? (1 + Reflection) / (1 - Reflection) : double.PositiveInfinity;

    /// <summary>|Γ|², the reflected share of the power; the transmitted share is its complement.</summary>
    public double ReflectedPower => Reflection * Reflection;

    /// <summary>
    /// This is negative if the reflection exceeds 1; the mismatch loss then reports infinity.
    /// </summary>
    public double TransmittedPower => 1 - ReflectedPower;

    /// <summary>−10·log10(1 − |Γ|²) in dB; positive, and infinite on a total reflection.</summary>
    public double MismatchLossDb =>
        TransmittedPower > 0 ? -10 * Math.Log10(TransmittedPower) : double.PositiveInfinity;
}

/// <summary>Conversions between the measures of a match, and the figures the lab works with.</summary>
public static class RfConversions
{

    public const double SpeedOfLight = Constants.C0;

    /// <summary>Return loss in dB, of either sign, to reflection and match.</summary>
    public static Mismatch FromReturnLoss(double db) =>
        new(Math.Pow(10, -Math.Abs(db) / 20));

    /// <summary>VSWR at least 1, to reflection and match.</summary>
    public static Mismatch FromVswr(double vswr)
    {
        if (vswr < 1)
            throw new ArgumentOutOfRangeException(nameof(vswr), "VSWR is at least 1");
        // VSWR 2 gives a reflection of 1/3, and VSWR 1 a perfect match of 0.
        return new Mismatch((vswr - 1) / (vswr + 1));
    }

    /// <summary>A plain reflection coefficient, 0 to 1.</summary>
    public static Mismatch FromReflection(double gamma)
    {
        if (gamma is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(gamma), "|Γ| is between 0 and 1");
        return new Mismatch(gamma);
    }

    /// <summary>f = c / sqrt(eps_eff) / (4 L), the inverted-F rule-of-thumb, in Hz.</summary>
    public static double QuarterWaveFrequency(double lengthMm, double effectivePermittivity = 1)
        => SpeedOfLight / Math.Sqrt(effectivePermittivity) / (4 * lengthMm / 1000);

    /// <summary>L = c / sqrt(eps_eff) / f / 4 in mm, what an IFA arm should be at f.</summary>
    public static double QuarterWaveLength(double frequencyHz, double effectivePermittivity = 1)
        => SpeedOfLight / Math.Sqrt(effectivePermittivity) / frequencyHz / 4 * 1000;

    /// <summary>F ∝ 1/L - scale a known geometry to another frequency.</summary>
    public static double ScaleLength(double knownLength, double knownHz, double newHz)
        => knownLength * knownHz / newHz;
}
