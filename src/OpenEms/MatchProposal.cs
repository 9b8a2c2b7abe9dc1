namespace AntennaCore.OpenEms;

/// <summary>A proposed matching network with the match it reaches and, where known, the band it
/// covers.</summary>
public sealed record MatchProposal(MatchingNetwork Network, double S11dB, double? BandLowHz, double? BandHighHz, string Kind)
{
    /// <summary>
    /// Null when either band edge is unknown.
    /// </summary>
    public double? BandwidthHz => BandHighHz - BandLowHz;
}
