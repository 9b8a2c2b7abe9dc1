namespace AntennaCore.OpenEms;

public static class Constants
{
    /// <summary>
    /// These are SI values, exact for C0.
    /// </summary>
    public const double C0 = 2.99792458e8;       // speed of light, m/s
    public const double Eps0 = 8.8541878128e-12; // vacuum permittivity, F/m
}
